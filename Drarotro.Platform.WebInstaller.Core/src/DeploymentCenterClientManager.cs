/*
 * Checks for and installs updates of the deployment center client, server and modules. The
 * constructor takes the family and line of the first configured module and sets static
 * ServiceWorkingThread options. SearchUpdates counts the apps that are missing or outdated and
 * publishes the count in UpdateCount. InstallModuleUpdates installs the server apps matching that
 * family and line, one per request, and InstallServiceUpdates runs the silent setups for the
 * service packages. The install methods share totalAppCount and appCount to compute the progress
 * percentage sent through StatusUpdate, and merge each install's restart request into
 * RestartNeeded.
 */
namespace Drarotro.Platform.WebInstaller.Core
{
  #region Using

  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using System.IO;
  using System.Linq;
  using System.ServiceProcess;
  using System.Threading;
  using System.Xml.Linq;

  using Drarotro.AutoUpdate.Core;
  using Drarotro.AutoUpdate.Core.ServiceContracts;
  using Drarotro.AutoUpdateClient.Core;
  using Drarotro.AutoUpdateClient.Engine;
  using Drarotro.Hesiod.Core.ProcessHelper;
  using Drarotro.Hesiod.DataModel.Communication.Specific;

  #endregion

  /// <summary>
  /// Class responsible for controling the DC Client and Server install. 
  /// </summary>
  public class DeploymentCenterClientManager
  {
    #region Events

    /// <summary>
    /// Raised with a StatusUpdateEventArgs holding a progress percentage and a text for the current
    /// step.
    /// </summary>
    public event EventHandler StatusUpdate;

    #endregion

    #region Variables

    private CommunicationServer wksManager;
    private string currentFamily;
    private string currentLine;
    /// <summary>
    /// Number of apps counted as needing work; it is the denominator of every progress percentage.
    /// </summary>
    private int totalAppCount;
    /// <summary>
    /// Number of apps already reported through StatusUpdate. With appCount 1 and totalAppCount 4,
    /// the next report shows (1 / 4) * 100 = 25.
    /// </summary>
    private int appCount;

    #endregion

    /// <summary>
    /// Gets false when the instalations do not need to restart the DC.
    /// </summary>
    public bool RestartNeeded { get; set; }

    public Logger Log { get; set; }

    /// <summary>
    /// Gets o sets <code>true</code> when one app
    /// needs to be installed.
    /// </summary>
    public bool OneApp { get; set; }

    /// <summary>
    /// Stays -1 after construction until SearchUpdates runs. SearchUpdates sets it in a finally
    /// block, so it is set even when the search throws. InstallModuleUpdates sets it to 0.
    /// </summary>
    public int UpdateCount { get; set; }

    public bool IsServer { get; set; }

    /// <summary>
    /// Constructor for the updates client manager
    /// </summary>
    /// <param name="modulesConfig"></param>
    /// <param name="server"></param>
    /// <param name="serverFolder"></param>
    public DeploymentCenterClientManager(XContainer modulesConfig, Logger log, bool server, string serverFolder)
    {
      if (modulesConfig == null)
      {
        throw new ArgumentNullException("modulesConfig");
      }
      RestartNeeded = false;
      OneApp = false;
      this.Log = log;
      this.IsServer = server;
      wksManager = new CommunicationServer();
      wksManager.IncludeOutDatedAppsInNewAppsRequest = true;
      // These are static members, so the settings apply to every user of ServiceWorkingThread in
      // the process, not just this instance.
      ServiceWorkingThread.isServer = server;
      ServiceWorkingThread.UseImpersonation = false;

      if (!server)
      {
        ServiceWorkingThread.ServerLocation = serverFolder;
      }

      // Family and line are read from the parent of the first module element. ToList()[0] throws
      // when the config has no module element, and reading .Value throws when either attribute is
      // missing.
      var firstModule = modulesConfig.Descendants("module").Select(x => new { Family = x.Parent.Attribute("family").Value, Line = x.Parent.Attribute("line").Value }).ToList()[0];

      this.currentFamily = firstModule.Family;
      this.currentLine = firstModule.Line;
      this.UpdateCount = -1;
    }

