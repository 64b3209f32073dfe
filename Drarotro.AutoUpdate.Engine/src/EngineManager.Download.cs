/*
 * Decides which pending updates to fetch, fetches their notes, announcements and packages, and
 * records progress in the shared mUpdatesList data set, which is saved to mUpdateDBFile as XML.
 * DownloadUpdates drives the run: it first pulls approvals and rejections from the communication
 * manager through QueryForAprovedUpdates, then, holding a lock on mUpdatesList, starts
 * announcement downloads and then package downloads through NewAnnouncementDownload and
 * NewDownload, or calls Deploy when nothing is waiting. NewDownload checks free disk space, picks
 * a server by rotating through the release's ordered server rows, reports status and hands the
 * result to the completion or error handlers. mDownloads maps "ProductID_ReleaseID" to the active
 * DownloadManager, and its count limits when new downloads may start.
 */
using System;
using System.IO;
using System.Data;
using System.Diagnostics;
using System.ServiceModel;
using System.Globalization;
using System.Collections.Generic;

using Drarotro.AutoUpdate.Core;
using Drarotro.AutoUpdate.Core.Products;
using Drarotro.AutoUpdate.Core.Communication;
using Drarotro.AutoUpdate.Engine.Entities;
using Drarotro.AutoUpdate.Core.Configuration;
using Drarotro.Hesiod.Core.Log;
using Drarotro.AutoUpdate.Engine.Communication;
using Drarotro.AutoUpdate.Engine.Download;
using System.Runtime.ExceptionServices;
using RES = Drarotro.AutoUpdate.Engine.Properties.Resources;

namespace Drarotro.AutoUpdate.Engine
{
    public partial class EngineManager
    {
        #region Download Life

