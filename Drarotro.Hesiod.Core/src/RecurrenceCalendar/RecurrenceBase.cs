using System;
using System.Runtime.Serialization;

namespace Drarotro.Hesiod.Core.RecurrenceCalendar
{
    /// <summary>
    /// A recurrence pattern of days from StartDate, each next day given by GetNextDateDay, with a
    /// run window from DailyRecurrenceStartTime to DailyRecurrenceEndTime on each of them.
    /// </summary>
    [KnownType(typeof(DailyRecurrence))]
    [KnownType(typeof(WeeklyRecurrence))]
    public abstract class RecurrenceBase
    {
        #region Constructors

        protected RecurrenceBase()
            : this(new DateTime(DateTime.Today.Year, 1, 1))
        {
        }

        protected RecurrenceBase(DateTime startDate)
        {
            StartDate = startDate;
            EndDate = new DateTime(DateTime.Today.Year, 12, 31);
            RecurrenceInterval = 1;
        }

        protected RecurrenceBase(DateTime startDate, DateTime endDate)
            : this(startDate)
        {
            EndDate = endDate;
            EndDateType = EndDateType.End_by_date;
        }

        protected RecurrenceBase(DateTime startDate, int numberOfOccurrences)
            : this(startDate)
        {
            NumberOfOccurrences = numberOfOccurrences;
            EndDateType = EndDateType.End_after_occurrences;
        }

        #endregion

        #region Properties

        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public int NumberOfOccurrences { get; set; }
        public EndDateType EndDateType { get; set; }

        /// <summary>
        /// Days (daily) or weeks (weekly) between runs.
        /// </summary>
        public int RecurrenceInterval { get; set; }

        public DailyRecurrenceType DailyRecurrenceType { get; set; }

        /// <summary>
        /// Minutes between runs within a day, for DailyRecurrenceType.EveryMinutes.
        /// </summary>
        public int DailyRecurrenceInterval { get; set; }
        public TimeSpan DailyRecurrenceStartTime { get; set; }
        public TimeSpan DailyRecurrenceEndTime { get; set; }

        #endregion

        #region Public methods

        /// <summary>
        /// True when the moment's day is a day of the pattern and its time is inside the run
        /// window.
        /// </summary>
        public bool IsInRun(DateTime moment)
        {
            return OccursOn(moment.Date)
                && moment.TimeOfDay >= DailyRecurrenceStartTime
                && moment.TimeOfDay <= DailyRecurrenceEndTime;
        }

        /// <summary>
        /// True when the day is one of the pattern's days before its end.
        /// </summary>
        public bool OccursOn(DateTime date)
        {
            DateTime day = GetFirstDateDay();
            int occurrences = 1;
            while (day < date.Date)
            {
                DateTime next = GetNextDateDay(day);
                // A pattern that does not move forward has no further days.
                if (next <= day)
                    return false;
                day = next;
                occurrences++;
            }
            if (day != date.Date)
                return false;
            if (EndDateType == EndDateType.End_by_date)
                return day <= EndDate.Date;
            if (EndDateType == EndDateType.End_after_occurrences)
                return occurrences <= NumberOfOccurrences;
            return true;
        }

        #endregion

        #region Protected methods

        /// <summary>
        /// The pattern's first day: StartDate's day.
        /// </summary>
        protected virtual DateTime GetFirstDateDay()
        {
            return StartDate.Date;
        }

        /// <summary>
        /// Gets the next date day after the reference date using the recurrence interval
        /// </summary>
        protected abstract DateTime GetNextDateDay(DateTime referenceDate);

        #endregion
    }
}
