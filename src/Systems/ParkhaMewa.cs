using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Astrograph.Controls;
using Astrograph.Core;
using static Astrograph.Core.China;
using static Astrograph.Controls.Schemes;

namespace Astrograph.Systems
{
    /// <summary>Nine Birth Mewa · Eight Birth Parkha · Twelve Animals — the Tibetan system of mewa and parkha, counted by Tibetan (Phugpa) years and the sixty-year rabjung cycle.</summary>
    public sealed class ParkhaMewa : NumSystem
    {
        public override int BookNo { get { return 29; } }
        public override string Name { get { return "Parkha and Mewa"; } }
        public override string Icon { get { return "\uE80A"; } }
        public override Field[] Fields { get { return new[] { Field.Date, Field.Sex, MotherYear, Field.Target }; } }

        static readonly Field MotherYear = new Field("pm.mother", "Mother: year of birth", "1822", "the mother’s year (or date DD.MM.YYYY) of birth; empty — the birth parkha is not found") { Width = 130 };

        // ===== Twelve Animals, elements, attributes =====
        static readonly string[] Elem = { "wood", "fire", "earth", "iron", "water" };
        static readonly string[] ElemAdjM = { "Wood", "Fire", "Earth", "Iron", "Water" };
        static readonly string[] ElemAdjF = { "Wood", "Fire", "Earth", "Iron", "Water" };
        static readonly Color[] ElemTone = {
            Color.FromRgb(111, 214, 154), Color.FromRgb(255, 138, 106), Color.FromRgb(242, 201, 107),
            Color.FromRgb(228, 230, 244), Color.FromRgb(143, 184, 255) };

        static readonly string[] Animal = { "Mouse", "Ox", "Tiger", "Hare", "Dragon", "Snake", "Horse", "Sheep",
            "Monkey", "Bird", "Dog", "Pig" };
        static readonly bool[] AnimalMasc = { false, true, true, true, true, false, false, false, false, false, false, false };
        static readonly string[] AnimalSide = { "north", "north-east", "north-east", "east", "south-east", "south-east",
            "south", "south-west", "south-west", "west", "north-west", "north-west" };

        /// <summary>The sog of every animal — its main element.</summary>
        static readonly int[] Sog = { 4, 2, 0, 0, 2, 1, 1, 2, 3, 3, 2, 4 };
        /// <summary>La of every animal — the «mother» of its element.</summary>
        static readonly int[] La = { 3, 1, 4, 4, 1, 0, 0, 1, 2, 2, 1, 3 };
        /// <summary>Lungta of every animal, by the animal trine.</summary>
        static readonly int[] Lungta = { 0, 4, 3, 1, 0, 4, 3, 1, 0, 4, 3, 1 };
        /// <summary>The key year of every animal in the sixty-year cycle, for the luck mewa.</summary>
        static readonly int[] LuckKey = { 50, 59, 56, 53, 50, 59, 56, 53, 50, 59, 56, 53 };

        // ===== Lu — the element of a year in the sixty-year cycle (the 纳音 of the Nayin system) =====
        /// <summary>The element of each pair of years of the sixty.</summary>
        static readonly int[] LuElem = {
            3,1,0,2,3,1,4,2,3,0,4,2,1,0,4,3,1,0,2,3,1,4,2,3,0,4,2,1,0,4 };
        /// <summary>The Nayin name of each pair of years of the sixty.</summary>
        static readonly string[] LuName = { "海中金", "炉中火", "大林木", "路旁土", "剑锋金", "山头火",
            "涧下水", "城头土", "白蜡金", "杨柳木", "泉中水", "屋上土", "霹雳火", "松柏木", "长流水", "沙中金",
            "山下火", "平地木", "壁上土", "金箔金", "覆灯火", "天河水", "大驿土", "钗钏金", "桑柘木", "大溪水",
            "沙中土", "天上火", "石榴木", "大海水" };

        // ===== mewa 1..9 =====
        /// <summary>The colour of a mewa number (1..9; 0 — a gap).</summary>
        static readonly string[] MewaColor = { "", "white", "black", "blue", "green", "yellow", "white", "red", "white", "maroon" };
        /// <summary>The element of a mewa number (index 0 — a gap).</summary>
        static readonly int[] MewaElem = { -1, 3, 4, 4, 0, 2, 3, 1, 3, 1 };     // 1 white metal, 2 black water, 3,4 blue/green wood, 5 yellow earth, 6 white metal, 7 red fire, 8 white metal, 9 maroon fire
        static readonly string[] MewaSide = { "", "north", "south-west", "east", "south-east", "centre", "north-west", "west", "north-east", "south" };
        static readonly Color[] MewaTone = {
            Colors.Transparent,
            Color.FromRgb(244, 244, 250),   // 1 white (metal)
            Color.FromRgb(48, 48, 68),      // 2 black (water)
            Color.FromRgb(74, 123, 255),    // 3 blue (wood)
            Color.FromRgb(76, 195, 138),    // 4 green (wood)
            Color.FromRgb(242, 211, 91),    // 5 yellow (earth)
            Color.FromRgb(244, 244, 250),   // 6 white (metal)
            Color.FromRgb(255, 90, 90),     // 7 red (fire)
            Color.FromRgb(244, 244, 250),   // 8 white (metal)
            Color.FromRgb(176, 48, 88) };   // 9 maroon (fire)

        /// <summary>The cells of the age mewa in the birth square and their corrections, for men and for women, by (age − 1) mod 9.</summary>
        static readonly string[] CellMen = { "C", "E", "SE", "S", "SW", "W", "NW", "N", "NE" };   // centre, east, south-east, south, south-west, west, north-west, north, north-east
        static readonly int[]    CorrMen = { 0, -2, -1, 4, -3, 2, 1, -4, 3 };
        static readonly string[] CellWomen = { "C", "E", "NE", "N", "NW", "W", "SW", "S", "SE" };     // centre, east, north-east, north, north-west, west, south-west, south, south-east
        static readonly int[]    CorrWomen = { 0, -2, 3, -4, 1, 2, -3, 4, -1 };
        static readonly string[] CellWord = { "centre", "east", "south-east", "south", "south-west", "west", "north-west", "north", "north-east" };

        /// <summary>The Lo-shu layout of the 3×3 grid, south at the top: top row SE, S, SW.</summary>
        static readonly string[] Layout = { "SE", "S", "SW", "E", "C", "W", "NE", "N", "NW" };   // cell directions of Layout[0..8]
        static readonly int[]    LoShu  = { 4, 9, 2, 3, 5, 7, 8, 1, 6 };

