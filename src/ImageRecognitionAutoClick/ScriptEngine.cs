using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OpenCvSharp;
using WindowsInput;
using WindowsInput.Native;
using Bitmap = System.Drawing.Bitmap;
using DrawingPoint = System.Drawing.Point;
using Graphics = System.Drawing.Graphics;
using ImageFormat = System.Drawing.Imaging.ImageFormat;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using Rectangle = System.Drawing.Rectangle;
using SystemInformation = System.Windows.Forms.SystemInformation;

namespace 图灵点击器
{
    /// <summary>
    /// 脚本执行引擎 - 在后台线程按顺序执行项目列表
    /// </summary>
    public class ScriptEngine
    {
        #region 私有字段
        private const int TimeoutJumpCheckInterval = 500; // 超时跳转的检测间隔（毫秒）

        // 模拟按键格式中 {名称} 对应的按键
        private static readonly Dictionary<string, VirtualKeyCode> SpecialKeyCodes = new Dictionary<string, VirtualKeyCode>
        {
            ["ENTER"] = VirtualKeyCode.RETURN, ["TAB"] = VirtualKeyCode.TAB, ["ESC"] = VirtualKeyCode.ESCAPE,
            ["UP"] = VirtualKeyCode.UP, ["DOWN"] = VirtualKeyCode.DOWN, ["LEFT"] = VirtualKeyCode.LEFT, ["RIGHT"] = VirtualKeyCode.RIGHT,
            ["DEL"] = VirtualKeyCode.DELETE, ["BACKSPACE"] = VirtualKeyCode.BACK,
            ["CTRL"] = VirtualKeyCode.CONTROL, ["ALT"] = VirtualKeyCode.MENU, ["SHIFT"] = VirtualKeyCode.SHIFT, ["WIN"] = VirtualKeyCode.LWIN,
            ["F1"] = VirtualKeyCode.F1, ["F2"] = VirtualKeyCode.F2, ["F3"] = VirtualKeyCode.F3, ["F4"] = VirtualKeyCode.F4,
            ["F5"] = VirtualKeyCode.F5, ["F6"] = VirtualKeyCode.F6, ["F7"] = VirtualKeyCode.F7, ["F8"] = VirtualKeyCode.F8,
            ["F9"] = VirtualKeyCode.F9, ["F10"] = VirtualKeyCode.F10, ["F11"] = VirtualKeyCode.F11, ["F12"] = VirtualKeyCode.F12,
        };

        // 按住后作用于下一个键的修饰键
        private static readonly VirtualKeyCode[] ModifierKeyCodes = { VirtualKeyCode.CONTROL, VirtualKeyCode.MENU, VirtualKeyCode.SHIFT, VirtualKeyCode.LWIN };

        private readonly MainWindow _mainWindow;
        private readonly InputSimulator _inputSimulator = new InputSimulator();
        private ObservableCollection<ImageItem> _imageList;
        private volatile List<ImageItem> _items = new List<ImageItem>(); // 列表快照，运行中编辑列表后由 RefreshImageList 更新
        private List<ImageItem> _runItems = new List<ImageItem>(); // 执行线程正在使用的快照
        private double _threshold;
        private CancellationTokenSource? _cancellationTokenSource;
        private int _isRunning; // 0=空闲, 1=运行中

        // 单次运行的状态
        private readonly Dictionary<string, double> _variables = new Dictionary<string, double>();
        private readonly List<LoopFrame> _loopStack = new List<LoopFrame>(); // 末尾为最内层循环
        private readonly Dictionary<ImageItem, ImageItem> _loopWhileTrueBlocks = new Dictionary<ImageItem, ImageItem>(); // 条件结束 → 要回到的条件
        private StepStatus _stepStatus;
        private string? _stepMessage;
        #endregion

        #region 事件
        public event Action<string>? StatusUpdated;
        public event Action? ExecutionStarted;
        public event Action? ExecutionStopped;
        public event Action? RuntimeInfoUpdated;
        public event Action? ListChanged;
        #endregion

        #region 构造函数
        public ScriptEngine(MainWindow mainWindow, ObservableCollection<ImageItem> imageList, double threshold)
        {
            _mainWindow = mainWindow;
            _imageList = imageList;
            _threshold = threshold;
        }
        #endregion