        /// <summary>
        /// Runs one download round. When serviceUpdate is true, only non-announcement rows of the
        /// fixed service family are considered and each is treated as pre-approved. Every exception
        /// is caught here. A FaultException whose code is CANT_INSTALL_REQUISIT returns choices to
        /// the authorization stage. Any other fault or exception is only logged.
        /// </summary>
        private void DownloadUpdates(bool serviceUpdate)
        {
            // Holds the per-release folder
            // (DownloadPath\Family\Line\Application\Major.Minor.Revision\ReleaseID\) that is used
            // to build NotesFile.
            string sDownloadFolder = String.Empty;
            DataRow oUpdateServer = null;

            try
            {
                // With an empty Updates table nothing is queried, downloaded or saved in this
                // round.
                if (this.mUpdatesList.Updates.Count > 0)
                {
                    LogHandler.Trace("Ixriren Deployment Center v3.0", "EngineManager", RES.RES_LOG_CheckingForUpdatesToDownload, LogHandler.LogImportance.Normal);
                    
                    // Syncs user choices from the server before the lock is taken. That method
                    // locks mUpdatesList itself, so statuses and UserChoiceType are current when
                    // the rows are filtered below.
                    QueryForAprovedUpdates();

                    // Every read and write of the update tables in this round, and each XML save,
                    // happens under this lock.
                    lock (mUpdatesList)
                    {
                        // Only a client that is already updated may fetch announcements and other
                        // families. Otherwise the else branch handles just its own family and
                        // pre-approved rows.
                        if (mClientUpdated == true)
                        {
                            //If client is updated we can download all packages
                            //One critical thing..First we must download the announcements..
                            //..After all announcements downloaded start updates downloads
                            DataRow[] oUpdates = mUpdatesList.Updates.Select(string.Format("ReleaseTypeID = '{0}'", Drarotro.AutoUpdate.Core.MyLookUp.PackageType.Announcement), string.Empty);
                            // Announcements are handled before packages so that they are fetched
                            // first in a round.
                            if (oUpdates.Length > 0)
                            {
                                foreach (DataRow drUpdate in oUpdates)
                                {
                                    /*Test and download all updateStatus ok for the announcements*/
                                    if ((mDownloads.Count == 0))
                                    {
                                        // Refreshes the announcement's status row before it is
                                        // looked up. The download starts only if that row is then
                                        // DownloadWaiting and mDownloads is still empty.
                                        RefreshAnnouncementStatus(drUpdate["ProductID"].ToString(), drUpdate["ReleaseID"].ToString());
                                        UpdatesDataBase.UpdateStatusRow drUpdateStatus = mUpdatesList.UpdateStatus.FindByProductIDReleaseID(drUpdate["ProductID"].ToString(), drUpdate["ReleaseID"].ToString());
                                        if (Convert.ToInt32(drUpdateStatus["Status"]) == Convert.ToInt32(UpdateStatus.DownloadWaiting))
                                        {
                                            // Registers its downloader in mDownloads. If the entry
                                            // is still there, the mDownloads.Count == 0 check
                                            // skips the remaining announcements.
                                            NewAnnouncementDownload(drUpdate, drUpdateStatus);
                                        }
                                    }
                                }
                            }

                            // Package work happens only if some status row waits for authorization
                            // or for download. If none does, the round goes to Deploy instead.
                            if (mUpdatesList.UpdateStatus.Select(string.Format("Status = {0} OR Status = {1}", Convert.ToInt32(UpdateStatus.DownloadAuthorizationWaiting),
                                Convert.ToInt32(UpdateStatus.DownloadWaiting))).Length > 0)
                            {
                                string sFilter = String.Empty;
                                if (serviceUpdate)
                                {
                                    // The service-update filter drops announcements and keeps only
                                    // the fixed service family.
                                    sFilter = "ReleaseTypeID <> '" + Drarotro.AutoUpdate.Core.MyLookUp.PackageType.Announcement.ToString() + "' AND Family = 'AWS300'";
                                }
                                else
                                {
                                    sFilter = "ReleaseTypeID <> '" + Drarotro.AutoUpdate.Core.MyLookUp.PackageType.Announcement.ToString() + "'";
                                }
                                // Sorting by Family, then InstallOrder, then Revision makes
                                // packages start in install order within each family.
                                oUpdates = mUpdatesList.Updates.Select(sFilter, "Family ASC, InstallOrder ASC, REVISION ASC");
                                //Post condition: We have only two cases, 1 -> Has Notes to Download 2 --> Download waiting
                                foreach (DataRow drUpdate in oUpdates)
                                {
                                    // Can be null when no status row exists for this product and
                                    // release. Such rows are skipped further down.
                                    UpdatesDataBase.UpdateStatusRow drUpdateStatus = mUpdatesList.UpdateStatus.FindByProductIDReleaseID(drUpdate["ProductID"].ToString(), drUpdate["ReleaseID"].ToString());
                                    /*Test and download all updateStatus ok for the updates*/
                                    if ((mDownloads.Count > 0))//Verify server policy
                                        break;

                                    // Recomputes the row's status before NotesFile, NotesURL and
                                    // the DownloadWaiting test below use it.
                                    RefreshUpdateStatus(drUpdate["ProductID"].ToString(), drUpdate["ReleaseID"].ToString());

                                    // Example: DownloadPath X, family F, line L, app A, version
                                    // 1.2.3 and release R give X\F\L\A\1.2.3\R\.
                                    sDownloadFolder = this.mAutoUpdateConfig.UpdateConfig.DownloadPath + @"\" +
                                        drUpdate["Family"].ToString() + @"\" +
                                        drUpdate["Line"].ToString() + @"\" +
                                        drUpdate["Application"].ToString() + @"\" +
                                        drUpdate["Major"].ToString() + "." +
                                        drUpdate["Minor"].ToString() + "." +
                                        drUpdate["Revision"].ToString() + @"\" +
                                        drUpdate["ReleaseID"].ToString() + @"\";

                                    // Takes the first server by Order. Its PackageNotes URL is
                                    // used for NotesURL, and that URL's file name under the
                                    // release folder is used for NotesFile.
                                    oUpdateServer = mUpdatesList.UpdateServers.Select("ProductID = '" + drUpdate["ProductID"].ToString() + "' AND ReleaseID = '" + drUpdate["ReleaseID"] + "'", "Order ASC")[0];

                                    // NotesFile and NotesURL are written only when the status row
                                    // exists.
                                    if (drUpdateStatus == null)
                                        continue;
                                    drUpdateStatus["NotesFile"] = sDownloadFolder + Path.GetFileName(oUpdateServer["PackageNotes"].ToString());
                                    drUpdateStatus["NotesURL"] = oUpdateServer["PackageNotes"].ToString();
                                    // Only rows waiting for download go on. Running, finished,
                                    // cancelled or authorization-waiting rows only get their notes
                                    // fields refreshed.
                                    if ((drUpdateStatus != null) && Convert.ToInt32(drUpdateStatus["Status"]) == Convert.ToInt32(UpdateStatus.DownloadWaiting))
                                    {
                                        // Ends up true only when the update is approved for
                                        // download, either by an explicit choice or by the
                                        // configured preferences.
                                        bool bSimilarity = false;

                                        // Notes are fetched first when missing. The notes result
                                        // does not block the package decision below.
                                        if (!Convert.ToBoolean(drUpdateStatus["PackageNotesDownloaded"]))
                                        {
                                            // When the notes download succeeds, the notes
                                            // completion handler is called with the serviceUpdate
                                            // flag.
                                            NewDownload(drUpdate, drUpdateStatus, true, serviceUpdate);
                                        }
                                        /* Para actualizar novas daemon, o user nao tem poder de decisao
                                         * porque sao sempre efectuadas com o EMPENHO REQUERIDO */

                                        if (serviceUpdate == true)//Force to download when service daemon
                                            drUpdateStatus["UserChoiceType"] = UserChoiceType.PreApproved;

                                        // An explicit PreApproved choice approves the package with
                                        // no severity check. UserRejected, set here or by
                                        // QueryForAprovedUpdates, keeps it unapproved.
                                        if ((UserChoiceType)drUpdateStatus["UserChoiceType"] == UserChoiceType.PreApproved)
                                        {
                                            bSimilarity = true;
                                        }
                                        if ((UserChoiceType)drUpdateStatus["UserChoiceType"] == UserChoiceType.UserRejected)
                                        {
                                            bSimilarity = false;
                                        }
                                        /*We understand that if the user don't select a type of authorization, we can use the 
                                         *auhorization type of the defined preferences*/
                                        if ((UserChoiceType)drUpdateStatus["UserChoiceType"] == UserChoiceType.NotSelected)
                                        {
                                            // The later settings win. IgnoreSeverity overrides
                                            // AlsoRecommended, which overrides the ImportantOnly
                                            // default. mSeverity is a shared field, so it keeps
                                            // the value from the last row examined.
                                            mSeverity = AutoUpdateConfiguration.SeveritySetting.ImportantOnly;

                                            if (mAutoUpdateConfig.UpdateConfig.AlsoRecommended)
                                                mSeverity = AutoUpdateConfiguration.SeveritySetting.OptionalAndRecommended;

                                            if (mAutoUpdateConfig.UpdateConfig.IgnoreSeverity)
                                                mSeverity = AutoUpdateConfiguration.SeveritySetting.All;

                                            // The row's SeverityType must reach the threshold.
                                            // Even then it is approved only in PreApproved or
                                            // AutomaticUpdate mode.
                                            if (Convert.ToInt32(drUpdate["SeverityType"]) >= mSeverity)
                                            {
                                                if ((mAutoUpdateConfig.UpdateConfig.AutoUpdateSetting == AutoUpdateMode.PreApproved) ||
                                                    mAutoUpdateConfig.UpdateConfig.AutoUpdateSetting == AutoUpdateMode.AutomaticUpdate)
                                                {
                                                    bSimilarity = true;
                                                }
                                            }
                                            // Any ApprovalReasonID above zero cancels an automatic
                                            // approval, so such updates need an explicit
                                            // PreApproved choice.
                                            if ((bSimilarity == true) && (Convert.ToInt32(drUpdate["ApprovalReasonID"]) > 0))
                                            {
                                                bSimilarity = false;
                                            }
                                        }
                                        // IsDownloadNecessary can still veto an approved package.
                                        if ((bSimilarity == true) && IsDownloadNecessary(drUpdate, drUpdateStatus))
                                        {
                                            // Reports DownloadingUpdate before the call. On
                                            // failure a DownloadFailed status follows, with the
                                            // same message resource.
                                            myStatusManager.ReportStatus(new Status(AutoUpdateStatus.DownloadingUpdate, RES.RES_STATUS_DownloadingUpdate, GetDownloadsUpdateCount(), GetDeployUpdatesCount(), GetLastDeployDate()));
                                            if(!NewDownload(drUpdate, drUpdateStatus, false, serviceUpdate))
                                            {
                                                myStatusManager.ReportStatus(new Status(AutoUpdateStatus.DownloadFailed, RES.RES_STATUS_DownloadingUpdate, GetDownloadsUpdateCount(), GetDeployUpdatesCount(), GetLastDeployDate()));
                                            }
                                            // Saves the data set with schema after each package
                                            // attempt, so server rotation, tries and status
                                            // survive a restart.
                                            mUpdatesList.WriteXml(mUpdateDBFile, XmlWriteMode.WriteSchema);
                                        }
                                    }
                                }//End for each package updates
                                // Saves again after the loop, which also covers rows that only had
                                // NotesFile and NotesURL set.
                                mUpdatesList.WriteXml(mUpdateDBFile, XmlWriteMode.WriteSchema);
                            }
                            else
                            {
                                // Nothing is waiting for authorization or download, so the round
                                // moves on to deployment.
                                this.Deploy(serviceUpdate);
                            }
                        }
                        else//Just Download AWSxxx packages
                        {
                            //Only for AWSxxx packages
                            if (mDownloads.Count == 0)
                            {
                                // Picks rows of the configured family, plus rows whose
                                // PreApprovedUpdate column is true, in install order. No severity
                                // or approval checks run in this branch.
                                DataRow[] oAWSUpdates = mUpdatesList.Updates.Select(string.Format("Family = '{0}' OR PreApprovedUpdate", mAutoUpdateConfig.Family), "Family ASC, InstallOrder ASC");
                                foreach (DataRow drUpdate in oAWSUpdates)
                                {
                                    // The status is refreshed before lookup, as in the main
                                    // branch. Missing status rows are skipped.
                                    RefreshUpdateStatus(drUpdate["ProductID"].ToString(), drUpdate["ReleaseID"].ToString());

                                    /*Test and download all updateStatus ok for the updates*/
                                    UpdatesDataBase.UpdateStatusRow drUpdateStatus = mUpdatesList.UpdateStatus.FindByProductIDReleaseID(drUpdate["ProductID"].ToString(), drUpdate["ReleaseID"].ToString());

                                    sDownloadFolder = this.mAutoUpdateConfig.UpdateConfig.DownloadPath + @"\" +
                                        drUpdate["Family"].ToString() + @"\" +
                                        drUpdate["Line"].ToString() + @"\" +
                                        drUpdate["Application"].ToString() + @"\" +
                                        drUpdate["Major"].ToString() + "." +
                                        drUpdate["Minor"].ToString() + "." +
                                        drUpdate["Revision"].ToString() + @"\" + 
                                        drUpdate["ReleaseID"].ToString() + @"\";

                                    oUpdateServer = mUpdatesList.UpdateServers.Select("ProductID = '" + drUpdate["ProductID"].ToString() + "' AND ReleaseID = '" + drUpdate["ReleaseID"] + "'", "Order ASC")[0];

                                    if (drUpdateStatus == null)
                                        continue;
                                    drUpdateStatus["NotesFile"] = sDownloadFolder + Path.GetFileName(oUpdateServer["PackageNotes"].ToString());
                                    drUpdateStatus["NotesURL"] = oUpdateServer["PackageNotes"].ToString();
                                    // As in the main branch, notes are fetched first and then the
                                    // package if IsDownloadNecessary agrees. The package result is
                                    // not checked here.
                                    if ((drUpdateStatus != null) && Convert.ToInt32(drUpdateStatus["Status"]) == Convert.ToInt32(UpdateStatus.DownloadWaiting))
                                    {
                                        if (!Convert.ToBoolean(drUpdateStatus["PackageNotesDownloaded"]))
                                        {
                                            NewDownload(drUpdate, drUpdateStatus, true, serviceUpdate);
                                        }
                                        if (IsDownloadNecessary(drUpdate, drUpdateStatus))
                                        {
                                            myStatusManager.ReportStatus(new Status(AutoUpdateStatus.DownloadingUpdate, RES.RES_STATUS_DownloadingUpdate, GetDownloadsUpdateCount(), GetDeployUpdatesCount(), GetLastDeployDate()));
                                            NewDownload(drUpdate, drUpdateStatus, false, serviceUpdate);
                                        }
                                        //Not necessary to test if download was sucessful - in fact it can't be sucessfull since server was just updated
                                    }
                                }
                            }
                        }
                        // Saves the data set after either branch while the lock is still held.
                        mUpdatesList.WriteXml(mUpdateDBFile, XmlWriteMode.WriteSchema);
                    }
                }
            }
            catch (System.ServiceModel.FaultException exSVC)
            {
                // This fault code resets every status row the user has not rejected to NotSelected
                // and DownloadAuthorizationWaiting, so those updates wait for authorization again.
                // The reset is not saved to XML in this handler.
                if (exSVC.Code.Name.Equals("CANT_INSTALL_REQUISIT"))
                {
                    foreach (DataRow drUpdate in mUpdatesList.Updates)
                    {
                        UpdatesDataBase.UpdateStatusRow drUpdateStatus = mUpdatesList.UpdateStatus.FindByProductIDReleaseID(drUpdate["ProductID"].ToString(), drUpdate["ReleaseID"].ToString());
                        if ((drUpdateStatus != null) && (UserChoiceType)drUpdateStatus["UserChoiceType"] != UserChoiceType.UserRejected)
                        {
                            drUpdateStatus["UserChoiceType"] = UserChoiceType.NotSelected;
                            drUpdateStatus["Status"] = Convert.ToInt32(UpdateStatus.DownloadAuthorizationWaiting);
                        }
                    }
                } //FaultException caused by critical dependency was required
                else
                {
                    // Other service faults are logged at high importance and the round ends
                    // without retrying.
                    LogHandler.UnhandledError("Ixriren Deployment Center v3.0", RES.RES_LOG_ErrorStartingDownload, exSVC, LogHandler.LogImportance.High);
                }
            }
            catch (Exception exc)
            {
                LogHandler.UnhandledError("Ixriren Deployment Center v3.0", RES.RES_LOG_ErrorStartingDownload, exc, LogHandler.LogImportance.High);
            }
        }