        // ===== parkha 1..8 — the eight trigrams =====
        static readonly string[] Parkha = { "Li", "Khon", "Dha", "Khen", "Kham", "Gin", "Zin", "Zon" };
        static readonly string[] Trigram = { "☲", "☷", "☱", "☰", "☵", "☶", "☳", "☴" };
        static readonly string[] TrigramHan = { "离", "坤", "兑", "乾", "坎", "艮", "震", "巽" };
        static readonly string[] ParkhaElem = { "fire", "earth", "iron (lake)", "iron (heaven)", "water", "earth (mountain)", "wood (thunder)", "wood (wind)" };
        static readonly string[] ParkhaSide = { "south", "south-west", "west", "north-west", "north", "north-east", "east", "south-east" };
        static readonly string[] ParkhaKin  = { "middle daughter", "mother", "youngest daughter", "father", "middle son", "youngest son", "eldest son", "eldest daughter" };
        /// <summary>The order of counting the parkha from Kham.</summary>
        static readonly int[] WomenOrder = { 4, 3, 2, 1, 0, 7, 6, 5 };              // Kham, Khen, Dha, Khon, Li, Zon, Zin, Gin

        // ===== the eight mutual relations of parkha =====
        static readonly string[] Rel = { "Sog-tso", "Nam-men", "Pal-kye", "Cha-lon", "Nyo-pa", "Lu-che", "Dre-nga", "Du-cho" };
        static readonly string[] RelMeaning = { "support of life", "heavenly medicine", "birth of glory", "message of luck", "harm", "cutting of the body", "five demons", "demon that cuts off life" };
        /// <summary>[birth parkha][annual parkha] — the relation; rows and columns in the order of Parkha.</summary>
        static readonly int[,] RelTable = {
            { 3,5,6,7,2,4,0,1 },   // Li
            { 5,3,1,2,7,0,4,6 },   // Khon
            { 6,1,3,0,4,2,7,5 },   // Dha
            { 7,2,0,3,5,1,6,4 },   // Khen
            { 2,7,4,5,3,6,1,0 },   // Kham
            { 4,0,2,1,6,3,5,7 },   // Gin
            { 0,4,7,6,1,5,3,2 },   // Zin
            { 1,6,5,4,0,7,2,3 } }; // Zon

        // ===== the Tibetan calendar (Phugpa) =====
        static readonly int[] MoonTab = { 0, 5, 10, 15, 19, 22, 24, 25 };
        static readonly int[] SunTab = { 0, 6, 10, 11 };

        #region body

