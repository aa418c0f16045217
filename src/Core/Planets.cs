namespace Astrograph.Core
{
    /// <summary>Names, glyphs, orders and essential dignities of the planets.</summary>
    public static class Planets
    {
        public static readonly Body[] Seven = {
            Body.Sun, Body.Moon, Body.Mercury, Body.Venus, Body.Mars, Body.Jupiter, Body.Saturn };

        public static readonly Body[] Nine = {
            Body.Sun, Body.Moon, Body.Mercury, Body.Venus, Body.Mars, Body.Jupiter, Body.Saturn,
            Body.Rahu, Body.Ketu };

        /// <summary>From the slowest to the fastest, Saturn first: the order of the planetary hours.</summary>
        public static readonly Body[] Chaldean = {
            Body.Saturn, Body.Jupiter, Body.Mars, Body.Sun, Body.Venus, Body.Mercury, Body.Moon };

        /// <summary>The lord of each weekday, indexed by (int)DayOfWeek, Sunday first.</summary>
        public static readonly Body[] WeekdayRuler = {
            Body.Sun, Body.Moon, Body.Mars, Body.Mercury, Body.Jupiter, Body.Venus, Body.Saturn };

        private static readonly string[] Names = {
            "Sun", "Moon", "Mercury", "Venus", "Mars", "Jupiter", "Saturn", "Rahu", "Ketu" };
        private static readonly string[] Glyphs = { "☉", "☽", "☿", "♀", "♂", "♃", "♄", "☊", "☋" };

        // Sign (0 = Aries) of each planet's exaltation, Sun to Saturn; the fall is the opposite
        // sign.
        private static readonly int[] Exaltation = { 0, 1, 5, 11, 9, 3, 6 };

        /// <summary>"Sun" … "Saturn", "Rahu", "Ketu" — no article.</summary>
        public static string Name(Body b) { return Names[(int)b]; }

        public static string Glyph(Body b) { return Glyphs[(int)b]; }

        /// <summary>"in the 5th house".</summary>
        public static string InHouse(int house) { return "in the " + Words.Ord(house) + " house"; }

        /// <summary>
        /// Essential dignity in a sign (0 = Aries): 2 domicile, 1 exaltation, −2 detriment,
        /// −1 fall, 0 neither. Where two apply (Mercury in Pisces is in detriment and in fall),
        /// the stronger is given. The nodes have none.
        /// </summary>
        public static int Dignity(Body b, int sign0)
        {
            if (b > Body.Saturn) return 0;
            int s = ((sign0 % 12) + 12) % 12;
            if (Zodiac.Ruler[s] == b) return 2;
            if (Exaltation[(int)b] == s) return 1;
            if (Zodiac.Ruler[(s + 6) % 12] == b) return -2;
            if (Exaltation[(int)b] == (s + 6) % 12) return -1;
            return 0;
        }

        /// <summary>"in domicile", "in exaltation", "in detriment", "in fall"; empty for 0.</summary>
        public static string DignityName(int dignity)
        {
            switch (dignity)
            {
                case 2: return "in domicile";
                case 1: return "in exaltation";
                case -1: return "in fall";
                case -2: return "in detriment";
                default: return "";
            }
        }

        /// <summary>
        /// Whether two signs see each other by whole sign: every distance but the 2nd, 6th, 8th
        /// and 12th sign, which are in aversion.
        /// </summary>
        public static bool Sees(int a, int b)
        {
            int d = (((b - a) % 12) + 12) % 12;
            return d != 1 && d != 5 && d != 7 && d != 11;
        }
    }
}
