/*
 * Runs the main window of a screen automation tool. A bound ObservableCollection of ImageItem
 * steps is edited through dialogs, buttons and row drag-and-drop, then handed by reference to a
 * lazily created ScriptEngine whose events update the UI through the Dispatcher. Lists are saved
 * as JSON with relative paths, while thresholds, hotkeys and the last list path go to
 * AppSettings.json beside the executable. Two Win32 hotkeys either stop the script or open a
 * screenshot overlay. A 30-second timer starts the script when a time condition matches, at most
 * once per minute, and closing the window only hides it to a tray icon until ExitApplication runs.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Interop;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Diagnostics;
using WindowsInput;
using WindowsInput.Native;
using System.Windows.Media;
using System.Reflection;
using System.Windows.Threading;

namespace 图灵点击器
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Assigned once, in the constructor, to AppSettings.json in the executable's base
        /// directory. LoadSettings, SaveSettings and AutoLoadLastList all read or write this same
        /// file.
        /// </summary>
        private readonly string _settingsFilePath;
        /// <summary>
        /// The single collection behind the DataGrid, the saved list files and the ScriptEngine.
        /// The engine receives this reference at construction and again through RefreshImageList.
        /// Every insert, removal or move renumbers the items through OnImageListCollectionChanged.
        /// </summary>
        private readonly ObservableCollection<ImageItem> _imageList = new ObservableCollection<ImageItem>();
        /// <summary>
        /// Mirrors whether a run is in progress. The engine's ExecutionStarted and ExecutionStopped
        /// callbacks set and clear it on the UI thread. The toggle button and the schedule check
        /// read it, and RunScriptFromFile polls it to detect the end of a run.
        /// </summary>
        private bool _isRunning = false;
        /// <summary>
        /// Wait in milliseconds given to image items created from a screenshot or an uploaded file.
        /// Flow-control items take their values from the dialogs instead.
        /// </summary>
        private readonly int _defaultWaitTime = 1000; // 默认等待时间
        /// <summary>
        /// Identifier passed to RegisterHotKey and compared against the WM_HOTKEY wParam in
        /// HwndHook. It must differ from the screenshot identifier, or both keys would reach the
        /// same branch.
        /// </summary>
        private readonly int _stopHotKeyId = 9000; // 停止脚本的热键ID
        /// <summary>
        /// Second hotkey identifier. UnregisterGlobalHotkeys always releases both identifiers
        /// together before any re-registration.
        /// </summary>
        private readonly int _screenshotHotKeyId = 9001; // 截图的热键ID
        /// <summary>
        /// Overlay used for region capture. A new instance replaces it on every capture, and a
        /// previous one that is still visible is closed first.
        /// </summary>
        private OverlayWindow? _overlayWindow;
        /// <summary>
        /// Match threshold handed to ScriptEngine. The default 0.8 is replaced by AppSettings.json,
        /// by a loaded list file that carries a value, or by the settings dialog, and each of those
        /// paths calls UpdateThreshold on an existing engine.
        /// </summary>
        private double _threshold = 0.8;
        /// <summary>
        /// Wraps the window handle whose message hook receives the hotkeys. RegisterGlobalHotkeys
        /// sets it, and UnregisterGlobalHotkeys removes the hook and clears it.
        /// </summary>
        private HwndSource? _hwndSource;
        private readonly CancellationTokenSource? _cancellationTokenSource = null;
        /// <summary>
        /// Stop hotkey text in the form ParseHotkey reads: modifier names and one key joined by
        /// plus signs. Only non-empty values from settings, a list file or the settings dialog
        /// replace it.
        /// </summary>
        private string _customHotkey = "Ctrl+Q"; // 默认快捷键
        /// <summary>
        /// Screenshot hotkey text in the same format. It is loaded, saved and restored alongside
        /// the stop hotkey.
        /// </summary>
        private string _screenshotHotkey = "Ctrl+W"; // 默认截图快捷键
        /// <summary>
        /// Absolute path of the list last loaded or saved. SaveSettings stores its relative form as
        /// both the last and the default list, and ClearListMenu_Click resets it to null.
        /// </summary>
        private string? _currentListFilePath; // 当前加载/保存的列表文件路径
        /// <summary>
        /// When true, MainWindow_Loaded starts the script once the last list has loaded.
        /// RunScriptFromFile clears it for the duration of its run and restores it afterwards.
        /// </summary>
        private bool _autoRunEnabled = false; // 是否自动执行脚本
        /// <summary>
        /// Persisted in AppSettings.json and passed to and from SettingsDialog together with the
        /// other settings.
        /// </summary>
        private bool _startupWithWindows = false; // 是否开机自动启动
        /// <summary>
        /// Created by StartScheduleTimer and released by StopScheduleTimer. It is null while no
        /// schedule is active.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _scheduleTimer; // 定时调度计时器
        /// <summary>
        /// Tray icon created once, in the background, by InitializeTrayIconAsync. ExitApplication
        /// hides and disposes it.
        /// </summary>
        private NotifyIcon? _notifyIcon; // 系统托盘图标
        /// <summary>
        /// Kept as an int so Interlocked.Exchange can swap it atomically. CheckScheduleConditions
        /// awaits midway, so without this guard a later tick could start a second check before the
        /// first one finished.
        /// </summary>
        private int _scheduleCheckRunning = 0; // 调度检查防重入标记 (0=空闲, 1=运行中)
        /// <summary>
        /// Set only by ExitApplication. Until then Window_Closing cancels every close request and
        /// hides the window instead.
        /// </summary>
        private bool _isExiting = false; // 是否正在退出应用
        /// <summary>
        /// Created on first use by StartScript or RunScriptFromFile and reused afterwards, so its
        /// event handlers are attached only once. Later runs only refresh its list and threshold.
        /// </summary>
        private ScriptEngine? _scriptEngine; // 脚本执行引擎
        /// <summary>
        /// File name, without extension, of the current list, shown in the window title. A null or
        /// empty value gives the plain title.
        /// </summary>
        private string? _currentScriptName; // 当前脚本名称
        /// <summary>
        /// Read and set only while holding _trayIconLock, so repeated calls to
        /// InitializeTrayIconAsync create the icon just once.
        /// </summary>
        private bool _trayIconInitialized = false; // 托盘图标是否已初始化
        private readonly object _trayIconLock = new object(); // 托盘图标初始化锁
        /// <summary>
        /// Created at background dispatcher priority from the constructor and exposed to other
        /// windows through GetAutoStrategyManager. ExitApplication disposes it and sets it back to
        /// null.
        /// </summary>
        private AutoStrategyManager? _autoStrategyManager; // 自动策略管理器

        // 开机自启动注册表路径
        private const string StartupRegistryKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Name of the value written under the current user's Run key. SetStartupWithWindows and
        /// IsStartupWithWindowsEnabled both look up this same name.
        /// </summary>
        private const string AppName = "ImageRecognitionAutoClick";

        // 暴露当前脚本运行状态
        public bool IsScriptRunningFromFile { get; private set; } = false;

        // 暴露自动运行状态
        public bool IsAutoRunEnabled
        {
            // Reads and writes _autoRunEnabled directly without saving settings. RunScriptFromFile
            // uses this property to suspend auto-run while it runs a file.
            get { return _autoRunEnabled; }
            set { _autoRunEnabled = value; }
        }

        // 暴露当前列表文件路径
        public string? CurrentListFilePath
        {
            get { return _currentListFilePath; }
            // The setter changes only the path. Unlike SaveImageList and LoadImageList, it neither
            // updates the title nor saves settings.
            set { _currentListFilePath = value; }
        }

        // 暴露当前脚本名称
        public string? CurrentScriptName
        {
            get { return _currentScriptName; }
            // Setting the name does not call UpdateWindowTitle, so the title keeps its previous
            // text until another path refreshes it.
            set { _currentScriptName = value; }
        }
        
        // 获取当前列表文件路径
        public string? GetCurrentListFilePath()
        {
            return _currentListFilePath;
        }

        // 获取当前脚本名称（加载的脚本名）
        public string? GetCurrentScriptName()
        {
            return _currentScriptName;
        }

        // 获取当前脚本是否在运行
        public bool IsScriptRunning
        {
            // Reflects _isRunning, the same flag RunScriptFromFile's wait loop watches. The setter
            // changes the flag alone, without touching the toggle button or the engine.
            get { return _isRunning; }
            set { _isRunning = value; }
        }
        /// <summary>
        /// Recorded on mouse down and reset to -1 after a drag or on mouse up. DataGridRow_Drop
        /// computes its indexes from the collection itself rather than from this value.
        /// </summary>
        private int _draggedIndex = -1; // 正在拖动的项目索引
        /// <summary>
        /// True while DoDragDrop runs, which blocks inside the mouse-move handler. Move events
        /// raised during that time must not start a nested drag.
        /// </summary>
        private bool _isDragging = false; // 拖放进行中标志，防止重复触发

        // 定时调度防重复：记录上次触发时间，防止同一分钟内多次触发
        private readonly Dictionary<string, DateTime> _lastScheduleExecution = new Dictionary<string, DateTime>();
        /// <summary>
        /// Guards _lastScheduleExecution, whose keys use the pattern yyyyMMddHHmm, so two ticks
        /// within one minute share a key. Entries older than one hour are pruned whenever a new
        /// minute is recorded.
        /// </summary>
        private readonly object _scheduleLock = new object();

        /// <summary>
        /// Shared serializer options with indented output, used for both AppSettings.json and list
        /// files.
        /// </summary>
        private static readonly System.Text.Json.JsonSerializerOptions _jsonOptions = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };

        /// <summary>
        /// Builds the window, reads the -minimized switch and wires the events. Work that needs the
        /// window handle waits for SourceInitialized, and file loading waits for Loaded.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // 检查是否需要最小化启动（通过命令行参数或注册表自启动）
            var commandLineArgs = Environment.GetCommandLineArgs();
            // Contains here is LINQ over the argument array, so only an exact, case-sensitive
            // -minimized argument matches. The Run key entry written by SetStartupWithWindows
            // passes exactly this switch.
            bool startMinimized = commandLineArgs.Contains("-minimized");
            if (startMinimized)
            {
                // 最小化到托盘启动，先隐藏窗口
                this.Visibility = Visibility.Collapsed;
                // Collapsing, minimizing and removing the taskbar entry all happen before the
                // window is first shown, so a tray-only start never flashes the window.
                // MainWindow_Loaded later calls Hide for the same case.
                this.WindowState = WindowState.Minimized;
                this.ShowInTaskbar = false;
            }

            // 初始化配置文件路径（EXE所在目录）
            _settingsFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AppSettings.json");

            // 绑定数据到DataGrid
            ImageDataGrid.ItemsSource = _imageList;

            // 添加双击编辑功能
            ImageDataGrid.MouseDoubleClick += ImageDataGrid_MouseDoubleClick;

            // 初始化事件
            this.Loaded += MainWindow_Loaded;
            // Window_Closing turns every close into a hide until _isExiting is set.
            this.Closing += Window_Closing;
            // SourceInitialized fires once the HWND exists. That is the earliest point at which
            // RegisterGlobalHotkeys finds a non-zero handle and registers anything.
            this.SourceInitialized += MainWindow_SourceInitialized;

            // 监听集合变化
            _imageList.CollectionChanged += OnImageListCollectionChanged;

            // 初始化自动策略管理器（在 Dispatcher 空闲时启动，确保 UI 和文件加载完成后再启动）
            // 避免在构造函数中立即启动，导致主界面未显示时查找绑定列表失败
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The manager receives this window as a constructor argument. Its StatusUpdated
                // messages reach the status bar, with a strategy prefix, through
                // OnAutoStrategyStatusUpdated.
                _autoStrategyManager = new AutoStrategyManager(this);
                _autoStrategyManager.StatusUpdated += OnAutoStrategyStatusUpdated;
                _autoStrategyManager.Start();
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// 更新窗口标题，显示当前打开的脚本名
        /// </summary>
        private void UpdateWindowTitle()
        {
            // Null and empty names both produce the base title. Any other name is appended in
            // brackets after the base text.
            if (!string.IsNullOrEmpty(_currentScriptName))
            {
                this.Title = $"图灵点击器V1.0 by_quabevik               已打开脚本【 {_currentScriptName} 】";
            }
            else
            {
                this.Title = "图灵点击器V1.0 by_quabevik";
            }
        }

        /// <summary>
        /// 获取自动策略管理器（供 AutoStrategyWindow 使用）
        /// </summary>
        public AutoStrategyManager? GetAutoStrategyManager()
        {
            // Returns null until the constructor's background callback has created the manager,
            // and again after ExitApplication has disposed it.
            return _autoStrategyManager;
        }

        /// <summary>
        /// 自动策略管理器状态更新回调
        /// </summary>
        private void OnAutoStrategyStatusUpdated(string message)
        {
            // Can run on whatever thread the manager raises its event from, because
            // UpdateStatusBar queues the text to the UI thread.
            UpdateStatusBar($"[自动策略] {message}");
        }

        /// <summary>
        /// 从指定路径加载脚本文件并执行（定时调度专用，独立执行不依赖手动状态）
        /// </summary>
        public async Task<bool> RunScriptFromFile(string scriptPath)
        {
            // 检查是否已在运行
            if (_isRunning)
            {
                // A run already in progress wins: the method returns false without touching the
                // list or IsScriptRunningFromFile.
                UpdateStatus("脚本已在运行中，跳过执行");
                return false;
            }

            // 标记来自文件的执行
            IsScriptRunningFromFile = true;

            // 转换为绝对路径
            string absoluteScriptPath = PathHelper.ToAbsolutePath(scriptPath);
            
            // 验证文件是否存在
            if (!File.Exists(absoluteScriptPath))
            {
                // A missing file returns before the try block, so the flag set above has to be
                // cleared here by hand rather than by the finally.
                UpdateStatus($"脚本文件不存在: {scriptPath}");
                IsScriptRunningFromFile = false;
                return false;
            }

            // Captured before the try so the finally can restore it on every exit path. The method
            // snapshots the current list and settings, loads the file into the same collection,
            // runs it through the shared engine, waits for _isRunning to drop, then puts the old
            // list and settings back. It returns true on that path, and false for a busy engine, a
            // missing file, an empty load or an exception.
            bool oldAutoRunEnabled = IsAutoRunEnabled;
            try
            {
                // 保存当前列表状态
                var oldList = new List<ImageItem>();
                // The snapshot holds references to the same ImageItem objects, in their original
                // order. The collection is emptied before LoadImageList runs, so that method's
                // disposal loop finds nothing, and these objects are re-added intact afterwards.
                foreach (var item in _imageList)
                {
                    oldList.Add(item);
                }
                // The path, name, threshold and both hotkey strings are captured because
                // LoadImageList overwrites each of them from the file being run.
                string? oldListFilePath = _currentListFilePath;
                string? oldScriptName = _currentScriptName;
                double oldThreshold = _threshold;
                string oldHotkey = _customHotkey;
                string oldScreenshotHotkey = _screenshotHotkey;

                // 恢复执行前的列表文件路径、脚本名、阈值和快捷键
                void RestoreListSettings()
                {
                    // Called only inside Dispatcher.InvokeAsync. That matters because
                    // UpdateWindowTitle and RegisterGlobalHotkeys both touch UI state, and the
                    // latter needs the window handle.
                    _currentListFilePath = oldListFilePath;
                    _currentScriptName = oldScriptName;
                    _threshold = oldThreshold;
                    _customHotkey = oldHotkey;
                    _screenshotHotkey = oldScreenshotHotkey;
                    UpdateWindowTitle();
                    // LoadImageList has already registered the file's hotkeys. Without this call,
                    // the file's combinations would stay active after the run instead of the
                    // user's.
                    RegisterGlobalHotkeys();
                    // The engine may still hold the file's threshold. Pushing the restored value
                    // keeps later manual runs on the user's own threshold.
                    _scriptEngine?.UpdateThreshold(_threshold);
                }

                // 临时禁用UI自动运行事件，防止未知情况
                IsAutoRunEnabled = false;

                // 从文件加载脚本（内部会替换 _imageList 的内容并更新 UI）
                // 先移出当前项目：加载失败时列表为空而不会执行当前列表，当前项目也不会被释放
                await Dispatcher.InvokeAsync(() =>
                {
                    _imageList.Clear();
                    // Loading with isAutoLoad true sends failures only to debug output and skips
                    // SaveSettings. A scheduled file therefore neither pops a dialog nor replaces
                    // the remembered last list.
                    LoadImageList(absoluteScriptPath, true);
                });

                // Zero items here means the file could not be read or parsed, held no items, or
                // had every entry skipped, for example image steps whose files are missing. In
                // each of these cases the previous list is put back and the method returns false.
                if (_imageList.Count == 0)
                {
                    UpdateStatus("脚本加载失败或无有效项目");
                    await Dispatcher.InvokeAsync(() =>
                    {
                        _imageList.Clear();
                        foreach (var item in oldList)
                        {
                            _imageList.Add(item);
                        }
                        UpdateIndexes();
                        // Rebinds the grid so rows for the restored items are regenerated before
                        // the settings revert.
                        RefreshDataGridDisplay();
                        RestoreListSettings();
                    });
                    return false;
                }

                UpdateStatus($"执行脚本: {Path.GetFileName(absoluteScriptPath)}");

                // 复用脚本引擎，只刷新列表引用
                if (_scriptEngine == null)
                {
                    // Same construction and handler wiring as StartScript. Whichever path runs
                    // first creates the engine, and the other reuses it.
                    _scriptEngine = new ScriptEngine(this, _imageList, _threshold);
                    _scriptEngine.StatusUpdated += OnScriptStatusUpdated;
                    _scriptEngine.ExecutionStarted += OnScriptExecutionStarted;
                    _scriptEngine.ExecutionStopped += OnScriptExecutionStopped;
                    _scriptEngine.RuntimeInfoUpdated += OnRuntimeInfoUpdated;
                    _scriptEngine.ListChanged += OnScriptEngineListChanged;
                }
                else
                {
                    // Points the existing engine at the collection that now holds the file's
                    // items. Its threshold was already updated by LoadImageList, because the
                    // engine existed at that point.
                    _scriptEngine.RefreshImageList(_imageList);
                }

                // 运行脚本（不依赖 _isRunning，独立等待）
                await _scriptEngine.StartAsync();

                // 手动等到脚本执行结束（通过 _isRunning 状态检查退出等待循环）
                while (_isRunning)
                {
                    // Polling every 500 ms means the restore below happens up to half a second
                    // after OnScriptExecutionStopped clears _isRunning.
                    await Task.Delay(500);
                }

                // 将 UI 列表恢复为执行前的内容
                await Dispatcher.InvokeAsync(() =>
                {
                    // The restore also calls RefreshImageList, so the engine is pointed back at
                    // the user's list before the settings revert.
                    _imageList.Clear();
                    foreach (var item in oldList)
                    {
                        _imageList.Add(item);
                    }
                    UpdateIndexes();
                    RefreshDataGridDisplay();
                    if (_scriptEngine != null)
                        _scriptEngine.RefreshImageList(_imageList);
                    RestoreListSettings();
                });

                return true;
            }
            catch (Exception ex)
            {
                // Any exception lands here, and the finally still restores the auto-run flag and
                // clears IsScriptRunningFromFile.
                UpdateStatus($"执行脚本失败: {ex.Message}");
                return false;
            }
            finally
            {
                // Runs on every exit after the file check, including the early false return when
                // loading yields nothing.
                IsAutoRunEnabled = oldAutoRunEnabled;
                IsScriptRunningFromFile = false;
            }
        }
        
        // === 辅助方法 ===

        /// <summary>
        /// 更新状态文本 (简单版本)
        /// </summary>
        private void UpdateStatus(string message)
        {
            // BeginInvoke queues the update instead of waiting for it, so callers on worker
            // threads, such as the engine or a scheduled run, never block on the UI thread. The
            // text appears once the dispatcher reaches the queued call.
            Dispatcher.BeginInvoke(new Action(() => 
            {
                StatusText.Text = message;
            }));
        }

        /// <summary>
        /// 更新状态栏文本 (别名方法)
        /// </summary>
        private void UpdateStatusBar(string message)
        {
            // Same queued update as UpdateStatus, writing the same TextBlock, so the two methods
            // are interchangeable.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                StatusText.Text = message;
            }));
        }

        /// <summary>
        /// 更新DataGrid中项目的索引
        /// </summary>
        private void UpdateIndexes()
        {
            // Indexes are 1-based display numbers, so a list of three items gets 1, 2 and 3.
            // OnImageListCollectionChanged already calls this after every insert, removal, move or
            // clear, so an explicit call only repeats that work.
            for (int i = 0; i < _imageList.Count; i++)
            {
                _imageList[i].Index = i + 1;
            }
        }

        /// <summary>
        /// 强制刷新DataGrid显示
        /// 通过重新绑定数据源来触发UI更新
        /// </summary>
        private void RefreshDataGridDisplay()
        {
            // Setting ItemsSource to null and back to the same collection makes the grid
            // regenerate every row. Values the columns read are then re-evaluated even where an
            // edit raised no change notification.
            if (ImageDataGrid != null && ImageDataGrid.ItemsSource != null)
            {
                // 获取当前数据源
                var currentSource = ImageDataGrid.ItemsSource;
                
                // 临时取消绑定
                ImageDataGrid.ItemsSource = null;
                
                // 重新绑定数据源
                ImageDataGrid.ItemsSource = currentSource;
            }
        }

        /// <summary>
        /// 在选中项上方插入新项目，若无选中则追加到末尾
        /// </summary>
        private void InsertItemAboveSelected(ImageItem newItem)
        {
            // Inserting at the selected item's index pushes that item one place down. With the
            // selection at index 2, the new item takes index 2 and the old one moves to 3. Without
            // a selection, the new item is appended.
            var selected = ImageDataGrid.SelectedItem as ImageItem;
            if (selected != null)
            {
                int selectedIndex = _imageList.IndexOf(selected);
                _imageList.Insert(selectedIndex, newItem);
                UpdateStatusBar($"已在 [{selected.DisplayName}] 上方插入: {newItem.DisplayName}");
            }
            else
            {
                _imageList.Add(newItem);
                UpdateStatusBar($"已添加到末尾: {newItem.DisplayName}");
            }
        }

        /// <summary>
        /// 根据当前选中项显示/隐藏"更换图像"菜单项
        /// 支持：循环找图、找图条件、循环直到找到、超时跳转
        /// </summary>
        private void UpdateReplaceImageMenuItemVisibility()
        {
            // The ItemType cases here match those accepted by ReplaceImageForItem and
            // GetImagePathFromItem, so the menu entry appears only for items that method can
            // change.
            if (ReplaceImageMenuItem != null)
            {
                var selected = ImageDataGrid.SelectedItem as ImageItem;
                if (selected != null)
                {
                    bool isSupported = false;

                    switch (selected.ItemType)
                    {
                        case ItemType.Image:
                        case ItemType.IfImage:
                        case ItemType.LoopUntilFound:
                        case ItemType.TimeoutJump:
                            isSupported = true;
                            break;
                    }

                    ReplaceImageMenuItem.Visibility = isSupported ? Visibility.Visible : Visibility.Collapsed;
                }
                else
                {
                    // 没有选中项目时隐藏
                    ReplaceImageMenuItem.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// 从项目中提取图像路径 (统一封装多种图像路径属性)
        /// </summary>
        private static string GetImagePathFromItem(ImageItem item)
        {
            // IfImage items keep their picture in ConditionImagePath, and the other three
            // image-bearing types keep it in ImagePath. Any other type yields an empty string,
            // which ReplaceImageForItem shows as an empty old file name.
            switch (item.ItemType)
            {
                case ItemType.Image:
                    return item.ImagePath;
                case ItemType.IfImage:
                    return item.ConditionImagePath;
                case ItemType.LoopUntilFound:
                    return item.ImagePath;
                case ItemType.TimeoutJump:
                    return item.ImagePath;
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// 获取位置描述 (开头/末尾/位置N)
        /// </summary>
        private string GetPositionDescription(int index)
        {
            // Expects an index into the list after the new item was inserted, so Count already
            // includes it. In a list that now holds 5 items, index 0 reads as the start, index 4
            // as the end, and index 2 as position 3.
            if (index == 0)
                return "开头";
            else if (index >= _imageList.Count - 1)
                return "末尾";
            else
                return $"位置 {index + 1}";
        }

        /// <summary>
        /// 从 FlowControlDialog 创建 ImageItem
        /// </summary>
        private static ImageItem CreateImageItemFromDialog(FlowControlDialog dialog)
        {
            // Each case builds a fresh item carrying only the fields its dialog page exposes.
            // Every listed case assigns newItem before the return, and an unlisted type throws
            // ArgumentException.
            ImageItem newItem = null;

            switch (dialog.SelectedItemType)
            {
                case ItemType.Loop:
                    newItem = new ImageItem(ItemType.Loop)
                    {
                        LoopType = dialog.SelectedLoopType,
                        LoopCount = dialog.LoopCount
                    };
                    break;
                case ItemType.LoopEnd:
                    newItem = new ImageItem(ItemType.LoopEnd);
                    break;
                case ItemType.Break:
                    newItem = new ImageItem(ItemType.Break);
                    break;
                case ItemType.End:
                    newItem = new ImageItem(ItemType.End);
                    break;
                case ItemType.Jump:
                    newItem = new ImageItem(ItemType.Jump)
                    {
                        JumpTarget = dialog.JumpTarget
                    };
                    break;
                case ItemType.CountJump:
                    newItem = new ImageItem(ItemType.CountJump)
                    {
                        JumpTarget = dialog.CountJumpTarget,
                        JumpCount = dialog.JumpCount
                    };
                    break;
                case ItemType.Wait:
                    newItem = new ImageItem(ItemType.Wait)
                    {
                        WaitTime = dialog.WaitTime
                    };
                    break;
                case ItemType.Label:
                    newItem = new ImageItem(ItemType.Label)
                    {
                        LabelName = dialog.LabelName
                    };
                    break;
                case ItemType.IfImage:
                    // Image conditions take the condition image, variable and comparison fields,
                    // and leave the date and time fields at the item's defaults.
                    newItem = new ImageItem(ItemType.IfImage)
                    {
                        ConditionType = dialog.ConditionType,
                        ConditionImagePath = dialog.ConditionImagePath,
                        VariableName = dialog.VariableName,
                        CompareValue = dialog.CompareValue,
                        ExecuteMode = dialog.ExecuteMode
                        // 不设置时间条件字段
                    };
                    break;
                case ItemType.TimeCondition:
                    // Time conditions record whether an else branch exists by writing the text
                    // HasElse into VariableName, or an empty string when there is none. The
                    // time-of-day fields copied here are the ones EvaluateTimeConditionForSchedule
                    // reads.
                    newItem = new ImageItem(ItemType.TimeCondition)
                    {
                        ConditionType = dialog.ConditionType,
                        TargetDate = dialog.TargetDate,
                        TimeRangeStart = dialog.TimeRangeStart,
                        TimeRangeEnd = dialog.TimeRangeEnd,
                        SelectedDays = dialog.SelectedDays,
                        DayOfMonth = dialog.DayOfMonth,
                        DateTimeRangeStart = dialog.DateTimeRangeStart,
                        DateTimeRangeEnd = dialog.DateTimeRangeEnd,
                        ExecuteMode = dialog.ExecuteMode,
                        VariableName = dialog.TimeConditionHasElse ? "HasElse" : "",
                        TargetHour = dialog.TargetHour,
                        TargetMinute = dialog.TargetMinute,
                        UseTimeOfDay = dialog.UseTimeOfDay
                    };
                    break;
                case ItemType.Else:
                    newItem = new ImageItem(ItemType.Else);
                    break;
                case ItemType.EndIf:
                    newItem = new ImageItem(ItemType.EndIf);
                    break;
                case ItemType.SetVariable:
                    newItem = new ImageItem(ItemType.SetVariable)
                    {
                        VariableName = dialog.SetVariableName,
                        VariableValue = dialog.SetVariableValue
                    };
                    break;
                case ItemType.LoopUntilFound:
                    // The dialog's polling interval is stored in WaitTime, the same field plain
                    // image steps use for their wait.
                    newItem = new ImageItem(ItemType.LoopUntilFound)
                    {
                        ImagePath = dialog.LoopUntilImagePath,
                        WaitTime = dialog.LoopUntilInterval,
                        TimeoutMs = dialog.LoopUntilTimeout
                    };
                    break;
                case ItemType.TimeoutJump:
                    // TimeoutJump carries an image, a timeout in TimeoutMs and a label-style
                    // target in TimeoutJumpTarget, which SaveImageList and LoadImageList carry
                    // through unchanged.
                    newItem = new ImageItem(ItemType.TimeoutJump)
                    {
                        ImagePath = dialog.TimeoutImagePath,
                        TimeoutMs = dialog.TimeoutMs,
                        TimeoutJumpTarget = dialog.TimeoutJumpTarget
                    };
                    break;
                case ItemType.ExecuteFile:
                    newItem = new ImageItem(ItemType.ExecuteFile)
                    {
                        ExecuteFilePath = dialog.ExecuteFilePath,
                        ExecuteArguments = dialog.ExecuteArguments,
                        ExecuteWorkingDir = dialog.ExecuteWorkingDir,
                        WindowStyle = dialog.ProcessWindowStyle,
                        WaitForExit = dialog.WaitForExit,
                        ExecuteTimeout = dialog.ExecuteTimeout
                    };
                    break;
                case ItemType.OpenUrl:
                    newItem = new ImageItem(ItemType.OpenUrl)
                    {
                        Url = dialog.Url,
                        UrlWaitForClose = dialog.UrlWaitForClose,
                        UrlWindowStyle = dialog.UrlWindowStyle,
                        UseCustomBrowser = dialog.UseCustomBrowser,
                        CustomBrowserPath = dialog.CustomBrowserPath
                    };
                    break;
                case ItemType.SendKeys:
                    newItem = new ImageItem(ItemType.SendKeys)
                    {
                        KeysToSend = dialog.KeysToSend,
                        KeyDelay = dialog.KeyDelay,
                        KeysFocusMode = dialog.KeysFocusMode,
                        KeysInputType = dialog.KeysInputType
                    };
                    break;
                case ItemType.KillProcess:
                    newItem = new ImageItem(ItemType.KillProcess)
                    {
                        ProcessName = dialog.ProcessName,
                        KillAllInstances = dialog.KillAllInstances
                    };
                    break;
                default:
                    throw new ArgumentException("未知的控制类型");
            }

            return newItem;
        }

        // === ObservableCollection 变化事件处理 ===
        
        private void OnImageListCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // 更新序号
            UpdateIndexes();
        }

        // === 脚本引擎事件处理 ===

        private void OnScriptStatusUpdated(string message)
        {
            // Engine messages are forwarded through UpdateStatusBar, which queues them, so this
            // handler can run on any thread.
            UpdateStatusBar(message);
        }

        private void OnScriptExecutionStarted()
        {
            // Invoke, rather than BeginInvoke, blocks the engine's raising thread until the flag
            // and button are updated. _isRunning is therefore already true when the event returns.
            Dispatcher.Invoke(() =>
            {
                _isRunning = true;
                ToggleRunButton.Content = "停止运行";
                ToggleRunButton.Background = new SolidColorBrush(Colors.DarkRed);
                if (RuntimeInfoPanel != null)
                    RuntimeInfoPanel.Visibility = Visibility.Visible;
            });
        }

        private void OnScriptExecutionStopped()
        {
            // Clearing _isRunning here ends the polling loop in RunScriptFromFile and lets the
            // schedule check start a new run.
            Dispatcher.Invoke(() =>
            {
                _isRunning = false;
                ToggleRunButton.Content = "开始运行";
                ToggleRunButton.Background = new SolidColorBrush(Colors.Green);
                if (RuntimeInfoPanel != null)
                    RuntimeInfoPanel.Visibility = Visibility.Collapsed;
                // 不重置 ScriptEngine，保留服务状态
            });
        }

        private void OnRuntimeInfoUpdated()
        {
            // Nothing to show before an engine exists. The reference is read again inside the UI
            // callback below.
            if (_scriptEngine == null)
                return;

            Dispatcher.Invoke(() =>
            {
                // Updates the panel only while a run is active, so a late event arriving after the
                // stop does not refill the collapsed panel.
                if (_isRunning && RuntimeInfoPanel != null)
                {
                    // Builds the loop cell: depth 2 with a last recorded count of 3 gives 第2层
                    // (3次), depth 0 gives 无, and a last count of 0 adds nothing. LastOrDefault
                    // takes the final entry in the enumeration order of LoopIterationCounts.
                    string loopInfo = _scriptEngine.CurrentLoopDepth > 0
                        ? $"第{_scriptEngine.CurrentLoopDepth}层"
                        : "无";
                    if (_scriptEngine.LoopIterationCounts.Count > 0)
                    {
                        var lastLoop = _scriptEngine.LoopIterationCounts.LastOrDefault();
                        if (lastLoop.Value > 0)
                            loopInfo += $" ({lastLoop.Value}次)";
                    }
                    if (LoopInfoText != null)
                        LoopInfoText.Text = loopInfo;
                    if (CountJumpInfoText != null)
                        CountJumpInfoText.Text = $"{_scriptEngine.TotalCountJumpExecutions}次";
                    if (VariableInfoText != null)
                        VariableInfoText.Text = $"{_scriptEngine.TotalVariableExecutions}次";
                    if (ConditionExecuteText != null)
                        ConditionExecuteText.Text = $"{_scriptEngine.TotalConditionExecutions}次";
                }
            });
        }

        private void OnScriptEngineListChanged()
        {
            // Rebinds the grid after the engine reports a list change, then queues a status line.
            Dispatcher.Invoke(() =>
            {
                RefreshDataGridDisplay();
                UpdateStatusBar("列表已更新");
            });
        }

        private void MainWindow_SourceInitialized(object? sender, EventArgs e)
        {
            // The HWND exists at this point, so the hotkeys can register here. The tray icon is
            // deferred to background priority so it does not compete with the first render.
            RegisterGlobalHotkeys();
            // 窗口初始化完成后再创建托盘图标（延迟加载，优化启动速度）
            Dispatcher.BeginInvoke(new Action(() => InitializeTrayIconAsync()), DispatcherPriority.Background);
        }

        private async void InitializeTrayIconAsync()
        {
            // Loading the icon runs on a pool thread. The lock and the flag turn repeated calls
            // into no-ops once the icon exists, and the Dispatcher.Invoke inside the lock keeps
            // the lock held until the UI thread has finished creating the icon.
            await Task.Run(() =>
            {
                lock (_trayIconLock)
                {
                    if (_trayIconInitialized)
                        return;

                    try
                    {
                        // When the location is empty or the file is absent, File.Exists is false
                        // and the code falls through to app.ico in the base directory.
                        string exePath = Assembly.GetExecutingAssembly().Location;

                        System.Drawing.Icon? appIcon = null;

                        try
                        {
                            if (File.Exists(exePath))
                            {
                                appIcon = System.Drawing.Icon.ExtractAssociatedIcon(exePath);
                            }
                        }
                        catch (Exception ex)
                        {
                            Debug.WriteLine($"从 exe 提取图标失败: {ex.Message}");
                        }

                        // 如果 exe 没有内嵌图标，尝试从 app.ico 加载
                        if (appIcon == null)
                        {
                            try
                            {
                                string icoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.ico");
                                if (File.Exists(icoPath))
                                {
                                    appIcon = new System.Drawing.Icon(icoPath);
                                }
                            }
                            catch (Exception ex)
                            {
                                Debug.WriteLine($"从 app.ico 加载图标失败: {ex.Message}");
                            }
                        }

                        // 在 UI 线程中创建托盘图标
                        Dispatcher.Invoke(() =>
                        {
                            try
                            {
                                if (appIcon != null)
                                {
                                    _notifyIcon = new NotifyIcon()
                                    {
                                        Text = "图灵点击器 - 图像识别与点击",
                                        Icon = appIcon,
                                        Visible = true
                                    };
                                }
                                else
                                {
                                    _notifyIcon = new NotifyIcon()
                                    {
                                        Text = "图灵点击器 - 图像识别与点击",
                                        Visible = true
                                    };
                                }

                                // Double-clicking the icon and the first menu entry both restore
                                // the window. The exit entry and the exit button are the two paths
                                // into ExitApplication.
                                _notifyIcon.MouseDoubleClick += (s, ev) => RestoreFromTray();

                                var contextMenu = new System.Windows.Forms.ContextMenuStrip();
                                contextMenu.Items.Add("显示主窗口", null, (s, ev) => RestoreFromTray());
                                contextMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
                                contextMenu.Items.Add("退出软件", null, (s, ev) => ExitApplication());
                                _notifyIcon.ContextMenuStrip = contextMenu;

                                // Set on the UI thread while the pool thread still holds the lock
                                // and waits in Invoke, so any caller that takes the lock later
                                // sees the flag.
                                _trayIconInitialized = true;
                                Debug.WriteLine("托盘图标初始化成功");
                            }
                            catch (Exception ex)
                            {
                                Debug.WriteLine($"Dispatcher 中创建托盘图标失败: {ex.Message}");
                            }
                        }, DispatcherPriority.Background);
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"初始化托盘图标失败: {ex.Message}");
                    }
                }
            });
        }

        /// <summary>
        /// Order matters here. Settings load first so that a list file's own threshold and hotkeys,
        /// applied by LoadImageList, override them. The schedule timer starts only once the list
        /// exists, and auto-run comes last.
        /// </summary>
        private async void MainWindow_Loaded(object? sender, RoutedEventArgs e)
        {
            // 优先完成：加载设置和脚本文件
            await Task.Run(() => LoadSettings()); // 放到后台线程加载设置
            // Loaded on the UI thread because it fills the bound collection and TryLoadDefaultList
            // may show a MessageBox.
            await Dispatcher.InvokeAsync(() => AutoLoadLastList()); // 加载脚本文件

            // 立即启动定时调度计时器（不依赖热键，最核心的调度功能）
            StartScheduleTimer();

            // 检查是否最小化启动
            bool startMinimized = Environment.GetCommandLineArgs().Contains("-minimized");
            // The same switch the constructor read. Hide keeps the collapsed window out of sight
            // until RestoreFromTray shows it.
            if (startMinimized)
            {
                // 最小化启动，不显示窗口
                Hide();
                UpdateStatusBar("软件已在后台启动，双击托盘图标可打开窗口");
            }
            else
            {
                UpdateStatusBar("程序已就绪");
            }

            // 自动运行脚本（需要延迟以确保所有资源就绪）
            if (_autoRunEnabled && _imageList.Count > 0)
            {
                // 脚本已加载，直接启动（_scriptEngine 会在 StartScript 内部创建）
                await Task.Delay(startMinimized ? 2000 : 500);
                // Reached only when auto-run is on and the list is non-empty, after a 2000 ms
                // delay for a tray start or 500 ms otherwise. StartScript creates or refreshes the
                // engine before starting it.
                StartScript();
            }
        }

        // === 设置管理 ===
        
        /// <summary>
        /// 加载应用程序设置
        /// </summary>
        private void LoadSettings()
        {
            // Runs on a pool thread from MainWindow_Loaded. It writes the fields directly but
            // marshals hotkey registration to the UI thread, because that registration needs the
            // window handle.
            try
            {
                // 从配置文件加载
                if (File.Exists(_settingsFilePath))
                {
                    string json = File.ReadAllText(_settingsFilePath);
                    // A read or parse failure jumps to the catch, leaving the current field values
                    // in place.
                    var settings = System.Text.Json.JsonSerializer.Deserialize<AppSettings>(json);

                    if (settings != null)
                    {
                        // 加载阈值
                        _threshold = settings.Threshold;

                        // 加载快捷键设置
                        if (!string.IsNullOrEmpty(settings.Hotkey))
                        {
                            // Empty hotkey strings keep the current values. The threshold and the
                            // two flags, by contrast, are always taken from the file.
                            _customHotkey = settings.Hotkey;
                        }
                        if (!string.IsNullOrEmpty(settings.ScreenshotHotkey))
                        {
                            _screenshotHotkey = settings.ScreenshotHotkey;
                        }

                        // 加载自动运行设置
                        _autoRunEnabled = settings.AutoRunEnabled;

                        // 加载开机自动启动设置
                        _startupWithWindows = settings.StartupWithWindows;

                        // 在UI线程重新注册热键
                        Dispatcher.Invoke(() =>
                        {
                            // Invoke waits for the registration, so it finishes before
                            // LoadSettings returns and before a list file can re-register its own
                            // hotkeys.
                            RegisterGlobalHotkeys();
                        });

                        // 如果脚本引擎已存在，同步更新阈值
                        if (_scriptEngine != null)
                        {
                            _scriptEngine.UpdateThreshold(_threshold);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // 加载失败时使用默认值
                System.Diagnostics.Debug.WriteLine($"加载设置失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 保存应用程序设置
        /// </summary>
        private void SaveSettings()
        {
            // Rebuilds the whole settings object from the current fields and overwrites the file.
            // Failures go only to debug output, so a failed write goes unnoticed by the user.
            try
            {
                // The same relative path is stored as both the last and the default list, and
                // AutoLoadDefaultList is always written as true. A null current path is passed on
                // as an empty string.
                var settings = new AppSettings
                {
                    Threshold = _threshold,
                    Hotkey = _customHotkey,
                    ScreenshotHotkey = _screenshotHotkey,
                    AutoRunEnabled = _autoRunEnabled,
                    LastListFilePath = PathHelper.ToRelativePath(_currentListFilePath ?? string.Empty),
                    AutoLoadDefaultList = true,
                    DefaultListFilePath = PathHelper.ToRelativePath(_currentListFilePath ?? string.Empty), // 记住上次加载的列表为默认列表
                    LastSaveTime = DateTime.Now,
                    StartupWithWindows = _startupWithWindows
                };

                string json = System.Text.Json.JsonSerializer.Serialize(settings, _jsonOptions);
                File.WriteAllText(_settingsFilePath, json);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"保存设置失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 自动加载上次的列表文件（必须加载，即使是空的或默认的）
        /// </summary>
        private void AutoLoadLastList()
        {
            // Reads AppSettings.json a second time, independently of LoadSettings. It tries the
            // last list, then the default list, then TryLoadDefaultList, and each earlier choice
            // counts only when its file exists.
            try
            {
                // 读取设置
                if (File.Exists(_settingsFilePath))
                {
                    string json = File.ReadAllText(_settingsFilePath);
                    var settings = System.Text.Json.JsonSerializer.Deserialize<AppSettings>(json);
                    
                    if (settings != null)
                    {
                        // 设置中保存的是相对程序目录的路径，先转换为绝对路径（不存在则为空）
                        settings.LastListFilePath = PathHelper.ToAbsolutePath(settings.LastListFilePath);
                        // Both stored paths are relative to the program directory and are resolved
                        // before the File.Exists checks below.
                        settings.DefaultListFilePath = PathHelper.ToAbsolutePath(settings.DefaultListFilePath);
                        // 优先加载上次保存的列表文件
                        if (!string.IsNullOrEmpty(settings.LastListFilePath) && File.Exists(settings.LastListFilePath))
                        {
                            // isAutoLoad true keeps failures out of MessageBoxes and avoids
                            // rewriting the settings file during startup.
                            LoadImageList(settings.LastListFilePath, true);
                            _currentScriptName = Path.GetFileNameWithoutExtension(settings.LastListFilePath);
                            UpdateWindowTitle();
                        }
                        // 如果没有上次保存的列表，尝试加载默认列表
                        else if (settings.AutoLoadDefaultList && !string.IsNullOrEmpty(settings.DefaultListFilePath) && File.Exists(settings.DefaultListFilePath))
                        {
                            // Tried only when the last list is empty or missing and
                            // AutoLoadDefaultList is set in the file.
                            LoadImageList(settings.DefaultListFilePath, true);
                            _currentScriptName = Path.GetFileNameWithoutExtension(settings.DefaultListFilePath);
                            UpdateWindowTitle();
                        }
                    }
                }
                
                // 如果还没有加载任何列表，尝试加载默认列表（Lists文件夹下的DefaultList.imglist）
                if (_imageList.Count == 0)
                {
                    // An empty collection also results when a list loaded but all its entries were
                    // skipped, so such a list is followed by the fallback search as well.
                    TryLoadDefaultList();
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"自动加载列表失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 尝试加载默认列表，或Lists文件夹下最近修改的列表文件
        /// </summary>
        private void TryLoadDefaultList()
        {
            try
            {
                // Looks for DefaultList.imglist in the lists directory first. Only when that file
                // is absent does the method scan the directory and ask before loading the newest
                // candidate.
                string defaultListPath = Path.Combine(PathHelper.GetListsDirectory(), "DefaultList.imglist");
                
                if (File.Exists(defaultListPath))
                {
                    LoadImageList(defaultListPath, true);
                    _currentScriptName = Path.GetFileNameWithoutExtension(defaultListPath);
                    UpdateWindowTitle();
                    UpdateStatusBar("已自动加载默认列表");
                }
                else
                {
                    // 尝试查找Lists文件夹下的其他.imglist或.json文件
                    var listFiles = Directory.GetFiles(PathHelper.GetListsDirectory(), "*.imglist")
                        .Concat(Directory.GetFiles(PathHelper.GetListsDirectory(), "*.json"))
                        .Where(f => !f.EndsWith("AppSettings.json") &&
                                   !f.EndsWith("runtimeconfig.json") &&
                                   !f.EndsWith("deps.json") &&
                                   !f.EndsWith("project.json") &&
                                   !Path.GetFileName(f).StartsWith("appsettings", StringComparison.OrdinalIgnoreCase))
                        .OrderByDescending(f => File.GetLastWriteTime(f))
                        .ToList();
                    
                    // Candidates are .imglist and .json files minus configuration-like names,
                    // sorted newest write time first. The suffix checks are case-sensitive, while
                    // the appsettings prefix check ignores case. A missing lists directory makes
                    // GetFiles throw, which ends in the catch.
                    if (listFiles.Count > 0)
                    {
                        var latestList = listFiles.First();
                        string fileName = Path.GetFileName(latestList);
                        
                        // 询问用户是否加载这个列表
                        MessageBoxResult result = System.Windows.MessageBox.Show(
                            $"发现最近的列表文件:\n{fileName}\n\n是否自动加载？",
                            "自动加载列表",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Question);
                        
                        // Only a Yes answer loads the file. No leaves the list empty and nothing
                        // is written.
                        if (result == MessageBoxResult.Yes)
                        {
                            LoadImageList(listFiles.First(), true);
                            _currentScriptName = Path.GetFileNameWithoutExtension(listFiles.First());
                            UpdateWindowTitle();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"尝试加载默认列表失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 启动定时调度计时器
        /// </summary>
        private void StartScheduleTimer()
        {
            // Stopping first means that calling this twice never leaves two timers raising ticks.
            StopScheduleTimer();

            _scheduleTimer = new System.Windows.Threading.DispatcherTimer();
            // A 30-second interval gives two ticks in each minute. The per-minute key in
            // CheckScheduleConditions keeps the second tick from starting another run.
            _scheduleTimer.Interval = TimeSpan.FromSeconds(30);
            // DispatcherTimer raises Tick on the UI thread, so the schedule check can read the
            // bound collection without marshaling.
            _scheduleTimer.Tick += ScheduleTimer_Tick;
            _scheduleTimer.Start();
        }

        /// <summary>
        /// 停止定时调度计时器
        /// </summary>
        private void StopScheduleTimer()
        {
            if (_scheduleTimer != null)
            {
                _scheduleTimer.Stop();
                _scheduleTimer.Tick -= ScheduleTimer_Tick;
                _scheduleTimer = null;
            }
        }

        /// <summary>
        /// 定时调度计时器触发回调
        /// </summary>
        private void ScheduleTimer_Tick(object? sender, EventArgs e)
        {
            // Each tick starts an async void check. Ticks that arrive while a check is still
            // pending return at once through its Interlocked guard.
            CheckScheduleConditions();
        }

        /// <summary>
        /// 检查调度条件并触发脚本执行
        /// </summary>
        private async void CheckScheduleConditions()
        {
            // 防重入：如果上一次检查还没完成，直接跳过
            if (Interlocked.Exchange(ref _scheduleCheckRunning, 1) == 1)
                return;

            // Skips while a run is active and skips a minute that has already triggered. It then
            // collects IfImage and TimeCondition items with time-based condition types, picks the
            // first whose execute mode allows it and whose condition holds, records the minute,
            // marks that item and starts the script. The guard above stays set until the finally,
            // so a tick arriving during the await below is dropped.
            try
            {
                // 已在运行中则跳过
                if (_isRunning)
                    return;

                // 检查当前分钟是否已经触发过（防止同一分钟多次触发）
                string currentMinuteKey = DateTime.Now.ToString("yyyyMMddHHmm");
                // Only the presence of the minute key matters here; the stored time is used solely
                // for pruning.
                lock (_scheduleLock)
                {
                    if (_lastScheduleExecution.TryGetValue(currentMinuteKey, out var lastExec))
                    {
                        // 同一分钟已经触发过，跳过
                        return;
                    }
                }

                // 找出所有时间调度条件
                var schedulableItems = new List<ImageItem>();
                foreach (var item in _imageList)
                {
                    // Only items with a time-based ConditionType count. Image conditions such as
                    // ImageExists never start a scheduled run, because IsTimeBasedCondition
                    // rejects them.
                    if ((item.ItemType == ItemType.IfImage || item.ItemType == ItemType.TimeCondition) &&
                        IsTimeBasedCondition(item.ConditionType))
                    {
                        schedulableItems.Add(item);
                    }
                }

                if (schedulableItems.Count == 0)
                    return;

                // 找第一个满足条件且符合执行模式的项目
                bool shouldStart = false;
                string reason = "";
                List<ImageItem> triggeredItems = new List<ImageItem>();

                foreach (var item in schedulableItems)
                {
                    // 检查执行模式
                    bool canExecute = true;
                    // OncePerDay allows one trigger per calendar day through LastExecuteDate,
                    // OnceOnly allows one trigger ever through HasExecutedOnce, and every other
                    // mode passes on each check. SaveImageList writes neither mark, so both live
                    // only on the in-memory items.
                    switch (item.ExecuteMode)
                    {
                        case ConditionExecuteMode.OncePerDay:
                            // Comparing .Date on both sides compares calendar days and ignores the
                            // time.
                            canExecute = item.LastExecuteDate.Date != DateTime.Today.Date;
                            break;
                        case ConditionExecuteMode.OnceOnly:
                            canExecute = !item.HasExecutedOnce;
                            break;
                        default:
                            // Always: 每次检查都满足
                            canExecute = true;
                            break;
                    }

                    if (!canExecute)
                        continue;

                    // 评估时间条件
                    bool conditionMet = EvaluateTimeConditionForSchedule(item);

                    // The loop stops at the first item that passes, so triggeredItems never holds
                    // more than one item, and only that item's mark is updated.
                    if (conditionMet)
                    {
                        shouldStart = true;
                        reason = $"条件满足: {item.DisplayName}";
                        triggeredItems.Add(item);
                        break; // 找到第一个满足条件的就执行
                    }
                }

                if (shouldStart)
                {
                    // 记录这一分钟已执行（防同一分钟多次触发）
                    lock (_scheduleLock)
                    {
                        // A minute is recorded only when a run is about to start. A tick in which
                        // nothing matched leaves that minute open for the next tick.
                        _lastScheduleExecution[currentMinuteKey] = DateTime.Now;
                        // 清理超过1小时的旧记录
                        var cutoff = DateTime.Now.AddHours(-1);
                        // Pruning keeps only entries recorded within the last hour, so the
                        // dictionary holds at most one key for each minute of that hour.
                        var oldKeys = _lastScheduleExecution
                            .Where(kv => kv.Value < cutoff)
                            .Select(kv => kv.Key)
                            .ToList();
                        foreach (var key in oldKeys)
                        {
                            _lastScheduleExecution.Remove(key);
                        }
                    }

                    // 更新执行标记
                    foreach (var item in triggeredItems)
                    {
                        if (item.ExecuteMode == ConditionExecuteMode.OncePerDay)
                        {
                            // A OncePerDay item triggered at 09:00 gets today's date here. Later
                            // ticks today fail the mode check, and the first tick of the next day
                            // passes it again.
                            item.LastExecuteDate = DateTime.Today;
                        }
                        else if (item.ExecuteMode == ConditionExecuteMode.OnceOnly)
                        {
                            item.HasExecutedOnce = true;
                        }
                    }

                    // 触发脚本执行
                    await Dispatcher.InvokeAsync(() =>
                    {
                        UpdateStatusBar($"定时调度触发: {reason}");
                    });
                    
                    // StartScript is async void and not awaited, so the check returns and the
                    // finally releases the guard while the run starts. _isRunning becomes true
                    // only when the engine raises ExecutionStarted.
                    StartScript();
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"调度检查异常: {ex.Message}");
            }
            finally
            {
                // 释放防重入标记
                Interlocked.Exchange(ref _scheduleCheckRunning, 0);
            }
        }

        /// <summary>
        /// 评估时间调度条件（简化版，仅用于调度检查）
        /// </summary>
        internal static bool EvaluateTimeConditionForSchedule(ImageItem item)
        {
            // Evaluates only the five time-based types; anything else returns false. A condition
            // with a time of day stays true from that minute until midnight, so an Always item can
            // fire on every later minute of the day, while a OncePerDay item fires once.
            if (item == null) return false;

            switch (item.ConditionType)
            {
                case ConditionType.DateEquals:
                    // 检查日期是否为今天
                    if (DateTime.Today.Date != item.TargetDate.Date)
                        return false;
                    // 如果指定了时分，还要检查是否到达该时分
                    if (item.UseTimeOfDay)
                    {
                        var dtNow = DateTime.Now;
                        // With TargetHour 9 and TargetMinute 30, the result is false at 9:29 and
                        // true at 9:30 and at 14:05. Seconds are ignored.
                        return (dtNow.Hour > item.TargetHour) ||
                               (dtNow.Hour == item.TargetHour && dtNow.Minute >= item.TargetMinute);
                    }
                    return true;

                case ConditionType.TimeRange:
                    TimeSpan now = DateTime.Now.TimeOfDay;
                    // A start after the end means the range wraps past midnight: 22:00 to 06:00
                    // matches 23:15 and 05:00 but not 12:00. Both bounds are inclusive in either
                    // form.
                    if (item.TimeRangeStart <= item.TimeRangeEnd)
                        return now >= item.TimeRangeStart && now <= item.TimeRangeEnd;
                    else
                        return now >= item.TimeRangeStart || now <= item.TimeRangeEnd;

                case ConditionType.DayOfWeek:
                    // SelectedDays must contain today's DayOfWeek. The same time-of-day rule as
                    // DateEquals then applies.
                    if (!item.SelectedDays.Contains(DateTime.Today.DayOfWeek))
                        return false;
                    // 如果指定了时分，还要检查是否到达
                    if (item.UseTimeOfDay)
                    {
                        var dtNow = DateTime.Now;
                        return (dtNow.Hour > item.TargetHour) ||
                               (dtNow.Hour == item.TargetHour && dtNow.Minute >= item.TargetMinute);
                    }
                    return true;

                case ConditionType.DayOfMonth:
                    int today = DateTime.Today.Day;
                    int daysInMonth = DateTime.DaysInMonth(DateTime.Today.Year, DateTime.Today.Month);
                    // A day number beyond the current month's length never matches. Day 31 is
                    // skipped entirely in a 30-day month rather than moved to the last day.
                    if (item.DayOfMonth > daysInMonth || today != item.DayOfMonth)
                        return false;
                    // 如果指定了时分，还要检查是否到达
                    if (item.UseTimeOfDay)
                    {
                        var dtNow = DateTime.Now;
                        return (dtNow.Hour > item.TargetHour) ||
                               (dtNow.Hour == item.TargetHour && dtNow.Minute >= item.TargetMinute);
                    }
                    return true;

                case ConditionType.DateTimeRange:
                    DateTime nowDt = DateTime.Now;
                    // Inclusive on both ends, comparing the local time against the full date and
                    // time of each bound.
                    return nowDt >= item.DateTimeRangeStart && nowDt <= item.DateTimeRangeEnd;

                default:
                    return false;
            }
        }

        /// <summary>
        /// 判断条件类型是否为时间调度条件
        /// </summary>
        internal static bool IsTimeBasedCondition(ConditionType conditionType)
        {
            // The same five types EvaluateTimeConditionForSchedule handles. Both methods are
            // internal static, so other classes in the assembly can apply this rule without a
            // window instance.
            return conditionType == ConditionType.DateEquals ||
                   conditionType == ConditionType.TimeRange ||
                   conditionType == ConditionType.DayOfWeek ||
                   conditionType == ConditionType.DayOfMonth ||
                   conditionType == ConditionType.DateTimeRange;
        }

        // === 全局快捷键 ===
        
        /// <summary>
        /// 注册全局快捷键
        /// </summary>
        private void RegisterGlobalHotkeys()
        {
            // Can run repeatedly: each call first unregisters both hotkeys and removes the message
            // hook, then adds the hook once and registers the current combinations. Before
            // SourceInitialized the handle is zero, and the call returns without changing
            // anything.
            try
            {
                var windowHandle = new WindowInteropHelper(this);
                var handle = windowHandle.Handle;

                if (handle == IntPtr.Zero)
                {
                    System.Diagnostics.Debug.WriteLine("窗口句柄无效");
                    return;
                }

                // 先注销旧热键
                UnregisterGlobalHotkeys();

                // 获取或创建 HwndSource
                _hwndSource = HwndSource.FromHwnd(handle);
                // FromHwnd returns the HwndSource that already wraps this WPF window. Adding the
                // hook right after the removal in UnregisterGlobalHotkeys keeps a single HwndHook
                // attached across repeated calls.
                _hwndSource?.AddHook(HwndHook);

                // 解析并注册自定义快捷键
                ParseHotkey(_customHotkey, out uint stopModifiers, out uint stopKey);
                // Both parts must be non-zero. A combination without a modifier, such as F5 alone,
                // or one with an unrecognized key is parsed but never registered.
                if (stopModifiers != 0 && stopKey != 0)
                {
                    NativeMethods.RegisterHotKey(handle, _stopHotKeyId, stopModifiers, stopKey);
                }

                // 解析并注册截图快捷键
                ParseHotkey(_screenshotHotkey, out uint ssModifiers, out uint ssKey);
                if (ssModifiers != 0 && ssKey != 0)
                {
                    // Registered under its own identifier, so HwndHook can tell this key apart
                    // from the stop key.
                    NativeMethods.RegisterHotKey(handle, _screenshotHotKeyId, ssModifiers, ssKey);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"注册热键失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 注销全局快捷键
        /// </summary>
        private void UnregisterGlobalHotkeys()
        {
            // Releases both identifiers whether or not they were registered, then detaches the
            // hook. ExitApplication calls this directly, and RegisterGlobalHotkeys calls it before
            // every registration.
            try
            {
                // 获取窗口句柄
                var windowHandle = new WindowInteropHelper(this);
                var handle = windowHandle.Handle;

                if (handle != IntPtr.Zero)
                {
                    NativeMethods.UnregisterHotKey(handle, _stopHotKeyId);
                    NativeMethods.UnregisterHotKey(handle, _screenshotHotKeyId);
                }

                if (_hwndSource != null)
                {
                    _hwndSource.RemoveHook(HwndHook);
                    _hwndSource = null;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"注销热键失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 全局快捷键处理
        /// </summary>
        private IntPtr HwndHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // WM_HOTKEY = 0x0312
            const int WM_HOTKEY = 0x0312;

            if (msg == WM_HOTKEY)
            {
                // For WM_HOTKEY, the wParam carries the identifier given to RegisterHotKey, which
                // selects the action below.
                int hotkeyId = wParam.ToInt32();

                if (hotkeyId == _stopHotKeyId)
                {
                    // 停止脚本
                    StopScriptByShortcut();
                    // The hook runs on the window's thread, so the stop path reaches the engine
                    // directly. Setting handled keeps other hooks from processing the message.
                    handled = true;
                }
                else if (hotkeyId == _screenshotHotKeyId)
                {
                    // 开始截图
                    Dispatcher.BeginInvoke(new Action(() => StartScreenCapture()));
                    // The capture is queued rather than run inline, so the hook returns before the
                    // overlay's modal ShowDialog loop begins.
                    handled = true;
                }
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// 解析快捷键字符串
        /// </summary>
        private static void ParseHotkey(string hotkey, out uint modifiers, out uint key)
        {
            // Turns text such as Ctrl+Q into Win32 modifier flags and a virtual-key code: Ctrl
            // gives 0x0002 and Q gives 81, its uppercase character code. Ctrl+Shift+F5 gives
            // 0x0006 and the Keys value of F5. Modifier names ignore case and surrounding spaces,
            // and when several non-modifier parts appear, the last one that parses wins.
            modifiers = 0;
            key = 0;

            var parts = hotkey.Split('+');
            foreach (var part in parts)
            {
                var trimmed = part.Trim().ToLower();
                switch (trimmed)
                {
                    case "ctrl":
                        modifiers |= 0x0002; // MOD_CONTROL
                        break;
                    case "alt":
                        modifiers |= 0x0001; // MOD_ALT
                        break;
                    case "shift":
                        modifiers |= 0x0004; // MOD_SHIFT
                        break;
                    default:
                        // 查找虚拟键码
                        string keyStr = part.Trim();
                        // Single letters and digits map directly, because the Win32 virtual-key
                        // codes for A to Z and 0 to 9 equal their uppercase ASCII codes.
                        if (keyStr.Length == 1 && char.IsLetterOrDigit(keyStr[0]))
                        {
                            key = char.ToUpper(keyStr[0]);
                        }
                        else
                        {
                            // 功能键和特殊键
                            try
                            {
                                // Longer names go through the Windows Forms Keys enumeration,
                                // ignoring case, so names such as F5, Space or Escape resolve. A
                                // name that fails to parse throws, the exception is swallowed, and
                                // key keeps its previous value, which is 0 when no earlier part
                                // set it.
                                key = (uint)(System.Windows.Forms.Keys)Enum.Parse(typeof(System.Windows.Forms.Keys), keyStr, true);
                            }
                            catch { }
                        }
                        break;
                }
            }
        }

        // === 脚本执行 ===
        
        /// <summary>
        /// 启动脚本
        /// </summary>
        private async void StartScript()
        {
            // Shared entry point for the toggle button, auto-run at startup and the scheduler. It
            // refuses an empty list with a warning, creates the engine once with all its handlers,
            // and otherwise pushes the current threshold and list before starting. Being async
            // void, it lets callers continue before the run ends, and the button changes only when
            // ExecutionStarted arrives.
            if (_imageList.Count == 0)
            {
                System.Windows.MessageBox.Show("请先添加至少一个项目", "警告", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            
            // 创建脚本引擎（如果不存在）
            if (_scriptEngine == null)
            {
                _scriptEngine = new ScriptEngine(this, _imageList, _threshold);
                _scriptEngine.StatusUpdated += OnScriptStatusUpdated;
                _scriptEngine.ExecutionStarted += OnScriptExecutionStarted;
                _scriptEngine.ExecutionStopped += OnScriptExecutionStopped;
                _scriptEngine.RuntimeInfoUpdated += OnRuntimeInfoUpdated;
                _scriptEngine.ListChanged += OnScriptEngineListChanged;
            }
            else
            {
                // Refreshing here picks up threshold changes, edits and list swaps made since the
                // engine last ran.
                _scriptEngine.UpdateThreshold(_threshold);
                _scriptEngine.RefreshImageList(_imageList);
            }
            
            await _scriptEngine.StartAsync();
        }
        
        /// <summary>
        /// 停止脚本
        /// </summary>
        private void StopScript()
        {
            // The engine's own Stop is used whenever the engine reports a run, and the button then
            // resets through ExecutionStopped. The second branch covers _isRunning being set
            // without an engine run, and resets the flag, button and status itself.
            if (_scriptEngine != null && _scriptEngine.IsRunning)
            {
                _scriptEngine.Stop();
            }
            else if (_isRunning)
            {
                _cancellationTokenSource?.Cancel();
                _isRunning = false;
                ToggleRunButton.Content = "开始运行";
                ToggleRunButton.Background = new SolidColorBrush(System.Windows.Media.Colors.Green);
                UpdateStatusBar("脚本已停止");
            }
        }

        /// <summary>
        /// 通过快捷键停止脚本
        /// </summary>
        private void StopScriptByShortcut()
        {
            // Same two branches as StopScript, but reached from the hotkey through HwndHook, with
            // the hotkey text added to the status line.
            if (_scriptEngine != null && _scriptEngine.IsRunning)
            {
                _scriptEngine.Stop();
                UpdateStatusBar($"脚本已停止 ({_customHotkey})");
            }
            else if (_isRunning)
            {
                // 兼容旧版本
                _cancellationTokenSource?.Cancel();
                _isRunning = false;
                UpdateStatusBar($"脚本已停止 ({_customHotkey})");
                ToggleRunButton.Content = "开始运行";
                ToggleRunButton.Background = new SolidColorBrush(System.Windows.Media.Colors.Green);
            }
        }

        // === 截图功能 ===
        
        /// <summary>
        /// 启动屏幕截图
        /// </summary>
        private void StartScreenCapture()
        {
            // HwndHook already queues this call. The check also lets direct calls from other
            // threads work, by queueing them to the UI thread.
            if (this.Dispatcher.CheckAccess())
            {
                DoStartScreenCapture();
            }
            else
            {
                this.Dispatcher.BeginInvoke(new Action(DoStartScreenCapture));
            }
        }

        private void DoStartScreenCapture()
        {
            // 先尝试关闭已存在的 OverlayWindow（防止内存泄漏和干扰）
            if (_overlayWindow != null && _overlayWindow.IsVisible)
            {
                // Only a visible overlay is closed; one that is no longer visible is simply
                // replaced.
                _overlayWindow.Close();
                _overlayWindow = null;
            }

            // 每次截图时直接创建新的 OverlayWindow 实例（比重复使用同一个实例更可靠）
            _overlayWindow = new OverlayWindow
            {
                Owner = this
            };
            // Handlers are attached to each new instance, and ShowDialog below blocks this method
            // until the overlay closes.
            _overlayWindow.ScreenshotCaptured += OnScreenshotCaptured;
            _overlayWindow.ScreenshotCancelled += OnScreenshotCancelled;

            // 以模态方式显示截图覆盖窗口
            _overlayWindow.ShowDialog();
        }

        /// <summary>
        /// 处理截图捕获事件
        /// </summary>
        private void OnScreenshotCaptured(System.Drawing.Bitmap screenshot, System.Drawing.Rectangle bounds)
        {
            // 保存截图到截图目录
            string fileName = $"{DateTime.Now:yyyyMMdd_HHmmss}.png";
            // File names have one-second resolution, so two captures within the same second get
            // the same name and target the same file.
            string screenshotsDir = PathHelper.GetScreenshotsDirectory();
            string filePath = Path.Combine(screenshotsDir, fileName);
            screenshot.Save(filePath, ImageFormat.Png);

            // 添加到列表
            var newItem = new ImageItem(filePath, _defaultWaitTime, ClickType.SingleClick);
            // Captured items always go to the end of the list, not above the selection, with the
            // default wait and a single click.
            _imageList.Add(newItem);
            
            UpdateStatusBar($"已保存截图: {fileName}");
            
            // 滚动到最新项目
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Scrolling is queued so the grid has created the new row before ScrollIntoView
                // looks for it.
                if (_imageList.Count > 0 && ImageDataGrid != null)
                {
                    ImageDataGrid.ScrollIntoView(_imageList[_imageList.Count - 1]);
                }
            }));
        }

        /// <summary>
        /// 处理截图取消事件
        /// </summary>
        private void OnScreenshotCancelled()
        {
            UpdateStatusBar("截图已取消");
        }

        // === 文件操作 ===
        
        /// <summary>
        /// 保存图像列表
        /// </summary>
        private void SaveImageList(string filePath)
        {
            // Flattens every item into ImageItemData, writes indented JSON, then records the file
            // as current and saves the settings so the next start reloads it. A write failure
            // shows a MessageBox and leaves the current path and title unchanged, because those
            // assignments come after WriteAllText.
            try
            {
                var listData = new ImageListData
                {
                    Items = new List<ImageItemData>(),
                    Threshold = _threshold,
                    Hotkey = _customHotkey,
                    ScreenshotHotkey = _screenshotHotkey,
                    SaveTime = DateTime.Now
                };

                foreach (var item in _imageList)
                {
                    // TimeSpans are stored as tick counts and rebuilt with new TimeSpan(ticks) on
                    // load. Run-time marks such as LastExecuteDate and HasExecutedOnce are not
                    // part of the saved data.
                    var itemData = new ImageItemData
                    {
                        WaitTime = item.WaitTime,
                        ClickType = item.ClickType,
                        ItemType = item.ItemType,
                        LoopType = item.LoopType,
                        LoopCount = item.LoopCount,
                        JumpTarget = item.JumpTarget,
                        LabelName = item.LabelName,
                        JumpCount = item.JumpCount,
                        ConditionType = item.ConditionType,
                        CompareValue = item.CompareValue,
                        TimeoutMs = item.TimeoutMs,
                        TimeoutJumpTarget = item.TimeoutJumpTarget,
                        TargetDate = item.TargetDate,
                        TimeRangeStartTicks = item.TimeRangeStart.Ticks,
                        TimeRangeEndTicks = item.TimeRangeEnd.Ticks,
                        SelectedDays = item.SelectedDays,
                        DayOfMonth = item.DayOfMonth,
                        DateTimeRangeStart = item.DateTimeRangeStart,
                        DateTimeRangeEnd = item.DateTimeRangeEnd,
                        ExecuteMode = item.ExecuteMode,
                        TargetHour = item.TargetHour,
                        TargetMinute = item.TargetMinute,
                        UseTimeOfDay = item.UseTimeOfDay,
                        ExecuteArguments = item.ExecuteArguments,
                        ExecuteWorkingDir = item.ExecuteWorkingDir,
                        WindowStyle = item.WindowStyle,
                        WaitForExit = item.WaitForExit,
                        ExecuteTimeout = item.ExecuteTimeout,
                        UrlWaitForClose = item.UrlWaitForClose,
                        UrlWindowStyle = item.UrlWindowStyle,
                        KeyDelay = item.KeyDelay,
                        KeysFocusMode = item.KeysFocusMode,
                        KeysInputType =  item.KeysInputType,
                        KillAllInstances = item.KillAllInstances,
                        UseRepeatStartTime = item.UseRepeatStartTime,
                        UseRepeatEndTime = item.UseRepeatEndTime,
                        VariableName = item.VariableName,
                        VariableValue = item.VariableValue,
                        Url = item.Url,
                        KeysToSend = item.KeysToSend,
                        ProcessName = item.ProcessName,
                        CustomBrowserPath = PathHelper.ToRelativePath(item.CustomBrowserPath),
                        UseCustomBrowser = item.UseCustomBrowser,
                        IsRelativePath = true
                    };

                    // 转换路径为相对路径（便于移植）
                    if (item.ItemType == ItemType.Image)
                    {
                        // Path fields are written per type, and only for the types listed below.
                        // Every other item keeps the ImageItemData defaults in its path fields.
                        itemData.ImagePath = PathHelper.ToRelativePath(item.ImagePath);
                    }
                    else if (item.ItemType == ItemType.IfImage)
                    {
                        itemData.ConditionImagePath = PathHelper.ToRelativePath(item.ConditionImagePath);
                        itemData.ImagePath = itemData.ConditionImagePath; // 兼容旧版本
                    }
                    else if (item.ItemType == ItemType.LoopUntilFound || item.ItemType == ItemType.TimeoutJump)
                    {
                        itemData.ImagePath = PathHelper.ToRelativePath(item.ImagePath);
                    }
                    else if (item.ItemType == ItemType.ExecuteFile)
                    {
                        // Only the executable path is made relative here. The working directory is
                        // written in the form it has on the item.
                        itemData.ExecuteFilePath = PathHelper.ToRelativePath(item.ExecuteFilePath);
                    }

                    listData.Items.Add(itemData);
                }

                string json = System.Text.Json.JsonSerializer.Serialize(listData, _jsonOptions);
                File.WriteAllText(filePath, json);
                
                // Reached only after a successful write, so the title and the settings always name
                // a file that exists.
                _currentListFilePath = filePath;
                _currentScriptName = System.IO.Path.GetFileNameWithoutExtension(filePath);
                UpdateWindowTitle();
                // SaveSettings stores this file's relative path as both the last and the default
                // list for the next start.
                SaveSettings();
                
                UpdateStatusBar($"列表已保存到: {Path.GetFileName(filePath)}");
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"保存失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 加载图像列表
        /// </summary>
        private void LoadImageList(string filePath, bool isAutoLoad = false)
        {
            // Replaces the collection with items rebuilt from a list file and applies the file's
            // threshold and hotkeys. Nothing is cleared until the JSON has been read and parsed
            // with a non-null Items array, so an unreadable or malformed file leaves the current
            // list in place.
            try
            {
                string json = File.ReadAllText(filePath);
                var listData = System.Text.Json.JsonSerializer.Deserialize<ImageListData>(json);
                
                if (listData != null && listData.Items != null)
                {
                    // 清除现有项目
                    foreach (var item in _imageList)
                    {
                        // Existing items are disposed before Clear. RunScriptFromFile empties the
                        // collection beforehand, so its snapshot survives this loop.
                        item.Dispose();
                    }
                    _imageList.Clear();
                    
                    int skippedCount = 0; // 跳过的项目数（文件不存在）
                    int loadedCount = 0;  // 成功加载的项目数
                    
                    foreach (var itemData in listData.Items)
                    {
                        ImageItem? newItem = null;
                        
                        try
                        {
                            // Each entry is handled inside its own try, so a bad entry is counted
                            // as skipped and the rest still load.
                            switch (itemData.ItemType)
                            {
                                case ItemType.Image:
                                    // 清洗图像路径，转换为绝对路径
                                    string imagePath = itemData.ImagePath ?? string.Empty;
                                    // Plain image steps are dropped when their path is empty or
                                    // the resolved file is missing. The other image-bearing types
                                    // below are kept with their unresolved path instead.
                                    if (!string.IsNullOrEmpty(imagePath))
                                    {
                                        string absolutePath = PathHelper.ToAbsolutePath(imagePath);
                                        
                                        if (File.Exists(absolutePath))
                                        {
                                            newItem = new ImageItem(
                                                absolutePath,
                                                itemData.WaitTime,
                                                itemData.ClickType
                                            );
                                        }
                                        else
                                        {
                                            skippedCount++;
                                            // continue inside the switch moves to the next entry
                                            // of the outer foreach, skipping both the property
                                            // copy and the Add.
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        skippedCount++;
                                        continue;
                                    }
                                    break;

                                case ItemType.IfImage:
                                    newItem = new ImageItem(ItemType.IfImage);
                                    // 清洗条件图像路径
                                    string conditionPath = itemData.ConditionImagePath ?? string.Empty;
                                    string absoluteConditionPath = PathHelper.ToAbsolutePath(conditionPath);
                                    // When the resolved path does not exist, the stored text is
                                    // kept as is, so the item still loads and shows the stored
                                    // path.
                                    newItem.ConditionImagePath = File.Exists(absoluteConditionPath) ? absoluteConditionPath : conditionPath;
                                    newItem.ImagePath = newItem.ConditionImagePath; // 兼容
                                    break;

                                case ItemType.LoopUntilFound:
                                case ItemType.TimeoutJump:
                                    newItem = new ImageItem(itemData.ItemType);
                                    // 清洗图像路径
                                    string ltPath = itemData.ImagePath ?? string.Empty;
                                    string absoluteLtPath = PathHelper.ToAbsolutePath(ltPath);
                                    newItem.ImagePath = File.Exists(absoluteLtPath) ? absoluteLtPath : ltPath;
                                    break;

                                case ItemType.ExecuteFile:
                                    newItem = new ImageItem(ItemType.ExecuteFile);
                                    // 清洗执行文件路径
                                    string execPath = itemData.ExecuteFilePath ?? string.Empty;
                                    string absoluteExecPath = PathHelper.ToAbsolutePath(execPath);
                                    // The same keep-if-missing rule applies to the executable. The
                                    // working directory is replaced by its absolute form only when
                                    // that directory exists.
                                    newItem.ExecuteFilePath = File.Exists(absoluteExecPath) ? absoluteExecPath : execPath;
                                    // 清洗工作目录
                                    newItem.ExecuteWorkingDir = itemData.ExecuteWorkingDir ?? string.Empty;
                                    if (!string.IsNullOrEmpty(newItem.ExecuteWorkingDir))
                                    {
                                        string absoluteWorkDir = PathHelper.ToAbsolutePath(newItem.ExecuteWorkingDir);
                                        if (Directory.Exists(absoluteWorkDir))
                                        {
                                            newItem.ExecuteWorkingDir = absoluteWorkDir;
                                        }
                                    }
                                    break;

                                default:
                                    newItem = new ImageItem(itemData.ItemType);
                                    break;
                            }

                            // Every type receives the full field set below, including fields its
                            // own type does not use, so those values survive a save and reload.
                            // For image items, WaitTime and ClickType are copied again with the
                            // same values already passed to the constructor.
                            if (newItem != null)
                            {
                                // 恢复所有属性
                                newItem.LoopType = itemData.LoopType;
                                newItem.LoopCount = itemData.LoopCount;
                                newItem.JumpTarget = itemData.JumpTarget ?? string.Empty;
                                newItem.LabelName = itemData.LabelName ?? string.Empty;
                                newItem.WaitTime = itemData.WaitTime;
                                newItem.JumpCount = itemData.JumpCount;
                                newItem.ConditionType = itemData.ConditionType;
                                newItem.VariableName = itemData.VariableName ?? string.Empty;
                                newItem.VariableValue = itemData.VariableValue ?? string.Empty;
                                newItem.CompareValue = itemData.CompareValue;
                                newItem.TimeoutMs = itemData.TimeoutMs;
                                newItem.TimeoutJumpTarget = itemData.TimeoutJumpTarget ?? string.Empty;
                                newItem.TargetDate = itemData.TargetDate;
                                // Ticks written by SaveImageList become TimeSpans again.
                                newItem.TimeRangeStart = new TimeSpan(itemData.TimeRangeStartTicks);
                                newItem.TimeRangeEnd = new TimeSpan(itemData.TimeRangeEndTicks);
                                newItem.SelectedDays = itemData.SelectedDays;
                                newItem.DayOfMonth = itemData.DayOfMonth;
                                newItem.DateTimeRangeStart = itemData.DateTimeRangeStart;
                                newItem.DateTimeRangeEnd = itemData.DateTimeRangeEnd;
                                newItem.ExecuteMode = itemData.ExecuteMode;
                                newItem.TargetHour = itemData.TargetHour;
                                newItem.TargetMinute = itemData.TargetMinute;
                                newItem.UseTimeOfDay = itemData.UseTimeOfDay;
                                newItem.ExecuteArguments = itemData.ExecuteArguments ?? string.Empty;
                                // Skipped for ExecuteFile, so the directory resolved above is not
                                // overwritten with the raw stored text.
                                if (itemData.ItemType != ItemType.ExecuteFile) // 执行文件的工作目录已在上面清洗
                                    newItem.ExecuteWorkingDir = itemData.ExecuteWorkingDir ?? string.Empty;
                                newItem.WindowStyle = itemData.WindowStyle;
                                newItem.WaitForExit = itemData.WaitForExit;
                                newItem.ExecuteTimeout = itemData.ExecuteTimeout;
                                newItem.Url = itemData.Url ?? string.Empty;
                                newItem.UrlWaitForClose = itemData.UrlWaitForClose;
                                newItem.UrlWindowStyle = itemData.UrlWindowStyle;
                                newItem.KeysToSend = itemData.KeysToSend ?? string.Empty;
                                newItem.KeyDelay = itemData.KeyDelay;
                                newItem.KeysFocusMode = itemData.KeysFocusMode;
                                newItem.KeysInputType = itemData.KeysInputType;
                                newItem.ProcessName = itemData.ProcessName ?? string.Empty;
                                newItem.KillAllInstances = itemData.KillAllInstances;
                                newItem.UseRepeatStartTime = itemData.UseRepeatStartTime;
                                newItem.UseRepeatEndTime = itemData.UseRepeatEndTime;
                                newItem.ClickType = itemData.ClickType;
                                // 清洗自定义浏览器路径
                                if (!string.IsNullOrEmpty(itemData.CustomBrowserPath))
                                {
                                    string absoluteBrowserPath = PathHelper.ToAbsolutePath(itemData.CustomBrowserPath);
                                    // Assigned only when the stored browser path is non-empty, and
                                    // resolved to its absolute form only when that file exists.
                                    newItem.CustomBrowserPath = File.Exists(absoluteBrowserPath) ? absoluteBrowserPath : itemData.CustomBrowserPath;
                                }
                                newItem.UseCustomBrowser = itemData.UseCustomBrowser;
                                newItem.ResetConditionState();
                                // An item is added only after all its fields are set, so the
                                // CollectionChanged renumbering sees a complete item.
                                _imageList.Add(newItem);
                                loadedCount++;
                            }
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Debug.WriteLine($"加载项目失败: {ex.Message}");
                            // Counted together with missing files, so the skipped total in the
                            // status line includes entries that threw.
                            skippedCount++;
                        }
                    }
                    
                    // 应用加载的设置
                    if (listData.Threshold.HasValue)
                    {
                        // Threshold is nullable in the file: a file without it keeps the current
                        // threshold, for example 0.85 stays 0.85.
                        _threshold = listData.Threshold.Value;
                    }
                    if (!string.IsNullOrEmpty(listData.Hotkey))
                    {
                        // Hotkeys are replaced only by non-empty strings, matching the rule in
                        // LoadSettings.
                        _customHotkey = listData.Hotkey;
                    }
                    if (!string.IsNullOrEmpty(listData.ScreenshotHotkey))
                    {
                        _screenshotHotkey = listData.ScreenshotHotkey;
                    }
                    
                    // 重新注册快捷键
                    RegisterGlobalHotkeys();
                    
                    // 更新脚本引擎阈值
                    if (_scriptEngine != null)
                    {
                        _scriptEngine.UpdateThreshold(_threshold);
                    }
                    
                    // The path recorded is exactly the argument, which every caller here passes as
                    // an absolute path.
                    _currentListFilePath = filePath;
                    _currentScriptName = System.IO.Path.GetFileNameWithoutExtension(filePath);
                    UpdateWindowTitle();
                    UpdateIndexes();
                    // Only interactive loads save settings, so startup and scheduled runs do not
                    // rewrite the remembered list.
                    if (!isAutoLoad)
                    {
                        SaveSettings();
                    }
                    
                    // 显示加载结果
                    string statusMsg = skippedCount > 0 
                        ? $"已加载 {loadedCount} 个项目 (跳过 {skippedCount} 个不存在的文件)" 
                        : $"已加载 {loadedCount} 个项目";
                    // A file with 10 entries and two missing image files reports 已加载 8 个项目 (跳过 2
                    // 个不存在的文件).
                    UpdateStatusBar(statusMsg);
                }
            }
            catch (Exception ex)
            {
                // Manual loads show the error in a dialog, while automatic ones only log it.
                if (!isAutoLoad)
                {
                    System.Windows.MessageBox.Show($"加载失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine($"自动加载失败: {ex.Message}");
                }
            }
        }

        // === UI事件处理 ===

        private void UploadButton_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "图像文件|*.jpg;*.jpeg;*.png;*.bmp",
                Title = "选择图像文件",
                InitialDirectory = PathHelper.GetScreenshotsDirectory()
            };
            
            if (openFileDialog.ShowDialog() == true)
            {
                // Uploaded images are appended to the end with the default wait and a single
                // click, not inserted above the selection.
                _imageList.Add(new ImageItem(openFileDialog.FileName, _defaultWaitTime, ClickType.SingleClick));
                UpdateStatusBar($"已上传图像: {Path.GetFileName(openFileDialog.FileName)}");
            }
        }
        
        private void ScreenshotButton_Click(object sender, RoutedEventArgs e)
        {
            StartScreenCapture();
        }
        
        private void ToggleRunButton_Click(object sender, RoutedEventArgs e)
        {
            // The toggle decides purely on _isRunning, which changes only through the engine
            // callbacks or StopScript's fallback branch.
            if (!_isRunning)
            {
                StartScript();
            }
            else
            {
                StopScript();
            }
        }
        
        private void AddFlowControlButton_Click(object sender, RoutedEventArgs e)
        {
            // 收集当前所有标签
            var existingLabels = new List<string>();
            // Label names are gathered so the dialog can offer them as jump targets. Labels with
            // empty names are left out.
            foreach (var item in _imageList)
            {
                if (item.ItemType == ItemType.Label && !string.IsNullOrEmpty(item.LabelName))
                {
                    existingLabels.Add(item.LabelName);
                }
            }
            
            // 用户点击流程控制按钮时，总是添加到末尾
            
            FlowControlDialog dialog = new FlowControlDialog(existingLabels, null)
            {
                Owner = this
            };
            
            if (dialog.ShowDialog() == true)
            {
                // The dialog was given no insert index, and its InsertAtIndex is not read here, so
                // the item always goes to the end.
                ImageItem newItem = CreateImageItemFromDialog(dialog);

                // 直接添加到末尾
                _imageList.Add(newItem);
                // 如果脚本引擎已创建且正在运行，同步刷新引擎中的列表引用
                if (_scriptEngine != null && _scriptEngine.IsRunning)
                {
                    // The engine is given the list again only while it is running. Otherwise
                    // StartScript refreshes it on the next start.
                    _scriptEngine.RefreshImageList(_imageList);
                }
                UpdateStatusBar($"已添加: {newItem.DisplayName}");
            }
        }

        private void AutoStrategyButton_Click(object sender, RoutedEventArgs e)
        {
            // 先隐藏主窗口
            var previousState = this.WindowState;
            // The current window state is captured before hiding, and the close handler below
            // restores it.
            this.Hide();

            // 延迟50毫秒后再打开策略窗口
            Task.Delay(50).ContinueWith(t =>
            {
                // ContinueWith runs on a pool thread, so building the window is queued back to the
                // dispatcher.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // 创建策略窗口时传入自动策略管理器的引用
                    var dialog = new AutoStrategyWindow(this, _autoStrategyManager)
                    {
                        Owner = this,
                        WindowStartupLocation = WindowStartupLocation.CenterScreen,
                        ShowInTaskbar = true
                    };
                    // 关闭时重新显示主窗口
                    dialog.Closed += (s, args) =>
                    {
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // Restores the state captured before hiding, so a maximized window
                            // comes back maximized, and then activates it.
                            this.Show();
                            this.WindowState = previousState;
                            this.Activate();
                        }));
                        dialog.Owner = null; // 解除 Owner 关系
                    };
                    // 使用 Show 而非 ShowDialog，避免阻塞管理器更新 UI
                    dialog.Show();
                }));
            });
        }
        
        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // The dialog starts from the current values, and nothing changes unless it returns
            // true.
            var settingsDialog = new SettingsDialog(_threshold, _customHotkey, _autoRunEnabled, _screenshotHotkey, _startupWithWindows)
            {
                Owner = this
            };
            
            if (settingsDialog.ShowDialog() == true)
            {
                // Applied in memory first. The hotkeys are then re-registered, the engine
                // threshold updated and all settings written to the file.
                _threshold = settingsDialog.Threshold;
                _customHotkey = settingsDialog.Hotkey;
                _screenshotHotkey = settingsDialog.ScreenshotHotkey;
                _autoRunEnabled = settingsDialog.AutoRunEnabled;
                _startupWithWindows = settingsDialog.StartupWithWindows;
                
                // 重新注册快捷键
                RegisterGlobalHotkeys();
                
                // 更新脚本引擎阈值
                if (_scriptEngine != null)
                {
                    _scriptEngine.UpdateThreshold(_threshold);
                }
                
                // 保存设置到文件
                SaveSettings();
                
                // F2 prints the threshold with two decimals, so 0.8 shows as 0.80.
                UpdateStatusBar($"设置已保存 - 阈值: {_threshold:F2}, 停止快捷键: {_customHotkey}, 截图快捷键: {_screenshotHotkey}, 自动运行: {(_autoRunEnabled ? "开启" : "关闭")}, 开机自启: {(_startupWithWindows ? "开启" : "关闭")}");
            }
        }
        
        private void ExitAppButton_Click(object sender, RoutedEventArgs e)
        {
            // Confirms before exiting, because this button and the tray menu are the only ways to
            // quit. Closing the window only hides it.
            var result = System.Windows.MessageBox.Show(
                "确定要退出软件吗？\n\n提示：点击窗口右上角 X 按钮只会最小化到系统托盘。\n如需彻底退出，请点击此按钮或托盘菜单中的退出。",
                "退出确认",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                ExitApplication();
            }
        }
        
        private void QuickEditButton_Click(object sender, RoutedEventArgs e)
        {
            // Only SelectedItem is edited, even when several rows are selected.
            var selectedItem = ImageDataGrid.SelectedItem as ImageItem;
            if (selectedItem != null)
            {
                EditSelectedItem(selectedItem);
            }
            else
            {
                System.Windows.MessageBox.Show("请先选择要编辑的项目", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        
        private void QuickDeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // 获取所有选中的项目
            List<ImageItem> selectedItems = ImageDataGrid.SelectedItems.Cast<ImageItem>().ToList();
            
            // The selection was copied with ToList before this point, because removing items from
            // the collection also changes SelectedItems during the loop.
            if (selectedItems.Count == 0)
            {
                System.Windows.MessageBox.Show("请先选择要删除的项目", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            
            string message = selectedItems.Count == 1 
                ? $"确定要删除项目 \"{selectedItems[0].DisplayName}\" 吗？" 
                : $"确定要删除选中的 {selectedItems.Count} 个项目吗？";
                
            if (System.Windows.MessageBox.Show(message, "确认删除", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                foreach (var item in selectedItems)
                {
                    // Each item is disposed before it leaves the collection.
                    item.Dispose();
                    _imageList.Remove(item);
                }
                // 如果脚本引擎已创建且正在运行，同步刷新引擎中的列表引用
                if (_scriptEngine != null && _scriptEngine.IsRunning)
                {
                    _scriptEngine.RefreshImageList(_imageList);
                }
                UpdateStatusBar($"已删除 {selectedItems.Count} 个项目");
            }
        }
        
        private void QuickLoopButton_Click(object sender, RoutedEventArgs e)
        {
            var existingLabels = new List<string>();
            foreach (var item in _imageList)
            {
                if (item.ItemType == ItemType.Label && !string.IsNullOrEmpty(item.LabelName))
                {
                    existingLabels.Add(item.LabelName);
                }
            }

            // The combo entries below are matched by their Tag text. When no Tag matches, the
            // dialog keeps its own default type.
            FlowControlDialog dialog = new FlowControlDialog(existingLabels, null)
            {
                Owner = this
            };

            // 预选循环类型
            for (int i = 0; i < dialog.TypeComboBox.Items.Count; i++)
            {
                if (dialog.TypeComboBox.Items[i] is System.Windows.Controls.ComboBoxItem item &&
                    item.Tag.ToString() == "Loop")
                {
                    dialog.TypeComboBox.SelectedIndex = i;
                    break;
                }
            }

            // 预选循环次数类型
            for (int i = 0; i < dialog.LoopTypeComboBox.Items.Count; i++)
            {
                if (dialog.LoopTypeComboBox.Items[i] is System.Windows.Controls.ComboBoxItem item &&
                    item.Tag.ToString() == "Count")
                {
                    dialog.LoopTypeComboBox.SelectedIndex = i;
                    break;
                }
            }
            // The loop count text is preset to 1 before the dialog opens.
            dialog.LoopCountTextBox.Text = "1";

            if (dialog.ShowDialog() == true)
            {
                ImageItem newItem = CreateImageItemFromDialog(dialog);

                // Quick buttons insert above the selected row, unlike AddFlowControlButton_Click,
                // which always appends.
                InsertItemAboveSelected(newItem);
                if (_scriptEngine != null && _scriptEngine.IsRunning)
                {
                    _scriptEngine.RefreshImageList(_imageList);
                }
                RefreshDataGridDisplay();
            }
        }
        
        private void QuickLoopEndButton_Click(object sender, RoutedEventArgs e)
        {
            // LoopEnd takes no parameters, so it is inserted without a dialog.
            ImageItem newItem = new ImageItem(ItemType.LoopEnd);
            InsertItemAboveSelected(newItem);
            
            // 同步刷新引擎引用
            if (_scriptEngine != null && _scriptEngine.IsRunning)
            {
                _scriptEngine.RefreshImageList(_imageList);
            }
            RefreshDataGridDisplay();
        }
        
        private void QuickBreakButton_Click(object sender, RoutedEventArgs e)
        {
            // Break takes no parameters and is inserted directly above the selection.
            ImageItem newItem = new ImageItem(ItemType.Break);
            InsertItemAboveSelected(newItem);
            
            // 同步刷新引擎引用
            if (_scriptEngine != null && _scriptEngine.IsRunning)
            {
                _scriptEngine.RefreshImageList(_imageList);
            }
            RefreshDataGridDisplay();
        }
        
        private void QuickEndButton_Click(object sender, RoutedEventArgs e)
        {
            // End takes no parameters and is inserted directly above the selection.
            ImageItem newItem = new ImageItem(ItemType.End);
            InsertItemAboveSelected(newItem);
            
            // 同步刷新引擎引用
            if (_scriptEngine != null && _scriptEngine.IsRunning)
            {
                _scriptEngine.RefreshImageList(_imageList);
            }
            RefreshDataGridDisplay();
        }

        private void QuickWaitButton_Click(object sender, RoutedEventArgs e)
        {
            var existingLabels = new List<string>();
            foreach (var item in _imageList)
            {
                if (item.ItemType == ItemType.Label && !string.IsNullOrEmpty(item.LabelName))
                {
                    existingLabels.Add(item.LabelName);
                }
            }

            FlowControlDialog dialog = new FlowControlDialog(existingLabels, null)
            {
                Owner = this
            };

            // 预选等待时间类型
            for (int i = 0; i < dialog.TypeComboBox.Items.Count; i++)
            {
                if (dialog.TypeComboBox.Items[i] is System.Windows.Controls.ComboBoxItem item &&
                    item.Tag.ToString() == "Wait")
                {
                    dialog.TypeComboBox.SelectedIndex = i;
                    break;
                }
            }

            // The wait text is preset to 1000 milliseconds.
            dialog.WaitTimeTextBox.Text = "1000";

            if (dialog.ShowDialog() == true)
            {
                ImageItem newItem = CreateImageItemFromDialog(dialog);

                InsertItemAboveSelected(newItem);
                if (_scriptEngine != null && _scriptEngine.IsRunning)
                {
                    _scriptEngine.RefreshImageList(_imageList);
                }
                RefreshDataGridDisplay();
            }
        }

        private void QuickJumpButton_Click(object sender, RoutedEventArgs e)
        {
            var existingLabels = new List<string>();
            foreach (var item in _imageList)
            {
                if (item.ItemType == ItemType.Label && !string.IsNullOrEmpty(item.LabelName))
                {
                    existingLabels.Add(item.LabelName);
                }
            }

            FlowControlDialog dialog = new FlowControlDialog(existingLabels, null)
            {
                Owner = this
            };

            // 预选跳转类型
            for (int i = 0; i < dialog.TypeComboBox.Items.Count; i++)
            {
                if (dialog.TypeComboBox.Items[i] is System.Windows.Controls.ComboBoxItem item &&
                    item.Tag.ToString() == "Jump")
                {
                    dialog.TypeComboBox.SelectedIndex = i;
                    break;
                }
            }

            // The dialog receives the collected labels as jump targets, and the created item is
            // inserted above the selection.
            if (dialog.ShowDialog() == true)
            {
                ImageItem newItem = CreateImageItemFromDialog(dialog);

                InsertItemAboveSelected(newItem);
                if (_scriptEngine != null && _scriptEngine.IsRunning)
                {
                    _scriptEngine.RefreshImageList(_imageList);
                }
                RefreshDataGridDisplay();
            }
        }

        private void QuickLabelButton_Click(object sender, RoutedEventArgs e)
        {
            var existingLabels = new List<string>();
            foreach (var item in _imageList)
            {
                if (item.ItemType == ItemType.Label && !string.IsNullOrEmpty(item.LabelName))
                {
                    existingLabels.Add(item.LabelName);
                }
            }

            FlowControlDialog dialog = new FlowControlDialog(existingLabels, null)
            {
                Owner = this
            };

            // 预选标签类型
            for (int i = 0; i < dialog.TypeComboBox.Items.Count; i++)
            {
                if (dialog.TypeComboBox.Items[i] is System.Windows.Controls.ComboBoxItem item &&
                    item.Tag.ToString() == "Label")
                {
                    dialog.TypeComboBox.SelectedIndex = i;
                    break;
                }
            }

            if (dialog.ShowDialog() == true)
            {
                ImageItem newItem = CreateImageItemFromDialog(dialog);

                InsertItemAboveSelected(newItem);
                if (_scriptEngine != null && _scriptEngine.IsRunning)
                {
                    _scriptEngine.RefreshImageList(_imageList);
                }
                RefreshDataGridDisplay();
            }
        }

        private void QuickIfButton_Click(object sender, RoutedEventArgs e)
        {
            var existingLabels = new List<string>();
            foreach (var item in _imageList)
            {
                if (item.ItemType == ItemType.Label && !string.IsNullOrEmpty(item.LabelName))
                {
                    existingLabels.Add(item.LabelName);
                }
            }

            FlowControlDialog dialog = new FlowControlDialog(existingLabels, null)
            {
                Owner = this
            };

            // 预选找图类型
            for (int i = 0; i < dialog.TypeComboBox.Items.Count; i++)
            {
                if (dialog.TypeComboBox.Items[i] is System.Windows.Controls.ComboBoxItem item &&
                    item.Tag.ToString() == "IfImage")
                {
                    dialog.TypeComboBox.SelectedIndex = i;
                    break;
                }
            }

            // 预选找图条件类型
            for (int i = 0; i < dialog.ConditionTypeComboBox.Items.Count; i++)
            {
                // Preselects the ImageExists condition, in addition to the IfImage type chosen
                // above.
                if (dialog.ConditionTypeComboBox.Items[i] is System.Windows.Controls.ComboBoxItem item &&
                    item.Tag.ToString() == "ImageExists")
                {
                    dialog.ConditionTypeComboBox.SelectedIndex = i;
                    break;
                }
            }

            if (dialog.ShowDialog() == true)
            {
                ImageItem newItem = CreateImageItemFromDialog(dialog);

                InsertItemAboveSelected(newItem);
                if (_scriptEngine != null && _scriptEngine.IsRunning)
                {
                    _scriptEngine.RefreshImageList(_imageList);
                }
                RefreshDataGridDisplay();
            }
        }

        private void QuickElseButton_Click(object sender, RoutedEventArgs e)
        {
            // Else takes no parameters and is inserted directly above the selection.
            ImageItem newItem = new ImageItem(ItemType.Else);
            InsertItemAboveSelected(newItem);

            // 同步刷新引擎引用
            if (_scriptEngine != null && _scriptEngine.IsRunning)
            {
                _scriptEngine.RefreshImageList(_imageList);
            }
            RefreshDataGridDisplay();
        }

        private void QuickEndIfButton_Click(object sender, RoutedEventArgs e)
        {
            // EndIf takes no parameters and is inserted directly above the selection.
            ImageItem newItem = new ImageItem(ItemType.EndIf);
            InsertItemAboveSelected(newItem);

            // 同步刷新引擎引用
            if (_scriptEngine != null && _scriptEngine.IsRunning)
            {
                _scriptEngine.RefreshImageList(_imageList);
            }
            RefreshDataGridDisplay();
        }

        private void QuickSetVariableButton_Click(object sender, RoutedEventArgs e)
        {
            var existingLabels = new List<string>();
            foreach (var item in _imageList)
            {
                if (item.ItemType == ItemType.Label && !string.IsNullOrEmpty(item.LabelName))
                {
                    existingLabels.Add(item.LabelName);
                }
            }

            FlowControlDialog dialog = new FlowControlDialog(existingLabels, null)
            {
                Owner = this
            };

            // 预选变量控制类型
            for (int i = 0; i < dialog.TypeComboBox.Items.Count; i++)
            {
                if (dialog.TypeComboBox.Items[i] is System.Windows.Controls.ComboBoxItem item &&
                    item.Tag.ToString() == "SetVariable")
                {
                    dialog.TypeComboBox.SelectedIndex = i;
                    break;
                }
            }

            if (dialog.ShowDialog() == true)
            {
                ImageItem newItem = CreateImageItemFromDialog(dialog);

                InsertItemAboveSelected(newItem);
                if (_scriptEngine != null && _scriptEngine.IsRunning)
                {
                    _scriptEngine.RefreshImageList(_imageList);
                }
                RefreshDataGridDisplay();
            }
        }

        private void QuickSendKeysButton_Click(object sender, RoutedEventArgs e)
        {
            var existingLabels = new List<string>();
            foreach (var item in _imageList)
            {
                if (item.ItemType == ItemType.Label && !string.IsNullOrEmpty(item.LabelName))
                {
                    existingLabels.Add(item.LabelName);
                }
            }

            FlowControlDialog dialog = new FlowControlDialog(existingLabels, null)
            {
                Owner = this
            };

            // 预选模拟按键类型
            for (int i = 0; i < dialog.TypeComboBox.Items.Count; i++)
            {
                if (dialog.TypeComboBox.Items[i] is System.Windows.Controls.ComboBoxItem item &&
                    item.Tag.ToString() == "SendKeys")
                {
                    dialog.TypeComboBox.SelectedIndex = i;
                    break;
                }
            }

            // The key text and the 50 ms per-key delay are preset before the dialog opens.
            dialog.KeysToSendTextBox.Text = "Hello World";
            dialog.KeyDelayTextBox.Text = "50";

            if (dialog.ShowDialog() == true)
            {
                ImageItem newItem = CreateImageItemFromDialog(dialog);

                InsertItemAboveSelected(newItem);
                if (_scriptEngine != null && _scriptEngine.IsRunning)
                {
                    _scriptEngine.RefreshImageList(_imageList);
                }
                RefreshDataGridDisplay();
            }
        }

        private void QuickExecuteButton_Click(object sender, RoutedEventArgs e)
        {
            var existingLabels = new List<string>();
            foreach (var item in _imageList)
            {
                if (item.ItemType == ItemType.Label && !string.IsNullOrEmpty(item.LabelName))
                {
                    existingLabels.Add(item.LabelName);
                }
            }

            FlowControlDialog dialog = new FlowControlDialog(existingLabels, null)
            {
                Owner = this
            };

            // 预选执行文件类型
            for (int i = 0; i < dialog.TypeComboBox.Items.Count; i++)
            {
                if (dialog.TypeComboBox.Items[i] is System.Windows.Controls.ComboBoxItem item &&
                    item.Tag.ToString() == "ExecuteFile")
                {
                    dialog.TypeComboBox.SelectedIndex = i;
                    break;
                }
            }

            if (dialog.ShowDialog() == true)
            {
                ImageItem newItem = CreateImageItemFromDialog(dialog);

                InsertItemAboveSelected(newItem);
                if (_scriptEngine != null && _scriptEngine.IsRunning)
                {
                    _scriptEngine.RefreshImageList(_imageList);
                }
                RefreshDataGridDisplay();
            }
        }

        private void QuickOpenUrlButton_Click(object sender, RoutedEventArgs e)
        {
            var existingLabels = new List<string>();
            foreach (var item in _imageList)
            {
                if (item.ItemType == ItemType.Label && !string.IsNullOrEmpty(item.LabelName))
                {
                    existingLabels.Add(item.LabelName);
                }
            }

            FlowControlDialog dialog = new FlowControlDialog(existingLabels, null)
            {
                Owner = this
            };

            // 预选打开URL类型
            for (int i = 0; i < dialog.TypeComboBox.Items.Count; i++)
            {
                if (dialog.TypeComboBox.Items[i] is System.Windows.Controls.ComboBoxItem item &&
                    item.Tag.ToString() == "OpenUrl")
                {
                    dialog.TypeComboBox.SelectedIndex = i;
                    break;
                }
            }

            if (dialog.ShowDialog() == true)
            {
                // Built directly from the dialog's URL fields rather than through
                // CreateImageItemFromDialog, so the result is an OpenUrl item whichever type is
                // selected when the dialog closes.
                ImageItem newItem = new ImageItem(ItemType.OpenUrl)
                {
                    Url = dialog.Url,
                    UrlWaitForClose = dialog.UrlWaitForClose,
                    UrlWindowStyle = dialog.UrlWindowStyle,
                    UseCustomBrowser = dialog.UseCustomBrowser,
                    CustomBrowserPath = dialog.CustomBrowserPath
                };

                InsertItemAboveSelected(newItem);
                if (_scriptEngine != null && _scriptEngine.IsRunning)
                {
                    _scriptEngine.RefreshImageList(_imageList);
                }
                RefreshDataGridDisplay();
            }
        }

        private void QuickLoopUntilButton_Click(object sender, RoutedEventArgs e)
        {
            var existingLabels = new List<string>();
            foreach (var item in _imageList)
            {
                if (item.ItemType == ItemType.Label && !string.IsNullOrEmpty(item.LabelName))
                {
                    existingLabels.Add(item.LabelName);
                }
            }

            FlowControlDialog dialog = new FlowControlDialog(existingLabels, null)
            {
                Owner = this
            };

            // 预选循环直到找到类型
            for (int i = 0; i < dialog.TypeComboBox.Items.Count; i++)
            {
                if (dialog.TypeComboBox.Items[i] is System.Windows.Controls.ComboBoxItem item &&
                    item.Tag.ToString() == "LoopUntilFound")
                {
                    dialog.TypeComboBox.SelectedIndex = i;
                    break;
                }
            }

            // The interval is preset to 1000 ms and the timeout text to 0.
            dialog.LoopUntilIntervalTextBox.Text = "1000";
            dialog.LoopUntilTimeoutTextBox.Text = "0";

            if (dialog.ShowDialog() == true)
            {
                ImageItem newItem = CreateImageItemFromDialog(dialog);

                InsertItemAboveSelected(newItem);
                if (_scriptEngine != null && _scriptEngine.IsRunning)
                {
                    _scriptEngine.RefreshImageList(_imageList);
                }
                RefreshDataGridDisplay();
            }
        }

        private void QuickEmptyRowButton_Click(object sender, RoutedEventArgs e)
        {
            // Empty rows are inserted inline, with their own status messages, instead of going
            // through InsertItemAboveSelected.
            ImageItem newItem = new ImageItem(ItemType.EmptyRow);

            ImageItem selectedItem = ImageDataGrid.SelectedItem as ImageItem;
            if (selectedItem != null)
            {
                int selectedIndex = _imageList.IndexOf(selectedItem);
                _imageList.Insert(selectedIndex, newItem);
                UpdateStatusBar($"已在 [{selectedItem.DisplayName}] 上方插入空行");
            }
            else
            {
                _imageList.Add(newItem);
                UpdateStatusBar($"已在末尾插入空行");
            }

            if (_scriptEngine != null && _scriptEngine.IsRunning)
            {
                _scriptEngine.RefreshImageList(_imageList);
            }
            RefreshDataGridDisplay();
        }

        // === 右键菜单事件处理 ===
        
        private void EditItem_Click(object sender, RoutedEventArgs e)
        {
            var selectedItem = ImageDataGrid.SelectedItem as ImageItem;
            if (selectedItem != null)
            {
                EditSelectedItem(selectedItem);
            }
            else
            {
                System.Windows.MessageBox.Show("请先选择要编辑的项目", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        
        private void DeleteItem_Click(object sender, RoutedEventArgs e)
        {
            // 获取所有选中的项目
            List<ImageItem> selectedItems = ImageDataGrid.SelectedItems.Cast<ImageItem>().ToList();
            
            if (selectedItems.Count == 0)
            {
                System.Windows.MessageBox.Show("请先选择要删除的项目", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            
            string message = selectedItems.Count == 1 
                ? $"确定要删除项目 \"{selectedItems[0].DisplayName}\" 吗？" 
                : $"确定要删除选中的 {selectedItems.Count} 个项目吗？";
                
            if (System.Windows.MessageBox.Show(message, "确认删除", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // Same snapshot, dispose and remove sequence as QuickDeleteButton_Click.
                foreach (var item in selectedItems)
                {
                    item.Dispose();
                    _imageList.Remove(item);
                }
                // 如果脚本引擎已创建且正在运行，同步刷新引擎中的列表引用
                if (_scriptEngine != null && _scriptEngine.IsRunning)
                {
                    _scriptEngine.RefreshImageList(_imageList);
                }
                UpdateStatusBar($"已删除 {selectedItems.Count} 个项目");
            }
        }

        private void SaveListMenu_Click(object sender, RoutedEventArgs e)
        {
            // An empty list is not saved, so an existing file is never replaced with zero items.
            if (_imageList.Count == 0)
            {
                System.Windows.MessageBox.Show("列表为空，没有可保存的内容", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            
            Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "图像列表文件|*.imglist|所有文件|*.*",
                Title = "保存图像列表",
                DefaultExt = "imglist",
                FileName = "ImageList",
                InitialDirectory = PathHelper.GetListsDirectory()
            };
            
            if (saveFileDialog.ShowDialog() == true)
            {
                SaveImageList(saveFileDialog.FileName);
            }
        }

        private void LoadListMenu_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "图像列表文件|*.imglist|所有文件|*.*",
                Title = "加载图像列表",
                InitialDirectory = PathHelper.GetListsDirectory()
            };
            
            if (openFileDialog.ShowDialog() == true)
            {
                // isAutoLoad is false, so errors appear in a MessageBox and a successful load
                // rewrites the settings.
                LoadImageList(openFileDialog.FileName);
            }
        }
        
        private void ClearListMenu_Click(object sender, RoutedEventArgs e)
        {
            if (_imageList.Count > 0)
            {
                if (System.Windows.MessageBox.Show("确定要清空所有项目吗？", "确认清空", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // Items are disposed, the collection is cleared and the current path
                    // forgotten. SaveSettings then stores that empty path while keeping the
                    // hotkeys and other settings.
                    foreach (var item in _imageList)
                    {
                        item.Dispose();
                    }
                    _imageList.Clear();
                    _currentListFilePath = null;
                    _currentScriptName = null;
                    UpdateWindowTitle();
                    UpdateStatusBar("列表已清空");

                    // 保存设置，保留快捷键和其他设置
                    SaveSettings();
                }
            }
        }

        private void SelectAllItems_Click(object sender, RoutedEventArgs e)
        {
            if (_imageList.Count > 0)
            {
                // Selects every row, so the delete commands then act on the whole list.
                ImageDataGrid.SelectAll();
                UpdateStatusBar($"已选中所有 {_imageList.Count} 个项目");
            }
        }

        private void ReplaceImage_Click(object sender, RoutedEventArgs e)
        {
            var selectedItem = ImageDataGrid.SelectedItem as ImageItem;
            if (selectedItem != null)
            {
                ReplaceImageForItem(selectedItem);
            }
            else
            {
                System.Windows.MessageBox.Show("请先选择要更换图像的项目", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        
        private void InsertFlowControlAbove_Click(object sender, RoutedEventArgs e)
        {
            var selectedItem = ImageDataGrid.SelectedItem as ImageItem;
            if (selectedItem != null)
            {
                // The selected row's own index is passed, so the new item lands above it.
                int selectedIndex = _imageList.IndexOf(selectedItem);
                UpdateStatusBar($"准备在 [{selectedItem.DisplayName}] 上方插入");
                ShowFlowControlDialog(selectedIndex);
            }
            else
            {
                System.Windows.MessageBox.Show("请先选择要插入位置的项目", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        
        private void InsertFlowControlBelow_Click(object sender, RoutedEventArgs e)
        {
            var selectedItem = ImageDataGrid.SelectedItem as ImageItem;
            if (selectedItem != null)
            {
                int selectedIndex = _imageList.IndexOf(selectedItem);
                // Inserting below the last row gives an index equal to Count, which
                // ShowFlowControlDialog accepts as an append.
                int insertIndex = selectedIndex + 1;
                UpdateStatusBar($"准备在 [{selectedItem.DisplayName}] 下方插入");
                ShowFlowControlDialog(insertIndex);
            }
            else
            {
                System.Windows.MessageBox.Show("请先选择要插入位置的项目", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        
        // === 项目编辑功能 ===
        
        /// <summary>
        /// 编辑选中的项目
        /// </summary>
        private void EditSelectedItem(ImageItem selectedItem)
        {
            // 根据项目类型打开相应的编辑对话框
            if (selectedItem.ItemType == ItemType.Image)
            {
                // Image steps edit only their wait time and click type.
                var waitTimeDialog = new WaitTimeDialog(selectedItem.WaitTime, selectedItem.ClickType)
                {
                    Owner = this
                };
                
                if (waitTimeDialog.ShowDialog() == true)
                {
                    selectedItem.WaitTime = waitTimeDialog.WaitTime;
                    selectedItem.ClickType = waitTimeDialog.SelectedClickType;
                    UpdateStatusBar($"已更新等待时间: {waitTimeDialog.WaitTime}毫秒, 点击类型: {selectedItem.ClickTypeDisplay}");
                    RefreshDataGridDisplay();
                }
            }
            else if (selectedItem.ItemType == ItemType.LoopEnd || 
                     selectedItem.ItemType == ItemType.Break || 
                     selectedItem.ItemType == ItemType.End ||
                     selectedItem.ItemType == ItemType.Else ||
                     selectedItem.ItemType == ItemType.EndIf)
            {
                // 这些流程控制项目没有可编辑的参数
                System.Windows.MessageBox.Show($"该项为 {selectedItem.ItemTypeDisplay}，无需编辑", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                // 编辑流程控制项目
                var existingLabels = new List<string>();
                foreach (var item in _imageList)
                {
                    // The item being edited is left out of the label list, so a label never
                    // appears among its own choices.
                    if (item.ItemType == ItemType.Label && !string.IsNullOrEmpty(item.LabelName) && item != selectedItem)
                    {
                        existingLabels.Add(item.LabelName);
                    }
                }
                
                // The dialog receives the item itself. This method only updates the status and
                // rebinds afterwards, so any changes are those the dialog wrote into the item.
                EditFlowControlDialog dialog = new EditFlowControlDialog(selectedItem, existingLabels)
                {
                    Owner = this
                };
                
                if (dialog.ShowDialog() == true)
                {
                    UpdateStatusBar($"已更新: {selectedItem.DisplayName}");
                    RefreshDataGridDisplay();
                }
            }
        }
        
        /// <summary>
        /// 替换项目图像（循环找图、找图条件、循环直到找到、超时跳转支持）
        /// </summary>
        private void ReplaceImageForItem(ImageItem item)
        {
            bool isSupported = false;
            switch (item.ItemType)
            {
                case ItemType.Image:
                case ItemType.IfImage:
                case ItemType.LoopUntilFound:
                case ItemType.TimeoutJump:
                    isSupported = true;
                    break;
            }

            if (!isSupported)
            {
                System.Windows.MessageBox.Show($"当前项目类型 [{item.ItemTypeDisplay}] 不支持更换图像", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "图像文件|*.jpg;*.jpeg;*.png;*.bmp",
                Title = "选择图像文件",
                InitialDirectory = PathHelper.GetScreenshotsDirectory()
            };

            if (openFileDialog.ShowDialog() == true)
            {
                string newPath = openFileDialog.FileName;
                // The old path is read before any assignment, so the status line can show the old
                // name next to the new one.
                string oldPath = GetImagePathFromItem(item);

                switch (item.ItemType)
                {
                    case ItemType.Image:
                        item.ImagePath = newPath;
                        break;
                    case ItemType.IfImage:
                        // IfImage items get the new file in both ConditionImagePath and ImagePath,
                        // matching the way LoadImageList fills them.
                        item.ConditionImagePath = newPath;
                        item.ImagePath = newPath;
                        break;
                    case ItemType.LoopUntilFound:
                        item.ImagePath = newPath;
                        break;
                    case ItemType.TimeoutJump:
                        item.ImagePath = newPath;
                        break;
                }

                // Dispose and RefreshThumbnail run on the same item, then the grid is rebound so
                // the row reflects the new image.
                item.Dispose();
                item.RefreshThumbnail();
                RefreshDataGridDisplay();
                UpdateStatusBar($"已更换图像: {System.IO.Path.GetFileName(oldPath)} → {System.IO.Path.GetFileName(newPath)}");
            }
        }
        
        /// <summary>
        /// 显示流程控制对话框，可选插入位置
        /// </summary>
        /// <param name="insertAtIndex">如果为null则添加到末尾，否则插入到指定位置</param>
        private void ShowFlowControlDialog(int? insertAtIndex)
        {
            // 收集当前所有标签
            var existingLabels = new List<string>();
            foreach (var item in _imageList)
            {
                if (item.ItemType == ItemType.Label && !string.IsNullOrEmpty(item.LabelName))
                {
                    existingLabels.Add(item.LabelName);
                }
            }
            
            // The insert index goes into the dialog, which may return a different InsertAtIndex.
            FlowControlDialog dialog = new FlowControlDialog(existingLabels, insertAtIndex)
            {
                Owner = this
            };
            
            if (dialog.ShowDialog() == true)
            {
                // The dialog's own InsertAtIndex takes precedence over the index passed in. Values
                // from 0 to Count inclusive insert at that position, and anything else, including
                // null, appends. With 4 items, an index of 4 inserts at the end and is described
                // as the end.
                ImageItem newItem = CreateImageItemFromDialog(dialog);
                
                // 确定插入位置：优先级 dialog.InsertAtIndex > insertAtIndex > 追加到末尾
                int? targetIndex = dialog.InsertAtIndex ?? insertAtIndex;
                
                //直接插入或添加到精确的位置
                if (targetIndex.HasValue && targetIndex.Value >= 0 && targetIndex.Value <= _imageList.Count)
                {
                    // 精确插入到选中位置或指定行数位置
                    _imageList.Insert(targetIndex.Value, newItem);
                    // Computed after the insert, which is what GetPositionDescription expects.
                    string positionDesc = GetPositionDescription(targetIndex.Value);
                    UpdateStatusBar($"已在{positionDesc}插入: {newItem.DisplayName}");
                }
                else
                {
                    _imageList.Add(newItem);
                    UpdateStatusBar($"已添加到末尾: {newItem.DisplayName}");
                }
                RefreshDataGridDisplay();
                // 如果脚本引擎已创建且正在运行，同步刷新引擎中的列表引用
                if (_scriptEngine != null && _scriptEngine.IsRunning)
                {
                    _scriptEngine.RefreshImageList(_imageList);
                }
            }
        }
        
        // === 拖拽功能 ===

        #region DataGrid拖拽功能
        private ImageItem _draggedItem; // 正在拖动的项目
        /// <summary>
        /// Time of the mouse press. A move counts as a drag only after 150 ms with the button held.
        /// </summary>
        private DateTime _dragStartTime; // 拖动开始时间，用于区分click和拖拽

        private void ImageDataGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 检查鼠标是否在DataGridRow上
            System.Windows.Point mousePos = e.GetPosition(ImageDataGrid);
            // HitTest returns the topmost visual under the pointer, and FindVisualParent walks up
            // to its row. Presses on cells inside a row therefore count, while presses on headers
            // or empty space record nothing.
            var hitTestResults = VisualTreeHelper.HitTest(ImageDataGrid, mousePos);
            if (hitTestResults != null)
            {
                System.Windows.Controls.DataGridRow row = FindVisualParent<System.Windows.Controls.DataGridRow>(hitTestResults.VisualHit);
                if (row != null && row.DataContext is ImageItem item)
                {
                    _draggedItem = item;
                    _draggedIndex = _imageList.IndexOf(item);
                    _dragStartTime = DateTime.Now;
                }
            }
        }

        private void ImageDataGrid_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // 如果鼠标按下且有拖动目标（拖拽激活），且未进行中则启动拖放
            if (_draggedItem != null && e.LeftButton == MouseButtonState.Pressed && !_isDragging)
            {
                // Elapsed time decides, not distance: moves during the first 150 ms after the
                // press are ignored, and the first move after that starts a drag.
                double elapsed = (DateTime.Now - _dragStartTime).TotalMilliseconds;
                if (elapsed > 150) // 150ms后才认为是拖拽而不是单击
                {
                    // DoDragDrop blocks until the drop completes or is cancelled. The flag stops
                    // move events raised in the meantime from starting a nested drag.
                    _isDragging = true;
                    try
                    {
                        // 开始拖放 - 直接使用ImageItem作为拖动数据源
                        System.Windows.DragDrop.DoDragDrop(ImageDataGrid, _draggedItem, System.Windows.DragDropEffects.Move);
                    }
                    catch
                    {
                        // DoDragDrop 可能在某些情况下抛出异常（拖动被取消等），安全忽略
                    }
                    finally
                    {
                        // Runs for every outcome, so a cancelled or failed drag leaves no stale
                        // state behind.
                        _isDragging = false;
                        // 清除拖动状态，防止后续操作误触
                        _draggedItem = null;
                        _draggedIndex = -1;
                    }
                }
            }
        }
        
        private void ImageDataGrid_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Releasing the button before the 150 ms mark clears the candidate, so the press acts
            // as an ordinary click.
            _draggedItem = null;
            _draggedIndex = -1;
            _isDragging = false;
        }

        /// <summary>
        /// 获取可视化树中的父元素
        /// </summary>
        private static T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            // Returns null when no ancestor has the requested type, which the callers check for.
            DependencyObject parentObject = VisualTreeHelper.GetParent(child);
            while (parentObject != null)
            {
                if (parentObject is T parent)
                {
                    return parent;
                }
                parentObject = VisualTreeHelper.GetParent(parentObject);
            }
            return null;
        }
        
        /// <summary>
        /// 选择变化时更新"更换图像"菜单项的可见性
        /// </summary>
        private void ImageDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateReplaceImageMenuItemVisibility();
        }

        /// <summary>
        /// 行级放下处理（核心拖放逻辑）
        /// </summary>
        private void DataGridRow_Drop(object sender, System.Windows.DragEventArgs e)
        {
            // Drops are handled per row. A drop on empty space below the rows has no DataGridRow
            // sender and is ignored.
            if (!(sender is System.Windows.Controls.DataGridRow row))
                return;

            if (!(row.DataContext is ImageItem dropTarget))
                return; // 放到空白区域，不处理

            // 从拖放数据中获取ImageItem
            ImageItem draggedItem = e.Data.GetData(typeof(ImageItem)) as ImageItem;

            // Dropping an item onto itself, or dropping data that is not an ImageItem, changes
            // nothing.
            if (draggedItem == null || draggedItem == dropTarget)
                return;

            // 计算源索引和目标索引
            int fromIndex = _imageList.IndexOf(draggedItem);
            int toIndex = _imageList.IndexOf(dropTarget);

            // ObservableCollection.Move removes the item and reinserts it at the target index.
            // Dragging index 1 onto index 4 leaves the dragged item at 4 and the target at 3,
            // while dragging index 4 onto index 1 leaves it at 1 and the target at 2. Downward
            // drops therefore land after the target and upward drops before it.
            if (fromIndex < 0 || toIndex < 0) return;

            // 执行移动操作
            _imageList.Move(fromIndex, toIndex);

            // 更新序号
            UpdateIndexes();

            // 刷新引擎引用
            if (_scriptEngine != null && _scriptEngine.IsRunning)
            {
                // A running engine receives the reordered list immediately.
                _scriptEngine.RefreshImageList(_imageList);
            }

            // 选中被移动的项目
            ImageDataGrid.SelectedItem = draggedItem;
            ImageDataGrid.ScrollIntoView(draggedItem);

            // toIndex plus one is the 1-based position, matching the numbering from UpdateIndexes.
            UpdateStatusBar($"已将 \"{draggedItem.DisplayName}\" 移动到位置 {toIndex + 1}");
        }

        /// <summary>
        /// 拖拽经过行时允许移动
        /// </summary>
        private void DataGridRow_DragOver(object sender, System.Windows.DragEventArgs e)
        {
            // 允许拖放 - 统一设置为Move
            e.Effects = System.Windows.DragDropEffects.Move;
            // Every drag over a row is accepted as a move regardless of its data; Drop checks the
            // payload itself.
            e.Handled = true;
        }

        /// <summary>
        /// 拖拽进入行时允许移动
        /// </summary>
        private void DataGridRow_DragEnter(object sender, System.Windows.DragEventArgs e)
        {
            // 允许拖放 - 统一设置为Move
            e.Effects = System.Windows.DragDropEffects.Move;
            // Same acceptance as DragOver, set as soon as the pointer enters a row.
            e.Handled = true;
        }
        #endregion
        
        // === 双击编辑 ===
        
        private void ImageDataGrid_MouseDoubleClick(object? sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Edits SelectedItem, which can be the previously selected row when the double-click
            // lands outside any row.
            var selectedItem = ImageDataGrid.SelectedItem as ImageItem;
            if (selectedItem != null)
            {
                EditSelectedItem(selectedItem);
            }
        }

        // === 窗口和托盘事件 ===

        /// <summary>
        /// 从托盘恢复显示
        /// </summary>
        private void RestoreFromTray()
        {
            // Visibility is captured before Show, so the topmost trick below applies only when the
            // window really was hidden.
            bool wasHidden = !this.IsVisible;
            this.Show();
            if (this.WindowState == WindowState.Minimized)
            {
                this.WindowState = WindowState.Normal;
            }
            this.Activate();
            // 强制显示：临时置顶后恢复，防止被其他窗口遮挡
            if (wasHidden)
            {
                // Topmost is raised briefly and cleared at background priority, which brings a
                // previously hidden window to the front without leaving it pinned above others.
                this.Topmost = true;
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.Topmost = false;
                }), DispatcherPriority.Background);
            }
            UpdateStatusBar("窗口已恢复");
        }
        
        private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // 取消关闭，改为隐藏到托盘
            if (!_isExiting)
            {
                // Every close request becomes a hide until ExitApplication sets _isExiting.
                e.Cancel = true;
                this.Hide();
                UpdateStatusBar("程序已最小化到系统托盘，双击托盘图标可恢复窗口");
            }
        }
        
        /// <summary>
        /// 真正退出应用程序
        /// </summary>
        private void ExitApplication()
        {
            // Set first so that Shutdown's closing of this window passes through Window_Closing
            // without being cancelled.
            _isExiting = true;

            // Tear-down order: stop the timer, hotkeys and script, dispose the strategy manager
            // and the items, save settings, then remove the tray icon. An exception is logged, and
            // the finally calls Shutdown in every case.
            try
            {
                // 停止定时调度
                StopScheduleTimer();

                // 注销全局快捷键
                UnregisterGlobalHotkeys();

                // 停止脚本执行
                StopScript();

                // 释放自动策略管理器
                if (_autoStrategyManager != null)
                {
                    // Disposed and set to null, so GetAutoStrategyManager returns null from here
                    // on.
                    _autoStrategyManager.Dispose();
                    _autoStrategyManager = null;
                }

                // 释放图像资源
                foreach (var item in _imageList)
                {
                    // Items are disposed but stay in the collection. SaveSettings below writes
                    // only the settings file, not the list.
                    item.Dispose();
                }

                // 保存设置
                SaveSettings();

                // 隐藏托盘图标并释放
                if (_notifyIcon != null)
                {
                    // Visible is set to false before Dispose so the icon leaves the notification
                    // area at once.
                    _notifyIcon.Visible = false;
                    _notifyIcon.Dispose();
                    _notifyIcon = null;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"退出时发生异常: {ex.Message}");
            }
            finally
            {
                // 确保应用正常退出
                System.Windows.Application.Current.Shutdown();
            }
        }
        
        /// <summary>
        /// 设置开机自动启动
        /// </summary>
        public static void SetStartupWithWindows(bool enable)
        {
            // Writes or deletes this application's value under the current user's Run key. A
            // missing Run key means nothing is changed, and any exception only reaches debug
            // output.
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(StartupRegistryKey, true))
                {
                    if (key != null)
                    {
                        if (enable)
                        {
                            // 获取当前程序路径
                            string exePath = Assembly.GetExecutingAssembly().Location;
                            // 如果是 .dll，换成 .exe
                            if (exePath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                            {
                                // Under .NET, the executing assembly's Location can point at the
                                // .dll beside the launcher .exe, so the .exe path is registered
                                // instead. The value is quoted and carries -minimized, which makes
                                // the constructor start hidden.
                                exePath = exePath.Replace(".dll", ".exe");
                            }
                            // 注册开机自启动（使用 -minimized 参数）
                            key.SetValue(AppName, $"\"{exePath}\" -minimized");
                        }
                        else
                        {
                            // 取消开机自启动
                            try { key.DeleteValue(AppName, false); } catch { }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"设置开机自启动失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 检查是否已设置开机自动启动
        /// </summary>
        public static bool IsStartupWithWindowsEnabled()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(StartupRegistryKey, false))
                {
                    if (key != null)
                    {
                        // Only the presence of the value is checked, so a value pointing at
                        // another path still counts as enabled.
                        var value = key.GetValue(AppName);
                        return value != null;
                    }
                }
                return false;
            }
            catch
            {
                // Any registry exception counts as disabled.
                return false;
            }
        }
    }
}
