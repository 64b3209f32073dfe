using Drarotro.Hesiod.Core.Registry;

namespace Drarotro.Hesiod.Core.Configuration
{
    /// <summary>
    /// The product's settings in the registry (HKLM, RegistryProxy.PwsRegistryKeyPath).
    /// </summary>
    public class ConfigurationHelper
    {
        /// <summary>
        /// The configured language as a decimal LCID ("Language" value); "" when none is set.
        /// </summary>
        public string Language
        {
            get { return RegistryProxy.ReadRegistryValue(Microsoft.Win32.Registry.LocalMachine, RegistryProxy.PwsRegistryKeyPath, "Language"); }
        }
    }
}
