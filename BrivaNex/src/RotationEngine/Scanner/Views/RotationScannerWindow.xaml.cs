/*
 * Collects scan settings from the window's controls, builds a ScannerConfiguration, and runs
 * WatchlistScanner asynchronously with progress reporting and cancellation. The results then fill
 * the bound grid, a summary text block and an upcoming-trades text block, and can be exported to
 * CSV. The handlers share four fields: the current cancellation source, the last completed
 * results, the bound result collection and the stock-filter settings edited in a dialog.
 * StartScan_Click creates the cancellation source, StopScan_Click and OnClosing cancel it, and
 * StartScan_Click's finally block disposes it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using BrivaNex.RotationEngine.Scanner.Interfaces;
using BrivaNex.RotationEngine.Scanner.Models;
using BrivaNex.RotationEngine.Scanner.Services;
using BrivaNex.RotationEngine.Models;

namespace BrivaNex.RotationEngine.Scanner.Views
{
    /// <summary>
    /// HIGH-PERFORMANCE watchlist scanner window with parallel processing
    /// </summary>
    public partial class RotationScannerWindow : Window
    {
        /// <summary>
        /// Non-null only while a scan is running. It is created just before the scanner is awaited
        /// and is disposed and nulled in StartScan_Click's finally block, so Stop and Closing do
        /// nothing once no scan is running.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;
        /// <summary>
        /// The same instance stays bound to the grid for the window's lifetime, so Clear and Add
        /// calls show up in the grid without resetting ItemsSource.
        /// </summary>
        private readonly ObservableCollection<WatchlistResultViewModel> _resultsCollection = new();
        /// <summary>
        /// Replaced only when a scan completes. A later scan that fails or is cancelled leaves the
        /// earlier results in place, and export uses them.
        /// </summary>
        private ScannerResults? _lastResults;
        /// <summary>
        /// Edited only through the filter settings dialog. Scans never use it directly:
        /// BuildStockFilterConfiguration copies it into a fresh object.
        /// </summary>
        private StockFilterConfiguration _currentStockFilterConfig = StockFilterConfiguration.Default;

        public RotationScannerWindow()
        {
            // Must run first, because InitializeDefaults and the ItemsSource assignment touch
            // named controls that only exist after the XAML is loaded.
            InitializeComponent();
            InitializeDefaults();
            ResultsDataGrid.ItemsSource = _resultsCollection;
        }

        /// <summary>
        /// The default range runs from two years before the local clock's current time to
        /// yesterday. The default folder is resolved against the application's base directory, not
        /// the working directory.
        /// </summary>
        private void InitializeDefaults()
        {
            // Set default dates
            StartDatePicker.SelectedDate = DateTime.Now.AddYears(-2);
            EndDatePicker.SelectedDate = DateTime.Now.AddDays(-1);

            // Set default Watchlist Folder  to UserData/Watchlists
            var p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserData", "Watchlists");
            WatchlistFolderTextBox.Text = p;
        }

        /// <summary>
        /// Strategy choice and the regime filter checkbox feed one visibility rule, so both
        /// handlers defer to UpdateRegimeRowsVisibility.
        /// </summary>
        private void StrategyComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateRegimeRowsVisibility();
        }

        private void ApplyRegimeFilterCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            UpdateRegimeRowsVisibility();
        }

        /// <summary>
        /// The null check covers the handler firing before FilterSettingsButton is assigned, which
        /// can happen while the XAML is still setting initial IsChecked values.
        /// </summary>
        private void EnableStockFiltersCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (FilterSettingsButton is null) return;
            var enabled = EnableStockFiltersCheckBox.IsChecked == true;
            FilterSettingsButton.IsEnabled = enabled;
            UpdateFilterSummaryLabel();
        }

        /// <summary>
        /// The dialog receives the current settings and whether the regime filter is on. When the
        /// user confirms with a non-null result, that result replaces the stored settings.
        /// </summary>
        private void FilterSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            bool regimeActive = ApplyRegimeFilterCheckBox?.IsChecked == true;
            var dialog = new BrivaNex.RotationEngine.Views.StockFilterSettingsDialog(_currentStockFilterConfig, regimeActive)
            {
                Owner = this
            };

            if (dialog.ShowDialog() == true && dialog.ResultConfig != null)
            {
                _currentStockFilterConfig = dialog.ResultConfig;
                // With the regime filter on, the filter index follows the regime index dropdown
                // and falls back to "NIFTY" when nothing is selected. Any index chosen in the
                // dialog is overwritten.
                if (regimeActive)
                    _currentStockFilterConfig.FilterIndex = (RegimeIndexComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "NIFTY";
                UpdateFilterSummaryLabel();
            }
        }

        /// <summary>
        /// The label has three states: filters disabled, enabled with nothing configured, or a
        /// summary. For example, two active filters A and B with MaxRankDepth 20 produce "A | B |
        /// Depth:20".
        /// </summary>
        private void UpdateFilterSummaryLabel()
        {
            // Returns early when the label is not yet assigned, because the checkbox handler can
            // run during XAML loading.
            if (FilterSummaryLabel is null) return;

            if (EnableStockFiltersCheckBox.IsChecked != true)
            {
                FilterSummaryLabel.Content = "No filters active";
                return;
            }

            var active = _currentStockFilterConfig.GetActiveFilters();
            if (active.Count == 0)
            {
                FilterSummaryLabel.Content = "Filters enabled but none configured — click Filter Settings...";
                return;
            }

            string summary = string.Join(" | ", active);
            summary += $" | Depth:{_currentStockFilterConfig.MaxRankDepth}";
            FilterSummaryLabel.Content = summary;
        }

        /// <summary>
        /// Copies each field of the dialog-edited settings into a new object, so the scan never
        /// shares the stored instance. Enabled comes from the checkbox rather than the stored
        /// settings. Any field added to StockFilterConfiguration must also be copied here, or scans
        /// get the type's default for it.
        /// </summary>
        private BrivaNex.RotationEngine.Models.StockFilterConfiguration BuildStockFilterConfiguration()
        {
            return new BrivaNex.RotationEngine.Models.StockFilterConfiguration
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
        /// The index dropdown and regime settings row are visible when the strategy text contains
        /// "with Regime" or equals "All Regime Strategies", or when the regime filter checkbox is
        /// ticked. CreateScannerConfiguration repeats this test, so the two must change together.
        /// </summary>
        private void UpdateRegimeRowsVisibility()
        {
            if (RegimeIndexLabel == null || RegimeIndexComboBox == null)
                return;

            var selectedStrategy = (StrategyComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? string.Empty;

            // Index dropdown: mandatory for regime strategies, optional when filter is checked
            bool isRegimeStrategy = selectedStrategy.Contains("with Regime") || selectedStrategy == "All Regime Strategies";
            bool regimeChecked = ApplyRegimeFilterCheckBox?.IsChecked == true;
            bool showIndex = isRegimeStrategy || regimeChecked;
            RegimeIndexLabel.Visibility = showIndex ? Visibility.Visible : Visibility.Collapsed;
            RegimeIndexComboBox.Visibility = showIndex ? Visibility.Visible : Visibility.Collapsed;

            // Regime settings row
            if (RegimeSettingsRow != null)
                RegimeSettingsRow.Visibility = showIndex ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Shows only the inputs the chosen method uses. Period2 appears only for Dual EMA and
        /// Threshold only for ADX. The buffer box appears for SMA and Dual EMA, relabelled
        /// "Separation %:" for Dual EMA.
        /// </summary>
        private void RegimeMethodComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns early if the selection changes while the XAML is still loading and these
            // labels are not yet assigned.
            if (RegimePeriod2Label == null || RegimeThresholdLabel == null || RegimeBufferLabel == null)
                return;

            var selectedMethod = (RegimeMethodComboBox.SelectedItem as ComboBoxItem)?.Content.ToString();
            if (selectedMethod == null) return;
            var isDualEma = selectedMethod == "Dual EMA";
            var isAdx = selectedMethod == "ADX";
            var isSmaOrDualEma = selectedMethod == "SMA" || selectedMethod == "Dual EMA";

            RegimePeriod2Label.Visibility = isDualEma ? Visibility.Visible : Visibility.Collapsed;
            RegimePeriod2TextBox.Visibility = isDualEma ? Visibility.Visible : Visibility.Collapsed;
            RegimeThresholdLabel.Visibility = isAdx ? Visibility.Visible : Visibility.Collapsed;
            RegimeThresholdTextBox.Visibility = isAdx ? Visibility.Visible : Visibility.Collapsed;
            RegimeBufferLabel.Content = selectedMethod == "Dual EMA" ? "Separation %:" : "Buffer %:";
            RegimeBufferLabel.Visibility = isSmaOrDualEma ? Visibility.Visible : Visibility.Collapsed;
            RegimeBufferTextBox.Visibility = isSmaOrDualEma ? Visibility.Visible : Visibility.Collapsed;

            // Every method change overwrites the period boxes with that method's defaults,
            // discarding earlier edits. For example, switching to ADX sets period 14 and threshold
            // 25.
            if (selectedMethod == "SMA" || selectedMethod == "Hull MA") RegimePeriodTextBox.Text = "100";
            else if (selectedMethod == "ADX") { RegimePeriodTextBox.Text = "14"; RegimeThresholdTextBox.Text = "25"; }
            else if (selectedMethod == "Dual EMA") { RegimePeriodTextBox.Text = "20"; RegimePeriod2TextBox.Text = "50"; }
        }

        /// <summary>
        /// Always returns a new RegimeConfiguration built from the regime inputs. Unrecognised
        /// method text maps to SMA.
        /// </summary>
        private BrivaNex.RotationEngine.Models.RegimeConfiguration? BuildRegimeConfiguration()
        {
            var reg = new BrivaNex.RotationEngine.Models.RegimeConfiguration();

            var selectedMethod = (RegimeMethodComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "SMA";
            reg.Method = selectedMethod switch
            {
                "SMA" => BrivaNex.RotationEngine.Models.RegimeMethod.SMA,
                "Hull MA" => BrivaNex.RotationEngine.Models.RegimeMethod.HullMA,
                "ADX" => BrivaNex.RotationEngine.Models.RegimeMethod.ADX,
                "Dual EMA" => BrivaNex.RotationEngine.Models.RegimeMethod.DualEMA,
                _ => BrivaNex.RotationEngine.Models.RegimeMethod.SMA
            };
            // Text that is unparsable, zero or negative falls back to 14 for ADX, 20 for Dual EMA
            // and 100 otherwise, matching the defaults set on method change. For example, "abc"
            // with ADX gives period 14.
            if (int.TryParse(RegimePeriodTextBox.Text, out int period) && period > 0)
                reg.Period = period;
            else
                reg.Period = reg.Method == BrivaNex.RotationEngine.Models.RegimeMethod.ADX ? 14 :
                             reg.Method == BrivaNex.RotationEngine.Models.RegimeMethod.DualEMA ? 20 : 100;
            // Period2 and Threshold are assigned only when they parse to a positive number.
            // Otherwise they keep whatever RegimeConfiguration initialises them to. Numbers are
            // parsed with the current culture.
            if (int.TryParse(RegimePeriod2TextBox.Text, out int period2) && period2 > 0)
                reg.Period2 = period2;
            if (double.TryParse(RegimeThresholdTextBox.Text, out double threshold) && threshold > 0)
                reg.Threshold = threshold;
            // Zero is accepted here, unlike the other fields. One text box feeds SeparationPercent
            // for Dual EMA and BufferPercent for every other method.
            if (double.TryParse(RegimeBufferTextBox.Text, out double bufPct) && bufPct >= 0)
            {
                if (reg.Method == BrivaNex.RotationEngine.Models.RegimeMethod.DualEMA)
                    reg.SeparationPercent = bufPct;
                else
                    reg.BufferPercent = bufPct;
            }
            // Missing, invalid or non-positive input means a single confirmation bar.
            if (int.TryParse(RegimeConfirmationBarsTextBox.Text, out int confirmBars) && confirmBars > 0)
                reg.ConfirmationBars = confirmBars;
            else
                reg.ConfirmationBars = 1;

            // Fallback text starting with "Bearish" selects Bearish, and any other text selects
            // Bullish. With no item selected, DefaultWhenMissing keeps the type's own default.
            if (RegimeFallbackComboBox.SelectedItem is ComboBoxItem fallbackItem)
            {
                var selectedFallback = fallbackItem.Content?.ToString() ?? string.Empty;
                reg.DefaultWhenMissing = selectedFallback.StartsWith("Bearish")
                    ? BrivaNex.RotationEngine.Models.RegimeFallback.Bearish
                    : BrivaNex.RotationEngine.Models.RegimeFallback.Bullish;
            }

            return reg;
        }

        /// <summary>
        /// Validates the selections, locks the buttons, builds the configuration and scanner,
        /// awaits the scan, and then fills the grid and both text blocks. As an async void handler,
        /// it must catch everything itself, and the finally block restores the buttons on every
        /// path.
        /// </summary>
        private async void StartScan_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Validate inputs
                var strategies = GetSelectedStrategies();
                var allocations = GetSelectedAllocations();

                // The strategy and allocation lists are empty only when their combo box has no
                // selected item.
                if (!strategies.Any())
                {
                    MessageBox.Show("Please select at least one strategy.", "Validation Error",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (!allocations.Any())
                {
                    MessageBox.Show("Please select at least one allocation method.", "Validation Error",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Update UI state
                StartScanButton.IsEnabled = false;
                StopScanButton.IsEnabled = true;
                ExportResultsButton.IsEnabled = false;
                ScanProgressBar.Value = 0;
                ProgressLabel.Text = "Starting scan...";
                // The grid and text blocks are cleared before the scan, so stale rows are not
                // shown while it runs. _lastResults is kept until a new scan completes.
                _resultsCollection.Clear();
                SummaryTextBlock.Text = "";
                UpcomingTradesTextBlock.Text = "";

                // Create configuration
                var config = CreateScannerConfiguration();

                // Create scanner with appropriate offset calculator
                IOffsetCalculator offsetCalculator = UseOffsetCheckBox.IsChecked == true
                    ? new HashBasedOffsetCalculator()
                    : new NoOffsetCalculator();

                // Create data providers
                var webDataProvider = new Adapters.WebDataProviderAdapter();
                var dataCompressor = new Adapters.DataCompressorAdapter();

                // The Use Offset checkbox chooses HashBasedOffsetCalculator or NoOffsetCalculator.
                // The same checkbox also sets config.UseOffset inside CreateScannerConfiguration.
                var scanner = new WatchlistScanner(config, offsetCalculator, webDataProvider, dataCompressor);

                // Setup progress reporting
                var progress = new Progress<(int Completed, int Total)>(update =>
                {
                    // Progress<T> created here on the UI thread raises its callback on that
                    // thread. Dispatcher.Invoke keeps the control updates on the UI thread either
                    // way.
                    Dispatcher.Invoke(() =>
                    {
                        // For example, 45 of 180 gives 25, shown as "Completed 45 of 180 backtests
                        // (25.0%)".
                        var percent = (double)update.Completed / update.Total * 100;
                        ScanProgressBar.Value = percent;
                        ProgressLabel.Text = $"Completed {update.Completed} of {update.Total} backtests ({percent:F1}%)";
                    });
                });

                // Run scanner
                _cancellationTokenSource = new CancellationTokenSource();
                // The token is created just before the await, so Stop is effective only between
                // here and the finally block.
                _lastResults = await scanner.ScanAllWatchlistsAsync(progress, _cancellationTokenSource.Token);

                // Display results
                DisplayResults(_lastResults);
                GenerateSummary(_lastResults);
                GenerateUpcomingTrades(_lastResults);

                ProgressLabel.Text = "Scan completed successfully";
            }
            catch (OperationCanceledException)
            {
                // Reached when the scanner throws OperationCanceledException after Stop or window
                // closing. The grid stays empty, and the previous _lastResults is kept.
                ProgressLabel.Text = "Scan cancelled";
            }
            catch (Exception ex)
            {
                // Any other failure is shown both in a message box and in the progress label.
                MessageBox.Show($"Scan failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                ProgressLabel.Text = $"Scan failed: {ex.Message}";
            }
            finally
            {
                StartScanButton.IsEnabled = true;
                StopScanButton.IsEnabled = false;
                // Export is enabled whenever the last completed results contain any row, even if
                // they came from an earlier scan.
                ExportResultsButton.IsEnabled = _lastResults?.Results?.Any() == true;
                // Disposed and nulled so later Stop or Closing calls do nothing.
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Only requests cancellation. The buttons are reset by StartScan_Click's finally block
        /// once the scanner actually stops.
        /// </summary>
        private void StopScan_Click(object sender, RoutedEventArgs e)
        {
            _cancellationTokenSource?.Cancel();
            ProgressLabel.Text = "Stopping scan...";
        }

        /// <summary>
        /// Writes _lastResults through WatchlistScanner's static CSV export, to a file named with a
        /// timestamp by default. Write errors are reported in a message box instead of propagating.
        /// </summary>
        private void ExportResults_Click(object sender, RoutedEventArgs e)
        {
            if (_lastResults == null || _lastResults.Results?.Any() != true)
            {
                MessageBox.Show("No results to export.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var saveDialog = new SaveFileDialog
            {
                Title = "Export Scanner Results",
                Filter = "CSV Files (*.csv)|*.csv|All Files (*.*)|*.*",
                DefaultExt = "csv",
                FileName = $"rotation_scan_results_{DateTime.Now:yyyyMMdd_HHmmss}.csv"
            };

            if (saveDialog.ShowDialog() == true)
            {
                try
                {
                    WatchlistScanner.ExportResultsToCSV(_lastResults, saveDialog.FileName);
                    MessageBox.Show($"Results exported successfully to:\n{saveDialog.FileName}", "Export Complete",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Export failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Uses a file dialog as a folder picker. Because CheckFileExists is off, the user can
        /// accept the placeholder name "Select Folder" inside any folder.
        /// </summary>
        private void BrowseWatchlistFolder_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select Watchlist Folder",
                CheckFileExists = false,
                CheckPathExists = true,
                FileName = "Select Folder",
                Filter = "Folders|no.extension"
            };

            if (dialog.ShowDialog() == true)
            {
                // The folder is the directory of the returned path. For example, "X\Select Folder"
                // yields "X".
                var folderPath = Path.GetDirectoryName(dialog.FileName);
                WatchlistFolderTextBox.Text = folderPath;
            }
        }

        /// <summary>
        /// Turns the controls into a ScannerConfiguration. The regime index and regime settings are
        /// built only when a regime strategy is selected or the regime filter is ticked.
        /// </summary>
        private ScannerConfiguration CreateScannerConfiguration()
        {
            string? selectedIndex = null;
            RegimeConfiguration? regimeConfig = null;
            // Calls GetSelectedStrategies again. This gives the same list as the validation in
            // StartScan_Click, because both read the same combo selection.
            var strategies = GetSelectedStrategies();
            bool regimeStrategySelected = strategies.Any(s => s.Contains("with Regime") || s == "All Regime Strategies");
            bool regimeFilterChecked = ApplyRegimeFilterCheckBox?.IsChecked == true;
            bool anyRegimeActive = regimeStrategySelected || regimeFilterChecked;
            if (anyRegimeActive)
            {
                selectedIndex = (RegimeIndexComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "NIFTY";
                regimeConfig = BuildRegimeConfiguration();
            }

            // ApplyRegimeFilter is true only when the checkbox is ticked and no regime strategy is
            // selected. The filter is never requested on top of regime strategies.
            var config = new ScannerConfiguration
            {
                WatchlistFolder = WatchlistFolderTextBox.Text.Trim(),
                StartDate = StartDatePicker.SelectedDate ?? DateTime.Now.AddYears(-2),
                EndDate = EndDatePicker.SelectedDate ?? DateTime.Now.AddDays(-1),
                Strategies = strategies,
                AllocationMethods = GetSelectedAllocations(),
                UseOffset = UseOffsetCheckBox.IsChecked == true,
                UseWebEOD = UseWebEODRadioButton.IsChecked == true,
                RegimeIndex = selectedIndex,
                RegimeConfig = regimeConfig,
                ApplyRegimeFilter = regimeFilterChecked && !regimeStrategySelected
            };

            // Parse numeric inputs
            if (int.TryParse(NumDaysTextBox.Text, out int numDays))
                config.NumDays = numDays;

            if (int.TryParse(TopNTextBox.Text, out int topN))
                config.TopN = topN;

            if (int.TryParse(LookbackTextBox.Text, out int lookback))
                config.MomentumLookback = lookback;

            if (double.TryParse(InitialCashTextBox.Text, out double cash))
                config.InitialCash = cash;

            if (int.TryParse(MaxWorkersTextBox.Text, out int workers))
                config.MaxWorkers = workers;

            // Stop loss, take profit and transaction cost are set only for positive values. Blank,
            // invalid, zero or negative input leaves them at their defaults.
            if (!string.IsNullOrWhiteSpace(StopLossTextBox.Text) && double.TryParse(StopLossTextBox.Text, out double sl) && sl > 0)
                config.StopLossPercent = sl;

            if (!string.IsNullOrWhiteSpace(TakeProfitTextBox.Text) && double.TryParse(TakeProfitTextBox.Text, out double tp) && tp > 0)
                config.TakeProfitPercent = tp;

            // Always assigned, even when filtering is off. The Enabled flag inside it carries the
            // checkbox state.
            config.StockFilterConfig = BuildStockFilterConfiguration();

            if (!string.IsNullOrWhiteSpace(TransactionCostTextBox.Text) && double.TryParse(TransactionCostTextBox.Text, out double txnCost) && txnCost > 0)
                config.TransactionCostPercent = txnCost;

            return config;
        }

        /// <summary>
        /// "All Strategies" expands to four fixed strategy names. Any other selection, including
        /// "All Regime Strategies", is passed through verbatim as a single name.
        /// </summary>
        private List<string> GetSelectedStrategies()
        {
            var strategies = new List<string>();
            var selectedItem = StrategyComboBox.SelectedItem as ComboBoxItem;

            if (selectedItem != null)
            {
                var strategyName = selectedItem.Content.ToString();
                if (strategyName == "All Strategies")
                {
                    strategies.Add("Momentum (ROC)");
                    strategies.Add("RSI Oversold");
                    strategies.Add("RSI Overbought");
                    strategies.Add("Low Volatility (ATR%)");
                }
                else
                {
                    strategies.Add(strategyName);
                }
            }

            return strategies;
        }

        /// <summary>
        /// "Both Methods" expands to "Fixed Amount" and "Compounding". Any other selection is
        /// passed through as one name.
        /// </summary>
        private List<string> GetSelectedAllocations()
        {
            var allocations = new List<string>();
            var selectedItem = AllocationComboBox.SelectedItem as ComboBoxItem;

            if (selectedItem != null)
            {
                var allocName = selectedItem.Content.ToString();
                if (allocName == "Both Methods")
                {
                    allocations.Add("Fixed Amount");
                    allocations.Add("Compounding");
                }
                else
                {
                    allocations.Add(allocName);
                }
            }

            return allocations;
        }

        /// <summary>
        /// Rebuilds the grid rows from GetSortedResults on CAGR, wrapping each result in a
        /// WatchlistResultViewModel.
        /// </summary>
        private void DisplayResults(ScannerResults results)
        {
            _resultsCollection.Clear();

            var sorted = results.GetSortedResults("CAGR", false);

            foreach (var result in sorted)
            {
                _resultsCollection.Add(new WatchlistResultViewModel(result));
            }
        }

        /// <summary>
        /// Builds plain text in sections. Each list section is skipped when its source is empty,
        /// and the strategy and allocation sections are ordered by average CAGR, highest first.
        /// </summary>
        private void GenerateSummary(ScannerResults results)
        {
            var summary = new System.Text.StringBuilder();
            summary.AppendLine($"SCAN SUMMARY");
            // An empty string padded to 60 '=' characters gives the header rule. Later rules use
            // 40 '-' characters.
            summary.AppendLine("".PadRight(60, '='));
            summary.AppendLine();
            summary.AppendLine($"Total combinations scanned: {results.TotalWatchlists}");
            summary.AppendLine($"Successful backtests: {results.SuccessfulScans}");
            summary.AppendLine($"Failed backtests: {results.FailedScans}");
            summary.AppendLine($"Success Rate: {results.SuccessRate:F1}%");
            summary.AppendLine($"Scan Duration: {results.ScanDuration.TotalSeconds:F2} seconds");
            summary.AppendLine($"Initial Capital Used: ₹{results.Configuration.InitialCash:N2}");
            summary.AppendLine();

            // Top performers
            var topPerformers = results.GetTopPerformers(10);
            if (topPerformers.Any())
            {
                summary.AppendLine("TOP 10 PERFORMERS BY CAGR:");
                summary.AppendLine("".PadRight(40, '-'));

                for (int i = 0; i < topPerformers.Count; i++)
                {
                    var r = topPerformers[i];
                    summary.AppendLine($"{i + 1}. {r.WatchlistName} - {r.StrategyName} ({r.AllocationMethod})");
                    summary.AppendLine($"   CAGR: {r.CAGR:F2}%, Max DD: {r.MaxDrawdown:F2}%, " +
                                     $"Win Rate: {r.WinRate:F1}%, Offset: {r.OffsetDays} days");
                    summary.AppendLine();
                }
            }

            // Strategy stats
            var strategyStats = results.GetStrategyStats();
            if (strategyStats.Any())
            {
                summary.AppendLine("STRATEGY PERFORMANCE SUMMARY:");
                summary.AppendLine("".PadRight(40, '-'));

                foreach (var stat in strategyStats.OrderByDescending(x => x.Value.AvgCAGR))
                {
                    summary.AppendLine($"{stat.Key}: Avg CAGR = {stat.Value.AvgCAGR:F2}% " +
                                     $"({stat.Value.Count} results)");
                }
                summary.AppendLine();
            }

            // Allocation stats
            var allocStats = results.GetAllocationStats();
            if (allocStats.Any())
            {
                summary.AppendLine("ALLOCATION METHOD COMPARISON:");
                summary.AppendLine("".PadRight(40, '-'));

                foreach (var stat in allocStats.OrderByDescending(x => x.Value.AvgCAGR))
                {
                    summary.AppendLine($"{stat.Key}: Avg CAGR = {stat.Value.AvgCAGR:F2}% " +
                                     $"({stat.Value.Count} results)");
                }
                summary.AppendLine();
            }

            // Failed scans
            var failed = results.Results?.Where(r => !r.IsSuccessful).Take(10).ToList();
            if (failed?.Any() == true)
            {
                summary.AppendLine("FAILED BACKTESTS (First 10):");
                summary.AppendLine("".PadRight(40, '-'));

                foreach (var fail in failed)
                {
                    summary.AppendLine($"{fail.WatchlistName} - {fail.StrategyName}: {fail.Error}");
                }
            }

            SummaryTextBlock.Text = summary.ToString();
        }

        /// <summary>
        /// Lists trades from GetUpcomingTrades(30), grouped by days until the next trade and sorted
        /// by that count, then shows how offsets are distributed.
        /// </summary>
        private void GenerateUpcomingTrades(ScannerResults results)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("UPCOMING TRADES (Next 30 Days)");
            sb.AppendLine("".PadRight(60, '='));
            sb.AppendLine();

            var upcoming = results.GetUpcomingTrades(30);

            if (upcoming.Any())
            {
                // Group by days to next trade
                var grouped = upcoming.GroupBy(t => t.DaysToNextTrade ?? int.MaxValue)
                                     .OrderBy(g => g.Key);

                foreach (var group in grouped)
                {
                    var days = group.Key;

                    // 0 prints "DUE NOW:", 1 prints "DUE TOMORROW:", and any other count n prints
                    // "DUE IN n DAYS:".
                    if (days == 0)
                        sb.AppendLine("DUE NOW:");
                    else if (days == 1)
                        sb.AppendLine("DUE TOMORROW:");
                    else
                        sb.AppendLine($"DUE IN {days} DAYS:");

                    foreach (var trade in group.OrderBy(t => t.WatchlistName))
                    {
                        // A missing start date prints as "N/A".
                        var startDate = trade.ActualStartDate?.ToString("yyyy-MM-dd") ?? "N/A";
                        sb.AppendLine($"  • {trade.WatchlistName} - {trade.StrategyName} ({trade.AllocationMethod}) " +
                                      $"[Start: {startDate}, Offset: {trade.OffsetDays}d]");
                    }
                    sb.AppendLine();
                }
            }
            else
            {
                sb.AppendLine("No upcoming trades in the next 30 days.");
            }

            // Show offset distribution
            sb.AppendLine();
            sb.AppendLine("OFFSET DISTRIBUTION:");
            sb.AppendLine("".PadRight(40, '-'));

            // The offset distribution is printed whether or not any upcoming trades were found, in
            // ascending offset order.
            var distribution = results.GetOffsetDistribution();
            foreach (var item in distribution.OrderBy(x => x.Key))
            {
                sb.AppendLine($"Offset {item.Key} days: {item.Value} watchlists");
            }

            UpcomingTradesTextBlock.Text = sb.ToString();
        }

        /// <summary>
        /// Cancels any running scan when the window closes, without waiting for it to stop.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            _cancellationTokenSource?.Cancel();
            base.OnClosing(e);
        }
    }
}
