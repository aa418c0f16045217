using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Astrograph.Controls;
using Astrograph.Core;

namespace Astrograph.Systems
{
    /// <summary>
    /// Shared helpers for the service systems: Roman numerals for the signs, reading a section
    /// straight out of the flat book, and small drawing primitives.
    /// </summary>
    internal static class WestBookKit
    {
        /// <summary>Remove the emoji text/emoji variation selectors left in chart titles and symbols.</summary>
        public static string Plain(string s) => s == null ? null : s.Replace("\uFE0E", "").Replace("\uFE0F", "");

        /// <summary>
        /// Exact mode accepts either a case-blind match of the plain text or of both canonical
        /// forms; otherwise the looser Book.SameHeading decides.
        /// </summary>
        static bool H3Match(string text, string h3, bool exact)
        {
            var a = Plain(text); var b = Plain(h3);
            return exact
                ? string.Equals(a, b, StringComparison.OrdinalIgnoreCase) || string.Equals(Book.Canonical(a), Book.Canonical(b), StringComparison.OrdinalIgnoreCase)
                : Book.SameHeading(a, b);
        }

        /// <summary>The blocks under an H3, up to the next heading.</summary>
        public static List<BookBlock> Under(Book b, string h3, bool exact = false)
        {
            var list = new List<BookBlock>();
            var on = false;
            // Any H2 or H3 closes an open section, so only the first matching H3 is read; a later
            // heading with the same name is never reached.
            foreach (var k in b.Blocks)
            {
                if (k.Kind == BlockKind.H2 || k.Kind == BlockKind.H3)
                {
                    if (on) break;
                    // An H2 never opens a section, even when its text matches.
                    on = k.Kind == BlockKind.H3 && H3Match(k.Text, h3, exact);
                    continue;
                }
                if (!on) continue;
                list.Add(k);
            }
            return list;
        }

        /// <summary>The paragraphs and boxes and items under an H3.</summary>
        public static List<string> Paras(Book b, string h3, bool exact = false) =>
            Under(b, h3, exact).Where(k => k.Kind == BlockKind.Para || k.Kind == BlockKind.Lead ||
                k.Kind == BlockKind.Box || k.Kind == BlockKind.Item).Select(k => k.Text).ToList();

        /// <summary>The paragraph that begins with the given words.</summary>
        public static string Para(Book b, string h3, string start, bool exact = false) =>
            Paras(b, h3, exact).FirstOrDefault(p => p.StartsWith(start, StringComparison.OrdinalIgnoreCase));

        /// <summary>Every table row under an H3, header and group rows included.</summary>
        public static List<List<TableCell>> Rows(Book b, string h3, bool exact = false)
        {
            var list = new List<List<TableCell>>();
            foreach (var k in Under(b, h3, exact))
                if (k.Kind == BlockKind.Table && k.Rows != null) list.AddRange(k.Rows);
            return list;
        }

        /// <summary>A definition's text after a short lead ending in ". " --- the whole paragraph when there is none.</summary>
        public static string Lead(string para)
        {
            if (para == null) return null;
            var i = para.IndexOf(". ", StringComparison.Ordinal);
            // A lead only counts when ". " falls within the first 20 characters and not at the
            // start: "Mars. Drive and heat" gives "Drive and heat", while a long first sentence
            // leaves the paragraph whole.
            return i > 0 && i < 20 ? para.Substring(i + 2) : para;
        }

        /// <summary>The table row whose first cell starts with the given text, in its group.</summary>
        public static List<string> Row(Book b, string h3, string first, bool exact = false, string group = null, int column = 0)
        {
            string current = null;
            foreach (var row in Rows(b, h3, exact))
            {
                // A single header cell is a group heading; it names the group for every row after
                // it until the next one.
                if (row.Count == 1 && row[0].Header) { current = row[0].Text; continue; }
                // Header rows, and rows too short to hold the searched column, are skipped and
                // cannot match.
                if (row.All(c => c.Header) || row.Count <= column) continue;
                // With a group asked for, rows before the first group heading never match.
                if (group != null && (current == null || !Plain(current).StartsWith(Plain(group), StringComparison.OrdinalIgnoreCase))) continue;
                // The first row whose chosen cell starts with the text wins; a null result means
                // no row matched.
                if (Book.Starts(Plain(row[column].Text), Plain(first)))
                    return row.Select(c => c.Text).ToList();
            }
            return null;
        }

