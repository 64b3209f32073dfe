/*
 * Keeps the engine's persisted update records consistent and reports on them. LoadState clears and
 * reloads the pending-updates, ignored and history datasets from their XML files, then calls
 * ResetUpdateStatus, which moves rows left in Downloading or Deploying back to a state the worker
 * threads will pick up and writes the database back. ReportWithUpdatesStatus counts the pending
 * updates from those rows and sends one Status to the status manager. CleanUpdateList removes
 * finished, ignored, cancelled and failed rows and copies them to history or the ignored set, then
 * saves everything through SaveState. Row edits to mUpdatesList are made under a lock on that
 * object, and history and ignored additions under locks on their own datasets. Smaller helpers
 * cover impersonation, checking downloaded list text, probing a URL and testing whether a file is
 * locked.
 */
using Drarotro.AutoUpdate.Core.Communication;
using Drarotro.AutoUpdate.Core.Configuration;
using Drarotro.AutoUpdate.Core.Products;
using Drarotro.AutoUpdate.Engine.Communication;
using Drarotro.AutoUpdate.Engine.Deployment;
using Drarotro.Hesiod.Core.Log;
using Drarotro.Hesiod.DataModel.Communication.Specific;
using Drarotro.Hesiod.DataModel.Communication;
using Drarotro.Hesiod.Core.Impersonation;
using Drarotro.Hesiod.Core.Notification;
using Drarotro.Hesiod.Core.Cryptography;
using Drarotro.AutoUpdate.Engine.Properties;
using System.Data;
using System.IO;
using System.Net;
using System;
using System.Linq;
using Drarotro.AutoUpdate.Engine.Entities;

namespace Drarotro.AutoUpdate.Engine
{
    public partial class EngineManager
    {
        #region Threading Code

