using System;
using System.IO;
using Microsoft.Win32;
using Drarotro.AutoUpdate.Core;
using Drarotro.Hesiod.Core.Registry;
using Xunit;

namespace Drarotro.Tests.AutoUpdateCore
{
    [CollectionDefinition("AutoUpdateCore", DisableParallelization = true)]
    public class AutoUpdateCoreCollection
    {
    }

    /// <summary>
    /// A server with the Deployment Center service installed in a temporary folder (its PATH) and
    /// one ERP instance (ERP200, line XRP, application APP 10.0000.0001), seeded in Mono's registry.
    /// </summary>
    public sealed class ServerMachine : IDisposable
    {
        public const string Family = "ERP200", Line = "XRP";

        public readonly string Root, ErpFolder;

        public static string AutoUpdateKey { get { return RegistryProxy.ServicesRegKeyPath + @"\" + GlobalConst.cAutoUpdateRegKeyName; } }

        public static string AppKey(string app) { return AutoUpdateKey + @"\Applications\" + Family + @"\" + Line + @"\" + app; }

        public ServerMachine()
        {
            Root = Path.Combine(Path.GetTempPath(), "au6-" + Guid.NewGuid().ToString("N"));
            ErpFolder = Path.Combine(Root, "erp");
            Directory.CreateDirectory(ErpFolder);

            using (var pws = Registry.LocalMachine.CreateSubKey(RegistryProxy.PwsRegistryKeyPath))
            {
                pws.SetValue("FAMILY", "AWS300");
                pws.SetValue("VERSION", "03.0000.0001");
                // Mono's registry tells value names by case; the code reads both spellings.
                pws.SetValue("ProductInstallDir", Root);
                pws.SetValue("PRODUCTINSTALLDIR", Root);
                pws.SetValue("Application_1033", "Windows Service");
                // Mono writes registry changes to disk a few seconds later unless flushed, and a
                // key opened before then reads the old file.
                pws.Flush();
            }
            using (var au = Registry.LocalMachine.CreateSubKey(AutoUpdateKey))
            {
                // The service folder, with the trailing separator the code expects.
                au.SetValue("PATH", Root + @"\");
                au.SetValue("VERSION", "03.0000.0001");
                au.SetValue("AUTOUPDATEURL", "http://127.0.0.1:1/AutoUpdate.svc");
                au.Flush();
            }
            SetValues(AutoUpdateKey + @"\Applications\" + Family, "Family_1033", "ERP 200");
            SetValues(AutoUpdateKey + @"\Applications\" + Family + @"\" + Line, "Line_1033", "Executive");
            SetValues(AppKey("APP"), "VERSION", "10.0000.0001", "PRODUCTINSTALLDIR", ErpFolder, "INSTALLTYPE", "1");
        }

        /// <summary>
        /// Creates the key with the given name/value pairs, written to disk at once.
        /// </summary>
        public static void SetValues(string key, params string[] namesAndValues)
        {
            using (var k = Registry.LocalMachine.CreateSubKey(key))
            {
                for (int i = 0; i < namesAndValues.Length; i += 2)
                    k.SetValue(namesAndValues[i], namesAndValues[i + 1]);
                k.Flush();
            }
        }

        public static void WriteFile(string path, string text)
        {
            path = path.Replace('\\', '/');
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.Replace("\n", "\r\n"));
        }

        public void Dispose()
        {
            if (Registry.LocalMachine.OpenSubKey(AutoUpdateKey) != null)
                Registry.LocalMachine.DeleteSubKeyTree(AutoUpdateKey);
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
