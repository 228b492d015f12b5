using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BrivaNex.Services.WebDataProvider
{
    /// <summary>
    /// Singleton service for accessing RenmeRex master data globally
    /// </summary>
    public class Web30mMasterDataService
    {
        /// <summary>
        /// Created lazily on first access to Instance and kept for the process lifetime; there is
        /// no reset.
        /// </summary>
        private static Web30mMasterDataService _instance;
        private static readonly object _lock = new object();

        // Cached data
        private RenmeRexProvider _provider;
        private List<MasterDataInfo> _cachedMasterData;
        private List<ExchangeData> _cachedExchanges;
        private List<SegmentData> _cachedSegments;
        private bool _isLoaded = false;

        // Cache symbol IDs for faster lookups
        private readonly Dictionary<string, string> _symbolIdCache = new Dictionary<string, string>();
        private readonly Dictionary<string, int> _exchangeIdCache = new Dictionary<string, int>();
        private readonly Dictionary<string, int> _segmentIdCache = new Dictionary<string, int>();

        /// <summary>
        /// Gets a cached symbol ID by symbol name
        /// </summary>
        /// <param name="symbolName">The symbol name to look up</param>
        /// <returns>Cached symbol ID or null if not cached</returns>
        public string GetCachedSymbolId(string symbolName)
        {
            // A null symbolName throws from ContainsKey. Only GetLatestBarsAsync fills this cache,
            // so the result is null until that method has resolved the symbol.
            return _symbolIdCache.ContainsKey(symbolName) ? _symbolIdCache[symbolName] : null;
        }

        /// <summary>
        /// Gets the singleton instance of Web30mMasterDataService
        /// </summary>
        public static Web30mMasterDataService Instance
        {
            get
            {
                // The lock is taken on every access, not only on creation, so concurrent first
                // calls all get the same instance.
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = new Web30mMasterDataService();
                    }
                    return _instance;
                }
            }
        }

        private Web30mMasterDataService()
        {
            // One provider is shared by every caller of the singleton.
            _provider = new RenmeRexProvider(useProduction: true);
        }

        /// <summary>
        /// Gets all master data symbols
        /// </summary>
        public async Task<List<MasterDataInfo>> GetMasterDataAsync()
        {
            if (!_isLoaded)
            {
                await LoadMasterDataAsync();
            }
            // Never null, even when loading failed or the exchange/segment pair was not found.
            return _cachedMasterData ?? new List<MasterDataInfo>();
        }

        /// <summary>
        /// Gets all symbol names
        /// </summary>
        public async Task<List<string>> GetSymbolNamesAsync()
        {
            var masterData = await GetMasterDataAsync();
            // Each entry has the form "SYMBOL - Full Name", so it is a display string and not a
            // plain symbol key.
            return masterData.Select(m => $"{m.Symbol} - {m.FullName}").ToList();
        }

        /// <summary>
        /// Gets specific symbol info by name (with caching)
        /// </summary>
        public async Task<MasterDataInfo> FindSymbolAsync(string symbolName)
        {
            var masterData = await GetMasterDataAsync();
            var result = _provider.FindSymbolInMasterData(masterData, symbolName);

            return result;
        }

        /// <summary>
        /// Gets exchanges with available data
        /// </summary>
        public async Task<List<ExchangeData>> GetExchangesAsync()
        {
            if (!_isLoaded)
            {
                await LoadMasterDataAsync();
            }
            return _cachedExchanges ?? new List<ExchangeData>();
        }

        /// <summary>
        /// Gets segments with available data
        /// </summary>
        public async Task<List<SegmentData>> GetSegmentsAsync()
        {
            if (!_isLoaded)
            {
                await LoadMasterDataAsync();
            }
            return _cachedSegments ?? new List<SegmentData>();
        }

        /// <summary>
        /// Gets stock data for a specific symbol from RenmeRex API
        /// </summary>
        public async Task<List<StockDataInfo>> GetStockDataAsync(string symbolName, DateTime startDate, DateTime endDate, string timeFrame = "30")
        {
            var symbol = await FindSymbolAsync(symbolName);
            if (symbol == null)
            {
                return new List<StockDataInfo>();
            }

            var exchanges = await GetExchangesAsync();
            var segments = await GetSegmentsAsync();

            // Only the "NSE" exchange and the "EQ" segment are searched; a missing code ends the
            // request with an empty list.
            var exchange = exchanges.FirstOrDefault(e => e.Code == "NSE");
            var segment = segments.FirstOrDefault(s => s.Code == "EQ");

            if (exchange == null || segment == null)
            {
                return new List<StockDataInfo>();
            }

            string sDate = startDate.ToString("yyyy-MM-dd");
            string eDate = endDate.ToString("yyyy-MM-dd");
            // The same fixed session window is applied to every day in the range.
            string startTime = "09:15"; // NSE market hours
            string endTime = "15:30";

            return await _provider.GetStockDataAsync(symbol.Id, exchange.Id, segment.Id, timeFrame, sDate, eDate, startTime, endTime);
        }

        /// <summary>
        /// Gets stock data for a specific symbol with time range from RenmeRex API
        /// </summary>
        public async Task<List<StockDataInfo>> GetStockDataAsync(string symbolName, DateTime startDate, DateTime endDate, string timeFrame, string startTime, string endTime)
        {
            var symbol = await FindSymbolAsync(symbolName);
            if (symbol == null)
            {
                return new List<StockDataInfo>();
            }

            var exchanges = await GetExchangesAsync();
            var segments = await GetSegmentsAsync();

            var exchange = exchanges.FirstOrDefault(e => e.Code == "NSE");
            var segment = segments.FirstOrDefault(s => s.Code == "EQ");

            if (exchange == null || segment == null)
            {
                return new List<StockDataInfo>();
            }

            string sDate = startDate.ToString("yyyy-MM-dd");
            string eDate = endDate.ToString("yyyy-MM-dd");

            // The caller's startTime and endTime are passed through unchanged, with no check
            // against the session window.
            return await _provider.GetStockDataAsync(symbol.Id, exchange.Id, segment.Id, timeFrame, sDate, eDate, startTime, endTime);
        }

        /// <summary>
        /// Gets compressed data from RenmeRex API
        /// </summary>
        /// <param name="symbolName">Symbol name</param>
        /// <param name="startDate">Start date</param>
        /// <param name="endDate">End date</param>
        /// <param name="compressed">Compression type (e.g., "15", "5", "2H")</param>
        public async Task<List<StockDataInfo>> GetCompressedDataAsync(string symbolName, DateTime startDate, DateTime endDate, string compressed)
        {
            var symbol = await FindSymbolAsync(symbolName);
            if (symbol == null)
            {
                return new List<StockDataInfo>();
            }

            var exchanges = await GetExchangesAsync();
            var exchange = exchanges.FirstOrDefault(e => e.Code == "NSE");

            // Only the exchange is required here; the segment list is neither loaded nor checked.
            if (exchange == null)
            {
                return new List<StockDataInfo>();
            }

            string sDate = startDate.ToString("yyyy-MM-dd");
            string eDate = endDate.ToString("yyyy-MM-dd");

            // The "30" and "09:00" arguments are fixed whatever compressed is requested.
            return await _provider.GetCompressedDataAsync(symbol.Id,
                                                        exchange.Id,
                                                        "30",
                                                        compressed,
                                                        sDate,
                                                        eDate,
                                                        "09:00");
        }
        
        /// <summary>
        /// Gets a specific number of recent bars from RenmeRex API
        /// </summary>
        /// <param name="symbolName">Symbol name</param>
        /// <param name="barCount">Number of bars to fetch</param>
        /// <param name="timeFrame">Time frame (default "30")</param>
        public async Task<List<StockDataInfo>> GetLatestBarsAsync(string symbolName, int barCount, string timeFrame = "30")
        {
            System.Diagnostics.Debug.WriteLine($"[Web30mMasterDataService] GetLatestBarsAsync called for {symbolName} with barCount {barCount} and timeFrame {timeFrame}");

            // Use cached IDs if available to avoid repeated lookups
            string symbolId;
            int exchangeId, segmentId;

            // All three caches are written together below, so in normal use a symbol is in all of
            // them or none. The exchange and segment IDs are stored per symbol even though every
            // symbol resolves to the same pair.
            if (_symbolIdCache.ContainsKey(symbolName) && _exchangeIdCache.ContainsKey(symbolName) && _segmentIdCache.ContainsKey(symbolName))
            {
                symbolId = _symbolIdCache[symbolName];
                exchangeId = _exchangeIdCache[symbolName];
                segmentId = _segmentIdCache[symbolName];
                System.Diagnostics.Debug.WriteLine($"[Web30mMasterDataService] Using cached IDs - Symbol: {symbolId}, Exchange: {exchangeId}, Segment: {segmentId}");
            }
            else
            {
                var symbol = await FindSymbolAsync(symbolName);
                if (symbol == null)
                {
                    System.Diagnostics.Debug.WriteLine($"[Web30mMasterDataService] Symbol not found: {symbolName}");
                    return new List<StockDataInfo>();
                }

                var exchanges = await GetExchangesAsync();
                var segments = await GetSegmentsAsync();

                var exchange = exchanges.FirstOrDefault(e => e.Code == "NSE");
                var segment = segments.FirstOrDefault(s => s.Code == "EQ");

                if (exchange == null || segment == null)
                {
                    System.Diagnostics.Debug.WriteLine($"[Web30mMasterDataService] Exchange or segment not found for {symbolName}");
                    return new List<StockDataInfo>();
                }

                // Cache the IDs for future requests
                _symbolIdCache[symbolName] = symbol.Id;
                _exchangeIdCache[symbolName] = exchange.Id;
                _segmentIdCache[symbolName] = segment.Id;

                symbolId = symbol.Id;
                exchangeId = exchange.Id;
                segmentId = segment.Id;
                System.Diagnostics.Debug.WriteLine($"[Web30mMasterDataService] Found and cached IDs - Symbol: {symbolId}, Exchange: {exchangeId}, Segment: {segmentId}");
            }

            // These cached IDs outlive RefreshMasterDataAsync, which does not clear the
            // dictionaries.
            var result = await _provider.GetLatestBarsAsync(symbolId,
                                                            exchangeId,
                                                            segmentId,
                                                            timeFrame,
                                                            barCount);

            System.Diagnostics.Debug.WriteLine($"[Web30mMasterDataService] GetLatestBarsAsync returned {result?.Count ?? 0} records");
            return result;
        }

        /// <summary>
        /// Loads master data if not already loaded
        /// </summary>
        private async Task LoadMasterDataAsync()
        {
            try
            {
                // Exchanges and segments must load before master data, because master data is
                // requested by their IDs.
                _cachedExchanges = await _provider.GetExchangesWithDataAsync();
                _cachedSegments = await _provider.GetSegmentsAsync();

                var exchange = _cachedExchanges?.FirstOrDefault(e => e.Code == "NSE");
                var segment = _cachedSegments?.FirstOrDefault(s => s.Code == "EQ");

                // When either code is missing, _cachedMasterData keeps its previous value, which
                // on the first load is null and is then read as an empty list.
                if (exchange != null && segment != null)
                {
                    _cachedMasterData = await _provider.GetMasterDataWithDetailsAsync(exchange.Id, segment.Id, "30");
                }

                _isLoaded = true;
            }
            catch (Exception)
            {
                // If master data loading fails, use empty lists and continue
                _cachedMasterData = new List<MasterDataInfo>();
                _cachedExchanges = new List<ExchangeData>();
                _cachedSegments = new List<SegmentData>();
                _isLoaded = false;
            }
        }

        /// <summary>
        /// Refreshes the cached master data
        /// </summary>
        public async Task RefreshMasterDataAsync()
        {
            // A failed reload leaves _isLoaded false, so the next call retries the load.
            _isLoaded = false; // Force reload
            await LoadMasterDataAsync();
        }

        /// <summary>
        /// Checks if master data is loaded
        /// </summary>
        public bool IsLoaded => _isLoaded;

        /// <summary>
        /// Gets count of available symbols
        /// </summary>
        public int SymbolCount => _cachedMasterData?.Count ?? 0;
    }
}