        #region 公共属性
        public bool IsRunning => Volatile.Read(ref _isRunning) == 1;

        public int CurrentLoopDepth => _loopStack.Count;

        /// <summary>
        /// 当前所在的循环：循环开始的索引 → 已完成次数（按进入顺序）
        /// </summary>
        public Dictionary<int, int> LoopIterationCounts { get; } = new Dictionary<int, int>();

        public int TotalCountJumpExecutions { get; private set; }
        public int TotalVariableExecutions { get; private set; }
        public int TotalConditionExecutions { get; private set; }
        #endregion

        #region 公共方法
        /// <summary>
        /// 从第一步开始在后台运行一次列表，运行结束时完成；运行中调用不做任何事
        /// </summary>
        public Task StartAsync()
        {
            if (Interlocked.Exchange(ref _isRunning, 1) == 1)
                return Task.CompletedTask;

            _items = _imageList.ToList();
            _cancellationTokenSource = new CancellationTokenSource();
            CancellationToken token = _cancellationTokenSource.Token;
            return Task.Run(() => RunAsync(token));
        }

        /// <summary>
        /// 请求停止运行，立即返回
        /// </summary>
        public void Stop()
        {
            _cancellationTokenSource?.Cancel();
        }

        public void UpdateThreshold(double threshold)
        {
            _threshold = threshold;
        }

        public void RefreshImageList(ObservableCollection<ImageItem> imageList)
        {
            _imageList = imageList;
            _items = imageList.ToList();
        }
        #endregion

        #region 执行流程
        private async Task RunAsync(CancellationToken token)
        {
            RunLogCollector? log = null;
            bool stepOpen = false;
            try
            {
                _runItems = _items;
                log = DetailedLogger.StartNewRun(_mainWindow.GetCurrentScriptName() ?? "未命名脚本", _runItems.Count);
                ResetRunState();
                ExecutionStarted?.Invoke();
                StatusUpdated?.Invoke("脚本开始运行");

                int index = 0;
                while (true)
                {
                    token.ThrowIfCancellationRequested();
                    index = FollowRefreshedList(index);
                    if (index >= _runItems.Count)
                        break;

                    var item = _runItems[index];
                    log.LogStepStart(item.DisplayName, item.ItemTypeDisplay, item.ExtraFlagsDisplay);
                    stepOpen = true;
                    StatusUpdated?.Invoke($"正在执行第 {index + 1} 步: {item.DisplayName}");

                    _stepStatus = StepStatus.Success;
                    _stepMessage = null;
                    int stepNumber = index + 1;
                    index = await ExecuteStepAsync(item, index, token);

                    switch (_stepStatus)
                    {
                        case StepStatus.Failed:
                            log.LogStepFailure(_stepMessage ?? "执行失败");
                            StatusUpdated?.Invoke($"第 {stepNumber} 步失败: {_stepMessage}");
                            break;
                        case StepStatus.Skipped:
                            log.LogStepSkipped(_stepMessage ?? string.Empty);
                            break;
                        default:
                            log.LogStepSuccess(_stepMessage);
                            break;
                    }
                    stepOpen = false;

                    UpdateLoopIterationCounts();
                    RuntimeInfoUpdated?.Invoke();
                }

                log.Complete("完成");
                StatusUpdated?.Invoke("脚本执行完成");
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                if (stepOpen)
                    log?.LogStepSkipped("用户停止");
                log?.Complete("已停止");
                StatusUpdated?.Invoke("脚本已停止");
            }
            catch (Exception ex)
            {
                if (stepOpen)
                    log?.LogStepFailure(ex.Message);
                log?.Complete("失败", ex.Message);
                StatusUpdated?.Invoke($"脚本执行失败: {ex.Message}");
            }
            finally
            {
                DetailedLogger.ClearCurrentCollector();
                Interlocked.Exchange(ref _isRunning, 0);
                ExecutionStopped?.Invoke();
            }
        }

