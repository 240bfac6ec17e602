namespace TelriDex.SchedulingAgent
{
	/// <summary>
	/// Summary description for LogonTrigger.
	/// </summary>
	public sealed class LogonTrigger : Trigger
	{
		internal LogonTrigger(string taskName): base(taskName)
		{
			// A logon trigger has no schedule fields, so only the type and the base defaults are
			// set.
			this.trigger.TriggerType = TriggerType.AtLogon;
		}
	}
}
