using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.RotationEngine.Interfaces;

namespace BrivaNex.RotationEngine.Services
{
    /// <summary>
    /// Represents cached EOD data for a specific date range
    /// </summary>
    public class CachedData
    {
        /// <summary>
        /// When built by CacheData, this holds exactly one symbol, the one in the entry's key.
        /// </summary>
        public Dictionary<string, List<PriceData>> Data { get; set; } = new();
        public DateTime CachedAt { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public long SizeBytes { get; set; }

        /// <summary>
        /// Measured on the local clock, one hour after the entry was stored.
        /// </summary>
        public bool IsExpired => DateTime.Now - CachedAt > TimeSpan.FromHours(1);
        /// <summary>
        /// A range ending yesterday or later counts as stale. Reads reject such entries, and
        /// ClearExpiredEntries removes them.
        /// </summary>
        public bool IsStale => EndDate >= DateTime.Today.AddDays(-1);
    }

    /// <summary>
    /// Session-based cache for EOD data during application runtime.
    /// Cleared on application restart.
    /// </summary>
    public static class SessionDataCache
    {
        // Cache configuration
        private const long MAX_CACHE_SIZE_BYTES = 100 * 1024 * 1024; // 100MB max

        // Thread-safe in-memory cache
        private static readonly ConcurrentDictionary<string, CachedData> _cache = new();

        // Lock used when clearing the cache
        private static readonly object _lockObject = new object();

        // Enable/disable caching
        private static bool _cachingEnabled = true;

        /// <summary>
        /// Gets whether caching is enabled
        /// </summary>
        public static bool IsCachingEnabled
        {
            get => _cachingEnabled;
            set
            {
                // Turning caching off empties the cache, so turning it back on starts empty.
                _cachingEnabled = value;
                if (!value)
                {
                    ClearCache();
                }
            }
        }

        /// <summary>
        /// Generates cache key for symbol and date range
        /// </summary>
        private static string GenerateCacheKey(string? symbol, DateTime startDate, DateTime endDate)
        {
            // An empty key marks a symbol that cannot be cached. Dates keep only the day, so
            // ranges that differ only by time of day share a key.
            if (string.IsNullOrEmpty(symbol))
                return string.Empty;
            return $"{symbol}_{startDate:yyyyMMdd}_{endDate:yyyyMMdd}";
        }

        /// <summary>
        /// Estimates memory size in bytes for EOD data
        /// (about 60 bytes per price record plus the symbol string)
        /// </summary>
        private static long EstimateDataSize(Dictionary<string, List<PriceData>> data)
        {
            if (data == null)
                return 0;

            long totalSize = 0;
            foreach (var symbolData in data)
            {
                // For example, 250 records for a three-letter symbol give 250 * 60 + 3 * 2 = 15006
                // bytes.
                totalSize += symbolData.Value.Count * 60; // 56 bytes + padding
                totalSize += symbolData.Key.Length * 2; // UTF-16 string size
            }
            return totalSize;
        }

        /// <summary>
        /// Gets the current cache size in bytes
        /// </summary>
        public static long GetCacheSize()
        {
            // This sums the stored estimates, not measured memory.
            return _cache.Values.Sum(c => c.SizeBytes);
        }

        /// <summary>
        /// Gets cache statistics
        /// </summary>
        public static (int EntryCount, long SizeBytes, int ExpiredCount) GetCacheStats()
        {
            var entries = _cache.Values.ToList();
            var expired = entries.Count(e => e.IsExpired);
            var size = entries.Sum(e => e.SizeBytes);
            return (entries.Count, size, expired);
        }

        /// <summary>
        /// Checks if cache size exceeds maximum and clears the cache
        /// </summary>
        private static void CheckMemoryPressure()
        {
            // Over the limit, the whole cache is dropped, with no per-entry eviction. The check
            // runs before new entries are added, so the size can pass the limit until the next
            // CacheData call.
            long currentSize = GetCacheSize();
            if (currentSize > MAX_CACHE_SIZE_BYTES)
            {
                ClearCache();
            }
        }

        /// <summary>
        /// Clears expired and stale entries from cache
        /// </summary>
        public static void ClearExpiredEntries()
        {
            // Keys are collected first, and then each is removed.
            var keysToRemove = _cache
                .Where(kvp => kvp.Value.IsExpired || kvp.Value.IsStale)
                .Select(kvp => kvp.Key)
                .ToList();

            foreach (var key in keysToRemove)
            {
                _cache.TryRemove(key, out _);
            }
        }

