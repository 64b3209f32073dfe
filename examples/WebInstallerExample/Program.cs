// Example of the web installer core (Drarotro.Platform.WebInstaller.Core): installs the ERP module's update from the Deployment
// Center stand-in, as the web installer (not part of this source) drives DeploymentCenterManager.
//   WebInstallerExample.exe WORKDIR LICENCEID [LICENCEID ...]
// WORKDIR receives the demo machine: the AutoUpdate folder, downloads and install folder. The
// machine is seeded in Mono's registry as a server with AutoUpdate 3.0.0 and ERP100 LE ERP 10.0.0
// installed; the stand-in (started here on free loopback ports) offers ERP 10.1.0, whose package
// holds the setup stand-in. The licence step refuses (the licence reader and key are not in the
// source), so the flow goes on with the licence ids given on the command line.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using Drarotro.Hesiod.Core.Registry;
using Drarotro.Platform.WebInstaller.Core;
using Microsoft.Win32;

namespace WebInstallerExample
{
    public static class Program
    {
        /// <summary>
        /// The leading backslash lets it be appended directly to ServicesRegKeyPath.
        /// </summary>
        private const string AutoUpdateKey = @"\Ixriren AutoUpdate";

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: WebInstallerExample.exe WORKDIR LICENCEID [LICENCEID ...]");
                return 2;
            }