        public override Reading Compute(Profile p)
        {
            DateTime bd = p.NeedDate(Field.Date);
            if (bd.Year < 1100 || bd.Year > 2900) throw new NeedInput("The Tibetan count of years runs from 1027; give a date of birth between 1100 and 2900.");
            bool male = p.Male;
            DateTime td = p.TargetDate();
            Book bk = Book;

            int by = TibetanYear(bd), losarBy = LosarJdn(bd.Year);       // the year of birth
            int yy = TibetanYear(td);                                     // the year for the target date
            int age = yy - by + 1;                          // the Tibetan age: the birth year counts as 1
            if (age < 1) throw new NeedInput("The date in the field “" + Field.Target.Label + "” is earlier than the birth: the annual mewa and parkha are counted from the year of birth.");

            int bBr = Branch(by), bStem = Stem(by);
            int bPh = StemPhase(bStem);
            // The count starts in 1027, and the date check above ensures by ≥ 1099, so the integer
            // division never works on a negative number. For 1987 the result is (960 / 60) + 1 =
            // 17 and (960 % 60) + 1 = 1.
            int rj = (by - 1027) / 60 + 1, rjYear = (by - 1027) % 60 + 1;

            // ===== the mewa of the year of birth, the birth square =====
            int mewa = MewaOfYear(by);
            int[] square = new int[9];
            // Each cell is the Lo-shu number shifted so that the birth mewa sits in the centre,
            // where Lo-shu has 5. With mewa 1 the centre comes out as W9(5 + 1 − 5) = 1, and the
            // top-left cell as W9(4 + 1 − 5) = 9.
            for (int i = 0; i < 9; i++) square[i] = W9(LoShu[i] + mewa - 5);
            // Life mewa is the birth mewa moved back three places in 1..9, and power mewa is it
            // moved forward three. With mewa 2, life is W9(−1) = 8 and power is 5.
            int lifeMewa = W9(mewa - 3), powerMewa = W9(mewa + 3);

            // ===== luck mewa — the key year of the sixty-year cycle =====
            int baseY = 1027 + 60 * (rj - 1);
            // This is the first year at or after the rabjung start whose place in the sixty
            // matches the animal's key year. Mod keeps the result in baseY..baseY+59, even when
            // the key year comes before the start's own place.
            int key = baseY + Mod(LuckKey[bBr] - Cycle60(baseY), 60);
            int keyMewa = MewaOfYear(key), keyLife = W9(keyMewa - 3);
            int[] ownForces = Forces(by);

            // ===== the digit check of the year of birth =====
            int dSum = DigitRoot(by);                       // the digit sum of the number of the year
            // This only feeds the "Chinese check" line in the calculation and never changes the
            // mewa. With 1993 the digit root is 4, so 11 − 4 = 7. With a root of 1, 11 − 1 = 10
            // becomes 1.
            int mewaChk = 11 - dSum; if (mewaChk > 9) mewaChk -= 9;   // 11 − n = the check of the mewa of the year of birth

            // ===== the birth parkha from the mother's Tibetan age =====
            int birthParkha = -1, motherY = 0, motherAge = 0;
            bool motherMonths = false;
            string motherTxt = p.Text(MotherYear.Key);
            if (motherTxt.Length > 0)
            {
                DateTime md;
                string[] fmts = { "d.M.yyyy", "dd.MM.yyyy" };
                if (DateTime.TryParseExact(motherTxt, fmts, CultureInfo.InvariantCulture, DateTimeStyles.None, out md))
                    motherY = TibetanYear(md);
                else if (int.TryParse(motherTxt, out motherY) && motherY > 1000 && motherY < 3000)
                    motherMonths = true;                  // only the year — the day is unknown
                else throw new NeedInput("Could not read the field “" + MotherYear.Label + "”. Write a year (1822) or a date DD.MM.YYYY; leave it empty to go without the birth parkha.");
                // Both the mother's year and by are Tibetan years, so the birth year of the mother
                // counts as age 1.
                motherAge = by - motherY + 1;              // the mother's Tibetan age in the year of birth
                if (motherAge < 8 || motherAge > 80)
                    throw new NeedInput("The mother’s age in the year of birth comes out as " + motherAge + " — check the mother’s year of birth.");
                // A mother's age of 1 picks Kham, the first entry of WomenOrder, and the count
                // repeats every 8. Age 30 gives (29 % 8) = 5, which is Zon. The range check above
                // keeps the index non-negative.
                birthParkha = WomenOrder[(motherAge - 1) % 8];
            }
            // the annual mewa and the annual parkha
            int ym = MewaOfYear(yy);
            int ageCell = (age - 1) % 9;
            // ageCell repeats every nine years, so the age mewa equals the birth mewa whenever age ≡ 1
            // (mod 9). That case is the second trigger for the year-of-obstacle card below.
            int effMewa = W9(mewa + (male ? CorrMen[ageCell] : CorrWomen[ageCell]));   // the mewa of the age
            int annual = AnnualParkha(age, male);
            // A value of −1 means the birth parkha is unknown. Every later use of rel or
            // birthParkha is guarded by a check for ≥ 0.
            int rel = birthParkha >= 0 ? RelTable[birthParkha, annual] : -1;

            // ===== the animal of the year, its relation, the year of obstacle =====
            int yBr = Branch(yy);
            int[] yearForces = Forces(yy);
            string anim = AnimalRelation(bBr, yBr);
            bool obstacle = yBr == bBr;

            List<int> doneForces;

            // ===== the reading =====

            Reading reading = new Reading();
            reading.Tiles(new Tile("Year of birth " + by,
                    Animal[bBr], (AnimalMasc[bBr] ? ElemAdjM[bPh] : ElemAdjF[bPh]).ToLower() + ", " + Sex(by) + " year, " + GanZhi(Cycle60(by))),
                new Tile("Birth mewa", mewa.ToString(), MewaColor[mewa] + ", " + Elem[MewaElem[mewa]] + ", " + MewaSide[mewa]),
                new Tile("Birth parkha",
                    birthParkha >= 0 ? Trigram[birthParkha] + " " + Parkha[birthParkha] : "—",
                    birthParkha >= 0 ? ParkhaElem[birthParkha] + ", " + ParkhaSide[birthParkha] : "mother’s age unknown"),
                new Tile("Year " + yy + ", age " + age,
                    Trigram[annual] + " " + Parkha[annual] + " · " + effMewa,
                    (rel >= 0 ? Rel[rel] + " · " : "") + YearName(yy)));

            reading.Portrait("Tortoise: mewa, parkha and animals", () => Plate(square, mewa,
                birthParkha, annual, rel, bBr, yBr, age, male));
            reading.Note("The tortoise shell: south at the top, east on the left. In the middle is the square of the birth mewa (the cell of the age is outlined in azure), around it the eight parkha with their relation to the birth parkha, outside the twelve animals; gold is birth, azure the year for the date.");

            // ===== the calculation, step by step =====
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Birth: " + bd.ToString("dd.MM.yyyy") + "; " + (male ? "male" : "female") + ".");
            // by differs from bd.Year only when the birth date falls before that calendar year's
            // Losar.
            sb.AppendLine("Losar " + bd.Year + " (Phugpa calculation): " + FromJdn(losarBy).ToString("dd.MM.yyyy") + " → "
                + (by == bd.Year ? "the birth is already in the new year." : "birth before Losar, the year is " + by + "."));
            sb.AppendLine("Year: stem " + "甲乙丙丁戊己庚辛壬癸"[bStem] + " (" + Elem[bPh] + ", " + (bStem % 2 == 0 ? "male" : "female") + "), branch " + "子丑寅卯辰巳午未申酉戌亥"[bBr] + " → " + (YearName(by).ToUpper()) + " (" + Sex(by) + " year)");
            sb.AppendLine("  rabjung: (" + by + " − 1027) div 60 + 1 = " + rj + "; year in the cycle: (" + by + " − 1027) mod 60 + 1 = " + rjYear);
            sb.AppendLine("  (the " + Words.Ord(rj) + " rabjung began in " + baseY + ": " + YearName(baseY) + ")");
            sb.AppendLine("Birth mewa: 1 + ((1864 − " + by + ") mod 9) = " + mewa + " → " + (MewaColor[mewa].ToUpper()) + ", " + Elem[MewaElem[mewa]]);
            sb.AppendLine("  Chinese check: digit sum of " + by + " → " + dSum + "; 11 − " + dSum + (11 - dSum > 9 ? " − 9" : "") + " = " + mewaChk);
            sb.AppendLine("  body mewa = " + mewa);
            sb.AppendLine("  life mewa = " + mewa + " − 3 → " + MewaText(lifeMewa));
            sb.AppendLine("  power mewa = " + mewa + " + 3 → " + MewaText(powerMewa));
            sb.AppendLine("  luck mewa: " + Animal[bBr] + " → key " + YearName(key) + " of the same sixty-year cycle = " + key + ",");
            sb.AppendLine("    mewa of " + key + " = " + keyMewa + "; its life mewa " + keyMewa + " − 3 → " + MewaText(keyLife));
            sb.AppendLine("Five forces (" + YearName(by) + "):");
            sb.AppendLine("  sog (" + Animal[bBr] + ") — " + Elem[ownForces[1]]);
            sb.AppendLine("  la (mother of the sog) — " + Elem[ownForces[0]]);
            sb.AppendLine("  lu (" + GanZhi(Cycle60(by)) + ", " + LuName[Cycle60(by) / 2] + ") — " + Elem[ownForces[2]]);
            sb.AppendLine("  wangthang (stem " + "甲乙丙丁戊己庚辛壬癸"[bStem] + ") — " + Elem[ownForces[3]]);
            sb.AppendLine("  lungta (" + TrineText(bBr) + ") — " + Elem[ownForces[4]]);
            sb.AppendLine("Birth square (" + mewa + " in the centre; south at the top):");
            for (int r = 0; r < 3; r++) sb.AppendLine("  " + square[r * 3] + " " + square[r * 3 + 1] + " " + square[r * 3 + 2]);
            sb.AppendLine();
            if (birthParkha >= 0)
            {
                sb.AppendLine("Birth parkha: the mother was born in " + (motherMonths ? motherY + " (day unknown — counted as after Losar: " + YearName(motherY) + ")" : "the Tibetan year " + motherY + " (" + YearName(motherY) + ")") + ".");
                sb.AppendLine("  Mother’s Tibetan age in " + by + ": " + by + " − " + motherY + " + 1 = " + motherAge);
                // The text shows motherAge mod 8, but the parkha is chosen by (motherAge − 1) mod
                // 8. CountText lists the parkha that are actually called, so the chain ends on
                // birthParkha.
                sb.AppendLine("  Count from Kham against the sun: " + motherAge + " mod 8 = " + (motherAge % 8) + " → " + CountText(motherAge) + " → BIRTH PARKHA " + Parkha[birthParkha].ToUpper());
                sb.AppendLine("  (" + ParkhaElem[birthParkha] + ", " + ParkhaSide[birthParkha] + ", " + ParkhaKin[birthParkha] + ")");
                if (motherMonths)
                {
                    // Being born before Losar makes the mother a year older. Since (motherAge + 1
                    // − 1) mod 8 is motherAge % 8, the index of the alternative parkha is
                    // motherAge % 8.
                    int alt = WomenOrder[motherAge % 8];          // with a birth month before Losar — a year later
                    sb.AppendLine("  If the mother had been born before Losar " + motherY + " (" + FromJdn(LosarJdn(motherY)).ToString("dd.MM") + ": " + YearName(motherY - 1) + "), she would have been " + (motherAge + 1) + " → " + Parkha[alt] + ".");
                }
                List<string> good = new List<string>(), evil = new List<string>();
                for (int i = 0; i < 8; i++)
                {
                    int r = RelTable[birthParkha, i];
                    string seg = ParkhaSide[i] + " (" + Rel[r] + ")";
                    // Relations 0..3 in Rel are the favourable ones and 4..7 are the harmful ones.
                    // The same cut at 4 decides the card tone, the table label and the portrait
                    // colour.
                    if (r < 4) good.Add(seg); else evil.Add(seg);
                }
                sb.AppendLine("  Good directions for " + Parkha[birthParkha] + ": " + string.Join(", ", good) + ";");
                sb.AppendLine("  evil: " + string.Join(", ", evil) + ".");
            }
            else sb.AppendLine("Birth parkha: the mother’s age is unknown — judge by the annual parkha and the mewa.");
            sb.AppendLine();
            sb.AppendLine("For the date " + td.ToString("dd.MM.yyyy") + ": Losar " + td.Year + " — " + FromJdn(LosarJdn(td.Year)).ToString("dd.MM.yyyy") + " → year " + YearName(yy).ToUpper() + " (" + GanZhi(Cycle60(yy)) + ", " + Sex(yy) + "), which began with Losar on " + FromJdn(LosarJdn(yy)).ToString("dd.MM.yyyy"));
            sb.AppendLine("  Year mewa: 1 + ((1864 − " + yy + ") mod 9) = " + MewaText(ym));
            sb.AppendLine("  Tibetan age: " + yy + " − " + by + " + 1 = " + age);
            // The correction is read from the men's or the women's table by the same ageCell that picks
            // the cell. Both are indexed by (age − 1) mod 9, so the shown cell and the shown
            // correction always belong together.
            sb.AppendLine("  Age mewa: (" + age + " − 1) mod 9 = " + ageCell + " → cell “" + CellWord[CellIndex(male ? CellMen[ageCell] : CellWomen[ageCell])] + "”, correction " + Signed(male ? CorrMen[ageCell] : CorrWomen[ageCell]) + " → " + mewa + " " + ((male ? CorrMen[ageCell] : CorrWomen[ageCell]) < 0 ? "− " : "+ ") + Math.Abs(male ? CorrMen[ageCell] : CorrWomen[ageCell]) + " → " + MewaText(effMewa));
            sb.AppendLine("  Annual parkha: (" + age + " − 1) mod 8 = " + ((age - 1) % 8) + " → " + AnnualText(age, male) + (rel >= 0 ? "\n    " + Parkha[birthParkha] + " and " + Parkha[annual] + " → " + Rel[rel].ToUpper() + ", “" + RelMeaning[rel] + "”" : ""));
            sb.AppendLine("  Five forces of the year (" + Animal[yBr] + "): sog " + Elem[yearForces[1]] + ", la " + Elem[yearForces[0]] + ", lu " + LuName[Cycle60(yy) / 2] + " " + Elem[yearForces[2]] + ", wangthang " + Elem[yearForces[3]] + ", lungta " + Elem[yearForces[4]]);
            for (int i = 0; i < 5; i++)
                sb.AppendLine("    " + ForceName[i].PadRight(10) + (Elem[ownForces[i]]).PadRight(7) + "← " + Elem[yearForces[i]].PadRight(7) + ": " + Up(Relation(ownForces[i], yearForces[i])));
            sb.AppendLine("  Birth mewa " + mewa + " (" + Elem[MewaElem[mewa]] + ") and year mewa " + ym + " (" + Elem[MewaElem[ym]] + "): " + (Up(Relation(MewaElem[mewa], MewaElem[ym])))
                + "; and age mewa " + effMewa + " (" + Elem[MewaElem[effMewa]] + "): " + (Up(Relation(MewaElem[mewa], MewaElem[effMewa]))));
            sb.AppendLine("  " + Animal[bBr] + " and " + Animal[yBr] + ": " + anim + (obstacle ? " — YEAR OF OBSTACLE, ke" : ""));
            reading.Calc("Calculation", sb.ToString().TrimEnd());

            // ===== entries from the book =====
            reading.Head(YearName(by) + " with the " + Words.Ord(mewa) + " mewa", "the make-up inherited from the year and the mother");
            reading.Card(bk.Entry("Nine Birth Mewa", mewa.ToString(), null), Tone.Gold, "Birth mewa " + mewa + " · " + MewaColor[mewa] + " · " + Elem[MewaElem[mewa]] + " · " + MewaSide[mewa]);
            reading.Note(bk.Section("Nine Birth Mewa"));
            reading.Card(bk.Entry("Twelve Animals", Animal[bBr], null), Tone.Azure, Animal[bBr] + " — animal of the year of birth, sog " + Elem[Sog[bBr]]);
            if (birthParkha >= 0)
            {
                reading.Card(bk.Entry("Eight Birth Parkha", Parkha[birthParkha], null), Tone.Gold, "Birth parkha " + Trigram[birthParkha] + " " + Parkha[birthParkha] + " · " + ParkhaElem[birthParkha] + " · " + ParkhaSide[birthParkha]);
                reading.Note(bk.Section("Eight Birth Parkha"));
            }
            else reading.Card("Unknown age of the mother", Special(bk, "Unknown age of the mother"), Tone.Rose);
            if (by != bd.Year)
                reading.Card("Birth before Losar", Special(bk, "Birth before Losar"), Tone.Rose);

            reading.Head("Five Forces", "the elements of the person: la, sog, lu, wangthang, lungta");
            for (int i = 0; i < 5; i++)
                reading.Card(bk.Entry("Five Forces", ForceKey[i], null), Tone.Azure, ForceKey[i] + " — " + Elem[ownForces[i]]);

            reading.Head("Year " + yy + ": " + YearName(yy) + ", age " + age,
                "annual parkha " + Parkha[annual] + (rel >= 0 ? " (" + Rel[rel] + ")" : "")
                + " · year mewa " + ym + " · age mewa " + effMewa + " · " + anim);
            if (rel >= 0)
            {
                reading.Card(bk.Entry("Eight Relations of the Annual", Rel[rel], null), rel < 4 ? Tone.Gold : Tone.Rose,
                    "Annual parkha " + Trigram[annual] + " " + Parkha[annual] + " to " + Parkha[birthParkha] + ": " + Rel[rel] + " — “" + RelMeaning[rel] + "”");
                reading.Card(bk.Entry("Birth Parkha and Annual Parkha", "Annual " + Parkha[annual], "Birth parkha " + Parkha[birthParkha]), rel < 4 ? Tone.Gold : Tone.Rose,
                    "Birth parkha " + Parkha[birthParkha] + ", annual " + Parkha[annual]);
            }
            string r1 = Relation(MewaElem[mewa], MewaElem[ym]);
            reading.Card(bk.Entry("Birth Mewa and Year Mewa", "Year " + ym, "Birth mewa " + mewa), r1 == "enemy" ? Tone.Rose : Tone.Gold,
                "Birth mewa " + mewa + " and year mewa " + ym + " (" + MewaColor[ym] + ", " + Elem[MewaElem[ym]] + "): " + r1);
            string r2 = Relation(MewaElem[mewa], MewaElem[effMewa]);
            reading.Card(bk.Entry("Birth Mewa and Year Mewa", "Year " + effMewa, "Birth mewa " + mewa), r2 == "enemy" ? Tone.Rose : Tone.Gold,
                "Birth mewa " + mewa + " and age mewa " + effMewa + " (" + MewaColor[effMewa] + ", " + Elem[MewaElem[effMewa]] + "): " + r2);
            reading.Card("Mother, Son, Friend, Enemy", bk.Section("Mother, Son, Friend, Enemy"), Tone.Azure);
            doneForces = new List<int>();
            for (int i = 0; i < 5; i++)
            {
                // Each (own element, year element) pair is encoded as a single number in 0..24, so
                // that forces sharing a pair produce only one card, with all their names joined.
                int pairKey = ownForces[i] * 5 + yearForces[i];
                if (doneForces.Contains(pairKey)) continue;
                doneForces.Add(pairKey);
                List<string> names = new List<string>();
                // Only j ≥ i is scanned, because any earlier force with the same pair would
                // already have produced this card and been skipped by doneForces.
                for (int j = i; j < 5; j++) if (ownForces[j] * 5 + yearForces[j] == pairKey) names.Add(ForceName[j]);
                string r = Relation(ownForces[i], yearForces[i]);
                reading.Card(bk.Entry("Element of the Year and Element of a Person", "Year " + Elem[yearForces[i]], "Own element — " + Elem[ownForces[i]]),
                    r == "enemy" ? Tone.Rose : Tone.Gold,
                    string.Join(", ", names.ToArray()) + ": own element " + Elem[ownForces[i]] + ", year — " + Elem[yearForces[i]] + " · " + r);
            }
            // The book keys a pair of animals in the order of the branches, so the lower index
            // comes first whichever of the two is the birth animal.
            int pair1 = Math.Min(bBr, yBr), pair2 = Math.Max(bBr, yBr);
            reading.Card(bk.Entry("Twelve Animals in Pairs", Animal[pair1] + " — " + Animal[pair2], Animal[pair1] + " · sog"), anim == "dunzur" || anim == "shi-she" ? Tone.Rose : Tone.Joy,
                Animal[bBr] + " of birth and " + Animal[yBr] + " of the year: " + anim);
            if (yBr != bBr)
                reading.Card(bk.Entry("Twelve Animals", Animal[yBr], null), Tone.Azure, Animal[yBr] + " — animal of the year " + yy);
            if (obstacle || ageCell == 0)
                reading.Card("Year of obstacle" + (obstacle ? ": year of one’s own animal, age " + age : ": the age mewa has returned to the birth mewa"),
                    Special(bk, "Years of obstacle"), Tone.Rose);

            // ===== tables =====
            List<string[]> forces = new List<string[]>();
            for (int i = 0; i < 5; i++)
                forces.Add(new[] { ForceName[i], Elem[ownForces[i]], Elem[yearForces[i]], Relation(ownForces[i], yearForces[i]) });
            reading.Visual("Five forces: the person and the year " + yy, () => Fit(Vis.Table(
                new[] { "Force", "Own", "Year’s", "The year is" }, forces)));
            if (birthParkha >= 0)
            {
                List<string[]> sides = new List<string[]>();
                for (int i = 0; i < 8; i++)
                {
                    int r = RelTable[birthParkha, i];
                    sides.Add(new[] { ParkhaSide[i], Trigram[i] + " " + Parkha[i], Rel[r] + " — " + RelMeaning[r], r < 4 ? "good" : "evil" });
                }
                reading.Visual("Directions for the parkha " + Parkha[birthParkha], () => Fit(Vis.Table(
                    new[] { "Direction", "Parkha", "Relation", "" }, sides)));
            }
            reading.Head("Course over the years of life", "column — animal of the year, row — a twelve-year circle; in the cell the age, the age mewa (pink — years of obstacle), the year, the annual parkha and its relation to the birth parkha");
            {
                // At least eight rows of twelve years are drawn, which covers ages 1..96. More
                // rows are added when the current age goes beyond that, for example age 100 gives
                // 9 rows.
                int nrows = Math.Max(8, (age - 1) / 12 + 1);
                for (int k = 0; k < nrows; k += 4)
                {
                    // These are copied into locals so that each deferred lambda captures its own
                    // block of rows and not the loop variable k.
                    int from = k, count = Math.Min(4, nrows - k);
                    reading.Visual("Age " + (from * 12 + 1) + "–" + ((from + count) * 12), () => LifeGrid(by, bBr, mewa, male, birthParkha, age, from, count));
                }
            }
            return reading;
        }

