using System;

namespace Astrograph.Core
{
    /// <summary>
    /// Apparent geocentric positions of date in the tropical zodiac, sidereal time, houses and the
    /// moments the systems search for. Every time in and out is a Julian Day in UT; where a theory
    /// runs on dynamical time, ΔT is added inside. Angles are degrees.
    /// The Sun and the planets come from VSOP87 (Meeus, Astronomical Algorithms, ch. 25, 32, 33),
    /// the Moon from Meeus's ch. 47, nutation from ch. 22.
    /// </summary>
    public static class Ephemeris
    {
        private const double J2000 = 2451545.0;
        private const double Rad = Math.PI / 180;

        /// <summary>Into [0, 360).</summary>
        public static double Norm(double deg)
        {
            double r = deg - 360 * Math.Floor(deg / 360);
            // A tiny negative angle rounds up to exactly 360.
            return r >= 360 ? r - 360 : r;
        }

        /// <summary>a − b, the short way round: (−180, 180].</summary>
        public static double Diff(double a, double b)
        {
            double d = Norm(a - b);
            return d > 180 ? d - 360 : d;
        }

        /// <summary>
        /// Julian Day of a Gregorian date and an hour of that day, taken as they are: no zone, and
        /// the hour is not checked, so hour 24 is the next midnight.
        /// </summary>
        public static double JD(int y, int m, int d, double hour = 0)
        {
            // Fliegel and Van Flandern's day number; integer division truncates, as the formula
            // wants.
            int a = (m - 14) / 12;
            long n = 1461L * (y + 4800 + a) / 4 + 367L * (m - 2 - 12 * a) / 12
                     - 3L * ((y + 4900 + a) / 100) / 4 + d - 32075;
            return n - 0.5 + hour / 24;
        }

        /// <summary>Julian Day of the clock reading of t; its Kind is ignored.</summary>
        public static double JD(DateTime t)
        {
            // 1 January of the year 1, the first DateTime, is JD 1721425.5.
            return 1721425.5 + t.Ticks / (double)TimeSpan.TicksPerDay;
        }

        /// <summary>The date and time of a Julian Day, to the millisecond (Kind Unspecified).</summary>
        public static DateTime FromJD(double jd)
        {
            // Rounding to the millisecond keeps a whole minute from printing as the one before.
            long ms = (long)Math.Round((jd - 1721425.5) * 86400000.0);
            return new DateTime(ms * TimeSpan.TicksPerMillisecond);
        }

        /// <summary>
        /// ΔT = TD − UT in seconds for a decimal year: the polynomials of Espenak and Meeus
        /// (Five Millennium Canon of Solar Eclipses, 2006).
        /// </summary>
        public static double DeltaT(double year)
        {
            double y = year, t, u;
            if (y < -500 || y >= 2150) { u = (y - 1820) / 100; return -20 + 32 * u * u; }
            if (y < 500)
            {
                u = y / 100;
                return 10583.6 + u * (-1014.41 + u * (33.78311 + u * (-5.952053
                       + u * (-0.1798452 + u * (0.022174192 + u * 0.0090316521)))));
            }
            if (y < 1600)
            {
                u = (y - 1000) / 100;
                return 1574.2 + u * (-556.01 + u * (71.23472 + u * (0.319781
                       + u * (-0.8503463 + u * (-0.005050998 + u * 0.0083572073)))));
            }
            if (y < 1700) { t = y - 1600; return 120 + t * (-0.9808 + t * (-0.01532 + t / 7129)); }
            if (y < 1800)
            {
                t = y - 1700;
                return 8.83 + t * (0.1603 + t * (-0.0059285 + t * (0.00013336 - t / 1174000)));
            }
            if (y < 1860)
            {
                t = y - 1800;
                return 13.72 + t * (-0.332447 + t * (0.0068612 + t * (0.0041116 + t * (-0.00037436
                       + t * (0.0000121272 + t * (-0.0000001699 + t * 0.000000000875))))));
            }
            if (y < 1900)
            {
                t = y - 1860;
                return 7.62 + t * (0.5737 + t * (-0.251754 + t * (0.01680668
                       + t * (-0.0004473624 + t / 233174))));
            }
            if (y < 1920)
            {
                t = y - 1900;
                return -2.79 + t * (1.494119 + t * (-0.0598939 + t * (0.0061966 - t * 0.000197)));
            }
            if (y < 1941) { t = y - 1920; return 21.20 + t * (0.84493 + t * (-0.076100 + t * 0.0020936)); }
            if (y < 1961) { t = y - 1950; return 29.07 + t * (0.407 + t * (-1 / 233.0 + t / 2547)); }
            if (y < 1986) { t = y - 1975; return 45.45 + t * (1.067 + t * (-1 / 260.0 - t / 718)); }
            if (y < 2005)
            {
                t = y - 2000;
                return 63.86 + t * (0.3345 + t * (-0.060374 + t * (0.0017275
                       + t * (0.000651814 + t * 0.00002373599))));
            }
            if (y < 2050) { t = y - 2000; return 62.92 + t * (0.32217 + t * 0.005589); }
            u = (y - 1820) / 100;
            return -20 + 32 * u * u - 0.5628 * (2150 - y);
        }

