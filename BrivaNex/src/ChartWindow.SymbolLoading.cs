using Microsoft.Win32;
using BrivaNex.Backtest;
using BrivaNex.Charts;
using BrivaNex.Common;
using BrivaNex.Helpers;
using BrivaNex.Indicators;
using BrivaNex.Models;
using BrivaNex.Services;
using BrivaNex.Services.WebDataProvider;
using BrivaNex.Utils;
using Newtonsoft.Json;
using SciChart.Charting.Visuals.Annotations;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Data.Model;
using Skender.Stock.Indicators;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Formatting = Newtonsoft.Json.Formatting;
using M = System.Windows.Shapes;
using MessageBox = System.Windows.MessageBox;

namespace BrivaNex
{
    public partial class ChartWindow : Window
    {
        /// <summary>
        /// Load a symbol from the specified file and refresh chart accordingly.
        /// </summary>
        public void LoadSymbol(string symbol, string fullFilePath)
        {
            try
            {
                // Symbol, source and path are set before anything is read, so they change even
                // when loading fails below.
                CurrentSymbol = symbol;

                // Determine and set CurrentSource based on file path
                CurrentSource = DetermineSourceFromFilePath(fullFilePath);

                FilePath = fullFilePath;

                // Clear market data lists before loading new data to prevent overlapping
                if (activeDataList != null)
                {
                    activeDataList.Clear();
                }
                if (marketDataList != null)
                {
                    marketDataList.Clear();
                }

                // Web sources are read uncompressed and then compressed here. Regular CSV files
                // pass compressionInterval to the loader instead.
                List<MarketData> data;

                // Check if this is WebEOD data - if so, use WebEOD converter
                if (WebEODDataConverter.IsWebEODPath(fullFilePath) ||
                    Web30mDataConverter.IsWeb30mPath(fullFilePath) ||
                    Web5mDataConverter.IsWeb5mPath(fullFilePath))
                {
                    // WebEOD data - load using WebEOD converter with no compression
                    data = MarketDataLoader.ReadMarketData(fullFilePath,
                        ChartDisplayConfig.BarsToLoad, 0);
                    // Apply additional compression if needed
                    if (this.compressionInterval != 0 && data != null && data.Count > 0)
                    {
                        data = CompressMarketData(data, this.compressionInterval);
                    }
                }
                else
                {
                    // Regular CSV data - use original method


                    data = MarketDataLoader.ReadMarketData(fullFilePath,
                        ChartDisplayConfig.BarsToLoad, this.compressionInterval);
                }


                // Both lists were already cleared above, so on this return the chart keeps no bars
                // from the previous symbol. CurrentSymbol, CurrentSource and FilePath already hold
                // the new values.
                if (data == null || data.Count == 0)
                {
                    MessageBox.Show($"No data available for symbol {symbol} in file: {fullFilePath}",
                        "Data Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                marketDataList = data;
                ApplyCompression();
                RefreshChartWithSymbolData();
                UpdateChartTitle(symbol);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"There was a problem loading symbol {symbol}: {ex.Message}",
                    "Symbol Loading Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Loads data for a specific symbol and source, using barCount to set the visible range.
        /// </summary>
        /// <param name="symbol">Symbol to load data for.</param>
        /// <param name="source">Data source name (e.g. "Web5m").</param>
        /// <param name="barCount">Number of bars to load.</param>
        /// <returns>True if data was loaded successfully; otherwise false.</returns>
        public bool LoadDataByBarCount(string symbol, string source, int barCount)
        {
            return LoadDataByBarCount(symbol, source, barCount, false);
        }

        /// <summary>
        /// Loads data for a specific symbol and source, using barCount to set the visible range.
        /// </summary>
        /// <param name="symbol">Symbol to load data for.</param>
        /// <param name="source">Data source name (e.g. "Web5m").</param>
        /// <param name="barCount">Number of bars to load.</param>
        /// <param name="forceFresh">Whether to force fresh data download (bypass freshness check).</param>
        /// <returns>True if data was loaded successfully; otherwise false.</returns>
        public bool LoadDataByBarCount(string symbol, string source, int barCount, bool forceFresh)
        {
            string currentSymbol = CurrentSymbol;
            string currentSource = CurrentSource;

            // The request is recorded before the load is attempted, so these fields are set even
            // when the load below fails. Bar-count loads clear the stored date range.
            originalLoadingMethod = LoadingMethod.BarCount;
            originalBarCount = barCount;
            originalStartDate = null;
            originalEndDate = null;

            string fullFilePath = BrivaNex.Helpers.DataPathHelper.GetFilePathForSymbol(symbol, source);

            bool fileExists;
            // Web source paths skip the File.Exists check, so a missing web symbol shows up only
            // as an empty result from ReadMarketData below.
            if (WebEODDataConverter.IsWebEODPath(fullFilePath) ||
                   Web30mDataConverter.IsWeb30mPath(fullFilePath) ||
                   Web5mDataConverter.IsWeb5mPath(fullFilePath))
            {
                // For WebEOD/Web30m/Web5m paths, assume file exists - converter will handle validation
                fileExists = true;
            }
            else
            {
                // For regular file paths, check if file exists
                fileExists = !string.IsNullOrEmpty(fullFilePath) && File.Exists(fullFilePath);
            }

            if (!fileExists)
            {
                if (!WebEODDataConverter.IsWebEODPath(fullFilePath) &&
                    !Web30mDataConverter.IsWeb30mPath(fullFilePath) &&
                    !Web5mDataConverter.IsWeb5mPath(fullFilePath))
                {
                    MessageBox.Show($"Data file not found for {symbol} in {source}.", "File Missing", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                return false;
            }

            // Load fresh data from file with forceFresh parameter to respect user intent
            var newData = MarketDataLoader.ReadMarketData(fullFilePath, 0, 0, forceFresh);
            // All bars are read here, with a zero bar limit and zero compression, and then trimmed
            // to the last barCount. For example, 5000 bars with barCount 300 skip 4700 and keep
            // the newest 300. A barCount of zero or less keeps none, because Skip then passes over
            // the whole list.
            if (newData.Count == 0)
            {
                // Regular files get an error. Web sources get a warning that names the source.
                if (!WebEODDataConverter.IsWebEODPath(fullFilePath) &&
                           !Web30mDataConverter.IsWeb30mPath(fullFilePath) &&
                           !Web5mDataConverter.IsWeb5mPath(fullFilePath))
                {
                    MessageBox.Show($"No data available for symbol '{symbol}'.", "Symbol Not Found", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    MessageBox.Show($"Symbol '{symbol}' not found in {source}.", "Symbol Not Found", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                return false;
            }

            // Keep only the last barCount bars of the loaded data
            marketDataList = newData.Count <= barCount
                ? newData
                : newData.Skip(newData.Count - barCount).ToList();

            // Use all loaded market data for chart rendering initially
            activeDataList = marketDataList;

            // A fresh load always starts uncompressed, so the title and RecalculateBacktest see
            // compressionInterval 0 until compression is applied again.
            isUsingCompressedData = false;
            compressionInterval = 0;

            // Symbol and source change only after a successful load. On any earlier return the
            // chart keeps its previous ones.
            CurrentSymbol = symbol;
            CurrentSource = source;

            // Re-render chart including indicators, overlays and subcharts
            RefreshChartWithActiveData();

            return true;
        }

        /// <summary>
        /// Loads data for a specific symbol and source within a date range efficiently.
        /// </summary>
        public bool LoadDataByDateRange(string symbol, string source, DateTime startDate, DateTime endDate)
        {
            return LoadDataByDateRange(symbol, source, startDate, endDate, false);
        }

        /// <summary>
        /// Loads data for a specific symbol and source within a date range efficiently.
        /// </summary>
        public bool LoadDataByDateRange(string symbol, string source, DateTime startDate, DateTime endDate, bool forceFresh)
        {
            string currentSymbol = CurrentSymbol;
            string currentSource = CurrentSource;

            // The request is recorded before the load is attempted, so these fields are set even
            // when the load below fails. Date-range loads reset the stored bar count to 0.
            originalLoadingMethod = LoadingMethod.DateRange;
            originalStartDate = startDate;
            originalEndDate = endDate;
            originalBarCount = 0;

            string fullFilePath = BrivaNex.Helpers.DataPathHelper.GetFilePathForSymbol(symbol, source);

            bool fileExists;
            // Web source paths skip the File.Exists check, so a missing web symbol shows up only
            // as an empty result from ReadMarketData below.
            if (WebEODDataConverter.IsWebEODPath(fullFilePath) ||
                   Web30mDataConverter.IsWeb30mPath(fullFilePath) ||
                   Web5mDataConverter.IsWeb5mPath(fullFilePath))
            {
                // For WebEOD/Web30m/Web5m paths, assume file exists - converter will handle validation
                fileExists = true;
            }
            else
            {
                // For regular file paths, check if file exists
                fileExists = !string.IsNullOrEmpty(fullFilePath) && File.Exists(fullFilePath);
            }

            if (!fileExists)
            {
                if (!WebEODDataConverter.IsWebEODPath(fullFilePath) &&
                    !Web30mDataConverter.IsWeb30mPath(fullFilePath) &&
                    !Web5mDataConverter.IsWeb5mPath(fullFilePath))
                {
                    MessageBox.Show($"Data file not found for {symbol} in {source}.", "File Missing", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                return false;
            }

            // Load fresh data from file using date range - optimized
            var newData = MarketDataLoader.ReadMarketData(fullFilePath, startDate, endDate, forceFresh);

            if (newData.Count == 0)
            {
                if (!WebEODDataConverter.IsWebEODPath(fullFilePath) &&
                    !Web30mDataConverter.IsWeb30mPath(fullFilePath) &&
                    !Web5mDataConverter.IsWeb5mPath(fullFilePath))
                {
                    MessageBox.Show($"No data available for symbol '{symbol}'.", "Symbol Not Found", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    MessageBox.Show($"Symbol '{symbol}' not found in {source}.", "Symbol Not Found", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                return false;
            }

            // Set market data to the filtered loaded data
            // No barCount filtering needed since it's date-range based
            marketDataList = newData;

            // Use all loaded market data for chart rendering initially
            activeDataList = marketDataList;

            isUsingCompressedData = false;
            compressionInterval = 0;

            // Symbol and source change only after a successful load. On any earlier return the
            // chart keeps its previous ones.
            CurrentSymbol = symbol;
            CurrentSource = source;

            // Re-render chart including indicators, overlays and subcharts
            RefreshChartWithActiveData();

            return true;
        }

        /// <summary>
        /// Load all market data from file (for Load All Symbols feature)
        /// </summary>
        private List<MarketData> LoadAllMarketData(string filePath)
        {
            // Check if this is WebEOD data - if so, use WebEOD converter
            if (WebEODDataConverter.IsWebEODPath(filePath) ||
                Web30mDataConverter.IsWeb30mPath(filePath) ||
                Web5mDataConverter.IsWeb5mPath(filePath))
            {
                // WebEOD data - load using WebEOD converter with no compression
                var webEODData = MarketDataLoader.ReadMarketData(filePath, 0, 0);
                // Apply additional compression if needed
                if (this.compressionInterval != 0 && webEODData != null && webEODData.Count > 0)
                {
                    return CompressMarketData(webEODData, this.compressionInterval);
                }
                return webEODData;
            }

            // Regular CSV data - use original method
            if (!WebEODDataConverter.IsWebEODPath(filePath) &&
                !Web30mDataConverter.IsWeb30mPath(filePath) &&
                !Web5mDataConverter.IsWeb5mPath(filePath) &&
                !File.Exists(filePath))
            {
                // Only a regular path that does not exist reaches this throw, since web paths
                // returned above.
                throw new FileNotFoundException($"Data file not found: {filePath}");
            }

            List<MarketData> allData = new List<MarketData>();
            string[] lines = File.ReadAllLines(filePath);

            foreach (var line in lines)
            {
                // Blank lines, lines starting with '#' and rows with fewer than six fields are
                // skipped. Columns after the sixth are ignored.
                if (!string.IsNullOrWhiteSpace(line) && !line.StartsWith("#"))
                {
                    string[] parts = line.Split(',');
                    if (parts.Length >= 6)
                    {
                        // Parsing uses the current culture and throws on the first malformed
                        // field. That aborts the whole load rather than skipping the row. Field
                        // order is time, open, high, low, close, volume.
                        var marketData = new MarketData
                        {
                            DateTime = DateTime.Parse(parts[0]),
                            Open = double.Parse(parts[1]),
                            High = double.Parse(parts[2]),
                            Low = double.Parse(parts[3]),
                            Close = double.Parse(parts[4]),
                            Volume = long.Parse(parts[5])
                        };
                        allData.Add(marketData);
                    }
                }
            }

            // Rows may appear in any order in the file. OrderBy is stable, so bars with equal
            // timestamps keep their file order.
            return allData.OrderBy(d => d.DateTime).ToList();
        }

        #region Unified Chart Title System

        /// <summary>
        /// Update chart title to show current symbol and data source
        /// </summary>
        private void UpdateChartTitle(string symbol)
        {
            this.Title = GenerateUnifiedChartTitle(symbol);
        }

        /// <summary>
        /// Update window title with current symbol and data source using unified format
        /// </summary>
        private void UpdateChartTitle()
        {
            this.Title = GenerateUnifiedChartTitle();
        }

        /// <summary>
        /// Manually refresh chart title with unified format (called from lifecycle events)
        /// </summary>
        public void RefreshChartTitle()
        {
            UpdateChartTitle();
        }

        #region Test Methods for Unified Chart Title System

        /// <summary>
        /// Test method to verify unified chart title generation logic
        /// </summary>
        public static void TestUnifiedTitles()
        {
            // Creating a WPF Window requires an STA thread, so this must run on the UI thread or
            // another STA thread.
            var testChart = new ChartWindow("", new ChartSettings(), true);


            var testCases = new[]
            {
                ("NIFTY", "Web5m", 0, "Web5m original data"),
                ("NIFTY", "Web30m", 0, "Web30m original data"),
                ("NIFTY", "WebEOD", 0, "WebEOD original data"),
                ("NIFTY", "Web30m", 15, "Web30m compressed to 15min"),
                ("NIFTY", "WebEOD", Compression.Daily, "WebEOD compressed to daily"),
                ("NIFTY", "WebEOD", Compression.Weekly, "WebEOD compressed to weekly"),
                ("NIFTY", "WebEOD", Compression.Monthly, "WebEOD compressed to monthly"),
                ("BANKNIFTY", "Web5m", 5, "Web5m compressed to 5min (same)"),
                ("RELIANCE", "Web30m", 60, "Web30m compressed to 60min"),
            };


            foreach (var (symbol, source, compression, expected) in testCases)
            {
                testChart.CurrentSymbol = symbol;
                testChart.CurrentSource = source;
                // Any nonzero interval, negative codes included, counts as compressed, matching
                // the guard in GetCompressionDisplayName.
                testChart.isUsingCompressedData = compression != 0;
                testChart.compressionInterval = compression;

                // For ("NIFTY", "Web30m", 15) this yields "NIFTY - Web30m - 15min". With
                // compression 0 the suffix is dropped, giving "NIFTY - Web5m".
                var result = testChart.GenerateUnifiedChartTitle();
            }

        }

        #endregion

        /// <summary>
        /// Generate unified chart title using the specified format:
        /// Default: "Symbol - Source resolution"
        /// With compression: "Symbol - Source resolution - Compression"
        /// </summary>
        private string GenerateUnifiedChartTitle(string symbol = null)
        {
            // Use provided symbol or fallback to current symbol or file name
            var titleSymbol = symbol ?? CurrentSymbol ?? Path.GetFileNameWithoutExtension(filePath) ?? "Chart";

            // Get data source display name
            var dataSource = GetSourceDisplayName();

            // Get compression info
            var compression = GetCompressionDisplayName();


            // Build unified title format: "Symbol - Source resolution"
            if (string.IsNullOrEmpty(compression))
            {
                // No compression applied - default format
                return $"{titleSymbol} - {dataSource}";
            }
            else
            {
                // With compression - show full format
                return $"{titleSymbol} - {dataSource} - {compression}";
            }
        }


        /// <summary>
        /// Generate enhanced chart title with last bar details
        /// Format: "Symbol - Source Resolution - DateTime - OHLC"
        /// </summary>
        private string GenerateEnhancedChartTitle(string symbol = null, MarketData lastBar = null)
        {
            var baseTitle = GenerateUnifiedChartTitle(symbol);

            // Prices are rounded to two decimals. Without a last bar, the plain unified title is
            // returned.
            if (lastBar != null)
            {
                // HH is the 24-hour clock. '/' in a custom format is replaced by the current
                // culture's date separator.
                var dateTimeStr = lastBar.DateTime.ToString("MM/dd/yyyy HH:mm");
                var ohlcStr = ($" � {dateTimeStr} � O: {lastBar.Open:F2}  H: {lastBar.High:F2}  L: {lastBar.Low:F2}  C: {lastBar.Close:F2} ?");
                
                
                return baseTitle + ohlcStr;
            }

            return baseTitle;
        }
        /// <summary>
        /// Get display name for data source
        /// </summary>
        private string GetSourceDisplayName()
        {
            // Known sources map to themselves, and any other non-empty value is shown unchanged.
            // Only a null or empty source falls back to NativeResolution.
            // DetermineSourceFromFilePath returns "Unknown" rather than empty, so this fallback is
            // not reached after LoadSymbol.
            if (!string.IsNullOrEmpty(CurrentSource))
            {
                // Clean up source names for display
                return CurrentSource switch
                {
                    "WebEOD" => "WebEOD",
                    "Web30m" => "Web30m",
                    "Web5m" => "Web5m",
                    _ => CurrentSource
                };
            }

            // Fallback to native resolution when source is not available
            return NativeResolution switch
            {
                DataResolution.FiveMin => "5min",
                DataResolution.ThirtyMin => "30min",
                DataResolution.Daily => "EOD",
                _ => "Unknown"
            };
        }

        /// <summary>
        /// Get display name for compression
        /// </summary>
        private string GetCompressionDisplayName()
        {
            // Both the flag and a nonzero interval are needed. Positive codes are minutes, -1 is
            // daily, -2 weekly and -3 monthly. Any other negative gives an empty string, so the
            // title drops the compression part.
            if (!isUsingCompressedData || compressionInterval == 0)
            {
                return ""; // No compression applied
            }

            // Format compression interval intelligently
            return compressionInterval switch
            {
                > 0 => $"{compressionInterval}min",
                Compression.Daily => "Daily",
                Compression.Weekly => "Weekly",
                Compression.Monthly => "Monthly",
                _ => ""
            };
        }

        /// <summary>
        /// Get user-friendly resolution text
        /// </summary>
        private string GetResolutionText()
        {
            // Unlisted resolutions fall back to the enum member name.
            return NativeResolution switch
            {
                DataResolution.FiveMin => "5min",
                DataResolution.ThirtyMin => "30min",
                DataResolution.Daily => "EOD",
                _ => NativeResolution.ToString()
            };
        }

        /// <summary>
        /// Get user-friendly compression text
        /// </summary>
        private string GetCompressionText()
        {
            // There is no guard here: 0 formats as "0min", and unlisted negatives such as -4
            // format as "-4min".
            return compressionInterval switch
            {
                Compression.Daily => "Daily",                 // -1 means daily compression
                Compression.Weekly => "Weekly",                // -2 means weekly compression  
                Compression.Monthly => "Monthly",               // -3 means monthly compression
                _ => $"{compressionInterval}min", // Positive values are minutes
            };
        }

        /// <summary>
        /// Determine the data source from the file path.
        /// </summary>
        /// <param name="filePath">The file path to analyze.</param>
        /// <returns>The determined source name.</returns>
        private string DetermineSourceFromFilePath(string filePath)
        {
            // A null or empty path, an unprefixed file path and an unmatched prefix all give
            // "Unknown".
            if (string.IsNullOrEmpty(filePath))
            {
                return "Unknown";
            }

            try
            {
                // Check for explicit source prefixes (from registry format)
                if (filePath.StartsWith("WebEOD:", StringComparison.OrdinalIgnoreCase))
                {
                    // The prefix match ignores case but returns the canonical casing:
                    // "webeod:NIFTY" gives "WebEOD".
                    return "WebEOD";
                }
                else if (filePath.StartsWith("Web30m:", StringComparison.OrdinalIgnoreCase))
                {
                    return "Web30m";
                }
                else if (filePath.StartsWith("Web5m:", StringComparison.OrdinalIgnoreCase))
                {
                    return "Web5m";
                }


                return "Unknown"; ;
            }
            catch (Exception)
            {
                return "Unknown";
            }
        }

        /// <summary>
        /// Clear all annotations for the current symbol when switching symbols
        /// </summary>
        private void ClearSymbolSpecificAnnotations()
        {
            // Clear annotations but preserve the active drawing mode
            // This ensures hotkeys like Ctrl+1 remain active during symbol changes
            sciChart.Annotations.Clear();
        }

        #endregion

        /// <summary>
        /// Gets the cached list of strategy trades computed during the last chart refresh.
        /// Used by hotkey handlers (S0-S3) to avoid full strategy recomputation.
        /// </summary>
        public List<Trade> GetTradeList()
        {
            // A null field yields a fresh empty list on each call, so adding to it changes nothing
            // stored. Otherwise the stored list itself is returned, and changes to it are shared.
            return _tradeList ?? new List<Trade>();
        }

        /// <summary>
        /// Checks if this chart has the TradeSignals overlay applied.
        /// </summary>
        private bool HasTradeSignalsOverlay()
        {
            // The name must match exactly, including case. No applied overlays yields false.
            return appliedOverlays?.Any(o => o.OverlayName == "TradeSignals") ?? false;
        }

        /// <summary>
        /// Set the strategy trade list for chart markers/overlay.
        /// SINGLE SOURCE OF TRUTH: This method updates all storage locations consistently to prevent desync.
        /// </summary>
        public void SetTradeList(List<Trade> trades)
        {
            // Update window-level field
            _tradeList = trades;

            // Update TradeSignalProvider's global trade list if overlay is active
            // This ensures indicators and overlays use the same trade list
            if (HasTradeSignalsOverlay())
            {
                // Without the TradeSignals overlay, the provider keeps whatever list it held
                // before. A null argument is stored as null in _tradeList but as an empty list
                // here and in the backtest result.
                TradeSignalProvider.CurrentTrades = trades ?? new List<Trade>();
            }

            // DIAGNOSTIC: Log trade list update
            if (trades != null && trades.Count > 0)
            {
                var firstTrade = trades.First();
                var validTrades = trades.Where(t => t.EntryIndex >= 0 && !(t.ExitIndex < 0)).Count();
                System.Diagnostics.Debug.WriteLine($"[DIAGNOSTIC] SetTradeList updated: {trades.Count} trades, {validTrades} with valid indexes");
                System.Diagnostics.Debug.WriteLine($"[DIAGNOSTIC] First trade: Entry={firstTrade.EntryTime:yyyy-MM-dd HH:mm} at idx {firstTrade.EntryIndex}, Exit={firstTrade.ExitTime:yyyy-MM-dd HH:mm} at idx {firstTrade.ExitIndex}");
                System.Diagnostics.Debug.WriteLine($"[DIAGNOSTIC] Market data count: {activeDataList?.Count ?? 0}");
            }

            // Also update the current BacktestResult if it exists
            // This ensures PnL metrics use the same trade list as the chart
            if (_backtestResult != null)
            {
                // This is the same list instance that was passed in, not a copy.
                _backtestResult.SpotTrades = trades ?? new List<Trade>();
            }
        }

        /// <summary>
        /// Sets the BacktestResult for this chart and optionally updates the Trade list
        /// This method is called when backtest results are received to ensure Spot PnL Strip has access to BacktestResult
        /// </summary>
        public void SetBacktestResult(BacktestResult result, string strategyName = null, string strategySource = null)
        {
            // DIAGNOSTIC: Log backtest result details
            if (result?.SpotTrades != null && result.SpotTrades.Count > 0)
            {
                var firstTrade = result.SpotTrades.First();
                System.Diagnostics.Debug.WriteLine($"[DIAGNOSTIC] SetBacktestResult: Received {result.SpotTrades.Count} trades");
                System.Diagnostics.Debug.WriteLine($"[DIAGNOSTIC] First trade: Entry={firstTrade.EntryTime:yyyy-MM-dd HH:mm} at idx={firstTrade.EntryIndex}, Exit={firstTrade.ExitTime:yyyy-MM-dd HH:mm} at idx={firstTrade.ExitIndex}");
                System.Diagnostics.Debug.WriteLine($"[DIAGNOSTIC] Strategy metrics: Return%={(result.FinalQuoteBudget / result.StartingQuoteBudget - 1) * 100:F2}, PF={result.ProfitFactor:F2}, Trades={result.TotalTrades}");

                // Check for any suspicious timing patterns (e.g., all trades at minute 29, 59, etc.)
                var timingIssues = result.SpotTrades.Where(t =>
                    t.EntryTime.Minute % 15 != 0 || (t.ExitTime.HasValue && t.ExitTime.Value.Minute % 15 != 0)).ToList();
                // A trade is flagged when its entry or exit minute is not a multiple of 15. For
                // example, 09:30 and 10:45 pass but 09:29 is flagged. Trades without an ExitTime
                // are checked on entry only.
                if (timingIssues.Any())
                {
                    System.Diagnostics.Debug.WriteLine($"[DIAGNOSTIC] WARNING: {timingIssues.Count} trades have non-aligned timestamps!");
                    System.Diagnostics.Debug.WriteLine($"[DIAGNOSTIC] Sample misaligned trade: Entry={timingIssues.First().EntryTime:yyyy-MM-dd HH:mm}, Exit={timingIssues.First().ExitTime:yyyy-MM-dd HH:mm}");
                }
            }

            // _backtestResult must be assigned before SetTradeList below, because SetTradeList
            // writes the trades into _backtestResult.SpotTrades. In the other order they would
            // land on the previous result.
            _backtestResult = result;

            System.Diagnostics.Debug.WriteLine($"[DIAGNOSTIC] SetBacktestResult called: result={result != null}, SpotTrades={result?.SpotTrades?.Count ?? 0}, strategyName={strategyName}");

            // Store strategy metadata for recalculation
            _strategyName = strategyName;
            // A null strategyName stored above makes HasAppliedStrategy false and turns
            // RecalculateBacktest into a no-op.
            _strategySource = strategySource;

            // Update Trade list if available
            if (result?.SpotTrades != null)
            {
                // A null result leaves the current trade list in place, even though
                // _backtestResult is now null.
                SetTradeList(result.SpotTrades);
            }
        }

        /// <summary>
        /// Recalculates the current backtest strategy using the current chart timeframe
        /// </summary>
        /// <param name="excludeCurrentBar">If false, existing trades are kept and newer trades are appended</param>
        public void RecalculateBacktest(bool excludeCurrentBar = false)
        {
            if (_backtestResult == null || string.IsNullOrEmpty(_strategyName))
            {
                System.Diagnostics.Debug.WriteLine($"[DIAGNOSTIC] RecalculateBacktest: Skipping - no strategy applied (result={_backtestResult != null}, name={_strategyName})");
                return; // No strategy to recalculate
            }

            System.Diagnostics.Debug.WriteLine($"[DIAGNOSTIC] RecalculateBacktest: Starting - excludeCurrentBar={excludeCurrentBar}, current trades={_backtestResult?.SpotTrades?.Count ?? 0}");

            // CRITICAL: Clear trade list immediately to prevent chart from using stale trades while recalculating
            SetTradeList(new List<Trade>());

            // Find the strategy definition
            var strategy = StrategyRegistry.AllStrategies.FirstOrDefault(s => s.DisplayName == _strategyName);
            // Trades were already cleared above, and that also emptied _backtestResult.SpotTrades,
            // because SetTradeList writes into the current result. Returning here leaves both
            // empty.
            if (strategy == null)
            {
                System.Diagnostics.Debug.WriteLine($"[DIAGNOSTIC] RecalculateBacktest: Strategy '{_strategyName}' not found in registry");
                return; // Strategy not found
            }

            // Copying Parameters keeps the compression keys out of the previous result's
            // dictionary. A null Parameters makes the copy throw, and the catch below reports it.
            try
            {
                // Build the parameters and create strategy instance
                var updatedParameters = new Dictionary<string, object>(_backtestResult.Parameters);

                // Add compression info
                updatedParameters["CompressionApplied"] = isUsingCompressedData;
                updatedParameters["CompressionInterval"] = compressionInterval;

                // Create strategy instance
                var strategyInstance = StrategyFactory.CreateStrategy(strategy, updatedParameters);
                // A null instance, like a missing strategy above, leaves the trade list empty.
                if (strategyInstance == null)
                {
                    return;
                }

                // Run backtest on current chart data (now available for all sources)
                var dataToUse = activeDataList;

                System.Diagnostics.Debug.WriteLine($"[DIAGNOSTIC] RecalculateBacktest: Using activeDataList with {dataToUse?.Count ?? 0} bars");
                System.Diagnostics.Debug.WriteLine($"[DIAGNOSTIC] RecalculateBacktest: Market data date range: {dataToUse?.FirstOrDefault()?.DateTime:yyyy-MM-dd HH:mm} to {dataToUse?.LastOrDefault()?.DateTime:yyyy-MM-dd HH:mm}");

                // The backtest runs on activeDataList, the bars used for rendering, not on
                // marketDataList.
                var backtester = new BacktestEngine(strategyInstance, dataToUse, false);
                var newResult = backtester.RunWithResult();

                // A null result leaves the trades cleared and _backtestResult unchanged apart from
                // its emptied SpotTrades.
                if (newResult != null)
                {
                    // Update parameters
                    newResult.Parameters = updatedParameters;

                    // When not excluding the current bar, keep existing trades and append newer ones
                    if (!excludeCurrentBar)
                    {
                        // _backtestResult.SpotTrades was replaced by an empty list in the
                        // SetTradeList call at the start of this method. So existingTrades is
                        // empty here, and every trade in newResult passes the filter, which keeps
                        // only trades with a strictly later EntryTime.
                        if (_backtestResult?.SpotTrades != null)
                        {
                            // Get existing historical trades
                            var existingTrades = _backtestResult.SpotTrades.ToList();

                            // Get trades that started after the last existing trade
                            var newCompletedTrades = newResult.SpotTrades?
                                .Where(t => t.EntryTime > (existingTrades.LastOrDefault()?.EntryTime ?? DateTime.MinValue))
                                .ToList() ?? new List<Trade>();

                            // Combine historical trades with new completed trades
                            var combinedTrades = existingTrades.Concat(newCompletedTrades).ToList();
                            newResult.SpotTrades = combinedTrades;
                        }
                    }

                    // Update backtest result

                    SetBacktestResult(newResult, _strategyName, _strategySource);

                    // Refresh indicators to show updated signals
                    RefreshIndicators();
                }
            }
            catch (Exception ex)
            {
                // Any failure after the clear at the start of this method leaves the chart with no
                // trades.
                MessageBox.Show($"Failed to recalculate backtest: {ex.Message}", "Backtest Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Checks if the chart currently has an applied strategy that needs recalculation
        /// </summary>
        private bool HasAppliedStrategy()
        {
            return !string.IsNullOrEmpty(_strategyName) && _backtestResult != null;
        }

        /// <summary>
        /// Recalculates strategy with new data (after EOD WebSocket data arrives)
        /// </summary>
        private void RecalculateStrategyWithNewData()
        {
            try
            {
                // Recalculate strategy with complete EOD data set
                RecalculateBacktest(excludeCurrentBar: false);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Registers this chart with the ChartManager for tracking and AI integration.
        /// </summary>
        private void RegisterWithChartManager()
        {
            // Each call generates a new id.
            _chartId = Guid.NewGuid();
            var symbol = CurrentSymbol ?? Path.GetFileNameWithoutExtension(filePath);
            var source = CurrentSource ?? "";
            // For example "NIFTY (Web5m)", or just "NIFTY" when there is no source.
            var displayName = string.IsNullOrEmpty(source) ? symbol : $"{symbol} ({source})";

            ChartManager.Instance.RegisterChart(
                _chartId,
                name: displayName,
                symbol: symbol);
        }

        /// <summary>
        /// Activates a drawing tool for this chart.
        /// </summary>
        public void ActivateDrawingTool(DrawingToolType toolType)
        {
            if (_drawingToolsManager != null)
            {
                _drawingToolsManager.CurrentTool = toolType;
            }
        }

        /// <summary>
        /// Deletes selected annotations on this chart.
        /// </summary>
        public void DeleteSelectedAnnotations()
        {
            if (_drawingToolsManager != null)
            {
                _drawingToolsManager.DeleteSelectedAnnotations();
            }
        }

        /// <summary>
        /// Clears all annotations on this chart.
        /// </summary>
        public void ClearAllAnnotations()
        {
            if (_drawingToolsManager != null)
            {
                _drawingToolsManager.DeleteAllAnnotations();
            }
        }

        #region AI Integration Chart Control Methods

        /// <summary>
        /// Gets the number of bars currently visible in the chart viewport.
        /// </summary>
        /// <returns>Number of visible bars, 0 if chart not loaded</returns>
        public int GetVisibleBarsCount()
        {
            try
            {
                if (mainChartXAxis == null) return 0;

                // Get the visible range from the axis
                if (mainChartXAxis.VisibleRange == null) return 0;

                // For IndexRange objects, we can access Min and Max properties
                if (mainChartXAxis.VisibleRange is IndexRange indexRange)
                {
                    int min = indexRange.Min;
                    int max = indexRange.Max;
                    // The range is inclusive, so Min 100 and Max 199 count as 100 bars. The count
                    // includes any blank padding past the last bar.
                    int visibleBars = max - min + 1;
                    return visibleBars;
                }

                // For other range types, try to convert to double values and round
                try
                {
                    double min = Convert.ToDouble(mainChartXAxis.VisibleRange.Min);
                    double max = Convert.ToDouble(mainChartXAxis.VisibleRange.Max);
                    // Math.Round uses banker's rounding by default, so 2.5 becomes 2. A range of
                    // 10.4 to 59.6 rounds to 10..60 and counts as 51.
                    int minInt = (int)Math.Round(min);
                    int maxInt = (int)Math.Round(max);
                    int visibleBars = maxInt - minInt + 1;
                    return visibleBars;
                }
                catch (Exception ex)
                {
                    return 0;
                }
            }
            catch (Exception ex)
            {
                return 0;
            }
        }

        /// <summary>
        /// Sets the visible bars to a specific count, making exactly that many bars visible in the viewport.
        /// Updated for DateTimeAxis usage - uses CategoryDateTimeAxis.
        /// </summary>
        /// <param name="visibleBars">Number of bars to show in the chart viewport</param>
        public void SetVisibleBarsToShow(int visibleBars)
        {
            if (mainChartXAxis == null)
            {
                return;
            }

            if (visibleBars <= 0)
            {
                return;
            }

            // activeDataList is preferred, and marketDataList is used only when it is null, not
            // when it is empty.
            var currentDataCount = (activeDataList ?? marketDataList)?.Count ?? 0;
            if (currentDataCount == 0)
            {
                return;
            }

            // Calculate the range to show exactly the requested number of bars
            var lastIndex = currentDataCount - 1;
            // Three empty slots are left after the last bar. With 500 bars and visibleBars 100,
            // lastIndex is 499 and the range is 402..502, which GetVisibleBarsCount reads back as
            // 101.
            var lastIndexNew = lastIndex + 3;
            var firstIndex = lastIndexNew - visibleBars;

            // Self-correct if requested bars might exceed data available
            if (firstIndex < 0)
            {
                // With too few bars the view starts at 0. For example, 50 bars with visibleBars
                // 100 give 0..52, which is all the data plus the padding.
                firstIndex = 0;
                lastIndexNew = Math.Min(lastIndex + 3, visibleBars);
            }

            mainChartXAxis.VisibleRange = new IndexRange(firstIndex, lastIndexNew);
        }


        /// <summary>
        /// Adjusts the number of visible bars by the specified delta.
        /// Positive delta increases the count (zooms out), negative delta decreases it (zooms in).
        /// </summary>
        /// <param name="delta">Number of bars to add or remove from current view</param>
        /// <example>
        /// AdjustBarCount(10)   = Show 10 more bars (zoom out)
        /// AdjustBarCount(-5)   = Show 5 fewer bars (zoom in)
        /// AdjustBarCount(0)    = No change
        /// </example>
        public void AdjustBarCount(int delta)
        {
            if (mainChartXAxis == null)
            {
                return;
            }

            int currentCount = GetVisibleBarsCount();
            if (currentCount <= 0)
            {
                return;
            }

            int newCount = currentCount + delta;

            // Prevent unreasonable bar counts
            if (newCount < 10)
            {
                // The count is clamped to 10..1000 even when the current view lies outside that
                // range, so delta 0 on a 5-bar view still widens it to 10.
                newCount = 10;
            }
            else if (newCount > 1000)
            {
                newCount = 1000;
            }

            // After SetVisibleBarsToShow(n), GetVisibleBarsCount reads n + 1, so currentCount here
            // is one above the last requested count.
            if (newCount != currentCount)
            {
                SetVisibleBarsToShow(newCount);
            }
        }

        /// <summary>
        /// Gets comprehensive details about this chart window for AI consumption.
        /// </summary>
        /// <returns>ChartDetails object with comprehensive chart information</returns>
        public ChartDetails GetChartDetails()
        {
            var appliedIndicators = ChartElementManager.Instance.GetIndicatorsForChart(this).Select(i => i.Name).ToList();
            // This local shadows the appliedOverlays field, so the field is read through this.
            var appliedOverlays = this.appliedOverlays?.Select(o => o.OverlayName).ToList() ?? new List<string>();

            // Bar totals and dates come from marketDataList, which need not be the activeDataList
            // used for rendering. CreatedAt and LastModified are both the time of this call.
            return new ChartDetails
            {
                ChartId = _chartId,
                Symbol = CurrentSymbol ?? Path.GetFileNameWithoutExtension(filePath),
                DataSource = CurrentSource ?? "",
                FilePath = this.filePath,
                ChartType = ChartType,
                NativeResolution = NativeResolution,
                IsCompressionApplied = isUsingCompressedData,
                CompressionInterval = compressionInterval,
                TotalBarsLoaded = marketDataList?.Count ?? 0,
                DataStartDate = marketDataList?.FirstOrDefault()?.DateTime,
                DataEndDate = marketDataList?.LastOrDefault()?.DateTime,
                AppliedIndicators = appliedIndicators,
                AppliedOverlays = appliedOverlays,
                SubchartCount = subCharts?.Count ?? 0,
                HasAnnotations = sciChart?.Annotations?.Count > 0,
                CreatedAt = DateTime.Now,
                LastModified = DateTime.Now,
                WindowTitle = GenerateUnifiedChartTitle()
            };
        }

        /// <summary>
        /// Gets the current runtime status of this chart window for AI monitoring.
        /// </summary>
        /// <returns>ChartStatus object with runtime status information</returns>
        public ChartStatus GetChartStatus()
        {
            var visibleBarsCount = GetVisibleBarsCount();
            var visibleStartBar = 0;
            var visibleEndBar = 0;

            // Start and end are filled only for an IndexRange. Other range types leave them at 0,
            // while the count above is still computed by rounding.
            if (mainChartXAxis?.VisibleRange is IndexRange indexRange)
            {
                visibleStartBar = indexRange.Min;
                visibleEndBar = indexRange.Max;
            }

            // IsLoading is always false. HasPendingUpdates is true while chartSuspender is set.
            return new ChartStatus
            {
                IsLoading = false,
                IsRealTimeUpdate = isRealTimeUpdate,
                IsFocused = this.IsActive,
                IsVisible = this.IsVisible,
                HasPendingUpdates = chartSuspender != null,
                VisibleBarsCount = visibleBarsCount,
                VisibleStartBar = visibleStartBar,
                VisibleEndBar = visibleEndBar,
                ZoomLevel = CalculateZoomLevel(visibleBarsCount),
                IsDrawingMode = isDrawingElasticTrendline,
                ActiveDrawingTool = isDrawingElasticTrendline ? "Trendline" : "",
                HasActiveSelection = sciChart?.Annotations?.Count > 0,
                IsMouseOverChart = this.IsMouseOver,
                LastUpdateTime = DateTime.Now,
                LastRefreshTime = DateTime.Now,
                CurrentActivity = GetCurrentActivity(),
                PendingOperationsCount = GetPendingOperationsCount()
            };
        }

        /// <summary>
        /// Calculate zoom level based on visible bars vs total bars
        /// </summary>
        private double CalculateZoomLevel(int visibleBarsCount)
        {
            // For example, 1000 bars with 100 visible gives 10.0. No data or no visible bars gives
            // 1.0.
            if (activeDataList == null || visibleBarsCount == 0) return 1.0;
            return (double)activeDataList.Count / visibleBarsCount;
        }

        /// <summary>
        /// Get current activity description
        /// </summary>
        private string GetCurrentActivity()
        {
            // Drawing takes precedence over an active suspension.
            if (isDrawingElasticTrendline) return "Drawing";
            if (chartSuspender != null) return "Updating";
            return "Ready";
        }

        #endregion
    }
}
