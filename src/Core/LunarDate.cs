namespace Astrograph.Core
{
    /// <summary>A date of the Chinese (or Japanese) lunisolar calendar, as China.Lunar gives it.</summary>
    public sealed class LunarDate
    {
        /// <summary>The Gregorian year in which month 1 of this lunar year begins.</summary>
        public int Year;
        /// <summary>1..12; a leap month carries the number of the month it repeats.</summary>
        public int Month;
        /// <summary>1..30; day 1 is the civil day of the new moon.</summary>
        public int Day;
        /// <summary>29 or 30 civil days.</summary>
        public int MonthLength;
        public bool Leap;
        /// <summary>The new moon that opens the month, JD UT.</summary>
        public double MonthStartJd;

        /// <summary>"6th month, 9th day", without the year, which callers print themselves.</summary>
        public override string ToString()
        {
            return (Leap ? "leap " : "") + Words.Ord(Month) + " month, " + Words.Ord(Day) + " day";
        }
    }
}
