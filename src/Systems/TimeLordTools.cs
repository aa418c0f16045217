using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Astrograph.Core;

namespace Astrograph.Systems
{
    /// <summary>
    /// What the time-lord systems (Firdaria, Profections, Zodiacal Releasing) share: the two lots
    /// and the sect, ages counted from birthday to birthday, the keys of their books, book readers,
    /// and the wedges of their wheels. Angles run counter-clockwise from the east with 90° at the
    /// top.
    /// </summary>
    public static class TimeLordTools
    {
        /// <summary>A sign's name as it stands after "of" and "from"; in English the plain name.</summary>
        public static readonly string[] SignOfName = Zodiac.Names;

        // ---------------- astrology ----------------

        /// <summary>
        /// The Lots of Fortune and Spirit. By day Fortune = Asc + ☽ − ☉ and Spirit = Asc + ☉ − ☽;
        /// by night the two are swapped.
        /// </summary>
        public static void Lots(Chart c, out double fortune, out double spirit)
        {
            double moonFirst = Ephemeris.Norm(c.Asc + c[Body.Moon] - c[Body.Sun]);
            double sunFirst = Ephemeris.Norm(c.Asc + c[Body.Sun] - c[Body.Moon]);
            fortune = c.Day ? moonFirst : sunFirst;
            spirit = c.Day ? sunFirst : moonFirst;
        }

        /// <summary>
        /// Whether the planet belongs to the sect of the day: the Sun, Jupiter and Saturn do, the
        /// Moon, Venus and Mars belong to the night, and Mercury to the day when it rises before
        /// the Sun.
        /// </summary>
        public static bool Diurnal(Chart c, Body b)
        {
            if (b == Body.Mercury) return Morning(c, b);
            return b == Body.Sun || b == Body.Jupiter || b == Body.Saturn;
        }

        /// <summary>Whether the planet rises before the Sun (oriental).</summary>
        public static bool Morning(Chart c, Body b)
        {
            // The signs rise in their order, so a planet behind the Sun in longitude comes up
            // first.
            return Ephemeris.Diff(c[b], c[Body.Sun]) < 0;
        }

        // ---------------- ages and dates ----------------

        /// <summary>
        /// Completed years, counted from birthday to birthday, so that
        /// from.AddYears(n) ≤ to &lt; from.AddYears(n + 1). One born on 29 February comes of age on
        /// 28 February in a common year, as AddYears puts it.
        /// </summary>
        public static int FullYears(DateTime from, DateTime to)
        {
            int n = to.Year - from.Year;
            if (from.AddYears(n) > to) n--;
            return n;
        }

        /// <summary>The age in years: the completed years and the part of the current year.</summary>
        public static double Age(DateTime from, DateTime to)
        {
            int n = FullYears(from, to);
            DateTime a = from.AddYears(n), b = from.AddYears(n + 1);
            return n + (double)(to - a).Ticks / (b - a).Ticks;
        }

        /// <summary>
        /// The moment a given age is reached; the inverse of Age, so a whole age falls on the
        /// birthday itself.
        /// </summary>
        public static DateTime AtAge(DateTime birth, double years)
        {
            int n = (int)Math.Floor(years);
            DateTime a = birth.AddYears(n), b = birth.AddYears(n + 1);
            return a.AddTicks((long)Math.Round((years - n) * (b - a).Ticks));
        }

        public static string D(DateTime d) { return d.ToString("dd.MM.yyyy"); }

        /// <summary>"July 1866".</summary>
        public static string MonthYear(DateTime d) { return Words.Months[d.Month - 1] + " " + d.Year; }

        /// <summary>"25 years".</summary>
        public static string Years(int n) { return Words.Count(n, "year"); }

        public static string Ord(int n) { return Words.Ord(n); }

        /// <summary>A number with a point, whatever the culture of the machine.</summary>
        public static string F(double v, string fmt) { return v.ToString(fmt, Zodiac.En); }

        // ---------------- keys of the books ----------------

        public static string G(int sign) { return Zodiac.Glyphs[sign]; }