        /// <summary>An encyclopedia entry, by its heading and by its letters.</summary>
        public static BookEntry Find(Book b, string h3, string key, bool exact = false, string group = null)
        {
            foreach (var e in b.Entries)
            {
                if (e.H3 == null || !H3Match(e.H3, h3, exact)) continue;
                if (group != null && (e.Group == null || !Book.Starts(Plain(e.Group), Plain(group)))) continue;
                // Entries are tried in book order and the first whose key starts with the letters
                // is returned, so a short key can catch a longer entry listed earlier.
                if (Book.Starts(Plain(e.Key), Plain(key))) return e;
            }
            return null;
        }

        public static void RowCard(Reading r, List<string> row, int column, Tone tone, string title)
        {
            // A missing row, or one too short for the column, adds no card rather than failing.
            if (row != null && row.Count > column) r.Card(title, row[column], tone);
        }

        public static SolidColorBrush Brush(byte a, Color c) => new SolidColorBrush(Color.FromArgb(a, c.R, c.G, c.B));

        /// <summary>A polygon from a list of points.</summary>
        public static Polygon Poly(Canvas cv, IEnumerable<Point> pts, Color fill, byte fillA, Color stroke, byte strokeA, double thick)
        {
            var p = new Polygon { Fill = Brush(fillA, fill), Stroke = Brush(strokeA, stroke), StrokeThickness = thick };
            foreach (var pt in pts) p.Points.Add(pt);
            cv.Children.Add(p);
            return p;
        }

        public static void Dot(Canvas cv, double x, double y, double r, Color c)
        {
            var e = new Ellipse { Width = r * 2, Height = r * 2, Fill = new SolidColorBrush(c) };
            Canvas.SetLeft(e, x - r); Canvas.SetTop(e, y - r);
            cv.Children.Add(e);
        }

        /// <summary>A line of text centred on a point, with a fixed width to wrap to.</summary>
        public static void Label(Canvas cv, double cx, double top, string s, double size, Color col, double maxWidth, bool bold = false)
        {
            if (string.IsNullOrEmpty(s)) return;
            var t = new TextBlock
            {
                Text = s, FontSize = size,
                Foreground = new SolidColorBrush(col),
                FontFamily = new FontFamily(bold ? "Segoe UI Semibold, Segoe UI Symbol" : "Segoe UI, Segoe UI Symbol"),
                TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = maxWidth,
                IsHitTestVisible = false
            };
            // Measuring against the wrap width gives the wrapped block's width, so the left edge
            // keeps the text centred on cx.
            t.Measure(new Size(maxWidth, double.PositiveInfinity));
            Canvas.SetLeft(t, cx - t.DesiredSize.Width / 2); Canvas.SetTop(t, top);
            cv.Children.Add(t);
        }

        /// <summary>A soft radial glow fading out from the centre.</summary>
        public static void Halo(Canvas cv, double cx, double cy, double r, Color tone)
        {
            var h = new Ellipse
            {
                Width = r * 2, Height = r * 2, IsHitTestVisible = false,
                Fill = new RadialGradientBrush
                {
                    GradientStops = {
                        new GradientStop(Color.FromArgb(38, tone.R, tone.G, tone.B), 0),
                        new GradientStop(Color.FromArgb(0, tone.R, tone.G, tone.B), 1)
                    }
                }
            };
            Canvas.SetLeft(h, cx - r); Canvas.SetTop(h, cy - r);
            cv.Children.Add(h);
        }

        /// <summary>A body's name.</summary>
        public static string Name(Body b) => Planets.Name(b);

        /// <summary>
        /// Index 0 is empty so a sign's number 1 to 12 indexes its numeral directly.
        /// </summary>
        public static readonly string[] Roman =
            { "", "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X", "XI", "XII" };
    }
}
