using System.IO;
using System.Xml.Linq;
using Drarotro.Platform.WebInstaller.Core;
using Drarotro.Tests.AutoUpdateClient;
using Xunit;

namespace Drarotro.Tests.WebInstaller
{
    [Collection("WebInstaller")]
    public class DeploymentCenterClientManagerTests
    {
        /// <summary>
        /// A workstation (the client's machine and share of the AutoUpdate Client tests) whose
        /// server share holds a newer Windows Service (AWS) in its SetupN.ini, and the client (AUC)
        /// at the installed version: one update is counted.
        /// </summary>
        [Fact]
        public void SearchUpdates_ComparesTheSharesSetupNWithTheInstalledVersions()
        {
            using (var machine = new ClientMachine())
            {
                ClientMachine.WriteFile(Path.Combine(machine.Share, @"WindowsService100\SetupRede\LE\SetupN.ini"),
                    "[Servidor]\nVERSAO_AWS=03.0000.0002\nVERSAO_AUC=03.0000.0001\n");
                var modules = new XElement("modules",
                    new XElement("product", new XAttribute("family", machine.Family), new XAttribute("line", ClientMachine.Line),
                        new XElement("module", new XAttribute("name", "APP"))));

                var manager = new DeploymentCenterClientManager(modules, new Logger(), false, machine.Share);
                manager.SearchUpdates(machine.AwsFolder);

                Assert.Equal(1, manager.UpdateCount);
            }
        }
    }
}
