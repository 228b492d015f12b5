/*
 * Shows live signal monitors, saved alert definitions and the signal log in three grids, each
 * backed by an ObservableCollection that is cleared and refilled from
 * SignalMonitorManager.Instance or the AlertDefinitionStore on every refresh. A two-second
 * DispatcherTimer refreshes only the active-monitor grid, while the manager's MonitorsChanged
 * event refreshes all three on the UI thread. Arming a saved alert builds a SignalConfig from the
 * definition, bound to an open chart with the same symbol if one has a window, otherwise
 * chartless, and then offers to resume any position the warm-up implies. Closing the window stops
 * the timer and detaches from the manager's event.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BrivaNex.AlgoSetup;
using BrivaNex.AlgoSetup.Models;
using BrivaNex.Charts;
using BrivaNex.SignalAlerts.Services;
using BrivaNex.SignalAlerts.ViewModels;

namespace BrivaNex.SignalAlerts.Views
{
    public partial class SignalAlertsWindow : Window
    {
        /// <summary>
        /// Rebuilt from the manager on each refresh, so its view models are snapshots and never
        /// track a monitor's later state.
        /// </summary>
        private readonly ObservableCollection<ActiveMonitorViewModel> _monitors = new();
        private readonly ObservableCollection<AlertDefinitionViewModel> _savedAlerts = new();
        private readonly ObservableCollection<SignalLogEntryViewModel> _signalHistory = new();
        /// <summary>
        /// Nullable because it is created in the constructor; it refreshes only the active-monitor
        /// grid.
        /// </summary>
        private DispatcherTimer? _uiRefreshTimer;
        /// <summary>
        /// Each RefreshSavedAlerts reloads every definition from this store rather than caching
        /// them.
        /// </summary>
        private readonly AlertDefinitionStore _alertStore = new();

        public SignalAlertsWindow()
        {
            InitializeComponent();
            // Owned by the main window, so it stays in front of it and minimizes with it instead
            // of getting its own taskbar button.
            ShowInTaskbar = false;
            Owner = Application.Current.MainWindow;

            // Bind collections
            dgActiveMonitors.ItemsSource = _monitors;
            dgSavedAlerts.ItemsSource = _savedAlerts;
            dgSignalHistory.ItemsSource = _signalHistory;

            // Subscribe to monitor changes
            SignalMonitorManager.Instance.MonitorsChanged += OnMonitorsChanged;

            // Start refresh timer
            _uiRefreshTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(2)
            };
            // Timer ticks only rebuild active monitors; saved alerts and history change here only
            // on MonitorsChanged or the window's own buttons.
            _uiRefreshTimer.Tick += UiRefresh_Tick;
            _uiRefreshTimer.Start();

            // Initial load
            RefreshActiveMonitors();
            // The armed flags on saved alerts depend on the monitors list, so both are read from
            // the manager at load.
            RefreshSavedAlerts();
            RefreshSignalHistory();

            // The singleton manager's event holds a reference to this window, so the handler below
            // must detach it.
            Closed += OnWindowClosed;
        }

        private void OnWindowClosed(object? sender, EventArgs e)
        {
            // Without stopping, the timer would keep firing and calling into controls of a closed
            // window.
            _uiRefreshTimer?.Stop();
            SignalMonitorManager.Instance.MonitorsChanged -= OnMonitorsChanged;
        }

        private void UiRefresh_Tick(object? sender, EventArgs e)
        {
            RefreshActiveMonitors();
        }

        private void OnMonitorsChanged(object? sender, EventArgs e)
        {
            // Invoke runs the refreshes synchronously on this window's dispatcher, so the event
            // raiser waits for all three to finish, and the grid-bound collections are only
            // touched on the UI thread.
            Dispatcher.Invoke(() =>
            {
                RefreshActiveMonitors();
                RefreshSavedAlerts();
                RefreshSignalHistory();
            });
        }

        private void RefreshActiveMonitors()
        {
            // The collection is cleared and refilled wholesale, so the row count in the label
            // always equals the manager's monitor count.
            var monitors = SignalMonitorManager.Instance.GetAllMonitors();
            _monitors.Clear();
            foreach (var monitor in monitors)
            {
                _monitors.Add(ActiveMonitorViewModel.FromMonitor(monitor));
            }
            txtMonitorCount.Text = $"{_monitors.Count} active monitor(s)";
        }

        /// <summary>
        /// The button's Tag carries the chart ID as a string; the row disappears once the manager
        /// raises MonitorsChanged, or at the latest on the next two-second tick.
        /// </summary>
        private void Disarm_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string chartId)
            {
                SignalMonitorManager.Instance.DisarmChart(chartId);
            }
        }

        private async void ViewReportActive_Click(object sender, RoutedEventArgs e)
        {
            // Unlike Disarm, this button's Tag is the whole view model, not just the chart ID.
            if (sender is not Button btn || btn.Tag is not ActiveMonitorViewModel vm) return;

            // The live monitor is looked up again because the row's view model is only a snapshot
            // and the monitor may have been disarmed since.
            var monitor = SignalMonitorManager.Instance.GetMonitor(vm.ChartId);
            if (monitor?.Config == null) return;

            var config = monitor.Config;

            // Find chart window to get market data
            var chartWindow = Application.Current.Windows
                .OfType<ChartWindow>()
                .FirstOrDefault(cw => cw.ChartId == vm.ChartId);
            // Null when no ChartWindow with this ID is open, which falls into the
            // insufficient-data warning below.
            var marketData = chartWindow?.GetMarketDataList();

            // A report needs at least 100 bars: 99 bars or a missing chart shows the warning and
            // stops.
            if (marketData == null || marketData.Count < 100)
            {
                MessageBox.Show("Not enough bar data to generate report. Please select a chart with sufficient history.",
                    "Insufficient Data", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Use existing ShowReport logic from AlgoSetupRunner
            await AlgoSetupRunner.ShowReportForSavedParamsAsync(
                config.IndicatorName,
                config.MethodName,
                config.AlgoSetupParameters,
                marketData,
                this);
        }

        // --- SAVED ALERT METHODS ---

        private void RefreshSavedAlerts()
        {
            // Definitions come from disk on every call, so an add, edit or delete is visible only
            // after this reruns.
            var alerts = _alertStore.Load();
            // Monitors armed from a saved alert carry its Id in SourceAlertId; directly armed
            // monitors have none and are skipped, so they never mark an alert as armed.
            var activeAlertIds = new HashSet<Guid>(SignalMonitorManager.Instance.GetAllMonitors()
                .Where(m => m.Config?.SourceAlertId != null)
                .Select(m => m.Config.SourceAlertId.Value));

            _savedAlerts.Clear();
            foreach (var alert in alerts)
            {
                var vm = AlertDefinitionViewModel.FromDefinition(alert);
                // IsArmed is what the Arm button toggles on, so it must be set from the current
                // monitors before the row is shown.
                vm.IsArmed = activeAlertIds.Contains(alert.Id);
                _savedAlerts.Add(vm);
            }
        }

        private void NewAlert_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new AlertDefinitionDialog();
            dialog.Owner = this;
            // Only a confirmed dialog with a built alert is saved; cancel leaves the store
            // untouched.
            if (dialog.ShowDialog() == true && dialog.Alert != null)
            {
                _alertStore.AddOrUpdate(dialog.Alert);
                RefreshSavedAlerts();
            }
        }

        /// <summary>
        /// One button toggles: an armed alert is disarmed, an unarmed one is armed chart-bound or
        /// chartless.
        /// </summary>
        private void ArmSavedAlert_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not AlertDefinitionViewModel vm) return;
            var def = vm.Source;
            if (def == null) return;

            // IsArmed reflects the last refresh; if the monitor is already gone, no match is found
            // below and nothing happens.
            if (vm.IsArmed)
            {
                // Disarm
                var monitor = SignalMonitorManager.Instance.GetAllMonitors()
                    .FirstOrDefault(m => m.Config?.SourceAlertId == def.Id);
                if (monitor != null)
                {
                    SignalMonitorManager.Instance.DisarmChart(monitor.Config.ChartId);
                }
                return;
            }

            // Stale alerts are refused before any monitor or config is built.
            if (vm.IsStale)
            {
                MessageBox.Show($"Cannot arm '{vm.Name}':\n\n{vm.StaleReason}\n\nEdit the alert to pick a valid indicator/method, or delete it.",
                    "Stale Alert", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Try chart-bound: find chart with matching symbol
            var charts = ChartManager.Instance.GetOpenCharts();
            // Symbol comparison here is exact and case-sensitive, unlike the report lookup further
            // down, which ignores case.
            var matchingChart = charts?.FirstOrDefault(c => c.Symbol == def.Symbol);
            // A chart known to ChartManager but with no open ChartWindow still counts as no chart,
            // sending the alert down the chartless path.
            var chartWindow = matchingChart != null
                ? Application.Current.Windows.OfType<ChartWindow>().FirstOrDefault(cw => cw.ChartId == matchingChart.Id.ToString())
                : null;

            // Chart-bound path: the monitor is keyed by the chart's ID and seeded from that
            // chart's indicator history and last bar.
            if (chartWindow != null) {
                string chartId = matchingChart.Id.ToString();
                // Build config using current chart's data
                bool isOverlay = chartWindow.appliedOverlays?.Any(o =>
                    string.Equals(SignalMonitorManager.NormalizeIndicatorName(o.OverlayName), def.IndicatorName, StringComparison.OrdinalIgnoreCase)) == true;

                // isOverlay is true when any applied overlay's normalized name equals the alert's
                // indicator ignoring case; the rule and config both need it.
                var rule = SignalMonitor.CreateFreshRule(def.MethodName, isOverlay);
                // A method with no live rule aborts before anything is armed, so no half-built
                // monitor is left behind.
                if (rule == null)
                {
                    MessageBox.Show($"Rule '{def.MethodName}' not supported for live monitoring.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The parameter dictionary is copied into a new one, and any null contract on the
                // definition becomes a fresh default SignalContractConfig.
                var config = new SignalConfig
                {
                    ChartId = chartId,
                    IndicatorName = def.IndicatorName,
                    MethodName = def.MethodName,
                    Rule = rule,
                    AlgoSetupParameters = new Dictionary<string, int>(def.Parameters),
                    Symbol = def.Symbol,
                    Quantity = def.Quantity,
                    Direction = def.Direction,
                    OrderType = def.OrderType,
                    BuyContract = def.BuyContract?.Clone() ?? new SignalContractConfig(),
                    BuyExitContract = def.BuyExitContract?.Clone() ?? new SignalContractConfig(),
                    SellContract = def.SellContract?.Clone() ?? new SignalContractConfig(),
                    SellExitContract = def.SellExitContract?.Clone() ?? new SignalContractConfig(),
                    ApiToken = def.ApiToken,
                    Compression = def.Compression,
                    DataSource = def.DataSource,
                    SourceAlertId = def.Id,
                    ArmedAt = DateTime.Now,
                    IsOverlay = isOverlay
                };

                // Get plots
                var (primary, secondary) = SignalMonitor.GetDeltaPlots(def.IndicatorName, def.MethodName);
                // Missing plot names are stored as empty strings rather than null.
                config.PrimaryPlot = primary ?? "";
                config.SecondaryPlot = secondary ?? "";

                // Reads up to 50 historical indicator values from the chart; the result is handed
                // to ArmChart with the config.
                var savedTickCount = SignalMonitorManager.GetHistoricalValues(chartWindow, def.IndicatorName, config.PrimaryPlot, config.SecondaryPlot, 50);
                SignalMonitorManager.Instance.ArmChart(chartId, config, savedTickCount);

                // Seed the monitor with the last bar's close
                var chartData = chartWindow.GetMarketDataList();
                // Null when the chart has no data list or it is empty, in which case no starting
                // price is set.
                var lastBar = chartData?.LastOrDefault();

                if (lastBar != null)
                {
                    SignalMonitorManager.Instance.GetMonitor(chartId)?.SetCurrentPrice(lastBar.Close);
                }

                // Must run after arming, since it looks the monitor up by this ID and returns
                // silently if none exists.
                TryResumePosition(def, chartId);
                MainTabControl.SelectedItem = tabActiveMonitors;
            }
            else
            {
                // Chartless mode: no chart open for this symbol
                var config = new SignalConfig
                {
                    IndicatorName = def.IndicatorName,
                    MethodName = def.MethodName,
                    AlgoSetupParameters = new Dictionary<string, int>(def.Parameters),
                    Symbol = def.Symbol,
                    Quantity = def.Quantity,
                    Direction = def.Direction,
                    OrderType = def.OrderType,
                    BuyContract = def.BuyContract?.Clone() ?? new SignalContractConfig(),
                    BuyExitContract = def.BuyExitContract?.Clone() ?? new SignalContractConfig(),
                    SellContract = def.SellContract?.Clone() ?? new SignalContractConfig(),
                    SellExitContract = def.SellExitContract?.Clone() ?? new SignalContractConfig(),
                    ApiToken = def.ApiToken,
                    Compression = def.Compression,
                    DataSource = def.DataSource,
                    SourceAlertId = def.Id,
                    ArmedAt = DateTime.Now
                };

                // Chartless configs carry no ChartId, Rule, plots or overlay flag; ArmChartless
                // also receives the definition itself.
                SignalMonitorManager.Instance.ArmChartless(def, config);

                // TryResumePosition finds the monitor only if this matches the key ArmChartless
                // registers; otherwise it returns without prompting.
                string monitorId = $"signal-{def.Id}";
                TryResumePosition(def, monitorId);
                MainTabControl.SelectedItem = tabActiveMonitors;
            }
        }

        private void ArmDirectly_Click(object sender, RoutedEventArgs e)
        {
            // Direct arming needs an active chart because the dialog builds its config from that
            // chart.
            var activeChart = ChartWindow.ActiveChart;
            if (activeChart == null)
            {
                MessageBox.Show("Please open and activate a chart first.", "No Active Chart", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var dialog = new DirectArmDialog(activeChart);
            dialog.Owner = this;
            if (dialog.ShowDialog() == true && dialog.Config != null)
            {
                // Arm the chart using existing instance-based API
                var chartId = dialog.Config.ChartId;
                // Same 50-value history read as the chart-bound saved-alert path, but there is no
                // resume-position prompt and no SourceAlertId, so it never links to a saved alert.
                var savedTickCount = SignalMonitorManager.GetHistoricalValues(activeChart, dialog.Config.IndicatorName, dialog.Config.PrimaryPlot, dialog.Config.SecondaryPlot, 50);
                SignalMonitorManager.Instance.ArmChart(chartId, dialog.Config, savedTickCount);
                MainTabControl.SelectedItem = tabActiveMonitors;
            }
        }

        private void EditAlert_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not AlertDefinitionViewModel vm) return;

            // The existing definition is passed in; the store's AddOrUpdate writes back the
            // dialog's result.
            var dialog = new AlertDefinitionDialog(vm.Source);
            dialog.Owner = this;
            if (dialog.ShowDialog() == true && dialog.Alert != null)
            {
                _alertStore.AddOrUpdate(dialog.Alert);
                RefreshSavedAlerts();
            }
        }

        private void DeleteAlert_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not AlertDefinitionViewModel vm) return;

            var result = MessageBox.Show($"Delete alert '{vm.Name}'?",
                "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                // Only the stored definition is deleted; a monitor already armed from it keeps
                // running until disarmed.
                _alertStore.Delete(vm.Id);
                RefreshSavedAlerts();
            }
        }

        private async void ViewReportSaved_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not AlertDefinitionViewModel vm) return;
            var def = vm.Source;
            if (def == null) return;

            // Find any open chart with matching symbol
            var charts = Application.Current.Windows.OfType<ChartWindow>().ToList();
            List<Models.MarketData>? marketData = null;

            var chartWindow = charts.FirstOrDefault(cw =>
                string.Equals(cw.CurrentSymbol, def.Symbol, StringComparison.OrdinalIgnoreCase));
            if (chartWindow != null)
            {
                marketData = chartWindow.GetMarketDataList();
            }

            // Falls back to a manual picker when no chart matches or the matching chart has fewer
            // than 100 bars.
            if (marketData == null || marketData.Count < 100)
            {
                // Let user pick a chart manually if no matching chart is found
                if (charts.Count == 0)
                {
                    MessageBox.Show("No charts are open. Please open a chart with data for this symbol first.",
                        "No Charts", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Simple selection dialog — reuse a minimal list
                var options = charts.Select(c => $"{c.CurrentSymbol} ({c.ChartId})").ToList();
                var selectDialog = new Window
                {
                    Title = "Select Chart for Report",
                    Width = 350, Height = 300,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = this,
                    ResizeMode = ResizeMode.NoResize
                };
                var panel = new StackPanel { Margin = new Thickness(10) };
                panel.Children.Add(new TextBlock { Text = $"No chart found for {def.Symbol}.\nSelect a chart to use for the report:", Margin = new Thickness(0, 0, 0, 10), TextWrapping = TextWrapping.Wrap });
                var listBox = new ListBox { Height = 180 };
                foreach (var opt in options) listBox.Items.Add(opt);
                if (listBox.Items.Count > 0) listBox.SelectedIndex = 0;
                panel.Children.Add(listBox);
                var okBtn = new Button { Content = "OK", Width = 80, Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true };
                // Only OK sets DialogResult to true; closing the window any other way leaves
                // ShowDialog not returning true, which aborts.
                okBtn.Click += (s, ev) => { selectDialog.DialogResult = true; };
                panel.Children.Add(okBtn);
                selectDialog.Content = panel;

                if (selectDialog.ShowDialog() != true || listBox.SelectedIndex < 0) return;
                chartWindow = charts[listBox.SelectedIndex];
                marketData = chartWindow.GetMarketDataList();
            }

            // Checked again because the manually picked chart may also hold too few bars.
            if (marketData == null || marketData.Count < 100)
            {
                MessageBox.Show("Not enough bar data to generate report. Please select a chart with sufficient history.",
                    "Insufficient Data", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Unlike the active-monitor report, the parameters come straight from the saved
            // definition rather than from an armed config.
            await AlgoSetupRunner.ShowReportForSavedParamsAsync(
                def.IndicatorName,
                def.MethodName,
                def.Parameters,
                marketData,
                this);
        }

        // --- SIGNAL HISTORY METHODS ---

        private void RefreshSignalHistory(string? symbolFilter = null, string? indicatorFilter = null)
        {
            // Blank or whitespace-only filter text is passed as null, so the default call with no
            // filters asks for every entry.
            var entries = SignalMonitorManager.Instance.Logger.GetByFilter(
                symbol: string.IsNullOrWhiteSpace(symbolFilter) ? null : symbolFilter,
                indicator: string.IsNullOrWhiteSpace(indicatorFilter) ? null : indicatorFilter);

            _signalHistory.Clear();
            // Newest entries come first regardless of the order the logger returns them.
            foreach (var entry in entries.OrderByDescending(e => e.Timestamp))
            {
                _signalHistory.Add(SignalLogEntryViewModel.FromEntry(entry));
            }
            txtHistoryCount.Text = $"{_signalHistory.Count} signal(s)";
        }

        private void ApplyFilter_Click(object sender, RoutedEventArgs e)
        {
            // Filter text is trimmed, so surrounding spaces never cause a mismatch.
            RefreshSignalHistory(txtFilterSymbol.Text.Trim(), txtFilterIndicator.Text.Trim());
        }

        private void ClearFilter_Click(object sender, RoutedEventArgs e)
        {
            // Boxes are cleared as well as the grid, so Apply afterwards does not reuse the old
            // filter.
            txtFilterSymbol.Text = "";
            txtFilterIndicator.Text = "";
            RefreshSignalHistory();
        }

        private void ClearHistory_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show("Clear all signal history? This cannot be undone.",
                "Clear History", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result == MessageBoxResult.Yes)
            {
                // The logger is cleared first; the grid and label are then emptied directly
                // instead of reloading an empty log.
                SignalMonitorManager.Instance.Logger.Clear();
                _signalHistory.Clear();
                txtHistoryCount.Text = "0 signal(s)";
            }
        }

        private void ExportCsv_Click(object sender, RoutedEventArgs e)
        {
            // The CSV text is produced before the save dialog opens, even if the user then
            // cancels.
            var csv = SignalMonitorManager.Instance.Logger.ExportToCsv();
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "CSV files (*.csv)|*.csv",
                FileName = $"signal-history-{DateTime.Now:yyyyMMdd}.csv"
            };
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    // WriteAllText creates or overwrites the chosen file.
                    System.IO.File.WriteAllText(dialog.FileName, csv);
                }
                catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
                {
                    // Only IO, access and security failures are reported here; any other exception
                    // propagates out of the handler.
                    MessageBox.Show($"Could not export to {dialog.FileName}:\n\n{ex.Message}", "Export Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // Shown only when the write succeeded, because the catch returns first.
                MessageBox.Show($"Exported to {dialog.FileName}", "Export Complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        // --- HELPERS ---

        private void TryResumePosition(AlertDefinition def, string chartId)
        {
            // No monitor under this ID means arming did not register one, so there is nothing to
            // resume.
            var monitor = SignalMonitorManager.Instance.GetMonitor(chartId);
            if (monitor == null) return;

            var implied = monitor.WarmUpImpliedPosition;
            // A flat implied position needs no prompt.
            if (implied == PositionState.Flat) return;

            var msg = $"Indicator shows {def.Symbol} is currently {implied}.\n\nResume this position?";
            // The default button is No, so pressing Enter does not resume a position.
            var result = MessageBox.Show(msg, "Resume Position?",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
            if (result == MessageBoxResult.Yes)
            {
                // Resumes the exact state shown in the message, e.g. Long if the indicator implied
                // Long.
                SignalMonitorManager.Instance.ResumeMonitorPosition(chartId, implied);
            }
        }
    }
}
