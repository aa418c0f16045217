using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Astrograph.Core;
using Astrograph.Systems;

namespace Astrograph.Controls
{
    /// <summary>
    /// Zodiac wheels. Longitude runs as on a chart: the Ascendant (or 0° Aries, when asc is 0)
    /// on the left and longitudes growing counter-clockwise, so a longitude sits at screen angle
    /// 180° + lon − asc with y up, the way the callers place their own points.
    /// </summary>
    public static class Wheel
    {
        // The wheel of Draw and Chart, centred at (O, O), from the centre out: the hub with the caption, the band of
        // the houses, the inner points at InnerAt, the band of the signs, the outer points at
        // OuterAt and a faint edge round them.
        const double Side = 600, O = Side / 2, Hub = 100, InnerAt = 172, SignIn = 200, SignOut = 236, OuterAt = 266, Edge = 292;
        // Radius of a point's disc.
        const double Dot = 14;

        /// <summary>An annular wedge between radii r1 and r2 from lon1 to lon2, filled only;
        /// callers draw its borders.</summary>
        public static void Sector(Canvas c, double cx, double cy, double r1, double r2, double lon1, double lon2, double asc, Color fill)
        {
            // Compass bearings run the other way round, so lon2 gives the first bearing.
            WestLetters.Sector(c, cx, cy, r1, r2, Bearing(lon2, asc), Bearing(lon1, asc), fill);
        }

        /// <summary>A glyph centred on a point, with a tooltip.</summary>
        public static void Glyph(Canvas c, Point at, string glyph, double size, Color color, string tip)
        {
            TextBlock t = WestLetters.Mid(c, at.X, at.Y, glyph, size, color);
            // Mid's labels let the mouse through; a glyph answers it with its tooltip over the
            // whole of its box, not just over the strokes of the sign.
            t.IsHitTestVisible = true;
            t.Background = Brushes.Transparent;
            t.ToolTip = tip;
        }

        /// <summary>
        /// A chart wheel turned by the Ascendant: the signs in a band, the houses from the twelve
        /// cusps inside it, the Asc and MC axes, the outer points (the moving set) round the
        /// signs, the inner points (the natal set) within them, and a caption in the centre.
        /// An MC of NaN leaves the MC axis out.
        /// </summary>
        public static FrameworkElement Draw(double asc, double mc, double[] cusps, List<WheelPoint> outer, List<WheelPoint> inner, string centre)
        {
            Canvas cv = Schemes.New(Side, Side);
            WestBookKit.Halo(cv, O, O, O, Schemes.Azure);
            Color gold = Schemes.Gold;
            for (int s = 0; s < 12; s++)
            {
                Sector(cv, O, O, SignIn, SignOut, s * 30, s * 30 + 30, asc, WestLetters.A(s % 2 == 0 ? (byte)30 : (byte)16, gold));
                Spoke(cv, s * 30, SignIn, SignOut, asc, WestLetters.A(128, gold), 0.9);
                Glyph(cv, At(s * 30 + 15, (SignIn + SignOut) / 2, asc), Zodiac.Glyphs[s], 18, gold, Zodiac.Names[s]);
            }
            for (int h = 0; h < 12; h++)
            {
                Spoke(cv, cusps[h], Hub, SignIn, asc, WestLetters.A(72, Schemes.Ink), 0.7);
                // The number sits halfway to the next cusp, also across 0° Aries.
                Point n = At(cusps[h] + Ephemeris.Norm(cusps[(h + 1) % 12] - cusps[h]) / 2, Hub + 14, asc);
                Schemes.T(cv, n.X, n.Y - 7, (h + 1).ToString(), 10, Schemes.Dim, true);
            }
            Schemes.Ring(cv, O, O, Edge, WestLetters.A(64, Schemes.Azure), 0.8);
            Schemes.Ring(cv, O, O, SignOut, WestLetters.A(176, gold), 1.3);
            Schemes.Ring(cv, O, O, SignIn, WestLetters.A(144, gold), 1.0);
            Schemes.Ring(cv, O, O, Hub, WestLetters.A(112, gold), 0.9);
            Axis(cv, asc, asc, "Asc", Schemes.Rose);
            if (!double.IsNaN(mc)) Axis(cv, mc, asc, "MC", gold);
            Points(cv, outer, SignOut, SignOut + 8, OuterAt, asc);
            Points(cv, inner, SignIn, SignIn - 8, InnerAt, asc);
            Schemes.T(cv, O, O - 11, centre, 15, gold, true, true);
            return cv;
        }

