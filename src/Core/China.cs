using System;
using System.Collections.Generic;
using Astrograph.Systems;

namespace Astrograph.Core
{
    /// <summary>
    /// The Chinese calendar: stems and branches, the sexagenary cycle (0 = 甲子), the 24 solar
    /// terms, the four pillars and the lunisolar date. Times are JD in UT, zones hours east.
    /// </summary>
    public static class China
    {
        /// <summary>Floored remainder, in 0..n−1 also for a negative a: Mod(−1, 12) = 11.</summary>
        public static int Mod(int a, int n)
        {
            int r = a % n;
            return r < 0 ? r + n : r;
        }

        /// <summary>The pair of the sixty as two Han characters: 0 → 甲子, 52 → 丙辰.</summary>
        public static string GanZhi(int i)
        {
            return ChinaAsk.St(i) + ChinaAsk.Br(i);
        }

        /// <summary>The pair of the sixty in pinyin: 0 → Jia-zi.</summary>
        public static string GanZhiPinyin(int i)
        {
            return StemPinyin[Mod(i, 10)] + "-" + BranchPinyin[Mod(i, 12)].ToLowerInvariant();
        }

        static readonly string[] StemPinyin = { "Jia", "Yi", "Bing", "Ding", "Wu", "Ji", "Geng", "Xin", "Ren", "Gui" };

        /// <summary>The five phases in generating order, the order of every phase index.</summary>
        public static readonly string[] Phases = ChinaAsk.PhaseNames;

        /// <summary>Stems go in pairs, yang then yin, through the phases: 甲乙 Wood … 壬癸 Water.</summary>
        public static int StemPhase(int stem)
        {
            return Mod(stem, 10) / 2;
        }

        /// <summary>The phase of each branch: 子 Water, 丑 Earth, 寅卯 Wood, 辰 Earth, 巳午 Fire, …</summary>
        public static readonly int[] BranchPhase = { 4, 2, 0, 0, 2, 1, 1, 2, 3, 3, 2, 4 };

        /// <summary>The year's place in the sixty: 4 AD was 甲子, so 1856 gives 52, 丙辰.</summary>
        public static int YearIndex(int year)
        {
            return Mod(year - 4, 60);
        }

        /// <summary>The year of the year pillar, which turns at 立春 (the Sun at 315°).</summary>
        public static int PillarYear(double jdUT)
        {
            return SolarMonths(jdUT) / 12;
        }

        /// <summary>
        /// The month pillar. Months open at the jie terms, 寅 at 315°; the stems follow the five
        /// tigers, so the 寅 month of a 甲 or 己 year is 丙寅.
        /// </summary>
        public static int MonthIndex(double jdUT)
        {
            // 12·year + k runs on by one a month; +14 puts 丙寅 (2) at k = 0 of a year ≡ 4 mod 60.
            return Mod(SolarMonths(jdUT) + 14, 60);
        }

        /// <summary>
        /// Solar months counted as 12 · pillar year + k, k = 0 for 寅 … 11 for 丑. Year and month
        /// both come from this one reading of the Sun, so they cannot disagree near 立春.
        /// </summary>
        static int SolarMonths(double jdUT)
        {
            int k = (int)(Ephemeris.Norm(Ephemeris.Sun(jdUT) - 315) / 30);
            DateTime t = Ephemeris.FromJD(jdUT);
            // The 子 and 丑 months (k = 10, 11) of January and early February still belong to the
            // year before; those of December are already in it.
            int year = t.Month <= 2 && k >= 10 ? t.Year - 1 : t.Year;
            return 12 * year + k;
        }

        /// <summary>The day of the sixty from the Julian Day Number: (jdn + 49) mod 60.</summary>
        public static int DayIndex(int jdn)
        {
            return Mod(jdn + 49, 60);
        }

        /// <summary>The day of the sixty of a civil date.</summary>
        public static int DayIndex(DateTime date)
        {
            return DayIndex(Jdn(date));
        }

