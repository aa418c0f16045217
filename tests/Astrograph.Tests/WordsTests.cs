/*
 * Checks the English ordinal endings from Words.Ord, and Words.Count's choice between singular and
 * plural.
 */
using Astrograph.Core;
using Xunit;

namespace Astrograph.Tests
{
    public class WordsTests
    {
        [Theory]
        [InlineData(1, "1st")]
        [InlineData(2, "2nd")]
        [InlineData(3, "3rd")]
        [InlineData(4, "4th")]
        [InlineData(12, "12th")]
        [InlineData(23, "23rd")]
        [InlineData(111, "111th")]
        public void OrdTakesTheEndingOfTheLastDigitsButTeens(int n, string want)
        {
            // 11 to 13 take "th", also inside 111 though it ends in 1; 23 takes "rd" from its 3.
            Assert.Equal(want, Words.Ord(n));
        }

        [Fact]
        public void CountIsSingularOnlyForOneAndMinusOne()
        {
            // Only 1 and -1 are singular; zero is plural, and a given irregular plural is used as
            // is.
            Assert.Equal("1 day", Words.Count(1, "day"));
            Assert.Equal("-1 day", Words.Count(-1, "day"));
            Assert.Equal("0 days", Words.Count(0, "day"));
            Assert.Equal("3 children", Words.Count(3, "child", "children"));
        }
    }
}
