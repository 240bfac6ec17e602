/*
 * Holds the state and operations shared by every trigger kind of a scheduled task. An instance
 * keeps only the task name, the trigger's slot index and a cached copy of the native trigger
 * record. Every accessor reopens the task by name, fetches the trigger at the index and refreshes
 * the cached record. Setters then change one field, write the record back and save the task, and
 * trigger and task are released in a finally block. GetTypedTrigger builds the subclass for a
 * trigger type, and SetIndex must bind it to a slot before the accessors are used.
 */
namespace TelriDex.SchedulingAgent
{
	using System;

	/// <summary>
	/// Provides the abstract base for all Trigger
	/// Defines all of the common methods and properties
	/// </summary>
	public abstract class Trigger
	{
		#region Members
		/// <summary>
		/// The Native Trigger
		/// </summary>
		internal TaskTrigger trigger;

		/// <summary>
		/// The Name of the Task
		/// </summary>
		protected string  taskName;
		
		/// <summary>
		/// The Index of the Trigger in the Task
		/// </summary>
		protected short index;
		#endregion Members

		#region Constructors
		internal Trigger(string taskName)
		{
			this.taskName = taskName;
			// -1 marks an instance not yet tied to a slot in the task; SetIndex supplies the real
			// index, such as one given out by CreateTrigger.
			this.index = -1;
			// The native record carries its own byte size, which must match the marshalled layout
			// of TaskTrigger.
			this.trigger.cbTriggerSize = (short)System.Runtime.InteropServices.Marshal.SizeOf(typeof(TaskTrigger));
			// The begin date defaults to today; subclass constructors then set their type-specific
			// fields on top of these values.
			this.trigger.wBeginDay = (short)DateTime.Today.Day;
			this.trigger.wBeginMonth = (short)DateTime.Today.Month;
			this.trigger.wBeginYear = (short)DateTime.Today.Year;
		}
		#endregion Constructors

		#region Properties
		/// <summary>
		/// Gets the zero-based index of the trigger
		/// </summary>
		public short Index
		{
			get
			{
				return this.index;
			}
		}

		/// <summary>
		/// Binds this object to a trigger slot; every accessor and ToString use this index to find
		/// the native trigger.
		/// </summary>
		internal void SetIndex(short index)
		{
			this.index = index;
		}

		/// <summary>
		/// Gets the Trigger Type
		/// </summary>
		public TriggerType TriggerType
		{
			get
			{
				ITask			task	= null;
				ITaskTrigger	t		= null;

				try
				{
					task	= TelriDex.SchedulingAgent.Task.GetTask(this.taskName);
					t		= GetTrigger(task, this.index);

					// The type is read back from the stored trigger rather than taken from the
					// subclass, so it reflects what the task actually holds.
					t.GetTrigger(out this.trigger);
					return this.trigger.TriggerType;
				}
				catch 
				{
					throw;
				}
				finally
				{
					ReleaseTrigger(t);
					TelriDex.SchedulingAgent.Task.ReleaseTask(task);
				}
			}
		}

		/// <summary>
		/// Gets or sets the Begin Date for the Trigger
		/// </summary>
		public DateTime BeginDate
		{
			get
			{
				ITask			task	= null;
				ITaskTrigger	t		= null;

				try
				{
					task	= TelriDex.SchedulingAgent.Task.GetTask(this.taskName);
					t		= GetTrigger(task, this.index);

					t.GetTrigger(out this.trigger);
					// Year, month and day come straight from the record; the time of day is always
					// midnight.
					return new DateTime(this.trigger.wBeginYear, this.trigger.wBeginMonth, this.trigger.wBeginDay);
				}
				catch 
				{
					throw;
				}
				finally
				{
					ReleaseTrigger(t);
					TelriDex.SchedulingAgent.Task.ReleaseTask(task);
				}

			}

			set
			{
				ITask			task	= null;
				ITaskTrigger	t		= null;

				try
				{
					task	= TelriDex.SchedulingAgent.Task.GetTask(this.taskName);
					t		= GetTrigger(task, this.index);

					// SetTrigger writes the whole record. Reading the stored record first carries
					// over the current values of every other field rather than older cached ones.
					t.GetTrigger(out this.trigger);
					// Only the date part of value is stored; its time of day is ignored.
					this.trigger.wBeginMonth	= (short)value.Month;
					this.trigger.wBeginDay		= (short)value.Day;
					this.trigger.wBeginYear		= (short)value.Year;

					t.SetTrigger(ref this.trigger);
					TelriDex.SchedulingAgent.Task.Save(task);
				}
				catch
				{
					throw;
				}
				finally
				{
					ReleaseTrigger(t);
					TelriDex.SchedulingAgent.Task.ReleaseTask(task);
				}
			}
		}

