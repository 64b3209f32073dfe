/*
 * Persists and reads the update client's state on the local machine and on the shared server ini.
 * Registry values give the client's install folder and a family, line and application tree, and
 * each line is resolved to a SetupN.ini whose data turns each application into an
 * ApplicationDefinition with server version and update flags. Status and installation logs are
 * written as XAML under Configuration\Logs, each save producing a fixed-name file plus a
 * timestamped copy. Heartbeat, lock and in-progress flags live in the Servidor section of the
 * AWS300 ini. Most file access sits between BeginImpersonateStoredUser and
 * EndImpersonateStoredUser calls.
 */
using System;
using Drarotro.Hesiod.Core.Xaml;
using Drarotro.Hesiod.Core.Globalization;
using Drarotro.AutoUpdate.Core.ServiceContracts;
using Microsoft.Win32;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using Drarotro.Hesiod.Core.Log;
using Drarotro.Hesiod.DataModel.Communication.Specific;
using Drarotro.Hesiod.Core.Utils;
using System.Globalization;
using Drarotro.Hesiod.Core.Registry;
using Drarotro.AutoUpdateClient.Core.Configuration;
using System.Text;
using System.Net;
using System.Linq;
using Drarotro.AutoUpdateClient.Core.Properties;
using System.Security.Cryptography;

namespace Drarotro.AutoUpdateClient.Core
{
    /// <summary>
    /// All members are static, so LCID and mAutoUpdateKeyPath are shared by every caller, and
    /// ServiceWorkingThread.AvailableApplications is read and filled from here as process-wide
    /// state.
    /// </summary>
    public static class PersistenceHelper
    {
        #region Enumerados

        /// <summary>
        /// Busy and Ready are aliases with the same values as InProgress and Success (0 and 1), so
        /// they can't be told apart once stored; the int value is what goes into the StatusID ini
        /// key, e.g. Canceled is written as "4".
        /// </summary>
        public enum enuServiceStatus { InProgress = 0, Success = 1, Idle = 2, Error = 3, Busy = InProgress, Ready = Success, Canceled = 4 };
        
        #endregion

        #region Persistance

        /// <summary>
        /// Writes this workstation's heartbeat into the shared AWS300 ini: it adds the machine to
        /// the Servidor AUCWorkstations list and fills an AUC_&lt;machine&gt; section with port,
        /// active flag, status text, status id and a LastPing stamp. The whole body runs
        /// impersonated, and a failure is logged and swallowed, so callers never see an exception.
        /// </summary>
        public static void UpdateWorkstationServerStatus(ServiceConfiguration svcConfig, bool Active, enuServiceStatus statusID, string status)
        {
            try
            {
                ImpersonationProxy.BeginImpersonateStoredUser();

                // A "{0}" placeholder in the status text is replaced by the current short date and
                // time; a status with any other index such as "{1}" makes string.Format throw,
                // which ends in the catch below and nothing is written.
                if (status.Contains("{0}"))
                    status = string.Format(status, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString());

                // The AWS300/WindowsService300 ini is the shared server file; for that family
                // GetInstanceConfigurationFile falls back to a path under
                // ServiceWorkingThread.ServerLocation when the registry holds none.
                string iniFile = GetInstanceConfigurationFile("AWS300", "WindowsService300");
                string machineName = Environment.MachineName;
                // With UseFQDN the DNS host name replaces the NetBIOS name, and that same name is
                // used for the list entry, the marker file lookup and the section name.
                if (svcConfig.UseFQDN)
                    machineName = Dns.GetHostEntry(machineName).HostName; // FQDN

                string strFolderName = "workstations";
                string strFileName = "disable_remote_install";
                // Both paths are built by replacing the uppercased "\SETUPN.INI" tail, so they
                // only differ from the ini path when it ends with that name; e.g.
                // \\SRV\SHARE\WINDOWSSERVICE300\SETUPREDE\LE\SETUPN.INI gives
                // ...\LE\workstations\disable_remote_install and ...\LE\workstations\PC1.
                string strDR = iniFile.ToUpper().Replace("\\SETUPN.INI", string.Format(@"\{0}\{1}", strFolderName, strFileName));
                string strWorkstation = iniFile.ToUpper().Replace("\\SETUPN.INI", string.Format(@"\{0}\{1}", strFolderName, machineName.ToUpper()));

                // The disable marker without a per-machine file excludes this workstation: only an
                // event is logged and the ini is left untouched. If the marker is absent, or a
                // file named after the machine exists next to it, the status is written.
                if (File.Exists(strDR) && !File.Exists(strWorkstation))
                {
                    StringBuilder sb = new StringBuilder();

                    sb.AppendLine(string.Format("'{0}' exists", strDR));
                    sb.AppendLine(string.Format("'{0}' not exists", strWorkstation));

                    LogHandler.Event("Ixriren Deployment Center Client v3.0", string.Format("{0}", strFileName), sb.ToString());
                }
                else
                {
                    // AUCWorkstations holds uppercased machine names separated by ';'.
                    string current = IniFileAccessHelper.IniReadValue(iniFile, "Servidor", "AUCWorkstations");

                    // Splitting an empty value yields one empty entry, so the Contains check fails
                    // and the empty-length test below avoids a leading separator.
                    List<string> list = current.Split(';').ToList();

                    // Contains is an exact, case-sensitive match, so the list relies on entries
                    // being stored uppercased as written here.
                    if (!list.Contains(machineName.ToUpper()))
                    {
                        // Example: an empty value becomes "PC1"; "PC1" becomes "PC1;PC2" when PC2
                        // reports for the first time.
                        if (current.Length == 0)
                            current = machineName.ToUpper();
                        else
                            current += ";" + machineName.ToUpper();

                        IniFileAccessHelper.IniWriteValue(iniFile, "Servidor", "AUCWorkstations", current);
                    }

                    // The section name uses machineName in its original case, unlike the
                    // uppercased list entry.
                    IniFileAccessHelper.IniWriteValue(iniFile, "AUC_" + machineName, "Port", svcConfig.ServicePort.ToString());
                    IniFileAccessHelper.IniWriteValue(iniFile, "AUC_" + machineName, "Active", Active.ToString());
                    IniFileAccessHelper.IniWriteValue(iniFile, "AUC_" + machineName, "Status", status);
                    // The enum is stored as its int value, matching the numbers declared in
                    // enuServiceStatus.
                    IniFileAccessHelper.IniWriteValue(iniFile, "AUC_" + machineName, "StatusID", ((int)statusID).ToString());
                    DateTime dt = DateTime.Now;
                    // Parts are not zero-padded, so a minute of 5 is written as "5" rather than
                    // "05"; readers must split on '|' rather than parse a fixed width.
                    string serialized = $"{dt.Year}|{dt.Month}|{dt.Day}|{dt.Hour}|{dt.Minute}";
                    IniFileAccessHelper.IniWriteValue(iniFile, "AUC_" + machineName, "LastPing", serialized);
                }

                // This call covers the success path. When an exception is thrown, the catch
                // logs it and ends impersonation there.
                ImpersonationProxy.EndImpersonateStoredUser();
            }
            catch (Exception ex)
            {
                // The exception is logged, not rethrown, and impersonation is ended here because
                // the End call inside the try was skipped.
                LogHandler.UnhandledError("Ixriren Deployment Center Client v3.0", "", ex);
                ImpersonationProxy.EndImpersonateStoredUser();
            }
        }

