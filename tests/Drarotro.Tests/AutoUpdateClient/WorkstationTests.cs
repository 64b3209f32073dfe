/*
 * Drives the workstation update engine directly, without the Windows service around it. Each test
 * builds a ClientMachine in a using block and calls PersistenceHelper, CommunicationServer or
 * WorkstationManager. It then checks the application's registry VERSION value, the installation
 * logs, the heartbeat section of the service INI and what the callback client received. Installs
 * report back through a CallbackClient, and the tests wait on its events for up to Wait before
 * reading the final message type. Registry keys, INI files and statics such as
 * ServiceWorkingThread.InstallationInProgress are shared across tests. For that reason the class
 * sits in the "AutoUpdateClient" xUnit collection, so its tests never run in parallel with each
 * other or with the service tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Drarotro.AutoUpdate.Core;
using Drarotro.AutoUpdate.Core.ServiceContracts;
using Drarotro.AutoUpdateClient.Core;
using Drarotro.AutoUpdateClient.Core.Configuration;
using Drarotro.AutoUpdateClient.Core.Static_Helpers;
using Drarotro.AutoUpdateClient.Engine;
using Drarotro.Hesiod.Core.Utils;
using Drarotro.Hesiod.DataModel.Communication.Specific;
using Xunit;

namespace Drarotro.Tests.AutoUpdateClient
{
    [Collection("AutoUpdateClient")]
    public class WorkstationTests
    {
        /// <summary>
        /// Upper bound for every wait on a callback event or spin, so a stuck install fails its
        /// assertion instead of hanging the run.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Loads the saved service settings and switches off AutomaticClean before a test hands
        /// them to a server or manager.
        /// </summary>
        private static ServiceConfiguration Config()
        {
            var config = new ServiceConfiguration().Load();
            config.CleanHistoryConfig.AutomaticClean = false;
            return config;
        }

        /// <summary>
        /// Reads one key of this workstation's section, "AUC_" plus the machine name, from the
        /// service INI. For example, "StatusID" returns the enuServiceStatus number as text.
        /// </summary>
        private static string Heartbeat(ClientMachine machine, string key)
        {
            return IniFileAccessHelper.IniReadValue(machine.ServiceIni, "AUC_" + Environment.MachineName, key);
        }

        [Fact]
        public void LoadSettingsFromCurrentInstallation_FindsInstalledProductsAndTheirServerVersions()
        {
            using (var machine = new ClientMachine())
            {
                // Keys are the upper-cased family, line and application joined by underscores,
                // which is why the family is upper-cased when building the lookup.
                var apps = PersistenceHelper.LoadSettingsFromCurrentInstallation();

                Assert.Contains("AWS300_LE_AWS", apps.Keys);
                Assert.Contains("AWS300_LE_AUP", apps.Keys);
                var app = apps[machine.Family.ToUpper() + "_XRP_APP"];
                // The installed version is 10.0000.0001 and the server has 10.0000.0002, so the
                // entry reports an update, while the AWS entry reports none.
                Assert.Equal("10.0000.0001", app.Version);
                Assert.Equal("10.0000.0002", app.ServerVersion);
                Assert.True(app.UpdateAvailable);
                Assert.False(apps["AWS300_LE_AWS"].UpdateAvailable);
            }
        }

        [Fact]
        public void CheckAndInstallServerUpdates_InstallsNewerVersion_WritesLogAndHeartbeat_AndNotifiesCallback()
        {
            using (var machine = new ClientMachine())
            using (var client = new CallbackClient(new CommunicationServer { ServiceConfiguration = Config() }))
            {
                // StartInstall returns before the install ends, so the outcome is only read after
                // the final callback and the end of InstallationInProgress.
                client.Proxy.StartInstall(null);

                Assert.True(client.Final.Wait(Wait));
                // The install runs on the service's thread, which sets the final status after the
                // final message.
                Assert.True(SpinWait.SpinUntil(() => !ServiceWorkingThread.InstallationInProgress, Wait));
                Assert.Equal(MessageTypeEnum.InstallSucceeded, client.FinalType);
                Assert.NotEmpty(client.Messages);
                // After a successful run, the application's registry version equals the server
                // version.
                Assert.Equal("10.0000.0002", ClientMachine.ReadValue(machine.AppKey("app"), "VERSION"));

                // Single fails unless exactly one logged instance matches family plus "_xrp", and
                // exactly one application entry is named "app".
                var log = PersistenceHelper.LoadLastInstallationLog().Single(s => s.InstallIntance == machine.Family + "_xrp");
                Assert.Equal(InstallationState.CompletedSuccess, log.ApplicationStatus.Single(a => a.Application == "app").InstallState);

                // The heartbeat ends in Ready with a LastPing stamp, and the upper-cased machine
                // name appears in the semicolon-separated AUCWorkstations list of the Servidor
                // section.
                Assert.Equal(((int)PersistenceHelper.enuServiceStatus.Ready).ToString(), Heartbeat(machine, "StatusID"));
                Assert.NotEmpty(Heartbeat(machine, "LastPing"));
                Assert.Contains(Environment.MachineName.ToUpper(), IniFileAccessHelper.IniReadValue(machine.ServiceIni, "Servidor", "AUCWorkstations").Split(';'));
                // The setup answer file in Packaging is gone once the install has finished.
                Assert.False(File.Exists(Path.Combine(machine.Client, "Packaging", "parameter.tmp")));
            }
        }

        [Fact]
        public void CheckAndInstallServerUpdates_SetupExitCodeFailure_ReportsErrorAndKeepsVersion()
        {
            using (var machine = new ClientMachine())
            using (var client = new CallbackClient(new CommunicationServer { ServiceConfiguration = Config() }))
            {
                // Replaces the package so its setup result has ResultCode 0 but ExitCode 42. The
                // test expects the exit code alone to mark the install as failed.
                machine.AddPackage("app", "ResultCode=0\nExitCode=42\n");

                // Runs the check on the test thread with the server's own configuration; the
                // server still relays the callbacks to the client.
                new WorkstationManager { serviceConfiguration = client.Server.ServiceConfiguration }.CheckAndInstallServerUpdates(client.Server, false);

                Assert.True(client.Final.Wait(Wait));
                Assert.Equal(MessageTypeEnum.InstallFailed, client.FinalType);
                var app = client.Server.GetLatestInstallStatus(null).Single(s => s.InstallIntance == machine.Family + "_xrp").ApplicationStatus.Single(a => a.Application == "app");
                Assert.Equal(InstallationState.CompletedError, app.InstallState);
                // The error text carries the exit code, and the registry keeps the old version.
                Assert.Contains("42", app.InstallError);
                Assert.Equal("10.0000.0001", ClientMachine.ReadValue(machine.AppKey("app"), "VERSION"));
                // A failed install leaves the heartbeat in the Error status.
                Assert.Equal(((int)PersistenceHelper.enuServiceStatus.Error).ToString(), Heartbeat(machine, "StatusID"));
            }
        }

        [Fact]
        public void InstallNewApplications_InstallsTheApplicationOfferedInServerApps()
        {
            using (var machine = new ClientMachine())
            {
                // Makes the server list an application named "new" that this workstation does not
                // have yet.
                machine.OfferNewApplication("new");

                var server = new CommunicationServer { ServiceConfiguration = Config() };
                var newApps = server.GetNewServerApps(null);

                // Assert.Single returns the one offered entry and fails if the server offers
                // anything else.
                var app = Assert.Single(newApps.Key);
                Assert.Equal("new", app.App);
                // Only entries flagged Install are meant to be installed. The list and the Value
                // from GetNewServerApps go back unchanged.
                app.Install = true;
                server.StartNewAppsInstall(string.Empty, newApps.Key.ToList(), newApps.Value);

                // The checks follow without any wait, so the test relies on StartNewAppsInstall
                // finishing before it returns.
                Assert.True(DeploymentHelper.isAppInstalled(ClientMachine.ClientKey, machine.Family, ClientMachine.Line, "new", false));
                Assert.Equal("10.0000.0001", ClientMachine.ReadValue(machine.AppKey("new"), "VERSION"));
                var log = server.GetLatestInstallStatus(null).Single(s => s.InstallIntance == machine.Family + "_xrp");
                Assert.Equal(InstallationState.CompletedSuccess, log.ApplicationStatus.Single(a => a.Application == "new").InstallState);
            }
        }

        [Fact]
        public void CheckAndInstallServerUpdates_ModuleInUse_SendsBlockMessageAndCancels()
        {
            using (var machine = new ClientMachine())
            using (var client = new CallbackClient(new CommunicationServer { ServiceConfiguration = Config() }))
            using (var sleep = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false }))
            {
                try
                {
                    // ModulesInUse names sleep.exe for the application, so the manager finds it
                    // running and blocks the install.
                    using (var key = Registry.LocalMachine.OpenSubKey(machine.AppKey("app"), true))
                        key.SetValue("ModulesInUse", "sleep.exe");

                    new WorkstationManager { serviceConfiguration = client.Server.ServiceConfiguration }.CheckAndInstallServerUpdates(client.Server, false);

                    Assert.True(client.Blocked.Wait(Wait));
                    // Mono names a process without a window "null" (MainWindowTitle), so only the count is checked.
                    Assert.Single(client.BlockedModules);
                    // A blocked install keeps the old version and leaves the heartbeat Canceled.
                    Assert.Equal("10.0000.0001", ClientMachine.ReadValue(machine.AppKey("app"), "VERSION"));
                    Assert.Equal(((int)PersistenceHelper.enuServiceStatus.Canceled).ToString(), Heartbeat(machine, "StatusID"));
                }
                finally
                {
                    sleep.Kill();
                }
            }
        }

        [Fact]
        public void ServiceConfiguration_SavesAndLoads_AndHistoryCleanRemovesOldLogsAndEmptyDownloads()
        {
            using (var machine = new ClientMachine())
            {
                // CleanHistory with a HistoryLimit of 0 makes any existing log old enough to
                // remove. CleanDownloads lets the clean prune download folders.
                var config = new ServiceConfiguration().Load();
                config.ServicePort = 8123;
                config.CleanHistoryConfig.CleanHistory = true;
                config.CleanHistoryConfig.HistoryLimit = 0;
                config.CleanHistoryConfig.CleanDownloads = true;
                // Save takes the settings to write as its argument.
                config.Save(config);

                var loaded = new ServiceConfiguration().Load();
                Assert.Equal(8123, loaded.ServicePort);
                // ServerName is not set by the test, so this checks that untouched settings
                // survive the save and reload.
                Assert.Equal("localhost", loaded.ServerName);
                Assert.True(loaded.CleanHistoryConfig.CleanHistory);

                // A log named in the per-instance pattern for this family and line.
                string oldLog = Path.Combine(machine.Client, "Configuration", "Logs", machine.Family + "_xrp_2020_1_1_0_0_0.xml");
                File.WriteAllText(oldLog, "<InstallStatus />");
                // An empty folder for the patch version under the family's Downloads tree.
                string emptyPatch = Path.Combine(machine.Client, "Downloads", machine.Family, "app", "10.0000.0002");
                Directory.CreateDirectory(emptyPatch);
                // Lets more than a second pass, so the new log and folder are strictly older than
                // the moment the clean runs.
                Thread.Sleep(1100);

                loaded.ExecuteHistoryClean(true);

                Assert.False(File.Exists(oldLog));
                // The whole family folder disappears, not just the empty version folder, once
                // nothing is left under it.
                Assert.False(Directory.Exists(Path.Combine(machine.Client, "Downloads", machine.Family)));
            }
        }

        [Fact]
        public void ValidateServiceUpdates_AfterSelfUpdateNeedingReboot_RecordsRunOnceOperationsAndReportsReboot()
        {
            // Machine-wide RunOnce key. The finally block removes the test's value from it again.
            const string runOnceKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce";
            using (var machine = new ClientMachine())
            using (var client = new CallbackClient(new CommunicationServer { ServiceConfiguration = Config() }))
            {
                try
                {
                    // The service stopped while APP's setup ran: its answer file and service log are
                    // still there, the setup's log says success, and the setup asked for a reboot.
                    PersistenceHelper.SaveServiceUpdateLog(new ApplicationStatus { Application = "app", Family = machine.Family, Line = ClientMachine.Line, Version = "10.0000.0002", InstallState = InstallationState.InstallBegin });
                    ClientMachine.WriteFile(Path.Combine(machine.Client, "Packaging", "parameter.tmp"), "[InstallShield Silent]\n");
                    ClientMachine.WriteFile(Path.Combine(machine.Client, "Packaging", "setup.log"), "[ResponseResult]\nResultCode=0\n");
                    // The temp Setup.Log carries the setup's reboot request.
                    ClientMachine.WriteFile(Path.Combine(Path.GetTempPath(), "Setup.Log"), "[DRAROTRO]\nRestart=1\n");
                    using (var key = Registry.LocalMachine.CreateSubKey(runOnceKey))
                        key.SetValue(machine.Family + "_app_Finish", @"C:\Setup\setup.exe -s -finish");

                    // Under Mono, closing one RegistryKey closes every open key on the same path, so
                    // the products are loaded before ValidateServiceUpdates opens the client's key.
                    ServiceWorkingThread.AvailableApplications = PersistenceHelper.LoadSettingsFromCurrentInstallation();
                    // ValidateServiceUpdates finishes the interrupted update. The expected results
                    // are a Reboot final message, removal of the service update log, and a "_Last"
                    // log written for the instance.
                    new WorkstationManager { serviceConfiguration = client.Server.ServiceConfiguration }.ValidateServiceUpdates(client.Server);

                    Assert.True(client.Final.Wait(Wait));
                    Assert.Equal(MessageTypeEnum.Reboot, client.FinalType);
                    Assert.Contains(@"C:\Setup\setup.exe -s -finish", File.ReadAllText(Path.Combine(machine.Client, "Configuration", "RunOnceOperations.xml")));
                    Assert.False(File.Exists(Path.Combine(machine.Client, "Configuration", "Logs", "app_ServiceUpdate.xml")));
                    Assert.True(File.Exists(Path.Combine(machine.Client, "Configuration", "Logs", machine.Family + "_xrp_Last.xml")));
                }
                finally
                {
                    // The false argument lets DeleteValue pass silently when the value is already
                    // absent.
                    using (var key = Registry.LocalMachine.OpenSubKey(runOnceKey, true))
                        key.DeleteValue(machine.Family + "_app_Finish", false);
                }
            }
        }

        [Fact]
        public void GetInstanceConfigurationFile_UnknownShare_ReportsFamilyLineKeyDiskAndFile()
        {
            using (var machine = new ClientMachine())
            {
                // The path is built with backslashes and converted to forward slashes before
                // writing. A new FamiliesList is written so the share's list has no entry to
                // match.
                string newApps = (machine.Share + @"\WindowsService300\AutoUpdate\Configuration\NewApplicationsList.xml").Replace('\\', '/');
                new FamiliesList().WriteXml(newApps);

                // Assert.Throws requires exactly System.Exception, not a derived type.
                var ex = Assert.Throws<Exception>(() => PersistenceHelper.GetInstanceConfigurationFile("erp300", "xrp", "erp300"));

                // The message starts with family, line and key separated by " | ", followed by the
                // disk and file parts.
                Assert.Contains("erp300 | xrp | erp300 | ", ex.Message);
            }
        }
    }
}
