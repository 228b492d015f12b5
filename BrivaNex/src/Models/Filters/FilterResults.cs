using System;

namespace BrivaNex.Models.Filters
{
    /// <summary>
    /// Contains the results of filter evaluation for both long and short directions
    /// </summary>
    public class FilterResults
    {
        /// <summary>
        /// Array indicating which bars passed filters for long entries
        /// </summary>
        public bool[] LongPass { get; private set; }

        /// <summary>
        /// Array indicating which bars passed filters for short entries
        /// </summary>
        public bool[] ShortPass { get; private set; }

        /// <summary>
        /// Number of bars in the arrays
        /// </summary>
        public int TotalBars { get; private set; }

        /// <summary>
        /// A totalBars of zero or less throws. Every bar starts as passing, so bars that are never
        /// set do not block entries.
        /// </summary>
        public FilterResults(int totalBars)
        {
            if (totalBars <= 0)
            {
                throw new ArgumentException("TotalBars must be positive");
            }

            TotalBars = totalBars;
            LongPass = new bool[totalBars];
            ShortPass = new bool[totalBars];

            // Initialize all to true (no filtering by default)
            for (int i = 0; i < totalBars; i++)
            {
                LongPass[i] = true;
                ShortPass[i] = true;
            }
        }

        /// <summary>
        /// Get filter result for long entry at specific bar
        /// </summary>
        public bool GetLongResult(int barIndex)
        {
            // An out-of-range index reads as false, meaning not passing, even though in-range bars
            // default to true.
            if (barIndex < 0 || barIndex >= TotalBars)
                return false;
            return LongPass[barIndex];
        }

        /// <summary>
        /// Get filter result for short entry at specific bar
        /// </summary>
        public bool GetShortResult(int barIndex)
        {
            if (barIndex < 0 || barIndex >= TotalBars)
                return false;
            return ShortPass[barIndex];
        }

        /// <summary>
        /// Set filter result for long entry at specific bar
        /// </summary>
        public void SetLongResult(int barIndex, bool value)
        {
            // Writes outside the range are ignored without error. LongPass and ShortPass can still
            // be written directly through the array, which bypasses this check.
            if (barIndex >= 0 && barIndex < TotalBars)
            {
                LongPass[barIndex] = value;
            }
        }

        /// <summary>
        /// Set filter result for short entry at specific bar
        /// </summary>
        public void SetShortResult(int barIndex, bool value)
        {
            if (barIndex >= 0 && barIndex < TotalBars)
            {
                ShortPass[barIndex] = value;
            }
        }
    }
}