        /// <summary>
        /// Deletes the fixed-name &lt;Application&gt;_ServiceUpdate.xml under the client's install
        /// folder, which is read from PRODUCTINSTALLDIR in the client's service key; the
        /// timestamped copies made by SaveServiceUpdateLog are left in place.
        /// </summary>
        public static void ResetServiceLog(ApplicationDefinition objApp)
        {
            string serviceLocation = (string)Registry.LocalMachine.OpenSubKey(RegistryProxy.ServicesRegKeyPath + "\\Ixriren AutoUpdateClient").GetValue("PRODUCTINSTALLDIR");
            string outputFile = serviceLocation + "\\Configuration\\Logs\\" + objApp.Application + "_ServiceUpdate.xml";

            if (File.Exists(outputFile))
                File.Delete(outputFile);
        }

        /// <summary>
        /// Returns the saved update status for one application, or null. The
        /// Packaging\parameter.tmp file acts as a gate: only while it exists is the status file
        /// read; without it any leftover status file is deleted so a later call can't pick up an
        /// old result.
        /// </summary>
        public static ApplicationStatus LoadServiceUpdateLog(ApplicationDefinition objApp)
        {
            ApplicationStatus objAppStatus;

            string iniFile = (string)Registry.LocalMachine.OpenSubKey(RegistryProxy.ServicesRegKeyPath + "\\Ixriren AutoUpdateClient").GetValue("PRODUCTINSTALLDIR");
            string outputFile = iniFile + "\\Configuration\\Logs\\" + objApp.Application + "_ServiceUpdate.xml";

            // The install folder read from the registry is used both as the base of the gate file
            // and of the log path, despite the variable name.
            if (File.Exists(iniFile + "\\Packaging\\parameter.tmp"))
            {
                if (File.Exists(outputFile))
                {
                    // First tries the current ApplicationStatus type; any exception falls back to
                    // the older Statusing.ApplicationStatus type, and an exception from that
                    // second attempt propagates to the caller.
                    try { objAppStatus = XamlLoader<ApplicationStatus>.Deserialize(outputFile, GetNameSpaccings()); }
                    catch (Exception) // retrocompat
                    {
                        var objAppStatus2nd = XamlLoader<Drarotro.AutoUpdateClient.Core.Statusing.ApplicationStatus>.Deserialize(outputFile, GetNameSpaccings());
                        var objAppStatus2nd_converted = new ApplicationStatus();
                        objAppStatus2nd_converted.Application = objAppStatus2nd.Application;
                        objAppStatus2nd_converted.ApplicationDescription = objAppStatus2nd.ApplicationDescription;
                        objAppStatus2nd_converted.Family = objAppStatus2nd.Family;
                        objAppStatus2nd_converted.FormattedDate = objAppStatus2nd.FormattedDate;
                        objAppStatus2nd_converted.InstallBegin = objAppStatus2nd.InstallBegin;
                        objAppStatus2nd_converted.InstallEnd = objAppStatus2nd.InstallEnd;
                        objAppStatus2nd_converted.InstallError = objAppStatus2nd.InstallError;
                        // States are mapped by name between the two enums; a state not listed here
                        // leaves InstallState at the default of a new ApplicationStatus.
                        switch (objAppStatus2nd.InstallState)
                        {
                            case Drarotro.AutoUpdateClient.Core.Statusing.InstallationState.InProgress:
                                objAppStatus2nd_converted.InstallState = Drarotro.AutoUpdate.Core.ServiceContracts.InstallationState.InProgress;
                                break;
                            case Drarotro.AutoUpdateClient.Core.Statusing.InstallationState.CompletedError:
                                objAppStatus2nd_converted.InstallState = Drarotro.AutoUpdate.Core.ServiceContracts.InstallationState.CompletedError;
                                break;
                            case Drarotro.AutoUpdateClient.Core.Statusing.InstallationState.CompletedSuccess:
                                objAppStatus2nd_converted.InstallState = Drarotro.AutoUpdate.Core.ServiceContracts.InstallationState.CompletedSuccess;
                                break;
                            case Drarotro.AutoUpdateClient.Core.Statusing.InstallationState.CompletedSuccessReboot:
                                objAppStatus2nd_converted.InstallState = Drarotro.AutoUpdate.Core.ServiceContracts.InstallationState.CompletedSuccessReboot;
                                break;
                            case Drarotro.AutoUpdateClient.Core.Statusing.InstallationState.AbortedDueToProcessesInUse:
                                objAppStatus2nd_converted.InstallState = Drarotro.AutoUpdate.Core.ServiceContracts.InstallationState.AbortedDueToProcessesInUse;
                                break;
                            case Drarotro.AutoUpdateClient.Core.Statusing.InstallationState.AbortedWarning:
                                objAppStatus2nd_converted.InstallState = Drarotro.AutoUpdate.Core.ServiceContracts.InstallationState.AbortedWarning;
                                break;
                        }
                        objAppStatus2nd_converted.InstallStateDescription = objAppStatus2nd.InstallStateDescription;
                        // The older type has no requirement flag or key disk, so these get fixed
                        // values: false and an empty string.
                        objAppStatus2nd_converted.isRequirement = false;
                        objAppStatus2nd_converted.KeyDisk = string.Empty;
                        objAppStatus2nd_converted.Line = objAppStatus2nd.Line;
                        objAppStatus2nd_converted.Order = objAppStatus2nd.Order;
                        objAppStatus2nd_converted.Version = objAppStatus2nd.Version;
                        objAppStatus = objAppStatus2nd_converted;
                    }
                }
                else return null;
            }
            else
            {
                if (File.Exists(outputFile))
                    File.Delete(outputFile);
                return null;
            }

            return objAppStatus;
        }

        /// <summary>
        /// Writes the status to &lt;Application&gt;_ServiceUpdate.xml, the file
        /// LoadServiceUpdateLog reads and ResetServiceLog deletes, then writes the same content to
        /// a timestamped copy that is never deleted here.
        /// </summary>
        public static void SaveServiceUpdateLog(ApplicationStatus objAppStatus)
        {
            var regKey = Registry.LocalMachine.OpenSubKey(RegistryProxy.ServicesRegKeyPath + "\\Ixriren AutoUpdateClient");
            string serviceLocation = (string)regKey.GetValue("PRODUCTINSTALLDIR");
            string outputFile = serviceLocation + "\\Configuration\\Logs\\" + objAppStatus.Application + "_ServiceUpdate.xml";

            if (File.Exists(outputFile))
                File.Delete(outputFile);

            // An empty file is created and closed before Serialize writes to the path, so the file
            // exists even if serialization fails part way.
            File.CreateText(outputFile).Close();
            XamlLoader<ApplicationStatus>.Serialize(outputFile, objAppStatus);

            // backup
            DateTime dt = DateTime.Now;
            // Parts are unpadded and joined with '_', e.g. hour 9, minute 5, second 7 ends in
            // "_9_5_7"; two saves within the same second get the same name and File.CreateText
            // overwrites the earlier copy.
            string strDate = dt.Year + "_" + dt.Month + "_" + dt.Day + "_" + dt.Hour + "_" + dt.Minute + "_" + dt.Second;

            outputFile = serviceLocation + "\\Configuration\\Logs\\" + objAppStatus.Application + "_" + strDate + "_ServiceUpdate.xml";

            File.CreateText(outputFile).Close();
            XamlLoader<ApplicationStatus>.Serialize(outputFile, objAppStatus);
        }

