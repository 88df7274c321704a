using System;
using System.Collections.Generic;
using System.Text.Json;
using Xunit;

namespace 图灵点击器.Tests
{
    /// <summary>
    /// AutoStrategies.json 与 .imglist：按程序保存的方式写出再读回
    /// </summary>
    public class SavedFileTests
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true };

        [Fact]
        public void StrategyListSurvivesAutoStrategiesJson()
        {
            var strategies = new List<AutoStrategy>
            {
                new AutoStrategy
                {
                    Name = "周一周五巡检",
                    ScriptPath = "Lists/巡检.imglist",
                    ScheduleType = StrategyScheduleType.Weekly,
                    WeeklyDays = WeekDays.Monday | WeekDays.Friday,
                    WeeklyTime = new TimeSpan(8, 30, 0),
                    Enabled = false
                },
                new AutoStrategy
                {
                    Name = "每两小时",
                    ScheduleType = StrategyScheduleType.Repeat,
                    RepeatInterval = 2,
                    RepeatUnit = RepeatIntervalUnit.Hours,
                    UseRepeatEndTime = true,
                    RepeatEndTime = new DateTime(2027, 1, 1, 18, 0, 0)
                }
            };

            string json = JsonSerializer.Serialize(strategies, JsonOptions);
            var loaded = JsonSerializer.Deserialize<List<AutoStrategy>>(json, JsonOptions)!;

            Assert.Contains("\"WeeklyDays\": 17", json);
            Assert.Equal(2, loaded.Count);
            Assert.Equal(strategies[0].Id, loaded[0].Id);
            Assert.Equal("巡检", loaded[0].ScriptName);
            Assert.Equal(WeekDays.Monday | WeekDays.Friday, loaded[0].WeeklyDays);
            Assert.Equal(new TimeSpan(8, 30, 0), loaded[0].WeeklyTime);
            Assert.False(loaded[0].Enabled);
            Assert.Null(loaded[0].RepeatEndTime);
            Assert.True(loaded[1].Enabled);
            Assert.Equal(RepeatIntervalUnit.Hours, loaded[1].RepeatUnit);
            Assert.Equal(new DateTime(2027, 1, 1, 18, 0, 0), loaded[1].RepeatEndTime);
            Assert.Equal("每2小时 | 结束: 2027-01-01 18:00", loaded[1].ScheduleDetailDisplay);
        }

        [Fact]
        public void TimeConditionItemSurvivesImglist()
        {
            var listData = new ImageListData
            {
                Threshold = 0.85,
                Hotkey = "Ctrl+Alt+S",
                SaveTime = new DateTime(2026, 12, 10, 9, 0, 0)
            };
            listData.Items.Add(new ImageItemData
            {
                ItemType = ItemType.TimeCondition,
                ConditionType = ConditionType.DayOfWeek,
                SelectedDays = WeekDays.Weekend,
                UseTimeOfDay = true,
                TargetHour = 21,
                TargetMinute = 5,
                TimeRangeStartTicks = new TimeSpan(22, 0, 0).Ticks,
                TimeRangeEndTicks = new TimeSpan(6, 0, 0).Ticks,
                ExecuteMode = ConditionExecuteMode.OncePerDay,
                VariableName = "HasElse",
                IsRelativePath = true
            });

            string json = JsonSerializer.Serialize(listData, JsonOptions);
            var loaded = JsonSerializer.Deserialize<ImageListData>(json)!;

            Assert.Contains("\"SelectedDays\": 96", json);
            Assert.Equal(0.85, loaded.Threshold);
            Assert.Equal("Ctrl+Alt+S", loaded.Hotkey);
            var item = Assert.Single(loaded.Items);
            Assert.Equal(ItemType.TimeCondition, item.ItemType);
            Assert.Equal(ConditionType.DayOfWeek, item.ConditionType);
            Assert.Equal(WeekDays.Weekend, item.SelectedDays);
            Assert.True(item.UseTimeOfDay);
            Assert.Equal((21, 5), (item.TargetHour, item.TargetMinute));
            Assert.Equal(new TimeSpan(22, 0, 0), new TimeSpan(item.TimeRangeStartTicks));
            Assert.Equal(new TimeSpan(6, 0, 0), new TimeSpan(item.TimeRangeEndTicks));
            Assert.Equal(ConditionExecuteMode.OncePerDay, item.ExecuteMode);
            Assert.Equal("HasElse", item.VariableName);
        }
    }
}
