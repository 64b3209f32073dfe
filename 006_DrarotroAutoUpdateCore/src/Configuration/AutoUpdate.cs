namespace Drarotro.AutoUpdate.Core.Configuration
{
    public enum AutoUpdateMode
    {
        Automatic,
        AutomaticDownload,
        Manual
    }

    /// <summary>
    /// Shares its name with ServiceContracts.InstallTypeEnum but has an extra Automatic member; the
    /// two are distinct types.
    /// </summary>
    public enum InstallTypeEnum
    {
        Local,
        Rede,
        Automatic
    }
}
