using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using BrivaNex.Backtest.WalkForward;
using BrivaNex.Charts;
using BrivaNex.Common;
using BrivaNex.Models;
using BrivaNex.Services;
using BrivaNex.Services.WebDataProvider;
using BrivaNex.Models.Filters;
using BrivaNex.Views;

namespace BrivaNex.Backtest.Views
{
    /// <summary>
    /// Interaction logic for BacktestManager.xaml
    /// </summary>
    public partial class BacktestManager : Window, INotifyPropertyChanged
    {
        #region Properties

        // Add these properties to control data loading behavior
        private int _requestedBarCount = 1000;  // Default to 1000 bars
        private bool _loadByDateRange = false;   // Default to using bar count
        /// <summary>
        /// These defaults are computed at construction and matter only once date-range loading is
        /// turned on.
        /// </summary>
        private DateTime _startDate = DateTime.Now.AddMonths(-6);  // Default 6 months of data
        private DateTime _endDate = DateTime.Now;

        public List<Trade> LastTrades { get; private set; } = new List<Trade>();
        
        // Dictionary to track control references by parameter name
        private Dictionary<string, FrameworkElement> ParameterControls { get; } = new Dictionary<string, FrameworkElement>();
        private Dictionary<string, (double Min, double Max, double Step)> _optimizationRanges = new Dictionary<string, (double Min, double Max, double Step)>();

        // For tracking parameter modifications from Optimization Results
        public Guid? OriginalStrategyId { get; private set; }
        public bool ParametersWereModified { get; private set; } = false;
        private Dictionary<string, object> _originalParameters;
        private Dictionary<string, object> _currentParameters;
        private TextBlock _filterBadge;
        private string _selectedAnalysisMode = "Standard Backtest";
        public event EventHandler<Dictionary<string, object>> ParametersChanged;
        private bool _compressionApplied = false;
        private int _compressionInterval = 0;

        // Add this property to store the originating chart ID
        private string _originatingChartId;

        // Update the coallback method
        protected virtual void OnParametersChanged(Dictionary<string, object> parameters)
        {
            ParametersChanged?.Invoke(this, parameters);
        }

        // Add the OriginatingChartId property
        public string OriginatingChartId
        {
            get { return _originatingChartId; }
            set { _originatingChartId = value; }
        }

        public bool CompressionApplied
        {
            get { return _compressionApplied; }
            set
            {
                _compressionApplied = value;
                OnPropertyChanged(nameof(CompressionApplied));
            }
        }

        public int CompressionInterval
        {
            get { return _compressionInterval; }
            set
            {
                _compressionInterval = value;
                OnPropertyChanged(nameof(CompressionInterval));
            }
        }

        /// <summary>
        /// The XAML sets SelectedIndex, so this event fires inside InitializeComponent before later
        /// named elements exist. Events before Loaded are ignored for that reason. The mode string
        /// is the item's Content and must match the text compared below.
        /// </summary>
        private void AnalysisModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // During initialization, the event may fire before the XAML elements are fully loaded
            if (!IsLoaded || AnalysisModeComboBox?.SelectedItem == null)
                return;

            // Prevent mode changes when in chart integration mode
            if (IsChartIntegrationMode)
                return;

            try
            {
                // Get selected mode
                if (AnalysisModeComboBox.SelectedItem is ComboBoxItem selectedItem)
                {
                    var mode = selectedItem.Content.ToString();
                    SelectedAnalysisMode = mode; // Update the property to match the combo box

                    // Show/hide Advanced Walk Forward button based on selected mode
                    if (LaunchWalkForwardButton != null)
                    {
                        LaunchWalkForwardButton.Visibility =
                            mode == "Advanced Walk Forward Analysis" ?
                            Visibility.Visible : Visibility.Collapsed;
                    }
                }
            }
            catch (Exception)
            {
                // Ignore errors during initialization
            }
        }

