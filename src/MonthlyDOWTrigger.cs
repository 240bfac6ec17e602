/*
 * Describes a trigger that fires on chosen weekdays of a chosen week in chosen months. The
 * constructor seeds its masks from today's date. Each property round-trips one field of the stored
 * native trigger. It fetches the task by name and the trigger by its index, then reads the record.
 * Setters change one field, write the record back and save the task, and both objects are released
 * in the finally block.
 */
namespace TelriDex.SchedulingAgent
{
	using System;
	/// <summary>
	/// Summary description for MonthlyDOWTrigger.
	/// </summary>
	public sealed class MonthlyDOWTrigger : TimeTrigger
	{
		internal MonthlyDOWTrigger(string taskName) : base(taskName)
		{
			this.trigger.TriggerType		= TriggerType.MonthlyDOW;
			// DayOfWeek counts Sunday as 0, and the bit is 2 raised to that number, so on a
			// Wednesday (3) the mask gets 8. The base constructor leaves this field at zero, so
			// only today's bit is set.
			this.trigger.Type.MonthlyDOW.rgfDaysOfTheWeek |= (DaysOfWeek)(short)Math.Pow(2.0, (double)DateTime.Today.DayOfWeek);
			// Months are 1-based, hence the minus one: for March (3) the mask gets bit 2, value 4.
			this.trigger.Type.MonthlyDOW.rgfMonths |= (Months)(short)Math.Pow(2.0, DateTime.Today.Month - 1);
			// Together these defaults mean the first week, today's weekday and the current month
			// only.
			this.trigger.Type.MonthlyDOW.wWhichWeek = WeeksOfMonth.First;
		}

		#region Properties
		public DaysOfWeek DaysOfWeek
		{
			get
			{
				ITask			task	= null;
				ITaskTrigger	t		= null;

				try
				{
					task	= TelriDex.SchedulingAgent.Task.GetTask(this.taskName);
					t		= Trigger.GetTrigger(task, this.index);

					t.GetTrigger(out this.trigger);
					return this.trigger.Type.MonthlyDOW.rgfDaysOfTheWeek;
				}
				catch
				{
					throw;
				}
				finally
				{
					ReleaseTrigger(t);
					TelriDex.SchedulingAgent.Task.ReleaseTask(task);
				}
			}

			set
			{
				ITask			task	= null;
				ITaskTrigger	t		= null;

				try
				{
					task	= TelriDex.SchedulingAgent.Task.GetTask(this.taskName);
					t		= GetTrigger(task, this.index);

					t.GetTrigger(out this.trigger);
					// The whole weekday mask is replaced, not merged, so pass every wanted day
					// combined in one value.
					this.trigger.Type.MonthlyDOW.rgfDaysOfTheWeek	= value;

					t.SetTrigger(ref this.trigger);
					TelriDex.SchedulingAgent.Task.Save(task);
				}
				catch
				{
					throw;
				}
				finally
				{
					ReleaseTrigger(t);
					TelriDex.SchedulingAgent.Task.ReleaseTask(task);
				}
			}
		}

		public Months Months
		{
			get
			{
				ITask			task	= null;
				ITaskTrigger	t		= null;

				try
				{
					task	= TelriDex.SchedulingAgent.Task.GetTask(this.taskName);
					t		= Trigger.GetTrigger(task, this.index);

					t.GetTrigger(out this.trigger);
					return this.trigger.Type.MonthlyDOW.rgfMonths;
				}
				catch
				{
					throw;
				}
				finally
				{
					ReleaseTrigger(t);
					TelriDex.SchedulingAgent.Task.ReleaseTask(task);
				}
			}

			set
			{
				ITask			task	= null;
				ITaskTrigger	t		= null;

				try
				{
					task	= TelriDex.SchedulingAgent.Task.GetTask(this.taskName);
					t		= GetTrigger(task, this.index);

					t.GetTrigger(out this.trigger);
					// As with the weekdays, the month mask is replaced as a whole.
					this.trigger.Type.MonthlyDOW.rgfMonths = value;

					t.SetTrigger(ref this.trigger);
					TelriDex.SchedulingAgent.Task.Save(task);
				}
				catch
				{
					throw;
				}
				finally
				{
					ReleaseTrigger(t);
					TelriDex.SchedulingAgent.Task.ReleaseTask(task);
				}
			}
		}

		public WeeksOfMonth WeeksOfMonth
		{
			get
			{
				ITask			task	= null;
				ITaskTrigger	t		= null;

				try
				{
					task	= TelriDex.SchedulingAgent.Task.GetTask(this.taskName);
					t		= Trigger.GetTrigger(task, this.index);

					t.GetTrigger(out this.trigger);
					return this.trigger.Type.MonthlyDOW.wWhichWeek;
				}
				catch
				{
					throw;
				}
				finally
				{
					ReleaseTrigger(t);
					TelriDex.SchedulingAgent.Task.ReleaseTask(task);
				}
			}

			set
			{
				ITask			task	= null;
				ITaskTrigger	t		= null;

				try
				{
					task	= TelriDex.SchedulingAgent.Task.GetTask(this.taskName);
					t		= GetTrigger(task, this.index);

					t.GetTrigger(out this.trigger);
					this.trigger.Type.MonthlyDOW.wWhichWeek	= value;

					t.SetTrigger(ref this.trigger);
					TelriDex.SchedulingAgent.Task.Save(task);
				}
				catch
				{
					throw;
				}
				finally
				{
					ReleaseTrigger(t);
					TelriDex.SchedulingAgent.Task.ReleaseTask(task);
				}
			}
		}
		#endregion Properties
	}
}
