using System.Windows;

namespace 图灵点击器
{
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