        /// <summary>
        /// Reconciles rows that a previous run left mid-download or mid-deploy, then saves the
        /// updates database. Any exception is logged and swallowed, so a caller such as LoadState
        /// carries on.
        /// </summary>
        public void ResetUpdateStatus()
        {
            try
            {
                lock (mUpdatesList)
                {
                    // Cleared first so that the flag ends up true only if a deploy row reaches the
                    // deployed branch during this pass.
                    UpdatesInterrupted = false;
                    LogHandler.Trace("Ixriren Deployment Center v3.0", "EngineManager", Resources.RES_LOG_ResetingUpdatesDB, LogHandler.LogImportance.Irrelevant);

                    // Every row caught in Downloading goes back to DownloadWaiting, so the
                    // download thread starts it again.
                    foreach (DataRow row in mUpdatesList.UpdateStatus.Select("Status = '" + (int)UpdateStatus.Downloading + "'"))
                    {
                        // The Updates rows matching this status row by ProductID and ReleaseID are
                        // read only to build the retry log line.
                        foreach (DataRow row2 in mUpdatesList.Updates.Select(String.Format("ProductID = '{0}' AND ReleaseID = '{1}'", row["ProductID"], row["ReleaseID"])))
                            LogHandler.Trace("Ixriren Deployment Center v3.0", "EngineManager", Resources.RES_DownlloadTryAgain + String.Format("{0}-{1}-{2} {3}.{4}.{5} [{6};{7};{8}]", row2["Family"].ToString(), row2["Application"].ToString(), row2["Line"].ToString(), row2["Major"].ToString(), row2["Minor"].ToString(), row2["Revision"].ToString(), row2["ProductID"].ToString(), row2["ReleaseID"].ToString(), row2["ReleaseTypeID"].ToString()), LogHandler.LogImportance.Irrelevant);

                        row["Status"] = UpdateStatus.DownloadWaiting;
                    }

                    foreach (DataRow row in mUpdatesList.UpdateStatus.Select("Status = '" + (int)UpdateStatus.Deploying + "'"))
                    {
                        foreach (DataRow row2 in mUpdatesList.Updates.Select(String.Format("ProductID = '{0}' AND ReleaseID = '{1}'", row["ProductID"], row["ReleaseID"])))
                        {
                            // Only releases other than Setup are checked against the installed
                            // product version here. Setup releases are always returned to
                            // DeployWainting in the else branch.
                            if (ReleaseTypeHelper.GetReleaseType(row2["ReleaseTypeID"].ToString()) != ReleaseType.Setup)
                            {
                                // The key is built from Family, Line and Application, in that
                                // order. The same key is used for the version check, the module
                                // lookup and the literal comparisons below.
                                String product = mProductManager.GenerateKey(row2["Family"].ToString(), row2["Line"].ToString(), row2["Application"].ToString());
                                // When CheckInstalledProductVersion returns false, the row is
                                // treated as deployed and the post-deploy steps run. When it
                                // returns true, the release goes back to waiting and the server is
                                // told of an error.
                                if (!mProductManager.CheckInstalledProductVersion(product, row2["Major"].ToString(), row2["Minor"].ToString(), row2["Revision"].ToString()))
                                {
                                    row["Status"] = UpdateStatus.Deployed;
                                    LogHandler.Trace("Ixriren Deployment Center v3.0", "EngineManager", Resources.RES_InstallSuccessServiceStopped + String.Format("{0}-{1}-{2} {3}.{4}.{5} [{6};{7};{8}]", row2["Family"].ToString(), row2["Application"].ToString(), row2["Line"].ToString(), row2["Major"].ToString(), row2["Minor"].ToString(), row2["Revision"].ToString(), row2["ProductID"].ToString(), row2["ReleaseID"].ToString(), row2["ReleaseTypeID"].ToString()), LogHandler.LogImportance.Irrelevant);
                                    // vModule is null when the product manager holds no definition
                                    // for this key.
                                    ApplicationDefinition vModule = mProductManager.ContainsKey(product) ? mProductManager[product] : null;
                                    // Built with empty strings and a null in several arguments,
                                    // and used here only to run ValidateDeploy and then read
                                    // NeedToReboot.
                                    DeployManager mDeployManager = new DeployManager(String.Empty, ReleaseTypeHelper.GetReleaseType(row2["ReleaseTypeID"].ToString()), SetupTypeHelper.GetSetupType(row2["SetupType"].ToString()), mAutoUpdateConfig.Path, row["PackageFile"].ToString(), row["NotesFile"].ToString(), row2["FileCheckSum"].ToString(), vModule, String.Empty, String.Empty, null, myStatusManager);
                                    //técnica para ao voltar a execuar tenho o nome do produto que interrompeu o update
                                    UpdatesInterrupted = true;
                                    // Together with UpdatesInterrupted, this records which
                                    // application was being deployed when the run stopped.
                                    UpdatesInterruptModule = row2["Application"].ToString();
                                    mDeployManager.ValidateDeploy();

                                    // Display name for the notifications. Example: Family "A",
                                    // Application "B", Line "C" and version 1.2.3 give "A-B-C
                                    // (1.2.3)". The one literal product key uses a fixed name in
                                    // place of the family part.
                                    string updateInstalledName = "";
                                    if (product.Equals("AWS300_LE_AUP"))
                                        updateInstalledName = "Ixriren Deployment Center v3.0";
                                    else
                                        updateInstalledName = row2["Family"].ToString() + "-" + row2["Application"].ToString() + "-" + row2["Line"].ToString();
                                    updateInstalledName = updateInstalledName + " (" + row2["Major"].ToString() + "." + row2["Minor"].ToString() + "." + row2["Revision"].ToString() + ")";

                                    // Caso aja uma necessidade de fazer reboot ao instalar o nosso componente
                                    if (mDeployManager.NeedToReboot)
                                        NotifyNeedToReboot(updateInstalledName, row2);
                                    else
                                    {
                                        // verifica se o DCAU vai fazer update
                                        if (mClientUpdating && product.Equals("AWS300_LE_AUP"))
                                            mClientUpdating = false;
                                        // Logged only when no reboot is needed. The reboot case is
                                        // reported through NotifyNeedToReboot instead.
                                        LogHandler.Event("Ixriren Deployment Center v3.0", Resources.RES_NEW_UPDATE_INSTALLED, String.Format(Resources.RES_INSTALLED_UPDATE, updateInstalledName), LogHandler.LogImportance.High);
                                    }
                                    // The server is told the installation finished, with the row's
                                    // InstallId, in both the reboot and the no-reboot case.
                                    mWebService.NotifyInstallationFinished(mAutoUpdateConfig.Licenses, row["InstallId"].ToString());
                                    // The history dataset is locked while the row is added, and
                                    // the history file is then rewritten with its schema.
                                    lock (mUpdatesHistory)
                                        AddDeployedUpdate(row2);
                                    mUpdatesHistory.WriteXml(mUpdateHistoryFile, XmlWriteMode.WriteSchema);
                                }
                                else
                                {
                                    // The release returns to the deploy queue. The stored
                                    // DeployError text is wrapped in a new Exception so it can be
                                    // sent to the server.
                                    row["Status"] = UpdateStatus.DeployWainting;
                                    LogHandler.Trace("Ixriren Deployment Center v3.0", "EngineManager", Resources.RES_InstallTryAgain + String.Format("{0}-{1}-{2} {3}.{4}.{5} [{6};{7};{8}]", row2["Family"].ToString(), row2["Application"].ToString(), row2["Line"].ToString(), row2["Major"].ToString(), row2["Minor"].ToString(), row2["Revision"].ToString(), row2["ProductID"].ToString(), row2["ReleaseID"].ToString(), row2["ReleaseTypeID"].ToString()), LogHandler.LogImportance.High);
                                    mWebService.NotifyInstallationError(mAutoUpdateConfig.Licenses, row["InstallId"].ToString(), new Exception(row["DeployError"].ToString()));
                                }
                            }
                            else
                            {
                                // Deixa para a thread de deploy tentar outra vez
                                row["Status"] = UpdateStatus.DeployWainting;
                                LogHandler.Trace("Ixriren Deployment Center v3.0", "EngineManager", Resources.RES_InstallTryAgain + String.Format("{0}-{1}-{2} {3}.{4}.{5} [{6};{7};{8}]", row2["Family"].ToString(), row2["Application"].ToString(), row2["Line"].ToString(), row2["Major"].ToString(), row2["Minor"].ToString(), row2["Revision"].ToString(), row2["ProductID"].ToString(), row2["ReleaseID"].ToString(), row2["ReleaseTypeID"].ToString()), LogHandler.LogImportance.High);
                            }
                        }
                    }

                    // Second pass, run only when a deployed row was found above. It widens the
                    // user choice to Any on rows that are not waiting to deploy or already
                    // downloaded, unless the choice is Radio.
                    if (UpdatesInterrupted)
                    {
                        foreach (DataRow row in mUpdatesList.Updates)
                        {
                            // FindByProductIDReleaseID returns null when an Updates row has no
                            // status row. Those rows are skipped.
                            UpdatesDataBase.UpdateStatusRow updatesRow = mUpdatesList.UpdateStatus.FindByProductIDReleaseID(row["ProductID"].ToString(), row["ReleaseID"].ToString());

                            if (updatesRow != null)
                            {
                                if ((UpdateStatus)updatesRow["Status"] != UpdateStatus.DeployWainting && (UpdateStatus)updatesRow["Status"] != UpdateStatus.Downloaded)
                                {
                                    // Verificar se o cliente e a equipa de suporte nçao obrigou a sua instalação
                                    if ((UserChoiceType)updatesRow["UserChoiceType"] != UserChoiceType.Radio)
                                        updatesRow["UserChoiceType"] = UserChoiceType.Any;
                                }
                            }
                        }
                    }

                    // Written with IgnoreSchema, while SaveState writes this file with its schema.
                    // LoadState reads it with IgnoreSchema either way.
                    mUpdatesList.WriteXml(mUpdateDBFile, XmlWriteMode.IgnoreSchema);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged at high importance and not rethrown.
                LogHandler.HandledError("Ixriren Deployment Center v3.0", "EngineManager", ex, LogHandler.LogImportance.High);
            }
        }

        #endregion

        #region Auxiliary Code

        /// <summary>
        /// Ends stored-user impersonation only when an AuthenticationConfig exists and is enabled.
        /// Otherwise it does nothing and logs nothing.
        /// </summary>
        private void EndImpersonation()
        {
            bool impersonationEnabled=false;
            if (mAutoUpdateConfig.AuthenticationConfig!=null)
                impersonationEnabled=mAutoUpdateConfig.AuthenticationConfig.Enabled;


            // Impersonation
            if (impersonationEnabled)
            {
                Impersonation.EndImpersonateStoredUser();
                LogHandler.Trace("Ixriren Deployment Center v3.0", "ImpersonationTrace", $"Impersonation Disabled");
            }
        }

        /// <summary>
        /// Uses the same enabled check as EndImpersonation. When enabled, it ends any stored-user
        /// impersonation and then begins the batch variant, so each call restarts impersonation.
        /// When disabled, it only logs.
        /// </summary>
        private void EnsureImpersionation()
        {
            bool impersonationEnabled=false;
            if (mAutoUpdateConfig.AuthenticationConfig!=null)
                impersonationEnabled=mAutoUpdateConfig.AuthenticationConfig.Enabled;


            // Impersonation
            if (impersonationEnabled)
            {
                Impersonation.EndImpersonateStoredUser();
                Impersonation.BeginImpersonateStoredUserBatch();
                LogHandler.Trace("Ixriren Deployment Center v3.0", "ImpersonationTrace", "Impersonation Started");
            }
            else
            {
                LogHandler.Trace("Ixriren Deployment Center v3.0", "ImpersonationTrace", "Impersonation not required");
            }

        }


        /// <summary>
        /// Ensures the integrity of a list downloaded from a source
        /// </summary>
        private string ValidateFileStructure(string fileContent)
        {
            try
            {
                // Splitting on "\r" and "\n" separately turns a "\r\n" break into an empty entry.
                // Example: "a\tb\r\nc\td" gives ["a\tb", "", "c\td"]. The empty entry is skipped
                // by the length check below.
                string[] rows = fileContent.Split(new string[] { "\r", "\n" }, StringSplitOptions.None);

                // Text with no line break at all, even a single tab-separated line, gives one
                // entry and is rejected with null.
                if (rows.Length <= 1)
                    return null;

                foreach (string row in rows)
                    if (row.Length > 0)
                    {
                        string[] cells = row.Split('\t');

                        // Every non-empty line must contain at least one tab. One line without a
                        // tab rejects the whole content.
                        if (cells.Length <= 1)
                            return null;
                    }

                // On success the input is returned unchanged, so callers can test for null and use
                // the result directly.
                return fileContent;
            }
            catch (Exception ex)
            {
                // Any exception, including the one raised by a null input, is turned into a null
                // result.
                return null;
            }
        }

        /// <summary>
        /// Returns true without any request when checkWebService is false. Otherwise it sends a GET
        /// and returns true only if a response comes back without a WebException.
        /// </summary>
        private bool WebSiteIsAvailable(string Url, bool checkWebService)
        {
            if (!checkWebService)
                return true;
            String Error = String.Empty;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Url);
            request.Credentials = CredentialCache.DefaultCredentials;
            request.Method = "GET";

            // The proxy is set on the process-wide WebRequest.DefaultWebProxy, so it also applies
            // to other requests made later in the process. Convert.ToInt32 throws if the
            // configured port is not numeric.
            if (mAutoUpdateConfig.ProxyConfig.Enabled)
            {
                WebProxy myProxy = new WebProxy(mAutoUpdateConfig.ProxyConfig.Server, Convert.ToInt32(mAutoUpdateConfig.ProxyConfig.Port));

                // With proxy authentication on, the stored password is decrypted and used with the
                // configured login and domain. Otherwise the proxy uses the default credentials.
                if (mAutoUpdateConfig.ProxyConfig.Authentification)
                    myProxy.Credentials = new NetworkCredential(mAutoUpdateConfig.ProxyConfig.Login, CryptographyService.Decrypt(mAutoUpdateConfig.ProxyConfig.Password), mAutoUpdateConfig.ProxyConfig.Domain);
                else
                    myProxy.UseDefaultCredentials = true;

                WebRequest.DefaultWebProxy = myProxy;
            }
            else
                WebRequest.DefaultWebProxy = new WebProxy();

            // This is a process-wide ServicePointManager setting, not one for this request only.
            ServicePointManager.Expect100Continue = false;
            try
            {
                // The response body is never read. Getting a response is the whole check, and
                // disposing it releases the connection.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                }
            }
            catch (WebException e)
            {
                // GetResponse also raises WebException for HTTP error status codes, so those make
                // the site count as unavailable. Exceptions of other types are not caught here.
                Error=Error + ((Error.Length > 0) ? "\n" : "") + e.Message;
            }
            return Error.Length == 0;
        }

