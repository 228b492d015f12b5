using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BrivaNex.Common;
using BrivaNex.Models;
using BrivaNex.Core;

namespace BrivaNex.Services.WebDataProvider
{
    /// <summary>
    /// Converter service to convert StockDataInfo to MarketData for Web5m data source
    /// </summary>
    public static class Web5mDataConverter
    {
        #region ConvertToMarketData

        /// <summary>
        /// Converts a list of StockDataInfo to list of MarketData
        /// </summary>
        public static List<MarketData> ConvertToMarketData(List<StockDataInfo> web5mData, string symbol)
        {
            // A null input returns an empty list, not null, so callers can always iterate the
            // result.
            if (web5mData == null)
            {
                return new List<MarketData>();
            }

            var marketData = new List<MarketData>();
            
            foreach (var stockData in web5mData)
            {
                // Each entry is converted inside its own try, so one bad entry is dropped and the
                // rest of the batch still converts.
                try
                {
                    // Parse timestamp - format is "yyyy-MM-dd HH:mm" or "yyyy-MM-dd"
                    DateTime dateTime;
                    // Timestamp takes priority. Date is read only when Timestamp is null or empty.
                    // The fallback TryParse uses the current culture, so the forms it accepts
                    // depend on machine settings.
                    if (!string.IsNullOrEmpty(stockData.Timestamp))
                    {
                        // Try parsing timestamp first (for intraday data)
                        if (!DateTime.TryParseExact(stockData.Timestamp, "yyyy-MM-dd HH:mm", 
                            CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTime))
                        {
                            // Try alternate format
                            if (!DateTime.TryParse(stockData.Timestamp, out dateTime))
                            {
                                // An unparsable entry is skipped silently, so the output can be
                                // shorter than the input.
                                continue;
                            }
                        }
                    }
                    else
                    {
                        // Fallback to Date field
                        if (string.IsNullOrEmpty(stockData.Date))
                        {
                            continue;
                        }
                        
                        // A date-only value parses to midnight, e.g. "2024-03-05" becomes
                        // 2024-03-05 00:00.
                        if (!DateTime.TryParseExact(stockData.Date, "yyyy-MM-dd", 
                            CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTime))
                        {
                            continue;
                        }
                    }

                    // Symbol comes from the argument, not from the entry, so every bar carries the
                    // caller's symbol.
                    var marketDataItem = new MarketData
                    {
                        DateTime = dateTime,
                        Open = stockData.Open,
                        High = stockData.High,
                        Low = stockData.Low,
                        Close = stockData.Close,
                        Volume = stockData.Volume,
                        Symbol = symbol
                    };

                    marketData.Add(marketDataItem);
                }
                catch (Exception)
                {
                    // Skip entries that cannot be converted
                }
            }

            // Sort by DateTime to ensure chronological order
            marketData = marketData.OrderBy(m => m.DateTime).ToList();
            
            // The result is ascending by time. OrderBy is stable, so bars with equal timestamps
            // keep their input order and are not merged.
            return marketData;
        }

        #endregion

        #region ToStockDataInfo

        /// <summary>
        /// Converts a list of MarketData to List of StockDataInfo
        /// </summary>
        public static List<StockDataInfo> ToStockDataInfo(IEnumerable<MarketData> bars)
        {
            var list = new List<StockDataInfo>();
            // A null sequence gives an empty list. Null bars are skipped, so the output may be
            // shorter than the input.
            if (bars == null)
            {
                return list;
            }

            foreach (var bar in bars)
            {
                if (bar == null)
                {
                    continue;
                }

                // The timestamp is written to the minute in the exact form ConvertToMarketData
                // tries first, so a round trip keeps the time. Seconds are dropped, and Date and
                // symbol are not set.
                list.Add(new StockDataInfo
                {
                    Timestamp = bar.DateTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                    Open = bar.Open,
                    High = bar.High,
                    Low = bar.Low,
                    Close = bar.Close,
                    Volume = bar.Volume
                });
            }

            return list;
        }

        #endregion

        #region LoadWeb5mData

        /// <summary>
        /// Loads Web5m data and converts to MarketData
        /// </summary>
        public static List<MarketData> LoadWeb5mData(string symbol, int barsToLoad = 0)
        {
            // An interval of 0 falls through to the default "5" timeframe.
            return LoadWeb5mData(symbol, barsToLoad, 0);
        }

        /// <summary>
        /// Loads Web5m data with compression interval support
        /// </summary>
        /// <param name="symbol">Symbol name</param>
        /// <param name="barsToLoad">Number of bars to load</param>
        /// <param name="compressionInterval">Compression interval in minutes (5, 15, 30, 60, etc.) or special values (-1 for daily, -2 for weekly, -3 for monthly)</param>
        /// <returns>List of MarketData</returns>
        public static List<MarketData> LoadWeb5mData(string symbol, int barsToLoad, int compressionInterval)
        {
            // With forceFresh false, the selector window cache is consulted before any download
            // when the interval maps to the default "5" timeframe.
            return LoadWeb5mData(symbol, barsToLoad, compressionInterval, forceFresh: false);
        }