        /// <summary>
        /// Same pattern as SaveServiceUpdateLog, keyed by InstallIntance: the fixed file
        /// &lt;InstallIntance&gt;_Last.xml, which LoadLastInstallationLog looks for by family and
        /// line, plus a timestamped &lt;InstallIntance&gt;_&lt;stamp&gt;.xml copy.
        /// </summary>
        public static void SaveInstallationLog(InstallStatus objInstallLog)
        {
            var regKey = Registry.LocalMachine.OpenSubKey(RegistryProxy.ServicesRegKeyPath + "\\Ixriren AutoUpdateClient");
            string serviceLocation = (string)regKey.GetValue("PRODUCTINSTALLDIR");
            string outputFile = serviceLocation + "\\Configuration\\Logs\\" + objInstallLog.InstallIntance + "_Last.xml";

            if (File.Exists(outputFile))
                File.Delete(outputFile);

            File.CreateText(outputFile).Close();
            XamlLoader<InstallStatus>.Serialize(outputFile, objInstallLog);

            // backup
            DateTime dt = DateTime.Now;
            string strDate = dt.Year + "_" + dt.Month + "_" + dt.Day + "_" + dt.Hour + "_" + dt.Minute + "_" + dt.Second;

            outputFile = serviceLocation + "\\Configuration\\Logs\\" + objInstallLog.InstallIntance + "_" + strDate + ".xml";

            File.CreateText(outputFile).Close();
            XamlLoader<InstallStatus>.Serialize(outputFile, objInstallLog);
        }

        /// <summary>
        /// Builds one InstallStatus per distinct family and line of the known applications that has
        /// a &lt;Family&gt;_&lt;Line&gt;_Last.xml log. A reboot state is turned into plain success
        /// unless RunOnce holds entries, descriptions are reset from the state names, and each
        /// loaded log is saved again.
        /// </summary>
        public static List<InstallStatus> LoadLastInstallationLog()
        {
            bool pendingForReboot = false;
            InstallStatus objInstallStatus = null;
            List<InstallStatus> objStatusList = new List<InstallStatus>();
            string serviceLocation = (string)Registry.LocalMachine.OpenSubKey(RegistryProxy.ServicesRegKeyPath + "\\Ixriren AutoUpdateClient").GetValue("PRODUCTINSTALLDIR");
            string sourceFolder = serviceLocation + "\\Configuration\\Logs";
            string fileSearchMask = "_Last.xml";

            // Any value under the machine RunOnce key counts as a pending reboot, whatever program
            // registered it.
            var runOnceKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", false);

            if (runOnceKey != null && runOnceKey.GetValueNames().Length > 0)
            {
                pendingForReboot = true;
            }

            // When no application list is cached yet, LCID is refreshed and the full registry and
            // ini scan runs, so the first call can be slow and can throw whatever
            // LoadSettingsFromCurrentInstallation throws.
            if (ServiceWorkingThread.AvailableApplications == null)
            {
                LCID = GlobalizationHelper.GetCurrentCultureLcid(true).ToString();
                ServiceWorkingThread.AvailableApplications = LoadSettingsFromCurrentInstallation();
            }

            // Several applications share a family and line, so projecting to that pair and taking
            // Distinct reads each log once, e.g. three applications in AWS300/LE give one lookup
            // of AWS300_LE_Last.xml.
            foreach (var productDef in ServiceWorkingThread.AvailableApplications.Values.Select(p => new { p.Family, p.Line }).Distinct())
            {
                string familyLinha = productDef.Family + "_" + productDef.Line;

                DirectoryInfo dirInfo = new DirectoryInfo(sourceFolder);
                // The pattern has no wildcard, so GetFiles matches at most that one file; OrderBy
                // and Take(1) then just pick it.
                var lista = dirInfo.GetFiles(familyLinha + fileSearchMask).OrderBy(fi => fi.CreationTime).Take(1);

                if (lista.Count() <= 0)
                    continue;

                // An unreadable or malformed log is skipped silently and leaves no entry in the
                // result.
                try { objInstallStatus = XamlLoader<InstallStatus>.Deserialize(lista.ToList()[0].FullName, GetNameSpaccings()); }
                catch (Exception) { objInstallStatus = null; }
                if (objInstallStatus != null)
                {
                    foreach (var objApp in objInstallStatus.ApplicationStatus)
                    {
                        // No replicas remota houve update e nao reboot, prevalece a mensagem de sucesso
                        if (objApp.InstallState == InstallationState.CompletedSuccessReboot && !pendingForReboot)
                            objApp.InstallState = InstallationState.CompletedSuccess;

                        // Sempre a description (para quando os estado foram calculados a partir do log da instalacao)
                        objApp.InstallStateDescription = objApp.InstallState.ToString();
                    }

                    // No replicas remota houve update e nao reboot, prevalece a mensagem de sucesso
                    if (objInstallStatus.InstallState == InstallationState.CompletedSuccessReboot && !pendingForReboot)
                        objInstallStatus.InstallState = InstallationState.CompletedSuccess;

                    // Converte os logs antigos para o novo formato
                    SaveInstallationLog(objInstallStatus);

                    objStatusList.Add(objInstallStatus);
                }
            }

            return objStatusList;
        }

        #endregion

        #region Client Loading

        /// <summary>
        /// Maps each family to the KEYREG of its first line under the Applications key, seeded with
        /// AWS300 -&gt; WindowsService300. Because a family already in the dictionary is skipped,
        /// later lines of the same family and a registry family named AWS300 never change the
        /// result.
        /// </summary>
        public static Dictionary<string, string> LoadInstances()
        {
            Dictionary<string, string> objProductCollection = new Dictionary<string, string>();

            objProductCollection.Add("AWS300", "WindowsService300");

            // A missing Applications key returns only the seeded AWS300 entry.
            RegistryKey key = Registry.LocalMachine.OpenSubKey(mAutoUpdateKeyPath + "\\Applications", false);
            string keyDisk;
            if (key != null)
            {
                // Family
                foreach (string subKeyName1 in key.GetSubKeyNames())
                {
                    RegistryKey family = key.OpenSubKey(subKeyName1);

                    // Lines
                    foreach (string subKeyName2 in family.GetSubKeyNames())
                    {
                        string connector = (string)family.GetValue("CONNECTOR");
                        RegistryKey line = family.OpenSubKey(subKeyName2);
                        if (!objProductCollection.Keys.Contains(subKeyName1))
                        {
                            keyDisk = (string)line.GetValue("KEYREG");
                            objProductCollection.Add(subKeyName1, keyDisk);
                        }
                    }
                }
            }

            return objProductCollection;
        }

