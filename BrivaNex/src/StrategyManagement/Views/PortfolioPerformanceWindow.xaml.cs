/*
 * Lets the user choose strategies from a session, set a quantity and a date range for each, then
 * reruns each chosen strategy's backtest and combines the results through PortfolioCalculator into
 * one summary. The constructor fills the selection grid from the runtime strategies the registry
 * finds for the session. Calculate_Click checks the input, writes the quantities back into the
 * session settings, backtests the chosen strategies one by one and shows the combined figures on
 * the results tab. For dated runs, market data is fetched as 5-minute bars and compressed to each
 * strategy's timeframe. It is kept in a per-window cache that is emptied whenever the requested
 * date range changes. Export writes the last computed results to a text file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BrivaNex.Backtest;
using BrivaNex.Services.WebDataProvider;
using BrivaNex.StrategyManagement.Models;
using BrivaNex.StrategyManagement.Services;

namespace BrivaNex.StrategyManagement.Views
{
    /// <summary>
    /// Portfolio Performance Window for calculating and displaying combined backtest results
    /// </summary>
    public partial class PortfolioPerformanceWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Its SessionId scopes every registry lookup, and its Settings hold the saved quantities
        /// read at load time and written on each calculation.
        /// </summary>
        private readonly StrategySession _session;
        private readonly List<StrategyViewModel> _strategyViewModels;
        /// <summary>
        /// Built once in LoadStrategies and bound to the selection grid; every button handler reads
        /// it and assumes it is non-null after construction.
        /// </summary>
        private ObservableCollection<StrategySelectionItem> _selectionItems;
        /// <summary>
        /// Null until a calculation passes validation. DisplayResults and ExportSummary_Click both
        /// check it before use, and a failed later run leaves the previous value in place.
        /// </summary>
        private PortfolioResults _currentResults;
        /// <summary>
        /// Range of the last calculation, kept only for the label in DisplayResults; either end may
        /// be null when its picker is empty.
        /// </summary>
        private DateTime? _requestedStartDate;
        private DateTime? _requestedEndDate;
        
        // Cache for market data to avoid repeated WebAPI calls
        private Dictionary<string, List<BrivaNex.Models.MarketData>> _marketDataCache = new Dictionary<string, List<BrivaNex.Models.MarketData>>();
        /// <summary>
        /// The date range the cache belongs to. Both start as null, so the first calculation with
        /// dates set always resets the empty cache and records the range.
        /// </summary>
        private DateTime? _cachedStartDate = null;
        private DateTime? _cachedEndDate = null;

        /// <summary>
        /// Both arguments are required. InitializeComponent must run first so the named controls
        /// exist before InitializeUI and LoadStrategies set them.
        /// </summary>
        public PortfolioPerformanceWindow(StrategySession session, List<StrategyViewModel> strategies)
        {
            InitializeComponent();
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _strategyViewModels = strategies ?? throw new ArgumentNullException(nameof(strategies));

            InitializeUI();
            LoadStrategies();
        }

        private void InitializeUI()
        {
            DataContext = this;
            
            // Set session info
            SessionNameText.Text = $"Session: {_session.Name}";

            // Set default date range (last 2 years)
            StartDatePicker.SelectedDate = DateTime.Now.AddYears(-2);
            // The default range runs from two years before now up to now. DateTime.Now includes
            // the time of day, but cache keys keep only the date part.
            EndDatePicker.SelectedDate = DateTime.Now;

            // Switch to selection tab
            MainTabControl.SelectedIndex = 0;
        }

        /// <summary>
        /// Makes one selection row for each view model that still has a runtime strategy in this
        /// session. View models without one are skipped silently, so the grid can show fewer rows
        /// than were passed in.
        /// </summary>
        private void LoadStrategies()
        {
            // Create selection items from loaded strategies
            _selectionItems = new ObservableCollection<StrategySelectionItem>();

            foreach (var viewModel in _strategyViewModels)
            {
                // Get runtime strategy using viewModel.Id
                var runtimeStrategy = RuntimeStrategyRegistry.Instance.GetStrategy(viewModel.Id, _session.SessionId);
                // Symbol and timeframe come from the runtime strategy, not the view model, which
                // is why a row cannot be built without it.
                if (runtimeStrategy == null) continue;

                var selectionItem = new StrategySelectionItem
                {
                    StrategyId = viewModel.Id,
                    StrategyName = viewModel.Name,
                    Symbol = runtimeStrategy.GetSymbol(),
                    Timeframe = runtimeStrategy.GetTimeframeDisplay(),
                    Quantity = GetSavedQuantity(viewModel.Id),
                    IsIncluded = true // All included by default
                };

                _selectionItems.Add(selectionItem);
            }

            // The summary is computed once before any handler is attached. After that, every
            // PropertyChanged on a row recomputes it, whatever property raised it.
            StrategySelectionGrid.ItemsSource = _selectionItems;
            UpdateSelectionSummary();

            // Subscribe to selection changes
            foreach (var item in _selectionItems)
            {
                item.PropertyChanged += (s, e) => UpdateSelectionSummary();
            }
        }

        /// <summary>
        /// Returns the quantity stored for this strategy, or 1 when the dictionary is missing or
        /// has no entry. For example, a strategy never calculated before shows 1.
        /// </summary>
        private int GetSavedQuantity(Guid strategyId)
        {
            if (_session.Settings.PortfolioQuantities != null && 
                _session.Settings.PortfolioQuantities.TryGetValue(strategyId, out int quantity))
            {
                return quantity;
            }
            return 1;
        }

        /// <summary>
        /// Writes the quantity of every row into the session settings, whether included or not,
        /// creating the dictionary on first use, then marks the session as modified. It runs only
        /// after the checks in Calculate_Click pass, so rejected quantities are never stored.
        /// </summary>
        private void SaveQuantities()
        {
            if (_session.Settings.PortfolioQuantities == null)
            {
                _session.Settings.PortfolioQuantities = new Dictionary<Guid, int>();
            }

            foreach (var item in _selectionItems)
            {
                _session.Settings.PortfolioQuantities[item.StrategyId] = item.Quantity;
            }

            _session.MarkAsModified();
        }

        /// <summary>
        /// Gets backtest result for a strategy by running backtest with date filtering if needed.
        /// Uses cached market data if date range hasn't changed to avoid repeated WebAPI calls.
        /// </summary>
        private async System.Threading.Tasks.Task<BacktestResult> GetBacktestResultForStrategy(Models.Strategy strategy, DateTime? startDate = null, DateTime? endDate = null)
        {
            // Always run backtest to get results clipped to the requested date range
            try
            {
                // The definition is found through the string stored under StrategyKey in the
                // parameters. A missing key or a non-string value gives null, and the method then
                // returns null.
                var strategyKey = strategy.Parameters.TryGetValue("StrategyKey", out var keyObj) 
                    ? keyObj as string 
                    : null;
                    
                if (strategyKey == null)
                {
                    return null;
                }

                // Find the strategy definition
                var strategyDef = StrategyRegistry.AllStrategies
                    .FirstOrDefault(s => s.StrategyKey == strategyKey);
                    
                if (strategyDef == null)
                {
                    return null;
                }

                // Load market data based on date range
                List<BrivaNex.Models.MarketData> marketData;
                
                // Only a range with both ends set takes the WebAPI path with dates. If either
                // picker is empty, data comes from SymbolDataManager, which is given no dates.
                if (startDate.HasValue && endDate.HasValue)
                {
                    // Load from WebAPI (cached per date range)
                    marketData = await LoadDataFromWebAPI(strategy.GetSymbol(), startDate.Value, endDate.Value, strategy.GetCompressionMinutes());
                    if (marketData == null || marketData.Count == 0)
                    {
                        return null;
                    }
                }
                else
                {
                    // Fallback: use existing data source
                    marketData = SymbolDataManager.Instance.GetHistoricalData(
                        strategy.GetSymbol(),
                        strategy.GetCompressionMinutes(),
                        1000); // Load enough data
                    
                    if (marketData == null || marketData.Count == 0)
                    {
                        return null;
                    }
                }

                // Create strategy instance
                var strategyInstance = StrategyFactory.CreateStrategy(strategyDef, strategy.Parameters);
                if (strategyInstance == null)
                {
                    return null;
                }

                // Run backtest
                var engine = new BacktestEngine(strategyInstance, marketData, false);
                // The result is returned as the engine produces it; no further date filtering
                // happens in this method.
                var result = engine.RunWithResult();
                return result;
            }
            catch (Exception)
            {
                return null;
            }
        }
        
        /// <summary>
        /// Dates are kept to the day. For example, symbol ABC at 15 minutes gives ABC_15_ followed
        /// by both dates as yyyy-MM-dd, so requests for the same days at different times of day
        /// share one entry.
        /// </summary>
        private string GetCacheKey(string symbol, int compressionMinutes, DateTime startDate, DateTime endDate)
        {
            return $"{symbol}_{compressionMinutes}_{startDate:yyyy-MM-dd}_{endDate:yyyy-MM-dd}";
        }
        
        /// <summary>
        /// Loads market data from WebAPI for date range optimization.
        /// </summary>
        private async System.Threading.Tasks.Task<List<BrivaNex.Models.MarketData>> LoadDataFromWebAPI(
            string symbol, DateTime startDate, DateTime endDate, int compressionMinutes)
        {
            try
            {
                // Check cache first
                string cacheKey = GetCacheKey(symbol, compressionMinutes, startDate, endDate);
                // A hit returns the stored list itself, so every strategy with the same symbol,
                // timeframe and range shares one instance.
                if (_marketDataCache.TryGetValue(cacheKey, out var cachedData))
                {
                    return cachedData;
                }
                
                // Fetch 5m data from WebAPI
                var stockDataList = await Web5mMasterDataService.Instance.GetStockDataAsync(
                    symbol, startDate, endDate, "5");
                
                // An empty fetch returns a new empty list that is not cached, so the next call for
                // the same key fetches again.
                if (stockDataList == null || stockDataList.Count == 0)
                {
                    return new List<BrivaNex.Models.MarketData>();
                }
                
                // Convert to MarketData format
                var marketDataResult = Web5mDataConverter.ConvertToMarketData(stockDataList, symbol);
                if (marketDataResult == null || marketDataResult.Count == 0)
                {
                    return new List<BrivaNex.Models.MarketData>();
                }
                
                // Apply compression if needed
                List<BrivaNex.Models.MarketData> result;
                // Compression runs only for positive values other than 5. For example, 15 passes
                // the 5-minute bars to CompressMarketData with 15, while 0, 5 or a negative value
                // keeps them as fetched. If compression yields nothing, the uncompressed bars are
                // used instead.
                if (compressionMinutes > 0 && compressionMinutes != 5)
                {
                    var compressed = Services.StrategyDataBridge.Instance.CompressMarketData(marketDataResult, compressionMinutes);
                    if (compressed == null || compressed.Count == 0)
                    {
                        result = marketDataResult;
                    }
                    else
                    {
                        result = compressed;
                    }
                }
                else
                {
                    result = marketDataResult;
                }
                
                // Sort by DateTime
                result = result.OrderBy(d => d.DateTime).ToList();
                
                // Cache the result
                _marketDataCache[cacheKey] = result;
                
                return result;
            }
            catch (Exception)
            {
                // A failure gives an empty list and leaves the cache untouched;
                // GetBacktestResultForStrategy treats this the same as no data.
                return new List<BrivaNex.Models.MarketData>();
            }
        }

        /// <summary>
        /// Rows whose HasBacktest is false are left out of both the count and the TradeCount total,
        /// even when they are ticked.
        /// </summary>
        private void UpdateSelectionSummary()
        {
            // Count included strategies that have backtest results
            var selectedItems = _selectionItems.Where(i => i.IsIncluded && i.HasBacktest).ToList();
            
            SelectedCountText.Text = selectedItems.Count.ToString();
            TotalTradesText.Text = selectedItems.Sum(i => i.TradeCount).ToString();
        }

        /// <summary>
        /// Ticks only rows whose HasBacktest is true; all other rows keep their current state.
        /// </summary>
        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in _selectionItems)
            {
                // Only select items with backtest results
                if (item.HasBacktest)
                {
                    item.IsIncluded = true;
                }
            }
        }

        /// <summary>
        /// Unticks every row, whatever its HasBacktest value.
        /// </summary>
        private void DeselectAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in _selectionItems)
            {
                item.IsIncluded = false;
            }
        }

        /// <summary>
        /// This handler is async void and nothing awaits it, so its own try block is the only place
        /// errors from the awaited backtests are caught.
        /// </summary>
        private async void Calculate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Get selected items
                var selectedItems = _selectionItems.Where(i => i.IsIncluded).ToList();

                // This count takes all ticked rows, unlike the summary, which counts only rows
                // with HasBacktest set.
                if (!selectedItems.Any())
                {
                    MessageBox.Show("Please select at least one strategy to calculate portfolio performance.", 
                        "No Strategies Selected", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Check if quantities are valid
                var invalidQuantities = selectedItems.Where(i => i.Quantity <= 0).ToList();
                // A single included row with a quantity of zero or less stops the whole run before
                // anything is saved.
                if (invalidQuantities.Any())
                {
                    MessageBox.Show("All quantities must be greater than zero.", 
                        "Invalid Quantity", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Get date range from date pickers
                DateTime? startDate = StartDatePicker.SelectedDate;
                // Either picker may be empty. The order check below runs only when both are set,
                // and equal dates pass it.
                DateTime? endDate = EndDatePicker.SelectedDate;
                
                // Validate date range
                if (startDate.HasValue && endDate.HasValue && startDate.Value > endDate.Value)
                {
                    MessageBox.Show("Start date must be before or equal to end date.", 
                        "Invalid Date Range", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                
                // Clear cache if date range changed
                if (startDate != _cachedStartDate || endDate != _cachedEndDate)
                {
                    // Keys also contain the dates, so this clear only drops entries of the
                    // previous range, which keeps just one range in memory.
                    _marketDataCache.Clear();
                    _cachedStartDate = startDate;
                    _cachedEndDate = endDate;
                }

                // Save quantities
                SaveQuantities();

                // Store requested date range for display
                _requestedStartDate = startDate;
                _requestedEndDate = endDate;

                // Create backtest results with date filtering for each selected strategy
                var portfolioStrategies = new List<StrategyPortfolioData>();
                // Strategies are backtested one after another, and each await returns control to
                // the UI thread between runs. A row whose runtime strategy is no longer in the
                // registry is skipped. A null backtest result is still stored on the row,
                // replacing any earlier one, and passed on for ValidateStrategies to judge.
                foreach (var item in selectedItems)
                {
                    // Find the strategy
                    var strategy = RuntimeStrategyRegistry.Instance.GetStrategy(item.StrategyId, _session.SessionId);
                    if (strategy != null)
                    {
                        BacktestResult backtestResult = await GetBacktestResultForStrategy(strategy, startDate, endDate);
                        item.BacktestResult = backtestResult;
                        portfolioStrategies.Add(new StrategyPortfolioData
                        {
                            StrategyId = item.StrategyId,
                            StrategyName = item.StrategyName,
                            Symbol = item.Symbol,
                            Timeframe = item.Timeframe,
                            Quantity = item.Quantity,
                            BacktestResult = backtestResult
                        });
                    }
                }

                // Validate strategies
                var validation = PortfolioCalculator.ValidateStrategies(portfolioStrategies);
                // ValidateStrategies returns a pair: Item1 says whether calculation may go on, and
                // Item2 holds the message shown when it may not.
                if (!validation.Item1)
                {
                    MessageBox.Show(validation.Item2, "Validation Error", 
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Calculate portfolio metrics
                _currentResults = PortfolioCalculator.CalculatePortfolioMetrics(portfolioStrategies);

                // Display results
                DisplayResults();

                // Enable Results tab and switch to it
                ResultsTab.IsEnabled = true;
                // Index 1 is the results tab, and index 0, used by InitializeUI and
                // BackToSelection_Click, is the selection tab.
                MainTabControl.SelectedIndex = 1;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error calculating portfolio performance:\n{ex.Message}", 
                    "Calculation Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void DisplayResults()
        {
            // Does nothing until a calculation has succeeded, since every field below is read from
            // the last results.
            if (_currentResults == null) return;

            // Summary metrics
            MaxDrawdownText.Text = _currentResults.MaxDrawdownDisplay;
            NetProfitText.Text = _currentResults.CombinedNetProfitDisplay;
            PortfolioReturnText.Text = _currentResults.PortfolioReturnDisplay;
            TotalTradesResultText.Text = _currentResults.TotalTrades.ToString();
            WinRateText.Text = _currentResults.WinRateDisplay;
            ProfitFactorText.Text = _currentResults.ProfitFactorDisplay;
            StrategyCountText.Text = _currentResults.StrategyCount.ToString();
            
            // Date range: show requested range and actual trade dates if available
            string dateRangeInfo;
            // When at least one end was requested, the label shows the request beside the range of
            // actual trades, with Any for an empty end. For example, a start date alone gives that
            // date followed by "to Any".
            if (_requestedStartDate.HasValue || _requestedEndDate.HasValue)
            {
                string requestedRange = $"{(_requestedStartDate?.ToString("yyyy-MM-dd") ?? "Any")} to {(_requestedEndDate?.ToString("yyyy-MM-dd") ?? "Any")}";
                string actualRange = _currentResults.DateRangeDisplay;
                dateRangeInfo = $"Requested: {requestedRange}\nActual Trades: {actualRange}";
            }
            else
            {
                dateRangeInfo = _currentResults.DateRangeDisplay;
            }
            // With neither end requested, only the range of actual trades from the results is
            // shown.
            DateRangeText.Text = dateRangeInfo;

            // Set colors based on performance
            NetProfitText.Foreground = _currentResults.CombinedNetProfit >= 0 
                ? System.Windows.Media.Brushes.Green 
                : System.Windows.Media.Brushes.Red;

            // Strategy breakdown
            StrategyBreakdownGrid.ItemsSource = _currentResults.StrategyBreakdown;
        }

        private void BackToSelection_Click(object sender, RoutedEventArgs e)
        {
            MainTabControl.SelectedIndex = 0;
        }

        private void ExportSummary_Click(object sender, RoutedEventArgs e)
        {
            // Exporting needs a finished calculation, because the text comes from the last
            // results.
            if (_currentResults == null)
            {
                MessageBox.Show("No results to export. Please calculate portfolio performance first.", 
                    "No Results", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // The suggested file name carries the current date and time, so repeated exports
                // do not clash by default.
                var saveDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*",
                    FileName = $"Portfolio_Results_{DateTime.Now:yyyyMMdd_HHmmss}.txt",
                    Title = "Export Portfolio Summary"
                };

                // ShowDialog returns a nullable bool, so a cancelled dialog or a null result
                // writes nothing.
                if (saveDialog.ShowDialog() == true)
                {
                    var summary = _currentResults.GetTextSummary();
                    // Writes the whole summary, replacing a file that already exists at that path.
                    System.IO.File.WriteAllText(saveDialog.FileName, summary);
                    MessageBox.Show($"Portfolio summary exported successfully to:\n{saveDialog.FileName}", 
                        "Export Successful", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error exporting summary:\n{ex.Message}", 
                    "Export Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Cancel and Close both only close the window; quantities reach the session only through
        /// Calculate_Click.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void MainTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
