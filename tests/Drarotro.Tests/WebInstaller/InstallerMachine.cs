using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Drarotro.Hesiod.Core.Registry;
using Microsoft.Win32;
using Xunit;

namespace Drarotro.Tests.WebInstaller
{
    [CollectionDefinition("WebInstaller", DisableParallelization = true)]
    public class WebInstallerCollection
    {
    }

    /// <summary>
    /// A machine the web installer updates: the AutoUpdate server keys in Mono's registry (PATH,
    /// VERSION, the platform's VERSION), the installed module FAMILY LE ERP at 10.0.0, and the
    /// Deployment Center stand-in offering its release 10.1.0, whose package holds the setup
    /// stand-in with an answer file template (ERP.iss) that sets the new version. Each machine has
    /// its own family: Mono's registry cannot recreate a key deleted while it is still open.
    /// </summary>
    public sealed class InstallerMachine : IDisposable
    {
        public const string ReleaseID = "2B5E0C1A-7D3F-4A8E-9C21-5F0D3E6B7A19";

        public readonly string Family = "ERP" + Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant();
        public readonly string Root = Path.Combine(Path.GetTempPath(), "wi-" + Guid.NewGuid().ToString("N"));
        public readonly string AutoUpdatePath, InstallLocation, Downloads;
        public readonly Stubs.DeploymentCenter.Program DeploymentCenter;

        public static string AutoUpdateKey { get { return RegistryProxy.ServicesRegKeyPath + @"\Ixriren AutoUpdate"; } }

        public string ModuleKey { get { return AutoUpdateKey + @"\Applications\" + Family + @"\LE\ERP"; } }

        public InstallerMachine(string fileCheckSum = null)
        {
            AutoUpdatePath = Path.Combine(Root, "AutoUpdate");
            InstallLocation = Path.Combine(Root, "Drarotro");
            Downloads = Path.Combine(Root, "Downloads");
            string packages = Path.Combine(Root, "packages");
            Directory.CreateDirectory(Path.Combine(AutoUpdatePath, "Packaging"));
            Directory.CreateDirectory(packages);
            File.Copy(typeof(Stubs.Unzip.Program).Assembly.Location, Path.Combine(AutoUpdatePath, "Packaging", "unzip.exe"));

            using (ZipArchive zip = ZipFile.Open(Path.Combine(packages, "erp.zip"), ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(typeof(Stubs.Setup.Program).Assembly.Location, "setup.exe");
                using (var iss = new StreamWriter(zip.CreateEntry("ERP.iss").Open()))
                    iss.Write("[InstallShield Silent]\r\n[SdAskDestPath-0]\r\nszDir=<TAG_PATH>\r\n[Setup]\r\nResultCode=0\r\nRegistryKey=" + ModuleKey + "\r\nVersion=10.1.0\r\n");
            }
            File.WriteAllText(Path.Combine(packages, "erp.html"), "<html><body>ERP 10.1.0</body></html>");
            File.WriteAllText(Path.Combine(Root, "catalogue.xml"),
                "<Catalogue><Families Family='" + Family + "' Line='LE' FamilyDescription='ERP' LineDescription='Enterprise' />"
                + "<Applications Family='" + Family + "' Line='LE' Application='ERP' Name='Drarotro ERP' />"
                + "<Updates ProductID='" + Family + "_LE_ERP' ReleaseID='" + ReleaseID + "' UpdateType='1' ReleaseTypeID='68A1B58B-EFE6-4B9E-87DF-36B7D161A8C1'"
                + " Family='" + Family + "' Line='LE' Application='ERP' Major='10' Minor='1' Revision='0' SetupType='1' SeverityType='5'"
                + " FullName='Drarotro ERP' InstallOrder='1' ReleaseDate='2026-11-30T00:00:00'"
                + (fileCheckSum == null ? "" : " FileCheckSum='" + fileCheckSum + "'")
                + " Package='erp.zip' Notes='erp.html' /></Catalogue>");

            // No reboot pending from an earlier setup (InstallShield's Setup.Log in the temp folder).
            File.Delete(Path.Combine(Path.GetTempPath(), "Setup.Log"));

            DeploymentCenter = new Stubs.DeploymentCenter.Program(Path.Combine(Root, "catalogue.xml"), packages, AutoUpdateEngine.EngineFolder.FreePort(), AutoUpdateEngine.EngineFolder.FreePort());
            DeploymentCenter.Start();

            // Each installed product as its setup registers it: version, folder, package path, install type.
            Register(ModuleKey, "10.0.0", Path.Combine(InstallLocation, "ERP"));
            Registry.LocalMachine.OpenSubKey(ModuleKey, true).SetValue("INSTALLTYPE", "1");
            Register(RegistryProxy.PwsRegistryKeyPath, "3.0.0", Path.Combine(InstallLocation, "WindowsService"));
            Registry.LocalMachine.OpenSubKey(RegistryProxy.PwsRegistryKeyPath, true).SetValue("FAMILY", "AWS100");
            Register(AutoUpdateKey, "3.0.0", AutoUpdatePath);
            Registry.LocalMachine.OpenSubKey(AutoUpdateKey, true).SetValue("PATH", AutoUpdatePath);
        }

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
        /// The installer's modules.xml: the Deployment Center's address and the product with its module.
        /// </summary>
        public XElement ModulesConfig
        {
            get
            {
                return new XElement("modules",
                    new XAttribute("deploymentCenterService", DeploymentCenter.ServiceUrl),
                    new XAttribute("deploymentCenterService_Debug", DeploymentCenter.ServiceUrl),
                    new XElement("product", new XAttribute("family", Family), new XAttribute("line", "LE"), new XAttribute("minor", "1"),
                        new XElement("module", new XAttribute("name", "ERP"), new XAttribute("description", "Drarotro ERP"))));
            }
        }

        /// <summary>
        /// The notification types the stand-in received for the release, once count of them arrived
        /// (they are sent from background tasks).
        /// </summary>
        public List<string> Notifications(int count)
        {
            DateTime end = DateTime.Now.AddSeconds(20);
            List<string> types;
            do
            {
                lock (DeploymentCenter.Service.Notifications)
                    types = DeploymentCenter.Service.Notifications.Where(n => n.ReleaseID == ReleaseID).Select(n => n.Type).ToList();
                if (types.Count >= count)
                    break;
                Thread.Sleep(100);
            }
            while (DateTime.Now < end);
            return types;
        }

        public void Dispose()
        {
            DeploymentCenter.Stop();
            Registry.LocalMachine.DeleteSubKeyTree(AutoUpdateKey, false);
            try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
