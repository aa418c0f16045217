namespace Astrograph.Core
{
    /// <summary>
    /// The sky of one moment at one place: the nine bodies (Rahu the mean node, Ketu opposite),
    /// their daily motions, the Ascendant and the Midheaven, tropical and apparent; and the
    /// ayanamsa for the sidereal zodiac.
    /// </summary>
    public sealed class Chart
    {
        private readonly double[] _lon = new double[9];
        private readonly double[] _speed = new double[9];
        private double _asc, _mc, _ayanamsa;

        /// <summary>Reads only the moment's JdUT, Lat and Lon.</summary>
        public static Chart Of(Moment m)
        {
            var c = new Chart();
            foreach (Body b in Planets.Nine)
            {
                c._lon[(int)b] = Ephemeris.Lon(b, m.JdUT);
                c._speed[(int)b] = Ephemeris.Speed(b, m.JdUT);
            }
            // The first and tenth Placidus cusps are the Ascendant and the Midheaven, and are
            // there at any latitude.
            double[] h = Ephemeris.Placidus(m.JdUT, m.Lat, m.Lon);
            c._asc = h[0];
            c._mc = h[9];
            c._ayanamsa = Ephemeris.Ayanamsa(m.JdUT);
            return c;
        }

        /// <summary>Tropical longitude, [0, 360).</summary>
        public double this[Body b] { get { return _lon[(int)b]; } }

        public double Asc { get { return _asc; } }
        public double Mc { get { return _mc; } }

        /// <summary>
        /// A day birth: the Sun above the horizon, i.e. in the half of the ecliptic from the
        /// Descendant round to the Ascendant.
        /// </summary>
        public bool Day { get { return Ephemeris.Norm(this[Body.Sun] - _asc) > 180; } }

        /// <summary>Moving backwards; the mean node always is.</summary>
        public bool Retro(Body b) { return _speed[(int)b] < 0; }

        /// <summary>Tropical sign, 0 = Aries.</summary>
        public int Sign(Body b) { return Zodiac.Sign(this[b]); }

        /// <summary>Whole-sign house, 1–12, of a longitude: the Ascendant's sign is the 1st.</summary>
        public int WholeSignHouse(double lon) { return (Zodiac.Sign(lon) - Zodiac.Sign(_asc) + 12) % 12 + 1; }

        /// <summary>Degrees a day, indexed by (int)Body.</summary>
        public double[] Speed { get { return _speed; } }

        /// <summary>Lahiri, at the chart's moment.</summary>
        public double Ayanamsa { get { return _ayanamsa; } }

        /// <summary>Sidereal longitude: tropical less the ayanamsa.</summary>
        public double Sid(Body b) { return Ephemeris.Norm(this[b] - _ayanamsa); }

        public double SidAsc { get { return Ephemeris.Norm(_asc - _ayanamsa); } }
    }
}
