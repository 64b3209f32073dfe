/*
 * Enums shared by the service contracts: server response, install frequency and type, message
 * importance and kind, and installation state. Several define aliases that hold the value of an
 * earlier member.
 */
using System;

namespace Drarotro.AutoUpdate.Core.ServiceContracts
{
    /// <summary>
    /// Members are declared out of numeric order; ServerOK is 0, so a default ResponseType reads as
    /// OK, not Failed.
    /// </summary>
    public enum ResponseType
    {
        Failed = -1,
        ServerIdle = 1,
        ServerOK = 0
    }

    public enum InstallFrequency
    {
        Minutes,
        Hours
    }

    /// <summary>
    /// A two-member type distinct from Configuration.InstallTypeEnum, even though Local and Rede
    /// have the same values there.
    /// </summary>
    public enum InstallTypeEnum
    {
        Local,
        Rede
    }

    public enum ImportanceEnum
    {
        Low,
        Medium,
        High,
        Verbose = Low,
        Normal = Medium,
        Error = High
    }

    public enum MessageTypeEnum
    {
        InstallationBegin,
        InstallationWarning,
        NormalProgress,
        InstallError,
        InstallationComplete,
        InstallationCompleteReboot,
        InstallationBlockedDueToModulesInUse,
        InstallationForcedDueToModulesInUse,
        NoUpdates,
        NoDiskSpace,
        /// <summary>
        /// Info is pinned to 10 after the implicit 0–9; TotalSteps shares InstallationBegin's 0.
        /// </summary>
        Info = 10,
        TotalSteps = InstallationBegin,
        Step = NormalProgress,
        InstallFailed = InstallError,
        InstallSucceeded = InstallationComplete,
        Reboot = InstallationCompleteReboot,
        InstallBlockedAppsInUseForced = InstallationForcedDueToModulesInUse,
        UpdateCancelledForNoDiskSpace = NoDiskSpace
    }

    [Serializable]
    public enum InstallationState
    {
        InProgress,
        CompletedError,
        CompletedSuccess,
        CompletedSuccessReboot,
        AbortedDueToProcessesInUse,
        AbortedWarning,
        /// <summary>
        /// NotStarted is 6, so a default InstallationState is InProgress; Begin aliases NotStarted
        /// while InstallBegin aliases InProgress.
        /// </summary>
        NotStarted,
        Begin = NotStarted,
        InstallBegin = InProgress,
        InstallCompletedWithSuccess = CompletedSuccess,
        InstallCompletedWithErrors = CompletedError,
        InstallCompletedWithReboot = CompletedSuccessReboot,
        InstallCompletedWithBlock = AbortedDueToProcessesInUse
    }
}
