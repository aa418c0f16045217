/*
 * Works out which of the twenty-eight Mansions of the Moon the Moon and the Sun stand in, both at
 * birth and at a chosen moment, and builds a reading from the book's entries for those mansions.
 * Compute makes one At snapshot for each moment through Make. It then passes both snapshots to the
 * tile, calculation, card, table and wheel builders. Make is the only place where mansion numbers
 * are fixed. Everything downstream reads them from the snapshot and indexes the parallel 28-entry
 * arrays Names, Nature and NatureText with mansion − 1, so those arrays must stay aligned and in
 * mansion order.
 */
using System.Linq; using System; using System.Collections.Generic; using System.Text;
using System.Windows; using System.Windows.Controls; using System.Windows.Media; using Astrograph.Core; using Astrograph.Controls;
namespace Astrograph.Systems {
/// <summary>The twenty-eight Mansions of the Moon: the mansion of the Moon and the Sun at birth and at a chosen moment, worked out by three methods, with the book's rulings for each mansion.</summary>
public sealed class LunarMansions : NumSystem
{
    public override int BookNo => 8;
    public override string Name => "Lunar Mansions";
    public override string Icon => "\uE708";
    public override Field[] Fields => Field.Birth.Concat(new[] { Field.Target, Field.TargetTime }).ToArray();

    readonly static string[] Names = { "Alnath","Albotain","Ath-Thurayya","Aldebaran","Alhatay","Alhana","Aldhira","An-Nathra","At-Tarf","Al-Jabha","Az-Zubra","As-Sarfa","Al-Awwa","As-Simak","Al-Ghafr","Az-Zubana","Al-Iklil","Al-Qalb","Ash-Shawla","An-Naaim","Al-Balda","Sad adh-Dhabih","Sad Bula","Sad as-Suud","Sad al-Akhbiya","Al-Fargh al-Muqaddam","Al-Fargh al-Muakhkhar","Batn al-Hut" };
    readonly static int[] Nature = { -1,0,1,-1,1,0,1,0,-1,1,1,0,1,1,-1,-1,1,-1,-1,0,1,0,0,1,-1,0,0,1 }; // −1 evil, 0 mixed, +1 good
    readonly static string[] NatureText = { "mixed, leaning evil","mixed","good","evil","good","mixed","good","mixed","evil","good","good","mixed","good","good","mixed, leaning evil","evil","good","evil","evil","mixed","good","mixed","mixed","good","evil","mixed","mixed","good" };

    // the mansion for each third of each sign (paper method)
    static readonly int[,] SignThird = {
        {1,2,2},{3,4,5},{6,6,7},{8,9,9},{10,11,12},{13,13,14},{15,16,16},{17,18,19},
        {20,20,21},{22,23,23},{24,25,26},{27,27,28}
    };

    // The Sun's mansion by the date alone: start dates {day, month} of mansions 1–28.
    static readonly int[,] SunStart = {
        {21,3},{3,4},{16,4},{29,4},{12,5},{26,5},{8,6},{22,6},{5,7},{19,7},{1,8},{15,8},{28,8},{10,9},
        {23,9},{6,10},{19,10},{1,11},{14,11},{27,11},{10,12},{22,12},{4,1},{16,1},{29,1},{11,2},{23,2},{8,3}
    };

    /// <summary>
    /// Each mansion is an equal arc of the ecliptic, counted from 0° Aries.
    /// </summary>
    const double Step = 360.0 / 28; // 12.857…
    /// <summary>
    /// Maps a longitude to a mansion number from 1 to 28. For example, 100° / 12.857 = 7.78, which
    /// truncates to 7, giving mansion 8. The % 28 folds a quotient of exactly 28 back to mansion 1.
    /// </summary>
    static int Mansion(double lon) { return (int)(Ephemeris.Norm(lon) / Step) % 28 + 1; }

