namespace TelriDex.SchedulingAgent
{
	/// <summary>
	/// Summary description for OnIdleTrigger.
	/// </summary>
	public sealed class OnIdleTrigger : Trigger
	{
		internal OnIdleTrigger(string taskName) : base(taskName)
		{
			// No time of day applies, so this derives from Trigger rather than TimeTrigger.
			this.trigger.TriggerType = TriggerType.OnIdle;
		}
	}
}
