/*
 * Computes the Arabic lots of a birth chart and turns them into a Reading of tiles, a wheel
 * drawing, a calculation log, book cards and a table. Compute builds the Chart and fills one Ctx
 * with the ascendant, Fortune, Spirit, the Saturn-near-Sun flag and the lord of the prenatal
 * syzygy. It then evaluates the seven Hermetic lots inline and every HouseLots formula against
 * that same Ctx. Each house lot gets a strong or weak score, and FindHouseLot picks the matching
 * book text. The Ctx fields must be filled before any lambda in HouseLots runs, because several
 * formulas read them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Astrograph.Core;
using static Astrograph.Core.Ephemeris;
using static Astrograph.Core.Zodiac;
using static Astrograph.Core.Planets;
using Astrograph.Controls;
using static Astrograph.Controls.Vis;

namespace Astrograph.Systems
{
    public sealed class ArabicLots : NumSystem
    {
        /// <summary>
        /// Number this system uses to identify its book; the Book property used in Compute is
        /// inherited from NumSystem.
        /// </summary>
        public override int BookNo => 15;
        public override string Name => "Arabic Lots";
        public override string Icon => "";
        /// <summary>
        /// Only the birth fields are requested, and Compute obtains the birth moment through
        /// NeedBirth.
        /// </summary>
        public override Field[] Fields => Field.Birth;
       
        /// <summary>
        /// Index order must match the values and formulas arrays in Compute, and indices 0 and 1
        /// are treated as Fortune and Spirit there. The first letter of each name becomes the label
        /// on the wheel.
        /// </summary>
        private static readonly string[] Hermetic = { "Fortune", "Spirit", "Eros", "Necessity", "Courage", "Victory", "Nemesis" };

        /// <summary>
        /// Core lot formula: adds b and subtracts c from the ascendant, then passes the sum through
        /// Norm. For example, Asc 100, b 50 and c 200 give −50 before Norm, so every lot depends on
        /// that call to land on the circle.
        /// </summary>
        private static double L(Ctx x, double b, double c) { return Norm(x.Asc + b - c); }

        /// <summary>
        /// Per-chart state shared by all lot lambdas, filled once in Compute before any formula is
        /// evaluated.
        /// </summary>
        private sealed class Ctx
        {
            public Chart C;
            public double Asc;
            /// <summary>
            /// Set in Compute from the day/night flag; Spirit is the reverse of Fortune.
            /// </summary>
            public double Fortune, Spirit, Syzygy;
            /// <summary>
            /// Ruler of the sign holding the prenatal syzygy, read by the Dangerous Year lot.
            /// </summary>
            public Body SyzygyLord;
            /// <summary>
            /// True when Saturn is within 15° of the Sun; the Father lot then uses Jupiter in place
            /// of Saturn.
            /// </summary>
            public bool SaturnUnderBeams;
            public double P(Body b) { return C[b]; }
            /// <summary>
            /// Whole-sign style cusp: adds 30° per house to the ascendant without wrapping. With
            /// Asc 350 and house 2 the result is 380, which is only reduced once L applies Norm to
            /// the full sum.
            /// </summary>
            public double Cusp(int house) { return Asc + 30 * (house - 1); }
            /// <summary>
            /// Finds the sign that is house-1 signs after the ascendant's sign, wrapping by 12, and
            /// returns its ruler's longitude. For example, an ascendant in sign index 10 and house
            /// 4 give (10+3)%12 = 1.
            /// </summary>
            public double RulerOfHouse(int house) { return C[Zodiac.Ruler[(Zodiac.Sign(Asc) + house - 1) % 12]]; }
            /// <summary>
            /// Longitude of the planet ruling the sign that body b occupies.
            /// </summary>
            public double RulerOf(Body b) { return C[Zodiac.Ruler[C.Sign(b)]]; }
        }

        /// <summary>
        /// One house lot: the house it belongs to, its name, and separate day and night formulas
        /// and texts.
        /// </summary>
        private sealed class Lot
        {
            public int House;
            public string Name;
            public Func<Ctx, double> Day, Night;
            public string DayText, NightText;
            /// <summary>
            /// Drops a leading "the " and capitalises the next letter, so "the Father" becomes
            /// "Father". Other names are returned unchanged.
            /// </summary>
            public string Short { get { return Name.StartsWith("the ") ? char.ToUpper(Name[4]) + Name.Substring(5) : Name; } }
        }

        private static Lot New(int house, string name, Func<Ctx, double> day, Func<Ctx, double> night, string dayText, string nightText)
        {
            // A null night formula or text falls back to the day one, so lots that do not reverse
            // by night pass null.
            return new Lot { House = house, Name = name, Day = day, Night = night ?? day, DayText = dayText, NightText = nightText ?? dayText };
        }

        /// <summary>Lots of each house with their day and night formulas.</summary>
        private static readonly Lot[] HouseLots =
        {
            New( 1, "Life",                       x => L(x, x.P(Body.Saturn),   x.P(Body.Jupiter)),  x => L(x, x.P(Body.Jupiter),   x.P(Body.Saturn)),  "Asc + ♄ − ♃",        "Asc + ♃ − ♄"),
            New( 1, "Support",                    x => L(x, x.Spirit,           x.Fortune),          x => L(x, x.Fortune,         x.Spirit),          "Asc + Spirit − Fortune", "Asc + Fortune − Spirit"),
            New( 1, "Mind and Speech",            x => L(x, x.P(Body.Mars),     x.P(Body.Mercury)),  x => L(x, x.P(Body.Mercury),    x.P(Body.Mars)),    "Asc + ♂ − ☿",        "Asc + ☿ − ♂"),

            New( 2, "Wealth",                     x => L(x, x.Cusp(2),          x.RulerOfHouse(2)),  null,                       "Asc + start of the 2nd house − ruler of the 2nd", null),
            New( 2, "Debts",                      x => L(x, x.P(Body.Mercury),  x.P(Body.Saturn)),   null,                       "Asc + ☿ − ♄",        null),
            New( 2, "Finding",                    x => L(x, x.P(Body.Venus),    x.P(Body.Mercury)),  null,                       "Asc + ♀ − ☿",        null),
            New( 2, "Purchase",                   x => L(x, x.P(Body.Mercury),  x.P(Body.Venus)),    null,                       "Asc + ☿ − ♀",        null),

            New( 3, "Brothers",                   x => L(x, x.P(Body.Jupiter),  x.P(Body.Saturn)),   null,                       "Asc + ♃ − ♄",        null),
            New( 3, "the Death of Brothers",      x => L(x, 70,                 x.P(Body.Sun)),      x => L(x, x.P(Body.Sun),      70),                "Asc + 10° ♊ − ☉",        "Asc + ☉ − 10° ♊"),

            New( 4, "the Father",                 x => L(x, x.SaturnUnderBeams ? x.P(Body.Jupiter) : x.P(Body.Saturn), x.P(Body.Sun)), x => L(x, x.P(Body.Sun), x.SaturnUnderBeams ? x.P(Body.Jupiter) : x.P(Body.Saturn)), "Asc + ♄ − ☉",  "Asc + ☉ − ♄"),
            New( 4, "the Grandfather",            x => L(x, x.P(Body.Saturn),   x.RulerOf(Body.Sun)), x => L(x, x.RulerOf(Body.Sun), x.P(Body.Saturn)),  "Asc + ♄ − ruler of the sign of ☉", "Asc + ruler of the sign of ☉ − ♄"),
            New( 4, "Lands",                      x => L(x, x.P(Body.Moon),     x.P(Body.Saturn)),   null,                       "Asc + ☽ − ♄",        null),

            New( 5, "Children",                   x => L(x, x.P(Body.Saturn),   x.P(Body.Jupiter)),  x => L(x, x.P(Body.Jupiter),   x.P(Body.Saturn)),  "Asc + ♄ − ♃",        "Asc + ♃ − ♄"),
            New( 5, "Sons",                       x => L(x, x.P(Body.Jupiter),  x.P(Body.Moon)),     null,                       "Asc + ♃ − ☽",        null),
            New( 5, "Daughters",                  x => L(x, x.P(Body.Venus),    x.P(Body.Moon)),     null,                       "Asc + ♀ − ☽",        null),

            New( 6, "Illness",                    x => L(x, x.P(Body.Mars),     x.P(Body.Saturn)),   x => L(x, x.P(Body.Saturn),   x.P(Body.Mars)),    "Asc + ♂ − ♄",        "Asc + ♄ − ♂"),
            New( 6, "Servants",                   x => L(x, x.P(Body.Moon),     x.P(Body.Mercury)),  null,                       "Asc + ☽ − ☿",        null),
            New( 6, "Imprisonment",               x => L(x, x.P(Body.Sun),      x.RulerOf(Body.Sun)), x => L(x, x.P(Body.Moon),    x.RulerOf(Body.Moon)), "Asc + ☉ − ruler of the sign of ☉", "Asc + ☽ − ruler of the sign of ☽"),

            New( 7, "Marriage of Men",            x => L(x, x.P(Body.Venus),    x.P(Body.Saturn)),   null,                       "Asc + ♀ − ♄",        null),
            New( 7, "Marriage of Women",          x => L(x, x.P(Body.Saturn),   x.P(Body.Venus)),    null,                       "Asc + ♄ − ♀",        null),
            New( 7, "Courtship",                  x => L(x, x.P(Body.Venus),    x.P(Body.Sun)),      null,                       "Asc + ♀ − ☉",        null),
            New( 7, "Lawsuits",                   x => L(x, x.P(Body.Jupiter),  x.P(Body.Mars)),     x => L(x, x.P(Body.Mars),     x.P(Body.Jupiter)),  "Asc + ♃ − ♂",        "Asc + ♂ − ♃"),

            New( 8, "Death",                      x => Norm(x.P(Body.Saturn) + x.Cusp(8) - x.P(Body.Moon)), null, "♄ + start of the 8th house − ☽", null),
            New( 8, "the Dangerous Year",         x => L(x, x.C[x.SyzygyLord],  x.P(Body.Saturn)),   null,                       "Asc + ruler of the syzygy − ♄",    null),
            New( 8, "Inheritance",                x => L(x, x.Cusp(8),          x.RulerOfHouse(8)),  null,                       "Asc + start of the 8th house − ruler of the 8th", null),

            New( 9, "Travel",                     x => L(x, x.Cusp(9),          x.RulerOfHouse(9)),  null,                       "Asc + start of the 9th house − ruler of the 9th", null),
            New( 9, "Travel by Water",            x => L(x, 105,                x.P(Body.Saturn)),   x => L(x, x.P(Body.Saturn),   105),               "Asc + 15° ♋ − ♄",        "Asc + ♄ − 15° ♋"),
            New( 9, "Faith",                      x => L(x, x.P(Body.Mercury),  x.P(Body.Moon)),     x => L(x, x.P(Body.Moon),     x.P(Body.Mercury)),  "Asc + ☿ − ☽",        "Asc + ☽ − ☿"),
            New( 9, "Knowledge",                  x => L(x, x.P(Body.Jupiter),  x.P(Body.Sun)),      x => L(x, x.P(Body.Sun),      x.P(Body.Jupiter)),  "Asc + ♃ − ☉",        "Asc + ☉ − ♃"),
            New( 9, "News",                       x => L(x, x.P(Body.Moon),     x.P(Body.Mercury)),  null,                       "Asc + ☽ − ☿",        null),

            New(10, "Kingship and Honours",       x => L(x, 19,                 x.P(Body.Sun)),      x => L(x, 33,                 x.P(Body.Moon)),    "Asc + 19° ♈ − ☉",        "Asc + 3° ♉ − ☽"),
            New(10, "Work",                       x => L(x, x.P(Body.Jupiter),  x.P(Body.Sun)),      x => L(x, x.P(Body.Sun),      x.P(Body.Jupiter)),  "Asc + ♃ − ☉",        "Asc + ☉ − ♃"),
            New(10, "the Mother",                 x => L(x, x.P(Body.Moon),     x.P(Body.Venus)),    x => L(x, x.P(Body.Venus),    x.P(Body.Moon)),     "Asc + ☽ − ♀",        "Asc + ♀ − ☽"),
            New(10, "Power",                      x => L(x, x.P(Body.Moon),     x.P(Body.Mars)),     x => L(x, x.P(Body.Mars),     x.P(Body.Moon)),     "Asc + ☽ − ♂",        "Asc + ♂ − ☽"),
            New(10, "Trade",                      x => L(x, x.Fortune,          x.Spirit),           x => L(x, x.Spirit,           x.Fortune),          "Asc + Fortune − Spirit", "Asc + Spirit − Fortune"),

            New(11, "Friends",                    x => L(x, x.P(Body.Mercury),  x.P(Body.Moon)),     null,                       "Asc + ☿ − ☽",        null),
            New(11, "Hopes",                      x => L(x, x.P(Body.Mercury),  x.P(Body.Jupiter)),  x => L(x, x.P(Body.Jupiter),   x.P(Body.Mercury)), "Asc + ☿ − ♃",        "Asc + ♃ − ☿"),
            New(11, "Good Repute",                x => L(x, x.P(Body.Sun),      x.Fortune),          x => L(x, x.Fortune,          x.P(Body.Sun)),     "Asc + ☉ − Fortune",      "Asc + Fortune − ☉"),

            New(12, "Enemies",                    x => L(x, x.P(Body.Mars),     x.P(Body.Saturn)),   null,                       "Asc + ♂ − ♄",        null),
            New(12, "Secret Enemies",             x => L(x, x.Cusp(12),         x.RulerOfHouse(12)), null,                       "Asc + start of the 12th house − ruler of the 12th", null),
            New(12, "Sorrow and Burdens",         x => L(x, x.Fortune,          x.Spirit),           null,                       "Asc + Fortune − Spirit", null),
        };

        /// <summary>
        /// Builds the whole reading for one profile. The steps run in order: context, syzygy,
        /// Hermetic values, tiles, wheel, calculation log, Hermetic cards, then the house-lot cards
        /// and table.
        /// </summary>
        public override Reading Compute(Profile p)
        {
            Moment m = p.NeedBirth();
            // All longitudes, the ascendant, the house placements and the day flag come from this
            // one chart.
            Chart c = Chart.Of(m);
            // Sect of the birth; it selects every day/night formula below.
            bool day = c.Day;
            Ctx x = new Ctx { C = c, Asc = c.Asc };

            // Fortune: day — Asc + ☽ − ☉; night — Asc + ☉ − ☽; Spirit — the converse
            x.Fortune = day ? L(x, c[Body.Moon], c[Body.Sun]) : L(x, c[Body.Sun], c[Body.Moon]);
            // Fortune and Spirit must be set before values and HouseLots are evaluated, because
            // several lots read them from the context.
            x.Spirit  = day ? L(x, c[Body.Sun], c[Body.Moon]) : L(x, c[Body.Moon], c[Body.Sun]);
            double sunLon = c[Body.Sun];
            // Diff is taken as an absolute separation. Saturn 10° either side of the Sun counts,
            // while 15° or more does not.
            x.SaturnUnderBeams = Math.Abs(Diff(c[Body.Saturn], sunLon)) < 15;

            // prenatal syzygy: the last phase before birth; a full moon is taken by the Sun by day, by the Moon at night; the lord by the sign of the syzygy
            double newMoon = NewMoonBefore(m.JdUT);
            // Searches for the full moon (phase 180) starting about half a synodic month after the
            // preceding new moon.
            double fullMoon = Phase(180, newMoon + 14.77);
            // If the full moon found after the preceding new moon falls after birth, the one
            // before that new moon is used instead, so fullMoon always precedes birth.
            if (fullMoon > m.JdUT) fullMoon = Phase(180, newMoon - 14.77);
            // Whichever phase is later, but still before birth, is the prenatal syzygy.
            bool isNew = newMoon > fullMoon;
            double syz = isNew ? newMoon : fullMoon;
            // At a new moon the Sun and Moon share a longitude, so the Moon's is used. A full moon
            // uses the Sun by day and the Moon by night, as the comment above states.
            x.Syzygy = isNew ? MoonLon(syz) : (day ? Sun(syz) : MoonLon(syz));
            // The lord comes from the sign of the chosen syzygy longitude, not from the house
            // system.
            x.SyzygyLord = Zodiac.Ruler[Zodiac.Sign(x.Syzygy)];

            // Order must match Hermetic and formulas index for index; positions 0 and 1 are
            // Fortune and Spirit and are drawn and toned gold.
            double[] values = { x.Fortune, x.Spirit,
                day ? L(x, x.Spirit, x.Fortune) : L(x, x.Fortune, x.Spirit),
                day ? L(x, x.Fortune, x.Spirit) : L(x, x.Spirit, x.Fortune),
                day ? L(x, x.Fortune, c[Body.Mars]) : L(x, c[Body.Mars], x.Fortune),
                day ? L(x, c[Body.Jupiter], x.Spirit) : L(x, x.Spirit, c[Body.Jupiter]),
                day ? L(x, x.Fortune, c[Body.Saturn]) : L(x, c[Body.Saturn], x.Fortune) };
            // formulas only describes the formulas in values; changing a formula in one array
            // without the other makes the log disagree with the value.
            string[] formulas = day
                ? new[] { "Asc + ☽ − ☉", "Asc + ☉ − ☽", "Asc + Spirit − Fortune", "Asc + Fortune − Spirit", "Asc + Fortune − ♂", "Asc + ♃ − Spirit", "Asc + Fortune − ♄" }
                : new[] { "Asc + ☉ − ☽", "Asc + ☽ − ☉", "Asc + Fortune − Spirit", "Asc + Spirit − Fortune", "Asc + ♂ − Fortune", "Asc + Spirit − ♃", "Asc + ♄ − Fortune" };

            Book book = Book;
            Reading r = new Reading();
            // Whole-sign houses of Fortune and Spirit, shown in their tiles.
            int fh = c.WholeSignHouse(x.Fortune), sh = c.WholeSignHouse(x.Spirit);
            r.Tiles(new[] {
                new Tile("Birth", day ? "diurnal" : "nocturnal", day ? "Sun above the horizon" : "Sun under the earth"),
                new Tile("Fortune", Short(x.Fortune), InHouse(fh)),
                new Tile("Spirit", Short(x.Spirit), InHouse(sh)),
                new Tile("Ascendant", Short(c.Asc), Names[Sign(c.Asc)]) });

            // --- drawing: chart with the seven lots ---
            List<WheelPoint> lots = new List<WheelPoint>();
            // The last argument marks Fortune and Spirit (i < 2) as emphasised points on the wheel
            // alongside their gold scheme.
            for (int i = 0; i < 7; i++)
                lots.Add(new WheelPoint(values[i], Hermetic[i].Substring(0, 1),
                    Hermetic[i] + " " + Short(values[i]), i < 2 ? Schemes.Gold : Schemes.Rose, i < 2));
            // The drawing is passed as a lambda, so the wheel is built only when the portrait is
            // rendered. It uses whole-sign houses with the seven lots overlaid.
            r.Portrait("Chart and the seven lots", () => Wheel.Chart(c, "whole", lots, true, false));

            // The calculation log lists the birth moment, the sect reasoning, the planet and
            // ascendant positions, and each Hermetic lot with its formula text.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(m.ToString());
            // The Sun's whole-sign house from the ascendant is shown as the evidence for the day
            // or night birth.
            sb.AppendLine("Sun " + Short(sunLon) + " in the " + Words.Ord(c.WholeSignHouse(sunLon)) + " sign from Asc → " + (day ? "DAY" : "NIGHT") + " birth");
            foreach (Body pl in Planets.Seven)
                sb.AppendLine("  " + Planets.Glyph(pl) + " " + Short(c[pl]) + " = " + Dec(c[pl]) + (c.Retro(pl) ? " R" : ""));
            sb.AppendLine("  Asc " + Short(c.Asc) + " = " + Dec(c.Asc));
            sb.AppendLine();
            for (int i = 0; i < 7; i++)
                sb.AppendLine(Hermetic[i].PadRight(14) + formulas[i].PadRight(24) + " = " + Short(values[i]) + ", " + Words.Ord(c.WholeSignHouse(values[i])) + " sign");
            if (x.SaturnUnderBeams) sb.AppendLine("\n♄ under the beams of ☉ (closer than 15°) → the father's lot uses ♃ for ♄");
            // Reports which syzygy was chosen, its date from the Julian day, its sign and its
            // ruler.
            sb.AppendLine("Prenatal syzygy: " + (isNew ? "new moon " : "full moon ") + FromJD(syz).ToString("dd.MM.yyyy") + " in " + In[Sign(x.Syzygy)] + " → ruler: " + Planets.Name(x.SyzygyLord));
            r.Calc("Calculation", sb.ToString());

            r.Head("The Seven Hermetic Lots", "after Paul of Alexandria; the house is a whole sign from the Ascendant");
            // One card per Hermetic lot, looked up by "Lot of" plus its name, toned like the wheel
            // points.
            for (int i = 0; i < 7; i++)
            {
                int h = c.WholeSignHouse(values[i]);
                r.Card(book.Entry("Lot of " + Hermetic[i], Hermetic[i] + " " + InHouse(h), null), i < 2 ? Tone.Gold : Tone.Rose,
                    Hermetic[i] + " — " + Long(values[i]) + ", " + Words.Ord(h) + " house");
            }
            r.Card(book.Entry("Part of Fortune in the Twelve Signs", "Fortune in " + In[Sign(x.Fortune)], null), Tone.Gold, null);

            // The lord of Fortune is the ruler of Fortune's sign. Its whole-sign house and whether
            // it sees Fortune's sign go into the card.
            Body lord = Zodiac.Ruler[Sign(x.Fortune)];
            int lh = c.WholeSignHouse(c[lord]);
            bool seesF = Planets.Sees(Sign(x.Fortune), c.Sign(lord));
            // Moon and Venus are called "lady" and every other ruler "lord".
            r.Card(book.Entry("Lord of Fortune: " + Planets.Name(lord), Planets.Name(lord) + ", " + (lord == Body.Moon || lord == Body.Venus ? "lady" : "lord") + " of Fortune, " + InHouse(lh), null), Tone.Rose,
                Planets.Name(lord) + ", " + (lord == Body.Moon || lord == Body.Venus ? "lady" : "lord") + " of Fortune, " + InHouse(lh) + (seesF ? " — sees its lot" : " — does not see its lot"));

            // --- Lots of the houses ---
            r.Head("Lots of the Houses", "strong or weak — by the house of the lot, the condition of its lord and whether the lord sees the lot");
            List<string[]> rows = new List<string[]>();
            // Looping houses 1 to 12 and filtering by House orders the lots by house first, then
            // by their position in HouseLots.
            for (int h = 1; h <= 12; h++)
                foreach (Lot l in HouseLots.Where(l2 => l2.House == h))
                {
                    // Lots built with a null night formula already hold the day formula in Night,
                    // so this call is always defined.
                    double v = day ? l.Day(x) : l.Night(x);
                    int lotHouse = c.WholeSignHouse(v);
                    // The lot's lord is the ruler of the sign the lot falls in.
                    Body ld = Zodiac.Ruler[Sign(v)];
                    bool sees = Planets.Sees(Sign(v), c.Sign(ld));
                    // Only the sign of the dignity value counts toward the score below, so any
                    // positive dignity adds exactly 1.
                    int dig = Dignity(ld, c.Sign(ld));
                    // angular houses strengthen the lot, the 6th, 8th and 12th weaken it
                    int score = (sees ? 1 : -1) + (lotHouse % 3 == 1 ? 1 : new[] { 6, 8, 12 }.Contains(lotHouse) ? -1 : 0) + Math.Sign(dig);
                    // Jupiter and Venus sharing the lot's sign add one point in total, even when
                    // both are there.
                    if (Sign(c[Body.Jupiter]) == Sign(v) || Sign(c[Body.Venus]) == Sign(v)) score++;
                    // Saturn or Mars in the lot's sign costs one point in total, unless that
                    // planet is itself the lot's lord.
                    if ((Sign(c[Body.Saturn]) == Sign(v) && ld != Body.Saturn) || (Sign(c[Body.Mars]) == Sign(v) && ld != Body.Mars)) score--;
                    // A score of zero counts as weak. For example, a lord that sees the lot (+1)
                    // in the 8th house (−1) with no dignity scores 0 and is weak, while adding
                    // Jupiter in the sign (+1) makes it strong.
                    bool strong = score > 0;
                    // The table row repeats the lot, its place, house, lord placement and
                    // condition shown on the card.
                    rows.Add(new[] { l.Short, Short(v), lotHouse.ToString(), Glyph(ld) + " in the " + Words.Ord(c.WholeSignHouse(c[ld])) + ", " + (sees ? "sees" : "does not see"), strong ? "strong" : "weak" });

                    // Looks up the strong or weak text for this lot in its house's section of the
                    // book.
                    BookEntry be = FindHouseLot(book, h, l.Name, strong);
                    // The explanation lists aspect, dignity (only when nonzero) and house,
                    // matching three of the score's terms.
                    string why = (sees ? "the lord sees the lot" : "the lord is in aversion") + (dig != 0 ? ", " + Planets.Name(ld) + " " + DignityName(dig) : "") + ", " + Words.Ord(lotHouse) + " house";
                    r.Card(be, strong ? Tone.Rose : Tone.Muted, "Lot of " + l.Name + " — " + Long(v) + " · " + (strong ? "strong" : "weak") + " (" + why + ")");
                }
            // The table is built lazily from the rows collected above, one row per house lot.
            r.Visual("All lots of the houses", () => Vis.Table(new[] { "Lot", "Place", "House", "Lord", "Condition" }, rows));
            return r;
        }

        /// <summary>
        /// Thin wrapper so the class calls InHouse without the Planets prefix.
        /// </summary>
        private static string InHouse(int h)
        {
            return Planets.InHouse(h);
        }

        /// <summary>
        /// Looks up a book entry in the section named for the house, for example "Lots of the
        /// Fourth House". It first tries a key starting with "Lot of" plus the full name, ignoring
        /// case and ending in "strong" or "weak". If that fails, it tries a shorter key of the
        /// article plus only the first word, so "the Death of Brothers" falls back to "Lot of the
        /// Death" and "Marriage of Men" to "Lot of Marriage". If neither matches, it returns null.
        /// </summary>
        private static BookEntry FindHouseLot(Book b, int house, string name, bool strong)
        {
            string section = "Lots of the " + HouseWord[house] + " House";
            // The article is kept apart so the first-word fallback does not stop at "the".
            string article = name.StartsWith("the ") ? "the " : "";
            string rest = name.Substring(article.Length);
            string fallbackKey = "Lot of " + article + rest.Split(' ')[0];
            string tail = strong ? "strong" : "weak";
            return b.In(section).FirstOrDefault(e => e.Key.StartsWith("Lot of " + name, StringComparison.OrdinalIgnoreCase) && e.Key.EndsWith(tail))
                ?? b.In(section).FirstOrDefault(e => Book.Starts(e.Key, fallbackKey) && e.Key.EndsWith(tail));
        }

        /// <summary>
        /// Index 0 is a placeholder so house numbers 1 to 12 index the word directly.
        /// </summary>
        private static readonly string[] HouseWord = { "", "First", "Second", "Third", "Fourth", "Fifth", "Sixth", "Seventh", "Eighth", "Ninth", "Tenth", "Eleventh", "Twelfth" };
    }
}
