/*
 * Defines an exception that adds no state, passing any message and inner cause to Exception.
 */
using System;

namespace Drarotro.AutoUpdate.Engine.Communication
{
    public class WebServiceException : Exception
    {
        /// <summary>
        /// Leaves InnerException null and Message at the framework default.
        /// </summary>
        public WebServiceException()
        {
        }

        public WebServiceException(string message, Exception ex) : base(message, ex)
        {
        }
    }
}
