using Drarotro.Hesiod.Core.Configuration;

namespace Drarotro.Hesiod.Core
{
    /// <summary>
    /// Settings the Hesiod framework shares within a process: the default SMTP notification
    /// settings and the log source name.
    /// </summary>
    public static class Context
    {
        public static NotificationConfiguration Notifications { get; set; } = new NotificationConfiguration();

        public static string LogContext { get; set; } = "Ixriren";
    }
}
