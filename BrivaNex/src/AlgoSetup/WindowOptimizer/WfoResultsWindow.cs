using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace BrivaNex.AlgoSetup.WindowOptimizer
{
    /// <summary>
    /// Runs the walk-forward search for the chart when it opens and lists one row per lookback ×
    /// OOS pair; selecting a row lists its windows. Closing the window cancels a running search.
    /// </summary>
    public class WfoResultsWindow : Window
    {
        private readonly ChartWindow _chart;
        private readonly WfoOptions _options;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly TextBlock _status;
        private readonly ProgressBar _progress;
        private readonly Button _btnCancel;
        private readonly DataGrid _combinationsGrid, _slicesGrid;

        public WfoResultsWindow(ChartWindow chart, WfoOptions options, Window owner)
        {
            _chart = chart;
            _options = options;
            Title = $"Best Fit Window Optimizer - {chart.Title}";
            Width = 1100;
            Height = 700;
            Owner = owner;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var root = new DockPanel { Margin = new Thickness(10) };
            var top = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            _status = new TextBlock { Text = "Running...", VerticalAlignment = VerticalAlignment.Center, Width = 600 };
            _progress = new ProgressBar { Width = 250, Height = 16, Margin = new Thickness(10, 0, 10, 0) };
            _btnCancel = new Button { Content = "Cancel", Width = 80 };
            _btnCancel.Click += (s, e) => _cts.Cancel();
            top.Children.Add(_status);
            top.Children.Add(_progress);
            top.Children.Add(_btnCancel);
            DockPanel.SetDock(top, Dock.Top);
            root.Children.Add(top);

            _slicesGrid = MakeGrid(
                ("IS Start", "IsStart", "d"), ("IS End", "IsEnd", "d"), ("OOS Start", "OosStart", "d"), ("OOS End", "OosEnd", "d"),
                ("Method", "Method", null), ("OOS Score", "OosScore", "F2"), ("OOS Trades", "OosTrades", null), ("OOS P/L", "OosPL", "F2"));
            _slicesGrid.Height = 220;
            _slicesGrid.Margin = new Thickness(0, 8, 0, 0);
            DockPanel.SetDock(_slicesGrid, Dock.Bottom);
            root.Children.Add(_slicesGrid);

            _combinationsGrid = MakeGrid(
                ("Recommended", "IsRecommended", null), ("Lookback", "LookbackDays", null), ("OOS", "OosDays", null),
                ("Windows", "WindowsRun", null), ("Avg Score", "AvgOosScore", "F2"), ("Min Score", "MinOosScore", "F2"),
                ("% Positive", "PctPositive", "F1"), ("Trades", "TotalOosTrades", null), ("Total P/L", "TotalOosPL", "F2"),
                ("Long P/L", "OosPLLong", "F2"), ("Short P/L", "OosPLShort", "F2"), ("SQN", "OosSQN", "F2"), ("PF", "OosPF", "F2"),
                ("Rank", "CombinedRank", null), ("Latest Method", "LatestMethod", null), ("Latest Params", "LatestBestParams", null));
            _combinationsGrid.SelectionChanged += (s, e) =>
                _slicesGrid.ItemsSource = (_combinationsGrid.SelectedItem as WfoCombinationResult)?.Slices;
            root.Children.Add(_combinationsGrid);

            Content = root;
            Loaded += async (s, e) => await RunAsync();
            Closed += (s, e) => _cts.Cancel();
        }

        private async System.Threading.Tasks.Task RunAsync()
        {
            var progress = new Progress<(int Done, int Total)>(p =>
            {
                _progress.Maximum = p.Total;
                _progress.Value = p.Done;
                _status.Text = $"Combination {p.Done} of {p.Total}...";
            });
            try
            {
                var results = await new WfoEngine().RunAsync(_chart.Bars, _options, _chart, progress, _cts.Token);
                _combinationsGrid.ItemsSource = results;
                var best = results.Find(r => r.IsRecommended);
                _combinationsGrid.SelectedItem = best;
                _status.Text = results.Count == 0
                    ? "No results: the chart has no AlgoSetup methods or no bars in the date range."
                    : best == null ? $"{results.Count} combinations; no window produced a result."
                    : $"{results.Count} combinations. Recommended: lookback {best.LookbackDays}, OOS {best.OosDays}.";
            }
            catch (OperationCanceledException)
            {
                _status.Text = "Cancelled.";
            }
            catch (Exception ex)
            {
                _status.Text = "Error: " + ex.Message;
            }
            _btnCancel.IsEnabled = false;
        }

        private static DataGrid MakeGrid(params (string Header, string Path, string Format)[] columns)
        {
            var grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, SelectionMode = DataGridSelectionMode.Single };
            foreach (var (header, path, format) in columns)
                grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(path) { StringFormat = format } });
            return grid;
        }
    }
}