        // Julian centuries of dynamical time from J2000.0, for a JD in UT.
        private static double Centuries(double jdUT)
        {
            double jde = jdUT + DeltaT(2000 + (jdUT - J2000) / 365.25) / 86400;
            return (jde - J2000) / 36525;
        }

        // ---------- the Sun and the planets ----------

        /// <summary>Apparent geocentric longitude of the Sun.</summary>
        public static double Sun(double jdUT)
        {
            double T = Centuries(jdUT), l, b, r, eps;
            Vsop(Vsop87.Earth, T / 10, out l, out b, out r);
            // Geocentric is heliocentric turned round; then the FK5 frame (−0.09033″), nutation,
            // and the aberration, 20.4898″ at 1 au.
            return Norm(l / Rad + 180 + (-0.09033 - 20.4898 / r) / 3600 + Nutation(T, out eps));
        }

        /// <summary>
        /// Apparent geocentric longitude of any body: the Sun, the Moon, the planets, and for the
        /// nodes the mean node (Rahu) and the point opposite (Ketu).
        /// </summary>
        public static double Lon(Body b, double jdUT)
        {
            switch (b)
            {
                case Body.Sun: return Sun(jdUT);
                case Body.Moon: return MoonLon(jdUT);
                case Body.Rahu: return MeanNode(jdUT);
                case Body.Ketu: return Norm(MeanNode(jdUT) + 180);
            }
            double T = Centuries(jdUT), tau = T / 10, l0, b0, r0, l, bt, r, eps;
            double[][][] table = b == Body.Mercury ? Vsop87.Mercury : b == Body.Venus ? Vsop87.Venus
                               : b == Body.Mars ? Vsop87.Mars : b == Body.Jupiter ? Vsop87.Jupiter
                               : Vsop87.Saturn;
            Vsop(Vsop87.Earth, tau, out l0, out b0, out r0);
            double x0 = r0 * Math.Cos(b0) * Math.Cos(l0), y0 = r0 * Math.Cos(b0) * Math.Sin(l0),
                   z0 = r0 * Math.Sin(b0), x = 0, y = 0, z = 0, delta = 0;
            // The planet is seen where it was when its light left it: three rounds of the light
            // time (0.0057755183 days per au) settle it.
            for (int i = 0; i < 3; i++)
            {
                Vsop(table, tau - 0.0057755183 * delta / 365250, out l, out bt, out r);
                x = r * Math.Cos(bt) * Math.Cos(l) - x0;
                y = r * Math.Cos(bt) * Math.Sin(l) - y0;
                z = r * Math.Sin(bt) - z0;
                delta = Math.Sqrt(x * x + y * y + z * z);
            }
            double lam = Math.Atan2(y, x), beta = Math.Atan2(z, Math.Sqrt(x * x + y * y));

            // Annual aberration (Meeus 23.2) from the Sun's true longitude and the eccentricity
            // and perihelion of the Earth's orbit.
            double sun = l0 + Math.PI, e = 0.016708634 - T * (0.000042037 + T * 0.0000001267);
            double pi = (102.93735 + T * (1.71946 + T * 0.00046)) * Rad, k = 20.49552;
            double dl = (-k * Math.Cos(sun - lam) + e * k * Math.Cos(pi - lam)) / Math.Cos(beta);
            // The FK5 frame (Meeus 32.3).
            double lp = lam - (1.397 * T + 0.00031 * T * T) * Rad;
            dl += -0.09033 + 0.03916 * (Math.Cos(lp) + Math.Sin(lp)) * Math.Tan(beta);
            return Norm(lam / Rad + dl / 3600 + Nutation(T, out eps));
        }

