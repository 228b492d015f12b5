/*
 * Keeps one shared list of watchlists found as .txt files under UserData/Watchlists in the
 * application folder, with the first one active, and turns a watchlist's symbols into bar data for
 * scans, latest-quote views and the raw bar cache. Construction and refresh read only file names,
 * so LoadWatchlistContent has to run on a watchlist before its Items hold the symbols in its file.
 * Each symbol is mapped to a file path for a data source, then read from local files, web data
 * services or in-memory data held by SymbolSelectorWindow. Results come back as dictionaries keyed
 * by symbol or are written into RawDataCacheManager. Most failures are caught and become empty
 * lists, missing keys or false.
 */
using BrivaNex.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using BrivaNex.Services.WebDataProvider;
using BrivaNex.Helpers;
using BrivaNex.Managers;

namespace BrivaNex.Services
{
    public class WatchlistManager
    {
        /// <summary>
        /// Created on the first read of Instance; building it runs LoadWatchlists, so that first
        /// read touches the disk.
        /// </summary>
        private static WatchlistManager? _instance;
        /// <summary>
        /// The window opened by the last ShowWatchlist call, reused while it is still visible.
        /// </summary>
        private WatchlistWindow? _watchlistWindow;

        public ObservableCollection<WatchlistCollection> Watchlists { get; private set; }
        public WatchlistCollection? ActiveWatchlist { get; private set; }

        // Singleton instance
        public static WatchlistManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new WatchlistManager();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Private, so Instance is the only way to obtain the manager.
        /// </summary>
        private WatchlistManager()
        {
            // Initialize with empty collections
            Watchlists = new ObservableCollection<WatchlistCollection>();

            // Load watchlists on initialization
            LoadWatchlists();
        }

        /// <summary>
        /// A missing, closed or hidden window is replaced by a new one, and the owner is applied
        /// only to that new window; a visible window is just activated and the owner argument is
        /// ignored.
        /// </summary>
        public WatchlistWindow ShowWatchlist(Window? owner = null)
        {
            if (_watchlistWindow == null || !_watchlistWindow.IsVisible)
            {
                _watchlistWindow = new WatchlistWindow();
                if (owner != null)
                {
                    _watchlistWindow.Owner = owner;
                }
                _watchlistWindow.Show();
            }
            else
            {
                _watchlistWindow.Activate();
            }
            return _watchlistWindow;
        }

        /// <summary>
        /// Creates the folder if needed, then adds one empty WatchlistCollection per .txt file,
        /// named after the file without its extension; the file contents are not read here.
        /// </summary>
        private void LoadWatchlists()
        {
            // Check if watchlists directory exists
            string watchlistsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserData", "Watchlists");
            if (!Directory.Exists(watchlistsDir))
            {
                Directory.CreateDirectory(watchlistsDir);
            }

            // Clear existing watchlists
            Watchlists.Clear();

            // Load watchlists from files
            foreach (var file in Directory.GetFiles(watchlistsDir, "*.txt"))
            {
                try
                {
                    var watchlist = new WatchlistCollection(Path.GetFileNameWithoutExtension(file))
                    {
                        FilePath = file
                    };

                    // An exception from the constructor or initializer skips only that file.
                    Watchlists.Add(watchlist);
                }
                catch (Exception)
                {
                    // Individual watchlist loading errors are not critical
                }
            }

            // If no watchlists found, create a default one
            if (Watchlists.Count == 0)
            {
                // Built in memory with three sample items; only its path is assigned and nothing
                // here writes the file, so LoadWatchlistContent finds no file for it and keeps the
                // samples.
                var defaultWatchlist = new WatchlistCollection("Default");
                defaultWatchlist.FilePath = Path.Combine(watchlistsDir, "Default.txt");

                // Add some sample symbols
                defaultWatchlist.Items.Add(new WatchlistItem("AAPL", "Apple Inc."));
                defaultWatchlist.Items.Add(new WatchlistItem("MSFT", "Microsoft Corp."));
                defaultWatchlist.Items.Add(new WatchlistItem("GOOGL", "Alphabet Inc."));

                Watchlists.Add(defaultWatchlist);
            }

            // Set active watchlist
            if (Watchlists.Count > 0)
            {
                // The first file in Directory.GetFiles order becomes active; after a reload,
                // earlier references to collections are no longer part of Watchlists.
                ActiveWatchlist = Watchlists[0];
            }
        }

