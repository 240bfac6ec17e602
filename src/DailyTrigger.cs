/*
 * Represents a trigger that repeats every given number of days, backed by a native trigger slot in
 * the named task. Its one property reads and writes the stored interval through the same cycle the
 * base class uses: fetch the task, read the trigger, change one field, save, then release.
 */
namespace TelriDex.SchedulingAgent
{
	/// <summary>
	/// Summary description for DailyTrigger.
	/// </summary>
	public sealed class DailyTrigger : TimeTrigger
	{
		#region Constructors
		
		internal DailyTrigger(string taskName) : base(taskName)
		{
			this.trigger.TriggerType = TriggerType.Daily;
			// A new trigger fires every day until DaysInterval is changed; 2 would mean every
			// other day.
			this.trigger.Type.Daily.DaysInterval = 1;
		}
		#endregion Constructors
		
		#region Properties
		public short DaysInterval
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
					return this.trigger.Type.Daily.DaysInterval;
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
					this.trigger.Type.Daily.DaysInterval	= value;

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
