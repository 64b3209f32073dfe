/*
 * Settings for one worker: the task type that Start instantiates, and the pause between runs.
 */
using System;

namespace Drarotro.Core.CloudServices.Workers
{
    public class WorkerTaskProperties
    {
        public Type WorkerTaskImplentation
        {
            get;
            set;
        }

        public TimeSpan SleepPeriod
        {
            get;
            set;
        }
    }
}
