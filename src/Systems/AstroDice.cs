/*
 * Turns typed dice throws into a reading. Each throw is three faces (planet, sign, house) read
 * from a profile text field, or, for the year spread, twelve signs plus a ruler planet and its
 * house. Compute picks the spread from the layout field and parses only the throws that spread
 * needs with ParseCast. Answer derives a verdict per throw from the planet's nature, its dignity
 * in the sign and the kind of house. The Reading is then filled with tiles, a calculation trace,
 * book cards from CastCards and a board drawn by Board and Die. YearReading builds the whole
 * output for the fourth spread, and the static tables are indexed by die face minus one.
 */
using Astrograph.Controls;
using Astrograph.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Astrograph.Systems
{
    /// <summary>Astrological dice: three dice give planet, sign and house; the throws are read per spread,
    /// or twelve signs plus the ruler of the year are read as the throw for the year.</summary>
    public sealed class AstroDice : NumSystem
    {
        /// <summary>
        /// The order matters because Compute works with the index of the chosen text: 0 is two
        /// throws, 1 one throw, 2 past, present, future and 3 the year spread, so reordering these
        /// strings changes which branch runs.
        /// </summary>
        static readonly string[] Layouts =
        {
            "Two throws: what it will give and how it will end",
            "One throw for a question",
            "Three throws: past, present, future",
            "A throw for the year"
        };

        /// <summary>
        /// The default is the two-throw spread, and Compute also falls back to index 0 when the
        /// stored text matches none of these strings.
        /// </summary>
        static readonly Field LayoutField = Field.Choice("dice.layout", "Spread", Layouts, Layouts[0]);

        /// <summary>
        /// Each throw field carries a sample value and a generator; Roll writes a planet glyph, a
        /// sign glyph and a house number separated by spaces, which is exactly the three-token form
        /// ParseCast accepts.
        /// </summary>
        static readonly Field T1 = Field.Throw("dice.t1", "First throw", "♅ ♒ 9", Roll,
            "planet, sign, house: as glyphs or face numbers 1–12 (☉ 1 … ☋ 12)");
        /// <summary>
        /// Read only by the two-throw and three-throw spreads; the one-throw spread ignores it.
        /// </summary>
        static readonly Field T2 = Field.Throw("dice.t2", "Second throw", "♄ ♑ 2", Roll, "for two and three throws");
        /// <summary>
        /// Read only when the layout is past, present, future, as the third cast.
        /// </summary>
        static readonly Field T3 = Field.Throw("dice.t3", "Third throw", "♃ ♐ 9", Roll, "for three throws — the future");
        /// <summary>
        /// The semicolon in the sample is only a separator: Tokens splits on it like whitespace, so
        /// the value yields the fourteen tokens YearReading requires.
        /// </summary>
        static readonly Field Year = Field.Throw("dice.year", "Throw for the year",
            "♑ ♒ ♓ ♈ ♉ ♊ ♋ ♌ ♍ ♎ ♏ ♐ ; ♃ 10", RollYear,
            "twelve signs — for houses 1 to 12, then the planet and house of the ruler of the year");

        /// <summary>
        /// Every die has twelve faces, so each index is drawn from 0 to 11, and the house is
        /// shifted to 1…12 to match the range ParseHouse accepts.
        /// </summary>
        static string Roll(Random rnd) => PGlyph[rnd.Next(12)] + " " + Zodiac.Glyphs[rnd.Next(12)] + " " + (rnd.Next(12) + 1);

        static string RollYear(Random rnd)
        {
            StringBuilder sb = new StringBuilder();
            // One sign per house in house order 1 to 12; YearReading reads the first twelve tokens
            // back as houses 1…12.
            for (int h = 0; h < 12; h++) sb.Append(Zodiac.Glyphs[rnd.Next(12)]).Append(' ');
            // The ruler planet and its house follow the separator and become tokens 13 and 14.
            return sb.Append("; ").Append(PGlyph[rnd.Next(12)]).Append(' ').Append(rnd.Next(12) + 1).ToString();
        }

        /// <summary>
        /// PGlyph, PName, PNature, PYes, Domicile, Exalt, Detriment, Fall, OwnHouse and PNameStart
        /// are parallel: index i is the planet on die face i + 1, so face 6 is index 5, Jupiter, in
        /// each of them.
        /// </summary>
        static readonly string[] PGlyph = { "☉", "☽", "☿", "♀", "♂", "♃", "♄", "♅", "♆", "♇", "☊", "☋" };

        static readonly string[] PName = { "Sun", "Moon", "Mercury", "Venus", "Mars", "Jupiter", "Saturn", "Uranus", "Neptune", "Pluto", "North Node", "South Node" };

        /// <summary>
        /// Text form of PYes: benefic lines up with 1, malefic with −1 and changeable with 0, and
        /// Compare prints these words when the natures of past and future don't clash.
        /// </summary>
        static readonly string[] PNature = { "benefic", "changeable", "changeable", "benefic", "malefic", "benefic", "malefic", "changeable", "changeable", "changeable", "benefic", "malefic" };

        /// <summary>Yes/no by the planet: benefics 1, malefics −1, changeable planets 0 (then the sign decides).</summary>
        static readonly int[] PYes = { 1, 0, 0, 1, -1, 1, -1, 0, 0, 0, 1, -1 };

        /// <summary>Domicile signs of each planet (0-based); the Nodes have none.</summary>
        static readonly int[][] Domicile =
        {
            new[]{4}, new[]{3}, new[]{2,5}, new[]{1,6}, new[]{0,7}, new[]{8,11}, new[]{9,10},
            new[]{10}, new[]{11}, new[]{7}, new int[0], new int[0]
        };

        /// <summary>Exaltations.</summary>
        static readonly int[][] Exalt =
        {
            new[]{0}, new[]{1}, new[]{5}, new[]{11}, new[]{9}, new[]{3}, new[]{6},
            new[]{7}, new[]{3}, new[]{0}, new[]{2}, new[]{8}
        };

        /// <summary>
        /// Detriment signs, 0-based like Domicile; the Nodes have none, so for a Node only Fall can
        /// trigger the benefic "with a flaw" correction.
        /// </summary>
        static readonly int[][] Detriment =
        {
            new[]{10}, new[]{9}, new[]{8,11}, new[]{7,0}, new[]{6,1}, new[]{2,5}, new[]{3,4},
            new[]{4}, new[]{5}, new[]{1}, new int[0], new int[0]
        };

        /// <summary>
        /// Fall signs, one per planet including the Nodes; lookups use Contains, so a planet could
        /// list several.
        /// </summary>
        static readonly int[][] Fall =
        {
            new[]{6}, new[]{7}, new[]{11}, new[]{5}, new[]{3}, new[]{9}, new[]{0},
            new[]{1}, new[]{9}, new[]{6}, new[]{8}, new[]{2}
        };

        /// <summary>Houses owned by the planet (1…12) — the answer is strengthened by a step.</summary>
        static readonly int[][] OwnHouse =
        {
            new[]{5}, new[]{4}, new[]{3,6}, new[]{2,7}, new[]{1,8}, new[]{9,12}, new[]{10,11},
            new[]{11}, new[]{12}, new[]{8}, new[]{3}, new[]{9}
        };

        /// <summary>
        /// Indexed by the value of Zodiac.Element, in the order fire, earth, air, water that the
        /// kinds counter and the will table in YearReading also assume.
        /// </summary>
        static readonly string[] ElementWord = { "fire", "earth", "air", "water" };

        /// <summary>
        /// Lower-case name prefixes that ParsePlanet tries in index order; the first prefix a token
        /// starts with wins, so "Mars" resolves through "mar" and "Saturn" through "sat".
        /// </summary>
        static readonly string[] PNameStart = { "sun", "moon", "merc", "ven", "mar", "jup", "sat", "uran", "nept", "plut", "nor", "sou" };

        #region Parsing of the throws

        /// <summary>One throw is a triple (planet, sign, house).</summary>
        sealed class Cast
        {
            /// <summary>
            /// Planet and Sign index the 0-based tables, while House stays 1-based because
            /// HouseKind, OwnHouse and the board angles all work with 1…12.
            /// </summary>
            public int Planet, Sign, House;        // 0-based; House — 1…12
            /// <summary>
            /// A heading that Answer writes into the trace and that CastCards and Board use as
            /// labels.
            /// </summary>
            public string Title;
        }

        /// <summary>
        /// The text goes through WestBookKit.Plain and is then split on runs of whitespace, commas,
        /// semicolons, bars or slashes, with empty pieces dropped; null becomes an empty string and
        /// so gives no tokens.
        /// </summary>
        static string[] Tokens(string s) =>
            Regex.Split(WestBookKit.Plain(s ?? ""), @"[\s,;|/]+").Where(t => t.Length > 0).ToArray();

        /// <summary>
        /// Tries three readings in turn: an exact glyph from PGlyph, a face number 1–12 shifted to
        /// 0-based, then a name prefix from PNameStart. It returns −1 when none fits, which callers
        /// turn into a NeedInput message; "6" and "jupiter" both give 5.
        /// </summary>
        static int ParsePlanet(string t)
        {
            int i = Array.IndexOf(PGlyph, t);
            if (i >= 0) return i;
            if (int.TryParse(t, out int n) && n >= 1 && n <= 12) return n - 1;
            string ls = t.ToLowerInvariant();
            for (int p = 0; p < 12; p++) if (ls.StartsWith(PNameStart[p])) return p;
            return -1;
        }

        /// <summary>
        /// Same order as ParsePlanet, but against Zodiac.Glyphs and Zodiac.Names. A name needs at
        /// least three letters and matches when a sign name begins with the token's first three
        /// letters, so anything after them is ignored; "12" gives 11.
        /// </summary>
        static int ParseSign(string t)
        {
            int i = Array.IndexOf(Zodiac.Glyphs, t);
            if (i >= 0) return i;
            if (int.TryParse(t, out int n) && n >= 1 && n <= 12) return n - 1;
            string ls = t.ToLowerInvariant();
            for (int s = 0; s < 12; s++)
                if (ls.Length >= 3 && Zodiac.Names[s].ToLowerInvariant().StartsWith(ls.Substring(0, 3))) return s;
            return -1;
        }

        static int ParseHouse(string t)
        {
            // Takes the first run of digits anywhere in the token, so "9th" or "h9" read as 9. A
            // token without digits gives an empty match that TryParse rejects, and 0 or 13 fail
            // the range check.
            if (!int.TryParse(Regex.Match(t, @"\d+").Value, out int n) || n < 1 || n > 12) return -1;   // the die is 1–12
            return n;
        }

        /// <summary>
        /// Requires exactly three tokens in the order planet, sign, house. An empty field and a
        /// wrong count get different NeedInput messages, and each face is validated on its own so
        /// the message names the face that failed.
        /// </summary>
        static Cast ParseCast(Field f, string title, Profile p)
        {
            string[] a = Tokens(p.Text(f.Key));
            if (a.Length == 0) throw new NeedInput("Fill in the field “" + f.Label + "” or press “Throw”.");
            if (a.Length != 3)
                throw new NeedInput("The field “" + f.Label + "” needs three faces: planet, sign, house — for example “♅ ♒ 9” or “8 11 9”.");
            Cast c = new Cast { Planet = ParsePlanet(a[0]), Sign = ParseSign(a[1]), House = ParseHouse(a[2]), Title = title };
            if (c.Planet < 0) throw new NeedInput("Cannot recognise the planet “" + a[0] + "” in the field “" + f.Label + "”. Write a glyph (☉ ☽ ☿ ♀ ♂ ♃ ♄ ♅ ♆ ♇ ☊ ☋) or a face number 1–12.");
            if (c.Sign < 0) throw new NeedInput("Cannot recognise the sign “" + a[1] + "” in the field “" + f.Label + "”. Write a glyph (♈ … ♓), a number 1–12 or the name of the sign.");
            if (c.House < 0) throw new NeedInput("The house in the field “" + f.Label + "” is a number from 1 to 12.");
            return c;
        }

        /// <summary>
        /// Classifies by h mod 3: houses 1, 4, 7, 10 are angular, 2, 5, 8, 11 succedent and 3, 6,
        /// 9, 12 cadent; the board shading, the hatching and the tail in Compare use the same
        /// remainder test.
        /// </summary>
        static string HouseKind(int h) => h % 3 == 1 ? "angular" : h % 3 == 2 ? "succedent" : "cadent";
        /// <summary>
        /// A timing phrase paired with HouseKind through the same remainder; house 5 gives "not
        /// soon, through effort".
        /// </summary>
        static string HouseTerm(int h) => h % 3 == 1 ? "soon and fully" : h % 3 == 2 ? "not soon, through effort" : "it will not work out, or will work out differently";

        /// <summary>
        /// Collects every dignity the sign gives the planet, in the fixed order domicile,
        /// exaltation, detriment, fall, and more than one can apply: Mercury (index 2) in sign 5
        /// gets domicile and exaltation, and in sign 11 detriment and fall.
        /// </summary>
        static List<string> Dignities(int pl, int sign)
        {
            List<string> r = new List<string>();
            if (Domicile[pl].Contains(sign)) r.Add("domicile");
            if (Exalt[pl].Contains(sign)) r.Add("exaltation");
            if (Detriment[pl].Contains(sign)) r.Add("detriment");
            if (Fall[pl].Contains(sign)) r.Add("fall");
            return r;
        }

        /// <summary>
        /// These phrases feed both the trace lines and the key strings passed to WestBookKit.Find,
        /// so their wording is part of those lookup keys.
        /// </summary>
        static string InS(int s) => "in " + Zodiac.In[s];
        static string In(int h) => Planets.InHouse(h);

        #endregion

        public override int BookNo => 5;
        public override string Name => "Astrological Dice";
        public override string Icon => "\uE8B1";
        /// <summary>
        /// Every throw field is declared for every layout; Compute reads only those the chosen
        /// spread needs.
        /// </summary>
        public override Field[] Fields => new[] { Field.Question, LayoutField, T1, T2, T3, Year };

        public override Reading Compute(Profile p)
        {
            // IndexOf gives −1 for unknown text, and Math.Max turns that into 0, the two-throw
            // spread.
            int lay = Math.Max(0, Array.IndexOf(Layouts, p.Text(LayoutField.Key)));
            string question = p.Text(Field.Question.Key);
            Book b = Book;
            Reading r = new Reading();

            // The year spread builds its entire reading itself, so nothing below runs for it.
            if (lay == 3)
                return YearReading(p, b, r, question);

            // Casts by spread: two throws; one throw; past, present, future
            List<Cast> casts = new List<Cast>();
            // A NeedInput thrown by any ParseCast aborts the computation before anything is added
            // to the Reading.
            if (lay == 0) { casts.Add(ParseCast(T1, "First throw — “what it will give”", p)); casts.Add(ParseCast(T2, "Second throw — “how it will end”", p)); }
            else if (lay == 1) casts.Add(ParseCast(T1, "Throw for the question", p));
            else { casts.Add(ParseCast(T1, "Past — where the matter grew from", p)); casts.Add(ParseCast(T2, "Present — what is acting now", p)); casts.Add(ParseCast(T3, "Future — where it will arrive", p)); }

            List<Tile> tiles = new List<Tile>();
            string[] answers = new string[casts.Count];
            for (int i = 0; i < casts.Count; i++)
            {
                Cast c = casts[i];
                // Called with a null builder only to get the short verdict; the same cast is
                // answered again below with the trace builder and gives the same result.
                answers[i] = Answer(c, null);
                // A single throw is labelled "Throw", otherwise the ordinal from Words.Ord plus
                // "throw"; the value shows the faces in typed order planet, sign, house.
                tiles.Add(new Tile(casts.Count == 1 ? "Throw" : Words.Ord(i + 1) + " throw",
                    PGlyph[c.Planet] + " " + Zodiac.Glyphs[c.Sign] + " " + c.House, answers[i]));
            }
            r.Tiles(tiles.ToArray());
            // Null year signs and −1 ruler values make Board draw dice rows and cast disks instead
            // of the year map.
            r.Portrait("Dice and the circle of houses", () => Board(casts, null, -1, -1));

            // Calculation — for every throw
            StringBuilder calc = new StringBuilder();
            if (question.Length > 0) calc.AppendLine("Question: “" + question + "”");
            calc.AppendLine("Spread: " + Layouts[lay]);
            for (int i = 0; i < casts.Count; i++) { calc.AppendLine(); Answer(casts[i], calc); }
            // Compare reads casts[0] and casts[2], so it is only called for the three-throw
            // spread, where exactly three casts exist.
            if (lay == 2) calc.AppendLine("\n" + Compare(casts));
            r.Calc("Calculation", calc.ToString());

            // Paragraphs "1.", "2." and "3." under "Spreads" serve the one-throw, three-throw and
            // year spreads, with Tail stripping the number; the two-throw spread adds no spread
            // card.
            if (lay == 1) r.Card("Spread: one throw", Tail(WestBookKit.Para(b, "Spreads", "1.")), Tone.Azure);
            if (lay == 2)
            {
                r.Card("Spread: past, present, future", Tail(WestBookKit.Para(b, "Spreads", "2.")), Tone.Azure);
                r.Note(Compare(casts));
            }

            // Cards are added per cast in spread order, so each throw's heading stays grouped with
            // its own book cards.
            foreach (Cast c in casts) CastCards(b, r, c);

            // The rows reuse the answers array computed above, which is indexed in parallel with
            // casts.
            r.Visual("Faces of the throws", () => Vis.Table(
                new[] { "Throw", "What", "How", "Where", "Dignity", "Yes / no" },
                casts.Select((c, i) => new[]
                {
                    (i + 1).ToString(), PGlyph[c.Planet] + " " + PName[c.Planet],
                    Zodiac.Glyphs[c.Sign] + " " + Zodiac.Names[c.Sign],
                    Words.Ord(c.House) + ", " + HouseKind(c.House), DignityText(c), answers[i]
                }).ToList()));
            return r;
        }

        static string DignityText(Cast c)
        {
            List<string> d = Dignities(c.Planet, c.Sign);
            // An empty list reads as "neutral", and several dignities are joined, e.g. "domicile
            // and exaltation".
            return d.Count == 0 ? "neutral" : string.Join(" and ", d);
        }

        /// <summary>The answer of one throw: planet → sign (element for changeable planets) → house;
        /// a benefic in detriment/fall gives "yes, with a flaw", a malefic in domicile/exaltation a lawful obstacle.</summary>
        static string Answer(Cast c, StringBuilder calc)
        {
            // Worked case "1 11 5": planet index 0, the Sun with PYes 1, starts at "yes". Sign
            // index 10 is in Detriment[0], so the benefic is corrected to "yes, with a flaw".
            // House 5 is succedent, giving "yes, with a flaw · succedent house".
            int pl = c.Planet, sign = c.Sign, h = c.House;
            List<string> dig = Dignities(pl, sign);

            // Step 1 — the planet and its sign
            string start, why;
            string elemOnly = null;
            if (PYes[pl] > 0) { start = "yes"; why = PGlyph[pl] + " " + PNature[pl] + " → “yes”"; }
            else if (PYes[pl] < 0) { start = "no"; why = PGlyph[pl] + " " + PNature[pl] + " → “no”"; }
            else
            {
                // changeable planet — the element of the sign decides
                why = PGlyph[pl] + " changeable → the sign decides";
                int el = Zodiac.Element(sign);
                // For changeable planets the element decides: fire (0) and air (2) give "yes",
                // earth (1) "yes, but slowly" and water (3) "no, or evasive".
                start = el == 0 || el == 2 ? "yes" : el == 1 ? "yes, but slowly" : "no, or evasive";
                elemOnly = Zodiac.Glyphs[sign] + " " + ElementWord[el] + " → “" + start + "”";
            }

            // Step 2 — the correction by dignity
            string fin = start;
            // ben and mal exclude each other, so at most one correction applies. Changeable
            // planets are never corrected, and a benefic in domicile or a malefic in fall keeps
            // its plain verdict. In "7 10 2", Saturn is malefic and index 9 is in Domicile[6],
            // giving "no, but the obstacle is lawful".
            bool ben = PYes[pl] > 0, mal = PYes[pl] < 0;
            string corr = null;
            if (ben && (dig.Contains("detriment") || dig.Contains("fall")))
            { corr = "benefic, " + string.Join(" and ", dig) + " → “yes, with a flaw”"; fin = "yes, with a flaw"; }
            if (mal && (dig.Contains("domicile") || dig.Contains("exaltation")))
            { corr = "malefic, " + string.Join(" and ", dig) + " → “no, but the obstacle is lawful and can be overcome with patience”"; fin = "no, but the obstacle is lawful"; }

            // Step 3 — the house
            string hs = Words.Ord(h) + " house " + HouseKind(h) + " → “" + HouseTerm(h) + "”";

            // With a null builder only the verdict is produced; otherwise the trace lines are
            // appended in the same order for every throw.
            if (calc != null)
            {
                calc.AppendLine(c.Title);
                calc.AppendLine("  planet: " + PGlyph[pl] + " " + PName[pl] + " (face " + (pl + 1) + ")");
                calc.AppendLine("  sign:   " + Zodiac.Glyphs[sign] + " " + Zodiac.Names[sign] + " (face " + (sign + 1) + ")");
                calc.AppendLine("  house:  " + h + " (" + HouseKind(h) + ")");
                calc.AppendLine("  basic sentence: " + PName[pl] + " " + InS(sign) + " " + In(h));
                calc.AppendLine("  dignity: " + PName[pl] + " " + InS(sign) + " — " + (dig.Count == 0 ? "neutral, ordinary voice" : string.Join(" and ", dig).ToUpperInvariant()));
                calc.AppendLine("  yes/no: " + why + (elemOnly != null ? "; " + elemOnly : "") + ";");
                calc.AppendLine("          " + hs + (corr != null ? "; correction: " + corr : ""));
                // In "6 12 9", Jupiter (index 5) in sign index 11 is in domicile, and house 9 is
                // in OwnHouse[5], so the SEALED line is added.
                if (Sealed(c)) calc.AppendLine("  SEALED: the planet is in its own sign and its own house");
            }

            // Only the corrected verdict and the house kind go into the short answer; the timing
            // phrase appears only in the trace.
            return fin + " · " + HouseKind(h) + " house";
        }

        /// <summary>The answer is sealed when the planet is in its own house and its own sign.</summary>
        static bool Sealed(Cast c) => OwnHouse[c.Planet].Contains(c.House) && Domicile[c.Planet].Contains(c.Sign);

        /// <summary>Comparison of the past and future throws — by the nature of the planets.</summary>
        static string Compare(List<Cast> casts)
        {
            // Only a malefic-to-benefic or benefic-to-malefic change gets a directional sentence.
            // Every other pairing, including any with a changeable planet, falls to the neutral
            // wording, and the present throw is not read.
            int a = PYes[casts[0].Planet], b = PYes[casts[2].Planet];
            string rel = a < 0 && b > 0 ? "a malefic planet in the past, a benefic in the future — the matter is righting itself"
                       : a > 0 && b < 0 ? "a benefic planet in the past, a malefic in the future — the matter is going bad"
                       : "the natures of the planets of past and future do not clash: " + PNature[casts[0].Planet] + " → " + PNature[casts[2].Planet];
            // The tail is added only when the future throw lands in house 1, 4, 7 or 10.
            string tail = casts[2].House % 3 == 1 ? "; the throw of the future is in an angular house — the outcome is near and clear" : "";
            return "Comparison: " + rel + tail + ".";
        }

        /// <summary>
        /// Strips a leading number, dot and spaces, so "3. A throw…" becomes "A throw…"; null
        /// passes through as null.
        /// </summary>
        static string Tail(string para) => para != null ? Regex.Replace(para, @"^\d+\.\s*", "") : null;

        /// <summary>The cards of one throw — everything from the book that this particular triple touches.</summary>
        static void CastCards(Book b, Reading r, Cast c)
        {
            int pl = c.Planet, sign = c.Sign, h = c.House;
            // Planet glyph, sign glyph and house number joined by spaces, the same text the tile
            // shows; it keys the special-combination lookup.
            string anchor = PGlyph[pl] + " " + Zodiac.Glyphs[sign] + " " + h;
            r.Head(c.Title, PName[pl] + " " + InS(sign) + " " + In(h) + " — what, how and where");

            // Cards follow a fixed order: special combination, then the planet, sign and house
            // dice, then planet in sign, planet in house and sign in house. A title is built from
            // the found key only when Find returned an entry.
            BookEntry combo = WestBookKit.Find(b, "Twelve Special Combinations", anchor);
            r.Card(combo, Tone.Gold, combo != null ? "Special combination: " + WestBookKit.Plain(combo.Key) : null);
            r.Card(WestBookKit.Find(b, "The Planet Die", PGlyph[pl] + " " + PName[pl]), Tone.Gold, "WHAT — " + PGlyph[pl] + " " + PName[pl]);
            r.Card(WestBookKit.Find(b, "The Sign Die", Zodiac.Glyphs[sign] + " " + Zodiac.Names[sign]), Tone.Azure, "HOW — " + Zodiac.Glyphs[sign] + " " + Zodiac.Names[sign]);
            r.Card(WestBookKit.Find(b, "The House Die", Words.Ord(h) + " house"), Tone.Azure);
            BookEntry pis = WestBookKit.Find(b, "Planet in a Sign", PGlyph[pl] + " " + Zodiac.Glyphs[sign]);
            r.Card(pis, Tone.Gold, pis != null ? "Planet in a sign: " + WestBookKit.Plain(pis.Key) : null);
            BookEntry pih = WestBookKit.Find(b, "Planet in a House", PGlyph[pl] + " " + In(h));
            r.Card(pih, Tone.Gold, pih != null ? "Planet in a house: " + WestBookKit.Plain(pih.Key) : null);
            BookEntry sih = WestBookKit.Find(b, "Sign in a House", Zodiac.Glyphs[sign] + " " + In(h));
            r.Card(sih, Tone.Azure, sih != null ? "Sign in a house: " + WestBookKit.Plain(sih.Key) : null);

            List<string> dig = Dignities(pl, sign);
            // Either the neutral card or one card per dignity appears, because the loop below runs
            // once for each entry in the list.
            if (dig.Count == 0)
                r.Card("Dignity: neutral sign", WestBookKit.Para(b, "Dignities of the Planets", "Neutral sign"), Tone.Azure);

            foreach (string dg in dig)
            {
                // Maps each dignity word to its section heading; anything that isn't one of the
                // first three words maps to "Fall", the only other word Dignities produces.
                string sec = dg == "domicile" ? "Domicile" : dg == "exaltation" ? "Exaltation" : dg == "detriment" ? "Detriment" : "Fall";
                r.Card("Dignity: " + PName[pl] + " " + InS(sign) + " — " + dg, WestBookKit.Para(b, "Dignities of the Planets", sec),
                    dg == "domicile" || dg == "exaltation" ? Tone.Gold : Tone.Rose);
            }

            // Looks up the row keyed by the planet glyph, only when the thrown house is among the
            // planet's own houses.
            if (OwnHouse[pl].Contains(h))
            {
                List<string> row = WestBookKit.Row(b, "Planet in Its Own House", PGlyph[pl]);
                WestBookKit.RowCard(r, row, 2, Tone.Gold,
                    "Planet in its own house: " + PName[pl] + " " + In(h) + " — the answer is strengthened by one step");
            }

            if (Sealed(c))
                r.Card("The answer is sealed", WestBookKit.Para(b, "Special Cases", "If the planet falls in its own sign"), Tone.Gold);

            // Flags a benefic planet in its fall thrown into a cadent house (3, 6, 9 or 12).
            if (PYes[pl] > 0 && dig.Contains("fall") && h % 3 == 0)
                r.Card("The faces contradict one another", WestBookKit.Para(b, "Special Cases", "If all three faces"), Tone.Rose);

            // Indexes 10 and 11 are the North and South Node.
            if (pl >= 10)
                r.Card("Node of the Moon", WestBookKit.Para(b, "Special Cases", "The Moon’s nodes"), Tone.Azure);
        }

        /// <summary>The throw for the year: twelve signs for houses 1 to 12 in turn, then the planet and house
        /// of the ruler of the year.</summary>
        Reading YearReading(Profile p, Book b, Reading r, string question)
        {
            // Expects 14 tokens: tokens 1–12 are the signs of houses 1–12, token 13 is the ruler
            // planet and token 14 its house. In the sample value, ♃ gives planet 5 and 10 gives an
            // angular house.
            string[] a = Tokens(p.Text(Year.Key));
            if (a.Length == 0) throw new NeedInput("Fill in the field “" + Year.Label + "” or press “Throw”.");
            if (a.Length != 14)
                throw new NeedInput("A throw for the year needs twelve signs (one per house), then the planet and house of the ruler of the year — 14 faces in all; there are " + a.Length + " now.");
            // z has 13 slots so that z[h] is the sign of house h directly; z[0] stays unused, and
            // Board reads yearSigns with the same 1-based indexing.
            int[] z = new int[13];
            for (int h = 1; h <= 12; h++)
            {
                z[h] = ParseSign(a[h - 1]);
                if (z[h] < 0) throw new NeedInput("Cannot recognise the sign “" + a[h - 1] + "” for the " + Words.Ord(h) + " house.");
            }
            int pl = ParsePlanet(a[12]);
            if (pl < 0) throw new NeedInput("Cannot recognise the planet of the ruler of the year “" + a[12] + "”.");
            int rulerHouse = ParseHouse(a[13]);
            if (rulerHouse < 0) throw new NeedInput("The house of the ruler of the year is a number from 1 to 12.");

            // Counts how many of the twelve houses received each element, so the four counts
            // always sum to 12.
            int[] kinds = new int[4];                       // fire, earth, air, water
            for (int h = 1; h <= 12; h++) kinds[Zodiac.Element(z[h])]++;

            r.Tiles(
                new Tile("Ruler of the year", PGlyph[pl] + " " + PName[pl], "works " + In(rulerHouse)),
                new Tile("Kind of house", HouseKind(rulerHouse), HouseTerm(rulerHouse)),
                new Tile("Elements of the year", kinds[0] + " · " + kinds[1] + " · " + kinds[2] + " · " + kinds[3], "fire · earth · air · water"));

            // An empty cast list together with the signs and ruler makes Board draw the ruler's
            // die row and the year map.
            r.Portrait("Map of the year", () => Board(new List<Cast>(), z, pl, rulerHouse));

            StringBuilder calc = new StringBuilder();
            if (question.Length > 0) calc.AppendLine("Question: “" + question + "”");
            calc.AppendLine("Throw for the year: the sign die twelve times, one house per throw");
            string[] will = { "quickly and hotly", "slowly and solidly", "through people and conversations", "through feelings and changes" };   // 0 Fire, 1 Earth, 2 Air, 3 Water — index of Zodiac.Element
            // The ordinal and the sign name are padded so the trace lines up in columns.
            for (int h = 1; h <= 12; h++)
                calc.AppendLine("  " + Words.Ord(h).PadLeft(4) + " house: " + Zodiac.Glyphs[z[h]] + " " + Zodiac.Names[z[h]].PadRight(11) + " " + ElementWord[Zodiac.Element(z[h])].PadRight(5) + " — " + will[Zodiac.Element(z[h])]);
            calc.Append("Ruler of the year: " + PGlyph[pl] + " " + PName[pl] + ", works hardest " + In(rulerHouse) + " (" + HouseKind(rulerHouse) + ")");
            r.Calc("Calculation", calc.ToString());

            r.Card("Spread: a throw for the year", Tail(WestBookKit.Para(b, "Spreads", "3.")), Tone.Azure);
            r.Head("Ruler of the year", PName[pl] + " " + In(rulerHouse));
            r.Card(WestBookKit.Find(b, "The Planet Die", PGlyph[pl] + " " + PName[pl]), Tone.Gold, "WHAT — " + PGlyph[pl] + " " + PName[pl]);
            BookEntry pih = WestBookKit.Find(b, "Planet in a House", PGlyph[pl] + " " + In(rulerHouse));
            r.Card(pih, Tone.Gold, pih != null ? "Planet in a house: " + WestBookKit.Plain(pih.Key) : null);
            r.Card(WestBookKit.Find(b, "The House Die", Words.Ord(rulerHouse) + " house"), Tone.Azure);
            // The own-house card appears only when the ruler's house is one of the planet's own
            // houses; Jupiter in 10 skips it, since Jupiter owns 9 and 12.
            if (OwnHouse[pl].Contains(rulerHouse))
                WestBookKit.RowCard(r, WestBookKit.Row(b, "Planet in Its Own House", PGlyph[pl]), 2, Tone.Gold, "Planet in its own house: " + PName[pl] + " " + In(rulerHouse));

            // the 12 signs as the houses of the year: the sign that fell tells how its affairs will go this year
            r.Head("Twelve houses of the year", "the sign that fell to a house — how its affairs will go this year");
            // One sign-in-house card per house; even element indexes (fire, air) get gold and odd
            // ones (earth, water) azure.
            for (int h = 1; h <= 12; h++)
            {
                BookEntry sih = WestBookKit.Find(b, "Sign in a House", Zodiac.Glyphs[z[h]] + " " + In(h));
                r.Card(sih, Zodiac.Element(z[h]) % 2 == 0 ? Tone.Gold : Tone.Azure,
                    sih != null ? Words.Ord(h) + " house: " + WestBookKit.Plain(sih.Key) : null);
            }
            return r;
        }

        /// <summary>
        /// Short aliases for the scheme colours used in drawing by Board and Die.
        /// </summary>
        static Color Gold => Schemes.Gold;
        static Color Azure => Schemes.Azure;
        static Color Rose => Schemes.Rose;
        static Color Ink => Schemes.Ink;
        static Color Dim => Schemes.Dim;

        /// <summary>The dice of each throw above, then the circle of twelve houses with the throws placed in
        /// their houses; for the year, the twelve signs and the ruler of the year on the circle.</summary>
        static FrameworkElement Board(List<Cast> casts, int[] yearSigns, int ruler, int rulerHouse)
        {
            // Each die row above the circle takes 150, with one row for the year ruler, plus 6.
            // With three throws ringTop is 456, the canvas is 956 high and the circle's centre
            // sits at y 706.
            double ringTop = (yearSigns != null ? 1 : casts.Count) * 150 + 6;
            double h = ringTop + 460 + 40;
            var cv = Schemes.New(640, h);
            double cx = 320, cy = ringTop + 230 + 20;            // center of the circle of houses

            WestBookKit.Halo(cv, cx, cy, 290, Azure);

            if (yearSigns != null)
            {
                WestBookKit.Label(cv, cx, 4, "Ruler of the year", 13, Dim, 300, false);
                Die(cv, cx - 70, 74, PGlyph[ruler], PName[ruler], "WHAT", Gold, true);
                Die(cv, cx + 70, 74, rulerHouse.ToString(), Words.Ord(rulerHouse) + " house", "WHERE", Azure, false);
            }
            for (int i = 0; i < casts.Count; i++)
            {
                Cast c = casts[i];
                // Rows start at 16 and step by 150, and each row's dice sit 60 below its top, 150
                // apart around the centre; only the first throw's planet die is highlighted.
                double pt = 16 + i * 150;
                WestBookKit.Label(cv, cx, pt - 6, c.Title, 12.5, Dim, 420, false);
                Die(cv, cx - 150, pt + 60, PGlyph[c.Planet], PName[c.Planet], "WHAT", Gold, i == 0);
                Die(cv, cx, pt + 60, Zodiac.Glyphs[c.Sign], Zodiac.Names[c.Sign], "HOW", Azure, false);
                Die(cv, cx + 150, pt + 60, c.House.ToString(), HouseKind(c.House), "WHERE", Rose, false);
            }

            // Converts degrees and radius to canvas points. 0° points left of the centre and
            // angles grow counterclockwise on screen because y is subtracted, so house 1 starts at
            // the left where ASC is drawn and house 4 starts at the bottom.
            Func<double, double, Point> P = (deg, rr) =>
            {
                double a = (180 + deg) * Math.PI / 180;
                return new Point(cx + rr * Math.Cos(a), cy - rr * Math.Sin(a));
            };

            // the twelve house sectors and their borders
            for (int hse = 1; hse <= 12; hse++)
            {
                // Each house spans 30°: house h covers (h − 1)·30 to h·30.
                double a = (hse - 1) * 30, b = hse * 30;
                var tone = hse % 3 == 1 ? Gold : (hse % 3 == 2 ? Azure : Dim);
                // Fill alpha follows the house kind: 48 for angular, 24 for succedent and 12 for
                // cadent.
                byte al = (byte)(hse % 3 == 1 ? 48 : hse % 3 == 2 ? 24 : 12);
                Wheel.Sector(cv, cx, cy, 70, 230, a, b, 0, Color.FromArgb(al, tone.R, tone.G, tone.B));
                Point p1 = P(a, 70), p2 = P(a, 230);
                Schemes.Line(cv, p1.X, p1.Y, p2.X, p2.Y, Color.FromArgb(128, Gold.R, Gold.G, Gold.B), 1, false);      // the border of the house
                if (hse % 3 == 0)                                           // hatching on cadent houses
                    for (double o = a + 5; o < b; o += 5)
                    {
                        // Draws five strokes at 5° steps, a+5 to a+25, each slanted 3° between
                        // radii 204 and 222.
                        Point q1 = P(o, 204), q2 = P(o + 3, 222);
                        Schemes.Line(cv, q1.X, q1.Y, q2.X, q2.Y, Color.FromArgb(80, Ink.R, Ink.G, Ink.B), 0.8, false);
                    }
                Point mid = P(a + 15, 212);                              // the house number on the rim
                WestBookKit.Label(cv, mid.X, mid.Y - 9, hse.ToString(), 13, tone == Dim ? Dim : tone, 30, true);

                if (yearSigns != null)                                     // the sign that fell to the house
                {
                    Point sg = P(a + 15, 142);
                    // Even element indexes (fire, air) are drawn gold and odd ones (earth, water)
                    // azure, matching the card tones in YearReading.
                    var signTone = Zodiac.Element(yearSigns[hse]) % 2 == 0 ? Gold : Azure;
                    Wheel.Glyph(cv, sg, Zodiac.Glyphs[yearSigns[hse]], 24, signTone, Zodiac.Names[yearSigns[hse]]);
                    if (hse == rulerHouse)                              // the ruler of the year in its house
                    {
                        Point rp = P(a + 15, 96);
                        Schemes.Disk(cv, rp.X, rp.Y, 17, Gold, true);
                        Wheel.Glyph(cv, rp, PGlyph[ruler], 19, Gold, PName[ruler]);
                    }
                }
            }
            Schemes.Ring(cv, cx, cy, 230, Color.FromArgb(176, Gold.R, Gold.G, Gold.B), 1.4);
            Schemes.Ring(cv, cx, cy, 70, Color.FromArgb(128, Gold.R, Gold.G, Gold.B));
            // ASC is placed just outside the ring at angle 0, where house 1 begins.
            Point asc = P(0, 246);
            WestBookKit.Label(cv, asc.X - 6, asc.Y - 9, "ASC", 11, Gold, 40, true);

            // the casts inside the circle — in their houses; throws in the same house stack inward
            for (int i = 0; i < casts.Count; i++)
            {
                Cast c = casts[i];
                // Counts the earlier casts in the same house; each one moves this disk 58 inward,
                // so the radii run 160, 102 and 44 for three throws in one house.
                int stack = casts.Take(i).Count(x => x.House == c.House);
                double deg = (c.House - 1) * 30 + 15;
                Point p = P(deg, 160 - stack * 58);
                // The first throw's disk is gold and highlighted, the second azure and the third
                // rose.
                var fill = i == 0 ? Gold : (i == 1 ? Azure : Rose);
                Schemes.Disk(cv, p.X, p.Y, 27, fill, i == 0);
                // The planet glyph sits left of the disk centre and the sign glyph right of it.
                Wheel.Glyph(cv, new Point(p.X - 9, p.Y), PGlyph[c.Planet], 22, i == 0 ? Gold : (i == 1 ? Azure : Rose), PName[c.Planet]);
                Wheel.Glyph(cv, new Point(p.X + 11, p.Y + 1), Zodiac.Glyphs[c.Sign], 17, Ink, Zodiac.Names[c.Sign]);
            }

            WestBookKit.Label(cv, cx, cy - 10, yearSigns != null ? "year" : "houses", 14, Dim, 100, false);
            return cv;
        }

        /// <summary>A die face: a pentagon with the glyph (planet, sign or number), the role beside it and the name below.</summary>
        static void Die(Canvas cv, double cx, double cy, string glyph, string name, string role, Color tone, bool hot)
        {
            var pts = new List<Point>();
            for (int i = 0; i < 5; i++)                         // pentagon
            {
                // Vertices start at −90°, straight up, and step 72° at radius 46 around a centre
                // shifted 4 down, so the pentagon points upward.
                double a = (-90 + 72 * i) * Math.PI / 180;
                pts.Add(new Point(cx + 46 * Math.Cos(a), cy + 4 + 46 * Math.Sin(a)));
            }
            // A highlighted die gets a denser fill (alpha 52 instead of 30), a thicker outline and
            // a glow.
            var poly = WestBookKit.Poly(cv, pts, tone, hot ? (byte)52 : (byte)30, tone, 192, hot ? 1.8 : 1.2);
            if (hot) poly.Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 0, Color = tone, Opacity = 0.7 };
            var tb = new TextBlock
            {
                Text = glyph, FontSize = 34, Foreground = new SolidColorBrush(tone),
                FontFamily = new FontFamily("Segoe UI Symbol")
            };
            // Measuring with unbounded space fills DesiredSize, so the glyph can be centred on the
            // same point as the pentagon.
            tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(tb, cx - tb.DesiredSize.Width / 2); Canvas.SetTop(tb, cy + 4 - tb.DesiredSize.Height / 2);
            cv.Children.Add(tb);
            // The role label goes to the left of the die and the name is centred below it.
            WestBookKit.Label(cv, cx - 70, cy - 12, role, 11, Color.FromArgb(176, tone.R, tone.G, tone.B), 52, true);
            WestBookKit.Label(cv, cx, cy + 50, name, 12, Ink, 130, false);
        }
    }
}
