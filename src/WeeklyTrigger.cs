using System;

namespace TelriDex.SchedulingAgent {
	/// <summary>
	/// Represents a weekly trigger. This trigger begins the task on specified days of the week. The task starts at a specific time of day and repeats every week by default.
	/// </summary>
	/// <example>Create a weekly trigger that runs the task on Mondays at 3:00 pm.
	/// <code>
	/// WeeklyTrigger wt = t.Triggers.Add(TriggerType.Weekly) as WeeklyTrigger;
	/// wt.BeginDate = DateTime.Today;
	/// wt.StartTime = DateTime.Today.AddHours(15);
	/// wt.DaysOfWeek = DaysOfWeek.Monday;
	/// wt.WeeksInterval = 1;
	/// </code>
	/// </example>
	public sealed class WeeklyTrigger : TimeTrigger {
		/// <summary>
		/// Without this default a new trigger would have no days set. The |= adds today's flag to
		/// the zeroed mask, e.g. on a Friday it adds 2^5 = 32 = Friday.
		/// </summary>
		internal WeeklyTrigger(string taskName) : base(taskName) {
			trigger.TriggerType = TriggerType.Weekly;
			trigger.Type.Weekly.WeeksInterval = 1;
			trigger.Type.Weekly.rgfDaysOfTheWeek |= (DaysOfWeek)((short)Math.Pow(2, (double)DateTime.Today.DayOfWeek));
		}

		/// <summary>
		/// Gets or sets the interval between the weeks in the schedule.
		/// </summary>
		/// <value>The interval between the weeks in the schedule.</value>
		/// <remarks>An interval of 1 produces a weekly schedule, an interval of 2 produces a task that runs every other week, and so on.</remarks>
		public short WeeksInterval {
			// Each access opens the task by name and fetches the trigger at index again. As a side
			// effect, the cached trigger field is refreshed with what is stored.
			get {
				ITask iTask = null;
				ITaskTrigger iTaskTrigger = null;
				try {
					iTask = Task.GetTask(taskName);
					iTaskTrigger = Trigger.GetTrigger(iTask, index);
					iTaskTrigger.GetTrigger(out trigger);
					return trigger.Type.Weekly.WeeksInterval;
				}	catch {
					throw;
				}	finally {
					Trigger.ReleaseTrigger(iTaskTrigger);
					Task.ReleaseTask(iTask);
				}
			}
			set {
				ITask iTask = null;
				ITaskTrigger iTaskTrigger = null;
				try {
					iTask = Task.GetTask(taskName);
					iTaskTrigger = Trigger.GetTrigger(iTask, index);
					// Reading first makes the write a read-modify-write, so the other trigger
					// fields keep their stored values.
					iTaskTrigger.GetTrigger(out trigger);
					trigger.Type.Weekly.WeeksInterval = value;
					iTaskTrigger.SetTrigger(ref trigger);
					// Changes are kept only once the task is saved; SetTrigger alone does not
					// store them.
					Task.Save(iTask);
				}	catch {
					throw;
				}	finally {
					// Both COM references are released on every path, including when a call
					// throws.
					Trigger.ReleaseTrigger(iTaskTrigger);
					Task.ReleaseTask(iTask);
				}
			}
		}

		/// <summary>
		/// Gets or sets the days of the week on which the task runs.
		/// </summary>
		/// <value>The days of the week on which the task runs.</value>
		public DaysOfWeek DaysOfWeek {
			get {
				ITask iTask = null;
				ITaskTrigger iTaskTrigger = null;
				try {
					iTask = Task.GetTask(taskName);
					iTaskTrigger = Trigger.GetTrigger(iTask, index);
					iTaskTrigger.GetTrigger(out trigger);
					return trigger.Type.Weekly.rgfDaysOfTheWeek;
				}	catch {
					throw;
				}	finally {
					Trigger.ReleaseTrigger(iTaskTrigger);
					Task.ReleaseTask(iTask);
				}
			}
			set {
				ITask iTask = null;
				ITaskTrigger iTaskTrigger = null;
				try {
					iTask = Task.GetTask(taskName);
					iTaskTrigger = Trigger.GetTrigger(iTask, index);
					iTaskTrigger.GetTrigger(out trigger);
					trigger.Type.Weekly.rgfDaysOfTheWeek = value;
					iTaskTrigger.SetTrigger(ref trigger);
					Task.Save(iTask);
				}	catch {
					throw;
				}	finally {
					Trigger.ReleaseTrigger(iTaskTrigger);
					Task.ReleaseTask(iTask);
				}
			}
		}
	}
}