        /// <summary>
        /// Scans the registry application tree and returns every application keyed by ProductID,
        /// plus the AWS and AUP entries built from the client's own keys. For each line it resolves
        /// SetupN.ini, copies it to a temp cache, reads the in-progress flag and the Apls order
        /// from it, and lets each ApplicationDefinition set its version, update and path data from
        /// that file. Any exception ends impersonation and is rethrown.
        /// </summary>
        public static Dictionary<string, ApplicationDefinition> LoadSettingsFromCurrentInstallation()
        {
            Dictionary<string, ApplicationDefinition> objProductCollection = new Dictionary<string, ApplicationDefinition>();

            try
            {
                ImpersonationProxy.BeginImpersonateStoredUser();

                // If impersonation did not become active an exception is thrown, which reaches the
                // catch below, ends impersonation and is rethrown.
                if (ImpersonationProxy.impersonationActive)
                {
                    LogHandler.Trace("Ixriren Deployment Center Client v3.0", "PersistenceHelper", Resources.RES_SearchUpdatesBegin + "\n" + Resources.RES_SearchUpdatesBeginDesc, LogHandler.LogImportance.Low);
                    
                    RegistryKey key = Registry.LocalMachine.OpenSubKey(mAutoUpdateKeyPath + "\\Applications", false);

                    string keyDisk;
                    // ficheiro de configuracao no setupN do sistema de ficheiros
                    string configurationFile = GetInstanceConfigurationFile("AWS300", "WindowsService300");

                    // ficheiro de configuracao no configuration do auc no servidor
                    string originalConfigFile = configurationFile;
                    bool installationInProgress = false;
                    string installationOrder = string.Empty;

                    // cache do file access
                    if (configurationFile != null)
                    {
                        // Reads go to a local copy in the temp folder; if the copy fails the error
                        // is swallowed and reads go to the server file itself.
                        var temp = Path.Combine(Path.GetTempPath(), "SetupN.AWS300.LE.ini.cache");
                        
                        try
                        {
                            File.Copy(configurationFile, temp, true);
                            File.SetLastAccessTime(temp, DateTime.Now);
                            configurationFile = temp;
                        }
                        catch { }

                        // verifica se existe uma instalacao em progresso na maquina onde corre o servico
                        if (IniFileAccessHelper.IniReadValue(configurationFile, "Servidor", "InstallationInProgress") == "1")
                            installationInProgress = true;
                    }

                    // Without the Applications key the result stays empty, not even holding the
                    // AWS and AUP entries.
                    if (key != null)
                    {
                        // AWS
                        var awsApp = LoadAWSApplication(originalConfigFile, configurationFile, installationInProgress);
                        // Dictionary.Add throws on a duplicate ProductID, e.g. a registry
                        // application whose family, line and name uppercase to the same key as an
                        // earlier one.
                        objProductCollection.Add(awsApp.ProductID, awsApp);

                        // AUP
                        var aupApp = LoadAUPApplication(originalConfigFile, configurationFile, installationInProgress);
                        objProductCollection.Add(aupApp.ProductID, aupApp);

                        // Family
                        foreach (string subKeyName1 in key.GetSubKeyNames())
                        {
                            RegistryKey family = key.OpenSubKey(subKeyName1);
                            Dictionary<string, string> familyDesc = GetDescriptions(family, "Family");

                            // Lines
                            foreach (string subKeyName2 in family.GetSubKeyNames())
                            {
                                string connector = (string)family.GetValue("CONNECTOR");
                                RegistryKey line = family.OpenSubKey(subKeyName2);
                                Dictionary<string, string> lineDesc = GetDescriptions(line, "Line");
                                keyDisk = (string)line.GetValue("KEYDISK");
                                string keyReg = (string)line.GetValue("KEYREG");

                                // ficheiro de configuracao no setupN do sistema de ficheiros
                                configurationFile = GetInstanceConfigurationFile(subKeyName1, keyReg);

                                // No registry path for this line falls back to the legacy lookup,
                                // which can throw or return an empty string.
                                if (configurationFile == null)
                                {
                                    //legacy
                                    // ficheiro de configuracao no setupN do sistema de ficheiros
                                    configurationFile = GetInstanceConfigurationFile(subKeyName1, subKeyName2, keyDisk);
                                }

                                // Flag and order are reset per line so one line's ini never
                                // carries over to the next.
                                installationInProgress = false;
                                installationOrder = string.Empty;

                                // cache do file access
                                if (configurationFile != null)
                                {                                    
                                    // Cache name is built from family and line, e.g.
                                    // SetupN.<family>.<line>.ini.cache, so lines never share a
                                    // cached copy.
                                    var temp = Path.Combine(Path.GetTempPath(), "SetupN." + subKeyName1 + "." + subKeyName2 + ".ini.cache");

                                    // An empty string from the legacy lookup skips merging,
                                    // caching and both reads, so the Set calls below receive an
                                    // empty path.
                                    if (!string.IsNullOrEmpty(configurationFile))
                                    {
                                        // A SetupN.ini dropped in the Windows temp folder has its
                                        // Servidor and POSTOS sections merged into this line's
                                        // server ini and is then deleted, so only the first line
                                        // reached while the file exists receives the merge.
                                        if (File.Exists(WinAPIHelper.WindowsTempFolder + "SetupN.ini"))
                                        {
                                            ImpersonationProxy.BeginImpersonateStoredUser();

                                            var toolsIni = new IniParseHelper(WinAPIHelper.WindowsTempFolder + "SetupN.ini");
                                            var serverSection = toolsIni.EnumSection("Servidor");
                                            var workstationsSection = toolsIni.EnumSection("POSTOS");

                                            // Entries are written key by key, so keys present only
                                            // in the server ini are kept and matching keys are
                                            // overwritten.
                                            foreach (var entry in serverSection)
                                                IniFileAccessHelper.IniWriteValue(configurationFile, "Servidor", entry.Key, entry.Value);

                                            foreach (var entry in workstationsSection)
                                                IniFileAccessHelper.IniWriteValue(configurationFile, "POSTOS", entry.Key, entry.Value);

                                            if (File.Exists(WinAPIHelper.WindowsTempFolder + "SetupN_Server.ini"))
                                                File.Delete(WinAPIHelper.WindowsTempFolder + "SetupN_Server.ini");

                                            if (File.Exists(WinAPIHelper.WindowsTempFolder + "SetupN.ini"))
                                                File.Delete(WinAPIHelper.WindowsTempFolder + "SetupN.ini");

                                            ImpersonationProxy.EndImpersonateStoredUser();
                                        }

                                        try
                                        {
                                            File.Copy(configurationFile, temp, true);
                                            File.SetLastAccessTime(temp, DateTime.Now);
                                            // originalConfigFile is reassigned only after a
                                            // successful copy; SetUpdatePath then receives the
                                            // server path and the cached path together.
                                            originalConfigFile = configurationFile;
                                            configurationFile = temp;
                                        }
                                        catch { }

                                        // verifica se existe uma instalacao em progresso na maquina onde corre o servico
                                        if (IniFileAccessHelper.IniReadValue(configurationFile, "Servidor", "InstallationInProgress") == "1")
                                            installationInProgress = true;

                                        // ordem de instalacao
                                        installationOrder = IniFileAccessHelper.IniReadValue(configurationFile, "Servidor", "Apls");
                                    }
                                }

                                // Application
                                foreach (string subKeyName3 in line.GetSubKeyNames())
                                {
                                    // Each subkey of a line is one application; its values supply
                                    // the registry fields and its subkey name becomes Application.
                                    RegistryKey app = line.OpenSubKey(subKeyName3);
                                    Dictionary<string, string> appDesc = GetDescriptions(app, "Application");

                                    // Create new application definition
                                    ApplicationDefinition appDef = new ApplicationDefinition();
                                    appDef.Family = subKeyName1;
                                    appDef.Connector = connector;
                                    appDef.Line = subKeyName2;
                                    appDef.Application = subKeyName3;
                                    appDef.Description = appDesc;

                                    // Extended Property
                                    appDef.FamilyDescription = familyDesc;
                                    appDef.LineDescription = lineDesc;

                                    // Registry Keys
                                    appDef.Version = (string)app.GetValue("VERSION");
                                    appDef.CommonFiles = (string)app.GetValue("PRODUCTCOMMONFILES");
                                    appDef.InstallDir = (string)app.GetValue("PRODUCTINSTALLDIR");
                                    // ProductID is the uppercased family, line and application
                                    // joined with '_', e.g. "hr", "le", "sal" gives "HR_LE_SAL".
                                    appDef.ProductID = GenerateKey(appDef.Family, appDef.Line, appDef.Application);
                                    appDef.RelativePackagePath = (string)app.GetValue("RELATIVEPACKAGEPATH");
                                    // The default "" covers a missing RELATIVEDRPATH; the null
                                    // check below keeps the property from ever being null.
                                    appDef.RelativeDayReleasePackagePath = (string)app.GetValue("RELATIVEDRPATH", "");
                                    if (appDef.RelativeDayReleasePackagePath == null)
                                        appDef.RelativeDayReleasePackagePath = "";
                                    // A missing INSTALLTYPE gives a null object, which
                                    // Convert.ToInt32 turns into 0, so it maps to the enum value
                                    // 0.
                                    appDef.InstallType = (InstallTypeEnum)Convert.ToInt32(app.GetValue("INSTALLTYPE"));
                                    appDef.KeyDisk = keyDisk;
                                    appDef.KeyReg = keyReg;
                                    appDef.SilentModeArguments = (string)app.GetValue("SILENTMODEPARAMETERS");
                                    appDef.ServerPath = string.Empty;

                                    // Server Information
                                    string[] valueNames = app.GetValueNames();
                                    // Extended properties are only collected when the key holds
                                    // more than five values; otherwise ExtendedProperties keeps
                                    // the default of a new ApplicationDefinition.
                                    if (valueNames.Length > 5)
                                    {
                                        appDef.ExtendedProperties = new Dictionary<string, string>();
                                        foreach (string propName in valueNames)
                                        {
                                            // Only the six names in IsKnownKey are excluded, so
                                            // values such as KEYDISK-like or SILENTMODEPARAMETERS
                                            // entries also land here; each collected value must be
                                            // a string or the cast throws.
                                            if (!IsKnownKey(propName))
                                            {
                                                appDef.ExtendedProperties.Add(propName, (string)app.GetValue(propName, string.Empty));
                                            }
                                        }
                                    }

                                    // These calls all read the cached ini, and UpdateAvailable is
                                    // only checked after them, so they must run before the trace
                                    // below.
                                    appDef.SetServerVersion(configurationFile);
                                    appDef.SetUpdateRequired(configurationFile, installationInProgress);
                                    appDef.SetFullUpdateRequired(configurationFile, installationInProgress);
                                    appDef.SetUpdatePath(originalConfigFile, configurationFile);
                                    appDef.SetInstallationOrder(configurationFile, installationOrder);
                                    appDef.SetModulesInUse(mAutoUpdateKeyPath);

                                    if (appDef.UpdateAvailable)
                                    {
                                        // The description dictionaries are indexed by LCID;
                                        // GetDescriptions adds an entry for the culture LCID it
                                        // computes when the registry has none.
                                        LogHandler.Trace("Ixriren Deployment Center Client v3.0", "WorkstationManager", Resources.RES_UpdateDetectedApp + ": " + appDef.FamilyDescription[LCID] + " " + appDef.LineDescription[LCID] + " " + appDef.Application + "!\n" + Resources.RES_ModuleUpdateDesc, LogHandler.LogImportance.Low);
                                    }

                                    // A duplicate ProductID makes Add throw, which aborts the
                                    // whole scan through the catch below.
                                    objProductCollection.Add(appDef.ProductID, appDef);
                                    app.Close();
                                }

                                line.Close();
                            }

                            family.Close();
                        }
                        // Keys are closed level by level after their children are done, since each
                        // child was opened from its parent.
                        key.Close();
                    }

                    ImpersonationProxy.EndImpersonateStoredUser();

                    return objProductCollection;
                }
                else
                    throw new Exception(Resources.RES_ImpersionationError2);
            }
            catch
            {
                ImpersonationProxy.EndImpersonateStoredUser();
                throw;
            }
        }

