/*
 * Runs DeploymentCenterManager against an InstallerMachine. Manager records progress, lets the
 * licence step refuse, sets licence ids and connects to the machine's Deployment Center from
 * ModulesConfig. The install test then calls search, download, configuration update and install in
 * that order, and checks the log, progress, notifications and AutoUpdate configuration. The
 * checksum test shows that a mismatching FileCheckSum stops the download. These tests run one at a
 * time with the other WebInstaller tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Drarotro.AutoUpdate.Core.Licensing.Exceptions;
using Drarotro.Platform.WebInstaller.Core;
using Xunit;

namespace Drarotro.Tests.WebInstaller
{
    [Collection("WebInstaller")]
    public class DeploymentCenterManagerTests
    {
        /// <summary>
        /// The licence step refuses (its reader and key are not in the source); the flow goes on
        /// behind it with licence ids given as the installer would have read them.
        /// </summary>
        private static DeploymentCenterManager Manager(InstallerMachine machine, Logger log, List<int> progress)
        {
            var manager = new DeploymentCenterManager(log) { DownloadPath = machine.Downloads };
            // Every StatusUpdate progress value is recorded, so the test can later look for a
            // given percentage.
            manager.StatusUpdate += (sender, e) => progress.Add(((StatusUpdateEventArgs)e).Progress);
            string licence = Path.Combine(machine.Root, "customer.lic");
            File.WriteAllText(licence, "not a licence");
            Assert.Throws<LicenseManagerException>(() => manager.DecryptLicense(licence));
            manager.Licenses = new List<string> { "LIC-0001" };
            manager.InitializeDeploymentCenterConnection(machine.ModulesConfig);
            return manager;
        }

        [Fact]
        public void InstallFlow_InstallsTheReleaseAndReportsIt()
        {
            using (var machine = new InstallerMachine())
            {
                var log = new Logger();
                var progress = new List<int>();
                DeploymentCenterManager manager = Manager(machine, log, progress);

                // One update is found: the catalogue offers 10.1.0 of the one module registered at
                // 10.0.0.
                manager.SearchUpdates(machine.ModulesConfig);
                Assert.Equal(1, manager.UpdateCount);
                manager.DownloadUpdates();
                manager.UpdateConfiguration(machine.ModulesConfig, machine.InstallLocation);
                manager.InstallModuleUpdates(machine.ModulesConfig, machine.InstallLocation);

                // The setup stand-in ran with the answer file and its log said success.
                Assert.Equal(InstallEventType.Success, log.StatusEvents.Events.Single().EventType);
                Assert.Contains(75, progress);
                Assert.Equal(new[] { "DownloadStarted", "DownloadFinished", "InstallStarted", "InstallFinished" }, machine.Notifications(4));
                // The module is now in the AutoUpdate configuration, so the service keeps it updated.
                Assert.Contains(machine.Family + "_LE_ERP", File.ReadAllText(Path.Combine(machine.AutoUpdatePath, "Configuration", "AutoUpdateConfiguration.xml")));
            }
        }

        [Fact]
        public void WrongChecksum_StopsThePackage()
        {
            // InstallerMachine writes this value into the catalogue's FileCheckSum attribute, and
            // the package does not match it.
            using (var machine = new InstallerMachine("AAAAAAAAAAAAAAAAAAAAAA=="))
            {
                DeploymentCenterManager manager = Manager(machine, new Logger(), new List<int>());
                manager.SearchUpdates(machine.ModulesConfig);

                // The failure leaves DownloadUpdates as an AggregateException wrapping an
                // InvalidOperationException, and no erp.zip stays in any folder under Downloads.
                var error = Assert.Throws<AggregateException>(() => manager.DownloadUpdates());

                Assert.IsType<InvalidOperationException>(error.InnerException);
                Assert.Empty(Directory.GetFiles(machine.Downloads, "erp.zip", SearchOption.AllDirectories));
                Assert.Equal(new[] { "DownloadStarted", "DownloadError" }, machine.Notifications(2));
            }
        }
    }
}