		/// <summary>
		/// Gets or sets the End Date for the trigger
		/// </summary>
		public DateTime EndDate
		{
			get
			{
				ITask			task	= null;
				ITaskTrigger	t		= null;

				try
				{
					task	= TelriDex.SchedulingAgent.Task.GetTask(this.taskName);
					t		= GetTrigger(task, this.index);

					t.GetTrigger(out this.trigger);
					// The end fields count only when HasEndDate is set. Otherwise
					// DateTime.MinValue is returned to mean no end date, the same value the setter
					// accepts to remove it.
					if ((this.trigger.rgFlags & TriggerFlags.HasEndDate) == TriggerFlags.HasEndDate)
						return new DateTime(this.trigger.wEndYear, this.trigger.wEndMonth, this.trigger.wEndDay);
					else
						return DateTime.MinValue;
				}
				catch 
				{
					throw;
				}
				finally
				{
					ReleaseTrigger(t);
					TelriDex.SchedulingAgent.Task.ReleaseTask(task);
				}
			}

			set
			{
				ITask			task	= null;
				ITaskTrigger	t		= null;

				try
				{
					task	= TelriDex.SchedulingAgent.Task.GetTask(this.taskName);
					t		= GetTrigger(task, this.index);

					t.GetTrigger(out this.trigger);

					// DateTime.MinValue clears the flag. Any other value sets the flag and stores
					// its day, month and year.
					if (value != DateTime.MinValue)
					{
						this.trigger.rgFlags	|= TriggerFlags.HasEndDate;
						this.trigger.wEndDay	= (short)value.Day;
						this.trigger.wEndMonth	= (short)value.Month;
						this.trigger.wEndYear	= (short)value.Year;
					}
					else
					{
						// Zeroing the end fields as well leaves no old date in the record while
						// the flag is off.
						this.trigger.rgFlags	&= ~TriggerFlags.HasEndDate;
						this.trigger.wEndDay	= 0;
						this.trigger.wEndMonth	= 0;
						this.trigger.wEndYear	= 0;
					}

					t.SetTrigger(ref this.trigger);
					TelriDex.SchedulingAgent.Task.Save(task);
				}
				catch
				{
					throw;
				}
				finally
				{
					ReleaseTrigger(t);
					TelriDex.SchedulingAgent.Task.ReleaseTask(task);
				}
			}
		}
		
		/// <summary>
		/// Gets or sets the MinutesDuration
		/// </summary>
		public int MinutesDuration
		{
			get
			{
				ITask			task	= null;
				ITaskTrigger	t		= null;

				try
				{
					task	= TelriDex.SchedulingAgent.Task.GetTask(this.taskName);
					t		= GetTrigger(task, this.index);

					t.GetTrigger(out this.trigger);
					// The number passes through unchanged in both directions; no range check is
					// made here.
					return this.trigger.MinutesDuration;
				}
				catch 
				{
					throw;
				}
				finally
				{
					ReleaseTrigger(t);
					TelriDex.SchedulingAgent.Task.ReleaseTask(task);
				}
			}

			set
			{
				ITask			task	= null;
				ITaskTrigger	t		= null;

				try
				{
					task	= TelriDex.SchedulingAgent.Task.GetTask(this.taskName);
					t		= GetTrigger(task, this.index);

					t.GetTrigger(out this.trigger);
					this.trigger.MinutesDuration = value;

					t.SetTrigger(ref this.trigger);
					TelriDex.SchedulingAgent.Task.Save(task);
				}
				catch
				{
					throw;
				}
				finally
				{
					ReleaseTrigger(t);
					TelriDex.SchedulingAgent.Task.ReleaseTask(task);
				}
			}
		}
		
