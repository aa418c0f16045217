using System.Collections.Generic;

namespace Astrograph.Core
{
    /// <summary>What a line of a book is; the parser's head comment gives the line for each.</summary>
    public enum BlockKind { H2, H3, Para, Lead, Term, Def, Table, Box, Item }

    /// <summary>One cell of a book table; a header cell is a column head or, alone in its row, a group heading.</summary>
    public sealed class TableCell { public string Text; public bool Header; }

    /// <summary>One block of a book, in document order; Rows is set only for a table and may be ragged.</summary>
    public sealed class BookBlock { public BlockKind Kind; public string Text; public List<List<TableCell>> Rows; }

    /// <summary>
    /// A term and its definition under the current H2 and H3 (H3 null straight under an H2), with
    /// Group the last paragraph or lead before it since the heading.
    /// </summary>
    public sealed class BookEntry { public string H2, H3, Group, Key, Text; }
}
