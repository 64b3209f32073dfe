/*
 * Each DeployManager installs one release. Deploy verifies the downloaded package, extracts it,
 * chooses an install path by release type and setup type, and runs installers through Run, which
 * stores the exit code. ValidateDeploy reads that exit code, the setup log and a shared temp log
 * to decide whether the install failed and whether a reboot is needed. For requisites it asks
 * RequisitValidator instead, once before running to skip one that is already installed and once
 * after to detect a failed install. Failures surface as DeployException, and progress goes to the
 * optional StatusManager.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Drarotro.AutoUpdate.Core.Communication;
using Drarotro.AutoUpdate.Core.Configuration;
using Drarotro.AutoUpdate.Core.Deploy;
using Drarotro.AutoUpdate.Core.Packaging;
using Drarotro.AutoUpdate.Engine.Entities;
using Drarotro.AutoUpdate.Engine.Properties;
using Drarotro.AutoUpdate.Engine.Requisit;
using Drarotro.Hesiod.Core.Cryptography;
using Drarotro.Hesiod.Core.Utils;
using Drarotro.Hesiod.Core.Impersonation;
using ProcessHelper = Drarotro.Hesiod.Core.ProcessHelper.ProcessHelper;

namespace Drarotro.AutoUpdate.Engine.Deployment
{
    /// <summary>
    /// Installs one downloaded release: checks the package against its checksum, unpacks it into a
    /// folder of the same name beside it and runs its setup silently (InstallShield with an answer
    /// file generated from the application's .iss template, MSI through msiexec). A requisite is
    /// installed only while its requisite file (the package's .xml) says it is missing.
    /// </summary>
    public class DeployManager
    {
        private string mInstallId, mAutoUpdatePath, mPackageFile, mNotesFile, mFileCheckSum, mDisplayName, mProdVersionsFileName;
        private ReleaseType mReleaseType;
        private SetupType mSetupType;
        private ApplicationDefinition mAppDefinition;
        private StatusManager mStatusManager;
        /// <summary>
        /// Holds the exit code of the last Run and is read by ValidateDeploy. It stays 0 until a
        /// command runs, so validating before any run does not fail on it.
        /// </summary>
        private long mExitCode;

        public DeployManager(string installId, ReleaseType releaseType, SetupType setupType, string autoUpdatePath, string packageFile, string notesFile, string fileCheckSum, ApplicationDefinition appDefinition, string displayName, string prodVersionsFileName, List<InstallTypeEnum> installTypes, StatusManager statusManager)
        {
            mInstallId = installId;
            mReleaseType = releaseType;
            mSetupType = setupType;
            mAutoUpdatePath = autoUpdatePath;
            mPackageFile = packageFile;
            mNotesFile = notesFile;
            mFileCheckSum = fileCheckSum;
            mAppDefinition = appDefinition;
            mDisplayName = displayName;
            mProdVersionsFileName = prodVersionsFileName;
            InstallTypes = installTypes ?? new List<InstallTypeEnum>();
            mStatusManager = statusManager;
        }

        /// <summary>
        /// Runs the setup as the stored user.
        /// </summary>
        public bool Impersonate { get; set; }

        public bool NeedToReboot { get; private set; }

        public List<InstallTypeEnum> InstallTypes { get; set; }

        /// <summary>
        /// For example, a package at D\Downloads\pkg.zip is extracted to D\Downloads\pkg.
        /// </summary>
        private string ExtractFolder
        {
            get { return Path.Combine(Path.GetDirectoryName(mPackageFile), Path.GetFileNameWithoutExtension(mPackageFile)); }
        }

        /// <summary>
        /// Passed to InstallShield as its log file through -f2 and read back by ValidateDeploy.
        /// </summary>
        private string SetupLog
        {
            get { return Path.Combine(ExtractFolder, "setup.log"); }
        }

        public void Deploy()
        {
            if (!File.Exists(mPackageFile))
                throw new DeployException(string.Format(Resources.RES_DEPLOY_FileNotFound, mPackageFile));

            // A null or empty checksum skips the check. Otherwise the MD5 of the file must match,
            // ignoring case, so upper- and lower-case hex both pass.
            if (!string.IsNullOrEmpty(mFileCheckSum) && !new Md5FileChecksumGenerator().Generate(mPackageFile).Equals(mFileCheckSum, StringComparison.OrdinalIgnoreCase))
                throw new DeployException(string.Format(Resources.RES_LOG_FILECHECKSUM_FAILED_MESSAGE, mPackageFile));

            ReportStatus(Resources.RES_STATUS_Copying);
            Zip.Extract(mAutoUpdatePath, mPackageFile, ExtractFolder);

            // An announcement only has its pages unpacked.
            if (mReleaseType == ReleaseType.Announcement)
                return;

            ReportStatus(Resources.RES_STATUS_Installing);

            if (mReleaseType == ReleaseType.Requisit)
            {
                // Checking first skips a requisite that is already present. After every procedure
                // has run in document order, the check is repeated, and a requisite still reported
                // missing becomes a DeployException.
                if (!ValidateDeploy())
                    return;

                XDocument requisit = XDocument.Load(RequisitFile);
                foreach (XElement procedure in requisit.Descendants("InstallationProcedure"))
                {
                    var installation = new RequisitInstallationProcedure(procedure.Element("CommandLine").Value,
                        procedure.Element("Parameters") != null ? procedure.Element("Parameters").Value : string.Empty,
                        new List<ExitCode>(), mAppDefinition,
                        procedure.Attribute("Architecture") != null ? procedure.Attribute("Architecture").Value : string.Empty);
                    // The command is resolved inside the extract folder, so CommandLine holds a
                    // path relative to the unpacked package.
                    Run(Path.Combine(ExtractFolder, installation.Command), installation.Parameters);
                    // The procedures' exit codes are not checked one by one. Only 3010, the
                    // Windows code for success with reboot required, matters, and once any
                    // procedure returns it the reboot flag stays set.
                    NeedToReboot |= mExitCode == 3010;
                }

                if (ValidateDeploy())
                    throw new DeployException(string.Format(Resources.RES_EXCEPTION_Error_Installing_Requisit, mDisplayName));
                return;
            }

            if (mSetupType == SetupType.PureMSI)
            {
                // When there are several .msi files, the first one Directory.GetFiles returns is
                // used.
                string msi = Directory.GetFiles(ExtractFolder, "*.msi").FirstOrDefault();
                if (msi == null)
                    throw new DeployException(string.Format(Resources.RES_InstallerNotFound, ExtractFolder));
                // /qn runs with no UI, and /norestart leaves any restart to NeedToReboot through
                // exit code 3010.
                Run("msiexec", string.Format(CultureInfo.InvariantCulture, "/i \"{0}\" /qn /norestart", msi));
            }
            else
            {
                string setup = Path.Combine(ExtractFolder, "setup.exe");
                if (!File.Exists(setup))
                    throw new DeployException(string.Format(Resources.RES_DEPLOY_FileNotFound, setup));

                if (mSetupType == SetupType.Installshield)
                {
                    string iss = GenerateIss(mAppDefinition.InstallDir, mAppDefinition.Application, mAppDefinition.RelativePackagePath, ExtractFolder);
                    // -s runs silently, -f1 names the generated answer file and -f2 names the log
                    // that ValidateDeploy reads afterwards.
                    Run(setup, string.Format(CultureInfo.InvariantCulture, "-s -f1\"{0}\" -f2\"{1}\"", iss, SetupLog));
                }
                else
                {
                    // /v hands "/qn /norestart" through to the MSI engine inside setup.exe.
                    Run(setup, "/s /v\"/qn /norestart\"");
                }
            }

            // The return value is not needed: on this path ValidateDeploy either returns false or
            // throws, and the throw is what reports a failed install.
            ValidateDeploy();
        }

        /// <summary>
        /// True while the release still has to be installed: a requisite whose requisite file is
        /// not unpacked yet or says it is missing. For a setup it reads what the last run left, the
        /// setup log and the exit code, sets NeedToReboot, and throws when the setup failed.
        /// </summary>
        public bool ValidateDeploy()
        {
            if (mReleaseType == ReleaseType.Requisit)
            {
                // The folder is checked first because RequisitFile lists it and would throw
                // DirectoryNotFoundException if it were missing. Having no .xml file also counts
                // as not installed.
                if (!Directory.Exists(ExtractFolder) || RequisitFile == null)
                    return true;
                return !new RequisitValidator(RequisitFile, InstallTypes, false).ValidateRequisitIsInstalled();
            }

            if (File.Exists(SetupLog))
            {
                // For example, ResultCode=-3 throws with "-3", while an empty value or "0" passes.
                string resultCode = IniFileAccessHelper.IniReadValue(SetupLog, "ResponseResult", "ResultCode");
                if (!string.IsNullOrEmpty(resultCode) && resultCode.Trim() != "0")
                    throw new DeployException(string.Format(Resources.RES_DEPLOY_ErrorDuringInstall, mDisplayName, resultCode));
            }

            // 3010 counts as success with a reboot needed; any other non-zero code throws.
            if (mExitCode == 3010)
                NeedToReboot = true;
            else if (mExitCode != 0)
                throw new DeployException(string.Format(Resources.RES_DEPLOY_ErrorDuringInstall, mDisplayName, mExitCode));

            // Read once and removed, as Drarotro.Platform.WebInstaller.Core's ValidateInstallShieldDeploy does, so a later deploy
            // does not inherit this one's reboot.
            string drarotroLog = DeployHelper.WindowsTempFolder + "Setup.Log";
            // Only the exact value "1" sets the reboot flag.
            if (IniFileAccessHelper.IniReadValue(drarotroLog, "DRAROTRO", "Restart") == "1")
                NeedToReboot = true;
            // File.Delete does nothing when the file is absent, so a deploy that left no such log
            // does not fail here.
            File.Delete(drarotroLog);

            return false;
        }

        private string RequisitFile
        {
            // Returns the first .xml file in the folder, or null when there is none.
            get { return Directory.GetFiles(ExtractFolder, "*.xml").FirstOrDefault(); }
        }

        private void Run(string command, string parameters)
        {
            // Each call overwrites mExitCode, so ValidateDeploy only sees the code of the last
            // command.
            mExitCode = Impersonate ? Impersonation.ExecuteImpersonatedSyncCommand(command, parameters) : ProcessHelper.ExecuteSyncCommand(command, parameters);
        }

        private void ReportStatus(string message)
        {
            // Without a StatusManager, progress is dropped. Otherwise the message reads "step:
            // display name" with zero progress values.
            if (mStatusManager != null)
                mStatusManager.ReportStatus(new Status(AutoUpdateStatus.Deploying, message + ": " + mDisplayName, 0, 0, string.Empty));
        }

        /// <summary>
        /// Writes setup.iss from the template "application + relative package path + .iss": the
        /// &lt;TAG_PATH&gt; line becomes szDir=install location, other &lt;TAG&gt; marks are dropped.
        /// </summary>
        private static string GenerateIss(string installLocation, string application, string relativePackagePath, string issFolder)
        {
            // The parts are joined with no separator: application "App" and relative path "Pkg"
            // give AppPkg.iss in the extract folder.
            string template = Path.Combine(issFolder, application + relativePackagePath + ".iss");
            if (!File.Exists(template))
                throw new DeployException(string.Format(Resources.RES_DEPLOY_ISS_Error, template));

            string iss = Path.Combine(issFolder, "setup.iss");
            var lines = new List<string>();
            foreach (string line in File.ReadAllLines(template))
            {
                // Only the first <word> mark in a line decides what happens. A TAG_PATH line is
                // replaced entirely, and any other line loses every copy of its first mark's text,
                // so "Name=<USER>x" becomes "Name=x".
                Match tag = Regex.Match(line, @"<(\w+)>");
                if (!tag.Success)
                    lines.Add(line);
                else if (tag.Groups[1].Value == "TAG_PATH")
                    lines.Add("szDir=" + installLocation);
                else
                    lines.Add(line.Replace(tag.Value, string.Empty));
            }
            // Written in Windows-1252, replacing any earlier setup.iss in that folder.
            File.WriteAllLines(iss, lines, System.Text.Encoding.GetEncoding(1252));
            return iss;
        }
    }
}
