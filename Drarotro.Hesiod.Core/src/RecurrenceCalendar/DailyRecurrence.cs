using System;
namespace Drarotro.Hesiod.Core.RecurrenceCalendar
{
    /// <summary>
    /// Daily implementation of RecurrenceBase
    /// </summary>
    public class DailyRecurrence : RecurrenceBase
    {
        #region Constructors

        /// <summary>
        /// Paramterless constructor
        /// </summary>
        /// <remarks>The recurrence pattern will begin in the current year and end in the current year.</remarks>
        public DailyRecurrence()
        {
        }

        /// <summary>
        /// Constructor with specified start date.
        /// </summary>
        /// <param name="startDate">Start date of the pattern.</param>
        /// <remarks>The recurrence pattern will begin on the specified year and end in the current year.</remarks>
        public DailyRecurrence(DateTime startDate)
            : base(startDate)
        {
        }

        /// <summary>
        /// Constructor with specified start date and end date.
        /// </summary>
        /// <param name="startDate">Start date of the pattern.</param>
        /// <param name="endDate">End date of the pattern.</param>
        public DailyRecurrence(DateTime startDate, DateTime endDate)
            : base(startDate, endDate)
        {
        }

        /// <summary>
        /// Constructor with specified start date and number of occurrences.
        /// </summary>
        /// <param name="startDate">Start date of the pattern.</param>
        /// <param name="numberOfOccurrences">Number of occurrences of the pattern.</param>
        public DailyRecurrence(DateTime startDate, int numberOfOccurrences)
            : base(startDate, numberOfOccurrences)
        {
        }

        #endregion

        #region Protected methods

        /// <summary>
        /// Gets the next date day after the reference date using the recurrence interval
        /// </summary>
        /// <param name="referenceDate">Reference date</param>
        /// <returns>The next date day using the recurrence interval</returns>
        protected override DateTime GetNextDateDay(DateTime referenceDate)
        {
            // The time of day is dropped, so the result always falls at midnight.
            DateTime newDate = referenceDate.Date;

            // Adds RecurrenceInterval whole days. For example, 3 Jan 14:30 with an interval of 2
            // gives 5 Jan 00:00. An interval of 0 returns the same day, and a negative interval
            // moves backwards.
            newDate = newDate.AddDays(this.RecurrenceInterval);
            
            return newDate.Date;
        }

        #endregion
    }
}
