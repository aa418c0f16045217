/*
 * Answers a question with a letter-number oracle. Compute turns the question text into counted
 * letters with abjad values. It takes the dor from the Sun's sign on the question date, moved by
 * two-hour steps since sunrise, and takes the key K from the letters' sum. A seven-step walk over
 * the letters, advancing D places each time, yields seven answer letters numbered 1–28, and their
 * abjad sum mod 4 picks the element of the result. Everything goes into one Reading: tiles, a
 * step-by-step calculation text, book cards found by element, dor, place and letter, and two
 * drawings passed as callbacks that receive the same picks list.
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
using static Astrograph.Controls.Schemes;

namespace Astrograph.Systems
{
    // ZAIRJA — the Oracle of the Twenty-Eight Letters.
    // Each letter of the question counts by its Arabic letter (an English letter or cluster by the Arabic letter of the same sound)
    // and by that letter's value in the abjad.
    // Dor D: the sign of the Sun on the day of the question, moved one sign for every two hours from sunrise to the question.
    // Key K: the sum S of the question letters mod 28 (0 → 28).
    // Seven steps from letter No. D of the question (closed by n), step D: the number of each letter among the 28, plus K − 1,
    // closed into one of 28, gives an answer letter — from Saturn to the Moon. The answer letters' sum mod 4 gives the element of the result.
    public sealed class Zairja : NumSystem
    {
        public override int BookNo => 3;
        public override string Name => "Zairja";
        public override string Icon => "\uE80A";
        /// <summary>
        /// The property builds a new array on each access.
        /// </summary>
        public override Field[] Fields => new[] { Question, Date, Time, Place, Lat, Lon, Zone, Rise };
        static readonly Field Question = new Field("zai.question", "Question", "Will the tower be completed?", "one sentence; the name of the person asked about goes into the question itself") { Width = 330 };
        static readonly Field Date = Field.DateF("zai.date", "Question date", "01.07.1903", "empty — today");
        static readonly Field Time = new Field("zai.time", "Question hour", "09:00", "HH:MM by local clocks; empty — now") { Width = 86 };
        static readonly Field Place = new Field("zai.place", "Place", "Shoreham", "where the question is asked — for the caption") { Width = 130 };
        /// <summary>
        /// Latitude, longitude and zone are parsed even when a sunrise is typed in, and the zone
        /// also sets the current local hour when the hour field is empty.
        /// </summary>
        static readonly Field Lat = new Field("zai.lat", "Latitude", "40°57′ N", "for sunrise") { Width = 110 };
        static readonly Field Lon = new Field("zai.lon", "Longitude", "72°54′ W", "west — “W” or minus") { Width = 110 };
        static readonly Field Zone = new Field("zai.zone", "Time zone", "−5", "as on the clocks of the question: −5, +3, LMT") { Width = 70 };
        /// <summary>
        /// A filled sunrise replaces the calculation entirely, but latitude and longitude are still
        /// parsed before it and must be readable.
        /// </summary>
        static readonly Field Rise = new Field("zai.rise", "Sunrise", "", "HH:MM from a calendar; empty — calculate") { Width = 80 };

        // ———— Instrument data ————————————————————————————————————————
        // Arabic names of the letters
        static readonly string[] LetterName = { "alif", "ba", "jim", "dal", "ha", "waw", "zay", "ḥa", "ṭa", "ya", "kaf", "lam", "mim", "nun", "sin", "ayn", "fa", "ṣad", "qaf", "ra", "shin", "ta", "tha", "kha", "dhal", "ḍad", "ẓa", "ghayn" };
        // the elements of the letters
        static readonly string[] LetterElement = { "fire", "air", "water", "earth" };
        // the seven places of the answer: from Saturn to the Moon
        static readonly Body[] Chaldean = { Body.Saturn, Body.Jupiter, Body.Mars, Body.Sun, Body.Venus, Body.Mercury, Body.Moon };
        /// <summary>
        /// Indexed like Chaldean by Pick.Place, so both arrays must keep the same order of the
        /// seven places.
        /// </summary>
        static readonly string[] PlaceRole = { "the essence", "the patron", "the adversary", "the querent", "desire and price", "news", "the outcome" };
        // the four answers: element of the result = remainder of the common sum mod 4
        static readonly string[] ResultElement = { "Water", "Fire", "Earth", "Air" };
        /// <summary>
        /// Indexed by the remainder mod 4 in step with ResultElement: remainder 0 is Water and
        /// "no", 1 Fire, 2 Earth, 3 Air.
        /// </summary>
        static readonly string[] ResultAnswer = { "no, hidden, the matter will slip away", "yes, soon and openly", "yes, but slowly and with labour", "depends on people, through intermediaries, doubtful" };
        // the eleven model roots of the treatise
        static readonly string[][] Roots =
        {
            new[] { "نصر", "n-ṣ-r", "help, victory" },
            new[] { "فتح", "f-t-ḥ", "opening, unlocking, victory" },
            new[] { "خير", "kh-y-r", "good" },
            new[] { "سلم", "s-l-m", "peace, wholeness, salvation" },
            new[] { "رزق", "r-z-q", "one’s lot, livelihood" },
            new[] { "حبس", "ḥ-b-s", "imprisonment, delay" },
            new[] { "رحل", "r-ḥ-l", "journey, departure" },
            new[] { "كتب", "k-t-b", "writing, what is written for one" },
            new[] { "غيب", "gh-y-b", "the hidden, absence" },
            new[] { "ضيق", "ḍ-y-q", "narrowness, distress" },
            new[] { "ذهب", "dh-h-b", "gold and “to go away” in one word" },
        };

        // ———— Computation ————————————————————————————————————————
        sealed class QLetter
        {
            public string Show;                // the Arabic letter with a left-to-right mark
            /// <summary>
            /// Null for letters typed in Arabic script; when one English cluster maps to several
            /// Arabic letters, all of them share the same Latin label.
            /// </summary>
            public string Latin;               // the Latin name of the letter: “b”, “ee”, “sh”, “th”
            public int Value;                  // abjad value
            // what to show: the Latin name, if the question is in English; otherwise the Arabic one
            public string Disp => Latin == null ? Show : Latin.ToLowerInvariant();
            /// <summary>
            /// Used in the calculation table: the Latin name followed by the Arabic glyph in
            /// brackets, or the glyph alone for Arabic-typed letters.
            /// </summary>
            public string Both => Latin == null ? Show : Latin + " (" + Show + ")";
        }

        /// <summary>
        /// One of the seven drawing steps: where in the question it landed and which answer letter
        /// it produced.
        /// </summary>
        sealed class Pick
        {
            /// <summary>
            /// 0–6, the index into Chaldean, PlaceRole and the place groups, with Saturn at 0 and
            /// the Moon at 6.
            /// </summary>
            public int Place;
            /// <summary>
            /// 1-based position in the question letter list; it may repeat across steps once the
            /// walk wraps.
            /// </summary>
            public int Pos;
            public int Value;
            /// <summary>
            /// The letter's number 1–28 from Ordinal.
            /// </summary>
            public int Ord;
            /// <summary>
            /// (Ord + K − 1) mod 28 + 1, always 1–28, and used minus one as an index into
            /// LetterName, AbjadLetters, AbjadValues and the mansions.
            /// </summary>
            public int Answer;
            public QLetter Letter;
        }

        // the number of a letter among the 28 from its abjad value (1–9, 10–90, 100–900, from 1000 — 28)
        static int Ordinal(int v)
        {
            // Worked values: 7 stays 7; 40 gives 9 + 4 = 13; 300 gives 18 + 3 = 21; anything
            // outside the three ranges, 1000 included, gives 28.
            if (v >= 1 && v <= 9) return v;
            if (v >= 10 && v <= 90) return 9 + v / 10;
            if (v >= 100 && v <= 900) return 18 + v / 100;
            return 28;
        }

        // the sign of the Sun, 1–12: Aries = 1 from 21 March
        static int SunSign(DateTime d)
        {
            // Month and day become one comparable number, e.g. 1 July → 701, so each sign boundary
            // is a plain integer comparison.
            int code = d.Month * 100 + d.Day;
            int[] starts = { 321, 421, 522, 622, 723, 824, 924, 1024, 1123, 1222 };
            // Capricorn (10), Aquarius (11) and Pisces (12) are settled first because Capricorn
            // straddles the new year, so a single "at least the start" test cannot find it.
            if (code >= 1222 || code <= 120) return 10;
            if (code >= 121 && code <= 219) return 11;
            if (code >= 220 && code <= 320) return 12;
            // The scan runs from the latest start downwards, so the first start not after the date
            // wins: 701 fails 1123 down to 723, stops at 622 with i = 3, and gives sign 4.
            for (int i = 8; i >= 0; i--) if (code >= starts[i]) return i + 1;
            return 10;
        }

        // The question's letters. The instrument counts letters by SOUND in its own alphabet:
        // English ones (or their clusters) go by the Arabic letter of the same sound.
        static List<QLetter> QuestionLetters(string q)
        {
            var letters = new List<QLetter>();
            int i = 0;
            while (i < q.Length)
            {
                // A whole run of Latin characters is cut out first, because LatinParts splits it
                // into sound clusters that may span several letters.
                if (WestLetters.IsLatin(q[i]))
                {
                    int j = i;
                    while (j < q.Length && WestLetters.IsLatin(q[j])) j++;
                    // Each part may carry several Arabic equivalents; each one with a positive
                    // abjad value becomes its own counted letter, so one cluster can add several
                    // entries and a part with none adds nothing.
                    foreach (var p in WestLetters.LatinParts(q.Substring(i, j - i), WestLetters.AbjadOfLatin))
                        foreach (char c in p.Equiv)
                        {
                            int v = WestLetters.Abjad(c);
                            if (v > 0) letters.Add(new QLetter { Show = c + "\u200E", Latin = p.Latin, Value = v });
                        }
                    // i jumps past the whole run, so its characters are not reread one by one
                    // below.
                    i = j;
                    continue;
                }
                char ch = q[i++];
                // Characters that are neither Latin nor Arabic (spaces, digits, punctuation) are
                // skipped, and Arabic characters whose abjad value is 0 are dropped too.
                if (!WestLetters.IsArabic(ch)) continue;
                int val = WestLetters.Abjad(ch);
                if (val > 0) letters.Add(new QLetter { Show = ch + "\u200E", Latin = null, Value = val });
            }
            return letters;
        }

        public override Reading Compute(Profile p)
        {
            var b = Book;
            string q = p.NeedText(Question);
            if (q.Any(c => WestLetters.IsCyrillic(c) && char.IsLetter(c)))
                throw new NeedInput("The question is written in Russian letters. This edition counts English letters by their sounds (or Arabic letters by the abjad): write the question in English, for example “Will the tower be completed?”.");
            // eng only changes how the calculation text labels letters (the heading and the extra
            // Latin row); the counting is the same for both scripts.
            bool eng = q.Any(WestLetters.IsLatin);
            List<QLetter> letters = QuestionLetters(q);
            // An empty list means no character had a positive abjad value, e.g. digits and
            // punctuation only; n must be at least 1 because the walk takes positions mod n.
            if (letters.Count == 0)
                throw new NeedInput("The question has no letters to count. Write the question as one sentence in English or Arabic letters.");
            int n = letters.Count;
            // S sums the abjad values, not the 1–28 numbers; later only S mod 28 is used, as K,
            // besides being printed.
            int S = letters.Sum(l => l.Value);

            // the hour at which the question is put, and the sunrise
            DateTime date = p.Date(Date.Key) ?? DateTime.Today;
            // The ?? fallback alone would turn a mistyped date into today, so non-empty text that
            // does not parse is reported instead.
            if (p.Text(Date.Key).Length > 0 && p.Date(Date.Key) == null)
                throw new NeedInput("Could not read the date in the field “" + Date.Label + "”. Write DD.MM.YYYY, for example 01.07.1903.");
            TimeSpan? asked = p.Clock(Time.Key);
            // Same rule for the hour: empty means now, and unreadable text is an error.
            if (asked == null && p.Text(Time.Key).Length > 0)
                throw new NeedInput("Could not read the hour of the question. Write HH:MM, for example 09:00.");
            if (!Moment.TryAngle(p.Text(Lat.Key), true, out double lat)) throw new NeedInput("Could not read the latitude of the place of the question. Write 40°57′ N or 40.95 (south — “S” or minus).");
            if (!Moment.TryAngle(p.Text(Lon.Key), false, out double lon)) throw new NeedInput("Could not read the longitude of the place of the question. Write 72°54′ W or −72.9.");
            double zone; bool lmt;
            if (!Moment.TryZone(p.Text(Zone.Key), lon, out zone, out lmt)) throw new NeedInput("Could not read the time zone. Write −5, +3, UTC+5:30 or LMT.");
            // With no hour given, the current UTC time shifted by the zone gives the local clock.
            // The date follows that local date only when the date field is empty, so a typed date
            // with no hour takes the current time on that date.
            if (asked == null) { DateTime localNow = DateTime.UtcNow.AddHours(zone); if (p.Text(Date.Key).Length == 0) date = localNow.Date; asked = localNow.TimeOfDay; }
            double askedHour = asked.Value.TotalHours;
            TimeSpan? given = p.Clock(Rise.Key);
            if (p.Text(Rise.Key).Length > 0 && given == null)
                throw new NeedInput("Could not read the sunrise time. Write HH:MM, for example 4:30, or leave the field empty.");
            double sunrise;                                             // in local hours of the day (e.g. 4.5 = 04:30)
            string riseText;
            // A typed sunrise is taken as it stands, in the same local clock hours as the question
            // hour.
            if (given != null) { sunrise = given.Value.TotalHours; riseText = "sunrise from the calendar"; }
            else
            {
                // Local midnight of the question date as a Julian day: the day's 0h moved by the
                // zone, e.g. zone −5 moves it 5/24 day later.
                double midnight = Ephemeris.JD(date.Year, date.Month, date.Day, 0) - zone / 24.0;
                double riseJd = Ephemeris.SunRiseSet(midnight, lat, lon, true, -0.8333);
                // NaN means the Sun has no rise on that day at this latitude, so the user must
                // type the sunrise.
                if (double.IsNaN(riseJd))
                    throw new NeedInput("On this day the Sun does not rise or does not set at this latitude. Write the sunrise time in the field “" + Rise.Label + "” from a local calendar.");
                // The rise comes back as a Julian day; its distance from local midnight in days,
                // times 24, is the clock hour, e.g. 0.1875 day → 4.5 = 04:30.
                sunrise = (riseJd - midnight) * 24.0;
                riseText = "sunrise calculated for " + (p.Text(Place.Key).Length > 0 ? p.Text(Place.Key) : "the place of the question");
            }

            int sign = SunSign(date);                                   // 1..12
            double dt = askedHour - sunrise;                            // hours from sunrise to the question (negative — before sunrise)
            // The 1e-9 keeps an exact even number of hours from falling one step short through
            // rounding. Sunrise 4.5 and question 9.0 give dt 4.5 and 2 steps; a question at 3.5
            // gives dt −1, Floor(−0.5) = −1, one step backwards.
            int steps = (int)Math.Floor(dt / 2.0 + 1e-9);               // one step for every two hours after sunrise
            // C#'s % keeps the sign, so 12 is added and the sum reduced again to bring negative
            // steps into 0–11. Sign 1 with steps −1 gives (−1 % 12 + 12) % 12 + 1 = 12; sign 4
            // with steps 2 gives 6.
            int dor = (((sign - 1 + steps) % 12) + 12) % 12 + 1;        // No. of the dor: the sign of the Sun moved by the steps

            // the key over the whole sum
            int rS = S % 28;
            // K is never 0: S = 100 gives 100 − 84 = 16, and S = 56 gives 28.
            int K = rS == 0 ? 28 : rS;
            // Equivalent to (dor − 1) mod n + 1: with n = 4, dor = 6 starts at 2 and dor = 8
            // starts at 4.
            int start = dor <= n ? dor : ((dor % n == 0) ? n : dor % n); // D — the start of the letters of the question

            // seven steps, each closed through 28 (repeated letters are taken again)
            var picks = new List<Pick>();
            // Positions are 1-based throughout, and the letters list is read with pos − 1.
            int pos = start;
            for (int t = 0; t < 7; t++)
            {
                QLetter ql = letters[pos - 1];
                int num = Ordinal(ql.Value);                            // the number of the letter among the 28
                // Results fall in 1..28, never 0. Example: num = 20, K = 15 gives (20 + 15 − 1) %
                // 28 + 1 = 7.
                int ans = (num + K - 1) % 28 + 1;                       // closed into one of 28
                picks.Add(new Pick { Place = t, Pos = pos, Letter = ql, Value = ql.Value, Ord = num, Answer = ans });
                // The walk advances D places round a circle of n letters and wraps. With n = 10
                // and D = 6, starting at 6 it visits 6, 2, 8, 4, 10, 6, 2, so repeats are
                // possible, and with n < 7 they are certain.
                pos = (pos - 1 + dor) % n + 1;                          // next step: (No. − 1 + D) mod n
            }
            // The element sum takes the abjad values of the answer letters, looked up by their
            // number 1–28, not the values of the question letters.
            int ansSum = picks.Sum(x => WestLetters.AbjadValues[x.Answer - 1]);
            // rem4 indexes ResultElement and ResultAnswer directly, and the drawing matches it
            // against its own box remainders.
            int rem4 = ansSum % 4;                                      // element of the result
            string element = ResultElement[rem4];

            // the lunar mansions of the answer letters — from the table in the book
            string[] mansions = MansionNames(b);
            var reading = new Reading();
            reading.Tiles(new[]
            {
                new Tile("Element of the result", element, "“" + ResultAnswer[rem4] + "”"),
                new Tile("Dor", Zodiac.Glyphs[dor - 1] + " " + Zodiac.Names[dor - 1], "sign of the hour, No. " + dor),
                new Tile("Key", K + "", "S = " + S + ", n = " + n),
                new Tile("Answer letters", string.Join("\u2009", picks.Select(x => Ar(x.Answer))), "from Saturn to the Moon: " + string.Join(" · ", picks.Select(x => x.Answer))),
            });
            // The drawing is passed as a callback that captures dor, picks, rem4 and mansions;
            // none of them is reassigned afterwards in this method.
            reading.Portrait("Zairja — the instrument", () => DrawInstrument(dor, picks, rem4, mansions));

            // ———— the calculation, step by step ————
            var cs = new StringBuilder();
            cs.AppendLine("Question: “" + q + "”");
            cs.AppendLine(eng ? "Letters by sound: each English letter (or pair) is counted by the Arabic letter of the same sound:"
                              : "Letters and numbers (hamza is not counted):");
            // Letters print in blocks of ten columns, each padded to five characters; the Latin
            // row appears only for English questions.
            for (int s0 = 0; s0 < n; s0 += 10)
            {
                var row1 = new StringBuilder("  No"); var row2 = new StringBuilder("    "); var row3 = new StringBuilder("    "); var row4 = new StringBuilder("    ");
                for (int i = s0; i < Math.Min(n, s0 + 10); i++)
                {
                    row1.Append((i + 1).ToString().PadLeft(5));
                    row2.Append((letters[i].Latin ?? "").PadLeft(5));
                    row3.Append(letters[i].Show.PadLeft(5));
                    row4.Append(letters[i].Value.ToString().PadLeft(5));
                }
                cs.AppendLine(row1.ToString());
                if (eng) cs.AppendLine(row2.ToString());
                cs.AppendLine(row3.ToString());
                cs.AppendLine(row4.ToString());
            }
            cs.AppendLine("n = " + n + " letters,  S = " + S);
            cs.AppendLine();
            cs.AppendLine("Dor: " + date.ToString("dd.MM.yyyy") + " → Sun in " + Zodiac.In[sign - 1] + " (No. " + sign + ")");
            cs.AppendLine("  " + riseText + ": " + Hm(sunrise) + ";  question at " + Hm(askedHour));
            // dt is formatted with Zodiac.En and its hyphen swapped for a typographic minus,
            // matching what Hm prints.
            cs.AppendLine("  hours from sunrise = " + Hm(askedHour) + " − " + Hm(sunrise) + " = " + dt.ToString("0.00", Zodiac.En).Replace("-", "−")
                + "; steps = " + steps + (steps < 0 ? " (question before sunrise — backwards round the circle)" : ""));
            cs.AppendLine("  D = " + sign + (steps < 0 ? " − " + (-steps) : " + " + steps) + " → " + dor + " (" + Zodiac.Names[dor - 1] + ")");
            cs.AppendLine();
            // Prints the division as S − 28 × ⌊S/28⌋; when the remainder is 0 it shows the 0 → 28
            // case instead.
            cs.AppendLine("Key: K = " + S + " mod 28 = " + (S % 28 == 0 ? "0 → 28" : S + " − 28 × " + (S / 28) + " = " + K));
            cs.AppendLine();
            cs.AppendLine("Drawing: start — letter No. " + start + (dor > n ? " (D = " + dor + " is greater than n = " + n + ")" : "") + ", step " + dor);
            cs.AppendLine("  positions: " + string.Join(" → ", picks.Select(x => x.Pos)));
            // Fewer than seven distinct positions means the walk wrapped onto letters already
            // taken, as in the n = 10, D = 6 example.
            if (picks.Select(x => x.Pos).Distinct().Count() < 7) cs.AppendLine("  (the round has closed — repeated letters are taken again)");
            cs.AppendLine("place     pos.  letter     v  No.  (No. + " + K + " − 1) mod 28 + 1   answer");
            foreach (var x in picks)
                cs.AppendLine(" " + (x.Place + 1) + " " + Planets.Glyph(Chaldean[x.Place]) + "   " + x.Pos.ToString().PadLeft(4) + "   " + x.Letter.Both.PadRight(8) + x.Value.ToString().PadLeft(5) + x.Ord.ToString().PadLeft(4)
                    + "   " + (x.Ord + K - 1).ToString().PadLeft(3) + " mod 28 + 1 = " + x.Answer.ToString().PadLeft(2) + "   " + Ar(x.Answer) + " " + LetterName[x.Answer - 1] + " " + WestLetters.AbjadValues[x.Answer - 1]);
            cs.AppendLine();
            cs.AppendLine("Answer letters: " + string.Join(" ", picks.Select(x => Ar(x.Answer))));
            cs.AppendLine("Sum = " + string.Join(" + ", picks.Select(x => WestLetters.AbjadValues[x.Answer - 1])) + " = " + ansSum);
            cs.AppendLine(ansSum + " mod 4 = " + rem4 + " → " + element.ToUpper() + ": “" + ResultAnswer[rem4] + "”");
            if (S % 28 == 0) cs.AppendLine("Key 28: the instrument has given the question back its own letters — interpret the question itself first of all.");
            // Only neighbouring places are compared here; repeats anywhere among the seven get the
            // repetition cards further down.
            for (int t = 1; t < 7; t++) if (picks[t].Answer == picks[t - 1].Answer)
                cs.AppendLine("The letter " + LetterName[picks[t].Answer - 1] + " twice in a row (places " + t + "–" + (t + 1) + "): at this place the matter stands still.");
            reading.Calc("Calculation", cs.ToString().TrimEnd());

            reading.Visual("The round of the question letters", () => DrawWalk(letters, picks, dor));
            reading.Head("Answer: " + element.ToLower() + " — “" + ResultAnswer[rem4] + "”", "element of the result in dor " + Zodiac.Names[dor - 1] + " (No. " + dor + ")");
            // Remainder 0 (Water, the "no" answer) gets the rose tone and every other element
            // gold; a null entry from the book is passed to Card as it is.
            reading.Card(b.Entry("The Four Elements of the Result", element, null), rem4 == 0 ? Tone.Rose : Tone.Gold,
                "Element of the result: " + element + " · remainder " + rem4);
            // The trailing space after the dor number keeps "Dor 1 " from matching "Dor 10", "Dor
            // 11" or "Dor 12".
            var er = b.In("The Four Elements of the Result in the Twelve Dors").FirstOrDefault(e => e.Group != null && e.Group.Contains("Dor " + dor + " ") && Book.Starts(e.Key, element));
            reading.Card(er, rem4 == 0 ? Tone.Rose : Tone.Gold, element + " in dor " + dor + " — " + Zodiac.Names[dor - 1]);

            reading.Head("The seven places of the answer", "from Saturn to the Moon: the first letter is the essence, the second to the sixth are the course, the seventh is the outcome");
            string[] placeGroup = { "♄ First place", "♃ Second place", "♂ Third place", "☉ Fourth place", "♀ Fifth place", "☿ Sixth place", "☽ Seventh place" };
            foreach (var x in picks)
            {
                var pl = Chaldean[x.Place];
                // mansions always has 28 entries, empty where the book gives none, so Answer − 1
                // stays in range.
                string above = Ar(x.Answer) + " " + LetterName[x.Answer - 1] + " (" + x.Answer + ", " + mansions[x.Answer - 1] + ")";
                reading.Card(b.Entry("The Seven Places of the Answer", placeGroup[x.Place], null), Tone.Azure, Words.Ord(x.Place + 1) + " place — " + Planets.Name(pl) + ", " + PlaceRole[x.Place]);
                // The dot after the number likewise keeps letter 1 from matching groups 10–19, and
                // the key must also name the planet of this place.
                var pe = b.In("The Twenty-Eight Letters in the Seven Places").FirstOrDefault(y => y.Group != null && Book.Starts(y.Group, x.Answer + ".") && y.Key.Contains(Planets.Name(pl)));
                reading.Card(pe, Tone.Gold, Planets.Glyph(pl) + " " + Planets.Name(pl) + " — " + PlaceRole[x.Place] + ": " + above);
            }
            reading.Head("The answer letters", "each speaks by its name, its number and its lunar mansion; for the essence and the outcome — separately");
            // Each distinct answer letter gets one card, listing every planet whose place produced
            // it.
            foreach (int a in picks.Select(x => x.Answer).Distinct())
            {
                string where = string.Join(", ", picks.Where(x => x.Answer == a).Select(x => Planets.Name(Chaldean[x.Place])));
                reading.Card(b.Entry("The Twenty-Eight Letters of the Answer", a + ".", null), Tone.Gold,
                    Ar(a) + " " + LetterName[a - 1] + " · " + WestLetters.AbjadValues[a - 1] + " · mansion " + mansions[a - 1] + " — under: " + where);
            }

            // A letter occurring two or more times gets a repetition text from the book table,
            // with the three-or-more column chosen at three occurrences.
            foreach (var rep in picks.GroupBy(x => x.Answer).Where(g => g.Count() > 1))
            {
                string r = Repeat(b, rep.Key, rep.Count() >= 3);
                reading.Card("Repetition: " + Ar(rep.Key) + " " + LetterName[rep.Key - 1] + " — " + (rep.Count() >= 3 ? "three times or more" : "twice")
                    + " (" + string.Join(", ", rep.Select(x => Planets.Name(Chaldean[x.Place]))) + ")", r, Tone.Rose);
            }

            // ———— model roots of the treatise: a root is found when all its letters are among the answer letters
            var found = new List<string>();
            var pool = picks.Select(x => x.Answer).ToList();
            foreach (var rt in Roots)
            {
                // Each root letter becomes its number 1–28 from its position in AbjadLetters, the
                // same numbering as the answer letters.
                var need = rt[0].Select(ch => WestLetters.AbjadLetters.IndexOf(ch) + 1).ToList();
                var left = new List<int>(pool);
                bool all = true;
                // Each Remove on the copy consumes one occurrence, so a root needing a letter
                // twice needs it twice among the answers; the order of the places does not matter.
                foreach (int v in need) { if (!left.Remove(v)) { all = false; break; } }
                if (all) found.Add(rt[0] + "\u200E (" + rt[1] + ") — " + rt[2]);
            }
            // Lists every model root found; when none is found, it lists the answer letters for
            // the reader to search.
            reading.Note(found.Count > 0
                ? "The third step — roots: model roots of the treatise that form from the answer letters: " + string.Join("; ", found) + "."
                : "The third step — roots: none of the eleven model roots of the treatise forms from the answer letters; look for Arabic roots in the letters " + string.Join(" ", picks.Select(x => Ar(x.Answer))) + " yourself.");

            return reading;
        }

        // ———— Small bits ————————————————————————————————————————
        static string Ar(int no) => WestLetters.AbjadLetters[no - 1] + "\u200E";                            // an Arabic letter in LTR order

        /// <summary>
        /// Hours become h:mm rounded to the minute, with a typographic minus for negatives: 4.5 →
        /// "4:30", −1.25 → "−1:15".
        /// </summary>
        static string Hm(double h) { bool neg = h < 0; h = Math.Abs(h); int m = (int)Math.Round(h * 60); return (neg ? "−" : "") + (m / 60) + ":" + (m % 60).ToString("00"); }

        // the lunar mansions of the answer letters — from the table of the book (the key holds “mansion <name>,”)
        static string[] MansionNames(Book b)
        {
            // A letter with no book entry, or whose key lacks "mansion ", keeps an empty name.
            string[] names = new string[28];
            for (int no = 1; no <= 28; no++)
            {
                var e = b.Entry("The Twenty-Eight Letters of the Answer", no + ".", null);
                string m = "";
                if (e != null)
                {
                    int i = e.Key.IndexOf("mansion ", StringComparison.Ordinal);
                    // The name runs from after "mansion " to the first comma; without a comma, the
                    // rest of the key is taken.
                    if (i >= 0) { m = e.Key.Substring(i + "mansion ".Length); int j = m.IndexOf(','); if (j > 0) m = m.Substring(0, j); }
                }
                names[no - 1] = m;
            }
            return names;
        }

        /// <summary>
        /// Finds the first non-header row of at least three cells whose first cell begins with the
        /// number and a dot. Column 1 holds the text for two occurrences and column 2 for three or
        /// more; null is returned when no row matches.
        /// </summary>
        static string Repeat(Book b, int no, bool thrice)
        {
            foreach (var row in WestLetters.Rows(b, "Repetition of a Letter in the Answer"))
                if (row.Count >= 3 && !row[0].Header && Book.Starts(row[0].Text, no + "."))
                    return thrice ? row[2].Text : row[1].Text;
            return null;
        }

        // ———— The instrument ————
        // The outer ring — the twelve dors of the zodiac; the inner — the twenty-eight letters with their numbers;
        // in the centre — the seven planets with the answer letters and the four elements of the result.
        static FrameworkElement DrawInstrument(int D, List<Pick> picks, int rem4, string[] mansions)
        {
            // Layout on a 680 × 680 canvas round this centre: zodiac band at radius 290–330,
            // letter band 206–290, planets at 150, answer letters at 100, element boxes in the
            // middle.
            const double center = 340;
            var c = Schemes.New(680, 680);
            WestLetters.Halo(c, center, center, 330, Azure, 34);
            var answered = new HashSet<int>(picks.Select(x => x.Answer));
            for (int s = 1; s <= 12; s++)
            {
                // Each sign fills 30°, with its glyph at 11° and its number at 22° into the
                // sector; the sign equal to D is drawn in gold.
                double a0 = (s - 1) * 30, a1 = s * 30;
                bool hit = s == D;
                WestLetters.Sector(c, center, center, 290, 330, a0, a1, hit ? WestLetters.A(96, Gold) : WestLetters.A(22, Ink), WestLetters.A(96, Gold));
                var p1 = WestLetters.At(center, center, 310, a0 + 11);
                WestLetters.Mid(c, p1.X, p1.Y, Zodiac.Glyphs[s - 1], 21, hit ? Gold : WestLetters.A(208, Ink), false, "Segoe UI Symbol");
                var p2 = WestLetters.At(center, center, 310, a0 + 22);
                WestLetters.Mid(c, p2.X, p2.Y, s.ToString(), 13, hit ? Gold : Dim, hit);
            }
            for (int n = 0; n < 28; n++)
            {
                // The letter band splits the circle into 28 sectors of 360/28 ≈ 12.86°, with
                // letter n + 1 in sector n; sectors whose number is among the answers are rose.
                double a0 = n * 360.0 / 28, a1 = (n + 1) * 360.0 / 28, am = (a0 + a1) / 2;
                bool hit = answered.Contains(n + 1);
                WestLetters.Sector(c, center, center, 206, 290, a0, a1, hit ? WestLetters.A(85, Rose) : WestLetters.A(14, Ink), WestLetters.A(80, Gold));
                var p1 = WestLetters.At(center, center, 270, am);
                WestLetters.Mid(c, p1.X, p1.Y, (n + 1) + "", 13, hit ? Ink : Dim, hit);
                var p2 = WestLetters.At(center, center, 226, am);
                WestLetters.Mid(c, p2.X, p2.Y, WestLetters.AbjadLetters[n] + "", 22, hit ? Rose : WestLetters.A(200, Gold), hit, "Segoe UI, Arial");
            }
            Schemes.Ring(c, center, center, 330, WestLetters.A(192, Gold), 1.6);
            Schemes.Ring(c, center, center, 290, WestLetters.A(160, Gold), 1.1);
            Schemes.Ring(c, center, center, 250, WestLetters.A(80, Gold), 0.7);
            Schemes.Ring(c, center, center, 206, WestLetters.A(160, Gold), 1.1);
            // the seven planets on a heptagon, joined also in the order k → 3k mod 7
            var star = new Point[7];
            // Place k of the answer sits at vertex k of the heptagon, so Saturn is vertex 0 and
            // the Moon vertex 6.
            for (int i = 0; i < 7; i++) star[i] = WestLetters.At(center, center, 150, i * 360.0 / 7);
            WestLetters.Poly(c, star, WestLetters.A(112, Azure), 1, null, true);
            var order = new List<Point>();
            // k runs 0, 3, 6, 2, 5, 1, 4: stepping by 3 through seven vertices visits each once,
            // since 3 and 7 share no factor, and the result is a seven-pointed star drawn over the
            // heptagon.
            for (int i = 0, k = 0; i < 7; i++, k = (k + 3) % 7) order.Add(star[k]);
            WestLetters.Poly(c, order, WestLetters.A(64, Azure), 0.8, null, true);
            for (int k = 0; k < 7; k++)
            {
                // Compute's loop always adds exactly seven picks, so picks[k] is in range for k
                // 0–6.
                var pk = picks[k];
                // The name “ends” marks the first and seventh places, Saturn and the Moon, not the
                // Moon alone.
                bool ends = k == 0 || k == 6;       // first and seventh — the essence and the outcome
                Schemes.Disk(c, star[k].X, star[k].Y, 25, ends ? Gold : Azure, ends);
                WestLetters.Mid(c, star[k].X, star[k].Y - 1, Planets.Glyph(Chaldean[k]), 22, ends ? Gold : Azure, false, "Segoe UI Symbol");
                // The answer letter is drawn on the same angle as its planet, nearer the centre.
                var p = WestLetters.At(center, center, 100, k * 360.0 / 7);
                WestLetters.Mid(c, p.X, p.Y, Ar(pk.Answer), 24, Rose, true, "Segoe UI, Arial");
            }
            // the four elements of the result
            double s4 = 50;
            string[] ele = { "fire", "earth", "air", "water" };     // remainders 1, 2, 3, 0 mod 4
            int[] rem = { 1, 2, 3, 0 };
            for (int k = 0; k < 4; k++)
            {
                // k % 2 picks the column and k / 2 the row of a 2 × 2 grid of boxes whose shared
                // corner is the centre.
                double gx = center - s4 + (k % 2) * s4, gy = center - s4 + (k / 2) * s4;
                // rem gives each box its remainder, so the lit box matches rem4 whatever the order
                // of ResultElement.
                bool hit = rem[k] == rem4;
                Schemes.Box(c, gx + 1, gy + 1, s4 - 2, s4 - 2, hit ? Gold : Azure, WestLetters.A(128, Azure), hit);
                WestLetters.Mid(c, gx + s4 / 2, gy + s4 / 2 - 8, rem[k] + "", 17, hit ? Ink : Dim, true, null);
                WestLetters.Mid(c, gx + s4 / 2, gy + s4 / 2 + 11, ele[k], 11.5, hit ? Ink : Dim, false, null);
            }
            return c;
        }

        // the walk around the round of the question letters
        static FrameworkElement DrawWalk(List<QLetter> letters, List<Pick> picks, int D)
        {
            int n = letters.Count;
            const double cx = 280, cy = 280, L = 222;
            var c = Schemes.New(560, 560);
            WestLetters.Halo(c, cx, cy, 250, Gold, 28);
            Schemes.Ring(c, cx, cy, L, WestLetters.A(80, Gold), 0.8);
            // Letter i + 1 sits at i·360/n degrees, so a pick at Pos p is drawn at (p − 1)·360/n
            // and the path follows the walk in step order.
            var path = picks.Select(x => WestLetters.At(cx, cy, L, (x.Pos - 1) * 360.0 / n)).ToList();
            WestLetters.Poly(c, path, WestLetters.A(192, Gold), 1.8, WestLetters.A(20, Gold), false);
            var drawn = new HashSet<int>(picks.Select(x => x.Pos));
            // The font shrinks as the circle fills: more than 60 letters gives 10, more than 40
            // gives 13, otherwise 17.
            double fs = n > 60 ? 10 : n > 40 ? 13 : 17;
            for (int i = 0; i < n; i++)
            {
                var p = WestLetters.At(cx, cy, L, i * 360.0 / n);
                bool hit = drawn.Contains(i + 1);
                if (hit) Schemes.Disk(c, p.X, p.Y, fs * 0.95, Gold, false);
                WestLetters.Mid(c, p.X, p.Y - 1, letters[i].Disp, fs, hit ? Gold : Ink, hit);
                var pn = WestLetters.At(cx, cy, L + 22, i * 360.0 / n);
                WestLetters.Mid(c, pn.X, pn.Y, (i + 1) + "", fs * 0.62, hit ? Gold : Dim, false);
            }
            for (int k = 0; k < picks.Count; k++)            // the planet marks; a repeated position moves the mark one step inwards
            {
                // The radius drops 13 for each earlier pick at the same position: in the 6, 2, 8,
                // 4, 10, 6, 2 walk, Mercury's mark at position 6 sits at 222 − 30 − 13 = 179.
                var p = WestLetters.At(cx, cy, L - 30 - 13 * picks.Take(k).Count(x => x.Pos == picks[k].Pos), (picks[k].Pos - 1) * 360.0 / n);
                WestLetters.Mid(c, p.X, p.Y, Planets.Glyph(Chaldean[k]), 14, Azure, false, "Segoe UI Symbol");
            }
            WestLetters.Mid(c, cx, cy - 12, "n = " + n, 18, Ink, true);
            WestLetters.Mid(c, cx, cy + 14, "step D = " + D, 16, Gold);
            return c;
        }
    }
}