        /// <summary>
        /// Load web 5m data. If forceFresh is true, ignore cached SymbolSelectorWindow data
        /// and fetch fresh data from API. Useful when user explicitly requests latest bars.
        /// </summary>
        /// <param name="forceFresh">If true, ignore cached SymbolSelectorWindow data
        /// and fetch fresh data from API. Useful when user explicitly requests latest bars.</param>
        public static List<MarketData> LoadWeb5mData(string symbol, int barsToLoad, int compressionInterval, bool forceFresh)
        {
            // Every failure path returns an empty list, so this method never throws.
            try
            {
                List<StockDataInfo> web5mData = null;
                // The selector window cache is keyed by symbol only and holds 5-minute bars.
                bool isDefaultTimeFrame = GetTimeFrameFromCompressionInterval(compressionInterval, "5") == "5";
                if (!forceFresh && isDefaultTimeFrame)
                {
                    web5mData = SymbolSelectorWindow.GetWeb5mData(symbol);
                    // When barsToLoad is 0, any non-empty cache is used as-is, whatever its size
                    // or age. Shortness and staleness are checked only when a count is requested.
                    if (web5mData != null && web5mData.Count > 0)
                    {
                        // If user asked for a specific number of bars and cached data is short, ignore it
                        if (barsToLoad > 0 && web5mData.Count < barsToLoad)
                        {
                            // e.g. asking for 500 bars with 300 cached discards the cache and
                            // fetches.
                            web5mData = null; // fall back to fetch
                        }
                        else
                        {
                            // Check for stale cache during market hours: compare last cached bar timestamp to the most
                            // recent expected 5-minute boundary on/before now. Only apply when market is open.
                            if (barsToLoad > 0 && IsCacheStaleDuringMarketHours(web5mData, out _, out _))
                            {
                                web5mData = null; // force fetch
                            }
                        }
                    }
                }

                // Reached when forceFresh is set, the interval is not the default, or the cache is
                // empty, short or stale.
                if ((web5mData == null || web5mData.Count == 0))
                {
                    try
                    {
                        // Prefer runtime download to ensure fresh, complete data and correct time-granularity
                        var fetchTask = Task.Run(async () => await FetchWeb5mDataAsync(symbol, barsToLoad, compressionInterval));
                        // Task.Run puts the async work on the thread pool, so blocking on it below
                        // does not wait on continuations that need the caller's context. After 30
                        // s an empty list is returned. The fetch keeps running, and its result is
                        // never stored in the cache.
                        var timeoutTask = Task.Delay(30000);
                        var finished = Task.WhenAny(fetchTask, timeoutTask).GetAwaiter().GetResult();
                        if (finished == timeoutTask)
                        {
                            return new List<MarketData>();
                        }

                        // The fetch has already finished, so GetResult returns at once. Any
                        // exception it carried is rethrown into the catch below.
                        web5mData = fetchTask.GetAwaiter().GetResult();
                        if (web5mData != null && web5mData.Count > 0)
                        {
                            // Store in SymbolSelectorWindow cache
                            if (isDefaultTimeFrame)
                            {
                                SymbolSelectorWindow.SetWeb5mData(symbol, web5mData);
                            }

                            // Look up the cached SymbolId for this symbol
                            Web5mMasterDataService.Instance.GetCachedSymbolId(symbol);
                        }
                        else
                        {
                            // An empty download is not cached, so the next call tries the network
                            // again.
                            return new List<MarketData>();
                        }
                    }
                    catch (Exception)
                    {
                        return new List<MarketData>();
                    }
                }

                // Conversion works on a new list, so the trimming below never shortens the cache.
                // e.g. 1200 bars with barsToLoad 1000 skips 200 and keeps the newest 1000, because
                // the list is ascending.
                var marketData = ConvertToMarketData(web5mData, symbol);
                
                // If barsToLoad is specified, take only the last N bars (most recent)
                if (barsToLoad > 0 && marketData.Count > barsToLoad)
                {
                    // Take the last barsToLoad bars (most recent data)
                    marketData = marketData.Skip(marketData.Count - barsToLoad).ToList();
                }
                
                return marketData;
            }
            catch (Exception)
            {
                return new List<MarketData>();
            }
        }

        /// <summary>
        /// Fetches Web5m data using the runtime service (async)
        /// </summary>
        /// <param name="symbol">Symbol name</param>
        /// <param name="barsToLoad">Number of bars to load</param>
        /// <param name="compressionInterval">Compression interval in minutes</param>
        private static async Task<List<StockDataInfo>> FetchWeb5mDataAsync(string symbol, int barsToLoad, int compressionInterval = 0)
        {
            try
            {
                var service = Web5mMasterDataService.Instance;

                // Zero or negative counts request 1000 bars.
                if (barsToLoad <= 0)
                {
                    barsToLoad = 1000;
                }

                // Convert compression interval to timeframe string
                var timeFrame = GetTimeFrameFromCompressionInterval(compressionInterval, "5");

                // e.g. compression 15 requests "15", and -1 requests "1D".
                return await service.GetLatestBarsAsync(symbol, barsToLoad, timeFrame);
            }
            catch (Exception)
            {
                // An exception becomes an empty list, which the caller treats the same as no data.
                return new List<StockDataInfo>();
            }
        }

