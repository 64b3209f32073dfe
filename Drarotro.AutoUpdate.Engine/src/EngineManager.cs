/*
 * Drives a service's update cycle: it loads local XML stores of known, installed and ignored
 * updates, checks a web service or works offline, and then downloads and deploys updates while
 * sending each phase to a status manager. InitEngine must run first, because the check methods use
 * the configuration, status manager, web service and product manager that it creates.
 * CheckForUpdates calls CheckForServiceUpdates inside its own lock on this instance. That nested
 * lock works because Monitor locks are reentrant for the same thread. Both methods share the
 * offline flag, the client-updated flag, the updates list and the flag that says whether an empty
 * list should report Finished. StopEngine runs without the lock, so it can cancel downloads and
 * ask a running deployment to abort.
 */
#region Using
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Media;
using System.Threading;
using System.Timers;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.Net.NetworkInformation;

using Drarotro.Hesiod.Downloader;
using Drarotro.Hesiod.Core;
using Drarotro.Hesiod.Core.Globalization;
using Drarotro.Hesiod.Core.Log;
using Drarotro.Hesiod.Core.Notification;
using Drarotro.Hesiod.Core.Registry;
using Drarotro.Hesiod.Core.Utils;
using Drarotro.Hesiod.DataModel;

using Drarotro.AutoUpdate.Core.Communication;
using Drarotro.AutoUpdate.Core.Configuration;
using Drarotro.AutoUpdate.Engine.Communication;
using Drarotro.AutoUpdate.Engine.Download;
using Drarotro.AutoUpdate.Engine.Entities;
using Drarotro.AutoUpdate.Engine.Properties;
using Drarotro.AutoUpdate.Core.Products;
using Drarotro.AutoUpdate.Core;
using Drarotro.Hesiod.DataModel.Communication.Specific;
#endregion

namespace Drarotro.AutoUpdate.Engine
{
    /// <summary>
    /// Classe "Engine" para tratamento do difrente fluxo de ações do Ixriren Deployment Center
    /// </summary>
    public partial class EngineManager
    {
        //------------ ENDEREÇO DO FICHEIRO HTML QUE CONTROLABILIZA OS SERVIÇOS DO SEGURAA
        private const string C_ANNOUNCEMENTHTMLFILE = "Main.html";

        /// <summary>
        /// Culture of the calling thread, captured after the configured culture is applied. Each
        /// public check method refreshes it, because those methods may run on different threads.
        /// </summary>
        private CultureInfo currCulture;
        private AutoUpdateConfiguration mAutoUpdateConfig;
        /// <summary>
        /// Lowest update severity to accept, stored as the integer value of UpdateSeveritiesEnum.
        /// InitEngine derives it from the update configuration.
        /// </summary>
        private int mSeverity;
        /// <summary>
        /// In-memory updates database, read from UpdatesList.xml when that file exists.
        /// CheckForServiceUpdates and CheckForUpdates branch on whether its Updates table is empty.
        /// </summary>
        private UpdatesDataBase mUpdatesList;
        private string mUpdateDBFile;
        private UpdatesHistory mUpdatesHistory;
        private string mUpdateHistoryFile;
        private IgnoredUpdates mUpdatesIgnored;
        private string mUpdateIgnoredFile;
        private FamiliesList mFamiliesList;
        private CommunicationManager mCommunicationManager;
        private StatusManager myStatusManager;
        private WebServiceManager mWebService;
        /// <summary>
        /// Active downloads keyed by a string. StopEngine cancels every non-null entry, so anything
        /// added here can be stopped from outside the lock.
        /// </summary>
        private Dictionary<string, DownloadManager> mDownloads;

        //------------ GESTOR DOS PRODUTOS INSTALADOS
        private ProductManager mProductManager;

