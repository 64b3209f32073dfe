/*
 * Checks that the worker engine manager runs a task that always throws once per sleep period, and
 * stops it after five failures in a row. The manager builds AlwaysFailingTask from its type, so
 * each run records its elapsed time in a static list that the test reads afterwards. The stopwatch
 * must be set before Start. The test polls the worker's status until it reports Stoped. It then
 * waits two more periods and checks how many runs there were and how far apart they fell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Drarotro.Core.CloudServices.Workers;
using Xunit;

namespace Drarotro.Tests.CloudServices
{
    public class AlwaysFailingTask : IWorkerTask
    {
        /// <summary>
        /// Static because the manager creates the task instances from the type, so shared state is
        /// the only place the test can read the run times from.
        /// </summary>
        public static readonly List<TimeSpan> Runs = new List<TimeSpan>();
        public static Stopwatch Clock;

        public void ExecuteTask()
        {
            // Locked because runs happen on worker threads while the test thread reads the list.
            lock (Runs) Runs.Add(Clock.Elapsed);
            throw new InvalidOperationException("task failed");
        }

        public void StopTaskExecution() { }
        public void Dispose() { }
    }

    public class WorkerEngineManagerTests
    {
        [Fact]
        public void Worker_RunsEverySleepPeriod_AndStopsAfterFiveErrorsInARow()
        {
            TimeSpan sleepPeriod = TimeSpan.FromMilliseconds(150);
            AlwaysFailingTask.Clock = Stopwatch.StartNew();
            var manager = new WorkerEngineManager(new Dictionary<string, WorkerTaskProperties>
            {
                { "failing", new WorkerTaskProperties { WorkerTaskImplentation = typeof(AlwaysFailingTask), SleepPeriod = sleepPeriod } }
            });

            // As in a service or console host, the worker's completion (Stoped) goes to the thread pool, not to xunit's
            // busy test threads.
            SynchronizationContext.SetSynchronizationContext(null);
            manager.Start();
            // After 50 ms the first failure cannot have stopped the worker yet, so it must still
            // be in some state other than Stoped.
            Thread.Sleep(50);
            Assert.NotEqual(WorkerStatusEnumeration.Stoped, manager.GetStatus("failing"));
            // Polls for at most 100 × 50 ms = 5 s, which is ample for five runs 150 ms apart.
            for (int i = 0; i < 100 && manager.GetStatus("failing") != WorkerStatusEnumeration.Stoped; i++)
                Thread.Sleep(50);

            Assert.Equal(WorkerStatusEnumeration.Stoped, manager.GetStatus("failing"));
            // Waits two more sleep periods (300 ms), so a sixth run, had one been scheduled, would
            // show in the count.
            Thread.Sleep(2 * (int)sleepPeriod.TotalMilliseconds);
            Assert.Equal(5, AlwaysFailingTask.Runs.Count);
            // Allows 20 ms of timer jitter: with a 150 ms period, each gap between runs must be at
            // least 130 ms.
            for (int i = 1; i < 5; i++)
                Assert.True(AlwaysFailingTask.Runs[i] - AlwaysFailingTask.Runs[i - 1] >= sleepPeriod - TimeSpan.FromMilliseconds(20));
            manager.Dispose();
        }
    }
}