        #endregion

        #region Quick round funcs

        /// <summary>
        /// Method that checks for prior defined state to the update before running update, 
        /// updateStatus only establishes the update rule.
        /// </summary>
        /// <param name="sProductID"></param>
        /// <param name="sReleaseID"></param>
        private void MarkUpdateHasAnnouncement(string sProductID, String sReleaseID)
        {
            // Sets DownloadWaiting unless the update already succeeded or was cancelled by the
            // user, so finished and rejected items are not reopened.
            DataRow drStatus = mUpdatesList.UpdateStatus.FindByProductIDReleaseID(sProductID, sReleaseID);
            if ((Convert.ToInt32(drStatus["Status"]) != Convert.ToInt32(UpdateStatus.Success))
                && ((Convert.ToInt32(drStatus["Status"]) != Convert.ToInt32(UpdateStatus.UserCancelled))))
            {
                drStatus["Status"] = UpdateStatus.DownloadWaiting;
            }
        }

        /// <summary>
        /// Applies the server's authorization answers to the local status rows in two passes. All
        /// rejections come first, then approvals, and each approval also approves the updates it
        /// depends on. Rows that have no local status row are skipped.
        /// </summary>
        private void QueryForAprovedUpdates()
        {
            lock (mUpdatesList)
            {
                LogHandler.Trace("Ixriren Deployment Center v3.0", "EngineManager", RES.RES_LOG_CheckingUserAprovedUpdates, LogHandler.LogImportance.Low);
                
                // A failure here propagates to the caller. In DownloadUpdates that means the catch
                // blocks, so no downloads start in that round.
                UpdateAuthorization data = mCommunicationManager.GetAprovedUpdates();

                foreach (UpdateAuthorization.UpdatesRow row in data.Updates)
                {
                    // A rejection sets both Status and UserChoiceType. The status check in
                    // DownloadUpdates then skips the row, and the FaultException reset leaves it
                    // alone.
                    if (Convert.ToInt32(row["UserChoiceType"]) == Convert.ToInt32(UserChoiceType.UserRejected))
                    {
                        UpdatesDataBase.UpdateStatusRow statusRow = mUpdatesList.UpdateStatus.FindByProductIDReleaseID(row["ProductID"].ToString(), row["ReleaseID"].ToString());
                        if (statusRow != null)
                        {
                            statusRow["Status"] = Convert.ToInt32(UpdateStatus.UserCancelled);
                            statusRow["UserChoiceType"] = Convert.ToInt32(UserChoiceType.UserRejected);
                        }
                    }
                }
                foreach (UpdateAuthorization.UpdatesRow row in data.Updates)
                {
                    // Approvals are applied after every rejection has been handled.
                    if (Convert.ToInt32(row["UserChoiceType"]) == Convert.ToInt32(UserChoiceType.PreApproved))
                    {
                        UpdatesDataBase.UpdateStatusRow statusRow = mUpdatesList.UpdateStatus.FindByProductIDReleaseID(row["ProductID"].ToString(), row["ReleaseID"].ToString());
                        if (statusRow != null)
                        {
                            // update approved, marking as selected
                            statusRow["UserChoiceType"] = Convert.ToInt32(UserChoiceType.PreApproved);
                            //Mark dependencies
                            foreach (DataRow oDependences in mUpdatesList.UpdateDependencies.Select("ProductID = '" + row["ProductID"].ToString() + "' AND ReleaseID = '" + row["ReleaseID"].ToString() + "'"))
                            {
                                // For each dependency row of the approved release, finds updates
                                // of DepProductID with the same Major and with Minor and Revision
                                // at least the required values, in ascending version order.
                                foreach (DataRow oDependenceUpdates in mUpdatesList.Updates.Select("ProductID = '" + oDependences["DepProductID"].ToString() + "' AND Major = '" + oDependences["DepMajor"].ToString() + "' AND Minor >= '" + oDependences["DepMinor"].ToString() + "' AND Revision >= '" + oDependences["DepRevision"].ToString() + "'", "Minor ASC, Revision ASC"))
                                {
                                    string sKey = mProductManager.GenerateKey(
                                        oDependenceUpdates["Family"].ToString(),
                                        oDependenceUpdates["Line"].ToString(),
                                        oDependenceUpdates["Application"].ToString()
                                        );
                                   
                                    // A candidate is marked PreApproved only when
                                    // CheckInstalledProductVersion returns true for its product
                                    // key and the dependency's version.
                                    if (mProductManager.CheckInstalledProductVersion(sKey, oDependences["DepMajor"].ToString(), 
                                        oDependences["DepMinor"].ToString(), oDependences["DepRevision"].ToString()) == true)
                                    {
                                        mUpdatesList.UpdateStatus.FindByProductIDReleaseID(oDependenceUpdates["ProductID"].ToString(), oDependenceUpdates["ReleaseID"].ToString())["UserChoiceType"] = UserChoiceType.PreApproved;
                                    }
                                }

                            }

                        }
                        
                    }
                }
            }
            // Runs after the lock is released and writes the data without schema, while the saves
            // in DownloadUpdates include the schema.
            mUpdatesList.WriteXml(mUpdateDBFile, XmlWriteMode.IgnoreSchema);
        }

