namespace Drarotro.AutoUpdateClient.Core.Statusing
{
    /// <summary>
    /// Installation state
    /// </summary>
    [System.Serializable]
    public enum InstallationState
    {
        /// <summary>
        /// An update is ongoing
        /// </summary>
        InProgress,

        /// <summary>
        /// Updated completed with error
        /// </summary>
        CompletedError,

        /// <summary>
        /// Updated Successfully
        /// </summary>
        CompletedSuccess,

        /// <summary>
        /// Updated Successfully, Reboot needed
        /// </summary>
        CompletedSuccessReboot,

        /// <summary>
        /// Update aborted, some modules in use
        /// </summary>
        AbortedDueToProcessesInUse,

        /// <summary>
        /// Update aborted Warning message from installer
        /// </summary>
        AbortedWarning,
    }
}
