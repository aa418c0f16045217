/*
 * Turns a chosen question and three throws of three dice into a Book of Fortune reading. Each
 * throw is parsed into a descending triple and ranked 1 to 56 by Combo. The three ranks are then
 * chained: the question number and the first rank pick one of twelve Sign-Spheres; that sphere and
 * the second rank pick one of twenty Prophets; the prophet and the third rank pick one of
 * fifty-six answers, and the answer's position mod 4 gives its kind. Compute looks up the king,
 * sphere and prophet rows in the book's tables and assembles tiles, a calculation text, cards and
 * a drawn portrait of the path, built by DrawPath and DiceRow.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Astrograph.Controls;
using Astrograph.Core;

namespace Astrograph.Systems
{
    /// <summary>
    /// Book of Fortune — a question, then three throws of three dice.
    ///
    /// Throw order: against the King (question), against the Sphere, against the Prophet.
    /// The first throw picks the Sign-Sphere, the second the Prophet, the third one of the
    /// fifty-six answers, whose kind is yes, yes on condition, later or no.
    /// </summary>
    public sealed class Spirito : NumSystem
    {
        private static readonly string[] Questions = {
            "Will there be a long life?", "Will the traveller return?", "Will the venture succeed?",
            "Does he or she love?", "Will there be a marriage?", "Will the sick person recover?",
            "Will the lawsuit be won?", "Will the lost thing be found?", "Will there be wealth?",
            "Will there be children?", "Is the friend faithful?", "Will the journey go well?",
            "Will the position be gained?", "Will there be peace in the home?", "Is it worth moving away?",
            "Will the awaited news come?", "Will the enemy be overcome?", "Will the studies succeed?",
            "Will there be an inheritance?", "How will the undertaking end?" };
        /// <summary>
        /// Each option carries its 1-based number ("3. Will the venture succeed?"), so Compute
        /// recovers the question number by finding the stored text's index in this array.
        /// </summary>
        private static readonly string[] Options = Questions.Select((q, i) => (i + 1) + ". " + q).ToArray();
        /// <summary>
        /// Indexed by (answer - 1) % 4, so answers 1, 5, 9 … are Yes, 2, 6 … are Yes on condition,
        /// 3, 7 … are Later, and 4, 8 … are No.
        /// </summary>
        private static readonly string[] Kinds = { "Yes", "Yes, on condition", "Later", "No" };

        private static Field MakeChoice()
        {
            // The default is Options[2], question 3; with the default throws below it leads to
            // answer 33, Yes.
            var f = Field.Choice("spi.q", "Question", Options, Options[2],
                "if yours is not listed, take the nearest in meaning; if none fits, the twentieth");
            f.Width = 300;
            return f;
        }

        private static readonly Field QuestionField = MakeChoice();
        private static readonly Field KingThrow = Field.Throw("spi.b1", "Throw at the King", "6-3-1", Roll, "three dice, for example 6-3-1", "Throw the dice");
        private static readonly Field SphereThrow = Field.Throw("spi.b2", "Throw at the Sphere", "5-5-2", Roll, "three dice", "Throw the dice");
        private static readonly Field ProphetThrow = Field.Throw("spi.b3", "Throw at the Prophet", "4-4-1", Roll, "three dice", "Throw the dice");

        public override int BookNo => 6;
        public override string Name => "Book of Fortune";
        public override string Icon => "\uE8B1";
        public override Field[] Fields => new[] { QuestionField, KingThrow, SphereThrow, ProphetThrow };

        /// <summary>
        /// Produces text in the same descending "a-b-c" form that ParseDice reads back.
        /// </summary>
        private static string Roll(Random rnd)
        {
            int a = rnd.Next(1, 7), b = rnd.Next(1, 7), c = rnd.Next(1, 7);
            return string.Join("-", new[] { a, b, c }.OrderByDescending(x => x));
        }

        /// <summary>Order number of the three-dice combination:
        /// 1 = 6-6-6, 2 = 6-6-5 … 56 = 1-1-1.</summary>
        private static int Combo(int a, int b, int c)
        {
            // Walks every non-increasing triple from 6-6-6 down, so there are C(8,3) = 56 of them.
            // For example, 6-6-x takes ranks 1 to 6 and 6-5-x takes 7 to 11, which puts 6-3-1 at
            // rank 18. The arguments must already be sorted descending; any other order matches
            // nothing and falls through to 0.
            int n = 0;
            for (int i = 6; i >= 1; i--)
                for (int j = i; j >= 1; j--)
                    for (int k = j; k >= 1; k--)
                    {
                        n++;
                        if (i == a && j == b && k == c) return n;
                    }
            return 0;
        }

        private static int[] ParseDice(Profile p, Field f)
        {
            // Only the digits of the text count, so "6-3-1", "6 3 1" and "631" are read alike.
            // "10" gives two digits and fails the count of three, and 0, 7, 8 and 9 fail the range
            // check.
            var parts = p.NeedText(f).Where(char.IsDigit).Select(ch => ch - '0').ToList();
            if (parts.Count != 3 || parts.Any(x => x < 1 || x > 6))
                throw new NeedInput("In the field “" + f.Label + "” write three dice from 1 to 6, for example 6-3-1, or press “Throw the dice”.");
            // The result is sorted descending so that Combo finds the triple; entry order
            // therefore never changes the result, and "1-3-6" reads as 6-3-1.
            return parts.OrderByDescending(x => x).ToArray();
        }

        public override Reading Compute(Profile p)
        {
            var b = Book;
            // A missing or unrecognised question text gives IndexOf -1, hence q = 0, which falls
            // back to question 20, as the field's hint promises.
            int q = Array.IndexOf(Options, p.Text(QuestionField.Key)) + 1; if (q <= 0) q = 20;
            int[] d1 = ParseDice(p, KingThrow), d2 = ParseDice(p, SphereThrow), d3 = ParseDice(p, ProphetThrow);
            int c1 = Combo(d1[0], d1[1], d1[2]), c2 = Combo(d2[0], d2[1], d2[2]), c3 = Combo(d3[0], d3[1], d3[2]);

            // Each step is mod n plus 1, so sign is 1 to 12, prophet 1 to 20 and answer 1 to 56.
            // Tracing the defaults: q = 3 and 6-3-1 = 18 give sign (21 % 12) + 1 = 10. Then 5-5-2
            // = 25 gives prophet (35 % 20) + 1 = 16. Then 4-4-1 = 40 gives answer (88 % 56) + 1 =
            // 33, and kind (33 - 1) % 4 = 0, Yes.
            int sign = (q + c1) % 12 + 1;
            int prophet = (sign + c2) % 20 + 1;
            int answer = (prophet * 3 + c3) % 56 + 1;
            int kind = (answer - 1) % 4;

            // Every row is scanned and the last row whose first cell equals the number wins. If
            // nothing matches, the strings stay empty rather than null, so the tiles and
            // calculation text still build.
            string king = "", kingDesc = "";
            foreach (var row in WestLetters.Rows(b, "Twenty Questions and Twenty Kings"))
                if (row.Count >= 4 && !row[0].Header && row[0].Text == q.ToString()) { king = row[2].Text; kingDesc = row[3].Text; }
            string element = "", effect = "";
            foreach (var row in WestLetters.Rows(b, "The Twelve Sign-Spheres"))
                if (row.Count >= 5 && !row[0].Header && row[0].Text == sign.ToString()) { element = row[3].Text; effect = row[4].Text; }
            string prophetName = "", saying = "";
            foreach (var row in WestLetters.Rows(b, "The Twenty Prophets"))
                if (row.Count >= 3 && !row[0].Header && row[0].Text == prophet.ToString()) { prophetName = row[1].Text; saying = row[2].Text; }

            // Because the dice are sorted descending, first equal to last means all three are
            // alike, the royal throw.
            bool[] doubles = { d1[0] == d1[2], d2[0] == d2[2], d3[0] == d3[2] };
            // sign is 1-based while the Zodiac arrays are 0-based, hence sign - 1 here and in
            // every Zodiac lookup below.
            string sphere = Zodiac.Names[sign - 1];

            var r = new Reading();
            r.Tiles(
                new Tile("Answer", "No. " + answer + " — " + Kinds[kind], doubles.Any(x => x) ? "royal throw — the answer is especially firm" : "tercet of the collection"),
                new Tile("Sign-Sphere", Zodiac.Glyphs[sign - 1] + " " + sphere, element),
                new Tile("Prophet", "No. " + prophet, prophetName + " · " + saying),
                new Tile("Question", "No. " + q, king)
            );
            r.Portrait("Path of the question", () => DrawPath(q, king, d1, d2, d3, c1, c2, c3, sign, prophet, prophetName, answer, kind));

            var calc = new System.Text.StringBuilder();
            calc.AppendLine("Question: Q = " + q + " — “" + Questions[q - 1] + "”");
            calc.AppendLine("King: " + king + " — " + kingDesc);
            calc.AppendLine();
            calc.AppendLine("First throw (at the King): " + Dice(d1) + " → combination No. " + c1 + " → B = " + c1 + (doubles[0] ? "  (royal throw)" : ""));
            calc.AppendLine("  Sign = ((" + q + " + " + c1 + ") mod 12) + 1 = (" + (q + c1) + " mod 12) + 1 = " + ((q + c1) % 12) + " + 1 = " + sign);
            calc.AppendLine("  Sign-Sphere No. " + sign + " — " + Zodiac.Glyphs[sign - 1] + " " + sphere + ", planet " + Planets.Glyph(Zodiac.Ruler[sign - 1]) + ", “" + element + "”");
            calc.AppendLine("Second throw (at the Sphere): " + Dice(d2) + " → combination No. " + c2 + " → B2 = " + c2 + (doubles[1] ? "  (royal throw)" : ""));
            calc.AppendLine("  Prophet = ((" + sign + " + " + c2 + ") mod 20) + 1 = (" + (sign + c2) + " mod 20) + 1 = " + ((sign + c2) % 20) + " + 1 = " + prophet);
            calc.AppendLine("  Prophet No. " + prophet + " — " + prophetName);
            calc.AppendLine("Third throw (at the Prophet): " + Dice(d3) + " → combination No. " + c3 + " → B3 = " + c3 + (doubles[2] ? "  (royal throw)" : ""));
            calc.AppendLine("  Answer = ((" + prophet + " × 3 + " + c3 + ") mod 56) + 1 = (" + (prophet * 3 + c3) + " mod 56) + 1 = " + ((prophet * 3 + c3) % 56) + " + 1 = " + answer);
            calc.AppendLine("Answer No. " + answer + " — “" + Kinds[kind] + "”");
            if (doubles.Any(x => x)) calc.AppendLine("Royal throw (three alike) — the answer it led to is read as especially firm.");
            if (kind == 2)
            {
                // unit is indexed by the same element number as Zodiac.Elements, so the two arrays
                // must keep the same order.
                int e = Zodiac.Element(sign - 1);
                string[] unit = { "days", "seasons and years", "weeks", "months" };
                calc.AppendLine("Time of “later” by the Sign: " + sphere + " — " + Zodiac.Elements[e].ToLower() + " → " + unit[e] + ".");
            }
            r.Calc("Calculation", calc.ToString().TrimEnd());

            r.Head("King of the question: " + king, "his word sets the tone for the whole reading");
            r.Card(king + " — question No. " + q + ": “" + Questions[q - 1] + "”", kingDesc, Tone.Gold);
            r.Head("Answer No. " + answer + " — “" + Kinds[kind] + "”", "the tercet says the main thing: yes, no, later, or on what condition");
            // The tercet is fetched by the answer number followed by a full stop, and a No answer
            // is toned rose rather than gold.
            r.Card(b.Entry("The Fifty-Six Answers", answer + ".", null), kind == 3 ? Tone.Rose : Tone.Gold,
                "Tercet No. " + answer + " — " + Kinds[kind]);
            r.Card("“" + Questions[q - 1] + "” — " + Kinds[kind], QuestionKind(b, q, Kinds[kind]), Tone.Azure);
            r.Head("Sign-Sphere: " + sphere + " " + Zodiac.Glyphs[sign - 1], "the Sphere tells how it will come about: " + effect);
            r.Card(b.Entry("The Twelve Sign-Spheres", sign + ".", null), Tone.Azure, null);
            r.Card(b.Entry("Sphere and Question", q + ".", "Sphere " + sign), Tone.Azure, "Sphere No. " + sign + " (" + sphere + ") and the question “" + Questions[q - 1] + "”");
            r.Head("Prophet: " + prophetName, "the voice in which the answer is spoken: " + saying);
            r.Card(b.Entry("The Twenty Prophets", prophet + ".", null), Tone.Rose, null);
            r.Card(prophetName + " — “" + Kinds[kind] + "” on his lips", ProphetKind(b, prophet, Kinds[kind]), Tone.Rose);
            return r;
        }

        private static string Dice(int[] d) => d[0] + "-" + d[1] + "-" + d[2];

        /// <summary>
        /// The table is read as groups. A row of four or more cells starts a group (number in cell
        /// 0, kind in cell 2, text in cell 3), and a two-cell row continues the current group as
        /// kind and text. A number that fails to parse leaves current at 0, which no question
        /// matches. The result is null when no pair fits.
        /// </summary>
        private static string QuestionKind(Book b, int q, string kind)
        {
            int current = 0;
            foreach (var row in WestLetters.Rows(b, "Question and Kind of Answer"))
            {
                if (row.Any(c => c.Header)) continue;
                if (row.Count >= 4) { int.TryParse(row[0].Text, out current); if (current == q && row[2].Text == kind) return row[3].Text; }
                else if (row.Count == 2 && current == q && row[0].Text == kind) return row[1].Text;
            }
            return null;
        }

        /// <summary>
        /// Reads its table by the same grouping rule as QuestionKind, keyed by prophet number
        /// instead of question number.
        /// </summary>
        private static string ProphetKind(Book b, int prophet, string kind)
        {
            int current = 0;
            foreach (var row in WestLetters.Rows(b, "Prophet and Kind of Answer"))
            {
                if (row.Any(c => c.Header)) continue;
                if (row.Count >= 4) { int.TryParse(row[0].Text, out current); if (current == prophet && row[2].Text == kind) return row[3].Text; }
                else if (row.Count == 2 && current == prophet && row[0].Text == kind) return row[1].Text;
            }
            return null;
        }

        private static FrameworkElement DrawPath(int q, string king, int[] d1, int[] d2, int[] d3,
            int c1, int c2, int c3, int sign, int prophet, string prophetName, int answer, int kind)
        {
            // The 620 × 900 canvas is laid out top to bottom: the question box, the first dice row
            // at y 112, the sign wheel centred at 330, the second dice row at 500, the prophet row
            // at 598, the third dice row at 662 and the answer disk at 800.
            var cv = Schemes.New(620, 900);
            WestLetters.Halo(cv, 310, 330, 300, Schemes.Gold, 28);

            Schemes.Box(cv, 40, 12, 540, 82, Schemes.Gold, WestLetters.A(0x90, Schemes.Gold), false);
            WestLetters.Mid(cv, 310, 38, "Question No. " + q + " · " + Questions[q - 1], 19, Schemes.Ink, true);
            WestLetters.Mid(cv, 310, 70, king, 18, Schemes.Gold);

            DiceRow(cv, 310, 112, d1, c1, "(" + q + " + " + c1 + ") mod 12 + 1 = " + sign, Schemes.Gold);

            double cy = 330, outer = 150, inner = 92;
            for (int i = 1; i <= 12; i++)
            {
                bool on = i == sign;
                // Sphere i fills the 30° sector from (i-1)·30 to i·30, and its glyph and number
                // sit at the middle angle (i - 0.5)·30. Only the chosen sphere gets the brighter
                // fill.
                WestLetters.Sector(cv, 310, cy, inner, outer, (i - 1) * 30, i * 30,
                    on ? WestLetters.A(0x66, Schemes.Gold) : WestLetters.A(0x18, Schemes.Ink),
                    WestLetters.A(0x70, Schemes.Gold));
                var glyphAt = WestLetters.At(310, cy, (inner + outer) / 2 + 6, (i - 0.5) * 30);
                WestLetters.Mid(cv, glyphAt.X, glyphAt.Y, Zodiac.Glyphs[i - 1], 24, on ? Schemes.Gold : WestLetters.A(0xC8, Schemes.Ink),
                    false, "Segoe UI Symbol");
                var num = WestLetters.At(310, cy, inner + 11, (i - 0.5) * 30);
                WestLetters.Mid(cv, num.X, num.Y, i.ToString(), 11, on ? Schemes.Gold : Schemes.Dim, on);
            }
            Schemes.Ring(cv, 310, cy, outer, WestLetters.A(0xC0, Schemes.Gold), 1.4);
            Schemes.Disk(cv, 310, cy, 70, Schemes.Gold, true);
            WestLetters.Mid(cv, 310, cy - 18, Zodiac.Glyphs[sign - 1], 40, Schemes.Gold, false, "Segoe UI Symbol");
            WestLetters.Mid(cv, 310, cy + 22, "Sphere " + sign, 15, Schemes.Ink, true);
            WestLetters.Mid(cv, 310, cy + 41, Zodiac.Names[sign - 1] + " " + Planets.Glyph(Zodiac.Ruler[sign - 1]), 13, Schemes.Ink);

            DiceRow(cv, 310, 500, d2, c2, "(" + sign + " + " + c2 + ") mod 20 + 1 = " + prophet, Schemes.Azure);

            // x0 = 310 - 27.5 × 9.5 = 48.75, so circle 1 sits at 48.75 and circle 20 at 571.25,
            // which centres the row of twenty on x = 310.
            double rowY = 598, step = 27.5, x0 = 310 - step * 9.5;
            for (int i = 1; i <= 20; i++)
            {
                double x = x0 + (i - 1) * step;
                bool on = i == prophet;
                if (on) Schemes.Disk(cv, x, rowY, 15, Schemes.Azure, true);
                else Schemes.Ring(cv, x, rowY, 11, WestLetters.A(0x70, Schemes.Azure), 1.0);
                WestLetters.Mid(cv, x, rowY, i.ToString(), on ? 14 : 11, on ? Schemes.Ink : Schemes.Dim, on);
            }
            WestLetters.Mid(cv, 310, rowY + 34, "Prophet No. " + prophet + " — " + prophetName, 18, Schemes.Azure, true);

            DiceRow(cv, 310, 662, d3, c3, "(" + prophet + " × 3 + " + c3 + ") mod 56 + 1 = " + answer, Schemes.Rose);
            // The answer disk's hue follows the kind: rose for No, azure for Later, gold for both
            // yes kinds.
            var hue = kind == 3 ? Schemes.Rose : kind == 2 ? Schemes.Azure : Schemes.Gold;
            Schemes.Disk(cv, 310, 800, 66, hue, true);
            WestLetters.Mid(cv, 310, 786, "No. " + answer, 30, Schemes.Ink, true);
            WestLetters.Mid(cv, 310, 822, Kinds[kind], 19, hue, true);
            return cv;
        }

        private static void DiceRow(Canvas cv, double cx, double y, int[] d, int combo, string formula, Color tone)
        {
            double size = 38;
            Schemes.Line(cv, cx, y - 14, cx, y + size + 16, WestLetters.A(0x60, tone), 1.2, true);
            // The three dice start 200 left of cx and are spaced size + 8 = 46 apart, so the last
            // one ends at cx - 62.
            for (int i = 0; i < 3; i++) WestLetters.Die(cv, cx - 200 + i * (size + 8), y, size, d[i], tone);
            // Mid is given x 0, and the left edge is then set explicitly, so the rank label starts
            // 6 past the third die at cx - 56, and the formula below starts at cx + 24.
            var t = WestLetters.Mid(cv, 0, y + 10, "No. " + combo, 18, tone, true);
            Canvas.SetLeft(t, cx - 200 + 3 * (size + 8) + 6);
            var f = WestLetters.Mid(cv, 0, y + size / 2, formula, 15, Schemes.Ink);
            Canvas.SetLeft(f, cx + 24);
        }
    }
}
