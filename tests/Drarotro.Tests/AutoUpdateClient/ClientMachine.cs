/*
 * Test fixtures for the auto-update client under Mono. ClientMachine builds a workstation in the
 * machine registry and a temporary server share, where the instance's SetupN.ini offers app
 * 10.0000.0002 against the installed 10.0000.0001, and it resets the static state of
 * ServiceWorkingThread. CallbackClient hosts a given CommunicationServer on a loopback NetTcp
 * endpoint and records its duplex callbacks in a list and in events that tests wait on. Both touch
 * process-wide state (the registry and ServiceWorkingThread's static fields), so the tests that
 * use them run one at a time through the collection defined here, and each Dispose removes what
 * its object set up.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using Microsoft.Win32;
using Drarotro.AutoUpdate.Core;
using Drarotro.AutoUpdate.Core.ServiceContracts;
using Drarotro.AutoUpdateClient.Core;
using Drarotro.AutoUpdateClient.Engine;
using Drarotro.Hesiod.Core.Registry;
using Drarotro.Hesiod.Core.Xaml;
using Xunit;

namespace Drarotro.Tests.AutoUpdateClient
{
    /// <summary>
    /// Test classes marked with the AutoUpdateClient collection run one after another.
    /// DisableParallelization also keeps this collection from running alongside any other, since
    /// every machine writes the same client key and the same static fields.
    /// </summary>
    [CollectionDefinition("AutoUpdateClient", DisableParallelization = true)]
    public class AutoUpdateClientCollection
    {
    }

    /// <summary>
    /// A workstation with the client installed and one ERP instance (family erpxxxxxx, line xrp,
    /// application app 10.0000.0001), seeded in Mono's registry, and a temporary server share holding
    /// the SetupN.ini files and app 10.0000.0002's package with the setup stand-in (stubs/Setup).
    /// Each machine has its own family name: Mono's registry cannot recreate a key deleted while the
    /// code still holds it open, so the client's keys are overwritten and only the family's removed.
    /// Names are lower-case because Mono's registry lower-cases key names and the code builds the
    /// share's paths from them.
    /// </summary>
    public sealed class ClientMachine : IDisposable
    {
        public const string Line = "xrp";

        /// <summary>
        /// Format N gives 32 lower-case hex digits, so the family looks like erp3fa9c1. It stays
        /// the same after Mono lower-cases key names.
        /// </summary>
        public readonly string Family = "erp" + Guid.NewGuid().ToString("N").Substring(0, 6);

        /// <summary>
        /// Root is a fresh temp folder. Share and AwsFolder lie under it, and Client lies under
        /// AwsFolder, so deleting Root in Dispose removes all of them.
        /// </summary>
        public readonly string Root, Share, AwsFolder, Client, ServiceIni, InstanceIni;

        public static string ClientKey { get { return RegistryProxy.ServicesRegKeyPath + @"\" + GlobalConsts.cAutoUpdateClientKey; } }

        public string AppKey(string app) { return ClientKey + @"\Applications\" + Family + @"\" + Line + @"\" + app; }

        /// <summary>
        /// The array holds 1033 plus the LCIDs of the current culture and UI culture, with
        /// duplicates removed; on an en-US machine all three are 1033 and it has one entry. Values
        /// are written for each entry, so whichever of these languages the code looks up is
        /// present.
        /// </summary>
        private static readonly string[] Languages = new[] { "1033", CultureInfo.CurrentCulture.LCID.ToString(), CultureInfo.CurrentUICulture.LCID.ToString() }.Distinct().ToArray();

        public static Dictionary<string, string> Descriptions(string text)
        {
            return Languages.ToDictionary(l => l, l => text);
        }

        public ClientMachine()
        {
            Root = Path.Combine(Path.GetTempPath(), "auc-" + Guid.NewGuid().ToString("N"));
            Share = Path.Combine(Root, "share");
            AwsFolder = Path.Combine(Root, "aws");
            Client = Path.Combine(AwsFolder, "AutoUpdateClient");
            // One call creates Client, its Configuration\Logs folder and any missing parents.
            Directory.CreateDirectory(Path.Combine(Client, "Configuration", "Logs"));
            Directory.CreateDirectory(Path.Combine(Client, "Packaging"));

            // The code splits these paths on "\SetupRede\" and "\WindowsService300\", as on Windows.
            ServiceIni = Share + @"\WindowsService300\SetupRede\LE\SetupN.ini";
            InstanceIni = Share + @"\" + Family + @"\SetupRede\" + Line + @"\SetupN.ini";
            // The service's SetupN.ini states 03.0000.0001 for both service and client, the same
            // VERSION seeded below, so they offer nothing newer.
            WriteFile(ServiceIni, "[Servidor]\nVersao_AWS=03.0000.0001\nVersao_AUP=03.0000.0001\n");
            // The instance offers app at 10.0000.0002 while its registry key holds 10.0000.0001,
            // which makes one pending update.
            WriteFile(InstanceIni, "[Servidor]\nVersao_app=10.0000.0002\nApls=app\n");
            Directory.CreateDirectory(Share + @"\WindowsService300\AutoUpdate\Configuration");
            AddPackage("app", "ResultCode=0\nExitCode=0\nRegistryKey=" + AppKey("app") + "\nVersion=10.0000.0002\n");

            // Deepest key first: creating it recreates on disk any parent key that another test
            // deleted while Mono's registry still holds it in its cache.
            using (var app = Registry.LocalMachine.CreateSubKey(AppKey("app")))
            {
                foreach (var l in Languages) app.SetValue("Application_" + l, "Accounting");
                app.SetValue("VERSION", "10.0000.0001");
                // This is only a path under Root; no folder is created for it.
                app.SetValue("PRODUCTINSTALLDIR", Path.Combine(Root, "erp"));
            }
            using (var line = Registry.LocalMachine.CreateSubKey(ClientKey + @"\Applications\" + Family + @"\" + Line))
            {
                foreach (var l in Languages) line.SetValue("Line_" + l, "Executive");
                // The family name also serves as disk and registry name, matching the key named
                // after the family that is written below.
                line.SetValue("KEYDISK", Family);
                line.SetValue("KEYREG", Family);
            }
            using (var family = Registry.LocalMachine.CreateSubKey(ClientKey + @"\Applications\" + Family))
                foreach (var l in Languages) family.SetValue("Family_" + l, "ERP");
            using (var client = Registry.LocalMachine.CreateSubKey(ClientKey))
            {
                // Mono's registry tells value names by case; the code reads both spellings.
                client.SetValue("ProductInstallDir", Client);
                client.SetValue("PRODUCTINSTALLDIR", Client);
                client.SetValue("VERSION", "03.0000.0001");
                foreach (var l in Languages) client.SetValue("Application_" + l, "Deployment Center Client");
            }
            using (var pws = Registry.LocalMachine.CreateSubKey(RegistryProxy.PwsRegistryKeyPath))
            {
                pws.SetValue("FAMILY", "AWS300");
                pws.SetValue("VERSION", "03.0000.0001");
                // The service's install folder is AwsFolder, the parent of Client.
                pws.SetValue("ProductInstallDir", AwsFolder);
                foreach (var l in Languages) pws.SetValue("Application_" + l, "Windows Service");
            }
            string probe = @"SOFTWARE\Ixriren\WindowsService300\" + Family;
            Registry.LocalMachine.CreateSubKey(probe).Close();
            Registry.LocalMachine.DeleteSubKey(probe);
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Ixriren\WindowsService300"))
                key.SetValue("PathSetupN", ServiceIni);
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Ixriren\" + Family))
                key.SetValue("PathSetupN", InstanceIni);

            // ServiceWorkingThread's fields are static and outlive a test. Each machine therefore
            // turns impersonation off, clears the cached application lists and flags left by an
            // earlier test, and points ServerLocation at its own share.
            ServiceWorkingThread.UseImpersonation = false;
            ServiceWorkingThread.AvailableApplications = null;
            ServiceWorkingThread.blockedInstalls = null;
            ServiceWorkingThread.InstallationInProgress = false;
            ServiceWorkingThread.isServer = false;
            ServiceWorkingThread.ServerLocation = Share;
        }

        /// <summary>
        /// The application's package on the share: the setup stand-in with its Setup.ini, and the
        /// ISS template beside the instance's SetupN.ini.
        /// </summary>
        public void AddPackage(string app, string setupIni)
        {
            // InstanceIni is built with backslashes, which are no separators for
            // Path.GetDirectoryName under Mono, so they become '/' first. The package then lands
            // in Share/<family>/SetupRede/xrp/<app>/Disk1.
            string disk1 = Path.Combine(Path.GetDirectoryName(InstanceIni.Replace('\\', '/')), app, "Disk1");
            Directory.CreateDirectory(disk1);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "setup.exe"), Path.Combine(disk1, "setup.exe"), true);
            WriteFile(Path.Combine(disk1, "Setup.ini"), "[Setup]\n" + setupIni);
            // The answer-file template goes to ISS/<app>.iss, beside the instance's SetupN.ini.
            WriteFile(Path.Combine(Path.GetDirectoryName(InstanceIni.Replace('\\', '/')), "ISS", app + ".iss"),
                "[InstallShield Silent]\nVersion=v7.00\nFile=Response File\n[SdAskDestPath-0]\n<TAG_PATH>\nResult=1\n");
        }

        /// <summary>
        /// The server's list (ServerApps.xml on the share) offers the application at 10.0000.0001, with its package.
        /// </summary>
        public void OfferNewApplication(string app)
        {
            var offered = new ServerAppsList();
            offered.Add(new ServerApp
            {
                Family = Family, Line = Line, App = app, KeyDisk = Family, Version = "10.0000.0001",
                InstallOrder = 1, FamilyInstallOrder = 1, Visible = true,
                FamilyDescriptions = Descriptions("ERP"), LineDescriptions = Descriptions("Executive"), ApplicationDescriptions = Descriptions("Payroll"),
            });
            XamlLoader<ServerAppsList>.Serialize((Share + @"\WindowsService300\AutoUpdate\Configuration\ServerApps.xml").Replace('\\', '/'), offered);
            AddPackage(app, "RegistryKey=" + AppKey(app) + "\nVersion=10.0000.0001\n");
        }

        public static void WriteFile(string path, string text)
        {
            // Paths may mix '\' and '/', and all become '/' so the directory can be created. Line
            // ends become CRLF, so "[Servidor]\nApls=app\n" is written as
            // "[Servidor]\r\nApls=app\r\n", as in a Windows ini file.
            path = path.Replace('\\', '/');
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.Replace("\n", "\r\n"));
        }

        public static string ReadValue(string key, string name)
        {
            // The result is null when the key or the value is missing. A value stored as anything
            // but a string throws InvalidCastException at the cast.
            using (var k = Registry.LocalMachine.OpenSubKey(key))
                return k == null ? null : (string)k.GetValue(name);
        }

        public void Dispose()
        {
            // Only the family's application subtree and the family's own key are removed, and only
            // when present, because DeleteSubKeyTree throws on a missing key. The client key, the
            // service key and the WindowsService300 key stay for the next machine to overwrite.
            foreach (var key in new[] { ClientKey + @"\Applications\" + Family, @"SOFTWARE\Ixriren\" + Family })
                if (Registry.LocalMachine.OpenSubKey(key) != null)
                    Registry.LocalMachine.DeleteSubKeyTree(key);
            // The cached applications and blocks are cleared again, so nothing from this machine's
            // family reaches the next test.
            ServiceWorkingThread.AvailableApplications = null;
            ServiceWorkingThread.blockedInstalls = null;
            // An IOException, such as one from a file still open, leaves the folder behind; other
            // exceptions propagate.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// A client of the workstation service: CommunicationServer hosted on a free loopback port over
    /// NetTcp, and a duplex channel registered for its callbacks.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public sealed class CallbackClient : ICallbacks, IDisposable
    {
        public readonly CommunicationServer Server;
        public readonly ICommunicationServer Proxy;
        private readonly ServiceHost host;
        private readonly DuplexChannelFactory<ICommunicationServer> factory;

        /// <summary>
        /// Notification texts are kept in arrival order. Callbacks may run concurrently under
        /// ConcurrencyMode.Multiple, so Notification adds to the list under its lock.
        /// </summary>
        public readonly List<string> Messages = new List<string>();
        /// <summary>
        /// FinalNotification sets Final, and BlockNotification sets Blocked, each after storing
        /// FinalType or BlockedModules, so a test that wakes on an event can read the matching
        /// field.
        /// </summary>
        public readonly ManualResetEventSlim Final = new ManualResetEventSlim(), Blocked = new ManualResetEventSlim();
        public MessageTypeEnum FinalType;
        public List<string> BlockedModules;

        public CallbackClient(CommunicationServer server)
        {
            Server = server;
            // Binding port 0 lets the system pick a free port, which is read and released at once
            // so the WCF host can listen on it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var address = "net.tcp://127.0.0.1:" + port + "/AutoUpdateClient";
            // A ServiceHost built from an instance hosts that one object, so every client call
            // reaches the test's server. WCF requires such a service to use
            // InstanceContextMode.Single.
            host = new ServiceHost(server);
            // Security None, used on both ends, keeps NetTcp from asking for Windows credentials.
            host.AddServiceEndpoint(typeof(ICommunicationServer), new NetTcpBinding(SecurityMode.None), address);
            host.Open();

            // The InstanceContext wraps this object, so the server's callbacks arrive at the
            // methods below.
            factory = new DuplexChannelFactory<ICommunicationServer>(new InstanceContext(this), new NetTcpBinding(SecurityMode.None), new EndpointAddress(address));
            Proxy = factory.CreateChannel();
            // Registration with a null argument must answer ServerOK, or construction fails the
            // test.
            Assert.Equal(ResponseType.ServerOK, Proxy.RegisterClient(null));
        }

        public void Notification(byte[] serviceAuthToken, string message, ImportanceEnum importance, MessageTypeEnum messageType, List<InstallStatus> lstStatus)
        {
            lock (Messages) Messages.Add(message);
        }

        public void BlockNotification(byte[] serviceAuthToken, string message, ImportanceEnum importance, List<string> blockedModules, DateTime blockDate, long blockPeriod, List<InstallStatus> lstStatus, ModulesInUseList modulesInUse)
        {
            BlockedModules = blockedModules;
            Blocked.Set();
        }

        public void FinalNotification(byte[] serviceAuthToken, string message, ImportanceEnum importance, MessageTypeEnum messageType, List<InstallStatus> lstStatus)
        {
            FinalType = messageType;
            Final.Set();
        }

        public void UninstallEndNotification(bool reboot, string error)
        {
        }

        public void StartStatusWindow(string requestOrigin)
        {
        }

        public void Dispose()
        {
            // Close throws on a faulted channel or host, and Abort then releases it without a
            // graceful shutdown.
            try { factory.Close(); } catch { factory.Abort(); }
            try { host.Close(); } catch { host.Abort(); }
        }
    }
}