        /// <summary>
        /// Daily motion in degrees per day, negative when retrograde, from the longitudes an
        /// hour and a bit either side.
        /// </summary>
        public static double Speed(Body b, double jdUT)
        {
            const double h = 0.05;
            return Diff(Lon(b, jdUT + h), Lon(b, jdUT - h)) / (2 * h);
        }

        // Σ τⁿ Σ A·cos(B + C·τ) for L, B and R of one body; L is brought into [0, 2π).
        private static void Vsop(double[][][] body, double tau, out double l, out double b, out double r)
        {
            double[] v = new double[3];
            for (int c = 0; c < 3; c++)
            {
                double sum = 0, tn = 1;
                foreach (double[] s in body[c])
                {
                    double part = 0;
                    for (int i = 0; i < s.Length; i += 3) part += s[i] * Math.Cos(s[i + 1] + s[i + 2] * tau);
                    sum += part * tn;
                    tn *= tau;
                }
                v[c] = sum;
            }
            l = v[0] - 2 * Math.PI * Math.Floor(v[0] / (2 * Math.PI));
            b = v[1];
            r = v[2];
        }

        // ---------- the Moon ----------

        /// <summary>
        /// The Moon (Meeus, ch. 47): apparent longitude λ, latitude β, and the distance between
        /// the centres of the Earth and the Moon in km.
        /// </summary>
        public static void Moon(double jdUT, out double lambda, out double beta, out double distKm)
        {
            double T = Centuries(jdUT), D, M, Mp, F, eps;
            MoonArguments(T, out D, out M, out Mp, out F);
            double Lp = 218.3164477 + T * (481267.88123421 + T * (-0.0015786 + T * (1 / 538841.0 - T / 65194000)));
            double a1 = (119.75 + 131.849 * T) * Rad, a2 = (53.09 + 479264.290 * T) * Rad,
                   a3 = (313.45 + 481266.484 * T) * Rad;
            // Terms with the Sun's anomaly shrink with the Earth's eccentricity.
            double E = 1 - T * (0.002516 + T * 0.0000074);
            D *= Rad; M *= Rad; Mp *= Rad; F *= Rad; Lp *= Rad;

            double sl = 3958 * Math.Sin(a1) + 1962 * Math.Sin(Lp - F) + 318 * Math.Sin(a2), sr = 0;
            for (int i = 0; i < MoonLr.Length; i += 6)
            {
                double arg = MoonLr[i] * D + MoonLr[i + 1] * M + MoonLr[i + 2] * Mp + MoonLr[i + 3] * F;
                double f = MoonLr[i + 1] == 0 ? 1 : Math.Abs(MoonLr[i + 1]) == 1 ? E : E * E;
                sl += f * MoonLr[i + 4] * Math.Sin(arg);
                sr += f * MoonLr[i + 5] * Math.Cos(arg);
            }
            double sb = -2235 * Math.Sin(Lp) + 382 * Math.Sin(a3) + 175 * Math.Sin(a1 - F)
                        + 175 * Math.Sin(a1 + F) + 127 * Math.Sin(Lp - Mp) - 115 * Math.Sin(Lp + Mp);
            for (int i = 0; i < MoonB.Length; i += 5)
            {
                double arg = MoonB[i] * D + MoonB[i + 1] * M + MoonB[i + 2] * Mp + MoonB[i + 3] * F;
                double f = MoonB[i + 1] == 0 ? 1 : Math.Abs(MoonB[i + 1]) == 1 ? E : E * E;
                sb += f * MoonB[i + 4] * Math.Sin(arg);
            }
            // The sums are in millionths of a degree and in metres.
            lambda = Norm(Lp / Rad + sl / 1e6 + Nutation(T, out eps));
            beta = sb / 1e6;
            distKm = 385000.56 + sr / 1000;
        }

