using System;
using System.Runtime.Serialization;

using Drarotro.Hesiod.Core.Properties;

namespace Drarotro.Hesiod.Core.Factory
{
    /// <summary>
    /// Console Factory exception.
    /// </summary>
    [Serializable]
    public sealed class ConsoleFactoryException: Exception
    {
        /// <summary>
        /// Empty Constructor.
        /// </summary>
        public ConsoleFactoryException()
        {
        }

        /// <summary>
        /// Constructor with 1 argument.
        /// </summary>
        /// <param name="typeName">Console's Type Name.</param>
        public ConsoleFactoryException(string typeName)
            : base(String.Format(Resources.RES_ConsoleFactoryReflectionError, typeName))
        {
        }

        /// <summary>
        /// Private constructor with Serializable info.
        /// </summary>
        /// <param name="info">Serialization Info.</param>
        /// <param name="context">Streaming context.</param>
        private ConsoleFactoryException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        /// <summary>
        /// Constructor with an Additional Message and Internal Cause.
        /// </summary>
        /// <param name="message">Preface Message.</param>
        /// <param name="innerException">Internal Cause.</param>
        public ConsoleFactoryException(string message, Exception innerException): base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Scheduler Factory exception.
    /// </summary>
    [Serializable]
    public sealed class SchedulerFactoryException: Exception
    {
        /// <summary>
        /// Empty Constructor.
        /// </summary>
        public SchedulerFactoryException()
        {
        }

        /// <summary>
        /// Constructor with 1 argument.
        /// </summary>
        /// <param name="typeName">Scheduler's Type Name.</param>
        public SchedulerFactoryException(string typeName)
            : base(String.Format(Resources.RES_SchedulerFactoryReflectionError, typeName))
        {
        }

        /// <summary>
        /// Private constructor with Serializable info.
        /// </summary>
        /// <param name="info">Serialization Info.</param>
        /// <param name="context">Streaming context.</param>
        private SchedulerFactoryException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        /// <summary>
        /// Constructor with an Additional Message and Internal Cause.
        /// </summary>
        /// <param name="message">Preface Message.</param>
        /// <param name="innerException">Internal Cause.</param>
        public SchedulerFactoryException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
