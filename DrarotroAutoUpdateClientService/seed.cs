// Seeds this machine as a workstation with the client installed and one ERP instance (erp200, line
// xrp, application app 10.0000.0001), and a server share in $AUC_DIR/share on this machine holding
// the SetupN.ini files, ServerApps.xml (app 10.0000.0002 and the new application new) and their
// packages with the setup stand-in. Compiled and run by seed.sh. Names are lower-case: Mono's
// registry lower-cases key names, and the code builds the share's paths from them.
using System;
using System.Globalization;
using System.Linq;
using System.IO;
using Microsoft.Win32;
using Drarotro.AutoUpdate.Core;
using Drarotro.AutoUpdateClient.Core;
using Drarotro.AutoUpdateClient.Core.Configuration;
using Drarotro.Hesiod.Core.Registry;
using Drarotro.Hesiod.Core.Xaml;

public static class Seed
{
    static string[] Languages;

    static void Write(string path, string text)
    {
        path = path.Replace('\\', '/');
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text.Replace("\n", "\r\n"));
    }

    static void Package(string share, string clientKey, string app, string version)
    {
        string disk1 = Path.Combine(share, "erp200", "SetupRede", "xrp", app, "Disk1");
        Directory.CreateDirectory(disk1);
        File.Copy(Environment.GetEnvironmentVariable("AUC_SETUP"), Path.Combine(disk1, "setup.exe"), true);
        Write(Path.Combine(disk1, "Setup.ini"), "[Setup]\nResultCode=0\nExitCode=0\nRegistryKey=" + clientKey + @"\Applications\erp200\xrp\" + app + "\nVersion=" + version + "\n");
        Write(Path.Combine(share, "erp200", "SetupRede", "xrp", "ISS", app + ".iss"), "[InstallShield Silent]\nVersion=v7.00\nFile=Response File\n[SdAskDestPath-0]\n<TAG_PATH>\nResult=1\n");
    }

    static void Values(string key, params string[] pairs)
    {
        using (var k = Registry.LocalMachine.CreateSubKey(key))
        {
            for (int i = 0; i < pairs.Length; i += 2)
                if (pairs[i].EndsWith("_"))
                    foreach (var l in Languages) k.SetValue(pairs[i] + l, pairs[i + 1]);
                else
                    k.SetValue(pairs[i], pairs[i + 1]);
            k.Flush();
        }
    }

    public static void Main()
    {
        string dir = Environment.GetEnvironmentVariable("AUC_DIR");
        string share = Path.Combine(dir, "share");
        string client = Path.Combine(dir, "aws", "AutoUpdateClient");
        string clientKey = RegistryProxy.ServicesRegKeyPath + @"\" + GlobalConsts.cAutoUpdateClientKey;
        string appKey = clientKey + @"\Applications\erp200\xrp\app";
        // The code splits these paths on "\WindowsService300\" and "\SetupRede\", as on Windows.
        string serviceIni = share + @"\WindowsService300\SetupRede\LE\SetupN.ini";
        string instanceIni = share + @"\erp200\SetupRede\xrp\SetupN.ini";
        Languages = new[] { "1033", CultureInfo.CurrentCulture.LCID.ToString(), CultureInfo.CurrentUICulture.LCID.ToString() }.Distinct().ToArray();

        Directory.CreateDirectory(Path.Combine(client, "Configuration", "Logs"));
        Directory.CreateDirectory(Path.Combine(client, "Packaging"));
        Write(serviceIni, "[Servidor]\nVersao_AWS=03.0000.0001\nVersao_AUP=03.0000.0001\n");
        Write(instanceIni, "[Servidor]\nVersao_app=10.0000.0002\nVersao_new=10.0000.0001\nApls=app;new\n");
        Package(share, clientKey, "app", "10.0000.0002");
        Package(share, clientKey, "new", "10.0000.0001");

        // An earlier run's install of new stays in the instance's key: start from the seeded state.
        Registry.LocalMachine.DeleteSubKeyTree(clientKey + @"\Applications\erp200\xrp", false);
        Values(appKey, "Application_", "Accounting", "VERSION", "10.0000.0001", "PRODUCTINSTALLDIR", Path.Combine(dir, "erp"));
        Values(clientKey + @"\Applications\erp200\xrp", "Line_", "Executive", "KEYDISK", "erp200", "KEYREG", "erp200");
        Values(clientKey + @"\Applications\erp200", "Family_", "ERP 200");
        // Mono's registry tells value names by case; the code reads both spellings.
        Values(clientKey, "ProductInstallDir", client, "PRODUCTINSTALLDIR", client, "VERSION", "03.0000.0001", "Application_", "Deployment Center Client");
        Values(RegistryProxy.PwsRegistryKeyPath, "FAMILY", "AWS300", "VERSION", "03.0000.0001", "ProductInstallDir", Path.Combine(dir, "aws"), "Application_", "Windows Service");
        Values(@"SOFTWARE\Ixriren\WindowsService300", "PathSetupN", serviceIni);
        Values(@"SOFTWARE\Ixriren\erp200", "PathSetupN", instanceIni);

        // The server's list of applications, as the server service's DumpServerAppsList writes it.
        var apps = new ServerAppsList();
        int order = 1;
        foreach (var app in new[] { new { Name = "app", Text = "Accounting", Version = "10.0000.0002" }, new { Name = "new", Text = "Payroll", Version = "10.0000.0001" } })
            apps.Add(new ServerApp
            {
                Key = "ERP200_XRP_" + app.Name.ToUpper(), Family = "erp200", Line = "xrp", App = app.Name, AppDescription = app.Name, KeyDisk = "erp200",
                Version = app.Version, InstallOrder = order++, FamilyInstallOrder = 0, Visible = true,
                FamilyDescriptions = Languages.ToDictionary(l => l, l => "ERP 200"), LineDescriptions = Languages.ToDictionary(l => l, l => "Executive"),
                ApplicationDescriptions = Languages.ToDictionary(l => l, l => app.Text),
            });
        Directory.CreateDirectory(Path.Combine(share, "WindowsService300", "AutoUpdate", "Configuration"));
        XamlLoader<ServerAppsList>.Serialize(Path.Combine(share, "WindowsService300", "AutoUpdate", "Configuration", "ServerApps.xml"), apps);

        // The service's own settings: its port on 127.0.0.1 and a check every minute all day.
        var config = new ServiceConfiguration().Load();
        config.ServicePort = int.Parse(Environment.GetEnvironmentVariable("AUC_PORT"));
        config.BindingAddress = "127.0.0.1";
        config.ScheduleConfig.RecurrenceCalendar.DailyRecurrenceStartTime = TimeSpan.Zero;
        config.ScheduleConfig.RecurrenceCalendar.DailyRecurrenceEndTime = TimeSpan.FromHours(24);
        config.Save(config);
        PersistenceHelper.ResetLastExecutionDate();
        Console.WriteLine("Seeded " + dir);
    }
}
