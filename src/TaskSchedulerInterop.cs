/*
 * Declares managed mirrors of the Windows Task Scheduler COM interfaces and the structures and
 * flag enums they pass, so callers can enumerate, activate, create and configure scheduled work
 * items. Given an ITaskScheduler, a caller uses Enum to list names, or Activate and NewWorkItem to
 * reach an ITask. From an ITask it creates or reads ITaskTrigger objects, whose settings travel as
 * TaskTrigger structs. A TaskTrigger carries a TriggerType plus an overlapped union whose
 * meaningful member depends on that type. No state is kept here, and every layout and method order
 * must match the native definitions because the marshaller relies on them.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System;

namespace TelriDex.SchedulingAgent
{
    /// <summary>
    /// Sequential layout keeps native field order; Daily is one 2-byte field inside
    /// TriggerTypeUnion.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct Daily
    {
        public short DaysInterval;
    };

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct Weekly
    {
        public short WeeksInterval;
        /// <summary>
        /// Holds a DaysOfWeek bit combination, e.g. Monday|Friday = 0x22; Weekly totals 4 bytes.
        /// </summary>
        public DaysOfWeek rgfDaysOfTheWeek;
    };

    /// <summary>
    /// One bit per day from Sunday at bit 0 to Saturday at bit 6, so combinations are built by OR.
    /// </summary>
    [Flags]
    public enum DaysOfWeek : short
    {
        Sunday = 0x1,
        Monday = 0x2,
        Tuesday = 0x4,
        Wednesday = 0x8,
        Thursday = 0x10,
        Friday = 0x20,
        Saturday = 0x40,
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct MonthlyDate
    {
        /// <summary>
        /// DaysOfMonth is int-sized, so MonthlyDate is 4 + 2 bytes padded to 8 for int alignment,
        /// the largest union member.
        /// </summary>
        public DaysOfMonth rgfDays;
        public Months rgfMonths;
    };

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct MonthlyDOW
    {
        /// <summary>
        /// A single WeeksOfMonth value, not a flag set, followed by two short masks: 6 bytes in
        /// total.
        /// </summary>
        public WeeksOfMonth wWhichWeek;
        public DaysOfWeek rgfDaysOfTheWeek;
        public Months rgfMonths;
    };

    /// <summary>
    /// Plain enumeration where 1 to 4 pick an ordinal week and Last is 5; values are not meant to
    /// be combined.
    /// </summary>
    public enum WeeksOfMonth : short
    {
        First = 1,
        Second = 2,
        Third = 3,
        Fourth = 4,
        Last = 5,
    }

    /// <summary>
    /// Twelve bits, January at bit 0 to December at bit 11; e.g. January|July = 0x41.
    /// </summary>
    [Flags]
    public enum Months : short
    {
        January = 0x1,
        February = 0x2,
        March = 0x4,
        April = 0x8,
        May = 0x10,
        June = 0x20,
        July = 0x40,
        August = 0x80,
        September = 0x100,
        October = 0x200,
        November = 0x400,
        December = 0x800,
    }

    /// <summary>
    /// Day n is bit n-1, so Day1|Day15 = 0x4001 and Day31 = 0x40000000 stays below the int sign
    /// bit.
    /// </summary>
    [Flags]
    public enum DaysOfMonth : int
    {
        Day1 = 0x00000001,
        Day2 = 0x00000002,
        Day3 = 0x00000004,
        Day4 = 0x00000008,
        Day5 = 0x00000010,
        Day6 = 0x00000020,
        Day7 = 0x00000040,
        Day8 = 0x00000080,
        Day9 = 0x00000100,
        Day10 = 0x00000200,
        Day11 = 0x00000400,
        Day12 = 0x00000800,
        Day13 = 0x00001000,
        Day14 = 0x00002000,
        Day15 = 0x00004000,
        Day16 = 0x00008000,
        Day17 = 0x00010000,
        Day18 = 0x00020000,
        Day19 = 0x00040000,
        Day20 = 0x00080000,
        Day21 = 0x00100000,
        Day22 = 0x00200000,
        Day23 = 0x00400000,
        Day24 = 0x00800000,
        Day25 = 0x01000000,
        Day26 = 0x02000000,
        Day27 = 0x04000000,
        Day28 = 0x08000000,
        Day29 = 0x10000000,
        Day30 = 0x20000000,
        Day31 = 0x40000000,
    }

    /// <summary>
    /// Implicit values run from 0 for Once to 7 for AtLogon, so member order fixes the numbers sent
    /// to native code and must not change.
    /// </summary>
    public enum TriggerType : int
    {
        Once,
        Daily,
        Weekly,
        MonthlyDate,
        MonthlyDOW,
        OnIdle,
        AtSystemStart,
        AtLogon,
    }

    /// <summary>
    /// Disabled and HasNotRun equal SCHED_S_TASK_DISABLED and SCHED_S_TASK_HAS_NOT_RUN in HRESULT,
    /// so a status from ITask.GetStatus can be cast between the two enums.
    /// </summary>
    public enum TaskStatus : int
    {
        Ready = 0x00041300,
        HasNotRun = 0x00041303,
        Running = 0x00041301,
        NotScheduled = 0x00041305,
        Disabled = 0x00041302,
    }

    [Flags]
    enum TriggerFlags : int
    {
        HasEndDate = 0x1,
        KillAtDurationEnd = 0x2,
        Disabled = 0x4,
    }


    /// <summary>
    /// Field order and sizes must match the native record: ten shorts take 20 bytes, three ints and
    /// TriggerType reach offset 36, the 8-byte union reaches 44, then two shorts give 48 bytes in
    /// total.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct TaskTrigger
    {
        /// <summary>
        /// Byte count of this struct; Marshal.SizeOf(typeof(TaskTrigger)) gives 48 under the layout
        /// above.
        /// </summary>
        public short cbTriggerSize;
        public short Reserved1;
        public short wBeginYear;
        public short wBeginMonth;
        public short wBeginDay;
        public short wEndYear;
        public short wEndMonth;
        public short wEndDay;
        public short wStartHour;
        public short wStartMinute;
        public int MinutesDuration;
        public int MinutesInterval;
        public TriggerFlags rgFlags;
        public TriggerType TriggerType;
        /// <summary>
        /// Only the union member matching TriggerType is meaningful; the others overlay the same
        /// bytes.
        /// </summary>
        public TriggerTypeUnion Type;
        public short Reserved2;
        public short RandomMinutesInterval;
    };


    /// <summary>
    /// All members start at offset 0, so writing one overwrites the others; the union is as large
    /// as MonthlyDate, 8 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    struct TriggerTypeUnion
    {
        [FieldOffset(0)]
        public Daily Daily;
        [FieldOffset(0)]
        public Weekly Weekly;
        [FieldOffset(0)]
        public MonthlyDate MonthlyDate;
        [FieldOffset(0)]
        public MonthlyDOW MonthlyDOW;
    }

    /// <summary>
    /// Non-negative codes are success codes; the two unchecked values have the high bit set and are
    /// failures.
    /// </summary>
    enum HRESULT : int
    {
        S_OK = 0,
        SCHED_S_TASK_DISABLED = 0x00041302,
        SCHED_S_TASK_HAS_NOT_RUN = 0x00041303,
        SCHED_S_TASK_NO_VALID_TRIGGERS = 0x00041307,
        SCHED_E_TASK_NOT_RUNNING = unchecked((int)0x8004130B),
        SCHED_E_ACCOUNT_INFORMATION_NOT_SET = unchecked((int)0x8004130F),
    }

    /// <summary>
    /// Eight shorts, 16 bytes, with wDayOfWeek placed between month and day as in the native
    /// record.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct SystemTime
    {
        public short wYear;
        public short wMonth;
        public short wDayOfWeek;
        public short wDay;
        public short wHour;
        public short wMinute;
        public short wSecond;
        public short wMilliseconds;
    };

    /// <summary>
    /// Method order defines the COM vtable slots after IUnknown's, so members must not be
    /// reordered, inserted or removed.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("148BD52B-A2AB-11CE-B11F-00AA00530503")]
    interface ITaskTrigger
    {
        void SetTrigger(ref TaskTrigger pTrigger);
        void GetTrigger(out TaskTrigger pTrigger);
        /// <summary>
        /// The marshaller copies the returned native string into a managed string and frees the
        /// native buffer.
        /// </summary>
        [return: MarshalAs(UnmanagedType.LPWStr)]
        string GetTriggerString();
    }

    [Flags]
    enum TaskFlags
    {
        Interactive =           0x1,
        DeleteWhenDone =        0x2,
        Disabled =              0x4,
        StartOnlyIfIdle =       0x10,
        KillOnIdleEnd =         0x20,
        DontStartIfOnBatteries= 0x40,
        KillIfGoingOnBatteries= 0x80,
        RunOnlyIfDocked =       0x100,
        Hidden =                0x200,
        RunIfConnectedToInternet =0x400,
        RestartOnIdleResume =   0x800,
        SystemRequired =        0x1000,
        RunOnlyIfLoggedOn =     0x2000,
        ForceStart =            0x10000,
    }

    /// <summary>
    /// Methods without PreserveSig throw on a failing HRESULT and drop success codes; the rest
    /// return the raw code.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("148BD524-A2AB-11CE-B11F-00AA00530503")]
    interface ITask
    {
        /// <summary>
        /// The new trigger's index comes back through piNewTrigger alongside the trigger object.
        /// </summary>
        ITaskTrigger CreateTrigger(out Int16 piNewTrigger);

        void DeleteTrigger(Int16 iTrigger);

        Int16 GetTriggerCount();

        ITaskTrigger GetTrigger(Int16 iTrigger);

        [return: MarshalAs(UnmanagedType.LPWStr)]
        string GetTriggerString(Int16 iTrigger);

        /// <summary>
        /// PreserveSig keeps success codes visible; pstEnd is a raw pointer so a null pointer can
        /// be passed, pCount goes in and out, and rgstTaskTimes points to native SystemTime entries
        /// read with Marshal.
        /// </summary>
        [PreserveSig]
        HRESULT GetRunTimes(ref SystemTime pstBegin, IntPtr pstEnd, ref Int16 pCount, out IntPtr rgstTaskTimes);

        [PreserveSig]
        HRESULT GetNextRunTime(out SystemTime pstNextRun);

        void SetIdleWait(Int16 wIdleMinutes, Int16 wDeadlineMinutes);

        void GetIdleWait(out Int16 pwIdleMinutes, out Int16 pwDeadlineMinutes);

        void Run();
        void Terminate();

        void EditWorkItem(IntPtr hParent, Int32 dwReserved);

        [PreserveSig]
        HRESULT GetMostRecentRunTime(out SystemTime pstLastRun);

        /// <summary>
        /// Without PreserveSig the declared return maps to the native out-parameter, so the value
        /// is the task's status code, castable to TaskStatus, while a failing call throws.
        /// </summary>
        HRESULT GetStatus();


        /// <summary>
        /// Returned raw so the caller can test the code, e.g. against S_OK, before trusting
        /// pdwExitCode.
        /// </summary>
        [PreserveSig]
        HRESULT GetExitCode(out Int32 pdwExitCode);

        void SetComment([MarshalAs(UnmanagedType.LPWStr)] string pwszComment);

        [return: MarshalAs(UnmanagedType.LPWStr)]
        string GetComment();

        void SetCreator([MarshalAs(UnmanagedType.LPWStr)] string pwszCreator);

        [return: MarshalAs(UnmanagedType.LPWStr)]
        string GetCreator();

        /// <summary>
        /// SizeParamIndex = 0 ties the array's marshalled length to cbData, the first parameter.
        /// </summary>
        void SetWorkItemData(UInt16 cbData, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] byte[] rgbData);

        /// <summary>
        /// The data comes back as a native pointer with its byte count in pcbData; the caller
        /// copies it with Marshal.
        /// </summary>
        void GetWorkItemData(out UInt16 pcbData, out IntPtr prgbData);

        void SetErrorRetryCount(Int16 wRetryCount);

        Int16 GetErrorRetryCount();

        void SetErrorRetryInterval(Int16 wRetryInterval);

        Int16 GetErrorRetryInterval();

        void SetFlags(TaskFlags dwFlags);

        TaskFlags GetFlags();

        void SetAccountInformation([MarshalAs(UnmanagedType.LPWStr)] string pwszAccountName, [MarshalAs(UnmanagedType.LPWStr)] string pwszPassword);

        [return: MarshalAs(UnmanagedType.LPWStr)]
        string GetAccountInformation();

        void SetApplicationName([MarshalAs(UnmanagedType.LPWStr)] string pwszApplicationName);

        [return: MarshalAs(UnmanagedType.LPWStr)]
        string GetApplicationName();

        void SetParameters([MarshalAs(UnmanagedType.LPWStr)] string pwszParameters);

        [return: MarshalAs(UnmanagedType.LPWStr)]
        string GetParameters();

        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pwszWorkingDirectory);

        [return: MarshalAs(UnmanagedType.LPWStr)]
        string GetWorkingDirectory();

        /// <summary>
        /// ProcessPriorityClass is why System.Diagnostics is imported; its value crosses as the
        /// native priority class.
        /// </summary>
        void SetPriority(ProcessPriorityClass dwPriority);

        ProcessPriorityClass GetPriority();

        void SetTaskFlags(Int32 dwFlags);

        void GetTaskFlags(out Int32 pdwFlags);

        void SetMaxRunTime(Int32 dwMaxRunTimeMS);

        Int32 GetMaxRunTime();
    };


    /// <summary>
    /// Activate and NewWorkItem return IUnknown objects for the interface named by riid; the caller
    /// casts them, e.g. to ITask.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("148BD527-A2AB-11CE-B11F-00AA00530503")]
    interface ITaskScheduler
    {
        void SetTargetComputer([MarshalAs(UnmanagedType.LPWStr)] string pwszComputer);

        [return: MarshalAs(UnmanagedType.LPWStr)]
        string GetTargetComputer();

        IEnumWorkItems Enum();

        [return: MarshalAs(UnmanagedType.IUnknown)]
        Object Activate([MarshalAs(UnmanagedType.LPWStr)] string pwszName, ref Guid riid);

        void Delete([MarshalAs(UnmanagedType.LPWStr)] string pwszName);

        [return: MarshalAs(UnmanagedType.IUnknown)]
        Object NewWorkItem([MarshalAs(UnmanagedType.LPWStr)] string pwszTaskName, ref Guid rclsid, ref Guid riid);

        void AddWorkItem([MarshalAs(UnmanagedType.LPWStr)] string pwszTaskName, ITask pWorkItem);

        /// <summary>
        /// PreserveSig lets the caller read the code directly instead of losing success codes or
        /// catching failures.
        /// </summary>
        [PreserveSig]
        HRESULT IsOfType([MarshalAs(UnmanagedType.LPWStr)] string pwszName, ref Guid riid);
    };

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("148BD528-A2AB-11CE-B11F-00AA00530503")]
    interface IEnumWorkItems
    {
        /// <summary>
        /// PreserveSig lets the caller see raw codes not named in HRESULT; rgpwszNames points to
        /// pceltFetched native string pointers read with Marshal.
        /// </summary>
        [PreserveSig]
        HRESULT Next( [In] int celt, out IntPtr rgpwszNames, out int pceltFetched );
        void Skip( [In] int celt );
        void Reset();
        void Clone( out IEnumWorkItems ppEnumWorkItems );
    }
}
