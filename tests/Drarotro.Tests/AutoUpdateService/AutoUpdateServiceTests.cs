using System.IO;
using System.Linq;
using Drarotro.AutoUpdate.Core.Communication;
using Drarotro.AutoUpdate.Core.Configuration;
using Xunit;

namespace Drarotro.Tests.AutoUpdateService
{
    /// <summary>
    /// The server service's jobs, run from its start (AutoUpdateService.OnStart and a console's
    /// check request) against the Deployment Center and setup stand-ins.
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

                Assert.Equal("0", Drarotro.Hesiod.Core.Utils.IniFileAccessHelper.IniReadValue(Path.Combine(pass.Root, "setup.ini"), "Servidor", "WorkstationsLockedByService"));
                Assert.Equal(AutoUpdateStatus.Finished, pass.Status.State);
            }
        }

        [Fact]
        public void CheckForUpdates_Automatic_DownloadsAndDeploys()
        {
            using (UpdatePass pass = new UpdatePass(AutoUpdateMode.Automatic))
            {
                pass.Start();
                pass.CheckForUpdates();

                Assert.Equal("10.1.0", pass.InstalledVersion);
                Assert.Contains(UpdatePass.ReleaseID, File.ReadAllText(pass.ConfigFile("UpdateHistory.xml")));
                Assert.Equal(new[] { "DownloadStarted", "DownloadFinished", "InstallStarted", "InstallFinished" },
                    pass.DeploymentCenter.Service.Notifications.Select(n => n.Type).ToArray());
            }
        }
    }
}
