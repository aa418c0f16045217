using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Astrograph.Core
{
    /// <summary>
    /// A system's own book: a flat run of blocks in document order, and the term–definition
    /// entries read out of them. The books ship inside the program, one per BookNo.
    /// </summary>
    public sealed class Book
    {
        public readonly List<BookBlock> Blocks = new List<BookBlock>();
        public readonly List<BookEntry> Entries = new List<BookEntry>();

        static readonly Dictionary<int, Book> loaded = new Dictionary<int, Book>();

        /// <summary>
        /// Book n, from the embedded resource Books.nn.md, loaded once and kept. A book that is not
        /// there is an empty book, so every lookup in it misses and its cards drop.
        /// </summary>
        public static Book Get(int no)
        {
            Book b;
            // The tests ask for books from several threads at once; the window from one.
            lock (loaded)
            {
                if (!loaded.TryGetValue(no, out b))
                {
                    using (Stream s = typeof(Book).Assembly.GetManifestResourceStream("Books." + no.ToString("00") + ".md"))
                        b = s == null ? new Book() : Parse(new StreamReader(s, Encoding.UTF8).ReadToEnd());
                    loaded[no] = b;
                }
            }
            return b;
        }

        // The book format: one construct per line, its kind fixed by the line's first characters
        // (after leading spaces); all other text is kept as typed.
        //   ## Text           H2
        //   ### Text          H3
        //   **Text**          Lead (a whole line)
        //   Text              Para; the lines of a run join with "\n", a blank line ends it
        //   : Text            Def; a Para right before it becomes the Term, and further ": "
        //                     lines are further definitions of the same term
        //   - Text            Item, one per line
        //   > Text            Box; consecutive ">" lines join with "\n"
        //   | a | =b |        a table row; consecutive rows make one table, rows may differ in
        //                     length, a cell written "=b" is a header cell, "\|" is a "|" in a cell
        //   two spaces indent after a Def or Item line continues it with "\n" (verse)
        //   \Text             a Para line that starts with one of the signs above
        // There is no numbered list: "12. 否 Pi “Standstill”" is a Para and "1." a Term.

        /// <summary>Parses a book text (the format of the parser's head comment); Get uses it on the embedded file, tests on their own text.</summary>
        internal static Book Parse(string text)
        {
            Book book = new Book();
            // The Para, Def, Item, Box or Table that the next line may still extend; a blank line
            // or any other block closes it.
            BookBlock open = null;
            foreach (string raw in text.Replace("\r", "").Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0) { open = null; continue; }
                if (open != null && (open.Kind == BlockKind.Def || open.Kind == BlockKind.Item) && raw.StartsWith("  "))
                {
                    open.Text += "\n" + line;
                    continue;
                }
                bool plain = line[0] == '\\';
                if (plain) line = line.Substring(1);
                BlockKind kind = plain ? BlockKind.Para
                    : line.StartsWith("### ") ? BlockKind.H3
                    : line.StartsWith("## ") ? BlockKind.H2
                    : line.StartsWith(": ") ? BlockKind.Def
                    : line.StartsWith("- ") ? BlockKind.Item
                    : line.StartsWith("> ") ? BlockKind.Box
                    : line.StartsWith("|") ? BlockKind.Table
                    : line.Length > 4 && line.StartsWith("**") && line.EndsWith("**") ? BlockKind.Lead
                    : BlockKind.Para;
                string body = kind == BlockKind.H3 ? line.Substring(4).Trim()
                    : kind == BlockKind.H2 ? line.Substring(3).Trim()
                    : kind == BlockKind.Lead ? line.Substring(2, line.Length - 4).Trim()
                    : kind == BlockKind.Para || kind == BlockKind.Table ? line
                    : line.Substring(2).Trim();
                if (kind == BlockKind.Def && open != null && open.Kind == BlockKind.Para) open.Kind = BlockKind.Term;
                if (open != null && open.Kind == kind && (kind == BlockKind.Para || kind == BlockKind.Box))
                {
                    open.Text += "\n" + body;
                    continue;
                }
                if (open != null && open.Kind == kind && kind == BlockKind.Table)
                {
                    open.Rows.Add(Row(body));
                    continue;
                }
                BookBlock block = new BookBlock { Kind = kind, Text = kind == BlockKind.Table ? null : body };
                if (kind == BlockKind.Table) block.Rows = new List<List<TableCell>> { Row(body) };
                book.Blocks.Add(block);
                open = kind == BlockKind.H2 || kind == BlockKind.H3 || kind == BlockKind.Lead ? null : block;
            }
            book.Index();
            return book;
        }

        /// <summary>The cells of a table line "| a | =b |", with "\|" kept as a "|" inside a cell.</summary>
        static List<TableCell> Row(string line)
        {
            List<TableCell> row = new List<TableCell>();
            string s = line.Substring(1);
            if (s.EndsWith("|") && !s.EndsWith("\\|")) s = s.Substring(0, s.Length - 1);
            StringBuilder cell = new StringBuilder();
            for (int i = 0; i <= s.Length; i++)
            {
                if (i < s.Length && s[i] == '\\' && i + 1 < s.Length && s[i + 1] == '|') { cell.Append('|'); i++; continue; }
                if (i < s.Length && s[i] != '|') { cell.Append(s[i]); continue; }
                string t = cell.ToString().Trim();
                bool header = t.StartsWith("=");
                row.Add(new TableCell { Text = header ? t.Substring(1).Trim() : t, Header = header });
                cell.Clear();
            }
            return row;
        }

        /// <summary>Builds Entries from Blocks: each Term with the Defs right after it, joined by blank lines.</summary>
        void Index()
        {
            string h2 = null, h3 = null, group = null, term = null;
            BookEntry entry = null;
            foreach (BookBlock b in Blocks)
            {
                if (b.Kind == BlockKind.Def)
                {
                    // A Def with no term before it is dropped; a Term with no Def makes no entry.
                    if (entry != null) entry.Text += "\n\n" + b.Text;
                    else if (term != null)
                    {
                        entry = new BookEntry { H2 = h2, H3 = h3, Group = group, Key = term, Text = b.Text };
                        Entries.Add(entry);
                    }
                    continue;
                }
                entry = null;
                term = b.Kind == BlockKind.Term ? b.Text : null;
                if (b.Kind == BlockKind.H2) { h2 = b.Text; h3 = null; group = null; }
                else if (b.Kind == BlockKind.H3) { h3 = b.Text; group = null; }
                else if (b.Kind == BlockKind.Para || b.Kind == BlockKind.Lead) group = b.Text;
            }
        }

        /// <summary>
        /// A case-blind prefix test on the canonical forms that stops at a word boundary: "1" does
        /// not find "10" nor "I" find "II", as a letter or digit may not run on past the prefix.
        /// Han and kana run on freely, since single-character keys such as "建" stand alone.
        /// </summary>
        public static bool Starts(string text, string prefix)
        {
            if (text == null || prefix == null) return false;
            string t = Canonical(text), p = Canonical(prefix);
            if (!t.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return false;
            if (p.Length == 0 || t.Length == p.Length) return true;
            return !(Word(p[p.Length - 1]) && Word(t[p.Length]));
        }

        static bool Word(char c)
        {
            return char.IsLetterOrDigit(c) && (c < '\u3040' || c > '\u9FFF');
        }

        /// <summary>A heading that begins with the asked words, so a caller may give a heading cut short.</summary>
        public static bool SameHeading(string heading, string wanted)
        {
            return Starts(heading, wanted);
        }

        /// <summary>
        /// The text with the emoji variation selectors dropped, curly quotes and dashes folded to
        /// ' " and -, and every run of white space made one space (a trailing one is kept, as "☉ "
        /// asks for a space after the glyph).
        /// </summary>
        public static string Canonical(string s)
        {
            if (s == null) return null;
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (c == '\uFE0E' || c == '\uFE0F') continue;
                if (c == '‘' || c == '’' || c == 'ʼ') sb.Append('\'');
                else if (c == '“' || c == '”' || c == '„') sb.Append('"');
                else if ((c >= '\u2010' && c <= '\u2015') || c == '−') sb.Append('-');
                else if (!char.IsWhiteSpace(c)) sb.Append(c);
                else if (sb.Length == 0 || sb[sb.Length - 1] != ' ') sb.Append(' ');
            }
            return sb.ToString();
        }

        static bool Same(string a, string b)
        {
            return a != null && b != null && string.Equals(Canonical(a), Canonical(b), StringComparison.OrdinalIgnoreCase);
        }

        static bool IsHeading(BookBlock b)
        {
            return b.Kind == BlockKind.H2 || b.Kind == BlockKind.H3;
        }

        /// <summary>
        /// The entries under the H3 of that name, or, when none has exactly that name, under every
        /// H3 that begins with it; never null.
        /// </summary>
        public IEnumerable<BookEntry> In(string h3)
        {
            // The exact heading comes first, so "Progressed Moon" does not also take in the
            // entries of "Progressed Moon in the Twelve Signs".
            List<BookEntry> exact = Entries.FindAll(e => Same(e.H3, h3));
            return exact.Count > 0 ? exact : Entries.FindAll(e => SameHeading(e.H3, h3));
        }

        /// <summary>
        /// The paragraphs, leads, boxes and items under the first H2 or H3 of that name (or, failing
        /// that, beginning with it), up to the next heading, joined by blank lines; null when there
        /// is no such heading.
        /// </summary>
        public string Section(string heading)
        {
            int at = Blocks.FindIndex(b => IsHeading(b) && Same(b.Text, heading));
            if (at < 0) at = Blocks.FindIndex(b => IsHeading(b) && SameHeading(b.Text, heading));
            if (at < 0) return null;
            List<string> paras = new List<string>();
            for (int i = at + 1; i < Blocks.Count && !IsHeading(Blocks[i]); i++)
            {
                BlockKind k = Blocks[i].Kind;
                if (k == BlockKind.Para || k == BlockKind.Lead || k == BlockKind.Box || k == BlockKind.Item) paras.Add(Blocks[i].Text);
            }
            return string.Join("\n\n", paras);
        }

        /// <summary>The first entry of In(h3) whose key, and group when one is asked, Starts with the given words; null if none.</summary>
        public BookEntry Entry(string h3, string key, string group = null)
        {
            foreach (BookEntry e in In(h3))
                if (Starts(e.Key, key) && (group == null || Starts(e.Group, group))) return e;
            return null;
        }
    }
}
