/*
 * Edits one flow-control or action item of the sequence in a modal window. The constructor fills
 * the choice lists and then calls LoadItemData, which shows only the panel for the item's ItemType
 * and copies its stored values into the controls. The selection and checkbox handlers only change
 * which sub-panels are visible and never touch the item. OkButton_Click reads the controls back
 * into the same ImageItem instance, checking and clamping numbers as it goes, and closes with
 * DialogResult true. Cancel closes with false and leaves the item unchanged, because nothing
 * writes to it before OK.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace 图灵点击器
{
    public partial class EditFlowControlDialog : Window
    {
        /// <summary>
        /// The item being edited, held by reference: OkButton_Click writes the accepted values
        /// straight into this object, so the caller sees the changes on that object without getting
        /// a copy back.
        /// </summary>
        private readonly ImageItem _item;
        /// <summary>
        /// Label names offered in the three jump-target lists; the constructor enumerates it, so it
        /// must not be null.
        /// </summary>
        private readonly List<string> _existingLabels;   // 已有的标签列表

        /// <summary>
        /// 构造函数，加载现有数据
        /// </summary>
        public EditFlowControlDialog(ImageItem item, List<string> existingLabels)
        {
            // InitializeComponent must run first, because every control touched below comes from
            // the markup it loads.
            InitializeComponent();
            _item = item;
            _existingLabels = existingLabels;

            // 初始化循环类型下拉
            LoopTypeComboBox.Items.Clear();
            // The three entries are added in the fixed order Count, Forever, UntilFail, so they
            // sit at indexes 0, 1 and 2. LoadItemData selects by those indexes and OkButton_Click
            // maps back by the Tag strings, so reordering or renaming them here breaks both
            // directions.
            LoopTypeComboBox.Items.Add(new ComboBoxItem { Tag = "Count", Content = "指定次数" });
            LoopTypeComboBox.Items.Add(new ComboBoxItem { Tag = "Forever", Content = "无限循环" });
            LoopTypeComboBox.Items.Add(new ComboBoxItem { Tag = "UntilFail", Content = "直到失败" });

            // 初始化标签下拉框（编辑模式）
            JumpTargetComboBox.Items.Clear();
            // All three jump-target lists are cleared and refilled from the same labels, so
            // whichever jump panel becomes visible offers the same choices.
            CountJumpTargetComboBox.Items.Clear();
            TimeoutJumpTargetComboBox.Items.Clear();
            // Labels are added as plain strings in list order. Duplicates in the list appear
            // twice, and an empty list leaves the lists empty while the Text assignments in
            // LoadItemData still apply.
            foreach (var label in _existingLabels)
            {
                JumpTargetComboBox.Items.Add(label);
                CountJumpTargetComboBox.Items.Add(label);
                TimeoutJumpTargetComboBox.Items.Add(label);
            }

            // Loading comes last, after every list has been filled, because LoadItemData selects
            // loop-type entries by index and sets the jump-target text.
            LoadItemData();
        }

        // 规范化网址输入，补全协议前缀
        private static string NormalizeUrlInput(string url)
        {
            // Null, empty or whitespace-only input is returned exactly as given, without trimming,
            // so an empty URL box stays empty and never becomes a lone scheme.
            if (string.IsNullOrWhiteSpace(url))
                return url;

            // Trimming before the prefix checks means input such as " example.com " is tested and
            // returned as "example.com".
            url = url.Trim();

            // 已有协议前缀：直接返回
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return url;
            }

            // 本地地址使用HTTP
            if (url.StartsWith("127.", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("192.168.", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("10.", StringComparison.OrdinalIgnoreCase) ||
                System.Text.RegularExpressions.Regex.IsMatch(url, @"^172\.(1[6-9]|2[0-9]|3[01])\.") ||
                string.Equals(url, "localhost", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("localhost:", StringComparison.OrdinalIgnoreCase))
            {
                return "http://" + url;
            }

            // 公共域名：优先HTTPS
            return "https://" + url;
        }

        // 输入类型切换事件
        private void EditSendKeysInputTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Runs both when the user changes the input type and when LoadItemData sets
            // SelectedIndex, so the hints and layout always follow the current selection.
            UpdateEditSendKeysHintVisibility();
        }

        // SendKeys输入类型界面提示更新
        private void UpdateEditSendKeysHintVisibility()
        {
            // With no selection the tag is empty, which counts as plain text. Only the exact Tag
            // "SpecialKeys" switches to key-code mode.
            string tag = EditSendKeysInputTypeComboBox.SelectedItem is ComboBoxItem item ? item.Tag.ToString() : "";
            bool isSpecialKeys = tag == "SpecialKeys";

            // The two hints are set as opposites, so exactly one of them is visible at any time.
            EditSpecialKeysHint.Visibility = isSpecialKeys ? Visibility.Visible : Visibility.Collapsed;
            EditPlainTextHint.Visibility = isSpecialKeys ? Visibility.Collapsed : Visibility.Visible;

            // 动态修改标签文本
            EditInputLabel.Text = isSpecialKeys ? "按键代码:" : "文本内容:";

            // Plain text may hold line breaks, so Enter inserts a newline there and the box is 80
            // high. Key codes are kept on one line in a 60-high box.
            EditKeysToSendTextBox.AcceptsReturn = !isSpecialKeys;
            EditKeysToSendTextBox.Height = isSpecialKeys ? 60 : 80;
        }

        /// <summary>
        /// Shows the panel that matches _item.ItemType and fills its controls from the item. Item
        /// types that have no case here leave every panel as the markup sets it. The method only
        /// reads the item, which is why Cancel needs no undo step.
        /// </summary>
        private void LoadItemData()
        {
            // Each case makes its own panel Visible and never collapses the others.
            switch (_item.ItemType)
            {
                // 循环块
                case ItemType.Loop:
                    // Each case checks Items.Count before setting SelectedIndex, so a shorter list
                    // cannot receive an index past its end.
                    LoopPanel.Visibility = Visibility.Visible;
                    switch (_item.LoopType)
                    {
                        // Only the Count case shows LoopCountPanel and fills in the count. A loop
                        // type that is not one of the three named ones falls to default and is
                        // shown as Count, index 0, without the count panel being set here.
                        case LoopType.Count:
                            // 设置指定次数选项
                            if (LoopTypeComboBox.Items.Count > 0)
                                LoopTypeComboBox.SelectedIndex = 0;
                            LoopCountPanel.Visibility = Visibility.Visible;
                            // LoopCount is shown as its integer text, so a stored 3 appears as
                            // "3".
                            LoopCountTextBox.Text = _item.LoopCount.ToString();
                            break;
                        case LoopType.Forever:
                            if (LoopTypeComboBox.Items.Count > 1)
                                LoopTypeComboBox.SelectedIndex = 1;
                            break;
                        case LoopType.UntilFail:
                            if (LoopTypeComboBox.Items.Count > 2)
                                LoopTypeComboBox.SelectedIndex = 2;
                            break;
                        default:
                            if (LoopTypeComboBox.Items.Count > 0)
                                LoopTypeComboBox.SelectedIndex = 0;
                            break;
                    }
                    break;

                // 跳转块
                case ItemType.Jump:
                    JumpPanel.Visibility = Visibility.Visible;
                    // The target is set as text rather than as a selected index, so a stored
                    // target that is not in _existingLabels is still shown.
                    JumpTargetComboBox.Text = _item.JumpTarget;
                    break;

                // 次数跳转块
                case ItemType.CountJump:
                    CountJumpPanel.Visibility = Visibility.Visible;
                    CountJumpTargetComboBox.Text = _item.JumpTarget;
                    JumpCountTextBox.Text = _item.JumpCount.ToString();
                    break;

                // 标记块
                case ItemType.Label:
                    LabelPanel.Visibility = Visibility.Visible;
                    LabelNameTextBox.Text = _item.LabelName;
                    break;

                // 等待块
                case ItemType.Wait:
                    WaitPanel.Visibility = Visibility.Visible;
                    // WaitTime is shown as a plain integer; OkButton_Click reads it back in
                    // milliseconds.
                    WaitTimeTextBox.Text = _item.WaitTime.ToString();
                    break;

                // 如果找到图像块
                case ItemType.IfImage:
                    IfImagePanel.Visibility = Visibility.Visible;
                    switch (_item.ConditionType)
                    {
                        case ConditionType.ImageExists:
                            ConditionTypeComboBox.SelectedIndex = 0;
                            break;
                        case ConditionType.ImageNotExists:
                            ConditionTypeComboBox.SelectedIndex = 1;
                            break;
                        case ConditionType.VariableEquals:
                            ConditionTypeComboBox.SelectedIndex = 2;
                            break;
                        case ConditionType.VariableGreater:
                            ConditionTypeComboBox.SelectedIndex = 3;
                            break;
                        default:
                            ConditionTypeComboBox.SelectedIndex = 0;
                            break;
                    }

                    ConditionImagePathTextBox.Text = _item.ConditionImagePath;
                    VariableNameTextBox.Text = _item.VariableName;
                    // CompareValue is shown with ToString in the current culture, and
                    // OkButton_Click parses it back with double.TryParse in the same culture, so a
                    // decimal separator survives the round trip.
                    CompareValueTextBox.Text = _item.CompareValue.ToString();

                    // Execute-mode indexes 0 to 3 stand for EveryTime, OncePerDay, OnceOnly and
                    // LoopWhileTrue; any other stored mode shows as index 0.
                    switch (_item.ExecuteMode)
                    {
                        case ConditionExecuteMode.OncePerDay:
                            ExecuteModeComboBox.SelectedIndex = 1;
                            break;
                        case ConditionExecuteMode.OnceOnly:
                            ExecuteModeComboBox.SelectedIndex = 2;
                            break;
                        case ConditionExecuteMode.LoopWhileTrue:
                            ExecuteModeComboBox.SelectedIndex = 3;
                            break;
                        default:
                            ExecuteModeComboBox.SelectedIndex = 0;
                            break;
                    }

                    // Called explicitly after the index is set, so the image or variable sub-panel
                    // matches the loaded condition type even if setting the index raised no
                    // selection change.
                    UpdateIfConditionPanelVisibility();
                    break;

                // 时间条件块
                case ItemType.TimeCondition:
                    // Every time sub-panel is filled below whatever the stored type, so switching
                    // the type in the dialog shows the item's earlier values instead of blanks.
                    TimeConditionPanel.Visibility = Visibility.Visible;

                    // Indexes 0 to 4 follow the order DateEquals, TimeRange, DayOfWeek,
                    // DayOfMonth, DateTimeRange. A non-time condition type falls to default and
                    // shows as DateEquals.
                    switch (_item.ConditionType)
                    {
                        case ConditionType.DateEquals:
                            TimeConditionTypeComboBox.SelectedIndex = 0;
                            break;
                        case ConditionType.TimeRange:
                            TimeConditionTypeComboBox.SelectedIndex = 1;
                            break;
                        case ConditionType.DayOfWeek:
                            TimeConditionTypeComboBox.SelectedIndex = 2;
                            break;
                        case ConditionType.DayOfMonth:
                            TimeConditionTypeComboBox.SelectedIndex = 3;
                            break;
                        case ConditionType.DateTimeRange:
                            TimeConditionTypeComboBox.SelectedIndex = 4;
                            break;
                        default:
                            TimeConditionTypeComboBox.SelectedIndex = 0;
                            break;
                    }

                    // 日期等于
                    TimeTargetDatePicker.SelectedDate = _item.TargetDate;
                    // UseTimeOfDay is one flag shared by the date, weekday and month-day forms, so
                    // each use-time checkbox is ticked only when the stored type is the one it
                    // belongs to. For example, a DayOfWeek item with a time set ticks only the
                    // weekday checkbox.
                    TimeDateUseTimeCheckBox.IsChecked = _item.UseTimeOfDay && _item.ConditionType == ConditionType.DateEquals;
                    // TargetHour and TargetMinute are also shared and copied into all three
                    // hour/minute pairs. "D2" pads to two digits, so 7 shows as "07".
                    TimeDateHourTextBox.Text = _item.TargetHour.ToString("D2");
                    TimeDateMinuteTextBox.Text = _item.TargetMinute.ToString("D2");
                    // The time grid is synced by hand because setting IsChecked in code is not
                    // relied on to run the checkbox handler.
                    TimeDateTimeGrid.Visibility = TimeDateUseTimeCheckBox.IsChecked.GetValueOrDefault() ? Visibility.Visible : Visibility.Collapsed;

                    // 时间段
                    TimeRangeStartHourTextBox.Text = _item.TimeRangeStart.Hours.ToString("D2");
                    // TimeSpan Hours and Minutes give the time-of-day parts, so a start of 8:05
                    // fills "08" and "05".
                    TimeRangeStartMinuteTextBox.Text = _item.TimeRangeStart.Minutes.ToString("D2");
                    TimeRangeEndHourTextBox.Text = _item.TimeRangeEnd.Hours.ToString("D2");
                    TimeRangeEndMinuteTextBox.Text = _item.TimeRangeEnd.Minutes.ToString("D2");

                    // 星期几
                    LoadWeekDaysCheckBoxes();
                    // Checked only when the stored type is DayOfWeek, for the same shared-flag
                    // reason as the date form.
                    TimeWeekUseTimeCheckBox.IsChecked = _item.UseTimeOfDay && _item.ConditionType == ConditionType.DayOfWeek;
                    TimeWeekHourTextBox.Text = _item.TargetHour.ToString("D2");
                    TimeWeekMinuteTextBox.Text = _item.TargetMinute.ToString("D2");
                    TimeWeekTimeGrid.Visibility = TimeWeekUseTimeCheckBox.IsChecked.GetValueOrDefault() ? Visibility.Visible : Visibility.Collapsed;

                    // 每月几号
                    TimeDayOfMonthTextBox.Text = _item.DayOfMonth.ToString();
                    // Same rule for the month-day form: checked only when the stored type is
                    // DayOfMonth.
                    TimeMonthUseTimeCheckBox.IsChecked = _item.UseTimeOfDay && _item.ConditionType == ConditionType.DayOfMonth;
                    TimeMonthHourTextBox.Text = _item.TargetHour.ToString("D2");
                    TimeMonthMinuteTextBox.Text = _item.TargetMinute.ToString("D2");
                    TimeMonthTimeGrid.Visibility = TimeMonthUseTimeCheckBox.IsChecked.GetValueOrDefault() ? Visibility.Visible : Visibility.Collapsed;

                    // 日期时间段
                    TimeDateTimeRangeStartDatePicker.SelectedDate = _item.DateTimeRangeStart.Date;
                    // The date picker gets only the date part, via .Date above; the hour and
                    // minute go into separate boxes, and OkButton_Click joins them again.
                    TimeDateTimeRangeStartHourTextBox.Text = _item.DateTimeRangeStart.Hour.ToString("D2");
                    TimeDateTimeRangeStartMinuteTextBox.Text = _item.DateTimeRangeStart.Minute.ToString("D2");
                    TimeDateTimeRangeEndDatePicker.SelectedDate = _item.DateTimeRangeEnd.Date;
                    TimeDateTimeRangeEndHourTextBox.Text = _item.DateTimeRangeEnd.Hour.ToString("D2");
                    TimeDateTimeRangeEndMinuteTextBox.Text = _item.DateTimeRangeEnd.Minute.ToString("D2");

                    // 条件满足是否执行否则部分
                    TimeConditionHasElseCheckBox.IsChecked = _item.VariableName == "HasElse";

                    // 执行模式
                    switch (_item.ExecuteMode)
                    {
                        // Same index order as the image condition's execute-mode list, with
                        // EveryTime as the default at index 0.
                        case ConditionExecuteMode.OncePerDay:
                            TimeExecuteModeComboBox.SelectedIndex = 1;
                            break;
                        case ConditionExecuteMode.OnceOnly:
                            TimeExecuteModeComboBox.SelectedIndex = 2;
                            break;
                        case ConditionExecuteMode.LoopWhileTrue:
                            TimeExecuteModeComboBox.SelectedIndex = 3;
                            break;
                        default:
                            TimeExecuteModeComboBox.SelectedIndex = 0;
                            break;
                    }

                    // Called after SelectedIndex is set so that exactly one time sub-panel is
                    // visible for the loaded type.
                    UpdateTimeConditionPanelVisibility();
                    break;

                // 直到找到块
                case ItemType.LoopUntilFound:
                    LoopUntilFoundPanel.Visibility = Visibility.Visible;
                    // LoopUntilFound reuses the item's ImagePath, WaitTime (as the polling
                    // interval) and TimeoutMs fields.
                    LoopUntilImagePathTextBox.Text = _item.ImagePath;
                    LoopUntilIntervalTextBox.Text = _item.WaitTime.ToString();
                    LoopUntilTimeoutTextBox.Text = _item.TimeoutMs.ToString();
                    break;

                // 超时跳转块
                case ItemType.TimeoutJump:
                    TimeoutJumpPanel.Visibility = Visibility.Visible;
                    TimeoutImagePathTextBox.Text = _item.ImagePath;
                    // TimeoutMs is shown as a plain integer; OkButton_Click accepts only values
                    // above zero.
                    TimeoutMsTextBox.Text = _item.TimeoutMs.ToString();
                    TimeoutJumpTargetComboBox.Text = _item.TimeoutJumpTarget;
                    break;

                // 设置变量块
                case ItemType.SetVariable:
                    SetVariablePanel.Visibility = Visibility.Visible;
                    EditVariableNameTextBox.Text = _item.VariableName;
                    EditVariableValueTextBox.Text = _item.VariableValue;
                    break;

                // 执行文件块
                case ItemType.ExecuteFile:
                    ExecuteFilePanel.Visibility = Visibility.Visible;
                    // The path and arguments are shown as stored; OkButton_Click trims them on
                    // save.
                    EditExecuteFilePathTextBox.Text = _item.ExecuteFilePath;
                    EditExecuteArgumentsTextBox.Text = _item.ExecuteArguments;

                    switch (_item.WindowStyle)
                    {
                        case AppProcessWindowStyle.Hidden:
                            // Window-style indexes 0 to 3 mean Normal, Hidden, Minimized and
                            // Maximized, both here and in the URL block below.
                            EditExecuteWindowStyleComboBox.SelectedIndex = 1;
                            break;
                        case AppProcessWindowStyle.Minimized:
                            EditExecuteWindowStyleComboBox.SelectedIndex = 2;
                            break;
                        case AppProcessWindowStyle.Maximized:
                            EditExecuteWindowStyleComboBox.SelectedIndex = 3;
                            break;
                        default:
                            EditExecuteWindowStyleComboBox.SelectedIndex = 0;
                            break;
                    }

                    EditWaitForExitCheckBox.IsChecked = _item.WaitForExit;
                    EditExecuteTimeoutTextBox.Text = _item.ExecuteTimeout.ToString();
                    break;

                // 打开网址块
                case ItemType.OpenUrl:
                    OpenUrlPanel.Visibility = Visibility.Visible;

                    // 加载数据时规范化URL输入
                    string normalizedUrl = string.IsNullOrEmpty(_item.Url) ? "" : NormalizeUrlInput(_item.Url);
                    EditUrlTextBox.Text = normalizedUrl;

                    EditUrlWaitForCloseCheckBox.IsChecked = _item.UrlWaitForClose;

                    switch (_item.UrlWindowStyle)
                    {
                        case AppProcessWindowStyle.Hidden:
                            EditUrlWindowStyleComboBox.SelectedIndex = 1;
                            break;
                        case AppProcessWindowStyle.Minimized:
                            EditUrlWindowStyleComboBox.SelectedIndex = 2;
                            break;
                        case AppProcessWindowStyle.Maximized:
                            EditUrlWindowStyleComboBox.SelectedIndex = 3;
                            break;
                        default:
                            EditUrlWindowStyleComboBox.SelectedIndex = 0;
                            break;
                    }

                    // 加载自定义浏览器设置
                    EditUseCustomBrowserCheckBox.IsChecked = _item.UseCustomBrowser;
                    // A null path is shown as an empty box.
                    EditCustomBrowserPathTextBox.Text = _item.CustomBrowserPath ?? string.Empty;
                    // The grid is shown by hand rather than through the Checked handler, which
                    // would otherwise be the only thing setting it.
                    EditCustomBrowserGrid.Visibility = _item.UseCustomBrowser ? Visibility.Visible : Visibility.Collapsed;
                    break;

                // 发送按键块
                case ItemType.SendKeys:
                    SendKeysPanel.Visibility = Visibility.Visible;
                    EditKeysToSendTextBox.Text = _item.KeysToSend;
                    EditKeyDelayTextBox.Text = _item.KeyDelay.ToString();
                    // Only SpecialKeys selects index 1; every other input type shows as plain text
                    // at index 0.
                    EditSendKeysInputTypeComboBox.SelectedIndex = _item.KeysInputType == SendKeysInputType.SpecialKeys ? 1 : 0;
                    // Only DesktopGlobal selects index 1; every other focus mode shows as index 0.
                    EditSendKeysFocusModeComboBox.SelectedIndex = _item.KeysFocusMode == SendKeysFocusMode.DesktopGlobal ? 1 : 0;

                    // Called after the index is set so the hint text, label, Enter behaviour and
                    // height match the loaded input type.
                    UpdateEditSendKeysHintVisibility();
                    break;

                // 结束进程块
                case ItemType.KillProcess:
                    KillProcessPanel.Visibility = Visibility.Visible;
                    // The process name is shown as stored; OkButton_Click trims it on save.
                    EditProcessNameTextBox.Text = _item.ProcessName;
                    EditKillAllInstancesCheckBox.IsChecked = _item.KillAllInstances;
                    break;
            }
        }

        // 加载星期复选框状态
        private void LoadWeekDaysCheckBoxes()
        {
            // SelectedDays is a flags value, and each day's checkbox reflects whether that one bit
            // is set, so Monday|Friday ticks exactly those two boxes.
            TimeMondayCheckBox.IsChecked = _item.SelectedDays.HasFlag(WeekDays.Monday);
            TimeTuesdayCheckBox.IsChecked = _item.SelectedDays.HasFlag(WeekDays.Tuesday);
            TimeWednesdayCheckBox.IsChecked = _item.SelectedDays.HasFlag(WeekDays.Wednesday);
            TimeThursdayCheckBox.IsChecked = _item.SelectedDays.HasFlag(WeekDays.Thursday);
            TimeFridayCheckBox.IsChecked = _item.SelectedDays.HasFlag(WeekDays.Friday);
            TimeSaturdayCheckBox.IsChecked = _item.SelectedDays.HasFlag(WeekDays.Saturday);
            TimeSundayCheckBox.IsChecked = _item.SelectedDays.HasFlag(WeekDays.Sunday);
        }

        // 获取选中的星期（时间条件块）
        private WeekDays GetTimeSelectedWeekDays()
        {
            // Starts from None and ORs in one bit per ticked box. With Monday and Friday ticked
            // the result is Monday|Friday; with nothing ticked it stays None, and OkButton_Click
            // stores that as is.
            WeekDays selected = WeekDays.None;
            if (TimeMondayCheckBox.IsChecked.GetValueOrDefault())
                selected |= WeekDays.Monday;
            if (TimeTuesdayCheckBox.IsChecked.GetValueOrDefault())
                selected |= WeekDays.Tuesday;
            if (TimeWednesdayCheckBox.IsChecked.GetValueOrDefault())
                selected |= WeekDays.Wednesday;
            if (TimeThursdayCheckBox.IsChecked.GetValueOrDefault())
                selected |= WeekDays.Thursday;
            if (TimeFridayCheckBox.IsChecked.GetValueOrDefault())
                selected |= WeekDays.Friday;
            if (TimeSaturdayCheckBox.IsChecked.GetValueOrDefault())
                selected |= WeekDays.Saturday;
            if (TimeSundayCheckBox.IsChecked.GetValueOrDefault())
                selected |= WeekDays.Sunday;
            // Reads only the checkboxes, so the weekday shortcut buttons change the saved days
            // only through the boxes they tick.
            return selected;
        }

        // 循环类型改变
        private void LoopTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only the "Count" tag shows the count box; Forever, UntilFail and no selection hide
            // it.
            string tag = LoopTypeComboBox.SelectedItem is ComboBoxItem item ? item.Tag.ToString() : "";
            LoopCountPanel.Visibility = tag == "Count" ? Visibility.Visible : Visibility.Collapsed;
        }

        // 条件类型改变
        private void ConditionTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateIfConditionPanelVisibility();
        }

        // 更新如果找到图像块的面板可见性
        private void UpdateIfConditionPanelVisibility()
        {
            // No selection gives an empty tag, which hides both sub-panels.
            string tag = ConditionTypeComboBox.SelectedItem is ComboBoxItem item ? item.Tag.ToString() : "";
            bool isImageCondition = tag == "ImageExists" || tag == "ImageNotExists";
            ImageConditionPanel.Visibility = isImageCondition ? Visibility.Visible : Visibility.Collapsed;

            // The image panel and the variable panel depend on separate tag pairs, so at most one
            // of them is visible.
            bool isVariableCondition = tag == "VariableEquals" || tag == "VariableGreater";
            VariableConditionPanel.Visibility = isVariableCondition ? Visibility.Visible : Visibility.Collapsed;
        }

        // 时间条件类型改变
        private void TimeConditionTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateTimeConditionPanelVisibility();
        }

        // 更新时间条件块的面板可见性
        private void UpdateTimeConditionPanelVisibility()
        {
            // Read the tag first, then collapse everything, so a type change never leaves two time
            // sub-panels open.
            string tag = TimeConditionTypeComboBox.SelectedItem is ComboBoxItem item ? item.Tag.ToString() : "";

            // 先隐藏所有面板
            TimeDateConditionPanel.Visibility = Visibility.Collapsed;
            // All five sub-panels are collapsed before one is shown again; an unknown or empty tag
            // leaves all of them hidden.
            TimeRangeConditionPanel.Visibility = Visibility.Collapsed;
            TimeWeekDayConditionPanel.Visibility = Visibility.Collapsed;
            TimeDayOfMonthConditionPanel.Visibility = Visibility.Collapsed;
            TimeDateTimeRangeConditionPanel.Visibility = Visibility.Collapsed;

            // 显示对应的面板
            switch (tag)
            {
                // The case strings must match the Tags of the time-condition list items and the
                // tag switch in OkButton_Click.
                case "DateEquals":
                    TimeDateConditionPanel.Visibility = Visibility.Visible;
                    break;
                case "TimeRange":
                    TimeRangeConditionPanel.Visibility = Visibility.Visible;
                    break;
                case "DayOfWeek":
                    TimeWeekDayConditionPanel.Visibility = Visibility.Visible;
                    break;
                case "DayOfMonth":
                    TimeDayOfMonthConditionPanel.Visibility = Visibility.Visible;
                    break;
                case "DateTimeRange":
                    TimeDateTimeRangeConditionPanel.Visibility = Visibility.Visible;
                    break;
            }
        }

        // 时间条件 - 日期等于的勾选事件处理
        private void TimeDateUseTime_Changed(object sender, RoutedEventArgs e)
        {
            // A null IsChecked (indeterminate) counts as unchecked, so the time grid is hidden.
            TimeDateTimeGrid.Visibility = TimeDateUseTimeCheckBox.IsChecked.GetValueOrDefault() ? Visibility.Visible : Visibility.Collapsed;
        }

        // 时间条件 - 星期几的勾选事件处理
        private void TimeWeekUseTime_Changed(object sender, RoutedEventArgs e)
        {
            // Same rule for the weekday form's time grid.
            TimeWeekTimeGrid.Visibility = TimeWeekUseTimeCheckBox.IsChecked.GetValueOrDefault() ? Visibility.Visible : Visibility.Collapsed;
        }

        // 时间条件 - 每月几号的勾选事件处理
        private void TimeMonthUseTime_Changed(object sender, RoutedEventArgs e)
        {
            // Same rule for the month-day form's time grid.
            TimeMonthTimeGrid.Visibility = TimeMonthUseTimeCheckBox.IsChecked.GetValueOrDefault() ? Visibility.Visible : Visibility.Collapsed;
        }

        // 时间条件 - 全选星期几
        private void TimeSelectAllWeekDays_Click(object sender, RoutedEventArgs e)
        {
            // The shortcut buttons set the checkboxes only; the item gets the days through
            // GetTimeSelectedWeekDays when OK is pressed.
            TimeMondayCheckBox.IsChecked = true;
            TimeTuesdayCheckBox.IsChecked = true;
            TimeWednesdayCheckBox.IsChecked = true;
            TimeThursdayCheckBox.IsChecked = true;
            TimeFridayCheckBox.IsChecked = true;
            TimeSaturdayCheckBox.IsChecked = true;
            TimeSundayCheckBox.IsChecked = true;
        }

        // 时间条件 - 全选工作日
        private void TimeSelectWeekdays_Click(object sender, RoutedEventArgs e)
        {
            // Weekdays: Monday to Friday on, Saturday and Sunday off.
            TimeMondayCheckBox.IsChecked = true;
            TimeTuesdayCheckBox.IsChecked = true;
            TimeWednesdayCheckBox.IsChecked = true;
            TimeThursdayCheckBox.IsChecked = true;
            TimeFridayCheckBox.IsChecked = true;
            TimeSaturdayCheckBox.IsChecked = false;
            TimeSundayCheckBox.IsChecked = false;
        }

        // 时间条件 - 全选周末
        private void TimeSelectWeekend_Click(object sender, RoutedEventArgs e)
        {
            // Weekend: only Saturday and Sunday on.
            TimeMondayCheckBox.IsChecked = false;
            TimeTuesdayCheckBox.IsChecked = false;
            TimeWednesdayCheckBox.IsChecked = false;
            TimeThursdayCheckBox.IsChecked = false;
            TimeFridayCheckBox.IsChecked = false;
            TimeSaturdayCheckBox.IsChecked = true;
            TimeSundayCheckBox.IsChecked = true;
        }

        // 时间条件 - 全不选
        private void TimeDeselectAllWeekDays_Click(object sender, RoutedEventArgs e)
        {
            // Clearing every box leads to WeekDays.None being saved if the user confirms.
            TimeMondayCheckBox.IsChecked = false;
            TimeTuesdayCheckBox.IsChecked = false;
            TimeWednesdayCheckBox.IsChecked = false;
            TimeThursdayCheckBox.IsChecked = false;
            TimeFridayCheckBox.IsChecked = false;
            TimeSaturdayCheckBox.IsChecked = false;
            TimeSundayCheckBox.IsChecked = false;
        }

        // 自定义浏览器复选框选中事件
        private void EditUseCustomBrowserCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Showing the grid keeps the path that was already typed; only unchecking clears it.
            EditCustomBrowserGrid.Visibility = Visibility.Visible;
        }

        // 自定义浏览器复选框取消选中事件
        private void EditUseCustomBrowserCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            // Unchecking also empties the path, so checking again later starts from a blank box.
            // OkButton_Click likewise stores an empty path whenever the box is unchecked.
            EditCustomBrowserGrid.Visibility = Visibility.Collapsed;
            EditCustomBrowserPathTextBox.Text = string.Empty;
        }

        // 浏览自定义浏览器按钮事件
        private void EditBrowseCustomBrowserButton_Click(object sender, RoutedEventArgs e)
        {
            // The first filter entry lists four browser executables by name; the second allows any
            // .exe file.
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "浏览器程序|chrome.exe;msedge.exe;firefox.exe;iexplore.exe|所有文件|*.exe",
                Title = "选择浏览器程序"
            };

            // ShowDialog returns a nullable bool, so only an explicit true (a file was picked)
            // replaces the path; cancelling keeps what was there.
            if (dialog.ShowDialog() == true)
            {
                EditCustomBrowserPathTextBox.Text = dialog.FileName;
            }
        }

        /// <summary>
        /// 确定按钮点击事件
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Writes the controls back into _item for its ItemType only. Fields whose input fails
            // the checks keep their old values unless a branch gives its own fallback. Item types
            // without a case go straight to closing with DialogResult true.
            switch (_item.ItemType)
            {
                // 循环块
                case ItemType.Loop:
                    // With no loop-type selection nothing is written and the loop stays as it was.
                    if (LoopTypeComboBox.SelectedItem is ComboBoxItem loopItem)
                    {
                        string tag = loopItem.Tag.ToString();
                        switch (tag)
                        {
                            case "Count":
                                _item.LoopType = LoopType.Count;
                                // An unreadable or non-positive count falls back to 1, so "abc"
                                // and "0" both store 1 while "5" stores 5.
                                if (int.TryParse(LoopCountTextBox.Text, out int count) && count > 0)
                                    _item.LoopCount = count;
                                else
                                    _item.LoopCount = 1;
                                break;
                            case "Forever":
                                _item.LoopType = LoopType.Forever;
                                break;
                            case "UntilFail":
                                _item.LoopType = LoopType.UntilFail;
                                break;
                        }
                    }
                    break;

                // 跳转块
                case ItemType.Jump:
                    // Trimmed text is stored even if it names no existing label, and may be empty.
                    _item.JumpTarget = JumpTargetComboBox.Text.Trim();
                    break;

                // 次数跳转块
                case ItemType.CountJump:
                    _item.JumpTarget = CountJumpTargetComboBox.Text.Trim();
                    // The target is always written, but the count only when it parses and is above
                    // zero; otherwise the old JumpCount is kept.
                    if (int.TryParse(JumpCountTextBox.Text, out int countJump) && countJump > 0)
                        _item.JumpCount = countJump;
                    break;

                // 标记块
                case ItemType.Label:
                    _item.LabelName = LabelNameTextBox.Text.Trim();
                    break;

                // 等待块
                case ItemType.Wait:
                    // Zero is allowed; negative or unreadable input keeps the old WaitTime.
                    if (int.TryParse(WaitTimeTextBox.Text, out int waitMs) && waitMs >= 0)
                        _item.WaitTime = waitMs;
                    break;

                // 如果找到图像块
                case ItemType.IfImage:
                    // An unknown or missing tag saves ImageExists, the same fallback LoadItemData
                    // uses when showing.
                    string condTag = ConditionTypeComboBox.SelectedItem is ComboBoxItem condItem ? condItem.Tag.ToString() : "";
                    switch (condTag)
                    {
                        case "ImageExists":
                            _item.ConditionType = ConditionType.ImageExists;
                            break;
                        case "ImageNotExists":
                            _item.ConditionType = ConditionType.ImageNotExists;
                            break;
                        case "VariableEquals":
                            _item.ConditionType = ConditionType.VariableEquals;
                            break;
                        case "VariableGreater":
                            _item.ConditionType = ConditionType.VariableGreater;
                            break;
                        default:
                            _item.ConditionType = ConditionType.ImageExists;
                            break;
                    }

                    _item.ConditionImagePath = ConditionImagePathTextBox.Text.Trim();
                    _item.VariableName = VariableNameTextBox.Text.Trim();
                    // Parsed with the current culture; text that does not parse leaves
                    // CompareValue unchanged.
                    if (double.TryParse(CompareValueTextBox.Text, out double compareVal))
                        _item.CompareValue = compareVal;

                    string execTag = ExecuteModeComboBox.SelectedItem is ComboBoxItem execItem ? execItem.Tag.ToString() : "";
                    switch (execTag)
                    {
                        case "OncePerDay":
                            _item.ExecuteMode = ConditionExecuteMode.OncePerDay;
                            break;
                        case "OnceOnly":
                            _item.ExecuteMode = ConditionExecuteMode.OnceOnly;
                            break;
                        case "LoopWhileTrue":
                            _item.ExecuteMode = ConditionExecuteMode.LoopWhileTrue;
                            break;
                        default:
                            _item.ExecuteMode = ConditionExecuteMode.EveryTime;
                            break;
                    }
                    // Called on every confirm of this item type, after the condition and mode are
                    // written, even when nothing in the dialog changed.
                    _item.ResetConditionState();
                    break;

                // 时间条件块
                case ItemType.TimeCondition:
                    // Only the selected type's fields are written. The other sub-panels' values
                    // are ignored, and the shared TargetHour/TargetMinute are overwritten only by
                    // the form that uses them.
                    if (TimeConditionTypeComboBox.SelectedItem is ComboBoxItem tcItem)
                    {
                        string tag = tcItem.Tag.ToString();
                        switch (tag)
                        {
                            case "DateEquals":
                                _item.ConditionType = ConditionType.DateEquals;
                                if (TimeTargetDatePicker.SelectedDate.HasValue)
                                    _item.TargetDate = TimeTargetDatePicker.SelectedDate.Value;
                                _item.UseTimeOfDay = TimeDateUseTimeCheckBox.IsChecked.GetValueOrDefault();
                                if (_item.UseTimeOfDay)
                                {
                                    // The TryParse results are ignored on purpose: failed parsing
                                    // leaves 0, which is then clamped. So "" gives 00, "25" gives
                                    // 23 and "-3" gives 0.
                                    int.TryParse(TimeDateHourTextBox.Text, out int hour);
                                    int.TryParse(TimeDateMinuteTextBox.Text, out int minute);
                                    // Clamping keeps the hour in 0 to 23 and the minute in 0 to
                                    // 59.
                                    _item.TargetHour = Math.Max(0, Math.Min(23, hour));
                                    _item.TargetMinute = Math.Max(0, Math.Min(59, minute));
                                }
                                break;
                            case "TimeRange":
                                _item.ConditionType = ConditionType.TimeRange;
                                // Same parse-then-clamp rule. Start "9" and "70" with end "18" and
                                // "30" give a range of 09:59 to 18:30.
                                int.TryParse(TimeRangeStartHourTextBox.Text, out int startH);
                                int.TryParse(TimeRangeStartMinuteTextBox.Text, out int startM);
                                int.TryParse(TimeRangeEndHourTextBox.Text, out int endH);
                                int.TryParse(TimeRangeEndMinuteTextBox.Text, out int endM);
                                // Seconds are always 0, and the start is stored without any check
                                // against the end.
                                _item.TimeRangeStart = new TimeSpan(Math.Max(0, Math.Min(23, startH)), Math.Max(0, Math.Min(59, startM)), 0);
                                _item.TimeRangeEnd = new TimeSpan(Math.Max(0, Math.Min(23, endH)), Math.Max(0, Math.Min(59, endM)), 0);
                                // A time range uses no separate time of day, so the shared flag is
                                // cleared, and the other forms' use-time checkboxes will show
                                // unchecked next time.
                                _item.UseTimeOfDay = false;
                                break;
                            case "DayOfWeek":
                                _item.ConditionType = ConditionType.DayOfWeek;
                                // The day set comes straight from the checkboxes, and None is a
                                // possible result.
                                _item.SelectedDays = GetTimeSelectedWeekDays();
                                _item.UseTimeOfDay = TimeWeekUseTimeCheckBox.IsChecked.GetValueOrDefault();
                                if (_item.UseTimeOfDay)
                                {
                                    int.TryParse(TimeWeekHourTextBox.Text, out int h);
                                    int.TryParse(TimeWeekMinuteTextBox.Text, out int m);
                                    _item.TargetHour = Math.Max(0, Math.Min(23, h));
                                    _item.TargetMinute = Math.Max(0, Math.Min(59, m));
                                }
                                break;
                            case "DayOfMonth":
                                _item.ConditionType = ConditionType.DayOfMonth;
                                // Only a parsable day from 1 to 31 replaces DayOfMonth; "0", "32"
                                // or text keep the old value.
                                if (int.TryParse(TimeDayOfMonthTextBox.Text, out int day) && day >= 1 && day <= 31)
                                    _item.DayOfMonth = day;
                                _item.UseTimeOfDay = TimeMonthUseTimeCheckBox.IsChecked.GetValueOrDefault();
                                if (_item.UseTimeOfDay)
                                {
                                    int.TryParse(TimeMonthHourTextBox.Text, out int h);
                                    int.TryParse(TimeMonthMinuteTextBox.Text, out int m);
                                    _item.TargetHour = Math.Max(0, Math.Min(23, h));
                                    _item.TargetMinute = Math.Max(0, Math.Min(59, m));
                                }
                                break;
                            case "DateTimeRange":
                                _item.ConditionType = ConditionType.DateTimeRange;
                                // The full date and time are both in the range, so the shared
                                // time-of-day flag is cleared.
                                _item.UseTimeOfDay = false;
                                // An empty start picker keeps the old DateTimeRangeStart; the end
                                // is handled the same way on its own.
                                if (TimeDateTimeRangeStartDatePicker.SelectedDate.HasValue)
                                {
                                    int.TryParse(TimeDateTimeRangeStartHourTextBox.Text, out int sh);
                                    int.TryParse(TimeDateTimeRangeStartMinuteTextBox.Text, out int sm);
                                    // Built from midnight of the picked date plus the clamped hour
                                    // and minute, so hour "8" and minute "30" give that date at
                                    // 08:30.
                                    _item.DateTimeRangeStart = TimeDateTimeRangeStartDatePicker.SelectedDate.Value.Date
                                        .AddHours(Math.Max(0, Math.Min(23, sh)))
                                        .AddMinutes(Math.Max(0, Math.Min(59, sm)));
                                }
                                if (TimeDateTimeRangeEndDatePicker.SelectedDate.HasValue)
                                {
                                    int.TryParse(TimeDateTimeRangeEndHourTextBox.Text, out int eh);
                                    int.TryParse(TimeDateTimeRangeEndMinuteTextBox.Text, out int em);
                                    _item.DateTimeRangeEnd = TimeDateTimeRangeEndDatePicker.SelectedDate.Value.Date
                                        .AddHours(Math.Max(0, Math.Min(23, eh)))
                                        .AddMinutes(Math.Max(0, Math.Min(59, em)));
                                }
                                break;
                        }
                    }

                    // For time conditions VariableName carries the else flag, which is the only
                    // use this block makes of it: "HasElse" when ticked, empty otherwise.
                    // LoadItemData compares against the same exact string. This runs even when no
                    // time type is selected.
                    _item.VariableName = TimeConditionHasElseCheckBox.IsChecked.GetValueOrDefault() ? "HasElse" : "";

                    // Same tag mapping as the image condition; a missing or unknown tag saves
                    // EveryTime.
                    string tcExecTag = TimeExecuteModeComboBox.SelectedItem is ComboBoxItem execItemTC ? execItemTC.Tag.ToString() : "";
                    switch (tcExecTag)
                    {
                        case "OncePerDay":
                            _item.ExecuteMode = ConditionExecuteMode.OncePerDay;
                            break;
                        case "OnceOnly":
                            _item.ExecuteMode = ConditionExecuteMode.OnceOnly;
                            break;
                        case "LoopWhileTrue":
                            _item.ExecuteMode = ConditionExecuteMode.LoopWhileTrue;
                            break;
                        default:
                            _item.ExecuteMode = ConditionExecuteMode.EveryTime;
                            break;
                    }
                    // As with the image condition, the condition state is reset on every confirm
                    // once the new settings are written.
                    _item.ResetConditionState();
                    break;

                // 直到找到块
                case ItemType.LoopUntilFound:
                    _item.ImagePath = LoopUntilImagePathTextBox.Text.Trim();
                    // The polling interval must be at least 100; smaller or unreadable values keep
                    // the old WaitTime.
                    if (int.TryParse(LoopUntilIntervalTextBox.Text, out int interval) && interval >= 100)
                        _item.WaitTime = interval;
                    // A timeout of zero is accepted here, unlike in the timeout-jump block below,
                    // which needs a value above zero.
                    if (int.TryParse(LoopUntilTimeoutTextBox.Text, out int timeoutMs) && timeoutMs >= 0)
                        _item.TimeoutMs = timeoutMs;
                    break;

                // 超时跳转块
                case ItemType.TimeoutJump:
                    _item.ImagePath = TimeoutImagePathTextBox.Text.Trim();
                    // Zero, negative or unreadable input keeps the old TimeoutMs, while the target
                    // is stored trimmed whatever it is.
                    if (int.TryParse(TimeoutMsTextBox.Text, out int toutMs) && toutMs > 0)
                        _item.TimeoutMs = toutMs;
                    _item.TimeoutJumpTarget = TimeoutJumpTargetComboBox.Text.Trim();
                    break;

                // 设置变量块
                case ItemType.SetVariable:
                    _item.VariableName = EditVariableNameTextBox.Text.Trim();
                    _item.VariableValue = EditVariableValueTextBox.Text.Trim();
                    break;

                // 执行文件块
                case ItemType.ExecuteFile:
                    _item.ExecuteFilePath = EditExecuteFilePathTextBox.Text.Trim();
                    _item.ExecuteArguments = EditExecuteArgumentsTextBox.Text.Trim();

                    // A missing or unknown style tag saves Normal, which matches index 0 in
                    // LoadItemData.
                    string styleTag = EditExecuteWindowStyleComboBox.SelectedItem is ComboBoxItem styleItem ? styleItem.Tag.ToString() : "";
                    switch (styleTag)
                    {
                        case "Hidden":
                            _item.WindowStyle = AppProcessWindowStyle.Hidden;
                            break;
                        case "Minimized":
                            _item.WindowStyle = AppProcessWindowStyle.Minimized;
                            break;
                        case "Maximized":
                            _item.WindowStyle = AppProcessWindowStyle.Maximized;
                            break;
                        default:
                            _item.WindowStyle = AppProcessWindowStyle.Normal;
                            break;
                    }

                    _item.WaitForExit = EditWaitForExitCheckBox.IsChecked.GetValueOrDefault();

                    // Zero is accepted; negative or unreadable input keeps the old ExecuteTimeout.
                    if (int.TryParse(EditExecuteTimeoutTextBox.Text, out int execTimeout) && execTimeout >= 0)
                        _item.ExecuteTimeout = execTimeout;
                    break;

                // 打开网址块
                case ItemType.OpenUrl:
                    _item.Url = NormalizeUrlInput(EditUrlTextBox.Text.Trim());
                    _item.UrlWaitForClose = EditUrlWaitForCloseCheckBox.IsChecked.GetValueOrDefault();

                    string urlStyleTag = EditUrlWindowStyleComboBox.SelectedItem is ComboBoxItem urlStyleItem ? urlStyleItem.Tag.ToString() : "";
                    switch (urlStyleTag)
                    {
                        case "Hidden":
                            _item.UrlWindowStyle = AppProcessWindowStyle.Hidden;
                            break;
                        case "Minimized":
                            _item.UrlWindowStyle = AppProcessWindowStyle.Minimized;
                            break;
                        case "Maximized":
                            _item.UrlWindowStyle = AppProcessWindowStyle.Maximized;
                            break;
                        default:
                            _item.UrlWindowStyle = AppProcessWindowStyle.Normal;
                            break;
                    }

                    // 保存自定义浏览器设置
                    _item.UseCustomBrowser = EditUseCustomBrowserCheckBox.IsChecked.GetValueOrDefault();
                    // The path is stored only while the custom browser is in use; otherwise it is
                    // saved empty, matching the clearing done when the box is unchecked.
                    _item.CustomBrowserPath = _item.UseCustomBrowser ? EditCustomBrowserPathTextBox.Text.Trim() : string.Empty;
                    break;

                // 发送按键块
                case ItemType.SendKeys:
                    // Stored without trimming, so leading or trailing spaces and line breaks in
                    // the text are kept.
                    _item.KeysToSend = EditKeysToSendTextBox.Text;
                    // A delay of zero is allowed; negative or unreadable input keeps the old
                    // KeyDelay.
                    if (int.TryParse(EditKeyDelayTextBox.Text, out int keyDelay) && keyDelay >= 0)
                        _item.KeyDelay = keyDelay;

                    string focusTag = EditSendKeysFocusModeComboBox.SelectedItem is ComboBoxItem focusItem ? focusItem.Tag.ToString() : "";
                    // Only the "DesktopGlobal" tag selects global mode; any other tag or no
                    // selection saves WindowFocus.
                    _item.KeysFocusMode = focusTag == "DesktopGlobal" ? SendKeysFocusMode.DesktopGlobal : SendKeysFocusMode.WindowFocus;

                    string inputTypeTag = EditSendKeysInputTypeComboBox.SelectedItem is ComboBoxItem inputTypeItem ? inputTypeItem.Tag.ToString() : "";
                    // Only the "SpecialKeys" tag saves key-code mode; everything else saves
                    // PlainText.
                    _item.KeysInputType = (inputTypeTag == "SpecialKeys") ? SendKeysInputType.SpecialKeys : SendKeysInputType.PlainText;
                    break;

                // 结束进程块
                case ItemType.KillProcess:
                    _item.ProcessName = EditProcessNameTextBox.Text.Trim();
                    _item.KillAllInstances = EditKillAllInstancesCheckBox.IsChecked.GetValueOrDefault();
                    break;
            }

            // Reached for every item type once its fields are written. Setting DialogResult needs
            // the window to have been opened with ShowDialog, and true tells the caller the item
            // was updated.
            DialogResult = true;
            Close();
        }

        // 取消按钮点击事件
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // False tells the caller to ignore the dialog. The item needs no restoring, because
            // only OkButton_Click writes to it.
            DialogResult = false;
            Close();
        }
    }
}
