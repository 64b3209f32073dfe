/*
 * Builds the server state that EngineManager tests start from and provides helpers for its updates
 * list. The constructor clears any leftover AutoUpdate key, points the platform's PathSetupN at a
 * SetupN.ini marking workstations locked, and stores the AutoUpdate PATH and a web service URL on
 * a port nothing listens on. Config builds a fresh configuration on each call. AddRelease, Save
 * and Load move UpdatesDataBase rows through UpdatesList.xml, and Dispose deletes both keys and
 * the temporary folder.
 */
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using Drarotro.AutoUpdate.Core.Communication;
using Drarotro.AutoUpdate.Core.Configuration;
using Drarotro.AutoUpdate.Engine;
using Drarotro.Hesiod.Core.Configuration;
using Drarotro.Hesiod.Core.Registry;
using Xunit;
using UpdateStatus = Drarotro.AutoUpdate.Engine.UpdateStatus;

namespace Drarotro.Tests.AutoUpdateEngine
{
    /// <summary>
    /// EngineManagerTests joins this collection; its tests run one at a time because each one
    /// rewrites the same registry keys.
    /// </summary>
    [CollectionDefinition("AutoUpdateEngine", DisableParallelization = true)]
    public class AutoUpdateEngineCollection
    {
    }

    /// <summary>
    /// The update server as InitEngine finds it: the service keys in Mono's registry (the
    /// AutoUpdate PATH and the platform's PathSetupN), a temporary AutoUpdate folder with its
    /// Configuration files, and a configuration with one licence and one enabled product
    /// (ERP900/ENG/UPD). The web service address is a closed loopback port.
    /// </summary>
    public sealed class EngineFolder : IDisposable
    {
        public readonly string Root, AutoUpdate, Configuration, SetupN;

        /// <summary>
        /// The constructor and Dispose both delete this key, so each test starts without values
        /// left by a previous one.
        /// </summary>
        public static string AutoUpdateKey { get { return RegistryProxy.ServicesRegKeyPath + @"\Ixriren AutoUpdate"; } }

        public EngineFolder()
        {
            Root = Path.Combine(Path.GetTempPath(), "aue-" + Guid.NewGuid().ToString("N"));
            AutoUpdate = Path.Combine(Root, "AutoUpdate");
            Configuration = Path.Combine(AutoUpdate, "Configuration");
            SetupN = Path.Combine(Root, "SetupN.ini");
            Directory.CreateDirectory(Configuration);
            // WorkstationsLockedByService=1 is the flag InitEngine is expected to set back to 0.
            File.WriteAllText(SetupN, "[Servidor]\nWorkstationsLockedByService=1\n");

            // Passing false lets the delete succeed silently when the key is absent.
            Registry.LocalMachine.DeleteSubKeyTree(AutoUpdateKey, false);
            using (var pws = Registry.LocalMachine.CreateSubKey(RegistryProxy.PwsRegistryKeyPath))
                pws.SetValue("PathSetupN", SetupN);
            using (var key = Registry.LocalMachine.CreateSubKey(AutoUpdateKey))
            {
                key.SetValue("PATH", AutoUpdate);
                // FreePort releases its listener before returning, so nothing answers at this
                // address.
                key.SetValue("AUTOUPDATEURL", "http://127.0.0.1:" + FreePort() + "/AutoUpdate.svc");
            }
        }

        public AutoUpdateConfiguration Config()
        {
            var config = new AutoUpdateConfiguration();
            var application = new ApplicationSetting("ERP900", "ENG");
            // Application UPD with product id P1, enabled; the id matches the ProductID that
            // AddRelease writes.
            application.Products.Add(new ProductSetting("UPD", "P1", "Application", true));
            config.UpdateConfig = new UpdateConfiguration(AutoUpdateMode.Manual, false, false, Path.Combine(Root, "Downloads"), false, false);
            config.UpdateConfig.Applications = new ApplicationsList { application };
            config.ScheduleConfig = new ScheduleConfiguration();
            config.ProxyConfig = new ProxyConfiguration();
            config.Licenses.Add("L1");
            return config;
        }

        public string UpdatesListFile { get { return Path.Combine(Configuration, "UpdatesList.xml"); } }

        /// <summary>
        /// A Setup release of UPD 10.0.1 with its status row.
        /// </summary>
        public static void AddRelease(UpdatesDataBase db, string releaseID, UpdateStatus status, UserChoiceType choice)
        {
            // The version parts 10, 0 and 1 give the 10.0.1 folder used in download paths.
            DataRow update = db.Updates.NewRow();
            update["ProductID"] = "P1";
            update["ReleaseID"] = releaseID;
            update["ReleaseTypeID"] = ReleaseTypeHelper.Setup;
            update["Family"] = "ERP900";
            update["Line"] = "ENG";
            update["Application"] = "UPD";
            update["FullName"] = "Application";
            update["Major"] = "10";
            update["Minor"] = "0";
            update["Revision"] = "1";
            update["SetupType"] = "1";
            update["SeverityType"] = 1;
            update["ApprovalReasonID"] = 0;
            update["InstallationRequired"] = false;
            update["PreApprovedUpdate"] = false;
            update["InstallOrder"] = 1;
            update["FileSize"] = 10000000m;
            update["ReleaseDate"] = new DateTime(2012, 3, 25);
            db.Updates.Rows.Add(update);

            // The status row shares ProductID and ReleaseID with the update row, the pair
            // FindByProductIDReleaseID looks up.
            DataRow row = db.UpdateStatus.NewRow();
            row["ProductID"] = "P1";
            row["ReleaseID"] = releaseID;
            row["Status"] = (int)status;
            row["UserChoiceType"] = (int)choice;
            row["PackageNotesDownloaded"] = true;
            row["DownloadTries"] = 0;
            row["NextServerNumber"] = 0;
            row["InstallId"] = Guid.Empty.ToString();
            db.UpdateStatus.Rows.Add(row);
        }

        public void Save(UpdatesDataBase db)
        {
            // Written with its schema; Load reads the file back with IgnoreSchema into a fresh
            // typed set.
            db.WriteXml(UpdatesListFile, XmlWriteMode.WriteSchema);
        }

        public UpdatesDataBase Load()
        {
            var db = new UpdatesDataBase();
            db.ReadXml(UpdatesListFile, XmlReadMode.IgnoreSchema);
            return db;
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port; the listener is stopped at once, and only
            // the number is returned.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // The OpenSubKey check comes first because DeleteSubKeyTree with one argument throws
            // when the key is missing.
            foreach (var key in new[] { AutoUpdateKey, RegistryProxy.PwsRegistryKeyPath })
                if (Registry.LocalMachine.OpenSubKey(key) != null)
                    Registry.LocalMachine.DeleteSubKeyTree(key);
            // An IOException during the delete is swallowed, so cleanup never fails the test.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
