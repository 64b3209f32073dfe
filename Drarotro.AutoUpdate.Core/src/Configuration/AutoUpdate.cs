/*
 * Configuration enums for how updates are applied and where the product is installed. This
 * InstallTypeEnum is a separate type from the same-named enum in ServiceContracts.
 */
namespace Drarotro.AutoUpdate.Core.Configuration
{
    public enum AutoUpdateMode
    {
        Automatic,
        AutomaticDownload,
        Manual,
        Full = Automatic,
        Always = Automatic,
        AutomaticUpdate = Automatic,
        Auto = AutomaticDownload,
        PreApproved = AutomaticDownload,
        Announcement = AutomaticDownload,
        OnDemand = Manual
    }

    public enum InstallTypeEnum
    {
        Local,
        Rede,
        Automatic,
        /// <summary>
        /// Ignore and DbServer are pinned to 3 and 4 after the implicit 0–2.
        /// </summary>
        Ignore = 3,
        DbServer = 4,
        SingleUser = Local,
        Client = Local,
        Network = Rede,
        Server = Rede,
        AppServer = Rede
    }
}
