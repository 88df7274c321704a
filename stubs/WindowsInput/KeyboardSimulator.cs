// 代替 NuGet 包 InputSimulator（本机的包源不提供）：只含 ScriptEngine 调用的成员，经 user32 的 SendInput 发送真实输入。
using System.Collections.Generic;
using System.Linq;
using WindowsInput.Native;

namespace WindowsInput
{
    /// <summary>
    /// 键盘输入模拟
    /// </summary>
    public class KeyboardSimulator
    {
        // 需要扩展键标志的按键（方向键、编辑键、Win 键）
        private static readonly HashSet<VirtualKeyCode> ExtendedKeys = new HashSet<VirtualKeyCode>
        {
            VirtualKeyCode.UP, VirtualKeyCode.DOWN, VirtualKeyCode.LEFT, VirtualKeyCode.RIGHT,
            VirtualKeyCode.DELETE, VirtualKeyCode.LWIN,
        };

        /// <summary>
        /// 按下并松开一个键
        /// </summary>
        public KeyboardSimulator KeyPress(VirtualKeyCode keyCode)
        {
            NativeMethods.Send(KeyInput(keyCode, false), KeyInput(keyCode, true));
            return this;
        }

        /// <summary>
        /// 按住修饰键的同时按下一个键，如 Ctrl+C
        /// </summary>
        public KeyboardSimulator ModifiedKeyStroke(IEnumerable<VirtualKeyCode> modifierKeyCodes, VirtualKeyCode keyCode)
        {
            var modifiers = modifierKeyCodes.ToList();
            var inputs = new List<NativeMethods.INPUT>();
            inputs.AddRange(modifiers.Select(m => KeyInput(m, false)));
            inputs.Add(KeyInput(keyCode, false));
            inputs.Add(KeyInput(keyCode, true));
            inputs.AddRange(Enumerable.Reverse(modifiers).Select(m => KeyInput(m, true)));
            NativeMethods.Send(inputs.ToArray());
            return this;
        }

        /// <summary>
        /// 以 Unicode 字符输入一个字符（与键盘布局和输入法无关）
        /// </summary>
        public KeyboardSimulator TextEntry(char character)
        {
            NativeMethods.Send(UnicodeInput(character, false), UnicodeInput(character, true));
            return this;
        }

        private static NativeMethods.INPUT KeyInput(VirtualKeyCode keyCode, bool keyUp)
        {
            uint flags = keyUp ? NativeMethods.KEYEVENTF_KEYUP : 0;
            if (ExtendedKeys.Contains(keyCode))
                flags |= NativeMethods.KEYEVENTF_EXTENDEDKEY;
            return NativeMethods.KeyboardInput((ushort)keyCode, 0, flags);
        }

        private static NativeMethods.INPUT UnicodeInput(char character, bool keyUp)
        {
            uint flags = NativeMethods.KEYEVENTF_UNICODE | (keyUp ? NativeMethods.KEYEVENTF_KEYUP : 0);
            return NativeMethods.KeyboardInput(0, character, flags);
        }
    }
}