        /// <summary>Apparent geocentric longitude of the Moon.</summary>
        public static double MoonLon(double jdUT)
        {
            double lambda, beta, dist;
            Moon(jdUT, out lambda, out beta, out dist);
            return lambda;
        }

        // The Moon's mean elongation D, the Sun's mean anomaly M, the Moon's mean anomaly M′ and
        // its argument of latitude F, degrees (Meeus 47.2–47.5).
        private static void MoonArguments(double T, out double D, out double M, out double Mp, out double F)
        {
            D = 297.8501921 + T * (445267.1114034 + T * (-0.0018819 + T * (1 / 545868.0 - T / 113065000)));
            M = 357.5291092 + T * (35999.0502909 + T * (-0.0001536 + T / 24490000));
            Mp = 134.9633964 + T * (477198.8675055 + T * (0.0087414 + T * (1 / 69699.0 - T / 14712000)));
            F = 93.2720950 + T * (483202.0175233 + T * (-0.0036539 + T * (-1 / 3526000.0 + T / 863310000)));
        }

        // Mean longitude of the ascending node of the Moon's orbit (Meeus 47.7), with nutation
        // like every other apparent longitude here.
        private static double MeanNode(double jdUT)
        {
            double T = Centuries(jdUT), eps;
            return Norm(MeanNodeOf(T) + Nutation(T, out eps));
        }

        private static double MeanNodeOf(double T)
        {
            return 125.0445479 + T * (-1934.1362891 + T * (0.0020754 + T * (1 / 467441.0 - T / 60616000)));
        }

        /// <summary>Longitude of the true ascending node: the mean node and its chief periodic terms.</summary>
        public static double TrueNode(double jdUT)
        {
            double T = Centuries(jdUT), D, M, Mp, F, eps;
            MoonArguments(T, out D, out M, out Mp, out F);
            D *= Rad; M *= Rad; Mp *= Rad; F *= Rad;
            return Norm(MeanNodeOf(T) - 1.4979 * Math.Sin(2 * (D - F)) - 0.1500 * Math.Sin(M)
                        - 0.1226 * Math.Sin(2 * D) + 0.1176 * Math.Sin(2 * F)
                        - 0.0801 * Math.Sin(2 * (Mp - F)) + Nutation(T, out eps));
        }

        // ---------- moments searched for ----------

        /// <summary>The first moment at or after jdFromUT when the Sun stands at the longitude.</summary>
        public static double SunReaches(double lon, double jdFromUT)
        {
            // Start at the mean motion's estimate of the arc still to go, then correct by the
            // remaining difference; the Sun's speed varies by only a few per cent.
            double t = jdFromUT + Norm(lon - Sun(jdFromUT)) / 0.98565;
            for (int i = 0; i < 30; i++)
            {
                double step = Diff(lon, Sun(t)) / 0.98565;
                t += step;
                if (Math.Abs(step) < 1e-7) break;
            }
            return t;
        }

        /// <summary>
        /// The moment nearest the guess when the Moon stands the given elongation from the Sun:
        /// 0 new moon, 90 first quarter, 180 full moon.
        /// </summary>
        public static double Phase(double elongation, double jdGuessUT)
        {
            double t = jdGuessUT;
            for (int i = 0; i < 30; i++)
            {
                // 12.19° a day is the Moon's mean gain on the Sun.
                double step = Diff(elongation, MoonLon(t) - Sun(t)) / 12.1907;
                t += step;
                if (Math.Abs(step) < 1e-7) break;
            }
            return t;
        }

        /// <summary>The last new moon at or before the moment.</summary>
        public static double NewMoonBefore(double jdUT)
        {
            double t = Phase(0, jdUT - Norm(MoonLon(jdUT) - Sun(jdUT)) / 12.1907);
            return t > jdUT ? Phase(0, t - 29.530589) : t;
        }

        /// <summary>The first new moon after the moment.</summary>
        public static double NewMoonAfter(double jdUT)
        {
            double t = Phase(0, jdUT + (360 - Norm(MoonLon(jdUT) - Sun(jdUT))) / 12.1907);
            return t <= jdUT ? Phase(0, t + 29.530589) : t;
        }

