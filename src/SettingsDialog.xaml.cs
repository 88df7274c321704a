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
        private double _threshold;
        private string _hotkey;
        private string _screenshotHotkey;
        private bool _autoRunEnabled;
        private bool _startupWithWindows;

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

        private void ThresholdSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            _threshold = ThresholdSlider.Value;
            UpdateThresholdDisplay();
        }

        private void SetHotkeyButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new HotkeyDialog(_hotkey)
            {
                Owner = this
            };

            if (dialog.ShowDialog() == true && !string.IsNullOrEmpty(dialog.Hotkey))
            {
                _hotkey = dialog.Hotkey;
                UpdateHotkeyDisplay();
            }
        }

        private void SetScreenshotHotkeyButton_Click(object sender, RoutedEventArgs e)
        {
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
            _startupWithWindows = StartupWithWindowsCheckBox.IsChecked == true;

            // 设置开机启动
            MainWindow.SetStartupWithWindows(_startupWithWindows);

            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }

    /// <summary>
    /// 等待时间对话框
    /// </summary>
    public partial class WaitTimeDialog : Window
    {
        public int WaitTime { get; private set; }
        public ClickType SelectedClickType { get; private set; }

        public WaitTimeDialog(int currentWaitTime, ClickType currentClickType)
        {
            InitializeComponent();

            // 初始化值
            WaitTimeTextBox.Text = currentWaitTime.ToString();
            WaitTime = currentWaitTime;
            SelectedClickType = currentClickType;

            // 设置单选框
            switch (currentClickType)
            {
                case ClickType.SingleClick:
                    ClickRadio.IsChecked = true;
                    break;
                case ClickType.DoubleClick:
                    DoubleClickRadio.IsChecked = true;
                    break;
                case ClickType.RightClick:
                    RightClickRadio.IsChecked = true;
                    break;
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            if (int.TryParse(WaitTimeTextBox.Text, out int waitTime))
            {
                if (waitTime < 0)
                {
                    MessageBox.Show("等待时间不能为负数", "错误",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // 超过一小时需要确认
                if (waitTime > 3600000)
                {
                    var result = MessageBox.Show($"等待时间 {waitTime}ms ({waitTime / 1000.0:F1}秒) 过长，\n是否继续？",
                        "确认", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (result != MessageBoxResult.Yes)
                        return;
                }

                WaitTime = waitTime;

                // 获取选中的点击类型
                if (ClickRadio.IsChecked == true)
                    SelectedClickType = ClickType.SingleClick;
                else if (DoubleClickRadio.IsChecked == true)
                    SelectedClickType = ClickType.DoubleClick;
                else if (RightClickRadio.IsChecked == true)
                    SelectedClickType = ClickType.RightClick;

                DialogResult = true;
                Close();
            }
            else
            {
                MessageBox.Show("请输入有效的毫秒数", "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