        /// <summary>
        /// 执行一步，返回下一步的索引
        /// </summary>
        private async Task<int> ExecuteStepAsync(ImageItem item, int index, CancellationToken token)
        {
            switch (item.ItemType)
            {
                case ItemType.Image:
                    if (!FindImageOnScreen(item.ImagePath, out DrawingPoint center))
                        return ImageNotFound(index, "未找到图像");
                    Click(center, item.ClickType);
                    _stepMessage = $"{item.ClickTypeDisplay} ({center.X}, {center.Y})";
                    await Task.Delay(item.WaitTime, token);
                    return index + 1;

                case ItemType.Loop:
                    int activeIndex = _loopStack.FindIndex(frame => frame.LoopItem == item);
                    if (activeIndex >= 0) // 跳转回到了正在执行的循环：重新开始它
                        _loopStack.RemoveRange(activeIndex, _loopStack.Count - activeIndex);
                    _loopStack.Add(new LoopFrame(item));
                    return index + 1;

                case ItemType.LoopEnd:
                    return EndLoopIteration(index);

                case ItemType.Break:
                    if (_loopStack.Count == 0)
                    {
                        SetStep(StepStatus.Skipped, "不在循环内");
                        return index + 1;
                    }
                    return ExitLoop(_loopStack[_loopStack.Count - 1]);

                case ItemType.End:
                    _stepMessage = "结束脚本";
                    return int.MaxValue;

                case ItemType.Jump:
                    return JumpToLabel(item.JumpTarget, index);

                case ItemType.CountJump:
                    if (item.CurrentJumpCount >= item.JumpCount)
                    {
                        _stepMessage = $"已跳转 {item.CurrentJumpCount} 次，继续向下执行";
                        return index + 1;
                    }
                    int next = JumpToLabel(item.JumpTarget, index);
                    if (_stepStatus == StepStatus.Success)
                    {
                        item.CurrentJumpCount++;
                        TotalCountJumpExecutions++;
                    }
                    return next;

                case ItemType.Wait:
                    await Task.Delay(item.WaitTime, token);
                    return index + 1;

                case ItemType.IfImage:
                case ItemType.TimeCondition:
                    return RunCondition(item, index);

                case ItemType.Else:
                    // 条件满足的分支执行完毕：跳到条件结束
                    return FindConditionBlock(index).EndIfIndex;

                case ItemType.EndIf:
                    if (_loopWhileTrueBlocks.TryGetValue(item, out ImageItem? condition))
                    {
                        _loopWhileTrueBlocks.Remove(item);
                        int conditionIndex = _runItems.IndexOf(condition);
                        if (conditionIndex >= 0)
                            return conditionIndex; // 循环直到不满足：回到条件重新判断
                    }
                    return index + 1;

                case ItemType.SetVariable:
                    double value = EvaluateExpression(item.VariableValue);
                    _variables[item.VariableName] = value;
                    TotalVariableExecutions++;
                    _stepMessage = $"{item.VariableName} = {value}";
                    return index + 1;

                case ItemType.LoopUntilFound:
                    if (!await WaitForImageAsync(item.ImagePath, item.WaitTime, item.TimeoutMs, token))
                        return ImageNotFound(index, $"超过 {item.TimeoutMs}ms 仍未找到图像");
                    return index + 1;

                case ItemType.TimeoutJump:
                    if (!await WaitForImageAsync(item.ImagePath, TimeoutJumpCheckInterval, item.TimeoutMs, token))
                        return JumpToLabel(item.TimeoutJumpTarget, index);
                    return index + 1;

                case ItemType.ExecuteFile:
                    _stepMessage = StartProcess(item.ExecuteFilePath, item.ExecuteArguments, item.ExecuteWorkingDir,
                        item.WindowStyle, item.WaitForExit, item.ExecuteTimeout, token);
                    return index + 1;

                case ItemType.OpenUrl:
                    bool customBrowser = item.UseCustomBrowser && !string.IsNullOrEmpty(item.CustomBrowserPath);
                    _stepMessage = StartProcess(customBrowser ? item.CustomBrowserPath : item.Url, customBrowser ? item.Url : string.Empty,
                        string.Empty, item.UrlWindowStyle, item.UrlWaitForClose, 0, token);
                    return index + 1;

                case ItemType.SendKeys:
                    if (item.KeysFocusMode == SendKeysFocusMode.WindowFocus)
                        NativeMethods.SetForegroundWindow(NativeMethods.GetForegroundWindow());
                    if (item.KeysInputType == SendKeysInputType.PlainText)
                        await TypeTextAsync(item.KeysToSend, item.KeyDelay, token);
                    else
                        await SendSpecialKeysAsync(item.KeysToSend, item.KeyDelay, token);
                    return index + 1;

                case ItemType.KillProcess:
                    var processes = System.Diagnostics.Process.GetProcessesByName(item.ProcessName);
                    if (processes.Length == 0)
                    {
                        SetStep(StepStatus.Failed, $"没有运行中的进程: {item.ProcessName}");
                        return index + 1;
                    }
                    var targets = item.KillAllInstances ? processes : processes.Take(1).ToArray();
                    try
                    {
                        foreach (var process in targets)
                            process.Kill();
                    }
                    finally
                    {
                        foreach (var process in processes)
                            process.Dispose();
                    }
                    _stepMessage = $"已结束 {targets.Length} 个进程";
                    return index + 1;

                default:
                    // 标签、空行、读取变量：无需执行
                    return index + 1;
            }
        }

