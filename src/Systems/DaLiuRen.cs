using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Astrograph.Controls;
using Astrograph.Core;

namespace Astrograph.Systems
{
    /// <summary>
    /// 大六壬 daliuren — the board of heaven over earth, the four lessons cut on it, the three
    /// transmissions, the twelve heavenly generals and the named forms.
    /// </summary>
    public sealed class DaLiuRen : NumSystem
    {
        static readonly Field Mode = ChinaAsk.Mode("dlr.mode");
        public DaLiuRen()
        {
        }

        // --- tables -------------------------------------------------------

        /// <summary>Stem → lodge 临官 (index of the branch).</summary>
        static readonly int[] Lodge = { 2, 4, 5, 7, 5, 7, 8, 10, 11, 1 }; // 甲寅 乙辰 丙巳 丁未 戊巳 己未 庚申 辛戌 壬亥 癸丑
        /// <summary>Names of the twelve month generals, by branch.</summary>
        static readonly string[] MonthGen =
            { "神后", "大吉", "功曹", "太冲", "天罡", "太乙", "胜光", "小吉", "传送", "从魁", "河魁", "登明" };

        static readonly string[] MonthGenName =
            { "Divine Queen", "Great Fortune", "Clerk of Merit", "Great Thrust", "Heavenly Dipper", "Great One",
              "Victorious Light", "Lesser Fortune", "Messenger", "Companion of the Chief", "Chief of the River", "Rising Light" };

        /// <summary>Heavenly generals, counted from the Noble: 贵 蛇 雀 合 勾 青 空 虎 常 玄 阴 后.</summary>
        static readonly string[] Gen = { "贵人", "螣蛇", "朱雀", "六合", "勾陈", "青龙", "天空", "白虎", "太常", "玄武", "太阴", "天后" };
        static readonly string[] GenName =
            { "Noble", "Serpent", "Red Bird", "Union", "Hook", "Green Dragon", "Heavenly Void", "White Tiger",
              "Great Constancy", "Dark Warrior", "Great Moon", "Heavenly Queen" };

        static readonly bool[] GenGood = { true, false, false, true, false, true, false, false, true, false, true, true };

        /// <summary>The Noble: day table (甲戊庚 → 丑, 乙己 → 子, 丙丁 → 亥, 辛 → 午, 壬癸 → 巳) and night table.</summary>
        static readonly int[] NobleDay = { 1, 0, 11, 11, 1, 0, 1, 6, 5, 5 };
        static readonly int[] NobleNight = { 7, 8, 9, 9, 7, 8, 7, 2, 3, 3 };

        /// <summary>Salary 禄 by the stem: 甲 寅/乙 卯/丙,戊 巳/丁,己 午/庚 申/辛 酉/壬 亥/癸 子.</summary>
        static readonly int[] Salary = { 2, 3, 5, 6, 5, 6, 8, 9, 11, 0 };
        /// <summary>Virtue 德 by the stem: 甲己 寅 · 乙庚 申 · 丙戊辛癸 巳 · 丁壬 亥.</summary>
        static readonly int[] Virtue = { 2, 8, 5, 11, 5, 2, 8, 5, 11, 5 };
        /// <summary>The branch each branch punishes; 辰 午 酉 亥 punish themselves.</summary>
        static readonly int[] Punish = { 3, 10, 5, 0, 4, 8, 6, 1, 2, 9, 7, 11 };
        /// <summary>Birth 长生 and tomb by the five phases of the stems.</summary>
        static readonly int[] Birth = { 11, 2, 8, 5, 8 };
        static readonly int[] Tomb = { 7, 10, 4, 1, 4 };

        static readonly string[] StrengthName = { "flourishing 旺", "rising 相", "resting 休", "imprisoned 囚", "dead 死" };

        static readonly string[] RelKey =
            { "父母 Parents", "兄弟 Brothers", "子孙 Children", "妻财 Wealth", "官 Office", "鬼 Ghost" };

        static readonly string[] PlaceWord = { "initial", "middle", "last" };
        static readonly string[] PlaceName = { "initial", "middle", "last" };

        /// <summary>Names of the five phases.</summary>
        static readonly string[] PhaseNames = { "Wood", "Fire", "Earth", "Metal", "Water" }; // indexed by China.Phases order

        public override int BookNo { get { return 25; } }
        public override string Name { get { return "Da Liu Ren"; } }
        public override string Icon { get { return "\uE909"; } }

        /// <summary>The mode, the birth fields and the question fields.</summary>
        public override Field[] Fields
        {
            get { return new[] { Mode, Field.Date, Field.Time, Field.Place, Field.Lat, Field.Lon, Field.Zone,
                ChinaAsk.QDate, ChinaAsk.QTime, ChinaAsk.QZone, ChinaAsk.QLon}; }
        }

        static int M12(int a) { return China.Mod(a, 12); }
        static string B(int b) { return ChinaAsk.Br(b); }

        /// <summary>Post horse 驿马 by the branch: 申子辰→寅 · 寅午戌→申 · 亥卯未→巳 · 巳酉丑→亥.</summary>
        static int Horse(int b)
        {
            switch (b % 4)
            {
                case 0: return 2;  // 申子辰 — 寅
                case 2: return 8;  // 寅午戌 — 申
                case 1: return 11; // 巳酉丑 — 亥
                default: return 5; // 亥卯未 — 巳
            }
        }

        /// <summary>The six-union partner of a branch: 子丑 寅亥 卯戌 辰酉 巳申 午未.</summary>
        static int Union6(int b) { return M12(13 - b); }

        /// <summary>The six-harm partner of a branch: 子未 丑午 寅巳 卯辰 申亥 酉戌.</summary>
        static int Harm6(int b) { return M12(19 - b); }

        static bool Corner(int b) { return b == 2 || b == 5 || b == 8 || b == 11; }
        static bool Middle(int b) { return b % 3 == 0; }
        static bool EarthB(int b) { return b == 1 || b == 4 || b == 7 || b == 10; }

        // --- calculation --------------------------------------------------

