#define CODE_ANALYSIS

using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Drarotro.AutoUpdate.Core.Communication;
using Drarotro.AutoUpdate.Core.Configuration;
using Drarotro.AutoUpdate.Core.Products;
using Drarotro.AutoUpdate.Engine.Deployment;
using Drarotro.AutoUpdate.Engine.Download;
using Drarotro.AutoUpdate.Engine.Entities;
using Drarotro.Hesiod.DataModel.Communication.Specific;
using Drarotro.Hesiod.Core.ProcessHelper;
using Drarotro.Platform.WebInstaller.Core.Properties;

namespace Drarotro.Platform.WebInstaller.Core
{
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Manages the deployment center interactions required to install
    /// a new installation.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Needs Refactor to Download and Install Managers")]
    public class DeploymentCenterManager
    {
        #region Delegates

        /// <summary>
        /// Status update event handler.
        /// </summary>
        public event EventHandler StatusUpdate;

        #region Download

        /// <summary>
        /// Download start event handler.
        /// </summary>
        public event EventHandler DownloadStart;

        /// <summary>
        /// Download finished event handler.
        /// </summary>
        public event EventHandler DownloadFinished;

        /// <summary>
        /// Download had an error event.
        /// </summary>
        public event EventHandler DownloadError;

        #endregion

        #region Install

        /// <summary>
        /// Install start event handler.
        /// </summary>
        public event EventHandler InstallStart;

        /// <summary>
        /// Install finished event handler.
        /// </summary>
        public event EventHandler InstallFinished;

        /// <summary>
        /// Install had an error event.
        /// </summary>
        public event EventHandler InstallError;

        #endregion

        #endregion

        #region Attributes

        private string _downloadPath;
        private Logger _logger;
        private int currUpdate;
        private int updateCount;
        private long lastUpdateDownloadedSize;
        private DateTime lastStatusUpdateTime;

        private AutoUpdateCommunicationManager aupCommMnanager;
        private AutoUpdateConfiguration dcenterConfig;
        private FamiliesList families;
        private UpdateList updateList;

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the download path.
        /// </summary>
        /// <value>The download path.</value>
        public string DownloadPath
        {
            get
            {
                return _downloadPath;
            }

            set
            {
                _downloadPath = value;
            }
        }

        /// <summary>
        /// Gets or sets the license ids for installation.
        /// </summary>
        /// <value>The licenses.</value>
        public List<string> Licenses { get; set; }

        /// <summary>
        /// Gets or sets the log to write information about the installation.
        /// </summary>
        /// <value>The log.</value>
        public Logger Log
        {
            get
            {
                return _logger;
            }

            set
            {
                _logger = value;
            }
        }

        /// <summary>
        /// Gets or sets the select type of installation to do.
        /// Default: 0 (Fresh Install).
        /// </summary>
        /// <value>The type of the install.</value>
        public int InstallType { get; set; }