        #endregion

        #region helpers

        /// <summary>The relation of element y to element x: equal, mother, son, friend or enemy.</summary>
        static string Relation(int x, int y)
        {
            if (x == y) return "equal";
            // Elements are ordered wood, fire, earth, iron, water, and each one gives birth to the
            // next. If y comes just before x, then y is the mother of x.
            if ((y + 1) % 5 == x) return "mother";
            if ((x + 1) % 5 == y) return "son";
            // Two steps forward is the element that x overcomes, which is called "friend" here.
            // The remaining two positions, where y overcomes x, are called "enemy".
            if ((x + 2) % 5 == y) return "friend";
            return "enemy";
        }

        /// <summary>The relation of two animals by their distance in the twelve.</summary>
        static string AnimalRelation(int a, int b)
        {
            // The distance is taken from a to b and wrapped into 0..11, so pairs at distances 3
            // and 9, or 4 and 8, fall into the same class whichever animal is first.
            int d = Mod(b - a, 12);
            if (d == 0) return "same sign";
            if (d == 4 || d == 8) return "trine";
            if (d == 6) return "dunzur";
            if (d == 3 || d == 9) return "shi-she";
            if (d == 1 || d == 11) return "neighbours";
            if (d == 2 || d == 10) return "one between";
            // Only distances 5 and 7 reach this point.
            return "even";
        }

