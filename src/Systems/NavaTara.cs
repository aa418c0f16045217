/*
 * Computes the Nava Tara reading. It finds the Moon's sidereal nakshatra at birth and at the
 * target moment, counts from one to the other, and turns that count into a tara and a circle.
 * Compute drives the work. The small pure helpers Count, TaraOf, CircleOf, Bad and HarmPada are
 * reused by the calculation text, the tables, DaysAhead and DrawWheel, so all of them agree. An
 * optional second person's star comes from their date at noon or from the hand-entered field, and
 * it adds mutual counts, a tara kuta verdict and cards looked up by key in the system's Book.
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
    // Nava Tara ("nine stars"). The count from the nakshatra of the Moon at birth to the
    // nakshatra of the Moon on the day gives one of the nine taras, Janma, Sampat, Vipat,
    // Kshema, Pratyak, Sadhana, Naidhana, Mitra, Parama-mitra, in one of three circles.
    // The same count between two people's stars gives their mutual taras.
    public sealed class NavaTara : NumSystem
    {
        // the second person, set by hand when their nakshatra is known from elsewhere
        static readonly Field Star2 = new Field("nt.star2", "Second: star", "",
            "number 1–27 or name of the nakshatra, if it is known; empty — by the second person's date")
        { Width = 120 };

        public override int BookNo => 14;
        public override string Name => "Nava Tara";
        public override string Icon => "\uE734";
        /// <summary>
        /// A new array is built on each access; the hand-entered Star2 field comes last, after the
        /// second person's name and date.
        /// </summary>
        public override Field[] Fields => new[]
        { Field.Name, Field.Date, Field.Time, Field.Place, Field.Lat, Field.Lon, Field.Zone, Field.Target, Field.TargetTime,
          Field.Name2, Field.Date2, Star2 };

        /// <summary>
        /// Indexed by tara − 1, with tara in 1..9, as are the meanings on the next line.
        /// </summary>
        static readonly string[] Taras = { "Janma", "Sampat", "Vipat", "Kshema", "Pratyak", "Sadhana", "Naidhana", "Mitra", "Parama-mitra" };
        static readonly string[] TaraMeaning = { "star of birth", "star of wealth", "star of danger", "star of well-being", "star of obstacle", "star of achievement", "star of destruction", "star of the friend", "star of the great friend" };
        static readonly string[] CircleName = { "I circle", "II circle", "III circle" };
        /// <summary>
        /// CircleName and CircleWord are indexed by circle − 1, with circle in 1..3.
        /// </summary>
        static readonly string[] CircleWord = { "first", "second", "third" };
        /// <summary>
        /// Indexed by (int)DayOfWeek, where Sunday is 0.
        /// </summary>
        static readonly string[] Weekday = { "Su", "Mo", "Tu", "We", "Th", "Fr", "Sa" };

        /// <summary>
        /// Vipat (3), Pratyak (5) and Naidhana (7) are the harmful taras. Every colour choice,
        /// verdict and harmful branch of Nature tests them through this one check.
        /// </summary>
        static bool Bad(int tara) { return tara == 3 || tara == 5 || tara == 7; }
        /// <summary>
        /// Takes 0-based nakshatra indices and returns the inclusive count 1..27 from r to d; the
        /// double modulo keeps a negative difference in range. Example: r = 5, d = 2 → (−3 % 27 +
        /// 27) % 27 + 1 = 25. When r == d the result is 1.
        /// </summary>
        static int Count(int r, int d) { return ((d - r) % 27 + 27) % 27 + 1; }
        /// <summary>
        /// Maps a count of 1..27 onto a tara of 1..9, with the multiples of nine (9, 18, 27)
        /// becoming 9 rather than 0. Example: count 25 → 25 % 9 = 7, Naidhana.
        /// </summary>
        static int TaraOf(int count) { return count % 9 == 0 ? 9 : count % 9; }
        /// <summary>
        /// Counts 1–9 are the first circle, 10–18 the second and 19–27 the third. Example: count 25
        /// → 24 / 9 = 2 → circle 3.
        /// </summary>
        static int CircleOf(int count) { return (count - 1) / 9 + 1; }
        /// <summary>
        /// The pada that carries the harm of a bad tara in the second circle: Naidhana 3, Pratyak
        /// 4, Vipat 1. Every good tara gives 0, and each caller here uses it only after Bad is
        /// true.
        /// </summary>
        static int HarmPada(int tara) { return tara == 7 ? 3 : tara == 5 ? 4 : tara == 3 ? 1 : 0; }

        /// <summary>
        /// Janma depends only on the circle, and the good taras ignore both circle and pada. A bad
        /// tara is harmful throughout the first circle and weakened in the third. In the second
        /// circle it is harmful in one pada only, and the given pada (the Moon's) is compared with
        /// that pada; a pada of 0 leaves the comparison out.
        /// </summary>
        static string Nature(int tara, int circle, int pada)
        {
            if (tara == 1) return circle == 2 ? "the karma nakshatra, the star of work" : circle == 1 ? "mixed, concerns the body" : "the adhana nakshatra, the star of conception";
            if (!Bad(tara)) return tara == 9 ? "the best" : "good";
            if (circle == 1) return tara == 7 ? "the worst, harmful entirely" : "bad, harmful entirely";
            if (circle == 2) return "bad only in the " + Words.Ord(HarmPada(tara)) + " pada" + (pada > 0 ? (pada == HarmPada(tara) ? " — the Moon is in it" : " — the Moon is in the " + Words.Ord(pada) + ", the pada is tolerable") : "");
            return "weakened, removed by a gift";
        }

        /// <summary>
        /// Order matters here. The birth and day nakshatras come first, then the second person,
        /// because the tiles, text, tables and cards all read R, D, S and the counts set above
        /// them. NeedInput for an unreadable second date or hand star is thrown before any output
        /// is built.
        /// </summary>
        public override Reading Compute(Profile p)
        {
            // ---- moments ----
            Moment b = p.NeedBirth();
            Moment tm = p.TargetMoment();
            Book book = Book;
            string name = p.Text(Field.Name.Key);
            if (name.Length == 0) name = "Native";

            // The birth star uses tropical Moon minus ayanamsa, normalised; the day's star uses
            // IndiaSky.MoonSid directly.
            double moon = Ephemeris.MoonLon(b.JdUT);
            double aya = Ephemeris.Ayanamsa(b.JdUT);
            double birthSid = Ephemeris.Norm(moon - aya);
            // R is a 0-based index (0..26); the text shows R + 1.
            int R = IndiaSky.Nakshatra(birthSid);
            int pada = IndiaSky.Pada(birthSid);
            Body lord = IndiaSky.Lord(R);

            double dSid = IndiaSky.MoonSid(tm.JdUT);
            int D = IndiaSky.Nakshatra(dSid);
            int dPada = IndiaSky.Pada(dSid);

            int count = Count(R, D);
            int t = TaraOf(count);
            int cd = CircleOf(count);
            double rs, re;
            // rs and re receive the moments bounding the Moon's stay in nakshatra D around the
            // target moment; they are printed below as the span of the day's star.
            IndiaSky.Bounds(IndiaSky.MoonSid, D * IndiaSky.Span, IndiaSky.Span, tm.JdUT, 13.18, out rs, out re);
            // An elongation under 180° is read as the bright half.
            bool waxing = IndiaSky.Elongation(tm.JdUT) < 180;
            // Signs are counted inclusively, like the nakshatras, giving 1..12; the same sign
            // gives 1.
            int signDelta = ((Zodiac.Sign(dSid) - Zodiac.Sign(birthSid)) % 12 + 12) % 12 + 1;

            // ---- second person: from their date, or set by hand ----
            DateTime? b2 = p.Date(Field.Date2.Key);
            // A filled but unreadable date is an error, while an empty one simply leaves the
            // second person without a date.
            if (p.Text(Field.Date2.Key).Length > 0 && !b2.HasValue)
                throw new NeedInput("Could not read the date in the field “" + Field.Date2.Label + "”. Write DD.MM.YYYY or leave the field empty.");
            string name2 = p.Text(Field.Name2.Key);
            if (name2.Length == 0) name2 = "Second";
            // S = −1 means there is no second person; every two-person part of the output tests S
            // >= 0.
            int S = -1;
            string note = null;
            string star2 = p.Text(Star2.Key);
            int dayS = -1;
            if (b2.HasValue)
            {
                var d2 = b2.Value;
                // Without a birth hour, the second person's Moon is taken at hour 12 of their
                // date.
                double jd2 = Ephemeris.JD(d2.Year, d2.Month, d2.Day, 12);
                S = IndiaSky.Nakshatra(IndiaSky.MoonSid(jd2));
                // Probes the nakshatra half a day before noon and just under half a day after it;
                // the 1e-6 keeps the later probe inside the same day. If the two differ, the star
                // changed that day and the note reports when.
                int y0 = IndiaSky.Nakshatra(IndiaSky.MoonSid(jd2 - 0.5));
                int y1 = IndiaSky.Nakshatra(IndiaSky.MoonSid(jd2 + 0.5 - 1e-6));
                if (y0 != y1)
                {
                    // Solve searches from noon for the moment the Moon reaches the start of
                    // nakshatra y1.
                    double changeJd = IndiaSky.Solve(IndiaSky.MoonSid, y1 * IndiaSky.Span, jd2, 13.18);
                    note = "on this day the Moon passed from " + IndiaSky.Nakshatras[y0] + " into "
                         + IndiaSky.Nakshatras[y1] + " at about " + Ephemeris.FromJD(changeJd).ToString("HH:mm")
                         + " Greenwich time; without the hour of birth the nakshatra of noon is taken — " + IndiaSky.Nakshatras[S];
                }
                // dayS keeps the date-based star so that a hand-entered star can be compared with
                // it below.
                dayS = S;
            }
            // A hand-entered star counts only when a second date or a second name is present;
            // otherwise the field is ignored.
            if (!b2.HasValue && p.Text(Field.Name2.Key).Length == 0) star2 = "";
            if (star2.Length > 0)
            {
                // A valid hand star overrides the date-based one and replaces any note about a
                // change of star that day.
                int hand = ParseStar(star2);
                if (hand < 0) throw new NeedInput("Could not read the field “" + Star2.Label + "”. Write the number of the nakshatra 1–27 (for example 16) or its name (Vishakha); empty — the star by the second person's date.");
                S = hand;
                note = "the second person's star is set by hand: " + IndiaSky.NakLabel(S) + (dayS < 0 ? "" : (dayS != S ? "; by the date " + b2.Value.ToString("dd.MM.yyyy") + " at noon the Moon stood in " + IndiaSky.NakLabel(dayS) : " (by the date — the same)"));
            }

            var rd = new Reading();

            // ---- at a glance ----
            var tiles = new List<Tile>();
            tiles.Add(new Tile("Star of birth", IndiaSky.NakLabel(R), "lord " + Planets.Name(lord) + ", " + Words.Ord(pada) + " pada"));
            tiles.Add(new Tile("Nakshatra of the day", IndiaSky.NakLabel(D), tm.Local.ToString("dd.MM.yyyy HH:mm")));
            tiles.Add(new Tile("Tara of the day", Taras[t - 1], Words.Ord(count) + " from birth, " + CircleName[cd - 1]));
            // Both counts stay 0 without a second person and are read only under S >= 0.
            int countFwd = 0, countBack = 0;
            if (S >= 0)
            {
                countFwd = Count(R, S); countBack = Count(S, R);
                tiles.Add(new Tile(ShortName(name) + " → " + ShortName(name2), Taras[TaraOf(countFwd) - 1], "back — " + Taras[TaraOf(countBack) - 1] + (star2.Length > 0 ? "; the second person's star entered by hand" : "")));
            }
            rd.Tiles(tiles.ToArray());

            // A lambda is passed, so the wheel is drawn only when the Reading asks for it.
            rd.Portrait("The wheel of the twenty-seven nakshatras", () => DrawWheel(R, D, S, dSid));

            // ---- calculation ----
            var sb = new StringBuilder();
            sb.AppendLine("Birth: " + b);
            sb.AppendLine("Moon tropical " + Zodiac.Short(moon) + " − ayanamsa " + IndiaSky.Dm(aya) + " = sidereal " + IndiaSky.SidText(birthSid));
            // The whole part of longitude ÷ 13°20′ is the 0-based index. Example: 100.00° ÷ 13.33
            // = 7.50 → 7, nakshatra number 8.
            sb.AppendLine(IndiaSky.Num(birthSid, "0.00") + "° ÷ 13°20′ = " + IndiaSky.Num(birthSid / IndiaSky.Span, "0.00") + " → whole part " + R + ", number " + R + " + 1 = " + (R + 1));
            sb.AppendLine((R + 1) + " — " + IndiaSky.Nakshatras[R] + " (from " + IndiaSky.Dm(R * IndiaSky.Span) + " to " + IndiaSky.Dm((R + 1) * IndiaSky.Span) + "), lord — " + Planets.Name(lord));
            // The quotient is printed for the reader only; the pada shown comes from
            // IndiaSky.Pada.
            sb.AppendLine("pada: " + IndiaSky.Num(birthSid, "0.00") + "° − " + IndiaSky.Num(R * IndiaSky.Span, "0.00") + "° = " + IndiaSky.Num(birthSid - R * IndiaSky.Span, "0.00") + "° ; ÷ 3°20′ = " + IndiaSky.Num((birthSid - R * IndiaSky.Span) / (IndiaSky.Span / 4), "0.00") + " → " + Words.Ord(pada) + " pada");
            sb.AppendLine();
            sb.AppendLine("Day: " + tm);
            sb.AppendLine("Moon sidereal " + IndiaSky.SidText(dSid) + " → " + IndiaSky.NakLabel(D) + ", " + Words.Ord(dPada) + " pada");
            sb.AppendLine("  nakshatra " + IndiaSky.Nakshatras[D] + " — from " + IndiaSky.DHm(rs, tm) + " to " + IndiaSky.DHm(re, tm) + " (birthplace time)");
            sb.AppendLine("star of birth B = " + IndiaSky.NakLabel(R));
            sb.AppendLine("star of day D = " + IndiaSky.NakLabel(D));
            // The printed formula uses 1-based numbers. Their difference equals that of the
            // 0-based R and D, so the result matches Count.
            sb.AppendLine("count = (" + (D + 1) + " − " + (R + 1) + ") mod 27 + 1 = " + count);
            sb.AppendLine("tara = " + count + " mod 9 = " + (count % 9) + (count % 9 == 0 ? " (0 → 9)" : "") + " → " + Taras[t - 1] + ", " + TaraMeaning[t - 1]);
            sb.AppendLine("circle: " + count + " → " + CircleWord[cd - 1] + " circle");
            sb.AppendLine("result: " + Taras[t - 1] + " of the " + CircleWord[cd - 1] + " circle — " + Nature(t, cd, dPada));
            sb.AppendLine("lord of the nakshatra of the day — " + Planets.Name(IndiaSky.Lord(D)));
            sb.AppendLine("Moon " + (waxing ? "waxing (bright half) → chandrabala decides the day" : "waning (dark half) → tarabala decides the day") + "; sign of the Moon of the day — " + Words.Ord(signDelta) + " from the sign of the Moon at birth");
            if (S >= 0)
            {
                sb.AppendLine();
                sb.AppendLine(ShortName(name) + " = " + IndiaSky.NakLabel(R) + " (lord " + Planets.Name(lord) + ")");
                sb.AppendLine(ShortName(name2) + " = " + IndiaSky.NakLabel(S) + " (lord " + Planets.Name(IndiaSky.Lord(S)) + ")");
                if (note != null) sb.AppendLine("  " + note);
                sb.AppendLine("from the first to the second: (" + (S + 1) + " − " + (R + 1) + ") mod 27 + 1 = " + countFwd + " → " + Taras[TaraOf(countFwd) - 1] + ", " + CircleWord[CircleOf(countFwd) - 1] + " circle");
                sb.AppendLine("from the second to the first: (" + (R + 1) + " − " + (S + 1) + ") mod 27 + 1 = " + countBack + " → " + Taras[TaraOf(countBack) - 1] + ", " + CircleWord[CircleOf(countBack) - 1] + " circle");
                // goodCount is how many of the two directions avoid taras 3, 5 and 7.
                int goodCount = (Bad(TaraOf(countFwd)) ? 0 : 1) + (Bad(TaraOf(countBack)) ? 0 : 1);
                // Equal stars are tested first: both counts are then 1 (Janma, not bad), which
                // would otherwise score 3 points.
                string verdict = R == S ? "one star for both — each is Janma for the other" : goodCount == 2 ? "both counts good → 3 points out of 3" : goodCount == 1 ? "one count good, the other bad → 1½ points out of 3" : "both counts bad → 0 points out of 3";
                sb.AppendLine("tara kuta: " + verdict);
            }
            rd.Calc("Calculation", sb.ToString());

            // ---- all nine taras from the native's nakshatra ----
            var nine = new List<string[]>();
            // Rows are the nine taras and columns are the three circles. The star for tara i in
            // circle k is (R + i − 1 + 9k) mod 27. Example: R = 20, i = 4, k = 2 → 42 mod 27 = 15,
            // nakshatra 16.
            for (int i = 1; i <= 9; i++)
            {
                var row = new string[5];
                row[0] = i + " " + Taras[i - 1];
                for (int k = 0; k < 3; k++)
                {
                    int idx = (R + (i - 1) + 9 * k) % 27;
                    // ▸ marks the day's star. ◆ marks the second person's star unless it is the
                    // native's own.
                    row[1 + k] = (idx == D ? "▸ " : "") + (idx + 1) + " " + IndiaSky.NakshatrasShort[idx] + (idx == S && S != R ? " ◆" : "");
                }
                // The lord column takes the lord of each row's first-circle star.
                row[4] = IndiaSky.GlyphName(IndiaSky.Lord((R + i - 1) % 27));
                nine.Add(row);
            }
            rd.Visual("Nine taras from the star " + IndiaSky.Nakshatras[R] + " (▸ nakshatra of the day" + (S >= 0 ? ", ◆ second person's star)" : ")"),
                () => IndiaSky.Fit(Vis.Table(new[] { "Tara", "I circle", "II circle", "III circle", "Lord" }, nine), 620));

            var days = DaysAhead(tm, R);
            rd.Visual("The coming days: nakshatra at sunrise and tara",
                () => Vis.Table(new[] { "Date", "", "Nakshatra of the day", "Count", "Tara", "Nature" }, days));

            // ---- the nakshatra of birth ----
            rd.Head("Star of birth", IndiaSky.NakLabel(R) + " · lord " + Planets.Name(lord));
            var born = book.Entry("The Twenty-Seven Nakshatras", (R + 1) + ". " + IndiaSky.Nakshatras[R]);
            // Only the native's half of the nakshatra text is shown here; the day card further
            // down takes the other half.
            if (born != null) rd.Card(born.Key, Split(born.Text, true), Tone.Gold);

            // ---- the day ----
            rd.Head("Tara of the day: " + Taras[t - 1] + ", " + CircleName[cd - 1],
                "Moon in " + IndiaSky.NakLabel(D) + " — the " + Words.Ord(count) + " nakshatra from the star of birth");
            // The row is keyed by the count 1..27 and needs at least three cells, of which the
            // second is the title and the third the text.
            var place = IndiaSky.Row(book, "The Twenty-Seven Places of the Count", count.ToString());
            if (place != null && place.Count >= 3) rd.Card("Place " + count + " — " + place[1].Text, place[2].Text, Bad(t) ? Tone.Rose : Tone.Gold);
            // Tara sections are keyed in the form "3. Vipat".
            string key = t + ". " + Taras[t - 1];
            rd.Card(book.Entry(key, "Day"), Tone.Azure, Taras[t - 1] + " as a day");
            rd.Card(book.Entry(key, "Beginnings"), Tone.Azure, Taras[t - 1] + " for beginnings");
            rd.Card(book.Entry(key, "Three Circles"), Tone.Azure, Taras[t - 1] + " in the three circles — now the " + CircleWord[cd - 1]);
            var dayStar = book.Entry("The Twenty-Seven Nakshatras", (D + 1) + ". " + IndiaSky.Nakshatras[D]);
            if (dayStar != null) rd.Card(dayStar.Key + " — nakshatra of the day", Split(dayStar.Text, false), Tone.Gold);
            var lordRow = LordRow(book, t, IndiaSky.Lord(D));
            if (lordRow != null) rd.Card(Taras[t - 1] + " under the lord of the day: " + lordRow[0].Text, lordRow[1].Text, Bad(t) ? Tone.Rose : Tone.Sage);
            var remedy = IndiaSky.Row(book, "Remedies for the Bad Taras", Taras[t - 1]);
            if (remedy != null && remedy.Count >= 3) rd.Card("Remedy for the tara " + Taras[t - 1], "Gift: " + remedy[1].Text + ".\nDeed: " + remedy[2].Text + ".", Tone.Rose);

            // ---- two people ----
            if (S >= 0)
            {
                rd.Head("Two people: " + ShortName(name) + " and " + ShortName(name2), "the mutual count and the shared day");
                // When the stars differ, the two counts always add up to 29 (R = 3, S = 10 gives 8
                // and 21). So 29 − countFwd is just countBack, and ki is the smaller count, always
                // in 1..14. The book row is keyed by that smaller count and its tara.
                int ki = countFwd <= 14 ? countFwd : 29 - countFwd;
                // Equal stars give a count of 1 in both directions.
                if (R == S) ki = 1;
                var mutual = IndiaSky.Row(book, "Two People: the Mutual Count", ki + " (" + Taras[TaraOf(ki) - 1] + ")");
                // The title names who counts first, so that it matches the smaller count used as
                // the key.
                if (mutual != null) rd.Card(R == S ? "One star for both" : countFwd <= 14 ? "Count " + countFwd + " / " + countBack + ": the first is " + ShortName(name) + ", the second " + ShortName(name2) : "Count " + countBack + " / " + countFwd + ": here the first is " + ShortName(name2) + ", the second " + ShortName(name), mutual[1].Text, Tone.Gold);
                int taraOf1 = TaraOf(countFwd), taraOf2 = TaraOf(countBack);
                rd.Card(book.Entry(taraOf1 + ". " + Taras[taraOf1 - 1], "People"), Bad(taraOf1) ? Tone.Rose : Tone.Sage,
                    ShortName(name) + " → " + ShortName(name2) + ": " + Taras[taraOf1 - 1] + ", " + CircleName[CircleOf(countFwd) - 1] + " — what the second is to the first");
                rd.Card(book.Entry(taraOf2 + ". " + Taras[taraOf2 - 1], "People"), Bad(taraOf2) ? Tone.Rose : Tone.Sage,
                    ShortName(name2) + " → " + ShortName(name) + ": " + Taras[taraOf2 - 1] + ", " + CircleName[CircleOf(countBack) - 1] + " — what the first is to the second");
                // The second person's tara for the same day is counted from S to D.
                int tara2 = TaraOf(Count(S, D));
                rd.Card(book.Entry("Two People: the Shared Day", "for the second — " + Taras[tara2 - 1], "For the first — " + Taras[t - 1]), Tone.Gold,
                    "Shared day " + tm.Local.ToString("dd.MM.yyyy") + ": " + ShortName(name) + " — " + Taras[t - 1] + ", " + ShortName(name2) + " — " + Taras[tara2 - 1]);
            }

            // ---- the nine taras and the periods of their lords ----
            rd.Head("The nine taras and the periods of their lords", "for the star of birth " + IndiaSky.Nakshatras[R] + " each tara belongs to one planet, and its period in Vimshottari is coloured by the nature of the tara");
            for (int i = 1; i <= 9; i++)
            {
                // Tara i belongs to the lord of its first-circle star (R + i − 1) mod 27, and its
                // three stars are listed beside it.
                Body l = IndiaSky.Lord((R + i - 1) % 27);
                string stars = string.Join(", ", Enumerable.Range(0, 3).Select(k => IndiaSky.NakLabel((R + i - 1 + 9 * k) % 27)));
                rd.Card(book.Entry(i + ". " + Taras[i - 1], "Period of the Lord"), Bad(i) ? Tone.Rose : i == 1 ? Tone.Gold : Tone.Sage, i + ". " + Taras[i - 1] + " — " + IndiaSky.GlyphName(l) + " (" + stars + ")");
            }

            return rd;
        }

        // " 16", "16", "vishakha", short name
        static int ParseStar(string s)
        {
            // Leading digits win: "16" or "16 Vishakha" → index 15, while a number outside 1..27
            // returns −1 without trying names. A digit run too long for int fails TryParse and
            // falls through to the name match. Otherwise the whole trimmed text must equal a full
            // or short name, ignoring case. The result is a 0-based index or −1.
            string t = s.Trim();
            int n;
            string digits = new string(t.TakeWhile(char.IsDigit).ToArray());
            if (digits.Length > 0 && int.TryParse(digits, out n)) return (n >= 1 && n <= 27) ? n - 1 : -1;
            for (int i = 0; i < 27; i++)
                if (string.Equals(IndiaSky.Nakshatras[i], t, StringComparison.OrdinalIgnoreCase) || string.Equals(IndiaSky.NakshatrasShort[i], t, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        // the last word of a full name
        static string ShortName(string full)
        {
            // Splits on spaces only; an empty or blank name comes back unchanged.
            string[] parts = full.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length != 0 ? parts[parts.Length - 1] : full;
        }

        // the text of a nakshatra holds a part for the native and, after " Day. ", a part for the day
        static string Split(string text, bool born)
        {
            // Without the marker, the whole text serves both the native and the day.
            int i = text.IndexOf(" Day. ", StringComparison.Ordinal);
            if (i < 0) return text;
            // bpart starts at "Day. " because the match included the leading space. The prefixes
            // "Native. " (8 characters) and "Day. " (5 characters) are then cut off.
            string a = text.Substring(0, i).Trim(), bpart = text.Substring(i + 1).Trim();
            if (a.StartsWith("Native. ")) a = a.Substring(8);
            if (bpart.StartsWith("Day. ")) bpart = bpart.Substring(5);
            return born ? a : bpart;
        }

        // the row of the lord in the paragraph of a tara
        static List<TableCell> LordRow(Book b, int tara, Body lord)
        {
            // The table is flat: a one-cell header row opens a tara's section, and the following
            // rows belong to it until the next such header.
            bool inside = false;
            foreach (var r in IndiaSky.TableRows(b, "The Nine Taras under the Nine Lords"))
            {
                if (r.Count == 1 && r[0].Header) { inside = Book.Starts(r[0].Text, tara + ". " + Taras[tara - 1]); continue; }
                // The first row in the section whose first cell ends with the planet's name is
                // returned; null when none matches.
                if (inside && r.Count >= 2 && !r[0].Header && r[0].Text.EndsWith(Planets.Name(lord))) return r;
            }
            return null;
        }

        // every day at sunrise: nakshatra, count, tara. When the Moon changes star before the
        // next sunrise, the time of the change is shown and the nakshatra that will start.
        static List<string[]> DaysAhead(Moment tm, int R)
        {
            var rows = new List<string[]>();
            var start = tm.Local.Date;
            // Covers fifteen days, the first being the local date of the target moment itself.
            for (int k = 0; k < 15; k++)
            {
                var d = start.AddDays(k);
                double rise = IndiaSky.Sunrise(d, tm);
                bool fallback = double.IsNaN(rise);
                // Where the Sun does not rise, the day is read at 6:00 local time (midnight + 0.25
                // day) and the row is flagged.
                if (fallback) rise = IndiaSky.LocalMidnight(d, tm.Zone) + 0.25;
                double next = IndiaSky.Sunrise(d.AddDays(1), tm);
                // Without a next sunrise, the day is taken as one day of 24 hours from this rise.
                if (double.IsNaN(next)) next = rise + 1;
                int nak = IndiaSky.Nakshatra(IndiaSky.MoonSid(rise));
                double a, end;
                IndiaSky.Bounds(IndiaSky.MoonSid, nak * IndiaSky.Span, IndiaSky.Span, rise, 13.18, out a, out end);
                int c = Count(R, nak);
                int t = TaraOf(c);
                int cd = CircleOf(c);
                // end < next means the Moon leaves this star before the next sunrise. The change
                // time and the following star (wrapping 27 → 1) are then shown.
                string change = end < next ? " until " + IndiaSky.Hm(end, tm) + ", then " + IndiaSky.NakshatrasShort[(nak + 1) % 27] : "";
                // A short form of Nature that leaves out the Moon's pada.
                string nat = t == 1 ? (cd == 2 ? "star of work" : cd == 1 ? "guard the body" : "star of conception") : !Bad(t) ? "good" : (cd == 2 ? Words.Ord(HarmPada(t)) + " pada bad" : cd == 1 ? "bad" : "weakened");
                rows.Add(new[] { d.ToString("dd.MM.yyyy"), Weekday[(int)d.DayOfWeek],
                    (nak + 1) + " " + IndiaSky.NakshatrasShort[nak] + change + (fallback ? " (no sunrise — 6:00)" : ""),
                    c.ToString(), Taras[t - 1] + ", " + CircleName[cd - 1], nat });
            }
            return rows;
        }

        // ---------------------------------------------------------------------
        // The wheel: twenty-seven nakshatras with their lords and tara numbers,
        // the native's star, the star of the day and of the second person,
        // the zodiac signs and the Moon of the day.
        // ---------------------------------------------------------------------
        static FrameworkElement DrawWheel(int R, int D, int S, double daySid)
        {
            // The canvas is 620×700, with the wheel centred at (310, 336). From outside in: signs
            // at 266–296, nakshatra sectors at 112–262 with marks on 150–262, numbers at 252,
            // names at 200, lord glyphs at 140, tara numbers at 121, and the nine-tara star at 92.
            var cv = Schemes.New(620, 700);
            IndiaSky.Halo(cv, 310, 336, 300, Schemes.Azure);
            Color g = Schemes.Gold, az = Schemes.Azure, rose = Schemes.Rose, ink = Schemes.Ink, dim = Schemes.Dim;
            // Sidereal longitude becomes a drawing angle through a fixed −90° offset, so the
            // signs, sectors and Moon line share one orientation.
            Func<double, double> ang = sid => -90 + sid;

            for (int i = 0; i < 12; i++)
            {
                IndiaSky.Sector(cv, 310, 336, 266, 296, ang(i * 30.0), ang(i * 30 + 30), IndiaSky.A(20, g), IndiaSky.A(112, g), 0.8);
                var gp = IndiaSky.At(310, 336, 281, ang(i * 30 + 15));
                Wheel.Glyph(cv, gp, Zodiac.Glyphs[i], 20, IndiaSky.A(224, g), Zodiac.Names[i]);
            }

            // sectors coloured by tara and circle
            for (int i = 0; i < 27; i++)
            {
                int count = Count(R, i), t = TaraOf(count), cd = CircleOf(count);
                // Janma is gold, the bad taras are rose and the rest are azure, matching the
                // legend text.
                Color tone = t == 1 ? g : Bad(t) ? rose : az;
                // Opacity follows the circle: first 56, second 36, third 20.
                byte alpha = (byte)(cd == 2 ? 36 : cd == 1 ? 56 : 20);
                double a1s = ang(i * IndiaSky.Span), a2s = ang((i + 1) * IndiaSky.Span);
                IndiaSky.Sector(cv, 310, 336, 112, 262, a1s, a2s, IndiaSky.A(alpha, tone), IndiaSky.A(96, ink), 0.6);
            }

            // the native's star, the star of the day, the star of the second person
            Mark(cv, 310, 336, 150, 262, ang(R * IndiaSky.Span), ang((R + 1) * IndiaSky.Span), g);
            // The day mark is skipped when it falls on the birth star, and the second person's
            // mark when it falls on either, so each sector glows at most once.
            if (D != R) Mark(cv, 310, 336, 150, 262, ang(D * IndiaSky.Span), ang((D + 1) * IndiaSky.Span), az);
            if (S >= 0 && S != R && S != D) Mark(cv, 310, 336, 150, 262, ang(S * IndiaSky.Span), ang((S + 1) * IndiaSky.Span), rose);

            for (int i = 0; i < 27; i++)
            {
                double mid = (ang(i * IndiaSky.Span) + ang((i + 1) * IndiaSky.Span)) / 2;
                Color tone = TaraOf(Count(R, i)) == 1 ? g : Bad(TaraOf(Count(R, i))) ? rose : az;
                // Label colours follow the same precedence as the marks: R, then D, then S.
                Color label = i == R ? g : i == D ? az : i == S ? rose : IndiaSky.A(224, ink);
                IndiaSky.Radial(cv, 310, 336, 200, mid, IndiaSky.NakshatrasShort[i], 14, label, i == R || i == D || i == S);
                var num = IndiaSky.At(310, 336, 252, mid);
                Schemes.T(cv, num.X, num.Y - 8, (i + 1).ToString(), 12, dim, true, false);
                var lp = IndiaSky.At(310, 336, 140, mid);
                Wheel.Glyph(cv, lp, Planets.Glyph(IndiaSky.Lord(i)), 16, IndiaSky.A(192, ink), Planets.Name(IndiaSky.Lord(i)));
                int tn = TaraOf(Count(R, i));
                var tp = IndiaSky.At(310, 336, 121, mid);
                Schemes.T(cv, tp.X, tp.Y - 9, tn.ToString(), 13, tone, true, true);
            }

            Schemes.Ring(cv, 310, 336, 150, IndiaSky.A(112, ink), 0.6);
            Schemes.Ring(cv, 310, 336, 112, IndiaSky.A(144, g), 0.9);
            Schemes.Ring(cv, 310, 336, 262, IndiaSky.A(160, g), 1.1);

            // the boundaries of the three circles
            for (int j = 0; j < 3; j++)
            {
                // Lines at the starts of nakshatras R, R + 9 and R + 18 divide the three circles.
                double boundary = ang(((R + 9 * j) % 27) * IndiaSky.Span);
                var p0 = IndiaSky.At(310, 336, 106, boundary);
                var p1 = IndiaSky.At(310, 336, 296, boundary);
                Schemes.Line(cv, p0.X, p0.Y, p1.X, p1.Y, IndiaSky.A(192, g), 1.4);
            }

            // the Moon of the day
            var md = IndiaSky.At(310, 336, 262, ang(daySid));
            // A short radial tick just outside the sector ring marks the exact longitude of the
            // day's Moon.
            var tail = IndiaSky.At(310, 336, 278, ang(daySid));
            Schemes.Line(cv, md.X, md.Y, tail.X, tail.Y, az, 2.2);

            // the nine taras in a circle
            var dots = new Point[9];
            // Nine dots placed 40° apart. Linking each dot to the one two steps on draws a closed
            // nine-pointed star.
            for (int i = 0; i < 9; i++) dots[i] = IndiaSky.At(310, 336, 92, -90 + 40 * i);
            for (int i = 0; i < 9; i++)
            {
                Point p0 = dots[i], p1 = dots[(i + 2) % 9];
                Schemes.Line(cv, p0.X, p0.Y, p1.X, p1.Y, IndiaSky.A(144, g), 1.0);
            }
            for (int i = 0; i < 9; i++)
            {
                int tn = i + 1;
                Color c = tn == 1 ? g : Bad(tn) ? rose : az;
                Schemes.Disk(cv, dots[i].X, dots[i].Y, 11, c);
                Schemes.T(cv, dots[i].X, dots[i].Y - 10, tn.ToString(), 13, c, true, true);
            }

            // the centre
            Schemes.T(cv, 310, 310, IndiaSky.Nakshatras[R], 19, g, true, true);
            Schemes.T(cv, 310, 338, "star of birth", 13, dim, true, false);

            // legend
            Legend(cv, 10, 642, g, "star of birth — " + IndiaSky.NakLabel(R));
            Legend(cv, 330, 642, az, "day nakshatra — " + IndiaSky.NakLabel(D));
            if (S >= 0) Legend(cv, 10, 670, rose, "second person — " + IndiaSky.NakLabel(S));
            Schemes.T(cv, 10, 6, "numbers inside — taras from the star of birth;", 14, dim, false, false);
            Schemes.T(cv, 10, 26, "rose — the bad 3, 5, 7; gold — Janma", 14, dim, false, false);
            return cv;
        }

        static void Mark(Canvas c, double cx, double cy, double r1, double r2, double a1, double a2, Color tone)
        {
            // Relies on IndiaSky.Sector having just appended the sector as the canvas's last
            // child, of type Path; the glow is set on that element.
            IndiaSky.Sector(c, cx, cy, r1, r2, a1, a2, IndiaSky.A(64, tone), tone, 2.2);
            ((Path)c.Children[c.Children.Count - 1]).Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 0, Color = tone, Opacity = 0.8 };
        }

        static void Legend(Canvas c, double x, double y, Color tone, string text)
        {
            // A coloured dot followed by text in the same tone, offset so the two line up.
            Schemes.Disk(c, x + 8, y + 11, 7, tone);
            Schemes.T(c, x + 22, y, text, 15, tone, false, false);
        }
    }
}
