/*
 * Records the steps of one script run and writes them as a box-drawn text report in a Logs folder
 * beside the executable, which the static constructor creates. DetailedLogger holds a single
 * current RunLogCollector set by StartNewRun and cleared by ClearCurrentCollector. During a run,
 * LogStepStart opens a step, and the success, failure, skipped and warning calls all edit the most
 * recently opened step; AddCustomLog adds standalone entries. Complete then tallies statuses into
 * a RunResult and writes Detail_<start time>_<script>.txt. After writing, it deletes all but the
 * 100 newest reports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace 图灵点击器
{
    /// <summary>
    /// 详细日志管理器 - 支持漂亮的格式化显示
    /// </summary>
    public static class DetailedLogger
    {
        /// <summary>
        /// Absolute path to the Logs folder under the application base directory, set once in the
        /// static constructor.
        /// </summary>
        private static readonly string LogDirectory;
        /// <summary>
        /// Number of Detail_*.txt files CleanOldDetailLogs keeps.
        /// </summary>
        private const int MaxLogCount = 100;
        /// <summary>
        /// StartNewRun replaces this without completing the previous collector.
        /// </summary>
        private static RunLogCollector? _currentCollector;
        
        static DetailedLogger()
        {
            LogDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
            if (!Directory.Exists(LogDirectory))
                Directory.CreateDirectory(LogDirectory);
        }
        
        /// <summary>
        /// 获取日志目录
        /// </summary>
        public static string GetLogDirectory() => LogDirectory;
        
        /// <summary>
        /// 开始新的运行记录
        /// </summary>
        public static RunLogCollector StartNewRun(string scriptName, int itemCount)
        {
            _currentCollector = new RunLogCollector(scriptName, itemCount);
            return _currentCollector;
        }
        
        /// <summary>
        /// 获取当前正在运行的收集器
        /// </summary>
        public static RunLogCollector? CurrentCollector => _currentCollector;
        
        /// <summary>
        /// 清理当前收集器
        /// </summary>
        public static void ClearCurrentCollector()
        {
            _currentCollector = null;
        }
        
        /// <summary>
        /// 获取详细日志文件路径
        /// </summary>
        public static string GetDetailLogFilePath(DateTime runTime, string scriptName)
        {
            // Splitting on invalid file-name characters and joining with '_' replaces each one
            // with an underscore, e.g. "a:/b" becomes "a__b".
            var sanitizedName = string.Join("_", scriptName.Split(Path.GetInvalidFileNameChars()));
            // The timestamp has one-second precision, so two runs of the same script started in
            // the same second share a path, and the later report overwrites the earlier one.
            return Path.Combine(LogDirectory, $"Detail_{runTime:yyyyMMdd_HHmmss}_{sanitizedName}.txt");
        }
        
        /// <summary>
        /// 清理旧的详细日志（保留最近100条）
        /// </summary>
        public static void CleanOldDetailLogs()
        {
            try
            {
                // The fixed prefix is followed by a yyyyMMdd_HHmmss timestamp, so descending name
                // order puts the newest reports first.
                var detailLogs = Directory.GetFiles(LogDirectory, "Detail_*.txt")
                    .OrderByDescending(f => f)
                    .ToList();
                
                if (detailLogs.Count > MaxLogCount)
                {
                    // Everything after the first 100 names is deleted, e.g. with 103 reports the 3
                    // oldest go; a file that cannot be deleted is skipped silently.
                    var toDelete = detailLogs.Skip(MaxLogCount).ToList();
                    foreach (var file in toDelete)
                    {
                        try { File.Delete(file); } catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"清理旧日志失败: {ex.Message}");
            }
        }
    }
    
    /// <summary>
    /// 运行日志收集器 - 在运行过程中记录每一步
    /// </summary>
    public class RunLogCollector
    {
        private readonly string _scriptName;
        private readonly DateTime _startTime;
        private readonly int _totalItems;
        private readonly List<StepLog> _stepLogs;
        /// <summary>
        /// Shared by steps and custom entries, so indexes are 1-based and continuous across both
        /// kinds.
        /// </summary>
        private int _currentStepIndex;
        private StepLog? _currentStep; // 最近开始的步骤（自定义日志不算）
        /// <summary>
        /// Stays null until WriteDetailLog runs inside Complete.
        /// </summary>
        private string? _detailLogPath;
        /// <summary>
        /// Each recording method locks on this, so steps can be logged from several threads.
        /// </summary>
        private readonly object _lock;
        
        public RunLogCollector(string scriptName, int totalItems)
        {
            _scriptName = scriptName;
            // Used both for the total duration and for the report file name.
            _startTime = DateTime.Now;
            _totalItems = totalItems;
            _stepLogs = new List<StepLog>();
            _currentStepIndex = 0;
            _detailLogPath = null;
            _lock = new object();
        }
        
        /// <summary>
        /// 记录步骤开始
        /// </summary>
        public void LogStepStart(string stepName, string stepType, string? detail = null)
        {
            lock (_lock)
            {
                // Pre-increment, so the first step gets Index 1.
                _currentStepIndex++;
                var stepLog = new StepLog
                {
                    Index = _currentStepIndex,
                    Name = stepName,
                    Type = stepType,
                    StartTime = DateTime.Now,
                    Detail = detail
                };
                _stepLogs.Add(stepLog);
                // Later outcome calls find the step through this field, not by name, so starting a
                // new step redirects them to it.
                _currentStep = stepLog;
            }
        }
        
        /// <summary>
        /// 记录步骤成功
        /// </summary>
        public void LogStepSuccess(string? result = null)
        {
            lock (_lock)
            {
                // This and the other outcome methods do nothing when no step has been started.
                var currentStep = _currentStep;
                if (currentStep != null)
                {
                    // A step that never receives an outcome call keeps EndTime at
                    // default(DateTime).
                    currentStep.EndTime = DateTime.Now;
                    currentStep.Status = StepStatus.Success;
                    currentStep.Result = result;
                }
            }
        }
        
        /// <summary>
        /// 记录步骤失败
        /// </summary>
        public void LogStepFailure(string errorMessage, string? detail = null)
        {
            lock (_lock)
            {
                var currentStep = _currentStep;
                if (currentStep != null)
                {
                    currentStep.EndTime = DateTime.Now;
                    currentStep.Status = StepStatus.Failed;
                    currentStep.ErrorMessage = errorMessage;
                    // Detail is replaced only when one is given, so the detail recorded at start
                    // survives a failure reported without one.
                    if (detail is not null)
                        currentStep.Detail = detail;
                }
            }
        }
        
        /// <summary>
        /// 记录步骤跳过
        /// </summary>
        public void LogStepSkipped(string reason)
        {
            lock (_lock)
            {
                var currentStep = _currentStep;
                if (currentStep != null)
                {
                    currentStep.EndTime = DateTime.Now;
                    currentStep.Status = StepStatus.Skipped;
                    // The reason goes into ErrorMessage, but WriteStepDetails prints ErrorMessage
                    // only for Failed steps.
                    currentStep.ErrorMessage = reason;
                }
            }
        }
        
        /// <summary>
        /// 记录步骤警告（不阻止执行）
        /// </summary>
        public void LogStepWarning(string warningMessage)
        {
            lock (_lock)
            {
                var currentStep = _currentStep;
                if (currentStep != null)
                {
                    // Changes neither status nor end time, and can be attached to a step that has
                    // already finished.
                    currentStep.Warning = warningMessage;
                }
            }
        }
        
        /// <summary>
        /// 记录自定义日志
        /// </summary>
        public void AddCustomLog(string message, LogLevel level = LogLevel.Info)
        {
            // Custom entries take the next index but never become _currentStep, so outcome calls
            // keep targeting the last started step. Error maps to Failed, Warning to Warning and
            // any other level to Success, so an info message counts as a successful step in the
            // tally.
            lock (_lock)
            {
                var customLog = new StepLog
                {
                    Index = ++_currentStepIndex,
                    Name = message,
                    Type = "INFO",
                    StartTime = DateTime.Now,
                    EndTime = DateTime.Now,
                    Status = level == LogLevel.Error ? StepStatus.Failed : 
                             level == LogLevel.Warning ? StepStatus.Warning : StepStatus.Success
                };
                
                if (level == LogLevel.Error)
                    customLog.ErrorMessage = message;
                else if (level == LogLevel.Warning)
                    customLog.Warning = message;
                    
                _stepLogs.Add(customLog);
            }
        }
        
        /// <summary>
        /// 完成运行并生成详细日志
        /// </summary>
        public RunResult Complete(string finalStatus, string? errorMessage = null)
        {
            // Counts cover every entry, custom ones included; Warning-status entries count toward
            // TotalSteps but none of the three buckets. For 3 successes, 1 failure and 1 warning,
            // TotalSteps is 5 and the report shows a success rate of 60.0%.
            var endTime = DateTime.Now;
            var totalDuration = endTime - _startTime;
            
            var successSteps = _stepLogs.Count(s => s.Status == StepStatus.Success);
            var failedSteps = _stepLogs.Count(s => s.Status == StepStatus.Failed);
            var skippedSteps = _stepLogs.Count(s => s.Status == StepStatus.Skipped);
            
            // StepLogs is an array snapshot of the list at this point; DetailLogPath is still null
            // here on a first call and is filled in by WriteDetailLog.
            var result = new RunResult
            {
                ScriptName = _scriptName,
                StartTime = _startTime,
                EndTime = endTime,
                TotalDuration = totalDuration,
                TotalSteps = _stepLogs.Count,
                SuccessSteps = successSteps,
                FailedSteps = failedSteps,
                SkippedSteps = skippedSteps,
                FinalStatus = finalStatus,
                ErrorMessage = errorMessage,
                StepLogs = _stepLogs.ToArray(),
                DetailLogPath = _detailLogPath
            };
            
            // 生成详细日志文件
            WriteDetailLog(result);
            
            // 清理旧日志
            DetailedLogger.CleanOldDetailLogs();
            
            return result;
        }
        
        /// <summary>
        /// 写入详细日志
        /// </summary>
        private void WriteDetailLog(RunResult result)
        {
            // Any I/O failure only goes to debug output and the result is still returned; the path
            // is already set on the result even if writing the file failed.
            try
            {
                _detailLogPath = DetailedLogger.GetDetailLogFilePath(_startTime, _scriptName);
                result.DetailLogPath = _detailLogPath;
                
                // false truncates an existing file; Encoding.UTF8 writes a byte-order mark.
                using var writer = new StreamWriter(_detailLogPath, false, Encoding.UTF8);
                
                // 写入表头
                WriteDetailHeader(writer, result);
                
                // 写入分隔线
                writer.WriteLine(new string('=', 80));
                writer.WriteLine();
                
                // 写入每一步
                WriteStepDetails(writer, result);
                
                // 写入统计和页脚
                WriteDetailFooter(writer, result);
                
                writer.Flush();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"写入详细日志失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 写入详细日志表头
        /// </summary>
        private static void WriteDetailHeader(StreamWriter writer, RunResult result)
        {
            writer.WriteLine("╔════════════════════════════════════════════════════════════════════════════╗");
            writer.WriteLine("║                          图灵点击器 - 运行详细日志                           ║");
            writer.WriteLine("╚════════════════════════════════════════════════════════════════════════════╝");
            writer.WriteLine();
            
            // 基本信息
            writer.WriteLine($"【脚本名称】: {result.ScriptName}");
            writer.WriteLine($"【开始时间】: {result.StartTime:yyyy-MM-dd HH:mm:ss.fff}");
            writer.WriteLine($"【结束时间】: {result.EndTime:yyyy-MM-dd HH:mm:ss.fff}");
            writer.WriteLine($"【总耗时】   : {result.TotalDuration.TotalSeconds:F2} 秒 ({result.TotalDuration.TotalMilliseconds:F0} ms)");
            
            string statusText;
            // Only the exact strings "完成" and "已停止" count as success or stop; any other value is
            // reported as failure followed by ErrorMessage, or nothing if it is null.
            if (result.FinalStatus == "完成") statusText = "✅ 执行成功";
            else if (result.FinalStatus == "已停止") statusText = "⏹️ 用户停止";
            else statusText = $"❌ 执行失败 - {result.ErrorMessage}";
            
            writer.WriteLine($"【最终状态】: {statusText}");
            writer.WriteLine();
            
            // 统计信息
            writer.WriteLine("┌─────────────────────────────────────────────────────────────────┐");
            writer.WriteLine("│                           统计信息                               │");
            writer.WriteLine("├─────────────────────────────────────────────────────────────────┤");
            // The ",10" alignment right-pads each count into a 10-character column so the table
            // lines up.
            writer.WriteLine($"│ 总步骤数      │ {result.TotalSteps,10}                                      │");
            writer.WriteLine($"│ 成功步骤      │ {result.SuccessSteps,10}                                      │");
            writer.WriteLine($"│ 失败步骤      │ {result.FailedSteps,10}                                      │");
            writer.WriteLine($"│ 跳过步骤      │ {result.SkippedSteps,10}                                      │");
            // E.g. 3 successes of 4 steps prints 75.0; with zero steps it prints 0 instead of
            // dividing by zero.
            writer.WriteLine($"│ 成功率        │ {(result.TotalSteps > 0 ? (result.SuccessSteps * 100.0 / result.TotalSteps).ToString("F1") : "0"),10}%                                      │");
            writer.WriteLine("└─────────────────────────────────────────────────────────────────┘");
        }
        
        /// <summary>
        /// 写入步骤详情
        /// </summary>
        private static void WriteStepDetails(StreamWriter writer, RunResult result)
        {
            writer.WriteLine("【详细步骤记录】");
            writer.WriteLine();
            
            // 表头
            writer.WriteLine("┌────┬─────────────────────────────────────────────────────────────────────────────┐");
            writer.WriteLine("│序号│ 步骤详情                                                                    │");
            writer.WriteLine("├────┼─────────────────────────────────────────────────────────────────────────────┤");
            
            for (int i = 0; i < result.StepLogs.Length; i++)
            {
                var step = result.StepLogs[i];
                // Any status without a matching arm, including an unset default, gets the
                // question-mark icon.
                var statusIcon = step.Status switch
                {
                    StepStatus.Success => "✅",
                    StepStatus.Failed => "❌",
                    StepStatus.Skipped => "⏭️",
                    StepStatus.Warning => "⚠️",
                    _ => "❓"
                };
                
                // Taken from StepLog.Duration, EndTime minus StartTime, and printed rounded to
                // whole milliseconds.
                var duration = step.Duration.TotalMilliseconds;
                
                // 序号和状态
                writer.WriteLine($"│{step.Index,3} │ {statusIcon} [{step.Type}] {step.Name}");
                
                // 详细参数
                if (!string.IsNullOrEmpty(step.Detail))
                {
                    writer.WriteLine($"│    │    📝 {step.Detail}");
                }
                
                // 结果
                if (!string.IsNullOrEmpty(step.Result))
                {
                    writer.WriteLine($"│    │    📊 结果: {step.Result}");
                }
                
                // 警告
                if (!string.IsNullOrEmpty(step.Warning))
                {
                    writer.WriteLine($"│    │    ⚠️ 警告: {step.Warning}");
                }
                
                // 错误
                if (step.Status == StepStatus.Failed && !string.IsNullOrEmpty(step.ErrorMessage))
                {
                    // Errors are printed only for Failed entries, so a skip reason stored in
                    // ErrorMessage does not appear here.
                    writer.WriteLine($"│    │    💥 错误: {step.ErrorMessage}");
                }
                
                // 耗时
                writer.WriteLine($"│    │    ⏱️ 耗时: {duration:F0}ms ({step.StartTime:HH:mm:ss.fff} → {step.EndTime:HH:mm:ss.fff})");
                
                // 分隔线
                if (i < result.StepLogs.Length - 1)
                {
                    // Separators go only between entries, so the closing border follows the last
                    // one directly.
                    writer.WriteLine("├────┼─────────────────────────────────────────────────────────────────────────────┤");
                }
            }
            
            writer.WriteLine("└────┴─────────────────────────────────────────────────────────────────────────────┘");
        }
        
        /// <summary>
        /// 写入详细日志页脚
        /// </summary>
        private static void WriteDetailFooter(StreamWriter writer, RunResult result)
        {
            writer.WriteLine();
            writer.WriteLine(new string('=', 80));
            writer.WriteLine();
            // DetailLogPath was set on the result by WriteDetailLog before the file was opened, so
            // the report names itself.
            writer.WriteLine($"📁 日志文件: {Path.GetFileName(result.DetailLogPath)}");
            writer.WriteLine($"📅 生成时间: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            
            // 如果有失败的步骤，输出汇总
            var failedSteps = new List<StepLog>();
            // Collects every Failed entry, including custom entries logged at Error level.
            foreach (var step in result.StepLogs)
            {
                if (step.Status == StepStatus.Failed)
                    failedSteps.Add(step);
            }
            
            if (failedSteps.Count > 0)
            {
                writer.WriteLine();
                writer.WriteLine("【失败步骤汇总】");
                writer.WriteLine(new string('-', 60));
                foreach (var step in failedSteps)
                {
                    writer.WriteLine($"  [{step.Index}] {step.Name}");
                    writer.WriteLine($"      错误: {step.ErrorMessage}");
                }
            }
        }
    }
    
    /// <summary>
    /// 单步日志
    /// </summary>
    public class StepLog
    {
        /// <summary>
        /// 1-based and shared between started steps and custom entries.
        /// </summary>
        public int Index { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public StepStatus Status { get; set; }
        public string? Detail { get; set; }    // 详细参数
        public string? Result { get; set; }    // 执行结果
        public string? ErrorMessage { get; set; }
        public string? Warning { get; set; }   // 警告信息
        
        /// <summary>
        /// For custom entries both times come from consecutive DateTime.Now calls, so this is about
        /// zero.
        /// </summary>
        public TimeSpan Duration => EndTime - StartTime;
    }
    
    /// <summary>
    /// 运行结果
    /// </summary>
    public class RunResult
    {
        public string ScriptName { get; set; } = string.Empty;
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public TimeSpan TotalDuration { get; set; }
        public int TotalSteps { get; set; }
        public int SuccessSteps { get; set; }
        public int FailedSteps { get; set; }
        public int SkippedSteps { get; set; }
        public string FinalStatus { get; set; } = string.Empty;
        public string? ErrorMessage { get; set; }
        /// <summary>
        /// Defaults to an empty array, so a result without steps can still be iterated.
        /// </summary>
        public StepLog[] StepLogs { get; set; } = new StepLog[0];
        public string? DetailLogPath { get; set; }
    }
}