        /// <summary>Wraps a number into 1..9.</summary>
        static int W9(int x) { return 1 + Mod(x - 1, 9); }

        /// <summary>The mewa of a Tibetan year: 1 + ((1864 − y) mod 9).</summary>
        static int MewaOfYear(int y) { return 1 + Mod(1864 - y, 9); }

        /// <summary>The annual parkha for a Tibetan age: men in the order of Parkha, women in WomenOrder.</summary>
        static int AnnualParkha(int age, bool male)
        {
            // Men walk Parkha in its own order starting from Li at age 1. Women walk WomenOrder
            // starting from Kham. Both repeat every 8 years, and age must be ≥ 1.
            return male ? (age - 1) % 8 : WomenOrder[(age - 1) % 8];
        }

        /// <summary>1..9 → a label with the colour and element of the mewa.</summary>
        static string MewaText(int n)
        {
            return n + " (" + MewaColor[n] + ", " + Elem[MewaElem[n]] + ")";
        }

        /// <summary>Upper-cases «enemy» for emphasis.</summary>
        static string Up(string s) { return s == "enemy" ? "ENEMY" : s; }

        static string Signed(int x)
        {
            return x > 0 ? "+" + x : x < 0 ? "−" + (-x) : "0";
        }

        /// <summary>
        /// The order here must match CellWord index for index, since the returned index is used to
        /// read CellWord.
        /// </summary>
        static int CellIndex(string cell) { return Array.IndexOf(new[] { "C", "E", "SE", "S", "SW", "W", "NW", "N", "NE" }, cell); }

