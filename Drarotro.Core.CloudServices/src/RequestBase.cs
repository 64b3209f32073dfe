using System;
using System.Net.Security;
using Drarotro.Core.Exceptions;
using System.ServiceModel;

namespace Drarotro.Core.CloudServices
{
    /// <summary>
    /// Requests made to the router service with header regarding the authentication permissions.
    /// </summary>
    [MessageContract]
    public class RequestBase
    {
        #region Properties

        /// <summary>
        /// Gets or sets the tenant identifier.
        /// </summary>
        /// <value>
        /// The tenant identifier.
        /// </value>
        [MessageHeader(MustUnderstand = false, Namespace = Constants.Namespace, Name = "TenantId", ProtectionLevel = ProtectionLevel.None)]
        public Guid TenantId { get; set; }

        /// <summary>
        /// Gets or sets the instance identifier.
        /// </summary>
        /// <value>
        /// The instance identifier.
        /// </value>
        [MessageHeader(MustUnderstand = false, Namespace = Constants.Namespace, Name = "InstanceId", ProtectionLevel = ProtectionLevel.None)]
        public Guid InstanceId { get; set; }

        #endregion
    }
}
