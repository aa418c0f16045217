using System.Windows.Media;

namespace Astrograph.Controls
{
    /// <summary>A point to put on a chart wheel: its longitude, the short text drawn for it (a
    /// glyph, "As", "MC" or a letter), the tooltip, its colour and whether to pick it out.</summary>
    public sealed class WheelPoint
    {
        public double Lon;
        public string Glyph, Label;
        public Color Tone;
        public bool Hot;

        public WheelPoint(double lon, string glyph, string label, Color tone, bool hot)
        {
            Lon = lon; Glyph = glyph; Label = label; Tone = tone; Hot = hot;
        }
    }
}
