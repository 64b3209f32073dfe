using System;
using Drarotro.Hesiod.Core.Exceptions;

namespace Drarotro.Hesiod.Core.RecurrenceCalendar
{
    /// <summary>
    /// Weekly implementation of RecurrenceBase: the chosen weekdays of every RecurrenceInterval-th
    /// week (weeks start on Monday), counted from StartDate's week.
    /// </summary>
    public class WeeklyRecurrence : RecurrenceBase
    {
        public WeeklyRecurrence()
        {
        }

        public bool RecursOnMonday { get; set; }
        public bool RecursOnTuesday { get; set; }
        public bool RecursOnWednesday { get; set; }
        public bool RecursOnThursday { get; set; }
        public bool RecursOnFriday { get; set; }
        public bool RecursOnSaturday { get; set; }
        public bool RecursOnSunday { get; set; }

        protected override DateTime GetFirstDateDay()
        {
            return GetNextDateDay(StartDate.Date.AddDays(-1));
        }

        /// <summary>
        /// The first chosen weekday after the reference date in a week of the pattern.
        /// </summary>
        /// <exception cref="HesiodCoreException">No weekday is chosen or the interval is below 1.</exception>
        protected override DateTime GetNextDateDay(DateTime referenceDate)
        {
            if (RecurrenceInterval < 1 || !(RecursOnMonday || RecursOnTuesday || RecursOnWednesday
                || RecursOnThursday || RecursOnFriday || RecursOnSaturday || RecursOnSunday))
                throw new HesiodCoreException(Properties.Resources.RES_InvalidWeeklyRecurrence);

            DateTime day = referenceDate.Date;
            do
            {
                day = day.AddDays(1);
            }
            while (!RecursOn(day.DayOfWeek) || (WeekStart(day) - WeekStart(StartDate.Date)).Days / 7 % RecurrenceInterval != 0);
            return day;
        }

        private bool RecursOn(DayOfWeek dayOfWeek)
        {
            switch (dayOfWeek)
            {
                case DayOfWeek.Monday: return RecursOnMonday;
                case DayOfWeek.Tuesday: return RecursOnTuesday;
                case DayOfWeek.Wednesday: return RecursOnWednesday;
                case DayOfWeek.Thursday: return RecursOnThursday;
                case DayOfWeek.Friday: return RecursOnFriday;
                case DayOfWeek.Saturday: return RecursOnSaturday;
                default: return RecursOnSunday;
            }
        }

        private static DateTime WeekStart(DateTime date)
        {
            return date.AddDays(-(((int)date.DayOfWeek + 6) % 7));
        }
    }
}
