using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BrivaNex.Core;
using BrivaNex.Models;

namespace BrivaNex.Services.WebDataProvider
{
    /// <summary>
    /// Master data service for Web5m data source
    /// Provides symbol and exchange information from RenmeRex API
    /// </summary>
    public class Web5mMasterDataService
    {
        /// <summary>
        /// A lazily created singleton that holds master data and per-symbol ID caches for the life
        /// of the process.
        /// </summary>
        private static Web5mMasterDataService? _instance;
        private static readonly object _lock = new object();
        private RenmeRexProvider _provider;
        private List<MasterDataInfo>? _cachedMasterData;
        private List<ExchangeData>? _cachedExchanges;
        private List<SegmentData>? _cachedSegments;
        /// <summary>
        /// Left false after a failed load, so later calls return the empty lists and retry the
        /// load.
        /// </summary>
        private bool _isLoaded;

        /// <summary>
        /// Gets a cached symbol ID for a symbol name without making an API call
        /// Returns null if not in cache
        /// </summary>
        public string GetCachedSymbolId(string symbolName)
        {
            // Returns null for unknown names. Keys use the default ordinal, case-sensitive
            // comparer, and a null name throws from ContainsKey. Only GetLatestBarsAsync fills
            // this map.
            bool inCache = _symbolIdCache.ContainsKey(symbolName);
            string result = inCache ? _symbolIdCache[symbolName] : null;

            return result;
        }

