using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Drarotro.AutoUpdate.Core;
using Drarotro.AutoUpdateClient.Core;
using Drarotro.Hesiod.Core.Log;
using Drarotro.Hesiod.Core.ProcessHelper;
using Drarotro.Hesiod.Core.Utils;
using Drarotro.Hesiod.DataModel.Communication.Specific;
using PRSN = Drarotro.AutoUpdateClient.Engine.Properties.Resources;

namespace Drarotro.AutoUpdateClient.Engine
{
    /// <summary>
    /// Runs an application's InstallShield setup silently ("-s -f1answers -f2log") with an answer
    /// file generated from the ISS template, and checks the setup log and exit code afterwards.
    /// The answer file is written as Packaging\parameter.tmp under the client folder; while it
    /// exists a setup is running, so a service stopped by its own update finds it at the next start
    /// (PersistenceHelper.LoadServiceUpdateLog) and TestLastUpdate reads that run's log.
    /// </summary>
    public class SetupDeploy
    {
        private const string INSTALL_SHIELD_ARGUMENTS = "-s -f1\"{0}\" -f2\"{1}\"";

        public string AutoUpdateClientFolder { get; set; }

        public bool Reboot { get; set; }

        public string InstallError { get; set; }

        public SetupDeploy()
        {
            InstallError = string.Empty;
        }

        private string AnswerFile { get { return Path.Combine(AutoUpdateClientFolder, @"Packaging\parameter.tmp"); } }

        private string SetupLog { get { return Path.Combine(AutoUpdateClientFolder, @"Packaging\setup.log"); } }

        /// <summary>
        /// Checks the log left by the setup that was running when the service stopped.
        /// </summary>
        public bool TestLastUpdate()
        {
            return CheckSetupResult(0, "setup.exe");
        }

        public bool EvaluateDiskCost(ServerApp app)
        {
            return EvaluateDiskCost(PackageFolder(app.Family, app.Line, app.KeyDisk, app.App));
        }

        public bool EvaluateDiskCost(ApplicationDefinition app)
        {
            return EvaluateDiskCost(app.UpdatePath);
        }

        /// <summary>
        /// Installs an application that is not on this machine; the answer file takes the
        /// application's parameter values (SelectedValue) from the families list.
        /// </summary>
        public bool DeployNewApplication(ServerApp app, FamiliesList familiesList)
        {
            string packageFolder = PackageFolder(app.Family, app.Line, app.KeyDisk, app.App);
            string issTemplate = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(packageFolder)), "ISS", app.App + ".iss");

