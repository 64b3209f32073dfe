/*
 * Declares an exception type with no state of its own; each constructor hands its message, inner
 * exception or serialized data straight to the base Exception.
 */
using System;

namespace Drarotro.Hesiod.Core
{
    [Serializable]
    public class HesiodControllerException : Exception
    {
        public HesiodControllerException() { }
        public HesiodControllerException(string message) : base(message) { }
        /// <summary>
        /// Serialization uses this constructor to rebuild the exception; being protected, only
        /// serialization and subclasses can call it.
        /// </summary>
        protected HesiodControllerException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
        public HesiodControllerException(string message, Exception innerException) : base(message, innerException) { }
    }
}
