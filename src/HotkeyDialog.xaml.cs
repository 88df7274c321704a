using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace 图灵点击器
{
    /// <summary>
    /// 快捷键设置对话框
    /// </summary>
    public partial class HotkeyDialog : Window
    {
        private string _pressedHotkey;

        public string Hotkey { get; private set; }

        public HotkeyDialog(string currentHotkey)
        {
            InitializeComponent();

            Hotkey = currentHotkey;
            _pressedHotkey = currentHotkey;
            HotkeyText.Text = currentHotkey;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // 按住 Alt 时按键在 SystemKey 中
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            ModifierKeys modifiers = Keyboard.Modifiers;

            // 只按下修饰键，或没有修饰键：继续等待
            if (key == Key.LeftCtrl || key == Key.RightCtrl || key == Key.LeftAlt || key == Key.RightAlt ||
                key == Key.LeftShift || key == Key.RightShift || key == Key.LWin || key == Key.RWin ||
                (modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift)) == 0)
                return;

            // 与 MainWindow.ParseHotkey 读取的格式一致：Ctrl+Alt+Shift+按键
            var parts = new List<string>();
            if ((modifiers & ModifierKeys.Control) != 0) parts.Add("Ctrl");
            if ((modifiers & ModifierKeys.Alt) != 0) parts.Add("Alt");
            if ((modifiers & ModifierKeys.Shift) != 0) parts.Add("Shift");

            int virtualKey = KeyInterop.VirtualKeyFromKey(key);
            bool isDigit = virtualKey >= '0' && virtualKey <= '9';
            parts.Add(isDigit ? ((char)virtualKey).ToString() : ((System.Windows.Forms.Keys)virtualKey).ToString());

            _pressedHotkey = string.Join("+", parts);
            HotkeyText.Text = _pressedHotkey;
            e.Handled = true;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Hotkey = _pressedHotkey;
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