        /// <summary>
        /// Converts compression interval to API timeframe string
        /// </summary>
        /// <param name="compressionInterval">Compression interval in minutes</param>
        /// <param name="defaultTimeFrame">Default timeframe to use if compression interval is invalid</param>
        private static string GetTimeFrameFromCompressionInterval(int compressionInterval, string defaultTimeFrame)
        {
            // Both -1 and -4 map to "1D", -2 to "1W" and -3 to "1M". 0 maps to the default. Any
            // positive value passes through as its decimal text, e.g. 45 gives "45" and 1 to 4
            // give "1" to "4". Other negatives, e.g. -5, get the default.
            switch (compressionInterval)
            {
                case Compression.DailyServer: // Daily
                    return "1D";
                case Compression.Monthly: // Monthly
                    return "1M";
                case Compression.Weekly: // Weekly
                    return "1W";
                case Compression.Daily: // Daily
                    return "1D";
                case 0:
                    return defaultTimeFrame;
                case 5:
                    return "5";
                case 10:
                    return "10";
                case 1:
                case 2:
                case 3:
                case 4:
                default:
                    // For other positive intervals, use the value directly
                    // Otherwise use defaultTimeFrame
                    if (compressionInterval > 0)
                    {
                        return compressionInterval.ToString();
                    }
                    return defaultTimeFrame;
                    
                case 15:
                    return "15";
                case 30:
                    return "30";
                case 60:
                    return "60";
            }
        }

        /// <summary>
        /// Checks if the cached Web5m data is stale by comparing the last cached bar timestamp
        /// to the most recent expected 5-minute boundary during market hours.
        /// </summary>
        private static bool IsCacheStaleDuringMarketHours(List<StockDataInfo> cached, out DateTime lastBarTime, out DateTime expectedLatestBarTime)
        {
            // Both outputs stay MinValue whenever the result is false for empty input, closed
            // market or no parsable timestamp.
            lastBarTime = DateTime.MinValue;
            expectedLatestBarTime = DateTime.MinValue;

            if (cached == null || cached.Count == 0)
            {
                return false;
            }

            // Only consider staleness during market hours; otherwise it's expected not to have fresh bars
            if (!AppState.IsMarketHours())
            {
                // Outside market hours the cache is never reported stale, however old it is.
                return false;
            }

            // Find the maximum timestamp among cached bars
            DateTime maxTs = DateTime.MinValue;
            // Only exact "yyyy-MM-dd HH:mm" timestamps count. Date-only entries are ignored, so a
            // daily-only cache ends at the check below and returns false.
            foreach (var b in cached)
            {
                // StockDataInfo.Timestamp is expected to be "yyyy-MM-dd HH:mm"
                if (!string.IsNullOrEmpty(b.Timestamp) &&
                    DateTime.TryParseExact(b.Timestamp, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var ts))
                {
                    if (ts > maxTs) maxTs = ts;
                }
            }

            if (maxTs == DateTime.MinValue)
            {
                return false;
            }

            // Compute expected latest 5-minute boundary for current time (minute rounded down to 5-minute)
            var now = DateTime.Now;
            // Uses the local clock. e.g. at 10:47 the minute is 45, so the expected boundary is
            // 10:45:00.
            int minute = now.Minute - (now.Minute % 5);
            var expected = new DateTime(now.Year, now.Month, now.Day, now.Hour, minute, 0);

            // The cache is stale when its newest bar is earlier than the boundary. e.g. a last bar
            // at 10:40 against 10:45 counts as stale.
            lastBarTime = maxTs;
            expectedLatestBarTime = expected;

            // If the cached max timestamp is older than expected latest boundary, consider cache stale
            return maxTs < expected;
        }

        #endregion

        #region Path Detection

        /// <summary>
        /// Checks if a file path is a Web5m marker path
        /// </summary>
        public static bool IsWeb5mPath(string filePath)
        {
            // The prefix match ignores case, so "web5m:ABC" also qualifies.
            return !string.IsNullOrEmpty(filePath) && 
                   filePath.StartsWith("Web5m:", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Extracts symbol name from Web5m path
        /// </summary>
        public static string ExtractSymbolFromWeb5mPath(string web5mPath)
        {
            if (!IsWeb5mPath(web5mPath))
            {
                return null;
            }

            // The remainder is returned untrimmed, e.g. "Web5m: ABC" gives " ABC". Whitespace-only
            // remainders give null.
            string symbolPart = web5mPath.Substring("Web5m:".Length);
            if (string.IsNullOrWhiteSpace(symbolPart))
            {
                return null;
            }
            
            return symbolPart;
        }

        #endregion
    }
}
