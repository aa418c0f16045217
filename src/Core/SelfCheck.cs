/*
 * Run computes a fixed set of reference values and writes them as a UTF-8 text report, each beside
 * the value it is expected to match. It covers Moon, Sun and Venus positions, sidereal time, then
 * the worked birth of 10 July 1856. For that birth it gives the planets, angles, houses, sunrise
 * and sunset, the four pillars, solar terms and lunar dates, followed by Chinese lunar dates for a
 * list of Gregorian days. Nothing is asserted; comparing is left to whoever reads the file.
 */
using System;
using System.IO;
using System.Text;

namespace Astrograph.Core
{
    /// <summary>
    /// Writes the numbers the ephemeris is checked against, and recomputes the worked birth chart.
    /// </summary>
    public static class SelfCheck
    {
        public static void Run(string file)
        {
            var sb = new StringBuilder();
            // Formats a computed value against the expected one, with the gap from Ephemeris.Diff
            // multiplied by 60 to turn degrees into arc minutes. A gap of 0.01° prints as
            // "+0.60′".
            Func<double, double, string> show = (got, want) =>
                got.ToString("0.0000") + "  (expected " + want.ToString("0.0000")
                + ", Δ " + (Ephemeris.Diff(got, want) * 60).ToString("+0.00;-0.00") + "′)";

            // Meeus's worked examples: the Moon, the Sun and Venus.
            double jd = 2448724.5 - Ephemeris.DeltaT(1992.28) / 86400.0;
            // Each example date is a Julian day at 0h from which DeltaT, divided by 86400 as
            // seconds into days, is subtracted before the position functions are called.
            double lambda, beta, dist;
            Ephemeris.Moon(jd, out lambda, out beta, out dist);
            sb.AppendLine("Moon 1992-04-12: λ " + show(lambda, 133.167265) + "  β "
                + beta.ToString("0.0000") + " (expected −3.2291)  r " + dist.ToString("0")
                + " (expected 368409.7)");

            jd = 2448908.5 - Ephemeris.DeltaT(1992.78) / 86400.0;
            sb.AppendLine("Sun 1992-10-13: " + show(Ephemeris.Sun(jd), 199.90895));

            jd = 2448976.5 - Ephemeris.DeltaT(1992.97) / 86400.0;
            sb.AppendLine("Venus 1992-12-20: " + show(Ephemeris.Lon(Body.Venus, jd), 313.08102));

            // Meeus, example 12.a: apparent sidereal time at Greenwich.
            sb.AppendLine("Sidereal time 1987-04-10: " + Ephemeris.Gast(2446895.5).ToString("0.0000")
                          + " (mean 197.6932, apparent smaller by 0.0012)");

            // The worked birth chart: 10 July 1856, 44°34′ N 15°19′ E, local mean time.
            Moment m = Moment.Of(new DateTime(1856, 7, 10),
                                 (15 + 19.0 / 60) / 15,
                                 44 + 34.0 / 60,
                                 15 + 19.0 / 60,
                                 null);
            // The zone passed above is the longitude over 15, that is local mean time: 15.3167°/15
            // ≈ 1.021 h. Local midnight therefore falls near 22:59 UT on 9 July, which is the
            // expected JD 2399140.457.
            Chart c = Chart.Of(m);

            sb.AppendLine();
            sb.AppendLine("Tesla, JD " + m.JdUT.ToString("0.000") + " (expected 2399140.457), UT " + m.Utc.ToString("dd.MM.yyyy HH:mm"));
            // Expected longitudes in the order of Planets.Seven. The loop reads exactly seven
            // entries, so both arrays must stay aligned.
            double[] planets1856 = { 107.818, 194.019, 87.937, 104.848, 198.942, 8.573, 95.582 };
            for (int i = 0; i < 7; i++)
            {
                Body p = Planets.Seven[i];
                sb.AppendLine("  " + Planets.Name(p).PadRight(9) + Zodiac.Short(c[p]) + "  "
                              + show(c[p], planets1856[i])
                              + (c.Retro(p) ? "  R" : ""));
            }
            sb.AppendLine("  Asc      " + Zodiac.Short(c.Asc) + "  " + show(c.Asc, 32.857));
            sb.AppendLine("  MC       " + Zodiac.Short(c.Mc) + "  " + show(c.Mc, 286.655));
            // The chart's Rahu is printed beside Ephemeris.TrueNode for comparison; no expected
            // value is given.
            sb.AppendLine("  Rahu     " + Zodiac.Short(c[Body.Rahu]) + "  true node "
                          + Zodiac.Short(Ephemeris.TrueNode(m.JdUT)));
            sb.AppendLine("  day? " + c.Day + " (expected False)");
            sb.AppendLine("  ayanamsa " + c.Ayanamsa.ToString("0.000") + " (treatise 21.836); sidereal Moon "
                          + Zodiac.Short(c.Sid(Body.Moon)) + " (expected ♍ 22°11′); sidereal Sun "
                          + Zodiac.Short(c.Sid(Body.Sun)) + " (expected ♊ 25°59′); lagna "
                          + Zodiac.Short(c.SidAsc) + " (expected ♈ 11°01′)");

            // Placidus house cusps.
            double[] h = Ephemeris.Placidus(m.JdUT, m.Lat, m.Lon);
            // Index i of the cusp array holds house i + 1.
            sb.Append("  Placidus:");
            for (int i = 0; i < 12; i++) sb.Append(" " + (i + 1) + ":" + Zodiac.Short(h[i]));
            sb.AppendLine();

            // True solar time.
            sb.AppendLine("  true solar time " + m.TrueSolar.ToString("dd.MM HH:mm")
                          + " (expected ≈ 9.07 23:55)");

            // Sunrise and sunset, then the four pillars (八字) of the same birth.
            double riseJd = Ephemeris.SunRiseSet(Ephemeris.JD(1856, 7, 10, 0) - m.Zone / 24.0, m.Lat, m.Lon, true, -0.8333);
            // Ephemeris.JD of local midnight minus zone/24 gives the same instant in UT. Adding
            // zone/24 to the result turns it back into the local clock. The −0.8333° altitude is
            // the usual 50′ used for the Sun's rim at the horizon.
            double setJd = Ephemeris.SunRiseSet(Ephemeris.JD(1856, 7, 10, 0) - m.Zone / 24.0, m.Lat, m.Lon, false, -0.8333);
            sb.AppendLine("  sunrise 10.07 " + Ephemeris.FromJD(riseJd + m.Zone / 24.0).ToString("HH:mm")
                          + " (expected ≈ 4:25), sunset " + Ephemeris.FromJD(setJd + m.Zone / 24.0).ToString("HH:mm"));
            // Printed in the order year, month, day, hour, matching the expected four stem-branch
            // pairs.
            int[] bz = China.Pillars(m);
            sb.AppendLine("  pillars " + China.GanZhi(bz[0]) + " " + China.GanZhi(bz[1]) + " "
                          + China.GanZhi(bz[2]) + " " + China.GanZhi(bz[3]) + " (expected 丙辰 乙未 甲午 甲子)");
            // TermMoment results are Julian days and are printed as UT, not local time.
            sb.AppendLine("  立春 1856: " + Ephemeris.FromJD(China.TermMoment(1856, 2)).ToString("dd.MM.yyyy HH:mm")
                          + " UT (expected 04.02.1856 13:48)");
            sb.AppendLine("  小暑 1856: " + Ephemeris.FromJD(China.TermMoment(1856, 12)).ToString("dd.MM.yyyy HH:mm")
                          + " UT (expected 07.07.1856 00:13)");
            sb.AppendLine("  立秋 1856: " + Ephemeris.FromJD(China.TermMoment(1856, 14)).ToString("dd.MM.yyyy HH:mm")
                          + " UT (expected 07.08.1856 09:45)");

            // The new moon before the birth, and the lunar date in China and in Japan.
            double nm = Ephemeris.NewMoonBefore(m.JdUT);
            // The last figure is the gap in days between the new moon and the birth.
            sb.AppendLine("  new moon before birth " + Ephemeris.FromJD(nm).ToString("dd.MM.yyyy HH:mm")
                          + " UT (expected 2 July, 7.56 days before: " + (m.JdUT - nm).ToString("0.00") + ")");
            // Lunar takes a civil date and an hour offset. The China and Japan offsets for 1856
            // come from their own methods, and only the Chinese result has an expected value.
            LunarDate lunarChina = China.Lunar(new DateTime(1856, 7, 10), China.ChinaZone(1856));
            sb.AppendLine("  lunar date (China) " + lunarChina.Year + ", " + lunarChina
                          + " (expected 6th month, 9th day 1856)");
            LunarDate lunarJp = China.Lunar(new DateTime(1856, 7, 10), China.JapanZone(1856));
            sb.AppendLine("  lunar date (Japan) " + lunarJp.Year + ", " + lunarJp);

            // Chinese lunar dates at UTC+8, leap months included, with the day's stem and branch.
            foreach (string s in new[] { "2023-01-22", "2023-03-22", "2023-04-20", "2020-05-23", "2020-06-21", "2024-02-10", "2033-12-22", "1943-01-07", "2025-07-25", "2025-08-23" })
            {
                DateTime g = DateTime.Parse(s);
                // A fixed UTC+8. A leap month is marked with the 閏 prefix.
                LunarDate L = China.Lunar(g, 8);
                sb.AppendLine("  " + s + " → " + L.Year + " " + (L.Leap ? "閏" : "") + L.Month + "/" + L.Day
                              + "  day " + China.GanZhi(China.DayIndex(g)));
            }
            // Expectations cover nine of the ten dates; 1943-01-07 has none.
            sb.AppendLine("  (expected: 2023-01-22 → 2023 1/1; 2023-03-22 → 閏2/1; 2023-04-20 → 3/1; 2020-05-23 → 閏4/1; 2020-06-21 → 5/1; 2024-02-10 → 2024 1/1; 2033-12-22 → 閏11/1; 2025-07-25 → 閏6/1; 2025-08-23 → 7/1)");

            // Replaces any existing file at that path.
            File.WriteAllText(file, sb.ToString(), Encoding.UTF8);
        }
    }
}