        #endregion

        #region Client configuration

        /// <summary>
        /// Deserializes ServiceConfiguration.xml from the client's install folder and derives
        /// ServerName from the AWS300 ini path; any failure is logged as critical and rethrown.
        /// </summary>
        public static ServiceConfiguration LoadServiceConfiguration() //serialization
        {
            try
            {
                //leitura dos parametros da configuracao do cliente
                string iniFile = GetInstanceConfigurationFile("AWS300", "WindowsService300");
                ServiceConfiguration clientConfiguration = XamlLoader<ServiceConfiguration>.Deserialize((string)Registry.LocalMachine.OpenSubKey(RegistryProxy.ServicesRegKeyPath + "\\Ixriren AutoUpdateClient").GetValue("PRODUCTINSTALLDIR") + "\\Configuration\\ServiceConfiguration.xml", GetNameSpaccings());

                // A UNC ini path names its server in the first segment:
                // \\SRV\Share\WindowsService300\... yields "SRV"; any other path is treated as
                // local.
                if (iniFile.StartsWith(@"\\"))
                {
                    // Replace removes every double backslash, not just the leading one, which
                    // leaves the server name as the first segment after the split.
                    iniFile = iniFile.Replace("\\\\", "");
                    clientConfiguration.ServerName = iniFile.Split('\\')[0];
                }
                else
                    clientConfiguration.ServerName = "localhost";

                // A zero or negative timeout becomes 5 in the returned object only; the file on
                // disk is not changed here.
                if (clientConfiguration.ServiceTimeout <= 0)
                    clientConfiguration.ServiceTimeout = 5;


                return clientConfiguration;
            }
            catch (Exception ex)
            {
                LogHandler.UnhandledError("Ixriren Deployment Center Client v3.0", Resources.RES_ConfigLoadError, ex, 0, 0, TraceEventType.Critical);
                throw ex;
            }
        }

