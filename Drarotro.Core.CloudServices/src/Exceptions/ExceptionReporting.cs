using System;
using System.Text;
using Drarotro.Core.CloudServices;

namespace Drarotro.Core.Exceptions
{
    /// <summary>
    /// Reports errors to the application log (LogHandler), which writes only while Application.log exists.
    /// </summary>
    public static class ExceptionReporting
    {
        /// <summary>
        /// Logs the error messages of the exception and its inner exceptions, followed by its stack trace.
        /// </summary>
        public static void ReportError(Exception exception)
        {
            LogHandler.ApplicationLog(GetErrorMessage(exception) + Environment.NewLine + exception.StackTrace, exception.Source);
        }

        /// <summary>
        /// Returns "Type: message" for the exception and each inner exception, joined by " ---> ".
        /// </summary>
        public static string GetErrorMessage(Exception exception)
        {
            StringBuilder message = new StringBuilder();

            for (Exception current = exception; current != null; current = current.InnerException)
            {
                if (message.Length > 0)
                    message.Append(" ---> ");

                message.Append(current.GetType().FullName).Append(": ").Append(current.Message);
            }

            return message.ToString();
        }
    }
}