        /// <summary>
        /// Gets or sets the license path.
        /// </summary>
        /// <value>The license path.</value>
        public string LicensePath { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether a restart is needed.
        /// </summary>
        /// <value><c>true</c> if restart needed; otherwise, <c>false</c>.</value>
        public bool RestartNeeded { get; set; }

        /// <summary>
        /// Gets the update count.
        /// </summary>
        /// <value>The update count.</value>
        public int UpdateCount
        {
            get
            {
                // -1 means SearchUpdates has not produced a list yet, which is different from 0
                // updates found.
                if (updateList == null)
                {
                    return -1;
                }

                return updateList.Updates.Count;
            }
        }

        /// <summary>
        /// Gets the DC path.
        /// </summary>
        /// <value>The DC path.</value>
        public string DCPath
        {
            get
            {
                return dcenterConfig.Path;
            }
        }

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="DeploymentCenterManager"/> class.
        /// </summary>
        /// <param name="log">The log.</param>
        public DeploymentCenterManager(Logger log)
        {
            RestartNeeded = false;
            Log = log;
        }

        /// <summary>
        /// Decrypts the license.
        /// </summary>
        /// <param name="licenseFile">The license file.</param>
        public void DecryptLicense(string licenseFile)
        {
            // The licence ids obtained here are sent to every service call and event, so this must
            // run before SearchUpdates.
            Licenses = DeploymentCenterHelper.DecryptLicense(licenseFile).ToList();
            LicensePath = licenseFile;
        }

        /// <summary>
        /// Initializes the deployment center connection.
        /// </summary>
        /// <param name="modulesConfig">The modules config.</param>
        public void InitializeDeploymentCenterConnection(XElement modulesConfig)
        {
            if (modulesConfig == null)
            {
                throw new ArgumentNullException("modulesConfig");
            }

            // Get local configuration for update settings that is in the product
            dcenterConfig = new AutoUpdateConfiguration();

            // The saved configuration file replaces the defaults only when the path is set and the
            // file exists.
            if (!string.IsNullOrEmpty(dcenterConfig.Path))
            {
                // Get the local settings that allow installing / updating modules
                string configPath = Path.Combine(
                                            dcenterConfig.Path,
                                            "Configuration",
                                            "AutoUpdateConfiguration.xml");

                if (File.Exists(configPath))
                {
                    dcenterConfig = AutoUpdateConfiguration.Load(configPath);
                }
            }

            // Pass the proxy info into the deployment center configuration
            DeploymentCenterHelper.SetProxySettings(modulesConfig, dcenterConfig);

            // Check to see if we are in debug mode, set the correct service url
            dcenterConfig.WebServiceURL = Environment.GetCommandLineArgs().Contains("-debug") ? modulesConfig.Attribute("deploymentCenterService_Debug").Value : modulesConfig.Attribute("deploymentCenterService").Value;

            // Get deployment center version
            dcenterConfig.Version = InstallationHelper.GetAppVersion("AWS100", "LE", "AUP");

            aupCommMnanager = new AutoUpdateCommunicationManager(this, Log, dcenterConfig.WebServiceURL, dcenterConfig.Version, dcenterConfig.ProxyConfig);
        }

        /// <summary>
        /// Searches the updates.
        /// </summary>
        /// <param name="modulesConfig">The modules config.</param>
        public void SearchUpdates(XContainer modulesConfig)
        {
            AppList appList = null;

            if (modulesConfig == null)
            {
                throw new ArgumentNullException("modulesConfig");
            }

            try
            {
                // StatusUpdate is raised without a null check, so a handler must be attached
                // before calling this.
                StatusUpdate(this, new StatusUpdateEventArgs(25, Resources.RES_PrepareUpdateList));

                // Get Products to update
                appList = GetListOfProductsToUpdate(modulesConfig, appList);

                // Get the list of available products
                families = aupCommMnanager.GetAvailableApplications(Licenses, dcenterConfig);

                Log.LogEvent(Resources.RES_ObtainingServiceMetadata);
                StatusUpdate(this, new StatusUpdateEventArgs(50, Resources.RES_CheckForAvailableApplications));

                updateList = aupCommMnanager.CheckForApplicationUpdates(Licenses, appList);

                // Remove updates that are cancelled.
                for (int i = 0; i < updateList.Updates.Count(); i++)
                {
                    UpdateList.UpdatesRow update = updateList.Updates[i];
                    // Cancelled is a string column. Only "true", in any case, removes the row.
                    if (update.Cancelled.Equals("true", StringComparison.OrdinalIgnoreCase))
                    {
                        updateList.Updates.RemoveUpdatesRow(update);
                        i--;
                    }
                }

                Log.LogEvent(Resources.RES_ObtainingUpdates);
                StatusUpdate(this, new StatusUpdateEventArgs(75, Resources.RES_LoadingAvailableApplications));
            }
            catch
            {
                // The rethrow keeps the original stack trace, and the finally block disposes
                // appList whether or not the search succeeded.
                throw;
            }
            finally
            {
                if (appList != null)
                {
                    appList.Dispose();
                    appList = null;
                }
            }
        }

        /// <summary>
        /// Gets the list of products to update.
        /// </summary>
        /// <param name="modulesConfig">The modules config.</param>
        /// <param name="appList">The app list.</param>
        /// <returns>AppList instance.</returns>
        private AppList GetListOfProductsToUpdate(
            XContainer modulesConfig,
            AppList appList)
        {
            appList = new AppList();

            // Only the first product element decides the family and line used to look up
            // configured modules. First() throws if modulesConfig has no product.
            var family = modulesConfig.Descendants("product")
                .Select(x => new
                {
                    family = x.Attribute("family").Value,
                    line = x.Attribute("line").Value
                }).First();

            // Each module takes family, line and minor from its parent element. A missing
            // attribute throws a NullReferenceException when the query is enumerated.
            var modules = modulesConfig.Descendants("module").Select(x => new
                {
                    family = x.Parent.Attribute("family").Value,
                    application = x.Attribute("name").Value,
                    line = x.Parent.Attribute("line").Value,
                    minor = x.Parent.Attribute("minor").Value
                });

            // Get AWS Version.
            Version awsVersion = Version.Parse(InstallationHelper.GetAppVersion("AWS100", "LE", "AWS"));
            // AWS and AUP are always reported with their installed versions, so the service is
            // checked for updates whatever modules are configured.
            appList.Applications.AddApplicationsRow(
                "AWS100",
                "AWS",
                string.Empty,
                "LE",
                awsVersion.Major.ToString(CultureInfo.InvariantCulture),
                awsVersion.Minor.ToString(CultureInfo.InvariantCulture),
                awsVersion.Build.ToString(CultureInfo.InvariantCulture));

            // Get AUP Version.
            Version aupVersion = Version.Parse(InstallationHelper.GetAppVersion("AWS100", "LE", "AUP"));
            appList.Applications.AddApplicationsRow(
                "AWS100",
                "AUP",
                string.Empty,
                "LE",
                aupVersion.Major.ToString(CultureInfo.InvariantCulture),
                aupVersion.Minor.ToString(CultureInfo.InvariantCulture),
                aupVersion.Build.ToString(CultureInfo.InvariantCulture));

            // Get Modules to Update
            var configuredModules = DeploymentCenterHelper.GetAlreadyConfiguredModules(dcenterConfig, family.family, family.line);

            foreach (var tempModule in modules)
            {
                // The name is built as FAMILY_LINE_APPLICATION in upper case. It has to match the
                // format returned by GetAlreadyConfiguredModules.
                string tempModuleFullName = string.Format(CultureInfo.InvariantCulture, "{0}_{1}_{2}",
                    tempModule.family.ToUpperInvariant(), tempModule.line.ToUpperInvariant(), tempModule.application.ToUpperInvariant());

                Version tempVersion = Version.Parse(InstallationHelper.GetAppVersion(tempModule.family, tempModule.line, tempModule.application));

                // Check if already configured
                if (configuredModules.Count() > 0)
                {
                    if (configuredModules.Contains(tempModuleFullName))
                    {
                        appList.Applications.AddApplicationsRow(
                            tempModule.family,
                            tempModule.application,
                            string.Empty,
                            tempModule.line,
                            tempVersion.Major.ToString(CultureInfo.InvariantCulture),
                            tempVersion.Minor.ToString(CultureInfo.InvariantCulture),
                            tempVersion.Build.ToString(CultureInfo.InvariantCulture));
                    }
                }
                else
                {
                    appList.Applications.AddApplicationsRow(
                            tempModule.family,
                            tempModule.application,
                            string.Empty,
                            tempModule.line,
                            tempVersion.Major.ToString(CultureInfo.InvariantCulture),
                            tempVersion.Minor.ToString(CultureInfo.InvariantCulture),
                            tempVersion.Build.ToString(CultureInfo.InvariantCulture));
                }
            }

            return appList;
        }

        /// <summary>
        /// Downloads all the packages required in the updates.
        /// </summary>
        public void DownloadUpdates()
        {
            // Checks if the folder exists
            if (!Directory.Exists(_downloadPath))
            {
                Directory.CreateDirectory(_downloadPath);
            }

            // Download all releases
            foreach (DataRow updateRow in updateList.Updates.Select(string.Empty, "InstallOrder ASC"))
            {
                UpdateList.UpdatesRow update = (UpdateList.UpdatesRow)updateRow;
                DownloadUpdate(update);
            }
        }

        /// <summary>
        /// Downloads the update.
        /// </summary>
        /// <param name="update">The update.</param>
        private void DownloadUpdate(UpdateList.UpdatesRow update)
        {
            string file = string.Empty;
            string moduleDescription = InstallationHelper.GetModuleDescription(update);

            Log.LogEvent(string.Format(
                CultureInfo.InvariantCulture,
                Resources.RES_DownloadingModule,
                moduleDescription));

            StatusUpdate(this, new StatusUpdateEventArgs(0, moduleDescription));

            // FirstOrDefault can return null when a release has no server row, and the next line
            // would then throw.
            var server = (UpdateList.UpdateServersRow)updateList.UpdateServers.Select(
                string.Format(
                    CultureInfo.InvariantCulture,
                    "ReleaseID = '{0}'",
                    update.ReleaseID)).FirstOrDefault();

            // Set local variables
            string downloadUrl = server.PackageURL;
            string localFilePath = GetUpdateDownloadFolder(update);

            // Create file path
            file = Path.Combine(
                    localFilePath, Path.GetFileName(downloadUrl));

            // Check if the file already exist and has the correct checksum don't download
            bool fileExist = FileHelper.FileCheckSumIsOk(file, update.FileCheckSum);
            if (!fileExist)
            {
                DownloadWorkerTask(update, server, downloadUrl, localFilePath, file);
            }
        }

        /// <summary>
        /// Gets the update download folder.
        /// </summary>
        /// <param name="update">The update.</param>
        /// <returns>The path where to download updates.</returns>
        private string GetUpdateDownloadFolder(UpdateList.UpdatesRow update)
        {
            string localFilePath = string.Empty;

            // If release type is a requisite don't include the Revision
            if (update.UpdateType.Equals("Requisit", StringComparison.OrdinalIgnoreCase))
            {
                localFilePath = Path.Combine(
                    this._downloadPath,
                    update.Family,
                    update.Line,
                    update.Application);
            }
            else
            {
                // Other packages are stored by version. For example, Major 9, Minor 96 and
                // Revision 3 give the folder ...\Application\9.96.3.
                localFilePath = Path.Combine(
                    _downloadPath,
                    update.Family,
                    update.Line,
                    update.Application,
                    string.Join(".", update.Major, update.Minor, update.Revision));
            }

            return localFilePath;
        }

        /// <summary>
        /// Downloads the worker task.
        /// </summary>
        /// <param name="update">The update.</param>
        /// <param name="server">The server product.</param>
        /// <param name="downloadUrl">The download URL of the product.</param>
        /// <param name="localFilePath">The local file path.</param>
        /// <param name="file">The file location in disk.</param>
        private void DownloadWorkerTask(
            UpdateList.UpdatesRow update,
            UpdateList.UpdateServersRow server,
            string downloadUrl,
            string localFilePath,
            string file)
        {
            // Try to download product
            var notesUrl = server.PackageNotes;

            // Create the specific folder
            if (!Directory.Exists(localFilePath))
            {
                Directory.CreateDirectory(localFilePath);
            }

            // DownloadProduct runs on a pool thread, so DownloadStart, DownloadFinished and
            // StatusUpdate are raised from that thread and not the caller's.
            var downloadProduct = Task.Factory.StartNew(() => DownloadProduct(update, server, downloadUrl, localFilePath, file, notesUrl));
            var handleException = downloadProduct.ContinueWith(t =>
            {
                // t.Exception is an AggregateException, so it is unwrapped once to report the real
                // download fault to DownloadError.
                Exception ex = t.Exception;
                if (ex != null)
                {
                    if (ex.GetType().Equals(typeof(AggregateException)) && ex.InnerException != null)
                    {
                        ex = ex.InnerException;
                    }

                    this.DownloadError(this, new DownloadEventArgs(update)
                    {
                        Licenses = Licenses,
                        DownloadError = ex
                    });

                    // Rethrowing inside the continuation faults handleException. The Wait below
                    // then throws an AggregateException that wraps this exception, and that stops
                    // the DownloadUpdates loop.
                    throw ex;
                }

                Log.LogEvent(string.Format(
                    CultureInfo.InvariantCulture,
                    Resources.RES_DownloadedModule,
                    InstallationHelper.GetModuleDescription(update)));
            });

            // Waiting keeps each download synchronous, so packages arrive one at a time in
            // InstallOrder.
            handleException.Wait();
        }

        /// <summary>
        /// Downloads the product.
        /// </summary>
        /// <param name="update">The update.</param>
        /// <param name="server">The server.</param>
        /// <param name="downloadUrl">The download URL.</param>
        /// <param name="localFilePath">The local file path.</param>
        /// <param name="file">The file.</param>
        /// <param name="notesUrl">The notes URL.</param>
        private void DownloadProduct(UpdateList.UpdatesRow update, UpdateList.UpdateServersRow server, string downloadUrl, string localFilePath, string file, string notesUrl)
        {
            int requestTimeout = 5000;
            int retryCount = 2;

            using (Drarotro.AutoUpdate.Engine.Download.DownloadManager downloadManager = new DownloadManager(dcenterConfig.ProxyConfig))
            {
                downloadManager.RequestTimeout = requestTimeout; // 5 seconds
                downloadManager.RetryCount = retryCount;
                downloadManager.AppendFile = false;
                // The notes file is downloaded even when the package itself is not required, and
                // before the required check is made.
                downloadManager.Download(string.Empty, string.Empty, localFilePath, Path.GetFileName(notesUrl), notesUrl);

                // DownloadManager returns the exception instead of throwing it.
                if (downloadManager.Error != null)
                {
                    throw downloadManager.Error;
                }

                bool updateRequired = IsUpdateRequired(update, true);
                if (updateRequired)
                {
                    this.DownloadStart(this, new DownloadEventArgs(update)
                    {
                        Licenses = Licenses,
                        ServerId = server.ServerID
                    });

                    // Used to check the time for bandwidth.
                    lastStatusUpdateTime = DateTime.Now;

                    using (DownloadManager downloader = new DownloadManager(dcenterConfig.ProxyConfig))
                    {
                        // Download with AUP
                        downloader.DownloadingStatus += new Drarotro.AutoUpdate.Engine.Download.DownloadManager.DownloadingDelegate(Downloader_DownloadingStatus);
                        downloader.DownloadID = (string)update["application"];
                        downloader.RequestTimeout = requestTimeout;
                        downloader.RetryCount = retryCount;
                        // The notes download above uses AppendFile = false, while the package uses
                        // true. The package download appends to any partial file already in the
                        // folder.
                        downloader.AppendFile = true;
                        downloader.IgnoreReleaseIdOnDownloadPath = true;
                        downloader.Download(update.ProductID, update.ReleaseID, localFilePath, Path.GetFileName(downloadUrl), downloadUrl);

                        // DownloadManager returns the exception instead of throwing it.
                        if (downloader.Error != null)
                        {
                            throw downloader.Error;
                        }
                        else
                        {
                            // The checksum is checked after a reported success. A mismatched file
                            // is deleted, so the next run downloads it fresh instead of keeping a
                            // bad package.
                            if (!FileHelper.FileCheckSumIsOk(file, update.FileCheckSum.ToString()))
                            {
                                File.Delete(file);
                                throw new InvalidOperationException(Resources.RES_CheckSumFailedAfterDownload);
                            }
                        }
                    }
                }

                // DownloadFinished is raised whether or not the package download ran.
                // updateRequired tells the listener which case it was.
                DownloadFinished(
                    this,
                    new DownloadEventArgs(update, true, updateRequired, localFilePath, Path.GetFileName(notesUrl), Path.GetFileName(downloadUrl), Licenses));
            }
        }

        /// <summary>
        /// Updates the local configuration.
        /// </summary>
        /// <param name="modulesConfig">The deployment center modules.xml configuration.</param>
        /// <param name="installLocation">Installation Directory where things will be installed.</param>
        public void UpdateConfiguration(XContainer modulesConfig, string installLocation)
        {
            DeploymentCenterHelper.UpdateConfiguration(modulesConfig, installLocation, this.LicensePath, this.InstallType, ref _logger, ref dcenterConfig, ref families);
        }

        /// <summary>
        /// Installs the AWS updates in the updatelist.
        /// </summary>
        /// <param name="installLocation">Installation Directory where things will be installed.</param>
        /// <returns>true if all the required service updates were installed successfully.</returns>
        public bool InstallServiceUpdates(string installLocation)
        {
            // Stop service before installing, it will start ones the installation is complete
            ServiceHelper.ShutDownService("DRAROTROWindowsService");

            currUpdate = 0;
            // updateCount is set from the whole list and then lowered for each update that is not
            // required. It is the divisor for progress in both the service and the module
            // installs.
            updateCount = updateList.Updates.Count();

            // Order list of updates
            var orderdUpdates = updateList.Updates
                                    .AsEnumerable()
                                    .OrderBy(u => u.Family)
                                    .ThenBy(u => int.Parse(u.InstallOrder, CultureInfo.InvariantCulture))
                                    .ThenBy(u => u.Revision);

            foreach (var update in orderdUpdates)
            {
                if (!this.IsUpdateRequired(update, false))
                {
                    updateCount--;
                }
            }

            // Only AWS100 updates are installed here, in ascending numeric InstallOrder. Every
            // other family is left for InstallModuleUpdates.
            orderdUpdates = updateList.Updates
                                .AsEnumerable()
                                .Where(u => u.Family.Equals("AWS100", StringComparison.OrdinalIgnoreCase))
                                .OrderBy(u => int.Parse(u.InstallOrder, CultureInfo.InvariantCulture));

            bool beforeInstallRestart = true;
            foreach (var update in orderdUpdates)
            {
                // Check if package requires install
                if (this.IsUpdateRequired(update, false))
                {
                    if (!InstallServiceUpdate(installLocation, update))
                    {
                        // One failure makes the result false, but the remaining updates are still
                        // attempted.
                        beforeInstallRestart = false;
                    }
                }

                // Stop service before installing, it will start ones the installation is complete
                ServiceHelper.ShutDownService("DRAROTROWindowsService");
            }

            return beforeInstallRestart;
        }

        /// <summary>
        /// Executes the module updates.
        /// </summary>
        /// <param name="modulesConfig">The deployment center modules.xml configuration.</param>
        /// <param name="installLocation">Installation Directory where things will be installed.</param>
        public void InstallModuleUpdates(XElement modulesConfig, string installLocation)
        {
            StatusManager statusManager = new StatusManager(dcenterConfig.Path);
            var orderdUpdates = updateList.Updates
                                    .AsEnumerable()
                                    .Where(u => !u.Family.Equals("AWS100"))
                                    .OrderBy(u => u.Family)
                                    .ThenBy(u => int.Parse(u.InstallOrder, CultureInfo.InvariantCulture))
                                    .ThenBy(u => u.Revision);

            foreach (var update in orderdUpdates)
            {
                ExecuteModuleUpdate(modulesConfig, installLocation, statusManager, update);
            }

            // Updates 'Available Updates'. Set it back to empty.
            statusManager.ReportStatus(new Status(AutoUpdateStatus.Default, string.Empty, 0, 0, DateTime.Now.ToString(CultureInfo.InvariantCulture)));
            statusManager = null;

            // Dump DC Apps Cache
            ProductManager pm = new ProductManager();
            pm.DumpServerAppsList();
        }

        private void ExecuteModuleUpdate(XElement modulesConfig, string installLocation, StatusManager statusManager, UpdateList.UpdatesRow update)
        {
            string moduleDescription = InstallationHelper.GetModuleDescription(update);

            this.Log.LogEvent(string.Format(
                                                    CultureInfo.InvariantCulture,
                                                    Resources.RES_InstallingModule,
                                                    moduleDescription));

            // Check if package requires install
            if (this.IsUpdateRequired(update, false))
            {
                // Reports the progress of the installation.
                StatusUpdate(this, new StatusUpdateEventArgs((int)(((double)currUpdate / (double)updateCount) * 100), moduleDescription));
                currUpdate++;

                InstallUpdate(modulesConfig, installLocation, statusManager, update);
            }
        }

        /// <summary>
        /// Removes the products from download and install.
        /// </summary>
        /// <param name="productsToRemove">The products to remove.</param>
        /// <returns>Number of producs removed.</returns> 
        public int RemoveProductsFromDownloadAndInstall(IList<string> productsToRemove)
        {
            int updatesRemoved = 0;

            if (productsToRemove != null)
            {
                foreach (String product in productsToRemove)
                {
                    String productId = string.Empty;
                    int indexToRemove = -1;

                    for (int i = 0; i < updateList.Updates.Count; i++)
                    {
                        // The match is by substring, ignoring case, and only the first matching
                        // update is removed for each entry.
                        if (updateList.Updates[i].FullName.ToUpperInvariant().Contains(product.ToUpperInvariant()))
                        {
                            productId = updateList.Updates[i].ProductID;
                            indexToRemove = i;
                            updatesRemoved++;
                            break;
                        }
                    }

                    if (indexToRemove > -1)
                    {
                        // Found it. Remove the row from updates.
                        updateList.Updates.RemoveUpdatesRow(updateList.Updates[indexToRemove]);

                        int dependencyToRemove = -1;
                        for (int i = 0; i < updateList.UpdateDependencies.Count; i++)
                        {
                            // Only the first dependency row with this product id is removed.
                            if (updateList.UpdateDependencies[i].DepProductID.Equals(productId, StringComparison.OrdinalIgnoreCase))
                            {
                                dependencyToRemove = i;
                                break;
                            }
                        }

                        if (dependencyToRemove > -1)
                        {
                            updateList.UpdateDependencies.RemoveUpdateDependenciesRow(updateList.UpdateDependencies[dependencyToRemove]);
                        }
                    }
                }
            }

            return updatesRemoved;
        }

        /// <summary>
        /// Installs the update.
        /// </summary>
        /// <param name="modulesConfig">The modules config.</param>
        /// <param name="installLocation">The install location.</param>
        /// <param name="statusManager">The status manager.</param>
        /// <param name="update">The update.</param>
        private void InstallUpdate(
            XElement modulesConfig,
            string installLocation,
            StatusManager statusManager,
            UpdateList.UpdatesRow update)
        {
            // This is a hack that when both vol 1 and 2 update requires .net 3, you will only .net once in windows 7
            if (new Win32Api().IsWindows7OrGreater() && update.Application.Equals("FX.NET.35"))
            {
                new Win32Api().InstallDotNetFx3();
                return;
            }

            // Get Update Server
            var updateServer = (UpdateList.UpdateServersRow)updateList.UpdateServers.Select(
                string.Format(
                    CultureInfo.InvariantCulture,
                    "ReleaseID = '{0}'",
                    update.ReleaseID))[0];

            string localDownloadPath = GetUpdateDownloadFolder(update);

            // Side-by-Side installation
            string localFile = Path.Combine(localDownloadPath, Path.GetFileName(updateServer.PackageURL));
            string localFileNotes = Path.Combine(localDownloadPath, Path.GetFileName(updateServer.PackageNotes));

            this.InstallStart(this, new InstallEventArgs
            {
                LicenseIds = this.Licenses,
                ReleaseId = update.ReleaseID,
                ProductId = update.ProductID,
                ProductName = update.Application
            });

            var appDef = new ApplicationDefinition();
            appDef.Family = update.Family;
            appDef.Line = update.Line;
            appDef.Application = update.Application;
            appDef.InstallDir = installLocation;
            appDef.RelativePackagePath = InstallationHelper.GetInstallationVariable(modulesConfig, "RELATIVEPACKAGEPATH", true, appDef.Application);
            appDef.RelativeDayReleasePackagePath = @"Upgrade";
            appDef.InstallType = InstallTypeEnum.DbServer;
            appDef.ExtendedProperties = new Dictionary<string, string>();

            var deployMan = new DeployManager(
                string.Empty,
                ReleaseTypeHelper.GetReleaseType(update.ReleaseTypeID),
                SetupTypeHelper.GetSetupType(update.SetupType),
                dcenterConfig.Path,
                localFile,
                localFileNotes,
                update.FileCheckSum,
                appDef,
                string.Empty,
                string.Empty,
                null,
                statusManager);

            // AppServer is always targeted. DbServer is added only when InstallType is 0.
            deployMan.InstallTypes = new System.Collections.Generic.List<InstallTypeEnum>();
            deployMan.InstallTypes.Add(InstallTypeEnum.AppServer);

            // Checks to see whats the selected type of installaton.
            if (this.InstallType == 0)
            {
                deployMan.InstallTypes.Add(InstallTypeEnum.DbServer);
            }

            // Deploy runs outside the try, so its failures skip InstallError and the RestartNeeded
            // update in finally.
            deployMan.Deploy();

            try
            {
                deployMan.ValidateDeploy();

                this.InstallFinished(this, new InstallEventArgs
                {
                    LicenseIds = Licenses,
                    ReleaseId = update.ReleaseID,
                    ProductId = update.ProductID,
                    ProductName = update.Application
                });

                // The second argument is true when this deploy's reboot need differs from the
                // value RestartNeeded holds before finally updates it.
                Log.LogInstallEnd(true, !(this.RestartNeeded == deployMan.NeedToReboot), InstallationHelper.GetModuleDescription(update), string.Empty);
            }
            catch (Exception ex)
            {
                if (ex.InnerException == null)
                {
                    Log.LogInstallEnd(false, !(this.RestartNeeded == deployMan.NeedToReboot), InstallationHelper.GetModuleDescription(update), ex.Message + " | " + ex.StackTrace);
                }
                else
                {
                    Log.LogInstallEnd(false, !(this.RestartNeeded == deployMan.NeedToReboot), InstallationHelper.GetModuleDescription(update), ex.Message + " | " + ex.StackTrace + " || " + ex.InnerException.Message + " | " + ex.InnerException.StackTrace);
                }

                InstallError(this, new InstallEventArgs
                {
                    LicenseIds = Licenses,
                    ReleaseId = update.ReleaseID,
                    ProductId = update.ProductID,
                    InstallError = ex
                });

                // The rethrow stops InstallModuleUpdates, so later modules are not installed.
                throw;
            }
            finally
            {
                // RestartNeeded only latches from false to true. A later deploy that does not need
                // a reboot does not clear it.
                if (!this.RestartNeeded)
                {
                    this.RestartNeeded = deployMan.NeedToReboot;
                }
            }
        }

        /// <summary>
        /// Install the service updates.
        /// </summary>
        /// <param name="installLocation">Installation Directory where things will be installed.</param>
        /// <param name="update">The update to install.</param>
        /// <returns>true if the installation succeeded.</returns>
        private bool InstallServiceUpdate(string installLocation, UpdateList.UpdatesRow update)
        {
            // The placeholders are the ISS file, the log path and the InstallShield location id.
            string serviceParameter = "-s -f1\"{0}\" -f2\"{1}\" /L{2} /deleter"; // -s -f1"D:\DCTest\9.96\IS_setup.iss" -f2"DrarotroService.Log" /L1033

            bool beforeInstallRestart = false;

            string moduleDescription = InstallationHelper.GetModuleDescription(update);
            // Reports the progress of the installation.
            StatusUpdate(this, new StatusUpdateEventArgs((int)(((double)currUpdate / (double)updateCount) * 100), moduleDescription));
            currUpdate++;

            Log.LogEvent(string.Format(
                                                    CultureInfo.InvariantCulture,
                                                    Resources.RES_InstallingModule,
                                                    moduleDescription));

            var updateServer = (UpdateList.UpdateServersRow)updateList.UpdateServers.Select(
                string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "ReleaseID = '{0}'",
                    update.ReleaseID))[0];

            string localFile = Path.Combine(GetUpdateDownloadFolder(update), Path.GetFileName(updateServer.PackageURL));
            string extractedReleasePath = InstallationHelper.UnzipRelease(localFile, GetUpdateDownloadFolder(update));

            InstallStart(this, new InstallEventArgs
            {
                LicenseIds = Licenses,
                ReleaseId = update.ReleaseID,
                ProductId = update.ProductID
            });

            // Create ISS File to deploy AWS.
            string modifiedIssFile = InstallationHelper.GenerateIss(installLocation, update.Application, "Unico", extractedReleasePath);

            // Set paratemters to start installshield setup.exe
            string parameters = string.Format(
                    CultureInfo.InvariantCulture,
                    serviceParameter,
                    modifiedIssFile,
                    Path.Combine(extractedReleasePath, "IS_setup.Log"),
                    LocationHelper.InstallshieldLocationId);

            int installResult = ProcessHelper.ExecuteSyncCommand(
                Path.Combine(extractedReleasePath, @"Unico\setup.exe"),
                parameters)
                ;

            string errorDesc = string.Empty;

            // The old value is saved so the log can record whether this setup changed the restart
            // state.
            beforeInstallRestart = RestartNeeded;
            bool restart = false;
            bool installSucessful = InstallationHelper.ValidateInstallShieldDeploy(
                Path.Combine(extractedReleasePath, "IS_setup.Log"),
                installResult,
                ref restart,
                out errorDesc);

            // Like InstallUpdate, this only latches RestartNeeded from false to true, so a false here
            // keeps a restart requested earlier.
            RestartNeeded = RestartNeeded || restart;

            // Remove the Temporary ISS file
            File.Delete(modifiedIssFile);

            // Log event.
            Log.LogInstallEnd(installSucessful, !(beforeInstallRestart == RestartNeeded), InstallationHelper.GetModuleDescription(update), errorDesc);

            if (!installSucessful)
            {
                InstallError(this, new InstallEventArgs
                {
                    LicenseIds = Licenses,
                    ReleaseId = update.ReleaseID,
                    ProductId = update.ProductID,
                    InstallError = new InvalidOperationException(errorDesc)
                });
            }
            else
            {
                InstallFinished(this, new InstallEventArgs
                {
                    LicenseIds = Licenses,
                    ReleaseId = update.ReleaseID,
                    ProductId = update.ProductID,
                    ProductName = update.Application
                });
            }

            return installSucessful;
        }

