/*
 * Shared constant values: the XML namespaces for message contracts and headers, the request
 * context name, the internal router's relative address and a default tenant identifier.
 */
using System;

namespace Drarotro.Core.CloudServices
{
    public static class Constants
    {
        public const string BaseNamespace = "http://schemas.drarotrocloud.com";

        public const string Namespace = "http://schemas.drarotrocloud.com/core/2012/09";

        public const string RequestContextName = "CloudRequestContext";

        public const string InternalConnectorRouterAddress = "/RouterService.svc/InternalInbound";

        public static readonly Guid DefaultTenantId = new Guid("f099dd08-bbcb-4f07-b201-a25370920746");
    }
}
