/*
 * Checks when recurrence calendars place a moment inside a run: a schedule with no calendar, daily
 * recurrences with an interval, an end date and a daily time window, and weekly recurrences on
 * chosen weekdays every few weeks. Each case is a date traced against the rule it meets or breaks.
 */
using System;
using Drarotro.Hesiod.Core.Configuration;
using Drarotro.Hesiod.Core.Exceptions;
using Drarotro.Hesiod.Core.RecurrenceCalendar;
using Xunit;

namespace Drarotro.Tests.Hesiod
{
    public class RecurrenceTests
    {
        [Fact]
        public void IsScheduleActive_InsideAndOutsideTheWindow()
        {
            ScheduleConfiguration schedule = new ScheduleConfiguration();
            // A schedule with no recurrence calendar is never active.
            Assert.False(schedule.IsScheduleActive());

            // The window covers the whole day, from 0 to one tick before 24 h, so the result does
            // not depend on what time the test runs.
            schedule.RecurrenceCalendar = new DailyRecurrence(DateTime.Today.AddDays(-10))
            {
                DailyRecurrenceStartTime = TimeSpan.Zero,
                DailyRecurrenceEndTime = TimeSpan.FromDays(1) - TimeSpan.FromTicks(1)
            };
            Assert.True(schedule.IsScheduleActive());

            // Moving the start date to tomorrow puts today before the first run.
            schedule.RecurrenceCalendar.StartDate = DateTime.Today.AddDays(1);
            Assert.False(schedule.IsScheduleActive());
        }

        [Fact]
        public void DailyRecurrence_RunsEveryIntervalDays_InsideItsWindow_UntilItsEnd()
        {
            DailyRecurrence daily = new DailyRecurrence(new DateTime(2024, 3, 1), new DateTime(2024, 3, 7))
            {
                RecurrenceInterval = 2,
                DailyRecurrenceStartTime = TimeSpan.FromHours(1),
                DailyRecurrenceEndTime = TimeSpan.FromHours(23)
            };
            // From 1 Mar every 2 days gives 1, 3, 5 and 7 Mar. On 3 Mar, 12:00 lies inside
            // 01:00–23:00.
            Assert.True(daily.IsInRun(new DateTime(2024, 3, 3, 12, 0, 0)));
            // The right day, but 00:30 is before the 01:00 window start.
            Assert.False(daily.IsInRun(new DateTime(2024, 3, 3, 0, 30, 0)));
            // 4 Mar falls between run days.
            Assert.False(daily.IsInRun(new DateTime(2024, 3, 4, 12, 0, 0)));
            // The end date, 7 Mar, is itself still a run day.
            Assert.True(daily.IsInRun(new DateTime(2024, 3, 7, 12, 0, 0)));
            // 9 Mar would be a run day but lies after the end date.
            Assert.False(daily.IsInRun(new DateTime(2024, 3, 9, 12, 0, 0)));
            // 28 Feb lies before the start date.
            Assert.False(daily.IsInRun(new DateTime(2024, 2, 28, 12, 0, 0)));

            DailyRecurrence threeDays = new DailyRecurrence(new DateTime(2024, 3, 1), 3);
            Assert.True(threeDays.OccursOn(new DateTime(2024, 3, 3)));
            Assert.False(threeDays.OccursOn(new DateTime(2024, 3, 4)));
        }

        [Fact]
        public void WeeklyRecurrence_RunsOnItsWeekdaysOfEveryIntervalWeeks()
        {
            // 1 Jan 2024 is a Monday.
            WeeklyRecurrence weekly = new WeeklyRecurrence { StartDate = new DateTime(2024, 1, 3), RecurrenceInterval = 2, RecursOnMonday = true, RecursOnWednesday = true };
            // Monday 1 Jan is in the start week but before the start date.
            Assert.False(weekly.OccursOn(new DateTime(2024, 1, 1)));
            Assert.True(weekly.OccursOn(new DateTime(2024, 1, 3)));
            // Monday 8 Jan falls in the skipped week.
            Assert.False(weekly.OccursOn(new DateTime(2024, 1, 8)));
            // Monday 15 Jan is two weeks after the start week, so it runs.
            Assert.True(weekly.OccursOn(new DateTime(2024, 1, 15)));
            // Tuesday is not a chosen weekday.
            Assert.False(weekly.OccursOn(new DateTime(2024, 1, 16)));

            weekly.RecursOnMonday = weekly.RecursOnWednesday = false;
            // With no weekday chosen, OccursOn throws rather than returning false.
            Assert.Throws<HesiodCoreException>(() => weekly.OccursOn(new DateTime(2024, 1, 15)));
        }
    }
}
