/*
 * Computes annual and monthly profections: a starting point of the natal chart, which is the Sun,
 * the Ascendant or the Moon, marks the first house, and each full year of age moves the active
 * sign on by one. Compute builds the natal chart and a chart for the target moment. From the age
 * it finds the house, sign and lord of the year, then the month within that year. It then fills
 * one Reading with tiles, a drawn circle, calculation text, book-based interpretation cards and
 * tables. The helpers below it only format or look up text, draw the circle, or build rows, and
 * they share no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Astrograph.Controls;
using Astrograph.Core;

namespace Astrograph.Systems
{
    public sealed class Profections : NumSystem
    {
        /// <summary>
        /// The index of each option matters: Compute treats 0 as the Sun, 1 as the Ascendant and 2
        /// as the Moon. Reordering this array changes which point is counted from.
        /// </summary>
        static readonly string[] FromOptions = { "the sign of the Sun", "the Ascendant", "the sign of the Moon" };
        static readonly Field From = Field.Choice("prof.from", "Count from", FromOptions, FromOptions[0],
            "the main count is from the Ascendant; without an exact time — from the sign of the Sun (solar houses)");

        public override int BookNo { get { return 9; } }
        public override string Name { get { return "Profections"; } }
        public override string Icon { get { return "\uE8B1"; } }
        /// <summary>
        /// Besides the birth data, the form asks for the starting point and the target date and
        /// time the profection is computed for.
        /// </summary>
        public override Field[] Fields { get { return new[] { Field.Date, Field.Time, Field.Place, Field.Lat, Field.Lon, Field.Zone, From, Field.Target, Field.TargetTime }; } }

        /// <summary>
        /// The order here matches LordNames, and Phrase scans this list to find where one lord's
        /// passage ends.
        /// </summary>
        static readonly Body[] Lords = { Body.Sun, Body.Moon, Body.Mercury, Body.Venus, Body.Mars, Body.Jupiter, Body.Saturn };
        static readonly string[] LordNames = { "the Sun", "the Moon", "Mercury", "Venus", "Mars", "Jupiter", "Saturn" };
        /// <summary>
        /// Index 0 is empty so that a house number from 1 to 12 indexes its theme directly.
        /// </summary>
        static readonly string[] HouseTheme = { "", "life and body", "wealth", "brothers, short journeys", "father's house", "children and joy",
            "illness and service", "marriage and opponents", "death and others' goods", "long journeys and faith", "work and fame", "friends and hopes", "sorrow and secret enemies" };

        public override Reading Compute(Profile p)
        {
            // The natal chart gives the start sign, the lord's natal position and the planets in
            // the sign of the year. The chart at the target moment (tc) supplies transits only.
            var birth = p.NeedBirth();
            var nat = Chart.Of(birth);
            var tm = p.TargetMoment();
            DateTime tb = birth.Local, td = tm.Local;
            // Age is counted in full years from birth, so a target before birth would give a
            // negative age and indexes outside 0..11.
            if (td < tb)
                throw new NeedInput("The date of calculation is earlier than the birthday. " +
                    "Give a date after the birth, or leave the field empty — then the count is for today.");

            // An unknown or missing choice gives IndexOf -1, which Math.Max turns into 0, the Sun.
            int fi = Math.Max(0, Array.IndexOf(FromOptions, p.Text(From.Key)));
            double startLon = fi == 1 ? nat.Asc : fi == 2 ? nat[Body.Moon] : nat[Body.Sun];
            string startName = FromOptions[fi];

            int start = Zodiac.Sign(startLon);                       // sign of the year
            int age = TimeLordTools.FullYears(tb, td);
            // For example, age 30 gives 30 % 12 = 6, so the 7th house; age 0, 12, 24 and so on
            // give the 1st house.
            int house = age % 12 + 1;                                // 1..12
            // The year sign is the start sign moved on by the age and wrapped to 0..11; with start
            // 3 and age 30 it is (3 + 30) % 12 = 9.
            int ys = (start + age) % 12;
            Body lord = Zodiac.Ruler[ys];
            // The profection year runs from the last birthday anniversary to the next one.
            // DateTime.AddYears moves a 29 February birth to 28 February in common years.
            DateTime yStart = tb.AddYears(age), yEnd = tb.AddYears(age + 1);

            // Monthly profections within the year
            int m = 0; while (m < 11 && yStart.AddMonths(m + 1) <= td) m++;
            // The month sign advances one sign per month from the year sign, not from the start
            // sign.
            int ms = (ys + m) % 12; Body monthLord = Zodiac.Ruler[ms];
            DateTime mStart = yStart.AddMonths(m), mEnd = m == 11 ? yEnd : yStart.AddMonths(m + 1);

            int lordSign = nat.Sign(lord);
            // Counts the lord's natal sign as a house from the start sign; the +12 keeps the
            // difference non-negative. With lordSign 1 and start 10 this is (1 - 10 + 12) % 12 + 1
            // = 4.
            int lordHouse = (lordSign - start + 12) % 12 + 1;
            int lordDig = Planets.Dignity(lord, lordSign);
            // These are the planets of Planets.Seven that stood in the year sign at birth. An
            // empty list later triggers the "year without planets" texts.
            var inYs = Planets.Seven.Where(x => nat.Sign(x) == ys).ToList();

            var tc = Chart.Of(tm);
            int tLordSign = tc.Sign(lord);
            var crossing = Planets.Seven.Where(x => tc.Sign(x) == ys).ToList();

            var book = Book;
            var r = new Reading();
            r.Tiles(new[] {
                new Tile("Age", TimeLordTools.Years(age), "year from " + TimeLordTools.D(yStart)),
                new Tile("House of the year", TimeLordTools.Ord(house), Zodiac.Names[ys] + " · " + HouseTheme[house]),
                new Tile("Lord of the year", Planets.Glyph(lord) + " " + Planets.Name(lord), "at birth in " + Zodiac.In[lordSign] + ", " + TimeLordTools.Ord(lordHouse) + " house"),
                new Tile("Month", Zodiac.Glyphs[ms] + " " + Planets.Glyph(monthLord), TimeLordTools.Ord(m + 1) + " month, from " + TimeLordTools.D(mStart))
            });
            // The circle is passed as a callback, so DrawCircle runs only when the Reading renders
            // the portrait, using the values captured here.
            r.Portrait("Circle of profections · 1st house — " + Zodiac.Names[start], () => DrawCircle(start, age, house, ys, ms));

            // ---------------- Calculation ------------------------------------
            var calc = new StringBuilder();
            calc.AppendLine(birth.ToString());
            calc.AppendLine("Count from " + startName + ": " + (fi == 2 ? "☽ " : fi == 1 ? "Asc " : "☉ ")
                            + Zodiac.Short(startLon) + " → 1st house = " + Zodiac.Glyphs[start] + " " + Zodiac.Names[start]);
            calc.AppendLine("Houses from " + TimeLordTools.SignOfName[start] + " (1st house = " + Zodiac.Names[start] + "):");
            // Six rows each pair a house with the one six signs further on, so houses 1 to 12
            // appear in two columns: 1 with 7, 2 with 8, and so on.
            for (int i = 0; i < 6; i++)
            {
                int a = (start + i) % 12, b = (start + i + 6) % 12;
                calc.AppendLine(string.Format(" {0,2} {1} {2,-11} {3}    {4,2} {5} {6,-11} {7}",
                    i + 1, Zodiac.Glyphs[a], Zodiac.Names[a], Planets.Glyph(Zodiac.Ruler[a]),
                    i + 7, Zodiac.Glyphs[b], Zodiac.Names[b], Planets.Glyph(Zodiac.Ruler[b])));
            }
            calc.AppendLine();
            calc.AppendLine("On " + TimeLordTools.D(td) + " " + td.ToString("HH:mm") + ":");
            calc.AppendLine("  Age: turned " + age + " on " + TimeLordTools.D(yStart) + " → " + Words.Count(age, "full year"));
            // Shows the remainder step of the house formula. House is remainder + 1, so remainder
            // 0 reads as the 1st house.
            calc.AppendLine("  " + age + " mod 12 = " + age % 12 + " → remainder " + age % 12 + " → " + TimeLordTools.Ord(house) + " house");
            calc.AppendLine("  " + TimeLordTools.Ord(house) + " house from " + TimeLordTools.SignOfName[start] + " → " + Zodiac.Glyphs[ys] + " " + Zodiac.Names[ys] + " → lord " + Planets.Glyph(lord) + " " + Planets.Name(lord));
            calc.AppendLine("  Month: " + TimeLordTools.Ord(m + 1) + " month of the year (from " + TimeLordTools.D(mStart) + ") → " + TimeLordTools.Ord(m + 1) + " sign from " + TimeLordTools.SignOfName[ys] + " → " + Zodiac.Glyphs[ms] + " " + Zodiac.Names[ms] + ", lord " + Planets.Glyph(monthLord));
            calc.AppendLine("  Year of profection: " + TimeLordTools.D(yStart) + " – " + TimeLordTools.D(yEnd) + "; month: " + TimeLordTools.D(mStart) + " – " + TimeLordTools.D(mEnd));
            calc.AppendLine();
            calc.AppendLine("Lord of the year at birth: " + Planets.Glyph(lord) + " " + Zodiac.Short(nat[lord]) + (nat.Retro(lord) ? " R" : "") + ", " + TimeLordTools.Ord(lordHouse) + " house from " + TimeLordTools.SignOfName[start]
                            + (lordDig != 0 ? ", " + Planets.DignityName(lordDig) : ""));
            calc.AppendLine("Planets in the sign of the year at birth: " + (inYs.Count == 0 ? "none — a year without planets" : string.Join(", ", inYs.Select(x => Planets.Glyph(x) + " " + Zodiac.Short(nat[x])))));
            // The lord's current transit sign is counted as a house from the start sign by the
            // same formula as lordHouse.
            calc.AppendLine("Transits on the date: " + Planets.Glyph(lord) + " moves through " + Zodiac.Glyphs[tLordSign] + " " + Zodiac.Names[tLordSign]
                            + " (" + TimeLordTools.Ord((tLordSign - start + 12) % 12 + 1) + " house from " + TimeLordTools.SignOfName[start] + "); passing through the sign of the year: " + (crossing.Count == 0 ? "no one" : string.Join(", ", crossing.Select(x => Planets.Glyph(x) + " " + Zodiac.Short(tc[x])))));
            r.Calc("Calculation", calc.ToString());

            // ---------------- Interpretation ---------------------------------
            string lordWord = lord == Body.Moon || lord == Body.Venus ? "lady" : "lord";
            string heading = "Year of the " + TimeLordTools.Ord(house) + " house";
            // LordNames is indexed by the numeric value of the Body, so this assumes those values
            // for the seven lords run 0..6 in the same order as the array.
            r.Head(heading + " under " + LordNames[(int)lord], "age " + age + ", sign of the year " + Zodiac.Names[ys] + ", " + lordWord + " of the year — " + Planets.Name(lord));
            r.Card(book.Entry("The Twelve Houses of the Year", heading), Tone.Gold, heading + " — " + Zodiac.Names[ys] + ", age " + age);
            r.Card(book.Entry("The Seven Lords of the Year", TimeLordTools.PlanetKey(lord)), Tone.Gold, TimeLordTools.PlanetKey(lord) + " — " + lordWord + " of the year");

            // Phrase may return null when the book lacks the paragraph or the lord's passage; the
            // card is still added with that text.
            r.Card("In short: " + TimeLordTools.Ord(house) + " house and " + Planets.Glyph(lord), Phrase(book, house, lord), Tone.Rose);
            r.Card(book.Entry("House of the Year × Lord of the Year", Planets.Glyph(lord), heading),
                Tone.Azure, "House of the year × lord of the year: " + TimeLordTools.Ord(house) + " house, " + Planets.Glyph(lord) + " " + Planets.Name(lord));
            // The suffix tells which house system lordHouse was counted in: houses from the Moon
            // for option 2, solar houses for option 0, and nothing extra for the Ascendant.
            r.Card(Planets.Glyph(lord) + " " + Planets.Name(lord) + ", " + lordWord + " of the year, at birth in the " + TimeLordTools.Ord(lordHouse) + " house"
                + (fi == 2 ? " (houses from the Moon)" : fi == 0 ? " (solar houses)" : ""),
                LordInHouse(book, lord, lordHouse), Tone.Rose);

            // Remarks on the calculation
            string remark = "Special Cases";
            if (fi == 1)
            {
                // The Ascendant's degree within its 30° sign; within 1° of either edge (below 1 or
                // above 29) the start sign is uncertain.
                double d30 = Ephemeris.Norm(nat.Asc) % 30;
                if (d30 < 1 || d30 > 29) r.Card("Ascendant at the border of a sign", TimeLordTools.Para(book, remark, "Birth on the border of signs."), Tone.Azure);
            }
            // This fires when the next birthday, and with it a new sign of the year, is less than
            // 31 days after the target date.
            if ((yEnd - td) < TimeSpan.FromDays(31)) r.Card("Less than a month to the new year of profection", TimeLordTools.Para(book, remark, "Birthday within the month of the event."), Tone.Azure);
            if (lord == Body.Saturn || lord == Body.Mars) r.Card("The lord of the year is a malefic", TimeLordTools.Para(book, remark, "The lord of the year is itself a malefic."), Tone.Azure);
            // A single card covers both cases. The title names the lord in its own sign when that
            // holds, and otherwise its dignity, which is negative here.
            if (lordSign == ys || lordDig < 0) r.Card(lordSign == ys ? "The lord of the year stands in the sign of the year" : "The lord of the year " + Planets.DignityName(lordDig), TimeLordTools.Para(book, remark, "The lord of the year in the sign of the year."), Tone.Azure);
            if (lord != Body.Sun && lord != Body.Moon)
            {
                // The Sun and Moon are skipped here; for any other lord First needs a second sign
                // with the same ruler besides ys, and throws if the ruler table has none.
                int other = Enumerable.Range(0, 12).First(s => s != ys && Zodiac.Ruler[s] == lord);
                r.Card("The other house of the same lord: " + TimeLordTools.Ord((other - start + 12) % 12 + 1) + ", " + Zodiac.Names[other],
                    TimeLordTools.Para(book, remark, "Two houses for Mercury"), Tone.Azure);
            }
            if (inYs.Count == 0) r.Card("No planets in the sign of the year", TimeLordTools.Para(book, remark, "A year without planets."), Tone.Azure);

            // Favourable and difficult years of the circle
            var flags = TimeLordTools.Paras(book, "Favourable and Difficult Years");
            // The three paragraphs are taken by position, so the checks are skipped when the book
            // section has fewer than three.
            if (flags.Length >= 3)
            {
                if (house == 2 || house == 6 || house == 8 || house == 12)
                    r.Card("A house that does not see the Ascendant", flags[0], Tone.Rose);
                // Houses 1, 4, 7 and 10 give house % 3 == 1, so these are the angular years;
                // DrawCircle marks the same houses in rose.
                if (house % 3 == 1) r.Card("An angular year — a year of events", flags[1], Tone.Gold);
                if (house == 5 || house == 11 || house == 9 || house == 10 || house == 6 || house == 8 || house == 12)
                    r.Card("Favourable and difficult years of the circle", flags[2], Tone.Azure);
            }
            var cyc = TimeLordTools.Paras(book, "The Great Circle and Returns");
            if (cyc.Length >= 2)
            {
                // Lists other ages with the same house: house - 1 + 12j for j = 0..8, excluding
                // the current age and taking eight. With house 7 and age 30 this gives 6, 18, 42,
                // 54, 66, 78, 90, 102.
                string others = string.Join(", ", Enumerable.Range(0, 9).Select(j => house - 1 + 12 * j).Where(a => a != age).Take(8));
                if (house == 1) r.Card("Return to the first house", cyc[0], Tone.Gold);
                else r.Card("Rhyme of years: the same house at " + others, cyc[1], Tone.Azure);
            }

            // Month
            r.Head("Month: " + Zodiac.Names[ms] + ", lord " + Planets.Name(monthLord), TimeLordTools.Ord(m + 1) + " month of the year, " + TimeLordTools.D(mStart) + " – " + TimeLordTools.D(mEnd));
            r.Card("Year of " + Zodiac.Glyphs[ys] + " " + TimeLordTools.SignOfName[ys] + " × month " + Zodiac.Glyphs[ms] + " " + Zodiac.Names[ms],
                MonthText(book, ys, m + 1), Tone.Azure);

            // ---------------- Points -----------------------------------------
            double fortune, spirit; TimeLordTools.Lots(nat, out fortune, out spirit);
            var pts = new List<string[]>();
            // The flag puts a marker on the point chosen as the start, so the Ascendant row
            // matches the main count only when the Ascendant option is chosen.
            AddPoint(pts, "Ascendant", "body, journeys", nat.Asc, age, fi == 1);
            AddPoint(pts, "Sun", "honour, father, superiors", nat[Body.Sun], age, fi == 0);
            AddPoint(pts, "Moon", "body, health, mother, home", nat[Body.Moon], age, fi == 2);
            AddPoint(pts, "Fortune", "wealth, possessions", fortune, age, false);
            AddPoint(pts, "Midheaven", "work, craft", nat.Mc, age, false);
            r.Visual("Profections of other points at age " + age,
                () => Vis.Table(new[] { "Point", "Concerns", "At birth", "Sign of the year", "Lord" }, pts));
            r.Calc("The whole series of years by circles (current year in brackets)", Rows(start, age, tb));

            var months = new List<string[]>();
            // Twelve monthly rows for the current year, each starting one sign further on from the
            // year sign, with an arrow on the current month m.
            for (int k = 0; k < 12; k++)
            {
                int sign = (ys + k) % 12;
                months.Add(new[] { (k + 1).ToString(), TimeLordTools.D(yStart.AddMonths(k)),
                    Zodiac.Glyphs[sign] + " " + Zodiac.Names[sign], Planets.Glyph(Zodiac.Ruler[sign]) + (k == m ? "  ◄" : "") });
            }
            r.Visual("Monthly profections of the year of age " + age,
                () => Vis.Table(new[] { "Month", "From", "Sign", "Lord" }, months));
            return r;
        }

        // A chart point slides along the circle at one sign per year: the sign of the year is
        // offset from its birth sign by the age.
        static void AddPoint(List<string[]> rows, string name, string theme, double lon, int age, bool main)
        {
            // Sign of the year for any point: its natal sign plus the age, modulo 12, as in the
            // main count.
            int sign = (Zodiac.Sign(lon) + age) % 12;
            rows.Add(new[] { name + (main ? " ◄" : ""), theme, Zodiac.Short(lon),
                Zodiac.Glyphs[sign] + " " + Zodiac.Names[sign], Planets.Glyph(Zodiac.Ruler[sign]) + " " + Planets.Name(Zodiac.Ruler[sign]) });
        }

        // The whole history by circles: each year stands in its own padded cell.
        static string Rows(int start, int age, DateTime birth)
        {
            // The current circle number is 1-based: ages 0 to 11 are circle 1, ages 12 to 23
            // circle 2.
            int cur = age / 12 + 1;
            // Shows exactly eight circles, ending at the current one once it passes 8. For age
            // 100, cur = 9, so end = 9 and lo = 1, and the columns show circles II to IX.
            int end = Math.Max(8, cur), lo = Math.Max(0, end - 8);
            var sb = new StringBuilder();
            sb.Append("Circle:              ");
            for (int c = lo; c < end; c++) sb.Append(Roman(c + 1).PadLeft(6));
            sb.AppendLine();
            sb.Append("Circle begins:       ");
            // A circle c begins in the birth year plus 12c, the calendar year in which its first
            // age of the circle is reached.
            for (int c = lo; c < end; c++) sb.Append((birth.Year + 12 * c).ToString().PadLeft(6));
            sb.AppendLine();
            for (int i = 1; i <= 12; i++)
            {
                int sign = (start + i - 1) % 12;
                sb.Append(string.Format("{0,4} {1} {2,-11} {3} ", TimeLordTools.Ord(i), Zodiac.Glyphs[sign], Zodiac.Names[sign], Planets.Glyph(Zodiac.Ruler[sign])));
                for (int c = lo; c < end; c++)
                {
                    // The cell value is the age at which this house is active in circle c. The
                    // current age is bracketed, and PadLeft(6) keeps columns aligned for both
                    // forms.
                    int yr = i - 1 + 12 * c;
                    sb.Append((yr == age ? "[" + yr + "]" : yr + " ").PadLeft(6));
                }
                sb.AppendLine();
            }
            sb.Append("Starting year = " + birth.Year + " + age; a year of profection lasts from one birthday to the next.");
            return sb.ToString();
        }

        static string Roman(int n)
        {
            string[] r = { "", "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X", "XI", "XII", "XIII", "XIV", "XV", "XVI", "XVII", "XVIII", "XIX", "XX" };
            // Numbers above 20 are written as plain digits.
            return n < r.Length ? r[n] : n.ToString();
        }

        // ------------------------------------------------------------------
        // The phrase of the year × the ruler, inside the book's combinations entry
        // ------------------------------------------------------------------
        static string Phrase(Book b, int house, Body lord)
        {
            // The book paragraph beginning with the house ordinal (for example "7th house.") is
            // expected to hold entries of the form "glyph — text" for every lord.
            string full = TimeLordTools.Para(b, "Combinations of the House of the Year and the Lord of the Year", TimeLordTools.Ord(house) + " house.");
            if (full == null) return null;
            string key = Planets.Glyph(lord) + " — ";
            int i = full.IndexOf(key, StringComparison.Ordinal);
            if (i < 0) return null;
            int end = full.Length;
            // The passage ends at the nearest following " glyph — " of any other lord, or at the
            // end of the paragraph. The leading space keeps a glyph inside the text from cutting
            // the passage short.
            foreach (var o in Lords)
                if (o != lord) { int j = full.IndexOf(" " + Planets.Glyph(o) + " — ", i + key.Length, StringComparison.Ordinal); if (j > 0 && j < end) end = j; }
            string s = full.Substring(i + key.Length, end - i - key.Length).Trim();
            // An empty passage counts as missing; otherwise only the first letter is capitalised.
            return s.Length == 0 ? null : char.ToUpper(s[0]) + s.Substring(1);
        }

        // Lord of the year in the house: the text of the corresponding row of the table.
        static string LordInHouse(Book b, Body lord, int house)
        {
            bool inSection = false;
            foreach (var row in TimeLordTools.Rows(b, "Lord of the Year in the House of Birth"))
            {
                // A two-cell header row starts a section, which is active only when its second
                // cell begins with this lord's glyph and stays so until the next such header.
                // Inside it, the row whose first cell is the house number supplies the text.
                if (row.Count == 2 && row[0].Header) inSection = row[1].Text.StartsWith(Planets.Glyph(lord), StringComparison.Ordinal);
                else if (inSection && row.Count == 2 && row[0].Text.Trim() == house.ToString()) return row[1].Text;
            }
            return null;
        }

        // Text of a cell of the matrix "year × month".
        static string MonthText(Book b, int yearSign, int month)
        {
            // Returns null when no section matches or the month row is absent.
            bool inSection = false;
            foreach (var row in TimeLordTools.Rows(b, "Sign of the Year × Sign of the Month"))
            {
                // A one-cell header row opens the section for a year sign only when it holds both
                // that sign's glyph and its SignOfName form; later rows are matched on the month
                // number in the first cell.
                if (row.Count == 1 && row[0].Header) inSection = row[0].Text.Contains(Zodiac.Glyphs[yearSign]) && row[0].Text.Contains(TimeLordTools.SignOfName[yearSign]);
                else if (inSection && row.Count >= 3 && row[0].Text.Trim() == month.ToString()) return row[2].Text;
            }
            return null;
        }

        // ------------------------------------------------------------------
        // The circle of twelve houses in the instrument
        // ------------------------------------------------------------------
        static FrameworkElement DrawCircle(int start, int age, int house, int ys, int ms)
        {
            double cx = 290, cy = 290;
            // The canvas is 580 by 580, with (cx, cy) at its centre and the outer halo reaching
            // radius 280.
            var c = Schemes.New(580, 580);
            TimeLordTools.Halo(c, cx, cy, 280, Schemes.Gold);
            // The month sign is turned into its house from the start sign, so the month's sector
            // can be marked on the same ring.
            int monthHouse = (ms - start + 12) % 12 + 1;     // month profection inside the circle
            SolidColorBrush border = TimeLordTools.A(112, Schemes.Gold);
            for (int i = 1; i <= 12; i++)
            {
                // House 1 begins at 180° and each house spans 30°; mid is the sector centre, where
                // the labels are placed.
                double a0 = 180 + 30 * (i - 1), a1 = a0 + 30, mid = a0 + 15;
                int sign = (start + i - 1) % 12;
                bool cur = i == house, angular = i % 3 == 1;
                // The current house is gold, angular houses (1, 4, 7, 10) are rose, and the rest
                // are azure. The alpha values below make the current sector the most opaque.
                Color hue = cur ? Schemes.Gold : angular ? Schemes.Rose : Schemes.Azure;
                var wedge = TimeLordTools.Sector(c, cx, cy, 188, 250, a0, a1, TimeLordTools.A(cur ? 85 : angular ? 34 : 18, hue), border);
                TimeLordTools.Sector(c, cx, cy, 110, 188, a0, a1, TimeLordTools.A(cur ? 51 : 10, cur ? Schemes.Gold : Schemes.Ink), TimeLordTools.A(64, Schemes.Gold));
                if (cur) TimeLordTools.Glow(wedge, Schemes.Gold);
                if (i == monthHouse) TimeLordTools.Sector(c, cx, cy, 244, 250, a0, a1, TimeLordTools.A(176, Schemes.Azure), null);   // month mark
                TimeLordTools.C(c, TimeLordTools.P(cx, cy, 224, mid), Zodiac.Glyphs[sign], 24, cur ? Schemes.Gold : Schemes.Ink, false, "Segoe UI Symbol");
                TimeLordTools.C(c, TimeLordTools.P(cx, cy, 204, mid), Planets.Glyph(Zodiac.Ruler[sign]), 15, cur ? Schemes.Gold : Schemes.Azure, false, "Segoe UI Symbol");
                TimeLordTools.C(c, TimeLordTools.P(cx, cy, 266, mid), i.ToString(), 12, angular ? Schemes.Rose : Schemes.Dim, true);

                // the years of the house — eight in two rows; from age 96 on only the four
                // latest circles, split over two lines
                bool split = age >= 96;
                // Up to age 95 the eight circles k = 0..7 are shown in two rows of four. From 96
                // on, k0 makes the four shown circles end at the current one: age 100 gives k0 = 8
                // - 3 = 5, so house 1 lists 60, 72, 84, 96.
                int k0 = split ? age / 12 - 3 : 0;
                Point p = TimeLordTools.P(cx, cy, 151, mid);
                for (int j = 0; j < (split ? 1 : 2); j++)
                {
                    var yrs = new List<string>();
                    for (int k = 0; k < 4; k++) yrs.Add((i - 1 + 12 * (k0 + j * 4 + k)).ToString());
                    // In two-row mode the rows sit 9 units above and below the label point; the
                    // split mode draws one two-line label at the point itself.
                    double dy = split ? 0 : (j == 0 ? -9 : 9);
                    TimeLordTools.C(c, new Point(p.X, p.Y + dy), split ? (yrs[0] + " " + yrs[1]) + Environment.NewLine + (yrs[2] + " " + yrs[3]) : string.Join(" ", yrs), 12, cur ? Schemes.Gold : Schemes.Dim, cur);
                }
            }
            Schemes.Ring(c, cx, cy, 250, TimeLordTools.A(176, Schemes.Gold).Color, 1.4);
            Schemes.Ring(c, cx, cy, 188, TimeLordTools.A(144, Schemes.Gold).Color, 1);
            Schemes.Ring(c, cx, cy, 110, TimeLordTools.A(112, Schemes.Gold).Color, 1);
            // The East line runs from just outside the outer ring at radius 250 in to the inner
            // ring at radius 110, along the left side of the centre.
            Schemes.Line(c, cx - 254, cy, cx - 110, cy, TimeLordTools.A(160, Schemes.Gold).Color, 1.3, false);   // towards the East
            TimeLordTools.C(c, new Point(cx - 270, cy - 10), "East", 10, Schemes.Gold);
            var hub = new Ellipse { Width = 204, Height = 204, Fill = new RadialGradientBrush
                { GradientOrigin = new Point(0.4, 0.3), GradientStops = new GradientStopCollection {
                    new GradientStop(Color.FromArgb(64, 255, 255, 255), 0), new GradientStop(Color.FromArgb(34, Schemes.Gold.R, Schemes.Gold.G, Schemes.Gold.B), 0.6),
                    new GradientStop(Color.FromArgb(16, 4, 6, 28), 1) } }, Stroke = TimeLordTools.A(160, Schemes.Gold), StrokeThickness = 1.2 };
            // The hub is 204 units across, so offsetting by half its width (102) centres it on
            // (cx, cy).
            Canvas.SetLeft(hub, cx - 102); Canvas.SetTop(hub, cy - 102); c.Children.Add(hub);
            TimeLordTools.C(c, new Point(cx, cy - 58), "age", 12, Schemes.Dim);
            TimeLordTools.C(c, new Point(cx, cy - 30), age.ToString(), 36, Schemes.Gold, true);
            TimeLordTools.C(c, new Point(cx, cy + 6), TimeLordTools.Ord(house) + " house · " + Zodiac.Glyphs[ys] + " " + Planets.Glyph(Zodiac.Ruler[ys]), 16, Schemes.Ink, true);
            // Ruler of ys is the lord of the year found in Compute, so the hub repeats the tile's
            // lord.
            TimeLordTools.C(c, new Point(cx, cy + 30), "lord of the year — " + Planets.Name(Zodiac.Ruler[ys]), 12, Schemes.Gold);
            TimeLordTools.C(c, new Point(cx, cy + 52), "month " + Zodiac.Glyphs[ms] + " " + Planets.Glyph(Zodiac.Ruler[ms]), 13, Schemes.Azure);
            return c;
        }
    }

}
