using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Windows;

namespace 图灵点击器
{
    /// <summary>
    /// 自动策略管理器 - 负责管理自动策略的调度和执行
    /// </summary>
    public class AutoStrategyManager : IDisposable
    {
        private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions { WriteIndented = true };
        private readonly MainWindow _mainWindow;
        private readonly string _strategiesFilePath;
        private System.Timers.Timer? _schedulerTimer;
        private List<AutoStrategy> _strategies = new List<AutoStrategy>();
        private readonly object _strategiesLock = new object(); // _strategies 会被整体替换，不能作为锁对象
        private readonly Dictionary<string, string> _lastExecutionMinuteKey = new Dictionary<string, string>();
        private readonly Dictionary<string, DateTime> _repeatCycleExecuted = new Dictionary<string, DateTime>();
        private int _isSchedulerRunning = 0;
        private readonly HashSet<string> _runningStrategies = new HashSet<string>();
        private readonly object _runningLock = new object();
        private bool _isDisposed = false;

        /// <summary>
        /// 状态更新事件
        /// </summary>
        public event Action<string>? StatusUpdated;

        /// <summary>
        /// 策略数据有更新时触发
        /// </summary>
        public event Action? StrategiesChanged;

        public AutoStrategyManager(MainWindow mainWindow)
        {
            _mainWindow = mainWindow;
            _strategiesFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AutoStrategies.json");
            LoadStrategies();
        }

        /// <summary>
        /// 启动调度器
        /// </summary>
        public void Start()
        {
            if (_schedulerTimer != null)
            {
                return;
            }

            // 每秒检查一次
            _schedulerTimer = new System.Timers.Timer(1000);
            _schedulerTimer.Elapsed += SchedulerTimer_Elapsed;
            _schedulerTimer.Start();

            UpdateStatus("自动策略调度器已启动");
        }

        /// <summary>
        /// 停止调度器
        /// </summary>
        public void Stop()
        {
            if (_schedulerTimer != null)
            {
                _schedulerTimer.Stop();
                _schedulerTimer.Dispose();
                _schedulerTimer = null;
            }

            UpdateStatus("自动策略调度器已停止");
        }

