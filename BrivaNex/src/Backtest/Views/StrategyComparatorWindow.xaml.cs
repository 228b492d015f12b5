/*
 * Compares several trading strategies on one symbol. The user ticks strategies from the registry,
 * can edit their parameters, and picks a symbol and data source through the symbol selector; one
 * backtest then runs per strategy over a single shared load of market data. Selection, parameters
 * and loading options live in fields. The UI handlers update those fields, and LoadMarketDataAsync
 * and RunComparisonsAsync read them on a worker thread, reaching the UI only through
 * Dispatcher.Invoke. The results, sorted by total profit, feed six views built in code: a results
 * table, a colour-scaled performance matrix, equity curves, drawdown curves, a pooled portfolio
 * summary, and a radar chart with a composite-score ranking. Chart views keep their selector
 * buttons bound to the result list they were built from and swap their canvas in place when
 * another view is chosen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using BrivaNex.Common;
using BrivaNex.Models;
using BrivaNex.Services;
using WebDataProvider = BrivaNex.Services.WebDataProvider;

namespace BrivaNex.Backtest.Views
{
    /// <summary>
    /// Strategy Comparator Window - Compare multiple strategies on the same symbol
    /// Shows results, performance matrix, equity curves, drawdown curves, portfolio and visual analysis in one window
    /// </summary>
    public partial class StrategyComparatorWindow : Window
    {
        /// <summary>
        /// Full registry list, kept so the search box can refilter from it. PopulateStrategyList
        /// receives either this list or a subset of it.
        /// </summary>
        private List<StrategyDefinition> _allStrategies;
        /// <summary>
        /// Strategies currently ticked, in the order they were ticked, which is the order
        /// RunComparisonsAsync backtests them before sorting. The list survives list rebuilds, so
        /// strategies hidden by a search stay selected and still run.
        /// </summary>
        private List<StrategyDefinition> _selectedStrategies;
        /// <summary>
        /// Parameter sets per strategy, keyed by the StrategyDefinition instance. A set is filled
        /// with defaults the first time its strategy is listed and replaced wholesale by the
        /// configuration dialog's OK button. Entries are never removed, so edits persist across
        /// searches and repeated comparisons.
        /// </summary>
        private Dictionary<StrategyDefinition, Dictionary<string, object>> _strategyParameters;
        /// <summary>
        /// Symbol name. The TextChanged handler keeps it in step with the symbol text box, and
        /// Compare re-reads it from the box, trimmed, before loading.
        /// </summary>
        private string _selectedSymbol;
        /// <summary>
        /// Data source name. It has no input control of its own: only the two-argument constructor
        /// or a confirmed symbol selector sets it, and the Compare button stays disabled while it
        /// is blank.
        /// </summary>
        private string _selectedSource;
        /// <summary>
        /// Bars loaded by the most recent comparison run. The same list is handed to every
        /// strategy's backtest, and it is replaced on each run.
        /// </summary>
        private List<MarketData> _marketData;
        
        // Additional fields for proper file selection support
        private int _barCount = 1000; // Will be updated from SymbolSelectorWindow
        /// <summary>
        /// Loading options copied from the symbol selector dialog. Until that dialog is confirmed,
        /// the bar count stays at its initial 1000, compression is off and the loading mode holds
        /// the enum's default value. The two-argument constructor path therefore loads a plain
        /// bar-count window.
        /// </summary>
        private bool _compressionApplied = false;
        private int _compressionInterval = 0;
        private SymbolSelectorWindow.LoadingMode _loadingMode;
        /// <summary>
        /// Date-range display and loading happen only when DateRange mode is selected and both
        /// dates are set; otherwise the bar count applies.
        /// </summary>
        private DateTime? _startDate = null;
        private DateTime? _endDate = null;

        /// <summary>
        /// InitializeComponent must run first because every later step touches named controls. The
        /// collections are created before LoadStrategies because PopulateStrategyList reads
        /// _selectedStrategies and writes _strategyParameters while it builds the list.
        /// </summary>
        public StrategyComparatorWindow()
        {
            InitializeComponent();
            
            _selectedStrategies = new List<StrategyDefinition>();
            _strategyParameters = new Dictionary<StrategyDefinition, Dictionary<string, object>>();
            
            LoadStrategies();
            // SetupUI attaches the symbol TextChanged handler after the list is built. The handler
            // is therefore live before the two-argument constructor assigns the symbol text.
            SetupUI();
        }

        /// <summary>
        /// Initialize with pre-selected symbol and source
        /// </summary>
        public StrategyComparatorWindow(string symbol, string source) : this()
        {
            // The source is stored before the text box is set. Assigning SymbolTextBox.Text fires
            // the TextChanged handler, which runs UpdateCompareButtonState, and that check needs a
            // non-blank source to enable Compare.
            _selectedSymbol = symbol;
            _selectedSource = source;
            SymbolTextBox.Text = symbol;
            SourceDisplayText.Text = $"({source} timeframe)";
        }

        /// <summary>
        /// On every typed or programmatic text change, the handler stores the trimmed text as the
        /// symbol and re-evaluates whether Compare can be enabled.
        /// </summary>
        private void SetupUI()
        {
            // Update button state when controls change
            SymbolTextBox.TextChanged += (s, e) => 
            {
                _selectedSymbol = SymbolTextBox.Text.Trim();
                UpdateCompareButtonState();
            };
        }

        /// <summary>
        /// Takes a snapshot of the registry into _allStrategies and renders it. A failure while
        /// reading or rendering is reported in a message box instead of stopping the window from
        /// opening.
        /// </summary>
        private void LoadStrategies()
        {
            try
            {
                _allStrategies = StrategyRegistry.AllStrategies.ToList();
                PopulateStrategyList(_allStrategies);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading strategies: {ex.Message}", "Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Rebuilds the checkbox list from scratch for the given strategies. They are grouped by
        /// StrategyType (null becomes "Other"), groups are sorted by name, and strategies are
        /// sorted by DisplayName inside each group. Each row is a horizontal StackPanel holding a
        /// checkbox and a configuration button, both tagged with the StrategyDefinition so the
        /// handlers can recover it.
        /// </summary>
        private void PopulateStrategyList(List<StrategyDefinition> strategies)
        {
            StrategyListPanel.Children.Clear();

            // Group strategies by type for better organization
            var groupedStrategies = strategies.GroupBy(s => s.StrategyType ?? "Other")
                                             .OrderBy(g => g.Key);

            // Group header TextBlocks sit directly in StrategyListPanel beside the row
            // StackPanels. The select-all handlers walk only StackPanels, so headers must not
            // become StackPanels.
            foreach (var group in groupedStrategies)
            {
                // Add group header
                var groupHeader = new TextBlock
                {
                    Text = group.Key,
                    FontWeight = FontWeights.Bold,
                    FontSize = 13,
                    Margin = new Thickness(0, 10, 0, 5),
                    Foreground = Brushes.DarkBlue
                };
                StrategyListPanel.Children.Add(groupHeader);

                // Add strategies in this group
                foreach (var strategy in group.OrderBy(s => s.DisplayName))
                {
                    var strategyPanel = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Margin = new Thickness(15, 2, 0, 2)
                    };

                    // IsChecked is set in the initializer, before the Checked and Unchecked
                    // handlers are attached. Rebuilding the list after a search therefore restores
                    // ticks without firing the handlers or altering _selectedStrategies.
                    var checkBox = new CheckBox
                    {
                        Content = strategy.DisplayName,
                        Tag = strategy,
                        IsChecked = _selectedStrategies.Contains(strategy),
                        FontSize = 12,
                        VerticalAlignment = VerticalAlignment.Center,
                        Width = 200
                    };
                    checkBox.Checked += StrategyCheckBox_Checked;
                    checkBox.Unchecked += StrategyCheckBox_Unchecked;

                    // The gear button carries the same strategy in its Tag, so a strategy's
                    // parameters can be edited whether or not it is ticked.
                    var configButton = new Button
                    {
                        Content = "⚙",
                        Tag = strategy,
                        Width = 25,
                        Height = 20,
                        FontSize = 12,
                        Margin = new Thickness(5, 0, 0, 0),
                        ToolTip = "Configure parameters",
                        Background = Brushes.LightGray,
                        BorderThickness = new Thickness(1)
                    };
                    configButton.Click += ConfigureStrategyButton_Click;

                    strategyPanel.Children.Add(checkBox);
                    strategyPanel.Children.Add(configButton);
                    // Right after each row is added, default parameters are seeded only for
                    // strategies not yet in the dictionary. Values edited in the dialog therefore
                    // survive a search-driven rebuild.
                    StrategyListPanel.Children.Add(strategyPanel);

                    // Initialize default parameters
                    if (!_strategyParameters.ContainsKey(strategy))
                        _strategyParameters[strategy] = GetDefaultParameterValues(strategy);
                }
            }
            
            // The count covers every selected strategy, including strategies hidden by the current
            // search filter.
            UpdateSelectedCount();
        }

        /// <summary>
        /// Recovers the strategy from the checkbox Tag. The Contains guard stops a strategy from
        /// being listed twice. The selected count and the Compare enablement are refreshed after
        /// every toggle.
        /// </summary>
        private void StrategyCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            var checkBox = sender as CheckBox;
            var strategy = checkBox.Tag as StrategyDefinition;
            
            if (strategy != null && !_selectedStrategies.Contains(strategy))
            {
                _selectedStrategies.Add(strategy);
            }
            
            UpdateSelectedCount();
            UpdateCompareButtonState();
        }

        /// <summary>
        /// Mirror of the Checked handler. Removal is skipped when the strategy is not in the
        /// selected list.
        /// </summary>
        private void StrategyCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            var checkBox = sender as CheckBox;
            var strategy = checkBox.Tag as StrategyDefinition;
            
            if (strategy != null && _selectedStrategies.Contains(strategy))
            {
                _selectedStrategies.Remove(strategy);
            }
            
            UpdateSelectedCount();
            UpdateCompareButtonState();
        }

        private void UpdateSelectedCount()
        {
            SelectedCountText.Text = $"({_selectedStrategies.Count} selected)";
        }

        /// <summary>
        /// Compare is enabled only when the symbol box has non-whitespace text, at least one
        /// strategy is ticked and a source is known. For example, a typed symbol with three ticked
        /// strategies still leaves the button disabled if no source has come from the constructor
        /// or the selector.
        /// </summary>
        private void UpdateCompareButtonState()
        {
            bool canCompare = !string.IsNullOrWhiteSpace(SymbolTextBox.Text) && 
                             _selectedStrategies.Count > 0 && 
                             !string.IsNullOrWhiteSpace(_selectedSource);
            
            CompareButton.IsEnabled = canCompare;
        }

        /// <summary>
        /// Ticks every checkbox currently in the list by walking only the StackPanel rows. Each
        /// IsChecked change raises the per-strategy Checked handler, which updates
        /// _selectedStrategies. Only strategies visible under the current search are affected.
        /// </summary>
        private void SelectAllCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            foreach (StackPanel panel in StrategyListPanel.Children.OfType<StackPanel>())
            {
                foreach (CheckBox checkBox in panel.Children.OfType<CheckBox>())
                {
                    checkBox.IsChecked = true;
                }
            }
        }

        /// <summary>
        /// Unticks the visible rows the same way. Strategies hidden by a search keep their
        /// selection.
        /// </summary>
        private void SelectAllCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            foreach (StackPanel panel in StrategyListPanel.Children.OfType<StackPanel>())
            {
                foreach (CheckBox checkBox in panel.Children.OfType<CheckBox>())
                {
                    checkBox.IsChecked = false;
                }
            }
        }

        /// <summary>
        /// Case-insensitive substring match on DisplayName or StrategyType, done by lower-casing
        /// both sides. A blank or whitespace-only query restores the full list. Typing "trend"
        /// keeps strategies whose name or type contains that text in any casing.
        /// </summary>
        private void StrategySearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            string searchText = StrategySearchBox.Text.ToLower();
            
            if (string.IsNullOrWhiteSpace(searchText))
            {
                PopulateStrategyList(_allStrategies);
                return;
            }
            
            var filteredStrategies = _allStrategies.Where(s =>
                s.DisplayName.ToLower().Contains(searchText) ||
                (s.StrategyType?.ToLower().Contains(searchText) == true)
            ).ToList();
            
            PopulateStrategyList(filteredStrategies);
        }

        /// <summary>
        /// Shows the symbol selector modally. Only when it reports success through
        /// CustomDialogResult are its loading options copied into the fields that
        /// LoadMarketDataAsync reads later. The options are copied even when no file path comes
        /// back, but the symbol, source and displays are refreshed only when a path is present.
        /// </summary>
        private void SelectSymbolButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var selectorWindow = new SymbolSelectorWindow();
                selectorWindow.Owner = this;

                // ShowDialog blocks until the selector closes. Success is read from the selector's
                // CustomDialogResult property, not from the value ShowDialog returns.
                selectorWindow.ShowDialog();

                if (selectorWindow.CustomDialogResult == true)
                {
                    string filePath = selectorWindow.SelectedFilePath;
                    string source = selectorWindow.SelectedSource;
                    _barCount = selectorWindow.RequestedBarCount;
                    _compressionApplied = selectorWindow.ApplyCompression;
                    _compressionInterval = selectorWindow.CompressionInterval;
                    _loadingMode = selectorWindow.SelectedLoadingMode;
                    _startDate = selectorWindow.StartDate;
                    _endDate = selectorWindow.EndDate;

                    // Extract symbol name from file path
                    if (!string.IsNullOrEmpty(filePath))
                    {
                        string symbol;
                        // Symbol extraction depends on the path form. WebEOD paths go through the
                        // converter. The "Web30m:" and "Web5m:" prefixes are stripped, so
                        // "Web5m:ABC" becomes "ABC". Anything else is treated as a file whose name
                        // without extension is the symbol, so "data/ABC.csv" gives "ABC".
                        if (WebDataProvider.WebEODDataConverter.IsWebEODPath(filePath))
                        {
                            symbol = WebDataProvider.WebEODDataConverter.ExtractSymbolFromWebEODPath(filePath);
                        }
                        else if (filePath.StartsWith("Web30m:"))
                        {
                            symbol = filePath.Substring("Web30m:".Length);
                        }
                        else if (filePath.StartsWith("Web5m:"))
                        {
                            symbol = filePath.Substring("Web5m:".Length);
                        }
                        else
                        {
                            symbol = System.IO.Path.GetFileNameWithoutExtension(filePath);
                        }

                        // Update UI elements
                        SymbolTextBox.Text = symbol;
                        // Setting the text box above already fired TextChanged and evaluated the
                        // Compare button while the old source was still stored. The explicit
                        // UpdateCompareButtonState at the end re-checks with the new source.
                        _selectedSymbol = symbol;
                        _selectedSource = source;

                        // Update bar count display
                        if (_loadingMode == SymbolSelectorWindow.LoadingMode.DateRange && _startDate.HasValue && _endDate.HasValue)
                        {
                            // In date-range mode, the bar-count box shows the two dates as text
                            // instead of a number.
                            BarCountTextBox.Text = $"{_startDate.Value:yyyy-MM-dd} to {_endDate.Value:yyyy-MM-dd}";
                        }
                        else
                        {
                            BarCountTextBox.Text = _barCount.ToString();
                        }

                        // Update compression display
                        CompressionCheckBox.IsChecked = _compressionApplied;
                        if (_compressionApplied)
                        {
                            // The mapping below ties each compression interval to a fixed index
                            // among the compression combo box items. 0 is original data, 5, 15, 30
                            // and 60 minutes are indices 1 to 4, and the Daily, Weekly and Monthly
                            // constants are 5 to 7. Any other interval falls back to index 0, so
                            // reordering the combo items means changing these indices.
                            CompressionComboBox.IsEnabled = true;
                            
                            // Update compression dropdown to show the selected interval
                            CompressionComboBox.SelectedIndex = _compressionInterval switch
                            {
                                0 => 0,    // Original data
                                5 => 1,    // 5min
                                15 => 2,   // 15min
                                30 => 3,   // 30min
                                60 => 4,   // 1hour
                                Compression.Daily => 5,   // Daily
                                Compression.Weekly => 6,   // Weekly
                                Compression.Monthly => 7,   // Monthly
                                _ => 0     // Default to original
                            };
                        }
                        else
                        {
                            // Without compression, the combo is disabled and reset to the
                            // original-data entry.
                            CompressionComboBox.IsEnabled = false;
                            CompressionComboBox.SelectedIndex = 0; // Original
                        }

                        // Update source display with more detailed information
                        string compressionText = _compressionApplied ? $", {_compressionInterval switch 
                        {
                            > 0 => $"{_compressionInterval}min",
                            Compression.Daily => "Daily",
                            Compression.Weekly => "Weekly", 
                            _ => "Monthly"
                        }}" : "";
                        
                        // The source label appends a compression suffix. Positive intervals show
                        // as minutes, so 15 gives ", 15min". The Daily and Weekly constants show
                        // by name, any other value is labelled Monthly, and the suffix is empty
                        // when compression is off. Date-range mode then shows the dates, otherwise
                        // the bar count, for example "(source, 1000 bars, 15min)".
                        if (_loadingMode == SymbolSelectorWindow.LoadingMode.DateRange && _startDate.HasValue && _endDate.HasValue)
                        {
                            SourceDisplayText.Text = $"({source}, {_startDate.Value:yyyy-MM-dd} to {_endDate.Value:yyyy-MM-dd}{compressionText})";
                        }
                        else
                        {
                            SourceDisplayText.Text = $"({source}, {_barCount} bars{compressionText})";
                        }

                        // Update compare button state
                        UpdateCompareButtonState();
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception from the dialog or from reading its results is reported here.
                // Fields already copied before the failure keep their new values.
                MessageBox.Show($"Error selecting symbol: {ex.Message}", "Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// As an async void event handler, any exception escaping it would have no caller to
        /// observe it, so load and backtest failures are all caught in this method. The symbol is
        /// re-read from the text box so edits typed after a selection are used. The finally block
        /// re-enables Compare and hides the progress bar on every exit, including the no-data early
        /// return.
        /// </summary>
        private async void CompareButton_Click(object sender, RoutedEventArgs e)
        {
            // These guards repeat part of the enablement rule. The source is checked only by
            // UpdateCompareButtonState.
            if (_selectedStrategies.Count == 0)
            {
                MessageBox.Show("Please select at least one strategy to compare.", "No Strategies Selected", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(SymbolTextBox.Text))
            {
                MessageBox.Show("Please enter or select a symbol.", "No Symbol Selected", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // Compare stays disabled for the whole run, so a second click cannot start another
                // load and run while this one is in progress.
                CompareButton.IsEnabled = false;
                ProgressBar.Visibility = Visibility.Visible;
                StatusText.Text = "Loading market data...";

                // Use the symbol currently entered in the text box
                _selectedSymbol = SymbolTextBox.Text.Trim();

                // Load market data
                await LoadMarketDataAsync();
                
                // LoadMarketDataAsync throws when services, paths or files are missing. This
                // branch mainly covers a load that succeeded but returned zero bars.
                if (_marketData == null || _marketData.Count == 0)
                {
                    MessageBox.Show($"No market data found for {_selectedSymbol} in {_selectedSource} timeframe.", 
                        "No Data", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                StatusText.Text = "Running strategy comparisons...";

                // Run comparisons using the backtest infrastructure
                await RunComparisonsAsync();

                StatusText.Text = "Comparison completed successfully";
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error during comparison: {ex.Message}", "Comparison Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
                StatusText.Text = "Error occurred during comparison";
            }
            finally
            {
                CompareButton.IsEnabled = true;
                ProgressBar.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Runs the whole load on a thread-pool thread and touches the UI only through
        /// Dispatcher.Invoke. Services come from ServiceLocator, and a missing one is an error. The
        /// path resolved for the symbol and source decides whether a file must exist: web-backed
        /// paths (WebEOD, "Web30m:", "Web5m:") skip the File.Exists check. Any failure is rethrown
        /// with a "Failed to load market data:" prefix that carries the original message, and
        /// CompareButton_Click shows it.
        /// </summary>
        private async Task LoadMarketDataAsync()
        {
            await Task.Run(() =>
            {
                try
                {
                    // Update UI on main thread
                    Dispatcher.Invoke(() => StatusText.Text = "Loading market data...");
                    
                    // Get services from ServiceLocator (same approach as BacktestWindow)
                    var dataService = ServiceLocator.GetService<BrivaNex.Services.IDataService>();
                    var dataPathHelper = ServiceLocator.GetService<BrivaNex.Interfaces.IDataPathHelper>();
                    
                    // Each missing dependency throws here. The surrounding catch turns it into the
                    // "Failed to load market data" message.
                    if (dataService == null)
                        throw new Exception("Data service not available");
                        
                    if (dataPathHelper == null)
                        throw new Exception("Data path helper not available");
                    
                    // Get the file path for the selected symbol using data path helper (same as BacktestWindow)
                    var filePath = dataPathHelper.GetFilePathForSymbol(_selectedSymbol, _selectedSource);
                    
                    if (string.IsNullOrEmpty(filePath))
                    {
                        throw new Exception($"No data path available for {_selectedSymbol} in {_selectedSource} source");
                    }
                    
                    bool isWebDataPath = WebDataProvider.WebEODDataConverter.IsWebEODPath(filePath) || 
                                       filePath.StartsWith("Web30m:") || 
                                       filePath.StartsWith("Web5m:");
                    
                    if (!isWebDataPath && !File.Exists(filePath))
                    {
                        throw new Exception($"Market data file not found: {filePath}");
                    }
                    
                    // Get the market data loader from ServiceLocator
                    var loader = ServiceLocator.GetService<BrivaNex.Interfaces.IMarketDataLoader>();
                    if (loader == null)
                        throw new Exception("Market data loader not available");
                    
                    // Check if we should use date range instead of bar count
                    if (_loadingMode == SymbolSelectorWindow.LoadingMode.DateRange && _startDate.HasValue && _endDate.HasValue)
                    {
                        // Date-range mode loads by symbol, source and dates through a new
                        // MarketDataService and does not use the resolved file path or the loader,
                        // though both must still be available earlier in this method. Otherwise
                        // the loader reads from the resolved path with _barCount passed as the bar
                        // count.
                        var marketDataService = new MarketDataService();
                        _marketData = marketDataService.LoadDataByDateRange(_selectedSymbol, _selectedSource, _startDate.Value, _endDate.Value).ToList();
                    }
                    else
                    {
                        _marketData = loader.ReadMarketData(filePath, _barCount).ToList();
                    }
                    
                    // Apply compression if needed (same as BacktestWindow)
                    if (_compressionApplied && _compressionInterval != 0 && _marketData.Count > 0)
                    {
                        // Compression runs after loading, and only when it is enabled, the
                        // interval is non-zero and there is data. The compressed list replaces
                        // _marketData, so every strategy sees the same compressed bars.
                        var marketDataService = new MarketDataService();
                        _marketData = marketDataService.ApplyCompression(_marketData, _compressionInterval);
                    }
                    
                    // Update UI with success message
                    Dispatcher.Invoke(() => StatusText.Text = $"Loaded {_marketData.Count} bars for {_selectedSymbol}");
                }
                catch (Exception ex)
                {
                    throw new Exception($"Failed to load market data: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Backtests each selected strategy in turn on a worker thread, all against the same
        /// _marketData, symbol and source. A strategy whose run throws or returns null is left out
        /// of the results, so the views may list fewer strategies than were ticked. Results are
        /// sorted by TotalProfitInQuote, highest first, and all six views are rebuilt in one
        /// Dispatcher.Invoke, so every view receives the same ordered list.
        /// </summary>
        private async Task RunComparisonsAsync()
        {
            // Created outside Task.Run. The worker adds to it and later reassigns it to the sorted
            // copy that the views receive.
            var results = new List<StrategyComparisonResult>();

            await Task.Run(() =>
            {
                try
                {
                    // The worker changes controls only through Dispatcher.Invoke, because WPF
                    // controls accessed from another thread throw.
                    Dispatcher.Invoke(() => StatusText.Text = "Running strategy comparisons...");

                    // Run backtest for each selected strategy
                    int completedCount = 0;
                    int totalStrategies = _selectedStrategies.Count;

                    foreach (var strategy in _selectedStrategies)
                    {
                        try
                        {
                            // Update UI with current strategy being processed
                            Dispatcher.Invoke(() =>
                            {
                                // Dispatcher.Invoke blocks until the UI thread has run this
                                // lambda, so completedCount here is the count before the current
                                // strategy. With three strategies, the bar shows 0, 33.3 and 66.7
                                // percent. It is not set to 100 after the last one; the bar is
                                // hidden when the run ends.
                                StatusText.Text = $"Testing {strategy.DisplayName} ({completedCount + 1}/{totalStrategies})";
                                ProgressBar.Value = (double)completedCount / totalStrategies * 100;
                            });

                            // Get parameters for this strategy
                            var parameters = _strategyParameters.ContainsKey(strategy)
                                ? _strategyParameters[strategy]
                                : GetDefaultParameterValues(strategy);

                            // Run the backtest using BacktestRunner
                            var backtestResult = BacktestRunner.RunStrategy(
                                null, // symbol object not needed now
                                _selectedSymbol, // symbol string for signature
                                _selectedSource, // source 
                                strategy,        // strategy definition
                                parameters,      // parameters
                                _marketData      // market data
                            );

                            // Only non-null results are kept. Each is wrapped with its strategy,
                            // symbol and source so the views can label it.
                            if (backtestResult != null)
                            {
                                var comparisonResult = new StrategyComparisonResult
                                {
                                    Strategy = strategy,
                                    BacktestResult = backtestResult,
                                    Symbol = _selectedSymbol,
                                    Source = _selectedSource
                                };
                                
                                results.Add(comparisonResult);
                            }

                            // completedCount advances whether the run succeeded, returned null or
                            // threw (in the catch below), so the progress text stays in step with
                            // the loop.
                            completedCount++;
                        }
                        catch (Exception)
                        {
                            // Continue with other strategies even if one fails
                            completedCount++;
                        }
                    }

                    // Sort results by total P&L
                    results = results.OrderByDescending(r => r.BacktestResult.TotalProfitInQuote).ToList();

                    // Display results on UI thread
                    Dispatcher.Invoke(() =>
                    {
                        // The views rely on the list being sorted best profit first. For example,
                        // the results summary names results.First() as the best performer.
                        DisplayResults(results);
                        // Update the Performance Matrix
                        DisplayPerformanceMatrix(results);
                        // Update the Equity Curves
                        DisplayEquityCurves(results);
                        // Update the Drawdown Curves
                        DisplayDrawdownCurves(results);
                        // Update the Portfolio Analysis
                        DisplayPortfolioAnalysis(results);
                        // Update the Visual Analysis
                        DisplayVisualAnalysis(results);
                    });
                }
                catch (Exception ex)
                {
                    // Failures outside the per-strategy try, such as while sorting or building
                    // views, are rewrapped with a "Failed to run comparisons:" prefix and surface
                    // in CompareButton_Click.
                    throw new Exception($"Failed to run comparisons: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Builds a parameter set from the strategy definition. Each parameter takes its
        /// DefaultValue when present, otherwise the Min of its OptimizationRange, and a parameter
        /// with neither is omitted. A strategy without a Parameters list gets an empty dictionary.
        /// </summary>
        private Dictionary<string, object> GetDefaultParameterValues(StrategyDefinition strategy)
        {
            var parameters = new Dictionary<string, object>();
            
            if (strategy.Parameters != null)
            {
                foreach (var param in strategy.Parameters)
                {
                    // Use default value if available
                    if (param.DefaultValue != null)
                    {
                        parameters[param.Name] = param.DefaultValue;
                    }
                    // Otherwise use first value from optimization range
                    else if (param.OptimizationRange != null)
                    {
                        parameters[param.Name] = param.OptimizationRange.Min;
                    }
                }
            }
            
            return parameters;
        }

        /// <summary>
        /// Rebuilds the results tab as a header, a nine-column grid with one row per result in the
        /// given order, and a summary line. Long and short P&amp;L are summed here from SpotTrades
        /// by PositionType. Total, win rate, trade count, profit factor and SQN come straight from
        /// the backtest result.
        /// </summary>
        private void DisplayResults(List<StrategyComparisonResult> results)
        {
            ResultsPanel.Children.Clear();

            // An empty list, for example when every backtest failed or returned null, gets a
            // message instead of the table. The early return also keeps First() below from running
            // on an empty list.
            if (results.Count == 0)
            {
                var noResultsText = new TextBlock
                {
                    Text = "No results generated. Please check strategy parameters and market data.",
                    FontSize = 14,
                    Foreground = Brushes.Orange,
                    Margin = new Thickness(20),
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                ResultsPanel.Children.Add(noResultsText);
                return;
            }

            // Results header
            var headerText = new TextBlock
            {
                Text = $"Strategy Comparison Results for {_selectedSymbol} ({_selectedSource})",
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 20),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            ResultsPanel.Children.Add(headerText);

            // Create results table
            var tablePanel = new Grid();
            tablePanel.Margin = new Thickness(0, 0, 0, 20);

            // Define columns
            tablePanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) }); // Strategy Name
            // Fixed pixel widths, one per column. The nine columns must match the nine cells that
            // the header and every data row supply.
            tablePanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });  // Total P&L
            tablePanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });  // Long P&L
            tablePanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });  // Short P&L
            tablePanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });  // Win Rate
            tablePanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });  // Trades
            tablePanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });  // Profit Factor
            tablePanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });  // Max DD
            tablePanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });  // SQN

            // Add headers
            AddTableRow(tablePanel, 0, new[] { "Strategy", "Total", "Long", "Short", "Win%", "Trades", "PF", "Max DD", "SQN" }, true);

            // Add data rows
            for (int i = 0; i < results.Count; i++)
            {
                var result = results[i];
                var backtest = result.BacktestResult;
                
                // SpotTrades may be null. The fallback yields empty lists, and a null ProfitLoss
                // counts as 0 in the sums.
                var longTrades = backtest.SpotTrades?.Where(t => t.PositionType == PositionType.Long).ToList() ?? new List<Trade>();
                var shortTrades = backtest.SpotTrades?.Where(t => t.PositionType == PositionType.Short).ToList() ?? new List<Trade>();
                
                var longProfit = longTrades.Sum(t => t.ProfitLoss ?? 0);
                var shortProfit = shortTrades.Sum(t => t.ProfitLoss ?? 0);
                
                // Calculate max drawdown
                var maxDrawdown = CalculateMaxDrawdownPoints(backtest.SpotTrades);
                
                // Money and drawdown show without decimals (1234.56 shows as 1235), win rate to
                // one decimal with a percent sign, and profit factor and SQN to two decimals. Max
                // DD comes from CalculateMaxDrawdownPoints on closed-trade P&L, not from the
                // backtest result.
                var rowData = new[]
                {
                    result.Strategy.DisplayName,
                    $"{backtest.TotalProfitInQuote:F0}",
                    $"{longProfit:F0}",
                    $"{shortProfit:F0}",
                    $"{backtest.WinRate:F1}%",
                    $"{backtest.TotalTrades}",
                    $"{backtest.ProfitFactor:F2}",
                    $"{maxDrawdown:F0}",
                    $"{backtest.SQN:F2}"
                };
                
                // The row index is i + 1 because row 0 holds the headers.
                AddTableRow(tablePanel, i + 1, rowData, false);
            }

            ResultsPanel.Children.Add(tablePanel);

            // Add summary
            var summaryText = new TextBlock
            {
                Text = $"Compared {results.Count} strategies. Best performer: {results.First().Strategy.DisplayName} " +
                       $"with {results.First().BacktestResult.TotalProfitInQuote:F2} profit.",
                FontSize = 12,
                Foreground = Brushes.DarkGreen,
                Margin = new Thickness(0, 10, 0, 0),
                TextWrapping = TextWrapping.Wrap
            };
            ResultsPanel.Children.Add(summaryText);
        }

        /// <summary>
        /// Appends a RowDefinition on every call. Callers must therefore pass row numbers in
        /// sequence from 0, header first, so each row number has its definition. Header cells are
        /// bold, larger and on a grey background.
        /// </summary>
        private void AddTableRow(Grid grid, int row, string[] cells, bool isHeader)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            for (int col = 0; col < cells.Length; col++)
            {
                var cell = new TextBlock
                {
                    Text = cells[col],
                    Margin = new Thickness(5),
                    VerticalAlignment = VerticalAlignment.Center,
                    FontWeight = isHeader ? FontWeights.Bold : FontWeights.Normal,
                    FontSize = isHeader ? 14 : 12
                };

                if (isHeader)
                {
                    cell.Background = Brushes.LightGray;
                }

                Grid.SetRow(cell, row);
                Grid.SetColumn(cell, col);
                grid.Children.Add(cell);
            }
        }

        /// <summary>
        /// Opens a modal dialog built in code, with one text box per declared parameter, pre-filled
        /// from the strategy's current set or its defaults. A strategy without parameters gets an
        /// information message instead.
        /// </summary>
        private void ConfigureStrategyButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var button = sender as Button;
                var strategy = button.Tag as StrategyDefinition;

                if (strategy == null || strategy.Parameters == null || strategy.Parameters.Count == 0)
                {
                    MessageBox.Show($"Strategy '{strategy?.DisplayName ?? "Unknown"}' has no configurable parameters.", 
                        "No Parameters", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Create parameter configuration window
                var configWindow = new Window
                {
                    Title = $"Configure {strategy.DisplayName}",
                    Width = 400,
                    Height = 300,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = this
                };

                var panel = new StackPanel { Margin = new Thickness(20) };
                
                var titleText = new TextBlock
                {
                    Text = $"Configure Parameters for {strategy.DisplayName}",
                    FontSize = 16,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, 0, 0, 20)
                };
                panel.Children.Add(titleText);

                // Create parameter input controls
                var paramControls = new Dictionary<string, TextBox>();
                // Pre-filled values use ToString on each stored object, so a double stored by an
                // earlier OK shows as its text. A parameter missing from the set shows as an empty
                // box.
                var currentParams = _strategyParameters.ContainsKey(strategy)
                    ? _strategyParameters[strategy]
                    : GetDefaultParameterValues(strategy);

                foreach (var param in strategy.Parameters)
                {
                    var paramPanel = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Margin = new Thickness(0, 5, 0, 5)
                    };

                    var label = new TextBlock
                    {
                        Text = $"{param.Name}:",
                        Width = 120,
                        VerticalAlignment = VerticalAlignment.Center
                    };

                    var textBox = new TextBox
                    {
                        Width = 100,
                        Height = 25,
                        Text = currentParams.ContainsKey(param.Name) 
                            ? currentParams[param.Name].ToString() 
                            : "",
                        Margin = new Thickness(10, 0, 0, 0)
                    };

                    // Text boxes are keyed by parameter name, so OK reads back exactly one value
                    // per declared parameter.
                    paramControls[param.Name] = textBox;
                    paramPanel.Children.Add(label);
                    paramPanel.Children.Add(textBox);
                    panel.Children.Add(paramPanel);
                }

                // OK/Cancel buttons
                var buttonPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 20, 0, 0)
                };

                var okButton = new Button
                {
                    Content = "OK",
                    Width = 80,
                    Height = 30,
                    Margin = new Thickness(0, 0, 10, 0)
                };

                var cancelButton = new Button
                {
                    Content = "Cancel",
                    Width = 80,
                    Height = 30
                };

                // OK replaces the strategy's whole parameter set. Each box is parsed with
                // double.TryParse under the current culture and stored as a double when it parses;
                // otherwise the raw string is kept, so an empty box stores an empty string. An
                // integer default of 14 therefore comes back as the double 14 after OK.
                okButton.Click += (s, args) =>
                {
                    try
                    {
                        // Save parameter values
                        var newParams = new Dictionary<string, object>();
                        foreach (var kvp in paramControls)
                        {
                            // Parse the value - try double first, then keep as string
                            if (double.TryParse(kvp.Value.Text, out double doubleValue))
                            {
                                newParams[kvp.Key] = doubleValue;
                            }
                            else
                            {
                                newParams[kvp.Key] = kvp.Value.Text;
                            }
                        }
                        
                        _strategyParameters[strategy] = newParams;
                        
                        configWindow.DialogResult = true;
                        configWindow.Close();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Error saving parameters: {ex.Message}", "Error", 
                            MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                };

                // Cancel closes the dialog without touching _strategyParameters, so the previous
                // values stay in force.
                cancelButton.Click += (s, args) =>
                {
                    configWindow.DialogResult = false;
                    configWindow.Close();
                };

                buttonPanel.Children.Add(okButton);
                buttonPanel.Children.Add(cancelButton);
                panel.Children.Add(buttonPanel);

                configWindow.Content = panel;
                // ShowDialog blocks until OK or Cancel. Whatever set is stored afterwards is the
                // one the next comparison run uses.
                configWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error configuring strategy: {ex.Message}", "Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns the largest drop of cumulative closed-trade P&amp;L below its running peak, as a
        /// positive number. Trades without ProfitLoss are skipped, and the rest are taken in
        /// ExitTime order. The peak starts at 0, so early losses count: P&amp;L of +100, -150, +30
        /// gives cumulative 100, -50, -20, drawdowns 0, 150, 120, and a result of 150. Null or
        /// empty input gives 0.
        /// </summary>
        private double CalculateMaxDrawdownPoints(List<Trade> trades)
        {
            if (trades == null || trades.Count == 0) return 0;

            double cumulativePnL = 0;
            double peak = 0;
            double maxDrawdown = 0;
            
            foreach (var trade in trades.Where(t => t.ProfitLoss.HasValue).OrderBy(t => t.ExitTime))
            {
                cumulativePnL += trade.ProfitLoss.Value;
                
                if (cumulativePnL > peak)
                    peak = cumulativePnL;
                
                double drawdown = peak - cumulativePnL;
                if (drawdown > maxDrawdown)
                    maxDrawdown = drawdown;
            }
            
            return maxDrawdown;
        }

        /// <summary>
        /// Display performance comparison matrix with key metrics
        /// </summary>
        private void DisplayPerformanceMatrix(List<StrategyComparisonResult> results)
        {
            // Builds the performance matrix: six metrics per strategy, each cell coloured by where
            // its value sits between the lowest and highest value of that metric across all
            // results. Max DD is recomputed from trades for every range and every cell.
            HeatMapPanel.Children.Clear();

            if (results.Count == 0)
            {
                var noResultsText = new TextBlock
                {
                    Text = "No results available for performance matrix",
                    FontSize = 14,
                    Foreground = Brushes.Orange,
                    Margin = new Thickness(20),
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                HeatMapPanel.Children.Add(noResultsText);
                return;
            }

            // Performance Matrix header
            var headerText = new TextBlock
            {
                Text = $"Performance Matrix - {_selectedSymbol} ({_selectedSource})",
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 20),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            HeatMapPanel.Children.Add(headerText);

            // Define key metrics to display
            var metrics = new (string, Func<StrategyComparisonResult, double>, string)[]
            {
                ("Total Profit", (StrategyComparisonResult r) => r.BacktestResult.TotalProfitInQuote, "F0"),
                ("Win Rate %", (StrategyComparisonResult r) => r.BacktestResult.WinRate, "F1"),
                ("Profit Factor", (StrategyComparisonResult r) => r.BacktestResult.ProfitFactor, "F2"),
                ("Total Trades", (StrategyComparisonResult r) => (double)r.BacktestResult.TotalTrades, "F0"),
                ("Max DD", (StrategyComparisonResult r) => CalculateMaxDrawdownPoints(r.BacktestResult.SpotTrades), "F0"),
                ("SQN", (StrategyComparisonResult r) => r.BacktestResult.SQN, "F2")
            };
            
            // Create a simple table grid
            var tableGrid = new Grid();
            tableGrid.Margin = new Thickness(0, 0, 0, 20);
            
            // Define columns
            tableGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) }); // Strategy names
            // One 200-pixel name column plus one 120-pixel column per metric. The rows are
            // declared in advance (a header plus one per result), so AddHeatMapCell only places
            // cells.
            foreach (var metric in metrics)
            {
                tableGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) }); // Metrics
            }
            
            // Define rows
            tableGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Header
            foreach (var result in results)
            {
                tableGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Strategy rows
            }
            
            // Add header row
            AddHeatMapCell(tableGrid, 0, 0, "Strategy", true, Brushes.LightGray);
            for (int col = 0; col < metrics.Length; col++)
            {
                AddHeatMapCell(tableGrid, 0, col + 1, metrics[col].Item1, true, Brushes.LightGray);
            }
            
            // Pre-calculate min/max values for each metric for color scaling
            var metricRanges = metrics.Select(m => new {
                Metric = m.Item1,
                Min = results.Min(r => m.Item2(r)),
                Max = results.Max(r => m.Item2(r)),
                Format = m.Item3
            }).ToArray();
            
            // Add strategy rows
            for (int row = 0; row < results.Count; row++)
            {
                // Ranges are computed once over all results. For example, profits of -200, 300 and
                // 800 give Min -200 and Max 800, so 300 normalizes to 0.5.
                var result = results[row];
                int tableRow = row + 1;
                
                // Strategy name
                AddHeatMapCell(tableGrid, tableRow, 0, result.Strategy.DisplayName, false, Brushes.White);
                
                // Metric values
                for (int col = 0; col < metrics.Length; col++)
                {
                    var metrica = metrics[col];
                    var range = metricRanges[col];
                    double value = metrica.Item2(result);
                    string formattedValue = value.ToString(metrica.Item3);
                    
                    // Calculate color based on value (relative to range)
                    double normalizedValue = 0.5; // Default middle
                    // When every strategy has the same value, or there is only one result, the
                    // range is zero and the cell stays at 0.5, which paints yellow instead of
                    // dividing by zero.
                    if (range.Max != range.Min)
                    {
                        normalizedValue = (value - range.Min) / (range.Max - range.Min);
                    }
                    
                    // Special case for Max DD (lower is better)
                    if (metrica.Item1 == "Max DD")
                    {
                        // Inverted so the smallest drawdown scores 1 and shows green. The check is
                        // on the metric label, so renaming "Max DD" in the metric array would drop
                        // the inversion.
                        normalizedValue = 1.0 - normalizedValue;
                    }
                    
                    System.Windows.Media.Brush cellBrush;
                    // Two-segment ramp with blue fixed at 0. Below 0.5, red stays 255 and green
                    // rises, so 0.25 gives green 127, an orange. From 0.5 up, green stays 255 and
                    // red falls: 0.5 is yellow (255, 255, 0), 0.75 gives red 127 and 1.0 is pure
                    // green. The byte casts truncate fractions.
                    if (normalizedValue < 0.5)
                    {
                        // Red to yellow for values below 50%
                        int red = 255;
                        byte green = (byte)(255 * normalizedValue * 2); // 0 to 255
                        cellBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)red, green, 0));
                    }
                    else
                    {
                        // Yellow to green for values above 50%
                        byte red = (byte)(255 * (1.0 - normalizedValue) * 2); // 255 to 0
                        byte green = 255;
                        cellBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(red, green, 0));
                    }
                    
                    AddHeatMapCell(tableGrid, tableRow, col + 1, formattedValue, false, cellBrush);
                }
            }
            
            HeatMapPanel.Children.Add(tableGrid);
            
            // Add color legend
            var legendText = new TextBlock
            {
                Text = "Color Legend: 🔴 Low Performance → 🟡 Medium → 🟢 High Performance (Reversed for Max DD)",
                FontSize = 12,
                Foreground = Brushes.DarkGray,
                Margin = new Thickness(0, 10, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            HeatMapPanel.Children.Add(legendText);
        }

        /// <summary>
        /// Helper method to add performance matrix cells with color coding
        /// </summary>
        private void AddHeatMapCell(Grid grid, int row, int col, string content, bool isHeader, System.Windows.Media.Brush background)
        {
            // Each cell is a Border holding a TextBlock, so it gets a black outline and its own
            // background. Headers are centred and bold; values are right-aligned.
            var border = new Border
            {
                BorderBrush = Brushes.Black,
                BorderThickness = new Thickness(1),
                Background = background,
                Padding = new Thickness(8, 4, 8, 4)
            };

            var cell = new TextBlock
            {
                Text = content,
                FontWeight = isHeader ? FontWeights.Bold : FontWeights.Normal,
                FontSize = isHeader ? 12 : 11,
                HorizontalAlignment = isHeader ? HorizontalAlignment.Center : HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };

            border.Child = cell;
            Grid.SetRow(border, row);
            Grid.SetColumn(border, col);
            grid.Children.Add(border);
        }

        /// <summary>
        /// Builds the visual tab: a header, optional selection buttons, the radar chart, its colour
        /// legend and a ranking table. With more than five results, the chart and legend start with
        /// the top five by composite score and the buttons can switch them; the ranking table
        /// always covers every result. RefreshRadarChart finds the chart as a Canvas and the legend
        /// as a horizontal StackPanel among this panel's direct children, so adding another child
        /// of either kind here changes what gets replaced.
        /// </summary>
        private void DisplayVisualAnalysis(List<StrategyComparisonResult> results)
        {
            VisualAnalysisPanel.Children.Clear();

            if (results.Count == 0)
            {
                var noResultsText = new TextBlock
                {
                    Text = "No results available for visual analysis",
                    FontSize = 14,
                    Foreground = Brushes.Orange,
                    Margin = new Thickness(20),
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                VisualAnalysisPanel.Children.Add(noResultsText);
                return;
            }

            // Visual Analysis header
            var headerText = new TextBlock
            {
                Text = $"Multi-Dimensional Strategy Analysis - {_selectedSymbol} ({_selectedSource})",
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 15),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            VisualAnalysisPanel.Children.Add(headerText);

            // Strategy selection controls (if more than 5 strategies)
            List<StrategyComparisonResult> displayResults = results;
            // Selection controls are added only above five results. At five or fewer, the chart
            // shows every result and there is nothing to choose between.
            if (results.Count > 5)
            {
                var selectionControls = CreateStrategySelectionControls(results);
                VisualAnalysisPanel.Children.Add(selectionControls);
                
                // Default to top 5 by composite score
                displayResults = GetTopStrategiesByCompositeScore(results, 5);
            }

            // Create radar chart
            var radarChart = CreateRadarChart(displayResults);
            VisualAnalysisPanel.Children.Add(radarChart);

            // Add strategy legend for multiple strategies
            var strategyLegend = CreateStrategyLegend(displayResults);
            VisualAnalysisPanel.Children.Add(strategyLegend);

            // Create ranking table
            var rankingTable = CreateRankingAnalysis(results);
            VisualAnalysisPanel.Children.Add(rankingTable);
        }

        /// <summary>
        /// Draws a 400x400 radar chart centred at (200,200) with a 150-pixel radius, plotting each
        /// metric on a 0..1 scale along its axis. Axes are 60 degrees apart starting at 0, which
        /// points right; because canvas y grows downward, they run clockwise. Profit, trade count
        /// and drawdown are scaled relative to the results passed in, so a strategy's shape can
        /// change when a different subset is shown.
        /// </summary>
        private Canvas CreateRadarChart(List<StrategyComparisonResult> results)
        {
            // The metric table below uses fixed scales for some metrics. Win Rate is WinRate/100
            // without clamping. Profit Factor is divided by 3 and capped at 1, so PF 1.5 gives
            // 0.5. SQN maps -2..2 onto 0..1 with clamping, so SQN 1 gives 0.75. Low Drawdown is 1
            // minus the relative drawdown, so the smallest drawdown reaches the rim. The Min and
            // Max calls are re-evaluated inside each lambda call, so drawdowns are recomputed for
            // every plotted point.
            var canvas = new Canvas
            {
                Width = 400,
                Height = 400,
                Margin = new Thickness(20),
                Background = Brushes.White
            };

            // Calculate normalized metric values for each strategy
            var metrics = new[]
            {
                new { Name = "Profit", Angle = 0, GetValue = (Func<StrategyComparisonResult, double>)(r => NormalizeMetric(r.BacktestResult.TotalProfitInQuote, 
                    results.Min(x => x.BacktestResult.TotalProfitInQuote), results.Max(x => x.BacktestResult.TotalProfitInQuote))) },
                new { Name = "Win Rate", Angle = 60, GetValue = (Func<StrategyComparisonResult, double>)(r => r.BacktestResult.WinRate / 100.0) },
                new { Name = "Profit Factor", Angle = 120, GetValue = (Func<StrategyComparisonResult, double>)(r => Math.Min(r.BacktestResult.ProfitFactor / 3.0, 1.0)) },
                new { Name = "Trade Count", Angle = 180, GetValue = (Func<StrategyComparisonResult, double>)(r => NormalizeMetric(r.BacktestResult.TotalTrades, 
                    results.Min(x => x.BacktestResult.TotalTrades), results.Max(x => x.BacktestResult.TotalTrades))) },
                new { Name = "Low Drawdown", Angle = 240, GetValue = (Func<StrategyComparisonResult, double>)(r => 1.0 - NormalizeMetric(CalculateMaxDrawdownPoints(r.BacktestResult.SpotTrades), 
                    results.Min(x => CalculateMaxDrawdownPoints(x.BacktestResult.SpotTrades)), results.Max(x => CalculateMaxDrawdownPoints(x.BacktestResult.SpotTrades)))) },
                new { Name = "SQN", Angle = 300, GetValue = (Func<StrategyComparisonResult, double>)(r => Math.Max(0, Math.Min((r.BacktestResult.SQN + 2) / 4, 1.0))) }
            };

            // Draw radar circles (background)
            for (int i = 1; i <= 5; i++)
            {
                // Five reference rings with diameters 60, 120, 180, 240 and 300, i.e. radii at 20%
                // steps of the 150-pixel axis. Each is shifted by half its size so it centres on
                // (200,200).
                var circle = new Ellipse
                {
                    Width = 300 * i / 5,
                    Height = 300 * i / 5,
                    Stroke = Brushes.LightGray,
                    StrokeThickness = 1,
                    Fill = Brushes.Transparent
                };
                
                Canvas.SetLeft(circle, 200 - circle.Width / 2);
                Canvas.SetTop(circle, 200 - circle.Height / 2);
                canvas.Children.Add(circle);
            }

            // Draw radar axes and labels
            foreach (var metric in metrics)
            {
                // Each axis ends at radius 150, the distance a metric value of 1 reaches. Labels
                // sit at radius 170 and are moved left 30 and up 10 so the text sits roughly over
                // that point.
                double angleRad = metric.Angle * Math.PI / 180;
                
                // Draw axis line
                double x2 = 200 + 150 * Math.Cos(angleRad);
                double y2 = 200 + 150 * Math.Sin(angleRad);
                
                var axis = new Line
                {
                    X1 = 200,
                    Y1 = 200,
                    X2 = x2,
                    Y2 = y2,
                    Stroke = Brushes.Gray,
                    StrokeThickness = 1
                };
                canvas.Children.Add(axis);

                // Draw label
                double labelX = 200 + 170 * Math.Cos(angleRad);
                double labelY = 200 + 170 * Math.Sin(angleRad);
                
                var label = new TextBlock
                {
                    Text = metric.Name,
                    FontSize = 11,
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                
                Canvas.SetLeft(label, labelX - 30);
                Canvas.SetTop(label, labelY - 10);
                canvas.Children.Add(label);
            }

            // Draw strategy performance polygons
            var colors = new[] { Brushes.Red, Brushes.Blue, Brushes.Green, Brushes.Orange, Brushes.Purple, Brushes.Brown, Brushes.Pink, Brushes.Cyan };
            
            // Only the first eight results get a polygon, one per colour, in list order. Callers
            // pass at most five here, and the legend uses the same colour order, so colours match.
            for (int i = 0; i < Math.Min(results.Count, colors.Length); i++)
            {
                var result = results[i];
                var color = colors[i];
                
                var points = new System.Windows.Media.PointCollection();
                
                foreach (var metric in metrics)
                {
                    double value = metric.GetValue(result);
                    
                    double angleRad = metric.Angle * Math.PI / 180;
                    // A value v lands 150·v from the centre. For example, a win rate of 0.6 on the
                    // 60-degree axis plots at about (245, 277.9).
                    double x = 200 + 150 * value * Math.Cos(angleRad);
                    double y = 200 + 150 * value * Math.Sin(angleRad);
                    
                    points.Add(new System.Windows.Point(x, y));
                }
                
                // The fill is a new brush of the same colour at 10% opacity, so overlapping
                // polygons stay visible.
                var polygon = new Polygon
                {
                    Points = points,
                    Stroke = color,
                    StrokeThickness = 2,
                    Fill = new SolidColorBrush(color.Color) { Opacity = 0.1 }
                };
                
                canvas.Children.Add(polygon);
            }

            return canvas;
        }

        /// <summary>
        /// Min-max scaling that maps values inside the range to 0..1. Equal min and max gives 0.5,
        /// so a single result or identical values sit mid-scale instead of dividing by zero.
        /// </summary>
        private double NormalizeMetric(double value, double min, double max)
        {
            if (max == min) return 0.5;
            return (value - min) / (max - min);
        }

        /// <summary>
        /// Colour-to-name legend using the same colour order and eight-entry cap as the radar
        /// chart, so entry i matches polygon i.
        /// </summary>
        private StackPanel CreateStrategyLegend(List<StrategyComparisonResult> results)
        {
            var legendPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 20, 0, 20)
            };

            var colors = new[] { Brushes.Red, Brushes.Blue, Brushes.Green, Brushes.Orange, Brushes.Purple, Brushes.Brown, Brushes.Pink, Brushes.Cyan };
            
            for (int i = 0; i < Math.Min(results.Count, colors.Length); i++)
            {
                var result = results[i];
                var color = colors[i];
                
                var colorPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 0, 10, 0) };
                
                var colorBox = new Rectangle
                {
                    Width = 20,
                    Height = 15,
                    Fill = color,
                    Margin = new Thickness(0, 0, 5, 0)
                };
                
                var labelText = new TextBlock
                {
                    Text = result.Strategy.DisplayName,
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center
                };
                
                colorPanel.Children.Add(colorBox);
                colorPanel.Children.Add(labelText);
                legendPanel.Children.Add(colorPanel);
            }

            return legendPanel;
        }

        /// <summary>
        /// Ranks every result by composite score, highest first, with rank numbers from 1 and a
        /// list of relative strengths. Scores are computed against the full result list even when
        /// the radar shows a subset.
        /// </summary>
        private StackPanel CreateRankingAnalysis(List<StrategyComparisonResult> results)
        {
            var rankingPanel = new StackPanel { Margin = new Thickness(0, 20, 0, 0) };

            var rankingHeader = new TextBlock
            {
                Text = "Strategy Ranking Analysis",
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 15),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            rankingPanel.Children.Add(rankingHeader);

            // Create composite score and ranking
            var scored = results.Select(r => new
            {
                Strategy = r.Strategy.DisplayName,
                Result = r,
                CompositeScore = CalculateCompositeScore(r, results)
            }).OrderByDescending(x => x.CompositeScore).ToList();

            var table = new Grid();
            
            // Define columns
            table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });  // Rank
            table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) }); // Strategy
            table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });  // Score
            table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) }); // Key Strengths

            // Header row
            AddRankingRow(table, 0, "Rank", "Strategy", "Score", "Key Strengths", true);

            // Data rows
            for (int i = 0; i < scored.Count; i++)
            {
                var item = scored[i];
                var strengths = GetStrategyStrengths(item.Result, results);
                AddRankingRow(table, i + 1, $"#{i + 1}", item.Strategy, item.CompositeScore.ToString("F2"), strengths, false);
            }

            rankingPanel.Children.Add(table);
            return rankingPanel;
        }

        /// <summary>
        /// Follows the same row-per-call rule as AddTableRow, so row numbers must arrive in order
        /// from 0. Cells wrap so long strength lists fit the 300-pixel column.
        /// </summary>
        private void AddRankingRow(Grid grid, int row, string rank, string strategy, string score, string strengths, bool isHeader)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var cells = new[] { rank, strategy, score, strengths };
            
            for (int col = 0; col < cells.Length; col++)
            {
                var cell = new TextBlock
                {
                    Text = cells[col],
                    Margin = new Thickness(5, 3, 5, 3),
                    FontWeight = isHeader ? FontWeights.Bold : FontWeights.Normal,
                    FontSize = isHeader ? 13 : 12,
                    TextWrapping = TextWrapping.Wrap
                };

                if (isHeader)
                {
                    cell.Background = Brushes.LightGray;
                }

                Grid.SetRow(cell, row);
                Grid.SetColumn(cell, col);
                grid.Children.Add(cell);
            }
        }

        /// <summary>
        /// Weighted sum of five 0..1 components: relative profit 30%, win rate 20%, profit factor
        /// (divided by 3, capped at 1) 20%, inverted relative drawdown 20%, and SQN mapped from
        /// -2..2 onto 0..1 at 10%. Trade count is not included. Example: best profit (0.3), 60%
        /// wins (0.12), PF 1.5 (0.1), lowest drawdown (0.2) and SQN 1 (0.075) sum to 0.795. Profit
        /// and drawdown are relative to allResults, so scores compare only within one list.
        /// </summary>
        private double CalculateCompositeScore(StrategyComparisonResult result, List<StrategyComparisonResult> allResults)
        {
            // Normalize each metric to 0-1 scale and weight them
            var profitScore = NormalizeMetric(result.BacktestResult.TotalProfitInQuote,
                allResults.Min(r => r.BacktestResult.TotalProfitInQuote),
                allResults.Max(r => r.BacktestResult.TotalProfitInQuote)) * 0.3;

            var winRateScore = (result.BacktestResult.WinRate / 100.0) * 0.2;

            var pfScore = Math.Min(result.BacktestResult.ProfitFactor / 3.0, 1.0) * 0.2;

            // CalculateMaxDrawdownPoints runs for this result and again for every result inside
            // Min and Max, so each score walks every strategy's trades twice more.
            var ddScore = (1.0 - NormalizeMetric(CalculateMaxDrawdownPoints(result.BacktestResult.SpotTrades),
                allResults.Min(r => CalculateMaxDrawdownPoints(r.BacktestResult.SpotTrades)),
                allResults.Max(r => CalculateMaxDrawdownPoints(r.BacktestResult.SpotTrades)))) * 0.2;

            var sqnScore = Math.Max(0, Math.Min((result.BacktestResult.SQN + 2) / 4, 1.0)) * 0.1;

            return profitScore + winRateScore + pfScore + ddScore + sqnScore;
        }

        /// <summary>
        /// Lists the metrics where this result is in the top two of allResults: profit, win rate
        /// and profit factor sorted highest first, drawdown sorted lowest first. "Good SQN" is
        /// added for SQN above 1.5. Ties keep list order because OrderBy is stable. With two or
        /// fewer results, every result is top two in all four metrics. No strengths gives "Balanced
        /// Performance".
        /// </summary>
        private string GetStrategyStrengths(StrategyComparisonResult result, List<StrategyComparisonResult> allResults)
        {
            var strengths = new List<string>();

            var sortedByProfit = allResults.OrderByDescending(r => r.BacktestResult.TotalProfitInQuote).ToList();
            var sortedByWinRate = allResults.OrderByDescending(r => r.BacktestResult.WinRate).ToList();
            var sortedByPF = allResults.OrderByDescending(r => r.BacktestResult.ProfitFactor).ToList();
            var sortedByDD = allResults.OrderBy(r => CalculateMaxDrawdownPoints(r.BacktestResult.SpotTrades)).ToList();

            // Check if in top 2 for each metric
            if (sortedByProfit.Take(2).Contains(result)) strengths.Add("High Profit");
            if (sortedByWinRate.Take(2).Contains(result)) strengths.Add("High Win Rate");
            if (sortedByPF.Take(2).Contains(result)) strengths.Add("Good Profit Factor");
            if (sortedByDD.Take(2).Contains(result)) strengths.Add("Low Drawdown");
            if (result.BacktestResult.SQN > 1.5) strengths.Add("Good SQN");

            return strengths.Count > 0 ? string.Join(", ", strengths) : "Balanced Performance";
        }

        /// <summary>
        /// Four buttons redraw the radar chart and legend with a different five results: top
        /// composite score, highest profit, highest win rate and lowest drawdown. Each lambda
        /// captures the full result list passed in, so every grouping is picked from all results.
        /// Button backgrounds are not changed on click, so "Top 5 Overall" keeps its highlight.
        /// </summary>
        private StackPanel CreateStrategySelectionControls(List<StrategyComparisonResult> results)
        {
            var controlsPanel = new StackPanel 
            { 
                Orientation = Orientation.Vertical,
                Margin = new Thickness(0, 0, 0, 15),
                Background = new SolidColorBrush(Color.FromRgb(248, 248, 248)),
                HorizontalAlignment = HorizontalAlignment.Center
            };

            var infoText = new TextBlock
            {
                Text = $"📊 Showing top 5 of {results.Count} strategies for clarity. Use buttons below to view different groups:",
                FontSize = 12,
                Margin = new Thickness(10, 10, 10, 5),
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = new SolidColorBrush(Colors.DarkBlue)
            };
            controlsPanel.Children.Add(infoText);

            var buttonPanel = new StackPanel 
            { 
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(10, 5, 10, 10)
            };

            // Top 5 by composite score button
            var top5Button = new Button
            {
                Content = "Top 5 Overall",
                Margin = new Thickness(5, 0, 5, 0),
                Padding = new Thickness(10, 5, 10, 5),
                Background = new SolidColorBrush(Colors.LightBlue),
                Tag = "top5"
            };
            top5Button.Click += (s, e) => RefreshRadarChart(GetTopStrategiesByCompositeScore(results, 5));

            // Top 5 by profit button
            var profitButton = new Button
            {
                Content = "Top 5 Profit",
                Margin = new Thickness(5, 0, 5, 0),
                Padding = new Thickness(10, 5, 10, 5),
                Tag = "profit"
            };
            profitButton.Click += (s, e) => RefreshRadarChart(results.OrderByDescending(r => r.BacktestResult.TotalProfitInQuote).Take(5).ToList());

            // Top 5 by win rate button
            var winRateButton = new Button
            {
                Content = "Top 5 Win Rate",
                Margin = new Thickness(5, 0, 5, 0),
                Padding = new Thickness(10, 5, 10, 5),
                Tag = "winrate"
            };
            winRateButton.Click += (s, e) => RefreshRadarChart(results.OrderByDescending(r => r.BacktestResult.WinRate).Take(5).ToList());

            // Top 5 by low drawdown button
            var drawdownButton = new Button
            {
                Content = "Top 5 Low DD",
                Margin = new Thickness(5, 0, 5, 0),
                Padding = new Thickness(10, 5, 10, 5),
                Tag = "drawdown"
            };
            drawdownButton.Click += (s, e) => RefreshRadarChart(results.OrderBy(r => CalculateMaxDrawdownPoints(r.BacktestResult.SpotTrades)).Take(5).ToList());

            buttonPanel.Children.Add(top5Button);
            buttonPanel.Children.Add(profitButton);
            buttonPanel.Children.Add(winRateButton);
            buttonPanel.Children.Add(drawdownButton);

            controlsPanel.Children.Add(buttonPanel);
            return controlsPanel;
        }

        /// <summary>
        /// Scores each result against the same list and keeps the top count. With fewer results
        /// than count, all are returned in score order. Used for the radar default of 5 and the
        /// equity and drawdown caps of 8.
        /// </summary>
        private List<StrategyComparisonResult> GetTopStrategiesByCompositeScore(List<StrategyComparisonResult> results, int count)
        {
            return results.Select(r => new { 
                Result = r, 
                Score = CalculateCompositeScore(r, results) 
            })
            .OrderByDescending(x => x.Score)
            .Take(count)
            .Select(x => x.Result)
            .ToList();
        }

        /// <summary>
        /// Swaps the radar chart and legend in place. The chart is the Canvas among the panel's
        /// direct children, and the legend is the only direct child StackPanel with horizontal
        /// orientation, since the selection controls and ranking panel are vertical. Reinserting at
        /// the same index keeps both between the buttons and the ranking table. If neither is
        /// found, nothing changes.
        /// </summary>
        private void RefreshRadarChart(List<StrategyComparisonResult> selectedResults)
        {
            // Find and update the radar chart and legend
            Canvas currentRadarChart = null;
            StackPanel currentLegend = null;
            
            foreach (var child in VisualAnalysisPanel.Children)
            {
                if (child is Canvas canvas)
                {
                    currentRadarChart = canvas;
                }
                else if (child is StackPanel stack && stack.Orientation == Orientation.Horizontal)
                {
                    currentLegend = stack;
                }
            }

            if (currentRadarChart != null)
            {
                var index = VisualAnalysisPanel.Children.IndexOf(currentRadarChart);
                VisualAnalysisPanel.Children.RemoveAt(index);
                VisualAnalysisPanel.Children.Insert(index, CreateRadarChart(selectedResults));
            }

            if (currentLegend != null)
            {
                var index = VisualAnalysisPanel.Children.IndexOf(currentLegend);
                VisualAnalysisPanel.Children.RemoveAt(index);
                VisualAnalysisPanel.Children.Insert(index, CreateStrategyLegend(selectedResults));
            }
        }

        /// <summary>
        /// Builds the equity tab: a header, an optional notice, the view selector and a Combined
        /// chart. More than eight results are cut to the top eight by composite score. The selector
        /// buttons capture that reduced list, so switching views never brings back the dropped
        /// strategies.
        /// </summary>
        private void DisplayEquityCurves(List<StrategyComparisonResult> results)
        {
            EquityCurvesPanel.Children.Clear();

            if (results.Count == 0)
            {
                var noResultsText = new TextBlock
                {
                    Text = "No results available for equity curves",
                    FontSize = 14,
                    Foreground = Brushes.Orange,
                    Margin = new Thickness(20),
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                EquityCurvesPanel.Children.Add(noResultsText);
                return;
            }

            // Equity Curves header
            var headerText = new TextBlock
            {
                Text = $"Equity Curves Comparison - {_selectedSymbol} ({_selectedSource})",
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 15),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            EquityCurvesPanel.Children.Add(headerText);

            // Strategy limitation notice
            List<StrategyComparisonResult> displayResults = results;
            if (results.Count > 8)
            {
                var limitationPanel = new StackPanel 
                { 
                    Orientation = Orientation.Vertical,
                    Margin = new Thickness(0, 0, 0, 15),
                    Background = new SolidColorBrush(Color.FromRgb(248, 248, 248)),
                    HorizontalAlignment = HorizontalAlignment.Center
                };

                var infoText = new TextBlock
                {
                    Text = $"📈 Showing top 8 of {results.Count} strategies for clarity in equity curves:",
                    FontSize = 12,
                    Margin = new Thickness(10, 10, 10, 10),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Foreground = new SolidColorBrush(Colors.DarkGreen)
                };
                limitationPanel.Children.Add(infoText);
                EquityCurvesPanel.Children.Add(limitationPanel);
                
                displayResults = GetTopStrategiesByCompositeScore(results, 8);
            }

            // Create equity view selector
            var viewSelector = CreateEquityViewSelector(displayResults);
            EquityCurvesPanel.Children.Add(viewSelector);

            // Create combined equity chart (default)
            var equityChart = CreateEquityCurvesChart(displayResults, "Combined");
            EquityCurvesPanel.Children.Add(equityChart);
        }

        /// <summary>
        /// Three buttons redraw the chart as "Combined", "Long" or "Short". These strings must
        /// match the cases in CalculateEquityCurve, where any other value falls back to all trades.
        /// Button colours are left as created when clicked.
        /// </summary>
        private StackPanel CreateEquityViewSelector(List<StrategyComparisonResult> results)
        {
            var selectorPanel = new StackPanel 
            { 
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 20)
            };

            // Add label
            var label = new TextBlock
            {
                Text = "View: ",
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            selectorPanel.Children.Add(label);

            // Combined equity button (default)
            var combinedButton = new Button 
            { 
                Content = "Combined P&L",
                Margin = new Thickness(5, 0, 5, 0),
                Padding = new Thickness(15, 5, 15, 5),
                Background = new SolidColorBrush(Colors.LightBlue),
                Tag = "combined"
            };
            combinedButton.Click += (s, e) => RefreshEquityChart(results, "Combined");

            // Long only equity button
            var longButton = new Button 
            { 
                Content = "Long Only P&L",
                Margin = new Thickness(5, 0, 5, 0),
                Padding = new Thickness(15, 5, 15, 5),
                Tag = "long"
            };
            longButton.Click += (s, e) => RefreshEquityChart(results, "Long");

            // Short only equity button
            var shortButton = new Button 
            { 
                Content = "Short Only P&L",
                Margin = new Thickness(5, 0, 5, 0),
                Padding = new Thickness(15, 5, 15, 5),
                Tag = "short"
            };
            shortButton.Click += (s, e) => RefreshEquityChart(results, "Short");

            selectorPanel.Children.Add(combinedButton);
            selectorPanel.Children.Add(longButton);
            selectorPanel.Children.Add(shortButton);

            return selectorPanel;
        }

        /// <summary>
        /// Draws up to eight cumulative P&amp;L curves on an 800x400 canvas with a plot area of x
        /// 60..780 and y 20..360. All curves share one time axis and one P&amp;L scale taken from
        /// every point of every curve, so their levels compare directly.
        /// </summary>
        private Canvas CreateEquityCurvesChart(List<StrategyComparisonResult> results, string viewType)
        {
            var canvas = new Canvas
            {
                Width = 800,
                Height = 400,
                Margin = new Thickness(20),
                Background = Brushes.White
            };

            // Add chart border
            var border = new Rectangle
            {
                Width = 800,
                Height = 400,
                Stroke = Brushes.Black,
                StrokeThickness = 1,
                Fill = Brushes.Transparent
            };
            canvas.Children.Add(border);

            // Calculate equity curves for each strategy based on the view type
            var equityCurves = new List<EquityCurveData>();
            
            // Take(8) caps the chart even if a longer list is passed in.
            foreach (var result in results.Take(8)) // Use up to 8 strategies
            {
                var equityData = CalculateEquityCurve(result, viewType);
                // Strategies with no qualifying trades for this view are dropped before colours
                // and legend entries are assigned, so curve i and legend entry i share colours[i].
                if (equityData.Points.Count > 0)
                {
                    equityCurves.Add(equityData);
                }
            }

            if (equityCurves.Count == 0)
            {
                var noDataText = new TextBlock
                {
                    Text = $"No {viewType.ToLower()} equity data available",
                    FontSize = 14,
                    Foreground = Brushes.Gray
                };
                Canvas.SetLeft(noDataText, 350);
                Canvas.SetTop(noDataText, 200);
                canvas.Children.Add(noDataText);
                return canvas;
            }

            // Calculate bounds for scaling
            var allPoints = equityCurves.SelectMany(ec => ec.Points).ToList();
            if (allPoints.Count == 0)
            {
                var noDataText = new TextBlock
                {
                    Text = $"No valid {viewType.ToLower()} equity data available",
                    FontSize = 14,
                    Foreground = Brushes.Gray
                };
                Canvas.SetLeft(noDataText, 300);
                Canvas.SetTop(noDataText, 200);
                canvas.Children.Add(noDataText);
                return canvas;
            }

            // Find actual min and max - DON'T override with 0 as it distorts the chart
            var minY = allPoints.Min(p => p.Y);
            var maxY = allPoints.Max(p => p.Y);
            var rangeY = maxY - minY;
            if (rangeY == 0) rangeY = 1; // Only set minimum range if no variation

            var minX = allPoints.Min(p => p.X);
            var maxX = allPoints.Max(p => p.X);
            // Time is measured in fractional days through TotalDays. Points that all fall on one
            // instant get range 1.
            var rangeX = (maxX - minX).TotalDays;
            if (rangeX == 0) rangeX = 1;

            var colors = new[] { Brushes.Red, Brushes.Blue, Brushes.Green, Brushes.Orange, Brushes.Purple, Brushes.Brown, Brushes.Pink, Brushes.Cyan };

            // Draw grid lines
            for (int i = 0; i <= 5; i++)
            {
                var y = 20 + (340 * i / 5);
                var gridLine = new Line
                {
                    X1 = 60,
                    Y1 = y,
                    X2 = 780,
                    Y2 = y,
                    Stroke = Brushes.LightGray,
                    StrokeThickness = 1
                };
                canvas.Children.Add(gridLine);

                var value = maxY - (rangeY * i / 5);
                var valueText = new TextBlock
                {
                    Text = value.ToString("F0"),
                    FontSize = 10,
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                Canvas.SetLeft(valueText, 10);
                Canvas.SetTop(valueText, y - 8);
                canvas.Children.Add(valueText);
            }

            // Draw equity curves
            for (int i = 0; i < equityCurves.Count; i++)
            {
                var equityData = equityCurves[i];
                var color = colors[i % colors.Length];

                // Non-empty curves from CalculateEquityCurve have at least two points, the start
                // plus one per trade. This guard still skips a single-point curve, which keeps its
                // legend slot.
                if (equityData.Points.Count < 2) continue;

                var polyline = new Polyline
                {
                    Stroke = color,
                    StrokeThickness = 2,
                    Fill = Brushes.Transparent
                };

                foreach (var point in equityData.Points)
                {
                    // Maps time onto 60..780 and P&L onto 20..360, with higher values nearer the
                    // top. On the 1000/-200 scale, a value of 400 lands at y = 20 + 340·600/1200 =
                    // 190.
                    var x = 60 + (720 * (point.X - minX).TotalDays / rangeX);
                    var y = 20 + (340 * (maxY - point.Y) / rangeY);
                    polyline.Points.Add(new System.Windows.Point(x, y));
                }

                canvas.Children.Add(polyline);
            }

            // Add legend
            CreateEquityCurveLegend(canvas, equityCurves, colors, 800);
            
            // Add chart title with view type
            var titleText = new TextBlock
            {
                Text = $"{viewType} Equity Curves",
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // The title is placed at a fixed x of 320 rather than centred by measuring its width.
            Canvas.SetLeft(titleText, 320);
            Canvas.SetTop(titleText, 5);
            canvas.Children.Add(titleText);

            // Add axis labels
            var yAxisLabel = new TextBlock
            {
                Text = "Cumulative P&L",
                FontSize = 12,
                RenderTransform = new RotateTransform(-90)
            };
            // The label is rotated -90 degrees around its top-left corner at (15, 200).
            Canvas.SetLeft(yAxisLabel, 15);
            Canvas.SetTop(yAxisLabel, 200);
            canvas.Children.Add(yAxisLabel);

            return canvas;
        }

        /// <summary>
        /// Replaces the first 800-wide Canvas in the equity panel, which is the chart, with a new
        /// chart for the chosen view at the same index. Nothing else in this panel is a Canvas.
        /// </summary>
        private void RefreshEquityChart(List<StrategyComparisonResult> results, string viewType)
        {
            // Find and update the equity chart
            Canvas currentEquityChart = null;
            
            foreach (var child in EquityCurvesPanel.Children)
            {
                if (child is Canvas canvas && canvas.Width == 800)
                {
                    currentEquityChart = canvas;
                    break;
                }
            }

            if (currentEquityChart != null)
            {
                var index = EquityCurvesPanel.Children.IndexOf(currentEquityChart);
                EquityCurvesPanel.Children.RemoveAt(index);
                EquityCurvesPanel.Children.Insert(index, CreateEquityCurvesChart(results, viewType));
            }
        }

        /// <summary>
        /// Builds one strategy's cumulative P&amp;L curve for a view. Only trades with both
        /// ExitTime and ProfitLoss count, in ExitTime order, filtered to long or short for those
        /// views. The first point is at the first trade's EntryTime with value 0, then one point
        /// per trade at its exit time: trades of +50 and -20 give 0, 50, 30. On an exception, the
        /// points built so far are returned.
        /// </summary>
        private EquityCurveData CalculateEquityCurve(StrategyComparisonResult result, string viewType)
        {
            var equityData = new EquityCurveData
            {
                StrategyName = result.Strategy.DisplayName,
                Points = new List<EquityPoint>()
            };

            try
            {
                // Build equity curve from completed trades
                if (result.BacktestResult.SpotTrades == null || result.BacktestResult.SpotTrades.Count == 0)
                {
                    return equityData;
                }

                // Trades lacking an exit time or P&L are left out before the side filter is
                // applied.
                var trades = result.BacktestResult.SpotTrades
                    .Where(t => t.ExitTime.HasValue && t.ProfitLoss.HasValue)
                    .OrderBy(t => t.ExitTime)
                    .ToList();

                // Filter trades based on view type
                switch (viewType)
                {
                    case "Long":
                        trades = trades.Where(t => t.PositionType == PositionType.Long).ToList();
                        break;
                    case "Short":
                        trades = trades.Where(t => t.PositionType == PositionType.Short).ToList();
                        break;
                    case "Combined":
                    default:
                        // Use all trades
                        break;
                }

                if (trades.Count == 0)
                    return equityData;

                // Create equity curve points
                double cumulativePnL = 0;
                equityData.Points.Add(new EquityPoint 
                { 
                    X = trades.First().EntryTime, 
                    Y = 0 
                });

                foreach (var trade in trades)
                {
                    // This repeats the earlier filter, so every trade reaching here adds a point.
                    if (trade.ProfitLoss.HasValue && trade.ExitTime.HasValue)
                    {
                        cumulativePnL += trade.ProfitLoss.Value;
                        equityData.Points.Add(new EquityPoint 
                        { 
                            X = trade.ExitTime.Value, 
                            Y = cumulativePnL 
                        });
                    }
                }
            }
            catch (Exception)
            {
                // If we can't calculate, return empty data
            }

            return equityData;
        }

        /// <summary>
        /// Builds the drawdown tab like the equity tab: an optional top-eight cut by composite
        /// score, a view selector bound to the reduced list, and a Combined chart first.
        /// </summary>
        private void DisplayDrawdownCurves(List<StrategyComparisonResult> results)
        {
            DrawdownCurvesPanel.Children.Clear();

            if (results.Count == 0)
            {
                var noResultsText = new TextBlock
                {
                    Text = "No results available for drawdown curves",
                    FontSize = 14,
                    Foreground = Brushes.Orange,
                    Margin = new Thickness(20),
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                DrawdownCurvesPanel.Children.Add(noResultsText);
                return;
            }

            // Drawdown Curves header
            var headerText = new TextBlock
            {
                Text = $"Drawdown Curves Comparison - {_selectedSymbol} ({_selectedSource})",
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 15),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            DrawdownCurvesPanel.Children.Add(headerText);

            // Strategy limitation notice
            List<StrategyComparisonResult> displayResults = results;
            if (results.Count > 8)
            {
                var limitationPanel = new StackPanel 
                { 
                    Orientation = Orientation.Vertical,
                    Margin = new Thickness(20, 0, 20, 20),
                    Background = new SolidColorBrush(Color.FromRgb(248, 248, 248))
                };

                var infoText = new TextBlock
                {
                    Text = $"Showing drawdown curves for top 8 strategies (out of {results.Count} total)",
                    FontSize = 12,
                    Foreground = Brushes.Gray,
                    Margin = new Thickness(10),
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                limitationPanel.Children.Add(infoText);
                DrawdownCurvesPanel.Children.Add(limitationPanel);
                
                displayResults = GetTopStrategiesByCompositeScore(results, 8);
            }

            // Create drawdown view selector
            var viewSelector = CreateDrawdownViewSelector(displayResults);
            DrawdownCurvesPanel.Children.Add(viewSelector);

            // Create combined drawdown chart (default)
            var drawdownChart = CreateDrawdownCurvesChart(displayResults, "Combined");
            DrawdownCurvesPanel.Children.Add(drawdownChart);
        }

        /// <summary>
        /// The button Tags ("Combined", "Long Only", "Short Only") double as view names.
        /// UpdateDrawdownChart compares them with the requested view to colour the chosen button
        /// blue, and CalculateDrawdownCurve filters on the same strings. They differ from the
        /// equity view names, which use "Long" and "Short".
        /// </summary>
        private StackPanel CreateDrawdownViewSelector(List<StrategyComparisonResult> results)
        {
            var selectorPanel = new StackPanel 
            { 
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(20, 0, 20, 15),
                HorizontalAlignment = HorizontalAlignment.Center
            };

            var label = new TextBlock
            {
                Text = "View:",
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 15, 0)
            };
            selectorPanel.Children.Add(label);

            // Combined Drawdown (default)
            var combinedButton = new Button
            {
                Content = "Combined Drawdown",
                Margin = new Thickness(5, 5, 5, 5),
                Padding = new Thickness(15, 8, 15, 8),
                Background = new SolidColorBrush(Color.FromRgb(33, 150, 243)), // Blue
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                Tag = "Combined"
            };
            combinedButton.Click += (s, e) => UpdateDrawdownChart(results, "Combined");
            selectorPanel.Children.Add(combinedButton);

            // Long Only Drawdown
            var longButton = new Button
            {
                Content = "Long Only Drawdown",
                Margin = new Thickness(5, 5, 5, 5),
                Padding = new Thickness(15, 8, 15, 8),
                Background = new SolidColorBrush(Color.FromRgb(128, 128, 128)), // Gray
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                Tag = "Long Only"
            };
            longButton.Click += (s, e) => UpdateDrawdownChart(results, "Long Only");
            selectorPanel.Children.Add(longButton);

            // Short Only Drawdown
            var shortButton = new Button
            {
                Content = "Short Only Drawdown",
                Margin = new Thickness(5, 5, 5, 5),
                Padding = new Thickness(15, 8, 15, 8),
                Background = new SolidColorBrush(Color.FromRgb(128, 128, 128)), // Gray
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                Tag = "Short Only"
            };
            shortButton.Click += (s, e) => UpdateDrawdownChart(results, "Short Only");
            selectorPanel.Children.Add(shortButton);

            return selectorPanel;
        }

        /// <summary>
        /// Recolours every tagged button in any StackPanel child of the drawdown panel by comparing
        /// its Tag with viewType. It then swaps the first 800-wide Canvas for a chart of the new
        /// view at the same position.
        /// </summary>
        private void UpdateDrawdownChart(List<StrategyComparisonResult> results, string viewType)
        {
            // Update button colors
            foreach (var child in DrawdownCurvesPanel.Children)
            {
                if (child is StackPanel panel)
                {
                    foreach (var button in panel.Children.OfType<Button>())
                    {
                        if (button.Tag != null)
                        {
                            button.Background = button.Tag.ToString() == viewType 
                                ? new SolidColorBrush(Color.FromRgb(33, 150, 243)) // Blue for selected
                                : new SolidColorBrush(Color.FromRgb(128, 128, 128)); // Gray for unselected
                        }
                    }
                }
            }

            // Update chart
            Canvas currentChart = null;
            foreach (var child in DrawdownCurvesPanel.Children)
            {
                if (child is Canvas canvas && canvas.Width == 800)
                {
                    currentChart = canvas;
                    break;
                }
            }

            if (currentChart != null)
            {
                var index = DrawdownCurvesPanel.Children.IndexOf(currentChart);
                DrawdownCurvesPanel.Children.RemoveAt(index);
                DrawdownCurvesPanel.Children.Insert(index, CreateDrawdownCurvesChart(results, viewType));
            }
        }

        private Canvas CreateDrawdownCurvesChart(List<StrategyComparisonResult> results, string viewType)
        {
            var canvas = new Canvas
            {
                Width = 800,
                Height = 400,
                Margin = new Thickness(20),
                Background = Brushes.White
            };

            // Add chart border
            var border = new Rectangle
            {
                Width = 800,
                Height = 400,
                Stroke = Brushes.Black,
                StrokeThickness = 1,
                Fill = Brushes.Transparent
            };
            canvas.Children.Add(border);

            // Calculate drawdown curves for each strategy based on the view type
            var drawdownCurves = new List<EquityCurveData>();
            
            // Same eight-curve cap and empty-curve filtering as the equity chart.
            foreach (var result in results.Take(8)) // Use up to 8 strategies like equity curves
            {
                var drawdownData = CalculateDrawdownCurve(result, viewType);
                if (drawdownData.Points.Count > 0)
                {
                    drawdownCurves.Add(drawdownData);
                }
            }

            if (drawdownCurves.Count == 0)
            {
                var noDataText = new TextBlock
                {
                    Text = $"No {viewType.ToLower()} drawdown data available",
                    FontSize = 14,
                    Foreground = Brushes.Gray
                };
                Canvas.SetLeft(noDataText, 350);
                Canvas.SetTop(noDataText, 200);
                canvas.Children.Add(noDataText);
                return canvas;
            }

            // Calculate bounds for scaling - Note: drawdown curves are negative (going down)
            var allPoints = drawdownCurves.SelectMany(curve => curve.Points).ToList();
            if (allPoints.Count == 0)
            {
                var noDataText = new TextBlock
                {
                    Text = $"No valid {viewType.ToLower()} drawdown data available",
                    FontSize = 14,
                    Foreground = Brushes.Gray
                };
                Canvas.SetLeft(noDataText, 300);
                Canvas.SetTop(noDataText, 200);
                canvas.Children.Add(noDataText);
                return canvas;
            }

            var minX = allPoints.Min(p => p.X);
            var maxX = allPoints.Max(p => p.X);
            // minY is the deepest drawdown of any curve. maxY is fixed at 0 because drawdown
            // values are never positive.
            double minY = allPoints.Min(p => p.Y); // Most negative drawdown
            double maxY = 0; // No drawdown

            double rangeX = (maxX - minX).TotalDays;
            if (rangeX <= 0) rangeX = 1;
            double rangeY = Math.Abs(minY - maxY);
            if (rangeY <= 0) rangeY = 100; // Ensure some range for display

            // Eight colours, with Gray in the last slot where the equity chart has Cyan. The
            // legend receives this same array, so colours match.
            var colors = new Brush[] { Brushes.Red, Brushes.Blue, Brushes.Green, Brushes.Orange, Brushes.Purple, Brushes.Brown, Brushes.Pink, Brushes.Gray };

            // Draw grid lines
            for (int i = 0; i <= 10; i++)
            {
                double y = 20 + (340 * i / 10.0);
                var gridLine = new Line
                {
                    X1 = 60,
                    Y1 = y,
                    X2 = 780,
                    Y2 = y,
                    Stroke = Brushes.LightGray,
                    StrokeThickness = 0.5
                };
                canvas.Children.Add(gridLine);

                // Add Y-axis labels - drawdown goes from 0 (top) to negative values (bottom)
                double value = maxY - (rangeY * i / 10.0);
                var valueText = new TextBlock
                {
                    Text = value.ToString("F0"),
                    FontSize = 10,
                    Foreground = Brushes.Black
                };
                Canvas.SetLeft(valueText, 25);
                Canvas.SetTop(valueText, y - 7);
                canvas.Children.Add(valueText);
            }

            // Draw drawdown curves
            for (int i = 0; i < drawdownCurves.Count; i++)
            {
                var drawdownData = drawdownCurves[i];
                var color = colors[i % colors.Length];

                if (drawdownData.Points.Count < 2)
                    continue;

                var polyline = new Polyline
                {
                    Stroke = color,
                    StrokeThickness = 2,
                    Fill = Brushes.Transparent
                };

                foreach (var point in drawdownData.Points)
                {
                    double x = 60 + (720 * (point.X - minX).TotalDays / rangeX);
                    double y = 20 + (340 * (maxY - point.Y) / rangeY);
                    polyline.Points.Add(new System.Windows.Point(x, y));
                }

                canvas.Children.Add(polyline);
            }

            // Add legend
            CreateEquityCurveLegend(canvas, drawdownCurves, colors, 800); // Reuse equity curve legend
            
            // Add chart title with view type
            var titleText = new TextBlock
            {
                Text = $"{viewType} Drawdown Curves",
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.Black
            };
            Canvas.SetLeft(titleText, 320);
            Canvas.SetTop(titleText, 5);
            canvas.Children.Add(titleText);

            return canvas;
        }

        /// <summary>
        /// Builds one strategy's underwater curve: cumulative closed-trade P&amp;L minus its
        /// running peak, 0 at a new high and negative below it. The peak starts at 0, as in
        /// CalculateMaxDrawdownPoints. Trades of +100, -150, +30 give the starting 0 followed by 0,
        /// -150 and -120. Views other than "Long Only" and "Short Only" use all trades.
        /// </summary>
        private EquityCurveData CalculateDrawdownCurve(StrategyComparisonResult result, string viewType)
        {
            var result_curve = new EquityCurveData
            {
                StrategyName = result.Strategy.DisplayName
            };

            try
            {
                // Only this local variable is reassigned to the filtered copies; the backtest
                // result's trade list is left as it is.
                var trades = result.BacktestResult.SpotTrades;
                if (trades == null || trades.Count == 0)
                    return result_curve;

                // Filter trades based on view type
                if (viewType == "Long Only")
                {
                    trades = trades.Where(t => t.PositionType == PositionType.Long).ToList();
                }
                else if (viewType == "Short Only")
                {
                    trades = trades.Where(t => t.PositionType == PositionType.Short).ToList();
                }

                if (trades.Count == 0)
                    return result_curve;

                // Calculate cumulative P&L first, then convert to drawdown
                var tradesWithPL = trades.Where(t => t.ExitTime.HasValue && t.ProfitLoss.HasValue).ToList();
                if (tradesWithPL.Count == 0)
                    return result_curve;
                
                // Sorted by exit time so the peak is tracked in the order profits were realised.
                // The starting point uses the earliest-exiting trade's EntryTime.
                var sortedTrades = tradesWithPL.OrderBy(t => t.ExitTime).ToList();
                
                double cumulativePnL = 0;
                double peak = 0;
                double currentDrawdown = 0;

                // Start with zero drawdown
                result_curve.Points.Add(new EquityPoint
                {
                    X = sortedTrades.First().EntryTime,
                    Y = 0
                });

                foreach (var trade in sortedTrades)
                {
                    cumulativePnL += trade.ProfitLoss.Value;
                    
                    // Update peak
                    if (cumulativePnL > peak)
                    {
                        peak = cumulativePnL;
                        currentDrawdown = 0; // No drawdown when at new peak
                    }
                    else
                    {
                        // Calculate drawdown as negative value from peak
                        currentDrawdown = cumulativePnL - peak; // This will be negative
                    }

                    // Add drawdown point (this can be 0 or negative)
                    result_curve.Points.Add(new EquityPoint
                    {
                        X = trade.ExitTime.Value,
                        Y = currentDrawdown
                    });
                }
            }
            catch (Exception)
            {
                // If we can't calculate, return empty data
            }

            return result_curve;
        }

        /// <summary>
        /// Treats all compared strategies as one account by pooling their closed trades, then shows
        /// summary metrics and equity and drawdown charts. Unlike the equity and drawdown tabs,
        /// every result is included, with no top-eight cut.
        /// </summary>
        private void DisplayPortfolioAnalysis(List<StrategyComparisonResult> results)
        {
            PortfolioPanel.Children.Clear();

            if (results.Count == 0)
            {
                var noResultsText = new TextBlock
                {
                    Text = "No results available for portfolio analysis",
                    FontSize = 14,
                    Foreground = Brushes.Orange,
                    Margin = new Thickness(20),
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                PortfolioPanel.Children.Add(noResultsText);
                return;
            }

            // Portfolio Analysis header
            var headerText = new TextBlock
            {
                Text = $"Portfolio Analysis - Combined Strategies for {_selectedSymbol} ({_selectedSource})",
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 20),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            PortfolioPanel.Children.Add(headerText);

            // Calculate portfolio-level metrics by combining all strategy results
            var portfolioPerformance = CalculatePortfolioPerformance(results);
            
            // Create portfolio metrics panel
            var metricsPanel = CreatePortfolioMetricsPanel(portfolioPerformance);
            PortfolioPanel.Children.Add(metricsPanel);

            // Create portfolio equity and drawdown charts
            var chartPanel = CreatePortfolioChartPanel(portfolioPerformance);
            PortfolioPanel.Children.Add(chartPanel);
        }

        /// <summary>
        /// Pools the trades with ExitTime and ProfitLoss from every result, orders them by exit
        /// time, and derives totals, win rate, profit factor, equity and drawdown curves, SQN and a
        /// long/short split. A zero-P&amp;L trade counts in TotalTrades but as neither a win nor a
        /// loss, which lowers the win rate. With no pooled trades, or when a step throws, the
        /// object is returned with whatever has been set so far.
        /// </summary>
        private PortfolioPerformance CalculatePortfolioPerformance(List<StrategyComparisonResult> results)
        {
            var portfolio = new PortfolioPerformance();
            
            try
            {
                // Combine all trades from all strategies
                var allTrades = new List<Trade>();
                foreach (var result in results)
                {
                    if (result.BacktestResult.SpotTrades != null)
                    {
                        var completedTrades = result.BacktestResult.SpotTrades
                            .Where(t => t.ExitTime.HasValue && t.ProfitLoss.HasValue)
                            .ToList();
                        allTrades.AddRange(completedTrades);
                    }
                }

                // No completed trades: EquityPoints is never filled, so the chart panel shows its
                // no-data message.
                if (allTrades.Count == 0)
                    return portfolio;

                // Sort combined trades by time for portfolio-level analysis
                var sortedTrades = allTrades.OrderBy(t => t.ExitTime.Value).ToList();

                // Calculate portfolio metrics
                portfolio.TotalTrades = sortedTrades.Count;
                portfolio.TotalProfit = sortedTrades.Sum(t => t.ProfitLoss.Value);
                
                var winningTrades = sortedTrades.Where(t => t.ProfitLoss.Value > 0).ToList();
                var losingTrades = sortedTrades.Where(t => t.ProfitLoss.Value < 0).ToList();
                
                portfolio.WinningTrades = winningTrades.Count;
                portfolio.LosingTrades = losingTrades.Count;
                // Win rate is a percentage of all pooled trades; for example, 6 wins out of 10
                // trades gives 60.
                portfolio.WinRate = portfolio.TotalTrades > 0 ? (double)portfolio.WinningTrades / portfolio.TotalTrades * 100 : 0;
                
                // Calculate profit factor
                if (winningTrades.Count > 0 && losingTrades.Count > 0)
                {
                    // Profit factor is gross wins over gross losses, so wins of 300 against losses
                    // of 150 give 2.0. With wins but no losses it is the fixed value 999, and with
                    // no wins it is 0.
                    var totalWinning = winningTrades.Sum(t => t.ProfitLoss.Value);
                    var totalLosing = Math.Abs(losingTrades.Sum(t => t.ProfitLoss.Value));
                    portfolio.ProfitFactor = totalLosing > 0 ? totalWinning / totalLosing : 0;
                }
                else
                {
                    portfolio.ProfitFactor = winningTrades.Count > 0 ? 999 : 0;
                }

                // Calculate portfolio drawdown and equity curve
                CalculatePortfolioEquityAndDrawdown(sortedTrades, portfolio);

                // Calculate SQN for portfolio
                if (sortedTrades.Count > 1)
                {
                    // SQN here is mean P&L over the population standard deviation (squared
                    // deviations averaged over n), times sqrt(n). P&L of 100, -50, 100, -50 gives
                    // mean 25, deviation 75 and SQN 25/75·2 ≈ 0.67. Zero spread gives 0, and a
                    // single trade leaves SQN unset.
                    var tradeReturns = sortedTrades.Select(t => t.ProfitLoss.Value).ToList();
                    var avgProfit = tradeReturns.Average();
                    var variance = tradeReturns.Select(p => Math.Pow(p - avgProfit, 2)).Average();
                    var standardDeviation = Math.Sqrt(variance);
                    
                    portfolio.SQN = standardDeviation > 0 ? (avgProfit / standardDeviation) * Math.Sqrt(portfolio.TotalTrades) : 0;
                }

                // Long vs Short breakdown
                var longTrades = sortedTrades.Where(t => t.PositionType == PositionType.Long).ToList();
                var shortTrades = sortedTrades.Where(t => t.PositionType == PositionType.Short).ToList();
                
                portfolio.LongTrades = longTrades.Count;
                portfolio.LongProfit = longTrades.Sum(t => t.ProfitLoss.Value);
                portfolio.ShortTrades = shortTrades.Count;
                portfolio.ShortProfit = shortTrades.Sum(t => t.ProfitLoss.Value);
            }
            catch (Exception)
            {
                // If calculation fails, return what we have
            }

            return portfolio;
        }

        /// <summary>
        /// Fills the pooled equity and drawdown point lists: a 0 starting point at the first sorted
        /// trade's EntryTime, then one point per trade at its exit time. Drawdown is cumulative
        /// P&amp;L minus the running peak, with the peak starting at 0, so it is 0 or negative.
        /// MaxDrawdown stores the deepest value as a positive number. Callers must pass trades
        /// sorted by exit time with ProfitLoss and ExitTime set, because .Value is read without
        /// checks.
        /// </summary>
        private void CalculatePortfolioEquityAndDrawdown(List<Trade> sortedTrades, PortfolioPerformance portfolio)
        {
            double cumulativePnL = 0;
            double peak = 0;
            double maxDrawdown = 0;

            // Initialize equity curve points
            portfolio.EquityPoints = new List<EquityPoint>();
            portfolio.DrawdownPoints = new List<EquityPoint>();

            if (sortedTrades.Count > 0)
            {
                portfolio.EquityPoints.Add(new EquityPoint { X = sortedTrades.First().EntryTime, Y = 0 });
                portfolio.DrawdownPoints.Add(new EquityPoint { X = sortedTrades.First().EntryTime, Y = 0 });
            }

            foreach (var trade in sortedTrades)
            {
                cumulativePnL += trade.ProfitLoss.Value;
                
                // Update peak
                if (cumulativePnL > peak)
                    peak = cumulativePnL;
                
                // Calculate drawdown
                double currentDrawdown = cumulativePnL - peak;
                if (currentDrawdown < maxDrawdown)
                    maxDrawdown = currentDrawdown;

                // Add points to curves
                portfolio.EquityPoints.Add(new EquityPoint 
                { 
                    X = trade.ExitTime.Value, 
                    Y = cumulativePnL 
                });
                
                portfolio.DrawdownPoints.Add(new EquityPoint 
                { 
                    X = trade.ExitTime.Value, 
                    Y = currentDrawdown 
                });
            }

            portfolio.MaxDrawdown = Math.Abs(maxDrawdown);
        }

        /// <summary>
        /// Lays out twelve labelled values in a 4x4 grid, using three rows. Money values round to
        /// whole units, win rate to one decimal, and profit factor and SQN to two decimals.
        /// </summary>
        private StackPanel CreatePortfolioMetricsPanel(PortfolioPerformance portfolio)
        {
            var metricsPanel = new StackPanel 
            { 
                Margin = new Thickness(20, 0, 20, 20),
                Background = new SolidColorBrush(Color.FromRgb(248, 248, 248))
            };

            // Portfolio Summary header
            var summaryHeader = new TextBlock
            {
                Text = "Portfolio Performance Summary",
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(15, 15, 15, 10),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            metricsPanel.Children.Add(summaryHeader);

            // Create metrics grid
            var metricsGrid = new Grid();
            metricsGrid.Margin = new Thickness(15);

            // Define columns
            for (int i = 0; i < 4; i++)
            {
                metricsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
            }

            // Define rows
            for (int i = 0; i < 4; i++)
            {
                metricsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }

            // Add portfolio metrics
            AddMetricToGrid(metricsGrid, 0, 0, "Total Profit", $"{portfolio.TotalProfit:F0}");
            AddMetricToGrid(metricsGrid, 0, 1, "Total Trades", $"{portfolio.TotalTrades}");
            AddMetricToGrid(metricsGrid, 0, 2, "Win Rate", $"{portfolio.WinRate:F1}%");
            AddMetricToGrid(metricsGrid, 0, 3, "Profit Factor", $"{portfolio.ProfitFactor:F2}");
            
            AddMetricToGrid(metricsGrid, 1, 0, "Max Drawdown", $"{portfolio.MaxDrawdown:F0}");
            AddMetricToGrid(metricsGrid, 1, 1, "SQN", $"{portfolio.SQN:F2}");
            AddMetricToGrid(metricsGrid, 1, 2, "Winning Trades", $"{portfolio.WinningTrades}");
            AddMetricToGrid(metricsGrid, 1, 3, "Losing Trades", $"{portfolio.LosingTrades}");
            
            AddMetricToGrid(metricsGrid, 2, 0, "Long Trades", $"{portfolio.LongTrades}");
            AddMetricToGrid(metricsGrid, 2, 1, "Long Profit", $"{portfolio.LongProfit:F0}");
            AddMetricToGrid(metricsGrid, 2, 2, "Short Trades", $"{portfolio.ShortTrades}");
            AddMetricToGrid(metricsGrid, 2, 3, "Short Profit", $"{portfolio.ShortProfit:F0}");

            metricsPanel.Children.Add(metricsGrid);

            return metricsPanel;
        }

        /// <summary>
        /// Each metric is a label above a bold value, stacked in one cell. Row and column must lie
        /// within the grid's pre-declared 4x4 definitions.
        /// </summary>
        private void AddMetricToGrid(Grid grid, int row, int col, string label, string value)
        {
            var cell = new StackPanel 
            { 
                Orientation = Orientation.Vertical,
                Margin = new Thickness(5, 5, 5, 5)
            };

            var labelText = new TextBlock
            {
                Text = label,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.DarkBlue
            };

            var valueText = new TextBlock
            {
                Text = value,
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.Black
            };

            cell.Children.Add(labelText);
            cell.Children.Add(valueText);

            Grid.SetRow(cell, row);
            Grid.SetColumn(cell, col);
            grid.Children.Add(cell);
        }

        /// <summary>
        /// Shows the two portfolio charts only when equity points exist.
        /// CalculatePortfolioEquityAndDrawdown adds a starting point plus one per trade, so any
        /// pooled trade gives at least two points.
        /// </summary>
        private StackPanel CreatePortfolioChartPanel(PortfolioPerformance portfolio)
        {
            var chartPanel = new StackPanel 
            { 
                Margin = new Thickness(20, 0, 20, 20)
            };

            if (portfolio.EquityPoints == null || portfolio.EquityPoints.Count == 0)
            {
                var noDataText = new TextBlock
                {
                    Text = "No trade data available for portfolio chart",
                    FontSize = 14,
                    Foreground = Brushes.Gray,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 50, 0, 0)
                };
                chartPanel.Children.Add(noDataText);
                return chartPanel;
            }

            // Portfolio chart header
            var chartHeader = new TextBlock
            {
                Text = "Portfolio Equity and Drawdown",
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 15)
            };
            chartPanel.Children.Add(chartHeader);

            // Create equity chart
            var equityChart = CreatePortfolioEquityChart(portfolio);
            chartPanel.Children.Add(equityChart);

            // Create drawdown chart
            var drawdownChart = CreatePortfolioDrawdownChart(portfolio);
            chartPanel.Children.Add(drawdownChart);

            return chartPanel;
        }

        /// <summary>
        /// Draws a single blue cumulative P&amp;L line on an 800x300 canvas with a plot area of x
        /// 60..780 and y 20..260. Fewer than two points leaves only the border. A flat curve gets a
        /// y-range of 100 so it draws without dividing by zero.
        /// </summary>
        private Canvas CreatePortfolioEquityChart(PortfolioPerformance portfolio)
        {
            var canvas = new Canvas
            {
                Width = 800,
                Height = 300,
                Margin = new Thickness(20, 10, 20, 10),
                Background = Brushes.White
            };

            // Add chart border
            var border = new Rectangle
            {
                Width = 800,
                Height = 300,
                Stroke = Brushes.Black,
                StrokeThickness = 1,
                Fill = Brushes.Transparent
            };
            canvas.Children.Add(border);

            var points = portfolio.EquityPoints;
            if (points.Count < 2)
                return canvas;

            // Calculate bounds
            double minY = points.Min(p => p.Y);
            double maxY = points.Max(p => p.Y);
            double rangeY = maxY - minY;
            if (rangeY == 0) rangeY = 100;

            var minX = points.Min(p => p.X);
            var maxX = points.Max(p => p.X);
            double rangeX = (maxX - minX).TotalDays;
            if (rangeX == 0) rangeX = 1;

            // Draw grid lines
            for (int i = 0; i <= 5; i++)
            {
                // Five equal bands of 48 pixels, with labels running down from maxY in steps of
                // rangeY/5. A maximum of 500 and a minimum of -100 give 500, 380, 260, 140, 20 and
                // -100.
                double y = 20 + (240 * i / 5.0);
                var gridLine = new Line
                {
                    X1 = 60,
                    Y1 = y,
                    X2 = 780,
                    Y2 = y,
                    Stroke = Brushes.LightGray,
                    StrokeThickness = 0.5
                };
                canvas.Children.Add(gridLine);

                // Add Y-axis labels
                double value = maxY - (rangeY * i / 5.0);
                var valueText = new TextBlock
                {
                    Text = value.ToString("F0"),
                    FontSize = 10,
                    Foreground = Brushes.Black
                };
                Canvas.SetLeft(valueText, 15);
                Canvas.SetTop(valueText, y - 7);
                canvas.Children.Add(valueText);
            }

            // Draw equity curve
            var polyline = new Polyline
            {
                Stroke = Brushes.Blue,
                StrokeThickness = 2,
                Fill = Brushes.Transparent
            };

            foreach (var point in points)
            {
                double x = 60 + (720 * (point.X - minX).TotalDays / rangeX);
                double y = 20 + (240 * (maxY - point.Y) / rangeY);
                polyline.Points.Add(new System.Windows.Point(x, y));
            }

            canvas.Children.Add(polyline);

            // Add chart title
            var titleText = new TextBlock
            {
                Text = "Portfolio Equity Curve",
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.Black
            };
            Canvas.SetLeft(titleText, 330);
            Canvas.SetTop(titleText, 5);
            canvas.Children.Add(titleText);

            return canvas;
        }

        /// <summary>
        /// Draws a red drawdown line on an 800x200 canvas with a plot area of y 20..160. 0 is
        /// pinned at the top and the deepest drawdown at the bottom, with labels counted down from
        /// 0. With no drawdown at all, the range is 100 and the line runs along the top.
        /// </summary>
        private Canvas CreatePortfolioDrawdownChart(PortfolioPerformance portfolio)
        {
            var canvas = new Canvas
            {
                Width = 800,
                Height = 200,
                Margin = new Thickness(20, 10, 20, 10),
                Background = Brushes.White
            };

            // Add chart border
            var border = new Rectangle
            {
                Width = 800,
                Height = 200,
                Stroke = Brushes.Black,
                StrokeThickness = 1,
                Fill = Brushes.Transparent
            };
            canvas.Children.Add(border);

            var points = portfolio.DrawdownPoints;
            if (points.Count < 2)
                return canvas;

            // Calculate bounds
            double minY = points.Min(p => p.Y);
            double maxY = 0;
            double rangeY = Math.Abs(minY - maxY);
            if (rangeY == 0) rangeY = 100;

            var minX = points.Min(p => p.X);
            var maxX = points.Max(p => p.X);
            double rangeX = (maxX - minX).TotalDays;
            if (rangeX == 0) rangeX = 1;

            // Draw grid lines
            for (int i = 0; i <= 5; i++)
            {
                double y = 20 + (140 * i / 5.0);
                var gridLine = new Line
                {
                    X1 = 60,
                    Y1 = y,
                    X2 = 780,
                    Y2 = y,
                    Stroke = Brushes.LightGray,
                    StrokeThickness = 0.5
                };
                canvas.Children.Add(gridLine);

                // Add Y-axis labels
                double value = 0 - (rangeY * i / 5.0);
                var valueText = new TextBlock
                {
                    Text = value.ToString("F0"),
                    FontSize = 10,
                    Foreground = Brushes.Black
                };
                Canvas.SetLeft(valueText, 15);
                Canvas.SetTop(valueText, y - 7);
                canvas.Children.Add(valueText);
            }

            // Draw drawdown curve
            var polyline = new Polyline
            {
                Stroke = Brushes.Red,
                StrokeThickness = 2,
                Fill = Brushes.Transparent
            };

            foreach (var point in points)
            {
                // A drawdown of -75 with a deepest point of -300 plots at y = 20 + 140·75/300 =
                // 55.
                double x = 60 + (720 * (point.X - minX).TotalDays / rangeX);
                double y = 20 + (140 * (maxY - point.Y) / rangeY);
                polyline.Points.Add(new System.Windows.Point(x, y));
            }

            canvas.Children.Add(polyline);

            // Add chart title
            var titleText = new TextBlock
            {
                Text = "Portfolio Drawdown",
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.Black
            };
            Canvas.SetLeft(titleText, 330);
            Canvas.SetTop(titleText, 5);
            canvas.Children.Add(titleText);

            return canvas;
        }

        /// <summary>
        /// Add legend for equity and drawdown curves
        /// </summary>
        private void CreateEquityCurveLegend(Canvas canvas, List<EquityCurveData> equityCurves, Brush[] colors, int chartWidth)
        {
            // Position legend below the chart (to the right of X-axis labels)
            for (int i = 0; i < equityCurves.Count; i++)
            {
                // Create a more organized legend layout below the chart
                var row = i / 4; // 4 items per row
                // Legend entries go four per row, 200 pixels apart from x 60, in rows 25 pixels
                // apart starting at y 370, below the plot area; the fifth entry wraps to (60,
                // 395). Entry i uses colours[i % length], matching the curve at the same index.
                // Names longer than 25 characters are cut to 22 plus "...", so the shown text
                // never exceeds 25 characters.
                var col = i % 4;
                var legendX = 60 + (col * 200); // Start from left, 200px apart
                var legendY = 370 + (row * 25); // Below chart, 25px apart

                // Create colored line
                var colorLine = new Line
                {
                    X1 = legendX,
                    Y1 = legendY + 8,
                    X2 = legendX + 20,
                    Y2 = legendY + 8,
                    Stroke = colors[i % colors.Length],
                    StrokeThickness = 3
                };
                canvas.Children.Add(colorLine);

                // Add strategy name
                var nameText = new TextBlock
                {
                    Text = equityCurves[i].StrategyName.Length > 25 ? 
                           equityCurves[i].StrategyName.Substring(0, 22) + "..." : 
                           equityCurves[i].StrategyName,
                    FontSize = 10,
                    Foreground = Brushes.Black,
                    Width = 170
                };
                Canvas.SetLeft(nameText, legendX + 25);
                Canvas.SetTop(nameText, legendY);
                canvas.Children.Add(nameText);
            }
        }
    }
}
