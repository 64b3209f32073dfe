using System;
using System.Data;
using System.Globalization;
using System.IO;
using Drarotro.AutoUpdate.Core.Communication;
using Drarotro.AutoUpdate.Core.Configuration;
using Drarotro.AutoUpdate.Engine.Properties;
using Drarotro.Hesiod.Core.Configuration;
using Drarotro.Hesiod.Core.Log;
using Drarotro.Hesiod.Core.Mail;
using Drarotro.Hesiod.DataModel.Communication.Specific;

namespace Drarotro.AutoUpdate.Engine
{
    /// <summary>
    /// The members the other slices call: the web service queries that fill the update list, the
    /// history and ignored lists, the download handlers and the mail notifications.
    /// </summary>
    public partial class EngineManager
    {
        #region Web service queries

        /// <summary>
        /// Asks the web service whether a newer Deployment Center client exists. If so, the client
        /// is not updated: its release joins the update list and is downloaded and installed
        /// before anything else. Without web service access the client counts as updated unless
        /// its own update is still running.
        /// </summary>
        private void CheckClientUpdate(bool checkWebService)
        {
            if (!checkWebService)
            {
                mClientUpdated = !mClientUpdating;
                return;
            }

            LogHandler.Trace("Ixriren Deployment Center v3.0", "EngineManager", Resources.RES_LOG_IsClientUpdated2, LogHandler.LogImportance.Normal);
            UpdateList clientUpdates = mWebService.IsClientUpdated(mAutoUpdateConfig.Licenses, mAutoUpdateConfig.Groups, mAutoUpdateConfig.Version, mAutoUpdateConfig.AdoptionLevelConfig.AdoptionLevelSelected);

            mClientUpdated = clientUpdates.Updates.Rows.Count == 0;
            if (mClientUpdated)
            {
                LogHandler.Trace("Ixriren Deployment Center v3.0", "EngineManager", Resources.RES_LOG_ClientIsUpdated, LogHandler.LogImportance.Normal);
                return;
            }

            mClientUpdating = true;
            LogHandler.Event("Ixriren Deployment Center v3.0", Resources.RES_LOG_NEW_AUP_VERSION_AVAILABLE2, Resources.RES_LOG_UpdatingAutoUpdateClient2, LogHandler.LogImportance.High);
            AddUpdates(clientUpdates);
            DownloadUpdates(true);
            Deploy(true);
        }

