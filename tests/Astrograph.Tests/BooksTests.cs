using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Astrograph.Core;
using Astrograph.Systems;
using Xunit;

namespace Astrograph.Tests
{
    /// <summary>The shipped books, read through the calls that their systems make.</summary>
    public class BooksTests
    {
        /// <summary>
        /// The cells of the non-header row numbered n, as Spirito.Compute picks it (the last such
        /// row wins). Spirito reads through WestLetters.Rows, which cannot load here (its static
        /// Color field asks for PresentationCore); WestBookKit.Rows reads a section the same way.
        /// </summary>
        static List<string> Numbered(string h3, int n, int cells)
        {
            List<string> found = null;
            foreach (List<TableCell> row in WestBookKit.Rows(Book.Get(6), h3))
                if (row.Count >= cells && !row[0].Header && row[0].Text == n.ToString()) found = row.Select(c => c.Text).ToList();
            return found;
        }

        [Fact]
        public void FortuneGivesEveryKingSphereAndProphetTheirCells()
        {
            // Every number the throws can reach has a full row, and only the header row is left over.
            string[] h3 = { "Twenty Questions and Twenty Kings", "The Twelve Sign-Spheres", "The Twenty Prophets" };
            int[] count = { 20, 12, 20 }, cells = { 4, 5, 3 };
            for (int t = 0; t < 3; t++)
            {
                for (int n = 1; n <= count[t]; n++)
                    Assert.True(Numbered(h3[t], n, cells[t]).All(c => c.Length > 0), h3[t] + " " + n);
                Assert.Equal(count[t] + 1, WestBookKit.Rows(Book.Get(6), h3[t]).Count);
            }
            List<string> king = Numbered(h3[0], 3, 4);
            Assert.Equal("Will the venture succeed?", king[1]);
            Assert.Equal("Alexander of Macedon", king[2]);
            Assert.Equal("earth", Numbered(h3[1], 2, 5)[3]);
            Assert.Equal("Isaiah", Numbered(h3[2], 5, 3)[1]);
        }

        [Fact]
        public void LillysRuleHoldsEachRisingSignWithItsRuler()
        {
            const string rulers = "♂♀☿☽☉☿♀♂♃♄♄♃";
            for (int s = 0; s < 12; s++)
            {
                List<string> row = WestBookKit.Row(Book.Get(7), "Lilly's Rule", ((char)(0x2648 + s)).ToString(), false);
                Assert.Contains(rulers[s].ToString(), row[2]);
            }
            Assert.Equal("☉ ♂ ♃", WestBookKit.Row(Book.Get(7), "Lilly's Rule", "♈", false)[2]);
        }

        [Fact]
        public void MeiHuaReadsSixtyFourHeadsAndAlignedTrigramTables()
        {
            Book b = Book.Get(24);
            // The pattern of MeiHua.Hexes, which reads the heads in this section.
            Regex head = new Regex(@"^(\d+)\.\s+(\S+)\s+.*?“([^”]+)”");
            List<Match> heads = ChinaAsk.Under(b, "The Sixty-Four Hexagrams").Select(k => head.Match(k.Text)).ToList();
            Assert.Equal(Enumerable.Range(1, 64).Select(n => n.ToString()), heads.Select(m => m.Groups[1].Value));
            Assert.Equal("否", heads[11].Groups[2].Value);
            Assert.Equal("Standstill", heads[11].Groups[3].Value);
            Assert.Equal("小畜", heads[8].Groups[2].Value);

            List<List<TableCell>> li = ChinaAsk.TableAfter(b, "The Eight Trigrams: Table", "☲ 离");
            Assert.Equal(new[] { "Image", "Fire" }, li[0].Select(c => c.Text));
            Assert.Equal(new[] { "Element", "Fire" }, li[5].Select(c => c.Text));
            // Body and use are set side by side by row index, so every table names the same rows.
            foreach (string t in new[] { "☰ 乾", "☱ 兑", "☳ 震", "☴ 巽", "☵ 坎", "☶ 艮", "☷ 坤" })
                Assert.Equal(li.Select(r => r[0].Text), ChinaAsk.TableAfter(b, "The Eight Trigrams: Table", t).Select(r => r[0].Text));
        }
    }
}