        /// <summary>
        /// Returns true when the ignored-updates table has a row keyed by this product and release.
        /// </summary>
        private bool IsIgnoreUpdate(string ProductID, string ReleaseID)
        {
            if(mUpdatesIgnored.UpdatesIgnored.FindByProductIDReleaseID(ProductID, ReleaseID) != null)
		        return true;
            return false;
        }

        private void MarkUpdateHasUserCancelled(string ProductID, string ReleaseID)
        {
            // Writes the literal status code to every status row matching the product and release.
            // With no match, nothing changes.
            foreach (DataRow oUpdate in mUpdatesList.UpdateStatus.Select("ProductID = '" + ProductID + "' AND ReleaseID = '" + ReleaseID + "'"))
            {
                oUpdate["Status"] = -4;
            }
        }

        #endregion

        #region Download

        /// <summary>
        /// Starts and waits for one download and returns true on success. isPackageNotes selects
        /// the release notes instead of the package. A low-disk return and any caught exception
        /// give false. The downloader is registered in mDownloads under "ProductID_ReleaseID"
        /// before it runs. Failed notes and thrown exceptions remove that entry here.
        /// </summary>
        private bool NewDownload(DataRow rowUpdate, UpdatesDataBase.UpdateStatusRow rowUpdateStatus, bool isPackageNotes, bool blnServiceUpdate)
        {
            bool bDownloadComplete = false;
            string sDownloadFolder, sProductName;
            DataRow[] drServers;
            int iNextServer, iCurServer;
            string sLastUsedServer;
            string sFileInDisk ;


            try
            {
                // An empty FileSize skips the space check. Otherwise the free space must be
                // strictly larger than the file, or the method logs an event and returns false
                // without touching status or mDownloads.
                if ((!string.IsNullOrEmpty(rowUpdate["FileSize"].ToString()))
                    && (this.CheckDiskCapacity(Convert.ToInt64(rowUpdate["FileSize"])) == false))
                {
                    LogHandler.Event("Ixriren Deployment Center v3.0", RES.RES_LOG_LowDiskSpace, RES.RES_LOG_Message_ClearDiskSpace, LogHandler.LogImportance.High);
                    return bDownloadComplete;
                }

                LogHandler.Trace("Ixriren Deployment Center v3.0", "EngineManager", RES.RES_LOG_DownloadingUpdate + rowUpdate["Family"].ToString() + " " +
                    rowUpdate["Application"].ToString() + " - " +
                    rowUpdate["Line"].ToString() + " " +
                    rowUpdate["Major"].ToString() + "." +
                    rowUpdate["Minor"].ToString() + "." +
                    rowUpdate["Revision"].ToString() + ". [PackageNotes=" + isPackageNotes.ToString() + "]", LogHandler.LogImportance.Low);

                // This key decides whether the fixed display name is used below.
                string sKey = mProductManager.GenerateKey(
                                        rowUpdate["Family"].ToString(),
                                        rowUpdate["Line"].ToString(),
                                        rowUpdate["Application"].ToString()
                                        );

                // Pads the version for display. Major 1, Minor 2, Revision 3 give " 01.0002.0003".
                // Service packages drop the version text entirely.
                sProductName = " " + Convert.ToInt32(rowUpdate["Major"]).ToString("00") + "." + Convert.ToInt32(rowUpdate["Minor"]).ToString("0000") + "." + Convert.ToInt32(rowUpdate["Revision"]).ToString("0000");
                if (rowUpdate["ReleaseTypeID"].ToString().Equals(MyLookUp.PackageType.Service.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    sProductName = string.Empty;
                }
                if ("AWS300_LE_AUP".Equals(sKey))
                {
                    sProductName = "Ixriren Deployment Center v3.0" + sProductName;
                }
                else
                {
                    string sUIName = rowUpdate["FullName"].ToString();
                    if(sUIName.Length == 0)
                        sUIName = rowUpdate["Application"].ToString();

                    if (sProductName.Length > 0)
                    {
                        // Example: FullName "App" with the version above gives "App
                        // [01.0002.0003]". When FullName is empty, the Application value is used.
                        sProductName = string.Format(CultureInfo.CurrentUICulture, "{0}", sUIName) +
                                    string.Format(CultureInfo.CurrentUICulture, " [{0}]", sProductName.Trim());
                    }
                    else
                    {
                        sProductName = string.Format(CultureInfo.CurrentUICulture, "{0}", sUIName);
                    }
                }
                // Only package downloads report a status and subscribe to progress events. Notes
                // download silently.
                if (isPackageNotes == false)
                {
                    myStatusManager.ReportStatus(new Status(AutoUpdateStatus.DownloadingUpdate, RES.RES_STATUS_Downloading + ": " + sProductName, GetDownloadsUpdateCount(), GetDeployUpdatesCount(), GetLastDeployDate()));
                }

                DownloadManager oDownloader = new DownloadManager(mAutoUpdateConfig.ProxyConfig);
                if (!isPackageNotes)
                {
                    oDownloader.DownloadingStatus += new DownloadManager.DownloadingDelegate(mDownloadManager_DownloadingStatus);
                }

                // Servers are sorted by Order, so a stored server index refers to this sorted
                // list. With no server rows, the method throws and the catch below returns false.
                drServers = this.mUpdatesList.UpdateServers.Select("ProductID = '" + rowUpdate["ProductID"].ToString() + "' AND ReleaseID = '" + rowUpdate["ReleaseID"] + "'", "Order ASC");
                if (drServers.Length == 0)
                {
                    throw new Exception(string.Format(@"Não foram detectados servidores para disponibilizar a atualização {0} - ({1}). Por favor efetue a reposição de configurações | Dados de serviço, e tente novamente.", sProductName, rowUpdate["ReleaseId"].ToString()));
                }

                // NextServerNumber and LastServerID carry the rotation state between attempts. A
                // DBNull LastServerID turns into an empty string, so the first attempt starts at
                // server 0.
                iNextServer = (int)rowUpdateStatus["NextServerNumber"];
                sLastUsedServer = "";
                if (rowUpdateStatus["LastServerID"] != null)
                {
                    sLastUsedServer = rowUpdateStatus["LastServerID"].ToString();
                }
                iCurServer = 0;
                if (sLastUsedServer.Length == 0)
                {
                    iNextServer = 0;
                }
                else
                {
                    // Finds the index of the last used server. If the stored next index equals
                    // that index, it moves one past it. Otherwise the stored index is kept.
                    // Example with servers A, B, C: last A and stored 0 give 1 (B), while last B
                    // and stored 2 keep 2 (C).
                    foreach (DataRow oServer in drServers)
                    {
                        if (oServer["ServerID"].ToString().Equals(sLastUsedServer))
                        {
                            if (iNextServer == iCurServer)
                            {
                                iNextServer = iCurServer + 1;
                                break;
                            }
                            else
                                break;
                        }
                        iCurServer++;
                    }
                }

                // An index past the end, such as 3 with three servers, wraps back to the first
                // server.
                if ((iNextServer + 1) > drServers.Length)
                {
                    iNextServer = 0;
                }

                sDownloadFolder = this.mAutoUpdateConfig.UpdateConfig.DownloadPath + @"\" +
                                        rowUpdate["Family"].ToString() + @"\" + 
                                        rowUpdate["Line"].ToString() + @"\" + 
                                        rowUpdate["Application"].ToString() + @"\" +
                                        rowUpdate["Major"].ToString() + "." +
                                        rowUpdate["Minor"].ToString() + "." +
                                        rowUpdate["Revision"].ToString() + @"\";

                // Counts every attempt, including attempts for notes.
                rowUpdateStatus["DownloadTries"] = Convert.ToInt32(rowUpdateStatus["DownloadTries"]) + 1;

                // Stores the index for the next attempt, wrapping to 0 after the last server.
                // Using C, the last of three servers, stores 0. Using B stores 2.
                if (drServers.Length <= iNextServer + 1)
                {
                    rowUpdateStatus["NextServerNumber"] = 0;
                }
                else
                {
                    rowUpdateStatus["NextServerNumber"] = iNextServer + 1;
                }

                /*Add server to download complete*/
                mDownloads.Add(rowUpdate["ProductID"].ToString() + "_" + rowUpdate["ReleaseID"].ToString(), oDownloader);
                {
                    // The notes path ignores the Download return value and counts success as no
                    // Error on the downloader. LastServerID is not written on this path.
                    if (isPackageNotes)
                    {
                        // Check if Announcement is already in place. If so, remove it and trigger download again (it may be corrupted).
                        string oldAnnouncementFilePath = Path.Combine(sDownloadFolder, rowUpdate["ReleaseID"].ToString(), Path.GetFileName(drServers[iNextServer]["PackageNotes"].ToString()));
                        if (File.Exists(oldAnnouncementFilePath))
                        {
                            File.Delete(oldAnnouncementFilePath);
                        }
                        oDownloader.FileSize = 0;
                        oDownloader.Download(rowUpdate["ProductID"].ToString(), rowUpdate["ReleaseID"].ToString(), sDownloadFolder, Path.GetFileName(drServers[iNextServer]["PackageNotes"].ToString()), drServers[iNextServer]["PackageNotes"].ToString(), true);
                        bDownloadComplete = oDownloader.Error == null;
                        // Replaces the NotesFile that DownloadUpdates built with the path the
                        // downloader actually wrote.
                        rowUpdateStatus["NotesFile"] = oDownloader.File;
                    }
                    else
                    {
                        bool blnFileExists = false;
                        // A package already on disk is kept only if its checksum matches.
                        // Otherwise it is deleted and downloaded again.
                        sFileInDisk = Path.Combine(sDownloadFolder, rowUpdate["ReleaseID"].ToString(), Path.GetFileName(drServers[iNextServer]["PackageURL"].ToString()));
                        if (File.Exists(sFileInDisk))
                        {
                            if (ValidateFileCheckSum(sFileInDisk, rowUpdate["ProductID"].ToString(), rowUpdate["ReleaseID"].ToString()) == false)
                            {
                                File.Delete(sFileInDisk);//clean corrupt file
                            }
                            else
                                blnFileExists = true;
                        }
                            
                        
                        // Records the chosen server so that the next attempt rotates from it.
                        rowUpdateStatus["LastServerID"] = drServers[iNextServer]["ServerID"].ToString();
                        // The download ID returned by the web service goes to the completion and
                        // error handlers. If this call throws, the catch removes the entry from
                        // mDownloads, so no package transfer begins.
                        oDownloader.DownloadID = mWebService.NotifyDownloadStarted( mAutoUpdateConfig.Licenses, 
                                                                                    rowUpdate["ReleaseID"].ToString(), 
                                                                                    drServers[iNextServer]["ServerID"].ToString());
                        // The status changes to DownloadRunning before the transfer, so
                        // DownloadUpdates no longer treats the row as DownloadWaiting.
                        rowUpdateStatus["Status"] = UpdateStatus.DownloadRunning;
                        oDownloader.FileSize = string.IsNullOrEmpty(rowUpdate["FileSize"].ToString()) ? 0 : Convert.ToInt64(rowUpdate["FileSize"]);
                        if (blnFileExists == false)
                        {
                            bDownloadComplete = oDownloader.Download(rowUpdate["ProductID"].ToString(), rowUpdate["ReleaseID"].ToString(), 
                                                        sDownloadFolder, Path.GetFileName(drServers[iNextServer]["PackageURL"].ToString()), drServers[iNextServer]["PackageURL"].ToString());
                        }
                        else
                        {//simulation of download
                            // Used when a valid file already exists, in place of a fresh transfer.
                            bDownloadComplete = oDownloader.Downloadv2(
                                rowUpdate["ProductID"].ToString(), rowUpdate["ReleaseID"].ToString(),
                                sDownloadFolder, Path.GetFileName(drServers[iNextServer]["PackageURL"].ToString()),
                                drServers[iNextServer]["PackageURL"].ToString());
                        }
                        rowUpdateStatus["PackageFile"] = oDownloader.File;
                    }
                    if (bDownloadComplete == true)
                    {
                        // The handler is chosen by the downloader's IsPackageNotes, not by the
                        // parameter. Only the notes handler receives the service-update flag.
                        if (oDownloader.IsPackageNotes == true)
                            mDownloadManager_PackageNoteDownloadComplete(oDownloader.ProductID, oDownloader.ReleaseID, oDownloader.DownloadID, blnServiceUpdate);
                        else
                            mDownloadManager_DownloadComplete(oDownloader.ProductID, oDownloader.ReleaseID, oDownloader.DownloadID);
                    }
                    else
                    {
                        // A failed package goes to the error handler. A failed notes download just
                        // removes its mDownloads entry, so the count checks in DownloadUpdates can
                        // start the next download.
                        if (isPackageNotes == false)
                        {
                            mDownloadManager_DownloadingErrorOccurred(oDownloader.ProductID, oDownloader.ReleaseID, oDownloader.DownloadID, oDownloader.Error);
                        } else if (mDownloads.ContainsKey(rowUpdate["ProductID"].ToString() + "_" + rowUpdate["ReleaseID"].ToString()) == true)
                        {
                            mDownloads.Remove(rowUpdate["ProductID"].ToString() + "_" + rowUpdate["ReleaseID"].ToString());
                        }

                    }                }
                if (!bDownloadComplete && !isPackageNotes)
                {
                    // Only package failures set DownloadFailed. Notes failures leave it unchanged.
                    this.DownloadFailed = true;
                }
            }
            catch (Exception ex)
            {
                // An exact type match is required here, so subclasses of EndpointNotFoundException
                // do not set DownloadFailed. An unreachable endpoint sets it for notes and
                // packages alike.
                if (ex.GetType().Equals(typeof(EndpointNotFoundException)))
                {
                    this.DownloadFailed = true;
                }

                // Logged as a warning trace with message and stack trace. Whatever status fields
                // were already changed are left as they are.
                LogHandler.Trace("Ixriren Deployment Center v3.0", "EngineManager", RES.RES_ErrorStartingDownload + ex.Message + " | " + ex.StackTrace, 0, 0, TraceEventType.Warning);
                
                /*Verify is have the download working*/
                if (mDownloads.ContainsKey(rowUpdate["ProductID"].ToString() + "_" + rowUpdate["ReleaseID"].ToString()) == true)
                {
                    mDownloads.Remove(rowUpdate["ProductID"].ToString() + "_" + rowUpdate["ReleaseID"].ToString());
                }
            }
            return bDownloadComplete;
        }

        /// <summary>
        /// Downloads an announcement using the URL in the update's AnnouncementText column. The
        /// file goes to the application folder, with no version or release subfolder. Progress
        /// events are always subscribed. Any exception is swallowed without logging and only
        /// removes the mDownloads entry.
        /// </summary>
        private void NewAnnouncementDownload(DataRow rowUpdates, UpdatesDataBase.UpdateStatusRow rowUpdateStatus)
        {
            try
            {
                LogHandler.Trace("Ixriren Deployment Center v3.0", "EngineManager", RES.RES_LOG_DownloadingUpdate + rowUpdates["Family"].ToString() + " " +
                    rowUpdates["Application"].ToString() + " - " +
                    rowUpdates["Line"].ToString() + " " +
                    rowUpdates["Major"].ToString() + "." +
                    rowUpdates["Minor"].ToString() +
                    (string.IsNullOrEmpty(rowUpdates["Revision"].ToString()) ? string.Empty : "."+rowUpdates["Revision"].ToString()) + 
                    "[Announcement]", LogHandler.LogImportance.Low);

                string sKey = mProductManager.GenerateKey(
                                        rowUpdates["Family"].ToString(),
                                        rowUpdates["Line"].ToString(),
                                        rowUpdates["Application"].ToString()
                                        );
                string sProductName;
                /* Temporariamente hardcoded porque temos o bug de ter 
                 * os nomes das aplicacoes iguais para o Deployment Center */
                if ("AWS300_LE_AUP".Equals(sKey))
                {
                    sProductName = "Ixriren Deployment Center v3.0";
                }
                else
                {
                    sProductName = rowUpdates["FullName"].ToString();
                    if (sProductName.Length == 0)
                        sProductName = rowUpdates["Application"].ToString();
                }
                // Appends the unpadded version in parentheses, so 1, 2 and 3 give "Name (1.2.3)".
                sProductName = sProductName +
                    " (" + 
                    rowUpdates["Major"].ToString() + "." +
                    rowUpdates["Minor"].ToString() + "." +
                    rowUpdates["Revision"].ToString() +
                    ")";

                myStatusManager.ReportStatus(
                        new Status(AutoUpdateStatus.DownloadingUpdate,
                        RES.RES_STATUS_Downloading + ": " + sProductName, GetDownloadsUpdateCount(), GetDeployUpdatesCount(), GetLastDeployDate()));

                DownloadManager oDownloader = new DownloadManager(mAutoUpdateConfig.ProxyConfig);
                oDownloader.DownloadingStatus += new DownloadManager.DownloadingDelegate(mDownloadManager_DownloadingStatus);

                DataRow[] drServers = this.mUpdatesList.UpdateServers.Select("ProductID = '" + rowUpdates["ProductID"].ToString() + "' AND ReleaseID = '" + rowUpdates["ReleaseID"] + "'");
                int iNextServer = (int)rowUpdateStatus["NextServerNumber"];

                string sDownloadFolder = this.mAutoUpdateConfig.UpdateConfig.DownloadPath + @"\" +
                    rowUpdates["Family"].ToString() + @"\" +
                    rowUpdates["Line"].ToString() + @"\" +
                    rowUpdates["Application"].ToString() + @"\";

                // Counts the attempt and marks the status row DownloadRunning, as NewDownload
                // does, but with no server rotation or disk check.
                rowUpdateStatus["DownloadTries"] = Convert.ToInt32(rowUpdateStatus["DownloadTries"]) + 1;
                mDownloads.Add(rowUpdates["ProductID"].ToString() + "_" + rowUpdates["ReleaseID"].ToString(), oDownloader);
                rowUpdateStatus["Status"] = UpdateStatus.DownloadRunning;

                bool bDownloadComplete = false;
                bDownloadComplete = oDownloader.Download(rowUpdates["ProductID"].ToString(), rowUpdates["ReleaseID"].ToString(), sDownloadFolder, Path.GetFileName(rowUpdates["AnnouncementText"].ToString()), rowUpdates["AnnouncementText"].ToString());
                rowUpdateStatus["PackageFile"] = oDownloader.File;

                // Success goes to the announcement completion handler. Failure goes to the shared
                // error handler with the downloader's Error.
                if (bDownloadComplete)
                {
                    mDownloadManager_DownloadAnnouncementComplete(oDownloader.ProductID, oDownloader.ReleaseID, oDownloader.DownloadID);
                }
                else
                {
                    mDownloadManager_DownloadingErrorOccurred(oDownloader.ProductID, oDownloader.ReleaseID, oDownloader.DownloadID, oDownloader.Error);
                }


            }
            catch (Exception)
            {
                /*Verify is have the download working*/
                if (mDownloads.ContainsKey(rowUpdates["ProductID"].ToString() + "_" + rowUpdates["ReleaseID"].ToString()) == true)
                {
                    mDownloads.Remove(rowUpdates["ProductID"].ToString() + "_" + rowUpdates["ReleaseID"].ToString());
                }
            }
        }

        /// <summary>
        /// Returns true only when the drive holding DownloadPath has strictly more free bytes than
        /// FileSize. Equal space counts as not enough.
        /// </summary>
        private bool CheckDiskCapacity(Int64 FileSize)
        {
            DriveInfo DiskIW = new DriveInfo(Path.GetPathRoot(mAutoUpdateConfig.UpdateConfig.DownloadPath));

            if (DiskIW.AvailableFreeSpace > FileSize)
            {
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Checks the download drive against the overall minimum from CalculateMinimunDiskSpace and
        /// logs a disk-full event when there is not enough space.
        /// </summary>
        private bool CheckDiskCapacity()
        {
            DriveInfo DiskIW = new DriveInfo(Path.GetPathRoot(mAutoUpdateConfig.UpdateConfig.DownloadPath));
            long FreeSpace = CalculateMinimunDiskSpace(mAutoUpdateConfig.UpdateConfig.Applications);

            if (DiskIW.AvailableFreeSpace > FreeSpace)
            {
                return true;
            }
            else
            {
                LogHandler.Event("Ixriren Deployment Center v3.0", RES.RES_LOG_TITLE_Disk_Full, RES.RES_LOG_MESSAGE_Low_Disk_Space, LogHandler.LogImportance.High);
                return false;
            }
        }

        /// <summary>
        /// Requires 300 MiB plus 150 MiB for each enabled product across all applications. Two
        /// enabled products give 600 MiB, which is 629,145,600 bytes. The L suffixes keep the
        /// arithmetic in long.
        /// </summary>
        private long CalculateMinimunDiskSpace(ApplicationsList applicationsList)
        {
            int enabledApps = 0;

            foreach (ApplicationSetting application in applicationsList)
            {
                foreach (ProductSetting product in application.Products)
                {
                    if (product.Enabled)
                        enabledApps++;
                }
            }

            return ((300L * 1024 * 1024) + (150L * 1024 * 1024 * enabledApps));
        }
        #endregion
	}
}