        private void ResetRunState()
        {
            _variables.Clear();
            _loopStack.Clear();
            _loopWhileTrueBlocks.Clear();
            LoopIterationCounts.Clear();
            TotalCountJumpExecutions = 0;
            TotalVariableExecutions = 0;
            TotalConditionExecutions = 0;

            var jumpedItems = _runItems.Where(item => item.CurrentJumpCount != 0).ToList();
            foreach (var item in jumpedItems)
                item.CurrentJumpCount = 0;
            if (jumpedItems.Count > 0)
                ListChanged?.Invoke();
        }

        /// <summary>
        /// 运行中界面编辑了列表：按引用找到下一步在新列表中的位置
        /// </summary>
        private int FollowRefreshedList(int index)
        {
            var items = _items;
            if (ReferenceEquals(items, _runItems))
                return index;

            var nextItem = index < _runItems.Count ? _runItems[index] : null;
            _runItems = items;
            int newIndex = nextItem == null ? -1 : items.IndexOf(nextItem);
            return newIndex >= 0 ? newIndex : index;
        }

        private void SetStep(StepStatus status, string message)
        {
            _stepStatus = status;
            _stepMessage = message;
        }

        private void UpdateLoopIterationCounts()
        {
            LoopIterationCounts.Clear();
            foreach (var frame in _loopStack)
                LoopIterationCounts[_runItems.IndexOf(frame.LoopItem)] = frame.Iterations;
        }
        #endregion

        #region 循环与跳转
        private int EndLoopIteration(int index)
        {
            int loopIndex = FindMatching(index, -1, ItemType.LoopEnd, ItemType.Loop);
            int frameIndex = loopIndex < 0 ? -1 : _loopStack.FindLastIndex(frame => frame.LoopItem == _runItems[loopIndex]);
            if (frameIndex < 0)
            {
                SetStep(StepStatus.Skipped, "没有进入对应的循环");
                return index + 1;
            }

            // 丢弃从内层循环跳出后遗留的记录
            _loopStack.RemoveRange(frameIndex + 1, _loopStack.Count - frameIndex - 1);
            var current = _loopStack[frameIndex];
            current.Iterations++;
            var loop = current.LoopItem;
            if (loop.LoopType != LoopType.Count || current.Iterations < loop.LoopCount)
            {
                _stepMessage = $"第 {current.Iterations} 次循环完成";
                return loopIndex + 1;
            }

            _loopStack.RemoveAt(frameIndex);
            _stepMessage = $"循环 {current.Iterations} 次后结束";
            return index + 1;
        }

        /// <summary>
        /// 退出指定循环（及其内层循环），返回其循环结束之后的索引
        /// </summary>
        private int ExitLoop(LoopFrame frame)
        {
            int frameIndex = _loopStack.IndexOf(frame);
            _loopStack.RemoveRange(frameIndex, _loopStack.Count - frameIndex);
            int loopEndIndex = FindMatching(_runItems.IndexOf(frame.LoopItem), 1, ItemType.Loop, ItemType.LoopEnd);
            return loopEndIndex < 0 ? _runItems.Count : loopEndIndex + 1;
        }

