using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using BrivaNex.Common;
using BrivaNex.Models;

namespace BrivaNex.Services.WebDataProvider
{
    /// <summary>
    /// Internal data structures for RenmeRex API parsing
    /// </summary>
    internal class ExchangesResponse
    {
        [Newtonsoft.Json.JsonProperty("data")]
        public List<ExchangeInfo> Data { get; set; }

        [Newtonsoft.Json.JsonProperty("status")]
        public int Status { get; set; }

        [Newtonsoft.Json.JsonProperty("message")]
        public string Message { get; set; }
    }

    internal class ExchangeInfo
    {
        [Newtonsoft.Json.JsonProperty("_id")]
        public int Id { get; set; }

        [Newtonsoft.Json.JsonProperty("country")]
        public string Country { get; set; }

        [Newtonsoft.Json.JsonProperty("exchange_code")]
        public string ExchangeCode { get; set; }

        [Newtonsoft.Json.JsonProperty("exchange_name")]
        public string ExchangeName { get; set; }
    }

    internal class SegmentsResponse
    {
        [Newtonsoft.Json.JsonProperty("data")]
        public List<SegmentInfo> Data { get; set; }

        [Newtonsoft.Json.JsonProperty("status")]
        public int Status { get; set; }

        [Newtonsoft.Json.JsonProperty("message")]
        public string Message { get; set; }
    }

    internal class SegmentInfo
    {
        [Newtonsoft.Json.JsonProperty("_id")]
        public int Id { get; set; }

        [Newtonsoft.Json.JsonProperty("segment_code")]
        public string SegmentCode { get; set; }

        [Newtonsoft.Json.JsonProperty("segment_name")]
        public string SegmentName { get; set; }
    }

    public class MasterDataResponse
    {
        [Newtonsoft.Json.JsonProperty("data")]
        public List<MasterDataInfo> Data { get; set; }

        [Newtonsoft.Json.JsonProperty("status")]
        public int Status { get; set; }

        [Newtonsoft.Json.JsonProperty("message")]
        public string Message { get; set; }
    }

    public class MasterDataInfo
    {
        [Newtonsoft.Json.JsonProperty("_id")]
        public string Id { get; set; }

        [Newtonsoft.Json.JsonProperty("symbol")]
        public string Symbol { get; set; }

        [Newtonsoft.Json.JsonProperty("full_name")]
        public string FullName { get; set; }

        [Newtonsoft.Json.JsonProperty("exchange_id")]
        public int ExchangeId { get; set; }

        [Newtonsoft.Json.JsonProperty("segment_id")]
        public int SegmentId { get; set; }

        [Newtonsoft.Json.JsonProperty("timeFrame")]
        public string TimeFrame { get; set; }
    }

    public class StockDataResponse
    {
        [Newtonsoft.Json.JsonProperty("data")]
        public List<StockDataInfo> Data { get; set; }

        [Newtonsoft.Json.JsonProperty("status")]
        public int Status { get; set; }

        [Newtonsoft.Json.JsonProperty("message")]
        public string Message { get; set; }
    }

    public class StockDataInfo
    {
        [Newtonsoft.Json.JsonProperty("symbol_id")]
        public string SymbolId { get; set; }

        [Newtonsoft.Json.JsonProperty("timeFrame")]
        public string TimeFrame { get; set; }

        [Newtonsoft.Json.JsonProperty("timestamp")]
        public string Timestamp { get; set; } // Format: "2025-07-03 09:15"

        [Newtonsoft.Json.JsonProperty("open")]
        public double Open { get; set; }

        [Newtonsoft.Json.JsonProperty("high")]
        public double High { get; set; }

        [Newtonsoft.Json.JsonProperty("low")]
        public double Low { get; set; }

        [Newtonsoft.Json.JsonProperty("close")]
        public double Close { get; set; }

        [Newtonsoft.Json.JsonProperty("volume")]
        public long Volume { get; set; }

        // Helper property to extract date part for compatibility
        public string Date => Timestamp?.Split(' ')[0];
    }

    internal class SymbolInfo
    {
        [Newtonsoft.Json.JsonProperty("symbol")]
        public string Symbol { get; set; }

        [Newtonsoft.Json.JsonProperty("name")]
        public string Name { get; set; }

