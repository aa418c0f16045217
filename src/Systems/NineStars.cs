/*
 * Computes the Nine Stars birth year and month stars for a birth moment, places them in the flying
 * squares of a target date, and builds a Reading from tiles, calculation text, book cards, tables
 * and drawn squares. Compute is the single entry point. It parses the profile fields and turns
 * birth and target into Julian days in UT. Each day goes through Of, which derives the pillar
 * year, the digit-sum year star, the solar-term month and the month star. Palaces are indices 0..8
 * in flight order (centre, NW, W, NE, S, N, SW, E, SE); PalaceOf and StarAt convert between a star
 * and its palace for a given centre, and Layout places those indices on the 3×3 grid. The drawing
 * methods reach the Reading as lambdas over captured locals.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Astrograph.Controls;
using Astrograph.Core;

namespace Astrograph.Systems
{
  /// <summary>Nine Stars: the character of a year, of a month, of a direction</summary>
  public sealed class NineStars : NumSystem
  {
    // numbers, elements and trigrams are inside the system, not the translator's business
    static readonly string[] Star = { "", "White Water", "Black Earth", "Azure Wood", "Green Wood",
      "Yellow Earth", "White Metal", "Red Metal", "White Earth", "Purple Fire" };
    /// <summary>
    /// Like Star, this table and the other star tables are indexed by the star number 1..9, with
    /// slot 0 unused, so a star indexes them directly.
    /// </summary>
    static readonly string[] Ordinal = { "", "First", "Second", "Third", "Fourth", "Fifth",
      "Sixth", "Seventh", "Eighth", "Ninth" };
    static readonly string[] Japanese = { "", "Ippaku suisei 一白水星", "Jikoku dosei 二黒土星",
      "Sanpeki mokusei 三碧木星", "Shiroku mokusei 四緑木星", "Goo dosei 五黄土星",
      "Roppaku kinsei 六白金星", "Shichiseki kinsei 七赤金星", "Happaku dosei 八白土星",
      "Kyushi kasei 九紫火星" };
    /// <summary>element, an index of SinoKit.PhaseLower: 0 wood, 1 fire, 2 earth, 3 metal, 4 water</summary>
    static readonly int[] Phase = { -1, 4, 2, 0, 0, 2, 3, 3, 2, 1 };
    /// <summary>
    /// Star 5 has no trigram of its own, so its slot holds a dash.
    /// </summary>
    static readonly string[] Trigram = { "", "☵ Kan", "☷ Kun", "☳ Zhen", "☴ Xun", "—",
      "☰ Qian", "☱ Dui", "☶ Gen", "☲ Li" };
    static readonly string[] Family = { "", "middle son", "mother", "eldest son", "eldest daughter",
      "head of the clan", "father", "youngest daughter", "youngest son", "middle daughter" };
    static readonly string[] BodyPart = { "", "kidneys, ears", "belly, stomach", "liver, legs, voice",
      "intestines, breathing", "the whole body", "head, lungs", "mouth, teeth", "back, joints, hands",
      "eyes, heart" };
    /// <summary>short in Latin letters — inside the fixed square: "C" means Centre</summary>
    static readonly string[] PalaceShort = { "C", "NW", "W", "NE", "S", "N", "SW", "E", "SE" };
    /// <summary>fixed sub-part keys of the book</summary>
    static readonly string[] PalaceKey = { "Centre", "NW", "W", "NE", "S", "N", "SW", "E", "SE" };
    /// <summary>
    /// The palace tables are indexed 0..8 in flight order. Opp pairs index p with 9 − p.
    /// </summary>
    static readonly string[] PalaceName = { "centre", "north-west", "west", "north-east", "south",
      "north", "south-west", "east", "south-east" };
    /// <summary>
    /// These strings and PalaceKey are lookup keys into the book's entries, so they must match the
    /// book text exactly.
    /// </summary>
    static readonly string[] PalaceEntry = { "Centre —", "North-west —", "West —", "North-east —",
      "South —", "North —", "South-west —", "East —", "South-east —" }; // em dash, not hyphen

    public override int BookNo => 12;
    public override string Name => "Nine Stars";
    public override string Icon => "☳";

    /// <summary>
    /// Time, Name2 and Date2 are static fields that are already initialised whenever this getter
    /// runs. A new array is built on each call.
    /// </summary>
    public override Field[] Fields => new Field[] { Field.Date, Time, Field.Target, Name2, Date2 };

    /// <summary>
    /// Only names the second person in headings. Compatibility is switched on by Date2 alone.
    /// </summary>
    static readonly Field Name2 = new Field("ns.name2", "Second: name", "Thomas Edison",
      "for compatibility; may be left empty") { Width = 180 };
    static readonly Field Date2 = Field.DateF("ns.date2", "Second: date", "11.02.1847",
      "DD.MM.YYYY; empty — no compatibility");
    /// <summary>
    /// When this field is empty, Compute uses 12:00.
    /// </summary>
    static readonly Field Time = new Field("time", "Time", "00:00",
      "HH:MM; needed only at the boundary of a term, empty — noon") { Width = 86 };

    #region Birth star

    /// <summary>
    /// Indexed by palace 0..8, like PalaceName.
    /// </summary>
    static readonly string[] PalaceMeaning = { "turning point", "power", "joy", "change", "fame", "rest",
      "labour", "rise", "ripening" };
    /// <summary>
    /// Indexed by palace. The centre, slot 0, has no trigram. For example, palace 1 (NW) gives
    /// Qian.
    /// </summary>
    static readonly string[] PalaceTrigram = { "", "☰ Qian", "☱ Dui", "☶ Gen", "☲ Li", "☵ Kan", "☷ Kun",
      "☳ Zhen", "☴ Xun" };
    /// <summary>palaces of the square by row and column, south at the top</summary>
    static readonly int[,] Layout = { { 8, 4, 6 }, { 7, 0, 2 }, { 3, 5, 1 } };
    /// <summary>
    /// Pairs opposite palaces: 1 NW↔8 SE, 2 W↔7 E, 3 NE↔6 SW, 4 S↔5 N. The centre maps to itself.
    /// </summary>
    static int Opp(int palace) => palace == 0 ? 0 : 9 - palace;

    #endregion

    /// <summary>
    /// The second modulo corrects C#'s negative remainders. For example, 0 → 9, 10 → 1 and −3 → 6.
    /// </summary>
    static int Wrap9(int n) => ((n - 1) % 9 + 9) % 9 + 1; // 1..9 from any number

    #region Year and month stars

    /// <summary>Nine Star of the year: the four digits of the year are added until one remains,
    /// 11 minus that number is taken; above nine, nine is subtracted</summary>
    static int YearStar(int year, out string steps)
    {
      // Example: 1990 → 1+9+9+0 = 19 → 1+9 = 10 → 1+0 = 1, then 11 − 1 = 10, then 10 − 9 = 1.
      // Another: 2024 → 8, then 11 − 8 = 3. The steps text records each stage for the calculation
      // section.
      var sb = new System.Text.StringBuilder();
      sb.Append(year);
      int n = year;
      // Repeats because one digit sum can still have two digits, as with 19 or 10.
      while (n > 9)
      {
        var d = n.ToString(CultureInfo.InvariantCulture);
        var s = d.Sum(ch => ch - '0');
        sb.Append(" → " + string.Join("+", d.ToCharArray()) + " = " + s);
        n = s;
      }
      int v = 11 - n; sb.Append("; 11 − " + n + " = " + v);
      // For a positive year, n ends in 1..9, so v is 2..10 and only n = 1 needs this subtraction.
      if (v > 9) { sb.Append("; " + v + " − 9 = " + (v - 9)); v -= 9; }
      steps = sb.ToString();
      return v;
    }

    /// <summary>group of the three that the numbers repeat in (SanYuan): 1,4,7 / 2,5,8 / 3,6,9</summary>
    static int Group(int yearStar) => (yearStar - 1) % 3;

    /// <summary>month star: a descending sequence from the star of the first month after the
    /// Start of Spring (1,4,7 → 8 / 2,5,8 → 2 / 3,6,9 → 5)</summary>
    static readonly int[] MonthStart = { 8, 2, 5 };
    /// <summary>
    /// k counts months from Start of Spring, and the star descends by one each month. Example: year
    /// star 3 is in group 2, which starts at 5, so k = 0 gives 5 and k = 5 gives Wrap9(0) = 9.
    /// </summary>
    static int MonthStar(int yearStar, int k) => Wrap9(MonthStart[Group(yearStar)] - k);

    /// <summary>palace of a star for a square centred on a given number</summary>
    static int PalaceOf(int s, int c) => ((s - c) % 9 + 9) % 9;
    /// <summary>
    /// Inverse of PalaceOf: the star in palace pal is the centre plus pal, wrapped. Example with
    /// centre 3: palace 7 (E) holds Wrap9(10) = 1, and PalaceOf(1, 3) = −2 mod 9 = 7, so each star
    /// sits in exactly one palace.
    /// </summary>
    static int StarAt(int pal, int c) => Wrap9(c + pal);

    /// <summary>month number 0..11: 0 — from the term at 315° (Start of Spring)</summary>
    static int MonthK(double jdUT) => (int)(Ephemeris.Norm(Ephemeris.Sun(jdUT) - 315) / 30);

    /// <summary>
    /// Start of Spring is searched from 20 January of the Nine Star year. Each later term's search
    /// starts about eight days before lichun + k mean months of 30.44 days. k = 0 returns the Start
    /// of Spring itself.
    /// </summary>
    static double MonthTermJd(int nsYear, int k)
    {
      double lichun = Ephemeris.SunReaches(315, Ephemeris.JD(nsYear, 1, 20));
      return k == 0 ? lichun : Ephemeris.SunReaches(Ephemeris.Norm(315 + 30 * k), lichun + 30.44 * k - 8);
    }

    /// <summary>
    /// All derived values for one moment. Jd is UT, and Lichun and MonthTerm are the Julian days of
    /// the year's Start of Spring and of the term that opens month K.
    /// </summary>
    sealed class Person
    {
      public double Jd;
      public int Year, YearStar, K, MonthStar;
      public string YearSteps;
      public double Lichun, MonthTerm;
    }

    /// <summary>
    /// The order matters: YearStar needs Year, and MonthStar needs both YearStar and K. K comes
    /// from the Sun's longitude at jd, independently of Year.
    /// </summary>
    static Person Of(double jd)
    {
      var p = new Person { Jd = jd };
      // The Nine Star year comes from the year pillar, so a birth before Start of Spring counts
      // toward the previous calendar year. The calculation text reports this.
      p.Year = China.PillarYear(jd);
      p.YearStar = YearStar(p.Year, out p.YearSteps);
      p.K = MonthK(jd);
      p.MonthStar = MonthStar(p.YearStar, p.K);
      p.Lichun = Ephemeris.SunReaches(315, Ephemeris.JD(p.Year, 1, 20));
      p.MonthTerm = MonthTermJd(p.Year, p.K);
      return p;
    }

    #endregion

    #region Calculation

    static readonly string[] MonthName = { "February", "March", "April", "May", "June", "July", "August",
      "September", "October", "November", "December", "January" };
    /// <summary>earthly branch of the year → palace of its animal in the square</summary>
    static readonly int[] AnimalSide = { 5, 3, 3, 7, 8, 8, 4, 6, 6, 2, 1, 1 };

    /// <summary>
    /// Throws NeedInput when the time, target date or second date holds text that cannot be parsed.
    /// Empty fields fall back to noon, to the current moment, or to no compatibility section.
    /// </summary>
    public override Reading Compute(Profile p)
    {
      var book = Book;
      var date = p.NeedDate(Field.Date);
      var t = p.Clock(Time.Key);
      // A null Clock with an empty field is allowed. Null with text means the text could not be
      // read.
      if (p.Text(Time.Key).Length > 0 && t == null)
        throw new NeedInput("Could not read the time. Write HH:MM, for example 00:00, " +
          "or leave the field empty.");
      // A zone counts only if TryZone succeeds and, when it asks for local mean time, a longitude
      // was also read. Otherwise the birth time is taken as UTC.
      double lon, zone; bool longMode;
      bool hasLon = Moment.TryAngle(p.Text(Field.Lon.Key), false, out lon);
      string how;
      if (Moment.TryZone(p.Text(Field.Zone.Key), hasLon ? lon : 0, out zone, out longMode)
        && (!longMode || hasLon))
        how = longMode ? "local mean time by longitude " + p.Text(Field.Lon.Key)
          : "zone " + p.Text(Field.Zone.Key);
      else { zone = 0; how = "zone not given — UTC is assumed"; } // no zone — UTC, like everywhere
      // Every later step uses m.JdUT, the birth moment converted to UT.
      var m = Moment.Of(date.Add(t ?? new TimeSpan(12, 0, 0)), zone, 0, hasLon ? lon : 0);
      var you = Of(m.JdUT);

      var target = p.Date(Field.Target.Key);
      if (p.Text(Field.Target.Key).Length > 0 && target == null)
        throw new NeedInput("Could not read the date in the field “For the date”. " +
          "Write DD.MM.YYYY or leave it empty — today will be used.");
      // A target date is taken at local noon and shifted to UT by zone/24 days; for zone 3 that is
      // noon minus 0.125 day. Without a target, the current UTC instant is used.
      double forJd = target != null ? Ephemeris.JD(target.Value.Year, target.Value.Month, target.Value.Day, 12)
        - zone / 24.0 : Ephemeris.JD(DateTime.Now.ToUniversalTime());
      // forDate is only the calendar date shown. now.Year can be the previous year when forDate
      // falls before Start of Spring.
      var forDate = target ?? DateTime.Today;
      var now = Of(forJd);

      // the square of the target year: its year star in the centre
      int yc = now.YearStar, mc = now.MonthStar;
      // Example: birth star 1 in a square centred on 3 gives (1 − 3) mod 9 = 7, which is east.
      int myPal = PalaceOf(you.YearStar, yc);       // where my year star stands in this square
      int myMonthPal = PalaceOf(you.YearStar, mc);  // the same, but in the month square
      // This is 0 exactly when 5 is the year's centre star, and then the year has no Five Yellow
      // or Dark Sword.
      int fivePal = PalaceOf(5, yc);                // Five Yellow
      // Year 4 is treated as branch 0, so 2024 gives branch 4. AnimalSide never holds 0, so the
      // Year Breaker is never the centre.
      int yearBranch = China.Mod(now.Year - 4, 12);
      int breaker = Opp(AnimalSide[yearBranch]);
      int monthFivePal = PalaceOf(5, mc);           // Five Yellow of the month

      var r = new Reading();
      r.Tiles(new Tile("Birth star", you.YearStar.ToString(), Star[you.YearStar]),
        new Tile("Month star", you.MonthStar.ToString(), Star[you.MonthStar]),
        new Tile("Year " + now.Year, PalaceName[myPal], "palace of " + PalaceMeaning[myPal]),
        new Tile("Month: " + MonthName[now.K], PalaceName[myMonthPal],
          "in the month square"));

      // Copied into locals for the drawing lambda.
      int birthStar = you.YearStar, bmStar = you.MonthStar;
      r.Portrait("Year square " + now.Year, () => DrawYear(now.Year, yc, birthStar, bmStar,
        fivePal, breaker, yearBranch));

      #region Calculation

      var sb = new System.Text.StringBuilder();
      sb.AppendLine("Birth: " + date.ToString("dd.MM.yyyy") + " " + (t != null ? t.Value.ToString(@"hh\:mm") : "(time not given — noon)") + "; " + how);
      sb.AppendLine("  = " + Ephemeris.FromJD(you.Jd).ToString("dd.MM.yyyy HH:mm") + " UT");
      sb.AppendLine("Start of Spring " + you.Year + ": " + Local(you.Lichun, zone) + " → birth " +
        (you.Jd >= you.Lichun ? "is later, year " + you.Year : "is earlier"));
      // The calendar year and the pillar year differ when birth fell before Start of Spring.
      if (date.Year != you.Year)
        sb.AppendLine("  birth before the Start of Spring of " + date.Year +
          " → by the Nine Stars the year is " + you.Year);
      sb.AppendLine();
      sb.AppendLine("Year star: " + you.YearSteps);
      sb.AppendLine("  → " + Ordinal[birthStar] + ", " + Star[birthStar] + ", trigram " + Trigram[birthStar]);
      sb.AppendLine("Month star: year of star " + birthStar + " → group " + GroupText(birthStar));
      sb.AppendLine("  " + MonthName[you.K] + " (from " + LocalDate(you.MonthTerm, zone) + ") → " + bmStar + ", " + Star[bmStar]);
      sb.AppendLine();
      sb.AppendLine("Natal square (centre " + birthStar + "):");
      sb.Append(SquareText(birthStar));
      sb.AppendLine();
      sb.AppendLine("For the date " + forDate.ToString("dd.MM.yyyy") + (target == null ? " (today)" : "") + ": Nine Star year " + now.Year +
        (forDate.Year != now.Year ? " — still before the Start of Spring " + forDate.Year : ""));
      // Called only for its steps text; the returned star equals yc.
      string yearSteps; YearStar(now.Year, out yearSteps);
      sb.AppendLine("  " + yearSteps + " → " + Ordinal[yc] + " in the centre");
      // Lists the star in each palace 0..8, in flight order.
      sb.AppendLine("  Flight: " + string.Join(", ", Enumerable.Range(0, 9).Select(i => PalaceShort[i] + " " + StarAt(i, yc))));
      sb.AppendLine("  Star " + birthStar + " → " + PalaceName[myPal].ToUpper() + (myPal > 0 ? " (" + PalaceTrigram[myPal] + ")" : ""));
      // A star moves one palace per year in flight order, so this line should name the same palace
      // as myPal. Example: birth 1990 (star 1), target 2024 (star 3): 34 mod 9 = 7, east, matching
      // PalaceOf(1, 3) = 7.
      sb.AppendLine("  Check: " + now.Year + " − " + you.Year + " = " + (now.Year - you.Year) + "; " +
        (now.Year - you.Year) + " mod 9 = " + China.Mod(now.Year - you.Year, 9) + " → " +
        PalaceName[China.Mod(now.Year - you.Year, 9)]);
      sb.AppendLine("  " + (fivePal == 0 ? "Fifth in the centre → a year without Five Yellow and Dark Sword"
        : "Five Yellow — " + PalaceName[fivePal] + "; Dark Sword — " + PalaceName[Opp(fivePal)]) + ";");
      sb.AppendLine("  year " + China.GanZhi(China.YearIndex(now.Year)) + ", " + China.Animals[yearBranch] + " (" +
        PalaceShort[AnimalSide[yearBranch]] + ") → Year Breaker — " + PalaceName[breaker] + ".");
      // The centre has no opposite palace, so the line is skipped when myPal is 0.
      if (myPal != 0) sb.AppendLine("  Personal: birth star — " + PalaceName[myPal] + ", opposite — " + PalaceName[Opp(myPal)] + ".");
      var bad = BadMarks(myPal, fivePal, breaker);
      sb.AppendLine("  " + (bad.Count == 0 ? "The palace of star " + birthStar + " is clear of the unlucky marks of the year."
        : "The palace of star " + birthStar + ": " + string.Join(", ", bad) + "."));
      sb.AppendLine("Month: " + MonthName[now.K] + " of the year " + now.Year + " (from " + LocalDate(now.MonthTerm, zone) + "), group " +
        GroupText(yc) + " → month star " + mc);
      sb.AppendLine("  in the month square the " + Ordinal[birthStar] + " stands: " + PalaceName[myMonthPal] +
        (monthFivePal == 0 ? "" : "; Five Yellow of the month — " + PalaceName[monthFivePal]));
      r.Calc("Calculation", sb.ToString());

      #endregion

      r.Head("Birth Stars", birthStar + "–" + bmStar + " · the year star is the face, the month star is the heart");
      // The suffix is the birth star's home palace in the square centred on 5. For example, star 1
      // → (1 − 5) mod 9 = 5 (north), and star 9 → 4 (south).
      r.Card(book.Entry("The Nine Birth Stars", birthStar + " · " + Star[birthStar]), Tone.Gold,
        birthStar + " · " + Star[birthStar] + " · " + Japanese[birthStar] + " · " + Trigram[birthStar] + " · "
        + (birthStar == 5 ? "centre" : PalaceName[PalaceOf(birthStar, 5)]));
      r.Note("Element — " + SinoKit.PhaseLower[Phase[birthStar]] + "; in the family — " + Family[birthStar] +
        "; body — " + BodyPart[birthStar] + ".");
      if (birthStar == 5)
        r.Card("The Fifth as birth star", SinoKit.Para(book, "Special Cases", "The Fifth as birth star"), Tone.Rose);
      r.Card("The Month Star — the Inner Nature", SinoKit.FirstPara(book, "The Month Star — the Inner Nature"),
        Tone.Azure);
      r.Card(book.Entry("The Month Star — the Inner Nature", "Month star " + bmStar), Tone.Azure);
      r.Card(book.Entry("Year Star × Month Star", birthStar + "–" + bmStar), Tone.Gold,
        "Combination " + birthStar + "–" + bmStar + ": year star " + Star[birthStar] + ", month star " + Star[bmStar]);
      // Within 2 days of Start of Spring, or 1.5 days of the month's term, the stars depend on the
      // exact birth time, so a warning card is added.
      if (Math.Abs(you.Jd - you.Lichun) < 2 || Math.Abs(you.Jd - you.MonthTerm) < 1.5)
        r.Card("Birth on the boundary of a term",
          SinoKit.Para(book, "Special Cases", "Birth on the boundary of the year"), Tone.Rose);

      r.Head("Year " + now.Year + ": " + PalaceName[myPal], "star " + birthStar +
        " in the palace of “" + PalaceMeaning[myPal] + "” of the year square with " + yc + " in the centre");
      r.Card(book.Entry("The Nine Palaces of the Year", PalaceEntry[myPal]), Tone.Gold);
      r.Card(book.Entry("Birth Star in the Palace of the Year", PalaceKey[myPal], birthStar + " · " + Star[birthStar]),
        Tone.Azure, Star[birthStar] + " in the “" + PalaceName[myPal] + "” palace");
      // Palace 0 means the target year's centre star is the birth star itself.
      if (myPal == 0)
        r.Card("Year of return", SinoKit.Para(book, "Special Cases",
          "The birth star in the centre of the current year"), Tone.Rose);
      r.Card(bad.Count == 0 ? "Unlucky directions of the year — your palace is clear"
        : "Unlucky directions of the year — your palace: " + string.Join(", ", bad),
        SinoKit.FirstPara(book, "Unlucky Directions"), Tone.Rose);
      // Entries are not merged, so one direction can appear under two labels.
      r.Note("Do not move house or begin great undertakings in the direction of: " +
        string.Join("; ", BadSides(myPal, fivePal, breaker)) + ".");

      // Read only after the earlier cards are built. An unreadable second date still throws, and
      // nothing is returned.
      var date2 = p.Date(Date2.Key);
      if (p.Text(Date2.Key).Length > 0 && date2 == null)
        throw new NeedInput("Could not read the date of the second person. Write DD.MM.YYYY or leave the field empty.");
      Person him = null;
      string hisName = p.Text(Name2.Key).Length > 0 ? p.Text(Name2.Key) : "the second person";
      if (date2 != null)
      {
        // The second person has no time field: the date is taken at noon and shifted with the
        // first person's zone.
        him = Of(Ephemeris.JD(date2.Value.Year, date2.Value.Month, date2.Value.Day, 12) - zone / 24.0);
        r.Head("Compatibility: " + hisName, "year star " + him.YearStar + " (" + Star[him.YearStar] +
          "), month star " + him.MonthStar + " · " + him.YearStar + "–" + him.MonthStar);
        r.Card("Compatibility", book.Section("Compatibility"), Tone.Gold);
        var rows = SinoKit.TableRows(book, "Compatibility: 45 Pairs");
        AddPair(r, rows, birthStar, him.YearStar, "By year stars", Tone.Azure);
        AddPair(r, rows, bmStar, him.MonthStar, "By month stars — for close relationships", Tone.Rose);
        if (birthStar == him.YearStar)
          r.Card("The same star for two people",
            SinoKit.Para(book, "Special Cases", "The same star for two people"), Tone.Azure);
        var s = new System.Text.StringBuilder();
        s.AppendLine(hisName + ": " + date2.Value.ToString("dd.MM.yyyy") + " → year " + him.Year +
          (date2.Value.Year != him.Year ? " (before the Start of Spring)" : " (after the Start of Spring)"));
        s.AppendLine("  year star: " + him.YearSteps + " → " + Ordinal[him.YearStar] + ", " + Star[him.YearStar]);
        s.AppendLine("  month star: group " + GroupText(him.YearStar) + "; " + MonthName[him.K] + " → " +
          him.MonthStar + ", " + Star[him.MonthStar]);
        s.AppendLine("Years: " + Rel(birthStar, him.YearStar));
        s.AppendLine("Months: " + Rel(bmStar, him.MonthStar));
        r.Calc("Stars of the second person", s.ToString());
      }

      int nsYear = now.Year;
      // nsYear is captured so the lambda does not close over now.
      r.Visual("Natal square and month square", () => DrawPair(birthStar, mc, MonthName[now.K] + " " + nsYear));

      // nine-year cycle from the last return of the birth star to the centre
      int y0 = now.Year - China.Mod(now.Year - you.Year, 9);
      var cycle = new List<string[]>();
      for (int yy = y0; yy <= y0 + 9; yy++)
      {
        string steps; int st = YearStar(yy, out steps);
        int pal = PalaceOf(birthStar, st);
        cycle.Add(new[] { yy + (yy == now.Year ? "  ◀" : ""), st + " " + Star[st], PalaceName[pal], PalaceMeaning[pal] });
      }
      r.Visual("Nine-year cycle " + y0 + "–" + (y0 + 9), () => Vis.Table(
        new[] { "Year", "In the centre", "Palace of star " + birthStar, "Meaning" }, cycle));
      var months = new List<string[]>();
      // Each row searches for its own term via MonthTermJd, so the table needs twelve term
      // searches.
      for (int k = 0; k < 12; k++)
      {
        int st = MonthStar(yc, k);
        int pal = PalaceOf(birthStar, st);
        months.Add(new[] { MonthName[k] + (k == now.K ? "  ◀" : ""), "from " + LocalDate(MonthTermJd(now.Year, k), zone), st.ToString(),
          PalaceName[pal], PalaceMeaning[pal] });
      }
      r.Visual("Months of the year " + now.Year, () => Vis.Table(
        new[] { "Month", "Start", "Star", "Palace of star " + birthStar, "Meaning" }, months));
      var life = new List<string[]>();
      // Lists the years where (year − birth year) mod 9 equals pal. Palace 0 gets the birth year
      // through birth + 99, twelve years; every other palace gets eleven.
      for (int pal = 0; pal < 9; pal++)
      {
        // the years in which the birth star stands in this palace
        var ys = new List<string>();
        for (int yy = you.Year + pal; yy <= you.Year + 99; yy += 9)
          ys.Add(yy + (yy == now.Year ? "◀" : ""));
        life.Add(new[] { PalaceName[pal], PalaceMeaning[pal], string.Join(" ", ys) });
      }
      r.Visual("Whole life by palaces (to age 99)", () => Vis.Table(
        new[] { "Palace", "Meaning", "Years" }, life));
      return r;
    }

    static string GroupText(int yearStar)
    {
      int g = Group(yearStar);
      // For example, star 5 is in group 1 and prints "2, 5, 8".
      return (g + 1) + ", " + (g + 4) + ", " + (g + 7);
    }
    /// <summary>
    /// Moves a UT Julian day by zone hours before formatting it as local time.
    /// </summary>
    static string Local(double jd, double zone) => Ephemeris.FromJD(jd + zone / 24).ToString("dd.MM.yyyy HH:mm");
    static string LocalDate(double jd, double zone) => Ephemeris.FromJD(jd + zone / 24).ToString("dd.MM.yyyy");

    /// <summary>unlucky marks of the year for the palace of the square</summary>
    static List<string> BadMarks(int pal, int five, int breaker)
    {
      // five = 0 means 5 is in the centre, so only the Year Breaker can apply. Breaker is never 0,
      // so the centre palace always comes back clear.
      var m = new List<string>();
      if (five != 0 && pal == five) m.Add("Five Yellow");
      if (five != 0 && pal == Opp(five)) m.Add("Dark Sword");
      if (pal == breaker) m.Add("Year Breaker");
      return m;
    }
    static List<string> BadSides(int myPal, int five, int breaker)
    {
      // Always lists the Year Breaker, and adds the own palace and its opposite only when the own
      // palace is not the centre.
      var m = new List<string>();
      if (five != 0) { m.Add(PalaceName[five] + " (Five Yellow)"); m.Add(PalaceName[Opp(five)] + " (Dark Sword)"); }
      m.Add(PalaceName[breaker] + " (Year Breaker)");
      if (myPal != 0) { m.Add(PalaceName[myPal] + " (own star)"); m.Add(PalaceName[Opp(myPal)] + " (opposite own star)"); }
      return m;
    }

    static string SquareText(int c)
    {
      // Prints Layout rows with south on top. For centre 1, the first row is "SE 9 │ S 5 │ SW 7".
      var sb = new System.Text.StringBuilder();
      for (int r = 0; r < 3; r++)
      {
        sb.Append(" ");
        for (int col = 0; col < 3; col++)
        {
          int p = Layout[r, col];
          sb.Append((col > 0 ? " │ " : "") + PalaceShort[p] + " " + StarAt(p, c));
        }
        sb.AppendLine();
      }
      return sb.ToString();
    }
    static string Rel(int mine, int his)
    {
      // Element indices run in generating order wood→fire→earth→metal→water, so a + 1 is what a
      // generates and a + 2 is what a controls; the final else covers b + 2 = a. Example: 3 (wood
      // 0) and 7 (metal 3) match no earlier test and give "he suppresses me".
      int a = Phase[mine], b = Phase[his];
      string sign, text;
      if (a == b) { sign = "●"; text = "one element"; }
      else if ((b + 1) % 5 == a) { sign = "◎"; text = "he generates me"; }
      else if ((a + 1) % 5 == b) { sign = "○"; text = "I generate him"; }
      else if ((a + 2) % 5 == b) { sign = "▲"; text = "I suppress him"; }
      else { sign = "▼"; text = "he suppresses me"; }
      return mine + " (" + SinoKit.PhaseLower[a] + ") and " + his + " (" + SinoKit.PhaseLower[b] + "): " + sign + " " + text;
    }
    static void AddPair(Reading r, List<string[]> rows, int s1, int s2, string what, Tone tone)
    {
      // The smaller star comes first, so 7 and 3 look up "3 and 7". row[1] goes into the title and
      // row[2] is the card text. Split(':')[1] keeps only the sign and wording after Rel's colon.
      // A missing row adds no card.
      string key = Math.Min(s1, s2) + " and " + Math.Max(s1, s2);
      var row = rows.FirstOrDefault(x => x.Length >= 3 && x[0] == key);
      if (row == null) return;
      r.Card(what + ": " + key + " — " + row[1] + " · " + Rel(s1, s2).Split(':')[1].Trim(), row[2], tone);
    }

    static Color Gold { get { return Schemes.Gold; } }
    static Color Azure { get { return Schemes.Azure; } }
    static Color Rose { get { return Schemes.Rose; } }
    static Color Ink { get { return Schemes.Ink; } }
    static Color Dim { get { return Schemes.Dim; } }

    /// <summary>the square of the year: palaces in their direction, the person's palace marked, and the line
    /// of the year's unlucky marks (Five Yellow, Dark Sword, Breaker) below</summary>
    static FrameworkElement DrawYear(int year, int center, int birthStar, int monthStar, int five, int breaker,
      int yearBranch)
    {
      // The grid starts at x 34, y 92 in 150 px cells and ends at y 542, just above the NORTH
      // label at 548. East is on the left and west on the right because south is drawn at the top.
      var c = Schemes.New(518, 666);
      SinoKit.Halo(c, 259, 317, 330, Gold, 32);
      SinoKit.Text(c, 259, 10, "Year " + year + " · " + China.GanZhi(China.YearIndex(year)) + " · " + China.Animals[yearBranch],
        20, Gold, 1, true, 255);
      SinoKit.Text(c, 259, 40, "in the centre: " + Ordinal[center] + ", " + Star[center], 15, Ink, 1, false, 208);
      SinoKit.Text(c, 259, 66, "SOUTH", 14, Rose, 1, true, 192);
      SinoKit.Text(c, 259, 548, "NORTH", 14, Azure, 1, true, 192);
      SinoKit.Text(c, 24, 307, "E", 15, Dim, 2, true, 255);
      SinoKit.Text(c, 494, 307, "W", 15, Dim, 0, true, 255);

      int pal = PalaceOf(birthStar, center);
      for (int row = 0; row < 3; row++)
        for (int col = 0; col < 3; col++)
        {
          int p = Layout[row, col], s = StarAt(p, center);
          double x0 = 34 + col * 150, y0 = 92 + row * 150;
          // One cell can carry several marks at once, for example the person's own palace that is
          // also the Year Breaker.
          bool mine = p == pal, yellow = five != 0 && p == five, dark = five != 0 && p == Opp(five), breaking = p == breaker;
          // The own-palace gold takes precedence over the rose of unlucky marks.
          Color tone = mine ? Gold : (yellow || dark || breaking) ? Rose : Azure;
          SinoKit.Cell(c, x0 + 4, y0 + 4, 142, 142, tone, mine ? (byte)80 : (byte)34, mine ? (byte)255 : (byte)112, mine ? 2.0 : 1.0, mine, 8);
          SinoKit.Text(c, x0 + 12, y0 + 10, PalaceShort[p], 12, Dim, 0, true, 255);
          if (p != 0) SinoKit.Text(c, x0 + 150 - 12, y0 + 9, PalaceTrigram[p], 13, Dim, 2, false, 255);
          SinoKit.Text(c, x0 + 75, y0 + 26, s.ToString(), 46, mine ? Gold : (s == 5 ? Rose : Ink), 1, false, 255);
          SinoKit.Text(c, x0 + 75, y0 + 88, Star[s], 12, mine ? Gold : Ink, 1, false, 200);
          var marks = new List<string>();
          if (mine) marks.Add("your star");
          if (yellow) marks.Add("Five Yellow");
          if (dark) marks.Add("Dark Sword");
          if (breaking) marks.Add("Breaker");
          if (marks.Count > 0) SinoKit.Text(c, x0 + 75, y0 + 108, string.Join(" · ", marks), 11, mine ? Gold : Rose, 1, true, 255);
        }
      double ycap = 578;
      SinoKit.Text(c, 259, ycap, "Birth star " + birthStar + " · " + Star[birthStar] + "  →  " +
        PalaceName[pal] + ", palace of “" + PalaceMeaning[pal] + "”", 14, Gold, 1, true, 255);
      SinoKit.Text(c, 259, ycap + 24, "birth month star " + monthStar + " · " + Star[monthStar], 13, Ink, 1, false, 192);
      var yearMarks = new List<string> { "Breaker — " + PalaceName[breaker] };
      // Inserting at 0 twice orders the caption as Five Yellow, Dark Sword, then Breaker.
      if (five != 0) { yearMarks.Insert(0, "Dark Sword — " + PalaceName[Opp(five)]); yearMarks.Insert(0, "Five Yellow — " + PalaceName[five]); }
      SinoKit.Text(c, 259, ycap + 48, string.Join(" · ", yearMarks), 12, Rose, 1, false, 208);
      return c;
    }

    /// <summary>two small squares: the natal square with the birth star in the centre and the month square,
    /// the palace of the birth star marked in both</summary>
    static FrameworkElement DrawPair(int birthStar, int monthCenter, string monthTitle)
    {
      // Each small square is 3 × 64 = 192 px wide; they sit at x 20 and 272.
      const double width = 484, height = 252;
      const double cell = 64.0;
      var c = Schemes.New(width, height);
      // The natal square is centred on the birth star, so its marked palace is always the centre.
      DrawSmall(c, 20, 40, cell, birthStar, birthStar, "Birth: centre " + birthStar);
      DrawSmall(c, 272, 40, cell, monthCenter, birthStar, "Month " + monthTitle + ": centre " + monthCenter);
      return c;
    }
    static void DrawSmall(Canvas c, double x0, double y0, double cell, int center, int birthStar, string title)
    {
      // The title sits 30 px above the grid, centred across its three cells.
      SinoKit.Text(c, x0 + cell * 1.5, y0 - 30, title, 13, Gold, 1, true, 255);
      int pal = PalaceOf(birthStar, center);
      for (int row = 0; row < 3; row++)
        for (int col = 0; col < 3; col++)
        {
          int p = Layout[row, col], s = StarAt(p, center);
          bool mine = p == pal;
          double x = x0 + col * cell, y = y0 + row * cell;
          // Cells holding star 5 are tinted rose unless they are the birth star's palace.
          SinoKit.Cell(c, x + 2, y + 2, cell - 4, cell - 4,
            mine ? Gold : (s == 5 ? Rose : Azure), mine ? (byte)72 : (byte)28, mine ? (byte)224 : (byte)96, mine ? 1.6 : 0.9, false, 6);
          SinoKit.Text(c, x + 7, y + 4, PalaceShort[p], 10, Dim, 0, false, 255);
          SinoKit.Text(c, x + cell / 2, y + 14, s.ToString(), 26, mine ? Gold : (s == 5 ? Rose : Ink), 1, false, 255);
        }
    }

    #endregion
  }
}
