/*
 * Two phases of update handling share the update list mUpdatesList. RegisterNewUpdatesAvailable
 * checks the queried updates against installed products, ignored releases, superseded versions and
 * dependencies. It drops rows that no longer apply, auto-accepts some releases and collects the
 * rest, with their dependencies, into an authorization set for the communication manager. Deploy
 * runs later: it rebuilds the product manager, deploys announcements, then deploys other releases
 * whose status and user choice allow it, asking the web service first whether each one was
 * cancelled. MarkReleaseHasCancelled spreads a cancellation down the dependency chain and saves
 * the list to XML. Both phases call QueryForAprovedUpdates first and scan the list under a lock on
 * it. mSeverity is read during registration, but within this file it is only assigned in Deploy.
 */
using Microsoft.Win32;
using Drarotro.AutoUpdate.Core;
using Drarotro.AutoUpdate.Core.Communication;
using Drarotro.AutoUpdate.Core.Configuration;
using Drarotro.AutoUpdate.Core.Products;
using Drarotro.AutoUpdate.Engine.Communication;
using Drarotro.AutoUpdate.Engine.Download;
using Drarotro.AutoUpdate.Engine.Entities;
using Drarotro.AutoUpdate.Engine.Properties;
using Drarotro.Hesiod.Core;
using Drarotro.Hesiod.Core.Log;
using Drarotro.Hesiod.Core.Notification;
using Drarotro.Hesiod.Core.Registry;
using Drarotro.Hesiod.Core.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace Drarotro.AutoUpdate.Engine
{
    public partial class EngineManager
    {
        /// <summary>
        /// Builds an UpdateAuthorization from the status rows of non-announcement releases. Along
        /// the way it changes the user choice on status rows, may fill ApprovalReasonText on update
        /// rows and adds application dependencies to mUpdatesList. Rows to drop are gathered first
        /// and removed from mUpdatesList.Updates after the scan, and the authorization set is then
        /// passed to AddUpdateToAprove.
        /// </summary>
        private void RegisterNewUpdatesAvailable()
        {
            // These flags are declared once and reused for every row, so each is reset before use:
            // IsNotified below, IgnoreUpdtInDependencies when a row's installed version matches,
            // and IsIgnored for each sibling.
            bool IsNotified = false;
            bool IsIgnored = false;
            bool IgnoreUpdtInDependencies = false;
            try
            {
                // Refreshes mUpdatesList before it is read; when that leaves no updates there is
                // nothing to register and nothing is sent.
                QueryForAprovedUpdates();

                if (mUpdatesList.Updates.Count == 0)
                {
                    return;
                }
                // Only releases that still need a user decision end up in this set, together with
                // their dependency rows.
                UpdateAuthorization updates = new UpdateAuthorization();
                // Removals wait until the scan ends, so the sibling and dependency lookups below
                // still see every row during the scan.
                List<DataRow> toRemove = new List<DataRow>();
                // Deploy locks the same object, so registration and deployment never scan the list
                // at the same time.
                lock (mUpdatesList)
                {
                    // Each status row is matched to the update rows with the same ProductID and
                    // ReleaseID whose ReleaseTypeID is not Announcement.
                    foreach (DataRow statusRoww in mUpdatesList.UpdateStatus.Select())
                    {
                        foreach (UpdatesDataBase.UpdatesRow updateRoww in mUpdatesList.Updates.Select(string.Format("ProductID = '{0}' AND ReleaseID = '{1}' AND NOT ReleaseTypeID = '{2}' ", statusRoww["ProductID"].ToString(), statusRoww["ReleaseID"].ToString(), ReleaseTypeHelper.Announcement, ReleaseTypeHelper.Requisit)))
                        {
                            // The Family_Line_Application key identifies the installed product in
                            // mProductManager; the dependency and sibling checks below reuse it.
                            string key = mProductManager.GenerateKey(updateRoww["Family"].ToString(), updateRoww["Line"].ToString(), updateRoww["Application"].ToString());
                            // All registration work runs only when CheckInstalledProductVersion
                            // accepts this release's version; otherwise the row is queued for
                            // removal in the else branch.
                            if (mProductManager.CheckInstalledProductVersion(key, updateRoww["Major"].ToString(), updateRoww["Minor"].ToString(), updateRoww["Revision"].ToString()))
                            {
                                IgnoreUpdtInDependencies = false;
                                // An ignored release is dropped only if nothing still needs it.
                                // For each dependency on this product, any release of the
                                // dependent product at or above DepRevision that is not ignored
                                // clears the flag. Example: release R of P is ignored, product Q
                                // depends on P at revision 5, and Q has a non-ignored release at
                                // revision 6; the flag goes false and R stays.
                                if (mUpdatesIgnored.UpdatesIgnored.Select("ReleaseID = '" + updateRoww["ReleaseID"].ToString() + "'").Length > 0)
                                {
                                    IgnoreUpdtInDependencies = true;
                                    DataRow[] depRows = mUpdatesList.UpdateDependencies.Select("DepProductID = '" + updateRoww["ProductID"].ToString() + "'");

                                    foreach (DataRow depRow in depRows)
                                    {
                                        DataRow[] upds = mUpdatesList.Updates.Select("ProductID = '" + depRow["ProductID"].ToString() + "' AND Revision >= '" + depRow["DepRevision"].ToString() + "'");

                                        if (upds.Length > 0)
                                        {
                                            foreach (DataRow upd in upds)
                                            {
                                                string relId = upd["ReleaseID"].ToString();

                                                if (mUpdatesIgnored.UpdatesIgnored.Select("ReleaseID = '" + relId + "'").Length == 0)
                                                {
                                                    if (IgnoreUpdtInDependencies == true)
                                                    {
                                                        IgnoreUpdtInDependencies = false;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }

                                // The contains check stops a row that several status rows reach
                                // from being queued twice.
                                if (IgnoreUpdtInDependencies == true && !toRemove.Contains(updateRoww))
                                {
                                    toRemove.Add(updateRoww);
                                }

                                // Siblings are all updates of the same Family, Line and
                                // Application, so this row is among them.
                                DataRow[] siblingUpdates = mUpdatesList.Updates.Select(string.Format("Family = '{0}' AND Line = '{1}' AND Application = '{2}'", updateRoww["Family"].ToString(), updateRoww["Line"].ToString(), updateRoww["Application"].ToString()));
                                if (siblingUpdates.Length > 0)
                                {
                                    // For Major 3, Minor 12, Revision 7 this gives "3.12.7", the
                                    // form passed to VersionCompare.
                                    string sGivenVersion = updateRoww["Major"].ToString() + "." + updateRoww["Minor"].ToString() + "." + updateRoww["Revision"].ToString();
                                    foreach (UpdatesDataBase.UpdatesRow siblingUpdate in siblingUpdates)
                                    {
                                        string release_version = siblingUpdate["Major"].ToString() + "." + siblingUpdate["Minor"].ToString() + "." + siblingUpdate["Revision"].ToString();
                                        // Only siblings for which VersionCompare(this version,
                                        // sibling version) is positive are handled as older
                                        // releases that may be removed.
                                        if (mProductManager.VersionCompare(sGivenVersion, release_version) > 0)
                                        {
                                            // Fetches the sibling's own row or rows by its product
                                            // and release key.
                                            DataRow[] depSiblingRows = mUpdatesList.Updates.Select(string.Format("ProductID = '{0}' AND ReleaseID = '{1}'", siblingUpdate["ProductID"].ToString(), siblingUpdate["ReleaseID"].ToString()));
                                            IsIgnored = false;
                                            foreach (DataRow depSiblingRow in depSiblingRows)
                                            {
                                                // Looks for a dependency of the sibling's product on
                                                // itself at exactly the sibling's version. With no
                                                // such row, IsIgnored stays false and the sibling is
                                                // dropped. If the installed product meets that
                                                // version, IsIgnored keeps the sibling. If it does
                                                // not, any authorization rows already added for the
                                                // sibling are taken out, and the sibling is dropped
                                                // too.
                                                DataRow[] depRows = mUpdatesList.UpdateDependencies.Select("DepMajor = " + siblingUpdate["Major"].ToString() + " AND DepMinor = " + siblingUpdate["Minor"].ToString() + " AND DepRevision = " + siblingUpdate["Revision"].ToString() + " AND ProductID = '" + siblingUpdate["ProductID"].ToString() + "' AND DepProductID = '" + siblingUpdate["ProductID"].ToString() + "'");
                                                if (depRows.Length > 0)
                                                {
                                                    if (!mProductManager.CheckInstalledProductVersion(key, depRows[0]["DepMajor"].ToString(), depRows[0]["DepMinor"].ToString(), depRows[0]["DepRevision"].ToString()))
                                                    {
                                                        // Rows are removed only when at least one matches;
                                                        // any failure during removal is swallowed, so
                                                        // registration goes on.
                                                        if (updates.Updates.Select(string.Format("ProductID = '{0}' AND ReleaseID = '{1}'", depSiblingRow["ProductID"].ToString(), depSiblingRow["ReleaseID"].ToString())).Length > 0)
                                                        {
                                                            try
                                                            {
                                                                foreach (UpdateAuthorization.UpdatesRow authRow in updates.Updates.Select(string.Format("ProductID = '{0}' AND ReleaseID = '{1}'", depSiblingRow["ProductID"].ToString(), depSiblingRow["ReleaseID"].ToString())))
                                                                {
                                                                    updates.Updates.RemoveUpdatesRow(authRow);
                                                                }
                                                            }
                                                            catch (Exception)
                                                            {

                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        IsIgnored = true;
                                                    }
                                                }
                                            }

                                            // The sibling is queued for removal unless the
                                            // self-dependency check above marked it to be kept.
                                            if ((IsIgnored == false) && (!toRemove.Contains(siblingUpdate)))
                                            {
                                                toRemove.Add(siblingUpdate);
                                            }
                                        }
                                    }
                                }

                                // A match on both ReleaseID and ProductID sets the choice to
                                // Ignore, which also keeps the row out of the next block because
                                // that block needs NotChoosed.
                                if (mUpdatesIgnored.UpdatesIgnored.Select(string.Format("ReleaseID = '{0}' AND ProductID = '{1}'", updateRoww["ReleaseID"].ToString(), updateRoww["ProductID"].ToString())).Length > 0)
                                {
                                    statusRoww["UserChoiceType"] = UserChoiceType.Ignore;
                                }

                                // Only pending releases are considered: NoDownloaded,
                                // DownloadWaiting, DeployWainting or Downloaded, with no user
                                // choice made yet.
                                if (((UpdateStatus)statusRoww["Status"] == UpdateStatus.NoDownloaded || (UpdateStatus)statusRoww["Status"] == UpdateStatus.DownloadWaiting || (UpdateStatus)statusRoww["Status"] == UpdateStatus.DeployWainting || (UpdateStatus)statusRoww["Status"] == UpdateStatus.Downloaded) && ((UserChoiceType)statusRoww["UserChoiceType"] == UserChoiceType.NotChoosed))
                                {
                                    // Notifying is the default, and later checks override earlier
                                    // ones. Example: Full mode, SeverityType 5, mSeverity 4 gives
                                    // false; then ApprovalReasonID 2 turns it back to true; then
                                    // PreApprovedUpdate true ends at false, so the release is
                                    // auto-accepted.
                                    IsNotified = true;
                                    // Severity at or above the threshold, or a required
                                    // installation, means no prompt, but only when the auto-update
                                    // mode is Full.
                                    if (Convert.ToInt32(updateRoww["SeverityType"]) >= mSeverity || bool.Parse(updateRoww["InstallationRequired"].ToString()))
                                    {
                                        if (mAutoUpdateConfig.UpdateConfig.AutoUpdateSetting == AutoUpdateMode.Full)
                                        {
                                            IsNotified = false;
                                        }
                                    }

                                    // A release that will be shown to the user gets a reason text
                                    // if it has none: in Full mode the severity resource followed
                                    // by the threshold (for example "... 4"), otherwise the
                                    // manual-updates text when no approval reason ID is set.
                                    if (IsNotified)
                                    {
                                        if (mAutoUpdateConfig.UpdateConfig.AutoUpdateSetting == AutoUpdateMode.Full)
                                        {
                                            if (updateRoww["ApprovalReasonText"].ToString().Length == 0)
                                            {
                                                updateRoww["ApprovalReasonText"] = Resources.RES_UpdateSeverity + " " + mSeverity.ToString(CultureInfo.InvariantCulture);
                                            }
                                        }
                                        else
                                        {
                                            // int.Parse throws on a non-numeric ID; the outer
                                            // catch rethrows it, which ends the whole
                                            // registration.
                                            if (int.Parse(updateRoww["ApprovalReasonID"].ToString()) <= 0)
                                            {
                                                updateRoww["ApprovalReasonText"] = Resources.RES_ManualUpdates;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // A positive ApprovalReasonID makes even an
                                        // auto-installable release wait for the user, matching the
                                        // check in Deploy that blocks installs with an approval
                                        // reason.
                                        if (Convert.ToInt32(updateRoww["ApprovalReasonID"]) > 0)
                                        {
                                            IsNotified = true;
                                        }
                                    }

                                    // Requisit releases, compared without regard to case, always
                                    // prompt unless one of the checks below clears the flag.
                                    if ((UserChoiceType)statusRoww["UserChoiceType"] == UserChoiceType.NotChoosed && updateRoww["ReleaseTypeID"].ToString().Equals(ReleaseTypeHelper.Requisit, StringComparison.OrdinalIgnoreCase))
                                    {
                                        IsNotified = true;
                                    }

                                    // mark release as preapproved update
                                    bool isPreappoved = false;
                                    // An empty or unparsable PreApprovedUpdate value leaves
                                    // IsNotified unchanged.
                                    if (Boolean.TryParse(updateRoww["PreApprovedUpdate"].ToString(), out isPreappoved))
                                    {
                                        if (isPreappoved)
                                        {
                                            IsNotified = false;
                                        }
                                    }

                                    // Releases of the AWS300 family are always auto-accepted; the
                                    // comparison is exact and case-sensitive.
                                    if (updateRoww["Family"].ToString().Equals("AWS300"))
                                    {
                                        IsNotified = false;
                                    }

                                    if (!IsNotified)
                                    {
                                        // Accept here is what lets Deploy install the release
                                        // without asking; the enum is stored as its integer value.
                                        statusRoww["UserChoiceType"] = Convert.ToInt32(UserChoiceType.Accept);
                                    }
                                    else
                                    {
                                        key = mProductManager.GenerateKey(updateRoww["Family"].ToString(), updateRoww["Line"].ToString(), updateRoww["Application"].ToString());
                                        if (mProductManager.CheckInstalledProductVersion(key, updateRoww["Major"].ToString(), updateRoww["Minor"].ToString(), updateRoww["Revision"].ToString()))
                                        {
                                            // Copies the release into the authorization set with
                                            // choice NotChoosed. An empty FileSize becomes 0. The
                                            // version is zero-padded, so 3, 12, 7 becomes
                                            // "03.0012.0007", and an all-zero version becomes an
                                            // empty string.
                                            updates.Updates.AddUpdatesRow(updateRoww["ProductID"].ToString(),
                                                                          updateRoww["ReleaseID"].ToString(),
                                                                          updateRoww["UpdateType"].ToString(),
                                                                          updateRoww["ReleaseTypeID"].ToString(),
                                                                          updateRoww["Family"].ToString(),
                                                                          updateRoww["Application"].ToString(),
                                                                          updateRoww["Line"].ToString(),
                                                                          updateRoww["Major"].ToString(),
                                                                          updateRoww["Minor"].ToString(),
                                                                          updateRoww["Revision"].ToString(),
                                                                          updateRoww["SetupType"].ToString(),
                                                                          updateRoww["SeverityType"].ToString(),
                                                                          updateRoww["SeverityDesc"].ToString(),
                                                                          string.IsNullOrEmpty(updateRoww["FileSize"].ToString()) ? 0 : Convert.ToDecimal(updateRoww["FileSize"]),
                                                                          (DateTime)updateRoww["ReleaseDate"],
                                                                          updateRoww["ReleaseReason"].ToString(),
                                                                          Convert.ToInt32(UserChoiceType.NotChoosed),
                                                                          statusRoww["NotesFile"].ToString(),
                                                                          Convert.ToInt32(updateRoww["Major"].ToString()) != 0 || Convert.ToInt32(updateRoww["Minor"].ToString()) != 0 || Convert.ToInt32(updateRoww["Revision"].ToString()) != 0 ? string.Format("{0:00}.{1:0000}.{2:0000}", Convert.ToInt32(updateRoww["Major"]), Convert.ToInt32(updateRoww["Minor"]), Convert.ToInt32(updateRoww["Revision"])) : string.Empty,
                                                                          Convert.ToBoolean(updateRoww["InstallationRequired"]),
                                                                          updateRoww["ApprovalReasonID"].ToString(),
                                                                          updateRoww["ApprovalReasonText"].ToString(),
                                                                          statusRoww["NotesURL"].ToString(),
                                                                          updateRoww["FullName"].ToString(),
                                                                          updateRoww["FamilyDescription"].ToString(),
                                                                          updateRoww["LineDescription"].ToString(),
                                                                          (int)updateRoww["InstallOrder"]
                                                                          );

                                            // Copies this release's dependency rows into the
                                            // authorization set. Any existing row for the same
                                            // product, dependency and release is removed first, so
                                            // repeated registration does not duplicate it.
                                            // Versions are padded the same way, so DepMajor 1,
                                            // DepMinor 2, DepRevision 30 gives "01", "0002",
                                            // "0030".
                                            foreach (UpdatesDataBase.UpdateDependenciesRow depRow in mUpdatesList.UpdateDependencies.Select(string.Format("ProductID = '{0}' AND ReleaseID = '{1}'", statusRoww["ProductID"].ToString(), statusRoww["ReleaseID"].ToString())))
                                            {
                                                foreach (UpdateAuthorization.UpdateDependenciesRow depToRemove
                                                    in updates.UpdateDependencies.Select(string.Format("ProductID = '{0}' AND DepProductID = '{1}' And ReleaseID = '{2}'",
                                                     statusRoww["ProductID"].ToString(),
                                                     depRow["DepProductID"].ToString(),
                                                     statusRoww["ReleaseID"].ToString())))
                                                {
                                                    updates.UpdateDependencies.RemoveUpdateDependenciesRow(depToRemove);
                                                }
                                                updates.UpdateDependencies.AddUpdateDependenciesRow(
                                                    updateRoww["ProductID"].ToString(),
                                                    updateRoww["ReleaseID"].ToString(),
                                                    depRow["DepProductID"].ToString(),
                                                    Convert.ToInt32(depRow["DepMajor"]).ToString("00"),
                                                    Convert.ToInt32(depRow["DepMinor"]).ToString("0000"),
                                                    Convert.ToInt32(depRow["DepRevision"]).ToString("0000"),
                                                    depRow["DepReason"].ToString(), "", "0.0.0", "0",
                                                    depRow["DepFullName"].ToString());
                                            }

                                            // Adds application-level dependencies from the
                                            // families list. For each dependent family and
                                            // application, the first update found in the same Line
                                            // stands for it, and it is added only if no dependency
                                            // on that product exists yet.
                                            foreach (Drarotro.Hesiod.DataModel.Communication.Specific.FamiliesList.ApplicationDependenciesRow appDependecyRow in mFamiliesList.ApplicationDependencies.Select(string.Format("Family = '{0}' AND Application = '{1}'", updateRoww["Family"].ToString(), updateRoww["Application"].ToString())))
                                            {
                                                DataRow[] updateDepRows = mUpdatesList.Updates.Select(string.Format("Family = '{0}' AND Application = '{1}' AND Line = '{2}'", appDependecyRow["DependentFamily"].ToString(), appDependecyRow["DependentApplication"].ToString(), updateRoww["Line"].ToString()));
                                                if (updateDepRows.Length > 0 && updates.UpdateDependencies.Select(string.Format("ProductID = '{0}' AND ReleaseID = '{1}' AND DepProductID = '{2}'", updateRoww["ProductID"].ToString(), updateRoww["ReleaseID"].ToString(), updateDepRows[0]["ProductID"].ToString())).Length == 0)
                                                {
                                                    // The dependent product must be known to
                                                    // mProductManager; it goes into the authorization
                                                    // set only when it was not loaded from the registry,
                                                    // and into mUpdatesList if missing there.
                                                    string key1 = mProductManager.GenerateKey((string)appDependecyRow["DependentFamily"], (string)updateRoww["Line"], (string)appDependecyRow["dependentApplication"]);
                                                    if (mProductManager.ContainsKey(key1))
                                                    {
                                                        if (!mProductManager[key1].LoadedFromRegistry)
                                                        {
                                                            updates.UpdateDependencies.AddUpdateDependenciesRow(updateRoww["ProductID"].ToString(), updateRoww["ReleaseID"].ToString(), updateDepRows[0]["ProductID"].ToString(), updateDepRows[0]["Major"].ToString(), updateDepRows[0]["Minor"].ToString(), updateDepRows[0]["Revision"].ToString(), "", "", "0.0.0", "0", updateDepRows[0]["FullName"].ToString());

                                                        }
                                                        if (mUpdatesList.UpdateDependencies.Select(string.Format("ProductID = '{0}' AND ReleaseID = '{1}' AND DepProductID = '{2}'", updateRoww["ProductID"].ToString(), updateRoww["ReleaseID"].ToString(), updateDepRows[0]["ProductID"].ToString())).Length == 0)
                                                        {
                                                            // Unlike the authorization row, this dependency row
                                                            // keeps the dependent family, line and application,
                                                            // and its versions are stored unpadded.
                                                            mUpdatesList.UpdateDependencies.AddUpdateDependenciesRow(updateRoww["ProductID"].ToString(), updateRoww["ReleaseID"].ToString(), updateDepRows[0]["ProductID"].ToString(), updateDepRows[0]["Major"].ToString(), updateDepRows[0]["Minor"].ToString(), updateDepRows[0]["Revision"].ToString(), "", (string)appDependecyRow["DependentFamily"], (string)updateRoww["Line"], (string)appDependecyRow["dependentApplication"], updateDepRows[0]["FullName"].ToString());
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // The installed-version check failed, so the release is dropped
                                // from the list.
                                if (!toRemove.Contains(updateRoww))
                                {
                                    toRemove.Add(updateRoww);
                                }
                            }
                        }
                    }
                }
                // Removal runs after the lock is released; a row that fails to remove is skipped
                // and the rest are still removed.
                foreach (UpdatesDataBase.UpdatesRow rem in toRemove)
                {
                    try
                    {
                        mUpdatesList.Updates.RemoveUpdatesRow(rem);
                    }
                    catch
                    {

                    }
                }
                // The set is sent even when it is empty, for example when every release was
                // auto-accepted.
                mCommunicationManager.AddUpdateToAprove(updates);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Installs releases that are ready. With blnServiceUpdate, only AWS300 or pre-approved
        /// releases are deployed, they are auto-accepted and the completion notice is not shown.
        /// </summary>
        private void Deploy(bool blnServiceUpdate)
        {
            try
            {
                // A new ProductManager reads current installed versions; MarkReleaseHasCancelled
                // uses it as well.
                mProductManager = new ProductManager();

                bool isDeployed = false;
                // Both flags are reset here and read after the loops to choose which notifications
                // to show.
                mDeployErrors = false;
                mRebootRequested = false;

                // Early returns still run the finally block, so the INI value is reset even when
                // nothing is deployed.
                if (this.mUpdatesList.Updates.Count <= 0)
                {
                    return;
                }

                // Pending downloads put deployment off unless the engine is in OfflineMode.
                if (mDownloads.Count > 0 && !OfflineMode)
                {
                    return;
                }

                // Disk capacity is checked and the list re-queried before any release is read.
                this.CheckDiskCapacity();

                this.QueryForAprovedUpdates();

                lock (this.mUpdatesList)
                {
                    LogHandler.Trace("Ixriren Deployment Center v3.0", "EngineManager", Resources.RES_LOG_CheckingForUpdatesToDeploy, LogHandler.LogImportance.Normal);
                    // Announcements are deployed first, in InstallOrder and then Revision order,
                    // without the user-choice checks used for other releases.
                    var releaseRows = mUpdatesList.Updates.Select("ReleaseTypeID = '" + ReleaseTypeHelper.Announcement + "'", "InstallOrder ASC, Revision ASC");

                    //deploy announcements
                    foreach (UpdatesDataBase.UpdatesRow releaseRow in releaseRows)
                    {
                        RefreshAnnouncementStatus(releaseRow["ProductID"].ToString(), releaseRow["ReleaseID"].ToString());
                        UpdatesDataBase.UpdateStatusRow statusRow = mUpdatesList.UpdateStatus.FindByProductIDReleaseID(releaseRow["ProductID"].ToString(), releaseRow["ReleaseID"].ToString());
                        // Only rows whose refreshed status equals 4 are deployed; the second loop
                        // uses the same test.
                        if (Convert.ToInt32(statusRow["Status"]) == 4)
                        {
                            this.DeployRelease(releaseRow, statusRow);
                            isDeployed = true;
                        }
                    }

                    string filter = string.Empty;
                    if (blnServiceUpdate)
                    {
                        // PreApprovedUpdate is a boolean column used directly as a condition in
                        // the filter expression.
                        filter = "ReleaseTypeID <> '" + ReleaseTypeHelper.Announcement + "' AND (Family = 'AWS300' OR PreApprovedUpdate)";
                    }
                    else
                    {
                        filter = "ReleaseTypeID <> '" + ReleaseTypeHelper.Announcement + "'";
                    }

                    //deploy update rows
                    foreach (UpdatesDataBase.UpdatesRow releaseRow in mUpdatesList.Updates.Select(filter, "Family ASC, InstallOrder ASC, Revision ASC"))
                    {
                        // Rows are taken in Family, InstallOrder, Revision order; the loop stops
                        // at the first row found while a deployment, abort or service restart is
                        // flagged.
                        if (mDeploying || mAbortDeployment || mRestartService)
                        {
                            break;
                        }
                        this.RefreshUpdateStatus(releaseRow["ProductID"].ToString(), releaseRow["ReleaseID"].ToString());
                        UpdatesDataBase.UpdateStatusRow statusRow = this.mUpdatesList.UpdateStatus.FindByProductIDReleaseID(releaseRow["ProductID"].ToString(), releaseRow["ReleaseID"].ToString());

                        if (Convert.ToInt32(statusRow["Status"]) == 4)
                        {
                            if (blnServiceUpdate)
                            {
                                // Service updates are forced to Accept, so the NotChoosed branch
                                // is skipped and the row is installed.
                                statusRow["UserChoiceType"] = UserChoiceType.Accept;
                            }
                            bool canInstall = false;
                            if ((UserChoiceType)statusRow["UserChoiceType"] == UserChoiceType.Accept)
                            {
                                canInstall = true;
                            }
                            if ((UserChoiceType)statusRow["UserChoiceType"] == UserChoiceType.Ignore)
                            {
                                canInstall = false;
                            }

                            if ((UserChoiceType)statusRow["UserChoiceType"] == UserChoiceType.NotChoosed)
                            {
                                // The threshold is 5, 4 with AlsoRecommended, and 1 with
                                // IgnoreSeverity, which wins. It is stored in the field that
                                // registration also reads. Example: AlsoRecommended, Full mode and
                                // SeverityType 4 allow installation unless ApprovalReasonID is
                                // positive.
                                mSeverity = 5;
                                if (mAutoUpdateConfig.UpdateConfig.AlsoRecommended)
                                {
                                    mSeverity = 4;
                                }
                                if (mAutoUpdateConfig.UpdateConfig.IgnoreSeverity)
                                {
                                    mSeverity = 1;
                                }
                                if ((Convert.ToInt32(releaseRow["SeverityType"]) >= mSeverity) && (mAutoUpdateConfig.UpdateConfig.AutoUpdateSetting == AutoUpdateMode.Full))
                                {
                                    canInstall = true;
                                }
                                if (canInstall && Convert.ToInt32(releaseRow["ApprovalReasonID"]) > 0)
                                {
                                    canInstall = false;
                                }
                            }
                            if (canInstall)
                            {
                                if (OfflineMode)
                                {
                                    // Offline, only rows whose Offline column is set and true are
                                    // deployed; null or DBNull skips the row.
                                    if (releaseRow["Offline"] != null && releaseRow["Offline"] != DBNull.Value && (bool)releaseRow["Offline"])
                                    {
                                        DeployRelease(releaseRow, statusRow);
                                        isDeployed = true;
                                    }
                                }
                                else
                                {
                                    try
                                    {
                                        // Online, the web service is asked about the release
                                        // first: if it is cancelled, the cancellation is recorded;
                                        // if no row comes back, nothing is deployed; if the call
                                        // throws, the release is deployed anyway.
                                        Drarotro.Hesiod.DataModel.Communication.Specific.UpdateList releases = mWebService.ReleaseCheck(mAutoUpdateConfig.Licenses, releaseRow["ReleaseID"].ToString());
                                        if (releases.Updates.Rows.Count > 0)
                                        {
                                            if (Convert.ToBoolean(releases.Updates.Rows[0]["Cancelled"]))
                                            {
                                                MarkReleaseHasCancelled(releaseRow["ProductID"].ToString(), releaseRow["ReleaseID"].ToString(), releases.Updates.Rows[0]["CancelledReason"].ToString());
                                            }
                                            else
                                            {
                                                DeployRelease(releaseRow, statusRow);
                                                isDeployed = true;
                                            }
                                        }
                                    }
                                    catch
                                    {
                                        DeployRelease(releaseRow, statusRow);
                                        isDeployed = true;
                                    }
                                }
                            }
                        }
                    }
                }
                if (mRebootRequested)
                {
                    // The reboot notice is checked before the completion notice and does not
                    // depend on whether deployment succeeded.
                    TaskbarNotifier.MessageBoxNotify(Resources.RES_NOTIFY_RebootNeededTitle);
                }
                // Installed product data is reloaded after deployment.
                mProductManager.RefreshProducts();
                // The completion message needs at least one deployment, a non-service run and no
                // errors.
                if (isDeployed && !blnServiceUpdate && !mDeployErrors)
                {
                    TaskbarNotifier.InformationNotify(Resources.RES_InstallationComplete);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                // Runs on every exit, including early returns and exceptions. It reads the setup
                // path from the PathSetupN value under the registry key and writes "0" to
                // WorkstationsLockedByService in the Servidor section of that INI file.
                string sRegistryKeyPath = RegistryProxy.PwsRegistryKeyPath;

                IniFileAccessHelper.IniWriteValue((string)Registry.LocalMachine.OpenSubKey(sRegistryKeyPath, false).GetValue("PathSetupN"), "Servidor", "WorkstationsLockedByService", "0");
            }
        }

        /// <summary>
        /// Marks a release as cancelled, then calls itself for every release that depends on a
        /// version range of it. The reason text grows at each level, and the list is saved to XML
        /// at the end of every call.
        /// </summary>
        private void MarkReleaseHasCancelled(string sProductID, string sReleaseID, string sReason)
        {
            foreach (UpdatesDataBase.UpdatesRow releaseRow in this.mUpdatesList.Updates.Select("ProductID = '" + sProductID + "' AND ReleaseID = '" + sReleaseID + "'"))
            {
                string key = mProductManager.GenerateKey(releaseRow["Family"].ToString(), releaseRow["Line"].ToString(), releaseRow["Application"].ToString());
                UpdatesDataBase.UpdateStatusRow statusRow = this.mUpdatesList.UpdateStatus.FindByProductIDReleaseID(sProductID, sReleaseID);

                // Releases whose status is 5, 6 or -5 are not changed, and the cancellation does
                // not spread from them.
                if ((Convert.ToInt32(statusRow["Status"]) != 5) && (Convert.ToInt32(statusRow["Status"]) != 6) && (Convert.ToInt32(statusRow["Status"]) != -5))
                {
                    releaseRow["Cancelled"] = true;
                    releaseRow["CancellationReason"] = sReason;
                    statusRow["Status"] = UpdateStatus.Cancelled;
                    LogHandler.Event("Ixriren Deployment Center v3.0", Resources.RES_ReleaseCancelada, sReason, LogHandler.LogImportance.Normal);

                    // When the product is not installed, both lower bounds stay "0", so every
                    // dependency up to the cancelled version is included.
                    string sMinorRevision = "0";
                    string sRevision = "0";

                    if (mProductManager.ContainsKey(key))
                    {
                        sMinorRevision = ((ApplicationDefinition)mProductManager[key]).Minor.ToString(CultureInfo.InvariantCulture);
                        sRevision = ((ApplicationDefinition)mProductManager[key]).Revision.ToString(CultureInfo.InvariantCulture);
                    }

                    // Finds dependents that need a version of this product that is newer than the
                    // installed one but not newer than the cancelled one. Example: installed 1.2.3
                    // and cancelled 1.4.8 select dependencies with DepMajor 1, DepMinor 3 to 4 and
                    // DepRevision 4 to 8.
                    DataRow[] dependencies = this.mUpdatesList.UpdateDependencies.Select("DepProductID = '" + sProductID + "' AND DepMajor = '" + releaseRow["Major"] + "' AND (DepMinor <= '" + releaseRow["Minor"] + "' AND DepMinor > '" + sMinorRevision + "') AND (DepRevision <= '" + releaseRow["Revision"] + "' AND DepRevision > '" + sRevision + "')");

                    foreach (DataRow dependentRelease in dependencies)
                    {
                        // The dependent's reason is the dependency resource, filled with the key
                        // (underscores shown as spaces) and the cancelled release ID, then a
                        // newline, then the parent's reason, so a chain holds every level's
                        // reason.
                        this.MarkReleaseHasCancelled(dependentRelease["ProductID"].ToString(), dependentRelease["ReleaseID"].ToString(), string.Format(Drarotro.AutoUpdate.Engine.Properties.Resources.RES_Product_Cancelled_By_Dependency + System.Environment.NewLine, key.Replace('_', ' '), sReleaseID) + sReason);
                    }
                }
            }

            // The whole list, with its schema, is written to mUpdateDBFile after every call,
            // including each recursive call and calls that matched no rows.
            this.mUpdatesList.WriteXml(this.mUpdateDBFile, XmlWriteMode.WriteSchema);
        }
    }
}
