using System;
using Xunit;

namespace 图灵点击器.Tests
{
    public class WeekDaysTests
    {
        [Fact]
        public void EachDayMapsToItsOwnFlagAndToTheRightSets()
        {
            var days = new[]
            {
                (DayOfWeek.Monday, WeekDays.Monday), (DayOfWeek.Tuesday, WeekDays.Tuesday),
                (DayOfWeek.Wednesday, WeekDays.Wednesday), (DayOfWeek.Thursday, WeekDays.Thursday),
                (DayOfWeek.Friday, WeekDays.Friday), (DayOfWeek.Saturday, WeekDays.Saturday),
                (DayOfWeek.Sunday, WeekDays.Sunday),
            };

            foreach (var (day, flag) in days)
            {
                bool weekend = day == DayOfWeek.Saturday || day == DayOfWeek.Sunday;
                Assert.Equal(flag, WeekDaysExtensions.FromDayOfWeek(day));
                Assert.True(flag.Contains(day));
                Assert.Equal(!weekend, WeekDays.Weekdays.Contains(day));
                Assert.Equal(weekend, WeekDays.Weekend.Contains(day));
                Assert.True(WeekDays.EveryDay.Contains(day));
                Assert.False(WeekDays.None.Contains(day));
            }
            Assert.False(WeekDays.Monday.Contains(DayOfWeek.Tuesday));
        }

        [Fact]
        public void WeeklyStrategyListsItsDaysFromMondayToSunday()
        {
            var strategy = new AutoStrategy
            {
                ScheduleType = StrategyScheduleType.Weekly,
                WeeklyDays = WeekDays.Sunday | WeekDays.Wednesday | WeekDays.Monday,
                WeeklyTime = new TimeSpan(9, 30, 0)
            };
            Assert.Equal("每周 周一,周三,周日 09:30", strategy.ScheduleDetailDisplay);

            strategy.WeeklyDays = WeekDays.Monday | WeekDays.Tuesday | WeekDays.Wednesday | WeekDays.Thursday | WeekDays.Friday;
            Assert.Equal("每周 工作日 09:30", strategy.ScheduleDetailDisplay);
        }
    }
}