        /// <summary>
        /// 重新加载策略配置
        /// </summary>
        public void LoadStrategies()
        {
            try
            {
                if (File.Exists(_strategiesFilePath))
                {
                    var json = File.ReadAllText(_strategiesFilePath);
                    var strategies = JsonSerializer.Deserialize<List<AutoStrategy>>(json, _jsonOptions);
                    
                    if (strategies != null)
                    {
                        lock (_strategiesLock)
                        {
                            _strategies = strategies;
                        }
                        lock (_lastExecutionMinuteKey)
                        {
                            _lastExecutionMinuteKey.Clear();
                        }
                        lock (_repeatCycleExecuted)
                        {
                            _repeatCycleExecuted.Clear();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"加载自动策略失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 保存策略配置
        /// </summary>
        public void SaveStrategies()
        {
            try
            {
                lock (_strategiesLock)
                {
                    var json = JsonSerializer.Serialize(_strategies, _jsonOptions);
                    File.WriteAllText(_strategiesFilePath, json);
                }
                StrategiesChanged?.Invoke();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"保存自动策略失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 获取所有策略
        /// </summary>
        public List<AutoStrategy> GetStrategies()
        {
            lock (_strategiesLock)
            {
                return new List<AutoStrategy>(_strategies);
            }
        }

        /// <summary>
        /// 更新策略列表
        /// </summary>
        public void UpdateStrategies(List<AutoStrategy> strategies)
        {
            lock (_strategiesLock)
            {
                _strategies = strategies;
            }
            SaveStrategies();
            lock (_lastExecutionMinuteKey)
            {
                _lastExecutionMinuteKey.Clear();
            }
            lock (_repeatCycleExecuted)
            {
                _repeatCycleExecuted.Clear();
            }
        }

        /// <summary>
        /// 将间隔值和单位转换为总分钟数
        /// </summary>
        private int GetIntervalMinutes(int interval, RepeatIntervalUnit unit)
        {
            return unit switch
            {
                RepeatIntervalUnit.Minutes => interval,
                RepeatIntervalUnit.Hours => interval * 60,
                _ => interval
            };
        }

        /// <summary>
        /// 检查自动策略是否应该执行 - 循环执行模式
        /// </summary>
        private bool ShouldExecuteRepeat(AutoStrategy strategy, DateTime currentTime)
        {
            // 检查启动时间（可选）
            if (strategy.UseRepeatStartTime && currentTime < strategy.RepeatStartTime)
            {
                return false;
            }

            // 检查结束时间（可选）
            if (strategy.UseRepeatEndTime && strategy.RepeatEndTime.HasValue && currentTime > strategy.RepeatEndTime.Value)
            {
                return false;
            }

            int intervalMinutes = GetIntervalMinutes(strategy.RepeatInterval, strategy.RepeatUnit);
            if (intervalMinutes <= 0) return false;

            // 未指定开始时间时，RepeatStartTime 为保存策略的时间（立即开始）
            DateTime baseTime = strategy.RepeatStartTime;

            TimeSpan timeSinceBase = currentTime - baseTime;
            long totalMinutes = (long)timeSinceBase.TotalMinutes;
            if (totalMinutes < 0) return false;

            long remainder = totalMinutes % intervalMinutes;
            bool shouldTrigger = remainder == 0;

            if (shouldTrigger)
            {
                long cycleIndex = totalMinutes / intervalMinutes;
                string cycleKey = $"{strategy.Id}_{baseTime.AddMinutes(cycleIndex * intervalMinutes).Date:yyyyMMdd}_{cycleIndex}";
                lock (_repeatCycleExecuted)
                {
                    if (_repeatCycleExecuted.ContainsKey(cycleKey))
                    {
                        DateTime lastCycleRunTime = _repeatCycleExecuted[cycleKey];
                        // 确保实际执行间隔大于等于设定的交互间隔，防止负数随机等参数引起重复执行
                        if ((currentTime - lastCycleRunTime).TotalMinutes < intervalMinutes)
                        {
                            return false;
                        }
                    }
                }
            }

            return shouldTrigger;
        }

        /// <summary>
        /// 检查自动策略是否应该执行
        /// </summary>
        private bool ShouldExecute(AutoStrategy strategy, DateTime currentTime)
        {
            if (!strategy.Enabled)
            {
                return false;
            }

            // 检查是否已经在运行
            bool isRunning;
            lock (_runningLock)
            {
                isRunning = _runningStrategies.Contains(strategy.Id);
            }
            if (strategy.IsRunning || isRunning)
            {
                return false;
            }

            // 非循环模式：同一分钟内已执行过则跳过
            if (strategy.ScheduleType != StrategyScheduleType.Repeat)
            {
                var currentMinute = currentTime.ToString("yyyyMMddHHmm");
                lock (_lastExecutionMinuteKey)
                {
                    if (_lastExecutionMinuteKey.TryGetValue(strategy.Id, out var lastMinute) && lastMinute == currentMinute)
                    {
                        return false;
                    }
                }
            }

            switch (strategy.ScheduleType)
            {
                case StrategyScheduleType.OneTime:
                    // 一次性执行：检查是否已过执行时间
                    if (currentTime < strategy.OneTimeDateTime)
                    {
                        return false;
                    }
                    // 检查是否已在执行时间之后执行过（避免重复执行）
                    if (strategy.LastRunTime.HasValue && 
                        strategy.LastRunTime.Value >= strategy.OneTimeDateTime)
                    {
                        return false;
                    }
                    return true;

                case StrategyScheduleType.Daily:
                    // 每日执行：检查时间是否匹配
                    // 比较小时和分钟
                    return Math.Floor(currentTime.TimeOfDay.TotalMinutes) == Math.Floor(strategy.DailyTime.TotalMinutes);

                case StrategyScheduleType.Weekly:
                    // 每周执行：检查星期和时间是否匹配
                    var currentDayOfWeek = ConvertToWeekDays(currentTime.DayOfWeek);
                    if (!strategy.WeeklyDays.HasFlag(currentDayOfWeek))
                    {
                        return false;
                    }
                    return Math.Floor(currentTime.TimeOfDay.TotalMinutes) == Math.Floor(strategy.WeeklyTime.TotalMinutes);

                case StrategyScheduleType.Monthly:
                    // 每月执行：检查日期和时间是否匹配
                    if (currentTime.Day != strategy.MonthlyDay)
                    {
                        return false;
                    }
                    // 检查当月是否有该日期（如2月30日不存在）
                    if (strategy.MonthlyDay > DateTime.DaysInMonth(currentTime.Year, currentTime.Month))
                    {
                        return false;
                    }
                    return Math.Floor(currentTime.TimeOfDay.TotalMinutes) == Math.Floor(strategy.MonthlyTime.TotalMinutes);

                case StrategyScheduleType.Yearly:
                    // 每年执行：检查月份、日期和时间是否匹配
                    if (currentTime.Month != strategy.YearlyMonth || currentTime.Day != strategy.YearlyDay)
                    {
                        return false;
                    }
                    // 检查日期是否有效（如2月30日无效）
                    if (strategy.YearlyDay > DateTime.DaysInMonth(currentTime.Year, strategy.YearlyMonth))
                    {
                        return false;
                    }
                    return Math.Floor(currentTime.TimeOfDay.TotalMinutes) == Math.Floor(strategy.YearlyTime.TotalMinutes);

                case StrategyScheduleType.Repeat:
                    // 循环执行：根据循环间隔检查是否执行
                    return ShouldExecuteRepeat(strategy, currentTime);

                default:
                    return false;
            }
        }

        /// <summary>
        /// 转换DayOfWeek到WeekDays枚举
        /// </summary>
        private static WeekDays ConvertToWeekDays(DayOfWeek dayOfWeek)
        {
            return WeekDaysExtensions.FromDayOfWeek(dayOfWeek);
        }

        /// <summary>
        /// 调度器定时器触发
        /// </summary>
        private async void SchedulerTimer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
        {
            if (Interlocked.Exchange(ref _isSchedulerRunning, 1) == 1) return;
            if (_isDisposed)
            {
                return;
            }

            try
            {
                var now = DateTime.Now;
                List<AutoStrategy> strategiesCopy;
                lock (_strategiesLock)
                {
                    strategiesCopy = new List<AutoStrategy>(_strategies);
                }

                var strategiesToRun = new List<AutoStrategy>();
                foreach (var strategy in strategiesCopy)
                {
                    if (ShouldExecute(strategy, now))
                    {
                        strategiesToRun.Add(strategy);
                    }
                }

                // 如果有匹配的策略，依次执行
                if (strategiesToRun.Count > 0)
                {
                    for (int i = 0; i < strategiesToRun.Count; i++)
                    {
                        var strategy = strategiesToRun[i];
                        
                        // 检查是否已经在运行
                        bool isAlreadyRunning;
                        lock (_runningLock)
                        {
                            isAlreadyRunning = _runningStrategies.Contains(strategy.Id);
                        }
                        if (strategy.IsRunning || isAlreadyRunning)
                        {
                            continue;
                        }
                        
                        UpdateStatus($"开始执行自动策略 [{i + 1}/{strategiesToRun.Count}]: {strategy.Name}");

                        // 在后台线程执行策略（不等待完成）
                        ExecuteStrategyBackground(strategy);
                        
                        // 添加短暂延迟（500毫秒），让用户能看清楚状态
                        await Task.Delay(500);
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"自动策略调度器检查异常: {ex.Message}");
            }
            finally
            {
                Interlocked.Exchange(ref _isSchedulerRunning, 0);
            }
        }

        /// <summary>
        /// 后台执行策略脚本（不阻塞调度器，允许与手动脚本并发运行）
        /// </summary>
        private void ExecuteStrategyBackground(AutoStrategy strategy)
        {
            lock (_runningLock)
            {
                if (_runningStrategies.Contains(strategy.Id))
                {
                    return;
                }
                _runningStrategies.Add(strategy.Id);
            }

            // 如果是循环执行，先同步更新周期记录，防止调度器在异步脚本运行时重复触发
            if (strategy.ScheduleType == StrategyScheduleType.Repeat)
            {
                DateTime now = DateTime.Now;
                int intervalMinutes = GetIntervalMinutes(strategy.RepeatInterval, strategy.RepeatUnit);
                if (intervalMinutes <= 0)
                {
                    UpdateStatus($"策略 [{strategy.Name}] 间隔无效，跳过");
                    lock (_runningLock)
                    {
                        _runningStrategies.Remove(strategy.Id);
                    }
                    return;
                }

                DateTime baseTime;
                if (strategy.UseRepeatStartTime)
                {
                    baseTime = strategy.RepeatStartTime;
                    if (now < baseTime)
                    {
                        lock (_runningLock)
                        {
                            _runningStrategies.Remove(strategy.Id);
                        }
                        return;
                    }
                }
                else
                {
                    baseTime = strategy.RepeatStartTime;
                }

                TimeSpan timeSinceBase = now - baseTime;
                long totalMinutes = (long)timeSinceBase.TotalMinutes;
                long cycleIndex = totalMinutes / intervalMinutes;
                DateTime cycleStartTime = baseTime.AddMinutes(cycleIndex * intervalMinutes);
                string cycleKey = $"{strategy.Id}_{cycleStartTime.Date:yyyyMMdd}_{cycleIndex}";

                lock (_repeatCycleExecuted)
                {
                    if (_repeatCycleExecuted.ContainsKey(cycleKey))
                    {
                        UpdateStatus($"策略 [{strategy.Name}] 周期 {cycleIndex + 1} 已执行过，跳过");
                        lock (_runningLock)
                        {
                            _runningStrategies.Remove(strategy.Id);
                        }
                        return;
                    }
                    _repeatCycleExecuted[cycleKey] = now;

                    if (_repeatCycleExecuted.Count > 200)
                    {
                        var oldestKeys = _repeatCycleExecuted
                            .OrderBy(x => x.Value)
                            .Take(50)
                            .ToList();
                        foreach (var kvPair in oldestKeys)
                        {
                            _repeatCycleExecuted.Remove(kvPair.Key);
                        }
                    }
                }
            }

            // 仅旧模式记录分钟标记，防止一分钟内触发2次
            if (strategy.ScheduleType != StrategyScheduleType.Repeat)
            {
                var currentMinute = DateTime.Now.ToString("yyyyMMddHHmm");
                lock (_lastExecutionMinuteKey)
                {
                    if (_lastExecutionMinuteKey.TryGetValue(strategy.Id, out var lastMinute) && lastMinute == currentMinute)
                    {
                        UpdateStatus($"策略 [{strategy.Name}] 在一分钟内已执行过，跳过");
                        lock (_runningLock)
                        {
                            _runningStrategies.Remove(strategy.Id);
                        }
                        return;
                    }
                    _lastExecutionMinuteKey[strategy.Id] = currentMinute;
                }
            }

            var absoluteScriptPath = PathHelper.ToAbsolutePath(strategy.ScriptPath);
            if (!File.Exists(absoluteScriptPath))
            {
                strategy.IsRunning = false;
                strategy.LastRunResult = "脚本文件不存在";
                strategy.LastRunTime = DateTime.Now;
                SaveStrategies();
                UpdateStatus($"自动策略 [{strategy.Name}] 脚本文件不存在: {strategy.ScriptPath}");
                lock (_runningLock)
                {
                    _runningStrategies.Remove(strategy.Id);
                }
                StrategiesChanged?.Invoke();
                return;
            }

            strategy.IsRunning = true;
            strategy.LastRunResult = "执行中...";
            strategy.LastRunTime = DateTime.Now;
            SaveStrategies();
            UpdateStatus($"自动策略 [{strategy.Name}] 已启动（后台运行）");
            StrategiesChanged?.Invoke();

            ThreadPool.QueueUserWorkItem(_ =>
            {
                bool succeeded = false;
                try
                {
                    var executionTask = _mainWindow.RunScriptFromFile(absoluteScriptPath);
                    succeeded = executionTask.Wait(TimeSpan.FromMinutes(30)) && executionTask.Result;
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"后台执行策略失败: {ex.Message}");
                }
                finally
                {
                    Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                    {
                        strategy.IsRunning = false;
                        strategy.LastRunResult = succeeded ? "已完成" : "执行失败";
                        strategy.LastRunTime = DateTime.Now;
                        SaveStrategies();
                        lock (_runningLock)
                        {
                            _runningStrategies.Remove(strategy.Id);
                        }
                        UpdateStatus($"策略 [{strategy.Name}] 后台脚本已结束");
                        StrategiesChanged?.Invoke();
                    }));
                }
            });
        }

        /// <summary>
        /// 更新状态
        /// </summary>
        private void UpdateStatus(string message)
        {
            StatusUpdated?.Invoke(message);
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// 析构函数
        /// </summary>
        ~AutoStrategyManager()
        {
            Dispose(false);
        }

        /// <summary>
        /// 释放资源的核心方法
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_isDisposed)
                return;

            if (disposing)
            {
                // 释放托管资源
                // 停止并释放定时器
                if (_schedulerTimer != null)
                {
                    _schedulerTimer.Stop();
                    
                    // 等待定时器回调完成，最多等待1秒
                    int waitCount = 0;
                    while (Interlocked.CompareExchange(ref _isSchedulerRunning, 0, 0) == 1 && waitCount < 20)
                    {
                        Thread.Sleep(50);
                        waitCount++;
                    }
                    
                    _schedulerTimer.Dispose();
                    _schedulerTimer = null;
                }

                // 清空缓存
                lock (_lastExecutionMinuteKey)
                {
                    _lastExecutionMinuteKey.Clear();
                }
                lock (_repeatCycleExecuted)
                {
                    _repeatCycleExecuted.Clear();
                }
                lock (_runningLock)
                {
                    _runningStrategies.Clear();
                }
                
                // 清空策略列表
                lock (_strategiesLock)
                {
                    _strategies.Clear();
                }
                StatusUpdated = null;
                StrategiesChanged = null;
            }

            _isDisposed = true;
        }
    }
}
