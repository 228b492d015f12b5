using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BrivaNex.Common;
using BrivaNex.Models;
using BrivaNex.ScanEngine;

namespace BrivaNex.Services.WebDataProvider
{
    /// <summary>
    /// Converts WebEOD data from SymbolSelectorWindow to MarketData format
    /// Handles the conversion from StockDataInfo to BrivaNex.Models.MarketData
    /// </summary>
    public static class WebEODDataConverter
    {
        /// <summary>
        /// Converts WebEOD data (List<StockDataInfo>) to MarketData format
        /// </summary>
        /// <param name="webEODData">Raw WebEOD data</param>
        /// <param name="symbol">Symbol name for the MarketData</param>
        /// <returns>Converted MarketData list</returns>
        public static List<MarketData> ConvertToMarketData(List<StockDataInfo> webEODData, string symbol)
        {
            // A null input yields an empty list rather than null, so callers can always iterate
            // the result.
            if (webEODData == null)
            {
                return new List<MarketData>();
            }
            
            var marketData = new List<MarketData>();
            
            foreach (var dataInfo in webEODData)
            {
                // Any exception while reading one row drops only that row; the rest of the list is
                // still converted.
                try
                {
                    // Parse DateTime - handle different EOD formats
                    DateTime parsedDateTime;
                    
                    // Priority: Custom format first to avoid PC locale issues
                    if (!string.IsNullOrEmpty(dataInfo.Timestamp))
                    {
                        // Try custom format first (yyyy-MM-dd HH:mm) - this avoids locale issues
                        if (DateTime.TryParseExact(dataInfo.Timestamp, "yyyy-MM-dd HH:mm", 
                            System.Globalization.CultureInfo.InvariantCulture, 
                            System.Globalization.DateTimeStyles.None, out parsedDateTime))
                        {
                            // Successfully parsed timestamp like "2025-10-22 00:00"
                        }
                        // Try date format (yyyy-MM-dd)
                        else if (DateTime.TryParseExact(dataInfo.Date, "yyyy-MM-dd", 
                            System.Globalization.CultureInfo.InvariantCulture, 
                            System.Globalization.DateTimeStyles.None, out parsedDateTime))
                        {
                            // For daily data, set to start of trading day (9:00 AM for NSE)
                            parsedDateTime = parsedDateTime.Date.AddHours(9);
                        }
                        // Last resort: generic parse (might fail due to locale)
                        else if (DateTime.TryParse(dataInfo.Timestamp, out parsedDateTime))
                        {
                            // Generic parse succeeded (might work on some systems)
                        }
                        else
                        {
                            // A row is skipped when its Timestamp fails both parses and its Date
                            // does not match yyyy-MM-dd.
                            continue; // Skip unparseable rows
                        }
                    }
                    else
                    {
                        // Date is only tried after a non-empty Timestamp fails the exact format,
                        // so a row with an empty Timestamp is skipped even when its Date is set.
                        continue; // Skip rows without valid date/timestamp
                    }
                    
                    // Prices and volume are copied as they are. Only the timestamp decides whether
                    // a row is kept.
                    var marketDataItem = new MarketData
                    {
                        DateTime = parsedDateTime,
                        Open = dataInfo.Open,
                        High = dataInfo.High,
                        Low = dataInfo.Low,
                        Close = dataInfo.Close,
                        Volume = dataInfo.Volume,
                        Symbol = symbol
                    };
                    
                    marketData.Add(marketDataItem);
                }
                catch (Exception)
                {
                    // Skip rows that fail to convert and continue with other data
                }
            }
            
            // Ensure data is sorted by date
            marketData = marketData.OrderBy(m => m.DateTime).ToList();
            
            // The list is ascending by DateTime, and OrderBy is stable, so bars with equal times
            // keep their input order. The trimming in LoadWebEODData relies on this to keep the
            // newest bars at the end.
            return marketData;
        }
        
        /// <summary>
        /// Loads WebEOD data for a symbol, using cache if available or fetching fresh data
        /// </summary>
        /// <param name="symbol">Symbol name</param>
        /// <param name="barsToLoad">Maximum number of bars to load (0 = all available)</param>
        /// <returns>MarketData list, empty if loading fails</returns>
        public static List<MarketData> LoadWebEODData(string symbol, int barsToLoad = 0)
        {
            // Interval 0 maps to the "EOD" timeframe when a fetch is needed.
            return LoadWebEODData(symbol, barsToLoad, 0);
        }

