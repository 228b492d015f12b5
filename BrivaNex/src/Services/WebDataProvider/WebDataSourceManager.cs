using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BrivaNex.Interfaces;
using BrivaNex.Models;

namespace BrivaNex.Services.WebDataProvider
{
    /// <summary>
    /// Service to manage web data sources for WebEOD and Web30m
    /// </summary>
    public class WebDataSourceManager : IDataSourceManager
    {
        private readonly IWebDataProvider _webProvider;
        private readonly string _cacheDirectory;
        private Dictionary<string, List<string>> _symbolCache;
        private bool _isInitialized;

        /// <summary>
        /// Nothing on disk or the network is touched until Initialize runs.
        /// </summary>
        public WebDataSourceManager(IWebDataProvider webProvider)
        {
            _webProvider = webProvider;
            _cacheDirectory = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BrivaNex",
                "WebDataCache"
            );
            _symbolCache = new Dictionary<string, List<string>>();
            _isInitialized = false;
        }

        /// <summary>
        /// Initialize the web data source manager
        /// </summary>
        public void Initialize()
        {
            // The flag is set only after authentication returns. If it throws, the caller gets the
            // exception and the next call retries. Re-creating an existing directory is harmless.
            if (_isInitialized) return;

            // Ensure cache directory exists
            if (!System.IO.Directory.Exists(_cacheDirectory))
            {
                System.IO.Directory.CreateDirectory(_cacheDirectory);
            }

            // Authenticate with provider
            _webProvider.AuthenticateAsync().ConfigureAwait(false).GetAwaiter().GetResult();

            _isInitialized = true;
        }

        /// <summary>
        /// Get the data source path (returns cache directory for web sources)
        /// </summary>
        public string? GetDataSourcePath(string dataSource)
        {
            // Initialize runs before the name check, so even unsupported names trigger
            // authentication. A null dataSource throws at Equals.
            Initialize();

            if (dataSource.Equals("WebEOD", StringComparison.OrdinalIgnoreCase) ||
                dataSource.Equals("Web30m", StringComparison.OrdinalIgnoreCase))
            {
                return _cacheDirectory;
            }

            return null;
        }

        /// <summary>
        /// Get file path for a symbol from web source
        /// </summary>
        public string? GetFilePath(string symbol, string dataSource)
        {
            // Unsupported names return null before Initialize, so they never trigger
            // authentication.
            if (!dataSource.Equals("WebEOD", StringComparison.OrdinalIgnoreCase) &&
                !dataSource.Equals("Web30m", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            Initialize();

            // For WebEOD and Web30m, the data is cached in a file per symbol
            string suffix = dataSource.Equals("WebEOD", StringComparison.OrdinalIgnoreCase) ? "EOD" : "30m";
            // e.g. "ABC" with "Web30m" gives WebDataCache\ABC_30m.txt. The symbol is used in the
            // file name as-is.
            string fileName = $"{symbol}_{suffix}.txt";
            return System.IO.Path.Combine(_cacheDirectory, fileName);
        }

        /// <summary>
        /// Get available symbols from web source
        /// </summary>
        public List<string> GetAvailableSymbols(string dataSource)
        {
            // "Web5m" is accepted here, though GetFilePath and GetDataSourcePath return null for
            // it.
            if (!dataSource.Equals("WebEOD", StringComparison.OrdinalIgnoreCase) &&
                !dataSource.Equals("Web30m", StringComparison.OrdinalIgnoreCase) &&
                !dataSource.Equals("Web5m", StringComparison.OrdinalIgnoreCase))
            {
                return new List<string>();
            }

            Initialize();

            // Check cache first
            if (_symbolCache.ContainsKey(dataSource))
            {
                // Returns the cached list instance itself. Keys are the name exactly as passed, so
                // "WebEOD" and "webeod" are cached separately.
                return _symbolCache[dataSource];
            }

            // Fetch from provider
            try
            {
                var symbols = new List<string>();
                
                // Get all exchanges synchronously (blocking)
                var exchanges = _webProvider.GetExchangesAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                
                foreach (var exchange in exchanges)
                {
                    var exchangeSymbols = _webProvider.GetSymbolsAsync(exchange).ConfigureAwait(false).GetAwaiter().GetResult();
                    symbols.AddRange(exchangeSymbols);
                }

                // Symbols listed by several exchanges are kept once, in first-seen order. A
                // failure partway through caches nothing, so the next call fetches again.
                _symbolCache[dataSource] = symbols.Distinct().ToList();
                return _symbolCache[dataSource];
            }
            catch (Exception)
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Refresh cached data
        /// </summary>
        public void RefreshCache()
        {
            // Clears the symbol lists and authenticates again. Cached files on disk are left in
            // place.
            _symbolCache.Clear();
            _isInitialized = false;
            Initialize();
        }

        /// <summary>
        /// Download and cache symbol data from web source
        /// </summary>
        public async Task<bool> DownloadAndCacheSymbolDataAsync(string symbol, string exchange, DateTime? startDate = null, DateTime? endDate = null)
        {
            try
            {
                Initialize();

                var end = endDate ?? DateTime.Now;
                // With no dates given, the range runs from two years before now up to now.
                var start = startDate ?? end.AddYears(-2); // Default: 2 years

                // Get historical data from provider
                var data = await _webProvider.GetHistoricalDataAsync(symbol, exchange, start, end);

                if (data == null || data.Count == 0)
                {
                    return false;
                }

                // Save to cache file
                string filePath = GetFilePath(symbol, "WebEOD");
                // Always writes the EOD file for the symbol, whatever the exchange, and replaces
                // any earlier content.
                await WriteMarketDataToFileAsync(filePath, data);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Write market data to file in standard format
        /// </summary>
        private async Task WriteMarketDataToFileAsync(string filePath, System.Collections.Generic.List<MarketData> data)
        {
            // Format: Date,Open,High,Low,Close,Volume
            var lines = new System.Collections.Generic.List<string>();
            
            foreach (var item in data.OrderBy(d => d.DateTime))
            {
                // Only the date is written, so several bars from one day share a date field.
                // Numbers are formatted with the invariant culture.
                string line = FormattableString.Invariant($"{item.DateTime:yyyyMMdd},{item.Open},{item.High},{item.Low},{item.Close},{item.Volume}");
                lines.Add(line);
            }

            await System.IO.File.WriteAllLinesAsync(filePath, lines);
        }

        /// <summary>
        /// Check if cached data is stale
        /// </summary>
        public bool IsCacheStale(string symbol, TimeSpan maxAge)
        {
            // Only the EOD file is checked, and a missing file counts as stale. e.g. maxAge of 24
            // h against a file written 25 h ago returns true.
            string cachedFile = GetFilePath(symbol, "WebEOD");
            
            if (!System.IO.File.Exists(cachedFile))
            {
                return true;
            }

            var fileInfo = new System.IO.FileInfo(cachedFile);
            var age = DateTime.Now - fileInfo.LastWriteTime;

            return age > maxAge;
        }
    }
}
