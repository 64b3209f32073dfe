namespace Drarotro.Hesiod.DataModel
{
    /// <summary>
    /// The operation a request envelope asks the Deployment Center for.
    /// </summary>
    public enum RequestType
    {
        IsClientUpdated,
        GetAvailableApplications,
        CheckForUpdates,
        CollectorSettings,
        ReleaseStatus,
        DownloadStarted,
        DownloadFinished,
        DownloadError,
        InstallStarted,
        InstallFinished,
        InstallError,
        CollectorFinished
    }
}
