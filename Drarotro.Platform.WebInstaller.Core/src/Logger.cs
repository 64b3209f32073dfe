using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using Drarotro.Platform.WebInstaller.Core.Properties;

namespace Drarotro.Platform.WebInstaller.Core
{
    /// <summary>
    /// Class that logs events and errors
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// Plain-text session log, held in memory until WriteToFile is called.
        /// </summary>
        private StringBuilder logContents;

        /// <summary>
        /// Gets or Sets events of installation, with info about it
        /// </summary>
        public InstallEvents StatusEvents { get; set; }

        /// <summary>
        /// Builder method
        /// </summary>
        public Logger()
        {
            // Must be created before the LogEvent call below, which appends to it. StatusEvents is
            // not used by LogEvent, so it can be created afterwards.
            this.logContents = new StringBuilder();
            LogEvent(Resources.RES_LogInit);
            this.StatusEvents = new InstallEvents();
        }

        /// <summary>
        /// Appends notable installation events to the log entries
        /// </summary>
        /// <param name="entity">Entity that is being treated (a name of the module, product, service)</param>
        /// <param name="message">Message describing the event</param>
        /// <param name="type">Type of the status having one of possible values</param>
        public void AddStatusEvent(string entity, string message, InstallEventType type)
        {
            this.StatusEvents.Events.Add(new InstallEvent { Entity = entity, Message = message, EventType = type });
        }

        /// <summary>
        /// Log event method
        /// </summary>
        /// <param name="strEvent">String of event</param>
        public void LogEvent(string strEvent)
        {
            // The timestamp uses the current culture's date format, so the log text differs
            // between machine locales.
            this.logContents.AppendLine(DateTime.Now + " - " + strEvent);
        }

        /// <summary>
        /// Log error method
        /// </summary>
        /// <param name="strEvent">String of event</param>
        public void LogError(string strEvent)
        {
            this.logContents.AppendLine(DateTime.Now + string.Format(CultureInfo.CurrentCulture, " {0} - ", Resources.RES_Error) + strEvent);
        }

        /// <summary>
        /// Write log file method
        /// </summary>
        /// <param name="file">Path in which the file should be written</param>
        public void WriteToFile(string file)
        {
            // Replaces any existing file with the whole log so far. The buffer is not cleared, so
            // a later call writes every entry again along with the newer ones.
            File.WriteAllText(file, this.logContents.ToString());
        }

        /// <summary>
        /// Serializes all the stored events to a xml file. Each state eventually saved may contain more detailed information, such as the entity it refers to, or an eventual message.
        /// </summary>
        /// <param name="file">Name of the file to sterialize events to</param>
        public void WriteEventsToFile(string file)
        {
            FileStream myFs = null;
            try
            {
            XmlSerializer mySerializer = new XmlSerializer(typeof(InstallEvents));
                // File.Create truncates an existing file, so earlier event files at this path are
                // replaced.
                myFs = File.Create(file);
            mySerializer.Serialize(myFs, this.StatusEvents);
            }
            finally
            {
                // Closes the file even when serialization throws. The exception still reaches the
                // caller.
                if (myFs != null)
                {
                    myFs.Close();
                    myFs = null;
                }
            }
        }

        /// <summary>
        /// Logs an installation result in the both installation status events and session log
        /// </summary>
        /// <param name="success">Whether install succeeded or not</param>
        /// <param name="reboot">Whether a reboot is required or not</param>
        /// <param name="app">Name of the module or product</param>
        /// <param name="installError">If the install failed, a message error of the failure</param>
        public void LogInstallEnd(bool success, bool reboot, string app, string installError)
        {
            // The reboot flag is only looked at on success, and installError is only used on
            // failure. Each outcome adds exactly one status event and one log line.
            if (success)
            {
                if (reboot)
                {
                    AddStatusEvent(app, Resources.RES_RebootNeeded, InstallEventType.Reboot);
                    LogEvent(string.Format(CultureInfo.CurrentCulture, Resources.RES_RebootNeededDetail, app));
                }
                else
                {
                    AddStatusEvent(app, Resources.RES_InstallFinished, InstallEventType.Success);
                    LogEvent(string.Format(CultureInfo.CurrentCulture, Resources.RES_InstallFinishedDetail, app));
                }
            }
            else
            {
                AddStatusEvent(app, Resources.RES_InstallFailed, InstallEventType.Error);
                LogEvent(string.Format(CultureInfo.CurrentCulture, Resources.RES_InstallFailedDetail, app, installError));
            }
        }
    }
}
