/*
 * WCF callback contract that lets the server push progress, block, final and uninstall-end
 * notifications to a connected client.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Drarotro.AutoUpdate.Core.Communication;

namespace Drarotro.AutoUpdate.Core.ServiceContracts
{
    // Contrato de Callbacks

    public interface ICallbacks
    {

        /// <summary>
        /// IsOneWay means the server does not wait for the client to handle the call, so the method
        /// returns void and cannot report an error back.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void Notification(byte[] serviceAuthToken, string message, ImportanceEnum importance, MessageTypeEnum messageType, List<InstallStatus> lstStatus);

        /// <summary>
        /// Adds the blocked modules, block date and period, and the modules in use to the usual
        /// message and status list.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void BlockNotification(byte[] serviceAuthToken, string message, ImportanceEnum importance, List<string> blockedModules, DateTime blockDate, long blockPeriod, List<InstallStatus> lstStatus, ModulesInUseList modulesInUse);

        [OperationContract(IsOneWay = true)]
        void FinalNotification(byte[] serviceAuthToken, string message, ImportanceEnum importance, MessageTypeEnum messageType, List<InstallStatus> lstStatus);

        /// <summary>
        /// Unlike the notification callbacks, this one carries no service auth token.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void UninstallEndNotification(bool reboot, string error);

        [OperationContract(IsOneWay = true)]
        void StartStatusWindow(string requestOrigin);
    }
}
