/*
 * Two enums for the update exchange: the choice made about an offered update, and the stage or
 * outcome an update run reports. Many members are aliases that hold the value of an earlier
 * member, so both names compare equal and cannot be told apart at run time.
 */
namespace Drarotro.AutoUpdate.Core.Communication
{
    public enum UserChoiceType
    {
        Unknown = 0,
        DownloadAndDeploy = 1,
        Ignore = 2,
        Radio = 3,
        /// <summary>
        /// These four aliases all equal Unknown (0), so a default or unset value reads as any of
        /// them.
        /// </summary>
        NotChoosed = Unknown,
        NotSelected = Unknown,
        NoChoice = Unknown,
        Any = Unknown,
        Accept = DownloadAndDeploy,
        Install = DownloadAndDeploy,
        PreApproved = DownloadAndDeploy,
        UserRejected = Ignore,
        NotInstall = Ignore
    }

    public enum AutoUpdateStatus
    {
        Unknown,
        NoUpdates,
        InProgress,
        WithUpdates,
        DownloadingUpdates,
        InstallingUpdates,
        ServiceInit,
        DownloadFailed,
        /// <summary>
        /// Error and Halted are negative and Warning, Idle and Finished are pinned to 8–10, so the
        /// implicit members keep 0–7.
        /// </summary>
        Error = -1,
        Halted = -2,
        Warning = 8,
        Idle = 9,
        Finished = 10,
        Default = Unknown,
        NoUpdateAvailable = NoUpdates,
        UpdatesAvailable = WithUpdates,
        Downloading = DownloadingUpdates,
        DownloadingUpdate = DownloadingUpdates,
        Deploying = InstallingUpdates,
        DownloadError = DownloadFailed,
        ShowError = Error,
        ShowWarning = Warning
    }
}
