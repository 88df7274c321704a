using System.IO;
using Xunit;

namespace 图灵点击器.Tests
{
    public class DetailedLoggerTests
    {
        [Fact]
        public void RunLogCountsStepsAndListsWarningAndFailures()
        {
            var log = DetailedLogger.StartNewRun("日志计数", 3);
            log.LogStepStart("按钮.png", "图像");
            log.LogStepSuccess("单击 (10, 20)");
            log.LogStepStart("确认.png", "图像");
            log.LogStepFailure("未找到图像");
            log.LogStepStart("跳出循环", "跳出循环");
            log.LogStepSkipped("不在循环内");
            log.AddCustomLog("阈值过低", LogLevel.Warning);

            var result = log.Complete("完成");
            string text = File.ReadAllText(result.DetailLogPath!);

            Assert.Equal((4, 1, 1, 1), (result.TotalSteps, result.SuccessSteps, result.FailedSteps, result.SkippedSteps));
            Assert.Contains("【脚本名称】: 日志计数", text);
            Assert.Contains("【最终状态】: ✅ 执行成功", text);
            Assert.Contains($"│ 总步骤数      │ {4,10}", text);
            Assert.Contains($"│ 失败步骤      │ {1,10}", text);
            Assert.Contains($"│ 成功率        │ {"25.0",10}%", text);
            Assert.Contains("│  4 │ ⚠️ [INFO] 阈值过低", text);
            Assert.Contains("⚠️ 警告: 阈值过低", text);
            Assert.Contains("💥 错误: 未找到图像", text);
            Assert.Contains("【失败步骤汇总】", text);
            Assert.Contains("  [2] 确认.png", text);
        }

        [Fact]
        public void CustomLogDuringStepLeavesTheStepToItsOwnResult()
        {
            var log = DetailedLogger.StartNewRun("步骤中日志", 2);
            log.LogStepStart("按钮.png", "图像");
            log.AddCustomLog("开始查找");
            log.LogStepFailure("未找到图像");
            log.LogStepStart("等待: 1000ms", "等待");
            log.LogStepSuccess();

            var steps = log.Complete("完成").StepLogs;

            Assert.Equal(new[] { 1, 2, 3 }, System.Array.ConvertAll(steps, s => s.Index));
            Assert.Equal((StepStatus.Failed, "未找到图像"), (steps[0].Status, steps[0].ErrorMessage));
            Assert.Equal((StepStatus.Success, null), (steps[1].Status, steps[1].ErrorMessage));
        }

        [Theory]
        [InlineData("已停止", null, "⏹️ 用户停止")]
        [InlineData("失败", "找不到图像文件", "❌ 执行失败 - 找不到图像文件")]
        public void RunLogHeaderShowsHowTheRunEnded(string finalStatus, string? error, string expected)
        {
            var log = DetailedLogger.StartNewRun("结束方式" + finalStatus, 1);
            log.LogStepStart("等待: 1000ms", "等待");

            var result = log.Complete(finalStatus, error);

            Assert.Contains($"【最终状态】: {expected}", File.ReadAllText(result.DetailLogPath!));
        }
    }
}
