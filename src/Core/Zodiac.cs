using System;
using System.Globalization;

namespace Astrograph.Core
{
    /// <summary>The twelve signs (0 = Aries) and how a longitude is written.</summary>
    public static class Zodiac
    {
        public static readonly string[] Names = {
            "Aries", "Taurus", "Gemini", "Cancer", "Leo", "Virgo",
            "Libra", "Scorpio", "Sagittarius", "Capricorn", "Aquarius", "Pisces" };

        /// <summary>U+2648…U+2653 without a variation selector, so that they match typed text.</summary>
        public static readonly string[] Glyphs = {
            "♈", "♉", "♊", "♋", "♌", "♍", "♎", "♏", "♐", "♑", "♒", "♓" };

        /// <summary>The sign's name as it follows “in”; in English the same as <see cref="Names"/>.</summary>
        public static readonly string[] In = Names;

        public static readonly string[] Elements = { "Fire", "Earth", "Air", "Water" };

        /// <summary>The traditional domicile rulers.</summary>
        public static readonly Body[] Ruler = {
            Body.Mars, Body.Venus, Body.Mercury, Body.Moon, Body.Sun, Body.Mercury,
            Body.Venus, Body.Mars, Body.Jupiter, Body.Saturn, Body.Saturn, Body.Jupiter };

        /// <summary>Every number printed goes through this, whatever the machine's culture.</summary>
        public static readonly CultureInfo En = CultureInfo.InvariantCulture;

        /// <summary>0 = Aries … 11 = Pisces, for any longitude, 360° and more included.</summary>
        public static int Sign(double lon) { return Math.Min(11, (int)(Ephemeris.Norm(lon) / 30)); }

        /// <summary>0 fire, 1 earth, 2 air, 3 water.</summary>
        public static int Element(int sign0) { return ((sign0 % 4) + 4) % 4; }

        /// <summary>"♍ 22°11′".</summary>
        public static string Short(double lon) { return Glyphs[Sign(lon)] + " " + Deg(lon); }

        /// <summary>
        /// Degrees and minutes within the sign, "22°11′". The sign is taken before rounding, so the
        /// last half-minute of a sign prints as 30°00′ of that sign, not 0°00′ of the next.
        /// </summary>
        public static string Deg(double lon)
        {
            double x = Ephemeris.Norm(lon);
            int m = (int)Math.Round((x - 30 * Sign(x)) * 60);
            return (m / 60).ToString(En) + "°" + (m % 60).ToString("00", En) + "′";
        }

        /// <summary>"22°11′ Virgo".</summary>
        public static string Long(double lon) { return Deg(lon) + " " + Names[Sign(lon)]; }

        /// <summary>"172.18°".</summary>
        public static string Dec(double lon) { return Ephemeris.Norm(lon).ToString("0.00", En) + "°"; }
    }
}
