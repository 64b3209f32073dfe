namespace Drarotro.Hesiod.Core.Logging.Constants
{
    /// <summary>
    /// Icon of a tray notification; the numbers are those of System.Windows.Forms.ToolTipIcon.
    /// </summary>
    public enum HesiodToolTipIcon
    {
        None = 0,
        Info = 1,
        Warning = 2,
        Error = 3
    }
}