        public override Reading Compute(Profile p)
        {
            bool ask = ChinaAsk.IsAsk(p, Mode.Key);
            Moment m = ask ? ChinaAsk.AskMoment(p) : p.NeedBirth();
            var b = new Board();

            // the day and the hour: the day turns at 23:00
            double hours = m.Local.TimeOfDay.TotalHours;
            DateTime dLocal = m.Local.Date;
            // After 23:00 the day pillar already belongs to the next civil day, so the date is
            // moved forward before the day number is taken; the hour branch still comes from the
            // unshifted time of day.
            if (hours >= 23) dLocal = dLocal.AddDays(1);
            // The day number is read at noon of the chosen date, so flooring always lands on that
            // date's integer day and never on the day before.
            int jdn = (int)Math.Floor(Ephemeris.JD(dLocal.Year, dLocal.Month, dLocal.Day, 12d));
            b.DayIdx = China.DayIndex(jdn);
            b.Stem = b.DayIdx % 10;
            b.DayB = b.DayIdx % 12;
            b.HourB = China.HourBranch(hours);

            double sun = Ephemeris.Sun(m.JdUT);
            b.Sign = Zodiac.Sign(sun);
            // Month general from the sun sign: sign 0 gives 10 and sign 11 gives 11, so each sign
            // maps to one of the twelve generals walking backward round the branches.
            b.G = M12(10 - b.Sign);
            // Shift s is how far heaven is turned over earth: the general sits over the hour
            // branch, so H(HourB) = HourB + s = G. Example: G = 3, hour 午 (6) gives s = M12(3 − 6)
            // = 9.
            b.S = M12(b.G - b.HourB);
            b.MonthB = China.MonthIndex(m.JdUT) % 12;
            b.YearB = China.YearIndex(China.PillarYear(m.JdUT)) % 12;
            b.Season = ChinaAsk.SeasonOfBranch(b.MonthB);

            b.YangDay = (b.Stem % 2) == 0;
            b.DayTime = b.HourB >= 3 && b.HourB <= 8;   // 卯辰巳午未申

            // lessons: 上神/下神. Lesson 1 is the pair 干上 and the stem's lodge; 2 — ↑下; 3 — 日支; 4 — ↑下.
            b.LowB[0] = b.Lodge;           b.LowPh[0] = b.StemPh;           b.Up[0] = b.H(b.Lodge);
            b.LowB[1] = b.Up[0];           b.LowPh[1] = b.Ph(b.Up[0]);      b.Up[1] = b.H(b.Up[0]);
            b.LowB[2] = b.DayB;            b.LowPh[2] = b.Ph(b.DayB);       b.Up[2] = b.H(b.DayB);
            b.LowB[3] = b.Up[2];           b.LowPh[3] = b.Ph(b.Up[2]);      b.Up[3] = b.H(b.Up[2]);
            for (int k = 0; k < 4; k++)
            {
                int up = b.Ph(b.Up[k]), low = b.LowPh[k];
                // from above suppresses below; below suppresses above → a robbery from below
                b.Rel[k] = ChinaAsk.Ke(up, low) ? 1 : ChinaAsk.Ke(low, up) ? -1 : 0;
            }
            // Each lesson is encoded as top × 12 + bottom, which is unique for branches 0..11, so
            // the count of distinct codes is the number of different lessons (4 when complete,
            // fewer when lessons repeat).
            b.Lessons = b.Up.Select((_, i) => b.Up[i] * 12 + b.LowB[i]).Distinct().Count();

            // the twelve heavenly generals: the Noble by the stem, day or night
            b.NobleH = b.DayTime ? NobleDay[b.Stem] : NobleNight[b.Stem];
            b.NobleEarth = b.Under(b.NobleH);
            // The direction depends on the earthly branch under the Noble, not on the Noble's own
            // heavenly branch.
            b.Forward = b.NobleEarth >= 11 || b.NobleEarth <= 4; // 亥子丑寅卯辰: forward

            // the decade (旬) and its empty branches: the two that follow its ten days
            b.Head = b.DayIdx - (b.DayIdx % 10);
            int b0 = b.Head % 12;
            b.B0 = b0;
            b.Empty[0] = M12(b0 + 10);
            b.Empty[1] = M12(b0 + 11);

            // --- the named kind ---
            Choose(b);

            // --- the reading ---
            var book = Book;
            var r = new Reading();
            var main = book.Entry("Kinds of Lessons", b.Kinds[0], null);
            r.Tiles(
                new Tile("Day · hour", China.GanZhi(b.DayIdx) + " · " + B(b.HourB), b.DayTime ? "day board" : "night board"),
                new Tile("Month general", B(b.G) + " " + MonthGen[b.G], "☉ in " + Zodiac.In[b.Sign] + ", shift +" + b.S),
                new Tile("Kind", main != null ? KindName(main.Key) : b.Kinds[0], b.Kinds.Count > 1 ? string.Join(" · ", b.Kinds.Skip(1).ToArray()) : null),
                new Tile("Transmissions", B(b.Init) + " → " + B(b.Mid) + " → " + B(b.Last),
                    Gen[b.GenAt(b.Init)] + " · " + Gen[b.GenAt(b.Mid)] + " · " + Gen[b.GenAt(b.Last)]),
                new Tile("Empty", B(b.Empty[0]) + " " + B(b.Empty[1]), "decade " + China.GanZhi(b.Head)));
            r.Portrait(ask ? "Question board" : "Birth board", () => Draw(b));
            r.Calc("Calculation", Calc(b, m, sun));

            var forms = Forms(b, m);
            r.Card("How to Read the Board", book.Section("How to Read the Board"), Tone.Azure);
            r.Head("Kind of board", "given by the path by which the initial transmission is chosen");
            foreach (var k in b.Kinds)
            {
                var e = book.Entry("Kinds of Lessons", k, null);
                r.Card(e, Tone.Gold);
            }
            if (forms.Count > 0)
            {
                r.Head("Named forms", "laid over the kind; found " + forms.Count);
                foreach (var f in forms)
                {
                    var e = book.Entry("Kinds of Lessons", f[0], null);
                    if (e != null) r.Card(e, Tone.Rose, e.Key + " — " + f[1]);
                }
            }

            r.Head("Month general", "Sun in " + Zodiac.In[b.Sign] + " → " + B(b.G) + " " + MonthGen[b.G] + " “" + MonthGenName[b.G] + "”");
            r.Card(book.Entry("The Twelve Month Generals", B(b.G), null), Tone.Gold);

            r.Head("Three transmissions", "beginning → course → outcome; general and relation to the stem " + ChinaAsk.St(b.Stem));
            var T = b.T;
            for (int i = 0; i < 3; i++)
            {
                int gen = b.GenAt(T[i]), kin = b.Kin(T[i]);
                r.Card(book.Entry("Generals in the Three Transmissions", Gen[gen] + " in the " + PlaceWord[i], null),
                    GenGood[gen] ? Tone.Gold : Tone.Rose,
                    Cap(PlaceName[i]) + " transmission " + B(T[i])
                    + (b.IsEmpty(T[i]) ? " (空, empty)" : "")
                    + ", " + StrengthName[ChinaAsk.State(b.Ph(T[i]), b.Season)] + " — " + Gen[gen] + " " + GenName[gen]);
                r.Card(book.Entry("The Six Relatives in the Three Transmissions", RelKey[kin] + " in the " + PlaceWord[i], null), Tone.Azure,
                    Cap(PlaceName[i]) + " transmission " + B(T[i]) + " — " + RelKey[kin]);
            }

            if (T.Any(b.IsEmpty))
            {
                r.Card("Emptiness, Strength and Other Signs", book.Section("Emptiness, Strength and Other Signs"), Tone.Rose);
            }

            r.Head("Twelve heavenly generals", "each on its own branch of the heavenly board, counted from the Noble " + (b.Forward ? "forward" : "backward"));
            for (int k = 0; k < 12; k++)
            {
                int heaven = b.Forward ? M12(b.NobleH + k) : M12(b.NobleH - k);
                var placed = new List<string>();
                for (int i = 0; i < 4; i++) if (b.Up[i] == heaven) placed.Add("lesson " + (i + 1));
                for (int i = 0; i < 3; i++) if (T[i] == heaven) placed.Add(PlaceName[i] + " transmission");
                r.Card(book.Entry("The Twelve Heavenly Generals on", Gen[k] + " on " + B(heaven), null), GenGood[k] ? Tone.Gold : Tone.Rose,
                    Gen[k] + " " + GenName[k] + " on " + B(heaven) + " (over earthly " + B(b.Under(heaven)) + ")"
                    + (placed.Count > 0 ? " · " + string.Join(", ", placed.ToArray()) : ""));
            }

            r.Visual("Heaven over earth", () => Vis.Table(
                new[] { "Earth", "Heaven", "General", "Relation", "Strength", "Signs" }, Rows(b)));
            return r;
        }

        static string Cap(string s) { return char.ToUpper(s[0]) + s.Substring(1); }

        /// <summary>The readable name of a kind: its first word and the name between the quotes.</summary>
        static string KindName(string key)
        {
            int a = key.IndexOf('“'), b = key.IndexOf('”');
            if (a <= 0 || b <= a) return key;
            return key.Substring(0, key.IndexOf(' ')) + " " + key.Substring(a + 1, b - a - 1);
        }

        // --- selection of the kind ---------------------------------------

