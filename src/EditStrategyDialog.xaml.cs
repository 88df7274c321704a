/*
 * Edits one scheduled automation strategy in a modal window. The constructor fills the yearly day
 * list and a default repeat window, then takes the caller's strategy or creates a new one with a
 * numbered default name. LoadStrategyData copies that strategy into the controls, and the
 * schedule-type selection decides which of the six schedule panels is shown. The weekly buttons
 * and the repeat check boxes change only control state. OK validates the controls, parses them
 * back into the same strategy object with hours, minutes and days clamped into range, and closes
 * with DialogResult true so the caller can read the result through GetStrategy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace 图灵点击器
{
    public partial class EditStrategyDialog : Window
    {
        /// <summary>
        /// Holds either the instance passed to the constructor or a fresh one. OkButton_Click
        /// writes into it in place, so a caller that passed a strategy sees its own object changed.
        /// </summary>
        private readonly AutoStrategy _strategy;

        /// <summary>
        /// Passing null means "create a new strategy". The repeat defaults are set before
        /// LoadStrategyData runs, so they stay on screen only when the loaded strategy has no start
        /// time or end time of its own.
        /// </summary>
        public EditStrategyDialog(AutoStrategy strategy = null)
        {
            InitializeComponent();
            
            // 初始化每年执行的日期下拉框
            for (int i = 1; i <= 31; i++)
            {
                // The Tag holds the day number as text, 1 to 31. Item i sits at index i-1, which
                // is what the index clamping in LoadStrategyData and the Tag parsing in
                // OkButton_Click rely on.
                var item = new ComboBoxItem { Tag = i.ToString(), Content = $"{i}日" };
                YearlyDayComboBox.Items.Add(item);
            }
            
            // 初始化重复执行时间范围（默认开始时间为当前时间，结束时间为7天后）
            DateTime repeatStart = DateTime.Now.AddMinutes(1);
            // The default start is one minute ahead, so a start left untouched is not already in
            // the past.
            RepeatStartDatePicker.SelectedDate = repeatStart.Date;
            RepeatStartHourTextBox.Text = repeatStart.Hour.ToString("D2");
            RepeatStartMinuteTextBox.Text = repeatStart.Minute.ToString("D2");
            // Only the end date gets a default here. The end hour and minute boxes keep whatever
            // the XAML gives them unless LoadStrategyData fills them.
            RepeatEndDatePicker.SelectedDate = DateTime.Now.AddDays(7).Date;

            if (strategy == null)
            {
                _strategy = new AutoStrategy();
                // The default name is computed from the saved strategy file, so it can repeat a
                // name that is still unsaved in another open dialog.
                _strategy.Name = GenerateDefaultName();
            }
            else
            {
                _strategy = strategy;
            }

            LoadStrategyData();
        }
        
        /// <summary>
        /// Finds the smallest positive number not yet used after the default prefix in saved
        /// strategy names. For example, saved names with suffixes 1 and 3 give the set {1, 3}, and
        /// the loop stops at 2.
        /// </summary>
        private static string GenerateDefaultName()
        {
            var filePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AutoStrategies.json");
            var existingNumbers = new HashSet<int>();
            
            // Any read, parse or per-item error is swallowed. Numbers gathered before the
            // exception are still used, and with none gathered the result is suffix 1.
            try
            {
                if (System.IO.File.Exists(filePath))
                {
                    var json = System.IO.File.ReadAllText(filePath);
                    var strategies = System.Text.Json.JsonSerializer.Deserialize<List<AutoStrategy>>(json);
                    
                    if (strategies != null && strategies.Count > 0)
                    {
                        foreach (var strategy in strategies)
                        {
                            if (strategy.Name.StartsWith("新策略"))
                            {
                                var numberStr = strategy.Name.Substring("新策略".Length);
                                // Suffixes that are not integers, such as an empty suffix or
                                // letters, are ignored. Zero and negative values can be added but
                                // never block the search, because it starts at 1.
                                if (int.TryParse(numberStr, out int number))
                                {
                                    existingNumbers.Add(number);
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            
            int nextNumber = 1;
            // The loop always ends, because the set is finite.
            while (existingNumbers.Contains(nextNumber))
            {
                nextNumber++;
            }

            return $"新策略{nextNumber}";
        }

        /// <summary>
        /// Pushes every schedule section's values into the controls, not just the active type.
        /// Switching type in the dialog therefore shows the strategy's stored values for that type.
        /// </summary>
        private void LoadStrategyData()
        {
            NameTextBox.Text = _strategy.Name;
            ScriptPathTextBox.Text = PathHelper.ToAbsolutePath(_strategy.ScriptPath);
            EnabledCheckBox.IsChecked = _strategy.Enabled;
            
            // 执行类型
            int selectedIndex = _strategy.ScheduleType switch
            {
                StrategyScheduleType.OneTime => 0,
                StrategyScheduleType.Daily => 1,
                StrategyScheduleType.Weekly => 2,
                StrategyScheduleType.Monthly => 3,
                StrategyScheduleType.Yearly => 4,
                StrategyScheduleType.Repeat => 5,
                _ => 0
            };
            // The index order here must match the item order of the schedule-type combo box.
            // UpdatePanelVisibility and OkButton_Click read the item's Tag, not the index.
            ScheduleTypeComboBox.SelectedIndex = selectedIndex;

            // 单次执行
            OneTimeDatePicker.SelectedDate = _strategy.OneTimeDateTime.Date;
            // Hours and minutes are shown zero-padded to two digits, for example 9 becomes "09".
            OneTimeHourTextBox.Text = _strategy.OneTimeDateTime.Hour.ToString("D2");
            OneTimeMinuteTextBox.Text = _strategy.OneTimeDateTime.Minute.ToString("D2");

            // 每天执行
            DailyHourTextBox.Text = _strategy.DailyTime.Hours.ToString("D2");
            DailyMinuteTextBox.Text = _strategy.DailyTime.Minutes.ToString("D2");

            // 每周执行
            WeeklyMondayCheckBox.IsChecked = _strategy.WeeklyDays.HasFlag(WeekDays.Monday);
            WeeklyTuesdayCheckBox.IsChecked = _strategy.WeeklyDays.HasFlag(WeekDays.Tuesday);
            WeeklyWednesdayCheckBox.IsChecked = _strategy.WeeklyDays.HasFlag(WeekDays.Wednesday);
            WeeklyThursdayCheckBox.IsChecked = _strategy.WeeklyDays.HasFlag(WeekDays.Thursday);
            WeeklyFridayCheckBox.IsChecked = _strategy.WeeklyDays.HasFlag(WeekDays.Friday);
            WeeklySaturdayCheckBox.IsChecked = _strategy.WeeklyDays.HasFlag(WeekDays.Saturday);
            WeeklySundayCheckBox.IsChecked = _strategy.WeeklyDays.HasFlag(WeekDays.Sunday);
            WeeklyHourTextBox.Text = _strategy.WeeklyTime.Hours.ToString("D2");
            WeeklyMinuteTextBox.Text = _strategy.WeeklyTime.Minutes.ToString("D2");

            // 每月执行
            MonthlyDayComboBox.SelectedIndex = Math.Max(0, Math.Min(30, _strategy.MonthlyDay - 1));
            MonthlyHourTextBox.Text = _strategy.MonthlyTime.Hours.ToString("D2");
            MonthlyMinuteTextBox.Text = _strategy.MonthlyTime.Minutes.ToString("D2");

            // 每年执行
            YearlyMonthComboBox.SelectedIndex = Math.Max(0, Math.Min(11, _strategy.YearlyMonth - 1));
            YearlyDayComboBox.SelectedIndex = Math.Max(0, Math.Min(30, _strategy.YearlyDay - 1));
            YearlyHourTextBox.Text = _strategy.YearlyTime.Hours.ToString("D2");
            YearlyMinuteTextBox.Text = _strategy.YearlyTime.Minutes.ToString("D2");

            // 按时间间隔重复执行
            RepeatIntervalTextBox.Text = _strategy.RepeatInterval.ToString();
            // Only indexes 1 and 2 are produced here. Any other unit value falls back to the
            // minutes position.
            int unitIndex = _strategy.RepeatUnit switch
            {
                RepeatIntervalUnit.Minutes => 1,
                RepeatIntervalUnit.Hours => 2,
                _ => 1
            };
            RepeatUnitComboBox.SelectedIndex = unitIndex;
            
            // 开始时间和结束时间
            RepeatStartTimeCheckBox.IsChecked = _strategy.UseRepeatStartTime;
            // Visibility is set directly as well as through IsChecked, because WPF raises Checked
            // or Unchecked only when the value changes. Without this line, a box that is already
            // false would leave the panel in its XAML state.
            if (_strategy.UseRepeatStartTime)
            {
                RepeatStartTimePanel.Visibility = Visibility.Visible;
                RepeatStartDatePicker.SelectedDate = _strategy.RepeatStartTime.Date;
                RepeatStartHourTextBox.Text = _strategy.RepeatStartTime.Hour.ToString("D2");
                RepeatStartMinuteTextBox.Text = _strategy.RepeatStartTime.Minute.ToString("D2");
            }
            else
            {
                RepeatStartTimePanel.Visibility = Visibility.Collapsed;
            }
            
            // The end-time check box follows whether an end time is stored, not the
            // UseRepeatEndTime flag. A strategy saved with the flag on but no end value reopens
            // unchecked.
            if (_strategy.RepeatEndTime.HasValue)
            {
                RepeatEndTimeCheckBox.IsChecked = true;
                RepeatEndTimePanel.Visibility = Visibility.Visible;
                RepeatEndDatePicker.SelectedDate = _strategy.RepeatEndTime.Value.Date;
                RepeatEndHourTextBox.Text = _strategy.RepeatEndTime.Value.Hour.ToString("D2");
                RepeatEndMinuteTextBox.Text = _strategy.RepeatEndTime.Value.Minute.ToString("D2");
            }
            else
            {
                RepeatEndTimeCheckBox.IsChecked = false;
                RepeatEndTimePanel.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Only fills the text box with the full chosen path. Conversion to a relative path happens
        /// in OkButton_Click.
        /// </summary>
        private void BrowseScriptButton_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog
            {
                Filter = "图像列表文件|*.imglist|所有文件|*.*",
                Title = "选择脚本文件",
                InitialDirectory = PathHelper.GetListsDirectory()
            };

            if (openFileDialog.ShowDialog() == true)
            {
                ScriptPathTextBox.Text = openFileDialog.FileName;
            }
        }

        private void ScheduleTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdatePanelVisibility();
        }

        /// <summary>
        /// Exactly one panel is shown for a known tag. With no selection or an unrecognised tag,
        /// every panel is collapsed.
        /// </summary>
        private void UpdatePanelVisibility()
        {
            var selectedItem = ScheduleTypeComboBox.SelectedItem as ComboBoxItem;
            var tag = selectedItem?.Tag.ToString() ?? "";

            OneTimePanel.Visibility = tag == "OneTime" ? Visibility.Visible : Visibility.Collapsed;
            DailyPanel.Visibility = tag == "Daily" ? Visibility.Visible : Visibility.Collapsed;
            WeeklyPanel.Visibility = tag == "Weekly" ? Visibility.Visible : Visibility.Collapsed;
            MonthlyPanel.Visibility = tag == "Monthly" ? Visibility.Visible : Visibility.Collapsed;
            YearlyPanel.Visibility = tag == "Yearly" ? Visibility.Visible : Visibility.Collapsed;
            RepeatPanel.Visibility = tag == "Repeat" ? Visibility.Visible : Visibility.Collapsed;
        }

        private void WeeklySelectAll_Click(object sender, RoutedEventArgs e)
        {
            WeeklyMondayCheckBox.IsChecked = true;
            WeeklyTuesdayCheckBox.IsChecked = true;
            WeeklyWednesdayCheckBox.IsChecked = true;
            WeeklyThursdayCheckBox.IsChecked = true;
            WeeklyFridayCheckBox.IsChecked = true;
            WeeklySaturdayCheckBox.IsChecked = true;
            WeeklySundayCheckBox.IsChecked = true;
        }

        private void WeeklySelectWeekdays_Click(object sender, RoutedEventArgs e)
        {
            WeeklyMondayCheckBox.IsChecked = true;
            WeeklyTuesdayCheckBox.IsChecked = true;
            WeeklyWednesdayCheckBox.IsChecked = true;
            WeeklyThursdayCheckBox.IsChecked = true;
            WeeklyFridayCheckBox.IsChecked = true;
            WeeklySaturdayCheckBox.IsChecked = false;
            WeeklySundayCheckBox.IsChecked = false;
        }

        private void WeeklySelectWeekend_Click(object sender, RoutedEventArgs e)
        {
            WeeklyMondayCheckBox.IsChecked = false;
            WeeklyTuesdayCheckBox.IsChecked = false;
            WeeklyWednesdayCheckBox.IsChecked = false;
            WeeklyThursdayCheckBox.IsChecked = false;
            WeeklyFridayCheckBox.IsChecked = false;
            WeeklySaturdayCheckBox.IsChecked = true;
            WeeklySundayCheckBox.IsChecked = true;
        }

        private void WeeklyDeselectAll_Click(object sender, RoutedEventArgs e)
        {
            WeeklyMondayCheckBox.IsChecked = false;
            WeeklyTuesdayCheckBox.IsChecked = false;
            WeeklyWednesdayCheckBox.IsChecked = false;
            WeeklyThursdayCheckBox.IsChecked = false;
            WeeklyFridayCheckBox.IsChecked = false;
            WeeklySaturdayCheckBox.IsChecked = false;
            WeeklySundayCheckBox.IsChecked = false;
        }

        private void RepeatStartTimeCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            RepeatStartTimePanel.Visibility = Visibility.Visible;
        }

        private void RepeatStartTimeCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            RepeatStartTimePanel.Visibility = Visibility.Collapsed;
        }

        private void RepeatEndTimeCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            RepeatEndTimePanel.Visibility = Visibility.Visible;
        }

        private void RepeatEndTimeCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            RepeatEndTimePanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Builds the flag set by OR-ing one bit per checked box. A null or unchecked box adds
        /// nothing, so no boxes checked gives WeekDays.None.
        /// </summary>
        private WeekDays GetWeeklySelectedDays()
        {
            WeekDays days = WeekDays.None;
            if (WeeklyMondayCheckBox.IsChecked == true) days |= WeekDays.Monday;
            if (WeeklyTuesdayCheckBox.IsChecked == true) days |= WeekDays.Tuesday;
            if (WeeklyWednesdayCheckBox.IsChecked == true) days |= WeekDays.Wednesday;
            if (WeeklyThursdayCheckBox.IsChecked == true) days |= WeekDays.Thursday;
            if (WeeklyFridayCheckBox.IsChecked == true) days |= WeekDays.Friday;
            if (WeeklySaturdayCheckBox.IsChecked == true) days |= WeekDays.Saturday;
            if (WeeklySundayCheckBox.IsChecked == true) days |= WeekDays.Sunday;
            return days;
        }

        /// <summary>
        /// Clamps parsed text into [min, max] and returns min for anything unparsable. For example,
        /// "75" with the range 0 to 59 gives 59, and "ab" gives 0.
        /// </summary>
        private int GetIntValue(string value, int min, int max)
        {
            if (int.TryParse(value, out int result))
            {
                return Math.Max(min, Math.Min(max, result));
            }
            return min;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(NameTextBox.Text))
            {
                MessageBox.Show("请输入策略名称", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The existence check runs on the path as typed, before it is converted to a relative
            // form for storage.
            if (string.IsNullOrWhiteSpace(ScriptPathTextBox.Text) || !System.IO.File.Exists(ScriptPathTextBox.Text))
            {
                MessageBox.Show("请选择有效的脚本文件", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _strategy.Name = NameTextBox.Text.Trim();
            _strategy.ScriptPath = PathHelper.ToRelativePath(ScriptPathTextBox.Text);
            _strategy.Enabled = EnabledCheckBox.IsChecked == true;

            // 执行类型
            var selectedItem = ScheduleTypeComboBox.SelectedItem as ComboBoxItem;
            // The schedule type is taken from the selected item's Tag. Without a selection, the
            // tag is empty, no case matches, and the stored schedule fields are left as they were.
            var tag = selectedItem?.Tag.ToString() ?? "";

            switch (tag)
            {
                case "OneTime":
                    _strategy.ScheduleType = StrategyScheduleType.OneTime;
                    // With no date picked, the one-time value is left unchanged and the
                    // future-time check is skipped.
                    if (OneTimeDatePicker.SelectedDate.HasValue)
                    {
                        int hour = GetIntValue(OneTimeHourTextBox.Text, 0, 23);
                        int minute = GetIntValue(OneTimeMinuteTextBox.Text, 0, 59);
                        // The result is midnight of the picked day plus the hours and minutes. For
                        // example, hour 9 and minute 5 give 09:05 on that day.
                        _strategy.OneTimeDateTime = OneTimeDatePicker.SelectedDate.Value.Date
                            .AddHours(hour)
                            .AddMinutes(minute);
                            
                        // A time equal to the current moment is also rejected. The early return
                        // keeps the dialog open.
                        if (_strategy.OneTimeDateTime <= DateTime.Now)
                        {
                            MessageBox.Show("单次执行时间必须大于当前时间", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                    }
                    break;
                    
                case "Daily":
                    _strategy.ScheduleType = StrategyScheduleType.Daily;
                    _strategy.DailyTime = new TimeSpan(
                        GetIntValue(DailyHourTextBox.Text, 0, 23),
                        GetIntValue(DailyMinuteTextBox.Text, 0, 59),
                        0);
                    break;
                    
                case "Weekly":
                    _strategy.ScheduleType = StrategyScheduleType.Weekly;
                    var weeklyDays = GetWeeklySelectedDays();
                    // An empty weekly selection is refused rather than saved as a schedule that
                    // never matches.
                    if (weeklyDays == WeekDays.None)
                    {
                        MessageBox.Show("请至少选择一个星期", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    _strategy.WeeklyDays = weeklyDays;
                    _strategy.WeeklyTime = new TimeSpan(
                        GetIntValue(WeeklyHourTextBox.Text, 0, 23),
                        GetIntValue(WeeklyMinuteTextBox.Text, 0, 59),
                        0);
                    break;
                    
                case "Monthly":
                    _strategy.ScheduleType = StrategyScheduleType.Monthly;
                    var monthlyDay = MonthlyDayComboBox.SelectedItem as ComboBoxItem;
                    // If no day item is selected or its Tag does not parse, MonthlyDay keeps its
                    // previous value.
                    if (monthlyDay != null && int.TryParse(monthlyDay.Tag.ToString(), out int monthlyDayValue))
                        _strategy.MonthlyDay = Math.Max(1, Math.Min(31, monthlyDayValue));
                    _strategy.MonthlyTime = new TimeSpan(
                        GetIntValue(MonthlyHourTextBox.Text, 0, 23),
                        GetIntValue(MonthlyMinuteTextBox.Text, 0, 59),
                        0);
                    break;
                    
                case "Yearly":
                    _strategy.ScheduleType = StrategyScheduleType.Yearly;
                    var yearlyMonth = YearlyMonthComboBox.SelectedItem as ComboBoxItem;
                    // The month is read from the item's Tag and clamped to 1 to 12. The day below
                    // is read the same way and clamped to 1 to 31.
                    if (yearlyMonth != null && int.TryParse(yearlyMonth.Tag.ToString(), out int yearlyMonthValue))
                        _strategy.YearlyMonth = Math.Max(1, Math.Min(12, yearlyMonthValue));
                    var yearlyDay = YearlyDayComboBox.SelectedItem as ComboBoxItem;
                    if (yearlyDay != null && int.TryParse(yearlyDay.Tag.ToString(), out int yearlyDayValue))
                        _strategy.YearlyDay = Math.Max(1, Math.Min(31, yearlyDayValue));
                    _strategy.YearlyTime = new TimeSpan(
                        GetIntValue(YearlyHourTextBox.Text, 0, 23),
                        GetIntValue(YearlyMinuteTextBox.Text, 0, 59),
                        0);
                    break;
                    
                case "Repeat":
                    _strategy.ScheduleType = StrategyScheduleType.Repeat;
                    
                    // A missing, non-numeric, zero or negative interval becomes 5 in the chosen
                    // unit.
                    if (int.TryParse(RepeatIntervalTextBox.Text, out int interval) && interval > 0)
                    {
                        _strategy.RepeatInterval = interval;
                    }
                    else
                    {
                        _strategy.RepeatInterval = 5;
                    }
                    
                    var selectedUnit = RepeatUnitComboBox.SelectedItem as ComboBoxItem;
                    var unitTag = selectedUnit?.Tag.ToString() ?? "";
                    // Any unit tag other than "Hours", including no selection, is stored as
                    // minutes.
                    switch (unitTag)
                    {
                        case "Minutes":
                            _strategy.RepeatUnit = RepeatIntervalUnit.Minutes;
                            break;
                        case "Hours":
                            _strategy.RepeatUnit = RepeatIntervalUnit.Hours;
                            break;
                        default:
                            _strategy.RepeatUnit = RepeatIntervalUnit.Minutes;
                            break;
                    }
                    
                    // 开始时间（使用选择的日期和时间）
                    _strategy.UseRepeatStartTime = RepeatStartTimeCheckBox.IsChecked == true;
                    // An unchecked box, or a checked box with no date picked, stores the current
                    // moment as the start.
                    if (_strategy.UseRepeatStartTime && RepeatStartDatePicker.SelectedDate.HasValue)
                    {
                        int startHour = GetIntValue(RepeatStartHourTextBox.Text, 0, 23);
                        int startMinute = GetIntValue(RepeatStartMinuteTextBox.Text, 0, 59);
                        _strategy.RepeatStartTime = RepeatStartDatePicker.SelectedDate.Value.Date
                            .AddHours(startHour)
                            .AddMinutes(startMinute);
                    }
                    else
                    {
                        _strategy.RepeatStartTime = DateTime.Now;
                    }
                    
                    // 结束时间（使用选择的日期和时间）
                    _strategy.UseRepeatEndTime = RepeatEndTimeCheckBox.IsChecked == true;
                    // The flag can end up true while RepeatEndTime is null when no end date is
                    // picked. LoadStrategyData then shows the box unchecked.
                    if (_strategy.UseRepeatEndTime && RepeatEndDatePicker.SelectedDate.HasValue)
                    {
                        int endHour = GetIntValue(RepeatEndHourTextBox.Text, 0, 23);
                        int endMinute = GetIntValue(RepeatEndMinuteTextBox.Text, 0, 59);
                        _strategy.RepeatEndTime = RepeatEndDatePicker.SelectedDate.Value.Date
                            .AddHours(endHour)
                            .AddMinutes(endMinute);
                    }
                    else
                    {
                        _strategy.RepeatEndTime = null;
                    }
                    
                    // 验证时间范围
                    if (_strategy.UseRepeatStartTime && _strategy.UseRepeatEndTime && 
                        _strategy.RepeatEndTime.HasValue && 
                        _strategy.RepeatEndTime.Value <= _strategy.RepeatStartTime)
                    {
                        MessageBox.Show("结束时间必须大于开始时间", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    break;
            }

            // Setting DialogResult is allowed only when the window was opened with ShowDialog. A
            // true result tells the caller to read GetStrategy.
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Returns the same instance the dialog edited, so the caller's original object already
        /// holds the changes when one was passed in.
        /// </summary>
        public AutoStrategy GetStrategy()
        {
            return _strategy;
        }
    }
}
