using System;
using System.Collections.Generic;
using System.Linq;
using Astrograph.Core;
using Astrograph.Systems;
using Xunit;

namespace Astrograph.Tests
{
    public class TimeLordToolsTests
    {
        // The worked chart's place: 44°34′ N 15°19′ E, local mean time.
        static Chart At(DateTime local)
        {
            return Chart.Of(Moment.Of(local, (15 + 19.0 / 60) / 15, 44 + 34.0 / 60, 15 + 19.0 / 60));
        }

        [Fact]
        public void LotsSwapTheLightsBetweenNightAndDay()
        {
            // 10.07.1856 at midnight is a night birth: Fortune = Asc + ☉ − ☽, Spirit = Asc + ☽ − ☉;
            // with the worked Asc 32.857, ☉ 107.818 and ☽ 194.019 that is −53.344 → 306.656 and
            // 119.058.
            Chart night = At(new DateTime(1856, 7, 10));
            Assert.False(night.Day);
            double fortune, spirit;
            TimeLordTools.Lots(night, out fortune, out spirit);
            Assert.Equal(306.656, fortune, 0.05);
            Assert.Equal(119.058, spirit, 0.05);

            // At noon the Sun is up and the formulas turn round.
            Chart day = At(new DateTime(1856, 7, 10, 12, 0, 0));
            Assert.True(day.Day);
            TimeLordTools.Lots(day, out fortune, out spirit);
            Assert.Equal(Ephemeris.Norm(day.Asc + day[Body.Moon] - day[Body.Sun]), fortune, 1e-9);
            Assert.Equal(Ephemeris.Norm(day.Asc + day[Body.Sun] - day[Body.Moon]), spirit, 1e-9);
        }

        [Theory]
        [InlineData("10.07.1856", "09.07.1900", 43)]
        [InlineData("10.07.1856", "10.07.1900", 44)]
        [InlineData("10.07.1856", "11.07.1900", 44)]
        // Born on 29 February: in a common year the birthday is 28 February, in a leap year the
        // 29th.
        [InlineData("29.02.2000", "27.02.2001", 0)]
        [InlineData("29.02.2000", "28.02.2001", 1)]
        [InlineData("29.02.2000", "28.02.2004", 3)]
        [InlineData("29.02.2000", "29.02.2004", 4)]
        public void FullYearsTurnOnTheBirthday(string from, string to, int want)
        {
            Assert.Equal(want, TimeLordTools.FullYears(Day(from), Day(to)));
        }

        [Fact]
        public void AtAgeUndoesAge()
        {
            DateTime birth = new DateTime(1856, 7, 10, 5, 30, 0);
            // A whole age falls on the birthday, and the two turn into each other.
            Assert.Equal(birth.AddYears(10), TimeLordTools.AtAge(birth, 10));
            Assert.Equal(37.3, TimeLordTools.Age(birth, TimeLordTools.AtAge(birth, 37.3)), 1e-9);
            DateTime t = new DateTime(1943, 1, 7, 22, 15, 0);
            Assert.Equal(t, TimeLordTools.AtAge(birth, TimeLordTools.Age(birth, t)), TimeSpan.FromSeconds(1));
        }

        [Fact]
        public void MercuryTakesTheSectOfItsSideOfTheSun()
        {
            // In the worked chart Mercury (87.9°) stands behind the Sun (107.8°): it rises first
            // and is of the day.
            Chart c = At(new DateTime(1856, 7, 10));
            Assert.True(TimeLordTools.Morning(c, Body.Mercury));
            Assert.True(TimeLordTools.Diurnal(c, Body.Mercury));
            // An evening Mercury is of the night.
            Chart e = At(new DateTime(1856, 9, 20));
            Assert.True(Ephemeris.Diff(e[Body.Mercury], e[Body.Sun]) > 0);
            Assert.False(TimeLordTools.Morning(e, Body.Mercury));
            Assert.False(TimeLordTools.Diurnal(e, Body.Mercury));
            Assert.True(TimeLordTools.Diurnal(c, Body.Saturn));
            Assert.False(TimeLordTools.Diurnal(c, Body.Venus));
        }

        const string Text =
            "### Loosing of the Bond from Each Sign\n" +
            "♈ Aries\n" +
            ": The leap from Aries.\n" +
            "\n" +
            "### Loosing of the Bond\n" +
            "First, the bond is loosed.\n" +
            "\n" +
            "Then the chapter turns.\n" +
            "\n" +
            "### Major Periods\n" +
            "☉ Period of the Sun\n" +
            ": The Sun opens the day. Born by day, it is at home. Born by night, it serves. In the second cycle, born by day, it grows old.\n";

        [Fact]
        public void ParasReadTheSectionOfThatVeryName()
        {
            Book b = Book.Parse(Text);
            Assert.Equal(new[] { "First, the bond is loosed.", "Then the chapter turns." }, TimeLordTools.Paras(b, "Loosing of the Bond"));
            // Callers count the paragraphs, so a missing section gives none rather than null.
            Assert.Empty(TimeLordTools.Paras(b, "Levels of Time"));
        }

        [Fact]
        public void SplitPartsCutsAtTheHeadings()
        {
            Book b = Book.Parse(Text);
            List<KeyValuePair<string, string>> parts;
            // Firdaria's pattern for the day and night readings of a period.
            string intro = TimeLordTools.SplitParts(b.Entry("Major Periods", "☉ Period of the Sun").Text,
                @"(In the second cycle, born by day|In the second cycle, born by night|Born by day|Born by night), \S", out parts);
            Assert.Equal("The Sun opens the day.", intro);
            Assert.Equal(new[] { "Born by day", "Born by night", "In the second cycle, born by day" }, parts.Select(kv => kv.Key));
            Assert.Equal(new[] { "Born by day, it is at home.", "Born by night, it serves.", "In the second cycle, born by day, it grows old." }, parts.Select(kv => kv.Value));
            // Without a heading the whole text is the introduction.
            Assert.Equal("Only this.", TimeLordTools.SplitParts("Only this.", @"(Early years|Maturity|Old age) \(", out parts));
            Assert.Empty(parts);
        }

        static DateTime Day(string s)
        {
            return DateTime.ParseExact(s, "dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
