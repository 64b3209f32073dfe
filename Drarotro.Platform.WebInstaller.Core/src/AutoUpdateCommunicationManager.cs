namespace Drarotro.Platform.WebInstaller.Core
{
  #region Usings

  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Threading.Tasks;
  using Drarotro.AutoUpdate.Core.Configuration;
  using Drarotro.AutoUpdate.Engine.Communication;
  using Drarotro.Hesiod.DataModel.Communication.Base;
  using Drarotro.Hesiod.DataModel.Communication.Specific;

  #endregion

  /// <summary>
  /// WebService contracts handler
  /// </summary>
  public class AutoUpdateCommunicationManager
  {
    private DeploymentCenterManager _deploymentCenterManager;
    private WebServiceManager _wserviceManager;

    private Logger Log { get; set; }

    /// <summary>
    /// Pending download report IDs, keyed by product ID joined to release ID. Each entry is added
    /// when a download start is reported and removed once its finish or error has been reported.
    /// </summary>
    private List<KeyValuePair<string, string>> _downloadIDs = new List<KeyValuePair<string, string>>();
    /// <summary>
    /// Pending installation report IDs, keyed the same way. Entries are added on install start and
    /// removed on finish or error.
    /// </summary>
    private List<KeyValuePair<string, string>> _installIDs = new List<KeyValuePair<string, string>>();
    /// <summary>
    /// The last report queued. The web service manager's calls must not overlap, so each report
    /// runs after the one before it, in the order the events came.
    /// </summary>
    private Task _reports = Task.FromResult(0);

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="dcm">installer manager</param>
    /// <param name="log">To log errors in tasks</param>
    /// <param name="webServiceUrl">DC web service url</param>
    /// <param name="clientVersion">DCClient web application version</param>
    /// <param name="proxyConfig">Proxy configurations</param>
    public AutoUpdateCommunicationManager(DeploymentCenterManager dcm, Logger log, String webServiceUrl, String clientVersion, ProxyConfiguration proxyConfig)
    {
      if (dcm == null)
      {
        throw new ArgumentNullException("dcm");
      }
      if (webServiceUrl == null)
      {
        throw new ArgumentNullException("webServiceUrl");
      }
      if (clientVersion == null)
      {
        throw new ArgumentNullException("clientVersion");
      }
      if (proxyConfig == null)
      {
        throw new ArgumentNullException("proxyConfig");
      }
      if (log == null)
      {
        throw new ArgumentNullException("log");
      }

      this._wserviceManager = new WebServiceManager(webServiceUrl, clientVersion, false, proxyConfig);
      this._deploymentCenterManager = dcm;
      this.Log = log;

      // The handlers run on the event raiser's thread, but every report is sent from a background
      // task, so the raiser never waits on the web service.
      this._deploymentCenterManager.DownloadError += this._deploymentCenterManager_DownloadError;
      this._deploymentCenterManager.DownloadFinished += this._deploymentCenterManager_DownloadFinished;
      this._deploymentCenterManager.DownloadStart += this._deploymentCenterManager_DownloadStart;
      this._deploymentCenterManager.InstallError += this._deploymentCenterManager_InstallError;
      this._deploymentCenterManager.InstallFinished += this._deploymentCenterManager_InstallFinished;
      this._deploymentCenterManager.InstallStart += this._deploymentCenterManager_InstallStart;
    }

    /// <summary>
    /// The events are only unhooked when the finalizer runs. The subscriptions keep this object
    /// reachable from the deployment manager, so that happens only once the manager itself can be
    /// collected.
    /// </summary>
    ~AutoUpdateCommunicationManager()
    {
      this._deploymentCenterManager.DownloadFinished -= this._deploymentCenterManager_DownloadFinished;
      this._deploymentCenterManager.DownloadError -= this._deploymentCenterManager_DownloadError;
      this._deploymentCenterManager.DownloadStart -= this._deploymentCenterManager_DownloadStart;
      this._deploymentCenterManager.InstallError -= this._deploymentCenterManager_InstallError;
      this._deploymentCenterManager.InstallFinished -= this._deploymentCenterManager_InstallFinished;
      this._deploymentCenterManager.InstallStart -= this._deploymentCenterManager_InstallStart;

      this._wserviceManager = null;
      this._deploymentCenterManager = null;
    }

    #region Methods

    /// <summary>
    /// Start's communication with the DC Server to check for short term soluction updates
    /// considering the list of applications provided and returns a list of the updates available
    /// </summary>
    /// <param name="licenseIds">Products license IDs</param>
    /// <param name="applicationListToUpdate">List of the applications to check updates for</param>
    /// <returns>List of updates available</returns>
    public UpdateList CheckForApplicationUpdates(IList<string> licenseIds, AppList applicationListToUpdate)
    {
      // The license IDs are copied to a List because the web service manager takes a List, not an
      // IList. No groups and no adoption level are sent.
      return this._wserviceManager.CheckForApplicationUpdates(licenseIds.ToList<string>(), null, applicationListToUpdate, AdoptionLevel.NotSend);
    }

    /// <summary>
    /// Start's communication with the DC Server to retrieve the available applications considering the license ids provided
    /// </summary>
    /// <param name="licenseIds">Products license ids</param>
    /// <param name="autoUpdateConfig">AutoUpdate configurations</param>
    /// <returns>Family and Line properties needed to call CheckForApplicationUpdates</returns>
    public FamiliesList GetAvailableApplications(IList<string> licenseIds, AutoUpdateConfiguration autoUpdateConfig)
    {
      return this._wserviceManager.GetAvailableApplications(licenseIds.ToList<string>(), autoUpdateConfig);
    }

    /// <summary>
    /// Called when a download fails
    /// </summary>
    /// <param name="licenseIDs">all avaiable licenseIDs</param>
    /// <param name="productID">id of the product receiving the update</param>
    /// <param name="releaseID">id of the update being downloaded</param>
    /// <param name="ex">exception that the download produced</param>
    private void NotifyDownloadError(List<string> licenseIDs, string productID, string releaseID, Exception ex)
    {
      this.Report(() =>
      {
        // The key is plain concatenation with no separator. So product "A1" with release "2" and
        // product "A" with release "12" both give "A12" and would pick up each other's download
        // ID.
        var id = this._downloadIDs.Where(x => x.Key.Equals(productID + releaseID)).FirstOrDefault();
        // FirstOrDefault on a KeyValuePair returns a pair with a null key and value when nothing
        // matches. The error is sent after the start report, so its ID is stored unless that
        // report failed.
        if (!id.Equals(new KeyValuePair<string, string>()))
        {
          this._wserviceManager.NotifyDownloadError(licenseIDs, productID, releaseID, id.Value, ex);
          // The pair is removed so a later report for the same product and release cannot reuse
          // this download ID.
          this._downloadIDs.Remove(id);
        }
      }).ContinueWith(r =>
      {
        // The continuation runs whether the task succeeds or faults, so exceptions from the web
        // call are logged instead of being left unobserved.
        TaskHelper.LogTaskException(this.Log, r);
      });
    }

    /// <summary>
    /// Called when the download of an update finishes or when the product being updated already has a newer version of the update
    /// </summary>
    /// <param name="licenseIDs">all avaiable licenseIDs</param>
    /// <param name="productID">id of the product receiving the update</param>
    /// <param name="releaseID">id of the update being downloaded</param>
    private void NotifyDownloadFinished(List<string> licenseIDs, string productID, string releaseID)
    {
      this.Report(() =>
      {
        // This runs after the start report. If that report failed, no ID is found and the
        // finish is not reported.
        var id = this._downloadIDs.Where(x => x.Key.Equals(productID + releaseID)).FirstOrDefault();
        if (!id.Equals(new KeyValuePair<string, string>()))
        {
          this._wserviceManager.NotifyDownloadFinished(licenseIDs, id.Value);
          this._downloadIDs.Remove(id);
        }
      }).ContinueWith(r =>
      {
        TaskHelper.LogTaskException(this.Log, r);
      });
    }

    /// <summary>
    /// Called when a product's server downloads and update
    /// </summary>
    /// <param name="licenseIDs">all avaiable licenseIDs</param>
    /// <param name="productID">id of the product receiving the update</param>
    /// <param name="releaseID">id of the update being installed</param>
    /// <param name="serverID">id of the product's server being updated</param>
    private void NotifyDownloadStarted(List<string> licenseIDs, string productID, string releaseID, string serverID)
    {
      this.Report(() =>
      {
        // The web service returns the download ID that the finish and error reports must quote
        // later.
        var downloadID = this._wserviceManager.NotifyDownloadStarted(licenseIDs, releaseID, serverID);
        // The reports run one at a time, so the shared list is not changed concurrently.
        _downloadIDs.Add(new KeyValuePair<string, string>(productID + releaseID, downloadID));
      }).ContinueWith(r =>
      {
        TaskHelper.LogTaskException(this.Log, r);
      });
    }

    /// <summary>
    /// Called when a product fails to install an update
    /// </summary>
    /// <param name="licenseIDs">all avaiable licenseIDs</param>
    /// <param name="productID">id of the product receiving the update</param>
    /// <param name="releaseID">id of the update being downloaded</param>
    /// <param name="ex">exception that occured</param>
    private void NotifyInstallationError(List<string> licenseIDs, string productID, string releaseID, Exception ex)
    {
      this.Report(() =>
      {
        // The lookup uses the install list, not the download list, so an install report never
        // consumes a download ID.
        var id = this._installIDs.Where(x => x.Key.Equals(productID + releaseID)).FirstOrDefault();
        if (!id.Equals(new KeyValuePair<string, string>()))
        {
          this._wserviceManager.NotifyInstallationError(licenseIDs, id.Value, ex);
          this._installIDs.Remove(id);
        }
      }).ContinueWith(r =>
      {
        TaskHelper.LogTaskException(this.Log, r);
      });
    }

    /// <summary>
    /// Called when a product is finished installing an update or when the product being updated already has a newer version of the update
    /// </summary>
    /// <param name="licenseIDs">all avaiable licenseIDs</param>
    /// <param name="productID">id of the product receiving the update</param>
    /// <param name="releaseID">id of the update being installed</param>
    private void NotifyInstallationFinished(List<string> licenseIDs, string productID, string releaseID)
    {
      this.Report(() =>
      {
        var id = this._installIDs.Where(x => x.Key.Equals(productID + releaseID)).FirstOrDefault();
        if (!id.Equals(new KeyValuePair<string, string>()))
        {
          // Both finish and error reports remove the entry, so only the first of them for a given
          // key is sent.
          this._wserviceManager.NotifyInstallationFinished(licenseIDs, id.Value);
          this._installIDs.Remove(id);
        }
      }).ContinueWith(r =>
      {
        TaskHelper.LogTaskException(this.Log, r);
      });
    }

    /// <summary>
    /// Called when a product is about to install an update
    /// </summary>
    /// <param name="licenseIDs">all avaiable licenseIDs</param>
    /// <param name="productID">id of the product receiving the update</param>
    /// <param name="releaseID">id of the update being installed</param>
    private void NotifyInstallationStarted(List<string> licenseIDs, string productID, string releaseID)
    {
      this.Report(() =>
      {
        // The ID returned here is what the finish and error reports for this product and release
        // must send.
        var installID = this._wserviceManager.NotifyInstallationStarted(licenseIDs, releaseID);
        _installIDs.Add(new KeyValuePair<string, string>(productID + releaseID, installID));
      }).ContinueWith(r =>
      {
        TaskHelper.LogTaskException(this.Log, r);
      });
    }
    #endregion

    /// <summary>
    /// Queues a report on a background task, after the reports queued before it.
    /// </summary>
    private Task Report(Action report)
    {
      lock (this._installIDs)
      {
        return this._reports = this._reports.ContinueWith(r => report());
      }
    }

    #region Events

    void _deploymentCenterManager_InstallStart(object sender, EventArgs e)
    {
      // This is a direct cast. If the raiser passes any other EventArgs type, an
      // InvalidCastException is thrown on the raiser's thread.
      var installE = (InstallEventArgs)e;
      this.NotifyInstallationStarted(installE.LicenseIds.ToList<string>(), installE.ProductId, installE.ReleaseId);
    }

    void _deploymentCenterManager_InstallError(object sender, EventArgs e)
    {
      var installE = (InstallEventArgs)e;
      this.NotifyInstallationError(installE.LicenseIds.ToList<string>(), installE.ProductId, installE.ReleaseId, installE.InstallError);
    }

    void _deploymentCenterManager_InstallFinished(object sender, EventArgs e)
    {
      var installE = (InstallEventArgs)e;
      this.NotifyInstallationFinished(installE.LicenseIds.ToList<string>(), installE.ProductId, installE.ReleaseId);
    }

    void _deploymentCenterManager_DownloadStart(object sender, EventArgs e)
    {
      // The download events carry their license IDs in Licenses rather than LicenseIds, plus the
      // server ID that only the start report uses.
      var installE = (DownloadEventArgs)e;
      this.NotifyDownloadStarted(installE.Licenses.ToList<string>(), installE.ProductId, installE.ReleaseId, installE.ServerId);
    }

    void _deploymentCenterManager_DownloadError(object sender, EventArgs e)
    {
      var installE = (DownloadEventArgs)e;
      this.NotifyDownloadError(installE.Licenses.ToList<string>(), installE.ProductId, installE.ReleaseId, installE.DownloadError);
    }

    void _deploymentCenterManager_DownloadFinished(object sender, EventArgs e)
    {
      var installE = (DownloadEventArgs)e;
      this.NotifyDownloadFinished(installE.Licenses.ToList<string>(), installE.ProductId, installE.ReleaseId);
    }

    #endregion
  }
}