    static string Roman(int n) { return ToRoman(n); }
    /// <summary>
    /// Only covers 0 to 29, because the tens table has three entries. For example, 14 gives "X" +
    /// "IV", and 0 gives an empty string.
    /// </summary>
    static string ToRoman(int n)
    {
        string[] units = { "", "I","II","III","IV","V","VI","VII","VIII","IX" };
        return new[]{"","X","XX"}[n/10]+units[n%10];
    }

    /// <summary>
    /// Picks the mansion whose start date most recently falls on or before the given date. Each
    /// start is placed in the date's year and moved back a year if it lies ahead. For example, on
    /// 10 January, mansion 23 (4 January) is later than mansion 22, whose 22 December start moves
    /// to the previous year, so 23 wins.
    /// </summary>
    static int SunByDate(DateTime date)
    {
        int best = 1; DateTime bestDt = DateTime.MinValue;
        for (int i = 0; i < 28; i++)
        {
            // Clamping the day to the month's length keeps the DateTime constructor from throwing.
            var d = new DateTime(date.Year, SunStart[i, 1], Math.Min(SunStart[i, 0], DateTime.DaysInMonth(date.Year, SunStart[i, 1])));
            if (d > date) d = d.AddYears(-1);
            if (d > bestDt) { bestDt = d; best = i + 1; }
        }
        return best;
    }

