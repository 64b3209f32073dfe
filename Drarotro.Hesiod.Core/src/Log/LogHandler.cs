/*
 * Appends log entries as text lines to a file beside the application, from any thread of the
 * process. Every public overload passes its arguments to Write, which formats one entry and
 * appends it under a single lock. The overloads differ only in the kind label and in whether the
 * importance column holds a LogImportance name or a TraceEventType name.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Drarotro.Hesiod.Core.Log
{
    /// <summary>
    /// The Hesiod log: every entry is one line of Drarotro.Hesiod.log in the application's folder,
    /// with its time, kind, importance, source, category and message.
    /// </summary>
    public static class LogHandler
    {
        /// <summary>
        /// Only the member's name reaches the file, through ToString, so renaming a member changes
        /// the logged text. Trace and Event default to Normal, HandledError to High and
        /// UnhandledError to Critical.
        /// </summary>
        public enum LogImportance { Critical, High, Medium, Normal, Low, Irrelevant, Quiet, Error }

        /// <summary>
        /// Keeps two threads from interleaving their text in the file.
        /// </summary>
        private static readonly object sync = new object();

        /// <summary>
        /// Recomputed on each read from the AppDomain's base directory, so it follows the
        /// executable's folder rather than the current directory.
        /// </summary>
        public static string LogFile
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Drarotro.Hesiod.log"); }
        }

        public static void Trace(string source, string category, string message, LogImportance importance = LogImportance.Normal)
        {
            Write("Trace", source, category, message, importance.ToString());
        }

        public static void Trace(string source, string category, string message, int eventId, int priority, TraceEventType eventType)
        {
            Write("Trace", source, category, message, eventType.ToString());
        }

        public static void Event(string source, string category, string message, LogImportance importance = LogImportance.Normal)
        {
            Write("Event", source, category, message, importance.ToString());
        }

        public static void Event(string source, string category, string message, int eventId, int priority, TraceEventType eventType)
        {
            Write("Event", source, category, message, eventType.ToString());
        }

        public static void HandledError(Exception exception)
        {
            HandledError(Context.LogContext, exception.Message, exception);
        }

        /// <summary>
        /// The message goes into the category column and the exception's full ToString text, with
        /// its type and stack trace, into the message column. An error entry therefore usually
        /// spans several lines.
        /// </summary>
        public static void HandledError(string source, string message, Exception exception, LogImportance importance = LogImportance.High)
        {
            Write("HandledError", source, message, exception.ToString(), importance.ToString());
        }

        public static void HandledError(string source, string message, Exception exception, int eventId, int priority, TraceEventType eventType)
        {
            Write("HandledError", source, message, exception.ToString(), eventType.ToString());
        }

        public static void HandledError(string source, string message, Exception exception, TraceEventType eventType)
        {
            Write("HandledError", source, message, exception.ToString(), eventType.ToString());
        }

        public static void UnhandledError(string source, string message, Exception exception, LogImportance importance = LogImportance.Critical)
        {
            Write("UnhandledError", source, message, exception.ToString(), importance.ToString());
        }

        public static void UnhandledError(string source, string message, Exception exception, int eventId, int priority, TraceEventType eventType)
        {
            Write("UnhandledError", source, message, exception.ToString(), eventType.ToString());
        }

        private static void Write(string kind, string source, string category, string message, string importance)
        {
            // Produces, for example, "time | Event | Normal | source | category | message" and a
            // newline; the time is local and has no milliseconds.
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss} | {1} | {2} | {3} | {4} | {5}{6}",
                DateTime.Now, kind, importance, source, category, message, Environment.NewLine);
            lock (sync)
            {
                // AppendAllText creates the file when it is missing, and it opens and closes the
                // file for each entry.
                File.AppendAllText(LogFile, line);
            }
        }
    }
}
