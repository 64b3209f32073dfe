using System;

namespace Drarotro.AutoUpdate.Core.Exceptions
{
    /// <summary>
    /// Raised when the auto-update configuration cannot be loaded from its file or the registry.
    /// </summary>
    [Serializable]
    public class ConfigurationException : Exception
    {
        public ConfigurationException(string message, Exception innerException)
            : base(message, innerException)
        { }
    }
}
