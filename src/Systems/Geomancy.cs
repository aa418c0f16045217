/*
 * Turns sixteen stroke counts into a Western geomantic reading and presents it. Compute reads the
 * question, house and rows fields, then reduces each count to one dot (odd) or two (even) to form
 * four mothers. From these it derives daughters, nieces, witnesses, judge and reconciler by
 * row-wise parity addition, and places twelve of the figures in houses. It tests the querent's and
 * the matter's figures for perfection and fills a Reading with tiles, a calculation text and cards
 * drawn from the book. Chart and Shield are passed to the Reading as callbacks that draw the house
 * chart and the shield. Every figure is an index 0–15 into the parallel tables, rows are int[4] of
 * 1s and 2s, and house arrays are 1-based with slot 0 unused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Astrograph.Controls;
using Astrograph.Core;

namespace Astrograph.Systems
{
    /// <summary>Astrological geomancy of the West.</summary>
    public sealed class Geomancy : NumSystem
    {
        private static readonly string[] HouseOptions = new[]
        {
            "I — life, the querent himself",
            "II — property, money",
            "III — brothers, neighbours, letters",
            "IV — father, home, land, end of the matter",
            "V — children, pleasures, news",
            "VI — illness, servants, labour",
            "VII — marriage, partner, lawsuit",
            "VIII — death, inheritance, debts",
            "IX — long journeys, faith, learning",
            "X — power, office, enterprise",
            "XI — friends, patrons, hopes",
            "XII — secret enemies, prison, grief"
        };

        /// <summary>
        /// Only the parity of each number matters to Compute, so any counts with the same odd/even
        /// pattern give the same chart. Roll supplies new text when "Draw" is used.
        /// </summary>
        static readonly Field RowsField = Field.Throw("geo.rows", "Sixteen rows of strokes",
            "13 12 9 15  14 10 11 7  9 13 12 11  16 11 8 12", Roll,
            "the number of strokes in each of the 16 rows, four groups of four: odd — one dot, even — two", "Draw");

        /// <summary>
        /// The default is House X (index 9), the same house Compute falls back to when the stored
        /// text matches no option.
        /// </summary>
        static readonly Field HouseField = Field.Choice("geo.house", "House of the question", HouseOptions, HouseOptions[9],
            "what the question is about: the table “Which Question Goes to Which House”");

        // The sixteen figures.
        static readonly string[] Latin = { "Via", "Populus", "Conjunctio", "Carcer", "Fortuna Major", "Fortuna Minor",
            "Acquisitio", "Amissio", "Laetitia", "Tristitia", "Puer", "Puella", "Rubeus", "Albus", "Caput Draconis", "Cauda Draconis" };
        /// <summary>
        /// Index f means the same figure in Latin, En, Pattern, Nature and the other per-figure
        /// tables, so they must keep one order and sixteen entries.
        /// </summary>
        static readonly string[] En = { "Way", "People", "Conjunction", "Prison", "Greater Fortune", "Lesser Fortune",
            "Gain", "Loss", "Joy", "Sorrow", "Boy", "Girl", "Red", "White", "Dragon’s Head", "Dragon’s Tail" };

        /// <summary>The rows of each figure, top to bottom: 1 — one dot, 2 — two dots.</summary>
        static readonly string[] Pattern = { "1111", "2222", "2112", "1221", "2211", "1122", "2121", "1212",
            "1222", "2221", "1121", "1211", "2122", "2212", "2111", "1112" };
        static readonly string[] PlanetOf = { "☽", "☽", "☿", "♄", "☉", "☉", "♃", "♀", "♃", "♄", "♂", "♀", "♂", "☿", "☊", "☋" };
        static readonly string[] SignOf = { "♋/♌", "♋/♑", "♍", "♓/♑", "♒/♌", "♉/♌", "♈/♐", "♏/♉", "♉/♓", "♒/♏", "♊/♈", "♎", "♊/♏", "♋/♊", "♑/♍", "♐/♍" };
        /// <summary>
        /// +1 good, −1 evil, 0 neutral. NatureWord turns this into a word, and the house cards use
        /// a negative value to choose the rose tone.
        /// </summary>
        static readonly int[] Nature = { 0, 0, 0, -1, 1, 1, 1, -1, 1, -1, -1, 1, -1, 1, 1, -1 };
        static readonly bool[] Mobile = { true, false, true, false, false, true, false, true, true, false, true, false, true, false, false, true };

        // House triangles on the chart, as coordinates in the unit square.
        static readonly double[][] HousePoly = {
            null,
            new[] { 0.0, .5, .25, .25, .25, .75 },
            new[] { 0.0, .5, 0.0, 1.0, .25, .75 },
            new[] { 0.0, 1.0, .5, 1.0, .25, .75 },
            new[] { .5, 1.0, .25, .75, .75, .75 },
            new[] { .5, 1.0, 1.0, 1.0, .75, .75 },
            new[] { 1.0, 1.0, 1.0, .5, .75, .75 },
            new[] { 1.0, .5, .75, .75, .75, .25 },
            new[] { 1.0, .5, 1.0, 0.0, .75, .25 },
            new[] { 1.0, 0.0, .5, 0.0, .75, .25 },
            new[] { .5, 0.0, .75, .25, .25, .25 },
            new[] { .5, 0.0, 0.0, 0.0, .25, .25 },
            new[] { 0.0, 0.0, 0.0, .5, .25, .25 }
        };

        // Positions of the house numbers on the chart.
        static readonly double[][] NumAt = {
            null,
            new[] { .03, .50 }, new[] { .025, .86 }, new[] { .14, .975 }, new[] { .50, .975 }, new[] { .86, .975 },
            new[] { .975, .86 }, new[] { .970, .50 }, new[] { .975, .14 }, new[] { .86, .025 }, new[] { .50, .025 },
            new[] { .14, .025 }, new[] { .025, .14 }
        };

        public override int BookNo { get { return 4; } }
        public override string Name { get { return "Geomancy"; } }
        public override string Icon { get { return ""; } }
        /// <summary>
        /// Built anew on each get, in the order question, house, rows.
        /// </summary>
        public override Field[] Fields { get { return new[] { Field.Question, HouseField, RowsField }; } }

        // ---------- calculation ----------

        const int Via = 0, Rubeus = 12, Cauda = 15;

        /// <summary>
        /// Produces sixteen counts, each from 7 to 16 because Random.Next excludes its upper bound.
        /// </summary>
        static string Roll(Random rnd)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < 16; i++)
            {
                // Before i = 4, 8 and 12 the separator is two spaces, which marks the groups of
                // four. Compute ignores the spacing because it only extracts digit runs.
                if (i > 0) sb.Append(i % 4 == 0 ? "  " : " ");
                sb.Append(rnd.Next(7, 17));
            }
            return sb.ToString();
        }

        /// <summary>Index of a figure by its 1/2-rows.</summary>
        static int Fig(int[] rows)
        {
            // Joins the rows into a string such as "2112" and finds it in Pattern (index 2,
            // Conjunctio). Pattern holds each of the sixteen 1/2 strings exactly once, so every
            // four-row array of 1s and 2s maps to one index; any other input gives −1.
            return Array.IndexOf(Pattern, string.Concat(rows.Select(x => x.ToString())));
        }

        /// <summary>
        /// Reverses Fig by turning the characters '1' and '2' into ints, which is done by
        /// subtracting '0'.
        /// </summary>
        static int[] RowsOf(int f) { return Pattern[f].Select(ch => ch - '0').ToArray(); }

        /// <summary>2 where the rows of two figures coincide, else 1.</summary>
        static int[] Add(int[] a, int[] b) { return Enumerable.Range(0, 4).Select(i => a[i] == b[i] ? 2 : 1).ToArray(); }

        /// <summary>The total number of dots.</summary>
        static int Dots(int f) { return RowsOf(f).Sum(); }
        static string Full(int f) { return Latin[f] + " (" + En[f] + ")"; }
        static string Pat(int[] r) { return string.Concat(r.Select(x => x.ToString())); }
        static string Spaced(int[] r) { return string.Join(" ", r.Select(x => x.ToString())); }
        static string NatureWord(int f) { return Nature[f] > 0 ? "good" : Nature[f] < 0 ? "evil" : "neutral"; }
        static string HouseName(int h) { return "House " + WestBookKit.Roman[h]; }

        /// <summary>The house d steps from h.</summary>
        static int Near(int h, int d) { return ((h - 1 + d + 12) % 12) + 1; }

        /// <summary>
        /// Throws NeedInput before producing any output unless the rows text holds exactly sixteen
        /// numbers.
        /// </summary>
        public override Reading Compute(Profile p)
        {
            string question = p.Text(Field.Question.Key);
            // An empty or unknown house text gives IndexOf −1, so qh becomes 0, and the next line
            // turns that into House X.
            int qh = Array.IndexOf(HouseOptions, p.Text(HouseField.Key)) + 1;
            if (qh <= 0) qh = 10;

            // \d+ keeps only digit runs, so signs and other characters are ignored: "-3" reads as
            // 3 and "12a5" as two numbers.
            var nums = Regex.Matches(p.Text(RowsField.Key), @"\d+");
            if (nums.Count == 0) throw new NeedInput("Enter sixteen stroke counts (four groups of four) or press “Draw”.");
            if (nums.Count != 16) throw new NeedInput("Exactly sixteen numbers are needed — one for each row of strokes; there are " + nums.Count + " now.");
            // A number longer than six digits is cut to its first six, which keeps int.Parse
            // within range.
            int[] counts = nums.Cast<Match>().Select(m => int.Parse(m.Value.Length > 6 ? m.Value.Substring(0, 6) : m.Value)).ToArray();

            // The mothers: an odd row of strokes gives one dot, an even row two.
            var mother = new int[4][];
            // Mother k takes counts 4k to 4k+3 as its rows, top to bottom. With the default text,
            // 13 12 9 15 gives 1 2 1 1, which is Puella.
            for (int k = 0; k < 4; k++)
                mother[k] = Enumerable.Range(0, 4).Select(j => counts[k * 4 + j] % 2 == 1 ? 1 : 2).ToArray();
            // The daughters are learned crosswise from the four mothers.
            var daughter = new int[4][];
            // The daughters are the mothers transposed: row k of daughter d is row d of mother k.
            // With the default input the first rows of the mothers are 1, 2, 1, 2, so the first
            // daughter is 1212, Amissio.
            for (int d = 0; d < 4; d++)
                daughter[d] = Enumerable.Range(0, 4).Select(k => mother[k][d]).ToArray();
            // The nieces: the first from the 1st and 2nd mothers.
            var niece = new[] { Add(mother[0], mother[1]), Add(mother[2], mother[3]),
                                Add(daughter[0], daughter[1]), Add(daughter[2], daughter[3]) };
            // The two witnesses.
            int[] rightW = Add(niece[0], niece[1]);
            // Add is parity addition, where one dot counts as odd and two as even. Equal rows sum
            // to even (2) and differing rows to odd (1), so 1212 + 1122 = 2112.
            int[] leftW = Add(niece[2], niece[3]);
            // The judge, and the reconciler formed from the judge and the 1st mother.
            int[] judgeR = Add(rightW, leftW);
            // The reconciler is the judge added to the first mother, not to a witness.
            int[] recR = Add(judgeR, mother[0]);
            // All four are figure indices 0–15, found from the row arrays.
            int judge = Fig(judgeR), rightF = Fig(rightW), leftF = Fig(leftW), rec = Fig(recR);

            // The figures of the twelve houses after Agrippa.
            var house = new int[13];
            // origin[h] records which mother, daughter or niece filled house h, for use in the
            // calculation text and the houses table.
            var origin = new string[13];
            // Mother i goes to house motherHouse[i], daughter i to daughterHouse[i] and niece i to nieceHouse[i]. For example,
            // the first mother takes House X and the fourth takes VII. Shield's labels repeat this
            // mapping.
            int[] motherHouse = { 10, 1, 4, 7 }, daughterHouse = { 11, 2, 5, 8 }, nieceHouse = { 12, 3, 6, 9 };
            for (int i = 0; i < 4; i++)
            {
                house[motherHouse[i]] = Fig(mother[i]); origin[motherHouse[i]] = Words.Ord(i + 1) + " mother";
                house[daughterHouse[i]] = Fig(daughter[i]); origin[daughterHouse[i]] = Words.Ord(i + 1) + " daughter";
                house[nieceHouse[i]] = Fig(niece[i]); origin[nieceHouse[i]] = Words.Ord(i + 1) + " niece";
            }
            int sum = 0;
            // Each figure has 4 to 8 dots, so the sum lies between 48 and 96.
            for (int h = 1; h <= 12; h++) sum += Dots(house[h]);
            // The remainder modulo 12 picks the house, with 0 meaning XII. A sum of 74 gives
            // remainder 2, House II; a sum of 72 gives House XII.
            int fortune = sum % 12 == 0 ? 12 : sum % 12;
            // The querent's figure is always the one in House I. When qh is 1, the matter's figure
            // is that same figure.
            int qf = house[1], sf = house[qh];
            bool notJudged = qf == Rubeus || qf == Cauda;

            var passQuerent = Enumerable.Range(2, 11).Where(h => house[h] == qf).ToList();
            var passMatter = Enumerable.Range(1, 12).Where(h => h != qh && house[h] == sf).ToList();
            // The samples of the judge in the houses.
            var judgeHouses = Enumerable.Range(1, 12).Where(h => house[h] == judge).ToList();

            // The question of perfection.
            string pf = null, perfectionStart = null;
            // Each test writes one line to rules. pf and perfectionStart keep only the first test
            // that succeeds, in the order occupation, conjunction, mutation, translation, because
            // each later test sets them only while pf is null.
            var rules = new StringBuilder();
            // When the question is about the querent there is a single significator, so the four
            // tests are skipped and pf stays null.
            if (qh == 1)
            {
                rules.AppendLine("The question is about the querent himself: there is one significator, the figure of House I; judge by it, its passings and the judge.");
            }
            else
            {
                // Occupation means the querent's figure is also the figure in the question house.
                bool occ = qf == sf;
                rules.AppendLine("Occupation: " + (occ
                    ? "YES — " + En[qf] + " stands both in House I and in " + HouseName(qh)
                    : "no — " + HouseName(qh) + " does not hold " + En[qf]));
                if (occ) { pf = "occupation"; perfectionStart = "Occupation."; }

                // Conjunction: the querent's figure beside the house of the question, or the matter's figure
                // beside House I, in XII or II.
                int[] besideQh = { Near(qh, -1), Near(qh, 1) }, besideI = { 12, 2 };
                var querentBeside = besideQh.Where(h => h != 1 && house[h] == qf).ToList();
                var matterBeside = besideI.Where(h => h != qh && house[h] == sf).ToList();
                // A match in either direction counts. When both directions match, both are
                // reported and joined by "; ".
                bool conj = querentBeside.Count > 0 || matterBeside.Count > 0;
                rules.AppendLine("Conjunction: " + (conj
                    ? "YES — " + (querentBeside.Count > 0 ? En[qf] + " in House " + string.Join(" and ", querentBeside.Select(h => WestBookKit.Roman[h])) + " next to " + HouseName(qh) : "") +
                      (querentBeside.Count > 0 && matterBeside.Count > 0 ? "; " : "") +
                      (matterBeside.Count > 0 ? En[sf] + " in House " + string.Join(" and ", matterBeside.Select(h => WestBookKit.Roman[h])) + " next to House I" : "")
                    : "no — " + En[qf] + " is not in House " + string.Join(" or ", besideQh.Where(h => h != 1).Select(h => WestBookKit.Roman[h])) +
                      ", " + En[sf] + " not in " + string.Join(" or ", besideI.Where(h => h != qh).Select(h => WestBookKit.Roman[h]))));
                if (conj && pf == null) { pf = "conjunction"; perfectionStart = "Conjunction."; }

                // Mutation. Both figures of the question stand in two neighbouring houses.
                var mut = new List<string>();
                // Each house is paired with both of its neighbours, so a qualifying pair can be
                // listed from each side, for example "V–VI" and "VII–VI" when qh is VI.
                for (int h = 1; h <= 12; h++)
                    for (int d = -1; d <= 1; d += 2)
                    {
                        int hh = Near(h, d);
                        if (h == 1 || h == qh || hh == 1 || hh == qh) continue;
                        // Requiring qf != sf keeps a single shared figure from counting as
                        // mutation; that case is occupation.
                        if (house[h] == qf && house[hh] == sf && qf != sf)
                            mut.Add(WestBookKit.Roman[h] + "–" + WestBookKit.Roman[hh]);
                    }
                rules.AppendLine("Mutation: " + (mut.Count > 0
                    ? "YES — " + En[qf] + " and " + En[sf] + " side by side in houses " + string.Join(", ", mut)
                    : "no — " + En[qf] + " and " + En[sf] + " never stand in neighbouring houses"));
                if (mut.Count > 0 && pf == null) { pf = "mutation"; perfectionStart = "Mutation."; }

                // Translation. A third figure stands both next to House I and next to the house of the question.
                var fromI = besideI.Where(h => h != qh).Select(h => house[h]).ToList();
                // fromI holds the figures beside House I (XII and II, without the question house).
                // fromQh holds the figures beside the question house, without House I.
                var fromQh = besideQh.Where(h => h != 1).Select(h => house[h]).ToList();
                // A figure counts only if it stands on both sides and is neither significator.
                // Distinct keeps a figure found twice from being listed twice.
                var trl = fromI.Intersect(fromQh).Where(f => f != qf && f != sf).Distinct().ToList();
                rules.AppendLine("Translation: " + (trl.Count > 0
                    ? "YES — " + string.Join(", ", trl.Select(f => En[f])) + " stands both next to I and next to " + WestBookKit.Roman[qh]
                    : "no — next to I: " + string.Join(", ", fromI.Select(f => En[f]).Distinct()) +
                      "; next to " + WestBookKit.Roman[qh] + ": " + string.Join(", ", fromQh.Select(f => En[f]).Distinct()) +
                      "; no common third figure"));
                if (trl.Count > 0 && pf == null) { pf = "translation"; perfectionStart = "Translation."; }
            }

            // ---------- output ----------
            var book = Book;
            // The Reading is filled in display order: tiles, chart, calculation, the card
            // sections, then the shield and table visuals.
            var r = new Reading();
            // On the Perfection tile, "not judged" overrides everything. A question about oneself
            // shows a dash; otherwise the tile shows the winning test or "none".
            r.Tiles(
                new Tile("Judge", En[judge], Latin[judge] + ", " + NatureWord(judge)),
                new Tile("Perfection", notJudged ? "not judged" : qh != 1 ? (pf ?? "none") : "—",
                    notJudged ? "House I holds " + En[qf] : qh == 1 ? "question about oneself" : pf != null ? "the matter will come to pass" : "the matter will not come to pass"),
                new Tile("Querent", En[qf], "House I"),
                new Tile("Matter", En[sf], HouseName(qh)),
                new Tile("Part of Fortune", HouseName(fortune), En[house[fortune]]));

            // Chart receives all its values as captured arguments and reads nothing else from
            // Compute.
            r.Portrait("Chart of the Houses",
                () => Chart(house, qh, fortune, question, rightF, leftF, judge, rec));

            var calc = new StringBuilder();
            // With no question written down, the line names only the house.
            if (question.Length > 0) calc.AppendLine("Question: “" + question + "” → " + HouseName(qh));
            else calc.AppendLine("No question written down; house of the question — " + WestBookKit.Roman[qh]);
            calc.AppendLine();
            for (int k = 0; k < 4; k++)
            {
                // The raw counts of mother k are printed with their parities so each dot can be
                // traced back to its row of strokes.
                var row = counts.Skip(k * 4).Take(4).ToArray();
                calc.AppendLine(Words.Ord(k + 1) + " mother: " + string.Join(" ", row.Select(x => x.ToString().PadLeft(2))) +
                    " → " + string.Join(" ", row.Select(x => x % 2 == 1 ? "odd" : "even")) +
                    " → " + Spaced(mother[k]) + " " + Full(Fig(mother[k])));
            }
            var daughterFrom = new[] { "first rows", "second rows", "third rows", "fourth rows" };
            for (int k = 0; k < 4; k++)
                calc.AppendLine(Words.Ord(k + 1) + " daughter = " + daughterFrom[k] + " of the mothers " + Spaced(daughter[k]) + " " + Full(Fig(daughter[k])));
            // nPairA and nPairB rebuild the two operands of each niece in the niece array's order;
            // they are used for display only.
            var nPairA = new[] { mother[0], mother[2], daughter[0], daughter[2] };
            var nPairB = new[] { mother[1], mother[3], daughter[1], daughter[3] };
            for (int i = 0; i < 4; i++)
                calc.AppendLine(Words.Ord(i + 1) + " niece = " + Pat(nPairA[i]) + " + " + Pat(nPairB[i]) + " = " + Spaced(niece[i]) + " " + Full(Fig(niece[i])));
            calc.AppendLine("Right witness = " + Pat(niece[0]) + " + " + Pat(niece[1]) + " = " + Spaced(rightW) + " " + Full(rightF));
            calc.AppendLine("Left witness = " + Pat(niece[2]) + " + " + Pat(niece[3]) + " = " + Spaced(leftW) + " " + Full(leftF));
            int dots = Dots(judge);
            // An even number of dots in the judge is reported as a correct calculation, and an odd
            // number as an error.
            calc.AppendLine("Judge = " + Pat(rightW) + " + " + Pat(leftW) + " = " + Spaced(judgeR) + " " + Full(judge) + " — " + dots +
                " dots, " + (dots % 2 == 0 ? "even: the calculation is correct" : "ODD: an error, recalculate from the mothers"));
            calc.AppendLine("Reconciler = " + Pat(judgeR) + " + " + Pat(mother[0]) + " = " + Spaced(recR) + " " + Full(rec) + " (judge + 1st mother)");
            calc.AppendLine();
            calc.AppendLine("Houses after Agrippa:");
            // Prints two columns, I–VI beside VII–XII, padded to fixed widths so they line up in a
            // monospace view.
            for (int h = 1; h <= 6; h++)
                calc.AppendLine("  " + WestBookKit.Roman[h].PadRight(4) + (Latin[house[h]] + " (" + origin[h] + ")").PadRight(34) +
                    WestBookKit.Roman[h + 6].PadRight(5) + Latin[house[h + 6]] + " (" + origin[h + 6] + ")");
            calc.AppendLine();
            // The houses are listed in the order they were filled: mothers (X, I, IV, VII), then
            // daughters, then nieces.
            calc.AppendLine("Dots: " + string.Join("  ", new[] { 10, 1, 4, 7, 11, 2, 5, 8, 12, 3, 6, 9 }.Select(h => WestBookKit.Roman[h] + " " + Dots(house[h]))));
            // For a sum of 74 this prints "74 : 12 = 6, remainder 2" and House II. A remainder of
            // 0 is printed as 0 while the house shown is XII.
            calc.AppendLine("Sum " + sum + "; " + sum + " : 12 = " + (sum / 12) + ", remainder " + (sum % 12) + " → Part of Fortune in " + HouseName(fortune) + " (" + Latin[house[fortune]] + ")");
            calc.AppendLine();
            calc.AppendLine("First house: " + Full(qf) + (notJudged ? " — RED OR TAIL: the figure is not judged" : " — the figure may be judged"));
            calc.AppendLine("Significators: querent — " + Full(qf) + ", matter — " + Full(sf) + " in " + HouseName(qh));
            calc.AppendLine("Passings — " + En[qf] + ": " + (passQuerent.Count > 0 ? string.Join(", ", passQuerent.Select(h => WestBookKit.Roman[h])) : "none"));
            if (qh != 1) calc.AppendLine("Passings — " + En[sf] + ": " + (passMatter.Count > 0 ? string.Join(", ", passMatter.Select(h => WestBookKit.Roman[h])) : "none"));
            calc.Append(rules);
            if (qh != 1)
            {
                calc.AppendLine("Aspects to " + HouseName(qh) + ":");
                foreach (int h in new[] { 1 }.Concat(passQuerent))
                    calc.AppendLine("  " + En[qf] + " in " + WestBookKit.Roman[h] + " → " + AspectName(h, qh));
            }
            calc.AppendLine("Judge in the houses: " + (judgeHouses.Count > 0 ? string.Join(", ", judgeHouses.Select(h => WestBookKit.Roman[h])) : "not repeated"));
            // This is the last calculation line and has no newline after it.
            calc.Append("Result: " + (qh == 1 ? "question about oneself" : pf != null ? "perfection (" + pf + ")" : "no perfection") + ", judge " + NatureWord(judge));
            r.Calc("Calculation", calc.ToString());

            if (notJudged)
            {
                r.Head("The figure is not judged", "House I holds " + En[qf]);
                r.Card("The Rule of the First House", book.Section("The Rule of the First House"), Tone.Rose);
            }
            r.Head("Witnesses and Judge", "the right — the past and the querent, the left — the future and the matter");
            // Book keys have the form "N. A + B → C". The leading number and spaces are stripped
            // before the key is compared with right + left → judge in Latin, and FirstOrDefault
            // yields null when nothing matches.
            var tri = book.In("Witnesses and Judge: One Hundred").FirstOrDefault(e => Regex.Replace(e.Key, @"^\d+\.\s*", "") ==
                Latin[rightF] + " + " + Latin[leftF] + " → " + Latin[judge]);
            r.Card(tri, Tone.Gold, "Right " + En[rightF] + ", left " + En[leftF] + " → judge " + En[judge]);
            // The lookups run in this order: identical witnesses, then the pair in right–left
            // order, then the reversed pair. Only when all of them fail and the judge is Via is
            // "Opposite witnesses" tried.
            var wit = rightF == leftF ? WestBookKit.Find(book, "Witnesses", "Two identical witnesses", true) : null;
            wit = wit ?? WestBookKit.Find(book, "Witnesses", En[rightF] + " on the right, " + En[leftF] + " on the left", true)
                      ?? WestBookKit.Find(book, "Witnesses", En[leftF] + " on the right, " + En[rightF] + " on the left", true);
            if (wit == null && judge == Via) wit = WestBookKit.Find(book, "Witnesses", "Opposite witnesses", true);
            r.Card(wit);
            // Paragraphs are titled with the 1-based figure number and Latin name, such as "1.
            // Via". Body removes the numbered prefix from the paragraph text.
            r.Card("Judge — " + Latin[judge] + ", " + En[judge], Body(WestBookKit.Para(book, (judge + 1) + ". " + Latin[judge], "As judge.")), Tone.Gold);
            var judgeRel = WestBookKit.Row(book, "Judge and Reconciler", Latin[rec] + " " + En[rec], false, "Judge " + Latin[judge] + " —", 1);
            WestBookKit.RowCard(r, judgeRel, 2, Tone.Rose, "Reconciler " + En[rec] + " with judge " + En[judge]);

            r.Head("Significators and Perfection", "querent — House I, matter — " + HouseName(qh));
            r.Card(WestBookKit.Find(book, "Twelve Houses", HouseName(qh)), Tone.Azure);
            r.Card("Querent — " + Full(qf), Body(WestBookKit.Para(book, (qf + 1) + ". " + Latin[qf], "General meaning.")), Tone.Gold);
            // The matter card is left out when both significators are the same figure, which
            // always happens when qh is 1.
            if (sf != qf) r.Card("Matter — " + Full(sf), Body(WestBookKit.Para(book, (sf + 1) + ". " + Latin[sf], "General meaning.")), Tone.Azure);
            if (qh != 1)
            {
                // The Perfection paragraph is chosen by the opening word of the winning test, or
                // by "If none" when no test succeeded.
                string pt = perfectionStart != null ? WestBookKit.Para(book, "Perfection", perfectionStart) : WestBookKit.Para(book, "Perfection", "If none");
                r.Card(pf != null ? "Perfection: " + pf : "No perfection", pt, pf != null ? Tone.Gold : Tone.Rose);
                // The table rows for the aspects of the passings.
                var asp = new List<string>();
                // Only the querent's passings get aspect rows. AspectRow returns null for a
                // passing in the question house itself and when no table row matches, and those
                // passings are skipped.
                foreach (int h in passQuerent)
                {
                    var rw = AspectRow(book, h, qh);
                    if (rw != null) asp.Add(En[qf] + " in " + WestBookKit.Roman[h] + " — " + rw[1] + ": " + rw[2]);
                }
                if (asp.Count > 0) r.Card("Aspects of the passings to " + HouseName(qh), string.Join("\n", asp));
            }
            if (judgeHouses.Count > 0)
                r.Card("Judge repeated: House " + string.Join(", ", judgeHouses.Select(h => WestBookKit.Roman[h])), book.Section("The Judge in a House"), Tone.Gold);

            r.Head("Figures in the Twelve Houses", "the reading of each figure in its place on the chart");
            foreach (int h in new[] { 1, qh }.Concat(Enumerable.Range(1, 12)).Distinct())
            {
                int f = house[h];
                var e = WestBookKit.Find(book, (f + 1) + ". " + Latin[f], WestBookKit.Roman[h]);
                string sub = h == 1 ? " · querent" : h == qh ? " · matter of the question" : "";
                // The two significator houses are gold, houses holding evil figures are rose, and
                // good or neutral figures are azure.
                r.Card(e, h == 1 || h == qh ? Tone.Gold : Nature[f] < 0 ? Tone.Rose : Tone.Azure, HouseName(h) + " — " + Full(f) + sub);
            }

            r.Head("Neighbouring Houses", "two figures side by side colour the affairs of both houses");
            // There are twelve pairs including XII–I, because Near(12, 1) wraps to 1.
            for (int h = 1; h <= 12; h++)
            {
                int a = house[h], b = house[Near(h, 1)];
                var e = book.In("Figures in Neighbouring Houses").FirstOrDefault(x =>
                {
                    string k = Regex.Replace(x.Key, @"^\d+\.\s*", "");
                    // Both name orders are accepted. The trailing " —" requires the second name to
                    // end exactly where the key's heading ends.
                    return k.StartsWith(Latin[a] + " and " + Latin[b] + " —") || k.StartsWith(Latin[b] + " and " + Latin[a] + " —");
                });
                // The subtitle also names the figure formed by the pair's parity sum.
                r.Card(e, Tone.Azure, WestBookKit.Roman[h] + "–" + WestBookKit.Roman[Near(h, 1)] + ": " + En[a] + " and " + En[b] +
                    " — in sum " + En[Fig(Add(RowsOf(a), RowsOf(b)))]);
            }

            r.Head("Part of Fortune", "the house — where the luck of the matter lies, the figure — what the wealth is like");
            // Two cards are shown: one for the house that holds the Part of Fortune and one for
            // the figure standing in it.
            r.Card(WestBookKit.Find(book, "Part of Fortune", "Fortune in " + HouseName(fortune)), Tone.Gold, "⊗ in " + HouseName(fortune));
            r.Card(WestBookKit.Find(book, "Part of Fortune", Latin[house[fortune]] + " — " + En[house[fortune]]), Tone.Gold, "⊗ under the figure " + Full(house[fortune]));

            r.Visual("Shield", () => Shield(mother, daughter, niece, rightW, leftW, judgeR, recR));
            // Each row holds one house: numeral, figure names, origin, dot count and aspect to the
            // question house.
            var rows = new List<string[]>();
            for (int h = 1; h <= 12; h++)
                rows.Add(new[] { WestBookKit.Roman[h], Latin[house[h]] + " · " + En[house[h]], origin[h], "" + Dots(house[h]),
                    h == qh ? "house of the question" : AspectName(h, qh) });
            r.Visual("Twelve Houses", () => Vis.Table(new[] { "House", "Figure", "From", "Dots", "To the house of the question" }, rows));
            return r;
        }

        static string Body(string para)
        {
            // A missing paragraph passes through as null.
            if (para == null) return null;
            int c = para.IndexOf(". ", StringComparison.Ordinal);
            // When the first ". " falls after index 0 and before index 20, everything up to and
            // including it is removed, so "3. Text" becomes "Text". Otherwise the paragraph is
            // returned unchanged.
            return c > 0 && c < 20 ? para.Substring(c + 2) : para;
        }

        static string AspectName(int h, int q)
        {
            // Counts from the question house to h inclusively, giving 1 to 12. For h = 1 and q =
            // 10, (1 − 10 + 12) % 12 + 1 = 4, a square; h = 4 with q = 10 gives 7, an opposition.
            // Positions 2, 6, 8 and 12 give "does not see".
            switch ((h - q + 12) % 12 + 1)
            {
                case 1: return "same house";
                case 3: case 11: return "⚹ sextile";
                case 5: case 9: return "△ trine";
                case 4: case 10: return "□ square";
                case 7: return "☍ opposition";
                default: return "does not see";
            }
        }

        /// <summary>The row of the Aspects of the Houses table for a house.</summary>
        static List<string> AspectRow(Book b, int h, int q)
        {
            // Uses the same inclusive count as AspectName. Position 1 is the question house
            // itself, which has no row.
            int n = (h - q + 12) % 12 + 1;
            if (n == 1) return null;
            // Returns the first non-header row with at least three cells whose first cell contains
            // n among its numbers. A first cell that lists several numbers matches each of them.
            foreach (var row in WestBookKit.Rows(b, "Aspects of the Houses"))
                if (row.Count >= 3 && !row[0].Header && Regex.Matches(row[0].Text, @"\d+").Cast<Match>().Any(m => int.Parse(m.Value) == n))
                    return row.Select(c => c.Text).ToList();
            return null;
        }

        public Geomancy() : base() { }

        #region Controls.Draw
        /// <summary>
        /// These colour shortcuts are read from Schemes each time they are used.
        /// </summary>
        static Color Gold { get { return Schemes.Gold; } }
        static Color Azure { get { return Schemes.Azure; } }
        static Color Rose { get { return Schemes.Rose; } }
        static Color Ink { get { return Schemes.Ink; } }
        static Color Dim { get { return Schemes.Dim; } }

        /// <summary>One figure as its four-row column: one dot, or two on either side of the line, top row first.</summary>
        static void DrawFigure(Canvas cv, double cx, double cy, int f, double step, double r, Color col)
        {
            int[] rows = RowsOf(f);
            for (int i = 0; i < 4; i++)
            {
                // The rows are centred on cy: row 0 sits 1.5 steps above it and row 3 sits 1.5
                // steps below.
                double y = cy + (i - 1.5) * step;
                // A single dot sits on the centre line; a pair sits at ±0.55·step from it.
                if (rows[i] == 1) WestBookKit.Dot(cv, cx, y, r, col);
                else { WestBookKit.Dot(cv, cx - step * 0.55, y, r, col); WestBookKit.Dot(cv, cx + step * 0.55, y, r, col); }
            }
        }

        /// <summary>The chart: the twelve houses around the central square, with the question, the witnesses
        /// and the judge in the middle.</summary>
        static FrameworkElement Chart(int[] house, int qh, int fortune, string question, int rightF, int leftF, int judge, int rec)
        {
            // The canvas is 640×640.
            var cv = Schemes.New(640, 640);
            WestBookKit.Halo(cv, 320, 320, 330, Azure);
            // P maps unit-square coordinates to pixels with a 16-pixel margin and a 608-pixel
            // span, so (0.5, 0.5) becomes (320, 320).
            Func<double, double, Point> P = (x, y) => new Point(16 + x * 608, 16 + y * 608);
            int qf = house[1], sf = house[qh];

            for (int h = 1; h <= 12; h++)
            {
                // Each entry is a triangle stored as three x,y pairs. Index 0 is null, so h must
                // stay within 1 to 12.
                var pl = HousePoly[h];
                bool angular = h % 3 == 1;                                     // the angular houses I, IV, VII, X
                bool keyH = h == 1 || h == qh;
                // Angular houses get a stronger fill (alpha 36 against 16). The querent's house
                // and the question house get a thicker, more opaque gold outline.
                var poly = WestBookKit.Poly(cv, new[] { P(pl[0], pl[1]), P(pl[2], pl[3]), P(pl[4], pl[5]) },
                    angular ? Gold : Azure, (byte)(angular ? 36 : 16), keyH ? Gold : Color.FromRgb(201, 178, 139), keyH ? (byte)224 : (byte)112, keyH ? 2 : 1);
                // The question house glows only when it is not House I.
                if (h == qh && qh != 1) poly.Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 0, Color = Gold, Opacity = 0.7 };
            }
            // The outer square and the inner square.
            WestBookKit.Poly(cv, new[] { P(0, 0), P(1, 0), P(1, 1), P(0, 1) }, Gold, 0, Gold, 192, 1.6);
            // The inner square is drawn after the triangles, so its dark fill covers their inner
            // edges.
            WestBookKit.Poly(cv, new[] { P(.25, .25), P(.75, .25), P(.75, .75), P(.25, .75) }, Color.FromRgb(11, 14, 42), 112, Gold, 160, 1.2);

            for (int h = 1; h <= 12; h++)
            {
                var pl = HousePoly[h];
                // Centroid of the triangle, found by averaging its three vertices.
                double cx = (pl[0] + pl[2] + pl[4]) / 3, cy = (pl[1] + pl[3] + pl[5]) / 3;
                // Figures sit slightly above the centre of their house, except in IX and XI.
                double raise = (h == 9 || h == 11) ? 0.0 : (h == 10) ? -0.020 : -0.035;
                var at = P(cx, cy + raise);
                int f = house[h];
                // Gold is tested first, so it wins when both significators are the same figure.
                // Every house holding either figure is tinted, including the passings.
                Color tone = f == qf ? Gold : f == sf ? Rose : Color.FromArgb(230, Ink.R, Ink.G, Ink.B);
                DrawFigure(cv, at.X, at.Y, f, 14, 4.3, tone);
                WestBookKit.Label(cv, at.X, at.Y + 30, En[f], 13, f == qf ? Gold : f == sf ? Rose : Dim, 86);
                // NumAt gives hand-placed numeral positions near the outer edge, indexed from 1
                // like HousePoly. Angular numerals are gold and the rest azure.
                var num = P(NumAt[h][0], NumAt[h][1]);
                WestBookKit.Label(cv, num.X, num.Y - 9, WestBookKit.Roman[h], 13.5, (h % 3 == 1) ? Gold : Azure, 40, true);
                // The ⊗ marking the Part of Fortune is drawn above and to the right of that
                // house's figure.
                if (h == fortune)
                {
                    var ps = new TextBlock { Text = "⊗", FontSize = 22, Foreground = new SolidColorBrush(Gold), FontFamily = new FontFamily("Segoe UI Symbol") };
                    ps.Effect = new DropShadowEffect { BlurRadius = 10, ShadowDepth = 0, Color = Gold, Opacity = 0.8 };
                    Canvas.SetLeft(ps, at.X + 20); Canvas.SetTop(ps, at.Y - 34); cv.Children.Add(ps);
                }
            }

            // The question in its frame.
            var q = P(.5, .265);
            // The caption and the question text share a 280-pixel width near the top of the inner
            // square.
            WestBookKit.Label(cv, q.X, q.Y, "QUESTION · HOUSE " + WestBookKit.Roman[qh], 12, Azure, 280, true);
            WestBookKit.Label(cv, q.X, q.Y + 20, string.IsNullOrEmpty(question) ? "—" : "“" + question + "”", 15, Ink, 280);

            // The two witnesses below the question, the judge at the centre.
            var wl = P(.36, .47); var wr = P(.64, .47); var jc = P(.5, .585);
            // The left witness is drawn at x 0.36 and the right at x 0.64. The judge sits below
            // them at the centre.
            DrawFigure(cv, wl.X, wl.Y, leftF, 13, 4, Azure);
            DrawFigure(cv, wr.X, wr.Y, rightF, 13, 4, Azure);
            WestBookKit.Label(cv, wl.X, wl.Y - 48, "left witness", 11, Dim, 110);
            WestBookKit.Label(cv, wr.X, wr.Y - 48, "right witness", 11, Dim, 110);
            WestBookKit.Label(cv, wl.X, wl.Y + 28, En[leftF], 13, Azure, 110);
            WestBookKit.Label(cv, wr.X, wr.Y + 28, En[rightF], 13, Azure, 110);
            // A gold disk is drawn behind the judge before the judge's dots.
            Schemes.Disk(cv, jc.X, jc.Y, 36, Gold, true);
            DrawFigure(cv, jc.X, jc.Y, judge, 13, 4.2, Gold);
            WestBookKit.Label(cv, jc.X, jc.Y + 40, "judge: " + En[judge], 15, Gold, 220, true);
            WestBookKit.Label(cv, jc.X, jc.Y + 62, "reconciler: " + En[rec], 12, Dim, 240);
            return cv;
        }

        /// <summary>The shield: the daughters and mothers atop, the four nieces below them, the witnesses
        /// on the sides, the judge and the reconciler at the foot.</summary>
        static FrameworkElement Shield(int[][] mother, int[][] daughter, int[][] niece, int[] rw, int[] lw, int[] judge, int[] rec)
        {
            // The outline has straight top and sides down to y 300, then two Bézier curves that
            // meet at the point (320, 552).
            var cv = Schemes.New(640, 580);
            var outline = new PathFigure { StartPoint = new Point(4, 4), IsClosed = true };
            outline.Segments.Add(new LineSegment(new Point(636, 4), true));
            outline.Segments.Add(new LineSegment(new Point(636, 300), true));
            outline.Segments.Add(new BezierSegment(new Point(610, 430), new Point(410, 520), new Point(320, 552), true));
            outline.Segments.Add(new BezierSegment(new Point(230, 520), new Point(30, 430), new Point(4, 300), true));
            var shield = new PathGeometry(); shield.Figures.Add(outline);
            cv.Children.Add(new Path { Data = shield, Fill = WestBookKit.Brush(20, Azure), Stroke = WestBookKit.Brush(160, Gold), StrokeThickness = 1.4 });

            // Daughters 4,3,2,1 and mothers 4,3,2,1 left to right, with the house each goes to.
            int[] no = { 8, 5, 2, 11, 7, 4, 1, 10 };
            // Reading right to left, the mothers go to X, I, IV, VII and the daughters to XI, II,
            // V, VIII. These labels repeat the motherHouse and daughterHouse maps in Compute, so
            // both must change together.
            string[] lbl = { "4th daughter", "3rd daughter", "2nd daughter", "1st daughter", "4th mother", "3rd mother", "2nd mother", "1st mother" };
            var fig = new[] { daughter[3], daughter[2], daughter[1], daughter[0], mother[3], mother[2], mother[1], mother[0] };
            // The eight cells are 78 pixels apart; cell i is centred at x 47 + 78i.
            for (int i = 0; i < 8; i++)
                Cell(cv, 8 + 78 * i + 39, 14, fig[i], lbl[i], "→ " + WestBookKit.Roman[no[i]], i >= 4 ? Gold : Azure);
            var ns = new[] { niece[3], niece[2], niece[1], niece[0] };
            int[] nh = { 9, 6, 3, 12 };
            // Niece centres fall at 86, 242, 398 and 554, each midway under the two top cells it
            // sums; the fourth niece, for example, sits under the fourth and third daughters.
            for (int i = 0; i < 4; i++)
                Cell(cv, 8 + 78 * (2 * i + 1), 152, ns[i], Words.Ord(4 - i) + " niece", "→ " + WestBookKit.Roman[nh[i]], Azure);
            // The witnesses sit at 164 and 476, midway between the niece pairs they combine. The
            // judge sits at 320, midway between the witnesses.
            Cell(cv, 164, 290, lw, "left witness", null, Rose);
            Cell(cv, 476, 290, rw, "right witness", null, Rose);
            Cell(cv, 320, 410, judge, "judge", null, Gold);
            Cell(cv, 598, 440, rec, "reconciler", null, Dim);
            return cv;
        }

        /// <summary>
        /// Finds the figure from its rows, frames a 72×128 box centred on cx, and stacks the title,
        /// the dots, the Latin name and, when given, the house label.
        /// </summary>
        static void Cell(Canvas cv, double cx, double top, int[] rows, string title, string house, Color tone)
        {
            int f = Fig(rows);
            Schemes.Box(cv, cx - 36, top, 72, 128, tone, Color.FromArgb(128, tone.R, tone.G, tone.B), false);
            WestBookKit.Label(cv, cx, top + 4, title, 9.5, Dim, 70);
            DrawFigure(cv, cx, top + 50, f, 11, 3.3, tone);
            WestBookKit.Label(cv, cx, top + 74, Latin[f], 10, tone, 70, true);
            if (house != null) WestBookKit.Label(cv, cx, top + 108, house, 10, Dim, 70);
        }
        #endregion
    }
}