        static void Choose(Board b)
        {
            // Shift 0 and shift 6 are decided before the standard steps because on those boards
            // heaven coincides with or is opposite earth, and the usual steps do not give the
            // transmissions.
            if (b.S == 0)
            {
                FuYin(b);
                return;
            }
            if (b.S == 6)
            {
                // Standard already sets the transmissions and its own kinds; they are cleared so
                // that 返吟 is listed first and 无依 replaces the standard kind name.
                if (Standard(b)) // 返吟 with suppressions → 无依
                {
                    b.Kinds.Clear();
                    b.Kinds.Add("返吟");
                    b.Kinds.Add("无依");
                    b.Why.Insert(0, "Heaven opposite earth (s = 6) — 返吟; there are suppressions → the choice goes the usual way, kind 无依 “Without Support”");
                    return;
                }
                // 返吟 without suppressions → 无亲: the post horse of the day branch, then the
                // tops of lessons 3 and 1
                b.Init = Horse(b.DayB);
                b.Mid = b.Up[2];
                b.Last = b.Up[0];
                b.Kinds.Add("返吟");
                b.Kinds.Add("无亲");
                b.Why.Add("Heaven opposite earth (s = 6), no suppressions → initial = post horse of the branch " + B(b.DayB) + " = " + B(b.Init)
                    + "; middle = top of lesson 3, last = top of lesson 1 (无亲)");
                return;
            }
            // Every later branch here handles boards where Standard found neither a lesson
            // suppression nor a distant one.
            if (Standard(b)) return;

            if (b.Lodge == b.DayB)
            {
                // 八专: the stem lodges in the day branch
                b.Kinds.Add("八专");
                if (b.YangDay)
                {
                    b.Init = M12(b.Up[0] + 2);
                    b.Why.Add("A 八专 day, no suppressions, yang day: initial = top of lesson 1 + 2 = " + B(b.Init));
                }
                else
                {
                    b.Init = M12(b.Up[3] - 2);
                    b.Why.Add("A 八专 day, no suppressions, yin day: initial = top of lesson 4 − 2 = " + B(b.Init));
                }
                b.Mid = b.Up[0];
                b.Last = b.Up[0];
                b.Why.Add("middle = last = top of lesson 1 = " + B(b.Up[0]));
                return;
            }

            // Four distinct lessons with no suppression leads to the Ang Star; fewer lessons fall
            // through to 别责.
            if (b.Lessons >= 4)
            {
                // 昂星: the Ang Star — the initial taken from 酉
                b.Kinds.Add("昂星");
                if (b.YangDay)
                {
                    b.Init = b.H(9); // the heavenly 酉
                    b.Mid = b.Up[2];
                    b.Last = b.Up[0];
                    b.Kinds.Add("虎视");
                    b.Why.Add("No suppressions, four lessons → the Ang Star, yang day: initial = heaven over earthly 酉 = " + B(b.Init) + "; middle = top of lesson 3, last = top of lesson 1");
                }
                else
                {
                    b.Init = b.Under(9);
                    b.Mid = b.Up[0];
                    b.Last = b.Up[2];
                    b.Kinds.Add("冬蛇掩目");
                    b.Why.Add("No suppressions, four lessons → the Ang Star, yin day: initial = earth under heavenly 酉 = " + B(b.Init) + "; middle = top of lesson 1, last = top of lesson 3");
                }
                return;
            }

            b.Kinds.Add("别责");
            if (b.YangDay)
            {
                // The partner stem is five stems on, the one paired with this stem (甲 with 己, 乙
                // with 庚, and so on).
                int partner = (b.Stem + 5) % 10; // the partner stem
                b.Init = b.H(Lodge[partner]);
                b.Why.Add("No suppressions, three lessons → 别责, yang day: the partner stem " + ChinaAsk.St(partner) + " lodges in " + B(Lodge[partner]) + ", heaven over it = " + B(b.Init));
            }
            else
            {
                // DayB + 4 is the next branch of the day branch's triple union, stepping forward
                // (for example 子 → 辰).
                b.Init = M12(b.DayB + 4);
                b.Why.Add("No suppressions, three lessons → 别责, yin day: the branch of the triple union ahead of the day branch = " + B(b.DayB) + " + 4 = " + B(b.Init));
            }
            b.Mid = b.Up[0];
            b.Last = b.Up[0];
            b.Why.Add("middle = last = top of lesson 1 = " + B(b.Up[0]));
        }

        /// <summary>伏吟 — heaven coincides with earth (shift 0).</summary>
        static void FuYin(Board b)
        {
            b.Kinds.Add("伏吟");
            // exceptionally, two stems take a fixed branch as the initial:
            // 乙 day → 辰; 癸 day → 丑 (丑 suppresses 癸)
            if (b.Stem == 1)
            {
                b.Init = 4;
                b.Why.Add("Heaven coincides with earth (s = 0) — 伏吟; a 乙 day: 乙 suppresses 辰 in the first lesson → initial 辰");
            }
            else if (b.Stem == 9)
            {
                b.Init = 1;
                b.Why.Add("Heaven coincides with earth (s = 0) — 伏吟; a 癸 day: 丑 suppresses 癸 in the first lesson → initial 丑");
            }
            else if (b.YangDay)
            {
                b.Init = b.Up[0];
                b.Kinds.Add("自任");
                b.Why.Add("Heaven coincides with earth (s = 0) — 伏吟, yang day without suppressions → initial = top of lesson 1 = " + B(b.Init) + " (自任)");
            }
            else
            {
                b.Init = b.Up[2];
                b.Kinds.Add("自信");
                b.Why.Add("Heaven coincides with earth (s = 0) — 伏吟, yin day without suppressions → initial = top of lesson 3 = " + B(b.Init) + " (自信)");
            }

            // middle: the punishment of the initial; if it punishes itself, the other of the
            // tops of lessons 1 and 3 takes its place
            if (Punish[b.Init] == b.Init)
            {
                b.Mid = b.Init == b.Up[0] ? b.Up[2] : b.Up[0];
                b.Why.Add(B(b.Init) + " punishes itself → middle = the other of the pair of tops of lessons 1 and 3 = " + B(b.Mid));
            }
            else
            {
                b.Mid = Punish[b.Init];
                b.Why.Add(B(b.Init) + " punishes " + B(b.Mid) + " → middle " + B(b.Mid));
            }

            // last: likewise the punishment of the middle; if it closes on itself or on the
            // initial, 杜传 — the branch lying opposite the middle
            b.Last = Punish[b.Mid];
            // Looking up the punishment again can return the middle itself or go back to the
            // initial; either would repeat a transmission, so the branch opposite the middle
            // replaces it.
            if (b.Last == b.Mid || b.Last == b.Init)
            {
                b.Last = M12(b.Mid + 6);
                b.Kinds.Add("杜传");
                b.Why.Add("the punishment of the middle closes on itself → last = the branch opposite the middle = " + B(b.Last) + " (杜传)");
            }
            else b.Why.Add(B(b.Mid) + " punishes " + B(b.Last) + " → last " + B(b.Last));
        }

        /// <summary>
        /// The standard steps 贼克法. Robberies from below come before suppressions from above;
        /// one candidate → 重审 / 元首; several → those of the polarity of the day (知一);
        /// still several → 涉害 by depth, ties to the corner branches (见机), then the middle
        /// branches (察微), else 复等. With no suppression in the lessons, 遥克: the lesson
        /// tops suppressing the stem (蒿矢), else those suppressed by it (弹射).
        /// </summary>
        static bool Standard(Board b)
        {
            var zei = new List<int>();  // robbery from below (下贼上)
            var ke = new List<int>();   // suppression from above (上克下)
            for (int i = 0; i < 4; i++)
            {
                // Duplicates are dropped because two lessons with the same top count as one
                // candidate.
                if (b.Rel[i] == -1 && !zei.Contains(b.Up[i])) zei.Add(b.Up[i]);
                if (b.Rel[i] == 1 && !ke.Contains(b.Up[i])) ke.Add(b.Up[i]);
            }
            bool robbery = zei.Count > 0;

            // robberies from below first, else suppressions from above
            var set = robbery ? zei : ke;
            if (set.Count > 0)
            {
                string how = robbery ? "robbery from below" : "suppression from above";
                if (set.Count == 1)
                {
                    b.Init = set[0];
                    b.Kinds.Add(robbery ? "重审" : "元首");
                    b.Why.Add((robbery ? "One robbery from below" : "No robbery from below; one suppression from above")
                        + " → initial " + B(b.Init) + (robbery ? " — kind 重审 “Retrial”" : " — kind 元首 “The Head”"));
                }
                else
                {
                    // A branch is yang when its index is even; only candidates of the day's
                    // polarity survive here.
                    var same = set.Where(c => (c % 2 == 0) == b.YangDay).ToList();
                    string list = string.Join(" and ", set.Select(B).ToArray());
                    if (same.Count == 1)
                    {
                        b.Init = same[0];
                        b.Kinds.Add("知一");
                        b.Why.Add(set.Count + " candidates (" + how + "): " + list
                            + "; only " + B(b.Init) + " is of the same polarity as the stem " + ChinaAsk.St(b.Stem)
                            + " (" + (b.YangDay ? "yang" : "yin") + ") → 知一 (比用)");
                    }
                    else
                    {
                        // When no candidate has the day's polarity, the depth test runs on all
                        // candidates, otherwise only on the ones of that polarity.
                        var pool = same.Count >= 2 ? same : set;
                        b.Why.Add(set.Count + " candidates (" + how + "): " + list + "; of the same polarity: "
                            + (same.Count == 0 ? "none" : "" + same.Count) + " → 比用 does not decide → 涉害");

                        var depth = new Dictionary<int, int>();
                        b.Kinds.Add("涉害");
                        foreach (int c in pool)
                        {
                            string path;
                            depth[c] = Depth(b, c, robbery, out path);
                            b.Why.Add("  " + B(c) + " on " + B(b.Under(c)) + ": " + path + " … depth " + depth[c]);
                        }

                        int max = depth.Values.Max();
                        var deepest = pool.Where(c => depth[c] == max).ToList();
                        if (deepest.Count == 1)
                        {
                            b.Init = deepest[0];
                            b.Why.Add("Deepest is " + B(b.Init) + " → initial");
                        }
                        else
                        {
                            // the one standing on a corner branch 四孟 — 见机; on a middle branch 四仲 — 察微;
                            // otherwise 复等 — the lesson of the polarity of the day
                            var cornered = deepest.Where(c => Corner(b.Under(c))).ToList();
                            var middled = deepest.Where(c => Middle(b.Under(c))).ToList();
                            if (cornered.Count == 1)
                            {
                                b.Init = cornered[0];
                                b.Kinds.Add("见机");
                                b.Why.Add("Depth is equal; " + B(b.Init) + " stands on a corner branch → 见机");
                            }
                            else if (cornered.Count == 0 && middled.Count == 1)
                            {
                                b.Init = middled[0];
                                b.Kinds.Add("察微");
                                b.Why.Add("Depth is equal, no corners; " + B(b.Init) + " stands on a middle branch → 察微");
                            }
                            else
                            {
                                b.Init = b.YangDay ? b.Up[0] : b.Up[2]; // yang day — lesson 1, yin day — lesson 3
                                b.Kinds.Add("复等");
                                b.Why.Add("All equal → 复等: " + (b.YangDay ? "yang day — top of lesson 1 = " : "yin day — top of lesson 3 = ") + B(b.Init));
                            }
                        }
                    }
                }
                b.Mid = b.H(b.Init);
                b.Last = b.H(b.Mid);
                b.Why.Add("Initial " + B(b.Init) + "; middle = heaven over " + B(b.Init) + " = " + B(b.Mid) + "; last = heaven over " + B(b.Mid) + " = " + B(b.Last));
                return true;
            }

            // 遥克: no suppressions in the lessons — a distant suppression
            var suppressing = new List<int>(); // lesson tops suppressing the stem
            var suppressed = new List<int>();  // lesson tops suppressed by the stem
            // The loop starts at lesson 2 because lesson 1's bottom is the stem itself, and its
            // top was already tested against the stem in the lesson relations.
            for (int i = 1; i < 4; i++)
            {
                int up = b.Up[i], ph = b.Ph(up);
                if (ChinaAsk.Ke(ph, b.StemPh) && !suppressing.Contains(up)) suppressing.Add(up);
                if (ChinaAsk.Ke(b.StemPh, ph) && !suppressed.Contains(up)) suppressed.Add(up);
            }
            var far = suppressing.Count > 0 ? suppressing : suppressed;
            // Returning false tells Choose that the standard steps did not decide the board, so it
            // tries 八专, 昂星 or 别责.
            if (far.Count == 0) return false;
            b.Kinds.Add("遥克");
            b.Kinds.Add(suppressing.Count > 0 ? "蒿矢" : "弹射");
            // With several distant candidates the first of the day's polarity wins; if none has
            // that polarity, the first in lesson order is kept.
            int chosen = far[0];
            if (far.Count > 1)
            {
                var same = far.Where(c => (c % 2 == 0) == b.YangDay).ToList();
                if (same.Count > 0) chosen = same[0];
            }
            b.Init = chosen;
            b.Mid = b.H(b.Init);
            b.Last = b.H(b.Mid);
            b.Why.Add("No suppressions in the lessons → distant suppression: " + (suppressing.Count > 0 ? "lesson tops suppressing the stem " : "lesson tops suppressed by the stem ") + ChinaAsk.St(b.Stem)
                + " — " + string.Join(", ", far.Select(B).ToArray()) + (far.Count > 1 ? " (the one of the same polarity is taken)" : "")
                + " → " + (suppressing.Count > 0 ? "蒿矢" : "弹射") + ", initial " + B(b.Init));
            b.Why.Add("middle = heaven over " + B(b.Init) + " = " + B(b.Mid) + "; last = heaven over " + B(b.Mid) + " = " + B(b.Last));
            return true;
        }