        /// <summary>
        /// Gets the singleton instance of the service
        /// </summary>
        public static Web5mMasterDataService Instance
        {
            get
            {
                // The lock means concurrent first accesses still see a single instance.
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = new Web5mMasterDataService();
                    }
                    return _instance;
                }
            }
        }

        // Map of symbol name -> Web5m master ID (UUID string)
        private readonly Dictionary<string, string> _symbolIdCache = new Dictionary<string, string>();
        // Map of symbol name -> exchange id used alongside the symbol ID
        private readonly Dictionary<string, int> _exchangeIdCache = new Dictionary<string, int>();
        // Map of symbol name -> segment id
        private readonly Dictionary<string, int> _segmentIdCache = new Dictionary<string, int>();

        private Web5mMasterDataService()
        {
            _provider = new RenmeRexProvider(useProduction: true);
        }

        /// <summary>
        /// Gets master data for all symbols
        /// </summary>
        /// <returns>List of MasterDataInfo</returns>
        public async Task<List<MasterDataInfo>> GetMasterDataAsync()
        {
            // The first call loads exchanges, segments and master data. Later calls reuse them,
            // and after a failed load they try the load again.
            if (!_isLoaded)
            {
                await LoadMasterDataAsync();
            }

            return _cachedMasterData ?? new List<MasterDataInfo>();
        }

        /// <summary>
        /// Gets all available symbol names
        /// </summary>
        /// <returns>List of symbol names (suitable for display in UI)</returns>
        public async Task<List<string>> GetSymbolNamesAsync()
        {
            var masterData = await GetMasterDataAsync();
            
            // Return symbol names for display, but strip "Web5m" prefix if present
            var symbolNames = masterData.Select(m => 
            {
                var symbol = m.Symbol;
                // Strip "Web5m" prefix if present for cleaner display
                if (symbol.StartsWith("Web5m", StringComparison.OrdinalIgnoreCase))
                {
                    symbol = symbol.Substring(5);
                }
                return $"{symbol} - {m.FullName}";
            }).ToList();
            
            return symbolNames;
        }

        /// <summary>
        /// Finds symbol by name and returns its master data
        /// </summary>
        /// <param name="symbolName">Symbol name to search for</param>
        /// <returns>MasterDataInfo if found, null otherwise</returns>
        public async Task<MasterDataInfo?> FindSymbolAsync(string symbolName)
        {
            var masterData = await GetMasterDataAsync();
            // Name matching follows the provider's rules.
            var symbol = _provider.FindSymbolInMasterData(masterData, symbolName);
            
            return symbol;
        }

        /// <summary>
        /// Gets exchanges with data
        /// </summary>
        /// <returns>List of ExchangeData</returns>
        public async Task<List<ExchangeData>> GetExchangesAsync()
        {
            if (!_isLoaded)
            {
                await LoadMasterDataAsync();
            }

            return _cachedExchanges ?? new List<ExchangeData>();
        }

        /// <summary>
        /// Gets segments
        /// </summary>
        /// <returns>List of SegmentData</returns>
        public async Task<List<SegmentData>> GetSegmentsAsync()
        {
            if (!_isLoaded)
            {
                await LoadMasterDataAsync();
            }

            return _cachedSegments ?? new List<SegmentData>();
        }

        /// <summary>
        /// Gets stock data for a symbol
        /// </summary>
        /// <param name="symbolName">Symbol name</param>
        /// <param name="startDate">Start date</param>
        /// <param name="endDate">End date</param>
        /// <param name="timeFrame">Time frame</param>
        /// <returns>List of StockDataInfo</returns>
        public async Task<List<StockDataInfo>> GetStockDataAsync(string symbolName, DateTime startDate, DateTime endDate, string timeFrame = "5")
        {
            var symbol = await FindSymbolAsync(symbolName);
            if (symbol == null)
            {
                return new List<StockDataInfo>();
            }

            var exchanges = await GetExchangesAsync();
            var segments = await GetSegmentsAsync();

            // Find NSE exchange (most common)
            var nseExchange = exchanges.FirstOrDefault(e => e.Code == "NSE");
            // Only the "NSE" exchange and the "EQ" segment are used. If either is absent, the
            // result is empty rather than an error.
            var eqSegment = segments.FirstOrDefault(s => s.Code == "EQ");

            if (nseExchange == null || eqSegment == null)
            {
                return new List<StockDataInfo>();
            }

            var startDateStr = startDate.ToString("yyyy-MM-dd");
            var endDateStr = endDate.ToString("yyyy-MM-dd");
            // The times of day the dates carry are asked for; a date alone asks for 09:15 or 15:30.
            var startTime = startDate.TimeOfDay > TimeSpan.Zero ? startDate.ToString("HH:mm") : "09:15"; // Market open
            var endTime = endDate.TimeOfDay > TimeSpan.Zero ? endDate.ToString("HH:mm") : "15:30"; // Market close

            return await _provider.GetStockDataAsync(
                symbol.Id, 
                nseExchange.Id, 
                eqSegment.Id, 
                timeFrame, 
                startDateStr, 
                endDateStr,
                startTime,
                endTime
            );
        }

        /// <summary>
        /// Gets stock data for a symbol with specific time range
        /// </summary>
        /// <param name="symbolName">Symbol name</param>
        /// <param name="startDate">Start date</param>
        /// <param name="endDate">End date</param>
        /// <param name="timeFrame">Time frame</param>
        /// <param name="startTime">Start time (HH:mm format, e.g., "09:00")</param>
        /// <param name="endTime">End time (HH:mm format, e.g., "15:30")</param>
        /// <returns>List of StockDataInfo</returns>
        public async Task<List<StockDataInfo>> GetStockDataAsync(string symbolName, DateTime startDate, DateTime endDate, string timeFrame, 
            string startTime, string endTime)
        {
            // This does the same lookup as the overload above but takes the time window from the
            // caller.
            var symbol = await FindSymbolAsync(symbolName);
            if (symbol == null)
            {
                return new List<StockDataInfo>();
            }

            var exchanges = await GetExchangesAsync();
            var segments = await GetSegmentsAsync();

            // Find NSE exchange (most common)
            var nseExchange = exchanges.FirstOrDefault(e => e.Code == "NSE");
            var eqSegment = segments.FirstOrDefault(s => s.Code == "EQ");

            if (nseExchange == null || eqSegment == null)
            {
                return new List<StockDataInfo>();
            }

            var startDateStr = startDate.ToString("yyyy-MM-dd");
            var endDateStr = endDate.ToString("yyyy-MM-dd");

            return await _provider.GetStockDataAsync(
                symbol.Id, 
                nseExchange.Id, 
                eqSegment.Id, 
                timeFrame, 
                startDateStr, 
                endDateStr,
                startTime,
                endTime
            );
        }

        /// <summary>
        /// Gets stock data for a symbol using compression
        /// </summary>
        /// <param name="symbolName">Symbol name</param>
        /// <param name="startDate">Start date</param>
        /// <param name="endDate">End date</param>
        /// <param name="compressed">Compression type</param>
        /// <returns>List of StockDataInfo</returns>
        public async Task<List<StockDataInfo>> GetCompressedDataAsync(string symbolName, DateTime startDate, DateTime endDate, string compressed)
        {
            var symbol = await FindSymbolAsync(symbolName);
            if (symbol == null)
            {
                return new List<StockDataInfo>();
            }

            var exchanges = await GetExchangesAsync();
            // The compressed request needs only the exchange, so a missing "EQ" segment does not
            // block it.
            var nseExchange = exchanges.FirstOrDefault(e => e.Code == "NSE");

            if (nseExchange == null)
            {
                return new List<StockDataInfo>();
            }

            // The start time here is "09:00", not "09:15", and no end time is sent.
            var startDateStr = startDate.ToString("yyyy-MM-dd");
            var endDateStr = endDate.ToString("yyyy-MM-dd");

            // Always use timeFrame = "5"; the compressed parameter determines aggregation level
            return await _provider.GetCompressedDataAsync(
                symbol.Id,
                nseExchange.Id,
                "5",
                compressed,
                startDateStr,
                endDateStr,
                "09:00" // Market open time
            );
        }

        /// <summary>
        /// Gets latest N bars directly from API (no timestamp filtering)
        /// </summary>
        /// <param name="symbolName">Symbol name</param>
        /// <param name="barCount">Number of bars to fetch</param>
        /// <param name="timeFrame">Time frame (default: "5")</param>
        /// <returns>List of StockDataInfo</returns>
        public async Task<List<StockDataInfo>> GetLatestBarsAsync(string symbolName, int barCount, string timeFrame = "5")
        {
            string symbolId;
            int exchangeId;
            int segmentId;
            // After the first success, a symbol's three IDs are reused without a master lookup.
            // All three maps are written together, so all three are checked.
            // RefreshMasterDataAsync does not clear them.
            if (!_symbolIdCache.ContainsKey(symbolName) || !_exchangeIdCache.ContainsKey(symbolName) || !_segmentIdCache.ContainsKey(symbolName))
            {
                var symbol = await FindSymbolAsync(symbolName);
                if (symbol == null)
                {
                    return new List<StockDataInfo>();
                }

                var exchanges = await GetExchangesAsync();
                var segments = await GetSegmentsAsync();

                var nseExchange = exchanges.FirstOrDefault(e => e.Code == "NSE");
                var eqSegment = segments.FirstOrDefault(s => s.Code == "EQ");

                if (nseExchange == null || eqSegment == null)
                {
                    return new List<StockDataInfo>();
                }

                // IDs are stored only on success, so a failed lookup is retried on the next call.
                _symbolIdCache[symbolName] = symbol.Id;
                _exchangeIdCache[symbolName] = nseExchange.Id;
                _segmentIdCache[symbolName] = eqSegment.Id;
                symbolId = symbol.Id;
                exchangeId = nseExchange.Id;
                segmentId = eqSegment.Id;
            }
            else
            {
                symbolId = _symbolIdCache[symbolName];
                exchangeId = _exchangeIdCache[symbolName];
                segmentId = _segmentIdCache[symbolName];
            }

            // Call the API method directly
            return await _provider.GetLatestBarsAsync(symbolId, exchangeId, segmentId, timeFrame, barCount);
        }

        /// <summary>
        /// Loads master data from API
        /// </summary>
        private async Task LoadMasterDataAsync()
        {
            // Exchanges and segments load first because the master data request needs the NSE and
            // EQ IDs.
            try
            {
                // Load exchanges and segments first to extract IDs
                _cachedExchanges = await _provider.GetExchangesWithDataAsync();
                _cachedSegments = await _provider.GetSegmentsAsync();

                // Use NSE exchange and EQ segment (most common)
                var nseExchange = _cachedExchanges?.FirstOrDefault(e => e.Code == "NSE");
                var eqSegment = _cachedSegments?.FirstOrDefault(s => s.Code == "EQ");

                if (nseExchange != null && eqSegment != null)
                {
                    // Load master data with details
                    _cachedMasterData = await _provider.GetMasterDataWithDetailsAsync(nseExchange.Id, eqSegment.Id, "5");
                }
                else
                {
                    // Missing NSE or EQ leaves an empty symbol list but still marks the data
                    // loaded.
                    _cachedMasterData = new List<MasterDataInfo>();
                }

                _isLoaded = true;
            }
            catch (Exception)
            {
                // Any failure replaces all three lists with empty ones and is swallowed, so
                // callers see no exception.
                _cachedMasterData = new List<MasterDataInfo>();
                _cachedExchanges = new List<ExchangeData>();
                _cachedSegments = new List<SegmentData>();
                _isLoaded = false;
            }
        }

        /// <summary>
        /// Refreshes master data from API
        /// </summary>
        public async Task RefreshMasterDataAsync()
        {
            // Only the master lists are reloaded. The per-symbol ID maps keep their entries.
            _isLoaded = false;
            await LoadMasterDataAsync();
        }

        /// <summary>
        /// Checks if master data is loaded
        /// </summary>
        public bool IsLoaded => _isLoaded;

        /// <summary>
        /// Gets count of loaded symbols
        /// </summary>
        public int SymbolCount => _cachedMasterData?.Count ?? 0;
    }
}
