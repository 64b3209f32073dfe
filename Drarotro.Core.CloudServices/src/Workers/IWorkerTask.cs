using System;

namespace Drarotro.Core.CloudServices.Workers
{
    /// <summary>
    /// Defines a task executed repeatedly by a background worker.
    /// </summary>
    public interface IWorkerTask : IDisposable
    {
        /// <summary>
        /// Executes one run of the task.
        /// </summary>
        void ExecuteTask();

        /// <summary>
        /// Requests the task to stop its execution.
        /// </summary>
        void StopTaskExecution();
    }
}
