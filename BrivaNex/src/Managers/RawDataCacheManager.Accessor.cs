using System.Collections.Generic;
using BrivaNex.Models;

namespace BrivaNex.Managers
{
    /// <summary>
    /// Raw Data Cache Accessor: Exposes the raw data cache for read/write access from multiple modules.
    /// </summary>
    public static class RawDataCacheManager
    {
        // Cache for raw (unprocessed) market data, keyed by symbol or identifier
        public static Dictionary<string, List<MarketData>> RawCache = new Dictionary<string, List<MarketData>>();

        // Maximum number of bars to store (configurable)
        private static int maxBars = 500; // Default to 500

        /// <summary>
        /// Add a new bar to the cache for a symbol, trimming if necessary.
        /// </summary>
        public static void AddRawBar(string symbol, MarketData newBar)
        {
            // Keys use the default comparer, so symbols are case-sensitive, and a null symbol
            // throws.
            if (!RawCache.ContainsKey(symbol))
            {
                RawCache[symbol] = new List<MarketData>();
            }

            var bars = RawCache[symbol];
            bars.Add(newBar);
            
            // Trim if exceeding max
            if (bars.Count > maxBars)
            {
                // Removes the oldest bars first. For example, with maxBars 500, adding the 501st
                // bar drops index 0. After SetMaxBars lowers the limit, a list is trimmed only on
                // its next add, and then all the excess goes in one call. A limit of 0 empties the
                // list on every add, and a negative limit makes RemoveRange throw.
                bars.RemoveRange(0, bars.Count - maxBars);
            }
        }

        /// <summary>
        /// Get cached bars for a symbol (empty list if none are cached).
        /// </summary>
        public static List<MarketData> GetRawBars(string symbol)
        {
            if (RawCache.ContainsKey(symbol))
            {
                // Returns the cached list itself, so any change the caller makes also changes the
                // cache.
                return RawCache[symbol];
            }
            
            // This empty list is not stored, so adding to it does not populate the cache.
            return new List<MarketData>();
        }

        /// <summary>
        /// Set the maximum number of bars to store per symbol.
        /// </summary>
        public static void SetMaxBars(int bars)
        {
            maxBars = bars;
        }

        /// <summary>
        /// Get the current max bar setting.
        /// </summary>
        public static int GetMaxBars()
        {
            return maxBars;
        }

        /// <summary>
        /// Clear cache for a specific symbol.
        /// </summary>
        public static void ClearRawBars(string symbol)
        {
            if (RawCache.ContainsKey(symbol))
            {
                // The key stays in place, so the symbol still maps to a list, now empty.
                RawCache[symbol].Clear();
            }
        }

        /// <summary>
        /// Set all cached bars for a symbol (used when loading from file or web).
        /// </summary>
        public static void SetAllRawBars(string symbol, List<MarketData> bars)
        {
            // A null input stores an empty list rather than removing the key.
            if (bars == null)
            {
                RawCache[symbol] = new List<MarketData>();
                return;
            }
            
            // Copy to prevent external modification
            var barsCopy = new List<MarketData>(bars);
            RawCache[symbol] = barsCopy;
        }
    }
}