        /// <summary>The Julian Day Number of a date, taken at noon so that the floor is the day.</summary>
        static int Jdn(DateTime date)
        {
            return (int)Math.Floor(Ephemeris.JD(date.Year, date.Month, date.Day, 12));
        }

        /// <summary>The double hour: 子 from 23:00 to 01:00 is 0, 丑 from 01:00 is 1, … 亥 11.</summary>
        public static int HourBranch(double hoursOfDay)
        {
            return Mod((int)Math.Floor((hoursOfDay + 1) / 2), 12);
        }

        /// <summary>
        /// The pair of the sixty with this stem and branch (both even or both odd): 丙 2 and 辰 4
        /// give 52.
        /// </summary>
        public static int Index(int stem, int branch)
        {
            // 6·stem − 5·branch is ≡ stem mod 10 and ≡ branch mod 12 when the parities match.
            return Mod(6 * stem - 5 * branch, 60);
        }

        /// <summary>
        /// The four pillars {year, month, day, hour} as indices of the sixty. Year and month turn
        /// at the terms; day and hour go by true solar time, and from 23:00 the hour 子 already
        /// opens the next day.
        /// </summary>
        public static int[] Pillars(Moment m)
        {
            DateTime tst = m.TrueSolar;
            double h = tst.TimeOfDay.TotalHours;
            int day = DayIndex(h >= 23 ? tst.Date.AddDays(1) : tst.Date);
            int hb = HourBranch(h);
            // The five rats: the 子 hour of a 甲 or 己 day is 甲子, of a 乙 or 庚 day 丙子, and so on.
            int hourStem = (day % 5) * 2 + hb;
            return new[] { YearIndex(PillarYear(m.JdUT)), MonthIndex(m.JdUT), day, Index(hourStem, hb) };
        }

        /// <summary>
        /// The lunisolar date that the calendar reckoned in the given zone gives to a civil date
        /// (the time of day is ignored). A month begins on the day of the new moon; month 11 holds
        /// the winter solstice; when 13 months run from one month 11 to the next, the first of
        /// them without a principal term is the leap month and repeats the number before it.
        /// </summary>
        public static LunarDate Lunar(DateTime date, double zone)
        {
            double z = zone / 24.0;
            int day = Jdn(date);
            int y = date.Year;
            double start = MonthHolding(Civil(TermMoment(y, 23), z), z);
            // Before this year's month 11 the date lies in the span that began a year earlier.
            if (day < Civil(start, z))
            {
                y--;
                start = MonthHolding(Civil(TermMoment(y, 23), z), z);
            }
            int endDay = Civil(MonthHolding(Civil(TermMoment(y + 1, 23), z), z), z);

            var moons = new List<double> { start };
            while (Civil(moons[moons.Count - 1], z) < endDay)
            {
                moons.Add(Ephemeris.NewMoonAfter(moons[moons.Count - 1] + 1));
            }

            int leap = -1;
            // Fourteen new moons bound thirteen months. Month 11 itself holds the solstice, so the
            // search starts with the month after it.
            if (moons.Count == 14)
            {
                for (int i = 1; i < 13 && leap < 0; i++)
                {
                    if (!HasPrincipalTerm(moons[i], moons[i + 1], z)) leap = i;
                }
            }

            int k = 0;
            while (Civil(moons[k + 1], z) <= day) k++;
            // Counted from 11: 13 is the first month of the next year, which names the year.
            int n = 11 + k - (leap >= 0 && k >= leap ? 1 : 0);
            var l = new LunarDate();
            l.Year = n > 12 ? y + 1 : y;
            l.Month = Mod(n - 1, 12) + 1;
            l.Leap = k == leap;
            l.Day = day - Civil(moons[k], z) + 1;
            l.MonthStartJd = moons[k];
            l.MonthLength = Civil(moons[k + 1], z) - Civil(moons[k], z);
            return l;
        }

