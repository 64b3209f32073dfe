namespace Drarotro.Hesiod.Core.RecurrenceCalendar
{
    public enum RecurrenceCalendarType
    {
        Not_Specified,
        Periodic
    }

    /// <summary>
    /// How a recurrence ends: never, after EndDate, or after NumberOfOccurrences days.
    /// </summary>
    public enum EndDateType
    {
        No_end_date,
        End_by_date,
        End_after_occurrences
    }

    /// <summary>
    /// Runs within a day: once at DailyRecurrenceStartTime, or every DailyRecurrenceInterval
    /// minutes from DailyRecurrenceStartTime to DailyRecurrenceEndTime.
    /// </summary>
    public enum DailyRecurrenceType
    {
        Recur_once,
        EveryMinutes
    }
}
