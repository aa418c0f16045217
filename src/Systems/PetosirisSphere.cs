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
    /// <summary>
    /// The Sphere of Petosiris.
    ///
    /// Each word of the name is counted letter by letter: a name in Latin letters takes the numbers of the
    /// Greek letters they come from (Table 1), a name in Greek letters takes Greek isopsephy (Table 2).
    ///
    /// The number of the name plus the day of the Moon is divided by 29; the remainder is the number
    /// (a zero remainder counts as 29). The number falls into one of six belts:
    ///   I   Great Life:    1 2 3 4 7 9 11
    ///   II  Middle Life:   13 14 16 17 19 20
    ///   III Lesser Life:   23 26 27
    ///   IV  Lesser Death:  5 6 8 10 12
    ///   V   Middle Death:  15 18 21 22 24
    ///   VI  Great Death:   25 28 29
    /// The first three belts form the upper half (Life), the other three the lower half (Death).
    ///
    /// The question of life uses the day of the Moon at birth; the question of an event uses the day of the
    /// Moon of the event. For a dispute the inquirer's number is set against the opponent's, for a marriage
    /// the numbers of the two partners are compared.
    /// </summary>
    public sealed class PetosirisSphere : NumSystem
    {
        public override int BookNo { get { return 1; } }
        public override string Name { get { return "Sphere of Petosiris"; } }
        public override string Icon { get { return ""; } }

        public override Field[] Fields
        {
            get { return new[] { Field.Name, Field.Date, Field.Time, Kind, Day, Moon, Form, Field.Name2 }; }
        }

        static readonly string[] Kinds = { "life and death", "illness", "dispute of two",
                                           "journey", "marriage", "venture", "lost item", "child" };

        static readonly string[] KindTerm = { null, "Illness", "Dispute and Lawsuit", "Journey", "Marriage", "Venture",
                                              "Lost Item", "Child" };

        static readonly string[] KindLead = { null, "Illness.", "Dispute.", "Journey.", "Marriage.", "Venture.",
                                              "Lost Item.", "Child." };

        // the leads of the readings by kind of question
        static readonly string[] AllLeads = { "Illness.", "Dispute.", "Journey.", "Marriage.", "Venture.",
                                              "Lost Item.", "Child." };

        static readonly string[] DayWord = { "day of death", "day the person fell ill", "day of the trial or the fight",
                                             "day of setting out", "day of the proposal or the wedding",
                                             "day the venture begins", "day the loss was noticed",
                                             "day of the child’s birth or of the question" };

        static readonly Field Kind = Field.Choice("pet.kind", "Kind of question", Kinds, Kinds[0],
            "life and death — as in the book’s example: by the day of birth and by the day of death");

        static readonly Field Form = Field.Choice("pet.form", "Name used", new[] { "name and surname", "first name only" },
            "name and surname", "for a whole life — the full name; for a small matter — the personal name alone");

        static readonly Field Day = Field.DateF("pet.day", "Event day", "07.01.1943",
            "day of death, illness, trial, setting out…; empty — today (the day of the question)");

        static readonly Field Moon = new Field("pet.moon", "Day of the Moon", "", "1…30; empty — from the event date")
            { Width = 70 };

        static readonly string[] BeltName = { "Great Life", "Middle Life", "Lesser Life", "Lesser Death", "Middle Death", "Great Death" };
        static readonly string[] BeltRoman = { "I", "II", "III", "IV", "V", "VI" };
        static readonly int[][] BeltNumbers =
        {
            new[] { 1, 2, 3, 4, 7, 9, 11 },       // The Great Life
            new[] { 13, 14, 16, 17, 19, 20 },      // The Middle Life
            new[] { 23, 26, 27 },                  // The Lesser Life
            new[] { 5, 6, 8, 10, 12 },             // The Lesser Death
            new[] { 15, 18, 21, 22, 24 },          // The Middle Death
            new[] { 25, 28, 29 },                  // The Great Death
        };

        /// <summary>
        /// Any number outside the six lists falls through to belt 5 (Great Death). The belts cover
        /// 1…29 exactly once each, and Rem only yields 1…29, so the fallback is reached only if a
        /// caller passes a value that did not come from Rem.
        /// </summary>
        static int BeltOf(int n) { for (int k = 0; k < 6; k++) if (BeltNumbers[k].Contains(n)) return k; return 5; }
        /// <summary>
        /// Belts 0…2 are the upper half. This index order is also what DisputeVerdict and
        /// MarriageVerdict rely on: a smaller belt index means a higher belt.
        /// </summary>
        static bool Life(int n) { return BeltOf(n) < 3; }

        // the Greek letter’s number (a — 1 … i — 10 … k — 20 … r — 100 … w — 800, the final sigma counts as 200)
        static int Greek(char c)
        {
            switch (char.ToLowerInvariant(c))
            {
                case 'α': return 1; case 'β': return 2; case 'γ': return 3; case 'δ': return 4; case 'ε': return 5;
                case 'ϛ': case 'ϝ': return 6; case 'ζ': return 7; case 'η': return 8; case 'θ': return 9; case 'ι': return 10;
                case 'κ': return 20; case 'λ': return 30; case 'μ': return 40; case 'ν': return 50; case 'ξ': return 60;
                case 'ο': return 70; case 'π': return 80; case 'ϙ': case 'ϟ': return 90; case 'ρ': return 100;
                case 'ς': case 'σ': return 200; case 'τ': return 300; case 'υ': return 400; case 'φ': return 500;
                case 'χ': return 600; case 'ψ': return 700; case 'ω': return 800; case 'ϡ': return 900;
                default: return 0;
            }
        }

        // How the sphere counts a name. A name in Latin letters: each letter takes the number of the Greek letter
        // it comes from (Table 1). A name in Greek letters: Greek isopsephy (Table 2). Arabic and Cyrillic are refused.
        static NameCount Count(string name, bool firstOnly, string fieldLabel)
        {
            // A name with an Arabic or Cyrillic letter anywhere is refused as a whole, even if it
            // also has Latin letters.
            string s = name.Trim();
            if (s.Any(WestLetters.IsArabic) || s.Any(WestLetters.IsCyrillic))
                throw new NeedInput("The sphere counts a name in Latin letters by their Greek ancestors (Table 1) or in Greek " +
                                    "letters by isopsephy (Table 2). Write the name in the field “" + fieldLabel + "” in Latin or Greek letters.");
            var nc = new NameCount();
            // One Greek letter is enough to count the whole name by Table 2. The Latin letters in
            // such a name are then filtered out word by word and add nothing.
            bool greek = s.Any(WestLetters.IsGreek);
            if (greek) s = WestLetters.StripMarks(s);                 // stress and breathing signs are not letters
            else nc.Note = "Each Latin letter takes the number of the Greek letter it comes from (in brackets)";
            nc.Table = greek ? "Greek isopsephy (Table 2)" : "Latin letters by their Greek ancestors (Table 1)";
            // Spaces, hyphens, tabs and commas split words. So a hyphenated surname gives two
            // sums, and both add to the total (and both show in the calculation).
            foreach (string w in s.Split(new[] { ' ', '-', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string letters = new string(w.Where(c => greek ? WestLetters.IsGreek(c) : WestLetters.IsLatin(c)).ToArray());
                // A word with no countable letters, such as digits or punctuation, is skipped. It
                // does not count as a word, so with firstOnly the first word that has letters is
                // taken.
                if (letters.Length == 0) continue;
                var seg = new StringBuilder();
                int total = 0;
                if (greek)
                    foreach (char c in letters)
                    {
                        // Greek letters that are not in the switch count 0 but are still shown as
                        // "= 0".
                        int v = Greek(c);
                        total += v;
                        seg.Append(char.ToUpper(c)).Append(" = ").Append(v).Append("   ");
                    }
                else
                    foreach (var p in WestLetters.LatinParts(letters, WestLetters.GreekOfLatin))
                    {
                        total += p.Value;
                        seg.Append(p.Latin).Append(" (").Append(p.Equiv).Append(") = ")
                           .Append(p.Value).Append("   ");
                    }
                nc.Words.Add(letters.ToUpper());
                nc.Lines.Add(seg.ToString().TrimEnd());
                nc.Sums.Add(total);
                // firstOnly keeps only the first counted word, so Total becomes that word's sum
                // alone.
                if (firstOnly) break;
            }
            // Empty or letterless input reaches here with no sums. Without this check Total would
            // be 0 and the remainder would come from the Moon day alone.
            if (nc.Sums.Count == 0)
                throw new NeedInput("The field “" + fieldLabel + "” has no letters that can be counted.");
            return nc;
        }

        /// <summary>
        /// This maps the remainder into 1…29 rather than 0…28. Example: a sum of 58 gives 58 % 29 =
        /// 0, which becomes 29 (Great Death). A sum of 30 gives 1. A negative sum would give a
        /// negative remainder, but the name sums and Moon days added here are never negative.
        /// </summary>
        static int Rem(int sum) { int r = sum % 29; return r == 0 ? 29 : r; }

        // the day of the Moon counted from the new moon (1…30) and its description
        static int MoonDay(DateTime date, double zone, out string how)
        {
            double jd;
            int day = WestLetters.LunarDay(date, zone, out jd);
            DateTime nm = Ephemeris.FromJD(jd + zone / 24.0);
            how = "new moon " + nm.ToString("dd.MM.yyyy HH:mm") + " — 1st day; " + date.ToString("dd.MM") + " — " + Words.Ord(day) + " day";
            return day;
        }

        public override Reading Compute(Profile p)
        {
            Book book = Book;
            string words = p.NeedText(Field.Name);
            DateTime birth = p.NeedDate(Field.Date);
            // A missing or unknown choice maps to index 0 (life and death). This keeps KindTerm
            // and KindLead, whose entry 0 is null, from being used for kind 0.
            int kindNo = Math.Max(0, Array.IndexOf(Kinds, p.Text(Kind.Key)));
            // This compares the choice text exactly. A renamed option in Form would silently mean
            // "name and surname".
            bool firstOnly = p.Text(Form.Key) == "first name only";
            bool dispute = kindNo == 2;
            bool marriage = kindNo == 4;

            // the place and its time zone — needed for the instant of the new moon
            string place;
            // The zone is needed twice: to turn local birth time into a UT Julian day, and to show
            // the new-moon instant back in local time.
            double zone = WestLetters.ZoneOf(p, out place);

            var nc = Count(words, firstOnly, Field.Name.Label);
            // The opposite form is counted only for the comparison block. It is shown only when
            // its total differs from nc.Total, which is never the case if the name has a single
            // word.
            var otherNc = Count(words, !firstOnly, Field.Name.Label);     // the other reading, for comparison

            // (1) The question of life — as the person is at the moment of their birth.
            //     The day of the Moon is taken at the hour of birth, if it is known, otherwise for the day of birth.
            string birthMoonExpl;
            int birthMoonDay;
            TimeSpan? birthClk = p.Clock(Field.Time.Key);
            if (birthClk != null)
            {
                double nm, age;
                // The local clock time is turned into UT by subtracting zone/24 days. Example:
                // 12:00 at zone +3 is 09:00 UT. LunarDayAt then receives a UT Julian day.
                birthMoonDay = WestLetters.LunarDayAt(Ephemeris.JD(birth.Year, birth.Month, birth.Day, birthClk.Value.TotalHours) - zone / 24.0, out nm, out age);
                birthMoonExpl = "new moon " + Ephemeris.FromJD(nm + zone / 24.0).ToString("dd.MM.yyyy HH:mm") +
                           "; at the moment of birth the Moon is " + age.ToString("0.0", Zodiac.En) +
                           " days old → " + Words.Ord(birthMoonDay) + " day";
            }
            else
                birthMoonDay = MoonDay(birth, zone, out birthMoonExpl);
            int lifeNo = Rem(nc.Total + birthMoonDay);

            // (2) The question of the event — the date of the event and, if one is written, the day of the Moon of that date
            DateTime? evDate = p.Date(Day.Key);
            // A text that was typed but cannot be parsed is an error. Only an empty field falls
            // back to today, so a typo never turns silently into today's date.
            if (evDate == null && p.Text(Day.Key).Length > 0)
                throw new NeedInput("Could not read the date in the field “" + Day.Label + "”. Write DD.MM.YYYY, for example 07.01.1943.");
            string moonRaw = p.Text(Moon.Key);
            int moonDay = 0;
            string eventMoonExpl = null;
            // Any kind other than life and death forces the event question. For kind 0 it is asked
            // only if an event date or a Moon day was entered.
            bool eventAsked = kindNo > 0 || evDate != null || moonRaw.Length > 0;
            if (eventAsked)
            {
                if (moonRaw.Length > 0)
                {
                    // A Moon day typed by hand wins over the event date. The date is then used
                    // only for nothing else in the count.
                    if (!int.TryParse(moonRaw, out moonDay) || moonDay < 1 || moonDay > 30)
                        throw new NeedInput("In the field “" + Moon.Label + "” write the number of the day from the new moon: 1…30 " +
                                            "(or leave it empty — it will be counted from the date).");
                    eventMoonExpl = "day of the Moon entered by hand: " + Words.Ord(moonDay);
                }
                else
                {
                    // No event date means today is taken, by the machine's local date.
                    moonDay = MoonDay(evDate ?? DateTime.Today, zone, out eventMoonExpl);
                    if (evDate == null) eventMoonExpl += "\n  (no date given — the day of the question, today, is taken)";
                }
            }
            // evNo stays 0 when no event is asked. 0 is in no belt, so every use of evNo below is
            // guarded by eventAsked.
            int evNo = eventAsked ? Rem(nc.Total + moonDay) : 0;

            // for a dispute — the opponent, for a marriage — the second partner
            NameCount nc2 = null;
            int evNo2 = 0;
            string words2 = p.Text(Field.Name2.Key);
            // The second name is counted only for a dispute or a marriage. For a marriage it is
            // optional, so a marriage without a second name gives only the single reading.
            if ((dispute || marriage) && words2.Length > 0)
            {
                // The second name uses the same firstOnly form as the inquirer, so the two totals
                // are comparable.
                nc2 = Count(words2, firstOnly, Field.Name2.Label);
                // If no event is asked, moonDay would be 0, but dispute and marriage both have
                // kindNo > 0, so eventAsked is always true here.
                evNo2 = Rem(nc2.Total + moonDay);                    // the same day of the Moon as that of the event
            }
            // A dispute needs both sides. A marriage without the second partner is allowed and
            // shows no verdict.
            if (dispute && nc2 == null)
                throw new NeedInput("For a dispute of two, write the opponent’s name in the field “" + Field.Name2.Label + "”.");

            // ---------------------------- the page ----------------------------
            var r = new Reading();
            var tiles = new List<Tile>();
            tiles.Add(new Tile("Name number", nc.Total.ToString(), firstOnly ? "first name only" : "name and surname"));
            tiles.Add(new Tile("Life by birth", lifeNo.ToString(), BeltName[BeltOf(lifeNo)] + " · " + Words.Ord(birthMoonDay) + " day of the Moon"));
            if (eventAsked)
                tiles.Add(new Tile(kindNo == 0 ? "Death" : "Question: " + Kinds[kindNo], evNo.ToString(), BeltName[BeltOf(evNo)] + " · " + Words.Ord(moonDay) + " day of the Moon"));
            if (nc2 != null) tiles.Add(new Tile(dispute ? "Opponent" : "Second", evNo2.ToString(), BeltName[BeltOf(evNo2)]));
            r.Tiles(tiles.ToArray());

            // Marks may share a number. DrawSphere then stacks them as concentric discs in this
            // order: birth innermost, then event, then the second person.
            var marks = new List<Mark> { new Mark(lifeNo, "birth", Schemes.Gold) };
            if (eventAsked) marks.Add(new Mark(evNo, kindNo == 0 ? "death" : Kinds[kindNo], Schemes.Rose));
            if (nc2 != null) marks.Add(new Mark(evNo2, dispute ? "opponent" : "second", Schemes.Azure));
            r.Portrait("Sphere of Petosiris", () => DrawSphere(marks));

            var calc = new StringBuilder();
            calc.AppendLine("Count: " + nc.Table);
            if (nc.Note != null) calc.AppendLine(nc.Note);
            for (int k = 0; k < nc.Words.Count; k++)
            {
                calc.AppendLine(nc.Words[k]);
                calc.AppendLine("  " + nc.Lines[k]);
                calc.AppendLine("  sum " + nc.Sums[k]);
            }
            if (nc.Sums.Count > 1) calc.AppendLine("Full name: " + string.Join(" + ", nc.Sums) + " = " + nc.Total);
            calc.AppendLine();
            calc.AppendLine("Question of life (by the day of birth " + birth.ToString("dd.MM.yyyy") + "):");
            calc.AppendLine("  " + birthMoonExpl);
            AppendDivision(calc, nc.Total, birthMoonDay, lifeNo);
            if (eventAsked)
            {
                calc.AppendLine();
                calc.AppendLine((kindNo == 0 ? "Question of death" : "Question: " + Kinds[kindNo]) + " (" + DayWord[kindNo] + "):");
                calc.AppendLine("  " + eventMoonExpl);
                AppendDivision(calc, nc.Total, moonDay, evNo);
            }
            if (nc2 != null)
            {
                calc.AppendLine();
                calc.AppendLine((dispute ? "Opponent" : "Second") + ": " + string.Join(" ", nc2.Words) +
                                (nc2.Note != null ? " (" + nc2.Note + ")" : ""));
                for (int k = 0; k < nc2.Words.Count; k++)
                    calc.AppendLine("  " + nc2.Words[k] + ": " + nc2.Lines[k] + " → " + nc2.Sums[k]);
                calc.AppendLine("  the same day of the Moon:");
                AppendDivision(calc, nc2.Total, moonDay, evNo2);
            }
            // The comparison repeats the division with the other name form on the same two Moon
            // days, without a new Moon computation.
            if (otherNc.Total != nc.Total)
            {
                calc.AppendLine();
                calc.AppendLine("For comparison — " + (firstOnly ? "first name with surname" : "first name only") + " (" + otherNc.Total + "):");
                int otherLife = Rem(otherNc.Total + birthMoonDay);
                calc.AppendLine("  by the day of birth " + otherNc.Total + " + " + birthMoonDay + " = " + (otherNc.Total + birthMoonDay) + " → " + otherLife + " — " + BeltName[BeltOf(otherLife)]);
                if (eventAsked)
                {
                    int otherEv = Rem(otherNc.Total + moonDay);
                    calc.AppendLine("  by the day of the event " + otherNc.Total + " + " + moonDay + " = " + (otherNc.Total + moonDay) + " → " + otherEv + " — " + BeltName[BeltOf(otherEv)]);
                }
            }
            calc.AppendLine("New moon times — " + place);
            calc.AppendLine("(from the shared fields “" + Field.Lon.Label + "” and “" + Field.Zone.Label + "”)");
            r.Calc("Calculation", calc.ToString().TrimEnd());

            if (nc2 != null)
            {
                // The verdicts compare the event numbers of both people (same Moon day), not the
                // birth numbers.
                r.Note(dispute ? DisputeVerdict(evNo, evNo2) : MarriageVerdict(evNo, evNo2));
                r.Visual("Ladder of belts", () => DrawLadder(evNo, evNo2, dispute ? "inquirer" : "first", dispute ? "opponent" : "second"));
                if (dispute)
                {
                    // the outcome — which belt stands against which
                    string outc = BeltRoman[BeltOf(evNo)] + " against " + BeltRoman[BeltOf(evNo2)];
                    r.Head("Outcome of the dispute", outc + ": " + BeltName[BeltOf(evNo)] + " (" + evNo + ") against " + BeltName[BeltOf(evNo2)] + " (" + evNo2 + ")");
                    r.Card(book.Entry("The Thirty-Six Outcomes of a Dispute", outc), Tone.Rose, "Outcome: " + outc);
                }
            }

            // For life and death the birth reading comes first. For every other kind it is placed
            // after the event cards (see below).
            if (kindNo == 0)
                LifeBlock(r, book, lifeNo, birthMoonDay);
            if (eventAsked)
            {
                int belt = BeltOf(evNo);
                r.Head(kindNo == 0 ? "Question of death — number " + evNo : "Question: " + Kinds[kindNo] + " — number " + evNo,
                       (Life(evNo) ? "upper half — Life" : "lower half — Death") + ", belt " + BeltRoman[belt] + " — " + BeltName[belt]);
                // The belt's section card is gold in the upper half and rose in the lower.
                r.Card(BeltName[belt], book.Section(BeltRoman[belt] + ". " + BeltName[belt]), Life(evNo) ? Tone.Gold : Tone.Rose);
                if (kindNo > 0)
                    r.Card(book.Entry(BeltRoman[belt] + ". " + BeltName[belt], KindTerm[kindNo]), Tone.Azure,
                       BeltName[belt] + " — " + KindTerm[kindNo].ToLower());
                r.Card(book.Entry("The Twenty-Nine Numbers", evNo.ToString()), Tone.Gold, "Number " + evNo + " — " + BeltName[belt]);
                if (kindNo > 0)
                {
                    r.Card(KindTerm[kindNo] + " — number " + evNo + " in the complete readings",
                           Strip(WestLetters.DefOf(book, "The Twenty-Nine Numbers by Kind of Question", evNo.ToString(), KindLead[kindNo])), Tone.Azure);
                }
                r.Card(book.Entry("The Thirty Days of the Moon", Words.Ord(moonDay) + " day"), Tone.Azure,
                       "Day of the Moon of the question: " + Words.Ord(moonDay));
                if (nc2 != null)
                {
                    int belt2 = BeltOf(evNo2);
                    string who = dispute ? "Opponent" : "Second";
                    r.Head(who + " — number " + evNo2, (Life(evNo2) ? "Life" : "Death") + ", belt " + BeltRoman[belt2] + " — " + BeltName[belt2]);
                    // This branch runs only for a dispute or a marriage, so kindNo is 2 or 4 and
                    // KindTerm is never null.
                    r.Card(book.Entry(BeltRoman[belt2] + ". " + BeltName[belt2], KindTerm[kindNo]), Tone.Azure,
                           who + ": " + BeltName[belt2] + " — " + KindTerm[kindNo].ToLower());
                    r.Card(book.Entry("The Twenty-Nine Numbers", evNo2.ToString()), Tone.Azure, who + ": number " + evNo2);
                    r.Card(who + ": " + KindTerm[kindNo].ToLower() + " — number " + evNo2 + " in the complete readings",
                           Strip(WestLetters.DefOf(book, "The Twenty-Nine Numbers by Kind of Question", evNo2.ToString(), KindLead[kindNo])), Tone.Azure);
                }
            }
            if (kindNo != 0)
                LifeBlock(r, book, lifeNo, birthMoonDay);
            return r;
        }

        // the question of the person as they are at the moment of birth, by the name and the day of birth
        static void LifeBlock(Reading r, Book book, int lifeNo, int birthDay)
        {
            int belt = BeltOf(lifeNo);
            r.Head("Question of life — number " + lifeNo, "by the day of birth: " + (Life(lifeNo) ? "upper half — Life" : "lower half — Death") + ", belt " + BeltRoman[belt] + " — " + BeltName[belt]);
            r.Card(BeltName[belt], book.Section(BeltRoman[belt] + ". " + BeltName[belt]), Life(lifeNo) ? Tone.Gold : Tone.Rose);
            // The birth reading uses the "Child" entry of its belt, the book's reading of fate
            // from birth.
            r.Card(book.Entry(BeltRoman[belt] + ". " + BeltName[belt], "Child"), Tone.Azure, BeltName[belt] + " — on fate (by the name and the day of birth)");
            r.Card(book.Entry("The Twenty-Nine Numbers", lifeNo.ToString()), Tone.Gold, "Number " + lifeNo + " — " + BeltName[belt]);
            r.Card(book.Entry("The Thirty Days of the Moon", Words.Ord(birthDay) + " day"), Tone.Azure,
                   "Day of the Moon of birth: " + Words.Ord(birthDay));
            r.Head("Number " + lifeNo + " by kind of question", "complete readings: how the birth number comes true in illness, dispute, journey, marriage, venture, lost item and for children");
            var defs = WestLetters.DefsOf(book, "The Twenty-Nine Numbers by Kind of Question", lifeNo.ToString());
            foreach (string lead in AllLeads)
            {
                // A lead missing from the book leaves def null. Strip passes null through, so the
                // card gets empty text rather than failing.
                string def = defs.FirstOrDefault(x => Book.Starts(x, lead));
                r.Card(lead.TrimEnd('.') + " — number " + lifeNo, Strip(def), Tone.Azure);
            }
        }

        static string Strip(string def)
        {
            if (def == null) return null;
            int i = def.IndexOf(". ", StringComparison.Ordinal);
            // This drops a short leading label ending in ". " (the index must be under 12), e.g.
            // "Illness. text" becomes "text". A ". " found later is left alone, so text that
            // merely contains a sentence is not cut.
            return i > 0 && i < 12 ? def.Substring(i + 2) : def;
        }

        static void AppendDivision(StringBuilder calc, int name, int day, int rem)
        {
            int sum = name + day;
            calc.AppendLine("  " + name + " + " + day + " = " + sum);
            // Below 29 the sum is its own remainder. A sum of exactly 29 takes the division
            // branch: 29 : 29 = 1, remainder 0, shown as 29.
            if (sum < 29)
                calc.AppendLine("  the sum is less than 29 — it is itself the remainder: " + sum);
            else
            {
                // r2 is recomputed here only for display. The belt line below uses rem as passed
                // in, which Rem has already moved from 0 to 29.
                int q = sum / 29, r2 = sum - 29 * q;
                calc.AppendLine("  " + sum + " : 29 = " + q + ", remainder " + sum + " − 29 × " + q + " = " + sum + " − " + (29 * q) + " = " + r2 +
                                (r2 == 0 ? " → a zero remainder counts as 29" : ""));
            }
            int belt = BeltOf(rem);
            calc.AppendLine("  Remainder " + rem + " → " + (Life(rem) ? "upper" : "lower") + " half, belt " + BeltRoman[belt] + " → " + BeltName[belt].ToUpper());
        }

        // (3) The dispute of two — the upper half wins over the lower; within one half the belt decides.
        static string DisputeVerdict(int a, int b)
        {
            // Equal numbers are handled first, so the tie-breaking "a < b" below never needs to
            // handle equality.
            if (a == b) return "Both received the same number " + a + ": the dispute will end in peace or stay unresolved — neither will win.";
            bool up1 = Life(a), up2 = Life(b);
            int b1 = BeltOf(a), b2 = BeltOf(b);
            // The smaller belt index is the higher belt. In the lower half, the same rule picks
            // Lesser Death over Great Death, the "lighter" loss.
            bool first = b1 < b2 || (b1 == b2 && a < b);      // the higher belt, or in one belt the smaller number
            if (up1 && !up2) return "The inquirer is in the upper half (" + a + "), the opponent in the lower (" + b + "): the one above wins — the inquirer.";
            if (!up1 && up2) return "The inquirer is in the lower half (" + a + "), the opponent in the upper (" + b + "): the one above wins — the opponent.";
            if (up1)
                return b1 == b2 ? "Both are in the same belt — " + BeltName[b1] + ": the smaller number wins — " + (first ? "the inquirer (" + a + ")" : "the opponent (" + b + ")") + "."
                                : "Both are in the upper half: the one whose belt is higher wins — " + (first ? "the inquirer (" + BeltName[b1] + ")" : "the opponent (" + BeltName[b2] + ")") + ".";
            return b1 == b2 ? "Both are in the lower half, in the same belt — " + BeltName[b1] + ": both suffer loss; the smaller number loses less — " + (first ? "the inquirer (" + a + ")" : "the opponent (" + b + ")") + "."
                            : "Both are in the lower half: the dispute profits neither; the one whose belt is lighter loses less — " + (first ? "the inquirer (" + BeltName[b1] + ")" : "the opponent (" + BeltName[b2] + ")") + ".";
        }

        // (4) A marriage — both above: a happy union; one above and one below: the lower one suffers; both below: a hard marriage.
        static string MarriageVerdict(int a, int b)
        {
            bool up1 = Life(a), up2 = Life(b);
            int b1 = BeltOf(a), b2 = BeltOf(b);
            // In the upper half, b1 < b2 means the first partner's belt is higher, e.g. Great Life
            // (0) is above Lesser Life (2).
            if (up1 && up2) return "Both are in the upper half (" + a + " and " + b + "): the union is happy; the head of the house will be " + (b1 == b2 ? "neither — the belts are equal (" + BeltName[b1] + ")" : "the one whose belt is higher — the " + (b1 < b2 ? "first" : "second")) + ".";
            if (up1 != up2) return "One is in the upper half, the other in the lower (" + a + " and " + b + "): the house will have a master and a subordinate, and the one below — the " + (up1 ? "second" : "first") + " — will suffer.";
            return "Both are in the lower half (" + a + " and " + b + "): the marriage is hard for both and is better not made.";
        }

        // ============================================================ the Sphere of Petosiris
        // The upper half of the sphere is Life, the lower half is Death; each half holds three belts of numbers,
        // with the horizon between them, the Sun on the left and the Moon on the right.
        static FrameworkElement DrawSphere(List<Mark> marks)
        {
            // The legend of belts takes 3 rows × 30 starting at legendTop. Then there is a 16 gap, and
            // 30 per mark for the reading legend, so the canvas height grows with marks.Count.
            double legendTop = 664, height = legendTop + 90 + 16 + marks.Count * 30 + 10;
            var cv = Schemes.New(660, height);
            double cx = 330, cy = 326, r = 268;
            WestLetters.Halo(cv, cx, cy, r + 40, Schemes.Gold, 32);

            // the upper half (Life) and the lower half (Death)
            HalfDisk(cv, cx, cy, r, true, WestLetters.A(38, Schemes.Gold));
            HalfDisk(cv, cx, cy, r, false, Color.FromArgb(112, 4, 5, 22));

            // These are fractions of r measured from the horizon. Each parallel's half-width is
            // r·√(1−lat²), so it ends on the circle: at 0.36 it is ≈0.933r.
            double[] gateLat = { 0.36, 0.70 };      // the heights of the parallels, as parts of the radius
            // The belts mirror each other across the horizon. Index 0/5 sit outermost at 0.80r and
            // index 2/3 sit near the horizon at 0.18r.
            double[] beltArc = { .80, .53, .18, .18, .53, .80 };   // the heights of the belts, as parts of the radius

            // the parallels, above and below the horizon
            foreach (double lat in gateLat)
                foreach (int sgn in new[] { -1, 1 })
                {
                    double gy = cy + sgn * lat * r;
                    double half = r * Math.Sqrt(1 - lat * lat);
                    Schemes.Line(cv, cx - half, gy, cx + half, gy, WestLetters.A(144, Schemes.Gold));
                }
            Schemes.Ring(cv, cx, cy, r, WestLetters.A(208, Schemes.Gold), 2);
            Schemes.Ring(cv, cx, cy, r + 12, WestLetters.A(96, Schemes.Gold), 0.8);

            // 29 points around the rim, one for each number
            for (int k = 0; k < 29; k++)
            {
                // The rim points are evenly spaced at 360/29 ≈ 12.41° apart. They are decorative
                // and not tied to the positions of the numbers.
                var p = WestLetters.At(cx, cy, r + 6, k * 360.0 / 29);
                cv.Children.Add(new Ellipse { Width = 3.4, Height = 3.4, Fill = new SolidColorBrush(WestLetters.A(176, Schemes.Gold)) });
                Canvas.SetLeft(cv.Children[cv.Children.Count - 1], p.X - 1.7);
                Canvas.SetTop(cv.Children[cv.Children.Count - 1], p.Y - 1.7);
            }

            // the horizon, the Sun and the Moon, and the names of the two halves
            Schemes.Line(cv, cx - r - 2, cy, cx + r + 2, cy, WestLetters.Red, 2.6);
            WestLetters.Mid(cv, cx - r - 30, cy, "☉", 26, Schemes.Gold);
            WestLetters.Mid(cv, cx + r + 30, cy, "☽", 26, Schemes.Azure);
            WestLetters.Mid(cv, cx, 24, "LIFE", 24, Schemes.Gold, true);
            WestLetters.Mid(cv, cx, cy + r + 34, "DEATH", 24, Schemes.Rose, true);

            // the belts and the places of their numbers
            var pos = new Dictionary<int, Point>();
            for (int belt = 0; belt < 6; belt++)
            {
                int sgn = belt < 3 ? -1 : 1;        // the first three belts are above the horizon
                double lat = beltArc[belt];
                double gy = cy + sgn * lat * r;     // the row of the belt
                // Belt 0 uses arc 0.86, so the half-width is r·√(1−0.7396) ≈ 0.51r ≈ 137. The 0.05
                // floor only guards arcs near 1.
                double arc = beltArc[belt] + 0.06;  // a little further out, to keep the row inside the circle
                double half = r * Math.Sqrt(Math.Max(0.05, 1 - arc * arc));
                // 44 px are kept free at each end for the Roman numeral at the left and for the
                // disc radius.
                double range = half - 44;
                var nums = BeltNumbers[belt];
                int n = nums.Length;
                // The spacing is capped at 62 px. For belt 0 (7 numbers), range ≈ 93, so 2·93/6 ≈
                // 31 px. A single number would sit at cx.
                double step = n == 1 ? 0 : Math.Min(62, 2 * range / (n - 1));
                double start = cx - step * (n - 1) / 2;
                for (int k = 0; k < n; k++) pos[nums[k]] = new Point(start + k * step, gy);
                var c = belt < 3 ? Schemes.Gold : Schemes.Rose;
                WestLetters.Mid(cv, cx - half + 16, gy, BeltRoman[belt], 15, WestLetters.A(176, c), true);
            }
            // the legend of the belts
            for (int belt = 0; belt < 6; belt++)
            {
                double x1 = belt < 3 ? 40 : 350, y1 = legendTop + (belt % 3) * 30;
                var c = belt < 3 ? Schemes.Gold : Schemes.Rose;
                // Mid is placed at x 0 and then moved by SetLeft, so x1 is the element's left edge
                // rather than its centre.
                Canvas.SetLeft(WestLetters.Mid(cv, 0, y1, BeltRoman[belt], 17, c, true), x1);
                Canvas.SetLeft(WestLetters.Mid(cv, 0, y1, BeltName[belt] + ": " + string.Join(" ", BeltNumbers[belt]), 16, Schemes.Ink), x1 + 36);
            }
            // the numbers — marked ones in discs (the birth, the event, the second, the opponent)
            foreach (var kv in pos)
            {
                var of = marks.Where(m => m.No == kv.Key).ToList();
                if (of.Count > 0)
                {
                    // The discs are drawn from the largest (radius 20+6j) down, so smaller discs
                    // stay visible on top. Only j == 0, the first mark, gets the highlighted
                    // style.
                    for (int j = of.Count - 1; j >= 0; j--)
                        Schemes.Disk(cv, kv.Value.X, kv.Value.Y, 20 + 6 * j, of[j].Tone, j == 0);
                    WestLetters.Mid(cv, kv.Value.X, kv.Value.Y, kv.Key.ToString(), 23, Schemes.Ink, true);
                }
                else
                {
                    var c = BeltOf(kv.Key) < 3 ? WestLetters.A(224, Schemes.Gold) : WestLetters.A(200, Schemes.Rose);
                    WestLetters.Mid(cv, kv.Value.X, kv.Value.Y, kv.Key.ToString(), 21, c);
                }
            }

            // legend of the readings
            double yL = legendTop + 90 + 16;
            foreach (var m in marks)
            {
                cv.Children.Add(new Ellipse { Width = 14, Height = 14, Fill = new SolidColorBrush(WestLetters.A(144, m.Tone)), Stroke = new SolidColorBrush(m.Tone), StrokeThickness = 1.2 });
                Canvas.SetLeft(cv.Children[cv.Children.Count - 1], 40);
                Canvas.SetTop(cv.Children[cv.Children.Count - 1], yL - 7);
                Canvas.SetLeft(WestLetters.Mid(cv, 0, yL, m.No + " — " + m.Label, 18, Schemes.Ink), 64);
                yL += 30;
            }
            return cv;
        }

        // a half-disc whose straight edge is the horizontal diameter
        static void HalfDisk(Canvas cv, double cx, double cy, double r, bool top, Color fill)
        {
            var fig = new PathFigure { StartPoint = new Point(cx - r, cy), IsClosed = true };
            fig.Segments.Add(new ArcSegment(new Point(cx + r, cy), new Size(r, r), 0,
                             false, top ? SweepDirection.Clockwise : SweepDirection.Counterclockwise, true));
            var g = new PathGeometry(); g.Figures.Add(fig);
            cv.Children.Add(new Path { Data = g, Fill = new SolidColorBrush(fill) });
        }

        // the ladder of the six belts with the two numbers marked on it
        static FrameworkElement DrawLadder(int a, int b, string la, string lb)
        {
            var cv = Schemes.New(540, 316);
            for (int k = 0; k < 6; k++)
            {
                // The lower three rows are pushed down by 8 px. Row 2 ends at 16+92+38 = 146 and
                // row 3 starts at 16+138+8 = 162, so the horizon at hy = 154 falls between them.
                double y = 16 + k * 46 + (k >= 3 ? 8 : 0);
                // Each row is moved 18 px further right to form the ladder. The tags at 290 + k·18
                // follow the same step.
                double x0 = 20 + k * 18;
                var c = k < 3 ? Schemes.Gold : Schemes.Rose;
                Schemes.Box(cv, x0, y, 250, 38, c, WestLetters.A(144, c));
                WestLetters.Mid(cv, x0 + 22, y + 19, BeltRoman[k], 13, c, true);
                Canvas.SetLeft(WestLetters.Mid(cv, 0, y + 19, BeltName[k], 14, Schemes.Ink), x0 + 46);
                double mid = y + 19;
                // When both numbers are in one belt, they are split 10 px above and below the
                // row's centre so they do not overlap.
                bool both = BeltOf(a) == k && BeltOf(b) == k;
                if (BeltOf(a) == k) Tag(cv, 290 + k * 18, both ? mid - 10 : mid, a + " — " + la, Schemes.Gold);
                if (BeltOf(b) == k) Tag(cv, 290 + k * 18, both ? mid + 10 : mid, b + " — " + lb, Schemes.Azure);
            }
            double hy = 154;
            Schemes.Line(cv, 10, hy, 530, hy, WestLetters.Red, 2);
            return cv;
        }

        static void Tag(Canvas cv, double x, double y, string s, Color tone)
        {
            cv.Children.Add(new Ellipse { Width = 12, Height = 12, Fill = new SolidColorBrush(WestLetters.A(144, tone)), Stroke = new SolidColorBrush(tone), StrokeThickness = 1.2 });
            Canvas.SetLeft(cv.Children[cv.Children.Count - 1], x);
            Canvas.SetTop(cv.Children[cv.Children.Count - 1], y - 6);
            Canvas.SetLeft(WestLetters.Mid(cv, 0, y, s, 13, tone, true), x + 18);
        }

        sealed class NameCount
        {
            public string Table, Note;
            public readonly List<string> Words = new List<string>();
            public readonly List<string> Lines = new List<string>();
            public readonly List<int> Sums = new List<int>();
            /// <summary>
            /// Total is recomputed on each read. With firstOnly it is the first word's sum only.
            /// </summary>
            public int Total { get { return Sums.Sum(); } }
        }
        sealed class Mark { public int No; public string Label; public Color Tone; public Mark(int no, string label, Color tone) { No = no; Label = label; Tone = tone; } }
    }
}
