/*
 * Runs the workstation side of deployment as one WCF service instance that serves every session
 * and may be called from several threads at once. Clients register their duplex callback channels.
 * The Send operations and the uninstall results reach every registered channel through Notify,
 * which drops any channel that throws. Install requests go to a new WorkstationManager on a
 * background thread, and this instance is passed to it so progress comes back through the same
 * callbacks. Server application queries read XML files on the server share while impersonating the
 * stored user, and uninstall work reads the local machine registry.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Microsoft.Win32;
using Drarotro.AutoUpdate.Core;
using Drarotro.AutoUpdate.Core.Configuration;
using Drarotro.AutoUpdate.Core.ServiceContracts;
using Drarotro.AutoUpdateClient.Core;
using Drarotro.AutoUpdateClient.Core.Configuration;
using ServiceConfiguration = Drarotro.AutoUpdateClient.Core.Configuration.ServiceConfiguration;
using ApplicationDefinition = Drarotro.AutoUpdateClient.Core.ApplicationDefinition;
using Drarotro.AutoUpdateClient.Core.Static_Helpers;
using Drarotro.Hesiod.Core.Log;
using Drarotro.Hesiod.Core.ProcessHelper;
using Drarotro.Hesiod.Core.Registry;
using Drarotro.Hesiod.Core.Xaml;
using Drarotro.Hesiod.DataModel.Communication.Specific;
using PRSN = Drarotro.AutoUpdateClient.Engine.Properties.Resources;

namespace Drarotro.AutoUpdateClient.Engine
{
    /// <summary>
    /// The workstation client's WCF service (ICommunicationServer): registered clients receive the
    /// install messages through their ICallbacks channel, and install requests run through
    /// WorkstationManager. One instance serves every session.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class CommunicationServer : ICommunicationServer
    {
        /// <summary>
        /// Source title for every log entry this class writes.
        /// </summary>
        private const string ServiceTitle = "Ixriren Deployment Center Client v3.0";

        /// <summary>
        /// The client's service key under HKLM. FindApplication, LoadApplicationsToUninstall,
        /// ClientFolder and the installed-application check all build their paths from it.
        /// </summary>
        private static string mAutoUpdateKeyPath = RegistryProxy.ServicesRegKeyPath + @"\" + GlobalConsts.cAutoUpdateClientKey;

        /// <summary>
        /// ConcurrencyMode.Multiple lets calls share this list, so every read or change takes a
        /// lock on the list itself.
        /// </summary>
        private readonly List<ICallbacks> callbacks = new List<ICallbacks>();

        /// <summary>
        /// When set, GetNewServerApps also returns installed applications whose server version is
        /// newer than the local one.
        /// </summary>
        public bool IncludeOutDatedAppsInNewAppsRequest { get; set; }

        /// <summary>
        /// Loaded once by the constructor and handed to each WorkstationManager. UninstallProduct
        /// reads AllowRemoteUninstallations from it on every call.
        /// </summary>
        public ServiceConfiguration ServiceConfiguration { get; set; }

        public CommunicationServer()
        {
            ServiceConfiguration = new ServiceConfiguration().Load();
        }

        #region Callback clients

        /// <summary>
        /// The channel comes from the current call's context, so this must be called over a duplex
        /// session. A channel that is already registered is not added a second time.
        /// </summary>
        public ResponseType RegisterClient(byte[] serviceAuthToken)
        {
            var callback = OperationContext.Current.GetCallbackChannel<ICallbacks>();
            lock (callbacks)
            {
                if (!callbacks.Contains(callback))
                    callbacks.Add(callback);
            }
            return ResponseType.ServerOK;
        }

        /// <summary>
        /// Remove does nothing for a channel that was never registered, and the call still returns
        /// true.
        /// </summary>
        public bool UnRegisterClient(byte[] serviceAuthToken)
        {
            var callback = OperationContext.Current.GetCallbackChannel<ICallbacks>();
            lock (callbacks)
                callbacks.Remove(callback);
            LogHandler.Trace(ServiceTitle, "CommunicationServer", PRSN.RES_UnregisterCallback, LogHandler.LogImportance.Low);
            return true;
        }

        /// <summary>
        /// All three Send operations return true once every registered channel has been tried,
        /// whether or not each delivery succeeded.
        /// </summary>
        public bool SendMessage(byte[] serviceAuthToken, string message, ImportanceEnum importance, MessageTypeEnum messageType, List<InstallStatus> lstStatus)
        {
            Notify(c => c.Notification(serviceAuthToken, message, importance, messageType, lstStatus));
            return true;
        }

        public bool SendFinalMessage(byte[] serviceAuthToken, string message, ImportanceEnum importance, MessageTypeEnum messageType, List<InstallStatus> lstStatus)
        {
            Notify(c => c.FinalNotification(serviceAuthToken, message, importance, messageType, lstStatus));
            return true;
        }

        public bool SendBlockMessage(byte[] serviceAuthToken, string message, ImportanceEnum importance, List<string> blockedModules, DateTime blockDate, long blockPeriod, List<InstallStatus> lstStatus, ModulesInUseList modulesInUse)
        {
            Notify(c => c.BlockNotification(serviceAuthToken, message, importance, blockedModules, blockDate, blockPeriod, lstStatus, modulesInUse));
            return true;
        }

        /// <summary>
        /// A client whose channel fails is dropped from the list.
        /// </summary>
        private void Notify(Action<ICallbacks> send)
        {
            // The list is copied under the lock and the callbacks run outside it, so a slow client
            // does not hold up RegisterClient or UnRegisterClient.
            ICallbacks[] current;
            lock (callbacks)
                current = callbacks.ToArray();

            foreach (var callback in current)
            {
                try
                {
                    send(callback);
                }
                catch (Exception ex)
                {
                    // A failed delivery is logged as a warning and its channel is removed, so
                    // later notifications skip it. The remaining channels still get this
                    // notification.
                    LogHandler.HandledError(ServiceTitle, PRSN.RES_UnregisterCallback, ex, 0, 0, TraceEventType.Warning);
                    lock (callbacks)
                        callbacks.Remove(callback);
                }
            }
        }

        /// <summary>
        /// The server checks that the client answers; the call itself is the answer.
        /// </summary>
        public void ServerPingBack(byte[] serviceAuthToken)
        {
        }

        #endregion

        #region Installs

        public List<InstallStatus> GetLatestInstallStatus(byte[] serviceAuthToken)
        {
            // The result comes from the persisted log of the last installation, not from state
            // held by this instance.
            return PersistenceHelper.LoadLastInstallationLog();
        }

        /// <summary>
        /// Checks for and installs the server's updates in the background; progress goes to the
        /// registered callbacks.
        /// </summary>
        public void StartInstall(byte[] serviceAuthToken)
        {
            // A new WorkstationManager is created for each request and given this server so it can
            // report through the Send operations. The WCF call returns at once.
            RunInBackground(() => new WorkstationManager { serviceConfiguration = ServiceConfiguration }.CheckAndInstallServerUpdates(this, true));
        }

        public void StartNewInstall(byte[] serviceAuthToken, List<ServerApp> apps, FamiliesList familiesList)
        {
            // The session id is read here, on the calling thread, because OperationContext.Current
            // belongs to the incoming call's thread and is not there on the background thread. A
            // call made outside WCF passes an empty session.
            string session = OperationContext.Current == null ? string.Empty : OperationContext.Current.SessionId;
            RunInBackground(() => StartNewAppsInstall(session, apps, familiesList));
        }

        /// <summary>
        /// Installs the given new applications and returns when they are done.
        /// </summary>
        public void StartNewAppsInstall(string originatingSession, List<ServerApp> apps, FamiliesList familiesList)
        {
            // Runs on the caller's thread and blocks until the install finishes. StartNewInstall
            // is the entry point that does not wait.
            new WorkstationManager { serviceConfiguration = ServiceConfiguration }.InstallNewApplications(originatingSession, this, apps, familiesList);
        }

        private void RunInBackground(Action install)
        {
            // The thread is a background thread, so a running install does not keep the process
            // alive at shutdown.
            new Thread(() =>
            {
                try
                {
                    install();
                }
                catch (Exception ex)
                {
                    // WorkstationManager has already reported the failure to the callbacks.
                    LogHandler.HandledError(ServiceTitle, PRSN.RES_Status_UpdateError, ex, 0, 0, TraceEventType.Error);
                }
            }) { IsBackground = true }.Start();
        }

        public List<string> RefreshModulesInUseList(byte[] serviceAuthToken, ModulesInUseList currModules)
        {
            // The process list is taken once and shared by every module check. A module whose
            // IsModuleLoaded result is an empty string is left out of the answer.
            var processes = Process.GetProcesses();
            return currModules.Select(m => RunningProcessHelper.IsModuleLoaded(m, processes)).Where(p => p.Length > 0).ToList();
        }

        #endregion

        #region Server applications and parameters

        /// <summary>
        /// The server's applications that are not installed here (and, with
        /// IncludeOutDatedAppsInNewAppsRequest, the installed ones the server has newer), with the
        /// families list that holds their parameters.
        /// </summary>
        public KeyValuePair<ServerAppsList, FamiliesList> GetNewServerApps(byte[] serviceAuthToken)
        {
            var newApps = new ServerAppsList();
            var familiesList = new FamiliesList();

            // The installed-application settings are loaded into the shared static on first use,
            // and later calls reuse them.
            if (ServiceWorkingThread.AvailableApplications == null)
                ServiceWorkingThread.AvailableApplications = PersistenceHelper.LoadSettingsFromCurrentInstallation();

            // Files on the server share are read as the stored user. The finally block ends the
            // impersonation even when a read throws.
            ImpersonationProxy.BeginImpersonateStoredUser();
            try
            {
                string familiesFile = Path.Combine(ServerConfigurationFolder(), "NewApplicationsList.xml");
                // If the families file is missing, the families list stays empty and no error is
                // raised.
                if (File.Exists(familiesFile))
                    familiesList.ReadXml(familiesFile);

                foreach (ServerApp app in GetServerApps(serviceAuthToken))
                {
                    ApplicationDefinition installed;
                    // The lookup key is family, line and application in upper case joined by
                    // underscores. For example, family ab, line x and app y give AB_X_Y. When
                    // nothing matches, installed is null.
                    ServiceWorkingThread.AvailableApplications.TryGetValue(string.Format("{0}_{1}_{2}", app.Family.ToUpper(), app.Line.ToUpper(), app.App.ToUpper()), out installed);

                    // An application that is not registered as installed is always offered. An
                    // installed one is offered only when the flag is on, its local settings were
                    // found and the server version is strictly higher. Version compares
                    // numerically, so a local 1.2.0 is older than a server 1.10.0.
                    if (!DeploymentHelper.isAppInstalled(mAutoUpdateKeyPath, app.Family, app.Line, app.App, app.UniqueInstaller))
                        newApps.Add(app);
                    else if (IncludeOutDatedAppsInNewAppsRequest && installed != null && new Version(installed.Version) < new Version(app.Version))
                        newApps.Add(app);
                }
            }
            finally
            {
                ImpersonationProxy.EndImpersonateStoredUser();
            }

            return new KeyValuePair<ServerAppsList, FamiliesList>(newApps, familiesList);
        }

        /// <summary>
        /// Every application in the server's ServerApps.xml.
        /// </summary>
        public ServerAppsList GetServerApps(byte[] serviceAuthToken)
        {
            var apps = new ServerAppsList();
            // The path is built before impersonation starts; only the file check and the read run
            // as the stored user.
            string serverApps = Path.Combine(ServerConfigurationFolder(), "ServerApps.xml");

            ImpersonationProxy.BeginImpersonateStoredUser();
            try
            {
                // If ServerApps.xml is missing, an empty list is returned.
                if (File.Exists(serverApps))
                    apps.AddRange(XamlLoader<ServerAppsList>.Deserialize(serverApps, new[] { "Drarotro.AutoUpdate.Core" }));
            }
            finally
            {
                ImpersonationProxy.EndImpersonateStoredUser();
            }

            return apps;
        }

        /// <summary>
        /// Writes the families list with its parameter values to fileName (relative names go into
        /// the client's Configuration folder).
        /// </summary>
        public void SaveParameterValues(byte[] serviceAuthToken, string fileName, FamiliesList familiesList)
        {
            // Path.Combine discards the client folder and Configuration when fileName is rooted,
            // so an absolute name is written exactly where it points.
            familiesList.WriteXml(Path.Combine(ClientFolder(), "Configuration", fileName));
        }

        public bool ValidateParameters(byte[] serviceAuthToken, FamiliesList families, string parameterId, string family, string line, string application, string keyDisk)
        {
            // Every value goes through Quote so an apostrophe cannot end the filter literal. Only
            // the first matching row is validated, and no match returns false.
            DataRow parameter = families.ProductParameters.Select(string.Format("ParameterID = '{0}' AND Family = '{1}' AND Line = '{2}' AND Application = '{3}'", Quote(parameterId), Quote(family), Quote(line), Quote(application))).FirstOrDefault();
            if (parameter == null)
                return false;

            return new ParameterUtils { FamiliesList = families }.ParameterValidated(parameter, string.Empty);
        }

        /// <summary>
        /// A module is shown when at least one of its parameters passes its validation.
        /// </summary>
        public bool IsModuleVisible(byte[] serviceAuthToken, FamiliesList families, string family, string line, string application, string keyDisk)
        {
            // One ParameterUtils serves every row, and Any stops at the first parameter that
            // passes. An application with no parameters is hidden, because Any over no rows is
            // false.
            var parameterUtils = new ParameterUtils { FamiliesList = families };
            return families.ProductParameters.Select(string.Format("Family = '{0}' AND Line = '{1}' AND Application = '{2}'", Quote(family), Quote(line), Quote(application)))
                .Any(p => parameterUtils.ParameterValidated(p, string.Empty));
        }

        #endregion

        #region Uninstall

        /// <summary>
        /// Removes the installed application whose PRODUCTID is SetupGuid by running its
        /// InstallShield uninstaller silently with a script made from RES_Uninstall_ISS_Template;
        /// the registered clients get UninstallEndNotification.
        /// </summary>
        public void UninstallProduct(string SetupGuid)
        {
            // The application is looked up before the permission check so that even the refusal
            // can show a name. An unknown GUID uses the GUID itself as the name.
            RegistryKey app = FindApplication(SetupGuid);
            // The name is the Application_ value for the current culture's LCID. If that value is
            // absent, it falls back to the application's own subkey name, the last segment of the
            // key path.
            string name = app == null ? SetupGuid : Convert.ToString(app.GetValue("Application_" + Hesiod.Core.Globalization.GlobalizationHelper.GetCurrentCultureLcid(true), app.Name.Substring(app.Name.LastIndexOf('\\') + 1)));
            string installDir = app == null ? string.Empty : Convert.ToString(app.GetValue("PRODUCTINSTALLDIR", string.Empty));

            if (!ServiceConfiguration.AllowRemoteUninstallations)
            {
                Notify(c => c.UninstallEndNotification(false, string.Format(PRSN.RES_NoRemoteUninstallation2, name)));
                return;
            }

            // The uninstall command is taken from the Windows Uninstall entry named by the GUID.
            // If the key is missing or UninstallString is empty, an error notification is sent and
            // nothing runs.
            string uninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + SetupGuid;
            string uninstallString;
            using (var key = Registry.LocalMachine.OpenSubKey(uninstallKey))
                uninstallString = key == null ? null : Convert.ToString(key.GetValue("UninstallString"));

            if (string.IsNullOrEmpty(uninstallString))
            {
                Notify(c => c.UninstallEndNotification(false, string.Format(PRSN.RES_UninstallError, name)));
                return;
            }

            // "C:\...\setup.exe" -runfromtemp -removeonly: the program, then its arguments.
            int split = uninstallString.StartsWith("\"") ? uninstallString.IndexOf('"', 1) + 1 : uninstallString.IndexOf(".exe", StringComparison.OrdinalIgnoreCase) + 4;
            // split is the index just after the closing quote, or just after .exe when the string
            // has no quotes. For "C:\a\setup.exe" -removeonly, split is 16, the program is
            // C:\a\setup.exe and the remaining argument is -removeonly.
            string program = uninstallString.Substring(0, split).Trim('"');
            // The script and log are named after the GUID in the temp folder, so every uninstall
            // of the same product uses the same two paths.
            string script = Path.Combine(Path.GetTempPath(), SetupGuid + ".iss");
            string log = Path.Combine(Path.GetTempPath(), SetupGuid + ".log");
            // The template is filled with the install directory twice, the current user name and
            // one empty string; this method does not interpret its contents.
            File.WriteAllText(script, string.Format(PRSN.RES_Uninstall_ISS_Template, installDir, Environment.UserName, string.Empty, installDir));

            bool reboot = false;
            string message;
            try
            {
                // The arguments are -s for a silent run, -f1 for the response script, -f2 for the
                // log, and then the uninstaller's own arguments. The outer Trim removes the
                // trailing space when there are none.
                int exitCode = ProcessHelper.ExecuteSyncCommand(program, string.Format("-s -f1\"{0}\" -f2\"{1}\" {2}", script, log, uninstallString.Substring(split).Trim()).Trim());
                // The outcome code is read from the log as an INI value, ResultCode in the
                // ResponseResult section. An empty result means the log gave no code.
                string resultCode = Hesiod.Core.Utils.IniFileAccessHelper.IniReadValue(log, "ResponseResult", "ResultCode");

                // Outcomes are checked in this order. An exit code other than 0 or 3010, or a
                // non-empty ResultCode other than 0, is an error. Exit 3010 means removed but a
                // restart is needed. Exit 0 with the Uninstall key still present gives the second
                // removal message. Anything else counts as a full removal.
                if ((exitCode != 0 && exitCode != 3010) || (resultCode.Length > 0 && resultCode != "0"))
                    message = string.Format(PRSN.RES_UninstallError, name);
                else if (exitCode == 3010)
                {
                    reboot = true;
                    message = string.Format(PRSN.RES_ProductRemoved3, name);
                }
                else if (Registry.LocalMachine.OpenSubKey(uninstallKey) != null)
                    message = string.Format(PRSN.RES_ProductRemoved2, name);
                else
                    message = string.Format(PRSN.RES_ProductRemoved1, name);
            }
            catch (Exception ex)
            {
                // Any exception while running the uninstaller or reading its log becomes the
                // generic unknown-error message, and the notification below still goes out.
                LogHandler.HandledError(ServiceTitle, PRSN.RES_UninstallUnknownError, ex, 0, 0, TraceEventType.Error);
                message = PRSN.RES_UninstallUnknownError;
            }
            finally
            {
                // The temporary files are deleted whether or not the uninstaller ran. The log is
                // checked first because the uninstaller may never have written it.
                File.Delete(script);
                if (File.Exists(log))
                    File.Delete(log);
            }

            LogHandler.Trace(ServiceTitle, "CommunicationServer", message, LogHandler.LogImportance.Normal);
            // Clients get an empty error for a full removal or a removal waiting on a restart.
            // Every other outcome, including removed with the key still present, sends the message
            // text.
            string error = message == string.Format(PRSN.RES_ProductRemoved1, name) || reboot ? string.Empty : message;
            Notify(c => c.UninstallEndNotification(reboot, error));
        }

        /// <summary>
        /// The families list's applications installed here, as XML:
        /// &lt;Applications&gt;&lt;Application Family Line Application Name SetupGuid /&gt;...
        /// </summary>
        public string LoadApplicationsToUninstall(FamiliesList Families)
        {
            var result = new System.Xml.Linq.XElement("Applications");
            foreach (DataRow row in Families.Applications.Rows)
            {
                // An application counts as installed here when the client's Applications key has a
                // Family\Line\Application subkey for it. Rows without that subkey are skipped.
                using (var app = Registry.LocalMachine.OpenSubKey(mAutoUpdateKeyPath + @"\Applications\" + row["Family"] + @"\" + row["Line"] + @"\" + row["Application"]))
                {
                    // The families list may name the same application more than once. Checking the
                    // elements already added keeps one element for each family, line and
                    // application.
                    if (app == null || result.Elements().Any(e => (string)e.Attribute("Family") == row["Family"].ToString() && (string)e.Attribute("Line") == row["Line"].ToString() && (string)e.Attribute("Application") == row["Application"].ToString()))
                        continue;

                    result.Add(new System.Xml.Linq.XElement("Application",
                        new System.Xml.Linq.XAttribute("Family", row["Family"]), new System.Xml.Linq.XAttribute("Line", row["Line"]),
                        new System.Xml.Linq.XAttribute("Application", row["Application"]), new System.Xml.Linq.XAttribute("Name", row["Name"]),
                        new System.Xml.Linq.XAttribute("SetupGuid", Convert.ToString(app.GetValue("PRODUCTID", string.Empty)))));
                }
            }
            return result.ToString();
        }

        private static RegistryKey FindApplication(string setupGuid)
        {
            // Walks every family, line and application subkey and returns the first whose
            // PRODUCTID matches the GUID, ignoring case. The returned key stays open after the
            // parent key is disposed.
            using (var applications = Registry.LocalMachine.OpenSubKey(mAutoUpdateKeyPath + @"\Applications"))
            {
                if (applications == null)
                    return null;
                foreach (var family in applications.GetSubKeyNames())
                    foreach (var line in applications.OpenSubKey(family).GetSubKeyNames())
                        foreach (var app in applications.OpenSubKey(family + @"\" + line).GetSubKeyNames())
                        {
                            var key = applications.OpenSubKey(family + @"\" + line + @"\" + app);
                            if (setupGuid.Equals(Convert.ToString(key.GetValue("PRODUCTID")), StringComparison.OrdinalIgnoreCase))
                                return key;
                        }
            }
            return null;
        }

        #endregion

        private static string Quote(string value)
        {
            // Makes a value safe inside a quoted DataTable filter literal by doubling its
            // apostrophes; for example, it's becomes it''s. A null value becomes an empty string.
            return (value ?? string.Empty).Replace("'", "''");
        }

        private static string ClientFolder()
        {
            // ProductInstallDir under the client's service key; SaveParameterValues writes
            // relative file names below this folder.
            using (var key = Registry.LocalMachine.OpenSubKey(mAutoUpdateKeyPath))
                return (string)key.GetValue("ProductInstallDir");
        }

        /// <summary>
        /// The server's AutoUpdate\Configuration folder, beside the share's SetupRede folder.
        /// </summary>
        private static string ServerConfigurationFolder()
        {
            // The instance configuration path is cut before its first \SetupRede\ segment, and
            // AutoUpdate\Configuration is appended. For example, \\srv\share\SetupRede\x.config
            // gives \\srv\share\AutoUpdate\Configuration. When the segment is missing, the whole
            // path is kept.
            return PersistenceHelper.GetInstanceConfigurationFile("AWS300", "WindowsService300").Split(new string[] { "\\SetupRede\\" }, StringSplitOptions.None)[0] + @"\AutoUpdate\Configuration";
        }
    }
}
