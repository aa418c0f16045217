/*
 * Gives letter values to names and numbers, counts lunar days, reads a profile's time zone, looks
 * things up in a book's flat block list and draws small WPF shapes. Letter values come straight
 * from Arabic characters through Abjad, or from Latin text that LatinParts splits against one of
 * two ordered tables whose rows hold a Latin key, its equivalent letter and its number. The lunar
 * helpers count days from the new moon that Ephemeris finds before a moment, and ZoneOf supplies
 * the hour offset that LunarDay needs. Each drawing helper adds a new element to the given Canvas
 * and keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Astrograph.Controls;
using Astrograph.Core;

namespace Astrograph.Systems
{
    /// <summary>
    /// Letter values for names and numbers: the Arabic abjad, and Latin letters carried over to
    /// Greek isopsephy and to the abjad. Alongside them, the shared reading of the flat book and
    /// the small drawing helpers the chapters use.
    /// </summary>
    internal static class WestLetters
    {
        /// <summary>The abjad's letter of a character --- hamza, alef, yaa and taa marbuta.</summary>
        public static int Abjad(char c)
        {
            // Variant letter forms are folded onto their base letter before the lookup, so each of
            // them counts as that letter; a lone hamza returns 0 at once.
            switch (c)
            {
                case 'آ': case 'أ': case 'إ': case '\u0671': c = 'ا'; break;
                case 'ؤ': c = 'و'; break;
                case 'ئ': case 'ى': c = 'ي'; break;
                case 'ة': c = 'ه'; break;
                case 'ء': return 0;
            }
            // Any character not in AbjadLetters, Latin and digits included, gives -1, so callers
            // can tell "no value" apart from the hamza's 0.
            var i = AbjadLetters.IndexOf(c);
            return i < 0 ? -1 : AbjadValues[i];
        }

        /// <summary>
        /// This string and AbjadValues are parallel: each has 28 entries, and the letter at index i
        /// is worth AbjadValues[i], so the first letter is 1, the tenth 10, the eleventh 20 and the
        /// last 1000.
        /// </summary>
        public static readonly string AbjadLetters = "ابجدهوزحطيكلمنسعفصقرشتثخذضظغ";
        public static readonly int[] AbjadValues = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 20, 30, 40, 50, 60, 70, 80, 90, 100, 200, 300, 400, 500, 600, 700, 800, 900, 1000 };

        public static bool IsArabic(char c) => c >= 0x0600 && c <= 0x06FF;
        public static bool IsGreek(char c) => (c >= 0x0370 && c <= 0x03FF) || (c >= 0x1F00 && c <= 0x1FFF);
        public static bool IsLatin(char c) => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z');
        public static bool IsCyrillic(char c) => c >= 0x0400 && c <= 0x04FF;

        /// <summary>
        /// One matched piece of Latin text: the source letters in upper case, the letter from the
        /// table and its number.
        /// </summary>
        public sealed class LetterPart { public string Latin; public string Equiv; public int Value; }

        // Latin letters to the Greek of isopsephy and to the Arabic abjad. Pairs first, so that
        // th, ph, ch, ps, sh, kh, gh and dh match before their single letters.
        public static readonly object[,] GreekOfLatin = {
            {"th","θ",9},{"ph","φ",500},{"ch","χ",600},{"ps","ψ",700},
            {"a","α",1},{"b","β",2},{"c","γ",3},{"d","δ",4},{"e","ε",5},{"f","ϝ",6},
            {"g","γ",3},{"h","η",8},{"i","ι",10},{"j","ι",10},{"k","κ",20},{"l","λ",30},
            {"m","μ",40},{"n","ν",50},{"o","ο",70},{"p","π",80},{"q","ϙ",90},{"r","ρ",100},
            {"s","σ",200},{"t","τ",300},{"u","υ",400},{"v","υ",400},{"w","υυ",800},{"x","ξ",60},{"y","υ",400},{"z","ζ",7}
        };
        /// <summary>
        /// Same layout as GreekOfLatin, and likewise the two-letter keys come first, because
        /// LatinParts takes the first row that matches.
        /// </summary>
        public static readonly object[,] AbjadOfLatin = {
            {"th","ث",500},{"sh","ش",300},{"kh","خ",600},{"gh","غ",1000},{"dh","ذ",700},{"ch","ج",3},
            {"a","ا",1},{"b","ب",2},{"c","ك",20},{"d","د",4},{"e","ه",5},{"f","ف",80},
            {"g","ج",3},{"h","ح",8},{"i","ي",10},{"j","ج",3},{"k","ك",20},{"l","ل",30},
            {"m","م",40},{"n","ن",50},{"o","و",6},{"p","ب",2},{"q","ق",100},{"r","ر",200},
            {"s","س",60},{"t","ت",400},{"u","و",6},{"v","ف",80},{"w","و",6},{"x","كس",80},{"y","ي",10},{"z","ز",7}
        };

        /// <summary>
        /// Splits text into table matches from left to right; any character that is not a plain
        /// Latin letter, such as a space, digit or accented letter, is skipped and adds nothing.
        /// </summary>
        public static List<LetterPart> LatinParts(string text, object[,] table)
        {
            var list = new List<LetterPart>();
            // Matching is done on a lower-case copy, but the Latin field is cut from the original
            // text at the same position and then upper-cased.
            var lower = text.ToLowerInvariant();
            int i = 0;
            while (i < lower.Length)
            {
                if (!IsLatin(lower[i])) { i++; continue; }
                bool hit = false;
                // Rows are tried in table order, so a pair beats its single letters. "Thoth" with
                // GreekOfLatin gives TH θ 9, O ο 70, TH θ 9, a total of 88; with AbjadOfLatin the
                // same text gives 500 + 6 + 500 = 1006.
                for (int k = 0; k < table.GetLength(0); k++)
                {
                    var key = (string)table[k, 0];
                    // Compares key.Length characters starting at i; near the end of the text a
                    // two-letter key that runs past the end does not compare equal, so the
                    // single-letter row is used instead.
                    if (String.CompareOrdinal(lower, i, key, 0, key.Length) == 0)
                    {
                        list.Add(new LetterPart { Latin = text.Substring(i, key.Length).ToUpperInvariant(), Equiv = (string)table[k, 1], Value = (int)table[k, 2] });
                        i += key.Length; hit = true; break;
                    }
                }
                if (!hit) i++;
            }
            return list;
        }

        /// <summary>Decompose and drop the combining marks.</summary>
        public static string StripMarks(string s)
        {
            var sb = new StringBuilder();
            // Decomposition splits an accented letter into its base and a combining mark, so "é"
            // becomes "e" and a Greek "ά" becomes "α"; Arabic vowel marks are also non-spacing and
            // are dropped.
            var d = s.Normalize(NormalizationForm.FormD);
            for (int i = 0; i < d.Length; i++)
            {
                var c = d[i];
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
            }
            // Recomposing turns whatever is left back into single code points.
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>The day of the lunar month by the true new moons --- not by date.</summary>
        public static int LunarDay(DateTime date, double zone, out double newMoonJd)
        {
            // Hour 24 of the date is the end of the local day; subtracting zone/24 turns it into
            // Universal time, where zone is the number of hours local time is ahead of UT.
            var dayEnd = Ephemeris.JD(date.Year, date.Month, date.Day, 24) - zone / 24;
            newMoonJd = Ephemeris.NewMoonBefore(dayEnd);
            // The new moon is moved back into local time so it can be compared by calendar date.
            // The day it falls on is day 1, so a new moon at 22:00 local on the 5th makes the 5th
            // day 1 and the 6th day 2.
            var newMoonLocal = Ephemeris.FromJD(newMoonJd + zone / 24);
            return (int)(date.Date - newMoonLocal.Date).TotalDays + 1;
        }

        /// <summary>The day of the lunar month at a moment, to the hour, in true Universal time.</summary>
        public static int LunarDayAt(double jdUT, out double newMoonJd, out double age)
        {
            // Unlike LunarDay, this counts full 24-hour periods since the exact new moon rather
            // than calendar dates.
            newMoonJd = Ephemeris.NewMoonBefore(jdUT);
            age = jdUT - newMoonJd;
            // An age from 0 up to just under 1 day is day 1, and an age of 29.3 days is day 30.
            return (int)Math.Floor(age) + 1;
        }

        /// <summary>
        /// The longitude is read first because TryZone may use it for local mean time; an
        /// unreadable longitude counts as 0.
        /// </summary>
        public static double ZoneOf(Profile p, out string text)
        {
            double lon;
            if (!Moment.TryAngle(p.Text(Field.Lon.Key), false, out lon)) lon = 0;
            double zone; bool local;
            if (Moment.TryZone(p.Text(Field.Zone.Key), lon, out zone, out local))
            {
                // The text is built with the invariant culture and a true minus sign, so an offset
                // of -5.5 reads "zone UTC−5.5".
                text = local ? "local mean time at longitude " + lon.ToString("0.##", CultureInfo.InvariantCulture) + "°"
                    : "zone UTC" + (zone >= 0 ? "+" : "−") + Math.Abs(zone).ToString("0.##", CultureInfo.InvariantCulture);
                return zone;
            }
            // When no zone can be read, the offset is 0 and the text says Greenwich time.
            text = "Greenwich time";
            return 0;
        }

        // Reading a book by its flat blocks: one heading's paragraphs, and the definitions that
        // sit under one term.
        public static List<string> DefsOf(Book b, string h3, string term)
        {
            // on marks that we are inside a matching H3, and hit marks that we are under a
            // matching Term inside it; both are reset at each heading.
            var list = new List<string>();
            var on = false; var hit = false;
            foreach (var k in b.Blocks)
            {
                if (k.Kind == BlockKind.H2 || k.Kind == BlockKind.H3)
                {
                    // A heading ends the search only after something has been collected, so when a
                    // matching section gives nothing, a later H3 with the same heading can still
                    // supply the definitions.
                    if (on && list.Count > 0) break;
                    on = k.Kind == BlockKind.H3 && Book.SameHeading(k.Text, h3); hit = false; continue;
                }
                if (!on) continue;
                // A new Term after collected definitions ends the list; otherwise the term decides
                // whether the Def blocks that follow count, compared as a prefix of the term text.
                if (k.Kind == BlockKind.Term) { if (hit && list.Count > 0) break; hit = Book.Starts(k.Text, term); continue; }
                if (k.Kind == BlockKind.Def) { if (hit) list.Add(k.Text); continue; }
                // Any block that is neither a Term nor a Def, such as a paragraph or table, also
                // ends an already-collected run.
                if (hit && list.Count > 0) break;
            }
            return list;
        }

        /// <summary>
        /// Returns the first definition of the term that begins with lead, or null when none does
        /// or the term is not found.
        /// </summary>
        public static string DefOf(Book b, string h3, string term, string lead)
        {
            return DefsOf(b, h3, term).FirstOrDefault(d => Book.Starts(d, lead));
        }

        /// <summary>
        /// Takes only the first matching H3: the loop stops at the next heading of either level,
        /// and the rows of all tables in that section are joined in order.
        /// </summary>
        public static List<List<TableCell>> Rows(Book b, string h3)
        {
            var rows = new List<List<TableCell>>();
            var on = false;
            foreach (var k in b.Blocks)
            {
                if (k.Kind == BlockKind.H2 || k.Kind == BlockKind.H3)
                {
                    if (on) break;
                    on = k.Kind == BlockKind.H3 && Book.SameHeading(k.Text, h3); continue;
                }
                if (!on || k.Kind != BlockKind.Table || k.Rows == null) continue;
                rows.AddRange(k.Rows);
            }
            return rows;
        }

        /// <summary>
        /// The letter ё is folded to е on both sides before the prefix test, so either spelling
        /// matches; a null text never matches.
        /// </summary>
        public static bool Begins(string text, string prefix)
        {
            if (text == null) return false;
            return Book.Starts(text.Replace('ё', 'е').Replace('Ё', 'Е'), prefix.Replace('ё', 'е').Replace('Ё', 'Е'));
        }
        public static Color Gold { get { return Schemes.Gold; } }
        public static Color Azure { get { return Schemes.Azure; } }
        /// <summary>
        /// Unlike the other colours, which are read from Schemes each time they are used, Red is
        /// fixed here.
        /// </summary>
        public static readonly Color Red = Color.FromRgb(240, 106, 106);
        public static Color Rose { get { return Schemes.Rose; } }
        public static Color Ink { get { return Schemes.Ink; } }
        public static Color Dim { get { return Schemes.Dim; } }
        /// <summary>
        /// Keeps the colour's RGB and swaps in the given alpha.
        /// </summary>
        public static Color A(byte a, Color c) { return Color.FromArgb(a, c.R, c.G, c.B); }

        /// <summary>
        /// A null string is drawn as empty, so the caller still gets a TextBlock back.
        /// </summary>
        public static TextBlock Mid(Canvas c, double x, double y, string s, double size, Color col, bool bold = false, string font = null)
        {
            var t = new TextBlock
            {
                Text = s ?? "", FontSize = size, Foreground = new SolidColorBrush(col),
                FontFamily = new FontFamily(font ?? (bold ? "Segoe UI Semibold, Segoe UI Symbol" : "Segoe UI, Segoe UI Symbol")),
                IsHitTestVisible = false
            };
            // The text is measured with no width limit, so it stays on one line, and its measured
            // size is used to centre it on (x, y) on both axes.
            t.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(t, x - t.DesiredSize.Width / 2); Canvas.SetTop(t, y - t.DesiredSize.Height / 2);
            c.Children.Add(t); return t;
        }
        /// <summary>
        /// The centre stop has the given alpha, 38 by default, and the edge is fully transparent;
        /// hit testing is off so the halo never takes clicks.
        /// </summary>
        public static void Halo(Canvas c, double cx, double cy, double r, Color tone, byte alpha = 38)
        {
            var h = new Ellipse { Width = r * 2, Height = r * 2, IsHitTestVisible = false,
                Fill = new RadialGradientBrush { GradientStops = { new GradientStop(A(alpha, tone), 0), new GradientStop(A(0, tone), 1) } } };
            Canvas.SetLeft(h, cx - r); Canvas.SetTop(h, cy - r); c.Children.Add(h);
        }

        /// <summary>A path drawn across absolute canvas points, closed, filled and dashed on request.</summary>
        public static Path Poly(Canvas c, IList<Point> pts, Color stroke, double thick, Color? fill = null, bool closed = true, DoubleCollection dash = null)
        {
            // The first point starts the figure, so pts needs at least one entry; the figure is
            // only marked as filled when a fill colour is given.
            var fig = new PathFigure { StartPoint = pts[0], IsClosed = closed, IsFilled = fill != null };
            for (int i = 1; i < pts.Count; i++) fig.Segments.Add(new LineSegment(pts[i], true));
            var g = new PathGeometry(); g.Figures.Add(fig);
            var p = new Path { Data = g, Stroke = new SolidColorBrush(stroke), StrokeThickness = thick, StrokeLineJoin = PenLineJoin.Round };
            if (fill != null) p.Fill = new SolidColorBrush(fill.Value);
            if (dash != null) p.StrokeDashArray = dash;
            c.Children.Add(p); return p;
        }

        /// <summary>An annular wedge: an arc between two radii from a1 to a2 (degrees clockwise from north).</summary>
        public static void Sector(Canvas c, double cx, double cy, double r1, double r2, double a1, double a2, Color fill, Color? stroke = null)
        {
            // Bearings are turned so that 0° is straight up and angles grow clockwise on screen,
            // because canvas y grows downward: 0° gives (cx, cy−r) and 90° gives (cx+r, cy).
            Func<double, double, Point> at = (a, r) =>
            {
                var rd = (a - 90) * Math.PI / 180;
                return new Point(cx + r * Math.Cos(rd), cy + r * Math.Sin(rd));
            };
            // Sets the large-arc flag for spans over 180°. A wedge from 350° to 10° has a2−a1 =
            // −340, so it takes the short clockwise arc of 20°; one from 0° to 270° takes the
            // large arc.
            bool big = (a2 - a1) > 180;
            // The outline runs inner edge at a1, out to the outer radius, clockwise along the
            // outer arc to a2, back in, then counterclockwise along the inner arc to close.
            var fig = new PathFigure { StartPoint = at(a1, r1), IsClosed = true };
            fig.Segments.Add(new LineSegment(at(a1, r2), true));
            fig.Segments.Add(new ArcSegment(at(a2, r2), new Size(r2, r2), 0, big, SweepDirection.Clockwise, true));
            fig.Segments.Add(new LineSegment(at(a2, r1), true));
            fig.Segments.Add(new ArcSegment(at(a1, r1), new Size(r1, r1), 0, big, SweepDirection.Counterclockwise, true));
            var g = new PathGeometry(); g.Figures.Add(fig);
            var p = new Path { Data = g, Fill = new SolidColorBrush(fill) };
            if (stroke != null) { p.Stroke = new SolidColorBrush(stroke.Value); p.StrokeThickness = 0.8; }
            c.Children.Add(p);
        }

        /// <summary>A point at a compass bearing and radius from the centre.</summary>
        public static Point At(double cx, double cy, double r, double deg)
        {
            // Uses the same bearing convention as Sector, so points placed with At line up with
            // sector edges.
            var rd = (deg - 90) * Math.PI / 180;
            return new Point(cx + r * Math.Cos(rd), cy + r * Math.Sin(rd));
        }

        /// <summary>
        /// A die face as pips drawn on a rounded square rather than set as characters.
        /// </summary>
        public static void Die(Canvas c, double x, double y, double s, int n, Color tone)
        {
            var face = new Rectangle { Width = s, Height = s, RadiusX = s * 0.18, RadiusY = s * 0.18,
                Fill = new SolidColorBrush(A(48, tone)), Stroke = new SolidColorBrush(A(208, tone)), StrokeThickness = 1.2 };
            Canvas.SetLeft(face, x); Canvas.SetTop(face, y); c.Children.Add(face);
            // The face is split into quarters, and the pips sit on the 1u, 2u and 3u grid lines,
            // so they stay centred at any size.
            double u = s / 4;
            var pips = new List<Point>();
            var C = new Point(x + 2 * u, y + 2 * u); // centre
            var TL = new Point(x + u, y + u);        // top-left
            var TR = new Point(x + 3 * u, y + u);    // top-right
            var BL = new Point(x + u, y + 3 * u);    // bottom-left
            var BR = new Point(x + 3 * u, y + 3 * u);// bottom-right
            var ML = new Point(x + u, y + 2 * u);    // middle-left
            var MR = new Point(x + 3 * u, y + 2 * u);// middle-right
            // Odd counts take the centre; two and up the TR+BL diagonal; four and up TL+BR; six adds ML+MR.
            if (n % 2 == 1) pips.Add(C);
            // Five pips come from the centre, the TR+BL pair and the TL+BR pair; six uses the
            // three pairs without the centre; zero draws an empty face.
            if (n >= 2) { pips.Add(TR); pips.Add(BL); }
            if (n >= 4) { pips.Add(TL); pips.Add(BR); }
            if (n == 6) { pips.Add(ML); pips.Add(MR); }
            foreach (var p in pips)
            {
                var e = new Ellipse { Width = s * 0.16, Height = s * 0.16, Fill = new SolidColorBrush(Ink) };
                // Pips have a diameter of 0.16s, so shifting each one by 0.08s centres it on its
                // grid point.
                Canvas.SetLeft(e, p.X - s * .08); Canvas.SetTop(e, p.Y - s * .08); c.Children.Add(e);
            }
        }
    }
}