        [Newtonsoft.Json.JsonProperty("type")]
        public string Type { get; set; }
    }

    internal class RenmeRexData
    {
        [Newtonsoft.Json.JsonProperty("date")]
        public DateTime Date { get; set; }

        [Newtonsoft.Json.JsonProperty("open")]
        public double Open { get; set; }

        [Newtonsoft.Json.JsonProperty("high")]
        public double High { get; set; }

        [Newtonsoft.Json.JsonProperty("low")]
        public double Low { get; set; }

        [Newtonsoft.Json.JsonProperty("close")]
        public double Close { get; set; }

        [Newtonsoft.Json.JsonProperty("volume")]
        public long Volume { get; set; }
    }

    /// <summary>
    /// Converts parsed Web30m data into MarketData objects for use in backtesting forms
    /// </summary>
    public static class Web30mDataConverter
    {
        /// <summary>
        /// Converts Web30m StockDataResponse to MarketData list
        /// </summary>
        /// <param name="web30mData">The Web30m StockData list</param>
        /// <param name="symbol">The symbol/instrument name</param>
        /// <returns>List of MarketData objects compatible with backtesting engine</returns>
        public static List<MarketData> ConvertToMarketData(List<StockDataInfo> web30mData, string symbol)
        {
            // A null list yields an empty list rather than an exception, so callers can always
            // count and sort the result.
            if (web30mData == null)
            {
                return new List<MarketData>();
            }

            var marketDataList = new List<MarketData>();

            foreach (var stockData in web30mData)
            {
                // A null element throws inside this try, and the catch below skips just that entry
                // instead of aborting the whole conversion.
                try
                {
                    // Parse the timestamp which includes both date and time
                    DateTime dateTime;
                    // The exact "yyyy-MM-dd HH:mm" parse runs first because it is
                    // culture-independent; the flexible TryParse fallback uses the current
                    // culture, so what it accepts can vary with machine settings.
                    if (!string.IsNullOrEmpty(stockData.Timestamp))
                    {
                        // Try to parse with time first
                        if (DateTime.TryParseExact(stockData.Timestamp, "yyyy-MM-dd HH:mm",
                            CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTime))
                        {
                            // Successfully parsed with exact format
                        }
                        else if (DateTime.TryParse(stockData.Timestamp, out dateTime))
                        {
                            // Successfully parsed with flexible format
                        }
                        else
                        {
                            // Could not parse timestamp, skip this entry
                            continue;
                        }
                    }
                    else
                    {
                        // Fallback to date only if timestamp is not available
                        if (string.IsNullOrEmpty(stockData.Date) ||
                            !DateTime.TryParseExact(stockData.Date, "yyyy-MM-dd",
                            CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTime))
                        {
                            // Entries without a usable date are dropped rather than given a
                            // default DateTime, so every returned record has a real timestamp.
                            continue;
                        }
                    }

                    // Symbol comes from the caller's argument, not from SymbolId in the feed, so
                    // every record in one call carries the same symbol.
                    var marketData = new MarketData
                    {
                        DateTime = dateTime,
                        Open = stockData.Open,
                        High = stockData.High,
                        Low = stockData.Low,
                        Close = stockData.Close,
                        Volume = stockData.Volume,
                        Symbol = symbol
                    };

                    marketDataList.Add(marketData);
                }
                catch (Exception ex)
                {
                    // Log conversion error but continue processing other entries
                    System.Diagnostics.Debug.WriteLine($"Error converting Web30m data entry: {ex.Message}");
                    // One bad entry costs only that bar; the rest of the series still converts.
                    continue;
                }
            }

            // Sort by DateTime to ensure chronological order
            marketDataList = marketDataList.OrderBy(m => m.DateTime).ToList();

            // The result is oldest first. OrderBy is stable, so bars with equal timestamps keep
            // feed order and duplicates are kept rather than merged.
            return marketDataList;
        }

        /// <summary>
        /// Loads and converts Web30m data to MarketData format with optional bar limiting
        /// </summary>
        /// <param name="symbol">Symbol to load data for</param>
        /// <param name="barsToLoad">Maximum number of bars to fetch (0 for all available)</param>
        /// <returns>List of MarketData objects ready for backtesting forms</returns>
        public static List<MarketData> LoadWeb30mData(string symbol, int barsToLoad = 0)
        {
            // A compression of 0 makes the fetch fall back to the "30" timeframe.
            return LoadWeb30mData(symbol, barsToLoad, 0);
        }