        /// <summary>
        /// Read by CheckForUpdates to decide whether to fetch, download and deploy.
        /// CheckForServiceUpdates sets it to true in offline mode; otherwise it holds whatever
        /// value the client-update check left.
        /// </summary>
        private bool mClientUpdated;
        private bool mClientUpdating;
        private bool mRestartService;
        private bool mDeploying;
        /// <summary>
        /// Cleared at the start of each service check. StopEngine sets it only while mDeploying is
        /// true, so a stop request reaches a deployment that is already running.
        /// </summary>
        private bool mAbortDeployment;
        private bool mDeployErrors;
        private bool mDeployWarnings;
        private bool mRebootRequested;
        /// <summary>
        /// Starts as true and is set to true again at the end of a successful InitEngine. Any
        /// exception during initialisation leaves it false.
        /// </summary>
        private bool mEngineInit = true;
        /// <summary>
        /// When false, CheckForServiceUpdates skips its own Finished report for an empty updates
        /// list. CheckForUpdates clears it around its nested call because it reports the final
        /// status itself.
        /// </summary>
        private bool mblnReportStatusFinished = true;

        /// <summary>
        /// Construtor da classe
        /// </summary>
        public EngineManager()
        {
            // The three stores are created here, before any configuration exists, so that
            // InitEngine only has to fill them with ReadXml. Everything else except the downloads
            // dictionary stays null until InitEngine runs.
            mUpdatesList = new UpdatesDataBase();
            mUpdatesHistory = new UpdatesHistory();
            mUpdatesIgnored = new IgnoredUpdates();

            // Created in the constructor so StopEngine can walk the dictionary safely even if
            // InitEngine was never called or failed.
            mDownloads = new Dictionary<string, DownloadManager>();
            OfflineMode = false;
        }

        /// <summary>
        /// Indica se o Ixriren Server não tem acesso à Internet e portanto corre em modo Offline
        /// </summary>
        public bool OfflineMode { get; set; }

        /// <summary>
        /// Indica se o Ixriren Server interrompeu os seus updates por falta de acesso a internet
        /// </summary>
        public bool UpdatesInterrupted { get; set; }

        /// <summary>
        /// Indica qual o módulo cuja deslocação entre máquinas foi interrompida
        /// </summary>
        public string UpdatesInterruptModule { get; set; }

        /// <summary>
        /// Indica se houve algum erro no download de updates
        /// </summary>
        public bool DownloadFailed { get; set; }

        #region Métodos Públicos