    /// <summary>
    /// Search for available updates for DC Client application
    /// and DC Server application.
    /// </summary>
    public void SearchUpdates(string dcenterPath)
    {
      try
      {
        // Version.Parse throws on a string it cannot parse. The finally block still copies the
        // partial count into UpdateCount.
        var deploymentCServerVersion = Version.Parse(InstallationHelper.GetAppVersion("AWS100", "LE", "AWS"));
        var deploymentCClientVersion = Version.Parse(InstallationHelper.GetAppVersion("AWS100", "LE", "AUC"));

        if (this.StatusUpdate != null)
        {
          this.StatusUpdate(this, new StatusUpdateEventArgs(100, Properties.Resources.RES_SearchingServer));
        }
        this.totalAppCount = 0;
        this.appCount = 0;

        // Version 0.0.0 means the app is not installed.
        if (deploymentCServerVersion.Equals(new Version(0, 0, 0)))
        {
          this.totalAppCount++;
        }

        if (deploymentCClientVersion.Equals(new Version(0, 0, 0)))
        {
          this.totalAppCount++;
        }

        // If either app is missing, the search stops here, so UpdateCount is 1 or 2 and counts
        // only the missing apps. Example: server missing and client installed gives 1.
        if (this.totalAppCount > 0)
        {
          return;
        }

        if (IsServer)
        {
          ServiceWorkingThread.DeploymentCenterInstallDir = dcenterPath;
        }

        this.wksManager.IncludeOutDatedAppsInNewAppsRequest = true;
        ServiceWorkingThread.AvailableApplications = PersistenceHelper.LoadSettingsFromCurrentInstallation();
        // Search for Server apps
        KeyValuePair<ServerAppsList, FamiliesList> updatesList = this.wksManager.GetNewServerApps(null);

        foreach (var updateApp in updatesList.Key.OrderBy((p) => { return p.InstallOrder; }))
        {
          // The Install flag is cleared here; the search only counts the matching apps and does
          // not mark any of them for install.
          updateApp.Install = false;

          if (updateApp.Family.Equals(this.currentFamily, StringComparison.OrdinalIgnoreCase) && updateApp.Line.Equals(this.currentLine, StringComparison.OrdinalIgnoreCase))
          {
            this.totalAppCount++;
          }
        }

        var deploymentCServerLocalVersion = Version.Parse(InstallationHelper.GetServerAppVersion("WindowsService100", ServiceWorkingThread.ServerLocation, "LE", "AWS"));
        // A setup in the server folder that is newer than the installed server counts as one more
        // update.
        if (deploymentCServerVersion < deploymentCServerLocalVersion)
        {
          this.totalAppCount++;
        }

        if (this.IsServer)
        {
          // On a server the client is compared with the setup under the SYSTEMINSTALLDIR service
          // variable. On a workstation it is compared with the setup under ServerLocation.
          var deploymentCClientServerVersion = Version.Parse(InstallationHelper.GetServerAppVersion("WindowsService100", InstallationHelper.GetWindowsServiceVariable("SYSTEMINSTALLDIR"), "LE", "AUC"));
          if (deploymentCClientVersion < deploymentCClientServerVersion)
          {
            this.totalAppCount++;
          }
        }
        else
        {
          var deploymentCClientLocalVersion = Version.Parse(InstallationHelper.GetServerAppVersion("WindowsService100", ServiceWorkingThread.ServerLocation, "LE", "AUC"));
          if (deploymentCClientVersion < deploymentCClientLocalVersion)
          {
            this.totalAppCount++;
          }
        }
      }
      finally
      {
        this.UpdateCount = this.totalAppCount;
      }
    }

