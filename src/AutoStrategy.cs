using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace 图灵点击器
{
    /// <summary>
    /// 自动执行策略模型
    /// </summary>
    public class AutoStrategy : INotifyPropertyChanged
    {
        #region 字段

        private string _indexDisplay = "0";

        private string _id = Guid.NewGuid().ToString();
        private string _name = "新策略";
        private string _scriptPath = string.Empty;
        private bool _enabled = true;
        private StrategyScheduleType _scheduleType = StrategyScheduleType.OneTime;

        private DateTime _oneTimeDateTime = DateTime.Now.AddMinutes(5);

        private WeekDays _weeklyDays = WeekDays.Monday;
        private TimeSpan _weeklyTime = new TimeSpan(9, 0, 0);

        private TimeSpan _dailyTime = new TimeSpan(9, 0, 0);

        private int _monthlyDay = 1;
        private TimeSpan _monthlyTime = new TimeSpan(9, 0, 0);

        private int _yearlyMonth = 1;
        private int _yearlyDay = 1;
        private TimeSpan _yearlyTime = new TimeSpan(9, 0, 0);

        private int _repeatInterval = 5;
        private RepeatIntervalUnit _repeatUnit = RepeatIntervalUnit.Minutes;
        private bool _useRepeatStartTime = false;
        private DateTime _repeatStartTime = DateTime.Now;
        private bool _useRepeatEndTime = false;
        private DateTime? _repeatEndTime;

        private DateTime? _lastRunTime;
        private string _lastRunResult = string.Empty;
        private bool _isRunning;

        #endregion

        #region 属性

        /// <summary>
        /// 当前行号（UI显示用，动态的1,2,3...）
        /// </summary>
        public string IndexDisplay
        {
            get => _indexDisplay;
            set
            {
                _indexDisplay = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// 唯一标识（GUID）
        /// </summary>
        public string Id
        {
            get => _id;
            set
            {
                _id = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// 策略名称
        /// </summary>
        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// 脚本文件路径
        /// </summary>
        public string ScriptPath
        {
            get => _scriptPath;
            set
            {
                _scriptPath = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ScriptName));
            }
        }

        /// <summary>
        /// 脚本名称（从路径提取）
        /// </summary>
        public string ScriptName => string.IsNullOrEmpty(_scriptPath) ? "未选择" : System.IO.Path.GetFileNameWithoutExtension(_scriptPath);

        /// <summary>
        /// 是否启用
        /// </summary>
        public bool Enabled
        {
            get => _enabled;
            set
            {
                _enabled = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(StatusText));
            }
        }

        /// <summary>
        /// 调度类型
        /// </summary>
        public StrategyScheduleType ScheduleType
        {
            get => _scheduleType;
            set
            {
                _scheduleType = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ScheduleTypeDisplay));
                OnPropertyChanged(nameof(ScheduleDetailDisplay));
            }
        }

        /// <summary>
        /// 调度类型显示名称
        /// </summary>
        public string ScheduleTypeDisplay
        {
            get
            {
                return _scheduleType switch
                {
                    StrategyScheduleType.OneTime => "单次执行",
                    StrategyScheduleType.Daily => "每日",
                    StrategyScheduleType.Weekly => "每周",
                    StrategyScheduleType.Monthly => "每月",
                    StrategyScheduleType.Yearly => "每年",
                    StrategyScheduleType.Repeat => "重复执行",
                    _ => "未知"
                };
            }
        }

        // ---------- 单次执行 ----------

        /// <summary>
        /// 单次执行时间
        /// </summary>
        public DateTime OneTimeDateTime
        {
            get => _oneTimeDateTime;
            set
            {
                _oneTimeDateTime = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ScheduleDetailDisplay));
            }
        }

        // ---------- 每周 ----------

        /// <summary>
        /// 每周执行日
        /// </summary>
        public WeekDays WeeklyDays
        {
            get => _weeklyDays;
            set
            {
                _weeklyDays = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ScheduleDetailDisplay));
            }
        }

        /// <summary>
        /// 每周执行时间
        /// </summary>
        public TimeSpan WeeklyTime
        {
            get => _weeklyTime;
            set
            {
                _weeklyTime = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ScheduleDetailDisplay));
            }
        }

        // ---------- 每日 ----------

        /// <summary>
        /// 每日执行时间
        /// </summary>
        public TimeSpan DailyTime
        {
            get => _dailyTime;
            set
            {
                _dailyTime = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ScheduleDetailDisplay));
            }
        }

        // ---------- 每月 ----------

        /// <summary>
        /// 每月执行日（1-31）
        /// </summary>
        public int MonthlyDay
        {
            get => _monthlyDay;
            set
            {
                _monthlyDay = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ScheduleDetailDisplay));
            }
        }

        /// <summary>
        /// 每月执行时间
        /// </summary>
        public TimeSpan MonthlyTime
        {
            get => _monthlyTime;
            set
            {
                _monthlyTime = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ScheduleDetailDisplay));
            }
        }

        // ---------- 每年 ----------

        /// <summary>
        /// 每年执行月（1-12）
        /// </summary>
        public int YearlyMonth
        {
            get => _yearlyMonth;
            set
            {
                _yearlyMonth = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ScheduleDetailDisplay));
            }
        }

        /// <summary>
        /// 每年执行日（1-31）
        /// </summary>
        public int YearlyDay
        {
            get => _yearlyDay;
            set
            {
                _yearlyDay = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ScheduleDetailDisplay));
            }
        }

        /// <summary>
        /// 每年执行时间
        /// </summary>
        public TimeSpan YearlyTime
        {
            get => _yearlyTime;
            set
            {
                _yearlyTime = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ScheduleDetailDisplay));
            }
        }

        // ---------- 重复执行 ----------

        /// <summary>
        /// 重复间隔数值
        /// </summary>
        public int RepeatInterval
        {
            get => _repeatInterval;
            set
            {
                _repeatInterval = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ScheduleDetailDisplay));
            }
        }

        /// <summary>
        /// 重复间隔单位
        /// </summary>
        public RepeatIntervalUnit RepeatUnit
        {
            get => _repeatUnit;
            set
            {
                _repeatUnit = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(RepeatUnitDisplay));
                OnPropertyChanged(nameof(ScheduleDetailDisplay));
            }
        }

        /// <summary>
        /// 重复间隔单位显示
        /// </summary>
        public string RepeatUnitDisplay
        {
            get
            {
                return _repeatUnit switch
                {
                    RepeatIntervalUnit.Minutes => "分钟",
                    RepeatIntervalUnit.Hours => "小时",
                    _ => "分钟"
                };
            }
        }

        /// <summary>
        /// 重复执行开始时间
        /// </summary>
        public DateTime RepeatStartTime
        {
            get => _repeatStartTime;
            set
            {
                _repeatStartTime = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ScheduleDetailDisplay));
            }
        }

        /// <summary>
        /// 是否指定结束时间
        /// </summary>
        public bool UseRepeatEndTime
        {
            get => _useRepeatEndTime;
            set
            {
                _useRepeatEndTime = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ScheduleDetailDisplay));
            }
        }

        /// <summary>
        /// 是否指定开始时间
        /// </summary>
        public bool UseRepeatStartTime
        {
            get => _useRepeatStartTime;
            set
            {
                _useRepeatStartTime = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ScheduleDetailDisplay));
            }
        }

        /// <summary>
        /// 重复执行结束时间
        /// </summary>
        public DateTime? RepeatEndTime
        {
            get => _repeatEndTime;
            set
            {
                _repeatEndTime = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ScheduleDetailDisplay));
            }
        }

        /// <summary>
        /// 上次执行时间
        /// </summary>
        public DateTime? LastRunTime
        {
            get => _lastRunTime;
            set
            {
                _lastRunTime = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(LastRunTimeDisplay));
            }
        }

        /// <summary>
        /// 上次执行时间显示
        /// </summary>
        public string LastRunTimeDisplay => _lastRunTime?.ToString("yyyy-MM-dd HH:mm:ss") ?? "未执行";

        /// <summary>
        /// 上次执行结果
        /// </summary>
        public string LastRunResult
        {
            get => _lastRunResult;
            set
            {
                _lastRunResult = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(StatusText));
            }
        }

        /// <summary>
        /// 是否正在执行
        /// </summary>
        public bool IsRunning
        {
            get => _isRunning;
            set
            {
                _isRunning = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(StatusText));
            }
        }

        /// <summary>
        /// 状态文本（用于UI显示）
        /// </summary>
        public string StatusText
        {
            get
            {
                if (IsRunning) return "执行中...";
                if (!Enabled) return "已禁用";
                if (!string.IsNullOrEmpty(LastRunResult)) return LastRunResult;
                return "等待中";
            }
        }

        /// <summary>
        /// 调度详情显示
        /// </summary>
        public string ScheduleDetailDisplay
        {
            get
            {
                return _scheduleType switch
                {
                    StrategyScheduleType.OneTime => _oneTimeDateTime.ToString("yyyy-MM-dd HH:mm"),
                    StrategyScheduleType.Daily => $"每天 {_dailyTime:hh\\:mm}",
                    StrategyScheduleType.Weekly => $"每周 {GetWeekDaysDisplayShort(_weeklyDays)} {_weeklyTime:hh\\:mm}",
                    StrategyScheduleType.Monthly => $"每月 {_monthlyDay}日 {_monthlyTime:hh\\:mm}",
                    StrategyScheduleType.Yearly => $"每年 {_yearlyMonth}月{_yearlyDay}日 {_yearlyTime:hh\\:mm}",
                    StrategyScheduleType.Repeat => GetRepeatDetailDisplay(),
                    _ => ""
                };
            }
        }

        private string GetRepeatDetailDisplay()
        {
            var intervalText = $"{_repeatInterval}{RepeatUnitDisplay}";

            // 显示开始时间信息
            string startTimeText = null;
            if (_useRepeatStartTime)
            {
                startTimeText = $"开始: {_repeatStartTime:yyyy-MM-dd HH:mm}";
            }

            // 显示结束时间信息
            string endTimeText = null;
            if (_useRepeatEndTime && _repeatEndTime.HasValue)
            {
                endTimeText = $"结束: {_repeatEndTime.Value:yyyy-MM-dd HH:mm}";
            }

            // 组合显示
            if (startTimeText != null && endTimeText != null)
            {
                return $"每{intervalText} | {startTimeText} | {endTimeText}";
            }
            else if (startTimeText != null)
            {
                return $"每{intervalText} | {startTimeText}";
            }
            else if (endTimeText != null)
            {
                return $"每{intervalText} | {endTimeText}";
            }
            else
            {
                return $"每{intervalText} (立即开始，永不结束)";
            }
        }

        private static string GetWeekDaysDisplayShort(WeekDays days)
        {
            if (days == WeekDays.EveryDay) return "每天";
            if (days == WeekDays.Weekdays) return "工作日";
            if (days == WeekDays.Weekend) return "周末";

            var parts = new List<string>();
            foreach (WeekDays day in Enum.GetValues(typeof(WeekDays)))
            {
                if (day == WeekDays.None || day == WeekDays.EveryDay || day == WeekDays.Weekdays || day == WeekDays.Weekend)
                    continue;
                if (days.HasFlag(day))
                {
                    var name = day switch
                    {
                        WeekDays.Monday => "周一",
                        WeekDays.Tuesday => "周二",
                        WeekDays.Wednesday => "周三",
                        WeekDays.Thursday => "周四",
                        WeekDays.Friday => "周五",
                        WeekDays.Saturday => "周六",
                        WeekDays.Sunday => "周日",
                        _ => ""
                    };
                    if (!string.IsNullOrEmpty(name)) parts.Add(name);
                }
            }
            return string.Join(",", parts.ToArray());
        }

        #endregion

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
