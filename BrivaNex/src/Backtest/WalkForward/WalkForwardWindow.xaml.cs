/*
 * Hosts a WPF window that runs a walk-forward analysis of a trading rule over loaded market bars
 * and shows the outcome as grids, summary figures and two charts. On construction it finds each
 * concrete IWfoIndicatorRule type in the running assembly and fills default inputs. If the shared
 * StrategyTestContext holds cached data, those values then override the defaults. Picking a symbol
 * loads and optionally compresses bars and writes them back to that cache, while picking a rule
 * rebuilds the editable parameter rows. Running validates the inputs, hands a wrapped rule and the
 * bars to WalkForwardAnalyzer on a background task, then splits the returned test trades by
 * inheritance note and direction to fill the summary.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;
using BrivaNex.Backtest.WFO;
using BrivaNex.Common;
using BrivaNex.Models;
using BrivaNex.Backtest;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Charting.Model;
using SciChart.Charting.ChartModifiers;
using System.Collections;
using BrivaNex.Services;

namespace BrivaNex.Backtest.WalkForward
{
    public partial class WalkForwardWindow : Window
    {
        /// <summary>
        /// Bars the analysis runs on; null until a symbol is loaded or the cache supplies data, and
        /// BtnRunAnalysis_Click refuses to start while it is null or empty.
        /// </summary>
        private List<MarketData>? _marketData;
        /// <summary>
        /// Editable rows for the selected rule's parameters, rebuilt by LoadParameterInputs and
        /// exposed through ParameterInputs for binding.
        /// </summary>
        private ObservableCollection<ParameterInput> _parameterInputs = new ObservableCollection<ParameterInput>();
        /// <summary>
        /// Maps each rule's RuleName to its type so a combo box entry can be turned back into a
        /// fresh instance; a later type with the same RuleName replaces the earlier one here.
        /// </summary>
        private Dictionary<string, Type> _strategyTypes = new();
        /// <summary>
        /// Instance created for the current combo box selection; it supplies the parameter
        /// definitions and is what the analysis wraps.
        /// </summary>
        private IWfoIndicatorRule? _currentStrategy;
        /// <summary>
        /// Kept so the full-screen chart button can reuse the results of the last successful run.
        /// </summary>
        private WalkForwardResults? _lastResults;

        public WalkForwardWindow()
        {
            InitializeComponent();
            // Binding to this window lets the markup reach ParameterInputs.
            DataContext = this;
            LoadStrategies();
            InitializeDefaults();
            // Runs after InitializeDefaults so that cached dates, when present, replace the
            // default two-year range.
            InitializeFromCache();
        }

        /// <summary>
        /// Returns the same collection instance for the window's lifetime, so bindings see Clear
        /// and Add through its change notifications.
        /// </summary>
        public ObservableCollection<ParameterInput> ParameterInputs => _parameterInputs;

        private void LoadStrategies()
        {
            // Scans only the executing assembly; a rule type defined anywhere else never appears
            // in the list.
            var strategyTypes = System.Reflection.Assembly.GetExecutingAssembly()
                .GetTypes()
                .Where(t => typeof(IWfoIndicatorRule).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract)
                .ToList();

            _strategyTypes.Clear();
            cmbStrategy.Items.Clear();

            foreach (var type in strategyTypes)
            {
                try
                {
                    // A throwaway instance is built only to read RuleName, since the combo box
                    // shows names and the dictionary keys on them.
                    var instance = Activator.CreateInstance(type) as IWfoIndicatorRule;
                    if (instance != null)
                    {
                        _strategyTypes[instance.RuleName] = type;
                        // Each name is added to the combo box even if an earlier type used it, so
                        // a duplicate name shows twice but both entries resolve to the type stored
                        // last.
                        cmbStrategy.Items.Add(instance.RuleName);
                    }
                }
                catch (Exception)
                {
                }
            }

            if (cmbStrategy.Items.Count > 0)
            {
                // Selecting the first entry raises the selection change, which creates the current
                // rule and fills the parameter rows when CmbStrategy_SelectionChanged handles that
                // event.
                cmbStrategy.SelectedIndex = 0;
            }
        }

        private void InitializeDefaults()
        {
            // Defaults cover the two years up to today; InitializeFromCache or a symbol load may
            // overwrite them.
            dpStartDate.SelectedDate = DateTime.Today.AddYears(-2);
            dpEndDate.SelectedDate = DateTime.Today;
            // Train and test lengths are day counts entered as text and parsed only when the
            // analysis starts.
            txtTrainDays.Text = "40";
            txtTestDays.Text = "20";
        }

        private void InitializeFromCache()
        {
            // Reads the process-wide cache that BtnSelectSymbol_Click writes, so a symbol loaded
            // earlier is available again without reselection.
            var context = StrategyTestContext.Instance;
            
            if (context.HasValidCache())
            {
                // Update symbol display
                txtSymbol.Text = $"{context.LastSource}:{context.LastSymbol}";
                // Copies the cached list into a new one so later reassignment here does not
                // replace the cache's list object.
                _marketData = new List<MarketData>(context.CachedData!);
                
                // Update date range from cache
                if (context.StartDate.HasValue && context.EndDate.HasValue)
                {
                    dpStartDate.SelectedDate = context.StartDate.Value;
                    dpEndDate.SelectedDate = context.EndDate.Value;
                    
                    // Show cache info in tooltip
                    txtSymbol.ToolTip = $"Cached: {context.CachedData!.Count} bars " +
                        $"({context.StartDate.Value:yyyy-MM-dd} to {context.EndDate.Value:yyyy-MM-dd})";
                }
                
                // Update button appearance to indicate cached data
                btnSelectSymbol.Content = "Change Symbol";
                // A pale tint marks the symbol box as filled from the cache; a fresh load resets
                // it to transparent.
                txtSymbol.Background = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#E8F5E9"));
            }
        }

        /// <summary>
        /// Lets the user pick a symbol, loads its bars, fits the date range to them, optionally
        /// compresses them and stores the result in the shared cache.
        /// </summary>
        private void BtnSelectSymbol_Click(object sender, RoutedEventArgs e)
        {
            var symbolSelector = new SymbolSelectorWindow();
            symbolSelector.Owner = this;
            symbolSelector.ShowDialog();

            // Nothing changes unless the selector reports success.
            if (symbolSelector.CustomDialogResult == true)
            {
                try
                {
                    string symbolName;
                    
                    // Extract just the symbol name from the selected file
                    if (symbolSelector.SelectedSource == "WebEOD" || symbolSelector.SelectedSource == "Web30m" || symbolSelector.SelectedSource == "Web5m")
                    {
                        // For web sources, the SelectedFilePath contains "source:symbol"
                        string[] parts = symbolSelector.SelectedFilePath.Split(':');
                        symbolName = parts.Length > 1 ? parts[1] : System.IO.Path.GetFileNameWithoutExtension(symbolSelector.SelectedFilePath);
                    }
                    else
                    {
                        symbolName = System.IO.Path.GetFileNameWithoutExtension(symbolSelector.SelectedFilePath);
                    }
                    
                    // Update UI
                    txtSymbol.Text = $"{symbolSelector.SelectedSource}:{symbolName}";
                    // Cleared before loading so a failed or unsupported load cannot leave the
                    // previous symbol's bars in place.
                    _marketData = null;
                    
                    // Only these three web sources produce bars here; any other source leaves the
                    // list null and ends in the warning below.
                    if (symbolSelector.SelectedSource == "WebEOD")
                    {
                        var webData = SymbolSelectorWindow.GetWebEODData(symbolName);
                        if (webData != null)
                        {
                            _marketData = BrivaNex.Services.WebDataProvider.WebEODDataConverter.ConvertToMarketData(webData, symbolName);
                        }
                    }
                    else if (symbolSelector.SelectedSource == "Web30m")
                    {
                        var web30mData = SymbolSelectorWindow.GetWeb30mData(symbolName);
                        if (web30mData != null)
                        {
                            _marketData = BrivaNex.Services.WebDataProvider.Web30mDataConverter.ConvertToMarketData(web30mData, symbolName);
                        }
                    }
                    else if (symbolSelector.SelectedSource == "Web5m")
                    {
                        var web5mData = SymbolSelectorWindow.GetWeb5mData(symbolName);
                        if (web5mData != null)
                        {
                            _marketData = BrivaNex.Services.WebDataProvider.Web5mDataConverter.ConvertToMarketData(web5mData, symbolName);
                        }
                    }
                    
                    // Check if data is available
                    if (_marketData == null || !_marketData.Any())
                    {
                        System.Windows.MessageBox.Show($"No data available for {symbolName} from {symbolSelector.SelectedSource}. " +
                                                      $"Please ensure you have selected the symbol properly from the symbol selector.",
                                                      "Data Not Found", MessageBoxButton.OK, MessageBoxImage.Warning);
                        txtSymbol.Text = "";
                        return;
                    }
                    
                    // Initialize date range to full available range
                    if (_marketData != null && _marketData.Any())
                    {
                        // Picker bounds use calendar dates of the first and last bar, so intraday
                        // times are dropped.
                        var minDate = _marketData.Min(d => d.DateTime).Date;
                        var maxDate = _marketData.Max(d => d.DateTime).Date;
                        
                        dpStartDate.SelectedDate = minDate;
                        dpEndDate.SelectedDate = maxDate;
                        
                        // Apply compression if requested
                        bool compressionApplied = symbolSelector.ApplyCompression;
                        int compressionInterval = symbolSelector.CompressionInterval;
                        
                        // A zero interval means no compression, even if compression was ticked.
                        if (compressionApplied && compressionInterval != 0)
                        {
                            var marketDataService = new MarketDataService();
                            // The compressed list replaces the raw bars, so the analysis and the
                            // cache both see compressed data.
                            _marketData = marketDataService.ApplyCompression(_marketData, compressionInterval);
                            
                            // If compression yields no bars, the pickers keep the range of the
                            // uncompressed data.
                            if (_marketData != null && _marketData.Any())
                            {
                                // Update date range based on compressed data
                                minDate = _marketData.Min(d => d.DateTime).Date;
                                maxDate = _marketData.Max(d => d.DateTime).Date;
                                dpStartDate.SelectedDate = minDate;
                                dpEndDate.SelectedDate = maxDate;
                            }
                        }
                        
                        // Update cache with the loaded data (including compression state)
                        StrategyTestContext.Instance.UpdateCache(
                            symbol: symbolName,
                            source: symbolSelector.SelectedSource,
                            data: _marketData,
                            startDate: minDate,
                            endDate: maxDate,
                            compressionInterval: compressionInterval,
                            compressionApplied: compressionApplied);
                        
                        // Update button appearance to indicate data is loaded
                        btnSelectSymbol.Content = "Change Symbol";
                        txtSymbol.Background = System.Windows.Media.Brushes.Transparent;
                    }
                }
                catch (Exception ex)
                {
                    // Any failure while loading, converting or compressing is reported here; the
                    // symbol text set above is not reverted.
                    System.Windows.MessageBox.Show($"Error loading market data: {ex.Message}", "Error", 
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void CmbStrategy_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The event can fire with no selection, for example when LoadStrategies clears the
            // items.
            if (cmbStrategy.SelectedItem == null) return;

            var strategyName = cmbStrategy.SelectedItem.ToString();
            // Names not in the map are ignored, leaving the previous rule and parameter rows in
            // place.
            if (_strategyTypes.TryGetValue(strategyName!, out var strategyType))
            {
                try
                {
                    // A new instance per selection gives each rule a clean state rather than
                    // reusing the probe built in LoadStrategies.
                    _currentStrategy = Activator.CreateInstance(strategyType) as IWfoIndicatorRule;
                    if (_currentStrategy != null)
                    {
                        LoadParameterInputs();
                    }
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show($"Failed to create strategy: {ex.Message}", "Error", 
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Turns each parameter definition of the current rule into an editable text row; the text
        /// is either the value list joined by commas or "min,max,step".
        /// </summary>
        private void LoadParameterInputs()
        {
            // Cleared before the null check, so a missing rule leaves an empty grid rather than
            // stale rows.
            _parameterInputs.Clear();
            if (_currentStrategy == null) return;

            foreach (var paramDef in _currentStrategy.GetParameterDefinitions())
            {
                string valueText = "";
                if (paramDef.UseValueList)
                {
                    valueText = string.Join(",", paramDef.ValueList);
                }
                else
                {
                    // A range with minimum 10, maximum 50 and step 5 becomes "10,50,5".
                    valueText = $"{paramDef.MinValue},{paramDef.MaxValue},{paramDef.StepSize}";
                }

                _parameterInputs.Add(new ParameterInput
                {
                    Name = paramDef.Name,
                    Label = paramDef.Name + ":",
                    Value = valueText,
                    Definition = paramDef
                });
            }
        }

        /// <summary>
        /// Validates input in a fixed order and reports only the first problem, then runs the
        /// analysis off the UI thread and shows the results.
        /// </summary>
        private async void BtnRunAnalysis_Click(object sender, RoutedEventArgs e)
        {
            if (_marketData == null || !_marketData.Any())
            {
                System.Windows.MessageBox.Show("Please select a symbol first.", "Missing Data", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (_currentStrategy == null)
            {
                System.Windows.MessageBox.Show("Please select a strategy.", "Missing Strategy", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Both day counts must parse as whole numbers above zero; "0", "-5" or "abc" all stop
            // the run.
            if (!int.TryParse(txtTrainDays.Text, out int trainDays) || trainDays <= 0)
            {
                System.Windows.MessageBox.Show("Invalid train days value.", "Invalid Input", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!int.TryParse(txtTestDays.Text, out int testDays) || testDays <= 0)
            {
                System.Windows.MessageBox.Show("Invalid test days value.", "Invalid Input", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!dpStartDate.SelectedDate.HasValue || !dpEndDate.SelectedDate.HasValue)
            {
                System.Windows.MessageBox.Show("Please select start and end dates.", "Missing Dates", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Disabling the button keeps a second run from starting while this one is awaited; the
            // outer finally turns it back on.
            this.btnRunAnalysis.IsEnabled = false;
            this.txtProgress.Clear();
            // Clearing the period grid first means a failed run does not leave the previous
            // results looking current.
            this.dgResults.ItemsSource = null;

            // Progress<T> created here captures the UI context, so reports from the background
            // task are posted back to the UI thread before this handler runs.
            var progress = new Progress<string>(msg =>
            {
                Dispatcher.Invoke(() =>
                {
                    this.txtProgress.AppendText(msg + Environment.NewLine);
                    this.txtProgress.ScrollToEnd();
                });
            });

            try
            {
                try
                {
                    // Every control value is read here on the UI thread, because the background
                    // task must not touch WPF controls.
                    var startDate = dpStartDate.SelectedDate.Value;
                    var endDate = dpEndDate.SelectedDate.Value;
                    int tradingDirection = GetTradingDirection();

                    // Create a custom strategy wrapper that modifies parameters
                    var modifiedStrategy = new ModifiedParameterStrategy(_currentStrategy, _parameterInputs, tradingDirection);

                    var symbolInfo = txtSymbol.Text;
                    // Null when the cache records no compression.
                    var compressionInfo = GetCompressionInfo();

                    // The analysis runs on a thread-pool thread so the window stays responsive
                    // while progress lines stream in.
                    var results = await Task.Run(() =>
                    {
                        var analyzer = new WalkForwardAnalyzer(progress);
                        return analyzer.RunAnalysisWithDays(
                            modifiedStrategy,
                            _marketData,
                            startDate,
                            endDate,
                            trainDays,
                            testDays,
                            symbolInfo,
                            compressionInfo);
                    });

                    // After the await the code is back on the UI thread, so this invocation runs
                    // the display directly.
                    Dispatcher.Invoke(() => DisplayResults(results));
                }
                catch (Exception ex)
                {
                    // Failures are both shown in a dialog and written with their stack trace into
                    // the progress log.
                    System.Windows.MessageBox.Show($"Analysis failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    this.txtProgress.AppendText($"ERROR: {ex.Message}{Environment.NewLine}");
                    this.txtProgress.AppendText($"Stack trace: {ex.StackTrace}{Environment.NewLine}");
                }
            }
            finally
            {
                // Sits in an outer finally so the button comes back even if the error reporting
                // above throws.
                this.btnRunAnalysis.IsEnabled = true;
            }
        }

        /// <summary>
        /// Fills the grids, the train total and three groups of test-trade figures (all, long,
        /// short), then builds both charts and switches to the results tab.
        /// </summary>
        private void DisplayResults(WalkForwardResults results)
        {
            // Period results
            dgResults.ItemsSource = results.PeriodResults;

            // Test trades - sort by period and date
            dgTestTrades.ItemsSource = results.TestTrades.OrderBy(t => t.PeriodIndex).ThenBy(t => t.TradeDate);

            // Train Summary
            txtTrainTotalPL.Text = results.TotalTrainProfitLoss.ToString("F2");
            txtTrainTotalPL.Foreground = results.TotalTrainProfitLoss >= 0 
                ? System.Windows.Media.Brushes.Green 
                : System.Windows.Media.Brushes.Red;

            // ========== CALCULATE PER-TRADE P/L METRICS ==========
            
            // Filter trades by type first
            var allTrades = results.TestTrades.ToList();
            
            // Separate by Inherited/Non-Inherited
            var nonInheritedTrades = allTrades.Where(t => string.IsNullOrEmpty(t.Notes) || !t.Notes.Contains("Inherited")).ToList();
            // A trade counts as inherited when its Notes contain "Inherited" (a case-sensitive
            // substring test); the two lists are exact complements, so each trade lands in one of
            // them.
            var inheritedTrades = allTrades.Where(t => !string.IsNullOrEmpty(t.Notes) && t.Notes.Contains("Inherited")).ToList();
            
            // Separate by Long/Short
            var allLongTrades = allTrades.Where(t => t.TradeType != null && t.TradeType.Contains("Long")).ToList();
            // Direction comes from TradeType containing "Long" or "Short"; trades with a null
            // TradeType or neither word appear only in the all-trades figures.
            var allShortTrades = allTrades.Where(t => t.TradeType != null && t.TradeType.Contains("Short")).ToList();
            
            var longNonInheritedTrades = nonInheritedTrades.Where(t => t.TradeType != null && t.TradeType.Contains("Long")).ToList();
            var shortNonInheritedTrades = nonInheritedTrades.Where(t => t.TradeType != null && t.TradeType.Contains("Short")).ToList();
            var longInheritedTrades = inheritedTrades.Where(t => t.TradeType != null && t.TradeType.Contains("Long")).ToList();
            var shortInheritedTrades = inheritedTrades.Where(t => t.TradeType != null && t.TradeType.Contains("Short")).ToList();
            
            // ========== TOTAL METRICS (All Trades) ==========
            double totalPLAll = allTrades.Sum(t => t.PL);
            // Totals, counts and averages in the primary figures use all trades for the overall
            // sum but only non-inherited trades for the rest.
            double nonInheritedTotalPL = nonInheritedTrades.Sum(t => t.PL);
            int nonInheritedCount = nonInheritedTrades.Count;
            // The average falls back to 0 when there are no non-inherited trades, avoiding a
            // division by zero; for example three trades summing to 12 give 4.
            double avgNonInherited = nonInheritedCount > 0 ? nonInheritedTotalPL / nonInheritedCount : 0;
            // Drawdown is computed only over non-inherited trades, so inherited trades never
            // affect it.
            double maxDrawdown = CalculateMaxDrawdown(nonInheritedTrades);
            int inheritedCount = inheritedTrades.Count;
            double inheritedTotalPL = inheritedTrades.Sum(t => t.PL);
            
            // ========== LONG METRICS ==========
            double totalPL_Long = allLongTrades.Sum(t => t.PL);
            double nonInheritedTotalPL_Long = longNonInheritedTrades.Sum(t => t.PL);
            int nonInheritedCount_Long = longNonInheritedTrades.Count;
            double avgNonInherited_Long = nonInheritedCount_Long > 0 ? nonInheritedTotalPL_Long / nonInheritedCount_Long : 0;
            double maxDrawdown_Long = CalculateMaxDrawdown(longNonInheritedTrades);
            int inheritedCount_Long = longInheritedTrades.Count;
            double inheritedTotalPL_Long = longInheritedTrades.Sum(t => t.PL);
            
            // ========== SHORT METRICS ==========
            double totalPL_Short = allShortTrades.Sum(t => t.PL);
            double nonInheritedTotalPL_Short = shortNonInheritedTrades.Sum(t => t.PL);
            int nonInheritedCount_Short = shortNonInheritedTrades.Count;
            double avgNonInherited_Short = nonInheritedCount_Short > 0 ? nonInheritedTotalPL_Short / nonInheritedCount_Short : 0;
            double maxDrawdown_Short = CalculateMaxDrawdown(shortNonInheritedTrades);
            int inheritedCount_Short = shortInheritedTrades.Count;
            double inheritedTotalPL_Short = shortInheritedTrades.Sum(t => t.PL);

            // ========== TOTAL PL SECTION ==========
            txtTotalPL.Text = totalPLAll.ToString("F2");
            // Each P/L figure is green at zero or above and red below zero.
            txtTotalPL.Foreground = totalPLAll >= 0 ? System.Windows.Media.Brushes.Green : System.Windows.Media.Brushes.Red;
            
            txtNonInheritedPL.Text = nonInheritedTotalPL.ToString("F2");
            txtNonInheritedPL.Foreground = nonInheritedTotalPL >= 0 
                ? System.Windows.Media.Brushes.Green 
                : System.Windows.Media.Brushes.Red;

            txtNonInheritedCount.Text = nonInheritedCount.ToString();
            txtAvgNonInherited.Text = avgNonInherited.ToString("F2");
            txtAvgNonInherited.Foreground = avgNonInherited >= 0 
                ? System.Windows.Media.Brushes.Green 
                : System.Windows.Media.Brushes.Red;
            
            txtMaxDrawdown.Text = maxDrawdown.ToString("F2");
            // Drawdown is always shown in red because CalculateMaxDrawdown never returns a
            // negative value.
            txtMaxDrawdown.Foreground = System.Windows.Media.Brushes.Red;

            txtInheritedCount.Text = inheritedCount.ToString();
            txtInheritedPL.Text = inheritedTotalPL.ToString("F2");
            txtInheritedPL.Foreground = inheritedTotalPL >= 0 
                ? System.Windows.Media.Brushes.Green 
                : System.Windows.Media.Brushes.Red;
            
            // ========== LONG SECTION ==========
            txtTotalPL_Long.Text = totalPL_Long.ToString("F2");
            // The long section mirrors the total section but over trades whose TradeType contains
            // "Long".
            txtTotalPL_Long.Foreground = totalPL_Long >= 0 ? System.Windows.Media.Brushes.Green : System.Windows.Media.Brushes.Red;
            
            txtNonInheritedPL_Long.Text = nonInheritedTotalPL_Long.ToString("F2");
            txtNonInheritedPL_Long.Foreground = nonInheritedTotalPL_Long >= 0 
                ? System.Windows.Media.Brushes.Green 
                : System.Windows.Media.Brushes.Red;

            txtNonInheritedCount_Long.Text = nonInheritedCount_Long.ToString();
            txtAvgNonInherited_Long.Text = avgNonInherited_Long.ToString("F2");
            txtAvgNonInherited_Long.Foreground = avgNonInherited_Long >= 0 
                ? System.Windows.Media.Brushes.Green 
                : System.Windows.Media.Brushes.Red;
            
            txtMaxDrawdown_Long.Text = maxDrawdown_Long.ToString("F2");
            txtMaxDrawdown_Long.Foreground = System.Windows.Media.Brushes.Red;

            txtInheritedCount_Long.Text = inheritedCount_Long.ToString();
            txtInheritedPL_Long.Text = inheritedTotalPL_Long.ToString("F2");
            txtInheritedPL_Long.Foreground = inheritedTotalPL_Long >= 0 
                ? System.Windows.Media.Brushes.Green 
                : System.Windows.Media.Brushes.Red;
            
            // ========== SHORT SECTION ==========
            txtTotalPL_Short.Text = totalPL_Short.ToString("F2");
            // The short section mirrors the total section but over trades whose TradeType contains
            // "Short".
            txtTotalPL_Short.Foreground = totalPL_Short >= 0 ? System.Windows.Media.Brushes.Green : System.Windows.Media.Brushes.Red;
            
            txtNonInheritedPL_Short.Text = nonInheritedTotalPL_Short.ToString("F2");
            txtNonInheritedPL_Short.Foreground = nonInheritedTotalPL_Short >= 0 
                ? System.Windows.Media.Brushes.Green 
                : System.Windows.Media.Brushes.Red;

            txtNonInheritedCount_Short.Text = nonInheritedCount_Short.ToString();
            txtAvgNonInherited_Short.Text = avgNonInherited_Short.ToString("F2");
            txtAvgNonInherited_Short.Foreground = avgNonInherited_Short >= 0 
                ? System.Windows.Media.Brushes.Green 
                : System.Windows.Media.Brushes.Red;
            
            txtMaxDrawdown_Short.Text = maxDrawdown_Short.ToString("F2");
            txtMaxDrawdown_Short.Foreground = System.Windows.Media.Brushes.Red;

            txtInheritedCount_Short.Text = inheritedCount_Short.ToString();
            txtInheritedPL_Short.Text = inheritedTotalPL_Short.ToString("F2");
            txtInheritedPL_Short.Foreground = inheritedTotalPL_Short >= 0 
                ? System.Windows.Media.Brushes.Green 
                : System.Windows.Media.Brushes.Red;

            // Parameter stability
            var stability = results.GetParameterStability();
            // Only the values of the stability map are bound, so the grid shows one row per entry
            // without its key.
            dgParameterStability.ItemsSource = stability.Values;

            // Store results for full-screen charts
            _lastResults = results;

            // Create charts
            CreatePeriodPLChart(results);
            // Both charts rebuild their axes and series from scratch, so a repeated run replaces
            // the previous plot rather than adding to it.
            CreateCumulativePLChart(results);

            // Show results tab
            tabResults.IsSelected = true;
        }

        /// <summary>
        /// Plots each period's train and test profit as two lines against the period index.
        /// </summary>
        private void CreatePeriodPLChart(WalkForwardResults results)
        {
            // Axes and series are cleared first so that repeated runs do not stack extra axes or
            // lines.
            chartPeriodPL.RenderableSeries.Clear();
            chartPeriodPL.XAxes.Clear();
            chartPeriodPL.YAxes.Clear();

            chartPeriodPL.XAxes.Add(new NumericAxis { AxisTitle = "Period" });
            chartPeriodPL.YAxes.Add(new NumericAxis { AxisTitle = "Profit/Loss" });

            var trainSeries = new XyDataSeries<double, double> { SeriesName = "Train P&L" };
            var testSeries = new XyDataSeries<double, double> { SeriesName = "Test P&L" };

            // Sort by period index to ensure correct order
            var sortedResults = results.PeriodResults.OrderBy(p => p.PeriodIndex).ToList();

            foreach (var period in sortedResults)
            {
                trainSeries.Append(period.PeriodIndex, period.TrainProfitLoss);
                // The test point sits one unit to the right of its train point, so period 3 is
                // plotted with train at x=3 and test at x=4.
                testSeries.Append(period.PeriodIndex + 1, period.TestProfitLoss); // Test shifted for visibility
            }

            chartPeriodPL.RenderableSeries.Add(new FastLineRenderableSeries
            {
                DataSeries = trainSeries,
                Stroke = System.Windows.Media.Colors.Blue,
                StrokeThickness = 2
            });

            chartPeriodPL.RenderableSeries.Add(new FastLineRenderableSeries
            {
                DataSeries = testSeries,
                Stroke = System.Windows.Media.Colors.Green,
                StrokeThickness = 2
            });

            // The modifier group holds only a legend, so the chart gains no zoom or pan from it.
            chartPeriodPL.ChartModifier = new ModifierGroup(new IChartModifier[]
            {
                new LegendModifier 
                { 
                    ShowLegend = true,
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Top,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(10)
                }
            });
        }

        /// <summary>
        /// Plots running train and test totals per step, using the position in the cumulative lists
        /// as the x value.
        /// </summary>
        private void CreateCumulativePLChart(WalkForwardResults results)
        {
            chartCumulativePL.RenderableSeries.Clear();
            chartCumulativePL.XAxes.Clear();
            chartCumulativePL.YAxes.Clear();

            chartCumulativePL.XAxes.Add(new NumericAxis { AxisTitle = "Period" });
            chartCumulativePL.YAxes.Add(new NumericAxis { AxisTitle = "Cumulative P&L" });

            var trainSeries = new XyDataSeries<double, double> { SeriesName = "Cumulative Train P&L" };
            var testSeries = new XyDataSeries<double, double> { SeriesName = "Cumulative Test P&L" };

            // The loop length comes from the train list, so CumulativeTestPL must have at least as
            // many entries or indexing throws.
            for (int i = 0; i < results.CumulativeTrainPL.Count; i++)
            {
                trainSeries.Append(i, results.CumulativeTrainPL[i]);
                // Shifted one unit right like the period chart, so step 0 of the test total is
                // drawn at x=1.
                testSeries.Append(i + 1, results.CumulativeTestPL[i]); // Test shifted for visibility
            }

            chartCumulativePL.RenderableSeries.Add(new FastLineRenderableSeries
            {
                DataSeries = trainSeries,
                Stroke = System.Windows.Media.Colors.Blue,
                StrokeThickness = 2
            });

            chartCumulativePL.RenderableSeries.Add(new FastLineRenderableSeries
            {
                DataSeries = testSeries,
                Stroke = System.Windows.Media.Colors.Green,
                StrokeThickness = 2
            });

            chartCumulativePL.ChartModifier = new ModifierGroup(new IChartModifier[]
            {
                new LegendModifier 
                { 
                    ShowLegend = true,
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Top,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(10)
                }
            });
        }

        /// <summary>
        /// Opens a separate non-modal window with the results kept from the last run; before any
        /// run it only shows a notice.
        /// </summary>
        private void BtnFullScreen_Click(object sender, RoutedEventArgs e)
        {
            if (_lastResults != null)
            {
                var fullScreenWindow = new FullScreenChartWindow(_lastResults);
                fullScreenWindow.Show();
            }
            else
            {
                System.Windows.MessageBox.Show("No chart data available. Please run the analysis first.", "No Data", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Returns the largest fall of the running P/L total from its highest earlier value,
        /// walking the trades in date order; an empty or null list gives 0.
        /// </summary>
        private double CalculateMaxDrawdown(List<TestTrade> trades)
        {
            if (trades == null || !trades.Any()) return 0;

            double maxDrawdown = 0;
            // The peak starts at 0, so losses from the very first trade count as drawdown: a first
            // trade of -3 gives a drawdown of 3.
            double peak = 0;
            double runningPL = 0;

            // Sort trades by date to get chronological order
            var sortedTrades = trades.OrderBy(t => t.TradeDate).ToList();

            foreach (var trade in sortedTrades)
            {
                // For P/Ls 5, -8, 4 the running totals are 5, -3, 1; the peak stays at 5 and the
                // result is 8.
                runningPL += trade.PL;

                // Update peak if we have new high
                if (runningPL > peak)
                {
                    peak = runningPL;
                }

                // Calculate current drawdown from peak
                double drawdown = peak - runningPL;

                // Update max drawdown if current is worse
                if (drawdown > maxDrawdown)
                {
                    maxDrawdown = drawdown;
                }
            }

            return maxDrawdown;
        }
        
        /// <summary>
        /// Builds the compression label passed with the run, read from the shared cache rather than
        /// from the current selector state.
        /// </summary>
        private string GetCompressionInfo()
        {
            var context = StrategyTestContext.Instance;
            
            // Returns null when compression is off or the interval is zero.
            if (context.CompressionApplied && context.CompressionInterval != 0)
            {
                // A positive interval is a minute count, so 30 yields "30 Min".
                if (context.CompressionInterval > 0)
                {
                    return $"{context.CompressionInterval} Min";
                }
                else if (context.CompressionInterval == Compression.Daily)
                {
                    return "Daily";
                }
                else if (context.CompressionInterval == Compression.Weekly)
                {
                    return "Weekly";
                }
                else if (context.CompressionInterval == Compression.Monthly)
                {
                    return "Monthly";
                }
                else
                {
                    return $"Custom({context.CompressionInterval})";
                }
            }
            
            return null; // No compression
        }
        
        /// <summary>
        /// Maps the direction radio buttons to 1 for long only, -1 for short only and 0 for both;
        /// with neither special button checked, 0 is returned.
        /// </summary>
        private int GetTradingDirection()
        {
            if (rbLongOnly.IsChecked == true)
                return 1;  // Long only
            if (rbShortOnly.IsChecked == true)
                return -1; // Short only
            return 0;      // Both
        }
    }
}