        /// <summary>The digit root: 1993 → 1+9+9+3 = 22 → 2+2 = 4.</summary>
        static int DigitRoot(int y)
        {
            int s = y;
            // The digits are summed repeatedly until one digit remains. Only a positive year gives
            // a result in 1..9, and 0 gives 0.
            while (s > 9) { int t = 0; for (; s > 0; s /= 10) t += s % 10; s = t; }
            return s;
        }

        static string TrineText(int br)
        {
            // The branches of a trine are four apart, so br % 4 (0..3) gives the first member and
            // adding 4 and 8 gives the other two.
            int q = br % 4;
            return Animal[q] + "–" + Animal[q + 4] + "–" + Animal[q + 8];
        }

        /// <summary>The count of the mother's age from Kham: the parkha called at each step.</summary>
        static string CountText(int motherAge)
        {
            // This gives the number of steps 1..8 that land on the parkha chosen in Compute, and
            // must agree with (motherAge − 1) % 8 used there.
            int c = (motherAge - 1) % 8 + 1;
            List<string> calls = new List<string>();
            for (int i = 1; i <= c; i++) calls.Add(Parkha[WomenOrder[i - 1]] + " " + i);
            return string.Join(", ", calls.ToArray());
        }

        static string AnnualText(int age, bool male)
        {
            int c = (age - 1) % 8;
            List<string> seq = new List<string>();
            for (int i = 0; i <= c; i++) { var p = AnnualParkha(i + 1, male); seq.Add(i == c ? Parkha[p].ToUpper() : Parkha[p]); }
            return string.Join(", ", seq.ToArray());
        }

        /// <summary>The paragraph of the section «Special Cases» that begins with the given words, without them.</summary>
        static string Special(Book b, string start)
        {
            bool sec = false;
            foreach (BookBlock blk in b.Blocks)
            {
                if (blk.Kind == BlockKind.H2 || blk.Kind == BlockKind.H3)
                {
                    // Scanning stops at the first heading after the "Special Cases" H3, so only
                    // paragraphs in that section are matched. Null means none begins with start.
                    if (sec) break;
                    // Only an H3 can open the section. An H2 closes it, and so does any later H3.
                    sec = blk.Kind == BlockKind.H3 && blk.Text.StartsWith("Special Cases", StringComparison.OrdinalIgnoreCase);
                }
                else if (sec && blk.Kind == BlockKind.Para && blk.Text.StartsWith(start, StringComparison.OrdinalIgnoreCase))
                    return blk.Text.Substring(start.Length).TrimStart('.', ' ');
            }
            return null;
        }

        static FrameworkElement Fit(FrameworkElement e)
        {
            return new Border { MinWidth = 580, Child = e };
        }

        #endregion

        #region the portraits
        static Color Gold  { get { return Schemes.Gold; } }
        static Color Azure { get { return Schemes.Azure; } }
        static Color Rose  { get { return Schemes.Rose; } }
        static Color Ink   { get { return Schemes.Ink; } }
        static Color Dim   { get { return Schemes.Dim; } }
        /// <summary>The angle of a direction on the portrait (x to the east on the left, south at the top, y down).</summary>
        static double SideAngle(string side)
        {
            // An unrecognised name falls to the default, so only "south-east" should reach it.
            switch (side)
            {
                case "south": return -90;
                case "south-west": return -45;
                case "west": return 0;
                case "north-west": return 45;
                case "north": return 90;
                case "north-east": return 135;
                case "east": return 180;
                default: return -135;       // south-east
            }
        }

