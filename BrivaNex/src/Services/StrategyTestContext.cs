using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivaNex.Services
{
    /// <summary>
    /// Singleton context that stores the last strategy test data source.
    /// </summary>
    public class StrategyTestContext
    {
        /// <summary>
        /// The lock makes sure two threads racing on first access still get a single shared
        /// instance; the outer null check skips the lock once the instance exists.
        /// </summary>
        private static StrategyTestContext? _instance;
        private static readonly object _lock = new object();

        /// <summary>Singleton instance</summary>
        public static StrategyTestContext Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        _instance ??= new StrategyTestContext();
                    }
                }
                return _instance;
            }
        }

        private StrategyTestContext() { }

        /// <summary>Last used symbol</summary>
        public string? LastSymbol { get; set; }
        
        /// <summary>Last used source</summary>
        public string? LastSource { get; set; }
        
        /// <summary>Last loaded data - cached for instant use</summary>
        public List<Models.MarketData>? CachedData { get; set; }
        
        /// <summary>Timestamp of first bar in cached data</summary>
        public DateTime? StartDate { get; set; }
        
        /// <summary>Timestamp of last bar in cached data</summary>
        public DateTime? EndDate { get; set; }
        
        /// <summary>Requested bar count when loading</summary>
        public int? RequestedBarCount { get; set; }
        
        /// <summary>Whether data was loaded by date range (true) or bar count (false)</summary>
        public bool LoadedByDateRange { get; set; }
        
        /// <summary>Local time when cache was last updated</summary>
        public DateTime CacheTime { get; set; }
        
        /// <summary>Compression interval in minutes (0 = no compression, original data)</summary>
        public int CompressionInterval { get; set; }
        
        /// <summary>Whether compression was applied to the cached data</summary>
        public bool CompressionApplied { get; set; }

        /// <summary>Update cache with new data and settings.</summary>
        public void UpdateCache(string symbol, string source, List<Models.MarketData> data, 
            bool byDateRange = false, DateTime? startDate = null, DateTime? endDate = null, int? barCount = null,
            int compressionInterval = 0, bool compressionApplied = false)
        {
            // An empty symbol or a null list leaves the previous cache untouched rather than
            // clearing it.
            if (string.IsNullOrEmpty(symbol) || data == null) return;
            
            LastSymbol = symbol;
            LastSource = source;
            // The list is copied, so later adds or removes on the caller's list do not change the
            // cache. The bar objects themselves are still shared.
            CachedData = new List<Models.MarketData>(data);
            CacheTime = DateTime.Now;
            LoadedByDateRange = byDateRange;
            RequestedBarCount = barCount;
            CompressionInterval = compressionInterval;
            CompressionApplied = compressionApplied;
            
            // Update date range from actual data
            if (data.Any())
            {
                // An explicit date wins. Otherwise the first and last elements are used, which
                // assumes the bars are in time order. .Date drops the time, so 2024-03-05 14:30
                // becomes 2024-03-05 00:00.
                StartDate = startDate ?? data.First().DateTime.Date;
                EndDate = endDate ?? data.Last().DateTime.Date;
            }
            else
            {
                StartDate = startDate;
                EndDate = endDate;
            }
        }

        /// <summary>Check if cache holds data that is recent enough.</summary>
        public bool HasValidCache(int maxAgeMinutes = 30)
        {
            if (CachedData == null || !CachedData.Any() || string.IsNullOrEmpty(LastSymbol))
                return false;
            
            // Check cache age
            var age = DateTime.Now - CacheTime;
            // The age limit is inclusive. With the default of 30, a cache 30.0 minutes old is
            // still valid and one 30.5 minutes old is not.
            if (age.TotalMinutes > maxAgeMinutes)
                return false;
            
            return true;
        }

        /// <summary>Clear the cache.</summary>
        public void ClearCache()
        {
            LastSymbol = null;
            LastSource = null;
            CachedData = null;
            StartDate = null;
            EndDate = null;
            RequestedBarCount = null;
            LoadedByDateRange = false;
            CompressionInterval = 0;
            CompressionApplied = false;
            // MinValue makes any later age check read as stale.
            CacheTime = DateTime.MinValue;
        }

        /// <summary>Get a descriptive string about the cached data.</summary>
        public string GetCacheDescription()
        {
            // This uses the default 30-minute limit, so a stale cache is reported as having no
            // data even though it still holds bars.
            if (!HasValidCache())
                return "No cached data available";
            
            var barCount = CachedData?.Count ?? 0;
            var age = DateTime.Now - CacheTime;
            var compressionInfo = CompressionApplied ? $", Compression: {CompressionInterval} min" : "";
            
            // F0 rounds the age, so 12.6 minutes prints as "13". Unset dates print as empty text.
            return $"{LastSymbol} ({LastSource}): {barCount} bars, {StartDate:yyyy-MM-dd} to {EndDate:yyyy-MM-dd}{compressionInfo}, " +
                   $"Cached {age.TotalMinutes:F0} min ago";
        }
    }
}
