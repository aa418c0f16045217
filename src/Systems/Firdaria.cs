/*
 * Computes a firdaria reading for a birth and a target moment, and fills a Reading with tiles, a
 * wheel, a calculation text and cards drawn from the book. Compute lays the whole life out as
 * Period records in complete 75-year cycles and finds the one that contains the age. Unless that
 * period's lord is a node, it is split into seven subperiods in Chaldean order. The same period
 * list, the current period and the subperiod index then feed the calculation text, the Add*Card
 * helpers, LifeRows and DrawWheel, which is passed to Portrait as a lambda.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using Astrograph.Controls;
using Astrograph.Core;
using static Astrograph.Systems.TimeLordTools;

namespace Astrograph.Systems
{
    /// <summary>
    /// Firdaria — the planetary periods of life. The diurnal order begins with
    /// the Sun, the nocturnal with the Moon; after 75 years the sequence starts
    /// over, and the second cycle is read in the language of old age.
    /// </summary>
    public sealed class Firdaria : NumSystem
    {
        public override int BookNo { get { return 10; } }
        public override string Name { get { return "Firdaria"; } }
        public override string Icon { get { return "\uE823"; } }
        public override Field[] Fields { get { return new[] { Field.Date, Field.Time, Field.Place, Field.Lat, Field.Lon, Field.Zone, Field.Target, Field.TargetTime }; } }

        /// <summary>
        /// The two sequences hold the same nine lords, each in its own order. Both end with the
        /// nodes, so every cycle closes with the Dragon's Head and then the Dragon's Tail.
        /// </summary>
        static readonly Body[] DayOrder = { Body.Sun, Body.Venus, Body.Mercury, Body.Moon, Body.Saturn, Body.Jupiter, Body.Mars, Body.Rahu, Body.Ketu };
        static readonly Body[] NightOrder = { Body.Moon, Body.Saturn, Body.Jupiter, Body.Mars, Body.Sun, Body.Venus, Body.Mercury, Body.Rahu, Body.Ketu };
        /// <summary>
        /// Lengths in years, indexed by the lord's enum value rather than by position in an order,
        /// in the same lord order as OfName. The nine values add to 75, which is the cycle length
        /// that Compute, the calculation text and DrawWheel all assume.
        /// </summary>
        static readonly int[] PeriodYears = { 10, 9, 13, 8, 7, 12, 11, 3, 2 };

        /// <summary>The genitive name each lord gives its period to ("Period of the Sun").</summary>
        static readonly string[] OfName = { "the Sun", "the Moon", "Mercury", "Venus", "Mars", "Jupiter", "Saturn", "the North Node", "the South Node" };
        /// <summary>
        /// Indexed by the subperiod index, 0 to 6, so it must keep seven entries.
        /// </summary>
        static readonly string[] Ordinal = { "first", "second", "third", "fourth", "fifth", "sixth", "seventh" };

        /// <summary>
        /// One major period. Start and Len are ages in years from birth, Cycle is the 0-based
        /// 75-year cycle, and Index is the position within the day or night order.
        /// </summary>
        sealed class Period
        {
            public Body Lord;
            public double Start, Len;
            public int Cycle, Index;
            public double End { get { return Start + Len; } }
            public bool Node { get { return Lord == Body.Rahu || Lord == Body.Ketu; } }
            /// <summary>
            /// Gives the i-th subperiod lord. Only meaningful for the seven planets, so callers
            /// check Node first.
            /// </summary>
            public Body Sub(int i) { return Chaldean(Lord, i); }
        }

        /// <summary>
        /// Steps i places along Planets.Chaldean from the lord and wraps at 7, so i = 0 returns the
        /// lord itself. Subperiod one of any era therefore belongs to its own lord. A lord missing
        /// from that array gives IndexOf −1, which is why nodes are never passed in.
        /// </summary>
        static Body Chaldean(Body lord, int i)
        {
            var a = Array.IndexOf(Planets.Chaldean, lord);
            return Planets.Chaldean[(a + i) % 7];
        }

        static string Glyph(Body b) { return Planets.Glyph(b); }

        /// <summary>
        /// Nodes get their dragon names here. Every other body takes the shared planet name.
        /// </summary>
        static string LordName(Body b)
        {
            switch (b)
            {
                case Body.Ketu: return "Dragon’s Tail";
                case Body.Rahu: return "Dragon’s Head";
                default: return Planets.Name(b);
            }
        }

        public override Reading Compute(Profile p)
        {
            var birth = p.NeedBirth();
            var chart = Chart.Of(birth);
            var target = p.TargetMoment();
            var from = birth.Local;
            var to = target.Local;
            // NeedInput carries a message for the user. It stops the count before Age could
            // produce a negative value that no period would contain.
            if (to < from) throw new NeedInput("The date of the reckoning is earlier than the birth. Give a date after the birth or leave the field empty — then the count is for today.");

            // chart.Day picks the order. A diurnal chart starts from the Sun, a nocturnal one from
            // the Moon.
            var day = chart.Day;
            var order = day ? DayOrder : NightOrder;
            var age = Age(from, to);

            // All periods in whole cycles, until the count passes 95 years
            // or the age asked, whichever is later.
            var all = new List<Period>();
            // The loop adds nine periods at a time and tests only between cycles, so it always
            // ends past stop, and therefore past the age. For age 40, stop is 95: t goes to 75,
            // then to 150, giving two cycles of 18 periods. For age 160 it runs to 225, giving
            // three cycles.
            var stop = Math.Max(age, 95);
            double t = 0; int cyc = 0;
            while (t <= stop)
            {
                for (int i = 0; i < 9; i++)
                {
                    var lord = order[i];
                    var x = new Period { Lord = lord, Start = t, Len = PeriodYears[(int)lord], Cycle = cyc, Index = i };
                    all.Add(x);
                    t += x.Len;
                }
                cyc++;
            }
            // Intervals are half-open, so an age landing exactly on a boundary belongs to the
            // later period. The loop above guarantees that First finds a match.
            var cur = all.First(x => age >= x.Start && age < x.End);

            // subperiod: a seventh part of the period length
            var subLen = cur.Len / 7.0;
            // Example: a Sun period from 0 to 10 has subLen ≈ 1.4286. At age 4.0, 4.0 / 1.4286 ≈
            // 2.8, so the index is 2. Clamping at 6 keeps an age just under End from yielding 7
            // through rounding. Nodes get −1, and sub falls back to the lord.
            var subIdx = cur.Node ? -1 : (int)Math.Min(6, Math.Floor((age - cur.Start) / subLen));
            var sub = subIdx >= 0 ? cur.Sub(subIdx) : cur.Lord;
            var bk = Book;

            var r = new Reading();
            var lordPair = cur.Node ? Glyph(cur.Lord) : Glyph(cur.Lord) + "/" + Glyph(sub);
            // AtAge turns ages back into dates from the local birth moment. A node's subperiod
            // dates are the whole period's dates.
            var ps = AtAge(from, cur.Start);
            var pe = AtAge(from, cur.End);
            var ss = subIdx >= 0 ? AtAge(from, cur.Start + subIdx * subLen) : ps;
            var se = subIdx >= 0 ? AtAge(from, cur.Start + (subIdx + 1) * subLen) : pe;
            r.Tiles(new Tile("Birth", day ? "diurnal" : "nocturnal", day ? "first lord — the Sun" : "first lord — the Moon"),
                new Tile("Age", F(age, "0.0"), "years on " + D(to)),
                new Tile("Period", Glyph(cur.Lord) + " " + LordName(cur.Lord), "age " + Ages(cur) + ", " + ps.Year + "–" + pe.Year),
                new Tile("Subperiod", lordPair, cur.Node ? "the nodes are not divided" : MonthYear(ss) + " — " + MonthYear(se)));

            // the current cycle on a wheel — the lit arc is the subperiod
            var cycleNo = cur.Cycle;
            // The wheel shows only the cycle that contains the current period. Its title names the
            // cycle only from the second one on.
            r.Portrait("Wheel of the firdaria" + (cycleNo > 0 ? " · " + Words.Ord(cycleNo + 1) + " cycle" : ""),
                () => DrawWheel(all.Where(x => x.Cycle == cycleNo).ToList(), age, cur, subIdx, day));

            var calc = new StringBuilder();
            calc.AppendLine(birth.ToString());
            calc.AppendLine("☉ " + Zodiac.Short(chart[Body.Sun]) + ", Asc " + Zodiac.Short(chart.Asc) + " → the Sun " + (day ? "above the horizon: a DIURNAL birth, life opens with the Sun" : "below the earth: a NOCTURNAL birth, life opens with the Moon"));
            calc.AppendLine((day ? "Diurnal" : "Nocturnal") + " order: " + string.Join(" ", order.Select(x => Glyph(x) + PeriodYears[(int)x])) + " = 75 years");
            // Lists periods up to age 95, or further when the current period runs past 95. The
            // current period is marked with an arrow.
            foreach (var x in all.Where(q => q.Start < Math.Max(95, cur.End)))
            {
                if (x.Index == 0 && x.Cycle > 0) calc.AppendLine("  " + Words.Ord(x.Cycle + 1) + " cycle:");
                calc.AppendLine($"  {Glyph(x.Lord)} {LordName(x.Lord),-14} {Ages(x),-9} {D(AtAge(from, x.Start))} – {D(AtAge(from, x.End))}" + (x == cur ? "   ◄" : ""));
            }
            calc.AppendLine();
            calc.AppendLine(D(to) + ". Age ≈ " + F(age, "0.00") + " years.");
            // The current cycle starts at 75 times its 0-based index, for example 75 years for the
            // second cycle.
            if (cur.Cycle > 0) calc.AppendLine("  " + Words.Ord(cur.Cycle + 1) + " cycle (from " + (75 * cur.Cycle) + " years).");
            calc.AppendLine("  Major period: " + Glyph(cur.Lord) + " " + LordName(cur.Lord) + " " + Ages(cur) + ".");
            if (cur.Node)
                calc.AppendLine("  The nodes are not divided: " + (cur.Lord == Body.Rahu ? "the three years of the Dragon’s Head" : "the two years of the Dragon’s Tail") + " run as one piece.");
            else
            {
                // The fraction is printed with the truncated index, so the reader can check how
                // the subperiod was chosen.
                var frac = (age - cur.Start) / subLen;
                calc.AppendLine("  Subperiod = " + cur.Len + " / 7 = " + F(subLen, "0.0000") + " years.");
                calc.AppendLine("  (" + F(age, "0.00") + " − " + cur.Start + ") / " + F(subLen, "0.0000") + " = " + F(frac, "0.00") + " → whole part " + subIdx + " → the " + Ordinal[subIdx] + " subperiod.");
                // Lists the subperiods from the first up to the current one, with the current one
                // last.
                calc.AppendLine("  " + string.Join(" · ", Enumerable.Range(0, subIdx + 1).Select(i => Glyph(cur.Sub(i)) + " " + F(cur.Start + i * subLen, "0.00") + "–" + F(cur.Start + (i + 1) * subLen, "0.00"))));
                calc.AppendLine("  Result: " + lordPair + " — " + TextName(cur.Lord) + ", coloured by " + TextName(sub) + " (" + MonthYear(ss) + " — " + MonthYear(se) + ").");
            }
            r.Calc("Calculation", calc.ToString());

            r.Head("Era of " + OfName[(int)cur.Lord] + ", age " + Ages(cur), D(ps) + " – " + D(pe) + (cur.Cycle > 0 ? ", " + Words.Ord(cur.Cycle + 1) + " cycle" : ""));
            AddPeriodCard(r, bk, cur, day, Tone.Gold, true);
            if (!cur.Node)
            {
                var pair = Glyph(cur.Lord) + "/" + Glyph(sub);
                // Only the current lord/sub pairing gets a gold card here. The seven-row loop
                // below skips that index so it is not shown twice.
                r.Card(bk.Entry("Major Period × Subperiod", pair, "Period of " + OfName[(int)cur.Lord]), Tone.Gold, lordPair + " — now, " + MonthYear(ss) + " — " + MonthYear(se));
            }
            AddSeasonCard(r, bk, cur, day);
            var specialH = "Special Cases";
            if (cur.Node)
            {
                // A node has no sign dignity or subperiods. Its card is its whole-sign house
                // instead.
                AddNodeHouseCard(r, bk, chart, cur.Lord);
                r.Card("The nodes in the chart", Para(bk, specialH, "The nodes in the chart."), Tone.Azure);
            }
            else
            {
                var lord = cur.Lord;
                var sign = chart.Sign(lord);
                var house = chart.WholeSignHouse(chart[lord]);
                var dign = Planets.Dignity(lord, sign);
                r.Card(LordName(lord) + " at birth: " + Zodiac.Long(chart[lord]) + ", " + Words.Ord(house) + " house" + (dign != 0 ? ", " + Planets.DignityName(dign) : "") + (chart.Retro(lord) ? ", retrograde" : ""),
                    Para(bk, specialH, "The lord of the period in the chart."), Tone.Azure);
            }
            if (age >= 75) r.Card("The second cycle of life", Para(bk, specialH, "After seventy-five years."), Tone.Azure);
            // The smaller absolute difference of the Sun from the Ascendant and from the point
            // opposite it. Under 5° the Sun is treated as lying on the horizon, so the day or
            // night choice is marginal.
            var sep = Math.Min(Math.Abs(Ephemeris.Diff(chart[Body.Sun], chart.Asc)), Math.Abs(Ephemeris.Diff(chart[Body.Sun], chart.Asc + 180)));
            if (sep < 5)
                r.Card("The Sun right at the horizon (" + F(sep, "0.0") + "°)", Para(bk, specialH, "Birth at twilight."), Tone.Rose);
            // Beyond this latitude, in either hemisphere, a separate card is added.
            if (Math.Abs(birth.Lat) > 66.56)
                r.Card("Birth beyond the polar circle", Para(bk, specialH, "Birth beyond the polar circle."), Tone.Rose);

            // the seven subperiods of the major period, then all eras of life
            if (!cur.Node)
            {
                // Each row is one seventh of the major period. The starting ages come from
                // cur.Start + i·subLen, so all seven rows together fill the period exactly.
                r.Head("Seven chapters of the era of " + OfName[(int)cur.Lord], "subperiods of " + F(subLen, "0.0000") + " years, in the Chaldean order from the lord");
                var rows = new List<string[]>();
                for (int i = 0; i < 7; i++)
                {
                    var subLord = cur.Sub(i);
                    double a0 = cur.Start + i * subLen, a1 = a0 + subLen;
                    rows.Add(new[] { (i + 1).ToString(), Glyph(cur.Lord) + "/" + Glyph(subLord), F(a0, "0.00") + "–" + F(a1, "0.00"),
                        MonthYear(AtAge(from, a0)) + " — " + MonthYear(AtAge(from, a1)), i == subIdx ? "◄ now" : "" });
                    // Every subperiod except the current one gets a dim card. The current pairing
                    // already has its gold card above.
                    if (i != subIdx)
                        r.Card(bk.Entry("Major Period × Subperiod", Glyph(cur.Lord) + "/" + Glyph(subLord), "Period of " + OfName[(int)cur.Lord]), Tone.Dim,
                            (i + 1) + ". " + Glyph(cur.Lord) + "/" + Glyph(subLord) + " — " + MonthYear(AtAge(from, a0)) + " — " + MonthYear(AtAge(from, a1)));
                }
                r.Visual("Subperiods of the era of " + OfName[(int)cur.Lord], () => Vis.Table(new[] { "No.", "Lords", "Age", "Dates", "" }, rows));
                r.Card("How to Read an Era as a Whole", bk.Section("How to Read an Era as a Whole"), Tone.Rose);
            }
            r.Head("All eras of life", (day ? "diurnal" : "nocturnal") + " order; in the second cycle the lords speak the language of old age");
            // The other eras before age 95, all with the same card layout. Node eras are shown in
            // rose and followed by their house card.
            foreach (var x in all.Where(q => q.Start < 95 && !ReferenceEquals(q, cur)))
            {
                AddPeriodCard(r, bk, x, day, x.Node ? Tone.Rose : Tone.Dim, false);
                if (x.Node) AddNodeHouseCard(r, bk, chart, x.Lord);
            }
            // Uses the same cut-off as the calculation text above, so the two listings cover the
            // same periods.
            r.Calc("The whole life by periods (subperiods — year of start)", LifeRows(all.Where(q => q.Start < Math.Max(95, cur.End)).ToList(), from, cur));
            return r;
        }

        /// <summary>
        /// Start and End are whole years, because every length is an integer, so this prints as
        /// "10–18".
        /// </summary>
        static string Ages(Period x) { return x.Start + "–" + x.End; }
        static string MonthYear(DateTime d) { return TimeLordTools.MonthYear(d); }
        static string TextName(Body b)
        {
            string[] a = { "the Sun", "the Moon", "Mercury", "Venus", "Mars", "Jupiter", "Saturn" };
            // The seven planets use their text names by enum value. Nodes, at 7 and up,
            // fall back to LordName.
            return (int)b < 7 ? a[(int)b] : LordName(b);
        }
        /// <summary>
        /// Looks up the lord's entry under "Major Periods" and does nothing if the book has no such
        /// entry. SplitParts returns the text before the first marker as intro and fills parts
        /// keyed by each matched marker. The pattern's ", \S" means a marker counts only when a
        /// comma, a space and a non-space character follow it.
        /// </summary>
        static void AddPeriodCard(Reading r, Book bk, Period x, bool day, Tone tone, bool main)
        {
            string head = Glyph(x.Lord) + " Period of " + OfName[(int)x.Lord];
            var e = bk.Entry("Major Periods", head, null);
            if (e == null) return;
            List<KeyValuePair<string, string>> parts;
            var intro = SplitParts(e.Text, @"(In the second cycle, born by day|In the second cycle, born by night|Born by day|Born by night), \S", out parts);
            // the first and second cycles have their own day/night readings;
            // later cycles get the introduction only
            var want = x.Cycle == 0 ? (day ? "Born by day" : "Born by night") : (day ? "In the second cycle, born by day" : "In the second cycle, born by night");
            // From the third cycle on, part stays null and only intro is shown.
            var part = x.Cycle <= 1 ? parts.Where(kv => kv.Key == want).Select(kv => kv.Value).FirstOrDefault() : null;
            var text = part == null ? intro : intro + "\n\n" + part;
            // When the text is null, the card gets a null title as well. The tag "— now" is added
            // only for the current period.
            r.Card(text == null ? null : Glyph(x.Lord) + " " + LordName(x.Lord) + ", age " + Ages(x) + (x.Cycle > 0 ? " (" + Words.Ord(x.Cycle + 1) + " cycle)" : "") + (main ? " — now" : ""), text, tone);
        }

        static void AddSeasonCard(Reading r, Book bk, Period x, bool day)
        {
            // The key is the glyph followed by a space. It must match the heading in the book as
            // it is written.
            var e = bk.Entry("Nine Lords in the Three Seasons of Life", Glyph(x.Lord) + " ", null);
            if (e == null) return;
            List<KeyValuePair<string, string>> parts;
            SplitParts(e.Text, @"(Early years|Maturity|Old age) \(", out parts);
            // Any cycle after the first is old age. Otherwise the start age decides. Using the
            // diurnal lengths, Mercury at 18 is early years, the Moon at 31 is maturity, and Mars
            // at 63 is old age.
            var season = x.Cycle > 0 || x.Start >= 63 ? "Old age" : x.Start <= 20 ? "Early years" : "Maturity";
            var text = parts.Where(kv => kv.Key == season).Select(kv => kv.Value).FirstOrDefault();
            r.Card(LordName(x.Lord) + " in the three seasons of life: " + season.ToLower(), text, Tone.Rose);
        }

        static void AddNodeHouseCard(Reading r, Book bk, Chart chart, Body node)
        {
            // Takes the node's whole-sign house and finds the table row whose first cell holds
            // that house number.
            var house = chart.WholeSignHouse(chart[node]);
            foreach (var row in Rows(bk, "Nodes in All Houses of the Birth Chart"))
            {
                // Skips short rows, header rows and rows for other houses. If no row matches, no
                // card is added.
                if (row.Count < 3 || row[0].Header || row[0].Text.Trim() != house.ToString()) continue;
                // Column 1 holds the Dragon's Head text and column 2 the Dragon's Tail text.
                var text = node == Body.Rahu ? row[1].Text : row[2].Text;
                r.Card((node == Body.Rahu ? "☊ Dragon’s Head" : "☋ Dragon’s Tail") + " in the " + Words.Ord(house) + " house (" + Zodiac.Long(chart[node]) + ")", text, Tone.Rose);
                return;
            }
        }

        /// <summary>
        /// Writes one text line per period: glyph, ages, start and end years, then each subperiod's
        /// glyph with its start year. Nodes get a dash instead of subperiods. TrimEnd drops the
        /// final newline.
        /// </summary>
        static string LifeRows(List<Period> list, DateTime birth, Period cur)
        {
            var b = new StringBuilder();
            foreach (var x in list)
            {
                b.Append($"{Glyph(x.Lord)} {Ages(x),-7} {AtAge(birth, x.Start).Year}–{AtAge(birth, x.End).Year}  ");
                if (x.Node) b.Append("—");
                else for (int i = 0; i < 7; i++) b.Append(Glyph(x.Sub(i)) + AtAge(birth, x.Start + i * x.Len / 7).Year + " ");
                if (x == cur) b.Append(" ◄");
                b.AppendLine();
            }
            return b.ToString().TrimEnd();
        }

        /// <summary>The colour of a lord: the Sun and Jupiter gold, the Moon and Venus blue, Mars red, the nodes gray.</summary>
        static Color LordColor(Body b)
        {
            // Mercury and Saturn fall through to the default ink colour.
            switch (b)
            {
                case Body.Sun: case Body.Jupiter: return Schemes.Gold;
                case Body.Moon: case Body.Venus: return Schemes.Azure;
                case Body.Mars: return Schemes.Rose;
                case Body.Rahu: case Body.Ketu: return Schemes.Dim;
                default: return Schemes.Ink;
            }
        }

        /// <summary>
        /// The wheel of one seventy-five-year cycle: the cycle starts at the
        /// top, the periods run around it, and an inner ring divides each
        /// planetary period into its seven subperiods (the nodes stay whole).
        /// The current period and subperiod are lit.
        /// </summary>
        static FrameworkElement DrawWheel(List<Period> cycle, double age, Period cur, int subIdx, bool day)
        {
            // The canvas is 580×580 and every ring is centred at (290, 290). The outer band,
            // 206–270, holds the periods and the inner band, 150–206, holds the subperiods.
            var c = Schemes.New(580, 580);
            Halo(c, 290, 290, 290, Schemes.Azure);
            // The cycle list is always nine whole periods, so element 0 exists and c0 is the
            // cycle's starting age, 0 or a multiple of 75.
            double c0 = cycle[0].Start;
            // from the start of the cycle at the top (90°): a = 90 − 360·(age − c0)/75
            Func<double, double> ang = a => 90 - 360 * (a - c0) / 75.0;
            foreach (var x in cycle)
            {
                bool main = ReferenceEquals(x, cur);
                var co = LordColor(x.Lord);
                double e0 = ang(x.End), s0 = ang(x.Start), mid = (e0 + s0) / 2;
                // Fill strength marks the state. The current period is strongest and in gold,
                // nodes are faintest, and the rest sit in between in their lord's colour.
                var arc = Sector(c, 290, 290, 206, 270, e0, s0,
                    A(main ? 90 : x.Node ? 12 : 30, main ? Schemes.Gold : co), A(144, Schemes.Gold), 1);
                if (main) Glow(arc, Schemes.Gold, 18);
                // the Dragon's Head and Tail are without subperiods — dotted
                if (x.Node)
                    for (double a = e0 + 2; a < s0; a += 3)
                    {
                        var p1 = P(290, 290, 210, a); var p2 = P(290, 290, 266, a + 1.5);
                        Schemes.Line(c, p1.X, p1.Y, p2.X, p2.Y, A(64, Schemes.Dim).Color, 0.8);
                    }
                var m = P(290, 290, 238, mid);
                // Only Ketu's two-year period is shorter than 3 years. It gets a smaller glyph and
                // shows only its start age, because the arc is too narrow for a range.
                C(c, new Point(m.X, m.Y - 9), Glyph(x.Lord), x.Len >= 3 ? 22 : 18, main ? Schemes.Gold : co, false, "Segoe UI Symbol");
                C(c, new Point(m.X, m.Y + 14), x.Len >= 3 ? x.Start + "–" + x.End : x.Start.ToString(), 11, main ? Schemes.Gold : Schemes.Dim, main, null);
                // the inner ring: seven subperiods, a node a plain gray sector
                if (x.Node)
                    Sector(c, 290, 290, 150, 206, e0, s0, A(8, Schemes.Dim), A(64, Schemes.Gold), 0.8);
                else
                {
                    var sLen = x.Len / 7;
                    for (int i = 0; i < 7; i++)
                    {
                        // a1 is the later edge of the subperiod and so the smaller angle, matching
                        // the argument order used for the outer band.
                        double a1 = ang(x.Start + (i + 1) * sLen), a2 = ang(x.Start + i * sLen);
                        // Only the current subperiod of the current period is lit. Every other
                        // subperiod takes its own lord's colour.
                        bool on = main && i == subIdx;
                        var subLord = x.Sub(i);
                        Sector(c, 290, 290, 150, 206, a1, a2, A(on ? 102 : 14, on ? Schemes.Gold : LordColor(subLord)), A(64, Schemes.Gold), 0.6);
                        var sm = P(290, 290, 178, (a1 + a2) / 2);
                        C(c, sm, Planets.Glyph(subLord), on ? 17 : 13, on ? Schemes.Gold : LordColor(subLord), on, "Segoe UI Symbol");
                    }
                }
            }
            Schemes.Ring(c, 290, 290, 270, A(176, Schemes.Gold).Color, 1.4, null);
            Schemes.Ring(c, 290, 290, 150, A(128, Schemes.Gold).Color, 1, null);
            // the start of the cycle, the current age
            Schemes.Line(c, 290, 144, 290, 10, A(192, Schemes.Gold).Color, 1.4);
            C(c, new Point(314, 10), c0 + " · " + (c0 + 75), 11, Schemes.Gold, true, null);
            // The age marker is a disk just outside the outer band and a glowing line across the
            // inner band, both at the age's angle.
            var ageAngle = ang(age);
            var q0 = P(290, 290, 142, ageAngle); var q1 = P(290, 290, 206, ageAngle); var q2 = P(290, 290, 279, ageAngle);
            Schemes.Disk(c, q2.X, q2.Y, 6, Schemes.Gold, false);
            var pen = new Line { X1 = q0.X, Y1 = q0.Y, X2 = q1.X, Y2 = q1.Y, Stroke = new SolidColorBrush(Schemes.Gold), StrokeThickness = 2.4 };
            Glow(pen, Schemes.Gold, 10);
            c.Children.Add(pen);
            C(c, new Point(290, 228), (day ? "diurnal" : "nocturnal") + " birth" + (cur.Cycle > 0 ? " · " + Words.Ord(cur.Cycle + 1) + " cycle" : ""), 12, Schemes.Dim, false, null);
            // Sub is called only when the period is not a node, so subIdx is 0 to 6 here, never
            // −1.
            var pair = cur.Node ? Glyph(cur.Lord) : Glyph(cur.Lord) + " / " + Glyph(cur.Sub(subIdx));
            var names = (cur.Node ? LordName(cur.Lord) : LordName(cur.Lord) + " · " + LordName(cur.Sub(subIdx)));
            C(c, new Point(290, 268), pair, 40, Schemes.Gold, false, "Segoe UI Symbol");
            C(c, new Point(290, 312), names, 14, Schemes.Ink, true, null);
            C(c, new Point(290, 336), "age " + F(age, "0.0"), 14, Schemes.Gold, false, null);
            C(c, new Point(290, 358), "period " + Ages(cur), 12, Schemes.Azure, false, null);
            return c;
        }
    }
}