        /// <summary>
        /// 图像识别失败：在"直到失败"循环内则退出该循环，否则继续下一步
        /// </summary>
        private int ImageNotFound(int index, string message)
        {
            SetStep(StepStatus.Failed, message);
            var untilFailLoop = _loopStack.LastOrDefault(frame => frame.LoopItem.LoopType == LoopType.UntilFail);
            return untilFailLoop == null ? index + 1 : ExitLoop(untilFailLoop);
        }

        private int JumpToLabel(string labelName, int index)
        {
            int labelIndex = _runItems.FindIndex(item => item.ItemType == ItemType.Label && item.LabelName == labelName);
            if (labelIndex < 0)
            {
                SetStep(StepStatus.Failed, $"找不到标签: {labelName}");
                return index + 1;
            }
            _stepMessage = $"跳转到标签: {labelName}";
            return labelIndex + 1;
        }

        /// <summary>
        /// 从 start 沿 direction 方向查找配对的 target，途中遇到 nested 时嵌套加深；找不到返回 -1
        /// </summary>
        private int FindMatching(int start, int direction, ItemType nested, ItemType target)
        {
            int depth = 0;
            for (int i = start + direction; i >= 0 && i < _runItems.Count; i += direction)
            {
                var type = _runItems[i].ItemType;
                if (type == nested)
                    depth++;
                else if (type == target && depth-- == 0)
                    return i;
            }
            return -1;
        }
        #endregion

        #region 条件与变量
        private int RunCondition(ImageItem item, int index)
        {
            var (elseIndex, endIfIndex) = FindConditionBlock(index);
            bool result = false;
            bool timeBased = MainWindow.IsTimeBasedCondition(item.ConditionType); // 时间条件的执行次数由定时调度把关

            if (!timeBased && item.ExecuteMode == ConditionExecuteMode.OncePerDay && item.LastExecuteDate.Date == DateTime.Today)
                SetStep(StepStatus.Skipped, "今天已执行过");
            else if (!timeBased && item.ExecuteMode == ConditionExecuteMode.OnceOnly && item.HasExecutedOnce)
                SetStep(StepStatus.Skipped, "已执行过一次");
            else
            {
                result = EvaluateCondition(item);
                TotalConditionExecutions++;
                if (result && item.ExecuteMode == ConditionExecuteMode.OncePerDay)
                    item.LastExecuteDate = DateTime.Today;
                if (result && item.ExecuteMode == ConditionExecuteMode.OnceOnly)
                    item.HasExecutedOnce = true;
                _stepMessage = result ? "条件满足" : "条件不满足";
            }

            if (endIfIndex < _runItems.Count)
            {
                if (result && item.ExecuteMode == ConditionExecuteMode.LoopWhileTrue)
                    _loopWhileTrueBlocks[_runItems[endIfIndex]] = item;
                else
                    _loopWhileTrueBlocks.Remove(_runItems[endIfIndex]);
            }

            if (result)
                return index + 1;
            // 时间条件只在勾选了【否则】时执行否则分支
            bool runElse = elseIndex >= 0 && (item.ItemType == ItemType.IfImage || item.VariableName == "HasElse");
            return runElse ? elseIndex + 1 : endIfIndex + 1;
        }

        private bool EvaluateCondition(ImageItem item)
        {
            switch (item.ConditionType)
            {
                case ConditionType.ImageExists:
                    return FindImageOnScreen(item.ConditionImagePath, out _);
                case ConditionType.ImageNotExists:
                    return !FindImageOnScreen(item.ConditionImagePath, out _);
                case ConditionType.VariableEquals:
                    return Math.Abs(GetOperand(item.VariableName) - item.CompareValue) < 1e-9;
                case ConditionType.VariableGreater:
                    return GetOperand(item.VariableName) > item.CompareValue;
                default:
                    return MainWindow.EvaluateTimeConditionForSchedule(item);
            }
        }

