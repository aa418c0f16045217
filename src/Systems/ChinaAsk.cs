/*
 * Supplies the inputs and helpers for a Chinese-style board cast either at birth or at the moment
 * a question was asked. A choice field sets the mode and IsAsk tests it. In question mode,
 * AskLocal and AskMoment read the question date, hour, zone and longitude from a Profile, build a
 * Moment from them, and throw NeedInput on any entry that cannot be read. The five-phase helpers
 * map earthly branches to seasons and rate how strong a phase is in a season. The book helpers
 * scan a Book's blocks under one H3 heading to pull out definitions, paragraphs and tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Astrograph.Core;

namespace Astrograph.Systems
{
    public static class ChinaAsk
    {
        public const string OnBirth = "moment of birth";
        public const string OnAsk = "moment of the question";

        /// <summary>
        /// Builds the choice under the caller's key with birth as the default, so IsAsk must be
        /// called with that same key.
        /// </summary>
        public static Field Mode(string key)
        {
            return Field.Choice(key, "Board for", new[] { OnBirth, OnAsk }, OnBirth,
                "birth — the board of destiny; question — the board for the moment the question was asked");
        }

        public static bool IsAsk(Profile p, string key)
        {
            // The text must equal OnAsk exactly; any other value, including the default, counts as
            // birth.
            return p.Text(key) == OnAsk;
        }

        public static readonly Field QDate = Field.DateF("cn.qdate", "Question date", "01.07.1903",
            "DD.MM.YYYY — when the question was asked");
        public static readonly Field QTime = new Field("cn.qtime", "Question hour", "10:00",
            "HH:MM by the clock of the place of the question") { Width = 86 };
        public static readonly Field QZone = new Field("cn.qzone", "Question zone", "−5",
            "time zone of the clock at the place of the question: +3, UTC−5, LMT") { Width = 86 };
        public static readonly Field QLon = new Field("cn.qlon", "Question longitude", "72°54′ W",
            "where the question was asked (Wardenclyffe is 72°54′ W); needed for true solar time") { Width = 118 };

        public static DateTime AskLocal(Profile p)
        {
            DateTime day = p.NeedDate(QDate);
            TimeSpan? t = p.Clock(QTime.Key);
            if (t == null)
                throw new NeedInput("Enter the field “" + QTime.Label + "” as HH:MM, for example 10:00.");
            // The parsed hour is added to the date that NeedDate returns, so 10:00 gives that date
            // plus ten hours.
            return day.Add(t.Value);
        }

        public static Moment AskMoment(Profile p)
        {
            DateTime local = AskLocal(p);
            double lon;
            // The longitude is read before the zone because TryZone takes it as an input. The lmt
            // flag that TryZone returns is copied onto the Moment.
            if (!Moment.TryAngle(p.Text(QLon.Key), false, out lon))
                throw new NeedInput("Could not read the longitude of the place of the question. Write 72°54′ W or −72.9.");
            double zone; bool lmt;
            if (!Moment.TryZone(p.Text(QZone.Key), lon, out zone, out lmt))
                throw new NeedInput("Could not read the time zone of the question. Write −5, UTC+3, +5:30 or LMT.");
            Moment m = Moment.Of(local, zone, 0, lon, "place of the question");
            m.IsLmt = lmt;
            return m;
        }

        public static readonly string[] PhaseNames = { "Wood", "Fire", "Earth", "Metal", "Water" };
        public static readonly string[] StateHan = { "旺", "相", "休", "囚", "死" };

        /// <summary>
        /// Phases follow PhaseNames order and wrap around. Water (4) generates Wood because (4+1)%5
        /// is 0, and Metal (3) overcomes Wood because (3+2)%5 is 0.
        /// </summary>
        public static bool Gen(int a, int b) { return (a + 1) % 5 == b; }
        public static bool Ke(int a, int b) { return (a + 2) % 5 == b; }

        /// <summary>Сезон земной ветви: 0 — весна, 1 — лето, 2 — конец лета, 3 — осень, 4 — зима.</summary>
        public static int SeasonOfBranch(int br)
        {
            // Season indexes match PhaseNames, so late summer is 2, Earth, and can be passed
            // straight to State as the season phase.
            switch (br)
            {
                case 2: case 3: return 0;          // 寅 卯
                case 5: case 6: return 1;          // 巳 午
                case 8: case 9: return 3;          // 申 酉
                case 0: case 11: return 4;         // 子 亥
                // This catches branches 1, 4, 7 and 10, and also any out-of-range value.
                default: return 2;                 // 辰 戌 丑 未
            }
        }

        /// <summary>Состояние: 0 — в пору, 1 — черпает, 2 — истощает, 3 — подавляет, 4 — подавлено сезоном.
        /// Стихия элемента: 0 Дерево, 1 Огонь, 2 Земля, 3 Металл, 4 Вода.</summary>
        public static int State(int e, int s)
        {
            // Here e is the element and s is the season phase. Five phases allow exactly five
            // relations, so the value left after four checks means the season overcomes the
            // element. For example, Wood in autumn (Metal) gives 4, and Wood in summer (Fire)
            // gives 2.
            if (e == s) return 0;
            if (Gen(s, e)) return 1;
            if (Gen(e, s)) return 2;
            if (Ke(e, s)) return 3;
            return 4;
        }

        public static string Br(int b) { return "子丑寅卯辰巳午未申酉戌亥"[China.Mod(b, 12)].ToString(); }
        public static string St(int s) { return "甲乙丙丁戊己庚辛壬癸"[China.Mod(s, 10)].ToString(); }

        /// <summary>Блоки под заголовком H3 до следующего заголовка H3 или H2.</summary>
        public static List<BookBlock> Under(Book b, string h3)
        {
            var list = new List<BookBlock>();
            bool inside = false;
            foreach (var e in b.Blocks)
            {
                // Once the section has been entered, any heading ends it. Headings before that
                // only reset inside, and an H2 with matching text never opens a section.
                if (e.Kind == BlockKind.H2 || e.Kind == BlockKind.H3)
                {
                    if (inside) break;
                    inside = e.Kind == BlockKind.H3 && Book.SameHeading(e.Text, h3);
                    continue;
                }
                if (inside) list.Add(e);
            }
            return list;
        }

        /// <summary>Запись определения после группового абзаца.</summary>
        public static BookEntry InGroup(Book b, string h3, Func<string, bool> isGroup, string key)
        {
            bool on = false;
            string term = null;
            foreach (var e in Under(b, h3))
            {
                // A paragraph or lead turns group matching on or off and drops any pending term,
                // so a term never pairs with a definition across paragraphs.
                if (e.Kind == BlockKind.Para || e.Kind == BlockKind.Lead)
                {
                    on = isGroup(e.Text);
                    term = null;
                    continue;
                }
                if (!on) continue;
                if (e.Kind == BlockKind.Term) term = e.Text;
                else if (e.Kind == BlockKind.Def && term != null)
                {
                    // The first term that starts with the key and has a definition wins. A
                    // definition that does not match clears the term, so a second definition after
                    // it is ignored. The result is null when nothing matches.
                    if (Book.Starts(term, key))
                        return new BookEntry { H3 = h3, Key = term, Text = e.Text };
                    term = null;
                }
            }
            return null;
        }

        /// <summary>Первый абзац, который начинается с данной строки.</summary>
        public static string ParaStarting(Book b, string h3, string start)
        {
            foreach (var e in Under(b, h3))
                if ((e.Kind == BlockKind.Para || e.Kind == BlockKind.Lead || e.Kind == BlockKind.Box || e.Kind == BlockKind.Item) && e.Text.StartsWith(start, StringComparison.Ordinal)) return e.Text;
            return null;
        }

        /// <summary>Таблица сразу после абзаца, который начинается с данной строки.</summary>
        public static List<List<TableCell>> TableAfter(Book b, string h3, string para)
        {
            bool next = false;
            foreach (var e in Under(b, h3))
            {
                if (next && e.Kind == BlockKind.Table) return e.Rows;
                // The flag is recomputed at every block, so the table must be the very next block
                // after a Para; a Lead does not count.
                next = e.Kind == BlockKind.Para && e.Text.StartsWith(para, StringComparison.Ordinal);
            }
            return null;
        }

        public static string Join(IEnumerable<string> s, string sep = " ")
        {
            return string.Join(sep, s.ToArray());
        }
    }
}
