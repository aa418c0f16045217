/*
 * Pieces together English words for readings: month and weekday names, ordinal suffixes, and
 * counts with a singular or plural noun.
 */
using System;

namespace Astrograph.Core
{
    /// <summary>Plain words pieced together the way the books do them.</summary>
    public static class Words
    {
        /// <summary>
        /// January is at index 0, so a month number needs 1 subtracted.
        /// </summary>
        public static readonly string[] Months = {
            "January", "February", "March", "April", "May", "June",
            "July", "August", "September", "October", "November", "December" };

        /// <summary>
        /// Sunday first, matching the DayOfWeek numbering where Sunday is 0.
        /// </summary>
        public static readonly string[] Weekdays = {
            "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday" };

        /// <summary>1st, 2nd, 3rd, 4th, 11th, 23rd, 9th, 16th.</summary>
        public static string Ord(int n)
        {
            // The suffix is chosen on the absolute value. The last two digits 11–13 force "th", so
            // 112 gives 112th and 23 gives 23rd, while −21 gives −21st.
            int a = Math.Abs(n), t = a % 100;
            string s = t >= 11 && t <= 13 ? "th" : (a % 10) == 3 ? "rd" : (a % 10) == 2 ? "nd"
                     : (a % 10) == 1 ? "st" : "th";
            return n.ToString() + s;
        }

        public static string Count(int n, string one, string many = null)
        {
            // Only 1 and −1 take the singular, so 0 gives "0 days". The plural defaults to the
            // singular plus "s".
            return n.ToString() + " " + (Math.Abs(n) == 1 ? one : (many ?? one + "s"));
        }
    }
}
