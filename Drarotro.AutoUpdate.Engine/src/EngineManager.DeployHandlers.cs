/*
 * Runs one downloaded update through installation and keeps the saved update list in step with it.
 * DeployRelease builds a display name and records the install start, either locally or through the
 * web service. It then sets WorkstationsLockedByService in an INI file and hands the package to a
 * DeployManager. Afterwards it re-reads the installed products to check and classify the result,
 * and HandleDeployWarning or HandleDeployError sets the final status row and sends notices.
 * mUpdatesList is written to mUpdateDBFile after each status change, so the file on disk follows
 * the run. The refresh methods move status rows from Waiting or DownloadComplete toward download
 * or deploy, based on the user's choice, the severity, the auto-update mode and, for requisit
 * releases, the releases that depend on them.
 */
using Microsoft.Win32;
using Drarotro.AutoUpdate.Core;
using Drarotro.AutoUpdate.Core.Communication;
using Drarotro.AutoUpdate.Core.Configuration;
using Drarotro.AutoUpdate.Core.Deploy;
using Drarotro.AutoUpdate.Core.Products;
using Drarotro.AutoUpdate.Engine.Communication;
using Drarotro.AutoUpdate.Engine.Deployment;
using Drarotro.AutoUpdate.Engine.Entities;
using Drarotro.AutoUpdate.Engine.Exceptions;
using Drarotro.AutoUpdate.Engine.Properties;
using Drarotro.Hesiod.Core.Log;
using Drarotro.Hesiod.Core.Mail;
using Drarotro.Hesiod.Core.Notification;
using Drarotro.Hesiod.Core.Registry;
using Drarotro.Hesiod.Core.Utils;
using Drarotro.Hesiod.Downloader;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Drarotro.AutoUpdate.Engine
{
    public partial class EngineManager
    {

        #region Deploy Handlers

        /// <summary>
        /// Installs one update: rowUpdate is its row in Updates and rowStatus its row in
        /// UpdateStatus. Any exception, including a FaultException from the web service, ends in
        /// HandleDeployError, and mDeploying is cleared on every exit path.
        /// </summary>
        private void DeployRelease(DataRow rowUpdate, UpdatesDataBase.UpdateStatusRow rowStatus)
        {
            // Versions are compared as plain 'Major.Minor.Revision' strings, built with the
            // invariant culture before and after Deploy.
            string oldProductFullVersion = string.Empty;
            string installedProductStringVersion = string.Empty;
            // Declared outside the try so the catch blocks can hand it to HandleDeployError; it
            // stays empty unless the web service returned an id.
            string InstId = string.Empty;

            try
            {
                string PlatformProductID = mProductManager.GenerateKey(rowUpdate["Family"].ToString(), rowUpdate["Line"].ToString(), rowUpdate["Application"].ToString());
                // Fixed-width suffix: for example, Major 3, Minor 12 and Revision 5 give '
                // 03.0012.0005'. The leading space is removed by Trim further down.
                string UpdateDisplayName = " " + Convert.ToInt32(rowUpdate["Major"]).ToString("00") + "." + Convert.ToInt32(rowUpdate["Minor"]).ToString("0000") + "." + Convert.ToInt32(rowUpdate["Revision"]).ToString("0000");
                // Requisit releases are shown by name only, so the version suffix is dropped.
                if (rowUpdate["ReleaseTypeID"].ToString().Equals(ReleaseTypeHelper.Requisit, StringComparison.OrdinalIgnoreCase))
                {
                    UpdateDisplayName = string.Empty;
                }

                ApplicationDefinition appDefinition;
                string strProdVersionsFileName;
                string strProdVersionFilePath;

                // This product key gets a fixed display name with the suffix appended directly,
                // instead of the bracketed form used below.
                if (PlatformProductID == "AWS300_LE_AUP")
                {
                    UpdateDisplayName = "Ixriren Deployment Center v3.0" + UpdateDisplayName;
                    
                }
                else
                {   // Get the FullDesignation defined on DB
                    string sFullName = rowUpdate["FullName"].ToString();
                    // If there is no value, uses the product name
                    if (sFullName.Length == 0)
                        sFullName = rowUpdate["Application"].ToString();

                    // With the example above and a FullName of 'Editor', the result is 'Editor
                    // [03.0012.0005]'. A requisit, whose suffix is empty, shows just the name.
                    if (UpdateDisplayName.Length > 0)
                        UpdateDisplayName = string.Format(CultureInfo.CurrentUICulture, "{0}", sFullName) + string.Format(CultureInfo.CurrentUICulture, " [{0}]", UpdateDisplayName.Trim());
                    else
                        UpdateDisplayName = string.Format(CultureInfo.CurrentUICulture, "{0}", sFullName);

                }
                // Checked before anything is logged, reported or written, so an aborted run leaves
                // the status row and the files untouched.
                if (mAbortDeployment)
                    return;

                LogHandler.Event("Ixriren Deployment Center v3.0", "EngineManager", Resources.RES_LOG_InstallingTheFollowingUpdate + ": " + UpdateDisplayName);
                myStatusManager.ReportStatus(new Status(AutoUpdateStatus.Deploying, Resources.RES_STATUS_InstallBegin + ": " + UpdateDisplayName, GetDownloadsUpdateCount(), GetDeployUpdatesCount(), GetLastDeployDate()));
                // Cleared again by the finally block and by HandleDeployError.
                mDeploying = true;

                // Changes status to deployir
                rowStatus["Status"] = (int)UpdateStatus.Deploying;

                // Saves the Deploying status before any external call, so the list on disk shows
                // Deploying while the package runs.
                mUpdatesList.WriteXml(mUpdateDBFile, XmlWriteMode.WriteSchema);

                // Announcements get no install id and are never reported to the web service as
                // started or finished.
                if (rowUpdate["ReleaseTypeID"].ToString().Equals(ReleaseTypeHelper.Announcement, StringComparison.CurrentCultureIgnoreCase) == false)
                {
                    if (OfflineMode)
                    {
                        // In offline mode the row gets a local GUID but InstId stays empty, so
                        // DeployManager and HandleDeployError receive an empty id.
                        rowStatus["InstallId"] = Guid.NewGuid().ToString();
                    }
                    else
                    {
                        // The returned id is passed on to DeployManager,
                        // NotifyInstallationFinished and NotifyInstallationError, which ties the
                        // three calls to one installation.
                        InstId = mWebService.NotifyInstallationStarted(mAutoUpdateConfig.Licenses, rowUpdate["ReleaseID"].ToString());
                        rowStatus["InstallId"] = InstId;
                    }
                    mUpdatesList.WriteXml(mUpdateDBFile, XmlWriteMode.WriteSchema);
                }

                // Get the current version of the product being installed.
                if (rowUpdate["Line"].ToString().Equals("Requisits", StringComparison.OrdinalIgnoreCase))
                {
                    // Products on the 'Requisits' line are treated as new: they have no
                    // ApplicationDefinition and a baseline of 0.0.0.
                    appDefinition = null;
                    oldProductFullVersion = "0.0.0";
                }
                else if (mProductManager.ContainsKey(PlatformProductID))
                {
                    // An installed product supplies its current version without padding. For
                    // example, 3, 12 and 5 give '3.12.5', unlike the zero-padded display name.
                    appDefinition = mProductManager[PlatformProductID];
                    oldProductFullVersion = appDefinition.Major.ToString(CultureInfo.InvariantCulture) + "." + appDefinition.Minor.ToString(CultureInfo.InvariantCulture) + "." + appDefinition.Revision.ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    // A product that isn't installed yet gets a fresh definition with empty paths,
                    // the Network install type and the 0.0.0 baseline.
                    appDefinition = new ApplicationDefinition();
                    appDefinition.Family = rowUpdate["Family"].ToString();
                    appDefinition.Line = rowUpdate["Line"].ToString();
                    appDefinition.Application = rowUpdate["Application"].ToString();
                    appDefinition.InstallDir = string.Empty;
                    appDefinition.RelativePackagePath = string.Empty;
                    appDefinition.RelativeDayReleasePackagePath = string.Empty;
                    appDefinition.InstallType = InstallTypeEnum.Network;
                    oldProductFullVersion = "0.0.0";

                }

                // Only these two product keys pass a file name to DeployManager for its
                // versions-file argument; every other product passes an empty name.
                if (PlatformProductID == "AWS300_LE_AUP")
                    strProdVersionsFileName = "Drarotro.AutoUpdate.Configuration.dll";
                else if (PlatformProductID == "AWS300_LE_AWS")
                    strProdVersionsFileName = "Drarotro.Hesiod.UI.Console.dll";
                else
                    strProdVersionsFileName = "";

                // Backs up the run-once baseline under the Configuration folder before deploying;
                // AddRecentOperations is called with the same folder after Deploy returns.
                RunOnceHelper.BackupKeyBaseline(Path.Combine(mAutoUpdateConfig.Path, "Configuration"));

                // The PathSetupN value read from this HKLM key is the INI file path written to
                // next.
                string regPath = RegistryProxy.PwsRegistryKeyPath;

                // Locks platform workstations
                // AppServer : set blocked_update = 1
                string pathInstall = (string)Registry.LocalMachine.OpenSubKey(regPath, false).GetValue("PathSetupN");
                            
                // Sets WorkstationsLockedByService to 1 in the 'Servidor' section before the
                // package runs.
                IniFileAccessHelper.IniWriteValue(pathInstall, "Servidor", "WorkstationsLockedByService", "1");

                LogHandler.Event("Ixriren Deployment Center v3.0", "EngineManager", Resources.RES_LOG_InstallingTheFollowingUpdate + ": " + UpdateDisplayName);

                // Create instance of the DeployerManager
                DeployManager DpManager = new DeployManager(InstId, ReleaseTypeHelper.GetReleaseType(rowUpdate["ReleaseTypeID"].ToString()), SetupTypeHelper.GetSetupType(rowUpdate["SetupType"].ToString()), mAutoUpdateConfig.Path, rowStatus["PackageFile"].ToString(), rowStatus["NotesFile"].ToString(), rowUpdate["FileCheckSum"].ToString(), appDefinition, UpdateDisplayName, strProdVersionsFileName, GetInstallationTypes(rowUpdate), myStatusManager);
                // Impersonation is on only when an AuthenticationConfig exists and is enabled; a
                // null config means false.
                DpManager.Impersonate = (mAutoUpdateConfig.AuthenticationConfig != null) ? mAutoUpdateConfig.AuthenticationConfig.Enabled : false;

                // Deletes any warnings log left by an earlier run of the same product, so
                // HandleDeployWarning reads only warnings written by this Deploy call.
                ClearWarningsFile(rowUpdate);

                // Runs the package. An exception from it skips all the bookkeeping below and goes
                // to the catch blocks.
                DpManager.Deploy();

                RunOnceHelper.AddRecentOperations(Path.Combine(mAutoUpdateConfig.Path, "Configuration"));

                // Refresh all data
                mProductManager.RefreshProducts();

                // Check update status
                if (mProductManager.ContainsKey(PlatformProductID))
                {
                    // Products were reloaded just before, so this definition reflects what Deploy
                    // installed.
                    appDefinition = mProductManager[PlatformProductID];
                    // For the release type with this fixed id, an unchanged version string after
                    // Deploy counts as a failure, and the exception goes to HandleDeployError. A
                    // product not found after the refresh skips this check.
                    installedProductStringVersion = appDefinition.Major.ToString(CultureInfo.InvariantCulture) + "." + appDefinition.Minor.ToString(CultureInfo.InvariantCulture) + "." + appDefinition.Revision.ToString(CultureInfo.InvariantCulture);

                    // Make Sure that the version is newer that the previous one...
                    if (rowUpdate["ReleaseTypeID"].ToString().Equals("68A1B58B-EFE6-4B9E-87DF-36B7D161A8C1", StringComparison.OrdinalIgnoreCase) && (oldProductFullVersion.Equals(installedProductStringVersion, StringComparison.OrdinalIgnoreCase)))
                        throw new Exception(string.Format(Resources.RES_InstallationNotValidated, PlatformProductID, installedProductStringVersion));
                }

                // Replaces the Deploying status with Deployed or InstalledWithWarnings.
                HandleDeployWarning(rowUpdate, rowStatus);

                // Saves the final status before the web service and the history are updated.
                mUpdatesList.WriteXml(mUpdateDBFile, XmlWriteMode.WriteSchema);

                // Announcement doesn't report installations.
                if (OfflineMode == false && rowUpdate["ReleaseTypeID"].ToString().Equals(ReleaseTypeHelper.Announcement, StringComparison.CurrentCultureIgnoreCase) == false)
                {
                    // Notify web service that the installation has finished.
                    mWebService.NotifyInstallationFinished(mAutoUpdateConfig.Licenses, InstId);
                }
                

                // Save the update in history
                lock (mUpdatesHistory)
                {
                    // Adds the row while holding the lock on mUpdatesHistory; the file write that
                    // follows happens outside the lock.
                    AddDeployedUpdate(rowUpdate);
                }
                mUpdatesHistory.WriteXml(mUpdateHistoryFile, XmlWriteMode.WriteSchema);

                // Check if any aplication needs restart
                if (DpManager.NeedToReboot)
                {
                    // To Notify the user that a reboot is required
                    mRebootRequested = true;
                    // May set mRestartService, which is checked at the end of this method.
                    NotifyNeedToReboot(UpdateDisplayName, rowUpdate);
                }
                else
                {
                    // If the product with this key deployed without needing a reboot, the
                    // client-updating flag is cleared. This switches RefreshUpdateStatus back to
                    // its authorization checks.
                    if (mClientUpdating && PlatformProductID == "AWS300_LE_AUP")
                        mClientUpdating = false;

                    LogHandler.Event("Ixriren Deployment Center v3.0", Resources.RES_NEW_UPDATE_INSTALLED, string.Format(Resources.RES_INSTALLED_UPDATE, UpdateDisplayName), LogHandler.LogImportance.High);
                }

                // Removes the release from the pending list after success. The list is saved
                // straight away so the removal survives a restart.
                RemoveUpdate(rowUpdate["ProductID"].ToString(), rowUpdate["ReleaseID"].ToString(), false);
                mUpdatesList.WriteXml(mUpdateDBFile, XmlWriteMode.WriteSchema);

                // RestartService, below, only sends the reboot mail.
                if (mRestartService)
                    RestartService(UpdateDisplayName);
            }
            catch (FaultException fex)
            {
                // Validates if was an installation error or an user initiated installation error
                if (fex.Code.Name.Equals("CANT_INSTALL_REQUISIT"))
                {
                    // When the server refuses a requisit, every release that has a status row and
                    // a choice other than NotInstall is reset to NoChoice and
                    // DownloadAuthorizationWaiting, so the user is asked again. Releases the user
                    // declined keep their choice.
                    foreach (DataRow rowGemericUpdate in mUpdatesList.Updates)
                    {
                        UpdatesDataBase.UpdateStatusRow rowGenericStatus = mUpdatesList.UpdateStatus.FindByProductIDReleaseID(rowGemericUpdate["ProductID"].ToString(), rowGemericUpdate["ReleaseID"].ToString());

                        if ((rowGenericStatus != null) && ((UserChoiceType)rowGenericStatus["UserChoiceType"] != UserChoiceType.NotInstall))
                        {
                            rowGenericStatus["UserChoiceType"] = UserChoiceType.NoChoice;
                            rowGenericStatus["Status"] = UpdateStatus.DownloadAuthorizationWaiting;
                        }
                    }
                }

                // Saved on every FaultException, whether or not the code matched, before the error
                // is recorded.
                mUpdatesList.WriteXml(mUpdateDBFile, XmlWriteMode.WriteSchema);

                HandleDeployError(rowUpdate, rowStatus, InstId, fex);
            }
            catch (Exception ex)
            {
                // FaultException is caught first because it derives from Exception. All other
                // failures come here, including the version check above.
                HandleDeployError(rowUpdate, rowStatus, InstId, ex);
            }
            finally
            {
                // Also runs after the early return taken on abort.
                mDeploying = false;
            }
        }

        /// <summary>
        /// Deletes the per-product warnings log in DeployHelper.WindowsTempFolder, named
        /// Family_Line_Application_SetupWarnings.log, for example 'F1_L1_App_SetupWarnings.log'.
        /// HandleDeployWarning builds the same name, so the two formats must stay identical.
        /// </summary>
        private void ClearWarningsFile(DataRow rowUpdate)
        {
            string WarningIniFileFullPath = string.Format("{0}{1}_{2}_{3}_SetupWarnings.log", DeployHelper.WindowsTempFolder, (string)rowUpdate["Family"], (string)rowUpdate["Line"], (string)rowUpdate["Application"]);

            if (File.Exists(WarningIniFileFullPath))
            {
                File.Delete(WarningIniFileFullPath);
            }
        }

        /// <summary>
        /// Reads the warnings log written during Deploy and sets the final status. With no log, or
        /// an empty resulting message, the status is Deployed. Otherwise it is
        /// InstalledWithWarnings, the message goes into DeployError, and a taskbar notice and a
        /// mail are sent.
        /// </summary>
        private void HandleDeployWarning(DataRow rowUpdate, UpdatesDataBase.UpdateStatusRow rowStatus)
        {
            // Temporary value; every path below overwrites it.
            rowStatus["Status"] = UpdateStatus.InstalledWithWarnings;
            string WarningIniFileFullPath = string.Format("{0}{1}_{2}_{3}_SetupWarnings.log", DeployHelper.WindowsTempFolder, (string)rowUpdate["Family"], (string)rowUpdate["Line"], (string)rowUpdate["Application"]);

            if (File.Exists(WarningIniFileFullPath))
            {
                // WarningList holds section names separated by '|'; for example, 'W1|W2' gives
                // sections W1 and W2, each with Warning and LogFile keys. Split always returns at
                // least one entry, so the loop runs at least once.
                string[] warningSections = IniFileAccessHelper.IniReadValue(WarningIniFileFullPath, "Warnings", "WarningList").Split('|').ToList().ToArray();
                string deployError = string.Empty;
                string fileedDeployError = string.Empty;                

                foreach (string section in warningSections)
                {
                    // Set on each pass, so the flag becomes true whenever the log file exists.
                    mDeployWarnings = true;
                    string warning = IniFileAccessHelper.IniReadValue(WarningIniFileFullPath, section, "Warning");
                    string logPath = IniFileAccessHelper.IniReadValue(WarningIniFileFullPath, section, "LogFile");
                    // Without a log path, the entry uses the shorter message format and an empty
                    // detail block in the mail.
                    if (logPath.Length == 0)
                    {
                        deployError = string.Format(Resources.RES_WarningEvent2, deployError, warning, Environment.NewLine);
                        // Each mail entry is '- warning', a newline, the detail text, then two
                        // newlines.
                        fileedDeployError = string.Format("{0}- {1}{2}{3}{2}{2}", fileedDeployError, warning, Environment.NewLine, string.Empty);
                    }
                    else
                    {
                        // With a log path, the message names it, and the mail embeds the log's
                        // full text when that file exists.
                        deployError = string.Format(Resources.RES_WarningEvent, deployError, warning, Environment.NewLine, logPath);
                        fileedDeployError = string.Format("{0}- {1}{2}{3}{2}{2}", fileedDeployError, warning, Environment.NewLine, File.Exists(logPath) ? File.ReadAllText(logPath) : string.Empty);
                    }
                }

                // Only a non-empty accumulated message leads to the warning status and the
                // notices.
                if (deployError.Length > 0)
                {
                    rowStatus["Status"] = UpdateStatus.InstalledWithWarnings;
                    rowStatus["DeployError"] = deployError;
                    // The taskbar text uses the FullName column directly, which can be empty even
                    // when the display name fell back to Application.
                    TaskbarNotifier.WarningNotify(string.Format(Resources.RES_WarningTaskBar, (string)rowUpdate["FullName"]));
                    SendDeployWarningMailNotification(rowUpdate, fileedDeployError);
                }
                else
                {          
                    rowStatus["Status"] = UpdateStatus.Deployed;
                }
                // Deleted after it is read, so the next deploy of this product starts without old
                // warnings.
                ClearWarningsFile(rowUpdate);
            }
            else
            {                
                rowStatus["Status"] = UpdateStatus.Deployed;
            }
                
        }

        /// <summary>
        /// Records a failed deploy. It sets the engine flags, stores the full exception text, logs
        /// it, reports it to the web service for non-announcement releases and sends the error
        /// mail. sInstallationID is empty when offline or when the failure happened before the web
        /// service returned an id.
        /// </summary>
        private void HandleDeployError(DataRow rowUpdate, UpdatesDataBase.UpdateStatusRow rowStatus, string sInstallationID, Exception ex)
        {
            // Cleared here as well as in the finally block of DeployRelease.
            mDeploying = false;
            mDeployErrors = true;

            // For the 'Requisits' line, only a taskbar error is shown and the status keeps its
            // earlier value; other products are marked DeployError.
            if (rowUpdate["Line"].ToString().Equals("Requisits", StringComparison.OrdinalIgnoreCase))
                TaskbarNotifier.ErrorNotify(ex.Message);
            else
                rowStatus["Status"] = UpdateStatus.DeployError;

            // ex.ToString() stores the exception type, message and stack trace, not just the
            // message.
            rowStatus["DeployError"] = ex.ToString();
            LogHandler.HandledError("Ixriren Deployment Center v3.0", Resources.RES_LOG_TITLE_Error_Deplying, new AutoUpdateEngineException(Resources.RES_LOG_MESSAGE_Error_Deploying_Update + ": " + rowStatus["PackageFile"].ToString(), ex), LogHandler.LogImportance.Medium);
            // Update ActivityHistory
            if (rowUpdate["ReleaseTypeID"].ToString().Equals(ReleaseTypeHelper.Announcement, StringComparison.CurrentCultureIgnoreCase) == false)
            {
                // Receives the id returned by NotifyInstallationStarted, or an empty string when
                // none was obtained.
                mWebService.NotifyInstallationError(mAutoUpdateConfig.Licenses, sInstallationID, ex);
            }

            // Notify Installation Error
            SendDeployErrorMailNotification(rowUpdate, rowStatus["PackageFile"].ToString());
        }
        
#endregion

        #region AppServer Private Methods

        /// <summary>
        /// Returns the distinct install types of the products that depend on a requisit release, in
        /// the order they are first found; any other release type gets an empty list. DeployRelease
        /// passes the result to DeployManager.
        /// </summary>
        private List<InstallTypeEnum> GetInstallationTypes(DataRow rowUpdate)
        {
            var instTypes = new List<InstallTypeEnum>();

            // If it's platform, then return it as Network.
            if (rowUpdate["ReleaseTypeID"].ToString().Equals(ReleaseTypeHelper.Requisit, StringComparison.OrdinalIgnoreCase))
            {
                // Dependency rows that point at this requisit by family and application on the
                // 'Requisits' line; each names a dependent ProductID and ReleaseID.
                DataRow[] depList = mUpdatesList.UpdateDependencies.Select(string.Format("DepFamily = '{0}' AND DepLine = 'Requisits' AND DepApplication = '{1}'", rowUpdate["Family"], rowUpdate["Application"]));

                foreach (DataRow row in depList)
                {
                    // Get Install (update) to check the InstallType 
                    DataRow[] sList = mUpdatesList.Updates.Select(string.Format("ProductID = '{0}' AND ReleaseID = '{1}'", row["ProductID"].ToString(), row["ReleaseID"].ToString()));

                    // If not found or registry key is not available, then skip and wait for next run.
                    foreach (DataRow r in sList)
                    {
                        string pFamily = r["Family"].ToString();
                        string pLine = r["Line"].ToString();
                        string pApp = r["Application"].ToString();

                        // Look for Reg path VERSIONS
                        RegistryKey regApps = Registry.LocalMachine.OpenSubKey(string.Format(RegistryProxy.ServicesRegKeyPath + @"\Ixriren AutoUpdate\Applications\{0}\{1}\{2}", pFamily, pLine, pApp), false);

                        // With no Applications registry key, the dependent isn't installed yet, so
                        // its chosen install type is read from NewApplicationsList.xml instead.
                        if (regApps == null)
                        {
                            // It wasn't installed, so have to get the original values
                            string newCfgList = mAutoUpdateConfig.Path + @"\Configuration\NewApplicationsList.xml";

                            Drarotro.Hesiod.DataModel.Communication.Specific.FamiliesList list = new Drarotro.Hesiod.DataModel.Communication.Specific.FamiliesList();

                            // If the file is missing or has no matching parameter, this dependent
                            // adds nothing to the list.
                            if (File.Exists(newCfgList))
                            {
                                // Found converted Families list.
                                list.ReadXml(newCfgList);

                                // Get the saved parameter
                                DataRow[] paramRows = list.ProductParameters.Select(string.Format("Family = '{0}' AND Application = '{1}' AND Line = '{2}' AND ParameterID = 'INST_TYPE'", pFamily, pApp, pLine));

                                // INST_TYPE comes first; INST_TYPE_EXCEPTION is read only when no
                                // INST_TYPE row exists.
                                if (paramRows.Length == 0)
                                    paramRows = list.ProductParameters.Select(string.Format("Family = '{0}' AND Application = '{1}' AND Line = '{2}' AND ParameterID = 'INST_TYPE_EXCEPTION'", pFamily, pApp, pLine));

                                if (paramRows.Length > 0)
                                {
                                    // Only the first matching row counts. A SelectedValue of
                                    // 'Rede', in any case, maps to Network; every other value maps
                                    // to SingleUser.
                                    InstallTypeEnum inst = InstallTypeEnum.SingleUser;
                                    if (paramRows[0]["SelectedValue"].ToString().Equals("Rede", StringComparison.OrdinalIgnoreCase))
                                        inst = InstallTypeEnum.Network;

                                    if (!instTypes.Contains(inst))
                                        instTypes.Add(inst);
                                }
                            }
                        }
                        else
                        {
                            // Found installation info..
                            InstallTypeEnum inst = (InstallTypeEnum)Convert.ToInt32(regApps.GetValue("INSTALLTYPE"));

                            // INSTALLTYPE from the registry is cast straight to the enum, and
                            // Convert.ToInt32 turns a missing value (null) into 0.
                            if (!instTypes.Contains(inst))
                                instTypes.Add(inst);

                            // Each dependent row opens and closes its own key.
                            regApps.Close();
                            regApps = null;
                        }
                    }
                }
            } 

            // For example, dependents installed as Network, SingleUser and Network again give
            // [Network, SingleUser].
            return instTypes;
        }

        /// <summary>
        /// Logs and mails that a reboot is needed for the given display name. While the client is
        /// updating and the update belongs to the configured family (case-sensitive match), it also
        /// sets mRestartService, so DeployRelease calls RestartService.
        /// </summary>
        private void NotifyNeedToReboot(string update, DataRow rowUpdate)
        {
            if (mClientUpdating && mAutoUpdateConfig.Family.Equals(rowUpdate["Family"].ToString()))
            {
                mRestartService = true;
            }

            LogHandler.Event("Ixriren Deployment Center v3.0", Resources.RES_NEEDTOREBOOT_TITLE, string.Format(Resources.RES_NEEDTOREBOOT_MESSAGE, update), LogHandler.LogImportance.High);
            SendMail(Resources.RES_NOTIFY_RebootNeededTitle, string.Format(Resources.RES_NOTIFY_RebootNeededMailMessage2 + Environment.NewLine + Resources.RES_NOTIFY_RebootNeededMailMessageUpdate + ":\n\t{0}", update));
        }

        /// <summary>
        /// Deletes every file in folder whose file name is not in filesToKeep; the match is
        /// case-sensitive. With recursive set, it does the same in all subfolders and removes those
        /// left empty. The top folder itself is never removed.
        /// </summary>
        private void DeleteFolderContents(string folder, List<string> filesToKeep, bool recursive)
        {
            string[] files = Directory.GetFiles(folder);

            foreach (var file in files)
            {
                if (!filesToKeep.Contains(Path.GetFileName(file)))
                {
                    // Clears read-only and other attributes first, so File.Delete does not fail on
                    // read-only files.
                    File.SetAttributes(file, FileAttributes.Normal);
                    File.Delete(file);
                }
            }

            if (recursive)
            {
                string[] directories = Directory.GetDirectories(folder);

                foreach (var dir in directories)
                {
                    // Each subfolder is cleaned before the emptiness check, so it is deleted only
                    // when nothing remains in it, kept files included.
                    DeleteFolderContents(dir, filesToKeep, recursive);
                    // After the files are deleted, deletes the directories
                    if (Directory.GetFiles(dir).Length == 0 && Directory.GetDirectories(dir).Length == 0)
                        Directory.Delete(dir);
                }
            }
        }

        /// <summary>
        /// Sends the reboot-needed mail with the display name to the configured recipients; it
        /// stops or starts nothing itself. When SMTPEnabled is false, the overload with SMTPLogin
        /// and SMTPassword is used.
        /// </summary>
        private void RestartService(string Update)
        {
            // Dispatch Reboot Mail
            if (mAutoUpdateConfig.NotificationConfig.SMTPEnabled)
            {
                Mail.SendMailMessage(mAutoUpdateConfig.NotificationConfig.To,
                                        mAutoUpdateConfig.NotificationConfig.From,
                                        mAutoUpdateConfig.NotificationConfig.Subject + ": " + Resources.RES_REBOOTNEEDED,
                                        string.Format(Resources.RES_REBOOTNEEDED_AFTER_INSTALL, Update),
                                        mAutoUpdateConfig.NotificationConfig.Server);
            }
            else
            {
                Mail.SendMailMessage(mAutoUpdateConfig.NotificationConfig.To,
                                        mAutoUpdateConfig.NotificationConfig.From,
                                        mAutoUpdateConfig.NotificationConfig.Subject + ": " + Resources.RES_REBOOTNEEDED,
                                        string.Format(Resources.RES_REBOOTNEEDED_AFTER_INSTALL, Update),
                                        mAutoUpdateConfig.NotificationConfig.Server,
                                        mAutoUpdateConfig.NotificationConfig.SMTPLogin,
                                        mAutoUpdateConfig.NotificationConfig.SMTPassword);
            }
        }

        #endregion

        #region Update Database Control Methods

        /// <summary>
        /// Returns false if any Updates row for this product and release has a FileCheckSum
        /// different from the file's checksum, ignoring case. With no matching row it returns true.
        /// </summary>
        private bool ValidateFileCheckSum(string downloadedFile, string sProductID, string sReleaseID)
        {
            // Search for the downloaded update
            DataRow[] rows = mUpdatesList.Updates.Select("ProductID = '" + sProductID + "' AND ReleaseID = '" + sReleaseID + "'");

            foreach (DataRow row in rows)
            {
                // The checksum is computed again for each matching row.
                string fileCS = GetFileCheckSum(downloadedFile);
                LogHandler.Trace("Ixriren Deployment Center v3.0", "", string.Format(Resources.RES_VerifyChecksumTrace, sReleaseID, fileCS, row["FileCheckSum"].ToString()));

                if (!fileCS.Equals(row["FileCheckSum"].ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Uses Md5FileChecksumGenerator. Its output is compared with the FileCheckSum strings, so
        /// the two formats must match.
        /// </summary>
        private string GetFileCheckSum(string File)
        {
            return (new Drarotro.Hesiod.Core.Cryptography.Md5FileChecksumGenerator()).Generate(File);
        }

        /// <summary>
        /// For an Announcement release, moves DownloadComplete to DeployWainting and Waiting to
        /// DownloadWaiting while holding the mUpdatesList lock. Other statuses and non-announcement
        /// releases are left alone.
        /// </summary>
        private void RefreshAnnouncementStatus(string sProductID, string sReleaseID)
        {
            lock (mUpdatesList)
            {
                DataRow[] rows = mUpdatesList.Updates.Select("ProductID = '" + sProductID + "' AND ReleaseID = '" + sReleaseID + "' AND ReleaseTypeID = '" + ReleaseTypeHelper.Announcement + "'");

                foreach (DataRow row in rows)
                {
                    // Looked up from the method's arguments, so every matched Updates row acts on
                    // the same status row.
                    DataRow rowUpdate = mUpdatesList.UpdateStatus.FindByProductIDReleaseID(sProductID, sReleaseID);
                    if (Convert.ToInt32(rowUpdate["Status"]) == (int)UpdateStatus.DownloadComplete)
                    {
                        rowUpdate["Status"] = UpdateStatus.DeployWainting;
                    }
                    else if (Convert.ToInt32(rowUpdate["Status"]) == (int)UpdateStatus.Waiting)
                    {
                        rowUpdate["Status"] = UpdateStatus.DownloadWaiting;
                    }
                }
            }
        }

        /// <summary>
        /// Moves one release's status forward while holding the mUpdatesList lock. Waiting goes to
        /// DownloadWaiting when the release is authorized, and DownloadComplete goes to
        /// DeployWainting when it is authorized and IsDeployReady agrees. A requisit release is
        /// judged by the releases that depend on it, which are refreshed first by recursion; the
        /// lock is re-entrant on the same thread, so those calls do not block.
        /// </summary>
        private void RefreshUpdateStatus(string sProductID, string sReleaseID)
        {
            lock (mUpdatesList)
            {
                // A release without a status row has nothing to refresh.
                if (mUpdatesList.UpdateStatus.FindByProductIDReleaseID(sProductID, sReleaseID) == null)
                    return;
                // While the client is updating, authorization is not checked: a release moves
                // forward as soon as its status allows.
                if (mClientUpdating)
                {
                    DataRow rowUpdate = mUpdatesList.UpdateStatus.FindByProductIDReleaseID(sProductID, sReleaseID);
                    if (Convert.ToInt32(rowUpdate["Status"]) == (int)UpdateStatus.DownloadComplete)
                    {
                        // Dont check if download has finished
                        if (IsDeployReady(sProductID, sReleaseID))
                        {
                            rowUpdate["Status"] = UpdateStatus.DeployWainting;
                        }
                        // Returns whether or not the release was ready; a release that isn't ready
                        // stays DownloadComplete until a later refresh.
                        return;
                    }
                    else if (Convert.ToInt32(rowUpdate["Status"]) == (int)UpdateStatus.Waiting)
                    {
                        rowUpdate["Status"] = UpdateStatus.DownloadWaiting;
                        return;
                    }
                }
                else
                {
                    // Normal mode: each Updates row for this release is checked against the user's
                    // choice, the severity threshold and the auto-update mode.
                    DataRow[] rows = mUpdatesList.Updates.Select("ProductID = '" + sProductID + "' AND ReleaseID = '" + sReleaseID + "'");

                    foreach (DataRow row in rows)
                    {
                        DataRow rowUpdate = mUpdatesList.UpdateStatus.FindByProductIDReleaseID(sProductID, sReleaseID);

                        if (Convert.ToInt32(rowUpdate["Status"]) == (int)UpdateStatus.DownloadComplete)
                        {
                            // Validates if it's a platform
                            if (row["ReleaseTypeID"].ToString().Equals(ReleaseTypeHelper.Requisit, StringComparison.OrdinalIgnoreCase))
                            {   // Then validate the status of its dependencies
                                // Dependents are matched on DepProductID alone.
                                DataRow[] depList = mUpdatesList.UpdateDependencies.Select(string.Format("DepProductID = '{0}'", row["ProductID"].ToString()));

                                foreach (DataRow rowDep in depList)
                                {
                                    // The dependent is refreshed first, so a change made to it in
                                    // this pass is seen by the checks below.
                                    RefreshUpdateStatus(rowDep["ProductID"].ToString(), rowDep["ReleaseID"].ToString());

                                    // Get dependence Status row
                                    DataRow[] sDepList = mUpdatesList.UpdateStatus.Select(string.Format("ProductID = '{0}' AND ReleaseID = '{1}'", rowDep["ProductID"].ToString(), rowDep["ReleaseID"].ToString()));

                                    if (sDepList.Length > 0)
                                    {
                                        DataRow depStatus = sDepList[0];
                                        DataRow[] depListRow = mUpdatesList.Updates.Select(string.Format("ProductID = '{0}' AND ReleaseID = '{1}'", rowDep["ProductID"].ToString(), rowDep["ReleaseID"].ToString()));

                                        if (depListRow.Length > 0)
                                        {
                                            DataRow depRow = depListRow[0];

                                            // A dependent authorizes the requisit if it isn't
                                            // ignored and the user chose Install, or if the mode
                                            // is Automatic and its severity reaches mSeverity or
                                            // it is marked as required. For example, SeverityType
                                            // 3 with mSeverity 2 in Automatic mode qualifies
                                            // without any user choice.
                                            if (((IsIgnoreUpdate(depRow["ProductID"].ToString(), depRow["ReleaseID"].ToString()) == false) && Convert.ToInt32(depStatus["UserChoiceType"]) == (int)UserChoiceType.Install)
                                                || ((Convert.ToInt32(depRow["SeverityType"].ToString()) >= mSeverity || bool.Parse(depRow["InstallationRequired"].ToString())) && mAutoUpdateConfig.UpdateConfig.AutoUpdateSetting == AutoUpdateMode.Automatic))
                                            {
                                                // Dont checks if Download has finished
                                                if (IsDeployReady(sProductID, sReleaseID))
                                                {
                                                    // IsDeployReady is asked about the requisit itself,
                                                    // not the dependent. The first authorized dependent,
                                                    // once the requisit is ready, ends the loop.
                                                    rowUpdate["Status"] = UpdateStatus.DeployWainting;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else if (((IsIgnoreUpdate(row["ProductID"].ToString(), row["ReleaseID"].ToString()) == false) && Convert.ToInt32(rowUpdate["UserChoiceType"]) == (int)UserChoiceType.Install) ||
                                ((Convert.ToInt32(row["SeverityType"].ToString()) >= mSeverity || bool.Parse(row["InstallationRequired"].ToString())) && mAutoUpdateConfig.UpdateConfig.AutoUpdateSetting == AutoUpdateMode.Automatic))
                            {
                                // Dont checks if download has finished
                                if (IsDeployReady(sProductID, sReleaseID))
                                {
                                    // A non-requisit release applies the same rule to its own row.
                                    rowUpdate["Status"] = UpdateStatus.DeployWainting;
                                }
                            }
                            else if (((IsIgnoreUpdate(row["ProductID"].ToString(), row["ReleaseID"].ToString()) == false) && Convert.ToInt32(rowUpdate["UserChoiceType"]) == (int)UserChoiceType.NotInstall))
                            {
                                // Mark update as "User Cancelled"
                                MarkUpdateHasUserCancelled(row["ProductID"].ToString(), row["ReleaseID"].ToString());
                            }
                        }
                        else if (Convert.ToInt32(rowUpdate["Status"]) == (int)UpdateStatus.Waiting)
                        {
                            // For a waiting requisit, any dependent that the user chose to
                            // install, or that is in DownloadWaiting, pulls the requisit into
                            // download and sets its choice to Install. Later passes then treat the
                            // requisit as approved by the user.
                            if (row["ReleaseTypeID"].ToString().Equals(ReleaseTypeHelper.Requisit, StringComparison.OrdinalIgnoreCase))
                            {
                                // Check all the dependencies...
                                DataRow[] depList = mUpdatesList.UpdateDependencies.Select(string.Format("DepProductID = '{0}'", row["ProductID"].ToString()));

                                foreach (DataRow rowDep in depList)
                                {                                    
                                    // As above, the dependent is refreshed first, so a dependent
                                    // promoted in this pass counts.
                                    RefreshUpdateStatus(rowDep["ProductID"].ToString(), rowDep["ReleaseID"].ToString());

                                    DataRow[] depStatusRow = mUpdatesList.UpdateStatus.Select(string.Format("ProductID = '{0}' AND ReleaseID = '{1}'", rowDep["ProductID"].ToString(), rowDep["ReleaseID"].ToString()));

                                    if (depStatusRow.Length > 0)
                                    {
                                        DataRow depRow = depStatusRow[0];
                                        // Check if dependency was authorized (user selected or automatic mode)
                                        if ((Convert.ToInt32(depRow["UserChoiceType"]) == (int)UserChoiceType.Install) || (Convert.ToInt32(depRow["status"]) == (int)UpdateStatus.DownloadWaiting))
                                        {
                                            // Set the status to waiting download and the user choice type to install
                                            rowUpdate["Status"] = UpdateStatus.DownloadWaiting;
                                            // No break follows, so further matching dependents
                                            // write the same values again.
                                            rowUpdate["UserChoiceType"] = UserChoiceType.Install;
                                        }
                                    }
                                }
                            }
                            else if (((IsIgnoreUpdate(row["ProductID"].ToString(), row["ReleaseID"].ToString()) == false) && Convert.ToInt32(rowUpdate["UserChoiceType"]) == (int)UserChoiceType.Install) ||
                                ((Convert.ToInt32(row["SeverityType"]) >= mSeverity || bool.Parse(row["InstallationRequired"].ToString())) && (mAutoUpdateConfig.UpdateConfig.AutoUpdateSetting == AutoUpdateMode.Announcement || mAutoUpdateConfig.UpdateConfig.AutoUpdateSetting == AutoUpdateMode.Automatic)))
                            {
                                // In case of Announcement (or Automatic) and the update severity is greater than the
                                // configured severity, start to download.
                                if (int.Parse(row["ApprovalReasonID"].ToString()) == 0)
                                {
                                    // Unlike the DownloadComplete check, Announcement mode also
                                    // authorizes here. A severe release with ApprovalReasonID 0
                                    // therefore downloads, but it moves to deploy only in
                                    // Automatic mode or after the user chooses Install.
                                    rowUpdate["Status"] = UpdateStatus.DownloadWaiting;
                                }
                                else if (Convert.ToInt32(rowUpdate["UserChoiceType"]) == (int)UserChoiceType.Install)
                                {
                                    // With a non-zero approval reason, severity alone is not
                                    // enough: the user must have chosen Install.
                                    rowUpdate["Status"] = UpdateStatus.DownloadWaiting;
                                }
                            }
                        }
                    }
                }
            }
        }
        
    #endregion
    }
}