        /// <summary>
        /// Sunrise (rise) or sunset of the local day that begins at jd0UT (local midnight in UT),
        /// when the Sun's centre stands at the altitude (−0.8333° for the upper limb with
        /// refraction). NaN when the Sun stays above or below that altitude all day.
        /// </summary>
        public static double SunRiseSet(double jd0UT, double lat, double lon, bool rise, double altDeg)
        {
            // Local mean noon falls at 12h − lon/15 UT; take the one inside the day.
            double mid = jd0UT + 0.5, f = Norm(180 - lon) / 360, g = mid + 0.5 - Math.Floor(mid + 0.5);
            double noon = mid + (f - g + 1.5) % 1 - 0.5;
            double t = noon + (rise ? -0.25 : 0.25);
            for (int i = 0; i < 10; i++)
            {
                double ra, dec;
                SunEquatorial(t, out ra, out dec);
                dec *= Rad;
                double c = (Math.Sin(altDeg * Rad) - Math.Sin(lat * Rad) * Math.Sin(dec))
                           / (Math.Cos(lat * Rad) * Math.Cos(dec));
                if (c < -1 || c > 1) return double.NaN;
                double h0 = Math.Acos(c) / Rad;
                // The Sun's hour angle turns 360° a day.
                double step = Diff(rise ? -h0 : h0, Gast(t) + lon - ra) / 360;
                t += step;
                if (Math.Abs(step) < 1e-6) break;
            }
            return t;
        }

        // Apparent right ascension and declination of the Sun, degrees; its latitude, under an
        // arc-second, is left out.
        internal static void SunEquatorial(double jdUT, out double ra, out double dec)
        {
            double eps, lam = Sun(jdUT) * Rad;
            Nutation(Centuries(jdUT), out eps);
            eps *= Rad;
            ra = Norm(Math.Atan2(Math.Cos(eps) * Math.Sin(lam), Math.Cos(lam)) / Rad);
            dec = Math.Asin(Math.Sin(eps) * Math.Sin(lam)) / Rad;
        }

        // ---------- the sky turning ----------

        /// <summary>
        /// Apparent sidereal time at Greenwich (Meeus 12.4 with the nutation in right ascension),
        /// in degrees.
        /// </summary>
        public static double Gast(double jdUT)
        {
            double d = jdUT - J2000, t = d / 36525, eps;
            double mean = 280.46061837 + 360.98564736629 * d + t * t * (0.000387933 - t / 38710000);
            double dpsi = Nutation(Centuries(jdUT), out eps);
            return Norm(mean + dpsi * Math.Cos(eps * Rad));
        }

        /// <summary>
        /// The twelve Placidus cusps, [0] the first house (the Ascendant), [9] the tenth (the
        /// Midheaven). The intermediate cusps are NaN where the circumpolar sky leaves them
        /// undefined; the Ascendant and the Midheaven are always there.
        /// </summary>
        public static double[] Placidus(double jdUT, double lat, double lon)
        {
            double eps;
            Nutation(Centuries(jdUT), out eps);
            double ramc = Norm(Gast(jdUT) + lon) * Rad, e = eps * Rad, phi = lat * Rad;
            double mc = Norm(Math.Atan2(Math.Sin(ramc), Math.Cos(ramc) * Math.Cos(e)) / Rad);
            double asc = Norm(Math.Atan2(Math.Cos(ramc),
                -(Math.Sin(ramc) * Math.Cos(e) + Math.Tan(phi) * Math.Sin(e))) / Rad);
            double c11 = Cusp(ramc, e, phi, 1, true), c12 = Cusp(ramc, e, phi, 2, true),
                   c2 = Cusp(ramc, e, phi, 1, false), c3 = Cusp(ramc, e, phi, 2, false);
            return new[] { asc, c2, c3, Norm(mc + 180), Norm(c11 + 180), Norm(c12 + 180),
                           Norm(asc + 180), Norm(c2 + 180), Norm(c3 + 180), mc, c11, c12 };
        }