        /// <summary>
        /// 查找条件块同层的【否则】（无则 -1）和【条件结束】（无则为列表长度）
        /// </summary>
        private (int ElseIndex, int EndIfIndex) FindConditionBlock(int start)
        {
            int depth = 0;
            int elseIndex = -1;
            for (int i = start + 1; i < _runItems.Count; i++)
            {
                var type = _runItems[i].ItemType;
                if (type == ItemType.IfImage || type == ItemType.TimeCondition)
                    depth++;
                else if (type == ItemType.EndIf && depth-- == 0)
                    return (elseIndex, i);
                else if (type == ItemType.Else && depth == 0 && elseIndex < 0)
                    elseIndex = i;
            }
            return (elseIndex, _runItems.Count);
        }

        /// <summary>
        /// 计算变量表达式：数值，或"操作数 运算符 操作数"（+ - * /），操作数为数值或变量
        /// </summary>
        private double EvaluateExpression(string expression)
        {
            string text = expression.Trim();
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
                return number;

            for (int i = 1; i < text.Length; i++)
            {
                char op = text[i];
                string left = text.Substring(0, i).TrimEnd();
                if ("+-*/".IndexOf(op) < 0 || "+-*/".IndexOf(left[left.Length - 1]) >= 0)
                    continue;

                double a = GetOperand(left);
                double b = GetOperand(text.Substring(i + 1));
                switch (op)
                {
                    case '+': return a + b;
                    case '-': return a - b;
                    case '*': return a * b;
                    default: return a / b;
                }
            }
            return GetOperand(text);
        }

        /// <summary>
        /// 操作数的值：数值，或变量的值（未设置的变量为 0）
        /// </summary>
        private double GetOperand(string operand)
        {
            string text = operand.Trim();
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
                return number;
            return _variables.TryGetValue(text, out double value) ? value : 0;
        }
        #endregion

        #region 图像识别与输入
        /// <summary>
        /// 在所有屏幕上查找图像，找到时返回匹配区域中心的屏幕坐标
        /// </summary>
        private bool FindImageOnScreen(string imagePath, out DrawingPoint center)
        {
            center = DrawingPoint.Empty;
            // 以字节读取，支持含中文的路径
            using var template = Cv2.ImDecode(File.ReadAllBytes(imagePath), ImreadModes.Color);
            if (template.Empty())
                throw new InvalidDataException($"无法读取图像: {Path.GetFileName(imagePath)}");

            Rectangle bounds = SystemInformation.VirtualScreen;
            using var screen = CaptureScreen(bounds);
            if (template.Width > screen.Width || template.Height > screen.Height)
                return false;

            using var result = new Mat();
            Cv2.MatchTemplate(screen, template, result, TemplateMatchModes.CCoeffNormed);
            Cv2.MinMaxLoc(result, out _, out double maxValue, out _, out OpenCvSharp.Point maxLocation);
            if (!(maxValue >= _threshold)) // 纯色模板得到 NaN，视为未找到
                return false;

            center = new DrawingPoint(bounds.X + maxLocation.X + template.Width / 2, bounds.Y + maxLocation.Y + template.Height / 2);
            return true;
        }

