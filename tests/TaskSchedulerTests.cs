/*
 * Tests that the scheduler creates, opens, lists and deletes tasks by name. Each check goes
 * through a fresh TaskScheduler, so it reads what was saved rather than what one object holds.
 * Most tests leave their tasks in place, which is why every name gets a unique suffix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TelriDex.SchedulingAgent;
using Xunit;

namespace TelriDex.SchedulingAgent.Tests {
	/// <summary>
	/// Creating, opening, listing and deleting tasks through <see cref="TaskScheduler"/>.
	/// </summary>
	public class TaskSchedulerTests {
		/// <summary>
		/// A name that no other test or run has taken.
		/// </summary>
		internal static string Unique(string name) {
			// The "N" format gives 32 hex digits with no hyphens, so "Create" becomes "Create"
			// followed by 32 hex characters.
			return name + Guid.NewGuid().ToString("N");
		}

		/// <summary>
		/// A new task under a unique name.
		/// </summary>
		internal static Task NewTask(string name) {
			// TaskTests and TriggerTests use this helper. The scheduler object is thrown away, so
			// callers reach the task later by its name.
			return new TaskScheduler().Add(Unique(name));
		}

		static List<string> Listed(TaskScheduler ts) {
			List<string> names = new List<string>();
			foreach(Task t in ts)
				names.Add(t.Name);
			return names;
		}

		[Fact]
		public void AddCreatesTheTaskOnceOnly() {
			TaskScheduler ts = new TaskScheduler();
			string name = Unique("Create");
			Assert.Equal(name, ts.Add(name).Name);
			// A second Add under a taken name must throw IOException rather than open or overwrite
			// the first task.
			Assert.Throws<IOException>(() => ts.Add(name));
		}

		[Fact]
		public void IndexerOpensATaskByName() {
			string name = Unique("Open");
			new TaskScheduler().Add(name);
			Assert.Equal(name, new TaskScheduler()[name].Name);
			Assert.Throws<FileNotFoundException>(() => new TaskScheduler()[Unique("Missing")]);
		}

		[Fact]
		public void ForeachListsTheTasksMade() {
			TaskScheduler ts = new TaskScheduler();
			string first = Unique("ListA"), second = Unique("ListB");
			ts.Add(first);
			ts.Add(second);
			List<string> names = Listed(new TaskScheduler());
			Assert.Contains(first, names);
			Assert.Contains(second, names);
		}

		[Fact]
		public void RemoveDeletesTheTask() {
			TaskScheduler ts = new TaskScheduler();
			string name = Unique("Delete");
			Task t = ts.Add(name);
			// Remove takes the task by ref and clears the caller's variable, which the next assert
			// checks.
			ts.Remove(ref t);
			Assert.Null(t);
			Assert.DoesNotContain(name, Listed(ts));
			Assert.Throws<FileNotFoundException>(() => ts[name]);

			// Removing a task whose name is another's plus ".Daily" must leave the shorter-named
			// task in place.
			ts.Add(name);
			ts.Add(name + ".Daily");
			Task opened = ts[name + ".Daily"];
			ts.Remove(ref opened);
			Assert.Equal(name, ts[name].Name);
			Assert.Throws<FileNotFoundException>(() => ts[name + ".Daily"]);
		}
	}
}
