// Seeds this machine as an auto-update server with ERP100 LE ERP 10.0.0 installed, and the
// Deployment Center stand-in's data offering its release 10.1.0 (compiled and run by seed.sh):
//   $AU_DIR/dc: the sample Catalogue.xml and packages/ (notes, and the release's zip holding the
//     setup stand-in with its answer file template erp.iss: lower-case, as Mono's registry gives
//     the application's name back);
//   $AU_DIR/AutoUpdate: Packaging\unzip.exe (the unzip stand-in) and Configuration\
//     AutoUpdateConfiguration.xml (automatic mode, one licence, product ERP enabled);
//   the registry: the platform's PathSetupN (an INI file), FAMILY and VERSION, the service's key
//   (PATH, AUTOUPDATEURL = http://127.0.0.1:$AU_PORT/AutoUpdate.svc, VERSION), the installed product
//   and the RunOnce key.
using System;
using System.IO;
using System.IO.Compression;
using Microsoft.Win32;
using Drarotro.AutoUpdate.Core;
using Drarotro.AutoUpdate.Core.Configuration;
using Drarotro.Hesiod.Core.Configuration;
using Drarotro.Hesiod.Core.Registry;

public static class Seed
{
    static void Values(string key, params string[] pairs)
    {
        using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key))
            for (int i = 0; i < pairs.Length; i += 2)
                k.SetValue(pairs[i], pairs[i + 1]);
    }

    public static void Main()
    {
        string dir = Environment.GetEnvironmentVariable("AU_DIR");
        string stubs = Environment.GetEnvironmentVariable("AU_STUBS");
        string autoUpdate = Path.Combine(dir, "AutoUpdate") + "/";
        string packages = Path.Combine(dir, "dc", "packages");
        string productKey = RegistryProxy.ServicesRegKeyPath + @"\Ixriren AutoUpdate\Applications\ERP100\LE\ERP";

        Directory.CreateDirectory(packages);
        Directory.CreateDirectory(Path.Combine(autoUpdate, "Packaging"));
        File.Copy(Path.Combine(stubs, "Unzip/bin/Debug/net48/unzip.exe"), Path.Combine(autoUpdate, "Packaging/unzip.exe"), true);
        File.Copy(Path.Combine(stubs, "DeploymentCenter/Sample/Catalogue.xml"), Path.Combine(dir, "dc/Catalogue.xml"), true);
        File.Copy(Path.Combine(stubs, "DeploymentCenter/Sample/packages/ERP100_LE_ERP_10.1.0.html"), Path.Combine(packages, "ERP100_LE_ERP_10.1.0.html"), true);
        string zip = Path.Combine(packages, "ERP100_LE_ERP_10.1.0.zip");
        File.Delete(zip);
        using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            archive.CreateEntryFromFile(Path.Combine(stubs, "Setup/bin/Debug/net48/setup.exe"), "setup.exe");
            using (StreamWriter iss = new StreamWriter(archive.CreateEntry("erp.iss").Open()))
                iss.Write("[InstallShield Silent]\r\nVersion=v7.00\r\n[SdAskDestPath-0]\r\n<TAG_PATH>\r\n[Setup]\r\nResultCode=0\r\nRegistryKey="
                    + productKey + "\r\nVersion=10.1.0\r\n");
        }

        File.WriteAllText(Path.Combine(dir, "setup.ini"), "[Servidor]\r\nWorkstationsLockedByService=0\r\n");
        Values(RegistryProxy.PwsRegistryKeyPath, "PathSetupN", Path.Combine(dir, "setup.ini"), "FAMILY", "AWS300", "VERSION", "3.0.0");
        Values(RegistryProxy.ServicesRegKeyPath + @"\Ixriren AutoUpdate", "PATH", autoUpdate,
            "AUTOUPDATEURL", "http://127.0.0.1:" + Environment.GetEnvironmentVariable("AU_PORT") + "/AutoUpdate.svc", "VERSION", "3.0.0");
        Values(productKey, "VERSION", "10.0.0", "INSTALLTYPE", "1", "PRODUCTINSTALLDIR", Path.Combine(dir, "ERP"));
        Registry.LocalMachine.CreateSubKey(GlobalConst.cRUNONCEKEY).Close();

        AutoUpdateConfiguration config = new AutoUpdateConfiguration();
        config.UpdateConfig = new UpdateConfiguration(AutoUpdateMode.Automatic, false, false, Path.Combine(dir, "Downloads"), true, false);
        config.UpdateConfig.Applications = new ApplicationsList { new ApplicationSetting("ERP100", "LE") };
        config.UpdateConfig.Applications[0].Products = new ProductList { new ProductSetting("ERP", "ERP100_LE_ERP", "Ixriren ERP", true) };
        config.Licenses.Add("LIC-0001");
        config.ProxyConfig = new ProxyConfiguration();
        config.ScheduleConfig = new ScheduleConfiguration();
        config.NotificationConfig = new NotificationConfiguration();
        config.Save(autoUpdate + @"Configuration\AutoUpdateConfiguration.xml");
        Console.WriteLine("Seeded " + dir);
    }
}