        /// <summary>
        /// Tries to open the file for read and write with no sharing. Success means the file is not
        /// locked, and the stream is closed in finally.
        /// </summary>
        private bool IsFileLocked(System.IO.FileInfo file)
        {
            System.IO.FileStream stream = null;

            try
            {
                stream = file.Open(System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None);
            }
            catch (System.IO.IOException ex)
            {
                // FileNotFoundException derives from IOException, so a missing file also returns
                // true. Exceptions that do not derive from IOException propagate to the caller.
                return true; //the file is unavailable because it is:still being written to or being processed by another thread or does not exist (has already been processed)
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }

            return false; //file is not locked
        }

        /// <summary>
        /// The datasets are cleared before reading, so a file that does not exist leaves its
        /// dataset empty rather than keeping stale rows.
        /// </summary>
        private void LoadState()
        {
            if (mUpdatesList != null)
                mUpdatesList.Clear();
            if (mUpdatesIgnored != null)
                mUpdatesIgnored.Clear();
            if (mUpdatesHistory != null)
                mUpdatesHistory.Clear();

            if (File.Exists(mUpdateDBFile))
            {
                LogHandler.Trace("Ixriren Deployment Center v3.0", "EngineManager", Resources.RES_InitUpdatesDB, LogHandler.LogImportance.Irrelevant);
                // IgnoreSchema reads the rows into the existing typed tables and ignores any
                // schema stored in the file.
                mUpdatesList.ReadXml(mUpdateDBFile, XmlReadMode.IgnoreSchema);
            }

            if (File.Exists(mUpdateHistoryFile))
            {
                LogHandler.Trace("Ixriren Deployment Center v3.0", "EngineManager", Resources.RES_InitHistoryDB, LogHandler.LogImportance.Irrelevant);
                mUpdatesHistory.ReadXml(mUpdateHistoryFile, XmlReadMode.IgnoreSchema);
            }

            if (File.Exists(mUpdateIgnoredFile))
            {
                LogHandler.Trace("Ixriren Deployment Center v3.0", "EngineManager", Resources.RES_InitIgnoredDB, LogHandler.LogImportance.Irrelevant);
                mUpdatesIgnored.ReadXml(mUpdateIgnoredFile, XmlReadMode.IgnoreSchema);
            }

            //Configuration/NewApplicationsList.xml
            String ApplicationConfigFile=mAutoUpdateConfig.Path + @"\" + @"Configuration\NewApplicationsList.xml";
            // The families list is always replaced with a new object. It stays empty if the
            // configuration file is absent.
            this.mFamiliesList = new FamiliesList();

            if (File.Exists(ApplicationConfigFile))
            {
                this.mFamiliesList.ReadXml(ApplicationConfigFile);
            }

            // Place the status of processing updates back to their initial values
            ResetUpdateStatus();
        }

