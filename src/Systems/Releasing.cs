/*
 * Computes zodiacal releasing for a birth profile and builds a Reading of tiles, calculation text,
 * cards and two drawings. Compute finds the Lots of Fortune and Spirit, and Build turns each lot
 * into a Ribbon: first-level chapters of 360-day years, with second- and third-level chapters from
 * Split for the chapter that holds the target day. AddRibbon then writes each ribbon's listings
 * and interpretation cards. All chapter times are day offsets from the birth moment, turned into
 * dates only when printed. DrawWheel and DrawRibbons read the same Ribbon objects to draw the
 * current chapters.
 */
using System;
using System.Collections.Generic;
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
    /// Zodiacal releasing from the Lots of Spirit and Fortune: periods, subperiods and
    /// third-level chapters by the minor years of the signs, with the loosing of the bond.
    /// </summary>
    public sealed class Releasing : NumSystem
    {
        /// <summary>
        /// Identifies this system to its NumSystem base, and the book text read through Book comes
        /// from it.
        /// </summary>
        public override int BookNo { get { return 18; } }
        public override string Name { get { return "Zodiacal Releasing"; } }
        public override string Icon { get { return "⌬"; } }

        /// <summary>
        /// Inputs this system asks for: the full birth data plus the moment the releasing is
        /// computed for.
        /// </summary>
        public override Field[] Fields
        {
            get
            {
                return new[] { Field.Date, Field.Time, Field.Place, Field.Lat, Field.Lon,
                               Field.Zone, Field.Target, Field.TargetTime };
            }
        }

        /// <summary>
        /// Indexed by sign number 0–11; a chapter lasts SignYears[sign] units at each level, so a
        /// full round of twelve signs is 211 units, matching the "211 years · 211 months" label on
        /// the wheel.
        /// </summary>
        private static readonly int[] SignYears =
               { 15, 8, 20, 25, 19, 20, 8, 15, 12, 27, 30, 12 };
        /// <summary>
        /// Index 0 is blank so a place number 1–12 indexes it directly.
        /// </summary>
        private static readonly string[] PlaceWord =
        { "", "first", "second", "third", "fourth", "fifth", "sixth",
          "seventh", "eighth", "ninth", "tenth", "eleventh", "twelfth" };

        /// <summary>
        /// One chapter at any level, stored as a half-open span [D0, D1) of days after birth.
        /// </summary>
        private sealed class Chapter
        {
            public int Sign;
            public double D0, D1;       // days from the birth
            public bool Loose;          // at beginning of chapter - leaping out of the bond
            public bool After;          // after leaping out
            /// <summary>
            /// Half-open, so a day that falls exactly on a boundary belongs to the later chapter.
            /// </summary>
            public bool Holds(double d) { return d >= D0 && d < D1; }
        }

        /// <summary>
        /// All releasing data for one lot: L1 is the first level, L2 and L3 the lower levels of the
        /// current chapters, and P, S, D the chapters holding the target day at each level.
        /// </summary>
        private sealed class Ribbon
        {
            public string Name, OfName, Short;
            public double Lon;
            public int Lot;
            public List<Chapter> L1;
            public Chapter P, S, D;
            public List<Chapter> L2, L3;
            /// <summary>
            /// Counts signs from the lot's sign, which is place 1; e.g. Lot = 3 and sign = 0 give
            /// (0 − 3 + 12) % 12 + 1 = 10.
            /// </summary>
            public int Place(int sign) { return (sign - Lot + 12) % 12 + 1; }
        }

        /// <summary>
        /// Divides a parent span of `total` days into chapters that start at `start` and advance
        /// one sign at a time, each SignYears[s] × unit days long, with the last one cut off at the
        /// parent's end.
        /// </summary>
        private static List<Chapter> Split(int start, double d0, double total, double unit, bool loosen)
        {
            var r = new List<Chapter>();
            int s = start, k = 0;
            bool after = false;
            // The 1e-9 margin keeps a floating-point leftover from producing an extra chapter of
            // near-zero length; a total at or below it gives an empty list.
            for (double acc = 0; acc < total - 1e-9;)
            {
                // This can only happen once, because twelve chapters total 211 × unit. With unit
                // 30, a period of SignYears 25 (9000 days) fills twelve subperiods by day 6330, so
                // the thirteenth starts at (start + 6) % 12 with Loose set. Only parents longer
                // than 211 units reach this point.
                bool loose = false;
                // opposite to the sign from which the higher nodes were counted -
                // the bond is loosed and valid from that moment; continue counting the chapters from there
                if (loosen && k == 12 && !after) { s = (start + 6) % 12; after = true; loose = true; }
                double len = SignYears[s] * unit;
                double end = Math.Min(acc + len, total);
                // After stays true for every later chapter, while Loose marks only the chapter
                // where the leap happens.
                r.Add(new Chapter { Sign = s, D0 = d0 + acc, D1 = d0 + end, Loose = loose, After = after });
                acc = end;
                s = (s + 1) % 12;
                k++;
            }
            return r;
        }

        /// <summary>
        /// Builds the first level from the lot's sign, then splits only the chapter holding `days`
        /// into months (unit 30) and splits only the matching subperiod into units of 2.5 days.
        /// </summary>
        private static Ribbon Build(string name, string ofName, string shortName, double lon, double days, double minDays)
        {
            var rb = new Ribbon { Name = name, OfName = ofName, Short = shortName, Lon = lon, Lot = Zodiac.Sign(lon) };
            rb.L1 = new List<Chapter>();
            double total = 0;
            int s = rb.Lot;
            // Keeps adding 360-day-year chapters until they pass both the target day and minDays,
            // with at least six chapters. The last chapter therefore ends after `days`, so the
            // First call below finds a match when days ≥ 0.
            while (total <= Math.Max(days, minDays) || rb.L1.Count < 6)
            {
                double len = SignYears[s] * 360.0;
                rb.L1.Add(new Chapter { Sign = s, D0 = total, D1 = total + len });
                total += len;
                s = (s + 1) % 12;
            }
            rb.P = rb.L1.First(c => c.Holds(days));
            rb.L2 = Split(rb.P.Sign, rb.P.D0, rb.P.D1 - rb.P.D0, 30.0, true);
            rb.S = rb.L2.First(c => c.Holds(days));
            rb.L3 = Split(rb.S.Sign, rb.S.D0, rb.S.D1 - rb.S.D0, 2.5, true);
            // If no third-level chapter holds the day, the last one is used, so D is never null.
            rb.D = rb.L3.FirstOrDefault(c => c.Holds(days)) ?? rb.L3[rb.L3.Count - 1];
            return rb;
        }

        /// <summary>
        /// 10 is checked first because it also satisfies place % 3 == 1; so 1, 4, 7 are angular, 2,
        /// 5, 8, 11 succedent and 3, 6, 9, 12 cadent.
        /// </summary>
        private static string PlaceKind(int place)
        {
            if (place == 10) return "peak";
            if (place % 3 == 1) return "angular";
            if (place % 3 == 2) return "succedent";
            return "cadent";
        }

        private static string PlaceLabel(int place)
        {
            return Words.Ord(place) + " place, " + PlaceKind(place);
        }

        public override Reading Compute(Profile p)
        {
            // Data flows in this order: birth and target moments, chart, the two lots, both
            // ribbons, then the Reading sections in display order.
            var birth = p.NeedBirth();
            var c = Chart.Of(birth);
            var at = p.TargetMoment();
            var t0 = birth.Local;
            var t1 = at.Local;
            // Only local times are compared here, and the difference below gives a fractional day
            // count; a target before birth stops the reading with a prompt to the user.
            if (t1 < t0)
                throw new NeedInput("The calculation date is earlier than the date of birth. Enter a date after the birth or leave the field empty — then the count is made for today.");
            double days = (t1 - t0).TotalDays;

            bool day = c.Day;
            TimeLordTools.Lots(c, out double fort, out double spir);
            // Spirit and Fortune both use minDays = 36525, so each first level covers at least 100
            // years of 365.25 days even for an early target date.
            var sp = Build("Spirit", "Spirit", "S", spir, days, 36525.0);
            var fo = Build("Fortune", "Fortune", "F", fort, days, 36525.0);
            var b = Book;

            var r = new Reading();
            r.Tiles(
                new Tile("Lot of Spirit", Zodiac.Short(spir), "first chapter — " + Zodiac.Names[sp.Lot]),
                new Tile("Lot of Fortune", Zodiac.Short(fort), "first chapter — " + Zodiac.Names[fo.Lot]),
                new Tile("Spirit now", Zodiac.Glyphs[sp.P.Sign] + "/" + Zodiac.Glyphs[sp.S.Sign],
                         "places " + sp.Place(sp.P.Sign) + "/" + sp.Place(sp.S.Sign) + " from Spirit"),
                new Tile("Fortune now", Zodiac.Glyphs[fo.P.Sign] + "/" + Zodiac.Glyphs[fo.S.Sign],
                         "places " + fo.Place(fo.P.Sign) + "/" + fo.Place(fo.S.Sign) + " from Fortune"));

            r.Portrait("Circle of minor years and the two lots", () => DrawWheel(c, sp, fo));

            var calc = new StringBuilder();
            calc.AppendLine(birth.ToString());
            // Diurnal or nocturnal comes from Chart.Day and selects which formula pair is printed,
            // with Sun and Moon swapped between the two.
            calc.AppendLine("Birth is " + (day ? "DIURNAL" : "NOCTURNAL") + ": Ascendant — " + Zodiac.Long(c.Asc) + ", Sun — " + Zodiac.Long(c[Body.Sun]) + ", Moon — " + Zodiac.Long(c[Body.Moon]) + ".");
            calc.AppendLine((day ? "Day" : "Night") + " formulas:");
            double asc = c.Asc, sun = c[Body.Sun], moon = c[Body.Moon];
            if (day)
            {
                // Raw shows the unreduced sum, so the reader can follow the reduction into 0–360
                // before the lot's final sign position.
                calc.AppendLine("  Fortune = Asc + Moon − Sun = " + DegMin(asc) + " + " + DegMin(moon) + " − " + DegMin(sun) + " = " + Raw(asc + moon - sun) + " = " + Zodiac.Short(fort));
                calc.AppendLine("  Spirit  = Asc + Sun − Moon = " + DegMin(asc) + " + " + DegMin(sun) + " − " + DegMin(moon) + " = " + Raw(asc + sun - moon) + " = " + Zodiac.Short(spir));
            }
            else
            {
                calc.AppendLine("  Fortune = Asc + Sun − Moon = " + DegMin(asc) + " + " + DegMin(sun) + " − " + DegMin(moon) + " = " + Raw(asc + sun - moon) + " = " + Zodiac.Short(fort));
                calc.AppendLine("  Spirit  = Asc + Moon − Sun = " + DegMin(asc) + " + " + DegMin(moon) + " − " + DegMin(sun) + " = " + Raw(asc + moon - sun) + " = " + Zodiac.Short(spir));
            }
            // A lot near a sign boundary is sensitive to the time of birth
            double spiritMargin = Math.Min(spir % 30, 30 - spir % 30), fortuneMargin = Math.Min(fort % 30, 30 - fort % 30);
            // When both lots are within 1°, only Spirit's distance is reported.
            if (spiritMargin < 1 || fortuneMargin < 1)
                calc.AppendLine("  Note: the Lot of " + (spiritMargin < 1 ? "Spirit" : "Fortune") + " is " + TimeLordTools.F(spiritMargin < 1 ? spiritMargin : fortuneMargin, "0.0") + "° from the sign boundary — check the time of birth.");
            // Periods use 360-day years, so `days` is divided by 360, while the printed day count
            // is floored and formatted with the Zodiac.En culture.
            calc.AppendLine("Years of 360 days from " + TimeLordTools.D(t0) + "; by " + TimeLordTools.D(t1) + ", " + ((long)Math.Floor(days)).ToString("N0", Zodiac.En) + " days have passed = " + TimeLordTools.F(days / 360.0, "0.00") + " years of periods.");
            r.Calc("Calculation of the lots", calc.ToString());

            r.Visual("Two ribbons of life: chapters of the first level", () => DrawRibbons(sp, fo, days, t0));

            // The flag true marks Spirit, whose listings also show places from Fortune; the second
            // ribbon receives Spirit only as `other`.
            AddRibbon(r, b, c, sp, fo, t0, t1, day, true);
            AddRibbon(r, b, c, fo, sp, t0, t1, day, false);

            r.Card("From which lot to count the angles",
                TimeLordTools.Para(b, "Special Cases", "From which lot to count the angles."), Tone.Rose);
            return r;
        }

        private static string DegMin(double lon)
        {
            // Normalizes the longitude first and rounds to whole minutes; e.g. 123.5° gives 7410
            // minutes and prints "123°30′".
            int t = (int)Math.Round(Ephemeris.Norm(lon) * 60);
            return (t / 60) + "°" + (t % 60).ToString("00") + "′";
        }

        /// <summary>
        /// Values already in [0, 360) are shown as they are; otherwise the raw value's sign and
        /// magnitude come first, then an arrow and the normalized form.
        /// </summary>
        private static string Raw(double v)
        {
            if (v >= 0 && v < 360) return DegMin(v);
            int t = (int)Math.Round(Math.Abs(v) * 60);
            return (v < 0 ? "−" : "") + (t / 60) + "°" + (t % 60).ToString("00") + "′ → " + DegMin(v);
        }

        /// <summary>
        /// Converts a chapter's day offsets to calendar dates by adding them to the birth time.
        /// </summary>
        private static string Span(Chapter ch, DateTime birth)
        { return TimeLordTools.D(birth.AddDays(ch.D0)) + " – " + TimeLordTools.D(birth.AddDays(ch.D1)); }

        /// <summary>
        /// Shown in rounded 360-day years; e.g. D0 = 5400 and D1 = 14400 print "15–40".
        /// </summary>
        private static string YearsSpan(Chapter ch)
        { return Math.Round(ch.D0 / 360.0) + "–" + Math.Round(ch.D1 / 360.0); }

        /// <summary>
        /// Adds one lot's output: a calculation block listing all three levels, a heading for the
        /// target date, then book cards for the period, its place, the lower levels, the loosing,
        /// the planets in the period's sign and an all-angular case.
        /// </summary>
        private void AddRibbon(Reading r, Book b, Chart c, Ribbon rb, Ribbon other,
                               DateTime birth, DateTime at, bool day, bool isSpirit)
        {
            // ---- calculation ----
            var calc = new StringBuilder();
            // The ◄ marker identifies the current period by object reference, which works because
            // P was taken from this same L1 list.
            calc.AppendLine("First level (from " + rb.OfName + ", sign " + TimeLordTools.G(rb.Lot) + "):");
            foreach (var ch in rb.L1)
                calc.AppendLine(string.Format("  {0} {1,-12} {2,-8} years  {3}  {4}{5}",
                    TimeLordTools.G(ch.Sign), Zodiac.Names[ch.Sign], YearsSpan(ch), Span(ch, birth),
                    PlaceLabel(rb.Place(ch.Sign)) + (isSpirit ? " (from Fortune " + Words.Ord(other.Place(ch.Sign)) + ")" : ""),
                    ch == rb.P ? "  ◄" : ""));
            calc.AppendLine();
            // Lists only the subperiods of the current period and then only the third level of the
            // current subperiod, since Build splits nothing else.
            calc.AppendLine("Subperiods of the period of " + TimeLordTools.SignOfName[rb.P.Sign] + " (" + TimeLordTools.Years(SignYears[rb.P.Sign]) + ", months of 30 days):");
            ListLevel(calc, rb.L2, rb.P, rb.S, rb, birth, "/");
            calc.AppendLine();
            calc.AppendLine("Third level of the subperiod " + TimeLordTools.G(rb.P.Sign) + "/" + TimeLordTools.G(rb.S.Sign) + " (2.5 days per year of the sign):");
            ListLevel(calc, rb.L3, rb.S, rb.D, rb, birth, "/");
            r.Calc("Releasing from " + rb.OfName + (isSpirit ? ": chapters of active life" : ": chapters of bodily fate"), calc.ToString());

            // ---- heading ----
            int place = rb.Place(rb.P.Sign), placeSub = rb.Place(rb.S.Sign), placeThird = rb.Place(rb.D.Sign);
            r.Head((isSpirit ? "Spirit" : "Fortune") + ": period of " + TimeLordTools.SignOfName[rb.P.Sign] + ", subperiod of " + TimeLordTools.SignOfName[rb.S.Sign],
                "on " + TimeLordTools.D(at) + ": " + TimeLordTools.G(rb.P.Sign) + "/" + TimeLordTools.G(rb.S.Sign) + "/" + TimeLordTools.G(rb.D.Sign) + " — places " + place + "/" + placeSub + "/" + placeThird + " from " + rb.OfName);

            // ---- general principles ----
            r.Card("Lot of " + rb.OfName + " — " + Zodiac.Long(rb.Lon),
                   TimeLordTools.Para(b, "The Two Lots", "Lot of " + rb.OfName + "."), Tone.Rose);
            r.Card(b.Entry("Sign as a Period from " + rb.OfName, TimeLordTools.SignKey(rb.P.Sign), null), Tone.Gold,
                   "Period of " + TimeLordTools.G(rb.P.Sign) + " " + TimeLordTools.SignOfName[rb.P.Sign] + " from " + rb.OfName + ", " + YearsSpan(rb.P) + " years (" + Span(rb.P, birth) + ")");
            r.Card(b.Entry("Place of the Sign of the Period from the Lot", Words.Ord(place) + " place", "From the Lot of " + rb.OfName),
                   Tone.Gold, "Sign of the period — " + PlaceLabel(place) + " from " + rb.OfName
                   + (isSpirit ? " (from Fortune — " + PlaceLabel(other.Place(rb.P.Sign)) + ")" : ""));
            // The card title capitalizes the place kind, except the tenth place, which gets its
            // own peak title.
            r.Card((place == 10 ? "Peak — tenth place" : char.ToUpper(PlaceKind(place)[0]) + PlaceKind(place).Substring(1) + " place — " + PlaceWord[place]),
                   PlacePara(b, place), Tone.Azure);
            r.Card(b.Entry("Sign of the Period × Sign of the Subperiod", TimeLordTools.G(rb.P.Sign) + "/" + TimeLordTools.G(rb.S.Sign), "Period of " + TimeLordTools.SignOfName[rb.P.Sign]), Tone.Gold,
                   "Period × subperiod: " + TimeLordTools.G(rb.P.Sign) + "/" + TimeLordTools.G(rb.S.Sign) + " — " + Span(rb.S, birth) + ", " + PlaceLabel(placeSub) + (rb.S.After ? ", after the loosing of the bond" : ""));
            r.Card(b.Entry("Sign of the Period × Sign of the Subperiod", TimeLordTools.G(rb.S.Sign) + "/" + TimeLordTools.G(rb.D.Sign), "Period of " + TimeLordTools.SignOfName[rb.S.Sign]), Tone.Azure,
                   "Third level: " + TimeLordTools.G(rb.S.Sign) + "/" + TimeLordTools.G(rb.D.Sign) + " — " + Span(rb.D, birth) + ", " + PlaceLabel(placeThird) + " (on a smaller scale)");

            // the chapter in which the bond is loosed — loosing of the bond
            var loose = rb.L2.FirstOrDefault(x => x.Loose);
            r.Card(b.Entry("Loosing of the Bond from Each Sign", TimeLordTools.SignKey(rb.P.Sign), null), Tone.Rose,
                loose != null ? "Loosing of the bond in the period of " + TimeLordTools.SignOfName[rb.P.Sign] + ": " + TimeLordTools.D(birth.AddDays(loose.D0)) + ", leap into " + TimeLordTools.G(loose.Sign) + " " + Zodiac.Names[loose.Sign] + " — " + PlaceLabel(rb.Place(loose.Sign)) + " from " + rb.OfName
                : "Period of " + TimeLordTools.SignOfName[rb.P.Sign] + ": the bond is not loosed");
            // The general loosing text is added only when the current subperiod already lies past
            // the leap.
            if (rb.S.After)
            {
                var ls = TimeLordTools.Paras(b, "Loosing of the Bond");
                if (ls.Length > 0) r.Card("Subperiod after the loosing of the bond", string.Join("\n\n", ls), Tone.Rose);
            }

            // the sign of the period and the planets in it
            var here = Planets.Seven.Where(x => c.Sign(x) == rb.P.Sign).ToList();
            var lordsAndGuests = TimeLordTools.Paras(b, "Lords and Guests of the Periods");
            if (here.Count > 0)
            {
                foreach (var m in here)
                {
                    // Mercury alone also gets a morning or evening label, from
                    // TimeLordTools.Morning.
                    bool own = TimeLordTools.Diurnal(c, m) == day;
                    r.Card(b.Entry("Planet in the Sign of the Period", TimeLordTools.PlanetKey(m) + (own ? " of its own sect" : " of the other sect"), null), own ? Tone.Azure : Tone.Rose,
                        TimeLordTools.PlanetKey(m) + (own ? " of its own sect" : " of the other sect") + " in the sign of the period (" + Zodiac.Short(c[m]) + (m == Body.Mercury ? (TimeLordTools.Morning(c, m) ? ", morning" : ", evening") : "") + ")");
                }
                // The book's first paragraph on lords and guests covers an occupied sign and the
                // second covers an empty one, and each is used only if present.
                if (lordsAndGuests.Length > 0) r.Card("Guests of the period", lordsAndGuests[0], Tone.Azure);
            }
            else
            {
                var rul = Zodiac.Ruler[rb.P.Sign];
                // The ruler's sign, whole-sign house and any nonzero dignity are added to the card
                // title. "Burnt by the Sun" is added when the ruler is within 8.5° of the Sun, and
                // never for the Sun itself.
                int dg = Planets.Dignity(rul, c.Sign(rul));
                if (lordsAndGuests.Length > 1)
                    r.Card("Sign of the period is empty — its ruler speaks: " + TimeLordTools.PlanetKey(rul) + " in " + Zodiac.In[c.Sign(rul)] + ", " + Words.Ord(c.WholeSignHouse(c[rul])) + " house" + (dg != 0 ? ", " + Planets.DignityName(dg) : "") + (Math.Abs(Ephemeris.Diff(c[rul], c[Body.Sun])) < 8.5 && rul != Body.Sun ? ", burnt by the Sun" : ""), lordsAndGuests[1], Tone.Azure);
            }

            // all three levels in angular signs
            if (place % 3 == 1 && placeSub % 3 == 1 && placeThird % 3 == 1)
                r.Card("All three levels at once in angular signs from " + rb.OfName,
                    b.Section("Levels of Time"), Tone.Gold);
        }

        /// <summary>
        /// Chooses a book paragraph by place: 1 and 10 have their own paragraphs, 4 and 7 share
        /// one, and 3, 6, 9 and 12 fall through to cadent.
        /// </summary>
        private static string PlacePara(Book b, int place)
        {
            const string section = "Places from the Lot";
            if (place == 1) return TimeLordTools.Para(b, section, "First place");
            if (place == 10) return TimeLordTools.Para(b, section, "Tenth place");
            if (place == 4 || place == 7) return TimeLordTools.Para(b, section, "Seventh and fourth places");
            if (place % 3 == 2) return TimeLordTools.Para(b, section, "Succedent places");
            return TimeLordTools.Para(b, section, "Cadent places");
        }

        /// <summary>
        /// Writes one line per chapter, naming the parent sign and the chapter sign joined by
        /// `sep`, and marks the current chapter by reference equality with `cur`.
        /// </summary>
        private static void ListLevel(StringBuilder s, List<Chapter> list, Chapter parent, Chapter cur, Ribbon rb, DateTime birth, string sep)
        {
            foreach (var ch in list)
            {
                // The loosing line is printed before the chapter it opens, naming the parent's
                // sign as the one it lies opposite.
                if (ch.Loose)
                    s.AppendLine("  ── loosing of the bond " + TimeLordTools.D(birth.AddDays(ch.D0)) + ": leap into " + TimeLordTools.G(ch.Sign) + ", opposite " + TimeLordTools.G(parent.Sign) + " ──");
                int pl = rb.Place(ch.Sign);
                // The peak check comes first because 10 would otherwise fall under angle.
                string mark = pl == 10 ? " ◄ peak" : pl % 3 == 1 ? " ◄ angle" : "";
                s.AppendLine(string.Format("  {0}{1}{2}  {3}  {4,4} from the lot{5}{6}", TimeLordTools.G(parent.Sign), sep, TimeLordTools.G(ch.Sign), Span(ch, birth), Words.Ord(pl), mark, ch == cur ? "   ● now" : ""));
            }
        }

        // ---------------- drawing ----------------

        private static FrameworkElement DrawWheel(Chart c, Ribbon sp, Ribbon fo)
        {
            // Radii used below: 204–266 is the sign band, 170–204 the places from Spirit, 136–170
            // the places from Fortune, and 118 holds the lot markers.
            const double S = 580, cx = S / 2, cy = S / 2;
            var cv = Schemes.New(S, S);
            TimeLordTools.Halo(cv, cx, cy, S / 2 - 4, Schemes.Gold);

            int asc = Zodiac.Sign(c.Asc);
            // Places the start of the ascendant's sign at angle 180 and moves every longitude by
            // the same offset, so the wheel turns with the chart's rising sign.
            Func<double, double> ang = lon => 180 + (lon - (asc * 30));

            for (int k = 0; k < 12; k++)
            {
                double b0 = ang(k * 30), b1 = b0 + 30, mid = b0 + 15;
                // When both lots' current periods are in the same sign, Spirit's gold is used.
                bool spiritHere = k == sp.P.Sign, fortuneHere = k == fo.P.Sign;
                int pl = sp.Place(k), plf = fo.Place(k);
                var col = spiritHere ? Schemes.Gold : fortuneHere ? Schemes.Azure : Schemes.Ink;
                var sec = TimeLordTools.Sector(cv, cx, cy, 204, 266, b0, b1, TimeLordTools.A(spiritHere || fortuneHere ? 80 : 16, col), TimeLordTools.A(128, Schemes.Gold), 1);
                if (spiritHere || fortuneHere) TimeLordTools.Glow(sec, col, 16);

                // the place from Spirit and from Fortune — two rings
                TimeLordTools.Sector(cv, cx, cy, 170, 204, b0, b1, TimeLordTools.A(pl == 10 ? 85 : pl % 3 == 1 ? 51 : pl % 3 == 0 ? 6 : 18, pl == 10 ? Schemes.Rose : Schemes.Gold), TimeLordTools.A(64, Schemes.Gold), 0.6);
                TimeLordTools.Sector(cv, cx, cy, 136, 170, b0, b1, TimeLordTools.A(plf == 10 ? 85 : plf % 3 == 1 ? 51 : plf % 3 == 0 ? 6 : 18, plf == 10 ? Schemes.Rose : Schemes.Azure), TimeLordTools.A(64, Schemes.Gold), 0.6);

                var pt = TimeLordTools.P(cx, cy, 235, mid);
                TimeLordTools.C(cv, new Point(pt.X, pt.Y - 14), Zodiac.Glyphs[k], 22, spiritHere ? Schemes.Gold : fortuneHere ? Schemes.Azure : Schemes.Ink, false, "Segoe UI Symbol");
                TimeLordTools.C(cv, new Point(pt.X, pt.Y + 12), Planets.Glyph(Zodiac.Ruler[k]) + " " + SignYears[k], 13, spiritHere || fortuneHere ? Schemes.Ink : Schemes.Dim, spiritHere || fortuneHere, null);
                TimeLordTools.C(cv, TimeLordTools.P(cx, cy, 187, mid), pl.ToString(), 13, pl == 10 ? Schemes.Rose : Schemes.Gold, pl % 3 == 1, null);
                TimeLordTools.C(cv, TimeLordTools.P(cx, cy, 153, mid), plf.ToString(), 13, plf == 10 ? Schemes.Rose : Schemes.Azure, plf % 3 == 1, null);
            }

            Schemes.Ring(cv, cx, cy, 266, TimeLordTools.A(176, Schemes.Gold).Color, 1.4);
            Schemes.Ring(cv, cx, cy, 204, TimeLordTools.A(144, Schemes.Gold).Color, 1);
            Schemes.Ring(cv, cx, cy, 136, TimeLordTools.A(144, Schemes.Gold).Color, 1);

            Lot(cv, cx, cy, 118, ang(sp.Lon), "S", Schemes.Gold);
            Lot(cv, cx, cy, 118, ang(fo.Lon), "F", Schemes.Azure);

            // The total of SignYears, shown in years for the first level and months for the
            // second.
            TimeLordTools.C(cv, new Point(cx, cy - 64), "211 years · 211 months", 12, Schemes.Dim, false, null);
            TimeLordTools.C(cv, new Point(cx, cy - 36), "Spirit", 12, Schemes.Gold, true, null);
            TimeLordTools.C(cv, new Point(cx, cy - 16), TimeLordTools.G(sp.P.Sign) + " / " + TimeLordTools.G(sp.S.Sign) + " / " + TimeLordTools.G(sp.D.Sign), 20, Schemes.Gold, false, "Segoe UI Symbol");
            TimeLordTools.C(cv, new Point(cx, cy + 16), "Fortune", 12, Schemes.Azure, true, null);
            TimeLordTools.C(cv, new Point(cx, cy + 36), TimeLordTools.G(fo.P.Sign) + " / " + TimeLordTools.G(fo.S.Sign) + " / " + TimeLordTools.G(fo.D.Sign), 20, Schemes.Azure, false, "Segoe UI Symbol");
            TimeLordTools.C(cv, new Point(cx, cy + 64), "rings of places: gold — from Spirit,", 11, Schemes.Dim, false, null);
            TimeLordTools.C(cv, new Point(cx, cy + 79), "azure — from Fortune", 11, Schemes.Dim, false, null);
            return cv;
        }

        /// <summary>
        /// Draws a 26-pixel disc centered on the polar point (r, deg) and writes the label on top
        /// of it.
        /// </summary>
        private static void Lot(Canvas cv, double cx, double cy, double r, double deg, string label, Color tone)
        {
            var p = TimeLordTools.P(cx, cy, r, deg);
            var e = new Ellipse { Width = 26, Height = 26,
                Fill = TimeLordTools.A(208, Color.FromRgb(11, 14, 42)), Stroke = new SolidColorBrush(tone), StrokeThickness = 1.6 };
            Canvas.SetLeft(e, p.X - 13); Canvas.SetTop(e, p.Y - 13); cv.Children.Add(e);
            TimeLordTools.C(cv, new Point(p.X, p.Y - 1), label, 13, tone, true, null);
        }

        // the first-level chapters of both lots as ribbons
        private static FrameworkElement DrawRibbons(Ribbon sp, Ribbon fo, double days, DateTime birth)
        {
            const double W = 640, H = 184;
            // The axis spans the age reached plus six years, and at least 90 years; e.g. a 40-year
            // age gives 90 and a 100-year age gives about 106.
            double span = Math.Max(days / 365.25 + 6, 90);
            var cv = Schemes.New(W, H);
            // Positions past the span are clamped to the right edge, so a chapter that crosses it
            // ends there.
            Func<double, double> x = d => 70 + (554 * Math.Min(1, d / 365.25 / span));

            var rows = new[] { sp, fo };
            for (int rix = 0; rix < 2; rix++)
            {
                var rb = rows[rix];
                double y = 22 + rix * 78;
                var col = rix == 0 ? Schemes.Gold : Schemes.Azure;
                TimeLordTools.C(cv, new Point(35, y + 22), rb.Name, 13, col, true, null);
                foreach (var ch in rb.L1)
                {
                    // The list is in time order, so once one chapter starts past the span, every
                    // later one does too.
                    if (ch.D0 / 365.25 > span) break;
                    int pl = rb.Place(ch.Sign);
                    double a0 = x(ch.D0), a1 = x(ch.D1);
                    bool cur = ch == rb.P;
                    // The current chapter gets the strongest fill and a thicker stroke, while the
                    // peak (place 10) takes rose instead of the row colour.
                    var seg = new Rectangle { Width = Math.Max(1, a1 - a0 - 1), Height = 44,
                        Fill = TimeLordTools.A(cur ? 102 : pl % 3 == 1 ? 64 : pl % 3 == 2 ? 28 : 8, pl == 10 ? Schemes.Rose : col),
                        Stroke = TimeLordTools.A(144, col), StrokeThickness = cur ? 1.6 : 0.8, RadiusX = 3, RadiusY = 3 };
                    Canvas.SetLeft(seg, a0); Canvas.SetTop(seg, y); cv.Children.Add(seg);
                    // Glyph and place labels are drawn only when the segment is wider than 22
                    // pixels, so narrow chapters stay unlabeled.
                    if (a1 - a0 > 22)
                    {
                        TimeLordTools.C(cv, new Point((a0 + a1) / 2, y + 14), Zodiac.Glyphs[ch.Sign], 16, Schemes.Ink, false, "Segoe UI Symbol");
                        TimeLordTools.C(cv, new Point((a0 + a1) / 2, y + 33), Words.Ord(pl), 10, Schemes.Dim, false, null);
                    }
                }
            }

            // axis with years
            double ax = 152;
            // A tick and year number every ten years from birth, up to the span.
            for (int yr = 0; yr <= span; yr += 10)
            {
                double xx = x(yr * 365.25);
                Schemes.Line(cv, xx, ax - 4, xx, ax, Schemes.Dim, 1, false);
                TimeLordTools.C(cv, new Point(xx, ax + 10), yr.ToString(), 10, Schemes.Dim, false, null);
            }
            double nx = x(days);
            cv.Children.Add(new Line { X1 = nx, Y1 = 14, X2 = nx, Y2 = ax, Stroke = new SolidColorBrush(Schemes.Rose), StrokeThickness = 2 });
            // Birth plus `days` is the target moment, so this labels the rose line with the year
            // of the reading.
            TimeLordTools.C(cv, new Point(nx, 9), birth.AddDays(days).Year.ToString(), 10, Schemes.Rose, true, null);

            return cv;
        }
    }
}
