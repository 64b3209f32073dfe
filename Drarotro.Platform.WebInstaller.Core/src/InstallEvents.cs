using System.Collections.Generic;

namespace Drarotro.Platform.WebInstaller.Core
{
    /// <summary>
    /// The notable installation events, as Logger.WriteEventsToFile serializes them.
    /// </summary>
    public class InstallEvents
    {
        public InstallEvents()
        {
            this.Events = new List<InstallEvent>();
        }

        public List<InstallEvent> Events { get; set; }
    }

    /// <summary>
    /// One installation event: the module, product or service it concerns, its message and type.
    /// </summary>
    public class InstallEvent
    {
        public string Entity { get; set; }

        public string Message { get; set; }

        public InstallEventType EventType { get; set; }
    }
}
