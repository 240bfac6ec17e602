using System;

namespace TelriDex.SchedulingAgent {
	/// <summary>
	/// The exception that is thrown when the account information of a task has not been set.
	/// </summary>
	public sealed class NoAccountInformationException : Exception {
		/// <summary>
		/// Initializes a new instance of the <see cref="NoAccountInformationException"/> class.
		/// </summary>
		public NoAccountInformationException() : base("The account information of the task has not been set.") {
		}
	}

	/// <summary>
	/// The exception that is thrown when a task has not run yet.
	/// </summary>
	public sealed class TaskHasNotRunException : Exception {
		/// <summary>
		/// Initializes a new instance of the <see cref="TaskHasNotRunException"/> class.
		/// </summary>
		public TaskHasNotRunException() : base("The task has not run yet.") {
		}
	}

	/// <summary>
	/// The exception that is thrown when a task has no trigger that fires again.
	/// </summary>
	public sealed class NoValidTriggersException : Exception {
		/// <summary>
		/// Initializes a new instance of the <see cref="NoValidTriggersException"/> class.
		/// </summary>
		public NoValidTriggersException() : base("The task has no valid triggers.") {
		}
	}

	/// <summary>
	/// The exception that is thrown when a task is disabled.
	/// </summary>
	public sealed class TaskDisabledException : Exception {
		/// <summary>
		/// Initializes a new instance of the <see cref="TaskDisabledException"/> class.
		/// </summary>
		public TaskDisabledException() : base("The task is disabled.") {
		}
	}

	/// <summary>
	/// The exception that is thrown when a task that is not running is stopped.
	/// </summary>
	public sealed class TaskNotRunningException : Exception {
		/// <summary>
		/// Initializes a new instance of the <see cref="TaskNotRunningException"/> class.
		/// </summary>
		public TaskNotRunningException() : base("The task is not running.") {
		}
	}
}
