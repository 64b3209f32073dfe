using System;
using System.Data;
using Microsoft.Win32;

namespace Drarotro.Hesiod.Core.Utils
{
    /// <summary>
    /// Registry checks of the product parameter and family validation rows. A key path starts
    /// with its hive (HKEY_LOCAL_MACHINE\..., HKEY_CURRENT_USER\..., HKEY_CLASSES_ROOT\...,
    /// HKEY_USERS\...); a path without one is under HKEY_LOCAL_MACHINE.
    /// </summary>
    public static class RegistryConfigUtils
    {
        public static bool RegistryKeyExists(string keyPath)
        {
            using (RegistryKey key = OpenKey(keyPath))
                return key != null;
        }

        public static bool RegistryValueExists(string keyPath, string valueName)
        {
            using (RegistryKey key = OpenKey(keyPath))
                return key != null && key.GetValue(valueName) != null;
        }

        /// <summary>
        /// Compares the registry value the row names (RegistryKey, RegistryValue) with its
        /// ReferenceValue by its Condition. A missing value reads as "".
        /// </summary>
        public static bool RegistryConditionValidated(DataRow condition)
        {
            string text = string.Empty;
            using (RegistryKey key = OpenKey(condition["RegistryKey"].ToString()))
            {
                if (key != null && key.GetValue(condition["RegistryValue"].ToString()) != null)
                    text = key.GetValue(condition["RegistryValue"].ToString()).ToString();
            }
            return CompareTextConditions(condition["Condition"].ToString(), text, condition["ReferenceValue"].ToString());
        }

        /// <summary>
        /// VALUEEQUALTO / VALUENOTEQUALTO compare the texts ignoring case; VERSION... conditions
        /// compare them as versions (an empty or malformed version fails). Any other condition
        /// fails.
        /// </summary>
        public static bool CompareTextConditions(string condition, string text, string referenceValue)
        {
            switch (condition.ToUpperInvariant())
            {
                case "VALUEEQUALTO":
                    return string.Equals(text, referenceValue, StringComparison.OrdinalIgnoreCase);
                case "VALUENOTEQUALTO":
                    return !string.Equals(text, referenceValue, StringComparison.OrdinalIgnoreCase);
            }

            Version version, reference;
            if (!Version.TryParse(text, out version) || !Version.TryParse(referenceValue, out reference))
                return false;

            switch (condition.ToUpperInvariant())
            {
                case "VERSIONGREATERTHAN": return version > reference;
                case "VERSIONGREATEROREQUALTHAN": return version >= reference;
                case "VERSIONLESSTHAN": return version < reference;
                case "VERSIONLESSOREQUALTHAN": return version <= reference;
                default: return false;
            }
        }

        private static RegistryKey OpenKey(string keyPath)
        {
            string[] parts = keyPath.Split(new[] { '\\' }, 2);
            string subKey = parts.Length > 1 ? parts[1] : string.Empty;
            switch (parts[0].ToUpperInvariant())
            {
                case "HKEY_LOCAL_MACHINE": return Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subKey);
                case "HKEY_CURRENT_USER": return Microsoft.Win32.Registry.CurrentUser.OpenSubKey(subKey);
                case "HKEY_CLASSES_ROOT": return Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(subKey);
                case "HKEY_USERS": return Microsoft.Win32.Registry.Users.OpenSubKey(subKey);
                default: return Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath);
            }
        }
    }
}