        // An eastern Placidus cusp: the ecliptic point that has gone k thirds of its diurnal
        // semi-arc from the Midheaven (above), or k thirds of its nocturnal semi-arc beyond the
        // horizon towards the lower meridian (below). Found by repeating: the point's right
        // ascension gives its declination, that its semi-arc, that a better right ascension.
        private static double Cusp(double ramc, double e, double phi, int k, bool above)
        {
            double ra = ramc + (above ? k : 3 + k) * 30 * Rad;
            for (int i = 0; i < 50; i++)
            {
                double dec = Math.Atan(Math.Tan(e) * Math.Sin(ra));
                double dsa = Math.Acos(-Math.Tan(phi) * Math.Tan(dec));
                double next = ramc + (above ? k * dsa / 3 : dsa + k * (Math.PI - dsa) / 3);
                if (double.IsNaN(next)) return double.NaN;
                bool done = Math.Abs(next - ra) < 1e-10;
                ra = next;
                if (done) break;
            }
            return Norm(Math.Atan2(Math.Sin(ra), Math.Cos(ra) * Math.Cos(e)) / Rad);
        }

        // ---------- the sidereal zodiac ----------

        /// <summary>
        /// The Lahiri (Chitrapaksha) ayanamsa: the tropical longitude of Spica, less 180°, so
        /// that Spica stands at 0° Libra. Spica's place at J2000.0 and its proper motion are
        /// carried to the ecliptic and equinox of date (Meeus 21.5–21.7), with nutation, so that
        /// apparent longitudes less the ayanamsa are free of it.
        /// </summary>
        public static double Ayanamsa(double jdUT)
        {
            double t = Centuries(jdUT), eps;
            // Spica, J2000.0 ecliptic: 203.8413578°, −2.0544887°; proper motion −2.80″ and −4.42″ a
            // century.
            double lam = (203.8413578 - 2.80 * t / 3600) * Rad, beta = (-2.0544887 - 4.42 * t / 3600) * Rad;
            double eta = (47.0029 - t * (0.03302 - t * 0.00006)) * t / 3600 * Rad;
            double pi = (174.876384 - (869.8089 - 0.03536 * t) * t / 3600) * Rad;
            double p = (5029.0966 + t * (1.11113 - t * 0.000006)) * t / 3600;
            double a = Math.Cos(eta) * Math.Cos(beta) * Math.Sin(pi - lam) - Math.Sin(eta) * Math.Sin(beta);
            double b = Math.Cos(beta) * Math.Cos(pi - lam);
            return Norm(p + (pi - Math.Atan2(a, b)) / Rad + Nutation(t, out eps) - 180);
        }

        // ---------- nutation ----------

        // Nutation in longitude Δψ in degrees (Meeus, ch. 22); eps is the true obliquity of the
        // ecliptic, the mean (22.2) plus the nutation in obliquity.
        private static double Nutation(double T, out double eps)
        {
            double D = (297.85036 + T * (445267.111480 + T * (-0.0019142 + T / 189474))) * Rad;
            double M = (357.52772 + T * (35999.050340 + T * (-0.0001603 - T / 300000))) * Rad;
            double Mp = (134.96298 + T * (477198.867398 + T * (0.0086972 + T / 56250))) * Rad;
            double F = (93.27191 + T * (483202.017538 + T * (-0.0036825 + T / 327270))) * Rad;
            double O = (125.04452 + T * (-1934.136261 + T * (0.0020708 + T / 450000))) * Rad;
            double psi = 0, de = 0;
            for (int i = 0; i < Nut.Length; i += 9)
            {
                double arg = Nut[i] * D + Nut[i + 1] * M + Nut[i + 2] * Mp + Nut[i + 3] * F + Nut[i + 4] * O;
                psi += (Nut[i + 5] + Nut[i + 6] * T) * Math.Sin(arg);
                de += (Nut[i + 7] + Nut[i + 8] * T) * Math.Cos(arg);
            }
            // The coefficients are in units of 0.0001″.
            eps = 23.4392911111 + T * (-46.8150 + T * (-0.00059 + T * 0.001813)) / 3600 + de / 3.6e7;
            return psi / 3.6e7;
        }

        // ---------- tables (Meeus, Astronomical Algorithms, 2nd ed.) ----------