        /// <summary>The tortoise shell: the centre — the square of the birth mewa, around it — the eight parkha, outside — the twelve animals; south up. Gold — birth, azure — the year.</summary>
        static FrameworkElement Plate(int[] square, int mewa, int birthParkha, int annual, int rel, int bBr, int yBr, int age, bool male)
        {
            Canvas cv = New(680, 680);
            const double cx = 340, cy = 340;
            Halo(cv, cx, cy, 330, Gold);
            Ring(cv, cx, cy, 300, Color.FromArgb(80, Gold.R, Gold.G, Gold.B), 1, null);          // the outer circle — the twelve animals
            Ring(cv, cx, cy, 194, Color.FromArgb(80, Azure.R, Azure.G, Azure.B), 1, null);       // the middle circle — the eight parkha
            Ring(cv, cx, cy, 262, Color.FromArgb(48, Ink.R, Ink.G, Ink.B), 0.8, new DoubleCollection { 2, 4 });

            // the animals: the trine of the birth animal, its opposite and its squares
            Func<int, Point> pos = gi => At(cx, cy, 300, 90 + 30 * gi);
            // The birth animal and the animals 4 and 8 away form its trine. pos puts branch 0 at
            // 90°, straight down on the screen, and steps 30° clockwise.
            Point pBirth = pos(bBr), pTrine1 = pos((bBr + 4) % 12), pTrine2 = pos((bBr + 8) % 12);
            Schemes.Line(cv, pBirth.X, pBirth.Y, pTrine1.X, pTrine1.Y, Color.FromArgb(112, Gold.R, Gold.G, Gold.B), 1.4, false);
            Schemes.Line(cv, pTrine1.X, pTrine1.Y, pTrine2.X, pTrine2.Y, Color.FromArgb(112, Gold.R, Gold.G, Gold.B), 1.4, false);
            Schemes.Line(cv, pTrine2.X, pTrine2.Y, pBirth.X, pBirth.Y, Color.FromArgb(112, Gold.R, Gold.G, Gold.B), 1.4, false);
            Point pOpposite = pos((bBr + 6) % 12);
            Schemes.Line(cv, pBirth.X, pBirth.Y, pOpposite.X, pOpposite.Y, Color.FromArgb(128, Rose.R, Rose.G, Rose.B), 1.3, true);    // opposite — dunzur
            foreach (int d in new[] { 3, 9 })   // shi-she
            {
                Point pa = pos((bBr + d) % 12);
                Schemes.Line(cv, pBirth.X, pBirth.Y, pa.X, pa.Y, Color.FromArgb(96, Rose.R, Rose.G, Rose.B), 1.0, true);
            }
            for (int gi = 0; gi < 12; gi++)
            {
                Point q = pos(gi);
                bool birth = gi == bBr, year = gi == yBr;
                Color tone = birth ? Gold : year ? Azure : ElemTone[Sog[gi]];
                // The birth and year animals are drawn with a stronger fill and stroke. If they
                // are the same branch, the gold of birth wins.
                FillDisk(cv, q.X, q.Y, 34, tone, (byte)(birth || year ? 85 : 34), birth || year ? 2.0 : 1.0);
                T(cv, q.X, q.Y - 24, "子丑寅卯辰巳午未申酉戌亥"[gi].ToString(), 19, birth ? Gold : year ? Azure : Ink, true, false);
                T(cv, q.X, q.Y + 1, Animal[gi], Animal[gi].Length > 6 ? 11.5 : 13.5, birth || year ? Ink : Dim, true, birth || year);
            }

            // the parkha: the birth and annual ones highlighted, the relations outside them
            for (int i = 0; i < 8; i++)
            {
                double deg = SideAngle(ParkhaSide[i]);
                Point q = At(cx, cy, 194, deg);
                bool birth = i == birthParkha, year = i == annual;
                Color tone = birth ? Gold : year ? Azure : Color.FromRgb(200, 196, 232);
                if (birth || year) Disk(cv, q.X, q.Y, 40, tone, true);
                else FillDisk(cv, q.X, q.Y, 40, tone, 28, 1);
                T(cv, q.X, q.Y - 36, Trigram[i], 32, birth ? Gold : year ? Azure : Ink, true, false);
                T(cv, q.X, q.Y + 7, Parkha[i], 15, birth || year ? Ink : Dim, true, true);
                if (birthParkha >= 0)
                {
                    int r = RelTable[birthParkha, i];
                    Point rq = At(cx, cy, 244, deg);
                    T(cv, rq.X, rq.Y - 9, Rel[r], 13, r < 4 ? Gold : Rose, true, true);
                }
            }

            // the centre: the square of the birth mewa, the cell of the age — azure
            int azCell = CellIndex(male ? CellMen[(age - 1) % 9] : CellWomen[(age - 1) % 9]);
            string azDir = new[] { "C", "E", "SE", "S", "SW", "W", "NW", "N", "NE" }[azCell];
            for (int i = 0; i < 9; i++)
            {
                // Cells are 68 px apart in a 3×3 block starting at 238, so the block centres on
                // 340, the middle of the canvas. The index i follows Layout.
                double x = 238 + i % 3 * 68, y = 238 + i / 3 * 68;
                int mw = square[i];
                Color mt = MewaTone[mw];
                Rectangle r = new Rectangle { Width = 64, Height = 64, RadiusX = 6, RadiusY = 6,
                    Fill = new SolidColorBrush(Color.FromArgb((byte)(mw == 2 ? 192 : 96), mt.R, mt.G, mt.B)),
                    Stroke = new SolidColorBrush(i == 4 ? Gold : Layout[i] == azDir ? Azure : Color.FromArgb(112, Ink.R, Ink.G, Ink.B)),
                    StrokeThickness = i == 4 || Layout[i] == azDir ? 2.4 : 1 };
                Canvas.SetLeft(r, x + 2); Canvas.SetTop(r, y + 2);
                cv.Children.Add(r);
                // Mewa 1, 5, 6 and 8 have light fills, so their numbers are drawn in a dark colour
                // to stay readable.
                T(cv, x + 34, y + 8, mw.ToString(), 34, mw == 1 || mw == 6 || mw == 8 || mw == 5 ? Color.FromRgb(20, 22, 58) : Ink, true, true);
                if (Layout[i] == azDir) T(cv, x + 68 - 20, y + 68 - 20, age.ToString(), 11, Azure, false, true);
            }
            return cv;
        }

        /// <summary>The course over the years of life: a column — the animal of the year, a row — a cycle of twelve years; in the cell the age, the age mewa, the year, the annual parkha and its relation to the birth parkha.</summary>
        static FrameworkElement LifeGrid(int by, int bBr, int mewa, bool male, int birthParkha, int age, int firstRow, int rows)
        {
            Canvas cv = new Canvas { Width = 796, Height = 26 + rows * 80 + 4 };
            for (int ai = 0; ai < 12; ai++)
                T(cv, 2 + ai * 66 + 33, 4, Animal[(bBr + ai) % 12], 12.5, ai == 0 ? Gold : Dim, true, ai == 0);
            for (int k = 0; k < rows; k++)
            {
                for (int ai = 0; ai < 12; ai++)
                {
                    int cellAge = (firstRow + k) * 12 + ai + 1;             // the age from 1
                    // Each age's year is counted as by + (age − 1), so the grid assumes one
                    // Tibetan year per step of age, matching age = yy − by + 1.
                    int y = by + cellAge - 1;                               // the year of that age
                    int ageCell = (cellAge - 1) % 9;
                    int mw = W9(mewa + (male ? CorrMen[ageCell] : CorrWomen[ageCell]));
                    int annual = AnnualParkha(cellAge, male);
                    int rel = birthParkha >= 0 ? RelTable[birthParkha, annual] : -1;
                    // Only the cell of the current age is highlighted.
                    bool current = cellAge == age;
                    Color tone = rel < 0 ? Azure : rel < 4 ? Gold : Rose;
                    double cx = 2 + ai * 66, cy = 26 + k * 80;
                    Rectangle bg = new Rectangle { Width = 62, Height = 76, RadiusX = 8, RadiusY = 8,
                        Fill = new SolidColorBrush(Color.FromArgb((byte)(current ? 72 : 24), tone.R, tone.G, tone.B)),
                        Stroke = new SolidColorBrush(current ? Gold : Color.FromArgb(64, 255, 255, 255)), StrokeThickness = current ? 2.2 : 1 };
                    Canvas.SetLeft(bg, cx + 2); Canvas.SetTop(bg, cy + 2);
                    cv.Children.Add(bg);
                    T(cv, cx + 7, cy + 4, cellAge.ToString(), 18, current ? Gold : Ink, false, true);
                    // Column 0 is always the birth animal, so every cell there is a year of one's
                    // own animal. ageCell == 0 is where the age mewa returns to the birth mewa. Both
                    // are drawn in rose.
                    T(cv, cx + 66 - 18, cy + 5, mw.ToString(), 15, ai == 0 || ageCell == 0 ? Rose : Azure, false, true);
                    T(cv, cx + 7, cy + 26, y.ToString(), 12, Dim, false, false);
                    T(cv, cx + 7, cy + 41, Parkha[annual], 12.5, tone, false, true);
                    if (rel >= 0) T(cv, cx + 7, cy + 57, Rel[rel], 11.5, tone, false, false);
                }
            }
            return cv;
        }
        #endregion

        #region math — graphic

