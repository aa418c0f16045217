/*
 * Computes primary directions for a birth profile and a target date, and builds the whole reading
 * from them. Compute fills ten natal longitudes and lists each promissor–significator–aspect
 * contact whose forward arc is above zero and at most 90°. ArcKey turns each arc into an age, and
 * the list is sorted by age. The contacts within a year of the target age drive the tiles, the
 * wheel, the worked calculation and the book cards. The full list feeds the life table, the
 * per-decade cards and the Timeline scale. Static helpers at the end format numbers and dates and
 * fetch book paragraphs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Astrograph.Controls;
using Astrograph.Core;

namespace Astrograph.Systems
{
    /// <summary>
    /// Symbolic directions (primary directions). The natal chart is projected onto the date
    /// by ARC: every point of the sky is moved by the same amount of degrees, so the mutual
    /// positions are preserved. The arc per year of life is given by the chosen key: Naibod
    /// (0°59′08″ a year), Ptolemy (1° a year) or the solar arc (the true motion of the Sun).
    /// The directed points are the seven planets, the Ascendant and the Midheaven; the Lot of
    /// Fortune is touched only as a significator. The light of the time is the Sun by day and
    /// the Moon by night.
    /// </summary>
    public sealed class Directions : NumSystem
    {
        public override int BookNo => 16;
        public override string Name => "Symbolic Directions";
        public override string Icon => "";

        /// <summary>Naibod's key: degrees of arc per year of life.</summary>
        private const double Naibod = 0.985647;
        /// <summary>
        /// Mean tropical year in days. It turns the day span between birth and target into an age,
        /// and When turns an age back into a calendar date.
        /// </summary>
        private const double Year = 365.2422;
        private const double MaxArc = 90;     // directions are not cast beyond 90°

        private static readonly Field KeyField = Field.Choice("dir.key", "Key",
            new[] { "Naibod", "Ptolemy", "solar arc" }, "Naibod",
            "measure of arc per year of life; the treatise examples use Naibod");

        /// <summary>
        /// Order matches slots 0–6 of the natal longitude array and of the Sym, Disk and Names
        /// arrays.
        /// </summary>
        private static readonly Body[] Seven =
        {
            Body.Sun, Body.Moon, Body.Mercury, Body.Venus, Body.Mars, Body.Jupiter, Body.Saturn,
        };
        // directed points: the seven, the Ascendant and the Midheaven; the lot only as a significator
        private static readonly string[] Sym =
        {
            "☉", "☽", "☿", "♀", "♂", "♃", "♄", "Asc", "MC", "Fortune",
        };
        /// <summary>
        /// Shorter labels for the wheel. They share the index of Sym and Names: 0–6 the planets, 7
        /// Ascendant, 8 Midheaven, 9 the lot.
        /// </summary>
        private static readonly string[] Disk =
        {
            "☉", "☽", "☿", "♀", "♂", "♃", "♄", "As", "MC", "⊗",
        };
        private static readonly string[] Names =
        {
            "Sun", "Moon", "Mercury", "Venus", "Mars", "Jupiter", "Saturn",
            "Ascendant", "Midheaven", "Lot of Fortune",
        };
        /// <summary>
        /// Nine entries, one per directed point, so its length bounds the promissor loop and leaves
        /// the lot out.
        /// </summary>
        private static readonly string[] Section =
        {
            "Directed Sun", "Directed Moon", "Directed Mercury", "Directed Venus", "Directed Mars",
            "Directed Jupiter", "Directed Saturn", "Directed Ascendant", "Directed Midheaven",
        };
        private static readonly string[] PromissorPara =
        {
            "The Sun", "The Moon", "Mercury", "Venus", "Mars", "Jupiter", "Saturn",
            "The Ascendant", "The Midheaven",
        };

        /// <summary>
        /// Parallel arrays indexed by Hit.Asp. Index 0 is conjunction, 2 and 4 are tense, and 1 and
        /// 3 are soft.
        /// </summary>
        private static readonly string[] AspGlyph = { "☌", "⚹", "□", "△", "☍" };
        private static readonly string[] AspName = { "conjunction", "sextile", "square", "trine", "opposition" };
        private static readonly double[] AspAngle = { 0, 60, 90, 120, 180 };

        /// <summary>
        /// One contact: promissor P (0–8) moved by arc onto the aspect point of significator S
        /// (0–9). Side is +1 or −1 for the forward or backward aspect point.
        /// </summary>
        private sealed class Hit
        {
            public int P, S, Asp, Side;
            public double Arc, Age;

            public string Kind => Asp == 0 ? "conjunction" : Soft ? "harmony" : "tension";
            public string Short => Sym[P] + " → " + AspGlyph[Asp] + " " + Sym[S];
            public bool Tense => Asp == 2 || Asp == 4;
            public bool Soft => Asp == 1 || Asp == 3;
        }

        /// <summary>The measure of arc: the arc after the natal moment in this key.</summary>
        private sealed class ArcKey
        {
            // 0 — Naibod (0°59′08″ a year), 1 — Ptolemy (1° a year), 2 — the solar arc (the true motion of the Sun)
            public int Kind;
            /// <summary>
            /// Jd is the birth Julian day and Sun0 the natal solar longitude. Only the solar-arc
            /// key reads them.
            /// </summary>
            public double Jd, Sun0;

            public double ArcAt(double age)
            {
                // Naibod example: age 30 gives 30 × 0.985647 ≈ 29.57°.
                if (Kind == 0) return age * Naibod;
                if (Kind == 1) return age;
                // For the solar arc, the age in years is added to the birth Julian day as a count
                // of days: one ephemeris day per year of life. The Naibod value serves as a
                // reference. The Sun's true travel since birth is compared with it through
                // Ephemeris.Diff, and the result is added back to that reference.
                double a = age * Naibod;
                return a + Ephemeris.Diff(Ephemeris.Sun(Jd + age) - Sun0, a);
            }

            /// <summary>The age at which the arc completes the given value; for the solar arc it is found by iteration.</summary>
            public double AgeFor(double arc)
            {
                // Naibod example: an arc of 30° needs 30 / 0.985647 ≈ 30.44 years.
                if (Kind == 0) return arc / Naibod;
                if (Kind == 1) return arc;
                // Newton iteration seeded with the Naibod age. The solar speed per day equals the
                // arc gained per year of age, because one day stands for one year. The loop stops
                // after 12 steps or once the residual is below 1e-7°. The age is updated once more
                // before the break.
                double age = arc / Naibod;
                for (int k = 0; k < 12; k++)
                {
                    double d = arc - ArcAt(age);
                    double sp = Ephemeris.Speed(Body.Sun, Jd + age);
                    age += d / sp;
                    if (Math.Abs(d) < 1e-7) break;
                }
                return age;
            }
        }

        /// <summary>
        /// The birth fields come first, then the target date and time and the key choice.
        /// </summary>
        public override Field[] Fields => Field.Birth.Concat(
            new[] { Field.Target, Field.TargetTime, KeyField }).ToArray();

        public override Reading Compute(Profile p)
        {
            Moment m = p.NeedBirth();
            Chart c = Chart.Of(m);
            Moment t = p.TargetMoment();
            // Age in tropical years from the Julian days in UT, so time zones do not shift it.
            double ageT = (t.JdUT - m.JdUT) / Year;
            if (ageT < 0)
                throw new NeedInput("The date of the reckoning is earlier than the birth. Give a day after the birth in the field “For the date” or leave it empty.");

            // Any text other than the two names, including an empty value, selects Naibod (0).
            var key = p.Text(KeyField.Key) == "Ptolemy" ? 1 : p.Text(KeyField.Key) == "solar arc" ? 2 : 0;
            var ak = new ArcKey { Kind = key, Jd = m.JdUT, Sun0 = c[Body.Sun] };
            string keyName = key == 1 ? "Ptolemy (1° a year)"
                : key == 0 ? "Naibod (0°59′08″ = 0.985647° a year)"
                : "solar arc (the true motion of the Sun in as many days as there are years)";

            // natal longitudes: seven planets, Ascendant, Midheaven and the Lot of Fortune
            bool diurnal = c.Day;
            double[] nat = new double[10];
            for (int i = 0; i < 7; i++) nat[i] = c[Seven[i]];
            nat[7] = c.Asc;
            nat[8] = c.Mc;
            // The lot by day is Asc + Moon − Sun, by night Asc + Sun − Moon. Example by day: Asc
            // 100°, Moon 200°, Sun 50° gives 250°.
            nat[9] = diurnal ? Ephemeris.Norm(c.Asc + c[Body.Moon] - c[Body.Sun])
                             : Ephemeris.Norm(c.Asc + c[Body.Sun] - c[Body.Moon]);
            // the light of the time: the Sun by day, the Moon by night
            int timeLight = diurnal ? 0 : 1;

            // Decimal year of birth. Only the printed dates use it; the ages themselves come from
            // Julian days.
            double birthYear = YearFraction(m.Local);
            // The age at which the arc reaches 90°. For Naibod this is 90 / 0.985647 ≈ 91.31
            // years, for Ptolemy 90 years.
            double maxAge = ak.AgeFor(MaxArc);

            // all contacts: a promissor lies with a significator at any age of life
            var all = new List<Hit>();
            // Promissors run over the nine directed points only. Significators run over all ten,
            // so the Lot of Fortune is reached but never directed.
            for (int prom = 0; prom < Section.Length; prom++)
                for (int sig = 0; sig < Names.Length; sig++)
                    for (int ai = 0; ai < AspAngle.Length; ai++)
                    {
                        // Both aspect points of the significator are tried: +1 adds the aspect
                        // angle, −1 subtracts it.
                        for (int sd = 1; sd >= -1; sd -= 2)
                        {
                            // Conjunction and opposition have a single point, so the second side
                            // would produce a duplicate.
                            if ((ai == 0 || ai == 4) && sd < 0) continue;
                            // A point is never directed to its own place. Its own sextile and
                            // square can still be reached, because 60° and 90° lie within the
                            // limit.
                            if (prom == sig && ai == 0) continue;
                            // Arc is how far the promissor must travel forward to reach the aspect
                            // point. Example: Sun 10°, Mars 40°: conjunction gives arc 30° and age
                            // 30.44 years by Naibod, and the forward sextile gives 90°, the last
                            // arc kept.
                            double arc = Ephemeris.Norm(nat[sig] + sd * AspAngle[ai] - nat[prom]);
                            // A value a hair under 360 after normalising means an exact contact at
                            // birth, so it becomes 0 and is dropped on the next line.
                            if (arc > 359.999999) arc = 0;
                            // Contacts exact at birth or beyond the 90° limit are skipped. The
                            // tolerance keeps an arc of 90° plus rounding error, and the next line
                            // clamps it to 90.
                            if (arc > 90.000001 || arc < 1e-6) continue;
                            if (arc > MaxArc) arc = MaxArc;
                            all.Add(new Hit { P = prom, S = sig, Asp = ai, Side = sd,
                                              Arc = arc, Age = ak.AgeFor(arc) });
                        }
                    }
            // Ties in age are broken by promissor index, so the list order is stable for the
            // tables and the scale.
            all = all.OrderBy(h => h.Age).ThenBy(h => h.P).ToList();

            // Past the limit, the directed chart stays frozen at the 90° arc, while ageT itself
            // still governs which contacts count as current.
            double now = Math.Min(ageT, maxAge);
            double arcNow = ak.ArcAt(now);
            // Contacts within one year on either side of the target age count as acting at the
            // date.
            var atT = all.Where(h => Math.Abs(h.Age - ageT) <= 1).ToList();
            // The list is sorted by age, so this finds the latest contact before the window and
            // the next line the earliest one after it. Either may be null.
            var last = all.LastOrDefault(h => h.Age < ageT - 1);
            var next = all.FirstOrDefault(h => h.Age > ageT + 1);

            var book = Book;
            var r = new Reading();

            var ascSign = Zodiac.Sign(nat[7] + arcNow);
            var mcSign = Zodiac.Sign(nat[8] + arcNow);
            r.Tiles(
                new Tile("Age", Num(ageT, 2), ageT > maxAge ? "beyond the limit of directions"
                         : "years on " + t.Local.ToString("dd.MM.yyyy")),
                new Tile("Arc", Num(arcNow, 2) + "°", ageT > maxAge ? "the limit of directions"
                         : "by " + (key == 1 ? "Ptolemy’s key" : key == 0 ? "Naibod’s key" : "the solar arc")),
                new Tile("Directions at the date", atT.Count.ToString(), "orb ±1 year"),
                new Tile("Directed Asc", Zodiac.Short(nat[7] + arcNow), Zodiac.Names[ascSign]),
                new Tile("Directed MC", Zodiac.Short(nat[8] + arcNow), Zodiac.Names[mcSign]));

            // Promissors active at the date are highlighted on the outer ring and significators on
            // the inner ring.
            var hotP = new HashSet<int>(atT.Select(h => h.P));
            var hotS = new HashSet<int>(atT.Select(h => h.S));
            r.Portrait(
                "Inside, the natal chart; outside, the directed one" +
                (ageT > maxAge ? " (at " + Num(now, 1) + " yrs)" : ""),
                () =>
                {
                    var outer = new List<WheelPoint>();
                    // Only the nine directed points go outside. The lot is never directed.
                    for (int i = 0; i < 9; i++)
                    {
                        double v = nat[i] + arcNow;
                        outer.Add(new WheelPoint(v, Disk[i], "Directed " + Names[i] + " " + Zodiac.Short(v),
                            hotP.Contains(i) ? Schemes.Rose : Schemes.Gold, hotP.Contains(i)));
                    }
                    // the natal bodies and the lot inside, without the angles
                    var inner = new List<WheelPoint>();
                    for (int i = 0; i < 10; i++)
                    {
                        if (i == 7 || i == 8) continue;
                        inner.Add(new WheelPoint(nat[i], Disk[i], "Natal " + Names[i] + " " + Zodiac.Short(nat[i]),
                            hotS.Contains(i) ? Schemes.Rose : Schemes.Azure, false));
                    }
                    var cusps = new double[12];
                    // Whole-sign cusps: each house starts at a sign boundary, counted from the
                    // Ascendant's sign.
                    for (int i = 0; i < 12; i++) cusps[i] = (Zodiac.Sign(c.Asc) + i) * 30;
                    return Wheel.Draw(c.Asc, c.Mc, cusps, outer, inner,
                        Num(arcNow, 2) + "°");
                });

            var calc = new StringBuilder();
            calc.AppendLine(m.ToString());
            calc.AppendLine((diurnal ? "Diurnal birth: the light of the time is the Sun" : "Nocturnal birth: the light of the time is the Moon")
                + " in " + Zodiac.In[c.Sign(Seven[timeLight])] + ", " + Words.Ord(c.WholeSignHouse(nat[timeLight])) + " house");
            calc.AppendLine();
            calc.AppendLine("Natal longitudes (promissors and significators):");
            for (int i = 0; i < 10; i++)
                calc.AppendLine("  " + Sym[i].PadRight(8) + Zodiac.Short(nat[i]).PadRight(10)
                    + Zodiac.Dec(nat[i]).PadLeft(9) + (i < 7 && c.Retro(Seven[i]) ? "  R" : "")
                    + (i == 9 ? "  (significator only; " + (diurnal ? "Asc + ☽ − ☉" : "Asc + ☉ − ☽") + ")" : ""));
            // The printed fraction shows only the day of the year. YearFraction also adds the hour
            // of birth.
            calc.AppendLine("Year of birth in fractions: " + m.Local.Year + " + " + (m.Local.DayOfYear - 1)
                + "/" + DaysIn(m.Local.Year) + " = " + Num(birthYear, 2));
            calc.AppendLine("Key: " + keyName);
            calc.AppendLine();
            calc.AppendLine("On " + t.Local.ToString("dd.MM.yyyy") + ": age " + Num(ageT, 2)
                + " yrs, arc = " + (key == 0 ? Num(ageT, 2) + " × 0.985647 = " : "") + Num(ak.ArcAt(ageT), 2) + "°");
            if (ageT > maxAge)
                calc.AppendLine("The age is over " + Num(maxAge, 1) + " years: the arc has passed 90°, and contacts beyond it are not entered in the list. The chart is shown at " + Num(now, 1) + " yrs.");
            calc.AppendLine("Directed points = natal + " + Num(arcNow, 2) + "°:");
            for (int i = 0; i < 9; i++)
                calc.AppendLine("  " + Sym[i].PadRight(5) + Zodiac.Short(nat[i]).PadRight(10)
                    + " → " + Zodiac.Short(nat[i] + arcNow).PadRight(10) + " "
                    + Words.Ord(c.WholeSignHouse(nat[i] + arcNow)) + " house");
            calc.AppendLine();
            calc.AppendLine("age of direction = [(S ± aspect − P) mod 360] / key");
            // With no contact at the date, the worked examples show the last and next contacts
            // instead, skipping whichever is null.
            foreach (var h in (atT.Count > 0 ? atT : new[] { last, next }.Where(x => x != null)).ToList())
            {
                calc.AppendLine(Sym[h.P] + " → " + AspGlyph[h.Asp] + " " + Sym[h.S]
                    + (h.Asp > 0 && h.Asp < 4 ? (h.Side > 0 ? " (S + " : " (S − ") + AspAngle[h.Asp] + "°)" : "") + ":");
                string expr = Num(nat[h.S], 3) + (h.Asp == 0 ? "" : (h.Side > 0 ? " + " : " − ") + AspAngle[h.Asp]);
                calc.AppendLine("  (" + expr + " − " + Num(nat[h.P], 3) + ") mod 360 = " + Num(h.Arc, 3) + "°; "
                    + (key == 1 ? "" : key == 0 ? Num(h.Arc, 3) + " / 0.985647 = " : "by the solar arc → ")
                    + Num(h.Age, 2) + " years");
                calc.AppendLine("  " + Num(birthYear, 2) + " + " + Num(h.Age, 2) + " = " + Num(birthYear + h.Age, 2) + " → " + When(m.Local, h.Age));
            }
            r.Calc("Calculation", calc.ToString());

            r.Visual("The “degree — year” scale", () => Timeline(all, ageT, maxAge, m.Local.Year));

            r.Head("Directions at the date", "age " + Num(ageT, 2) + " yrs, arc " + Num(ak.ArcAt(ageT), 2)
                + "°; a direction acts for a year before it is exact and a year after");
            if (atT.Count == 0)
                r.Note(ageT > maxAge
                    ? "The date lies beyond the limit of directions: by " + Num(maxAge, 1) + " years the arc reaches 90°, and contacts beyond that are not counted. Below are all the directions of the life."
                    : "There are no exact contacts within a year of the date."
                    + (last != null ? " The last one: " + last.Short + " at " + Num(last.Age, 2) + " yrs (" + When(m.Local, last.Age) + ")." : "")
                    + (next != null ? " The next one: " + next.Short + " at " + Num(next.Age, 2) + " yrs (" + When(m.Local, next.Age) + ")." : ""));
            // Contacts to the lot use this paragraph, because the book keys its other entries by
            // promissor and kind.
            var para = Para(book, "Special Cases", "Fortune.");
            foreach (var h in atT)
            {
                // Only a square or opposition to the light of the time (index 0 or 1) gets the
                // special wording and the extra card below.
                bool toLight = h.S == timeLight && h.Tense;
                string head = h.Short + " · " + Num(h.Age, 2) + " yrs, " + When(m.Local, h.Age) + " — " + AspName[h.Asp] + (toLight ? " to the light of the time" : "");
                if (h.S == 9) r.Card(head, para, ToneOf(h)); else r.Card(Entry(book, h), ToneOf(h), head);
            }
            if (atT.Count > 0)
            {
                foreach (var pr in atT.Select(h => h.P).Distinct())
                    r.Card(PromissorPara[pr] + " — what comes", Para(book, "Promissors: What Comes", PromissorPara[pr]), Tone.Azure);
                string[] aspectPara = { "Conjunction", "Harmonious", "Tense" };
                // The aspect classes are mapped to 0 conjunction, 1 harmonious and 2 tense, so
                // each book paragraph appears once and in that order.
                foreach (var k in atT.Select(h => h.Asp == 0 ? 0 : h.Soft ? 1 : 2).Distinct().OrderBy(k => k))
                    r.Card("Aspect: how it comes", Para(book, "Aspects: How It Comes", aspectPara[k]), Tone.Azure);
                r.Card("Significators: whom it touches", book.Section("Significators: Whom It Touches"), Tone.Azure);
                if (atT.Any(h => h.S == timeLight && h.Tense))
                    r.Card("The light of the time", Para(book, "Special Cases", "The light of the time."), Tone.Rose);
                if (atT.Count >= 2)
                    r.Note("Within a year of the date " + atT.Count + " directions coincide: " + string.Join(", ", atT.Select(h => h.Short)) + ".");
            }

            // Directions of the Ascendant and the Midheaven: where in the signs the natal ones run.
            r.Head("Directed angles by sign", "a change of sign of the Ascendant and the MC changes the tone of life for decades");
            r.Card("Houses and Signs", book.Section("Houses and Signs"), Tone.Azure);
            var movesA = new List<string[]>();
            for (int pt = 7; pt <= 8; pt++)
            {
                double age0 = 0;
                double natLon = nat[pt]; int sign = Zodiac.Sign(natLon);
                while (age0 < maxAge)
                {
                    // Rem is the total arc from the natal point to the end of the current sign,
                    // not the width of one sign. The +360 covers the wrap past Pisces. Example:
                    // natal Asc at 25° gives 5°, then 35°, then 65° (ages 5.07, 35.51 and 65.95 by
                    // Naibod). 95° exceeds 90, so the last sign runs to the limit.
                    double rem = (sign + 1) * 30 - natLon; if (rem < 0) rem += 360;
                    double aEnd = rem > MaxArc ? maxAge : ak.AgeFor(rem);
                    // The sign period holding the target age is tinted gold and marked as now.
                    bool current = ageT >= age0 && ageT < aEnd;
                    string title = (pt == 7 ? "Directed Ascendant " : "Directed MC ") + "in " + Zodiac.In[sign];
                    string from = age0 < 0.01 ? "from birth" : "from " + Num(age0, 1) + " yrs (" + Num(birthYear + age0, 1) + ")";
                    string to = aEnd >= maxAge - 1e-6 ? " onwards" : " to " + Num(aEnd, 1) + " yrs (" + Num(birthYear + aEnd, 1) + ")";
                    r.Card(book.Entry("Directed", title, null), current ? Tone.Gold : Tone.Azure, title + " — " + from + to + (current ? " · now" : ""));
                    movesA.Add(new[] { pt == 7 ? "Asc" : "MC", Zodiac.Glyphs[sign] + " " + Zodiac.Names[sign], from + to });
                    // The loop ends once a period reaches the limit, so each angle yields at most
                    // the signs crossed within 90°.
                    if (aEnd >= maxAge - 1e-6) break;
                    age0 = aEnd; sign = (sign + 1) % 12;
                }
            }

            // every directions of the life, including Fortune
            var hist = new StringBuilder();
            hist.AppendLine("   Age   Year     Direction          Arc    When");
            foreach (var h in all)
                hist.AppendLine(Num(h.Age, 2).PadLeft(6) + "   " + Num(birthYear + h.Age, 1).PadRight(7) + "  " + h.Short.PadRight(16)
                    + Num(h.Arc, 2).PadLeft(6) + "°   " + When(m.Local, h.Age) + (Math.Abs(h.Age - ageT) <= 1 ? "   ◄ at the date" : ""));
            // Counts the contacts whose age is below 87.5 years, for the summary line.
            int n = all.Count(h => h.Age < 87.5);
            hist.AppendLine();
            hist.AppendLine("In all " + all.Count + " directions up to 90° of arc (up to " + Num(maxAge, 1) + " years); up to 87.5 years — " + n + ".");
            r.Calc("All directions up to 90° of arc", hist.ToString());
            r.Head("All directions of the life by decades", "readings from the collection; contacts with the Lot of Fortune are in the table above");
            for (int dec = 0; dec * 10 < maxAge; dec++)
            {
                // Each decade lists contacts with ages in [10·dec, 10·dec + 10). Lot contacts are
                // left out because the table above already shows them.
                var here = all.Where(h => h.Age >= dec * 10 && h.Age < dec * 10 + 10 && h.S != 9).ToList();
                if (here.Count == 0) continue;
                r.Head(dec * 10 + "–" + (dec * 10 + 10) + " years", Num(birthYear + dec * 10, 0) + "–" + Num(birthYear + dec * 10 + 10, 0));
                foreach (var h in here)
                r.Card(Entry(book, h), ToneOf(h), h.Short + " · " + Num(h.Age, 2)
                    + " yrs (" + Num(birthYear + h.Age, 1) + ") — " + AspName[h.Asp]
                    + (h.S == timeLight && h.Tense ? " to the light of the time" : ""));
            }
            return r;
        }

        private static BookEntry Entry(Book b, Hit h)
        {
            // The key is the promissor's section plus a title such as "☉ → ♂: tension". A book
            // without that entry gets whatever Book.Entry returns.
            return b.Entry(Section[h.P], Sym[h.P] + " → " + Sym[h.S] + ": " + h.Kind, null);
        }

        private static Tone ToneOf(Hit h)
        {
            // Conjunction is gold, square or opposition rose, and sextile or trine azure.
            return h.Asp == 0 ? Tone.Gold : h.Tense ? Tone.Rose : Tone.Azure;
        }

        /// <summary>The paragraph of the section that starts with the given words.</summary>
        private static string Para(Book b, string h3, string start)
        {
            var body = b.Section(h3);
            if (body == null) return null;
            // Paragraphs are split on blank lines. The first one starting with the prefix
            // (ordinal, case-sensitive) wins. A missing section or no match yields null.
            foreach (var par in body.Split(new[] { "\n\n" }, StringSplitOptions.None))
                if (par.StartsWith(start, StringComparison.Ordinal)) return par;
            return null;
        }

        private static int DaysIn(int y) { return DateTime.IsLeapYear(y) ? 366 : 365; }

        private static double YearFraction(DateTime d)
        {
            // Example: 1 March 1990 at 12:00 gives DayOfYear 60, and 1990 + (59 + 0.5) / 365 ≈
            // 1990.16.
            return d.Year + (d.DayOfYear - 1 + d.TimeOfDay.TotalHours / 24.0) / DaysIn(d.Year);
        }

        private static string When(DateTime birth, double age)
        {
            DateTime d;
            // A date outside the range DateTime supports makes AddDays throw. The label then
            // becomes empty instead of failing the reading.
            try { d = birth.AddDays(age * Year); } catch { return ""; }
            return Words.Months[d.Month - 1] + " " + d.Year;
        }

        private static string Num(double v, int digits)
        {
            // Fixed-point output in the Zodiac.En culture, so the decimal separator does not
            // depend on the machine.
            return v.ToString("F" + digits, Zodiac.En);
        }

        /// <summary>
        /// The scale: the years of life on a line with ticks, a column for each contact
        /// (harmony and conjunction above, tension below, stacked on crowded ages) and the line of the date.
        /// </summary>
        private static FrameworkElement Timeline(List<Hit> all, double ageT, double maxAge, int birthYear)
        {
            const double y = 128;                       // the row of ticks: the line of the life
            var cv = Schemes.New(640, 250);
            // The scale runs to the next full decade. A limit of 91.31 years gives 100, mapped
            // linearly onto x from 34 to 616.
            double span = Math.Ceiling(maxAge / 10) * 10;
            Func<double, double> x = a => 34 + 582 * a / span;
            Schemes.Line(cv, 34, y, 616, y, Schemes.Hair, 1.2);
            for (int a = 0; a <= span; a++)
            {
                double xa = x(a);
                bool dec = a % 10 == 0;
                Schemes.Line(cv, xa, y - (dec ? 6 : 3), xa, y + (dec ? 6 : 3), Color.FromArgb(dec ? (byte)192 : (byte)96, 242, 201, 107), dec ? 1.2 : 0.7);
                if (dec)
                {
                    Schemes.T(cv, xa, y + 10, a.ToString(), 12, Schemes.Ink, centerX: true);
                    Schemes.T(cv, xa, y + 26, (birthYear + a).ToString(), 10, Schemes.Dim, centerX: true);
                }
            }
            // columns: below — tension, above — harmony; a column is longer on a crowded age
            var lastUp = new List<double>();          // x of the last column on each level above
            var lastDn = new List<double>();          // x of the last column on each level below
            foreach (var h in all)
            {
                // Conjunctions and soft aspects rise above the line and tense ones hang below, so
                // each side stacks separately.
                bool above = !h.Tense;
                double xi = x(h.Age);
                var col = above ? lastUp : lastDn;
                int k = 0;
                while (k < col.Count && xi - col[k] < 5) k++;
                if (k == col.Count) col.Add(xi); else col[k] = xi;
                // The level is capped at 6 for drawing, so a column is at most 14 + 6 × 8 = 62 px
                // long.
                k = Math.Min(k, 6);
                double len = 14 + k * 8;
                var c = h.Asp == 0 ? Schemes.Azure : h.Soft ? Schemes.Gold : Schemes.Rose;
                bool at = Math.Abs(h.Age - ageT) <= 1;
                if (above) Schemes.Line(cv, xi, y - 8, xi, y - 8 - len, Color.FromArgb(at ? (byte)255 : (byte)160, c.R, c.G, c.B), at ? 2.2 : 1.1);
                else Schemes.Line(cv, xi, y + 40, xi, y + 40 + len, Color.FromArgb(at ? (byte)255 : (byte)160, c.R, c.G, c.B), at ? 2.2 : 1.1);
            }
            if (ageT <= span)
            {
                double xDate = x(ageT);
                Schemes.Line(cv, xDate, 18, xDate, 242, Schemes.Ink, 1.2, dash: true);
                // The label is clamped to x between 60 and 580 so it stays on the canvas near the
                // edges.
                Schemes.T(cv, Math.Min(Math.Max(xDate, 60), 580), 2, "date: " + ageT.ToString("F1", Zodiac.En) + " yrs", 12, Schemes.Ink, bold: true, centerX: true);
            }
            Schemes.T(cv, 34, 22, "☌ conjunction", 13, Schemes.Azure);
            Schemes.T(cv, 154, 22, "⚹ △ harmony", 13, Schemes.Gold);
            Schemes.T(cv, 34, 230, "□ ☍ tension", 13, Schemes.Rose);
            return cv;
        }
    }
}
