// 代替 NuGet 包 InputSimulator（本机的包源不提供）：只含 ScriptEngine 调用的成员，经 user32 的 SendInput 发送真实输入。
namespace WindowsInput
{
    /// <summary>
    /// 鼠标输入模拟
    /// </summary>
    public class MouseSimulator
    {
        /// <summary>
        /// 把鼠标移到虚拟桌面（所有屏幕）上的位置，坐标归一化到 0-65535
        /// </summary>
        public MouseSimulator MoveMouseToPositionOnVirtualDesktop(double absoluteX, double absoluteY)
        {
            NativeMethods.Send(NativeMethods.MouseInput((int)absoluteX, (int)absoluteY,
                NativeMethods.MOUSEEVENTF_MOVE | NativeMethods.MOUSEEVENTF_ABSOLUTE | NativeMethods.MOUSEEVENTF_VIRTUALDESK));
            return this;
        }

        public MouseSimulator LeftButtonClick()
        {
            NativeMethods.Send(NativeMethods.MouseInput(0, 0, NativeMethods.MOUSEEVENTF_LEFTDOWN),
                NativeMethods.MouseInput(0, 0, NativeMethods.MOUSEEVENTF_LEFTUP));
            return this;
        }

        public MouseSimulator LeftButtonDoubleClick()
        {
            return LeftButtonClick().LeftButtonClick();
        }

        public MouseSimulator RightButtonClick()
        {
            NativeMethods.Send(NativeMethods.MouseInput(0, 0, NativeMethods.MOUSEEVENTF_RIGHTDOWN),
                NativeMethods.MouseInput(0, 0, NativeMethods.MOUSEEVENTF_RIGHTUP));
            return this;
        }
    }
}
