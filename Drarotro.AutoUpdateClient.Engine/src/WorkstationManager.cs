/*
 * Runs software installs on a workstation for the deployment service. It builds install lists
 * grouped by instance, stops the instance's services, installs missing prerequisites and
 * applications through the deployer helpers, and restarts the services. Each step and the final
 * outcome are reported through the communication server and the persisted status. Both install
 * entry points share state kept on ServiceWorkingThread: the in-progress flag, the blocked-install
 * times and the loaded application definitions. A service-update marker is saved before each
 * update deploy and reset afterwards, so ValidateServiceUpdates can report, at startup, any deploy
 * that never reached the reset.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using PRSN = Drarotro.AutoUpdateClient.Engine.Properties.Resources; // Resources for instance of PRSN
using Microsoft.Win32;
using System.Diagnostics;
using Drarotro.AutoUpdateClient.Core;
using Drarotro.AutoUpdateClient.Core.Configuration;
using Drarotro.AutoUpdate.Core.ServiceContracts;
using Drarotro.AutoUpdate.Core;
using Drarotro.AutoUpdateClient.Core.Static_Helpers;
using Drarotro.Hesiod.Core.Log;
using Drarotro.Hesiod.Core.Xaml;
using Drarotro.Hesiod.DataModel.Communication.Specific;
using Drarotro.Hesiod.Core.Registry;
using Drarotro.Hesiod.Core.Globalization;

namespace Drarotro.AutoUpdateClient.Engine
{
    /// <summary>
    /// Only one install runs at a time. Both install entry points return at once while
    /// ServiceWorkingThread.InstallationInProgress is set, so a request that arrives during an
    /// install is dropped, not queued, and the caller gets no message about it.
    /// </summary>
    public class WorkstationManager
    {
        /// <summary>
        /// Passed as the source title to every LogHandler call in this class, so all traces from
        /// here appear under one name.
        /// </summary>
        private const string ServiceTitle = "Ixriren Deployment Center Client v3.0";

        /// <summary>
        /// Path of the client's settings key, relative to HKLM. It is built once when the type is
        /// first used. The install methods read its ProductInstallDir value as the client folder,
        /// and DeploymentHelper.isAppInstalled receives the path to check installed apps.
        /// </summary>
        static string mAutoUpdateKeyPath = RegistryProxy.ServicesRegKeyPath + @"\" + GlobalConsts.cAutoUpdateClientKey;
        /// <summary>
        /// Set to true by an application deploy that asks for a reboot, and reset at the start of
        /// CheckAndInstallServerUpdates. Requirement installs report a reboot on their own entry
        /// but never set this, so they don't change the final Reboot outcome.
        /// </summary>
        public bool RebootRequired { get; set; }

        /// <summary>
        /// Must be assigned before either install method runs. Both use it for every status write,
        /// the history clean, and the MaximumWaitPeriod that ValidateProcessList compares block
        /// times against.
        /// </summary>
        public ServiceConfiguration serviceConfiguration { get; set; }
        public Dictionary<string, ApplicationDefinition> Applications { get; set; }

        /// <summary>
        /// The current culture's LCID as a string, computed once per process. It is the key into
        /// every localized family, line and application description dictionary read below, so those
        /// lookups depend on the culture at first use.
        /// </summary>
        private static string LCID = GlobalizationHelper.GetCurrentCultureLcid(true).ToString();

        /// <summary>
        /// A single InstallStatus field shared by ValidateServiceUpdates, LoadNewAppsList and
        /// LoadUpdateList. Each of them reassigns it, so it only holds the entry most recently
        /// being built or reported.
        /// </summary>
        private InstallStatus objInstallLog;
        /// <summary>
        /// The list reported with each message and saved at the end of a run. Each entry point
        /// replaces it, and the catch blocks iterate it, so it must hold the current run's entries
        /// before anything can throw.
        /// </summary>
        private List<InstallStatus> lstInstallLog;

        /// <summary>
        /// Makes sure the static dictionary of first-block times exists. It is shared by every
        /// instance through ServiceWorkingThread, so block times survive across WorkstationManager
        /// objects.
        /// </summary>
        public WorkstationManager()
        {
            //inicializar dictionary que mantem o registo de ultimas instalações bloqueadas
            if (ServiceWorkingThread.blockedInstalls == null)
                ServiceWorkingThread.blockedInstalls = new Dictionary<string, DateTime>();
        }

        /// <summary>
        /// Valida se existe uma atualização no serviço que falhou e efetua testes para validar se precisa ser re-instalada ou se foi concluída com sucesso ou se precisa de reboot.
        /// Apenas é usado no arranque do serviço.
        /// </summary>
        /// <param name="communicationServer"></param>
        public void ValidateServiceUpdates(CommunicationServer communicationServer)
        {
            // Everything runs inside the try. Any failure, including a missing registry key or
            // value, is sent to the communication server as a final InstallFailed message before
            // the exception reaches the caller.
            try
            {
                // Blocks until no process has either installer executable loaded, so a marker is
                // not tested while a setup is still running.
                this.WaitForSetupToFinish();

                SetupDeploy deployer = new SetupDeploy();
                // OpenSubKey with one argument opens the key read-only and returns null when the
                // key is absent. In that case the GetValue call below throws, and the catch
                // reports the failure.
                RegistryKey localMachine86 = Registry.LocalMachine.OpenSubKey(mAutoUpdateKeyPath);

                // carrega aplicações disponiveis (caso não exista)
                if (ServiceWorkingThread.AvailableApplications == null)
                    ServiceWorkingThread.AvailableApplications = PersistenceHelper.LoadSettingsFromCurrentInstallation();

                // Fresh report objects for this pass. Only one InstallStatus is built, because the
                // method handles at most one interrupted app before returning.
                objInstallLog = new InstallStatus();
                lstInstallLog = new List<InstallStatus>();

                //obter as instâncias instaladas
                var installedInstances = ServiceWorkingThread.AvailableApplications.Values.Select(p => new { Family = p.Family, Line = p.Line }).Distinct();

                // This folder is used below to locate the Configuration folder for the RunOnce
                // operations. If the value is missing, the cast gives null and the later
                // Path.Combine throws ArgumentNullException.
                deployer.AutoUpdateClientFolder = (string)localMachine86.GetValue("ProductInstallDir");

                //Obter todos os updates por instância
                ApplicationStatus svcApp = null;
                // Distinct compares the anonymous Family/Line pairs by value, so each instance is
                // visited once.
                foreach (var item in installedInstances)
                {
                    // Family and Line are compared ignoring case. Definitions are taken in
                    // InstallationOrder, so the first one with a saved marker in that order is the
                    // one handled.
                    foreach (ApplicationDefinition app in ServiceWorkingThread.AvailableApplications.Values.Where(p => p.Family.Equals(item.Family, StringComparison.InvariantCultureIgnoreCase) && p.Line.Equals(item.Line, StringComparison.InvariantCultureIgnoreCase)).OrderBy(p => p.InstallationOrder).ToList())
                    {
                        // Loads the marker that CheckAndInstallServerUpdates saves with
                        // SaveServiceUpdateLog just before deploying an update and clears with
                        // ResetServiceLog after the deploy returns. A non-null result means that
                        // deploy never reached the reset.
                        svcApp = PersistenceHelper.LoadServiceUpdateLog(app);

                        if (svcApp != null) //Se existe ficheiro de log do serviço significa que o serviço foi parado a meio da instalação
                        {
                            //Log Handler
                            LogHandler.Trace(ServiceTitle, "WorkstationManager", PRSN.RES_TestServiceUpdate + "\n" + PRSN.RES_Instance + ": " + item.Family + "_" + item.Line);

                            // The deployer is new here; only its client folder has been set. The
                            // Reboot and InstallError values read below describe this test call
                            // alone.
                            bool success = deployer.TestLastUpdate();

                            //ficheiro
                            svcApp.InstallEnd = DateTime.Now;
                            // The end time is stamped before the outcome is known. The marker's
                            // ApplicationStatus becomes the only app reported for the instance.
                            objInstallLog.InstallEnd = svcApp.InstallEnd;
                            objInstallLog.ApplicationStatus.Add(svcApp);
                            objInstallLog.InstallIntance = item.Family + "_" + item.Line;
                            // This one-entry list is what the communication server receives with
                            // every final message sent below.
                            lstInstallLog.Add(objInstallLog); // log para servidor e interface ws

                            if (success)
                            {
                                // The test succeeded and a reboot is needed. The state is
                                // recorded, and the RunOnce operations are queued for the next
                                // start.
                                if (deployer.Reboot)
                                {
                                    svcApp.InstallState = InstallationState.InstallCompletedWithReboot;
                                    svcApp.InstallStateDescription = svcApp.InstallState.ToString();
                                    objInstallLog.InstallState = svcApp.InstallState;
                                    LogHandler.Trace(ServiceTitle, "WorkstationManager", string.Format(PRSN.RES_InstallEnd, DateTime.Now.ToString()) + ". " + PRSN.RES_NeedReboot + "\n" + PRSN.RES_Instance + ": " + objInstallLog.InstallIntance + " " + PRSN.RES_Module + ": " + app.Application);

                                    //run the RunOnceSetup.exe on the next restart
                                    if (Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\RunOnce") != null && !svcApp.Application.Equals("AUP") && !svcApp.Application.Equals("AWS"))
                                    {
                                        // The Configuration folder depends on the role: on a
                                        // server it sits under the deployment center folder,
                                        // otherwise under the client folder read from the
                                        // registry. The Reboot message is sent only inside this
                                        // block. If the RunOnce key can't be opened, or the app
                                        // code is one of the two excluded codes, no final message
                                        // is sent for this outcome.
                                        if (ServiceWorkingThread.isServer)
                                            RunOnceHelper.AddRecentOperations(Path.Combine(ServiceWorkingThread.DeploymentCenterInstallDir, "Configuration"));
                                        else
                                            RunOnceHelper.AddRecentOperations(Path.Combine(deployer.AutoUpdateClientFolder, "Configuration"));

                                        communicationServer.SendFinalMessage(null,
                                            PRSN.RES_InstallationOf + " " + app.FamilyDescription[LCID].ToString() + ": " + app.Application + " (" + app.LineDescription[LCID].ToString() + PRSN.RES_CompleteReboot,
                                            ImportanceEnum.Error,
                                            MessageTypeEnum.Reboot,
                                            lstInstallLog);
                                    }
                                }
                                else
                                {
                                    //ficheiro
                                    svcApp.InstallState = InstallationState.InstallCompletedWithSuccess;
                                    svcApp.InstallStateDescription = svcApp.InstallState.ToString();
                                    objInstallLog.InstallState = svcApp.InstallState;

                                    // Completed without a reboot, so the final message is
                                    // InstallSucceeded. Every final message in this method is sent
                                    // with Error importance, whatever the outcome.
                                    LogHandler.Trace(ServiceTitle, "WorkstationManager", string.Format(PRSN.RES_InstallEnd, DateTime.Now.ToString()) + "\n" + PRSN.RES_Instance + ": " + objInstallLog.InstallIntance + " " + PRSN.RES_Module + ": " + app.Application);
                                    communicationServer.SendFinalMessage(null,
                                        PRSN.RES_InstallationOf + " " + app.FamilyDescription[LCID].ToString() + ": " + app.Application + " (" + app.LineDescription[LCID].ToString() + PRSN.RES_Complete,
                                        ImportanceEnum.Error,
                                        MessageTypeEnum.InstallSucceeded,
                                        lstInstallLog);
                                }
                            }
                            else
                            {
                                // TestLastUpdate returned false. The failure is traced as Critical
                                // with the deployer's InstallError, and the app is reported as
                                // InstallFailed with that error appended to the text.
                                LogHandler.Trace(ServiceTitle, "WorkstationManager", PRSN.RES_InstallFailed + "\n" + PRSN.RES_Instance + ": " + objInstallLog.InstallIntance + " " + PRSN.RES_Module + ": " + app.Application + " " + PRSN.RES_Error + ": " + deployer.InstallError, 3000, 0, TraceEventType.Critical);
                                //ficheiro
                                svcApp.InstallState = InstallationState.InstallCompletedWithErrors;
                                svcApp.InstallStateDescription = svcApp.InstallState.ToString();
                                svcApp.InstallEnd = DateTime.Now;
                                objInstallLog.InstallState = svcApp.InstallState;
                                objInstallLog.ApplicationStatus.Add(svcApp); //log para servidor e interface ws
                                communicationServer.SendFinalMessage(null,
                                    PRSN.RES_InstallationOf + " " + app.FamilyDescription[LCID].ToString() + ": " + app.Application + " (" + app.LineDescription[LCID].ToString() + PRSN.RES_FailedWithError + " " + deployer.InstallError.ToString(),
                                    ImportanceEnum.Error,
                                    MessageTypeEnum.InstallFailed,
                                    lstInstallLog);
                            }
                            //log do DeploymentService
                            PersistenceHelper.SaveInstallationLog(objInstallLog);
                            //otimização de performance. A partir deste momento, guardar toda a informação que for preciso no ficheiro de log de instalação e apagar
                            PersistenceHelper.ResetServiceLog(app);

                            // The install log was saved and the marker reset just above, so the
                            // next start won't report the same app again. Returning here handles
                            // at most one marker per call, and it also skips the RunOnce execution
                            // below; that runs only on a start with no interrupted update.
                            return;
                        }
                    }
                }

                //Verificar se existem runonce operations 
                if (this.SystemUptime.TotalMinutes < 5)
                {
                    // SystemUptime gives elapsed time from the stopwatch timestamp. With 4 minutes
                    // of uptime, the pending RunOnce operations run; with 12 minutes they are
                    // skipped. So they run only when the service starts shortly after boot.
                    RunOnceHelper.ExecuteRunOnceOperations(Path.Combine(deployer.AutoUpdateClientFolder, "Configuration"));
                }


            }
            catch (Exception ex)
            {
                //ficheiro
                communicationServer.SendFinalMessage(null, ex.Message, ImportanceEnum.Error, MessageTypeEnum.InstallFailed, lstInstallLog);
                // The failure is reported first, with whatever list this pass has built, and then
                // rethrown so the caller also sees it.
                throw ex;
            }
        }

        /// <summary>
        /// Executa um pedido de instalação do servidor. Processa a instalação das aplicações do servidor de deployment.
        /// </summary>
        public void InstallNewApplications(string originatingSession, CommunicationServer communicationServer, List<ServerApp> apps, FamiliesList familiesList)
        {
            // Starts with an empty list, so the catch block has something to iterate even if the
            // failure happens before LoadNewAppsList. servicesList gathers what
            // ShutdownSpecificServices stops, and the same list is passed to
            // RestartSpecificServices for every instance.
            lstInstallLog = new List<InstallStatus>();
            var servicesList = new List<string>();

            // ErrorsExist stops all further work at the next app or instance. NoDiskSpace only
            // marks the app and the run; later apps are still tried.
            bool ErrorsExist = false;
            bool NoDiskSpace = false;

            //new requirements handling
            var rd = new RequirementsDeploy();

            // This return sits before the try, so the finally that clears the flag doesn't run. An
            // install already in progress keeps its flag set.
            if (ServiceWorkingThread.InstallationInProgress)
            {
                //o update já está em progresso e este pedido foi ignorado
                return;
            }

            // From here on, every exit passes through the finally that clears the flag, including
            // the early returns and exceptions.
            ServiceWorkingThread.InstallationInProgress = true;

            // pending starts as a copy of every requested app, including those with Install unset.
            // It loses each app as that app passes the disk check, and what remains is written to
            // disk before each deploy.
            List<ServerApp> pending = new List<ServerApp>();

            try
            {
                foreach (var item in apps)
                {
                    pending.Add(item);
                }

                // The same read-only open of the client key as at startup. If the key is missing,
                // GetValue throws NullReferenceException, which the catch reports as a failed
                // install.
                RegistryKey localMachine86 = Registry.LocalMachine.OpenSubKey(mAutoUpdateKeyPath);

                SetupDeploy deployer = new SetupDeploy();
                deployer.AutoUpdateClientFolder = (string)localMachine86.GetValue("ProductInstallDir");

                localMachine86.Close();


                //no final subir o semaforo
                PersistenceHelper.UpdateWorkstationServerStatus(serviceConfiguration, true, PersistenceHelper.enuServiceStatus.Busy, PRSN.RES_Status_Installing);
                // The stored user is impersonated before the saved server app list is read or
                // written. impersonationActive reports whether the impersonation took effect.
                ImpersonationProxy.BeginImpersonateStoredUser();

                // Without impersonation the request ends here with an Error status. No app is
                // installed, and the finally still clears the in-progress flag.
                if (!ImpersonationProxy.impersonationActive)
                {
                    communicationServer.SendFinalMessage(null, PRSN.RES_ImpersonationError, ImportanceEnum.Error, MessageTypeEnum.InstallFailed, null);
                    PersistenceHelper.UpdateWorkstationServerStatus(serviceConfiguration, true, PersistenceHelper.enuServiceStatus.Error, PRSN.RES_Status_ShareError);
                    return;
                }

                //guardar o familiyList num ficheiro no configurations
                var familyListPath = Path.Combine(deployer.AutoUpdateClientFolder, @"Configuration\ServerApps.xml");

                // A null familiesList means the request carried none. The copy saved by an earlier
                // request is read back if the file exists; otherwise an empty list is used. A
                // non-null list overwrites that saved copy, so later requests without a list see
                // the most recent one received.
                if (familiesList == null)
                {
                    familiesList = new FamiliesList();
                    //carregar do file
                    if (File.Exists(familyListPath))
                    {
                        familiesList.ReadXml(familyListPath);
                    }
                }
                else
                {
                    familiesList.WriteXml(familyListPath);
                }

                // Impersonation ends before the install loop, so deploys run under the service's
                // own account.
                ImpersonationProxy.EndImpersonateStoredUser();

                // valida estado do deployment service
                if (PersistenceHelper.InstallationInProgress())
                    {
                    // Either another install on the deployment service or an admin lock cancels
                    // the whole request. Nothing is installed, the status becomes Canceled, and
                    // the code then goes straight to the history clean.
                    communicationServer.SendFinalMessage(null, PRSN.RES_InstallerRunningOnServer, ImportanceEnum.Error, MessageTypeEnum.Info, lstInstallLog);
                    PersistenceHelper.UpdateWorkstationServerStatus(serviceConfiguration, true, PersistenceHelper.enuServiceStatus.Canceled, PRSN.RES_InstallInProgress);
                }
                else if (PersistenceHelper.InstallationLockedByAdmin())
                {
                    communicationServer.SendFinalMessage(null, PRSN.RES_WorkstationLocked2, ImportanceEnum.Error, MessageTypeEnum.Info, lstInstallLog);
                    PersistenceHelper.UpdateWorkstationServerStatus(serviceConfiguration, true, PersistenceHelper.enuServiceStatus.Canceled, PRSN.RES_Status_InstallBlocked);
                }
                else
                {

                    // The start of the steps is announced before the list is built, so this
                    // message carries the still-empty list.
                    communicationServer.SendMessage(null, PRSN.RES_BEFORE_INSTALL, ImportanceEnum.Error, MessageTypeEnum.TotalSteps, lstInstallLog);
                    // This replaces the list created at the top of the method.
                    lstInstallLog = LoadNewAppsList(apps);

                    //Obter todos os updates por instância
                    for (int i = 0; i < lstInstallLog.Count(); i++)
                    {
                        // Checked before each instance. After an error nothing more is installed,
                        // and the remaining instances keep the state LoadNewAppsList gave them.
                        if (ErrorsExist)
                            break;

                        var item = lstInstallLog[i];    // to avoid closure problems, and to make code simpler

                        ErrorsExist = false;

                        item.InstallBegin = DateTime.Now;
                        item.InstallState = InstallationState.InstallBegin;

                        // LoadNewAppsList creates an instance only when it has at least one app
                        // with Install set, and it puts that instance's requirements first. So the
                        // inner loop installs prerequisites before the instance's own apps.
                        if (item.ApplicationStatus.Count() > 0)
                        {
                            item.InstallBegin = DateTime.Now;
                            item.InstallIntance = item.Family + "_" + item.Line;
                            item.InstallState = InstallationState.InstallBegin;

                            // The instance's services are stopped before any of its apps install.
                            // They are restarted after the app loop, whether or not an app failed.
                            ShutdownSpecificServices(ref servicesList, item.Family + "_" + item.Line);

                            for (int j = 0; j < item.ApplicationStatus.Count; j++)
                            {
                                if (ErrorsExist)
                                    break;

                                var app = item.ApplicationStatus[j];    // to avoid closure problems, and to make code simpler

                                // Requirement entries come from AddRequirements with isRequirement
                                // set. They go through InstallRequirement with the shared
                                // RequirementsDeploy, whose Reboot and LastError describe only its
                                // most recent call.
                                if (app.isRequirement)
                                {
                                    app.InstallBegin = DateTime.Now;
                                    app.InstallState = InstallationState.InstallBegin;
                                    app.InstallStateDescription = app.InstallState.ToString();

                                    var appDescr = app.ApplicationDescription + " " + app.Version + "...";

                                    LogHandler.Trace(ServiceTitle, "WorkstationManager", PRSN.RES_Installing + " " + appDescr);
                                    communicationServer.SendMessage(null, PRSN.RES_Installing + " " + appDescr, ImportanceEnum.Verbose, MessageTypeEnum.Step, lstInstallLog);

                                    // A requirement name that InstallRequirement doesn't list
                                    // returns true, so it is reported as completed even though
                                    // nothing was installed.
                                    var success = InstallRequirement(rd, ref communicationServer, app);
                                    
                                    app.InstallEnd = DateTime.Now;
                                    app.FormattedDate = app.InstallEnd.ToShortDateString() + " " + app.InstallEnd.ToShortTimeString();

                                    if (success)
                                    {
                                        // A requirement that needs a reboot is reported on its own
                                        // entry only. It leaves RebootRequired unchanged, so it
                                        // does not by itself produce the final Reboot outcome.
                                        if (rd.Reboot)
                                        {
                                            app.InstallState = InstallationState.InstallCompletedWithReboot;
                                            app.InstallStateDescription = app.InstallState.ToString();

                                            LogHandler.Trace(ServiceTitle, "WorkstationManager",
                                                string.Format(PRSN.RES_InstallEnd, DateTime.Now.ToString()) + ". " + PRSN.RES_NeedReboot + "\n" + appDescr);

                                            communicationServer.SendMessage(null,
                                                PRSN.RES_InstallationOf + " " + appDescr + PRSN.RES_CompleteReboot,
                                                ImportanceEnum.Verbose,
                                                MessageTypeEnum.Step,
                                                lstInstallLog);
                                        }
                                        else
                                        {
                                            app.InstallState = InstallationState.InstallCompletedWithSuccess;
                                            app.InstallStateDescription = app.InstallState.ToString();

                                            LogHandler.Trace(ServiceTitle, "WorkstationManager",
                                                string.Format(PRSN.RES_InstallEnd, DateTime.Now.ToString()) + "\n" + appDescr);

                                            communicationServer.SendMessage(null,
                                                PRSN.RES_InstallationOf + " " + appDescr + PRSN.RES_Complete,
                                                ImportanceEnum.Verbose,
                                                MessageTypeEnum.Step,
                                                lstInstallLog);
                                        }
                                    }
                                    else
                                    {
                                        app.InstallState = InstallationState.InstallCompletedWithErrors;
                                        app.InstallStateDescription = app.InstallState.ToString();
                                        app.InstallError = rd.LastError;

                                        LogHandler.Trace(ServiceTitle, "WorkstationManager",
                                            PRSN.RES_InstallFailed + "\n" + PRSN.RES_Instance + ": " + item.InstallIntance + " " + PRSN.RES_Module + ": " + app.ApplicationDescription + " " + PRSN.RES_Error + ": " + app.InstallError, 3000, 0, TraceEventType.Critical);
                                        communicationServer.SendMessage(null,
                                            PRSN.RES_InstallationOf + " " + appDescr + " " + PRSN.RES_FailedWithError + app.InstallError.ToString() + PRSN.RES_Install_SeeEventViewer,
                                            ImportanceEnum.Verbose,
                                            MessageTypeEnum.InstallFailed,
                                            lstInstallLog);

                                        // A failed requirement ends the rest of this instance, and
                                        // through the check at the top of the outer loop it ends
                                        // every later instance too. The final status is then
                                        // Error.
                                        ErrorsExist = true;
                                    }
                                }
                                else
                                {
                                    // Finds the request's ServerApp for this instance and app
                                    // code, comparing all three fields ignoring case. ToList()[0]
                                    // throws when nothing matches; the catch then marks every
                                    // entry still at InstallBegin as failed.
                                    var application = apps.Where(x => x.Family.Equals(item.Family, StringComparison.OrdinalIgnoreCase) && x.Line.Equals(item.Line, StringComparison.OrdinalIgnoreCase) && x.App.Equals(app.Application, StringComparison.OrdinalIgnoreCase)).ToList()[0];

                                    app.InstallBegin = DateTime.Now;
                                    app.InstallState = InstallationState.InstallBegin;
                                    app.InstallStateDescription = app.InstallState.ToString();

                                    // appDescr joins the description and version for every message
                                    // about this app. For description X and version 1.2 it reads
                                    // "X -  v1.2...".
                                    var appDescr = app.ApplicationDescription + " -  v" + app.Version + "...";

                                    LogHandler.Trace(ServiceTitle, "WorkstationManager", PRSN.RES_Installing + " " + appDescr);
                                    communicationServer.SendMessage(null, PRSN.RES_Installing + " " + appDescr, ImportanceEnum.Verbose, MessageTypeEnum.Step, lstInstallLog);

                                    //validar disk space, cancelar a instalação de apl no caso de não existir disco livre
                                    if (deployer.EvaluateDiskCost(application))
                                    {
                                        //ficheiro
                                        pending.Remove(application);
                                        // The app is removed before writing, so the saved
                                        // NewAppsInstallStatus.bin lists only apps not yet
                                        // started, stored with the session that asked for them.
                                        // Both files are rewritten before every deploy and deleted
                                        // only once the loop ends.
                                        SaveNewAppsInstallStatus(originatingSession, Path.Combine(deployer.AutoUpdateClientFolder, @"Configuration\Logs"), pending);

                                        //instalar app, retorna 1 se correr com sucesso, 0 para insucesso
                                        var success = deployer.DeployNewApplication(application, familiesList);

                                        // The end time is taken after DeployNewApplication
                                        // returns. FormattedDate joins the short date and short
                                        // time of that moment in the current culture.
                                        app.InstallEnd = DateTime.Now;
                                        app.FormattedDate = app.InstallEnd.ToShortDateString() + " " + app.InstallEnd.ToShortTimeString();

                                        if (success)
                                        {
                                            // RebootRequired applies to the whole run. The final
                                            // status reports it only when there was no error and
                                            // no disk shortage, because error takes precedence,
                                            // then disk space, then reboot.
                                            if (deployer.Reboot)
                                            {
                                                RebootRequired = true;
                                                app.InstallState = InstallationState.InstallCompletedWithReboot;
                                                app.InstallStateDescription = app.InstallState.ToString();

                                                LogHandler.Trace(ServiceTitle, "WorkstationManager",
                                                    string.Format(PRSN.RES_InstallEnd, DateTime.Now.ToString()) + ". " + PRSN.RES_NeedReboot + "\n" + appDescr);

                                                communicationServer.SendMessage(null,
                                                    PRSN.RES_InstallationOf + " " + appDescr + PRSN.RES_CompleteReboot,
                                                    ImportanceEnum.Verbose,
                                                    MessageTypeEnum.Step,
                                                    lstInstallLog);
                                            }
                                            else
                                            {
                                                app.InstallState = InstallationState.InstallCompletedWithSuccess;
                                                app.InstallStateDescription = app.InstallState.ToString();

                                                LogHandler.Trace(ServiceTitle, "WorkstationManager",
                                                    string.Format(PRSN.RES_InstallEnd, DateTime.Now.ToString()) + "\n" + appDescr);

                                                communicationServer.SendMessage(null,
                                                    PRSN.RES_InstallationOf + " " + appDescr + PRSN.RES_Complete,
                                                ImportanceEnum.Verbose,
                                                    MessageTypeEnum.Step,
                                                lstInstallLog);
                                            }
                                        }
                                        else
                                        {
                                            app.InstallState = InstallationState.InstallCompletedWithErrors;
                                            app.InstallStateDescription = app.InstallState.ToString();
                                            app.InstallError = deployer.InstallError;

                                            LogHandler.Trace(ServiceTitle, "WorkstationManager",
                                                PRSN.RES_InstallFailed + "\n" + appDescr + " " + PRSN.RES_Error + ": " + app.InstallError, 3000, 0, TraceEventType.Critical);
                                            communicationServer.SendMessage(null,
                                                PRSN.RES_InstallationOf + " " + appDescr + " " + PRSN.RES_FailedWithError + app.InstallError.ToString(),
                                                ImportanceEnum.Verbose,
                                                MessageTypeEnum.InstallFailed,
                                                lstInstallLog);

                                            // A failed deploy ends the rest of this instance and
                                            // every later instance, the same as a failed
                                            // requirement. The app keeps the deployer's
                                            // InstallError for the saved log.
                                            ErrorsExist = true;
                                        }
                                    }
                                    else
                                    {
                                        // There is not enough disk for this app. It is marked
                                        // failed without an InstallError, and the loop moves on to
                                        // the next app, because NoDiskSpace doesn't break the
                                        // loop.
                                        app.InstallState = InstallationState.InstallCompletedWithErrors;
                                        app.InstallStateDescription = app.InstallState.ToString();

                                        app.InstallEnd = DateTime.Now;
                                        LogHandler.Trace(ServiceTitle, "WorkstationManager",
                                            PRSN.RES_NoDiskSpace, 0, 0, TraceEventType.Warning);
                                        NoDiskSpace = true;
                                        communicationServer.SendMessage(null,
                                           PRSN.RES_InstallationOf + " " + appDescr + " " + PRSN.Res_NoDiskSpaceContext,
                                            ImportanceEnum.Verbose,
                                            MessageTypeEnum.InstallFailed,
                                           lstInstallLog);
                                    }
                                }
                            }

                            //restarts required services
                            RestartSpecificServices(ref servicesList, item.Family + "_" + item.Line);

                            //description instance
                            item.InstallEnd = DateTime.Now;

                            // The single | evaluates both flags. A disk shortage for any app marks
                            // the whole instance CompletedWithErrors, even when its other apps
                            // succeeded.
                            if (ErrorsExist | NoDiskSpace)
                            {
                                //ficheiro
                                item.InstallState = InstallationState.InstallCompletedWithErrors;
                                communicationServer.SendMessage(null,
                                    PRSN.RES_InstallationOf + " " + item.FamilyDescription + " " + PRSN.RES_CompletedWithErrors,
                                    ImportanceEnum.Normal,
                                    MessageTypeEnum.Step,
                                    lstInstallLog);
                            }
                            else
                            {
                                //ficheiro
                                item.InstallState = InstallationState.InstallCompletedWithSuccess;
                                communicationServer.SendMessage(null,
                                    PRSN.RES_InstallationOf + " " + item.FamilyDescription + " " + PRSN.RES_CompletedWithSuccess,
                                    ImportanceEnum.Normal,
                                    MessageTypeEnum.Step,
                                    lstInstallLog);
                            }
                        }
                    }
                    //apagar o new_apps_install_status
                    DeleteNewAppsInstallStatus(Path.Combine(deployer.AutoUpdateClientFolder, @"Configuration\Logs"));

                    // Every entry is marked as the last instance and saved once here, after all
                    // instances have finished, including entries the loop never reached.
                    foreach (var item in lstInstallLog) //ciclo apenas para serialização da lista por causa do xml da mensagem
                    {
                        item.IsLastInstance = true;
                        PersistenceHelper.SaveInstallationLog(item);
                    }

                    //escrever o estado final do Status.aut
                    if (ErrorsExist)
                    {

                        // The final status follows a fixed precedence: install error first, then
                        // disk shortage, then a needed reboot, and success only when none of these
                        // applies. Every final message here is sent with Error importance.
                        PersistenceHelper.UpdateWorkstationServerStatus(serviceConfiguration, true, PersistenceHelper.enuServiceStatus.Error, PRSN.RES_Status_UpdateError);
                        communicationServer.SendFinalMessage(null, PRSN.RES_FinishError, ImportanceEnum.Error, MessageTypeEnum.InstallFailed, lstInstallLog);
                    }
                    else if (NoDiskSpace)
                    {
                        PersistenceHelper.UpdateWorkstationServerStatus(serviceConfiguration, true, PersistenceHelper.enuServiceStatus.Canceled, PRSN.RES_Status_NoSpace);
                        communicationServer.SendFinalMessage(null,
                            PRSN.RES_NoDiskSpace, ImportanceEnum.Error, MessageTypeEnum.UpdateCancelledForNoDiskSpace, lstInstallLog);
                    }
                    else if (RebootRequired)
                    {
                        PersistenceHelper.UpdateWorkstationServerStatus(serviceConfiguration, true, PersistenceHelper.enuServiceStatus.Canceled, PRSN.RES_Status_RestartWS);
                        communicationServer.SendFinalMessage(null, PRSN.RES_FinishReboot, ImportanceEnum.Error, MessageTypeEnum.Reboot, lstInstallLog);
                    }
                    else
                    {
                        PersistenceHelper.UpdateWorkstationServerStatus(serviceConfiguration, true, PersistenceHelper.enuServiceStatus.Ready, PRSN.RES_InstallEnd);
                        communicationServer.SendFinalMessage(null, PRSN.RES_FinishSuccess, ImportanceEnum.Error, MessageTypeEnum.InstallSucceeded, lstInstallLog);
                        LogHandler.Trace(ServiceTitle, "WorkstationManager", PRSN.RES_UpdateSucceeded);
                    }
                }

                //historical log file cleaning, by configuration
                if (serviceConfiguration.CleanHistoryConfig.AutomaticClean)
                {
                    // The history clean runs after a request that got past impersonation,
                    // including cancelled ones. An exception or the impersonation return skips it.
                    serviceConfiguration.ExecuteHistoryClean(false);
                }
            }
            catch (Exception ex)
            {
                // On failure every entry is marked last and saved. Entries and apps still at
                // InstallBegin become CompletedWithErrors, and the apps also get the exception
                // message and an end time. Entries never reached, still in their initial Begin
                // state, are saved unchanged.
                foreach (var item in lstInstallLog) //ciclo apenas para serialização da lista por causa do xml da mensagem
                {
                    item.IsLastInstance = true;

                    if (item.InstallState == InstallationState.InstallBegin)   //estado do installstatus é guardado apenas depois dos updates, assim proibimos que o log do servidor na AUP tenha os estados, por isso aqui mudamos os estados para existirem na AUP 
                    {
                        item.InstallState = InstallationState.InstallCompletedWithErrors;
                        foreach (var app in (List<ApplicationStatus>)item.ApplicationStatus)
                        {
                            if (app.InstallState == InstallationState.InstallBegin)   //mesmo caso, mas para as aplicações
                            {
                                app.InstallState = InstallationState.InstallCompletedWithErrors;
                                app.InstallStateDescription = app.InstallState.ToString();
                                app.InstallError = ex.Message;
                                app.InstallEnd = DateTime.Now;
                            }
                        }
                    }

                    PersistenceHelper.SaveInstallationLog(item);
                }
                // The failure is reported and the status set to Error before the exception is
                // rethrown. The finally then clears the in-progress flag.
                communicationServer.SendFinalMessage(null, ex.Message, ImportanceEnum.Error, MessageTypeEnum.InstallFailed, lstInstallLog);
                PersistenceHelper.UpdateWorkstationServerStatus(serviceConfiguration, true, PersistenceHelper.enuServiceStatus.Error, PRSN.RES_Status_UpdateError);
                throw ex;
            }
            finally
            {
                // Runs for every exit after the flag was set, so a failed or cancelled install
                // still lets the next request proceed.
                ServiceWorkingThread.InstallationInProgress = false;
            }
        }

        /// <summary>
        /// Analisa se existem atualizações e aplica-as caso se aplique. Nomeadamente aplicações em falta e novas versões disponibilizadas pelo EGS.
        /// </summary>
        public void CheckAndInstallServerUpdates(CommunicationServer communicationServer, bool ByRequest)
        {
            // Returns before the try, leaving the running install's flag untouched. The flag is
            // set inside the try, so the finally clears it on every later exit.
            if (ServiceWorkingThread.InstallationInProgress)
            {
                //o update já está em progresso e este pedido foi ignorado
                return;
            }

            try
            {
                ServiceWorkingThread.InstallationInProgress = true;

                // Flags for the whole run. IsAnInstallation means some instance had updates.
                // ServerInstallInProgress and WorkstationLock record why an instance was refused.
                // SelfShutdown makes the TotalSteps message go out once. SelfNoUpdates records
                // that running modules blocked an instance, and it suppresses the end-of-run
                // summary.
                bool IsAnInstallation = false;
                bool ServerInstallInProgress = false;
                bool ErrorsExist = false;
                bool NoDisktSpace = false;
                bool WorkstationLock = false;
                bool InstanceAborted = false;
                bool SelfShutdown = false;
                bool SelfNoUpdates = false;

                string message = string.Empty; //Variavel que guarda os estados durante a instalação

                // The LCID string keys the localized description dictionaries read for the
                // messages in this method.
                int LCIDCulture = GlobalizationHelper.GetCurrentCultureLcid(true);
                string strLCIDCulture = LCIDCulture.ToString();

                var rd = new RequirementsDeploy();

                RegistryKey localMachine86 = Registry.LocalMachine.OpenSubKey(mAutoUpdateKeyPath);

                SetupDeploy deployer = new SetupDeploy();
                deployer.AutoUpdateClientFolder = (string)localMachine86.GetValue("ProductInstallDir");

                var pendingInsts = new List<string>();

                // load applications if they're not yet available
                if (ServiceWorkingThread.AvailableApplications == null)
                    ServiceWorkingThread.AvailableApplications = PersistenceHelper.LoadSettingsFromCurrentInstallation();

                // Reset for each run, so only deploys in this run can lead to the Reboot outcome.
                RebootRequired = false;

                // Impersonation starts and ends straight away, so it only checks that the stored
                // user can be impersonated before anything changes. On failure the method returns
                // with an error message and leaves the persisted status as it was.
                ImpersonationProxy.BeginImpersonateStoredUser();

                if (!ImpersonationProxy.impersonationActive)
                {
                    communicationServer.SendFinalMessage(null, PRSN.RES_ImpersonationError, ImportanceEnum.Error, MessageTypeEnum.InstallFailed, null);
                    return;
                }
                ImpersonationProxy.EndImpersonateStoredUser();

                // Busy is written before the update list is built. Later, the summary, the
                // no-updates branch, the block handling or the catch replaces it.
                PersistenceHelper.UpdateWorkstationServerStatus(serviceConfiguration, true, PersistenceHelper.enuServiceStatus.Busy, PRSN.RES_Status_Installing);

                //Verifica se existe algum update para efetuar, se existe tem de passar para a estrutura de dados que usamos
                lstInstallLog = LoadUpdateList();

                //Obter todos os updates por instância
                for (int i = 0; i < lstInstallLog.Count(); i++)
                {
                    var item = lstInstallLog[i];    // to avoid closure problems, and to make code simpler
                    // Reset for each instance. An abort ends the whole loop at the bottom, so
                    // later instances are not attempted.
                    InstanceAborted = false;
                    item.InstallBegin = DateTime.Now;
                    item.InstallState = InstallationState.InstallBegin;
                    ModulesInUseList aup_ws_modulesinuse = new ModulesInUseList();

                    //check if aup has already sent updates from other instances
                    var instance = ServiceWorkingThread.AvailableApplications.Values.Where(x => x.Family == item.Family && x.Line == item.Line && x.UpdateAvailable == true);

                    // instance holds this Family/Line's definitions with UpdateAvailable set,
                    // compared with ==, so case must match exactly. Definitions that
                    // LoadUpdateList added for automatic server apps count too, since they are
                    // added with UpdateAvailable set. The gating flags and the module list come
                    // from the first of them.
                    if (instance.Count() > 0)
                    {
                        IsAnInstallation = true;

                        //permissão para efetuar o update
                        if (!instance.ToList()[0].InstallationInProgress && !instance.ToList()[0].WorkstationInstallationLocked)
                        {
                            // These are the modules whose processes must not be running when the
                            // instance updates.
                            aup_ws_modulesinuse = instance.ToList()[0].ModulesInUse;

                            //remove da lista de bloqueios, para o caso de ser a primeira inicialização
                            if (ServiceWorkingThread.blockedInstalls.ContainsKey(item.InstallIntance))
                            {
                                ServiceWorkingThread.blockedInstalls.Remove(item.InstallIntance);
                            }

                            //vai fazer shutdown aos módulos da aup (cencoser e status)
                            List<string> IsRunning = ValidateProcessList(communicationServer, deployer.AutoUpdateClientFolder, aup_ws_modulesinuse, item.InstallIntance);

                            if (IsRunning.Count == 0)
                            {
                                //inicio do update
                                if (!SelfShutdown)
                                {
                                    communicationServer.SendMessage(null, PRSN.RES_BEFORE_UPDATE, ImportanceEnum.Error, MessageTypeEnum.TotalSteps, lstInstallLog);
                                    SelfShutdown = true;
                                }

                                if (ErrorsExist == false)
                                {
                                    // Services are stopped only after the instance is cleared to
                                    // update. They are restarted after its app loop, including
                                    // after an abort.
                                    ShutdownSpecificServices(ref pendingInsts, item.InstallIntance);

                                    for (int k = 0; k < item.ApplicationStatus.Count(); k++)
                                    {
                                        var app = item.ApplicationStatus[k];    // to avoid closure problems, and to make code simpler

                                        app.InstallBegin = DateTime.Now;
                                        app.InstallState = InstallationState.InstallBegin;
                                        app.InstallStateDescription = app.InstallState.ToString();

                                        // Requirements go through InstallRequirement. ErrorsExist
                                        // is overwritten by each app's result, but a failure also
                                        // sets InstanceAborted, which leaves the app loop before a
                                        // later success could clear it.
                                        if (app.isRequirement)
                                        {
                                            var requirementName = app.ApplicationDescription + " " + app.Version + "...";

                                            LogHandler.Trace(ServiceTitle, "WorkstationManager", PRSN.RES_Installing + " " + requirementName);
                                            communicationServer.SendMessage(null, PRSN.RES_Installing + " " + requirementName, ImportanceEnum.Verbose, MessageTypeEnum.Step, lstInstallLog);

                                            ErrorsExist = !this.InstallRequirement(rd, ref communicationServer, app);

                                            app.InstallEnd = DateTime.Now;
                                            app.FormattedDate = app.InstallEnd.ToShortDateString() + " " + app.InstallEnd.ToShortTimeString();

                                            if (!ErrorsExist)
                                            {
                                                if (rd.Reboot)
                                                {
                                                    app.InstallState = InstallationState.InstallCompletedWithReboot;
                                                    app.InstallStateDescription = app.InstallState.ToString();
                                                    LogHandler.Trace(ServiceTitle, "WorkstationManager",
                                                        string.Format(PRSN.RES_InstallEnd, DateTime.Now.ToString()) + ". " + PRSN.RES_NeedReboot + "\n" + requirementName);

                                                    communicationServer.SendMessage(null,
                                                        PRSN.RES_InstallationOf + " " + requirementName + PRSN.RES_CompleteReboot,
                                                        ImportanceEnum.Verbose,
                                                        MessageTypeEnum.Step,
                                                        lstInstallLog);
                                                }
                                                else
                                                {
                                                    app.InstallState = InstallationState.InstallCompletedWithSuccess;
                                                    app.InstallStateDescription = app.InstallState.ToString();
                                                    LogHandler.Trace(ServiceTitle, "WorkstationManager",
                                                        string.Format(PRSN.RES_InstallEnd, DateTime.Now.ToString()) + "\n" + requirementName);

                                                    communicationServer.SendMessage(null,
                                                        PRSN.RES_InstallationOf + " " + requirementName + PRSN.RES_Complete,
                                                        ImportanceEnum.Verbose,
                                                        MessageTypeEnum.Step,
                                                        lstInstallLog);
                                                }
                                            }
                                            else
                                            {
                                                app.InstallState = InstallationState.InstallCompletedWithErrors;
                                                app.InstallStateDescription = app.InstallState.ToString();
                                                app.InstallError = rd.LastError;

                                                LogHandler.Trace(ServiceTitle, "WorkstationManager",
                                                    PRSN.RES_InstallFailed + "\n" + PRSN.RES_Instance + ": " + item.InstallIntance + " " + PRSN.RES_Module + ": " + app.ApplicationDescription + " " + PRSN.RES_Error + ": " + app.InstallError, 3000, 0, TraceEventType.Critical);

                                                communicationServer.SendMessage(null,
                                                    PRSN.RES_InstallationOf + " " + requirementName + " " + PRSN.RES_FailedWithError + app.InstallError.ToString(),
                                                    ImportanceEnum.Verbose,
                                                    MessageTypeEnum.InstallFailed,
                                                    lstInstallLog);

                                                InstanceAborted = true;
                                            }
                                        }
                                        else
                                        {
                                            // The definition is looked up by FAMILY_LINE_APP in
                                            // upper case, the same shape as the ProductID that
                                            // LoadUpdateList gives automatic apps. Family Ab, line
                                            // Cd and app Ef give AB_CD_EF. A missing key throws
                                            // KeyNotFoundException, which the catch handles.
                                            ApplicationDefinition aup_app = ServiceWorkingThread.AvailableApplications[app.Family.ToUpper() + "_" + app.Line.ToUpper() + "_" + app.Application.ToUpper()];

                                            var appDescr = aup_app.Description[strLCIDCulture] + " - v" + aup_app.ServerVersion + "...";

                                            LogHandler.Trace(ServiceTitle, "WorkstationManager", PRSN.RES_Installing + " " + appDescr);
                                            communicationServer.SendMessage(null, PRSN.RES_Installing + " " + appDescr, ImportanceEnum.Verbose, MessageTypeEnum.Step, lstInstallLog);

                                            // When the disk check passes, a service-update marker
                                            // is saved before the deploy and reset after it
                                            // returns, whether it succeeded or failed. If the
                                            // service stops during the deploy, the marker
                                            // survives, and ValidateServiceUpdates reports it at
                                            // the next start.
                                            bool InstallPrerequisits = deployer.EvaluateDiskCost(aup_app);

                                            if (InstallPrerequisits)
                                            {
                                                //grava ficheiro do service update
                                                PersistenceHelper.SaveServiceUpdateLog(app);

                                                //efetua a instalação de cada aplicação, retorna 1 se correr com sucesso, 0 para insucesso
                                                ErrorsExist = !deployer.DeployApplicationUpdate(aup_app, null, false, string.Empty);

                                                if (!ErrorsExist)
                                                {
                                                    app.InstallEnd = DateTime.Now;
                                                    app.FormattedDate = app.InstallEnd.ToShortDateString() + " " + app.InstallEnd.ToShortTimeString();

                                                    if (deployer.Reboot)
                                                    {
                                                        // Only application deploys set RebootRequired. The
                                                        // summary reports a reboot when no error or disk
                                                        // shortage takes precedence.
                                                        RebootRequired = true;

                                                        app.InstallState = InstallationState.InstallCompletedWithReboot;
                                                        app.InstallStateDescription = app.InstallState.ToString();
                                                        LogHandler.Trace(ServiceTitle, "WorkstationManager",
                                                            string.Format(PRSN.RES_InstallEnd, DateTime.Now.ToString()) + ". " + PRSN.RES_NeedReboot + "\n" + appDescr);

                                                        communicationServer.SendMessage(null,
                                                            PRSN.RES_InstallationOf + " " + appDescr + PRSN.RES_CompleteReboot,
                                                            ImportanceEnum.Verbose,
                                                            MessageTypeEnum.Step,
                                                            lstInstallLog);
                                                    }
                                                    else
                                                    {
                                                        app.InstallState = InstallationState.InstallCompletedWithSuccess;
                                                        app.InstallStateDescription = app.InstallState.ToString();
                                                        LogHandler.Trace(ServiceTitle, "WorkstationManager",
                                                            string.Format(PRSN.RES_InstallEnd, DateTime.Now.ToString()) + "\n" + appDescr);

                                                        communicationServer.SendMessage(null,
                                                            PRSN.RES_InstallationOf + " " + appDescr + PRSN.RES_Complete,
                                                            ImportanceEnum.Verbose,
                                                            MessageTypeEnum.Step,
                                                            lstInstallLog);
                                                    }
                                                }
                                                else
                                                {
                                                    LogHandler.Trace(ServiceTitle, "WorkstationManager",
                                                        PRSN.RES_InstallFailed + "\n" + PRSN.RES_Instance + ": " + item.InstallIntance + " " + PRSN.RES_Module + ": " + aup_app.Application + " " + PRSN.RES_Error + ": " + deployer.InstallError, 3000, 0, TraceEventType.Critical);
                                                    app.InstallState = InstallationState.InstallCompletedWithErrors;
                                                    app.InstallStateDescription = app.InstallState.ToString();
                                                    app.InstallError = deployer.InstallError;

                                                    communicationServer.SendMessage(null,
                                                        PRSN.RES_InstallationOf + " " + appDescr + " " + PRSN.RES_FailedWithError + app.InstallError.ToString(),
                                                        ImportanceEnum.Verbose,
                                                        MessageTypeEnum.InstallFailed,
                                                        lstInstallLog);

                                                    InstanceAborted = true;
                                                }

                                                PersistenceHelper.ResetServiceLog(aup_app);
                                            }
                                            else
                                            {
                                                // A disk shortage aborts the instance here, which
                                                // differs from InstallNewApplications, where later
                                                // apps are still tried.
                                                app.InstallState = InstallationState.InstallCompletedWithErrors;
                                                app.InstallStateDescription = app.InstallState.ToString();

                                                app.InstallEnd = DateTime.Now;
                                                app.FormattedDate = app.InstallEnd.ToShortDateString() + " " + app.InstallEnd.ToShortTimeString();

                                                LogHandler.Trace(ServiceTitle, "WorkstationManager",
                                                    PRSN.RES_NoDiskSpace, 0, 0, TraceEventType.Warning);
                                                InstanceAborted = true;
                                                NoDisktSpace = true;
                                                communicationServer.SendMessage(null,
                                                    PRSN.RES_InstallationOf + " " + appDescr + " " + PRSN.Res_NoDiskSpaceContext,
                                                    ImportanceEnum.Verbose,
                                                    MessageTypeEnum.InstallFailed,
                                                    lstInstallLog);
                                            }
                                        }

                                        // Any failure or disk shortage leaves the app loop. The
                                        // instance's remaining apps keep their Begin state.
                                        if (InstanceAborted)
                                        {
                                            break;
                                        }
                                    }

                                    //restarts required services
                                    RestartSpecificServices(ref pendingInsts, item.InstallIntance);

                                    item.InstallEnd = DateTime.Now;

                                    // The instance message uses the localized family description
                                    // of the first definition, read again with ToList each time.
                                    if (ErrorsExist | NoDisktSpace)
                                    {
                                        item.InstallState = InstallationState.InstallCompletedWithErrors;
                                        communicationServer.SendMessage(null,
                                            PRSN.RES_InstallationOf + " " + instance.ToList()[0].FamilyDescription[strLCIDCulture] + " " + PRSN.RES_CompletedWithErrors,
                                            ImportanceEnum.Normal,
                                            MessageTypeEnum.Step,
                                            lstInstallLog);

                                    }
                                    else if (ServerInstallInProgress)
                                        item.InstallState = InstallationState.InstallCompletedWithSuccess;
                                    else
                                    {
                                        item.InstallState = InstallationState.InstallCompletedWithSuccess;
                                        communicationServer.SendMessage(null,
                                            PRSN.RES_InstallationOf + " " + instance.ToList()[0].FamilyDescription[strLCIDCulture] + " " + PRSN.RES_CompletedWithSuccess,
                                            ImportanceEnum.Normal,
                                            MessageTypeEnum.Step,
                                            lstInstallLog);
                                    }
                                }
                            }
                            else
                            {
                                // Running modules block this instance, so nothing installs. The
                                // modules are listed in the trace, and the block time is kept so a
                                // later call can force-close them once MaximumWaitPeriod minutes
                                // have passed since the first block.
                                long MaxWaitingPeriod = serviceConfiguration.MaximumWaitPeriod;
                                message = PRSN.RES_Modules + ":\n";

                                foreach (string module in IsRunning)
                                    message += "- " + module + "\n";

                                LogHandler.Trace(ServiceTitle, "WorkstationManager",
                                    PRSN.RES_ModulesInMemoryAbort + "\n" + PRSN.RES_Instance + ": " + item.InstallIntance + "\n" + message);
                                // SelfNoUpdates suppresses the end-of-run summary, so the Canceled
                                // status written just below stays as the final status.
                                // InstanceAborted is not set here, so the loop goes on to the next
                                // instance.
                                SelfNoUpdates = true;

                                //Guarda no log de instalação informação de AppsInUse
                                item.InstallState = InstallationState.InstallCompletedWithBlock;
                                item.ModulesInUseList = instance.ToList()[0].ModulesInUse;
                                item.InstallEnd = DateTime.Now;

                                // Only the first block time is stored. Later blocks of the same
                                // instance keep it, so the wait is measured from the first
                                // refusal.
                                if (!ServiceWorkingThread.blockedInstalls.ContainsKey(item.InstallIntance))
                                {
                                    ServiceWorkingThread.blockedInstalls.Add(item.InstallIntance, DateTime.Now);
                                }

                                // The block message carries the running modules, the stored
                                // first-block time, the wait period in minutes, the list and the
                                // instance's module list.
                                communicationServer.SendBlockMessage(null,
                                    PRSN.RES_InstallationOf + " " + instance.ToList()[0].FamilyDescription[strLCIDCulture].ToString() + " (" + instance.ToList()[0].Description[strLCIDCulture].ToString() + ") " + PRSN.RES_AbortByModulesInUse,
                                    ImportanceEnum.Error,
                                    IsRunning,
                                    ServiceWorkingThread.blockedInstalls[item.InstallIntance],
                                    MaxWaitingPeriod,
                                    lstInstallLog,
                                    item.ModulesInUseList);

                                //escrever o estado final do Status.aut
                                PersistenceHelper.UpdateWorkstationServerStatus(serviceConfiguration, true, PersistenceHelper.enuServiceStatus.Canceled, Drarotro.AutoUpdateClient.Engine.Properties.Resources.RES_AppsInUse);
                            }
                        }
                        else
                        {
                            // The first definition reports an install in progress on the server or
                            // a workstation lock. The instance is aborted, which ends the loop,
                            // and the flags choose the summary text.
                            InstanceAborted = true;

                            if (instance.ToList()[0].InstallationInProgress)
                            {
                                ServerInstallInProgress = true;
                            }

                            if (instance.ToList()[0].WorkstationInstallationLocked)
                            {
                                WorkstationLock = true;
                            }

                            // For a refused instance, an empty Info message is sent without a
                            // list.
                            communicationServer.SendMessage(null, "", ImportanceEnum.Verbose, MessageTypeEnum.Info, null);
                        }
                    }

                    // Every visited instance gets its end time and final state here. An abort
                    // marks it with errors and stops the loop, so later instances keep their Begin
                    // state.
                    item.InstallEnd = DateTime.Now;

                    if (InstanceAborted)
                    {
                        item.InstallState = InstallationState.InstallCompletedWithErrors;
                        break;
                    }
                    else
                        item.InstallState = InstallationState.InstallCompletedWithSuccess;

                }

                //Criar log install para cada uma das instancias instaladas e limpa a variavel de estado
                foreach (var item in lstInstallLog)
                {
                    // Every entry, visited or not, is marked as the last instance and saved once
                    // at the end of the run.
                    item.IsLastInstance = true;
                    PersistenceHelper.SaveInstallationLog(item);
                }

                // The summary goes out only when some instance had updates and no instance was
                // blocked by running modules. Precedence is error, disk shortage, reboot, install
                // in progress on the server, workstation lock, then success.
                if (!SelfNoUpdates & IsAnInstallation)
                {
                    if (ErrorsExist)
                    {
                        communicationServer.SendFinalMessage(null, PRSN.RES_FinishError, ImportanceEnum.Error, MessageTypeEnum.InstallFailed, lstInstallLog);
                        PersistenceHelper.UpdateWorkstationServerStatus(serviceConfiguration, true, PersistenceHelper.enuServiceStatus.Error, Drarotro.AutoUpdateClient.Engine.Properties.Resources.RES_Status_UpdateError);
                    }
                    else if (NoDisktSpace)
                    {
                        communicationServer.SendFinalMessage(null, PRSN.RES_NoDiskSpace, ImportanceEnum.Error, MessageTypeEnum.UpdateCancelledForNoDiskSpace, lstInstallLog);
                        PersistenceHelper.UpdateWorkstationServerStatus(serviceConfiguration, true, PersistenceHelper.enuServiceStatus.Canceled, PRSN.RES_Status_NoSpace);
                    }
                    else if (RebootRequired)
                    {
                        communicationServer.SendFinalMessage(null, PRSN.RES_FinishReboot, ImportanceEnum.Error, MessageTypeEnum.Reboot, lstInstallLog);
                        PersistenceHelper.UpdateWorkstationServerStatus(serviceConfiguration, true, PersistenceHelper.enuServiceStatus.Canceled, PRSN.RES_Status_RestartWS);
                    }
                    else if (ServerInstallInProgress)
                    {
                        communicationServer.SendFinalMessage(null, PRSN.RES_InstallerRunningOnServer, ImportanceEnum.Error, MessageTypeEnum.Info, lstInstallLog);
                        PersistenceHelper.UpdateWorkstationServerStatus(serviceConfiguration, true, PersistenceHelper.enuServiceStatus.Canceled, PRSN.RES_InstallInProgress);
                    }
                    else if (WorkstationLock)
                    {
                        communicationServer.SendFinalMessage(null, PRSN.RES_WorkstationLocked2, ImportanceEnum.Error, MessageTypeEnum.Info, lstInstallLog);
                        PersistenceHelper.UpdateWorkstationServerStatus(serviceConfiguration, true, PersistenceHelper.enuServiceStatus.Canceled, PRSN.RES_Status_InstallBlocked);
                    }
                    else
                    {
                        communicationServer.SendFinalMessage(null, PRSN.RES_FinishSuccess, ImportanceEnum.Error, MessageTypeEnum.InstallSucceeded, lstInstallLog);
                        PersistenceHelper.UpdateWorkstationServerStatus(serviceConfiguration, true, PersistenceHelper.enuServiceStatus.Ready, PRSN.RES_InstallEnd);
                        LogHandler.Trace(ServiceTitle, "WorkstationManager", PRSN.RES_UpdateSucceeded);
                    }
                }
                else if (!SelfNoUpdates)
                {
                    // No instance had updates. A message is sent only when the run was requested
                    // on demand, but the Canceled no-updates status is written either way.
                    if (ByRequest)
                    {
                        //if not, and its executing my request, send a message
                        communicationServer.SendMessage(null, PRSN.RES_NoUpdates, ImportanceEnum.Verbose, MessageTypeEnum.NoUpdates, lstInstallLog);
                        LogHandler.Trace(ServiceTitle, "WorkstationManager", PRSN.RES_ManualNoUpdates);
                    }

                    PersistenceHelper.UpdateWorkstationServerStatus(serviceConfiguration, true, PersistenceHelper.enuServiceStatus.Canceled, PRSN.RES_Status_NoUpdates);
                }

                //historical log file cleaning, by configuration
                if (serviceConfiguration.CleanHistoryConfig.AutomaticClean)
                {
                    serviceConfiguration.ExecuteHistoryClean(false);
                }
            }
            catch (Exception ex)
            {
                // Same recovery as in InstallNewApplications. Entries and apps still at
                // InstallBegin become errors with the exception text, then every entry is saved
                // and the failure reported before rethrowing.
                foreach (var item in lstInstallLog) //ciclo apenas para serialização da lista por causa do xml da mensagem
                {
                    item.IsLastInstance = true;

                    if (item.InstallState == InstallationState.InstallBegin)   //estado do installstatus é guardado apenas depois dos updates, assim proibimos que o log do servidor na AUP tenha os estados, por isso aqui mudamos os estados para existirem na AUP 
                    {
                        item.InstallState = InstallationState.InstallCompletedWithErrors;
                        foreach (var app in (List<ApplicationStatus>)item.ApplicationStatus)
                        {
                            if (app.InstallState == InstallationState.InstallBegin)   //mesmo caso, mas para as aplicações
                            {
                                app.InstallState = InstallationState.InstallCompletedWithErrors;
                                app.InstallStateDescription = app.InstallState.ToString();
                                app.InstallError = ex.Message;
                                app.InstallEnd = DateTime.Now;
                            }
                        }
                    }
                    PersistenceHelper.SaveInstallationLog(item);
                }
                communicationServer.SendFinalMessage(null, ex.Message, ImportanceEnum.Error, MessageTypeEnum.InstallFailed, lstInstallLog);
                PersistenceHelper.UpdateWorkstationServerStatus(serviceConfiguration, true, PersistenceHelper.enuServiceStatus.Error, PRSN.RES_Status_UpdateError);
                throw ex;
            }
            finally
            {
                ServiceWorkingThread.InstallationInProgress = false;
            }
        }

        /// <summary>
        /// Verifica se um determinado requerimento, já foi adicionado a uma lista de updates
        /// </summary>
        /// <param name="lstCurrentList"></param>
        /// <param name="app"></param>
        /// <returns></returns>
        private bool RequirementAlreadyAdded(List<InstallStatus> lstCurrentList, ApplicationStatus app)
        {
            // Searches every instance in the list, not only the current one, matching the app code
            // ignoring case. A requirement needed by two instances is queued only under the first,
            // and a regular app with the same code also counts as a match.
            foreach (InstallStatus item in lstCurrentList)
            {
                if (item.ApplicationStatus.Where(y => y.Application.Equals(app.Application, StringComparison.OrdinalIgnoreCase)).Count() > 0)
                {
                    //Existe requerimento com o mesmo nome já adicionado a esta lista de aplicações a atualizar.
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Guarda ficheiro com as novas aplicações que estão à espera de correr. Não podem correr agora por falta de espaço em disco. 
        /// </summary>
        private void SaveNewAppsInstallStatus(string originatingSession, string configDir, List<ServerApp> list)
        {
            // FileMode.Create truncates an existing file, so each call replaces both files. The
            // list goes through BinaryFormatter, which throws SerializationException unless
            // ServerApp is serializable. The session string goes into a second file.
            using (Stream stream = File.Open(Path.Combine(configDir, "NewAppsInstallStatus.bin"), FileMode.Create))
            {
                var formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();

                formatter.Serialize(stream, list);
            }

            using (Stream stream = File.Open(Path.Combine(configDir, "NewAppsRequestOrigin.bin"), FileMode.Create))
            {
                var formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();

                formatter.Serialize(stream, originatingSession);
            }
        }

        /// <summary>
        /// Apaga ficheiro com a lista das novas aplicações a instalar que estavam à espera de espaço em disco.
        /// </summary>
        /// <param name="configDir"></param>
        private void DeleteNewAppsInstallStatus(string configDir)
        {
            // Deletes both files that SaveNewAppsInstallStatus writes, skipping any that are
            // missing. The caller reaches this only after the install loop completes, so after an
            // exception the files stay with the apps not yet started.
            var f1 = Path.Combine(configDir, "NewAppsInstallStatus.bin");
            var f2 = Path.Combine(configDir, "NewAppsRequestOrigin.bin");

            if (File.Exists(f1))
                File.Delete(f1);

            if (File.Exists(f2))
                File.Delete(f2);
        }

        /// <summary>
        /// Gera a lista de novas aplicações a instalar, agrupadas por instância.
        /// </summary>
        /// <returns></returns>
        private List<InstallStatus> LoadNewAppsList(List<ServerApp> apps)
        {
            // familyorder numbers only instances that get an entry. appOrder runs across all
            // instances, and requirements take numbers before the apps: with two missing
            // requirements on the first instance, its apps get 3 and 4, and the next instance
            // continues from there.
            int familyorder = 0;
            int appOrder = 0;
            ApplicationStatus svcApp = null;

            // A local list that hides the field of the same name. The caller assigns the returned
            // list to the field.
            List<InstallStatus> lstInstallLog = new List<InstallStatus>();
            //obter as instâncias instaladas
            foreach (var family in apps.Select(p => new { Family = p.Family, Line = p.Line, FamilyOrder = p.FamilyInstallOrder }).Distinct().OrderBy(p => p.FamilyOrder))
            {
                // Groups are distinct Family/Line/FamilyInstallOrder triples in ascending
                // FamilyInstallOrder. Within a group only apps with Install set are kept, ordered
                // by InstallOrder. For groups A (no app to install), B and C, only B and C get
                // entries, with orders 1 and 2.
                var appsFromFamily = apps.Where(x => x.Install == true && x.Family.Equals(family.Family, StringComparison.OrdinalIgnoreCase) && x.Line.Equals(family.Line, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(p => p.InstallOrder);

                if (appsFromFamily.Count() > 0)
                {
                    //ficheiro UpdateServices
                    familyorder++;
                    // The objInstallLog field becomes the current instance entry. It is added to
                    // the list before AddRequirements runs, because AddRequirements appends to
                    // lstInstallLog.Last().
                    objInstallLog = new InstallStatus();
                    lstInstallLog.Add(objInstallLog);
                    objInstallLog.InstallIntance = family.Family + "_" + family.Line;
                    // InstallCode joins the instance name with the InstallBegin value at this
                    // moment, before any install has started.
                    objInstallLog.InstallCode = objInstallLog.InstallIntance + "_" + objInstallLog.InstallBegin;
                    objInstallLog.InstallState = InstallationState.Begin;
                    objInstallLog.Order = familyorder;
                    // Family and line descriptions come from the first selected app of the group,
                    // looked up by the static LCID.
                    objInstallLog.FamilyDescription = appsFromFamily.ToList()[0].FamilyDescriptions[LCID];
                    objInstallLog.LineDescription = appsFromFamily.ToList()[0].LineDescriptions[LCID];
                    objInstallLog.Family = family.Family;
                    objInstallLog.Line = family.Line;

                    if (apps.Count > 0)
                    {
                        // Requirements are appended before the apps, so they install first. The
                        // first app's KeyDisk is used to locate their installers.
                        AddRequirements(ref appOrder, objInstallLog.InstallIntance, ref lstInstallLog, family.Family, family.Line, appsFromFamily.ToList()[0].KeyDisk);

                        foreach (var item in appsFromFamily)
                        {
                            appOrder++;

                            //adicionar à lista de mensagem a enviar para optimização de escrita
                            svcApp = new ApplicationStatus();
                            objInstallLog.ApplicationStatus.Add(svcApp);
                            svcApp.Application = item.App;
                            // The app code is the description unless a text exists for the current
                            // LCID.
                            svcApp.ApplicationDescription = item.App;

                            if (item.ApplicationDescriptions.ContainsKey(LCID))
                            {
                                svcApp.ApplicationDescription = item.ApplicationDescriptions[LCID];
                            }

                            svcApp.Family = item.Family;
                            svcApp.Line = item.Line;
                            svcApp.InstallState = InstallationState.Begin;
                            svcApp.InstallStateDescription = svcApp.InstallState.ToString();
                            svcApp.Order = appOrder;
                            svcApp.Version = item.Version;
                            svcApp.KeyDisk = item.KeyDisk;
                        }
                    }
                }
            }
            return lstInstallLog;
        }

        /// <summary>
        /// Gera lista de updates do servidor
        /// </summary>
        /// <returns></returns>
        private List<InstallStatus> LoadUpdateList()
        {
            // counter numbers instances in the order they are built. appOrder continues across
            // instances and through the automatic apps added further down.
            int counter = 0;
            int appOrder = 0;

            ApplicationStatus svcApp = null;

            List<InstallStatus> lstInstallLog = new List<InstallStatus>();
            //obter as instâncias instaladas
            foreach (var item in ServiceWorkingThread.AvailableApplications.Values.Select(p => new { Family = p.Family, Line = p.Line }).Distinct())
            {
                // Only definitions flagged UpdateAvailable are taken, in InstallationOrder. An
                // instance with none gets no entry here, though it may still get one below for
                // automatic apps.
                var appsFromFamily = ServiceWorkingThread.AvailableApplications.Values.Where(p => p.Family.Equals(item.Family, StringComparison.InvariantCultureIgnoreCase) && p.Line.Equals(item.Line, StringComparison.InvariantCultureIgnoreCase) && p.UpdateAvailable)
                    .OrderBy(p => p.InstallationOrder);

                // check if, through Deployment Center, updates for this instance were sent
                if (appsFromFamily.ToList().Count > 0)
                {
                    //ficheiro UpdateServices
                    counter++;
                    objInstallLog = new InstallStatus();
                    lstInstallLog.Add(objInstallLog);
                    objInstallLog.InstallIntance = item.Family + "_" + item.Line;
                    objInstallLog.Family = item.Family;
                    objInstallLog.Line = item.Line;
                    objInstallLog.InstallCode = objInstallLog.InstallIntance + "_" + objInstallLog.InstallBegin;
                    objInstallLog.InstallState = InstallationState.Begin;
                    objInstallLog.Order = counter;
                    objInstallLog.FamilyDescription = appsFromFamily.ToList()[0].FamilyDescription[LCID];
                    objInstallLog.LineDescription = appsFromFamily.ToList()[0].LineDescription[LCID];
                    // This instance's requirements are appended first, ahead of its updates, and
                    // share the same appOrder sequence.
                    AddRequirements(ref appOrder, objInstallLog.InstallIntance, ref lstInstallLog, item.Family, item.Line, appsFromFamily.ToList()[0].KeyDisk);

                    foreach (ApplicationDefinition app in appsFromFamily.ToList())
                    {
                        appOrder++;

                        //adicionar à lista de mensagem a enviar para optimização de escrita
                        svcApp = new ApplicationStatus();
                        objInstallLog.ApplicationStatus.Add(svcApp);
                        svcApp.Application = app.Application;
                        svcApp.ApplicationDescription = app.Description[LCID];
                        svcApp.Family = app.Family;
                        svcApp.Line = app.Line;
                        svcApp.InstallState = InstallationState.Begin;
                        svcApp.InstallStateDescription = svcApp.InstallState.ToString();
                        svcApp.Order = appOrder;
                        // The version reported is the server version, the one about to be
                        // installed, not the version currently installed.
                        svcApp.Version = app.ServerVersion;
                        svcApp.isRequirement = false;
                    }
                }
            }

            //fetch the automatic server apps which are not yet installed in the local machine
            string aupDir = PersistenceHelper.GetInstanceConfigurationFile("AWS300", "WindowsService300").Split(new string[] { "\\SetupRede\\" }, StringSplitOptions.None)[0] + @"\AutoUpdate\Configuration";
            // aupDir is the part of a fixed instance's configuration file path before \SetupRede\,
            // plus \AutoUpdate\Configuration. D:\Root\SetupRede\Cfg\a.xml gives
            // D:\Root\AutoUpdate\Configuration. Without that segment, Split returns the whole path
            // and the suffix is appended to it.
            string serverApps = Path.Combine(aupDir, "ServerApps.xml");

            // The server app list is read as the stored user. Impersonation ends after the loop,
            // before the list is returned.
            ImpersonationProxy.BeginImpersonateStoredUser();

            if (File.Exists(serverApps))
            {
                string[] TypeList = { "Drarotro.AutoUpdate.Core" };
                foreach (ServerApp serverApp in XamlLoader<ServerAppsList>.Deserialize(serverApps ,TypeList))
                {
                    // Only automatic apps are added, and only those not already installed locally
                    // whose code doesn't start with CConnector_ (ignoring case).
                    if (serverApp.Automatic && !serverApp.App.StartsWith("CConnector_", StringComparison.OrdinalIgnoreCase) && !DeploymentHelper.isAppInstalled(mAutoUpdateKeyPath, serverApp.Family, serverApp.Line, serverApp.App, serverApp.UniqueInstaller))
                    {
                        var aupWsInstallObj = lstInstallLog.Where(y => y.Family.Equals(serverApp.Family, StringComparison.OrdinalIgnoreCase) && y.Line.Equals(serverApp.Line, StringComparison.OrdinalIgnoreCase));

                        // An instance without updates gets a new entry here, with no requirements
                        // added. Otherwise the app joins the existing entry for that Family and
                        // Line, matched ignoring case.
                        if (aupWsInstallObj.Count() == 0) //caso em que não foi dado update da instância
                        {
                            counter++;
                            objInstallLog = new InstallStatus();
                            lstInstallLog.Add(objInstallLog);

                            objInstallLog.InstallIntance = serverApp.Family + "_" + serverApp.Line;
                            objInstallLog.Family = serverApp.Family;
                            objInstallLog.Line = serverApp.Line;
                            objInstallLog.InstallCode = objInstallLog.InstallIntance + "_" + objInstallLog.InstallBegin;
                            objInstallLog.InstallState = InstallationState.Begin;
                            objInstallLog.Order = counter;
                            objInstallLog.FamilyDescription = serverApp.FamilyDescriptions[LCID];
                            objInstallLog.LineDescription = serverApp.LineDescriptions[LCID];
                        }
                        else
                        {
                            objInstallLog = aupWsInstallObj.First();
                        }

                        //check if the app has already added to the list
                        if (objInstallLog.ApplicationStatus.Where(y => y.Application.Equals(serverApp.App, StringComparison.OrdinalIgnoreCase)).Count() == 0)
                        {
                            // Skipped when the app code is already in the entry, so an automatic
                            // app that also has an update is listed only once.
                            appOrder++;
                            svcApp = new ApplicationStatus();
                            objInstallLog.ApplicationStatus.Add(svcApp);
                            svcApp.Application = serverApp.App;
                            svcApp.ApplicationDescription = serverApp.ApplicationDescriptions[LCID];
                            svcApp.Family = serverApp.Family;
                            svcApp.Line = serverApp.Line;
                            svcApp.InstallState = InstallationState.Begin;
                            svcApp.InstallStateDescription = svcApp.InstallState.ToString();
                            svcApp.Order = appOrder;
                            svcApp.Version = serverApp.Version;
                            svcApp.isRequirement = false;

                            //adiciona as orderns de instalação ao ApplicationDefinition
                            ApplicationDefinition applicationDefinition = new ApplicationDefinition();
                            // A definition is built for the app that is not installed, so
                            // CheckAndInstallServerUpdates can find it under its ProductID key and
                            // deploy it like an update.
                            applicationDefinition.Description = serverApp.ApplicationDescriptions;
                            applicationDefinition.Family = serverApp.Family;
                            applicationDefinition.Line = serverApp.Line;
                            applicationDefinition.Application = serverApp.App;
                            applicationDefinition.FamilyDescription = serverApp.FamilyDescriptions;
                            applicationDefinition.LineDescription = serverApp.LineDescriptions;
                            applicationDefinition.Version = "0.0.0"; //application is not installed
                            applicationDefinition.CommonFiles = "";
                            // ProductID is FAMILY_LINE_APP in upper case: family Ab, line Cd and
                            // app Ef give AB_CD_EF. This matches the lookup key built in
                            // CheckAndInstallServerUpdates.
                            applicationDefinition.ProductID = string.Format("{0}_{1}_{2}", serverApp.Family.ToUpper(), serverApp.Line.ToUpper(), serverApp.App.ToUpper());
                            applicationDefinition.KeyDisk = serverApp.KeyDisk;
                            applicationDefinition.ServerVersion = serverApp.Version;
                            applicationDefinition.InstallationOrder = appOrder;
                            applicationDefinition.UpdateAvailable = true;
                            string fullPath = PersistenceHelper.GetInstanceConfigurationFile(applicationDefinition.Family, applicationDefinition.Line, applicationDefinition.KeyDisk);
                            // Installer paths sit next to the instance's configuration file:
                            // dir\App\Disk1 for the media and dir\ISS\App.iss for the ISS file.
                            applicationDefinition.UpdatePath = Path.GetDirectoryName(fullPath) + "\\" + applicationDefinition.Application + "\\Disk1";
                            applicationDefinition.ISSFile = Path.GetDirectoryName(fullPath) + "\\ISS\\" + applicationDefinition.Application + ".iss";

                            // Dictionary.Add throws ArgumentException if the ProductID is already
                            // a key in the loaded definitions.
                            ServiceWorkingThread.AvailableApplications.Add(applicationDefinition.ProductID, applicationDefinition);                            
                        }
                    }
                }
            }

            ImpersonationProxy.EndImpersonateStoredUser();

            return lstInstallLog;
        }

        /// <summary>
        /// Polls the process list every 5 seconds while either installer executable is loaded in
        /// any process. The wait has no upper bound.
        /// </summary>
        private void WaitForSetupToFinish()
        {
            //esperar por installer (Drarotro.AutoUpdate.Installer.exe)
            Process[] processlist = Process.GetProcesses();

            while (RunningProcessHelper.IsModuleLoaded("Drarotro.AutoUpdate.Installer.exe", processlist).Length > 0 || RunningProcessHelper.IsModuleLoaded("Drarotro.AutoUpdate.Installer_Shadow.exe", processlist).Length > 0)
            {
                System.Threading.Thread.Sleep(5000);
                // The snapshot is refreshed after each sleep; without this, the loop would keep
                // testing the same process list.
                processlist = Process.GetProcesses();
            }
        }

        /// <summary>
        /// FAZ A VALIDAÇÃO DOS PROCESSOS QUE SERVIÇO NECESSITA TERMINAR ANTES DE INICIAR O UPDATE
        /// </summary>
        /// <returns></returns>
        private List<String> ValidateProcessList(CommunicationServer communicationServer, String AUPClientFolder, List<string> Modules, string instance)
        {
            List<String> appsInUse = new List<string>();

            bool force = false;
            string processLoaded = string.Empty;

            // force becomes true when the instance has a stored block time and more than
            // MaximumWaitPeriod minutes have passed since it. With a block at minute 0 and a
            // period of 30, a call at minute 31 forces; one at minute 29 doesn't.
            foreach (var item in ServiceWorkingThread.blockedInstalls.Keys)
            {
                if (item.Equals(instance, StringComparison.InvariantCultureIgnoreCase))
                {
                    //vê se é passado o tempo para forçar, para por exemplo em 30s serem fechador modulos à revelia
                    if (DateTime.Now.Ticks > ServiceWorkingThread.blockedInstalls[item].AddMinutes(serviceConfiguration.MaximumWaitPeriod).Ticks)
                    {
                        LogHandler.Trace(ServiceTitle, "WorkstationManager", PRSN.RES_ProcessShutdownBegin +
                            "\n" + PRSN.RES_ProcessShutdownAnalysisDate + @": " + ServiceWorkingThread.blockedInstalls[item].ToString() + @" " + PRSN.RES_MaxWaitPeriod + @": " + serviceConfiguration.MaximumWaitPeriod + "\n" + PRSN.RES_ProcessShutdownExplanation2);
                        force = true;
                    }
                }
            }

            // The status becomes Busy with the close-and-start text only when forcing.
            if ((ServiceWorkingThread.blockedInstalls.Keys.Count > 0) & (force == true))
            {
                PersistenceHelper.UpdateWorkstationServerStatus(serviceConfiguration, true, PersistenceHelper.enuServiceStatus.Busy, Drarotro.AutoUpdateClient.Engine.Properties.Resources.RES_CloseAndStartInstall);
            }

            Process[] processes = Process.GetProcesses();

            // Each module is tested against one process snapshot. Without force, the entry added
            // is the string IsModuleLoaded returned. With force, it is the module name itself,
            // which is what FindAndKillProcess receives.
            foreach (string module in Modules)
            {
                processLoaded = RunningProcessHelper.IsModuleLoaded(module, processes);
                if (processLoaded.Length > 0) //verifica se sao os modulos mandados
                {
                    if (force)
                    {
                        //força o fecho das aplicações que são passadas como parâmetro em módulos
                        appsInUse.Add(module);
                    }
                    else
                    {
                        appsInUse.Add(processLoaded);
                    }
                }
            }

            if (force == true)
            {
                // When forcing, the client first gets a warning message, then each module found
                // has its process killed and traced. The caller receives an empty list and goes on
                // with the update.
                if (appsInUse.Count > 0)
                {
                    //Envia mensagem de aviso, e trata-se no lado do cliente
                    communicationServer.SendMessage(null, PRSN.RES_InstallationBeginIn30Seconds, ImportanceEnum.Error, MessageTypeEnum.InstallBlockedAppsInUseForced, null);
                    //força a paragem dos processos
                    foreach (string module in appsInUse)
                    {
                        RunningProcessHelper.FindAndKillProcess(module);
                        LogHandler.Trace(ServiceTitle, "WorkstationManager", PRSN.RES_ModuleShutdown + ": " + module + "\n" + PRSN.RES_TheModule + " " + module + " " + PRSN.RES_HasBeenShutdown);
                    }
                }

                return new List<string>();   //limpa a lista dos apps a fechar, pois já fez o shutdown do que estava no lost
            }

            return appsInUse; //retorna lista de apps que estão a correr e impedem a atualização
        }

        /// <summary>
        /// Returns this machine's total active uptime
        /// </summary>
        private TimeSpan SystemUptime
        {
            get
            {
                try
                {
                    // Stopwatch ticks divided by ticks per second give seconds. 3,000,000,000
                    // ticks at 10,000,000 per second is 300 seconds, exactly 5 minutes, which the
                    // startup check treats as not below 5. Any exception yields zero, which that
                    // check counts as a fresh start.
                    TimeSpan uptime = TimeSpan.FromSeconds((double)Stopwatch.GetTimestamp() / Stopwatch.Frequency);
                    return uptime;
                }
                catch (Exception)
                {
                    return TimeSpan.FromSeconds(0);
                }
            }
        }

        /// <summary>
        /// Faz a instalação de requisitos de uma determinada aplicação
        /// </summary>
        /// <param name="rd"></param>
        /// <param name="communicationServer"></param>
        /// <param name="aStatus"></param>
        public bool InstallRequirement(RequirementsDeploy rd, ref CommunicationServer communicationServer, ApplicationStatus aStatus)
        {
            // Dispatches on "Family|Application" with exact case, so ERP100 and DOTNET471 give
            // "ERP100|DOTNET471". Each installer call returns its own success, and rd keeps Reboot
            // and LastError for the caller to read.
            switch (aStatus.Family + "|" + aStatus.Application)
            {
                case "ERP100|AccessDatabaseEngine.x86":
                    return rd.InstallAccessDatabaseEnginex86(aStatus.Family, aStatus.Line, aStatus.KeyDisk);
                case "ERP100|AccessDatabaseEngine.x64":
                    return rd.InstallAccessDatabaseEnginex64(aStatus.Family, aStatus.Line, aStatus.KeyDisk);
                case "ERP100|DOTNET471":
                    return rd.InstallFrameworkDotNet471(aStatus.Family, aStatus.Line, aStatus.KeyDisk);
                case "ERP100|CR1326x86NET":
                    return rd.InstallCR1326NETx86(aStatus.Family, aStatus.Line, aStatus.KeyDisk);
                case "ERP100|CR1326x64NET":
                    return rd.InstallCR1326NETx64(aStatus.Family, aStatus.Line, aStatus.KeyDisk);
                case "ERP100|VC++2013":
                    return rd.InstallVCPlusPlus2013Redistributable(aStatus.Family, aStatus.Line, aStatus.KeyDisk);
                case "ERP100|VC++2017":
                    return rd.InstallVCPlusPlus2017Redistributable(aStatus.Family, aStatus.Line, aStatus.KeyDisk);
                case "ERP100|CR13NET":
                    return rd.InstallCR13NET(aStatus.Family, aStatus.Line, aStatus.KeyDisk);
                case "ERP100|MicrosoftOLEDBDriverForSQLServer.18.6.0.x86":
                    return rd.InstallMicrosoftOLEDBDriverForSQLServer1860x86(aStatus.Family, aStatus.Line, aStatus.KeyDisk);
                case "ERP100|MicrosoftOLEDBDriverForSQLServer.18.6.0.x64":
                    return rd.InstallMicrosoftOLEDBDriverForSQLServer1860x64(aStatus.Family, aStatus.Line, aStatus.KeyDisk);
                case "ERP100|SQLExpress2019":
                    return rd.InstallSQLExpress2019(aStatus.Family, aStatus.Line, aStatus.KeyDisk);
                // Any other combination, including a requirement of another family, is reported as
                // success without installing anything.
                default:
                    return true;
            }
        }

        /// <summary>
        /// instance is the Family_Line string the callers build. Only the two listed values get
        /// requirements, and they are appended to the last entry of the list, which the callers
        /// make the current instance.
        /// </summary>
        private void AddRequirements(ref int appcount, string instance, ref List<InstallStatus> lstInstallLog, string Family, string Line, string KeyDisk)
        {
            var rd = new RequirementsDeploy();

            if (instance == "ERP100_XRP" || instance == "XRP100")
            {
                AddERP100Requirements(ref appcount, ref lstInstallLog, instance, ref rd, Family, Line, KeyDisk);
            }
        }

        /// <summary>
        /// Uses the same two instance values as AddRequirements to decide whether the services are
        /// stopped. Other instances install with their services left running.
        /// </summary>
        private void ShutdownSpecificServices(ref List<string> runningServices, string instance)
        {
            if (instance == "ERP100_XRP" || instance == "XRP100")
            {
                ShutdownERP100Services(ref runningServices);
            }
        }

        /// <summary>
        /// Passes the same list the shutdown call received. Other instances do nothing here.
        /// </summary>
        private void RestartSpecificServices(ref List<string> runningServices, string instance)
        {
            if (instance == "ERP100_XRP" || instance == "XRP100")
            {
                RestartERP100Services(ref runningServices);
            }
        }

        private void ShutdownERP100Services(ref List<string> runningServices)
        {
            try
            {
                // Six services are stopped in this fixed order through one shared list. An
                // exception from any call is logged as information, the services after it are not
                // attempted, and the install continues.
                WindowsServiceHelper.ValidateAndStopService(ref runningServices, "TTEWinService100");
                WindowsServiceHelper.ValidateAndStopService(ref runningServices, "DrarotroWS100");
                WindowsServiceHelper.ValidateAndStopService(ref runningServices, "DrarotroBot100");
                WindowsServiceHelper.ValidateAndStopService(ref runningServices, "DrarotroRemoteEventService100");
                WindowsServiceHelper.ValidateAndStopService(ref runningServices, "DrarotroDashboards100");
                WindowsServiceHelper.ValidateAndStopService(ref runningServices, "DrarotroErpWindowsService100");
            }
            catch (Exception ex)
            {
                LogHandler.HandledError(ServiceTitle, PRSN.RES_ERRStopServices, ex, 0, 0, TraceEventType.Information);
            }
        }

        private void RestartERP100Services(ref List<string> runningServices)
        {
            try
            {
                // Starts the same six services in the same order. A failure is logged as a warning
                // and skips the remaining starts without failing the install.
                WindowsServiceHelper.CheckAndStartService(ref runningServices, "TTEWinService100");
                WindowsServiceHelper.CheckAndStartService(ref runningServices, "DrarotroWS100");
                WindowsServiceHelper.CheckAndStartService(ref runningServices, "DrarotroBot100");
                WindowsServiceHelper.CheckAndStartService(ref runningServices, "DrarotroRemoteEventService100");
                WindowsServiceHelper.CheckAndStartService(ref runningServices, "DrarotroDashboards100");
                WindowsServiceHelper.CheckAndStartService(ref runningServices, "DrarotroErpWindowsService100");
            }
            catch (Exception ex)
            {
                LogHandler.HandledError(ServiceTitle, PRSN.RES_ERRStartServices, ex, 0, 0, TraceEventType.Warning);
            }
        }

        /// <summary>
        /// Queues each missing prerequisite as a requirement entry on the last instance in the
        /// list, numbering each one from appcount.
        /// </summary>
        private void AddERP100Requirements(ref int appcount, ref List<InstallStatus> lstInstallLog, string instance, ref RequirementsDeploy rd, string Family, string Line, string KeyDisk)
        {
            ApplicationStatus svcApp = null;


            // An entry is queued only when the prerequisite isn't installed and, for most, the
            // redistributable exists under the path CopyRedistToLocalPath returns plus
            // \ThirdParty\. Because && short-circuits, that copy helper runs only for
            // prerequisites not yet installed.
            if (!rd.AccessDatabaseEnginex86Installed() && File.Exists(rd.CopyRedistToLocalPath(Family, Line, KeyDisk, "AccessDatabaseEngine.x86.exe") + @"\ThirdParty\AccessDatabaseEngine.x86.exe"))
            {
                svcApp = new ApplicationStatus
                {
                    Application = "AccessDatabaseEngine.x86",
                    ApplicationDescription = PRSN.RES_Name_AccessDatabaseEngine_x86,
                    Family = Family,
                    Line = Line,
                    InstallState = InstallationState.Begin,
                    InstallStateDescription = InstallationState.Begin.ToString(),
                    KeyDisk = KeyDisk,
                    isRequirement = true,
                    Version = "14.0.7015",
                    Order = ++appcount,
                };

                // Order takes ++appcount before the duplicate check, so a rejected entry still
                // uses up a number. With appcount 4, a requirement already queued by an earlier
                // instance leaves appcount at 5 and adds nothing.
                if (!RequirementAlreadyAdded(lstInstallLog, svcApp))
                    lstInstallLog.Last().ApplicationStatus.Add(svcApp);
            }

            if (!rd.AccessDatabaseEnginex64Installed() && File.Exists(rd.CopyRedistToLocalPath(Family, Line, KeyDisk, "AccessDatabaseEngine.x64.exe") + @"\ThirdParty\AccessDatabaseEngine.x64.exe"))
            {
                svcApp = new ApplicationStatus
                {
                    Application = "AccessDatabaseEngine.x64",
                    ApplicationDescription = PRSN.RES_Name_AccessDatabaseEngine_x64,
                    Family = Family,
                    Line = Line,
                    InstallState = InstallationState.Begin,
                    InstallStateDescription = InstallationState.Begin.ToString(),
                    KeyDisk = KeyDisk,
                    isRequirement = true,
                    Version = "14.0.7015",
                    Order = ++appcount,
                };

                if (!RequirementAlreadyAdded(lstInstallLog, svcApp))
                    lstInstallLog.Last().ApplicationStatus.Add(svcApp);
            }

            // The VC++2013 entry depends on the VC_redist.x64.exe file being present.
            if (!rd.VCPlusPlus2013Redistributable() && File.Exists(rd.CopyRedistToLocalPath(Family, Line, KeyDisk, "VC_redist.x64.exe") + @"\ThirdParty\VC_redist.x64.exe"))
            {
                svcApp = new ApplicationStatus
                {
                    Application = "VC++2013",
                    ApplicationDescription = "Microsoft Visual C++ Redistributable",
                    Family = Family,
                    Line = Line,
                    InstallState = InstallationState.Begin,
                    InstallStateDescription = InstallationState.Begin.ToString(),
                    KeyDisk = KeyDisk,
                    isRequirement = true,
                    Version = "2013",
                    Order = ++appcount,
                };
                if (!RequirementAlreadyAdded(lstInstallLog, svcApp))
                    lstInstallLog.Last().ApplicationStatus.Add(svcApp);
            }

            // VC++2017 and .NET 4.7.1 have no file check. They are queued whenever the installed
            // check reports them missing.
            if (!rd.VCPlusPlus2017Redistributable())
            {
                svcApp = new ApplicationStatus
                {
                    Application = "VC++2017",
                    ApplicationDescription = "Microsoft Visual C++ Redistributable",
                    Family = Family,
                    Line = Line,
                    InstallState = InstallationState.Begin,
                    InstallStateDescription = InstallationState.Begin.ToString(),
                    KeyDisk = KeyDisk,
                    isRequirement = true,
                    Version = "2017",
                    Order = ++appcount,
                };

                if (!RequirementAlreadyAdded(lstInstallLog, svcApp))
                    lstInstallLog.Last().ApplicationStatus.Add(svcApp);
            }

            if (!rd.FrameworkDotNet471Installed())
            {
                svcApp = new ApplicationStatus
                {
                    Application = "DOTNET471",
                    ApplicationDescription = "Microsoft .NET Framework",
                    Family = Family,
                    Line = Line,
                    InstallState = InstallationState.Begin,
                    InstallStateDescription = InstallationState.Begin.ToString(),
                    KeyDisk = KeyDisk,
                    isRequirement = true,
                    Version = "4.7.1",
                    Order = ++appcount,
                };

                if (!RequirementAlreadyAdded(lstInstallLog, svcApp))
                    lstInstallLog.Last().ApplicationStatus.Add(svcApp);
            }

            if (!rd.CR1326x86Installed() && File.Exists(rd.CopyRedistToLocalPath(Family, Line, KeyDisk, "CRRuntime.NET.13.26.x86.msi") + @"\ThirdParty\CRRuntime.NET.13.26.x86.msi"))
            {
                svcApp = new ApplicationStatus
                {
                    Application = "CR1326x86NET",
                    ApplicationDescription = PRSN.RES_Name_CR26x86,
                    Family = Family,
                    Line = Line,
                    InstallState = InstallationState.Begin,
                    InstallStateDescription = InstallationState.Begin.ToString(),
                    KeyDisk = KeyDisk,
                    isRequirement = true,
                    Version = "13.0.26",
                    Order = ++appcount,
                };

                if (!RequirementAlreadyAdded(lstInstallLog, svcApp))
                    lstInstallLog.Last().ApplicationStatus.Add(svcApp);
            }

            if (!rd.CR1326x64Installed() && File.Exists(rd.CopyRedistToLocalPath(Family, Line, KeyDisk, "CRRuntime.NET.13.26.x64.msi") + @"\ThirdParty\CRRuntime.NET.13.26.x64.msi"))
            {
                svcApp = new ApplicationStatus
                {
                    Application = "CR1326x64NET",
                    ApplicationDescription = PRSN.RES_Name_CR26x64,
                    Family = Family,
                    Line = Line,
                    InstallState = InstallationState.Begin,
                    InstallStateDescription = InstallationState.Begin.ToString(),
                    KeyDisk = KeyDisk,
                    isRequirement = true,
                    Version = "13.0.26",
                    Order = ++appcount,
                };

                if (!RequirementAlreadyAdded(lstInstallLog, svcApp))
                    lstInstallLog.Last().ApplicationStatus.Add(svcApp);
            }

            // Repeats the condition of the block above. When it holds, RequirementAlreadyAdded
            // finds the CR1326x64NET entry already queued, so only appcount advances.
            if (!rd.CR1326x64Installed() && File.Exists(rd.CopyRedistToLocalPath(Family, Line, KeyDisk, "CRRuntime.NET.13.26.x64.msi") + @"\ThirdParty\CRRuntime.NET.13.26.x64.msi"))
            {
                svcApp = new ApplicationStatus
                {
                    Application = "CR1326x64NET",
                    ApplicationDescription = PRSN.RES_Name_CR26x64,
                    Family = Family,
                    Line = Line,
                    InstallState = InstallationState.Begin,
                    InstallStateDescription = InstallationState.Begin.ToString(),
                    KeyDisk = KeyDisk,
                    isRequirement = true,
                    Version = "13.0.26",
                    Order = ++appcount,
                };

                if (!RequirementAlreadyAdded(lstInstallLog, svcApp))
                    lstInstallLog.Last().ApplicationStatus.Add(svcApp);
            }


            if (!rd.MicrosoftOLEDBDriverForSQLServer1860x86Installed() && File.Exists(rd.CopyRedistToLocalPath(Family, Line, KeyDisk, "MicrosoftOLEDBDriverForSQLServer.18.6.0.x86.msi") + @"\ThirdParty\MicrosoftOLEDBDriverForSQLServer.18.6.0.x86.msi"))
            {
                svcApp = new ApplicationStatus
                {
                    Application = "MicrosoftOLEDBDriverForSQLServer.18.6.0.x86",
                    ApplicationDescription = PRSN.RES_Name_MicrosoftOLEDBDriverForSQLServer1860x86,
                    Family = Family,
                    Line = Line,
                    InstallState = InstallationState.Begin,
                    InstallStateDescription = InstallationState.Begin.ToString(),
                    KeyDisk = KeyDisk,
                    isRequirement = true,
                    Version = "18.6.0",
                    Order = ++appcount,
                };

                if (!RequirementAlreadyAdded(lstInstallLog, svcApp))
                    lstInstallLog.Last().ApplicationStatus.Add(svcApp);
            }

            if (!rd.MicrosoftOLEDBDriverForSQLServer1860x64Installed() && File.Exists(rd.CopyRedistToLocalPath(Family, Line, KeyDisk, "MicrosoftOLEDBDriverForSQLServer.18.6.0.x64.msi") + @"\ThirdParty\MicrosoftOLEDBDriverForSQLServer.18.6.0.x64.msi"))
            {
                svcApp = new ApplicationStatus
                {
                    Application = "MicrosoftOLEDBDriverForSQLServer.18.6.0.x64",
                    ApplicationDescription = PRSN.RES_Name_MicrosoftOLEDBDriverForSQLServer1860x64,
                    Family = Family,
                    Line = Line,
                    InstallState = InstallationState.Begin,
                    InstallStateDescription = InstallationState.Begin.ToString(),
                    KeyDisk = KeyDisk,
                    isRequirement = true,
                    Version = "18.6.0",
                    Order = ++appcount,
                };

                // Order is assigned a second time, so this entry advances appcount by two. From 7,
                // the initializer sets 8 and this line sets 9.
                svcApp.Order = ++appcount;

                if (!RequirementAlreadyAdded(lstInstallLog, svcApp))
                    lstInstallLog.Last().ApplicationStatus.Add(svcApp);
            }

        }
    }
}