        /// <summary>
        /// Inicialização do Engine
        /// </summary>
        /// <param name="config"></param>
        /// <param name="lastExecutionDate"></param>
        public void InitEngine(AutoUpdateConfiguration config, DateTime lastExecutionDate)
        {
            // Any exception in this block is logged and sets mEngineInit to false. Fields assigned
            // after the step that failed keep their earlier values, which is null on a first call.
            try
            {
                // Each stage writes a Critical trace. The log therefore shows how far
                // initialisation got before a failure.
                LogHandler.Trace("Ixriren Deployment Center v3.0",
                    "EngineManager",
                    Resources.RES_EngineInit,
                    LogHandler.LogImportance.Critical);

                //Disable local service locked. Desactivar SNAPManager serviço bloqueado da Ixriren
                String PWSSubKey = RegistryProxy.PwsRegistryKeyPath;
                // OpenSubKey returns null when the key is missing. The GetValue call on the next
                // line then throws, and the outer catch marks the engine as not initialised.
                Microsoft.Win32.RegistryKey Server = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(PWSSubKey);
                // Reads the PathSetupN value as the path of an INI file and writes "0" to
                // WorkstationsLockedByService in its Servidor section. This clears any lock the
                // service left on workstations.
                IniFileAccessHelper.IniWriteValue((String)Server.GetValue("PathSetupN"), "Servidor", "WorkstationsLockedByService", "0");

                mAutoUpdateConfig = config;

                // These three files resolve through Path.GetDirectoryName, while the
                // CommunicationManager paths below append to Path directly. With a Path of
                // "D:\Svc\", both forms point into D:\Svc\Configuration. Without the trailing
                // separator, the two forms would point at different folders.
                mUpdateDBFile = string.Format("{0}\\{1}", Path.GetDirectoryName(mAutoUpdateConfig.Path), @"Configuration\UpdatesList.xml");
                mUpdateHistoryFile = string.Format("{0}\\{1}", Path.GetDirectoryName(mAutoUpdateConfig.Path), @"Configuration\UpdateHistory.xml");
                mUpdateIgnoredFile = string.Format("{0}\\{1}", Path.GetDirectoryName(mAutoUpdateConfig.Path), @"Configuration\IgnoredUpdates.xml");
                // The default is Critical. AlsoRecommended lowers the threshold to Required.
                // IgnoreSeverity is checked last, so when both options are set the result is All.
                mSeverity = (int)UpdateSeveritiesEnum.Critical;

                if (mAutoUpdateConfig.UpdateConfig.AlsoRecommended)
                {
                    mSeverity = (int)UpdateSeveritiesEnum.Required;
                }

                if (mAutoUpdateConfig.UpdateConfig.IgnoreSeverity)
                {
                    mSeverity = (int)UpdateSeveritiesEnum.All;
                }

                // The web service client takes the URL, the version, the OnlyMyProblems filter and
                // the proxy settings from the configuration as it stands when InitEngine runs.
                mWebService = new WebServiceManager(
                    mAutoUpdateConfig.WebServiceURL,
                    mAutoUpdateConfig.Version,
                    mAutoUpdateConfig.UpdateConfig.OnlyMyProblems,
                    mAutoUpdateConfig.ProxyConfig);

                mProductManager = new ProductManager();

                LogHandler.Trace("Ixriren Deployment Center v3.0",
                    "EngineManager",
                    Resources.RES_InitWebServiceCommunication,
                    LogHandler.LogImportance.Critical);

                // Takes four files: outgoing, incoming, history and offline. The history file is
                // the same UpdateHistory.xml that mUpdateHistoryFile points at. The offline file
                // is UpdateOFF.xml, which CheckForServiceUpdates deletes when it runs in offline
                // mode.
                mCommunicationManager = new CommunicationManager(
                    mAutoUpdateConfig.Path + @"Configuration\UpdateOUT.xml",
                    mAutoUpdateConfig.Path + @"Configuration\UpdateIN.xml",
                    string.Format("{0}\\{1}", Path.GetDirectoryName(mAutoUpdateConfig.Path), @"Configuration\UpdateHistory.xml"),
                    mAutoUpdateConfig.Path + @"Configuration\UpdateOFF.xml");

                // Handlers for approvals of new updates, both online and offline, are attached
                // once here. Calling InitEngine again on the same instance would attach them a
                // second time.
                mCommunicationManager.NewUpdatesAproved += new CommunicationManager.AprovedDelegate(mCommunicationManager_NewUpdatesAproved);
                mCommunicationManager.NewOfflineUpdatesAproved += new CommunicationManager.OfflineAprovedDelegate(mCommunicationManager_NewOfflineUpdatesAproved);

                myStatusManager = new StatusManager(mAutoUpdateConfig.Path);

                LogHandler.Trace("Ixriren Deployment Center v3.0",
                    "EngineManager",
                    Resources.RES_InitLicensingManager,
                    LogHandler.LogImportance.Critical);

                // LOAD UPDATES DATABASE
                if (File.Exists(mUpdateDBFile))
                {
                    // ADAPT FILE TO NEW DATE FORMAT AVALAILABLE IN 2012
                    System.Xml.XmlDocument updatesDB = new XmlDocument();
                    // The raw XML is loaded and rewritten before the DataSet reads it, so
                    // ReleaseDate values are in a culture-independent form when ReadXml parses
                    // them.
                    updatesDB.Load(mUpdateDBFile);

                    // Create an XmlNamespaceManager for resolving namespaces.
                    XmlNamespaceManager nsmgr = new XmlNamespaceManager(updatesDB.NameTable);
                    // The prefix "udb" must map to the file's default namespace, or the XPath
                    // below matches no nodes and the conversion does nothing.
                    nsmgr.AddNamespace("udb", "http://tempuri.org/UpdatesDataBase.xsd");

                    // Adapt invariant culture
                    foreach (System.Xml.XmlNode release in updatesDB.SelectNodes("//udb:UpdatesDataBase/udb:Updates/udb:ReleaseDate", nsmgr))
                    {
                        // Each ReleaseDate is parsed using Portuguese (Portugal) culture rules. A
                        // value that fails to parse is left untouched, because the empty catch
                        // only skips that one node.
                        try
                        {
                            DateTime parsedDate;
                            parsedDate = DateTime.Parse(release.InnerText, CultureInfo.CreateSpecificCulture("pt-PT"), DateTimeStyles.None);
                            // The "s" format writes the sortable pattern yyyy-MM-ddTHH:mm:ss,
                            // which reads the same under any culture.
                            release.InnerText = parsedDate.ToString("s");
                        }
                        catch
                        {
                        }
                    }

                    // The file is saved even when no node changed, so the converted dates persist
                    // for later runs.
                    updatesDB.Save(mUpdateDBFile);

                    LogHandler.Trace("Ixriren Deployment Center v3.0",
                        "EngineManager",
                        Resources.RES_InitUpdatesDB,
                        LogHandler.LogImportance.Critical);

                    // IgnoreSchema loads only the data that fits the typed DataSet's existing
                    // tables and columns. Elements that do not match are dropped rather than
                    // changing the schema.
                    mUpdatesList.ReadXml(mUpdateDBFile, XmlReadMode.IgnoreSchema);
                }

                //LOAD UPDATES HISTORY
                if (File.Exists(mUpdateHistoryFile))
                {
                    LogHandler.Trace("Ixriren Deployment Center v3.0",
                        "EngineManager",
                        Resources.RES_InitHistoryDB,
                        LogHandler.LogImportance.Critical);

                    // A missing history file is not an error; the history simply starts empty.
                    mUpdatesHistory.ReadXml(mUpdateHistoryFile, XmlReadMode.IgnoreSchema);
                }

                // LOAD IGNORED UPDATES HISTORY
                if (File.Exists(mUpdateIgnoredFile))
                {
                    LogHandler.Trace("Ixriren Deployment Center v3.0",
                        "EngineManager",
                        Resources.RES_InitIgnoredDB,
                        LogHandler.LogImportance.Critical);

                    // Same rule as the history: without the file, no update is treated as ignored.
                    mUpdatesIgnored.ReadXml(mUpdateIgnoredFile, XmlReadMode.IgnoreSchema);
                }

                mEngineInit = true;

                // The status message differs only in whether scheduling is active. Both branches
                // report Idle with the last deploy date.
                if (mAutoUpdateConfig.ScheduleConfig.IsScheduleActive())
                {
                    // A MinValue date means no previous execution was recorded. In that case the
                    // current time is used instead.
                    if (lastExecutionDate.Equals(DateTime.MinValue))
                    {
                        lastExecutionDate = DateTime.Now;
                    }
                    myStatusManager.ReportStatus(new Status(
                        AutoUpdateStatus.Idle,
                        Resources.RES_NextExecutionDate + ": {0} ",
                        0,
                        0,
                        GetLastDeployDate()));
                }
                else
                {
                    myStatusManager.ReportStatus(new Status(
                       AutoUpdateStatus.Idle,
                       Resources.RES_ScheduleIsConfiguredToNeverCheckForUpdates,
                       0,
                       0,
                       GetLastDeployDate()));
                }

                ////CONFIGURATION CHECK
                if (mAutoUpdateConfig.Licenses.Count == 0 || mAutoUpdateConfig.UpdateConfig.Applications.Count == 0) //---- SEM LICENCAS OU APLICACOES CONFIGURADAS
                {
                    myStatusManager.ReportStatus(new Status(
                        AutoUpdateStatus.ShowWarning,
                        Resources.RES_ApplicationsConfigError,
                        0,
                        0,
                        String.Empty));

                    TaskbarNotifier.WarningNotify(Resources.RES_ApplicationsConfigError);
                }

                LogHandler.Trace("Ixriren Deployment Center v3.0",
                    "EngineManager",
                    Resources.RES_EngineInitialized,
                    LogHandler.LogImportance.Critical);
            }
            catch (Exception ex)
            {
                // Initialisation errors are logged here and never rethrown, so callers must rely
                // on mEngineInit to know whether the engine is usable.
                LogHandler.HandledError(
                    "Ixriren Deployment Center v3.0",
                    Resources.RES_LOG_AutoUpdate_Error2,
                    ex);

                mEngineInit = false;
            }
        }