    /// <summary>
    /// Install DC Client updates from DC Server.
    /// </summary>
    public void InstallModuleUpdates(string dcenterPath)
    {
      var installUpdate = false;

      if (IsServer)
      {
        ServiceWorkingThread.DeploymentCenterInstallDir = dcenterPath;
      }

      this.wksManager.IncludeOutDatedAppsInNewAppsRequest = true;
      // Search for Server apps
      KeyValuePair<ServerAppsList, FamiliesList> updatesList = this.wksManager.GetNewServerApps(null);

      foreach (var updateApp in updatesList.Key.OrderBy((p) => { return p.InstallOrder; }))
      {
        updateApp.Install = false;

        // Only apps whose family and line match the first configured module, ignoring case, are
        // marked. Each one is added to totalAppCount on top of any count left by SearchUpdates.
        if (updateApp.Family.Equals(this.currentFamily, StringComparison.OrdinalIgnoreCase) && updateApp.Line.Equals(this.currentLine, StringComparison.OrdinalIgnoreCase))
        {
          updateApp.Install = true;
          installUpdate = true;
          this.totalAppCount++;
        }
      }

      if (installUpdate)
      {
        DeploymentCenterHelper.CheckServerStatus(this.Log);

        // Apps are installed in InstallOrder, the same order used when marking them.
        foreach (var updateApp in updatesList.Key.OrderBy((p) => { return p.InstallOrder; }))
        {
          if (updateApp.Install)
          {
            // The percentage is taken before appCount grows. With two apps the reports show 0 and
            // then 50. The description is looked up by the current culture's LCID written as an
            // invariant number string.
            this.StatusUpdate(this, new StatusUpdateEventArgs((int)(((double)this.appCount / (double)this.totalAppCount) * 100), updateApp.ApplicationDescriptions[Thread.CurrentThread.CurrentCulture.LCID.ToString(CultureInfo.InvariantCulture)]));
            this.appCount++;

            // Each app goes in its own request, so each install's status can be read right after
            // it.
            var updatesInstallList = new List<ServerApp>();
            updatesInstallList.Add(updateApp);
            this.OneApp = true;
            this.wksManager.StartNewAppsInstall(String.Empty, updatesInstallList, updatesList.Value);

            var installStatusResponse = this.wksManager.GetLatestInstallStatus(null);

            // Only the first status of the first response is read. Each install can only turn
            // RestartNeeded on, so a restart asked for by any app is kept.
            this.RestartNeeded |= DeploymentCenterHelper.LogDeploymentCenterClientStatus(this.Log, ((List<ApplicationStatus>)installStatusResponse[0].ApplicationStatus)[0]);
          }
        }
      }

      // Set to 0 once the install pass ends, whether or not any app matched.
      this.UpdateCount = 0;
    }

    /// <summary>
    /// Install Windows Service update
    /// </summary>
    public void InstallServiceUpdates(string installLocation)
    {
      DeploymentCenterHelper.CheckServerStatus(this.Log);

      if (!this.IsServer)
      {
        // Only a workstation installs the AWS package, with the "Unico" setup type. Both roles
        // install the client package AUC from the AUP server setup, with the "Local" type.
        this.InstallServiceUpdate("Unico", "AWS", "AWS", installLocation, Properties.Resources.RES_AWSName);
      }

      this.InstallServiceUpdate("Local", "AUP", "AUC", installLocation, Properties.Resources.RES_DCClientName);
    }

