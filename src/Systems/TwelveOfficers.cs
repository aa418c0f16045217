/*
 * Computes two Chinese day-selection layers for a birth moment and a target moment and renders
 * them as a reading of tiles, cards, tables and a circle diagram. Day() derives each day's branch
 * from its Julian day number and the month branch from the Sun's longitude at the end of the local
 * day. The month and day branches then yield the officer and, through the month's Dragon, the road
 * spirit. Compute calls Day for the birth date, the target date and a 15-day window, adds hour
 * spirits and the clash with the birth year, and pulls matching text from the book through Group.
 * Circle, Sector, At and Halo draw the ring diagram on a WPF Canvas.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Astrograph.Controls;
using Astrograph.Core;
using static Astrograph.Core.China;
using static Astrograph.Core.Ephemeris;

namespace Astrograph.Systems;

/// <summary>Двенадцать чиновников дня: ветви дней по юлианским дням, у каждого дня — свой чиновник.
/// Второй слой — двенадцать духов дороги (одни — жёлтой дороги, другие — чёрной), отсчитываемые от Дракона месяца.
/// Календарь на 15 дней от указанной даты с чиновником и дорогой для каждого дня,
/// дух часа рождения и сшибка с годом рождения.</summary>
[SuppressMessage("Maintainability", "CA1502:Avoid excessive complexity", Justification = "десятки таблиц и отображений предметной области")]
[SuppressMessage("Maintainability", "CA1506:Avoid excessive class coupling", Justification = "предметная область связывает многие модули проекта")]
public sealed class TwelveOfficers : NumSystem
{
    public override int BookNo => 27;
    public override string Name => "Day Officers";
    public override string Icon => "\uE787";

    /// <summary>
    /// Sentinel choice meaning no single affair is selected; Compute compares against it to decide
    /// between listing every affair and filtering to one.
    /// </summary>
    const string AllDeeds = "all affairs";

    /// <summary>
    /// The twenty affair names; Compute accepts a chosen deed only if it appears here, and they
    /// also serve as key prefixes when searching book entries.
    /// </summary>
    static readonly string[] Deeds =
    [
        "Wedding", "Matchmaking", "Travel", "Moving house", "Building", "House repair", "Funeral",
        "Medical treatment", "Needles and surgery", "Contract", "Opening a shop", "Trade", "Collecting debts",
        "Lawsuit", "Sowing", "Hunting and fishing", "Prayer and rites", "Study", "Sewing clothes", "Haircut"
    ];

    /// <summary>
    /// Offers "all affairs" first followed by the twenty Deeds, with AllDeeds as the default
    /// selection.
    /// </summary>
    static readonly Field Deed = Field.Choice("to.deed", "Affair",
        ["all affairs", .. Deeds], AllDeeds,
        "which affair to choose the day for; “all affairs” — the twenty kinds of affairs for the date");

    /// <summary>
    /// Birth and target inputs come first, followed by the affair choice, so the user can pick the
    /// birth data, the date to examine, its time and the affair.
    /// </summary>
    public override Field[] Fields => [.. Field.Birth, Field.Target, Field.TargetTime, Deed];

    /// <summary>
    /// Officer tables below are parallel arrays indexed by officer number 0–11, where 0 is the day
    /// whose branch equals the month branch; all must keep this order and length twelve.
    /// </summary>
    static readonly string[] Off =
    [
        "建", "除", "满", "平", "定", "执", "破", "危", "成", "收", "开", "闭"
    ];

    static readonly string[] OffRead =
    [
        "Jian", "Chu", "Man", "Ping", "Ding", "Zhi", "Po", "Wei", "Cheng", "Shou", "Kai", "Bi"
    ];

    static readonly string[] OffName =
    [
        "Establishment", "Removal", "Fullness", "Evenness", "Settling", "Grip", "Breaking",
        "Danger", "Accomplishment", "Gathering", "Opening", "Closing"
    ];

    /// <summary>
    /// Rank text per officer, shown in cards and the calendar; it does not drive the circle
    /// colours, which come from OffTone.
    /// </summary>
    static readonly string[] OffRank =
    [
        "black", "yellow", "black", "black", "yellow", "yellow", "bad", "yellow",
        "good for everything", "black", "good for everything", "bad"
    ];

    static readonly string[] OffGist =
    [
        "head of the circle, beginning", "cleansing, removal", "abundance", "levelling", "fixing", "holding",
        "clash with the month", "edge, risk", "completion", "harvest", "open doors", "locking"
    ];

    /// <summary>
    /// Road spirit tables are parallel arrays indexed by spirit number 0–11 counted from the
    /// month's Dragon; index 0 is the Azure Dragon itself.
    /// </summary>
    static readonly string[] Spirit =
    [
        "青龙", "明堂", "天刑", "朱雀", "金匮", "天德", "白虎", "玉堂", "天牢", "玄武", "司命", "勾陈"
    ];

    static readonly string[] SpiritRead =
    [
        "Qing-long", "Ming-tang", "Tian-xing", "Zhu-que", "Jin-gui", "Tian-de", "Bai-hu", "Yu-tang",
        "Tian-lao", "Xuan-wu", "Si-ming", "Gou-chen"
    ];

    static readonly string[] SpiritName =
    [
        "Azure Dragon", "Bright Hall", "Heavenly Punishment", "Red Bird", "Golden Coffer", "Heavenly Virtue",
        "White Tiger", "Jade Hall", "Heavenly Prison", "Dark Warrior", "Lord of Fate", "Hook"
    ];

    // true — жёлтая дорога, false — чёрная.
    static readonly bool[] SpiritYellow =
    [
        true, true, false, false, true, true, false, true, false, false, true, false
    ];

    /// <summary>
    /// Indexed by month branch: index 0 (子 month) is Major Snow, index 2 (寅) is Start of Spring,
    /// matching how MonthBranchAt numbers months.
    /// </summary>
    static readonly string[] JieGlyph =
    ["大雪", "小寒", "立春", "惊蛰", "清明", "立夏", "芒种", "小暑", "立秋", "白露", "寒露", "立冬"];

    static readonly string[] JieName =
    [
        "Major Snow", "Minor Cold", "Start of Spring", "Awakening of Insects", "Pure Brightness",
        "Start of Summer", "Grain in Ear", "Minor Heat", "Start of Autumn", "White Dew", "Cold Dew", "Start of Winter"
    ];

    /// <summary>
    /// Indexed by DayOfWeek cast to int, which starts with Sunday at 0.
    /// </summary>
    static readonly string[] WeekdayShort = ["Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat"];

    static int Mod(int a, int n) => China.Mod(a, n);

    /// <summary>
    /// Mod keeps the index within 0–11, so negative or larger branch numbers still map to a glyph,
    /// e.g. Br(-1) gives 亥.
    /// </summary>
    static string Br(int b) => "子丑寅卯辰巳午未申酉戌亥"[Mod(b, 12)].ToString();

    /// <summary>
    /// Holds everything Day() derives for one calendar date; branch and index fields are 0-based,
    /// and the Jd fields are Julian days in UT.
    /// </summary>
    sealed class DayInfo
    {
        public DateTime Date;
        /// <summary>
        /// DayIndex is the 0–59 sexagenary day; Officer, Dragon and Spirit are 0–11 results of the
        /// mod-12 formulas in Day().
        /// </summary>
        public int Jdn, DayIndex, DayBranch, MonthBranch, Officer, Dragon, Spirit;
        public bool TermDay;
        /// <summary>
        /// Start of the current solar month and start of the next one, used only for the printed
        /// calculation.
        /// </summary>
        public double TermJd, NextTermJd;
    }

    /// <summary>Чиновник дня и дух дороги дня: ветвь дня по юлианскому дню, ветвь месяца — по долготе Солнца в конце суток.</summary>
    static DayInfo Day(DateTime date, double zone)
    {
        DayInfo d = new() { Date = date.Date };
        // JD at 12:00 of a civil date is a whole number, so flooring gives the integer Julian day
        // number for that date.
        d.Jdn = (int)Math.Floor(JD(date.Year, date.Month, date.Day, 12));
        d.DayIndex = DayIndex(d.Jdn);
        d.DayBranch = d.DayIndex % 12;
        // End of the local day converted to UT by subtracting the zone offset in days, so the
        // month is judged by where the Sun stands when the local day closes.
        double dayEnd = JD(date.Year, date.Month, date.Day, 24) - zone / 24.0;
        d.MonthBranch = MonthBranchAt(dayEnd);
        // Comparing with the same instant one day earlier marks the date on which a new solar
        // month begins during the local day.
        d.TermDay = MonthBranchAt(dayEnd - 1) != d.MonthBranch;
        // Longitude at which the current month begins: month 寅 (2) gives 315°, month 子 (0) gives
        // 315 + 300 = 615, normalised to 255°.
        double longitude = Norm(315 + (30 * Mod(d.MonthBranch - 2, 12)));
        // The search for the month's start begins 34 days before the day's end, earlier than the
        // start of any solar month of roughly 30 days that contains the day.
        d.TermJd = SunReaches(longitude, dayEnd - 34);
        d.NextTermJd = SunReaches(Norm(longitude + 30), dayEnd);

        // Officer counts from the month branch: in month 寅 (2) a 寅 day gives 0 (建) and a 卯 day (3)
        // gives 1 (除). On a term day both branches step by one, so the officer repeats the
        // previous day's.
        d.Officer = Mod(d.DayBranch - d.MonthBranch, 12);
        // Month Dragon branch: month 寅 (2) gives 0 (子), month 卯 (3) gives 2 (寅), so the Dragon
        // moves two branches per month.
        d.Dragon = Mod((2 * d.MonthBranch) - 4, 12);
        // Spirit counts from the Dragon: in month 寅 a 子 day is 0 (Azure Dragon) and a 丑 day is 1
        // (Bright Hall).
        d.Spirit = Mod(d.DayBranch - d.Dragon, 12);
        return d;
    }

    static int MonthBranchAt(double jdUT)
    {
        // Month 寅 begins at solar longitude 315° and each month spans 30°. Worked case: Sun at
        // 285° gives Norm(-30) = 330, 330/30 = 11, (11+2) mod 12 = 1, i.e. 丑.
        return ((int)(Norm(Sun(jdUT) - 315.0) / 30.0) + 2) % 12;
    }

    static string OffFull(int i)
    {
        return Off[i] + " " + OffName[i];
    }

    static string SpiritFull(int j)
    {
        return Spirit[j] + " " + SpiritName[j];
    }

    static string Road(int j)
    {
        return SpiritYellow[j] ? "yellow road" : "black road";
    }

    static string Utc(double jd)
    {
        return FromJD(jd).ToString("dd.MM.yyyy HH:mm") + " UT";
    }

    /// <summary>Чиновники и духи дня рождения и указанной даты, часы дня и календарь ближайших дней.</summary>
    public override Reading Compute(Profile p)
    {
        Moment birth = p.NeedBirth();
        Moment moment = p.TargetMoment();
        string deed = p.Text(Deed.Key);
        // An empty or unknown affair text falls back to the all-affairs mode, so later lookups by
        // deed only ever use one of the twenty names.
        if (deed.Length == 0 || !Deeds.Contains(deed))
        {
            deed = AllDeeds;
        }

        Book book = Book;
        DayInfo b = Day(birth.Local.Date, birth.Zone);
        DateTime bTrue = birth.TrueSolar;
        // The hour branch is taken from true solar time rather than clock time.
        int hour = HourBranch(bTrue.TimeOfDay.TotalHours);
        // Hour Dragon uses the month Dragon formula with the day branch in place of the month
        // branch, so the hour spirits restart from a different hour each day.
        int hourDragon = Mod((2 * b.DayBranch) - 4, 12);
        int hourSpirit = Mod(hour - hourDragon, 12);
        // Year branch comes from the pillar year of the birth instant in UT.
        int year = PillarYear(birth.JdUT);
        int yi = YearIndex(year);
        int yb = yi % 12;
        // The clashing branch is the opposite one, six places away: a 子 (0) year clashes with 午
        // (6) days.
        int clash = (yb + 6) % 12;

        // Same derivation for the target date, with its own zone and true solar time.
        DayInfo t = Day(moment.Local.Date, moment.Zone);
        DateTime tTrue = moment.TrueSolar;
        int tHour = HourBranch(tTrue.TimeOfDay.TotalHours);
        int tHourDragon = Mod((2 * t.DayBranch) - 4, 12);
        int tHourSpirit = Mod(tHour - tHourDragon, 12);

        Reading r = new();
        r.Tiles(new Tile("Birth officer", Off[b.Officer] + " " + OffName[b.Officer],
                "day " + GanZhi(b.DayIndex) + ", month " + Br(b.MonthBranch)),
            new Tile("Road spirit", Spirit[b.Spirit], SpiritName[b.Spirit] + ", " + Road(b.Spirit)),
            new Tile("Spirit of the birth hour", Spirit[hourSpirit], SpiritName[hourSpirit] + ", hour " + Br(hour)),
            new Tile("For " + t.Date.ToString("dd.MM.yyyy"), Off[t.Officer] + " · " + Spirit[t.Spirit],
                OffName[t.Officer] + ", " + SpiritName[t.Spirit]));
        // The portrait is passed as a delegate, so the circle is built only when the reading
        // displays it.
        r.Portrait("Circle of the birth month " + Br(b.MonthBranch), () => Circle(b, hourSpirit, "day of birth"));
        r.Note("Circle: outside — the branches of the days (south at the top), in the middle — the officers of the month, inside — the road spirits; gold — yellow road, pink — black road. The day is highlighted.");

        // Считается вслух: дни через юлианские дни, начало месяца — через солнечную долготу момента юэцзе.
        var c = new System.Text.StringBuilder();
        c.AppendLine("Birth: " + birth);
        // The calculation text repeats the same formulas with the actual numbers, so it must
        // change whenever Day() changes.
        AppendDay(c, b, birth.Zone, "day branch");
        c.AppendLine("  True solar time " + bTrue.ToString("HH:mm") + " → hour " + Br(hour) + " = " + hour + ".");
        c.AppendLine("  Dragon of the hours on a day " + Br(b.DayBranch) + ": (2 × " + b.DayBranch + " − 4) mod 12 = "
            + hourDragon + " → " + Br(hourDragon) + ".");
        c.AppendLine("  Spirit of the hour: (" + hour + " − " + hourDragon + ") mod 12 = " + hourSpirit + " → "
            + SpiritFull(hourSpirit) + ", " + Road(hourSpirit) + ".");
        c.AppendLine("  Year of birth " + GanZhi(yi) + " (" + Animals[yb] + "): the days " + Br(clash) + " clash with it.");
        c.AppendLine();
        c.AppendLine("For the date: " + moment);
        AppendDay(c, t, moment.Zone, "day branch");
        c.AppendLine("  True solar time " + tTrue.ToString("HH:mm") + " → hour " + Br(tHour) + "; spirit of the hour: ("
            + tHour + " − " + tHourDragon + ") mod 12 = " + tHourSpirit + " → " + SpiritFull(tHourSpirit) + ".");
        // Only the day branch is checked against the clash; officer and spirit do not soften it.
        if (t.DayBranch == clash)
        {
            c.AppendLine("  The day branch " + Br(t.DayBranch) + " clashes with the birth year " + Br(yb)
                + " (冲) — the day is not for this person.");
        }
        r.Calc("Calculation", c.ToString().TrimEnd());

        r.Head("Day of birth: " + OffName[b.Officer] + " and " + SpiritName[b.Spirit], b.Date.ToString("dd.MM.yyyy")
            + ", day " + GanZhi(b.DayIndex) + ", month " + Br(b.MonthBranch) + " · spirit of the hour — "
            + SpiritName[hourSpirit]);
        r.Card(book.Entry("The Officer as the Day of Birth", Off[b.Officer]), Tone.Gold, "Born on the day " + OffFull(b.Officer));
        r.Card(book.Entry("The Twelve Officers", Off[b.Officer]), Tone.Azure,
            OffFull(b.Officer) + " — rank “" + OffRank[b.Officer] + "”");
        r.Card(book.Entry("The Twelve Spirits of the Road", Spirit[b.Spirit]), SpiritYellow[b.Spirit] ? Tone.Gold : Tone.Rose,
            "Spirit of the day — " + SpiritFull(b.Spirit) + ", " + Road(b.Spirit));
        // Combination looks up the book text for this spirit–officer pair; the card tone follows
        // the road colour of the spirit.
        r.Card(Combination(book, b.Spirit, b.Officer), SpiritYellow[b.Spirit] ? Tone.Gold : Tone.Rose,
            SpiritName[b.Spirit] + " on a day of " + OffName[b.Officer] + " · month " + Br(b.MonthBranch));
        r.Card(book.Entry("The Twelve Spirits of the Road", Spirit[hourSpirit]), SpiritYellow[hourSpirit] ? Tone.Gold : Tone.Rose,
            "Spirit of the hour " + Br(hour) + " — " + SpiritFull(hourSpirit) + ", " + Road(hourSpirit));

        r.Head("Day for the date: " + t.Date.ToString("dd.MM.yyyy") + " — " + OffName[t.Officer] + " and " + SpiritName[t.Spirit],
            "day " + GanZhi(t.DayIndex) + ", month " + Br(t.MonthBranch) + " · rank “" + OffRank[t.Officer] + "”, "
            + Road(t.Spirit) + (t.DayBranch == clash ? " · clashes with the birth year" : ""));
        // On a term day the solar month changes, which is why the officer repeats yesterday's.
        if (t.TermDay)
        {
            r.Note("On this day the term " + JieGlyph[t.MonthBranch] + " “" + JieName[t.MonthBranch]
                + "” begins: the officer repeats yesterday's, and the road spirit moves two branches on.");
        }
        if (t.DayBranch == clash)
        {
            r.Note("The day branch " + Br(t.DayBranch) + " clashes with the branch of the birth year " + Br(yb)
                + ": however good the day may be for others, it is not suitable for this person.");
        }
        r.Card(book.Entry("The Twelve Officers", Off[t.Officer]), Tone.Azure,
            OffFull(t.Officer) + " — rank “" + OffRank[t.Officer] + "”");
        r.Card(book.Entry("The Twelve Spirits of the Road", Spirit[t.Spirit]), SpiritYellow[t.Spirit] ? Tone.Gold : Tone.Rose,
            "Spirit of the day — " + SpiritFull(t.Spirit) + ", " + Road(t.Spirit));
        r.Card(Combination(book, t.Spirit, t.Officer), SpiritYellow[t.Spirit] ? Tone.Gold : Tone.Rose,
            SpiritName[t.Spirit] + " on a day of " + OffName[t.Officer] + " · month " + Br(t.MonthBranch));
        r.Card(book.Entry("The Twelve Spirits of the Road", Spirit[tHourSpirit]),
            SpiritYellow[tHourSpirit] ? Tone.Gold : Tone.Rose,
            "Spirit of the hour " + Br(tHour) + " (" + tTrue.ToString("HH:mm") + " solar time) — "
            + SpiritFull(tHourSpirit) + ", " + Road(tHourSpirit));

        // Entries for the target day's officer are read from the book section that pairs officers
        // with affairs; each key starts with an affair name.
        List<BookEntry> affairs = Group(book, "The Twelve Officers and the Twenty Affairs", Off[t.Officer]);
        r.Head("Affairs of the day " + Off[t.Officer] + " " + OffName[t.Officer],
            deed == AllDeeds ? "the twenty kinds of affairs from the collection" : "chosen affair: " + deed);
        foreach (BookEntry e in affairs)
        {
            // In single-affair mode only the entry whose key begins with the chosen deed produces
            // a card.
            if (deed == AllDeeds || Book.Starts(e.Key, deed))
            {
                r.Card(e, Tone.Azure, e.Key + " — on a day of " + OffName[t.Officer] + " " + Off[t.Officer]);
            }
        }

        // Почасовая разбивка дня по истинному солнечному времени: у каждого часа — свой дух.
        List<string[]> hours = [];
        for (int h = 0; h < 12; h++)
        {
            // Hour spirit for each double hour, counted from the target day's hour Dragon.
            int hs = Mod(h - tHourDragon, 12);
            // Each branch covers two hours starting one hour before its even hour: 子 (0) gives
            // 23:00–01:00 and 午 (6) gives 11:00–13:00. The modulo in the end time keeps it within
            // 00–23.
            int span = Mod(2 * h - 1, 24);
            hours.Add([Br(h) + " " + BranchPinyin[h], span.ToString("00") + ":00–" + ((span + 2) % 24).ToString("00") + ":00",
                SpiritFull(hs), SpiritYellow[hs] ? "yellow, good" : "black", h == tHour ? "◀ now" : ""]);
        }
        r.Visual("Hours of the day " + t.Date.ToString("dd.MM.yyyy") + " (by true solar time)", () =>
            Fit(Vis.Table(["Hour", "Time", "Spirit", "Road", ""], hours)));

        // Окно календаря: 15 дней от указанной даты.
        List<DayInfo> calendar = [];
        // Every day in the window uses the target moment's zone, so the month can change within
        // the window on a term day.
        for (int k = 0; k < 15; k++)
        {
            calendar.Add(Day(t.Date.AddDays(k), moment.Zone));
        }
        List<string[]> days = [];
        foreach (DayInfo d in calendar)
        {
            // A day can carry both marks, joined by a semicolon: the clash with the birth year and
            // the start of a new term.
            string mark = d.DayBranch == clash ? "冲 with the birth year" : "";
            if (d.TermDay)
            {
                mark = (mark.Length > 0 ? mark + "; " : "") + "term " + JieGlyph[d.MonthBranch];
            }
            days.Add([d.Date.ToString("dd.MM") + " " + WeekdayShort[(int)d.Date.DayOfWeek], GanZhi(d.DayIndex),
                OffFull(d.Officer) + " · " + OffRank[d.Officer], SpiritFull(d.Spirit) + " · "
                + (SpiritYellow[d.Spirit] ? "yel." : "blk."), mark]);
        }
        r.Head("Nearest days", "from " + t.Date.ToString("dd.MM.yyyy") + " — " + 15
            + " days: officer, road spirit, clash with the birth year");
        r.Visual("Calendar for " + 15 + " days", () =>
            Fit(Vis.Table(["Date", "Day", "Officer", "Spirit", "Mark"], days)));
        // With one affair chosen, each of the 15 days gets a card with that affair's entry for the
        // day's officer.
        if (deed != AllDeeds)
        {
            foreach (DayInfo d in calendar)
            {
                BookEntry e = Group(book, "The Twelve Officers and the Twenty Affairs", Off[d.Officer]).FirstOrDefault(x => Book.Starts(x.Key, deed))!;
                // A day counts as good only when its spirit is on the yellow road and its branch
                // does not clash with the birth year.
                bool good = SpiritYellow[d.Spirit] && d.DayBranch != clash;
                r.Card(e, good ? Tone.Gold : Tone.Rose, d.Date.ToString("dd.MM.yyyy") + " — " + deed + ": "
                    + OffFull(d.Officer) + " · " + SpiritName[d.Spirit] + (d.DayBranch == clash ? " · 冲" : ""));
            }
        }
        // Second circle drawn for the target date's month, highlighting the target day.
        r.Visual("Circle of the month " + Br(t.MonthBranch) + " for the date", () => Circle(t, tHourSpirit, "for the date"));

        return r;
    }

    static void AppendDay(System.Text.StringBuilder c, DayInfo d, double zone, string word)
    {
        // Prints the day-number step as (JDN + 49) mod 60 and then the branch as that index mod
        // 12.
        c.AppendLine("  JDN " + d.Jdn + "; (" + d.Jdn + " + 49) mod 60 = " + d.DayIndex + " → day "
            + GanZhi(d.DayIndex) + ", " + word + " " + Br(d.DayBranch) + " = " + d.DayBranch + ".");
        // The next term's glyph is the following month's entry in JieGlyph, wrapping from 亥 (11)
        // back to Major Snow at 0.
        c.AppendLine("  " + JieGlyph[d.MonthBranch] + ": " + Utc(d.TermJd) + ", " + JieGlyph[(d.MonthBranch + 1) % 12]
            + ": " + Utc(d.NextTermJd) + " → month " + Br(d.MonthBranch) + " = " + d.MonthBranch
            + "." + (d.TermDay ? " (day of the term)" : ""));
        c.AppendLine("  Officer: (" + d.DayBranch + " − " + d.MonthBranch + ") mod 12 = " + d.Officer + " → " + OffFull(d.Officer) + ".");
        c.AppendLine("  Azure Dragon of the month: (2 × " + d.MonthBranch + " − 4) mod 12 = " + d.Dragon + " → " + Br(d.Dragon) + ".");
        c.AppendLine("  Spirit of the day: (" + d.DayBranch + " − " + d.Dragon + ") mod 12 = " + d.Spirit
            + " → " + SpiritFull(d.Spirit) + ", " + Road(d.Spirit) + ".");
    }

    static BookEntry? Combination(Book b, int spirit, int officer)
    {
        // Returns the first entry in the spirit's group whose key starts with the officer glyph,
        // or null if there is none.
        return Group(b, "The Twelve Spirits and the Twelve Officers", Spirit[spirit]).FirstOrDefault(e => Book.Starts(e.Key, Off[officer]));
    }

    /// <summary>Пары «термин — определение» книги под заголовком H3 в группе, которая открывается абзацем с её именем.</summary>
    static List<BookEntry> Group(Book b, string h3, string group)
    {
        List<BookEntry> list = [];
        // inside marks that the scan is under the wanted H3; entries marks that the scan is in the
        // wanted group's term–definition list.
        bool inside = false, entries = false;
        string? term = null;
        foreach (BookBlock block in b.Blocks)
        {
            if (block.Kind is BlockKind.H2 or BlockKind.H3)
            {
                // Once the group's entries have started, the next heading ends the group, so only
                // the first matching group is read.
                if (entries)
                {
                    break;
                }
                // An H2 heading, or an H3 with a different title, turns off the inside flag.
                inside = block.Kind == BlockKind.H3 && block.Text.StartsWith(h3, StringComparison.OrdinalIgnoreCase);
                continue;
            }
            if (!inside)
            {
                continue;
            }
            // Paragraph-like blocks open groups: the first whose text starts with the group name
            // starts collection, and any such block after that ends it.
            if (block.Kind is BlockKind.Para or BlockKind.Lead or BlockKind.Box)
            {
                if (entries)
                {
                    break;
                }
                entries = Book.Starts(block.Text, group);
            }
            else if (entries)
            {
                // A term is remembered until its definition arrives; a definition with no term
                // before it is skipped.
                if (block.Kind == BlockKind.Term)
                {
                    term = block.Text;
                }
                else if (block.Kind == BlockKind.Def && term != null)
                {
                    // Clearing the term after pairing ensures that a term is paired with one
                    // definition at most.
                    list.Add(new BookEntry { H3 = h3, Group = group, Key = term, Text = block.Text });
                    term = null;
                }
            }
        }
        // An empty list results when the heading or group is not found.
        return list;
    }

    static FrameworkElement Fit(FrameworkElement e)
    {
        // Minimum width keeps the wide tables from collapsing in narrow layouts.
        return new Border { MinWidth = 580, Child = e };
    }

    /* --- Круг: двенадцать секторов ветвей; снаружи — ветви дней, в середине — чиновники месяца,
     * внутри — духи дороги. День подсвечен, месяц отмечен радиальной стрелкой. --- */

    static Color Gold => Schemes.Gold;
    static Color Azure => Schemes.Azure;
    static Color Rose => Schemes.Rose;
    static Color Ink => Schemes.Ink;
    static Color Dim => Schemes.Dim;

    // Цвет чиновника: 成 и 开 — золото, 破 и 闭 — розовый, 除 定 执 危 — светло-жёлтый, прочие — лазурь.
    static Color OffTone(int i) => (i == 8 || i == 10) ? Gold
                                   : (i == 6 || i == 11) ? Rose
                                   : (i == 1 || i == 4 || i == 5 || i == 7) ? Color.FromRgb(232, 213, 138)
                                   : Azure;

    static FrameworkElement Circle(DayInfo d, int hourSpirit, string caption)
    {
        // Canvas is 620 × 632 and every ring is centred at (310, 316), with radii 112–292 for the
        // three bands and 100 for the inner disk.
        Canvas cv = Schemes.New(620, 632);
        Halo(cv, 310, 316, 308, Azure);
        double azD = Angle(d.DayBranch);
        // The day's 30° wedge spans all three bands and is drawn before the per-branch sectors,
        // with a glowing stroke.
        Sector(cv, 310, 316, 112, 292, azD - 15, azD + 15, Color.FromArgb(56, Gold.R, Gold.G, Gold.B), Color.FromArgb(224, Gold.R, Gold.G, Gold.B), 1.8, true);
        for (int b = 0; b < 12; b++)
        {
            double a0 = Angle(b);
            // Uses the same formulas as Day(), so each sector shows the officer and spirit that a
            // day of branch b would get in this month.
            int off = Mod(b - d.MonthBranch, 12), sp = Mod(b - d.Dragon, 12);
            bool hi = b == d.DayBranch;
            Color oc = OffTone(off);
            Color spc = SpiritYellow[sp] ? Gold : Rose;

            // Bands from the outside in: day branches at 240–292, officers at 172–240, spirits at
            // 112–172.
            Sector(cv, 310, 316, 240, 292, a0 - 15, a0 + 15, Color.FromArgb(22, 255, 255, 255), Color.FromArgb(96, Gold.R, Gold.G, Gold.B), 0.8);
            Sector(cv, 310, 316, 172, 240, a0 - 15, a0 + 15, Color.FromArgb(34, oc.R, oc.G, oc.B), Color.FromArgb(80, Gold.R, Gold.G, Gold.B), 0.8);
            Sector(cv, 310, 316, 112, 172, a0 - 15, a0 + 15, Color.FromArgb((byte)(SpiritYellow[sp] ? 38 : 20), spc.R, spc.G, spc.B), Color.FromArgb(80, Gold.R, Gold.G, Gold.B), 0.8);

            // Text positions sit at the middle radius of each band, with the glyph placed above
            // the reading or name.
            Point pb = At(310, 316, 266, a0);
            Schemes.T(cv, pb.X, pb.Y - 27, "子丑寅卯辰巳午未申酉戌亥"[b].ToString(), 27, hi ? Gold : Ink);
            Schemes.T(cv, pb.X, pb.Y + 6, BranchPinyin[b], 13, Dim);

            Point po = At(310, 316, 206, a0);
            Schemes.T(cv, po.X, po.Y - 29, Off[off], 28, hi ? Gold : oc, true, hi);
            Schemes.T(cv, po.X, po.Y + 6, OffName[off], OffName[off].Length > 10 ? 10.5 : 12.5, hi ? Ink : Dim);

            Point ps = At(310, 316, 142, a0);
            Schemes.T(cv, ps.X, ps.Y - 15, Spirit[sp], 18, hi ? Gold : spc, true, hi);
        }
        // Rings drawn after the sectors so their boundaries are on top.
        Schemes.Ring(cv, 310, 316, 292, Color.FromArgb(176, Gold.R, Gold.G, Gold.B), 1.4);
        Schemes.Ring(cv, 310, 316, 240, Color.FromArgb(144, Gold.R, Gold.G, Gold.B));
        Schemes.Ring(cv, 310, 316, 172, Color.FromArgb(112, Azure.R, Azure.G, Azure.B), 0.9);
        Schemes.Ring(cv, 310, 316, 112, Color.FromArgb(96, Azure.R, Azure.G, Azure.B), 0.9);

        // Радиальная стрелка месяца.
        Point im = At(310, 316, 294, Angle(d.MonthBranch));
        Point om = At(310, 316, 306, Angle(d.MonthBranch));
        Schemes.Line(cv, im.X, im.Y, om.X, om.Y, Azure, 2.4);

        // Central disk summarises the day: caption, officer, spirit, day pillar with month, and
        // the spirit of the hour.
        Schemes.Disk(cv, 310, 316, 100, Gold, true);
        Schemes.T(cv, 310, 236, caption, 13, Dim);
        Schemes.T(cv, 310, 256, Off[d.Officer], 42, Gold, true, true);
        Schemes.T(cv, 310, 310, OffName[d.Officer], 15, Ink, true, true);
        Schemes.T(cv, 310, 331, Spirit[d.Spirit] + " " + SpiritName[d.Spirit], 13,
            SpiritYellow[d.Spirit] ? Gold : Rose);
        Schemes.T(cv, 310, 350, GanZhi(d.DayIndex) + " · month " + Br(d.MonthBranch), 13, Dim);
        Schemes.T(cv, 310, 369, "hour: " + Spirit[hourSpirit], 13, SpiritYellow[hourSpirit] ? Gold : Rose);
        return cv;
    }

    /// <summary>
    /// Screen y grows downward, so 90° points down; each branch adds 30° clockwise on screen,
    /// putting 卯 (3) at 180° on the left and 午 (6) at 270° at the top.
    /// </summary>
    static double Angle(int branch) => 90 + (30 * branch); // ветвь 0 (子) — снизу, 午 — сверху

    static Point At(double cx, double cy, double r, double deg)
    {
        double rad = deg * Math.PI / 180;
        // Converts polar to canvas coordinates; with y growing downward, larger angles turn
        // clockwise on screen.
        return new Point(cx + (r * Math.Cos(rad)), cy + (r * Math.Sin(rad)));
    }

    static void Sector(Canvas cv, double cx, double cy, double r1, double r2, double a0, double a1,
        Color fill, Color stroke, double thick, bool glow = false)
    {
        // The ring sector is outlined as an outer arc from a0 to a1, a line inward, and an inner
        // arc back to a0, closed by IsClosed.
        PathFigure f = new()
        {
            StartPoint = At(cx, cy, r2, a0), IsClosed = true
        };
        // The large-arc flag is set only for spans over 180°; the 30° sectors here always use the
        // small arc.
        f.Segments.Add(new ArcSegment(At(cx, cy, r2, a1), new Size(r2, r2), 0, a1 - a0 > 180, SweepDirection.Clockwise, true));
        f.Segments.Add(new LineSegment(At(cx, cy, r1, a1), true));
        // The inner arc runs counterclockwise so the outline returns to the start without crossing
        // itself.
        f.Segments.Add(new ArcSegment(At(cx, cy, r1, a0), new Size(r1, r1), 0, a1 - a0 > 180, SweepDirection.Counterclockwise, true));
        // Hit testing is off, so the sectors do not capture mouse input meant for elements under
        // them.
        System.Windows.Shapes.Path sector = new()
        {
            Data = new PathGeometry(new[] { f }), IsHitTestVisible = false,
            Fill = new SolidColorBrush(fill), Stroke = new SolidColorBrush(stroke), StrokeThickness = thick,
        };
        // The glow is a zero-depth drop shadow in the stroke colour, so it spreads evenly around
        // the sector.
        if (glow)
        {
            sector.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 18, ShadowDepth = 0, Color = stroke, Opacity = 0.7
            };
        }
        cv.Children.Add(sector);
    }

    /* Мягкое радиальное сияние под кругом. */
    static void Halo(Canvas cv, double cx, double cy, double r, Color tone)
    {
        System.Windows.Shapes.Ellipse h = new()
        {
            Width = r * 2, Height = r * 2, IsHitTestVisible = false,
            Fill = new RadialGradientBrush
            {
                GradientStops = { new GradientStop(Color.FromArgb(36, tone.R, tone.G, tone.B), 0), new GradientStop(Color.FromArgb(0, tone.R, tone.G, tone.B), 1) },
            },
        };
        // Ellipses are positioned by their top-left corner, so the centre is shifted by the
        // radius.
        Canvas.SetLeft(h, cx - r);
        Canvas.SetTop(h, cy - r);
        cv.Children.Add(h);
    }
}
