using System;
using System.Collections;

namespace TelriDex.SchedulingAgent {
	/// <summary>
	/// Represents a collection of <see cref="Trigger"/> objects.
	/// </summary>
	public sealed class TriggerList : IEnumerable {
		/// <summary>
		/// No task handle is kept; every member reopens the task by name and releases it in
		/// finally, so each call sees the stored state at that moment.
		/// </summary>
		string taskName;

		internal TriggerList(string taskName) {
			this.taskName = taskName;
		}

		/// <summary>
		/// Adds a trigger of the specified type.
		/// </summary>
		/// <param name="type">The type of trigger.</param>
		/// <returns>A <see cref="Trigger"/>.</returns>
		public Trigger Add(TriggerType type) {
			Trigger t = Trigger.GetTypedTrigger(type, taskName);

			ITask iTask = null;
			ITaskTrigger iTaskTrigger = null;
			try {
				iTask = Task.GetTask(taskName);
				short index;
				iTaskTrigger = Trigger.CreateTrigger(iTask, out index);
				// The trigger's settings must be written before the save so the stored task
				// contains them; the recorded index is what Remove(ref) later passes to
				// DeleteTrigger.
				iTaskTrigger.SetTrigger(ref t.trigger);
				t.SetIndex(index);
				Task.Save(iTask);
			}	catch {
				throw;
			}	finally {
				Trigger.ReleaseTrigger(iTaskTrigger);
				Task.ReleaseTask(iTask);
			}

			return t;
		}

		/// <summary>
		/// Removes the specified trigger from the collection.
		/// </summary>
		/// <param name="trigger">The <see cref="Trigger"/> to remove.</param>
		public void Remove(ref Trigger trigger) {
			ITask iTask = null;
			try {
				iTask = Task.GetTask(taskName);
				iTask.DeleteTrigger(trigger.Index);
				Task.Save(iTask);
				// The caller's reference is cleared only after the save succeeds; if anything
				// throws, it keeps pointing at the trigger.
				trigger = null;
			}	catch {
				throw;
			}	finally {
				Task.ReleaseTask(iTask);
			}
		}

		/// <summary>
		/// Removes the specified trigger from the collection.
		/// </summary>
		/// <param name="index">The index of the trigger to remove.</param>
		public void Remove(short index) {
			ITask iTask = null;
			try {
				iTask = Task.GetTask(taskName);
				iTask.DeleteTrigger(index);
				Task.Save(iTask);
			}	catch {
				throw;
			}	finally {
				Task.ReleaseTask(iTask);
			}
		}

		/// <summary>
		/// Gets the trigger at the specified index.
		/// </summary>
		/// <value>The trigger at the specified index.</value>
		public Trigger this[short index] {
			get {
				ITask iTask = null;
				ITaskTrigger iTaskTrigger = null;
				Trigger trigger = null;
				
				try {
					iTask = Task.GetTask(taskName);
					iTaskTrigger = iTask.GetTrigger(index);
					TaskTrigger t;
					iTaskTrigger.GetTrigger(out t);
					trigger = Trigger.GetTypedTrigger(t.TriggerType, taskName);
					trigger.trigger = t;
					trigger.SetIndex(index);
					return trigger;
				}	catch {
					throw;
				}	finally {
					Trigger.ReleaseTrigger(iTaskTrigger);
					Task.ReleaseTask(iTask);
				}
			}
		}

		/// <summary>
		/// Gets the number of triggers in the collection.
		/// </summary>
		/// <value>The number of triggers in the collection.</value>
		public short Count {
			get {
				ITask iTask = null;
				try {
					iTask = Task.GetTask(taskName);
					return iTask.GetTriggerCount();
				}	catch {
					throw;
				}	finally {
					Task.ReleaseTask(iTask);
				}
			}
		}
		
		/// <summary>
		/// Removes all triggers from the collection.
		/// </summary>
		public void Clear() {
			ITask iTask = null;
			try {
				iTask = Task.GetTask(taskName);
				// The loop ends only when the count reaches zero, so each delete at index 0 must
				// lower it; the task is saved once, after all deletions.
				while(iTask.GetTriggerCount() > 0)
					iTask.DeleteTrigger(0);
				Task.Save(iTask);
			}	catch {
				throw;
			}	finally {
				Task.ReleaseTask(iTask);
			}
		}

		#region Implements IEnumerable
		/// <summary>
		/// Returns an <see cref="IEnumerator"/> that can iterate through the <see cref="Trigger"/>s in the collection.
		/// </summary>
		/// <returns>A <see cref="IEnumerator"/> that can iterate through the <see cref="Trigger"/>s in the collection.</returns>
		public IEnumerator GetEnumerator() {
			return(new TriggerEnumerator(taskName));
		}

		/// <summary>
		/// An enumerator for enumerating triggers.
		/// </summary>
		public class TriggerEnumerator : IEnumerator {
			// the current trigger
			private Trigger current;

			// the current index
			private short index = -1;
			string taskName;

			internal TriggerEnumerator(string taskName) {
				this.taskName = taskName;
			}

			#region Implements IEnumerator
			/// <summary>
			/// Resets state.
			/// </summary>
			public void Reset() {
				index = -1;
			}

			/// <summary>
			/// Advances to the next trigger.
			/// </summary>
			/// <returns></returns>
			public bool MoveNext() {
				ITask iTask = null;
				ITaskTrigger iTaskTrigger = null;

				try {
					iTask = Task.GetTask(taskName);
					TaskTrigger t;

					// Count is re-read on every step, so triggers added or removed during
					// enumeration change which indices are visited.
					if(++index < iTask.GetTriggerCount()) {
						iTaskTrigger = iTask.GetTrigger(index);
						iTaskTrigger.GetTrigger(out t);
						current = Trigger.GetTypedTrigger(t.TriggerType, taskName);
						current.SetIndex(index);
						return true;
					}	else {
						return false;
					}
				}	catch {
					throw;
				} finally {
					Trigger.ReleaseTrigger(iTaskTrigger);
					Task.ReleaseTask(iTask);
				}
			}

			/// <summary>
			/// Gets the current <see cref="Trigger"/>.
			/// </summary>
			/// <value></value>
			public object Current {
				// Null before the first MoveNext; after MoveNext returns false it still holds the
				// last trigger.
				get { return(current); }
			}
			#endregion
		}
		#endregion
	}
}