        /// <summary>
        /// Writes Configuration\NewApplicationsList.xml with the applications the licences give.
        /// </summary>
        private void GetApplications()
        {
            LogHandler.Trace("Ixriren Deployment Center v3.0", "EngineManager", Resources.RES_LOG_LoadingApplicationsToUpdate, LogHandler.LogImportance.Normal);
            mFamiliesList = mWebService.GetAvailableApplications(mAutoUpdateConfig.Licenses, mAutoUpdateConfig);
            mFamiliesList.WriteXml(mAutoUpdateConfig.Path + @"\" + @"Configuration\NewApplicationsList.xml");
        }

        /// <summary>
        /// Asks the web service for the updates of the enabled products, with their installed
        /// versions, and adds the new ones to the update list.
        /// </summary>
        private void GetUpdates(bool checkWebService)
        {
            if (!checkWebService)
                return;

            LogHandler.Trace("Ixriren Deployment Center v3.0", "EngineManager", Resources.RES_LOG_GettingUpdatesFromWebService, LogHandler.LogImportance.Normal);
            AppList appList = new AppList();
            foreach (ApplicationSetting application in mAutoUpdateConfig.UpdateConfig.Applications)
            {
                foreach (ProductSetting product in application.Products)
                {
                    if (!product.Enabled)
                        continue;
                    string key = mProductManager.GenerateKey(application.Family, application.Line, product.Product);
                    string[] version = (mProductManager.ContainsKey(key) ? mProductManager[key].Version : "0.0.0").Split('.');
                    appList.Applications.AddApplicationsRow(application.Family, product.Product, string.Empty, application.Line, version[0], version[1], version[2]);
                }
            }

            LogHandler.Trace("Ixriren Deployment Center v3.0", "EngineManager", string.Format(Resources.RES_LOG_GettingUpdatesFromWebServiceDetails, appList.Applications.Rows.Count), LogHandler.LogImportance.Low);
            UpdateList updates = mWebService.CheckForApplicationUpdates(mAutoUpdateConfig.Licenses, mAutoUpdateConfig.Groups, appList, mAutoUpdateConfig.AdoptionLevelConfig.AdoptionLevelSelected);
            LogHandler.Trace("Ixriren Deployment Center v3.0", "EngineManager", string.Format(Resources.RES_LOG_UpdatesReceivedFromWebServiceDetails, updates.Updates.Rows.Count), LogHandler.LogImportance.Low);

            AddUpdates(updates);
        }

        /// <summary>
        /// Adds the releases not yet in the update list, with their servers and dependencies, each
        /// waiting for authorization with no user choice.
        /// </summary>
        private void AddUpdates(UpdateList updates)
        {
            lock (mUpdatesList)
            {
                foreach (DataRow update in updates.Updates.Rows)
                {
                    string productID = update["ProductID"].ToString(), releaseID = update["ReleaseID"].ToString();
                    if (mUpdatesList.UpdateStatus.FindByProductIDReleaseID(productID, releaseID) != null)
                        continue;

                    AddCopy(update, mUpdatesList.Updates);
                    DataRow status = mUpdatesList.UpdateStatus.NewRow();
                    status["ProductID"] = productID;
                    status["ReleaseID"] = releaseID;
                    status["Status"] = UpdateStatus.Waiting;
                    status["UserChoiceType"] = UserChoiceType.NotChoosed;
                    status["PackageNotesDownloaded"] = false;
                    status["DownloadTries"] = 0;
                    status["NextServerNumber"] = 0;
                    mUpdatesList.UpdateStatus.Rows.Add(status);

                    string filter = string.Format("ProductID = '{0}' AND ReleaseID = '{1}'", productID, releaseID);
                    foreach (DataRow server in updates.UpdateServers.Select(filter))
                        AddCopy(server, mUpdatesList.UpdateServers);
                    foreach (DataRow dependency in updates.UpdateDependencies.Select(filter))
                        AddCopy(dependency, mUpdatesList.UpdateDependencies);
                }
            }

            SaveState();
        }

        /// <summary>
        /// Adds to the table a row with the values of the columns it shares with the given row.
        /// </summary>
        private static DataRow AddCopy(DataRow from, DataTable table)
        {
            DataRow row = table.NewRow();
            foreach (DataColumn column in table.Columns)
            {
                if (from.Table.Columns.Contains(column.ColumnName) && from[column.ColumnName] != DBNull.Value)
                    row[column] = from[column.ColumnName];
            }
            table.Rows.Add(row);
            return row;
        }

        #endregion

        #region Update list, history and ignored list

        /// <summary>
        /// Date of the last install in the history, in the pt-PT form Status reads, or empty.
        /// </summary>
        private string GetLastDeployDate()
        {
            object last = mUpdatesHistory.Update.Compute("MAX(DeployedDate)", string.Empty);
            return last == DBNull.Value ? string.Empty : ((DateTime)last).ToString(CultureInfo.CreateSpecificCulture("pt-PT"));
        }

        /// <summary>
        /// Writes the release, with its dependencies, into the history with the date of now. A
        /// release installed again replaces its older entry.
        /// </summary>
        private void AddDeployedUpdate(DataRow rowUpdate)
        {
            DataRow old = mUpdatesHistory.Update.Rows.Find(new object[] { rowUpdate["ProductID"], rowUpdate["ReleaseID"] });
            if (old != null)
                mUpdatesHistory.Update.Rows.Remove(old);
            else
                foreach (DataRow dependency in mUpdatesList.UpdateDependencies.Select(string.Format("ProductID = '{0}' AND ReleaseID = '{1}'", rowUpdate["ProductID"], rowUpdate["ReleaseID"])))
                    AddCopy(dependency, mUpdatesHistory.UpdateDependencies);

            AddCopy(rowUpdate, mUpdatesHistory.Update)["DeployedDate"] = DateTime.Now;
        }

        /// <summary>
        /// Puts the release into the ignored list with the status it was ignored in.
        /// </summary>
        private void AddIgnoredUpdate(UpdatesDataBase.UpdatesRow rowUpdate, UpdateStatus status)
        {
            DataRow ignored = mUpdatesIgnored.UpdatesIgnored.FindByProductIDReleaseID(rowUpdate["ProductID"].ToString(), rowUpdate["ReleaseID"].ToString())
                ?? AddCopy(rowUpdate, mUpdatesIgnored.UpdatesIgnored);
            ignored["Status"] = (int)status;
        }

        /// <summary>
        /// Keeps the dependency of an ignored release in the ignored list.
        /// </summary>
        private void AddIgnoredUpdateDependencies(UpdatesDataBase.UpdateDependenciesRow rowDependency, UpdateStatus status)
        {
            AddCopy(rowDependency, mUpdatesIgnored.UpdateDependencies);
        }

        /// <summary>
        /// Takes the release out of the update list: its row, status, servers and the dependency
        /// rows it owns. Unless forced, a release that pending releases still depend on stays in
        /// the list until CleanUpdateList moves it to the history.
        /// </summary>
        private void RemoveUpdate(string productID, string releaseID, bool force)
        {
            lock (mUpdatesList)
            {
                string filter = string.Format("ProductID = '{0}' AND ReleaseID = '{1}'", productID, releaseID);
                DataRow[] rows = mUpdatesList.Updates.Select(filter);
                if (rows.Length == 0)
                    return;
                if (!RemoveUpdateDependencies(productID, releaseID, rows[0]["Major"].ToString(), rows[0]["Minor"].ToString(), rows[0]["Revision"].ToString()) && !force)
                    return;

                foreach (DataRow row in rows)
                    mUpdatesList.Updates.RemoveUpdatesRow((UpdatesDataBase.UpdatesRow)row);
                foreach (DataRow row in mUpdatesList.UpdateServers.Select(filter))
                    mUpdatesList.UpdateServers.Rows.Remove(row);
                UpdatesDataBase.UpdateStatusRow status = mUpdatesList.UpdateStatus.FindByProductIDReleaseID(productID, releaseID);
                if (status != null)
                    mUpdatesList.UpdateStatus.RemoveUpdateStatusRow(status);
            }
        }

        /// <summary>
        /// The release's package is on disk.
        /// </summary>
        private bool IsDeployReady(string productID, string releaseID)
        {
            UpdatesDataBase.UpdateStatusRow status = mUpdatesList.UpdateStatus.FindByProductIDReleaseID(productID, releaseID);
            return status != null && File.Exists(status["PackageFile"].ToString());
        }

        /// <summary>
        /// The release is newer than the installed product (or the product is not installed).
        /// </summary>
        private bool IsDownloadNecessary(DataRow rowUpdate, UpdatesDataBase.UpdateStatusRow rowStatus)
        {
            string key = mProductManager.GenerateKey(rowUpdate["Family"].ToString(), rowUpdate["Line"].ToString(), rowUpdate["Application"].ToString());
            return mProductManager.CheckInstalledProductVersion(key, rowUpdate["Major"].ToString(), rowUpdate["Minor"].ToString(), rowUpdate["Revision"].ToString());
        }

        #endregion

        #region Download handlers

        private void mDownloadManager_DownloadingStatus(string sProductID, string sReleaseID, string sDownloadID, int iPercentComplete, long iBytesTransferred, long iTotalBytes)
        {
            myStatusManager.ReportStatus(new Status(AutoUpdateStatus.DownloadingUpdate, Resources.RES_STATUS_DownloadingUpdate, GetDownloadsUpdateCount(), GetDeployUpdatesCount(), GetLastDeployDate(), iPercentComplete));
        }

        /// <summary>
        /// A package whose MD5 matches FileCheckSum is ready to install. Otherwise it is deleted
        /// and fetched again on the next pass.
        /// </summary>
        private void mDownloadManager_DownloadComplete(string sProductID, string sReleaseID, string sDownloadID)
        {
            lock (mUpdatesList)
            {
                UpdatesDataBase.UpdateStatusRow status = mUpdatesList.UpdateStatus.FindByProductIDReleaseID(sProductID, sReleaseID);
                string packageFile = status["PackageFile"].ToString();

                if (ValidateFileCheckSum(packageFile, sProductID, sReleaseID))
                {
                    status["Status"] = UpdateStatus.DownloadComplete;
                    LogHandler.Event("Ixriren Deployment Center v3.0", Resources.RES_LOG_DOWNLOAD_COMPLETED, string.Format(Resources.RES_LOG_DOWNLOAD_COMPLETED_MESSAGE, packageFile), LogHandler.LogImportance.Low);
                    mWebService.NotifyDownloadFinished(mAutoUpdateConfig.Licenses, sDownloadID);
                }
                else
                {
                    string message = string.Format(Resources.RES_LOG_FILECHECKSUM_FAILED_MESSAGE, packageFile);
                    LogHandler.Event("Ixriren Deployment Center v3.0", Resources.RES_LOG_FILECHECKSUM_FAILED, message, LogHandler.LogImportance.High);
                    File.Delete(packageFile);
                    status["Status"] = UpdateStatus.DownloadTimeOut;
                    status["DownloadError"] = message;
                    DownloadFailed = true;
                    mWebService.NotifyDownloadError(mAutoUpdateConfig.Licenses, sProductID, sReleaseID, sDownloadID, new Exception(message));
                }

                mDownloads.Remove(sProductID + "_" + sReleaseID);
            }
        }

        private void mDownloadManager_PackageNoteDownloadComplete(string sProductID, string sReleaseID, string sDownloadID, bool blnServiceUpdate)
        {
            lock (mUpdatesList)
            {
                UpdatesDataBase.UpdateStatusRow status = mUpdatesList.UpdateStatus.FindByProductIDReleaseID(sProductID, sReleaseID);
                status["PackageNotesDownloaded"] = true;
                LogHandler.Trace("Ixriren Deployment Center v3.0", Resources.RES_LOG_PACKAGENOTE_DOWNLOAD_COMPLETE, string.Format(Resources.RES_LOG_PACKAGENOTE_DOWNLOAD_COMPLETE_MESSAGE, status["NotesFile"]), LogHandler.LogImportance.Low);
                mDownloads.Remove(sProductID + "_" + sReleaseID);
            }
        }

        /// <summary>
        /// A failed download is fetched again on the next pass.
        /// </summary>
        private void mDownloadManager_DownloadingErrorOccurred(string sProductID, string sReleaseID, string sDownloadID, Exception ex)
        {
            lock (mUpdatesList)
            {
                string message = ex != null ? ex.Message : Resources.RES_DownloadErrorExceptionNull;
                UpdatesDataBase.UpdateStatusRow status = mUpdatesList.UpdateStatus.FindByProductIDReleaseID(sProductID, sReleaseID);
                status["Status"] = UpdateStatus.DownloadTimeOut;
                status["DownloadError"] = message;
                LogHandler.Event("Ixriren Deployment Center v3.0", Resources.RES_DOWNLOAD_ERROR, message, LogHandler.LogImportance.High);
                mWebService.NotifyDownloadError(mAutoUpdateConfig.Licenses, sProductID, sReleaseID, sDownloadID, ex ?? new Exception(message));
                mDownloads.Remove(sProductID + "_" + sReleaseID);
            }
        }

        private void mDownloadManager_DownloadAnnouncementComplete(string sProductID, string sReleaseID, string sDownloadID)
        {
            lock (mUpdatesList)
            {
                mUpdatesList.UpdateStatus.FindByProductIDReleaseID(sProductID, sReleaseID)["Status"] = UpdateStatus.DownloadComplete;
                mDownloads.Remove(sProductID + "_" + sReleaseID);
            }
        }

        #endregion

        #region Approval handlers

        /// <summary>
        /// The console wrote approvals (UpdateIN.xml): a pass without the web service downloads and
        /// installs what they allow.
        /// </summary>
        private void mCommunicationManager_NewUpdatesAproved()
        {
            CheckForUpdates(false);
        }

        /// <summary>
        /// The offline installer wrote its approvals (UpdateOFF.xml): the engine turns offline and
        /// installs what is already on disk.
        /// </summary>
        private void mCommunicationManager_NewOfflineUpdatesAproved()
        {
            OfflineMode = true;
            CheckForUpdates(false);
        }

        #endregion

        #region Mail notifications

        private void SendNewDownloadMailNotification()
        {
            string list = string.Empty;
            foreach (DataRow update in mUpdatesList.Updates.Select("ReleaseTypeID <> '" + ReleaseTypeHelper.Announcement + "'"))
                list += Environment.NewLine + "\t" + update["FullName"] + " (" + update["Major"] + "." + update["Minor"] + "." + update["Revision"] + ")";

            if (list.Length > 0)
                SendMail(Resources.RES_MAIL_New_Updates_Ready_To_Install, Resources.RES_New_Updates_Ready_To_Deploy + list);
        }

        private void SendDeployWarningMailNotification(DataRow rowUpdate, string warnings)
        {
            SendMail(Resources.RES_MAIL_WARNING_DEPLOYING, string.Format(Resources.RES_MAIL_WARNING_DEPLOYING_UPDATE, rowUpdate["FullName"], warnings));
        }

        private void SendDeployErrorMailNotification(DataRow rowUpdate, string packageFile)
        {
            SendMail(Resources.RES_MAIL_ERROR_DEPLOYING, string.Format(Resources.RES_MAIL_ERROR_DEPLOYING_UPDATE, rowUpdate["FullName"]) + Environment.NewLine + string.Format(Resources.RES_MAIL_FileLocation, packageFile));
        }

        /// <summary>
        /// Mails the configured recipients when notifications are on, with the SMTP login when
        /// SMTP authentication is on. A failure is logged, not thrown.
        /// </summary>
        private void SendMail(string subject, string body)
        {
            NotificationConfiguration notification = mAutoUpdateConfig.NotificationConfig;
            if (notification == null || !notification.NotificationEnabled)
                return;

            try
            {
                LogHandler.Trace("Ixriren Deployment Center v3.0", "EngineManager", string.Format(Resources.RES_LOG_SendingMailNotification, subject), LogHandler.LogImportance.Low);
                if (notification.SMTPEnabled)
                    Mail.SendMailMessage(notification.To, notification.From, notification.Subject + ": " + subject, body, notification.Server, notification.SMTPLogin, notification.SMTPassword);
                else
                    Mail.SendMailMessage(notification.To, notification.From, notification.Subject + ": " + subject, body, notification.Server);
            }
            catch (Exception ex)
            {
                LogHandler.HandledError("Ixriren Deployment Center v3.0", Resources.RES_SMTPMailSendError, ex);
            }
        }

        #endregion
    }
}
