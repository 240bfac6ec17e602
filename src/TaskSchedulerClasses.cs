using System.Runtime.InteropServices;

namespace TelriDex.SchedulingAgent
{
	/// <summary>
	/// COM identifiers of the Task Scheduler
	/// </summary>
	internal sealed class Constants
	{
		/// <summary>
		/// These must match the native COM registrations character for character, or creation
		/// fails.
		/// </summary>
		public const string IID_TASK	= "148BD524-A2AB-11CE-B11F-00AA00530503";
		public const string CLSID_CTASK	= "148BD520-A2AB-11CE-B11F-00AA00530503";

		private Constants()
		{
		}
	}

	/// <summary>
	/// The Task Scheduler COM class
	/// </summary>
	[ComImport, Guid("148BD52A-A2AB-11CE-B11F-00AA00530503")]
	internal class CTaskScheduler
	{
	}
}
