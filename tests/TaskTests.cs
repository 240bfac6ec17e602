/*
 * Tests one task's saved settings, flags, account, next run time, and running and stopping.
 * Reopened reads the task back through a fresh scheduler, so each assertion sees what was stored.
 * The run and stop tests start real processes (sh, sleep), so those programs must be on the path.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using TelriDex.SchedulingAgent;
using Xunit;

namespace TelriDex.SchedulingAgent.Tests {
	/// <summary>
	/// What a task runs and how, its account, its next run time, and running and stopping it.
	/// </summary>
	public class TaskTests {
		static Task Reopened(Task t) {
			return new TaskScheduler()[t.Name];
		}

		/// <summary>
		/// Polls every 50 ms, up to 200 times (about ten seconds), and returns early once the
		/// status leaves Running. It never fails on timeout; the caller's next assert does.
		/// </summary>
		static void WaitWhileRunning(Task t) {
			for(int i = 0; i < 200 && t.Status == TaskStatus.Running; i++)
				System.Threading.Thread.Sleep(50);
		}

		[Fact]
		public void SettingsAreKept() {
			Task t = TaskSchedulerTests.NewTask("Settings");
			t.Application = "/bin/echo";
			t.CommandLine = "hello";
			t.WorkingDirectory = "/tmp";
			t.Comment = "says hello";
			t.Creator = "tests";
			t.Priority = ProcessPriorityClass.BelowNormal;
			t.MaxRunTime = TimeSpan.FromMinutes(90);
			t.ErrorRetryCount = 2;
			t.ErrorRetryInterval = 5;

			Task o = Reopened(t);
			Assert.Equal("/bin/echo", o.Application);
			Assert.Equal("hello", o.CommandLine);
			Assert.Equal("/tmp", o.WorkingDirectory);
			Assert.Equal("says hello", o.Comment);
			Assert.Equal("tests", o.Creator);
			Assert.Equal(ProcessPriorityClass.BelowNormal, o.Priority);
			Assert.Equal(TimeSpan.FromMinutes(90), o.MaxRunTime);
			Assert.Equal(2, o.ErrorRetryCount);
			Assert.Equal(5, o.ErrorRetryInterval);
			// ToString gives the name, " - ", then the application and command line joined by a
			// space inside quotes.
			Assert.Equal(t.Name + " - \"/bin/echo hello\"", o.ToString());
		}

		[Fact]
		public void EachFlagIsSetAndClearedAlone() {
			// These are the thirteen boolean Task properties. They are set and read by reflection
			// so that one loop covers them all.
			string[] flags = { "DeleteWhenDone", "Disabled", "DontStartIfOnBatteries", "Hidden", "Interactive",
				"KillIfGoingOnBatteries", "KillOnIdleEnd", "RestartOnIdleResume", "RunIfConnectedToInternet",
				"RunOnlyIfDocked", "RunOnlyIfLoggedOn", "StartOnlyIfIdle", "SystemRequired" };
			Task t = TaskSchedulerTests.NewTask("Flags");
			foreach(string flag in flags) {
				typeof(Task).GetProperty(flag).SetValue(t, true);
				Task o = Reopened(t);
				foreach(string other in flags)
					Assert.True(other == flag == (bool)typeof(Task).GetProperty(other).GetValue(o), flag + " set, " + other);
				typeof(Task).GetProperty(flag).SetValue(t, false);
				// A cleared flag must also stick. This leaves every flag false before the next one
				// is set.
				Assert.False((bool)typeof(Task).GetProperty(flag).GetValue(Reopened(t)), flag + " cleared");
			}

			t.IdleWaitMinutes = 5;
			t.IdleDeadlineMinutes = 20;
			Assert.Equal(5, Reopened(t).IdleWaitMinutes);
			Assert.Equal(20, Reopened(t).IdleDeadlineMinutes);
		}

		[Fact]
		public void AccountNameIsKeptOnceSet() {
			Task t = TaskSchedulerTests.NewTask("Account");
			// Until SetAccountInfo is called, reading AccountName throws COMException.
			Assert.Throws<COMException>(() => t.AccountName);
			t.SetAccountInfo("alice", "secret");
			Assert.Equal("alice", Reopened(t).AccountName);
		}

		[Fact]
		public void NextRunTimeFollowsTheTriggers() {
			Task t = TaskSchedulerTests.NewTask("NextRun");
			// A task with no triggers has no next run, so NextRunTime throws
			// NoValidTriggersException.
			Assert.Throws<NoValidTriggersException>(() => t.NextRunTime);

			DailyTrigger ended = (DailyTrigger)t.Triggers.Add(TriggerType.Daily);
			ended.BeginDate = DateTime.Today.AddDays(-3);
			ended.EndDate = DateTime.Today.AddDays(-1);
			// A daily trigger that ended yesterday never fires again, so it still counts as no
			// valid trigger.
			Assert.Throws<NoValidTriggersException>(() => t.NextRunTime);

			DailyTrigger daily = (DailyTrigger)t.Triggers.Add(TriggerType.Daily);
			daily.BeginDate = DateTime.Today.AddDays(1);
			daily.StartTime = DateTime.Today.AddHours(9.5);
			// Only the newer trigger counts. Tomorrow's midnight plus 9.5 hours gives 09:30
			// tomorrow.
			Assert.Equal(DateTime.Today.AddDays(1).AddHours(9.5), t.NextRunTime);

			t.Disabled = true;
			// Disabling the task takes priority over a valid trigger and throws
			// TaskDisabledException instead.
			Assert.Throws<TaskDisabledException>(() => t.NextRunTime);
		}

		[Fact]
		public void RunRecordsTheExitCodeAndStatus() {
			Task t = TaskSchedulerTests.NewTask("Run");
			t.Application = "sh";
			// The shell sleeps one second so that Running can be observed, then exits with 3 for
			// LastExitCode to report.
			t.CommandLine = "-c 'sleep 1; exit 3'";
			t.Triggers.Add(TriggerType.Daily);
			// Before any run, LastExitCode throws instead of returning a value.
			Assert.Throws<TaskHasNotRunException>(() => t.LastExitCode);
			Assert.Equal(TaskStatus.HasNotRun, t.Status);

			t.Run();
			Assert.Equal(TaskStatus.Running, t.Status);
			WaitWhileRunning(t);
			// After a finished run the status is Ready, not HasNotRun.
			Assert.Equal(TaskStatus.Ready, t.Status);
			Assert.Equal(3, t.LastExitCode);
		}

		[Fact]
		public void TerminateStopsARunningTaskOnly() {
			Task t = TaskSchedulerTests.NewTask("Stop");
			t.Application = "sleep";
			t.CommandLine = "30";
			t.Run();
			Assert.Equal(TaskStatus.Running, t.Status);
			t.Terminate();
			Assert.NotEqual(TaskStatus.Running, t.Status);
			// Stopping a task that is no longer running throws TaskNotRunningException.
			Assert.Throws<TaskNotRunningException>(() => t.Terminate());
		}

		[Fact]
		public void EditTaskReturns() {
			// This only checks that EditTask returns without throwing; no state is asserted.
			TaskSchedulerTests.NewTask("Edit").EditTask();
		}
	}
}