        /// <summary>
        /// Verifica se existem actualizações para o serviço / cliente autoupdate
        /// </summary>
        public bool CheckForServiceUpdates(bool CheckWebService)
        {
            //change process token to impersonate logged or remote connected user
            EnsureImpersionation();

            // Como é a primeira linha a executar neste método
            // e como é um método chamado por outros threads, o pedido
            // de cultura o a sua colocação terá que ser feito aqui!
            // SET CONFIGURED CULTURE
            GlobalizationHelper.SetCultureFromConfiguration(false);
            // The culture is applied before the lock is taken. This means a thread waiting on the
            // lock already has the configured culture for the resource strings it will format.
            this.currCulture = System.Threading.Thread.CurrentThread.CurrentCulture;

            try
            {
                // The lock serialises checks on this instance. When CheckForUpdates calls this
                // method it already holds the same lock, and re-entering it on the same thread
                // does not block.
                lock (this)
                {
                    // The site is probed only while online. Once OfflineMode is true, no later
                    // code in this method sets it back to false, so later calls skip the probe.
                    if (!OfflineMode && !WebSiteIsAvailable(mAutoUpdateConfig.WebServiceURL, CheckWebService))
                    {
                        // Força o modo Offline, pois não foi possível aceder ao Web Service
                        OfflineMode = true;
                        myStatusManager.ReportStatus(new Status(
                            AutoUpdateStatus.ShowWarning,
                            Resources.RES_NoInternet,
                            0,
                            0,
                            GetLastDeployDate()));

                        LogHandler.Trace("Ixriren Deployment Center v3.0",
                            "EngineManager",
                            Resources.RES_NoInternet,
                            0, 0,
                            TraceEventType.Warning);
                    }

                    // In offline mode the offline exchange file is removed before a new check, so
                    // no stale offline data is carried into this run.
                    if (OfflineMode && File.Exists(mAutoUpdateConfig.Path + @"Configuration\UpdateOFF.xml"))
                    {
                        File.Delete(mAutoUpdateConfig.Path + @"Configuration\UpdateOFF.xml");
                    }

                    // Reset the Offline interrupted updates flag and control variable
                    this.UpdatesInterrupted = false;
                    // Both interruption and download-failure flags start each check cleared. Later
                    // steps can then set them for this run only.
                    this.DownloadFailed = false;

                     LogHandler.Trace("Ixriren Deployment Center v3.0",
                        "EngineManager",
                        Resources.RES_SearchingForUpdates,
                        LogHandler.LogImportance.Medium);

                    // Show Correct Status
                    LoadState();

                    myStatusManager.ReportStatus(new Status(
                        AutoUpdateStatus.Downloading,
                        Resources.RES_SEARCHING_FOR_NEW_UPDATES,
                        0,
                        0,
                        GetLastDeployDate()));

                    // Runs before StopEngine's abort flag is cleared and before products are
                    // refreshed. Whatever it reports appears before any download starts.
                    CheckDiskCapacity();
                    
                    // Clear Abort control variable
                    mAbortDeployment = false;

                    // Identifica os vários produtos da Drarotro instalados
                    mProductManager.RefreshProducts();

                    // Offline mode pretends the client is current. This lets CheckForUpdates go on
                    // to deploy updates that are already present locally.
                    if (OfflineMode)
                    {
                        // In Offline mode, proceed as if the client were updated
                        mClientUpdated = true;
                    }
                    else
                    {
                        // Check if there are new updates for autoupdate
                        RegisterNewUpdatesAvailable();
                        // The client-update check runs only online. Its effect on mClientUpdated
                        // decides whether CheckForUpdates goes on to the download and deploy path.
                        CheckClientUpdate(CheckWebService);
                    }

                    // An empty list is logged every time, but Finished is reported only when this
                    // method runs on its own. CheckForUpdates suppresses this report and issues
                    // its own.
                    if (mUpdatesList.Updates.Count == 0)
                    {
                        string message = Resources.RES_LOG_NoUpdatesReturnedFromWebService;

                        LogHandler.Trace("Ixriren Deployment Center v3.0",
                            "EngineManager",
                            message,
                            LogHandler.LogImportance.Critical);

                        if (this.mblnReportStatusFinished)
                        {
                            myStatusManager.ReportStatus(new Status(
                               AutoUpdateStatus.Finished,
                               string.Empty,
                               0,
                               GetDeployUpdatesCount(),
                               GetLastDeployDate()));
                        }
                    }

                    // True means the check itself completed. It says nothing about whether any
                    // update exists.
                    return true;
                }
            }
            catch (System.ServiceModel.EndpointNotFoundException ex)
            {
                // The web service endpoint could not be reached. This is reported as a no-Internet
                // warning rather than an error, the state is saved, and the method returns false.
                myStatusManager.ReportStatus(new Status(
                    AutoUpdateStatus.ShowWarning,
                    Resources.RES_NoInternet,
                    0,
                    0,
                    String.Empty));

                LogHandler.HandledError(
                    "Ixriren Deployment Center v3.0",
                    Resources.RES_ERROR_SEARCHING_UPDATES,
                    ex);

                SaveState();
                return false;
            }
            catch (System.ServiceModel.FaultException fEx)
            {
                // The fault code name is compared in upper case. For example,
                // "too_many_concurrent_requests" still matches.
                string Code = fEx.Code.Name.ToUpper();
                if (Code == "TOO_MANY_CONCURRENT_REQUESTS")
                {
                    // Server throttling shows the server's own fault message as a warning. Every
                    // other fault shows a generic error.
                    myStatusManager.ReportStatus(new Status(
                        AutoUpdateStatus.ShowWarning,
                        fEx.Message,
                        0,
                        0,
                        string.Empty));

                    LogHandler.HandledError(
                        "Ixriren Deployment Center v3.0",
                        Resources.RES_ERROR_SEARCHING_UPDATES,
                        fEx);

                    SaveState();
                }
                else
                {
                    myStatusManager.ReportStatus(new Status(
                        AutoUpdateStatus.ShowError,
                        Resources.RES_STATUS_Error_Executing_Service,
                        0,
                        0,
                        string.Empty));

                    LogHandler.HandledError(
                        "Ixriren Deployment Center v3.0",
                        Resources.RES_ERROR_SEARCHING_UPDATES,
                        fEx);

                    SaveState();
                }
                return false;
            }
            catch (Exception ex)
            {
                // Any other exception is reported as a generic service error. As in the other
                // catches, the state is saved before returning false.
                myStatusManager.ReportStatus(new Status(
                    AutoUpdateStatus.ShowError,
                    Resources.RES_STATUS_Error_Executing_Service,
                    0,
                    0,
                    String.Empty));

                LogHandler.HandledError(
                    "Ixriren Deployment Center v3.0",
                    Resources.RES_ERROR_SEARCHING_UPDATES,
                    ex);

                SaveState();
                return false;
            }
            finally
            {
                //change back process token to impersonate local service to be able to access local files
                EndImpersonation();
            }
        }