        /// <summary>
        /// The depth of a candidate: from the earthly branch under it, step by step round to the
        /// candidate itself, every branch and every stem lodged there that strikes the candidate
        /// counts one. zei — a robbery from below, else a suppression from above.
        /// </summary>
        static int Depth(Board b, int c, bool zei, out string path)
        {
            int cp = b.Ph(c), d = 0;
            var sb = new System.Text.StringBuilder();
            int x = b.Under(c);
            // The walk starts on the earthly branch under the candidate and goes forward until it
            // reaches the candidate, at most twelve steps; stems lodged on each branch passed are
            // counted as well.
            for (int step = 0; step < 12; step++)
            {
                if (sb.Length > 0) sb.Append(" → ");
                sb.Append(B(x));
                if (Hit(b.Ph(x), cp, zei)) sb.Append("(" + (++d) + ")");
                for (int i = 0; i < 10; i++)
                {
                    if (Lodge[i] != x) continue;
                    sb.Append(", " + ChinaAsk.St(i) + " in " + B(x));
                    if (Hit(China.StemPhase(i), cp, zei)) sb.Append("(" + (++d) + ")");
                }
                if (x == c) break;
                x = M12(x + 1);
            }
            path = sb.ToString();
            return d;
        }

        /// <summary>Whether a point of the path strikes the candidate: it suppresses the candidate
        /// for a robbery from below, it is suppressed by it otherwise.</summary>
        static bool Hit(int item, int cand, bool zei) { return zei ? ChinaAsk.Ke(item, cand) : ChinaAsk.Ke(cand, item); }

        // --- the named forms ----------------------------------------------