    /// <summary>
    /// The steps follow the reading's order: tiles, the wheel, the calculation trace, the birth
    /// section, the target section, and the bounds table. The target section omits the "Born with
    /// the Moon" card.
    /// </summary>
    public override Reading Compute(Profile p)
    {
        var b = p.NeedBirth();
        var target = p.TargetMoment();
        var birth = Make(b);
        var now = Make(target);

        var book = Book;
        var r = new Reading();
        // Only a target on today's local date is called "now". Any other target is named by its
        // date in headings and card titles.
        var today = target.Local.Date == DateTime.Today;
        var when = today ? "now" : "on " + target.Local.ToString("dd.MM.yyyy");

        r.Tiles(
            new Tile("Moon at birth", Roman(birth.Mansion) + " · " + Names[birth.Mansion - 1], NatureText[birth.Mansion - 1] + (birth.Echo > 0 ? ", echo " + Roman(birth.Echo) : "")),
            new Tile("Sun at birth", Roman(birth.SunMansion) + " · " + Names[birth.SunMansion - 1], NatureText[birth.SunMansion - 1]),
            new Tile("Moon " + when, Roman(now.Mansion) + " · " + Names[now.Mansion - 1], (now.Waxing ? "waxing" : "waning") + ", " + NatureText[now.Mansion - 1]));

        // The wheel is passed as a lambda, so it is only drawn when the reading asks for the
        // portrait.
        r.Portrait("The Circle of the Twenty-Eight Mansions", () => Circle(birth, now, when));

        var calc = new StringBuilder();
        calc.AppendLine("BIRTH: " + b);
        Explain(calc, birth);
        calc.AppendLine();
        calc.AppendLine((today ? "NOW: " : "ON THE DATE: ") + target.Local.ToString("dd.MM.yyyy HH:mm") + " (" + target.ZoneText + ")");
        Explain(calc, now);
        r.Calc("Calculation", calc.ToString().TrimEnd());

        // ---- Moon at birth ------------------------------------------------
        string key1 = birth.Mansion + ". " + Names[birth.Mansion - 1];
        r.Head("Moon at birth — " + Roman(birth.Mansion) + " " + Names[birth.Mansion - 1], NatureText[birth.Mansion - 1] + "; the Moon is " + (birth.Waxing ? "waxing" : "waning") + ", " + birth.Age.ToString("0.0", Zodiac.En) + " days from the new moon");
        // Book entries are looked up by a key of the form "number. Name", such as "8. An-Nathra",
        // plus a fixed subheading, so these strings must match the book's headings.
        r.Card(WestBookKit.Find(book, key1, "Born with the Moon", false), Tone.Gold, "Born with the Moon in " + Names[birth.Mansion - 1]);
        r.Card(WestBookKit.Find(book, key1, "What to begin", false), Tone.Azure, "What to begin when the Moon is in " + Names[birth.Mansion - 1]);
        r.Card(WestBookKit.Find(book, key1, "What to beware of", false), Tone.Rose, "What to beware of");
        r.Card(WestBookKit.Find(book, key1, "Answer to a question", false), Tone.Azure, "Answer to a question");
        r.Card(WestBookKit.Find(book, key1, "Talisman image", false), Tone.Gold, "Talisman image");
        WaxWane(r, book, birth);
        // When the Moon is near a mansion edge, the neighbour's birth text is added. Frac below
        // 0.5 means the Moon is near the start of her mansion, so the echo is the previous one.
        if (birth.Echo > 0)
            r.Card(WestBookKit.Find(book, birth.Echo + ". " + Names[birth.Echo - 1], "Born with the Moon", false), Tone.Rose,
                "Echo of the neighbouring mansion " + Roman(birth.Echo) + " " + Names[birth.Echo - 1]
                + " (the Moon in the " + (birth.Frac < .5 ? "first" : "last") + " degree of her own)");
        Kinds(book, r, birth.Mansion, "Twelve kinds of affairs with the Moon of birth");

        // ---- Moon at the target time --------------------------------------
        string key2 = now.Mansion + ". " + Names[now.Mansion - 1];
        r.Head("Moon " + when + " — " + Roman(now.Mansion) + " " + Names[now.Mansion - 1], NatureText[now.Mansion - 1] + "; " + (now.Waxing ? "waxing" : "waning") + ", " + now.Age.ToString("0.0", Zodiac.En) + " days from the new moon" + (now.Echo > 0 ? "; at the threshold of " + Roman(now.Echo) : ""));
        r.Card(WestBookKit.Find(book, key2, "What to begin", false), Tone.Gold, "What to begin " + when);
        r.Card(WestBookKit.Find(book, key2, "What to beware of", false), Tone.Rose, "What to beware of " + when);
        r.Card(WestBookKit.Find(book, key2, "Answer to a question", false), Tone.Azure, "Answer to a question asked " + when);
        r.Card(WestBookKit.Find(book, key2, "Talisman image", false), Tone.Gold, "Talisman image");
        WaxWane(r, book, now);
        Kinds(book, r, now.Mansion, "Twelve kinds of affairs " + when);

        var rows = new List<string[]>();
        for (int n = 1; n <= 28; n++)
            rows.Add(new[] { Roman(n), Names[n - 1], Bounds(n), NatureText[n - 1], (n == birth.Mansion ? "☽ birth " : "") + (n == birth.SunMansion ? "☉ birth " : "") + (n == now.Mansion ? "☽ " + when : "") });
        r.Visual("Bounds of the Mansions", () => Vis.Table(new[] { "No.", "Mansion", "Bounds", "Nature", "" }, rows));
        return r;
    }

    /// <summary>
    /// A snapshot of one moment. Moon and Sun hold longitudes, Elong is Moon minus Sun in the range
    /// 0–360, and Age is days since the last new moon. Mansion, Paper and BySun are the three
    /// methods' answers. Waxing holds while the Moon is less than 180° ahead of the Sun.
    /// </summary>
    sealed class At { public Moment M; public double Moon, Sun, Age, Elong; public int Mansion, Paper, BySun, SunMansion, SunDate; public double Frac; public int Echo; public bool Waxing => Elong < 180; }

