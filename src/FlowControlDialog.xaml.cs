/*
 * Collects the settings for one flow-control step in a modal window and exposes them as read-only
 * properties. The steps include loops, jumps, labels, waits, image, variable and time conditions,
 * variables, running files, opening URLs, sending keys and ending processes. The constructor seeds
 * every property and many controls with defaults, fills the three jump-target combo boxes from the
 * given label list, and selects the item tagged "Loop" so TypeComboBox_SelectionChanged shows the
 * matching panel. The selection handlers for item type, loop type, condition type and
 * time-condition type swap visible panels and help text. OkButton_Click checks only the fields of
 * SelectedItemType and copies them into properties before setting DialogResult to true; any failed
 * check shows a warning and keeps the dialog open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using WpfColor = System.Windows.Media.Color;
using WpfRectangle = System.Windows.Shapes.Rectangle;
using WpfLinearGradientBrush = System.Windows.Media.LinearGradientBrush;
using WpfGradientStop = System.Windows.Media.GradientStop;
using WpfTextAlignment = System.Windows.TextAlignment;
using WpfFontWeights = System.Windows.FontWeights;
using WpfSelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;
using WpfComboBoxItem = System.Windows.Controls.ComboBoxItem;
using WpfOpenFileDialog = Microsoft.Win32.OpenFileDialog;
using WpfFolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;

namespace 图灵点击器
{
    public partial class FlowControlDialog : Window
    {
        /// <summary>
        /// Label names taken from the caller, or an empty list when null is passed. They fill the
        /// jump-target combo boxes and are checked for duplicates when a Label step is confirmed.
        /// </summary>
        private readonly List<string> _existingLabels;
        /// <summary>
        /// Stored unchanged and exposed through InsertAtIndex for the caller. Nothing in this
        /// dialog reads it otherwise.
        /// </summary>
        private readonly int? _insertAtIndex;

        /// <summary>
        /// Set by TypeComboBox_SelectionChanged from the selected item's Tag, not by OK. It decides
        /// which branch of OkButton_Click validates and which properties the caller should read.
        /// </summary>
        public ItemType SelectedItemType { get; private set; }
        /// <summary>
        /// Set by LoopTypeComboBox_SelectionChanged. For Count loops, OK also fills LoopCount.
        /// </summary>
        public LoopType SelectedLoopType { get; private set; }
        /// <summary>
        /// Written on OK only for Count loops, within 1..10000. Forever and UntilFail loops leave
        /// the constructor default of 1.
        /// </summary>
        public int LoopCount { get; private set; }
        public string JumpTarget { get; private set; }
        public string CountJumpTarget { get; private set; }
        /// <summary>
        /// Number of counted jumps, validated on OK to 1..10000.
        /// </summary>
        public int JumpCount { get; private set; }
        public string LabelName { get; private set; }
        /// <summary>
        /// Whole number of milliseconds, zero or more, with no upper limit on OK.
        /// </summary>
        public int WaitTime { get; private set; }
        /// <summary>
        /// Shared by IfImage and TimeCondition steps. Whichever branch of OkButton_Click runs
        /// writes the matching enum value.
        /// </summary>
        public ConditionType ConditionType { get; private set; }
        public string ConditionImagePath { get; private set; }
        public string VariableName { get; private set; }
        /// <summary>
        /// Parsed with double.TryParse, which follows the current culture's decimal separator.
        /// </summary>
        public double CompareValue { get; private set; }
        public DateTime TargetDate { get; private set; }
        /// <summary>
        /// TimeRangeStart and TimeRangeEnd are hours and minutes with seconds always 0. OK does not
        /// check their order, so 22:00 to 06:00 is stored as given.
        /// </summary>
        public TimeSpan TimeRangeStart { get; private set; }
        public TimeSpan TimeRangeEnd { get; private set; }
        /// <summary>
        /// Bit flags built from the seven weekday check boxes. OK rejects WeekDays.None for the
        /// DayOfWeek condition.
        /// </summary>
        public WeekDays SelectedDays { get; private set; }
        public int DayOfMonth { get; private set; }
        /// <summary>
        /// Full date and time of each end of a DateTimeRange condition. OK requires the end to be
        /// strictly later than the start.
        /// </summary>
        public DateTime DateTimeRangeStart { get; private set; }
        public DateTime DateTimeRangeEnd { get; private set; }
        /// <summary>
        /// Shared by IfImage and TimeCondition. Both map the mode combo's Tag the same way, and
        /// anything unrecognised becomes EveryTime.
        /// </summary>
        public ConditionExecuteMode ExecuteMode { get; private set; }
        public bool TimeConditionHasElse { get; private set; }
        /// <summary>
        /// TargetHour and TargetMinute are written only when the matching "use time" check box is
        /// ticked. Otherwise they keep their int default of 0.
        /// </summary>
        public int TargetHour { get; private set; }
        public int TargetMinute { get; private set; }
        /// <summary>
        /// Set for DateEquals, DayOfWeek and DayOfMonth conditions from their own check boxes.
        /// TimeRange and DateTimeRange never assign it.
        /// </summary>
        public bool UseTimeOfDay { get; private set; }
        public string LoopUntilImagePath { get; private set; }
        /// <summary>
        /// Polling interval in milliseconds, at least 100 on OK. LoopUntilTimeout takes 0 or more,
        /// and the help text treats 0 as no timeout.
        /// </summary>
        public int LoopUntilInterval { get; private set; }
        public int LoopUntilTimeout { get; private set; }
        public string TimeoutImagePath { get; private set; }
        /// <summary>
        /// Must be greater than 0 on OK, unlike LoopUntilTimeout where 0 is accepted.
        /// </summary>
        public int TimeoutMs { get; private set; }
        public string TimeoutJumpTarget { get; private set; }
        public string SetVariableName { get; private set; }
        public string SetVariableValue { get; private set; }
        /// <summary>
        /// Path or command name, trimmed. Its existence is not checked because bare command names
        /// are accepted.
        /// </summary>
        public string ExecuteFilePath { get; private set; }
        public string ExecuteArguments { get; private set; }
        public string ExecuteWorkingDir { get; private set; }
        public AppProcessWindowStyle ProcessWindowStyle { get; private set; }
        public bool WaitForExit { get; private set; }
        /// <summary>
        /// Unparsable or negative input is stored as 0 without a warning.
        /// </summary>
        public int ExecuteTimeout { get; private set; }
        public string Url { get; private set; }
        public bool UrlWaitForClose { get; private set; }
        public AppProcessWindowStyle UrlWindowStyle { get; private set; }
        /// <summary>
        /// Empty unless UseCustomBrowser is ticked. The path is checked only when picked through
        /// the browse button, not when typed.
        /// </summary>
        public string CustomBrowserPath { get; private set; }
        public bool UseCustomBrowser { get; private set; }
        /// <summary>
        /// Kept untrimmed so that leading and trailing spaces or newlines in plain text are sent as
        /// typed.
        /// </summary>
        public string KeysToSend { get; private set; }
        /// <summary>
        /// Falls back to 50 when the delay box holds an invalid or negative value.
        /// </summary>
        public int KeyDelay { get; private set; }
        public SendKeysFocusMode KeysFocusMode { get; private set; }
        public SendKeysInputType KeysInputType { get; private set; }
        public string ProcessName { get; private set; }
        public bool KillAllInstances { get; private set; }

        public int? InsertAtIndex => _insertAtIndex;

        /// <summary>
        /// Builds the dialog for one new step. The labels feed the jump-target lists, and
        /// insertAtIndex is passed back through InsertAtIndex.
        /// </summary>
        public FlowControlDialog(List<string> existingLabels, int? insertAtIndex = null)
        {
            // Must run before any named control is touched, since those fields are null until the
            // XAML is loaded.
            InitializeComponent();
            _existingLabels = existingLabels ?? new List<string>();
            _insertAtIndex = insertAtIndex;

            // Defaults for every property, so the caller reads sensible values even for fields the
            // chosen step type never fills.
            LoopCount = 1;
            JumpTarget = string.Empty;
            CountJumpTarget = string.Empty;
            JumpCount = 1;
            LabelName = string.Empty;
            WaitTime = 1000;
            ConditionType = ConditionType.ImageExists;
            ConditionImagePath = string.Empty;
            VariableName = string.Empty;
            CompareValue = 0;
            // The date defaults are taken from the clock when the dialog is built, not when OK is
            // pressed.
            TargetDate = DateTime.Today;
            TimeRangeStart = new TimeSpan(9, 0, 0);
            TimeRangeEnd = new TimeSpan(18, 0, 0);
            SelectedDays = WeekDays.EveryDay;
            DayOfMonth = 1;
            DateTimeRangeStart = DateTime.Now;
            DateTimeRangeEnd = DateTime.Now.AddDays(7);
            ExecuteMode = ConditionExecuteMode.EveryTime;
            LoopUntilImagePath = string.Empty;
            LoopUntilInterval = 1000;
            LoopUntilTimeout = 0;
            TimeoutImagePath = string.Empty;
            TimeoutMs = 5000;
            TimeoutJumpTarget = string.Empty;
            SetVariableName = string.Empty;
            SetVariableValue = string.Empty;
            ExecuteFilePath = string.Empty;
            ExecuteArguments = string.Empty;
            ExecuteWorkingDir = string.Empty;
            ProcessWindowStyle = AppProcessWindowStyle.Normal;
            WaitForExit = true;
            ExecuteTimeout = 0;
            Url = string.Empty;
            UrlWaitForClose = false;
            UrlWindowStyle = AppProcessWindowStyle.Normal;
            CustomBrowserPath = string.Empty;
            UseCustomBrowser = false;
            KeysToSend = string.Empty;
            KeyDelay = 50;
            KeysFocusMode = SendKeysFocusMode.WindowFocus;
            KeysInputType = SendKeysInputType.PlainText;
            ProcessName = string.Empty;
            KillAllInstances = false;

            // Fills the three jump-target combo boxes and clears their text, so their hints show
            // from the start.
            UpdateJumpTargetComboBoxes();

            // Keeps the date pickers and weekday boxes in line with the TargetDate, DateTimeRange
            // and SelectedDays defaults above.
            TimeTargetDatePicker.SelectedDate = DateTime.Today;
            TimeDateTimeRangeStartDatePicker.SelectedDate = DateTime.Today;
            TimeDateTimeRangeEndDatePicker.SelectedDate = DateTime.Today.AddDays(7);
            TimeSelectAllWeekDays();

            ExecuteWindowStyleComboBox.SelectedIndex = 0;
            WaitForExitCheckBox.IsChecked = true;
            ExecuteTimeoutTextBox.Text = "0";
            UrlWindowStyleComboBox.SelectedIndex = 0;
            UrlWaitForCloseCheckBox.IsChecked = false;
            SendKeysFocusModeComboBox.SelectedIndex = 0;
            SendKeysInputTypeComboBox.SelectedIndex = 0;
            // Called directly so the hint and the keys box layout match the first input type.
            // Setting SelectedIndex to its current value raises no SelectionChanged, so this
            // covers that case.
            UpdateSendKeysHintVisibility();
            ExecuteModeComboBox.SelectedIndex = 0;
            TimeExecuteModeComboBox.SelectedIndex = 0;
            UseCustomBrowserCheckBox.IsChecked = false;
            // Starts hidden to match the unchecked custom-browser box.
            CustomBrowserGrid.Visibility = Visibility.Collapsed;

            // Finds the Loop item by its Tag rather than by a fixed index. Selecting it raises
            // TypeComboBox_SelectionChanged, which sets SelectedItemType and shows the loop panel.
            // If no item carries that Tag, nothing is selected.
            for (int i = 0; i < TypeComboBox.Items.Count; i++)
            {
                if (TypeComboBox.Items[i] is WpfComboBoxItem item && item.Tag.ToString() == "Loop")
                {
                    TypeComboBox.SelectedIndex = i;
                    break;
                }
            }
        }

        /// <summary>
        /// Returns the Screenshots folder under the application base directory and creates it if
        /// missing. The image pickers can then always open in it.
        /// </summary>
        private static string GetScreenshotsDirectory()
        {
            string baseDir = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Screenshots");
            if (!System.IO.Directory.Exists(baseDir))
            {
                System.IO.Directory.CreateDirectory(baseDir);
            }
            return baseDir;
        }

        private static string NormalizeUrlInput(string url)
        {
            // Null or blank input is returned unchanged. OkButton_Click only calls this after
            // rejecting blank text.
            if (string.IsNullOrWhiteSpace(url))
                return url;

            url = url.Trim();

            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return url;
            }

            // Prefixes 192.168., 127. and 10., the regex for 172.16. through 172.31., bare
            // "localhost" and "localhost:" with a port all count as local.
            if (url.StartsWith("192.168.", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("127.", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("10.", StringComparison.OrdinalIgnoreCase) ||
                System.Text.RegularExpressions.Regex.IsMatch(url, @"^172\.(1[6-9]|2[0-9]|3[01])\.") ||
                url.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("localhost:"))
            {
                return "http://" + url;
            }

            return "https://" + url;
        }

        /// <summary>
        /// Lets the caller prefill the URL box. The caret moves to the end, and TextChanged hides
        /// the URL hint.
        /// </summary>
        public void SetExampleUrl(string exampleUrl)
        {
            UrlTextBox.Text = exampleUrl;
            UrlTextBox.Select(UrlTextBox.Text.Length, 0);
        }

        private void SendKeysInputTypeComboBox_SelectionChanged(object sender, WpfSelectionChangedEventArgs e)
        {
            UpdateSendKeysHintVisibility();
        }

        /// <summary>
        /// The input-type Tag "SpecialKeys" switches to key-code mode. In that mode Enter does not
        /// add a newline and the box is 60 high. Any other Tag, or no selection, gives plain-text
        /// mode, where Enter inserts a newline and the box is 80 high. Either way the matching hint
        /// is shown and the label text changes.
        /// </summary>
        private void UpdateSendKeysHintVisibility()
        {
            var selectedItem = SendKeysInputTypeComboBox.SelectedItem as WpfComboBoxItem;
            string inputType = selectedItem?.Tag.ToString() ?? "";
            bool isSpecialKey = inputType == "SpecialKeys";

            if (isSpecialKey)
            {
                SpecialKeysHint.Visibility = Visibility.Visible;
                PlainTextHint.Visibility = Visibility.Collapsed;
                InputLabel.Text = "按键代码:";
                KeysToSendTextBox.AcceptsReturn = false;
                KeysToSendTextBox.Height = 60;
                KeysToSendTextBox.TextWrapping = TextWrapping.Wrap;
            }
            else
            {
                SpecialKeysHint.Visibility = Visibility.Collapsed;
                PlainTextHint.Visibility = Visibility.Visible;
                InputLabel.Text = "文本内容:";
                KeysToSendTextBox.AcceptsReturn = true;
                KeysToSendTextBox.Height = 80;
                KeysToSendTextBox.TextWrapping = TextWrapping.Wrap;
            }
        }

        /// <summary>
        /// Shows the hour and minute fields for the date condition only while the box is ticked. OK
        /// reads those fields only in that state too.
        /// </summary>
        private void TimeDateUseTime_Changed(object sender, RoutedEventArgs e)
        {
            TimeDateTimeGrid.Visibility = TimeDateUseTimeCheckBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }

        private void TimeWeekUseTime_Changed(object sender, RoutedEventArgs e)
        {
            TimeWeekTimeGrid.Visibility = TimeWeekUseTimeCheckBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }

        private void TimeMonthUseTime_Changed(object sender, RoutedEventArgs e)
        {
            TimeMonthTimeGrid.Visibility = TimeMonthUseTimeCheckBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Clears all three jump-target combo boxes and refills each with the same labels in list
        /// order, duplicates included. Their text is emptied and their hints are re-evaluated last,
        /// so the hints reflect the cleared text.
        /// </summary>
        private void UpdateJumpTargetComboBoxes()
        {
            JumpTargetComboBox.Items.Clear();
            CountJumpTargetComboBox.Items.Clear();
            TimeoutJumpTargetComboBox.Items.Clear();

            JumpTargetComboBox.Text = string.Empty;
            CountJumpTargetComboBox.Text = string.Empty;
            TimeoutJumpTargetComboBox.Text = string.Empty;

            foreach (string label in _existingLabels)
            {
                JumpTargetComboBox.Items.Add(label);
                CountJumpTargetComboBox.Items.Add(label);
                TimeoutJumpTargetComboBox.Items.Add(label);
            }

            // 更新占位符显示
            UpdateJumpTargetPlaceholder();
            UpdateCountJumpTargetPlaceholder();
            UpdateTimeoutJumpTargetPlaceholder();
        }

        /// <summary>
        /// Collapses every parameter panel, then shows the one for the chosen Tag and sets
        /// SelectedItemType and the help text. LoopEnd, Break, End, Else and EndIf have no panel
        /// and show only help. An unrecognised Tag leaves all panels hidden and SelectedItemType
        /// unchanged. Some types also reset their fields each time they are chosen, such as the
        /// jump targets, the jump count to "1", the timeout to "5000" and the label name.
        /// </summary>
        private void TypeComboBox_SelectionChanged(object sender, WpfSelectionChangedEventArgs e)
        {
            var selectedItem = TypeComboBox.SelectedItem as WpfComboBoxItem;
            string type = selectedItem?.Tag.ToString() ?? "";

            LoopPanel.Visibility = Visibility.Collapsed;
            JumpPanel.Visibility = Visibility.Collapsed;
            CountJumpPanel.Visibility = Visibility.Collapsed;
            LabelPanel.Visibility = Visibility.Collapsed;
            WaitPanel.Visibility = Visibility.Collapsed;
            IfImagePanel.Visibility = Visibility.Collapsed;
            TimeConditionPanel.Visibility = Visibility.Collapsed;
            SetVariablePanel.Visibility = Visibility.Collapsed;
            LoopUntilFoundPanel.Visibility = Visibility.Collapsed;
            TimeoutJumpPanel.Visibility = Visibility.Collapsed;
            ExecuteFilePanel.Visibility = Visibility.Collapsed;
            OpenUrlPanel.Visibility = Visibility.Collapsed;
            SendKeysPanel.Visibility = Visibility.Collapsed;
            KillProcessPanel.Visibility = Visibility.Collapsed;

            switch (type)
            {
                case "Loop":
                    SelectedItemType = ItemType.Loop;
                    LoopPanel.Visibility = Visibility.Visible;
                    HelpText.Text = GetLoopHelpText();
                    break;

                case "LoopEnd":
                    SelectedItemType = ItemType.LoopEnd;
                    HelpText.Text = GetLoopEndHelpText();
                    break;

                case "Break":
                    SelectedItemType = ItemType.Break;
                    HelpText.Text = GetBreakHelpText();
                    break;

                case "End":
                    SelectedItemType = ItemType.End;
                    HelpText.Text = GetEndHelpText();
                    break;

                case "Jump":
                    SelectedItemType = ItemType.Jump;
                    JumpPanel.Visibility = Visibility.Visible;
                    HelpText.Text = GetJumpHelpText();
                    // Clears any earlier jump target each time Jump is chosen and then re-checks
                    // the hint, which now shows.
                    JumpTargetComboBox.Text = string.Empty;
                    UpdateJumpTargetPlaceholder();
                    break;

                case "CountJump":
                    SelectedItemType = ItemType.CountJump;
                    CountJumpPanel.Visibility = Visibility.Visible;
                    HelpText.Text = GetCountJumpHelpText();
                    CountJumpTargetComboBox.Text = string.Empty;
                    UpdateCountJumpTargetPlaceholder();
                    // Resets the counted-jump count to 1 every time CountJump is selected.
                    JumpCountTextBox.Text = "1";
                    break;

                case "LoopUntilFound":
                    SelectedItemType = ItemType.LoopUntilFound;
                    LoopUntilFoundPanel.Visibility = Visibility.Visible;
                    HelpText.Text = GetLoopUntilFoundHelpText();
                    break;

                case "TimeoutJump":
                    SelectedItemType = ItemType.TimeoutJump;
                    TimeoutJumpPanel.Visibility = Visibility.Visible;
                    HelpText.Text = GetTimeoutJumpHelpText();
                    TimeoutJumpTargetComboBox.Text = string.Empty;
                    UpdateTimeoutJumpTargetPlaceholder();
                    // Puts the timeout back to 5000 ms, matching the TimeoutMs default.
                    TimeoutMsTextBox.Text = "5000";
                    break;

                case "Wait":
                    SelectedItemType = ItemType.Wait;
                    WaitPanel.Visibility = Visibility.Visible;
                    HelpText.Text = GetWaitHelpText();
                    break;

                case "Label":
                    SelectedItemType = ItemType.Label;
                    LabelPanel.Visibility = Visibility.Visible;
                    HelpText.Text = GetLabelHelpText();
                    LabelNameTextBox.Text = string.Empty;
                    UpdateLabelNamePlaceholder();
                    break;

                case "IfImage":
                    SelectedItemType = ItemType.IfImage;
                    IfImagePanel.Visibility = Visibility.Visible;
                    // Selecting the first condition type may run
                    // ConditionTypeComboBox_SelectionChanged, which writes its own help text.
                    // Setting HelpText on the next line afterwards makes the general IfImage help
                    // the one that stays.
                    ConditionTypeComboBox.SelectedIndex = 0;
                    HelpText.Text = GetIfImageHelpText();
                    break;

                case "TimeCondition":
                    SelectedItemType = ItemType.TimeCondition;
                    TimeConditionPanel.Visibility = Visibility.Visible;
                    // Same order as IfImage: the time-condition type handler may overwrite
                    // HelpText, so the general time-condition help is set after it.
                    TimeConditionTypeComboBox.SelectedIndex = 0;
                    HelpText.Text = GetTimeConditionHelpText();
                    break;

                case "Else":
                    SelectedItemType = ItemType.Else;
                    HelpText.Text = GetElseHelpText();
                    break;

                case "EndIf":
                    SelectedItemType = ItemType.EndIf;
                    HelpText.Text = GetEndIfHelpText();
                    break;

                case "SetVariable":
                    SelectedItemType = ItemType.SetVariable;
                    SetVariablePanel.Visibility = Visibility.Visible;
                    HelpText.Text = GetSetVariableHelpText();
                    // 初始化占位符显示
                    UpdateSetVariableNamePlaceholder();
                    UpdateSetVariableValuePlaceholder();
                    break;

                case "ExecuteFile":
                    SelectedItemType = ItemType.ExecuteFile;
                    ExecuteFilePanel.Visibility = Visibility.Visible;
                    // The window style goes back to the first entry each time ExecuteFile is
                    // chosen.
                    ExecuteWindowStyleComboBox.SelectedIndex = 0;
                    HelpText.Text = GetExecuteFileHelpText();
                    // 延迟刷新占位符状态，确保XAML初始化完成后再检查Text值
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        UpdateExecuteFilePathPlaceholder();
                        UpdateExecuteArgumentsPlaceholder();
                    }), System.Windows.Threading.DispatcherPriority.Loaded);
                    break;

                case "OpenUrl":
                    SelectedItemType = ItemType.OpenUrl;
                    OpenUrlPanel.Visibility = Visibility.Visible;
                    // The URL window style also resets to the first entry on each selection, and
                    // the hint refresh is deferred the same way as for ExecuteFile.
                    UrlWindowStyleComboBox.SelectedIndex = 0;
                    HelpText.Text = GetOpenUrlHelpText();
                    // 延迟刷新占位符状态
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        UpdateUrlPlaceholder();
                    }), System.Windows.Threading.DispatcherPriority.Loaded);
                    break;

                case "SendKeys":
                    SelectedItemType = ItemType.SendKeys;
                    SendKeysPanel.Visibility = Visibility.Visible;
                    // Resets the focus mode to the first entry. The input type is left as it was.
                    SendKeysFocusModeComboBox.SelectedIndex = 0;
                    HelpText.Text = GetSendKeysHelpText();
                    break;

                case "KillProcess":
                    SelectedItemType = ItemType.KillProcess;
                    KillProcessPanel.Visibility = Visibility.Visible;
                    HelpText.Text = GetKillProcessHelpText();
                    break;
            }

            // Chooses the first loop type only when none is selected yet, so going back to Loop
            // keeps an earlier choice. When this does change the index, the loop-type handler
            // replaces the help text with that mode's help.
            if (type == "Loop")
            {
                if (LoopTypeComboBox.SelectedIndex == -1)
                {
                    LoopTypeComboBox.SelectedIndex = 0;
                }
            }
        }

        /// <summary>
        /// Maps the loop-type Tag to SelectedLoopType. The count field shows only for Count loops,
        /// and the help text changes to the mode's help. An unknown Tag leaves all three unchanged.
        /// </summary>
        private void LoopTypeComboBox_SelectionChanged(object sender, WpfSelectionChangedEventArgs e)
        {
            var selectedItem = LoopTypeComboBox.SelectedItem as WpfComboBoxItem;
            string type = selectedItem?.Tag.ToString() ?? "";

            switch (type)
            {
                case "Count":
                    SelectedLoopType = LoopType.Count;
                    LoopCountPanel.Visibility = Visibility.Visible;
                    HelpText.Text = GetCountLoopHelpText();
                    break;
                case "Forever":
                    SelectedLoopType = LoopType.Forever;
                    LoopCountPanel.Visibility = Visibility.Collapsed;
                    HelpText.Text = GetForeverLoopHelpText();
                    break;
                case "UntilFail":
                    SelectedLoopType = LoopType.UntilFail;
                    LoopCountPanel.Visibility = Visibility.Collapsed;
                    HelpText.Text = GetUntilFailLoopHelpText();
                    break;
            }
        }

        private void UseCustomBrowserCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            CustomBrowserGrid.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Unticking also clears the path box. OK stores an empty CustomBrowserPath in that state
        /// anyway.
        /// </summary>
        private void UseCustomBrowserCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            CustomBrowserGrid.Visibility = Visibility.Collapsed;
            CustomBrowserPathTextBox.Text = string.Empty;
        }

        /// <summary>
        /// Lets the user pick a browser executable. The chosen file must exist and end in .exe (any
        /// case), or a warning is shown and the box keeps its old value.
        /// </summary>
        private void BrowseCustomBrowserButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "浏览器程序|chrome.exe;msedge.exe;firefox.exe;iexplore.exe|所有文件|*.exe",
                Title = "选择浏览器程序"
            };

            if (dialog.ShowDialog() == true)
            {
                string selectedPath = dialog.FileName;
                // 验证文件是否存在且是可执行文件
                if (File.Exists(selectedPath) && selectedPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    CustomBrowserPathTextBox.Text = selectedPath;
                }
                else
                {
                    MessageBox.Show("请选择有效的可执行文件 (.exe)", "提示",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// Shows the image panel for the two image conditions or the variable panel for the two
        /// variable conditions, with a one-line help text for each. An unknown Tag leaves both
        /// panels hidden.
        /// </summary>
        private void ConditionTypeComboBox_SelectionChanged(object sender, WpfSelectionChangedEventArgs e)
        {
            var selectedItem = ConditionTypeComboBox.SelectedItem as WpfComboBoxItem;
            string type = selectedItem?.Tag.ToString() ?? "";

            ImageConditionPanel.Visibility = Visibility.Collapsed;
            VariableConditionPanel.Visibility = Visibility.Collapsed;

            switch (type)
            {
                case "ImageExists":
                case "ImageNotExists":
                    ImageConditionPanel.Visibility = Visibility.Visible;
                    HelpText.Text = type == "ImageExists" ? "【图像存在】当屏幕上存在指定图像时，条件满足" : "【图像不存在】当屏幕上不存在指定图像时，条件满足";
                    break;
                case "VariableEquals":
                case "VariableGreater":
                    VariableConditionPanel.Visibility = Visibility.Visible;
                    HelpText.Text = type == "VariableEquals" ? "【变量等于】当变量值等于比较值时，条件满足" : "【变量大于】当变量值大于比较值时，条件满足";
                    break;
            }
        }

        /// <summary>
        /// Hides all five time-condition panels, then shows the one for the chosen Tag with a short
        /// help text. An unknown Tag leaves every panel hidden.
        /// </summary>
        private void TimeConditionTypeComboBox_SelectionChanged(object sender, WpfSelectionChangedEventArgs e)
        {
            var selectedItem = TimeConditionTypeComboBox.SelectedItem as WpfComboBoxItem;
            string type = selectedItem?.Tag.ToString() ?? "";

            TimeDateConditionPanel.Visibility = Visibility.Collapsed;
            TimeRangeConditionPanel.Visibility = Visibility.Collapsed;
            TimeWeekDayConditionPanel.Visibility = Visibility.Collapsed;
            TimeDayOfMonthConditionPanel.Visibility = Visibility.Collapsed;
            TimeDateTimeRangeConditionPanel.Visibility = Visibility.Collapsed;

            switch (type)
            {
                case "DateEquals":
                    TimeDateConditionPanel.Visibility = Visibility.Visible;
                    HelpText.Text = "【指定日期】条件满足时执行后续步骤\n\n配合执行模式实现定时任务";
                    break;
                case "TimeRange":
                    TimeRangeConditionPanel.Visibility = Visibility.Visible;
                    HelpText.Text = "【时间段】每天指定时间段内条件满足\n支持跨天: 22:00 ~ 06:00";
                    break;
                case "DayOfWeek":
                    TimeWeekDayConditionPanel.Visibility = Visibility.Visible;
                    HelpText.Text = "【指定星期】每周特定星期几条件满足";
                    break;
                case "DayOfMonth":
                    TimeDayOfMonthConditionPanel.Visibility = Visibility.Visible;
                    HelpText.Text = "【每月日期】每月指定日期条件满足\n如当月无此日期则自动跳过";
                    break;
                case "DateTimeRange":
                    TimeDateTimeRangeConditionPanel.Visibility = Visibility.Visible;
                    HelpText.Text = "【日期时间范围】指定起止日期时间内条件满足";
                    break;
            }
        }

        /// <summary>
        /// The quick-select buttons tick all days, Monday to Friday, Saturday and Sunday, or none.
        /// GetTimeSelectedWeekDays reads the result on OK.
        /// </summary>
        private void TimeSelectAllWeekDays_Click(object sender, RoutedEventArgs e)
        {
            TimeSelectAllWeekDays();
        }

        private void TimeSelectWeekdays_Click(object sender, RoutedEventArgs e)
        {
            TimeMondayCheckBox.IsChecked = true;
            TimeTuesdayCheckBox.IsChecked = true;
            TimeWednesdayCheckBox.IsChecked = true;
            TimeThursdayCheckBox.IsChecked = true;
            TimeFridayCheckBox.IsChecked = true;
            TimeSaturdayCheckBox.IsChecked = false;
            TimeSundayCheckBox.IsChecked = false;
        }

        private void TimeSelectWeekend_Click(object sender, RoutedEventArgs e)
        {
            TimeMondayCheckBox.IsChecked = false;
            TimeTuesdayCheckBox.IsChecked = false;
            TimeWednesdayCheckBox.IsChecked = false;
            TimeThursdayCheckBox.IsChecked = false;
            TimeFridayCheckBox.IsChecked = false;
            TimeSaturdayCheckBox.IsChecked = true;
            TimeSundayCheckBox.IsChecked = true;
        }

        private void TimeDeselectAllWeekDays_Click(object sender, RoutedEventArgs e)
        {
            TimeMondayCheckBox.IsChecked = false;
            TimeTuesdayCheckBox.IsChecked = false;
            TimeWednesdayCheckBox.IsChecked = false;
            TimeThursdayCheckBox.IsChecked = false;
            TimeFridayCheckBox.IsChecked = false;
            TimeSaturdayCheckBox.IsChecked = false;
            TimeSundayCheckBox.IsChecked = false;
        }

        /// <summary>
        /// Ticks all seven boxes. The constructor uses it to match the WeekDays.EveryDay default.
        /// </summary>
        private void TimeSelectAllWeekDays()
        {
            TimeMondayCheckBox.IsChecked = true;
            TimeTuesdayCheckBox.IsChecked = true;
            TimeWednesdayCheckBox.IsChecked = true;
            TimeThursdayCheckBox.IsChecked = true;
            TimeFridayCheckBox.IsChecked = true;
            TimeSaturdayCheckBox.IsChecked = true;
            TimeSundayCheckBox.IsChecked = true;
        }

        /// <summary>
        /// ORs one flag in for each ticked box. For example, Monday and Friday ticked gives Monday
        /// | Friday, and nothing ticked gives WeekDays.None. IsChecked is nullable, so only true
        /// counts, and an indeterminate box is treated as unticked.
        /// </summary>
        private WeekDays GetTimeSelectedWeekDays()
        {
            WeekDays days = WeekDays.None;
            if (TimeMondayCheckBox.IsChecked == true) days |= WeekDays.Monday;
            if (TimeTuesdayCheckBox.IsChecked == true) days |= WeekDays.Tuesday;
            if (TimeWednesdayCheckBox.IsChecked == true) days |= WeekDays.Wednesday;
            if (TimeThursdayCheckBox.IsChecked == true) days |= WeekDays.Thursday;
            if (TimeFridayCheckBox.IsChecked == true) days |= WeekDays.Friday;
            if (TimeSaturdayCheckBox.IsChecked == true) days |= WeekDays.Saturday;
            if (TimeSundayCheckBox.IsChecked == true) days |= WeekDays.Sunday;
            return days;
        }

        /// <summary>
        /// Image pickers open in the Screenshots folder, creating it if needed. ShowDialog returns
        /// bool?, so only an explicit true fills the box and Cancel leaves it alone.
        /// </summary>
        private void SelectConditionImageButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "图像文件|*.jpg;*.jpeg;*.png;*.bmp", Title = "选择检测图像", InitialDirectory = GetScreenshotsDirectory() };
            if (dialog.ShowDialog() == true) ConditionImagePathTextBox.Text = dialog.FileName;
        }

        private void SelectLoopUntilImageButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "图像文件|*.jpg;*.jpeg;*.png;*.bmp", Title = "选择目标图像", InitialDirectory = GetScreenshotsDirectory() };
            if (dialog.ShowDialog() == true) LoopUntilImagePathTextBox.Text = dialog.FileName;
        }

        private void SelectTimeoutImageButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "图像文件|*.jpg;*.jpeg;*.png;*.bmp", Title = "选择检测图像", InitialDirectory = GetScreenshotsDirectory() };
            if (dialog.ShowDialog() == true) TimeoutImagePathTextBox.Text = dialog.FileName;
        }

        /// <summary>
        /// No starting folder is set here, unlike the image pickers. The filter lists .exe, .bat,
        /// .cmd and .ps1 and also offers all files.
        /// </summary>
        private void BrowseExecuteFileButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "可执行文件|*.exe;*.bat;*.cmd;*.ps1|所有文件|*.*", Title = "选择要执行的文件" };
            if (dialog.ShowDialog() == true) ExecuteFilePathTextBox.Text = dialog.FileName;
        }

        /// <summary>
        /// Uses the Windows Forms folder picker, disposed by the using block. The box is filled
        /// only when the result is OK.
        /// </summary>
        private void BrowseWorkingDirButton_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog { Description = "选择工作目录" })
            {
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) ExecuteWorkingDirTextBox.Text = dialog.SelectedPath;
            }
        }

        /// <summary>
        /// The Get...HelpText methods return fixed strings that the selection handlers put into
        /// HelpText. This one is for the loop-start step.
        /// </summary>
        private static string GetLoopHelpText()
        {
            return "【循环开始】使用说明\n\n" +
                   "作用：标记一个循环的开始区域\n\n" +
                   "三种循环模式：\n" +
                   "• 指定次数：循环执行固定次数后自动退出\n" +
                   "• 无限循环：永不自动退出，需要手动停止\n" +
                   "• 直到失败：当循环内的图像识别失败时退出循环\n\n" +
                   "使用要求：\n" +
                   "✓ 必须与【循环结束】配对使用\n" +
                   "✓ 支持多层循环嵌套";
        }

        /// <summary>
        /// The next three texts replace the loop help when a loop mode is picked in
        /// LoopTypeComboBox_SelectionChanged.
        /// </summary>
        private static string GetCountLoopHelpText()
        {
            return "【指定次数循环】使用说明\n\n作用：循环执行指定次数后自动退出\n\n参数：循环次数（正整数）";
        }

        private static string GetForeverLoopHelpText()
        {
            return "【无限循环】使用说明\n\n作用：无限重复执行，永不自动退出\n\n退出方式：停止快捷键 / 跳出循环 / 结束脚本";
        }

        private static string GetUntilFailLoopHelpText()
        {
            return "【直到失败循环】使用说明\n\n作用：当循环内的图像识别失败时自动退出循环";
        }

        private static string GetLoopEndHelpText()
        {
            return "【循环结束】使用说明\n\n作用：标记循环区域的结束位置\n必须与【循环开始】配对使用";
        }

        private static string GetBreakHelpText()
        {
            return "【跳出循环】使用说明\n\n作用：立即退出当前所在的循环";
        }

        private static string GetEndHelpText()
        {
            return "【结束脚本】使用说明\n\n作用：立即停止整个脚本的执行";
        }

        /// <summary>
        /// Help for the plain jump. Shown when Jump is selected in the type list.
        /// </summary>
        private static string GetJumpHelpText()
        {
            return "【跳转】使用说明\n\n作用：跳转到指定标签位置继续执行\n注意：普通跳转会无限执行，如需限制次数请使用【计数跳转】";
        }

        private static string GetCountJumpHelpText()
        {
            return "【计数跳转】使用说明\n\n作用：跳转到指定标签，跳转指定次数后继续向下执行\n\n参数：目标标签名称、跳转次数";
        }

        private static string GetWaitHelpText()
        {
            return "【等待】使用说明\n\n作用：暂停执行指定的时间\n参数：等待时间（毫秒）";
        }

        private static string GetLabelHelpText()
        {
            return "【标签】使用说明\n\n作用：标记一个位置，作为跳转目标\n标签名称不可重复";
        }

        /// <summary>
        /// Help for IfImage. It stays visible after the condition-type handler runs because
        /// TypeComboBox_SelectionChanged sets it last.
        /// </summary>
        private static string GetIfImageHelpText()
        {
            return "【条件判断】使用说明\n\n" +
                   "作用：根据条件执行不同分支\n\n" +
                   "条件类型：\n" +
                   "• 图像存在：屏幕上存在指定图像\n" +
                   "• 图像不存在：屏幕上不存在指定图像\n" +
                   "• 变量等于/大于：比较变量值\n\n" +
                   "使用要求：\n" +
                   "✓ 必须与【条件结束】配对使用\n" +
                   "✓ 可选【否则】分支\n\n" +
                   "如需日期时间条件，请使用【时间日期条件】";
        }

        /// <summary>
        /// Help for time conditions, also set after the sub-type handler so it is the text that
        /// stays.
        /// </summary>
        private static string GetTimeConditionHelpText()
        {
            return "【时间日期条件】使用说明\n\n" +
                   "作用：在指定时间条件下执行后续步骤\n\n" +
                   "条件类型：\n" +
                   "• 指定日期：特定日期执行\n" +
                   "• 时间段：每天指定时间段内执行\n" +
                   "• 指定星期：每周特定星期几执行\n" +
                   "• 每月日期：每月特定日期执行\n" +
                   "• 日期时间范围：指定起止时间\n\n" +
                   "执行模式：\n" +
                   "• 每次满足都执行\n" +
                   "• 每天一次（同一天只执行一次）\n" +
                   "• 仅执行一次（整个脚本周期）\n" +
                   "• 循环直到不满足\n\n" +
                   "条件不满足时：\n" +
                   "• 勾选【否则】→ 执行Else分支\n" +
                   "• 不勾选 → 直接跳过\n\n" +
                   "使用要求：\n" +
                   "✓ 必须与【条件结束】配对使用\n" +
                   "✓ 可选【否则】分支\n\n" +
                   "示例 - 工作日执行：\n" +
                   "1. [时间条件] 星期 工作日 [每天一次]\n" +
                   "2.   [图像] task.png\n" +
                   "3. [条件结束]";
        }

        private static string GetElseHelpText()
        {
            return "【否则】使用说明\n\n作用：条件不满足时执行的分支\n必须在【条件判断】或【时间日期条件】和【条件结束】之间使用";
        }

        private static string GetEndIfHelpText()
        {
            return "【条件结束】使用说明\n\n作用：标记条件判断块或时间条件块的结束\n必须与【条件判断】或【时间日期条件】配对使用";
        }

        private static string GetSetVariableHelpText()
        {
            return "【设置变量】使用说明\n\n作用：设置变量的值，可用于条件判断\n\n支持表达式：\n• 直接赋值：5\n• 加减：retryCount + 1\n• 乘除：count * 2";
        }

        private static string GetLoopUntilFoundHelpText()
        {
            return "【循环直到找到】使用说明\n\n作用：持续循环检测图像，直到找到目标图像\n\n参数：\n• 目标图像：要查找的图像\n• 检查间隔：每次检查间隔（毫秒）\n• 超时：0=永不超时";
        }

        private static string GetTimeoutJumpHelpText()
        {
            return "【超时跳转】使用说明\n\n作用：在指定时间内检测图像\n找到→继续执行，超时→跳转到指定标签";
        }

        /// <summary>
        /// Help for ExecuteFile. It explains when to tick the wait-for-exit box.
        /// </summary>
        private static string GetExecuteFileHelpText()
        {
            return "【执行文件】使用说明\n\n" +
                   "作用：执行外部程序或脚本\n\n" +
                   "支持类型：.exe .bat .cmd 或系统命令 (notepad, calc 等)\n\n" +
                   "参数说明：\n" +
                   "• 文件路径：要执行的程序路径或系统命令名\n" +
                   "• 命令行参数：传递给程序的参数\n" +
                   "• 工作目录：程序运行目录\n" +
                   "• 窗口样式：正常/隐藏/最小化/最大化\n" +
                   "• 等待程序执行完毕：\n" +
                   "  ⚠️ 勾选时：脚本会暂停，等待程序关闭后才继续\n" +
                   "  ⚠️ 不勾选时：启动程序后立即继续执行后续指令\n\n" +
                   "【使用建议】\n" +
                   "✅ 需要等待完成时勾选：批处理脚本(.bat)、安装程序、命令行命令\n" +
                   "❌ 不要勾选的情况：打开记事本/浏览器、启动需要交互的程序\n" +
                   "   如果不确定，先不勾选，并添加一个【等待】指令给程序启动时间\n\n" +
                   "示例 - 打开记事本并输入文字：\n" +
                   "1. [执行文件] notepad（不勾选等待）\n" +
                   "2. [等待] 1500ms\n" +
                   "3. [模拟按键] Hello World";
        }

        private static string GetOpenUrlHelpText()
        {
            return "【打开网址】使用说明\n\n作用：在默认浏览器中打开网址\n\n支持格式：http:// https:// (自动补充)";
        }

        /// <summary>
        /// Help for SendKeys, covering both focus modes and the key-code format.
        /// </summary>
        private static string GetSendKeysHelpText()
        {
            return "【模拟按键】使用说明\n\n" +
                   "作用：向系统发送键盘按键\n\n" +
                   "焦点模式说明：\n" +
                   "┌─────────────────────────────────────────────┐\n" +
                   "│ 窗口焦点模式                               │\n" +
                   "│ • 先激活当前活动窗口                       │\n" +
                   "│ • 再发送按键                               │\n" +
                   "│ • 适用于：{CTRL}A(全选) {DEL}(删除)        │\n" +
                   "│           {BACKSPACE}(退格) {TAB}(切换)    │\n" +
                   "├─────────────────────────────────────────────┤\n" +
                   "│ 桌面全局模式                               │\n" +
                   "│ • 直接发送按键，无需激活窗口               │\n" +
                   "│ • 适用于：{WIN}D(显示桌面) {WIN}R(运行)    │\n" +
                   "│           {CTRL}{F4}(关闭标签) {ALT}{F4}   │\n" +
                   "│           {CTRL}{ESC}(开始菜单)            │\n" +
                   "└─────────────────────────────────────────────┘\n\n" +
                   "按键格式（必须大写）：\n" +
                   "• 普通按键：直接输入字母/数字，如 A B C 1 2 3\n" +
                   "• 特殊按键：{ENTER} {TAB} {ESC} {F1}-{F12}\n" +
                   "• 方向键：{UP} {DOWN} {LEFT} {RIGHT}\n" +
                   "• 组合键：{CTRL}C {ALT}{F4} {SHIFT}{TAB} {WIN}D";
        }

        private static string GetKillProcessHelpText()
        {
            return "【结束进程】使用说明\n\n作用：强制结束指定进程\n\n进程名称不含.exe后缀\n如: notepad, chrome";
        }

        /// <summary>
        /// Parses the box as an int, requires it to be above 0 and at most maxValue (999999 by
        /// default). On any failure it shows a warning, moves focus to the box and returns false.
        /// For example, with maxValue 10000, "abc" fails parsing, "0" fails the positive check,
        /// "10001" fails the upper bound and "250" passes. int.TryParse also accepts surrounding
        /// whitespace.
        /// </summary>
        private static bool ValidatePositiveInt(System.Windows.Controls.TextBox textBox, string fieldName, out int value, int maxValue = 999999)
        {
            if (!int.TryParse(textBox.Text, out value))
            {
                System.Windows.MessageBox.Show($"请输入有效的{fieldName}（整数）", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                textBox.Focus();
                return false;
            }
            if (value <= 0)
            {
                System.Windows.MessageBox.Show($"{fieldName}必须大于0", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                textBox.Focus();
                return false;
            }
            if (value > maxValue)
            {
                System.Windows.MessageBox.Show($"{fieldName}不能超过{maxValue}", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                textBox.Focus();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Validates and copies only the fields of SelectedItemType. Every failed check returns
        /// early, so the dialog stays open for correction. Types with no parameters (LoopEnd,
        /// Break, End, Else, EndIf) match no case and go straight to closing.
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            switch (SelectedItemType)
            {
                case ItemType.Loop:
                    // Guards against a missing loop mode before SelectedLoopType is trusted.
                    if (LoopTypeComboBox.SelectedItem == null)
                    {
                        System.Windows.MessageBox.Show("请选择循环类型", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                        return;
                    }
                    // Only Count loops need a number. The other modes accept nothing further.
                    if (SelectedLoopType == LoopType.Count)
                    {
                        if (!ValidatePositiveInt(LoopCountTextBox, "循环次数", out int loopCount, 10000))
                            return;
                        LoopCount = loopCount;
                    }
                    break;

                case ItemType.Jump:
                    if (string.IsNullOrWhiteSpace(JumpTargetComboBox.Text))
                    {
                        System.Windows.MessageBox.Show("请输入跳转目标标签名称", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                        return;
                    }
                    // The target is stored trimmed. Whether it names an existing label is not
                    // checked here.
                    JumpTarget = JumpTargetComboBox.Text.Trim();
                    break;

                case ItemType.CountJump:
                    if (string.IsNullOrWhiteSpace(CountJumpTargetComboBox.Text))
                    {
                        System.Windows.MessageBox.Show("请输入跳转目标标签名称", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                        return;
                    }
                    // The target is checked before the count, so an empty target is reported
                    // first.
                    if (!ValidatePositiveInt(JumpCountTextBox, "跳转次数", out int jumpCount, 10000))
                        return;
                    CountJumpTarget = CountJumpTargetComboBox.Text.Trim();
                    JumpCount = jumpCount;
                    break;

                case ItemType.Label:
                    if (string.IsNullOrWhiteSpace(LabelNameTextBox.Text))
                    {
                        System.Windows.MessageBox.Show("请输入标签名称", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                        return;
                    }
                    LabelName = LabelNameTextBox.Text.Trim();
                    // List.Contains compares exactly, so "Start" and "start" do not count as
                    // duplicates. On a duplicate the user can still choose Yes to keep it.
                    if (_existingLabels.Contains(LabelName))
                    {
                        if (System.Windows.MessageBox.Show($"标签 \"{LabelName}\" 已存在，是否继续添加？", "标签重复", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
                            return;
                    }
                    break;

                case ItemType.Wait:
                    // Zero is allowed, and failure shows a warning without moving focus.
                    if (!int.TryParse(WaitTimeTextBox.Text, out int waitTime) || waitTime < 0)
                    {
                        System.Windows.MessageBox.Show("请输入有效的等待时间（大于等于0的整数）", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                        return;
                    }
                    WaitTime = waitTime;
                    break;

                case ItemType.IfImage:
                    var conditionSelectedItem = ConditionTypeComboBox.SelectedItem as WpfComboBoxItem;
                    string conditionType = conditionSelectedItem?.Tag.ToString() ?? "";

                    switch (conditionType)
                    {
                        case "ImageExists":
                        case "ImageNotExists":
                            // The image file must exist on disk when OK is pressed.
                            if (string.IsNullOrWhiteSpace(ConditionImagePathTextBox.Text) || !File.Exists(ConditionImagePathTextBox.Text))
                            {
                                System.Windows.MessageBox.Show("请选择有效的检测图像", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                                return;
                            }
                            ConditionImagePath = ConditionImagePathTextBox.Text.Trim();
                            // The Tag picks between the two image condition values. Any Tag other
                            // than "ImageNotExists" maps to ImageExists.
                            ConditionType = conditionType == "ImageNotExists" ? ConditionType.ImageNotExists : ConditionType.ImageExists;
                            break;

                        case "VariableEquals":
                        case "VariableGreater":
                            if (string.IsNullOrWhiteSpace(VariableNameTextBox.Text))
                            {
                                System.Windows.MessageBox.Show("请输入变量名", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                                return;
                            }
                            VariableName = VariableNameTextBox.Text.Trim();
                            // An empty or non-numeric compare value is rejected before any
                            // property changes for the condition type.
                            if (!double.TryParse(CompareValueTextBox.Text, out double compareValue))
                            {
                                System.Windows.MessageBox.Show("请输入有效的比较值", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                                return;
                            }
                            CompareValue = compareValue;
                            // Only "VariableGreater" maps to VariableGreater. The other variable
                            // Tag gives VariableEquals.
                            ConditionType = conditionType == "VariableGreater" ? ConditionType.VariableGreater : ConditionType.VariableEquals;
                            break;
                    }

                    // The execute mode is read no matter which condition type was chosen.
                    var executeSelectedItem = ExecuteModeComboBox.SelectedItem as WpfComboBoxItem;
                    string execMode = executeSelectedItem?.Tag.ToString() ?? "";
                    switch (execMode)
                    {
                        case "OncePerDay": ExecuteMode = ConditionExecuteMode.OncePerDay; break;
                        case "OnceOnly": ExecuteMode = ConditionExecuteMode.OnceOnly; break;
                        case "LoopWhileTrue": ExecuteMode = ConditionExecuteMode.LoopWhileTrue; break;
                        default: ExecuteMode = ConditionExecuteMode.EveryTime; break;
                    }
                    break;

                case ItemType.TimeCondition:
                    var timeConditionSelectedItem = TimeConditionTypeComboBox.SelectedItem as WpfComboBoxItem;
                    string timeConditionType = timeConditionSelectedItem?.Tag.ToString() ?? "";

                    switch (timeConditionType)
                    {
                        case "DateEquals":
                            // The date picker can be cleared by the user, so a null date is
                            // rejected.
                            if (TimeTargetDatePicker.SelectedDate == null)
                            {
                                System.Windows.MessageBox.Show("请选择目标日期", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                                return;
                            }
                            TargetDate = TimeTargetDatePicker.SelectedDate.Value;
                            UseTimeOfDay = TimeDateUseTimeCheckBox.IsChecked == true;
                            // Hour must be 0..23 and minute 0..59. For example, 9 and 30 are
                            // stored as TargetHour 9 and TargetMinute 30.
                            if (UseTimeOfDay)
                            {
                                if (!int.TryParse(TimeDateHourTextBox.Text, out int h) || h < 0 || h > 23)
                                {
                                    System.Windows.MessageBox.Show("请输入有效的小时(0-23)", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                                    return;
                                }
                                if (!int.TryParse(TimeDateMinuteTextBox.Text, out int m) || m < 0 || m > 59)
                                {
                                    System.Windows.MessageBox.Show("请输入有效的分钟(0-59)", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                                    return;
                                }
                                TargetHour = h;
                                TargetMinute = m;
                            }
                            ConditionType = ConditionType.DateEquals;
                            break;

                        // All four parts are checked in order start hour, start minute, end hour,
                        // end minute, and the first bad one is reported.
                        case "TimeRange":
                            if (!int.TryParse(TimeRangeStartHourTextBox.Text, out int sh) || sh < 0 || sh > 23)
                            {
                                System.Windows.MessageBox.Show("请输入有效的开始小时(0-23)", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                                return;
                            }
                            if (!int.TryParse(TimeRangeStartMinuteTextBox.Text, out int sm) || sm < 0 || sm > 59)
                            {
                                System.Windows.MessageBox.Show("请输入有效的开始分钟(0-59)", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                                return;
                            }
                            if (!int.TryParse(TimeRangeEndHourTextBox.Text, out int eh) || eh < 0 || eh > 23)
                            {
                                System.Windows.MessageBox.Show("请输入有效的结束小时(0-23)", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                                return;
                            }
                            if (!int.TryParse(TimeRangeEndMinuteTextBox.Text, out int em) || em < 0 || em > 59)
                            {
                                System.Windows.MessageBox.Show("请输入有效的结束分钟(0-59)", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                                return;
                            }
                            // Builds each end of the range as hours and minutes with zero seconds,
                            // for example 22:00 and 06:00 for an overnight window.
                            TimeRangeStart = new TimeSpan(sh, sm, 0);
                            TimeRangeEnd = new TimeSpan(eh, em, 0);
                            ConditionType = ConditionType.TimeRange;
                            break;

                        case "DayOfWeek":
                            // The flags are computed first so that an empty selection can be
                            // rejected.
                            SelectedDays = GetTimeSelectedWeekDays();
                            if (SelectedDays == WeekDays.None)
                            {
                                System.Windows.MessageBox.Show("请至少选择一个星期", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                                return;
                            }
                            UseTimeOfDay = TimeWeekUseTimeCheckBox.IsChecked == true;
                            if (UseTimeOfDay)
                            {
                                if (!int.TryParse(TimeWeekHourTextBox.Text, out int wh) || wh < 0 || wh > 23)
                                {
                                    System.Windows.MessageBox.Show("请输入有效的小时(0-23)", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                                    return;
                                }
                                if (!int.TryParse(TimeWeekMinuteTextBox.Text, out int wm) || wm < 0 || wm > 59)
                                {
                                    System.Windows.MessageBox.Show("请输入有效的分钟(0-59)", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                                    return;
                                }
                                TargetHour = wh;
                                TargetMinute = wm;
                            }
                            ConditionType = ConditionType.DayOfWeek;
                            break;

                        case "DayOfMonth":
                            // Accepts 1..31 without checking any particular month.
                            if (!int.TryParse(TimeDayOfMonthTextBox.Text, out int day) || day < 1 || day > 31)
                            {
                                System.Windows.MessageBox.Show("请输入有效的日期(1-31)", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                                return;
                            }
                            DayOfMonth = day;
                            UseTimeOfDay = TimeMonthUseTimeCheckBox.IsChecked == true;
                            if (UseTimeOfDay)
                            {
                                if (!int.TryParse(TimeMonthHourTextBox.Text, out int mh) || mh < 0 || mh > 23)
                                {
                                    System.Windows.MessageBox.Show("请输入有效的小时(0-23)", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                                    return;
                                }
                                if (!int.TryParse(TimeMonthMinuteTextBox.Text, out int mn) || mn < 0 || mn > 59)
                                {
                                    System.Windows.MessageBox.Show("请输入有效的分钟(0-59)", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                                    return;
                                }
                                TargetHour = mh;
                                TargetMinute = mn;
                            }
                            ConditionType = ConditionType.DayOfMonth;
                            break;

                        case "DateTimeRange":
                            if (TimeDateTimeRangeStartDatePicker.SelectedDate == null || TimeDateTimeRangeEndDatePicker.SelectedDate == null)
                            {
                                System.Windows.MessageBox.Show("请选择开始和结束日期", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                                return;
                            }
                            if (!int.TryParse(TimeDateTimeRangeStartHourTextBox.Text, out int dth) || dth < 0 || dth > 23)
                            {
                                System.Windows.MessageBox.Show("请输入有效的开始小时", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                                return;
                            }
                            if (!int.TryParse(TimeDateTimeRangeStartMinuteTextBox.Text, out int dtm) || dtm < 0 || dtm > 59)
                            {
                                System.Windows.MessageBox.Show("请输入有效的开始分钟", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                                return;
                            }
                            if (!int.TryParse(TimeDateTimeRangeEndHourTextBox.Text, out int deh) || deh < 0 || deh > 23)
                            {
                                System.Windows.MessageBox.Show("请输入有效的结束小时", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                                return;
                            }
                            if (!int.TryParse(TimeDateTimeRangeEndMinuteTextBox.Text, out int dem) || dem < 0 || dem > 59)
                            {
                                System.Windows.MessageBox.Show("请输入有效的结束分钟", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                                return;
                            }
                            // Each end is midnight of the picked date plus the entered hours and
                            // minutes. For example, a start date at 14:30 becomes that date at
                            // 14:30:00.
                            DateTimeRangeStart = TimeDateTimeRangeStartDatePicker.SelectedDate.Value.Date.AddHours(dth).AddMinutes(dtm);
                            DateTimeRangeEnd = TimeDateTimeRangeEndDatePicker.SelectedDate.Value.Date.AddHours(deh).AddMinutes(dem);
                            // An end equal to the start is rejected as well as one before it.
                            if (DateTimeRangeEnd <= DateTimeRangeStart)
                            {
                                System.Windows.MessageBox.Show("结束时间必须大于开始时间", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                                return;
                            }
                            ConditionType = ConditionType.DateTimeRange;
                            break;
                    }

                    // The else flag and execute mode are read for every time-condition type, after
                    // its fields pass.
                    TimeConditionHasElse = TimeConditionHasElseCheckBox.IsChecked == true;
                    var timeExecSelectedItem = TimeExecuteModeComboBox.SelectedItem as WpfComboBoxItem;
                    string timeExecMode = timeExecSelectedItem?.Tag.ToString() ?? "";
                    // Same Tag mapping as the IfImage execute mode, with EveryTime as the
                    // fallback.
                    switch (timeExecMode)
                    {
                        case "OncePerDay": ExecuteMode = ConditionExecuteMode.OncePerDay; break;
                        case "OnceOnly": ExecuteMode = ConditionExecuteMode.OnceOnly; break;
                        case "LoopWhileTrue": ExecuteMode = ConditionExecuteMode.LoopWhileTrue; break;
                        default: ExecuteMode = ConditionExecuteMode.EveryTime; break;
                    }
                    break;

                case ItemType.SetVariable:
                    if (string.IsNullOrWhiteSpace(SetVariableNameTextBox.Text))
                    {
                        System.Windows.MessageBox.Show("请输入变量名", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                        return;
                    }
                    // Only the name is required. The value is trimmed and may be empty.
                    SetVariableName = SetVariableNameTextBox.Text.Trim();
                    SetVariableValue = SetVariableValueTextBox.Text.Trim();
                    break;

                case ItemType.LoopUntilFound:
                    // The target image must exist, the interval must be at least 100 ms and the
                    // timeout zero or more, checked in that order.
                    if (string.IsNullOrWhiteSpace(LoopUntilImagePathTextBox.Text) || !File.Exists(LoopUntilImagePathTextBox.Text))
                    {
                        System.Windows.MessageBox.Show("请选择有效的目标图像", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                        return;
                    }
                    LoopUntilImagePath = LoopUntilImagePathTextBox.Text.Trim();
                    if (!int.TryParse(LoopUntilIntervalTextBox.Text, out int interval) || interval < 100)
                    {
                        System.Windows.MessageBox.Show("请输入有效的检查间隔（至少100毫秒）", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                        return;
                    }
                    LoopUntilInterval = interval;
                    if (!int.TryParse(LoopUntilTimeoutTextBox.Text, out int timeout) || timeout < 0)
                    {
                        System.Windows.MessageBox.Show("请输入有效的超时时间（0=永不超时）", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                        return;
                    }
                    LoopUntilTimeout = timeout;
                    break;

                case ItemType.TimeoutJump:
                    // Checks run in order: image file, then positive timeout, then target label.
                    // The first failure stops OK.
                    if (string.IsNullOrWhiteSpace(TimeoutImagePathTextBox.Text) || !File.Exists(TimeoutImagePathTextBox.Text))
                    {
                        System.Windows.MessageBox.Show("请选择有效的检测图像", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                        return;
                    }
                    TimeoutImagePath = TimeoutImagePathTextBox.Text.Trim();
                    if (!int.TryParse(TimeoutMsTextBox.Text, out int timeoutMs) || timeoutMs <= 0)
                    {
                        System.Windows.MessageBox.Show("请输入有效的超时时间（大于0的整数）", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                        return;
                    }
                    TimeoutMs = timeoutMs;
                    if (string.IsNullOrWhiteSpace(TimeoutJumpTargetComboBox.Text))
                    {
                        System.Windows.MessageBox.Show("请输入超时后跳转的目标标签", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                        return;
                    }
                    TimeoutJumpTarget = TimeoutJumpTargetComboBox.Text.Trim();
                    break;

                case ItemType.ExecuteFile:
                    // Only blankness is checked, since a bare command name with no path is
                    // accepted.
                    if (string.IsNullOrWhiteSpace(ExecuteFilePathTextBox.Text))
                    {
                        System.Windows.MessageBox.Show("请输入要执行的文件路径或系统命令", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                        return;
                    }
                    ExecuteFilePath = ExecuteFilePathTextBox.Text.Trim();
                    ExecuteArguments = ExecuteArgumentsTextBox.Text.Trim();
                    ExecuteWorkingDir = ExecuteWorkingDirTextBox.Text.Trim();

                    // Maps the window-style Tag to AppProcessWindowStyle, with Normal for anything
                    // unrecognised.
                    var execStyleSelectedItem = ExecuteWindowStyleComboBox.SelectedItem as WpfComboBoxItem;
                    string style = execStyleSelectedItem?.Tag.ToString() ?? "";
                    switch (style)
                    {
                        case "Hidden": ProcessWindowStyle = AppProcessWindowStyle.Hidden; break;
                        case "Minimized": ProcessWindowStyle = AppProcessWindowStyle.Minimized; break;
                        case "Maximized": ProcessWindowStyle = AppProcessWindowStyle.Maximized; break;
                        default: ProcessWindowStyle = AppProcessWindowStyle.Normal; break;
                    }

                    WaitForExit = WaitForExitCheckBox.IsChecked == true;
                    // A bad or negative timeout silently becomes 0 rather than blocking OK.
                    if (int.TryParse(ExecuteTimeoutTextBox.Text, out int executeTimeout) && executeTimeout >= 0)
                        ExecuteTimeout = executeTimeout;
                    else
                        ExecuteTimeout = 0;
                    break;

                case ItemType.OpenUrl:
                    if (string.IsNullOrWhiteSpace(UrlTextBox.Text))
                    {
                        System.Windows.MessageBox.Show("请输入网址", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                        return;
                    }
                    Url = NormalizeUrlInput(UrlTextBox.Text.Trim());
                    UrlWaitForClose = UrlWaitForCloseCheckBox.IsChecked == true;

                    var urlStyleSelectedItem = UrlWindowStyleComboBox.SelectedItem as WpfComboBoxItem;
                    string urlStyle = urlStyleSelectedItem?.Tag.ToString() ?? "";
                    switch (urlStyle)
                    {
                        case "Hidden": UrlWindowStyle = AppProcessWindowStyle.Hidden; break;
                        case "Minimized": UrlWindowStyle = AppProcessWindowStyle.Minimized; break;
                        case "Maximized": UrlWindowStyle = AppProcessWindowStyle.Maximized; break;
                        default: UrlWindowStyle = AppProcessWindowStyle.Normal; break;
                    }

                    // The browser path is kept only when the box is ticked. It may still be empty
                    // if nothing was entered.
                    UseCustomBrowser = UseCustomBrowserCheckBox.IsChecked == true;
                    CustomBrowserPath = UseCustomBrowser ? CustomBrowserPathTextBox.Text.Trim() : string.Empty;
                    break;

                case ItemType.SendKeys:
                    if (string.IsNullOrWhiteSpace(KeysToSendTextBox.Text))
                    {
                        System.Windows.MessageBox.Show("请输入按键内容或文本", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                        return;
                    }
                    // Whitespace-only input is rejected above, but accepted text is stored as
                    // typed, without trimming.
                    KeysToSend = KeysToSendTextBox.Text;
                    if (int.TryParse(KeyDelayTextBox.Text, out int delay) && delay >= 0)
                        KeyDelay = delay;
                    else
                        KeyDelay = 50;

                    var focusModeItem = SendKeysFocusModeComboBox.SelectedItem as WpfComboBoxItem;
                    string focusModeName = focusModeItem?.Tag.ToString() ?? "";
                    // Only the "DesktopGlobal" Tag selects global mode. Any other value, or no
                    // selection, gives WindowFocus.
                    KeysFocusMode = focusModeName == "DesktopGlobal" ? SendKeysFocusMode.DesktopGlobal : SendKeysFocusMode.WindowFocus;

                    var inputTypeItem = SendKeysInputTypeComboBox.SelectedItem as WpfComboBoxItem;
                    string inputTypeName = inputTypeItem?.Tag.ToString() ?? "";
                    // Only "SpecialKeys" selects key-code input, matching the rule in
                    // UpdateSendKeysHintVisibility.
                    KeysInputType = inputTypeName == "SpecialKeys" ? SendKeysInputType.SpecialKeys : SendKeysInputType.PlainText;
                    break;

                case ItemType.KillProcess:
                    if (string.IsNullOrWhiteSpace(ProcessNameTextBox.Text))
                    {
                        System.Windows.MessageBox.Show("请输入进程名称", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                        return;
                    }
                    // The name is stored trimmed, and the check box decides whether every instance
                    // is ended.
                    ProcessName = ProcessNameTextBox.Text.Trim();
                    KillAllInstances = KillAllInstancesCheckBox.IsChecked == true;
                    break;
            }

            // Reached only when the selected type's checks all passed. A true DialogResult tells
            // the ShowDialog caller to read the properties.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Returns false to the ShowDialog caller. The properties keep their defaults, apart from
        /// values the selection handlers set, such as SelectedItemType.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