        /// <summary>
        /// Writes the configuration back to the same ServiceConfiguration.xml that
        /// LoadServiceConfiguration reads, so a ServerName or timeout set during loading is
        /// persisted too.
        /// </summary>
        public static void SaveServiceConfiguration(ServiceConfiguration svcConfig)
        {
            RegistryKey m_regKey = Registry.LocalMachine.OpenSubKey(RegistryProxy.ServicesRegKeyPath + "\\Ixriren AutoUpdateClient");
            string serviceLocation = (string)m_regKey.GetValue("PRODUCTINSTALLDIR");
            string outputFile = serviceLocation + "\\Configuration\\ServiceConfiguration.xml";
            m_regKey.Close();

            XamlLoader<ServiceConfiguration>.Serialize(outputFile, svcConfig);
        }

        #endregion

        #region Client Execution

        /// <summary>
        /// Reads LastExecution from the client's service key and parses it with the pt-PT culture;
        /// an empty value, a missing key or value, or an unparsable string all give a date one year
        /// back.
        /// </summary>
        public static DateTime GetLastExecutionDate()
        {
            try
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryProxy.ServicesRegKeyPath + "\\Ixriren AutoUpdateClient");
                string lastVerification = key.GetValue("LastExecution").ToString();
                key.Close();