        /// <summary>
        /// Each of the three datasets is written to its own file with its schema. A null dataset is
        /// skipped.
        /// </summary>
        private void SaveState()
        {
            if (mUpdatesList != null)
                mUpdatesList.WriteXml(mUpdateDBFile, XmlWriteMode.WriteSchema);
            if (mUpdatesIgnored != null)
                mUpdatesIgnored.WriteXml(mUpdateIgnoredFile, XmlWriteMode.WriteSchema);
            if (mUpdatesHistory != null)
                mUpdatesHistory.WriteXml(mUpdateHistoryFile, XmlWriteMode.WriteSchema);
        }

        private int GetDownloadsUpdateCount()
        {
            // Counts status rows still waiting for download, in either DownloadTryAgain or
            // DownloadWaiting.
            return mUpdatesList.UpdateStatus.Select("Status = " + (int)UpdateStatus.DownloadTryAgain + " OR Status = " + (int)UpdateStatus.DownloadWaiting).Length;
        }

        private int GetDeployUpdatesCount()
        {
            // Counts status rows still waiting for deployment, in either DeployWainting or
            // DeployTryAgain. It is used as the deploy count in the status report.
            return mUpdatesList.UpdateStatus.Select("Status = " + (int)UpdateStatus.DeployWainting + " OR Status = " + (int)UpdateStatus.DeployTryAgain).Length;
        }