		/// <summary>
		/// Gets or sets the MinutesInterval
		/// </summary>
		public int MinutesInterval
		{
			get
			{
				ITask			task	= null;
				ITaskTrigger	t		= null;

				try
				{
					task	= TelriDex.SchedulingAgent.Task.GetTask(this.taskName);
					t		= GetTrigger(task, this.index);

					t.GetTrigger(out this.trigger);
					return this.trigger.MinutesInterval;
				}
					
				catch
				{
					throw;
				}
				finally
				{
					ReleaseTrigger(t);
					TelriDex.SchedulingAgent.Task.ReleaseTask(task);
				}
			}

			set
			{
				ITask			task	= null;
				ITaskTrigger	t		= null;

				try
				{
					task	= TelriDex.SchedulingAgent.Task.GetTask(this.taskName);
					t		= GetTrigger(task, this.index);

					t.GetTrigger(out this.trigger);
					// As with MinutesDuration, only this one field changes; the rest of the record
					// is written back as just read.
					this.trigger.MinutesInterval = value;

					t.SetTrigger(ref this.trigger);
					TelriDex.SchedulingAgent.Task.Save(task);
				}
				catch
				{
					throw;
				}
				finally
				{
					ReleaseTrigger(t);
					TelriDex.SchedulingAgent.Task.ReleaseTask(task);
				}
			}
		}

		/// <summary>
		/// Gets or sets whether or not the Scheduled Task should be terminated at the end of the duration.
		/// </summary>
		public bool KillAtDurationEnd
		{
			get
			{
				ITask			task	= null;
				ITaskTrigger	t		= null;

				try
				{
					task	= TelriDex.SchedulingAgent.Task.GetTask(this.taskName);
					t		= GetTrigger(task, this.index);

					t.GetTrigger(out this.trigger);
					// The flag is tested as one bit of rgFlags, so other flags in the field do not
					// affect the result.
					return ((this.trigger.rgFlags & TriggerFlags.KillAtDurationEnd) == TriggerFlags.KillAtDurationEnd);
				}
				catch
				{
					throw;
				}
				finally
				{
					ReleaseTrigger(t);
					TelriDex.SchedulingAgent.Task.ReleaseTask(task);
				}
			}

			set
			{
				ITask			task	= null;
				ITaskTrigger	t		= null;

				try
				{
					task	= TelriDex.SchedulingAgent.Task.GetTask(this.taskName);
					t		= GetTrigger(task, this.index);

					t.GetTrigger(out this.trigger);
					// Setting or clearing one bit leaves the other flags, such as Disabled or
					// HasEndDate, as stored.
					if (value == true)
						this.trigger.rgFlags	|= TriggerFlags.KillAtDurationEnd;
					else
						this.trigger.rgFlags	&= ~TriggerFlags.KillAtDurationEnd;

					t.SetTrigger(ref this.trigger);
					TelriDex.SchedulingAgent.Task.Save(task);
				}
				catch
				{
					throw;
				}
				finally
				{
					ReleaseTrigger(t);
					TelriDex.SchedulingAgent.Task.ReleaseTask(task);
				}
			}
		}

