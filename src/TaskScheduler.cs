using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections;

namespace TelriDex.SchedulingAgent {
	/// <summary>
	/// Provides facilities for notifying when an event in the system occurs, then executing an associated task.
	/// </summary>
	/// <example>Create a weekly task to run "c:\mytask.bat" on Mondays at 3:00 pm.
	/// <code>
	/// TaskScheduler ts = new TaskScheduler();
	/// Task t = ts.Add("MyTask");
	/// t.Application = @"c:\mytask.bat";
	/// WeeklyTrigger wt = t.Triggers.Add(TriggerType.Weekly) as WeeklyTrigger;
	/// wt.BeginDate = DateTime.Today;
	/// wt.StartTime = DateTime.Today.AddHours(15);
	/// wt.DaysOfWeek = DaysOfWeek.Monday;
	/// wt.WeeksInterval = 1;
	/// </code>
	/// </example>
	public sealed class TaskScheduler : IEnumerable {
		/// <summary>
		/// Initializes a new instance of the <see cref="TaskScheduler"/> class.
		/// </summary>
		public TaskScheduler() {
		}


		/// <summary>
		/// Creates a <see cref="Task"/> with the specified name.
		/// </summary>
		/// <param name="name">The name of the task.</param>
		public Task Add(string name) {
			ITaskScheduler scheduler = null;
			ITask iTask = null;
			try {
				Guid taskClassId = new Guid(Constants.CLSID_CTASK);
				Guid taskInterfaceId = new Guid(Constants.IID_TASK);
				scheduler = GetTaskScheduler();
				// NewWorkItem creates the item in memory. Saving it lets later lookups by name
				// find it, and the Task wrapper keeps only its file path.
				iTask = (ITask)scheduler.NewWorkItem(name, ref taskClassId, ref taskInterfaceId);
				((UCOMIPersistFile)iTask).Save(null, false);
				return new Task(iTask);
			}	catch(COMException e) {
				// This one error code is rethrown as IOException with the original as
				// InnerException. Other codes propagate unchanged.
				if(e.ErrorCode == unchecked((int)0x80070050)) throw new IOException(e.Message, e);
				throw;
			}	finally {
				// Both are released even on failure, so the returned Task holds no COM reference.
				Task.ReleaseTask(iTask);
				ReleaseTaskScheduler(scheduler);
			}
		}

		/// <summary>
		/// Deletes the specified <see cref="Task"/>.
		/// </summary>
		/// <param name="task"></param>
		public void Remove(ref Task task) {
			ITaskScheduler scheduler = null;
			try {
				scheduler = GetTaskScheduler();
				// Deletes by Name, which has no directory or extension. The caller's reference
				// becomes null only if Delete succeeded.
				scheduler.Delete(task.Name);
				task = null;
			}	catch {
				throw;
			}	finally {
				ReleaseTaskScheduler(scheduler);
			}
		}

		/// <summary>
		/// Gets the <see cref="Task"/> with the specified name.
		/// </summary>
		/// <value>The <see cref="Task"/>.</value>
		public Task this[string name] {
			get {
				ITask iTask = null;
				try {
					// Opens the work item only to read its file path, and fails if it cannot be
					// activated.
					iTask = Task.GetTask(name);
					return new Task(iTask);
				}	catch {
					throw;
				}	finally {
					Task.ReleaseTask(iTask);
				}
			}
		}

		internal static ITaskScheduler GetTaskScheduler() {
			// Builds a fresh COM object on each call; the caller must release it with
			// ReleaseTaskScheduler.
			return (ITaskScheduler)new CTaskScheduler();
		}

		internal static void ReleaseTaskScheduler(ITaskScheduler iTaskScheduler) {
			if(iTaskScheduler != null) Marshal.ReleaseComObject(iTaskScheduler);
		}

		#region Implements IEnumerable
		/// <summary>
		/// Returns an <see cref="IEnumerator"/> that can iterate through the <see cref="TaskScheduler"/> collection.
		/// </summary>
		/// <returns>A <see cref="IEnumerator"/> that can iterate through the <see cref="TaskScheduler"/> collection.</returns>
		public IEnumerator GetEnumerator() {
			return(new TaskEnumerator());
		}
		
		/// <summary>
		/// An enumerator for enumerating tasks.
		/// </summary>
		public class TaskEnumerator : IEnumerator, IDisposable {
			// what COM object are we working with?
			private IEnumWorkItems enumerator;

			// the current task
			private Task current;

			/// <summary>
			/// Creates a new instance of <see cref="TaskEnumerator"/>
			/// </summary>
			internal TaskEnumerator() {
				ITaskScheduler scheduler = null;
				try {
					scheduler = TaskScheduler.GetTaskScheduler();
					// The enumerator stays in use after the scheduler that produced it is
					// released.
					enumerator = scheduler.Enum();
				}	catch(Exception ex) {
					throw ex;
				}	finally {
					TaskScheduler.ReleaseTaskScheduler(scheduler);
				}
			}

			/// <summary>
			/// Releases the enumerator only if Dispose was never called. Dispose nulls the field,
			/// so it is not released twice.
			/// </summary>
			~TaskEnumerator() {
				if(enumerator != null) {
					Marshal.ReleaseComObject(enumerator);
					enumerator = null;
				}
			}
			
			#region Implements IEnumerator
			/// <summary>
			/// Resets state.
			/// </summary>
			public void Reset() {
				enumerator.Reset();
			}

			/// <summary>
			/// Advances to the next task.
			/// </summary>
			/// <returns></returns>
			public bool MoveNext() {
				IntPtr names = IntPtr.Zero;
				IntPtr name = IntPtr.Zero;
				int tasksFetched;
				bool retVal = false;

				try {
					// get next task
					if(enumerator.Next(1, out names, out tasksFetched) == HRESULT.S_OK) {
						// dereference pointer to a string memory block
						name = Marshal.ReadIntPtr(names);
						// dereference pointer to string
						string taskName = Marshal.PtrToStringUni(name);
						// create task object
						current = new Task(taskName);
						// set return flag
						retVal = true;
					}	else {
						current = null;
					}
				}	catch(Exception ex) {
					current = null;
					throw ex;
				}	finally {
					// free pointers
					if(name != IntPtr.Zero) Marshal.FreeCoTaskMem(name);
					// Both blocks belong to the caller; the string is freed before the pointer
					// block that held it.
					if(names != IntPtr.Zero) Marshal.FreeCoTaskMem(names);
				}
				
				return retVal;
			}

			/// <summary>
			/// Gets the current <see cref="Task"/>.
			/// </summary>
			/// <value></value>
			public object Current {
				get { return(current); }
			}
			#endregion

			/// <summary>
			/// Releases the underlying enumerator.
			/// </summary>
			public void Dispose() {
				if(enumerator != null) {
					Marshal.ReleaseComObject(enumerator);
					enumerator = null;
				}
		      
				// Follow the .NET Framework design guidelines.
				GC.SuppressFinalize(this);
			}
		}
		#endregion
	}
}