        /// <summary>
        /// The wheel of a chart: the signs, the houses (whole signs from the Ascendant's sign, the
        /// one system the callers ask for by name), the Ascendant, the seven planets inside when
        /// planets is set, the MC axis when mc is set, and the extra points round the signs.
        /// </summary>
        public static FrameworkElement Chart(Astrograph.Core.Chart c, string houses, List<WheelPoint> extra, bool planets, bool mc)
        {
            double[] cusps = new double[12];
            for (int i = 0; i < 12; i++) cusps[i] = (Zodiac.Sign(c.Asc) + i) * 30;
            List<WheelPoint> seven = new List<WheelPoint>();
            if (planets)
                foreach (Body b in Planets.Seven)
                    seven.Add(new WheelPoint(c[b], Planets.Glyph(b), Planets.Name(b) + " " + Zodiac.Short(c[b]),
                        b == Body.Sun ? Schemes.Gold : b == Body.Moon ? Schemes.Azure : Schemes.Ink, false));
            return Draw(c.Asc, mc ? c.Mc : double.NaN, cusps, extra, seven, houses + "-sign houses");
        }

        /// <summary>The compass bearing (clockwise from north) that WestLetters draws with, of a
        /// longitude on a wheel turned by asc: 180° + lon − asc counter-clockwise from east is
        /// asc − 90° − lon clockwise from north.</summary>
        static double Bearing(double lon, double asc)
        {
            return asc - 90 - lon;
        }

        /// <summary>A point of the wheel of Draw.</summary>
        static Point At(double lon, double r, double asc)
        {
            return WestLetters.At(O, O, r, Bearing(lon, asc));
        }

        static void Spoke(Canvas cv, double lon, double r1, double r2, double asc, Color color, double thick)
        {
            Point a = At(lon, r1, asc), b = At(lon, r2, asc);
            Schemes.Line(cv, a.X, a.Y, b.X, b.Y, color, thick);
        }

        /// <summary>An axis out from the hub through the houses and the signs, its other end
        /// fainter, named just inside the hub.</summary>
        static void Axis(Canvas cv, double lon, double asc, string name, Color tone)
        {
            Spoke(cv, lon, Hub, SignOut + 8, asc, tone, 2);
            Spoke(cv, lon + 180, Hub, SignIn, asc, WestLetters.A(128, tone), 1);
            Point n = At(lon, Hub - 16, asc);
            Schemes.T(cv, n.X, n.Y - 8, name, 11, tone, true, true);
        }

        /// <summary>A ring of points: a tick at each true longitude from tick0 to tick1, a leader
        /// from there to the disc and glyph at radius at, moved aside where points crowd.</summary>
        static void Points(Canvas cv, List<WheelPoint> pts, double tick0, double tick1, double at, double asc)
        {
            // Neighbouring discs keep 3 px between them.
            double[] shown = Spread(pts, (2 * Dot + 3) / at * 180 / Math.PI);
            for (int i = 0; i < pts.Count; i++)
            {
                WheelPoint p = pts[i];
                Spoke(cv, p.Lon, tick0, tick1, asc, p.Tone, 1.6);
                Point t = At(p.Lon, tick1, asc), g = At(shown[i], at, asc);
                Schemes.Line(cv, t.X, t.Y, g.X, g.Y, WestLetters.A(96, p.Tone), 0.8);
                Schemes.Disk(cv, g.X, g.Y, Dot, p.Tone, p.Hot);
                // "As" and "MC" take a smaller size to fit the disc.
                Glyph(cv, g, p.Glyph, p.Glyph.Length > 1 ? 12 : 18, p.Tone, p.Label);
            }
        }

        /// <summary>
        /// The longitudes to draw the points' glyphs at: in order round the circle, each at least
        /// gap degrees past the one before. The count starts after the widest empty arc, so the
        /// last point pushed on does not run into the first.
        /// </summary>
        static double[] Spread(List<WheelPoint> pts, double gap)
        {
            int n = pts.Count;
            double[] shown = new double[n];
            int[] order = Enumerable.Range(0, n).OrderBy(i => Ephemeris.Norm(pts[i].Lon)).ToArray();
            int first = 0;
            double widest = -1;
            for (int k = 0; k < n; k++)
            {
                // The empty arc before the k-th point; a lone point has the whole circle.
                double empty = n == 1 ? 360 : Ephemeris.Norm(pts[order[k]].Lon - pts[order[(k + n - 1) % n]].Lon);
                if (empty > widest) { widest = empty; first = k; }
            }
            // Longitudes are counted on from the first point, past 360 where they go round.
            double start = n > 0 ? pts[order[first]].Lon : 0, last = double.NegativeInfinity;
            for (int k = 0; k < n; k++)
            {
                int i = order[(first + k) % n];
                shown[i] = Math.Max(start + Ephemeris.Norm(pts[i].Lon - start), last + gap);
                last = shown[i];
            }
            return shown;
        }
    }
}
