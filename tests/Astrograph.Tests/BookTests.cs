/*
 * Tests for parsing the book text: Book.Parse reads the shared markdown-like Text into blocks and
 * entries, and the tests check how entries are looked up by heading, key and group. They also
 * cover how Starts compares prefixes, how cut-short headings find their sections, and how tables
 * keep header and group rows. Book.Get is checked for a missing book, which should come back empty
 * and cached.
 */
using System.Linq;
using Astrograph.Core;
using Xunit;

namespace Astrograph.Tests
{
    public class BookTests
    {
        // The longer heading comes first, so the exact match is seen to win over the prefix.
        const string Text = @"## Numbers
### The Twenty-Nine Numbers by Kind of Question
1
: Wrong section.

### The Twenty-Nine Numbers
Numbers in short.

10
: Ten.
1
: Illness. Recovery
  comes soon.
: Dispute. The first to speak wins.

### Judge and Reconciler
| =Reconciler | =Meaning | =Text |
| =Judge Via — the Way |
| Populus People | all | The crowd \| the mass. |

### Major Period × Subperiod
**Period of the Moon**

☉/☽
: The Moon first.

**Period of the Sun**

☉/☽
: The Sun with the Moon.

### The Sixty-Four Hexagrams
12. 否 Pi “Standstill”

Composition: ☰ over ☷.

1
: First line.
☰ 乾
| 1 | Head |

### Special Cases
Fortune. The lot
of the body.

> Mind the Moon.

- 1. One throw.
☉ Sun
: Not in the section text.

## Interpretations
先勝 Sensho — First Wins
: Good in the morning.
";

        [Fact]
        public void EntryIsFoundByKeyByGroupAndStraightUnderAnH2()
        {
            Book b = Book.Parse(Text);
            // "1" passes over "10" listed before it, and its definitions and verse lines stay whole.
            Assert.Equal("Illness. Recovery\ncomes soon.\n\nDispute. The first to speak wins.", b.Entry("The Twenty-Nine Numbers", "1").Text);
            // Entry takes the exact heading over the longer one listed first that also holds a
            // "1". The entry's Group is then the section's lead paragraph.
            Assert.Equal("Numbers in short.", b.Entry("The Twenty-Nine Numbers", "1").Group);
            // Without a group, the first of the two "☉/☽" entries (under "Period of the Moon") is
            // returned.
            Assert.Equal("The Moon first.", b.Entry("Major Period × Subperiod", "☉/☽").Text);
            Assert.Equal("The Sun with the Moon.", b.Entry("Major Period × Subperiod", "☉/☽", "Period of the Sun").Text);
            // A group that names none of the bold lines gives null, not the first entry.
            Assert.Null(b.Entry("Major Period × Subperiod", "☉/☽", "Period of Mars"));
            // The last entry stands straight under "## Interpretations", so it has an H2 but no
            // H3.
            BookEntry top = b.Entries.Last();
            Assert.Equal("Interpretations", top.H2);
            Assert.Null(top.H3);
            Assert.Equal("先勝 Sensho — First Wins", top.Key);
        }

        /// <summary>
        /// A prefix must end at a word boundary, so "1" does not match "10". A CJK character counts
        /// as its own word. Case, the variation selector, curly quotes, dashes and doubled spaces
        /// are made equal before comparing. Null text never matches.
        /// </summary>
        [Theory]
        [InlineData("10. Ten", "1.", false)]
        [InlineData("10", "1", false)]
        [InlineData("II", "I", false)]
        [InlineData("1. One", "1.", true)]
        [InlineData("House I", "house i", true)]
        [InlineData("建除", "建", true)]
        [InlineData("☉\uFE0F “Sun”  — day", "☉ \"Sun\" - day", true)]
        [InlineData("☉Sun", "☉ ", false)]
        [InlineData(null, "1", false)]
        public void StartsIsACaseBlindCanonicalPrefixToAWordBoundary(string text, string prefix, bool want)
        {
            Assert.Equal(want, Book.Starts(text, prefix));
        }

        [Fact]
        public void HeadingsMayBeCutShortButAnExactOneWins()
        {
            Book b = Book.Parse(Text);
            Assert.True(Book.SameHeading("The Twelve Heavenly Generals on the Board", "The Twelve Heavenly Generals on"));
            Assert.False(Book.SameHeading(null, "Interpretations"));
            // "The Twenty-Nine" is a cut-short heading, so it reaches both sections whose headings
            // begin with it.
            Assert.Equal(3, b.In("The Twenty-Nine").Count());
            Assert.Equal("Numbers in short.", b.Section("The Twenty-Nine Numbers"));
            // Section joins its paragraphs with blank lines and drops the quote mark and the list
            // dash. It leaves out term and definition text.
            Assert.Equal("Fortune. The lot\nof the body.\n\nMind the Moon.\n\n1. One throw.", b.Section("Special"));
            Assert.Null(b.Section("Witnesses"));
        }

        [Fact]
        public void TablesKeepHeaderAndGroupRowsAndFollowTheirParagraph()
        {
            Book b = Book.Parse(Text);
            // "=" marks a header cell. The middle row is a one-cell group row, and the escaped
            // pipe stays in the cell's text.
            var rows = b.Blocks.Single(k => k.Kind == BlockKind.Table && k.Rows.Count == 3).Rows;
            Assert.True(rows[0].All(c => c.Header) && rows[0].Count == 3);
            Assert.True(rows[1].Count == 1 && rows[1][0].Header);
            Assert.Equal(new[] { "Populus People", "all", "The crowd | the mass." }, rows[2].Select(c => c.Text));
            // A numbered head is a paragraph, and "☰ 乾" is followed at once by its table.
            int at = b.Blocks.FindIndex(k => k.Text == "The Sixty-Four Hexagrams");
            Assert.Equal(new[] { BlockKind.Para, BlockKind.Para, BlockKind.Term, BlockKind.Def, BlockKind.Para, BlockKind.Table },
                b.Blocks.Skip(at + 1).Take(6).Select(k => k.Kind));
            Assert.Equal("☰ 乾", b.Blocks[at + 5].Text);
            Assert.Equal("1", b.Blocks[at + 6].Rows[0][0].Text);
            // A row whose cells carry no "=" has no header cells.
            Assert.False(b.Blocks[at + 6].Rows[0][0].Header);
        }

        [Fact]
        public void AMissingBookIsEmptyAndKept()
        {
            // A number with no book gives an empty Book, not null. Lookups on it return null, and
            // a second Get returns the same instance.
            Book b = Book.Get(99);
            Assert.Empty(b.Blocks);
            Assert.Null(b.Entry("The Twenty-Nine Numbers", "1"));
            Assert.Null(b.Section("Special Cases"));
            Assert.Same(b, Book.Get(99));
        }
    }
}
