/*
 * Builds and shows a non-modal WPF window presenting one walk-forward optimization result in four
 * tabs, with optional exports of that result to generated files. The public entry moves onto the
 * application dispatcher. The internal builder then creates the window, places it with a cascading
 * offset from a static counter and fills each tab from factory methods that each return a new
 * element tree. Trade rows are built from the result's trades, with each trade's parameters
 * resolved by date against the parameter-evolution history, and large trade lists are fed to the
 * grid in batches. The offset counter is the only state shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using BrivaNex.Backtest.Controls;
using BrivaNex.Models;

namespace BrivaNex.Backtest
{
    /// <summary>
    /// Apart from the offset counter, nothing is kept between calls: every method builds new
    /// controls from its arguments, so two windows never share elements or row collections.
    /// </summary>
    public static class WalkForwardResultsWindowHelper
    {
        /// <summary>
        /// Holds a window index modulo 10, read and advanced only inside
        /// ShowWalkForwardResultsInternal, which always runs on the UI thread. It is never reset
        /// when windows close, so the cascade continues for the life of the process.
        /// </summary>
        private static int _windowOffsetCounter = 0;

        /// <summary>
        /// Can be called from any thread. When the caller is off the UI thread, Dispatcher.Invoke
        /// blocks it until the window has been built and Show has returned. Show does not wait for
        /// the window to close, so the caller is held only during construction. The owner argument
        /// is read only for its position.
        /// </summary>
        public static void ShowWalkForwardResults(Window owner, WalkForwardResult result, string symbol, string timeframe,
            string strategyInfo, DateTime startDate, DateTime endDate,
            List<MarketData> marketData = null)
        {
            // Ensure this runs on the UI thread
            if (Application.Current.Dispatcher.CheckAccess())
            {
                // The caller already owns the application dispatcher, so the window is created
                // directly.
                ShowWalkForwardResultsInternal(owner, result, symbol, timeframe, strategyInfo, startDate, endDate, marketData);
            }
            else
            {
                // WPF elements are tied to the thread that creates them, so building inside this
                // lambda gives the window to the application's UI dispatcher instead of the
                // calling worker thread.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    ShowWalkForwardResultsInternal(owner, result, symbol, timeframe, strategyInfo, startDate, endDate, marketData);
                });
            }
        }

        /// <summary>
        /// Creates the window, positions it, builds all four tabs and then shows it. Left and Top
        /// must be set before Show because WindowStartupLocation is Manual. Tab contents are built
        /// here, before the window appears, so trade loading for the testing tab has already
        /// started by the time Show runs.
        /// </summary>
        private static void ShowWalkForwardResultsInternal(Window owner, WalkForwardResult result, string symbol, string timeframe,
            string strategyInfo, DateTime startDate, DateTime endDate,
            List<MarketData> marketData = null)
        {
            // With Owner left null, the window is not minimized or closed together with the main
            // window, and ShowInTaskbar gives it its own taskbar button. ShowActivated false lets
            // Show display it without taking keyboard focus.
            var resultsWindow = new Window
            {
                Title = $"Walk Forward Results - {symbol} ({timeframe}) - {strategyInfo}",
                Width = 1500,
                Height = 1000,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Background = new SolidColorBrush(Color.FromRgb(252, 252, 252)),
                ShowInTaskbar = true,
                // Don't set owner to avoid modal behavior
                Owner = null,
                WindowState = WindowState.Normal,
                Topmost = false, // Ensure it doesn't stay on top
                ResizeMode = ResizeMode.CanResizeWithGrip, // Allow manual resizing so user can adjust screen size
                WindowStyle = WindowStyle.SingleBorderWindow, // Explicit window style for taskbar visibility
                ShowActivated = false // Don't steal focus from main window
            };

            // Position slightly offset from owner to prevent exact overlap
            var offsetMultiplier = _windowOffsetCounter * 30; // 30px offset per window
            // Each earlier window adds 30 px on top of a 50 px shift from the owner, or from the
            // fixed point (100,100) when there is no owner. Example: counter 3 and an owner at
            // (200,120) give 90 px extra, so Left is 340 and Top is 260. The counter then advances
            // modulo 10, so the tenth window sits 270 px out and the eleventh starts again with no
            // extra offset.
            if (owner != null)
            {
                resultsWindow.Left = owner.Left + 50 + offsetMultiplier;
                resultsWindow.Top = owner.Top + 50 + offsetMultiplier;
            }
            else
            {
                resultsWindow.Left = 100 + offsetMultiplier;
                resultsWindow.Top = 100 + offsetMultiplier;
            }

            // Increment counter and cycle back after 10 windows to prevent going off-screen
            _windowOffsetCounter = (_windowOffsetCounter + 1) % 10;

            // Create main content with tabs
            var tabControl = new TabControl
            {
                Margin = new Thickness(10),
                Background = new SolidColorBrush(Color.FromRgb(252, 252, 252))
            };

            // Overview Tab - Main performance metrics and summary
            var overviewTab = new TabItem
            {
                Header = "Overview"
            };
            overviewTab.FontSize = 14;
            overviewTab.FontWeight = FontWeights.Bold;
            // Content is built now, not when the tab is first selected, so every section,
            // including the trade grid, exists before the window is shown.
            overviewTab.Content = CreateOverviewContent(result, symbol, timeframe, strategyInfo, startDate, endDate, marketData);
            tabControl.Items.Add(overviewTab);

            // Walk Forward Analysis Tab - Parameter evolution and optimization analysis
            var analysisTab = new TabItem
            {
                Header = "Walk Forward Analysis"
            };
            analysisTab.FontSize = 14;
            analysisTab.FontWeight = FontWeights.Bold;
            // Reads ParameterEvolution and OptimizationPeriods; a null in either leaves the
            // matching grid without rows.
            analysisTab.Content = CreateWalkForwardAnalysisContent(result);
            tabControl.Items.Add(analysisTab);

            // Training Periods Tab - Details of in-sample periods
            var trainingTab = new TabItem
            {
                Header = "Training Periods"
            };
            trainingTab.FontSize = 14;
            trainingTab.FontWeight = FontWeights.Bold;
            trainingTab.Content = CreateTrainingPeriodsContent(result);
            tabControl.Items.Add(trainingTab);

            // Testing Periods Tab - Details of out-of-sample periods
            var testingTab = new TabItem
            {
                Header = "Testing Periods"
            };
            testingTab.FontSize = 14;
            testingTab.FontWeight = FontWeights.Bold;
            // For more than 1000 trades this call starts LoadTradesAsync, which keeps adding rows
            // through the dispatcher after the window is shown.
            testingTab.Content = CreateTestingPeriodsContent(result);
            tabControl.Items.Add(testingTab);

            resultsWindow.Content = tabControl;

            // Handle window closing
            resultsWindow.Closed += (sender, e) =>
            {
                // Clear references
                resultsWindow.Content = null;
                // Detaches the tab tree from the closed window, and with it the trade grids and
                // their row collections.
                resultsWindow.DataContext = null;
            };

            // The window is non-modal: Show returns at once and the caller continues while the
            // window stays open.
            resultsWindow.Show();
        }

        /// <summary>
        /// Stacks the header, the optional export buttons, the four summary cards, the aggregated
        /// performance cards and the training-versus-testing panels, in that order, inside a
        /// vertical-only scroller. Horizontal scrolling is disabled, so the WrapPanels get the
        /// viewport width and wrap their cards to it.
        /// </summary>
        private static ScrollViewer CreateOverviewContent(WalkForwardResult result, string symbol, string timeframe,
            string strategyInfo, DateTime startDate, DateTime endDate, List<MarketData> marketData)
        {
            var scrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(20)
            };

            var mainPanel = new StackPanel();

            // Walk Forward Header Section
            var headerSection = CreateWalkForwardHeaderSection(result, symbol, timeframe, strategyInfo, startDate, endDate);
            headerSection.Margin = new Thickness(0, 0, 0, 20);
            mainPanel.Children.Add(headerSection);

            // MultiCharts Code Generation Section (only for RSI strategies)
            if (strategyInfo.Contains("RSI") || (result.Configuration?.StrategyName?.Contains("RSI") == true && !string.IsNullOrEmpty(result.Configuration?.StrategyName)))
            {
                // Reached when strategyInfo contains "RSI" or the configured strategy name does.
                // Both tests are ordinal and case-sensitive, so "rsi" alone does not show the
                // buttons. strategyInfo must not be null, because Contains is called on it
                // directly.
                var codeGenerationSection = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 0, 0, 20)
                };

                var generateCodeButton = new Button
                {
                    Content = "Generate MultiCharts Code",
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    Padding = new Thickness(20, 10, 20, 10),
                    Background = new SolidColorBrush(Color.FromRgb(52, 152, 219)), // Blue color
                    Foreground = Brushes.White,
                    BorderThickness = new Thickness(0),
                    Cursor = Cursors.Hand
                };
                // Both handlers capture this result and symbol, so each click exports the result
                // shown in this window, and a second click runs the export again from the same
                // data.
                generateCodeButton.Click += (sender, e) => GenerateMultiChartsCode(result, symbol, timeframe);

                var generateReportButton = new Button
                {
                    Content = "Generate Parameter Report",
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    Padding = new Thickness(20, 10, 20, 10),
                    Background = new SolidColorBrush(Color.FromRgb(46, 204, 113)), // Green color
                    Foreground = Brushes.White,
                    BorderThickness = new Thickness(0),
                    Cursor = Cursors.Hand,
                    Margin = new Thickness(10, 0, 0, 0)
                };
                generateReportButton.Click += (sender, e) => GenerateParameterReport(result, symbol, timeframe);

                codeGenerationSection.Children.Add(generateCodeButton);
                codeGenerationSection.Children.Add(generateReportButton);
                mainPanel.Children.Add(codeGenerationSection);
            }

            // Walk Forward Summary Cards
            var summaryCards = CreateWalkForwardSummaryCards(result);
            summaryCards.Margin = new Thickness(0, 0, 0, 20);
            mainPanel.Children.Add(summaryCards);

            // Overall Performance (aggregated out-of-sample results)
            var overallPerformanceSection = CreateOverallPerformanceSection(result);
            overallPerformanceSection.Margin = new Thickness(0, 0, 0, 20);
            mainPanel.Children.Add(overallPerformanceSection);

            // Training vs Testing Comparison
            var comparisonSection = CreateTrainingTestingComparisonSection(result);
            mainPanel.Children.Add(comparisonSection);

            scrollViewer.Content = mainPanel;
            return scrollViewer;
        }

        /// <summary>
        /// Shows the caller-supplied startDate and endDate, not the result's first and last candle
        /// times. In the interpolated dd/MM/yyyy format the slash is the current culture's date
        /// separator, so a culture that uses dots prints dots.
        /// </summary>
        private static StackPanel CreateWalkForwardHeaderSection(WalkForwardResult result, string symbol, string timeframe,
            string strategyInfo, DateTime startDate, DateTime endDate)
        {
            var headerPanel = new StackPanel();

            var symbolText = new TextBlock
            {
                Text = "Walk Forward Optimization Results",
                FontSize = 28,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(44, 62, 80)),
                Margin = new Thickness(0, 0, 0, 5)
            };

            var strategyText = new TextBlock
            {
                Text = $"{symbol} • {timeframe} • {strategyInfo}",
                FontSize = 18,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(52, 152, 219)),
                Margin = new Thickness(0, 0, 0, 5)
            };

            var periodText = new TextBlock
            {
                Text = $"Period: {startDate:dd/MM/yyyy} - {endDate:dd/MM/yyyy} • {result.TotalOptimizations} Optimizations",
                FontSize = 14,
                Foreground = new SolidColorBrush(Color.FromRgb(127, 140, 141)),
                Margin = new Thickness(0, 0, 0, 15)
            };

            headerPanel.Children.Add(symbolText);
            headerPanel.Children.Add(strategyText);
            headerPanel.Children.Add(periodText);

            return headerPanel;
        }

        private static WrapPanel CreateWalkForwardSummaryCards(WalkForwardResult result)
        {
            var performanceCards = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                ItemWidth = 280,
                ItemHeight = 120
            };

            var totalOptimizationsCard = new PerformanceCard
            {
                Title = "Total Optimizations",
                Value = result.TotalOptimizations.ToString(),
                Subtitle = "Parameter optimization cycles",
                ValueColor = new SolidColorBrush(Color.FromRgb(52, 152, 219)), // Blue
                Margin = new Thickness(0, 0, 15, 15)
            };

            // OverallStability is a 0–1 fraction scaled to percent: 0.8234 becomes "82.3%" and
            // gets the brush for ≥ 0.8. When ParameterEvolution is null, the interpolation hole is
            // empty and the card shows only "%", while the colour falls back to stability 0.
            var stabilityCard = new PerformanceCard
            {
                Title = "Parameter Stability",
                Value = $"{result.ParameterEvolution?.OverallStability * 100:F1}%",
                Subtitle = "Overall parameter consistency",
                ValueColor = GetStabilityColor(result.ParameterEvolution?.OverallStability ?? 0),
                Margin = new Thickness(0, 0, 15, 15)
            };

            // If Configuration is null, the whole conditional chain yields null and "N/A" is
            // shown. Otherwise the bar count prints unformatted.
            var trainingBarsCard = new PerformanceCard
            {
                Title = "In-Sample Bars",
                Value = result.Configuration?.InSampleBars.ToString() ?? "N/A",
                Subtitle = "Training data size",
                ValueColor = new SolidColorBrush(Color.FromRgb(142, 68, 173)), // Purple
                Margin = new Thickness(0, 0, 15, 15)
            };

            // OutOfSampleDecay is printed as-is with a percent sign, so it is already in percent.
            // For example, 12.5 shows as "12.50%" and falls in the middle band of GetDecayColor.
            var decayCard = new PerformanceCard
            {
                Title = "Out-of-Sample Decay",
                Value = $"{result.OutOfSampleDecay:F2}%",
                Subtitle = "Performance degradation",
                ValueColor = GetDecayColor(result.OutOfSampleDecay),
                Margin = new Thickness(0, 0, 15, 15)
            };

            performanceCards.Children.Add(totalOptimizationsCard);
            performanceCards.Children.Add(stabilityCard);
            performanceCards.Children.Add(trainingBarsCard);
            performanceCards.Children.Add(decayCard);

            return performanceCards;
        }

        private static StackPanel CreateOverallPerformanceSection(WalkForwardResult result)
        {
            var sectionPanel = new StackPanel();

            var titleText = new TextBlock
            {
                Text = "Overall Performance",
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(44, 62, 80)),
                Margin = new Thickness(0, 0, 0, 15)
            };

            var performanceCards = CreateOverallPerformanceCards(result);

            sectionPanel.Children.Add(titleText);
            sectionPanel.Children.Add(performanceCards);

            return sectionPanel;
        }

        private static WrapPanel CreateOverallPerformanceCards(WalkForwardResult result)
        {
            // Each card gets its first brush when total profit ≥ 0, win rate ≥ 50 or profit ratio
            // ≥ 1, so zero profit and a ratio of exactly 1 count on the favourable side.
            var performanceCards = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                ItemWidth = 280,
                ItemHeight = 120
            };

            // Net Profit Card
            var netProfitCard = new PerformanceCard
            {
                Title = "Total Profit",
                Value = $"{result.TotalProfit:F2}",
                Subtitle = "Net profit/loss",
                ValueColor = result.TotalProfit >= 0 ?
                    new SolidColorBrush(Color.FromRgb(39, 174, 96)) :
                    new SolidColorBrush(Color.FromRgb(231, 76, 60)),
                Margin = new Thickness(0, 0, 15, 15)
            };

            // Win Rate Card
            var winRate = result.TotalTrades > 0 ? (result.SpotTrades.Count(t => t.ProfitLoss > 0) / (double)result.TotalTrades) * 100 : 0;
            // Win rate counts SpotTrades with ProfitLoss above zero over TotalTrades, times 100; a
            // null ProfitLoss never counts as a win. Example: 46 winners of 80 trades give 57.5,
            // shown as "57.5%" with the first brush. When TotalTrades is 0, the count is skipped,
            // 0 is shown and SpotTrades is not read.
            var winRateCard = new PerformanceCard
            {
                Title = "Win Rate",
                Value = $"{winRate:F1}%",
                Subtitle = "Winning trades percentage",
                ValueColor = winRate >= 50 ?
                    new SolidColorBrush(Color.FromRgb(39, 174, 96)) :
                    new SolidColorBrush(Color.FromRgb(230, 126, 34)),
                Margin = new Thickness(0, 0, 15, 15)
            };

            // Total Trades Card
            var tradesCard = new PerformanceCard
            {
                Title = "Total Trades",
                Value = result.TotalTrades.ToString(),
                Subtitle = "Number of completed trades",
                ValueColor = new SolidColorBrush(Color.FromRgb(52, 152, 219)),
                Margin = new Thickness(0, 0, 15, 15)
            };

            // Profit Ratio Card
            var profitRatioCard = new PerformanceCard
            {
                Title = "Profit Ratio",
                Value = $"{result.ProfitRatio:F2}",
                Subtitle = "Return on max drawdown",
                ValueColor = result.ProfitRatio >= 1 ?
                    new SolidColorBrush(Color.FromRgb(39, 174, 96)) :
                    new SolidColorBrush(Color.FromRgb(231, 76, 60)),
                Margin = new Thickness(0, 0, 15, 15)
            };

            // Cards keep this order. With ItemWidth 280, the WrapPanel moves later cards to a new
            // row whenever the viewport is narrower than 4 × 280 = 1120 px.
            performanceCards.Children.Add(netProfitCard);
            performanceCards.Children.Add(winRateCard);
            performanceCards.Children.Add(tradesCard);
            performanceCards.Children.Add(profitRatioCard);

            return performanceCards;
        }

        /// <summary>
        /// Two equal star columns hold the in-sample and out-of-sample panels side by side, so each
        /// gets half the width at any window size.
        /// </summary>
        private static StackPanel CreateTrainingTestingComparisonSection(WalkForwardResult result)
        {
            var sectionPanel = new StackPanel();

            var titleText = new TextBlock
            {
                Text = "Training vs Testing Performance",
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(44, 62, 80)),
                Margin = new Thickness(0, 0, 0, 15)
            };

            var comparisonGrid = new Grid();
            comparisonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            comparisonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Training Summary
            var trainingPanel = CreateTrainingTestingSummaryPanel("Training (In-Sample)", result.TrainingSummary,
                Color.FromRgb(52, 152, 219));
            Grid.SetColumn(trainingPanel, 0);
            comparisonGrid.Children.Add(trainingPanel);

            // Testing Summary
            var testingPanel = CreateTrainingTestingSummaryPanel("Testing (Out-of-Sample)", result.TestingSummary,
                Color.FromRgb(39, 174, 96));
            Grid.SetColumn(testingPanel, 1);
            comparisonGrid.Children.Add(testingPanel);

            sectionPanel.Children.Add(titleText);
            sectionPanel.Children.Add(comparisonGrid);

            return sectionPanel;
        }

        /// <summary>
        /// Returns a bordered panel in the given colour. A null summary gives an italic notice
        /// instead of metrics. WinRate is printed with a percent sign and no scaling, so it is
        /// shown as stored in percent, unlike OverallStability on the summary cards.
        /// </summary>
        private static Border CreateTrainingTestingSummaryPanel(string title, TrainingTestSummary summary, Color color)
        {
            var border = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(255, 255, 255)),
                BorderBrush = new SolidColorBrush(color),
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(20),
                Margin = new Thickness(0, 0, 15, 0)
            };

            var panel = new StackPanel();

            var titleText = new TextBlock
            {
                Text = title,
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(color),
                Margin = new Thickness(0, 0, 0, 15)
            };

            panel.Children.Add(titleText);

            if (summary != null)
            {
                var metrics = new[]
                {
                    ("Total Profit", $"{summary.TotalProfit:F2}"),
                    ("Win Rate", $"{summary.WinRate:F1}%"),
                    ("Total Trades", summary.TotalTrades.ToString()),
                    ("Max Drawdown", $"{summary.MaxDrawdown:F2}"),
                    ("Profit Factor", $"{summary.ProfitFactor:F2}")
                };

                // Each label/value pair becomes one two-column row from CreateSummaryMetric, in
                // the array's order.
                foreach (var (label, value) in metrics)
                {
                    panel.Children.Add(CreateSummaryMetric(label, value));
                }
            }
            else
            {
                var noDataText = new TextBlock
                {
                    Text = "Summary data not available",
                    FontStyle = FontStyles.Italic,
                    Foreground = new SolidColorBrush(Color.FromRgb(127, 140, 141))
                };
                panel.Children.Add(noDataText);
            }

            border.Child = panel;
            return border;
        }

        /// <summary>
        /// The label takes the star column and the value the auto column, so values line up at the
        /// right edge of the panel whatever the label length.
        /// </summary>
        private static Grid CreateSummaryMetric(string label, string value)
        {
            var metricGrid = new Grid
            {
                Margin = new Thickness(0, 0, 0, 8)
            };
            metricGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            metricGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var labelText = new TextBlock
            {
                Text = label,
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(127, 140, 141))
            };
            Grid.SetColumn(labelText, 0);

            var valueText = new TextBlock
            {
                Text = value,
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(44, 62, 80))
            };
            Grid.SetColumn(valueText, 1);

            metricGrid.Children.Add(labelText);
            metricGrid.Children.Add(valueText);

            return metricGrid;
        }

        /// <summary>
        /// Places the parameter history grid above the per-period grid. Each grid has a fixed
        /// height and scrolls on its own inside the tab's scroller.
        /// </summary>
        private static ScrollViewer CreateWalkForwardAnalysisContent(WalkForwardResult result)
        {
            var scrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(20)
            };

            var mainPanel = new StackPanel();

            // Parameter Evolution Section
            var evolutionSection = CreateParameterEvolutionSection(result);
            evolutionSection.Margin = new Thickness(0, 0, 0, 20);
            mainPanel.Children.Add(evolutionSection);

            // Optimization Periods Summary
            var periodsSection = CreateOptimizationPeriodsSection(result);
            mainPanel.Children.Add(periodsSection);

            scrollViewer.Content = mainPanel;
            return scrollViewer;
        }

        /// <summary>
        /// Builds a read-only grid with one row per parameter-evolution entry. Only the Date column
        /// is fixed. The other columns come from the keys of the first entry alone, so keys that
        /// first appear in later entries get no column. With no entries, the grid keeps just the
        /// Date column and has no rows.
        /// </summary>
        private static StackPanel CreateParameterEvolutionSection(WalkForwardResult result)
        {
            var sectionPanel = new StackPanel();

            var titleText = new TextBlock
            {
                Text = "Parameter Evolution",
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(44, 62, 80)),
                Margin = new Thickness(0, 0, 0, 15)
            };

            // Create DataGrid for parameter evolution
            var dataGrid = new DataGrid
            {
                Height = 300,
                IsReadOnly = true,
                AutoGenerateColumns = false,
                Background = new SolidColorBrush(Color.FromRgb(255, 255, 255)),
                HeadersVisibility = DataGridHeadersVisibility.Column,
                EnableRowVirtualization = true,
                EnableColumnVirtualization = true
            };

            // BASIC OPTIMIZATIONS
            VirtualizingPanel.SetVirtualizationMode(dataGrid, VirtualizationMode.Recycling);
            // Row virtualization needs item-based scrolling, hence CanContentScroll is true.
            // Recycling reuses row containers as rows scroll out of view instead of creating new
            // ones.
            VirtualizingPanel.SetIsVirtualizing(dataGrid, true);
            ScrollViewer.SetCanContentScroll(dataGrid, true);

            // Add columns dynamically based on parameters
            dataGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Date",
                Binding = new Binding("Date"),
                Width = 120
            });

            // Add parameter columns
            if (result.ParameterEvolution?.ParameterEvolution?.Count > 0)
            {
                // The Count > 0 guard above ensures index 0 exists. Item1 is the entry's date and
                // Item2 its parameter dictionary.
                var firstEntry = result.ParameterEvolution.ParameterEvolution[0];
                // Key names choose the number format, checked in this order: "Period" or
                // "Hold_Days" gives F0, "Level" or "Threshold" gives F1, anything else F2. So
                // "RSI_Period" shows 14, "Oversold_Level" shows 30.0, and a name containing both
                // "Period" and "Level" gets F0. The key is inserted verbatim into the indexer
                // path.
                foreach (var param in firstEntry.Item2.Keys)
                {
                    var column = new DataGridTextColumn
                    {
                        Header = param,
                        Width = 100
                    };

                    // Format numbers appropriately
                    if (param.Contains("Period") || param.Contains("Hold_Days"))
                    {
                        column.Binding = new Binding($"Parameters[{param}]") { StringFormat = "F0" };
                    }
                    else if (param.Contains("Level") || param.Contains("Threshold"))
                    {
                        column.Binding = new Binding($"Parameters[{param}]") { StringFormat = "F1" };
                    }
                    else
                    {
                        column.Binding = new Binding($"Parameters[{param}]") { StringFormat = "F2" };
                    }

                    dataGrid.Columns.Add(column);
                }

                // Convert parameter evolution data to displayable format
                var evolutionData = result.ParameterEvolution.ParameterEvolution.Select(e =>
                {
                    // Each row is an anonymous object whose public Date and Parameters properties
                    // the bindings read by reflection. The date is pre-formatted as dd/MM/yyyy
                    // text, so that column holds strings rather than dates.
                    return new { Date = e.Item1.ToString("dd/MM/yyyy"), Parameters = e.Item2 };
                }).ToList();

                dataGrid.ItemsSource = evolutionData;
            }

            sectionPanel.Children.Add(titleText);
            sectionPanel.Children.Add(dataGrid);

            return sectionPanel;
        }

        /// <summary>
        /// Binds OptimizationPeriods straight to the grid, reading OptimizationIndex, TestingStart
        /// and ParameterStability from each item; a null list leaves the grid empty.
        /// </summary>
        private static StackPanel CreateOptimizationPeriodsSection(WalkForwardResult result)
        {
            var sectionPanel = new StackPanel();

            var titleText = new TextBlock
            {
                Text = "Optimization Periods Summary",
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(44, 62, 80)),
                Margin = new Thickness(0, 0, 0, 15)
            };

            // Create DataGrid for optimization periods
            var dataGrid = new DataGrid
            {
                Height = 400,
                IsReadOnly = true,
                AutoGenerateColumns = false,
                Background = new SolidColorBrush(Color.FromRgb(255, 255, 255)),
                HeadersVisibility = DataGridHeadersVisibility.Column,
                EnableRowVirtualization = true,
                EnableColumnVirtualization = true
            };

            // BASIC OPTIMIZATIONS
            VirtualizingPanel.SetVirtualizationMode(dataGrid, VirtualizationMode.Recycling);
            VirtualizingPanel.SetIsVirtualizing(dataGrid, true);
            ScrollViewer.SetCanContentScroll(dataGrid, true);

            dataGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Period #",
                Binding = new Binding("OptimizationIndex"),
                Width = 80
            });

            // Unlike the header's interpolated dates, this StringFormat is applied by the binding,
            // which uses the element's language rather than the thread's culture.
            dataGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Testing Date",
                Binding = new Binding("TestingStart") { StringFormat = "dd/MM/yyyy" },
                Width = 120
            });

            dataGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Stability",
                Binding = new Binding("ParameterStability") { StringFormat = "F2" },
                Width = 80
            });

            dataGrid.ItemsSource = result.OptimizationPeriods;

            sectionPanel.Children.Add(titleText);
            sectionPanel.Children.Add(dataGrid);

            return sectionPanel;
        }

        /// <summary>
        /// Holds static text only: a title, a description and an italic notice.
        /// </summary>
        private static ScrollViewer CreateTrainingPeriodsContent(WalkForwardResult result)
        {
            var scrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(20)
            };

            var mainPanel = new StackPanel();

            // Header
            var header = new TextBlock
            {
                Text = "Training Periods Analysis",
                FontSize = 24,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(44, 62, 80)),
                Margin = new Thickness(0, 0, 0, 20)
            };

            var description = new TextBlock
            {
                Text = "Analysis of in-sample optimization periods used to select parameters",
                FontSize = 14,
                Foreground = new SolidColorBrush(Color.FromRgb(127, 140, 141)),
                Margin = new Thickness(0, 0, 0, 20)
            };

            mainPanel.Children.Add(header);
            mainPanel.Children.Add(description);

            var placeholder = new TextBlock
            {
                Text = "Training periods detailed analysis will be implemented here",
                FontStyle = FontStyles.Italic,
                Foreground = new SolidColorBrush(Color.FromRgb(127, 140, 141))
            };
            mainPanel.Children.Add(placeholder);

            scrollViewer.Content = mainPanel;
            return scrollViewer;
        }

        /// <summary>
        /// Puts the trade analysis section under a title and a description. CanContentScroll true
        /// makes this StackPanel scroll one child at a time, so the outer scroller moves between
        /// the header, the description and the whole trade section.
        /// </summary>
        private static ScrollViewer CreateTestingPeriodsContent(WalkForwardResult result)
        {
            var scrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(20),
                CanContentScroll = true // Enable content scrolling to prevent blocking
            };

            var mainPanel = new StackPanel();

            // Header
            var header = new TextBlock
            {
                Text = "Testing Periods Analysis",
                FontSize = 24,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(44, 62, 80)),
                Margin = new Thickness(0, 0, 0, 20)
            };

            var description = new TextBlock
            {
                Text = "Analysis of out-of-sample testing periods showing actual parameter performance",
                FontSize = 14,
                Foreground = new SolidColorBrush(Color.FromRgb(127, 140, 141)),
                Margin = new Thickness(0, 0, 0, 20)
            };

            mainPanel.Children.Add(header);
            mainPanel.Children.Add(description);

            // Trade analysis section with detailed columns
            var tradeAnalysisSection = CreateTradeAnalysisSection(result);
            mainPanel.Children.Add(tradeAnalysisSection);

            scrollViewer.Content = mainPanel;
            return scrollViewer;
        }

        /// <summary>
        /// Maps a 0–1 stability fraction to one of three brushes: ≥ 0.8 gets the first, ≥ 0.6 the
        /// second, and anything lower the third, including the 0 fallback for missing data.
        /// Example: 0.75 gets the orange brush.
        /// </summary>
        private static SolidColorBrush GetStabilityColor(double stability)
        {
            if (stability >= 0.8) return new SolidColorBrush(Color.FromRgb(39, 174, 96));  // Green
            if (stability >= 0.6) return new SolidColorBrush(Color.FromRgb(230, 126, 34)); // Orange
            return new SolidColorBrush(Color.FromRgb(231, 76, 60));  // Red
        }

        /// <summary>
        /// Bands are on percent decay: ≤ 10, ≤ 25, then above. Any negative decay lands in the
        /// first band. Example: 18 falls in the orange band.
        /// </summary>
        private static SolidColorBrush GetDecayColor(double decay)
        {
            // OOS Decay: positive values indicate worse performance, negative indicate better performance
            if (decay <= 10) return new SolidColorBrush(Color.FromRgb(39, 174, 96));  // Green
            if (decay <= 25) return new SolidColorBrush(Color.FromRgb(230, 126, 34)); // Orange
            return new SolidColorBrush(Color.FromRgb(231, 76, 60));  // Red
        }

        /// <summary>
        /// Builds the trade header and grid. The total shown counts SpotTrades, with 0 for null,
        /// and appears at once even while rows are still loading. Above 1000 trades the grid starts
        /// empty and is filled batch by batch; at 1000 or fewer it gets the lazy enumerable
        /// directly.
        /// </summary>
        private static StackPanel CreateTradeAnalysisSection(WalkForwardResult result)
        {
            var sectionPanel = new StackPanel();

            var titleText = new TextBlock
            {
                Text = "Detailed Trade Analysis",
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(44, 62, 80)),
                Margin = new Thickness(0, 0, 0, 15)
            };

            // Trade Summary
            var summaryText = new TextBlock
            {
                Text = $"Total Trades: {result.SpotTrades?.Count ?? 0}",
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(127, 140, 141)),
                Margin = new Thickness(0, 0, 0, 10)
            };

            // Create DataGrid for trade details
            var tradeDataGrid = new DataGrid
            {
                Height = 500,
                IsReadOnly = true,
                AutoGenerateColumns = false,
                Background = new SolidColorBrush(Color.FromRgb(255, 255, 255)),
                HeadersVisibility = DataGridHeadersVisibility.Column,
                EnableRowVirtualization = true,
                EnableColumnVirtualization = true
            };

            // Virtualization settings for large row counts
            VirtualizingPanel.SetVirtualizationMode(tradeDataGrid, VirtualizationMode.Recycling);
            // Pixel scroll units keep row virtualization while scrolling by pixel rather than by
            // whole row. Deferred scrolling updates the visible rows only when the thumb is
            // released, not while it is dragged.
            VirtualizingPanel.SetIsVirtualizing(tradeDataGrid, true);
            VirtualizingPanel.SetIsContainerVirtualizable(tradeDataGrid, true);
            VirtualizingPanel.SetScrollUnit(tradeDataGrid, ScrollUnit.Pixel);
            ScrollViewer.SetCanContentScroll(tradeDataGrid, true);
            ScrollViewer.SetIsDeferredScrollingEnabled(tradeDataGrid, true);

            tradeDataGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Trade #",
                Binding = new Binding("TradeNumber"),
                Width = 60
            });

            tradeDataGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Entry Date",
                Binding = new Binding("EntryDate") { StringFormat = "dd/MM/yyyy" },
                Width = 90
            });

            tradeDataGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Entry Time",
                Binding = new Binding("EntryTime"),
                Width = 70
            });

            // RSIPeriod and RSILevel arrive from the Get* helpers as text, either a formatted
            // number or "N/A", so the F1 format on RSILevel leaves that text unchanged.
            tradeDataGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "RSI Period",
                Binding = new Binding("RSIPeriod"),
                Width = 80
            });

            tradeDataGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "RSI Level",
                Binding = new Binding("RSILevel") { StringFormat = "F1" },
                Width = 70
            });

            tradeDataGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "N Bars",
                Binding = new Binding("NBars"),
                Width = 70
            });

            tradeDataGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Entry Price",
                Binding = new Binding("EntryPrice") { StringFormat = "F2" },
                Width = 80
            });

            tradeDataGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Exit Date",
                Binding = new Binding("ExitDate") { StringFormat = "dd/MM/yyyy" },
                Width = 90
            });

            tradeDataGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Exit Time",
                Binding = new Binding("ExitTime"),
                Width = 70
            });

            tradeDataGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Exit Price",
                Binding = new Binding("ExitPrice") { StringFormat = "F2" },
                Width = 80
            });

            tradeDataGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "P&L",
                Binding = new Binding("ProfitLoss") { StringFormat = "F2" },
                Width = 80
            });

            // Load large trade lists progressively to keep the UI responsive
            if ((result.SpotTrades?.Count ?? 0) > 1000)
            {
                // Use ObservableCollection for large datasets
                var observableTradeDetails = new ObservableCollection<TradeDetail>();
                // The grid watches this collection, so rows appended later by LoadTradesAsync
                // appear without resetting ItemsSource. The call is not awaited: it builds the
                // first batch of 100 right here, yields at its first await, and the section
                // returns with rows still pending.
                tradeDataGrid.ItemsSource = observableTradeDetails;

                // Add trades to the observable collection in batches
                LoadTradesAsync(result, observableTradeDetails);
            }
            else
            {
                // For smaller datasets, use IEnumerable directly
                var tradeDetails = CreateTradeDetailsList(result);
                // The iterator body runs only when the grid's view enumerates it, on the UI
                // thread, and each fresh enumeration starts again with an empty parameter cache.
                tradeDataGrid.ItemsSource = tradeDetails;
            }

            sectionPanel.Children.Add(titleText);
            sectionPanel.Children.Add(summaryText);
            sectionPanel.Children.Add(tradeDataGrid);

            return sectionPanel;
        }

        /// <summary>
        /// Create trade details list from result (cached for performance)
        /// </summary>
        private static IEnumerable<TradeDetail> CreateTradeDetailsList(WalkForwardResult result)
        {
            // A null SpotTrades list yields an empty sequence. Rows are numbered from 1 by list
            // position. The cache is keyed by entry day at midnight, so all trades entered on one
            // day share one lookup, and a null lookup result is cached too and not repeated.
            if (result.SpotTrades == null) yield break;

            // Cache parameter lookups for better performance
            var parameterCache = new Dictionary<DateTime, Dictionary<string, object>>();

            for (int i = 0; i < result.SpotTrades.Count; i++)
            {
                var trade = result.SpotTrades[i];
                // Entries at 09:15 and 15:40 on the same calendar day map to the same key.
                var tradeDate = trade.EntryTime.Date;

                // Cache parameters to avoid repeated lookups
                if (!parameterCache.TryGetValue(tradeDate, out var parameters))
                {
                    parameters = GetParametersForTradeDate(result, tradeDate);
                    parameterCache[tradeDate] = parameters;
                }

                // A null ExitTime shows DateTime.MinValue and "00:00"; a null ExitPrice or
                // ProfitLoss shows 0. The hh\:mm TimeSpan format gives 24-hour hours and drops
                // seconds, so 14:05:30 becomes "14:05". The colon must be escaped in TimeSpan
                // custom formats.
                yield return new TradeDetail
                {
                    TradeNumber = i + 1,
                    EntryDate = tradeDate,
                    EntryTime = trade.EntryTime.TimeOfDay.ToString(@"hh\:mm"),
                    EntryPrice = trade.EntryPrice,
                    ExitDate = trade.ExitTime?.Date ?? DateTime.MinValue,
                    ExitTime = trade.ExitTime?.TimeOfDay.ToString(@"hh\:mm") ?? "00:00",
                    ExitPrice = trade.ExitPrice ?? 0,
                    ProfitLoss = trade.ProfitLoss ?? 0,

                    // RSI parameters - prioritize actual trade values first
                    RSIPeriod = GetRSIPeriod(parameters, trade),
                    RSILevel = GetRSILevel(parameters, trade),
                    NBars = GetNBars(parameters)
                };
            }
        }

        /// <summary>
        /// Load trades asynchronously in optimized batches
        /// </summary>
        private static async void LoadTradesAsync(WalkForwardResult result, ObservableCollection<TradeDetail> observableTradeDetails)
        {
            // Builds rows in slices of 100 and appends each slice to the bound collection through
            // the dispatcher, pausing between slices. Started from the UI thread, the awaits
            // resume there too, so the dispatcher gets a chance to handle other work between
            // slices. Example: 2,350 trades make 24 slices, the last holding trades 2,301 to
            // 2,350, since numbering uses j + 1 across slices.
            if (result.SpotTrades == null) return;

            var totalTrades = result.SpotTrades.Count;

            // Cache parameter lookups for better performance
            var parameterCache = new Dictionary<DateTime, Dictionary<string, object>>();

            // Process trades in batches
            for (int i = 0; i < totalTrades; i += 100)
            {
                // Math.Min trims the last slice to the trades that remain. The parameter cache
                // lives for the whole call, so a day looked up in one slice is reused by later
                // slices.
                var batchEnd = Math.Min(i + 100, totalTrades);
                // A new list is made for each slice, and the lambda below captures it, so each
                // dispatcher operation appends exactly its own slice.
                var batch = new List<TradeDetail>();

                for (int j = i; j < batchEnd; j++)
                {
                    var trade = result.SpotTrades[j];
                    var tradeDate = trade.EntryTime.Date;

                    // Cache parameters to avoid repeated lookups
                    if (!parameterCache.TryGetValue(tradeDate, out var parameters))
                    {
                        parameters = GetParametersForTradeDate(result, tradeDate);
                        parameterCache[tradeDate] = parameters;
                    }

                    batch.Add(new TradeDetail
                    {
                        TradeNumber = j + 1,
                        EntryDate = tradeDate,
                        EntryTime = trade.EntryTime.TimeOfDay.ToString(@"hh\:mm"),
                        EntryPrice = trade.EntryPrice,
                        ExitDate = trade.ExitTime?.Date ?? DateTime.MinValue,
                        ExitTime = trade.ExitTime?.TimeOfDay.ToString(@"hh\:mm") ?? "00:00",
                        ExitPrice = trade.ExitPrice ?? 0,
                        ProfitLoss = trade.ProfitLoss ?? 0,

                        // RSI parameters
                        RSIPeriod = GetRSIPeriod(parameters, trade),
                        RSILevel = GetRSILevel(parameters, trade),
                        NBars = GetNBars(parameters)
                    });
                }

                // Add batch to UI collection on UI thread
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Adding one item at a time raises one change notification per row, 100 per
                    // full slice.
                    foreach (var tradeDetail in batch)
                    {
                        observableTradeDetails.Add(tradeDetail);
                    }
                });

                // Small delay to keep app responsive for large datasets
                await Task.Delay(1);
            }
        }

        /// <summary>
        /// Get parameters for a trade date by finding the in-sample period that was active
        /// </summary>
        private static Dictionary<string, object> GetParametersForTradeDate(WalkForwardResult result, DateTime tradeDate)
        {
            // Returns the parameter set of the latest evolution entry dated on or before the
            // trade's day, comparing dates only. It returns null when there is no history or every
            // entry is later. The history is sorted into a new list on each call; both callers
            // cache the result per day, so this runs once per distinct entry day.
            if (result.ParameterEvolution?.ParameterEvolution == null)
                return null;

            // Sort parameters by date first for binary search
            var sortedParams = result.ParameterEvolution.ParameterEvolution.OrderBy(p => p.Item1).ToList();

            // Binary search for the most recent parameter set that's <= trade date
            int left = 0;
            int right = sortedParams.Count - 1;
            int result_index = -1;

            var searchDate = tradeDate.Date;
            // Finds the rightmost index whose date is ≤ searchDate: a match moves left past it, a
            // later date moves right below it. Example: entries on days 0, 30 and 60 and a trade
            // on day 45 give mid 1 a match (left 2), mid 2 is later (right 1), and the result is
            // index 1. OrderBy is stable, so equal dates resolve to the last one in original
            // order. An empty list returns null.
            while (left <= right)
            {
                // Written as left + (right − left) / 2 so that computing the midpoint cannot
                // overflow int.
                int mid = left + (right - left) / 2;
                var paramDate = sortedParams[mid].Item1;

                if (paramDate.Date <= searchDate)
                {
                    result_index = mid;
                    left = mid + 1;
                }
                else
                {
                    right = mid - 1;
                }
            }

            return result_index >= 0 ? sortedParams[result_index].Item2 : null;
        }

        /// <summary>
        /// The trade's own EntryRSIPeriod takes precedence over the optimized RSI_Period; with
        /// neither, the cell shows "N/A".
        /// </summary>
        private static string GetRSIPeriod(Dictionary<string, object> parameters, Trade trade)
        {
            // First try to get the actual RSI period from the trade (most accurate)
            if (trade.EntryRSIPeriod.HasValue)
            {
                return trade.EntryRSIPeriod.Value.ToString("F0");
            }

            // Fallback to optimized parameters if available
            if (parameters != null && parameters.TryGetValue("RSI_Period", out var rsi))
            {
                // Convert.ToInt32 rounds a fractional value to the nearest integer with ties to
                // even, so 14.5 shows as 14 and 15.5 as 16. A non-numeric string throws
                // FormatException.
                return Convert.ToInt32(rsi).ToString();
            }

            return "N/A";
        }

        /// <summary>
        /// The trade's EntryThreshold takes precedence. Otherwise long trades read Oversold_Level
        /// and short trades read Overbought_Level. Any other position type, a missing key or null
        /// parameters gives "N/A".
        /// </summary>
        private static string GetRSILevel(Dictionary<string, object> parameters, Trade trade)
        {
            // First try to get the actual threshold from the trade (most accurate)
            if (trade.EntryThreshold.HasValue)
            {
                return trade.EntryThreshold.Value.ToString("F1");
            }

            // Fallback to optimized parameters based on position type
            if (parameters != null)
            {
                if (trade.PositionType == PositionType.Long && parameters.TryGetValue("Oversold_Level", out var oversold))
                {
                    return Convert.ToDouble(oversold).ToString("F1");
                }
                else if (trade.PositionType == PositionType.Short && parameters.TryGetValue("Overbought_Level", out var overbought))
                {
                    return Convert.ToDouble(overbought).ToString("F1");
                }
            }

            return "N/A";
        }

        private static string GetNBars(Dictionary<string, object> parameters)
        {
            // Hold_Days goes through the same Convert.ToInt32 rounding as the RSI period; a
            // missing key or null parameters gives "N/A".
            if (parameters != null && parameters.TryGetValue("Hold_Days", out var holdDays))
            {
                return Convert.ToInt32(holdDays).ToString();
            }
            return "N/A";
        }

        private static void GenerateMultiChartsCode(WalkForwardResult result, string symbol, string timeframe)
        {
            // Converts the result, makes sure a UserData folder exists under the application base
            // directory, writes the file through MultiChartsCodeGenerator.GenerateRSIWfoCode and
            // offers to open it in Notepad. Any exception on the way, from the conversion, file
            // system, generator or process start, ends in an error message box instead of
            // propagating to the click handler.
            try
            {
                // Convert WalkForwardResult to WalkForwardResults for MultiCharts generator
                var walkForwardResults = ConvertToWalkForwardResults(result, symbol);

                // Ensure UserData directory exists
                var userDataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserData");
                // CreateDirectory also creates missing parent folders; this check skips the call
                // when the folder already exists.
                if (!Directory.Exists(userDataPath))
                {
                    Directory.CreateDirectory(userDataPath);
                }

                // Generate the MultiCharts code
                var generatedFilePath = BrivaNex.Backtest.WalkForward.MultiChartsCodeGenerator.GenerateRSIWfoCode(walkForwardResults, userDataPath);

                // Show success message
                var result_msg = MessageBox.Show(
                    $"MultiCharts code generated successfully!\n\nFile: {Path.GetFileName(generatedFilePath)}\n\nWould you like to open the file?",
                    "Code Generation Complete",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                // Open the generated file if requested
                if (result_msg == MessageBoxResult.Yes)
                {
                    // Runs only after the user answers Yes; a failure to start the editor lands in
                    // the catch below.
                    System.Diagnostics.Process.Start("notepad.exe", generatedFilePath);
                }
            }
            catch (Exception ex)
            {
                // Shows only the exception message; nothing else about the failure is recorded
                // here.
                MessageBox.Show($"Error generating MultiCharts code: {ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private static void GenerateParameterReport(WalkForwardResult result, string symbol, string timeframe)
        {
            // Follows the same flow as GenerateMultiChartsCode, with
            // MultiChartsCodeGenerator.GenerateParameterReport writing the file. The two differ
            // only in the generator call and the message texts.
            try
            {
                // Convert WalkForwardResult to WalkForwardResults for MultiCharts generator
                var walkForwardResults = ConvertToWalkForwardResults(result, symbol);

                // Ensure UserData directory exists
                var userDataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserData");
                if (!Directory.Exists(userDataPath))
                {
                    Directory.CreateDirectory(userDataPath);
                }

                // Generate the parameter report
                var generatedFilePath = BrivaNex.Backtest.WalkForward.MultiChartsCodeGenerator.GenerateParameterReport(walkForwardResults, userDataPath);

                // Show success message
                var result_msg = MessageBox.Show(
                    $"Parameter report generated successfully!\n\nFile: {Path.GetFileName(generatedFilePath)}\n\nWould you like to open the file?",
                    "Report Generation Complete",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                // Open the generated file if requested
                if (result_msg == MessageBoxResult.Yes)
                {
                    System.Diagnostics.Process.Start("notepad.exe", generatedFilePath);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error generating parameter report: {ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private static BrivaNex.Backtest.WalkForward.WalkForwardResults ConvertToWalkForwardResults(WalkForwardResult result, string symbol)
        {
            // Maps this window's result onto the generator's WalkForwardResults type, with one
            // WalkForwardPeriodResult per optimization period in list order. Missing configuration
            // falls back to the name "Walk Forward Strategy" and to 1 train and 1 test month. The
            // analysis dates come from the first and last candle times, not from the dates shown
            // in the window header.
            var converted = new BrivaNex.Backtest.WalkForward.WalkForwardResults
            {
                StrategyName = result.Configuration?.StrategyName ?? "Walk Forward Strategy",
                AnalysisStartDate = result.FirstCandleTime,
                AnalysisEndDate = result.LastCandleTime,
                TrainMonths = result.Configuration?.TrainMonths ?? 1,
                TestMonths = result.Configuration?.TestMonths ?? 1
            };

            // Convert optimization periods to period results
            if (result.OptimizationPeriods != null)
            {
                foreach (var period in result.OptimizationPeriods)
                {
                    // A missing training or testing result, or a missing trade list, counts as 0
                    // profit and 0 trades for that side of the period.
                    var periodResult = new BrivaNex.Backtest.WalkForward.WalkForwardPeriodResult
                    {
                        PeriodIndex = period.OptimizationIndex,
                        TrainStart = period.TrainingStart,
                        TrainEnd = period.TrainingEnd,
                        TestStart = period.TestingStart,
                        TestEnd = period.TestingEnd,
                        TrainProfitLoss = period.TrainingResult?.TotalProfitInQuote ?? 0,
                        TestProfitLoss = period.TestingResult?.TotalProfitInQuote ?? 0,
                        TrainTradeCount = period.TrainingResult?.SpotTrades?.Count ?? 0,
                        TestTradeCount = period.TestingResult?.SpotTrades?.Count ?? 0,
                        BestParameters = new Dictionary<string, object>()
                    };

                    // Add optimized parameters
                    if (period.OptimizedParameters != null)
                    {
                        foreach (var param in period.OptimizedParameters)
                        {
                            // Copies each pair into a new dictionary owned by the period result,
                            // so later changes to the source's key set do not affect it, though
                            // the object values themselves are shared.
                            periodResult.BestParameters[param.Key] = param.Value;
                        }
                    }

                    converted.PeriodResults.Add(periodResult);
                }
            }

            // Calculate cumulative PL
            converted.CalculateCumulativePL();

            // CalculateCumulativePL is called only after every period has been added, so it sees
            // the complete period list.
            return converted;
        }
    }
}
