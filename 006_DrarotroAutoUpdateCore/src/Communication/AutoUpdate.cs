namespace Drarotro.AutoUpdate.Core.Communication
{
    public enum UserChoiceType
    {
        Unknown = 0,
        DownloadAndDeploy = 1,
        Ignore = 2
    }

    /// <summary>
    /// Error, Halted and Warning carry explicit values; the unnumbered members count up from zero,
    /// so inserting one shifts all the later values.
    /// </summary>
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
        Error = -1,
        Halted = -2,
        Warning = 8
    }
}
