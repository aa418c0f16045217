/*
 * Checks IndiaSky's sidereal Moon, nakshatra, pada, dasha lord and years, the search for when a
 * span of longitude begins and ends, sunrise in local time, and how it reads tables, terms and
 * definitions from a Book. The sky tests share the worked chart from Birth(); the book tests parse
 * small texts written inline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Astrograph.Core;
using Astrograph.Systems;
using Xunit;

namespace Astrograph.Tests
{
    public class IndiaSkyTests
    {
        /// <summary>
        /// One nakshatra's width, 13.333°; nakshatra n runs from n × Span to (n + 1) × Span.
        /// </summary>
        const double Span = 360.0 / 27;

        // The worked chart: 10 July 1856, 00:00 local mean time, 44°34′ N 15°19′ E.
        static Moment Birth()
        {
            return Moment.Of(new DateTime(1856, 7, 10), (15 + 19.0 / 60) / 15, 44 + 34.0 / 60, 15 + 19.0 / 60);
        }

        [Fact]
        public void BirthMoonIsInTheFourthPadaOfHastaUnderTheMoonWithUnderAYearOfItsDashaLeft()
        {
            Moment m = Birth();
            double moon = Chart.Of(m).Sid(Body.Moon);
            // 172.17° lies in nakshatra 12, from 160° to 173.33°, which the next lines name Hasta.
            Assert.Equal(172.17, moon, 0.05);
            Assert.Equal(moon, IndiaSky.MoonSid(m.JdUT), 0.001);

            int n = IndiaSky.Nakshatra(moon);
            Assert.Equal("Hasta", IndiaSky.Nakshatras[n]);
            // Each pada is a quarter of 13.333°, 3.333°: 172.17 − 160 = 12.17° is past 10°, so it
            // is the fourth.
            Assert.Equal(4, IndiaSky.Pada(moon));
            Body lord = IndiaSky.Lord(n);
            Assert.Equal(Body.Moon, lord);
            // Vimshottari's balance: the untravelled share of the nakshatra times the lord's years.
            double balance = (1 - (moon - n * Span) / Span) * IndiaSky.Years(lord);
            // 12.17° of 13.333° is travelled, leaving 0.0873 of the span; times the Moon's 10
            // years that is 0.87.
            Assert.Equal(0.87, balance, 0.01);
            // The nine subperiods fill their period only because the years make 120.
            Assert.Equal(120, IndiaSky.DashaOrder.Sum(b => IndiaSky.Years(b)));
        }

        [Fact]
        public void BoundsOfASpanBracketTheMomentAlsoWhereTheSpanEndsAt360()
        {
            double jd = Birth().JdUT;
            double from, to;
            // Bounds gets the span's start (160°) and width, the moment, and the Moon's mean
            // motion of about 13.18° a day, and returns the Julian days at which MoonSid reaches
            // the start and the end.
            IndiaSky.Bounds(IndiaSky.MoonSid, 12 * Span, Span, jd, 13.18, out from, out to);
            Assert.True(from < jd && jd < to);
            Assert.Equal(160, IndiaSky.MoonSid(from), 0.001);
            Assert.Equal(13 * Span, IndiaSky.MoonSid(to), 0.001);

            // Revati ends where the circle closes: its end is found at 0°, after the moment.
            double inRevati = IndiaSky.Solve(IndiaSky.MoonSid, 355, jd, 13.18);
            Assert.Equal(355, IndiaSky.MoonSid(inRevati), 0.001);
            Assert.Equal(26, IndiaSky.Nakshatra(IndiaSky.MoonSid(inRevati)));
            IndiaSky.Bounds(IndiaSky.MoonSid, 26 * Span, Span, inRevati, 13.18, out from, out to);
            // At 13.18° a day the 13.333° span takes about 1.01 days, hence the 1.2-day limit.
            Assert.True(from < inRevati && inRevati < to && to - from < 1.2);
            // The end is found where the longitude wraps round; Diff measures the distance across
            // 0°, so 360° and 0° both read as zero.
            Assert.Equal(0, Ephemeris.Diff(IndiaSky.MoonSid(to), 0), 3);
        }

        [Fact]
        public void SunriseIsLocalTimeOfTheDayAndNaNWhereTheSunDoesNotRise()
        {
            Moment m = Birth();
            // Sunrise returns a Julian day, and Local turns it into the moment's local time,
            // checked here at 04:25 within 5 minutes on the same date.
            double rise = IndiaSky.Sunrise(new DateTime(1856, 7, 10), m);
            DateTime local = IndiaSky.Local(rise, m);
            Assert.Equal(new DateTime(1856, 7, 10), local.Date);
            Assert.Equal(4 * 60 + 25, local.TimeOfDay.TotalMinutes, 5.0);

            // At 80° N on the June solstice the Sun stays up all day, so the result is NaN rather
            // than a time.
            Moment north = Moment.Of(new DateTime(2024, 6, 21, 12, 0, 0), 1, 80, 15);
            Assert.True(double.IsNaN(IndiaSky.Sunrise(new DateTime(2024, 6, 21), north)));
        }

        [Fact]
        public void TableRowsKeepHeaderRowsAndRowSkipsThem()
        {
            Book b = Book.Parse(string.Join("\n",
                "### The Nine Taras under the Nine Lords",
                "| =1. Janma |",
                "| Janma under the Sun | A day of the father. |",
                "| Janma under the Moon | A day of the mother. |",
                "",
                "### Remedies for the Bad Taras",
                "| =Tara | =Gift | =Deed |",
                "| Vipat | jaggery | fast |"));

            // A cell written "=text" becomes a header cell with the "=" dropped; TableRows keeps
            // such rows, so the section gives three rows.
            var rows = IndiaSky.TableRows(b, "The Nine Taras under the Nine Lords").ToList();
            Assert.Equal(3, rows.Count);
            Assert.True(rows[0].Count == 1 && rows[0][0].Header);
            Assert.Equal("1. Janma", rows[0][0].Text);

            // Row looks up the first cell but skips header rows, so "Tara", found only in the
            // header, gives null.
            Assert.Equal("jaggery", IndiaSky.Row(b, "Remedies for the Bad Taras", "Vipat")[1].Text);
            Assert.Null(IndiaSky.Row(b, "Remedies for the Bad Taras", "Tara"));
        }

        [Fact]
        public void VaraTermAndTheDefinitionForTheWordWithoutItsLead()
        {
            Book b = Book.Parse(string.Join("\n",
                "### Seven Varas",
                "☉ Ravivara — Sunday",
                ": Birth. A proud and steady nature.",
                ": Undertaking. Good for kings and fire."));
            // Term returns the entry's whole line, the dash and gloss included, for the leading
            // word.
            Assert.Equal("☉ Ravivara — Sunday", IndiaSky.Term(b, "Seven Varas", "☉ Ravivara"));

            // Defs hands on to WestLetters.DefsOf, whose class holds a Color and so cannot load
            // here; Part gets the two definitions as DefsOf gives them.
            var defs = new List<string> { "Birth. A proud and steady nature.", "Undertaking. Good for kings and fire." };
            // Part returns the text after the definition that leads with the word; with only the
            // first definition there is no match and the result is null.
            Assert.Equal("Good for kings and fire.", IndiaSky.Part(defs, "Undertaking"));
            Assert.Null(IndiaSky.Part(defs.Take(1).ToList(), "Undertaking"));
        }
    }
}
