using System;
using System.Globalization;

namespace Astrograph.Core
{
    /// <summary>
    /// A moment at a place: the clock reading there, its zone, and the Julian Day in UT that the
    /// ephemeris works from. Only the fields are stored; everything else is computed from them,
    /// since moments are also built field by field.
    /// </summary>
    public sealed class Moment
    {
        /// <summary>The wall-clock time at the place in <see cref="Zone"/> (mean time when LMT).</summary>
        public DateTime Local;
        public double JdUT;
        /// <summary>Hours east of UT; with LMT, the longitude / 15.</summary>
        public double Zone;
        /// <summary>Degrees, north and east positive.</summary>
        public double Lat, Lon;
        public string Place;
        /// <summary>The zone was typed as LMT, local mean time.</summary>
        public bool IsLmt;

        public DateTime Utc { get { return Ephemeris.FromJD(JdUT); } }

        /// <summary>Local apparent solar time: the mean time of the longitude and the equation of time.</summary>
        public DateTime TrueSolar
        {
            get { return Ephemeris.FromJD(JdUT + Lon / 360 + EquationOfTime(JdUT) / 1440); }
        }

        /// <summary>"LMT", "UTC", "UTC+3", "UTC−5", "UTC+5:30".</summary>
        public string ZoneText
        {
            get
            {
                if (IsLmt) return "LMT";
                int m = (int)Math.Round(Math.Abs(Zone) * 60);
                if (m == 0) return "UTC";
                return "UTC" + (Zone < 0 ? "−" : "+") + (m / 60)
                       + (m % 60 != 0 ? ":" + (m % 60).ToString("00", Zodiac.En) : "");
            }
        }

        /// <summary>A clock reading at a place, in a zone hours east of UT.</summary>
        public static Moment Of(DateTime local, double zone, double lat, double lon, string place = null)
        {
            // The reading is the place's, never the machine's: no conversion through Kind.
            return new Moment { Local = DateTime.SpecifyKind(local, DateTimeKind.Unspecified),
                                Zone = zone, Lat = lat, Lon = lon, Place = place,
                                JdUT = Ephemeris.JD(local) - zone / 24 };
        }

        /// <summary>"10.07.1856 00:00 LMT, Smiljan, 44°34′ N 15°19′ E".</summary>
        public override string ToString()
        {
            return Local.ToString("dd.MM.yyyy HH:mm", Zodiac.En) + " " + ZoneText
                   + (string.IsNullOrEmpty(Place) ? "" : ", " + Place)
                   + ", " + Angle(Lat, "N", "S") + " " + Angle(Lon, "E", "W");
        }

        private static string Angle(double v, string plus, string minus)
        {
            int m = (int)Math.Round(Math.Abs(v) * 60);
            return (m / 60) + "°" + (m % 60).ToString("00", Zodiac.En) + "′ " + (v < 0 ? minus : plus);
        }

        /// <summary>
        /// Reads a latitude or a longitude: "44°34′ N", "44 34 N", "44.57", "0°07′ W", "−0.12";
        /// seconds may follow the minutes. South and west are S, W or a minus sign (the Unicode
        /// minus too); N/S belong to a latitude, E/W to a longitude. False when unreadable or
        /// out of range.
        /// </summary>
        public static bool TryAngle(string s, bool latitude, out double deg)
        {
            deg = 0;
            string t = (s ?? "").Trim().ToUpperInvariant().Replace('−', '-').Replace(',', '.');
            if (t.Length == 0) return false;
            int sign = 1;
            // A hemisphere letter may stand after the number or before it.
            char h = char.IsLetter(t[t.Length - 1]) ? t[t.Length - 1] : char.IsLetter(t[0]) ? t[0] : ' ';
            if (h != ' ')
            {
                if (h == (latitude ? 'S' : 'W')) sign = -1;
                else if (h != (latitude ? 'N' : 'E')) return false;
                t = (t[0] == h ? t.Substring(1) : t.Substring(0, t.Length - 1)).Trim();
            }
            if (t.StartsWith("-") || t.StartsWith("+"))
            {
                // A minus and a hemisphere letter together say the same thing twice, or contradict.
                if (h != ' ') return false;
                if (t[0] == '-') sign = -1;
                t = t.Substring(1);
            }
            string[] p = t.Split(new[] { '°', 'º', '′', '\'', '″', '"', ':', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 0 || p.Length > 3) return false;
            double v = 0;
            for (int i = 0; i < p.Length; i++)
            {
                double x;
                if (!double.TryParse(p[i], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out x)) return false;
                if (i > 0 && x >= 60) return false;
                v += x / Math.Pow(60, i);
            }
            if (v > (latitude ? 90 : 180)) return false;
            deg = sign * v;
            return true;
        }

        /// <summary>
        /// Reads a time zone: "LMT" (the longitude / 15, and lmt set), or hours east of UT as
        /// "+3", "−5", "+5:30", "+03:30", "5.5", with or without "UTC"/"GMT" before them.
        /// </summary>
        public static bool TryZone(string s, double lon, out double zone, out bool lmt)
        {
            zone = 0;
            lmt = false;
            string t = (s ?? "").Trim().ToUpperInvariant().Replace('−', '-');
            if (t.Length == 0) return false;
            if (t == "LMT") { zone = lon / 15; lmt = true; return true; }
            if (t.StartsWith("UTC") || t.StartsWith("GMT")) t = t.Substring(3).Trim();
            if (t.Length == 0) return true;
            int sign = 1;
            if (t[0] == '+' || t[0] == '-')
            {
                if (t[0] == '-') sign = -1;
                t = t.Substring(1).Trim();
            }
            string[] p = t.Split(':');
            double hours;
            int min = 0;
            if (p.Length > 2
                || !double.TryParse(p[0], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out hours)
                || p.Length == 2 && (!int.TryParse(p[1], NumberStyles.None, CultureInfo.InvariantCulture, out min) || min > 59))
                return false;
            zone = sign * (hours + min / 60.0);
            return Math.Abs(zone) <= 14;
        }

        /// <summary>
        /// The equation of time in minutes: apparent less mean solar time (about −5 in July,
        /// +16 in early November). It is the true Sun's hour angle less the mean Sun's, which
        /// the UT clock keeps.
        /// </summary>
        public static double EquationOfTime(double jdUT)
        {
            double ra, dec;
            Ephemeris.SunEquatorial(jdUT, out ra, out dec);
            double meanAngle = 360 * (jdUT + 0.5 - Math.Floor(jdUT + 0.5)) - 180;
            return Ephemeris.Diff(Ephemeris.Gast(jdUT) - ra, meanAngle) * 4;
        }
    }
}
