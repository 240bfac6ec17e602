namespace TelriDex.SchedulingAgent
{
	/// <summary>
	/// Summary description for RunOnceTrigger.
	/// </summary>
	public sealed class RunOnceTrigger : TimeTrigger
	{
		internal RunOnceTrigger(string taskName) : base(taskName)
		{
			// Fires once, at BeginDate combined with the start time set by TimeTrigger.
			this.trigger.TriggerType = TriggerType.Once;
		}
	}
}