        // Table 47.A: multiples of D, M, M′, F; the sine coefficient of the longitude (10⁻⁶°) and
        // the cosine coefficient of the distance (10⁻³ km).
        private static readonly int[] MoonLr = {
            0, 0, 1, 0, 6288774, -20905355, 2, 0, -1, 0, 1274027, -3699111,
            2, 0, 0, 0, 658314, -2955968, 0, 0, 2, 0, 213618, -569925,
            0, 1, 0, 0, -185116, 48888, 0, 0, 0, 2, -114332, -3149,
            2, 0, -2, 0, 58793, 246158, 2, -1, -1, 0, 57066, -152138,
            2, 0, 1, 0, 53322, -170733, 2, -1, 0, 0, 45758, -204586,
            0, 1, -1, 0, -40923, -129620, 1, 0, 0, 0, -34720, 108743,
            0, 1, 1, 0, -30383, 104755, 2, 0, 0, -2, 15327, 10321,
            0, 0, 1, 2, -12528, 0, 0, 0, 1, -2, 10980, 79661,
            4, 0, -1, 0, 10675, -34782, 0, 0, 3, 0, 10034, -23210,
            4, 0, -2, 0, 8548, -21636, 2, 1, -1, 0, -7888, 24208,
            2, 1, 0, 0, -6766, 30824, 1, 0, -1, 0, -5163, -8379,
            1, 1, 0, 0, 4987, -16675, 2, -1, 1, 0, 4036, -12831,
            2, 0, 2, 0, 3994, -10445, 4, 0, 0, 0, 3861, -11650,
            2, 0, -3, 0, 3665, 14403, 0, 1, -2, 0, -2689, -7003,
            2, 0, -1, 2, -2602, 0, 2, -1, -2, 0, 2390, 10056,
            1, 0, 1, 0, -2348, 6322, 2, -2, 0, 0, 2236, -9884,
            0, 1, 2, 0, -2120, 5751, 0, 2, 0, 0, -2069, 0,
            2, -2, -1, 0, 2048, -4950, 2, 0, 1, -2, -1773, 4130,
            2, 0, 0, 2, -1595, 0, 4, -1, -1, 0, 1215, -3958,
            0, 0, 2, 2, -1110, 0, 3, 0, -1, 0, -892, 3258,
            2, 1, 1, 0, -810, 2616, 4, -1, -2, 0, 759, -1897,
            0, 2, -1, 0, -713, -2117, 2, 2, -1, 0, -700, 2354,
            2, 1, -2, 0, 691, 0, 2, -1, 0, -2, 596, 0,
            4, 0, 1, 0, 549, -1423, 0, 0, 4, 0, 537, -1117,
            4, -1, 0, 0, 520, -1571, 1, 0, -2, 0, -487, -1739,
            2, 1, 0, -2, -399, 0, 0, 0, 2, -2, -381, -4421,
            1, 1, 1, 0, 351, 0, 3, 0, -2, 0, -340, 0,
            4, 0, -3, 0, 330, 0, 2, -1, 2, 0, 327, 0,
            0, 2, 1, 0, -323, 1165, 1, 1, -1, 0, 299, 0,
            2, 0, 3, 0, 294, 0, 2, 0, -1, -2, 0, 8752,
        };