        private static Mat CaptureScreen(Rectangle bounds)
        {
            using var bitmap = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format24bppRgb);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.CopyFromScreen(bounds.X, bounds.Y, 0, 0, bounds.Size);
            }
            using var stream = new MemoryStream();
            bitmap.Save(stream, ImageFormat.Bmp);
            return Cv2.ImDecode(stream.ToArray(), ImreadModes.Color);
        }

        /// <summary>
        /// 每隔 interval 毫秒查找一次图像，直到找到（true）或超过 timeoutMs（false，0 为不限）
        /// </summary>
        private async Task<bool> WaitForImageAsync(string imagePath, int interval, int timeoutMs, CancellationToken token)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!FindImageOnScreen(imagePath, out _))
            {
                if (timeoutMs > 0 && stopwatch.ElapsedMilliseconds >= timeoutMs)
                    return false;
                await Task.Delay(interval, token);
            }
            return true;
        }

        private void Click(DrawingPoint point, ClickType clickType)
        {
            // 归一化到虚拟桌面的 0-65535 坐标
            Rectangle bounds = SystemInformation.VirtualScreen;
            _inputSimulator.Mouse.MoveMouseToPositionOnVirtualDesktop(
                (point.X - bounds.X + 0.5) * 65536 / bounds.Width,
                (point.Y - bounds.Y + 0.5) * 65536 / bounds.Height);

            switch (clickType)
            {
                case ClickType.DoubleClick:
                    _inputSimulator.Mouse.LeftButtonDoubleClick();
                    break;
                case ClickType.RightClick:
                    _inputSimulator.Mouse.RightButtonClick();
                    break;
                default:
                    _inputSimulator.Mouse.LeftButtonClick();
                    break;
            }
        }

        private async Task TypeTextAsync(string text, int keyDelay, CancellationToken token)
        {
            foreach (char character in text)
            {
                if (character == '\n')
                    _inputSimulator.Keyboard.KeyPress(VirtualKeyCode.RETURN);
                else if (character != '\r')
                    _inputSimulator.Keyboard.TextEntry(character);
                await Task.Delay(keyDelay, token);
            }
        }

        /// <summary>
        /// 发送按键码：{ENTER} {F1} 等特殊键，字母数字为其本身，{CTRL} {ALT} {SHIFT} {WIN} 按住作用于下一个键
        /// </summary>
        private async Task SendSpecialKeysAsync(string keys, int keyDelay, CancellationToken token)
        {
            var modifiers = new List<VirtualKeyCode>();
            for (int i = 0; i < keys.Length; i++)
            {
                char character = keys[i];
                VirtualKeyCode key;
                if (char.IsWhiteSpace(character))
                    continue;

                if (character == '{')
                {
                    int end = keys.IndexOf('}', i);
                    string name = end < 0 ? keys.Substring(i) : keys.Substring(i + 1, end - i - 1);
                    if (end < 0 || !SpecialKeyCodes.TryGetValue(name, out key))
                        throw new FormatException($"无法识别的按键: {{{name}}}");
                    i = end;
                    if (ModifierKeyCodes.Contains(key))
                    {
                        modifiers.Add(key);
                        continue;
                    }
                }
                else if (character < 128 && char.IsLetterOrDigit(character))
                {
                    key = (VirtualKeyCode)char.ToUpperInvariant(character);
                }
                else
                {
                    _inputSimulator.Keyboard.TextEntry(character);
                    await Task.Delay(keyDelay, token);
                    continue;
                }

                _inputSimulator.Keyboard.ModifiedKeyStroke(modifiers, key);
                modifiers.Clear();
                await Task.Delay(keyDelay, token);
            }

            // 末尾单独的修饰键（如 {WIN}）按一次
            if (modifiers.Count > 0)
                _inputSimulator.Keyboard.ModifiedKeyStroke(modifiers.Take(modifiers.Count - 1), modifiers[modifiers.Count - 1]);
        }

        /// <summary>
        /// 通过 Shell 启动程序或网址（支持 notepad 等系统命令），按需等待其退出（timeoutSeconds 为 0 时不限时）
        /// </summary>
        private static string? StartProcess(string fileName, string arguments, string workingDir, AppProcessWindowStyle windowStyle,
            bool waitForExit, int timeoutSeconds, CancellationToken token)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = true,
                WindowStyle = (ProcessWindowStyle)windowStyle
            };
            if (!string.IsNullOrEmpty(workingDir))
                startInfo.WorkingDirectory = workingDir;

            using var process = System.Diagnostics.Process.Start(startInfo);
            if (!waitForExit || process == null)
                return null;

            var stopwatch = Stopwatch.StartNew();
            while (!process.WaitForExit(200))
            {
                token.ThrowIfCancellationRequested();
                if (timeoutSeconds > 0 && stopwatch.Elapsed.TotalSeconds >= timeoutSeconds)
                    return $"等待超过 {timeoutSeconds} 秒，继续执行";
            }
            return "程序已退出";
        }
        #endregion

        /// <summary>
        /// 正在执行的循环
        /// </summary>
        private class LoopFrame
        {
            public LoopFrame(ImageItem loopItem)
            {
                LoopItem = loopItem;
            }

            public ImageItem LoopItem { get; }
            public int Iterations { get; set; }
        }
    }
}