        static List<string[]> Forms(Board b, Moment m)
        {
            var found = new List<string[]>(); // { key, why }
            int init = b.Init, mid = b.Mid, last = b.Last;
            int[] T = b.T; // 初中末
            int gi = b.GenAt(init), gm = b.GenAt(mid), gl = b.GenAt(last);
            var gens = new[] { gi, gm, gl };
            int lodge = b.Lodge, dayb = b.DayB;

            // forward the group 亥…辰, backward 巳…戌; the Noble stands somewhere in the group
            Func<int, int> step = x => b.Forward ? M12(x - b.NobleEarth) : M12(b.NobleEarth - x); // 0 = first of the group
            // The wonder depends on the decade: decade heads 0 and 10 give 丑, 20 and 30 give 子, 40
            // and 50 give 亥.
            int wonder = b.Head / 10 <= 1 ? 1 : (b.Head / 10 <= 3 ? 0 : 11); // 丑 子 亥 — 三奇, by the decade
            int dingHorse = M12(b.B0 + 3); // 丁 horse of the decade
            int horse = Horse(dayb);

            // 三光 The Three Lights — the stem, the day branch and the initial strong,
            // the transmissions carrying good generals
            if (b.StemStrong && b.Strong(dayb) && b.Strong(init))
            {
                if (gens.All(g => GenGood[g]))
                    found.Add(new[] { "三光", "the stem, the day branch and the initial are strong, the transmissions carry good generals" });
            }

            // 三阳 / 三阴: the stem and the branch ahead of the Noble going forward,
            // or behind him going backward
            if (b.Forward && Between(step(b.Lodge), 1, 5) && Between(step(dayb), 1, 5) && b.Strong(init))
                found.Add(new[] { "三阳", "the Noble goes forward, the stem and the branch stand ahead of him, the initial is strong" });
            if (!b.Forward && Between(step(b.Lodge), 7, 11) && Between(step(dayb), 7, 11)
                && (!b.Strong(init) || !GenGood[gi]))
                found.Add(new[] { "三阴", "the Noble goes backward, the stem and the branch stand behind him, the initial is weak or under a fierce general" });

            // 三奇 Three Wonders — the wonder of the decade in the transmissions
            if (T.Contains(wonder))
                found.Add(new[] { "三奇", "the wonder of the decade " + B(wonder) + " is in the transmissions" });

            // 六仪 Six Tricks — the initial is the branch of the head of the decade
            if (init == b.B0)
                found.Add(new[] { "六仪", "the initial is the head of the decade " + B(b.B0) });

            // 时泰 TIME IS RIGHT — the year and month branches in the transmissions with 青龙/六合,
            // the initial wealth or the stem's virtue
            if (T.Contains(b.YearB) && T.Contains(b.MonthB))
            {
                bool gentle = IsGen(b, b.YearB, 5, 3) || IsGen(b, b.MonthB, 5, 3);
                if (gentle && (b.Kin(init) == 3 || init == Virtue[b.Stem]))
                    found.Add(new[] { "时泰", "the year and month branches are in the transmissions with 青龙/六合, the initial is Wealth or Virtue" });
            }
            // 龙德 DRAGON VIRTUE — the year branch is the month general and the initial, with the Noble
            if (b.YearB == b.G && init == b.YearB && gi == 0)
                found.Add(new[] { "龙德", "the year branch = the month general, in the initial, with the Noble" });
            // 官爵 — the post horse 驿马, the seal 戌 and 太常 in the transmissions
            if (T.Contains(horse) && T.Contains(10) && gens.Contains(8))
                found.Add(new[] { "官爵", "the horse " + B(horse) + ", the seal 戌 and 太常 are in the transmissions" });
            // 富贵 High Rank and Wealth — a strong Noble in the initial over the stem or the branch
            if (gi == 0 && b.Strong(init) && (b.Under(init) == lodge || b.Under(init) == dayb))
                found.Add(new[] { "富贵", "a strong Noble in the initial over the stem or the branch" });
            // 轩盖 — 午 卯 子 in the first or seventh month
            if (init == 6 && mid == 3 && last == 0 && (b.MonthB == 2 || b.MonthB == 8))
                found.Add(new[] { "轩盖", "transmissions 午 卯 子 in the first or seventh month" });
            // 铸印 — 巳 戌 卯
            if (init == 5 && mid == 10 && last == 3)
                found.Add(new[] { "铸印", "transmissions 巳 戌 卯" });
            // 斫轮 — the initial 卯 on 申 (the lodge of 庚)
            if (init == 3 && b.Under(init) == 8)
                found.Add(new[] { "斫轮", "the initial 卯 over 申 (the lodge of 庚)" });
            // 引从 — the initial and the last on either side of the lodge of the stem or of the day branch
            foreach (int anchor in new[] { lodge, dayb }.Distinct())
                if ((init == M12(anchor - 1) && last == M12(anchor + 1)) || (init == M12(anchor + 1) && last == M12(anchor - 1)))
                {
                    found.Add(new[] { "引从", "the initial and the last stand on either side of " + B(anchor) });
                    break;
                }
            // 亨通 THROUGHOUT — the three acts generate one another and the last feeds the stem
            if (ChinaAsk.Gen(b.Ph(init), b.Ph(mid)) && ChinaAsk.Gen(b.Ph(mid), b.Ph(last)) && ChinaAsk.Gen(b.Ph(last), b.StemPh))
                found.Add(new[] { "亨通", "the transmissions generate one another and the last feeds the stem" });
            // 繁昌 INCREASING POPULARITY — the tops of lessons 1 and 3 in union, stem and branch strong
            if (Union6(b.Up[0]) == b.Up[2] && b.StemStrong && b.Strong(dayb))
                found.Add(new[] { "繁昌", "the tops of lessons 1 and 3 are in union, the stem and the branch are strong" });
            // 荣华 — the Noble and the post horse 驿马 or 禄 over the stem, the branch or in the transmissions
            var roads = new HashSet<int> { b.Up[0], b.Up[2], init, mid, last };
            if (roads.Contains(b.NobleH) && (roads.Contains(horse) || roads.Contains(Salary[b.Stem])))
                found.Add(new[] { "荣华", "the Noble and the " + (roads.Contains(horse) ? "post horse" : "salary") + " over the stem, the branch or in the transmissions" });
            // 德庆 — the virtue 德 of the stem in the initial
            if (init == Virtue[b.Stem])
                found.Add(new[] { "德庆", "the Virtue of the stem " + B(init) + " is in the initial" });
            // 合欢 JOY — the transmissions carry unions (the triple union or the six unions)
            bool cross = T.Distinct().Count() == 3 && T.All(x => x % 4 == init % 4); // the triple union of the initial
            if (cross || Union6(init) == mid || Union6(mid) == last || Union6(init) == last || Union6(b.Up[0]) == b.Up[2])
                if (gens.Contains(3) || gens.Contains(11)) // 六合 or 天后 in the transmissions
                    found.Add(new[] { "合欢", "unions in the lessons and transmissions, with 六合 or 天后 on them" });
            // 和美 GREAT JOY — the unions cross between the stem and the branch
            if (Union6(lodge) == b.Up[2] && Union6(dayb) == b.Up[0])
                found.Add(new[] { "和美", "a cross of unions between the stem and the branch" });
            // 斩关 — 辰 or 戌 over the lodge of the stem or the day branch comes out as the initial
            if ((init == 4 || init == 10) && (b.Under(init) == lodge || b.Under(init) == dayb))
                found.Add(new[] { "斩关", B(init) + " stands over " + (b.Under(init) == dayb ? "the day branch " : "the lodge of the stem ") + B(b.Under(init)) + " and comes out as the initial" });
            // 闭口 MOUTH IS CLOSED — the last branch of the decade over the first and in the initial,
            // or 玄武 on the head of the decade
            int closer = M12(b.B0 + 9);
            if ((b.H(b.B0) == closer && init == closer) || b.GenAt(b.B0) == 9)
                found.Add(new[] { "闭口", (b.GenAt(b.B0) == 9 ? "the head of the decade " + B(b.B0) + " carries 玄武" : "the last branch of the decade is over the first and in the initial") });
            // 游子 — only earth branches in the transmissions, among them the 丁 horse
            if (T.All(EarthB) && T.Contains(dingHorse))
                found.Add(new[] { "游子", "the transmissions are earth branches, among them the 丁 horse " + B(dingHorse) });
            // 三交 — the day, the hour and the transmissions are the middles of seasons
            if (Middle(dayb) && Middle(b.HourB) && Middle(b.Up[2]) && init == b.Up[2] && T.All(Middle))
                found.Add(new[] { "三交", "the day, the hour and the transmissions are middles of seasons" });

            // 乱首 — the day branch has met the stem and suppresses it
            int dayph = b.Ph(dayb), stemph = b.StemPh;
            if ((b.Up[0] == dayb || b.Up[2] == lodge) && ChinaAsk.Ke(dayph, stemph))
                found.Add(new[] { "乱首", "the day branch has met the stem and suppresses it" });
            // 赘婿 — the stem has met the day branch and suppresses it
            if ((b.Up[2] == lodge || b.Up[0] == dayb) && ChinaAsk.Ke(stemph, dayph))
                found.Add(new[] { "赘婿", "the stem has met the day branch and suppresses it" });
            // 冲破 — the initial opposite the year, the month or the day branch
            foreach (int z in new[] { b.YearB, b.MonthB, dayb })
                if (init == M12(z + 6)) { found.Add(new[] { "冲破", "the initial " + B(init) + " is opposite " + B(z) }); break; }
            // 狡童 THE CUNNING COLTS — 六合 in the initial, 天后 in the last
            if (gi == 3 && gl == 11) found.Add(new[] { "狡童", "the initial with 六合, the last with 天后" });
            // 泆女 THE WANTON WOMEN 淫泆 — the reverse
            if (gi == 11 && gl == 3) found.Add(new[] { "泆女", "the initial with 天后, the last with 六合" });
            // 芜淫 — incomplete lessons; the lessons strike the stem and the branch crosswise
            bool crossover = ChinaAsk.Ke(b.Ph(b.Up[0]), dayph) && ChinaAsk.Ke(b.Ph(b.Up[2]), stemph);
            if (crossover && b.Lessons < 4)
                found.Add(new[] { "芜淫", "the lessons are incomplete, the stem and the branch strike each other crosswise" });
            // 解离 TO PART — the branch over the stem suppressing the day branch and the branch over
            // the day branch suppressing the stem
            if (crossover)
                found.Add(new[] { "解离", "the branch over the stem suppresses the day branch, the branch over the branch suppresses the stem" });
            // 孤寡 — the initial is one of the empty branches
            if (b.IsEmpty(init)) found.Add(new[] { "孤寡", "the initial " + B(init) + " is empty in the decade" });
            // 度厄 / 无禄 / 绝嗣 — by the count of suppressions and robberies in the lessons
            int sup = b.Rel.Count(x => x == 1), rob = b.Rel.Count(x => x == -1);
            if (sup == 3 || rob == 3) found.Add(new[] { "度厄", "three lessons have " + (sup == 3 ? "suppression from above" : "robbery from below") });
            if (sup == 4) found.Add(new[] { "无禄", "all four lessons are suppression from above" });
            if (rob == 4) found.Add(new[] { "绝嗣", "all four lessons are robbery from below" });
            // 迍福 TRIAL AND FAVOUR — the initial and the last differ in good and fierce generals
            if (GenGood[gi] != GenGood[gl])
                found.Add(new[] { "迍福", "the initial with " + Gen[gi] + ", the last with " + Gen[gl] });
            // 侵害 — the initial is in harm with the lodge of the stem or the day branch
            if (Harm6(init) == lodge || Harm6(init) == dayb)
                found.Add(new[] { "侵害", "the initial " + B(init) + " is in harm with " + B(Harm6(init)) });
            // 刑伤 — the initial punishes the lodge of the stem or the day branch, or the
            // course is a chain of punishments
            if (Punish[init] == lodge || Punish[init] == dayb || (init != mid && Punish[init] == mid && Punish[mid] == last))
                found.Add(new[] { "刑伤", Punish[init] == lodge || Punish[init] == dayb ? "the initial " + B(init) + " punishes " + B(Punish[init])
                    : "the transmissions form a chain of punishments" });
            // 天祸 / 天寇 — the Sun crosses a season mark on this day
            string alarm = HeavenAlarm(b, m);
            if (alarm != null) found.Add(new[] { alarm, alarm == "天祸" ? "the day a season begins, today over yesterday" : "a day of equinox or solstice, today over yesterday" });
            // 天狱 THE HEAVEN'S GAOL — 辰 on the place of Birth of the stem, the initial is weak
            // or is the tomb of the stem
            if (b.H(Birth[b.StemPh]) == 4 && (!b.Strong(init) || init == Tomb[b.StemPh]))
                found.Add(new[] { "天狱", "辰 over the place of Birth of the stem, the initial is weak or is its tomb" });
            // 死奇 — 辰 stands over the day stem or comes out as the initial
            if (b.Up[0] == 4 || init == 4)
                found.Add(new[] { "死奇", (b.Up[0] == 4 ? "辰 stands over the day stem" : "辰 comes out as the initial") });
            // 龙战 — the day, the hour and the initial on the gates 卯/酉
            if ((dayb == 3 || dayb == 9) && (b.HourB == 3 || b.HourB == 9) && (init == 3 || init == 9))
                found.Add(new[] { "龙战", "the day, the hour and the initial on the gates 卯/酉" });
            // 励德 — the Noble on the gates, the stem and the branch beside him
            if ((b.NobleEarth == 3 || b.NobleEarth == 9) && Near(lodge, b.NobleEarth) && Near(dayb, b.NobleEarth))
                found.Add(new[] { "励德", "the Noble on the gates, the stem and the branch beside him" });
            // 盘珠 THE PEARLS IN ROW — the transmissions are lesson tops and the branches of year,
            // month, day and hour all stand in the lessons
            var pillars = new HashSet<int>(b.Up.Concat(b.LowB));
            if (T.All(x => b.Up.Contains(x)) && new[] { b.YearB, b.MonthB, dayb, b.HourB }.All(pillars.Contains))
                found.Add(new[] { "盘珠", "the transmissions and the branches of year, month, day and hour are all in the lessons" });
            // 曲直 / 炎上 / 稼穑 / 从革 / 润下 by transmissions
            if (SameSet(T, 11, 3, 7)) found.Add(new[] { "曲直", "transmissions 亥 卯 未" });
            if (SameSet(T, 2, 6, 10)) found.Add(new[] { "炎上", "transmissions 寅 午 戌" });
            if (T.All(EarthB)) found.Add(new[] { "稼穑", "all transmissions are earth branches" });
            if (SameSet(T, 5, 9, 1)) found.Add(new[] { "从革", "transmissions 巳 酉 丑" });
            if (SameSet(T, 8, 0, 4)) found.Add(new[] { "润下", "transmissions 申 子 辰" });
            // 玄胎 — corner branches 四孟 only
            if (T.All(Corner)) found.Add(new[] { "玄胎", "all transmissions are corner branches" });
            // 连茹/间传 — by steps of one or two along the cycle
            if ((mid == M12(init + 1) && last == M12(mid + 1)) || (mid == M12(init - 1) && last == M12(mid - 1)))
                found.Add(new[] { "连茹", mid == M12(init + 1) ? "transmissions in a row forward (进茹)" : "transmissions in a row backward (退茹)" });
            if ((mid == M12(init + 2) && last == M12(mid + 2)) || (mid == M12(init - 2) && last == M12(mid - 2)))
                found.Add(new[] { "间传", "transmissions " + B(init) + " " + B(mid) + " " + B(last) + " by steps of two" });
            // 六纯 THE SIX PURITIES — all lesson tops and transmissions of one polarity
            if (b.Up.Concat(T).All(x => x % 2 == b.Up[0] % 2))
                found.Add(new[] { "六纯", "all lesson tops and transmissions are " + (b.Up[0] % 2 == 0 ? "yang" : "yin") });
            // 九丑 — days 乙卯 乙酉 己卯 己酉 辛卯 辛酉 戊子 戊午 壬子 壬午, with 丑 over the day branch
            if (new[] { 51, 21, 15, 45, 27, 57, 24, 54, 48, 18 }.Contains(b.DayIdx) && b.Up[2] == 1)
                found.Add(new[] { "九丑", "day " + China.GanZhi(b.DayIdx) + ", 丑 over the day branch" });
            // 天网 — the hour and the initial suppress the stem
            if (ChinaAsk.Ke(b.Ph(b.HourB), stemph) && ChinaAsk.Ke(b.Ph(init), stemph))
                found.Add(new[] { "天网", "the hour " + B(b.HourB) + " and the initial " + B(init) + " suppress the stem" });
            // 帷薄不修 — 八专 with 六合 and 天后 or 太阴 in the transmissions
            if (b.Kinds.Contains("八专") && gens.Contains(3) && (gens.Contains(11) || gens.Contains(10)))
                found.Add(new[] { "帷薄不修", "八专, with 六合 and 天后 or 太阴 in the transmissions" });

            return found;
        }

