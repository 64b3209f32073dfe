/*
 * Keeps a set of BackgroundWorkerTask objects keyed by worker id and starts, stops, removes and
 * reports on them. The bulk Start and Stop loop over every id and log a failing worker rather than
 * abandoning the loop. Single-id operations report and rethrow, including KeyNotFoundException for
 * an unknown id. Stop blocks the calling thread until every worker reads Stoped. Dispose removes
 * workers one at a time, and each is asked to stop before it is disposed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Drarotro.Core.Exceptions;
using System.Threading;

namespace Drarotro.Core.CloudServices.Workers
{
    public class WorkerEngineManager
    {
        private bool disposed = false;
        /// <summary>
        /// Owned by this manager. Dispose sets it to null, after which calls that use the
        /// dictionary fail with NullReferenceException.
        /// </summary>
        private Dictionary<string, BackgroundWorkerTask> workerTasks = new Dictionary<string, BackgroundWorkerTask>();

        /// <summary>
        /// Class Constructor
        /// </summary>
        public WorkerEngineManager()
        {
            LogHandler.ApplicationLog("WorkerEngineManager.WorkerEngineManager", true);
        }

        /// <summary>
        /// Class Constructor
        /// </summary>
        public WorkerEngineManager(Dictionary<string, WorkerTaskProperties> workerTasksToRun)
        {
            try
            {
                // A null workerTasksToRun throws here, and the error is reported and rethrown.
                LogHandler.ApplicationLog(string.Format(CultureInfo.InvariantCulture,
                    "WorkerEngineManager.WorkerEngineManager[{0}]",
                    string.Join(", ", workerTasksToRun.Keys)), true);

                this.workerTasks = new Dictionary<string, BackgroundWorkerTask>();

                foreach (KeyValuePair<string, WorkerTaskProperties> worker in workerTasksToRun)
                {
                    try
                    {
                        // A worker whose Add throws is logged and skipped, so the remaining
                        // entries are still added; Add has already reported the cause.
                        this.Add(worker.Key, worker.Value);
                    }
                    catch
                    {
                        LogHandler.ApplicationLog(string.Format(CultureInfo.InvariantCulture,
                            "Worker {0} was discarted. See previous error for details.", 
                            worker.Key));
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionReporting.ReportError(ex);
                throw;
            }
        }

        public void Add(string workerId, WorkerTaskProperties workerPoperties)
        {
            try
            {
                LogHandler.ApplicationLog(string.Format(CultureInfo.InvariantCulture,
                    "WorkerEngineManager.Add[{0}]",
                    workerId), true);

                // The new worker starts out Stoped. A duplicate id makes Dictionary.Add throw
                // ArgumentException, and the existing worker is kept.
                this.workerTasks.Add(workerId, new BackgroundWorkerTask(workerId, workerPoperties));
            }
            catch (Exception ex)
            {
                ExceptionReporting.ReportError(ex);
                throw;
            }
        }

        public void Start()
        {
            try
            {
                LogHandler.ApplicationLog("WorkerEngineManager.Start", true);

                foreach (string workerTaskId in workerTasks.Keys)
                {
                    try
                    {
                        // A worker that is not Stoped makes its Start throw ValidationException.
                        // That worker is logged and the rest are still started.
                        this.Start(workerTaskId);
                    }
                    catch 
                    {
                        LogHandler.ApplicationLog(string.Format(CultureInfo.InvariantCulture,
                            "Worker {0} failed to start. See previous error for details.",
                            workerTaskId));
                    }
                    
                }
            }
            catch (Exception ex)
            {
                ExceptionReporting.ReportError(ex);
                throw;
            }
        }

        public void Start(string workerId)
        {
            try
            {
                LogHandler.ApplicationLog(string.Format(CultureInfo.InvariantCulture,
                    "WorkerEngineManager.Start[{0}]",
                    workerId), true);

                // Status checks are left to BackgroundWorkerTask.Start, which throws unless the
                // worker is Stoped.
                workerTasks[workerId].Start();
            }
            catch (Exception ex)
            {
                ExceptionReporting.ReportError(ex);
                throw;
            }
        }

        public void Stop()
        {
            try
            {
                LogHandler.ApplicationLog("WorkerEngineManager.Stop", true);

                foreach (string workerTaskId in workerTasks.Keys)
                {
                    try
                    {
                        this.Stop(workerTaskId);
                    }
                    catch 
                    {
                        LogHandler.ApplicationLog(string.Format(CultureInfo.InvariantCulture,
                            "Worker {0} failed to stop. See previous error for details.",
                            workerTaskId)); 
                    }
                }

                LogHandler.ApplicationLog("Waiting for workers to stop.", true);

                bool areAllWorkersStoped = false;

                // Polls every 100 ms with no time limit. Status becomes Stoped only in each
                // worker's OnRunWorkerCompleted, so this waits until every run has actually ended;
                // workers that were never started already read Stoped.
                while (!areAllWorkersStoped)
                {
                    Thread.Sleep(100);
                    areAllWorkersStoped = true;

                    foreach (string workerTaskId in workerTasks.Keys)
                    {
                        LogHandler.ApplicationLog(string.Format(CultureInfo.InvariantCulture,
                            "Workers {0} -> {1}.", workerTaskId, Enum.GetName(workerTasks[workerTaskId].Status.GetType(), workerTasks[workerTaskId].Status)),
                            true);

                        // One worker that is not yet Stoped keeps the flag false for the whole
                        // pass. For example, the statuses Stoped and Stoping give false and
                        // another 100 ms wait.
                        areAllWorkersStoped = areAllWorkersStoped && workerTasks[workerTaskId].Status == WorkerStatusEnumeration.Stoped;
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionReporting.ReportError(ex);
                throw;
            }
        }

        public void Stop(string workerId)
        {
            try
            {
                LogHandler.ApplicationLog(string.Format(CultureInfo.InvariantCulture,
                    "WorkerEngineManager.Stop[{0}]",
                    workerId), true);

                // Skips workers that are already Stoped or Stoping, so a second call does nothing.
                if (workerTasks[workerId].Status != WorkerStatusEnumeration.Stoped && workerTasks[workerId].Status != WorkerStatusEnumeration.Stoping)
                {
                    this.workerTasks[workerId].Stop();
                }
            }
            catch (Exception ex)
            {
                ExceptionReporting.ReportError(ex);
                throw;
            }
        }

        public void Remove(string workerId)
        {
            try
            {
                LogHandler.ApplicationLog(string.Format(CultureInfo.InvariantCulture,
                    "WorkerEngineManager.Remove[{0}]",
                    workerId), true);

                // A running worker is only asked to stop here, without waiting. Its Dispose then
                // sees it is not Stoped and calls Stop again, which does nothing for a worker that
                // is Stoping.
                if (workerTasks[workerId].Status != WorkerStatusEnumeration.Stoped && workerTasks[workerId].Status != WorkerStatusEnumeration.Stoping)
                {
                    this.Stop(workerId);
                }

                this.workerTasks[workerId].Dispose();
                // The entry is removed even though the worker's run may still be ending on its own
                // thread.
                this.workerTasks.Remove(workerId);
            }
            catch (Exception ex)
            {
                ExceptionReporting.ReportError(ex);
                throw;
            }
        }

        public Dictionary<string, WorkerStatusEnumeration> GetStatus()
        {
            // Builds a new dictionary, so the result is a snapshot that later status changes do
            // not update.
            Dictionary<string, WorkerStatusEnumeration> statusResult = new Dictionary<string, WorkerStatusEnumeration>();

            foreach (string workerTaskId in workerTasks.Keys)
            {
                statusResult.Add(workerTaskId, this.GetStatus(workerTaskId));
            }

            return statusResult;
        }
        
        public WorkerStatusEnumeration GetStatus(string workerId)
        {
            return workerTasks[workerId].Status;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Removes the first remaining key on each pass until none are left. If Remove
                    // throws, the exception leaves Dispose before disposed is set.
                    while (this.workerTasks.Count > 0)
                    {
                        Remove(this.workerTasks.FirstOrDefault().Key);
                    }

                    this.workerTasks = null;
                }

                disposed = true;
            }
        }

        ~WorkerEngineManager()
        {
            // The finalizer path only sets the disposed flag and leaves the workers untouched.
            Dispose(false);
        }
    }
}
