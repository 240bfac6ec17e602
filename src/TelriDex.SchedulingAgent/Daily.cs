namespace TelriDex.SchedulingAgent {
	struct Daily	{
		public short DaysInterval;
	}
}
