/*
 * Session-based WCF service contract for talking to the update server. ICallbacks is its callback
 * contract, so the server can call the client back over the same session. Most operations take a
 * serviceAuthToken byte array and cover registration, install status, starting installs, relaying
 * messages, server apps, and parameter checks and saving.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.ServiceModel;
using Drarotro.AutoUpdate.Core.Communication;
using Drarotro.Hesiod.DataModel.Communication.Specific;

namespace Drarotro.AutoUpdate.Core.ServiceContracts
{
    // Contrato de serviço da comunicação com o Servidor.
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(ICallbacks))]
    [ComVisible(false)]
    public interface ICommunicationServer
    {
        /// <summary>
        /// The result is a ResponseType: ServerOK (0), ServerIdle (1) or Failed (-1).
        /// </summary>
        [OperationContract]
        ResponseType RegisterClient(byte[] serviceAuthToken);

        [OperationContract]
        bool UnRegisterClient(byte[] serviceAuthToken);

        [OperationContract]
        List<InstallStatus> GetLatestInstallStatus(byte[] serviceAuthToken);

        /// <summary>
        /// This is not one-way, so the caller blocks until the service returns even though nothing
        /// is returned.
        /// </summary>
        [OperationContract]
        void StartInstall(byte[] serviceAuthToken);

        /// <summary>
        /// SendMessage, SendFinalMessage and SendBlockMessage take the same parameters as the
        /// Notification, FinalNotification and BlockNotification callbacks and return a bool.
        /// </summary>
        [OperationContract]
        bool SendMessage(byte[] serviceAuthToken, string message, ImportanceEnum importance, MessageTypeEnum messageType, List<InstallStatus> lstStatus);

        [OperationContract]
        bool SendFinalMessage(byte[] serviceAuthToken, string message, ImportanceEnum importance, MessageTypeEnum messageType, List<InstallStatus> lstStatus);

        [OperationContract]
        bool SendBlockMessage(byte[] serviceAuthToken, string message, ImportanceEnum importance, List<string> blockedModules, DateTime blockDate, long blockPeriod, List<InstallStatus> lstStatus, ModulesInUseList modulesInUse);

        [OperationContract]
        void ServerPingBack(byte[] serviceAuthToken);

        [OperationContract]
        List<string> RefreshModulesInUseList(byte[] serviceAuthToken, ModulesInUseList currModules);

        /// <summary>
        /// Returns the apps and their families together as one pair, with the ServerAppsList as the
        /// key.
        /// </summary>
        [OperationContract]
        KeyValuePair<ServerAppsList, FamiliesList> GetNewServerApps(byte[] serviceAuthToken);

        [OperationContract]
        ServerAppsList GetServerApps(byte[] serviceAuthToken);

        [OperationContract]
        void SaveParameterValues(byte[] serviceAuthToken, string fileName, FamiliesList familiesList);

        [OperationContract]
        void StartNewInstall(byte[] serviceAuthToken, List<ServerApp> apps, FamiliesList familiesList);

        /// <summary>
        /// Takes the families list along with the family, line, application and keyDisk strings
        /// that identify the module, and returns a bool.
        /// </summary>
        [OperationContract]
        bool ValidateParameters(byte[] serviceAuthToken, FamiliesList families, string parameterId, string family, string line, string application, string keyDisk);

        [OperationContract]
        bool IsModuleVisible(byte[] serviceAuthToken, FamiliesList families, string family, string line, string application, string keyDisk);

        /// <summary>
        /// UninstallProduct and LoadApplicationsToUninstall are the only operations here that take
        /// no auth token.
        /// </summary>
        [OperationContract]
        void UninstallProduct(string SetupGuid);

        [OperationContract]
        string LoadApplicationsToUninstall(FamiliesList Families);
    }
}