        /// <summary>
        /// Reports to the client how many new and optional updates are available
        /// </summary>
        /// <param name="updatesDataTable"></param>
        private void ReportWithUpdatesStatus(UpdatesDataBase.UpdatesDataTable updatesDataTable)
        {
            try
            {
                LogHandler.Trace("Ixriren Deployment Center v3.0", "EngineManager", Resources.RES_LOG_UpdatingServiceStatus2, LogHandler.LogImportance.Irrelevant);

                // New updates are releases with SeverityType 2 or higher, excluding the
                // announcement and prerequisite release types.
                DataRow[] rows = updatesDataTable.Select(
                    string.Format("SeverityType >= 2 AND ReleaseTypeID NOT IN ('{0}', '{1}')", 
                        ReleaseTypeHelper.Announcement,
                        ReleaseTypeHelper.Requisit));
                // New updates
                int nNewUpdates = 0;

                foreach (DataRow row in rows)
                {
                    // The status row is looked up by ProductID and ReleaseID and is used without a
                    // null check.
                    DataRow updatesRow = mUpdatesList.UpdateStatus.FindByProductIDReleaseID(row["ProductID"].ToString(), row["ReleaseID"].ToString());
                    // new updates only with user choice type equal to Any
                    if (Convert.ToInt32(updatesRow["UserChoiceType"]) == (int)UserChoiceType.Any)
                    {
                        // What counts as new depends on the mode. OnDemand counts rows waiting or
                        // retrying for download or deploy. Auto counts DownloadWaiting,
                        // DownloadTryAgain, Downloading and DeployWainting, but not
                        // DeployTryAgain. Always ignores the status and counts a row when its
                        // SeverityType is below mSeverity or its ApprovalReasonID is above zero.
                        if(
                                (
                                     (Convert.ToInt32(updatesRow["Status"]) == (int)UpdateStatus.DownloadWaiting ||
                                      Convert.ToInt32(updatesRow["Status"]) == (int)UpdateStatus.DownloadTryAgain ||
                                      Convert.ToInt32(updatesRow["Status"]) == (int)UpdateStatus.DeployTryAgain ||
                                      Convert.ToInt32(updatesRow["Status"]) == (int)UpdateStatus.DeployWainting) && 
                                     mAutoUpdateConfig.UpdateConfig.AutoUpdateSetting == AutoUpdateMode.OnDemand
                                   ) ||
                                   (
                                     (Convert.ToInt32(updatesRow["Status"]) == (int)UpdateStatus.DownloadWaiting ||
                                      Convert.ToInt32(updatesRow["Status"]) == (int)UpdateStatus.DownloadTryAgain ||
                                      Convert.ToInt32(updatesRow["Status"]) == (int)UpdateStatus.Downloading ||
                                      Convert.ToInt32(updatesRow["Status"]) == (int)UpdateStatus.DeployWainting) && 
                                     mAutoUpdateConfig.UpdateConfig.AutoUpdateSetting == AutoUpdateMode.Auto
                                   ) ||
                                   (
                                     mAutoUpdateConfig.UpdateConfig.AutoUpdateSetting == AutoUpdateMode.Always &&
                                     (
                                         Convert.ToInt32(row["SeverityType"]) < mSeverity || // Não vai aceitar update de severityType igual, passa a aceitar no ciclo abaixo deste
                                         Int32.Parse(row["ApprovalReasonID"].ToString()) > 0  // Caso o Update tenha alguma mensagem associada, fica pendente para instalação
                                     )
                                   )
                          )
                        {
                            nNewUpdates++;
                        }
                    }
                }
                // optional updates
                DataRow[] rowsOptional = updatesDataTable.Select(
                    string.Format("SeverityType = 1 AND ReleaseTypeID NOT IN ('{0}', '{1}')", 
                    ReleaseTypeHelper.Announcement,
                    ReleaseTypeHelper.Requisit));

                int nOptionalUpdates = 0;

                foreach (DataRow row in rowsOptional)
                {
                    DataRow updatesRow = mUpdatesList.UpdateStatus.FindByProductIDReleaseID(row["ProductID"].ToString(), row["ReleaseID"].ToString());
                    // optional updates with user choice type equal to Any and only new updates with download waiting status
                    if (Convert.ToInt32(updatesRow["UserChoiceType"]) == (int)UserChoiceType.Any &&
                        Convert.ToInt32(updatesRow["Status"]) == (int)UpdateStatus.DownloadWaiting)
                    {
                        nOptionalUpdates++;
                    }
                }
                // Notifica quantos novos updates o client tem
                String updateMessageServiceStatus = String.Empty;
                // Example: 2 new and 1 optional give the plural new-updates text, then a line
                // break, then the one-optional text with " " plus RES_Also plus " " as its second
                // argument. With no new updates the message starts with the line break and the
                // second argument is a single space.
                if (nNewUpdates == 1)
                    updateMessageServiceStatus = String.Format(Resources.RES_UPDATE_RESUME_NewUpdate, nNewUpdates);
                else if (nNewUpdates > 1)
                    updateMessageServiceStatus = String.Format(Resources.RES_UPDATE_RESUME_NewUpdates, nNewUpdates);

                if (nOptionalUpdates > 0)
                {
                    String alsoText = " ";
                    if (nNewUpdates > 0)
                        alsoText = alsoText + Resources.RES_Also + " ";

                    if (nOptionalUpdates == 1)
                        updateMessageServiceStatus += "\n" + String.Format(Resources.RES_OPTIONALUPDATE_RESUME_OneUpdate, nOptionalUpdates, alsoText);
                    else
                        updateMessageServiceStatus += "\n" + String.Format(Resources.RES_OPTIONALUPDATE_RESUME, nOptionalUpdates, alsoText);
                }

                //Update para o client se não have erros no serviço   
                if (nNewUpdates > 0 || nOptionalUpdates > 0)
                {
                    // The reported count is new plus optional updates. The deploy count and last
                    // deploy date come from their own helpers.
                    myStatusManager.ReportStatus(new Status(AutoUpdateStatus.UpdatesAvailable, updateMessageServiceStatus, nNewUpdates + nOptionalUpdates, GetDeployUpdatesCount(), GetLastDeployDate()));
                    // The taskbar notification is not shown while deploy errors are flagged, but
                    // the status report above is still sent.
                    if (!mDeployErrors)
                        TaskbarNotifier.InformationNotify(Resources.RES_NEW_UPDATES_AVAILABLE);
                }
                else if (DownloadFailed)
                {
                    // With nothing to report, the checks run in this order: download failure, then
                    // deploy errors, then warnings, then no updates. Only the first true one is
                    // reported.
                    myStatusManager.ReportStatus(new Status(AutoUpdateStatus.DownloadError, Resources.RES_DownloadErrors, 0, 0,GetLastDeployDate()));
                }
                else if (mDeployErrors)
                {
                    myStatusManager.ReportStatus(new Status(AutoUpdateStatus.Error,Resources.RES_ReportError, 0, 0, GetLastDeployDate()));
                }
                else if (mDeployWarnings)
                {
                    myStatusManager.ReportStatus(new Status(AutoUpdateStatus.Warning, Resources.RES_ReportWarning, 0, 0, GetLastDeployDate()));
                }
                else
                {
                    myStatusManager.ReportStatus(new Status(AutoUpdateStatus.NoUpdateAvailable, Resources.RES_NO_UPDATES_AVAILABLE, 0, 0, GetLastDeployDate()));
                }
            }
            catch (Exception){ 
                // Rethrows the original exception unchanged.
                throw; //Nunca deve chegar aqui
            }
        }