        /// <summary>
        /// Loads and converts Web30m data to MarketData format with optional bar limiting and compression timeframe
        /// </summary>
        /// <param name="symbol">Symbol to load data for</param>
        /// <param name="barsToLoad">Maximum number of bars to fetch (0 for all available)</param>
        /// <param name="compressionInterval">Chart compression interval in minutes to determine appropriate timeframe</param>
        /// <returns>List of MarketData objects ready for backtesting forms</returns>
        public static List<MarketData> LoadWeb30mData(string symbol, int barsToLoad, int compressionInterval)
        {
            try
            {
                // Get data from global cache
                bool useCache = GetTimeFrameFromCompressionInterval(compressionInterval, "30") == "30";
                var web30mData = useCache ? SymbolSelectorWindow.GetWeb30mData(symbol) : null;

                // The cache is keyed by symbol only and holds only 30-minute series, so other
                // timeframes always come from a fresh fetch.
                if (web30mData == null || web30mData.Count == 0)
                {
                    // If no cached data available, fetch asynchronously in background
                    Task<List<StockDataInfo>> stockDataTask = Task.Run(async () =>
                    {
                        // Running the fetch on the thread pool means its continuations never need
                        // the caller's synchronization context, so blocking on it below does not
                        // deadlock a UI thread. The caller still waits until the fetch finishes.
                        var fetchResult = await FetchWeb30mDataAsync(symbol, barsToLoad, compressionInterval);

                        return fetchResult;
                    });

                    try
                    {
                        // Wait for the background task to complete
                        web30mData = stockDataTask.GetAwaiter().GetResult();
                        // Only a non-empty result is cached, so an empty or failed fetch is
                        // retried on the next call for this symbol.
                        if (web30mData != null && web30mData.Count > 0)
                        {
                            // Cache it for future use
                            if (useCache)
                            {
                                SymbolSelectorWindow.SetWeb30mData(symbol, web30mData);
                            }

                            var masterDataService = Web30mMasterDataService.Instance;
                            masterDataService.GetCachedSymbolId(symbol);
                        }
                        else
                        {
                            // Return empty list if async fetch fails
                            System.Diagnostics.Debug.WriteLine($"[Web30mDataConverter] Async fetch returned no data for {symbol}");
                            return new List<MarketData>();
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"[Web30mDataConverter] Error in async fetch: {ex.Message}");

                        // Return empty list if any exception occurs during async fetch
                        return new List<MarketData>();
                    }
                }

                // Convert to MarketData
                var marketDataList = ConvertToMarketData(web30mData, symbol);

                // Apply bar limiting if specified
                if (barsToLoad > 0 && marketDataList.Count > barsToLoad)
                {
                    // Take the most recent bars
                    marketDataList = marketDataList.Skip(marketDataList.Count - barsToLoad).ToList();
                }

                // With barsToLoad 0 no trimming happens here, although the fetch itself asked for
                // 1000 bars. With 1200 bars and barsToLoad 1000, the Skip above drops the oldest
                // 200.
                return marketDataList;
            }
            catch (Exception)
            {
                // Return empty list if any exception occurs
                return new List<MarketData>();
            }
        }

