using System;
using Astrograph.Core;
using Xunit;

namespace Astrograph.Tests
{
    public class AstronomyTests
    {
        static void Near(double want, double got, double tol, string what)
        {
            Assert.True(Math.Abs(Ephemeris.Diff(got, want)) <= tol, what + ": " + got.ToString("0.000000") + ", want " + want);
        }

        // Meeus's worked examples, at JD built as SelfCheck builds them (TD less ΔT).
        [Fact]
        public void MeeusExamples()
        {
            Near(199.90606, Ephemeris.Sun(2448908.5 - Ephemeris.DeltaT(1992.78) / 86400), 0.0005, "Sun 25.b");
            Near(313.08102, Ephemeris.Lon(Body.Venus, 2448976.5 - Ephemeris.DeltaT(1992.97) / 86400), 0.0005, "Venus 33.a");
            double l, b, r;
            Ephemeris.Moon(2448724.5 - Ephemeris.DeltaT(1992.28) / 86400, out l, out b, out r);
            Near(133.167265, l, 0.0005, "Moon λ 47.a");
            Near(-3.229126, b, 0.0005, "Moon β");
            Assert.InRange(r, 368409.2, 368410.2);
            Near(197.69223, Ephemeris.Gast(2446895.5), 0.00002, "apparent sidereal time 12.a");
        }

        // The worked chart: 10.07.1856 00:00 LMT at 44°34′ N 15°19′ E.
        [Fact]
        public void WorkedChart()
        {
            Moment m = Moment.Of(new DateTime(1856, 7, 10), (15 + 19.0 / 60) / 15, 44 + 34.0 / 60, 15 + 19.0 / 60, null);
            Assert.Equal("2399140.457", m.JdUT.ToString("0.000", Zodiac.En));
            Assert.Equal("09.07.1856 22:58", m.Utc.ToString("dd.MM.yyyy HH:mm", Zodiac.En));
            // The worked positions were taken at the JD as printed, 39 s before the exact
            // 2399140.45745 (where the Ascendant is 32.858 and the MC 286.654, the treatise's).
            Moment w = new Moment { JdUT = 2399140.457, Lat = m.Lat, Lon = m.Lon };
            Chart c = Chart.Of(w);

            double[] want = { 107.814, 194.006, 88.118, 104.835, 198.947, 8.591, 95.561 };
            for (int i = 0; i < 7; i++) Near(want[i], c[Planets.Seven[i]], 0.005, Planets.Name(Planets.Seven[i]));
            Near(32.584, c.Asc, 0.005, "Asc");
            Near(286.501, c.Mc, 0.005, "MC");
            Assert.False(c.Day);
            Near(20.067, c[Body.Rahu], 0.002, "mean node");
            Near(200.067, c[Body.Ketu], 0.002, "Ketu");
            Near(21.836, c.Ayanamsa, 0.005, "ayanamsa");
            Near(85.978, c.Sid(Body.Sun), 0.008, "sidereal Sun");
            Near(172.170, c.Sid(Body.Moon), 0.008, "sidereal Moon");
            Near(10.748, c.SidAsc, 0.008, "lagna");

            double[] h = Ephemeris.Placidus(w.JdUT, w.Lat, w.Lon);
            Near(c.Asc, h[0], 1e-9, "cusp 1");
            Near(c.Mc, h[9], 1e-9, "cusp 10");

            Near(0, (m.TrueSolar - new DateTime(1856, 7, 9, 23, 55, 0)).TotalMinutes / 60, 1.0 / 60, "true solar time (h)");
            double rise = Ephemeris.SunRiseSet(Ephemeris.JD(1856, 7, 10, 0) - m.Zone / 24, m.Lat, m.Lon, true, -0.8333);
            Assert.InRange((Ephemeris.FromJD(rise + m.Zone / 24) - new DateTime(1856, 7, 10, 4, 24, 0)).TotalMinutes, -2, 2);
            double nm = Ephemeris.NewMoonBefore(m.JdUT);
            Assert.InRange((Ephemeris.FromJD(nm) - new DateTime(1856, 7, 2, 9, 31, 0)).TotalMinutes, -2, 2);
            Assert.Equal("7.56", (m.JdUT - nm).ToString("0.00", Zodiac.En));
        }

        // Searches: SunReaches goes forward (a target just passed is a year away, 360 is 0),
        // Phase takes the event nearest its guess, the new moons bracket the moment, and the Sun
        // that never sets has no sunset.
        [Fact]
        public void SearchesFindTheRightEvent()
        {
            double jd = Ephemeris.JD(2024, 3, 25);
            double sun = Ephemeris.Sun(jd);
            double ahead = Ephemeris.SunReaches(sun + 1, jd), passed = Ephemeris.SunReaches(sun - 1, jd);
            Assert.InRange(ahead - jd, 0.9, 1.1);
            Assert.InRange(passed - jd, 363, 365);
            double equinox = Ephemeris.SunReaches(360, Ephemeris.JD(2025, 1, 1));
            Assert.Equal("20.03.2025 09:01", Ephemeris.FromJD(equinox).ToString("dd.MM.yyyy HH:mm", Zodiac.En));

            double before = Ephemeris.NewMoonBefore(jd), after = Ephemeris.NewMoonAfter(jd);
            Assert.True(before <= jd && after > jd && after - before < 30);
            // The full moon of 25.03.2024 07:00 UT, from guesses a week either side.
            double full = Ephemeris.JD(2024, 3, 25, 7);
            Assert.InRange(Ephemeris.Phase(180, full - 7) - full, -0.01, 0.01);
            Assert.InRange(Ephemeris.Phase(180, full + 7) - full, -0.01, 0.01);

            Assert.True(double.IsNaN(Ephemeris.SunRiseSet(Ephemeris.JD(2024, 6, 21), 78, 15, false, -0.8333)));
            Assert.True(Ephemeris.Speed(Body.Mercury, Ephemeris.JD(2024, 4, 10)) < 0);
        }

        // Longitudes are written rounded to the minute inside the sign taken first; 360° and more
        // wrap round.
        [Fact]
        public void ZodiacWritesLongitudes()
        {
            Assert.Equal("♍ 22°11′", Zodiac.Short(172.183));
            Assert.Equal("♈ 0°00′", Zodiac.Short(360));
            Assert.Equal("♊ 30°00′", Zodiac.Short(449.9999));
            Assert.Equal(2, Zodiac.Sign(449.9999));
            Moment m = Moment.Of(new DateTime(2024, 1, 1), 3, 0, 0);
            Chart c = Chart.Of(m);
            Assert.Equal(c.WholeSignHouse(c.Asc + 30), c.WholeSignHouse(c.Asc + 390));
        }
    }
}
