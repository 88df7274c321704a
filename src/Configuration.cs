/*
 * Defines the plain data shapes for a saved image list, for each of its items, and for the
 * application settings. The types hold no logic beyond constructors that set starting values.
 * ImageListData owns a list of ImageItemData entries, together with list-level threshold and
 * hotkey strings. AppSettings keeps program-wide values such as the default threshold, the hotkeys
 * and the file paths of lists.
 */
using System;
using System.Collections.Generic;

namespace 图灵点击器
{
    /// <summary>
    /// 图片列表数据结构
    /// </summary>
    public class ImageListData
    {
        /// <summary>
        /// After the constructor runs this starts as an empty list rather than null.
        /// </summary>
        public List<ImageItemData> Items { get; set; }
        /// <summary>
        /// Nullable, unlike the double in AppSettings, so null marks a list that stores no
        /// threshold of its own; the constructor leaves it null.
        /// </summary>
        public double? Threshold { get; set; }
        public string Hotkey { get; set; }
        public string ScreenshotHotkey { get; set; }
        /// <summary>
        /// The constructor does not set this, so it stays DateTime.MinValue until it is assigned.
        /// </summary>
        public DateTime SaveTime { get; set; }

        /// <summary>
        /// Gives Items and both hotkey strings non-null starting values, so code reading a new
        /// instance needs no null checks for them.
        /// </summary>
        public ImageListData()
        {
            Items = new List<ImageItemData>();
            Hotkey = string.Empty;
            ScreenshotHotkey = string.Empty;
        }
    }

    /// <summary>
    /// 图片项数据
    /// </summary>
    public class ImageItemData
    {
        // 基本属性
        public string ImagePath { get; set; }
        public int WaitTime { get; set; }
        public ClickType ClickType { get; set; }
        public ItemType ItemType { get; set; }
        public LoopType LoopType { get; set; }
        public int LoopCount { get; set; }
        public string JumpTarget { get; set; }
        public string LabelName { get; set; }
        public int JumpCount { get; set; }
        public bool IsRelativePath { get; set; }

        // 条件相关属性
        public ConditionType ConditionType { get; set; }
        public string ConditionImagePath { get; set; }
        public string VariableName { get; set; }
        public string VariableValue { get; set; }
        public double CompareValue { get; set; }
        public int TimeoutMs { get; set; }
        public string TimeoutJumpTarget { get; set; }
        public DateTime TargetDate { get; set; }
        /// <summary>
        /// The start and end of the time range are kept as raw tick counts in long fields, not as
        /// DateTime or TimeSpan values.
        /// </summary>
        public long TimeRangeStartTicks { get; set; }
        public long TimeRangeEndTicks { get; set; }
        public WeekDays SelectedDays { get; set; }
        public int DayOfMonth { get; set; }
        public DateTime DateTimeRangeStart { get; set; }
        public DateTime DateTimeRangeEnd { get; set; }
        public ConditionExecuteMode ExecuteMode { get; set; }
        public int TargetHour { get; set; }
        public int TargetMinute { get; set; }
        public bool UseTimeOfDay { get; set; }
        public bool UseRepeatStartTime { get; set; }
        public bool UseRepeatEndTime { get; set; }

        // 应用程序相关属性
        public string ExecuteFilePath { get; set; }
        public string ExecuteArguments { get; set; }
        public string ExecuteWorkingDir { get; set; }
        public AppProcessWindowStyle WindowStyle { get; set; }
        public bool WaitForExit { get; set; }
        public int ExecuteTimeout { get; set; }

        // Url相关属性
        public string Url { get; set; }
        public bool UrlWaitForClose { get; set; }
        public AppProcessWindowStyle UrlWindowStyle { get; set; }

        // 按键相关属性
        public string KeysToSend { get; set; }
        public int KeyDelay { get; set; }
        public SendKeysFocusMode KeysFocusMode { get; set; }
        public SendKeysInputType KeysInputType { get; set; }

        // 结束进程相关属性
        public string ProcessName { get; set; }
        public bool KillAllInstances { get; set; }

        // 自定义浏览器属性
        public string CustomBrowserPath { get; set; }
        public bool UseCustomBrowser { get; set; }

        /// <summary>
        /// Sets every string property to string.Empty, so none is null on a new item. Numbers keep
        /// zero, flags false, DateTime fields DateTime.MinValue and enum fields their zero value.
        /// </summary>
        public ImageItemData()
        {
            ImagePath = string.Empty;
            JumpTarget = string.Empty;
            LabelName = string.Empty;
            ConditionImagePath = string.Empty;
            VariableName = string.Empty;
            VariableValue = string.Empty;
            TimeoutJumpTarget = string.Empty;
            ExecuteFilePath = string.Empty;
            ExecuteArguments = string.Empty;
            ExecuteWorkingDir = string.Empty;
            Url = string.Empty;
            KeysToSend = string.Empty;
            ProcessName = string.Empty;
            CustomBrowserPath = string.Empty;
        }
    }

    /// <summary>
    /// 应用设置
    /// </summary>
    public class AppSettings
    {
        public double Threshold { get; set; }
        public string Hotkey { get; set; }
        public string ScreenshotHotkey { get; set; }
        public bool AutoRunEnabled { get; set; }
        public string LastListFilePath { get; set; }
        public bool AutoLoadDefaultList { get; set; }
        public string DefaultListFilePath { get; set; }
        public DateTime LastSaveTime { get; set; }
        public bool StartupWithWindows { get; set; }

        /// <summary>
        /// Fills in the defaults a fresh settings object starts with, while the boolean flags stay
        /// false and LastSaveTime stays DateTime.MinValue.
        /// </summary>
        public AppSettings()
        {
            // Non-null default, in contrast to the nullable threshold on ImageListData.
            Threshold = 0.8;
            // Hotkeys are plain strings written as modifier and key joined by a plus sign.
            Hotkey = "Ctrl+Q";
            ScreenshotHotkey = "Ctrl+W";
            LastListFilePath = string.Empty;
            DefaultListFilePath = string.Empty;
        }
    }
}
