/*
 * Builds the WPF report windows for AlgoSetup backtest results: a comparison of best-fit and
 * user-input runs per indicator, a report for a single simulation, and a grid ranking optimisation
 * results. Each public entry point stores the chart, options and range maps it receives in static
 * fields, builds its window in code and shows it. Apply, Arm, Chart and info buttons carry their
 * data in Tag objects, and their handlers read the static fields when clicked. Result strings are
 * parsed into method, indicator, parameters and SQN, and trades are summarized into breakdown
 * tables and scatter charts. Apply and Arm send chosen parameters back to the chart, the profile
 * store and the signal monitor.
 */
using BrivaNex.AlgoSetup.Models;
using BrivaNex.AlgoSetup.Methods;
using BrivaNex.Backtest;
using BrivaNex.Models;
using BrivaNex.SignalAlerts.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace BrivaNex.AlgoSetup
{
    /// <summary>
    /// Every member is static, so only one set of chart, options and range data is current at a
    /// time. Opening another report replaces that data for every report window still open.
    /// </summary>
    public class AlgoSetupResults
    {
        // Theme-aware color helpers. Hardcoded colors look fine on the dark theme but become
        // unreadable on light surfaces. Resources are looked up dynamically so a runtime theme
        // swap re-applies on the next dialog open.
        private static System.Windows.Media.Brush Themed(string key) =>
            (System.Windows.Application.Current?.TryFindResource(key) as System.Windows.Media.Brush)
            ?? (System.Windows.Application.Current?.TryFindResource("PrimaryTextBrush") as System.Windows.Media.Brush)
            ?? System.Windows.Media.Brushes.Gray;
        /// <summary>
        /// Reduces a themed brush to one color for callers that need a Color, such as GetSQNColor.
        /// A brush that is not a SolidColorBrush, or no brush at all, yields Gray.
        /// </summary>
        private static System.Windows.Media.Color ThemedColor(string key) =>
            (Themed(key) as System.Windows.Media.SolidColorBrush)?.Color ?? System.Windows.Media.Colors.Gray;

        /// <summary>
        /// The chart the report was opened from. The Apply and Arm handlers act on it and refuse to
        /// run while it is null, which is the case after the two-argument ShowFormattedResults.
        /// </summary>
        private static ChartWindow _sourceChart;
        /// <summary>
        /// After ShowFormattedResults this is never null, because a null argument is replaced with
        /// an empty map.
        /// </summary>
        private static Dictionary<string, Dictionary<string, int>> _optimizedParamsMap;
        private static AlgoSetupOptions _options;
        /// <summary>
        /// Maps an indicator name to the names of its tuned parameters.
        /// RestructureResultsByIndicator uses it to trim the user-settings line down to those
        /// names.
        /// </summary>
        private static Dictionary<string, System.Collections.Generic.HashSet<string>> _tunableNamesMap = new();
        /// <summary>
        /// Maps an indicator name to each tunable parameter's search Min and Max. A best-fit value
        /// equal to either bound gets a warning mark in the comparison table and in the
        /// optimisation grid.
        /// </summary>
        private static Dictionary<string, List<MethodParamMeta>> _tuningRangesMap = new();

        /// <summary>
        /// Shows the comparison dialog without a source chart, so the Apply and Arm columns are
        /// left out and the window is narrower.
        /// </summary>
        public static void ShowFormattedResults(List<(string Source, string Result, List<Trade> Trades)> allResults,
                                              Window owner)
        {
            ShowFormattedResults(allResults, owner, null, null, null, null, null);
        }

        /// <summary>
        /// The static fields must be set before the window is built. Building the rows reads
        /// _options, _tunableNamesMap and _tuningRangesMap, and the button handlers read
        /// _sourceChart later. Null maps become empty ones so later lookups need no null checks.
        /// The dialog is modal, so this call returns only after the user closes it.
        /// </summary>
        public static void ShowFormattedResults(
            List<(string Source, string Result, List<Trade> Trades)> allResults,
            Window owner,
            ChartWindow sourceChart,
            Dictionary<string, Dictionary<string, int>> optimizedParamsMap,
            AlgoSetupOptions options = null,
            Dictionary<string, System.Collections.Generic.HashSet<string>> tunableNamesMap = null,
            Dictionary<string, List<MethodParamMeta>> tuningRangesMap = null)
        {
            _sourceChart = sourceChart;
            _optimizedParamsMap = optimizedParamsMap ?? new Dictionary<string, Dictionary<string, int>>();
            _options = options ?? new AlgoSetupOptions();
            _tunableNamesMap = tunableNamesMap ?? new Dictionary<string, System.Collections.Generic.HashSet<string>>();
            _tuningRangesMap = tuningRangesMap ?? new Dictionary<string, List<MethodParamMeta>>();

            // The Apply and Arm columns appear only when a source chart was passed, since both act
            // on that chart.
            var resultsWindow = CreateResultsWindow(allResults, sourceChart != null);
            resultsWindow.Owner = owner;
            resultsWindow.ShowDialog();
        }

        /// <summary>
        /// Overload that builds the comparison window without the Apply and Arm columns.
        /// </summary>
        private static Window CreateResultsWindow(List<(string Source, string Result, List<Trade> Trades)> allResults)
        {
            return CreateResultsWindow(allResults, false);
        }

        /// <summary>
        /// Lays out three rows: a 60 px header, a scrolling body and a 50 px button bar. For each
        /// indicator group the body holds a title, the user's settings, a comparison grid with one
        /// row per analysis method, a date-filtered trade breakdown for each method, and a
        /// separator.
        /// </summary>
        private static Window CreateResultsWindow(
            List<(string Source, string Result, List<Trade> Trades)> allResults,
            bool showApplyButton)
        {
            // The wider window makes room for the two extra 60 px Apply and Arm columns.
            var window = new Window
            {
                Title = "AlgoSetup Results",
                Width = showApplyButton ? 1090 : 950,
                Height = 500,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.CanResize
            };

            var mainGrid = new Grid();
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(60) });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(50) });

            var headerPanel = new StackPanel { Background = Themed("PanelBackgroundBrush") };
            var headerText = new TextBlock
            {
                Text = "AlgoSetup Analysis Results",
                FontSize = 24,
                FontWeight = FontWeights.SemiBold,
                Foreground = Themed("AccentBlueBrush"),
                Margin = new Thickness(20, 15, 0, 0)
            };
            headerPanel.Children.Add(headerText);

            // The mode line is shown only when the options differ from the defaults, so a plain
            // run keeps a one-line header.
            if (_options != null && !_options.IsDefault)
            {
                var modeText = new TextBlock
                {
                    Text = "Mode: " + _options.ModeLabel,
                    FontSize = 12,
                    Foreground = Themed("SecondaryTextBrush"),
                    Margin = new Thickness(20, 2, 0, 5)
                };
                headerPanel.Children.Add(modeText);
            }

            Grid.SetRow(headerPanel, 0);
            mainGrid.Children.Add(headerPanel);

            var scrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(10)
            };

            var contentPanel = new StackPanel { Margin = new Thickness(10) };

            // Pairs each result string with its counterpart by indicator and method, so each
            // method becomes one row comparing the best-fit run with the user-input run.
            var indicatorGroups = RestructureResultsByIndicator(allResults);

            foreach (var indicatorGroup in indicatorGroups)
            {
                var indicatorHeader = new TextBlock
                {
                    Text = $"{indicatorGroup.IndicatorName} Analysis",
                    FontSize = 18,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 15, 0, 5),
                    Foreground = Themed("AccentBrush")
                };
                contentPanel.Children.Add(indicatorHeader);

                var userParamsText = new TextBlock
                {
                    Text = $"Your Current Settings: {indicatorGroup.UserInputParameters}",
                    FontSize = 12,
                    FontStyle = FontStyles.Italic,
                    Margin = new Thickness(0, 0, 0, 10),
                    Foreground = Themed("SecondaryTextBrush")
                };
                contentPanel.Children.Add(userParamsText);

                var indicatorGrid = new Grid { Margin = new Thickness(10, 0, 0, 15) };

                // Column widths: method name 140 px, parameters take the remaining space, then
                // best-fit SQN and its Chart button. When a chart is present, Apply and Arm add
                // two 60 px columns before the user SQN and its Chart button. The header array
                // below must list titles in this same order, because header i goes into column i.
                indicatorGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
                indicatorGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                indicatorGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
                indicatorGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
                if (showApplyButton)
                {
                    indicatorGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
                    indicatorGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
                }
                indicatorGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
                indicatorGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });

                indicatorGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                string[] headers = showApplyButton
                    ? new[] { "Analysis Method", "Best Fit Parameters", "Best Fit SQN", "Chart", "Apply", "Arm", "Your SQN", "Chart" }
                    : new[] { "Analysis Method", "Best Fit Parameters", "Best Fit SQN", "Chart", "Your SQN", "Chart" };
                // Header 1 (parameters) is left-aligned to match the wrapping parameter text below
                // it; all other headers are centered.
                for (int i = 0; i < headers.Length; i++)
                    {
                        var headerBlock = new TextBlock
                        {
                            Text = headers[i],
                            FontWeight = FontWeights.Bold,
                            Margin = new Thickness(5),
                            HorizontalAlignment = i == 1 ? HorizontalAlignment.Left : HorizontalAlignment.Center
                        };
                        Grid.SetRow(headerBlock, 0);
                        Grid.SetColumn(headerBlock, i);
                        indicatorGrid.Children.Add(headerBlock);
                    }

                // Row 0 holds the headers, so method i goes into grid row i + 1.
                for (int i = 0; i < indicatorGroup.AnalysisMethods.Count; i++)
                {
                    indicatorGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                    int rowIndex = i + 1;
                    var analysis = indicatorGroup.AnalysisMethods[i];

                    // The method name and its optional info button sit side by side in column 0.
                    var methodNamePanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

                    var methodNameBlock = new TextBlock
                    {
                        Text = analysis.MethodName,
                        Margin = new Thickness(5, 5, 2, 5),
                        FontWeight = FontWeights.SemiBold,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    methodNamePanel.Children.Add(methodNameBlock);

                    // The info button appears only for method names that have an entry in
                    // _methodExplanations. The lookup is an exact, case-sensitive key match.
                    if (_methodExplanations.ContainsKey(analysis.MethodName))
                    {
                        var infoBtn = new Button
                        {
                            Content = "i",
                            Width = 18,
                            Height = 18,
                            FontSize = 11,
                            FontStyle = FontStyles.Italic,
                            Padding = new Thickness(0),
                            Margin = new Thickness(2, 0, 0, 0),
                            VerticalAlignment = VerticalAlignment.Center,
                            ToolTip = "What does this analysis method do?",
                            Background = Brushes.Transparent,
                            BorderBrush = Themed("BorderBrush"),
                            Foreground = Themed("AccentBrush"),
                            FontWeight = FontWeights.Bold,
                            Cursor = System.Windows.Input.Cursors.Hand
                        };
                        // The Tag carries both names, so the shared click handler knows which
                        // explanation to open and how to title the popup.
                        infoBtn.Tag = new ExplanationButtonData
                        {
                            MethodName = analysis.MethodName,
                            IndicatorName = indicatorGroup.IndicatorName
                        };
                        infoBtn.Click += InfoButton_Click;
                        methodNamePanel.Children.Add(infoBtn);
                    }

                    Grid.SetRow(methodNamePanel, rowIndex);
                    Grid.SetColumn(methodNamePanel, 0);
                    indicatorGrid.Children.Add(methodNamePanel);

                    var paramsBlock = new TextBlock
                    {
                        Margin = new Thickness(5),
                        TextWrapping = TextWrapping.Wrap
                    };
                    // When search ranges are known, the parameters are written as runs with
                    // boundary warnings; otherwise they are written as plain text.
                    BuildBestFitParamsWithWarnings(paramsBlock, analysis.AlgoSetupParameters, indicatorGroup.IndicatorName);
                    Grid.SetRow(paramsBlock, rowIndex);
                    Grid.SetColumn(paramsBlock, 1);
                    indicatorGrid.Children.Add(paramsBlock);

                    // The SQN text is colored by the GetSQNColor bands. A method with no best-fit
                    // row has null text and a value of 0, so it falls in the lowest band.
                    var algoSQNBlock = new TextBlock
                    {
                        Text = analysis.AlgoSetupSQN,
                        Margin = new Thickness(5),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Foreground = new SolidColorBrush(GetSQNColor(analysis.AlgoSetupSQNValue))
                    };
                    Grid.SetRow(algoSQNBlock, rowIndex);
                    Grid.SetColumn(algoSQNBlock, 2);
                    indicatorGrid.Children.Add(algoSQNBlock);

                    // AlgoSetupResult stays the default tuple, with every field null, when no
                    // Optimized row was seen for this method. Its Result is then empty and the
                    // Chart button is disabled. Example: a method with only a User-Input row shows
                    // a disabled best-fit Chart button.
                    bool algoResultPresent = !string.IsNullOrEmpty(analysis.AlgoSetupResult.Item2);
                    var algoChartBtn = new Button
                    {
                        Content = "Chart",
                        Width = 50,
                        Height = 25,
                        Margin = new Thickness(5),
                        IsEnabled = algoResultPresent,
                        Tag = analysis.AlgoSetupResult,
                        ToolTip = algoResultPresent
                            ? null
                            : "No best-fit run for this report"
                    };
                    // The whole result tuple is the Tag. ChartButton_Click unpacks it to parse the
                    // line and plot its trades.
                    algoChartBtn.Click += ChartButton_Click;
                    Grid.SetRow(algoChartBtn, rowIndex);
                    Grid.SetColumn(algoChartBtn, 3);
                    indicatorGrid.Children.Add(algoChartBtn);

                    // Without Apply and Arm, the user SQN and its Chart button sit in columns 4
                    // and 5. The branch below inserts those two buttons and moves the user columns
                    // to 6 and 7.
                    int userSQNCol = 4;
                    int chartCol = 5;
                    if (showApplyButton)
                    {
                        // The Tag records the indicator, the preset key resolved from the method
                        // name, and the best-fit parameter string that ApplyButton_Click parses
                        // and writes to the chart.
                        var applyBtn = new Button
                        {
                            Content = "Apply",
                            Width = 50,
                            Height = 25,
                            Margin = new Thickness(5),
                            Background = Themed("BullishGreen"),
                            Foreground = Themed("AccentForegroundBrush"),
                            FontWeight = FontWeights.SemiBold,
                            ToolTip = "Apply these best-fit parameters to the indicator on the chart",
                            Tag = new ApplyButtonData
                            {
                                IndicatorName = indicatorGroup.IndicatorName,
                                PresetKey = ResolvePresetKeyFromRuleName(indicatorGroup.IndicatorName, analysis.MethodName),
                                RuleName = analysis.MethodName,
                                Parameters = analysis.AlgoSetupParameters
                            }
                        };
                        applyBtn.Click += ApplyButton_Click;
                        Grid.SetRow(applyBtn, rowIndex);
                        Grid.SetColumn(applyBtn, 4);
                        indicatorGrid.Children.Add(applyBtn);

                        // The armed state is read once, when the row is built, and is keyed only
                        // by chart id. Every row's Arm button in this dialog therefore starts with
                        // the same label and color.
                        bool armed = _sourceChart != null
                            && SignalMonitorManager.Instance.IsChartArmed(_sourceChart.ChartId);
                        var armBtn = new Button
                        {
                            Content = armed ? "● Armed" : "Arm",
                            Width = 55,
                            Height = 25,
                            Margin = new Thickness(5),
                            Background = armed ? Themed("BullishGreen") : Themed("AccentBrush"),
                            Foreground = Themed("AccentForegroundBrush"),
                            FontWeight = FontWeights.SemiBold,
                            FontSize = 11,
                            ToolTip = "Arm this result as a live signal monitor",
                            Tag = new ArmButtonData
                            {
                                IndicatorName = indicatorGroup.IndicatorName,
                                MethodName = analysis.MethodName,
                                Parameters = analysis.AlgoSetupParameters,
                                SQNValue = analysis.AlgoSetupSQNValue
                            }
                        };
                        // The click opens the arm dialog. On success the handler changes only this
                        // button to the armed look.
                        armBtn.Click += ArmButton_Click;
                        Grid.SetRow(armBtn, rowIndex);
                        Grid.SetColumn(armBtn, 5);
                        indicatorGrid.Children.Add(armBtn);

                        userSQNCol = 6;
                        chartCol = 7;
                    }

                    var userSQNBlock = new TextBlock
                    {
                        Text = analysis.UserSQN,
                        Margin = new Thickness(5),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Foreground = new SolidColorBrush(GetSQNColor(analysis.UserSQNValue))
                    };
                    Grid.SetRow(userSQNBlock, rowIndex);
                    Grid.SetColumn(userSQNBlock, userSQNCol);
                    indicatorGrid.Children.Add(userSQNBlock);

                    // UserResult stays the default tuple when the method has no user-input row,
                    // which disables this Chart button.
                    bool userResultPresent = !string.IsNullOrEmpty(analysis.UserResult.Item2);
                    var userChartBtn = new Button
                    {
                        Content = "Chart",
                        Width = 50,
                        Height = 25,
                        Margin = new Thickness(5),
                        IsEnabled = userResultPresent,
                        Tag = analysis.UserResult,
                        ToolTip = userResultPresent
                            ? null
                            : "No user-input result for this row"
                    };
                    userChartBtn.Click += ChartButton_Click;
                    Grid.SetRow(userChartBtn, rowIndex);
                    Grid.SetColumn(userChartBtn, chartCol);
                    indicatorGrid.Children.Add(userChartBtn);
                }

                contentPanel.Children.Add(indicatorGrid);

                // Every method adds a "Your Parameters" entry even when it has no trades; that
                // entry is null and is drawn as a placeholder panel. A best-fit entry is added
                // only when it has trades. The list is therefore empty only when the group has no
                // methods.
                var allMethodBreakdowns = new List<(string Label, List<Trade> Trades)>();
                foreach (var method in indicatorGroup.AnalysisMethods)
                {
                    var algoTrades = method.AlgoSetupResult.Item3;
                    if (algoTrades != null && algoTrades.Count > 0)
                        allMethodBreakdowns.Add((method.MethodName + " (AlgoSetup Parameters)", algoTrades));
                    var userTrades = method.UserResult.Item3;
                    if (userTrades != null && userTrades.Count > 0)
                        allMethodBreakdowns.Add((method.MethodName + " (Your Parameters)", userTrades));
                    else
                        allMethodBreakdowns.Add((method.MethodName + " (Your Parameters)", null));
                }

                // One date filter serves all breakdown panels of this indicator, and it rebuilds
                // the whole container on Apply or Reset.
                if (allMethodBreakdowns.Count > 0)
                {
                    var breakdownContainer = new StackPanel();
                    foreach (var (label, trades) in allMethodBreakdowns)
                    {
                        breakdownContainer.Children.Add(CreateBreakdownPanel(label, trades));
                    }

                    var allMethodsFilter = CreateDateFilterPanel(allMethodBreakdowns, breakdownContainer);
                    contentPanel.Children.Add(allMethodsFilter);
                    contentPanel.Children.Add(breakdownContainer);
                }

                // Separator between indicator groups
                var sep = new Border
                {
                    BorderBrush = Themed("BorderBrush"),
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Margin = new Thickness(0, 15, 0, 0)
                };
                contentPanel.Children.Add(sep);
            }

            scrollViewer.Content = contentPanel;
            Grid.SetRow(scrollViewer, 1);
            mainGrid.Children.Add(scrollViewer);

            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 20, 10)
            };

            var okButton = new Button
            {
                Content = "OK",
                Width = 80,
                Height = 30,
                Margin = new Thickness(10, 0, 0, 0)
            };
            // OK only closes the window; the dialog applies nothing on its own.
            okButton.Click += (s, e) => window.Close();
            buttonPanel.Children.Add(okButton);

            Grid.SetRow(buttonPanel, 2);
            mainGrid.Children.Add(buttonPanel);

            window.Content = mainGrid;

            return window;
        }
        /// <summary>
        /// Buckets result rows by indicator and then by method. The indicator name comes from a
        /// leading bracketed tag, or else from the text before the first underscore; rows that
        /// yield no name are skipped. Rows with source "Optimized" fill the best-fit side and every
        /// other source fills the user side. A later row for the same indicator, method and side
        /// replaces the earlier one. Groups come out in the dictionary's enumeration order.
        /// </summary>
        private static List<IndicatorAnalysisGroup> RestructureResultsByIndicator(List<(string Source, string Result, List<Trade> Trades)> allResults)
        {
            var indicatorGroups = new Dictionary<string, IndicatorAnalysisGroup>();

            foreach (var source in allResults)
            {
                // Extract indicator name
                string indicatorName;
                if (source.Result.StartsWith("["))
                {
                    int endBracket = source.Result.IndexOf(']');
                    // endBracket is -1 when there is no ']' and 1 for "[]". Both cases skip the
                    // row instead of producing an invalid or empty name.
                    if (endBracket <= 1) continue;
                    indicatorName = source.Result.Substring(1, endBracket - 1);
                }
                else
                {
                    int firstUnderscore = source.Result.IndexOf('_');
                    // An underscore at position 0 would give an empty name, and -1 means there is
                    // no underscore, so both rows are dropped.
                    if (firstUnderscore <= 0) continue;
                    indicatorName = source.Result.Substring(0, firstUnderscore);
                }

                if (!indicatorGroups.ContainsKey(indicatorName))
                {
                    indicatorGroups[indicatorName] = new IndicatorAnalysisGroup
                    {
                        IndicatorName = indicatorName
                    };
                }

                var group = indicatorGroups[indicatorName];

                // Parse result line for method, parameters and SQN
                var resultInfo = ParseResultLine(source.Result);

                // Create or find the method entry
                var methodEntry = group.AnalysisMethods.FirstOrDefault(m => m.MethodName == resultInfo.Method);
                // Methods are matched by their parsed name, so two rows that both parse to
                // "Unknown" share one entry.
                if (methodEntry == null)
                {
                    methodEntry = new AnalysisMethodComparison
                    {
                        MethodName = resultInfo.Method
                    };
                    group.AnalysisMethods.Add(methodEntry);
                }

                // Set the appropriate result
                if (source.Source == "Optimized")
                {
                    methodEntry.AlgoSetupParameters = resultInfo.Parameters;
                    methodEntry.AlgoSetupSQN = resultInfo.SQN;
                    methodEntry.AlgoSetupSQNValue = resultInfo.SQNValue;
                    methodEntry.AlgoSetupResult = source;
                }
                else // User-Input
                {
                    methodEntry.UserSQN = resultInfo.SQN;
                    methodEntry.UserSQNValue = resultInfo.SQNValue;
                    methodEntry.UserResult = source;
                    // Only the tunable parameters of the indicator are shown when they are known.
                    if (string.IsNullOrEmpty(group.UserInputParameters))
                    {
                        // UserInputParameters is set only from the group's first user-input row.
                        // Segments whose name before '=' is not tunable are dropped, while
                        // segments with no '=' (or '=' first) are kept. Example: "Period=14,
                        // Source=Close" with tunables {Period} becomes "Period=14". If nothing
                        // survives the filter, the full string is used.
                        if (_tunableNamesMap.TryGetValue(indicatorName, out var tunableNames) && tunableNames.Count > 0)
                        {
                            var filtered = resultInfo.Parameters
                                .Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries)
                                .Where(p => { int eq = p.IndexOf('='); return eq <= 0 || tunableNames.Contains(p.Substring(0, eq).Trim()); });
                            var filteredStr = string.Join(", ", filtered);
                            group.UserInputParameters = string.IsNullOrEmpty(filteredStr) ? resultInfo.Parameters : filteredStr;
                        }
                        else
                        {
                            group.UserInputParameters = resultInfo.Parameters;
                        }
                    }
                }
            }

            return indicatorGroups.Values.ToList();
        }

        /// <summary>
        /// A named tuple boxes as ValueTuple&lt;string, string, List&lt;Trade&gt;&gt;, so the Tag
        /// set in CreateResultsWindow matches this pattern; any other Tag is ignored. The source
        /// decides whether the label reads as best fit or as user input.
        /// </summary>
        private static void ChartButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is ValueTuple<string, string, List<Trade>> tag)
            {
                var (source, result, trades) = tag;
                var resultInfo = ParseResultLine(result);

                string fullResultString = source == "Optimized" ? $"Best Fit: {resultInfo.Method} ({resultInfo.Indicator})" : $"Your Input: {resultInfo.Method} ({resultInfo.Indicator})";

                ShowSetupChart(resultInfo, fullResultString, trades);
            }
        }

        /// <summary>
        /// Opens the window with Show rather than ShowDialog, so this call returns at once. The
        /// window has a 120 px summary band, the scatter chart and a Close button.
        /// </summary>
        private static void ShowSetupChart(
            (string Method, string Indicator, string Parameters, string SQN, double SQNValue) resultInfo,
            string fullResultString,
            List<Trade> trades)
        {
            var chartWindow = new Window
            {
                Title = $"Setup Display - {resultInfo.Method} ({resultInfo.Indicator})",
                Width = 900,
                Height = 650,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.CanResize
            };

            var chartGrid = new Grid();
            chartGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(120) });
            chartGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            chartGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(50) });

            // The totals count only trades that have a P/L; see CalculateTradeStatistics.
            var stats = CalculateTradeStatistics(trades);

            var infoPanel = new StackPanel { Background = Themed("PanelBackgroundBrush"), Margin = new Thickness(0, 0, 0, 5) };
            var setupTitle = new TextBlock
            {
                Text = $"Setup: {resultInfo.Method} ({resultInfo.Indicator})",
                FontSize = 20,
                FontWeight = FontWeights.SemiBold,
                Foreground = Themed("AccentBlueBrush"),
                Margin = new Thickness(15, 8, 0, 0)
            };
            var parametersText = new TextBlock
            {
                Text = $"Parameters: {resultInfo.Parameters} | SQN: {resultInfo.SQN}",
                FontSize = 12,
                Foreground = Themed("SecondaryTextBrush"),
                Margin = new Thickness(15, 5, 0, 5)
            };

            var tradeStatsText = new TextBlock
            {
                Text = $"Trades: {stats.TotalTrades} (Net P/L: {stats.TotalPL:F2}) | " +
                       $"Profitable: {stats.ProfitableTrades} (Net P/L: {stats.ProfitablePL:F2}) | " +
                       $"Losing: {stats.LosingTrades} (Net P/L: {stats.LosingPL:F2})",
                FontSize = 12,
                Foreground = Themed("AccentBrush"),
                Margin = new Thickness(15, 0, 0, 8),
                TextWrapping = TextWrapping.Wrap
            };

            infoPanel.Children.Add(setupTitle);
            infoPanel.Children.Add(parametersText);
            infoPanel.Children.Add(tradeStatsText);

            Grid.SetRow(infoPanel, 0);
            chartGrid.Children.Add(infoPanel);

            var chartBorder = CreateScatterChart(resultInfo, trades);
            Grid.SetRow(chartBorder, 1);
            chartGrid.Children.Add(chartBorder);

            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 20, 10)
            };

            var closeButton = new Button
            {
                Content = "Close",
                Width = 80,
                Height = 30,
                Margin = new Thickness(10, 0, 0, 0)
            };
            closeButton.Click += (s, e) => chartWindow.Close();
            buttonPanel.Children.Add(closeButton);

            Grid.SetRow(buttonPanel, 2);
            chartGrid.Children.Add(buttonPanel);

            chartWindow.Content = chartGrid;
            chartWindow.Show();
        }

        /// <summary>
        /// Counts and sums P/L over trades whose ProfitLoss has a value. A zero P/L counts toward
        /// the total but toward neither the profitable nor the losing side. Example: P/L values 10,
        /// -4, 0 and one null give 3 trades totalling 6.00, 1 profitable at 10.00 and 1 losing at
        /// -4.00. A null list throws, since it is enumerated directly.
        /// </summary>
        private static (int TotalTrades, double TotalPL, int ProfitableTrades, double ProfitablePL, int LosingTrades, double LosingPL) CalculateTradeStatistics(List<Trade> trades)
        {
            var validTrades = trades.Where(t => t.ProfitLoss.HasValue).ToList();

            int totalTrades = validTrades.Count;
            double totalPL = validTrades.Sum(t => t.ProfitLoss.Value);

            var profitableTrades = validTrades.Where(t => t.ProfitLoss.Value > 0).ToList();
            int profitableCount = profitableTrades.Count;
            double profitablePL = profitableTrades.Sum(t => t.ProfitLoss.Value);

            var losingTrades = validTrades.Where(t => t.ProfitLoss.Value < 0).ToList();
            int losingCount = losingTrades.Count;
            double losingPL = losingTrades.Sum(t => t.ProfitLoss.Value);

            return (totalTrades, totalPL, profitableCount, profitablePL, losingCount, losingPL);
        }
        /// <summary>
        /// Pairs the filter panel with a callback that the caller assigns after creation. The click
        /// handlers read OnFilter when clicked, so the later assignment takes effect, and clicks
        /// made before it do nothing.
        /// </summary>
        private class SimDateFilter
        {
            public Border Panel { get; set; }
            public Action<List<Trade>> OnFilter { get; set; }
        }

        /// <summary>
        /// Date filter panel for single-simulation reports.
        /// On filter: calls getAll to get full trade list, filters by date, rebuilds via callback.
        /// </summary>
        private static SimDateFilter CreateSimDateFilterPanel(
            List<Trade> allTrades,
            Func<List<Trade>> getAll)
        {
            // The handlers capture this holder instead of a callback value, which lets the caller
            // wire OnFilter afterwards.
            var result = new SimDateFilter();
            var panel = new Border
            {
                Background = Themed("MainBackgroundBrush"),
                BorderBrush = Themed("BorderBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(10, 10, 10, 2),
                Padding = new Thickness(10, 6, 10, 6)
            };

            var innerStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            innerStack.Children.Add(new TextBlock
            {
                Text = "Date Range:",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            });

            var dpFrom = new DatePicker { Width = 120, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0) };
            innerStack.Children.Add(dpFrom);
            innerStack.Children.Add(new TextBlock { Text = "to", FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(3, 0, 5, 0) });
            var dpTo = new DatePicker { Width = 120, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
            innerStack.Children.Add(dpTo);

            var applyBtn = new Button
            {
                Content = "Apply", Width = 55, Height = 24, FontSize = 11,
                Margin = new Thickness(0, 0, 5, 0),
                Background = Themed("AccentBrush"), Foreground = Themed("AccentForegroundBrush"), FontWeight = FontWeights.SemiBold
            };
            innerStack.Children.Add(applyBtn);

            var resetBtn = new Button { Content = "Reset", Width = 55, Height = 24, FontSize = 11 };
            innerStack.Children.Add(resetBtn);

            // Filtering starts from getAll() each time, not from the last filtered list, so the
            // range can be both narrowed and widened. Dates are compared by calendar day and both
            // ends are inclusive; an unset end is open. Example: From 3 Mar with To unset keeps
            // every trade entered on or after 3 Mar, at any time of day.
            applyBtn.Click += (s, e) =>
            {
                var from = dpFrom.SelectedDate;
                var to = dpTo.SelectedDate;
                var all = getAll();
                List<Trade> filtered = all;
                if (from.HasValue || to.HasValue)
                {
                    filtered = all.Where(t =>
                    {
                        var d = t.EntryTime.Date;
                        if (from.HasValue && d < from.Value.Date) return false;
                        if (to.HasValue && d > to.Value.Date) return false;
                        return true;
                    }).ToList();
                }
                result.OnFilter?.Invoke(filtered);
            };

            // Reset clears both pickers and passes back the full list, the same as Apply with no
            // dates set.
            resetBtn.Click += (s, e) =>
            {
                dpFrom.SelectedDate = null;
                dpTo.SelectedDate = null;
                result.OnFilter?.Invoke(getAll());
            };

            panel.Child = innerStack;
            result.Panel = panel;
            return result;
        }

        /// <summary>
        /// Builds the date-range bar for a list of labelled trade lists. Apply and Reset each
        /// rebuild every breakdown panel in breakdownContainer from scratch, in list order, so the
        /// container must hold only panels made from breakdownMethods. When a signals grid is
        /// passed, it is refilled as well.
        /// </summary>
        private static Border CreateDateFilterPanel(
            List<(string Label, List<Trade> Trades)> breakdownMethods,
            StackPanel breakdownContainer,
            DataGrid signalsDataGrid = null)
        {
            var panel = new Border
            {
                Background = Themed("MainBackgroundBrush"),
                BorderBrush = Themed("BorderBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(10, 10, 10, 2),
                Padding = new Thickness(10, 6, 10, 6)
            };

            var innerStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            innerStack.Children.Add(new TextBlock
            {
                Text = "Date Range:",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            });

            var dpFrom = new DatePicker { Width = 120, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0) };
            innerStack.Children.Add(dpFrom);

            innerStack.Children.Add(new TextBlock { Text = "to", FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(3, 0, 5, 0) });

            var dpTo = new DatePicker { Width = 120, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
            innerStack.Children.Add(dpTo);

            var applyBtn = new Button
            {
                Content = "Apply", Width = 55, Height = 24, FontSize = 11,
                Margin = new Thickness(0, 0, 5, 0),
                Background = Themed("AccentBrush"), Foreground = Themed("AccentForegroundBrush"), FontWeight = FontWeights.SemiBold
            };

            var resetBtn = new Button
            {
                Content = "Reset", Width = 55, Height = 24, FontSize = 11
            };

            applyBtn.Click += (s, e) =>
            {
                var from = dpFrom.SelectedDate;
                var to = dpTo.SelectedDate;

                // The old panels are removed first, then each label is rebuilt from its own
                // filtered trades.
                breakdownContainer.Children.Clear();

                List<Trade> lastFiltered = null;
                foreach (var (label, trades) in breakdownMethods)
                {
                    var filtered = trades;
                    // With neither date set, the original list, possibly null, is passed through
                    // unchanged; a null list is drawn as the placeholder panel.
                    if (from.HasValue || to.HasValue)
                    {
                        filtered = trades.Where(t =>
                        {
                            var d = t.EntryTime.Date;
                            if (from.HasValue && d < from.Value.Date) return false;
                            if (to.HasValue && d > to.Value.Date) return false;
                            return true;
                        }).ToList();
                    }
                    breakdownContainer.Children.Add(CreateBreakdownPanel(label, filtered));
                    lastFiltered = filtered;
                }

                // The signals grid receives the list of the last entry handled by the loop.
                if (signalsDataGrid != null && lastFiltered != null)
                {
                    signalsDataGrid.ItemsSource = BuildSignalRows(lastFiltered);
                }
            };

            resetBtn.Click += (s, e) =>
            {
                dpFrom.SelectedDate = null;
                dpTo.SelectedDate = null;

                breakdownContainer.Children.Clear();
                foreach (var (label, trades) in breakdownMethods)
                {
                    breakdownContainer.Children.Add(CreateBreakdownPanel(label, trades));
                }

                // Reset fills the signals grid from the first entry's full list.
                if (signalsDataGrid != null && breakdownMethods.Count > 0)
                {
                    signalsDataGrid.ItemsSource = BuildSignalRows(breakdownMethods[0].Trades);
                }
            };

            innerStack.Children.Add(applyBtn);
            innerStack.Children.Add(resetBtn);
            panel.Child = innerStack;

            return panel;
        }

        /// <summary>
        /// Draws one trade breakdown box: a title with the count of distinct trading days, then
        /// All, Long and Short rows. Each row shows count, SQN, win rate, average trade, profit
        /// factor and net P/L from TradeFilter.CalculateBreakdown. A null or empty list gets a
        /// placeholder box with the label and a hint, so callers can pass methods that produced
        /// nothing.
        /// </summary>
        private static Border CreateBreakdownPanel(string methodName, List<Trade> trades)
        {
            if (trades == null || trades.Count == 0)
            {
                var emptyPanel = new Border
                {
                    Background = Themed("MainBackgroundBrush"),
                    BorderBrush = Themed("BorderBrush"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(4),
                    Margin = new Thickness(10, 5, 10, 10),
                    Padding = new Thickness(12, 8, 12, 8)
                };
                var sp = new StackPanel();
                sp.Children.Add(new TextBlock
                {
                    Text = "Trade Breakdown: " + methodName,
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Themed("PrimaryTextBrush"),
                    Margin = new Thickness(0, 0, 0, 4)
                });
                sp.Children.Add(new TextBlock
                {
                    Text = "Run AlgoSetup to populate",
                    FontSize = 11,
                    FontStyle = FontStyles.Italic,
                    Foreground = Themed("MutedTextBrush")
                });
                emptyPanel.Child = sp;
                return emptyPanel;
            }

            var breakdown = TradeFilter.CalculateBreakdown(trades);

            var panel = new Border
            {
                Background = Themed("MainBackgroundBrush"),
                BorderBrush = Themed("BorderBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(10, 5, 10, 10),
                Padding = new Thickness(12, 8, 12, 8)
            };

            var stack = new StackPanel();

            // Count unique trading days from trade entry/exit times
            int tradingDays = trades
                .Where(t => t.ExitTime.HasValue)
                .SelectMany(t => new[] { t.EntryTime.Date, t.ExitTime.Value.Date })
                .Distinct()
                .Count();

            // Trading days count each distinct calendar date that is the entry or exit date of a
            // closed trade; open trades add nothing. Example: one trade from Monday to Tuesday and
            // another from Tuesday to Wednesday give 3 days.
            stack.Children.Add(new TextBlock
            {
                Text = $"Trade Breakdown: {methodName} — {tradingDays} trading days",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = Themed("PrimaryTextBrush"),
                Margin = new Thickness(0, 0, 0, 6)
            });

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) }); // label/classification
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(65) }); // Trades
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) }); // SQN
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(65) }); // Win%
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) }); // Avg
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(65) }); // PF
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) }); // Net P/L

            // Header row
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The header of column 0 is empty because that column holds the row label. The label
            // is left-aligned and the numbers right-aligned.
            string[] headers = { "", "Trades", "SQN", "Win %", "Avg Trade", "PF", "Net P/L" };
            for (int i = 0; i < headers.Length; i++)
            {
                var t = new TextBlock
                {
                    Text = headers[i],
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 11,
                    Margin = new Thickness(4, 2, 4, 2),
                    HorizontalAlignment = i == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right,
                    Foreground = Themed("SecondaryTextBrush")
                };
                Grid.SetRow(t, 0);
                Grid.SetColumn(t, i);
                grid.Children.Add(t);
            }

            // Each row pairs a label with its stats and the brush for the label text: neutral for
            // All, bullish for Long, bearish for Short.
            var rows = new[]
            {
                ("All",  breakdown.All,  Themed("PrimaryTextBrush")),
                ("Long",  breakdown.Long,  Themed("BullishGreen")),
                ("Short", breakdown.Short, Themed("BearishRed"))
            };

            for (int ri = 0; ri < rows.Length; ri++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                int row = ri + 1;
                var (label, stats, color) = rows[ri];

                AddBreakdownCell(grid, row, 0, label, HorizontalAlignment.Left, color, bold: true);
                AddBreakdownCell(grid, row, 1, stats.TradeCount.ToString(), HorizontalAlignment.Right);
                // SQN is printed even with zero trades, while the other figures show "-" when the
                // row has no trades. Profit factor also shows "-" when it is infinite.
                AddBreakdownCell(grid, row, 2, stats.SQN.ToString("F2"), HorizontalAlignment.Right, new SolidColorBrush(GetSQNColor(stats.SQN)));
                AddBreakdownCell(grid, row, 3, stats.TradeCount > 0 ? $"{stats.WinPct:F1}%" : "-", HorizontalAlignment.Right);
                AddBreakdownCell(grid, row, 4, stats.TradeCount > 0 ? $"{stats.AvgTrade:F2}" : "-", HorizontalAlignment.Right);
                AddBreakdownCell(grid, row, 5, stats.TradeCount > 0 && !double.IsInfinity(stats.ProfitFactor) ? $"{stats.ProfitFactor:F2}" : "-", HorizontalAlignment.Right);
                // A net P/L of exactly zero is colored as bullish.
                AddBreakdownCell(grid, row, 6, stats.TradeCount > 0 ? $"{stats.NetPL:F2}" : "-", HorizontalAlignment.Right,
                    stats.NetPL >= 0 ? Themed("BullishGreen") : Themed("BearishRed"));
            }

            stack.Children.Add(grid);
            panel.Child = stack;
            return panel;
        }

        /// <summary>
        /// Adds one text cell. The foreground defaults to the primary text brush, and bold applies
        /// SemiBold for the row labels.
        /// </summary>
        private static void AddBreakdownCell(Grid grid, int row, int col, string text, HorizontalAlignment align, Brush foreground = null, bool bold = false)
        {
            var cell = new TextBlock
            {
                Text = text,
                FontSize = 11,
                Margin = new Thickness(4, 2, 4, 2),
                HorizontalAlignment = align,
                Foreground = foreground ?? Themed("PrimaryTextBrush")
            };
            if (bold) cell.FontWeight = FontWeights.SemiBold;
            Grid.SetRow(cell, row);
            Grid.SetColumn(cell, col);
            grid.Children.Add(cell);
        }

        /// <summary>
        /// Converts a list of trades into signal rows for the DataGrid,
        /// showing entry/exit prices, reasons, bars, and P/L.
        /// </summary>
        private static List<SignalRow> BuildSignalRows(List<Trade> trades)
        {
            // A null list gives an empty row list, so a bound grid simply shows nothing.
            if (trades == null)
                return new List<SignalRow>();

            var rows = new List<SignalRow>();
            int num = 0;
            // Rows are numbered from 1 in entry-time order, whatever the input order. An open
            // trade shows "Open" and "-" for its exit, and a trade without P/L shows "-" while
            // PLValue becomes 0. The month abbreviation follows the current culture.
            foreach (var t in trades.OrderBy(t => t.EntryTime))
            {
                num++;
                var pl = t.ProfitLoss ?? 0;
                rows.Add(new SignalRow
                {
                    No = num,
                    Direction = t.PositionType == PositionType.Long ? "Long" : "Short",
                    EntryTime = t.EntryTime.ToString("dd-MMM-yy HH:mm"),
                    EntryPrice = t.EntryPrice.ToString("F2"),
                    ExitTime = t.ExitTime?.ToString("dd-MMM-yy HH:mm") ?? "Open",
                    ExitPrice = t.ExitPrice?.ToString("F2") ?? "-",
                    PL = t.ProfitLoss.HasValue ? pl.ToString("F2") : "-",
                    PLValue = pl,
                    Bars = t.HoldingBars?.ToString() ?? "-",
                    EntryReason = t.EntryReason ?? "",
                    ExitReason = t.ExitReason ?? ""
                });
            }
            return rows;
        }

        /// <summary>
        /// Creates a DataGrid pre-populated with signal rows for the given trades.
        /// </summary>
        private static DataGrid CreateSignalsDataGrid(List<Trade> trades)
        {
            // Columns are defined by hand and bound to SignalRow properties by name, so renaming a
            // property means changing the matching binding string. PLValue has no column.
            var dg = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                BorderThickness = new Thickness(1),
                FontSize = 11,
                CanUserSortColumns = true,
                SelectionMode = DataGridSelectionMode.Single,
                Margin = new Thickness(4)
            };

            dg.Columns.Add(new DataGridTextColumn { Header = "#", Binding = new System.Windows.Data.Binding("No"), Width = 40 });
            dg.Columns.Add(new DataGridTextColumn { Header = "Direction", Binding = new System.Windows.Data.Binding("Direction"), Width = 60 });
            dg.Columns.Add(new DataGridTextColumn { Header = "Entry Time", Binding = new System.Windows.Data.Binding("EntryTime"), Width = 120 });
            dg.Columns.Add(new DataGridTextColumn { Header = "Entry Price", Binding = new System.Windows.Data.Binding("EntryPrice"), Width = 80 });
            dg.Columns.Add(new DataGridTextColumn { Header = "Exit Time", Binding = new System.Windows.Data.Binding("ExitTime"), Width = 120 });
            dg.Columns.Add(new DataGridTextColumn { Header = "Exit Price", Binding = new System.Windows.Data.Binding("ExitPrice"), Width = 80 });
            dg.Columns.Add(new DataGridTextColumn { Header = "P/L", Binding = new System.Windows.Data.Binding("PL"), Width = 80 });
            dg.Columns.Add(new DataGridTextColumn { Header = "Bars", Binding = new System.Windows.Data.Binding("Bars"), Width = 50 });
            dg.Columns.Add(new DataGridTextColumn { Header = "Entry Reason", Binding = new System.Windows.Data.Binding("EntryReason"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            dg.Columns.Add(new DataGridTextColumn { Header = "Exit Reason", Binding = new System.Windows.Data.Binding("ExitReason"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });

            dg.ItemsSource = BuildSignalRows(trades);

            return dg;
        }

        /// <summary>
        /// Display row for the signals grid: every shown value is preformatted text, plus PLValue
        /// as the raw number.
        /// </summary>
        private class SignalRow
        {
            public int No { get; set; }
            public string Direction { get; set; }
            public string EntryTime { get; set; }
            public string EntryPrice { get; set; }
            public string ExitTime { get; set; }
            public string ExitPrice { get; set; }
            public string PL { get; set; }
            public double PLValue { get; set; }
            public string Bars { get; set; }
            public string EntryReason { get; set; }
            public string ExitReason { get; set; }
        }

        /// <summary>
        /// Plots each closed trade as a point at its exit date (x) and P/L (y) on a fixed 800 by
        /// 450 canvas. The 60/20/20/40 px margins leave a 720 by 390 plot area. Longs are circles
        /// and shorts triangles, filled bullish for P/L of at least 0 and bearish below. Hovering
        /// shows a detail box and enlarges the point. When there is nothing to plot, a text panel
        /// with the setup's parameters and SQN takes the chart's place.
        /// </summary>
        private static Border CreateScatterChart(
            (string Method, string Indicator, string Parameters, string SQN, double SQNValue) resultInfo,
            List<Trade> trades)
        {
            var chartBorder = new Border
            {
                Background = Themed("MainBackgroundBrush"),
                BorderBrush = Themed("BorderBrush"),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(10)
            };

            // Only trades with a P/L, an entry time and an exit time survive, sorted by exit time.
            var chartData = ConvertTradesToChartData(trades);

            // An empty result, for example when every trade is still open, shows the text panel
            // instead of a chart.
            if (chartData == null || chartData.Count == 0)
            {
                var noTradesPanel = new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = Themed("MainBackgroundBrush")
                };

                var noTradesMessage = new TextBlock
                {
                    Text = "Setup: " + resultInfo.Method,
                    FontSize = 16,
                    FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 20, 0, 10)
                };

                var noTradesSubMessage = new TextBlock
                {
                    Text = "No trades generated by this setup",
                    FontSize = 14,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Foreground = Themed("MutedTextBrush"),
                    Margin = new Thickness(0, 0, 0, 20)
                };

                var setupInfoText = new TextBlock
                {
                    Text = $"Parameters: {resultInfo.Parameters}\nSQN: {resultInfo.SQN}",
                    FontSize = 12,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Foreground = Themed("MutedTextBrush"),
                    TextAlignment = TextAlignment.Center
                };

                noTradesPanel.Children.Add(noTradesMessage);
                noTradesPanel.Children.Add(noTradesSubMessage);
                noTradesPanel.Children.Add(setupInfoText);

                chartBorder.Child = noTradesPanel;
                return chartBorder;
            }

            // Positions come from the fixed sizes below, so the plot does not rescale when the
            // window is resized.
            var chart = new Canvas { Background = Themed("MainBackgroundBrush") };

            double chartWidth = 800;
            double chartHeight = 450;
            double marginLeft = 60;
            double marginRight = 20;
            double marginTop = 20;
            double marginBottom = 40;
            double plotWidth = chartWidth - marginLeft - marginRight;
            double plotHeight = chartHeight - marginTop - marginBottom;

            // The date and P/L extremes come from the plottable points only, so open trades do not
            // stretch the axes.
            DateTime minDate = chartData.Min(d => d.exitDate);
            DateTime maxDate = chartData.Max(d => d.exitDate);
            double minGainLoss = chartData.Min(d => d.gainLoss);
            double maxGainLoss = chartData.Max(d => d.gainLoss);

            // The P/L range is padded by 10% on each side so points do not sit on the frame.
            // Example: P/L from -50 to 150 (range 200) gives an axis from -70 to 170. When every
            // P/L is equal the padding is zero, so the check below widens the axis by 1 each way.
            // For example, all values of 25 give an axis from 24 to 26, which keeps the y mapping
            // from dividing by zero.
            double gainLossRange = maxGainLoss - minGainLoss;
            minGainLoss = minGainLoss - gainLossRange * 0.1;
            maxGainLoss = maxGainLoss + gainLossRange * 0.1;
            if (maxGainLoss == minGainLoss)
            {
                minGainLoss -= 1;
                maxGainLoss += 1;
            }
            // Zero when every exit has the same timestamp; the x mapping then centers every point.
            double totalDays = (maxDate - minDate).TotalDays;

            // One hover box is shared by all points and moved to whichever point the mouse enters.
            var hoverInfo = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(230, 40, 40, 40)),
                BorderBrush = Brushes.White,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 4, 8, 4),
                Visibility = Visibility.Hidden
            };
            var hoverText = new TextBlock
            {
                Foreground = Themed("AccentForegroundBrush"),
                FontSize = 11,
                FontWeight = FontWeights.Normal
            };
            hoverInfo.Child = hoverText;
            chart.Children.Add(hoverInfo);

            // Axes and labels use the padded range, so the tick labels match the plotted
            // positions.
            DrawAxes(chart, marginLeft, marginTop, plotWidth, plotHeight);
            DrawAxisLabels(chart, marginLeft, marginTop, plotWidth, plotHeight, minDate, maxDate, minGainLoss, maxGainLoss);

            for (int i = 0; i < chartData.Count; i++)
            {
                var data = chartData[i];

                // x is the exit date's fraction of the date span times the plot width. y is
                // inverted because canvas y grows downward: the padded minimum lands on the x axis
                // and the maximum at the top. Example: on a -70 to 170 axis, a P/L of 50 sits at
                // 20 + 390 - (120/240)·390 = 215 px.
                double x = marginLeft + (totalDays > 0 ? (data.exitDate - minDate).TotalDays / totalDays : 0.5) * plotWidth;
                double y = marginTop + plotHeight - (data.gainLoss - minGainLoss) / (maxGainLoss - minGainLoss) * plotHeight;

                // Each point is shifted by -2 to +2 px on both axes so trades with the same exit
                // and P/L do not hide each other. Seeding with the index keeps the offsets the
                // same each time the chart is built.
                var random = new Random(i);
                x += random.Next(-2, 3);
                y += random.Next(-2, 3);

                UIElement shape;
                // Any position type other than Long is drawn as the short triangle.
                if (data.type == PositionType.Long)
                {
                    var longCircle = new Ellipse
                    {
                        Width = 6,
                        Height = 6,
                        Fill = data.gainLoss >= 0 ? Themed("BullishGreen") : Themed("BearishRed"),
                        Stroke = Themed("PrimaryTextBrush"),
                        StrokeThickness = 1,
                        Tag = data
                    };
                    shape = longCircle;
                }
                else
                {
                    var shortTriangle = new System.Windows.Shapes.Polygon
                    {
                        Points = new PointCollection
                            {
                                new Point(0, 6),
                                new Point(3, 0),
                                new Point(6, 6)
                            },
                        Fill = data.gainLoss >= 0 ? Themed("BullishGreen") : Themed("BearishRed"),
                        Stroke = Themed("PrimaryTextBrush"),
                        StrokeThickness = 1,
                        Tag = data
                    };
                    shape = shortTriangle;
                }

                // Shapes are 6 px wide, so shifting by 3 centers them on (x, y).
                Canvas.SetLeft(shape, x - 3);
                Canvas.SetTop(shape, y - 3);

                // Reads the point's data back from its Tag and places the hover box about 40 px
                // left of and 50 px above the point's center. x is clamped between 5 and 680
                // (chart width minus 120), and the box moves 15 px below the point when it would
                // start above 5 px. Example: a point centered at x = 700 gives a box at x = 660.
                // The point then grows from 6 to 8 px around the same center.
                shape.MouseEnter += (s, e) =>
                {
                    // Tag holds the boxed tuple; casting to the nullable tuple and falling back to
                    // default covers a Tag of another type.
                    var tData = (((FrameworkElement)s)?.Tag as (DateTime entryDate, DateTime exitDate, double gainLoss, PositionType type)?) ?? default;
                    var ell = s as Shape;
                    if (ell == null) return;

                    hoverText.Text = $"Entry: {tData.entryDate:yyyy-MM-dd HH:mm}\n" +
                                     $"Exit: {tData.exitDate:yyyy-MM-dd HH:mm}\n" +
                                     $"Duration: {(tData.exitDate - tData.entryDate).Days} days\n" +
                                     $"Direction: {(tData.type == PositionType.Long ? "+1 (Long)" : "-1 (Short)")}\n" +
                                     $"Gain/Loss: {tData.gainLoss:F2}";

                    // Left plus 3 recovers the center while the point is 6 px wide; the enlarged 8
                    // px point is then placed at center minus 4.
                    double hoverX = Canvas.GetLeft(ell) + 3;
                    double hoverY = Canvas.GetTop(ell) + 3;

                    double safeX = Math.Max(5, Math.Min(hoverX - 40, chartWidth - 120));
                    double safeY = hoverY - 50;

                    if (safeY < 5)
                    {
                        safeY = hoverY + 15;
                    }

                    Canvas.SetLeft(hoverInfo, safeX);
                    Canvas.SetTop(hoverInfo, safeY);
                    hoverInfo.Visibility = Visibility.Visible;

                    ell.Width = 8;
                    ell.Height = 8;
                    Canvas.SetLeft(ell, hoverX - 4);
                    Canvas.SetTop(ell, hoverY - 4);
                };

                shape.MouseLeave += (s, e) =>
                {
                    var ell = s as Shape;
                    hoverInfo.Visibility = Visibility.Hidden;

                    // Reverses the enter step: the center is left plus 4 for the enlarged point,
                    // and the 6 px point goes back to center minus 3.
                    double centerX = Canvas.GetLeft(ell) + 4;
                    double centerY = Canvas.GetTop(ell) + 4;
                    ell.Width = 6;
                    ell.Height = 6;
                    Canvas.SetLeft(ell, centerX - 3);
                    Canvas.SetTop(ell, centerY - 3);
                };

                chart.Children.Add(shape);
            }

            var titleText = new TextBlock
            {
                Text = $"Gain/Loss per Setup: {resultInfo.Method}",
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            // Centers the title by assuming it is about 300 px wide on the 800 px canvas, which
            // puts its left edge at 250.
            Canvas.SetLeft(titleText, (chartWidth - 300) / 2);
            Canvas.SetTop(titleText, 5);
            chart.Children.Add(titleText);

            chartBorder.Child = chart;
            return chartBorder;
        }


        /// <summary>
        /// Turns trades into plot points, dropping any trade without a P/L, without an exit time,
        /// or with a default entry time, and orders the points by exit time.
        /// </summary>
        private static List<(DateTime entryDate, DateTime exitDate, double gainLoss, PositionType type)> ConvertTradesToChartData(List<Trade> trades)
        {
            return trades
                .Where(t => t.ProfitLoss.HasValue && t.EntryTime != default(DateTime) && t.ExitTime.HasValue)
                .Select(t => (t.EntryTime, t.ExitTime.Value, t.ProfitLoss.Value, t.PositionType))
                .OrderBy(d => d.Item2)
                .ToList();
        }

        /// <summary>
        /// Draws the y axis down the left edge and the x axis along the bottom of the plot area,
        /// both 2 px thick in the primary text brush.
        /// </summary>
        private static void DrawAxes(Canvas canvas, double marginLeft, double marginTop, double plotWidth, double plotHeight)
        {
            var yAxis = new Line
            {
                X1 = marginLeft,
                Y1 = marginTop,
                X2 = marginLeft,
                Y2 = marginTop + plotHeight,
                Stroke = Themed("PrimaryTextBrush"),
                StrokeThickness = 2
            };
            canvas.Children.Add(yAxis);

            var xAxis = new Line
            {
                X1 = marginLeft,
                Y1 = marginTop + plotHeight,
                X2 = marginLeft + plotWidth,
                Y2 = marginTop + plotHeight,
                Stroke = Themed("PrimaryTextBrush"),
                StrokeThickness = 2
            };
            canvas.Children.Add(xAxis);
        }

        /// <summary>
        /// Places six P/L labels at fifths of the padded range and five date labels at quarters of
        /// the date span. Example: an axis from -70 to 170 gives -70.0, -22.0, 26.0, 74.0, 122.0
        /// and 170.0. When every exit falls on one date, all five date labels show that date.
        /// </summary>
        private static void DrawAxisLabels(Canvas canvas, double marginLeft, double marginTop, double plotWidth, double plotHeight, DateTime minDate, DateTime maxDate, double minGainLoss, double maxGainLoss)
        {
            for (int i = 0; i <= 5; i++)
            {
                double yValue = minGainLoss + (maxGainLoss - minGainLoss) * i / 5;
                double yPos = marginTop + plotHeight - (i / 5.0) * plotHeight;

                var label = new TextBlock
                {
                    Text = yValue.ToString("F1"),
                    FontSize = 10,
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                Canvas.SetLeft(label, marginLeft - 35);
                Canvas.SetTop(label, yPos - 6);
                canvas.Children.Add(label);
            }

            for (int i = 0; i <= 4; i++)
            {
                // Dates step by a quarter of the span in fractional days, so a label can fall at
                // any time of day; only month and day are shown.
                var date = minDate.AddDays((maxDate - minDate).TotalDays * i / 4);
                double xPos = marginLeft + (i / 4.0) * plotWidth;

                var label = new TextBlock
                {
                    Text = date.ToString("MM/dd"),
                    FontSize = 10,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                Canvas.SetLeft(label, xPos - 20);
                Canvas.SetTop(label, marginTop + plotHeight + 10);
                canvas.Children.Add(label);
            }

            var yAxisLabel = new TextBlock
            {
                Text = "Gain/Loss",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold
            };
            Canvas.SetLeft(yAxisLabel, 10);
            Canvas.SetTop(yAxisLabel, marginTop + plotHeight / 2);
            canvas.Children.Add(yAxisLabel);

            var xAxisLabel = new TextBlock
            {
                Text = "Exit Date",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold
            };
            Canvas.SetLeft(xAxisLabel, marginLeft + plotWidth / 2 - 15);
            Canvas.SetTop(xAxisLabel, marginTop + plotHeight + 25);
            canvas.Children.Add(xAxisLabel);
        }

        /// <summary>
        /// Builds 25 random points with exit dates within the last 60 days and gains in [-100,
        /// 100), sorted by date. Each call differs because Random is created without a seed.
        /// </summary>
        private static List<(DateTime exitDate, double gainLoss)> GenerateSampleChartData()
        {
            var sampleData = new List<(DateTime exitDate, double gainLoss)>();
            var random = new Random();
            var baseDate = DateTime.Now.AddDays(-60);

            for (int i = 0; i < 25; i++)
            {
                var exitDate = baseDate.AddDays(random.Next(0, 60));
                var gainLoss = (random.NextDouble() - 0.5) * 200;
                sampleData.Add((exitDate, gainLoss));
            }

            return sampleData.OrderBy(d => d.exitDate).ToList();
        }

        /// <summary>
        /// Groups raw result rows by the text before the first underscore. Rows with no underscore,
        /// or with one at position 0, go under "Other", which also takes in any indicator named
        /// exactly Other.
        /// </summary>
        private static List<(string BaseIndicator, List<(string Source, string Result, List<Trade> Trades)> Results)> GroupResultsByIndicatorAndType(List<(string Source, string Result, List<Trade> Trades)> allResults)
        {
            var groupedByIndicator = new Dictionary<string, List<(string Source, string Result, List<Trade> Trades)>>();

            foreach (var item in allResults)
            {
                int firstUnderscore = item.Result.IndexOf('_');
                if (firstUnderscore > 0)
                {
                    string indicatorName = item.Result.Substring(0, firstUnderscore);

                    if (!groupedByIndicator.ContainsKey(indicatorName))
                    {
                        groupedByIndicator[indicatorName] = new List<(string, string, List<Trade>)>();
                    }

                    groupedByIndicator[indicatorName].Add(item);
                }
                else
                {
                    if (!groupedByIndicator.ContainsKey("Other"))
                        groupedByIndicator["Other"] = new List<(string, string, List<Trade>)>();

                    groupedByIndicator["Other"].Add(item);
                }
            }

            return groupedByIndicator.Select(g => (g.Key, g.Value)).ToList();
        }

        /// <summary>
        /// Same grouping as GroupResultsByIndicatorAndType, applied to result-and-trades pairs that
        /// have no source.
        /// </summary>
        private static List<(string IndicatorName, List<(string Result, List<Trade> Trades)> Results)> GroupResultsByIndicator(
            List<(string Result, List<Trade> Trades)> resultsWithTrades)
        {
            var groupedByIndicator = new Dictionary<string, List<(string Result, List<Trade> Trades)>>();

            foreach (var item in resultsWithTrades)
            {
                // Extract indicator name from the result string
                int firstUnderscore = item.Result.IndexOf('_');
                if (firstUnderscore > 0)
                {
                    string indicatorName = item.Result.Substring(0, firstUnderscore);

                    if (!groupedByIndicator.ContainsKey(indicatorName))
                    {
                        groupedByIndicator[indicatorName] = new List<(string, List<Trade>)>();
                    }

                    groupedByIndicator[indicatorName].Add(item);
                }
                else
                {
                    // If no underscore found, put in "Other" category
                    if (!groupedByIndicator.ContainsKey("Other"))
                        groupedByIndicator["Other"] = new List<(string, List<Trade>)>();

                    groupedByIndicator["Other"].Add(item);
                }
            }

            return groupedByIndicator.Select(g => (g.Key, g.Value)).ToList();
        }
        /// <summary>
        /// Splits a result line into method, indicator, parameter text, SQN text and SQN value;
        /// each part keeps its default when its markers are not found. The method lies between the
        /// first underscore and the first '(', and the indicator inside the first '(' and the first
        /// ')'. The parameters run from after the first " ? " to the last " (SQN". Example:
        /// "RSI_OBOS(RSI) ? Period=14 (SQN 1.25)" gives OBOS, RSI, "Period=14", "1.2500" and 1.25.
        /// </summary>
        private static (string Method, string Indicator, string Parameters, string SQN, double SQNValue) ParseResultLine(string result)
        {
            if (string.IsNullOrEmpty(result))
                return ("Unknown", "Unknown", "", "N/A", 0.0);

            string method = "Unknown";
            int firstUnderscore = result.IndexOf('_');
            if (firstUnderscore > 0)
            {
                int endParenIndex = result.IndexOf('(');
                if (endParenIndex > firstUnderscore)
                {
                    method = result.Substring(firstUnderscore + 1, endParenIndex - firstUnderscore - 1);
                }
            }

            string indicator = "Unknown";
            int firstParen = result.IndexOf('(');
            int secondParen = result.IndexOf(')');
            if (firstParen >= 0 && secondParen > firstParen)
            {
                indicator = result.Substring(firstParen + 1, secondParen - firstParen - 1);
            }

            // IndexOf returns -1 when the marker is absent, which makes the start 2. Requiring
            // more than 3 rejects that case and also a marker at position 0.
            int parametersStart = result.IndexOf(" ? ") + 3;
            int parametersEnd = result.LastIndexOf(" (SQN");
            string parameters = "";
            if (parametersStart > 3 && parametersEnd > parametersStart)
            {
                parameters = result.Substring(parametersStart, parametersEnd - parametersStart);
            }

            double sqnValue = 0.0;
            string sqn = "N/A";
            // Likewise an absent "(SQN" gives 4, which the greater-than-5 test rejects. The number
            // runs up to the last ')' and is parsed with the current culture. If parsing fails,
            // the text stays "N/A" and the value 0; a parsed value is shown with four decimals.
            int sqnStart = result.LastIndexOf("(SQN") + 5;
            if (sqnStart > 5 && sqnStart < result.Length)
            {
                int sqnEnd = result.LastIndexOf(")");
                if (sqnEnd > sqnStart && double.TryParse(result.Substring(sqnStart, sqnEnd - sqnStart), out sqnValue))
                {
                    sqn = sqnValue.ToString("F4");
                }
            }

            return (method, indicator, parameters, sqn, sqnValue);
        }

        /// <summary>
        /// Fills tb with the parameter string and adds a red warning glyph after any integer value
        /// that equals its tuning range's Min or Max; the tooltip suggests widening that range.
        /// When the indicator has no ranges, the text is set plainly. Example: with Period searched
        /// over 5–30, "Period=30, Level=70" shows as "Period=30 ⚠, Level=70".
        /// </summary>
        private static void BuildBestFitParamsWithWarnings(TextBlock tb, string parametersString, string indicatorName)
        {
            if (!_tuningRangesMap.TryGetValue(indicatorName, out var ranges) || ranges.Count == 0)
            {
                tb.Text = parametersString;
                return;
            }

            // Range names must be unique, because ToDictionary throws on a duplicate name.
            var rangeMap = ranges.ToDictionary(r => r.Name, r => r);

            var segments = (parametersString ?? "").Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries);
            bool first = true;
            foreach (var segment in segments)
            {
                // The ", " separators are added back between segments because splitting removed
                // them. A segment without '=' is written as it is.
                if (!first) tb.Inlines.Add(new Run(", "));
                first = false;

                int eq = segment.IndexOf('=');
                if (eq <= 0)
                {
                    tb.Inlines.Add(new Run(segment));
                    continue;
                }

                string pName = segment.Substring(0, eq).Trim();
                string pVal = segment.Substring(eq + 1).Trim();

                tb.Inlines.Add(new Run(segment));

                if (int.TryParse(pVal, out int v) && rangeMap.TryGetValue(pName, out var meta))
                {
                    if (v == meta.Min || v == meta.Max)
                    {
                        var warn = new TextBlock
                        {
                            Text = " ⚠",
                            Foreground = Themed("BearishRed"),
                            FontWeight = FontWeights.Bold,
                            ToolTip = $"{pName} is at the edge of its search range ({meta.Min}–{meta.Max}). Consider extending the range for a more reliable result."
                        };
                        tb.Inlines.Add(new InlineUIContainer(warn));
                    }
                }
            }
        }

        /// <summary>
        /// Maps SQN to a color band: bearish up to 0.5, a fixed non-themed color above 0.5 up to
        /// 1.0, bullish above 1.0 up to 1.7, and the accent color above 1.7. Example: 1.2 is
        /// bullish, and exactly 1.0 falls in the second band.
        /// </summary>
        private static System.Windows.Media.Color GetSQNColor(double sqn)
        {
            if (sqn <= 0.5) return ThemedColor("BearishRed");
            if (sqn <= 1.0) return System.Windows.Media.Color.FromRgb(180, 100, 0);
            if (sqn <= 1.7) return ThemedColor("BullishGreen");
            return ThemedColor("AccentBrush");
        }

        #region Explanation popup handling

        /// <summary>
        /// Explanations keyed by exact method name; only methods listed here get an info button in
        /// the results table.
        /// </summary>
        private static readonly Dictionary<string, AnalysisMethodExplanation> _methodExplanations = new()
        {
            ["Midline"] = new AnalysisMethodExplanation
            {
                WhatItDoes = "Watches when the indicator crosses through a middle threshold line, catching the shift between positive and negative momentum.",
                BuyRule = "When indicator crosses above the midline level — momentum is shifting upward",
                SellRule = "When indicator crosses below the midline level — momentum is shifting downward",
                ParameterDescriptions = new Dictionary<string, string>
                {
                    { "Period", "How many bars to calculate the indicator (smaller = more sensitive, more signals)" },
                    { "MidlineLevel", "The crossover threshold (e.g., 0 for CMO, 50 for RSI)" }
                },
                StrategyType = "Trend Following — catches momentum shifts"
            },
            ["OBOS"] = new AnalysisMethodExplanation
            {
                WhatItDoes = "Looks for extreme price moves where the market has gone too far in one direction and is likely to snap back. Like a rubber band stretched too far.",
                BuyRule = "When indicator crosses up through the Support level — market is oversold (beaten down too much)",
                SellRule = "When indicator crosses down through the Resistance level — market is overbought (risen too much)",
                ParameterDescriptions = new Dictionary<string, string>
                {
                    { "Period", "How many bars to measure momentum (smaller = more sensitive)" },
                    { "ResistanceLevel", "The \"too high\" threshold — sells when indicator drops back below this" },
                    { "SupportLevel", "The \"too low\" threshold — buys when indicator rises back above this" }
                },
                StrategyType = "Mean Reversion — bets on bounces from extremes"
            },
            ["Direction"] = new AnalysisMethodExplanation
            {
                WhatItDoes = "Follows the trend by detecting when the indicator changes direction. Enters when the indicator reverses slope, not just when it continues moving.",
                BuyRule = "When indicator turns upward (starts rising after falling) — new uptrend beginning",
                SellRule = "When indicator turns downward (starts falling after rising) — new downtrend beginning",
                ParameterDescriptions = new Dictionary<string, string>
                {
                    { "Period", "Lookback length for the indicator (smaller = faster reaction, more signals; larger = smoother, fewer signals)" }
                },
                StrategyType = "Trend Following — rides the trend direction"
            },
            ["IndicatorSupport"] = new AnalysisMethodExplanation
            {
                WhatItDoes = "Detects buy-on-dips patterns where the indicator briefly dips below a support level and then recovers — a temporary weakness that resolves quickly.",
                BuyRule = "When indicator dips below the Level and bounces back above it within one bar",
                SellRule = "Exits after a fixed number of bars (time-based exit, not signal-based)",
                ParameterDescriptions = new Dictionary<string, string>
                {
                    { "Period", "How many bars to calculate the indicator" },
                    { "Level", "The support/dip threshold — triggers when indicator dips below and recovers" },
                    { "ExitBars", "How many bars to hold the position before exiting (e.g., 5 bars)" }
                },
                StrategyType = "Buy On Dips — catches quick recoveries from temporary weakness"
            },
            ["ZeroCrossAdaptive"] = new AnalysisMethodExplanation
            {
                WhatItDoes = "Like Midline, but uses a dynamic threshold calculated from the indicator's own bands instead of a fixed level. The midline automatically adjusts to market conditions.",
                BuyRule = "When indicator crosses above its dynamic midline (average of upper and lower bands)",
                SellRule = "When indicator crosses below its dynamic midline",
                ParameterDescriptions = new Dictionary<string, string>
                {
                    { "Period", "Lookback length for the indicator calculation" }
                },
                StrategyType = "Adaptive Momentum — self-adjusting threshold for changing markets"
            },
            ["OBOSAdaptive"] = new AnalysisMethodExplanation
            {
                WhatItDoes = "Like OBOS, but uses the indicator's own calculated bands as dynamic support and resistance instead of fixed levels. The overbought/oversold zones adjust automatically.",
                BuyRule = "When indicator crosses up through its lower band — oversold relative to its own adaptive range",
                SellRule = "When indicator crosses down through its upper band — overbought relative to its own adaptive range",
                ParameterDescriptions = new Dictionary<string, string>
                {
                    { "Period", "Lookback length for the indicator and band calculations" }
                },
                StrategyType = "Adaptive Mean Reversion — self-adjusting overbought/oversold zones"
            },
            ["Crossover"] = new AnalysisMethodExplanation
            {
                WhatItDoes = "Uses price crossing over or under the indicator line as entry/exit signals, similar to traditional moving average crossovers.",
                BuyRule = "When price crosses above the indicator line — bullish signal",
                SellRule = "When price crosses below the indicator line — bearish signal",
                ParameterDescriptions = new Dictionary<string, string>
                {
                    { "Period", "Length of the indicator calculation (smaller = tighter to price, more signals)" }
                },
                StrategyType = "Trend Following — crossover signals"
            },
        };

        /// <summary>
        /// Tag for the info button, carrying the names the popup needs for its title.
        /// </summary>
        private class ExplanationButtonData
        {
            public string MethodName { get; set; }
            public string IndicatorName { get; set; }
        }

        /// <summary>
        /// Text shown in the explanation popup; StrategyType also selects the badge colors.
        /// </summary>
        private class AnalysisMethodExplanation
        {
            public string WhatItDoes { get; set; }
            public string BuyRule { get; set; }
            public string SellRule { get; set; }
            public Dictionary<string, string> ParameterDescriptions { get; set; }
            public string StrategyType { get; set; }
        }

        /// <summary>
        /// Ignores a click whose sender or Tag is of another type, and any method without an
        /// explanation.
        /// </summary>
        private static void InfoButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not ExplanationButtonData data) return;
            if (_methodExplanations.TryGetValue(data.MethodName, out var explanation))
                ShowExplanationPopup(data.IndicatorName, data.MethodName, explanation);
        }

        /// <summary>
        /// Opens a non-modal window that sizes to its content up to 550 px high. It has a title
        /// band, a scrolling body with the badge, description, buy and sell rules and parameter
        /// notes, and a Close button.
        /// </summary>
        private static void ShowExplanationPopup(string indicatorName, string methodName,
            AnalysisMethodExplanation explanation)
        {
            var popup = new Window
            {
                Title = $"{indicatorName} — {methodName} Analysis",
                Width = 440,
                SizeToContent = SizeToContent.Height,
                MaxHeight = 550,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize
            };

            var popupGrid = new Grid();
            popupGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(50) });       // Title
            popupGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // Content
            popupGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(45) });       // OK button

            // Title bar
            var titleBorder = new Border
            {
                Background = Themed("AccentBrush"),
                Padding = new Thickness(15, 10, 15, 10)
            };
            titleBorder.Child = new TextBlock
            {
                Text = $"{indicatorName} — {methodName}",
                FontSize = 18,
                FontWeight = FontWeights.SemiBold,
                Foreground = Themed("AccentForegroundBrush"),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(titleBorder, 0);
            popupGrid.Children.Add(titleBorder);

            // Content
            var scrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(18, 12, 18, 12)
            };

            var contentPanel = new StackPanel();

            // Strategy type badge
            var badge = new Border
            {
                Background = new SolidColorBrush(explanation.StrategyType.Contains("Mean Reversion") || explanation.StrategyType.Contains("Dips")
                    ? Color.FromRgb(230, 240, 255)
                    : Color.FromRgb(230, 255, 235)),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(8, 4, 8, 4),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 14)
            };
            // Strategy types containing "Mean Reversion" or "Dips" get one fixed color pair for
            // the badge background and text, and all others get another. These colors do not
            // follow the theme.
            badge.Child = new TextBlock
            {
                Text = explanation.StrategyType,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(
                    explanation.StrategyType.Contains("Mean Reversion") || explanation.StrategyType.Contains("Dips")
                        ? Color.FromRgb(40, 60, 140)
                        : Color.FromRgb(20, 100, 40))
            };
            contentPanel.Children.Add(badge);

            // What it does
            AddExplanationSection(contentPanel, "What it does", explanation.WhatItDoes);

            // Buy / Sell rules
            var rulesPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
            rulesPanel.Children.Add(new TextBlock
            {
                Text = "When it trades", FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = Themed("AccentBrush"),
                Margin = new Thickness(0, 0, 0, 4)
            });
            rulesPanel.Children.Add(new TextBlock
            {
                Text = $"▲  Buy:  {explanation.BuyRule}",
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(4, 2, 0, 4),
                Foreground = Themed("BullishGreen")
            });
            rulesPanel.Children.Add(new TextBlock
            {
                Text = $"▼  Sell:  {explanation.SellRule}",
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(4, 2, 0, 2),
                Foreground = Themed("BearishRed")
            });
            contentPanel.Children.Add(rulesPanel);

            // Parameters
            if (explanation.ParameterDescriptions?.Count > 0)
            {
                // The parameter section appears only when there are descriptions. A null
                // dictionary makes the count test false, so the section is skipped.
                var paramPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
                paramPanel.Children.Add(new TextBlock
                {
                    Text = "Parameters explained", FontSize = 13, FontWeight = FontWeights.SemiBold,
                    Foreground = Themed("AccentBrush"),
                    Margin = new Thickness(0, 0, 0, 4)
                });
                foreach (var param in explanation.ParameterDescriptions)
                {
                    var paramText = new TextBlock
                    {
                        FontSize = 12,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(8, 2, 0, 4)
                    };
                    // The name in SemiBold and its description in the secondary color share one
                    // wrapping line.
                    paramText.Inlines.Add(new Run(param.Key + ": ") { FontWeight = FontWeights.SemiBold });
                    paramText.Inlines.Add(new Run(param.Value) { Foreground = Themed("SecondaryTextBrush") });
                    paramPanel.Children.Add(paramText);
                }
                contentPanel.Children.Add(paramPanel);
            }

            scrollViewer.Content = contentPanel;
            Grid.SetRow(scrollViewer, 1);
            popupGrid.Children.Add(scrollViewer);

            // OK button row
            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 15, 0)
            };
            var closeBtn = new Button
            {
                Content = "Close",
                Width = 70,
                Height = 28
            };
            closeBtn.Click += (s, ev) => popup.Close();
            buttonPanel.Children.Add(closeBtn);
            Grid.SetRow(buttonPanel, 2);
            popupGrid.Children.Add(buttonPanel);

            popup.Content = popupGrid;
            popup.Show();
        }

        /// <summary>
        /// Adds a titled paragraph block with the shared 14 px bottom spacing.
        /// </summary>
        private static void AddExplanationSection(StackPanel parent, string header, string body)
        {
            var sectionPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
            sectionPanel.Children.Add(new TextBlock
            {
                Text = header,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = Themed("AccentBrush"),
                Margin = new Thickness(0, 0, 0, 4)
            });
            sectionPanel.Children.Add(new TextBlock
            {
                Text = body,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Themed("SecondaryTextBrush"),
                LineHeight = 18
            });
            parent.Children.Add(sectionPanel);
        }

        #endregion

        /// <summary>
        /// Tag for Arm buttons; Parameters holds the "name=value, ..." text that ArmButton_Click
        /// parses.
        /// </summary>
        private class ArmButtonData
        {
            public string IndicatorName { get; set; }
            public string MethodName { get; set; }
            public string Parameters { get; set; }
            public double SQNValue { get; set; }
        }

        /// <summary>
        /// Parses the parameter text, opens the modal arm dialog for the source chart, and arms the
        /// chart only when the dialog returns true with a config. Each comma-separated pair must
        /// split on '=' into exactly two parts with an integer value, or it is skipped. Example:
        /// "Period=14, Level=30.5" yields only Period = 14.
        /// </summary>
        private static void ArmButton_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            var data = btn?.Tag as ArmButtonData;
            if (data == null || _sourceChart == null)
            {
                MessageBox.Show("Cannot arm — chart reference not available.", "Arm Error",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            try
            {
                var paramDict = new Dictionary<string, int>();
                if (!string.IsNullOrEmpty(data.Parameters))
                {
                    foreach (var pair in data.Parameters.Split(',', StringSplitOptions.RemoveEmptyEntries))
                    {
                        var kv = pair.Trim().Split('=');
                        if (kv.Length == 2 && int.TryParse(kv[1].Trim(), out int v))
                            paramDict[kv[0].Trim()] = v;
                    }
                }

                var dialog = new BrivaNex.SignalAlerts.Views.ArmSignalDialog(
                    data.IndicatorName, data.MethodName, paramDict, data.SQNValue,
                    _sourceChart.ChartId, _sourceChart.CurrentSymbol,
                    _sourceChart.CompressionInterval, _sourceChart.CurrentSource);
                // The owner is the window that holds the clicked button, so the dialog stays tied
                // to that report window.
                dialog.Owner = Window.GetWindow(btn);
                dialog.ShowDialog();

                if (dialog.DialogResult == true && dialog.Config != null)
                {
                    // Persist overlay flag on the config before passing to engine/store
                    bool isOverlay = _sourceChart.appliedOverlays?.Any(o =>
                        string.Equals(o.OverlayName, data.IndicatorName, StringComparison.OrdinalIgnoreCase)) == true;
                    // The overlay check compares names case-insensitively with the chart's applied
                    // overlays; a null overlay list counts as not an overlay.
                    dialog.Config.IsOverlay = isOverlay;

                    // Overlays armed with the Direction method get a dedicated Direction rule.
                    if (isOverlay && dialog.Config.MethodName == "Direction")
                        dialog.Config.Rule = new BrivaNex.AlgoSetup.Methods.DirectionMethod("Direction", true, true, true);

                    // Fetches 50 historical values of the configured plots and arms the chart
                    // under its id with them. Only the clicked button then switches to the armed
                    // look.
                    var hist = SignalMonitorManager.GetHistoricalValues(
                        _sourceChart, data.IndicatorName, dialog.Config.PrimaryPlot, dialog.Config.SecondaryPlot, 50);
                    SignalMonitorManager.Instance.ArmChart(_sourceChart.ChartId, dialog.Config, hist);
                    btn.Content    = "● Armed";
                    btn.Background = Themed("BullishGreen");
                }
            }
            catch (Exception ex)
            {
                // Any failure in parsing, the dialog or arming is shown in a message box instead
                // of leaving the click handler.
                MessageBox.Show("Error arming signal: " + ex.Message, "Arm Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Tag for Apply buttons in both the comparison table and the optimisation grid.
        /// </summary>
        private class ApplyButtonData
        {
            public string IndicatorName { get; set; }
            public string PresetKey { get; set; }
            public string RuleName { get; set; }
            public string Parameters { get; set; }
        }

        /// <summary>
        /// Parses the parameter text and writes it to the matching indicator or overlay on the
        /// source chart. Only on success does it record an "Applied" profile and confirm. When no
        /// match is found it shows a warning, and any exception shows an error box.
        /// </summary>
        private static void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            var data = (sender as Button)?.Tag as ApplyButtonData;
            if (data == null || _sourceChart == null)
            {
                MessageBox.Show("Cannot apply parameters - chart reference not available.", "Apply Error",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                var bestParams = ParseParametersString(data.Parameters);
                bool success = ApplyAlgoSetupToIndicator(_sourceChart, data.IndicatorName, bestParams);
                if (success)
                {
                    SaveAppliedPresetProfile(data.IndicatorName, data.PresetKey, data.RuleName, bestParams);
                    MessageBox.Show(
                        $"Parameters applied to {data.IndicatorName}!\n\n{data.Parameters}",
                        "Applied Successfully", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show($"Could not find indicator '{data.IndicatorName}' on the chart.",
                        "Apply Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error applying parameters: {ex.Message}", "Apply Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Parses "name=value" pairs split on commas and keeps only integer values; a repeated name
        /// keeps its last value. An empty or blank string gives an empty dictionary. Example:
        /// "Period=14, Level=x" gives {Period: 14}.
        /// </summary>
        private static Dictionary<string, int> ParseParametersString(string paramString)
        {
            var result = new Dictionary<string, int>();
            if (string.IsNullOrWhiteSpace(paramString)) return result;
            foreach (var pair in paramString.Split(','))
            {
                var kv = pair.Trim().Split('=');
                if (kv.Length == 2)
                {
                    string key = kv[0].Trim();
                    if (int.TryParse(kv[1].Trim(), out int value))
                        result[key] = value;
                }
            }
            return result;
        }

        /// <summary>
        /// Looks first for an indicator with exactly this name, then for an applied overlay. For an
        /// indicator, the new settings start from a copy of its DefaultSettings and only keys
        /// already present are overwritten. For an overlay, they start from a copy of its
        /// UserInputs and every parameter is set, new keys included. Returns false when neither
        /// exists.
        /// </summary>
        private static bool ApplyAlgoSetupToIndicator(ChartWindow chart, string indicatorName,
                                                       Dictionary<string, int> bestParams)
        {
            var currentIndicators = ChartElementManager.Instance.GetIndicatorsForChart(chart);
            var targetIndicator = currentIndicators.FirstOrDefault(i => i.Name == indicatorName);

            if (targetIndicator != null)
            {
                var updatedSettings = new Dictionary<string, object>(targetIndicator.DefaultSettings);
                foreach (var kvp in bestParams)
                    if (updatedSettings.ContainsKey(kvp.Key))
                        updatedSettings[kvp.Key] = kvp.Value;
                chart.RefreshSingleIndicator(targetIndicator.UniqueKey, updatedSettings);
                return true;
            }

            // Overlay names are matched exactly here, unlike the case-insensitive overlay check
            // used when arming.
            var appliedOverlay = chart.appliedOverlays?.FirstOrDefault(o => o.OverlayName == indicatorName);
            if (appliedOverlay != null)
            {
                var updatedInputs = new Dictionary<string, object>(
                    appliedOverlay.UserInputs ?? new Dictionary<string, object>());
                foreach (var kvp in bestParams)
                    updatedInputs[kvp.Key] = kvp.Value;
                chart.RefreshSingleOverlay(appliedOverlay, updatedInputs);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Keeps one "Applied —" profile per indicator. The first profile for the indicator whose
        /// name starts with that prefix is updated and the whole list saved; otherwise a new
        /// profile is added. Any exception is swallowed, so a storage problem does not turn a
        /// successful apply into an error message.
        /// </summary>
        private static void SaveAppliedPresetProfile(string indicatorName, string presetKey,
                                                      string ruleName, Dictionary<string, int> appliedParams)
        {
            try
            {
                var store = new BrivaNex.AlgoSetup.Services.AlgoSetupProfileStore();
                var profiles = store.Load();
                var existing = profiles.FirstOrDefault(p =>
                    p.IndicatorName == indicatorName && p.Name?.StartsWith("Applied —") == true);
                if (existing != null)
                {
                    existing.PresetKey   = presetKey;
                    existing.MethodName  = ruleName;
                    // Copying keeps the stored profile separate from the dictionary the caller
                    // passed.
                    existing.FixedParams = new Dictionary<string, int>(appliedParams);
                    existing.LastUsed    = DateTime.Now;
                    store.Save(profiles);
                }
                else
                {
                    var profile = new BrivaNex.AlgoSetup.Models.AlgoSetupProfile
                    {
                        Name        = $"Applied — {presetKey}",
                        IndicatorName = indicatorName,
                        PresetKey   = presetKey,
                        MethodName  = ruleName,
                        FixedParams = new Dictionary<string, int>(appliedParams),
                        LastUsed    = DateTime.Now
                    };
                    store.AddOrUpdate(profile);
                }
            }
            catch { }
        }

        /// <summary>
        /// Finds the indicator definition, or failing that the overlay definition, and returns the
        /// key of the first preset whose rule names include the method. Without a match, the method
        /// name itself serves as the key.
        /// </summary>
        private static string ResolvePresetKeyFromRuleName(string indicatorName, string ruleName)
        {
            var indDef = IndicatorDefinitions.GetIndicator(indicatorName)
                      ?? IndicatorDefinitions.GetOverlay(indicatorName);
            if (indDef?.SignalMethodPresets != null)
            {
                var preset = indDef.SignalMethodPresets.FirstOrDefault(p =>
                    p.RuleNames != null && p.RuleNames.Contains(ruleName));
                if (preset != null) return preset.PresetKey;
            }
            return ruleName;
        }

        /// <summary>
        /// Simulation report: shows trades, equity curve, and metrics for a single AlgoSetup run.
        /// </summary>
        public static void ShowSimulationResult(
            (string Method, List<Trade> Trades) result,
            string indicatorName,
            SignalMethodPreset preset,
            Dictionary<string, object> userInputs,
            Window owner,
            ChartWindow sourceChart,
            AlgoSetupOptions options)
        {
            // Only the chart and the options are replaced here; the tunable and range maps keep
            // whatever the previous report set.
            _sourceChart = sourceChart;
            _options = options ?? new AlgoSetupOptions();

            // preset and userInputs must not be null. A preset without tunables gives an empty
            // name set and so an empty parameter string. Only inputs named as tunables are shown
            // and passed to Arm.
            var tunableNames = new HashSet<string>(preset.Tunables?.Select(t => t.Name) ?? Enumerable.Empty<string>());
            var paramDict = userInputs
                .Where(kv => tunableNames.Contains(kv.Key))
                .ToDictionary(kv => kv.Key, kv => kv.Value);
            var paramStr = string.Join(", ", paramDict.Select(kv => $"{kv.Key}={kv.Value}"));
            // The first rule name stands for the method in the header and in the Arm data.
            var method = preset.RuleNames?.FirstOrDefault() ?? "Unknown";

            var resultsWindow = new Window
            {
                Title = $"Simulation Report — {indicatorName}",
                Width = 900, Height = 560,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = owner,
                ResizeMode = ResizeMode.CanResize
            };

            var mainGrid = new Grid();
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(80) });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(50) });

            // Header
            var header = new StackPanel { Background = Themed("PanelBackgroundBrush") };
            header.Children.Add(new TextBlock
            {
                Text = $"Simulation Report — {indicatorName}",
                FontSize = 20, FontWeight = FontWeights.SemiBold,
                Foreground = Themed("AccentBlueBrush"),
                Margin = new Thickness(20, 12, 0, 0)
            });
            header.Children.Add(new TextBlock
            {
                Text = $"Method: {preset.StyleHint} ({method})  |  Parameters: {paramStr}",
                FontSize = 12, Foreground = Themed("SecondaryTextBrush"),
                Margin = new Thickness(20, 4, 0, 8)
            });
            if (!_options.IsDefault)
            {
                header.Children.Add(new TextBlock
                {
                    Text = "Mode: " + _options.ModeLabel,
                    FontSize = 11, Foreground = Themed("SecondaryTextBrush"),
                    Margin = new Thickness(20, 0, 0, 6)
                });
            }
            Grid.SetRow(header, 0);
            mainGrid.Children.Add(header);

            // A null trade list becomes an empty one, so the filter and the tabs always receive a
            // list.
            var allTrades = result.Trades ?? new List<Trade>();

            var contentGrid = new Grid();
            contentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            contentGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // Date filter panel
            var simFilter = CreateSimDateFilterPanel(allTrades, () => allTrades);
            // The filter starts from the full list captured here; its callback is wired after the
            // tabs exist.
            Grid.SetRow(simFilter.Panel, 0);
            contentGrid.Children.Add(simFilter.Panel);

            // Tabs
            var tabs = new TabControl { Margin = new Thickness(10, 5, 10, 5) };

            var tradesTab = new TabItem { Header = "Trades" };
            tradesTab.Content = TradeReportHelper.BuildTradesTab(allTrades);
            tabs.Items.Add(tradesTab);

            var equityTab = new TabItem { Header = "Equity Curve" };
            equityTab.Content = TradeReportHelper.BuildEquityCurveTab(allTrades);
            tabs.Items.Add(equityTab);

            var perfTab = new TabItem { Header = "Performance" };
            perfTab.Content = TradeReportHelper.BuildPerformanceTab(allTrades);
            tabs.Items.Add(perfTab);

            // Wire up filter callback to rebuild tabs
            simFilter.OnFilter = (filtered) =>
            {
                // Each filter change rebuilds all three tabs from the filtered list, replacing
                // their content.
                tradesTab.Content = TradeReportHelper.BuildTradesTab(filtered);
                equityTab.Content = TradeReportHelper.BuildEquityCurveTab(filtered);
                perfTab.Content = TradeReportHelper.BuildPerformanceTab(filtered);
            };

            Grid.SetRow(tabs, 1);
            contentGrid.Children.Add(tabs);
            Grid.SetRow(contentGrid, 1);
            mainGrid.Children.Add(contentGrid);

            // Button bar: Arm + OK
            var buttonBar = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 20, 10)
            };
            // The SQN passed to Arm comes from the full, unfiltered trades and is fixed when the
            // window opens; the date filter does not change it.
            var armBtn = new Button
            {
                Content = "Arm",
                Width = 70, Height = 30,
                Margin = new Thickness(0, 0, 10, 0),
                Background = Themed("AccentBrush"),
                Foreground = Themed("AccentForegroundBrush"),
                FontWeight = FontWeights.SemiBold,
                ToolTip = "Arm this configuration as a live signal monitor",
                Tag = new ArmButtonData
                {
                    IndicatorName = indicatorName,
                    MethodName = method,
                    Parameters = paramStr,
                    SQNValue = result.Trades != null ? Metric.Sqn(result.Trades) : 0.0
                }
            };
            armBtn.Click += ArmButton_Click;
            buttonBar.Children.Add(armBtn);

            var okButton = new Button { Content = "OK", Width = 80, Height = 30 };
            okButton.Click += (s, e) => resultsWindow.Close();
            buttonBar.Children.Add(okButton);

            Grid.SetRow(buttonBar, 2);
            mainGrid.Children.Add(buttonBar);

            resultsWindow.Content = mainGrid;
            resultsWindow.ShowDialog();
        }

        /// <summary>
        /// Optimization grid: shows top N results ranked by SQN in a scrollable grid.
        /// </summary>
        public static void ShowOptimisationGrid(
            List<OptimiseResultRow> topResults,
            string indicatorName,
            SignalMethodPreset preset,
            (string Method, List<Trade> Trades) userResult,
            Dictionary<string, object> userInputs,
            Window owner,
            ChartWindow sourceChart,
            AlgoSetupOptions options,
            Dictionary<string, List<MethodParamMeta>> tuningRangesMap)
        {
            // Replaces the chart, the options and the range map. The range map must be set before
            // the rows are built, because the boundary warnings read it.
            _sourceChart = sourceChart;
            _options = options ?? new AlgoSetupOptions();
            _tuningRangesMap = tuningRangesMap ?? new Dictionary<string, List<MethodParamMeta>>();
            // The order of the tunables sets the order of the parameter columns.
            var tunableNames = preset?.Tunables?.Select(t => t.Name).ToList() ?? new List<string>();

            // The total number of combinations is the product over tunables of ((Max - Min) /
            // Step) + 1. A tunable whose Max is below its Min, or whose Step is not positive,
            // counts as 1. Example: Period 5–30 step 5 gives 6 and Level 20–40 step 10 gives 3, so
            // 18. With no preset or no tunables the total stays 0.
            long totalCombos = 0;
            if (preset?.Tunables != null)
            {
                totalCombos = 1;
                foreach (var t in preset.Tunables)
                {
                    long count = (t.Max >= t.Min && t.Step > 0)
                        ? ((t.Max - t.Min) / t.Step) + 1
                        : 1;
                    totalCombos *= count;
                }
            }

            var window = new Window
            {
                Title = $"AlgoSetup Optimisation Results — {indicatorName}",
                Width = 1100, Height = 650,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = owner,
                ResizeMode = ResizeMode.CanResize
            };

            var mainGrid = new Grid();
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(80) });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(50) });

            // Header
            var header = new StackPanel { Background = Themed("PanelBackgroundBrush") };
            var methodStr = preset?.StyleHint ?? "";
            header.Children.Add(new TextBlock
            {
                Text = $"AlgoSetup Optimisation Results — {indicatorName} / {methodStr}",
                FontSize = 20, FontWeight = FontWeights.SemiBold,
                Foreground = Themed("AccentBlueBrush"),
                Margin = new Thickness(20, 12, 0, 0)
            });
            header.Children.Add(new TextBlock
            {
                Text = $"Showing top {topResults.Count} of {totalCombos:N0} combinations by SQN",
                FontSize = 12, Foreground = Themed("SecondaryTextBrush"),
                Margin = new Thickness(20, 4, 0, 8)
            });
            if (!_options.IsDefault)
            {
                header.Children.Add(new TextBlock
                {
                    Text = "Mode: " + _options.ModeLabel,
                    FontSize = 11, Foreground = Themed("SecondaryTextBrush"),
                    Margin = new Thickness(20, 0, 0, 6)
                });
            }
            Grid.SetRow(header, 0);
            mainGrid.Children.Add(header);

            // Results list
            var scrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(10)
            };

            var contentPanel = new StackPanel { Margin = new Thickness(10) };

            // Table header
            var tableGrid = new Grid { Margin = new Thickness(0, 0, 0, 5) };
            // Columns are laid out left to right, with colIdx handing out each index: rank, one
            // per tunable, SQN, win %, average, profit factor, net P/L, Apply, Arm. Example: two
            // tunables put SQN in column 3 and Arm in column 9.
            int colIdx = 0;
            tableGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(45) });
            int rankCol = colIdx++;
            var paramCols = new List<int>();
            foreach (var pName in tunableNames)
            {
                tableGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
                paramCols.Add(colIdx++);
            }
            tableGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
            int sqnCol = colIdx++;
            tableGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(65) });
            int winCol = colIdx++;
            tableGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
            int avgCol = colIdx++;
            tableGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(65) });
            int pfCol = colIdx++;
            tableGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
            int netCol = colIdx++;
            tableGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(55) });
            int applyCol = colIdx++;
            tableGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(55) });
            int armCol = colIdx++;
            tableGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            AddGridCell(tableGrid, 0, rankCol, "Rank", isHeader: true);
            for (int i = 0; i < tunableNames.Count; i++)
            {
                AddGridCell(tableGrid, 0, paramCols[i], tunableNames[i], isHeader: true);
            }
            AddGridCell(tableGrid, 0, sqnCol, "SQN", isHeader: true);
            AddGridCell(tableGrid, 0, winCol, "Win%", isHeader: true);
            AddGridCell(tableGrid, 0, avgCol, "Avg Trade", isHeader: true);
            AddGridCell(tableGrid, 0, pfCol, "PF", isHeader: true);
            AddGridCell(tableGrid, 0, netCol, "Net P/L", isHeader: true);
            AddGridCell(tableGrid, 0, applyCol, "Apply", isHeader: true);
            AddGridCell(tableGrid, 0, armCol, "Arm", isHeader: true);

            // Rows follow the order of topResults; the rank shown is the position plus one.
            for (int i = 0; i < topResults.Count; i++)
            {
                var r = topResults[i];
                int row = i + 1;
                tableGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                // Alternating backgrounds
                if (i % 2 == 1)
                {
                    // The striped background is added before the row's cells, so it is drawn
                    // behind them.
                    var bg = new Border { Background = Themed("MainBackgroundBrush") };
                    Grid.SetRow(bg, row);
                    Grid.SetColumnSpan(bg, tableGrid.ColumnDefinitions.Count);
                    tableGrid.Children.Add(bg);
                }

                AddGridCell(tableGrid, row, rankCol, $"#{i + 1}");

                for (int pi = 0; pi < tunableNames.Count; pi++)
                {
                    var pName = tunableNames[pi];
                    // A parameter absent from the row's Params shows "-" and is never flagged.
                    string pValStr = r.Params.TryGetValue(pName, out int pval2) ? pval2.ToString() : "-";

                    // Check against search bounds
                    string warnSuffix = "";
                    // A value equal to its search Min or Max gets a warning glyph, red text and a
                    // tooltip, matching the comparison table.
                    if (_tuningRangesMap.TryGetValue(indicatorName, out var ranges))
                    {
                        var meta = ranges.FirstOrDefault(rm => rm.Name == pName);
                        if (meta != null && r.Params.TryGetValue(pName, out int val))
                        {
                            if (val == meta.Min || val == meta.Max)
                                warnSuffix = " \u26A0";
                        }
                    }

                    var pCell = new TextBlock
                    {
                        Text = pValStr + warnSuffix,
                        FontSize = 11,
                        Margin = new Thickness(4, 3, 4, 3),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Foreground = warnSuffix != "" ? Themed("BearishRed") : Themed("PrimaryTextBrush"),
                        ToolTip = warnSuffix != "" ? $"{pName} is at the boundary of its search range" : null
                    };
                    Grid.SetRow(pCell, row);
                    Grid.SetColumn(pCell, paramCols[pi]);
                    tableGrid.Children.Add(pCell);
                }

                // Win %, average, profit factor and net P/L are recomputed from the row's trades,
                // while SQN is the value stored on the row.
                var stats = TradeFilter.CalculateBreakdown(r.Trades).All;
                AddGridCellColored(tableGrid, row, sqnCol, $"{r.Sqn:F2}", GetSQNColor(r.Sqn));
                AddGridCell(tableGrid, row, winCol, stats.TradeCount > 0 ? $"{stats.WinPct:F1}%" : "-");
                AddGridCell(tableGrid, row, avgCol, stats.TradeCount > 0 ? $"{stats.AvgTrade:F2}" : "-");
                AddGridCell(tableGrid, row, pfCol, stats.TradeCount > 0 && !double.IsInfinity(stats.ProfitFactor) ? $"{stats.ProfitFactor:F2}" : "-");
                var plColor = stats.NetPL >= 0 ? ThemedColor("BullishGreen") : ThemedColor("BearishRed");
                AddGridCellColored(tableGrid, row, netCol, stats.TradeCount > 0 ? $"{stats.NetPL:F2}" : "-", plColor);

                // Apply + Arm buttons
                var capturedPresetKey = r.PresetKey;
                var capturedRuleName = r.RuleName;
                // The row's parameters are rebuilt as "name=value, ..." text, the form that
                // ParseParametersString and ArmButton_Click read back.
                var capturedParamsStr = string.Join(", ", r.Params.Select(kv => $"{kv.Key}={kv.Value}"));

                var applyBtn = new Button
                {
                    Content = "Apply",
                    Width = 45, Height = 22,
                    FontSize = 10,
                    Margin = new Thickness(3),
                    Background = Themed("BullishGreen"), Foreground = Themed("AccentForegroundBrush"), FontWeight = FontWeights.SemiBold,
                    Tag = new ApplyButtonData
                    {
                        IndicatorName = indicatorName,
                        PresetKey     = capturedPresetKey,
                        RuleName      = capturedRuleName,
                        Parameters    = capturedParamsStr
                    }
                };
                applyBtn.Click += ApplyButton_Click;
                Grid.SetRow(applyBtn, row);
                Grid.SetColumn(applyBtn, applyCol);
                tableGrid.Children.Add(applyBtn);

                var armBtn = new Button
                {
                    Content = "Arm",
                    Width = 45, Height = 22,
                    FontSize = 10,
                    Margin = new Thickness(3),
                    Background = Themed("AccentBrush"), Foreground = Themed("AccentForegroundBrush"), FontWeight = FontWeights.SemiBold,
                    Tag = new ArmButtonData
                    {
                        IndicatorName = indicatorName,
                        MethodName    = r.RuleName,
                        Parameters    = capturedParamsStr,
                        SQNValue      = r.Sqn
                    }
                };
                armBtn.Click += ArmButton_Click;
                Grid.SetRow(armBtn, row);
                Grid.SetColumn(armBtn, armCol);
                tableGrid.Children.Add(armBtn);

                // A for-loop variable is one variable shared by every iteration, so the
                // double-click handler captures a copy made per iteration.
                var capturedIndex = i;
                // A transparent border over the row makes the whole row respond to a double click;
                // a Transparent background, unlike a null one, receives mouse input. Its span of
                // applyCol columns stops just before Apply, so the Apply and Arm buttons stay
                // clickable.
                var overlayBtn = new Border
                {
                    Background = Brushes.Transparent,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = "Double-click for detailed report"
                };
                overlayBtn.MouseLeftButtonDown += (s, ev) =>
                {
                    if (ev.ClickCount == 2)
                    {
                        // A double click that starts on a button is ignored.
                        if (ev.OriginalSource is Button) return;
                        var rowData = topResults[capturedIndex];
                        var paramStr = string.Join(", ", rowData.Params.Select(kv => $"{kv.Key}={kv.Value}"));
                        var title = $"Param Search Detail — #{capturedIndex + 1}";
                        // Opens the detailed report with this window as owner. The trade count in
                        // the subtitle counts only closed trades.
                        TradeReportHelper.ShowTradeReportPopup(title, $"#{capturedIndex + 1}: {rowData.RuleName} — {paramStr} | {rowData.Trades.Count(t => t.ExitTime.HasValue)} trades", rowData.Trades, window);
                    }
                };
                Grid.SetRow(overlayBtn, row);
                Grid.SetColumnSpan(overlayBtn, applyCol);
                tableGrid.Children.Add(overlayBtn);
            }

            contentPanel.Children.Add(tableGrid);

            // User input section
            if (userResult.Trades != null && userResult.Trades.Count > 0)
            {
                // The user's section appears only when their run produced trades, and userInputs
                // must not be null here.
                contentPanel.Children.Add(new Separator { Margin = new Thickness(0, 10, 0, 10) });

                var userParamDict = userInputs
                    .Where(kv => tunableNames.Contains(kv.Key))
                    .ToDictionary(kv => kv.Key, kv => kv.Value);
                var userParStr = string.Join(", ", userParamDict.Select(kv => $"{kv.Key}={kv.Value}"));
                contentPanel.Children.Add(new TextBlock
                {
                    Text = $"Your Current Settings: {userParStr}",
                    FontSize = 14, FontWeight = FontWeights.SemiBold,
                    Foreground = Themed("AccentBrush"),
                    Margin = new Thickness(0, 0, 0, 5)
                });
                // Falls back to "Your Settings" when there is no preset or no rule name.
                var userMethod = preset?.RuleNames?.FirstOrDefault() ?? "Your Settings";
                contentPanel.Children.Add(CreateBreakdownPanel($"{indicatorName} — {userMethod} (Your Parameters)", userResult.Trades));
            }

            scrollViewer.Content = contentPanel;
            Grid.SetRow(scrollViewer, 1);
            mainGrid.Children.Add(scrollViewer);

            // Button bar
            var buttonBar = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 20, 10)
            };
            var closeButton = new Button { Content = "OK", Width = 80, Height = 30 };
            closeButton.Click += (s, e) => window.Close();
            buttonBar.Children.Add(closeButton);

            Grid.SetRow(buttonBar, 2);
            mainGrid.Children.Add(buttonBar);

            window.Content = mainGrid;
            window.ShowDialog();
        }


        // Helper for tables
        private static void AddGridCell(Grid grid, int row, int col, string text, bool isHeader = false)
        {
            // Column 0 (rank) is centered and every other column right-aligned. Header cells use
            // the secondary brush and SemiBold.
            var cell = new TextBlock
            {
                Text = text,
                FontSize = 11,
                Margin = new Thickness(4, 3, 4, 3),
                HorizontalAlignment = col == 0 ? HorizontalAlignment.Center : HorizontalAlignment.Right,
                Foreground = isHeader ? Themed("SecondaryTextBrush") : Themed("PrimaryTextBrush")
            };
            if (isHeader) cell.FontWeight = FontWeights.SemiBold;
            Grid.SetRow(cell, row);
            Grid.SetColumn(cell, col);
            grid.Children.Add(cell);
        }

        /// <summary>
        /// Like AddGridCell but with a fixed color, used for SQN and net P/L; the cell is
        /// right-aligned.
        /// </summary>
        private static void AddGridCellColored(Grid grid, int row, int col, string text, System.Windows.Media.Color color)
        {
            var cell = new TextBlock
            {
                Text = text,
                FontSize = 11,
                Margin = new Thickness(4, 3, 4, 3),
                HorizontalAlignment = HorizontalAlignment.Right,
                Foreground = new SolidColorBrush(color)
            };
            Grid.SetRow(cell, row);
            Grid.SetColumn(cell, col);
            grid.Children.Add(cell);
        }

        /// <summary>
        /// One indicator's section in the comparison dialog: the user's settings line and one entry
        /// per analysis method.
        /// </summary>
        public class IndicatorAnalysisGroup
        {
            public string IndicatorName { get; set; }
            public string UserInputParameters { get; set; }
            public List<AnalysisMethodComparison> AnalysisMethods { get; set; } = new List<AnalysisMethodComparison>();
        }

        /// <summary>
        /// Both sides of one method: the best-fit fields come from an "Optimized" row and the user
        /// fields from a row of any other source. A side with no row keeps its defaults (null text,
        /// 0 SQN and a default tuple), which disables its Chart button.
        /// </summary>
        public class AnalysisMethodComparison
        {
            public string MethodName { get; set; }
            public string AlgoSetupParameters { get; set; }
            public string AlgoSetupSQN { get; set; }
            public double AlgoSetupSQNValue { get; set; }
            public string UserSQN { get; set; }
            public double UserSQNValue { get; set; }
            public (string Source, string Result, List<Trade> Trades) AlgoSetupResult { get; set; }
            public (string Source, string Result, List<Trade> Trades) UserResult { get; set; }
        }
    }
}
