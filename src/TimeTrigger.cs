/*
 * Adds a start time of day to the shared trigger behaviour, for triggers that fire at a clock
 * time. New instances start at the current hour and minute, and StartTime reads or writes only
 * those two fields of the stored trigger.
 */
namespace TelriDex.SchedulingAgent
{
	using System;

	/// <summary>
	/// Summary description for TimeTrigger.
	/// </summary>
	public abstract class TimeTrigger : Trigger
	{
		#region Constructors
		internal TimeTrigger(string taskName) : base(taskName)
		{
			this.trigger.wStartHour = (short)DateTime.Now.Hour;
			this.trigger.wStartMinute = (short)DateTime.Now.Minute;
		}
		#endregion Constructors
		
		#region Properties
		/// <summary>
		/// Gets or sets the starting time
		/// </summary>
		public DateTime StartTime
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
					// Only hour and minute are stored, so the date part is fixed at that of
					// DateTime.MinValue. A stored 14:30 comes back with year 1 and time 14:30:00.
					return new DateTime(DateTime.MinValue.Year, DateTime.MinValue.Month, 
						DateTime.MinValue.Day, this.trigger.wStartHour, this.trigger.wStartMinute, 0);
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
					// The date and the seconds of the given value are dropped.
					this.trigger.wStartHour		= (short)value.Hour;
					this.trigger.wStartMinute	= (short)value.Minute;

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