    static At Make(Moment m)
    {
        var a = new At { M = m };
        a.Moon = Ephemeris.MoonLon(m.JdUT); a.Sun = Ephemeris.Sun(m.JdUT);
        a.Elong = Ephemeris.Norm(a.Moon - a.Sun);
        a.Age = m.JdUT - Ephemeris.NewMoonBefore(m.JdUT);
        // the 360-degree method
        double x = Ephemeris.Norm(a.Moon) / Step; a.Mansion = (int)x % 28 + 1;
        a.Frac = x - Math.Floor(x);
        // The Echo is the neighbouring mansion when the Moon lies in the first or last 8% of her
        // mansion, and 0 otherwise. (Mansion + 26) % 28 + 1 steps back one place with wrap-around:
        // mansion 1 gives 28, and mansion 5 gives 4. Mansion % 28 + 1 steps forward: mansion 28
        // gives 1.
        a.Echo = a.Frac < .08 ? (a.Mansion + 26) % 28 + 1 : a.Frac > .92 ? a.Mansion % 28 + 1 : 0;
        // the paper method — by a third of the sign
        int sign = Zodiac.Sign(a.Moon); int third = (int)(Ephemeris.Norm(a.Moon) % 30 / 10);
        // The third is the degree within the sign divided by 10, so values run 0–2. Math.Min keeps
        // the column index inside the table.
        a.Paper = SignThird[sign, Math.Min(2, third)];
        // the method by the Sun
        a.SunMansion = Mansion(a.Sun);
        a.SunDate = SunByDate(m.Local.Date);
        int days = (int)Math.Floor(a.Age);
        // Adds the whole days since the new moon to the Sun's date mansion and takes one off past
        // 19 days. For example, with SunDate 23 and age 20.4, the sum is 23 + 20 − 1 = 42, and the
        // loop below wraps it to 14.
        int n = a.SunDate + days - (a.Age > 19 ? 1 : 0);
        while (n > 28) n -= 28;
        a.BySun = n;
        return a;
    }

    /// <summary>
    /// Formats how far the longitude lies past the start of its mansion, in whole minutes of arc.
    /// For example, 100° lies in mansion 8, which starts at 90°, so the result is 600′, written
    /// "10°00′".
    /// </summary>
    static string Deg(double lon) { int d = (int)Math.Round((Ephemeris.Norm(lon) - (Mansion(lon) - 1) * Step) * 60); return d / 60 + "°" + (d % 60).ToString("00") + "′"; }
    /// <summary>
    /// The end of mansion 28 is written out directly, because 28 × Step is 360°, which would print
    /// as the start of Aries.
    /// </summary>
    static string Bounds(int n) { return Zodiac.Short((n - 1) * Step) + " — " + (n == 28 ? "♓ 30°00′" : Zodiac.Short(n * Step)); }