        /// <summary>
        /// Handler for the Download Status event.
        /// </summary>
        /// <param name="productID">The product ID.</param>
        /// <param name="releaseID">The release ID.</param>
        /// <param name="downloadID">The download ID.</param>
        /// <param name="percentComplete">The estimated percent complete.</param>
        /// <param name="bytesTransferred">The current number of bytes transferred.</param>
        /// <param name="totalBytes">The total number of bytes to transfer.</param>
        private void Downloader_DownloadingStatus(string productID, string releaseID, string downloadID, int percentComplete, long bytesTransferred, long totalBytes)
        {
            // Progress callbacks carry only product and release ids. A row that matches neither
            // still gets a percentage update, just without a description or speed.
            var currentRow = updateList.Updates.Where(x => x.ProductID.Equals(productID) && x.ReleaseID.Equals(releaseID))
                            .FirstOrDefault();

            if (currentRow != null)
            {
                string update = InstallationHelper.GetModuleDescription(currentRow);

                DateTime currentTime = DateTime.Now;
                // The speed is recomputed only when more than 100 ms have passed since the last
                // report. Faster callbacks forward just the percentage, which keeps the rate from
                // being divided by a near-zero interval.
                if ((currentTime - lastStatusUpdateTime).TotalMilliseconds > 100)
                {
                    var totalTime = currentTime - lastStatusUpdateTime;
                    double totalTimeSeconds = totalTime.TotalSeconds;
                    // totalBytes + bytesTransferred is used as the running position and diffed
                    // against the value saved at the last report. For example, 2,000,000 then
                    // 2,300,000 over 0.25 s gives 300,000 bytes, so 1,200,000 B/s, shown as
                    // 1171kb/s.
                    long sizeDownloaded = (totalBytes + bytesTransferred) - lastUpdateDownloadedSize;

                    // The rate is truncated to int. A negative sizeDownloaded, such as when a new
                    // download starts below the saved size, gives a negative rate.
                    int bytesPerSec = (int)Math.Floor(sizeDownloaded / totalTimeSeconds);
                    lastUpdateDownloadedSize = totalBytes + bytesTransferred;
                    // Both the saved size and the time are reset here, so the next rate covers
                    // only the bytes since this report.
                    lastStatusUpdateTime = DateTime.Now;

                    StatusUpdate(this, new StatusUpdateEventArgs(percentComplete, update + " - " + (bytesPerSec / 1024).ToString("0", CultureInfo.CurrentCulture) + "kb/s"));
                }
                else
                {
                    StatusUpdate(this, new StatusUpdateEventArgs(percentComplete));
                }
            }
            else
            {
                // With no matching row there is no module description or speed, so only the
                // percentage is reported.
                StatusUpdate(this, new StatusUpdateEventArgs(percentComplete));
            }
        }

