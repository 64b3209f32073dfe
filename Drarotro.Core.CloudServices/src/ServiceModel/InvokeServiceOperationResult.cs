using System;

namespace Drarotro.Core.CloudServices.ServiceModel
{
    /// <summary>
    /// Implements a structure containing the response result of service invoce method [non generic]
    /// used when no response is expected but the result needs to be know.
    /// </summary>
    public class InvokeServiceOperationResult 
    {
        /// <summary>
        /// Class Constructor
        /// </summary>
        public InvokeServiceOperationResult()
        {
            // A new result describes success, with ErrorType None and no exception, so callers
            // compare ErrorType with None before reading the other members.
            ErrorType = ErrorTypeEnumeration.None;
            Exception = null;
        }

        /// <summary>
        /// Gets the error type.
        /// </summary>
        /// <value>The error type.</value>
        public ErrorTypeEnumeration ErrorType
        {
            get;
            // The setter is internal, so only this assembly records the outcome and callers can
            // only read it.
            internal set;
        }

        /// <summary>
        /// Gets the exception.
        /// </summary>
        /// <value>The exception.</value>
        public Exception Exception
        {
            get;
            internal set;
        }
    }

    /// <summary>
    /// Implements a structure containing the response result of service invoce method [generic]
    /// </summary>
    /// <typeparam name="T">The expect Response type</typeparam>
    public class InvokeServiceOperationResult<T> : InvokeServiceOperationResult
    {
        /// <summary>
        /// Class Constructor
        /// </summary>
        public InvokeServiceOperationResult()
        {
            // Stays default(T), which is null for reference types, when the call fails or returns
            // nothing.
            Response = default(T);
        }

        /// <summary>
        /// Gets the response.
        /// </summary>
        /// <value>The response.</value>
        public T Response
        {
            get;
            internal set;
        }
    }
}