        private void LaunchWalkForwardButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Simply show the Walk Forward window without modal dialog
                var walkForwardWindow = new WalkForwardWindow();
                // Owned windows stay above their owner and close with it. This one is shown
                // modeless.
                walkForwardWindow.Owner = this;
                walkForwardWindow.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error opening Walk Forward Analysis: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CancelChanges_Click(object sender, RoutedEventArgs e)
        {
            // Reset to unmodified state
            ParametersWereModified = false;
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Sets original strategy information for tracking modifications
        /// </summary>
        public void SetOriginalStrategyInfo(Guid strategyId, Dictionary<string, object> parameters)
        {
            OriginalStrategyId = strategyId;
            // Both sets are separate shallow copies of the caller's dictionary, and a null
            // dictionary throws here.
            _originalParameters = new Dictionary<string, object>(parameters);
            _currentParameters = new Dictionary<string, object>(parameters);
            ParametersWereModified = false;

            // Make the cancel button visible when we have an original strategy
            CancelButtonVisible = true;
        }

        /// <summary>
        /// Gets the current parameter values, combining original and modified
        /// </summary>
        public Dictionary<string, object> GetCurrentParameters()
        {
            if (_currentParameters == null)
                return null;

            // Returns a copy, or null when no original strategy info has been set.
            return new Dictionary<string, object>(_currentParameters);
        }

        /// <summary>
        /// Tracks changes to parameters when running a backtest
        /// </summary>
        public void TrackParameterChanges(Dictionary<string, object> parameters)
        {
            // Values are compared with object.Equals, so a boxed int 5 and a double 5.0 count as
            // different. Keys present only in the current set count as changes, including
            // CompressionApplied and CompressionInterval when the original set lacks them. A key
            // present only in the original set is caught by the count check.
            if (_originalParameters == null || parameters == null)
                return;

            // Update current parameters
            _currentParameters = new Dictionary<string, object>(parameters);

            // Check if any parameters were modified
            ParametersWereModified = false;
            foreach (var param in _currentParameters)
            {
                if (_originalParameters.TryGetValue(param.Key, out var originalValue))
                {
                    if (!Equals(originalValue, param.Value))
                    {
                        ParametersWereModified = true;
                        break;
                    }
                }
                else
                {
                    // New parameter that wasn't in the original
                    ParametersWereModified = true;
                    break;
                }
            }

            // Also check if there are any parameters missing from the current set
            if (!ParametersWereModified && _originalParameters.Count != _currentParameters.Count)
            {
                ParametersWereModified = true;
            }
        }

        /// <summary>
        /// Gets the currently selected strategy.
        /// </summary>
        public StrategyDefinition SelectedStrategy
        {
            get { return _selectedStrategy; }
            set
            {
                _selectedStrategy = value;

                // Always clear optimization config when strategy changes
                ClearOptimizationConfiguration();

                // Optimization ranges are cleared before these notifications so that
                // OptimizationButtonEnabled is re-read as false for the new strategy. The
                // persisted ranges for each strategy key are kept and return through Configure
                // Optimization.
                OnPropertyChanged(nameof(SelectedStrategy));
                OnPropertyChanged(nameof(HasStrategySelected));
                OnPropertyChanged(nameof(RunButtonEnabled));
                OnPropertyChanged(nameof(OptimizationButtonEnabled));

                // The rebuild recreates every parameter control, which discards unpersisted edits
                // made for the previous strategy.
                UpdateStrategyDisplay();
            }
        }
        private BacktestResult _lastBacktestResult { get; set; }

        public string SelectedSymbol
        {
            get { return _selectedSymbol; }
            set
            {
                _selectedSymbol = value;
                OnPropertyChanged(nameof(SelectedSymbol));
                OnPropertyChanged(nameof(HasSymbolSelected));
                OnPropertyChanged(nameof(RunButtonEnabled));
                OnPropertyChanged(nameof(OptimizationButtonEnabled));

                // Update display whenever the symbol changes
                UpdateSymbolDisplay();
            }
        }

        public string SelectedSource
        {
            get { return _selectedSource; }
            set
            {
                _selectedSource = value;
                // Like the SelectedSymbol setter, this one raises HasSymbolSelected and the button
                // properties, so the symbol and the source may be set in either order.
                OnPropertyChanged(nameof(SelectedSource));
                OnPropertyChanged(nameof(HasSymbolSelected));
                OnPropertyChanged(nameof(RunButtonEnabled));
                OnPropertyChanged(nameof(OptimizationButtonEnabled));

                // Update display whenever the source changes
                UpdateSymbolDisplay();
            }
        }

        // Add this property for optimization mode state tracking
        public bool IsOptimizationMode
        {
            get { return _isOptimizationMode; }
            set
            {
                _isOptimizationMode = value;
                OnPropertyChanged(nameof(IsOptimizationMode));
            }
        }
        #endregion

        #region Properties

        public bool HasStrategySelected => SelectedStrategy != null;
        public bool HasSymbolSelected => !string.IsNullOrEmpty(SelectedSymbol) && !string.IsNullOrEmpty(SelectedSource);
        public bool RunButtonEnabled => HasStrategySelected && HasSymbolSelected;
        /// <summary>
        /// A null dictionary makes the lifted comparison false.
        /// </summary>
        public bool OptimizationButtonEnabled => RunButtonEnabled && _selectedOptimizationRanges?.Count > 0;

        // Add this private field with your other private fields
        private Dictionary<string, (double Min, double Max, double Step)> _selectedOptimizationRanges =
            new Dictionary<string, (double Min, double Max, double Step)>();

        private Dictionary<string, double> _defaultParameterValues = new Dictionary<string, double>();

        // Add these fields for optimization settings persistence during session
        private Dictionary<string, Dictionary<string, object>> _persistedBacktestValues = new Dictionary<string, Dictionary<string, object>>();
        private Dictionary<string, Dictionary<string, (double Min, double Max, double Step)>> _persistedOptimizationRanges = new Dictionary<string, Dictionary<string, (double Min, double Max, double Step)>>();
        private Dictionary<string, Dictionary<string, bool>> _persistedOptimizationFlags = new Dictionary<string, Dictionary<string, bool>>();
        private Dictionary<string, Dictionary<string, double>> _persistedDefaultValues = new Dictionary<string, Dictionary<string, double>>();

        // Add a property for analysis mode selection
        public string SelectedAnalysisMode
        {
            get { return _selectedAnalysisMode; }
            set
            {
                _selectedAnalysisMode = value;
                OnPropertyChanged(nameof(SelectedAnalysisMode));
            }
        }

        private bool _isChartIntegrationMode = false;

        // Add this property to track chart integration mode
        public bool IsChartIntegrationMode
        {
            get { return _isChartIntegrationMode; }
            set
            {
                _isChartIntegrationMode = value;
                OnPropertyChanged(nameof(IsChartIntegrationMode));
            }
        }
        #endregion

        #region UI Controls - Now handled by XAML Name attributes
        #endregion

        #region Constructor

        public BacktestManager() : this(false)
        {
        }

        public BacktestManager(bool isChartIntegrationMode)
        {
            InitializeComponent();
            // Binding to itself lets the Run, Optimization and Cancel buttons read this window's
            // properties.
            DataContext = this;

            // Set the integration mode
            IsChartIntegrationMode = isChartIntegrationMode;

            // Load notes for this session
            UserNotesManager.LoadAllNotes();

            // Initialize optimization panel visibility
            UpdateOptimizationPanelVisibility();
            CancelButtonVisible = false;

            // Wait for the window to be fully loaded before configuring the mode selector
            Loaded += (s, e) => {
                // Runs on Loaded because SelectionChanged ignores events before IsLoaded. The lock
                // reads IsChartIntegrationMode only here, so the mode must be set through the
                // constructor.
                ConfigureModeSelector();
                InitializeFromCacheIfEmpty();
            };
        }

        /// <summary>
        /// Initializes the data source from the StrategyTestContext cache when
        /// BacktestManager is opened with no data (e.g., from the Tools panel button).
        /// </summary>
        private void InitializeFromCacheIfEmpty()
        {
            // Runs only when the caller set neither a symbol nor preloaded bars before the window
            // loaded. Anything set that way wins over the shared cache.
            if (string.IsNullOrEmpty(SelectedSymbol) && _preloadedBars == null)
            {
                var ctx = StrategyTestContext.Instance;
                if (ctx.HasValidCache(30))
                {
                    SelectedSymbol = ctx.LastSymbol;
                    SelectedSource = ctx.LastSource;
                    // The cached list is copied so that later cache updates leave these bars
                    // alone. As preloaded bars, they go through the preloaded branch of
                    // LoadAndCompressData with the cached CompressionApplied flag.
                    _preloadedBars = new List<MarketData>(ctx.CachedData);

                    if (ctx.LoadedByDateRange)
                    {
                        _loadByDateRange = true;
                        // A missing date becomes MinValue, which LoadAndCompressData treats as
                        // unset, falling back to the bar count.
                        _startDate = ctx.StartDate ?? DateTime.MinValue;
                        _endDate = ctx.EndDate ?? DateTime.MinValue;
                    }
                    else
                    {
                        _loadByDateRange = false;
                        _requestedBarCount = ctx.RequestedBarCount ?? 1000;
                    }

                    CompressionApplied = ctx.CompressionApplied;
                    CompressionInterval = ctx.CompressionInterval;
                    UpdateSymbolDisplay();
                    if (SymbolInfoPanel != null)
                    {
                        SymbolInfoPanel.ToolTip = $"Loaded from cache ({ctx.CachedData.Count} bars)";
                    }
                }
            }
        }

        /// <summary>
        /// Updates the StrategyTestContext cache with the latest loaded data.
        /// </summary>
        private void UpdateCache(List<MarketData> bars)
        {
            // Skipped for empty loads or without a symbol, so a failed load never overwrites the
            // shared cache. Dates are stored only for range loads, and the bar count only for
            // count loads.
            if (bars != null && bars.Count > 0 && !string.IsNullOrEmpty(SelectedSymbol))
            {
                var ctx = StrategyTestContext.Instance;
                ctx.UpdateCache(
                    SelectedSymbol,
                    SelectedSource,
                    bars,
                    _loadByDateRange,
                    _loadByDateRange ? _startDate : (DateTime?)null,
                    _loadByDateRange ? _endDate : (DateTime?)null,
                    _loadByDateRange ? (int?)null : _requestedBarCount,
                    CompressionInterval,
                    CompressionApplied);
            }
        }

        #endregion

        #region Setup and Initialize Methods

        private void ConfigureModeSelector()
        {
            // If in chart integration mode, force Standard Backtest mode
            if (IsChartIntegrationMode)
            {
                SelectedAnalysisMode = "Standard Backtest";
                if (AnalysisModeComboBox != null)
                {
                    // Select the first item (Standard Backtest)
                    AnalysisModeComboBox.SelectedIndex = 0;
                    // Disable the combobox to prevent mode changes
                    AnalysisModeComboBox.IsEnabled = false;

                    // Add tooltip to explain why it's disabled
                    AnalysisModeComboBox.ToolTip = "Mode locked to Standard Backtest for chart integration";
                }

                // Hide the walk forward button
                if (LaunchWalkForwardButton != null)
                    LaunchWalkForwardButton.Visibility = Visibility.Collapsed;
            }
            else if (AnalysisModeComboBox != null)
            {
                // Enable the combobox when not in chart integration mode
                AnalysisModeComboBox.IsEnabled = true;
                AnalysisModeComboBox.ToolTip = null;
            }
        }

        /// <summary>
        /// Sets preloaded bars from already loaded chart data
        /// </summary>
        public void SetPreloadedBars(List<MarketData> bars)
        {
            // Kept by reference. Null or an empty list makes the next load read from the source.
            _preloadedBars = bars;
        }

        /// <summary>
        /// Configures the manager to use date range loading instead of bar count
        /// </summary>
        public void ConfigureForDateRange(DateTime startDate, DateTime endDate)
        {
            _loadByDateRange = true;
            _startDate = startDate;
            _endDate = endDate;
        }

        /// <summary>
        /// Configures the manager to use bar count loading instead of date range
        /// </summary>
        public void ConfigureForBarCount(int barCount)
        {
            _loadByDateRange = false;
            _requestedBarCount = barCount;
            // Resetting the dates to MinValue marks them unset for LoadAndCompressData and chart
            // creation.
            _startDate = DateTime.MinValue;
            _endDate = DateTime.MinValue;
        }

        /// <summary>
        /// Updates the strategy display with specific parameter values
        /// </summary>
        public void UpdateStrategyDisplayWithParameters(Dictionary<string, object> parameterValues)
        {
            // Incoming values are merged into the persisted set key by key, so keys not passed
            // keep their earlier value. The display is always rebuilt from that set.
            if (SelectedStrategy == null || parameterValues == null)
                return;

            // Store these values
            if (!_persistedBacktestValues.ContainsKey(SelectedStrategy.StrategyKey))
            {
                _persistedBacktestValues[SelectedStrategy.StrategyKey] = new Dictionary<string, object>();
            }

            foreach (var param in parameterValues)
            {
                _persistedBacktestValues[SelectedStrategy.StrategyKey][param.Key] = param.Value;
            }

            // Update the display
            UpdateStrategyDisplay();
        }

        /// <summary>
        /// Builds the bar series for a run. Preloaded bars take priority over the selected source.
        /// Otherwise web sources are warmed into their in-memory caches, then bars load by date
        /// range or bar count, and compression follows. CompressionInterval encodes the kind by
        /// sign: positive is minutes, -1 daily, -2 weekly, -3 monthly, 0 none.
        /// </summary>
        private async Task<List<MarketData>> LoadAndCompressData()
        {
            try
            {
                // Use preloaded chart data when available
                if (_preloadedBars != null && _preloadedBars.Count > 0)
                {
                    // Copied so that filtering never changes the caller's list. With an
                    // originating chart, the bars are taken as that chart's range and used
                    // unfiltered. The date and bar-count settings apply only without one.
                    var filteredBars = new List<MarketData>(_preloadedBars);
                    
                    // If we have an originating chart ID, use its visible range instead of applying additional filters
                    if (!string.IsNullOrEmpty(OriginatingChartId))
                    {                        
                        // Don't apply any additional filtering to preserve the exact visible range
                    }
                    else
                    {                       
                        // Apply the original filters only if no chart ID is present
                        if (_loadByDateRange && _startDate != DateTime.MinValue && _endDate != DateTime.MinValue)
                        {
                            // Compares whole days, so both ends are inclusive: an end date of the
                            // 10th keeps every bar stamped on the 10th. A start after the end
                            // leaves no bars, which RunBacktest reports as no data.
                            filteredBars = filteredBars
                                .Where(bar => bar.DateTime.Date >= _startDate.Date &&
                                            bar.DateTime.Date <= _endDate.Date)
                                .ToList();
                        }
                        else if (!_loadByDateRange && _requestedBarCount > 0)
                        {
                            // Keeps the last N bars of the list. Example: 1500 preloaded bars with
                            // 1000 requested skips the first 500.
                            if (filteredBars.Count > _requestedBarCount)
                            {
                                filteredBars = filteredBars
                                    .Skip(filteredBars.Count - _requestedBarCount)
                                    .ToList();
                            }
                        }
                    }

                    // Apply compression if requested and not already applied
                    if (!CompressionApplied && CompressionInterval != 0)
                    {
                        // Preloaded bars count as already compressed when CompressionApplied is
                        // true, so compression runs here only when the flag is off and an interval
                        // is set. The file branch below tests the flag the other way. The cache
                        // stores compressed bars together with CompressionApplied, so bars
                        // restored from it are not compressed a second time.
                        var dataService = new MarketDataService();

                        // Check for daily data with minute compression
                        if (CompressionInterval > 0 && dataService.IsDataDailyResolution(filteredBars))
                        {
                            // This only warns. The uncompressed bars are still returned and the
                            // run proceeds on them.
                            MessageBox.Show(
                                $"Cannot apply minute-based compression on daily data.",
                                "Invalid Compression",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                        }
                        else
                        {
                            var compressedData = dataService.ApplyCompression(filteredBars, CompressionInterval);

                            // A null or empty compression result keeps the uncompressed bars
                            // rather than leaving the run with nothing.
                            if (compressedData != null && compressedData.Count > 0)
                            {
                                filteredBars = compressedData;
                            }
                        }
                    }


                    return filteredBars;
                }

                
                // For WebEOD sources, ensure data is cached
                if (SelectedSource?.ToLower() == "webeod")
                {
                    await EnsureWebEODDataCached(SelectedSymbol);
                }
                else if (SelectedSource?.ToLower() == "web30m")
                {
                    await EnsureWeb30mDataCached(SelectedSymbol);
                }
                else if (SelectedSource?.ToLower() == "web5m")
                {
                    await EnsureWeb5mDataCached(SelectedSymbol);
                }

                // Load data from file using the updated loading method
                var dataService2 = new MarketDataService();
                // MinValue on either date marks the range as unset, so loading falls back to bar
                // count even while _loadByDateRange is true.
                List<MarketData> bars;

                // Load data based on the selected loading mode
                if (_loadByDateRange && _startDate != DateTime.MinValue && _endDate != DateTime.MinValue)
                {
                    // Load by date range with current values
                    bars = dataService2.LoadDataByDateRange(
                        SelectedSymbol,
                        SelectedSource,
                        _startDate,
                        _endDate);
                }
                else
                {
                    // Load by bar count with CORRECTED requested count
                    // Calculate how many files we need to request based on compression
                    int actualRequestedFiles = _requestedBarCount;
                    if (CompressionApplied)
                    {
                        if (CompressionInterval > 0) // Minute-based
                        {
                            int baseBarInterval;
                            // Source names are matched case-sensitively here, unlike the
                            // lower-cased checks before the cache warm-up. Any other spelling
                            // falls to the 1-minute base.
                            switch (SelectedSource)
                            {
                                case "Web5m":
                                    baseBarInterval = 5;
                                    break;
                                case "Web30m":
                                    baseBarInterval = 30;
                                    break;
                                default: // Live and WebEOD are both 1-minute
                                    baseBarInterval = 1;
                                    break;
                            }

                            // Request enough source bars to yield the wanted count after
                            // compression, scaled by target minutes over base minutes and rounded
                            // up. Example: Web5m with a 15-minute interval gives 15 / 5 = 3, so
                            // 1000 requested bars load 3000. Web30m with 45 minutes gives 1.5,
                            // which rounds up to 2. A ratio of 1 or less leaves the count
                            // unchanged.
                            double compressionRatio = CompressionInterval / (double)baseBarInterval;
                            if (compressionRatio > 1)
                            {
                                int multiplicationFactor = (int)Math.Ceiling(compressionRatio);
                                actualRequestedFiles *= multiplicationFactor;
                            }
                        }
                        else // Day-based
                        {
                            switch (CompressionInterval)
                            {
                                case Compression.Daily: // Daily
                                    if (SelectedSource != "WebEOD") // Skip for already-daily data
                                    {
                                        // Source bars per day at each base resolution: 24 × 60 =
                                        // 1440 one-minute bars, 1440 / 5 = 288 five-minute bars,
                                        // 1440 / 30 = 48 thirty-minute bars. Example: 1000 daily
                                        // bars from Web30m request 48000.
                                        int minutesInDay = 1440; // Default for 1-min
                                        if (SelectedSource == "Web5m") minutesInDay = 288;
                                        if (SelectedSource == "Web30m") minutesInDay = 48;
                                        actualRequestedFiles *= minutesInDay;
                                    }
                                    break;
                                // Weekly and monthly multiply the count by a fixed 5 or 21
                                // whatever the base resolution. Example: 1000 weekly bars request
                                // 5000.
                                case Compression.Weekly: // Weekly
                                    actualRequestedFiles *= 5; // Approximation
                                    break;
                                case Compression.Monthly: // Monthly
                                    actualRequestedFiles *= 21; // Approximation
                                    break;
                            }
                        }
                    }

                    bars = dataService2.LoadData(SelectedSymbol, SelectedSource, actualRequestedFiles);
                }

                // Apply compression if requested
                if (CompressionApplied && CompressionInterval != 0)
                {
                    // Check for compression compatibility with daily data
                    if (CompressionInterval > 0 && dataService2.IsDataDailyResolution(bars))
                    {
                        // As in the preloaded branch, this only warns. Execution falls through,
                        // and the uncompressed bars are cached and returned.
                        MessageBox.Show(
                            $"Cannot apply minute-based compression on daily data.",
                            "Invalid Compression",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                    else
                    {
                        var compressedData = dataService2.ApplyCompression(bars, CompressionInterval);
                        // Only bars loaded from the source reach the shared cache, never preloaded
                        // chart bars. Compressed bars are cached along with the current
                        // CompressionApplied flag.
                        UpdateCache(compressedData);
                        return compressedData;
                    }
                }

                UpdateCache(bars);
                return bars;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading data: {ex.Message}", "Data Loading Error", MessageBoxButton.OK, MessageBoxImage.Error);
                // Any failure returns an empty list rather than null, so callers can test Count.
                // RunBacktest then shows its own no-data message after this one.
                return new List<MarketData>();
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Handles the Select Strategy button click event.
        /// </summary>
        private void SelectStrategy_Click(object sender, RoutedEventArgs e)
        {
            // The selector is modeless and has no owner, so this handler returns at once and the
            // choice arrives in Closed. The choice applies only when CustomDialogResult is true.
            // Each click opens a new selector.
            var strategySelector = new StrategyCardSelector();
            // Don't set Owner to allow separate taskbar entry
            strategySelector.Owner = null;
            // Ensure it has its own taskbar entry
            strategySelector.ShowInTaskbar = true;
            // Don't set StartupLocation to Manual if you don't set explicit coordinates
            // This allows Windows to handle positioning and proper taskbar entry
            strategySelector.ShowActivated = false; // Don't steal focus from parent

            // Use WindowStartupLocation to position it relative to the current window
            strategySelector.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // Show without modal to allow independent taskbar entry
            strategySelector.Show();

            // Handle closing to process results
            strategySelector.Closed += (s, args) =>
            {
                if (strategySelector.CustomDialogResult == true)
                {
                    SelectedStrategy = strategySelector.SelectedStrategy;
                }
            };
        }

        /// <summary>
        /// Handles the Select Symbol button click event.
        /// </summary>
        private void SelectSymbol_Click(object sender, RoutedEventArgs e)
        {
            // Use the enhanced SymbolSelectorWindow with current compression settings
            var symbolSelector = new SymbolSelectorWindow(
                SelectedSymbol,
                SelectedSource,
                CompressionInterval);

            // Don't set Owner to allow separate taskbar entry
            symbolSelector.Owner = null;
            // Ensure it has its own taskbar entry
            symbolSelector.ShowInTaskbar = true;
            // Allow normal activation
            symbolSelector.ShowActivated = false;
            // Use WindowStartupLocation instead of explicit positioning
            symbolSelector.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // Show without modal to allow independent taskbar entry
            symbolSelector.Show();
            // Handle closing to process results
            symbolSelector.Closed += (s, args) =>
            {
                // On confirm, the source is assigned before the symbol. Clearing _preloadedBars
                // makes the next load read from the source.
                if (symbolSelector.CustomDialogResult == true)
                {
                    // Clear preloaded data since user explicitly selected a file
                    _preloadedBars = null;

                    // Update current selection
                    SelectedSource = symbolSelector.SelectedSource;

                    // Handle symbol extraction for WebEOD, Web30m, and Web5m symbols
                    var filePath = symbolSelector.SelectedFilePath;
                    if (WebEODDataConverter.IsWebEODPath(filePath))
                    {
                        // Extract WebEOD symbol
                        SelectedSymbol = WebEODDataConverter.ExtractSymbolFromWebEODPath(filePath);
                    }
                    else if (Web30mDataConverter.IsWeb30mPath(filePath))
                    {
                        // Extract Web30m symbol
                        SelectedSymbol = Web30mDataConverter.ExtractSymbolFromWeb30mPath(filePath);
                    }
                    else if (Web5mDataConverter.IsWeb5mPath(filePath))
                    {
                        // Extract Web5m symbol
                        SelectedSymbol = Web5mDataConverter.ExtractSymbolFromWeb5mPath(filePath);
                    }
                    else
                    {
                        // Regular file symbol
                        SelectedSymbol = Path.GetFileNameWithoutExtension(filePath);
                    }

                    // Update compression settings
                    CompressionApplied = symbolSelector.ApplyCompression;
                    CompressionInterval = symbolSelector.CompressionInterval;

                    // Update data loading mode
                    if (symbolSelector.SelectedLoadingMode == SymbolSelectorWindow.LoadingMode.DateRange)
                    {
                        _loadByDateRange = true;
                        // Missing dates in date-range mode default to the last six months up to
                        // now.
                        _startDate = symbolSelector.StartDate ?? DateTime.Now.AddMonths(-6);
                        _endDate = symbolSelector.EndDate ?? DateTime.Now;
                    }
                    else
                    {
                        _loadByDateRange = false;
                        _requestedBarCount = symbolSelector.RequestedBarCount;
                        // MinValue marks the dates as unset for bar-count mode. The loader and
                        // chart creation both test for it.
                        _startDate = DateTime.MinValue;
                        _endDate = DateTime.MinValue;
                    }

                    UpdateSymbolDisplay();
                }
            };
        }

        /// <summary>
        /// Sets parameter values based on the provided dictionary
        /// </summary>
        public void SetParameterValues(Dictionary<string, object> parameters)
        {
            if (parameters == null || SelectedStrategy == null)
                return;

            // Store these params in the persisted collection
            if (!_persistedBacktestValues.ContainsKey(SelectedStrategy.StrategyKey))
            {
                _persistedBacktestValues[SelectedStrategy.StrategyKey] = new Dictionary<string, object>();
            }

            foreach (var param in parameters)
            {
                _persistedBacktestValues[SelectedStrategy.StrategyKey][param.Key] = param.Value;
            }

            // If this is the same strategy we already have loaded, update the UI
            if (_lastLoadedStrategyKey == SelectedStrategy.StrategyKey)
            {
                // Values for a strategy not yet on screen are only stored. They take effect when
                // UpdateStrategyDisplay next builds that strategy.
                UpdateStrategyDisplay();
            }
        }

        /// <summary>
        /// Handles the Run Test button click event.
        /// </summary>
        private async void RunSingleBacktest_Click(object sender, RoutedEventArgs e)
        {
            // Force single backtest mode regardless of the optimization radio button
            await RunBacktest(forceOptimization: false);
        }

        /// <summary>
        /// Handles the Run Optimization button click event.
        /// </summary>
        private async void RunOptimization_Click(object sender, RoutedEventArgs e)
        {
            // Force optimization mode regardless of the optimization radio button
            // We still need to check if we have ranges configured
            if (_selectedOptimizationRanges == null || _selectedOptimizationRanges.Count == 0)
            {
                MessageBox.Show("Please configure optimization parameters first.",
                    "No Optimization Configuration", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            await RunBacktest(forceOptimization: true);
        }
        /// <summary>
        /// Handles the run backtest button click event.
        /// </summary>
        private async void RunBacktest_Click(object sender, RoutedEventArgs e)
        {
            // Call the main method with the current mode setting
            await RunBacktest(forceOptimization: IsOptimizationMode);
        }

        private async Task RunBacktest(bool forceOptimization)
        {
            // Checked again here because a run can also start from the optimization transfer
            // prompt, not only from the bound button.
            if (!RunButtonEnabled)
                return;

            try
            {
                // Start actual strategy execution work
                var data = await LoadAndCompressData();

                if (data.Count == 0)
                {
                    // If no data was loaded, show error and return
                    MessageBox.Show("No data available for backtest.", "No Data", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }


                // Modified section - only proceed with optimization if ranges are configured
                if (!forceOptimization)
                {
                    // REGULAR BACKTEST
                    var parameters = GetParameterValues(includeCompressionSettings: true);

                    // TrackParameterChanges does nothing unless SetOriginalStrategyInfo has stored
                    // an original set.
                    if (OriginalStrategyId.HasValue)
                    {
                        TrackParameterChanges(parameters);
                    }

                    // Store parameters
                    if (!_persistedBacktestValues.ContainsKey(SelectedStrategy.StrategyKey))
                    {
                        _persistedBacktestValues[SelectedStrategy.StrategyKey] = new Dictionary<string, object>();
                    }

                    // The persisted set also holds the CompressionApplied and CompressionInterval
                    // keys. UpdateStrategyDisplay ignores them because it looks up only the
                    // strategy's declared parameters.
                    foreach (var param in parameters)
                    {
                        _persistedBacktestValues[SelectedStrategy.StrategyKey][param.Key] = param.Value;
                    }

                    if (OriginalStrategyId.HasValue)
                    {
                        var finalParameters = GetCurrentParameters();
                        // Any run with an original strategy sets ParametersWereModified to true
                        // here. The later check against result.Parameters decides the final value
                        // whenever the result carries parameters.
                        ParametersWereModified = true;

                        // Notify that parameters have changed only if needed for display
                        OnParametersChanged(finalParameters);
                    }

                    // Called without await, so the UI thread stays busy until the strategy run
                    // returns.
                    var result = BacktestRunner.RunStrategy(
                        this,
                        SelectedSymbol,
                        SelectedSource,
                        SelectedStrategy,
                        parameters,
                        data);

                    // Deep copy spot trades to prevent reference issues
                    var spotTradesCopy = result.SpotTrades?.Select(bt => new Trade
                    {
                        EntryTime = bt.EntryTime,
                        ExitTime = bt.ExitTime,
                        EntryPrice = bt.EntryPrice,
                        ExitPrice = bt.ExitPrice,
                        Quantity = bt.Quantity,
                        PositionType = bt.PositionType,
                        EntryIndex = bt.EntryIndex,
                        ExitIndex = bt.ExitIndex
                    }).ToList();

                    // LastTrades holds new Trade objects with only the eight fields above copied.
                    // The chart and results window still receive the result with its own trade
                    // objects. A null SpotTrades gives an empty list.
                    LastTrades = spotTradesCopy ?? new List<Trade>();

                    if (OriginalStrategyId.HasValue)
                    {
                        if (result.Parameters != null)
                        {
                            // Use the backtest result parameters to track changes
                            TrackParameterChanges(result.Parameters);
                        }
                    }
                    // The originating chart is updated only when OriginatingChartId parses as a
                    // Guid and ChartManager returns a ChartWindow for it. Any failure there is
                    // swallowed and leaves this flag false, and the results window receives that
                    // value.
                    bool chartSignalsDisplayed = false;

                    // Now try to get the originating chart
                    if (!string.IsNullOrEmpty(OriginatingChartId) &&
                        Guid.TryParse(OriginatingChartId, out Guid chartGuid))
                    {
                        try
                        {
                            // Get chart directly from ChartManager
                            var chartFromManager = ChartManager.Instance.GetChartWindow(chartGuid) as ChartWindow;
                            // The result is set before the old overlay is removed and the new one
                            // added, so the TradeSignals overlay is built from this run's result.
                            if (chartFromManager != null)
                            {
                                // Set the backtest result and add overlay
                                chartFromManager.SetBacktestResult(result, SelectedStrategy?.DisplayName, "Chart Backtest");

                                // Remove existing overlay first
                                chartFromManager.RemoveExistingTradeSignalsOverlay();

                                // Add fresh trade signals overlay
                                chartFromManager.AddNewOverlay("TradeSignals");

                                chartSignalsDisplayed = true;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // Store the result and show it
                    _lastBacktestResult = result;

                    // Show results using the helper method
                    EnhancedResultsWindowHelper.ShowEnhancedBacktestResults(
                        this,
                        _lastBacktestResult,
                        SelectedSymbol,
                        SelectedSource,
                        SelectedStrategy?.DisplayName ?? "Unknown Strategy",
                        _lastBacktestResult.FirstCandleTime,
                        _lastBacktestResult.LastCandleTime,
                        data,
                        chartSignalsDisplayed,
                        CompressionApplied,
                        CompressionInterval);
                }
                else
                {
                    // OPTIMIZATION MODE - Only proceed if ranges were configured
                    if (_selectedOptimizationRanges.Count == 0)
                    {
                        MessageBox.Show("Please configure optimization ranges first", "No Ranges");
                        return;
                    }

                    // Store the optimization ranges
                    if (!_persistedOptimizationRanges.ContainsKey(SelectedStrategy.StrategyKey))
                    {
                        _persistedOptimizationRanges[SelectedStrategy.StrategyKey] = new Dictionary<string, (double Min, double Max, double Step)>();
                        _persistedDefaultValues[SelectedStrategy.StrategyKey] = new Dictionary<string, double>();
                    }

                    // Ranges and default values are saved together under the strategy key.
                    // ConfigureOptimization reads the default-value entry whenever ranges and
                    // flags both exist, so the two must stay paired. The saved ranges are
                    // replaced, not merged.
                    _persistedOptimizationRanges[SelectedStrategy.StrategyKey] =
                        new Dictionary<string, (double Min, double Max, double Step)>(_selectedOptimizationRanges);

                    // Store all the default values
                    _persistedDefaultValues[SelectedStrategy.StrategyKey] =
                        new Dictionary<string, double>(_defaultParameterValues);

                    // The live range and default dictionaries are passed, not copies. These are
                    // the same instances that ClearOptimizationConfiguration empties in place.
                    BacktestRunner.OptimizeStrategy(this, SelectedSymbol, SelectedSource, SelectedStrategy, _selectedOptimizationRanges,
                                                _defaultParameterValues, data,null, OnOptimizationParametersTransfer);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error running backtest: {ex.Message}", "Backtest Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Displays trade signals as overlays on the active chart
        /// </summary>
        private void DisplaySignalsButton_Click(object sender, RoutedEventArgs e)
        {
            // Check if we have valid trade data to display
            if (LastTrades == null || LastTrades.Count == 0)
            {
                return;
            }
            // Get the active chart
            var activeChart = ChartWindow.ActiveChart;
            // Uses whichever chart is active, not OriginatingChartId.
            if (activeChart == null)
            {
                return;
            }
            // Set the trade list in the chart window
            activeChart.SetTradeList(LastTrades);

            // Force recreate the trade signals overlay
            activeChart.RemoveExistingTradeSignalsOverlay();
            // The overlay is recreated after SetTradeList so it is built from the new list.
            activeChart.AddNewOverlay("TradeSignals");

            // Update self-stop data with the latest trades
            if (LastTrades != null && LastTrades.Count > 0)
            {
                // The provider receives the same list instance as LastTrades, not a copy.
                BrivaNex.Services.TradeSignalProvider.CurrentTrades = LastTrades;
            }

            // Make sure the window is brought to the foreground
            var window = Window.GetWindow(activeChart);
            if (window != null)
            {
                window.Activate();
                window.Focus();
            }
            else
            {
                // If we couldn't get the window, try to activate the chart itself
                activeChart.Activate();
            }
        }

        /// <summary>
        /// Handles the Configure Optimization button click.
        /// </summary>
        private void ConfigureOptimization_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedStrategy == null)
            {
                MessageBox.Show("Please select a strategy first.", "No Strategy Selected",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Restoring needs both the ranges and the selection flags for this key. Flags are
            // written only in this method and always together with default values, so the
            // default-value lookup below finds an entry whenever this is true.
            var hasOptimizationSettings = _persistedOptimizationRanges.ContainsKey(SelectedStrategy.StrategyKey) &&
                                      _persistedOptimizationFlags.ContainsKey(SelectedStrategy.StrategyKey);

            var optimizationWindow = new OptimizationWindow(SelectedStrategy.Parameters);

            if (hasOptimizationSettings)
            {
                // Apply stored settings before showing dialog
                foreach (var range in optimizationWindow.Ranges)
                {
                    // Ranges are matched by parameter name. Names without a saved entry keep the
                    // values the window created.
                    if (_persistedOptimizationRanges[SelectedStrategy.StrategyKey].ContainsKey(range.ParameterName))
                    {
                        var savedRange = _persistedOptimizationRanges[SelectedStrategy.StrategyKey][range.ParameterName];
                        range.Min = savedRange.Min;
                        range.Max = savedRange.Max;
                        range.Step = savedRange.Step;
                    }

                    if (_persistedOptimizationFlags[SelectedStrategy.StrategyKey].ContainsKey(range.ParameterName))
                    {
                        range.IsSelected = _persistedOptimizationFlags[SelectedStrategy.StrategyKey][range.ParameterName];
                    }
                    if (_persistedDefaultValues[SelectedStrategy.StrategyKey].ContainsKey(range.ParameterName))
                    {
                        range.DefaultValue = _persistedDefaultValues[SelectedStrategy.StrategyKey][range.ParameterName];
                    }
                }

                optimizationWindow.RefreshRangesGrid();
            }

            optimizationWindow.Owner = this;
            var result = optimizationWindow.ShowDialog();

            if (result == true)
            {
                // ToDictionary throws on a repeated ParameterName, so names must be unique.
                // Selected parameters supply ranges. Unselected ones supply fixed values in
                // _defaultParameterValues.
                _selectedOptimizationRanges = optimizationWindow.SelectedParameters.ToDictionary(r => r.ParameterName,
                                                                                     r => (r.Min, r.Max, r.Step));

                _defaultParameterValues = optimizationWindow.UnselectedParameters.ToDictionary(
    r => r.ParameterName,
    r => r.DefaultValue);

                // Add these lines to copy selection flags
                if (!_persistedOptimizationFlags.ContainsKey(SelectedStrategy.StrategyKey))
                {
                    _persistedOptimizationFlags[SelectedStrategy.StrategyKey] = new Dictionary<string, bool>();
                }

                foreach (var range in optimizationWindow.Ranges)
                {
                    _persistedOptimizationFlags[SelectedStrategy.StrategyKey][range.ParameterName] = range.IsSelected;
                }

                if (!_persistedOptimizationRanges.ContainsKey(SelectedStrategy.StrategyKey))
                {
                    _persistedOptimizationRanges[SelectedStrategy.StrategyKey] = new Dictionary<string, (double Min, double Max, double Step)>();
                }

                _persistedOptimizationRanges[SelectedStrategy.StrategyKey] =
                    new Dictionary<string, (double Min, double Max, double Step)>(_selectedOptimizationRanges);

                // Add these lines
                if (!_persistedDefaultValues.ContainsKey(SelectedStrategy.StrategyKey))
                {
                    _persistedDefaultValues[SelectedStrategy.StrategyKey] = new Dictionary<string, double>();
                }

                _persistedDefaultValues[SelectedStrategy.StrategyKey] =
                    new Dictionary<string, double>(_defaultParameterValues);

                // From here _optimizationRanges is the same dictionary instance as
                // _selectedOptimizationRanges, so clearing one clears both.
                _optimizationRanges = _selectedOptimizationRanges;
                UpdateOptimizationDisplay();

                if (OptimizationPanel != null)
                    OptimizationPanel.Visibility = Visibility.Visible;

                // Raised explicitly because OptimizationButtonEnabled depends on a dictionary
                // count, and changes to that count raise no notification.
                OnPropertyChanged(nameof(OptimizationButtonEnabled));
            }
        }

        // Add this method to initialize the dialog properly when transferring optimization results
        private void OnOptimizationParametersTransfer(Dictionary<string, object> parameters)
        {
            // The transfer callback may arrive off the UI thread. It re-enters itself on the
            // dispatcher because the controls can only be touched there.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => OnOptimizationParametersTransfer(parameters));
                return;
            }

            // Transferred values go only into the controls, not into _persistedBacktestValues. A
            // display rebuild before the next run brings back the persisted or default values. A
            // backtest run is what persists them.
            try
            {
                // Transfer parameters to UI controls
                foreach (var param in parameters)
                {
                    // Only names with a control built by AddParameterControl are applied. Keys
                    // such as CompressionApplied and CompressionInterval have no control and are
                    // skipped, though they still count in the message below.
                    if (ParameterControls.TryGetValue(param.Key, out var control))
                    {
                        switch (control)
                        {
                            case TextBox textBox:
                                // Values are written with ToString in the current culture.
                                // int.Parse and double.Parse use the same culture when
                                // GetValueFromControl reads them back.
                                textBox.Text = param.Value?.ToString() ?? "";
                                break;
                            case CheckBox checkBox:
                                // Text that bool.TryParse rejects, such as a number, leaves the
                                // check box unchanged.
                                if (bool.TryParse(param.Value?.ToString(), out bool boolValue))
                                    checkBox.IsChecked = boolValue;
                                break;
                            case ComboBox comboBox:
                                var valueStr = param.Value?.ToString();
                                foreach (var item in comboBox.Items)
                                {
                                    if (item.ToString() == valueStr)
                                    {
                                        comboBox.SelectedItem = item;
                                        break;
                                    }
                                }
                                break;
                        }
                    }
                }

                // Invalidate the last backtest result since parameters have changed
                _lastBacktestResult = null;

                // Make sure optimization button state is refreshed
                OnPropertyChanged(nameof(OptimizationButtonEnabled));

                // Ask if they want to run immediately
                var result = MessageBox.Show(
                    $"Successfully transferred {parameters.Count} parameters from optimization results.\n\n" +
                    "Would you like to automatically run a backtest with the updated parameters?",
                    "Parameters Transferred",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                // On Yes, the run is queued back onto the dispatcher from a pool task, so this
                // handler returns before the backtest starts. The backtest itself still runs on
                // the UI thread, and RunBacktest catches its errors.
                if (result == MessageBoxResult.Yes)
                {
                    // Run the backtest on the UI thread
                    Task.Run(async () =>
                    {
                        await Dispatcher.InvokeAsync(async () =>
                        {
                            await RunBacktest(false); // Note: Using regular backtest, not optimization
                        });
                    });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error updating strategy parameters: {ex.Message}",
                    "Parameter Update Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        #endregion

        #region Main Chart Creation and Helper Methods

        private void CreateNewChartWithSignals()
        {
            // Get main window through application object
            var mainWindow = Application.Current.MainWindow as MainWindow;
            if (mainWindow == null)
            {
                throw new InvalidOperationException("Unable to access main window to create chart.");
            }

            // Store original symbol details
            var symbol = SelectedSymbol;
            var source = SelectedSource;

            // Create symbol selection result
            var symbolResult = new SymbolSelectionResult
            {
                SymbolName = symbol,
                Source = source,
                FilePath = $"{symbol}.csv",
                LoadingMode = _loadByDateRange ?
                    SymbolSelectorWindow.LoadingMode.DateRange :
                    SymbolSelectorWindow.LoadingMode.LastNBars,
                RequestedBarCount = _requestedBarCount,
                // Critical: Specify exactly what compression was used in backtest
                ApplyCompression = CompressionApplied,
                CompressionInterval = CompressionInterval
            };

            // Dates are passed only for a set range. MinValue on either end means bar-count
            // loading.
            if (_loadByDateRange && _startDate != DateTime.MinValue && _endDate != DateTime.MinValue)
            {
                symbolResult.StartDate = _startDate;
                symbolResult.EndDate = _endDate;
            }

            // This calls the same CreateChartWindow method used by OnChartPropertiesClick
            var filePath = $"{symbol}.csv"; // Use the exact format expected
            // Reaches a non-public MainWindow method by name through reflection. Renaming it or
            // changing its two string parameters fails only at runtime, with the exception below.
            var createMethod = typeof(MainWindow).GetMethod("CreateChartWindow",BindingFlags.Instance | BindingFlags.NonPublic);

            if (createMethod == null)
            {
                throw new InvalidOperationException("Could not access chart creation method.");
            }

            // Create chart with the SAME method used in OnChartPropertiesClick
            var newChart = (ChartWindow)createMethod.Invoke(mainWindow, new object[] { filePath, source });

            if (newChart == null)
            {
                throw new InvalidOperationException("Failed to create chart window.");
            }

            if (_loadByDateRange && _startDate != DateTime.MinValue && _endDate != DateTime.MinValue)
            {
                newChart.LoadDataByDateRange(symbol, source, _startDate, _endDate);
            }
            else
            {
                newChart.LoadDataByBarCount(symbol, source, _requestedBarCount);
            }

            // Schedule compression as an event after dataset is fully loaded
            if (CompressionApplied && CompressionInterval != 0)
            {
                // Schedule this as an event that runs after chart is fully initialized
                newChart.Dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        // Delay slightly to ensure dataset is actually ready
                        Task.Delay(500).ContinueWith(_ =>
                        {
                            // Task.Delay continues on a pool thread, so the chart is updated back
                            // through its dispatcher. CompressionApplied and CompressionInterval
                            // are read from this window when the callback runs, not when it was
                            // scheduled. Symbol and source were captured above.
                            newChart.Dispatcher.Invoke(() =>
                            {
                                // Now it's safe to apply compression as we know dataset exists
                                newChart.SwitchDataset(true, CompressionInterval);

                                // Update title to show compression
                                string compressionText = CompressionInterval > 0 ?
                                    $" - {CompressionInterval}min" :
                                    CompressionInterval == Compression.Daily ? " - Daily" :
                                    CompressionInterval == Compression.Weekly ? " - Weekly" :
                                    CompressionInterval == Compression.Monthly ? " - Monthly" :
                                    $" - Custom({CompressionInterval})";

                                newChart.Title = $"{symbol} ({source}){compressionText} - Backtest Results";
                            });
                        });
                    }),
                    System.Windows.Threading.DispatcherPriority.Background);
            }

            // Show the chart without applying a window style that prevents focus
            newChart.Show();

            // Wait until after compression is applied (if any) before adding signals
            // Schedule this as an event with a LOWER priority to run after compression
            newChart.Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    // Add a small delay to ensure compression has time to complete
                    Task.Delay(CompressionApplied && CompressionInterval != 0 ? 200 : 50).ContinueWith(_ =>
                    {
                        // Both deferred steps are queued at Background priority and then delayed.
                        // Compression waits 500 ms, and signals wait 200 ms, or 50 ms without
                        // compression. Each delay counts from when its queued callback runs.
                        // _lastBacktestResult and SelectedStrategy are read at that moment.
                        newChart.Dispatcher.Invoke(() =>
                        {
                            // Set the backtest results AFTER chart is fully loaded
                            newChart.SetBacktestResult(_lastBacktestResult, SelectedStrategy?.DisplayName, "Chart Backtest");

                            // Force add the overlay again - this is critical
                            newChart.AddNewOverlay("TradeSignals");

                            // Only set default title if no compression is applied
                            // (compression will have set the title already)
                            if (!CompressionApplied || CompressionInterval == 0)
                            {
                                // With compression, the compression callback sets the title
                                // instead.
                                newChart.Title = $"{symbol} ({source}) - Backtest Results";
                            }
                        });
                    });
                }),
                System.Windows.Threading.DispatcherPriority.Background);
        }

        private void ShowChartGuidanceMessage()
        {
            // Instead of trying to create a new chart, show a message asking the user to
            // create a chart first with the exact same compression settings
            var symbol = SelectedSymbol;
            // The compression text is empty without compression. Otherwise it starts with a space
            // so it reads after the symbol and source.
            var source = SelectedSource;

            // Determine what compression was applied
            string compressionText = CompressionApplied && CompressionInterval != 0 ?
                (CompressionInterval > 0 ? $" {CompressionInterval}-minute compression" :
                 CompressionInterval == Compression.Daily ? " Daily compression" :
                 CompressionInterval == Compression.Weekly ? " Weekly compression" :
                 CompressionInterval == Compression.Monthly ? " Monthly compression" :
                 $" Custom compression ({CompressionInterval})") : "";

            // Show a message explaining what to do
            MessageBox.Show(
                $"To view backtest signals on a chart:\n\n" +
                $"1. Create a chart for {symbol} ({source}){compressionText}\n" +
                $"2. Then click the Chart button again to display signals\n\n" +
                $"The Chart button will work once you have an active chart open with the same symbol and timeframe.",
                "Chart Required",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private void OptimizationMode_Changed(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton radio)
            {
                // Any radio button other than the one named RbOptimization turns optimization mode
                // off.
                IsOptimizationMode = radio.Name == "RbOptimization";
            }
        }

        /// <summary>
        /// Updates the visibility of the optimization panel based on whether optimization ranges are configured
        /// </summary>
        private void UpdateOptimizationPanelVisibility()
        {
            if (OptimizationPanel != null)
            {
                // The panel shows only while ranges are configured. The button property is raised
                // here because the count it depends on is not observed.
                OptimizationPanel.Visibility =
                   _selectedOptimizationRanges != null && _selectedOptimizationRanges.Count > 0 ?
                   Visibility.Visible : Visibility.Collapsed;

                // CRITICAL: Add this line to notify that the button state may have changed
                OnPropertyChanged(nameof(OptimizationButtonEnabled));
            }
        }

        /// <summary>
        /// Reads the parameter controls into a name-to-value map. The compression keys go in first,
        /// so a strategy parameter with the same name overwrites them. A value that fails to read
        /// is reported and left out rather than stopping the run. Parameters without a control are
        /// also left out.
        /// </summary>
        public Dictionary<string, object> GetParameterValues(StrategyDefinition strategyDef = null,
            Dictionary<string, FrameworkElement> paramControls = null,
            bool includeCompressionSettings = true)
        {            
            var parameters = new Dictionary<string, object>();
            // If no strategy definition or controls are specified, use the current ones
            var strategy = strategyDef ?? SelectedStrategy;
            var controls = paramControls ?? ParameterControls;

            // Include compression settings when requested
            if (includeCompressionSettings)
            {               
                parameters["CompressionApplied"] = CompressionApplied;
                parameters["CompressionInterval"] = CompressionInterval;
            }

            if (strategy != null)
            {
                foreach (var param in strategy.Parameters)
                {
                    if (controls.TryGetValue(param.Name, out var control))
                    {
                        try
                        {
                            var value = GetValueFromControl(control, param.Type);
                            parameters[param.Name] = value;
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show($"Error getting value for {param.Name}: {ex.Message}",
                                "Parameter Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }
            }

            return parameters;
        }

        /// <summary>
        /// The control must be what AddParameterControl builds for the type, or the cast throws: a
        /// CheckBox for Boolean, a TextBox otherwise. Integer and Double parse in the current
        /// culture and throw on empty text. An indeterminate check box reads as false.
        /// </summary>
        public object GetValueFromControl(FrameworkElement control, ParameterType type)
        {
            switch (type)
            {
                case ParameterType.Integer:
                    return int.Parse(((TextBox)control).Text);

                case ParameterType.Double:
                    return double.Parse(((TextBox)control).Text);

                case ParameterType.Boolean:
                    return ((CheckBox)control).IsChecked == true;

                default:
                    return ((TextBox)control).Text;
            }
        }

        /// <summary>
        /// Rebuilds the parameter rows from scratch. For each declared parameter, a persisted value
        /// for this strategy key wins over the declared default. The copy made for a persisted
        /// value carries only Name, Label, Type and DefaultValue.
        /// </summary>
        public void UpdateStrategyDisplay()
        {
            if (SelectedStrategy == null)
            {
                StrategyInfoPanel.Visibility = Visibility.Collapsed;
                _lastLoadedStrategyKey = null;
                return;
            }

            // Show the panel
            StrategyInfoPanel.Visibility = Visibility.Visible;

            // Update name
            StrategyNameText.Text = SelectedStrategy.DisplayName;

            // Update type and description
            if (!string.IsNullOrEmpty(SelectedStrategy.StrategyType))
            {
                StrategyTypeText.Text = SelectedStrategy.StrategyType;
                StrategyTypePanel.Visibility = Visibility.Visible;
            }
            else
            {
                StrategyTypePanel.Visibility = Visibility.Collapsed;
            }

            if (!string.IsNullOrEmpty(SelectedStrategy.Description))
            {
                StrategyDescriptionText.Text = SelectedStrategy.Description;
                StrategyDescriptionPanel.Visibility = Visibility.Visible;
            }
            else
            {
                StrategyDescriptionPanel.Visibility = Visibility.Collapsed;
            }

            // Create parameter controls
            ParameterPanel.Children.Clear();
            // The control map is cleared along with the panel so GetParameterValues never reads
            // controls that are no longer shown.
            ParameterControls.Clear();

            // Check if we need special persisted values
            bool hasPersistedValues = _persistedBacktestValues.ContainsKey(SelectedStrategy.StrategyKey);

            // Log available persisted parameters
            System.Diagnostics.Debug.WriteLine($"UpdateStrategyDisplay: Advanced strategies with persisted params: {
                string.Join(", ", _persistedBacktestValues.Keys)}");

            if (hasPersistedValues)
            {
                // Log specific parameter values for this strategy
                System.Diagnostics.Debug.WriteLine($"  Parameters for {SelectedStrategy.StrategyKey}: {
                    string.Join(", ", _persistedBacktestValues[SelectedStrategy.StrategyKey].Select(p => $"{p.Key}={p.Value}"))}");
            }

            // Create controls with persisted values when available
            foreach (var param in SelectedStrategy.Parameters)
            {
                // If we have persisted values for this strategy, use them instead
                if (hasPersistedValues &&
                    _persistedBacktestValues[SelectedStrategy.StrategyKey].TryGetValue(param.Name, out var persistedValue))
                {
                    // Create a modified parameter with the persisted value
                    var modifiedParam = new StrategyParameter
                    {
                        Name = param.Name,
                        Label = param.Label,
                        Type = param.Type,
                        DefaultValue = persistedValue  // Use the persisted value
                    };

                    // Add with persisted value
                    AddParameterControl(modifiedParam);
                }
                else
                {
                    // Add with original default value
                    AddParameterControl(param);
                }
            }

            // Add separator
            ParameterPanel.Children.Add(new Separator { Margin = new Thickness(0, 15, 0, 10) });

            // Create Entry Filters line
            var filterLine = CreateEntryFiltersLine(() => OpenFilterConfigDialog());
            // The filter line recreates _filterBadge at zero on every rebuild. Counts reappear
            // only after the filter dialog is confirmed again.
            ParameterPanel.Children.Add(filterLine);

            // Set last, so SetParameterValues sees the key only once the controls for it exist.
            _lastLoadedStrategyKey = SelectedStrategy.StrategyKey;
        }


        private bool _cancelButtonVisible;
        public bool CancelButtonVisible
        {
            get { return _cancelButtonVisible; }
            set
            {
                // Notifies only on an actual change.
                if (_cancelButtonVisible != value)
                {
                    _cancelButtonVisible = value;
                    OnPropertyChanged(nameof(CancelButtonVisible));
                }
            }
        }

        public void UpdateSymbolDisplay()
        {
            if (string.IsNullOrEmpty(SelectedSymbol))
            {
                SymbolInfoPanel.Visibility = Visibility.Collapsed;
                return;
            }

            // CRITICAL FIX: Check that the controls have been loaded from XAML
            // Just check if they're null (XAML generates these fields directly)
            if (SymbolInfoPanel == null)
                return; // Exit the method without trying to find controls manually

            // Make panel visible
            SymbolInfoPanel.Visibility = Visibility.Visible;

            // Update values if the controls exist
            if (SymbolNameText != null)
                SymbolNameText.Text = SelectedSymbol;

            if (SymbolSourceText != null)
                SymbolSourceText.Text = SelectedSource;

            // Update compression information
            string compressionText = "None";
            // Compression text shows when either the flag or a nonzero interval is set. Positive
            // intervals read as minutes, and -1 to -3 as daily, weekly and monthly.
            if (CompressionApplied || CompressionInterval != 0)
            {
                if (CompressionInterval > 0)
                {
                    compressionText = $"{CompressionInterval} minute";
                }
                else
                {
                    compressionText = CompressionInterval switch
                    {
                        Compression.Daily => "Daily",
                        Compression.Weekly => "Weekly",
                        Compression.Monthly => "Monthly",
                        _ => $"Custom ({CompressionInterval})"
                    };
                }
            }

            if (CompressionDisplayText != null)
                CompressionDisplayText.Text = compressionText;
        }
        /// <summary>
        /// Optional arguments let another panel reuse this method. By default it shows
        /// _selectedOptimizationRanges in this window, with one line per range such as "Length: 5
        /// to 50, step 5".
        /// </summary>
        public void UpdateOptimizationDisplay(Dictionary<string, (double Min, double Max, double Step)> ranges = null,
               TextBlock summaryControl = null, StackPanel detailsPanel = null)
        {
            // Use provided ranges or the instance field
            var ranges2 = ranges ?? _selectedOptimizationRanges;
            

            // Use provided controls or the instance controls
            var summary = summaryControl ?? OptimizationSummary;
            var details = detailsPanel ?? OptimizationDetails;

            summary.Text = $"Optimizing {ranges2.Count} parameters";
            details.Children.Clear();

            // Update button state
            OnPropertyChanged(nameof(OptimizationButtonEnabled));

            foreach (var range in ranges2)
            {
                var rangeText = new TextBlock
                {
                    Text = $"{range.Key}: {range.Value.Min} to {range.Value.Max}, step {range.Value.Step}",
                    Margin = new Thickness(5)
                };

                details.Children.Add(rangeText);
            }
        }

        // For cleaner access from BacktestRunner
        public Dictionary<string, (double Min, double Max, double Step)> GetSelectedOptimizationRanges()
        {
            // Returns the live dictionary, not a copy. Changes made by the caller alter this
            // window's state without notifying OptimizationButtonEnabled.
            return _selectedOptimizationRanges;
        }

        public Dictionary<string, double> GetDefaultParameterValues()
        {
            // Also the live dictionary; ClearOptimizationConfiguration empties it in place.
            return _defaultParameterValues;
        }

        #endregion

        #region UI Helper Methods

        /// <summary>
        /// Adds a parameter control to the UI panel.
        /// </summary>
        public void AddParameterControl(StrategyParameter parameter,
                                  StackPanel targetPanel = null,
                                  Dictionary<string, FrameworkElement> targetControls = null)
        {
            // The optional panel and control map let the same builder fill another panel. By
            // default it fills ParameterPanel and ParameterControls.
            var paramGrid = new Grid { Margin = new Thickness(0, 5, 0, 5) };
            var columns = paramGrid;
            var controls = targetControls ?? ParameterControls;
            var panel = targetPanel ?? ParameterPanel;

            columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
            columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });

            var label = new TextBlock
            {
                Text = parameter.Label,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            Grid.SetColumn(label, 0);
            columns.Children.Add(label);

            FrameworkElement control;
            switch (parameter.Type)
            {
                // Convert.ToBoolean gives false for null and accepts "True"/"False" text and
                // numbers, with nonzero as true. It throws on other strings.
                case ParameterType.Boolean:
                    var checkBox = new CheckBox
                    {
                        IsChecked = Convert.ToBoolean(parameter.DefaultValue),
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Left
                    };
                    control = checkBox;
                    break;

                case ParameterType.Integer:
                case ParameterType.String:
                default:
                    var textBox = new TextBox
                    {
                        Text = parameter.DefaultValue?.ToString() ?? "",
                        MinWidth = 60,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    control = textBox;
                    break;
            }

            Grid.SetColumn(control, 1);
            columns.Children.Add(control);

            // Store by parameter name
            controls[parameter.Name] = control;

            // A second parameter with the same name replaces the stored control reference, though
            // both rows stay in the panel.
            panel.Children.Add(paramGrid);
        }

        /// <summary>
        /// Creates the Entry Filters configuration line.
        /// </summary>
        private Grid CreateEntryFiltersLine(Action onConfigureClick)
        {
            var grid = new Grid { Margin = new Thickness(0, 5, 0, 5) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Parameter name
            var label = new TextBlock
            {
                Text = "Entry Filters",
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 10, 0)
            };
            Grid.SetColumn(label, 0);
            grid.Children.Add(label);

            // Badge (filter count indicator)
            _filterBadge = new TextBlock
            {
                Text = "🔍 0",
                Margin = new Thickness(0, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray),
                FontSize = 12
            };
            Grid.SetColumn(_filterBadge, 1);
            grid.Children.Add(_filterBadge);

            // Configure button
            var button = new Button
            {
                Content = "Configure...",
                Width = 100,
                HorizontalAlignment = HorizontalAlignment.Right,
                Padding = new Thickness(10, 5, 10, 5)
            };
            button.Click += (s, e) => onConfigureClick?.Invoke();
            Grid.SetColumn(button, 2);
            grid.Children.Add(button);

            return grid;
        }

        /// <summary>
        /// Opens the entry filters dialog for both long and short filters.
        /// </summary>
        private void OpenFilterConfigDialog()
        {
            try
            {

                // Filters are kept per strategy key. With no strategy selected they go under
                // "unknown".
                var dialog = new EntryFiltersDialog(SelectedStrategy?.StrategyKey ?? "unknown")
                {
                    Owner = Window.GetWindow(this),
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };

                if (dialog.ShowDialog() == true)
                {
                    var (longFilters, shortFilters) = dialog.GetFilterConfiguration();
                    // The badge changes only when the dialog is confirmed. Cancelling leaves the
                    // previous count.
                    UpdateFilterBadge(longFilters, shortFilters);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error opening filter configuration: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Updates the filter badge display with active filter counts.
        /// </summary>
        private void UpdateFilterBadge(Models.Filters.StrategyFilters longFilters, Models.Filters.StrategyFilters shortFilters)
        {
            if (_filterBadge == null) return;

            int longCount = longFilters?.CountActiveFilters() ?? 0;
            int shortCount = shortFilters?.CountActiveFilters() ?? 0;
            // Example: 2 long filters and 1 short filter show "🔍 3" in green. A null side counts
            // as zero.
            int totalCount = longCount + shortCount;

            _filterBadge.Text = $"🔍 {totalCount}";
            if (totalCount > 0)
            {
                _filterBadge.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green);
            }
            else
            {
                _filterBadge.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray);
            }

            var tooltip = totalCount == 0
                ? "No filters active"
                : $"Long: {longCount} filter(s), Short: {shortCount} filter(s)";
            System.Windows.Controls.ToolTipService.SetToolTip(_filterBadge, tooltip);
        }

        /// <summary>
        /// Fills the selector's shared in-memory cache only when it has nothing for the symbol,
        /// fetching the last two years up to today. Every failure is swallowed, so loading
        /// continues with whatever the data service finds.
        /// </summary>
        private async Task EnsureWebEODDataCached(string symbol)
        {
            try
            {
                if (string.IsNullOrEmpty(symbol)) return;

                // Check if data is already cached
                var cachedData = SymbolSelectorWindow.GetWebEODData(symbol);
                if (cachedData != null && cachedData.Count > 0)
                {
                    return;
                }

                // Load data silently
                var masterService = WebEODMasterDataService.Instance;
                var endDate = DateTime.Now.Date;
                var startDate = endDate.AddYears(-2);

                var stockData = await masterService.GetStockDataAsync(symbol, startDate, endDate, "EOD");

                if (stockData != null && stockData.Count > 0)
                {
                    SymbolSelectorWindow.SetWebEODData(symbol, stockData);
                    SymbolSelectorWindow.GetWebEODData(symbol); // Debug verification
                }
            }
            catch (Exception)
            {
            }
        }

        private async Task EnsureWeb30mDataCached(string symbol)
        {
            try
            {
                if (string.IsNullOrEmpty(symbol)) return;

                // Check if data is already cached
                var cachedData = SymbolSelectorWindow.GetWeb30mData(symbol);
                if (cachedData != null && cachedData.Count > 0)
                {
                    return;
                }

                // Load data silently
                var masterService = Web30mMasterDataService.Instance;
                var endDate = DateTime.Now.Date;
                // One year for 30-minute bars.
                var startDate = endDate.AddYears(-1); // Less data for 30m

                var stockData = await masterService.GetStockDataAsync(symbol, startDate, endDate, "30");

                if (stockData != null && stockData.Count > 0)
                {
                    SymbolSelectorWindow.SetWeb30mData(symbol, stockData);
                }
            }
            catch (Exception)
            {
            }
        }

        private async Task EnsureWeb5mDataCached(string symbol)
        {
            try
            {
                if (string.IsNullOrEmpty(symbol)) return;

                // Check if data is already cached
                var cachedData = SymbolSelectorWindow.GetWeb5mData(symbol);
                if (cachedData != null && cachedData.Count > 0)
                {
                    return;
                }

                // Load data silently
                var masterService = Web5mMasterDataService.Instance;
                var endDate = DateTime.Now.Date;
                // Three months for 5-minute bars.
                var startDate = endDate.AddMonths(-3); // Even less data for 5m

                var stockData = await masterService.GetStockDataAsync(symbol, startDate, endDate, "5");

                if (stockData != null && stockData.Count > 0)
                {
                    SymbolSelectorWindow.SetWeb5mData(symbol, stockData);
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region Private Fields and Events
        private StrategyDefinition _selectedStrategy;
        private string _selectedSymbol;
        private string _selectedSource;
        private List<MarketData> _preloadedBars;

        private string _lastLoadedStrategyKey;
        #endregion

        private bool _isOptimizationMode = false;
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private TextBox _userNotesTextBox;

        private void SaveNotes_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedStrategy != null && _userNotesTextBox != null)
            {
                UserNotesManager.SaveNotes(SelectedStrategy.StrategyKey, _userNotesTextBox.Text);
                MessageBox.Show("Notes saved successfully!", "Notes Saved", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Empties the range and default dictionaries in place. Every holder of those instances
        /// sees them empty, including _optimizationRanges and whatever received them from
        /// OptimizeStrategy or the getters. Persisted per-key settings are kept. This method raises
        /// no property change itself; the SelectedStrategy setter does.
        /// </summary>
        private void ClearOptimizationConfiguration()
        {
            // Only clear optimization-related state, not the UI values
            _selectedOptimizationRanges?.Clear();
            _defaultParameterValues?.Clear();

            // Hide optimization panel and buttons until properly configured
            if (OptimizationPanel != null)
                OptimizationPanel.Visibility = Visibility.Collapsed;
        }
    }
}
