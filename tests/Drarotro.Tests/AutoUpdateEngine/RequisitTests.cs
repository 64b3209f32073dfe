/*
 * Tests how a requisite release decides whether it must be installed. DeployManager.ValidateDeploy
 * reads a requisite XML from a package folder under a per-instance temp root. RequisitValidator
 * checks whether a workstation installer is published on the server. Both tests write values under
 * HKEY_LOCAL_MACHINE and files under the temp root, and Dispose removes both afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Drarotro.AutoUpdate.Core.Communication;
using Drarotro.AutoUpdate.Core.Configuration;
using Drarotro.AutoUpdate.Engine.Deployment;
using Drarotro.AutoUpdate.Engine.Entities;
using Drarotro.AutoUpdate.Engine.Requisit;
using Drarotro.Hesiod.Core.Registry;
using Xunit;

namespace Drarotro.Tests.AutoUpdateEngine
{
    /// <summary>
    /// Tests in one xUnit collection do not run in parallel, so tests that touch the same registry
    /// keys cannot collide.
    /// </summary>
    [Collection("AutoUpdateEngine")]
    public class RequisitTests : IDisposable
    {
        private const string RequisitKey = @"SOFTWARE\DrarotroTests\Requisit";
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own empty folder.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "aur-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// A requisite release as DeployManager finds it once unpacked: the folder named after the
        /// package, holding the requisite file.
        /// </summary>
        private DeployManager Requisite(string name, string identification)
        {
            Directory.CreateDirectory(Path.Combine(root, name));
            // The identification fragment is placed inside a Requisit element that carries the
            // install-target flags.
            File.WriteAllText(Path.Combine(root, name, name + ".xml"),
                "<Requisit InstallOnServer=\"1\" InstallOnSingleWorkstation=\"1\" InstallOnWorkstation=\"0\">" + identification + "</Requisit>");
            return new DeployManager(string.Empty, ReleaseType.Requisit, SetupType.Installshield, root, Path.Combine(root, name + ".zip"),
                string.Empty, string.Empty, null, name, string.Empty, null, null);
        }

        [Fact]
        public void ValidateDeploy_AsksForTheRequisiteOnlyWhileItsRegistryOrFileConditionFails()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(RequisitKey))
                key.SetValue("Version", "10.1.0");
            string file = Path.Combine(root, "runtime.dll");

            // 10.1.0 is at least 9.5.0 as a version, though not as text.
            var registry = Requisite("REG", "<Identification Type=\"RegistrySearch\" Method=\"VersionGreaterOrEqualThan\">" +
                "<RegistryKey Value=\"Version\" CompareToValue=\"9.5.0\">HKEY_LOCAL_MACHINE\\" + RequisitKey + "</RegistryKey></Identification>");
            var fileSearch = Requisite("FILE", "<Identification Type=\"FileSearch\" Method=\"FileExists\"><FilePath>" + file + "</FilePath></Identification>");

            // A condition that already holds makes ValidateDeploy return false, meaning the
            // requisite is not requested.
            Assert.False(registry.ValidateDeploy());
            Assert.True(fileSearch.ValidateDeploy());
            // Creating the file, even empty, satisfies FileExists, so the same manager now reports
            // false.
            File.WriteAllText(file, "");
            Assert.False(fileSearch.ValidateDeploy());
        }

        [Fact]
        public void ValidateRequisitIsPublished_FindsAWorkstationRequisiteInTheServersThirdPartyFolder()
        {
            string thirdParty = Path.Combine(root, "SetupRede", "LE", "ThirdParty");
            Directory.CreateDirectory(thirdParty);
            File.WriteAllText(Path.Combine(thirdParty, "vc_redist.exe"), "");
            // PRODUCTINSTALLDIR points at root, where SetupRede\LE\ThirdParty holds the
            // vc_redist.exe named in the command line.
            using (var key = Registry.LocalMachine.CreateSubKey(RegistryProxy.PwsRegistryKeyPath))
                key.SetValue("PRODUCTINSTALLDIR", root);
            string file = Path.Combine(root, "WS.xml");
            File.WriteAllText(file, "<Requisit InstallOnWorkstation=\"1\"><InstallationProcedure><CommandLine>vc_redist.exe</CommandLine></InstallationProcedure></Requisit>");

            // With only Server as the install type, the check is expected to succeed by finding
            // vc_redist.exe among the published third-party files.
            Assert.True(new RequisitValidator(file, new List<InstallTypeEnum> { InstallTypeEnum.Server }, false).ValidateRequisitIsPublished());
        }

        public void Dispose()
        {
            // Passing false makes DeleteSubKeyTree skip keys that were never created, so cleanup
            // works whichever test ran.
            Registry.LocalMachine.DeleteSubKeyTree(RegistryProxy.PwsRegistryKeyPath, false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\DrarotroTests", false);
            // An IOException, for example from a file still held open, is ignored so that cleanup
            // cannot fail the test.
            try { Directory.Delete(root, true); } catch (IOException) { }
        }
    }
}
