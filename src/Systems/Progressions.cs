/*
 * Computes secondary progressions, where each day after birth stands for one year of life, and
 * builds a Reading of tiles, a chart wheel, text calculations, interpretation cards and two
 * drawings. Compute takes the natal chart and the target date, turns the age in years N into a
 * progressed Julian day, and reads the planets' positions there. The Sun's arc moves Asc and MC.
 * Helper scanners (Ingresses, PhaseStarts, AspectTimes, Stations) share one pattern: step through
 * days after birth, spot a change, then bisect to its moment. Their Ev results feed both the text
 * and the drawings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Astrograph.Controls;
using Astrograph.Core;
using static Astrograph.Controls.Schemes;

namespace Astrograph.Systems
{
    public sealed class Progressions : NumSystem
    {
        /// <summary>
        /// Days per year: divides the elapsed days into years and, in When, turns an age back into
        /// calendar days.
        /// </summary>
        private const double Year = 365.2422;
        /// <summary>
        /// Orb in degrees within which a progressed-to-natal angle counts as an aspect.
        /// </summary>
        private const double Orb = 1d;

        public override int BookNo { get { return 17; } }
        public override string Name { get { return "Secondary Progressions"; } }
        public override string Icon { get { return "\uE708"; } }
        /// <summary>
        /// The birth fields plus the target date and time that the progression is computed for.
        /// </summary>
        public override Field[] Fields
        {
            get { return Field.Birth.Concat(new[] { Field.Target, Field.TargetTime }).ToArray(); }
        }

        /// <summary>
        /// Planet order shared by the parallel arrays below: indices 0–6 are these bodies, 7 is Asc
        /// and 8 is MC, in Sym, Disk, nat and prog alike.
        /// </summary>
        private static readonly Body[] Seven = { Body.Sun, Body.Moon, Body.Mercury, Body.Venus, Body.Mars, Body.Jupiter, Body.Saturn };
        private static readonly string[] Sym = { "☉", "☽", "☿", "♀", "♂", "♃", "♄", "Asc", "MC" };
        private static readonly string[] Disk = { "☉", "☽", "☿", "♀", "♂", "♃", "♄", "As", "MC" };
        /// <summary>
        /// AspGlyph, AspName and AspAngle are indexed by aspect kind 0–4, the Kind stored in Asp
        /// and the B stored by AspectTimes.
        /// </summary>
        private static readonly string[] AspGlyph = { "☌", "⚹", "□", "△", "☍" };
        private static readonly string[] AspName = { "conjunction", "sextile", "square", "trine", "opposition" };
        private static readonly double[] AspAngle = { 0, 60, 90, 120, 180 };
        /// <summary>
        /// Indexed by phase number 0–7, each covering 45° of Moon-minus-Sun elongation.
        /// </summary>
        private static readonly string[] PhaseName = {
            "new moon", "crescent", "first quarter", "gibbous",
            "full moon", "disseminating", "last quarter", "balsamic" };
        private static readonly string[] PhaseKey = {
            "New Moon phase", "Crescent phase", "First Quarter phase", "Gibbous phase",
            "Full Moon phase", "Disseminating phase", "Last Quarter phase", "Balsamic phase" };
        private static readonly string[] MonthShort = { "Jan.", "Feb.", "March", "Apr.", "May", "June", "July", "Aug.", "Sept.", "Oct.", "Nov.", "Dec." };

        /// <summary>
        /// Throws NeedInput when the target precedes birth; otherwise fills the Reading section by
        /// section in a fixed order. Many cards read the aspect, ingress, phase and station lists
        /// computed in the first half.
        /// </summary>
        public override Reading Compute(Profile p)
        {
            Moment m = p.NeedBirth();
            Chart c = Chart.Of(m);
            Moment t = p.TargetMoment();

            // Elapsed days divided by Year gives N, the age in years. The progressed moment d is
            // then N days after birth: for a target 30 years on, d = jb + 30.
            double N = (t.JdUT - m.JdUT) / Year;             // «возраст в днях», то есть возраст в годах
            if (N < 0) throw new NeedInput("The date of calculation is earlier than the birth. Give a day after the birth in the field “For the date”, or leave it empty.");
            double jb = m.JdUT;
            double d = jb + N;
            double birthYear = YearFraction(m.Local);
            // Number of days (= years) the life-long scans cover: 90 normally, N + 1 for ages over
            // 89 up to 110, so the target still falls inside the scan, and back to 90 beyond 110.
            // Example: N = 95 gives 96.
            double life = (N <= 89) ? 90 : N <= 110 ? N + 1 : 90;

            var nat = new double[9];
            for (int i = 0; i < 7; i++) nat[i] = c[Seven[i]];
            nat[7] = c.Asc;
            nat[8] = c.Mc;
            var prog = new double[9];
            var speed = new double[7];
            for (int i = 0; i < 7; i++) { prog[i] = Ephemeris.Lon(Seven[i], d); speed[i] = Ephemeris.Speed(Seven[i], d); }
            // Solar arc: N × 0.985647 plus the Diff correction of the actual Sun movement against
            // that amount. When Diff returns the wrapped difference, the result is the unwrapped
            // progressed-minus-natal Sun, even past 360°. Example: N = 40 gives 39.43°; a real
            // movement of 39.50° adds 0.07° to give 39.50°.
            double arc = N * 0.985647 + Ephemeris.Diff(prog[0] - nat[0], N * 0.985647);
            // Asc and MC are not taken from the progressed moment; each natal angle is advanced by
            // the same solar arc.
            prog[7] = Ephemeris.Norm(nat[7] + arc);
            prog[8] = Ephemeris.Norm(nat[8] + arc);

            double phaseAngle = Ephemeris.Norm(prog[1] - prog[0]);
            // Each 45° of elongation is one phase. Example: 100° / 45 → 2, first quarter. The % 8
            // folds a value of exactly 360° back to 0.
            int phase = (int)(phaseAngle / 45.0) % 8;

            var aspects = new List<Asp>();
            // Progressed planets (0–6) are tested against all nine natal points. Progressed Asc
            // and MC (7–8) are tested only against the seven natal planets, so angle-to-angle
            // pairs never appear.
            for (int pi = 0; pi < 9; pi++)
                for (int ni = 0; ni < (pi < 7 ? 9 : 7); ni++)
                {
                    double sep = Ephemeris.Diff(prog[pi], nat[ni]);
                    // The kinds are 60° or more apart and the orb is 1°, so a pair yields at most
                    // one aspect. Dev is signed: negative when the separation is under the exact
                    // angle.
                    for (int k = 0; k < AspAngle.Length; k++)
                    {
                        double dev = Math.Abs(sep) - AspAngle[k];
                        if (Math.Abs(dev) <= Orb) aspects.Add(new Asp { Prog = pi, Nat = ni, Kind = k, Dev = dev });
                    }
                }

            // Longitudes as functions of days after birth, which are also the years of life. The
            // helper scanners and MoonCourse share them.
            Func<double, double> moon = days => Ephemeris.MoonLon(jb + days);
            Func<double, double> sun = days => Ephemeris.Sun(jb + days);
            var moonSigns = Ingresses(moon, 0, life, 0.25);
            var sunSigns = Ingresses(sun, 0, life, 1.0);
            var phases = PhaseStarts(moon, sun, 0, life);
            // Progressed Sun aspects over the whole life. Passing true drops conjunctions found at
            // the very start, such as the Sun on its own natal place at birth.
            var sunAt = AspectTimes(sun, nat, 0, life, 0.5, true);
            // Exact Moon aspects only within a year before and after the target. The fine 0.04-day
            // step suits the Moon's fast motion.
            var moonReturns = AspectTimes(moon, nat, Math.Max(0, N - 1), N + 1, 0.04, false);
            var stations = new List<Ev>();
            var retroAtBirth = new bool[7];
            // Only indices 2–6 (Mercury to Saturn) are checked for stations and birth retrograde;
            // the Sun and Moon are skipped.
            for (int i = 2; i < 7; i++)
            {
                // Chart speeds are indexed by the Body value, not by the position in Seven.
                retroAtBirth[i] = c.Speed[(int)Seven[i]] < 0;
                stations.AddRange(Stations(Seven[i], i, jb, life));
            }

            var book = Book;
            var rd = new Reading();
            rd.Tiles(new[] {
                new Tile("Age", Num(N, 1), "years = days after birth"),
                new Tile("Prog. Moon", Zodiac.Short(prog[1]), Planets.InHouse(c.WholeSignHouse(prog[1]))),
                new Tile("Prog. Sun", Zodiac.Short(prog[0]), Zodiac.Names[Zodiac.Sign(prog[0])]),
                new Tile("Phase: ☽ − ☉", Num(phaseAngle, 1) + "°", PhaseName[phase]),
                new Tile("Solar arc", Num(arc, 2) + "°", "Asc " + Zodiac.Short(prog[7]) + ", MC " + Zodiac.Short(prog[8]))
            });
            // Progressed points that form at least one aspect; the wheel uses it to highlight the
            // progressed Sun when it is aspected.
            var hot = new HashSet<int>(aspects.Select(a => a.Prog));
            rd.Portrait("Natal chart inside, progressions for " + t.Local.ToString("dd.MM.yyyy") + " outside", () =>
            {
                var inner = new List<WheelPoint>();
                for (int i = 0; i < 9; i++)
                    inner.Add(new WheelPoint(prog[i], Disk[i], "Prog. " + Sym[i] + " " + Zodiac.Short(prog[i]) + (i < 7 && i > 1 && speed[i] < 0 ? " R" : ""),
                        i == 1 ? Schemes.Rose : Schemes.Gold, i == 1 || (i == 0 && hot.Contains(0))));
                var outer = new List<WheelPoint>();
                for (int i = 0; i < 7; i++) outer.Add(new WheelPoint(nat[i], Disk[i], "Natal " + Sym[i] + " " + Zodiac.Short(nat[i]), Schemes.Azure, false));
                var signs = new double[12];
                // Whole-sign cusps: twelve multiples of 30° starting at the sign that holds the
                // natal Ascendant.
                for (int i = 0; i < 12; i++) signs[i] = (Zodiac.Sign(c.Asc) + i) * 30.0;
                return Wheel.Draw(c.Asc, c.Mc, signs, inner, outer, PhaseName[phase]);
            });

            var s = new System.Text.StringBuilder();
            s.AppendLine(m.ToString());
            s.AppendLine("Moment of birth: " + m.Utc.ToString("dd.MM.yyyy HH:mm") + " UT, JD " + Num(jb, 3));
            // Shows the day-for-a-year step itself: birth JD plus N days equals the progressed JD,
            // printed with its UT calendar moment.
            s.AppendLine("For " + t.Local.ToString("dd.MM.yyyy") + ": N = " + Num(N, 2) + " → JD " + Num(jb, 3) + " + " + Num(N, 2) + " = " + Num(d, 3) + " (" + Ephemeris.FromJD(d).ToString("dd.MM.yyyy HH:mm") + " UT)");
            if (N > 100) s.AppendLine("The age is over a hundred years: the progressions are calculated, but they lie beyond the life the treatise describes.");
            s.AppendLine("  solar arc = prog. ☉ − natal ☉ = " + Num(arc, 2) + "°");
            for (int i = 0; i < 9; i++)
                s.AppendLine("  prog. " + Sym[i].PadRight(4) + Zodiac.Short(prog[i]).PadRight(10) + " " +
                    (Words.Ord(c.WholeSignHouse(prog[i])) + " house").PadRight(11) + (i < 7 ? Num(speed[i], 3) + "°/day" + (i > 1 && speed[i] < 0 ? " R" : "") : "natal " + Zodiac.Short(nat[i]) + " + arc"));
            s.AppendLine("  phase: ☽ − ☉ = " + Num(phaseAngle, 1) + "° → " + PhaseName[phase]);
            s.AppendLine("  aspects to the natal chart (orb 1°):");
            if (aspects.Count == 0) s.AppendLine("    none");
            foreach (var a in aspects) s.AppendLine("    prog. " + Sym[a.Prog] + " " + AspGlyph[a.Kind] + " natal " + Sym[a.Nat] + " (" + AspName[a.Kind] + ", deviation " + Num(a.Dev, 2) + "°)");
            if (moonReturns.Count > 0)
            {
                s.AppendLine();
                s.AppendLine("Progressed Moon a year before the date and a year after — exact aspects:");
                // r.T is years after birth, so adding birthYear gives a decimal calendar year. r.A
                // is the natal point and r.B the aspect kind.
                foreach (var r in moonReturns)
                    s.AppendLine("  " + Num(birthYear + r.T, 2) + "  " + When(m.Local, r.T).PadRight(15) + " prog. ☽ " + AspGlyph[r.B] + " natal " + Sym[r.A]);
            }
            rd.Calc("Calculation", s.ToString());
            rd.Visual("Course of the progressed Moon over the life", () => MoonCourse(moon, life, N, nat[1], nat[7], m.Local.Year, moonSigns));

            rd.Head("Progressions for " + t.Local.ToString("dd.MM.yyyy"), "age " + Num(N, 2) + " years; begins with the Moon, then the Sun, the phase and the other planets");
            if (N > 100) rd.Note("The date lies far beyond an ordinary life: the treatise describes the progressions for ninety days after birth.");
            // ── Луна прогрессированная ─────────────────────────────────────────────────────────────────
            rd.Card("Progressed Moon", book.Section("Progressed Moon"), Tone.Azure);
            int moonSign = Zodiac.Sign(prog[1]), moonHouse = c.WholeSignHouse(prog[1]);
            // The last Moon ingress at or before the age. "Since" is added only when that entry is
            // not the sign held at birth (T = 0).
            var moonEntry = moonSigns.LastOrDefault(e => e.T <= N);
            rd.Card(book.Entry("Progressed Moon in the Twelve Signs", "Progressed Moon " + In(moonSign), null), Tone.Gold,
                "Progressed Moon " + In(moonSign) + " — " + Zodiac.Deg(prog[1]) + (moonEntry != null && moonEntry.T > 0 ? ", since " + Num(birthYear + moonEntry.T, 1) : ""));
            rd.Card(book.Entry("Progressed Moon in the Twelve Houses", "Progressed Moon " + Planets.InHouse(moonHouse), null), Tone.Gold);
            // Every progressed Moon aspect except the conjunction with the natal Moon, which the
            // next loop shows as a lunar return with its own special-case paragraph.
            foreach (var a in aspects.Where(x => x.Prog == 1 && (x.Nat != 1 || x.Kind > 0)))
                rd.Card(book.Entry("Progressed Moon to Natal Points", "Prog. ☽ → " + Sym[a.Nat] + ": " + a.KindWord, null), ToneOf(a.Kind),
                    "Prog. ☽ " + AspGlyph[a.Kind] + " natal " + Sym[a.Nat] + " — " + AspName[a.Kind] + ", deviation " + Num(a.Dev, 2) + "°");
            foreach (var a in aspects.Where(x => x.Prog == 1 && x.Nat == 1 && x.Kind == 0))
            {
                rd.Card(book.Entry("Progressed Moon to Natal Points", "Prog. ☽ → ☽: conjunction", null), Tone.Gold,
                    "Prog. ☽ ☌ natal ☽ — return of the Moon, deviation " + Num(a.Dev, 2) + "°");
                rd.Card("Return of the Progressed Moon", Para(book, "Special Cases", "Return of the progressed Moon."), Tone.Azure);
            }
            // Border card when the degree text of the progressed Moon begins with 29°.
            if (Zodiac.Deg(prog[1]).StartsWith("29°"))
                rd.Card("Sign at the Border", Para(book, "Special Cases", "Sign at the border."), Tone.Azure);
            // ── Лунные Фазы ────────────────────────────────────────────────────────────────────────────
            rd.Card("Phases", book.Section("Phases"), Tone.Azure);
            // ph0 is the phase start in force at the age and phNext the next one. Either can be
            // null, and the "since"/"until" text is then omitted.
            var ph0 = phases.LastOrDefault(e => e.T <= N);
            var phNext = phases.FirstOrDefault(e => e.T > N);
            rd.Card(book.Entry("Progressed Lunar Phases", PhaseKey[phase], null), Tone.Gold,
                PhaseKey[phase] + ": ☽ − ☉ = " + Num(phaseAngle, 1) + "°" + (ph0 != null ? ", since " + Num(birthYear + ph0.T, 1) : "") + (phNext != null ? " until " + Num(birthYear + phNext.T, 1) : ""));
            // Flags a progressed new moon that begins within one year of the age.
            if (phases.Any(e => e.A == 0 && Math.Abs(e.T - N) <= 1)) rd.Card("Progressed New Moon", Para(book, "Special Cases", "Progressed new moon."), Tone.Rose);
            // ── Солнце прогрессированное ───────────────────────────────────────────────────────────────
            rd.Card("Progressed Sun", book.Section("Progressed Sun"), Tone.Azure);
            int sunSign = Zodiac.Sign(prog[0]);
            var sunEntry = sunSigns.LastOrDefault(e => e.T <= N);
            rd.Card(book.Entry("Progressed Sun Enters a Sign", "Prog. ☉ enters " + Zodiac.Names[sunSign], null), Tone.Gold,
                "Progressed Sun " + In(sunSign) + (sunEntry != null && sunEntry.T > 0 ? " since " + Num(birthYear + sunEntry.T, 1) : " since birth"));
            // Skips the progressed Sun's conjunction with the natal Sun except in the first two
            // years, when the two still lie together.
            foreach (var a in aspects.Where(x => x.Prog == 0 && (x.Nat != 0 || x.Kind != 0 || N <= 2)))
                rd.Card(book.Entry("Progressed Sun to Natal Points", "Prog. ☉ → " + Sym[a.Nat] + ": " + a.KindWord, null), ToneOf(a.Kind),
                    "Prog. ☉ " + AspGlyph[a.Kind] + " natal " + Sym[a.Nat] + " — " + AspName[a.Kind] + ", deviation " + Num(a.Dev, 2) + "°");
            // For the Sun the 29° text alone is not enough; it must also be in the last half
            // degree of the sign.
            if (Zodiac.Deg(prog[0]).StartsWith("29°") && Ephemeris.Norm(prog[0]) % 30 >= 29.5)
                rd.Card("Sign at the Border", Para(book, "Special Cases", "Sign at the border."), Tone.Azure);
            // ── Меркурий, Венера, Марс ─────────────────────────────────────────────────────────────────
            rd.Card("Mercury, Venus and Mars", book.Section("Mercury, Venus and Mars"), Tone.Azure);
            // Indexed by planet number. The two null slots are never read because the loop runs
            // over 2–4.
            string[] signOf = { null, null, "Progressed Mercury in the Twelve Signs", "Progressed Venus in the Twelve Signs", "Progressed Mars in the Twelve Signs" };
            for (int i = 2; i <= 4; i++)
            {
                int sg = Zodiac.Sign(prog[i]);
                rd.Card(book.Entry(signOf[i], "Prog. " + Sym[i] + " " + In(sg), null), Tone.Gold, "Prog. " + Sym[i] + " " + In(sg) + " " + Zodiac.Deg(prog[i]) + ", " + Planets.InHouse(c.WholeSignHouse(prog[i])) + (speed[i] < 0 ? ", retrograde" : ""));
            }
            // ── углы (Асцендент и MC) ──────────────────────────────────────────────────────────────────
            rd.Card("Progressed Angles", book.Section("Progressed Angles"), Tone.Azure);
            rd.Head("Stations and Turns", "station days in the first " + Num(life, 0) + " days after birth, turned into years");
            rd.Card("Jupiter and Saturn", book.Section("Jupiter and Saturn"), Tone.Azure);
            // Stationary-planet paragraph when any station falls within two years of the age.
            if (stations.Any(e => Math.Abs(e.T - N) <= 2)) rd.Card("Stationary Planet", Para(book, "Special Cases", "Stationary planet."), Tone.Rose);
            if (Enumerable.Range(2, 5).Any(i => retroAtBirth[i]))
                rd.Card("Retrograde from birth: " + string.Join(", ", Enumerable.Range(2, 5).Where(i => retroAtBirth[i]).Select(i => Sym[i])),
                    Para(book, "Special Cases", "Retrograde from birth."), Tone.Rose);
            foreach (var e in stations)
            {
                // B < 0 marks a turn to retrograde, otherwise a turn direct. e.T is the station
                // day, read as years.
                string id = "Prog. " + Sym[e.A] + " turns " + (e.B < 0 ? "retrograde" : "direct");
                rd.Card(book.Entry("Stations and Turns of the Progressed Planets", id, null), e.B < 0 ? Tone.Rose : Tone.Azure,
                    id + " — on day " + Num(e.T, 1) + " → " + Num(birthYear + e.T, 1) + " (" + When(m.Local, e.T) + ")");
            }
            if (stations.Count == 0) rd.Note("In the " + Num(life, 0) + " days after birth none of the planets from Mercury to Saturn came to a station.");
            rd.Head("Eras of the Progressed Sun", "a change of sign changes the tone of life for three decades");
            for (int i = 0; i < sunSigns.Count; i++)
            {
                var e = sunSigns[i];
                // Eras skip entries for the sign the progressed Sun occupies now. An era's end is
                // the next ingress; the last one gets end = -1 and reads "and onwards".
                if (e.A == sunSign) continue;
                double end = i + 1 < sunSigns.Count ? sunSigns[i + 1].T : -1;
                rd.Card(book.Entry("Progressed Sun Enters a Sign", "Prog. ☉ enters " + Zodiac.Names[e.A], null), Tone.Azure,
                    "Prog. ☉ enters " + Zodiac.Names[e.A] + " — " + (e.T <= 0 ? "from birth" : "from " + Num(birthYear + e.T, 1)) + (end > 0 ? " until " + Num(birthYear + end, 1) : " and onwards"));
            }
            var cal = new System.Text.StringBuilder();
            cal.AppendLine("Progressed Moon: entry into the signs");
            // Six Moon ingresses per text row.
            for (int i = 0; i < moonSigns.Count; i += 6)
                cal.AppendLine("  " + string.Join("  ", moonSigns.Skip(i).Take(6).Select(e => Zodiac.Glyphs[e.A] + " " + Num(birthYear + e.T, 1))));
            cal.AppendLine("Progressed phases: the start of each phase");
            // Marks "now" on the exact phase entry found as ph0, not on every earlier start of the
            // same phase.
            foreach (var e in phases) cal.AppendLine("  " + Num(birthYear + e.T, 1) + " " + PhaseName[e.A] + (e.A == phase && e == ph0 ? "   ◄ now" : ""));
            cal.AppendLine("Progressed Sun: entry into the signs");
            foreach (var e in sunSigns) cal.AppendLine("  " + Zodiac.Glyphs[e.A] + " " + Num(birthYear + e.T, 1));
            cal.AppendLine("Main aspects of the progressed Sun to the natal chart");
            foreach (var r in sunAt) cal.AppendLine("  " + Num(birthYear + r.T, 1) + " prog. ☉ " + AspGlyph[r.B] + " natal " + Sym[r.A]);
            cal.AppendLine("Speed per day at birth and stations within " + Num(life, 0) + " days:");
            for (int i = 2; i < 7; i++)
            {
                var st = stations.Where(e => e.A == i).ToList();
                string head = (Sym[i] + " " + Num(c.Speed[(int)Seven[i]], 3) + "°/day").PadRight(16);
                if (st.Count == 0) cal.AppendLine("  " + head + "no stations, " + (retroAtBirth[i] ? "retrograde motion all life long" : "direct motion all life long"));
                foreach (var e in st) cal.AppendLine("  " + head + (e.B < 0 ? "retrograde" : "direct") + " station on day " + Num(e.T, 1) + " → " + Num(birthYear + e.T, 1));
            }
            rd.Calc("The Course of the Progressed Moon and the Phases over the Whole Life", cal.ToString());
            rd.Visual("Circle of Progressed Phases", () => PhaseWheel(phases, phase, phaseAngle, birthYear));
            rd.Card("The Round of the Houses and the Returns of the Moon", book.Section("The Round of the Houses and the Returns of the Moon"), Tone.Azure);
            rd.Card("Progressions Alongside Other Methods", book.Section("Progressions Alongside Other Methods"), Tone.Azure);
            var key = new System.Text.StringBuilder();
            // Day-for-a-year key: rows are decades 0–80, columns add 0–9. Each cell is the birth
            // date plus that many days. Example: row 3, column 4 is the date 34 days after birth,
            // answering to year 34.
            key.AppendLine("years" + string.Join("", Enumerable.Range(0, 10).Select(k => ("+" + k).PadLeft(10))));
            for (int row = 0; row < 9; row++)
            {
                key.Append((row * 10 < 10 ? "  " : " ") + (row * 10) + "  ");
                for (int col = 0; col < 10; col++)
                {
                    var day = m.Local.Date.AddDays(row * 10 + col);
                    key.Append((day.Day + " " + MonthShort[day.Month - 1]).PadLeft(10));
                }
                key.AppendLine();
            }
            rd.Calc("Which Day Answers Which Year (midnight local time)", key.ToString());
            return rd;
        }

        /// <summary>
        /// KindWord groups kinds into conjunction (0), harmony (sextile 1, trine 3) and tension
        /// (square 2, opposition 4), matching ToneOf.
        /// </summary>
        private sealed class Asp { public int Prog, Nat, Kind; public double Dev; public string KindWord { get { return Kind == 0 ? "conjunction" : Kind == 1 || Kind == 3 ? "harmony" : "tension"; } } }
        /// <summary>
        /// Generic event: T is days after birth (years of life). A and B depend on the producer:
        /// sign or phase for Ingresses and PhaseStarts, natal point and aspect kind for
        /// AspectTimes, planet index and direction ±1 for Stations.
        /// </summary>
        private sealed class Ev { public double T; public int A; public int B; }

        /// <summary>
        /// The first entry is the sign at t0. The scan then samples every step; on a sign change it
        /// bisects the last step 40 times and records the first moment in the new sign (hi). The
        /// 1e-9 slack keeps t1 itself in range despite accumulated rounding.
        /// </summary>
        private static List<Ev> Ingresses(Func<double, double> lon, double t0, double t1, double step)
        {
            var res = new List<Ev> { new Ev { T = t0, A = Zodiac.Sign(lon(t0)) } };
            int cur = res[0].A;
            for (double x = t0 + step; x <= t1 + 1e-9; x += step)
            {
                int s = Zodiac.Sign(lon(x));
                if (s != cur)
                {
                    double lo = x - step, hi = x;
                    for (int i = 0; i < 40; i++) { double mid = (lo + hi) / 2; if (Zodiac.Sign(lon(mid)) == cur) lo = mid; else hi = mid; }
                    res.Add(new Ev { T = hi, A = s });
                    cur = s;
                }
            }
            return res;
        }

        /// <summary>
        /// Same scan-and-bisect scheme as Ingresses, applied to the 45° phase number of Moon minus
        /// Sun, at a fixed quarter-day step.
        /// </summary>
        private static List<Ev> PhaseStarts(Func<double, double> moon, Func<double, double> sun, double t0, double t1)
        {
            Func<double, int> ph = t => (int)(Ephemeris.Norm(moon(t) - sun(t)) / 45.0) % 8;
            double step = 0.25;
            var res = new List<Ev> { new Ev { T = t0, A = ph(t0) } };
            int cur = ph(t0);
            for (double x = t0 + step; x <= t1 + 1e-9; x += step)
            {
                int s = ph(x);
                if (s != cur)
                {
                    double lo = x - step, hi = x;
                    for (int i = 0; i < 40; i++) { double mid = (lo + hi) / 2; if (ph(mid) == cur) lo = mid; else hi = mid; }
                    res.Add(new Ev { T = hi, A = s });
                    cur = s;
                }
            }
            return res;
        }

        /// <summary>
        /// For each natal point, kind and side (±angle; conjunction and opposition need only one),
        /// it tracks the signed Diff to the target longitude. It records moments where Diff goes
        /// from negative to non-negative, then refines them by 40 bisections.
        /// </summary>
        private static List<Ev> AspectTimes(Func<double, double> lon, double[] nat, double t0, double t1, double step, bool skipSelfStart)
        {
            var res = new List<Ev>();
            for (int i = 0; i < nat.Length; i++)
                for (int k = 0; k < 5; k++)
                    for (int sgn = 1; sgn >= -1; sgn -= 2)
                    {
                        if (k == 0 || k == 4) if (sgn < 0) continue;
                        double target = nat[i] + sgn * AspAngle[k];
                        double prev = t0;
                        double dPrev = Ephemeris.Diff(lon(t0), target);
                        for (double x = t0 + step; x <= t1 + 1e-9; x += step)
                        {
                            double dCur = Ephemeris.Diff(lon(x), target);
                            // The under-30° jump check keeps real passages and rejects the wrap at
                            // the point opposite the target, where Diff leaps from about −180 to
                            // +180.
                            if (dPrev < 0 && dCur >= 0 && dCur - dPrev < 30)   // «закрывающий» переход
                            {
                                double lo = prev, hi = x;
                                for (int it = 0; it < 40; it++) { double mid = (lo + hi) / 2; if (Ephemeris.Diff(lon(mid), target) < 0) lo = mid; else hi = mid; }
                                // With skipSelfStart, any conjunction found within 0.01 days of
                                // birth is dropped, not just the self-conjunction.
                                if (!(skipSelfStart && k == 0 && hi < 0.01))
                                    res.Add(new Ev { T = hi, A = i, B = k });
                            }
                            prev = x; dPrev = dCur;
                        }
                    }
            // Results from all points and kinds are merged and sorted by time.
            return res.OrderBy(e => e.T).ToList();
        }

        /// <summary>
        /// Samples the body's speed every half day from birth. A sign change (with a non-zero
        /// previous speed) is bisected 30 times, and the midpoint is stored as a station, with B =
        /// -1 when the planet turns retrograde and +1 when it turns direct.
        /// </summary>
        private static List<Ev> Stations(Body body, int index, double jb, double life)
        {
            var res = new List<Ev>();
            double prev = Ephemeris.Speed(body, jb);
            for (double x = 0.5; x <= life + 1e-9; x += 0.5)
            {
                double speed = Ephemeris.Speed(body, jb + x);
                if (Math.Sign(speed) != Math.Sign(prev) && prev != 0)
                {
                    double lo = x - 0.5, hi = x;
                    for (int k = 0; k < 30; k++) { double mid = (lo + hi) / 2; if (Math.Sign(Ephemeris.Speed(body, jb + mid)) == Math.Sign(prev)) lo = mid; else hi = mid; }
                    res.Add(new Ev { T = (lo + hi) / 2, A = index, B = speed < 0 ? -1 : 1 });
                }
                prev = speed;
            }
            return res;
        }

        private static string In(int s)
        {
            return "in " + Zodiac.In[s];
        }

        private static Tone ToneOf(int kind)
        {
            return kind == 0 ? Tone.Gold : kind == 1 || kind == 3 ? Tone.Azure : Tone.Rose;
        }

        /// <summary>
        /// Returns the first blank-line-separated paragraph of section h3 that begins with start,
        /// matched ordinally. Null when the section is missing or no paragraph matches.
        /// </summary>
        private static string Para(Book b, string h3, string start)
        {
            string s = b.Section(h3);
            return s == null ? null : s.Split(new[] { "\n\n" }, StringSplitOptions.None).FirstOrDefault(x => x.StartsWith(start, StringComparison.Ordinal));
        }

        /// <summary>
        /// Decimal year. Example: 1 July 1990 at 12:00 has DayOfYear 182, so 1990 + (181 + 0.5) /
        /// 365 ≈ 1990.497.
        /// </summary>
        private static double YearFraction(DateTime d)
        {
            int len = DateTime.IsLeapYear(d.Year) ? 366 : 365;
            return d.Year + (d.DayOfYear - 1 + d.TimeOfDay.TotalHours / 24.0) / len;
        }

        /// <summary>
        /// Converts an age in years back to a calendar month and year by adding age × Year days to
        /// the birth moment. Returns an empty string if AddDays throws, as it does when the result
        /// leaves the DateTime range.
        /// </summary>
        private static string When(DateTime birth, double age)
        {
            try { var d = birth.AddDays(age * Year); return Words.Months[d.Month - 1] + " " + d.Year; }
            catch { return ""; }
        }

        /// <summary>
        /// Fixed-point text in the Zodiac.En culture, so the decimal separator does not follow the
        /// machine's locale.
        /// </summary>
        private static string Num(double v, int digits)
        {
            return v.ToString("F" + digits, Zodiac.En);
        }

        /// <summary>
        /// Plots the progressed Moon's longitude against age. span rounds life up to a multiple of
        /// ten (96 → 100). X maps 0..span onto 44..640 px, and Y maps 0..360° onto 318..18 px, so
        /// longitude grows upward.
        /// </summary>
        private static FrameworkElement MoonCourse(Func<double, double> moon, double life, double N, double natMoon, double natAsc, int birthYear, List<Ev> signs)
        {
            var canvas = Schemes.New(660, 360);
            double span = Math.Ceiling(life / 10) * 10;
            Func<double, double> X = t => 44 + 596 * t / span;
            Func<double, double> Y = lon => 318 - 300 * Ephemeris.Norm(lon) / 360.0;
            for (int s = 0; s <= 12; s++)
            {
                double y = 318 - 300 * s / 12.0;
                // One line per 30° sign boundary, drawn stronger every third line (every 90°).
                Schemes.Line(canvas, 44, y, 640, y, Color.FromArgb(s % 3 == 0 ? (byte)80 : (byte)34, 242, 201, 107), 0.8);
                // Each sign band is 25 px high; y − 12.5 is its middle, and the extra −11 lifts
                // the glyph onto it.
                if (s < 12) Schemes.T(canvas, 22, y - 12.5 - 11, Zodiac.Glyphs[s], 15, Schemes.Dim);
            }
            for (int t = 0; t <= span; t += 10)
            {
                double x = X(t);
                Schemes.Line(canvas, x, 18, x, 318, Color.FromArgb(48, 241, 238, 255), 0.8);
                Schemes.T(canvas, x, 322, t.ToString(), 12, Schemes.Ink, true);
                Schemes.T(canvas, x, 338, (birthYear + t).ToString(), 10, Schemes.Dim, true);
            }
            Schemes.Line(canvas, 44, Y(natMoon), 640, Y(natMoon), Schemes.Azure, 1, true);
            Schemes.Line(canvas, 44, Y(natAsc), 640, Y(natAsc), Schemes.Gold, 1, true);
            Schemes.T(canvas, 530, Y(natMoon) - 17, "natal ☽", 11, Schemes.Azure);
            Schemes.T(canvas, 530, Y(natAsc) - 17, "natal Asc", 11, Schemes.Gold);
            var geo = new PathGeometry();
            PathFigure fig = null;
            double prev = -1;
            for (double t = 0; t <= life + 1e-9; t += 0.1)
            {
                double lon = moon(t);
                var pt = new Point(X(t), Y(lon));
                // A new figure starts when the longitude falls by more than 180° between samples,
                // which is the 360→0 wrap; otherwise a line would cross the whole chart.
                if (fig == null || lon < prev - 180) { fig = new PathFigure { StartPoint = pt, IsFilled = false }; geo.Figures.Add(fig); }
                else fig.Segments.Add(new LineSegment(pt, true));
                prev = lon;
            }
            canvas.Children.Add(new Path { Data = geo, Stroke = new SolidColorBrush(Schemes.Rose), StrokeThickness = 1.8 });
            // The age marker and dot are drawn only when N fits inside the plotted span. The
            // label's x is clamped to 70..590 so it stays on the canvas.
            if (N <= span) { double x = X(N); Schemes.Line(canvas, x, 18, x, 318, Schemes.Ink, 1.2, true);
                var dot = new Ellipse { Width = 10, Height = 10, Fill = new SolidColorBrush(Schemes.Gold) };
                Canvas.SetLeft(dot, x - 5); Canvas.SetTop(dot, Y(moon(N)) - 5); canvas.Children.Add(dot);
                Schemes.T(canvas, Math.Min(Math.Max(x, 70), 590), 0, "date: " + N.ToString("F1", Zodiac.En) + " yrs", 12, Schemes.Ink, true, true); }
            return canvas;
        }

        /// <summary>
        /// Draws the eight phases as ring sectors between radii 110 and 250, starting at the top
        /// (−90°) and going clockwise, since screen y points down. The current phase is gold and
        /// stronger, the first four azure, the last four rose. A needle and pin point at the
        /// current elongation.
        /// </summary>
        private static FrameworkElement PhaseWheel(List<Ev> phases, int phase, double angle, double birthYear)
        {
            var canvas = Schemes.New(560, 560);
            for (int s = 0; s < 8; s++)
            {
                double a0 = (-90 + s * 45) * Math.PI / 180, a1 = (-90 + (s + 1) * 45) * Math.PI / 180;
                Color col = s == phase ? Schemes.Gold : s < 4 ? Schemes.Azure : Schemes.Rose;
                var fig = new PathFigure { StartPoint = new Point(280 + 110 * Math.Cos(a0), 280 + 110 * Math.Sin(a0)), IsClosed = true };
                fig.Segments.Add(new LineSegment(new Point(280 + 250 * Math.Cos(a0), 280 + 250 * Math.Sin(a0)), true));
                fig.Segments.Add(new ArcSegment(new Point(280 + 250 * Math.Cos(a1), 280 + 250 * Math.Sin(a1)), new Size(250, 250), 0, false, SweepDirection.Clockwise, true));
                fig.Segments.Add(new LineSegment(new Point(280 + 110 * Math.Cos(a1), 280 + 110 * Math.Sin(a1)), true));
                fig.Segments.Add(new ArcSegment(new Point(280 + 110 * Math.Cos(a0), 280 + 110 * Math.Sin(a0)), new Size(110, 110), 0, false, SweepDirection.Counterclockwise, true));
                var geo = new PathGeometry(); geo.Figures.Add(fig);
                canvas.Children.Add(new Path { Data = geo, Fill = new SolidColorBrush(Color.FromArgb(s == phase ? (byte)72 : (byte)24, col.R, col.G, col.B)), Stroke = new SolidColorBrush(Color.FromArgb(144, 242, 201, 107)), StrokeThickness = s == phase ? 1.8 : 0.8 });
                double am = (-90 + s * 45 + 22.5) * Math.PI / 180;
                double lx = 280 + 182 * Math.Cos(am), ly = 280 + 182 * Math.Sin(am);
                string[] nm = PhaseName[s].Split(' ');
                double ty = ly - 38;
                foreach (string w in nm) { Schemes.T(canvas, lx, ty, w, 13, s == phase ? Schemes.Gold : Schemes.Ink, true, s == phase); ty += 17; }
                // Start years of this phase, leaving out the entry at birth (T ≤ 0.01). The first
                // three go on one line, the rest on a second.
                var times = phases.Where(e => e.A == s && e.T > 0.01).Select(e => (birthYear + e.T).ToString("F1", Zodiac.En)).ToList();
                Schemes.T(canvas, lx, ty + 2, string.Join(" · ", times.Take(3)), 12, Schemes.Dim, true);
                if (times.Count > 3) Schemes.T(canvas, lx, ty + 18, string.Join(" · ", times.Skip(3)), 12, Schemes.Dim, true);
            }
            Schemes.Ring(canvas, 280, 280, 110, Schemes.Hair, 1);
            double arg = (-90 + angle) * Math.PI / 180;
            Schemes.Line(canvas, 280 + 48 * Math.Cos(arg), 280 + 48 * Math.Sin(arg), 280 + 106 * Math.Cos(arg), 280 + 106 * Math.Sin(arg), Schemes.Gold, 2.2);
            var pin = new Ellipse { Width = 12, Height = 12, Fill = new SolidColorBrush(Schemes.Gold) };
            Canvas.SetLeft(pin, 280 + 242 * Math.Cos(arg) - 6); Canvas.SetTop(pin, 280 + 242 * Math.Sin(arg) - 6);
            canvas.Children.Add(pin);
            Schemes.Disk(canvas, 280, 280, 44, Schemes.Gold, true);
            Schemes.T(canvas, 280, 260, "☽ − ☉", 13, Schemes.Ink, true);
            Schemes.T(canvas, 280, 278, angle.ToString("F1", Zodiac.En) + "°", 16, Schemes.Gold, true, true);
            return canvas;
        }
    }
}
