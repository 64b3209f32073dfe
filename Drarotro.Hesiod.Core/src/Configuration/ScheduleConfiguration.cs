using System;
using Drarotro.Hesiod.Core.RecurrenceCalendar;

namespace Drarotro.Hesiod.Core.Configuration
{
    /// <summary>
    /// When a job runs: a recurrence calendar of days, each with its run window.
    /// </summary>
    public class ScheduleConfiguration
    {
        public RecurrenceCalendarType CalendarType { get; set; }

        public RecurrenceBase RecurrenceCalendar { get; set; }

        /// <summary>
        /// True when now is inside a run of the recurrence calendar; false without a calendar.
        /// </summary>
        public bool IsScheduleActive()
        {
            return RecurrenceCalendar != null && RecurrenceCalendar.IsInRun(DateTime.Now);
        }
    }
}