        /// <summary>
        /// Asynchronously fetches Web30m data using RenmeRex API
        /// </summary>
        /// <param name="symbol">Symbol to load</param>
        /// <param name="barsToLoad">Number of bars to load</param>
        /// <param name="compressionInterval">Chart compression interval to determine timeframe</param>
        /// <returns>List of StockDataInfo</returns>
        private static async Task<List<StockDataInfo>> FetchWeb30mDataAsync(string symbol, int barsToLoad, int compressionInterval = 0)
        {
            try
            {
                System.Diagnostics.Debug.WriteLine($"[Web30mDataConverter] Starting async fetch for {symbol} with compression {compressionInterval}, barsToLoad {barsToLoad}");

                var service = Web30mMasterDataService.Instance;

                // Ensure we have a reasonable number of bars to fetch
                if (barsToLoad <= 0)
                {
                    // Zero or negative means "not specified", so the request always asks for a
                    // positive count.
                    barsToLoad = 1000; // Default to 1000 bars if not specified
                    System.Diagnostics.Debug.WriteLine($"[Web30mDataConverter] Defaulting to {barsToLoad} bars");
                }

                // Determine timeframe based on compression interval
                string timeFrame = GetTimeFrameFromCompressionInterval(compressionInterval, "30");
                System.Diagnostics.Debug.WriteLine($"[Web30mDataConverter] Using timeframe {timeFrame} for symbol {symbol}");

                // Use the appropriate API method with the calculated bar count and timeframe
                var result = await service.GetLatestBarsAsync(symbol, barsToLoad, timeFrame);
                System.Diagnostics.Debug.WriteLine($"[Web30mDataConverter] Async fetch for {symbol} returned {result?.Count ?? 0} records with timeframe {timeFrame}");

                // A null result also fails this test, so a missing list is logged as 0 records
                // rather than throwing.
                if (result?.Count > 0)
                {
                    System.Diagnostics.Debug.WriteLine($"[Web30mDataConverter] First record: {result[0].Date} - O:{result[0].Open}, H:{result[0].High}, L:{result[0].Low}, C:{result[0].Close}, V:{result[0].Volume}, TF:{result[0].TimeFrame}, Symbol:{result[0].SymbolId}");
                }
                return result;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[Web30mDataConverter] Error in async fetch: {ex.Message}");

                // Errors become an empty list, which LoadWeb30mData treats the same as "no data"
                // and does not cache.
                return new List<StockDataInfo>(); // Return empty list on error
            }
        }

        /// <summary>
        /// Determines the appropriate time frame string based on compression interval only
        /// </summary>
        /// <param name="compressionInterval">Chart compression interval in minutes</param>
        /// <param name="defaultTimeFrame">Default timeframe to use when no compression is set</param>
        /// <returns>Time frame string for API request</returns>
        private static string GetTimeFrameFromCompressionInterval(int compressionInterval, string defaultTimeFrame)
        {
            // Map compression interval (minutes) to time frame strings
            // Handle both positive and negative compression values (from custom interval controls)
            string timeFrame = compressionInterval switch
            {
                Compression.Daily => "1D", // CUSTOM_DAYS interval (multiplier = 1)
                Compression.Weekly => "1W", // CUSTOM_WEEKS interval (multiplier = 1)
                Compression.Monthly => "1M", // CUSTOM_MONTHS interval (multiplier = 1)
                0 => defaultTimeFrame, // No compression - use default
                5 => "5", // 5 minutes
                10 => "10", // 10 minutes
                15 => "15", // 15 minutes
                30 => "30", // 30 minutes
                60 => "60", // 1 hour
                _ => compressionInterval > 0 ? compressionInterval.ToString() : defaultTimeFrame // Fallback to interval as string if > 0, otherwise default
            };
            // Examples: -2 gives "1W", 45 gives "45", and 0 or -7 give defaultTimeFrame. The
            // explicit 5 to 60 arms produce the same strings the fallback would.
            System.Diagnostics.Debug.WriteLine($"[Web30mDataConverter] GetTimeFrameFromCompressionInterval: interval={compressionInterval}, result={timeFrame}");

            return timeFrame;
        }

        /// <summary>
        /// Checks if a file path represents a Web30m instrument
        /// </summary>
        /// <param name="filePath">File path to check</param>
        /// <returns>True if this is a Web30m instrument</returns>
        public static bool IsWeb30mPath(string filePath)
        {
            // The prefix test is case-sensitive, so "web30m:" is not recognised.
            return !string.IsNullOrEmpty(filePath) && filePath.StartsWith("Web30m:");
        }

        /// <summary>
        /// Extracts symbol from a Web30m file path
        /// </summary>
        /// <param name="web30mPath">Web30m file path</param>
        /// <returns>Symbol name or null if invalid</returns>
        public static string ExtractSymbolFromWeb30mPath(string web30mPath)
        {
            if (!IsWeb30mPath(web30mPath))
            {
                return null;
            }

            // 7 is the length of "Web30m:", so "Web30m:ABC" yields "ABC".
            return web30mPath.Substring(7); // Remove "Web30m:" prefix
        }
    }
}
