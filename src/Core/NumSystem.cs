namespace Astrograph.Core
{
    /// <summary>
    /// One numeric system: the fields it asks for and the reading it gives.
    /// Everything the reading says about the system itself (history, counts, examples) comes from
    /// <see cref="Book"/>; what it adds on top is what the person typed.
    /// </summary>
    public abstract class NumSystem
    {
        public abstract int BookNo { get; }
        public abstract string Name { get; }
        /// <summary>A two-letter badge from the catalogue, or an empty string.</summary>
        public abstract string Icon { get; }
        public abstract Field[] Fields { get; }

        /// <summary>
        /// Looked up through Book.Get on every access, by BookNo.
        /// </summary>
        public Book Book { get { return Book.Get(BookNo); } }

        /// <summary>
        /// May throw NeedInput when a required field is missing or unreadable.
        /// </summary>
        public abstract Reading Compute(Profile p);
    }
}