        /// <summary>
        /// Returns an empty list on any failure and never returns null. Interval 0 maps to "EOD";
        /// -1, -2 and -3 map to "1D", "1W" and "1M".
        /// </summary>
        public static List<MarketData> LoadWebEODData(string symbol, int barsToLoad, int compressionInterval)
        {
            try
            {                
                // Step 1: Try to get data from SymbolSelectorWindow cache
                var cachedData = SymbolSelectorWindow.GetWebEODData(symbol);
                
                // The cache lookup uses only the symbol, so barsToLoad and compressionInterval do
                // not affect whether cached data is used.
                if (cachedData != null && cachedData.Count > 0)
                {
                    var marketData = ConvertToMarketData(cachedData, symbol);
                    
                    // Apply barsToLoad limit if specified
                    if (barsToLoad > 0 && marketData.Count > barsToLoad)
                    {
                        // Keeps the newest barsToLoad bars. For example, 1500 converted bars with
                        // barsToLoad 1000 skips the oldest 500.
                        marketData = marketData.Skip(marketData.Count - barsToLoad).ToList();
                    }
                    
                    return marketData;
                }
                
                // Step 2: No cached data available - fetch fresh data using master data + specific symbol
                var fetchTask = Task.Run(async () =>
                {
                    return await FetchWebEODDataAsync(symbol, barsToLoad, compressionInterval);
                });
                
                // Wait for the task to complete
                try
                {
                    // This blocks the caller until the fetch ends. Running the fetch through
                    // Task.Run keeps its continuations off the caller's synchronization context,
                    // so the blocking wait does not wait on itself. GetResult rethrows the
                    // original exception rather than an AggregateException.
                    var freshData = fetchTask.GetAwaiter().GetResult();
                    // An empty or null result is not cached, so the next call fetches again.
                    if (freshData != null && freshData.Count > 0)
                    {
                        // Cache the fresh data for future use; the cache is keyed by symbol alone,
                        // so only default-timeframe, default-length data is stored
                        if (compressionInterval == 0 && barsToLoad <= 0)
                        {
                            SymbolSelectorWindow.SetWebEODData(symbol, freshData);
                        }
                        
                        var marketData = ConvertToMarketData(freshData, symbol);
                        
                        // Apply barsToLoad limit if specified
                        if (barsToLoad > 0 && marketData.Count > barsToLoad)
                        {
                            // The trim is repeated here because the provider may return more rows
                            // than requested, and unparseable rows are dropped only during
                            // conversion.
                            marketData = marketData.Skip(marketData.Count - barsToLoad).ToList();
                        }
                        
                        return marketData;
                    }
                    else
                    {
                        return new List<MarketData>();
                    }
                }
                catch (Exception)
                {
                    return new List<MarketData>();
                }
            }
            catch (Exception)
            {
                return new List<MarketData>();
            }
        }
        
        /// <summary>
        /// Helper method to fetch WebEOD data using master data + specific symbol loading
        /// </summary>
        /// <param name="symbol">Symbol to fetch</param>
        /// <param name="barsToLoad">Number of bars to load</param>
        /// <returns>StockDataInfo list, empty if fetching fails</returns>
        private static async Task<List<StockDataInfo>> FetchWebEODDataAsync(string symbol, int barsToLoad, int compressionInterval = 0)
        {
            try
            {                
                // Ensure master data is loaded and get symbol-specific data
                var masterDataService = WebEODMasterDataService.Instance;
                
                // Zero or negative means "all" to the caller, but the fetch still asks for only
                // 1000 bars.
                if (barsToLoad <= 0)
                {
                    barsToLoad = 1000; // Default to 1000 bars if not specified
                }

                string timeFrame = GetTimeFrameFromCompressionInterval(compressionInterval, "EOD");
                var stockData = await masterDataService.GetLatestBarsAsync(symbol, barsToLoad, timeFrame);
                
                return stockData;
            }
            catch (Exception)
            {
                return new List<StockDataInfo>();
            }
        }
        
        /// <summary>
        /// Converts CompressionInterval to EOD timeframe format
        /// </summary>
        /// <param name="compressionInterval">CompressionInterval from DomainModel</param>
        /// <param name="defaultTimeFrame">Default timeframe if conversion fails</param>
        /// <returns>EOD timeframe string (1D, 1W, 1M)</returns>
        private static string GetTimeFrameFromCompressionInterval(int compressionInterval, string defaultTimeFrame)
        {
            // Only -1, -2 and -3 select an explicit timeframe. Zero, positive and any other values
            // all give the default.
            return compressionInterval switch
            {
                0 => defaultTimeFrame, // Use provided default
                Compression.Daily => "1D", // Daily
                Compression.Weekly => "1W", // Weekly  
                Compression.Monthly => "1M", // Monthly
                _ => defaultTimeFrame // Fallback to default
            };
        }
        
        /// <summary>
        /// Checks if a file path represents WebEOD data
        /// </summary>
        /// <param name="filePath">File path to check</param>
        /// <returns>True if it's a WebEOD path</returns>
        public static bool IsWebEODPath(string filePath)
        {
            // StartsWith(string) compares case-sensitively using the current culture, so
            // "webeod:X" is not recognised.
            return !string.IsNullOrEmpty(filePath) && filePath.StartsWith("WebEOD:");
        }
        
        /// <summary>
        /// Extracts symbol name from WebEOD path
        /// </summary>
        /// <param name="webEODPath">WebEOD path (e.g., "WebEOD:NIFTY")</param>
        /// <returns>Symbol name</returns>
        public static string ExtractSymbolFromWebEODPath(string webEODPath)
        {
            if (!IsWebEODPath(webEODPath))
                return null;
                
            // Returns null for non-WebEOD paths and an empty string for "WebEOD:" alone. For
            // example, "WebEOD:NIFTY" gives "NIFTY".
            return webEODPath.Substring("WebEOD:".Length);
        }
    }
}
