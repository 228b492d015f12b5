/*
 * Shows optimization results in a WPF window with tabs: a read-only grid bound to the caller's
 * DataTable, plus a robustness tab when both valid results and parameter ranges are supplied. The
 * robustness analysis runs on a background task at the first mouse press on that tab, and its
 * output becomes a summary, a grid of actionable parameter sets sorted by score, and row colors. A
 * context-menu item on the main grid takes the selected row and passes its non-metric column
 * values to a caller-supplied callback. The callback relies on _mainResultsGrid and _resultsTable,
 * which are set while the window is constructed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using RobustnessAnalyzer = BrivaNex.Backtest.RobustnessAnalyzer;

namespace BrivaNex.Backtest
{
    public partial class OptimizationResultsWindow : Window
    {
        private readonly List<RobustnessAnalyzer.RobustnessResult> _robustnessResults;
        /// <summary>
        /// Receives the parameter name/value map chosen from the main grid; when null, the transfer
        /// command only shows a warning.
        /// </summary>
        private readonly Action<Dictionary<string, object>> _onParametersTransfer;
        /// <summary>
        /// Assigned by CreateMainResultsContent and read by TransferToStrategy_Click to find the
        /// selected row.
        /// </summary>
        private DataGrid _mainResultsGrid;
        /// <summary>
        /// Its column list, not the grid's visible columns, decides which values from a selected
        /// row are considered for transfer.
        /// </summary>
        private readonly DataTable _resultsTable;

        /// <summary>Resolve a theme brush, falling back gracefully in a
        /// non-WPF (class library) context. Returns a Brush for use in both
        /// Background and Foreground properties.</summary>
        private static Brush Themed(string key)
        {
            // Tries the requested key first, then PrimaryTextBrush, then Gray. With no running
            // Application both lookups give null, so Gray is returned.
            return (Brush)(Application.Current?.TryFindResource(key) as Brush
                        ?? Application.Current?.TryFindResource("PrimaryTextBrush") as Brush
                        ?? Brushes.Gray);
        }

        public OptimizationResultsWindow(
                DataTable table,
                List<(Dictionary<string, double> parameters, BacktestResult result)> validResults = null,
                Dictionary<string, (double min, double max, double step)> ranges = null,
                Action<Dictionary<string, object>> onParametersTransfer = null)
        {
            // Content is assigned the tab control at the end of the constructor, so any content
            // InitializeComponent set is replaced.
            InitializeComponent();
            _resultsTable = table;
            _onParametersTransfer = onParametersTransfer;

            // Create tab control
            var tabControl = new TabControl();

            // Tab 1: Main optimization results
            var mainTab = new TabItem
            {
                Header = "?? Optimization Results",
                Content = CreateMainResultsContent(table)
            };
            tabControl.Items.Add(mainTab);

            // Tab 2: Robustness Analysis (calculated on demand)
            if (validResults?.Any() == true && ranges != null)
            {
                // Built only when there is at least one valid result and ranges is non-null;
                // otherwise the window has just the main tab.
                var robustnessTab = new TabItem
                {
                    Header = "?? Robustness Analysis",
                    Content = new TextBlock
                    {
                        Text = "Click here to calculate robustness analysis...",
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        FontSize = 14
                    }
                };

                // Captured by the PreviewMouseDown handler below. It is set only after the background
                // analysis returns, and once set, later clicks keep the finished content.
                bool robustnessCalculated = false;

                // Lazy calculation - calculate only when tab is clicked
                robustnessTab.PreviewMouseDown += async (s, e) =>
                {
                    if (!robustnessCalculated)
                    {
                        // Show calculating message
                        robustnessTab.Content = new TextBlock
                        {
                            Text = "Calculating robustness... Please wait.",
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center
                        };

                        // PERFORMANCE FIX: Run expensive robustness calculation on background thread
                        // to prevent UI freezing with large datasets
                        var analysisResults = await System.Threading.Tasks.Task.Run(() =>
                        {
                            // Runs on a thread-pool thread using the captured validResults and
                            // ranges; only the returned list is used afterwards, and it is passed
                            // to the UI-building code.
                            var analyzer = new RobustnessAnalyzer(validResults, ranges);
                            return analyzer.AnalyzeRobustness();
                        });

                        // Update UI on main thread
                        robustnessTab.Content = CreateRobustnessContent(analysisResults);
                        robustnessCalculated = true;
                    }
                };

                tabControl.Items.Add(robustnessTab);
            }

            Content = tabControl;
        }

        private UIElement CreateMainResultsContent(DataTable table)
        {
            // AutoGenerateColumns creates one column per DataTable column from the view. Single
            // full-row selection guarantees SelectedItem is at most one DataRowView, which the
            // transfer handler expects.
            var grid = new DataGrid
            {
                Name = "ResultsGrid",
                AutoGenerateColumns = true,  // Let it generate all columns automatically
                IsReadOnly = true,
                ItemsSource = table.DefaultView,
                SelectionMode = DataGridSelectionMode.Single,  // Single row selection
                SelectionUnit = DataGridSelectionUnit.FullRow
            };

            // Store reference for transfer functionality
            _mainResultsGrid = grid;

            // Add context menu
            var contextMenu = new ContextMenu();
            var transferMenuItem = new MenuItem
            {
                Header = "?? Apply Parameters to Strategy"
            };
            // The menu item has no selection of its own; the handler reads whatever row is
            // selected in _mainResultsGrid when it is clicked.
            transferMenuItem.Click += (s, e) => TransferToStrategy_Click(s, e);
            contextMenu.Items.Add(transferMenuItem);
            grid.ContextMenu = contextMenu;

            // Don't show RobustnessCategory column
            grid.AutoGeneratingColumn += (sender, e) =>
            {
                // Numeric formatting runs first, then RobustnessCategory is hidden. The column
                // stays in the table, and the transfer code also skips it by name.
                ResultsGrid_AutoGeneratingColumn(sender, e);
                if (e.PropertyName == "RobustnessCategory")
                {
                    e.Column.Visibility = Visibility.Collapsed;
                }
            };

            return grid;
        }

        /// <summary>
        /// Builds the robustness tab as a scrolling stack: heading, fixed criteria text, summary
        /// counts with a verdict colored by whether anything is actionable, the results grid, and
        /// an interpretation note.
        /// </summary>
        private UIElement CreateRobustnessContent(List<RobustnessAnalyzer.RobustnessResult> robustnessResults)
        {
            var panel = new StackPanel { Margin = new Thickness(10) };

            // Header
            panel.Children.Add(new TextBlock
            {
                Text = "?? ROBUSTNESS ANALYSIS - STRICT STANDARDS",
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 15),
                Foreground = Themed("AccentBrush")
            });

            // Standards Info Box
            var standardsText = new TextBlock
            {
                Text = "Standards Applied (Non-adjustable):\n" +
                       "� Robustness Score = 75 (parameter stability)\n" +
                       "� Profitable (Total Profit > 0)\n" +
                       "� Statistical significance (= 20 trades)\n" +
                       "� Decent risk-reward (Profit Factor = 1.3)\n" +
                       "� Reasonable drawdown profile",
                Background = Themed("PanelBackgroundBrush"),
                Padding = new Thickness(10),
                Margin = new Thickness(0, 0, 0, 15),
                FontFamily = new System.Windows.Media.FontFamily("Consolas")
            };
            panel.Children.Add(standardsText);

            // Summary Stats
            var totalCount = robustnessResults.Count;
            // The three categories split every result: promising means not actionable, with a
            // score of at least 50 and positive profit, and poor is the remainder. With 40
            // results, 3 actionable and 10 promising, poor is 27.
            var actionableCount = robustnessResults.Count(r => r.IsActionable);
            var promisingCount = robustnessResults.Count(r => !r.IsActionable && r.RobustnessScore >= 50 && r.BacktestResult.TotalProfit > 0);
            var poorCount = totalCount - actionableCount - promisingCount;

            var summaryText = new TextBlock
            {
                FontSize = 14,
                Margin = new Thickness(0, 0, 0, 15)
            };

            string summaryReport = "RESULTS SUMMARY:\n\n";
            // Both branches print the same count text; only the leading marker differs.
            if (actionableCount > 0)
                summaryReport += $"? ACTIONABLE: {actionableCount} of {totalCount} combinations meet all criteria\n";
            else
                summaryReport += $"? ACTIONABLE: 0 of {totalCount} combinations meet all criteria\n";

            summaryReport += $"??  PROMISING: {promisingCount} combinations show potential but need refinement\n";
            summaryReport += $"?? POOR: {poorCount} combinations likely overoptimized or inadequate\n\n";

            // The warning path uses a bold red brush, and the recommendation path a green one, so
            // the verdict color follows actionableCount alone.
            if (actionableCount == 0)
            {
                summaryReport += "?? WARNING: No parameters meet robustness standards.\n" +
                               "Consider revising strategy logic or parameter ranges.";
                summaryText.Foreground = Themed("BearishRed");
                summaryText.FontWeight = FontWeights.Bold;
            }
            else
            {
                summaryReport += $"?? RECOMMENDATION: Focus on the {actionableCount} actionable parameter sets.";
                summaryText.Foreground = Themed("BullishGreen");
            }

            summaryText.Text = summaryReport;
            panel.Children.Add(summaryText);

            // Robustness Results Table
            var robustnessTable = CreateRobustnessDataTable(robustnessResults);
            // The grid receives only actionable rows, while the summary above counts every result.
            var robustnessGrid = new DataGrid
            {
                ItemsSource = robustnessTable.DefaultView,
                AutoGenerateColumns = true,
                IsReadOnly = true,
                Height = 350
            };

            robustnessGrid.AutoGeneratingColumn += RobustnessGrid_AutoGeneratingColumn;
            robustnessGrid.LoadingRow += RobustnessGrid_LoadingRow;

            panel.Children.Add(robustnessGrid);

            // Footer info
            var footerText = new TextBlock
            {
                Text = "?? INTERPRETATION:\n" +
                       "Green rows = Ready to trade | Yellow rows = Promising but risky | Red rows = Avoid\n" +
                       "High robustness scores mean parameters work well even with small variations.\n" +
                       "Low scores indicate potential overfitting to historical data.",
                Margin = new Thickness(0, 15, 0, 0),
                FontSize = 11,
                FontStyle = FontStyles.Italic,
                Background = Themed("HoverBackgroundBrush"),
                Padding = new Thickness(10)
            };
            panel.Children.Add(footerText);

            // Scrollable content
            var scrollViewer = new ScrollViewer
            {
                Content = panel,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };

            return scrollViewer;
        }

        /// <summary>
        /// Parameter columns come from the first result's keys in alphabetical order, then fixed
        /// metric columns follow. Each row writes its parameters by column name, so every result's
        /// keys must already exist among the first result's keys.
        /// </summary>
        private DataTable CreateRobustnessDataTable(List<RobustnessAnalyzer.RobustnessResult> results)
        {
            var table = new DataTable();

            // With an empty list the table has only the metric columns and no rows.
            if (results.Any())
            {
                var firstResult = results.First();
                foreach (var param in firstResult.Parameters.Keys.OrderBy(x => x))
                {
                    table.Columns.Add(param, typeof(double));
                }
            }

            table.Columns.Add("TotalProfit", typeof(double));
            table.Columns.Add("TotalTrades", typeof(int));
            table.Columns.Add("ProfitFactor", typeof(double));
            table.Columns.Add("RobustnessScore", typeof(double));
            table.Columns.Add("Actionable", typeof(string));
            table.Columns.Add("Issues", typeof(string));

            // Only include actionable ones in the main robustness view
            foreach (var result in results.Where(r => r.IsActionable).OrderByDescending(r => r.RobustnessScore))
            {
                var row = table.NewRow();

                foreach (var param in result.Parameters.OrderBy(x => x.Key))
                {
                    row[param.Key] = param.Value;
                }

                // Stored values are rounded before display, e.g. a profit of 1234.5678 becomes
                // 1234.57 and a score of 81.46 becomes 81.5.
                row["TotalProfit"] = Math.Round(result.BacktestResult.TotalProfit, 2);
                row["TotalTrades"] = result.BacktestResult.TotalTrades;
                row["ProfitFactor"] = Math.Round(result.BacktestResult.ProfitFactor, 2);
                row["RobustnessScore"] = Math.Round(result.RobustnessScore, 1);
                // Every row reaching here passed the IsActionable filter, so this always takes the
                // first branch.
                row["Actionable"] = result.IsActionable ? "? YES" : "? NO";
                row["Issues"] = result.ActionabilityReason;

                table.Rows.Add(row);
            }

            return table;
        }

        /// <summary>
        /// Colors each row as it is realized: rows whose Actionable text contains YES get the
        /// bullish brush, non-actionable rows with a score of at least 50 and positive profit get
        /// light yellow, and the rest get the bearish brush. Background is set on every load, so a
        /// reused row container never keeps an earlier color.
        /// </summary>
        private void RobustnessGrid_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            var rowView = e.Row.Item as DataRowView;
            if (rowView != null)
            {
                var actionable = rowView["Actionable"].ToString();
                var score = Convert.ToDouble(rowView["RobustnessScore"]);
                var profit = Convert.ToDouble(rowView["TotalProfit"]);

                // A substring test on the text written by CreateRobustnessDataTable, not a boolean
                // column.
                if (actionable.Contains("YES"))
                {
                    e.Row.Background = Themed("BullishGreen");
                }
                else if (score >= 50 && profit > 0)
                {
                    e.Row.Background = Brushes.LightYellow;
                }
                else
                {
                    e.Row.Background = Themed("BearishRed");
                }
            }
        }

        /// <summary>
        /// Formats double columns by name: names containing Profit or Factor get two decimals, and
        /// other doubles, including RobustnessScore and parameter columns, get one. A parameter
        /// value of 0.25 therefore displays as 0.3. The switch then fixes widths for three named
        /// columns; all other columns keep automatic width.
        /// </summary>
        private void RobustnessGrid_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            if (e.Column is DataGridTextColumn col)
            {
                if (e.PropertyType == typeof(double))
                {
                    if (col.Binding is System.Windows.Data.Binding binding)
                    {
                        if (e.PropertyName.Contains("Profit"))
                            binding.StringFormat = "F2";
                        else if (e.PropertyName.Contains("Factor"))
                            binding.StringFormat = "F2";
                        else
                            binding.StringFormat = "F1";
                        // Binding is reassigned after StringFormat is changed so the column uses
                        // the updated binding.
                        col.Binding = binding;
                    }
                }

                // Runs for every text column, not only doubles, so the int and string columns also
                // reach these width cases.
                switch (e.PropertyName)
                {
                    case "Actionable":
                        col.Width = 80;
                        break;
                    case "Issues":
                        col.Width = 300;
                        break;
                    case "RobustnessScore":
                        col.Width = 120;
                        break;
                }
            }
        }

        /// <summary>
        /// Applies two-decimal display to every double column of the main grid, e.g. 12.3456 shows
        /// as 12.35. Columns of other types keep default formatting, and the underlying values are
        /// unchanged.
        /// </summary>
        private void ResultsGrid_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            // CRITICAL FIX: Don't hide any columns - user needs to see parameters!
            // Only format numeric columns for better readability
            if (e.PropertyType == typeof(double))
            {
                if (e.Column is DataGridTextColumn col)
                {
                    if (col.Binding is System.Windows.Data.Binding binding)
                    {
                        binding.StringFormat = "F2";
                        col.Binding = binding;
                    }
                }
            }
        }

        /// <summary>
        /// Checks run in order: a selected row, an available callback, then a DataRowView cast.
        /// Each failed check returns before any values are read.
        /// </summary>
        private void TransferToStrategy_Click(object sender, RoutedEventArgs e)
        {
            // Check if a row is selected
            if (_mainResultsGrid?.SelectedItem == null)
            {
                MessageBox.Show("Please select a row from the optimization results first.", "No Selection",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (_onParametersTransfer == null)
            {
                MessageBox.Show("Parameter transfer callback is not available.", "Transfer Error",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                var selectedRow = _mainResultsGrid.SelectedItem as DataRowView;
                if (selectedRow == null)
                    return;

                // Extract parameters from the selected row
                var parameters = new Dictionary<string, object>();

                // Metadata columns that should NOT be treated as parameters
                var metadataColumns = new HashSet<string>
                {
                    "TotalProfit", "TotalTrades", "ProfitFactor", "MaxDrawdown",
                    "LongTrades", "ShortTrades", "LongProfits", "ShortProfits",
                    "WinRate", "AvgWin", "AvgLoss", "LargestWin", "LargestLoss",
                    "RobustnessCategory", "Actionable", "Issues", "RobustnessScore"
                };

                // Get all columns from the data table
                foreach (DataColumn col in _resultsTable.Columns)
                {
                    // Skip metadata/performance columns (case-sensitive exact match)
                    if (metadataColumns.Contains(col.ColumnName))
                        continue;

                    // Reads by name from the underlying row, so columns hidden in the grid are
                    // still included unless their name is in metadataColumns.
                    var value = selectedRow[col.ColumnName];
                    // Values go to the callback as stored in the table, so each keeps its column's
                    // type. DBNull cells are left out, so a parameter missing in this row is
                    // absent from the map rather than passed as null.
                    if (value != null && value != DBNull.Value)
                    {
                        parameters[col.ColumnName] = value;
                    }
                }

                // A table holding only metadata columns ends here, and the callback is never
                // called.
                if (parameters.Count == 0)
                {
                    MessageBox.Show("No parameter values found in the selected row.", "No Parameters",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Call the parameter transfer callback
                _onParametersTransfer(parameters);

                // The count reports how many columns were passed, not how many the callback
                // actually used.
                MessageBox.Show($"Successfully transferred {parameters.Count} parameters to strategy input.",
                    "Parameters Transferred", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Catches failures from reading the row and from the callback itself, so errors
                // from either are reported in the same dialog.
                MessageBox.Show($"Error transferring parameters: {ex.Message}", "Transfer Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Closes the window; the robustness tab's state and the grid reference are not reused
            // after this.
            Close();
        }
    }
}
