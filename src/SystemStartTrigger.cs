namespace TelriDex.SchedulingAgent
{
	/// <summary>
	/// Summary description for SystemStartTrigger.
	/// </summary>
	public sealed class SystemStartTrigger : Trigger
	{
		internal SystemStartTrigger(string taskName): base(taskName)
		{
			// A start-up trigger needs no time of day, so only the type is set here.
			this.trigger.TriggerType = TriggerType.AtSystemStart;
		}
	}
}
