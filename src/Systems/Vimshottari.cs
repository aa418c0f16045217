/*
 * Builds a Vimshottari dasha reading from a birth moment and a target date. Compute fills a Sky
 * snapshot with the sidereal longitudes of nine bodies and the lagna. It then uses the Moon's
 * nakshatra to find how much of the first mahadasha was left at birth, and lays out mahadashas one
 * after another from that back-dated start. The mahadasha holding the target is split into
 * antardashas, and the antardasha holding the target into pratyantardashas. These periods and the
 * Sky feed tiles, a calculation transcript, tables, book cards and two drawings, which are handed
 * to Reading as lambdas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Astrograph.Controls;
using Astrograph.Core;
using Words = Astrograph.Core.Words;

namespace Astrograph.Systems
{
    public sealed class Vimshottari : NumSystem
    {
        /// <summary>
        /// Days per year; every period length in years is turned into Julian-day spans by
        /// multiplying by this.
        /// </summary>
        const double Year = 365.25;
        /// <summary>
        /// Indexed by a lord's position in IndiaSky.DashaOrder (see the mahadasha card title), not
        /// by (int)Body.
        /// </summary>
        static readonly string[] YearWord = { "seven", "twenty", "six", "ten", "seven",
            "eighteen", "sixteen", "nineteen", "seventeen" };

        /// <summary>
        /// Exaltation sign index per body, indexed by (int)Body; the fall sign is taken as the
        /// opposite sign, six signs on.
        /// </summary>
        static readonly int[] Exalt = { 0, 1, 5, 11, 9, 3, 6, 1, 7 };
        /// <summary>
        /// Own signs per body, indexed by (int)Body; Dignity checks these only after exaltation and
        /// fall.
        /// </summary>
        static readonly int[][] Own =
        {
            new[] { 4 }, new[] { 3 }, new[] { 2, 5 }, new[] { 1, 6 }, new[] { 0, 7 },
            new[] { 8, 11 }, new[] { 9, 10 }, new[] { 10 }, new[] { 11 }
        };
        /// <summary>
        /// Per body: sign index, start degree and end degree inside that sign; InMula treats the
        /// range as half-open.
        /// </summary>
        static readonly double[][] Mula =
        {
            new[] { 4d, 0, 20 }, new[] { 1d, 4, 30 }, new[] { 5d, 16, 20 }, new[] { 6d, 0, 15 },
            new[] { 0d, 0, 12 }, new[] { 8d, 0, 10 }, new[] { 10d, 0, 20 }, new[] { 2d, 0, 30 },
            new[] { 8d, 0, 30 }
        };
        /// <summary>
        /// Natural friends per body, indexed by (int)Body; a body missing from both this row and
        /// the Enemies row counts as neutral.
        /// </summary>
        static readonly Body[][] Friends =
        {
            new[] { Body.Moon, Body.Mars, Body.Jupiter }, new[] { Body.Sun, Body.Mercury },
            new[] { Body.Sun, Body.Venus }, new[] { Body.Mercury, Body.Saturn },
            new[] { Body.Sun, Body.Moon, Body.Jupiter }, new[] { Body.Sun, Body.Moon, Body.Mars },
            new[] { Body.Mercury, Body.Venus }, new[] { Body.Mercury, Body.Venus, Body.Saturn },
            new[] { Body.Mars, Body.Jupiter }
        };
        static readonly Body[][] Enemies =
        {
            new[] { Body.Venus, Body.Saturn }, new Body[0], new[] { Body.Moon },
            new[] { Body.Sun, Body.Moon }, new[] { Body.Mercury }, new[] { Body.Mercury, Body.Venus },
            new[] { Body.Sun, Body.Moon, Body.Mars }, new[] { Body.Sun, Body.Moon, Body.Mars },
            new[] { Body.Sun, Body.Moon }
        };

        /// <summary>
        /// Sidereal snapshot of the birth chart; Compute must fill Sid for all nine bodies and
        /// Lagna before any method is called.
        /// </summary>
        sealed class Sky
        {
            public Chart C;
            public double[] Sid = new double[9];
            public double Lagna;
            public double Ay;

            public int LagnaSign => Zodiac.Sign(Lagna);
            public int Sign(Body b) => Zodiac.Sign(Sid[(int)b]);
            /// <summary>
            /// Whole-sign house, counted from the lagna sign: lagna sign 10 and body sign 1 gives
            /// (1 − 10 + 12) % 12 + 1 = 4.
            /// </summary>
            public int House(Body b) => (Sign(b) - LagnaSign + 12) % 12 + 1;
            /// <summary>
            /// Houses whose sign ruler is b, found by walking the twelve signs from the lagna; the
            /// list is empty when b rules no sign.
            /// </summary>
            public List<int> Owns(Body b)
            {
                var h = new List<int>();
                for (int i = 1; i <= 12; i++)
                    if (Zodiac.Ruler[(LagnaSign + i - 1) % 12] == b) h.Add(i);
                return h;
            }
            /// <summary>
            /// Counts a body as maraka when it rules the 2nd or 7th house.
            /// </summary>
            public bool Maraka(Body b) { var o = Owns(b); return o.Contains(2) || o.Contains(7); }
            public int Dig(Body b) => Dignity(b, Sign(b));
            /// <summary>
            /// Applies only to a fallen body (dignity −2). Fall is cancelled when the fallen body's
            /// sign lord sits in house 1, 4, 7 or 10 from the lagna, or 1, 4, 7 or 10 signs from
            /// the Moon's sign.
            /// </summary>
            public bool NichaBhanga(Body b)
            {
                if (Dig(b) != -2) return false;
                var lord = Zodiac.Ruler[Sign(b)];
                return House(lord) % 3 == 1 ||
                       ((Sign(lord) - Sign(Body.Moon) + 12) % 12 + 1) % 3 == 1;
            }
        }

        /// <summary>
        /// Returns +1 for a friend, −1 for an enemy and 0 for neutral; a body is its own friend, so
        /// a lord that rules its own sign never scores neutral.
        /// </summary>
        static int Relation(Body a, Body b)
        {
            if (a == b) return 1;
            if (Friends[(int)a].Contains(b)) return 1;
            if (Enemies[(int)a].Contains(b)) return -1;
            return 0;
        }
        /// <summary>
        /// Scores a body in a sign: 3 exaltation, −2 fall, 2 own sign, otherwise the relation to
        /// the sign ruler. Exaltation is tested first, so a sign that is both exaltation and own
        /// gives 3. With exaltation at sign 1, sign 7 gives −2.
        /// </summary>
        static int Dignity(Body b, int sign)
        {
            int exalt = Exalt[(int)b];
            if (sign == exalt) return 3;
            if (sign == (exalt + 6) % 12) return -2;
            if (Own[(int)b].Contains(sign)) return 2;
            return Relation(b, Zodiac.Ruler[sign]);
        }
        static string DignityWord(int d) => d switch
        {
            3 => "in exaltation", 2 => "in its own sign", 1 => "in a friendly sign",
            -1 => "in an enemy sign", -2 => "in fall", _ => "in a neutral sign"
        };
        /// <summary>
        /// Compares the degree within the sign (sid % 30) with the body's Mula range, so the start
        /// degree counts and the end degree does not.
        /// </summary>
        static bool InMula(Body b, double sid)
        {
            var m = Mula[(int)b];
            return Zodiac.Sign(sid) == (int)m[0] && sid % 30 >= m[1] && sid % 30 < m[2];
        }
        static string Of(Body b) => (b == Body.Sun || b == Body.Moon ? "the " : "") + Planets.Name(b);
        static string Houses(List<int> h) => string.Join(" and ", h.Select(x => Words.Ord(x)));
        /// <summary>
        /// Builds the one-line chart judgement used in the mahadasha table and the Judgement cards.
        /// Nodes get no dignity. Instead they list the seven planets sharing their sign and defer
        /// to that sign's lord.
        /// </summary>
        static string Judge(Sky s, Body b)
        {
            int sign = s.Sign(b);
            var lord = Zodiac.Ruler[sign];
            string place = Words.Ord(s.House(b)) + " house, " +
                Zodiac.Glyphs[sign] + " " + Zodiac.Names[sign];
            if (b == Body.Rahu || b == Body.Ketu)
            {
                var with = string.Join(", ", Planets.Seven
                    .Where(p => s.Sign(p) == sign).Select(p => Of(p)));
                return place + (with.Length > 0 ? ", with " + with : "") +
                    "; gives the fruits of the sign lord — " + Of(lord);
            }
            int d = s.Dig(b);
            string dig = d switch
            {
                3 => "exaltation", 2 => "own sign", 1 => "friendly sign (" + Planets.Name(lord) + ")",
                -1 => "enemy sign (" + Planets.Name(lord) + ")",
                -2 => "fall" + (s.NichaBhanga(b) ? ", cancelled" : ""),
                _ => "neutral sign (" + Planets.Name(lord) + ")"
            };
            if (InMula(b, s.Sid[(int)b])) dig += ", mulatrikona";
            return place + ", " + dig + "; lord of the " + Houses(s.Owns(b)) +
                (s.Maraka(b) ? " (maraka)" : "");
        }

        /// <summary>
        /// A dasha span in Julian days (UT); Cycle is the pass through the 120-year circle that the
        /// mahadasha belongs to, and subperiods copy it.
        /// </summary>
        sealed class Period
        {
            public Body Lord;
            public double Start, End;
            public int Cycle;
            public double Years => (End - Start) / Year;
            /// <summary>
            /// Half-open, so a moment exactly at a boundary belongs to the later period and First()
            /// picks a single match.
            /// </summary>
            public bool Has(double jd) => jd >= Start && jd < End;
        }
        /// <summary>
        /// Cuts a parent span into nine back-to-back subperiods in DashaOrder, starting at `first`.
        /// Each lasts parentYears × Years(lord) / 120 years: with parentYears 20 and Years(lord) 6
        /// that is 1.0 year. Each Start is the previous End.
        /// </summary>
        static List<Period> Split(Period parent, double parentYears, Body first, int level)
        {
            var list = new List<Period>();
            double t = parent.Start; int i0 = IndiaSky.OrderIndex(first);
            for (int k = 0; k < 9; k++)
            {
                var lord = IndiaSky.DashaOrder[(i0 + k) % 9];
                double y = parentYears * IndiaSky.Years(lord) / 120.0;
                list.Add(new Period { Lord = lord, Start = t, End = t + y * Year, Cycle = parent.Cycle });
                t += y * Year;
            }
            return list;
        }
        /// <summary>
        /// Formats years as y-m-d with 12 months a year and 30-day months. The 1e-9 keeps floor
        /// from dropping a unit on float noise. Carries fix rounding: 2.9999 y gives months
        /// 11.9988, d = round(29.96) = 30 → 0, mo 12 → 0, result "3-0-0".
        /// </summary>
        static string Ymd(double years)
        {
            int y = (int)Math.Floor(years + 1e-9);
            double months = (years - y) * 12;
            int mo = (int)Math.Floor(months + 1e-9);
            int d = (int)Math.Round((months - mo) * 30);
            if (d == 30) { d = 0; mo++; }
            if (mo == 12) { mo = 0; y++; }
            return y + "-" + mo + "-" + d;
        }

        public override int BookNo => 20;
        public override string Name => "Vimshottari Dasha";
        public override string Icon => "\uE81C";
        public override Field[] Fields => new[]
        {
            Field.Date, Field.Time, Field.Place, Field.Lat, Field.Lon, Field.Zone,
            Field.Target, Field.TargetTime
        };

        public override Reading Compute(Profile p)
        {
            var m = p.NeedBirth();
            var tm = p.TargetMoment();
            // Every period lookup below needs the target at or after birth, so an earlier target
            // is rejected with a message instead of a failed search.
            if (tm.JdUT < m.JdUT) throw new NeedInput(
                "The calculation date is earlier than birth. In the field “" +
                Field.Target.Label + "” enter a date after " + m.Local.ToString("dd.MM.yyyy") +
                " or leave it empty.");
            var book = Book;
            var s = new Sky();
            s.C = Chart.Of(m);
            s.Ay = s.C.Ayanamsa;
            s.Lagna = s.C.SidAsc;
            foreach (var b in Planets.Nine)
                s.Sid[(int)b] = s.C.Sid(b);

            double moonSid = s.Sid[(int)Body.Moon];
            int na = IndiaSky.Nakshatra(moonSid);
            var mlord = IndiaSky.Lord(na);
            int years0 = IndiaSky.Years(mlord);
            // Fraction of the Moon's nakshatra (13.333° wide) already covered. For na 1 and the
            // Moon at 20°: (20 − 13.333) / 13.333 = 0.5. With a 10-year lord that leaves rem 5
            // years, and start0 lies 5 × 365.25 days before birth.
            double passed = (moonSid - na * (360.0 / 27)) / (360.0 / 27);
            double rem = (1 - passed) * years0;
            // The first mahadasha is placed so that its full length would have started before
            // birth; the part before birth is cut off only when shown (span, tables).
            double start0 = m.JdUT - passed * years0 * Year;

            // цикл мahаdasha
            var mahas = new List<Period>();
            {
                double t = start0; int i0 = IndiaSky.OrderIndex(mlord);
                // Generates past both the target and one full 120-year circle, plus a day, so the
                // target always falls inside some mahadasha and the first circle is complete for
                // the circle drawing and the table.
                double need = Math.Max(tm.JdUT, start0 + 120 * Year) + 1;
                // `k < 9` guarantees at least one full round of lords; Cycle becomes 2 from the
                // tenth mahadasha on.
                for (int k = 0; t < need || k < 9; k++)
                {
                    var lord = IndiaSky.DashaOrder[(i0 + k) % 9];
                    mahas.Add(new Period { Lord = lord, Start = t,
                        End = t + IndiaSky.Years(lord) * Year, Cycle = k / 9 + 1 });
                    t += IndiaSky.Years(lord) * Year;
                }
            }
            // Antardashas use the lord's nominal years, not maha.Years; for a normal mahadasha
            // these are equal.
            var maha = mahas.First(t => t.Has(tm.JdUT));
            var antars = Split(maha, IndiaSky.Years(maha.Lord), maha.Lord, 2);
            var antar = antars.First(t => t.Has(tm.JdUT));
            var pratys = Split(antar, antar.Years, antar.Lord, 3);
            var prat = pratys.First(t => t.Has(tm.JdUT));

            Func<double, string> date = jd => IndiaSky.Date(jd, m);
            // Clamps the start to birth, so the first mahadasha reads from birth rather than from
            // its back-dated start.
            Func<Period, string> span = pr => date(Math.Max(pr.Start, m.JdUT)) + " – " + date(pr.End);
            Func<double, double> age = jd => (jd - m.JdUT) / Year;

            var r = new Reading();
            r.Tiles(
                new Tile("Nakshatra of the Moon", IndiaSky.NakLabel(na),
                    "lord " + Planets.Name(mlord) + ", " + years0 + " years"),
                new Tile("Remainder of the first dasha",
                    IndiaSky.Num(rem, "0.000") + " y.", "until " + date(start0 + years0 * Year)),
                new Tile("Mahadasha", IndiaSky.GlyphName(maha.Lord), date(maha.Start) + " – " + date(maha.End)),
                new Tile("Antardasha", Planets.Glyph(maha.Lord) + " / " + IndiaSky.GlyphName(antar.Lord),
                    "until " + date(antar.End)),
                new Tile("Pratyantardasha", IndiaSky.GlyphName(prat.Lord), date(prat.Start) + " – " + date(prat.End)));

            // Copied into locals so the drawing lambda captures plain values.
            double birthJd = m.JdUT, targetJd = tm.JdUT;
            r.Portrait("The circle of one hundred and twenty years",
                () => DrawCircle(mahas, maha, antar, prat, birthJd, targetJd, start0, m));

            // ---------- расчёт ----------
            {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Birth: " + (m));
            sb.AppendLine("Ayanamsha (Lahiri) " + IndiaSky.Dm(s.Ay) + "; houses — whole signs from the lagna");
            sb.AppendLine("sidereal lagna " + Zodiac.Short(s.Lagna) + " (" + Zodiac.Names[s.LagnaSign] + ")");
            foreach (var b in new[] { Body.Sun, Body.Moon, Body.Mars, Body.Mercury, Body.Jupiter,
                Body.Venus, Body.Saturn, Body.Rahu, Body.Ketu })
                sb.AppendLine("  " + Planets.Glyph(b) + " " + Planets.Name(b).PadRight(9) +
                    Zodiac.Short(s.Sid[(int)b]).PadRight(10) + Words.Ord(s.House(b)).PadLeft(4) +
                    " house" + (s.C.Retro(b) ? "  R" : ""));
            sb.AppendLine();
            sb.AppendLine("sidereal Moon " + Zodiac.Short(moonSid) + " = " + IndiaSky.Num(moonSid, "0.000") + "°");
            sb.AppendLine(IndiaSky.Num(moonSid, "0.000") + " : 13.333 = " + IndiaSky.Num(moonSid / (360.0 / 27), "0.000") +
                " → whole part " + na + ", nakshatra No. " + (na + 1) + " — " + IndiaSky.Nakshatras[na]);
            sb.AppendLine(IndiaSky.Nakshatras[na] + ": " + IndiaSky.Dm(na * (360.0 / 27)) + " – " +
                IndiaSky.Dm((na + 1) * (360.0 / 27)) + " (" + Zodiac.Short(na * (360.0 / 27)) + " – " +
                Zodiac.Short((na + 1) * (360.0 / 27) - 1e-9) + "), lord — " + Planets.Name(mlord) + ", " + years0 + " years");
            sb.AppendLine("passed (" + IndiaSky.Num(moonSid, "0.000") + " − " + IndiaSky.Num(na * (360.0 / 27), "0.000") + ") : 13.333 = " +
                IndiaSky.Num(passed, "0.0000") + " (" + IndiaSky.Num(passed * 100, "0.0") + " % of the nakshatra)");
            sb.AppendLine("remainder (1 − " + IndiaSky.Num(passed, "0.0000") + ") × " + years0 + " = " +
                IndiaSky.Num(rem, "0.000") + " years = " + Math.Round(rem * Year) + " days");
            sb.AppendLine("dasha of " + Of(mlord) + ": from birth " + date(m.JdUT) + " to " +
                date(start0 + years0 * Year));
            sb.AppendLine("(the full dasha of " + Of(mlord) + " “began” " + date(start0) +
                ", " + IndiaSky.Num(passed * years0, "0.00") + " years before birth)");
            sb.AppendLine();
            sb.AppendLine("For the date " + tm.Local.ToString("dd.MM.yyyy HH:mm") + " (age " +
                IndiaSky.Num(age(tm.JdUT), "0.0") + "):");
            sb.AppendLine("mahadasha     " + IndiaSky.GlyphName(maha.Lord).PadRight(12) + span(maha) +
                (maha.Cycle > 1 ? "  (" + Words.Ord(maha.Cycle) + " circle)" : ""));
            sb.AppendLine("antardasha    " + (Planets.Name(maha.Lord) + " / " + Planets.Name(antar.Lord)).PadRight(20) +
                span(antar) + "   " + IndiaSky.Years(maha.Lord) + " × " + IndiaSky.Years(antar.Lord) +
                " / 120 = " + IndiaSky.Num(antar.Years, "0.000") + " y.");
            sb.AppendLine("pratyantara   " + Planets.Name(prat.Lord).PadRight(20) + span(prat) +
                "   " + IndiaSky.Years(maha.Lord) + " × " + IndiaSky.Years(antar.Lord) + " × " +
                IndiaSky.Years(prat.Lord) + " / 14 400 = " + IndiaSky.Num(prat.Years, "0.000") + " y. ≈ " +
                Math.Round(prat.Years * Year) + " days");
            // Position of the antardasha lord's sign counted from the mahadasha lord's sign,
            // 1..12: signs 3 and 1 give (1 − 3 + 12) % 12 + 1 = 11.
            int place = (s.Sign(antar.Lord) - s.Sign(maha.Lord) + 12) % 12 + 1;
            sb.AppendLine("lord of the antardasha — in the " + Words.Ord(place) + " place from the lord of the mahadasha → " +
                PlaceWord(place) + "; natural friendship: " + RelWord(Relation(maha.Lord, antar.Lord)));
            r.Calc("Calculation", sb.ToString());
            }

            // ---------- таблица махадаш ----------
            {
                var rows = new List<string[]>();
                // Shows mahadashas that end after birth, up to the end of the first circle or the
                // target if later, which drops the extra period generated past the circle.
                foreach (var pr in mahas.Where(q => q.End > m.JdUT &&
                    q.Start <= Math.Max(targetJd, start0 + 120 * Year - 1)))
                    rows.Add(new[]
                    {
                        (pr == maha ? "▸ " : "") + IndiaSky.GlyphName(pr.Lord) +
                            (pr.Cycle > 1 ? " (" + Words.Ord(pr.Cycle) + " circle)" : ""),
                        span(pr), IndiaSky.Num(age(Math.Max(pr.Start, m.JdUT)), "0.0") + " – " +
                            IndiaSky.Num(age(pr.End), "0.0"),
                        Judge(s, pr.Lord)
                    });
                r.Visual("Mahadashas of life (▸ on the date)",
                    () => Vis.Table(new[] { "Mahadasha", "Term", "Age", "Lord in the chart" }, rows));
                r.Visual("Life ribbon: mahadashas and antardashas",
                    () => DrawRibbon(mahas, m, targetJd));

                // ---------- антардашi mahадashи ----------
                var arows = antars.Select(a =>
                {
                    // Same sign-to-sign count as in the transcript, done for each antardasha lord.
                    int pl = (s.Sign(a.Lord) - s.Sign(maha.Lord) + 12) % 12 + 1;
                    return new[]
                    {
                        (a == antar ? "▸ " : "") + Planets.Glyph(maha.Lord) + " / " +
                            IndiaSky.GlyphName(a.Lord),
                        a.End <= m.JdUT ? "before birth" : span(a), Ymd(a.Years),
                        Words.Ord(pl) + " place, " + PlaceWord(pl), RelWord(Relation(maha.Lord, a.Lord))
                    };
                }).ToList();
                r.Visual("Antardashas of the mahadasha of " + Of(maha.Lord) + " (y-m-d, month = 30 d.)",
                    () => IndiaSky.Fit(Vis.Table(
                        new[] { "Antardasha", "Term", "Length", "From the mahadasha lord", "Friendship" }, arows), 620));
                var prows = pratys.Select(a => new[]
                {
                    (a == prat ? "▸ " : "") + IndiaSky.GlyphName(a.Lord),
                    a.End <= m.JdUT ? "before birth" : span(a), Math.Round(a.Years * Year) + " days"
                }).ToList();
                r.Visual("Pratyantardashas of the antardasha " + Planets.Name(maha.Lord) + " / " + Planets.Name(antar.Lord),
                    () => IndiaSky.Fit(Vis.Table(new[] { "Pratyantardasha", "Term", "Length" }, prows), 620));
            }

            // ---------- интерпретация ----------
            r.Head("Now: " + Planets.Name(maha.Lord) + " / " + Planets.Name(antar.Lord) + " / " + Planets.Name(prat.Lord),
                "on " + tm.Local.ToString("dd.MM.yyyy") + "; mahadasha " + span(maha));

            // YearWord is looked up by dasha order position, matching the array's layout.
            r.Card("Mahadasha of " + Of(maha.Lord) + ", " + YearWord[IndiaSky.OrderIndex(maha.Lord)] + " years",
                book.Section(Planets.Glyph(maha.Lord) + " " + Planets.Name(maha.Lord) + ","), Tone.Gold);

            Judgement(r, book, s, maha.Lord, "Lord of the mahadasha");
            // When both lords are the same body, its judgement is shown only once.
            if (antar.Lord != maha.Lord)
                Judgement(r, book, s, antar.Lord, "Lord of the antardasha");

            SpecialCases(r, book, s, m, maha, antar, mahas, targetJd, passed, start0);

            r.Head("Antardashas of the mahadasha of " + Of(maha.Lord),
                "nine subperiods in circular order, beginning with the lord himself");
            foreach (var a in antars)
            {
                var e = book.Entry("Mahadasha and Antardasha",
                    Planets.Glyph(maha.Lord) + " " + Planets.Name(maha.Lord) + " — " + Planets.Glyph(a.Lord) +
                        " " + Planets.Name(a.Lord), null);
                string when = a.End <= m.JdUT ? "before birth" : span(a);
                r.Card(e, a == antar ? Tone.Gold : Tone.Azure, (a == antar ? "▸ " : "") + (e != null ? e.Key : "") + " · " + when);
            }

            r.Note(book.Section("Houses, Dignities and the Bond of the Two Lords"));
            r.Head("Dasha lords in the birth chart", "house from the lagna and dignity of each lord — in the order of life");
            // The first nine mahadashas make one full circle beginning with the lord running at
            // birth.
            foreach (var pr in mahas.Take(9))
            {
                var lord = pr.Lord;
                string when = span(pr);
                var e = book.Entry("Dasha Lord in the Twelve Houses",
                    Planets.Glyph(lord) + " " + Planets.Name(lord) + " " + Planets.InHouse(s.House(lord)), null);
                r.Card(e, pr == maha ? Tone.Gold : Tone.Azure, (e != null ? e.Key : "") + " · dasha " + when);
                int d = s.Dig(lord);
                if (d != 0)
                {
                    e = book.Entry("Dasha Lord in the Five Dignities",
                        Planets.Glyph(lord) + " " + Planets.Name(lord) + " " + DignityWord(d), null);
                    r.Card(e, d < 0 ? Tone.Rose : Tone.Gold, (e != null ? e.Key : "") + " — " + Zodiac.Names[s.Sign(lord)]);
                }
            }
            return r;
        }

        /// <summary>
        /// Grades an antardasha by its place from the mahadasha lord: 6, 8 and 12 are heavy, 2 and
        /// 3 middling, the rest light.
        /// </summary>
        static string PlaceWord(int place) => place switch
        {
            6 or 8 or 12 => "subperiod heavy",
            2 or 3 => "middling",
            _ => "subperiod light"
        };
        static string RelWord(int rel) => rel > 0 ? "friend" : rel < 0 ? "enemy" : "neutral";

        /// <summary>
        /// Adds a house card for the lord. A dignity card follows only when the dignity is not
        /// neutral, in rose for enemy sign or fall and gold otherwise.
        /// </summary>
        static void Judgement(Reading r, Book book, Sky s, Body lord, string who)
        {
            var e = book.Entry("Dasha Lord in the Twelve Houses",
                Planets.Glyph(lord) + " " + Planets.Name(lord) + " " + Planets.InHouse(s.House(lord)), null);
            r.Card(e, Tone.Azure, who + ": " + (e != null ? e.Key : "") + " — " + Judge(s, lord));
            int d = s.Dig(lord);
            if (d != 0)
            {
                e = book.Entry("Dasha Lord in the Five Dignities",
                    Planets.Glyph(lord) + " " + Planets.Name(lord) + " " + DignityWord(d), null);
                r.Card(e, d < 0 ? Tone.Rose : Tone.Gold, who + ": " + (e != null ? e.Key : ""));
            }
        }

        static void SpecialCases(Reading r, Book book, Sky s, Moment m, Period maha,
            Period antar, List<Period> mahas, double jd, double passed, double start0)
        {
            // Within 2% of either edge of the nakshatra the starting lord and remainder are
            // sensitive to small errors in the Moon's position.
            if (passed < 0.02 || passed > 0.98)
                r.Card("The Moon at the border of a nakshatra (passed " +
                    IndiaSky.Num(passed * 100, "0.0") + " %)",
                    IndiaSky.Paragraph(book, "Special Cases", "Moon at the border"), Tone.Rose);
            // Months to the nearer mahadasha boundary, with the start clamped to birth: a target 3
            // months before maha.End gives 3.
            double junction = Math.Min(jd - Math.Max(maha.Start, m.JdUT), maha.End - jd) / Year * 12;
            if (junction < 6)
                if (!(maha == mahas[0] && jd - m.JdUT < maha.End - jd))
                    r.Card("Junction of dashas: to or from the change of mahadasha — " +
                        IndiaSky.Num(junction, "0.0") + " months",
                        IndiaSky.Paragraph(book, "Special Cases", "Sandhi"), Tone.Rose);
            if (maha.Lord == Body.Rahu || maha.Lord == Body.Ketu || antar.Lord == Body.Rahu || antar.Lord == Body.Ketu)
                r.Card("The nodes among the lords of the date",
                    IndiaSky.Paragraph(book, "Special Cases", "Nodes"), Tone.Azure);
            var marakas = new List<string>();
            // Distinct keeps one line when the mahadasha and antardasha share a lord. Ruling the
            // 2nd or 7th takes precedence over standing there.
            foreach (var lord in new[] { maha.Lord, antar.Lord }.Distinct())
                if (s.Maraka(lord)) marakas.Add(Planets.Name(lord) + " — lord of the " + Houses(s.Owns(lord)));
                else if (s.House(lord) == 2 || s.House(lord) == 7)
                    marakas.Add(Planets.Name(lord) + " stands " + Planets.InHouse(s.House(lord)));
            if (marakas.Count > 0)
                r.Card("Marakas: " + string.Join("; ", marakas),
                    IndiaSky.Paragraph(book, "Special Cases", "Marakas"), Tone.Rose);
            foreach (var lord in new[] { maha.Lord, antar.Lord }.Distinct())
                if (s.NichaBhanga(lord))
                    r.Card(Planets.Name(lord) + " in fall, but the sign lord is in a kendra — the fall is cancelled",
                        IndiaSky.Paragraph(book, "Special Cases", "Dignity cancelled"), Tone.Gold);
            // Beyond start0 + 120 years the running mahadasha belongs to a later cycle.
            if (jd > start0 + 120 * Year) r.Card("The circle of one hundred and twenty years is complete: the " +
                Words.Ord(maha.Cycle) + " circle is running",
                IndiaSky.Paragraph(book, "Special Cases", "The dashas do not repeat"), Tone.Azure);
        }

        // ---- рисунок ------------------------------------------------------------------

        static Color ToneOf(Body lord) => lord switch
        {
            Body.Sun or Body.Jupiter => Schemes.Gold,
            Body.Moon or Body.Mercury or Body.Venus => Schemes.Azure,
            _ => Schemes.Rose
        };

        /// <summary>
        /// Draws the nine lords as fixed sectors of 3° per year in DashaOrder from −90°, with the
        /// running mahadasha lord emphasised. It also draws age ticks, a life arc from birth to
        /// target, and marks where mahadashas changed. `before` is the total years of the order
        /// positions ahead of the birth lord. ang therefore puts start0 at the start of that lord's
        /// sector: with before 10, start0 is at −60°.
        /// </summary>
        static FrameworkElement DrawCircle(List<Period> mahas, Period maha, Period antar, Period prat,
            double birth, double target, double start0, Moment m)
        {
            var c = Schemes.New(620, 640);
            IndiaSky.Halo(c, 310, 316, 300, Schemes.Gold);
            int first = IndiaSky.OrderIndex(mahas[0].Lord);
            double before = 0; for (int i = 0; i < first; i++) before += IndiaSky.DashaYears[i];
            Func<double, double> ang = jd => -90 + 3 * (before + (jd - start0) / Year);
            double a0 = -90;
            for (int i = 0; i < 9; i++)
            {
                var lord = IndiaSky.DashaOrder[i];
                double a1 = a0 + 3 * IndiaSky.DashaYears[i];
                bool mine = lord == maha.Lord;
                var tone = ToneOf(lord);
                IndiaSky.Sector(c, 310, 316, 188, 256, a0 + 0.4, a1 - 0.4,
                    IndiaSky.A(mine ? (byte)85 : (byte)34, tone), IndiaSky.A(mine ? (byte)255 : (byte)128, tone),
                    mine ? 2 : 0.8);
                if (mine)
                    ((Path)c.Children[c.Children.Count - 1]).Effect =
                        new DropShadowEffect { BlurRadius = 16, ShadowDepth = 0, Color = tone, Opacity = .75 };
                double mid = (a0 + a1) / 2;
                var g = IndiaSky.At(310, 316, 234, mid);
                Wheel.Glyph(c, g, Planets.Glyph(lord), 22, tone, Planets.Name(lord));
                // Sectors of 7 years or less are labelled with the year count only, wider ones
                // also with the lord's name.
                string label = IndiaSky.DashaYears[i] <= 7
                    ? IndiaSky.DashaYears[i] + " y." : Planets.Name(lord) + " " + IndiaSky.DashaYears[i];
                IndiaSky.Tangent(c, 310, 316, 206, mid, label, 14, IndiaSky.A(232, Schemes.Ink), mine);
                a0 = a1;
            }
            // деления жизни
            for (int y = 0; y < 120; y += 10)
            {
                double a = -90 + 3 * y;
                var p = IndiaSky.At(310, 316, 256, a);
                var q = IndiaSky.At(310, 316, 262 + (y % 30 == 0 ? 10 : 6), a);
                Schemes.Line(c, p.X, p.Y, q.X, q.Y, IndiaSky.A(176, Schemes.Gold), 1.2, false);
                var t = IndiaSky.At(310, 316, 284, a);
                Schemes.T(c, t.X, t.Y - 9, y.ToString(), 12, Schemes.Dim, true);
            }
            Schemes.Ring(c, 310, 316, 256, IndiaSky.A(176, Schemes.Gold), 1.2);
            Schemes.Ring(c, 310, 316, 188, IndiaSky.A(144, Schemes.Gold), 1);
            // жизнь — дополнительная дуга внутри колец
            double birthAng = ang(birth), targetAng = ang(target);
            // Split into pieces shorter than a full turn, because a WPF ArcSegment whose start and
            // end points coincide draws nothing. A life longer than 120 years keeps wrapping, with
            // a 0.1° gap between pieces.
            for (double a = birthAng; a < targetAng - 1e-6; )
            {
                double b = Math.Min(targetAng, a + 359.9);
                LifeArc(c, 310, 316, 170, a, b);
                a = b + .1;
            }
            // Only changes after birth and up to the target are marked, each labelled with its
            // local calendar year.
            foreach (var pr in mahas.Where(x => x.Start > birth && x.Start <= target + 1))
            {
                double a = ang(pr.Start);
                var p = IndiaSky.At(310, 316, 164, a);
                var q = IndiaSky.At(310, 316, 176, a);
                Schemes.Line(c, p.X, p.Y, q.X, q.Y, Schemes.Azure, 1.2);
                var t = IndiaSky.At(310, 316, 150, a);
                Schemes.T(c, t.X, t.Y - 8, IndiaSky.Local(pr.Start, m).Year.ToString(), 11.5, Schemes.Azure, true);
            }
            var gb = IndiaSky.At(310, 316, 170, birthAng);
            var gt = IndiaSky.At(310, 316, 170, targetAng);
            Schemes.Disk(c, gb.X, gb.Y, 8, Schemes.Gold);
            Schemes.Disk(c, gt.X, gt.Y, 9, Schemes.Azure, true);
            // центр
            Schemes.T(c, 310, 224, "on " + IndiaSky.Local(target, m).ToString("dd.MM.yyyy"), 14, Schemes.Dim, true);
            Schemes.T(c, 310, 244, Planets.Glyph(maha.Lord), 46, ToneOf(maha.Lord), true);
            Schemes.T(c, 310, 304, "mahadasha of " + Of(maha.Lord), 16, Schemes.Gold, true, true);
            Schemes.T(c, 310, 328, "antardasha of " + Of(antar.Lord), 14, Schemes.Ink, true);
            Schemes.T(c, 310, 348, "pratyantara of " + Of(prat.Lord), 13, Schemes.Dim, true);
            Schemes.T(c, 310, 372, "until " + IndiaSky.Local(antar.End, m).ToString("dd.MM.yyyy"), 13, Schemes.Dim, true);
            Schemes.Disk(c, 22, 596, 7, Schemes.Gold);
            Schemes.T(c, 36, 586, "birth " + IndiaSky.Local(birth, m).ToString("dd.MM.yyyy"), 14, Schemes.Gold);
            Schemes.Disk(c, 22, 622, 7, Schemes.Azure);
            Schemes.T(c, 36, 612, "calculation date; the arc is the life lived, the numbers are the years the mahadashas change", 14, Schemes.Azure);
            Schemes.T(c, 10, 6, "three degrees per year; counted clockwise from Ketu", 14, Schemes.Dim);
            return c;
        }
        /// <summary>
        /// Draws a single arc of radius r between two angles; the large-arc flag is set when the
        /// span exceeds 180°, so WPF picks the long way round.
        /// </summary>
        static void LifeArc(Canvas c, double cx, double cy, double r, double a1, double a2)
        {
            var p1 = IndiaSky.At(cx, cy, r, a1);
            var p2 = IndiaSky.At(cx, cy, r, a2);
            var f = new PathFigure { StartPoint = p1 };
            f.Segments.Add(new ArcSegment(p2, new Size(r, r), 0, a2 - a1 > 180,
                SweepDirection.Clockwise, true));
            var g = new PathGeometry();
            g.Figures.Add(f);
            c.Children.Add(new Path { Data = g, Stroke = new SolidColorBrush(IndiaSky.A(192, Schemes.Azure)), StrokeThickness = 3 });
        }
        /// <summary>
        /// Draws a horizontal timeline with mahadasha boxes and an antardasha strip below. It runs
        /// from birth to at least 85 years of age or 5 years past the target, whichever is later.
        /// The end is then stretched to the end of the mahadasha covering it, or of the last one
        /// generated.
        /// </summary>
        static FrameworkElement DrawRibbon(List<Period> mahas, Moment m, double target)
        {
            double birth = m.JdUT;
            double end = Math.Max(target + 5 * Year, birth + 85 * Year);
            var fin = mahas.FirstOrDefault(x => x.End >= end) ?? mahas[mahas.Count - 1];
            end = fin.End;
            double total = end - birth;
            // Maps a Julian day to x between 10 and 890, clamped to the ribbon, so periods
            // reaching past either end are cut at the edge.
            Func<double, double> xOf = jd => 10 + 880 * (Math.Max(birth, Math.Min(end, jd)) - birth) / total;
            var c = Schemes.New(900, 150);
            foreach (var pr in mahas.Where(x => x.End > birth && x.Start < end))
            {
                double xa = xOf(pr.Start), xb = xOf(pr.End);
                var tone = ToneOf(pr.Lord);
                bool mine = pr.Has(target);
                Schemes.Box(c, xa + 1, 34, Math.Max(2, xb - xa - 2), 42, tone, IndiaSky.A(144, tone), false);
                if (mine) Schemes.Line(c, xa + 1, 77, xb - 1, 77, Schemes.Gold, 2.5);
                // The label shrinks with the box: glyph and name above 70 px, glyph only above 18
                // px, nothing below.
                string label = xb - xa > 70 ? Planets.Glyph(pr.Lord) + " " + Planets.Name(pr.Lord)
                    : xb - xa > 18 ? Planets.Glyph(pr.Lord) : "";
                Schemes.T(c, (xa + xb) / 2, 45, label, 14, tone, true, true);
                // Recomputes the antardashas with the same proportion as Split, drawing only those
                // overlapping the ribbon and wider than 0.5 px.
                double s = pr.Start; int i0 = IndiaSky.OrderIndex(pr.Lord);
                for (int k = 0; k < 9; k++)
                {
                    var lord = IndiaSky.DashaOrder[(i0 + k) % 9];
                    double y = IndiaSky.Years(pr.Lord) * IndiaSky.Years(lord) / 120.0 * Year;
                    double a = xOf(s), b = xOf(s + y);
                    if (s + y > birth && s < end && b - a > 0.5)
                    {
                        var tt = ToneOf(lord);
                        Schemes.Box(c, a + 0.5, 80, Math.Max(1, b - a - 1), 30, tt, IndiaSky.A(96, tt), false);
                        if (b - a > 13) Schemes.T(c, (a + b) / 2, 85, Planets.Glyph(lord), 12, tt, true);
                    }
                    s += y;
                }
            }
            // шкала
            int y0 = IndiaSky.Local(birth, m).Year, y1 = IndiaSky.Local(end, m).Year;
            // Ticks every 20 years on spans over 110 years, else every 10. The first tick is the
            // next multiple after the birth year: 1987 with step 10 starts at 1990.
            int step = (y1 - y0) > 110 ? 20 : 10;
            for (int y = (y0 / step + 1) * step; y <= y1; y += step)
            {
                // Midnight of 1 January on the local calendar, shifted to UT by the zone offset in
                // hours.
                double jd = Ephemeris.JD(y, 1, 1, 0) - m.Zone / 24.0;
                double xx = xOf(jd);
                Schemes.Line(c, xx, 112, xx, 118, Schemes.Dim, 1);
                Schemes.T(c, xx, 120, y.ToString(), 12, Schemes.Dim, true);
            }
            double xm = xOf(target);
            Schemes.Line(c, xm, 26, xm, 112, Schemes.Gold, 2);
            // The date label's x is clamped to 40..840 so the centred text stays on the canvas
            // near either edge.
            Schemes.T(c, Math.Min(840, Math.Max(40, xm)), 4, IndiaSky.Local(target, m).ToString("dd.MM.yyyy"), 13, Schemes.Gold, true, true);
            return c;
        }
    }
}
