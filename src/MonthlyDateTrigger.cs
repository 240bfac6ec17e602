/*
 * Describes a trigger that fires on chosen days of the month in chosen months. The constructor
 * picks today's day and month. Each property reads or replaces one mask of the stored native
 * trigger through the same cycle as the other triggers: fetch, read, write back, save and release.
 */
namespace TelriDex.SchedulingAgent
{
	using System;

	/// <summary>
	/// Summary description for MonthlyDateTrigger.
	/// </summary>
	public sealed class MonthlyDateTrigger : TimeTrigger
	{
		internal MonthlyDateTrigger(string taskName) : base(taskName)
		{
			this.trigger.TriggerType = TriggerType.MonthlyDate;
			// Day of month is 1-based and maps to bit day minus one, so on the 15th the mask gets
			// 2^14, which is 16384. The int cast holds bits up to 2^30 for the 31st, which a short
			// could not.
			this.trigger.Type.MonthlyDate.rgfDays	|= (DaysOfMonth)((int)Math.Pow(2.0, DateTime.Today.Day - 1));
			// For March (3) this sets bit 2, value 4; months never go past 2^11, which fits in a
			// short.
			this.trigger.Type.MonthlyDate.rgfMonths	|= (Months)(short)Math.Pow(2.0, DateTime.Today.Month - 1);
		}

		#region Properties
		public DaysOfMonth DaysOfMonth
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
					return this.trigger.Type.MonthlyDate.rgfDays;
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
					// The whole day mask is replaced. To add a day, read DaysOfMonth, OR in the
					// bit and assign the result.
					this.trigger.Type.MonthlyDate.rgfDays = value;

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
					return this.trigger.Type.MonthlyDate.rgfMonths;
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
					this.trigger.Type.MonthlyDate.rgfMonths = value;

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
