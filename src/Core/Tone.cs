namespace Astrograph.Core
{
    /// <summary>The colour of a card.</summary>
    public enum Tone { Gold, Azure, Rose, Sage, Dim, Muted, Joy }
}