        /// <summary>
            /// Get cached EOD data for multiple symbols
            /// </summary>
            /// <param name="symbols">List of symbols to retrieve</param>
            /// <param name="startDate">Start date for data range</param>
            /// <param name="endDate">End date for data range</param>
            /// <returns>Dictionary mapping symbol to price data, or null if cache miss</returns>
        public static Dictionary<string, List<PriceData>>? GetCachedData(
            List<string> symbols,
            DateTime startDate,
            DateTime endDate)
        {
            if (!_cachingEnabled)
                return null;

            if (symbols == null || !symbols.Any())
                return null;

            var result = new Dictionary<string, List<PriceData>>();
            int cacheHits = 0;

            foreach (var symbol in symbols)
            {
                var cacheKey = GenerateCacheKey(symbol, startDate, endDate);
                // A skipped symbol is never counted as a hit, so any null or empty symbol turns
                // the whole call into a miss.
                if (string.IsNullOrEmpty(cacheKey))
                    continue;

                // Try to get cached data
                if (_cache.TryGetValue(cacheKey, out var cachedData))
                {
                    // Check if cache is still valid
                    if (!cachedData.IsExpired && !cachedData.IsStale)
                    {
                        // The entry was stored under this same symbol, so the lookup finds it.
                        result[symbol] = cachedData.Data[symbol];
                        cacheHits++;
                    }
                    else
                    {
                        // Remove expired or stale entry
                        _cache.TryRemove(cacheKey, out _);
                    }
                }
            }

            // Return data only if all symbols were found in cache
            if (cacheHits == symbols.Count)
            {
                // Partial hits are discarded, but invalid entries found during the scan have
                // already been removed. Repeated symbols each count a hit, so duplicates still
                // match the count.
                return result;
            }

            return null; // Incomplete cache hit
        }

        /// <summary>
        /// Cache EOD data for multiple symbols
        /// </summary>
        /// <param name="symbols">List of symbols being cached</param>
        /// <param name="startDate">Start date for data range</param>
        /// <param name="endDate">End date for data range</param>
        /// <param name="data">Dictionary mapping symbol to price data</param>
        public static void CacheData(
            List<string> symbols,
            DateTime startDate,
            DateTime endDate,
            Dictionary<string, List<PriceData>>? data)
        {
            if (!_cachingEnabled)
                return;

            if (symbols == null || !symbols.Any() || data == null || !data.Any())
                return;

            // Check memory pressure before adding
            CheckMemoryPressure();

            // Cache each symbol's data
            foreach (var symbol in symbols)
            {
                // Symbols missing from data are not cached, so a later lookup for the full list
                // returns null.
                if (data.ContainsKey(symbol))
                {
                    var cacheKey = GenerateCacheKey(symbol, startDate, endDate);
                    if (string.IsNullOrEmpty(cacheKey))
                        continue;

                    // The caller's list instance is stored itself, so later changes to it show in
                    // the cache.
                    var symbolData = new Dictionary<string, List<PriceData>> { [symbol] = data[symbol] };
                    long dataSize = EstimateDataSize(symbolData);

                    var cachedData = new CachedData
                    {
                        Data = symbolData,
                        CachedAt = DateTime.Now,
                        StartDate = startDate,
                        EndDate = endDate,
                        SizeBytes = dataSize
                    };

                    // A repeat call replaces the entry and restarts its one-hour expiry.
                    _cache.AddOrUpdate(cacheKey, cachedData, (k, existing) => cachedData);
                }
            }

        }

        /// <summary>
        /// Clears entire cache (called on app restart or manual clear)
        /// </summary>
        public static void ClearCache()
        {
            lock (_lockObject)
            {
                _cache.Clear();
            }
        }

        /// <summary>
        /// Called when application starts - always clears the cache
        /// </summary>
        public static void ClearOnApplicationStart()
        {
            // Always clear on app start for session-based cache
            _cache.Clear();
        }

        /// <summary>
        /// Check if cache has valid data for symbols and date range
        /// </summary>
        public static bool HasCachedData(List<string> symbols, DateTime startDate, DateTime endDate)
        {
            // Unlike GetCachedData, this leaves expired or stale entries in place and stops at the
            // first symbol that fails.
            if (!_cachingEnabled)
                return false;

            if (symbols == null || !symbols.Any())
                return false;

            // Check if ALL symbols are cached with valid data
            foreach (var symbol in symbols)
            {
                var cacheKey = GenerateCacheKey(symbol, startDate, endDate);
                if (string.IsNullOrEmpty(cacheKey))
                    return false;

                if (!_cache.TryGetValue(cacheKey, out var cachedData))
                    return false;

                if (cachedData.IsExpired || cachedData.IsStale)
                    return false;
            }

            return true;
        }
    }
}