        static void FillDisk(Canvas cv, double x, double y, double r, Color tone, byte alpha, double thick)
        {
            Ellipse e = new Ellipse { Width = r * 2, Height = r * 2,
                Fill = new SolidColorBrush(Color.FromArgb(alpha, tone.R, tone.G, tone.B)),
                Stroke = new SolidColorBrush(Color.FromArgb(176, tone.R, tone.G, tone.B)), StrokeThickness = thick };
            Canvas.SetLeft(e, x - r); Canvas.SetTop(e, y - r);
            cv.Children.Add(e);
        }

        /// <summary>A point of the circle by an angle in degrees, clockwise on the screen (zero — to the right).</summary>
        static Point At(double cx, double cy, double r, double deg)
        {
            double a = deg * Math.PI / 180.0;
            return new Point(cx + r * Math.Cos(a), cy + r * Math.Sin(a));
        }

        static void Halo(Canvas cv, double cx, double cy, double r, Color tone)
        {
            Ellipse e = new Ellipse { Width = r * 2, Height = r * 2, IsHitTestVisible = false,
                Fill = new RadialGradientBrush { GradientStops = {
                    new GradientStop(Color.FromArgb(34, tone.R, tone.G, tone.B), 0),
                    new GradientStop(Color.FromArgb(0, tone.R, tone.G, tone.B), 1) } } };
            Canvas.SetLeft(e, cx - r); Canvas.SetTop(e, cy - r);
            cv.Children.Add(e);
        }
        #endregion

        #region math — the Tibetan calendar

        /// <summary>The day number of the Tibetan New Year (Losar) for a Gregorian year, by the Phugpa calculation.</summary>
        public static int LosarJdn(int y)
        {
            // The count is in lunar months from a Phugpa epoch, ending on the month that precedes
            // Losar of year y. The integer factors must stay as they are, because FloorDiv below
            // depends on them exactly.
            long tm = 12L * (y - 1 - 806) + 12 - 3;
            // 67/65 converts months into true lunar months, and FloorDiv keeps the result correct
            // when the value is negative.
            long idx = FloorDiv(67 * tm + 77, 65);
            // Losar is taken as the day after the true date of the 30th lunar day of that month.
            return TrueDateJdn(30, idx) + 1;
        }
        static int MoonT(int i)
        {
            i = Mod(i, 28);
            // The 28-step moon anomaly table is mirrored: rise over 0..7, fall over 7..14, then
            // the same with a negative sign. MoonTab is only read at indices 0..7.
            if (i <= 7) return MoonTab[i];
            if (i <= 14) return MoonTab[14 - i];
            if (i <= 21) return -MoonTab[i - 14];
            return -MoonTab[28 - i];
        }
        static int SunT(int i)
        {
            i = Mod(i, 12);
            // The sun table is mirrored in the same way over 12 steps, reading SunTab only at
            // indices 0..3.
            if (i <= 3) return SunTab[i];
            if (i <= 6) return SunTab[6 - i];
            if (i <= 9) return -SunTab[i - 6];
            return -SunTab[12 - i];
        }
        /// <summary>The day number of a lunar day d of month n, corrected by the moon and sun tables.</summary>
        static int TrueDateJdn(int d, long n)
        {
            // This is the mean date as a fixed-point value. The long arithmetic prevents overflow
            // for month counts in the thousands.
            long ZO = n * 334050L + d * 11135L + 22799347312L + 9566;
            long MS = FloorMod(475L + 253 * n + 126 * d, 28 * 126);
            int ml = (int)(MS / 126), ms = (int)(MS % 126);
            // Linear interpolation between two table steps, with ms as the fraction out of 126.
            long de = MoonT(ml) * 126L + (long)(MoonT(ml + 1) - MoonT(ml)) * ms;
            long SS = FloorMod(4458L + 390 * n + 13 * d - 1206, 12 * 402);
            int sl = (int)(SS / 402), ss = (int)(SS % 402);
            long dt = SunT(sl) * 402L + (long)(SunT(sl + 1) - SunT(sl)) * ss;
            // Moon and sun corrections are scaled into the same fixed-point units as ZO before the
            // floor division. A sign flip or rounding change here would move Losar by a day.
            return (int)FloorDiv(ZO * 9045 + de * 13534 - dt * 4242, 102317040);
        }
        static long FloorDiv(long a, long b)
        {
            long q = a / b;
            // C# division truncates toward zero, so this steps one lower when the signs differ and
            // there is a remainder. For example, −7 / 2 gives −4.
            if (a % b != 0 && ((a < 0) != (b < 0))) q--;
            return q;
        }
        static long FloorMod(long a, long b)
        {
            long m = a % b;
            // This keeps the remainder in 0..b−1 for a positive b, which is required by the table
            // indexing in TrueDateJdn.
            return m < 0 ? m + b : m;
        }
        static DateTime FromJdn(int jdn)
        {
            return Ephemeris.FromJD(jdn).Date;
        }
        static int Jdn(DateTime d)
        {
            // The Julian date at noon is floored, so the whole civil day maps to one day number,
            // comparable with LosarJdn.
            return (int)Math.Floor(Ephemeris.JD(d.Year, d.Month, d.Day, 12));
        }

        /// <summary>The Tibetan year of a date: before Losar — the previous one.</summary>
        static int TibetanYear(DateTime d)
        {
            // Losar day itself already belongs to the new year. Any date before it in January or
            // February belongs to the previous year.
            return Jdn(d) >= LosarJdn(d.Year) ? d.Year : d.Year - 1;
        }

        /// <summary>The heavenly stem of a year (0 — 甲).</summary>
        static int Stem(int y) { return Mod(y - 4, 10); }
        /// <summary>The earthly branch of a year (0 — 子, the Mouse).</summary>
        static int Branch(int y) { return Mod(y - 4, 12); }
        /// <summary>The year in the sixty-year cycle (0 — 甲子).</summary>
        static int Cycle60(int y) { return Mod(y - 4, 60); }

        /// <summary>The name of the year: the element of its stem and its animal.</summary>
        static string YearName(int y)
        {
            int br = Branch(y);
            int ph = StemPhase(Stem(y));
            return (AnimalMasc[br] ? ElemAdjM : ElemAdjF)[ph] + " " + Animal[br];
        }

        /// <summary>The year is male (even stem) or female (odd).</summary>
        static string Sex(int y)
        {
            return Stem(y) % 2 == 0 ? "male" : "female";
        }

        /// <summary>The five forces of the year: la, sog, lu, wangthang, lungta.</summary>
        static int[] Forces(int y)
        {
            int br = Branch(y);
            int ph = StemPhase(Stem(y));
            // The order is la, sog, lu, wangthang, lungta. ForceName, ForceKey and every
            // ownForces[i]/yearForces[i] lookup depend on it, and the lu index is a pair of years in the sixty.
            return new[] { La[br], Sog[br], LuElem[Cycle60(y) / 2], ph, Lungta[br] };
        }
        #endregion

        static readonly string[] ForceName = { "la", "sog", "lu", "wangthang", "lungta" };
        static readonly string[] ForceKey = { "La", "Sog", "Lu", "Wangthang", "Lungta" };
    }
}