        /// <summary>
        /// Runs under the mUpdatesList lock, and each status group is handled in its own pass. Any
        /// failure is rethrown wrapped in an Exception whose message is RES_ERROR_CLEANING_CACHE,
        /// with the original as the inner exception.
        /// </summary>
        private void CleanUpdateList()
        {
            try
            {
                lock (mUpdatesList)
                {
                    // clean OK updates
                    if (mUpdatesList.UpdateStatus.Select("(Status = " + (int)UpdateStatus.Deployed + " OR Status = "+ (int)UpdateStatus.Installed + ") AND (NOT RequisitInstalled)").Length > 0)
                        TaskbarNotifier.InformationNotify(Resources.RES_NEW_UPDATES_INSTALLED);

                    // The Deployed and Installed rows are selected first, and AcceptChanges then
                    // commits every pending change in the dataset before any row is removed.
                    DataRow[] rows = mUpdatesList.UpdateStatus.Select("Status = " + (int)UpdateStatus.Deployed + " OR Status = " + (int)UpdateStatus.Installed);
                    mUpdatesList.AcceptChanges();

                    foreach (DataRow row in rows)
                    {
                        DataRow[] rowsUpdate = mUpdatesList.Updates.Select("ProductID = '" + row["ProductID"].ToString() + "' AND ReleaseID = '" + row["ReleaseID"].ToString() + "'");

                        // A finished release is moved to history and removed only when
                        // RemoveUpdateDependencies reports that nothing else still needs it.
                        // Otherwise it stays in the list and is checked again on a later call.
                        if (RemoveUpdateDependencies(row["ProductID"].ToString(), row["ReleaseID"].ToString(), rowsUpdate[0]["Major"].ToString(), rowsUpdate[0]["Minor"].ToString(), rowsUpdate[0]["Revision"].ToString()))
                        {
                            // SaveToHistory reads the Updates rows, so it must run before those
                            // rows are removed on the next line.
                            SaveToHistory(row["ProductID"].ToString(), row["ReleaseID"].ToString());

                            foreach (DataRow rowU in mUpdatesList.Updates.Select("ProductID = '" + row["ProductID"].ToString() + "' AND ReleaseID = '" + row["ReleaseID"].ToString() + "'"))
                                mUpdatesList.Updates.RemoveUpdatesRow((UpdatesDataBase.UpdatesRow)rowU);
                            mUpdatesList.UpdateStatus.RemoveUpdateStatusRow((UpdatesDataBase.UpdateStatusRow)row);
                        }
                    }


                    // clean IGNORED updates
                    foreach (DataRow row in mUpdatesList.UpdateStatus.Select("Status =" + (int)UpdateStatus.Ignored))
                    {
                        // Ignored releases follow the same rule as finished ones: they are copied
                        // to history and removed only when no other release depends on them.
                        DataRow[] rowsUpdate = mUpdatesList.Updates.Select("ProductID = '" + row["ProductID"].ToString() + "' AND ReleaseID = '" + row["ReleaseID"].ToString() + "'");

                        if (RemoveUpdateDependencies(row["ProductID"].ToString(), row["ReleaseID"].ToString(), rowsUpdate[0]["Major"].ToString(), rowsUpdate[0]["Minor"].ToString(), rowsUpdate[0]["Revision"].ToString()))
                        {
                            SaveToHistory(row["ProductID"].ToString(), row["ReleaseID"].ToString());

                            foreach (DataRow rowU in mUpdatesList.Updates.Select("ProductID = '" + row["ProductID"].ToString() + "' AND ReleaseID = '" + row["ReleaseID"].ToString() + "'"))
                                mUpdatesList.Updates.RemoveUpdatesRow((UpdatesDataBase.UpdatesRow)rowU);
                            mUpdatesList.UpdateStatus.RemoveUpdateStatusRow((UpdatesDataBase.UpdateStatusRow)row);
                        }
                    }
                    // clean user canceled updates
                    foreach (DataRow row in mUpdatesList.UpdateStatus.Select("Status =" + (int)UpdateStatus.UserCancelled))
                    {
                        mUpdatesList.Updates.Select("ProductID = '" + row["ProductID"].ToString() + "' AND ReleaseID = '" + row["ReleaseID"].ToString() + "'");

                        // Each matching Updates row is copied to the ignored set with status
                        // UserCancelled, under the lock on mUpdatesIgnored.
                        foreach (DataRow rowU in mUpdatesList.Updates.Select("ProductID = '" + row["ProductID"].ToString() + "' AND ReleaseID = '" + row["ReleaseID"].ToString() + "'", "", DataViewRowState.CurrentRows))
                        {
                            // send status to server: UpdateStatus are: Ignored -> UpdateStatus.Ignored. UserCancelled -> UpdateStatus.Ignored. DeployError -> UpdateStatus.DeployErrorIgnored
                            lock (mUpdatesIgnored)
                                AddIgnoredUpdate((UpdatesDataBase.UpdatesRow)rowU, UpdateStatus.UserCancelled);
                        }

                        // Dependency rows are matched by ProductID and ReleaseID ignoring case and
                        // copied to the ignored set. They are not removed from UpdateDependencies
                        // in this loop.
                        foreach (DataRow rowU in mUpdatesList.UpdateDependencies.Select("", "", DataViewRowState.CurrentRows))
                            if (rowU["ProductID"].ToString().Equals(row["ProductID"].ToString(), StringComparison.InvariantCultureIgnoreCase) && rowU["ReleaseID"].ToString().Equals(row["ReleaseID"].ToString(), StringComparison.InvariantCultureIgnoreCase))
                                lock (mUpdatesIgnored)
                                    AddIgnoredUpdateDependencies((UpdatesDataBase.UpdateDependenciesRow)rowU, UpdateStatus.UserCancelled);

                        foreach (DataRow rowU in mUpdatesList.Updates.Select("ProductID = '" + row["ProductID"].ToString() + "' AND ReleaseID = '" + row["ReleaseID"].ToString() + "'", "", DataViewRowState.CurrentRows))
                            mUpdatesList.Updates.RemoveUpdatesRow((UpdatesDataBase.UpdatesRow)rowU);
                        mUpdatesList.UpdateStatus.RemoveUpdateStatusRow((UpdatesDataBase.UpdateStatusRow)row);
                    }
                    // clean DOWNLOAD TIME OUT
                    foreach (DataRow row in mUpdatesList.UpdateStatus.Select("Status =" + (int)UpdateStatus.DownloadTimeOut))
                    {
                        // A timed-out download loses its package file, and its row is reset to
                        // DownloadWaiting at the first server with no tries and no error. The row
                        // is kept, so the download starts over.
                        if (!String.IsNullOrEmpty(row["PackageFile"].ToString()) && File.Exists(row["PackageFile"].ToString()))
                            File.Delete(row["PackageFile"].ToString());

                        row["Status"] = Convert.ToInt32(UpdateStatus.DownloadWaiting);
                        row["NextServerNumber"] = 0;
                        row["DownloadTries"] = 0;
                        row["DownloadError"] = string.Empty;
                    }

                    // clean deploy error updates
                                        
                    foreach (DataRow row in mUpdatesList.UpdateStatus.Select("Status =" + (int)UpdateStatus.DeployError))
                    {
                        // Deploy errors are always removed. The return value of
                        // RemoveUpdateDependencies is not checked here.
                        DataRow[] rowsUpdate = mUpdatesList.Updates.Select("ProductID = '" + row["ProductID"].ToString() + "' AND ReleaseID = '" + row["ReleaseID"].ToString() + "'");

                        RemoveUpdateDependencies(row["ProductID"].ToString(), row["ReleaseID"].ToString(), rowsUpdate[0]["Major"].ToString(), rowsUpdate[0]["Minor"].ToString(), rowsUpdate[0]["Revision"].ToString());

                        foreach (DataRow rowU in mUpdatesList.Updates.Select("ProductID = '" + row["ProductID"].ToString() + "' AND ReleaseID = '" + row["ReleaseID"].ToString() + "'"))
                        {
                            lock (mUpdatesIgnored)
                            {
                                // Each failed release is recorded twice, under the lock on
                                // mUpdatesIgnored: once in the ignored set with status DeployError
                                // and once as a deployed history row.
                                AddIgnoredUpdate((UpdatesDataBase.UpdatesRow)rowU, UpdateStatus.DeployError);
                                AddDeployedUpdate(rowU);
                            }
                            mUpdatesList.Updates.RemoveUpdatesRow((UpdatesDataBase.UpdatesRow)rowU);
                        }
                        mUpdatesList.UpdateStatus.RemoveUpdateStatusRow((UpdatesDataBase.UpdateStatusRow)row);
                    }
                }
                // Saves all three datasets with their schemas after the lock is released.
                SaveState();
                }
            catch (Exception ex)
            {
                throw new Exception(Resources.RES_ERROR_CLEANING_CACHE, ex);
            }
        }