        /// <summary>
        /// Null is ignored; the argument is not checked for membership in Watchlists.
        /// </summary>
        public void SetActiveWatchlist(WatchlistCollection watchlist)
        {
            if (watchlist == null) return;
            
            ActiveWatchlist = watchlist;

        }

        /// <summary>
        /// Rebuilds every collection from disk, which drops loaded items and resets the active
        /// watchlist to the first entry.
        /// </summary>
        public void RefreshWatchlists()
        {
            LoadWatchlists();
        }

        /// <summary>
        /// A missing file leaves Items as they were. Items are cleared before reading, so a read
        /// error partway leaves a partial list and LastUpdated unchanged.
        /// </summary>
        public void LoadWatchlistContent(WatchlistCollection watchlist)
        {
            if (watchlist == null || string.IsNullOrEmpty(watchlist.FilePath))
                return;

            if (File.Exists(watchlist.FilePath))
            {
                try
                {
                    watchlist.Items.Clear();
                    foreach (var line in File.ReadAllLines(watchlist.FilePath))
                    {
                        var parts = line.Split(',');

                        // Lines with fewer than two comma fields are skipped; any fields after the
                        // second are ignored.
                        if (parts.Length >= 2)
                        {
                            string first = parts[0].Trim();
                            string second = parts[1].Trim();

                            string symbol, name;

                            // Detect which part is symbol by checking for .txt
                            if (second.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                            {
                                name = first;
                                symbol = second[..^4]; // remove ".txt"
                            }
                            else
                            {
                                symbol = first;
                                name = second;
                            }

                            watchlist.Items.Add(new WatchlistItem(name, symbol));
                        }
                    }

                    watchlist.LastUpdated = DateTime.Now;
                }
                catch (Exception)
                {
                    // File read errors are not critical
                }
            }
        }

        // Prepare market data for scanner input
        public Dictionary<string, List<MarketData>> PrepareScanInput_Prev(WatchlistCollection watchlist, string folderName, int barsToLoad)
        {
            // The configuration is loaded again on every call.
            ChartDisplayConfig.ConfigData config = ChartDisplayConfig.LoadOrCreate();
            
            var result = new Dictionary<string, List<MarketData>>();

            // The folder name is matched without regard to case. An unknown name or a null
            // configured path gives "", and Path.Combine then yields a bare "SYMBOL.txt" that is
            // resolved against the current directory.
            string basePath =
                folderName.ToLower() switch
                {
                    "web5m" => config.PathWeb5m ?? "",
                    "web30m" => config.PathWeb30m ?? "",
                    "webeod" => config.PathWebEOD ?? "",
                    _ => ""
                };

            string scanFolder = basePath;

            foreach (var item in watchlist.Items)
            {
                string symbol = item.Symbol;
                string filePath = Path.Combine(scanFolder, symbol + ".txt");

                if (File.Exists(filePath))
                {
                    var marketData = MarketDataLoader.ReadMarketData(filePath, barsToLoad);
                    // Every symbol gets a key, but it maps to an empty list when the file has
                    // fewer than barsToLoad bars, so partial histories are not passed on. A symbol
                    // listed twice keeps its last entry.
                    result[symbol] = marketData.Count >= barsToLoad ? marketData : new List<MarketData>();
                }
                else
                {
                    result[symbol] = new List<MarketData>();
                }

            }

            return result;
        }
        /// <summary>
        /// A compressionInterval of 0 means the bars are passed on at their source interval.
        /// </summary>
        public Dictionary<string, List<MarketData>> PrepareScanInput(WatchlistCollection watchlist, string folderName, int barsToLoad, int compressionInterval = 0)
        {
            ChartDisplayConfig.ConfigData config = ChartDisplayConfig.LoadOrCreate();

            var result = new Dictionary<string, List<MarketData>>();

            string basePath =
                folderName.ToLower() switch
                {
                    "web5m" => config.PathWeb5m ?? "",
                    "web30m" => config.PathWeb30m ?? "",
                    "webeod" => config.PathWebEOD ?? "",
                    _ => ""
                };

            string scanFolder = basePath;

            // Determine source interval from folder name
            int sourceInterval = StrategyManagement.Services.StrategyDataBridge.Instance.GetSourceCompressionMinutes(folderName);

            foreach (var item in watchlist.Items)
            {
                string symbol = item.Symbol;
                string filePath = Path.Combine(scanFolder, symbol + ".txt");

                if (!File.Exists(filePath))
                {
                    result[symbol] = new List<MarketData>();
                    continue;
                }

                // With compression, enough source bars are read to give barsToLoad compressed bars.
                var marketData = MarketDataLoader.ReadMarketData(filePath, Math.Max(barsToLoad,
                    StrategyManagement.Services.StrategyDataBridge.Instance.CalculateSourceBarsNeeded(barsToLoad, folderName, compressionInterval)));

                // Compress if compressionInterval > 0 and differs from source
                if (compressionInterval != 0 && compressionInterval != sourceInterval && marketData.Count > 0)
                {
                    var compressed = StrategyManagement.Services.StrategyDataBridge.Instance.CompressMarketData(marketData, compressionInterval);
                    if (compressed != null && compressed.Count > 0)
                    {
                        marketData = compressed;
                    }
                }

                // The length test runs after compression, so it counts compressed bars.
                result[symbol] = marketData.Count >= barsToLoad ? marketData : new List<MarketData>();
            }

            return result;
        }
        // old without async
        public Dictionary<string, List<MarketData>> ReadLatestBars(WatchlistCollection watchlist, string dataSource)
        {
            var result = new Dictionary<string, List<MarketData>>();

            if (watchlist?.Items == null)
                return result;

            foreach (var item in watchlist.Items)
            {
                string symbol = item.Symbol;
                string fullPath = DataPathHelper.GetFilePathForSymbol(symbol, dataSource);

                // Skip WebEOD paths
                if (WebDataProvider.WebEODDataConverter.IsWebEODPath(fullPath))
                    continue;

                // File-based data; read last line directly
                if (File.Exists(fullPath))
                {
                    var lastLine = ReadLastLine(fullPath);
                    if (!string.IsNullOrWhiteSpace(lastLine))
                    {
                        var bar = ParseMarketDataFromLine(lastLine);
                        if (bar != null)
                        {
                            bar.Symbol = symbol;
                            result[symbol] = new List<MarketData> { bar };
                        }
                    }
                }
            }

            return result;
        }

        // New async method for web data sources
        public async Task<Dictionary<string, List<MarketData>>> ReadLatestBarsAsync(WatchlistCollection watchlist, string dataSource)
        {
            var result = new Dictionary<string, List<MarketData>>();

            if (watchlist?.Items == null)
                return result;

            foreach (var item in watchlist.Items)
            {
                string symbol = item.Symbol;
                string fullPath = DataPathHelper.GetFilePathForSymbol(symbol, dataSource);

                // Handle Web5m data asynchronously
                if (WebDataProvider.Web5mDataConverter.IsWeb5mPath(fullPath))
                {
                    var web5mData = await GetLatestWeb5mBarsAsync(symbol);
                    if (web5mData.Count > 0)
                    {
                        // The helper already returns at most one bar; TakeLast(1) keeps the result
                        // to a single bar.
                        result[symbol] = web5mData.TakeLast(1).ToList();
                    }
                    continue;
                }

                // Handle Web30m data asynchronously
                if (WebDataProvider.Web30mDataConverter.IsWeb30mPath(fullPath))
                {
                    var web30mData = await GetLatestWeb30mBarsAsync(symbol);
                    if (web30mData.Count > 0)
                    {
                        result[symbol] = web30mData.TakeLast(1).ToList();
                    }
                    continue;
                }

                // Skip WebEOD paths
                if (WebDataProvider.WebEODDataConverter.IsWebEODPath(fullPath))
                    continue;

                // Old file-based data; read last line directly
                if (File.Exists(fullPath))
                {
                    var lastLine = ReadLastLine(fullPath);
                    if (!string.IsNullOrWhiteSpace(lastLine))
                    {
                        var bar = ParseMarketDataFromLine(lastLine);
                        if (bar != null)
                        {
                            bar.Symbol = symbol;
                            result[symbol] = new List<MarketData> { bar };
                        }
                    }
                }
            }

            return result;
        }

        // Get latest Web5m data from MasterDataService
        private async Task<List<MarketData>> GetLatestWeb5mBarsAsync(string symbol)
        {
            try
            {
                var now = DateTime.Now;
                var today = DateTime.Today;
                var fromTime = "09:00"; // Market open
                var toTime = now.ToString("HH:mm");

                var stockDataList = await Web5mMasterDataService.Instance.GetStockDataAsync(
                    symbol, today, today, "5", fromTime, toTime);

                if (stockDataList != null && stockDataList.Count > 0)
                {
                    var latest = Web5mDataConverter.ConvertToMarketData(stockDataList, symbol)
                        .OrderBy(m => m.DateTime)
                        .LastOrDefault();

                    return latest != null ? new List<MarketData> { latest } : new List<MarketData>();
                }

                return new List<MarketData>();
            }
            catch (Exception)
            {
                return new List<MarketData>();
            }
        }

        // Get latest Web30m data from MasterDataService
        private async Task<List<MarketData>> GetLatestWeb30mBarsAsync(string symbol)
        {
            try
            {
                var now = DateTime.Now;
                var today = DateTime.Today;
                var fromTime = "09:00"; // Market open
                var toTime = now.ToString("HH:mm");

                var stockDataList = await Web30mMasterDataService.Instance.GetStockDataAsync(
                    symbol, today, today, "30", fromTime, toTime);

                if (stockDataList != null && stockDataList.Count > 0)
                {
                    var latest = Web30mDataConverter.ConvertToMarketData(stockDataList, symbol)
                        .OrderBy(m => m.DateTime)
                        .LastOrDefault();

                    return latest != null ? new List<MarketData> { latest } : new List<MarketData>();
                }

                return new List<MarketData>();
            }
            catch (Exception)
            {
                return new List<MarketData>();
            }
        }

        // Read last non-empty line from a file
        private string ReadLastLine(string filePath)
        {
            string? lastLine = null;

            try
            {
                foreach (var line in File.ReadLines(filePath))
                {
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        lastLine = line;
                    }
                }
            }
            catch (Exception)
            {
            }

            return lastLine ?? string.Empty;
        }

