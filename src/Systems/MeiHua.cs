/*
 * Casts a Mei Hua hexagram from a birth moment, the moment of a question, numbers the user names,
 * or the words of a question, and builds a Reading from it with calculation text, tiles, a drawn
 * figure and book cards. Compute fixes the reference moment and converts it to a lunar date and an
 * hour branch. It turns these, or the user's numbers, into an upper trigram, a lower trigram and a
 * moving line, and passes them to Cast.Of. Cast.Of derives the main, mutual and changed hexagrams,
 * the body and use, and their element relations. Hexagram texts are parsed once from the book into
 * a static cache by Hexes. Draw and its helpers paint the three hexagrams and an element wheel
 * onto a canvas, and the drawing is handed to Portrait as a delegate.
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
    // The Mei Hua (Plum Blossom) Yi Shu: divination with the Book of Changes, at a time, by
    // numbers or by words. A hexagram has two trigrams, upper and lower. The body (ti 体) is
    // the trigram without the moving line; the use (yong 用) is the one with it. If the line
    // is the first, second or third, the body is the upper trigram; if the fourth, fifth or
    // sixth, the lower. From these come the mutual (hu 互) and the changed (bian 变) hexagram,
    // the five relations of the elements of body and use, and the strength of the body by
    // the season (wang 旺, xiang 相, xiu 休, qiu 囚, si 死).
    public sealed class MeiHua : NumSystem
    {
        /// <summary>
        /// The option strings must match ModeBirth, ModeTime, ModeNumbers and ModeWords character
        /// for character, because Compute compares the stored text with those constants. Any text
        /// that is not among these options is read as the birth method.
        /// </summary>
        static readonly Field Mode = Field.Choice("mh.mode", "Method", new[] {
            "birth (time method)", "question — by time", "question — by numbers", "question — by words"},
            "birth (time method)",
            "birth — the hexagram of destiny; question — by the moment of the question, by named numbers or by the words of the question");
        /// <summary>
        /// The generator lambda yields two numbers from 1 to 99 joined by a space, which is the
        /// shape FromNumbers parses.
        /// </summary>
        static readonly Field Numbers = Field.Throw("mh.numbers", "Numbers",
            "1 5", r => r.Next(1, 100) + " " + r.Next(1, 100),
            "one or two numbers: knocks, the number of a house and flat… (the neighbour knocked 1 and 5 times)",
            "Name them");
        /// <summary>
        /// These labels must equal the Pose constants below, because TermUnit switches on the
        /// stored text. "unknown", or any other text, falls to the general explanation.
        /// </summary>
        static readonly Field Posture = Field.Choice("mh.pose", "Asked while", new[] {
            "unknown", "walking", "standing", "sitting", "lying down"},
            "unknown", "the posture of the asker sets the measure of the term");
        /// <summary>
        /// Compute only tests for ZiPrev, so the default ZiNext and any unrecognised value both
        /// move times from 23:00 onward to the next lunar day.
        /// </summary>
        static readonly Field Zi = Field.Choice("mh.zi", "Hour 子 before midnight",
            new[] { ZiNext, ZiPrev }, ZiNext,
            "23:00–24:00: by the strict rule it is already the next lunar day");

        const string ModeBirth = "birth (time method)";
        const string ModeTime = "question — by time";
        const string ModeNumbers = "question — by numbers";
        const string ModeWords = "question — by words";

        const string PoseUnknown = "unknown";
        const string PoseWalking = "walking";
        const string PoseStanding = "standing";
        const string PoseSitting = "sitting";
        const string PoseLying = "lying down";

        const string ZiNext = "next day";
        const string ZiPrev = "previous day";

        /// <summary>
        /// Han, Sym, Read and Image are indexed by trigram number 1–8 in the order qian, dui, li,
        /// zhen, xun, kan, gen, kun. This is the same numbering as Bits, Phase and the KingWen rows
        /// and columns. Slot 0 is empty so that a Mod8 result indexes the arrays directly.
        /// </summary>
        static readonly string[] Han = { "", "乾", "兑", "离", "震", "巽", "坎", "艮", "坤" };
        static readonly string[] Sym = { "", "☰", "☱", "☲", "☳", "☴", "☵", "☶", "☷" };
        static readonly string[] Read = { "", "Qian", "Dui", "Li", "Zhen", "Xun", "Kan", "Gen", "Kun" };
        static readonly string[] Image = { "", "Heaven", "Lake", "Fire", "Thunder", "Wind", "Water", "Mountain", "Earth" };

        // lines of a trigram, bottom to top: 1 solid, 0 broken — qian ☰ through kun ☷
        static readonly int[][] Bits =
        {
            null,
            new[]{1,1,1}, new[]{1,1,0}, new[]{1,0,1}, new[]{1,0,0},
            new[]{0,1,1}, new[]{0,1,0}, new[]{0,0,1}, new[]{0,0,0},
        };

        // the five elements: wood fire earth metal water
        static readonly int[] Phase = { -1, 3, 3, 1, 0, 0, 4, 2, 2 };

        // the King Wen order: row — the upper trigram, column — the lower
        static readonly int[,] KingWen =
        {
            { 1, 10, 13, 25, 44,  6, 33, 12 },
            { 43,58, 49, 17, 28, 47, 31, 45 },
            { 14,38, 30, 21, 50, 64, 56, 35 },
            { 34,54, 55, 51, 32, 40, 62, 16 },
            { 9, 61, 37, 42, 57, 59, 53, 20 },
            { 5, 60, 63, 3, 48, 29, 39,  8 },
            { 26,41, 22, 27, 18,  4, 52, 23 },
            { 11,19, 36, 24, 46,  7, 15,  2 },
        };

        // the five relations of the body to the use: 用生体 · 体克用 · 比和 · 体生用 · 用克体
        static readonly string[] RelHan = { "用生体", "体克用", "比和", "体生用", "用克体" };
        /// <summary>
        /// RelGloss, RelVerdict, RelHan, RelTone and RelColor all use the same index, the value
        /// returned by Relation; if one is reordered, all must be.
        /// </summary>
        static readonly string[] RelGloss =
        {
            "the use generates the body", "the body suppresses the use", "accord, one element",
            "the body generates the use", "the use suppresses the body",
        };
        /// <summary>
        /// Indexed by the value from Relation, like RelHan. It is shown on the body · use tile and
        /// under the relation names in Draw.
        /// </summary>
        static readonly string[] RelVerdict =
        {
            "great good", "good, but by effort", "good, accord", "loss, a drain of strength", "misfortune",
        };

        /// <summary>
        /// Indexed by the state from ChinaAsk.State, in step with ChinaAsk.StateHan. States 0 and 1
        /// are coloured gold elsewhere in this class and the rest rose.
        /// </summary>
        static readonly string[] StateGloss = { "reigns", "assists", "rests", "imprisoned", "dead" };
        /// <summary>
        /// Indexed by the result of Season, so index 2 is Earth's end-of-season months. SeasonCard
        /// also uses this text as the lookup key in the "Body and the Season" group.
        /// </summary>
        static readonly string[] SeasonKey = { "Spring", "Summer", "End of the seasons", "Autumn", "Winter" };
        static readonly string[] SeasonGloss =
        {
            "spring, Wood rules", "summer, Fire rules", "last month of a season, Earth rules",
            "autumn, Metal rules", "winter, Water rules",
        };

        static readonly string[] LineWord = { "", "first", "second", "third", "fourth", "fifth", "sixth" };

        // the element of each season
        static readonly int[] SeasonPhase = { 0, 1, 2, 3, 4 }; // wood, fire, earth, metal, water

        /// <summary>
        /// The glow colour of the moving line in the main hexagram; the changed hexagram marks its
        /// moving line in rose instead.
        /// </summary>
        static readonly Color Ember = Color.FromRgb(0xFF, 0x8A, 0x7A);

        /// <summary>
        /// Filled by the first call to Hexes and then returned by every later call, whichever book
        /// is passed.
        /// </summary>
        static Dictionary<int, Hex> _hexes;

        public override int BookNo { get { return 24; } }
        public override string Name { get { return "Mei Hua Yi Shu"; } }
        public override string Icon { get { return "\uE80A"; } }

        public override Field[] Fields
        {
            // Both the birth fields and the question fields are listed whatever the mode; Compute
            // reads only the ones its method needs.
            get { return new[] { Mode, Field.Date, Field.Time, Field.Place, ChinaAsk.QDate, ChinaAsk.QTime, Numbers, Field.Question, Posture, Zi }; }
        }

        // a number mod 8 / 6: zero is eight / six
        static int Mod8(int n) { return n % 8 == 0 ? 8 : n % 8; }
        /// <summary>
        /// Mod8 and Mod6 map a sum onto 1–8 and 1–6 instead of 0–7 and 0–5, so an exact multiple
        /// gives the top value. For example, Mod8(16) = 8, Mod8(17) = 1 and Mod6(12) = 6.
        /// </summary>
        static int Mod6(int n) { return n % 6 == 0 ? 6 : n % 6; }

        // the trigram of three lines, bottom to top, or kun
        static int Trigram(int a, int b, int c)
        {
            // Searches Bits for the row that equals the three given lines, bottom to top. Each of
            // the eight 0/1 combinations appears exactly once in rows 1–8, so any 0/1 input finds
            // its trigram.
            for (int t = 1; t <= 8; t++)
                if (Bits[t][0] == a && Bits[t][1] == b && Bits[t][2] == c) return t;
            // Reached only when a value is neither 0 nor 1.
            return 8;
        }

        // the relation of the use to the body, by their elements: 0 is generation, 1 suppression,
        // 2 accord, 3 the body generates, 4 the use suppresses
        static int Relation(int body, int use)
        {
            // Both trigrams are reduced to their element index from Phase before they are
            // compared.
            int b = Phase[body], u = Phase[use];
            // The tests run in this fixed order and the first that holds wins, which keeps the
            // result aligned with the order of RelHan. Result 4 covers whatever remains after the
            // first four checks fail.
            if (ChinaAsk.Gen(u, b)) return 0;
            if (ChinaAsk.Ke(b, u)) return 1;
            if (b == u) return 2;
            if (ChinaAsk.Gen(b, u)) return 3;
            return 4;
        }

        // the season: the last months of a season carry Earth
        static int Season(int month)
        {
            // Only months 1–2, 4–5, 7–8 and 10–11 map to Wood, Fire, Metal and Water. Months 3, 6,
            // 9 and 12, and any other number, take the default Earth index 2. For example, month 5
            // gives 1 and month 6 gives 2. The result indexes SeasonKey, SeasonGloss and
            // SeasonPhase.
            switch (month)
            {
                case 1: case 2: return 0;
                case 4: case 5: return 1;
                case 7: case 8: return 3;
                case 10: case 11: return 4;
                default: return 2;
            }
        }

        static Dictionary<int, Hex> Hexes(Book b)
        {
            // Once the cache is set, the book passed to later calls is not read at all.
            if (_hexes != null) return _hexes;
            var d = new Dictionary<int, Hex>();
            Hex h = null;
            string key = null;
            // Matches a heading paragraph. It takes the hexagram number, then a dot and
            // whitespace, then the first non-space token as the Han name. After a lazy gap, it
            // takes the text inside the first pair of curly double quotes as the English name.
            var head = new System.Text.RegularExpressions.Regex(@"^(\d+)\.\s+(\S+)\s+.*?“([^”]+)”");
            // Blocks are read in book order. h is the hexagram currently being filled and key is
            // the last Term seen, so compositions, terms and definitions attach to the most recent
            // heading.
            foreach (var bl in ChinaAsk.Under(b, "The Sixty-Four Hexagrams"))
            {
                if (bl.Kind == BlockKind.Para)
                {
                    var m = head.Match(bl.Text);
                    if (m.Success)
                    {
                        // The whole heading paragraph becomes the Title. If a number repeats, the
                        // later heading replaces the earlier entry in d.
                        h = new Hex { No = int.Parse(m.Groups[1].Value), Title = bl.Text, HanName = m.Groups[2].Value, Name = m.Groups[3].Value };
                        d[h.No] = h;
                    }
                    else if (h != null && bl.Text.StartsWith("Composition:")) h.Comp = bl.Text;
                }
                else if (h != null)
                {
                    // A Term followed by a Def makes one line entry. The key is cleared after use,
                    // so a Def with no Term before it is ignored, and a second Term in a row
                    // replaces the first. Blocks before the first heading are skipped because h is
                    // still null.
                    if (bl.Kind == BlockKind.Term) key = bl.Text;
                    else if (bl.Kind == BlockKind.Def && key != null)
                    {
                        h.Lines.Add(new BookEntry { Key = key, Text = bl.Text });
                        key = null;
                    }
                }
            }
            // The cache is set only after the whole section has been parsed.
            _hexes = d;
            return d;
        }

        /// <summary>
        /// Tri labels a trigram with its image and TriPh with its element; both take a trigram
        /// number from 1 to 8.
        /// </summary>
        static string Tri(int t) { return Han[t] + " (" + Image[t] + ")"; }
        static string TriPh(int t) { return Han[t] + " (" + China.Phases[Phase[t]] + ")"; }

        /// <summary>
        /// Builds the reading in a single pass. It picks the method, fixes the reference moment,
        /// derives the trigram numbers and casts them through Cast.Of. It then writes the
        /// calculation text into sb and adds tiles, the portrait, headings and cards to r in
        /// display order. A missing time, missing numbers or missing words stop the reading with
        /// NeedInput.
        /// </summary>
        public override Reading Compute(Profile p)
        {
            string mode = p.Text(Mode.Key);
            // An empty or unknown stored mode falls back to the birth method rather than failing.
            if (Array.IndexOf(Mode.Options, mode) < 0) mode = ModeBirth;
            bool birth = mode == ModeBirth;

            // the reference moment
            DateTime q;
            if (birth)
            {
                // The time is required separately because it sets H, which feeds the lower trigram
                // and the moving line.
                var d = p.NeedDate(Field.Date);
                var tm = p.Clock(Field.Time.Key);
                if (tm == null) throw new NeedInput("Fill in the field “" + Field.Time.Label + "” as HH:MM, for example 00:00.");
                q = d.Add(tm.Value);
            }
            else
            {
                // Even the numbers and words methods take the question's moment here, because H
                // enters the line and M sets the season.
                q = ChinaAsk.AskLocal(p);
            }

            // the branch of the hour 子 after 11 p.m. is counted the next lunar day
            bool zi = p.Text(Zi.Key) != ZiPrev;

            // the moment of reference: the lunar day, the branch of the hour
            var clock = q.TimeOfDay;
            // h is the fractional hour (23:30 gives 23.5); it decides both the day shift and the
            // hour branch.
            double h = clock.TotalHours;
            DateTime day = q.Date;
            // From 23:00 on, unless "previous day" is chosen, the lunar date is taken from the
            // next civil day. The time itself is unchanged, so HourBranch still sees 23.x.
            bool nextDay = h >= 23 && zi;
            if (nextDay) day = day.AddDays(1);

            // Converts the (possibly shifted) day using the China zone for its year. lu supplies
            // the year, month, day, leap flag, month start and month length.
            var lu = China.Lunar(day, China.ChinaZone(day.Year));

            // Y, M, D and H are the counting numbers of the time method. Y is the lunar year less
            // 4, taken mod 12, plus one: for lunar year 2024, 2020 mod 12 = 4, so Y = 5. H is the
            // index from HourBranch plus one.
            int Y = China.Mod(lu.Year - 4, 12) + 1;
            int M = lu.Month, D = lu.Day;
            int hourBranch = China.HourBranch(h);
            int H = hourBranch + 1;

            var book = Book;
            var sb = new StringBuilder();
            // The place is appended only for birth readings whose place field is non-empty.
            sb.AppendLine((birth ? "Birth: " : "Question: ") + q.ToString("dd.MM.yyyy HH:mm") + " by the local clock"
                + (birth && p.Text(Field.Place.Key).Length > 0 ? ", " + p.Text(Field.Place.Key) : ""));
            if (nextDay) sb.AppendLine("Hour 子 after 23:00 → by the strict rule this is already the next lunar day");
            sb.AppendLine("Lunar date (Beijing calendar): year " + China.GanZhi(China.YearIndex(lu.Year)) + ", " + lu.ToString()
                + (lu.Leap ? " (闰月, the number of the repeated month is taken — " + M + ")" : ""));
            // The month start is converted from a Julian day and printed as UT, unlike the local
            // clock time on the first line.
            sb.AppendLine("New moon of the month: " + Ephemeris.FromJD(lu.MonthStartJd).ToString("dd.MM.yyyy HH:mm")
                + " UT, " + Words.Count(lu.MonthLength, "day") + " in the month");
            // Built for every mode but printed only by the time methods.
            string calc = "Year " + China.GanZhi(China.YearIndex(lu.Year)) + ": branch of the year Y = " + Y
                + "; lunar month M = " + M
                + "; lunar day D = " + D
                + "; hour " + ChinaAsk.Br(hourBranch) + ": branch of the hour H = " + H;

            int upper, lower, line;

            // A worked example of the time method. Y = 5, M = 3, D = 10 gives s1 = 18, and 18 mod
            // 8 = 2, so the upper trigram is Dui. With H = 7, s2 = 25, and 25 mod 8 = 1, so the
            // lower trigram is Qian. Then 25 mod 6 = 1, so the moving line is 1.
            if (mode == ModeBirth || mode == ModeTime)
            {
                // sum by the lunar date and the hour
                int s1 = Y + M + D;
                int s2 = s1 + H;
                upper = Mod8(s1);
                lower = Mod8(s2);
                line = Mod6(s2);
                sb.AppendLine();
                sb.AppendLine(calc);
                // The printed remainder is the raw % result, followed by "→ 8" when it is 0,
                // mirroring what Mod8 did.
                sb.AppendLine("Y + M + D = " + Y + " + " + M + " + " + D + " = " + s1 + "; " + s1 + " mod 8 = " + (s1 % 8)
                    + (s1 % 8 == 0 ? " → 8" : "") + " → upper " + Tri(upper));
                sb.AppendLine("Y + M + D + H = " + s1 + " + " + H + " = " + s2 + "; " + s2 + " mod 8 = " + (s2 % 8)
                    + (s2 % 8 == 0 ? " → 8" : "") + " → lower " + Tri(lower));
                sb.AppendLine(s2 + " mod 6 = " + (s2 % 6) + (s2 % 6 == 0 ? " → 6" : "") + " → moving line " + line);
            }
            else
            {
                // sum by the named numbers, or by the words of the question
                string nums;
                int n1, n2;
                if (mode == ModeNumbers)
                {
                    // FromNumbers and FromWords both fill n1 and n2 with positive counts and
                    // return the explanatory sentence printed below.
                    nums = FromNumbers(p.NeedText(Numbers), out n1, out n2);
                }
                else
                {
                    nums = FromWords(p.NeedText(Field.Question), out n1, out n2);
                }
                // Here the trigrams come straight from n1 and n2, and the hour enters only the
                // line. For example, n1 = 1, n2 = 5 and H = 3 give upper Qian and lower Xun. Then
                // 1 + 5 + 3 = 9 and 9 mod 6 = 3, so the moving line is 3.
                int s2 = n1 + n2 + H;
                upper = Mod8(n1);
                lower = Mod8(n2);
                line = Mod6(s2);
                sb.AppendLine();
                sb.AppendLine(nums);
                sb.AppendLine("Hour of the question " + ChinaAsk.Br(hourBranch) + ": H = " + H
                    + "; lunar month of the question — " + Words.Ord(M));
                sb.AppendLine("Upper: " + n1 + " mod 8 = " + (n1 % 8) + (n1 % 8 == 0 ? " → 8" : "") + " → " + Tri(upper));
                sb.AppendLine("Lower: " + n2 + " mod 8 = " + (n2 % 8) + (n2 % 8 == 0 ? " → 8" : "") + " → " + Tri(lower));
                sb.AppendLine("Line: " + n1 + " + " + n2 + " + " + H + " = " + s2 + "; " + s2 + " mod 6 = " + (s2 % 6) + (s2 % 6 == 0 ? " → 6" : "") + " → moving line " + line);
            }

            // Cast.Of derives every hexagram number, the body, the use and the relations from
            // these three values. Get returns a filler entry when the book lacks a number.
            var c = Cast.Of(upper, lower, line);
            var hexes = Hexes(book);
            var main = Get(hexes, c.No);
            var mut = Get(hexes, c.MutNo);
            var ch = Get(hexes, c.ChNo);

            // The season depends on the month number alone, so a leap month shares the season of
            // the month whose number it repeats.
            int season = Season(M);
            // SeasonPhase maps the season index to its element one to one, so the body's element
            // is compared with the ruling element of the season.
            int state = ChinaAsk.State(Phase[c.Body], SeasonPhase[season]);

            sb.AppendLine("Lines from bottom to top (— solid, - - broken): " + c.LineText());
            sb.AppendLine("Main: " + Han[upper] + " over " + Han[lower] + " = " + c.No + " " + main.HanName + " “" + main.Name + "”");
            sb.AppendLine("Mutual: lines 2–4 = " + Han[c.MutLower] + ", lines 3–5 = " + Han[c.MutUpper] + " → " + c.MutNo + " " + mut.HanName + " “" + mut.Name + "”");
            // Lines 1–3 change the lower trigram, lines 4–6 the upper.
            sb.AppendLine("Changed: line " + line + " turns over, " + Han[line <= 3 ? lower : upper] + " → " + Han[c.ChUse] + " → " + c.ChNo + " " + ch.HanName + " “" + ch.Name + "”");
            sb.AppendLine("Body 体 = " + TriPh(c.Body) + ", use 用 = " + TriPh(c.Use) + " → " + RelHan[c.Rel]);
            sb.AppendLine("Mutual to the body: " + TriPh(c.MutUpper) + " → " + RelHan[c.RelMutUpper] + "; " + TriPh(c.MutLower) + " → " + RelHan[c.RelMutLower]);
            sb.AppendLine("Changed use to the body: " + TriPh(c.ChUse) + " → " + RelHan[c.RelCh]);
            sb.AppendLine("Season: " + (lu.Leap ? "leap " : "") + Words.Ord(M) + " lunar month — " + SeasonGloss[season] + ".");
            sb.AppendLine("Body " + Han[c.Body] + " — " + China.Phases[Phase[c.Body]] + "; " + ChinaAsk.StateHan[state] + ", " + StateGloss[state] + ".");

            // The term is the sum of the body and use trigram numbers (Dui 2 + Qian 1 = 3); its
            // unit comes from the posture through TermUnit.
            int term = c.Body + c.Use;
            sb.AppendLine("Term by the numbers: " + Han[c.Body] + " " + c.Body + " + " + Han[c.Use] + " " + c.Use + " = " + term + TermUnit(p.Text(Posture.Key)));

            // a leap month counted separately
            if (lu.Leap)
            {
                // Only the time methods get this check, because the month number enters their
                // sums; the other methods use M only for the season.
                if (mode == ModeBirth || mode == ModeTime)
                {
                    // mm is the following month number, with 12 wrapping to 1. The alternative
                    // cast is only printed; the tiles and cards below still use c.
                    int mm = M % 12 + 1;
                    int s1 = Y + mm + D;
                    int s2 = s1 + H;
                    var leapCast = Cast.Of(Mod8(s1), Mod8(s2), Mod6(s2));
                    var leapMain = Get(hexes, leapCast.No);
                    var leapChanged = Get(hexes, leapCast.ChNo);
                    sb.AppendLine("Check with the leap month counted as the " + Words.Ord(mm) + ": " + Y + " + " + mm + " + " + D + " = " + s1
                        + " → " + Han[leapCast.Upper] + "; " + s1 + " + " + H + " = " + s2 + " → " + Han[leapCast.Lower] + "; " + s2 + " mod 6 = " + leapCast.Line);
                    sb.AppendLine("→ " + leapCast.No + " " + leapMain.HanName + " “" + leapMain.Name + "”, body " + TriPh(leapCast.Body) + ", use " + TriPh(leapCast.Use)
                        + " → " + RelHan[leapCast.Rel] + "; changed " + leapCast.ChNo + " " + leapChanged.HanName + " “" + leapChanged.Name + "”");
                }
            }

            // the tiles
            var r = new Reading();
            // The body · use tile pairs the relation name with its verdict through their shared
            // index.
            r.Tiles(
                new Tile("Main", c.No + " " + main.HanName, "“" + main.Name + "”, line " + line),
                new Tile("Mutual", c.MutNo + " " + mut.HanName, "“" + mut.Name + "”"),
                new Tile("Changed", c.ChNo + " " + ch.HanName, "“" + ch.Name + "”"),
                new Tile("Body · use", Han[c.Body] + " · " + Han[c.Use], RelHan[c.Rel] + " — " + RelVerdict[c.Rel]),
                new Tile("Season", ChinaAsk.StateHan[state] + " " + StateGloss[state], "body " + China.Phases[Phase[c.Body]] + ", " + Words.Ord(M) + " month")
            );

            // the portrait: three hexagrams, beginning, middle and end, and the body
            var three = new[] { main, mut, ch };
            // Draw receives the cast, the three entries in main, mutual, changed order, the state
            // and the season. It reads h by position in that order.
            r.Portrait(birth ? "Birth hexagram" : "Hexagram of the question",
                () => Draw(c, three, state, season));
            r.Calc("Calculation", sb.ToString().TrimEnd());

            if (birth)
            {
                // Birth readings add the book paragraph in Special Cases that starts with "Birth
                // hexagram".
                r.Note(ChinaAsk.ParaStarting(book, "Special Cases", "Birth hexagram"));
            }

            // the main hexagram
            r.Head("The main hexagram — beginning", c.No + " " + main.HanName + " “" + main.Name + "”: upper " + Sym[upper] + " " + Image[upper] + ", lower " + Sym[lower] + " " + Image[lower]);
            r.Card(main.Title, main.Comp, Tone.Gold);
            // The moving-line text is the entry at position line − 1, so it relies on the book
            // listing the line entries in order. If there are fewer entries than that, no card is
            // shown.
            var lineEntry = main.Lines.Count >= line ? main.Lines[line - 1] : null;
            if (lineEntry != null) r.Card("Moving line " + line + " — " + lineEntry.Key, lineEntry.Text, Tone.Rose);

            // body and use
            r.Head("Body and use", "line " + line + " in the " + (line <= 3 ? "lower" : "upper") + " trigram → body " + Han[c.Body] + ", use " + Han[c.Use]);
            // The trigram cards are looked up by symbol plus Han name, the same key form used by
            // Combo, SeasonCard and Correspondences.
            r.Card(book.Entry("The Eight Trigrams", Sym[c.Body] + " " + Han[c.Body]), Tone.Gold,
                "Body 体 — " + Sym[c.Body] + " " + Han[c.Body] + " " + Read[c.Body] + ", " + Image[c.Body] + ", " + China.Phases[Phase[c.Body]]);
            r.Card(book.Entry("The Eight Trigrams", Sym[c.Use] + " " + Han[c.Use]), Tone.Azure,
                "Use 用 — " + Sym[c.Use] + " " + Han[c.Use] + " " + Read[c.Use] + ", " + Image[c.Use] + ", " + China.Phases[Phase[c.Use]]);
            r.Card(book.Entry("The Five Relations of Body", RelHan[c.Rel]), RelTone(c.Rel), null);
            // Combo picks the Body and Use entry whose title starts with this body's symbol and
            // Han name, passing the relation name as a further key.
            r.Card(Combo(book, c.Body, RelHan[c.Rel]), RelTone(c.Rel),
                "Body " + Han[c.Body] + ", use " + Han[c.Use] + ": " + RelHan[c.Rel] + " — " + RelGloss[c.Rel]);
            // Correspondences is passed as a delegate and builds the table from the book when it
            // is invoked.
            r.Visual("Correspondences of body and use", () => Correspondences(book, c.Body, c.Use));

            // three stages
            r.Head("Three stages: beginning, middle, end", "main → mutual " + c.MutNo + " → changed " + c.ChNo);
            r.Card("Three stages", book.Section("Three Stages"), Tone.Azure);
            r.Card(mut.Title, mut.Comp, Tone.Azure);
            // relMutSeen keeps one card per distinct relation. When both mutual trigrams relate to
            // the body in the same way, a single card is added, and its caption names both
            // trigrams, or one trigram "twice" if they are the same.
            var relMutSeen = new List<int>();
            foreach (var pair in new[] { new[] { c.MutUpper, c.RelMutUpper }, new[] { c.MutLower, c.RelMutLower } })
            {
                if (relMutSeen.Contains(pair[1])) continue;
                relMutSeen.Add(pair[1]);
                // When the two relations differ, each card names its own trigram; otherwise the
                // one card speaks for both.
                string rh = c.RelMutUpper != c.RelMutLower ? TriPh(pair[0])
                    : c.MutUpper == c.MutLower ? TriPh(c.MutUpper) + " twice"
                    : TriPh(c.MutUpper) + " and " + TriPh(c.MutLower);
                r.Card(Combo(book, c.Body, RelHan[pair[1]]), RelTone(pair[1]),
                    "Middle: " + rh + " to the body " + Han[c.Body] + " — " + RelHan[pair[1]]);
            }
            r.Card(ch.Title, ch.Comp, Tone.Rose);
            r.Card(Combo(book, c.Body, RelHan[c.RelCh]), RelTone(c.RelCh),
                "End: " + TriPh(c.ChUse) + " in the place of the use, to the body " + Han[c.Body] + " — " + RelHan[c.RelCh]);

            // the season and the body
            r.Head("The strength of the body by season", SeasonGloss[season] + "; " + China.Phases[Phase[c.Body]] + " — " + ChinaAsk.StateHan[state] + ", " + StateGloss[state]);
            // Gold for states 0 and 1 and rose otherwise; Draw uses the same split for its season
            // line.
            r.Card(SeasonCard(book, c.Body, season), state <= 1 ? Tone.Gold : Tone.Rose,
                "Body " + Sym[c.Body] + " " + Han[c.Body] + " — " + SeasonKey[season].ToLower() + ": " + ChinaAsk.StateHan[state] + " " + StateGloss[state]);
            r.Card("The five states of strength", book.Section("The Five States of Strength"), Tone.Azure);

            // how to join the parts
            r.Head("How to join the parts of the answer", null);
            r.Card("How to join the parts of the answer", book.Section("How to Join the Parts of the Answer"), Tone.Gold);

            return r;
        }

        /// <summary>
        /// Groups the five relations into three tones: 0 and 2 favourable, 1 the body suppressing,
        /// and 3 and 4 unfavourable. RelColor uses the same grouping for canvas colours.
        /// </summary>
        static Tone RelTone(int rel)
        {
            switch (rel)
            {
                case 0: case 2: return Tone.Gold;   // generation, accord
                case 1: return Tone.Azure;          // suppression
                default: return Tone.Rose;          // the body is drained or suppressed
            }
        }

        /// <summary>
        /// Never returns null. A missing number yields a Hex whose title is the number, whose names
        /// are "?" and whose Lines list is empty, so callers can format it without checks.
        /// </summary>
        static Hex Get(Dictionary<int, Hex> d, int no)
        {
            Hex h;
            return d.TryGetValue(no, out h) ? h : new Hex { No = no, Title = no.ToString(), HanName = "?", Name = "?" };
        }

        /// <summary>
        /// Turns the posture into a time scale for the term; any text other than the four postures
        /// gives the full explanation.
        /// </summary>
        static string TermUnit(string pose)
        {
            switch (pose)
            {
                case PoseWalking: return " — asked while walking: quickly, in hours or days";
                case PoseStanding: return " — asked while standing: in days or weeks";
                case PoseSitting: return " — asked while sitting: slowly, in months";
                case PoseLying: return " — asked while lying down: very slowly, in years";
                default: return " (the measure depends on the posture of the asker: walking — hours and days, standing — days and weeks, sitting — months, lying down — years)";
            }
        }

        /// <summary>
        /// Finds the body-and-use entry for this body and relation; SeasonCard does the same for
        /// the body and the season key.
        /// </summary>
        static BookEntry Combo(Book b, int body, string relHan)
        {
            string start = "Body " + Sym[body] + " " + Han[body];
            return ChinaAsk.InGroup(b, "Body and Use", t => t.StartsWith(start, StringComparison.Ordinal), relHan);
        }

        static BookEntry SeasonCard(Book b, int body, int season)
        {
            string start = "Body " + Sym[body] + " " + Han[body];
            return ChinaAsk.InGroup(b, "Body and the Season", t => t.StartsWith(start, StringComparison.Ordinal), SeasonKey[season]);
        }

        // the numbers named by hand, joined by spaces, commas or dashes
        static string FromNumbers(string text, out int upper, out int lower)
        {
            // Zeros are dropped, so "0 5" behaves like the single number 5. A run of digits too
            // long for an int asks for the input again.
            var parts = System.Text.RegularExpressions.Regex.Matches(text, @"\d+")
                .Cast<System.Text.RegularExpressions.Match>()
                .Select(m => int.TryParse(m.Value, out int v) ? v : throw new NeedInput("The number " + m.Value + " in the field “Numbers” is too long; give one or two whole numbers, for example 1 5."))
                .Where(v => v > 0).ToArray();
            // Reached when nothing positive remains, for example with "0" or with text that has no
            // digits.
            if (parts.Length == 0) throw new NeedInput("The field “Numbers” needs one or two whole numbers, for example 1 5.");
            // With one number, upper and lower both take it. For example, 12 gives Zhen over Zhen
            // (12 mod 8 = 4), and the line is (12 + 12 + H) mod 6.
            if (parts.Length == 1)
            {
                upper = parts[0]; lower = parts[0];
                return "One number " + parts[0] + ": it gives the upper trigram, together with the hour the lower; the full sum gives the line";
            }
            // With two numbers, the first gives the upper trigram and the second the lower, in
            // input order.
            if (parts.Length == 2)
            {
                upper = parts[0]; lower = parts[1];
                return "Two numbers: the first, " + upper + ", is the upper trigram, the second, " + lower + ", the lower; their sum with the hour is the line";
            }
            // With three or more numbers, the first half (rounded down) sums to upper and the rest
            // to lower. For example, "3 4 5" gives half = 1, upper 3 and lower 9, which Mod8 turns
            // into 1, Qian.
            int half = parts.Length / 2;
            upper = parts.Take(half).Sum();
            lower = parts.Skip(half).Sum();
            return parts.Length + " numbers: the first half (" + string.Join("+", parts.Take(half)) + " = " + upper + ") is the upper trigram, the second (" + string.Join("+", parts.Skip(half)) + " = " + lower + ") the lower";
        }

        // the words: the number is the number of the letters
        static string FromWords(string text, out int upper, out int lower)
        {
            // Words are runs of Unicode letters; digits, spaces and punctuation only separate them
            // and add nothing to the counts.
            string[] ws = System.Text.RegularExpressions.Regex.Matches(text, @"[\p{L}]+")
                .Cast<System.Text.RegularExpressions.Match>().Select(m => m.Value).ToArray();
            if (ws.Length == 0) throw new NeedInput("Write the question in words: the letters of the words give the numbers of the trigrams.");
            // A single word is split in half, and an odd count gives the extra letter to lower.
            // "sun" gives 1 and 2, and a one-letter word gives 1 and 1 because of Math.Max.
            if (ws.Length == 1)
            {
                int n = ws[0].Length;
                upper = Math.Max(1, n / 2); lower = Math.Max(1, n - n / 2);
                return "One word “" + ws[0] + "”, " + Words.Count(n, "letter") + ": the left half (" + upper + ") is the upper trigram, the right (" + lower + ") the lower";
            }
            if (ws.Length == 2)
            {
                upper = ws[0].Length; lower = ws[1].Length;
                return "Two words: “" + ws[0] + "” (" + Words.Count(upper, "letter") + ") is the upper trigram, “" + ws[1] + "” (" + Words.Count(lower, "letter") + ") the lower";
            }
            // With three or more words, the first ws.Length / 2 words give upper. Five words split
            // 2 and 3, so the smaller half is always the upper one.
            int half = ws.Length / 2;
            upper = ws.Take(half).Sum(s => s.Length);
            lower = ws.Skip(half).Sum(s => s.Length);
            return ws.Length + " words: the smaller half “" + string.Join(" ", ws.Take(half)) + "” — " + Words.Count(upper, "letter") + " → upper; “"
                + string.Join(" ", ws.Skip(half)) + "” — " + Words.Count(lower, "letter") + " → lower";
        }

        // the table of correspondences of the body and the use
        static FrameworkElement Correspondences(Book b, int body, int use)
        {
            // Each lookup uses symbol plus Han name under the trigram table heading; either result
            // can be null.
            var bodyT = ChinaAsk.TableAfter(b, "The Eight Trigrams: Table", Sym[body] + " " + Han[body]);
            var useT = ChinaAsk.TableAfter(b, "The Eight Trigrams: Table", Sym[use] + " " + Han[use]);
            var rows = new List<string[]>();
            // Rows come from the body table. Each row with at least two cells yields its label,
            // the body value, and the use value from the same row index. The use value is "" if
            // the use table is missing or too short, and "the same" when body and use coincide.
            // Without a body table, only the headers are shown.
            if (bodyT != null)
                for (int i = 0; i < bodyT.Count; i++)
                    if (bodyT[i].Count >= 2)
                        rows.Add(new[] { bodyT[i][0].Text, bodyT[i][1].Text, body == use ? "the same" : (useT != null && i < useT.Count && useT[i].Count > 1 ? useT[i][1].Text : "") });
            // The first header is blank because the first column holds the row labels.
            return Vis.Table(new[] { "", "体 " + Sym[body] + " " + Han[body] + " " + Image[body], "用 " + Sym[use] + " " + Han[use] + " " + Image[use] }, rows);
        }

        // the three hexagrams as bar figures, the body and the use, the five elements
        static FrameworkElement Draw(Cast c, Hex[] h, int state, int season)
        {
            // The canvas is 560 × 830. The hexagram boxes fill y 38–368, the relation captions sit
            // around y 380–410, the element wheel is centred at y 626, and two legend lines sit at
            // the bottom.
            double cw = 560, ch = 830;
            var cv = Schemes.New(cw, ch);
            Schemes.Title(cv, cw / 2, 6, "本卦 · 互卦 · 变卦 — beginning, middle, end");

            // These are the column centres for the main, mutual and changed figures; each box
            // spans 84 px either side of its centre.
            double[] cxs = { 95, 280, 465 };
            const double top = 300;
            const double step = 30;
            const double bw = 104;
            const double bh = 15;
            string[] caps = { "Main", "Mutual", "Changed" };
            // figs[0] is c.Lines itself and is only read. figs[2] is a copy, so flipping the
            // moving line in it leaves the main figure intact. figs[1] is filled from the bits of
            // the mutual trigrams.
            var figs = new[] { c.Lines, new int[6], (int[])c.Lines.Clone() };
            for (int i = 0; i < 3; i++)
            {
                figs[1][i] = Bits[c.MutLower][i];
                figs[1][i + 3] = Bits[c.MutUpper][i];
            }
            figs[2][c.Line - 1] = 1 - figs[2][c.Line - 1];
            // This is the same rule as in Cast.Of: a moving line from 1 to 3 places the body in
            // the upper trigram.
            bool bodyUpper = c.Line <= 3; // line 1–3: the body is the upper trigram

            for (int i = 0; i < 3; i++)
            {
                Schemes.Box(cv, cxs[i] - 84, 38, 168, 330, i == 0 ? Schemes.Gold : i == 1 ? Schemes.Azure : Schemes.Rose, Schemes.Hair, false);
                Schemes.T(cv, cxs[i], 46, caps[i], 14, Schemes.Dim, true);
                int hno = i == 1 ? c.MutNo : i == 2 ? c.ChNo : c.No;
                Schemes.T(cv, cxs[i], 64, hno + " " + h[i].HanName, 28, Schemes.Gold, true, true);
                Schemes.T(cv, cxs[i], 102, "“" + h[i].Name + "”", 14, Schemes.Ink, true);
                for (int t = 0; t < 6; t++)
                {
                    // t counts from the bottom, so the first line is drawn lowest; t ≥ 3 belongs
                    // to the upper trigram.
                    double y = top - t * step;
                    bool up = t >= 3;
                    Color col;
                    if (i == 1) col = Schemes.Dim;
                    else
                    {
                        // up == bodyUpper holds exactly for the body's half, which is drawn gold.
                        // The use's half is azure in the main figure and rose in the changed one,
                        // and the whole mutual figure is dim.
                        col = up == bodyUpper ? Schemes.Gold : (i == 0 ? Schemes.Azure : Schemes.Rose);
                    }
                    // The moving line is marked only in the main and changed figures, and only the
                    // main one glows.
                    bool moving = i != 1 && t == c.Line - 1;
                    if (moving) col = i == 0 ? Ember : Schemes.Rose;
                    Bar(cv, cxs[i] - bw / 2, y, bw, bh, figs[i][t] == 1, col, moving && i == 0);
                }
                // The caption's trigram numbers come from the Cast, not from figs.
                int upper = i == 1 ? c.MutUpper : i == 2 ? c.ChUpper : c.Upper;
                int lower = i == 1 ? c.MutLower : i == 2 ? c.ChLower : c.Lower;
                Schemes.T(cv, cxs[i], top + 26, Sym[upper] + " " + Han[upper] + " over " + Sym[lower] + " " + Han[lower], 14, Schemes.Ink, true);
                Schemes.T(cv, cxs[i], top + 46, Image[upper] + " · " + Image[lower].ToLower(), 12, Schemes.Dim, true);
            }

            // the body and the use: marks beside their trigrams
            double bodyCy = !bodyUpper ? top - 1 * step + bh / 2 : top - 4 * step + bh / 2;
            double useCy = bodyUpper ? top - 1 * step + bh / 2 : top - 4 * step + bh / 2;
            double markX = cxs[0] - bw / 2 - 18;
            Schemes.T(cv, markX, bodyCy - 13, "体", 19, Schemes.Gold, true, true);
            Schemes.T(cv, markX, useCy - 13, "用", 19, Schemes.Azure, true, true);

            // the mutual trigrams, bracketed on the right
            double br = cxs[0] + bw / 2 + 5;
            Bracket(cv, br, top - 3 * step, top - 1 * step + bh, Schemes.Azure);
            Bracket(cv, br + 9, top - 4 * step, top - 2 * step + bh, Schemes.Azure);

            // the arrows between the hexagrams
            Arrow(cv, cxs[0] + 86, 200, cxs[1] - 86, 200);
            // The arrows run at y 200, from 86 px right of one column centre to 86 px left of the
            // next, just outside the boxes' 84 px half-width.
            Arrow(cv, cxs[1] + 86, 200, cxs[2] - 86, 200);

            // the five relations, on the card, below the hexagrams
            double capY = 380;
            // Under each figure go the relation name in its colour and, for the main and changed
            // figures, the verdict.
            Schemes.T(cv, cxs[0], capY, RelHan[c.Rel], 22, RelColor(c.Rel), true, true);
            Schemes.T(cv, cxs[0], capY + 30, RelVerdict[c.Rel], 13, Schemes.Ink, true);
            string mutCaption = c.RelMutUpper == c.RelMutLower ? RelHan[c.RelMutUpper] + " ×2" : RelHan[c.RelMutUpper] + " · " + RelHan[c.RelMutLower];
            // Rose wins if either mutual relation is 3 or 4; otherwise the lower index sets the
            // colour. So 0 with 1 is gold, and 1 with 2 is azure.
            int mutColorRel = (RelColor(c.RelMutUpper) == Schemes.Rose || RelColor(c.RelMutLower) == Schemes.Rose) ? 4 : Math.Min(c.RelMutUpper, c.RelMutLower);
            Schemes.T(cv, cxs[1], capY, mutCaption, c.RelMutUpper == c.RelMutLower ? 22 : 18, RelColor(mutColorRel), true, true);
            Schemes.T(cv, cxs[1], capY + 30, "middle of the road", 13, Schemes.Ink, true);
            Schemes.T(cv, cxs[2], capY, RelHan[c.RelCh], 22, RelColor(c.RelCh), true, true);
            Schemes.T(cv, cxs[2], capY + 30, RelVerdict[c.RelCh], 13, Schemes.Ink, true);

            // the five elements: arrows of generation (gold) and suppression, the body highlighted
            double cx = cw / 2, cy = 626, rad = 118, R = 36;
            // order[i] is the element drawn in circle slot i: slot 0 holds fire (1), then earth,
            // metal and water, with wood in slot 4. pos is indexed by element, so the loops below
            // work on element numbers.
            int[] order = { 1, 2, 3, 4, 0 }; // wood, fire, earth, metal, water
            var pos = new Point[5];
            for (int i = 0; i < 5; i++) pos[order[i]] = Schemes.OnCircle(cx, cy, rad, i, 5, -90);
            // Each element gets a solid gold edge to element i + 1 and a dashed rose edge to
            // element i + 2, wrapping at 5. For example, water 4 links to wood 0 and to fire 1.
            // Each edge is shortened by R + 3 at both ends to clear the disks.
            for (int i = 0; i < 5; i++)
            {
                Edge(cv, pos[i], pos[(i + 1) % 5], R + 3, Color.FromArgb(160, Schemes.Gold.R, Schemes.Gold.G, Schemes.Gold.B), false);
                Edge(cv, pos[i], pos[(i + 2) % 5], R + 3, Color.FromArgb(128, Schemes.Rose.R, Schemes.Rose.G, Schemes.Rose.B), true);
            }
            int bodyPh = Phase[c.Body];
            for (int i = 0; i < 5; i++)
            {
                bool b = i == bodyPh;
                // The body's element is gold and highlighted, and the season's element is azure.
                // If the two coincide, the body's gold wins.
                Schemes.Disk(cv, pos[i].X, pos[i].Y, R, b ? Schemes.Gold : (i == SeasonPhase[season] ? Schemes.Azure : Schemes.Dim), b);
                Schemes.T(cv, pos[i].X, pos[i].Y - 20, China.Phases[i], 13, b ? Schemes.Gold : Schemes.Ink, true, b);
                // Lists under each element the Han names of the trigrams whose Phase equals it.
                string hanz = string.Join(" ", Enumerable.Range(1, 8).Where(t => Phase[t] == i).Select(t => Han[t]).ToArray());
                Schemes.T(cv, pos[i].X, pos[i].Y - 2, hanz, 15, Schemes.Ink, true);
                var tags = new List<string>();
                if (b) tags.Add("体");
                if (Phase[c.Use] == i) tags.Add("用");
                // The mutual tag appears if either mutual trigram has this element, and the
                // changed tag follows the changed trigram in the use's place.
                if (Phase[c.MutUpper] == i || Phase[c.MutLower] == i) tags.Add("互");
                if (Phase[c.ChUse] == i) tags.Add("变");
                if (tags.Count > 0)
                {
                    // the tag is set beside the circle, outside it, on the line from the centre
                    double dx = pos[i].X - cx, dy = pos[i].Y - cy, dd = Math.Sqrt(dx * dx + dy * dy);
                    // The tag is pushed out from the wheel centre along the unit vector, past the
                    // disk radius by 22 px horizontally and 16 px vertically, then raised by 10
                    // px.
                    double tx = pos[i].X + dx / dd * (R + 22);
                    double ty = pos[i].Y + dy / dd * (R + 16) - 10;
                    Schemes.T(cv, tx, ty, string.Join(" ", tags.ToArray()), 16, b ? Schemes.Gold : Schemes.Azure, true, true);
                }
            }
            // The legend and the season line sit 50 and 28 px above the bottom; the season line
            // uses the same gold and rose split as the season card.
            Schemes.T(cv, cx, ch - 50, "Five elements: gold — generation, dashed — suppression; blue circle — the element of the season", 12, Schemes.Dim, true);
            Schemes.T(cv, cx, ch - 28, "Season: " + SeasonGloss[season] + " · body " + China.Phases[bodyPh] + " — " + ChinaAsk.StateHan[state] + " " + StateGloss[state],
                14, state <= 1 ? Schemes.Gold : Schemes.Rose, true);

            return cv;
        }

        /// <summary>
        /// Shortens the segment by cut at both ends along its unit direction. It then draws two 8
        /// px strokes back from q, 4 px to either side of the line, as the arrowhead. Dashed edges
        /// are drawn at width 1 and solid ones at 1.4.
        /// </summary>
        static void Edge(Canvas c, Point a, Point b, double cut, Color col, bool dash)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, d = Math.Sqrt(dx * dx + dy * dy);
            double ux = dx / d, uy = dy / d;
            var p = new Point(a.X + ux * cut, a.Y + uy * cut);
            var q = new Point(b.X - ux * cut, b.Y - uy * cut);
            Schemes.Line(c, p.X, p.Y, q.X, q.Y, col, dash ? 1 : 1.4, dash);
            double nx = -uy, ny = ux, ah = 8, aw = 4; // arrowhead at the end
            Schemes.Line(c, q.X, q.Y, q.X - ux * ah + nx * aw, q.Y - uy * ah + ny * aw, col, 1.3);
            Schemes.Line(c, q.X, q.Y, q.X - ux * ah - nx * aw, q.Y - uy * ah - ny * aw, col, 1.3);
        }

        /// <summary>
        /// Uses the same grouping as RelTone, returning canvas colours instead of card tones.
        /// </summary>
        static Color RelColor(int rel)
        {
            switch (rel)
            {
                case 0: case 2: return Schemes.Gold;   // generation, accord
                case 1: return Schemes.Azure;          // suppression
                default: return Schemes.Rose;          // the body is drained or suppressed
            }
        }

        // a line on the scheme: a solid line in one bar, a broken one in two, a moving one with a glow
        static void Bar(Canvas c, double x, double y, double w, double h, bool solid, Color col, bool glow)
        {
            // One fill, at alpha 200 of the given colour, is shared by both halves of a broken
            // line; the stroke uses the full colour.
            Brush fill = new SolidColorBrush(Color.FromArgb(200, col.R, col.G, col.B));
            Action<double, double> one = (x0, w0) =>
            {
                var r = new Rectangle { Width = w0, Height = h, RadiusX = 3, RadiusY = 3, Fill = fill, Stroke = new SolidColorBrush(col), StrokeThickness = 0.8 };
                if (glow) r.Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 14, ShadowDepth = 0, Color = col, Opacity = 0.85 };
                Canvas.SetLeft(r, x0); Canvas.SetTop(r, y); c.Children.Add(r);
            };
            if (solid) one(x, w);
            else
            {
                // A broken line is two bars with a 20 px gap. For w = 104, each half is 42 px wide
                // and the second starts at x + 62.
                double gap = 20;
                one(x, (w - gap) / 2);
                one(x + (w + gap) / 2, (w - gap) / 2);
            }
        }

        /// <summary>
        /// Draws a ']'-shaped bracket: 5 px ticks at y1 and y2, joined by a vertical line at x + 5.
        /// </summary>
        static void Bracket(Canvas c, double x, double y1, double y2, Color col)
        {
            const double a = 5;
            Schemes.Line(c, x, y1, x + a, y1, col, 1.2);
            Schemes.Line(c, x + a, y1, x + a, y2, col, 1.2);
            Schemes.Line(c, x, y2, x + a, y2, col, 1.2);
        }

        /// <summary>
        /// The head strokes are fixed at 8 px back and 5 px above and below the end point, so the
        /// arrow points right, as the horizontal arrows in Draw need.
        /// </summary>
        static void Arrow(Canvas c, double x1, double y, double x2, double y2)
        {
            Schemes.Line(c, x1, y, x2, y2, Schemes.Hair, 1.4, true);
            Schemes.Line(c, x2 - 8, y2 - 5, x2, y2, Schemes.Gold, 1.4);
            Schemes.Line(c, x2 - 8, y2 + 5, x2, y2, Schemes.Gold, 1.4);
        }

        /// <summary>
        /// One parsed hexagram. Title is the whole heading paragraph, Comp the "Composition:"
        /// paragraph, and Lines the Term/Def pairs in book order.
        /// </summary>
        sealed class Hex
        {
            public int No;
            public string Title, HanName, Name, Comp;
            public readonly List<BookEntry> Lines = new List<BookEntry>();
        }

        // a hexagram, bottom to top: the upper and the lower trigram, the moving line (1–6)
        sealed class Cast
        {
            /// <summary>
            /// Upper, Lower, Body and Use are trigram numbers 1–8, and Line is 1–6; Body and Use
            /// repeat Upper and Lower, swapped according to the line.
            /// </summary>
            public int Upper, Lower, Line, Body, Use;
            /// <summary>
            /// The numbers come from KingWen. Mut* and Ch* are the mutual and changed trigrams, and
            /// ChUse is the changed trigram standing in the use's place.
            /// </summary>
            public int No, MutLower, MutUpper, MutNo, ChUpper, ChLower, ChNo, ChUse;
            /// <summary>
            /// Every relation is measured from Body, with the other trigram passed as the use.
            /// </summary>
            public int Rel, RelMutLower, RelMutUpper, RelCh;
            /// <summary>
            /// Bottom to top: indices 0–2 are the lower trigram and 3–5 the upper, with 1 for solid
            /// and 0 for broken.
            /// </summary>
            public int[] Lines = new int[6];

            public static Cast Of(int upper, int lower, int line)
            {
                var c = new Cast { Upper = upper, Lower = lower, Line = line };
                for (int t = 0; t < 3; t++)
                {
                    c.Lines[t] = Bits[lower][t];
                    c.Lines[t + 3] = Bits[upper][t];
                }
                // The row is the upper trigram and the column the lower, both shifted to
                // zero-based indices.
                c.No = KingWen[upper - 1, lower - 1];
                c.MutLower = Trigram(c.Lines[1], c.Lines[2], c.Lines[3]);
                c.MutUpper = Trigram(c.Lines[2], c.Lines[3], c.Lines[4]);
                c.MutNo = KingWen[c.MutUpper - 1, c.MutLower - 1];
                var ch = (int[])c.Lines.Clone();
                // The copy has the moving line inverted, so only one of the two changed trigrams
                // can differ from the original.
                ch[line - 1] = 1 - ch[line - 1];
                c.ChLower = Trigram(ch[0], ch[1], ch[2]);
                c.ChUpper = Trigram(ch[3], ch[4], ch[5]);
                c.ChNo = KingWen[c.ChUpper - 1, c.ChLower - 1];
                bool movingLower = line <= 3;
                c.Body = movingLower ? upper : lower;
                c.Use = movingLower ? lower : upper;
                c.ChUse = movingLower ? c.ChLower : c.ChUpper;
                c.Rel = Relation(c.Body, c.Use);
                c.RelMutLower = Relation(c.Body, c.MutLower);
                c.RelMutUpper = Relation(c.Body, c.MutUpper);
                c.RelCh = Relation(c.Body, c.ChUse);
                return c;
            }

            public string LineText()
            {
                // Renders Lines bottom to top, with "—" for solid, "- -" for broken and " · "
                // between them.
                return string.Join(" · ", Lines.Select(l => l == 1 ? "—" : "- -").ToArray());
            }
        }
    }
}