        /// <summary>
        /// Checks if the update is required.
        /// </summary>
        /// <param name="update">The update.</param>
        /// <param name="forDownload">To ommit package checks.</param>
        /// <returns>true if required to install update / download.</returns>
        private bool IsUpdateRequired(UpdateList.UpdatesRow update, bool forDownload)
        {
            // Get Release Type
            var releaseType = ReleaseTypeHelper.GetReleaseType(update.ReleaseTypeID);

            // If releasetype is update, override results
            if (releaseType == ReleaseType.Update)
            {
                Version installVersion = Version.Parse(InstallationHelper.GetAppVersion(update.Family, update.Line, update.Application));
                Version updateVersion = Version.Parse(string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}", update.Major, update.Minor, update.Revision));

                return installVersion < updateVersion;
            }

            // If releasetype is requisite
            if (releaseType == ReleaseType.Requisite)
            {
                // Get requisite Server row.
                var requisiteServerRow = (UpdateList.UpdateServersRow)updateList.UpdateServers.Select(
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "ReleaseID = '{0}'",
                        update.ReleaseID)).FirstOrDefault();

                // Requistes are always in DiskImage.
                string localFilePath = GetUpdateDownloadFolder(update);

                // Create file path
                string localDownloadFileLocation = Path.Combine(localFilePath, Path.GetFileName(requisiteServerRow.PackageURL));
                string localDownloadNotesLocation = Path.Combine(localFilePath, Path.GetFileName(requisiteServerRow.PackageNotes));

                // If don't exist extracted release, we need to install it.
                DeployManager requisiteDeployer = new DeployManager(
                                          string.Empty,
                                          ReleaseType.Requisite,
                                          SetupTypeHelper.GetSetupType(update.SetupType),
                                          dcenterConfig.Path,
                                          localDownloadFileLocation,
                                          localDownloadNotesLocation,
                                          update.FileCheckSum,
                                          null,
                                          string.Empty,
                                          string.Empty,
                                          null,
                                          null);

                requisiteDeployer.InstallTypes = new System.Collections.Generic.List<InstallTypeEnum>();
                requisiteDeployer.InstallTypes.Add(InstallTypeEnum.AppServer);

                // Checks to see whats the selected type of installaton.
                if (this.InstallType == 0)
                {
                    requisiteDeployer.InstallTypes.Add(InstallTypeEnum.DbServer);
                }

                // Requisites are checked by asking DeployManager to validate their deploy. The
                // result of that check is taken as the answer.
                bool installReq = requisiteDeployer.ValidateDeploy();

                if (new Win32Api().IsWindows7OrGreater() && update.Application.Equals("FX.NET.35"))
                {
                    // On Windows 7 or later FX.NET.35 is never downloaded, because InstallUpdate
                    // enables the OS feature instead.
                    if (forDownload)
                    {
                        installReq = false;
                    }
                }

                return installReq;
            }

            // Any other release type is always treated as required.
            return true;
        }
    }
}
