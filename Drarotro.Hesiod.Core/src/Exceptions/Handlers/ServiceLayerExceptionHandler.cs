/*
 * Enterprise Library custom exception handler that hands back the exception it receives,
 * unchanged, so the policy carries on with the original exception.
 */
using Drarotro.Hesiod.DataModel;
using System;
using System.Collections.Specialized;
using Microsoft.Practices.EnterpriseLibrary.Common.Configuration;
using Microsoft.Practices.EnterpriseLibrary.ExceptionHandling;
using Microsoft.Practices.EnterpriseLibrary.ExceptionHandling.Configuration;

namespace Drarotro.Hesiod.Core.Exceptions.Handlers
{
    [ConfigurationElementType(typeof(CustomHandlerData))]
    public class ServiceLayerExceptionHandler : IExceptionHandler
    {
        private NameValueCollection attributes;

        /// <summary>
        /// CustomHandlerData builds custom handlers through this constructor and passes in the
        /// configured attributes.
        /// </summary>
        public ServiceLayerExceptionHandler(NameValueCollection attributes)
        {
            this.attributes = attributes;
        }

        public Exception HandleException(Exception exception, Guid handlingInstanceId)
        {
            return exception;
        }
    }
}
