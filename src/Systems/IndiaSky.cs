using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Astrograph.Core;

namespace Astrograph.Systems
{
    /// <summary>
    /// The sky of the Indian chapters (Vimshottari, Nava Tara, Panchanga): the sidereal Sun and
    /// Moon by the Lahiri ayanamsa, the twenty-seven nakshatras and their dasha lords, the times a
    /// measure enters and leaves its span, and the readers and drawing helpers the three share.
    /// All times are Julian days in UT; local times are UT plus the moment's zone.
    /// </summary>
    public static class IndiaSky
    {
        /// <summary>The Vimshottari lords in dasha order; nakshatra n is ruled by DashaOrder[n % 9].</summary>
        public static readonly Body[] DashaOrder =
        {
            Body.Ketu, Body.Venus, Body.Sun, Body.Moon, Body.Mars, Body.Rahu, Body.Jupiter, Body.Saturn, Body.Mercury
        };

        /// <summary>The years of each lord in DashaOrder; they sum to the circle of 120.</summary>
        public static readonly int[] DashaYears = { 7, 20, 6, 10, 7, 18, 16, 19, 17 };

        public static readonly string[] Nakshatras =
        {
            "Ashwini", "Bharani", "Krittika", "Rohini", "Mrigashira", "Ardra", "Punarvasu", "Pushya", "Ashlesha",
            "Magha", "Purva Phalguni", "Uttara Phalguni", "Hasta", "Chitra", "Swati", "Vishakha", "Anuradha", "Jyeshtha",
            "Mula", "Purva Ashadha", "Uttara Ashadha", "Shravana", "Dhanishtha", "Shatabhisha", "Purva Bhadrapada",
            "Uttara Bhadrapada", "Revati"
        };

        /// <summary>
        /// The names for narrow places (table cells, the labels of the wheel); NavaTara reads a
        /// star typed by hand against both lists, so each short name must stay unique.
        /// </summary>
        public static readonly string[] NakshatrasShort =
        {
            "Ashwini", "Bharani", "Krittika", "Rohini", "Mrigashira", "Ardra", "Punarvasu", "Pushya", "Ashlesha",
            "Magha", "P. Phalguni", "U. Phalguni", "Hasta", "Chitra", "Swati", "Vishakha", "Anuradha", "Jyeshtha",
            "Mula", "P. Ashadha", "U. Ashadha", "Shravana", "Dhanishtha", "Shatabhisha", "P. Bhadra",
            "U. Bhadra", "Revati"
        };

        /// <summary>The span of one nakshatra, 13°20′.</summary>
        public const double Span = 360.0 / 27;

        // ---- the sidereal sky ----

        public static double MoonSid(double jd) { return Ephemeris.Norm(Ephemeris.MoonLon(jd) - Ephemeris.Ayanamsa(jd)); }
        public static double SunSid(double jd) { return Ephemeris.Norm(Ephemeris.Sun(jd) - Ephemeris.Ayanamsa(jd)); }
        /// <summary>Moon − Sun; the ayanamsa cancels, so it is the same in both zodiacs.</summary>
        public static double Elongation(double jd) { return Ephemeris.Norm(Ephemeris.MoonLon(jd) - Ephemeris.Sun(jd)); }
        /// <summary>The sidereal Sun plus the sidereal Moon, whose 27 spans are the yogas.</summary>
        public static double YogaSum(double jd) { return Ephemeris.Norm(SunSid(jd) + MoonSid(jd)); }

        /// <summary>
        /// The moment near jd at which the angle f reaches target. f grows by about degPerDay a
        /// day; each step moves by the remaining angle at that rate, which converges because the
        /// true rate never strays far from it. The remainder is taken the short way round the
        /// circle, so a target of 360 and one of 0 are the same.
        /// </summary>
        public static double Solve(Func<double, double> f, double target, double jd, double degPerDay)
        {
            double t = jd;
            for (int i = 0; i < 60; i++)
            {
                double d = Ephemeris.Diff(target, f(t));
                t += d / degPerDay;
                // A hundred-thousandth of a degree is under a second of the Moon's motion.
                if (Math.Abs(d) < 1e-5) break;
            }
            return t;
        }