        /// <summary>The Julian Day Number of the civil day, in the zone z (days east), of an instant.</summary>
        static int Civil(double jdUT, double z)
        {
            return (int)Math.Floor(jdUT + z + 0.5);
        }

        /// <summary>The new moon that opens the month holding the civil day jdn.</summary>
        static double MonthHolding(int jdn, double z)
        {
            // The last new moon before the end of that day, in UT.
            return Ephemeris.NewMoonBefore(jdn + 0.5 - z);
        }

        /// <summary>Whether a principal term (the Sun at a multiple of 30°) falls on a civil day of the month.</summary>
        static bool HasPrincipalTerm(double newMoon, double nextNewMoon, double z)
        {
            // A term earlier on the day of the new moon still counts, so the search starts at the
            // beginning of that day.
            double dayStart = Civil(newMoon, z) - 0.5 - z;
            double lon = Ephemeris.Norm(Math.Ceiling(Ephemeris.Sun(dayStart) / 30) * 30);
            return Civil(Ephemeris.SunReaches(lon, dayStart), z) < Civil(nextNewMoon, z);
        }

        /// <summary>The zone of the Chinese calendar: 120° E from 1929, Beijing mean time before.</summary>
        public static double ChinaZone(int year)
        {
            return year >= 1929 ? 8 : (116 + 25.0 / 60) / 15;
        }

        /// <summary>The zone of the Japanese calendar: 135° E from 1888, Kyoto mean time before.</summary>
        public static double JapanZone(int year)
        {
            return year >= 1888 ? 9 : (135 + 46.0 / 60) / 15;
        }

        /// <summary>The 24 solar terms from 小寒 (285°) in steps of 15°; 立春 is 2, 冬至 23.</summary>
        public static readonly string[] Terms =
        {
            "小寒", "大寒", "立春", "雨水", "惊蛰", "春分", "清明", "谷雨", "立夏", "小满", "芒种", "夏至",
            "小暑", "大暑", "立秋", "处暑", "白露", "秋分", "寒露", "霜降", "立冬", "小雪", "大雪", "冬至",
        };

        /// <summary>The English names of the terms, in the order of Terms.</summary>
        public static readonly string[] TermsEn =
        {
            "Minor Cold", "Major Cold", "Start of Spring", "Rain Water", "Awakening of Insects", "Spring Equinox",
            "Pure Brightness", "Grain Rain", "Start of Summer", "Grain Buds", "Grain in Ear", "Summer Solstice",
            "Minor Heat", "Major Heat", "Start of Autumn", "End of Heat", "White Dew", "Autumn Equinox",
            "Cold Dew", "Frost’s Descent", "Start of Winter", "Minor Snow", "Major Snow", "Winter Solstice",
        };

        /// <summary>The Sun's longitude of term n: 285° + 15°·n, so 立春 (2) is 315°.</summary>
        public static double TermLongitude(int n)
        {
            return Ephemeris.Norm(285 + 15 * n);
        }

        /// <summary>
        /// The instant (JD UT) of term n in a Gregorian year; all 24 fall inside it, from 小寒 in
        /// early January to 冬至 in late December.
        /// </summary>
        public static double TermMoment(int year, int n)
        {
            return Ephemeris.SunReaches(TermLongitude(n), Ephemeris.JD(year, 1, 1));
        }

        /// <summary>The animals of the branches, 子 Rat … 亥 Pig.</summary>
        public static readonly string[] Animals =
            { "Rat", "Ox", "Tiger", "Rabbit", "Dragon", "Snake", "Horse", "Goat", "Monkey", "Rooster", "Dog", "Pig" };

        /// <summary>The branches in pinyin.</summary>
        public static readonly string[] BranchPinyin =
            { "Zi", "Chou", "Yin", "Mao", "Chen", "Si", "Wu", "Wei", "Shen", "You", "Xu", "Hai" };
    }
}