		/// <summary>
		/// Gets or Sets a flag indicating whether or not the trigger is disabled.
		/// </summary>
		public bool Disabled
		{
			get
			{
				ITask			task	= null;
				ITaskTrigger	t		= null;

				try
				{
					task	= TelriDex.SchedulingAgent.Task.GetTask(this.taskName);
					t		= GetTrigger(task, this.index);

					t.GetTrigger(out this.trigger);
					return ((this.trigger.rgFlags & TriggerFlags.Disabled) == TriggerFlags.Disabled);
				}
				catch
				{
					throw;
				}
				finally
				{
					ReleaseTrigger(t);
					TelriDex.SchedulingAgent.Task.ReleaseTask(task);
				}
			}

			set
			{
				ITask			task	= null;
				ITaskTrigger	t		= null;

				try
				{
					task	= TelriDex.SchedulingAgent.Task.GetTask(this.taskName);
					t		= GetTrigger(task, this.index);

					t.GetTrigger(out this.trigger);
					// Disabling keeps the trigger in the task; only its Disabled bit changes.
					if (value == true)
						this.trigger.rgFlags	|= TriggerFlags.Disabled;
					else
						this.trigger.rgFlags	&= ~TriggerFlags.Disabled;

					t.SetTrigger(ref this.trigger);
					TelriDex.SchedulingAgent.Task.Save(task);
				}
				catch
				{
					throw;
				}
				finally
				{
					ReleaseTrigger(t);
					TelriDex.SchedulingAgent.Task.ReleaseTask(task);
				}
			}
		}
		#endregion Properties
		
		#region Static Methods
		/// <summary>
		/// Asks the task for a new trigger slot and reports its index. The caller owns the returned
		/// COM object and releases it with ReleaseTrigger.
		/// </summary>
		internal static ITaskTrigger CreateTrigger(ITask task, out short index)
		{
			return task.CreateTrigger(out index);
		}
		
		/// <summary>
		/// Returns the COM trigger at the given index; each call hands out an object that the
		/// caller releases with ReleaseTrigger.
		/// </summary>
		internal static ITaskTrigger GetTrigger(ITask task, short index)
		{
			return task.GetTrigger(index);
		}

		internal static void ReleaseTrigger(ITaskTrigger trigger)
		{
			// The null check lets finally blocks call this even when fetching the task or trigger
			// threw before t was assigned.
			if (trigger != null)
				System.Runtime.InteropServices.Marshal.ReleaseComObject(trigger);
		}

		/// <summary>
		/// Maps a trigger type to its subclass, and the new object holds default fields and index
		/// -1 until SetIndex is called. Any type not listed, including a value outside the enum,
		/// raises ArgumentException.
		/// </summary>
		internal static Trigger GetTypedTrigger(TriggerType type, string taskName)
		{
			Trigger trigger = null;

			switch (type)
			{
				case TriggerType.AtLogon:
					trigger = new LogonTrigger(taskName);
					break;
				case TriggerType.AtSystemStart:
					trigger = new SystemStartTrigger(taskName);
					break;
				case TriggerType.Daily:
					trigger = new DailyTrigger(taskName);
					break;
				case TriggerType.MonthlyDate:
					trigger = new MonthlyDateTrigger(taskName);
					break;
				case TriggerType.MonthlyDOW:
					trigger = new MonthlyDOWTrigger(taskName);
					break;
				case TriggerType.Once:
					trigger = new RunOnceTrigger(taskName);
					break;
				case TriggerType.OnIdle:
					trigger = new OnIdleTrigger(taskName);
					break;
				case TriggerType.Weekly:
					trigger = new WeeklyTrigger(taskName);
					break;
				default:
					throw new ArgumentException("Invalid Trigger Type");
			}

			return trigger;
		}

		
		/// <summary>
		/// Returns a string that represents the current object.
		/// </summary>
		/// <returns>A string that represents the current object.</returns>
		public override string ToString()
		{
			ITask			task	= null;

			try
			{
				task = TelriDex.SchedulingAgent.Task.GetTask(this.taskName);
				// The description text comes from the task itself for this index. No trigger
				// object is fetched, so only the task is released.
				return task.GetTriggerString(this.index);
			}
			catch 
			{
				throw;
			}
			finally
			{
				TelriDex.SchedulingAgent.Task.ReleaseTask(task);
			}
		}

		#endregion Static Methods
	}
}