        /// <summary>
        /// Verifica se existem actualizações no engine
        /// </summary>
        /// <param name="CheckWebService">Informa se esta classe acede ao webservice 3.0</param>
        public void CheckForUpdates(bool CheckWebService)
        {            
            // Como é a primeira linha a executar neste método
            // e como é um método chamado por outros threads, o pedido
            // de cultura o a sua colocação terá que ser feito aqui!
            // SET CONFIGURED CULTURE
            GlobalizationHelper.SetCultureFromConfiguration(false);
            // The culture is set here as well, because the caller's thread may differ from the one
            // that ran InitEngine.
            this.currCulture = System.Threading.Thread.CurrentThread.CurrentCulture;

            try
            {
                lock (this)
                {
                    // Suppresses the nested method's Finished report for an empty list. The flag
                    // is restored on both the failure return and the success path.
                    mblnReportStatusFinished = false;
                    // A false result means the nested call already reported the error and saved
                    // state. Returning here skips downloads, deployment and cleanup.
                    if (!CheckForServiceUpdates(CheckWebService))
                    {
                        mblnReportStatusFinished = true;
                        return;
                    }

                    mblnReportStatusFinished = true;

                    //change process token to impersonate logged or remote connected user
                    EnsureImpersionation();

                    // Without an updated client, the fetch, download and deploy steps are skipped.
                    // Registration, status reporting and cleanup below still run.
                    if (mClientUpdated)
                    {
                        if (mAutoUpdateConfig.Licenses.Count == 0 || mAutoUpdateConfig.UpdateConfig.Applications.Count == 0) //---- SEM LICENCAS OU APLICACOES CONFIGURADAS
                        {
                            myStatusManager.ReportStatus(new Status(
                                AutoUpdateStatus.ShowWarning,
                                Resources.RES_ApplicationsConfigError,
                                0,
                                0,
                                String.Empty));

                            TaskbarNotifier.WarningNotify(Resources.RES_ApplicationsConfigError);
                        }

                        // Online only: new updates are registered before fetching. Applications
                        // are fetched only when CheckWebService is true, and updates are fetched
                        // either way.
                        if (!OfflineMode)
                        {
                            //Quando o cliente é atualizado, não saltar os ficheiros que comecem por SNA, desde que seja atualização do SNAPConfigurator.
                            //Quando nada é atualizado ou só o cliente é atualizado, funciona igual.
                            RegisterNewUpdatesAvailable();
                            if (CheckWebService)
                            {
                                GetApplications();
                            }
                            GetUpdates(CheckWebService);
                        }

                        // After fetching, a non-empty list online triggers another registration
                        // and a mail about new downloads. In offline mode neither happens.
                        if (mUpdatesList.Updates.Count > 0)
                        {
                            if (!OfflineMode)
                            {
                                RegisterNewUpdatesAvailable();

                                SendNewDownloadMailNotification();
                            }
                        }
                        else
                        {
                            // This branch reports Finished directly, since the nested check was
                            // told not to.
                            string message = Resources.RES_LOG_NoUpdatesReturnedFromWebService;

                            LogHandler.Trace("Ixriren Deployment Center v3.0",
                                "EngineManager",
                                message,
                                LogHandler.LogImportance.Critical);

                            myStatusManager.ReportStatus(new Status(
                               AutoUpdateStatus.Finished,
                               string.Empty,
                               0,
                               GetDeployUpdatesCount(),
                               GetLastDeployDate()));
                        }

                        if (!OfflineMode)
                        {
                            // Downloads happen only online. Offline deployment works with whatever
                            // was already downloaded.
                            DownloadUpdates(false);
                        }

                        // Deploy runs in both online and offline mode, after any download has
                        // completed. StopEngine can interrupt it through the abort flag.
                        Deploy(false);
                    }

                    // These final steps run on every successful check, whether or not the client
                    // was updated. They register updates again, report the status of the list,
                    // clean the list, dump the installed apps and optionally clean history.
                    RegisterNewUpdatesAvailable();

                    ReportWithUpdatesStatus(mUpdatesList.Updates);

                    CleanUpdateList();

                    mProductManager.DumpServerAppsList();

                    //Clean History
                    if (mAutoUpdateConfig.CleanHistoryConfig.AutomaticClean)
                    {
                        mAutoUpdateConfig.ExecuteHistoryClean(false);
                    }

                    // Opening with append set to false replaces the file each run. It ends up
                    // holding a single header line stamped with the current time in invariant
                    // culture.
                    StreamWriter sw = new StreamWriter(mAutoUpdateConfig.Path + @"Configuration\UpdateApprovals.xml", false);

                    // Escrever cabeçalho
                    sw.Write(@"Update Approvals @ " + DateTime.Now.ToString(CultureInfo.InvariantCulture));

                    sw.Close();
                }
            }
            #region Excepções Ocorridas durante a pesquisa
            catch (System.ServiceModel.EndpointNotFoundException ex)
            {
                myStatusManager.ReportStatus(new Status(
                    AutoUpdateStatus.ShowWarning,
                    Resources.RES_NoInternet,
                    0,
                    0,
                    String.Empty));

                LogHandler.HandledError(
                    "Ixriren Deployment Center v3.0",
                    Resources.RES_ERROR_SEARCHING_UPDATES,
                    ex);

                SaveState();
            }
            catch (System.ServiceModel.FaultException fEx)
            {
                // Same classification as in CheckForServiceUpdates. Here it applies to faults
                // raised after the nested check, because that call already catches its own
                // exceptions.
                string Code = fEx.Code.Name.ToUpper();
                if (Code == "TOO_MANY_CONCURRENT_REQUESTS")
                {
                    myStatusManager.ReportStatus(new Status(
                        AutoUpdateStatus.ShowWarning,
                        fEx.Message,
                        0,
                        0,
                        string.Empty));

                    LogHandler.HandledError(
                        "Ixriren Deployment Center v3.0",
                        Resources.RES_ERROR_SEARCHING_UPDATES,
                        fEx);

                    SaveState();
                }
                else
                {
                    myStatusManager.ReportStatus(new Status(
                        AutoUpdateStatus.ShowError,
                        Resources.RES_STATUS_Error_Executing_Service,
                        0,
                        0,
                        string.Empty));

                    LogHandler.HandledError(
                        "Ixriren Deployment Center v3.0",
                        Resources.RES_ERROR_SEARCHING_UPDATES,
                        fEx);

                    SaveState();
                }
            }
            catch (Exception ex)
            {
                myStatusManager.ReportStatus(new Status(
                    AutoUpdateStatus.ShowError,
                    Resources.RES_STATUS_Error_Executing_Service,
                    0,
                    0,
                    String.Empty));

                LogHandler.HandledError(
                    "Ixriren Deployment Center v3.0",
                    Resources.RES_ERROR_SEARCHING_UPDATES,
                    ex);

                SaveState();
            }
            #endregion
            finally
            {
                //change back process token to impersonate local service to be able to access local files
                EndImpersonation();
            }
        }

        /// <summary>
        /// Efectua tarefas necessárias para parar a execução de forma estável.
        /// </summary>
        public void StopEngine()
        {
            // The null check covers a dictionary that is set to null. In the constructor shown it
            // is always created.
            if (mDownloads != null)
            {
                foreach (KeyValuePair<string, DownloadManager> download in mDownloads)
                {
                    // Only non-null entries are cancelled, so a key registered without a manager
                    // is skipped.
                    if (download.Value != null)
                    {
                        download.Value.Cancel();
                    }
                }
            }

            // The abort flag is set only while a deployment is in progress. Because
            // CheckForServiceUpdates clears the flag, a stop request made between runs has no
            // effect on the next run.
            if (mDeploying)
            {
                mAbortDeployment = true;
            }
        }
        #endregion
    }
}