    /// <summary>
    /// Writes a readable trace of the same arithmetic Make performs. It repeats those formulas
    /// rather than reading intermediate values, so a change to Make must be mirrored here.
    /// </summary>
    static void Explain(StringBuilder calc, At a)
    {
        int sign = Zodiac.Sign(a.Moon); double lon30 = Ephemeris.Norm(a.Moon) % 30;
        calc.AppendLine("Sun " + Zodiac.Short(a.Sun) + ", Moon " + Zodiac.Short(a.Moon) + "; new moon " + Ephemeris.FromJD(a.M.JdUT - a.Age).ToString("dd.MM.yyyy") + ", age " + a.Age.ToString("0.00", Zodiac.En) + " days, " + (a.Waxing ? "waxing" : "waning"));
        calc.AppendLine("EXACT METHOD");
        calc.AppendLine("  Moon " + Zodiac.Deg(a.Moon) + " " + Zodiac.Names[sign] + " → " + (sign * 30) + " + " + lon30.ToString("0.0", Zodiac.En) + " = " + Ephemeris.Norm(a.Moon).ToString("0.0", Zodiac.En) + "°");
        double x = Ephemeris.Norm(a.Moon) / Step;
        calc.AppendLine("  " + Ephemeris.Norm(a.Moon).ToString("0.0", Zodiac.En) + " : 12.857 = " + x.ToString("0.00", Zodiac.En) + " → " + (int)x + " + 1 = " + a.Mansion);
        calc.AppendLine("  Mansion " + Roman(a.Mansion) + " — " + Names[a.Mansion - 1] + " (" + Bounds(a.Mansion) + "), Moon " + Deg(a.Moon) + " into it");
        if (a.Echo > 0) calc.AppendLine("  Fractional part " + a.Frac.ToString("0.00", Zodiac.En) + (a.Frac < .08 ? " < 0.08" : " > 0.92") + " → echo of the neighbouring mansion: " + Roman(a.Echo) + " " + Names[a.Echo - 1]);
        var thirds = new[] { "first", "second", "third" }; int th = Math.Min(2, (int)(lon30 / 10));
        calc.AppendLine("PAPER METHOD");
        calc.AppendLine("  Moon in " + Zodiac.In[sign] + ", " + ((int)lon30) + "° — " + thirds[th] + " third → " + a.Paper + (a.Paper == a.Mansion ? ". It agrees." : " — differs by one: at the edge of a third we take the exact count."));
        calc.AppendLine("METHOD BY THE SUN");
        calc.AppendLine("  " + a.M.Local.ToString("dd.MM") + " → the Sun's mansion " + Roman(a.SunDate) + ", " + Names[a.SunDate - 1] + (a.SunDate != a.SunMansion ? " (by the Sun's degree — " + Roman(a.SunMansion) + ")" : ""));
        int days = (int)Math.Floor(a.Age);
        calc.AppendLine("  Since the new moon " + Words.Count(days, "whole day") + " have passed (" + a.Age.ToString("0.00", Zodiac.En) + ").");
        // Rebuilds the BySun sum shown to the reader. The "− 28" step is printed only once, even
        // though Make's loop could subtract 28 again for larger sums.
        calc.AppendLine("  " + a.SunDate + " + " + days + (a.Age > 19 ? " − 1 (more than 19 days)" : "") + " = " + (a.SunDate + days - (a.Age > 19 ? 1 : 0)) + (a.SunDate + days - (a.Age > 19 ? 1 : 0) > 28 ? " − 28 = " + a.BySun : "") + "; " + (a.BySun == a.Mansion ? "it agrees." : "differs from the exact one (" + a.Mansion + ") — read the neighbouring one as an echo."));
        calc.AppendLine("RESULT: the Moon is in mansion " + Roman(a.Mansion) + ", " + Names[a.Mansion - 1] + ".");
    }

    static void WaxWane(Reading r, Book b, At a)
    {
        // The book's "Waxing and Waning Moon" table is keyed by mansion number. Column 2 holds the
        // waxing text and column 3 the waning text.
        var row = WestBookKit.Row(b, "Waxing and Waning Moon", a.Mansion.ToString(), false);
        WestBookKit.RowCard(r, row, a.Waxing ? 2 : 3, Tone.Azure, (a.Waxing ? "Waxing" : "Waning") + " Moon in " + Names[a.Mansion - 1]);
    }

    static void Kinds(Book b, Reading r, int n, string title)
    {
        string prefix = n + ". " + Names[n - 1] + " —";
        r.Head(title, "“+” good, “−” bad, “±” mixed — check against the hour");
        // Selects the "Complete Readings" entries whose third-level heading begins with "number.
        // Name —" for the given mansion.
        foreach (var e in b.Entries.Where(x => x.H2 != null && Book.SameHeading(x.H2,"Complete Readings") && x.H3!=null && x.H3.StartsWith(prefix)))
        {
            // The leading sign of an entry sets its label and colour. Both the minus sign and an
            // ASCII hyphen count as bad. The sign is then stripped from the displayed text.
            var t = e.Text; bool good = t.StartsWith("+"), bad = t.StartsWith("−") || t.StartsWith("-");
            r.Card(e.Key + (good ? " · good" : bad ? " · bad" : t.StartsWith("±") ? " · mixed" : ""), t.TrimStart('+', '−', '-', '±', ' '), good ? Tone.Gold : bad ? Tone.Rose : Tone.Azure);
        }
    }

