/*
 * Tests a task's trigger list. Add must return the class that matches each TriggerType. The list
 * must keep insertion order through Count, indexing, enumeration and removal. Every schedule field
 * must survive a reopen, and ToString must give the expected text. Reopened reads the list through
 * a fresh scheduler, so results come from what was saved.
 */
using System;
using System.Collections.Generic;
using TelriDex.SchedulingAgent;
using Xunit;

namespace TelriDex.SchedulingAgent.Tests {
	/// <summary>
	/// A task's triggers: the list, their schedules and their descriptions.
	/// </summary>
	public class TriggerTests {
		/// <summary>
		/// Maps each of the eight trigger types to the class Add should return. The list tests also
		/// compare against this key order, Once first and AtLogon last, so triggers are expected to
		/// come back in the order they were added.
		/// </summary>
		static readonly Dictionary<TriggerType, Type> classes = new Dictionary<TriggerType, Type> {
			{ TriggerType.Once, typeof(RunOnceTrigger) },
			{ TriggerType.Daily, typeof(DailyTrigger) },
			{ TriggerType.Weekly, typeof(WeeklyTrigger) },
			{ TriggerType.MonthlyDate, typeof(MonthlyDateTrigger) },
			{ TriggerType.MonthlyDOW, typeof(MonthlyDOWTrigger) },
			{ TriggerType.OnIdle, typeof(OnIdleTrigger) },
			{ TriggerType.AtSystemStart, typeof(SystemStartTrigger) },
			{ TriggerType.AtLogon, typeof(LogonTrigger) },
		};

		static TriggerList Reopened(Task t) {
			return new TaskScheduler()[t.Name].Triggers;
		}

		[Fact]
		public void AddGivesTheTypedTrigger() {
			Task t = TaskSchedulerTests.NewTask("Types");
			foreach(KeyValuePair<TriggerType, Type> c in classes) {
				Trigger trigger = t.Triggers.Add(c.Key);
				// IsType checks the exact class, so a subclass of the expected type fails.
				Assert.IsType(c.Value, trigger);
				Assert.Equal(c.Key, trigger.TriggerType);
			}
		}

		[Fact]
		public void ListCountsIndexesEnumeratesAndRemoves() {
			Task t = TaskSchedulerTests.NewTask("List");
			foreach(TriggerType type in classes.Keys)
				t.Triggers.Add(type);
			TriggerList triggers = Reopened(t);
			// There are eight triggers, one per type. Index 2 is Weekly because it is third in the
			// map.
			Assert.Equal(8, triggers.Count);
			Assert.IsType<WeeklyTrigger>(triggers[2]);
			List<TriggerType> listed = new List<TriggerType>();
			foreach(Trigger trigger in triggers)
				listed.Add(trigger.TriggerType);
			// Enumeration must yield the types in the same order they were added, one for one.
			Assert.Equal(classes.Keys, listed);

			Trigger first = triggers[0];
			// Remove by ref clears the variable. With Once gone, Daily moves up to index 0.
			triggers.Remove(ref first);
			Assert.Null(first);
			Assert.Equal(7, triggers.Count);
			Assert.IsType<DailyTrigger>(triggers[0]);
			// From Daily, Weekly, MonthlyDate and so on, removing index 1 drops Weekly, so
			// MonthlyDate moves up to index 1.
			triggers.Remove(1);
			Assert.Equal(6, triggers.Count);
			Assert.IsType<MonthlyDateTrigger>(triggers[1]);
			triggers.Clear();
			// Clear is checked through a reopen, so it must be saved and not only applied to this
			// list object.
			Assert.Equal(0, Reopened(t).Count);
		}

