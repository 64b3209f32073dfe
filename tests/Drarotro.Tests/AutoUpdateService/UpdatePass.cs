/*
 * Builds a throwaway server for one update pass and tears it down again. The setup covers a
 * temporary folder with the unzip program, and a package holding the setup program and its answer
 * file. It also covers a catalogue served over HTTP by the DeploymentCenter program, the HKLM keys
 * the service reads, and a saved AutoUpdateConfiguration. The service is driven by reflection
 * through ServiceBase's protected OnStart and OnStop. Tests then talk to it only through the
 * Configuration folder and the registry, polling with WaitFor. Dispose undoes the registry values,
 * the static Context.Notifications and both servers, which is why passes must run one after
 * another.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Drarotro.AutoUpdate.Core.Communication;
using Drarotro.AutoUpdate.Core.Configuration;
using Drarotro.Hesiod.Core;
using Drarotro.Hesiod.Core.Configuration;
using Drarotro.Hesiod.Core.Registry;
using Microsoft.Win32;
using Xunit;

namespace Drarotro.Tests.AutoUpdateService
{
    /// <summary>
    /// Parallel runs are disabled for this collection because every pass writes the same HKLM keys
    /// and the static Context.Notifications.
    /// </summary>
    [CollectionDefinition("AutoUpdateService", DisableParallelization = true)]
    public class AutoUpdateServiceCollection
    {
    }

    /// <summary>
    /// One server set up for an update pass: a seeded registry and configuration folder, the
    /// installed product ERP100 LE ERP at 10.0.0, and the Deployment Center stand-in offering its
    /// release 10.1.0 whose package holds the setup stand-in; the service is started by Start.
    /// </summary>
    internal sealed class UpdatePass : IDisposable
    {
        public const string ReleaseID = "7C1D2E0A-5B44-4E0C-9B8A-0A1D2C3E4F51";
        public const string ProductID = "ERP100_LE_ERP";

        /// <summary>
        /// A new GUID for each pass gives every test its own folder under the temp path.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "au-" + Guid.NewGuid().ToString("N"));
        public readonly string AutoUpdatePath;
        public readonly string ProductKey = RegistryProxy.ServicesRegKeyPath + @"\Ixriren AutoUpdate\Applications\ERP100\LE\ERP";
        public readonly Stubs.DeploymentCenter.Program DeploymentCenter;
        public readonly SmtpListener Smtp = new SmtpListener();
        private Drarotro.AutoUpdate.Service.AutoUpdateService mService;
        /// <summary>
        /// The current value is captured before the constructor replaces it, so Dispose can put it
        /// back.
        /// </summary>
        private readonly NotificationConfiguration mNotifications = Context.Notifications;

        public UpdatePass(AutoUpdateMode mode, int setupResultCode = 0, string fileCheckSum = null, string packageUrl = null)
        {
            // AutoUpdatePath ends in a separator because ConfigFile and the configuration save
            // append names to it directly.
            AutoUpdatePath = Path.Combine(Root, "AutoUpdate") + "/";
            string packages = Path.Combine(Root, "packages");
            Directory.CreateDirectory(Path.Combine(AutoUpdatePath, "Packaging"));
            Directory.CreateDirectory(packages);
            // The service's unzip program is the compiled Stubs.Unzip assembly, copied under that
            // file name.
            File.Copy(typeof(Stubs.Unzip.Program).Assembly.Location, Path.Combine(AutoUpdatePath, "Packaging", "unzip.exe"));

            // The release: setup.exe with its answer file template (Application + RelativePackagePath + ".iss").
            using (ZipArchive zip = ZipFile.Open(Path.Combine(packages, "erp.zip"), ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(typeof(Stubs.Setup.Program).Assembly.Location, "setup.exe");
                using (StreamWriter iss = new StreamWriter(zip.CreateEntry("erp.iss").Open()))
                    iss.Write("[InstallShield Silent]\r\nVersion=v7.00\r\n[SdAskDestPath-0]\r\n<TAG_PATH>\r\n[Setup]\r\nResultCode=" + setupResultCode
                        + "\r\nRegistryKey=" + ProductKey + "\r\nVersion=10.1.0\r\n");
            }
            File.WriteAllText(Path.Combine(packages, "erp.html"), "<html><body>ERP 10.1.0</body></html>");
            // The catalogue offers a single update, release 10.1.0 of ERP100 LE ERP. FileCheckSum
            // is added only when a test passes one. A packageUrl replaces the package name and
            // also adds a FileSize of 10000000, matching the Content-Length that the slow server
            // announces.
            File.WriteAllText(Path.Combine(Root, "catalogue.xml"),
                "<Catalogue><Families Family='ERP100' Line='LE' FamilyDescription='ERP' LineDescription='Enterprise' />"
                + "<Applications Family='ERP100' Line='LE' Application='ERP' Name='Ixriren ERP' />"
                + "<Updates ProductID='" + ProductID + "' ReleaseID='" + ReleaseID + "' UpdateType='1' ReleaseTypeID='68A1B58B-EFE6-4B9E-87DF-36B7D161A8C1'"
                + " Family='ERP100' Line='LE' Application='ERP' Major='10' Minor='1' Revision='0' SetupType='1' SeverityType='5'"
                + " SeverityDesc='Mandatory' ReleaseDate='2026-11-30T00:00:00' ReleaseReason='SP1' InstallationRequired='false' ApprovalReasonID='0'"
                + " FullName='Ixriren ERP' InstallOrder='1' PreApprovedUpdate='false' Offline='false'"
                + (fileCheckSum == null ? "" : " FileCheckSum='" + fileCheckSum + "'")
                + (packageUrl == null ? "" : " FileSize='10000000'")
                + " Package='" + (packageUrl ?? "erp.zip") + "' Notes='erp.html' /></Catalogue>");

            // The DeploymentCenter program gets two separate free ports, and its ServiceUrl is
            // written into the registry below.
            DeploymentCenter = new Stubs.DeploymentCenter.Program(Path.Combine(Root, "catalogue.xml"), packages, AutoUpdateEngine.EngineFolder.FreePort(), AutoUpdateEngine.EngineFolder.FreePort());
            DeploymentCenter.Start();
            Smtp.Start();
            // Mail goes to the local SmtpListener; because Context.Notifications is static,
            // Dispose restores the value saved earlier.
            Context.Notifications = new NotificationConfiguration { Server = "127.0.0.1", SMTPPort = Smtp.Port };

            // The registry the service reads: the platform with the INI file it unlocks, its own key, the installed product; written to disk at once, as a key another test deleted is read back from there.
            File.WriteAllText(Path.Combine(Root, "setup.ini"), "[Servidor]\r\nWorkstationsLockedByService=1\r\n");
            // PathSetupN points at the setup.ini holding WorkstationsLockedByService=1, which the
            // start test expects the service to reset to 0.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RegistryProxy.PwsRegistryKeyPath))
            {
                key.SetValue("PathSetupN", Path.Combine(Root, "setup.ini"));
                key.SetValue("FAMILY", "AWS300");
                key.SetValue("VERSION", "3.0.0");
                key.Flush();
            }
            // PATH and AUTOUPDATEURL tell the service where its folder is and where to reach the
            // catalogue server.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RegistryProxy.ServicesRegKeyPath + @"\Ixriren AutoUpdate"))
            {
                key.SetValue("PATH", AutoUpdatePath);
                key.SetValue("AUTOUPDATEURL", DeploymentCenter.ServiceUrl);
                key.SetValue("VERSION", "3.0.0");
                key.Flush();
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ProductKey))
            {
                key.SetValue("VERSION", "10.0.0");
                key.SetValue("INSTALLTYPE", "1");
                key.SetValue("PRODUCTINSTALLDIR", Path.Combine(Root, "ERP"));
                key.Flush();
            }

            // The key named by GlobalConst.cRUNONCEKEY is created and closed at once so that it
            // exists when the service runs.
            Registry.LocalMachine.CreateSubKey(Drarotro.AutoUpdate.Core.GlobalConst.cRUNONCEKEY).Close();

            AutoUpdateConfiguration config = new AutoUpdateConfiguration();
            // Downloads go to Root\Downloads, the folder the Automatic test checks for the package
            // and notes.
            config.UpdateConfig = new UpdateConfiguration(mode, false, false, Path.Combine(Root, "Downloads"), true, false);
            config.UpdateConfig.Applications = new ApplicationsList { new ApplicationSetting("ERP100", "LE") };
            config.UpdateConfig.Applications[0].Products = new ProductList { new ProductSetting("ERP", ProductID, "Ixriren ERP", true) };
            config.Licenses.Add("LIC-0001");
            config.ProxyConfig = new ProxyConfiguration();
            config.ScheduleConfig = new ScheduleConfiguration();
            config.NotificationConfig = new NotificationConfiguration { NotificationEnabled = true, To = "admin@localhost", From = "autoupdate@localhost", Subject = "Ixriren AutoUpdate" };
            // The save must succeed, or every later step would run without this configuration.
            Assert.True(config.Save(AutoUpdatePath + @"Configuration\AutoUpdateConfiguration.xml"));
        }

        public string ConfigFile(string name)
        {
            // The name is joined with a backslash, so paths mix the forward slash that ends
            // AutoUpdatePath with a Windows separator.
            return AutoUpdatePath + @"Configuration\" + name;
        }

        /// <summary>
        /// Whether the configuration file holds the text; a file missing or being written by the service does not.
        /// </summary>
        public bool ConfigFileHolds(string name, string text)
        {
            try
            {
                // IOException covers a missing file or folder as well as a file that another
                // process holds open.
                return File.ReadAllText(ConfigFile(name)).Contains(text);
            }
            catch (IOException)
            {
                return false;
            }
        }

        public void Start()
        {
            Drarotro.AutoUpdate.Service.AutoUpdateService service = new Drarotro.AutoUpdate.Service.AutoUpdateService();
            try
            {
                // OnStart is protected, so it is looked up on ServiceBase and invoked by
                // reflection with an empty argument array; Invoke dispatches virtually, so
                // AutoUpdateService's override runs.
                typeof(ServiceBase).GetMethod("OnStart", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, new object[] { new string[0] });
            }
            catch (TargetInvocationException ex)
            {
                // The reflection wrapper is removed and the inner exception is rethrown with its
                // original stack trace, so a failed start shows the service's own error.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
            // mService is set only after a successful start, so Dispose never calls OnStop on a
            // service that failed to start.
            mService = service;
        }

        public void Stop()
        {
            typeof(ServiceBase).GetMethod("OnStop", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(mService, null);
            // Clearing mService stops Dispose from stopping the service a second time.
            mService = null;
        }

        /// <summary>
        /// Asks for a check as a console does (Configuration\checkupdates.xml) and waits for the pass's end.
        /// </summary>
        public void CheckForUpdates()
        {
            // Deleting UpdateApprovals.xml first makes its reappearance the sign that this check's
            // pass has finished.
            File.Delete(ConfigFile("UpdateApprovals.xml"));
            new StatusManager(AutoUpdatePath).CheckForUpdates();
            WaitFor(() => File.Exists(ConfigFile("UpdateApprovals.xml")));
        }

        /// <summary>
        /// Answers every update UpdateOUT.xml offers with this choice in UpdateIN.xml, as a console does.
        /// </summary>
        public void Approve(UserChoiceType choice)
        {
            CommunicationManager communication = new CommunicationManager(ConfigFile("UpdateOUT.xml"), ConfigFile("UpdateIN.xml"), ConfigFile("UpdateHistory.xml"));
            UpdateAuthorization updates = communication.GetUpdatesToAprove();
            // An empty offer fails the test instead of writing an approval that covers nothing.
            Assert.NotEmpty(updates.Updates.Rows);
            foreach (System.Data.DataRow row in updates.Updates.Rows)
                row["UserChoiceType"] = (int)choice;
            // Writes the edited rows to UpdateIN.xml, the file the service acts on.
            communication.AddAprovedUpdate(updates);
        }

        public Status Status
        {
            // Each read builds a new StatusManager and returns a fresh report.
            get { return new StatusManager(AutoUpdatePath).GetStatusReport(); }
        }

        public string InstalledVersion
        {
            get { return (string)Registry.LocalMachine.OpenSubKey(ProductKey).GetValue("VERSION"); }
        }

        public void WaitFor(Func<bool> condition)
        {
            // The wait allows 60 seconds, checking every 100 ms; the timeout message carries the
            // status state and message to show where the pass stopped.
            DateTime end = DateTime.Now.AddSeconds(60);
            while (!condition())
            {
                if (DateTime.Now > end)
                    throw new System.TimeoutException("Status: " + Status.State + " " + Status.Message);
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            // Only a service that is still running gets stopped here; Stop_CancelsRunningDownload
            // has already stopped its own.
            if (mService != null)
                Stop();
            DeploymentCenter.Stop();
            Smtp.Stop();
            Context.Notifications = mNotifications;
            // Passing false ignores a missing key. Deleting the tree also removes the product key
            // beneath it, while the PwsRegistryKeyPath key stays and loses only the three values
            // written above.
            Registry.LocalMachine.DeleteSubKeyTree(RegistryProxy.ServicesRegKeyPath + @"\Ixriren AutoUpdate", false);
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryProxy.PwsRegistryKeyPath, true))
                foreach (string name in new[] { "PathSetupN", "FAMILY", "VERSION" })
                    key.DeleteValue(name, false);
            // A file that the service still holds open makes the delete throw IOException, which
            // is ignored and leaves the folder behind.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
