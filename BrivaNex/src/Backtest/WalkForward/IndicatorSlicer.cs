using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Models;

namespace BrivaNex.Backtest.WalkForward
{
    /// <summary>
    /// Helper class to slice pre-calculated indicators for walk-forward periods
    /// </summary>
    public static class IndicatorSlicer
    {
        /// <summary>
        /// Slice full-sample indicators to match a specific period's data range
        /// </summary>
        /// <param name="fullIndicators">Indicators calculated on ALL data</param>
        /// <param name="fullData">Complete market data array</param>
        /// <param name="periodData">Data for specific period</param>
        /// <returns>Sliced indicators for the period only</returns>
        public static Dictionary<string, List<double?>> SliceIndicators(
            Dictionary<string, List<double?>> fullIndicators,
            List<MarketData> fullData,
            List<MarketData> periodData)
        {
            // Any null input or an empty period gives an empty dictionary, never null, so callers
            // see no keys rather than an exception.
            if (fullIndicators == null || fullData == null || periodData == null || periodData.Count == 0)
                return new Dictionary<string, List<double?>>();
            
            // Find indices in full array
            int startIndex = FindDataIndex(fullData, periodData.First());
            int endIndex = FindDataIndex(fullData, periodData.Last());
            
            // A bar missing from the full data, or a start found after the end, also gives an
            // empty dictionary.
            if (startIndex == -1 || endIndex == -1 || startIndex > endIndex)
            {
                return new Dictionary<string, List<double?>>();
            }
            
            var slicedIndicators = new Dictionary<string, List<double?>>();
            
            // Slice each indicator
            foreach (var indicator in fullIndicators)
            {
                // Each indicator list must be indexed like fullData. A list too short to reach
                // endIndex comes back empty, and ValidateSlice then reports a mismatch.
                var slicedValues = SliceIndicatorValues(indicator.Value, startIndex, endIndex);
                slicedIndicators[indicator.Key] = slicedValues;
            }
            
            return slicedIndicators;
        }
        
        /// <summary>
        /// Slice a single indicator's values
        /// </summary>
        public static List<double?> SliceIndicatorValues(
            List<double?> fullIndicatorValues,
            int startIndex,
            int endIndex)
        {
            if (fullIndicatorValues == null || startIndex < 0 || 
                endIndex >= fullIndicatorValues.Count || startIndex > endIndex)
            {
                return new List<double?>();
            }
            
            // Both ends are inclusive. For example, start 10 and end 14 give 5 values.
            var slicedValues = new List<double?>(endIndex - startIndex + 1);
            
            for (int i = startIndex; i <= endIndex; i++)
            {
                slicedValues.Add(fullIndicatorValues[i]);
            }
            
            return slicedValues;
        }
        
        /// <summary>
        /// Find exact match or closest match index for a MarketData point
        /// </summary>
        private static int FindDataIndex(List<MarketData> fullData, MarketData targetBar)
        {
            // First try exact match
            for (int i = 0; i < fullData.Count; i++)
            {
                // This is a linear scan, and the first bar with the same timestamp wins.
                if (fullData[i].DateTime == targetBar.DateTime)
                    return i;
            }
            
            // If no exact match, try same date
            for (int i = 0; i < fullData.Count; i++)
            {
                // The fallback takes the first bar of that calendar day. For intraday bars the
                // slice length can then differ from periodData.Count, which ValidateSlice catches.
                if (fullData[i].DateTime.Date == targetBar.DateTime.Date)
                    return i;
            }
            
            return -1; // Not found
        }
        
        /// <summary>
        /// Validate that sliced indicators match period data count
        /// </summary>
        public static bool ValidateSlice(
            Dictionary<string, List<double?>> slicedIndicators,
            List<MarketData> periodData)
        {
            if (slicedIndicators == null || periodData == null)
                return false;
            
            foreach (var indicator in slicedIndicators)
            {
                // A single indicator of the wrong length fails the whole slice. An empty
                // dictionary passes.
                if (indicator.Value.Count != periodData.Count)
                {
                    return false;
                }
            }
            
            return true;
        }
        
        /// <summary>
        /// Get debug info about what was sliced
        /// </summary>
        public static string GetSliceDebugInfo(
            List<MarketData> fullData,
            int startIndex,
            int endIndex)
        {
            // Out-of-range indices return a message instead of throwing.
            if (fullData == null || startIndex < 0 || endIndex >= fullData.Count)
                return "Invalid slice indices";
            
            return $"Slice[{startIndex}-{endIndex}]: " +
                   $"{fullData[startIndex].DateTime:yyyy-MM-dd HH:mm} to " +
                   $"{fullData[endIndex].DateTime:yyyy-MM-dd HH:mm}";
        }
    }
}
