/*
 * Loads end-of-day price history from the shared WebEOD master data service, either for a list of
 * symbols or for one symbol, and turns each quote into a PriceData record sorted by date. Both
 * entry points first ask SessionDataCache for the same symbol list and date range, and store a
 * freshly loaded result there, so a repeated request skips the service. For each loaded symbol,
 * the raw quote list is also passed to SymbolSelectorWindow.SetWebEODData. The multi-symbol loader
 * skips symbols that fail and reports progress, while the single-symbol loader turns any failure
 * into an InsufficientDataException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BrivaNex.RotationEngine.Exceptions;
using BrivaNex.RotationEngine.Interfaces;
using BrivaNex.Services.WebDataProvider;

namespace BrivaNex.RotationEngine.Services
{
    /// <summary>
    /// Service class for loading WebEOD API data for rotation analysis
    /// </summary>
    public class WebEODDataLoader
    {
        /// <summary>
        /// Set from WebEODMasterDataService.Instance in the constructor and used by both load
        /// methods for every service request.
        /// </summary>
        private readonly WebEODMasterDataService _masterDataService;

        public WebEODDataLoader()
        {
            _masterDataService = WebEODMasterDataService.Instance;
        }

        /// <summary>
        /// Load WebEOD data for multiple symbols
        /// </summary>
        public async Task<Dictionary<string, List<PriceData>>> LoadDataAsync(
            List<string> symbols,
            DateTime startDate,
            DateTime endDate,
            IProgress<string>? progress = null)
        {
            // ✅ SESSION CACHE CHECK FIRST - Use session-level cache to eliminate duplicate requests
            var cachedData = SessionDataCache.GetCachedData(symbols, startDate, endDate);
            // The lookup uses the whole symbol list and date range; on a hit no symbol is fetched
            // and the cached dictionary is returned as it is.
            if (cachedData != null)
            {
                progress?.Report($"✅ Using cached data for {symbols.Count} symbols (cache hit)");
                return cachedData;
            }

            // Only symbols with at least one parsed quote get an entry; symbols that fail or come
            // back empty are left out rather than mapped to an empty list.
            var data = new Dictionary<string, List<PriceData>>();

            try
            {
                progress?.Report($"Downloading WebEOD data for {symbols.Count} symbols...");

                // Only symbols that get past the fetch and empty-result checks increment this, so
                // the final progress figure can stay below symbols.Count.
                int processedCount = 0;

                foreach (var symbol in symbols)
                {
                    try
                    {
                        // Get data from WebEOD API
                        List<StockDataInfo>? webEODData = null;
                        try
                        {
                            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
                            webEODData = await _masterDataService.GetStockDataAsync(
                                symbol, startDate, endDate, "EOD").ConfigureAwait(false);
                        }
                        catch (Exception)
                        {
                            // Any exception from the service call skips this symbol silently, and
                            // the remaining symbols still load.
                            continue;
                        }

                        // A null or empty result is handled like a failed fetch: the symbol gets
                        // no entry and the loop moves on.
                        if (webEODData == null || !webEODData.Any())
                        {
                            continue;
                        }

                        // Convert WebEOD data to PriceData format
                        var priceDataList = new List<PriceData>();
                        int validConversions = 0;
                        int skippedConversions = 0;

                        foreach (var quote in webEODData)
                        {
                            DateTime parsedDate = default;
                            bool dateValid = false;

                            // A null or empty timestamp leaves dateValid false, so the quote is
                            // skipped. Otherwise three exact invariant patterns are tried from
                            // most to least specific, then a culture-dependent TryParse as a last
                            // resort. For example, a stamp with hours and minutes but no seconds
                            // fails the first pattern and matches the second.
                            if (!string.IsNullOrEmpty(quote.Timestamp))
                            {
                                // Try multiple date formats
                                if (DateTime.TryParseExact(quote.Timestamp, "yyyy-MM-dd HH:mm:ss",
                                    System.Globalization.CultureInfo.InvariantCulture,
                                    System.Globalization.DateTimeStyles.None, out parsedDate))
                                {
                                    dateValid = true;
                                }
                                else if (DateTime.TryParseExact(quote.Timestamp, "yyyy-MM-dd HH:mm",
                                    System.Globalization.CultureInfo.InvariantCulture,
                                    System.Globalization.DateTimeStyles.None, out parsedDate))
                                {
                                    dateValid = true;
                                }
                                else if (DateTime.TryParseExact(quote.Timestamp, "yyyy-MM-dd",
                                    System.Globalization.CultureInfo.InvariantCulture,
                                    System.Globalization.DateTimeStyles.None, out parsedDate))
                                {
                                    dateValid = true;
                                }
                                else if (DateTime.TryParse(quote.Timestamp, out parsedDate))
                                {
                                    dateValid = true;
                                }
                            }

                            // A quote whose timestamp matches no pattern is dropped on its own,
                            // and the symbol's other quotes still load.
                            if (!dateValid)
                            {
                                skippedConversions++;
                                continue;
                            }

                            priceDataList.Add(new PriceData
                            {
                                Date = parsedDate,
                                Open = quote.Open,
                                High = quote.High,
                                Low = quote.Low,
                                Close = quote.Close,
                                Volume = quote.Volume
                            });

                            validConversions++;
                        }

                        if (priceDataList.Any())
                        {
                            // The list is put in ascending date order whatever order the service
                            // returned. The raw list passed to SetWebEODData afterwards still
                            // holds any quotes dropped for bad timestamps.
                            var sortedData = priceDataList.OrderBy(p => p.Date).ToList();
                            data[symbol] = sortedData;
                            // Store raw data for watchlist preloading
                            SymbolSelectorWindow.SetWebEODData(symbol, webEODData);
                        }

                        processedCount++;
                        progress?.Report($"Loading WebEOD data: {processedCount}/{symbols.Count} symbols processed...");
                    }
                    catch (Exception)
                    {
                    }
                }

                // Cache the loaded data in session cache (fast, memory-only)
                if (data.Any())
                {
                    // The result is written to the session cache only when at least one symbol
                    // loaded, so a run where every symbol failed stores nothing.
                    SessionDataCache.CacheData(symbols, startDate, endDate, data);
                }
                return data;
            }
            catch (Exception ex)
            {
                // Per-symbol errors are swallowed inside the loop, so this wraps only failures
                // outside it, such as from the first progress report or the cache write.
                throw new RotationEngineException($"WebEOD data loading failed: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Get single symbol data, using the session cache when available
        /// </summary>
        public async Task<List<PriceData>> LoadSymbolDataAsync(
            string symbol,
            DateTime startDate,
            DateTime endDate)
        {
            // Check session cache first
            var symbols = new List<string> { symbol };
            var cachedData = SessionDataCache.GetCachedData(symbols, startDate, endDate);
            // A hit needs a returned dictionary that also contains this symbol; otherwise the
            // service is queried.
            if (cachedData != null && cachedData.ContainsKey(symbol))
            {
                return cachedData[symbol];
            }

            try
            {
                // Get data from WebEOD API
                var webEODData = await _masterDataService.GetStockDataAsync(
                    symbol, startDate, endDate, "EOD");

                if (webEODData == null || !webEODData.Any())
                {
                    // This exception is caught at the bottom of the method and wrapped again, so
                    // callers see the outer "Failed to load" message with this one as the inner
                    // exception.
                    throw new InsufficientDataException($"No WebEOD data available for {symbol}");
                }

                // Convert to PriceData format
                var priceDataList = new List<PriceData>();

                foreach (var quote in webEODData)
                {
                    // Unlike LoadDataAsync, only the three exact patterns are tried here, with no
                    // free-form TryParse fallback, so some stamps that the multi-symbol loader
                    // accepts are dropped here.
                    DateTime parsedDate = default;
                    bool dateValid = false;

                    // Try multiple date formats for better compatibility
                    if (DateTime.TryParseExact(quote.Timestamp, "yyyy-MM-dd HH:mm:ss",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out parsedDate))
                    {
                        dateValid = true;
                    }
                    else if (DateTime.TryParseExact(quote.Timestamp, "yyyy-MM-dd HH:mm",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out parsedDate))
                    {
                        dateValid = true;
                    }
                    else if (DateTime.TryParseExact(quote.Timestamp, "yyyy-MM-dd",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out parsedDate))
                    {
                        dateValid = true;
                    }

                    if (dateValid)
                    {
                        priceDataList.Add(new PriceData
                        {
                            Date = parsedDate,
                            Open = quote.Open,
                            High = quote.High,
                            Low = quote.Low,
                            Close = quote.Close,
                            Volume = quote.Volume
                        });
                    }
                }

                // This is reached when quotes arrived but none of their timestamps matched the
                // three patterns.
                if (!priceDataList.Any())
                {
                    throw new InsufficientDataException($"No valid WebEOD data available for {symbol}");
                }

                // Cache the data for watchlist preloading
                SymbolSelectorWindow.SetWebEODData(symbol, webEODData);

                var sortedData = priceDataList.OrderBy(p => p.Date).ToList();

                // Cache the loaded data in session cache
                var tempData = new Dictionary<string, List<PriceData>> { { symbol, sortedData } };

                // The data is stored under the same one-element list used for the lookup above, so
                // a repeat call with this symbol and range can be served from the cache.
                SessionDataCache.CacheData(symbols, startDate, endDate, tempData);

                return sortedData;
            }
            catch (Exception ex)
            {
                // Every failure in the try block, including the InsufficientDataExceptions thrown
                // above, leaves the method as a new InsufficientDataException that wraps the
                // original.
                throw new InsufficientDataException($"Failed to load WebEOD data for {symbol}: {ex.Message}", ex);
            }
        }
    }
}