        static bool Between(int v, int a, int b) { return v >= a && v <= b; }

        /// <summary>One place on the ring of twelve of the other.</summary>
        static bool Near(int a, int b) { int d = M12(a - b); return d <= 1 || d >= 11; }

        /// <summary>Whether the general of the branch in the heaven is one of the given.</summary>
        static bool IsGen(Board b, int heaven, params int[] g) { return g.Contains(b.GenAt(heaven)); }

        /// <summary>Three different branches — exactly these three.</summary>
        static bool SameSet(int[] t, int a, int b, int c)
        {
            return t.Distinct().Count() == 3 && t.Contains(a) && t.Contains(b) && t.Contains(c);
        }

        /// <summary>
        /// 天祸 and 天寇: the Sun crosses a multiple of 45° between this midnight and the next,
        /// and the heaven over the lodge or the branch of the previous day falls on the lodge of
        /// the stem or on the day branch. 45°, 135°, 225°, 315° — the beginnings of the seasons
        /// (天祸); 0°, 90°, 180°, 270° — the equinoxes and solstices (天寇).
        /// </summary>
        static string HeavenAlarm(Board b, Moment m)
        {
            DateTime d = m.Local.Date;
            // j0 is local midnight expressed in UT: the zone offset in hours is taken off as a
            // fraction of a day.
            double j0 = Ephemeris.JD(d.Year, d.Month, d.Day, 0d) - m.Zone / 24d;
            double today = Ephemeris.Sun(j0), tomorrow = Ephemeris.Sun(j0 + 1d);
            // Each 45° of solar longitude is one bucket; a different bucket at the next midnight
            // means a mark was crossed during the day. Example: 44.7° and 45.6° give buckets 0 and
            // 1, so the mark is 45°.
            int i0 = (int)(today / 45d), i1 = (int)(tomorrow / 45d);
            if (i0 == i1) return null;           // no mark crossed this day
            int milestone = (i1 * 45) % 360;
            int prev = China.Mod(b.DayIdx - 1, 60); // the previous day of the cycle
            int lodge = Lodge[prev % 10];        // the lodge of its stem
            int db = prev % 12;                  // its branch
            var cands = new[] { b.H(lodge), b.H(db) };
            if (!cands.Contains(b.Lodge) && !cands.Contains(b.DayB)) return null;
            // Marks at 45°, 135°, 225° and 315° give a remainder of 45 mod 90 and begin seasons;
            // marks at multiples of 90° are equinoxes and solstices.
            return milestone % 90 == 45 ? "天祸" : "天寇";
        }

        // --- the calculation ----------------------------------------------

        /// <summary>The visible arithmetic of the board: the day, the shift, the lessons, the kind,
        /// the generals, the relations and the strengths.</summary>
        static string Calc(Board b, Moment m, double sun)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine(m.ToString());

            // the day
            int jdn = (int)Math.Floor(Ephemeris.JD(m.Local.Year, m.Local.Month, m.Local.Day, 12d))
                + (m.Local.Hour >= 23 ? 1 : 0);
            sb.AppendLine("Step 1. Day pillar" + (m.Local.Hour >= 23 ? " (after 23:00 — already the next day)" : "") + ": JDN " + jdn
                + "; (" + jdn + " + 49) mod 60 = " + b.DayIdx + " → " + China.GanZhi(b.DayIdx) + ".");
            sb.AppendLine("  Hour " + m.Local.ToString("HH:mm") + " → " + B(b.HourB)
                + " (index " + b.HourB + "). " + (b.DayTime ? "Day board." : "Night board."));

            // the general and the shift
            sb.AppendLine("Step 2. Sun " + Zodiac.Short(sun) + " → month general " + B(b.G) + " " + MonthGen[b.G] + " (index " + b.G + ").");
            sb.AppendLine("Step 3. Shift s = (" + b.G + " − " + b.HourB + ") mod 12 = " + b.S + ". Heaven over earth:");
            sb.AppendLine("  " + string.Join(" ", Enumerable.Range(0, 12).Select(x => B(x) + "←" + B(b.H(x))).ToArray()));