                if (lastVerification.Length > 0)
                    return DateTime.Parse(lastVerification, CultureInfo.CreateSpecificCulture("pt-PT"));
                else
                    return DateTime.Now.AddYears(-1);
            }
            catch (Exception)
            {
                return DateTime.Now.AddYears(-1);
            }
        }

        public static void SetLastExecutionDate()
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryProxy.ServicesRegKeyPath + "\\Ixriren AutoUpdateClient", true);
            // Written with the same culture used for parsing in GetLastExecutionDate, so the date
            // separator in the custom format and the parse agree.
            key.SetValue("LastExecution", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.CreateSpecificCulture("pt-PT")), RegistryValueKind.String);
        }

        public static void ResetLastExecutionDate()
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryProxy.ServicesRegKeyPath + "\\Ixriren AutoUpdateClient", true);
            // An empty string is what makes GetLastExecutionDate return a date one year back.
            key.SetValue("LastExecution", "", RegistryValueKind.String);
        }

        /// <summary>
        /// Verifica se existe alguma instalacao lockada no servidor
        /// </summary>
        /// <returns></returns>
        public static bool InstallationLockedByAdmin()
        {
            // Family "AWS" rather than "AWS300", so the default server path fallback does not
            // apply: without the registry key the result is null and the method returns false.
            string iniFile = GetInstanceConfigurationFile("AWS", "WindowsService300");

            if (!string.IsNullOrEmpty(iniFile))
            {
                // Not locked returns false. Locked without WorkstationsLockOverride=1 returns
                // true. With override, an empty bypass list returns true; otherwise true unless
                // this machine name is in the list, compared case-insensitively. Example:
                // "PC1;PC2" on PC2 returns false.
                if (IniFileAccessHelper.IniReadValue(iniFile, "Servidor", "WorkstationsLockedByUser") == "1")
                {
                    if (IniFileAccessHelper.IniReadValue(iniFile, "Servidor", "WorkstationsLockOverride") == "1")
                    {
                        // lista de maquinas que estao autoizadas a ignorar o lock
                        var bypassList = IniFileAccessHelper.IniReadValue(iniFile, "Servidor", "WorkstationAllowedToBypassLock");
                        if (bypassList.Length > 0)
                        {
                            // A list with a ';', including a single name with a trailing ';', goes
                            // through the split; a single name without one falls through to the
                            // final false when it matches this machine.
                            if (bypassList.Contains(";"))
                            {
                                foreach (var ws in bypassList.Split(';'))
                                {
                                    if (ws.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                                        return false;
                                }
                                return true;
                            }
                            else if (!bypassList.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                            {
                                return true;
                            }
                        }
                        else
                        {
                            // se so esta activa a flag de override e nao existe lista de permitidos, bloqueiam-se todos
                            return true;
                        }
                    }
                    else
                    {
                        // se nao esta activo o override do lock, bloqueiam-se todos
                        return true;
                    }
                }

            }

            return false;
        }

        /// <summary>
        /// Verifica se existe alguma instalacao feita no servidor
        /// </summary>
        /// <returns></returns>
        public static bool InstallationInProgress()
        {
            // Reads WorkstationsLockedByService, a different key from the Servidor
            // InstallationInProgress flag that the application scan reads; as above, "AWS" gets no
            // default path and a missing key returns false.
            string iniFile = GetInstanceConfigurationFile("AWS", "WindowsService300");

            if (!string.IsNullOrEmpty(iniFile))
            {
                if (IniFileAccessHelper.IniReadValue(iniFile, "Servidor", "WorkstationsLockedByService") == "1")
                {
                    return true;
                }

            }

            return false;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Returns the SetupN.ini path recorded for a registry product key, preferring PathSetupN
        /// over PathSetupPosto. For family AWS300 a missing key or missing values give
        /// ServerLocation\WindowsService300\SetupRede\LE\SetupN.ini, e.g.
        /// \\SRV\Share\WindowsService300\SetupRede\LE\SetupN.ini; any other family gets null.
        /// </summary>
        public static string GetInstanceConfigurationFile(string strFamily, string KeyReg)
        {
            RegistryKey family = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Ixriren\" + KeyReg, false);

            if (family == null && strFamily.Equals("AWS300", StringComparison.OrdinalIgnoreCase))
                return Path.Combine(ServiceWorkingThread.ServerLocation, "WindowsService300", @"SetupRede\LE\SetupN.ini");

            if (family == null)
                return null;

            string keyPath = (string)family.GetValue("PathSetupN");

            if (keyPath == null)
                keyPath = (string)family.GetValue("PathSetupPosto");

            family.Close();

            if (keyPath == null && strFamily.Equals("AWS300", StringComparison.OrdinalIgnoreCase))
                return Path.Combine(ServiceWorkingThread.ServerLocation, "WindowsService300", @"SetupRede\LE\SetupN.ini");

            return keyPath;
        }

        /// <summary>
        /// Derives a line's ini from the AWS300 ini by taking the part before \WindowsService300\
        /// and appending \&lt;KeyDisk&gt;\SetupRede\&lt;Line&gt;\SetupN.ini; e.g. \\SRV\Share plus
        /// HR and LE gives \\SRV\Share\HR\SetupRede\LE\SetupN.ini. If that file is missing the
        /// share root comes from NewApplicationsList.xml.
        /// </summary>
        public static string GetInstanceConfigurationFile(string strFamily, string Line, string KeyDisk) // legacy
        {
            string keyPath = GetInstanceConfigurationFile("AWS300", "WindowsService300");
            // The AWS300 lookup never returns null, but the split expects "\WindowsService300\" in
            // the path; without it the whole path becomes the root.
            string associatedIniFilePath = keyPath.Split(new string[] { @"\WindowsService300\" }, StringSplitOptions.None)[0] + @"\" + KeyDisk + @"\SetupRede\" + Line + @"\SetupN.ini";

            ImpersonationProxy.BeginImpersonateStoredUser();

            if (!File.Exists(associatedIniFilePath))
            {
                // The list file sits beside SetupRede: \\SRV\Share\WindowsService300\SetupRede\...
                // becomes \\SRV\Share\WindowsService300\AutoUpdate\Configuration.
                keyPath = keyPath.Split(new string[] { @"\SetupRede\" }, StringSplitOptions.None)[0] + @"\AutoUpdate\Configuration";

                string newAppsListFilePath = keyPath + @"\NewApplicationsList.xml";

                // A missing list file or a missing SERVER_SHARE row throws; an ini still absent at
                // the listed share gives a warning and an empty string.
                if (!File.Exists(newAppsListFilePath))
                    throw new Exception(string.Format(Resources.RES_MissingNewAppsFile, strFamily, Line, newAppsListFilePath));
                else
                {
                    FamiliesList list = new FamiliesList();
                    list.ReadXml(newAppsListFilePath);

                    // Single quotes are doubled because DataTable.Select filters use quoted string
                    // literals; null family or line values are treated as empty.
                    var rows = list.ProductParameters.Select("Family = '" + (strFamily ?? string.Empty).Replace("'", "''") + "'" + " AND Line = '" + (Line ?? string.Empty).Replace("'", "''") + "'" + " AND ParameterID = 'SERVER_SHARE'");

                    if (rows.Length == 0)
                        throw new Exception(string.Format(Resources.RES_UnknownShare1, strFamily, Line, KeyDisk, newAppsListFilePath));
                    else
                        associatedIniFilePath = rows[0]["SelectedValue"].ToString() + @"\" + KeyDisk + @"\SetupRede\" + Line + @"\SetupN.ini";

                    if (!File.Exists(associatedIniFilePath))
                    {
                        LogHandler.Trace("Ixriren Deployment Center v3.0", "", string.Format(Resources.RES_UnknownShare2, associatedIniFilePath, KeyDisk), 0, 0, TraceEventType.Warning);
                        return string.Empty;
                    }
                }
            }

            ImpersonationProxy.EndImpersonateStoredUser();

            return associatedIniFilePath;
        }

        /// <summary>
        /// Returns the ThirdParty folder under the AWS300 line folder, ending in a backslash, e.g.
        /// \\SRV\Share\WindowsService300\SetupRede\LE\ThirdParty\.
        /// </summary>
        public static string GetGlobalThirdPartyRepository()
        {
            RegistryKey auRegKeyPath = Registry.LocalMachine.OpenSubKey(RegistryProxy.PwsRegistryKeyPath, false);
            string configurationFile = GetInstanceConfigurationFile("AWS300", "WindowsService300");
            auRegKeyPath.Close();

            string thirdPartyFolder = configurationFile.Split(new string[] { @"\WindowsService300\" }, StringSplitOptions.None)[0] + @"\WindowsService300\SetupRede\LE\ThirdParty\";
            return thirdPartyFolder;

        }

        /// <summary>
        /// Returns the WindowsService300 folder from the AWS300 ini path, e.g.
        /// \\SRV\Share\WindowsService300, with no trailing backslash.
        /// </summary>
        public static string GetWindowsServiceServerRootFolder()
        {
            RegistryKey auRegKeyPath = Registry.LocalMachine.OpenSubKey(RegistryProxy.PwsRegistryKeyPath, false);
            string configurationFile = GetInstanceConfigurationFile("AWS300", "WindowsService300");
            auRegKeyPath.Close();

            string thirdPartyFolder = configurationFile.Split(new string[] { @"\WindowsService300\" }, StringSplitOptions.None)[0] + @"\WindowsService300";
            return thirdPartyFolder;
        }

        /// <summary>
        /// Protects the UTF-16 bytes of the machine name with DPAPI at LocalMachine scope, using
        /// "machine|OS version" as entropy, and turns the protected bytes into a string with ASCII
        /// decoding.
        /// </summary>
        private static string CreateAuthToken()
        {
            string stringw = Environment.MachineName + "|" + Environment.OSVersion.VersionString;
            byte[] bytesw = Encoding.Unicode.GetBytes(stringw);
            return Encoding.ASCII.GetString(ProtectedData.Protect(Encoding.Unicode.GetBytes(Environment.MachineName), bytesw, DataProtectionScope.LocalMachine));
        }

        #endregion

        #region Generic Helpers

        /// <summary>
        /// Uppercases each part so keys match regardless of the registry's casing, e.g. ("aws300",
        /// "le", "aup") gives "AWS300_LE_AUP".
        /// </summary>
        private static string GenerateKey(string family, string line, string product)
        {
            return string.Format("{0}_{1}_{2}", family.ToUpper(), line.ToUpper(), product.ToUpper());
        }

        /// <summary>
        /// Collects the suffix after the first '_' of each value name that starts with APPLICATION
        /// under the PWS key, e.g. Application_1046 gives "1046"; such a name without '_' throws.
        /// </summary>
        private static List<string> GetSupportedLanguages()
        {
            List<string> list = new List<string>();

            RegistryKey auRegKeyPath = Registry.LocalMachine.OpenSubKey(RegistryProxy.PwsRegistryKeyPath);
            string[] names = auRegKeyPath.GetValueNames();

            foreach (string name in names)
            {
                // Application_1046
                if (name.ToUpper().StartsWith("APPLICATION"))
                {
                    string[] parts = name.Split('_');
                    list.Add(parts[1]);
                }
            }

            return list;
        }

        /// <summary>
        /// Builds an LCID-to-text map from values named &lt;StartString&gt;_&lt;lcid&gt;, matched
        /// case-insensitively, so Family_1033 gives key "1033". Two names with the same second
        /// segment, such as Family_1033 and Family_1033_x, make Add throw.
        /// </summary>
        private static Dictionary<string, string> GetDescriptions(RegistryKey registryKey, string StartString)
        {
            Dictionary<string, string> dic = new Dictionary<string, string>();

            string[] names = registryKey.GetValueNames();
            foreach (string name in names)
            {
                if (name.ToUpper().StartsWith(StartString.ToUpper()))
                {
                    string[] parts = name.Split('_');
                    dic.Add(parts[1], (string)registryKey.GetValue(name));
                }
            }

            // Backward compatibility
            if (!dic.ContainsKey("32001"))
            {
                if (dic.ContainsKey("2070"))
                    dic.Add("32001", dic["2070"]);
            }

            int lcidInt = GlobalizationHelper.GetCurrentCultureLcid(false);
            string lcid = lcidInt.ToString(); ;
            // Ensures an entry for the current culture's LCID: the 1033 text when present, else an
            // empty string, so indexing by that LCID finds a key.
            if (!dic.ContainsKey(lcid))
            {
                if (dic.ContainsKey("1033"))
                    dic.Add(lcid, dic["1033"]);
                else
                    dic.Add(lcid, string.Empty);
            }

            return dic;
        }

        #endregion

        #region Juggle

        /// <summary>
        /// Namespaces passed to XamlLoader.Deserialize on every load in this class.
        /// </summary>
        private static string[] GetNameSpaccings()
        {
            return new string[] { "Drarotro.AutoUpdateClient.Core.Configuration", "Drarotro.Hesiod.Core.Configuration" };
        }

        /// <summary>
        /// Builds the AUP entry from the client's own service key with fixed family AWS300, line LE
        /// and InstallationOrder 2, giving ProductID AWS300_LE_AUP. Only server version, update
        /// flag and update path are set, not the full set used for registry applications.
        /// </summary>
        private static ApplicationDefinition LoadAUPApplication(string originalConfigFile, string configurationFile, bool installationInProgress)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(mAutoUpdateKeyPath);

            ApplicationDefinition appDef = new ApplicationDefinition();
            appDef.Description = GetDescriptions(key, "Application");

            // get family/line
            appDef.Family = "AWS300";
            appDef.Application = "AUP";
            List<string> languages = GetSupportedLanguages();
            appDef.FamilyDescription = new Dictionary<string, string>();
            appDef.LineDescription = new Dictionary<string, string>();
            // Union adds LCID to the language list without duplicates, so Add never sees the same
            // key twice and the LCID lookup in the trace below finds an entry.
            foreach (string lang in languages.Union(new[] { LCID }))
            {
                appDef.FamilyDescription.Add(lang, "Windows Service v3.0");
                appDef.LineDescription.Add(lang, "Executive");
            }

            appDef.Line = "LE";
            appDef.Version = (string)key.GetValue("VERSION");
            appDef.CommonFiles = (string)key.GetValue("PRODUCTCOMMONFILES");
            appDef.InstallDir = (string)key.GetValue("PRODUCTINSTALLDIR");
            appDef.RelativePackagePath = (string)key.GetValue("RELATIVEPACKAGEPATH");
            appDef.ProductID = GenerateKey(appDef.Family, "LE", appDef.Application);
            appDef.KeyDisk = "WindowsService300";
            appDef.KeyReg = "WindowsService300";
            appDef.SetServerVersion(configurationFile);
            appDef.SetUpdateRequired(configurationFile, installationInProgress);

            if (appDef.UpdateAvailable)
                LogHandler.Trace("Ixriren Deployment Center Client v3.0", "WorkstationManager", Resources.RES_UpdateDetectedApp + ": " + appDef.FamilyDescription[LCID] + " " + appDef.LineDescription[LCID] + " " + appDef.Application + "!\n" + Resources.RES_ModuleUpdateDesc, LogHandler.LogImportance.Low);

            appDef.SetUpdatePath(originalConfigFile, configurationFile);
            appDef.InstallationOrder = 2;
            appDef.ServerPath = string.Empty;

            key.Close();

            return appDef;
        }

        /// <summary>
        /// The six value names mapped to fixed ApplicationDefinition fields, compared uppercased;
        /// any other name counts as an extended property.
        /// </summary>
        private static bool IsKnownKey(string lineSubKey)
        {
            string key = lineSubKey.ToUpper();
            if (key == "PRODUCTCOMMONFILES" || key == "PRODUCTINSTALLDIR" || key == "PRODUCTID" || key == "VERSION" || key == "INSTALLTYPE" || key == "RELATIVEPACKAGEPATH")
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds the AWS entry from the PWS registry key, taking Family from its FAMILY value,
        /// with line LE and InstallationOrder 1, so it sorts before AUP; a FAMILY of AWS300 gives
        /// ProductID AWS300_LE_AWS.
        /// </summary>
        private static ApplicationDefinition LoadAWSApplication(string originalConfigFile, string configurationFile, bool installationInProgress)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryProxy.PwsRegistryKeyPath);

            ApplicationDefinition appDef = new ApplicationDefinition();
            appDef.Description = GetDescriptions(key, "Application");

            // get family/line
            appDef.Family = (string)key.GetValue("FAMILY");
            appDef.Line = "LE";
            appDef.Application = "AWS";
            List<string> languages = GetSupportedLanguages();
            appDef.FamilyDescription = new Dictionary<string, string>();
            appDef.LineDescription = new Dictionary<string, string>();
            foreach (string lang in languages.Union(new[] { LCID }))
            {
                appDef.FamilyDescription.Add(lang, "Windows Service v3.0");
                appDef.LineDescription.Add(lang, "Executive");
            }

            appDef.Version = (string)key.GetValue("VERSION");
            appDef.CommonFiles = (string)key.GetValue("PRODUCTCOMMONFILES");
            appDef.InstallDir = (string)key.GetValue("PRODUCTINSTALLDIR");
            appDef.RelativePackagePath = (string)key.GetValue("RELATIVEPACKAGEPATH");
            appDef.ProductID = GenerateKey(appDef.Family, "LE", appDef.Application);
            appDef.KeyDisk = "WindowsService300";
            appDef.KeyReg = "WindowsService300";

            appDef.SetServerVersion(configurationFile);
            appDef.SetUpdateRequired(configurationFile, installationInProgress);

            if (appDef.UpdateAvailable)
                LogHandler.Trace("Ixriren Deployment Center Client v3.0", "WorkstationManager", Resources.RES_UpdateDetectedApp + ": " + appDef.FamilyDescription[LCID] + " " + appDef.LineDescription[LCID] + " " + appDef.Application + "!\n" + Resources.RES_ModuleUpdateDesc, LogHandler.LogImportance.Low);

            appDef.SetUpdatePath(originalConfigFile, configurationFile);
            appDef.InstallationOrder = 1;
            appDef.ServerPath = string.Empty;

            key.Close();

            return appDef;
        }

        #endregion

        #region Variables
        /// <summary>
        /// Registry path of the client's auto-update key; the Applications subkey below it holds
        /// the family, line and application tree.
        /// </summary>
        private static string mAutoUpdateKeyPath = RegistryProxy.ServicesRegKeyPath + @"\" + GlobalConsts.cAutoUpdateClientKey;

        /// <summary>
        /// Set once at type initialization and refreshed by LoadLastInstallationLog only when the
        /// application list is rebuilt there; the AWS and AUP builders add this key to their
        /// description maps and every update trace reads descriptions by it.
        /// </summary>
        private static string LCID = GlobalizationHelper.GetCurrentCultureLcid(true).ToString();
        #endregion
    }
}
