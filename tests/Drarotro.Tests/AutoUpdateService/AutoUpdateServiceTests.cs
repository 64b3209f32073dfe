/*
 * Drives the update service end to end through UpdatePass. Each test seeds a server and starts the
 * service through its OnStart, then asks for a check the way a console does. It then reads back
 * the configuration files, the product's registry VERSION, the status report, and the
 * notifications and mail that the local servers recorded. Manual mode stops once the release is
 * offered in UpdateOUT.xml, while Automatic mode downloads and installs it; Approve writes the
 * console's answer for the service to act on. The collection attribute keeps these tests from
 * running in parallel, because they share machine registry keys and the static notification
 * settings.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Drarotro.AutoUpdate.Core.Communication;
using Drarotro.AutoUpdate.Core.Configuration;
using Drarotro.Hesiod.Core.Utils;
using Xunit;

namespace Drarotro.Tests.AutoUpdateService
{
    /// <summary>
    /// The server service's jobs, run from its start (AutoUpdateService.OnStart, a console's check
    /// request, the approval file, OnStop) against the Deployment Center and setup stand-ins.
    /// </summary>
    [Collection("AutoUpdateService")]
    public class AutoUpdateServiceTests
    {
        [Fact]
        public void ServiceStart_LoadsConfigurationAndInitialisesEngine()
        {
            using (UpdatePass pass = new UpdatePass(AutoUpdateMode.Manual))
            {
                pass.Start();

                // InitEngine unlocked the workstations; its Idle status is followed by the start's service-update check.
                Assert.Equal("0", IniFileAccessHelper.IniReadValue(Path.Combine(pass.Root, "setup.ini"), "Servidor", "WorkstationsLockedByService"));
                Assert.Equal(AutoUpdateStatus.Finished, pass.Status.State);
                // An empty notification list shows that starting the service alone downloaded and
                // installed nothing.
                Assert.Empty(pass.DeploymentCenter.Service.Notifications);
            }
        }

        [Fact]
        public void CheckForUpdates_Manual_OffersTheStandInsUpdatesForApproval()
        {
            using (UpdatePass pass = new UpdatePass(AutoUpdateMode.Manual))
            {
                pass.Start();
                pass.CheckForUpdates();

                // In Manual mode the check only records the offer: the product appears in
                // NewApplicationsList.xml and the release in UpdateOUT.xml, while nothing is
                // reported and the registry still holds 10.0.0.
                Assert.Contains("ERP100", File.ReadAllText(pass.ConfigFile("NewApplicationsList.xml")));
                Assert.Contains(UpdatePass.ReleaseID, File.ReadAllText(pass.ConfigFile("UpdateOUT.xml")));
                Assert.Empty(pass.DeploymentCenter.Service.Notifications);
                Assert.Equal("10.0.0", pass.InstalledVersion);
            }
        }

        [Fact]
        public void CheckForUpdates_Automatic_DownloadsAndDeploysWithoutApproval()
        {
            using (UpdatePass pass = new UpdatePass(AutoUpdateMode.Automatic))
            {
                pass.Start();
                pass.CheckForUpdates();

                // Downloads are filed by family, line, application, version and then release ID
                // under Root/Downloads, and both the package and its notes page must be there.
                string release = pass.Root + "/Downloads/ERP100/LE/ERP/10.1.0/" + UpdatePass.ReleaseID + "/";
                Assert.True(File.Exists(release + "erp.zip") && File.Exists(release + "erp.html"));
                Assert.Equal("10.1.0", pass.InstalledVersion);
                Assert.Contains(UpdatePass.ReleaseID, File.ReadAllText(pass.ConfigFile("UpdateHistory.xml")));
                // The notifications must match this exact order, one pair for the download and one
                // for the install, so any extra or missing notification fails the comparison.
                Assert.Equal(new[] { "DownloadStarted", "DownloadFinished", "InstallStarted", "InstallFinished" },
                    pass.DeploymentCenter.Service.Notifications.Select(n => n.Type).ToArray());
            }
        }

        [Fact]
        public void Approve_ApprovalInUpdateINIsPickedUpAndInstalled()
        {
            using (UpdatePass pass = new UpdatePass(AutoUpdateMode.Manual))
            {
                pass.Start();
                pass.CheckForUpdates();

                // A console approves what UpdateOUT.xml offers by writing UpdateIN.xml; the watcher's pass installs it.
                pass.Approve(UserChoiceType.Accept);
                // The install runs on the service's side rather than on this thread, so the test
                // polls; ConfigFileHolds treats a history file that is still being written as not
                // yet holding the release.
                pass.WaitFor(() => pass.ConfigFileHolds("UpdateHistory.xml", UpdatePass.ReleaseID));

                // The service must have removed UpdateIN.xml after acting on the approval.
                Assert.False(File.Exists(pass.ConfigFile("UpdateIN.xml")));
                Assert.Equal("10.1.0", pass.InstalledVersion);
            }
        }

        [Fact]
        public void Download_WrongChecksum_GivesDownloadErrorReportedToTheStandIn()
        {
            // A FileCheckSum that does not match erp.zip makes the download fail its check, so the
            // pass ends in DownloadError, the setup never runs and the version stays 10.0.0.
            using (UpdatePass pass = new UpdatePass(AutoUpdateMode.Automatic, fileCheckSum: "AAAAAAAAAAAAAAAAAAAAAA=="))
            {
                pass.Start();
                pass.CheckForUpdates();

                Assert.Equal(AutoUpdateStatus.DownloadError, pass.Status.State);
                Assert.Contains("DownloadError", pass.DeploymentCenter.Service.Notifications.Select(n => n.Type));
                Assert.Equal("10.0.0", pass.InstalledVersion);
            }
        }

        [Fact]
        public void Deploy_FailingSetup_GivesDeployErrorAndMail()
        {
            // The code -3 is written into erp.iss as the ResultCode the packaged setup reports, so
            // the service must end in Error, notify InstallError and send mail to the configured
            // recipient, which the SmtpListener captures.
            using (UpdatePass pass = new UpdatePass(AutoUpdateMode.Automatic, setupResultCode: -3))
            {
                pass.Start();
                pass.CheckForUpdates();

                Assert.Equal(AutoUpdateStatus.Error, pass.Status.State);
                Assert.Equal("10.0.0", pass.InstalledVersion);
                Assert.Contains("InstallError", pass.DeploymentCenter.Service.Notifications.Select(n => n.Type));
                Assert.Contains(pass.Smtp.Messages, m => m.Contains("admin@localhost"));
            }
        }

        [Fact]
        public void Ignore_IgnoredUpdateIsKeptAndNotOfferedAgain()
        {
            using (UpdatePass pass = new UpdatePass(AutoUpdateMode.Manual))
            {
                pass.Start();
                pass.CheckForUpdates();

                // UpdateIN.xml's Created and Changed events each start a pass, and the next may be rewriting the file, so the wait is for the result.
                pass.Approve(UserChoiceType.UserRejected);
                pass.WaitFor(() => pass.ConfigFileHolds("IgnoredUpdates.xml", UpdatePass.ReleaseID));

                // A second check must leave the ignored release out of the offer.
                pass.CheckForUpdates();
                Assert.DoesNotContain(UpdatePass.ReleaseID, File.ReadAllText(pass.ConfigFile("UpdateOUT.xml")));
                Assert.Equal("10.0.0", pass.InstalledVersion);
            }
        }

        [Fact]
        public void Stop_CancelsRunningDownload()
        {
            // The package comes from a server that sends it a few bytes at a time.
            TcpListener slow = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the system pick a free loopback port, which is read back below to build
            // the package URL.
            slow.Start();
            // Both variables are shared with the sender thread without a lock: sent shows the test
            // how far the transfer has got, and stopped ends the write loop.
            int sent = 0;
            bool stopped = false;
            Thread sender = new Thread(() =>
            {
                try
                {
                    using (TcpClient client = slow.AcceptTcpClient())
                    {
                        NetworkStream stream = client.GetStream();
                        // One read takes in the HTTP request before the response is written; the
                        // request's content is not checked.
                        stream.Read(new byte[4096], 0, 4096);
                        // The header promises 10,000,000 bytes, but at most 1000 chunks of 100
                        // bytes go out, one every 50 ms, which is about 100,000 bytes over roughly
                        // 50 seconds, so the download can only end early through cancellation.
                        byte[] header = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 10000000\r\n\r\n");
                        stream.Write(header, 0, header.Length);
                        for (; sent < 1000 && !stopped; sent++)
                        {
                            stream.Write(new byte[100], 0, 100);
                            Thread.Sleep(50);
                        }
                    }
                }
                catch (IOException)
                {
                }
            }) { IsBackground = true };
            sender.Start();

            using (UpdatePass pass = new UpdatePass(AutoUpdateMode.Automatic, packageUrl: "http://127.0.0.1:" + ((IPEndPoint)slow.LocalEndpoint).Port + "/erp.zip"))
            {
                pass.Start();
                // UpdatePass.CheckForUpdates is not used here because it waits for the whole pass,
                // which this download would outlast; the same steps are done by hand without the
                // final wait.
                File.Delete(pass.ConfigFile("UpdateApprovals.xml"));
                new StatusManager(pass.AutoUpdatePath).CheckForUpdates();
                // More than 10 chunks, about half a second of sending, means the download is under
                // way before the stop.
                pass.WaitFor(() => sent > 10);

                // OnStop must cancel the download, after which the pass still ends and writes
                // UpdateApprovals.xml.
                pass.Stop();
                pass.WaitFor(() => File.Exists(pass.ConfigFile("UpdateApprovals.xml")));

                // Setting stopped ends the sender's loop even if the connection stays open, so
                // Join returns.
                stopped = true;
                sender.Join();
                // Fewer than 1000 chunks sent shows that the transfer was cut short instead of
                // running to the end.
                Assert.True(sent < 1000);
                Assert.Contains("DownloadError", pass.DeploymentCenter.Service.Notifications.Select(n => n.Type));
                Assert.Equal("10.0.0", pass.InstalledVersion);
            }
            slow.Stop();
        }
    }
}
