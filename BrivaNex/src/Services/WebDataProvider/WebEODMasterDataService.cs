using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BrivaNex.Services.WebDataProvider
{
    /// <summary>
    /// A simple service to handle WebEOD master data loading and caching
    /// This encapsulates the repeated pattern of loading exchanges, segments, and master data
    /// </summary>
    public class WebEODMasterDataService
    {
        private static readonly object _lock = new object();
        private static WebEODMasterDataService _instance;
        private RenmeRexProvider _provider;
        private List<MasterDataInfo> _cachedMasterData;
        private List<ExchangeData> _cachedExchanges;
        private List<SegmentData> _cachedSegments;
        private bool _isLoaded = false;
        
        /// <summary>
        /// Singleton instance
        /// </summary>
        public static WebEODMasterDataService Instance
        {
            get
            {
                // The lock guards only the creation of the instance. The cache fields and
                // _isLoaded are read and written without it, so concurrent first callers can each
                // run a load.
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = new WebEODMasterDataService();
                    }
                    return _instance;
                }
            }
        }
        
        private WebEODMasterDataService()
        {
            _provider = new RenmeRexProvider(true);
        }
        
        /// <summary>
        /// Gets master data, loading it if necessary
        /// </summary>
        /// <returns>Master data list, empty if not loaded</returns>
        public async Task<List<MasterDataInfo>> GetMasterDataAsync()
        {
            // _isLoaded becomes true only after a load that did not throw, so after a failure
            // every getter tries to load again.
            if (!_isLoaded)
            {
                await LoadMasterDataAsync();
            }
            
            // The cache can be null after a successful load when NSE or EQ was not found. The
            // caller then gets an empty list, and no reload happens until RefreshMasterDataAsync.
            return _cachedMasterData ?? new List<MasterDataInfo>();
        }
        
        /// <summary>
        /// Gets list of all available symbols
        /// </summary>
        /// <returns>List of symbol names</returns>
        public async Task<List<string>> GetSymbolNamesAsync()
        {
            var masterData = await GetMasterDataAsync();
            // Entries have the form "Symbol - FullName", not the bare symbol that FindSymbolAsync
            // takes.
            return masterData.Select(m => $"{m.Symbol} - {m.FullName}").ToList();
        }
        
        /// <summary>
        /// Finds a specific symbol in master data
        /// </summary>
        /// <param name="symbolName">Symbol name to find</param>
        /// <returns>Master data info or null if not found</returns>
        public async Task<MasterDataInfo> FindSymbolAsync(string symbolName)
        {
            var masterData = await GetMasterDataAsync();
            return _provider.FindSymbolInMasterData(masterData, symbolName);
        }
        
        /// <summary>
        /// Gets exchange information
        /// </summary>
        /// <returns>List of available exchanges</returns>
        public async Task<List<ExchangeData>> GetExchangesAsync()
        {
            if (!_isLoaded)
            {
                await LoadMasterDataAsync();
            }
            
            return _cachedExchanges ?? new List<ExchangeData>();
        }
        
        /// <summary>
        /// Gets segment information
        /// </summary>
        /// <returns>List of available segments</returns>
        public async Task<List<SegmentData>> GetSegmentsAsync()
        {
            if (!_isLoaded)
            {
                await LoadMasterDataAsync();
            }
            
            return _cachedSegments ?? new List<SegmentData>();
        }
        
        /// <summary>
        /// Gets historical data for a specific symbol
        /// </summary>
        /// <param name="symbolName">Symbol name</param>
        /// <param name="startDate">Start date for historical data</param>
        /// <param name="endDate">End date for historical data</param>
        /// <param name="timeFrame">Timeframe for data (EOD, 1H, 1d)</param>
        /// <returns>Historical stock data</returns>
        public async Task<List<StockDataInfo>> GetStockDataAsync(string symbolName, DateTime startDate, DateTime endDate, string timeFrame = "EOD")
        {
            var symbol = await FindSymbolAsync(symbolName);
            if (symbol == null)
            {
                return new List<StockDataInfo>();
            }
            
            var exchanges = await GetExchangesAsync();
            
            // Only the NSE exchange is used here, and unlike GetLatestBarsAsync no segment is
            // looked up.
            var exchange = exchanges.FirstOrDefault(e => e.Code == "NSE");
            if (exchange == null)
            {
                return new List<StockDataInfo>();
            }
            
            string fromDate = startDate.ToString("yyyy-MM-dd");
            string toDate = endDate.ToString("yyyy-MM-dd");
            
            return await _provider.GetStockDataAsync(symbol.Id, exchange.Id, timeFrame, fromDate, toDate);
        }
        
        /// <summary>
        /// Gets latest bars for a specific symbol
        /// </summary>
        /// <param name="symbolName">Symbol name</param>
        /// <param name="barCount">Number of bars to retrieve</param>
        /// <param name="timeFrame">Timeframe for data (EOD, 1H, 1d)</param>
        /// <returns>Latest stock data</returns>
        public async Task<List<StockDataInfo>> GetLatestBarsAsync(string symbolName, int barCount, string timeFrame = "EOD")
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
            
            // Both NSE and EQ must exist; otherwise an empty list is returned without calling the
            // provider.
            if (exchange == null || segment == null)
            {
                return new List<StockDataInfo>();
            }
            
            var stockData = await _provider.GetLatestBarsAsync(
                symbol.Id, exchange.Id, segment.Id, timeFrame, barCount);
            
            return stockData;
        }
        
        /// <summary>
        /// Loads master data from the provider
        /// </summary>
        private async Task LoadMasterDataAsync()
        {
            try
            {                
                // First get exchanges and segments
                _cachedExchanges = await _provider.GetExchangesWithDataAsync();
                // Segments are requested only after the exchanges call has completed, since they
                // are awaited one after the other.
                _cachedSegments = await _provider.GetSegmentsAsync();
                
                // Find NSE exchange and EQ segment for master data
                var nseExchange = _cachedExchanges?.FirstOrDefault(e => e.Code == "NSE");
                var eqSegment = _cachedSegments?.FirstOrDefault(s => s.Code == "EQ");
                
                if (nseExchange != null && eqSegment != null)
                {
                    // Master data is requested only for the NSE/EQ pair with the "EOD" timeframe.
                    _cachedMasterData = await _provider.GetMasterDataWithDetailsAsync(
                        nseExchange.Id, eqSegment.Id, "EOD");
                }
                
                // This is set even when master data was skipped because NSE or EQ was missing.
                _isLoaded = true;
            }
            catch (Exception)
            {
                // Initialize with empty data
                _cachedMasterData = new List<MasterDataInfo>();
                // After a failure all three caches are empty and _isLoaded stays false, so the
                // next getter retries the load.
                _cachedExchanges = new List<ExchangeData>();
                _cachedSegments = new List<SegmentData>();
            }
        }
        
        /// <summary>
        /// Refreshes cached master data
        /// </summary>
        public async Task RefreshMasterDataAsync()
        {
            // The flag is cleared first, so if the load throws the service stays unloaded with
            // empty caches.
            _isLoaded = false;
            await LoadMasterDataAsync();
        }
        
        /// <summary>
        /// Checks if master data is currently loaded
        /// </summary>
        public bool IsLoaded => _isLoaded;
        
        /// <summary>
        /// Gets the number of cached master data symbols
        /// </summary>
        public int SymbolCount => _cachedMasterData?.Count ?? 0;
    }
}
