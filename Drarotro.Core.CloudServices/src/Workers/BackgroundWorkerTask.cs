/*
 * Runs one IWorkerTask repeatedly on a BackgroundWorker thread and pauses for SleepPeriod between
 * runs. Start creates the task object from WorkerTaskProperties and calls RunWorkerAsync. OnDoWork
 * then alternates ExecuteTask and Sleep until cancellation or too many failures in a row. Stop
 * requests cancellation and asks the task to stop, and OnRunWorkerCompleted marks the worker
 * Stoped and disposes the task object. The status field is written both from the caller's thread
 * and from the worker thread, and WorkerEngineManager polls it to learn when a run has ended.
 */
using System;
using System.Globalization;
using System.Threading;
using System.ComponentModel;
using Drarotro.Core.Exceptions;

namespace Drarotro.Core.CloudServices.Workers
{
    internal class BackgroundWorkerTask : BackgroundWorker
    {
        /// <summary>
        /// Created in Start only when null, and disposed and cleared in OnRunWorkerCompleted, so
        /// each start after a completed run gets a fresh object.
        /// </summary>
        private IWorkerTask workerTaskImplementation = null;
        private WorkerTaskProperties workerTaskProperties = null;
        /// <summary>
        /// Goes from Stoped to Starting on Start, then alternates Sleeping and Running, then
        /// becomes Stoping. After a run, only OnRunWorkerCompleted sets it back to Stoped.
        /// </summary>
        private WorkerStatusEnumeration status = WorkerStatusEnumeration.Stoped;
        private string id = null;
        private bool disposed = false;
        /// <summary>
        /// Counts ExecuteTask failures in a row; any successful run resets it to zero.
        /// </summary>
        private int consecutiveErros = 0;
        /// <summary>
        /// The longest single Thread.Sleep inside Sleep, in milliseconds, so a stop request or
        /// status change is noticed within about a second.
        /// </summary>
        private static readonly int intermittentSleepIncrement = 1000;
        /// <summary>
        /// When the count of failures in a row reaches this value, the loop in OnDoWork ends the
        /// run.
        /// </summary>
        private static readonly int maxConsecutiveErrors = 5;

        internal WorkerTaskProperties WorkerTaskProperties 
        {
            get
            {
                return workerTaskProperties;
            }

            set
            {
                // The properties can be replaced only while no run is in progress, because Sleep
                // reads SleepPeriod from them on the worker thread.
                if (status == WorkerStatusEnumeration.Stoped)
                {
                    workerTaskProperties = value;
                }
                else
                {
                    throw new ValidationException("Unauthorized access to WorkerTaskProperties. The worker task is not stoped.");
                }
            }
        }

        internal IWorkerTask WorkerTaskImplementation
        {
            get
            {
                return workerTaskImplementation;
            }
        }

        internal WorkerStatusEnumeration Status
        {
            get
            {
                return status;
            }
        }

        internal string Id
        {
            get
            {
                return id;
            }
        }

