/*
 * Declares the enumerations for window styles, click kinds, conditions, script item kinds, log
 * levels, loops, scheduling and key sending. It also declares a bit-flag set of weekdays, with
 * helpers that test a System.DayOfWeek against that set. FromDayOfWeek turns a DayOfWeek into its
 * single flag, and Contains uses that flag to mask a WeekDays set.
 */
using System;

namespace 图灵点击器
{
    public enum AppProcessWindowStyle
    {
        Normal = 0,
        Hidden = 1,
        Minimized = 2,
        Maximized = 3,
    }

    public enum ClickType
    {
        SingleClick = 0,
        DoubleClick = 1,
        RightClick = 2,
    }

    public enum ConditionExecuteMode
    {
        EveryTime = 0,
        OncePerDay = 1,
        OnceOnly = 2,
        LoopWhileTrue = 3,
    }

    public enum ConditionType
    {
        ImageExists = 0,
        ImageNotExists = 1,
        VariableEquals = 2,
        VariableGreater = 3,
        DateEquals = 4,
        TimeRange = 5,
        DayOfWeek = 6,
        DayOfMonth = 7,
        DateTimeRange = 8,
    }

    public enum ItemType
    {
        Image = 0,
        Loop = 1,
        LoopEnd = 2,
        Break = 3,
        End = 4,
        Jump = 5,
        CountJump = 6,
        Wait = 7,
        Label = 8,
        IfImage = 9,
        Else = 10,
        EndIf = 11,
        SetVariable = 12,
        GetVariable = 13,
        LoopUntilFound = 14,
        TimeoutJump = 15,
        TimeCondition = 16,
        ExecuteFile = 17,
        OpenUrl = 18,
        SendKeys = 19,
        KillProcess = 20,
        EmptyRow = 21,
    }

    public enum LogLevel
    {
        Info = 0,
        Warning = 1,
        Error = 2,
    }

    public enum LoopType
    {
        Forever = 0,
        Count = 1,
        UntilFail = 2,
    }

    public enum RepeatIntervalUnit
    {
        Minutes = 0,
        Hours = 1,
    }

    public enum SendKeysFocusMode
    {
        WindowFocus = 0,
        DesktopGlobal = 1,
    }

    public enum SendKeysInputType
    {
        SpecialKeys = 0,
        PlainText = 1,
    }

    public enum StepStatus
    {
        Success = 0,
        Failed = 1,
        Skipped = 2,
        Warning = 3,
    }

    public enum StrategyScheduleType
    {
        OneTime = 0,
        Daily = 1,
        Weekly = 2,
        Monthly = 3,
        Yearly = 4,
        Repeat = 5,
    }

    /// <summary>
    /// Each day owns one bit, so any set of days is a bitwise OR of them, and None is the empty set
    /// that matches no day.
    /// </summary>
    [Flags]
    public enum WeekDays
    {
        None = 0,
        Monday = 1,
        Tuesday = 2,
        Wednesday = 4,
        Thursday = 8,
        Friday = 16,
        Saturday = 32,
        Sunday = 64,
        /// <summary>
        /// These are composite masks: Weekdays is 31 (the bits 1 through 16), Weekend is 96 (32 |
        /// 64) and EveryDay is 127.
        /// </summary>
        Weekdays = Monday | Tuesday | Wednesday | Thursday | Friday,
        Weekend = Saturday | Sunday,
        EveryDay = Weekdays | Weekend,
    }

    public static class WeekDaysExtensions
    {
        /// <summary>
        /// DayOfWeek numbers Sunday as 0 and Monday through Saturday as 1 to 6, so those days shift
        /// 1 left by their value minus one (Wednesday, 3, gives 1 &lt;&lt; 2 = 4). Sunday is
        /// special-cased because 1 &lt;&lt; -1 would give int.MinValue instead of the Sunday bit
        /// 64.
        /// </summary>
        public static WeekDays FromDayOfWeek(DayOfWeek dayOfWeek)
        {
            return dayOfWeek == DayOfWeek.Sunday ? WeekDays.Sunday : (WeekDays)(1 << ((int)dayOfWeek - 1));
        }

        /// <summary>
        /// True when the set shares the day's bit. For example, Weekend contains Sunday since 96
        /// &amp; 64 is 64, while None contains no day.
        /// </summary>
        public static bool Contains(this WeekDays days, DayOfWeek dayOfWeek)
        {
            return (days & FromDayOfWeek(dayOfWeek)) != 0;
        }
    }
}