        /// <summary>"♈ Aries".</summary>
        public static string SignKey(int sign) { return Zodiac.Glyphs[sign] + " " + Zodiac.Names[sign]; }

        /// <summary>"☉ Sun".</summary>
        public static string PlanetKey(Body b) { return Planets.Glyph(b) + " " + Planets.Name(b); }

        // ---------------- book readers ----------------

        /// <summary>The paragraph of the section that begins with the given words, or null.</summary>
        public static string Para(Book b, string h3, string start) { return SinoKit.Para(b, h3, start); }

        /// <summary>
        /// All the paragraphs of the section, split like Para's; empty, never null, when the
        /// section is missing, since callers count them.
        /// </summary>
        public static string[] Paras(Book b, string h3)
        {
            string s = b.Section(h3);
            return s == null ? new string[0] : s.Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries);
        }

        public static IEnumerable<List<TableCell>> Rows(Book b, string h3) { return WestBookKit.Rows(b, h3); }

        /// <summary>
        /// Cuts an entry's text at the headings the pattern finds. Each part runs from its heading
        /// to the next one and is listed under the heading's first group; the text before the first
        /// heading is returned, or null when there is none.
        /// </summary>
        public static string SplitParts(string text, string pattern, out List<KeyValuePair<string, string>> parts)
        {
            parts = new List<KeyValuePair<string, string>>();
            if (text == null) return null;
            MatchCollection ms = Regex.Matches(text, pattern);
            for (int i = 0; i < ms.Count; i++)
            {
                // The part keeps its heading ("Early years (…)"), since the pattern may eat the
                // first letter after it.
                int end = i + 1 < ms.Count ? ms[i + 1].Index : text.Length;
                parts.Add(new KeyValuePair<string, string>(ms[i].Groups[1].Value, text.Substring(ms[i].Index, end - ms[i].Index).Trim()));
            }
            string intro = (ms.Count > 0 ? text.Substring(0, ms[0].Index) : text).Trim();
            return intro.Length > 0 ? intro : null;
        }

        // ---------------- drawing ----------------

        /// <summary>A brush of the colour with the given alpha.</summary>
        public static SolidColorBrush A(int alpha, Color c) { return WestBookKit.Brush((byte)alpha, c); }

        /// <summary>A point at an angle counter-clockwise from the east, 90° at the top.</summary>
        public static Point P(double cx, double cy, double r, double deg)
        {
            // WestLetters counts bearings clockwise from the north, which is 90° less the angle.
            return WestLetters.At(cx, cy, r, 90 - deg);
        }

        /// <summary>Text centred on the point.</summary>
        public static void C(Canvas c, Point at, string text, double size, Color color, bool bold = false, string font = null)
        {
            WestLetters.Mid(c, at.X, at.Y, text, size, color, bold, font);
        }

        public static void Halo(Canvas c, double cx, double cy, double r, Color tone) { WestBookKit.Halo(c, cx, cy, r, tone); }

        /// <summary>
        /// An annular wedge from a0 up to a1 (counter-clockwise, 90° at the top), added to the
        /// canvas and returned so that it can be lit; the stroke may be null.
        /// </summary>
        public static Path Sector(Canvas c, double cx, double cy, double r1, double r2, double a0, double a1, Brush fill, Brush stroke, double thick = 1)
        {
            // In WestLetters' clockwise bearings the wedge runs from 90 − a1 to 90 − a0. It draws
            // the path as the canvas's last child; the brushes are then set on it.
            WestLetters.Sector(c, cx, cy, r1, r2, 90 - a1, 90 - a0, Colors.Transparent);
            Path p = (Path)c.Children[c.Children.Count - 1];
            p.Fill = fill; p.Stroke = stroke; p.StrokeThickness = thick;
            return p;
        }

        /// <summary>A soft glow of the colour around the element.</summary>
        public static void Glow(UIElement e, Color c, double blur = 14)
        {
            e.Effect = new DropShadowEffect { BlurRadius = blur, ShadowDepth = 0, Color = c, Opacity = 0.8 };
        }
    }
}
