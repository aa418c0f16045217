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
    /// <summary>Shared helpers for the Eastern systems: extractors that read entries, tables
    /// and paragraphs out of a book's sections, and plain canvas geometry (text, cells,
    /// arrows, halos) with a small brush helper of its own.</summary>
    static class SinoKit
    {
        /// <summary>
        /// The three phase arrays run in the same order, so one index picks a phase's glyph,
        /// display name and lower-case name alike.
        /// </summary>
        public const string PhaseHan = "木火土金水";
        public static readonly string[] PhaseNames = { "Wood", "Fire", "Earth", "Metal", "Water" };
        public static readonly string[] PhaseLower = { "wood", "fire", "earth", "metal", "water" };

        // ----- book extractors -------------------------------------------------------
        //
        // A book's section, read back as its entries in order. A paragraph or lead sets the
        // current sub-heading; a term followed by its definition makes one entry.

        public static List<SinoEntry> Entries(Book b, string h3)
        {
            var list = new List<SinoEntry>();
            bool on = false;
            string sub = null, term = null;
            foreach (var blk in b.Blocks)
            {
                bool boundary = blk.Kind == BlockKind.H2 || blk.Kind == BlockKind.H3;
                if (boundary)
                {
                    if (on) break;
                    on = blk.Kind == BlockKind.H3 && Book.SameHeading(blk.Text, h3);
                    continue;
                }
                if (!on) continue;
                // The sub-heading carries over to every entry after it until the next paragraph or
                // lead, and it stays null for entries that come before any paragraph.
                if (blk.Kind == BlockKind.Para || blk.Kind == BlockKind.Lead) sub = blk.Text;
                else if (blk.Kind == BlockKind.Term) term = blk.Text;
                else if (blk.Kind == BlockKind.Def && term != null)
                {
                    list.Add(new SinoEntry { Sub = sub, Key = term, Text = blk.Text });
                    term = null;
                }
            }
            return list;
        }

        /// <summary>The first entry of a section whose sub-heading begins with subPrefix (any
        /// sub-heading, if subPrefix is null) and whose key begins with keyPrefix. Null if
        /// not found.</summary>
        public static BookEntry Find(Book b, string h3, string subPrefix, string keyPrefix)
        {
            foreach (var e in Entries(b, h3))
            {
                // With a sub-heading prefix given, entries that have no sub-heading are skipped
                // instead of matched.
                if (subPrefix != null && (e.Sub == null || !e.Sub.StartsWith(subPrefix, StringComparison.Ordinal))) continue;
                if (e.Key.StartsWith(keyPrefix, StringComparison.Ordinal))
                    return new BookEntry { H3 = h3, Group = e.Sub, Key = e.Key, Text = e.Text };
            }
            return null;
        }

        /// <summary>First entry in a section whose key begins with keyPrefix.</summary>
        public static BookEntry Key(Book b, string h3, string keyPrefix)
            => b.In(h3).FirstOrDefault(e => e.Key.StartsWith(keyPrefix, StringComparison.Ordinal));

        /// <summary>Bare cells of the first table in a section, header rows dropped, as
        /// string[] per row.</summary>
        public static List<string[]> TableRows(Book b, string h3)
        {
            var rows = new List<string[]>();
            bool on = false;
            foreach (var blk in b.Blocks)
            {
                if (blk.Kind == BlockKind.H2 || blk.Kind == BlockKind.H3)
                {
                    if (on) break;
                    on = blk.Kind == BlockKind.H3 && Book.SameHeading(blk.Text, h3);
                }
                else if (on && blk.Kind == BlockKind.Table && blk.Rows != null)
                {
                    foreach (var r in blk.Rows)
                        if (r.Count > 0 && !r.All(c => c.Header))
                            rows.Add(r.Select(c => c.Text).ToArray());
                    // The loop stops after that first table even when the section goes on.
                    break;
                }
            }
            return rows;
        }

        /// <summary>The first paragraph of a section that begins with the given prefix.</summary>
        public static string Para(Book b, string h3, string prefix)
        {
            string s = b.Section(h3);
            if (s == null) return null;
            // Paragraphs are split on blank lines, so a paragraph holding a single line break
            // counts as one part.
            foreach (var part in s.Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries))
                if (part.StartsWith(prefix, StringComparison.Ordinal)) return part;
            return null;
        }

        /// <summary>
        /// Returns the whole section when it has no blank line, and null when the section is
        /// missing.
        /// </summary>
        public static string FirstPara(Book b, string h3)
        {
            string s = b.Section(h3);
            int i = s?.IndexOf("\n\n", StringComparison.Ordinal) ?? -1;
            return i < 0 ? s : s.Substring(0, i);
        }

        // ----- geometry --------------------------------------------------------------

        public static SolidColorBrush Br(Color c, byte a = 255)
            => new SolidColorBrush(Color.FromArgb(a, c.R, c.G, c.B));

        /// <summary>Text with its top at y: centred on x (align 1), right-anchored at x
        /// (align 2), or left-anchored at x otherwise. Segoe UI Symbol is in the font stack
        /// so planet, sign and hexagram glyphs render.</summary>
        public static TextBlock Text(Canvas c, double x, double y, string s, double size, Color col,
            int align = 1, bool bold = false, byte alpha = 255)
        {
            if (string.IsNullOrEmpty(s)) return null;
            var t = new TextBlock
            {
                Text = s, FontSize = size, Foreground = Br(col, alpha),
                FontFamily = new FontFamily(bold ? "Segoe UI Semibold, Microsoft YaHei UI, Segoe UI Symbol"
                                                 : "Segoe UI, Microsoft YaHei UI, Segoe UI Symbol"),
                IsHitTestVisible = false,
            };
            // The block is measured at unbounded size, so DesiredSize is its natural single-line
            // width and the alignment offset can be worked out before it is placed.
            t.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // For example, text 80 wide at x = 310 starts at 270 when centred and at 230 when
            // right-anchored.
            double left = align == 2 ? x - t.DesiredSize.Width : align == 1 ? x - t.DesiredSize.Width / 2 : x;
            Canvas.SetLeft(t, left); Canvas.SetTop(t, y);
            c.Children.Add(t);
            return t;
        }

        /// <summary>
        /// Uses the same font stacks as Text, so widths measured here match the blocks Text draws.
        /// </summary>
        public static double Width(string s, double size, bool bold = false)
        {
            var t = new TextBlock
            {
                Text = s ?? "", FontSize = size,
                FontFamily = new FontFamily(bold ? "Segoe UI Semibold, Microsoft YaHei UI, Segoe UI Symbol"
                                                 : "Segoe UI, Microsoft YaHei UI, Segoe UI Symbol"),
            };
            t.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return t.DesiredSize.Width;
        }

        /// <summary>A cell/cartouche: framed rounded box with a soft two-tone fill.</summary>
        public static Rectangle Cell(Canvas c, double x, double y, double w, double h,
            Color tone, byte fill, byte stroke, double thick = 1.0, bool glow = false, double radius = 8)
        {
            var r = new Rectangle
            {
                Width = w, Height = h, RadiusX = radius, RadiusY = radius,
                Fill = new LinearGradientBrush(Color.FromArgb(fill, tone.R, tone.G, tone.B),
                                               Color.FromArgb((byte)(fill / 3), 4, 6, 28), 90),
                Stroke = Br(tone, stroke), StrokeThickness = thick, IsHitTestVisible = false,
            };
            if (glow) r.Effect = new System.Windows.Media.Effects.DropShadowEffect
            { BlurRadius = 18, ShadowDepth = 0, Color = tone, Opacity = 0.75 };
            Canvas.SetLeft(r, x); Canvas.SetTop(r, y);
            c.Children.Add(r);
            return r;
        }

        /// <summary>Thin link from a point just past a to a point just short of b, with an
        /// arrowhead.</summary>
        public static void Arrow(Canvas c, Point a, Point b, Color tone, double padA, double padB,
            double thick = 1.4, byte alpha = 192, bool dash = false)
        {
            var d = b - a; double len = d.Length;
            // Points closer together than both pads plus 6 get no arrow at all, so the head never
            // overlaps or turns back past the start.
            if (len < padA + padB + 6) return;
            d /= len;
            Point p0 = a + d * padA, p1 = b - d * padB;
            Vector n = new Vector(-d.Y, d.X);
            var g = new PathGeometry();
            var f = new PathFigure { StartPoint = p0, IsFilled = false };
            // The shaft stops 5 short of the tip so that its stroke does not poke through the
            // point of the filled head.
            f.Segments.Add(new LineSegment(p1 - d * 5, true)); g.Figures.Add(f);
            var head = new PathFigure { StartPoint = p1, IsClosed = true, IsFilled = true };
            // The head is 9 long along the line and 8.4 wide across it, built from the unit normal
            // n.
            head.Segments.Add(new LineSegment(p1 - d * 9 + n * 4.2, true));
            head.Segments.Add(new LineSegment(p1 - d * 9 - n * 4.2, true));
            g.Figures.Add(head);
            var br = Br(tone, alpha);
            var p = new Path { Data = g, Stroke = br, Fill = br, StrokeThickness = thick,
                IsHitTestVisible = false };
            if (dash) p.StrokeDashArray = new DoubleCollection { 3, 3 };
            c.Children.Add(p);
        }

        /// <summary>Soft radial halo.</summary>
        public static void Halo(Canvas c, double cx, double cy, double r, Color tone, byte a = 38)
        {
            var e = new Ellipse { Width = r * 2, Height = r * 2, IsHitTestVisible = false,
                Fill = new RadialGradientBrush { GradientStops =
                { new GradientStop(Color.FromArgb(a, tone.R, tone.G, tone.B), 0),
                  new GradientStop(Color.FromArgb(0, tone.R, tone.G, tone.B), 1) } } };
            // The ellipse is placed at its top-left corner, so it is shifted by r on each axis to
            // centre it on (cx, cy).
            Canvas.SetLeft(e, cx - r); Canvas.SetTop(e, cy - r);
            c.Children.Add(e);
        }
    }
}
