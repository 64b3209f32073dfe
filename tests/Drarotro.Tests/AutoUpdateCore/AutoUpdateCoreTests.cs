/*
 * Runs the AutoUpdate core library against a throwaway server built by ServerMachine. Each test
 * opens one in a using block, so its registry keys and temporary folder are removed afterwards.
 * The test then drives one component (configuration save and load, the product manager and its
 * server-apps dump, status reporting, the approval files, run-once capture, external configuration
 * or history cleaning) and checks what it wrote, mostly by reading the files back through the
 * library's own loaders. Every test writes under the same LocalMachine keys, so the class sits in
 * the AutoUpdateCore collection, which turns off parallel runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Drarotro.AutoUpdate.Core;
using Drarotro.AutoUpdate.Core.Communication;
using Drarotro.AutoUpdate.Core.Configuration;
using Drarotro.AutoUpdate.Core.Products;
using Drarotro.Hesiod.Core.Configuration;
using Drarotro.Hesiod.Core.RecurrenceCalendar;
using Drarotro.Hesiod.Core.Xaml;
using Drarotro.Hesiod.DataModel.Communication.Specific;
using Xunit;

namespace Drarotro.Tests.AutoUpdateCore
{
    /// <summary>
    /// The collection is defined next to ServerMachine with parallel runs disabled, so these tests
    /// never run alongside ParameterUtilsTests, which seeds the same static registry keys.
    /// </summary>
    [Collection("AutoUpdateCore")]
    public class AutoUpdateCoreTests
    {
        [Fact]
        public void Configuration_FromRegistry_IsSavedAndLoadedBack_WithApplicationLicencesMovedToTheGlobalList()
        {
            using (var m = new ServerMachine())
            {
                var config = new AutoUpdateConfiguration();
                // The path equals the PATH value ServerMachine writes, trailing backslash
                // included. Building the configuration also leaves a Configuration folder under
                // Root, which the next assertion checks.
                Assert.Equal(m.Root + @"\", config.Path);
                Assert.True(Directory.Exists(Path.Combine(m.Root, "Configuration")));

                // The licence is set only on the application entry, not on the configuration's
                // global list, so the assertions below show that loading moves it.
                config.UpdateConfig = new UpdateConfiguration(AutoUpdateMode.AutomaticDownload, false, true, m.Root + @"\Downloads", true, false);
                config.UpdateConfig.Applications = new ApplicationsList { new ApplicationSetting(ServerMachine.Family, ServerMachine.Line, "LIC-1") };
                // config.Path already ends in a separator, so plain concatenation gives
                // Root\Configuration\AutoUpdateConfiguration.xml.
                string file = config.Path + @"Configuration\AutoUpdateConfiguration.xml";
                Assert.True(config.Save(file));

                var loaded = AutoUpdateConfiguration.Load(file);

                Assert.Equal(AutoUpdateMode.AutomaticDownload, loaded.UpdateConfig.AutoUpdateSetting);
                // Nothing on config set this address; it equals the AUTOUPDATEURL value
                // ServerMachine seeds in the registry.
                Assert.Equal("http://127.0.0.1:1/AutoUpdate.svc", loaded.WebServiceURL);
                // After loading, LIC-1 sits in the global Licenses list and the application's
                // LicensePath is left empty.
                Assert.Equal(new[] { "LIC-1" }, loaded.Licenses.ToArray());
                Assert.Equal("", loaded.UpdateConfig.Applications[0].LicensePath);
                // The moved licence is saved back to the file.
                Assert.Equal(new[] { "LIC-1" }, AutoUpdateConfiguration.Load(file).Licenses.ToArray());
            }
        }

        [Fact]
        public void ProductManager_ListsTheRegistryProducts_AndSkipsAnApplicationWithoutVersion()
        {
            using (var m = new ServerMachine())
            {
                // Adds a second application, OLD, with an install folder but no VERSION value; it
                // must not appear among the products.
                ServerMachine.SetValues(ServerMachine.AppKey("OLD"), "PRODUCTINSTALLDIR", m.ErpFolder);

                var products = new ProductManager();

                Assert.False(products.ClientContext);
                // Product keys join family, line and application with underscores, so the APP key
                // ServerMachine seeds is ERP200_XRP_APP.
                var erp = products["ERP200_XRP_APP"];
                Assert.True(erp.LoadedFromRegistry);
                Assert.Equal(m.ErpFolder, erp.InstallDir);
                // ServerMachine seeds INSTALLTYPE as "1", which reads back as
                // InstallTypeEnum.Rede.
                Assert.Equal(InstallTypeEnum.Rede, erp.InstallType);
                // The description equals the Family_1033 value on the ERP200 family key.
                Assert.Equal("ERP 200", erp.GetFamilyDescription());
                Assert.False(products.ContainsKey("ERP200_XRP_OLD"));
                // AWS300 is seeded only as the FAMILY value on the platform key, so these two
                // entries do not come from the Applications subtree.
                Assert.True(products.ContainsKey("AWS300_LE_AWS"));
                Assert.True(products.ContainsKey("AWS300_LE_AUP"));
                // With 10.0000.0001 installed, the call returns true for 10.0000.0002 and false
                // for the installed version itself.
                Assert.True(products.CheckInstalledProductVersion("ERP200_XRP_APP", "10", "0000", "0002"));
                Assert.False(products.CheckInstalledProductVersion("ERP200_XRP_APP", "10", "0000", "0001"));
            }
        }

        [Fact]
        public void DumpServerAppsList_WritesServerApps_WithTheInstallOrderOfSetupN_AndLeavesIgnoredProductsOut()
        {
            using (var m = new ServerMachine())
            {
                // IGN has a VERSION and an install folder, so only its Ignore install type keeps
                // it out of ServerApps.xml.
                ServerMachine.SetValues(ServerMachine.AppKey("IGN"), "VERSION", "10.0000.0001", "PRODUCTINSTALLDIR", m.ErpFolder,
                    "INSTALLTYPE", ((int)InstallTypeEnum.Ignore).ToString());
                // Mono's registry gives subkey names back in lower case (the line too), and its file
                // system tells case apart.
                ServerMachine.WriteFile(m.ErpFolder + @"\SetupRede\" + ServerMachine.Line.ToLowerInvariant() + @"\SetupN.ini", "[Servidor]\nApls=ADM;APP\n");

                // SetupN.ini lists the server applications as ADM;APP, so APP is second in that
                // list, which is the InstallOrder of 2 asserted below.
                new ProductManager().DumpServerAppsList();

                var apps = XamlLoader<ServerAppsList>.Deserialize(Path.Combine(m.Root, "Configuration", "ServerApps.xml"), new[] { "Drarotro.AutoUpdate.Core" });
                // Only APP remains: IGN is ignored, and ADM has no registry key here.
                var erp = Assert.Single(apps);
                Assert.Equal("APP", erp.App, ignoreCase: true);
                Assert.Equal(2, erp.InstallOrder);
                // KeyDisk equals "erp", the name of ErpFolder.
                Assert.Equal("erp", erp.KeyDisk);
                // The registry version 10.0000.0001 is written with each part as a plain number,
                // which gives 10.0.1.
                Assert.Equal("10.0.1", erp.Version);
            }
        }

        [Fact]
        public void DumpServerAppsList_ListsFamiliesThatDependOnEachOther()
        {
            using (var m = new ServerMachine())
            {
                string configuration = Path.Combine(m.Root, "Configuration");
                Directory.CreateDirectory(configuration);
                // The families list declares CRM100 and HR100 whose APP products each depend on
                // the other, which forms a cycle.
                var newApplications = new FamiliesList();
                newApplications.Families.Rows.Add("CRM100", "LE", "CRM", "Executive");
                newApplications.Families.Rows.Add("HR100", "LE", "HR", "Executive");
                newApplications.ApplicationDependencies.Rows.Add("CRM100", "APP", "HR100", "APP");
                newApplications.ApplicationDependencies.Rows.Add("HR100", "APP", "CRM100", "APP");
                // Saved as NewApplicationsList.xml in the Configuration folder, where the dumps
                // below read it.
                newApplications.WriteXml(Path.Combine(configuration, "NewApplicationsList.xml"));
                // ServerApps.xml of an earlier dump turns the family sorting on.
                new ProductManager().DumpServerAppsList();

                // This second dump finds ServerApps.xml and sorts families. The cycle does not
                // stop it, and the one installed application ends with family order 0.
                new ProductManager().DumpServerAppsList();

                var apps = XamlLoader<ServerAppsList>.Deserialize(Path.Combine(configuration, "ServerApps.xml"), new[] { "Drarotro.AutoUpdate.Core" });
                Assert.Equal(0, Assert.Single(apps).FamilyInstallOrder);
            }
        }

        [Fact]
        public void ReportStatus_WritesStatusXml_ThatGetStatusReportReadsBack()
        {
            using (var m = new ServerMachine())
            {
                // The manager gets the root folder and writes status.xml under its Configuration
                // subfolder, so the test creates that folder first.
                var manager = new StatusManager(m.Root);
                Directory.CreateDirectory(Path.Combine(m.Root, "Configuration"));
                // Before any report there is no status.xml, and GetStatusReport answers Unknown.
                Assert.Equal(AutoUpdateStatus.Unknown, manager.GetStatusReport().State);

                // The counts 1 and 2 become DownloadCount and DeployCount; the date is given day
                // first, 25/12/2020.
                manager.ReportStatus(new Status(AutoUpdateStatus.ShowWarning, "No licence", 1, 2, "25/12/2020 14:30:05"));

                Assert.True(File.Exists(Path.Combine(m.Root, "Configuration", "status.xml")));
                var status = manager.GetStatusReport();
                // A ShowWarning report reads back with the state Warning.
                Assert.Equal(AutoUpdateStatus.Warning, status.State);
                Assert.Equal("No licence", status.Message);
                Assert.Equal(1, status.DownloadCount);
                Assert.Equal(2, status.DeployCount);
                // The pt-PT date is given back in the invariant format.
                Assert.Equal("12/25/2020 14:30:05", status.LastDeploy);
            }
        }

        [Fact]
        public void ApprovalRequest_AnsweredInUpdateIn_ComesBackFromGetAprovedUpdates_AndRaisesTheEvent()
        {
            using (var m = new ServerMachine())
            {
                string configuration = Path.Combine(m.Root, "Configuration");
                Directory.CreateDirectory(configuration);
                // The three paths are the outgoing request file, the incoming answer file and the
                // history file, all in Configuration.
                var manager = new CommunicationManager(
                    Path.Combine(configuration, "UpdateOUT.xml"), Path.Combine(configuration, "UpdateIN.xml"), Path.Combine(configuration, "UpdateHistory.xml"));
                // The ManualResetEvent records NewUpdatesAproved. The wait below has a ten-second
                // limit, so a missing event fails the test instead of hanging it.
                var approved = new ManualResetEvent(false);
                manager.NewUpdatesAproved += () => approved.Set();

                var request = new UpdateAuthorization();
                // One update for ERP200_XRP_APP release R1, still NotChoosed, plus one dependency
                // on ERP200_XRP_PLT; the request must carry both tables.
                request.Updates.AddUpdatesRow("ERP200_XRP_APP", "R1", "U", ReleaseTypeHelper.Setup, "ERP200", "APP", "XRP", "10", "0000", "0002", "Rede", "5", "Critical",
                    1024m, new DateTime(2020, 12, 25), "Fix", (int)UserChoiceType.NotChoosed, "", "10.0000.0002", false, "0", "", "", "Accounting", "ERP 200", "Executive", 1);
                request.UpdateDependencies.AddUpdateDependenciesRow("ERP200_XRP_APP", "R1", "ERP200_XRP_PLT", "10", "0000", "0001", "", "", "0.0.0", "0", "Platform");
                manager.AddUpdateToAprove(request);

                // The client reads the request and answers it.
                var answer = manager.GetUpdatesToAprove();
                Assert.Single(answer.Updates.Rows);
                Assert.Single(answer.UpdateDependencies.Rows);
                // Setting the row to PreApproved is the client's answer; AddAprovedUpdate writes
                // it as the incoming file.
                answer.Updates.Rows[0]["UserChoiceType"] = (int)UserChoiceType.PreApproved;
                manager.AddAprovedUpdate(answer);

                Assert.True(approved.WaitOne(TimeSpan.FromSeconds(10)));
                var result = manager.GetAprovedUpdates();
                // Exactly one approved update comes back, with the release id and the choice the
                // client set.
                var row = Assert.Single(result.Updates.Rows.Cast<DataRow>());
                Assert.Equal("R1", row["ReleaseID"]);
                Assert.Equal(UserChoiceType.PreApproved, (UserChoiceType)row["UserChoiceType"]);
                // An answer is handed over once.
                Assert.False(File.Exists(Path.Combine(configuration, "UpdateIN.xml")));
            }
        }

        [Fact]
        public void GetReleaseType_MatchesTheIdInAnyCase_AndRejectsAnUnknownId()
        {
            // Announcement's id still maps to ReleaseType.Announcement when given in lower case.
            Assert.Equal(ReleaseType.Announcement, ReleaseTypeHelper.GetReleaseType(ReleaseTypeHelper.Announcement.ToLowerInvariant()));
            // An unknown id throws a plain Exception whose message contains the id.
            Assert.Contains("BOGUS-ID", Assert.Throws<Exception>(() => ReleaseTypeHelper.GetReleaseType("BOGUS-ID")).Message);
        }

        [Fact]
        public void RunOnceValue_AddedAfterTheBaseline_IsCapturedAndReplayed()
        {
            using (var m = new ServerMachine())
            {
                string configuration = Path.Combine(m.Root, "Configuration");
                Directory.CreateDirectory(configuration);
                string setup = Path.Combine(m.Root, "setup.exe"), log = Path.Combine(m.Root, "replayed.log");
                // An installer that leaves its log where -f2 says (Mono runs a script as the .exe).
                File.WriteAllText(setup, "#!/bin/sh\necho replayed > \"${2#-f2}\"\n");
                // chmod makes the script runnable; WaitForExit ensures the mode is set before the
                // script is run later.
                System.Diagnostics.Process.Start("chmod", "+x " + setup).WaitForExit();
                // Each value name carries a fresh GUID, so it cannot clash with other entries in
                // the shared RunOnce key; the finally block removes both.
                string before = "au6-before-" + Guid.NewGuid().ToString("N"), after = "au6-after-" + Guid.NewGuid().ToString("N");
                // The before value exists when the baseline is taken, so it must not appear among
                // the recent operations.
                ServerMachine.SetValues(GlobalConst.cRUNONCEKEY, before, "/bin/true");
                try
                {
                    RunOnceHelper.BackupKeyBaseline(configuration);
                    // The script's second argument is -f2 followed by the log path, and the script
                    // writes the log there.
                    ServerMachine.SetValues(GlobalConst.cRUNONCEKEY, after, setup + " -s -f2\"" + log + "\"");

                    // Returns the RunOnce values absent from the baseline, keyed by value name;
                    // only the after value qualifies.
                    var operations = RunOnceHelper.AddRecentOperations(configuration);

                    Assert.Equal(new[] { after }, operations.Keys.ToArray());
                    // The replay runs the captured command, which creates the log, and then
                    // RunOnceOperations.xml is gone, as the next two assertions check.
                    RunOnceHelper.ExecuteRunOnceOperations(configuration);
                    Assert.True(File.Exists(log));
                    Assert.False(File.Exists(Path.Combine(configuration, "RunOnceOperations.xml")));
                }
                finally
                {
                    // Both values are removed whether the test passes or fails. DeleteValue with
                    // false ignores a missing value, and Flush writes the change to disk at once.
                    using (var runOnce = Registry.LocalMachine.CreateSubKey(GlobalConst.cRUNONCEKEY))
                    {
                        runOnce.DeleteValue(before, false);
                        runOnce.DeleteValue(after, false);
                        runOnce.Flush();
                    }
                }
            }
        }

        [Fact]
        public void ConfigureAutoUpdateInstance_WritesAConfigurationThatLoads()
        {
            using (var m = new ServerMachine())
            {
                // The XML asserted below maps UpdateProcess="1" to AutomaticDownload, and
                // NotificationSettingsInAUP="True" reads back as UseByOmissionConfiguration false.
                new ExternalConfigurationHelper().ConfigureAutoUpdateInstance(
                    "<AutoUpdate UpdateProcess=\"1\" Line=\"XRP\" NotificationSettingsInAUP=\"True\" NotificationTo=\"ops@127.0.0.1\" " +
                    "NotificationFrom=\"aup@127.0.0.1\" NotificationSubject=\"Updates\" License=\"LIC-9\">" +
                    "<Application Family=\"ERP200\" Product=\"APP\" Description=\"Accounting\" />" +
                    "<Application Family=\"ERP200\" Product=\"HR\" Description=\"Payroll\" /></AutoUpdate>");

                var config = AutoUpdateConfiguration.Load(Path.Combine(m.Root, "Configuration", "AutoUpdateConfiguration.xml"));

                Assert.Equal(AutoUpdateMode.AutomaticDownload, config.UpdateConfig.AutoUpdateSetting);
                Assert.Equal(new[] { "LIC-9" }, config.Licenses.ToArray());
                Assert.Equal("ops@127.0.0.1", config.NotificationConfig.To);
                Assert.False(config.NotificationConfig.UseByOmissionConfiguration);
                // The XML gives no schedule, so this periodic weekly calendar is what the helper
                // fills in by itself.
                Assert.Equal(RecurrenceCalendarType.Periodic, config.ScheduleConfig.CalendarType);
                Assert.IsType<WeeklyRecurrence>(config.ScheduleConfig.RecurrenceCalendar);
                // The two Application elements for ERP200 give one application entry for the
                // family and line, not one entry per element.
                var application = Assert.Single(config.UpdateConfig.Applications);
                Assert.Equal(ServerMachine.Family + "/" + ServerMachine.Line, application.Family + "/" + application.Line);
                // Only installed products (their registry key exists) are added. Under Mono none is
                // seen: closing one handle of a key (LoadStaticConfiguration) invalidates the other
                // handles to it, so the product list stays empty there.
            }
        }

        [Fact]
        public void ExecuteHistoryClean_RemovesHistoryAndDownloadsOlderThanTheLimit_AndKeepsNewerOnes()
        {
            using (var m = new ServerMachine())
            {
                var config = new AutoUpdateConfiguration();
                config.UpdateConfig = new UpdateConfiguration(AutoUpdateMode.Automatic, false, true, Path.Combine(m.Root, "Downloads"), true, false);
                // The two 30s are the day limits the test relies on: 60-day-old history and
                // folders go, and 1-day-old ones stay.
                config.CleanHistoryConfig = new CleanHistoryConfiguration(true, true, true, 30, 30, false);

                var history = new UpdatesHistory();
                // OLD is dated 60 days back and NEW 1 day back, and each has one dependency row
                // that shares its ProductID and ReleaseID.
                foreach (var release in new[] { new { Id = "OLD", Age = 60 }, new { Id = "NEW", Age = 1 } })
                {
                    DataRow row = history.Update.NewRow();
                    row["ProductID"] = "ERP200_XRP_APP";
                    row["ReleaseID"] = release.Id;
                    row["DeployedDate"] = DateTime.Now.AddDays(-release.Age);
                    history.Update.Rows.Add(row);
                    DataRow dependency = history.UpdateDependencies.NewRow();
                    dependency["ProductID"] = "ERP200_XRP_APP";
                    dependency["ReleaseID"] = release.Id;
                    dependency["DepProductID"] = "ERP200_XRP_PLT";
                    history.UpdateDependencies.Rows.Add(dependency);
                }
                // Saved at Root\Configuration\UpdateHistory.xml, where ExecuteHistoryClean reads
                // and rewrites it.
                history.WriteXml(Path.Combine(m.Root, "Configuration", "UpdateHistory.xml"), XmlWriteMode.WriteSchema);

                string downloads = config.UpdateConfig.DownloadPath;
                // Release folders follow Downloads\family\line\application\version\release, and
                // requisites go under family\REQUISITS instead.
                string oldRelease = Path.Combine(downloads, "ERP200", "XRP", "APP", "10.0.1", "OLD");
                string newRelease = Path.Combine(downloads, "ERP200", "XRP", "APP", "10.0.2", "NEW");
                string oldRequisit = Path.Combine(downloads, "ERP200", "REQUISITS", "VCREDIST", "14.0", "REQ");
                foreach (string folder in new[] { oldRelease, newRelease, oldRequisit })
                    Directory.CreateDirectory(folder);
                // Mono reports the older of the change and write times as the creation time.
                Directory.SetLastWriteTime(oldRelease, DateTime.Now.AddDays(-60));
                Directory.SetLastWriteTime(oldRequisit, DateTime.Now.AddDays(-60));

                config.ExecuteHistoryClean(true);

                var cleaned = new UpdatesHistory();
                // The file is read into a fresh typed set to see what the cleaner kept.
                cleaned.ReadXml(Path.Combine(m.Root, "Configuration", "UpdateHistory.xml"), XmlReadMode.IgnoreSchema);
                Assert.Equal("NEW", Assert.Single(cleaned.Update.Rows.Cast<DataRow>())["ReleaseID"]);
                // Dependency rows go together with their release, so only NEW's dependency is
                // left.
                Assert.Equal("NEW", Assert.Single(cleaned.UpdateDependencies.Rows.Cast<DataRow>())["ReleaseID"]);
                // The old release's version folder 10.0.1 is removed too, not only its release
                // folder.
                Assert.False(Directory.Exists(Path.GetDirectoryName(oldRelease)));
                Assert.True(Directory.Exists(newRelease));
                // Requisites are kept unless DeleteRequirements is set.
                Assert.True(Directory.Exists(oldRequisit));
            }
        }
    }
}
