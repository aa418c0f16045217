/*
 * Builds one answer as an ordered list of plain blocks (tiles, headings, cards, calculations,
 * notes and pictures) for the result pane to draw. Each builder method appends at most one block
 * and returns the same Reading, so calls chain in the order they should appear. Card and Note drop
 * empty text instead of adding a block; Head, Calc and Tiles always add one.
 */
using System;
using System.Collections.Generic;

namespace Astrograph.Core
{
    /// <summary>The result pane is built of these: chips, cards, headings, notes.</summary>
    public sealed class Tile
    {
        public string Label, Value, Note;
        public Tile(string label, string value, string note = null)
        { Label = label; Value = value; Note = note; }
    }

    public sealed class TilesBlock { public List<Tile> Tiles = new List<Tile>(); }
    public sealed class HeadBlock { public string Text, Sub; }
    public sealed class CardBlock { public string Title, Text; public Tone Tone; }
    public sealed class CalcBlock { public string Title, Text; }
    public sealed class NoteBlock { public string Text; }
    public sealed class VisualBlock
    {
        public string Title;
        /// <summary>
        /// A factory rather than a ready element: it is called only when the reading is shown.
        /// </summary>
        public Func<System.Windows.FrameworkElement> Build;
        public bool Portrait;
    }

    /// <summary>One computed answer: what to show, in order.</summary>
    public sealed class Reading
    {
        /// <summary>
        /// Holds blocks of unrelated types, so whatever draws them must tell the kinds apart by
        /// type. List order is display order.
        /// </summary>
        public readonly List<object> Blocks = new List<object>();

        public Reading Tiles(params Tile[] tiles)
        {
            var t = new TilesBlock();
            // With no tiles passed, an empty TilesBlock is still added.
            t.Tiles.AddRange(tiles);
            Blocks.Add(t);
            return this;
        }

        public Reading Head(string text, string sub = null)
        {
            Blocks.Add(new HeadBlock { Text = text, Sub = sub });
            return this;
        }

        /// <summary>A reading from the books, or explicit text. An empty body is simply not shown.</summary>
        public Reading Card(string title, string text, Tone tone = Tone.Gold)
        {
            // A blank or whitespace-only body adds nothing but still returns this, so a chain of
            // calls goes on unbroken.
            if (string.IsNullOrWhiteSpace(text)) return this;
            Blocks.Add(new CardBlock { Title = title, Text = text, Tone = tone });
            return this;
        }

        public Reading Card(BookEntry e, Tone tone = Tone.Gold, string title = null)
        {
            // A missing entry adds nothing. Otherwise the title falls back to the entry's key, and
            // an entry with blank text is dropped by the overload above.
            if (e == null) return this;
            return Card(title ?? e.Key, e.Text, tone);
        }

        public Reading Calc(string title, string text)
        {
            Blocks.Add(new CalcBlock { Title = title, Text = text });
            return this;
        }

        public Reading Note(string text)
        {
            if (!string.IsNullOrWhiteSpace(text)) Blocks.Add(new NoteBlock { Text = text });
            return this;
        }

        /// <summary>A picture, built when the reading is shown.</summary>
        public Reading Visual(string title, Func<System.Windows.FrameworkElement> build)
        {
            Blocks.Add(new VisualBlock { Title = title, Build = build });
            return this;
        }

        /// <summary>The same, marked to be shown as a portrait.</summary>
        public Reading Portrait(string title, Func<System.Windows.FrameworkElement> build)
        {
            Blocks.Add(new VisualBlock { Title = title, Build = build, Portrait = true });
            return this;
        }
    }
}