        internal void Stop()
        {
            try
            {
                // Calling Stop on a worker that is already Stoped or Stoping does nothing.
                if (status != WorkerStatusEnumeration.Stoped && status != WorkerStatusEnumeration.Stoping)
                {
                    LogHandler.ApplicationLog(string.Format(CultureInfo.InvariantCulture, "BackgroundWorkerTask.Stop[{0}]", id), true);
                    // CancelAsync needs WorkerSupportsCancellation, which the constructor sets. It
                    // makes CancellationPending true, and both that flag and the Stoping status
                    // end an ongoing Sleep.
                    this.CancelAsync();
                    status = WorkerStatusEnumeration.Stoping;

                    try
                    {
                        // Asks the task object to end its work in progress. An exception here is
                        // logged, not rethrown, and the cancellation already requested stays in
                        // effect.
                        this.WorkerTaskImplementation.StopTaskExecution();
                    }
                    catch (Exception ex)
                    {
                        LogHandler.ApplicationLog(string.Format(CultureInfo.InvariantCulture,
                            "Worker [{0}] threw an exception on StopTaskExecution implementation: {1}",
                            this.id,
                            ExceptionReporting.GetErrorMessage(ex)));
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionReporting.ReportError(ex);
                throw;
            }
        }

        internal void Start()
        {
            try
            {
                LogHandler.ApplicationLog(string.Format(CultureInfo.InvariantCulture, "BackgroundWorkerTask.Start[{0}]", id), true);

                // A worker must be fully Stoped to start again; one still Stoping is refused until
                // OnRunWorkerCompleted has run.
                if (status != WorkerStatusEnumeration.Stoped)
                {
                    throw new ValidationException("Unable to do work. The worker task is not stoped.");
                }

                if (workerTaskProperties == null)
                {
                    throw new ValidationException("Unable to do work. The workerTaskProperties property is not set.");
                }

                if (workerTaskImplementation == null)
                {
                    // Uses the type's parameterless constructor. A type that does not implement
                    // IWorkerTask gives null through the as cast and is rejected below.
                    this.workerTaskImplementation = Activator.CreateInstance(workerTaskProperties.WorkerTaskImplentation) as IWorkerTask;
                }

                if (this.workerTaskImplementation == null)
                {
                    throw new ValidationException("Unnable to create instance of worker task implementation.");
                }

                // Set before RunWorkerAsync so the loop condition in OnDoWork holds on its first
                // check.
                status = WorkerStatusEnumeration.Starting;

                this.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                ExceptionReporting.ReportError(ex);
                throw ex;
            }
        }

        internal BackgroundWorkerTask()
            : base()
        {
            try
            {
                LogHandler.ApplicationLog(string.Format(CultureInfo.InvariantCulture, "BackgroundWorkerTask.BackgroundWorkerTask", id), true);

                LogHandler.ApplicationLog("BackgroundWorkerTask.BackgroundWorkerTask", true);

                this.WorkerReportsProgress = false;
                // Required by CancelAsync in Stop; progress reporting is not used.
                this.WorkerSupportsCancellation = true;
            }
            catch (Exception ex)
            {
                ExceptionReporting.ReportError(ex);
                throw ex;
            }
        }

        internal BackgroundWorkerTask(string id, WorkerTaskProperties workerTaskProperties)
            : this()
        {
            try
            {
                LogHandler.ApplicationLog(string.Format(CultureInfo.InvariantCulture, "BackgroundWorkerTask.Worker[{0}]", id), true);

                this.workerTaskProperties = workerTaskProperties;
                this.id = id;
            }
            catch (Exception ex)
            {
                ExceptionReporting.ReportError(ex);
                throw ex;
            }
        }

        protected override void OnDoWork(DoWorkEventArgs e)
        {
            try
            {
                LogHandler.ApplicationLog(string.Format(CultureInfo.InvariantCulture, "BackgroundWorkerTask[{0}].OnDoWork", id), true);

                // Each pass runs the task once and then either ends the run or sleeps. The loop
                // exits once cancellation is pending or the error limit has set Stoping.
                while ((status == WorkerStatusEnumeration.Running || status == WorkerStatusEnumeration.Starting) && !this.CancellationPending)
                {
                    try
                    {
                        this.workerTaskImplementation.ExecuteTask();
                        consecutiveErros = 0;
                    }
                    catch (Exception ex)
                    {
                        LogHandler.ApplicationLog(string.Format(CultureInfo.InvariantCulture,
                            "Worker [{0}] threw an exception while executing: {1}", 
                            this.id,
                            ExceptionReporting.GetErrorMessage(ex)));

                        consecutiveErros++;
                    }

                    // Example with the limit of 5: the sequence fail, fail, succeed, then five
                    // more failures moves the counter 1, 2, 0, 1, 2, 3, 4, 5. At 5 the status
                    // becomes Stoping and the loop exits without sleeping.
                    if (consecutiveErros >= maxConsecutiveErrors)
                    {
                        LogHandler.ApplicationLog(string.Format(CultureInfo.InvariantCulture,
                            "Worker [{0}] threw {1} consecutive errors. Worker will be stoped.", 
                            this.id, 
                            consecutiveErros));

                        status = WorkerStatusEnumeration.Stoping;
                    }
                    else
                    {
                        status = WorkerStatusEnumeration.Sleeping;
                        this.Sleep();
                        // This is set back to Running after the pause even if Stop set Stoping
                        // meanwhile. The loop still exits, because Stop made CancellationPending
                        // true before changing the status.
                        status = WorkerStatusEnumeration.Running;
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionReporting.ReportError(ex);
                // BackgroundWorker captures an exception rethrown here and hands it to
                // OnRunWorkerCompleted in e.Error.
                throw;
            }
        }

        protected override void OnRunWorkerCompleted(RunWorkerCompletedEventArgs e)
        {
            try
            {
                LogHandler.ApplicationLog(string.Format(CultureInfo.InvariantCulture, "BackgroundWorkerTask[{0}].OnRunWorkerCompleted", id), true);

                // Stoped is set first so waiting callers see that the run ended. The task object
                // is then disposed and cleared so the next Start creates a new one.
                status = WorkerStatusEnumeration.Stoped;
                this.workerTaskImplementation.Dispose();
                this.workerTaskImplementation = null;
            }
            catch (Exception ex)
            {
                ExceptionReporting.ReportError(ex);
                throw ex;
            }
        }

        private void Sleep()
        {
            try
            {
                LogHandler.ApplicationLog(string.Format(CultureInfo.InvariantCulture, "BackgroundWorkerTask.Sleep[{0}]", id), true);

                // The pause ends at this absolute time. For example, a SleepPeriod of 2.5 s gives
                // sleeps of 1000 ms, 1000 ms and then about 500 ms. A zero or negative period
                // skips the loop entirely.
                DateTime sleepUntil = DateTime.Now.Add(this.workerTaskProperties.SleepPeriod);

                // Checked again after every slice, so a stop request ends the pause within one
                // increment.
                while (!this.CancellationPending && status == WorkerStatusEnumeration.Sleeping && DateTime.Now < sleepUntil)
                {
                    TimeSpan remainingTime = sleepUntil.Subtract(DateTime.Now);
                    
                    if (remainingTime.TotalMilliseconds > 0 && remainingTime.TotalMilliseconds < intermittentSleepIncrement)
                    {
                        Thread.Sleep(remainingTime);
                    }
                    else if (remainingTime.TotalMilliseconds > 0)
                    {
                        Thread.Sleep(intermittentSleepIncrement);
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionReporting.ReportError(ex);
                throw;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // A worker that is still running is only asked to stop; Dispose does not wait
                    // for it. The references are cleared only when the worker is already Stoped.
                    if (status != WorkerStatusEnumeration.Stoped)
                    {
                        this.Stop();
                    }
                    else
                    {
                        this.workerTaskProperties = null;
                        this.workerTaskImplementation = null;
                    }
                }

                this.disposed = true;

                base.Dispose(disposing);
            }
        }

        ~BackgroundWorkerTask()
        {
            // The finalizer path only marks the object disposed and calls the base class; Stop is
            // not called.
            Dispose(false);
        }
    }
}