            // A full path keeps the directories written into the registry and the answer file
            // absolute even when WORKDIR is given as a relative path.
            string root = Path.GetFullPath(args[0]);
            string here = AppDomain.CurrentDomain.BaseDirectory;
            Drarotro.Stubs.DeploymentCenter.Program deploymentCenter = SeedMachine(root);
            deploymentCenter.Start();
            try
            {
                XElement modules = XElement.Load(Path.Combine(here, "modules.xml"));
                modules.SetAttributeValue("deploymentCenterService", deploymentCenter.ServiceUrl);
                modules.SetAttributeValue("deploymentCenterService_Debug", deploymentCenter.ServiceUrl);
                string installLocation = Path.Combine(root, "Drarotro");

                var log = new Logger();
                var manager = new DeploymentCenterManager(log) { DownloadPath = Path.Combine(root, "Downloads") };
                // The handlers cast the event arguments to the specific types, so an event raised
                // with other arguments would throw InvalidCastException here.
                manager.StatusUpdate += (sender, e) =>
                {
                    var status = (StatusUpdateEventArgs)e;
                    Console.WriteLine("  {0,3}% {1}", status.Progress, status.Message);
                };
                manager.DownloadFinished += (sender, e) => Console.WriteLine("  downloaded " + ((DownloadEventArgs)e).PackageFile);
                manager.InstallFinished += (sender, e) => Console.WriteLine("  installed " + ((InstallEventArgs)e).ProductName);

                Console.WriteLine("Licence:");
                try
                {
                    // Any exception is caught so the run goes on; the inner exception's message is
                    // printed only when there is one.
                    manager.DecryptLicense(Path.Combine(here, "customer.lic"));
                }
                catch (Exception ex)
                {
                    Console.WriteLine("  refused: {0} ({1})", ex.Message, ex.InnerException != null ? ex.InnerException.Message : string.Empty);
                }
                // Every argument after WORKDIR becomes a licence id: "WORKDIR LIC-1 LIC-2" gives
                // LIC-1 and LIC-2.
                manager.Licenses = args.Skip(1).ToList();
                Console.WriteLine("  going on with the licence ids " + string.Join(", ", manager.Licenses));

                Console.WriteLine("Connecting to " + deploymentCenter.ServiceUrl);
                manager.InitializeDeploymentCenterConnection(modules);
                Console.WriteLine("Searching updates:");
                manager.SearchUpdates(modules);
                // UpdateCount reports what SearchUpdates found; against the catalogue seeded below
                // that is the ERP release 10.1.0.
                Console.WriteLine("  {0} update(s)", manager.UpdateCount);
                Console.WriteLine("Downloading:");
                manager.DownloadUpdates();
                manager.UpdateConfiguration(modules, installLocation);
                Console.WriteLine("Installing the service updates:");
                try
                {
                    manager.InstallServiceUpdates(installLocation);
                }
                catch (NotImplementedException ex)
                {
                    // It first stops the Windows service through ServiceController.Status, which Mono lacks.
                    Console.WriteLine("  stopped at ServiceController: " + ex.Message);
                }
                Console.WriteLine("Installing the module updates:");
                manager.InstallModuleUpdates(modules, installLocation);
                Console.WriteLine("Restart needed: " + manager.RestartNeeded);

                // The notifications are sent from background tasks.
                Thread.Sleep(2000);
                Console.WriteLine("The Deployment Center stand-in received:");
                lock (deploymentCenter.Service.Notifications)
                    foreach (var notification in deploymentCenter.Service.Notifications)
                        Console.WriteLine("  " + notification);

                log.WriteToFile(Path.Combine(root, "WebInstaller.log"));
                log.WriteEventsToFile(Path.Combine(root, "WebInstallerEvents.xml"));
                Console.WriteLine("Log: " + Path.Combine(root, "WebInstaller.log"));
                // The exit code comes from the logged events, not from the console output above.
                return log.StatusEvents.Events.All(x => x.EventType != InstallEventType.Error) ? 0 : 1;
            }
            finally
            {
                deploymentCenter.Stop();
            }
        }

        /// <summary>
        /// The demo machine in WORKDIR and Mono's registry, and the Deployment Center stand-in's
        /// catalogue and package.
        /// </summary>
        private static Drarotro.Stubs.DeploymentCenter.Program SeedMachine(string root)
        {
            string autoUpdate = Path.Combine(root, "AutoUpdate");
            string packages = Path.Combine(root, "packages");
            // The answer file below names this key with Version=10.1.0, next to the 10.0.0
            // registered for it further down.
            string moduleKey = RegistryProxy.ServicesRegKeyPath + AutoUpdateKey + @"\Applications\ERP100\LE\ERP";
            Directory.CreateDirectory(Path.Combine(autoUpdate, "Packaging"));
            Directory.CreateDirectory(packages);
            File.Copy(typeof(Drarotro.Stubs.Unzip.Program).Assembly.Location, Path.Combine(autoUpdate, "Packaging", "unzip.exe"), true);

            string package = Path.Combine(packages, "ERP100_LE_ERP_10.1.0.zip");
            // ZipFile.Open in Create mode fails on an existing file, so a package left by an
            // earlier run is deleted first; Delete does nothing if the file is missing.
            File.Delete(package);
            using (ZipArchive zip = ZipFile.Open(package, ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(typeof(Drarotro.Stubs.Setup.Program).Assembly.Location, "setup.exe");
                using (var iss = new StreamWriter(zip.CreateEntry("ERP.iss").Open()))
                    iss.Write("[InstallShield Silent]\r\n[SdAskDestPath-0]\r\nszDir=<TAG_PATH>\r\n[Setup]\r\nResultCode=0\r\nRegistryKey=" + moduleKey + "\r\nVersion=10.1.0\r\n");
            }
            File.WriteAllText(Path.Combine(packages, "ERP100_LE_ERP_10.1.0.html"), "<html><body>Drarotro ERP 10.1.0</body></html>");
            string catalogue = Path.Combine(root, "catalogue.xml");
            File.WriteAllText(catalogue,
                "<Catalogue><Families Family='ERP100' Line='LE' FamilyDescription='ERP' LineDescription='Enterprise' />"
                + "<Applications Family='ERP100' Line='LE' Application='ERP' Name='Drarotro ERP' />"
                + "<Updates ProductID='ERP100_LE_ERP' ReleaseID='7C1D2E0A-5B44-4E0C-9B8A-0A1D2C3E4F51' UpdateType='1' ReleaseTypeID='68A1B58B-EFE6-4B9E-87DF-36B7D161A8C1'"
                + " Family='ERP100' Line='LE' Application='ERP' Major='10' Minor='1' Revision='0' SetupType='1' SeverityType='5'"
                + " FullName='Drarotro ERP' InstallOrder='1' ReleaseDate='2026-11-30T00:00:00' Package='ERP100_LE_ERP_10.1.0.zip' Notes='ERP100_LE_ERP_10.1.0.html' /></Catalogue>");

            // Three keys get a version, an install directory and an empty RELATIVEPACKAGEPATH: the
            // module at 10.0.0, the platform key and the AutoUpdate key at 3.0.0.
            Register(moduleKey, "10.0.0", Path.Combine(root, "Drarotro", "ERP"));
            Register(RegistryProxy.PwsRegistryKeyPath, "3.0.0", Path.Combine(root, "Drarotro", "WindowsService"));
            Register(RegistryProxy.ServicesRegKeyPath + AutoUpdateKey, "3.0.0", autoUpdate);
            // CreateSubKey opens the keys Register just wrote, so these calls only add values to
            // them.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(moduleKey))
                key.SetValue("INSTALLTYPE", "1");
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RegistryProxy.PwsRegistryKeyPath))
                key.SetValue("FAMILY", "AWS100");
            // PATH points at the AutoUpdate folder created above.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RegistryProxy.ServicesRegKeyPath + AutoUpdateKey))
                key.SetValue("PATH", autoUpdate);

            return new Drarotro.Stubs.DeploymentCenter.Program(catalogue, packages, FreePort(), FreePort());
        }

        /// <summary>
        /// CreateSubKey opens the key if it exists and creates it otherwise, so a rerun overwrites
        /// the values instead of failing.
        /// </summary>
        private static void Register(string keyName, string version, string installDir)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyName))
            {
                key.SetValue("VERSION", version);
                key.SetValue("PRODUCTINSTALLDIR", installDir);
                key.SetValue("RELATIVEPACKAGEPATH", string.Empty);
            }
        }

        /// <summary>
        /// Same technique as in the other example: the system assigns an unused loopback port, and
        /// the listener is released before the port is handed on.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