            return RunSetup(packageFolder, issTemplate, null, familiesList, app.Family, app.Line, app.App, string.Empty);
        }

        /// <summary>
        /// Updates an installed application from its update package (the full package when
        /// fullUpdate is set); the answer file installs into the application's own folder.
        /// </summary>
        public bool DeployApplicationUpdate(ApplicationDefinition app, FamiliesList familiesList, bool fullUpdate, string arguments)
        {
            string packageFolder = fullUpdate ? app.FullUpdatePath : app.UpdatePath;

            return RunSetup(packageFolder, app.ISSFile, app.InstallDir, familiesList, app.Family, app.Line, app.Application, arguments);
        }

        private static string PackageFolder(string family, string line, string keyDisk, string application)
        {
            return Path.GetDirectoryName(PersistenceHelper.GetInstanceConfigurationFile(family, line, keyDisk)) + "\\" + application + "\\Disk1";
        }

        private bool EvaluateDiskCost(string packageFolder)
        {
            long cost = Directory.Exists(packageFolder) ? new DirectoryInfo(packageFolder).GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : 0;

            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(AutoUpdateClientFolder))).AvailableFreeSpace > cost;
        }

        private bool RunSetup(string packageFolder, string issTemplate, string installDir, FamiliesList familiesList, string family, string line, string application, string arguments)
        {
            Reboot = false;
            InstallError = string.Empty;

            string setup = Path.Combine(packageFolder, "setup.exe");
            if (!File.Exists(setup))
            {
                InstallError = string.Format(PRSN.RES_DEPLOY_FileNotFound, setup);
                return false;
            }

            if (!File.Exists(issTemplate))
            {
                InstallError = string.Format(PRSN.RES_DEPLOY_ISS_Error, setup);
                return false;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(AnswerFile));
            GenerateAnswerFile(issTemplate, installDir, familiesList, family, line, application);

            if (File.Exists(SetupLog))
                File.Delete(SetupLog);

            LogHandler.Trace("Ixriren Deployment Center Client v3.0", "SetupDeploy", string.Format(PRSN.RES_NEW_Installing, application), 0, 0, System.Diagnostics.TraceEventType.Information);

            int exitCode = ProcessHelper.ExecuteSyncCommand(setup, (string.Format(INSTALL_SHIELD_ARGUMENTS, AnswerFile, SetupLog) + " " + arguments).Trim());

            return CheckSetupResult(exitCode, application);
        }

        /// <summary>
        /// Copies the ISS template line by line: a &lt;TAG&gt; is replaced by the parameter value with
        /// that ParameterID, a TAG_PATH line becomes szDir=installDir when the folder is known, and a
        /// tag with no value is removed (as Drarotro.Platform.WebInstaller.Core's InstallationHelper.GenerateIss does).
        /// </summary>
        private void GenerateAnswerFile(string issTemplate, string installDir, FamiliesList familiesList, string family, string line, string application)
        {
            var regex = new Regex(@"<(\w+)>");

            using (var writer = new StreamWriter(AnswerFile, false, System.Text.Encoding.GetEncoding(1252)))
            {
                foreach (string issLine in File.ReadAllLines(issTemplate))
                {
                    var match = regex.Match(issLine);
                    if (!match.Success)
                    {
                        writer.WriteLine(issLine);
                        continue;
                    }

                    string tag = match.Groups[1].Value;
                    if (tag.Equals("TAG_PATH") && !string.IsNullOrEmpty(installDir))
                    {
                        writer.WriteLine("szDir=" + installDir);
                        continue;
                    }

                    string value = string.Empty;
                    if (familiesList != null)
                    {
                        DataRow row = familiesList.ProductParameters.Select(string.Format("Family = '{0}' AND Line = '{1}' AND Application = '{2}' AND ParameterID = '{3}'", family.Replace("'", "''"), line.Replace("'", "''"), application.Replace("'", "''"), tag)).FirstOrDefault()
                            ?? familiesList.ProductParameters.Select(string.Format("Family = '{0}' AND Line = '{1}' AND ParameterID = '{2}'", family.Replace("'", "''"), line.Replace("'", "''"), tag)).FirstOrDefault();
                        if (row != null)
                            value = row["SelectedValue"].ToString();
                    }

                    writer.WriteLine(issLine.Replace("<" + tag + ">", value));
                }
            }
        }

        /// <summary>
        /// The run failed when its log is missing or its ResultCode is not 0, or when the exit code
        /// is neither 0 nor 3010 (3010: success, reboot needed). The setup's own "[DRAROTRO]
        /// Restart=1" in the temp Setup.Log also asks for a reboot. Answer file and log are removed.
        /// </summary>
        private bool CheckSetupResult(int exitCode, string application)
        {
            bool ok;
            string tempLog = Path.Combine(WinAPIHelper.WindowsTempFolder, "Setup.Log");

            Reboot = exitCode == 3010 || IniFileAccessHelper.IniReadValue(tempLog, "DRAROTRO", "Restart") == "1";

            string resultCode = IniFileAccessHelper.IniReadValue(SetupLog, "ResponseResult", "ResultCode");
            if (!File.Exists(SetupLog))
            {
                InstallError = string.Format(PRSN.RES_DEPLOY_FaltaErrorDuringInstall, application);
                ok = false;
            }
            else if (resultCode.Length > 0 && resultCode != "0")
            {
                InstallError = SetupErrorMessage(Convert.ToInt32(resultCode), application);
                ok = false;
            }
            else if (exitCode != 0 && exitCode != 3010)
            {
                InstallError = string.Format(PRSN.RES_DEPLOY_ErrorDuringInstall, application, exitCode);
                ok = false;
            }
            else
                ok = true;

            foreach (var file in new[] { AnswerFile, SetupLog, tempLog })
                if (File.Exists(file))
                    File.Delete(file);

            return ok;
        }

        private static string SetupErrorMessage(int code, string application)
        {
            switch (code)
            {
                case -2: return string.Format(PRSN.RES_CheckForSetupErrors_InvalidMode, application);
                case -3: return PRSN.RES_CheckForSetupErrors_InfoNotFoundInISSFile;
                case -4: return PRSN.RES_CheckForSetupErrors_OutOfMemoryToInstall;
                case -5: return string.Format(PRSN.RES_CheckForSetupErrors_FileNotFound, application);
                case -6: return string.Format(PRSN.RES_CheckForSetupErrors_ImpossibleToWriteFile, application);
                case -7: return PRSN.RES_CheckForSetupErrors_ImpossibleToWriteLog;
                case -8: return string.Format(PRSN.RES_CheckForSetupErrors_InvalidResponseFilePath, application);
                case -9: return string.Format(PRSN.RES_CheckForSetupErrors_InvalidTypeList, application);
                case -10: return string.Format(PRSN.RES_CheckForSetupErrors_InvalidTypeData, application);
                case -11: return PRSN.RES_CheckForSetupErrors_UnknowErrorDuringInstall;
                case -12: return PRSN.RES_CheckForSetupErrors_DialogBoxOutOfOrder;
                case -51: return string.Format(PRSN.RES_CheckForSetupErrors_CouldntCreateDirectory, application);
                case -52: return string.Format(PRSN.RES_CheckForSetupErrors_ImpossibleToAccessDirectory, application);
                default: return string.Format(PRSN.RES_DEPLOY_ErrorDuringInstall, application, code);
            }
        }
    }
}
