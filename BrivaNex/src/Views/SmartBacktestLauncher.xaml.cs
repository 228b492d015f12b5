using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BrivaNex.Backtest.Views;
using BrivaNex.Models;
using BrivaNex.Services;

namespace BrivaNex.Views
{
    /// <summary>
    /// Smart backtest launcher that allows choosing between active chart data or manual symbol selection
    /// </summary>
    public partial class SmartBacktestLauncher : Window
    {
        /// <summary>
        /// Launch mode enum
        /// </summary>
        public enum LaunchMode
        {
            ActiveChart,
            SelectSymbol,
            FromWatchlist
        }

        /// <summary>
        /// The selected launch mode
        /// </summary>
        public LaunchMode SelectedMode { get; private set; }

        /// <summary>
        /// For SelectSymbol mode, the symbol selected by the user
        /// </summary>
        public string SelectedSymbol { get; private set; }

        /// <summary>
        /// For SelectSymbol mode, the data source selected by the user
        /// </summary>
        public string SelectedSource { get; private set; }

        /// <summary>
        /// For ActiveChart mode, the preloaded chart data
        /// </summary>
        public List<MarketData> PreloadedData { get; private set; }

        /// <summary>
        /// Captured once when the dialog opens; a later change of ChartWindow.ActiveChart is not
        /// seen until a new launcher is created.
        /// </summary>
        private ChartWindow _activeChart;

        /// <summary>
        /// Initializes the launcher with automatic detection of active chart
        /// </summary>
        public SmartBacktestLauncher(Window owner)
        {
            InitializeComponent();
            Owner = owner;

            // Runs after InitializeComponent because it sets the named radio buttons, and before
            // the watchlist setup so the default mode is decided first.
            DetectActiveChart();
            InitializeWatchlistControls();
        }

        /// <summary>
        /// Detects the active chart and updates UI accordingly
        /// </summary>
        private void DetectActiveChart()
        {
            // Get the active chart from static property
            _activeChart = ChartWindow.ActiveChart;

            // A chart with no bars counts as no chart, so the active-chart option needs at least
            // one bar.
            if (_activeChart != null && _activeChart.Bars != null && _activeChart.Bars.Count > 0)
            {
                // Active chart available with data
                ActiveChartRadio.IsEnabled = true;
                ActiveChartInfo.Text = $"({_activeChart.CurrentSymbol} - {_activeChart.CurrentSource} - {_activeChart.Bars.Count} bars)";
            }
            else
            {
                // No active chart or no data - disable active chart option and default to Select Symbol
                ActiveChartRadio.IsEnabled = false;
                // Cleared explicitly so a disabled option can never remain the checked one.
                ActiveChartRadio.IsChecked = false;
                SelectSymbolRadio.IsChecked = true;
                ActiveChartInfo.Text = "(No active chart)";
            }
        }

        private void BackTest_Click(object sender, RoutedEventArgs e)
        {
            LaunchBacktest();
        }