        // Table 47.B: multiples of D, M, M′, F; the sine coefficient of the latitude (10⁻⁶°).
        private static readonly int[] MoonB = {
            0, 0, 0, 1, 5128122, 0, 0, 1, 1, 280602, 0, 0, 1, -1, 277693,
            2, 0, 0, -1, 173237, 2, 0, -1, 1, 55413, 2, 0, -1, -1, 46271,
            2, 0, 0, 1, 32573, 0, 0, 2, 1, 17198, 2, 0, 1, -1, 9266,
            0, 0, 2, -1, 8822, 2, -1, 0, -1, 8216, 2, 0, -2, -1, 4324,
            2, 0, 1, 1, 4200, 2, 1, 0, -1, -3359, 2, -1, -1, 1, 2463,
            2, -1, 0, 1, 2211, 2, -1, -1, -1, 2065, 0, 1, -1, -1, -1870,
            4, 0, -1, -1, 1828, 0, 1, 0, 1, -1794, 0, 0, 0, 3, -1749,
            0, 1, -1, 1, -1565, 1, 0, 0, 1, -1491, 0, 1, 1, 1, -1475,
            0, 1, 1, -1, -1410, 0, 1, 0, -1, -1344, 1, 0, 0, -1, -1335,
            0, 0, 3, 1, 1107, 4, 0, 0, -1, 1021, 4, 0, -1, 1, 833,
            0, 0, 1, -3, 777, 4, 0, -2, 1, 671, 2, 0, 0, -3, 607,
            2, 0, 2, -1, 596, 2, -1, 1, -1, 491, 2, 0, -2, 1, -451,
            0, 0, 3, -1, 439, 2, 0, 2, 1, 422, 2, 0, -3, -1, 421,
            2, 1, -1, 1, -366, 2, 1, 0, 1, -351, 4, 0, 0, 1, 331,
            2, -1, 1, 1, 315, 2, -2, 0, -1, 302, 0, 0, 1, 3, -283,
            2, 1, 1, -1, -229, 1, 1, 0, -1, 223, 1, 1, 0, 1, 223,
            0, 1, -2, -1, -220, 2, 1, -1, -1, -220, 1, 0, 1, 1, -185,
            2, -1, -2, -1, 181, 0, 1, 2, 1, -177, 4, 0, -2, -1, 176,
            4, -1, -1, -1, 166, 1, 0, 1, -1, -164, 4, 0, 1, -1, 132,
            1, 0, -1, -1, -119, 4, -1, 0, -1, 115, 2, -2, 0, 1, 107,
        };

        // Table 22.A, the terms of 0.001″ and more: multiples of D, M, M′, F, Ω; Δψ as a sine
        // coefficient and its change a century, Δε as a cosine coefficient and its change, all in
        // 0.0001″.
        private static readonly double[] Nut = {
            0, 0, 0, 0, 1, -171996, -174.2, 92025, 8.9, -2, 0, 0, 2, 2, -13187, -1.6, 5736, -3.1,
            0, 0, 0, 2, 2, -2274, -0.2, 977, -0.5, 0, 0, 0, 0, 2, 2062, 0.2, -895, 0.5,
            0, 1, 0, 0, 0, 1426, -3.4, 54, -0.1, 0, 0, 1, 0, 0, 712, 0.1, -7, 0,
            -2, 1, 0, 2, 2, -517, 1.2, 224, -0.6, 0, 0, 0, 2, 1, -386, -0.4, 200, 0,
            0, 0, 1, 2, 2, -301, 0, 129, -0.1, -2, -1, 0, 2, 2, 217, -0.5, -95, 0.3,
            -2, 0, 1, 0, 0, -158, 0, 0, 0, -2, 0, 0, 2, 1, 129, 0.1, -70, 0,
            0, 0, -1, 2, 2, 123, 0, -53, 0, 2, 0, 0, 0, 0, 63, 0, 0, 0,
            0, 0, 1, 0, 1, 63, 0.1, -33, 0, 2, 0, -1, 2, 2, -59, 0, 26, 0,
            0, 0, -1, 0, 1, -58, -0.1, 32, 0, 0, 0, 1, 2, 1, -51, 0, 27, 0,
            -2, 0, 2, 0, 0, 48, 0, 0, 0, 0, 0, -2, 2, 1, 46, 0, -24, 0,
            2, 0, 0, 2, 2, -38, 0, 16, 0, 0, 0, 2, 2, 2, -31, 0, 13, 0,
            0, 0, 2, 0, 0, 29, 0, 0, 0, -2, 0, 1, 2, 2, 29, 0, -12, 0,
            0, 0, 0, 2, 0, 26, 0, 0, 0, -2, 0, 0, 2, 0, -22, 0, 0, 0,
            0, 0, -1, 2, 1, 21, 0, -10, 0, 0, 2, 0, 0, 0, 17, -0.1, 0, 0,
            2, 0, -1, 0, 1, 16, 0, -8, 0, -2, 2, 0, 2, 2, -16, 0.1, 7, 0,
            0, 1, 0, 0, 1, -15, 0, 9, 0, -2, 0, 1, 0, 1, -13, 0, 7, 0,
            0, -1, 0, 0, 1, -12, 0, 6, 0, 0, 0, 2, -2, 0, 11, 0, 0, 0,
            2, 0, -1, 2, 1, -10, 0, 5, 0,
        };
    }
}
