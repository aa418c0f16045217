using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Astrograph.Systems;

namespace Astrograph.Controls
{
    /// <summary>
    /// The palette and the canvas primitives every picture is drawn with: light ink and three
    /// accents on a dark navy ground. Text, cells and polylines hand on to the kits of the
    /// systems, which already draw them in this look.
    /// </summary>
    public static class Schemes
    {
        /// <summary>The main accent.</summary>
        public static readonly Color Gold = Color.FromRgb(0xF2, 0xC9, 0x6B);
        /// <summary>The second accent: the Moon, a second date, harmony.</summary>
        public static readonly Color Azure = Color.FromRgb(0x8F, 0xB8, 0xFF);
        /// <summary>Tension and warning; a pink, as Panchanga's legend calls it.</summary>
        public static readonly Color Rose = Color.FromRgb(0xF0, 0xA0, 0xD0);
        /// <summary>Text on the dark ground.</summary>
        public static readonly Color Ink = Color.FromRgb(0xF1, 0xEE, 0xFF);
        /// <summary>Captions and muted strokes, still readable on navy.</summary>
        public static readonly Color Dim = Color.FromRgb(0x9A, 0x98, 0xB8);
        /// <summary>Hairlines only: Ink, faint.</summary>
        public static readonly Color Hair = Color.FromArgb(72, 0xF1, 0xEE, 0xFF);

        /// <summary>A drawing surface of the given size on the navy ground.</summary>
        public static Canvas New(double width, double height)
        {
            // The ground runs down to (4, 6, 28), the navy that the kits' own gradients fade to;
            // halos that reach past the edge are clipped to the picture.
            return new Canvas
            {
                Width = width, Height = height, ClipToBounds = true,
                Background = new LinearGradientBrush(Color.FromRgb(12, 16, 46), Color.FromRgb(4, 6, 28), 90),
            };
        }

        /// <summary>A heading centred on x with its top at y; the next line fits about 24 lower.</summary>
        public static void Title(Canvas c, double x, double y, string text)
        {
            SinoKit.Text(c, x, y, text, 17, Gold, 1, true);
        }

        /// <summary>Text with its top at y, centred on x or starting at x; Ink when no colour
        /// is given. The font stack carries CJK and the astrological glyphs.</summary>
        public static void T(Canvas c, double x, double y, string text, double size, Color color = default, bool centerX = false, bool bold = false)
        {
            SinoKit.Text(c, x, y, text, size, color == default(Color) ? Ink : color, centerX ? 1 : 0, bold);
        }

        /// <summary>A straight line, dashed on request.</summary>
        public static void Line(Canvas c, double x1, double y1, double x2, double y2, Color color, double thick = 1, bool dash = false)
        {
            Path p = WestLetters.Poly(c, new[] { new Point(x1, y1), new Point(x2, y2) }, color, thick, null, false,
                dash ? new DoubleCollection { 3, 3 } : null);
            // Lines are drawn over glyphs at times; they must not take the glyphs' tooltips.
            p.IsHitTestVisible = false;
        }

        /// <summary>An unfilled circle round (cx, cy), solid or with a dash pattern.</summary>
        public static void Ring(Canvas c, double cx, double cy, double r, Color color, double thick = 1, DoubleCollection dash = null)
        {
            Ellipse e = new Ellipse
            {
                Width = r * 2, Height = r * 2, Stroke = new SolidColorBrush(color), StrokeThickness = thick,
                IsHitTestVisible = false,
            };
            if (dash != null) e.StrokeDashArray = dash;
            Canvas.SetLeft(e, cx - r); Canvas.SetTop(e, cy - r);
            c.Children.Add(e);
        }

        /// <summary>A disc round (cx, cy): a faint wash of the tone under a tone rim, so text of
        /// the same tone stays readable on it; hot makes it stronger and lets it glow.</summary>
        public static void Disk(Canvas c, double cx, double cy, double r, Color tone, bool hot = false)
        {
            // A square cell whose corners are rounded by its half-side is a disc.
            SinoKit.Cell(c, cx - r, cy - r, r * 2, r * 2, tone, hot ? (byte)80 : (byte)40, hot ? (byte)255 : (byte)176,
                hot ? 1.6 : 1.1, hot, r);
        }

        /// <summary>A cell or cartouche with its top-left corner at (x, y): a faint wash of the
        /// tone inside an outline of the stroke colour; hot makes it stronger and lets it glow.</summary>
        public static void Box(Canvas c, double x, double y, double w, double h, Color tone, Color stroke, bool hot = false)
        {
            Rectangle r = SinoKit.Cell(c, x, y, w, h, tone, hot ? (byte)64 : (byte)26, 255, hot ? 1.6 : 1, hot);
            // The cell would outline itself in the tone; the callers give the outline its own colour
            // (often Hair, so that the tone shows only in the wash and the glow).
            r.Stroke = new SolidColorBrush(stroke);
        }

        /// <summary>The i-th of n points spaced evenly round a circle, from startDeg in screen
        /// degrees: 0 east, clockwise, −90 at the top.</summary>
        public static Point OnCircle(double cx, double cy, double r, int i, int n, double startDeg)
        {
            double a = (startDeg + 360.0 * i / n) * Math.PI / 180;
            return new Point(cx + r * Math.Cos(a), cy + r * Math.Sin(a));
        }
    }
}