    public void InstallServiceUpdate(string setupType, string appServerName, string appWkstName, string installLocation, string appDesc)
    {
      if (setupType == null)
      {
        throw new ArgumentNullException("setupType");
      }
      if (appServerName == null)
      {
        throw new ArgumentNullException("appServerName");
      }
      if (appWkstName == null)
      {
        throw new ArgumentNullException("appWkstName");
      }
      if (installLocation == null)
      {
        throw new ArgumentNullException("installLocation");
      }
      if (appDesc == null)
      {
        throw new ArgumentNullException("appDesc");
      }

      // InstallShield arguments: -s runs silently, -f1 names the response (ISS) file, -f2 names
      // the log file, and /L takes the language id.
      const string INSTALL_SHIELD_LOCATION = "-s -f1\"{0}\" -f2\"{1}\" /L{2} /deleter";
      var installUpdate = false;

      var appServerVersion = InstallationHelper.GetAppVersion("AWS100", "LE", appServerName);
      var appWkstVersion = InstallationHelper.GetAppVersion("AWS100", "LE", appWkstName);

      // The update runs when the workstation app is missing (0.0.0) or older than the server
      // setup. Example: server 1.2.0 and workstation 1.1.5 installs. If both are 1.2.0, the method
      // returns.
      if (appWkstVersion == "0.0.0")
      {
        installUpdate = true;
      }

      if (Version.Parse(appServerVersion) > Version.Parse(appWkstVersion))
      {
        installUpdate = true;
      }

      if (!installUpdate)
      {
        return;
      }

      this.OneApp = true;
      // Progress uses the counts left by earlier calls on this instance.
      this.StatusUpdate(this, new StatusUpdateEventArgs((int)(((double)this.appCount / (double)this.totalAppCount) * 100), appDesc));
      this.appCount++;

      // Let's try to stop WindowsService
      ServiceHelper.ShutDownService("DRAROTROWindowsService");

      string setupFolder = string.Empty;

      if (IsServer)
      {
        // A server reads the setup from under installLocation, while a workstation reads it from
        // the shared ServerLocation.
        setupFolder = Path.Combine(installLocation, string.Format(CultureInfo.InvariantCulture, "{0}\\SetupRede\\LE\\{1}\\Disk1", "WindowsService100", appServerName));
      }
      else
      {
        setupFolder = Path.Combine(ServiceWorkingThread.ServerLocation, string.Format(CultureInfo.InvariantCulture, "{0}\\SetupRede\\LE\\{1}\\Disk1", "WindowsService100", appServerName));
      }

      Log.LogEvent(Properties.Resources.RES_InstallingWorkstationModule);

      var issFileName = string.Empty;
      if (IsServer)
      {
        // The generated response file is deleted after setup runs.
        issFileName = InstallationHelper.GenerateIss(
          installLocation,
          appServerName,
          setupType,
          Path.Combine(installLocation, "WindowsService100", "SetupRede\\LE\\ISS"));
      }
      else
      {
        issFileName = InstallationHelper.GenerateIss(
          installLocation,
          appServerName,
          setupType,
          Path.Combine(ServiceWorkingThread.ServerLocation, "WindowsService100", "SetupRede\\LE\\ISS"));
      }

      var arguments = string.Format(CultureInfo.InvariantCulture, INSTALL_SHIELD_LOCATION, issFileName, Path.Combine(setupFolder, "IS_setup.Log"), LocationHelper.InstallshieldLocationId);

      // The call is synchronous, so the next steps run only after setup.exe ends.
      var setupReturn = ProcessHelper.ExecuteSyncCommand(Path.Combine(setupFolder, "setup.exe"), arguments);
      string installShieldLogMessage = string.Empty;
      // The earlier value is kept so LogInstallEnd can tell whether this install is what turned
      // the restart on.
      var previouRestartStatus = RestartNeeded;
      var restart = false;
      // The InstallShield log and the setup return code give the result. The restart flag is set
      // through the ref argument.
      var installShieldValidation = InstallationHelper.ValidateInstallShieldDeploy(Path.Combine(setupFolder, "IS_setup.Log"), setupReturn, ref restart, out installShieldLogMessage);
      // The OR keeps a restart asked for by an earlier install.
      RestartNeeded = RestartNeeded || restart;
      File.Delete(issFileName);

      // The service stopped before setup is started again whatever the validation result was.
      ServiceHelper.StartService("DRAROTROWindowsService");
      Log.LogInstallEnd(installShieldValidation, previouRestartStatus != RestartNeeded, appDesc, installShieldLogMessage);
    }
  }
}
