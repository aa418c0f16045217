/*
 * Builds a Four Pillars reading from a birth profile. Compute takes four sexagenary pillar indices
 * from China.Pillars and splits each into a stem (index mod 10) and a branch (index mod 12). It
 * weighs the day stem's strength from the open and hidden stems and the month's seasonal state,
 * then picks useful elements from that verdict and the climate. Relations finds branch links for
 * the natal chart, and again for the current luck pillar, the target year and each year of the
 * luck decade, with the newly arriving branch marked fresh. The results become tiles, a
 * step-by-step calculation text, book cards, tables and a drawing made by DrawPillars through a
 * closure passed to Portrait.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Astrograph.Controls;
using Astrograph.Core;
using Brush = System.Windows.Media.Brush;
using FontFamily = System.Windows.Media.FontFamily;
using Colors = System.Windows.Media.Colors;
using Line = System.Windows.Shapes.Line;

namespace Astrograph.Systems
{
    public sealed class BaZi : NumSystem
    {
        public override int BookNo => 23;
        public override string Name => "Ba Zi (Four Pillars)";
        public override string Icon => "八";
        /// <summary>
        /// Compute reads the birth moment through NeedBirth, the sex through Male and the optional
        /// target date through the Target key.
        /// </summary>
        public override Field[] Fields => new[] { Field.Date, Field.Time, Field.Place, Field.Lat, Field.Lon, Field.Zone, Field.Sex, Field.Target };

        // The ten heavenly stems
        static readonly string[] StemName = { "Jia", "Yi", "Bing", "Ding", "Wu", "Ji", "Geng", "Xin", "Ren", "Gui" };
        /// <summary>
        /// StemImage and StemName use the same stem index 0..9 as the character string in S, so
        /// StemName[dm] and S(dm) name the same stem.
        /// </summary>
        static readonly string[] StemImage = { "tall tree", "grass, vine", "sun", "lamp", "mountain", "field", "ore, axe", "jewel", "river, sea", "rain, dew" };

        /// <summary>
        /// One row per branch index 0..11, each holding stem indices 0..9. Position 0 is the main
        /// hidden stem, and positions 1 and 2 pair with HiddenWeight and HiddenName. Rows have one
        /// to three entries, and several places read only [0] as the branch's main stem.
        /// </summary>
        static readonly int[][] Hidden =
        {
            new[] { 9 }, new[] { 5, 9, 7 }, new[] { 0, 2, 4 }, new[] { 1 }, new[] { 4, 1, 9 },
            new[] { 2, 4, 6 }, new[] { 3, 5 }, new[] { 5, 3, 1 }, new[] { 6, 8, 4 }, new[] { 7 },
            new[] { 4, 7, 3 }, new[] { 8, 0 },
        };
        /// <summary>
        /// Weights by position in a Hidden row: a main hidden stem counts 1.0 in Tally, a middle
        /// one 0.5 and a residual one 0.3, against 1 for an open stem.
        /// </summary>
        static readonly double[] HiddenWeight = { 1.0, 0.5, 0.3 };
        static readonly string[] HiddenName = { "main", "middle", "residual" };

        // Ten gods, in the order of God()
        static readonly string[] GodHan = { "比肩", "劫财", "食神", "伤官", "偏财", "正财", "七杀", "正官", "偏印", "正印" };
        static readonly string[] GodPinyin = { "Bi-jian", "Jie-cai", "Shi-shen", "Shang-guan", "Pian-cai", "Zheng-cai", "Qi-sha", "Zheng-guan", "Pian-yin", "Zheng-yin" };
        static readonly string[] GodMeaning =
        {
            "shoulder to shoulder", "robber of wealth", "god of food", "wounder of the officer",
            "indirect wealth", "direct wealth", "seventh killer", "direct officer", "indirect seal", "direct seal",
        };

        static int God(int dm, int s)
        {
            // Ten-god index: a is how many steps s's element lies after the master's in the cycle
            // StemPhase gives (0..4), doubled, plus 1 when the yin/yang parity differs. Example:
            // dm=0 (甲), s=3 (丁): a=1, parity differs → 3 伤官. The result always falls in 0..9 and
            // indexes GodHan, GodPinyin and GodMeaning.
            var a = China.Mod(China.StemPhase(s) - China.StemPhase(dm), 5);
            // Same parity gives the even index of each pair (比肩, 食神, 偏财, 七杀, 偏印) and different
            // parity the odd one, so God(dm, dm) is always 0.
            return 2 * a + (dm % 2 == s % 2 ? 0 : 1);
        }

        /// <summary>
        /// The four pillar arrays share the index order year, month, day, hour, the same order in
        /// which Compute reads pil (pil[2] is the day).
        /// </summary>
        static readonly string[] PillarName = { "Year pillar", "Month pillar", "Day pillar", "Hour pillar" };
        static readonly string[] PillarShort = { "year", "month", "day", "hour" };
        /// <summary>
        /// PillarKey is the key part passed to SinoKit.Find for entries of "The Ten Gods in the
        /// Four Pillars".
        /// </summary>
        static readonly string[] PillarKey = { "年", "月", "日", "时" };
        /// <summary>
        /// PillarAge fills the "Season of life" column of the pillars table.
        /// </summary>
        static readonly string[] PillarAge = { "family line, childhood", "parents, youth", "self, spouse", "children, old age" };

        // Seasonal phase of a branch — by its index: 0 子 1 丑 2 寅 3 卯 4 辰 5 巳 6 午 7 未 8 申 9 酉 10 戌 11 亥
        static int SeasonPhase(int monthBranch)
        {
            // 寅 and 卯 give phase 0. The numbering is the one State compares against and the one
            // the climate choice in Compute uses, where 4 stands for Water and 1 for Fire.
            if (monthBranch == 2 || monthBranch == 3) return 0;
            if (monthBranch == 5 || monthBranch == 6) return 1;
            if (monthBranch == 8 || monthBranch == 9) return 3;
            if (monthBranch == 11 || monthBranch == 0) return 4;
            // The four remaining branches 丑 辰 未 戌 (1, 4, 7, 10) fall through to phase 2.
            return 2;
        }

        // The five states: reigns 旺, strengthens 相, rests 休, imprisoned 囚, dead 死
        static readonly string[] StateHan = { "旺", "相", "休", "囚", "死" };
        static readonly string[] StateWord = { "reigns", "strengthens", "rests", "imprisoned", "dead" };
        /// <summary>
        /// StateScore is added straight into the strength total in Compute, so a reigning master
        /// gains 2 and a dead one loses 2.
        /// </summary>
        static readonly double[] StateScore = { 2, 1, 0, -1, -2 };

        static int State(int e, int monthBranch)
        {
            var s = SeasonPhase(monthBranch);
            // Example: element phase 0 in month branch 8 (申) gives s = 3 and r = Mod(0 − 3, 5) =
            // 2, so the state is index 4, dead, scoring −2.
            var r = China.Mod(e - s, 5);
            // r is the element's distance from the season's element. Mapping: r=0 → reigns, 1 →
            // strengthens, 4 → rests, 3 → imprisoned, 2 → dead; the result indexes StateHan,
            // StateWord and StateScore.
            return r == 4 ? 2 : r == 1 ? 1 : r == 0 ? 0 : r == 3 ? 3 : 4;
        }

        static string Gz(int i) => China.GanZhi(i);
        /// <summary>
        /// S and Bn wrap their argument with China.Mod, so callers can pass sums such as tigerStem
        /// + i beyond 9 and still get a character.
        /// </summary>
        static string S(int stem) => "甲乙丙丁戊己庚辛壬癸"[China.Mod(stem, 10)].ToString();
        static string Bn(int br) => "子丑寅卯辰巳午未申酉戌亥"[China.Mod(br, 12)].ToString();
        /// <summary>
        /// Ages are shown with at most one decimal, e.g. 3.33 → "3.3" and 10 → "10".
        /// </summary>
        static string Age(double a) => a.ToString("0.#", Zodiac.En);

        // ---------- relations between the pillars ----------

        static readonly int[][] Triple = {
            new[] { 8, 0, 4 },    // 申子辰 — water
            new[] { 11, 3, 7 },   // 亥卯未 — wood
            new[] { 2, 6, 10 },   // 寅午戌 — fire
            new[] { 5, 9, 1 },    // 巳酉丑 — metal
        };
        /// <summary>
        /// TriplePhase is indexed like Triple, so TriplePhase[t] names the element of Triple[t].
        /// </summary>
        static readonly string[] TriplePhase = { "Water", "Wood", "Fire", "Metal" };

        // seasonal assemblies
        static readonly int[][] Season = {
            new[] { 2, 3, 4 },    // 寅卯辰 — spring, wood
            new[] { 5, 6, 7 },    // 巳午未 — summer, fire
            new[] { 8, 9, 10 },   // 申酉戌 — autumn, metal
            new[] { 11, 0, 1 },   // 亥子丑 — winter, water
        };

        // harms, and destructions of harmony — six pairs
        static readonly string[] Harm = { "子未", "丑午", "寅巳", "卯辰", "申亥", "酉戌" };
        /// <summary>
        /// Some Destroy pairs, such as 辰丑, are not written with the lower index first. Relations
        /// therefore matches them in both orders and uses the entry itself as the key instead of
        /// PairKey. Harm entries are written in PairKey order, so Harm.Contains(key) finds them.
        /// </summary>
        static readonly string[] Destroy = { "子酉", "卯午", "辰丑", "未戌", "寅亥", "巳申" };

        /// <summary>
        /// Relations indexes this by the smaller branch of a six-combination pair minus one, with 子
        /// mapped to 0: 子丑 → Earth, 寅亥 → Wood, 卯戌 → Fire, 辰酉 → Metal, 巳申 → Water, 午未 → Fire/Earth.
        /// </summary>
        static readonly string[] Combine6Phase = { "Earth", "Wood", "Fire", "Metal", "Water", "Fire/Earth" };

        /// <summary>
        /// One found link. Sub and Key are the section and lookup key passed to SinoKit.Find. The
        /// first two space-separated words of Name serve as a short tag such as "子午 冲". Where joins
        /// node labels with " — " and is split again by Span and DrawPillars, and Hard selects the
        /// Rose tone instead of Gold.
        /// </summary>
        sealed class Rel { public string Sub; public string Key; public string Name; public string Where; public bool Hard; }

        /// <summary>
        /// One branch taking part in a relation search. Relations reports only links that involve
        /// at least one node with Fresh set.
        /// </summary>
        sealed class Node
        {
            public string Label; public int Branch; public bool Fresh; public int Col;
            public Node(string label, int br, bool fresh, int col = -1) { Label = label; Branch = br; Fresh = fresh; Col = col; }
        }

        // Links of one line of pillars: `nodes` with branches and labels.
        static List<Rel> Relations(List<Node> nodes)
        {
            // Every unordered pair of nodes is checked for the two-branch relations, then each of
            // the four triples and four seasonal groups across all nodes. Matches are returned in
            // that order. One pair can give several entries: 寅申, for example, is both a clash and
            // a punishment without mercy.
            var r = new List<Rel>();
            // pairs
            for (int i = 0; i < nodes.Count; i++)
                for (int j = i + 1; j < nodes.Count; j++)
                {
                    // A link must involve at least one FRESH branch — the yearly 流年 branch that was not in the chart.
                    // Two branches already standing together in the chart are not a new event.
                    var ni = nodes[i]; var nj = nodes[j];
                    if (!ni.Fresh && !nj.Fresh) continue;
                    int a = ni.Branch, b = nj.Branch;
                    var where = ni.Label + " — " + nj.Label;
                    var key = PairKey(a, b);
                    // A clash means the branches lie six apart, e.g. 子 (0) and 午 (6).
                    if (China.Mod(a - b, 12) == 6)
                        r.Add(new Rel { Sub = "Six Clashes", Key = key, Name = key + " 冲 clash", Where = where, Hard = true });
                    // A six-combination needs indices summing to 1 mod 12, e.g. 寅 2 and 亥 11 give
                    // 13. Its element comes from Combine6Phase by the smaller index.
                    if (a != b && China.Mod(a + b, 12) == 1)
                        r.Add(new Rel { Sub = "Six Combinations", Key = key, Name = key + " 合 combination → " + Combine6Phase[Math.Min(a, b) == 0 ? 0 : Math.Min(a, b) - 1], Where = where });
                    // a harm — two branches whose indices sum to 7 (mod 12)
                    if (a != b && China.Mod(a + b, 12) == 7 && Harm.Contains(key))
                        r.Add(new Rel { Sub = "Six Harms", Key = key, Name = key + " 害 harm", Where = where, Hard = true });
                    // The characters at a and b are compared with both characters of each Destroy
                    // entry, in either order; de is null when no entry matches.
                    var de = Destroy.FirstOrDefault(d => d[0] == "子丑寅卯辰巳午未申酉戌亥"[a] && d[1] == "子丑寅卯辰巳午未申酉戌亥"[b] || d[0] == "子丑寅卯辰巳午未申酉戌亥"[b] && d[1] == "子丑寅卯辰巳午未申酉戌亥"[a]);
                    if (de != null) r.Add(new Rel { Sub = "Six Destructions", Key = de, Name = de + " 破 destruction", Where = where, Hard = true });
                    // punishments: 寅巳申 (three without mercy) · 丑戌未 (by force) · 子卯 (without courtesy)
                    if (a != b && new[] { 2, 5, 8 }.Contains(a) && new[] { 2, 5, 8 }.Contains(b))
                        r.Add(new Rel { Sub = "Punishments", Key = "寅巳申", Name = key + " 刑 punishment without mercy (寅巳申)", Where = where, Hard = true });
                    // Any two distinct members of a punishment group count, so 丑戌, 丑未 and 戌未 each
                    // give an entry that carries the whole group as Key.
                    if (a != b && new[] { 1, 10, 7 }.Contains(a) && new[] { 1, 10, 7 }.Contains(b))
                        r.Add(new Rel { Sub = "Punishments", Key = "丑戌未", Name = key + " 刑 punishment by force (丑戌未)", Where = where, Hard = true });
                    if ((a == 0 && b == 3) || (a == 3 && b == 0))
                        r.Add(new Rel { Sub = "Punishments", Key = "子卯", Name = "子卯 刑 punishment without courtesy", Where = where, Hard = true });
                    // self-punishment — the same branch of the four listed
                    if (a == b && (a == 4 || a == 6 || a == 9 || a == 11))
                        r.Add(new Rel { Sub = "Punishments", Key = "辰午酉亥", Name = Bn(a) + Bn(a) + " 自刑 self-punishment", Where = where, Hard = true });
                }
            // triple and seasonal combinations
            for (int t = 0; t < 4; t++)
            {
                // involved keeps every node of the triple, so two nodes with the same branch both
                // appear; d counts distinct branches, and that count decides between full and
                // half.
                var involved = nodes.Where(n => Triple[t].Contains(n.Branch)).ToList();
                var d = involved.Select(n => n.Branch).Distinct().Count();
                var key = string.Concat(Triple[t].Select(Bn));
                // A full triple needs all three branches and at least one fresh node. If all three
                // are present but none is fresh, nothing is added, because the half branch runs
                // only when exactly two distinct branches are present.
                if (d == 3 && involved.Any(n => n.Fresh))
                    r.Add(new Rel { Sub = "Four Triple Combinations", Key = key, Name = key + " 三合 triple combination of " + TriplePhase[t],
                        Where = string.Join(" — ", involved.Select(n => n.Label).Distinct()) });
                else if (d == 2)
                {
                    // Each pair of involved nodes with different branches and at least one fresh
                    // node gives its own half combination, written in the triple's order. Nodes 子
                    // and 申, for example, give 申子, since 申 stands first in 申子辰.
                    for (int i = 0; i < involved.Count; i++)
                        for (int j = i + 1; j < involved.Count; j++)
                            if (involved[i].Branch != involved[j].Branch && (involved[i].Fresh || involved[j].Fresh))
                                r.Add(new Rel { Sub = "Four Triple Combinations", Key = key,
                                    Name = (Array.IndexOf(Triple[t], involved[i].Branch) < Array.IndexOf(Triple[t], involved[j].Branch)
                                        ? Bn(involved[i].Branch) + Bn(involved[j].Branch) : Bn(involved[j].Branch) + Bn(involved[i].Branch))
                                        + " 半合 half combination of " + TriplePhase[t] + " (" + key + ")",
                                    Where = involved[i].Label + " — " + involved[j].Label });
                }
                // A seasonal assembly is reported only when all three branches of the season
                // appear with at least one fresh node; there is no partial form.
                var inSeason = nodes.Where(n => Season[t].Contains(n.Branch)).ToList();
                if (inSeason.Select(n => n.Branch).Distinct().Count() == 3 && inSeason.Any(n => n.Fresh))
                {
                    var sk = string.Concat(Season[t].Select(Bn));
                    r.Add(new Rel { Sub = "Four Seasonal Assemblies", Key = sk, Name = sk + " 三会 seasonal assembly",
                        Where = string.Join(" — ", inSeason.Select(n => n.Label).Distinct()) });
                }
            }
            return r;
        }

        /// <summary>
        /// A pair is ordered by branch index so that both orders give one key, e.g. (6, 0) → "子午";
        /// the Harm entries are written the same way.
        /// </summary>
        static string PairKey(int a, int b) => Bn(Math.Min(a, b)) + Bn(Math.Max(a, b));

        public override Reading Compute(Profile p)
        {
            var book = Book;
            var moment = p.NeedBirth();
            bool male = p.Male;
            // pil holds sexagenary indices in year, month, day, hour order; mod 10 gives each stem
            // and mod 12 each branch, e.g. index 14 → stem 4, branch 2.
            var pil = China.Pillars(moment);
            int dm = pil[2] % 10;
            var st = pil.Select(i => i % 10).ToArray();
            var br = pil.Select(i => i % 12).ToArray();
            int monthBr = br[1];

            // ---------- luck pillars ----------
            double jd = moment.JdUT;
            // term is the 30° segment, counted from 315°, that holds the Sun at birth. Example:
            // with the Sun at 320°, term is 0, prev 315° and next 345°. At 300°, Norm(−15) = 345,
            // so term is 11, prev Norm(645) = 285° and next 315°.
            int term = (int)(Ephemeris.Norm(Ephemeris.Sun(jd) - 315) / 30);
            double prev = Ephemeris.Norm(315 + 30 * term);
            double next = Ephemeris.Norm(prev + 30);
            // The search for the previous boundary starts 35 days before birth; if the moment
            // found lies after birth, it is repeated from 40 days before.
            double prevJd = Ephemeris.SunReaches(prev, jd - 35);
            if (prevJd > jd) prevJd = Ephemeris.SunReaches(prev, jd - 40);
            double nextJd = Ephemeris.SunReaches(next, jd);
            int jieYear = China.PillarYear(jd);
            // The 315° moment of the pillar year is searched from 20 January of that year and
            // appears only in the step text.
            double lichunJd = Ephemeris.SunReaches(315, Ephemeris.JD(jieYear, 1, 20));
            // Luck runs forward when a yang year stem (even index) meets a man or a yin stem meets
            // a woman, and backward otherwise. Forward counts days to the next boundary; backward
            // counts days back to the previous one.
            bool fwd = (st[0] % 2 == 0) == male;
            double days = fwd ? nextJd - jd : jd - prevJd;
            // Three days count as one year. Example: 10 days → 3.33 years → 3 years and round(0.33
            // × 12) = 4 months. A value of 2.97 years would round to 12 months, which the next
            // lines turn into 3 years 0 months.
            double startAge = days / 3.0;
            int years = (int)Math.Floor(startAge);
            int months = (int)Math.Round((startAge - years) * 12);
            if (months == 12) { years += 1; months = 0; }
            var birthUtc = moment.Utc;

            // ---------- the master of the day 日主 and the strength of the chart ----------
            int dmPhase = China.StemPhase(dm);
            // The month branch alone decides dmState, which indexes the three five-state tables.
            int dmState = State(dmPhase, monthBr);

            // Tally adds weights to help and drain, while helpL and drainL collect the matching
            // labels for the step text.
            double help = 0, drain = 0;
            var helpL = new List<string>(); var drainL = new List<string>();
            // The open stems of year, month and hour count 1 each.
            for (int i = 0; i < 4; i++)
                if (i != 2) // the day stem is itself
                    Tally(dm, st[i], 1, S(st[i]) + " " + PillarShort[i], ref help, ref drain, helpL, drainL);
            // Every branch, the day branch included, adds its hidden stems with weights 1, 0.5 and
            // 0.3 by position.
            for (int i = 0; i < 4; i++)
                for (int k = 0; k < Hidden[br[i]].Length; k++)
                    Tally(dm, Hidden[br[i]][k], HiddenWeight[k],
                        S(Hidden[br[i]][k]) + " in " + Bn(br[i]) + (k > 0 ? " (" + HiddenName[k] + ")" : ""), ref help, ref drain, helpL, drainL);
            // Example: help 3.5, drain 4.3 and the state "rests" (0) give −0.8, "rather weak".
            // With "reigns" (+2) instead, the total is +1.2, "rather strong".
            double total = help - drain + StateScore[dmState];
            string verdict = total >= 2.5 ? "strong" : total >= 0 ? "rather strong" : total > -2.5 ? "rather weak" : "weak";
            // strong covers both "strong" and "rather strong", so any total of 0 or more picks
            // output, wealth and officer as useful.
            bool strong = total >= 0;

            // ---------- the useful element ----------
            var resource = China.Mod(dmPhase - 1, 5);  // produces the master — the resource
            var output = China.Mod(dmPhase + 1, 5);  // produced by the master — the output; it drains
            var wealth = China.Mod(dmPhase + 2, 5);  // controlled by the master — the wealth
            var officer = China.Mod(dmPhase + 3, 5);  // controls the master — the officer
            // Useful elements are kept in order of preference: a strong master wants what drains
            // or controls it, a weak one wants its resource and its own element.
            var useful = strong ? new List<int> { output, wealth, officer } : new List<int> { resource, dmPhase };

            // the climate: the hottest month — Water is wanted, the coldest — Fire
            var monthPh = SeasonPhase(monthBr);
            // climate is 4 (Water) for the hot months 巳午未, 1 (Fire) for the cold months 亥子丑 and −1
            // for no adjustment. monthPh appears only in the step text.
            var climate = monthBr == 5 || monthBr == 6 || monthBr == 7 ? 4 : monthBr == 11 || monthBr == 0 || monthBr == 1 ? 1 : -1;
            if (climate >= 0)
            {
                // The climate element is moved or inserted to the front, so it comes first
                // whatever the strength verdict.
                if (useful.Contains(climate)) { useful.Remove(climate); useful.Insert(0, climate); }
                else useful.Insert(0, climate);
            }

            // ---------- relations between the branches of the chart ----------
            var lab = new[] { "year", "month", "day", "hour" };
            var nodes = new List<Node>();
            // All four natal nodes are fresh, so every pair of pillars is tested; Col holds the
            // pillar index.
            for (int i = 0; i < 4; i++) nodes.Add(new Node(lab[i], br[i], true, i));

            var natalRel = Relations(nodes);

            // ---------- the nine luck pillars ----------
            var luck = new List<int>();
            // The nine luck pillars step one place at a time from the month pillar around the
            // cycle of 60; a month pillar of 59 run forward gives 0, 1, …, 8.
            for (int k = 1; k <= 9; k++) luck.Add(China.Mod(pil[1] + (fwd ? k : -k), 60));

            // ---------- for the date ----------
            var target = p.Date(Field.Target.Key);
            // A non-empty text that does not parse as a date is an error, while an empty field
            // falls back to today.
            if (p.Text(Field.Target.Key).Length > 0 && target == null)
                throw new NeedInput("Could not read the date in the field “For the date”. Write DD.MM.YYYY or leave it empty — today will be used.");
            var atDate = target ?? DateTime.Today;
            // A given target date is taken at local noon and shifted to UT with the birth moment's
            // zone; without one, the current UTC instant is used.
            double atJd = target != null ? Ephemeris.JD(atDate.Year, atDate.Month, atDate.Day, 12) - moment.Zone / 24.0 : Ephemeris.JD(DateTime.Now.ToUniversalTime());
            if (atJd < jd) throw new NeedInput("The date in the field “For the date” is earlier than the birth. Give a date after the birth or leave the field empty.");
            double age = (atJd - jd) / 365.2425;
            // Each luck pillar lasts ten years from startAge. Example: startAge 3.3 and age 25
            // give floor(21.7 / 10) = 2, the third pillar. Before startAge the value is −1, and
            // beyond the ninth pillar it stays at 8.
            int curLuck = age < startAge ? -1 : (int)Math.Floor((age - startAge) / 10);
            if (curLuck > 8) curLuck = 8;
            int atYear = China.PillarYear(atJd);
            int yearPil = China.YearIndex(atYear);
            int monthPil = China.MonthIndex(atJd);
            int dayPil = China.DayIndex(atDate);
            // Before the first luck pillar begins, the month pillar stands in as the current one.
            int lpil = curLuck < 0 ? pil[1] : luck[curLuck];

            // ---------- the reading ----------
            var r = new Reading();
            r.Tiles(
                new Tile("Year and month", Gz(pil[0]) + " " + Gz(pil[1]), China.Animals[br[0]] + "; month " + Bn(monthBr)),
                new Tile("Day and hour", Gz(pil[2]) + " " + Gz(pil[3]), "hour " + Bn(br[3])),
                new Tile("Master of the day", S(dm) + " " + StemName[dm], China.Phases[dmPhase] + (dm % 2 == 0 ? ", yang" : ", yin") + " — " + StemImage[dm]),
                new Tile("Strength", verdict, StateHan[dmState] + " " + StateWord[dmState] + " in the month " + Bn(monthBr)),
                new Tile("Luck from " + Years(years) + " " + Months(months), curLuck < 0 ? "month pillar" : Gz(lpil), (fwd ? "forward" : "backward") + "; year " + atYear + " — " + Gz(yearPil)));

            // The drawing closure receives its own copy of the pillar array.
            var pilCopy = (int[])pil.Clone();
            r.Portrait("Four Pillars", () => DrawPillars(pilCopy, dm, natalRel, luck, curLuck, startAge, birthUtc, verdict, useful));

            // ---------- step by step ----------
            var sb = new System.Text.StringBuilder();
            // The step text restates the derivation from values computed above: birth time and
            // hour, the year, month, day and hour pillars, hidden stems, gods, strength, links and
            // the start of luck.
            sb.AppendLine("Step 1. Time of birth: " + moment + "\n  = " + birthUtc.ToString("dd.MM.yyyy HH:mm") + " UT; JD " + jd.ToString("0.000", CultureInfo.InvariantCulture) +
                ". Equation of time ≈ " + Math.Round(Moment.EquationOfTime(jd)).ToString("+0;−0") + " min: true solar\n  time " + moment.TrueSolar.ToString("dd.MM.yyyy HH:mm") + " — hour " + Bn(br[3]) +
                (moment.TrueSolar.TimeOfDay.TotalHours >= 23 ? ", and by the rule “the day begins with the hour 子” — already the next day" : "") + ".");
            sb.AppendLine("Step 2. 立春 " + jieYear + ": " + Ephemeris.FromJD(lichunJd).ToString("dd.MM.yyyy HH:mm") + " UT — birth is later, year " + jieYear + ".");
            sb.AppendLine("  (" + jieYear + " − 4) mod 60 = " + China.YearIndex(jieYear) + " → stem " + st[0] + " " + S(st[0]) + ", branch " + br[0] + " " + Bn(br[0]) + ". Year " + Gz(pil[0]) + ".");
            sb.AppendLine("Step 3. " + TermName(prev) + " (" + prev.ToString("0") + "°): " + Ephemeris.FromJD(prevJd).ToString("dd.MM.yyyy HH:mm") + " UT; " +
                TermName(next) + " (" + next.ToString("0") + "°): " + Ephemeris.FromJD(nextJd).ToString("dd.MM.yyyy HH:mm") + " UT.");
            sb.AppendLine("  Birth falls between them, " + (jd - prevJd).ToString("0.00", Zodiac.En) + " days after " + TermName(prev) + " → month " + Bn(monthBr) + ".");
            // Five tigers: the stem of the 寅 month is (2 × year stem + 2) mod 10. Example: year
            // stem 0 (甲) gives 2 (丙), and month branch 4 (辰) lists Mod(2, 12) + 1 = 3 months, 丙寅
            // 丁卯 戊辰.
            var tigerStem = (2 * st[0] + 2) % 10;
            sb.AppendLine("  Five tigers: year " + S(st[0]) + " → 寅 = " + S(tigerStem) + "; " +
                string.Join(" ", Enumerable.Range(0, China.Mod(monthBr - 2, 12) + 1).Select(i => S(tigerStem + i) + Bn(2 + i))) + ". Month " + Gz(pil[1]) + ".");
            // From 23:00 true solar time the day pillar belongs to the next date; the JDN is the
            // floor of the Julian date at noon of that date.
            var dayDate = moment.TrueSolar.TimeOfDay.TotalHours >= 23 ? moment.TrueSolar.Date.AddDays(1) : moment.TrueSolar.Date;
            var jdn = (int)Math.Floor(Ephemeris.JD(dayDate.Year, dayDate.Month, dayDate.Day, 12));
            sb.AppendLine("Step 4. JDN " + dayDate.ToString("dd.MM.yyyy") + " = " + jdn + "; (" + jdn + " + 49) mod 60 = " + China.DayIndex(jdn) + " → stem " + st[2] + " " + S(st[2]) + ", branch " + br[2] + " " + Bn(br[2]) + ". Day " + Gz(pil[2]) + ".");
            // Five rats: the stem of the 子 hour is (day stem mod 5) × 2, e.g. day stem 7 (辛) gives
            // 4 (戊).
            sb.AppendLine("Step 5. Hour " + Bn(br[3]) + ". Five rats: day " + S(st[2]) + " → 子 = " + S((st[2] % 5) * 2) + ". Hour " + Gz(pil[3]) + ".");
            sb.AppendLine("Step 6. Hidden stems: " + string.Join("; ", Enumerable.Range(0, 4).Select(i => Bn(br[i]) + " → " + string.Join(" ", Hidden[br[i]].Select(S)))) + ".");
            // The day stem gets no god here, because it is the master itself.
            sb.AppendLine("Step 7. Master of the day " + S(dm) + " (" + (dm % 2 == 0 ? "yang" : "yin") + " " + China.Phases[dmPhase] + "). Gods: " + S(st[0]) + " " + GodHan[God(dm, st[0])] + ", " + S(st[1]) + " " + GodHan[God(dm, st[1])] + ", " + S(st[3]) + " " + GodHan[God(dm, st[3])] + ";");
            for (int i = 0; i < 4; i++)
                sb.AppendLine("  " + Bn(br[i]) + ": " + string.Join(", ", Hidden[br[i]].Select(h => S(h) + " " + GodHan[God(dm, h)])));
            // An element counts as present if any open stem, or any hidden stem of the four
            // branches, carries it.
            var missing = new List<string>();
            for (int e = 0; e < 5; e++)
                if (!(st.Any(s => China.StemPhase(s) == e) || br.Any(x => Hidden[x].Any(h => China.StemPhase(h) == e)))) missing.Add(China.Phases[e]);
            if (missing.Count > 0) sb.AppendLine("  Missing from the chart: " + string.Join(", ", missing) + ".");
            sb.AppendLine("Step 8. Strength: month " + Bn(monthBr) + " — season of " + SinoKit.PhaseNames[monthPh] + ", " + China.Phases[dmPhase] + " in " + StateHan[dmState] + " (" + StateWord[dmState] + ", " + StateScore[dmState].ToString("+0;−0;0") + ").");
            sb.AppendLine("  Help (" + help.ToString("0.#", Zodiac.En) + "): " + string.Join(", ", helpL) + ".");
            sb.AppendLine("  Draining (" + drain.ToString("0.#", Zodiac.En) + "): " + string.Join(", ", drainL) + ".");
            sb.AppendLine("  Weight: stem 1, hidden 1 / 0.5 / 0.3; total " + total.ToString("+0.0;−0.0", Zodiac.En) + " → the master is " + verdict + ".");
            sb.AppendLine("  Useful: " + string.Join(", then ", useful.Select(e => China.Phases[e])) + (climate >= 0 ? " (climate — " + (climate == 4 ? "scorching heat, Water needed" : "cold, Fire needed") + ")" : "") + ".");
            sb.AppendLine("Step 9. Branches " + string.Join(" ", br.Select(Bn)) + ": " + (natalRel.Count == 0 ? "no links" : string.Join("; ", natalRel.Select(x => x.Name + " (" + x.Where + ")"))) + ".");
            // StemRelations checks all four open stems, the day stem included.
            var stRels = StemRelations(new[] { st[0], st[1], st[2], st[3] }, new[] { "year", "month", "day", "hour" });
            if (stRels.Count > 0) sb.AppendLine("  Stems: " + string.Join("; ", stRels) + ".");
            sb.AppendLine("Step 10. " + (male ? "A man" : "A woman") + ", year " + S(st[0]) + " — " + (st[0] % 2 == 0 ? "yang" : "yin") +
                " → luck goes " + (fwd ? "forward" : "backward") + " from " + Gz(pil[1]) + ".");
            // StartDate turns the start age into a calendar month by adding age × 365.2425 days to
            // the UT birth time.
            sb.AppendLine("  " + (fwd ? "To " + TermName(next) : "From " + TermName(prev)) + ": " + days.ToString("0.00", Zodiac.En) + " days; " + days.ToString("0.00", Zodiac.En) + " / 3 = " + startAge.ToString("0.00", Zodiac.En) + " years = " + Years(years) + " " + Months(months) + " → from " + StartDate(birthUtc, startAge).ToString("MM.yyyy") + ".");
            sb.AppendLine("  " + string.Join(" ", luck.Select(Gz)));
            // The age is truncated to tenths, not rounded. When the calendar year differs from
            // atYear, the date still lies before that year's 立春.
            sb.AppendLine("For the date " + atDate.ToString("dd.MM.yyyy") + (target == null ? " (today)" : "") + ": year " + Gz(yearPil) + (atDate.Year == atYear ? "" : " (still before 立春 " + atDate.Year + ")") + ", month " + Gz(monthPil) + ", day " + Gz(dayPil) + "; age " + Age(Math.Floor(age * 10) / 10) + " → " + (curLuck < 0 ? "before the first luck pillar (lives under the month pillar)" : "luck pillar " + Gz(lpil)) + ".");
            r.Calc("Calculation", sb.ToString());

            // ---------- map ----------
            r.Head("Master of the day " + S(dm) + " " + StemName[dm], China.Phases[dmPhase] + ", " + (dm % 2 == 0 ? "yang" : "yin") + " — " + StemImage[dm] + "; born in the month " + Bn(monthBr) + ", " + StateHan[dmState] + " " + StateWord[dmState]);
            r.Card(book.Entry("The Ten Masters of the Day", S(dm)), Tone.Gold);
            r.Card(SinoKit.Find(book, "The Master of the Day in the Twelve Months", S(dm) + " ", Bn(monthBr) + " "), Tone.Gold, S(dm) + " in the month " + Bn(monthBr) + " — " + StateHan[dmState] + " " + StateWord[dmState]);
            r.Card("The Five States of Strength", book.Section("The Five States of Strength"), Tone.Azure);
            r.Note("The master is " + verdict + " (total " + total.ToString("+0.0;−0.0", Zodiac.En) + "); useful element — " + string.Join(", then ", useful.Select(e => China.Phases[e])) + ".");

            r.Head("The Ten Gods of the Chart", "each stem, open and hidden, in relation to the master " + S(dm));
            // seen stops a stem that occurs in several places from being carded twice; seenG shows
            // each god's general card once, even when several stems map to it.
            var seen = new List<int>(); var seenG = new HashSet<int>();
            // The open stems other than the day stem come first and then all hidden stems, so the
            // cards appear in that order.
            var wanted = new List<int> { st[0], st[1], st[3] };
            for (int i = 0; i < 4; i++) wanted.AddRange(Hidden[br[i]]);
            foreach (var s in wanted)
            {
                if (seen.Contains(s)) continue;
                seen.Add(s);
                var g = God(dm, s);
                if (seenG.Add(g)) r.Card(book.Entry("The Ten Gods", GodHan[g]), Tone.Azure);
                r.Card(SinoKit.Find(book, "A Hundred Meetings", S(dm) + " ", GodHan[g] + " " + GodPinyin[g] + " — " + S(s)), Tone.Gold,
                    S(dm) + " meets " + S(s) + ": " + GodHan[g] + " “" + GodMeaning[g] + "” — " + Where(s, st, br));
            }

            r.Head("Gods in the Four Pillars", "year — family line and childhood, month — parents and youth, day branch — spouse, hour — children and old age");
            for (int i = 0; i < 4; i++)
            {
                // Each pillar shows its open stem's god (none for the day pillar) and its main
                // hidden stem's god; the second is skipped when it is the same god.
                var gods = new List<int>();
                if (i != 2) gods.Add(God(dm, st[i]));
                var hg = God(dm, Hidden[br[i]][0]);
                if (!gods.Contains(hg)) gods.Add(hg);
                foreach (var g in gods)
                {
                    // onStem compares gods, not stems, so a main hidden stem whose god equals the
                    // open stem's god is shown as the stem.
                    bool onStem = i != 2 && g == God(dm, st[i]);
                    r.Card(SinoKit.Find(book, "The Ten Gods in the Four Pillars", GodHan[g] + " ", PillarKey[i]), i == 2 ? Tone.Rose : Tone.Azure,
                        PillarName[i] + " " + Gz(pil[i]) + ": " + GodHan[g] + " " + GodPinyin[g] + (onStem ? " on the stem " + S(st[i]) : " in the branch " + Bn(br[i]) + " (main hidden " + S(Hidden[br[i]][0]) + ")"));
                }
            }

            // Each link is shortened to the first two words of its Name, e.g. "子午 冲".
            r.Head("Branch Links", natalRel.Count == 0 ? "the chart has no combinations or clashes" : string.Join(" · ", natalRel.Select(x => x.Name.Split(' ')[0] + " " + x.Name.Split(' ')[1])));
            r.Card("Combinations, Clashes, Punishments", book.Section("Combinations, Clashes, Punishments"), Tone.Azure);
            foreach (var x in natalRel)
                r.Card(SinoKit.Find(book, "Combinations, Clashes, Punishments, Harms", x.Sub, x.Key), x.Hard ? Tone.Rose : Tone.Gold, x.Name + " — " + x.Where);

            r.Head("Luck Pillars 大运", (fwd ? "forward" : "backward") + " from " + Gz(pil[1]) + ", the first from " + Years(years) + " " + Months(months));
            r.Card("Luck Pillars and Years", book.Section("Luck Pillars and Years"), Tone.Azure);
            if (curLuck >= 0)
            {
                var lst = lpil % 10; var lbr = lpil % 12;
                // The current luck pillar begins startAge + 10 × curLuck years after birth, and
                // the card spans that start year plus nine.
                double luckStart = startAge + 10 * curLuck;
                r.Card(SinoKit.Find(book, "A Hundred Meetings", S(dm) + " ", GodHan[God(dm, lst)] + " " + GodPinyin[God(dm, lst)] + " — " + S(lst)), Tone.Gold,
                    "Now: " + Gz(lpil) + ", " + StartDate(birthUtc, luckStart).Year + "–" + (StartDate(birthUtc, luckStart).Year + 9) + " (ages " + Age(luckStart) + "–" + Age(luckStart + 10) + ") · stem " + S(lst) +
                    " — " + GodHan[God(dm, lst)] + " “" + GodMeaning[God(dm, lst)] + "”");
                // The natal branches are copied as not fresh, so only links that involve the luck
                // branch are reported.
                var lnodes = nodes.Select(n => new Node(n.Label, n.Branch, false, n.Col)).ToList();
                lnodes.Add(new Node("luck " + Bn(lbr), lbr, fresh: true));
                foreach (var x in Relations(lnodes))
                    r.Card(SinoKit.Find(book, "Combinations, Clashes, Punishments, Harms", x.Sub, x.Key), x.Hard ? Tone.Rose : Tone.Gold, "Luck: " + x.Name + " — " + x.Where);
            }
            else r.Note("Until " + Years(years) + " " + Months(months) + " the person lives under the month pillar " + Gz(pil[1]) + ".");

            var yst = yearPil % 10; var ybr = yearPil % 12;
            r.Head("Year " + atYear + " — " + Gz(yearPil), "from 立春 to 立春; stem " + S(yst) + " — " + GodHan[God(dm, yst)] + ", branch " + Bn(ybr) + " carries " + string.Join(" ", Hidden[ybr].Select(h => S(h) + GodHan[God(dm, h)])));
            r.Card(SinoKit.Find(book, "A Hundred Meetings", S(dm) + " ", GodHan[God(dm, yst)] + " " + GodPinyin[God(dm, yst)] + " — " + S(yst)), Tone.Gold,
                "Year stem " + S(yst) + ": " + GodHan[God(dm, yst)] + " “" + GodMeaning[God(dm, yst)] + "”");
            // The main hidden stem of the year branch gets its own card unless it is the same stem
            // as the year stem.
            var mh = Hidden[ybr][0];
            if (mh != yst) r.Card(SinoKit.Find(book, "A Hundred Meetings", S(dm) + " ", GodHan[God(dm, mh)] + " " + GodPinyin[God(dm, mh)] + " — " + S(mh)), Tone.Azure,
                "Year branch " + Bn(ybr) + ", main hidden " + S(mh) + ": " + GodHan[God(dm, mh)] + " “" + GodMeaning[God(dm, mh)] + "”");
            // The luck branch joins as not fresh and the year branch as fresh, so only links that
            // involve the year branch appear. Before the first luck pillar, the month branch fills
            // the luck place.
            var ynodes = nodes.Select(n => new Node(n.Label, n.Branch, false, n.Col)).ToList();
            ynodes.Add(new Node("luck " + Bn(lpil % 12), lpil % 12, fresh: false));
            ynodes.Add(new Node("year " + Bn(ybr), ybr, fresh: true));
            var yrels = Relations(ynodes);
            foreach (var x in yrels)
                r.Card(SinoKit.Find(book, "Combinations, Clashes, Punishments, Harms", x.Sub, x.Key), x.Hard ? Tone.Rose : Tone.Gold, "Year: " + x.Name + " — " + x.Where);
            if (yrels.Count == 0) r.Note("The year branch " + Bn(ybr) + " forms no links with the branches of the chart and of the luck pillar.");
            // The gods for the month and day come from the stems of those pillars.
            r.Note("For the date: month " + Gz(monthPil) + " (" + GodHan[God(dm, monthPil % 10)] + "), day " + Gz(dayPil) + " (" + GodHan[God(dm, dayPil % 10)] + ").");

            // ---------- tables ----------
            var rows = new List<string[]>();
            // One row per pillar; the day stem shows "master of the day" instead of a god.
            for (int i = 0; i < 4; i++)
                rows.Add(new[] { PillarName[i],
                    S(st[i]) + " " + (i == 2 ? "master of the day" : GodHan[God(dm, st[i])]),
                    Bn(br[i]),
                    string.Join(" ", Hidden[br[i]].Select(h => S(h) + GodHan[God(dm, h)])),
                    PillarAge[i] });
            r.Visual("Pillars and Hidden Stems", () => Vis.Table(new[] { "Pillar", "Stem and god", "Branch", "Hidden stems and gods", "Season of life" }, rows));

            var lrows = new List<string[]>();
            for (int i = 0; i < luck.Count; i++)
            {
                // Row i covers ages startAge + 10i to startAge + 10i + 10. A pillar is flagged
                // useful when its stem's element, or its branch's element from China.BranchPhase,
                // is in the useful list.
                double s = startAge + 10 * i;
                int y1 = StartDate(birthUtc, s).Year;
                var g = luck[i]; int lstem = g % 10, lbrx = g % 12;
                lrows.Add(new[] { Gz(g) + (i == curLuck ? " ◀" : ""), y1 + "–" + (y1 + 9), Age(s) + "–" + Age(s + 10),
                    GodHan[God(dm, lstem)] + " / " + GodHan[God(dm, Hidden[lbrx][0])],
                    useful.Contains(China.StemPhase(lstem)) || useful.Contains(China.BranchPhase[lbrx]) ? "useful element" : "" });
            }
            r.Visual("Luck Pillars", () => Vis.Table(new[] { "Pillar", "Years", "Age", "Gods of stem / branch", "" }, lrows));

            // The per-year table exists only once a luck pillar has begun.
            if (curLuck >= 0)
            {
                // It lists ten calendar years from the one in which the current luck pillar
                // starts, each with its own sexagenary year index.
                int ly0 = StartDate(birthUtc, startAge + 10 * curLuck).Year;
                var yrows = new List<string[]>();
                for (int y = ly0; y < ly0 + 10; y++)
                {
                    int yi = China.YearIndex(y);
                    // The natal nodes are copied as not fresh each year, and the plain labels
                    // "luck" and "year" let the year label be stripped from Where below.
                    var ns = nodes.Select(n => new Node(n.Label, n.Branch, false, n.Col)).ToList();
                    ns.Add(new Node("luck", lpil % 12, fresh: false));
                    ns.Add(new Node("year", yi % 12, fresh: true));
                    var rs = Relations(ns);
                    // Removing "year — " and " — year" leaves only the partner label, e.g. "day —
                    // year" becomes "day".
                    yrows.Add(new[] { y + (y == atYear ? " ◀" : ""), Gz(yi), GodHan[God(dm, yi % 10)] + " / " + GodHan[God(dm, Hidden[yi % 12][0])],
                        string.Join("; ", rs.Select(x => x.Name.Split(' ')[0] + " " + x.Name.Split(' ')[1] + " (" + x.Where.Replace("year — ", "").Replace(" — year", "") + ")")) });
                }
                r.Visual("Years of the luck pillar " + Gz(lpil), () => Vis.Table(new[] { "Year", "Pillar", "Gods", "Links with the chart and luck" }, yrows));
            }
            return r;
        }

        /// <summary>
        /// Gives the width in columns of a relation, used to sort the arcs. With colOf {3,2,1,0},
        /// "year — hour" maps to columns 3 and 0 → 3, and "month — day" → 1. A Where with fewer
        /// than two pillar labels gets 9, so it sorts last.
        /// </summary>
        static int Span(Rel rel, int[] colOf)
        {
            var names = new[] { "year", "month", "day", "hour" };
            var cols = rel.Where.Split(new[] { " — " }, StringSplitOptions.None)
                .Select(x => Array.IndexOf(names, x)).Where(i => i >= 0).Select(i => colOf[i]).ToList();
            return cols.Count >= 2 ? cols.Max() - cols.Min() : 9;
        }

        /// <summary>
        /// Adds one stem's weight to help when its god is 比肩/劫财 (0, 1) or a seal (8, 9), and to
        /// drain otherwise. Labels for weights below 1 get the weight appended, e.g. "×0.5".
        /// </summary>
        static void Tally(int dm, int s, double w, string label, ref double help, ref double drain, List<string> helpL, List<string> drainL)
        {
            var g = God(dm, s);
            string name = label + (w < 1 ? " ×" + w.ToString("0.#", Zodiac.En) : "");
            if (g <= 1 || g >= 8) { help += w; helpL.Add(name); }   // 比劫 / 印
            else { drain += w; drainL.Add(name); }                    // 食伤 财 官杀
        }

        /// <summary>
        /// Lists every place stem s occurs: open stems except the day's, and each hidden position,
        /// with residual ones marked weaker. The result is an empty string if s occurs nowhere.
        /// </summary>
        static string Where(int s, int[] stem, int[] br)
        {
            var list = new List<string>();
            for (int i = 0; i < 4; i++) if (i != 2 && stem[i] == s) list.Add(PillarShort[i] + " stem");
            for (int i = 0; i < 4; i++)
                for (int k = 0; k < Hidden[br[i]].Length; k++)
                    if (Hidden[br[i]][k] == s) list.Add(HiddenName[k] + " in " + Bn(br[i]) + (k == 2 ? ", weaker" : ""));
            return string.Join("; ", list);
        }

        /// <summary>
        /// Each pair of stems is sorted. A difference of 5 is a combination; a difference of 6 with
        /// the smaller at most 3 is a clash, which limits clashes to the four pairs noted. Example:
        /// 2 and 8 (丙壬) differ by 6 → clash.
        /// </summary>
        static List<string> StemRelations(int[] st, string[] labels)
        {
            var r = new List<string>();
            for (int i = 0; i < 4; i++)
                for (int j = i + 1; j < 4; j++)
                {
                    int a = Math.Min(st[i], st[j]), b = Math.Max(st[i], st[j]);
                    if (b - a == 5) r.Add(S(a) + S(b) + " 合 (" + labels[i] + " — " + labels[j] + ")");            // 甲己 / 乙庚 / 丙辛 / 丁壬 / 戊癸
                    if (b - a == 6 && a <= 3) r.Add(S(a) + S(b) + " 冲 (" + labels[i] + " — " + labels[j] + ")");  // 甲庚 / 乙辛 / 丙壬 / 丁癸
                }
            return r;
        }

        /// <summary>
        /// Maps a longitude to China.Terms in 15° steps counted from 285°: 315° rounds to 2 → index
        /// 2, and 285° → 0. Mod wraps longitudes below 285°.
        /// </summary>
        static string TermName(double lon)
        {
            return China.Terms[China.Mod((int)Math.Round((lon - 285) / 15.0), 24)];
        }

        static string Years(int n) => Words.Count(n, "year");
        static string Months(int n) => Words.Count(n, "month");

        /// <summary>
        /// Uses the same 365.2425-day year that Compute uses to turn Julian days into age.
        /// </summary>
        static DateTime StartDate(DateTime birthUtc, double ageYears) => birthUtc.AddDays(ageYears * 365.2425);

        static Color Gold => Schemes.Gold;
        static Color Azure => Schemes.Azure;
        static Color Rose => Schemes.Rose;
        static Color Ink => Schemes.Ink;
        static Color Dim => Schemes.Dim;

        /// <summary>
        /// Lays out a canvas 560 wide: two title lines, four pillar columns, up to six relation
        /// brackets beneath them, and the luck strip at the bottom. The height grows with the
        /// number of brackets.
        /// </summary>
        static FrameworkElement DrawPillars(int[] pil, int dm, List<Rel> rels, List<int> luck, int curLuck, double startAge, DateTime birthUtc, string verdict, List<int> useful)
        {
            // order: year month day hour — horizontally; luck pillars — as a line across the whole width
            var colOf = new[] { 3, 2, 1, 0 };
            // colOf reverses the order, so the hour is the leftmost column 0 and the year the
            // rightmost 3. The centre x is 40 + col × 120 + 60, which is 100 for the hour and 460
            // for the year.
            var top = new[] { "Year", "Month", "Day", "Hour" };

            // Links — arcs; the more distant pairs are drawn lower, so they do not lie across the nearest ones.
            rels = rels.OrderBy(q => Span(q, colOf)).ToList();
            // Only the six narrowest links are drawn after the sort; the rest appear only in the
            // text.
            int showRels = Math.Min(6, rels.Count);

            double yArc = 392;
            // Example: two links put the luck heading at 392 + 2 × 26 + 30 = 474 and make the
            // canvas 624 high. With no links, one row of space is still kept.
            double pillarsBottom = yArc + Math.Max(1, showRels) * 26 + 30;
            var c = Schemes.New(560, pillarsBottom + 150);
            SinoKit.Halo(c, 280, 230, 260, Gold, 30);
            SinoKit.Text(c, 280, 6, "Master of the day " + S(dm) + " " + StemName[dm] + " · " + China.Phases[China.StemPhase(dm)] + (dm % 2 == 0 ? " yang" : " yin"), 18, Gold, bold: true);
            SinoKit.Text(c, 280, 32, "the master is " + verdict + "; useful: " + string.Join(", ", useful.Select(e => China.Phases[e])), 13, Ink, alpha: 192);

            for (int i = 0; i < 4; i++)
            {
                double x = 40 + colOf[i] * 120 + 60;
                var st = pil[i] % 10; var br = pil[i] % 12;
                bool day = i == 2;
                SinoKit.Text(c, x, 60, top[i], 14, day ? Gold : Dim, bold: true);
                SinoKit.Text(c, x, 82, day ? "master of the day" : GodHan[God(dm, st)], day ? 13 : 16, day ? Gold : Azure, bold: !day);
                // The day column is drawn in gold with a stronger fill and border; the other
                // columns use azure.
                SinoKit.Cell(c, x - 46, 108, 92, 92, day ? Gold : Azure, day ? (byte)80 : (byte)34, day ? (byte)255 : (byte)128, day ? 2 : 1, day);
                SinoKit.Text(c, x, 112, S(st), 48, day ? Gold : Ink);
                SinoKit.Text(c, x, 176, China.Phases[China.StemPhase(st)] + (st % 2 == 0 ? " yang" : " yin"), 12, Dim);
                SinoKit.Cell(c, x - 46, 208, 92, 92, day ? Rose : Azure, 30, 128, 1);
                SinoKit.Text(c, x, 212, Bn(br), 48, Ink);
                SinoKit.Text(c, x, 276, China.Animals[br], 12, Dim);
                // Hidden stems are listed under the branch 22 px apart, the main one larger and
                // the residual one fainter.
                for (int k = 0; k < Hidden[br].Length; k++)
                    SinoKit.Text(c, x, 312 + k * 22, S(Hidden[br][k]) + " " + GodHan[God(dm, Hidden[br][k])], k == 0 ? 15 : 13, k == 0 ? Ink : Dim,
                        alpha: k == 2 ? (byte)160 : (byte)255);
            }

            // relations — brackets under the pillars, the nearest pairs first
            for (int k = 0; k < showRels; k++)
            {
                var rel = rels[k];
                var parts = rel.Where.Split(new[] { " — " }, StringSplitOptions.None);
                var xs = new List<double>();
                foreach (var part in parts)
                {
                    int i = Array.IndexOf(new[] { "year", "month", "day", "hour" }, part);
                    if (i >= 0) xs.Add(40 + colOf[i] * 120 + 60);
                }
                // A link whose Where names fewer than two pillar columns is skipped, and its row
                // stays empty.
                if (xs.Count < 2) continue;
                // Each link has its own row, 26 px lower than the last. A bar spans its outermost
                // columns, with a 6 px tick up at every pillar involved, and its tag is centred on
                // the bar.
                double yArcK = yArc + k * 26;
                var col = rel.Hard ? Rose : Gold;
                double x1 = xs.Min(), x2 = xs.Max();
                Schemes.Line(c, x1, yArcK, x2, yArcK, Color.FromArgb(176, col.R, col.G, col.B), 1.4, false);
                foreach (var x in xs)
                    Schemes.Line(c, x, yArcK - 6, x, yArcK, Color.FromArgb(176, col.R, col.G, col.B), 1.4, false);
                var tag = rel.Name.Split(' ')[0] + " " + rel.Name.Split(' ')[1];
                var w = SinoKit.Width(tag, 13, true) + 12;
                SinoKit.Cell(c, (x1 + x2) / 2 - w / 2, yArcK - 10, w, 20, col, 64, 0, 0, false, 6);
                SinoKit.Text(c, (x1 + x2) / 2, yArcK - 9, tag, 13, col, bold: true);
            }
            if (showRels == 0)
                SinoKit.Text(c, 280, yArc - 8, "the branches of the chart are not linked", 13, Dim);

            // luck pillars across the whole width, one cell per pillar
            SinoKit.Text(c, 280, pillarsBottom, "Luck pillars 大运 — from age " + Age(startAge), 14, Gold, bold: true);
            // The 520 px strip is divided among the luck pillars, about 57.8 px each for nine.
            double gw = 520.0 / luck.Count;
            for (int i = 0; i < luck.Count; i++)
            {
                double x0 = 20 + i * gw;
                bool cur = i == curLuck;
                var st = luck[i] % 10; var br = luck[i] % 12;
                var ust = useful.Contains(China.StemPhase(st)) || useful.Contains(China.BranchPhase[br]);
                // The current pillar is gold and outlined, pillars holding a useful element are
                // azure, and the rest are dim.
                SinoKit.Cell(c, x0 + 3, pillarsBottom + 26, gw - 6, 96, cur ? Gold : ust ? Azure : Dim, cur ? (byte)80 : ust ? (byte)44 : (byte)20, cur ? (byte)255 : (byte)112, cur ? 1.8 : 1, cur, 8);
                SinoKit.Text(c, x0 + gw / 2, pillarsBottom + 30, S(st), 22, cur ? Gold : Ink);
                SinoKit.Text(c, x0 + gw / 2, pillarsBottom + 58, Bn(br), 22, cur ? Gold : Ink);
                // Under each cell appear the calendar year and the age at which that pillar
                // starts.
                SinoKit.Text(c, x0 + gw / 2, pillarsBottom + 90, StartDate(birthUtc, startAge + 10 * i).Year.ToString(), 11, Dim);
                SinoKit.Text(c, x0 + gw / 2, pillarsBottom + 104, Age(startAge + 10 * i) + "+", 10, Dim, alpha: 176);
            }

            return c;
        }
    }
}
