/*
 * Builds and presents a Qi Men Dun Jia nine-palace board for a birth moment or a question moment.
 * Compute picks the moment and calls Build, which derives every placement into one Board: layout
 * number, earth board, rotated stars and doors, spirits, heaven and earth stems, empty branches
 * and horse. Everything after Build only reads that Board. PalaceCards and DoorRel turn palaces
 * into book cards, Calc writes the step-by-step derivation, Rows and StemRows feed the tables, and
 * Draw paints the grid. Palaces are numbered 1 to 9; outer moves run on the eight-slot ring RingP,
 * and the centre 5 is folded into palace 2 wherever a position is needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Astrograph.Controls;
using Astrograph.Core;

namespace Astrograph.Systems
{
    /// <summary>Qi Men Dun Jia — the nine-palace board of the hour.</summary>
    /// <remarks>
    /// Layout: the yuan from the head of the sign (符头) of the day, the layout number from the solar term;
    /// the head of the decade of the hour raises Sign Holder and Envoy (值符, 值使), the hour stem moves the stars,
    /// the hours since the head of the decade move the doors, then the eight spirits.
    /// Earth board along 戊己庚辛壬癸丁丙乙; palaces drawn 4 9 2 / 3 5 7 / 8 1 6, south at the top.
    /// </remarks>
    public sealed class QiMen : NumSystem
    {
        /// <summary>
        /// Compute passes this field's key to ChinaAsk.IsAsk to choose between the question moment
        /// and the birth moment.
        /// </summary>
        private static readonly Field Mode = ChinaAsk.Mode("qm.mode");

        /// <summary>
        /// The star, door, trigram, direction and element tables are indexed by palace number 1..9,
        /// with index 0 as a placeholder. A star or door is named by the palace it belongs to, so
        /// Star[5] is 天禽, while Door has no entry for the centre.
        /// </summary>
        private static readonly string[] Star = { "", "天蓬", "天芮", "天冲", "天辅", "天禽", "天心", "天柱", "天任", "天英" };
        private static readonly string[] StarEn = { "", "Heavenly Canopy", "Heavenly Weed", "Heavenly Charge", "Heavenly Support",
                                                    "Heavenly Bird", "Heavenly Heart", "Heavenly Pillar", "Heavenly Burden", "Heavenly Blossom" };
        /// <summary>
        /// Good or bad flag per star; it sets the card tone, the colour in Draw and one point of
        /// the Where to go score.
        /// </summary>
        private static readonly bool[] StarGood = { false, false, false, true, true, true, true, false, true, true };
        private static readonly string[] Door = { "", "休门", "死门", "伤门", "杜门", "", "开门", "惊门", "生门", "景门" };
        private static readonly string[] DoorEn = { "", "Rest", "Death", "Wound", "Barrier", "", "Opening", "Fright", "Life", "View" };
        /// <summary>
        /// Only Rest (1), Opening (6) and Life (8) are true. Index 0 is false, so a palace for
        /// which DoorIn returns 0 is never a Where to go candidate.
        /// </summary>
        private static readonly bool[] DoorGood = { false, true, false, false, false, false, true, false, true, false };
        private static readonly string[] Tri = { "", "坎", "坤", "震", "巽", "", "乾", "兑", "艮", "离" };
        private static readonly string[] Side = { "", "north", "south-west", "east", "south-east", "centre", "north-west", "west", "north-east", "south" };
        /// <summary>
        /// Element of each palace in the order of the trailing comment: wood 0, fire 1, earth 2,
        /// metal 3, water 4. DoorRel looks a door up by its home palace, so a door takes the
        /// element of the palace it comes from.
        /// </summary>
        private static readonly int[] PalPh = { -1, 4, 2, 0, 0, 2, 3, 3, 2, 1 }; // 木火土金水
        /// <summary>
        /// Eight spirits in the order they are laid on the ring; index 0 always stands in the
        /// palace of the Sign Holder star.
        /// </summary>
        private static readonly string[] Spirit = { "值符", "螣蛇", "太阴", "六合", "白虎", "玄武", "九地", "九天" };
        private static readonly string[] SpiritEn = { "Sign Holder", "Flying Serpent", "Great Shadow", "Six Unions", "White Tiger", "Dark Warrior", "Nine Earths", "Nine Heavens" };
        /// <summary>
        /// Alternative names exist only for indices 4 and 5. Calc shows them in its spirit line for
        /// yin-dun only, while PalaceCards appends them whenever the slot is non-empty.
        /// </summary>
        private static readonly string[] SpiritOld = { "", "", "", "", "勾陈 Hook Array", "朱雀 Red Bird", "", "" };
        private static readonly bool[] SpiritGood = { true, false, true, true, false, false, true, true };
        /// <summary>
        /// Pos is the inverse of this array. Star, door and spirit rotations add a slot offset
        /// modulo 8 and map back through RingP, so a shift of 4 puts every palace opposite its own.
        /// </summary>
        private static readonly int[] RingP = { 1, 8, 3, 4, 9, 2, 7, 6 };              // ring of the outer palaces, clockwise from the north
        // layout numbers of the upper, middle and lower yuan, term by term from 冬至
        private static readonly int[,] Ju = {
            { 1,7,4},{ 2,8,5},{ 3,9,6},{ 8,5,2},{ 9,6,3},{ 1,7,4},{ 3,9,6},{ 4,1,7},{ 5,2,8},{ 4,1,7},
            { 5,2,8},{ 6,3,9},{ 9,3,6},{ 8,2,5},{ 7,1,4},{ 2,5,8},{ 1,4,7},{ 9,3,6},{ 7,1,4},{ 6,9,3},
            { 5,8,2},{ 6,9,3},{ 5,8,2},{ 4,7,1} };
        /// <summary>
        /// Stem numbers here and throughout are the sexagesimal value mod 10 (0 甲, 1 乙 … 9 癸). So
        /// 4..9 are the six instruments and 1..3 the three wonders.
        /// </summary>
        private static readonly int[] EarthOrder = { 4, 5, 6, 7, 8, 9, 3, 2, 1 };       // 戊己庚辛壬癸丁丙乙 along the given order
        /// <summary>
        /// Several branches share a palace (丑寅 → 8, 辰巳 → 4, 未申 → 2, 戌亥 → 6), so both empty branches
        /// can fall into one palace.
        /// </summary>
        private static readonly int[] BranchPal = { 1, 8, 8, 3, 4, 4, 9, 2, 2, 7, 6, 6 }; // 子丑寅卯辰巳午未申酉戌亥
        /// <summary>
        /// Indexed by stem. Only 4..9 carry a palace, and Calc checks s &gt;= 4 before reading it.
        /// </summary>
        private static readonly int[] JiXing = { 0, 0, 0, 0, 3, 2, 8, 9, 4, 4 }; // 击刑: palace of each instrument 戊己庚辛壬癸
        private static readonly string[] Yuan = { "upper 上元", "middle 中元", "lower 下元" };
        /// <summary>
        /// Digit characters indexed by the layout number 1..9.
        /// </summary>
        private static readonly string HanNum = "〇一二三四五六七八九";
        /// <summary>
        /// Indexed by stem 1..9; 甲 (0) has no row.
        /// </summary>
        private static readonly string[] StemRole = { "", "wonder of the sun 日奇", "wonder of the moon 月奇", "wonder of the stars 星奇",
            "instrument 甲子", "instrument 甲戌", "instrument 甲申", "instrument 甲午", "instrument 甲辰", "instrument 甲寅" };

        /// <summary>
        /// Mutable holder that Build fills once; every other method only reads it. Arrays indexed
        /// by palace use slots 1..9 and leave 0 unused.
        /// </summary>
        private sealed class Board
        {
            /// <summary>
            /// Values are 0..59; the code takes the stem as value mod 10 and the branch as value
            /// mod 12.
            /// </summary>
            public int[] Pillars;       // year month day hour as sexagesimal numbers
            public int TermJ;           // term index 0..23, 冬至=0
            /// <summary>
            /// HeadDay and HourHead are the sexagesimal numbers of the governing 甲/己 day and 甲
            /// hour. Instr is the stem 4..9 that hides the hour's 甲, and InstrPal is its earth
            /// palace. StarShift and DoorShift are ring offsets 0..7, N is 0..9, and DoorPal is
            /// never 5.
            /// </summary>
            public int Yuan, JuNo, HeadDay, HourHead, Instr, InstrPal, HourStem, HourEarthPal, StarShift, DoorShift, DoorPal, N;
            public bool Yang;
            /// <summary>
            /// The Eff values replace a 甲 stem (0) with its instrument. DayPal and HourPal are
            /// never 5.
            /// </summary>
            public int DayStemEff, HourStemEff, DayPal, HourPal, ZhiFuStar, ZhiShiDoor;
            public int HorsePal;
            public int[] Earth = new int[10];
            /// <summary>
            /// StarAt and DoorAt are indexed by home palace and hold the palace the star or door
            /// now occupies. SpiritAt is indexed by spirit and holds its palace.
            /// </summary>
            public int[] StarAt = new int[10], DoorAt = new int[10], SpiritAt = new int[8];
            /// <summary>
            /// Stems of the heaven and earth layers per palace. Palace 2 and the palace that hosts
            /// 天芮 hold two stems; the centre holds none.
            /// </summary>
            public List<int>[] HeavenIn = new List<int>[10], EarthIn = new List<int>[10];
            /// <summary>
            /// Branch numbers 0..11 of the two empty branches of the hour's decade.
            /// </summary>
            public int[] EmptyB = new int[2];

            /// <summary>
            /// Inverse lookup of StarAt: returns the home palace of the star now in p, or 0 when
            /// there is none, which always holds for p = 5. Home 5 is skipped because 天禽 shares
            /// 天芮's position, so that palace reports 2.
            /// </summary>
            public int StarIn(int p) { for (int h = 1; h <= 9; h++) if (h != 5 && StarAt[h] == p) return h; return 0; }
            public int DoorIn(int p) { for (int h = 1; h <= 9; h++) if (h != 5 && DoorAt[h] == p) return h; return 0; }
            /// <summary>
            /// Returns -1 for the centre, because spirits occupy only the eight ring palaces.
            /// </summary>
            public int SpiritIn(int p) => Array.IndexOf(SpiritAt, p);
            /// <summary>
            /// Returns 0 if the stem is not on the earth board. 甲 (0) is never placed, so callers
            /// pass its instrument instead.
            /// </summary>
            public int PalOfEarth(int stem) { for (int p = 1; p <= 9; p++) if (Earth[p] == stem) return p; return 0; }
        }

        public override int BookNo => 26;
        public override string Name => "Qi Men Dun Jia";
        public override string Icon => "";

        /// <summary>
        /// Both the birth inputs and the question inputs are offered; Mode decides which set
        /// Compute reads.
        /// </summary>
        public override Field[] Fields => new[] { Mode, Field.Date, Field.Time, Field.Place, Field.Lat, Field.Lon, Field.Zone,
            ChinaAsk.QDate, ChinaAsk.QTime, ChinaAsk.QZone, ChinaAsk.QLon };

        // ----- board geometry -----

        // The centre has no ring position: it is a guest in Kun (2).
        private static int Pos(int p) => Array.IndexOf(RingP, p == 5 ? 2 : p);
        /// <summary>
        /// Maps any integer cyclically into 1..9, negatives included: Wrap9(10) = 1, Wrap9(0) = 9,
        /// Wrap9(-1) = 8.
        /// </summary>
        private static int Wrap9(int p) => ((p - 1) % 9 + 9) % 9 + 1;
        private static string St(int s) => ChinaAsk.St(s);
        private static string Pal(int p) => p == 5 ? "5 · centre" : p + " " + Tri[p];

        /// <summary>
        /// Builds the board once, then emits in order: summary tiles, the question-only direction
        /// tile, the drawing, the calculation text, the palace sections and two tables.
        /// </summary>
        public override Reading Compute(Profile p)
        {
            bool ask = ChinaAsk.IsAsk(p, Mode.Key);
            Moment m = ask ? ChinaAsk.AskMoment(p) : p.NeedBirth();
            Board d = Build(m);
            var bk = Book;

            var r = new Reading();
            // Day and hour sexagesimal numbers; taken mod 10 they give the stems shown in the
            // headings.
            int ri = d.Pillars[2], hi = d.Pillars[3];
            // For example, yang-dun with layout 3 gives 陽遁三局.
            var juName = (d.Yang ? "陽遁" : "陰遁") + HanNum[d.JuNo].ToString() + "局";
            r.Tiles(
                new Tile("Layout", juName, (d.Yang ? "yang-dun " : "yin-dun ") + d.JuNo + ", " + TermName(d.TermJ) + ", " + Yuan[d.Yuan].Split(' ')[0] + " yuan"),
                new Tile("Day · hour", China.GanZhi(ri) + " · " + China.GanZhi(hi), "head of the decade of the hour " + China.GanZhi(d.HourHead) + " under " + St(d.Instr)),
                new Tile("Sign Holder · Envoy", Star[d.ZhiFuStar] + " · " + Door[d.ZhiShiDoor],
                    StarEn[d.ZhiFuStar] + ", door " + DoorEn[d.ZhiShiDoor]),
                new Tile(ask ? "Day stem" : "The person himself", "palace " + d.DayPal,
                    Star[d.StarIn(d.DayPal)] + " · " + Door[d.DoorIn(d.DayPal)] + " · " + Spirit[d.SpiritIn(d.DayPal)]),
                new Tile(ask ? "Hour stem" : "Work and outcome", "palace " + d.HourPal,
                    Star[d.StarIn(d.HourPal)] + " · " + Door[d.DoorIn(d.HourPal)] + " · " + Spirit[d.SpiritIn(d.HourPal)]));

            if (ask)
            {
                // palaces of the good doors, ranked by a wonder in heaven and a good star, empty palaces last
                var go = new List<int>();
                // Candidates are the palaces holding a good door, collected in palace-number
                // order.
                for (int h = 1; h <= 9; h++)
                    if (h != 5 && DoorGood[d.DoorIn(h)]) go.Add(h);
                // A wonder in heaven scores +2, a good star +1 and emptiness −3. For example, a
                // palace with 乙 in heaven and 天心 scores 3, but only 0 if it is also empty.
                Func<int, int> score = pal => (d.HeavenIn[pal].Any(s => s >= 1 && s <= 3) ? 2 : 0) // the three wonders
                    + (StarGood[d.StarIn(pal)] ? 1 : 0)
                    - (BranchPal[d.EmptyB[0]] == pal || BranchPal[d.EmptyB[1]] == pal ? 3 : 0);
                // OrderByDescending is a stable sort, so tied palaces keep palace-number order.
                var ranked = go.OrderByDescending(score).ToList();
                Func<int, string> place = pal => Side[pal] + " " + Door[d.DoorIn(pal)]
                    + (d.HeavenIn[pal].Any(s => s >= 1 && s <= 3) ? ", wonder" : "")
                    + (StarGood[d.StarIn(pal)] ? ", good star" : "")
                    + (BranchPal[d.EmptyB[0]] == pal || BranchPal[d.EmptyB[1]] == pal ? ", empty" : "");
                // The eight doors fill the eight ring palaces, so all three good doors are always
                // found. The best becomes the tile value and the others follow in its note.
                if (ranked.Count > 0) r.Tiles(new Tile("Where to go", Side[ranked[0]],
                    place(ranked[0]) + (ranked.Count > 1 ? "; also: " + string.Join("; ", ranked.Skip(1).Select(place)) : "")));
            }

            // The drawing is passed as a delegate, so Draw runs only when the portrait is
            // rendered.
            r.Portrait(ask ? "Board of the question" : "Board of birth", () => Draw(d, juName));
            r.Calc("Calculation", Calc(d, m, out var specials));

            r.Card("How to Read the Board", bk.Section("How to Read the Board"), Tone.Azure);
            // Palaces that already have a section; later sections skip them so no palace's cards
            // repeat.
            var done = new List<int>();
            r.Head(ask ? "Palace of the day stem — the asker" : "The person himself — palace of the day stem",
                "stem " + St(ri % 10) + (ri % 10 == 0 ? " hidden under " + St(d.DayStemEff) : "")
                + " → palace " + Pal(d.DayPal) + ", " + Side[d.DayPal]);
            // Only the day palace is passed general = true, so the general star, door and spirit
            // entries appear once, in this section.
            PalaceCards(r, bk, d, d.DayPal, true); done.Add(d.DayPal);
            if (!done.Contains(d.HourPal))
            {
                r.Head(ask ? "Palace of the hour stem — the matter and its outcome" : "Work and outcome — palace of the hour stem",
                    "stem " + St(hi % 10) + (hi % 10 == 0 ? " hidden under " + St(d.HourStemEff) : "")
                    + " → palace " + Pal(d.HourPal) + ", " + Side[d.HourPal]);
                PalaceCards(r, bk, d, d.HourPal, false); done.Add(d.HourPal);
            }
            else r.Note("The hour stem stands in the same palace " + Pal(d.HourPal) + ": the work and the outcome of life coincide with the person himself.");
            // 天禽 travels with 天芮, so a 天禽 Sign Holder is located through home palace 2.
            int holderPal = d.StarAt[d.ZhiFuStar == 5 ? 2 : d.ZhiFuStar];
            if (!done.Contains(holderPal))
            {
                r.Head("Sign Holder — support and patrons", Star[d.ZhiFuStar] + " in palace " + Pal(holderPal) + ", " + Side[holderPal]);
                PalaceCards(r, bk, d, holderPal, false); done.Add(holderPal);
            }
            if (!done.Contains(d.DoorPal))
            {
                r.Head("Envoy — path and craft", Door[d.ZhiShiDoor] + " in palace " + Pal(d.DoorPal) + ", " + Side[d.DoorPal]);
                PalaceCards(r, bk, d, d.DoorPal, false); done.Add(d.DoorPal);
            }
            r.Head("Other palaces", "star, door, spirit and stems of each direction");
            // The remaining ring palaces, clockwise from the north; the centre never gets a
            // section of its own.
            foreach (int pal in new[] { 1, 8, 3, 4, 9, 2, 7, 6 })
                if (!done.Contains(pal)) PalaceCards(r, bk, d, pal, false);

            r.Visual("Board by palaces", () => Vis.Table(
                new[] { "Palace", "Spirit", "Heaven", "Star", "Door", "Earth", "Marks" }, Rows(d)));
            r.Visual("Three wonders and six instruments in heaven", () => Vis.Table(
                new[] { "Stem", "Role", "Palace in heaven" }, StemRows(d)));
            return r;
        }

        private static string TermName(int j)
        {
            // China.Terms is read one slot behind the 冬至-based index: TermJ 0 reads slot 23 and
            // TermJ 1 reads slot 0. An argument of 24 gives the same name as 0, which Calc relies
            // on for the next term.
            int t = (j + 23) % 24;
            return China.Terms[t] + " " + China.TermsEn[t];
        }

        // ----- the board -----
        private static Board Build(Moment m)
        {
            // The order below matters. The earth board must exist before the instrument and stem
            // palaces are looked up, and the stars before the spirits and heaven stems, because
            // each step reads fields set earlier.
            var d = new Board();
            d.Pillars = China.Pillars(m);
            int ri = d.Pillars[2], hi = d.Pillars[3];

            double lambda = Ephemeris.Sun(m.JdUT);
            // Longitude is measured from 270° in 15° steps. λ = 285.3 gives 15.3 / 15 → 1; λ = 89
            // normalises to 179 and gives 11.
            d.TermJ = (int)(Ephemeris.Norm(lambda - 270) / 15) % 24; // 冬至 = 0
            // Terms 0..11 (冬至 through 芒种) are yang-dun, and 12..23 are yin-dun.
            d.Yang = d.TermJ < 12;

            // ri % 10 % 5 counts the days since the last 甲 or 己. For example, ri = 17 (stem 7)
            // steps back 2 to 15, whose stem is 5, 己.
            d.HeadDay = ri - ri % 10 % 5;                                       // the nearest day 甲 or 己
            int branch = China.Mod(d.HeadDay, 12);
            // The head's branch sets the yuan: 子卯午酉 (0, 3, 6, 9) give upper, 寅巳申亥 give middle and
            // the other four give lower. Head 15 has branch 3, so it is the upper yuan.
            d.Yuan = (branch % 3 == 0) ? 0 : ((branch == 2 || branch == 8 || branch == 5 || branch == 11) ? 1 : 2);
            d.JuNo = Ju[d.TermJ, d.Yuan];

            // 戊 goes into the layout palace, and the rest of EarthOrder follows forward (yang) or
            // backward (yin) through the palace numbers, centre included. Yang 3 fills palaces 3,
            // 4, 5 … 9, 1, 2; yin 3 fills 3, 2, 1, 9 … 4. Each palace receives exactly one stem.
            for (int i = 0; i < 9; i++) d.Earth[Wrap9(d.JuNo + (d.Yang ? i : -i))] = EarthOrder[i];

            // For example, hi = 23 gives head 20 (甲申), and Instr = 4 + 2 = 6, 庚.
            d.HourHead = hi - hi % 10;
            d.Instr = 4 + d.HourHead / 10;
            d.InstrPal = d.PalOfEarth(d.Instr);
            // The Sign Holder is the star and the Envoy the door native to the instrument's
            // palace. Palace 5 yields 天禽 as the star and, having no door, 死门 from Kun.
            d.ZhiFuStar = d.InstrPal;
            d.ZhiShiDoor = d.InstrPal == 5 ? 2 : d.InstrPal;           // 死门 is a guest in 坤 (2)

            d.HourStem = hi % 10;
            // A 甲 hour takes the position of the instrument that hides it.
            d.HourStemEff = d.HourStem == 0 ? d.Instr : d.HourStem;
            d.HourEarthPal = d.PalOfEarth(d.HourStemEff);
            // This is the ring distance from the instrument's palace to the hour stem's palace.
            // Pos maps 5 to Kun's slot. For example, InstrPal = 1 (slot 0) and HourEarthPal = 9 (slot 4) give a
            // shift of 4, which is 反吟.
            d.StarShift = China.Mod(Pos(d.HourEarthPal) - Pos(d.InstrPal), 8);
            // Every ring star moves by the same slot offset, so the layout stays a rotation and no
            // two stars share a palace.
            for (int p = 1; p <= 9; p++) if (p != 5) d.StarAt[p] = RingP[(Pos(p) + d.StarShift) % 8];
            d.StarAt[5] = d.StarAt[2];                                          // 天禽 lives with 天芮

            // Hours elapsed since the decade head, 0..9.
            d.N = hi - d.HourHead;
            // For example, yang with InstrPal = 8 and N = 3 gives Wrap9(11) = 2. Yin with InstrPal = 3 and N =
            // 4 gives Wrap9(-1) = 8.
            int dp = Wrap9(d.InstrPal + (d.Yang ? d.N : -d.N));
            // The Envoy counts N steps through the palace numbers, not around the ring. Landing on
            // the centre means Kun.
            d.DoorPal = dp == 5 ? 2 : dp;
            // The other doors then rotate around the ring by the same slot offset the Envoy took.
            d.DoorShift = China.Mod(Pos(d.DoorPal) - Pos(d.InstrPal), 8);
            for (int p = 1; p <= 9; p++) if (p != 5) d.DoorAt[p] = RingP[(Pos(p) + d.DoorShift) % 8];

            // Spirits start at the Sign Holder's current palace and take one ring slot per spirit,
            // forward for yang and backward for yin. StarAt[5] equals StarAt[2], so a 天禽 Sign
            // Holder lands with 天芮.
            int stPal = d.StarAt[d.ZhiFuStar];
            for (int k = 0; k < 8; k++)
                d.SpiritAt[k] = RingP[China.Mod(Pos(stPal) + (d.Yang ? k : -k), 8)];

            for (int p = 1; p <= 9; p++) { d.HeavenIn[p] = new List<int>(); d.EarthIn[p] = new List<int>(); }
            // Each ring star carries its home earth stem up to its new palace. 天芮, coming from 2,
            // also carries the centre stem, so its destination lists the home stem first and then
            // the centre stem.
            foreach (int p in RingP)
            {
                d.HeavenIn[d.StarAt[p]].Add(d.Earth[p]);
                if (p == 2) d.HeavenIn[d.StarAt[p]].Add(d.Earth[5]);
            }
            // Palace 2 also holds the centre's stem on the earth layer, and EarthIn[5] stays
            // empty. Pairs matches these lists with HeavenIn index by index.
            for (int p = 1; p <= 9; p++) if (p != 5) d.EarthIn[p].Add(d.Earth[p]);
            d.EarthIn[2].Add(d.Earth[5]);

            int dayHead = ri - ri % 10;
            // A 甲 day uses the instrument of its own decade. For example, ri = 30 (甲午) gives 4 + 3
            // = 7, 辛.
            d.DayStemEff = ri % 10 == 0 ? 4 + dayHead / 10 : ri % 10;
            int dpl = d.PalOfEarth(d.DayStemEff);
            // A day stem sitting in the centre is read in Kun.
            d.DayPal = dpl == 5 ? 2 : dpl;
            d.HourPal = d.HourEarthPal == 5 ? 2 : d.HourEarthPal;

            int e0 = d.HourHead % 12;                                           // branch of the first hour of the decade
            // The two branches left over after the decade's ten. Head 甲子 (e0 = 0) gives 戌亥 (10,
            // 11); head 甲戌 (e0 = 10) gives 申酉 (8, 9).
            d.EmptyB[0] = China.Mod(e0 + 10, 12);
            d.EmptyB[1] = China.Mod(e0 + 11, 12);
            // The horse comes from the hour branch's group of three. Branch mod 4 = 2 (寅午戌) gives
            // 申, 1 (丑巳酉) gives 亥, 0 (子辰申) gives 寅, and 3 (卯未亥) gives 巳.
            int horse = (hi % 12) % 4 == 2 ? 8 : (hi % 12) % 4 == 1 ? 11 : (hi % 12) % 4 == 0 ? 2 : 5;
            d.HorsePal = BranchPal[horse];
            return d;
        }

        // ----- palace judgement 吉凶 -----

        // The door's relation to its palace on the element cycle; a door opposite its own palace adds the reversal.
        private static int DoorRel(int door, int pal, out string label)
        {
            // A door's index is its home palace, so PalPh[door] is the door's element.
            int dPh = PalPh[door], pPh = PalPh[pal];
            // Opposite palaces sum to 10. For example, the Rest door (1) in palace 9 is a
            // reversal.
            bool rev = pal != 5 && door + pal == 10;        // 4↔6 2↔8 1↔9 3↔7 — opposite palaces
            // The own-palace case returns 0 with no element test and no reversal suffix.
            if (door == pal) { label = "own palace"; return 0; }
            int type;
            // The five cases are tried in this order and are mutually exclusive. Calc treats type
            // 1 as 门迫; PalaceCards and Rows use only the label.
            if (ChinaAsk.Ke(dPh, pPh)) { type = 1; label = "迫 door pressure"; }
            else if (ChinaAsk.Ke(pPh, dPh)) { type = 2; label = "制 door restraint"; }
            else if (ChinaAsk.Gen(dPh, pPh)) { type = 3; label = "和 harmony"; }
            else if (ChinaAsk.Gen(pPh, dPh)) { type = 4; label = "义 righteousness"; }
            else { type = 5; label = "比 one element"; }
            if (rev) label += ", reversal";
            return type;
        }

        /// <summary>Cards of one palace from Nine Stars, Eight Doors, Eight Spirits and Ten Stems.</summary>
        private static void PalaceCards(Reading r, Book b, Board d, int pal, bool general)
        {
            // StarIn and DoorIn return 0, and SpiritIn returns -1, for an empty slot; the guards
            // below skip those. Compute only passes ring palaces here.
            int star = d.StarIn(pal), door = d.DoorIn(pal), spi = d.SpiritIn(pal);
            var where = "in palace " + Pal(pal) + " (" + Side[pal] + ")";

            if (star > 0)
            {
                // General entries appear only when general is true, which is the day palace's
                // section.
                if (general) r.Card(b.Entry("Nine Stars", Star[star]), StarGood[star] ? Tone.Sage : Tone.Rose);
                r.Card(b.Entry("Nine Stars in the Nine", pal.ToString(), Star[star]),
                    StarGood[star] ? Tone.Sage : Tone.Rose,
                    Star[star] + " " + StarEn[star] + " " + where + (star == pal ? " — still" : star + pal == 10 ? " — reversed" : ""));
                if (star == 2)   // 天芮 carries 天禽
                {
                    if (general) r.Card(b.Entry("Nine Stars", Star[5]), Tone.Gold);
                    r.Card(b.Entry("Nine Stars in the Nine", pal.ToString(), Star[5]), Tone.Gold,
                        Star[5] + " " + StarEn[5] + " " + where + " — travels with 天芮");
                }
            }
            if (door > 0)
            {
                // Only the relation label is needed here; the type code is discarded.
                DoorRel(door, pal, out string rel);
                if (general) r.Card(b.Entry("Eight Doors", Door[door]), DoorGood[door] ? Tone.Sage : Tone.Rose);
                r.Card(b.Entry("Eight Doors in the Nine", pal.ToString(), Door[door]),
                    DoorGood[door] ? Tone.Sage : Tone.Rose,
                    Door[door] + " " + DoorEn[door] + " " + where + " — " + rel);
            }
            if (spi >= 0)
            {
                var spName = Spirit[spi] + " " + SpiritEn[spi]
                    + (SpiritOld[spi].Length > 0 ? " · " + SpiritOld[spi] : "");
                if (general) r.Card(b.Entry("Eight Spirits", Spirit[spi]), SpiritGood[spi] ? Tone.Azure : Tone.Rose);
                r.Card(b.Entry("Eight Spirits in the Nine", pal.ToString(), Spirit[spi]),
                    SpiritGood[spi] ? Tone.Azure : Tone.Rose, spName + " " + where);
            }
            // One card per heaven-over-earth stem pair. The caption is passed as null when the
            // book returns no entry.
            foreach (var pair in Pairs(d, pal))
            {
                var key = St(pair[0]) + " over " + St(pair[1]);
                var entry = b.Entry("Ten Stems", key, "Heavenly " + St(pair[0]));
                r.Card(entry, Tone.Azure, entry == null ? null : "Stems " + where + ": " + entry.Key);
            }
        }

        private static List<int[]> Pairs(Board d, int pal)
        {
            // Equal counts pair by position, so palace 2 hosting 天芮 gives home over home and
            // centre over centre. Unequal counts, such as two heaven stems over one earth stem,
            // give every combination, which is two pairs here.
            var res = new List<int[]>();
            var h = d.HeavenIn[pal]; var e = d.EarthIn[pal];
            if (h.Count == e.Count)
                for (int i = 0; i < h.Count; i++) res.Add(new[] { h[i], e[i] });
            else foreach (int a in h) foreach (int o in e) res.Add(new[] { a, o });
            return res;
        }

        // ----- the calculation -----
        private static string Calc(Board d, Moment m, out List<string> specials)
        {
            // Writes the derivation in the same order Build computes it. The special positions are
            // both printed and returned through specials.
            var t = new StringBuilder();
            int ri = d.Pillars[2], hi = d.Pillars[3];
            t.AppendLine("Date: " + m + " (" + m.Utc.ToString("dd.MM.yyyy HH:mm") + " UT)");
            t.AppendLine("True solar time of the place: " + m.TrueSolar.ToString("dd.MM.yyyy HH:mm") + (m.TrueSolar.Hour >= 23 ? " — watch 子, the day is already the next one" : ""));
            // A true solar time of 23:00 or later belongs to the next day's 子 watch, so the JDN is
            // taken for the following date.
            var dayDate = (m.TrueSolar.Hour >= 23 ? m.TrueSolar.Date.AddDays(1) : m.TrueSolar.Date);
            int jdn = (int)Math.Floor(Ephemeris.JD(dayDate.Year, dayDate.Month, dayDate.Day, 12));
            t.AppendLine("Julian day: JDN = " + jdn.ToString("# ### ###").Trim());
            t.AppendLine("Day sign: (" + jdn + " + 49) mod 60 = " + ri + " → " + China.GanZhi(ri) + " (" + China.GanZhiPinyin(ri) + ")");
            t.AppendLine("Hour sign: branch " + ChinaAsk.Br(hi % 12) + "; by the five rats for the day " + St(ri % 10) + " → " + China.GanZhi(hi));
            t.AppendLine();

            double lam = Ephemeris.Sun(m.JdUT);
            // China.Terms index of the current term (see TermName).
            int j = (d.TermJ + 23) % 24;
            // The search for the current term's start begins 17 days back. If the result lies
            // after the moment, it restarts 32 days back.
            double prev = Ephemeris.SunReaches(China.TermLongitude(j), m.JdUT - 17);
            if (prev > m.JdUT) prev = Ephemeris.SunReaches(China.TermLongitude(j), m.JdUT - 32);
            double next = Ephemeris.SunReaches(China.TermLongitude((j + 1) % 24), m.JdUT);
            t.AppendLine("Sun " + Zodiac.Short(lam) + " (λ☉ = " + Zodiac.Dec(lam) + ")");
            t.AppendLine("Term " + TermName(d.TermJ) + ", λ☉ = " + China.TermLongitude(j) + "° — from " + Ephemeris.FromJD(prev).ToString("dd.MM.yyyy HH:mm")
                + " UT (" + Ephemeris.FromJD(prev + m.Zone / 24.0).ToString("dd.MM HH:mm") + " by the local clock)");
            t.AppendLine("  next " + TermName(d.TermJ + 1) + " — " + Ephemeris.FromJD(next).ToString("dd.MM.yyyy HH:mm") + " UT");
            t.AppendLine("  → " + (d.Yang ? "from 冬至 to the end of 芒种 → YANG-DUN" : "from 夏至 to the end of 大雪 → YIN-DUN"));
            // When HeadDay equals ri, the day itself is the 甲 or 己 head.
            t.AppendLine("Head of the sign: " + (d.HeadDay == ri ? "the day " + China.GanZhi(ri) + " itself carries the stem " + St(ri % 10)
                    : "the nearest day 甲/己 — " + China.GanZhi(d.HeadDay)) + " → 符头 = " + China.GanZhi(d.HeadDay)
                    + ", branch " + ChinaAsk.Br(d.HeadDay % 12) + " → " + Yuan[d.Yuan].ToUpper().Split(' ')[0] + " yuan");
            t.AppendLine(TermName(d.TermJ).Split(' ')[0] + ": " + Ju[d.TermJ, 0] + " · " + Ju[d.TermJ, 1] + " · " + Ju[d.TermJ, 2]
                + " → " + Yuan[d.Yuan].Split(' ')[0] + " yuan → " + (d.Yang ? "陽遁" : "陰遁") + HanNum[d.JuNo] + "局 ("
                + (d.Yang ? "yang" : "yin") + "-dun " + d.JuNo + ")");
            t.AppendLine();

            t.AppendLine("Earth board " + (d.Yang ? "yang" : "yin") + "-dun " + d.JuNo + " (戊 in " + d.JuNo + ", then " + (d.Yang ? "forward" : "backward") + " through the numbers):");
            t.AppendLine("  " + string.Join(" ", Enumerable.Range(1, 9).Select(p => p + " " + St(d.Earth[p]))));
            t.AppendLine("Head of the decade of the hour: " + China.GanZhi(d.HourHead) + " → hidden under " + St(d.Instr) + " → " + St(d.Instr)
                + " stands in palace " + d.InstrPal + (d.InstrPal == 5 ? " (centre)" : " (" + Tri[d.InstrPal] + ")"));
            t.AppendLine("  Sign Holder 值符 = " + (d.InstrPal == 5 ? "天禽 (the instrument is in the centre)" : "star of palace " + d.InstrPal + " = " + Star[d.ZhiFuStar]));
            t.AppendLine("  Envoy 值使 = " + (d.InstrPal == 5 ? "死门 (the centre is a guest in Kun)" : "door of palace " + d.InstrPal + " = " + Door[d.ZhiShiDoor] + " (" + DoorEn[d.ZhiShiDoor] + ")"));
            // The Sign Holder's palace is read through 天芮 when the Sign Holder is 天禽.
            t.AppendLine("Hour stem " + St(d.HourStem) + (d.HourStem == 0 ? " → its instrument " + St(d.Instr) + " is taken" : "") + " → on the earth in palace " + d.HourEarthPal
                + (d.StarShift == 0 ? " → the stars do NOT shift" : " → the Sign Holder moves to " + d.StarAt[d.ZhiFuStar == 5 ? 2 : d.ZhiFuStar] + ", shift around the ring by " + d.StarShift));
            t.AppendLine("Hours from the head of the decade: " + China.GanZhi(hi) + " − " + China.GanZhi(d.HourHead) + " = " + d.N
                + (d.N == 0 ? " → the door does NOT shift" : " → the Envoy from " + d.InstrPal + " by " + d.N + " " + (d.Yang ? "forward" : "backward") + " → palace " + d.DoorPal + ", door shift " + d.DoorShift));
            // At most one stillness line prints. The reversal checks below are independent of it,
            // so star and door reversal can both appear.
            if (d.StarShift == 0 && d.DoorShift == 0)
                t.AppendLine("→ all the stars and all the doors in their own palaces: 伏吟, complete stillness");
            else if (d.StarShift == 0) t.AppendLine("→ the stars in their own palaces: stillness of the stars 伏吟");
            else if (d.DoorShift == 0) t.AppendLine("→ the doors in their own palaces: stillness of the doors 伏吟");
            if (d.StarShift == 4) t.AppendLine("→ the stars opposite their own palaces: 反吟, reversal");
            if (d.DoorShift == 4) t.AppendLine("→ the doors opposite their own palaces: reversal of the doors 反吟");
            // Each entry gives the destination palace, then the name of the star from home pp.
            t.AppendLine("Stars: " + string.Join(" · ", RingP.Select(pp => d.StarAt[pp] + " " + Star[pp] + (pp == 2 ? "+天禽" : ""))));
            t.AppendLine("Doors: " + string.Join(" · ", RingP.Select(pp => d.DoorAt[pp] + " " + Door[pp])));
            t.AppendLine("Spirits (" + (d.Yang ? "yang-dun, along the ring" : "yin-dun, against the ring") + ", from palace " + d.SpiritAt[0] + "):");
            // The old names appear in parentheses only for yin-dun.
            t.AppendLine("  " + string.Join(" · ", Enumerable.Range(0, 8).Select(k => d.SpiritAt[k] + " " + Spirit[k] + (SpiritOld[k].Length > 0 && !d.Yang ? " (" + SpiritOld[k].Split(' ')[0] + ")" : ""))));
            t.AppendLine();

            specials = new List<string>();
            for (int pp = 1; pp <= 9; pp++)
                foreach (int s in d.HeavenIn[pp])
                {
                    // 击刑 applies when an instrument stands in heaven in its listed palace. (s − 4)
                    // * 10 recovers the head it hides; for example, 庚 (6) gives 20, 甲申.
                    if (s >= 4 && JiXing[s] == pp) specials.Add("击刑 — " + St(s) + " (head " + China.GanZhi((s - 4) * 10) + ") in palace " + Pal(pp));
                    if (Tomb(s).Contains(pp)) specials.Add("入墓 — " + St(s) + " in palace " + Pal(pp) + ", tomb");
                }
            var pressed = new List<string>();
            for (int pp = 1; pp <= 9; pp++)
            {
                int dd = d.DoorIn(pp);
                // Only type 1 relations count as pressure; own-palace doors return 0.
                if (dd != 0 && DoorRel(dd, pp, out _) == 1) pressed.Add(Door[dd] + " in " + Pal(pp));
            }
            specials.Add("门迫 — " + (pressed.Count == 0 ? "none" + (d.DoorShift == 0 ? ": every door in its own palace" : "") : string.Join(", ", pressed)));
            // Distinct drops a repeated palace when both branches share one; for example, 戌亥 both
            // map to palace 6, which is shown once.
            specials.Add("空亡 — decade " + China.GanZhi(d.HourHead) + ": empty " + ChinaAsk.Br(d.EmptyB[0]) + " " + ChinaAsk.Br(d.EmptyB[1])
                + " → " + string.Join(", ", new[] { BranchPal[d.EmptyB[0]], BranchPal[d.EmptyB[1]] }.Distinct().Select(p => "palace " + Pal(p))));
            specials.Add("马星 — hour branch " + ChinaAsk.Br(hi % 12) + " → the horse in palace " + Pal(d.HorsePal));
            t.AppendLine("Special positions:"); foreach (string s in specials) t.AppendLine("  " + s);
            t.AppendLine();

            t.AppendLine("Day stem " + St(ri % 10)
                + (ri % 10 == 0 ? " → head of its decade " + China.GanZhi(ri - ri % 10) + " → hidden under " + St(d.DayStemEff) : "")
                + (d.PalOfEarth(d.DayStemEff) == 5 ? " → on the earth in the centre (5) → “a guest in Kun” → palace 2" : " → palace " + d.DayPal));
            t.AppendLine("  " + PalaceLine(d, d.DayPal));
            t.AppendLine("Hour stem " + St(d.HourStem) + (d.HourStem == 0 ? " → under " + St(d.Instr) : "") + " → palace " + d.HourPal + ":");
            t.Append("  " + PalaceLine(d, d.HourPal));
            return t.ToString();
        }

        /// <summary>
        /// Tomb palaces for stems 1..9; any other value, such as 0, has none.
        /// </summary>
        private static int[] Tomb(int s) => s == 1 ? new[] { 6, 2 } : s == 2 || s == 4 ? new[] { 6 } : s == 9 ? new[] { 2 }
            : s == 3 || s == 5 || s == 6 ? new[] { 8 } : s == 7 || s == 8 ? new[] { 4 } : new int[0];

        private static string PalaceLine(Board d, int p)
        {
            int s = d.StarIn(p), dr = d.DoorIn(p), sp = d.SpiritIn(p);
            var roles = new List<string>();
            // StarIn never returns 5, so a 天禽 Sign Holder is matched through 天芮 (2).
            if (s == d.ZhiFuStar || (d.ZhiFuStar == 5 && s == 2)) roles.Add("Sign Holder");
            if (p == d.DoorPal) roles.Add("Envoy");
            if (p == d.HorsePal) roles.Add("horse 马星");
            if (BranchPal[d.EmptyB[0]] == p || BranchPal[d.EmptyB[1]] == p) roles.Add("emptiness 空亡");
            return (s > 0 ? Star[s] + (s == 2 ? " and 天禽" : "") : "—") + ", door "
                + (dr > 0 ? Door[dr] : "—") + ", spirit " + (sp >= 0 ? Spirit[sp] : "—") + ", stems "
                + string.Join(" and ", d.HeavenIn[p].Select(St)) + " over " + string.Join(" and ", d.EarthIn[p].Select(St)) + (roles.Count > 0 ? "; " + string.Join(", ", roles) : "");
        }

        private static List<string[]> Rows(Board d)
        {
            var rows = new List<string[]>();
            // Ring palaces clockwise from the north, with the centre last.
            foreach (int p in new[] { 1, 8, 3, 4, 9, 2, 7, 6, 5 })
            {
                int s = d.StarIn(p), dr = d.DoorIn(p), sp = d.SpiritIn(p);
                string rel = "";
                // rel stays empty when the palace has no door.
                if (dr > 0) DoorRel(dr, p, out rel);
                var marks = new List<string>();
                if (p == d.DayPal) marks.Add("day stem");
                if (p == d.HourPal) marks.Add("hour stem");
                if (p == d.DoorPal) marks.Add("Envoy");
                if (p == d.HorsePal) marks.Add("马");
                if (BranchPal[d.EmptyB[0]] == p || BranchPal[d.EmptyB[1]] == p) marks.Add("空");
                // For the centre, the spirit, heaven and door cells show "—", because SpiritIn,
                // HeavenIn and DoorIn are all empty there. Its earth stem is shown again in palace
                // 2's earth cell.
                rows.Add(new[] { Pal(p) + " · " + Side[p],
                    sp >= 0 ? Spirit[sp] : "—",
                    p == 5 ? "—" : string.Join(" ", d.HeavenIn[p].Select(St)),
                    p == 5 ? "(a guest in 坤)" : s > 0 ? Star[s] + (s == 2 ? " 天禽" : "") : "—",
                    dr > 0 ? Door[dr] + " · " + rel : "—",
                    St(d.Earth[p]) + (p == 2 ? " " + St(d.Earth[5]) : ""),
                    string.Join(", ", marks) });
            }
            return rows;
        }

        private static List<string[]> StemRows(Board d)
        {
            var rows = new List<string[]>();
            // 甲 (0) never stands on the board itself. Each of stems 1..9 is carried into heaven by
            // exactly one star, so each row lists one palace.
            foreach (int st in new[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 })
            {
                var where = new List<string>();
                for (int q = 1; q <= 9; q++) if (d.HeavenIn[q].Contains(st)) where.Add(Pal(q) + " · " + Side[q]);
                rows.Add(new[] { St(st), StemRole[st], where.Count > 0 ? string.Join(", ", where) : "—" });
            }
            return rows;
        }

        // ----- the schematic board -----
        private static FrameworkElement Draw(Board d, string juName)
        {
            // Three cells of 176 × 222 starting at (16, 52) fill 666 px of height, leaving room
            // for the footer inside 830.
            double w = 560, h = 830, cw = 176, ch = 222, x0 = 16, y0 = 52;
            var sc = Schemes.New(w, h);
            Schemes.Title(sc, w / 2, 4, juName + " — nine palaces, south at the top");
            Schemes.T(sc, w / 2, 28, "日 " + China.GanZhi(d.Pillars[2]) + " · 时 " + China.GanZhi(d.Pillars[3]) + " · " + TermName(d.TermJ), 12, Schemes.Dim, true);

            // Rows run from south at the top to north at the bottom, matching the class's 4 9 2 /
            // 3 5 7 / 8 1 6 layout.
            int[,] g = { { 4, 9, 2 }, { 3, 5, 7 }, { 8, 1, 6 } };
            for (int row = 0; row < 3; row++)
                for (int col = 0; col < 3; col++)
                {
                    int pal = g[row, col];
                    double cx = x0 + col * cw, cy = y0 + row * ch;
                    bool isDay = pal == d.DayPal, isHour = pal == d.HourPal;
                    bool isEmpty = BranchPal[d.EmptyB[0]] == pal || BranchPal[d.EmptyB[1]] == pal;
                    // When marks overlap, the border colour follows day, then hour, then
                    // emptiness.
                    var ring = isDay ? Schemes.Gold : isHour ? Schemes.Azure : isEmpty ? Schemes.Rose : Schemes.Dim;
                    Schemes.Box(sc, cx + 3, cy + 3, cw - 6, ch - 6, ring, Schemes.Hair, isDay);
                    Schemes.T(sc, cx + 12, cy + 8, pal == 5 ? "5 · centre" : pal + " " + Tri[pal] + " · " + Side[pal], 12, Schemes.Dim);
                    if (pal == 5)
                    {
                        // The centre cell shows only its earth stem and the layout, then skips the
                        // ring-palace drawing.
                        Schemes.T(sc, cx + cw / 2, cy + 64, St(d.Earth[5]), 38, Schemes.Ink, true);
                        Schemes.T(sc, cx + cw / 2, cy + 120, "a guest in 坤 (2)", 12, Schemes.Dim, true);
                        Schemes.T(sc, cx + cw / 2, cy + 142, (d.Yang ? "yang" : "yin") + "-dun " + d.JuNo, 13, Schemes.Gold, true);
                        continue;
                    }
                    int sp = d.SpiritIn(pal), st = d.StarIn(pal), dr = d.DoorIn(pal);
                    if (sp >= 0) Schemes.T(sc, cx + cw - 12 - 40, cy + 26, Spirit[sp], 16, SpiritGood[sp] ? Schemes.Azure : Schemes.Rose, false, sp == 0);
                    string heaven = string.Join(" ", d.HeavenIn[pal].Select(St));
                    // A joined string longer than one character, as when a palace holds two heaven
                    // stems, is drawn at the smaller size.
                    Schemes.T(sc, cx + cw / 2, cy + 50, heaven, heaven.Length > 1 ? 28 : 34, Schemes.Gold, true, true);
                    if (st > 0) Schemes.T(sc, cx + cw / 2, cy + 100, Star[st] + (st == 2 ? " 天禽" : ""), 17, StarGood[st] ? Schemes.Gold : Schemes.Rose, true);
                    if (dr > 0) Schemes.T(sc, cx + cw / 2, cy + 126, Door[dr] + " " + DoorEn[dr], 15, DoorGood[dr] ? Schemes.Azure : Schemes.Rose, true);
                    Schemes.Line(sc, cx + 30, cy + 156, cx + cw - 30, cy + 156, Schemes.Hair);
                    Schemes.T(sc, cx + cw / 2, cy + 162, string.Join(" ", d.EarthIn[pal].Select(St)), 22, Schemes.Ink, true);
                    var role = new List<string>();
                    if (isDay) role.Add("日 day stem");
                    if (isHour) role.Add("时 hour stem");
                    if (pal == d.DoorPal) role.Add("使");
                    if (pal == d.HorsePal) role.Add("马");
                    if (isEmpty) role.Add("空");
                    Schemes.T(sc, cx + 12, cy + ch - 26, string.Join(" · ", role), 11, isDay ? Schemes.Gold : isHour ? Schemes.Azure : Schemes.Rose);
                }

            double footY = y0 + 3 * ch + 14;
            // 伏吟 shows only when both shifts are 0; otherwise 反吟 shows for a star shift of 4.
            string shift = d.StarShift == 0 && d.DoorShift == 0 ? " · 伏吟 — everything in its place" : d.StarShift == 4 ? " · 反吟" : "";
            Schemes.T(sc, w / 2, footY, "Sign Holder " + Star[d.ZhiFuStar] + " · Envoy " + Door[d.ZhiShiDoor] + shift, 15, Schemes.Gold, true, true);
            Schemes.T(sc, w / 2, footY + 26, "in a cell: spirit, heavenly stem, star, door; below the line — earthly stem", 12, Schemes.Dim, true);
            Schemes.T(sc, w / 2, footY + 44, "日 — palace of the day stem, 时 — of the hour, 使 — Envoy, 马 — horse, 空 — emptiness", 12, Schemes.Dim, true);
            return sc;
        }
    }
}
