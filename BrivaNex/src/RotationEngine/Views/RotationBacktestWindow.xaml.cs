/*
 * Collects rotation-backtest settings from the window's controls, runs the backtest
 * asynchronously, and shows the outcome as a text report, a trades grid and an equity curve.
 * RunBacktestButton_Click drives each run. It calls BuildConfiguration, CreateStrategy and
 * CreateAllocationStrategy to turn control values into engine inputs, then awaits either
 * OffsetBacktestEngine or BacktestEngine with a token that CancelButton_Click can trip. The
 * handlers share a few pieces of state. _loadedWatchlistName is set by file loads and cleared by
 * typed edits. _currentStockFilterConfig is replaced by the filter dialog or a loaded config, and
 * _lastResults/_lastConfig let results be redrawn. Named configurations round-trip through
 * BacktestConfigManager: BuildSavedConfig captures the controls and ApplyConfigToUI writes them
 * back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Threading;
using BrivaNex.RotationEngine.Adapters;
using BrivaNex.RotationEngine.Services;
using BrivaNex.RotationEngine.Interfaces;
using BrivaNex.RotationEngine.Models;
using BrivaNex.RotationEngine.Strategies;
using BrivaNex.RotationEngine.Allocation;
using BrivaNex.RotationEngine.Core;
using BrivaNex.RotationEngine.Scanner.Services;

namespace BrivaNex.RotationEngine.Views
{
    public partial class RotationBacktestWindow : Window
    {
        /// <summary>
        /// Created fresh for each run, then disposed and set to null in that run's finally block,
        /// so it is non-null only while a backtest is in flight.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;
        /// <summary>
        /// Holds the results of the latest run that finished. A run that throws or is cancelled
        /// never reaches the assignment, so the earlier results stay here for the equity-curve tab.
        /// </summary>
        private BacktestResults? _lastResults;
        /// <summary>
        /// Assigned before the engine starts, so a run that later fails still replaces it. On the
        /// offset path, the OffsetDays written during the run lands in this same object.
        /// </summary>
        private BacktestConfiguration? _lastConfig;  // Track config for offset display
        /// <summary>
        /// One manager serves the whole window lifetime for listing, saving, loading and deleting
        /// named configurations.
        /// </summary>
        private readonly BacktestConfigManager _configManager;
        /// <summary>
        /// Raised to true only while ApplyConfigToUI runs, and lowered in its finally block even
        /// when applying throws.
        /// </summary>
        private bool _isLoadingConfig;  // Flag to prevent selection changes during load

        /// <summary>
        /// The file name, without extension, of the watchlist the symbols came from, or empty for
        /// typed symbols. It feeds the offset calculation, the report header, the save dialog's
        /// default name and saved configs.
        /// </summary>
        private string _loadedWatchlistName = string.Empty;

        // Stock filter state
        private StockFilterConfiguration _currentStockFilterConfig = StockFilterConfiguration.Default;

        /// <summary>
        /// InitializeComponent must run first so the named controls exist before the defaults, the
        /// saved-config list and the filter label touch them.
        /// </summary>
        public RotationBacktestWindow()
        {
            InitializeComponent();
            _configManager = new BacktestConfigManager();
            InitializeDefaults();
            RefreshSavedConfigsList();
            UpdateFilterSummaryLabel();

            // Enforce max height on config scroll viewer based on window size
            // This prevents the config panel from taking too much vertical space
            this.SizeChanged += (s, e) =>
            {
                // For example, a 1000 px tall window gives 1000 * 0.55 - 80 = 470 px. Below about
                // 509 px the formula drops under 200, so the 200 px floor applies.
                var availableHeight = Math.Max(200, this.ActualHeight * 0.55 - 80); // Reserve space for output
                ConfigScrollViewer.MaxHeight = availableHeight;
            };
        }

        /// <summary>
        /// Runs once from the constructor to hook the symbol box and set the initial date range.
        /// </summary>
        private void InitializeDefaults()
        {
            // Clear loaded watchlist name when user manually edits symbols
            // (user is now in "Direct Entry" mode)
            SymbolsTextBox.TextChanged += (s, e) =>
            {
                // Only edits made while Direct Entry is checked clear the name. Callers that set
                // the text programmatically assign the name after the text, so a name they set
                // survives this hook.
                if (DirectEntryRadio.IsChecked == true)
                {
                    _loadedWatchlistName = string.Empty;
                }
            };

            // Default dates: 2 years back
            var endDate = DateTime.Now;
            // The range ends now and starts exactly two years earlier. BuildConfiguration falls
            // back to the same span when a picker is empty.
            var startDate = endDate.AddYears(-2);

            // Setting both pickers here means a run started straight away never needs the date
            // fallbacks.
            StartDatePicker.SelectedDate = startDate;
            EndDatePicker.SelectedDate = endDate;
        }

        /// <summary>
        /// A strategy change only refreshes regime row visibility. The strategy itself is read at
        /// run time by CreateStrategy.
        /// </summary>
        private void StrategyComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // ApplyConfigToUI also calls this handler directly, with null arguments, to refresh
            // visibility after loading.
            UpdateRegimeRowsVisibility();
        }

        /// <summary>
        /// Shows/hides both regime settings rows depending on the master filter checkbox.
        /// </summary>
        private void ApplyRegimeFilterCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            UpdateRegimeRowsVisibility();
        }

        /// <summary>
        /// Both regime rows follow the master checkbox alone, whatever strategy is selected. The
        /// null checks cover calls that arrive before the rows exist, such as events raised during
        /// InitializeComponent.
        /// </summary>
        private void UpdateRegimeRowsVisibility()
        {
            if (RegimeSettingsRow == null || RegimeIndexComboBox == null)
                return;

            // A missing checkbox counts as unchecked, so the rows are hidden.
            bool masterOn = ApplyRegimeFilterCheckBox?.IsChecked == true;

            RegimeSettingsRow.Visibility = masterOn ? Visibility.Visible : Visibility.Collapsed;
            // The advanced row is optional; when it is absent, only the main settings row is
            // toggled.
            if (RegimeAdvancedRow != null)
                RegimeAdvancedRow.Visibility = masterOn ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The stored filter settings are left untouched either way, so turning filters back on
        /// restores them. Only the button state and the summary label change.
        /// </summary>
        private void EnableStockFiltersCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // Returns quietly if the button does not exist yet, which can happen for checkbox
            // events raised during InitializeComponent.
            if (FilterSettingsButton == null)
                return;

            bool isEnabled = EnableStockFiltersCheckBox.IsChecked == true;
            FilterSettingsButton.IsEnabled = isEnabled;
            UpdateFilterSummaryLabel();
        }

        /// <summary>
        /// Passes the current filter settings and the regime flag to the dialog. On OK with a
        /// result, the whole config object is replaced.
        /// </summary>
        private void FilterSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            bool isRegimeEnabled = ApplyRegimeFilterCheckBox?.IsChecked == true;
            var dialog = new StockFilterSettingsDialog(_currentStockFilterConfig, isRegimeEnabled)
            {
                Owner = this
            };

            // Cancel or a null result leaves the previous settings and label unchanged.
            if (dialog.ShowDialog() == true && dialog.ResultConfig != null)
            {
                _currentStockFilterConfig = dialog.ResultConfig;
                
                // If regime filter is active, sync the index combo box with the filter index
                // so the UI is consistent with what the engine uses.
                if (isRegimeEnabled)
                {
                    // While the regime filter is on, the regime combo box decides the filter index
                    // and overrides whatever index the dialog returned. With no selected item, the
                    // index falls back to NIFTY.
                    var regimeSelectedItem = RegimeIndexComboBox.SelectedItem as ComboBoxItem;
                    _currentStockFilterConfig.FilterIndex = regimeSelectedItem?.Content?.ToString() ?? "NIFTY";
                }
                
                // Refreshed after the index sync so the label shows the final settings.
                UpdateFilterSummaryLabel();
            }
        }

        /// <summary>
        /// Produces one of three labels: filters off, filters on but none active, or the active
        /// filters joined by " | " with the rank depth appended. For example, active filters A and
        /// B with depth 3 give "A | B | Depth:3".
        /// </summary>
        private void UpdateFilterSummaryLabel()
        {
            // Returns quietly if the label has not been created yet.
            if (FilterSummaryLabel == null)
                return;

            if (EnableStockFiltersCheckBox.IsChecked != true)
            {
                FilterSummaryLabel.Content = "No filters active";
                return;
            }

            // Reads the window's stored settings, not a copy built by
            // BuildStockFilterConfiguration.
            var activeFilters = _currentStockFilterConfig.GetActiveFilters();
            if (activeFilters.Count == 0)
            {
                FilterSummaryLabel.Content = "Filters enabled but none configured — click Filter Settings...";
                return;
            }

            string summary = string.Join(" | ", activeFilters);
            summary += $" | Depth:{_currentStockFilterConfig.MaxRankDepth}";
            FilterSummaryLabel.Content = summary;
        }

        /// <summary>
        /// Shows only the extra inputs the chosen method uses, then overwrites the period boxes
        /// with that method's defaults.
        /// </summary>
        private void RegimeMethodComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (RegimePeriod2Label == null || RegimeThresholdLabel == null)
            {
                return;
            }

            // Selections that are not ComboBoxItem objects are ignored.
            if (RegimeMethodComboBox.SelectedItem is not ComboBoxItem selectedItem)
            {
                return;
            }

            string methodName = selectedItem.Content.ToString() ?? "SMA";
            // Per method: Dual EMA shows period 2 and the buffer, ADX shows the threshold only,
            // SMA shows the buffer only, and Hull MA shows none of the three.
            bool showPeriod2 = methodName == "Dual EMA";
            bool showThreshold = methodName == "ADX";
            bool showBuffer = methodName == "SMA" || methodName == "Dual EMA";

            RegimePeriod2Label.Visibility = showPeriod2 ? Visibility.Visible : Visibility.Collapsed;
            RegimePeriod2TextBox.Visibility = showPeriod2 ? Visibility.Visible : Visibility.Collapsed;
            RegimeThresholdLabel.Visibility = showThreshold ? Visibility.Visible : Visibility.Collapsed;
            RegimeThresholdTextBox.Visibility = showThreshold ? Visibility.Visible : Visibility.Collapsed;

            // Buffer controls: SMA and Dual EMA use a percent band ("Buffer %"), Dual EMA
            // re-labels it "Separation %" because it compares two MAs, not a price vs one MA.
            // Other methods don't use the buffer, so the controls are hidden for them.
            if (RegimeBufferLabel != null && RegimeBufferTextBox != null)
            {
                RegimeBufferLabel.Content = methodName == "Dual EMA" ? "Separation %:" : "Buffer %:";
                RegimeBufferLabel.Visibility = showBuffer ? Visibility.Visible : Visibility.Collapsed;
                RegimeBufferTextBox.Visibility = showBuffer ? Visibility.Visible : Visibility.Collapsed;
            }

            // Auto-suggest sensible defaults for each method when the selection changes.
            switch (methodName)
            {
                // Every method change overwrites the typed period, so a value the user entered is
                // lost on switching. These defaults match the fallbacks in
                // BuildRegimeConfiguration: 100 for SMA and Hull MA, 14 and 25 for ADX, and 20 and
                // 50 for Dual EMA.
                case "SMA":
                    RegimePeriodTextBox.Text = "100";
                    break;
                // Hull MA sets only the period; the threshold and period 2 boxes keep their
                // current text.
                case "Hull MA":
                    RegimePeriodTextBox.Text = "100";
                    break;
                case "ADX":
                    RegimePeriodTextBox.Text = "14";
                    RegimeThresholdTextBox.Text = "25";
                    break;
                // Dual EMA is the only case that writes period 2.
                case "Dual EMA":
                    RegimePeriodTextBox.Text = "20";
                    RegimePeriod2TextBox.Text = "50";
                    break;
            }
        }

        /// <summary>
        /// async void handler that runs one backtest end to end. The button is disabled until the
        /// finally block re-enables it, which prevents a second overlapping run and a second token
        /// source.
        /// </summary>
        private async void RunBacktestButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Disable buttons
                RunBacktestButton.IsEnabled = false;
                // The bar is reset to zero and shown before any work starts, so it never shows the
                // previous run's value.
                ProgressBar.Visibility = Visibility.Visible;
                ProgressBar.Value = 0;
                ResultsTextBox.Text = "Starting backtest...";

                // Create cancellation token
                _cancellationTokenSource = new CancellationTokenSource();

                // Build configuration FIRST (needed for offset calculation)
                var config = BuildConfiguration();
                // Stored before the run so DisplayResults can print the OffsetDays that the offset
                // path writes into this same object.
                _lastConfig = config;  // Track for offset display in results

                // Create strategy
                var strategy = CreateStrategy();
                // Both factories read their combo boxes directly and fall back to defaults for
                // unknown names.
                var allocationStrategy = CreateAllocationStrategy();

                // The provider and compressor are created per run and handed to whichever engine
                // is chosen.
                var provider = new WebDataProviderAdapter();
                var compressor = new DataCompressorAdapter();

                // Check if offset should be used for parallel backtest reality check
                if (UseOffsetCheckBox.IsChecked == true)
                {
                    // Use offset-aware backtest (enforces hash-based offset)
                    // Use current watchlist name or "DefaultBacktest" if manual input
                    string watchlistName = !string.IsNullOrEmpty(_loadedWatchlistName) ? _loadedWatchlistName : "DefaultBacktest";
                    // BuildConfiguration already fills NumDays with 15 when parsing fails, so this
                    // fallback only matters if that property is null. For typed symbols the name
                    // is always "DefaultBacktest", so every typed list gets the same offset for a
                    // given rebalance period.
                    int rebalanceDays = config.NumDays ?? 15;

                    // A new calculator is made per run; the offset depends only on the name and
                    // the rebalance days passed in.
                    var offsetCalculator = new HashBasedOffsetCalculator();

                    // Calculate offset deterministically from watchlist name
                    // Same name = same offset (reproducibility guaranteed)
                    int offset = offsetCalculator.CalculateOffset(watchlistName, rebalanceDays);

                    // Set the offset in config so it's displayed in results
                    config.OffsetDays = offset;

                    // The engine gets the offset both through config.OffsetDays and as its own
                    // argument.
                    var offsetEngine = new OffsetBacktestEngine(
                        config,
                        strategy,
                        allocationStrategy,
                        offset,
                        provider,
                        compressor);

                    // Each reported percentage goes straight to ProgressBar.Value;
                    // Dispatcher.Invoke runs the update on the UI thread.
                    var progress = new Progress<int>(value =>
                    {
                        Dispatcher.Invoke(() => ProgressBar.Value = value);
                    });

                    // The await resumes on the UI thread, so the display calls that follow can
                    // touch controls directly.
                    _lastResults = await offsetEngine.RunOffsetBacktestAsync(progress, _cancellationTokenSource.Token);
                }
                else
                {
                    // Use standard backtest
                    var engine = new BacktestEngine(
                        config,
                        strategy,
                        allocationStrategy,
                        provider,
                        compressor);

                    // Create progress reporter
                    var progress = new Progress<int>(value =>
                    {
                        // Same progress handling as the offset path.
                        Dispatcher.Invoke(() => ProgressBar.Value = value);
                    });

                    // Run backtest
                    _lastResults = await engine.RunBacktestAsync(progress, _cancellationTokenSource.Token);
                }

                // Display results
                DisplayResults(_lastResults);

                // Populate trades grid
                PopulateTradesGrid(_lastResults);

                // Display equity curve
                DisplayEquityCurve(_lastResults);
            }
            catch (OperationCanceledException)
            {
                // Cancellation only writes a message. The grid and chart keep showing the previous
                // run, and _lastResults is unchanged.
                ResultsTextBox.Text = "Backtest cancelled.";
            }
            catch (Exception ex)
            {
                // Catches any other failure, whether from building the config, the factories, the
                // engine or the display methods. The message goes to both the text box and a
                // dialog.
                ResultsTextBox.Text = $"Error: {ex.Message}";
                MessageBox.Show($"Backtest failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Re-enable buttons
                RunBacktestButton.IsEnabled = true;
                // The finally block runs on success, cancel and error alike, so the button always
                // comes back and the bar is hidden.
                ProgressBar.Visibility = Visibility.Collapsed;
                _cancellationTokenSource?.Dispose();
                // Setting the field to null makes a later Cancel click a no-op rather than a call
                // on a disposed source.
                _cancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Builds the backtest configuration from the window's fields, with the same fallbacks as
        /// BuildSavedConfig. The regime index is loaded only when the regime filter is on.
        /// </summary>
        private BacktestConfiguration BuildConfiguration()
        {
            // When the regime filter is off, RegimeIndex and RegimeConfig are both null and the
            // regime controls are not read.
            bool applyRegime = ApplyRegimeFilterCheckBox?.IsChecked == true;
            // Symbols are split on commas and line breaks, trimmed, emptied of blank pieces and
            // deduplicated case-sensitively in first-seen order; for example "A, B\r\nA,,C"
            // becomes A, B, C. Bad numbers fall back to 50, 2, 15 and 100000. Stop loss, take
            // profit and cost become null unless the value parses above zero, so "0" and "abc"
            // both mean off. UseWebEOD is true in live trading mode too.
            return new BacktestConfiguration
            {
                Symbols = SymbolsTextBox.Text
                    .Split(new[] { ',', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Distinct()
                    .ToList(),
                StartDate = StartDatePicker.SelectedDate ?? DateTime.Now.AddYears(-2),
                EndDate = EndDatePicker.SelectedDate ?? DateTime.Now,
                StrategyName = (StrategyComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Momentum (ROC)",
                AllocationMethod = (AllocationComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Fixed Amount",
                MomentumLookback = int.TryParse(LookbackTextBox.Text, out int lp) ? lp : 50,
                TopN = int.TryParse(TopNTextBox.Text, out int topN) ? topN : 2,
                NumDays = int.TryParse(RebalanceDaysTextBox.Text, out int numDays) ? numDays : 15,
                InitialCash = double.TryParse(InitialCashTextBox.Text, out double cash) ? cash : 100000,
                UseWebEOD = WebEODRadio.IsChecked == true || LiveTradingRadio.IsChecked == true,
                UseLiveTradingMode = LiveTradingRadio.IsChecked == true,
                RegimeIndex = applyRegime ? (RegimeIndexComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "NIFTY" : null,
                RegimeConfig = applyRegime ? BuildRegimeConfiguration() : null,
                ApplyRegimeFilter = applyRegime,
                StockFilterConfig = BuildStockFilterConfiguration(),
                StopLossPercent = double.TryParse(StopLossTextBox.Text, out double sl) && sl > 0 ? sl : null,
                TakeProfitPercent = double.TryParse(TakeProfitTextBox.Text, out double tp) && tp > 0 ? tp : null,
                TransactionCostPercent = double.TryParse(TransactionCostTextBox.Text, out double txCost) && txCost > 0 ? txCost : null
            };
        }

        /// <summary>
        /// Build StockFilterConfiguration from the current dialog state and checkbox.
        /// </summary>
        private StockFilterConfiguration BuildStockFilterConfiguration()
        {
            // Returns a fresh object whose Enabled comes from the checkbox, while every other
            // field is copied from the window's stored settings. A run or saved config therefore
            // reflects the checkbox even if the stored Enabled differs.
            return new StockFilterConfiguration
            {
                Enabled = EnableStockFiltersCheckBox.IsChecked == true,
                FilterIndex = _currentStockFilterConfig.FilterIndex,
                AbsoluteMomentumEnabled = _currentStockFilterConfig.AbsoluteMomentumEnabled,
                AbsoluteMomentumPeriod = _currentStockFilterConfig.AbsoluteMomentumPeriod,
                RelativeStrengthEnabled = _currentStockFilterConfig.RelativeStrengthEnabled,
                RelativeStrengthPeriod = _currentStockFilterConfig.RelativeStrengthPeriod,
                ADXRangeEnabled = _currentStockFilterConfig.ADXRangeEnabled,
                ADXPeriod = _currentStockFilterConfig.ADXPeriod,
                ADXMin = _currentStockFilterConfig.ADXMin,
                ADXMax = _currentStockFilterConfig.ADXMax,
                MaxRankDepth = _currentStockFilterConfig.MaxRankDepth,
                TrendFilterEnabled = _currentStockFilterConfig.TrendFilterEnabled,
                TrendFilterMAType = _currentStockFilterConfig.TrendFilterMAType,
                TrendFilterPeriod = _currentStockFilterConfig.TrendFilterPeriod,
                TrendFilterRequireAboveMA = _currentStockFilterConfig.TrendFilterRequireAboveMA
            };
        }

        /// <summary>
        /// Creates strategy instance based on the strategy combo box selection.
        /// </summary>
        private IRebalancingStrategy CreateStrategy()
        {
            // A direct cast: a selected item that is not a ComboBoxItem throws, while no selection
            // falls back to the momentum ROC name.
            var selectedItem = (ComboBoxItem)StrategyComboBox.SelectedItem;
            string strategyName = selectedItem?.Content?.ToString() ?? "Momentum (ROC)";

            // Any name without its own case, including an unexpected combo box entry, gets
            // MomentumROCStrategy.
            return strategyName switch
            {
                "Momentum (ROC)" => new MomentumROCStrategy(),
                "RSI Oversold" => new RSIOversoldStrategy(),
                "RSI Overbought" => new RSIOverboughtStrategy(),
                "Low Volatility (ATR%)" => new LowVolatilityATRStrategy(),
                _ => new MomentumROCStrategy()
            };
        }

        /// <summary>
        /// Reads the Regime Filter settings off the UI controls and produces a
        /// RegimeConfiguration.
        /// </summary>
        private RegimeConfiguration BuildRegimeConfiguration()
        {
            // The method is resolved first because the period fallback depends on it.
            var config = new RegimeConfiguration();

            // A missing selection or unknown text is treated as SMA.
            var methodName = (RegimeMethodComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "SMA";
            config.Method = methodName switch
            {
                "SMA" => BrivaNex.RotationEngine.Models.RegimeMethod.SMA,
                "Hull MA" => BrivaNex.RotationEngine.Models.RegimeMethod.HullMA,
                "ADX" => BrivaNex.RotationEngine.Models.RegimeMethod.ADX,
                "Dual EMA" => BrivaNex.RotationEngine.Models.RegimeMethod.DualEMA,
                _ => BrivaNex.RotationEngine.Models.RegimeMethod.SMA
            };

            // An unparsable, zero or negative period takes the method default: ADX 14, Dual EMA
            // 20, and 100 for SMA and Hull MA.
            if (int.TryParse(RegimePeriodTextBox.Text, out int parsedPeriod) && parsedPeriod > 0)
            {
                config.Period = parsedPeriod;
            }
            else
            {
                // Method-appropriate default
                config.Period = config.Method == BrivaNex.RotationEngine.Models.RegimeMethod.ADX ? 14
                                : config.Method == BrivaNex.RotationEngine.Models.RegimeMethod.DualEMA ? 20
                                : 100;
            }

            // Period 2 and the threshold are always filled, even for methods whose boxes are
            // hidden, so hidden boxes still contribute their current text. For example, a
            // threshold of "0" becomes 25.
            if (int.TryParse(RegimePeriod2TextBox.Text, out int parsedPeriod2) && parsedPeriod2 > 0)
            {
                config.Period2 = parsedPeriod2;
            }
            else
            {
                config.Period2 = 50;
            }

            if (double.TryParse(RegimeThresholdTextBox.Text, out double parsedThreshold) && parsedThreshold > 0)
            {
                config.Threshold = parsedThreshold;
            }
            else
            {
                config.Threshold = 25;
            }

            // Unlike the other fields, zero is accepted here. An unparsable buffer writes nothing,
            // so the property keeps RegimeConfiguration's own initial value. Only one of
            // SeparationPercent and BufferPercent is set, chosen by the method.
            if (RegimeBufferTextBox != null && double.TryParse(RegimeBufferTextBox.Text, out double parsedBuffer) && parsedBuffer >= 0)
            {
                // Dual EMA stores the value as SeparationPercent; other methods as BufferPercent.
                if (config.Method == BrivaNex.RotationEngine.Models.RegimeMethod.DualEMA)
                    config.SeparationPercent = parsedBuffer;
                else
                    config.BufferPercent = parsedBuffer;
            }

            // An unparsable or non-positive value gives 1 confirmation bar, so the result is
            // always at least 1.
            if (RegimeConfirmationBarsTextBox != null && int.TryParse(RegimeConfirmationBarsTextBox.Text, out int parsedConfirm) && parsedConfirm > 0)
            {
                config.ConfirmationBars = parsedConfirm;
            }
            else
            {
                config.ConfirmationBars = 1;
            }

            // Set only when a ComboBoxItem is selected; otherwise DefaultWhenMissing keeps the new
            // object's initial value. Text starting with "Bearish" maps to Bearish and any other
            // text maps to Bullish.
            if (RegimeFallbackComboBox is { SelectedItem: ComboBoxItem fallbackItem })
            {
                var fallbackText = fallbackItem.Content?.ToString() ?? string.Empty;
                config.DefaultWhenMissing = fallbackText.StartsWith("Bearish")
                    ? BrivaNex.RotationEngine.Models.RegimeFallback.Bearish
                    : BrivaNex.RotationEngine.Models.RegimeFallback.Bullish;
            }

            return config;
        }

        /// <summary>
        /// Creates allocation strategy based on the allocation combo box selection.
        /// </summary>
        private IAllocationStrategy CreateAllocationStrategy()
        {
            // Direct cast as in CreateStrategy. No selection falls back to "Fixed Amount", so only
            // an explicit non-fixed choice gives compounding.
            var selectedItem = (ComboBoxItem)AllocationComboBox.SelectedItem;
            string method = selectedItem?.Content?.ToString() ?? "Fixed Amount";

            return method switch
            {
                "Fixed Amount" => new FixedAllocationStrategy(),
                _ => new CompoundingAllocationStrategy()  // "Compounding" and all others default to compounding
            };
        }

        /// <summary>
        /// Builds the report as plain text in sections: header, performance metrics, excluded
        /// symbols, stock filter summary and trade summary. The result replaces the whole text box.
        /// </summary>
        private void DisplayResults(BacktestResults results)
        {
            var output = new System.Text.StringBuilder();

            output.AppendLine("=== PORTFOLIO ROTATION BACKTEST RESULTS ===");
            output.AppendLine();

            // Add watchlist name if loaded from file
            if (!string.IsNullOrEmpty(_loadedWatchlistName))
            {
                // The watchlist line appears only for symbols loaded from a file or from a saved
                // config that recorded a watchlist.
                output.AppendLine($"Watchlist: {_loadedWatchlistName}");
            }
            
            // Add strategy name
            output.AppendLine($"Strategy: {results.StrategyUsed}");
            output.AppendLine($"Allocation Method: {results.AllocationMethod}");
            output.AppendLine($"Period: {results.BacktestStartDate:yyyy-MM-dd} to {results.BacktestEndDate:yyyy-MM-dd}");
            
            // Show first trade date and lookback info
            if (results.Trades.Any())
            {
                // Orders by date so the first trade is the earliest, whatever order the list is
                // in.
                var firstTrade = results.Trades.OrderBy(t => t.Date).First();
                // The lookback is parsed again from the text box, with the same fallback of 50,
                // rather than taken from the results.
                int lookbackPeriod = int.TryParse(LookbackTextBox.Text, out int lp) ? lp : 50;
                
                output.AppendLine($"Lookback Period: {lookbackPeriod} trading days");
                output.AppendLine($"First Trade Date: {firstTrade.Date:yyyy-MM-dd} (after {lookbackPeriod}-day lookback)");
            }
            
            // Show offset info if applicable
            if (_lastConfig != null && _lastConfig.OffsetDays > 0)
            {
                // Printed only for a positive offset. An offset of zero, even on the offset path,
                // prints the "no offset" line; _lastConfig is null only before any run.
                output.AppendLine($"Offset: {_lastConfig.OffsetDays} trading days");
                if (results.ActualOffsetStartDate.HasValue)
                {
                    output.AppendLine($"Actual Start Date (with offset): {results.ActualOffsetStartDate.Value:yyyy-MM-dd}");
                }
            }
            else if (_lastConfig != null)
            {
                output.AppendLine("Offset: 0 trading days (no offset applied)");
            }

            // N2 formats amounts with thousands separators and two decimals.
            output.AppendLine($"Initial Capital: ₹{results.InitialCash:N2}");
            output.AppendLine($"Final Equity: ₹{results.FinalEquity:N2}");
            output.AppendLine();

            // Check if transaction costs were applied
            // Use TotalTransactionCosts to determine if costs were applied (handles 0.0 cost case)
            bool hasTransactionCosts = results.Metrics.TotalTransactionCosts > 0;

            output.AppendLine("=== PERFORMANCE METRICS ===");

            // Show gross vs net metrics if costs were applied
            if (hasTransactionCosts)
            {
                var totalCosts = results.Metrics.TotalTransactionCosts;
                // Cost drag is in percentage points. For example, a gross return of 12.50% and a
                // net return of 11.20% give a drag of 1.30 pp.
                var returnImpact = results.Metrics.GrossTotalReturn - results.Metrics.TotalReturn;

                output.AppendLine($"Gross Return: {results.Metrics.GrossTotalReturn:F2}% (return before costs)");
                output.AppendLine($"Total Costs Paid: ₹{totalCosts:N2} (sum of round-trip costs across all paired trades)");
                output.AppendLine($"Cost Drag: {returnImpact:F2} pp (gross return minus net return)");
                output.AppendLine($"Net Return: {results.Metrics.TotalReturn:F2}%");
                output.AppendLine($"Gross CAGR: {results.Metrics.GrossCAGR:F2}%");
                output.AppendLine($"Net CAGR: {results.Metrics.CAGR:F2}%");
            }
            else
            {
                // Without costs, gross and net are the same, so only a single return and CAGR are
                // shown.
                output.AppendLine($"Total Return: {results.Metrics.TotalReturn:F2}%");
                output.AppendLine($"CAGR: {results.Metrics.CAGR:F2}%");
            }

            // Win rate uses one decimal place; the other percentages use two.
            output.AppendLine($"Win Rate: {results.Metrics.WinRate:F1}%");
            output.AppendLine($"Total Trades: {results.Metrics.TotalTrades}");
            output.AppendLine($"Winners: {results.Metrics.Winners}");
            output.AppendLine($"Losers: {results.Metrics.Losers}");
            output.AppendLine($"Total Gains: ₹{results.Metrics.TotalGains:N2}");
            output.AppendLine($"Total Losses: ₹{results.Metrics.TotalLosses:N2}");
            var drawdownDate = results.Metrics.MaxDrawdownDate;
            // The date suffix is omitted when no drawdown date was recorded.
            var drawdownDateStr = drawdownDate.HasValue ? $" (on {drawdownDate.Value:yyyy-MM-dd})" : "";
            output.AppendLine($"Max Drawdown: {results.Metrics.MaxDrawdown:F2}%{drawdownDateStr}");

            // A Sharpe ratio of exactly zero is left out, so a computed zero looks the same as a
            // missing value.
            if (results.Metrics.SharpeRatio != 0)
            {
                output.AppendLine($"Sharpe Ratio: {results.Metrics.SharpeRatio:F3}");
            }

            output.AppendLine();

            // Each excluded symbol gets its own line, and the section only appears when at least
            // one symbol was excluded.
            if (results.ExcludedSymbols.Any())
            {
                output.AppendLine("=== EXCLUDED SYMBOLS ===");
                foreach (var sym in results.ExcludedSymbols)
                {
                    output.AppendLine($"- {sym}");
                }
                output.AppendLine();
            }

            // Stock filter summary
            if (results.StockFilterSummary != null && results.StockFilterSummary.FilteringEnabled)
            {
                output.AppendLine("=== STOCK FILTER SUMMARY ===");
                output.AppendLine("Stock Filters: Enabled");
                // The filter list line is skipped when the list is null or empty.
                if (results.StockFilterSummary.ActiveFilters is { Count: > 0 })
                {
                    output.AppendLine($"Filters Active: {string.Join(", ", results.StockFilterSummary.ActiveFilters)}");
                }
                output.AppendLine($"Times Rank 1 Selected: {results.StockFilterSummary.Rank1Selected}");
                output.AppendLine($"Times Rank 2 Selected: {results.StockFilterSummary.Rank2Selected}");
                output.AppendLine($"Times Rank 3 Selected: {results.StockFilterSummary.Rank3Selected}");
                // Ranks 1 to 3 are always printed; the rank 4+ line appears only when that count
                // is above zero.
                if (results.StockFilterSummary.RankNSelected > 0)
                {
                    output.AppendLine($"Times Rank 4+ Selected: {results.StockFilterSummary.RankNSelected}");
                }
                output.AppendLine($"Times No Stock Qualified: {results.StockFilterSummary.NoStockQualified} (went to cash)");
                output.AppendLine();
            }

            output.AppendLine("=== TRADE SUMMARY ===");
            output.AppendLine($"Total individual trades: {results.Trades.Count}");
            output.AppendLine($"Paired trades (complete buy-sell cycles): {results.PairedTrades.Count}");

            // The average divides total costs by individual trades, buys and sells alike, not by
            // paired trades. For example, 500 in costs over 20 trades gives 25.00. The count check
            // prevents division by zero.
            if (hasTransactionCosts && results.Trades.Count > 0)
            {
                var totalCosts = results.Metrics.TotalTransactionCosts;
                var avgCostPerTrade = totalCosts / results.Trades.Count;
                output.AppendLine($"Average Cost per Trade: ₹{avgCostPerTrade:N2}");

                // Cost as percentage of profit (if profitable)
                var grossGains = results.Metrics.GrossTotalGains;
                if (grossGains > 0)
                {
                    // For example, 500 in costs against 10000 in gross gains gives 5.00%. Gains of
                    // zero or less skip this line, which avoids a division by zero.
                    var costPercentOfGains = (totalCosts / grossGains) * 100;
                    output.AppendLine($"Cost as % of Gross Gains: {costPercentOfGains:F2}%");
                }
            }

            ResultsTextBox.Text = output.ToString();
        }

        /// <summary>
        /// Binds one display row per trade, with a running equity and drawdown built only from
        /// trades that carry a P&amp;L.
        /// </summary>
        private void PopulateTradesGrid(BacktestResults results)
        {
            if (results.Trades != null && results.Trades.Any())
            {
                // Equity and peak both start at initial cash. Trades without a P&L leave them
                // unchanged and show blank Equity and Drawdown cells.
                double cumulativeEquity = results.InitialCash;
                double peakEquity = results.InitialCash;

                // Select walks the trades in list order, and ToList evaluates it once right away,
                // so the running totals captured by the lambda advance exactly once per trade. For
                // example, with 100000 cash, a P&L of +5000 gives 105000 at 0.00%, then -3000
                // gives 102000 and (102000 - 105000) / 105000 * 100 = -2.86%.
                TradesDataGrid.ItemsSource = results.Trades.Select(t =>
                {
                    // Calculate EOD equity after this trade
                    string eodEquityStr = "";
                    string drawdownStr = "";
                    if (t.Pnl.HasValue)
                    {
                        cumulativeEquity += t.Pnl.Value;
                        if (cumulativeEquity > peakEquity) peakEquity = cumulativeEquity;
                        // The drawdown is zero or negative. The positive-peak check avoids
                        // dividing by zero when initial cash is zero or less.
                        double drawdownPct = peakEquity > 0 ? (cumulativeEquity - peakEquity) / peakEquity * 100 : 0;
                        eodEquityStr = cumulativeEquity.ToString("F2");
                        drawdownStr = drawdownPct.ToString("F2") + "%";
                    }

                    // The grid's columns bind to these anonymous property names. Regime shows Yes
                    // or No, or N/A when the trade has no regime flag.
                    return new
                    {
                        Symbol = t.Symbol,
                        Action = t.Action,
                        Date = t.Date.ToString("yyyy-MM-dd"),
                        Price = t.Price.ToString("F2"),
                        Shares = t.Shares,
                        Pnl = t.Pnl?.ToString("F2") ?? "",
                        Equity = eodEquityStr,
                        Drawdown = drawdownStr,
                        ReturnPct = t.ReturnPct.HasValue ? t.ReturnPct.Value.ToString("F1") + "%" : "",
                        HoldingDays = t.HoldingDays?.ToString() ?? "",
                        Regime = t.RegimeActive.HasValue ? (t.RegimeActive.Value ? "Yes" : "No") : "N/A",
                        LiveUpdate = t.LiveUpdate ?? ""
                    };
                }).ToList();
            }
            else
            {
                // Clearing the source stops a previous run's rows from lingering after a run with
                // no trades.
                TradesDataGrid.ItemsSource = null;
            }
        }

        /// <summary>
        /// Shows the chart with the curve, or the placeholder when there are no results or no
        /// points.
        /// </summary>
        private void DisplayEquityCurve(BacktestResults results)
        {
            if (results != null && results.EquityCurve != null && results.EquityCurve.Any())
            {
                // Hide placeholder, show chart
                ChartPlaceholder.Visibility = Visibility.Collapsed;
                EquityCurveChart.Visibility = Visibility.Visible;
                // Pass initial cash so chart can compute correct drawdown
                EquityCurveChart.SetData(results.EquityCurve, results.InitialCash);
            }
            else
            {
                // Show placeholder
                ChartPlaceholder.Visibility = Visibility.Visible;
                EquityCurveChart.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Reads a symbol file, writes its symbols comma-joined into the text box, switches to file
        /// mode and records the file name as the watchlist name. The folder under the application
        /// base directory is created first so the dialog can open in it.
        /// </summary>
        private void LoadFileButton_Click(object sender, RoutedEventArgs e)
        {
            // Get UserData/Watchlists folder as initial directory
            var projectRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserData", "Watchlists");
            if (!Directory.Exists(projectRoot))
            {
                Directory.CreateDirectory(projectRoot);
            }

            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select Symbol File",
                Filter = "Text Files (*.txt)|*.txt|All Files (*.*)|*.*",
                Multiselect = false,
                InitialDirectory = projectRoot
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    // A read failure throws before anything is changed, so the text box and
                    // watchlist name stay as they were.
                    string[] lines = File.ReadAllLines(dialog.FileName);

                    // Parse lines: handle dual format (SYMBOL,chartXX.txt) and single format (SYMBOL)
                    var symbols = new List<string>();
                    foreach (var line in lines)
                    {
                        var trimmedLine = line.Trim();
                        // Blank and whitespace-only lines are skipped, so they add no empty
                        // symbols.
                        if (string.IsNullOrEmpty(trimmedLine))
                            continue;

                        // Examples: "ABC" gives ABC, and "ABC,chart01.txt" gives ABC because the
                        // second column ends in .txt. "ABC,XYZ" gives XYZ, because a second column
                        // that is not a file name wins. Columns after the second are ignored, and
                        // duplicates are kept here until BuildConfiguration removes them.
                        var parts = trimmedLine.Split(',');
                        if (parts.Length >= 2)
                        {
                            var symbol = parts[0].Trim();
                            var token = parts[1].Trim();

                            // If the second column is a chart file name (ends with .txt), use the symbol;
                            // otherwise use the second column
                            if (!token.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                            {
                                symbols.Add(token);
                            }
                            else
                            {
                                symbols.Add(symbol);
                            }
                        }
                        else
                        {
                            // Single format: use the symbol itself
                            symbols.Add(parts[0].Trim());
                        }
                    }

                    // The text is set before the radio and the name. If Direct Entry is still
                    // checked, the text-change hook clears the name, and the assignment below then
                    // restores it.
                    var loadedSymbols = symbols.ToArray();

                    // Load all symbols from file
                    SymbolsTextBox.Text = string.Join(",", loadedSymbols);

                    // Select File Load radio button
                    FileLoadRadio.IsChecked = true;

                    // Store the watchlist name for backtest metadata
                    _loadedWatchlistName = Path.GetFileNameWithoutExtension(dialog.FileName);
                }
                catch (Exception ex)
                {
                    // Errors from reading the file are reported in a dialog, and the window state
                    // is left unchanged.
                    MessageBox.Show($"Error loading file: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Only requests cancellation. The run's own catch block reports it once the engine throws
        /// OperationCanceledException.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // With no run in progress, the field is null and nothing happens.
            _cancellationTokenSource?.Cancel();
        }

        /// <summary>
        /// Closes the window without cancelling any run in progress.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Applies the active style to the chosen tab button and the normal style to the other two.
        /// </summary>
        private void SetActiveTab(Button activeTab)
        {
            var activeStyle = (Style)FindResource("ActiveTabButton");
            var normalStyle = (Style)FindResource("TabButton");
            foreach (var tab in new[] { ResultsTab, TradesTab, EquityCurveTab })
            {
                // ClearValue removes any locally set Background so the style's background can show
                // through.
                tab.ClearValue(Button.BackgroundProperty);
                tab.Style = tab == activeTab ? activeStyle : normalStyle;
            }
        }

        /// <summary>
        /// Shows the text report and hides the grid and the chart panel.
        /// </summary>
        private void ResultsTab_Click(object sender, RoutedEventArgs e)
        {
            SetActiveTab(ResultsTab);
            ResultsPanel.Visibility = Visibility.Visible;
            TradesDataGrid.Visibility = Visibility.Collapsed;
            EquityCurvePanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Shows the trades grid and hides the report and the chart panel.
        /// </summary>
        private void TradesTab_Click(object sender, RoutedEventArgs e)
        {
            SetActiveTab(TradesTab);
            ResultsPanel.Visibility = Visibility.Collapsed;
            TradesDataGrid.Visibility = Visibility.Visible;
            EquityCurvePanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Shows the chart panel and redraws the last results, so the chart reflects the latest run
        /// whenever this tab is opened.
        /// </summary>
        private void EquityCurveTab_Click(object sender, RoutedEventArgs e)
        {
            SetActiveTab(EquityCurveTab);
            ResultsPanel.Visibility = Visibility.Collapsed;
            TradesDataGrid.Visibility = Visibility.Collapsed;
            EquityCurvePanel.Visibility = Visibility.Visible;
            // Reload equity curve if we have results
            if (_lastResults != null && _lastResults.EquityCurve != null && _lastResults.EquityCurve.Any())
            {
                // Redrawn only when points exist; otherwise the panel keeps whatever it last
                // showed.
                DisplayEquityCurve(_lastResults);
            }
        }

        // Data Source Radio Button Handlers
        private void WebEODRadio_Checked(object sender, RoutedEventArgs e)
        {
            // No action needed
        }

        /// <summary>
        /// Live trading moves the end date to now. BuildConfiguration then sets both UseWebEOD and
        /// UseLiveTradingMode.
        /// </summary>
        private void LiveTradingRadio_Checked(object sender, RoutedEventArgs e)
        {
            // Set end date to today for live trading mode
            EndDatePicker.SelectedDate = DateTime.Now;
        }

        // ==================== Saved Config Methods ====================

        /// <summary>
        /// Refreshes the saved configurations list in the combo box.
        /// </summary>
        private void RefreshSavedConfigsList()
        {
            // Replaces the list with the manager's current names.
            var configNames = _configManager.GetAllConfigNames();
            SavedConfigsComboBox.ItemsSource = configNames;
            if (configNames.Count > 0)
            {
                // Leaving nothing selected keeps the Load and Delete buttons disabled through the
                // selection handler. An empty list has no selection anyway.
                SavedConfigsComboBox.SelectedIndex = -1; // Don't auto-select
            }
        }

        /// <summary>
        /// Handles selection change in saved configs combo box.
        /// Enables/disables action buttons based on selection.
        /// </summary>
        private void SavedConfigsComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Load and Delete are enabled only while a name is selected.
            bool hasSelection = SavedConfigsComboBox.SelectedItem != null;
            LoadConfigButton.IsEnabled = hasSelection;
            DeleteConfigButton.IsEnabled = hasSelection;
        }

        /// <summary>
        /// Refreshes the saved configs list when the refresh button is clicked.
        /// </summary>
        private void RefreshConfigsButton_Click(object sender, RoutedEventArgs e)
        {
            // Re-reads names from the manager, which picks up changes made outside this window.
            RefreshSavedConfigsList();
        }

        /// <summary>
        /// Saves the current UI state as a named configuration.
        /// </summary>
        private void SaveConfigButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Show dialog to get config name
                var dialog = new SaveConfigDialog();
                // The dialog is pre-filled with the watchlist name when symbols came from a file.
                if (!string.IsNullOrEmpty(_loadedWatchlistName))
                {
                    dialog.ConfigName = _loadedWatchlistName;
                }
                // Cancelling the dialog saves nothing and shows no message.
                if (dialog.ShowDialog() != true)
                {
                    return;
                }

                // The name is trimmed before the empty check, so a whitespace-only name is
                // rejected.
                string configName = dialog.ConfigName.Trim();
                if (string.IsNullOrWhiteSpace(configName))
                {
                    MessageBox.Show("Please enter a configuration name.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Check if config already exists
                if (_configManager.Exists(configName))
                {
                    // An existing name is overwritten only on Yes; No or closing the box returns
                    // without saving.
                    var result = MessageBox.Show(
                        $"A configuration named '{configName}' already exists. Do you want to overwrite it?",
                        "Confirm Overwrite",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);

                    if (result != MessageBoxResult.Yes)
                        return;
                }

                // Build config from UI
                var config = BuildSavedConfig(configName);

                // Save
                _configManager.Save(config);

                // Refresh list and select the newly saved config
                RefreshSavedConfigsList();
                // After the list is refreshed, the entry equal to the saved name is selected,
                // which also enables Load and Delete.
                SavedConfigsComboBox.SelectedItem = configName;

                MessageBox.Show($"Configuration '{configName}' saved successfully.", "Saved", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Any exception from building or saving is reported in a dialog rather than
                // propagated.
                MessageBox.Show($"Error saving configuration: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Loads a saved configuration and populates the UI.
        /// </summary>
        private void LoadConfigButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Items are the name strings from the manager, so a plain string cast reads the
                // selection.
                string? selectedName = SavedConfigsComboBox.SelectedItem as string;
                if (string.IsNullOrEmpty(selectedName))
                {
                    MessageBox.Show("Please select a configuration to load.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var config = _configManager.Load(selectedName);
                // A null result means the manager found no config under that name.
                if (config == null)
                {
                    MessageBox.Show($"Could not find configuration '{selectedName}'.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Apply to UI
                ApplyConfigToUI(config);

                MessageBox.Show($"Configuration '{selectedName}' loaded successfully.", "Loaded", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading configuration: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Deletes the selected saved configuration.
        /// </summary>
        private void DeleteConfigButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string? selectedName = SavedConfigsComboBox.SelectedItem as string;
                if (string.IsNullOrEmpty(selectedName))
                {
                    MessageBox.Show("Please select a configuration to delete.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Deletion happens only on Yes; No or closing the box changes nothing.
                var result = MessageBox.Show(
                    $"Are you sure you want to delete the configuration '{selectedName}'?",
                    "Confirm Delete",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (result != MessageBoxResult.Yes)
                    return;

                // The list is refreshed only when the manager reports success, and a false result
                // shows an error instead.
                if (_configManager.Delete(selectedName))
                {
                    RefreshSavedConfigsList();
                    MessageBox.Show($"Configuration '{selectedName}' deleted.", "Deleted", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show($"Could not delete configuration '{selectedName}'.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error deleting configuration: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds a SavedBacktestConfig from the current UI state.
        /// </summary>
        private Models.SavedBacktestConfig BuildSavedConfig(string configName)
        {
            // Mirrors BuildConfiguration with some differences. Symbols are stored as the raw
            // trimmed text rather than a split list. UseWebEOD records the web EOD radio alone.
            // The regime index and regime settings are captured even when the filter is off, so
            // they come back when it is re-enabled. CreatedDate and LastModified are both set to
            // now.
            var config = new Models.SavedBacktestConfig
            {
                ConfigName = configName,
                CreatedDate = DateTime.Now,
                LastModified = DateTime.Now,
                StartDate = StartDatePicker.SelectedDate ?? DateTime.Now.AddYears(-2),
                EndDate = EndDatePicker.SelectedDate ?? DateTime.Now,
                StrategyName = (StrategyComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Momentum (ROC)",
                AllocationMethod = (AllocationComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Fixed Amount",
                LookbackPeriod = int.TryParse(LookbackTextBox.Text, out int lp) ? lp : 50,
                TopN = int.TryParse(TopNTextBox.Text, out int topN) ? topN : 2,
                NumDays = int.TryParse(RebalanceDaysTextBox.Text, out int numDays) ? numDays : 15,
                InitialCash = double.TryParse(InitialCashTextBox.Text, out double cash) ? cash : 100000,
                UseOffset = UseOffsetCheckBox.IsChecked == true,
                UseWebEOD = WebEODRadio.IsChecked == true,
                UseLiveTradingMode = LiveTradingRadio.IsChecked == true,
                Symbols = SymbolsTextBox.Text.Trim(),
                WatchlistName = _loadedWatchlistName,
                RegimeIndex = (RegimeIndexComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "NIFTY",
                RegimeConfig = BuildRegimeConfiguration(),
                ApplyRegimeFilter = ApplyRegimeFilterCheckBox?.IsChecked == true,
                StockFilterConfig = BuildStockFilterConfiguration(),
                StopLossPercent = double.TryParse(StopLossTextBox.Text, out double sl) && sl > 0 ? sl : null,
                TakeProfitPercent = double.TryParse(TakeProfitTextBox.Text, out double tp) && tp > 0 ? tp : null,
                TransactionCostPercent = double.TryParse(TransactionCostTextBox.Text, out double txCost) && txCost > 0 ? txCost : null
            };

            // The caller passes this to the manager's Save; an existing config with the same name
            // is overwritten after the user confirms.
            return config;
        }

        /// <summary>
        /// Applies a saved configuration to the UI.
        /// </summary>
        private void ApplyConfigToUI(Models.SavedBacktestConfig config)
        {
            // Raised before any control changes and lowered in finally, so an exception while
            // applying cannot leave it set.
            _isLoadingConfig = true;
            try
            {
                // Dates
                StartDatePicker.SelectedDate = config.StartDate;
                EndDatePicker.SelectedDate = config.EndDate;

                // Strategy and Allocation
                SelectComboBoxItemByContent(StrategyComboBox, config.StrategyName);
                // A name that matches no item leaves the current selection, so an unknown strategy
                // keeps whatever was shown.
                SelectComboBoxItemByContent(AllocationComboBox, config.AllocationMethod);

                // Optimization parameters
                LookbackTextBox.Text = config.LookbackPeriod.ToString();
                TopNTextBox.Text = config.TopN.ToString();
                RebalanceDaysTextBox.Text = config.NumDays.ToString();
                // F0 rounds to whole units, so 100000.75 is shown as "100001".
                InitialCashTextBox.Text = config.InitialCash.ToString("F0");

                // Run options
                UseOffsetCheckBox.IsChecked = config.UseOffset;

                // Data source
                WebEODRadio.IsChecked = config.UseWebEOD;
                // If the live radio was not already checked, its Checked handler runs now and
                // replaces the end date just applied with the current time.
                LiveTradingRadio.IsChecked = config.UseLiveTradingMode;

                // Symbols
                SymbolsTextBox.Text = config.Symbols;
                // Assigned after the text because the text-change hook may clear the name while
                // Direct Entry is checked.
                _loadedWatchlistName = config.WatchlistName ?? string.Empty;

                // If config came from a saved watchlist, select File Load mode
                if (!string.IsNullOrEmpty(config.WatchlistName))
                {
                    // A config with a watchlist name opens in File Load mode; one without opens in
                    // Direct Entry mode.
                    FileLoadRadio.IsChecked = true;
                }
                else
                {
                    DirectEntryRadio.IsChecked = true;
                }

                // Regime filter - index selector, full method/period configuration, and checkbox
                SelectComboBoxItemByContent(RegimeIndexComboBox, config.RegimeIndex);
                // Regime settings are applied before the checkbox, whose Changed handler then
                // shows or hides the rows to match.
                ApplyRegimeConfigToUI(config.RegimeConfig);
                // A missing checkbox skips this step, leaving the regime flag unapplied.
                if (ApplyRegimeFilterCheckBox != null)
                    ApplyRegimeFilterCheckBox.IsChecked = config.ApplyRegimeFilter;

                // Stock ranking filter configuration
                ApplyStockFilterConfigToUI(config.StockFilterConfig);

                // Risk management
                StopLossTextBox.Text = config.StopLossPercent?.ToString() ?? string.Empty;
                // Null percentages become empty boxes, which BuildConfiguration reads back as
                // null, meaning off.
                TakeProfitTextBox.Text = config.TakeProfitPercent?.ToString() ?? string.Empty;
                TransactionCostTextBox.Text = config.TransactionCostPercent?.ToString() ?? string.Empty;

                // Update visibility for regime controls
                StrategyComboBox_SelectionChanged(null!, null!);
            }
            finally
            {
                // Lowered in finally so later events behave normally even after a failed load.
                _isLoadingConfig = false;
            }
        }

        /// <summary>
        /// Applies a saved RegimeConfiguration to the Regime Filter UI controls.
        /// </summary>
        private void ApplyRegimeConfigToUI(RegimeConfiguration regimeConfig)
        {
            // A null regime config leaves all regime controls as they were.
            if (regimeConfig == null)
            {
                return;
            }

            string methodName = regimeConfig.Method switch
            {
                BrivaNex.RotationEngine.Models.RegimeMethod.SMA => "SMA",
                BrivaNex.RotationEngine.Models.RegimeMethod.HullMA => "Hull MA",
                BrivaNex.RotationEngine.Models.RegimeMethod.ADX => "ADX",
                BrivaNex.RotationEngine.Models.RegimeMethod.DualEMA => "Dual EMA",
                _ => "SMA"
            };

            // The method is selected first. Its SelectionChanged handler fills in default periods,
            // and the lines below then overwrite them with the saved values; if the method was
            // already selected, no event fires and only the saved values are written.
            SelectComboBoxItemByContent(RegimeMethodComboBox, methodName);
            RegimePeriodTextBox.Text = regimeConfig.Period.ToString();
            RegimePeriod2TextBox.Text = regimeConfig.Period2.ToString();
            // Period 2 and the threshold are written for every method, even when their boxes are
            // hidden.
            RegimeThresholdTextBox.Text = regimeConfig.Threshold.ToString();
            if (RegimeBufferTextBox != null)
            {
                // Dual EMA reads SeparationPercent; SMA/HullMA/ADX read BufferPercent.
                double bufferToShow = regimeConfig.Method == BrivaNex.RotationEngine.Models.RegimeMethod.DualEMA
                    ? regimeConfig.SeparationPercent
                    : regimeConfig.BufferPercent;
                // Shows SeparationPercent for Dual EMA and BufferPercent otherwise, matching where
                // BuildRegimeConfiguration stores the value.
                RegimeBufferTextBox.Text = bufferToShow.ToString();
            }
            if (RegimeConfirmationBarsTextBox != null)
            {
                // A saved value below 1 is shown as 1, the same floor BuildRegimeConfiguration
                // applies; for example 0 becomes "1".
                RegimeConfirmationBarsTextBox.Text = Math.Max(1, regimeConfig.ConfirmationBars).ToString();
            }

            if (RegimeFallbackComboBox != null)
            {
                // These strings must equal the combo box item text exactly for the lookup to find
                // them. If no item matches, the selection is left unchanged.
                string fallbackText = regimeConfig.DefaultWhenMissing == BrivaNex.RotationEngine.Models.RegimeFallback.Bearish
                    ? "Bearish (block trades)" : "Bullish (allow trades)";
                SelectComboBoxItemByContent(RegimeFallbackComboBox, fallbackText);
            }
        }

        /// <summary>
        /// Applies a saved StockFilterConfiguration to the filter UI.
        /// </summary>
        private void ApplyStockFilterConfigToUI(StockFilterConfiguration? filterConfig)
        {
            // A null filter config leaves the current filter settings and controls as they were.
            if (filterConfig == null)
                return;

            // Keeps the loaded object itself as the window's settings, so later dialog results and
            // runs start from it.
            _currentStockFilterConfig = filterConfig;
            EnableStockFiltersCheckBox.IsChecked = filterConfig.Enabled;
            // Set explicitly because the checkbox Changed handler only runs when the value
            // actually changes.
            FilterSettingsButton.IsEnabled = filterConfig.Enabled;
            UpdateFilterSummaryLabel();
        }

        /// <summary>
        /// Helper to select a ComboBoxItem by its content string.
        /// </summary>
        private void SelectComboBoxItemByContent(ComboBox comboBox, string content)
        {
            // Null or empty text selects nothing and leaves the current selection.
            if (string.IsNullOrEmpty(content))
                return;

            // Every item is cast to ComboBoxItem, so a combo box holding other item types would
            // throw here. The first item whose text matches exactly is selected, and no match
            // leaves the selection unchanged.
            foreach (ComboBoxItem item in comboBox.Items)
            {
                if (item.Content?.ToString() == content)
                {
                    comboBox.SelectedItem = item;
                    return;
                }
            }
        }

    }
}