        // Parse CSV line into MarketData
        private MarketData? ParseMarketDataFromLine(string line)
        {
            var fields = line.Split(',');
            if (fields.Length != 7)
                return null;

            try
            {
                string dateStr = fields[0];
                string timeStr = fields[1];

                DateTime dt = DateTime.ParseExact(dateStr + " " + timeStr, "dd/MM/yyyy HHmm", CultureInfo.InvariantCulture);

                return new MarketData
                {
                    DateTime = dt,
                    Open = double.Parse(fields[2], CultureInfo.InvariantCulture),
                    High = double.Parse(fields[3], CultureInfo.InvariantCulture),
                    Low = double.Parse(fields[4], CultureInfo.InvariantCulture),
                    Close = double.Parse(fields[5], CultureInfo.InvariantCulture),
                    Volume = long.Parse(fields[6], CultureInfo.InvariantCulture)
                };
            }
            catch
            {
                return null;
            }
        }

        // Initialize cache for a symbol with required number of bars
        public bool InitializeRawCache(string symbol, string dataSource, int requiredBars)
        {
            try
            {
                var path = DataPathHelper.GetFilePathForSymbol(symbol, dataSource);

                // Handle WebEOD path - use in-memory data
                if (WebDataProvider.WebEODDataConverter.IsWebEODPath(path))
                {
                    var eodData = SymbolSelectorWindow.GetWebEODData(symbol);
                    if (eodData == null || eodData.Count == 0)
                    {
                        // Fallback to loading from file
                        var fileData = Models.MarketDataLoader.ReadMarketData(path, requiredBars);
                        if (fileData != null && fileData.Count > 0)
                        {
                            RawDataCacheManager.SetAllRawBars(symbol, fileData);
                            return true;
                        }
                        return false;
                    }
                    var convertedData = WebDataProvider.WebEODDataConverter.ConvertToMarketData(eodData, symbol);
                    RawDataCacheManager.SetAllRawBars(symbol, convertedData);
                    return true;
                }

                // Handle Web30m path - use in-memory data
                if (WebDataProvider.Web30mDataConverter.IsWeb30mPath(path))
                {
                    var web30mData = SymbolSelectorWindow.GetWeb30mData(symbol);
                    if (web30mData == null || web30mData.Count == 0)
                    {
                        // Fallback to loading from file
                        var fileData = Models.MarketDataLoader.ReadMarketData(path, requiredBars);
                        if (fileData != null && fileData.Count > 0)
                        {
                            RawDataCacheManager.SetAllRawBars(symbol, fileData);
                            return true;
                        }
                        return false;
                    }
                    var convertedData = WebDataProvider.Web30mDataConverter.ConvertToMarketData(web30mData, symbol);
                    RawDataCacheManager.SetAllRawBars(symbol, convertedData);
                    return true;
                }

                // Handle Web5m path - use in-memory data
                if (WebDataProvider.Web5mDataConverter.IsWeb5mPath(path))
                {
                    var web5mData = SymbolSelectorWindow.GetWeb5mData(symbol);
                    // Sets of 1000 or more bars are used here, sets of 1 to 999 are used below,
                    // and only null or empty data falls back to the file, so any non-empty
                    // in-memory set ends up cached whatever its size.
                    if (web5mData != null && web5mData.Count >= 1000)
                    {
                        var convertedData = WebDataProvider.Web5mDataConverter.ConvertToMarketData(web5mData, symbol);
                        RawDataCacheManager.SetAllRawBars(symbol, convertedData);
                        return true;
                    }
                    // No in-memory data — fall back to file-based loading.
                    if (web5mData == null || web5mData.Count == 0)
                    {
                        var fileData = Models.MarketDataLoader.ReadMarketData(path, requiredBars);
                        if (fileData != null && fileData.Count > 0)
                        {
                            RawDataCacheManager.SetAllRawBars(symbol, fileData);
                            return true;
                        }
                        return false;
                    }
                    // In-memory data has fewer than 1000 bars — use it anyway
                    var partialData = WebDataProvider.Web5mDataConverter.ConvertToMarketData(web5mData, symbol);
                    RawDataCacheManager.SetAllRawBars(symbol, partialData);
                    return true;
                }

                // Check if file exists
                if (!File.Exists(path))
                    return false;

                // Read file-based data
                List<string> lines = ReadLastNLines(path, requiredBars);

                // Convert lines to MarketData objects
                var allData = new List<MarketData>();
                foreach (var line in lines)
                {
                    var bar = ParseMarketDataFromLine(line);
                    if (bar != null)
                    {
                        bar.Symbol = symbol;  // ✅ Set the symbol property
                        allData.Add(bar);
                    }
                }

                if (allData.Count == 0)
                    return false;

                // Plain files are stored straight into RawCache, while the web branches go through
                // SetAllRawBars.
                RawDataCacheManager.RawCache[symbol] = allData;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Efficient reader for the last N lines of a file
        private List<string> ReadLastNLines(string filePath, int lineCount)
        {
            var lastNLines = new List<string>();

            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(fs))
            {
                var lastLines = new LinkedList<string>();

                while (!reader.EndOfStream)
                {
                    var line = reader.ReadLine();
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        lastLines.AddLast(line);
                        if (lastLines.Count > lineCount)
                        {
                            lastLines.RemoveFirst();
                        }
                    }
                }

                lastNLines.AddRange(lastLines);
            }

            return lastNLines;
        }
    }
}
