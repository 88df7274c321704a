// 代替 NuGet 包 InputSimulator（本机的包源不提供）：只含 ScriptEngine 调用的成员，经 user32 的 SendInput 发送真实输入。
namespace WindowsInput
{
    /// <summary>
    /// 键盘和鼠标输入模拟器
    /// </summary>
    public class InputSimulator
    {
        public KeyboardSimulator Keyboard { get; } = new KeyboardSimulator();
        public MouseSimulator Mouse { get; } = new MouseSimulator();
    }
}
