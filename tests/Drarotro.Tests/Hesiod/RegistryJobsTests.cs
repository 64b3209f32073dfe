/*
 * Tests helpers that read product settings from the HKLM product key: how the registry paths are
 * built, how the culture is chosen from the product language or the user's locale, and the
 * notification files written under the install directory. WithProductValues seeds name/value pairs
 * in the product key only while one action runs and deletes them afterwards. Values a test depends
 * on therefore exist only inside its lambda.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Drarotro.Hesiod.Core.Globalization;
using Drarotro.Hesiod.Core.Notification;
using Drarotro.Hesiod.Core.Registry;
using Microsoft.Win32;
using Xunit;

namespace Drarotro.Tests.Hesiod
{
    /// <summary>
    /// Jobs that read the product key (HKLM, RegistryProxy.PwsRegistryKeyPath) of Mono's
    /// file-backed registry; run one after the other. Each removes the values it seeds.
    /// </summary>
    [Collection("HesiodRegistry")]
    public class RegistryJobsTests
    {
        /// <summary>
        /// The array alternates name and value, so "Language", "1036" sets Language to "1036".
        /// </summary>
        private static void WithProductValues(Action body, params string[] nameValues)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RegistryProxy.PwsRegistryKeyPath))
            {
                for (int i = 0; i < nameValues.Length; i += 2)
                    key.SetValue(nameValues[i], nameValues[i + 1]);
                try { body(); }
                finally
                {
                    // Runs even if the body throws; false makes deleting an already missing value
                    // a no-op.
                    for (int i = 0; i < nameValues.Length; i += 2)
                        key.DeleteValue(nameValues[i], false);
                }
            }
        }

        [Fact]
        public void RegistryProxy_ReadsSoftwareValues_UnderTheProductPaths()
        {
            // The path is relative to the hive, so it starts with SOFTWARE\.
            Assert.StartsWith(@"SOFTWARE\", RegistryProxy.PwsRegistryKeyPath);
            Assert.EndsWith(@"Ixriren\WindowsService300", RegistryProxy.PwsRegistryKeyPath);
            Assert.Equal(RegistryProxy.PwsRegistryKeyPath + @"\Services", RegistryProxy.ServicesRegKeyPath);

            string sub = "DrarotroTests" + Guid.NewGuid().ToString("N");
            // The path the helper builds is created under HKLM here, so the helper's reads see the
            // value.
            string path = RegistryProxy.SoftwareRegistryKey(sub);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(path))
                key.SetValue("Version", "10.2");
            try
            {
                Assert.Equal("10.2", RegistryProxy.ReadSoftwareRegistryValue(sub, "Version"));
                // KeyExists takes a key path and a value name; it is false when the key itself is
                // missing.
                Assert.True(RegistryProxy.KeyExists(path, "Version"));
                Assert.Equal("", RegistryProxy.ReadSoftwareRegistryValue(sub, "Missing"));
                Assert.False(RegistryProxy.KeyExists(path + @"\Missing", "Version"));
            }
            finally { Registry.LocalMachine.DeleteSubKeyTree(path); }
        }

        [Fact]
        public void GlobalizationHelper_TakesTheCultureFromTheProductLanguage_ElseFromTheOsLocale()
        {
            // Saved so that the finally block can restore the thread's cultures, whatever the
            // calls below change.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture, uiCulture = Thread.CurrentThread.CurrentUICulture;
            try
            {
                WithProductValues(() =>
                {
                    GlobalizationHelper.SetCultureFromConfiguration(false);
                    // With Language set to 1036, the LCID reads as 1036 for both values of the
                    // flag.
                    Assert.Equal(1036, GlobalizationHelper.GetCurrentCultureLcid(true));
                    Assert.Equal(1036, GlobalizationHelper.GetCurrentCultureLcid(false));
                }, "Language", "1036");

                // No product language: the user's locale (hex), if the product lists it as Application_<LCID>.
                using (RegistryKey intl = Registry.CurrentUser.CreateSubKey(@"Control Panel\International"))
                {
                    // Null when the user had no Locale value; the finally block then deletes the
                    // value instead of writing it back.
                    object locale = intl.GetValue("Locale");
                    // Hex 407 is LCID 1031, which is de-DE.
                    intl.SetValue("Locale", "00000407");
                    try
                    {
                        WithProductValues(() =>
                        {
                            GlobalizationHelper.SetCultureFromConfiguration(false);
                            Assert.Equal("de-DE", GlobalizationHelper.GetCurrentCultureName(true));
                        }, "Application_1031", "Deutsch");

                        // Not listed: falls back to en-US.
                        GlobalizationHelper.SetCultureFromConfiguration(false);
                        // Application_1031 was deleted when the lambda above ended, so 1031 is no
                        // longer listed and en-US (1033) is used.
                        Assert.Equal(1033, GlobalizationHelper.GetCurrentCultureLcid(true));
                    }
                    finally
                    {
                        if (locale == null) intl.DeleteValue("Locale", false); else intl.SetValue("Locale", locale);
                    }
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
                Thread.CurrentThread.CurrentUICulture = uiCulture;
            }
        }

        [Fact]
        public void TaskbarNotifier_Information_WritesItsMessageFile()
        {
            // A unique temp directory stands in for the install directory; the notifier writes
            // into its Notify subfolder.
            string dir = Path.Combine(Path.GetTempPath(), "HesiodNotify" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // Windows reads value names without regard to case; the code uses both spellings.
                WithProductValues(() =>
                {
                    // Writes one file under <install dir>\Notify whose name matches FILTER;
                    // ReadNotify reads it back into a message object.
                    TaskbarNotifier.InformationNotify("Update installed");

                    string[] files = Directory.GetFiles(Path.Combine(dir, "Notify"), TaskbarNotifier.FILTER);
                    Assert.Single(files);
                    TaskbarNotificationMessage message = TaskbarNotifier.ReadNotify(files[0]);
                    Assert.Equal("Update installed", message.Message);
                    // An information notification carries icon 1 and no message box.
                    Assert.Equal(1, message.Icon);
                    Assert.False(message.MessageBox);
                }, "PRODUCTINSTALLDIR", dir, "ProductInstallDir", dir);
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