    // ---------- the wheel -------------------------------------------------
    static Color Gold => Schemes.Gold;
    static Color Azure => Schemes.Azure;
    static Color Rose => Schemes.Rose;
    static Color Ink => Schemes.Ink;
    static Color Dim => Schemes.Dim;
    /// <summary>
    /// Draws a 660-pixel square wheel. From the outside in, it has a halo, the sign ring (radius
    /// 282–318), and the mansion ring (134–282), with boundary spokes reaching down to 84. It
    /// finishes with the Sun and Moon markers, the elongation dots, and a centre caption.
    /// </summary>
    static FrameworkElement Circle(At birth, At now, string when)
    {
        const double Cx = 330, Cy = 330;
        var cv = Schemes.New(660, 660);
        WestBookKit.Halo(cv, Cx, Cy, 338, Azure);
        // Converts a longitude and radius into canvas coordinates. The 180° offset puts 0° Aries
        // on the left, and subtracting the sine flips screen y, so longitude increases
        // counter-clockwise.
        Func<double, double, Point> at = (lon, rr) => { double r = (180 + lon) * Math.PI / 180; return new Point(Cx + rr * Math.Cos(r), Cy - rr * Math.Sin(r)); };

        // the outer 360-degree ring, signs of the zodiac
        for (int i = 0; i < 12; i++)
        {
            // The alpha of the sign sectors alternates between 30 and 16 so neighbouring signs are
            // told apart.
            Wheel.Sector(cv, Cx, Cy, 282, 318, i * 30, i * 30 + 30, 0, Color.FromArgb((byte)(i % 2 == 0 ? 30 : 16), Gold.R, Gold.G, Gold.B));
            var a1 = at(i * 30, 282); var a2 = at(i * 30, 318);
            Schemes.Line(cv, a1.X, a1.Y, a2.X, a2.Y, Color.FromArgb(128, Gold.R, Gold.G, Gold.B), .9, false);
            Wheel.Glyph(cv, at(i * 30 + 15, 300), Zodiac.Glyphs[i], 20, Gold, Zodiac.Names[i]);
        }
        // the twenty-eight mansions, names printed radially
        for (int i = 1; i <= 28; i++)
        {
            double start = (i - 1) * Step, end = i * Step;
            var tone = Nature[i - 1] > 0 ? Gold : Nature[i - 1] < 0 ? Rose : Azure;
            bool inside = i == birth.Mansion || i == now.Mansion;
            // The birth and target mansions are filled at alpha 80 and the rest at 22. The fill
            // colour follows Nature: good is gold, evil is rose, and mixed is azure.
            Wheel.Sector(cv, Cx, Cy, 134, 282, start, end, 0, Color.FromArgb(inside ? (byte)80 : (byte)22, tone.R, tone.G, tone.B));
            // boundary lines
            var b1 = at(start, 84); var b2 = at(start, 282);
            Schemes.Line(cv, b1.X, b1.Y, b2.X, b2.Y, Color.FromArgb(96, Ink.R, Ink.G, Ink.B), .7, false);
            // number, ordinal, radially outward
            var e1 = at(start + Step / 2, 264);
            WestBookKit.Label(cv, e1.X, e1.Y - 9, Roman(i), 12, inside ? Gold : tone, 50, true);
            // name, reading outward: rotate the text so its baseline follows the radius
            var e2 = at(start + Step / 2, 194);
            var txt = Names[i - 1];
            // Names longer than 14 characters get a smaller font so they fit within the ring's
            // width.
            double fs = txt.Length > 14 ? 9.5 : 11;
            var tb = new TextBlock { Text = txt, FontSize = fs, Foreground = new SolidColorBrush(inside ? Ink : Color.FromArgb(192, Ink.R, Ink.G, Ink.B)) };
            tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double tw = tb.DesiredSize.Width, th = tb.DesiredSize.Height;
            // Turns the text to lie along the radius through the middle of the mansion; the
            // rotation is negated because screen y runs down.
            double ang = -(180 + (start + Step / 2));
            // keep the whole name upright and readable — never printed upside down
            var norm = ((ang % 360) + 360) % 360;
            // Flips any text that would face left by 180°. For mansion 1 the midpoint is 6.43°, so
            // the angle is −186.43, which normalises to 173.57. That falls in the flip range, so
            // the angle becomes −6.43.
            if (norm > 90 && norm < 270) ang += 180;
            tb.RenderTransformOrigin = new Point(.5, .5);
            tb.RenderTransform = new RotateTransform(ang);
            // Centres the measured text on the point. The rotation origin at (.5, .5) turns the
            // text about that same centre.
            Canvas.SetLeft(tb, e2.X - tw / 2); Canvas.SetTop(tb, e2.Y - th / 2);
            cv.Children.Add(tb);

        }

        Schemes.Ring(cv, Cx, Cy, 318, Color.FromArgb(176, Gold.R, Gold.G, Gold.B), 1.3);
        Schemes.Ring(cv, Cx, Cy, 282, Color.FromArgb(144, Gold.R, Gold.G, Gold.B), 1.0);
        Schemes.Ring(cv, Cx, Cy, 134, Color.FromArgb(112, Gold.R, Gold.G, Gold.B), .9);
        Schemes.Ring(cv, Cx, Cy, 84, Color.FromArgb(80, Azure.R, Azure.G, Azure.B), .8);

        // ---- where the Moon stands -------------------------------------
        Marker(cv, at, birth.Sun, 108, 134, "☉", "Sun at birth " + Zodiac.Short(birth.Sun), Gold, false);
        Marker(cv, at, birth.Moon, 108, 134, "☽", "Moon at birth " + Zodiac.Short(birth.Moon), Gold, true);
        Marker(cv, at, now.Moon, 108, 134, "☽", "Moon " + when + " " + Zodiac.Short(now.Moon), Azure, false);
        // dots along the Moon's elongation from the Sun at birth
        double elong = Ephemeris.Norm(birth.Moon - birth.Sun);
        // Places one dot every 3° from the birth Sun forward to the birth Moon on the inner ring,
        // showing how far the Moon has moved ahead of the Sun.
        for (double g = 0; g < elong; g += 3)
        { var a2 = at(birth.Sun + g, 84); WestBookKit.Dot(cv, a2.X, a2.Y, 1.3, Color.FromArgb(144, Gold.R, Gold.G, Gold.B)); }

        // ---- the center ----------------------------------------------------
        WestBookKit.Label(cv, Cx, 300, "Moon at birth", 12, Dim, 150, false);
        WestBookKit.Label(cv, Cx, 318, Roman(birth.Mansion) + " " + Names[birth.Mansion - 1], 15, Gold, 150, true);
        WestBookKit.Label(cv, Cx, 360, birth.Age.ToString("0.0", Zodiac.En) + " days from new moon", 11, Dim, 150, false);
        return cv;
    }

    /// <summary>
    /// Draws a spoke at the longitude from radius rr out to ring, then a disk with the glyph and a
    /// tooltip at rr. The hot flag is passed through to the disk.
    /// </summary>
    static void Marker(Canvas cv, Func<double, double, Point> at, double lon, double rr, double ring, string glyph, string tip, Color tone, bool hot)
    {
        var p = at(lon, rr); var q = at(lon, ring);
        Schemes.Line(cv, p.X, p.Y, q.X, q.Y, Color.FromArgb(192, tone.R, tone.G, tone.B), 1.4, false);
        var s = at(lon, rr);
        Schemes.Disk(cv, s.X, s.Y, 16, tone, hot);
        Wheel.Glyph(cv, s, glyph, 19, tone, tip);
    }
}
}
