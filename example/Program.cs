using System;
using TelriDex.SchedulingAgent;

namespace TelriDex.SchedulingAgent.Example {
	/// <summary>
	/// Makes a weekly task as the example of <see cref="TaskScheduler"/> shows, prints it, then removes it.
	/// </summary>
	class Program {
		static void Main(string[] args) {
			string name = args.Length > 0 ? args[0] : "MyTask";
			TaskScheduler ts = new TaskScheduler();
			Task t = ts.Add(name);
			t.Application = "/bin/echo";
			t.CommandLine = "Hello from " + name;
			WeeklyTrigger wt = t.Triggers.Add(TriggerType.Weekly) as WeeklyTrigger;
			wt.BeginDate = DateTime.Today;
			wt.StartTime = DateTime.Today.AddHours(15);
			wt.DaysOfWeek = DaysOfWeek.Monday;
			wt.WeeksInterval = 1;

			Console.WriteLine("Task:     " + t);
			Console.WriteLine("Trigger:  " + wt);
			Console.WriteLine("Next run: " + t.NextRunTime);
			Console.WriteLine("Status:   " + t.Status);
			ts.Remove(ref t);
		}
	}
}
