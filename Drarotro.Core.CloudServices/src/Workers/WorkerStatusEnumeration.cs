namespace Drarotro.Core.CloudServices.Workers
{
    /// <summary>
    /// Defines the states of a background worker.
    /// </summary>
    public enum WorkerStatusEnumeration
    {
        Stoped = 0,
        Starting = 1,
        Running = 2,
        Sleeping = 3,
        /// <summary>
        /// The values are not contiguous: Stoping is 8, not 4.
        /// </summary>
        Stoping = 8
    }
}
