/*
 * Checks RegistryHelper.ReadRegistryValue against a registry key made for each run under
 * HKEY_CURRENT_USER, and checks that PlatformEngine.LoadErpInstances throws NotSupportedException.
 */
using System;
using Drarotro.Cloud.Security;
using Drarotro.SqlRepair.Engine;
using Microsoft.Win32;
using Xunit;

namespace Drarotro.Tests.Security
{
    public class SecurityTests
    {
        [Fact]
        public void ReadRegistryValue_ReadsSeededValue_AndMissingValueAsEmpty()
        {
            // The GUID suffix gives each run its own key, so a key left by an aborted run never
            // feeds this one. The finally block then deletes the whole tree.
            string subKey = @"SOFTWARE\DrarotroTests\Security" + Guid.NewGuid().ToString("N");
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(subKey))
                key.SetValue("InstallDir", @"C:\Drarotro");
            try
            {
                Assert.Equal(@"C:\Drarotro", RegistryHelper.ReadRegistryValue(Registry.CurrentUser, subKey, "InstallDir"));
                Assert.Equal("", RegistryHelper.ReadRegistryValue(Registry.CurrentUser, subKey, "Missing"));
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(subKey); }
        }

        [Fact]
        public void LoadErpInstances_StopsAtTheHiddenStrings()
        {
            Assert.Throws<NotSupportedException>(() => PlatformEngine.LoadErpInstances());
        }
    }
}
