/*
 * Works out a name-numerology reading. Each person's first name and mother's name are turned into
 * letter values and added up. The total's remainders by 12, 4 and 9 then pick a sign, an element
 * and a star. Compute builds one Person through Make, which calls CountName for the name and for
 * the mother, or puts 15 in place of an unknown mother. It then fills a Reading with tiles, a
 * wheel drawing, a step-by-step calculation text and cards looked up in the book under headings
 * built from those numbers. When a second name is given, a second Person is built and the two are
 * compared through Compat, Distance, StarRelation and Summary. The only shared state is the static
 * lookup tables, which are read with the 1-based numbers minus one.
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
    public sealed class Hisab : NumSystem
    {

        /// <summary>
        /// The mark is written after each bracketed Arabic letter so that the right-to-left letters
        /// inside a left-to-right line do not pull the closing bracket and the following " = " out
        /// of order.
        /// </summary>
        const string Lrm = "\u200E";   // LEFT-TO-RIGHT MARK
        /// <summary>
        /// Holds the result of counting one word. Word is the text as shown, Line is the
        /// letter-by-letter breakdown, Note is an optional explanation, Table names the value table
        /// used, and Sum is the total of the counted values.
        /// </summary>
        sealed class Count
        {
            /// <summary>
            /// Note is set only for Latin input and stays null for Arabic, so AppendPerson checks
            /// it before printing.
            /// </summary>
            public string Word, Line, Note, Table;   // how the grey line is to be read
            public int Sum;
        }

        /// <summary>
        /// Holds one person's counts. Sign (1..12), Element (1..4) and Star (1..9) all come from
        /// Mod, so they are never zero, and the properties subtract one to index the 0-based Zodiac
        /// arrays.
        /// </summary>
        sealed class Person
        {
            public Count Name, Mother;
            public int Total, Sign, Element, Star, NameElement;
            /// <summary>
            /// When Eve is true, Mother stays null, so every reader tests Eve before it touches
            /// Mother.
            /// </summary>
            public bool Eve;                        // unknown mother — 15 · Hawwa
            public string SignName { get { return Zodiac.Names[Sign - 1]; } }
            public string Glyph { get { return Zodiac.Glyphs[Sign - 1]; } }
            public Body Ruler { get { return Zodiac.Ruler[Sign - 1]; } }
        }

        public override int BookNo { get { return 2; } }
        public override string Name { get { return "Hisab al-Jummal"; } }
        public override string Icon { get { return "\uE8D7"; } }

        // two persons: the name and the mother of each
        public override Field[] Fields
        {
            // Only Name is required, through NeedText in Make. A non-empty Name2 brings in the
            // second person, and both mother fields may be left empty.
            get { return new[] { Field.Name, Field.Mother, Field.Name2, Field.Mother2 }; }
        }

        /// <summary>
        /// The order Fire, Earth, Air, Water is also the order of the signs' elements: (Sign − 1) %
        /// 4 gives 0 for sign 1, 1 for sign 2 and so on, which AppendPerson and DrawWheel rely on.
        /// </summary>
        static readonly string[] ElementName = { "Fire", "Earth", "Air", "Water" };
        static readonly string[] ElementNature = { "hot and dry", "cold and dry", "hot and moist", "cold and moist" };
        /// <summary>
        /// Stars and StarName run in parallel and are indexed by Star − 1, so remainder 1 is the
        /// Sun and remainder 9 is Mars.
        /// </summary>
        static readonly Body[] Stars = { Body.Sun, Body.Moon, Body.Jupiter, Body.Rahu, Body.Mercury, Body.Venus, Body.Ketu, Body.Saturn, Body.Mars };
        static readonly string[] StarName = { "Sun", "Moon", "Jupiter", "Rahu", "Mercury", "Venus", "Ketu", "Saturn", "Mars" };

        // the same element is equal; fire — air and earth — water are friendly
        static readonly string[,] Compat =
        {
            { "equal", "tolerant", "friendly", "hostile" },
            { "tolerant", "equal", "strangers", "friendly" },
            { "friendly", "strangers", "equal", "tolerant" },
            { "hostile", "friendly", "tolerant", "equal" }
        };

        /// <summary>
        /// Indexed by the result of Distance, which runs from 0 to 6; for example, distance 3 reads
        /// "square".
        /// </summary>
        static readonly string[] DistanceName =
        {
            "same sign", "neighbours", "sextile", "square", "trine", "six-eight", "opposition"
        };

        // 1 Sun, 2 Moon, 3 Jupiter, 4 Rahu, 5 Mercury, 6 Venus, 7 Ketu, 8 Saturn, 9 Mars
        static readonly int[][] StarFriends =
        {
            new[] { 1, 2 }, new[] { 1, 3 }, new[] { 1, 9 },          // Sun
            new[] { 2, 6 }, new[] { 2, 5 }, new[] { 2, 3 },          // Moon
            new[] { 5, 6 }, new[] { 5, 8 }, new[] { 6, 8 },          // Mercury, Venus
            new[] { 8, 4 }                                           // Saturn, Rahu
        };

        // the enemies; Rahu and Ketu, the Head and the Tail of the dragon, are opposed
        static readonly int[][] StarFoes =
        {
            new[] { 1, 8 }, new[] { 1, 6 }, new[] { 1, 4 }, new[] { 1, 7 },          // Sun
            new[] { 2, 8 }, new[] { 2, 4 }, new[] { 2, 7 },                          // Moon
            new[] { 9, 8 }, new[] { 9, 5 },                                          // Mars
            new[] { 3, 4 }, new[] { 4, 7 }                                           // Jupiter, Rahu
        };

        // the name — words in Arabic or Latin letters; anything else needs
        // transliterating first, and the transliteration must be written.
        static Count CountName(string text, string label)
        {
            // Only the first word counts, split on spaces, tabs or commas. Empty or blank text
            // gives "", which fails the letter check below with NeedInput.
            string word = (text.Trim().Split(new[] { ' ', '\t', ',' },
                StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "");
            var c = new Count();
            // Greek and Cyrillic are refused before any counting, and the message asks for the
            // name by sound in Latin letters.
            if (word.Any(WestLetters.IsGreek) || word.Any(WestLetters.IsCyrillic))
                throw new NeedInput("Hisab counts a name in Arabic or Latin letters. Write the field “"
                    + label + "” in one of these scripts — a Russian or Greek name in Latin letters by sound (Nikola, Georgina).");
            // A single Arabic letter anywhere sends the whole word down the abjad path; otherwise
            // the word is read as Latin.
            bool arabic = word.Any(WestLetters.IsArabic);
            if (!arabic) c.Note = "each Latin letter with the Arabic letter of its sound in brackets";
            c.Table = arabic ? "abjad (Table 1)" : "English letters by the abjad (Table 2)";
            var line = new StringBuilder();
            var values = new List<int>();
            if (!arabic)
            {
                // each Latin letter sits with the Arabic letter whose abjad value it takes
                foreach (var pt in WestLetters.LatinParts(word, WestLetters.AbjadOfLatin))
                {
                    // Each part carries its Latin letters, the Arabic equivalent and the value
                    // that is added to the sum.
                    values.Add(pt.Value);
                    line.Append(pt.Latin).Append(" (").Append(pt.Equiv).Append(Lrm).Append(") = ");
                    // When the equivalent has more than one Arabic letter, the line also shows
                    // their separate abjad values joined by " + " before the part's value.
                    if (pt.Equiv.Length > 1)
                        line.Append(string.Join(" + ", pt.Equiv.Select(ch => WestLetters.Abjad(ch).ToString()))).Append(" = ");
                    line.Append(pt.Value).Append("   ");
                }
            }
            else
                foreach (char ch in word)
                {
                    // Characters whose abjad value is negative are left out of both the sum and
                    // the line, so marks or digits inside an Arabic word are skipped quietly.
                    int v = WestLetters.Abjad(ch);
                    if (v >= 0) { values.Add(v); line.Append(ch).Append(" = ").Append(v).Append("   "); }
                }
            // Input with nothing countable is stopped here with a message naming the field, not
            // allowed through with a zero sum.
            if (values.Count == 0) throw new NeedInput("The field “" + label + "” has no letters that can be counted.");
            // Latin words are upper-cased only for display; the sum has already been taken from
            // the parts.
            c.Word = arabic ? word : word.ToUpper();
            c.Line = line.ToString().TrimEnd();
            c.Sum = values.Sum();
            return c;
        }

        static Person Make(Profile p, Field name, Field mother)
        {
            // The name is required through NeedText, while the mother is read with Text, where an
            // empty string means she is unknown.
            var x = new Person { Name = CountName(p.NeedText(name), name.Label) };
            string mo = p.Text(mother.Key);
            if (mo.Length == 0) x.Eve = true;                     // an unknown mother — 15
            else x.Mother = CountName(mo, mother.Label);
            // Worked example: a name summing to 64 with an unknown mother gives 64 + 15 = 79. Then
            // the sign is Mod(79, 12) = 7, the element is Mod(79, 4) = 3 (Air) and the star is
            // Mod(79, 9) = 7 (Ketu).
            x.Total = x.Name.Sum + (x.Eve ? 15 : x.Mother.Sum);
            x.Sign = Mod(x.Total, 12);
            x.Element = Mod(x.Total, 4);
            x.Star = Mod(x.Total, 9);
            x.NameElement = Mod(x.Name.Sum, 4);                   // the element of the name alone
            return x;
        }

        /// <summary>
        /// A zero remainder is turned into m, so the results run from 1 to m. For example, Mod(72,
        /// 12) is 12, not 0, and a total of 0 also gives m.
        /// </summary>
        static int Mod(int v, int m) { int r = v % m; return r == 0 ? m : r; }

        // ---------------------------------------------------------- calculation

        public override Reading Compute(Profile p)
        {
            // The book is fetched once and used for every card below.
            var book = Book;
            Person a = Make(p, Field.Name, Field.Mother);
            // The second person is built only when Name2 has text; a Mother2 given on its own is
            // ignored.
            Person b = p.Text(Field.Name2.Key).Length > 0 ? Make(p, Field.Name2, Field.Mother2) : null;

            var r = new Reading();
            r.Tiles(
                new Tile("Hisab", a.Total.ToString(), a.Name.Sum + " + " + (a.Eve ? "15 (Hawwa)" : a.Mother.Sum.ToString())),
                new Tile("Sign", a.Glyph + " " + a.SignName, "remainder " + a.Sign + " · ruler " + Planets.Name(a.Ruler)),
                new Tile("Element", ElementName[a.Element - 1], ElementNature[a.Element - 1]),
                new Tile("Star", Planets.Glyph(Stars[a.Star - 1]) + " " + StarName[a.Star - 1], "remainder " + a.Star)
            );
            // The second person's tiles are added to the last block, which must be the tiles block
            // that r.Tiles has just added. Putting any other block in between would make this cast
            // fail.
            if (b != null)
                ((TilesBlock)r.Blocks[r.Blocks.Count - 1]).Tiles.AddRange(new[] {
                    new Tile("Second: hisab", b.Total.ToString(), b.Name.Word),
                    new Tile("Second: sign", b.Glyph + " " + b.SignName, ElementName[b.Element - 1] + " · " + StarName[b.Star - 1]),
                    new Tile("Elements of the two", Compat[a.Element - 1, b.Element - 1], ElementName[a.Element - 1].ToLower() + " and " + ElementName[b.Element - 1].ToLower()),
                    new Tile("Signs of the two", DistanceName[Distance(a.Sign, b.Sign)], "distance " + Distance(a.Sign, b.Sign))
                });

            // The wheel is passed as a lambda, so it is drawn only when the Portrait block asks
            // for it, using the a and b captured here.
            r.Portrait("Wheel of hisab", () => DrawWheel(a, b));

            var calc = new StringBuilder();
            AppendPerson(calc, a, "");
            if (b != null)
            {
                calc.AppendLine();
                calc.AppendLine("— second —");
                AppendPerson(calc, b, "");
                // The comparison lines below repeat what the tiles show, but spelled out for
                // checking by hand, and end with Summary's conclusion.
                int dist = Distance(a.Sign, b.Sign);
                calc.AppendLine();
                calc.AppendLine("Elements: " + ElementName[a.Element - 1].ToLower() + " and " + ElementName[b.Element - 1].ToLower()
                    + " → " + Compat[a.Element - 1, b.Element - 1].ToUpper());
                calc.AppendLine("Signs: " + a.SignName + " (" + a.Sign + ") and " + b.SignName + " (" + b.Sign + "), distance "
                    + dist + " → " + DistanceName[dist].ToUpper());
                calc.AppendLine("Stars: " + StarName[a.Star - 1] + " and " + StarName[b.Star - 1] + " → "
                    + StarRelation(a.Star, b.Star));
                calc.AppendLine("Rulers of the signs: " + Planets.Name(a.Ruler) + " and " + Planets.Name(b.Ruler)
                    + (a.Ruler == b.Ruler ? " — one ruler for the two" : ""));
                calc.AppendLine(Summary(a, b));
            }
            r.Calc("Calculation", calc.ToString().TrimEnd());

            // The key is the sign number, a full stop and the sign name, such as "7. " followed by
            // the name. The correspondence table and the six topic cards are looked up under this
            // heading.
            string h3 = a.Sign + ". " + a.SignName;
            r.Head("Sign: " + a.SignName + " " + a.Glyph, "remainder " + a.Sign + " — ruler " + Planets.Name(a.Ruler)
                + ", element " + ElementName[a.Element - 1].ToLower());
            var corr = Correspondences(book, h3);
            // The table block is added only when rows of cell pairs were found under the sign's
            // heading.
            if (corr.Count > 0) r.Visual("Correspondences of " + a.SignName, () => Vis.Table(new[] { "What", "For the sign" }, corr));
            foreach (string t in new[] { "Character", "Fate and Calling", "Marriage and Children", "Wealth", "Health", "Dangers" })
                r.Card(book.Entry(h3, t), Tone.Gold, a.SignName + " — " + t.ToLower());

            r.Head("Element and star", "the element is the person’s substance, the star his patron");
            r.Card(book.Entry("The Four Elements", ElementName[a.Element - 1]), Tone.Azure,
                "Element: " + ElementName[a.Element - 1] + " (remainder " + (a.Element == 4 ? "4, or 0" : a.Element.ToString()) + ")");
            // The Nine Stars entries are keyed by the star number as text, not by its name.
            r.Card(book.Entry("The Nine Stars", a.Star.ToString()), Tone.Azure,
                "Star: " + StarName[a.Star - 1] + " " + Planets.Glyph(Stars[a.Star - 1])
                + (Stars[a.Star - 1] == a.Ruler ? " — coincides with the ruler of the sign, its strength is doubled" : ""));

            // the sign read together with the element of the name alone, and with the star
            r.Head("Complete Readings", "the sign with the element of the name alone, and the sign with the star");
            // This element comes from the name's sum alone, leaving out the mother or the 15. It
            // can therefore differ from a.Element.
            string nameEl = ElementName[a.NameElement - 1];
            // For Water, the remainder is printed as 0, the true remainder, even though
            // NameElement holds 4.
            r.Card(a.SignName + " and the element of the name — " + nameEl.ToLower()
                    + " (" + a.Name.Sum + " : 4, remainder " + (a.NameElement == 4 ? 0 : a.NameElement) + ")",
                Lead(WestLetters.DefOf(book, "The Sign and the Element of the Name", a.SignName, nameEl + ".")), Tone.Rose);
            r.Card(a.SignName + " and the star " + StarName[a.Star - 1],
                Lead(WestLetters.DefOf(book, "The Sign and the Star", a.SignName, StarName[a.Star - 1])), Tone.Rose);

            if (b != null)
            {
                int dist = Distance(a.Sign, b.Sign);
                r.Head("Two: " + a.Name.Word + " and " + b.Name.Word,
                    a.SignName + " and " + b.SignName + " — " + DistanceName[dist] + "; "
                    + ElementName[a.Element - 1].ToLower() + " and " + ElementName[b.Element - 1].ToLower() + " — " + Compat[a.Element - 1, b.Element - 1]);
                r.Card(CompatEntry(book, a.Element, b.Element), Tone.Azure,
                    "Elements: " + ElementName[a.Element - 1].ToLower() + " and " + ElementName[b.Element - 1].ToLower() + " — " + Compat[a.Element - 1, b.Element - 1]);
                r.Card("Signs: " + DistanceName[dist] + " (distance " + dist + ")",
                    DistanceText(book, dist), Tone.Azure);
                // The lower sign number goes first, so both persons, in either order, reach the
                // same entry of The Twelve Signs of Two.
                int s1 = Math.Min(a.Sign, b.Sign), s2 = Math.Max(a.Sign, b.Sign);
                r.Card(book.Entry("The Twelve Signs of Two",
                    Zodiac.Names[s1 - 1] + " and " + Zodiac.Names[s2 - 1]), Tone.Gold);
                // The star pair is ordered by number the same way, so the lookup does not depend
                // on which person was entered first.
                int t1 = Math.Min(a.Star, b.Star), t2 = Math.Max(a.Star, b.Star);
                r.Card(book.Entry("The Stars of Two", StarName[t1 - 1] + " and " + StarName[t2 - 1]), Tone.Rose,
                    "Stars: " + StarName[t1 - 1] + " and " + StarName[t2 - 1]);
                // The second person gets only the character and fate cards plus the element and
                // star cards, not the full set of six topics.
                string h3b = b.Sign + ". " + b.SignName;
                r.Head("Second: " + b.Name.Word + " — " + b.SignName + " " + b.Glyph,
                    "hisab " + b.Total + ", element " + ElementName[b.Element - 1].ToLower() + ", star " + StarName[b.Star - 1]);
                r.Card(book.Entry(h3b, "Character"), Tone.Azure, b.SignName + " — character");
                r.Card(book.Entry(h3b, "Fate and Calling"), Tone.Azure, b.SignName + " — fate and calling");
                r.Card(book.Entry("The Four Elements", ElementName[b.Element - 1]), Tone.Azure,
                    "Element of the second: " + ElementName[b.Element - 1]);
                r.Card(book.Entry("The Nine Stars", b.Star.ToString()), Tone.Azure,
                    "Star of the second: " + StarName[b.Star - 1]);
            }
            return r;
        }

        /// <summary>
        /// Writes one person's full working: the name breakdown, the mother's breakdown or the
        /// Hawwa 15, the total, and the three divisions with what each remainder selects.
        /// </summary>
        static void AppendPerson(StringBuilder calc, Person x, string pad)
        {
            calc.AppendLine(x.Name.Word + " — " + x.Name.Table);
            if (x.Name.Note != null) calc.AppendLine("  " + x.Name.Note);
            calc.AppendLine("  " + x.Name.Line);
            calc.AppendLine("  = " + x.Name.Sum);
            // When the mother is unknown, there is no Count to print, so the fixed 15 and its
            // letters are written instead.
            if (x.Eve)
                calc.AppendLine("Mother unknown → 15 in place of her name (Hawwa: ḥa 8 + waw 6 + alif 1)");
            else
            {
                calc.AppendLine(x.Mother.Word + " (mother) — " + x.Mother.Table);
                if (x.Mother.Note != null) calc.AppendLine("  " + x.Mother.Note);
                calc.AppendLine("  " + x.Mother.Line);
                calc.AppendLine("  = " + x.Mother.Sum);
            }
            calc.AppendLine("Hisab: " + x.Name.Sum + " + " + (x.Eve ? 15 : x.Mother.Sum) + " = " + x.Total);
            calc.AppendLine(Division(x.Total, 12) + "\n  → " + x.Sign + " " + x.SignName.ToUpper() + " " + x.Glyph + ", ruler " + Planets.Name(x.Ruler) + " " + Planets.Glyph(x.Ruler));
            // The sign's own element is (Sign − 1) % 4 in ElementName order. It is compared with
            // the element found from the total mod 4.
            bool match = (x.Sign - 1) % 4 == x.Element - 1;
            calc.AppendLine(Division(x.Total, 4) + "\n  → " + x.Element + " " + ElementName[x.Element - 1].ToUpper()
                + (match ? " — agrees with the element of the sign, the count is correct" : " — does NOT agree with the element of the sign, a mistake in the count"));
            calc.AppendLine(Division(x.Total, 9) + "\n  → " + x.Star + " " + StarName[x.Star - 1].ToUpper() + " " + Planets.Glyph(Stars[x.Star - 1]));
            // The raw remainder is printed here, so Water shows 0, while the name uses
            // NameElement, which Mod gives as 4.
            calc.AppendLine("Element of the name alone: " + x.Name.Sum + " mod 4 = " + (x.Name.Sum % 4) + " → " + ElementName[x.NameElement - 1].ToLower());
        }

        // remainder shown step by step: "79 : 12 = 6, remainder 79 − 12 × 6 = 79 − 72 = 7"
        static string Division(int v, int m)
        {
            // A value below the divisor is its own remainder. For example, 7 against 12 prints
            // only this sentence.
            if (v < m) return v + " is less than " + m + " — it is the remainder itself";
            // Example: Division(72, 12) gives q = 6 and r = 0, and adds "(zero counts as 12)" to
            // match what Mod returns.
            int q = v / m, r = v - q * m;
            return v + " : " + m + " = " + q + ", remainder " + v + " − " + m + " × " + q + " = " + v + " − " + (m * q) + " = " + r
                + (r == 0 ? " (zero counts as " + m + ")" : "");
        }

        /// <summary>
        /// Counts the steps between two signs the shorter way round the circle of twelve, so the
        /// result is 0..6. For example, signs 2 and 11 give d = 9, then 12 − 9 = 3, which is a
        /// square.
        /// </summary>
        static int Distance(int s1, int s2)
        {
            int d = Math.Abs(s1 - s2);
            return Math.Min(d, 12 - d);
        }

        /// <summary>
        /// Checks a pair of stars in a fixed order: the same star, then the friend pairs, then the
        /// foe pairs. Each pair is tested both ways round, and a pair in neither list is reported
        /// as neutral.
        /// </summary>
        static string StarRelation(int a, int b)
        {
            if (a == b) return "one star";
            foreach (int[] f in StarFriends)
                if ((f[0] == a && f[1] == b) || (f[0] == b && f[1] == a)) return "friendly";
            foreach (int[] f in StarFoes)
                if ((f[0] == a && f[1] == b) || (f[0] == b && f[1] == a))
                    return (a + b == 11 && (a == 4 || a == 7)) ? "opposed (two halves of the dragon)" : "hostile";
            return "peaceful neighbours (not named in the list of friendships and enmities)";
        }

        // the elements and the signs are weighed together; where they pull in
        // different directions the stars decide
        static string Summary(Person a, Person b)
        {
            // The table cells are matched by their exact words, so renaming a cell in Compat
            // changes which conclusion is drawn.
            string elem = Compat[a.Element - 1, b.Element - 1];
            int dist = Distance(a.Sign, b.Sign);
            bool goodE = elem == "equal" || elem == "friendly";
            bool badE = elem == "hostile" || elem == "strangers";
            // Distances 0 and 6 count as neither good nor bad, just as "tolerant" counts as
            // neither for the elements. Such pairs can only reach the final fallback, unless the
            // open-war rule catches them.
            bool goodS = dist == 2 || dist == 4;
            bool badS = dist == 1 || dist == 3 || dist == 5;
            // The order matters. Friendly elements at distance 2 or 4 would also meet the "both
            // good" rule further down. Hostile elements at distance 3 would also meet the "both
            // bad" rule, so the two special cases are tested first.
            if (elem == "friendly" && goodS)
                return "Conclusion: friendly elements with a good distance between the signs — a union that could not be better.";
            if (elem == "hostile" && (dist == 3 || dist == 6))
                return "Conclusion: hostile elements with a square or an opposition — open war.";
            // Example: equal elements with signs at distance 1 give one good and one bad result,
            // so the answer defers to the stars.
            if ((goodE && badS) || (badE && goodS))
                return "Conclusion: one comparison is good, the other bad — a union is possible but will take work; the stars decide: " + StarRelation(a.Star, b.Star) + ".";
            if (badE && badS)
                return "Conclusion: both comparisons are bad — both the elements and the signs are against the union.";
            if (goodE && goodS)
                return "Conclusion: both comparisons are good.";
            return "Conclusion: the comparisons do not decide the matter either way; look at the stars: " + StarRelation(a.Star, b.Star) + ".";
        }

        static BookEntry CompatEntry(Book b, int e1, int e2)
        {
            // The book holds each pair under one order only, such as "Fire and water". If the
            // first lookup gives null, the reverse order is tried.
            string x = ElementName[e1 - 1], y = ElementName[e2 - 1];
            return b.Entry("Compatibility of Two", x + " and " + y.ToLower()) ?? b.Entry("Compatibility of Two", y + " and " + x.ToLower());
        }

        static string DistanceText(Book b, int d)
        {
            // The distance row is found by its first cell, the number as text, and its second
            // cell, the distance name. Header rows and rows with fewer than three cells are
            // skipped, and null comes back when no row matches.
            foreach (var row in WestLetters.Rows(b, "The question of two"))
                if (row.Count >= 3 && !row[0].Header && row[0].Text == d.ToString() && row[1].Text == DistanceName[d])
                    return row[2].Text;
            return null;
        }

        // the table under the sign's heading, read as pairs of cells
        static List<string[]> Correspondences(Book b, string h3)
        {
            // Each row is cut into label and value pairs from the left. A row of five cells gives
            // two pairs and drops the last cell.
            var all = new List<string[]>();
            foreach (var row in WestLetters.Rows(b, h3))
                for (int i = 0; i + 1 < row.Count; i += 2)
                    all.Add(new[] { row[i].Text, row[i + 1].Text });
            return all;
        }

        // for a Complete Readings card, the entry's definition with its short
        // leading name token stripped
        static string Lead(string def)
        {
            // A missing definition passes through as null.
            if (def == null) return null;
            int i = def.IndexOf(". ", StringComparison.Ordinal);
            // The text up to the first ". " is cut off only when that point falls at index 1 to
            // 13. For example, "Fire. The rest" has i = 4 and becomes "The rest", while a longer
            // first sentence is left whole.
            return i > 0 && i < 14 ? def.Substring(i + 2) : def;
        }

        /// <summary>
        /// Draws on a 640 by 640 canvas centred at (320, 320), working from the outside in. First
        /// come the sign sectors between radii 190 and 300, then the ruler ring between 150 and
        /// 190, the markers for the found signs at radius 228, the element diamond of radius 96,
        /// and the totals in the centre. Each sign k is drawn around the angle k × 30, with its
        /// sector spanning 15 degrees either side.
        /// </summary>
        static FrameworkElement DrawWheel(Person a, Person b)
        {
            var c = Schemes.New(640, 640);
            WestLetters.Halo(c, 320, 320, 310, Schemes.Azure, 34);
            var fire = Color.FromRgb(242, 140, 107);
            var earth = Color.FromRgb(201, 178, 107);
            var air = Color.FromRgb(143, 184, 255);
            var water = Color.FromRgb(127, 216, 224);
            var elColour = new[] { fire, earth, air, water };

            // the twelve sectors: the signs found by the hisab in gold and azure
            for (int k = 1; k <= 12; k++)
            {
                double a0 = k * 30 - 15, a1 = k * 30 + 15;
                // This uses the same element order as ElementName. Remainders 0 and 2 are Fire and
                // Air, which are shaded lighter as the hot signs.
                int el = (k - 1) % 4;
                bool hot = el == 0 || el == 2;          // Aries, Leo, Sag · Gemini, Libra, Aqu
                bool own = k == a.Sign, other = b != null && k == b.Sign;
                // The first person's gold is tested before the second's azure, so when both share
                // a sign it shows in gold.
                Color wedge = own ? WestLetters.A(85, Schemes.Gold) : other ? WestLetters.A(80, Schemes.Azure)
                    : hot ? WestLetters.A(36, Schemes.Ink) : Color.FromArgb(96, 4, 5, 24);
                WestLetters.Sector(c, 320, 320, 190, 300, a0, a1, wedge, WestLetters.A(112, Schemes.Gold));
                Point pn = WestLetters.At(320, 320, 281, k * 30);      // the arabic numeral, 1..12
                WestLetters.Mid(c, pn.X, pn.Y, k.ToString(), 21, own ? Schemes.Gold : other ? Schemes.Azure : WestLetters.A(216, Schemes.Ink), own || other);
                Point pg = WestLetters.At(320, 320, 228, k * 30);      // the zodiac figure, in its element's colour
                WestLetters.Mid(c, pg.X, pg.Y - 4, Zodiac.Glyphs[k - 1], 25, elColour[el], false, "Segoe UI Symbol");
                WestLetters.Mid(c, pg.X, pg.Y + 24, Zodiac.Names[k - 1], 13, WestLetters.A(232, Schemes.Ink));
            }
            Schemes.Ring(c, 320, 320, 300, WestLetters.A(192, Schemes.Gold), 1.6);
            Schemes.Ring(c, 320, 320, 262, WestLetters.A(144, Schemes.Gold));
            Schemes.Ring(c, 320, 320, 190, WestLetters.A(144, Schemes.Gold));

            // the burj rulers between the two circles, the signs' own planets
            for (int k = 1; k <= 12; k++)
            {
                double a0 = k * 30 - 15, a1 = k * 30 + 15;
                bool own = k == a.Sign, other = b != null && k == b.Sign;
                WestLetters.Sector(c, 320, 320, 150, 190, a0, a1,
                    own ? WestLetters.A(64, Schemes.Gold) : other ? WestLetters.A(56, Schemes.Azure) : WestLetters.A(16, Schemes.Ink),
                    WestLetters.A(80, Schemes.Gold));
                Point pg = WestLetters.At(320, 320, 170, k * 30);
                WestLetters.Mid(c, pg.X, pg.Y, Planets.Glyph(Zodiac.Ruler[k - 1]), 23,
                    own ? Schemes.Gold : other ? Schemes.Azure : WestLetters.A(192, Schemes.Dim), false, "Segoe UI Symbol");
            }
            Schemes.Ring(c, 320, 320, 150, WestLetters.A(112, Schemes.Azure));

            // the two points themselves: the total's sign named by its hisab
            Point pa = WestLetters.At(320, 320, 228, a.Sign * 30); pa.Y -= 4;
            Schemes.Disk(c, pa.X, pa.Y, 17, Schemes.Gold, true);
            WestLetters.Mid(c, pa.X, pa.Y, Zodiac.Glyphs[a.Sign - 1], 25, Schemes.Gold, false, "Segoe UI Symbol");
            if (b != null)
            {
                Point pb = WestLetters.At(320, 320, 228, b.Sign * 30); pb.Y -= 4;
                // When both have the same sign, the azure disk is skipped and the glyph is drawn
                // in gold, so the first person's marker stays on top.
                if (b.Sign != a.Sign) Schemes.Disk(c, pb.X, pb.Y, 17, Schemes.Azure, false);
                WestLetters.Mid(c, pb.X, pb.Y, Zodiac.Glyphs[b.Sign - 1], 25, b.Sign == a.Sign ? Schemes.Gold : Schemes.Azure, false, "Segoe UI Symbol");
            }

            // the diamond of the four elements
            double r = 96;
            // The corners follow ElementName order as placed in pts below: Fire at the top, Earth
            // on the left, Air on the right and Water at the bottom.
            Point top = new Point(320, 320 - r), bottom = new Point(320, 320 + r), right = new Point(320 + r, 320), left = new Point(320 - r, 320);
            // The solid gold lines join Fire with Air and Earth with Water, the two friendly pairs
            // in Compat.
            Schemes.Line(c, top.X, top.Y, right.X, right.Y, WestLetters.A(192, Schemes.Gold), 1.6, false);
            Schemes.Line(c, left.X, left.Y, bottom.X, bottom.Y, WestLetters.A(192, Schemes.Gold), 1.6, false);
            Schemes.Line(c, top.X, top.Y, left.X, left.Y, WestLetters.A(160, Schemes.Gold), 1.2, true);
            Schemes.Line(c, right.X, right.Y, bottom.X, bottom.Y, WestLetters.A(160, Schemes.Gold), 1.2, true);
            // The red line joins Fire and Water, the hostile pair, and the dotted line below joins
            // Earth and Air, the strangers.
            Schemes.Line(c, top.X, top.Y, bottom.X, bottom.Y, WestLetters.A(192, WestLetters.Red), 1.6);
            c.Children.Add(new Line { X1 = left.X, Y1 = left.Y, X2 = right.X, Y2 = right.Y, Stroke = new SolidColorBrush(WestLetters.A(176, Schemes.Gold)), StrokeThickness = 1.4, StrokeDashArray = new DoubleCollection { 1, 3 } });

            var pts = new[] { top, left, right, bottom };
            for (int i = 0; i < 4; i++)
            {
                // The first person's element takes priority. When both share one element, that
                // corner is gold and drawn with the flag that is set only for the first person.
                bool own = a.Element - 1 == i, other = b != null && b.Element - 1 == i;
                Color fill = own ? Schemes.Gold : other ? Schemes.Azure : elColour[i];
                Schemes.Disk(c, pts[i].X, pts[i].Y, own || other ? 30 : 26, fill, own);
                WestLetters.Mid(c, pts[i].X, pts[i].Y, ElementName[i], 13, own || other ? Schemes.Ink : WestLetters.A(208, Schemes.Ink), own || other);
            }
            // The first total sits just above the centre and the second just below it, in a
            // smaller size.
            WestLetters.Mid(c, 320, 306, a.Total.ToString(), 24, Schemes.Gold, true);
            if (b != null) WestLetters.Mid(c, 320, 336, b.Total.ToString(), 20, Schemes.Azure, true);
            return c;
        }
    }
}
