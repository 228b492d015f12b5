using System;

namespace BrivaNex.Backtest.Functions
{
    /// <summary>
    /// Helper functions for time-based calculations and formatting
    /// </summary>
    public static class TimeHelpers
    {
        /// <summary>
        /// Converts GGMM format to TimeSpan
        /// GG = hours (00-23), MM = minutes (00-59)
        /// Examples: 917 → 9h17m, 1430 → 14h30m, 325 → 3h25m
        /// </summary>
        public static TimeSpan GGMMToTimeSpan(int ggmm)
        {
            // No range check. Minutes 60–99 carry into the hour through TimeSpan, so 975 becomes
            // 10:15.
            int hours = ggmm / 100;
            int minutes = ggmm % 100;
            return new TimeSpan(hours, minutes, 0);
        }
        
        /// <summary>
        /// Converts TimeSpan to GGMM format
        /// Examples: 9:17 → 917, 14:30 → 1430, 3:25 → 325
        /// </summary>
        public static int TimeSpanToGGMM(TimeSpan time)
        {
            // Hours is the 0–23 component, so days and seconds are dropped. Example: 1.02:30:45
            // becomes 230.
            return time.Hours * 100 + time.Minutes;
        }
        
        /// <summary>
        /// Formats GGMM as time string
        /// Examples: 917 → "09:17", 1430 → "14:30", 325 → "03:25"
        /// </summary>
        public static string GGMMToHHMM(int ggmm)
        {
            int hours = ggmm / 100;
            int minutes = ggmm % 100;
            // No wrapping or validation: 2500 prints "25:00" and 975 prints "09:75".
            return $"{hours:D2}:{minutes:D2}";
        }
    }
}
