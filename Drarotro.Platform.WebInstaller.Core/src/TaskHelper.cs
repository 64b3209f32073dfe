namespace Drarotro.Platform.WebInstaller.Core
{
    using System;
    using System.Threading.Tasks;

    /// <summary>
    /// Helper functions for tasks
    /// </summary>
    public static class TaskHelper
    {
        /// <summary>
        /// Logs exceptions thrown in the execution of a task.
        /// </summary>
        /// <param name="log">
        /// Log object.
        /// </param>
        /// <param name="r">
        /// Task.
        /// </param>
        /// <returns>
        /// True if there was any exception.
        /// </returns>
        public static bool LogTaskException(Logger log, Task r)
        {
            bool isAnyException = false;

            if (log == null)
            {
                throw new ArgumentNullException("log");
            }

            if (r == null)
            {
                throw new ArgumentNullException("r");
            }

            Exception ex = r.Exception;
            if (ex != null)
            {
                isAnyException = true;
            }
            else
            {
                return isAnyException;
            }

            // The outermost AggregateException is unwrapped only once, so the chain logged starts
            // at its first inner exception.
            if (ex.GetType().Equals(typeof(AggregateException)) && ex.InnerException != null)
            {
                ex = ex.InnerException;
            }

            while (ex != null)
            {
                log.LogError(ex.Message + Environment.NewLine + ex.StackTrace);

                // The innermost exception is also written as an event, so it is logged twice.
                if (ex.InnerException == null)
                {
                    log.LogEvent(ex.Message + Environment.NewLine + ex.StackTrace);
                }

                ex = ex.InnerException;
            }

            return isAnyException;
        }
    }
}
