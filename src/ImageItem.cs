/*
 * Models one step of an automation script as a bindable object. One class holds the settings for
 * every step kind, and the ItemType value decides which of them the display strings and the
 * thumbnail loader read. Each property setter stores its field, then raises PropertyChanged for
 * that property and for the derived strings built from it, such as DisplayName, ExtraFlagsDisplay
 * and HasExtraFlags, so bound views re-read them. Setters for file paths and for the step kind
 * call LoadThumbnail. LoadThumbnail picks the path that fits the current kind and fills the
 * Thumbnail and FullImage bitmaps. LastExecuteDate and HasExecutedOnce hold per-run state that
 * ResetConditionState returns to its never-run values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace 图灵点击器
{
    /// <summary>
    /// Implements INotifyPropertyChanged so bindings refresh when fields change, and IDisposable so
    /// the two bitmaps can be dropped. Most derived strings are computed fresh on every read and
    /// are never cached. Correct notifications therefore depend only on each setter naming the
    /// derived properties that read its field.
    /// </summary>
    public class ImageItem : INotifyPropertyChanged, IDisposable
    {
        #region 私有字段
        /// <summary>
        /// Position of the step, set from outside. Its setter raises only Index, because no display
        /// string here reads it.
        /// </summary>
        private int _index;
        /// <summary>
        /// Thumbnail is decoded at 40 by 40 pixels, and FullImage is the full-size decode of the
        /// same file or icon. Both are frozen after loading. Both stay null when no usable file is
        /// found.
        /// </summary>
        private BitmapImage _thumbnail;
        private BitmapImage _fullImage;
        /// <summary>
        /// Set by Dispose so that a second Dispose call does nothing.
        /// </summary>
        private bool _disposed = false;
        private string _imagePath = string.Empty;
        /// <summary>
        /// Milliseconds. What it means depends on the kind, as WaitTimeTooltip shows. For Image it
        /// is the pause after recognition, for Wait it is the pause length, and for LoopUntilFound
        /// it is the interval between checks.
        /// </summary>
        private int _waitTime = 1000;
        private ClickType _clickType = ClickType.SingleClick;
        private int _jumpCount = 1;
        /// <summary>
        /// Counter kept next to JumpCount. Its setter raises only its own name, so changes to it
        /// never touch DisplayName or the flag strings.
        /// </summary>
        private int _currentJumpCount = 0;
        private ItemType _itemType = ItemType.Image;
        private LoopType _loopType = LoopType.Count;
        /// <summary>
        /// Shown only when _loopType is Count, for example as the count in LoopTypeDisplay and in
        /// the Loop flag text.
        /// </summary>
        private int _loopCount = 1;
        private string _jumpTarget = string.Empty;
        private string _labelName = string.Empty;
        /// <summary>
        /// One field serves two groups of kinds. Image and variable conditions are read for
        /// IfImage, and date and time conditions are read for TimeCondition.
        /// </summary>
        private ConditionType _conditionType = ConditionType.ImageExists;
        private string _conditionImagePath = string.Empty;
        /// <summary>
        /// Besides holding a variable name, this field marks condition items: when it equals the
        /// exact text HasElse, the flag and tooltip strings report an Else branch.
        /// </summary>
        private string _variableName = string.Empty;
        private string _variableValue = string.Empty;
        /// <summary>
        /// Printed with default double formatting, so 3 shows as 3 and 2.5 shows as 2.5 in
        /// condition texts.
        /// </summary>
        private double _compareValue;

        // 时间条件字段
        private DateTime _targetDate = DateTime.Today;
        /// <summary>
        /// The default window is 09:00 to 18:00. Only the hour and minute parts are ever printed,
        /// through the hh\:mm format.
        /// </summary>
        private TimeSpan _timeRangeStart = new TimeSpan(9, 0, 0);
        private TimeSpan _timeRangeEnd = new TimeSpan(18, 0, 0);
        /// <summary>
        /// The default is the EveryDay value, which both weekday formatters turn into a single
        /// shortcut label instead of a list of days.
        /// </summary>
        private WeekDays _selectedDays = WeekDays.EveryDay;
        private int _dayOfMonth = 1;
        /// <summary>
        /// These defaults are evaluated when the object is built. A fresh item therefore covers the
        /// seven days starting at its creation moment, to the minute.
        /// </summary>
        private DateTime _dateTimeRangeStart = DateTime.Now;
        private DateTime _dateTimeRangeEnd = DateTime.Now.AddDays(7);
        private ConditionExecuteMode _executeMode = ConditionExecuteMode.EveryTime;
        /// <summary>
        /// MinValue stands for "never executed", because it sorts before any real date.
        /// ResetConditionState puts this value back.
        /// </summary>
        private DateTime _lastExecuteDate = DateTime.MinValue;
        private bool _hasExecutedOnce;

        // 超时、执行文件、网址、按键和结束进程字段
        private int _timeoutMs = 0;
        private string _timeoutJumpTarget = string.Empty;
        private string _executeFilePath = string.Empty;
        private string _executeArguments = string.Empty;
        private string _executeWorkingDir = string.Empty;
        private AppProcessWindowStyle _windowStyle = AppProcessWindowStyle.Normal;
        private bool _waitForExit = true;
        /// <summary>
        /// Seconds, unlike _timeoutMs, which is milliseconds. The flag texts add the seconds unit,
        /// and a value of 0 hides the timeout entry.
        /// </summary>
        private int _executeTimeout = 0;
        private string _url = string.Empty;
        /// <summary>
        /// When true, the OpenUrl flag and tooltip say that execution waits for the browser to
        /// close. When false, they say execution continues at once.
        /// </summary>
        private bool _urlWaitForClose = false;
        private AppProcessWindowStyle _urlWindowStyle = AppProcessWindowStyle.Normal;
        private string _customBrowserPath = string.Empty;
        private bool _useCustomBrowser = false;
        private string _keysToSend = string.Empty;
        /// <summary>
        /// Milliseconds between keys. A value of 0 or less leaves the interval out of both SendKeys
        /// flag strings.
        /// </summary>
        private int _keyDelay = 50;
        private SendKeysFocusMode _keysFocusMode = SendKeysFocusMode.WindowFocus;
        private SendKeysInputType _keysInputType = SendKeysInputType.PlainText;
        private string _processName = string.Empty;
        private bool _killAllInstances = false;
        private bool _useRepeatStartTime;
        private bool _useRepeatEndTime;

        /// <summary>
        /// Read only while _useTimeOfDay is true. Each value is formatted with two digits, so 7 and
        /// 5 print as 07:05. Neither value is range-checked here.
        /// </summary>
        private int _targetHour = 0;
        private int _targetMinute = 0;
        private bool _useTimeOfDay = false;
        #endregion

        #region 构造函数
        /// <summary>
        /// Builds an Image step. Fields are written directly, so no change events fire before
        /// anyone can subscribe. The load then runs once with the given path.
        /// </summary>
        public ImageItem(string path, int waitTime, ClickType clickType = ClickType.SingleClick)
        {
            _itemType = ItemType.Image;
            _imagePath = path;
            _waitTime = waitTime;
            _clickType = clickType;
            LoadThumbnail();
        }

        /// <summary>
        /// Builds an empty step of any kind. Every path field still holds its empty default here,
        /// so the load finds no file and both bitmaps stay null until a path setter runs.
        /// </summary>
        public ImageItem(ItemType itemType)
        {
            _itemType = itemType;
            if (NeedsThumbnail())
                LoadThumbnail();
        }
        #endregion

        #region 公共属性
        /// <summary>
        /// Chooses a row tint by step group. Each read for the tinted groups returns a newly built
        /// brush. Empty rows get solid white, and all other kinds get a transparent brush so the
        /// list's own background shows through. Among the setters, only ItemType raises this
        /// property.
        /// </summary>
        public System.Windows.Media.Brush RowBackgroundColor
        {
            get
            {
                switch (_itemType)
                {
                    case ItemType.Loop:
                    case ItemType.LoopEnd:
                    case ItemType.Break:
                        // 浅蓝色 - 循环相关
                        return new SolidColorBrush(System.Windows.Media.Color.FromRgb(227, 242, 253));

                    case ItemType.Jump:
                    case ItemType.CountJump:
                    case ItemType.Label:
                        // 浅棕色 - 跳转相关
                        return new SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 230, 211));

                    case ItemType.IfImage:
                    case ItemType.Else:
                    case ItemType.EndIf:
                    case ItemType.TimeCondition:
                        // 浅粉色 - 条件判断相关
                        return new SolidColorBrush(System.Windows.Media.Color.FromRgb(253, 227, 227));

                    case ItemType.EmptyRow:
                        // 白色 - 空行
                        return System.Windows.Media.Brushes.White;

                    default:
                        // 其他项目：使用默认背景（灰白相间）
                        return System.Windows.Media.Brushes.Transparent;
                }
            }
        }

        /// <summary>
        /// Stores a flag and raises only its own name. No display string in this class reads it or
        /// UseRepeatEndTime.
        /// </summary>
        public bool UseRepeatStartTime
        {
            get => _useRepeatStartTime;
            set { _useRepeatStartTime = value; OnPropertyChanged("UseRepeatStartTime"); }
        }
        public bool UseRepeatEndTime
        {
            get => _useRepeatEndTime;
            set { _useRepeatEndTime = value; OnPropertyChanged("UseRepeatEndTime"); }
        }

        /// <summary>
        /// Raises DisplayName and the flag strings. The time part is appended to DateEquals,
        /// DayOfWeek and DayOfMonth texts whenever UseTimeOfDay is on.
        /// </summary>
        public int TargetHour
        {
            get => _targetHour;
            set
            {
                _targetHour = value;
                OnPropertyChanged("TargetHour");
                OnPropertyChanged("DisplayName");
                OnPropertyChanged("ExtraFlagsDisplay");
                OnPropertyChanged("HasExtraFlags");
            }
        }

        public int TargetMinute
        {
            get => _targetMinute;
            set
            {
                _targetMinute = value;
                OnPropertyChanged("TargetMinute");
                OnPropertyChanged("DisplayName");
                OnPropertyChanged("ExtraFlagsDisplay");
                OnPropertyChanged("HasExtraFlags");
            }
        }

        /// <summary>
        /// Switches the HH:mm suffix on or off in both time-condition formatters. It does not
        /// change TimeRange or DateTimeRange texts, which print their own times.
        /// </summary>
        public bool UseTimeOfDay
        {
            get => _useTimeOfDay;
            set
            {
                _useTimeOfDay = value;
                OnPropertyChanged("UseTimeOfDay");
                OnPropertyChanged("DisplayName");
                OnPropertyChanged("ExtraFlagsDisplay");
                OnPropertyChanged("HasExtraFlags");
            }
        }

        /// <summary>
        /// Feeds the CountJump texts. For example, a count of 3 with target A shows 3 and an arrow
        /// pointing to A in both DisplayName and the flag string.
        /// </summary>
        public int JumpCount
        {
            get => _jumpCount;
            set
            {
                _jumpCount = value;
                OnPropertyChanged("JumpCount");
                OnPropertyChanged("DisplayName");
                OnPropertyChanged("ExtraFlagsDisplay");
                OnPropertyChanged("HasExtraFlags");
            }
        }

        public int CurrentJumpCount
        {
            get => _currentJumpCount;
            set
            {
                _currentJumpCount = value;
                OnPropertyChanged("CurrentJumpCount");
            }
        }

        /// <summary>
        /// Shown in the OpenUrl flags only while UseCustomBrowser is true and this path is
        /// non-empty. The flag string shows only the file name, and the tooltip shows the whole
        /// path.
        /// </summary>
        public string CustomBrowserPath
        {
            get => _customBrowserPath;
            set
            {
                _customBrowserPath = value;
                OnPropertyChanged("CustomBrowserPath");
                OnPropertyChanged("DisplayName");
                OnPropertyChanged("ExtraFlagsDisplay");
                OnPropertyChanged("HasExtraFlags");
            }
        }

        public bool UseCustomBrowser
        {
            get => _useCustomBrowser;
            set
            {
                _useCustomBrowser = value;
                OnPropertyChanged("UseCustomBrowser");
                OnPropertyChanged("DisplayName");
                OnPropertyChanged("ExtraFlagsDisplay");
                OnPropertyChanged("HasExtraFlags");
            }
        }

        /// <summary>
        /// Returns a kind-specific description of what _waitTime means. Kinds that do not use it
        /// get a fixed notice.
        /// </summary>
        public string WaitTimeTooltip
        {
            get
            {
                if (_itemType == ItemType.Image)
                    return $"识别后等待: {_waitTime}ms";
                else if (_itemType == ItemType.Wait)
                    return $"等待时间: {_waitTime}ms";
                else if (_itemType == ItemType.LoopUntilFound)
                    return $"检查间隔: {_waitTime}ms";
                else
                    return "此项目不使用等待时间";
            }
        }

        /// <summary>
        /// Only Image steps use a click type. For them this returns ClickTypeDisplay, and every
        /// other kind gets a fixed notice.
        /// </summary>
        public string ClickTypeTooltip
        {
            get
            {
                if (_itemType == ItemType.Image)
                    return $"点击类型: {ClickTypeDisplay}";
                else
                    return "此项目不使用点击类型";
            }
        }

        /// <summary>
        /// 图像路径
        /// </summary>
        public string ImagePath
        {
            get { return _imagePath; }
            // The equality guard means assigning the same path neither raises events nor reloads
            // the bitmap. RefreshThumbnail is the way to reload a file that changed on disk at the
            // same path.
            set
            {
                if (_imagePath != value)
                {
                    _imagePath = value;
                    OnPropertyChanged(nameof(ImagePath));
                    OnPropertyChanged(nameof(DisplayName));
                    OnPropertyChanged(nameof(ExtraFlagsDisplay));
                    OnPropertyChanged(nameof(HasExtraFlags));
                    // For IfImage the loader reads ConditionImagePath rather than this field, so
                    // this reload shows the condition image, not ImagePath.
                    if (NeedsThumbnail())
                        LoadThumbnail();
                }
            }
        }

        /// <summary>
        /// 额外标记显示
        /// </summary>
        public string ExtraFlagsDisplay
        {
            // Builds a short list of settings for the current kind and joins the parts with " | ".
            // The kinds without a case here (LoopEnd, Break, End, Else, EndIf, GetVariable and
            // EmptyRow) add nothing, so they yield an empty string and HasExtraFlags is false for
            // them.
            get
            {
                List<string> flags = new List<string>();

                switch (_itemType)
                {
                    case ItemType.Image:
                        // The wait part is added only when it is positive, but a click label is
                        // always added. For example, 500 ms with RightClick gives the wait entry
                        // and the right-click label separated by " | ".
                        if (_waitTime > 0)
                            flags.Add($"等待:{_waitTime}ms");
                        string clickText = "";
                        switch (_clickType)
                        {
                            case ClickType.DoubleClick: clickText = "双击"; break;
                            case ClickType.RightClick: clickText = "右键"; break;
                            default: clickText = "单击"; break;
                        }
                        flags.Add(clickText);
                        break;

                    case ItemType.Wait:
                        flags.Add($"等待:{_waitTime}ms");
                        break;

                    case ItemType.Loop:
                        // A LoopType value outside the three shown cases adds no part at all.
                        switch (_loopType)
                        {
                            case LoopType.Count:
                                flags.Add($"循环次数:{_loopCount}");
                                break;
                            case LoopType.Forever:
                                flags.Add("无限循环");
                                break;
                            case LoopType.UntilFail:
                                flags.Add("直到失败");
                                break;
                        }
                        break;

                    case ItemType.Jump:
                        if (!string.IsNullOrEmpty(_jumpTarget))
                            flags.Add($"目标:{_jumpTarget}");
                        break;

                    // With an empty target, only the count is shown. Otherwise the count and
                    // target are combined into a single part.
                    case ItemType.CountJump:
                        if (!string.IsNullOrEmpty(_jumpTarget))
                            flags.Add($"跳转次数:{_jumpCount} → {_jumpTarget}");
                        else
                            flags.Add($"跳转次数:{_jumpCount}");
                        break;

                    case ItemType.Label:
                        if (!string.IsNullOrEmpty(_labelName))
                            flags.Add($"标签:{_labelName}");
                        break;

                    case ItemType.IfImage:
                        string conditionText = "";
                        // The two image conditions and the two variable conditions get specific
                        // text. Any other condition type, such as the date kinds, falls back to
                        // the enum member's name.
                        switch (_conditionType)
                        {
                            case ConditionType.ImageExists:
                                conditionText = "图像存在";
                                break;
                            case ConditionType.ImageNotExists:
                                conditionText = "图像不存在";
                                break;
                            case ConditionType.VariableEquals:
                                conditionText = $"变量 {_variableName} = {_compareValue}";
                                break;
                            case ConditionType.VariableGreater:
                                conditionText = $"变量 {_variableName} > {_compareValue}";
                                break;
                            default:
                                conditionText = _conditionType.ToString();
                                break;
                        }
                        flags.Add(conditionText);

                        string modeText = "";
                        // The default branch covers EveryTime as well as any unlisted mode, so one
                        // of four labels is always added.
                        switch (_executeMode)
                        {
                            case ConditionExecuteMode.OncePerDay: modeText = "每天一次"; break;
                            case ConditionExecuteMode.OnceOnly: modeText = "仅一次"; break;
                            case ConditionExecuteMode.LoopWhileTrue: modeText = "循环模式"; break;
                            default: modeText = "每次满足"; break;
                        }
                        flags.Add(modeText);

                        // The VariableName field doubles as the Else marker here; see
                        // _variableName.
                        if (_variableName == "HasElse")
                            flags.Add("有Else分支");
                        break;

                    case ItemType.TimeCondition:
                        // The short time text can be empty, for example for DayOfWeek with no
                        // single day selected and no time of day set. In that case it is skipped
                        // rather than added as a blank part.
                        string timeText = GetTimeConditionShortDisplay();
                        if (!string.IsNullOrEmpty(timeText))
                            flags.Add(timeText);
                        string timeModeText = "";
                        switch (_executeMode)
                        {
                            case ConditionExecuteMode.OncePerDay: timeModeText = "每天一次"; break;
                            case ConditionExecuteMode.OnceOnly: timeModeText = "仅一次"; break;
                            case ConditionExecuteMode.LoopWhileTrue: timeModeText = "循环模式"; break;
                            default: timeModeText = "每次满足"; break;
                        }
                        flags.Add(timeModeText);

                        if (_variableName == "HasElse")
                            flags.Add("有Else分支");
                        break;

                    case ItemType.SetVariable:
                        if (!string.IsNullOrEmpty(_variableName))
                            flags.Add($"{_variableName} = {_variableValue}");
                        break;

                    case ItemType.LoopUntilFound:
                        // The timeout has three outcomes. A positive value prints the
                        // milliseconds, exactly 0 prints the never-times-out label, and a negative
                        // value adds nothing.
                        if (_waitTime > 0)
                            flags.Add($"间隔:{_waitTime}ms");
                        if (_timeoutMs > 0)
                            flags.Add($"超时:{_timeoutMs}ms");
                        else if (_timeoutMs == 0)
                            flags.Add("永不超时");
                        break;

                    case ItemType.TimeoutJump:
                        if (_timeoutMs > 0)
                            flags.Add($"超时:{_timeoutMs}ms");
                        if (!string.IsNullOrEmpty(_timeoutJumpTarget))
                            flags.Add($"跳转到:{_timeoutJumpTarget}");
                        break;

                    case ItemType.ExecuteFile:
                        // The wait-or-not part is always present. The window style part is added
                        // only for the four listed styles, because any other value leaves the text
                        // empty.
                        flags.Add(_waitForExit ? "等待退出" : "不等待");
                        if (_executeTimeout > 0)
                            flags.Add($"超时:{_executeTimeout}s");
                        string windowStyleText = "";
                        switch (_windowStyle)
                        {
                            case AppProcessWindowStyle.Normal: windowStyleText = "正常窗口"; break;
                            case AppProcessWindowStyle.Hidden: windowStyleText = "隐藏窗口"; break;
                            case AppProcessWindowStyle.Minimized: windowStyleText = "最小化"; break;
                            case AppProcessWindowStyle.Maximized: windowStyleText = "最大化"; break;
                        }
                        if (!string.IsNullOrEmpty(windowStyleText))
                            flags.Add(windowStyleText);
                        if (!string.IsNullOrEmpty(_executeArguments))
                        {
                            // Arguments longer than 20 characters are cut to their first 20 plus
                            // "...". A 25-character argument string therefore shows as 23
                            // characters.
                            string shortArgs = _executeArguments.Length > 20 ? _executeArguments.Substring(0, 20) + "..." : _executeArguments;
                            flags.Add($"参数:{shortArgs}");
                        }
                        break;

                    case ItemType.OpenUrl:
                        flags.Add(_urlWaitForClose ? "等待关闭" : "不等待");
                        string urlWindowStyleText = "";
                        switch (_urlWindowStyle)
                        {
                            case AppProcessWindowStyle.Normal: urlWindowStyleText = "正常窗口"; break;
                            case AppProcessWindowStyle.Hidden: urlWindowStyleText = "隐藏窗口"; break;
                            case AppProcessWindowStyle.Minimized: urlWindowStyleText = "最小化"; break;
                            case AppProcessWindowStyle.Maximized: urlWindowStyleText = "最大化"; break;
                        }
                        if (!string.IsNullOrEmpty(urlWindowStyleText))
                            flags.Add(urlWindowStyleText);
                        if (_useCustomBrowser && !string.IsNullOrEmpty(_customBrowserPath))
                        {
                            // Only the browser's file name is shown. A name longer than 15
                            // characters is cut to 12 plus "...", so the part never exceeds 15
                            // characters. A 20-character name becomes its first 12 characters with
                            // the ellipsis.
                            string shortPath = Path.GetFileName(_customBrowserPath);
                            if (shortPath.Length > 15) shortPath = shortPath.Substring(0, 12) + "...";
                            flags.Add($"浏览器:{shortPath}");
                        }
                        break;

                    case ItemType.SendKeys:
                        // The two mode labels are always added. Any focus mode other than
                        // DesktopGlobal counts as window mode, and any input type other than
                        // PlainText counts as key codes.
                        flags.Add(_keysFocusMode == SendKeysFocusMode.DesktopGlobal ? "全局模式" : "窗口模式");
                        flags.Add(_keysInputType == SendKeysInputType.PlainText ? "纯文本" : "按键码");
                        if (_keyDelay > 0)
                            flags.Add($"间隔:{_keyDelay}ms");
                        if (!string.IsNullOrEmpty(_keysToSend))
                        {
                            // The same 15-to-12 rule as the browser name applies here. Plain text
                            // is wrapped in double quotes, and key codes get a prefix label
                            // instead.
                            string shortContent = _keysToSend.Length > 15 ? _keysToSend.Substring(0, 12) + "..." : _keysToSend;
                            if (_keysInputType == SendKeysInputType.PlainText)
                                flags.Add($"\"{shortContent}\"");
                            else
                                flags.Add($"按键:{shortContent}");
                        }
                        break;

                    case ItemType.KillProcess:
                        if (!string.IsNullOrEmpty(_processName))
                            flags.Add($"进程:{_processName}");
                        if (_killAllInstances)
                            flags.Add("结束所有实例");
                        break;
                }

                // Returns an empty string rather than null when no part was added. HasExtraFlags
                // depends on that.
                return flags.Count > 0 ? string.Join(" | ", flags.ToArray()) : "";
            }
        }

        /// <summary>
        /// 额外标记的提示信息
        /// </summary>
        public string ExtraFlagsTooltip
        {
            // Builds a longer, newline-separated description for the same kinds as
            // ExtraFlagsDisplay, with an icon at the start of each line. Among the setters here,
            // only ItemType raises a change notice for this property.
            get
            {
                List<string> tooltips = new List<string>();

                switch (_itemType)
                {
                    case ItemType.Image:
                        if (_waitTime > 0)
                            tooltips.Add($"⏱ 识别后等待: {_waitTime}ms");

                        string clickTypeText = "";
                        switch (_clickType)
                        {
                            case ClickType.SingleClick: clickTypeText = "单击"; break;
                            case ClickType.DoubleClick: clickTypeText = "双击"; break;
                            case ClickType.RightClick: clickTypeText = "右键单击"; break;
                            default: clickTypeText = "单击"; break;
                        }
                        tooltips.Add($"🖱 点击类型: {clickTypeText}");
                        break;

                    case ItemType.Wait:
                        tooltips.Add($"⏱ 等待时间: {_waitTime}ms");
                        break;

                    case ItemType.Loop:
                        string loopTypeText = "";
                        switch (_loopType)
                        {
                            case LoopType.Count: loopTypeText = $"循环次数: {_loopCount} 次"; break;
                            case LoopType.Forever: loopTypeText = "无限循环（不会自动退出）"; break;
                            case LoopType.UntilFail: loopTypeText = "直到循环内图像识别失败时退出"; break;
                            default: loopTypeText = "未知循环类型"; break;
                        }
                        tooltips.Add($"🔁 {loopTypeText}");
                        break;

                    case ItemType.CountJump:
                        tooltips.Add($"🔢 跳转次数: {_jumpCount} 次");
                        if (!string.IsNullOrEmpty(_jumpTarget))
                            tooltips.Add($"🎯 跳转目标: {_jumpTarget}");
                        break;

                    case ItemType.Jump:
                        if (!string.IsNullOrEmpty(_jumpTarget))
                            tooltips.Add($"🎯 跳转目标: {_jumpTarget}");
                        // A plain Jump always adds this warning line, even when no target is set.
                        tooltips.Add("⚠ 普通跳转会无限循环，建议使用计数跳转");
                        break;

                    case ItemType.Label:
                        if (!string.IsNullOrEmpty(_labelName))
                            tooltips.Add($"🏷 标签名称: {_labelName}");
                        break;

                    case ItemType.IfImage:
                        string conditionText = "";
                        switch (_conditionType)
                        {
                            case ConditionType.ImageExists:
                                // Only the file name of the condition image is shown.
                                // Path.GetFileName returns an empty string for an empty path, so
                                // an unset image leaves the label with nothing after it.
                                conditionText = $"检测图像是否存在: {Path.GetFileName(_conditionImagePath)}";
                                break;
                            case ConditionType.ImageNotExists:
                                conditionText = $"检测图像是否不存在: {Path.GetFileName(_conditionImagePath)}";
                                break;
                            case ConditionType.VariableEquals:
                                conditionText = $"变量 [{_variableName}] 等于 {_compareValue}";
                                break;
                            case ConditionType.VariableGreater:
                                conditionText = $"变量 [{_variableName}] 大于 {_compareValue}";
                                break;
                            default:
                                conditionText = "未知条件";
                                break;
                        }
                        tooltips.Add($"📋 条件: {conditionText}");

                        string modeText = "";
                        switch (_executeMode)
                        {
                            case ConditionExecuteMode.OncePerDay:
                                modeText = $"每天只执行一次";
                                break;
                            case ConditionExecuteMode.OnceOnly:
                                modeText = $"整个脚本周期只执行一次";
                                break;
                            case ConditionExecuteMode.LoopWhileTrue:
                                modeText = "条件满足时循环执行";
                                break;
                            default:
                                modeText = "每次满足";
                                break;
                        }
                        tooltips.Add($"⚙ 执行模式: {modeText}");

                        if (_variableName == "HasElse")
                            tooltips.Add("📌 条件不满足时执行 Else 分支");
                        break;

                    case ItemType.TimeCondition:
                        string tConditionText = GetTimeConditionShortDisplay();
                        tooltips.Add($"📅 时间条件: {tConditionText}");

                        string tModeText = "";
                        switch (_executeMode)
                        {
                            case ConditionExecuteMode.OncePerDay:
                                tModeText = $"每天只执行一次";
                                break;
                            case ConditionExecuteMode.OnceOnly:
                                tModeText = $"整个脚本周期只执行一次";
                                break;
                            case ConditionExecuteMode.LoopWhileTrue:
                                tModeText = "条件满足时循环执行";
                                break;
                            default:
                                tModeText = "每次满足";
                                break;
                        }
                        tooltips.Add($"⚙ 执行模式: {tModeText}");

                        if (_variableName == "HasElse")
                            tooltips.Add("📌 条件不满足时执行 Else 分支");
                        break;

                    case ItemType.SetVariable:
                        if (!string.IsNullOrEmpty(_variableName))
                            tooltips.Add($"📊 变量: {_variableName} = {_variableValue}");
                        break;

                    case ItemType.LoopUntilFound:
                        if (!string.IsNullOrEmpty(_imagePath))
                            tooltips.Add($"🔍 目标图像: {Path.GetFileName(_imagePath)}");
                        if (_waitTime > 0)
                            tooltips.Add($"⏱ 检查间隔: {_waitTime}ms");
                        // This follows the same three-way timeout rule as the flag string:
                        // positive values print, 0 prints never, and negative values add no line.
                        if (_timeoutMs > 0)
                            tooltips.Add($"⏱ 超时时间: {_timeoutMs}ms");
                        else if (_timeoutMs == 0)
                            tooltips.Add($"⏱ 超时时间: 永不超时");
                        break;

                    case ItemType.TimeoutJump:
                        if (!string.IsNullOrEmpty(_imagePath))
                            tooltips.Add($"🔍 检测图像: {Path.GetFileName(_imagePath)}");
                        if (_timeoutMs > 0)
                            tooltips.Add($"⏱ 超时时间: {_timeoutMs}ms");
                        if (!string.IsNullOrEmpty(_timeoutJumpTarget))
                            tooltips.Add($"🎯 超时跳转: {_timeoutJumpTarget}");
                        break;

                    case ItemType.ExecuteFile:
                        if (!string.IsNullOrEmpty(_executeFilePath))
                            tooltips.Add($"📁 文件: {Path.GetFileName(_executeFilePath)}");
                        if (!string.IsNullOrEmpty(_executeArguments))
                            tooltips.Add($"📝 参数: {_executeArguments}");
                        tooltips.Add(_waitForExit ? "✓ 等待程序执行完毕后继续" : "✗ 不等待程序执行，启动后立即继续");
                        if (_executeTimeout > 0)
                            tooltips.Add($"⏱ 超时: {_executeTimeout}秒");
                        // Unlike the flag string, the default branch here labels any unlisted
                        // style as a normal window, so a style line is always present.
                        string windowStyleText = "";
                        switch (_windowStyle)
                        {
                            case AppProcessWindowStyle.Hidden: windowStyleText = "隐藏窗口"; break;
                            case AppProcessWindowStyle.Minimized: windowStyleText = "最小化启动"; break;
                            case AppProcessWindowStyle.Maximized: windowStyleText = "最大化启动"; break;
                            default: windowStyleText = "正常窗口"; break;
                        }
                        tooltips.Add($"🪟 窗口样式: {windowStyleText}");
                        break;

                    case ItemType.OpenUrl:
                        if (!string.IsNullOrEmpty(_url))
                            tooltips.Add($"🌐 网址: {_url}");
                        tooltips.Add(_urlWaitForClose ? "✓ 等待浏览器窗口关闭后继续" : "✗ 打开后立即继续执行");
                        string urlWindowStyleText = "";
                        switch (_urlWindowStyle)
                        {
                            case AppProcessWindowStyle.Hidden: urlWindowStyleText = "隐藏窗口"; break;
                            case AppProcessWindowStyle.Minimized: urlWindowStyleText = "最小化打开"; break;
                            case AppProcessWindowStyle.Maximized: urlWindowStyleText = "最大化打开"; break;
                            default: urlWindowStyleText = "正常窗口"; break;
                        }
                        tooltips.Add($"🪟 窗口样式: {urlWindowStyleText}");
                        if (_useCustomBrowser && !string.IsNullOrEmpty(_customBrowserPath))
                            tooltips.Add($"🌐 自定义浏览器: {_customBrowserPath}");
                        break;

                    case ItemType.SendKeys:
                        tooltips.Add(_keysFocusMode == SendKeysFocusMode.DesktopGlobal ?
                                    "🌍 全局模式 - 无需激活窗口，直接发送按键" :
                                    "🪟 窗口焦点模式 - 先激活当前窗口再发送按键");

                        tooltips.Add(_keysInputType == SendKeysInputType.PlainText ?
                                    "📝 纯文本模式 - 直接发送文字内容" :
                                    "⌨\uFE0F 按键码模式 - 使用按键代码发送特殊功能");

                        if (_keyDelay > 0)
                            tooltips.Add($"⏱ 按键间隔: {_keyDelay}ms");

                        if (!string.IsNullOrEmpty(_keysToSend))
                        {
                            // This uses a longer limit than the flag string. Text over 50
                            // characters keeps its first 47 plus "...", so the line stays at 50
                            // characters at most.
                            string content = _keysToSend.Length > 50 ?
                                            _keysToSend.Substring(0, 47) + "..." :
                                            _keysToSend;
                            tooltips.Add($"📤 发送内容: {content}");
                        }
                        break;

                    case ItemType.KillProcess:
                        if (!string.IsNullOrEmpty(_processName))
                            tooltips.Add($"🔪 进程名称: {_processName}");
                        // Always adds one of two lines, so the tooltip tells whether all matching
                        // processes or only the first one found are ended.
                        if (_killAllInstances)
                            tooltips.Add("⚠ 结束所有同名进程实例");
                        else
                            tooltips.Add($"仅结束第一个找到的进程");
                        break;
                }

                return tooltips.Count > 0 ? string.Join("\n", tooltips.ToArray()) : "";
            }
        }

        /// <summary>
        /// Rebuilds the whole ExtraFlagsDisplay string on every read. The setters raise this
        /// property alongside that string for this reason.
        /// </summary>
        public bool HasExtraFlags
        {
            get
            {
                return !string.IsNullOrEmpty(ExtraFlagsDisplay);
            }
        }

        public int WaitTime
        {
            get { return _waitTime; }
            // Guarded like ImagePath, so repeated equal values raise nothing. When the value
            // changes, it raises the tooltip and the flag strings that print the milliseconds.
            set
            {
                if (_waitTime != value)
                {
                    _waitTime = value;
                    OnPropertyChanged(nameof(WaitTime));
                    OnPropertyChanged(nameof(WaitTimeTooltip));
                    OnPropertyChanged(nameof(DisplayName));
                    OnPropertyChanged(nameof(ExtraFlagsDisplay));
                    OnPropertyChanged(nameof(HasExtraFlags));
                }
            }
        }

        public ClickType ClickType
        {
            get { return _clickType; }
            // Raises ClickTypeDisplay and ClickTypeTooltip as well, because both read _clickType.
            set
            {
                if (_clickType != value)
                {
                    _clickType = value;
                    OnPropertyChanged(nameof(ClickType));
                    OnPropertyChanged(nameof(ClickTypeDisplay));
                    OnPropertyChanged(nameof(ClickTypeTooltip));
                    OnPropertyChanged(nameof(DisplayName));
                    OnPropertyChanged(nameof(ExtraFlagsDisplay));
                    OnPropertyChanged(nameof(HasExtraFlags));
                }
            }
        }

        /// <summary>
        /// Any value other than the three named types shows as a single click, matching the default
        /// branch in ExtraFlagsDisplay.
        /// </summary>
        public string ClickTypeDisplay
        {
            get
            {
                switch (_clickType)
                {
                    case ClickType.SingleClick: return "单击";
                    case ClickType.DoubleClick: return "双击";
                    case ClickType.RightClick: return "右键";
                    default: return "单击";
                }
            }
        }

        public ItemType ItemType
        {
            get { return _itemType; }
            // Has no equality guard, so every assignment raises all derived names, including
            // RowBackgroundColor and ExtraFlagsTooltip. It then reloads the bitmap, because the
            // kind decides which path field LoadThumbnail reads.
            set
            {
                _itemType = value;
                OnPropertyChanged("ItemType");
                OnPropertyChanged("DisplayName");
                OnPropertyChanged("ItemTypeDisplay");
                OnPropertyChanged("ExtraFlagsDisplay");
                OnPropertyChanged("ExtraFlagsTooltip");
                OnPropertyChanged("HasExtraFlags");
                OnPropertyChanged("RowBackgroundColor");
                if (NeedsThumbnail())
                    LoadThumbnail();
            }
        }

        public string ItemTypeDisplay
        {
            // Maps each kind to a fixed label. A value outside the list shows as unknown.
            get
            {
                switch (_itemType)
                {
                    case ItemType.Image: return "图像";
                    case ItemType.Loop: return "循环开始";
                    case ItemType.LoopEnd: return "循环结束";
                    case ItemType.Break: return "跳出循环";
                    case ItemType.End: return "结束脚本";
                    case ItemType.Jump: return "跳转";
                    case ItemType.TimeCondition: return "时间条件";
                    case ItemType.CountJump: return "计数跳转";
                    case ItemType.Wait: return "等待";
                    case ItemType.Label: return "标签";
                    case ItemType.IfImage: return "条件判断";
                    case ItemType.Else: return "否则";
                    case ItemType.EndIf: return "条件结束";
                    case ItemType.SetVariable: return "设置变量";
                    case ItemType.GetVariable: return "读取变量";
                    case ItemType.LoopUntilFound: return "循环直到找到";
                    case ItemType.TimeoutJump: return "超时跳转";
                    case ItemType.ExecuteFile: return "执行文件";
                    case ItemType.OpenUrl: return "打开网址";
                    case ItemType.SendKeys: return "模拟按键";
                    case ItemType.KillProcess: return "结束进程";
                    case ItemType.EmptyRow: return "空行";
                    default: return "未知";
                }
            }
        }

        public LoopType LoopType
        {
            get { return _loopType; }
            // Raises LoopTypeDisplay and DisplayName, because the Loop DisplayName embeds
            // LoopTypeDisplay.
            set
            {
                _loopType = value;
                OnPropertyChanged(nameof(LoopType));
                OnPropertyChanged(nameof(LoopTypeDisplay));
                OnPropertyChanged(nameof(DisplayName));
                OnPropertyChanged(nameof(ExtraFlagsDisplay));
                OnPropertyChanged(nameof(HasExtraFlags));
            }
        }

        public string LoopTypeDisplay
        {
            // Only the Count case reads _loopCount, so a count of 5 shows inside the text and the
            // other loop types ignore the count.
            get
            {
                switch (_loopType)
                {
                    case LoopType.Forever: return "无限循环";
                    case LoopType.Count: return $"循环 {_loopCount} 次";
                    case LoopType.UntilFail: return "直到失败";
                    default: return "未知";
                }
            }
        }

        public int LoopCount
        {
            get { return _loopCount; }
            // Raises LoopTypeDisplay, because that property formats this count.
            set
            {
                _loopCount = value;
                OnPropertyChanged(nameof(LoopCount));
                OnPropertyChanged(nameof(LoopTypeDisplay));
                OnPropertyChanged(nameof(DisplayName));
                OnPropertyChanged(nameof(ExtraFlagsDisplay));
                OnPropertyChanged(nameof(HasExtraFlags));
            }
        }

        public string JumpTarget
        {
            get { return _jumpTarget; }
            // The target is stored and shown as given. This class does not check it against any
            // LabelName.
            set
            {
                _jumpTarget = value;
                OnPropertyChanged(nameof(JumpTarget));
                OnPropertyChanged(nameof(DisplayName));
                OnPropertyChanged(nameof(ExtraFlagsDisplay));
                OnPropertyChanged(nameof(HasExtraFlags));
            }
        }

        public string LabelName
        {
            get { return _labelName; }
            set
            {
                _labelName = value;
                OnPropertyChanged(nameof(LabelName));
                OnPropertyChanged(nameof(DisplayName));
                OnPropertyChanged(nameof(ExtraFlagsDisplay));
                OnPropertyChanged(nameof(HasExtraFlags));
            }
        }

        public ConditionType ConditionType
        {
            get { return _conditionType; }
            // Raises ConditionTypeDisplay and DisplayName. The same field also selects the branch
            // in both time-condition formatters.
            set
            {
                _conditionType = value;
                OnPropertyChanged(nameof(ConditionType));
                OnPropertyChanged(nameof(DisplayName));
                OnPropertyChanged(nameof(ConditionTypeDisplay));
                OnPropertyChanged(nameof(ExtraFlagsDisplay));
                OnPropertyChanged(nameof(HasExtraFlags));
            }
        }

        public string ConditionTypeDisplay
        {
            get
            {
                switch (_conditionType)
                {
                    case ConditionType.ImageExists: return "图像存在";
                    case ConditionType.ImageNotExists: return "图像不存在";
                    case ConditionType.VariableEquals: return "变量等于";
                    case ConditionType.VariableGreater: return "变量大于";
                    case ConditionType.DateEquals: return "指定日期";
                    case ConditionType.TimeRange: return "时间段";
                    case ConditionType.DayOfWeek: return "星期";
                    case ConditionType.DayOfMonth: return "每月日期";
                    case ConditionType.DateTimeRange: return "日期时间范围";
                    default: return "未知";
                }
            }
        }

        public string ConditionImagePath
        {
            get { return _conditionImagePath; }
            // The field is written before ImagePath is assigned. That order matters: for IfImage,
            // the ImagePath setter triggers LoadThumbnail, which reads ConditionImagePath and
            // therefore has to see the new value.
            set
            {
                _conditionImagePath = value;
                OnPropertyChanged(nameof(ConditionImagePath));
                OnPropertyChanged(nameof(DisplayName));
                OnPropertyChanged(nameof(ExtraFlagsDisplay));
                OnPropertyChanged(nameof(HasExtraFlags));
                // Copying into ImagePath also keeps the ImagePath-based texts in step for
                // condition images. If ImagePath already holds the same value, its guard skips the
                // reload.
                if (_itemType == ItemType.IfImage)
                    ImagePath = value;
            }
        }

        public string VariableName
        {
            get { return _variableName; }
            set
            {
                _variableName = value;
                OnPropertyChanged(nameof(VariableName));
                OnPropertyChanged(nameof(DisplayName));
                OnPropertyChanged(nameof(ExtraFlagsDisplay));
                OnPropertyChanged(nameof(HasExtraFlags));
            }
        }

        public string VariableValue
        {
            get { return _variableValue; }
            set
            {
                _variableValue = value;
                OnPropertyChanged(nameof(VariableValue));
                OnPropertyChanged(nameof(DisplayName));
                OnPropertyChanged(nameof(ExtraFlagsDisplay));
                OnPropertyChanged(nameof(HasExtraFlags));
            }
        }

        public double CompareValue
        {
            get { return _compareValue; }
            // The condition texts print this value with default formatting, so the setter raises
            // DisplayName and the flag strings.
            set
            {
                _compareValue = value;
                OnPropertyChanged(nameof(CompareValue));
                OnPropertyChanged(nameof(DisplayName));
                OnPropertyChanged(nameof(ExtraFlagsDisplay));
                OnPropertyChanged(nameof(HasExtraFlags));
            }
        }

        public DateTime TargetDate
        {
            get { return _targetDate; }
            set
            {
                _targetDate = value;
                OnPropertyChanged(nameof(TargetDate));
                OnPropertyChanged(nameof(DisplayName));
                OnPropertyChanged(nameof(ExtraFlagsDisplay));
                OnPropertyChanged(nameof(HasExtraFlags));
            }
        }

        public TimeSpan TimeRangeStart
        {
            get { return _timeRangeStart; }
            set
            {
                _timeRangeStart = value;
                OnPropertyChanged(nameof(TimeRangeStart));
                OnPropertyChanged(nameof(DisplayName));
                OnPropertyChanged(nameof(ExtraFlagsDisplay));
                OnPropertyChanged(nameof(HasExtraFlags));
            }
        }

        public TimeSpan TimeRangeEnd
        {
            get { return _timeRangeEnd; }
            set
            {
                _timeRangeEnd = value;
                OnPropertyChanged(nameof(TimeRangeEnd));
                OnPropertyChanged(nameof(DisplayName));
                OnPropertyChanged(nameof(ExtraFlagsDisplay));
                OnPropertyChanged(nameof(HasExtraFlags));
            }
        }

        public WeekDays SelectedDays
        {
            get { return _selectedDays; }
            set
            {
                _selectedDays = value;
                OnPropertyChanged(nameof(SelectedDays));
                OnPropertyChanged(nameof(DisplayName));
                OnPropertyChanged(nameof(ExtraFlagsDisplay));
                OnPropertyChanged(nameof(HasExtraFlags));
            }
        }

        public int DayOfMonth
        {
            get { return _dayOfMonth; }
            set
            {
                _dayOfMonth = value;
                OnPropertyChanged(nameof(DayOfMonth));
                OnPropertyChanged(nameof(DisplayName));
                OnPropertyChanged(nameof(ExtraFlagsDisplay));
                OnPropertyChanged(nameof(HasExtraFlags));
            }
        }

        public DateTime DateTimeRangeStart
        {
            get { return _dateTimeRangeStart; }
            set
            {
                _dateTimeRangeStart = value;
                OnPropertyChanged(nameof(DateTimeRangeStart));
                OnPropertyChanged(nameof(DisplayName));
                OnPropertyChanged(nameof(ExtraFlagsDisplay));
                OnPropertyChanged(nameof(HasExtraFlags));
            }
        }

        public DateTime DateTimeRangeEnd
        {
            get { return _dateTimeRangeEnd; }
            set
            {
                _dateTimeRangeEnd = value;
                OnPropertyChanged(nameof(DateTimeRangeEnd));
                OnPropertyChanged(nameof(DisplayName));
                OnPropertyChanged(nameof(ExtraFlagsDisplay));
                OnPropertyChanged(nameof(HasExtraFlags));
            }
        }

        public ConditionExecuteMode ExecuteMode
        {
            get { return _executeMode; }
            // Raises the flag strings, which print a mode label for IfImage and TimeCondition.
            // ExecuteModeDisplay is not raised here.
            set
            {
                _executeMode = value;
                OnPropertyChanged(nameof(ExecuteMode));
                OnPropertyChanged(nameof(DisplayName));
                OnPropertyChanged(nameof(ExtraFlagsDisplay));
                OnPropertyChanged(nameof(HasExtraFlags));
            }
        }

        public string ExecuteModeDisplay
        {
            // EveryTime, OncePerDay, OnceOnly and LoopWhileTrue each get a label, and any other
            // value shows as unknown.
            get
            {
                switch (_executeMode)
                {
                    case ConditionExecuteMode.EveryTime: return "每次满足都执行";
                    case ConditionExecuteMode.OncePerDay: return "每天一次";
                    case ConditionExecuteMode.OnceOnly: return "仅执行一次";
                    case ConditionExecuteMode.LoopWhileTrue: return "循环直到不满足";
                    default: return "未知";
                }
            }
        }

        public DateTime LastExecuteDate
        {
            get { return _lastExecuteDate; }
            // Run state with no display use. Its setter raises only its own name. See
            // _lastExecuteDate for the meaning of MinValue.
            set
            {
                _lastExecuteDate = value;
                OnPropertyChanged(nameof(LastExecuteDate));
            }
        }

        public bool HasExecutedOnce
        {
            get { return _hasExecutedOnce; }
            set
            {
                _hasExecutedOnce = value;
                OnPropertyChanged(nameof(HasExecutedOnce));
            }
        }

        public int TimeoutMs
        {
            get { return _timeoutMs; }
            // Shared by LoopUntilFound and TimeoutJump, and printed in milliseconds in both of
            // their flag strings.
            set
            {
                _timeoutMs = value;
                OnPropertyChanged(nameof(TimeoutMs));
                OnPropertyChanged(nameof(DisplayName));
                OnPropertyChanged(nameof(ExtraFlagsDisplay));
                OnPropertyChanged(nameof(HasExtraFlags));
            }
        }

        public string TimeoutJumpTarget
        {
            get { return _timeoutJumpTarget; }
            set
            {
                _timeoutJumpTarget = value;
                OnPropertyChanged(nameof(TimeoutJumpTarget));
                OnPropertyChanged(nameof(DisplayName));
                OnPropertyChanged(nameof(ExtraFlagsDisplay));
                OnPropertyChanged(nameof(HasExtraFlags));
            }
        }

        public string ExecuteFilePath
        {
            get { return _executeFilePath; }
            // Guarded like ImagePath. For ExecuteFile steps the reload shows the file's associated
            // icon, or the picture itself if the path names an image file.
            set
            {
                if (_executeFilePath != value)
                {
                    _executeFilePath = value;
                    OnPropertyChanged(nameof(ExecuteFilePath));
                    OnPropertyChanged(nameof(DisplayName));
                    OnPropertyChanged(nameof(ExtraFlagsDisplay));
                    OnPropertyChanged(nameof(HasExtraFlags));
                    if (NeedsThumbnail())
                        LoadThumbnail();
                }
            }
        }

        public string ExecuteArguments
        {
            get { return _executeArguments; }
            set
            {
                _executeArguments = value;
                OnPropertyChanged(nameof(ExecuteArguments));
                OnPropertyChanged(nameof(DisplayName));
                OnPropertyChanged(nameof(ExtraFlagsDisplay));
                OnPropertyChanged(nameof(HasExtraFlags));
            }
        }

        public string ExecuteWorkingDir
        {
            get { return _executeWorkingDir; }
            // Raises only its own name, because no display string reads the working directory.
            set
            {
                _executeWorkingDir = value;
                OnPropertyChanged(nameof(ExecuteWorkingDir));
            }
        }

        public AppProcessWindowStyle WindowStyle
        {
            get { return _windowStyle; }
            // DisplayName does not read the window style, so only the flag strings are raised.
            set
            {
                _windowStyle = value;
                OnPropertyChanged(nameof(WindowStyle));
                OnPropertyChanged(nameof(ExtraFlagsDisplay));
                OnPropertyChanged(nameof(HasExtraFlags));
            }
        }

        public bool WaitForExit
        {
            get { return _waitForExit; }
            set
            {
                _waitForExit = value;
                OnPropertyChanged(nameof(WaitForExit));
                OnPropertyChanged(nameof(ExtraFlagsDisplay));
                OnPropertyChanged(nameof(HasExtraFlags));
            }
        }

        public int ExecuteTimeout
        {
            get { return _executeTimeout; }
            set
            {
                _executeTimeout = value;
                OnPropertyChanged(nameof(ExecuteTimeout));
                OnPropertyChanged(nameof(ExtraFlagsDisplay));
                OnPropertyChanged(nameof(HasExtraFlags));
            }
        }

        public string Url
        {
            get { return _url; }
            set
            {
                _url = value;
                OnPropertyChanged(nameof(Url));
                OnPropertyChanged(nameof(DisplayName));
                OnPropertyChanged(nameof(ExtraFlagsDisplay));
                OnPropertyChanged(nameof(HasExtraFlags));
            }
        }

        public bool UrlWaitForClose
        {
            get { return _urlWaitForClose; }
            set
            {
                _urlWaitForClose = value;
                OnPropertyChanged(nameof(UrlWaitForClose));
                OnPropertyChanged(nameof(DisplayName));
                OnPropertyChanged(nameof(ExtraFlagsDisplay));
                OnPropertyChanged(nameof(HasExtraFlags));
            }
        }

        public AppProcessWindowStyle UrlWindowStyle
        {
            get { return _urlWindowStyle; }
            set
            {
                _urlWindowStyle = value;
                OnPropertyChanged(nameof(UrlWindowStyle));
                OnPropertyChanged(nameof(DisplayName));
                OnPropertyChanged(nameof(ExtraFlagsDisplay));
                OnPropertyChanged(nameof(HasExtraFlags));
            }
        }

        public string KeysToSend
        {
            get { return _keysToSend; }
            set
            {
                _keysToSend = value;
                OnPropertyChanged(nameof(KeysToSend));
                OnPropertyChanged(nameof(DisplayName));
                OnPropertyChanged(nameof(ExtraFlagsDisplay));
                OnPropertyChanged(nameof(HasExtraFlags));
            }
        }

        public int KeyDelay
        {
            get { return _keyDelay; }
            set
            {
                _keyDelay = value;
                OnPropertyChanged(nameof(KeyDelay));
                OnPropertyChanged(nameof(ExtraFlagsDisplay));
                OnPropertyChanged(nameof(HasExtraFlags));
            }
        }

        public string ProcessName
        {
            get { return _processName; }
            set
            {
                _processName = value;
                OnPropertyChanged(nameof(ProcessName));
                OnPropertyChanged(nameof(DisplayName));
                OnPropertyChanged(nameof(ExtraFlagsDisplay));
                OnPropertyChanged(nameof(HasExtraFlags));
            }
        }

        public bool KillAllInstances
        {
            get { return _killAllInstances; }
            set
            {
                _killAllInstances = value;
                OnPropertyChanged(nameof(KillAllInstances));
                OnPropertyChanged(nameof(ExtraFlagsDisplay));
                OnPropertyChanged(nameof(HasExtraFlags));
            }
        }

        public int Index
        {
            get { return _index; }
            // Raises only Index. No derived string reads this value.
            set
            {
                _index = value;
                OnPropertyChanged(nameof(Index));
            }
        }

        public SendKeysFocusMode KeysFocusMode
        {
            get { return _keysFocusMode; }
            // Guarded, and raises DisplayName only for consistency with the other SendKeys
            // setters. The DisplayName text depends on the input type and content, not on the
            // focus mode.
            set
            {
                if (_keysFocusMode != value)
                {
                    _keysFocusMode = value;
                    OnPropertyChanged(nameof(KeysFocusMode));
                    OnPropertyChanged(nameof(DisplayName));
                    OnPropertyChanged(nameof(ExtraFlagsDisplay));
                    OnPropertyChanged(nameof(HasExtraFlags));
                }
            }
        }

        public SendKeysInputType KeysInputType
        {
            get { return _keysInputType; }
            set
            {
                if (_keysInputType != value)
                {
                    _keysInputType = value;
                    OnPropertyChanged(nameof(KeysInputType));
                    OnPropertyChanged(nameof(DisplayName));
                    OnPropertyChanged(nameof(ExtraFlagsDisplay));
                    OnPropertyChanged(nameof(HasExtraFlags));
                }
            }
        }

        /// <summary>
        /// 显示名称 - 根据类型返回不同的信息
        /// </summary>
        public string DisplayName
        {
            // Builds the main row text from the current kind. Image steps show only the file name
            // of ImagePath. IfImage and TimeCondition delegate to their helper formatters.
            // EmptyRow shows a fixed separator line.
            get
            {
                switch (_itemType)
                {
                    case ItemType.Image:
                        return Path.GetFileName(ImagePath);

                    case ItemType.Loop:
                        return $"循环: {LoopTypeDisplay}";

                    case ItemType.LoopEnd:
                        return "循环结束";

                    case ItemType.Break:
                        return "跳出循环";

                    case ItemType.End:
                        return "结束脚本";

                    case ItemType.Jump:
                        return $"跳转到: {JumpTarget}";

                    case ItemType.TimeCondition:
                        return $"时间条件: {GetTimeConditionDisplay()}";

                    case ItemType.CountJump:
                        return $"计数跳转: {JumpCount}次 → {JumpTarget}";

                    case ItemType.Wait:
                        return $"等待: {WaitTime}ms";

                    case ItemType.Label:
                        return $"标签: {LabelName}";

                    case ItemType.IfImage:
                        // GetConditionDisplayName handles only the image and variable conditions,
                        // so an IfImage step set to a date condition shows the unknown-condition
                        // text.
                        return GetConditionDisplayName();

                    case ItemType.Else:
                        return "否则";

                    case ItemType.EndIf:
                        return "条件结束";

                    case ItemType.SetVariable:
                        return $"设置变量 [{VariableName}]";

                    case ItemType.GetVariable:
                        return $"读取变量 [{VariableName}]";

                    case ItemType.LoopUntilFound:
                        return $"循环直到找到: {Path.GetFileName(ImagePath)}";

                    case ItemType.TimeoutJump:
                        return $"超时跳转: {Path.GetFileName(ImagePath)} → {TimeoutJumpTarget}";

                    case ItemType.ExecuteFile:
                        // The arguments part is appended only when arguments exist. Unlike the
                        // flag string, it is never shortened here.
                        return $"执行: {Path.GetFileName(ExecuteFilePath)}" +
                            (string.IsNullOrEmpty(ExecuteArguments) ? "" : $" 参数: {ExecuteArguments}");

                    case ItemType.OpenUrl:
                        return $"打开网址: {Url}";

                    case ItemType.SendKeys:
                        // Picks one of two icons by input type, then appends GetShortContent,
                        // which caps the text at 30 characters.
                        return $"模拟按键: {(KeysInputType == SendKeysInputType.PlainText ? "📝" : "⌨\uFE0F")} {GetShortContent()}";

                    case ItemType.KillProcess:
                        return $"结束进程: {ProcessName}";

                    case ItemType.EmptyRow:
                        return "──────";

                    default: return "未知";
                }
            }
        }

        public BitmapImage Thumbnail
        {
            // Thumbnail and FullImage setters always raise their names, so the clearing step in
            // LoadThumbnail already updates bound images before anything new is loaded.
            get { return _thumbnail; }
            set
            {
                _thumbnail = value;
                OnPropertyChanged("Thumbnail");
            }
        }

        public BitmapImage FullImage
        {
            get { return _fullImage; }
            set
            {
                _fullImage = value;
                OnPropertyChanged("FullImage");
            }
        }
        #endregion

        #region 私有方法
        /// <summary>
        /// Lists the five kinds that own a file path. It must match the branches in LoadThumbnail
        /// that pick a path, or a kind would reload without a path or never reload.
        /// </summary>
        private bool NeedsThumbnail()
        {
            return _itemType == ItemType.Image ||
                   _itemType == ItemType.IfImage ||
                   _itemType == ItemType.TimeoutJump ||
                   _itemType == ItemType.LoopUntilFound ||
                   _itemType == ItemType.ExecuteFile;
        }

        /// <summary>
        /// Empty content gives a fixed placeholder. Content longer than 30 characters is cut to 27
        /// plus "...", so a 40-character string shows as exactly 30 characters.
        /// </summary>
        private string GetShortContent()
        {
            if (string.IsNullOrEmpty(KeysToSend))
                return "空";
            if (KeysToSend.Length > 30)
                return KeysToSend.Substring(0, 27) + "...";
            return KeysToSend;
        }

        /// <summary>
        /// Image conditions show only the file name of ConditionImagePath. Variable conditions show
        /// the name in brackets with == or &gt; and the compare value, and any other type falls to
        /// the default text.
        /// </summary>
        private string GetConditionDisplayName()
        {
            string conditionInfo = "";

            switch (_conditionType)
            {
                case ConditionType.ImageExists:
                    conditionInfo = $"如果存在: {Path.GetFileName(ConditionImagePath)}";
                    break;
                case ConditionType.ImageNotExists:
                    conditionInfo = $"如果不存在: {Path.GetFileName(ConditionImagePath)}";
                    break;
                case ConditionType.VariableEquals:
                    conditionInfo = $"如果 [{VariableName}] == {CompareValue}";
                    break;
                case ConditionType.VariableGreater:
                    conditionInfo = $"如果 [{VariableName}] > {CompareValue}";
                    break;
                default:
                    conditionInfo = "未知条件";
                    break;
            }

            return conditionInfo;
        }

        /// <summary>
        /// The optional time suffix starts with a space, so the date shows as yyyy/MM/dd and, when
        /// enabled, a space and HH:mm follow. For example, 2-digit hour 9 and minute 5 give 09:05
        /// after the date.
        /// </summary>
        private string GetTimeConditionDisplay()
        {
            string timePart = _useTimeOfDay ? $" {_targetHour:D2}:{_targetMinute:D2}" : "";
            string baseDisplay = "";

            switch (this.ConditionType)
            {
                case ConditionType.DateEquals:
                    baseDisplay = $"日期 = {_targetDate:yyyy/MM/dd}{timePart}";
                    break;
                case ConditionType.TimeRange:
                    // TimeRange and DateTimeRange ignore timePart and print their own bounds. The
                    // colon is escaped because a TimeSpan custom format treats an unescaped colon
                    // as invalid.
                    baseDisplay = $"时间 {_timeRangeStart:hh\\:mm} ~ {_timeRangeEnd:hh\\:mm}";
                    break;
                case ConditionType.DayOfWeek:
                    baseDisplay = $"星期: {GetWeekDaysDisplay()}{timePart}";
                    break;
                case ConditionType.DayOfMonth:
                    baseDisplay = $"每月 {_dayOfMonth} 号{timePart}";
                    break;
                case ConditionType.DateTimeRange:
                    // Prints month, day, hour and minute for both ends without the year, so ranges
                    // in different years can look alike.
                    baseDisplay = $"{_dateTimeRangeStart:MM/dd HH:mm} ~ {_dateTimeRangeEnd:MM/dd HH:mm}";
                    break;
                default:
                    baseDisplay = "未知";
                    break;
            }

            return baseDisplay;
        }

        private string GetTimeConditionShortDisplay()
        {
            // Unlike the long version, timePart has no leading space here. Each case adds the
            // space only when the part is non-empty, so no trailing blank appears. For example,
            // DayOfMonth 15 with 08:30 shows the day text, one space and 08:30.
            string timePart = _useTimeOfDay ? $"{_targetHour:D2}:{_targetMinute:D2}" : "";

            switch (_conditionType)
            {
                case ConditionType.DateEquals:
                    return $"日期:{_targetDate:MM/dd}" + (string.IsNullOrEmpty(timePart) ? "" : $" {timePart}");
                case ConditionType.TimeRange:
                    return $"{_timeRangeStart:hh\\:mm}-{_timeRangeEnd:hh\\:mm}";
                case ConditionType.DayOfWeek:
                    return GetWeekDaysShortDisplay(_selectedDays) + (string.IsNullOrEmpty(timePart) ? "" : $" {timePart}");
                case ConditionType.DayOfMonth:
                    return $"每月{_dayOfMonth}日" + (string.IsNullOrEmpty(timePart) ? "" : $" {timePart}");
                case ConditionType.DateTimeRange:
                    return $"{_dateTimeRangeStart:MM/dd HH:mm}~{_dateTimeRangeEnd:MM/dd HH:mm}";
                default:
                    // The default falls back to the enum member's name, so image or variable
                    // condition types show their raw names.
                    return _conditionType.ToString();
            }
        }

        private string GetWeekDaysDisplay()
        {
            // The three group values must match exactly. A selection such as weekdays plus
            // Saturday is not a group, so it is spelled out day by day.
            if (_selectedDays == WeekDays.EveryDay) return "每天";
            if (_selectedDays == WeekDays.Weekdays) return "工作日";
            if (_selectedDays == WeekDays.Weekend) return "周末";

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Enum.GetValues returns the members in ascending order of their underlying values, so
            // the day names appear in that order.
            foreach (WeekDays day in Enum.GetValues(typeof(WeekDays)))
            {
                // Values other than the seven single days must be skipped. HasFlag is true for a
                // zero value, and a multi-day value can also match. Either would append the
                // separator with no day name after it.
                if (day == WeekDays.None || day == WeekDays.EveryDay || day == WeekDays.Weekdays || day == WeekDays.Weekend)
                    continue;

                if (_selectedDays.HasFlag(day))
                {
                    if (sb.Length > 0) sb.Append(", ");
                    switch (day)
                    {
                        case WeekDays.Monday: sb.Append("周一"); break;
                        case WeekDays.Tuesday: sb.Append("周二"); break;
                        case WeekDays.Wednesday: sb.Append("周三"); break;
                        case WeekDays.Thursday: sb.Append("周四"); break;
                        case WeekDays.Friday: sb.Append("周五"); break;
                        case WeekDays.Saturday: sb.Append("周六"); break;
                        case WeekDays.Sunday: sb.Append("周日"); break;
                    }
                }
            }
            // An empty selection returns a fixed word here, while the short variant returns an
            // empty string.
            return sb.Length > 0 ? sb.ToString() : "无";
        }

        /// <summary>
        /// A static twin of GetWeekDaysDisplay that joins names with a bare comma. The empty-name
        /// check keeps unlisted values out even if they match, and no selected day yields an empty
        /// string.
        /// </summary>
        private static string GetWeekDaysShortDisplay(WeekDays days)
        {
            if (days == WeekDays.EveryDay) return "每天";
            if (days == WeekDays.Weekdays) return "工作日";
            if (days == WeekDays.Weekend) return "周末";

            List<string> parts = new List<string>();
            foreach (WeekDays day in Enum.GetValues(typeof(WeekDays)))
            {
                if (day == WeekDays.None || day == WeekDays.EveryDay || day == WeekDays.Weekdays || day == WeekDays.Weekend)
                    continue;

                if (days.HasFlag(day))
                {
                    string dayName = "";
                    switch (day)
                    {
                        case WeekDays.Monday: dayName = "周一"; break;
                        case WeekDays.Tuesday: dayName = "周二"; break;
                        case WeekDays.Wednesday: dayName = "周三"; break;
                        case WeekDays.Thursday: dayName = "周四"; break;
                        case WeekDays.Friday: dayName = "周五"; break;
                        case WeekDays.Saturday: dayName = "周六"; break;
                        case WeekDays.Sunday: dayName = "周日"; break;
                    }
                    if (!string.IsNullOrEmpty(dayName))
                        parts.Add(dayName);
                }
            }
            return string.Join(",", parts.ToArray());
        }

        /// <summary>
        /// Clears both bitmaps, picks the path field that fits the current kind, and tries two
        /// routes. A non-image file gets its associated icon, and an image file is decoded
        /// directly. Any exception ends the attempt with a debug message and leaves whatever was
        /// set so far.
        /// </summary>
        private void LoadThumbnail()
        {
            try
            {
                // 先清除旧图像：路径为空、文件不存在或无法加载时不再显示上一个文件的图像
                this.Thumbnail = null;
                this.FullImage = null;
                // Stays empty for kinds outside the four branches below, and then nothing is
                // loaded after the clear.
                string imagePath = string.Empty;

                if (_itemType == ItemType.Image)
                    imagePath = this.ImagePath;
                else if (_itemType == ItemType.IfImage)
                    imagePath = this.ConditionImagePath;
                else if (_itemType == ItemType.TimeoutJump || _itemType == ItemType.LoopUntilFound)
                    imagePath = this.ImagePath;
                else if (_itemType == ItemType.ExecuteFile)
                    imagePath = this.ExecuteFilePath;

                // The File.Exists check keeps empty or missing paths from reaching the decoders,
                // so those cases end with both bitmaps null.
                if (!string.IsNullOrEmpty(imagePath) && File.Exists(imagePath))
                {
                    // 非图片文件：尝试从图标获取
                    if (!IsImageFile(imagePath))
                    {
                        // This inner catch swallows icon failures. Control then reaches the image
                        // branch, which the IsImageFile check skips for non-image files, so both
                        // bitmaps remain null.
                        try
                        {
                            using (Icon icon = Icon.ExtractAssociatedIcon(imagePath))
                            {
                                if (icon != null)
                                {
                                    using (System.Drawing.Bitmap bitmap = icon.ToBitmap())
                                    {
                                        using (MemoryStream stream = new MemoryStream())
                                        {
                                            // A System.Drawing bitmap cannot be assigned to a WPF
                                            // BitmapImage, so the icon is encoded to PNG bytes,
                                            // and those bytes feed both WPF decoders.
                                            bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                                            stream.Position = 0;
                                            byte[] imageData = stream.ToArray();

                                            // Each bitmap gets its own stream over the same bytes.
                                            // With OnLoad caching, the image is fully read at
                                            // EndInit, so the using block can dispose the stream
                                            // right after.
                                            using (MemoryStream thumbStream = new MemoryStream(imageData))
                                            {
                                                BitmapImage thumb = new BitmapImage();
                                                thumb.BeginInit();
                                                thumb.StreamSource = thumbStream;
                                                // Setting both dimensions makes the decoder produce
                                                // exactly 40 by 40 and ignore the source's aspect
                                                // ratio.
                                                thumb.DecodePixelWidth = 40;
                                                thumb.DecodePixelHeight = 40;
                                                thumb.CacheOption = BitmapCacheOption.OnLoad;
                                                thumb.EndInit();
                                                // A frozen bitmap is read-only and can be used from
                                                // threads other than the one that created it.
                                                thumb.Freeze();
                                                this.Thumbnail = thumb;
                                            }

                                            using (MemoryStream fullStream = new MemoryStream(imageData))
                                            {
                                                BitmapImage full = new BitmapImage();
                                                full.BeginInit();
                                                full.StreamSource = fullStream;
                                                full.CacheOption = BitmapCacheOption.OnLoad;
                                                full.EndInit();
                                                full.Freeze();
                                                this.FullImage = full;
                                            }
                                            // Returns after a successful icon load so the
                                            // image-file branch is not run.
                                            return;
                                        }
                                    }
                                }
                            }
                        }
                        catch { }
                    }

                    // 尝试作为图片文件加载
                    if (File.Exists(imagePath) && IsImageFile(imagePath))
                    {
                        // Image files are read from disk twice, once per bitmap. OnLoad caching
                        // reads the whole file at EndInit, so the file is not kept open afterward.
                        // If the full-size decode fails, the thumbnail set just before it stays in
                        // place.
                        BitmapImage thumb = new BitmapImage();
                        thumb.BeginInit();
                        thumb.UriSource = new Uri(imagePath);
                        thumb.DecodePixelWidth = 40;
                        thumb.DecodePixelHeight = 40;
                        thumb.CacheOption = BitmapCacheOption.OnLoad;
                        thumb.EndInit();
                        thumb.Freeze();
                        this.Thumbnail = thumb;

                        BitmapImage full = new BitmapImage();
                        full.BeginInit();
                        full.UriSource = new Uri(imagePath);
                        full.CacheOption = BitmapCacheOption.OnLoad;
                        full.EndInit();
                        full.Freeze();
                        this.FullImage = full;
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are only written to the debug output, and nothing is rethrown to the
                // setter that started the load.
                Debug.WriteLine($"加载缩略图失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Compares the lowercased extension against a fixed list, so .PNG also matches. A path
        /// with no extension gives an empty string and is treated as a non-image.
        /// </summary>
        private static bool IsImageFile(string path)
        {
            string ext = Path.GetExtension(path).ToLower();
            return ext == ".jpg" || ext == ".jpeg" || ext == ".png" ||
                   ext == ".bmp" || ext == ".gif" || ext == ".tiff" || ext == ".ico";
        }
        #endregion

        #region 公共方法
        /// <summary>
        /// Lets outside code raise a change notice for any property name. NotifyPropertyChanged
        /// below does the same thing.
        /// </summary>
        public void RefreshProperty(string propertyName)
        {
            OnPropertyChanged(propertyName);
        }

        /// <summary>
        /// Returns the run state to its defaults: MinValue for the last date and false for the once
        /// flag. The two setters raise their own change notices.
        /// </summary>
        public void ResetConditionState()
        {
            LastExecuteDate = DateTime.MinValue;
            HasExecutedOnce = false;
        }

        /// <summary>
        /// Reloads unconditionally, which the equality guards in the path setters would skip for an
        /// unchanged path. It then raises the bitmaps again along with the row texts.
        /// </summary>
        public void RefreshThumbnail()
        {
            LoadThumbnail();
            OnPropertyChanged("Thumbnail");
            OnPropertyChanged("FullImage");
            OnPropertyChanged("DisplayName");
            OnPropertyChanged("ExtraFlagsDisplay");
            OnPropertyChanged("HasExtraFlags");
        }

        public void NotifyPropertyChanged(string propertyName)
        {
            OnPropertyChanged(propertyName);
        }
        #endregion

        #region INotifyPropertyChanged和IDisposable
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name when no name is given. The
        /// null-conditional call makes the notice a no-op while nothing is subscribed.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Runs once. It drops both bitmap references through their setters, so subscribers are
        /// told the images are now null, then marks the object disposed and calls
        /// GC.SuppressFinalize.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                Thumbnail = null;
                FullImage = null;
                _disposed = true;
                GC.SuppressFinalize(this);
            }
        }
        #endregion
    }
}