        /// <summary>
        /// Processes the user selection and launches backtest
        /// </summary>
        private void LaunchBacktest()
        {
            try
            {
                // Any owner other than MainWindow makes the click do nothing and leaves the dialog
                // open.
                var mainWindow = Owner as MainWindow;
                if (mainWindow == null)
                    return;

                BacktestManager backtestManager = null;

                // Determine launch mode from radio buttons
                if (ActiveChartRadio.IsChecked == true && _activeChart != null)
                {
                    // Active chart mode - data is already loaded
                    SelectedMode = LaunchMode.ActiveChart;

                    backtestManager = new BacktestManager(true);

                    // A null source falls back to "chart"; the symbol is passed as is.
                    backtestManager.SelectedSource = _activeChart.CurrentSource ?? "chart";
                    backtestManager.SelectedSymbol = _activeChart.CurrentSymbol;
                    // A new list, so bars later added to or removed from the chart do not change
                    // the backtest's list.
                    backtestManager.SetPreloadedBars(new List<MarketData>(_activeChart.Bars));

                    // Set the compression state properly (no indicator panel state needed)
                    backtestManager.CompressionApplied = false;  // Data starts uncompressed
                    backtestManager.CompressionInterval = _activeChart.CompressionInterval;

                    backtestManager.UpdateSymbolDisplay();
                    backtestManager.OriginatingChartId = _activeChart.ChartId;
                }
                else if (SelectSymbolRadio.IsChecked == true)
                {
                    // Select Symbol mode - open BacktestManager for symbol selection
                    SelectedMode = LaunchMode.SelectSymbol;
                    // Setting DialogResult works only when this window was opened with ShowDialog;
                    // otherwise it throws and the catch below reports it. This branch returns
                    // early, so the shared show step below is skipped.
                    DialogResult = true;
                    Close();

                    backtestManager = new BacktestManager();
                    backtestManager.Show();
                    return;
                }
                else if (FromWatchlistRadio.IsChecked == true)
                {
                    // For watchlist mode, we'll launch BacktestManager which will show the watchlist selection
                    SelectedMode = LaunchMode.FromWatchlist;

                    // The symbol list is bound to plain strings, so the selected item casts
                    // directly.
                    var selectedItem = WatchlistSymbolsList.SelectedItem as string;
                    var selectedSource = WatchlistDataSourceCombo.SelectedItem as string;

                    // The dialog stays open when either choice is missing; SelectedMode has
                    // already been set to FromWatchlist.
                    if (string.IsNullOrEmpty(selectedItem) || string.IsNullOrEmpty(selectedSource))
                    {
                        MessageBox.Show("Please select both a data source and a symbol from the watchlist.",
                            "Selection Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // Launch BacktestManager for watchlist mode
                    backtestManager = new BacktestManager();
                    backtestManager.SelectedSymbol = selectedItem;
                    backtestManager.SelectedSource = selectedSource;
                }

                // backtestManager is still null only when no branch matched, and then the dialog
                // stays open.
                if (backtestManager != null && SelectedMode != LaunchMode.SelectSymbol)
                {
                    DialogResult = true;
                    Close();

                    backtestManager.Show();
                }
            }
            catch (Exception ex)
            {
                // Errors raised before Close leave the dialog open so the user can try again.
                MessageBox.Show($"Error launching backtest: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Initializes the watchlist controls and populates them with available data
        /// </summary>
        private void InitializeWatchlistControls()
        {
            // Populate data sources
            WatchlistDataSourceCombo.ItemsSource = BrivaNex.Services.ChartDataSourceProvider.GetDataSources();
            WatchlistDataSourceCombo.SelectedIndex = BrivaNex.Services.ChartDataSourceProvider.GetDefaultIndex();

            // Populate watchlists
            try
            {
                var watchlistManager = BrivaNex.Services.WatchlistManager.Instance;
                WatchlistCombo.ItemsSource = watchlistManager.Watchlists;

                // Select first watchlist if any exist
                if (watchlistManager.Watchlists.Any())
                {
                    // Setting the index raises WatchlistCombo_SelectionChanged, which fills the
                    // symbol list.
                    WatchlistCombo.SelectedIndex = 0;
                }
            }
            catch (Exception)
            {
                // If watchlist manager is not available, just leave empty
            }
        }

        /// <summary>
        /// Handles the selection of the FromWatchlist radio button
        /// </summary>
        private void FromWatchlistRadio_Checked(object sender, RoutedEventArgs e)
        {
            WatchlistSelectionGroup.Visibility = Visibility.Visible;
            // These heights pair with the XAML Height of 320; change them together.
            this.Height = 500; // Expand window to show more options
        }

        /// <summary>
        /// Handles the deselection of the FromWatchlist radio button
        /// </summary>
        private void FromWatchlistRadio_Unchecked(object sender, RoutedEventArgs e)
        {
            WatchlistSelectionGroup.Visibility = Visibility.Collapsed;
            this.Height = 320; // Shrink window back to original size
        }

        /// <summary>
        /// Handles watchlist selection changes
        /// </summary>
        private void WatchlistCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedWatchlist = WatchlistCombo.SelectedItem as BrivaNex.Models.WatchlistCollection;
            if (selectedWatchlist != null)
            {
                try
                {
                    // Load the watchlist content if not already loaded
                    if (!selectedWatchlist.Items.Any())
                    {
                        // Content is loaded only when Items is empty, so a watchlist with no items
                        // is reloaded on every selection.
                        BrivaNex.Services.WatchlistManager.Instance.LoadWatchlistContent(selectedWatchlist);
                    }

                    // Populate symbols list
                    WatchlistSymbolsList.ItemsSource = selectedWatchlist.Items.Select(item => item.Symbol).ToList();

                    // Select first symbol if any exist
                    if (WatchlistSymbolsList.Items.Count > 0)
                    {
                        // Selecting the first symbol raises the list's SelectionChanged, which
                        // enables the Select Symbol button.
                        WatchlistSymbolsList.SelectedIndex = 0;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error loading symbols from watchlist: {ex.Message}", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                WatchlistSymbolsList.ItemsSource = null;
            }
        }

        /// <summary>
        /// Handles watchlist symbol selection changes
        /// </summary>
        private void WatchlistSymbolsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Enable "Select Symbol" button when a symbol is selected
            SelectSymbolButton.IsEnabled = WatchlistSymbolsList.SelectedItem != null;
        }

        /// <summary>
        /// Handles double-click on watchlist symbols (launch backtest immediately)
        /// </summary>
        private void WatchlistSymbolsList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only allow double-click if a symbol is selected
            if (WatchlistSymbolsList.SelectedItem != null)
            {
                // The list is visible only in watchlist mode, so a double-click always launches
                // through the watchlist branch.
                BackTest_Click(sender, e);
            }
        }

        /// <summary>
        /// Handles the "Select Symbol" button click
        /// </summary>
        private void SelectSymbol_Click(object sender, RoutedEventArgs e)
        {
            if (WatchlistSymbolsList.SelectedItem != null)
            {
                // Choosing a symbol launches the backtest at once; there is no separate confirm
                // step.
                BackTest_Click(sender, e);
            }
        }
    }
}
