/*
 * Update lifecycle states. Values 0 to 6 track progress from awaiting download authorization to
 * deployed, 7 to 9 are retry and timeout states, and negative values mark errors, cancellation,
 * warnings or ignored updates.
 */
namespace Drarotro.AutoUpdate.Engine
{
    public enum UpdateStatus
    {
        DownloadAuthorizationWaiting = 0,
        DownloadWaiting = 1,
        Downloading = 2,
        Downloaded = 3,
        DeployWainting = 4,
        Deploying = 5,
        Deployed = 6,
        DeployError = -1,
        Cancelled = -2,
        DownloadError = -3,
        UserCancelled = -4,
        DeployedWithWarning = -5,
        Ignored = -6,
        DownloadTryAgain = 7,
        DeployTryAgain = 8,
        DownloadTimeOut = 9,
        /// <summary>
        /// These aliases share values with earlier members, so a stored value cannot tell which of
        /// the aliased names was used.
        /// </summary>
        NoDownloaded = DownloadAuthorizationWaiting,
        Waiting = DownloadAuthorizationWaiting,
        DownloadRunning = Downloading,
        DownloadComplete = Downloaded,
        Installed = Deployed,
        Success = Deployed,
        InstalledWithWarnings = DeployedWithWarning,
    }
}
