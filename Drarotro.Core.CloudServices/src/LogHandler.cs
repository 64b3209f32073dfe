using System;
using System.IO;
using Drarotro.Core.Exceptions;

namespace Drarotro.Core.CloudServices
{
    /// <summary>
    /// Logging is switched on by creating files. Nothing is written until the checked file exists,
    /// and write failures are ignored.
    /// </summary>
    public static class LogHandler
    {
        /// <summary>
        /// Name of file where messages for the application are written as they are logged.
        /// </summary>
        private const string LogFileName = "Application.log";
        private const string VerboseFileName = "Application.verbose";

        private static string ApplicationPath
        {
            get
            {
                return AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
            }
        }

        private static string MachineName
        {
            get
            {
                return System.Environment.MachineName;
            }
        }

        /// <summary>
        /// Writes a message to the central BOE log file.
        /// </summary>
        /// <param name="message">The message to be logged.</param>
        public static void ApplicationLog(string message)
        {
            ApplicationLog(message, false);
        }

        /// <summary>
        /// Writes a message to the central BOE log file if it has high verbose and the log file exists.
        /// </summary>
        /// <param name="message">The message to be logged.</param>
        /// <param name="verbose">Defines if the messgae is made from a high verbose method.</param>
        public static void ApplicationLog(string message, bool verbose)
        {
            ApplicationLog(message, string.Empty, verbose);
        }

        /// <summary>
        /// Writes a message to the central BOE log file if the log file exists.
        /// </summary>
        /// <param name="message">The message to be logged.</param>
        /// <param name="source">The source of the message to be logged</param>
        public static void ApplicationLog(string message, string source)
        {
            ApplicationLog(message, source, false);
        }

        /// <summary>
        /// Writes a message to the central BOE log file if it has high verbose and the log file exists.
        /// </summary>
        /// <param name="message">The message to be logged.</param>
        /// <param name="source">The source of the message to be logged</param>
        /// <param name="verbose">Defines if the messgae is made from a high verbose method.</param>
        public static void ApplicationLog(string message, string source, bool verbose)
        {
            // The central log is Application.log in the application base directory.
            string logFile = Path.Combine(ApplicationPath, LogFileName);

            ApplicationLogFile(logFile, message, source, verbose);
        }

        /// <summary>
        /// Writes a message to the selected log file.
        /// </summary>
        /// <param name="logFile">The file where to write the log message.</param>
        /// <param name="message">The message to be logged.</param>
        public static void ApplicationLogFile(string logFile, string message)
        {
            ApplicationLogFile(logFile, message, false);
        }

        /// <summary>
        /// Writes a message to the selected log file.
        /// </summary>
        /// <param name="logFile">The file where to write the log message.</param>
        /// <param name="message">The message to be logged.</param>
        /// <param name="verbose">Defines if the messgae is made from a high verbose method.</param>
        public static void ApplicationLogFile(string logFile, string message, bool verbose)
        {
            ApplicationLogFile(logFile, message, string.Empty, verbose);
        }

        /// <summary>
        /// Writes a message to the selected log file if it has high verbose and the log file exists. 
        /// </summary>
        /// <param name="source">The source of the message to be logged</param>
        /// <param name="logFile">The file where to write the log message.</param>
        /// <param name="message">The message to be logged.</param>
        public static void ApplicationLogFile(string logFile, string message, string source)
        {
            ApplicationLogFile(logFile, message, source, false);
        }


        /// <summary>
        /// Writes a message to the selected log file if it has high verbose and the log file exists. 
        /// </summary>
        /// <param name="logFile">The file where to write the log message.</param>
        /// <param name="message">The message to be logged.</param>
        /// <param name="verbose">Defines if the messgae is made from a high verbose method.</param>
        /// <param name="source">The source of the message to be logged.</param>
        public static void ApplicationLogFile(string logFile, string message, string source, bool verbose)
        {
            // Non-verbose messages need the log file itself to exist. Verbose messages need the
            // log path with ".verbose" appended, such as Application.log.verbose, and do not check
            // the log file.
            if (ApplicationLogIsActive(logFile, verbose))
            {
                StreamWriter sw = null;

                try
                {
                    // AppendText creates the file if it is missing, so a verbose message written
                    // while only the .verbose file exists creates Application.log.
                    sw = File.AppendText(logFile);

                    string LogMessage = string.Empty;

                    if (string.IsNullOrEmpty(source))
                    {
                        // Entries are tab-separated: local time with milliseconds, machine name,
                        // the optional source, then the message.
                        LogMessage = "{0:dd-MM-yyyy HH:mm:ss.fff}\t{1}\t{2}\r\n".FormatText(DateTime.Now, MachineName, message);
                    }
                    else
                    {
                        LogMessage = "{0:dd-MM-yyyy HH:mm:ss.fff}\t{1}\t{2}\t{3}\r\n".FormatText(DateTime.Now, MachineName, source, message);                        
                    }

                    sw.WriteLine(LogMessage);
                }
                catch
                {
                    // Forget about logging errors
                }
                finally
                {
                    // The writer is closed on every path so the file is not held open between
                    // messages.
                    if (sw != null)
                        sw.Close();
                }
            }
        }

        private static bool ApplicationLogIsActive(string logFile, bool verbose)
        {
            // The file is checked on every call, so creating or deleting it takes effect without a
            // restart.
            return File.Exists(verbose ? logFile + ".verbose" : logFile);
        }
    }
}