            // the lessons
            sb.AppendLine("Step 4. Stem " + ChinaAsk.St(b.Stem) + " lodges in " + B(b.Lodge) + ".");
            for (int i = 0; i < 4; i++)
            {
                string lo = i == 0 ? ChinaAsk.St(b.Stem) : B(b.LowB[i]);
                string how = b.Rel[i] == 1 ? "suppression from above" : b.Rel[i] == -1 ? "robbery from below"
                    : ChinaAsk.Gen(b.Ph(b.Up[i]), b.LowPh[i]) || ChinaAsk.Gen(b.LowPh[i], b.Ph(b.Up[i])) ? "generation, no suppression" : "no suppression";
                sb.AppendLine("  lesson " + (i + 1) + ": " + B(b.Up[i]) + "/" + lo + "  " + China.Phases[b.Ph(b.Up[i])]
                    + " over " + PhaseName(b.LowPh[i]) + " — " + how);
            }
            if (b.Lessons < 4)
                sb.AppendLine("  Distinct lessons: " + b.Lessons + " — the lessons are incomplete (不备).");

            // the kind
            sb.AppendLine("Step 5.");
            foreach (string why in b.Why) sb.AppendLine("  " + why);

            // the generals
            sb.AppendLine("Step 6. " + (b.DayTime ? "Day" : "Night") + "; stem " + ChinaAsk.St(b.Stem) + " → " + (b.DayTime ? "day" : "night") + " Noble " + B(b.NobleH) + ".");
            sb.AppendLine("  " + B(b.NobleH) + " stands over earthly " + B(b.NobleEarth)
                + " → " + (b.Forward ? "in the group 亥…辰 → the generals go forward." : "in the group 巳…戌 → the generals go backward."));
            sb.AppendLine("  " + string.Join(" ", Enumerable.Range(0, 12)
                .Select(k => B(b.Forward ? b.NobleH + k : b.NobleH - k) + Gen[k]).ToArray()));

            // the decade and the board
            sb.AppendLine("Step 7. Day " + China.GanZhi(b.DayIdx) + " — index " + b.DayIdx + ", head of the decade " + China.GanZhi(b.Head) + " (" + b.Head + "), branch of the head " + B(b.B0) + " (" + b.B0 + "):");
            sb.AppendLine("  empty are " + B(b.Empty[0]) + " and " + B(b.Empty[1]) + ". The 丁 horse of the decade — " + B(M12(b.B0 + 3)) + ".");
            sb.AppendLine("Step 8. Relation to " + ChinaAsk.St(b.Stem) + " (" + China.Phases[b.StemPh] + " " + (b.YangDay ? "yang" : "yin") + "):");
            foreach (int t in b.T)
                sb.AppendLine("  " + B(t) + " " + China.Phases[b.Ph(t)] + " " + (t % 2 == 0 ? "yang" : "yin") + " → " + RelKey[b.Kin(t)]
                    + (b.IsEmpty(t) ? " (空)" : "") + (t == Birth[b.StemPh] ? "; 长生 of the stem" : "") + (t == Tomb[b.StemPh] ? "; tomb of the stem" : ""));

            // generals on the lessons and transmissions, strengths by the month
            sb.AppendLine("Step 9. Lessons with generals: "
                + string.Join(", ", Enumerable.Range(0, 4).Select(i => B(b.Up[i]) + Gen[b.GenAt(b.Up[i])] + " / " + (i == 0 ? ChinaAsk.St(b.Stem) : B(b.LowB[i]))).ToArray())
                + ".");
            sb.AppendLine("  Transmissions: "
                + string.Join(" → ", b.T.Select(x => B(x) + " " + Gen[b.GenAt(x)] + " " + RelKey[b.Kin(x)].Split(' ')[0] + (b.IsEmpty(x) ? " (空)" : "")).ToArray())
                + ".");
            sb.AppendLine("Step 10. Month " + B(b.MonthB) + ": "
                + string.Join(", ", Enumerable.Range(0, 5).Select(e => China.Phases[e] + " — " + StrengthName[ChinaAsk.State(e, b.Season)].Split(' ')[0]).ToArray()) + ".");
            sb.AppendLine("  Stem " + ChinaAsk.St(b.Stem) + " — " + StrengthName[ChinaAsk.State(b.StemPh, b.Season)]
                + "; initial " + B(b.Init) + " — " + StrengthName[ChinaAsk.State(b.Ph(b.Init), b.Season)] + ".");
            sb.Append("  Salary of " + ChinaAsk.St(b.Stem) + " — " + B(Salary[b.Stem]) + " (with " + Gen[b.GenAt(Salary[b.Stem])] + " on it); "
                + "Virtue — " + B(Virtue[b.Stem]) + "; post horse of " + B(b.DayB) + " — " + B(Horse(b.DayB)) + "; year " + B(b.YearB) + ".");
            return sb.ToString();
        }

        static string PhaseName(int ph) { return PhaseNames[ph]; }

        /// <summary>The rows of the board, for the table picture.</summary>
        static List<string[]> Rows(Board b)
        {
            var rows = new List<string[]>();
            for (int k = 0; k < 12; k++)
            {
                int h = b.H(k);
                var notes = new List<string>();
                if (k == b.Lodge) notes.Add("lodge of " + ChinaAsk.St(b.Stem));
                if (k == b.DayB) notes.Add("day branch");
                if (k == b.HourB) notes.Add("hour");
                if (h == b.G) notes.Add("month general");
                if (b.IsEmpty(h)) notes.Add("空");
                int tk = Array.IndexOf(b.T, h);
                if (tk >= 0) notes.Add(PlaceName[tk] + " transmission");
                if (h == Horse(b.DayB)) notes.Add("post horse");
                if (h == Salary[b.Stem]) notes.Add("禄");
                rows.Add(new[] { B(k) + " " + China.BranchPinyin[k], B(h), Gen[b.GenAt(h)] + " " + GenName[b.GenAt(h)],
                    RelKey[b.Kin(h)], StrengthName[ChinaAsk.State(b.Ph(h), b.Season)], string.Join(", ", notes.ToArray()) });
            }
            return rows;
        }

        // --- the picture: the earthly-and-heavenly board ------------------

