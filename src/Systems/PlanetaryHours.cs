/*
 * Works out the planetary hours for a birth and for a chosen target moment and turns them into a
 * reading. Build splits an astrological day, from sunrise to the next sunrise, into twelve day
 * hours and twelve night hours. The lords of those hours run through the Chaldean order, starting
 * from the weekday ruler. DayOf picks the day that a moment belongs to, and IndexOf finds its
 * running hour. Compute does this for both moments, compares the day and hour lords through the
 * Friend table in Accord, tests the target hour against Lilly's rule for the rising sign, and
 * writes tiles, step-by-step texts, book cards and two dials.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Astrograph.Controls;
using Astrograph.Core;

namespace Astrograph.Systems
{
    /// <summary>
    /// The class keeps only static read-only tables; each Compute call builds its own Day objects,
    /// so calls share no mutable state.
    /// </summary>
    public sealed class PlanetaryHours : NumSystem
    {
        /// <summary>
        /// Kinds is also the list of keys for the per-kind answer card; Compute falls back to
        /// Kinds[5] when the stored choice is not one of these.
        /// </summary>
        static readonly string[] Kinds = { "Marriage and love", "Money", "Journey", "Illness", "Lawsuit and court", "Service and superiors", "Study", "Trade", "Lost things", "House and land", "Children", "Enemies" };
        static readonly Field KindField = Field.Choice("hours.kind", "Kind of question", Kinds, Kinds[5], "for the answer by the hour on the chosen date");

        public override int BookNo { get { return 7; } }
        public override string Name { get { return "Planetary Hours"; } }
        public override string Icon { get { return "\uE823"; } }
        /// <summary>
        /// The birth fields come first, then the target date, the target time and the question
        /// kind. Compute reads them through NeedBirth, TargetMoment and the kind key.
        /// </summary>
        public override Field[] Fields { get { return Field.Birth.Concat(new[] { Field.Target, Field.TargetTime, KindField }).ToArray(); } }

        /// <summary>
        /// Indexed by (int)DayOfWeek, so Sunday is 0.
        /// </summary>
        static string[] WeekdayName { get { return Words.Weekdays; } }               // Sunday .. Saturday
        /// <summary>
        /// Puts "the" before the Sun and the Moon only, giving "the Moon" but "Mars".
        /// </summary>
        static string Of(Body b) { return (b == Body.Sun || b == Body.Moon ? "the " : "") + Planets.Name(b); }
        /// <summary>
        /// Gives the position of a body in Planets.Chaldean. The hour-lord sequence and the rows
        /// and columns of Friend both use this index.
        /// </summary>
        static int Ch(Body b) { return Array.IndexOf(Planets.Chaldean, b); }

        /// <summary>
        /// The table is not symmetric, since a row gives one planet's view, so Accord reads both
        /// Friend[a,b] and Friend[b,a]. The diagonal is never read, because Accord catches equal
        /// bodies first.
        /// </summary>
        static readonly int[,] Friend =   // Friend[a, b]: attitude of a towards b: 1 friendly, 0 neutral, -1 hostile; Chaldean order
        {
            {  0,  1, -1,  1, -1,  1,  0 },
            {  1,  0, -1,  1,  1,  1,  1 },
            { -1, -1,  0, -1,  1, -1, -1 },
            { -1,  1,  1,  0,  1,  1,  1 },
            { -1,  1,  1,  1,  0,  1,  1 },
            {  1,  1, -1, -1,  1,  0, -1 },
            {  1,  1, -1,  1,  1, -1,  0 },
        };

        /// <summary>
        /// Classifies a day/hour pair from the two attitudes. The same planet gives double
        /// strength, both friendly gives harmony, and friendly with neutral gives inclination.
        /// Friendly with hostile gives tension. Every other mix (neutral/neutral, neutral/hostile,
        /// hostile/hostile) gives enmity. word is the bare name used as a book key; the return
        /// value adds a symbol for display.
        /// </summary>
        static string Accord(Body day, Body hour, out string word)
        {
            if (day == hour) { word = "Double strength"; return "◎ double strength"; }
            int mine = Friend[Ch(day), Ch(hour)], his = Friend[Ch(hour), Ch(day)];
            if (mine == 1 && his == 1) { word = "Harmony"; return "+ harmony"; }
            if ((mine == 1 && his == 0) || (mine == 0 && his == 1)) { word = "Inclination"; return "∼ inclination"; }
            if ((mine == 1 && his == -1) || (mine == -1 && his == 1)) { word = "Tension"; return "± tension"; }
            word = "Enmity"; return "− enmity";
        }
        /// <summary>
        /// Overload for callers that need only the displayed form.
        /// </summary>
        static string Accord(Body day, Body hour) { string w; return Accord(day, hour, out w); }

        // Solar intervals of day and night.  On days without sunrise or sunset, equal hours replace them.
        sealed class Day { public DateTime Date; public Body Lord; public readonly double[] Start = new double[25]; public double Rise, Set, NextRise; public bool Equal;
            /// <summary>
            /// Example: a sunrise at 6:00 and a sunset at 20:00 give 14 h / 12, which is 70-minute
            /// day hours. The remaining 10 h / 12 gives 50-minute night hours.
            /// </summary>
            public double DayHour { get { return (Set - Rise) / 12; } }
            public double NightHour { get { return (NextRise - Set) / 12; } }
            /// <summary>
            /// Hour 0 belongs to the day lord, and each later hour steps one place on in the
            /// Chaldean order, wrapping after seven. So k = 7 returns to the day lord.
            /// </summary>
            public Body HourLord(int k) { return Planets.Chaldean[(Ch(Lord) + k) % 7]; }
            /// <summary>
            /// Searches the 24 half-open intervals in turn. A time before sunrise is clamped to
            /// hour 0, and a time at or after the next sunrise to hour 23.
            /// </summary>
            public int IndexOf(double jd)
            {
                for (int k = 0; k < 24; k++) if (jd >= Start[k] && jd < Start[k + 1]) return k;
                return jd < Start[0] ? 0 : 23;
            } }
        static Day Build(DateTime date, Moment m)
        {
            // The lord comes from the DayOfWeek of the civil date on which the day's sunrise
            // falls.
            var d = new Day { Date = date.Date, Lord = Planets.WeekdayRuler[(int)date.DayOfWeek] };
            // Local civil midnight shifted by the zone offset in hours; jd1 is the same for the
            // following date and is used to find the next sunrise.
            double jd0 = Ephemeris.JD(date.Year, date.Month, date.Day, 0) - m.Zone / 24;
            var nx = date.Date.AddDays(1); double jd1 = Ephemeris.JD(nx.Year, nx.Month, nx.Day, 0) - m.Zone / 24;
            // Sun altitude in degrees for rising and setting.
            const double alt = -0.8333;
            d.Rise = Ephemeris.SunRiseSet(jd0, m.Lat, m.Lon, true, alt); d.Set = Ephemeris.SunRiseSet(jd0, m.Lat, m.Lon, false, alt);
            d.NextRise = Ephemeris.SunRiseSet(jd1, m.Lat, m.Lon, true, alt);
            // NaN marks a date on which the Sun does not reach that altitude. Events out of order
            // are handled the same way, so the Start table keeps boundaries that rise in order.
            if (double.IsNaN(d.Rise) || double.IsNaN(d.Set) || double.IsNaN(d.NextRise) || d.Set <= d.Rise || d.NextRise <= d.Set)
            {
                d.Equal = true;
                // Equal hours: the day starts at 6:00 shifted by longitude (one day per 360°), the
                // night half a day later and the next day one day later. This gives hours of 60
                // minutes each.
                d.Rise = Ephemeris.JD(date.Year, date.Month, date.Day, 6) - m.Lon / 360; d.Set = d.Rise + .5; d.NextRise = d.Rise + 1;
            }
            // k runs up to 12, so Start[12] lands exactly on Set. The night loop starts at 13 and
            // ends with Start[24] equal to NextRise.
            for (int k = 0; k <= 12; k++) d.Start[k] = d.Rise + k * d.DayHour;
            for (int k = 1; k <= 12; k++) d.Start[12 + k] = d.Set + k * d.NightHour;
            return d;
        }
        static Day DayOf(Moment m)
        {
            // Takes the civil date of the moment in its own zone. A moment before that date's
            // sunrise still belongs to the previous date's night. For example, 4:30 with sunrise
            // at 5:40 takes the lord of the previous weekday.
            var day = Ephemeris.FromJD(m.JdUT + m.Zone / 24).Date;
            var d = Build(day, m);
            if (m.JdUT < d.Rise) d = Build(day.AddDays(-1), m);
            return d;
        }
        // Event times are shown in the date's own clock: civil for zone time, true solar for local time.
        static DateTime Show(double jd, Moment m)
        {
            if (m.IsLmt)
                return Ephemeris.FromJD(jd + m.Lon / 360 + Moment.EquationOfTime(jd) / 1440);
            return Ephemeris.FromJD(jd + m.Zone / 24);
        }
        static string Hm(double jd, Moment m) { return Show(jd, m).ToString("H:mm"); }
        /// <summary>
        /// Converts days to minutes with up to two decimals, e.g. 70/1440 days gives "70".
        /// </summary>
        static string Min(double days) { return (days * 1440).ToString("0.##", Zodiac.En); }
        static string Span(double days) // hours and minutes, and the same in minutes
        {
            // Rounds to whole minutes first, so 0.0625 days gives 90 and "1 h 30 min = 90 min".
            int m = (int)Math.Round(days * 1440);
            return (m / 60) + " h " + (m % 60) + " min = " + m + " min";
        }
        /// <summary>
        /// Index 0–11 gives "1st day" to "12th day", and 12–23 gives "1st night" to "12th night".
        /// </summary>
        static string HourName(int k) { return k >= 12 ? Words.Ord(k - 11) + " night" : Words.Ord(k + 1) + " day"; }
        static string G(Body b) { return Planets.Glyph(b); }

        public override Reading Compute(Profile p)
        {
            var birth = p.NeedBirth();
            var target = p.TargetMoment();
            string kind = p.Text(KindField.Key);
            // An empty or unknown stored kind falls back to "Service and superiors".
            if (Array.IndexOf(Kinds, kind) < 0) kind = Kinds[5];
            string measure = birth.IsLmt ? "true solar time" : "zone time " + birth.ZoneText;

            // At birth.
            var bd = DayOf(birth);
            int bk = bd.IndexOf(birth.JdUT);
            var bl = bd.HourLord(bk);
            // Minutes to the end of the hour and since its start. edge is 1 within five minutes of
            // the coming hour and −1 within five minutes after the start; in a very short hour
            // where both hold, 1 wins. Example: a birth 3 minutes before the boundary gives edge
            // 1.
            double untilNext = (bd.Start[bk + 1] - birth.JdUT) * 1440;
            double sincePrev = (birth.JdUT - bd.Start[bk]) * 1440;
            int edge = untilNext < 5 ? 1 : (sincePrev < 5 ? -1 : 0);
            Body? other = null;
            // After hour 23 the next hour opens the following day. Its lord is one Chaldean place
            // past hour 23's lord, by the same stepping HourLord uses.
            if (edge == 1) other = bk < 23 ? bd.HourLord(bk + 1) : Planets.Chaldean[(Ch(bd.HourLord(23)) + 1) % 7];
            // Before hour 0, the previous hour's lord is the day lord's Chaldean predecessor, one
            // place back in the same sequence.
            if (edge == -1) other = bk > 0 ? bd.HourLord(bk - 1) : Planets.Chaldean[(Ch(bd.Lord) + 6) % 7];

            // Now or at the target moment.
            var td = DayOf(target);
            int tk = td.IndexOf(target.JdUT);
            var tl = td.HourLord(tk);
            // Only the chart's ascendant is used, to choose the Lilly's rule row.
            var ch = Chart.Of(target);
            int asc = Zodiac.Sign(ch.Asc);
            var book = Book;
            var ripe = RipeHours(book, asc);
            bool isRipe = ripe.Contains(tl);

            var reading = new Reading();
            reading.Tiles(new Tile("Day of birth", G(bd.Lord) + " " + Planets.Name(bd.Lord), WeekdayName[(int)bd.Date.DayOfWeek] + " " + bd.Date.ToString("dd.MM.yyyy")),
                new Tile("Hour of birth", G(bl) + " " + Planets.Name(bl), HourName(bk) + (other.HasValue ? ", at the edge ♦ " + G(other.Value) : "")),
                new Tile(target.Local.Date == DateTime.Today ? "Now" : "On " + target.Local.ToString("dd.MM.yyyy"), "day " + G(td.Lord) + " · hour " + G(tl), HourName(tk) + ", " + Accord(td.Lord, tl)),
                new Tile("Is the question ripe?", isRipe ? "yes" : "no", "Asc " + Zodiac.Names[asc] + ", ruler " + G(Zodiac.Ruler[asc])));
            // The target tile label and the dial mark both switch to "now" when the target's local
            // date is today.
            reading.Portrait("Hours of " + WeekdayName[(int)td.Date.DayOfWeek] + " " + td.Date.ToString("dd.MM.yyyy"), () => Clock(td, target, tk, target.Local.Date == DateTime.Today ? "now" : "moment"));

            // 1. At birth.
            var sb = new StringBuilder();
            var local = birth.Local;
            // This can differ from bd. bd is the astrological day, while birthday always uses the
            // civil date, so its sunrise is the one the pre-sunrise message quotes.
            var birthday = Build(local.Date, birth);   // sunrise and sunset of the local civil date of birth
            sb.AppendLine("BIRTH: " + birth);
            sb.AppendLine("1. The astrological day.");
            // bd is earlier than the civil date only when DayOf stepped back, which means the
            // birth was before sunrise.
            if (bd.Date < local.Date)
            {
                sb.AppendLine("   Birth before sunrise on " + local.ToString("dd.MM") + " (" + Hm(birthday.Rise, birth) + ").");
                sb.AppendLine("   So it is still the night of " + bd.Date.ToString("dd.MM") + " — " + WeekdayName[(int)bd.Date.DayOfWeek].ToUpper() + ". Lord of the day: " + G(bd.Lord) + " " + Planets.Name(bd.Lord) + ".");
            }
            else
                sb.AppendLine("   After sunrise on " + bd.Date.ToString("dd.MM") + " — " + WeekdayName[(int)bd.Date.DayOfWeek].ToUpper() + ". Lord of the day: " + G(bd.Lord) + " " + Planets.Name(bd.Lord) + ".");
            sb.AppendLine("2. Measure of time: " + measure + ".");
            if (birth.IsLmt)
            {
                // EquationOfTime is read in minutes here, matching the /1440 in Show.
                double eot = Moment.EquationOfTime(birth.JdUT);
                sb.AppendLine("   Local mean " + birth.Local.ToString("H:mm") + ", equation of time " +
                    eot.ToString("+0.0;−0.0", Zodiac.En) + " min → true solar " + Hm(birth.JdUT, birth) + ".");
            }
            AppendDay(sb, "3.", bd, birth);
            bool night = bk >= 12;
            // The anchor is sunset for night hours and sunrise for day hours, and span is the
            // matching hour length. Example: 95 minutes after sunrise with 70-minute hours gives f
            // = 1.36, the 2nd day hour, the same as bk % 12 + 1.
            double anchor = night ? bd.Set : bd.Rise, span = night ? bd.NightHour : bd.DayHour;
            sb.AppendLine("4. Number of the " + (night ? "night" : "day") + " hour.");
            sb.AppendLine("   From " + (night ? "sunset" : "sunrise") + " to birth: " + Hm(birth.JdUT, birth) + " − " + Hm(anchor, birth) + " = " + Span(birth.JdUT - anchor) + ".");
            double f = (birth.JdUT - anchor) / span;
            sb.AppendLine("   " + Min(birth.JdUT - anchor) + " : " + Min(span) + " = " + f.ToString("0.00", Zodiac.En) + " → the " + Words.Ord(bk % 12 + 1) + " " + (night ? "night" : "day") + " hour is running.");
            sb.AppendLine("5. Hours of " + WeekdayName[(int)bd.Date.DayOfWeek] + " (from " + G(bd.Lord) + " in the Chaldean order):");
            AppendList(sb, bd, birth);
            sb.AppendLine("   " + HourName(bk) + " hour — " + G(bl) + " " + Planets.Name(bl) + ", from " + Hm(bd.Start[bk], birth) + " to " + Hm(bd.Start[bk + 1], birth) + ".");
            // Skipped for the last night hour, whose successor begins the next astrological day.
            if (bk < 23) sb.AppendLine("   Birth at " + Hm(birth.JdUT, birth) + " — " + Math.Round(untilNext) + " min before the hour of " + Of(bd.HourLord(bk + 1)) + ", " + Math.Round(sincePrev) + " min after the start of its own hour.");
            // other.Value is read only when edge is nonzero, which is exactly when other was set.
            sb.AppendLine("   Edge (less than five minutes): " + (edge == 1 ? "yes — the coming hour " + G(other.Value) + " “knocks at the door”"
                                                              : (edge == -1 ? "yes — the departing hour " + G(other.Value) + " gives the foundation" : "no")));
            // 6. Combination of the two rulers.
            sb.AppendLine("6. Accord of day and hour: " + G(bd.Lord) + " and " + G(bl) + " → " + Accord(bd.Lord, bl) + ".");
            if (bk < 23)
                sb.AppendLine("   Next hour: " + G(bd.Lord) + " and " + G(bd.HourLord(bk + 1)) + " → " + Accord(bd.Lord, bd.HourLord(bk + 1)) + ".");
            sb.Append("RESULT: day of " + Of(bd.Lord) + ", hour of " + Of(bl) + (other.HasValue ? "; at the edge — the hour of " + Of(other.Value) : "") + ".");
            reading.Calc("Calculation of the hour of birth", sb.ToString());

            // The target moment.
            var tb = new StringBuilder();
            tb.AppendLine("FOR THE DATE: " + target.Local.ToString("dd.MM.yyyy HH:mm") + " (" + target.ZoneText + "), place of birth");
            tb.AppendLine("Astrological day: " + WeekdayName[(int)td.Date.DayOfWeek] + " " + td.Date.ToString("dd.MM") + ", lord of the day " + G(td.Lord) + " " + Planets.Name(td.Lord));
            AppendDay(tb, "", td, target);
            tb.AppendLine("Now " + Hm(target.JdUT, target) + " → " + HourName(tk) + " hour, " + G(tl) + " " + Planets.Name(tl) + " (" + Hm(td.Start[tk], target) + "–" + Hm(td.Start[tk + 1], target) + ")");
            tb.AppendLine("Accord: " + G(td.Lord) + " and " + G(tl) + " → " + Accord(td.Lord, tl));
            tb.AppendLine("Lilly's rule: " + Zodiac.Names[asc] + " is rising (" + Zodiac.Short(ch.Asc) + "), its ruler " + G(Zodiac.Ruler[asc]) + ";");
            tb.Append("  ripe hours: " + string.Join(" ", ripe.Select(G)) + " → hour " + G(tl) + (isRipe ? ": the question is ripe" : ": the question is not ripe"));
            reading.Calc("Hours for the date", tb.ToString());

            // The book.
            reading.Head("Birth: day of " + Of(bd.Lord) + ", hour of " + Of(bl), "the lord of the hour opens the seal of the soul, the lord of the day is the general background");
            // The birth cards show the hour lord first, then the day lord, then their combination.
            // A birth at an edge adds a second combination with the neighbouring hour.
            reading.Card(WestBookKit.Find(book, G(bl) + " " + Planets.Name(bl), "Born in the hour", true), Tone.Gold, "Born in the hour of " + Of(bl));
            reading.Card(WestBookKit.Find(book, G(bd.Lord) + " " + Planets.Name(bd.Lord), "As lord of the day", true), Tone.Azure, "Day of " + Of(bd.Lord) + " — the background of life");
            Combination(book, reading, bd.Lord, bl, Tone.Gold);
            if (other.HasValue)
            {
                reading.Note((edge == 1 ? "The coming" : "The departing") + " hour of " + Of(other.Value) + ": the birth is at the edge of the hours; by the rule, both planets are taken into account.");
                Combination(book, reading, bd.Lord, other.Value, Tone.Rose);
            }
            reading.Head((target.Local.Date == DateTime.Today ? "Now: " : "On " + target.Local.ToString("dd.MM.yyyy") + ": ") + "day of " + Of(td.Lord) + ", hour of " + Of(tl), "the lord of the hour decides what can be begun now; the lord of the day is the weather in which the traveller walks");
            reading.Card(WestBookKit.Find(book, G(tl) + " " + Planets.Name(tl), "What to begin in the hour", true), Tone.Gold, "What to begin in the hour of " + Of(tl));
            reading.Card(WestBookKit.Find(book, G(tl) + " " + Planets.Name(tl), "What to avoid", true), Tone.Rose, "What to avoid in the hour of " + Of(tl));
            reading.Card(WestBookKit.Find(book, G(tl) + " " + Planets.Name(tl), "Question asked in the hour", true), Tone.Azure, "Question asked in the hour of " + Of(tl));
            // The answer for the chosen kind is looked up under the hour lord's question section,
            // using the kind itself as the key.
            reading.Card(WestBookKit.Find(book, "Question in the hour of " + G(tl) + " " + Planets.Name(tl), kind, false), Tone.Gold, "Answer by the hour: " + kind.ToLower());
            // The target's day-lord card is left out when it would repeat the birth day lord
            // already shown.
            if (td.Lord != bd.Lord)
                reading.Card(WestBookKit.Find(book, G(td.Lord) + " " + Planets.Name(td.Lord), "As lord of the day", true), Tone.Azure, "Day of " + Of(td.Lord));
            Combination(book, reading, td.Lord, tl, Tone.Azure);
            // Uses the first paragraph of the Lilly's Rule section, tinted gold or rose by the
            // result.
            reading.Card(isRipe ? "Lilly's rule: the question is ripe" : "Lilly's rule: the question is not ripe", WestBookKit.Paras(book, "Lilly's Rule", false).FirstOrDefault(), isRipe ? Tone.Gold : Tone.Rose);

            reading.Visual("Hours of birth: the day of " + WeekdayName[(int)bd.Date.DayOfWeek] + " " + bd.Date.ToString("dd.MM.yyyy"), () => Clock(bd, birth, bk, "birth"));
            reading.Visual("Day hours " + td.Date.ToString("dd.MM.yyyy"), () => Vis.Table(new[] { "Hour", "Start", "Lord", "Accord with the day" }, Rows(td, target, 0, tk)));
            reading.Visual("Night hours", () => Vis.Table(new[] { "Hour", "Start", "Lord", "Accord with the day" }, Rows(td, target, 12, tk)));
            return reading;
        }

        /// <summary>
        /// Builds rows from index from to from+11. Only the row whose index equals now gets the ▶
        /// marker, so a running night hour leaves the day table unmarked.
        /// </summary>
        static List<string[]> Rows(Day d, Moment m, int from, int now)
        {
            var rows = new List<string[]>();
            for (int k = from; k < from + 12; k++)
            {
                var l = d.HourLord(k);
                rows.Add(new[] { (k == now ? "▶ " : "") + HourName(k), Hm(d.Start[k], m), G(l) + " " + Planets.Name(l), Accord(d.Lord, l) });
            }
            return rows;
        }
        static void AppendDay(StringBuilder sb, string num, Day d, Moment m)
        {
            // With a step number, the following lines are indented by three spaces; the target
            // text passes no number and gets no indent.
            string n = num.Length > 0 ? num + " " : "", s = num.Length > 0 ? "   " : "";
            // On equal-hour days the labels change from sunrise/sunset to the start of day and
            // night.
            if (d.Equal) sb.AppendLine(n + "The Sun does not rise or does not set on this day: equal hours from 6:00 local solar time.");
            sb.AppendLine((d.Equal ? s : n) + (d.Equal ? "Start of the day " : "Sunrise ") + d.Date.ToString("dd.MM") + " " + Hm(d.Rise, m) + (d.Equal ? ", start of the night " : ", sunset ") + Hm(d.Set, m) + (d.Equal ? ", start of the next day " : ", sunrise ") + d.Date.AddDays(1).ToString("dd.MM") + " " + Hm(d.NextRise, m) + ".");
            sb.AppendLine(s + "Day = " + Hm(d.Set, m) + " − " + Hm(d.Rise, m) + " = " + Span(d.Set - d.Rise) + " → day hour " + Min(d.DayHour) + " min.");
            // The "+ 24:00" in the text reflects that the next sunrise falls on the following
            // date; the span itself is taken from the Julian days.
            sb.AppendLine(s + "Night = " + Hm(d.NextRise, m) + " + 24:00 − " + Hm(d.Set, m) + " = " + Span(d.NextRise - d.Set) + " → night hour " + Min(d.NightHour) + " min.");
        }
        static void AppendList(StringBuilder sb, Day d, Moment m)
        {
            sb.Append("   day:    ");
            // Day hours list lord glyphs only; night hours also give start times and wrap after
            // the sixth one (k == 17).
            for (int k = 0; k < 12; k++) sb.Append(" " + (k + 1) + G(d.HourLord(k)));
            sb.AppendLine();
            sb.Append("   night:  ");
            for (int k = 12; k < 24; k++) { sb.Append(" " + (k - 11) + G(d.HourLord(k)) + " " + Hm(d.Start[k], m)); if (k == 17) sb.Append("\n           "); }
            sb.AppendLine();
        }

        /// <summary>One pair of the Forty-Nine Combinations: the lord of the day and the lord of the hour.</summary>
        static void Combination(Book b, Reading r, Body day, Body hour, Tone tone)
        {
            // word is the plain accord name, used below as a paragraph key; accord is the
            // displayed form.
            string word, accord = Accord(day, hour, out word);
            // The weekday name comes from the day lord's position in WeekdayRuler, not from a
            // date.
            int wd = Array.IndexOf(Planets.WeekdayRuler, day);
            string fullKey = WeekdayName[wd] + " " + G(day) + " · hour of " + G(hour) + " " + Planets.Name(hour);
            var full = WestBookKit.Find(b, "Forty-Nine Combinations of Day and Hour — Full", fullKey, false);
            r.Card(full, tone, full != null ? full.Key : null);
            // Orders the pair by Chaldean position, so a day/hour pair and its swap look up the
            // same row.
            Body lo = Ch(day) <= Ch(hour) ? day : hour, hi = Ch(day) <= Ch(hour) ? hour : day;
            var pair = WestBookKit.Row(b, "Friendship and Enmity of the Planets in Pairs", G(lo) + " " + G(hi), false, null, 0);
            WestBookKit.RowCard(r, pair, 4, Tone.Azure, "Pair " + G(lo) + " " + G(hi) + ": " + accord);
            r.Card("Accord: " + accord, WestBookKit.Lead(WestBookKit.Para(b, "Accord of the Lord of the Day and the Lord of the Hour", word + ".")), Tone.Azure);
        }

        /// <summary>Lilly's rule: which hours agree with the rising sign.</summary>
        static List<Body> RipeHours(Book b, int ascSign)
        {
            var found = new List<Body>();
            // The row is keyed by the ascendant sign's glyph. Each of Planets.Seven whose glyph
            // appears in its third cell is kept, in Planets.Seven order.
            var cell = WestBookKit.Row(b, "Lilly's Rule", Zodiac.Glyphs[ascSign], false);
            // A missing or short row gives an empty list, so no hour counts as ripe.
            if (cell == null || cell.Count < 3) return found;
            foreach (var l in Planets.Seven)
                if (cell[2].Contains(G(l))) found.Add(l);
            return found;
        }

        // The 24-hour dial: twelve day sectors and twelve night sectors with their own lords.
        static Color Gold { get { return Schemes.Gold; } }
        static Color Azure { get { return Schemes.Azure; } }
        static Color Rose { get { return Schemes.Rose; } }
        static Color Ink { get { return Schemes.Ink; } }
        static Color Dim { get { return Schemes.Dim; } }
        // Each hour is tinted by the planetary tone of its own lord.
        static Color ToneOf(Body l)
        {
            switch (l)
            {
                case Body.Sun: case Body.Jupiter: return Gold;
                case Body.Saturn: return Color.FromRgb(0xB8, 0xA8, 0xE8);
                case Body.Mars: return Rose;
                case Body.Moon: case Body.Venus: return Azure;
                // Mercury, and any body not listed above, gets the green tint.
                default: return Color.FromRgb(0x9F, 0xE0, 0xC8);
            }
        }

        static FrameworkElement Clock(Day d, Moment m, int now, string mark)
        {
            const double cx = 310, cy = 316;
            // Clock hour (0–24) of a Julian day in the display clock, zone time or true solar
            // time.
            Func<double, double> hourOf = jd => Show(jd, m).TimeOfDay.TotalHours;
            // Puts noon at the top and midnight at the bottom, with hours advancing clockwise.
            // Example: h = 18 gives an angle of π/2, the right side, and h = 6 the left side.
            Func<double, double, Point> polar = (h, rr) => { double ang = (h - 12) / 24 * 2 * Math.PI; return new Point(cx + rr * Math.Sin(ang), cy - rr * Math.Cos(ang)); };
            var cv = Schemes.New(cx * 2, 630);
            WestBookKit.Halo(cv, cx, cy, 302, Azure);
            for (int k = 0; k < 24; k++)
            {
                double h0 = hourOf(d.Start[k]), h1 = hourOf(d.Start[k + 1]);
                // An hour that crosses midnight, such as 23:40–0:30, ends at a smaller clock hour.
                // Adding 24 keeps the sector's end after its start.
                if (h1 < h0) h1 += 24;
                var l = d.HourLord(k);
                var tint = ToneOf(l);
                bool cur = k == now;
                // The alpha is 0x55 for the current hour, 0x26 for day hours and 0x12 for night
                // hours, so night sectors look dimmer.
                var fill = Color.FromArgb((byte)(cur ? 0x55 : (k < 12 ? 0x26 : 0x12)), tint.R, tint.G, tint.B);
                // Sectors span radii 150 to 262. Glyphs sit at 218, hour numbers at 166, and
                // boundary times just outside at 278.
                var sector = Sector(cv, polar, h0, h1, 150, 262, fill, cur ? Gold : Color.FromArgb(0x70, Gold.R, Gold.G, Gold.B), cur ? 2 : .8);
                if (cur) sector.Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 0, Color = Gold, Opacity = .75 };
                var g = polar((h0 + h1) / 2, 218);
                Wheel.Glyph(cv, g, G(l), k < 12 ? 24 : 19, tint, HourName(k) + " hour — " + Planets.Name(l));
                var nb = polar((h0 + h1) / 2, 166);
                // k % 12 + 1 numbers the day hours and the night hours 1–12 separately.
                WestBookKit.Label(cv, nb.X, nb.Y - 8, (k % 12 + 1).ToString(), 11, k < 12 ? Ink : Dim, 30);
                var tb = polar(h0, 278);                           // boundary time on its radius
                WestBookKit.Label(cv, tb.X, tb.Y - 8, Show(d.Start[k], m).ToString("H:mm"), 10, Dim, 44);
            }
            Schemes.Ring(cv, cx, cy, 262, Color.FromArgb(0xB0, Gold.R, Gold.G, Gold.B), 1.3);
            Schemes.Ring(cv, cx, cy, 150, Color.FromArgb(0x90, Gold.R, Gold.G, Gold.B), 1);
            // A chord joins the sunrise and sunset points on the outer ring.
            var rise = polar(hourOf(d.Rise), 262); var set = polar(hourOf(d.Set), 262);   // line SUNRISE–SUNSET
            Schemes.Line(cv, rise.X, rise.Y, set.X, set.Y, Color.FromArgb(0x60, Azure.R, Azure.G, Azure.B), 1, true);
            // The needle runs from the centre disk's edge at radius 96 to just past the outer
            // ring, at the moment's own clock hour.
            double hnow = hourOf(m.JdUT);                        // the needle stands on the current hour sector
            var tip = polar(hnow, 264); var beg = polar(hnow, 96);
            Schemes.Line(cv, beg.X, beg.Y, tip.X, tip.Y, Rose, 2.6);
            WestBookKit.Dot(cv, tip.X, tip.Y, 5, Rose);
            WestBookKit.Label(cv, cx, cy + 56, mark + " " + Show(m.JdUT, m).ToString("H:mm"), 13, Rose, 130, true);
            Schemes.Disk(cv, cx, cy, 96, Gold, false);
            Wheel.Glyph(cv, new Point(cx, cy - 18), G(d.Lord), 50, Gold, "Lord of the day — " + Planets.Name(d.Lord));
            WestBookKit.Label(cv, cx, cy + 16, WeekdayName[(int)d.Date.DayOfWeek], 14, Ink, 150, true);
            WestBookKit.Label(cv, cx, cy + 34, d.Date.ToString("dd.MM.yyyy"), 12, Dim, 150);
            WestBookKit.Label(cv, cx, 14, "noon", 11, Dim, 100);
            return cv;
        }

        // A ring sector drawn in one stroke: outer edge, then the inner arc back.
        static Path Sector(Canvas cv, Func<double, double, Point> at, double h0, double h1, double r1, double r2, Color fill, Color stroke, double thick)
        {
            // The large-arc flag is set for spans over 12 clock hours, i.e. more than half the
            // dial.
            bool big = h1 - h0 > 12;
            var fig = new PathFigure { StartPoint = at(h0, r1), IsClosed = true };
            fig.Segments.Add(new LineSegment(at(h0, r2), true));
            // Clockwise on screen matches increasing clock hour under the polar mapping. So the
            // outer arc runs from h0 to h1, and the inner arc returns counterclockwise to close
            // the ring piece.
            fig.Segments.Add(new ArcSegment(at(h1, r2), new Size(r2, r2), 0, big, SweepDirection.Clockwise, true));
            fig.Segments.Add(new LineSegment(at(h1, r1), true));
            fig.Segments.Add(new ArcSegment(at(h0, r1), new Size(r1, r1), 0, big, SweepDirection.Counterclockwise, true));
            var geo = new PathGeometry(); geo.Figures.Add(fig);
            var p = new Path { Data = geo, Fill = new SolidColorBrush(fill), Stroke = new SolidColorBrush(stroke), StrokeThickness = thick };
            cv.Children.Add(p); return p;
        }
    }
}
