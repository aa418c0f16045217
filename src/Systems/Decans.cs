/*
 * Places a birth chart's Sun, Ascendant, Moon and seven lights into 36 ten-degree decans, and
 * gives each decan a Chaldean ruler and a triplicity sign with that sign's ruler. Every helper
 * shares one decan index k from 0 to 35: k / 3 is the sign and k % 3 the decan within it, so I, II
 * or III. Compute builds the chart from the profile and compares the decan from the Sun's degree
 * with the decan from the table of dates. It then fills a Reading with tiles, a wheel that is
 * drawn only on demand, a numbered calculation text, cards from the book's text and a summary
 * table. Circle draws the wheel with the same index helpers.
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
using static Astrograph.Systems.WestBookKit;
using static Astrograph.Core.Zodiac;

namespace Astrograph.Systems
{
    /// <summary>
    /// Деканы: 36 отрезков зодиака по 10°, у каждого два правителя — халдейский пояс семи светил
    /// и триплицитет. Декан считается для Солнца (по градусу и по таблице дат), Асцендента и Луны.
    /// </summary>
    public sealed class Decans : NumSystem
    {
        /// <summary>
        /// Position of this system among the others; its text is read from the book through Book
        /// and Find.
        /// </summary>
        public override int BookNo => 11;
        public override string Name => "Decans";
        public override string Icon => "\uE734";
        public override Field[] Fields => Field.Birth;

        /// <summary>
        /// Indexed by k % 3 throughout, so it always needs exactly three entries.
        /// </summary>
        static readonly string[] RomanD = { "I", "II", "III" };
        /// <summary>
        /// English sign names for the calculation text, indexed by k / 3 in the same order as the
        /// longitude.
        /// </summary>
        static readonly string[] SignNames = { "Aries", "Taurus", "Gemini", "Cancer", "Leo", "Virgo",
            "Libra", "Scorpio", "Sagittarius", "Capricorn", "Aquarius", "Pisces" };
        // Хальдейский пояс декан: Марс–Солнце–Венера–Меркурий–Луна–Сатурн–Юпитер (халдейский порядок).
        static readonly Body[] Band = { Body.Mars, Body.Sun, Body.Venus, Body.Mercury, Body.Moon, Body.Saturn, Body.Jupiter };
        // Даты входа Солнца в декан (день, месяц), начиная с 21 марта.
        static readonly int[,] DateStart = {
            {21,3},{31,3},{10,4},{20,4},{1,5},{11,5},{21,5},
            {1,6},{11,6},{22,6},{2,7},{13,7},{23,7},
            {3,8},{13,8},{23,8},{3,9},{13,9},{23,9},{4,10},{14,10},{24,10},
            {3,11},{13,11},{23,11},{3,12},{12,12},{22,12},
            {1,1},{11,1},{21,1},{30,1},{9,2},{19,2},{1,3},{11,3}
        };

        // 0..35. Сначала зодиак порциями по три, затем трисекция (I/II/III).
        static int DecanOf(double lon) => (int)(Ephemeris.Norm(lon) / 10) % 36;
        // Хальдейский пояс: правители идут по кругу, повторяясь через каждые семь деканов.
        static Body Chaldean(int k) => Band[k % 7];
        // Триплицитет: I — сам знак, II — знак через 120°, III — знак через 240°.
        static int TripSign(int k) => (k / 3 + 4 * (k % 3)) % 12;
        /// <summary>
        /// Example: Taurus II, k = 4, gives TripSign 5, which is Virgo, so the ruler is
        /// Zodiac.Ruler[5].
        /// </summary>
        static Body TripRuler(int k) => Zodiac.Ruler[TripSign(k)];
        // Краткое имя декана и заголовок его раздела в книге.
        static string Title(int k) => Zodiac.Glyphs[k / 3] + " " + Zodiac.Names[k / 3] + " " + RomanD[k % 3];
        /// <summary>
        /// Must match the heading text the book uses for each decan's section, because Find looks
        /// sections up by this exact string.
        /// </summary>
        static string H3(int k) => Zodiac.Glyphs[k / 3] + " " + Zodiac.Names[k / 3] + ", " + RomanD[k % 3] + " decan";

        static string G(Body b) => Planets.Glyph(b);

        // Декан по дате рождения — по таблице дат входа.
        static int DecanByDate(DateTime date, out DateTime start, out DateTime end)
        {
            // Keeps the latest entry date that falls on or before the birth date, trying it in the
            // birth year and otherwise in the year before.
            int k = 0;
            // MinValue guarantees that the first candidate is always taken, so start and k are
            // always set.
            start = DateTime.MinValue;
            for (int i = 0; i < 36; i++)
            {
                // No table entry is 29 February, so this constructor never fails for a leap or
                // common year.
                var t = new DateTime(date.Year, DateStart[i, 1], DateStart[i, 0]);
                // A date after the birth is moved back one year. For a birth on 5 January, 11
                // January becomes the previous year and 1 January stays.
                if (t > date) t = t.AddYears(-1);
                // Strict comparison; the table has no two equal dates in one year, so no ties
                // occur.
                if (t > start)
                {
                    start = t;
                    k = i;
                }
            }

            // The next decan's start, minus one day, gives the inclusive end. Example: k = 28
            // starts on 1 January, and k = 29 on 11 January, so the decan ends on 10 January.
            int n = (k + 1) % 36;
            var next = new DateTime(start.Year, DateStart[n, 1], DateStart[n, 0]);
            // Handles the wrap at the turn of the year. After 22 December (k = 27), 1 January must
            // fall in the following year.
            if (next <= start) next = next.AddYears(1);
            end = next.AddDays(-1);
            return k;
        }

        public override Reading Compute(Profile p)
        {
            // The chart longitudes and the local date both come from this birth moment.
            var mt = p.NeedBirth();
            var ch = Chart.Of(mt);
            var b = Book;

            double dSun = ch[Body.Sun];
            // Example: the Sun at 125.3° gives k = 12, which is sign 4 (Leo), decan I.
            int kSun = DecanOf(dSun);
            int kAsc = DecanOf(ch.Asc);
            int kMoon = DecanOf(ch[Body.Moon]);
            // Uses only the local calendar date, so the time of day never changes the table decan.
            int kDt = DecanByDate(mt.Local.Date, out var from, out var to);

            var r = new Reading();
            r.Tiles(new Tile("Decan of the Sun", Title(kSun),
                    "Chald. " + G(Chaldean(kSun)) + " " + Planets.Name(Chaldean(kSun))
                    + " · tripl. " + Glyphs[TripSign(kSun)] + " " + G(TripRuler(kSun))),
                new Tile("Decan of the Ascendant", Title(kAsc),
                    "Chald. " + G(Chaldean(kAsc)) + " · tripl. " + Glyphs[TripSign(kAsc)] + " " + G(TripRuler(kAsc))),
                new Tile("Decan of the Moon", Title(kMoon),
                    "Chald. " + G(Chaldean(kMoon))));

            // Circle is passed as a lambda, so the wheel is built only when the Reading asks for
            // it.
            r.Portrait("Circle of the thirty-six decans", () => Circle(ch));

            var sb = new StringBuilder();
            sb.AppendLine(mt.ToString());
            sb.AppendLine("Sun " + Zodiac.Short(dSun) + ", Ascendant " + Zodiac.Short(ch.Asc));
            // Sign of the Sun taken from the degree decan; the later steps use it instead of
            // recomputing Zodiac.Sign.
            int sign = kSun / 3;
            sb.AppendLine("1. Sign of the Sun: " + mt.Local.ToString("dd.MM") + " → " + Zodiac.Names[Zodiac.Sign(dSun)] + ".");
            sb.AppendLine("2. Decan by date: the table gives " + RomanD[kDt % 3]
                + " decan of " + SignNames[kDt / 3] + ", " + from.ToString("dd.MM") + "–" + to.ToString("dd.MM") + ".");
            // j1 searches from 12 days before birth for the day the Sun reaches the start of its
            // decan, and j2 searches from 1 day before birth for the decan's end.
            double j1 = Ephemeris.SunReaches(kSun * 10, mt.JdUT - 12);
            double j2 = Ephemeris.SunReaches(kSun * 10 + 10, mt.JdUT - 1);
            // If the first search returns a crossing after the birth moment, it is repeated from
            // 16 days back.
            if (j1 > mt.JdUT) j1 = Ephemeris.SunReaches(kSun * 10, mt.JdUT - 16);
            // Adding Zone / 24 moves the Julian day from UT to local clock time before the dates
            // are formatted.
            sb.AppendLine("   (In " + mt.Local.Year + " the Sun entered the " + RomanD[kSun % 3] + " decan on "
                + Ephemeris.FromJD(j1 + mt.Zone / 24.0).ToString("dd.MM") + ", the next one on "
                + Ephemeris.FromJD(j2 + mt.Zone / 24.0).ToString("dd.MM")
                + (kDt == kSun ? ": they agree.)" : ": the date gives the neighbouring decan, the degree decides.)"));
            // Degree within the sign, for example 125.3° → 5.3°, which falls in 0°–10° and so in
            // decan I.
            double off = Ephemeris.Norm(dSun) % 30;
            sb.AppendLine("3. Decan by degree: " + off.ToString("0.0", Zodiac.En) + "° "
                + SignNames[sign] + " → " + kSun % 3 * 10 + "°–" + (kSun % 3 * 10 + 10) + "° → "
                + RomanD[kSun % 3] + " decan." + (kDt == kSun ? " They agree." : " It differs from the date."));
            // Lists the Chaldean rulers of all three decans of the sign in order, k = sign*3,
            // sign*3+1 and sign*3+2.
            sb.AppendLine("4. Chaldean ruler: " + Zodiac.Names[sign] + " — "
                + string.Join(" ", Enumerable.Range(0, 3).Select(i => G(Chaldean(sign * 3 + i))))
                + " → " + RomanD[kSun % 3] + " decan — " + G(Chaldean(kSun)) + " " + Planets.Name(Chaldean(kSun)) + ".");
            // TripSign(sign*3) is the sign itself, so only the II and III signs, four and eight
            // signs ahead, are looked up.
            sb.AppendLine("5. By triplicity: " + Zodiac.Names[sign] + " (I) → "
                + Zodiac.Names[TripSign(sign * 3 + 1)] + " (II) → " + Zodiac.Names[TripSign(sign * 3 + 2)] + " (III).");
            sb.AppendLine("   " + RomanD[kSun % 3] + " decan — " + Glyphs[TripSign(kSun)] + " " + Zodiac.Names[TripSign(kSun)]
                + ", ruler " + G(TripRuler(kSun)) + " " + Planets.Name(TripRuler(kSun)) + ".");
            // Distance to the nearer decan boundary. At 5.3° it is min(5.3, 4.7) = 4.7; at 9.6° it
            // is 0.4, which is under 1, so the edge note is printed.
            double edge = Math.Min(off % 10, 10 - off % 10);
            if (edge < 1)
                sb.AppendLine("   The Sun is at the edge of the decan (" + edge.ToString("0.00", Zodiac.En)
                    + "° to the boundary): by the rule the degree of the Sun decides, and it is known.");
            sb.AppendLine("6. Ascendant " + Zodiac.Short(ch.Asc) + " → " + Title(kAsc) + ": Chald. " + G(Chaldean(kAsc))
                + ", tripl. " + Zodiac.Names[TripSign(kAsc)] + " " + G(TripRuler(kAsc)) + " — appearance.");
            sb.AppendLine("7. The seven lights by decan:");
            foreach (var pl in Planets.Seven)
            {
                int k = DecanOf(ch[pl]);
                sb.AppendLine("   " + G(pl) + " " + Zodiac.Short(ch[pl]).PadRight(10)
                    + " → " + Title(k).PadRight(18) + " Chald. " + G(Chaldean(k))
                    + ", tripl. " + Zodiac.Glyphs[TripSign(k)] + " " + G(TripRuler(k)));
            }
            sb.Append("RESULT: " + RomanD[kSun % 3] + " decan of " + SignNames[sign] + " — " + Planets.Name(Chaldean(kSun)) + " and " + Zodiac.Names[TripSign(kSun)] + ".");
            r.Calc("Calculation", sb.ToString());

            // Декан Солнца: образ, два правителя, характер и судьба
            r.Head("Decan of the Sun — " + Title(kSun), "the face of the birthday: image, character, fate, gift, weakness, occupation");
            string hdr = H3(kSun);
            // Seven book sections per decan: Image is gold, Weakness is rose and the rest are
            // azure.
            foreach (var ck in new[] { "Image", "Two Rulers", "Character", "Fate", "Gift", "Weakness", "Occupation" })
                r.Card(Find(b, hdr, ck, false), ck == "Image" ? Tone.Gold : ck == "Weakness" ? Tone.Rose : Tone.Azure, ck + " — " + Title(kSun));
            Rulers(b, r, kSun);
            AscRow(b, r, kSun, "As the rising decan — " + Title(kSun));
            // Only when the table and the degree disagree is the image of the date decan added, as
            // a rose card.
            if (kDt != kSun)
            {
                r.Note("The table of dates gives " + Title(kDt) + ", the degree of the Sun gives "
                    + Title(kSun) + ": the degree decides, the neighbouring decan is an echo.");
                r.Card(Find(b, H3(kDt), "Image", false), Tone.Rose, "Image of the decan by date — " + Title(kDt));
            }

            // Восходящий декан этой карты
            r.Head("Decan of the Ascendant — " + Title(kAsc), "the decan of the rising sign speaks of appearance and bearing");
            r.Card(Find(b, H3(kAsc), "Image", false), Tone.Gold, "Appearance — the image of the decan " + Title(kAsc));
            r.Card(Find(b, H3(kAsc), "Character", false), Tone.Azure, "Character of the decan " + Title(kAsc));
            Rulers(b, r, kAsc);
            AscRow(b, r, kAsc, "The rising decan — the answer");

            // Семь светил: в каком декане и Хальдейский пояс
            r.Head("The seven lights in the decans", "the Sun — calling, the Moon — heart and habits, Mercury — mind, Venus — love, Mars — strength, Jupiter — luck, Saturn — trial");
            var rows = new List<string[]>();
            foreach (var pl in Planets.Seven)
            {
                int k = DecanOf(ch[pl]);
                // The row is keyed by the sign heading and the planet; RowCard gets column 1 + k %
                // 3, so decans I, II and III map to columns 1, 2 and 3.
                var row = Row(b, Glyphs[k / 3] + " " + Zodiac.Names[k / 3], G(pl) + " " + Planets.Name(pl), true);
                RowCard(r, row, 1 + k % 3, pl == Body.Sun || pl == Body.Moon ? Tone.Gold : Tone.Azure,
                    G(pl) + " " + Planets.Name(pl) + " in " + Title(k) + " (" + Zodiac.Short(ch[pl]) + ")");
                rows.Add(new[] { G(pl) + " " + Planets.Name(pl), Zodiac.Short(ch[pl]), Title(k),
                    G(Chaldean(k)) + " " + Planets.Name(Chaldean(k)),
                    Glyphs[TripSign(k)] + " " + G(TripRuler(k)) });
            }
            // The Ascendant is added after the seven lights as the table's last row.
            rows.Add(new[] { "Ascendant", Zodiac.Short(ch.Asc), Title(kAsc),
                G(Chaldean(kAsc)) + " " + Planets.Name(Chaldean(kAsc)),
                Glyphs[TripSign(kAsc)] + " " + G(TripRuler(kAsc)) });
            r.Visual("Decans of the chart", () => Vis.Table(new[] { "Light", "Place", "Decan", "Chaldean", "Tripl." }, rows));
            return r;
        }

        // Два правителя декана: халдейский пояс и триплицитет, текст — из таблицы книги.
        static void Rulers(Book b, Reading r, int k)
        {
            // Looks up the row of the two-rulers table by the sign glyph and the Roman numeral of
            // the decan.
            var row = Row(b, "The Two Rulers of Each Decan", Glyphs[k / 3] + " " + RomanD[k % 3], false);
            // Returns without a card when the row is missing or has fewer than five cells, because
            // row[3] and row[4] are read below.
            if (row == null || row.Count < 5) return;
            // row[3] is shown in the heading and row[4] as the body; a leading "−" in row[3]
            // selects the rose tone.
            r.Card("Two rulers: " + G(Chaldean(k)) + " and " + G(TripRuler(k)) + " — " + row[3], row[4],
                row[3].StartsWith("−") ? Tone.Rose : Tone.Gold);
        }

        static void AscRow(Book b, Reading r, int k, string title) =>
            RowCard(r, Row(b, "Decan of the Rising Sign", Title(k), false), 2, Tone.Azure, title);

        // ===================== рисунок =====================
        static Color Gold => Schemes.Gold;
        static Color Azure => Schemes.Azure;
        static Color Rose => Schemes.Rose;
        static Color Ink => Schemes.Ink;
        static Color Dim => Schemes.Dim;

        static FrameworkElement Circle(Chart c)
        {
            // The canvas is 660 square, and every radius below is measured from its centre at
            // (330, 330).
            var cv = Schemes.New(660, 660);
            // Ореол вокруг колеса
            Halo(cv, 330, 330, 338, Azure);
            // Угол на колесе: Овен слева (180°), долготы растут против часовой
            Func<double, double, Point> pt = (lon, rr) =>
            {
                // Example: longitude 90° at radius 100 gives t = 270°, the point (330, 430), below
                // the centre because screen y grows downward.
                double t = (180 + lon) * Math.PI / 180;
                return new Point(330 + rr * Math.Cos(t), 330 - rr * Math.Sin(t));
            };
            int kSun = DecanOf(c[Body.Sun]), kAsc = DecanOf(c.Asc);

            // Кольцо зодиака 12×30°
            for (int s = 0; s < 12; s++)
            {
                // Outer ring 280–318 holds the signs; the alpha alternates between 32 and 16 so
                // neighbouring signs can be told apart.
                Wheel.Sector(cv, 330, 330, 280, 318, s * 30, s * 30 + 30, 0,
                    Color.FromArgb(s % 2 == 0 ? (byte)32 : (byte)16, Gold.R, Gold.G, Gold.B));
                Wheel.Glyph(cv, pt(s * 30 + 15, 299), Glyphs[s], 21, Gold, Names[s]);
            }

            // 36 деканов = 12×3
            for (int k = 0; k < 36; k++)
            {
                double lo = k * 10, hi = lo + 10;
                var ruler = Chaldean(k);
                // Colour by Chaldean ruler: Sun and Jupiter gold, Mars rose, Moon and Venus azure,
                // Mercury and Saturn ink.
                Color tone = ruler == Body.Sun || ruler == Body.Jupiter ? Gold
                    : ruler == Body.Mars ? Rose : ruler == Body.Moon || ruler == Body.Venus ? Azure : Ink;
                bool marked = k == kSun || k == kAsc;
                // The decans of the Sun and the Ascendant get alpha 85 in the ruler band; the
                // others alternate between 26 and 12.
                Wheel.Sector(cv, 330, 330, 232, 280, lo, hi, 0, Color.FromArgb(marked ? (byte)85 : k % 2 == 0 ? (byte)26 : (byte)12, tone.R, tone.G, tone.B));
                Wheel.Sector(cv, 330, 330, 186, 232, lo, hi, 0, Color.FromArgb(marked ? (byte)48 : (byte)8, Azure.R, Azure.G, Azure.B));
                var p1 = pt(lo, 186); var p2 = pt(lo, 280);
                // Every third boundary is a sign boundary, so it is drawn brighter and thicker.
                Schemes.Line(cv, p1.X, p1.Y, p2.X, p2.Y, Color.FromArgb(k % 3 == 0 ? (byte)160 : (byte)72, Gold.R, Gold.G, Gold.B), k % 3 == 0 ? 1.1 : 0.6);
                // Правитель декана по халдейскому поясу
                Wheel.Glyph(cv, pt(lo + 5, 262), G(ruler), 17, tone, RomanD[k % 3] + " decan of " + Zodiac.Names[k / 3] + " — " + Planets.Name(ruler));
                // The Roman numeral sits between the ruler glyph at radius 262 and the triplicity
                // glyph at radius 209.
                var p3 = pt(lo + 5, 239);
                Label(cv, p3.X, p3.Y - 7, RomanD[k % 3], 9, Dim, 30);
                // Знак триплицитета декана
                Wheel.Glyph(cv, pt(lo + 5, 209), Glyphs[TripSign(k)], 14, Color.FromArgb(192, Azure.R, Azure.G, Azure.B), "by triplicity — " + Zodiac.Names[TripSign(k)]);
            }
            // The rings are drawn after the sectors, so they lie on top of the sector edges.
            Schemes.Ring(cv, 330, 330, 318, Color.FromArgb(176, Gold.R, Gold.G, Gold.B), 1.3);
            Schemes.Ring(cv, 330, 330, 280, Color.FromArgb(144, Gold.R, Gold.G, Gold.B), 1.0);
            Schemes.Ring(cv, 330, 330, 232, Color.FromArgb(96, Azure.R, Azure.G, Azure.B), 0.8);
            Schemes.Ring(cv, 330, 330, 186, Color.FromArgb(96, Azure.R, Azure.G, Azure.B), 0.8);

            // Светила карты по долготе
            var pts = Planets.Seven.Select(pl => new WheelPoint(c[pl], G(pl),
                Planets.Name(pl) + " " + Zodiac.Short(c[pl]),
                pl == Body.Sun ? Gold : pl == Body.Moon ? Azure : Ink, pl == Body.Sun)).ToList()
                .OrderBy(x => x.Lon).ToList();
            // Label angles start at the true longitudes, already sorted ascending, so spreading
            // only ever pushes forward.
            var pos = pts.Select(x => x.Lon).ToArray();
            // Светила рядом: разносим только ярлыки глифов, не луч
            for (int pass = 0; pass < 10; pass++)
                for (int i = 1; i < pos.Length; i++)
                    if (pos[i] - pos[i - 1] < 10.5) pos[i] = pos[i - 1] + 10.5;
            // Example of the spreading above: lights at 100°, 105° and 108° get labels at 100°,
            // 110.5° and 121°.
            for (int i = 0; i < pts.Count; i++)
            {
                var p = pts[i];
                // The short tick from 186 to 174 marks the true longitude, and a faint line joins
                // it to the glyph placed at the spread angle.
                var a = pt(p.Lon, 186); var b = pt(p.Lon, 174); var gp = pt(pos[i], 152);
                Schemes.Line(cv, a.X, a.Y, b.X, b.Y, p.Tone, 1.6);
                Schemes.Line(cv, b.X, b.Y, gp.X, gp.Y, Color.FromArgb(96, p.Tone.R, p.Tone.G, p.Tone.B), 0.8);
                Schemes.Disk(cv, gp.X, gp.Y, 17, p.Tone, p.Hot);
                Wheel.Glyph(cv, gp, p.Glyph, 20, p.Tone, p.Label);
            }
            // The Ascendant line runs from radius 110 to 322, across all rings, and the "Asc"
            // label sits just inside it at 94.
            var av = pt(c.Asc, 110); var ad = pt(c.Asc, 322);
            Schemes.Line(cv, av.X, av.Y, ad.X, ad.Y, Rose, 2);
            var al = pt(c.Asc, 94);
            Label(cv, al.X, al.Y - 8, "Asc", 12, Rose, 40, true);

            // The three centred labels summarise the Sun's decan, its Chaldean ruler and its
            // triplicity ruler.
            Label(cv, 330, 300, "Sun", 12, Dim, 160);
            Label(cv, 330, 318, RomanD[kSun % 3] + " decan of " + Zodiac.Names[kSun / 3],
                15, Gold, 170, true);
            Label(cv, 330, 340, G(Chaldean(kSun)) + " " + Planets.Name(Chaldean(kSun)) + " · "
                + Glyphs[TripSign(kSun)] + " " + G(TripRuler(kSun)), 13, Ink, 170);
            return cv;
        }
    }
}
