/*
 * Checks China's calendar arithmetic against the worked chart and known dates: floored modulo, the
 * four pillars, solar-term moments, the year and month turn at Start of Spring, and lunar dates
 * with leap months. Worked() builds the shared moment; the other tests use their own dates and
 * zones.
 */
using System;
using System.Linq;
using Astrograph.Core;
using Xunit;

namespace Astrograph.Tests
{
    public class ChinaTests
    {
        /// <summary>10.07.1856 00:00 local mean time, 44°34′ N 15°19′ E: true solar time is 23:55 of the 9th.</summary>
        static Moment Worked()
        {
            // The zone is the longitude over 15°, so 15°19′ gives about 1.0211 hours, which is
            // local mean time at that place.
            return Moment.Of(new DateTime(1856, 7, 10), (15 + 19.0 / 60) / 15, 44 + 34.0 / 60, 15 + 19.0 / 60, null);
        }

        [Fact]
        public void ModIsFlooredForNegativeNumbers()
        {
            // C#'s % would give -1 here; the floored result stays in 0..11, and a whole negative
            // multiple lands on 0.
            Assert.Equal(11, China.Mod(-1, 12));
            Assert.Equal(0, China.Mod(-60, 60));
        }

        [Fact]
        public void PillarsOfTheWorkedChartTurnTheDayAtTwentyThreeTrueSolar()
        {
            // The pillars run year, month, day, hour; at 23:55 true solar time the 子 hour has
            // begun, so the day pillar is already that of the 10th and the hour pillar is 甲子.
            int[] p = China.Pillars(Worked());
            Assert.Equal("丙辰 乙未 甲午 甲子", string.Join(" ", p.Select(China.GanZhi)));
        }

        [Theory]
        [InlineData(2, "1856-02-04 13:50")]
        [InlineData(12, "1856-07-07 00:08")]
        [InlineData(14, "1856-08-07 09:43")]
        public void TermMomentCountsFromMinorCold(int n, string utc)
        {
            // Terms count from Minor Cold as 1, so 2 is Start of Spring; the result is a Julian
            // day in UT, compared within two minutes (days × 1440).
            double got = China.TermMoment(1856, n);
            double want = Ephemeris.JD(DateTime.Parse(utc));
            Assert.True(Math.Abs(got - want) * 1440 <= 2, Ephemeris.FromJD(got).ToString("dd.MM.yyyy HH:mm"));
        }

        [Fact]
        public void YearAndMonthPillarsTurnAtStartOfSpring()
        {
            double lichun = China.TermMoment(1856, 2);
            // One hour either side of the term, as 1/24 of a day.
            double before = lichun - 1.0 / 24, after = lichun + 1.0 / 24;
            Assert.Equal(1855, China.PillarYear(before));
            Assert.Equal(1856, China.PillarYear(after));
            // 乙卯 year ends in 己丑; the 丙辰 year opens with 庚寅 by the five tigers.
            Assert.Equal("己丑", China.GanZhi(China.MonthIndex(before)));
            Assert.Equal("庚寅", China.GanZhi(China.MonthIndex(after)));
        }

        [Theory]
        [InlineData("2023-01-22", 2023, 1, false)]
        [InlineData("2023-03-22", 2023, 2, true)]
        [InlineData("2023-04-20", 2023, 3, false)]
        [InlineData("2020-05-23", 2020, 4, true)]
        [InlineData("2020-06-21", 2020, 5, false)]
        [InlineData("2024-02-10", 2024, 1, false)]
        [InlineData("2033-12-22", 2033, 11, true)]
        [InlineData("2025-07-25", 2025, 6, true)]
        [InlineData("2025-08-23", 2025, 7, false)]
        public void LunarMonthsAtUtcPlusEightWithLeapMonths(string date, int year, int month, bool leap)
        {
            // The second argument is the zone in hours; each case is the first day of a month,
            // with Leap set on a repeated month, such as 2023-03-22 opening the leap 2nd month.
            LunarDate l = China.Lunar(DateTime.Parse(date), 8);
            Assert.Equal(new object[] { year, month, 1, leap }, new object[] { l.Year, l.Month, l.Day, l.Leap });
        }

        [Fact]
        public void LunarDateBeforeTheNewYearKeepsTheOldYear()
        {
            // 7 January 1943 falls before the lunar new year, so it is still year 1942, 12th
            // month, 2nd day.
            LunarDate l = China.Lunar(new DateTime(1943, 1, 7), 8);
            Assert.Equal("1942 12/2", l.Year + " " + l.Month + "/" + l.Day);
        }

        [Fact]
        public void LunarDateOfTheWorkedChartInTheChineseZone()
        {
            // ChinaZone supplies the zone for the year, and LunarDate's ToString writes the month
            // and day as ordinals.
            LunarDate l = China.Lunar(new DateTime(1856, 7, 10), China.ChinaZone(1856));
            Assert.Equal("1856, 6th month, 9th day", l.Year + ", " + l);
        }
    }
}