        /// <summary>
        /// Copies every Updates row of the release into history, taking the lock on mUpdatesHistory
        /// for each row added.
        /// </summary>
        private void SaveToHistory(String ProductID, String ReleaseID)
        {
            foreach (DataRow rowU in mUpdatesList.Updates.Select(string.Format("ProductID = '{0}' AND ReleaseID = '{1}'", ProductID, ReleaseID)))
            {
                lock (mUpdatesHistory)
                    AddDeployedUpdate(rowU);
            }
        }

        //Remove as users Interventions dependentes de um Release x
        //Retorna true caso todos os users Interventions dependentes de x tenham sido removidas
        private bool RemoveUpdateDependencies(String ProductID, String ReleaseID, String Major, String Minor, String Revision)
        {
            try
            {
                // First deletes the release's own dependency rows, so the check below sees only
                // the requirements of other releases.
                foreach (DataRow rowU in mUpdatesList.UpdateDependencies.Select(string.Format("ProductID = '{0}' AND ReleaseID = '{1}'", ProductID, ReleaseID)))
                {
                    mUpdatesList.UpdateDependencies.RemoveUpdateDependenciesRow((UpdatesDataBase.UpdateDependenciesRow)rowU);
                }

                // Looks for a remaining dependency on this product with the same major version and
                // a minor.revision at or below this release. Example: for version 3.2.5, a row
                // asking for 3.2.4 matches and the method returns false. A row asking for 3.3.0
                // does not match.
                var selector = mUpdatesList.UpdateDependencies.Select(string.Format("DepProductID = '{0}' AND DepMajor = '{1}' AND ((DepMinor < '{2}') OR (DepMinor = '{2}' AND DepRevision <= '{3}'))", ProductID, Major, Minor, Revision));
                if (selector.Length > 0)
                    return false;
                else
                    return true;

            }
            catch (Exception)
            {
                // Rethrows unchanged, so callers such as CleanUpdateList see the original
                // exception.
                throw;
            }
        }
        #endregion
    }
}
