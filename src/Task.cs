using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;

namespace TelriDex.SchedulingAgent {
	/// <summary>
	/// Represents a task.
	/// </summary>
	public sealed class Task {
		/// <summary>
		/// Either a full file path taken from GetCurFile or the bare name from enumeration. GetTask
		/// activates with whichever was stored.
		/// </summary>
		string name;
		TriggerList triggers;

		internal Task(string name) {
			this.name = name;
			// The trigger list gets the same name, so it reopens the work item by name rather than
			// sharing a COM object.
			triggers = new TriggerList(this.name);
		}

		/// <summary>
		/// Keeps only the file path of the work item. The caller still owns iTask and must release
		/// it.
		/// </summary>
		internal Task(ITask iTask) {
			((UCOMIPersistFile)iTask).GetCurFile(out name);
			triggers = new TriggerList(name);
		}
		
		/// <summary>
		/// Gets the user account that the task runs with.
		/// </summary>
		/// <value>The user account that the task runs with.</value>
		public string AccountName {
			get {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					return iTask.GetAccountInformation();
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
		}

		/// <summary>
		/// Gets or sets the application that the task executes.
		/// </summary>
		/// <value>The application that the task executes.</value>
		public string Application {
			get {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					return iTask.GetApplicationName();
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
			set {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					iTask.SetApplicationName(value);
					// Save follows every change, so the new value is on disk before the COM object
					// is released.
					Save(iTask);
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
		}

		/// <summary>
		/// Gets or sets the command line that the task executes.
		/// </summary>
		/// <value>The command line that the task executes.</value>
		public string CommandLine {
			get {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					return iTask.GetParameters();
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
			set {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					iTask.SetParameters(value);
					Save(iTask);
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
		}

		/// <summary>
		/// Gets or sets a comment for the task.
		/// </summary>
		/// <value>A comment for the task.</value>
		public string Comment {
			get {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					return iTask.GetComment();
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
			set {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					iTask.SetComment(value);
					Save(iTask);
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
		}

		/// <summary>
		/// Gets or sets the creator of a task.
		/// </summary>
		/// <value>The creator of a task.</value>
		public string Creator {
			get {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					return iTask.GetCreator();
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
			set {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					iTask.SetCreator(value);
					Save(iTask);
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
		}

		/// <summary>
		/// Gets or sets a flag indicating whether or not the task should be deleted when it is done running.
		/// </summary>
		/// <value>A flag indicating whether or not the task should be deleted when it is done running.</value>
		public bool DeleteWhenDone {
			get {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					TaskFlags flags = iTask.GetFlags();
					if((flags & TaskFlags.DeleteWhenDone) == TaskFlags.DeleteWhenDone)
						return(true);
					else
						return(false);
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
			set {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					// The whole flag set is read, changed and written back, so bits other than
					// this one keep their values. Every flag property here follows the same
					// pattern.
					TaskFlags flags = iTask.GetFlags();
					if(value == true)
						flags = flags | TaskFlags.DeleteWhenDone;
					else
						flags = flags & ~TaskFlags.DeleteWhenDone;
					iTask.SetFlags(flags);
					Save(iTask);
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
		}

		/// <summary>
		/// Gets or sets a flag indicating whether or not the task is disabled.
		/// </summary>
		/// <value>A flag indicating whether or not the task is disabled.</value>
		/// <remarks>A disabled task will not run.</remarks>
		public bool Disabled {
			get {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					TaskFlags flags = iTask.GetFlags();
					if((flags & TaskFlags.Disabled) == TaskFlags.Disabled)
						return(true);
					else
						return(false);
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
			set {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					TaskFlags flags = iTask.GetFlags();
					if(value == true)
						flags = flags | TaskFlags.Disabled;
					else
						flags = flags & ~TaskFlags.Disabled;
					iTask.SetFlags(flags);
					Save(iTask);
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
		}

		/// <summary>
		/// Gets or sets a flag indicating whether the task starts if the computer is running on batteries.
		/// </summary>
		/// <value>A flag indicating whether the task starts if the computer is running on batteries.</value>
		public bool DontStartIfOnBatteries {
			get {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					TaskFlags flags = iTask.GetFlags();
					if((flags & TaskFlags.DontStartIfOnBatteries) == TaskFlags.DontStartIfOnBatteries)
						return(true);
					else
						return(false);
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
			set {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					TaskFlags flags = iTask.GetFlags();
					if(value == true)
						flags = flags | TaskFlags.DontStartIfOnBatteries;
					else
						flags = flags & ~TaskFlags.DontStartIfOnBatteries;
					iTask.SetFlags(flags);
					Save(iTask);
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
		}

		/// <summary>
		/// Gets or sets the number of times the Task Scheduler attempts to restart a task.
		/// </summary>
		/// <value>The number of times the Task Scheduler attempts to restart a task.</value>
		public short ErrorRetryCount {
			get {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					return iTask.GetErrorRetryCount();
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
			set {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					iTask.SetErrorRetryCount(value);
					Save(iTask);
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
		}

		/// <summary>
		/// Gets or sets the interval between task restart attempts.
		/// </summary>
		/// <value>The interval between task restart attempts.</value>
		public short ErrorRetryInterval {
			get {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					return iTask.GetErrorRetryInterval();
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
			set {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					iTask.SetErrorRetryInterval(value);
					Save(iTask);
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
		}

		/// <summary>
		/// Gets or sets a flag indicating whether or not the task is hidden on Windows NT.
		/// </summary>
		/// <value>A flag indicating whether or not the task is hidden on Windows NT.</value>
		/// <remarks>On Windows 9x all tasks are hidden.</remarks>
		public bool Hidden {
			get {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					TaskFlags flags = iTask.GetFlags();
					if((flags & TaskFlags.Hidden) == TaskFlags.Hidden)
						return(true);
					else
						return(false);
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
			set {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					
					TaskFlags flags = iTask.GetFlags();
					// Clearing the flag also removes the Hidden attribute from the task file on
					// disk, before Save. Setting it true changes only the flag and leaves the file
					// attribute as it is.
					if(value == true) {
						flags = flags | TaskFlags.Hidden;
					}	else {
						flags = flags & ~TaskFlags.Hidden;

						/* turn off the hidden attribute */
						string fileName;
						((UCOMIPersistFile)iTask).GetCurFile(out fileName);
						FileInfo f = new FileInfo(fileName);
						f.Attributes &= ~FileAttributes.Hidden;
					}
					iTask.SetFlags(flags);
					Save(iTask);
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
		}

		/// <summary>
		/// Gets or sets the length of time the task scheduling agent waits for an idle condition to occur.
		/// </summary>
		/// <value>The length of time, in minutes, to wait.</value>
		public short IdleDeadlineMinutes {
			get {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					short idleMinutes;
					short deadlineMinutes;
					// GetIdleWait returns both values; only the deadline is used here.
					iTask.GetIdleWait(out idleMinutes, out deadlineMinutes);
					return(deadlineMinutes);
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
			set {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					short idleMinutes;
					short deadlineMinutes;
					// SetIdleWait takes both values at once, so the current idle time is read
					// first and passed back unchanged. Only the deadline changes.
					iTask.GetIdleWait(out idleMinutes, out deadlineMinutes);
					iTask.SetIdleWait(idleMinutes, value);
					Save(iTask);
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
		}

		/// <summary>
		/// Gets or sets the length of time the computer must be idle before the task is started.
		/// </summary>
		/// <value>The length of time, in minutes, of idleness.</value>
		public short IdleWaitMinutes {
			get {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					short idleMinutes;
					short deadlineMinutes;
					iTask.GetIdleWait(out idleMinutes, out deadlineMinutes);
					return(idleMinutes);
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
			set {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					short idleMinutes;
					short deadlineMinutes;
					// SetIdleWait takes both values at once, so the current deadline is read first
					// and passed back unchanged. Only the idle time changes.
					iTask.GetIdleWait(out idleMinutes, out deadlineMinutes);
					iTask.SetIdleWait(value, deadlineMinutes);
					Save(iTask);
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
		}

		/// <summary>
		/// Gets or sets a flag indicating whether the task runs interactively.
		/// </summary>
		/// <value>A flag indicating whether the task runs interactively.</value>
		/// <remarks>Set this flag to <b>true</b> if your application reads or writes to the desktop or if it displays a user interface (UI).</remarks>
		public bool Interactive {
			get {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					TaskFlags flags = iTask.GetFlags();
					if((flags & TaskFlags.Interactive) == TaskFlags.Interactive)
						return(true);
					else
						return(false);
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
			set {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					TaskFlags flags = iTask.GetFlags();
					if(value == true)
						flags = flags | TaskFlags.Interactive;
					else
						flags = flags & ~TaskFlags.Interactive;
					iTask.SetFlags(flags);
					Save(iTask);
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
		}

		/// <summary>
		/// Gets or sets a flag indicating whether a batch or desktop app will be terminated when the machine is no longer running on AC power.
		/// </summary>
		/// <value>A flag indicating whether a batch or desktop app will be terminated when the machine is no longer running on AC power.</value>
		public bool KillIfGoingOnBatteries {
			get {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					TaskFlags flags = iTask.GetFlags();
					if((flags & TaskFlags.KillIfGoingOnBatteries) == TaskFlags.KillIfGoingOnBatteries)
						return(true);
					else
						return(false);
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
			set {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					TaskFlags flags = iTask.GetFlags();
					if(value == true)
						flags = flags | TaskFlags.KillIfGoingOnBatteries;
					else
						flags = flags & ~TaskFlags.KillIfGoingOnBatteries;
					iTask.SetFlags(flags);
					Save(iTask);
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
		}

		/// <summary>
		/// Gets or sets a flag indicating whether the task is killed when the idle condition ends.
		/// </summary>
		/// <value>A flag indicating whether the task is killed when the idle condition ends.</value>
		public bool KillOnIdleEnd {
			get {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					TaskFlags flags = iTask.GetFlags();
					if((flags & TaskFlags.KillOnIdleEnd) == TaskFlags.KillOnIdleEnd)
						return(true);
					else
						return(false);
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
			set {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					TaskFlags flags = iTask.GetFlags();
					if(value == true)
						flags = flags | TaskFlags.KillOnIdleEnd;
					else
						flags = flags & ~TaskFlags.KillOnIdleEnd;
					iTask.SetFlags(flags);
					Save(iTask);
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
		}

		/// <summary>
		/// Gets the last exit code of the task.
		/// </summary>
		/// <value>The last exit code of the task.</value>
		/// <remarks>Look in the task's log file for more information on the exit code.</remarks>
		public int LastExitCode {
			get {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					int exitCode;
					// GetExitCode reports through its HRESULT. Only S_OK yields a value, and the
					// two known scheduler codes become typed exceptions. Any other code becomes a
					// COMException carrying it, e.g. (int)0x80000000 shows as "0x80000000".
					HRESULT result = iTask.GetExitCode(out exitCode);
					switch(result) {
						case HRESULT.S_OK :
							return(exitCode);
						case HRESULT.SCHED_E_ACCOUNT_INFORMATION_NOT_SET :
							throw new NoAccountInformationException();
						case HRESULT.SCHED_S_TASK_HAS_NOT_RUN :
							throw new TaskHasNotRunException();
						default :
							throw new COMException("Unexpected HRESULT: 0x" + ((int)result).ToString("X"), (int)result);
					}
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
		}

		/// <summary>
		/// Gets or sets how long the task is allowed to run.
		/// </summary>
		/// <value>How long the task is allowed to run.</value>
		public TimeSpan MaxRunTime {
			get {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					return TimeSpan.FromMilliseconds(iTask.GetMaxRunTime());
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
			set {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					// The cast drops fractional milliseconds, e.g. 1.9 ms becomes 1. The span must
					// stay within int milliseconds, about 24.8 days.
					iTask.SetMaxRunTime((int)value.TotalMilliseconds);
					Save(iTask);
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
		}

		/// <summary>
		/// Gets the name of the task.
		/// </summary>
		/// <value>The name of the task.</value>
		public string Name {
			get {
				// Strips directory and extension, so "Tasks\MyTask.job" and "MyTask.job" both give
				// "MyTask".
				return Path.GetFileNameWithoutExtension(name);
			}
		}

		/// <summary>
		/// Gets the next time that the task is scheduled to run.
		/// </summary>
		/// <value>The next time that the task is scheduled to run.</value>
		public DateTime NextRunTime {
			get {
				ITask iTask = null;
				SystemTime systemTime;
				DateTime nextRunTime = DateTime.MinValue;
				try {
					iTask = GetTask(name);
					HRESULT result = iTask.GetNextRunTime(out systemTime);
					// Every result other than S_OK throws, so the MinValue start value is never
					// returned. A task with no future trigger, or a disabled one, is reported by
					// exception rather than by a sentinel date.
					switch(result) {
						case HRESULT.S_OK :
							// Milliseconds and the day of week in SystemTime are dropped, and the
							// DateTime has Kind Unspecified.
							nextRunTime = new DateTime(systemTime.wYear, systemTime.wMonth, systemTime.wDay, systemTime.wHour, systemTime.wMinute, systemTime.wSecond);
							break;
						case HRESULT.SCHED_S_TASK_NO_VALID_TRIGGERS :
							throw new NoValidTriggersException();
						case HRESULT.SCHED_S_TASK_DISABLED :
							throw new TaskDisabledException();
						default :
							throw new COMException("Unexpected HRESULT: 0x" + ((int)result).ToString("X"), (int)result);
					}
					return(nextRunTime);
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
		}

		/// <summary>
		/// Gets or sets the priority for the process that you are starting.
		/// </summary>
		/// <value>The priority for the process that you are starting.</value>
		public ProcessPriorityClass Priority {
			get {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					return iTask.GetPriority();
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
			set {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					iTask.SetPriority(value);
					Save(iTask);
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
		}

		/// <summary>
		/// Gets or sets a flag indicating whether to stop the task and restart it when the computer cycles from an idle condition back to a non-idle condition.
		/// </summary>
		/// <value>A flag indicating whether to stop the task and restart it when the computer cycles from an idle condition back to a non-idle condition.</value>
		public bool RestartOnIdleResume {
			get {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					TaskFlags flags = iTask.GetFlags();
					if((flags & TaskFlags.RestartOnIdleResume) == TaskFlags.RestartOnIdleResume)
						return(true);
					else
						return(false);
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
			set {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					TaskFlags flags = iTask.GetFlags();
					if(value == true)
						flags = flags | TaskFlags.RestartOnIdleResume;
					else
						flags = flags & ~TaskFlags.RestartOnIdleResume;
					iTask.SetFlags(flags);
					Save(iTask);
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
		}

		/// <summary>
		/// Gets or sets a flag indicating whether to start the task only if the current global Internet connection is remote.
		/// </summary>
		/// <value>A flag indicating whether to start the task only if the current global Internet connection is remote.</value>
		/// <remarks>This flag requires Windows 9x.</remarks>
		public bool RunIfConnectedToInternet {
			get {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					TaskFlags flags = iTask.GetFlags();
					if((flags & TaskFlags.RunIfConnectedToInternet) == TaskFlags.RunIfConnectedToInternet)
						return(true);
					else
						return(false);
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
			set {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					TaskFlags flags = iTask.GetFlags();
					if(value == true)
						flags = flags | TaskFlags.RunIfConnectedToInternet;
					else
						flags = flags & ~TaskFlags.RunIfConnectedToInternet;
					iTask.SetFlags(flags);
					Save(iTask);
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
		}

		/// <summary>
		/// Gets or sets a flag indicating whether to start the task only when the computer is in a specified hardware profile.
		/// </summary>
		/// <value>A flag indicating whether to start the task only when the computer is in a specified hardware profile.</value>
		public bool RunOnlyIfDocked {
			get {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					TaskFlags flags = iTask.GetFlags();
					if((flags & TaskFlags.RunOnlyIfDocked) == TaskFlags.RunOnlyIfDocked)
						return(true);
					else
						return(false);
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
			set {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					TaskFlags flags = iTask.GetFlags();
					if(value == true)
						flags = flags | TaskFlags.RunOnlyIfDocked;
					else
						flags = flags & ~TaskFlags.RunOnlyIfDocked;
					iTask.SetFlags(flags);
					Save(iTask);
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
		}

		/// <summary>
		/// Gets or sets a flag indicating whether to start the task only if the user is logged on.
		/// </summary>
		/// <value>A flag indicating whether to start the task only if the user is logged on.</value>
		/// <remarks>This flag requires Windows 9x in conjunction with the Windows 9x Remote Scheduling utility.</remarks>
		public bool RunOnlyIfLoggedOn {
			get {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					TaskFlags flags = iTask.GetFlags();
					if((flags & TaskFlags.RunOnlyIfLoggedOn) == TaskFlags.RunOnlyIfLoggedOn)
						return(true);
					else
						return(false);
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
			set {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					TaskFlags flags = iTask.GetFlags();
					if(value == true)
						flags = flags | TaskFlags.RunOnlyIfLoggedOn;
					else
						flags = flags & ~TaskFlags.RunOnlyIfLoggedOn;
					iTask.SetFlags(flags);
					Save(iTask);
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
		}

		/// <summary>
		/// Gets or sets a flag indicating whether to start the task only if the computer is idle.
		/// </summary>
		/// <value>A flag indicating whether to start the task only if the computer is idle.</value>
		public bool StartOnlyIfIdle {
			get {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					TaskFlags flags = iTask.GetFlags();
					if((flags & TaskFlags.StartOnlyIfIdle) == TaskFlags.StartOnlyIfIdle)
						return(true);
					else
						return(false);
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
			set {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					TaskFlags flags = iTask.GetFlags();
					if(value == true)
						flags = flags | TaskFlags.StartOnlyIfIdle;
					else
						flags = flags & ~TaskFlags.StartOnlyIfIdle;
					iTask.SetFlags(flags);
					Save(iTask);
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
		}

		/// <summary>
		/// Gets the status of the task.
		/// </summary>
		/// <value>The status of the task.</value>
		public TaskStatus Status {
			get {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					// The raw status is cast straight to TaskStatus, and a value with no matching
					// member passes through as a number.
					return (TaskStatus)iTask.GetStatus();
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
		}

		/// <summary>
		/// Gets or sets a flag that indicates whether the task must run at the scheduled time.
		/// </summary>
		/// <value>A flag that indicates whether the task must run at the scheduled time.</value>
		/// <remarks>This flag requires Windows 2000.</remarks>
		public bool SystemRequired {
			get {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					TaskFlags flags = iTask.GetFlags();
					if((flags & TaskFlags.SystemRequired) == TaskFlags.SystemRequired)
						return(true);
					else
						return(false);
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
			set {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					TaskFlags flags = iTask.GetFlags();
					if(value == true)
						flags = flags | TaskFlags.SystemRequired;
					else
						flags = flags & ~TaskFlags.SystemRequired;
					iTask.SetFlags(flags);
					Save(iTask);
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
		}

		/// <summary>
		/// Gets the collection of triggers for this task.
		/// </summary>
		/// <value>The collection of triggers for this task.</value>
		/// <remarks>Access the elements in this collection to change the triggers on this task.</remarks>
		public TriggerList Triggers {
			// The same list is returned on every call; it is created once in the constructor.
			get { return(triggers); }
		}

		/// <summary>
		/// Gets or sets the working directory in which the task should execute.
		/// </summary>
		/// <value>The directory which is used as working directory by the executed application</value>
		public string WorkingDirectory {
			get {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					return iTask.GetWorkingDirectory();
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
			set {
				ITask iTask = null;
				try {
					iTask = GetTask(name);
					iTask.SetWorkingDirectory(value);
					Save(iTask);
				}	catch {
					throw;
				}	finally {
					ReleaseTask(iTask);
				}
			}
		}

		/// <summary>
		/// Displays a dialog box that you can use to edit the properties for the task.
		/// </summary>
		public void EditTask() {
			ITask iTask = null;
			try {
				iTask = GetTask(name);
				// No parent window is given, and the second argument is reserved and passed as 0.
				iTask.EditWorkItem(IntPtr.Zero, 0); 
			}	catch {
				throw;
			}	finally {
				ReleaseTask(iTask);
			}
		}

		/// <summary>
		/// Starts the task immediately, bypassing its schedule.
		/// </summary>
		/// <remarks>Use this method to start a task that is disabled. This method should be called after setting the executable and account for the task.</remarks>
		public void Run() {
			ITask iTask = null;
			try {
				iTask = GetTask(name);
				iTask.Run();
			}	catch {
				throw;
			}	finally {
				ReleaseTask(iTask);
			}
		}

		/// <summary>
		/// Sets the account name and password under which the task will run.
		/// </summary>
		/// <param name="userName">The user name.</param>
		/// <param name="password">The password.</param>
		public void SetAccountInfo(string userName, string password) {
			ITask iTask = null;
			try {
				iTask = GetTask(name);
				// Account and password are written to disk at once, like every other setter.
				iTask.SetAccountInformation(userName, password);
				Save(iTask);
			}	catch {
				throw;
			}	finally {
				ReleaseTask(iTask);
			}
		}
		
		/// <summary>
		/// Stops the running task immediately.
		/// </summary>
		public void Terminate() {
			ITask iTask = null;
			
			try {
				iTask = GetTask(name);
				iTask.Terminate();
			}	catch(COMException ex) {
				// Only error codes that are members of HRESULT are inspected. Any other
				// COMException is rethrown, and exceptions of other types are not caught here.
				if(Enum.IsDefined(typeof(HRESULT), ex.ErrorCode)) {
					HRESULT result = (HRESULT)ex.ErrorCode;
					switch(result) {
						case HRESULT.SCHED_E_TASK_NOT_RUNNING :
							throw new TaskNotRunningException();
						default :
							throw(ex);
					}
				}	else {
					throw(ex);
				}
			}	finally {
				ReleaseTask(iTask);
			}
 		}

		/// <summary>
		/// Properly formatted application and command line.
		/// </summary>
		/// <returns>A properly formatted application and command line.</returns>
		public override string ToString() {
			// Opens the work item twice more, once for Application and once for CommandLine. For
			// example, Name "MyTask", Application "c:\mytask.bat" and CommandLine "/q" give MyTask
			// - "c:\mytask.bat /q". An empty command line leaves a space before the closing quote.
			return String.Format("{0} - \"{1} {2}\"", this.Name, this.Application, this.CommandLine);
		}

		#region Implementation
		internal static ITask GetTask(string name) {
			ITaskScheduler scheduler = null;
			try {
				scheduler = TaskScheduler.GetTaskScheduler();
				Guid taskInterfaceId = new Guid(Constants.IID_TASK);
				// Activate runs before finally releases the scheduler, and the task object stays
				// in use after that release. Each call builds and releases its own scheduler, and
				// the caller must release the returned ITask through ReleaseTask.
				return (ITask)scheduler.Activate(name, ref taskInterfaceId);
			}	catch {
				throw;
			}	finally {
				TaskScheduler.ReleaseTaskScheduler(scheduler);
			}
		}

		internal static void ReleaseTask(ITask iTask) {
			// Accepts null so finally blocks can call it when GetTask threw before assignment.
			if(iTask != null) Marshal.ReleaseComObject(iTask);
		}

		/// <summary>
		/// A null file name saves back to the work item's current file.
		/// </summary>
		internal static void Save(ITask iTask) {
			((UCOMIPersistFile)iTask).Save(null, false);
		}
		#endregion
	}
}