		[Fact]
		public void SchedulesAreKept() {
			Task t = TaskSchedulerTests.NewTask("Schedules");
			DailyTrigger daily = (DailyTrigger)t.Triggers.Add(TriggerType.Daily);
			daily.BeginDate = new DateTime(2027, 3, 1);
			daily.EndDate = new DateTime(2027, 4, 1);
			// Only the time of day (07:45) is checked after the reopen; the date part of StartTime
			// is not asserted.
			daily.StartTime = DateTime.Today.AddHours(7).AddMinutes(45);
			// Together with the next line, this sets a 120-minute window that repeats every 15
			// minutes.
			daily.MinutesDuration = 120;
			daily.MinutesInterval = 15;
			daily.KillAtDurationEnd = true;
			daily.Disabled = true;
			daily.DaysInterval = 3;
			WeeklyTrigger weekly = (WeeklyTrigger)t.Triggers.Add(TriggerType.Weekly);
			weekly.WeeksInterval = 2;
			weekly.DaysOfWeek = DaysOfWeek.Tuesday | DaysOfWeek.Friday;
			weekly.EndDate = new DateTime(2027, 4, 1);
			// Setting DateTime.MinValue after a real end date checks that MinValue removes the end
			// date and reads back as MinValue.
			weekly.EndDate = DateTime.MinValue;
			MonthlyDateTrigger monthlyDate = (MonthlyDateTrigger)t.Triggers.Add(TriggerType.MonthlyDate);
			// Flag values combine: the first and last day of the month, in the first and last
			// month of the year.
			monthlyDate.DaysOfMonth = DaysOfMonth.Day1 | DaysOfMonth.Day31;
			monthlyDate.Months = Months.January | Months.December;
			MonthlyDOWTrigger monthlyDOW = (MonthlyDOWTrigger)t.Triggers.Add(TriggerType.MonthlyDOW);
			monthlyDOW.DaysOfWeek = DaysOfWeek.Sunday;
			monthlyDOW.Months = Months.June;
			// Last week of the month, on Sundays, in June only.
			monthlyDOW.WeeksOfMonth = WeeksOfMonth.Last;

			TriggerList triggers = Reopened(t);
			daily = (DailyTrigger)triggers[0];
			Assert.Equal(new DateTime(2027, 3, 1), daily.BeginDate);
			Assert.Equal(new DateTime(2027, 4, 1), daily.EndDate);
			Assert.Equal(new TimeSpan(7, 45, 0), daily.StartTime.TimeOfDay);
			Assert.Equal(120, daily.MinutesDuration);
			Assert.Equal(15, daily.MinutesInterval);
			Assert.True(daily.KillAtDurationEnd);
			Assert.True(daily.Disabled);
			Assert.Equal(3, daily.DaysInterval);
			weekly = (WeeklyTrigger)triggers[1];
			Assert.Equal(2, weekly.WeeksInterval);
			Assert.Equal(DaysOfWeek.Tuesday | DaysOfWeek.Friday, weekly.DaysOfWeek);
			Assert.Equal(DateTime.MinValue, weekly.EndDate);
			// KillAtDurationEnd and Disabled are never set on the weekly trigger. These checks
			// confirm they default to false and that the daily trigger's true values did not carry
			// over.
			Assert.False(weekly.KillAtDurationEnd);
			Assert.False(weekly.Disabled);
			monthlyDate = (MonthlyDateTrigger)triggers[2];
			Assert.Equal(DaysOfMonth.Day1 | DaysOfMonth.Day31, monthlyDate.DaysOfMonth);
			Assert.Equal(Months.January | Months.December, monthlyDate.Months);
			monthlyDOW = (MonthlyDOWTrigger)triggers[3];
			Assert.Equal(DaysOfWeek.Sunday, monthlyDOW.DaysOfWeek);
			Assert.Equal(Months.June, monthlyDOW.Months);
			Assert.Equal(WeeksOfMonth.Last, monthlyDOW.WeeksOfMonth);
		}

		[Fact]
		public void ToStringDescribesTheTrigger() {
			Task t = TaskSchedulerTests.NewTask("Describe");
			WeeklyTrigger weekly = (WeeklyTrigger)t.Triggers.Add(TriggerType.Weekly);
			weekly.BeginDate = new DateTime(2026, 12, 14);
			weekly.StartTime = DateTime.Today.AddHours(15);
			weekly.DaysOfWeek = DaysOfWeek.Monday | DaysOfWeek.Wednesday;
			weekly.WeeksInterval = 2;
			// The expected text is the 24-hour start time, the chosen days joined by commas, the
			// week interval, then the begin date in month/day/year form.
			Assert.Equal("At 15:00 every Monday, Wednesday of every 2 weeks, starting 12/14/2026", weekly.ToString());
			// An idle trigger has no time or date, so its description is a fixed phrase.
			Assert.Equal("When idle", t.Triggers.Add(TriggerType.OnIdle).ToString());
		}
	}
}