        /// <summary>
        /// When f entered and left the span start … start + width that it is in at jd. Both ends
        /// are solved from jd itself, so from ≤ jd ≤ to while the span is under half a circle.
        /// </summary>
        public static void Bounds(Func<double, double> f, double start, double width, double jd, double degPerDay,
            out double from, out double to)
        {
            from = Solve(f, start, jd, degPerDay);
            to = Solve(f, start + width, jd, degPerDay);
        }

        /// <summary>Local midnight starting the civil date d, as a Julian day in UT.</summary>
        public static double LocalMidnight(DateTime d, double zone)
        {
            return Ephemeris.JD(d.Year, d.Month, d.Day, 0) - zone / 24;
        }

        /// <summary>
        /// The sunrise of the civil date d at the moment's place (upper limb with refraction, as
        /// everywhere in the program); NaN where the Sun does not rise that day.
        /// </summary>
        public static double Sunrise(DateTime d, Moment m)
        {
            return Ephemeris.SunRiseSet(LocalMidnight(d, m.Zone), m.Lat, m.Lon, true, -0.8333);
        }

        // ---- nakshatras and dashas ----

        /// <summary>0 Ashwini … 26 Revati; the Min keeps a hair under 360° in Revati.</summary>
        public static int Nakshatra(double sid) { return Math.Min(26, (int)(Ephemeris.Norm(sid) / Span)); }

        /// <summary>
        /// The quarter, 1..4, of the nakshatra; counted from the nakshatra's own start so that it
        /// always agrees with Nakshatra at the boundaries.
        /// </summary>
        public static int Pada(double sid)
        {
            double s = Ephemeris.Norm(sid);
            return Math.Min(4, (int)((s - Nakshatra(s) * Span) / (Span / 4)) + 1);
        }

        public static Body Lord(int nak) { return DashaOrder[nak % 9]; }
        public static int OrderIndex(Body b) { return Array.IndexOf(DashaOrder, b); }
        public static int Years(Body b) { return DashaYears[OrderIndex(b)]; }

        // ---- text ----

        public static string Num(double v, string fmt) { return TimeLordTools.F(v, fmt); }

        /// <summary>
        /// Degrees and minutes of a whole angle, not reduced into a sign: 13°20′, 360°00′. Rounds to
        /// the minute before splitting, so 29.9999° prints as 30°00′.
        /// </summary>
        public static string Dm(double deg)
        {
            int t = (int)Math.Round(deg * 60);
            return t / 60 + "°" + (t % 60).ToString("00") + "′";
        }

        /// <summary>A sidereal longitude in its sign and as degrees of the circle: ♍ 22°11′ = 172.18°.</summary>
        public static string SidText(double sid) { return Zodiac.Short(sid) + " = " + Num(sid, "0.00") + "°"; }

        /// <summary>"13. Hasta", the way the books number the nakshatras.</summary>
        public static string NakLabel(int nak) { return (nak + 1) + ". " + Nakshatras[nak]; }

        /// <summary>"☉ Sun".</summary>
        public static string GlyphName(Body b) { return TimeLordTools.PlanetKey(b); }

        /// <summary>The body after "day of": the luminaries take the article.</summary>
        public static string OfName(Body b) { return (b == Body.Sun || b == Body.Moon ? "the " : "") + WestBookKit.Name(b); }

        /// <summary>The wall-clock time of jd in the moment's zone.</summary>
        public static DateTime Local(double jd, Moment m) { return Ephemeris.FromJD(jd + m.Zone / 24); }
        public static string Date(double jd, Moment m) { return Local(jd, m).ToString("dd.MM.yyyy"); }
        public static string Hm(double jd, Moment m) { return Local(jd, m).ToString("HH:mm"); }
        public static string DHm(double jd, Moment m) { return Local(jd, m).ToString("dd.MM HH:mm"); }

