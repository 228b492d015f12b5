/*
 * Builds a non-modal WPF window that presents one backtest result: a header with a score bar, then
 * seven button-driven tabs covering overview charts and stat cards, equity-curve filtering, time,
 * risk, the trade list, a text report and actions. ShowEnhancedBacktestResults is the entry point;
 * it runs the result's analytics, then each Create method builds plain controls from the same
 * BacktestResult object, and the button handlers close over that object. The two static fields
 * carry the overview equity chart and its border to the equity-curve tab, so the overview content
 * has to be built before that tab. Action handlers export, show parameters, save the report text,
 * publish a chart request, or copy the strategy into a strategy session.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using SciChart.Charting.Visuals;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals.Axes;
using PointF = System.Drawing.PointF;
using horizontalAlignment = System.Windows.HorizontalAlignment;
using Button = System.Windows.Controls.Button;
using ButtonClickMode = System.Windows.Controls.Primitives.ButtonBase;
using TextBox = System.Windows.Controls.TextBox;
using BrivaNex.Models.Common;
using BrivaNex.StrategyManagement.Services;
using BrivaNex.StrategyManagement.Models;
using BrivaNex.Models;
using BrivaNex.Backtest.Controls;

namespace BrivaNex.Backtest
{
    /// <summary>
    /// Enhanced Results Window Helper Class for comprehensive backtest analysis display
    /// </summary>
    public static class EnhancedResultsWindowHelper
    {
        // Store references for real-time updates
        private static SciChartSurface? _currentEquityChart;
        /// <summary>
        /// Together with the chart field above, holds the most recently built overview equity chart
        /// and the Border that wraps it. Every window build overwrites both, and RefreshEquityChart
        /// swaps the Border's child through them, so the pair is shared by every results window
        /// open in the process and only ever points at the latest one unless a handler puts its own
        /// border back first.
        /// </summary>
        private static Border? _currentChartBorder;
        /// <summary>
        /// Displays enhanced backtest results with comprehensive analysis features
        /// </summary>
        public static void ShowEnhancedBacktestResults(Window owner, BacktestResult result, string symbol, string timeframe, string strategyInfo, DateTime startDate, DateTime endDate, List<MarketData>? marketData = null, bool autoDisplayedOnChart = false, bool compressionApplied = false, int compressionInterval = 0)
        {
            // Calculate advanced analytics
            result.CalculateAdvancedAnalytics(marketData);
            // Create new enhanced results window
            var resultsWindow = new Window
            {
                Title = $"Enhanced Backtest Results - {symbol} ({timeframe}) - {strategyInfo}",
                Width = 1400,
                Height = 900,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = new SolidColorBrush(Color.FromRgb(252, 252, 252)), // Apple-style background
                ShowInTaskbar = true
            };

            // Create main scroll viewer
            var mainScrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(20)
            };

            // Main container
            var mainContainer = new StackPanel();

            // Header section with summary
            var headerSection = CreateHeaderSection(result, symbol, timeframe, strategyInfo, startDate, endDate);
            // The header is built after CalculateAdvancedAnalytics has run on the result, so the
            // score and day count it reads are the values left by that call; the bottom margin of
            // 20 separates it from the tab strip.
            headerSection.Margin = new Thickness(0, 0, 0, 20);
            mainContainer.Children.Add(headerSection);

            // Create main tabs section
            var mainTabsSection = CreateMainTabsSection(result, marketData, symbol, timeframe, strategyInfo, autoDisplayedOnChart, compressionApplied, compressionInterval);
            // All seven tab contents are built eagerly inside this call, so every chart, grid and
            // report string exists before the window appears and switching tabs never rebuilds
            // anything.
            mainContainer.Children.Add(mainTabsSection);

            // The outer ScrollViewer scrolls the header and the tab area together, and with
            // horizontal scrolling disabled the content is held to the window width. Because it
            // measures its content with unlimited height, the per-tab ScrollViewers grow to their
            // content and this outer one does most of the vertical scrolling.
            mainScrollViewer.Content = mainContainer;
            resultsWindow.Content = mainScrollViewer;

            // Show window (non-blocking)
            resultsWindow.Show();
        }

        /// <summary>
        /// Creates the header section with key summary information
        /// </summary>
        private static StackPanel CreateHeaderSection(BacktestResult result, string symbol, string timeframe, string strategyInfo, DateTime startDate, DateTime endDate)
        {
            // Stacks three rows: the title, the period line and a horizontal score row of label,
            // number and bar. The day count comes from EvaluatedCandleTimespan rather than endDate
            // minus startDate, and F0 rounds it, so 364.6 days prints as 365 next to the dates
            // passed in.
            var headerPanel = new StackPanel();

            // Title and strategy info
            var titleText = new TextBlock
            {
                Text = $"{symbol} • {timeframe} • {strategyInfo}",
                FontSize = 24,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(44, 62, 80)),
                Margin = new Thickness(0, 0, 0, 5)
            };

            // Period info
            var periodText = new TextBlock
            {
                Text = $"Period: {startDate:dd/MM/yyyy} - {endDate:dd/MM/yyyy} ({result.EvaluatedCandleTimespan().TotalDays:F0} days)",
                FontSize = 14,
                Foreground = new SolidColorBrush(Color.FromRgb(127, 140, 141)),
                Margin = new Thickness(0, 0, 0, 10)
            };

            // Performance score with visual indicator
            var scorePanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 15)
            };

            var scoreLabel = new TextBlock
            {
                Text = "Performance Score: ",
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(44, 62, 80)),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            // Number and bar share GetPerformanceScoreColor, so a score of 72.4 shows "72.4/100"
            // in yellow (60 up to below 80) beside a bar filled 144.8 of its 200 pixels.
            var scoreValue = new TextBlock
            {
                Text = $"{result.PerformanceScore:F1}/100",
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(GetPerformanceScoreColor(result.PerformanceScore)),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(5, 0, 15, 0)
            };

            var scoreBar = CreatePerformanceScoreBar(result.PerformanceScore);

            scorePanel.Children.Add(scoreLabel);
            scorePanel.Children.Add(scoreValue);
            scorePanel.Children.Add(scoreBar);

            headerPanel.Children.Add(titleText);
            headerPanel.Children.Add(periodText);
            headerPanel.Children.Add(scorePanel);

            return headerPanel;
        }

        /// <summary>
        /// Creates the action buttons section - DEPRECATED: Replaced by tabbed Actions section
        /// </summary>
        private static StackPanel CreateActionButtonsPanel(BacktestResult result, string symbol, string timeframe, bool autoDisplayedOnChart, bool compressionApplied = false, int compressionInterval = 0)
        {
            // Lays out up to four coloured buttons in a row. Each Click lambda captures result,
            // symbol and timeframe, plus the compression settings for the chart request, and
            // forwards to the same handlers that CreateActionsContent wires, so each button
            // behaves the same in either layout.
            var buttonsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 20)
            };

            // Only show "View on Chart" button if not already auto-displayed
            if (!autoDisplayedOnChart)
            {
                // Created only when autoDisplayedOnChart is false, so a result that was already
                // plotted gets just Export, Parameters and Save Analysis.
                var chartButton = new Button
                {
                    Content = "📈 View on Chart",
                    Padding = new Thickness(20, 10, 20, 10),
                    Margin = new Thickness(0, 0, 15, 0),
                    Background = new SolidColorBrush(Color.FromRgb(52, 152, 219)),
                    Foreground = System.Windows.Media.Brushes.White,
                    BorderThickness = new Thickness(0),
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 14
                };
                chartButton.Click += (s, e) => ViewOnChart(result, symbol, timeframe, compressionApplied, compressionInterval);
                buttonsPanel.Children.Add(chartButton);
            }

            var exportButton = new Button
            {
                Content = "📊 Export Results",
                Padding = new Thickness(20, 10, 20, 10),
                Margin = new Thickness(0, 0, 15, 0),
                Background = new SolidColorBrush(Color.FromRgb(46, 204, 113)),
                Foreground = System.Windows.Media.Brushes.White,
                BorderThickness = new Thickness(0),
                FontWeight = FontWeights.SemiBold,
                FontSize = 14
            };
            exportButton.Click += (s, e) => ExportEnhancedResults(result, symbol, timeframe);
            buttonsPanel.Children.Add(exportButton);

            var parametersButton = new Button
            {
                Content = "\u2699\uFE0F Parameters",
                Padding = new Thickness(20, 10, 20, 10),
                Margin = new Thickness(0, 0, 15, 0),
                Background = new SolidColorBrush(Color.FromRgb(241, 196, 15)),
                Foreground = System.Windows.Media.Brushes.White,
                BorderThickness = new Thickness(0),
                FontWeight = FontWeights.SemiBold,
                FontSize = 14
            };
            parametersButton.Click += (s, e) => ShowParametersDialog(result);
            buttonsPanel.Children.Add(parametersButton);

            var analysisButton = new Button
            {
                Content = "💾 Save Analysis",
                Padding = new Thickness(20, 10, 20, 10),
                Background = new SolidColorBrush(Color.FromRgb(155, 89, 182)),
                Foreground = System.Windows.Media.Brushes.White,
                BorderThickness = new Thickness(0),
                FontWeight = FontWeights.SemiBold,
                FontSize = 14
            };
            analysisButton.Click += (s, e) => SaveAnalysisReport(result, symbol, timeframe);
            buttonsPanel.Children.Add(analysisButton);

            return buttonsPanel;
        }

        /// <summary>
        /// Creates the performance overview section with key metrics
        /// </summary>
        private static Border CreatePerformanceOverviewSection(BacktestResult result)
        {
            // White rounded card holding the equity curve and the underwater drawdown chart, both
            // built by BacktestVisualizationHelper from the same result, each under its own small
            // title.
            var border = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(255, 255, 255)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(245, 245, 245)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(20),
                Margin = new Thickness(0, 0, 0, 20)
            };

            var mainStackPanel = new StackPanel();

            // Section title
            var sectionTitle = new TextBlock
            {
                Text = "📈 Performance Overview",
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(44, 62, 80)),
                Margin = new Thickness(0, 0, 0, 20)
            };

            // Equity Curve Chart
            var equityChartTitle = new TextBlock
            {
                Text = "Equity Curve",
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(44, 62, 80)),
                Margin = new Thickness(0, 0, 0, 8)
            };

            var equityCurveChart = BacktestVisualizationHelper.CreateEquityCurveChart(result);
            var equityBorder = new Border
            {
                Child = equityCurveChart,
                BorderBrush = new SolidColorBrush(Color.FromRgb(240, 240, 240)),
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(0, 0, 0, 15)
            };

            // Store references for real-time updates
            _currentEquityChart = equityCurveChart;
            // These two assignments are what the equity-curve tab captures right after the
            // overview is built. The chart is placed as the Border's direct Child, which the MA
            // update handler relies on when it reads that Child back as a SciChartSurface before
            // redrawing.
            _currentChartBorder = equityBorder;

            // Drawdown Chart
            var drawdownChartTitle = new TextBlock
            {
                Text = "Drawdown Analysis",
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(44, 62, 80)),
                Margin = new Thickness(0, 0, 0, 8)
            };

            var drawdownChart = BacktestVisualizationHelper.CreateUnderwaterCurveChart(result);
            var drawdownBorder = new Border
            {
                Child = drawdownChart,
                BorderBrush = new SolidColorBrush(Color.FromRgb(240, 240, 240)),
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(4)
            };

            // Add all components
            mainStackPanel.Children.Add(sectionTitle);
            mainStackPanel.Children.Add(equityChartTitle);
            mainStackPanel.Children.Add(equityBorder);
            mainStackPanel.Children.Add(drawdownChartTitle);
            mainStackPanel.Children.Add(drawdownBorder);

            border.Child = mainStackPanel;
            return border;
        }

        /// <summary>
        /// Creates the quick stats grid with key metrics
        /// </summary>
        private static WrapPanel CreateQuickStatsGrid(BacktestResult result)
        {
            // Fixed 200 by 120 slots make every card the same footprint, and the WrapPanel moves
            // cards onto a new row when the window is too narrow for the eleven of them.
            var statsGrid = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                ItemWidth = 200,
                ItemHeight = 120
            };

            // Create stat cards
            var stats = new[]
            {
        new { Title = "Total Profit", Value = $"₹{result.TotalProfit:F2}", Color = GetProfitColor(result.TotalProfit) },
        new { Title = "Open", Value = $"₹{result.OpenPositionPL:F2}", Color = GetProfitColor(result.OpenPositionPL) },
        new { Title = "Buy Hold %", Value = $"{result.BuyHoldReturn:F2}%", Color = GetProfitColor(result.BuyHoldReturn) },
        new { Title = "Buy Hold Points", Value = $"₹{result.BuyHoldPointsValue:F2}", Color = GetProfitColor(result.BuyHoldPointsValue) },

        new { Title = "Win Rate", Value = $"{result.WinRate:F1}%", Color = GetWinRateColor(result.WinRate) },
        new { Title = "Profit Factor", Value = $"{result.ProfitFactor:F2}", Color = GetProfitFactorColor(result.ProfitFactor) },
        new { Title = "Sharpe Ratio", Value = $"{result.RiskMetrics?.SharpeRatio:F2}", Color = GetSharpeColor(result.RiskMetrics?.SharpeRatio ?? 0) },
        new { Title = "Max Drawdown", Value = $"₹{result.MaxDrawdown:F2}", Color = GetDrawdownColor(result.MaxDrawdown) },
        new { Title = "Total Trades", Value = result.TotalTrades.ToString(), Color = System.Windows.Media.Color.FromRgb(52, 73, 94) },
        new { Title = "Per Trade", Value = $"₹{result.PerTrade:F2}", Color = GetProfitColor(result.PerTrade) },
        new { Title = "SQN", Value = $"{result.SQN:F2}", Color = GetSQNColor(result.SQN) }
};

            // Cards are added in array order, each coloured by its own helper. Sharpe is the one
            // nullable value: with RiskMetrics null the interpolation prints an empty string while
            // the colour uses 0, which GetSharpeColor shows as orange. Profit-style cards turn red
            // at exactly 0 because GetProfitColor needs a value above 0 for green.
            foreach (var stat in stats)
            {
                var card = CreatePerformanceCard(stat.Title, stat.Value, stat.Color);
                statsGrid.Children.Add(card);
            }

            return statsGrid;
        }

        /// <summary>
        /// Creates the position type analysis section for Long/Short breakdown
        /// </summary>
        private static Border CreatePositionTypeAnalysisSection(BacktestResult result)
        {
            // Card that shows a three-column Long/Short/Combined comparison when
            // PositionTypeAnalysis is present, and otherwise only the section title and a grey
            // placeholder line; the title is added in both branches.
            var border = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(255, 255, 255)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(245, 245, 245)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(20)
            };

            var mainStackPanel = new StackPanel();

            // Section title
            var sectionTitle = new TextBlock
            {
                Text = "📊 Position Type Analysis (Long/Short)",
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(44, 62, 80)),
                Margin = new Thickness(0, 0, 0, 20)
            };

            if (result.PositionTypeAnalysis != null)
            {
                // Create grid for Long vs Short comparison
                var comparisonGrid = new Grid();
                // Three equal star columns so the three stat cards share the width evenly. The row
                // definitions are added further down, after children have been assigned rows,
                // which works because the Grid resolves row indices at layout time.
                comparisonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                comparisonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                comparisonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // Headers
                var headers = new[] { "Long Positions", "Short Positions", "Combined" };
                for (int i = 0; i < headers.Length; i++)
                {
                    var header = new TextBlock
                    {
                        Text = headers[i],
                        FontSize = 16,
                        FontWeight = FontWeights.Bold,
                        Foreground = new SolidColorBrush(Color.FromRgb(44, 62, 80)),
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        Margin = new Thickness(10, 0, 10, 15)
                    };
                    // All headers go in row 0, one per column, so headers[i] sits directly above
                    // the card placed in column i below.
                    Grid.SetRow(header, 0);
                    Grid.SetColumn(header, i);
                    comparisonGrid.Children.Add(header);
                }

                // Long Position Stats
                var longStats = CreatePositionStatsCard(result.PositionTypeAnalysis.LongStats, "Long");
                Grid.SetRow(longStats, 1);
                Grid.SetColumn(longStats, 0);

                // Short Position Stats
                var shortStats = CreatePositionStatsCard(result.PositionTypeAnalysis.ShortStats, "Short");
                Grid.SetRow(shortStats, 1);
                Grid.SetColumn(shortStats, 1);

                // Combined Stats
                var combinedStats = CreatePositionStatsCard(result.PositionTypeAnalysis.CombinedStats, "Combined");
                Grid.SetRow(combinedStats, 1);
                Grid.SetColumn(combinedStats, 2);

                // Both rows are Auto-sized: row 0 fits the headers and row 1 fits the tallest of
                // the three cards.
                comparisonGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                comparisonGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                comparisonGrid.Children.Add(longStats);
                comparisonGrid.Children.Add(shortStats);
                comparisonGrid.Children.Add(combinedStats);

                // Best performing type indicator
                var bestTypePanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    Margin = new Thickness(0, 20, 0, 0)
                };

                // The best-type chip takes its colour from GetPositionTypeColor, so a
                // BestPerformingType of "Long" is green, "Short" red, "Equal" yellow and any other
                // text grey; the ratio chip always uses the neutral slate colour and two decimals.
                var indicators = new[]
                {
            new { Text = $"Best Performing: {result.PositionTypeAnalysis.BestPerformingType}",
                  Color = GetPositionTypeColor(result.PositionTypeAnalysis.BestPerformingType) },
            new { Text = $"Long/Short Ratio: {result.PositionTypeAnalysis.LongShortRatio:F2}",
                  Color = Color.FromRgb(52, 73, 94) }
        };

                foreach (var indicator in indicators)
                {
                    var indicatorBorder = new Border
                    {
                        Background = new SolidColorBrush(Color.FromRgb(248, 249, 250)),
                        BorderBrush = new SolidColorBrush(Color.FromRgb(230, 230, 230)),
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(4),
                        Padding = new Thickness(15, 10, 15, 10),
                        Margin = new Thickness(10, 0, 10, 0)
                    };

                    var indicatorText = new TextBlock
                    {
                        Text = indicator.Text,
                        FontSize = 14,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = new SolidColorBrush(indicator.Color)
                    };

                    indicatorBorder.Child = indicatorText;
                    bestTypePanel.Children.Add(indicatorBorder);
                }

                mainStackPanel.Children.Add(sectionTitle);
                mainStackPanel.Children.Add(comparisonGrid);
                mainStackPanel.Children.Add(bestTypePanel);
            }
            else
            {
                var noDataText = new TextBlock
                {
                    Text = "No position type data available",
                    FontSize = 14,
                    Foreground = new SolidColorBrush(Color.FromRgb(127, 140, 141)),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                };
                mainStackPanel.Children.Add(sectionTitle);
                mainStackPanel.Children.Add(noDataText);
            }

            border.Child = mainStackPanel;
            return border;
        }

        /// <summary>
        /// Creates a position stats card for Long/Short/Combined analysis
        /// </summary>
        private static StackPanel CreatePositionStatsCard(AdvancedAnalysisCalculator.PositionTypeAnalysis.PositionStats stats, string type)
        {
            // Vertical list of label/value rows for one PositionStats; the label column is fixed
            // at 100 pixels so values start at the same x position in the Long, Short and Combined
            // cards.
            var mainPanel = new StackPanel
            {
                Margin = new Thickness(10)
            };

            // Stats items (removed type title since header is now above)
            var statsItems = new[]
            {
                new { Label = "Total Trades", Value = stats.TotalTrades.ToString() },
                new { Label = "Win Rate", Value = $"{stats.WinRate:F1}%" },
                new { Label = "Total P&L", Value = $"₹{stats.TotalProfit:F2}" },
                new { Label = "Profit Factor", Value = $"{stats.ProfitFactor:F2}" },
                new { Label = "Avg Win", Value = $"₹{stats.AverageWin:F2}" },
                new { Label = "Avg Loss", Value = $"₹{stats.AverageLoss:F2}" },
                new { Label = "Largest Win", Value = $"₹{stats.LargestWin:F2}" },
                new { Label = "Largest Loss", Value = $"₹{stats.LargestLoss:F2}" },
                new { Label = "Per Trade", Value = $"₹{stats.Expectancy:F2}" },
                new { Label = "SQN", Value = $"{stats.SQN:F2}" },
                new { Label = "Open Positions", Value = stats.OpenPositions > 0 ? stats.OpenPositions.ToString() : "" },
                new { Label = "Open P&L", Value = stats.OpenPositions > 0 ? $"₹{stats.OpenPositionPL:F2}" : "" }
            };

            // The Open Positions and Open P&L rows keep their labels but print an empty value when
            // OpenPositions is 0, so each card always has the same twelve rows and the three
            // columns stay aligned row for row.
            foreach (var item in statsItems)
            {
                var itemPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 2, 0, 2)
                };

                var labelText = new TextBlock
                {
                    Text = $"{item.Label}:",
                    FontSize = 12,
                    Width = 100,
                    Foreground = new SolidColorBrush(Color.FromRgb(127, 140, 141))
                };

                var valueText = new TextBlock
                {
                    Text = item.Value,
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(44, 62, 80))
                };

                itemPanel.Children.Add(labelText);
                itemPanel.Children.Add(valueText);
                mainPanel.Children.Add(itemPanel);
            }

            return mainPanel;
        }

        /// <summary>
        /// Gets color for position type
        /// </summary>
        private static Color GetPositionTypeColor(string type)
        {
            // Exact, case-sensitive string match; anything other than the three known values,
            // including lowercase "long", falls to grey.
            return type switch
            {
                "Long" => Color.FromRgb(46, 204, 113),    // Green
                "Short" => Color.FromRgb(231, 76, 60),    // Red
                "Equal" => Color.FromRgb(241, 196, 15),   // Yellow
                _ => Color.FromRgb(52, 73, 94)            // Gray
            };
        }

        /// <summary>
        /// Creates the main tabs section with all analysis content
        /// </summary>
        private static Grid CreateMainTabsSection(BacktestResult result, List<MarketData>? marketData, string symbol, string timeframe, string strategyInfo, bool autoDisplayedOnChart = false, bool compressionApplied = false, int compressionInterval = 0)
        {
            // Two-row grid: an Auto row for the tab strip and a star row for the content border
            // beneath it.
            var tabsPanel = new Grid();
            tabsPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            tabsPanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // Tab header panel
            var tabHeaderPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, -1)
            };

            // Create tab buttons
            var overviewTab = CreateTabButton("📈 Performance Overview", isActive: true);
            var equityCurveTab = CreateTabButton("💹 Equity Curve Analysis", isActive: false);
            var timeAnalysisTab = CreateTabButton("⏰ Time-Based Analysis", isActive: false);
            var riskAnalysisTab = CreateTabButton("\u26A0\uFE0F Risk Analysis", isActive: false);
            var tradesListTab = CreateTabButton("📋 Detailed Trades", isActive: false);
            var analysisTab = CreateTabButton("📊 Analysis & Recommendations", isActive: false);
            var actionsTab = CreateTabButton("\u2699\uFE0F Actions", isActive: false);

            // The order buttons are added here is the index order SwitchTab uses. The button and
            // panel arrays passed in each Click handler must keep this same order, so index 4 is
            // both the Detailed Trades button and the trades panel.
            tabHeaderPanel.Children.Add(overviewTab);
            tabHeaderPanel.Children.Add(equityCurveTab);
            tabHeaderPanel.Children.Add(timeAnalysisTab);
            tabHeaderPanel.Children.Add(riskAnalysisTab);
            tabHeaderPanel.Children.Add(tradesListTab);
            tabHeaderPanel.Children.Add(analysisTab);
            tabHeaderPanel.Children.Add(actionsTab);

            // Tab content area
            var tabContentBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(255, 255, 255)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0, 120, 212)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(0, 4, 4, 4),
                MinHeight = 400  // Use MinHeight instead of Height to allow expansion
            };

            // All seven content panels are stacked in this one-cell Grid. Only the Visible one is
            // drawn and Collapsed ones take no space, so switching tabs just flips Visibility. The
            // content border's square top-left corner and the header panel's -1 bottom margin let
            // the tab strip sit on the border's top edge.
            var tabContentGrid = new Grid();

            // Create content panels for each tab
            var overviewPanel = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(20),
                Visibility = Visibility.Visible,
                CanContentScroll = false,  // Enable smooth pixel-based scrolling
                Focusable = true          // Enable mouse wheel scrolling
            };
            
            // The overview must be built before the equity-curve content:
            // CreatePerformanceOverviewSection sets the static chart fields that
            // CreateEquityCurveAnalysisContent captures, so building them the other way round
            // would hand the MA update handler an earlier window's chart border, or null in a
            // fresh process, where RefreshEquityChart then returns early.
            overviewPanel.Content = CreateOverviewContent(result);

            var equityCurvePanel = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(20),
                Visibility = Visibility.Collapsed
            };

            // Create equity curve analysis content
            if (result.EquityCurveAnalysis != null)
            {
                // A tab whose analysis object is null gets a grey placeholder TextBlock instead,
                // so the tab button still exists and can be selected.
                equityCurvePanel.Content = CreateEquityCurveAnalysisContent(result.EquityCurveAnalysis, result);
            }
            else
            {
                equityCurvePanel.Content = CreateNoDataMessage("Equity Curve Analysis");
            }

            var timeAnalysisPanel = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(20),
                Visibility = Visibility.Collapsed
            };

            if (result.TimeAnalysis != null)
            {
                timeAnalysisPanel.Content = CreateTimeAnalysisContent(result.TimeAnalysis);
            }
            else
            {
                timeAnalysisPanel.Content = CreateNoDataMessage("Time-Based Analysis");
            }

            var riskAnalysisPanel = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(20),
                Visibility = Visibility.Collapsed
            };

            if (result.RiskMetrics != null)
            {
                riskAnalysisPanel.Content = CreateRiskAnalysisContent(result.RiskMetrics);
            }
            else
            {
                riskAnalysisPanel.Content = CreateNoDataMessage("Risk Analysis");
            }

            var tradesListPanel = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(20),
                Visibility = Visibility.Collapsed
            };

            // The trade list also scrolls horizontally, since its ten fixed-width columns add up
            // to 1,040 pixels.
            tradesListPanel.Content = CreateDetailedTradesList(result);

            var analysisPanel = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(20),
                Visibility = Visibility.Collapsed,
                CanContentScroll = false,  // Enable smooth pixel-based scrolling
                Focusable = true          // Enable mouse wheel scrolling
            };

            // The report text is generated once here. Later changes to the shared result, such as
            // an MA update storing a new EquityCurveAnalysis, do not change this tab, though Save
            // Analysis regenerates the text at click time.
            analysisPanel.Content = CreateAnalysisContent(result, symbol, timeframe);

            var actionsPanel = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(20),
                Visibility = Visibility.Collapsed
            };

            actionsPanel.Content = CreateActionsContent(result, symbol, timeframe, strategyInfo, autoDisplayedOnChart, compressionApplied, compressionInterval);

            // Add all content panels
            tabContentGrid.Children.Add(overviewPanel);
            tabContentGrid.Children.Add(equityCurvePanel);
            tabContentGrid.Children.Add(timeAnalysisPanel);
            tabContentGrid.Children.Add(riskAnalysisPanel);
            tabContentGrid.Children.Add(tradesListPanel);
            tabContentGrid.Children.Add(analysisPanel);
            tabContentGrid.Children.Add(actionsPanel);

            tabContentBorder.Child = tabContentGrid;

            // Tab switching functionality
            overviewTab.Click += (s, e) => SwitchTab(0, new[] { overviewTab, equityCurveTab, timeAnalysisTab, riskAnalysisTab, tradesListTab, analysisTab, actionsTab },
                                                     new[] { overviewPanel, equityCurvePanel, timeAnalysisPanel, riskAnalysisPanel, tradesListPanel, analysisPanel, actionsPanel });

            // Each handler builds fresh button and panel arrays when clicked; only the first
            // argument differs, running 0 through 6 in header order.
            equityCurveTab.Click += (s, e) => SwitchTab(1, new[] { overviewTab, equityCurveTab, timeAnalysisTab, riskAnalysisTab, tradesListTab, analysisTab, actionsTab },
                                                       new[] { overviewPanel, equityCurvePanel, timeAnalysisPanel, riskAnalysisPanel, tradesListPanel, analysisPanel, actionsPanel });

            timeAnalysisTab.Click += (s, e) => SwitchTab(2, new[] { overviewTab, equityCurveTab, timeAnalysisTab, riskAnalysisTab, tradesListTab, analysisTab, actionsTab },
                                                        new[] { overviewPanel, equityCurvePanel, timeAnalysisPanel, riskAnalysisPanel, tradesListPanel, analysisPanel, actionsPanel });

            riskAnalysisTab.Click += (s, e) => SwitchTab(3, new[] { overviewTab, equityCurveTab, timeAnalysisTab, riskAnalysisTab, tradesListTab, analysisTab, actionsTab },
                                                        new[] { overviewPanel, equityCurvePanel, timeAnalysisPanel, riskAnalysisPanel, tradesListPanel, analysisPanel, actionsPanel });

            tradesListTab.Click += (s, e) => SwitchTab(4, new[] { overviewTab, equityCurveTab, timeAnalysisTab, riskAnalysisTab, tradesListTab, analysisTab, actionsTab },
                                                      new[] { overviewPanel, equityCurvePanel, timeAnalysisPanel, riskAnalysisPanel, tradesListPanel, analysisPanel, actionsPanel });

            analysisTab.Click += (s, e) => SwitchTab(5, new[] { overviewTab, equityCurveTab, timeAnalysisTab, riskAnalysisTab, tradesListTab, analysisTab, actionsTab },
                                                     new[] { overviewPanel, equityCurvePanel, timeAnalysisPanel, riskAnalysisPanel, tradesListPanel, analysisPanel, actionsPanel });

            actionsTab.Click += (s, e) => SwitchTab(6, new[] { overviewTab, equityCurveTab, timeAnalysisTab, riskAnalysisTab, tradesListTab, analysisTab, actionsTab },
                                                    new[] { overviewPanel, equityCurvePanel, timeAnalysisPanel, riskAnalysisPanel, tradesListPanel, analysisPanel, actionsPanel });

            // Set tab header as row 0 and content as row 1
            Grid.SetRow(tabHeaderPanel, 0);
            Grid.SetRow(tabContentBorder, 1);

            tabsPanel.Children.Add(tabHeaderPanel);
            tabsPanel.Children.Add(tabContentBorder);

            return tabsPanel;
        }

        /// <summary>
        /// Creates a performance metric card
        /// </summary>
        private static Controls.PerformanceCard CreatePerformanceCard(string title, string value, Color color)
        {
            // Sets only the Title, Value and ValueColor properties of the PerformanceCard control,
            // wrapping the colour in a new SolidColorBrush each time.
            var card = new Controls.PerformanceCard
            {
                Title = title,
                Value = value,
                ValueColor = new SolidColorBrush(color)
            };
            return card;
        }

        /// <summary>
        /// Creates a performance score bar visualization
        /// </summary>
        private static Border CreatePerformanceScoreBar(double score)
        {
            // A 200-pixel grey track with a coloured fill laid over it in the same Grid cell; the
            // fill is left aligned so it grows from the left edge.
            var bar = new Border
            {
                Width = 200,
                Height = 20,
                Background = new SolidColorBrush(Color.FromRgb(236, 240, 241)),
                CornerRadius = new CornerRadius(10),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            // Scales the score to the track width: a score of 45 gives a 90-pixel orange fill and
            // 100 fills the whole 200 pixels.
            var fillWidth = (score / 100.0) * 200;
            var fill = new Border
            {
                Width = fillWidth,
                Height = 20,
                Background = new SolidColorBrush(GetPerformanceScoreColor(score)),
                CornerRadius = new CornerRadius(10),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left
            };

            var innerGrid = new Grid();
            innerGrid.Children.Add(bar);
            innerGrid.Children.Add(fill);

            var container = new Border();
            container.Child = innerGrid;

            return container;
        }

        /// <summary>
        /// Creates the Equity Curve Analysis content
        /// </summary>
        private static StackPanel CreateEquityCurveAnalysisContent(AdvancedAnalysisCalculator.EquityCurveAnalysis analysis, BacktestResult backtestResult)
        {
            // Builds the equity-curve filter tab: an MA period input with an update button, a
            // summary line and a three-column Above MA / Below MA stats grid. The summary
            // TextBlock and stats Grid are created up front so the button handler can rewrite them
            // in place instead of replacing controls.
            var panel = new StackPanel();

            // MA input section
            var inputPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 15),
                Background = new SolidColorBrush(Color.FromRgb(248, 249, 250))
            };
            
            var maLabel = new TextBlock 
            { 
                Text = "Moving Average Period:", 
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(10, 8, 10, 8),
                FontWeight = FontWeights.SemiBold
            };
            

            // The box starts with the period the supplied analysis was computed with, so pressing
            // Update without editing recomputes the same period.
            var maInput = new TextBox
            {
                Text = analysis.MovingAveragePeriod.ToString(),
                Width = 60,
                Height = 25,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 8, 10, 8)
            };

            var updateButton = new Button
            {
                Content = "Update Analysis",
                Height = 25,
                Padding = new Thickness(15, 0, 15, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 8, 10, 8)
            };

            // Store references for use in update button handler
            var summaryTextRef = new TextBlock();
            var statsGridRef = new Grid();
            // The overview of this window is built first, so this is this window's chart border.
            var chartBorderRef = _currentChartBorder;
            
            // On a valid period the handler recomputes with AnalyzeEquityCurveTrading, rewrites
            // the summary text and colour, rebuilds the grid's data rows and redraws the overview
            // chart. It first puts this window's captured border back into the static fields,
            // because a results window built later would have replaced them and RefreshEquityChart
            // works only through those fields.
            updateButton.Click += (sender, e) =>
            {
                // Accepted range is 5 to 100 inclusive. Input such as "4", "101", an empty box or
                // "20.5" fails the parse or the range and shows the warning without changing any
                // display.
                if (int.TryParse(maInput.Text, out int newMaPeriod) && newMaPeriod >= 5 && newMaPeriod <= 100)
                {
                    var newAnalysis = AdvancedAnalysisCalculator.AnalyzeEquityCurveTrading(backtestResult, newMaPeriod);
                    
                    // Update the summary text
                    summaryTextRef.Text = newAnalysis.ShouldUseEquityFilter 
                        ? $"✅ Strategy performs better when equity is above its {newAnalysis.MovingAveragePeriod}-period moving average"
                        : $"❌ No significant benefit from equity curve filtering (MA: {newAnalysis.MovingAveragePeriod})";
                    
                    summaryTextRef.Foreground = new SolidColorBrush(
                        newAnalysis.ShouldUseEquityFilter ? Colors.Green : Colors.Red
                    );

                    // Update the stats grid
                    UpdateStatsGrid(statsGridRef, newAnalysis);
                    
                    // Update the equity chart
                    _currentChartBorder = chartBorderRef;
                    _currentEquityChart = chartBorderRef?.Child as SciChartSurface;
                    // Besides redrawing, this stores newAnalysis on the shared result, so a later
                    // Save Analysis report recommends using the new period.
                    RefreshEquityChart(backtestResult, newAnalysis);
                }
                else
                {
                    MessageBox.Show("Please enter a valid MA period between 5 and 100.", 
                                   "Invalid Input", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            };

            inputPanel.Children.Add(maLabel);
            inputPanel.Children.Add(maInput);
            inputPanel.Children.Add(updateButton);
            panel.Children.Add(inputPanel);

            // Summary text (will be updated when MA changes)
            summaryTextRef.Text = analysis.ShouldUseEquityFilter 
                ? $"✅ Strategy performs better when equity is above its {analysis.MovingAveragePeriod}-period moving average"
                : $"❌ No significant benefit from equity curve filtering (MA: {analysis.MovingAveragePeriod})";
                
            // The initial summary uses the same two message forms as the update handler, so text,
            // colour and grid look identical before an update and after an update with the
            // original period.
            summaryTextRef.FontSize = 14;
            summaryTextRef.FontWeight = FontWeights.SemiBold;
            summaryTextRef.Foreground = new SolidColorBrush(
                analysis.ShouldUseEquityFilter ? Colors.Green : Colors.Red
            );
            summaryTextRef.Margin = new Thickness(0, 0, 0, 15);

            // Create stats grid
            InitializeStatsGrid(statsGridRef, analysis);

            panel.Children.Add(summaryTextRef);
            panel.Children.Add(statsGridRef);

            return panel;
        }

        /// <summary>
        /// Creates the Market Condition Analysis content
        /// </summary>
        private static StackPanel CreateMarketConditionAnalysisContent(AdvancedAnalysisCalculator.MarketConditionAnalysis analysis)
        {
            // Builds an ADX filter summary line, green when ShouldUseADXFilter is true and red
            // otherwise, above a two-column grid of high and low ADX trade counts, P&L and win
            // rates.
            var panel = new StackPanel();

            // Summary
            var summaryText = new TextBlock
            {
                Text = analysis.ShouldUseADXFilter
                    ? $"✅ Strategy performs better when ADX > {analysis.ADXThreshold}"
                    : $"❌ No significant benefit from ADX filtering (threshold: {analysis.ADXThreshold})",
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(
                    analysis.ShouldUseADXFilter ? Colors.Green : Colors.Red
                ),
                Margin = new Thickness(0, 0, 0, 15)
            };

            // Create stats grid
            var statsGrid = CreateTwoColumnStatsGrid(new[]
            {
        ("High ADX Trades", analysis.TradesHighADX.ToString()),
        ("Low ADX Trades", analysis.TradesLowADX.ToString()),
        ("High ADX P&L", $"₹{analysis.ProfitHighADX:F2}"),
        ("Low ADX P&L", $"₹{analysis.ProfitLowADX:F2}"),
        ("High ADX Win Rate", $"{analysis.WinRateHighADX:F1}%"),
        ("Low ADX Win Rate", $"{analysis.WinRateLowADX:F1}%")
    });

            panel.Children.Add(summaryText);
            panel.Children.Add(statsGrid);

            return panel;
        }

        /// <summary>
        /// Creates the Time Analysis content
        /// </summary>
        private static StackPanel CreateTimeAnalysisContent(AdvancedAnalysisCalculator.TimeAnalysis analysis)
        {
            // The heatmap block is added only when MonthlyPL has at least one entry; a null or
            // empty MonthlyPL leaves just the stats grid.
            var panel = new StackPanel();

            // Monthly P&L Heatmap
            if (analysis.MonthlyPL?.Any() == true)
            {
                var heatmapTitle = new TextBlock
                {
                    Text = "📅 Monthly Performance Heatmap",
                    FontSize = 16,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, 0, 0, 10)
                };
                
                // CreateMonthlyHeatmap takes a BacktestResult, so the time analysis is wrapped in
                // a new result that carries only TimeAnalysis.
                var heatmapCanvas = BacktestVisualizationHelper.CreateMonthlyHeatmap(new BacktestResult { TimeAnalysis = analysis });
                var heatmapBorder = new Border
                {
                    Child = heatmapCanvas,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(230, 230, 230)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(4),
                    Margin = new Thickness(0, 0, 0, 20)
                };
                
                panel.Children.Add(heatmapTitle);
                panel.Children.Add(heatmapBorder);
            }

            // Create two-column stats grid
            var statsGrid = CreateTwoColumnStatsGrid(new[]
            {
        ("Best Month", analysis.BestMonth ?? "N/A"),
        ("Worst Month", analysis.WorstMonth ?? "N/A"),
        ("Best Day of Week", analysis.BestDayOfWeek.ToString()),
        ("Worst Day of Week", analysis.WorstDayOfWeek.ToString()),
        ("Total Years", analysis.AnnualPL?.Count.ToString() ?? "0"),
        ("Total Quarters", analysis.QuarterlyStats?.Count.ToString() ?? "0")
    });

            // Null month names print "N/A" and null year or quarter collections print "0", so the
            // grid always has six rows.
            panel.Children.Add(statsGrid);
            return panel;
        }

        /// <summary>
        /// Creates the Risk Analysis content
        /// </summary>
        private static StackPanel CreateRiskAnalysisContent(AdvancedAnalysisCalculator.RiskMetrics metrics)
        {
            // Four ratios shown to three decimals; the value-at-risk figures appear only in the
            // text report.
            var panel = new StackPanel();

            var statsGrid = CreateTwoColumnStatsGrid(new[]
            {
        ("Sharpe Ratio", $"{metrics.SharpeRatio:F3}"),
        ("Sortino Ratio", $"{metrics.SortinoRatio:F3}"),
        ("Calmar Ratio", $"{metrics.CalmarRatio:F3}"),
        ("Ulcer Index", $"{metrics.UlcerIndex:F3}")
    });

            panel.Children.Add(statsGrid);
            return panel;
        }

        /// <summary>
        /// Creates the detailed trades list
        /// </summary>
        private static DataGrid CreateDetailedTradesList(BacktestResult result)
        {
            // Read-only grid with hand-defined columns; MaxHeight 400 stops it growing with the
            // trade count, so it scrolls its own rows.
            var dataGrid = new DataGrid
            {
                AutoGenerateColumns = false,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                IsReadOnly = true,
                AlternatingRowBackground = new SolidColorBrush(Color.FromRgb(249, 249, 249)),
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                MaxHeight = 400
            };

            // Add columns
            dataGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Trade #",
                Binding = new Binding("TradeNumber"),
                Width = 80
            });

            dataGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Type",
                Binding = new Binding("PositionType"),
                Width = 80
            });

            dataGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Entry Time",
                Binding = new Binding("EntryTime") { StringFormat = "dd/MM/yyyy HH:mm" },
                Width = 130
            });

            dataGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Entry Price",
                Binding = new Binding("EntryPrice") { StringFormat = "F2" },
                Width = 100
            });

            dataGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Exit Time",
                Binding = new Binding("ExitTime") { StringFormat = "dd/MM/yyyy HH:mm" },
                Width = 130
            });

            dataGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Exit Price",
                Binding = new Binding("ExitPrice") { StringFormat = "F2" },
                Width = 100
            });

            dataGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Quantity",
                Binding = new Binding("Quantity"),
                Width = 80
            });

            // A StringFormat with a placeholder adds the rupee prefix, so a ProfitLoss of 1234.5
            // displays as ₹1234.50.
            dataGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "P&L",
                Binding = new Binding("ProfitLoss") { StringFormat = "₹{0:F2}" },
                Width = 100
            });

            dataGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Entry Reason",
                Binding = new Binding("EntryReason"),
                Width = 120
            });

            dataGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Exit Reason",
                Binding = new Binding("ExitReason"),
                Width = 120
            });

            // Prepare trade items
            var tradeItems = result.SpotTrades.Select((trade, index) => new
            {
                TradeNumber = index + 1,
                trade.EntryTime,
                trade.EntryPrice,
                trade.ExitTime,
                trade.ExitPrice,
                trade.Quantity,
                trade.ProfitLoss,
                trade.EntryReason,
                trade.ExitReason,
                trade.PositionType
            }).ToList();

            // Rows are projected to anonymous objects whose property names match the Binding paths
            // above; renaming either side leaves that column blank rather than failing.
            // TradeNumber is 1-based in SpotTrades order, so the third trade shows as 3.
            dataGrid.ItemsSource = tradeItems;

            return dataGrid;
        }

        /// <summary>
        /// Creates a two-column statistics grid
        /// </summary>
        private static Grid CreateTwoColumnStatsGrid((string Label, string Value)[] stats)
        {
            // One Auto row per pair, label in column 0 and value in column 1. Even indexes, that
            // is the first, third and so on, get the light grey background and odd ones white,
            // giving stripes that start grey.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            for (int i = 0; i < stats.Length; i++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var labelText = new TextBlock
                {
                    Text = stats[i].Label,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(5),
                    Padding = new Thickness(10, 8, 10, 8),
                    Background = i % 2 == 0 ? new SolidColorBrush(Color.FromRgb(249, 249, 249)) : Brushes.White
                };

                var valueText = new TextBlock
                {
                    Text = stats[i].Value,
                    Margin = new Thickness(5),
                    Padding = new Thickness(10, 8, 10, 8),
                    Background = i % 2 == 0 ? new SolidColorBrush(Color.FromRgb(249, 249, 249)) : Brushes.White
                };

                Grid.SetRow(labelText, i);
                Grid.SetColumn(labelText, 0);
                Grid.SetRow(valueText, i);
                Grid.SetColumn(valueText, 1);

                grid.Children.Add(labelText);
                grid.Children.Add(valueText);
            }

            return grid;
        }

        /// <summary>
        /// Gets color for performance score
        /// </summary>
        private static Color GetPerformanceScoreColor(double score)
        {
            // Checks run top down, so each band runs from its bound up to the next: 80 and above
            // green, 60 to below 80 yellow, 40 to below 60 orange, anything lower including
            // negatives red.
            if (score >= 80) return Color.FromRgb(46, 204, 113);  // Green
            if (score >= 60) return Color.FromRgb(241, 196, 15);  // Yellow
            if (score >= 40) return Color.FromRgb(230, 126, 34);  // Orange
            return Color.FromRgb(231, 76, 60);                    // Red
        }

        /// <summary>
        /// Gets color for profit values
        /// </summary>
        private static Color GetProfitColor(double profit)
        {
            // Only strictly positive values are green; zero and negatives are red.
            return profit > 0 ? Color.FromRgb(46, 204, 113) : Color.FromRgb(231, 76, 60);
        }

        /// <summary>
        /// Gets color for win rate
        /// </summary>
        private static Color GetWinRateColor(double winRate)
        {
            // Win rate is in percent: 60 and above green, 40 to below 60 yellow, below 40 red.
            if (winRate >= 60) return Color.FromRgb(46, 204, 113);     // Green
            if (winRate >= 40) return Color.FromRgb(241, 196, 15);     // Yellow
            return Color.FromRgb(231, 76, 60);                         // Red
        }

        /// <summary>
        /// Gets color for profit factor
        /// </summary>
        private static Color GetProfitFactorColor(double profitFactor)
        {
            // 2.0 and above green, 1.5 yellow, 1.0 orange, below 1 red; a profit factor of 1.2
            // shows orange.
            if (profitFactor >= 2.0) return Color.FromRgb(46, 204, 113);  // Green
            if (profitFactor >= 1.5) return Color.FromRgb(241, 196, 15);  // Yellow
            if (profitFactor >= 1.0) return Color.FromRgb(230, 126, 34);  // Orange
            return Color.FromRgb(231, 76, 60);                            // Red
        }

        /// <summary>
        /// Gets color for Sharpe ratio
        /// </summary>
        private static Color GetSharpeColor(double sharpe)
        {
            // A Sharpe of exactly 0 is orange; only negative values are red.
            if (sharpe >= 2.0) return Color.FromRgb(46, 204, 113);  // Green
            if (sharpe >= 1.0) return Color.FromRgb(241, 196, 15);  // Yellow
            if (sharpe >= 0.0) return Color.FromRgb(230, 126, 34);  // Orange
            return Color.FromRgb(231, 76, 60);                      // Red
        }

        /// <summary>
        /// Gets color for drawdown
        /// </summary>
        private static Color GetDrawdownColor(double drawdown)
        {
            // Compares the absolute rupee amount, so a drawdown stored as -350 or 350 is yellow;
            // bands end at 100, 500 and 1000, and 1000.01 is red.
            if (Math.Abs(drawdown) <= 100) return Color.FromRgb(46, 204, 113);    // Green
            if (Math.Abs(drawdown) <= 500) return Color.FromRgb(241, 196, 15);    // Yellow
            if (Math.Abs(drawdown) <= 1000) return Color.FromRgb(230, 126, 34);   // Orange
            return Color.FromRgb(231, 76, 60);                                    // Red
        }

        /// <summary>
        /// Gets color for SQN
        /// </summary>
        private static Color GetSQNColor(double sqn)
        {
            // 3.0 and above green, 2.0 yellow, 1.0 orange, below 1 red.
            if (sqn >= 3.0) return Color.FromRgb(46, 204, 113);  // Green
            if (sqn >= 2.0) return Color.FromRgb(241, 196, 15);  // Yellow
            if (sqn >= 1.0) return Color.FromRgb(230, 126, 34);  // Orange
            return Color.FromRgb(231, 76, 60);                   // Red
        }

        /// <summary>
        /// Views the results on chart
        /// </summary>
        private static void ViewOnChart(BacktestResult result, string symbol, string timeframe, bool compressionApplied = false, int compressionInterval = 0)
        {
            // Copies the trades into a SignalCollection tagged as a backtest source with a
            // timestamped SourceId, then publishes a RequestChartEvent carrying the compression
            // settings; opening the chart is left to whatever handles that event. Any exception
            // here, including while resolving the event aggregator, is shown in an error box.
            try
            {
                // Create signal collection from backtest trades
                var signals = new SignalCollection
                {
                    Symbol = symbol,
                    Timeframe = timeframe,
                    Source = SignalSource.Backtest,
                    SourceId = $"EnhancedBacktest-{DateTime.Now:yyyyMMdd-HHmmss}",
                    Trades = result.SpotTrades.ToList()
                };

                // Publish chart request through event aggregator
                var eventAggregator = ServiceLocator.GetService<BrivaNex.Services.IEventAggregator>();
                var chartRequest = new BrivaNex.Events.RequestChartEvent
                {
                    Symbol = symbol,
                    Timeframe = timeframe,
                    InitialSignals = signals,
                    RequestSource = "Enhanced Backtest",
                    CompressionApplied = compressionApplied,
                    CompressionInterval = compressionInterval
                };

                eventAggregator.Publish(chartRequest);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error opening chart: {ex.Message}", "Error",
                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Shows parameters dialog
        /// </summary>
        private static void ShowParametersDialog(BacktestResult result)
        {
            // Fixed-size window shown with ShowDialog at the end, so the caller's click handler
            // waits until OK or the close button.
            var parametersWindow = new Window
            {
                Title = "Strategy Parameters Used",
                Width = 400,
                Height = 350,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = new SolidColorBrush(Color.FromRgb(252, 252, 252)),
                ResizeMode = ResizeMode.NoResize
            };

            var mainPanel = new StackPanel
            {
                Margin = new Thickness(20)
            };

            var titleText = new TextBlock
            {
                Text = "\u2699\uFE0F Strategy Parameters",
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(44, 62, 80)),
                Margin = new Thickness(0, 0, 0, 20)
            };

            mainPanel.Children.Add(titleText);

            // Both null and empty Parameters lead to the explanatory text instead of a grid.
            if (result.Parameters != null && result.Parameters.Count > 0)
            {
                var parametersGrid = new Grid
                {
                    Margin = new Thickness(0, 0, 0, 20)
                };

                parametersGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
                parametersGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                int row = 0;
                parametersGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                // Headers
                var paramHeader = new TextBlock
                {
                    Text = "Parameter",
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(44, 62, 80)),
                    Padding = new Thickness(5),
                    Background = new SolidColorBrush(Color.FromRgb(236, 240, 241))
                };
                Grid.SetColumn(paramHeader, 0);
                Grid.SetRow(paramHeader, 0);
                parametersGrid.Children.Add(paramHeader);

                var valueHeader = new TextBlock
                {
                    Text = "Value",
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(44, 62, 80)),
                    Padding = new Thickness(5),
                    Background = new SolidColorBrush(Color.FromRgb(236, 240, 241))
                };
                Grid.SetColumn(valueHeader, 1);
                Grid.SetRow(valueHeader, 0);
                parametersGrid.Children.Add(valueHeader);

                row = 1;
                // Parameters are listed sorted by key, and a null value prints the text "null".
                // Data rows start at 1 because row 0 holds the headers.
                foreach (var param in result.Parameters.OrderBy(p => p.Key))
                {
                    parametersGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                    var paramName = new TextBlock
                    {
                        Text = param.Key,
                        Padding = new Thickness(5),
                        Foreground = new SolidColorBrush(Color.FromRgb(52, 73, 94))
                    };
                    Grid.SetColumn(paramName, 0);
                    Grid.SetRow(paramName, row);
                    parametersGrid.Children.Add(paramName);

                    var paramValue = new TextBlock
                    {
                        Text = param.Value?.ToString() ?? "null",
                        Padding = new Thickness(5),
                        FontWeight = FontWeights.SemiBold,
                        Foreground = new SolidColorBrush(Color.FromRgb(41, 128, 185))
                    };
                    Grid.SetColumn(paramValue, 1);
                    Grid.SetRow(paramValue, row);
                    parametersGrid.Children.Add(paramValue);

                    // Add alternating background
                    if (row % 2 == 0)
                    {
                        // Even grid rows, which are the second, fourth and later parameters, get a
                        // full-width Border with ZIndex -1 so the stripe draws behind that row's
                        // name and value.
                        var background = new Border
                        {
                            Background = new SolidColorBrush(Color.FromRgb(247, 249, 250))
                        };
                        Grid.SetRow(background, row);
                        Grid.SetColumnSpan(background, 2);
                        Grid.SetZIndex(background, -1);
                        parametersGrid.Children.Add(background);
                    }

                    row++;
                }

                var scrollBorder = new Border
                {
                    Child = parametersGrid,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(220, 220, 220)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(4)
                };

                mainPanel.Children.Add(scrollBorder);

                var noteText = new TextBlock
                {
                    Text = "These parameters were used to generate the backtest results.",
                    FontSize = 12,
                    FontStyle = FontStyles.Italic,
                    Foreground = new SolidColorBrush(Color.FromRgb(127, 140, 141)),
                    Margin = new Thickness(0, 10, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                };
                mainPanel.Children.Add(noteText);
            }
            else
            {
                var noParamsText = new TextBlock
                {
                    Text = "No parameters were recorded for this backtest.\n\n" +
                           "This typically happens for older backtest results\n" +
                           "or strategies without configurable parameters.",
                    FontSize = 14,
                    Foreground = new SolidColorBrush(Color.FromRgb(127, 140, 141)),
                    TextWrapping = TextWrapping.Wrap
                };
                mainPanel.Children.Add(noParamsText);
            }

            var closeButton = new Button
            {
                Content = "OK",
                Padding = new Thickness(30, 8, 30, 8),
                Margin = new Thickness(0, 20, 0, 0),
                Background = new SolidColorBrush(Color.FromRgb(52, 152, 219)),
                Foreground = System.Windows.Media.Brushes.White,
                BorderThickness = new Thickness(0),
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };

            closeButton.Click += (s, e) => parametersWindow.Close();

            mainPanel.Children.Add(closeButton);

            parametersWindow.Content = mainPanel;
            parametersWindow.ShowDialog();
        }

        /// <summary>
        /// Exports enhanced results to Excel format
        /// </summary>
        private static void ExportEnhancedResults(BacktestResult result, string symbol, string timeframe)
        {
            // Suggests a timestamped name with a .csv default. If the user confirms, the chosen
            // path goes to EnhancedExportHelper.ExportToExcel and a message names the file;
            // cancelling does nothing, and exceptions from the dialog or export become an error
            // box.
            try
            {
                var saveDialog = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = $"EnhancedBacktestResults_{symbol}_{timeframe}_{DateTime.Now:yyyyMMdd_HHmmss}",
                    DefaultExt = ".csv",
                    Filter = "CSV files (*.csv)|*.csv|Text files (*.txt)|*.txt"
                };

                if (saveDialog.ShowDialog() == true)
                {
                    EnhancedExportHelper.ExportToExcel(result, symbol, timeframe, saveDialog.FileName);
                    MessageBox.Show($"Enhanced results exported to {saveDialog.FileName}", "Export Complete",
                                  MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error exporting results: {ex.Message}", "Export Error",
                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Creates the Overview tab content
        /// </summary>
        private static StackPanel CreateOverviewContent(BacktestResult result)
        {
            // Stacks charts, quick-stat cards and the Long/Short section in that order; the first
            // call also sets the static chart fields the equity-curve tab picks up.
            var overviewContent = new StackPanel();

            // Performance Overview Section
            var performanceSection = CreatePerformanceOverviewSection(result);
            performanceSection.Margin = new Thickness(0, 0, 0, 20);
            overviewContent.Children.Add(performanceSection);

            // Quick Stats Grid
            var quickStatsGrid = CreateQuickStatsGrid(result);
            quickStatsGrid.Margin = new Thickness(0, 0, 0, 20);
            overviewContent.Children.Add(quickStatsGrid);

            // Position Type Analysis Section
            var positionTypeSection = CreatePositionTypeAnalysisSection(result);
            positionTypeSection.Margin = new Thickness(0, 0, 0, 0);
            overviewContent.Children.Add(positionTypeSection);

            return overviewContent;
        }

        /// <summary>
        /// Creates the Analysis & Recommendations tab content
        /// </summary>
        private static StackPanel CreateAnalysisContent(BacktestResult result, string symbol, string timeframe)
        {
            var analysisContent = new StackPanel();

            // Analysis Text Area
            var analysisText = GenerateAnalysisReport(result, symbol, timeframe);

            // A read-only TextBox rather than a TextBlock lets the user select and copy the
            // report, and the monospaced Consolas font keeps the separator lines even.
            var analysisTextBox = new TextBox
            {
                Text = analysisText,
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                FontSize = 12,
                Background = new SolidColorBrush(Color.FromRgb(252, 252, 252)),
                Foreground = new SolidColorBrush(Color.FromRgb(44, 62, 80)),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(10)
            };

            analysisContent.Children.Add(analysisTextBox);

            return analysisContent;
        }

        /// <summary>
        /// Generates comprehensive analysis report text
        /// </summary>
        private static string GenerateAnalysisReport(BacktestResult result, string symbol, string timeframe)
        {
            // Builds the plain-text report section by section; the same method feeds both the
            // Analysis tab and Save Analysis. The risk, temporal and position-type sections appear
            // only when their analysis objects are non-null.
            var report = new System.Text.StringBuilder();

            report.AppendLine("ENHANCED BACKTEST ANALYSIS REPORT");
            // PadRight on a one-character string yields a rule of 50 equals signs; the section
            // rules below use 30 dashes the same way.
            report.AppendLine("=".PadRight(50, '='));
            report.AppendLine();

            // Basic Information
            report.AppendLine($"Symbol: {symbol}");
            report.AppendLine($"Timeframe: {timeframe}");
            report.AppendLine($"Analysis Date: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            report.AppendLine($"Test Period: {result.FirstCandleTime:yyyy-MM-dd} to {result.LastCandleTime:yyyy-MM-dd}");
            report.AppendLine($"Duration: {result.EvaluatedCandleTimespan().TotalDays:F0} days");
            report.AppendLine();

            // Performance Summary
            report.AppendLine("EXECUTIVE SUMMARY");
            report.AppendLine("-".PadRight(30, '-'));
            report.AppendLine($"Performance Score: {result.PerformanceScore:F1}/100");
            report.AppendLine($"Total Return: ₹{result.TotalProfit:F2}");
            report.AppendLine($"Buy & Hold Return: {result.BuyHoldReturn:F2}%");
            report.AppendLine($"Buy & Hold Points: ₹{result.BuyHoldPointsValue:F2}");
            report.AppendLine($"Open Position P&L: ₹{result.OpenPositionPL:F2}");
            // With RiskMetrics null this line ends with an empty value, while the full risk
            // section further down is skipped.
            report.AppendLine($"Risk-Adjusted Return (Sharpe): {result.RiskMetrics?.SharpeRatio:F3}");
            report.AppendLine($"Maximum Drawdown: ₹{result.MaxDrawdown:F2} ({result.MaxDrawdownPercent:F1}%)");
            report.AppendLine();

            // Strategy Assessment
            string assessment = result.TotalProfit > 0 ? "PROFITABLE" : "LOSS-MAKING";
            // Risk level by drawdown percent: below 10 LOW, 10 to below 20 MODERATE, 20 and above
            // HIGH, so 15 gives MODERATE. Consistency uses strict greater-than, so a win rate of
            // exactly 60 is MODERATE and exactly 40 is LOW.
            string riskLevel = result.MaxDrawdownPercent < 10 ? "LOW" :
                              result.MaxDrawdownPercent < 20 ? "MODERATE" : "HIGH";
            string consistency = result.WinRate > 60 ? "HIGH" :
                               result.WinRate > 40 ? "MODERATE" : "LOW";

            report.AppendLine($"⚡ Strategy Assessment: {assessment} | Risk Level: {riskLevel} | Consistency: {consistency}");
            report.AppendLine();

            // Key Metrics
            report.AppendLine("KEY PERFORMANCE METRICS");
            report.AppendLine("-".PadRight(30, '-'));
            report.AppendLine($"Total Trades: {result.TotalTrades}");
            report.AppendLine($"Profitable Trades: {result.ProfitableTrades} ({result.WinRate:F1}%)");
            report.AppendLine($"Average Trade: ₹{result.AverageTrade:F2}");
            report.AppendLine($"Profit Factor: {result.ProfitFactor:F2}");
            report.AppendLine($"Per Trade: ₹{result.PerTrade:F2}");
            report.AppendLine($"SQN (System Quality): {result.SQN:F2}");
            report.AppendLine();

            // Risk Analysis
            if (result.RiskMetrics != null)
            {
                report.AppendLine("RISK ANALYSIS");
                report.AppendLine("-".PadRight(30, '-'));
                report.AppendLine($"Sharpe Ratio: {result.RiskMetrics.SharpeRatio:F3}");
                report.AppendLine($"Sortino Ratio: {result.RiskMetrics.SortinoRatio:F3}");
                report.AppendLine($"Calmar Ratio: {result.RiskMetrics.CalmarRatio:F3}");
                report.AppendLine($"Value at Risk (95%): ₹{result.RiskMetrics.VaR95:F2}");
                report.AppendLine($"Conditional VaR (95%): ₹{result.RiskMetrics.ConditionalVaR95:F2}");
                report.AppendLine($"Ulcer Index: {result.RiskMetrics.UlcerIndex:F3}");
                report.AppendLine();
            }

            // Enhancement Recommendations
            report.AppendLine("💡 ENHANCEMENT RECOMMENDATIONS");
            report.AppendLine("-".PadRight(30, '-'));

            bool hasRecommendations = false;

            // Each check that fires sets hasRecommendations; the "performing well" line appears
            // only when none of the five checks fires.
            if (result.EquityCurveAnalysis?.ShouldUseEquityFilter == true)
            {
                report.AppendLine($"✅ Consider implementing equity curve filtering");
                report.AppendLine($"   Strategy performs better when equity > {result.EquityCurveAnalysis.MovingAveragePeriod}-period MA");
                hasRecommendations = true;
            }

            if (result.MarketConditionAnalysis?.ShouldUseADXFilter == true)
            {
                report.AppendLine($"✅ Consider ADX filtering");
                report.AppendLine($"   Strategy performs better when ADX > {result.MarketConditionAnalysis.ADXThreshold}");
                hasRecommendations = true;
            }

            if (result.WinRate < 40)
            {
                report.AppendLine($"\u26A0\uFE0F Low win rate detected ({result.WinRate:F1}%)");
                report.AppendLine($"   Consider tightening entry criteria or improving signal quality");
                hasRecommendations = true;
            }

            if (result.MaxDrawdownPercent > 20)
            {
                report.AppendLine($"\u26A0\uFE0F High drawdown detected ({result.MaxDrawdownPercent:F1}%)");
                report.AppendLine($"   Consider implementing position sizing or stop-loss improvements");
                hasRecommendations = true;
            }

            // The profit factor warning needs a value strictly between 0 and 1.5, so 1.2 triggers
            // it while 0 does not.
            if (result.ProfitFactor < 1.5 && result.ProfitFactor > 0)
            {
                report.AppendLine($"\u26A0\uFE0F Low profit factor ({result.ProfitFactor:F2})");
                report.AppendLine($"   Consider optimizing exit strategies or reducing transaction costs");
                hasRecommendations = true;
            }

            if (!hasRecommendations)
            {
                report.AppendLine("✨ Strategy is performing well with no critical issues detected");
            }

            report.AppendLine();

            // Time Analysis Summary
            if (result.TimeAnalysis != null)
            {
                report.AppendLine("TEMPORAL ANALYSIS");
                report.AppendLine("-".PadRight(30, '-'));
                report.AppendLine($"Best performing month: {result.TimeAnalysis.BestMonth ?? "N/A"}");
                report.AppendLine($"Worst performing month: {result.TimeAnalysis.WorstMonth ?? "N/A"}");
                report.AppendLine($"Best day of week: {result.TimeAnalysis.BestDayOfWeek}");
                report.AppendLine($"Worst day of week: {result.TimeAnalysis.WorstDayOfWeek}");
                report.AppendLine();
            }

            // Position Type Analysis Summary
            if (result.PositionTypeAnalysis != null)
            {
                report.AppendLine("POSITION TYPE ANALYSIS");
                report.AppendLine("-".PadRight(30, '-'));
                report.AppendLine($"Best Performing: {result.PositionTypeAnalysis.BestPerformingType}");
                report.AppendLine($"Long/Short Ratio: {result.PositionTypeAnalysis.LongShortRatio:F2}");
                report.AppendLine();

                var longStats = result.PositionTypeAnalysis.LongStats;
                var shortStats = result.PositionTypeAnalysis.ShortStats;

                report.AppendLine($"Long Positions: {longStats.TotalTrades} trades, {longStats.WinRate:F1}% win rate, ₹{longStats.TotalProfit:F2} P&L");
                report.AppendLine($"Short Positions: {shortStats.TotalTrades} trades, {shortStats.WinRate:F1}% win rate, ₹{shortStats.TotalProfit:F2} P&L");
                report.AppendLine();
            }

            // Risk Assessment
            report.AppendLine("FINAL ASSESSMENT");
            report.AppendLine("-".PadRight(30, '-'));

            // Verdict bands are 70, 50 and 30, not the 80, 60 and 40 of the header colours, so a
            // score of 65 reads GOOD here while the header shows it yellow.
            if (result.PerformanceScore >= 70)
            {
                report.AppendLine("🏆 EXCELLENT: This strategy shows strong performance characteristics");
            }
            else if (result.PerformanceScore >= 50)
            {
                report.AppendLine("✅ GOOD: This strategy has potential but needs refinement");
            }
            else if (result.PerformanceScore >= 30)
            {
                report.AppendLine("\u26A0\uFE0F FAIR: This strategy requires significant improvements");
            }
            else
            {
                report.AppendLine("❌ POOR: Consider major strategy overhaul or different approach");
            }

            return report.ToString();
        }

        /// <summary>
        /// Saves the analysis report to a text file
        /// </summary>
        private static void SaveAnalysisReport(BacktestResult result, string symbol, string timeframe)
        {
            // Regenerates the report when clicked, so it carries the current analysis date and any
            // EquityCurveAnalysis stored by an MA update; File.WriteAllText replaces an existing
            // file at the chosen path. Cancelling writes nothing, and write errors land in the
            // catch.
            try
            {
                var saveDialog = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = $"BacktestReport_{symbol}_{timeframe}_{DateTime.Now:yyyyMMdd_HHmmss}",
                    DefaultExt = ".txt",
                    Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*"
                };

                if (saveDialog.ShowDialog() == true)
                {
                    var reportText = GenerateAnalysisReport(result, symbol, timeframe);
                    File.WriteAllText(saveDialog.FileName, reportText);
                    MessageBox.Show($"Analysis report saved: {saveDialog.FileName}", "Save Complete",
                                  MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error generating report: {ex.Message}", "Report Error",
                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Initializes the stats grid for equity curve analysis
        /// </summary>
        private static void InitializeStatsGrid(Grid statsGrid, AdvancedAnalysisCalculator.EquityCurveAnalysis analysis)
        {
            // Clears columns, children and rows first so any Grid can be passed in, then adds
            // three star columns and one header row before UpdateStatsGrid fills in the data rows.
            statsGrid.ColumnDefinitions.Clear();
            statsGrid.Children.Clear();
            statsGrid.RowDefinitions.Clear();
            
            statsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            statsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            statsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Headers
            var headers = new[] { "Metric", "Above MA", "Below MA" };
            statsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            
            for (int i = 0; i < headers.Length; i++)
            {
                var header = new TextBlock
                {
                    Text = headers[i],
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(5),
                    Padding = new Thickness(10, 5, 10, 5)
                };
                Grid.SetRow(header, 0);
                Grid.SetColumn(header, i);
                statsGrid.Children.Add(header);
            }

            // Update with data
            UpdateStatsGrid(statsGrid, analysis);
        }

        /// <summary>
        /// Updates the stats grid with new analysis data
        /// </summary>
        private static void UpdateStatsGrid(Grid statsGrid, AdvancedAnalysisCalculator.EquityCurveAnalysis analysis)
        {
            // Remove all data cells, keeping the header row
            var childrenToRemove = statsGrid.Children.Cast<UIElement>().Where(child => Grid.GetRow(child) > 0).ToList();
            // Header cells were placed in row 0, so filtering on row above 0 selects exactly the
            // data cells; the selection is copied with ToList first because removing from Children
            // while enumerating it would throw. Row definitions are then trimmed back to the
            // single header row.
            foreach (var child in childrenToRemove)
            {
                statsGrid.Children.Remove(child);
            }
            
            // Remove extra row definitions beyond header
            while (statsGrid.RowDefinitions.Count > 1)
            {
                statsGrid.RowDefinitions.RemoveAt(statsGrid.RowDefinitions.Count - 1);
            }

            // Data rows
            var data = new[]
            {
                ("Trades", analysis.TradesAboveMA.ToString(), analysis.TradesBelowMA.ToString()),
                ("Total P&L", $"₹{analysis.ProfitWhenAboveMA:F2}", $"₹{analysis.ProfitWhenBelowMA:F2}"),
                ("Win Rate", $"{analysis.WinRateAboveMA:F1}%", $"{analysis.WinRateBelowMA:F1}%"),
                ("Avg P&L", $"₹{(analysis.TradesAboveMA > 0 ? analysis.ProfitWhenAboveMA / analysis.TradesAboveMA : 0):F2}", 
                           $"₹{(analysis.TradesBelowMA > 0 ? analysis.ProfitWhenBelowMA / analysis.TradesBelowMA : 0):F2}")
            };

            // Average P&L divides total by trade count and prints 0 when the count is 0, so ₹1500
            // over 6 trades above the MA shows ₹250.00. Data rows land at row plus one below the
            // header, and the first data row, Trades, gets the grey stripe.
            for (int row = 0; row < data.Length; row++)
            {
                statsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                
                for (int col = 0; col < 3; col++)
                {
                    var cellText = new TextBlock
                    {
                        Text = col == 0 ? data[row].Item1 : col == 1 ? data[row].Item2 : data[row].Item3,
                        Margin = new Thickness(5),
                        Padding = new Thickness(10, 5, 10, 5),
                        Background = row % 2 == 0 ? new SolidColorBrush(Color.FromRgb(249, 249, 249)) : Brushes.White
                    };
                    Grid.SetRow(cellText, row + 1);
                    Grid.SetColumn(cellText, col);
                    statsGrid.Children.Add(cellText);
                }
            }
        }

        /// <summary>
        /// Refreshes the equity chart with new analysis
        /// </summary>
        private static void RefreshEquityChart(BacktestResult backtestResult, AdvancedAnalysisCalculator.EquityCurveAnalysis newAnalysis)
        {
            // Does nothing unless both static fields are set. Otherwise it stores the new analysis
            // on the result, builds a fresh chart from it, swaps that into the border's Child and
            // records the new chart, so the old chart simply leaves the visual tree.
            if (_currentEquityChart == null || _currentChartBorder == null) return;
            
            // Update the equity curve analysis in the backtest result
            backtestResult.EquityCurveAnalysis = newAnalysis;
            
            // Create a new equity chart with updated data
            var newEquityChart = BacktestVisualizationHelper.CreateEquityCurveChart(backtestResult);
            
            // Replace the content of the border
            _currentChartBorder.Child = newEquityChart;
            
            // Update our reference to the new chart
            _currentEquityChart = newEquityChart;
        }

        /// <summary>
        /// Creates a styled tab button with blue theme
        /// </summary>
        private static Button CreateTabButton(string text, bool isActive)
        {
            // The bottom border thickness of 0 leaves the tab open at the bottom where it meets
            // the content border below.
            var button = new Button
            {
                Content = text,
                Padding = new Thickness(16, 8, 16, 8),
                Margin = new Thickness(0, 0, 2, 0),
                BorderThickness = new Thickness(1, 1, 1, 0),
                FontWeight = FontWeights.Medium,
                FontSize = 13,
                Cursor = System.Windows.Input.Cursors.Hand
            };

            // These colours must match the active and inactive colours in SwitchTab, otherwise a
            // tab would change look on its first click.
            if (isActive)
            {
                // Active tab styling - blue theme
                button.Background = new SolidColorBrush(Color.FromRgb(255, 255, 255));
                button.Foreground = new SolidColorBrush(Color.FromRgb(0, 120, 212));
                button.BorderBrush = new SolidColorBrush(Color.FromRgb(0, 120, 212));
            }
            else
            {
                // Inactive tab styling - neutral
                button.Background = new SolidColorBrush(Color.FromRgb(248, 249, 250));
                button.Foreground = new SolidColorBrush(Color.FromRgb(73, 80, 87));
                button.BorderBrush = new SolidColorBrush(Color.FromRgb(221, 222, 224));
            }

            // Apply custom template for modern tab appearance
            var template = new ControlTemplate(typeof(Button));
            // The custom template draws only a Border with rounded top corners around a centred
            // ContentPresenter, dropping the default button chrome. Background, BorderBrush and
            // BorderThickness are bound to the button through TemplatedParent, which is what makes
            // SwitchTab's property changes visible; the button's Padding becomes the presenter's
            // Margin.
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = new System.Windows.Data.RelativeSource(RelativeSourceMode.TemplatedParent) });
            border.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = new System.Windows.Data.RelativeSource(RelativeSourceMode.TemplatedParent) });
            border.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness") { RelativeSource = new System.Windows.Data.RelativeSource(RelativeSourceMode.TemplatedParent) });
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4, 4, 0, 0));

            var contentPresenter = new FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
            contentPresenter.SetValue(System.Windows.Controls.ContentPresenter.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            contentPresenter.SetValue(System.Windows.Controls.ContentPresenter.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            contentPresenter.SetBinding(System.Windows.Controls.ContentPresenter.MarginProperty, new System.Windows.Data.Binding("Padding") { RelativeSource = new System.Windows.Data.RelativeSource(RelativeSourceMode.TemplatedParent) });

            border.AppendChild(contentPresenter);
            template.VisualTree = border;
            button.Template = template;

            return button;
        }

        /// <summary>
        /// Switches between tabs and updates visual state
        /// </summary>
        private static void SwitchTab(int tabIndex, Button[] tabs, ScrollViewer[] panels)
        {
            // Update tab button appearance
            for (int i = 0; i < tabs.Length; i++)
            {
                // Walks all tabs with one index into both arrays: the chosen index gets the active
                // colours and a Visible panel, every other gets the inactive colours and
                // Collapsed. The two arrays must be the same length, since panels is indexed by
                // the tabs loop.
                if (i == tabIndex)
                {
                    // Active tab
                    tabs[i].Background = new SolidColorBrush(Color.FromRgb(255, 255, 255));
                    tabs[i].Foreground = new SolidColorBrush(Color.FromRgb(0, 120, 212));
                    tabs[i].BorderBrush = new SolidColorBrush(Color.FromRgb(0, 120, 212));
                    panels[i].Visibility = Visibility.Visible;
                }
                else
                {
                    // Inactive tab
                    tabs[i].Background = new SolidColorBrush(Color.FromRgb(248, 249, 250));
                    tabs[i].Foreground = new SolidColorBrush(Color.FromRgb(73, 80, 87));
                    tabs[i].BorderBrush = new SolidColorBrush(Color.FromRgb(221, 222, 224));
                    panels[i].Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Creates a "No Data" message for tabs without data
        /// </summary>
        private static TextBlock CreateNoDataMessage(string analysisType)
        {
            // analysisType is inserted as given, so "Risk Analysis" yields "No Risk Analysis data
            // available for this backtest."
            return new TextBlock
            {
                Text = $"No {analysisType} data available for this backtest.",
                FontSize = 14,
                Foreground = new SolidColorBrush(Color.FromRgb(127, 140, 141)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(20)
            };
        }

        /// <summary>
        /// Creates the Actions tab content
        /// </summary>
        private static StackPanel CreateActionsContent(BacktestResult result, string symbol, string timeframe, string strategyInfo, bool autoDisplayedOnChart, bool compressionApplied, int compressionInterval)
        {
            // Builds the Actions tab: a caption, a centred row of buttons and a tip. Every button
            // closes over the same result and arguments; the session button also passes
            // strategyInfo and the compression settings.
            var actionsPanel = new StackPanel();

            // Title
            var titleText = new TextBlock
            {
                Text = "Export data, view parameters, and save analysis reports",
                FontSize = 14,
                Foreground = new SolidColorBrush(Color.FromRgb(127, 140, 141)),
                Margin = new Thickness(0, 0, 0, 20),
                TextWrapping = TextWrapping.Wrap
            };
            actionsPanel.Children.Add(titleText);

            // Button row
            var buttonsRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };

            // Only show "View on Chart" button if not already auto-displayed
            if (!autoDisplayedOnChart)
            {
                // Skipped when autoDisplayedOnChart is true; when present it is added to the row
                // before the others, so it leads the row.
                var chartButton = new Button
                {
                    Content = "📊 View on Chart",
                    Padding = new Thickness(20, 12, 20, 12),
                    Margin = new Thickness(0, 0, 15, 0),
                    Background = new SolidColorBrush(Color.FromRgb(52, 152, 219)),
                    Foreground = System.Windows.Media.Brushes.White,
                    BorderThickness = new Thickness(0),
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 14,
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                chartButton.Click += (s, e) => ViewOnChart(result, symbol, timeframe, compressionApplied, compressionInterval);
                buttonsRow.Children.Add(chartButton);
            }

            // Export Results Button
            var exportButton = new Button
            {
                Content = "📊 Export Results",
                Padding = new Thickness(20, 12, 20, 12),
                Margin = new Thickness(0, 0, 15, 0),
                Background = new SolidColorBrush(Color.FromRgb(46, 204, 113)),
                Foreground = System.Windows.Media.Brushes.White,
                BorderThickness = new Thickness(0),
                FontWeight = FontWeights.SemiBold,
                FontSize = 14,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            exportButton.Click += (s, e) => ExportEnhancedResults(result, symbol, timeframe);

            // Parameters Button
            var parametersButton = new Button
            {
                Content = "\u2699\uFE0F Parameters",
                Padding = new Thickness(20, 12, 20, 12),
                Margin = new Thickness(0, 0, 15, 0),
                Background = new SolidColorBrush(Color.FromRgb(241, 196, 15)),
                Foreground = System.Windows.Media.Brushes.White,
                BorderThickness = new Thickness(0),
                FontWeight = FontWeights.SemiBold,
                FontSize = 14,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            parametersButton.Click += (s, e) => ShowParametersDialog(result);

            // Save Analysis Button
            var saveButton = new Button
            {
                Content = "💾 Save Analysis",
                Padding = new Thickness(20, 12, 20, 12),
                Margin = new Thickness(0, 0, 15, 0),
                Background = new SolidColorBrush(Color.FromRgb(155, 89, 182)),
                Foreground = System.Windows.Media.Brushes.White,
                BorderThickness = new Thickness(0),
                FontWeight = FontWeights.SemiBold,
                FontSize = 14,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            saveButton.Click += (s, e) => SaveAnalysisReport(result, symbol, timeframe);

            // Add Strategy to Session Button
            var addToSessionButton = new Button
            {
                Content = "📋 Add Strategy to Session",
                Padding = new Thickness(20, 12, 20, 12),
                Background = new SolidColorBrush(Color.FromRgb(52, 152, 219)), // Blue color
                Foreground = System.Windows.Media.Brushes.White,
                BorderThickness = new Thickness(0),
                FontWeight = FontWeights.SemiBold,
                FontSize = 14,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            addToSessionButton.Click += (s, e) => AddStrategyToSession(result, symbol, timeframe, strategyInfo, compressionApplied, compressionInterval);

            // The four fixed buttons follow the optional chart button, giving four or five in the
            // row; the session button has no right margin because it is always last.
            buttonsRow.Children.Add(exportButton);
            buttonsRow.Children.Add(parametersButton);
            buttonsRow.Children.Add(saveButton);
            buttonsRow.Children.Add(addToSessionButton);
            actionsPanel.Children.Add(buttonsRow);

            // Add some spacing
            var spacer = new TextBlock { Height = 40 };
            // An empty TextBlock with Height 40 serves only as vertical space before the tip.
            actionsPanel.Children.Add(spacer);

            // Help text
            var helpText = new TextBlock
            {
                Text = "💡 Tip: Use Export Results to save data for Excel analysis, or Save Analysis for a comprehensive report with recommendations.",
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(127, 140, 141)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(20, 0, 20, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            actionsPanel.Children.Add(helpText);
            
            return actionsPanel;
        }

        /// <summary>
        /// Adds the current backtest strategy to a session
        /// </summary>
        private static void AddStrategyToSession(BacktestResult result, string symbol, string timeframe, string strategyInfo, bool compressionApplied, int compressionInterval)
        {
            // Requires recorded Parameters, then either offers to open a new session when none are
            // open or asks which open session to use; the actual copy is done by
            // AddStrategyToSessionInternal. Any exception along the way becomes an error box.
            try
            {
                // Validate parameters exist
                if (result.Parameters == null || result.Parameters.Count == 0)
                {
                    MessageBox.Show(
                        "This backtest doesn't have parameters information.\n" +
                        "Cannot add to session without strategy parameters.",
                        "No Parameters",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Get available sessions
                var sessions = SessionWindowManager.Instance.GetOpenSessions();
                
                // With no open sessions, answering No ends the method without adding anything.
                if (sessions.Count == 0)
                {
                    // No sessions open
                    var newSessionResult = MessageBox.Show(
                        "No strategy sessions are currently open.\n\n" +
                        "Would you like to create a new session?",
                        "No Open Sessions",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);
                    
                    if (newSessionResult == MessageBoxResult.Yes)
                    {
                        // Create new session
                        var newSessionWindow = SessionWindowManager.Instance.OpenNewSession(null);
                        // The window is shown first and the add is queued at Background priority
                        // on the current dispatcher, so it runs only after higher-priority work
                        // such as the window's loading and layout has been processed; the lambda
                        // reads newSessionWindow.Session when it runs.
                        newSessionWindow.Show();
                        
                        // Defer adding the strategy until the session window has been set up
                        System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
                        {
                            AddStrategyToSessionInternal(result, symbol, timeframe, strategyInfo,
                                compressionApplied, compressionInterval, newSessionWindow.Session);
                        }), System.Windows.Threading.DispatcherPriority.Background);
                    }
                    return;
                }

                // Show session selection dialog
                var selectedSession = ShowSessionSelectionDialog(sessions);
                // A null return, from Cancel or closing the dialog, adds nothing.
                if (selectedSession != null)
                {
                    AddStrategyToSessionInternal(result, symbol, timeframe, strategyInfo,
                        compressionApplied, compressionInterval, selectedSession.Window.Session);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error adding strategy to session: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        /// <summary>
        /// Internal method to handle adding strategy to a specific session
        /// </summary>
        private static void AddStrategyToSessionInternal(BacktestResult result, string symbol, string timeframe, string strategyInfo, 
            bool compressionApplied, int compressionInterval, StrategySession targetSession)
        {
            string strategyName;
            
            try
            {
                
                // strategyInfo becomes the configuration name. The data source comes from the
                // timeframe text, checked for "5m" then "30m" ignoring case, anything else EOD.
                // Compression minutes: a positive compressionInterval wins, otherwise 5, 30 or
                // 1440 by data source, so interval 15 gives 15 and interval 0 on "1D" gives 1440.
                // The configuration is created inactive.
                strategyName = strategyInfo;

                // Determine data source from timeframe
                string dataSource = timeframe.Contains("5m", StringComparison.OrdinalIgnoreCase) ? "5min" :
                                  timeframe.Contains("30m", StringComparison.OrdinalIgnoreCase) ? "30min" : "EOD";

                // Get strategy key from parameters (backtest stores it there)
                string? strategyKey = null;
                // A StrategyKey entry whose value is null or empty is treated like a missing one
                // and replaced by the name below.
                if (result.Parameters.ContainsKey("StrategyKey"))
                {
                    strategyKey = result.Parameters["StrategyKey"]?.ToString();
                }
                
                // Fallback to strategy name if key not found
                if (string.IsNullOrEmpty(strategyKey))
                {
                    strategyKey = strategyName; // Use display name as fallback
                }

                // Create a copy of parameters and ensure all required ones are included
                var completeParameters = new Dictionary<string, object>(result.Parameters);
                
                // Ensure StrategyKey is always present
                if (!completeParameters.ContainsKey("StrategyKey"))
                {
                    // completeParameters is a new dictionary copied from result.Parameters, so the
                    // entries added here do not change the backtest result; an existing
                    // StrategyKey or StrategyName entry is kept as it is, even when its value is
                    // null.
                    completeParameters["StrategyKey"] = strategyKey;
                }
                
                // Ensure StrategyName is present
                if (!completeParameters.ContainsKey("StrategyName"))
                {
                    completeParameters["StrategyName"] = strategyName;
                }

                // Create strategy configuration
                var strategyConfig = new StrategyConfiguration
                {
                    SessionId = targetSession.SessionId,
                    Name = strategyName,
                    Symbol = symbol,
                    CompressionMinutes = compressionInterval > 0 ? compressionInterval :
                                       dataSource == "5min" ? 5 :
                                       dataSource == "30min" ? 30 : 1440,
                    DataSource = dataSource,
                    Parameters = completeParameters,  // Use the complete parameters dictionary
                    StrategyKey = strategyKey,
                    IsActive = false, // Don't auto-activate, let user decide
                    Created = DateTime.Now,
                    LastModified = DateTime.Now
                };

                // Add to session
                targetSession.Strategies.Add(strategyConfig);

                // Save session to persist the new strategy
                if (!targetSession.IsNew && !string.IsNullOrEmpty(targetSession.FilePath))
                {
                    // Save to existing path
                    StrategySessionManager.Instance.SaveSession(targetSession);
                }
                else
                {
                    // This is a new session, save as new
                    string suggestedPath = StrategySessionManager.Instance.GetSuggestedFileName(targetSession.Name);
                    // A new or path-less session is written to a file name suggested from its
                    // session name, and SessionWindowManager is then told the session's FilePath;
                    // an existing session with a path is saved in place instead.
                    StrategySessionManager.Instance.SaveSessionAs(targetSession, suggestedPath);
                    
                    // Notify that session was saved so window can refresh
                    SessionWindowManager.Instance.NotifySessionSaved(targetSession.SessionId, targetSession.FilePath);
                }

                // Show confirmation to user
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // The confirmation goes through the application dispatcher with Invoke, which
                    // serves both the direct call and the deferred new-session path. The count
                    // shown is of result.Parameters, so it excludes any StrategyKey or
                    // StrategyName added above.
                    var msgResult = MessageBox.Show(
                        $"Strategy '{strategyName}' has been saved to session '{targetSession.Name}'.\n\n" +
                        $"Symbol: {symbol}\nTimeframe: {timeframe}\nParameters: {result.Parameters.Count} values\n\n" +
                        $"Please close and reopen the session window to see the new strategy.",
                        "Strategy Saved to Session",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error adding strategy to session: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Shows a dialog to select which session to add the strategy to
        /// </summary>
        private static StrategyManagement.Services.SessionInfo? ShowSessionSelectionDialog(List<StrategyManagement.Services.SessionInfo> sessions)
        {
            // Fixed-size modal picker listing open sessions sorted by name with their strategy
            // counts; each ListBoxItem carries its SessionInfo in Tag, and the first row is
            // preselected.
            var dialog = new Window
            {
                Title = "Select Strategy Session",
                Width = 500,
                Height = 400,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = new SolidColorBrush(Color.FromRgb(252, 252, 252)),
                ResizeMode = ResizeMode.NoResize
            };

            var mainPanel = new StackPanel { Margin = new Thickness(20) };

            var titleText = new TextBlock
            {
                Text = "Select a session to add this strategy:",
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(44, 62, 80)),
                Margin = new Thickness(0, 0, 0, 15)
            };

            var sessionList = new ListBox
            {
                Height = 250,
                Margin = new Thickness(0, 0, 0, 15)
            };

            foreach (var session in sessions.OrderBy(s => s.Name))
            {
                var item = new ListBoxItem
                {
                    Content = $"{session.Name} ({session.StrategyCount} strategies)",
                    Tag = session,
                    Padding = new Thickness(10, 8, 10, 8)
                };
                sessionList.Items.Add(item);
            }

            // Select first item by default
            if (sessionList.Items.Count > 0)
                sessionList.SelectedIndex = 0;

            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };

            // Set only by the OK handler; the closure writes it and the method returns it once
            // ShowDialog ends.
            StrategyManagement.Services.SessionInfo? selectedSession = null;

            var okButton = new Button
            {
                Content = "Add to Session",
                Padding = new Thickness(20, 8, 20, 8),
                Margin = new Thickness(0, 0, 10, 0),
                Background = new SolidColorBrush(Color.FromRgb(52, 152, 219)),
                Foreground = System.Windows.Media.Brushes.White,
                BorderThickness = new Thickness(0),
                FontWeight = FontWeights.SemiBold
            };
            okButton.Click += (s, e) =>
            {
                // OK does nothing unless the selected row carries a SessionInfo; the caller passes
                // a non-empty list and the first row is preselected, so a row is normally
                // selected.
                if (sessionList.SelectedItem is ListBoxItem item && item.Tag is StrategyManagement.Services.SessionInfo session)
                {
                    selectedSession = session;
                    dialog.DialogResult = true;
                    dialog.Close();
                }
            };

            var cancelButton = new Button
            {
                Content = "Cancel",
                Padding = new Thickness(20, 8, 20, 8),
                Background = new SolidColorBrush(Color.FromRgb(127, 140, 141)),
                Foreground = System.Windows.Media.Brushes.White,
                BorderThickness = new Thickness(0),
                FontWeight = FontWeights.SemiBold
            };
            cancelButton.Click += (s, e) =>
            {
                dialog.DialogResult = false;
                dialog.Close();
            };

            buttonPanel.Children.Add(okButton);
            buttonPanel.Children.Add(cancelButton);

            mainPanel.Children.Add(titleText);
            mainPanel.Children.Add(sessionList);
            mainPanel.Children.Add(buttonPanel);

            dialog.Content = mainPanel;

            // ShowDialog returns true only when OK set DialogResult to true; Cancel or the
            // window's close button yields null.
            return dialog.ShowDialog() == true ? selectedSession : null;
        }
    }
}
