/*
 * Modal settings window that receives the current match threshold, stop hotkey, screenshot hotkey,
 * auto-run flag and start-with-Windows flag. It lets the user edit them and exposes the edited
 * values through read-only properties for the caller. The slider and the two hotkey buttons update
 * the backing fields at once and refresh their labels, while the checkboxes are read only when OK
 * is pressed. OK also applies the start-with-Windows choice through
 * MainWindow.SetStartupWithWindows before ShowDialog returns true. Cancel returns false without
 * calling it.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace 图灵点击器
{
    /// <summary>
    /// 设置窗口
    /// </summary>
    public partial class SettingsDialog : Window
    {
        /// <summary>
        /// Working copies of the settings, seeded by the constructor and changed by the handlers
        /// below.
        /// </summary>
        private double _threshold;
        private string _hotkey;
        private string _screenshotHotkey;
        private bool _autoRunEnabled;
        private bool _startupWithWindows;

        /// <summary>
        /// Read by the caller after ShowDialog returns.
        /// </summary>
        public double Threshold => _threshold;
        public string Hotkey => _hotkey;
        public string ScreenshotHotkey => _screenshotHotkey;
        public bool AutoRunEnabled => _autoRunEnabled;
        public bool StartupWithWindows => _startupWithWindows;

        public SettingsDialog(double currentThreshold, string currentHotkey, bool currentAutoRunEnabled, string currentScreenshotHotkey, bool currentStartupWithWindows)
        {
            InitializeComponent();

            _threshold = currentThreshold;
            _hotkey = currentHotkey;
            _screenshotHotkey = currentScreenshotHotkey;
            _autoRunEnabled = currentAutoRunEnabled;
            _startupWithWindows = currentStartupWithWindows;

            // 初始化滑块值
            ThresholdSlider.Value = _threshold;

            AutoRunCheckBox.IsChecked = _autoRunEnabled;
            StartupWithWindowsCheckBox.IsChecked = _startupWithWindows;

            // 更新显示
            UpdateThresholdDisplay();
            UpdateHotkeyDisplay();
            UpdateScreenshotHotkeyDisplay();

            // 绑定滑块值改变事件
            ThresholdSlider.ValueChanged += ThresholdSlider_ValueChanged;
        }

        /// <summary>
        /// Attached in the constructor only after the slider has its initial value, so that
        /// assignment does not run this handler. After that, every move copies the slider's value
        /// into the field and refreshes the label.
        /// </summary>
        private void ThresholdSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            _threshold = ThresholdSlider.Value;
            UpdateThresholdDisplay();
        }

        private void SetHotkeyButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens the hotkey picker seeded with the current stop hotkey, owned by this window so
            // it stays in front of it.
            var dialog = new HotkeyDialog(_hotkey)
            {
                Owner = this
            };

            // The old hotkey is kept if the picker is cancelled or returns an empty string.
            if (dialog.ShowDialog() == true && !string.IsNullOrEmpty(dialog.Hotkey))
            {
                _hotkey = dialog.Hotkey;
                UpdateHotkeyDisplay();
            }
        }

        private void SetScreenshotHotkeyButton_Click(object sender, RoutedEventArgs e)
        {
            // Same flow as the stop hotkey, applied to the screenshot hotkey.
            var dialog = new HotkeyDialog(_screenshotHotkey)
            {
                Owner = this
            };

            if (dialog.ShowDialog() == true && !string.IsNullOrEmpty(dialog.Hotkey))
            {
                _screenshotHotkey = dialog.Hotkey;
                UpdateScreenshotHotkeyDisplay();
            }
        }

        private void UpdateThresholdDisplay()
        {
            // Shows two decimals, so a threshold of 0.8 is displayed as 0.80.
            CurrentThresholdLabel.Text = $"当前值: {_threshold:F2}";
        }

        private void UpdateHotkeyDisplay()
        {
            HotkeyLabel.Text = $"停止运行: {_hotkey}";
        }

        private void UpdateScreenshotHotkeyDisplay()
        {
            ScreenshotHotkeyLabel.Text = $"框选截图: {_screenshotHotkey}";
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // 保存所有设置
            _autoRunEnabled = AutoRunCheckBox.IsChecked == true;
            // IsChecked is nullable, so comparing with true treats an unset or indeterminate box
            // as false.
            _startupWithWindows = StartupWithWindowsCheckBox.IsChecked == true;

            // 设置开机启动
            MainWindow.SetStartupWithWindows(_startupWithWindows);

            // Startup registration is applied here, not by the caller. Setting DialogResult to
            // true makes ShowDialog return true, so the caller goes on to read the properties.
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog returns false, but the properties still hold any threshold or hotkey
            // changed before cancelling, so only the result tells whether they were accepted.
            DialogResult = false;
            Close();
        }
    }
}
