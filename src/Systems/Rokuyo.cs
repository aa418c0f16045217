/*
 * Casts the six-day sign for a birth moment and for a target moment, and lays out the reading.
 * Compute turns each local date into a lunar date in Japanese time. SignOf maps (month + day) mod
 * 6 to an index into the shared sign tables, and the part of the day and the weekday give two more
 * indices. These indices pick the tiles, the book cards, a wheel drawing and the month grids.
 * AppendLunar and AppendTokyo write the step-by-step calculation, Group pulls term/definition
 * pairs out of the book's blocks, and the drawing helpers build WPF shapes inside delegates passed
 * to the reading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Astrograph.Controls;
using Astrograph.Core;

namespace Astrograph.Systems
{
    /*
       The rokuyo — the six-day cycle of Japan.

       Each day rests on one of six signs. The sign is read off the lunar date:

           remainder = (lunar month + lunar day) mod 6

       and the remainders are taken in the order

           大安 Taian (Great Peace) → 赤口 Shakku (Red Mouth) →
           先勝 Sensho (First Wins) → 友引 Tomobiki (Pulling a Friend) →
           先負 Sembu (First Loses) → 仏滅 Butsumetsu (Ruin of Things)
    */
    public sealed class Rokuyo : NumSystem
    {
        public override int BookNo => 28;

        public override string Name => "Rokuyo";
        public override string Icon => "\uE708";

        /// <summary>
        /// Sentinel choice for "no single affair". Compute treats it, and any unknown text, as a
        /// request for every affair entry of the target day.
        /// </summary>
        private const string AllDeeds = "all affairs";

        /// <summary>
        /// The twenty affair names. Each is also the prefix Compute matches against entry keys in
        /// the book's affairs groups, so renaming one here breaks its lookup.
        /// </summary>
        private static readonly string[] Deeds =
        {
            "Wedding", "Funeral", "Memorial", "Moving House", "Opening a Business",
            "Contract", "Journey", "Court", "Hospital and Surgery", "Purchase",
            "Lottery and Gambling", "Matchmaking", "Name Day and Naming", "Building",
            "Start of Studies", "Gifts", "Meeting", "Starting a Job", "Repaying a Debt",
            "Temple Rite"
        };

        /// <summary>
        /// The choice list puts the sentinel first and also makes it the default value.
        /// </summary>
        private static readonly Field Deed = Field.Choice(
            "rk.deed", "Affair",
            new[] { AllDeeds }.Concat(Deeds).ToArray(),
            AllDeeds, "which affair to look up the coming days for; “all affairs” — the twenty kinds of affairs on the date");

        /// <summary>
        /// Birth fields come first, then the target date and time, then the affair choice.
        /// </summary>
        public override Field[] Fields =>
            Field.Birth
                .Concat(new[] { Field.Target, Field.TargetTime, Deed })
                .ToArray();

        /* ── order ── */

        private static readonly string[] Glyph =
        {
            "先勝", "友引", "先負", "仏滅", "大安", "赤口"
        };

        /// <summary>
        /// Glyph, Read, Meaning, Proto and Parts are parallel arrays: index s is the same sign in
        /// each, in the order 先勝 … 赤口 that SeqOf maps onto. Wheel6 relies on this order when it
        /// colours index 4 gold and indices 3 and 5 rose.
        /// </summary>
        private static readonly string[] Read =
        {
            "Sensho", "Tomobiki", "Sembu", "Butsumetsu", "Taian", "Shakku"
        };

        private static readonly string[] Meaning =
        {
            "First Wins",    "Pulling a Friend", "First Loses",    "Ruin of Things",
            "Great Peace",   "Red Mouth"
        };

        /// <summary>
        /// Used only for the inner ring of the wheel, one string per sign at the same index.
        /// </summary>
        private static readonly string[] Proto =
        {
            "速喜", "留連", "小吉", "空亡", "大安", "赤口"
        };

        /// <summary>
        /// Indexed by the raw remainder (month + day) mod 6, not by sign index, so it serves only
        /// the printed calculation. Remainder 0 is Taian, which SeqOf maps to sign index 4.
        /// </summary>
        private static readonly string[] Remainder =
        {
            "大安 Taian", "赤口 Shakku", "先勝 Sensho", "友引 Tomobiki",
            "先負 Sembu", "仏滅 Butsumetsu"
        };

        /* ── the parts of the day ── */

        private static readonly string[] PartKey = { "Morning", "Midday", "Afternoon", "Evening" };

        /// <summary>
        /// Same order as PartKey and the columns of Parts. The bounds written here must match the
        /// thresholds in Part.
        /// </summary>
        private static readonly string[] PartName =
        {
            "morning (before 11:00)",
            "midday (11:00–13:00)",
            "afternoon (13:00–17:00)",
            "evening (after 17:00)"
        };

        /// <summary>
        /// Indexed by the 0/1/2 values stored in Parts.
        /// </summary>
        private static readonly string[] PartWord = { "bad", "at the turn", "good" };

        /* sign → part: 0 bad · 1 at the turn · 2 good */
        private static readonly int[][] Parts =
        {
            /* 先勝 */ new[] { 2, 1, 0, 0 },
            /* 友引 */ new[] { 2, 0, 2, 2 },
            /* 先負 */ new[] { 0, 1, 2, 2 },
            /* 仏滅 */ new[] { 0, 0, 0, 0 },
            /* 大安 */ new[] { 2, 2, 2, 2 },
            /* 赤口 */ new[] { 0, 2, 0, 0 }
        };

        /* ── the day of the week ── */

        private static readonly string[] WeekEn = Words.Weekdays;

        /// <summary>
        /// Indexed by (int)DayOfWeek, which puts Sunday at 0, matching WeekShort.
        /// </summary>
        private static readonly string[] WeekJa =
            { "日曜", "月曜", "火曜", "水曜", "木曜", "金曜", "土曜" };

        private static readonly string[] WeekShort =
            { "Su", "Mo", "Tu", "We", "Th", "Fr", "Sa" };

        /// <summary>
        /// Converts a civil date to the lunar calendar with the Japanese offset for that year, so
        /// the day is read as a Japanese calendar day. The time of day is dropped first.
        /// </summary>
        private static LunarDate Lunar(DateTime date)
        {
            return China.Lunar(date.Date, China.JapanZone(date.Year));
        }

        /// <summary>
        /// Formats a Julian day as a UT timestamp with no zone shift.
        /// </summary>
        private static string Ut(double jd)
        {
            return Ephemeris.FromJD(jd).ToString("dd.MM.yyyy HH:mm") + " UT";
        }

        /// <summary>
        /// Adds the Japanese offset in hours, divided by 24 to turn it into days, before
        /// formatting, and labels the zone by year.
        /// </summary>
        private static string Jp(double jd, int year)
        {
            return Ephemeris.FromJD(jd + China.JapanZone(year) / 24.0)
                .ToString("dd.MM.yyyy HH:mm") + " " + ZoneWord(year);
        }

        /// <summary>
        /// Prints month/day with an optional leap prefix; a leap fourth month on day 9 prints "leap
        /// 4/9".
        /// </summary>
        private static string LunarText(LunarDate l)
        {
            return (l.Leap ? "leap " : "") + l.Month + "/" + l.Day;
        }

        /* The remainder (month + day) mod 6 → index of the sign in the order. */
        private static int SeqOf(int remainder)
        {
            // Rotates the remainder by four: remainder 0 lands on Taian (4), 1 on Shakku (5), 2 on
            // Sensho (0) and so on. The extra +6 and the second mod keep the result in 0..5 even
            // for a negative remainder.
            return ((remainder + 4) % 6 + 6) % 6;
        }

        private static int SignOf(LunarDate l)
        {
            // Example: lunar 3/10 gives 13 mod 6 = 1, and SeqOf(1) = 5, Shakku. The leap flag
            // plays no part, so a leap month gets the same signs as the month whose number it
            // shares.
            return SeqOf((l.Month + l.Day) % 6);
        }

        /* The part of the day by the hour of the day: morning before 11, midday
           11–13, afternoon 13–17, evening from 17. */
        private static int Part(double hours)
        {
            // Bounds are half-open: exactly 11.0 is midday, 13.0 afternoon and 17.0 evening, while
            // 10.99 is still morning.
            return hours < 11 ? 0 : hours < 13 ? 1 : hours < 17 ? 2 : 3;
        }

        /* glyph + reading */
        private static string Full(int s)
        {
            return Glyph[s] + " " + Read[s];
        }

        private static string ZoneWord(int year)
        {
            // Only the label depends on the year here; the offset itself comes from
            // China.JapanZone.
            return year >= 1888 ? "Tokyo time" : "Japanese (Kyoto) time";
        }

        public override Reading Compute(Profile p)
        {
            var birth = p.NeedBirth();
            var target = p.TargetMoment();
            var book = Book;
            // Unknown or empty text falls back to the sentinel, so from here on deed is either the
            // sentinel or one of the twenty names.
            string deed = p.Text(Deed.Key);
            if (!Deeds.Contains(deed))
                deed = AllDeeds;

            // The birth sign is read from the local date. A differing Japanese date is only
            // reported by AppendTokyo and does not change the main sign.
            var bDate = birth.Local.Date;
            var bl = Lunar(bDate);
            int bs = SignOf(bl);
            // Clock time as fractional hours; 14:30 gives 14.5, which is afternoon.
            int bPart = Part(birth.Local.TimeOfDay.TotalHours);
            int bWeek = (int)bDate.DayOfWeek;

            var tDate = target.Local.Date;
            var tl = Lunar(tDate);
            int ts = SignOf(tl);
            int tPart = Part(target.Local.TimeOfDay.TotalHours);
            int tWeek = (int)tDate.DayOfWeek;

            var r = new Reading();

            /* ── tiles: the verdict at a glance ── */
            r.Tiles(
                new Tile("Rokuyo of birth",
                         Glyph[bs] + " " + Read[bs],
                         "“" + Meaning[bs] + "”, lunar date " + LunarText(bl)),
                new Tile("Part of the day",
                         PartWord[Parts[bs][bPart]],
                         PartName[bPart]),
                new Tile("Day of the week",
                         WeekJa[bWeek],
                         WeekEn[bWeek]),
                new Tile("For " + tDate.ToString("dd.MM.yyyy"),
                         Glyph[ts] + " " + Read[ts],
                         "lunar date " + LunarText(tl) + ", "
                         + PartName[tPart] + " — " + PartWord[Parts[ts][tPart]]));

            // The wheel is built inside a delegate, which captures the indices computed above.
            r.Portrait("Wheel of the six days",
                       () => Wheel6(bs, bl, ts, tDate));

            /* ── the calculation ── */

            var sb = new System.Text.StringBuilder();
            // Birth is shown three ways: as given, in UT and in Japanese time, with the Japanese
            // offset taken for the birth year.
            sb.AppendLine("Birth: " + birth + " = " + Ut(birth.JdUT) + " = " + Jp(birth.JdUT, bDate.Year) + ".");
            AppendLunar(sb, bDate, bl);
            // Capitalizes the first letter of the part name so it can open a sentence.
            sb.AppendLine("  " + PartName[bPart].Substring(0, 1).ToUpper() + PartName[bPart].Substring(1)
                + " — " + PartWord[Parts[bs][bPart]]
                + " for " + Glyph[bs] + ". Day of the week: " + WeekEn[bWeek] + ", " + WeekJa[bWeek] + ".");
            AppendTokyo(sb, birth, bDate);

            sb.AppendLine();
            // Unlike the birth line, the target line gives no Japanese-time conversion.
            sb.AppendLine("For the date: " + target + " = " + Ut(target.JdUT) + ".");
            AppendLunar(sb, tDate, tl);
            sb.AppendLine("  " + PartName[tPart].Substring(0, 1).ToUpper() + PartName[tPart].Substring(1)
                + " — " + PartWord[Parts[ts][tPart]]
                + " for " + Glyph[ts] + ". Day of the week: " + WeekEn[tWeek] + ", " + WeekJa[tWeek] + ".");
            AppendTokyo(sb, target, tDate);

            r.Calc("Calculation", sb.ToString().TrimEnd());

            /* ── birth ── */

            r.Head("Birth on " + Glyph[bs] + " " + Read[bs],
                   "“" + Meaning[bs] + "” · lunar date " + LunarText(bl)
                   + " · " + PartName[bPart] + " · " + WeekEn[bWeek] + ", " + WeekJa[bWeek]);

            r.Card(book.Entry("Rokuyo as the Day of Birth", Glyph[bs]),
                   Tone.Gold, "Born on " + Full(bs));
            r.Card(MainEntry(book, bs), Tone.Azure, Full(bs) + " — “" + Meaning[bs] + "”");

            // Picks the entry in the birth sign's group whose key starts with the part key, such
            // as "Morning". If the book has none, FirstOrDefault yields null, which is still
            // passed to Card.
            var bPartEntry = Group(book, "Six Days and Four Parts of the Day", Glyph[bs])
                .FirstOrDefault(e => Book.Starts(e.Key, PartKey[bPart]));
            // Bad parts are rose here, and both "at the turn" and "good" are gold. The target loop
            // below gives "at the turn" azure instead.
            r.Card(bPartEntry,
                   Parts[bs][bPart] == 0 ? Tone.Rose : Tone.Gold,
                   "Hour of birth: " + PartName[bPart] + " of the day "
                   + Glyph[bs] + " — " + PartWord[Parts[bs][bPart]]);

            var bWeekEntry = Group(book, "Six Days and Seven Days of the Week", Glyph[bs])
                .FirstOrDefault(e => Book.Starts(e.Key, WeekEn[bWeek]));
            r.Card(bWeekEntry, Tone.Azure, WeekEn[bWeek] + " · " + WeekJa[bWeek] + " on the day " + Glyph[bs]);

            r.Card("Rokuyo for a Person", book.Section("Rokuyo for a Person"), Tone.Gold);
            r.Card("Days of the Week", book.Section("Days of the Week"), Tone.Azure);

            /* ── the date of the query ── */

            r.Head("For the date: " + tDate.ToString("dd.MM.yyyy") + " — " + Full(ts),
                   "lunar date " + LunarText(tl) + " · " + WeekEn[tWeek] + ", " + WeekJa[tWeek]
                   + " · now " + PartName[tPart] + " — " + PartWord[Parts[ts][tPart]]);

            r.Card(MainEntry(book, ts), Tone.Azure, Full(ts) + " — “" + Meaning[ts] + "”");

            var tPartGroup = Group(book, "Six Days and Four Parts of the Day", Glyph[ts]);
            // Lists all four parts of the target day and marks the current part with a diamond.
            for (int k = 0; k < 4; k++)
            {
                var e = tPartGroup.FirstOrDefault(x => Book.Starts(x.Key, PartKey[k]));
                r.Card(e,
                       Parts[ts][k] == 0 ? Tone.Rose : Parts[ts][k] == 1 ? Tone.Azure : Tone.Gold,
                       (k == tPart ? "◆ " : "") + PartName[k] + " — " + PartWord[Parts[ts][k]]);
            }

            var tWeekEntry = Group(book, "Six Days and Seven Days of the Week", Glyph[ts])
                .FirstOrDefault(e => Book.Starts(e.Key, WeekEn[tWeek]));
            r.Card(tWeekEntry, Tone.Azure, WeekEn[tWeek] + " · " + WeekJa[tWeek]
                + " on the day " + Glyph[ts]);

            var tAffair = Group(book, "Six Days and Twenty Affairs", Glyph[ts]);

            // With the sentinel, every affair entry of the target sign is shown. Otherwise only
            // entries whose key starts with the chosen affair name are shown.
            if (deed == AllDeeds)
            {
                r.Head("Affairs of the day " + Full(ts), "the twenty kinds of affairs from the collection");
                foreach (var e in tAffair)
                    r.Card(e, Tone.Azure, e.Key + " — on the day " + Glyph[ts]);
            }
            else
            {
                r.Head("Affairs of the day " + Full(ts), "chosen affair: " + deed);
                foreach (var e in tAffair)
                {
                    if (deed == AllDeeds || Book.Starts(e.Key, deed))
                        r.Card(e, Tone.Azure, e.Key + " — on the day " + Glyph[ts]);
                }
            }

            /* The coming days — the month of the date and the next two weeks. */
            r.Head("Lunar month and the coming days",
                   "the rokuyo run in a row within a month and start afresh with the new moon");

            r.Visual(MonthTitle("Month of the date", tl),
                     () => MonthGrid(tDate, tl));

            var rows = new List<string[]>();
            // Keeps the dates so the per-affair cards below walk the same fourteen days.
            var runs = new List<DateTime>();
            // Fourteen consecutive days starting with the target date itself. A lunar day 1 is
            // flagged because there the signs restart from the new month's opening sign instead of
            // continuing the cycle.
            for (int i = 0; i < 14; i++)
            {
                var d2 = tDate.AddDays(i);
                var l2 = Lunar(d2);
                int s = SignOf(l2);
                runs.Add(d2);
                rows.Add(new[]
                {
                    d2.ToString("dd.MM") + " " + WeekShort[(int)d2.DayOfWeek],
                    LunarText(l2), Full(s), GoodParts(s),
                    l2.Day == 1 ? "new month" : ""
                });
            }
            r.Visual("The coming " + 14 + " days",
                     () => Fit(Vis.Table(new[] { "Date", "Moon", "Rokuyo", "Good parts of the day", "" },
                                         rows)));

            // For a chosen affair, adds one card per coming day, recomputing each lunar date.
            // Signs 3 and 5 (Butsumetsu and Shakku) are rose, the rest gold.
            if (deed != AllDeeds)
            {
                foreach (var d2 in runs)
                {
                    int s = SignOf(Lunar(d2));
                    var affair = Group(book, "Six Days and Twenty Affairs", Glyph[s])
                        .FirstOrDefault(e => Book.Starts(e.Key, deed));
                    r.Card(affair,
                           s == 3 || s == 5 ? Tone.Rose : Tone.Gold,
                           d2.ToString("dd.MM.yyyy") + " — " + deed + ": " + Full(s));
                }
            }

            /* The month in which the person was born. */
            r.Visual(MonthTitle("Month of birth", bl),
                     () => MonthGrid(bDate, bl));

            return r;
        }

        private static string MonthTitle(string word, LunarDate l)
        {
            // Day 1 adds one to the month, so month m opens with the sign of (m + 1) mod 6. Month
            // 1 gives 2, Sensho; month 4 gives 5, and SeqOf(5) = 3, Butsumetsu.
            return word
                + ": " + (l.Leap ? "leap " : "") + Words.Ord(l.Month) + " lunar month, opens with the day "
                + Glyph[SeqOf((l.Month + 1) % 6)];
        }

        private static string GoodParts(int s)
        {
            var good = new List<string>();
            // Lowercase forms of PartKey, in the same order.
            string[] names = { "morning", "midday", "afternoon", "evening" };
            for (int k = 0; k < 4; k++)
                if (Parts[s][k] == 2)
                    good.Add(names[k]);
            // Only "good" parts count. Sembu's {0,1,2,2} gives "afternoon, evening", Shakku gives
            // "midday", Taian gives "all day" and Butsumetsu gives "none".
            return good.Count == 0 ? "none" :
                   good.Count == 4 ? "all day" : string.Join(", ", good);
        }

        private static BookEntry MainEntry(Book b, int s)
        {
            // The sign's main entry is the first one under the Interpretations heading with no
            // subheading whose key starts with the glyph; the result is null if none matches.
            return b.Entries.FirstOrDefault(e =>
                Book.SameHeading(e.H2, "Interpretations") && e.H3 == null
                && Book.Starts(e.Key, Glyph[s]));
        }

        /* ── the lunar date of a day ── */

        private static void AppendLunar(System.Text.StringBuilder sb, DateTime date, LunarDate l)
        {
            int year = date.Year;
            // Julian day of the new moon that opens the lunar month.
            double m = l.MonthStartJd;
            // Asks for phase 0 near the date one mean synodic month (29.530589 days) after this
            // new moon.
            double next = Ephemeris.Phase(0, m + 29.530589);

            sb.AppendLine("  New moon: " + Ut(m) + " = " + Jp(m, year) + ".");
            sb.AppendLine("  Next: " + Ut(next) + " = " + Jp(next, year) + ". The month has "
                + l.MonthLength + " days.");

            // The next multiple of 30° of solar longitude after the Sun's place at the new moon;
            // the 1e-9 pushes an exact multiple on to the following one. A Sun at 95° gives
            // ceil(3.17) = 4, so 120°, and a Sun at exactly 90° also gives 120°. Norm wraps 360 to
            // 0.
            double termLon = Ephemeris.Norm(Math.Ceiling(Ephemeris.Sun(m) / 30.0 + 1e-9) * 30.0);
            // The moment the Sun reaches that longitude, with the new moon as the starting point.
            double jd = Ephemeris.SunReaches(termLon, m);
            // The term index counts 15° steps from 285°, and China.Mod wraps negative steps into
            // 0..23. For 120°, round(−11) = −11 becomes 13.
            int ti = China.Mod((int)Math.Round((termLon - 285.0) / 15.0), 24);
            string term = "Middle term " + China.Terms[ti] + " (" + termLon.ToString("0", Zodiac.En) + "°) — "
                + Ephemeris.FromJD(jd + China.JapanZone(year) / 24.0).ToString("dd.MM.yyyy");

            // For a leap month the computed term text is not printed.
            if (l.Leap)
                sb.AppendLine("  No middle term in the month → leap month, it takes the number of the previous one: "
                    + Words.Ord(l.Month) + ".");
            else
                sb.AppendLine("  " + term + ", inside the month → " + Words.Ord(l.Month) + " month.");

            sb.AppendLine("  " + date.ToString("dd.MM.yyyy") + " — the " + Words.Ord(l.Day)
                + " day. Lunar date " + LunarText(l) + ".");

            // Shows the raw remainder and its Remainder label, before SeqOf's rotation is applied.
            int s = (l.Month + l.Day) % 6;
            sb.AppendLine("  (" + l.Month + " + " + l.Day + ") mod 6 = " + (l.Month + l.Day) + " mod 6 = " + s
                + " → " + Remainder[s] + ".");

            // Opening sign of the month, from the same formula MonthTitle uses.
            int st = SeqOf((l.Month + 1) % 6);
            var slice = new System.Text.StringBuilder("  Check “on the fingers”: the " + Words.Ord(l.Month)
                + " month begins with " + Glyph[st] + ";");
            // Counts from day 1 to the current day, giving day k the sign (st + k − 1) mod 6. This
            // equals SignOf for that day, since both reduce to (month + k + 4) mod 6. The buffer
            // is flushed before days 1, 9, 17 and 25, so the first flush writes the heading and
            // each later line holds eight days. The last partial line is written after the loop.
            for (int k = 1; k <= l.Day; k++)
            {
                if ((k - 1) % 8 == 0)
                {
                    sb.AppendLine(slice.ToString());
                    slice.Clear();
                    slice.Append("   ");
                }
                slice.Append(" " + k + " " + Glyph[(st + k - 1) % 6] + (k < l.Day ? "," : "."));
            }
            sb.AppendLine(slice.ToString());
        }

        /* Where the day of the moment differs in Japan, name the Japanese one too. */
        private static void AppendTokyo(System.Text.StringBuilder sb, Moment m, DateTime local)
        {
            // The moment's UT shifted to the Japanese calendar date; if it matches the local date,
            // nothing is written.
            var tokyo = Ephemeris.FromJD(m.JdUT + China.JapanZone(local.Year) / 24.0).Date;
            if (tokyo == local)
                return;
            var tl = Lunar(tokyo);
            int s = SignOf(tl);
            // A later Japanese date means Japan is ahead of the local zone ("already"), an earlier
            // one means it is behind ("still"). For example, 20:00 at UTC−5 falls on the next day
            // at UTC+9.
            sb.AppendLine("  " + (tokyo > local ? "In Japan at that moment it is already " : "In Japan at that moment it is still ")
                + tokyo.ToString("dd.MM.yyyy") + ": "
                + LunarText(tl) + " → " + (tl.Month + tl.Day) + " mod 6 = " + ((tl.Month + tl.Day) % 6)
                + " → " + Full(s) + ".");
        }

        /* The entries (term + definition) of one group under the H3 heading that starts with h3. */
        private static List<BookEntry> Group(Book b, string h3, string group)
        {
            // Walks the flat block list as a small state machine. An H3 starting with h3
            // (case-insensitive) sets inH, and any other heading clears it. Inside, a paragraph,
            // lead or box starting with the group name turns grouped on, and each following
            // Term/Def pair becomes an entry. The first heading or paragraph-like block after that
            // ends the scan, so only the first matching group is returned, and it may be empty.
            var result = new List<BookEntry>();

            bool inH = false, grouped = false;
            string pending = null;
            foreach (var block in b.Blocks)
            {
                if (block.Kind == BlockKind.H2 || block.Kind == BlockKind.H3)
                {
                    if (grouped)
                        break;
                    inH = block.Kind == BlockKind.H3
                          && block.Text.StartsWith(h3, StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                if (!inH)
                    continue;
                if (block.Kind == BlockKind.Para || block.Kind == BlockKind.Lead
                    || block.Kind == BlockKind.Box)
                {
                    if (grouped)
                        break;
                    grouped = Book.Starts(block.Text, group);
                    continue;
                }
                if (!grouped)
                    continue;
                // A Def with no pending Term is ignored, and a second Term before a Def replaces
                // the first, so each definition pairs with the nearest preceding term.
                if (block.Kind == BlockKind.Term)
                    pending = block.Text;
                else if (block.Kind == BlockKind.Def && pending != null)
                {
                    result.Add(new BookEntry { H3 = h3, Group = group, Key = pending, Text = block.Text });
                    pending = null;
                }
            }
            return result;
        }

        private static FrameworkElement Fit(FrameworkElement e)
        {
            // A minimum width of 580 keeps the table or grid from being squeezed narrower.
            return new Border { MinWidth = 580, Child = e };
        }

        private static FrameworkElement Wheel6(int birth, LunarDate bl, int target, DateTime tDate)
        {
            // A 604-pixel square with its centre at 302 and a halo of radius 300. From the centre
            // outward: a disk of radius 84, the Proto ring from 92 to 144, the sign band from 144
            // to 262 and the part-of-day band from 266 to 290.
            var cv = Schemes.New(604, 604);
            const double cx = 302, cy = 302, r = 300;
            Halo(cv, cx, cy, r, Gold);

            for (int s = 0; s < 6; s++)
            {
                // Sign s spans 60° from −120 + 60s. Screen y grows downward, so angles run
                // clockwise, sign 0 is centred at −90° at the top and the others follow clockwise.
                double b = -120 + s * 60.0, e = b + 60;
                bool born = s == birth, now = s == target;
                var tone = s == 4 ? Gold : s == 3 || s == 5 ? Rose : Azure;

                // The birth sector gets a stronger fill (alpha 64 against 26), a gold outline and
                // a glow. The target sector gets an azure outline unless it is also the birth
                // sector.
                Sector(cv, cx, cy, 144, 262, b, e,
                       Color.FromArgb(born ? (byte)64 : (byte)26, tone.R, tone.G, tone.B),
                       born ? Gold : now ? Azure : Color.FromArgb(112, Gold.R, Gold.G, Gold.B),
                       born || now ? 2.2 : 0.9, born);

                /* the inner frame */
                Sector(cv, cx, cy, 92, 144, b, e,
                       Color.FromArgb(16, 255, 255, 255),
                       Color.FromArgb(80, Gold.R, Gold.G, Gold.B), 0.8, false);

                /* four parts of the day */
                for (int k = 0; k < 4; k++)
                {
                    int part = Parts[s][k];
                    var col = part == 2 ? Gold : part == 1 ? Azure : Rose;
                    // Splits each sign's 60° into four 15° slices, one per part of the day, inset
                    // 1° on each side to leave gaps. Good slices are filled more opaquely than bad
                    // or turning ones.
                    Sector(cv, cx, cy, 266, 290, b + 15 * k + 1, b + 15 * k + 14,
                           Color.FromArgb(part == 2 ? (byte)136 : (byte)64, col.R, col.G, col.B),
                           Color.FromArgb(128, col.R, col.G, col.B), 0.8, false);
                }

                // Sign s opens month s + 1 and, since the cycle repeats every six months, month s
                // + 7. Sign 0, Sensho, opens months 1 and 7, just as MonthTitle's formula gives.
                int month = s + 1;
                var p = At(cx, cy, 200, b + 30);
                Schemes.T(cv, p.X, p.Y - 46, Glyph[s], 36, born ? Gold : now ? Azure : Ink, true, born);
                Schemes.T(cv, p.X, p.Y + 1, Read[s], 15, born ? Gold : Ink, true, true);
                Schemes.T(cv, p.X, p.Y + 21, Meaning[s], 13, Dim, true, false);
                Schemes.T(cv, p.X, p.Y + 38, "opens mo. " + month + " & " + (month + 6),
                       12, Color.FromArgb(192, Gold.R, Gold.G, Gold.B), true, false);

                var proto = At(cx, cy, 118, b + 30);
                Schemes.T(cv, proto.X, proto.Y - 13, Proto[s], 18, Color.FromArgb(192, Gold.R, Gold.G, Gold.B), true, false);
            }

            // Rings are drawn after the sectors so they lie on top of them.
            Schemes.Ring(cv, cx, cy, 262, Color.FromArgb(160, Gold.R, Gold.G, Gold.B), 1.2, null);

            Schemes.Ring(cv, cx, cy, 144, Color.FromArgb(128, Gold.R, Gold.G, Gold.B), 0.9, null);
            Schemes.Disk(cv, cx, cy, 84, Gold, true);

            Schemes.T(cv, cx, cy - 66, "birth " + LunarText(bl), 13, Dim, true, false);
            Schemes.T(cv, cx, cy - 48, Glyph[birth], 30, Gold, true, true);
            Schemes.T(cv, cx, cy - 6, Read[birth], 14, Ink, true, true);
            Schemes.T(cv, cx, cy + 18, "for " + tDate.ToString("dd.MM.yyyy"), 12, Dim, true, false);
            Schemes.T(cv, cx, cy + 34, Glyph[target] + " " + Read[target], 14, Azure, true, false);
            return cv;
        }

        private static Point At(double cx, double cy, double r, double deg)
        {
            // Degrees to radians, then a point on the circle. With y pointing down, growing angles
            // move clockwise on screen.
            double a = deg * Math.PI / 180;
            return new Point(cx + r * Math.Cos(a), cy + r * Math.Sin(a));
        }

        private static void Sector(Canvas cv, double cx, double cy, double r1, double r2,
                                   double a0, double a1, Color fill, Color stroke, double thick, bool glow)
        {
            // Outer arc clockwise from a0 to a1, a straight edge inward, then the inner arc
            // counterclockwise back to a0; closing the figure adds the second radial edge. The
            // large-arc flag is set only for spans over 180°, and every span drawn here is 60° or
            // less.
            var fig = new PathFigure { StartPoint = At(cx, cy, r2, a0), IsClosed = true };
            fig.Segments.Add(new ArcSegment(At(cx, cy, r2, a1), new Size(r2, r2), 0,
                a1 - a0 > 180, SweepDirection.Clockwise, true));
            fig.Segments.Add(new LineSegment(At(cx, cy, r1, a1), true));
            fig.Segments.Add(new ArcSegment(At(cx, cy, r1, a0), new Size(r1, r1), 0,
                a1 - a0 > 180, SweepDirection.Counterclockwise, true));
            var geom = new PathGeometry();
            geom.Figures.Add(fig);
            var path = new System.Windows.Shapes.Path
            {
                Data = geom,
                Fill = new SolidColorBrush(fill),
                Stroke = new SolidColorBrush(stroke),
                StrokeThickness = thick,
                IsHitTestVisible = false
            };
            // The glow takes the outline colour, so the birth sector shines gold.
            if (glow)
                path.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 18, ShadowDepth = 0, Color = stroke, Opacity = 0.7
                };
            cv.Children.Add(path);
        }

        private static void Halo(Canvas cv, double cx, double cy, double r, Color tone)
        {
            var halo = new System.Windows.Shapes.Ellipse
            {
                Width = r * 2, Height = r * 2, IsHitTestVisible = false,
                Fill = new RadialGradientBrush
                {
                    GradientStops =
                    {
                        new GradientStop(Color.FromArgb(34, tone.R, tone.G, tone.B), 0.0),
                        new GradientStop(Color.FromArgb(0, tone.R, tone.G, tone.B), 1.0)
                    }
                }
            };
            // An ellipse is placed by its top-left corner, so it is shifted r left of and above
            // the centre.
            Canvas.SetLeft(halo, cx - r);
            Canvas.SetTop(halo, cy - r);
            cv.Children.Add(halo);
        }

        private static Color Gold => Schemes.Gold;

        private static Color Azure => Schemes.Azure;

        private static Color Rose => Schemes.Rose;

        private static Color Ink => Schemes.Ink;

        private static Color Dim => Schemes.Dim;

        /* The lunar month as a grid of six columns. */
        private static FrameworkElement MonthGrid(DateTime date, LunarDate l)
        {
            // Gregorian date of lunar day 1: if lunar day 10 falls on the 20th, day 1 is the 11th.
            var first = date.AddDays(1 - l.Day);
            int len = l.MonthLength;
            // Rounds up to whole rows of six, so 29 and 30 days both need 5 rows, and a 29-day
            // month leaves its last cell null. Day d goes to cell d − 1 and the signs repeat every
            // six days, so each column holds one sign all month.
            int rows = (len + 5) / 6;
            var cell = new string[rows * 6];
            var sub = new string[rows * 6];
            var cur = new bool[rows * 6];
            for (int d = 1; d <= len; d++)
            {
                // The leap flag is left unset; SignOf reads only the month and the day.
                var m = new LunarDate { Month = l.Month, Day = d };
                cell[d - 1] = Glyph[SignOf(m)];
                sub[d - 1] = Words.Ord(d) + " · " + first.AddDays(d - 1).ToString("dd.MM");
                // Only the cell of the given date is marked as current.
                cur[d - 1] = d == l.Day;
            }
            return Fit(Vis.Grid(rows, 6, cell, sub, cur, 96));
        }
    }
}