        // ---- the book ----

        public static List<string> Defs(Book b, string h3, string term) { return WestLetters.DefsOf(b, h3, term); }

        /// <summary>
        /// The definition that begins with word ("Birth", "Undertaking"), without that lead, so
        /// that it can stand as a card's text.
        /// </summary>
        public static string Part(List<string> defs, string word)
        {
            return WestBookKit.Lead(defs.FirstOrDefault(d => Book.Starts(d, word)));
        }

        /// <summary>The whole term under h3 that begins with key, for a card's title; null if none.</summary>
        public static string Term(Book b, string h3, string key)
        {
            BookBlock t = WestBookKit.Under(b, h3).FirstOrDefault(k => k.Kind == BlockKind.Term && Book.Starts(k.Text, key));
            return t != null ? t.Text : null;
        }

        /// <summary>
        /// The first table row under h3 whose first cell begins with key; rows made only of
        /// header cells never match. Null if none.
        /// </summary>
        public static List<TableCell> Row(Book b, string h3, string key)
        {
            return WestBookKit.Rows(b, h3).FirstOrDefault(r => r.Count > 0 && !r.All(c => c.Header) && Book.Starts(r[0].Text, key));
        }

        /// <summary>Every table row under h3, header rows included: a one-cell header row opens a group.</summary>
        public static IEnumerable<List<TableCell>> TableRows(Book b, string h3) { return WestBookKit.Rows(b, h3); }

        public static string Paragraph(Book b, string h3, string start) { return WestBookKit.Para(b, h3, start); }

        // ---- drawing: angles in degrees from east, clockwise on the screen, −90 at the top ----

        public static Color A(byte alpha, Color c) { return WestLetters.A(alpha, c); }

        public static Point At(double cx, double cy, double r, double deg)
        {
            // WestLetters counts compass bearings from north; east is bearing 90.
            return WestLetters.At(cx, cy, r, deg + 90);
        }

        /// <summary>
        /// A ring sector from a1 to a2. It adds exactly one Path, last among the canvas's children,
        /// which the callers take back to restyle.
        /// </summary>
        public static void Sector(Canvas c, double cx, double cy, double r1, double r2, double a1, double a2,
            Color fill, Color stroke, double thick)
        {
            WestLetters.Sector(c, cx, cy, r1, r2, a1 + 90, a2 + 90, fill, stroke);
            ((Path)c.Children[c.Children.Count - 1]).StrokeThickness = thick;
        }

        /// <summary>Text centred on At(r, deg), reading along the radius.</summary>
        public static void Radial(Canvas c, double cx, double cy, double r, double deg, string text, double size, Color color, bool bold)
        {
            Turned(c, At(cx, cy, r, deg), deg, text, size, color, bold);
        }

        /// <summary>Text centred on At(r, deg), reading along the circle.</summary>
        public static void Tangent(Canvas c, double cx, double cy, double r, double deg, string text, double size, Color color, bool bold)
        {
            Turned(c, At(cx, cy, r, deg), deg + 90, text, size, color, bold);
        }

        static void Turned(Canvas c, Point p, double angle, string text, double size, Color color, bool bold)
        {
            TextBlock t = WestLetters.Mid(c, p.X, p.Y, text, size, color, bold);
            // Text on the left half would read upside down; turned half a circle it reads the
            // same line from the other end.
            double a = ((angle % 360) + 360) % 360;
            if (a > 90 && a < 270) a -= 180;
            t.RenderTransformOrigin = new Point(.5, .5);
            t.RenderTransform = new RotateTransform(a);
        }

        public static void Halo(Canvas c, double cx, double cy, double r, Color tone) { WestLetters.Halo(c, cx, cy, r, tone); }

        /// <summary>Gives a table the width of the portrait beside it.</summary>
        public static FrameworkElement Fit(FrameworkElement e, double width) { return new Border { MinWidth = width, Child = e }; }
    }
}