        static FrameworkElement Draw(Board b)
        {
            const double w = 560, height = 800;
            var c = Schemes.New(w, height);
            double cx = w / 2, cy = 272;

            Schemes.Title(c, cx, 2, "式盘 — earth, heaven and the twelve generals");
            double r0 = 58, r1 = 118, r2 = 176, r3 = 250; // earth in, heaven, generals, out

            for (int k = 0; k < 12; k++)
            {
                // branch k occupies the 30° sector centred on its bearing (子 at 90°, the bottom)
                double a0 = 90 + 30 * k - 15, a1 = a0 + 30;
                int h = b.H(k);
                // the earthly sector: the lodge, the day branch and the hour azure, the rest dim
                Color tint = k == b.Lodge || k == b.DayB || k == b.HourB ? Schemes.Azure : Schemes.Dim;
                bool marked = k == b.Lodge || k == b.DayB || k == b.HourB;
                Ring(c, cx, cy, r0, r1, a0, a1, Color.FromArgb(marked ? (byte)64 : (byte)18, tint.R, tint.G, tint.B));
                // the heavenly sector: the month general gold, transmissions rose, the rest dim
                Color heaven = h == b.G ? Schemes.Gold : (Array.IndexOf(b.T, h) >= 0 ? Schemes.Rose : Schemes.Dim);
                Ring(c, cx, cy, r1, r2, a0, a1, Color.FromArgb(h == b.G || Array.IndexOf(b.T, h) >= 0 ? (byte)68 : (byte)18, heaven.R, heaven.G, heaven.B));
                int gen = b.GenAt(h);
                Color gc = GenGood[gen] ? Schemes.Gold : Schemes.Rose;
                Ring(c, cx, cy, r2, r3, a0, a1, Color.FromArgb(22, gc.R, gc.G, gc.B));
            }
            Schemes.Ring(c, cx, cy, r0, Schemes.Hair, 1.2);
            Schemes.Ring(c, cx, cy, r1, Schemes.Hair, 1.2);
            Schemes.Ring(c, cx, cy, r2, Schemes.Hair, 1.2);
            Schemes.Ring(c, cx, cy, r3, Schemes.Gold, 1.4);
            for (int k = 0; k < 12; k++)
            {
                double a = (90 + 30 * k - 15) * Math.PI / 180;
                Schemes.Line(c, cx + r0 * Math.Cos(a), cy + r0 * Math.Sin(a), cx + r3 * Math.Cos(a), cy + r3 * Math.Sin(a), Schemes.Hair, 0.8, false);
            }

            // the labels: earthly and heavenly branch, the general
            for (int k = 0; k < 12; k++)
            {
                double a = (90 + 30 * k) * Math.PI / 180;
                double cos = Math.Cos(a), sin = Math.Sin(a);
                int h = b.H(k);
                int gen = b.GenAt(h);
                bool marked = k == b.Lodge || k == b.DayB || k == b.HourB;
                Schemes.T(c, cx + (r0 + r1) / 2 * cos, cy + (r0 + r1) / 2 * sin - 14, B(k), 20, marked ? Schemes.Azure : Schemes.Ink, true, marked);
                int tk = Array.IndexOf(b.T, h);
                Schemes.T(c, cx + (r1 + r2) / 2 * cos, cy + (r1 + r2) / 2 * sin - 16, B(h), 24,
                    h == b.G ? Schemes.Gold : (tk >= 0 ? Schemes.Rose : Schemes.Ink), true, true);
                if (b.IsEmpty(h))
                    Schemes.T(c, cx + (r1 + r2) / 2 * cos + 17, cy + (r1 + r2) / 2 * sin - 2, "空", 11, Schemes.Rose, true, false);
                double rm = (r2 + r3) / 2;
                Schemes.T(c, cx + rm * cos, cy + rm * sin - 19, Gen[gen], 17, GenGood[gen] ? Schemes.Gold : Schemes.Rose, true, gen == 0);
                Schemes.T(c, cx + rm * cos, cy + rm * sin + 2, Short(GenName[gen]), 10, Schemes.Dim, true, false);
            }

            // the centre: the day, the hour, the shift
            Schemes.Disk(c, cx, cy, r0 - 6, Schemes.Gold, false);
            Schemes.T(c, cx, cy - 26, China.GanZhi(b.DayIdx), 20, Schemes.Gold, true, true);
            Schemes.T(c, cx, cy + 1, "hour " + B(b.HourB), 13, Schemes.Ink, true, false);
            Schemes.T(c, cx, cy + 18, "s = +" + b.S, 12, Schemes.Dim, true, false);
            Schemes.T(c, cx, cy + r3 + 6, "inside — earth (子 at the bottom, 午 at the top), middle ring — heaven, outside — the generals", 11, Schemes.Dim, true, false);

            // the lessons and the transmissions below the board
            double by = 584;
            Schemes.T(c, 150, by - 20, "四课 — four lessons", 13, Schemes.Gold, true, true);
            for (int i = 0; i < 4; i++)
            {
                // Lessons are laid out right to left, lesson 1 at x = 255 and lesson 4 at x = 45,
                // the traditional order for reading them.
                double x = 255 - i * 70;
                bool bad = b.Rel[i] != 0;
                Schemes.Box(c, x - 30, by, 60, 150, bad ? Schemes.Rose : Schemes.Azure, Schemes.Hair, false);
                int gen = b.GenAt(b.Up[i]);
                Schemes.T(c, x, by + 6, Gen[gen], 15, GenGood[gen] ? Schemes.Gold : Schemes.Rose, true, false);
                Schemes.T(c, x, by + 28, B(b.Up[i]), 28, Schemes.Gold, true, true);
                Schemes.Line(c, x - 20, by + 70, x + 20, by + 70, Schemes.Ink, 1.2, false);
                Schemes.T(c, x, by + 76, i == 0 ? ChinaAsk.St(b.Stem) : B(b.LowB[i]), 26, Schemes.Ink, true, false);
                Schemes.T(c, x, by + 116, b.Rel[i] == 1 ? "克 from above" : b.Rel[i] == -1 ? "贼 from below" : "lesson " + (i + 1), 11, bad ? Schemes.Rose : Schemes.Dim, true, false);
            }
            Schemes.T(c, 425, by - 20, "三传 — three transmissions", 13, Schemes.Gold, true, true);
            string[] pl = { "initial", "middle", "last" };
            var T = b.T;
            for (int i = 0; i < 3; i++)
            {
                // The vertical position of each transmission box starts from the same top as the
                // lessons (by), 52 pixels apart.
                double y = by + i * 52;
                int gen = b.GenAt(T[i]);
                Schemes.Box(c, 318, y, 214, 46, i == 0 ? Schemes.Gold : Schemes.Azure, Schemes.Hair, i == 0);
                Schemes.T(c, 344, y + 5, B(T[i]), 26, b.IsEmpty(T[i]) ? Schemes.Dim : Schemes.Gold, true, true);
                if (b.IsEmpty(T[i])) Schemes.T(c, 366, y + 4, "空", 11, Schemes.Rose, true, false);
                Schemes.T(c, 376, y + 5, Gen[gen] + " · " + RelKey[b.Kin(T[i])].Split(' ')[0], 15, GenGood[gen] ? Schemes.Gold : Schemes.Rose, false, false);
                Schemes.T(c, 376, y + 25, pl[i] + " · " + RelKey[b.Kin(T[i])].Split(' ')[1].ToLower(), 11, Schemes.Dim, false, false);
            }

            Schemes.T(c, cx, height - 50, b.Kinds.Count > 0 ? "Kind: " + string.Join(" · ", b.Kinds.ToArray()) : "", 15, Schemes.Gold, true, true);
            Schemes.T(c, cx, height - 26, "Noble " + B(b.NobleH) + " (" + (b.DayTime ? "day" : "night") + "), " + (b.Forward ? "forward" : "backward")
                + " · empty " + B(b.Empty[0]) + B(b.Empty[1]), 12, Schemes.Dim, true, false);
            return c;
        }

        static string Short(string s) { var p = s.Split(' '); return p[p.Length - 1]; }

        /// <summary>An annular sector between two radii and two bearings.</summary>
        static void Ring(Canvas c, double cx, double cy, double r1, double r2, double a0, double a1, Color fill)
        {
            Func<double, double, Point> at = (r, a) => new Point(cx + r * Math.Cos(a * Math.PI / 180), cy + r * Math.Sin(a * Math.PI / 180));
            var f = new PathFigure { StartPoint = at(r1, a0), IsClosed = true };
            f.Segments.Add(new LineSegment(at(r2, a0), false));
            f.Segments.Add(new ArcSegment(at(r2, a1), new Size(r2, r2), 0, false, SweepDirection.Clockwise, false));
            f.Segments.Add(new LineSegment(at(r1, a1), false));
            f.Segments.Add(new ArcSegment(at(r1, a0), new Size(r1, r1), 0, false, SweepDirection.Counterclockwise, false));
            var g = new PathGeometry();
            g.Figures.Add(f);
            c.Children.Add(new Path { Data = g, Fill = new SolidColorBrush(fill) });
        }

        // --- the board ----------------------------------------------------

        sealed class Board
        {
            public int DayIdx, Stem, DayB, HourB, G, S, MonthB, YearB, Sign, Season;
            public bool YangDay, DayTime, Forward;

            /// <summary>Heaven over the earthly branch x.</summary>
            public int H(int x) { return M12(x + S); }
            /// <summary>Earth under the heavenly branch y.</summary>
            public int Under(int y) { return M12(y - S); }

            public int StemPh { get { return China.StemPhase(Stem); } }
            public int Ph(int b) { return China.BranchPhase[M12(b)]; }

            /// <summary>The general on a heavenly branch, counted from the Noble in his direction.</summary>
            public int GenAt(int heaven) { return Forward ? M12(heaven - NobleH) : M12(NobleH - heaven); }
            public int Lodge { get { return DaLiuRen.Lodge[Stem]; } }
            /// <summary>
            /// State 0 and 1 are flourishing and rising, the two states counted as strong.
            /// </summary>
            public bool Strong(int b) { return ChinaAsk.State(Ph(b), Season) <= 1; }
            public bool StemStrong { get { return ChinaAsk.State(StemPh, Season) <= 1; } }

            public int NobleH, NobleEarth, Head, B0;
            public int[] Up = new int[4], LowB = new int[4], LowPh = new int[4], Rel = new int[4];
            public int Lessons;
            public int Init, Mid, Last;
            public int[] T { get { return new[] { Init, Mid, Last }; } }
            public bool IsEmpty(int b) { return b == Empty[0] || b == Empty[1]; }
            public int[] Empty = new int[2];
            public List<string> Kinds = new List<string>();
            public List<string> Why = new List<string>();

            /// <summary>Kin of a branch to the stem, as an index of RelKey: 父母 兄弟 子孙 妻财 官 鬼.</summary>
            public int Kin(int b)
            {
                int s = StemPh, p = Ph(b);
                if (p == s) return 1; // 兄弟
                if (ChinaAsk.Gen(s, p)) return 2; // 子孙
                if (ChinaAsk.Ke(s, p)) return 3; // 妻财
                if (ChinaAsk.Gen(p, s)) return 0; // 父母
                // Only suppression of the stem is left here; a branch of the other polarity is 官
                // and one of the same polarity is 鬼.
                return (b % 2 == 0) != (Stem % 2 == 0) ? 4 : 5; // 官 if the polarity differs, else 鬼
            }
        }
    }
}
