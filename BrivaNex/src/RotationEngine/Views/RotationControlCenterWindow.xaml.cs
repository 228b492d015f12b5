/*
 * Hosts a window that manages one rotation portfolio of watchlists at a time. It loads, creates
 * and saves portfolio files through PortfolioManager, runs a backtest per watchlist to find open
 * positions, prices them, and shows per-watchlist summaries and position rows. _currentPortfolio
 * holds the configs and _allPositions holds every scanned position; the two observable collections
 * feed the summary and details grids and are rebuilt from those sources by the Refresh methods.
 * Each scan result is cached on its WatchlistConfig as CachedSummary, which the summary grid
 * reuses. _isModified tracks unsaved edits and is checked before the portfolio is replaced or the
 * window closes. Settings with a default end date are read from a JSON file in the application
 * folder before anything else, since newly added watchlists take that date.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using BrivaNex.RotationEngine.Models;
using BrivaNex.RotationEngine.Services;
using BrivaNex.RotationEngine.Adapters;
using BrivaNex.RotationEngine.Helpers;
using BrivaNex.RotationEngine.Views;
using ConfigMapper = BrivaNex.RotationEngine.Helpers.ConfigMapper;
using PortfolioManager = BrivaNex.RotationEngine.Services.PortfolioManager;
using BrivaNex.RotationEngine.Scanner.Services;
using BrivaNex.RotationEngine.Core;
using BrivaNex.RotationEngine.Strategies;
using BrivaNex.RotationEngine.Allocation;

namespace BrivaNex.RotationEngine.Views
{
    /// <summary>
    /// Rotation Control Center - Multi-Watchlist P&L Manager
    /// Professional-grade multi-portfolio management with live P&L tracking
    /// </summary>
    public partial class RotationControlCenterWindow : Window
    {
        #region Private Fields

        /// <summary>
        /// The portfolio being edited. It is null until one is created or loaded, and most handlers
        /// check it before touching Watchlists.
        /// </summary>
        private PortfolioConfig _currentPortfolio;
        /// <summary>
        /// Path used by File &gt; Save. It is null for a new portfolio, which makes Save fall
        /// through to Save As so the user picks a location.
        /// </summary>
        private string _currentFilePath;
        /// <summary>
        /// Every position from the most recent scans across all watchlists. The details grid shows
        /// a filtered copy, and RunScan replaces only the entries of the watchlists it scanned, so
        /// positions from other watchlists survive a partial scan.
        /// </summary>
        private List<CurrentPosition> _allPositions = new List<CurrentPosition>();
        /// <summary>
        /// Non-null only while RunScan is running. It doubles as the busy flag that stops a second
        /// scan from starting, and it is the source Window_Closing cancels.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Set by edits to watchlists or their Active flags and cleared by a successful save or a
        /// load. CheckUnsavedChanges reads it before the portfolio is replaced or the window
        /// closes.
        /// </summary>
        private bool _isModified = false;
        /// <summary>
        /// Assigned in every branch of LoadSettings, including the error branch, so it is not null
        /// once the constructor finishes.
        /// </summary>
        private RotationControlCenterSettings _settings;
        /// <summary>
        /// Resolved against the application base directory by both LoadSettings and SaveSettings.
        /// </summary>
        private const string SETTINGS_FILE_NAME = "RotationControlCenter_Settings.json";

        // Data binding collections for real-time updates
        private ObservableCollection<WatchlistSummary> _summaryCollection = new ObservableCollection<WatchlistSummary>();
        /// <summary>
        /// Filtered view of _allPositions for the details grid. RefreshDetailsGrid clears and
        /// refills it rather than replacing it, so the binding set in InitializeWindow stays valid.
        /// </summary>
        private ObservableCollection<CurrentPosition> _positionsCollection = new ObservableCollection<CurrentPosition>();

        #endregion

        #region Constructor

        /// <summary>
        /// InitializeComponent has to run first, because InitializeWindow reads and sets named
        /// controls such as the grids, the menus and the filter combo box.
        /// </summary>
        public RotationControlCenterWindow()
        {
            InitializeComponent();
            InitializeWindow();
        }

        #endregion

        #region Initialization

        /// <summary>
        /// Initialize window on startup
        /// </summary>
        private void InitializeWindow()
        {
            // Load settings first (for default end date)
            LoadSettings();

            // Bind DataGrids to collections
            dgvSummary.ItemsSource = _summaryCollection;
            // Binding happens once here. Later refreshes only change the contents of these
            // collections, and the grids pick up those changes through collection notifications.
            dgvAllPositions.ItemsSource = _positionsCollection;

            // Load recent portfolios menu
            LoadRecentPortfoliosMenu();

            // Try to load default portfolio
            TryLoadDefaultPortfolio();

            // Initialize watchlist filter
            UpdateWatchlistFilter();
        }

        /// <summary>
        /// Attempts to auto-load the default portfolio on startup
        /// </summary>
        private void TryLoadDefaultPortfolio()
        {
            // Any failure while loading or applying the default portfolio is swallowed, so the
            // window still opens, just with no portfolio.
            try
            {
                var defaultPortfolio = PortfolioManager.LoadDefaultPortfolio();
                if (defaultPortfolio != null)
                {
                    _currentPortfolio = defaultPortfolio;
                    // The path is built here as default.json in the RotationPortfolios folder
                    // under the application directory, so a later Save writes to that file.
                    _currentFilePath = System.IO.Path.Combine(
                        System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RotationPortfolios"),
                        "default.json");
                    // UpdateUIAfterLoad also clears _isModified, so the default portfolio starts
                    // as unchanged.
                    UpdateUIAfterLoad();
                }
            }
            catch
            {
                // Silently fail - app will continue with empty state
            }
        }

        #endregion

        #region Menu Event Handlers

        /// <summary>
        /// File > New Portfolio
        /// </summary>
        private void NewPortfolio_Click(object sender, RoutedEventArgs e)
        {
            // CheckUnsavedChanges returns false when the user cancels or a requested save does not
            // complete, and in that case nothing is created.
            if (CheckUnsavedChanges())
            {
                // Simple input dialog
                string portfolioName = ShowInputDialog("Enter portfolio name:", "New Portfolio", "My Rotation Portfolio");

                // ShowInputDialog returns null on Cancel, so both a cancel and a blank name leave
                // the current portfolio untouched.
                if (!string.IsNullOrWhiteSpace(portfolioName))
                {
                    _currentPortfolio = PortfolioManager.CreateNew(portfolioName);
                    // Positions from the previous portfolio are dropped so the details grid does
                    // not show them under the new one.
                    _allPositions.Clear();
                    // A null path makes the first Save open the Save As dialog.
                    _currentFilePath = null;
                    _isModified = true;
                    UpdateUIAfterLoad();

                    ShowThemedInfo("Portfolio Created", 
                        "New portfolio created. Add watchlists using Tools > Add Watchlist.");
                }
            }
        }

        /// <summary>
        /// File > Load Portfolio
        /// </summary>
        private void LoadPortfolio_Click(object sender, RoutedEventArgs e)
        {
            // Same guard as for a new portfolio: a cancelled prompt or a failed save stops the
            // load before the file dialog appears.
            if (!CheckUnsavedChanges())
                return;

            var dialog = new OpenFileDialog
            {
                Title = "Load Portfolio",
                Filter = "Portfolio Files (*.json)|*.json|All Files (*.*)|*.*",
                InitialDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RotationPortfolios")
            };

            // ShowDialog returns a nullable bool, and only an explicit true counts as a chosen
            // file.
            if (dialog.ShowDialog() == true)
            {
                // LoadPortfolioFromFile reports its own success and errors, so no result is
                // checked here.
                LoadPortfolioFromFile(dialog.FileName);
            }
        }

        /// <summary>
        /// File > Save Portfolio
        /// </summary>
        private void SavePortfolio_Click(object sender, RoutedEventArgs e)
        {
            if (_currentPortfolio == null)
            {
                BrivaNex.Services.ThemedMessageBox.Show(this, "No portfolio to save.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // A new or never-saved portfolio has no path, so Save behaves like Save As.
            if (string.IsNullOrWhiteSpace(_currentFilePath))
            {
                SavePortfolioAs_Click(sender, e);
            }
            else
            {
                // SavePortfolioToFile shows its own success or error message.
                SavePortfolioToFile(_currentFilePath);
            }
        }

        /// <summary>
        /// File > Save As
        /// </summary>
        private void SavePortfolioAs_Click(object sender, RoutedEventArgs e)
        {
            if (_currentPortfolio == null)
            {
                BrivaNex.Services.ThemedMessageBox.Show(this, "No portfolio to save.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The portfolio name is offered as the file name, with .json appended, in the
            // RotationPortfolios folder.
            var dialog = new SaveFileDialog
            {
                Title = "Save Portfolio As",
                Filter = "Portfolio Files (*.json)|*.json|All Files (*.*)|*.*",
                DefaultExt = "json",
                FileName = _currentPortfolio.PortfolioName + ".json",
                InitialDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RotationPortfolios")
            };

            if (dialog.ShowDialog() == true)
            {
                // The chosen path is stored before saving, so later Saves target this file even if
                // this save fails; SavePortfolioToFile sets it again on success.
                _currentFilePath = dialog.FileName;
                SavePortfolioToFile(_currentFilePath);
            }
        }

        /// <summary>
        /// File > Exit
        /// </summary>
        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// View > Summary
        /// </summary>
        private void SummaryView_Click(object sender, RoutedEventArgs e)
        {
            // Summary and details panels share the same space, so exactly one is made visible and
            // the two menu check marks are kept in step with it.
            pnlSummary.Visibility = Visibility.Visible;
            pnlDetails.Visibility = Visibility.Collapsed;
            mnuSummaryView.IsChecked = true;
            mnuDetailsView.IsChecked = false;
        }

        /// <summary>
        /// View > Details
        /// </summary>
        private void DetailsView_Click(object sender, RoutedEventArgs e)
        {
            pnlSummary.Visibility = Visibility.Collapsed;
            pnlDetails.Visibility = Visibility.Visible;
            mnuSummaryView.IsChecked = false;
            mnuDetailsView.IsChecked = true;
        }

        /// <summary>
        /// Tools > Scan All Watchlists
        /// </summary>
        private void RefreshData_Click(object sender, RoutedEventArgs e)
        {
            // The returned task is discarded. RunScan catches its own exceptions, and its awaits
            // resume on the UI thread by default, so the handler returns at once while the scan
            // keeps updating controls.
            _ = ScanAllWatchlists();
        }

        /// <summary>
        /// Tools > Scan Selected Watchlists
        /// </summary>
        private void ScanSelected_Click(object sender, RoutedEventArgs e)
        {
            // Same fire-and-forget pattern as the scan-all handler.
            _ = ScanSelectedWatchlists();
        }

        /// <summary>
        /// Tools > Add Watchlist
        /// </summary>
        private void AddWatchlist_Click(object sender, RoutedEventArgs e)
        {
            // Watchlists are stored on the portfolio, so one must exist before a watchlist can be
            // added.
            if (_currentPortfolio == null)
            {
                BrivaNex.Services.ThemedMessageBox.Show(this, "Please create or load a portfolio first.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "Select Watchlist File",
                Filter = "Text Files (*.txt)|*.txt|All Files (*.*)|*.*",
                InitialDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserData", "Watchlists")
            };

            if (dialog.ShowDialog() == true)
            {
                string filePath = dialog.FileName;
                // The file name without extension becomes the watchlist name. The rest of the
                // window uses that name as the key for matching summaries, configs and positions;
                // for example, a file named Banks.txt gives the name Banks.
                string watchlistName = Path.GetFileNameWithoutExtension(filePath);

                // Create new watchlist config with default parameters
                var config = new WatchlistConfig
                {
                    WatchlistName = watchlistName,
                    WatchlistFilePath = filePath,
                    Active = true
                };

                // Apply default end date from settings if available
                var defaultEndDate = GetDefaultEndDate();
                // The default end date is applied before the dialog opens, so the dialog shows it
                // as the starting value. With no default set, EndDate keeps whatever
                // WatchlistConfig initialises it to.
                if (defaultEndDate.HasValue)
                {
                    config.EndDate = defaultEndDate.Value;
                }

                // Open WatchlistConfigDialog for full configuration
                var configDialog = new WatchlistConfigDialog(config);
                configDialog.Owner = this;

                // The config joins the portfolio only when the dialog is confirmed; on cancel the
                // object is simply dropped.
                if (configDialog.ShowDialog() == true)
                {
                    _currentPortfolio.Watchlists.Add(config);
                    _isModified = true;
                    // Only the summary grid is rebuilt here. The new row has no scan data yet, so
                    // it adds nothing to the grand totals.
                    RefreshSummaryGrid();
                    BrivaNex.Services.ThemedMessageBox.Show(this, 
                        $"Watchlist '{watchlistName}' added successfully.", 
                        "Watchlist Added", 
                        MessageBoxButton.OK, 
                        MessageBoxImage.Information);
                }
            }
        }

        /// <summary>
        /// Tools > Edit Watchlist - Edit selected watchlist configuration
        /// </summary>
        private void EditWatchlist_Click(object sender, RoutedEventArgs e)
        {
            // Rows are matched back to configs by name with ordinal string equality, and the first
            // config with that name is the one edited.
            var selected = dgvSummary.SelectedItem as WatchlistSummary;
            if (selected != null)
            {
                // Find the WatchlistConfig that matches this summary
                var config = _currentPortfolio.Watchlists.FirstOrDefault(w => w.WatchlistName == selected.WatchlistName);
                if (config != null)
                {
                    // Open WatchlistConfigDialog for editing
                    var configDialog = new WatchlistConfigDialog(config);
                    configDialog.Owner = this;

                    // Nothing is copied back after the dialog, so whatever it changed lives on the
                    // config instance passed to it. Confirming therefore only needs to mark the
                    // portfolio modified and rebuild the grid.
                    if (configDialog.ShowDialog() == true)
                    {
                        _isModified = true;
                        RefreshSummaryGrid();
                        BrivaNex.Services.ThemedMessageBox.Show(this, 
                            $"Watchlist '{config.WatchlistName}' updated successfully.", 
                            "Watchlist Updated", 
                            MessageBoxButton.OK, 
                            MessageBoxImage.Information);
                    }
                }
            }
            else
            {
                BrivaNex.Services.ThemedMessageBox.Show(this, "Please select a watchlist to edit.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Tools > Remove Watchlist
        /// </summary>
        private void RemoveWatchlist_Click(object sender, RoutedEventArgs e)
        {
            // SelectedItem is the first item of the current selection, so only one watchlist is
            // removed even when several rows are selected.
            var selected = dgvSummary.SelectedItem as WatchlistSummary;
            if (selected != null)
            {
                if (BrivaNex.Services.ThemedMessageBox.Show(this, 
                    $"Remove watchlist '{selected.WatchlistName}'?", 
                    "Confirm Remove", 
                    MessageBoxButton.YesNo, 
                    MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    var config = _currentPortfolio.Watchlists.FirstOrDefault(w => w.WatchlistName == selected.WatchlistName);
                    if (config != null)
                    {
                        _currentPortfolio.Watchlists.Remove(config);
                        // Positions belonging to the removed watchlist are dropped as well, so
                        // they vanish from the details grid and from any later CSV export.
                        _allPositions.RemoveAll(p => p.WatchlistName == config.WatchlistName);
                        _isModified = true;
                        RefreshSummaryGrid();
                        // The filter list is rebuilt before the details grid. If the removed
                        // watchlist was the active filter, the combo box falls back to "All
                        // Watchlists" before the positions are reloaded.
                        UpdateWatchlistFilter();
                        RefreshDetailsGrid();
                    }
                }
            }
        }

        /// <summary>
        /// Tools > Export to CSV
        /// </summary>
        private void ExportCSV_Click(object sender, RoutedEventArgs e)
        {
            // Checks the bound collections. The positions collection is the filtered view, but the
            // export itself writes every position in _allPositions.
            if (!_summaryCollection.Any() && !_positionsCollection.Any())
            {
                BrivaNex.Services.ThemedMessageBox.Show(this, "No data to export.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The suggested file name is stamped with the local date and time in yyyyMMdd_HHmmss
            // form, so repeated exports get distinct names.
            var dialog = new SaveFileDialog
            {
                Title = "Export to CSV",
                Filter = "CSV Files (*.csv)|*.csv|All Files (*.*)|*.*",
                DefaultExt = "csv",
                FileName = $"rotation_positions_{DateTime.Now:yyyyMMdd_HHmmss}.csv"
            };

            if (dialog.ShowDialog() == true)
            {
                ExportToCSV(dialog.FileName);
            }
        }

        /// <summary>
        /// Tools > Set Default End Date
        /// </summary>
        private void SetDefaultEndDate_Click(object sender, RoutedEventArgs e)
        {
            // The dialog starts from the current default date and the permanence flag.
            var dialog = new SetDefaultEndDateDialog(_settings.DefaultEndDate, _settings.IsPermanent);
            dialog.Owner = this;

            if (dialog.ShowDialog() == true)
            {
                // Clearing sets the date to null, but it is written to disk only in permanent
                // mode. A session-only clear leaves the settings file as it was, so a date saved
                // earlier as permanent is read back on the next start.
                if (dialog.ClearRequested)
                {
                    // User wants to clear the default
                    _settings.DefaultEndDate = null;
                    _settings.IsPermanent = dialog.IsPermanent;
                    _settings.LastUpdated = DateTime.Now;

                    if (dialog.IsPermanent)
                    {
                        SaveSettings();
                    }

                    BrivaNex.Services.ThemedMessageBox.Show(this, 
                        "Default End Date cleared successfully.", 
                        "Default Cleared", 
                        MessageBoxButton.OK, 
                        MessageBoxImage.Information);
                }
                else
                {
                    // Setting a date always updates the in-memory settings, which
                    // GetDefaultEndDate hands to newly added watchlists. SaveSettings runs only in
                    // permanent mode.
                    _settings.DefaultEndDate = dialog.SelectedEndDate;
                    _settings.IsPermanent = dialog.IsPermanent;
                    _settings.LastUpdated = DateTime.Now;

                    string mode = dialog.IsPermanent ? "permanent" : "temporary (session only)";

                    if (dialog.IsPermanent)
                    {
                        SaveSettings();

                        // If there are existing watchlists, offer to apply to all
                        if (_currentPortfolio != null && _currentPortfolio.Watchlists.Any())
                        {
                            // The offer to overwrite existing watchlists comes only in permanent
                            // mode, and only when the current portfolio has at least one
                            // watchlist.
                            var result = BrivaNex.Services.ThemedMessageBox.Show(this, 
                                $"Apply End Date {dialog.SelectedEndDate:yyyy-MM-dd} to all {_currentPortfolio.Watchlists.Count} watchlists in the current portfolio?\n\n" +
                                "This will update all watchlist end dates to show the latest prices.",
                                "Apply to All Watchlists?",
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Question);

                            if (result == MessageBoxResult.Yes)
                            {
                                int updatedCount = 0;
                                // Every watchlist gets the date, active or not, so updatedCount
                                // ends equal to Watchlists.Count.
                                foreach (var wl in _currentPortfolio.Watchlists)
                                {
                                    wl.EndDate = dialog.SelectedEndDate.Value;
                                    updatedCount++;
                                }

                                // The change lives in the portfolio object only. It reaches disk
                                // through a portfolio save, which the message below reminds the
                                // user about.
                                _isModified = true;
                                RefreshSummaryGrid();

                                BrivaNex.Services.ThemedMessageBox.Show(this, 
                                    $"Updated {updatedCount} watchlist(s) with End Date {dialog.SelectedEndDate:yyyy-MM-dd}.\n\n" +
                                    "Don't forget to save the portfolio (File → Save) to persist these changes.",
                                    "Watchlists Updated",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);
                            }
                        }
                    }

                    // This confirmation appears in both modes, after the apply-to-all prompts when
                    // they occur.
                    BrivaNex.Services.ThemedMessageBox.Show(this, 
                        $"Default End Date set to {dialog.SelectedEndDate:yyyy-MM-dd} ({mode}).", 
                        "Default Set", 
                        MessageBoxButton.OK, 
                        MessageBoxImage.Information);
                }
            }
        }

        /// <summary>
        /// Help > About
        /// </summary>
        private void About_Click(object sender, RoutedEventArgs e)
        {
            BrivaNex.Services.ThemedMessageBox.Show(this, 
                "Rotation Control Center\nVersion 1.0\n\nManage multiple rotation portfolios with live P&L tracking.", 
                "About", 
                MessageBoxButton.OK, 
                MessageBoxImage.Information);
        }

        #endregion

        #region Scanning

        /// <summary>
        /// Scan only the selected watchlists
        /// </summary>
        private async Task ScanSelectedWatchlists()
        {
            if (_currentPortfolio == null)
            {
                BrivaNex.Services.ThemedMessageBox.Show(this, "Please load or create a portfolio first.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Get selected watchlists from the DataGrid
            var selectedSummaries = dgvSummary.SelectedItems.Cast<WatchlistSummary>().ToList();
            // Nothing is scanned without at least one selected row.
            if (!selectedSummaries.Any())
            {
                BrivaNex.Services.ThemedMessageBox.Show(this, "Please select watchlists to scan.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Get corresponding WatchlistConfigs
            var watchlistsToScan = _currentPortfolio.Watchlists
                .Where(w => selectedSummaries.Any(s => s.WatchlistName == w.WatchlistName))
                .ToList();

            // Selected rows are matched to configs by name, in portfolio order rather than
            // selection order. The Active flag is not consulted, so an inactive watchlist can be
            // scanned this way.
            await RunScan(watchlistsToScan);
        }

        /// <summary>
        /// Scan all active watchlists in current portfolio
        /// </summary>
        private async Task ScanAllWatchlists()
        {
            if (_currentPortfolio == null)
            {
                BrivaNex.Services.ThemedMessageBox.Show(this, "Please load or create a portfolio first.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Only the watchlists GetActiveWatchlists returns are scanned. RunScan makes the same
            // call at the end to choose its status text.
            var watchlistsToScan = _currentPortfolio.GetActiveWatchlists();

            if (!watchlistsToScan.Any())
            {
                BrivaNex.Services.ThemedMessageBox.Show(this, "No active watchlists to scan.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            await RunScan(watchlistsToScan);
        }

        /// <summary>
        /// Execute scan for the specified list of watchlists (shared logic)
        /// </summary>
        private async Task RunScan(List<WatchlistConfig> watchlistsToScan)
        {
            // If a scan is already in progress, this call returns without a message. The token
            // source is non-null only between its creation below and the finally block.
            if (_cancellationTokenSource != null)
                return;

            // The window enters a busy state here; the finally block restores the progress bar and
            // both scan buttons whatever the outcome.
            txtStatus.Text = "Scanning...";
            progressBar.Visibility = Visibility.Visible;
            progressBar.IsIndeterminate = true;
            btnRefresh.IsEnabled = false;
            btnRefreshSelected.IsEnabled = false;

            // This single token is passed to every backtest in the loop, so one cancel stops the
            // whole scan.
            _cancellationTokenSource = new CancellationTokenSource();

            try
            {
                // Track scanned positions for partial refresh merging
                var scannedPositions = new List<CurrentPosition>();

                // Each watchlist is scanned in turn: load its symbols, run a backtest, find the
                // symbols still held at the end, price them, then build positions, update the
                // config and cache a summary.
                foreach (var config in watchlistsToScan)
                {
                    // The per-watchlist try means one failing watchlist is reported and marked
                    // Error while the loop goes on with the rest.
                    try
                    {
                        txtStatus.Text = $"Scanning {config.WatchlistName}...";

                        // Load symbols
                        var symbols = ConfigMapper.LoadSymbolsFromFile(config.WatchlistFilePath);
                        // A watchlist with no symbols is skipped without a new summary. It still
                        // counts as scanned in the merge below, so any positions it had are
                        // removed.
                        if (!symbols.Any())
                            continue;

                        // Convert to BacktestConfiguration
                        var backtestConfig = ConfigMapper.ToBacktestConfiguration(config, symbols);

                        // Create strategy and allocation
                        var strategy = CreateStrategy(config.StrategyName, config.RegimeIndex, config.RegimeConfig);
                        // Unknown strategy or allocation names fall back to defaults in the
                        // factory methods below rather than failing.
                        var allocation = CreateAllocationStrategy(config.AllocationMethod);

                        // Create adapters
                        var webDataProvider = new Adapters.WebDataProviderAdapter();
                        var dataCompressor = new Adapters.DataCompressorAdapter();

                        // Run backtest
                        BrivaNex.RotationEngine.Models.BacktestResults results;

                        // With UseOffset, the backtest runs through OffsetBacktestEngine using an
                        // offset that HashBasedOffsetCalculator derives from the watchlist name
                        // and NumDays. Otherwise the plain BacktestEngine runs with the same
                        // configuration, strategy, allocation and adapters.
                        if (config.UseOffset)
                        {
                            var offsetCalc = new HashBasedOffsetCalculator();
                            int offset = offsetCalc.CalculateOffset(config.WatchlistName, config.NumDays);

                            var offsetEngine = new OffsetBacktestEngine(
                                backtestConfig, strategy, allocation, offset,
                                webDataProvider, dataCompressor);

                            // Cancelling the shared token surfaces as OperationCanceledException,
                            // which the per-watchlist catch lets through.
                            results = await offsetEngine.RunOffsetBacktestAsync(null, _cancellationTokenSource.Token);
                        }
                        else
                        {
                            var backtestEngine = new BacktestEngine(
                                backtestConfig, strategy, allocation,
                                webDataProvider, dataCompressor);

                            results = await backtestEngine.RunBacktestAsync(null, _cancellationTokenSource.Token);
                        }

                        // Extract positions
                        var openSymbols = PositionExtractor.GetOpenPositionSymbols(results);

                        // Fetch prices with config.EndDate awareness
                        txtStatus.Text = $"Fetching prices for {openSymbols.Count} positions in {config.WatchlistName}...";
                        // Prices are fetched only for the symbols left open, with the watchlist's
                        // EndDate and live-trading flag passed through. The returned priceDate is
                        // later handed to CreateSummary.
                        var (prices, priceDate) = await LivePriceService.GetCurrentPrices(openSymbols, config.EndDate, config.UseLiveTradingMode);

                        // Update positions with prices
                        var positions = PositionExtractor.GetOpenPositions(results, config.WatchlistName, prices);
                        // Positions are gathered here and merged into _allPositions only after the
                        // loop, so the details grid is not refilled with a half-finished scan.
                        scannedPositions.AddRange(positions);

                        // Update config with results
                        PositionExtractor.UpdateConfigFromResults(config, results);

                        // Store summary on config so RefreshSummaryGrid can display it
                        config.CachedSummary = PositionExtractor.CreateSummary(config, positions, priceDate);
                    }
                    catch (Exception ex) when (!(ex is OperationCanceledException))
                    {
                        // The filter on this catch keeps cancellation out of it. A cancel
                        // therefore leaves the loop and goes to the outer catch, which skips the
                        // merge and keeps _allPositions as it was.
                        BrivaNex.Services.ThemedMessageBox.Show(this, $"Error scanning {config.WatchlistName}: {ex.Message}", "Scan Error", MessageBoxButton.OK, MessageBoxImage.Warning);

                        // Mark as error in summary
                        if (config.CachedSummary == null)
                        {
                            // A watchlist with no cached summary gets a minimal one just to carry
                            // the Error status. An existing summary keeps its old figures with the
                            // status changed, and UpdateGrandTotals leaves Error rows out of the
                            // totals either way.
                            config.CachedSummary = new WatchlistSummary
                            {
                                WatchlistName = config.WatchlistName,
                                Strategy = config.StrategyName,
                                AllocationMethod = config.AllocationMethod,
                                Status = "Error"
                            };
                        }
                        else
                        {
                            config.CachedSummary.Status = "Error";
                        }
                    }
                }

                // Merge scanned positions into _allPositions (replace only scanned watchlists)
                var scannedWatchlistNames = watchlistsToScan.Select(w => w.WatchlistName).ToHashSet();
                // Every watchlist in the list counts as scanned, including ones that failed or had
                // no symbols, so their old positions go. For example, if _allPositions holds A:3,
                // B:2 and C:4, and a scan of A and B yields 5 positions for A while B fails, the
                // result is C:4 plus A:5, nine in all.
                _allPositions.RemoveAll(p => scannedWatchlistNames.Contains(p.WatchlistName));
                _allPositions.AddRange(scannedPositions);

                RefreshSummaryGrid();
                RefreshDetailsGrid();
                UpdateWatchlistFilter();

                txtLastRefresh.Text = $"Last Refresh: {DateTime.Now:yyyy-MM-dd HH:mm:ss}";
                // When the number of scanned names equals the number of active watchlists, the
                // shorter full-scan message is shown. Otherwise the partial message gives both
                // counts, for example "5 positions in 2 watchlist(s). 9 total positions."
                if (scannedWatchlistNames.Count == _currentPortfolio.GetActiveWatchlists().Count)
                    txtStatus.Text = $"Scan complete. {_allPositions.Count} total positions.";
                else
                    txtStatus.Text = $"Scan complete. {scannedPositions.Count} positions in {scannedWatchlistNames.Count} watchlist(s). {_allPositions.Count} total positions.";
            }
            catch (OperationCanceledException)
            {
                // Reached when an OperationCanceledException leaves the loop. No grids are
                // refreshed, so they keep the state they had before the scan.
                txtStatus.Text = "Scan cancelled.";
            }
            catch (Exception ex)
            {
                // Errors outside the per-watchlist handler, such as in the merge or refresh steps,
                // end up here.
                txtStatus.Text = "Scan failed.";
                BrivaNex.Services.ThemedMessageBox.Show(this, $"Scan failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                progressBar.Visibility = Visibility.Collapsed;
                progressBar.IsIndeterminate = false;
                btnRefresh.IsEnabled = true;
                btnRefreshSelected.IsEnabled = true;
                // Disposing and nulling the source clears the busy flag so the next scan can
                // start.
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Create strategy instance by name
        /// </summary>
        private BrivaNex.RotationEngine.Interfaces.IRebalancingStrategy CreateStrategy(string strategyName, 
            string regimeIndex = null, 
            BrivaNex.RotationEngine.Models.RegimeConfiguration regimeConfig = null)
        {
            // Names are matched exactly, and any other value, including null, yields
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
        /// Create allocation strategy instance by name
        /// </summary>
        private BrivaNex.RotationEngine.Interfaces.IAllocationStrategy CreateAllocationStrategy(string allocationMethod)
        {
            // Only exact matches are recognised. Any other name, including null, falls back to
            // CompoundingAllocationStrategy, the same result as "Compounding".
            return allocationMethod switch
            {
                "Fixed Amount" => new FixedAllocationStrategy(),
                "Compounding" => new CompoundingAllocationStrategy(),
                _ => new CompoundingAllocationStrategy()
            };
        }

        #endregion

        #region UI Update Methods

        /// <summary>
        /// Refresh summary grid with current portfolio data
        /// </summary>
        private void RefreshSummaryGrid()
        {
            // Unsubscribe from old items
            foreach (var item in _summaryCollection)
                item.PropertyChanged -= OnSummaryItemPropertyChanged;

            // Cached summaries are the same objects on every rebuild, so handlers are detached
            // from the old items before clearing. Without that step, a reused summary would
            // collect one more PropertyChanged handler per refresh.
            _summaryCollection.Clear();

            if (_currentPortfolio?.Watchlists != null)
            {
                foreach (var watchlist in _currentPortfolio.Watchlists)
                {
                    WatchlistSummary summary;

                    // A summary cached by a scan is shown as is. A config with no cached summary
                    // gets a fresh placeholder with status "Not Scanned" that copies the config's
                    // Active flag.
                    if (watchlist.CachedSummary != null)
                    {
                        summary = watchlist.CachedSummary;
                    }
                    else
                    {
                        summary = new WatchlistSummary
                        {
                            WatchlistName = watchlist.WatchlistName,
                            Strategy = watchlist.StrategyName,
                            AllocationMethod = watchlist.AllocationMethod,
                            IsActive = watchlist.Active,
                            Status = "Not Scanned"
                        };
                    }

                    // Subscribe to track Active checkbox changes
                    summary.PropertyChanged += OnSummaryItemPropertyChanged;
                    // This subscription lets ticking the Active box in the grid flow back to the
                    // config through OnSummaryItemPropertyChanged.
                    _summaryCollection.Add(summary);
                }
            }

            UpdateGrandTotals();
        }

        /// <summary>
        /// Writes the grid's IsActive value back to the matching config. Only IsActive changes are
        /// handled, the config is found by ordinal name match, and the modified flag is set only
        /// when the value really differs, so a notification that repeats the current value does not
        /// mark the portfolio changed.
        /// </summary>
        private void OnSummaryItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(WatchlistSummary.IsActive))
                return;

            if (!(sender is WatchlistSummary summary))
                return;

            if (_currentPortfolio?.Watchlists == null)
                return;

            var config = _currentPortfolio.Watchlists
                .FirstOrDefault(w => string.Equals(w.WatchlistName, summary.WatchlistName, StringComparison.Ordinal));
            if (config == null)
                return;

            if (config.Active == summary.IsActive)
                return;

            config.Active = summary.IsActive;
            _isModified = true;
        }

        /// <summary>
        /// Update grand totals at bottom
        /// </summary>
        private void UpdateGrandTotals()
        {
            // Only rows with scan data are summed; rows whose Status is "Not Scanned" or "Error"
            // add nothing.
            double totalCapital = 0;
            double totalValue = 0;
            double totalPnL = 0;

            foreach (var summary in _summaryCollection)
            {
                // Only count rows with data (skip Not Scanned and Error)
                if (summary.Status != "Not Scanned" && summary.Status != "Error")
                {
                    totalCapital += summary.Capital;
                    totalValue += summary.TotalValue;
                    totalPnL += summary.TotalPnL;
                }
            }

            // Cost is derived rather than summed: total value minus P&L. For example, a total
            // value of 110,000 with P&L of 10,000 gives a cost of 100,000.
            double totalCost = totalValue - totalPnL;
            // Amounts are shown in rupees with thousands separators and no decimals (N0 format).
            txtTotalCapital.Text = $"Capital: ₹{totalCapital:N0}";
            txtTotalCost.Text = $"Cost: ₹{totalCost:N0}";
            txtTotalValue.Text = $"Total Value: ₹{totalValue:N0}";
            txtTotalPnL.Text = $"P&L: ₹{totalPnL:N0}";
            // Zero P&L counts as a gain and is shown in dark green.
            txtTotalPnL.Foreground = totalPnL >= 0 ? new SolidColorBrush(Colors.DarkGreen) : new SolidColorBrush(Colors.DarkRed);
        }

        /// <summary>
        /// Refresh details grid with all positions
        /// </summary>
        private void RefreshDetailsGrid()
        {
            // The collection is cleared and refilled in place, so the grid stays bound to the same
            // object.
            _positionsCollection.Clear();

            string filterWatchlist = cmbWatchlistFilter.SelectedItem as string;
            
            IEnumerable<CurrentPosition> filteredPositions;
            // A null selection and the "All Watchlists" entry both mean no filter. Any other entry
            // is treated as a watchlist name and matched exactly.
            if (!string.IsNullOrEmpty(filterWatchlist) && filterWatchlist != "All Watchlists")
            {
                filteredPositions = _allPositions.Where(p => p.WatchlistName == filterWatchlist);
            }
            else
            {
                filteredPositions = _allPositions;
            }

            foreach (var position in filteredPositions)
            {
                _positionsCollection.Add(position);
            }
        }

        /// <summary>
        /// Update watchlist filter dropdown
        /// </summary>
        private void UpdateWatchlistFilter()
        {
            // The selected name is remembered before the items are cleared, since clearing loses
            // the selection.
            string currentSelection = cmbWatchlistFilter.SelectedItem as string;

            cmbWatchlistFilter.Items.Clear();
            // "All Watchlists" is always item 0, which RefreshDetailsGrid reads as no filter and
            // the fallback below selects.
            cmbWatchlistFilter.Items.Add("All Watchlists");

            if (_currentPortfolio?.Watchlists != null)
            {
                foreach (var watchlist in _currentPortfolio.Watchlists)
                {
                    cmbWatchlistFilter.Items.Add(watchlist.WatchlistName);
                }
            }

            // Restore selection if still valid
            if (!string.IsNullOrEmpty(currentSelection) && cmbWatchlistFilter.Items.Contains(currentSelection))
            {
                // The previous filter stays in effect only if a watchlist with that name still
                // exists; otherwise the selection resets to index 0.
                cmbWatchlistFilter.SelectedItem = currentSelection;
            }
            else
            {
                cmbWatchlistFilter.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Update UI after loading portfolio
        /// </summary>
        private void UpdateUIAfterLoad()
        {
            if (_currentPortfolio != null)
            {
                Title = $"Rotation Control Center - {_currentPortfolio.PortfolioName}";
                txtPortfolioName.Text = _currentPortfolio.PortfolioName;
                RefreshSummaryGrid();
                RefreshDetailsGrid();
                UpdateWatchlistFilter();
                // Loading or creating a portfolio resets the modified flag, since the in-memory
                // state is then treated as matching its source.
                _isModified = false;
            }
            else
            {
                Title = "Rotation Control Center";
                txtPortfolioName.Text = "No Portfolio Loaded";
                // With no portfolio, only the bound collections are emptied; _allPositions is not
                // touched here.
                _summaryCollection.Clear();
                _positionsCollection.Clear();
            }
        }

        #endregion

        #region Portfolio File Operations

        /// <summary>
        /// Load portfolio from file
        /// </summary>
        private void LoadPortfolioFromFile(string filePath)
        {
            try
            {
                // _currentPortfolio is replaced only if LoadPortfolio returns without throwing. On
                // an exception, the previous portfolio and its positions stay as they were.
                _currentPortfolio = PortfolioManager.LoadPortfolio(filePath);
                // Positions from the previous portfolio are discarded, so the new one shows no
                // positions until it is scanned.
                _allPositions.Clear();
                _currentFilePath = filePath;
                UpdateUIAfterLoad();
                // Rebuilds the recent-files menu from what PortfolioManager reports after the
                // load.
                AddToRecentPortfolios(filePath);

                BrivaNex.Services.ThemedMessageBox.Show(this, 
                    $"Portfolio '{_currentPortfolio.PortfolioName}' loaded successfully.", 
                    "Portfolio Loaded", 
                    MessageBoxButton.OK, 
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                BrivaNex.Services.ThemedMessageBox.Show(this, $"Failed to load portfolio: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Save portfolio to file
        /// </summary>
        private void SavePortfolioToFile(string filePath)
        {
            try
            {
                // The path and the modified flag change only after SavePortfolio returns. A failed
                // save leaves _isModified set, and CheckUnsavedChanges relies on that.
                PortfolioManager.SavePortfolio(_currentPortfolio, filePath);
                _currentFilePath = filePath;
                _isModified = false;
                AddToRecentPortfolios(filePath);

                BrivaNex.Services.ThemedMessageBox.Show(this, "Portfolio saved successfully.", "Save Complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                BrivaNex.Services.ThemedMessageBox.Show(this, $"Failed to save portfolio: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Check for unsaved changes and prompt user
        /// </summary>
        private bool CheckUnsavedChanges()
        {
            // Returns true when it is fine to go on. Without unsaved changes or without a
            // portfolio, there is no prompt.
            if (_isModified && _currentPortfolio != null)
            {
                var result = BrivaNex.Services.ThemedMessageBox.Show(this, 
                    "Current portfolio has unsaved changes. Save before continuing?", 
                    "Unsaved Changes", 
                    MessageBoxButton.YesNoCancel, 
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    // Yes runs the normal save path, which opens Save As for a portfolio without a
                    // path. If that dialog is cancelled or the save fails, _isModified stays true
                    // and the caller is stopped.
                    SavePortfolio_Click(null, null);
                    return !_isModified;
                }
                else if (result == MessageBoxResult.Cancel)
                {
                    return false; // Cancel
                }
            }
            // A No answer also reaches here: the changes are discarded and the caller goes on.
            return true;
        }

        /// <summary>
        /// Load recent portfolios menu
        /// </summary>
        private void LoadRecentPortfoliosMenu()
        {
            // The menu is rebuilt from scratch each time, so old items and their Click handlers go
            // with it.
            mnuRecentPortfolios.Items.Clear();

            // At most five paths are requested from PortfolioManager, and they are shown in the
            // order it returns them.
            var recentFiles = PortfolioManager.GetRecentPortfolios(5);

            if (!recentFiles.Any())
            {
                // A disabled placeholder keeps the submenu from appearing empty.
                var emptyItem = new MenuItem { Header = "(No recent portfolios)", IsEnabled = false };
                mnuRecentPortfolios.Items.Add(emptyItem);
                return;
            }

            foreach (var filePath in recentFiles)
            {
                // The header shows only the file name without extension; the full path is carried
                // in Tag for the click handler.
                var menuItem = new MenuItem
                {
                    Header = System.IO.Path.GetFileNameWithoutExtension(filePath),
                    Tag = filePath
                };
                menuItem.Click += RecentPortfolio_Click;
                mnuRecentPortfolios.Items.Add(menuItem);
            }
        }

        /// <summary>
        /// Recent portfolio menu item click
        /// </summary>
        private void RecentPortfolio_Click(object sender, RoutedEventArgs e)
        {
            // Items without a string Tag, such as the placeholder, are ignored.
            if (sender is MenuItem menuItem && menuItem.Tag is string filePath)
            {
                if (CheckUnsavedChanges())
                {
                    LoadPortfolioFromFile(filePath);
                }
            }
        }

        /// <summary>
        /// Add to recent portfolios
        /// </summary>
        private void AddToRecentPortfolios(string filePath)
        {
            // Just refresh the menu
            LoadRecentPortfoliosMenu();
        }

        #endregion

        #region Export

        /// <summary>
        /// Export data to CSV
        /// </summary>
        private void ExportToCSV(string filePath)
        {
            try
            {
                var lines = new List<string>();

                // Summary section
                lines.Add("=== SUMMARY ===");
                // The file holds two blocks, each with a marker line and its own header row,
                // separated by a blank line.
                lines.Add("Watchlist,Strategy,Allocation,Positions,Total Value,P&L ($),P&L (%),Next Rebalance,Status");
                foreach (var summary in _summaryCollection)
                {
                    // Values are joined with plain commas, and money and percentage figures use
                    // two decimals (F2 format).
                    lines.Add($"{summary.WatchlistName},{summary.Strategy},{summary.AllocationMethod}," +
                              $"{summary.PositionCount},{summary.TotalValue:F2},{summary.TotalPnL:F2}," +
                              $"{summary.TotalPnLPct:F2},{summary.NextRebalanceDisplay},{summary.Status}");
                }

                lines.Add(""); // Blank line
                lines.Add("=== POSITIONS ===");
                lines.Add("Watchlist,Symbol,Entry Date,Entry Price,Current Price,Shares,Market Value,P&L ($),P&L (%)");
                // Positions come from _allPositions rather than the filtered grid, so the export
                // covers every watchlist whatever the filter shows.
                foreach (var position in _allPositions)
                {
                    lines.Add($"{position.WatchlistName},{position.Symbol},{position.EntryDate:yyyy-MM-dd}," +
                              $"{position.EntryPrice:F2},{position.CurrentPrice:F2},{position.Shares}," +
                              $"{position.MarketValue:F2},{position.UnrealizedPnL:F2},{position.UnrealizedPnLPct:F2}");
                }

                // File.WriteAllLines creates or overwrites the file; any I/O error is shown by the
                // catch below.
                File.WriteAllLines(filePath, lines);
                BrivaNex.Services.ThemedMessageBox.Show(this, $"Data exported successfully to:\n{filePath}", "Export Complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                BrivaNex.Services.ThemedMessageBox.Show(this, $"Export failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Double-click a summary row to open the Details view filtered for that watchlist.
        /// </summary>
        private void SummaryGrid_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var summary = dgvSummary.SelectedItem as WatchlistSummary;
            // Nothing happens when no summary row is selected.
            if (summary == null)
                return;

            // Selecting the name in the combo box sets the details filter before the details panel
            // is shown.
            cmbWatchlistFilter.SelectedItem = summary.WatchlistName;
            // Passing null sender and args works because DetailsView_Click reads neither.
            DetailsView_Click(null, null);
        }

        /// <summary>
        /// Watchlist filter changed
        /// </summary>
        private void WatchlistFilter_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Rebuilds the details list for whatever the combo box now holds.
            RefreshDetailsGrid();
        }

        /// <summary>
        /// Window closing - check for unsaved changes and cancel any running scan
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancellation is requested before the unsaved-changes prompt, so a running scan is
            // told to stop even if the close is then called off.
            _cancellationTokenSource?.Cancel();

            if (!CheckUnsavedChanges())
            {
                // Setting Cancel keeps the window open when the user cancels the prompt or a
                // requested save does not complete.
                e.Cancel = true;
            }
        }

        #endregion

        #region Dialog Helpers

        /// <summary>
        /// Shows a simple input dialog
        /// </summary>
        private string ShowInputDialog(string prompt, string title, string defaultValue)
        {
            // Builds a small modal window in code: a prompt, a text box prefilled with
            // defaultValue, and OK and Cancel buttons, centred on this window.
            var dialog = new System.Windows.Window
            {
                Title = title,
                Width = 400,
                Height = 150,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize
            };

            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var stackPanel = new StackPanel { Margin = new Thickness(10) };
            stackPanel.Children.Add(new TextBlock { Text = prompt, Margin = new Thickness(0, 0, 0, 10) });

            var textBox = new TextBox { Text = defaultValue };
            stackPanel.Children.Add(textBox);

            Grid.SetRow(stackPanel, 0);
            grid.Children.Add(stackPanel);

            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(10)
            };

            // IsDefault lets Enter confirm, and IsCancel on the other button lets Escape cancel.
            var okButton = new Button
            {
                Content = "OK",
                Width = 75,
                Margin = new Thickness(0, 0, 10, 0),
                IsDefault = true
            };
            // Setting DialogResult to true is what makes ShowDialog return true below. Cancel or
            // closing the window yields something other than true, which maps to null.
            okButton.Click += (s, e) => { dialog.DialogResult = true; dialog.Close(); };
            buttonPanel.Children.Add(okButton);

            var cancelButton = new Button
            {
                Content = "Cancel",
                Width = 75,
                IsCancel = true
            };
            cancelButton.Click += (s, e) => { dialog.DialogResult = false; dialog.Close(); };
            buttonPanel.Children.Add(cancelButton);

            Grid.SetRow(buttonPanel, 1);
            grid.Children.Add(buttonPanel);

            dialog.Content = grid;
            textBox.Focus();
            // The default text is selected, so typing replaces it.
            textBox.SelectAll();

            // Only OK returns the text, which may still be empty or whitespace; callers check for
            // that.
            return dialog.ShowDialog() == true ? textBox.Text : null;
        }

        #endregion

        #region Settings Management

        /// <summary>
        /// Loads settings from JSON file
        /// </summary>
        private void LoadSettings()
        {
            // Any read or parse error falls back to fresh settings, so _settings is not left null.
            try
            {
                string settingsPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SETTINGS_FILE_NAME);

                if (File.Exists(settingsPath))
                {
                    string json = File.ReadAllText(settingsPath);
                    // Deserializing the JSON literal null gives null, which the null-coalescing
                    // operator replaces with fresh settings.
                    _settings = Newtonsoft.Json.JsonConvert.DeserializeObject<RotationControlCenterSettings>(json) 
                        ?? new RotationControlCenterSettings();

                    // If not permanent, clear the date (it should be temporary for this session)
                    if (!_settings.IsPermanent)
                    {
                        // A stored date whose IsPermanent flag is false is ignored, so a temporary
                        // date does not carry into a new session.
                        _settings.DefaultEndDate = null;
                    }
                }
                else
                {
                    _settings = new RotationControlCenterSettings();
                }
            }
            catch (Exception)
            {
                _settings = new RotationControlCenterSettings();
            }
        }

        /// <summary>
        /// Saves settings to JSON file
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                string settingsPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SETTINGS_FILE_NAME);
                // Newtonsoft.Json writes indented output, and WriteAllText replaces the whole file
                // each time.
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(_settings, Newtonsoft.Json.Formatting.Indented);
                File.WriteAllText(settingsPath, json);
            }
            catch (Exception ex)
            {
                // Save errors are shown but not rethrown, so the in-memory settings stay in use
                // for the rest of the session.
                BrivaNex.Services.ThemedMessageBox.Show(this, $"Failed to save settings: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Gets the default end date from settings
        /// </summary>
        public DateTime? GetDefaultEndDate()
        {
            // Returns null when no default is set. The null-conditional operator also covers
            // _settings being null before LoadSettings has run.
            return _settings?.DefaultEndDate;
        }

        #endregion
        #region Themed Message Helpers

        /// <summary>
        /// ThemedMessageBox-styled informational popup with AccentBrush icon and properly themed OK button.
        /// </summary>
        private void ShowThemedInfo(string title, string message)
        {
            // Modal information popup built in code. It sizes to its content between 360 and 520
            // device-independent pixels wide and stays off the taskbar.
            var dlg = new System.Windows.Window
            {
                Title = title,
                SizeToContent = System.Windows.SizeToContent.WidthAndHeight,
                MinWidth = 360,
                MaxWidth = 520,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = System.Windows.ResizeMode.NoResize,
                ShowInTaskbar = false
            };

            var rootGrid = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0) };
            rootGrid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            rootGrid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });

            // Row 0: Content
            var contentPanel = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new System.Windows.Thickness(20, 18, 20, 18)
            };

            var iconBlock = new System.Windows.Controls.TextBlock
            {
                Text = "ℹ",
                FontSize = 26,
                Margin = new System.Windows.Thickness(0, 0, 14, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Top
            };
            // SetResourceReference looks the brush up by key as a dynamic resource, so colours
            // follow the active theme resources and update if those resources change.
            iconBlock.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "AccentBrush");

            var msgBlock = new System.Windows.Controls.TextBlock
            {
                Text = message,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                FontSize = 13
            };
            msgBlock.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "PrimaryTextBrush");

            contentPanel.Children.Add(iconBlock);
            contentPanel.Children.Add(msgBlock);
            System.Windows.Controls.Grid.SetRow(contentPanel, 0);
            rootGrid.Children.Add(contentPanel);

            // Row 1: OK button
            var buttonBorder = new System.Windows.Controls.Border
            {
                Padding = new System.Windows.Thickness(12, 8, 12, 8),
                BorderThickness = new System.Windows.Thickness(0, 1, 0, 0)
            };
            buttonBorder.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "PanelBackgroundBrush");
            buttonBorder.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "BorderBrush");

            var okButton = new System.Windows.Controls.Button
            {
                Content = "OK",
                MinWidth = 80,
                Padding = new System.Windows.Thickness(12, 4, 12, 4),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                IsDefault = true
            };
            okButton.SetResourceReference(System.Windows.Controls.Button.BackgroundProperty, "AccentBrush");
            okButton.SetResourceReference(System.Windows.Controls.Button.ForegroundProperty, "AccentForegroundBrush");
            // OK only closes the window. DialogResult is not set, and the caller ignores the
            // ShowDialog result.
            okButton.Click += (s, e) => dlg.Close();

            buttonBorder.Child = okButton;
            System.Windows.Controls.Grid.SetRow(buttonBorder, 1);
            rootGrid.Children.Add(buttonBorder);

            dlg.Content = rootGrid;
            // ShowDialog blocks until the popup closes, so the caller continues only after the
            // user dismisses it.
            dlg.ShowDialog();
        }

        #endregion
    }
}
