/*
 * Drives a WPF window that lists watchlists, shows the symbols of the chosen one, and runs scans
 * over them in two ways: a single scan written into the main symbols grid, and concurrent scan
 * sessions each shown in its own tab or detached window. Selecting a watchlist loads its items,
 * preloads web bar data for the current source and rebinds the grid; running a scan then fills
 * RawDataCacheManager per symbol, optionally compresses the bars, and hands them to
 * ScanIndicatorEngine or ConcurrentScanManager. Live polling feeds new bars back into the same
 * cache and reruns the scan. Session events from the shared ConcurrentScanManager are marshalled
 * to the UI thread to create and refresh tabs, while _sessionTabs and _detachedWindows track where
 * each session is shown. SymbolSelected reports double-clicked or arrowed symbols together with
 * the current data source.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Newtonsoft.Json;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.IO;
using BrivaNex.Common;
using BrivaNex.Services;
using BrivaNex.Models;
using BrivaNex.Managers;
using BrivaNex.Core;

using BrivaNex.ScanEngine;
using WebDataProvider = BrivaNex.Services.WebDataProvider;

namespace BrivaNex
{
    public partial class WatchlistWindow : Window
    {

        /// <summary>
        /// The watchlist whose items the symbols grid shows; it is set first thing in
        /// LoadWatchlist, and RunScan_Click, StartNewScan_Click and Refresh_Click refuse to run
        /// while it is null or has no items.
        /// </summary>
        private WatchlistCollection _currentWatchlist;
        /// <summary>
        /// Default collection view over the loaded watchlist's items, reassigned on every
        /// LoadWatchlist call.
        /// </summary>
        private ICollectionView _symbolsView;
        /// <summary>
        /// Default view over WatchlistManager's watchlist collection; LoadWatchlists attaches
        /// WatchlistFilter to it and the search box's TextChanged handler refreshes it. It stays
        /// null until the Loaded event runs LoadWatchlists, which is why that refresh uses a
        /// null-conditional call.
        /// </summary>
        private ICollectionView _watchlistsView;
        /// <summary>
        /// Name of the selected data source, compared by exact string with "WebEOD", "Web30m" and
        /// "Web5m" to choose a preload method. DataSourceComboBox_SelectionChanged replaces it
        /// whenever the selected item is a string, and every SymbolSelected event carries it.
        /// </summary>
        private string _currentDataSource = "WebEOD";
        /// <summary>
        /// Set only after RunScan_Click finishes its scan and polling setup, and cleared by
        /// CloseScan_Click; while true, LoadWatchlist reruns the named scan on each newly loaded
        /// watchlist, and the source and compression handlers ask the user to click Run Scan.
        /// </summary>
        private bool _isScanActive = false;
        /// <summary>
        /// Name of the scan chosen in the Load Scan dialog; LoadWatchlist looks the scan up again
        /// by this name in scanManager, and UpdateStatusBar shows it marked Selected or Active.
        /// </summary>
        private string _currentScanName = string.Empty;
        /// <summary>
        /// Scan registry for the single-session path: the Load Scan dialog lists from it and
        /// ScanIndicatorEngine receives it. The multi-session dialog uses the
        /// ConcurrentScanManager's own ScanManager instead.
        /// </summary>
        private ScanManager scanManager = new ScanManager();
        /// <summary>
        /// Compression code in effect for the running single-session scan, stored by RunScan_Click
        /// only on success and reset by CloseScan_Click. LoadWatchlist reuses this value rather
        /// than reading the combo box, so changing the combo alone does not alter an active scan.
        /// </summary>
        private int _currentCompressionInterval = 0; // 0 = Raw, positive = minutes, negative for special intervals
        // Watchlist and source that the running live polling reads; a later StartLivePolling call switches it
        private BrivaNex.Models.WatchlistCollection _pollingWatchlist;
        /// <summary>
        /// Source name captured together with _pollingWatchlist when polling starts, so the poll
        /// keeps reading the source the scan loaded even if the combo box changes afterwards.
        /// </summary>
        private string _pollingDataSource;
        /// <summary>
        /// True until the Loaded event; while set, DataSourceComboBox_SelectionChanged only records
        /// the source and updates the status bar, so a selection made during construction cannot
        /// open the WebEOD prompt or start a load.
        /// </summary>
        private bool _isInitializing = true; // Track if we're still initializing
        private bool _isKeyboardNavigation = false; // Track if we just did keyboard navigation
        /// <summary>
        /// Gate for UpdateStatusBar, which writes nothing until the Loaded handler sets this.
        /// </summary>
        private bool _isLoaded = false; // Track if window has finished loading
        /// <summary>
        /// Scan picked in the Load Scan dialog but not yet run; RunScan_Click requires it, and the
        /// live polling callback passes its value at the moment of each update.
        /// </summary>
        private IScan? _selectedScan = null; // Store selected scan without running it
        
        // Multi-session support
        private ConcurrentScanManager? _concurrentScanManager = null;
        /// <summary>
        /// Maps each session id to the tab showing it. Lookups from a tab go the other way with
        /// FirstOrDefault, which yields Guid.Empty when no entry matches, hence the Guid.Empty
        /// checks in the tab commands. UpdateTabForSession ignores an id missing from here, such as
        /// a detached session.
        /// </summary>
        private Dictionary<Guid, TabItem> _sessionTabs = new();
        /// <summary>
        /// Sessions currently shown in a ScanResultWindow; DetachTabToWindow moves an id from
        /// _sessionTabs to here, and ReattachWindow moves it back by building a new tab.
        /// </summary>
        private Dictionary<Guid, ScanResultWindow> _detachedWindows = new();

        /// <summary>
        /// Raised with a symbol and _currentDataSource on double-click, on arrow-key navigation in
        /// the symbols grid, and for double-clicks forwarded from detached windows.
        /// </summary>
        public event SymbolSelectedEventHandler? SymbolSelected;

        public delegate void SymbolSelectedEventHandler(string symbol, string dataSource);

        /// <summary>
        /// The placeholder handling, the data source list and the scan session subscriptions are
        /// set up here; the watchlists themselves load only in the Loaded handler, after the flags
        /// that gate status updates and source changes are cleared.
        /// </summary>
        public WatchlistWindow()
        {
            InitializeComponent();
            
            // Set up default search box text
            WatchlistSearchBox.Text = "Search watchlists...";
            // The placeholder is real text in the box, so focus clears it only while it still
            // equals the placeholder literal; WatchlistFilter compares against the same literal
            // and treats it as no search.
            WatchlistSearchBox.GotFocus += (s, e) =>
            {
                if (WatchlistSearchBox.Text == "Search watchlists...")
                {
                    WatchlistSearchBox.Text = "";
                }
            };
            // Whitespace-only text is replaced by the placeholder when focus leaves, which
            // WatchlistFilter then treats as showing all watchlists.
            WatchlistSearchBox.LostFocus += (s, e) =>
            {
                if (string.IsNullOrWhiteSpace(WatchlistSearchBox.Text))
                {
                    WatchlistSearchBox.Text = "Search watchlists...";
                }
            };

            // Initialize UI
            DataSourceComboBox.ItemsSource = ChartDataSourceProvider.GetDataSources();
            // Setting the index here can raise the selection handler while _isInitializing is
            // still true, so that handler stops after recording the source.
            DataSourceComboBox.SelectedIndex = ChartDataSourceProvider.GetDefaultIndex();
            
            // Mark window as loaded for proper event handling
            this.Loaded += (s, e) =>
            {
                // Order matters: _isLoaded must be true before UpdateStatusBar runs, or that
                // method returns without writing anything.
                _isLoaded = true;
                _isInitializing = false; // Initialization is now complete
                UpdateStatusBar();
                LoadWatchlists();
            };

            // Add keyboard handling for DataGrid
            SymbolsDataGrid.PreviewKeyDown += SymbolsDataGrid_PreviewKeyDown;

            // The manager is a shared instance, so the handlers subscribed next receive events for
            // every session it runs.
            _concurrentScanManager = ConcurrentScanManager.Instance;
            SetupScanEventHandlers();
            UpdateResourceUsageDisplay();
        }

        /// <summary>
        /// Reads the symbol from either row type the grid can hold: a WatchlistItem when bound to
        /// the watchlist items, or a DataRowView when bound to a scan result table that has a
        /// Symbol column. An empty or missing symbol raises nothing and leaves focus alone.
        /// </summary>
        private void SymbolsDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            string? symbol = null;

            // Handle both legacy WatchlistItem and new DataRow
            if (SymbolsDataGrid.SelectedItem is WatchlistItem watchlistItem)
            {
                symbol = watchlistItem.Symbol;
            }
            else if (SymbolsDataGrid.SelectedItem is DataRowView rowView)
            {
                if (rowView.Row.Table.Columns.Contains("Symbol"))
                {
                    symbol = rowView["Symbol"]?.ToString();
                }
            }

            if (!string.IsNullOrEmpty(symbol))
            {
                // Store the selected index
                int selectedIndex = SymbolsDataGrid.SelectedIndex;

                // Raise event
                SymbolSelected?.Invoke(symbol, _currentDataSource);

                // Restore focus and selection after chart loads
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Restore focus to the datagrid
                    SymbolsDataGrid.Focus();

                    // Restore the exact same selection
                    if (selectedIndex >= 0 && selectedIndex < SymbolsDataGrid.Items.Count)
                    {
                        // The saved index is checked against the current item count because the
                        // grid's items can change between the click and this queued action; an
                        // index past the end is left unselected.
                        SymbolsDataGrid.SelectedIndex = selectedIndex;
                        SymbolsDataGrid.ScrollIntoView(SymbolsDataGrid.Items[selectedIndex]);
                    }
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Double-click handler attached to each scan tab's DataGrid in CreateTabForSession; unlike
        /// the main grid handler it accepts only DataRowView rows, since the session tabs bind
        /// their grids to DataTable views.
        /// </summary>
        private void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is DataGrid dataGrid)
            {
                string? symbol = null;

                // Get the symbol from the selected DataRow
                if (dataGrid.SelectedItem is DataRowView rowView)
                {
                    if (rowView.Row.Table.Columns.Contains("Symbol"))
                    {
                        symbol = rowView["Symbol"]?.ToString();
                    }
                }

                if (!string.IsNullOrEmpty(symbol))
                {
                    int selectedIndex = dataGrid.SelectedIndex;
                    SymbolSelected?.Invoke(symbol, _currentDataSource);

                    // Restore focus and selection after chart loads
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        dataGrid.Focus();
                        // Same bounds check as the main grid: the restore runs after the
                        // subscribers, and an index that is no longer valid is skipped.
                        if (selectedIndex >= 0 && selectedIndex < dataGrid.Items.Count)
                        {
                            dataGrid.SelectedIndex = selectedIndex;
                            dataGrid.ScrollIntoView(dataGrid.Items[selectedIndex]);
                        }
                    }), System.Windows.Threading.DispatcherPriority.Background);
                }
            }
        }

        /// <summary>
        /// Replaces the grid's own arrow-key handling with wrap-around movement and raises
        /// SymbolSelected for each move, so arrowing through the list updates subscribers one
        /// symbol at a time. With 5 items, Down on index 4 goes to 0 and Up on index 0 goes to 4;
        /// with no selection (index -1), Down picks 0 and Up picks 4.
        /// </summary>
        private void SymbolsDataGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Handle up/down arrow keys while keeping focus on DataGrid
            if (e.Key == Key.Down || e.Key == Key.Up)
            {
                int currentIndex = SymbolsDataGrid.SelectedIndex;
                int nextIndex = currentIndex;
                int itemCount = SymbolsDataGrid.Items.Count;

                // An empty grid returns before Handled is set, so the default key behavior still
                // runs.
                if (itemCount == 0) return;

                if (e.Key == Key.Down)
                {
                    // Move down with circular wrap
                    if (currentIndex < itemCount - 1)
                    {
                        nextIndex = currentIndex + 1;
                    }
                    else
                    {
                        nextIndex = 0; // Wrap to first item
                    }
                }
                else if (e.Key == Key.Up)
                {
                    // Move up with circular wrap
                    if (currentIndex > 0)
                    {
                        nextIndex = currentIndex - 1;
                    }
                    else
                    {
                        nextIndex = itemCount - 1; // Wrap to last item
                    }
                }

                // Handle the event to prevent default behavior
                e.Handled = true;

                // Set the new selection
                SymbolsDataGrid.SelectedIndex = nextIndex;

                // Ensure the selected item is visible
                SymbolsDataGrid.ScrollIntoView(SymbolsDataGrid.Items[nextIndex]);

                // Handle specific item types to get the symbol
                string symbol = null;
                // SelectedIndex has already moved, so SelectedItem here is the destination row and
                // the symbol raised is the one just reached, not the one left.
                if (SymbolsDataGrid.SelectedItem is WatchlistItem watchlistItem)
                {
                    symbol = watchlistItem.Symbol;
                }
                else if (SymbolsDataGrid.SelectedItem is System.Data.DataRowView rowView)
                {
                    if (rowView.Row.Table.Columns.Contains("Symbol"))
                    {
                        symbol = rowView["Symbol"]?.ToString();
                    }
                }
               
                if (!string.IsNullOrEmpty(symbol))
                {
                    SymbolSelected?.Invoke(symbol, _currentDataSource);
                }

                // Keep focus on the DataGrid
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Focus is requested again at Background priority because a SymbolSelected
                    // subscriber may move focus elsewhere; the row is scrolled into view once more
                    // after that work.
                    SymbolsDataGrid.Focus();
                    SymbolsDataGrid.ScrollIntoView(SymbolsDataGrid.Items[nextIndex]);
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        private void LoadWatchlists()
        {
            // The ListView and the filtered view share WatchlistManager's collection, and an
            // ItemsControl bound to a collection uses its default view, so the filter set here
            // changes what the ListView shows.
            WatchlistListView.ItemsSource = WatchlistManager.Instance.Watchlists;

            _watchlistsView = CollectionViewSource.GetDefaultView(WatchlistManager.Instance.Watchlists);
            _watchlistsView.Filter = WatchlistFilter;
        }

        /// <summary>
        /// Filter predicate for the watchlist list: with no search text (no box yet, the
        /// placeholder, or blank text) every item passes; otherwise only WatchlistCollection items
        /// whose Name contains the text, ignoring case. For example, "tech" matches a watchlist
        /// named "Big Tech".
        /// </summary>
        private bool WatchlistFilter(object item)
        {
            if (WatchlistSearchBox == null || WatchlistSearchBox.Text == "Search watchlists..." || string.IsNullOrWhiteSpace(WatchlistSearchBox.Text))
                return true;

            if (item is not WatchlistCollection watchlist)
                return false;

            return watchlist.Name.Contains(WatchlistSearchBox.Text, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Makes the given watchlist current, fills its items from WatchlistManager when it has
        /// none, preloads 500 bars for a web source, and rebinds the symbols grid with the default
        /// columns. When a single-session scan is active, it then refills the raw cache for each
        /// symbol, compresses with the stored interval, reapplies the scan and restarts polling on
        /// the symbols that loaded. A null argument clears _currentWatchlist and returns without
        /// touching the grid.
        /// </summary>
        public async Task LoadWatchlist(WatchlistCollection watchlist)
        {
            _currentWatchlist = watchlist;

            if (watchlist != null)
            {
                // Populate Items from the watchlist content if they are empty,
                // otherwise the web data loading below would be skipped
                if (watchlist.Items.Count == 0)
                {

                    WatchlistManager.Instance.LoadWatchlistContent(watchlist);

                }

                // If using WebEOD data source, preload the data for all symbols
                if (_currentDataSource == "WebEOD")
                {
                    // The preload finishes before the grid is rebound, so the progress window
                    // appears while the previous contents are still shown; sources other than the
                    // three web ones skip this step.
                    await PreloadWebEODDataForWatchlist(watchlist, 500);
                }
                // If using Web30m data source, preload the data for all symbols
                else if (_currentDataSource == "Web30m")
                {
                    await PreloadWeb30mDataForWatchlist(watchlist, 500, "30");
                }
                // If using Web5m data source, preload the data for all symbols
                else if (_currentDataSource == "Web5m")
                {
                    await PreloadWeb5mDataForWatchlist(watchlist, 500, "5");
                }
                
                // Always set up default columns for the watchlist
                SetupDefaultWatchlistColumns();
                // Binding the items themselves, not a DataView, is what makes
                // SymbolsDataGrid_MouseDoubleClick take its WatchlistItem branch, and it replaces
                // any scan result view left in the grid.
                SymbolsDataGrid.ItemsSource = watchlist.Items;
                _symbolsView = CollectionViewSource.GetDefaultView(watchlist.Items);

                // Update status bar
                UpdateStatusBar();
                CurrentWatchlistName.Text = watchlist.Name;

                // If a scan is selected, automatically run it on the new watchlist
                if (_isScanActive && !string.IsNullOrEmpty(_currentScanName))
                {
                    // The scan is looked up again by name rather than taken from _selectedScan; if
                    // no scan of that name is registered, the grid keeps the plain watchlist
                    // columns and polling is not restarted.
                    IScan? unifiedScan = scanManager.GetScanByName(_currentScanName);
                    if (unifiedScan != null)
                    {
                        // Preload data
                        if (_currentDataSource == "WebEOD")
                        {
                            await PreloadWebEODDataForWatchlist(watchlist, 500);
                        }
                        else if (_currentDataSource == "Web30m")
                        {
                            await PreloadWeb30mDataForWatchlist(watchlist, 500, "30");
                        }
                        else if (_currentDataSource == "Web5m")
                        {
                            await PreloadWeb5mDataForWatchlist(watchlist, 500, "5");
                        }

                        // A separate collection holds only the symbols whose cache loads, so the
                        // scan and the polling see only symbols with cached bars, while the
                        // watchlist object keeps all its items.
                        BrivaNex.Models.WatchlistCollection filteredWatchlist = new BrivaNex.Models.WatchlistCollection(watchlist.Name);
                        foreach (BrivaNex.Models.WatchlistItem item in watchlist.Items)
                        {
                            // The bar count is fixed at 500 here, whereas RunScan_Click derives it
                            // from the scan; a symbol whose cache cannot be initialized is left
                            // out of the scanned and polled set.
                            bool success = WatchlistManager.Instance.InitializeRawCache(item.Symbol, _currentDataSource, 500);
                            if (success)
                            {
                                filteredWatchlist.Items.Add(item);
                            }
                        }

                        // Apply the active compression in place, as RunScan_Click does
                        CompressCachedBarsInPlace(filteredWatchlist, _currentCompressionInterval);

                        // Apply the scan to the symbols that have data
                        ScanIndicatorEngine.ApplyLiveUpdateToWatchlist(
                            unifiedScan,
                            filteredWatchlist,
                            _currentDataSource,
                            SymbolsDataGrid,
                            scanManager,
                            isLiveUpdate: true
                        );

                        // Poll the new watchlist from now on
                        StartLivePolling(filteredWatchlist, _currentCompressionInterval);
                    }
                }
            }
        }

        /// <summary>
        /// Marks the selection active in WatchlistManager before loading it; a selection that is
        /// not a WatchlistCollection, including a cleared selection, does nothing.
        /// </summary>
        private async void WatchlistListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (WatchlistListView.SelectedItem is WatchlistCollection selectedWatchlist)
            {
                WatchlistManager.Instance.SetActiveWatchlist(selectedWatchlist);
                await LoadWatchlist(selectedWatchlist);
            }
        }

        /// <summary>
        /// Opens FilterDialog on the table behind the selected tab's grid and applies its rules to
        /// that grid's DataView. The grid is either the tab content itself or found by searching a
        /// Grid content, as CreateTabForSession builds for scan tabs. A grid not bound to a
        /// DataView, such as one bound to a watchlist's item list, gets an information message
        /// instead.
        /// </summary>
        private void AdvancedFilter_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Get the currently selected tab
                if (ScanResultsTabControl.SelectedItem is not TabItem selectedTab)
                {
                    ThemedMessageBox.Show(this, "No scan tab is selected. Advanced filters are only available for scan results.", 
                                "Advanced Filters", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Get the DataGrid from the selected scan tab
                System.Windows.Controls.DataGrid? targetGrid = null;

                if (selectedTab.Content is System.Windows.Controls.DataGrid directGrid)
                {
                    // Watchlist table has DataGrid directly as content
                    targetGrid = directGrid;
                }
                else if (selectedTab.Content is Grid grid)
                {
                    // Scan result tabs have Grid containing DataGrid
                    targetGrid = FindDataGridInGrid(grid);
                }

                // Check if we found a valid scan grid
                if (targetGrid?.ItemsSource is not System.Data.DataView dataView)
                {
                    ThemedMessageBox.Show(this, "No scan results found in the selected tab. Advanced filters are only available for scan results.", 
                                "Advanced Filters", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Create and configure the filter dialog with the target grid's DataTable
                var filterDialog = new Views.FilterDialog(dataView.Table)
                {
                    Owner = this
                };

                // Show the dialog and apply filters to the target grid
                bool? result = filterDialog.ShowDialog();
                // Rules are applied only when the dialog returns true and reports FiltersApplied;
                // cancelling leaves the current RowFilter in place.
                if (result == true && filterDialog.FiltersApplied)
                {
                    // Apply advanced filters to the target grid's DataView
                    ApplyAdvancedFiltersToGrid(targetGrid, filterDialog.FilterRules);
                }
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show(this, $"Error opening filter dialog: {ex.Message}", 
                            "Filter Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Helper method to find DataGrid within a Grid (for scan result tabs)
        /// </summary>
        private System.Windows.Controls.DataGrid? FindDataGridInGrid(Grid grid)
        {
            // Depth-first search over a Grid's children: a DataGrid child returns at once, a
            // nested Grid is searched recursively, and any other panel has only its direct
            // children checked. The first DataGrid found in child order wins, and null means none
            // was found.
            foreach (var child in grid.Children)
            {
                if (child is System.Windows.Controls.DataGrid dataGrid)
                    return dataGrid;
                if (child is Grid nestedGrid)
                {
                    var nestedDataGrid = FindDataGridInGrid(nestedGrid);
                    if (nestedDataGrid != null)
                        return nestedDataGrid;
                }
                if (child is Panel panel)
                {
                    foreach (var panelChild in panel.Children)
                    {
                        if (panelChild is System.Windows.Controls.DataGrid panelDataGrid)
                            return panelDataGrid;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Applies advanced filters to a specific DataGrid's DataView
        /// </summary>
        private void ApplyAdvancedFiltersToGrid(System.Windows.Controls.DataGrid targetGrid, List<Views.FilterDialog.FilterRule> filterRules)
        {
            // An empty or null rule list clears the filter; otherwise the expression from
            // FilterDialog.BuildFilterExpression becomes the view's RowFilter, and an empty
            // expression leaves the current filter unchanged. DataView throws when a RowFilter
            // expression cannot be parsed or evaluated, and the catch turns that into a message
            // and a cleared filter.
            try
            {
                // Get the target grid's DataView
                if (targetGrid.ItemsSource is not System.Data.DataView dataView)
                    return;

                if (filterRules == null || filterRules.Count == 0)
                {
                    // Clear the filter
                    dataView.RowFilter = string.Empty;
                    return;
                }

                // Build the RowFilter expression using FilterDialog's static method
                string filterExpression = Views.FilterDialog.BuildFilterExpression(filterRules);

                if (!string.IsNullOrEmpty(filterExpression))
                {
                    // Apply the filter to the DataView
                    dataView.RowFilter = filterExpression;

                    // Update item count display to show filtered results
                    int filteredCount = dataView.Count;
                    // dataView.Count counts only the rows passing the new filter, while
                    // Table.Rows.Count counts every row in the table.
                    int totalCount = dataView.Table.Rows.Count;

                    // Update the current scan tab header if applicable
                    if (ScanResultsTabControl.SelectedItem is TabItem selectedTab)
                    {
                        string originalHeader = selectedTab.Header.ToString();

                        // Remove any existing filter info
                        if (originalHeader.Contains(" (filtered)"))
                        {
                            originalHeader = originalHeader.Substring(0, originalHeader.IndexOf(" (filtered)"));
                        }

                        // For a tab headed "Momentum" with 10 rows of which 3 match, the header
                        // becomes "Momentum (filtered: 3/10)" and the status text reads "3 of 10
                        // items (filtered)".
                        selectedTab.Header = $"{originalHeader} (filtered: {filteredCount}/{totalCount})";
                    }

                    // Update local watchlist item count
                    ItemCountText.Text = $"{filteredCount} of {totalCount} items (filtered)";
                }
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show(this, $"Error applying filters: {ex.Message}\n\nFilter expression may be invalid.", 
                            "Filter Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Clear any invalid filter
                if (targetGrid.ItemsSource is DataView dataView)
                {
                    // The filter is dropped entirely so the grid shows all rows again rather than
                    // staying on the failing expression.
                    dataView.RowFilter = string.Empty;
                }
            }
        }

        /// <summary>
        /// The filter reads the box text on each evaluation, so refreshing the view is enough to
        /// reapply it; this also runs when the placeholder is written, and the null check covers
        /// changes made before LoadWatchlists.
        /// </summary>
        private void WatchlistSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            _watchlistsView?.Refresh();
        }

        /// <summary>
        /// Gets the selected compression code from the CompressionComboBox
        /// </summary>
        private int GetSelectedCompressionCode()
        {
            // The code lives in the ComboBoxItem's Tag; an unselected combo, a missing tag or a
            // non-integer tag all give 0, meaning raw bars.
            if (CompressionComboBox.SelectedItem is ComboBoxItem item)
            {
                if (int.TryParse(item.Tag?.ToString(), out int code))
                {
                    return code;
                }
            }
            return 0; // Default: Raw bars
        }

        // Unified scan loading method (back to using unified ScanManager)
        private void LoadScan_Click(object sender, RoutedEventArgs e)
        {
            // Registration runs each time the dialog opens, before the scan list is read; the
            // dialog is built in code with a list box showing each scan's Name.
            scanManager.RegisterBuiltInScans();
            var unifiedScans = scanManager.GetAllUnifiedScans();
            Window selectScanDialog = new Window
            {
                Title = "Select Scan Rule",
                Width = 350,
                Height = 350,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this
            };

            StackPanel stackPanel = new StackPanel { Margin = new Thickness(10) };

            ListBox listBox = new ListBox { Height = 180 };
            foreach (IScan scan in unifiedScans)
            {
                listBox.Items.Add(scan);
            }
            listBox.DisplayMemberPath = "Name";

            stackPanel.Children.Add(new TextBlock { Text = "Select a scan to apply:", Margin = new Thickness(0, 0, 0, 5) });
            stackPanel.Children.Add(listBox);

            StackPanel buttonPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
            Button okButton = new Button { Content = "Select", Width = 80, Margin = new Thickness(0, 0, 5, 0) };
            Button cancelButton = new Button { Content = "Cancel", Width = 80 };

            // Choosing a scan only stores it and its name; nothing loads or runs until Run Scan,
            // and _isScanActive keeps its value, so the status bar reads Active if a previous scan
            // was left active.
            okButton.Click += (s, args) =>
            {
                IScan? selectedIScan = listBox.SelectedItem as IScan;
                if (selectedIScan == null)
                {
                    ThemedMessageBox.Show(this, "Please select a scan before clicking Select.");
                    return;
                }
                selectScanDialog.Close();
                
                // Store the selected scan without running it
                _selectedScan = selectedIScan;
                _currentScanName = selectedIScan.Name;
                UpdateStatusBar();
            };

            cancelButton.Click += (s, args) => selectScanDialog.Close();

            buttonPanel.Children.Add(okButton);
            buttonPanel.Children.Add(cancelButton);
            stackPanel.Children.Add(buttonPanel);

            selectScanDialog.Content = stackPanel;
            selectScanDialog.ShowDialog();
        }

        /// <summary>
        /// Replaces each symbol's cached bars with their compressed form; interval 0 leaves the
        /// cache alone. A symbol keeps its bars unchanged when its cache is empty or compression
        /// returns null or nothing. The cache must be filled with InitializeRawCache first, since
        /// compression works on whatever is cached.
        /// </summary>
        private void CompressCachedBarsInPlace(BrivaNex.Models.WatchlistCollection filteredWatchlist, int compressionInterval)
        {
            if (compressionInterval != 0)
            {
                foreach (var item in filteredWatchlist.Items)
                {
                    // Replace raw cache with compressed data (source already primed by InitializeRawCache)
                    var rawData = BrivaNex.Managers.RawDataCacheManager.GetRawBars(item.Symbol);
                    if (rawData.Count > 0)
                    {
                        var compressedData = BrivaNex.StrategyManagement.Services.StrategyDataBridge.Instance
                            .CompressMarketData(rawData, compressionInterval);
                        if (compressedData != null && compressedData.Count > 0)
                        {
                            BrivaNex.Managers.RawDataCacheManager.SetAllRawBars(item.Symbol, compressedData);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs the stored scan into the main grid: it sizes the bar request, preloads web data,
        /// fills the raw cache for every symbol off the UI thread, keeps the symbols that loaded,
        /// compresses them, applies the scan and starts live polling. Any exception ends in an
        /// error message and leaves _isScanActive and the stored interval as they were.
        /// </summary>
        private async void RunScan_Click(object sender, RoutedEventArgs e)
        {
            // Validate selections
            if (_selectedScan == null)
            {
                ThemedMessageBox.Show(this, "Please select a scan first using 'Load Scan'.",
                    "No Scan Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (_currentWatchlist == null || _currentWatchlist.Items.Count == 0)
            {
                ThemedMessageBox.Show(this, "Please select a watchlist with symbols first.",
                    "No Watchlist", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                int compressionInterval = GetSelectedCompressionCode();
                // The count is the larger of the scan's own need and the configured scan load,
                // then at least 500. For example, a scan needing 200 with a configured 300 gives
                // 300, raised to 500; a scan needing 800 stays 800; a scan reporting 0 uses the
                // configured load before the floor.
                int barsRequired = (_selectedScan.BarsRequired > 0)
                    ? Math.Max(_selectedScan.BarsRequired, ChartDisplayConfig.BarsToLoadForScans)
                    : ChartDisplayConfig.BarsToLoadForScans;
                barsRequired = Math.Max(barsRequired, 500);

                // With compression, the count becomes the number of source bars needed to build
                // that many compressed bars, computed from the lower-cased source name.
                if (compressionInterval != 0)
                {
                    barsRequired = BrivaNex.StrategyManagement.Services.StrategyDataBridge.Instance
                        .CalculateSourceBarsNeeded(barsRequired, _currentDataSource.ToLower(), compressionInterval);
                }

                // Load data for all symbols ONCE
                BrivaNex.Models.WatchlistCollection filteredWatchlist = new BrivaNex.Models.WatchlistCollection(_currentWatchlist.Name);

                // Preload WebEOD/Web30m/Web5m data BEFORE compression (they have their own cache)
                if (_currentDataSource == "WebEOD")
                {
                    await PreloadWebEODDataForWatchlist(_currentWatchlist, barsRequired);
                }
                else if (_currentDataSource == "Web30m")
                {
                    await PreloadWeb30mDataForWatchlist(_currentWatchlist, barsRequired, "30");
                }
                else if (_currentDataSource == "Web5m")
                {
                    await PreloadWeb5mDataForWatchlist(_currentWatchlist, barsRequired, "5");
                }

                // The items are copied to a list before the background task starts, so the task
                // does not enumerate the live collection.
                var symbols = _currentWatchlist.Items.ToList();
                // InitializeRawCache runs on a thread-pool thread for every symbol and only the
                // success flags come back; the filtered collection is then filled on the UI thread
                // in the original symbol order.
                foreach (var item in await Task.Run(() =>
                {
                    var loaded = new List<(BrivaNex.Models.WatchlistItem Item, bool Success)>();
                    foreach (var symbol in symbols)
                    {
                        bool success = WatchlistManager.Instance.InitializeRawCache(
                            symbol.Symbol,
                            _currentDataSource,
                            barsRequired
                        );
                        loaded.Add((symbol, success));
                    }
                    return loaded;
                }))
                {
                    var symbol = item.Item;
                    bool success = item.Success;

                    if (success)
                    {
                        filteredWatchlist.Items.Add(symbol);
                    }
                }

                // When nothing loaded, the method returns before compression, scanning or polling,
                // so the grid, the polling and the active-scan state stay as they were.
                if (filteredWatchlist.Items.Count == 0)
                {
                    ThemedMessageBox.Show(this, "No symbols with valid data found for the current data source.",
                        "No Data", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Apply compression AFTER loading (compress in-place without clearing/reloading)
                CompressCachedBarsInPlace(filteredWatchlist, compressionInterval);
                // Results go straight into SymbolsDataGrid; the polling callback repeats this same
                // call for every batch of new bars.
                ScanIndicatorEngine.ApplyLiveUpdateToWatchlist(
                    _selectedScan,
                    filteredWatchlist,
                    _currentDataSource,
                    SymbolsDataGrid,
                    scanManager,
                    isLiveUpdate: true
                ); 

                // Start polling for live bar updates
                StartLivePolling(filteredWatchlist, compressionInterval);

                // Mark scan as active and store settings
                _isScanActive = true;
                // Stored only after the scan and polling are set up, so LoadWatchlist reapplies
                // this exact interval when the user switches watchlists.
                _currentCompressionInterval = compressionInterval;
                UpdateStatusBar();
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show(this, $"Error running scan: {ex.Message}",
                    "Scan Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
       
        /// <summary>
        /// Records the new source and refreshes the status bar even during initialization. After
        /// that, only WebEOD has extra work: with no watchlist or an empty one, answering Yes
        /// builds a watchlist of every WebEOD master symbol and loads it. An active scan is not
        /// rerun here; the status text asks for Run Scan instead.
        /// </summary>
        private async void DataSourceComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The combo's items come from GetDataSources and are compared as strings; a selection
            // that is not a string changes nothing.
            if (DataSourceComboBox.SelectedItem is string selectedDataSource)
            {
                _currentDataSource = selectedDataSource;

                UpdateStatusBar();

                // Skip event handler logic during initialization
                if (_isInitializing)
                {

                    return;
                }

                // If switching to WebEOD and we have a watchlist loaded, load all WebEOD symbols
                if (_currentDataSource == "WebEOD")
                {
                    // Check if we should load all WebEOD symbols instead
                    if (_currentWatchlist == null || _currentWatchlist.Items.Count == 0)
                    {
                        // Prompt user to confirm loading all WebEOD symbols
                        if (ThemedMessageBox.Show(this, "Would you like to load all WebEOD symbols?\n\nNote: For large symbol lists, you may want to create a smaller watchlist with specific symbols.",
                                          "Load WebEOD Symbols", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                        {
                            var webEODWatchlist = await CreateWebEODWatchlistAsync();
                            // A null result means fetching the master data failed, and nothing is
                            // loaded then.
                            if (webEODWatchlist != null)
                            {
                                await LoadWatchlist(webEODWatchlist);
                            }
                        }
                    }
                }

                if (_isScanActive)
                {
                    StatusText.Text = "Data source changed - click 'Run Scan' to refresh results";
                }
            }
        }

        /// <summary>
        /// Only the status text changes; the interval an active scan uses stays in
        /// _currentCompressionInterval until Run Scan is clicked again.
        /// </summary>
        private void CompressionComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Update status bar to reflect compression change
            UpdateStatusBar();

            // Mark that compression has changed and scan needs re-running
            if (_isScanActive)
            {
                StatusText.Text = "Compression changed - click 'Run Scan' to refresh results";
            }
        }

        /// <summary>
        /// Builds one line from the watchlist name, the source, the compression and the scan state.
        /// It does nothing before the Loaded event, and shows a fixed message while no watchlist is
        /// loaded. Example: watchlist Tech, source Web5m, compression code 15 and an active scan
        /// named Breakout give "Watchlist: Tech | Source: Web5m | Compression: 15-min | Scan:
        /// Breakout (Active)".
        /// </summary>
        private void UpdateStatusBar()
        {
            // Don't update if window is not fully initialized
            if (!_isLoaded || StatusText == null)
                return;

            if (_currentWatchlist == null)
            {
                StatusText.Text = "No watchlist loaded";
                return;
            }

            string compressionInfo = "";
            // The interval comes from the combo box, not from _currentCompressionInterval, so the
            // bar shows the pending choice. Positive codes print as minutes, the named Compression
            // constants print their names, and any other nonzero code prints as Custom.
            int selectedInterval = GetSelectedCompressionCode();
            if (selectedInterval != 0)
            {
                string compressionDesc = selectedInterval switch
                {
                    > 0 => $"{selectedInterval}-min",
                    Compression.Daily => "Daily",
                    Compression.Weekly => "Weekly",
                    Compression.Monthly => "Monthly",
                    _ => "Custom"
                };
                compressionInfo = $" | Compression: {compressionDesc}";
            }

            string scanInfo = "";
            if (!string.IsNullOrEmpty(_currentScanName))
            {
                string status = _isScanActive ? "Active" : "Selected";
                scanInfo = $" | Scan: {_currentScanName} ({status})";
            }

            StatusText.Text = $"Watchlist: {_currentWatchlist.Name} | Source: {_currentDataSource}{compressionInfo}{scanInfo}";
        }

        /// <summary>
        /// Stops polling, forgets the stored scan and rebuilds the plain two-column watchlist view
        /// over the current items; with no current watchlist the grid is left with no items source.
        /// </summary>
        private void CloseScan_Click(object sender, RoutedEventArgs e)
        {
            // Stop polling
            LivePollingManager.Stop();

            // Clear scan state
            _isScanActive = false;
            _selectedScan = null;
            _currentScanName = string.Empty;
            _currentCompressionInterval = 0;

            // Reset DataGrid to show only watchlist columns
            SymbolsDataGrid.Columns.Clear();
            SetupDefaultWatchlistColumns();
            SymbolsDataGrid.ItemsSource = _currentWatchlist?.Items;
            SymbolsDataGrid.AutoGenerateColumns = false;
            UpdateStatusBar();
        }


        /// <summary>
        /// Refreshes whichever view is selected: a scan tab reruns its session through
        /// RefreshExistingScan, and the default tab reloads the watchlist. A current non-empty
        /// watchlist is required even for a scan tab, although the rescan itself works from the
        /// session's own watchlist.
        /// </summary>
        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_currentWatchlist == null || _currentWatchlist.Items.Count == 0)
                {
                    ThemedMessageBox.Show(this, "Please select a watchlist with symbols first.",
                        "No Watchlist", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Check if we have an active scan tab selected
                if (ScanResultsTabControl.SelectedItem is TabItem selectedTab && selectedTab != DefaultWatchlistTab)
                {
                    // Find the corresponding session
                    var sessionId = _sessionTabs.FirstOrDefault(kvp => kvp.Value == selectedTab).Key;
                    // A tab without a session entry yields Guid.Empty and gets a prompt to pick a
                    // scan tab.
                    if (sessionId != Guid.Empty)
                    {
                        var session = _concurrentScanManager!.GetSession(sessionId);
                        if (session != null)
                        {
                            StatusText.Text = "Refreshing scan data...";
                            await RefreshExistingScan(session);
                            // RefreshExistingScan returns once RefreshSessionInPlace has started
                            // the rescan task, so this text appears while the session may still be
                            // running; the tab's own status bar follows the actual progress.
                            StatusText.Text = "Scan refreshed successfully";
                            return;
                        }
                        else
                        {
                            ThemedMessageBox.Show(this, "Unable to find the selected scan session.",
                                "Refresh Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                    }
                    else
                    {
                        ThemedMessageBox.Show(this, "Please select a scan tab to refresh.",
                            "No Scan Selected", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                }

                // If no scan is selected, perform basic watchlist refresh
                await RefreshBasicWatchlist();
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show(this, $"Error refreshing: {ex.Message}",
                    "Refresh Error", MessageBoxButton.OK, MessageBoxImage.Error);
                StatusText.Text = "Refresh failed";
            }
        }

        /// <summary>
        /// Clears the raw bar cache for every item and reloads the watchlist, which preloads web
        /// data again and, with an active scan, refills the cache and reapplies the scan. Errors
        /// are shown here and not passed on to Refresh_Click.
        /// </summary>
        private async Task RefreshBasicWatchlist()
        {
            try
            {
                StatusText.Text = "Refreshing watchlist...";

                // Clear cache for current watchlist
                foreach (var item in _currentWatchlist.Items)
                {
                    BrivaNex.Managers.RawDataCacheManager.ClearRawBars(item.Symbol);
                }

                // Reload watchlist
                await LoadWatchlist(_currentWatchlist);

                StatusText.Text = "Watchlist refreshed";
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show(this, $"Error refreshing watchlist: {ex.Message}", 
                    "Refresh Error", MessageBoxButton.OK, MessageBoxImage.Error);
                StatusText.Text = "Watchlist refresh failed";
            }
        }


        /// <summary>
        /// Rebuilds the market data for a session's own watchlist and restarts its scan in place.
        /// Each symbol's cache is cleared and refilled with the bar count from the scan and the
        /// current compression combo; compressed bars go only into the data map, while the cache
        /// keeps the raw bars. Symbols that fail drop out of the watchlist passed on, and
        /// exceptions reach the caller.
        /// </summary>
        private async Task RefreshExistingScan(ScanSession existingSession)
        {
            try
            {
                var scan = existingSession.Scan;
                var watchlist = existingSession.Watchlist;

                // Reload market data fresh from provider
                var dataMap = new Dictionary<string, List<BrivaNex.Models.MarketData>>();
                BrivaNex.Models.WatchlistCollection filteredWatchlist = new BrivaNex.Models.WatchlistCollection(watchlist.Name);

                // apply compression
                int compressionInterval = GetSelectedCompressionCode();
                // Same sizing as RunScan_Click without the 500-bar floor; with compression the
                // count becomes source bars, and a scan reporting 0 or less uses the configured
                // scan load alone.
                int barsRequired = (scan.BarsRequired > 0)
                    ? Math.Max(scan.BarsRequired, ChartDisplayConfig.BarsToLoadForScans)
                    : ChartDisplayConfig.BarsToLoadForScans;
                if (compressionInterval != 0)
                {
                    barsRequired = BrivaNex.StrategyManagement.Services.StrategyDataBridge.Instance
                        .CalculateSourceBarsNeeded(barsRequired, _currentDataSource.ToLower(), compressionInterval);
                }

                // No web preload runs on this path; InitializeRawCache is called right after each
                // symbol's cache is cleared.
                foreach (var item in watchlist.Items)
                {
                    BrivaNex.Managers.RawDataCacheManager.ClearRawBars(item.Symbol);

                    bool success = WatchlistManager.Instance.InitializeRawCache(
                        item.Symbol,
                        _currentDataSource,
                        barsRequired
                    );

                    if (success)
                    {
                        var rawMarketData = BrivaNex.Managers.RawDataCacheManager.GetRawBars(item.Symbol);
                        if (rawMarketData != null && rawMarketData.Count > 0)
                        {
                            if (compressionInterval != 0)
                            {
                                var compressedData = BrivaNex.StrategyManagement.Services.StrategyDataBridge.Instance
                                    .CompressMarketData(rawMarketData, compressionInterval);

                                if (compressedData != null && compressedData.Count > 0)
                                {
                                    rawMarketData = compressedData;
                                }
                            }

                            dataMap[item.Symbol] = rawMarketData;
                            filteredWatchlist.Items.Add(item);
                        }
                    }
                }

                // Update the session's DataTable in-place instead of removing and recreating
                // This preserves the tab and window, just updates the content
                await RefreshSessionInPlace(existingSession, scan, filteredWatchlist, dataMap);
            }
            catch (Exception)
            {
                throw; // Let the caller handle the error
            }
        }

        /// <summary>
        /// Updates an existing session's DataTable in-place without removing/recreating tabs
        /// </summary>
        private async Task RefreshSessionInPlace(ScanSession session, IScan scan, BrivaNex.Models.WatchlistCollection watchlist, Dictionary<string, List<BrivaNex.Models.MarketData>> dataMap)
        {
            // Resets a session and starts its scan again on a thread-pool task, returning as soon
            // as that task has been started. A scan still running is cancelled and awaited first,
            // so the old run has ended before the new one begins. Status, timing, counts,
            // watchlist and results are reset before UpdateTabForSession shows the empty Running
            // state; a failure during setup marks the session failed and is rethrown.
            try
            {
                // Reset session state for refresh
                if (session.ScanTask != null && !session.ScanTask.IsCompleted)
                {
                    // Cancel signals the old token, and awaiting the task lets it wind down; the
                    // OperationCanceledException from its cancelled delay is expected and ignored.
                    session.Cancel();
                    try
                    {
                        await session.ScanTask;
                    }
                    catch (OperationCanceledException)
                    {
                        // Expected when cancelling
                    }
                }
                
                // Reset session properties for refresh
                session.CancellationTokenSource?.Dispose();
                // A fresh token source is required because ExecuteScanForSession checks this token
                // and passes it to its delay, and the old source stays cancelled.
                session.CancellationTokenSource = new System.Threading.CancellationTokenSource();
                session.UpdateStatus(ScanStatus.Running);
                session.StartTime = DateTime.Now;
                session.EndTime = null;
                session.ProcessedSymbols = 0;
                // SymbolCount uses the filtered watchlist, so progress such as 37/40 counts only
                // symbols that have data.
                session.SymbolCount = watchlist.Items.Count;
                session.Watchlist = watchlist;
                session.UpdateResults(new System.Data.DataTable()); // Clear old results
                session.ErrorMessage = null;

                // Tell a cluster scan how many symbols to expect
                if (session.Scan.GetType().Name.Contains("ClusteredIft"))
                {
                    // The cluster scan is told the symbol count through a static call before any
                    // symbol of this run is scanned.
                    ClusteredIftScan.SetExpectedSymbolCount(watchlist.Items.Count);
                }
                
                // Update UI to show refresh status
                UpdateTabForSession(session);

                // Run the scan again in the background
                session.ScanTask = Task.Run(async () =>
                {
                    try
                    {
                        await ExecuteScanForSession(session, dataMap);

                        // When the token was cancelled after the loop ended, the task returns here
                        // without setting a final status or updating the tab.
                        if (session.CancellationTokenSource.Token.IsCancellationRequested)
                            return;
                        
                        // Check if this is a ClusteredIft scan that needs follow-up
                        if (scan.GetType().Name.Contains("ClusteredIft"))
                        {
                            // For a cluster scan, completion is checked after the pass: if
                            // complete, the scan runs a second time so the rows pick up the final
                            // assignments; if not, the session stays Running and a check is
                            // scheduled 2 seconds later.
                            if (ClusteredIftScan.IsScanComplete())
                            {
                                // Re-run scan to get final cluster assignments
                                try
                                {
                                    await RefreshClusteredScanWithResults(session);
                                    session.UpdateStatus(ScanStatus.Completed);
                                    session.EndTime = DateTime.Now;
                                }
                                catch (Exception ex)
                                {
                                    session.UpdateStatus(ScanStatus.Completed); // No re-processing available
                                    session.EndTime = DateTime.Now;
                                }
                            }
                            else
                            {
                                // Scan is still processing - keep status as Running and schedule background check
                                session.UpdateStatus(ScanStatus.Running);
                                ScheduleClusteredScanStatusCheck(session);
                                // Don't mark as completed - leave it running until background check finds results
                            }
                        }
                        else
                        {
                            session.UpdateStatus(ScanStatus.Completed);
                            session.EndTime = DateTime.Now;
                        }
                        
                        // Ensure UI update happens on UI thread
                        Dispatcher.Invoke(() => UpdateTabForSession(session));
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation thrown out of ExecuteScanForSession, such as from its
                        // delay, ends the session as Cancelled and updates the tab on the UI
                        // thread.
                        session.UpdateStatus(ScanStatus.Cancelled);
                        session.EndTime = DateTime.Now;
                        Dispatcher.Invoke(() => UpdateTabForSession(session));
                    }
                    catch (Exception ex)
                    {
                        session.UpdateStatus(ScanStatus.Failed);
                        session.EndTime = DateTime.Now;
                        session.ErrorMessage = ex.Message;
                        Dispatcher.Invoke(() => UpdateTabForSession(session));
                    }
                });
            }
            catch (Exception ex)
            {
                session.UpdateStatus(ScanStatus.Failed);
                session.EndTime = DateTime.Now;
                session.ErrorMessage = ex.Message;
                UpdateTabForSession(session);
                throw;
            }
        }

        /// <summary>
        /// Executes a scan for a session with the provided data
        /// </summary>
        private async Task ExecuteScanForSession(ScanSession session, Dictionary<string, List<MarketData>> dataMap)
        {
            // Runs the session's scan symbol by symbol into a new table, then hands it to the
            // session. The columns come from the first symbol handled: the scan's OutputColumns
            // when that symbol has no data, else the first result table's columns. A symbol
            // without data gets a row with its symbol, its name and "NA" elsewhere; a symbol with
            // data contributes every row the scan returns. A cancelled token stops the loop before
            // the next symbol, and a cancellation during the delay propagates to the caller.
            var outputTable = new DataTable();
            bool columnsInitialized = false;
            int processedCount = 0;

            foreach (var watchlistItem in session.Watchlist.Items)
            {
                if (session.CancellationTokenSource.Token.IsCancellationRequested)
                    break;

                string symbol = watchlistItem.Symbol;
                string name = watchlistItem.Name;

                try
                {
                    // A missing key, a null list and an empty list are all treated as no data.
                    if (!dataMap.TryGetValue(symbol, out var data) || data == null || data.Count == 0)
                    {
                        // Initialize columns from scan if this is the first symbol
                        if (!columnsInitialized)
                        {
                            // Add columns from scan definition
                            foreach (var col in session.Scan.OutputColumns)
                            {
                                // Adding a column by name alone creates a string column, so the
                                // "NA" text fits these columns.
                                outputTable.Columns.Add(col);
                            }
                            columnsInitialized = true;
                        }

                        // Add NA rows
                        var naRow = outputTable.NewRow();
                        // Writing Symbol needs a column of that name; if the first symbol's
                        // columns lack it, the indexer throws and the catch below skips this
                        // symbol.
                        naRow["Symbol"] = symbol;

                        if (outputTable.Columns.Contains("Name")) naRow["Name"] = name;

                        // Fill other columns with NA
                        for (int i = 0; i < outputTable.Columns.Count; i++)
                        {
                            string colName = outputTable.Columns[i].ColumnName;
                            if (colName != "Symbol" && colName != "Name")
                            {
                                naRow[i] = "NA";
                            }
                        }

                        outputTable.Rows.Add(naRow);
                    }
                    else
                    {
                        // Run the scan with actual data
                        var scanResult = session.Scan.Run(data, symbol, name);

                        // Initialize columns from first result if needed
                        if (!columnsInitialized)
                        {
                            // Only the name and type of each column are copied; ImportRow then
                            // copies each later row into the columns with matching names.
                            foreach (DataColumn col in scanResult.Columns)
                            {
                                outputTable.Columns.Add(col.ColumnName, col.DataType);
                            }
                            columnsInitialized = true;
                        }

                        // Add all rows from scan result
                        foreach (DataRow row in scanResult.Rows)
                        {
                            outputTable.ImportRow(row);
                        }
                    }

                    // Progress counts only symbols that finished without an exception, so a
                    // failing symbol leaves the count below SymbolCount.
                    processedCount++;
                    // After UpdateProgress, the UI call touches only the progress text, so the
                    // grid is not rebuilt for each symbol.
                    session.UpdateProgress(processedCount);
                    
                    // Update only progress text for this tab (no resize)
                    Dispatcher.Invoke(() => UpdateTabProgressOnly(session));

                    // Small delay to prevent UI freezing and allow for cancellation
                    await Task.Delay(10, session.CancellationTokenSource.Token);
                }
                catch (OperationCanceledException)
                {
                    throw; // Re-throw cancellation to be handled by outer try-catch
                }
                catch (Exception ex)
                {
                    // Continue with other symbols even if one fails
                }
            }

            // Update session with final results
            session.UpdateResults(outputTable);
            // The results are published only after the loop, so until then the tab shows the
            // previous or empty table; a loop stopped by the token still publishes the rows it
            // gathered.
            session.UpdateLastRefreshTime();
        }


        /// <summary>
        /// Two fixed columns bound to the Symbol and Name properties, matching the grid when it is
        /// bound to watchlist items; AutoGenerateColumns stays off so other properties do not
        /// appear.
        /// </summary>
        private void SetupDefaultWatchlistColumns()
        {
            // Completely clear all columns and properties
            SymbolsDataGrid.Columns.Clear();
            SymbolsDataGrid.AutoGenerateColumns = false;

            // Add default watchlist columns with fixed pixel widths
            SymbolsDataGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "SYMBOL",
                Binding = new System.Windows.Data.Binding("Symbol"),
                Width = 100, // Fixed pixel width
                ElementStyle = new Style(typeof(TextBlock))
                {
                    Setters = {
                        new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold),
                        new Setter(TextBlock.PaddingProperty, new Thickness(8, 5, 8, 5))
                    }
                }
            });

            // Star width lets the name take whatever width is left after the fixed 100-pixel
            // symbol column.
            SymbolsDataGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "NAME",
                Binding = new System.Windows.Data.Binding("Name"),
                Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                ElementStyle = new Style(typeof(TextBlock))
                {
                    Setters = {
                        new Setter(TextBlock.PaddingProperty, new Thickness(8, 5, 8, 5))
                    }
                }
            });
        }

        // Method to build columns with styling (like the original approach)
        public void BuildStyledGridColumns(DataTable scanResults)
        {
            // Clear existing columns first
            SymbolsDataGrid.Columns.Clear();

            // Create columns from the DataTable
            foreach (DataColumn column in scanResults.Columns)
            {
                // Skip hidden columns
                if (column.ColumnName.EndsWith("_Color") || column.ColumnName.EndsWith("_Background"))
                    continue;

                // A column X that has a sibling X_Background gets its cell background bound to
                // that sibling's value. For a table with Price and Price_Background, one Price
                // column is shown and each of its cells is colored from the same row's
                // Price_Background text.
                var header = column.ColumnName;
                var backgroundBinding = header + "_Background";

                // One-way, read-only binding by column name, auto width, and sorting on the same
                // name; DataRowView rows expose each column by name to the binding.
                DataGridTextColumn gridColumn = new()
                {
                    Header = header,
                    Binding = new Binding(header) { Mode = BindingMode.OneWay },
                    IsReadOnly = true,
                    Width = new DataGridLength(1, DataGridLengthUnitType.Auto),
                    CanUserSort = true,
                    SortMemberPath = header // Enable sorting
                };

                // Check if there's a corresponding background color column
                if (scanResults.Columns.Contains(backgroundBinding))
                {
                    // Create cell style with background binding
                    var cellStyle = new Style(typeof(DataGridCell));

                    // Create binding for the background color
                    var backgroundColorBinding = new Binding(backgroundBinding)
                    {
                        Converter = new StringToBrushConverter(),
                        Mode = BindingMode.OneWay
                    };

                    // BackgroundProperty and ForegroundProperty resolve to the Control fields
                    // inherited by the window, and they apply to DataGridCell because it is a
                    // Control.
                    cellStyle.Setters.Add(new Setter(BackgroundProperty, backgroundColorBinding));

                    // Ensure text is visible by setting foreground color (always black for visibility)
                    cellStyle.Setters.Add(new Setter(ForegroundProperty, System.Windows.Media.Brushes.Black));

                    // Add triggers to ensure text remains visible when cell is selected
                    var selectedTrigger = new Trigger
                    {
                        Property = System.Windows.Controls.DataGridCell.IsSelectedProperty,
                        Value = true
                    };
                    selectedTrigger.Setters.Add(new Setter(ForegroundProperty, System.Windows.Media.Brushes.Black));
                    // Selection replaces the bound color with a highlight at alpha 100 of 255, so
                    // some of the cell behind still shows while the text stays black.
                    selectedTrigger.Setters.Add(new Setter(BackgroundProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(100, 0, 120, 215)))); // Semi-transparent blue highlight

                    cellStyle.Triggers.Add(selectedTrigger);

                    gridColumn.CellStyle = cellStyle;
                }
                else
                {
                    // Even without background color, ensure text is visible when selected
                    var cellStyle = new Style(typeof(DataGridCell));

                    // Add triggers to ensure text remains visible when cell is selected
                    var selectedTrigger = new Trigger
                    {
                        Property = System.Windows.Controls.DataGridCell.IsSelectedProperty,
                        Value = true
                    };
                    // Without a background column only the selected foreground is forced; an
                    // unselected cell keeps the grid's own styling.
                    selectedTrigger.Setters.Add(new Setter(ForegroundProperty, System.Windows.Media.Brushes.Black));

                    cellStyle.Triggers.Add(selectedTrigger);

                    gridColumn.CellStyle = cellStyle;
                }

                SymbolsDataGrid.Columns.Add(gridColumn);
            }

            // Clear any existing sorting to prevent conflicts
            scanResults.DefaultView.Sort = string.Empty;

            // Set the ItemsSource
            SymbolsDataGrid.ItemsSource = scanResults.DefaultView;
        }

        // Custom converter for background colors
        public class StringToBrushConverter : IValueConverter
        {
            /// <summary>
            /// Turns a color string from an _Background column into a brush: null, DBNull, empty
            /// strings and non-string values give Transparent. A name is first looked up as a
            /// public static property of Colors, which is case-sensitive, so "Red" resolves there
            /// while "red" or "#FF0000" fall through to BrushConverter. Any text BrushConverter
            /// rejects also gives Transparent.
            /// </summary>
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                if (value == null || value == DBNull.Value)
                    return Brushes.Transparent;

                if (value is string colorName && !string.IsNullOrEmpty(colorName))
                {
                    try
                    {
                        // First try a named color from the Colors class
                        var colorProperty = typeof(System.Windows.Media.Colors).GetProperty(colorName,
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                        if (colorProperty != null)
                        {
                            var color = (System.Windows.Media.Color)colorProperty.GetValue(null);
                            return new SolidColorBrush(color);
                        }

                        // Fallback: the BrushConverter (handles hex values and brush names)
                        var brushConverter = new BrushConverter();
                        return (SolidColorBrush)brushConverter.ConvertFromString(colorName);
                    }
                    catch (Exception)
                    {
                        return Brushes.Transparent;
                    }
                }

                return Brushes.Transparent;
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // The background bindings created in this window are all OneWay, so this direction
                // is not requested by them.
                throw new NotSupportedException();
            }
        }

        // Event handlers
        private void SetupScanEventHandlers()
        {
            // Each handler wraps its work in Dispatcher.Invoke, so events raised on worker threads
            // still update controls on the UI thread.
            _concurrentScanManager.SessionStarted += OnScanSessionStarted;
            _concurrentScanManager.SessionCompleted += OnScanSessionCompleted;
            _concurrentScanManager.SessionFailed += OnScanSessionFailed;
            _concurrentScanManager.SessionCancelled += OnScanSessionCancelled;
            _concurrentScanManager.SessionProgress += OnScanSessionProgress;
        }

        // Multi-session event handlers
        private void StartNewScan_Click(object sender, RoutedEventArgs e)
        {
            // The watchlist and then the manager's capacity are checked before any dialog opens;
            // the usage text is fetched only to word the refusal message.
            if (_currentWatchlist == null || _currentWatchlist.Items.Count == 0)
            {
                ThemedMessageBox.Show(this, "Please select a watchlist with symbols first.",
                    "No Watchlist", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Check resource availability
            var resourceUsage = _concurrentScanManager.GetResourceUsage();
            if (!_concurrentScanManager.CanStartScan())
            {
                ThemedMessageBox.Show(this, $"Cannot start scan. {resourceUsage.DisplayText}\nPlease wait for a scan to complete.",
                    "Maximum Scans Active", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Show a scan selection dialog for multi-session support
            ShowScanSelectionDialog();
        }

        /// <summary>
        /// Cancels through the manager only; the tab stays open, and closing it is a separate
        /// command.
        /// </summary>
        private void CancelScan_Click(object sender, RoutedEventArgs e)
        {
            if (ScanResultsTabControl.SelectedItem is TabItem selectedTab && selectedTab != DefaultWatchlistTab)
            {
                var sessionId = _sessionTabs.FirstOrDefault(kvp => kvp.Value == selectedTab).Key;
                if (sessionId != Guid.Empty)
                {
                    var result = ThemedMessageBox.Show(this, "Are you sure you want to cancel this scan?",
                        "Cancel Scan", MessageBoxButton.YesNo, MessageBoxImage.Question);

                    if (result == MessageBoxResult.Yes)
                    {
                        _concurrentScanManager.CancelScan(sessionId);
                    }
                }
            }
            else
            {
                ThemedMessageBox.Show(this, "Please select a scan tab to cancel.",
                   "No Scan Selected", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Closing cancels the session first, then removes the tab, its map entry and the manager's
        /// session record, and returns to the watchlist tab. This handler refuses to close the
        /// default tab.
        /// </summary>
        private void CloseTab_Click(object sender, RoutedEventArgs e)
        {
            if (ScanResultsTabControl.SelectedItem is TabItem selectedTab && selectedTab != DefaultWatchlistTab)
            {
                var sessionId = _sessionTabs.FirstOrDefault(kvp => kvp.Value == selectedTab).Key;
                
                if (sessionId != Guid.Empty)
                {
                    var result = ThemedMessageBox.Show(this, "Are you sure you want to close this scan tab?",
                        "Close Tab", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    
                    if (result == MessageBoxResult.Yes)
                    {
                        // Cancel the scan if it's still running
                        _concurrentScanManager.CancelScan(sessionId);
                        
                        // Remove the tab
                        ScanResultsTabControl.Items.Remove(selectedTab);
                        _sessionTabs.Remove(sessionId);
                        
                        // Remove from scan manager
                        _concurrentScanManager.RemoveCompletedSession(sessionId);
                        
                        // Select the default watchlist tab
                        ScanResultsTabControl.SelectedItem = DefaultWatchlistTab;
                        
                        // Update UI
                        UpdateResourceUsageDisplay();
                        UpdateButtonStates();
                    }
                }
                else
                {
                    ThemedMessageBox.Show(this, "Could not find session for selected tab.",
                        "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                ThemedMessageBox.Show(this, "Cannot close the default Watchlist tab.",
                   "Close Tab", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Detach accepts only a scan tab with a known session; the move itself happens in
        /// DetachTabToWindow.
        /// </summary>
        private void DetachTab_Click(object sender, RoutedEventArgs e)
        {
            if (ScanResultsTabControl.SelectedItem is TabItem selectedTab && selectedTab != DefaultWatchlistTab)
            {
                // Find the session ID for this tab
                var sessionId = _sessionTabs.FirstOrDefault(kvp => kvp.Value == selectedTab).Key;
                
                if (sessionId != Guid.Empty)
                {
                    DetachTabToWindow(sessionId);
                }
                else
                {
                    ThemedMessageBox.Show(this, "Could not find session for selected tab.",
                        "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                ThemedMessageBox.Show(this, "Please select a scan tab to detach.",
                    "No Scan Tab Selected", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Same dialog as LoadScan_Click, but it lists scans from the concurrent manager's
        /// ScanManager, which this local shadows over the window's field, and choosing one starts a
        /// session at once.
        /// </summary>
        private void ShowScanSelectionDialog()
        {
            // Use the same scan selection logic as the single-session version
            var scanManager = _concurrentScanManager.GetScanManager();
            scanManager.RegisterBuiltInScans();
            var unifiedScans = scanManager.GetAllUnifiedScans();
            Window selectScanDialog = new Window
            {
                Title = "Select Scan Rule",
                Width = 350,
                Height = 350,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this
            };

            StackPanel stackPanel = new StackPanel { Margin = new Thickness(10) };

            ListBox listBox = new ListBox { Height = 180 };
            foreach (IScan scan in unifiedScans)
            {
                listBox.Items.Add(scan);
            }
            listBox.DisplayMemberPath = "Name";

            stackPanel.Children.Add(new TextBlock { Text = "Select a scan to apply:", Margin = new Thickness(0, 0, 0, 5) });
            stackPanel.Children.Add(listBox);

            StackPanel buttonPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
            Button okButton = new Button { Content = "Start Scan", Width = 80, Margin = new Thickness(0, 0, 5, 0) };
            Button cancelButton = new Button { Content = "Cancel", Width = 80 };

            // The dialog is closed before the await, so ShowDialog returns and the session loads
            // without the modal dialog open.
            okButton.Click += async (s, args) =>
            {
                IScan? selectedIScan = listBox.SelectedItem as IScan;
                if (selectedIScan == null)
                {
                    ThemedMessageBox.Show(this, "Please select a scan before clicking Start Scan.");
                    return;
                }
                selectScanDialog.Close();
                await StartScanSession(selectedIScan);
            };

            cancelButton.Click += (s, args) => selectScanDialog.Close();

            buttonPanel.Children.Add(okButton);
            buttonPanel.Children.Add(cancelButton);
            stackPanel.Children.Add(buttonPanel);

            selectScanDialog.Content = stackPanel;
            selectScanDialog.ShowDialog();
        }

        private async Task StartScanSession(IScan selectedScan)
        {
            // Loads data for a new concurrent session and starts it. The bar count follows the
            // scan's need and the configured load, without the 500-bar floor of RunScan_Click.
            // Symbols are loaded and compressed off the UI thread into a data map; the session
            // starts on those that have bars and, unless it fails at start, gets its own live
            // polling.
            try
            {
                int compressionInterval = GetSelectedCompressionCode();
                int selectedBarsToLoad = (selectedScan.BarsRequired > 0)
                    ? Math.Max(selectedScan.BarsRequired, ChartDisplayConfig.BarsToLoadForScans)
                    : ChartDisplayConfig.BarsToLoadForScans;
                // With the DailyServer code, the Web30m and Web5m preloads ask for daily data and
                // the bars are used as loaded, so neither the source-bar conversion nor local
                // compression is applied.
                bool isDailyCompression = (compressionInterval == Compression.DailyServer);

                // Use the scan's bar requirement, at least the configured bars to load.
                int barsRequired = selectedBarsToLoad;

                if (compressionInterval != 0 && !isDailyCompression) // -4 is daily compression
                {
                    barsRequired = BrivaNex.StrategyManagement.Services.StrategyDataBridge.Instance.CalculateSourceBarsNeeded(selectedBarsToLoad, _currentDataSource.ToLower(), compressionInterval);
                }

                // Preload WebEOD/Web30m/Web5m data BEFORE compression (they have their own cache)
                if (_currentDataSource == "WebEOD")
                {
                    await PreloadWebEODDataForWatchlist(_currentWatchlist, barsRequired);
                }
                else if (_currentDataSource == "Web30m")
                {
                    string timeFrame = isDailyCompression ? "1D" : "30";
                    await PreloadWeb30mDataForWatchlist(_currentWatchlist, barsRequired, timeFrame);
                }
                else if (_currentDataSource == "Web5m")
                {
                    string timeFrame = isDailyCompression ? "1D" : "5";
                    await PreloadWeb5mDataForWatchlist(_currentWatchlist, barsRequired, timeFrame);
                }
                
                // Load data for all symbols
                var dataMap = new Dictionary<string, List<BrivaNex.Models.MarketData>>();
                BrivaNex.Models.WatchlistCollection filteredWatchlist = new BrivaNex.Models.WatchlistCollection(_currentWatchlist.Name);

                var symbols = _currentWatchlist.Items.ToList();
                // The settings are copied into locals before Task.Run so the background loop uses
                // the values from the click even if the fields or the combo box change during the
                // load.
                int compressionIntervalLocal = compressionInterval;
                string dataSourceLocal = _currentDataSource;
                int barsRequiredLocal = barsRequired;

                foreach (var item in await Task.Run(() =>
                {
                    var results = new List<(BrivaNex.Models.WatchlistItem Item, List<BrivaNex.Models.MarketData> Data)>();

                    foreach (var symbol in symbols)
                    {
                        bool success = WatchlistManager.Instance.InitializeRawCache(
                            symbol.Symbol,
                            dataSourceLocal,
                            barsRequiredLocal // Pass the source bar requirement
                        );

                        if (success)
                        {
                            var rawData = BrivaNex.Managers.RawDataCacheManager.GetRawBars(symbol.Symbol);
                            if (rawData != null && rawData.Count > 0)
                            {
                                // Compressed bars go only into the result list; the raw cache
                                // keeps the uncompressed bars, and a null or empty compression
                                // result falls back to the raw ones.
                                if (compressionIntervalLocal != 0 && compressionIntervalLocal != Compression.DailyServer)
                                {
                                    var compressedData = BrivaNex.StrategyManagement.Services.StrategyDataBridge.Instance.CompressMarketData(rawData, compressionIntervalLocal);
                                    if (compressedData != null && compressedData.Count > 0)
                                    {
                                        rawData = compressedData;
                                    }
                                }
                                results.Add((symbol, rawData));
                            }
                        }
                    }

                    return results;
                }))
                {
                    var symbol = item.Item;
                    var data = item.Data;

                    // The map and the filtered list are filled on the UI thread, in watchlist
                    // order, from the background task's results.
                    dataMap[symbol.Symbol] = data;
                    filteredWatchlist.Items.Add(symbol);
                }

                if (filteredWatchlist.Items.Count == 0)
                {
                    ThemedMessageBox.Show(this, "No symbols with valid data found for the current data source.", 
                        "No Data", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Create a unique session name
                string sessionName = $"{selectedScan.Name} ({_currentDataSource})";

                // Check if cluster scan needs expected symbol count
                if (selectedScan.GetType().Name.Contains("ClusteredIft"))
                {
                    // Set expected symbol count for cluster scan to avoid premature processing
                    ClusteredIftScan.SetExpectedSymbolCount(filteredWatchlist.Items.Count);
                }

                // Start the scan session - this will raise events to update UI
                var session = await _concurrentScanManager.StartScanAsync(sessionName, selectedScan, filteredWatchlist, dataMap);

                // Polling starts only for a session that did not fail at start, and it receives
                // the original compression code, DailyServer included.
                if (session.Status == ScanStatus.Failed)
                {
                    ThemedMessageBox.Show(this, session.ErrorMessage, "Scan Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    // Keep the session's results refreshed with live bars
                    StartLivePollingForSession(session, filteredWatchlist, compressionInterval);
                }
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show(this, $"Error starting scan: {ex.Message}",
                    "Scan Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Tab creation happens here, on the UI thread, when the manager reports a started session;
        /// the completion, failure, cancel and progress handlers only update an existing tab.
        /// </summary>
        private void OnScanSessionStarted(object? sender, ScanSessionEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                CreateTabForSession(e.Session);
                UpdateResourceUsageDisplay();
                UpdateButtonStates();
            });
        }

        private void OnScanSessionCompleted(object? sender, ScanSessionEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                UpdateTabForSession(e.Session);
                UpdateResourceUsageDisplay();
            });
        }

        private void OnScanSessionFailed(object? sender, ScanSessionEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                UpdateTabForSession(e.Session);
                UpdateResourceUsageDisplay();
                
                ThemedMessageBox.Show(this, $"Scan failed: {e.Session.ErrorMessage}", "Scan Error", MessageBoxButton.OK, MessageBoxImage.Error);
            });
        }

        private void OnScanSessionCancelled(object? sender, ScanSessionEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                UpdateTabForSession(e.Session);
                UpdateResourceUsageDisplay();
            });
        }

        /// <summary>
        /// Every progress event rebuilds the tab's grid through UpdateTabForSession, unlike the
        /// per-symbol path in ExecuteScanForSession, which changes only the progress text.
        /// </summary>
        private void OnScanSessionProgress(object? sender, ScanProgressEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                UpdateTabForSession(e.Session);
            });
        }

        /// <summary>
        /// Builds a two-row Grid for a session: a read-only, single-selection results grid on top,
        /// with a double-click handler and a Save to CSV menu item carrying the session in its Tag,
        /// and a named status bar below. The names given to the status bar and its three text
        /// blocks are what TryGetTabStatusTextBlocks searches for, so they must change together.
        /// The new tab is added, selected and recorded in _sessionTabs under the session id.
        /// </summary>
        private void CreateTabForSession(ScanSession session)
        {
            // Create Grid for content (no header with buttons - main window has all buttons)
            var panel = new Grid();
            panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Status bar

            // Create DataGrid for results (without Height = Auto)
            var dataGrid = new System.Windows.Controls.DataGrid
            {
                AutoGenerateColumns = false,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                IsReadOnly = true,
                SelectionMode = System.Windows.Controls.DataGridSelectionMode.Single
            };
            // These colors are resource references, so the grid follows any later change to the
            // resources under these keys.
            dataGrid.SetResourceReference(Control.BackgroundProperty, "MainBackgroundBrush");
            dataGrid.SetResourceReference(Control.ForegroundProperty, "PrimaryTextBrush");
            dataGrid.SetResourceReference(Control.BorderBrushProperty, "BorderBrush");
            
            // Add double-click handler for chart display
            dataGrid.MouseDoubleClick += DataGrid_MouseDoubleClick;
            
            // Create context menu for the results grid
            var contextMenu = new System.Windows.Controls.ContextMenu();
            var saveToCsvItem = new System.Windows.Controls.MenuItem
            {
                Header = "Save to CSV...",
                Tag = session
            };
            saveToCsvItem.Click += ScanTabSaveToCsv_Click;
            contextMenu.Items.Add(saveToCsvItem);
            dataGrid.ContextMenu = contextMenu;

            // Create tab-specific status bar
            var tabStatusBar = new Border
            {
                Name = "TabStatusBar",
                Height = 25,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(8, 0, 8, 0)
            };
            tabStatusBar.SetResourceReference(Border.BackgroundProperty, "PanelBackgroundBrush");
            tabStatusBar.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");

            // Status bar content
            var statusPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            var statusText = new TextBlock { Name = "StatusText", Text = "Starting...", VerticalAlignment = VerticalAlignment.Center };
            statusText.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryTextBrush");
            var separatorBorder1 = new Border { Width = 1, Margin = new Thickness(10, 4, 10, 4) };
            separatorBorder1.SetResourceReference(Border.BackgroundProperty, "BorderBrush");
            var progressText = new TextBlock { Name = "ProgressText", Text = "", VerticalAlignment = VerticalAlignment.Center };
            progressText.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
            var separatorBorder2 = new Border { Width = 1, Margin = new Thickness(10, 4, 10, 4) };
            separatorBorder2.SetResourceReference(Border.BackgroundProperty, "BorderBrush");
            var refreshTimeText = new TextBlock { Name = "RefreshTimeText", Text = "", FontStyle = FontStyles.Italic, VerticalAlignment = VerticalAlignment.Center };
            refreshTimeText.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");

            statusPanel.Children.Add(statusText);
            statusPanel.Children.Add(separatorBorder1);
            statusPanel.Children.Add(progressText);
            statusPanel.Children.Add(separatorBorder2);
            statusPanel.Children.Add(refreshTimeText);

            tabStatusBar.Child = statusPanel;

            // Add grids to panel
            Grid.SetRow(dataGrid, 0);
            Grid.SetRow(tabStatusBar, 1);
            panel.Children.Add(dataGrid);
            panel.Children.Add(tabStatusBar);

            // Create clean tab
            var tab = new TabItem
            {
                Header = session.Name,
                Tag = session.Id,
                Content = panel
            };

            // Add and select tab
            ScanResultsTabControl.Items.Add(tab);
            ScanResultsTabControl.SelectedItem = tab;

            // Track session
            _sessionTabs[session.Id] = tab;
        }

        /// <summary>
        /// Locates the status TextBlocks inside a tab's Grid by iterating
        /// over the Border elements in the Grid's Children, taking the
        /// StackPanel inside the status bar and then its named TextBlock children.
        /// </summary>
        private (TextBlock StatusText, TextBlock ProgressText, TextBlock RefreshTimeText)?
            TryGetTabStatusTextBlocks(Grid grid)
        {
            // Looks for the Border named TabStatusBar among the Grid's direct children and then
            // for the three named text blocks in its StackPanel; if any piece is missing the
            // result is null and callers skip the status update.
            var statusBar = grid.Children.OfType<Border>()
                .FirstOrDefault(b => b.Name == "TabStatusBar");
            var statusPanel = statusBar?.Child as StackPanel;
            if (statusPanel == null) return null;

            var statusText = statusPanel.Children.OfType<TextBlock>()
                .FirstOrDefault(t => t.Name == "StatusText");
            var progressText = statusPanel.Children.OfType<TextBlock>()
                .FirstOrDefault(t => t.Name == "ProgressText");
            var refreshTimeText = statusPanel.Children.OfType<TextBlock>()
                .FirstOrDefault(t => t.Name == "RefreshTimeText");

            if (statusText == null || progressText == null || refreshTimeText == null)
                return null;

            return (statusText, progressText, refreshTimeText);
        }

        private void UpdateTabProgressOnly(ScanSession session)
        {
            if (_sessionTabs.TryGetValue(session.Id, out var tab))
            {
                if (tab.Content is Grid grid)
                {
                    var uiRefs = TryGetTabStatusTextBlocks(grid);
                    if (uiRefs != null)
                    {
                        // The text reads processed/total while running, for example 12/40, and is
                        // cleared in any other state.
                        uiRefs.Value.ProgressText.Text = session.Status == ScanStatus.Running
                            ? $"{session.ProcessedSymbols}/{session.SymbolCount}"
                            : "";
                    }
                }
            }
        }

        /// <summary>
        /// Refreshes a session's tab: a status prefix in the header, the grid's columns and rows,
        /// and the status bar texts. On each call the grid is unbound and its columns cleared; a
        /// result table with rows gets styled columns and its DefaultView, one with no rows gets
        /// empty columns from the scan's OutputColumns, and a null table leaves the grid untouched.
        /// A session id not in _sessionTabs, such as a detached one, is ignored.
        /// </summary>
        private void UpdateTabForSession(ScanSession session)
        {
            if (_sessionTabs.TryGetValue(session.Id, out var tab))
            {
                // Get status icon and text
                string statusIcon = session.Status switch
                {
                    ScanStatus.Running => "?",
                    ScanStatus.Completed => "?",
                    ScanStatus.Failed => "?",
                    ScanStatus.Cancelled => "??",
                    _ => ""
                };

                string headerText = $"{statusIcon} {session.Name}";
                tab.Header = headerText;

                // Update content
                if (tab.Content is Grid grid)
                {
                    // Update the DataGrid directly
                    var dataGrid = grid.Children.OfType<System.Windows.Controls.DataGrid>().FirstOrDefault();
                    if (dataGrid != null)
                    {
                        if (session.Results != null)
                        {
                            // Clear any existing ItemsSource first
                            dataGrid.ItemsSource = null;
                            dataGrid.Columns.Clear();

                            if (session.Results.Rows.Count > 0)
                            {
                                // Generate new columns and data
                                BuildStyledGridColumnsForDataGrid(dataGrid, session.Results);
                                dataGrid.ItemsSource = session.Results.DefaultView;
                            }
                            else
                            {
                                // Create columns from scan OutputColumns for empty results
                                CreateEmptyGridColumns(dataGrid, session.Scan);
                            }
                        }
                    }

                    // Update tab-specific status bar
                    var tabStatusRefs = TryGetTabStatusTextBlocks(grid);
                    if (tabStatusRefs != null)
                    {
                        var (statusText, progressText, refreshTime) = tabStatusRefs.Value;
                        
                        // Running shows "Scanning...", Completed with a table shows "Completed - N
                        // results" or "Completed - No matches found", and any other case shows the
                        // status name, such as Failed or Cancelled.
                        if (session.Status == ScanStatus.Running)
                        {
                            statusText.Text = "Scanning...";
                        }
                        else if (session.Status == ScanStatus.Completed && session.Results != null)
                        {
                            statusText.Text = session.Results.Rows.Count > 0 
                                ? $"Completed - {session.Results.Rows.Count} results"
                                : "Completed - No matches found";
                        }
                        else
                        {
                            statusText.Text = session.Status.ToString();
                        }

                        progressText.Text = session.Status == ScanStatus.Running 
                            ? $"{session.ProcessedSymbols}/{session.SymbolCount}"
                            : "";

                        // Shown as hours, minutes and seconds, for example "Last refresh:
                        // 14:05:09"; blank until the session records a refresh time.
                        refreshTime.Text = session.LastRefreshTime.HasValue 
                            ? $"Last refresh: {session.LastRefreshTime.Value:HH:mm:ss}"
                            : "";
                    }
                }
            }
        }

        /// <summary>
        /// Moves a session from a tab into a ScanResultWindow owned by this window. The tab and its
        /// map entry are removed first; if creating or showing the window throws, both are
        /// restored, the tab at the end of the tab list. The window's reattach request builds a new
        /// tab, and its symbol double-clicks are raised through SymbolSelected.
        /// </summary>
        private void DetachTabToWindow(Guid sessionId)
        {
            if (!_sessionTabs.TryGetValue(sessionId, out var tab))
                return;

            var session = _concurrentScanManager.GetSession(sessionId);
            if (session == null)
                return;

            // Remove tab from main window
            ScanResultsTabControl.Items.Remove(tab);
            _sessionTabs.Remove(sessionId);

            // Create detached window (using ScanResultWindow now)
            try
            {
                var detachedWindow = new ScanResultWindow(session);
                
                detachedWindow.Owner = this;
                detachedWindow.WindowStartupLocation = WindowStartupLocation.Manual;

                // Handle reattach request
                detachedWindow.ReattachRequested += (s, sessionToReattach) =>
                {
                    ReattachWindow(sessionToReattach.Id);
                };

                // Handle symbol double-click to forward to main window
                detachedWindow.SymbolDoubleClicked += (s, symbol) =>
                {
                    OnSymbolDoubleClicked(symbol);
                };

                // Position the window slightly offset from main window
                detachedWindow.Left = this.Left + 50;
                // The new window opens 50 units right of and below this window's top-left corner.
                detachedWindow.Top = this.Top + 50;

                detachedWindow.Show();
                detachedWindow.Activate();
                detachedWindow.BringIntoView();
                
                // Force focus after a small delay to ensure it takes effect
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Activation and focus are requested again at ApplicationIdle priority, once
                    // the dispatcher has finished its other pending work.
                    detachedWindow.Activate();
                    detachedWindow.Focus();
                }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);

                _detachedWindows[sessionId] = detachedWindow;

                UpdateButtonStates();
            }
            catch (Exception ex)
            {
                // If window creation fails, restore the tab
                ScanResultsTabControl.Items.Add(tab);
                _sessionTabs[sessionId] = tab;
                
                ThemedMessageBox.Show(this, $"Failed to detach tab: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reattaching drops the window from _detachedWindows, then builds a new tab for its
        /// session and fills it; CreateTabForSession also selects that tab.
        /// </summary>
        private void ReattachWindow(Guid sessionId)
        {
            if (!_detachedWindows.TryGetValue(sessionId, out var detachedWindow))
                return;

            var session = detachedWindow.Session;
            _detachedWindows.Remove(sessionId);

            // Recreate tab
            CreateTabForSession(session);
            
            // Update tab content
            UpdateTabForSession(session);

            UpdateButtonStates();
        }

        private void OnSymbolDoubleClicked(string symbol)
        {
            // Forward the symbol double-click to the subscribers of SymbolSelected
            SymbolSelected?.Invoke(symbol, _currentDataSource);
        }

        /// <summary>
        /// Without a manager a fixed usage text is shown in black; otherwise the manager's display
        /// text turns orange when IsNearLimit is true. Both paths skip the update when
        /// ResourceUsageText is absent.
        /// </summary>
        private void UpdateResourceUsageDisplay()
        {
            if (_concurrentScanManager == null)
            {
                if (ResourceUsageText != null)
                {
                    ResourceUsageText.Text = "0/4 scans";
                    ResourceUsageText.Foreground = Brushes.Black;
                }
                return;
            }

            var usage = _concurrentScanManager.GetResourceUsage();
            if (ResourceUsageText != null)
            {
                ResourceUsageText.Text = usage.DisplayText;

                // Change color based on usage
                if (usage.IsNearLimit)
                {
                    ResourceUsageText.Foreground = Brushes.Orange;
                }
                else
                {
                    ResourceUsageText.Foreground = Brushes.Black;
                }
            }

        }


        private void ScanResultsTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateButtonStates();
        }

        /// <summary>
        /// Cancel is enabled whenever any session is active, even with the default tab selected;
        /// Detach and Close need a scan tab to be selected.
        /// </summary>
        private void UpdateButtonStates()
        {
            if (_concurrentScanManager == null)
            {
                // Without a manager all three session buttons are disabled.
                CancelScanButton.IsEnabled = false;
                DetachTabButton.IsEnabled = false;
                CloseTabButton.IsEnabled = false;
                return;
            }

            // Check if any scans are active
            bool hasActiveScans = _concurrentScanManager.GetActiveSessions().Any();

            // Check if a scan tab is selected (not the default watchlist tab)
            bool hasScanTabSelected = ScanResultsTabControl.SelectedItem is TabItem selectedTab && selectedTab != DefaultWatchlistTab;
            
            // Cancel button is enabled when there are active scans
            CancelScanButton.IsEnabled = hasActiveScans;
            
            // Detach and Close tab buttons are enabled when a scan tab is selected
            DetachTabButton.IsEnabled = hasScanTabSelected;
            CloseTabButton.IsEnabled = hasScanTabSelected;
        }


        /// <summary>
        /// Same column building as BuildStyledGridColumns but for any DataGrid; it adds no
        /// selection style to columns without a background partner and leaves setting ItemsSource
        /// to the caller.
        /// </summary>
        private void BuildStyledGridColumnsForDataGrid(System.Windows.Controls.DataGrid dataGrid, DataTable scanResults)
        {
            // Clear existing columns first
            dataGrid.Columns.Clear();

            // Create columns from the DataTable
            foreach (DataColumn column in scanResults.Columns)
            {
                // Skip hidden columns
                if (column.ColumnName.EndsWith("_Color") || column.ColumnName.EndsWith("_Background"))
                    continue;

                var header = column.ColumnName;
                var backgroundBinding = header + "_Background";

                DataGridTextColumn gridColumn = new()
                {
                    Header = header,
                    Binding = new Binding(header) { Mode = BindingMode.OneWay },
                    IsReadOnly = true,
                    Width = new DataGridLength(1, DataGridLengthUnitType.Auto),
                    CanUserSort = true,
                    SortMemberPath = header // Enable sorting
                };

                // Check if there's a corresponding background color column
                if (scanResults.Columns.Contains(backgroundBinding))
                {
                    // Create cell style with background binding
                    var cellStyle = new Style(typeof(DataGridCell));

                    // Create binding for the background color
                    var backgroundColorBinding = new Binding(backgroundBinding)
                    {
                        Converter = new StringToBrushConverter(),
                        Mode = BindingMode.OneWay
                    };

                    cellStyle.Setters.Add(new Setter(BackgroundProperty, backgroundColorBinding));

                    // Ensure text is visible by setting foreground color (always black for visibility)
                    cellStyle.Setters.Add(new Setter(ForegroundProperty, System.Windows.Media.Brushes.Black));

                    // Add triggers to ensure text remains visible when cell is selected
                    var selectedTrigger = new Trigger
                    {
                        Property = System.Windows.Controls.DataGridCell.IsSelectedProperty,
                        Value = true
                    };
                    selectedTrigger.Setters.Add(new Setter(ForegroundProperty, System.Windows.Media.Brushes.Black));
                    selectedTrigger.Setters.Add(new Setter(BackgroundProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(100, 0, 120, 215)))); // Semi-transparent blue highlight

                    cellStyle.Triggers.Add(selectedTrigger);

                    gridColumn.CellStyle = cellStyle;
                }

                dataGrid.Columns.Add(gridColumn);
            }
        }

        /// <summary>
        /// Gives an empty result a header row: visible columns from OutputColumns, bound to a new
        /// empty table whose columns, hidden ones included, are all strings.
        /// </summary>
        private void CreateEmptyGridColumns(System.Windows.Controls.DataGrid dataGrid, IScan scan)
        {
            // Clear existing columns first
            dataGrid.Columns.Clear();
            dataGrid.ItemsSource = null;

            // Create columns from scan OutputColumns for empty results
            foreach (var columnName in scan.OutputColumns)
            {
                // Skip hidden columns
                if (columnName.EndsWith("_Color") || columnName.EndsWith("_Background"))
                    continue;

                DataGridTextColumn gridColumn = new()
                {
                    Header = columnName,
                    Binding = new Binding(columnName) { Mode = BindingMode.OneWay },
                    IsReadOnly = true,
                    Width = new DataGridLength(1, DataGridLengthUnitType.Auto),
                    CanUserSort = true,
                    SortMemberPath = columnName // Enable sorting
                };

                dataGrid.Columns.Add(gridColumn);
            }

            // Create an empty DataTable with the scan's OutputColumns
            var emptyTable = new DataTable();
            foreach (var columnName in scan.OutputColumns)
            {
                emptyTable.Columns.Add(columnName, typeof(string));
            }
            
            dataGrid.ItemsSource = emptyTable.DefaultView;
        }

        /// <summary>
        /// True only for a scan whose class name contains ClusteredIft and whose current results
        /// hold a row with a Cluster value of "Collecting..." or "Clustering...".
        /// </summary>
        private bool IsClusteredScanStillProcessing(ScanSession session)
        {
            // Check if this is a ClusteredIft scan and if it's still processing
            if (!session.Scan.GetType().Name.Contains("ClusteredIft"))
                return false;

            // Check if cluster scan has results that indicate processing is still happening
            if (session.Results?.Rows != null)
            {
                foreach (DataRow row in session.Results.Rows)
                {
                    var clusterValue = row["Cluster"]?.ToString();
                    if (clusterValue == "Collecting..." || clusterValue == "Clustering...")
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Checks ClusteredIftScan.IsScanComplete every 2 seconds on the UI thread; each check that
        /// finds it incomplete schedules the next one. Once complete, the scan is rerun for the
        /// final results and the session is marked completed, even if that rerun throws.
        /// </summary>
        private void ScheduleClusteredScanStatusCheck(ScanSession session)
        {
            // Schedule a background check in 2 seconds to see if cluster processing is complete
            Task.Delay(2000).ContinueWith(_ =>
            {
                Dispatcher.Invoke(async () =>
                {
                    if (ClusteredIftScan.IsScanComplete())
                    {
                        try
                        {
                            await RefreshClusteredScanWithResults(session);
                            session.UpdateStatus(ScanStatus.Completed);
                            session.EndTime = DateTime.Now;
                            UpdateTabForSession(session);
                        }
                        catch (Exception ex)
                        {
                            // If refresh fails, mark as completed anyway
                            session.UpdateStatus(ScanStatus.Completed);
                            session.EndTime = DateTime.Now;
                            UpdateTabForSession(session);
                        }
                    }
                    else
                    {
                        // Schedule another check in 2 more seconds
                        ScheduleClusteredScanStatusCheck(session);
                    }
                });
            });
        }

        /// <summary>
        /// Reruns the session's scan once the cluster scan reports completion, using whatever bars
        /// the raw cache holds for each session symbol; symbols with no cached bars get NA rows. It
        /// does nothing while the scan is not complete.
        /// </summary>
        private async Task RefreshClusteredScanWithResults(ScanSession session)
        {
            try
            {
                // Check if scan is actually complete before refreshing
                if (!ClusteredIftScan.IsScanComplete())
                {
                    return; // Don't refresh if scan isn't complete
                }
                
                // Get the cached data for this session
                var dataMap = new Dictionary<string, List<MarketData>>();
                foreach (var item in session.Watchlist.Items)
                {
                    try
                    {
                        var data = BrivaNex.Managers.RawDataCacheManager.GetRawBars(item.Symbol);
                        if (data?.Count > 0)
                        {
                            dataMap[item.Symbol] = data;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Continue with other symbols even if one fails
                    }
                }

                // Re-run the scan from scratch - now it will find complete cluster results
                await ExecuteScanForSession(session, dataMap);
            }
            catch (Exception ex)
            {
                throw;
            }
        }


        /// <summary>
        /// Builds a watchlist named "WebEOD Symbols" from every master data entry, using each
        /// entry's Symbol and FullName; any failure returns null.
        /// </summary>
        private async Task<WatchlistCollection?> CreateWebEODWatchlistAsync()
        {
            try
            {
                // Get all available symbols from WebEOD
                var masterData = await WebDataProvider.WebEODMasterDataService.Instance.GetMasterDataAsync();
                
                // Create a temporary watchlist from all WebEOD symbols
                var webEODWatchlist = new BrivaNex.Models.WatchlistCollection("WebEOD Symbols");
                foreach (var data in masterData)
                {
                    webEODWatchlist.Items.Add(new WatchlistItem(data.Symbol, data.FullName));
                }
                
                return webEODWatchlist;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Fetches barsRequired EOD bars for each symbol, one at a time, and stores them through
        /// SymbolSelectorWindow.SetWebEODData while a progress window is shown. Per-symbol errors
        /// and empty replies count as failures. The summary warns when nothing loaded, which
        /// includes an empty watchlist, reports partial loads, and stays silent when every symbol
        /// loaded.
        /// </summary>
        private async Task PreloadWebEODDataForWatchlist(WatchlistCollection watchlist, int barsRequired)
        {
            try
            {
                // The progress window's owner falls back to the application's main window while
                // this window is not loaded, since LoadWatchlist is public and can run before
                // Loaded.
                var webEODService = WebDataProvider.WebEODMasterDataService.Instance;
                
                // Show progress bar immediately
                var progressWindow = new Window
                {
                    Title = "Loading WebEOD Data",
                    Width = 400,
                    Height = 150,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = this.IsLoaded ? this : System.Windows.Application.Current.MainWindow
                };
                progressWindow.SetResourceReference(Control.BackgroundProperty, "MainBackgroundBrush");
                
                var stackPanel = new StackPanel { Margin = new Thickness(20) };
                var statusText = new TextBlock { Text = "Loading data from web...", Margin = new Thickness(0, 0, 0, 10) };
                statusText.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryTextBrush");
                var progressBar = new ProgressBar { Height = 20, Minimum = 0, Maximum = watchlist.Items.Count };
                var statusTextSecondary = new TextBlock { Text = "Initializing...", Margin = new Thickness(0, 10, 0, 0) };
                statusTextSecondary.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
                stackPanel.Children.Add(statusText);
                stackPanel.Children.Add(progressBar);
                stackPanel.Children.Add(statusTextSecondary);
                progressWindow.Content = stackPanel;
                
                // Show immediately so user knows something is happening
                progressWindow.Show();
                
                int successCount = 0;
                int failCount = 0;

                for (int i = 0; i < watchlist.Items.Count; i++)
                {
                    var item = watchlist.Items[i];
                    var symbol = item.Symbol;

                    try
                    {
                        // Update progress
                        statusTextSecondary.Text = $"Loading {symbol} ({i + 1}/{watchlist.Items.Count})...";
                        // The Task.Delay(1) below yields to the dispatcher so these text and bar
                        // changes can render before the fetch.
                        progressBar.Value = i;
                        
                        // Allow UI to update
                        await Task.Delay(1);

                        // Fetch latest bars from the web service
                        var freshData = await webEODService.GetLatestBarsAsync(symbol, barsRequired, "EOD");

                        if (freshData != null && freshData.Count > 0)
                        {
                            // Cache the fresh data
                            SymbolSelectorWindow.SetWebEODData(symbol, freshData);
                            successCount++;
                        }
                        else
                        {
                            failCount++;
                        }
                    }
                    catch (Exception ex)
                    {
                        failCount++;
                    }
                }
                
                // Close progress window
                progressWindow.Close();

                if (successCount == 0)
                {
                    ThemedMessageBox.Show(this, "Failed to load any data from WebEOD. Please check your connection and try again.",
                        "WebEOD Load Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else if (failCount > 0)
                {
                    ThemedMessageBox.Show(this, $"Loaded data for {successCount} symbols. Failed to load {failCount} symbols.",
                        "WebEOD Load Partial", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show(this, $"Error loading WebEOD data: {ex.Message}",
                   "WebEOD Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Preloads Web30m data for all symbols in a watchlist
        /// </summary>
        private async Task PreloadWeb30mDataForWatchlist(WatchlistCollection watchlist, int barsRequired, string timeFrame = "30")
        {
            // Loads 30-minute or daily bars for each symbol from the Web30m service into
            // SymbolSelectorWindow's Web30m store, one symbol at a time behind a progress window.
            // For the "30" timeframe, a symbol already holding at least barsRequired cached bars
            // counts as loaded without a request. The summary messages follow the same rules as
            // the WebEOD preload.
            try
            {
                var web30mService = WebDataProvider.Web30mMasterDataService.Instance;
                
                // Show progress window to user
                var progressWindow = new Window
                {
                    Title = "Loading Web30m Data",
                    Width = 400,
                    Height = 150,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = this.IsLoaded ? this : System.Windows.Application.Current.MainWindow,
                    ResizeMode = ResizeMode.NoResize,
                    ShowInTaskbar = false
                };
                
                var stackPanel = new StackPanel { Margin = new Thickness(20) };
                var statusText = new TextBlock { Text = "Initializing...", Margin = new Thickness(0, 0, 0, 10) };
                var progressBar = new ProgressBar { Height = 20, Minimum = 0, Maximum = watchlist.Items.Count };
                
                stackPanel.Children.Add(statusText);
                stackPanel.Children.Add(progressBar);
                progressWindow.Content = stackPanel;
                
                progressWindow.Show();

                int successCount = 0;
                int failCount = 0;

                int sourceBarsNeeded = barsRequired;
                DateTime endDate = DateTime.Now.Date;
                
                // Convert to trading days (13 bars of 30m per day unless daily bars are requested),
                // then to calendar days for weekends, plus a 20% buffer
                int daysToFetch = (int)Math.Ceiling((timeFrame == "1D" ? sourceBarsNeeded : (int)Math.Ceiling(sourceBarsNeeded / 13.0)) * 7.0 / 5.0 * 1.2);
                // With 500 bars at 30 minutes: ceil(500 / 13) = 39 trading days, times 7/5 = 54.6,
                // times 1.2 = 65.52, rounded up to 66 days back from today. For "1D" the 500 bars
                // are days already: 500 × 1.4 × 1.2 = 840. Small requests are raised to 10 days.
                daysToFetch = Math.Max(daysToFetch, 10);

                DateTime startDate = endDate.AddDays(-daysToFetch);
                int cacheHitCount = 0;

                for (int i = 0; i < watchlist.Items.Count; i++)
                {
                    var item = watchlist.Items[i];
                    var symbol = item.Symbol;

                    try
                    {
                        statusText.Text = $"Loading {symbol} ({i + 1}/{watchlist.Items.Count})...";
                        progressBar.Value = i;

                        // Check in-memory cache first — if we have ≥ needed bars, skip the API call
                        if (timeFrame == "30")
                        {
                            var cachedData = SymbolSelectorWindow.GetWeb30mData(symbol);
                            if (cachedData != null && cachedData.Count >= sourceBarsNeeded)
                            {
                                cacheHitCount++;
                                successCount++;
                                continue;
                            }
                        }

                        // Stay responsive for UI
                        await Task.Delay(1);

                        // Fetch data from server (only on cache miss)
                        dynamic stockData;
                        // The service call differs by timeframe, so the result is held as dynamic
                        // and its Count is resolved at run time; any timeframe other than "1D"
                        // requests 30-minute bars.
                        if (timeFrame == "1D")
                        {
                            stockData = await web30mService.GetCompressedDataAsync(symbol, startDate, endDate, "D");
                        }
                        else
                        {
                            stockData = await web30mService.GetStockDataAsync(symbolName: symbol, startDate: startDate, endDate: endDate,
                                                                        timeFrame: "30");
                        }

                        if (stockData != null && stockData.Count > 0)
                        {
                            // Store valid data returned
                            SymbolSelectorWindow.SetWeb30mData(symbol, stockData);
                            successCount++;
                        }
                        else
                        {
                            failCount++;
                        }
                    }
                    catch (Exception ex)
                    {
                        failCount++;
                    }
                }

                progressWindow.Close();

                if (successCount == 0)
                {
                    ThemedMessageBox.Show(this, "Failed to load data for any symbols. Please check your connection and try again.",
                        "Web30m Load Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else if (failCount > 0)
                {
                    ThemedMessageBox.Show(this, $"Loaded data for {successCount} symbols. Failed to load {failCount} symbols.",
                        "Web30m Load Partial", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show(this, $"Error loading Web30m data: {ex.Message}",
                    "Web30m Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Loads 5-minute or daily bars from the Web5m service in two phases: first, symbols
        /// already holding enough cached 5-minute bars count as loaded; then the rest are fetched
        /// at most four at a time on thread-pool tasks. The counters shared by those tasks change
        /// through Interlocked, and progress updates are posted back to the UI thread. The summary
        /// messages follow the other preloads, with cache hits counted as successes.
        /// </summary>
        private async Task PreloadWeb5mDataForWatchlist(WatchlistCollection watchlist, int barsRequired, string timeFrame = "5")
        {
            try
            {
                var web5mService = WebDataProvider.Web5mMasterDataService.Instance;

                // Show progress window to user
                var progressWindow = new Window
                {
                    Title = "Loading Web5m Data",
                    Width = 400,
                    Height = 150,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = this.IsLoaded ? this : System.Windows.Application.Current.MainWindow,
                    ResizeMode = ResizeMode.NoResize,
                    ShowInTaskbar = false
                };

                var stackPanel = new StackPanel { Margin = new Thickness(20) };
                var statusText = new TextBlock { Text = "Initializing...", Margin = new Thickness(0, 0, 0, 10) };
                var progressBar = new ProgressBar { Height = 20, Minimum = 0, Maximum = watchlist.Items.Count };

                stackPanel.Children.Add(statusText);
                stackPanel.Children.Add(progressBar);
                progressWindow.Content = stackPanel;
                
                progressWindow.Show();

                int successCount = 0;
                int failCount = 0;

                int sourceBarsNeeded = barsRequired;
                DateTime endDate = DateTime.Now.Date;
                
                // Convert to trading days (75 bars of 5m per day unless daily bars are requested),
                // then to calendar days for weekends, plus a 20% buffer
                int daysToFetch = (int)Math.Ceiling((timeFrame == "1D" ? sourceBarsNeeded : (int)Math.Ceiling(sourceBarsNeeded / 75.0)) * 7.0 / 5.0 * 1.2);
                // With 500 bars at 5 minutes: ceil(500 / 75) = 7 trading days, × 7/5 = 9.8, × 1.2
                // = 11.76, rounded up to 12 days. With 100 bars: ceil(1.33) = 2, giving 3.36,
                // rounded up to 4 and raised to the 10-day floor.
                daysToFetch = Math.Max(daysToFetch, 10);

                DateTime startDate = endDate.AddDays(-daysToFetch);

                // Counters for tracking cache hits vs API loads
                int cacheHitCount = 0;
                // Only the "5" timeframe consults the cache; "1D" requests always go to the
                // service.
                bool useCache = timeFrame == "5";
                var symbolsToLoad = new List<string>();

                foreach (var item in watchlist.Items)
                {
                    var symbol = item.Symbol;

                    // Check in-memory cache first; skip API call if we have enough Web5m bars
                    if (useCache)
                    {
                        var cachedData = SymbolSelectorWindow.GetWeb5mData(symbol);
                        if (cachedData != null && cachedData.Count >= sourceBarsNeeded)
                        {
                            cacheHitCount++;
                            successCount++;
                            continue;
                        }
                    }

                    symbolsToLoad.Add(symbol);
                }

                int totalSymbols = watchlist.Items.Count;
                progressBar.Value = cacheHitCount;
                statusText.Text = $"{cacheHitCount} of {totalSymbols} from cache, {symbolsToLoad.Count} to load...";

                // When every symbol came from the cache, the window closes at once and only the
                // summary step runs.
                if (symbolsToLoad.Count == 0)
                {
                    progressWindow.Close();
                }
                else
                {
                    // Load up to four symbols at a time
                    using (var semaphore = new System.Threading.SemaphoreSlim(4))
                    {
                        int completed = 0;
                        int totalToLoad = symbolsToLoad.Count;
                        // The cache-hit count is copied into a local that the posted progress
                        // updates read.
                        int cacheHitCountLocal = cacheHitCount;

                        await Task.WhenAll(symbolsToLoad.Select(symbol => Task.Run(async () =>
                        {
                            // Waiting inside each task caps concurrent service calls at four; the
                            // release in finally runs on every path, including the early returns.
                            await semaphore.WaitAsync();
                            try
                            {
                                if (timeFrame == "1D")
                                {
                                    var dailyData = await web5mService.GetCompressedDataAsync(symbol, startDate, endDate, "D");
                                    if (dailyData != null && dailyData.Count > 0)
                                    {
                                        SymbolSelectorWindow.SetWeb5mData(symbol, dailyData);
                                        System.Threading.Interlocked.Increment(ref successCount);
                                        return;
                                    }
                                    System.Threading.Interlocked.Increment(ref failCount);
                                    return;
                                }

                                var web5mData = await web5mService.GetStockDataAsync(symbolName: symbol, startDate: startDate,
                                    endDate: endDate, timeFrame: timeFrame);

                                if (web5mData != null && web5mData.Count > 0)
                                {
                                    // Store in SymbolSelectorWindow's cache
                                    SymbolSelectorWindow.SetWeb5mData(symbol, web5mData);
                                    System.Threading.Interlocked.Increment(ref successCount);
                                    return;
                                }
                                System.Threading.Interlocked.Increment(ref failCount);
                            }
                            catch (Exception)
                            {
                                System.Threading.Interlocked.Increment(ref failCount);
                            }
                            finally
                            {
                                semaphore.Release();
                                // The counter is incremented atomically and its new value
                                // captured, so each posted update shows its own count even if
                                // updates run out of order.
                                int current = System.Threading.Interlocked.Increment(ref completed);
                                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                                {
                                    try
                                    {
                                        // Updates can arrive after the window has closed; the
                                        // IsLoaded check skips them, and the empty catch discards
                                        // anything else they throw.
                                        if (progressWindow.IsLoaded)
                                        {
                                            int loadedTotal = cacheHitCountLocal + current;
                                            statusText.Text = $"Loading {current}/{totalToLoad} ({cacheHitCountLocal} cached) — {loadedTotal}/{totalSymbols} total";
                                            progressBar.Value = loadedTotal;
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }));
                            }
                        })).ToArray());

                        // The short delay lets already posted Background updates run before the
                        // window closes.
                        await Task.Delay(50);
                        if (progressWindow.IsLoaded)
                        {
                            progressWindow.Close();
                        }
                    }
                }

                // After WhenAll the counters are final; cache hits are included in successCount.
                if (successCount == 0)
                {
                    ThemedMessageBox.Show(this, "Failed to load data for any symbols. Please check your connection and try again.",
                        "Web5m Load Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else if (failCount > 0)
                {
                    ThemedMessageBox.Show(this, $"Loaded data for {successCount} symbols. Failed to load {failCount} symbols.",
                        "Web5m Load Partial", MessageBoxButton.OK, MessageBoxImage.Information);
                }

            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show(this, $"Error loading Web5m data: {ex.Message}",
                    "Web5m Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Handles the "Save to CSV" context menu click on a scan result tab's DataGrid.
        /// </summary>
        private void ScanTabSaveToCsv_Click(object sender, RoutedEventArgs e)
        {
            // Exports the session's rows to CSV through a save dialog; the session comes from the
            // Tag set on the menu item in CreateTabForSession. Hidden _Background and _Color
            // columns are left out, and rows are read through DefaultView, so a RowFilter set with
            // Advanced Filters on this tab, whose grid binds the same view, also limits the
            // export.
            if (sender is MenuItem menuItem && menuItem.Tag is ScanSession session)
            {
                if (session.Results == null || session.Results.Rows.Count == 0)
                {
                    ThemedMessageBox.Show(this, "No results to export.", "Save to CSV", 
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Generate default filename: scanname_YYYYMMDD_HHmmss.csv
                string defaultFileName = $"{session.Name}_{DateTime.Now:yyyyMMdd_HHmmss}";

                var saveDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "CSV files (*.csv)|*.csv",
                    FileName = defaultFileName,
                    Title = "Save Scan Results"
                };

                if (saveDialog.ShowDialog() == true)
                {
                    try
                    {
                        // Filter out hidden columns (_Background, _Color)
                        var visibleColumns = new List<DataColumn>();
                        foreach (DataColumn col in session.Results.Columns)
                        {
                            if (!col.ColumnName.EndsWith("_Background") && !col.ColumnName.EndsWith("_Color"))
                            {
                                visibleColumns.Add(col);
                            }
                        }

                        // Build CSV content
                        var sb = new System.Text.StringBuilder();

                        // Header row
                        sb.AppendLine(string.Join(",", visibleColumns.ConvertAll(c => EscapeCsvField(c.ColumnName))));

                        // Data rows
                        foreach (DataRowView drv in session.Results.DefaultView)
                        {
                            // A null cell becomes an empty field, and DBNull prints as an empty
                            // string too; every value and every header name goes through
                            // EscapeCsvField.
                            var values = visibleColumns.ConvertAll(c =>
                                EscapeCsvField(drv[c.ColumnName]?.ToString() ?? ""));
                            sb.AppendLine(string.Join(",", values));
                        }

                        // Passing Encoding.UTF8 makes File.WriteAllText write a byte order mark at
                        // the start of the file.
                        File.WriteAllText(saveDialog.FileName, sb.ToString(), System.Text.Encoding.UTF8);
                        ThemedMessageBox.Show(this, $"Saved {session.Results.DefaultView.Count} rows to {Path.GetFileName(saveDialog.FileName)}", 
                            "Save to CSV", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    catch (Exception ex)
                    {
                        ThemedMessageBox.Show(this, $"Error saving CSV: {ex.Message}", "Save to CSV", 
                            MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Escapes a CSV field value: wraps in quotes if it contains comma, quote, or newline.
        /// </summary>
        private static string EscapeCsvField(string field)
        {
            // Quotes a field containing a comma, a double quote or a line feed and doubles its
            // inner quotes; other fields pass unchanged. Example: a,"b" becomes "a,""b""".
            if (field.Contains(',') || field.Contains('"') || field.Contains('\n'))
            {
                return "\"" + field.Replace("\"", "\"\"") + "\"";
            }
            return field;
        }

        // Live feed polling

        /// <summary>
        /// Starts real-time polling for bar updates.
        /// Runs in parallel with the existing scan logic - non-intrusive.
        /// </summary>
        private void StartLivePolling(BrivaNex.Models.WatchlistCollection filteredWatchlist, int compressionInterval)
        {

            // Points polling at the given filtered watchlist and the current source, then starts
            // LivePollingManager with a fetch step and an apply step. The check compares the whole
            // lower-cased name with "eod", so "EOD" in any casing returns without polling, while
            // "WebEOD" becomes "webeod" and goes on.
            if (_currentDataSource.ToLower() == "eod")
            {
                return;
            }

            int intervalMs = PollingSettings.GetBarIntervalForDataSource(_currentDataSource);
            _pollingWatchlist = filteredWatchlist;
            _pollingDataSource = _currentDataSource;

            // Each poll flattens the per-symbol lists from ReadLatestBarsAsync into one list; the
            // apply step groups them by symbol again when compression is on.
            LivePollingManager.Start(
                getNewBarsFunc: async () =>
                {
                    // Read latest bars from WatchlistManager - not RawDataCacheManager
                    var bars = await BrivaNex.Services.WatchlistManager.Instance.ReadLatestBarsAsync(
                        _pollingWatchlist, _pollingDataSource);

                    // Flatten to List<MarketData> for ApplyLiveBars
                    var freshBars = new List<BrivaNex.Models.MarketData>();
                    foreach (var symbolBars in bars.Values)
                        freshBars.AddRange(symbolBars);

                    return freshBars;
                },
                onDataReceived: (freshBars) =>
                {
                    // Apply compression to freshBars if needed, then update RawDataCacheManager
                    // so ApplyLiveUpdateToWatchlist (which reads from RawDataCacheManager) picks it up
                    if (compressionInterval != 0 && freshBars.Count > 0)
                    {
                        // With compression, each symbol's cached bars plus the new ones are
                        // compressed together, and the cache is cleared and refilled from the
                        // result; a null or empty result leaves that symbol's cache untouched. For
                        // example, 3 new bars for one symbol are appended to its cached list
                        // before CompressMarketData runs on the whole list.
                        foreach (var batch in freshBars.GroupBy(b => b.Symbol).ToDictionary(g => g.Key, g => g.ToList()))
                        {
                            string sym = batch.Key;
                            var newBars = batch.Value;

                            // Merge with existing cache and recompress
                            var existing = new List<BrivaNex.Models.MarketData>(
                                BrivaNex.Managers.RawDataCacheManager.GetRawBars(sym));
                            existing.AddRange(newBars);

                            var compressed = BrivaNex.StrategyManagement.Services.StrategyDataBridge.Instance
                                .CompressMarketData(existing, compressionInterval);

                            if (compressed != null && compressed.Count > 0)
                            {
                                BrivaNex.Managers.RawDataCacheManager.ClearRawBars(sym);
                                foreach (var bar in compressed)
                                    BrivaNex.Managers.RawDataCacheManager.AddRawBar(sym, bar);
                            }
                        }
                    }
                    else
                    {
                        // No compression - update RawDataCacheManager directly
                        foreach (var bar in freshBars)
                            BrivaNex.Managers.RawDataCacheManager.AddRawBar(bar.Symbol, bar);
                    }

                    // Now run the standard scan pipeline (reads from RawDataCacheManager)
                    Dispatcher.Invoke(() =>
                    {
                        // The scan update runs synchronously on the UI thread because it writes to
                        // SymbolsDataGrid, and it uses _selectedScan as it is at that moment.
                        ScanIndicatorEngine.ApplyLiveUpdateToWatchlist(
                            _selectedScan,
                            _pollingWatchlist,
                            _pollingDataSource,
                            SymbolsDataGrid,
                            scanManager,
                            isLiveUpdate: true);
                    });
                },
                barIntervalMinutes: intervalMs);
        }

        /// <summary>
        /// Starts polling for a concurrent scan session.
        /// Called after a session is created in the multi-session scan path.
        /// </summary>
        private void StartLivePollingForSession(BrivaNex.ScanEngine.ScanSession session,
            BrivaNex.Models.WatchlistCollection filteredWatchlist, int compressionInterval)
        {
            // Polls for a concurrent session, capturing the watchlist and source in the closures
            // rather than in fields, so the session polls its own symbols. After the cache is
            // updated, the session's data map is rebuilt from the cache and the session is rerun
            // through RefreshSessionInPlace, which cancels a rescan still in progress.
            if (_currentDataSource.ToLower() == "eod")
                return;

            int intervalMs = PollingSettings.GetBarIntervalForDataSource(_currentDataSource);
            string pollingDataSource = _currentDataSource;

            LivePollingManager.Start(
                getNewBarsFunc: async () =>
                {
                    var bars = await BrivaNex.Services.WatchlistManager.Instance.ReadLatestBarsAsync(
                        filteredWatchlist, pollingDataSource);

                    var freshBars = new List<BrivaNex.Models.MarketData>();
                    foreach (var symbolBars in bars.Values)
                        freshBars.AddRange(symbolBars);

                    return freshBars;
                },
                onDataReceived: (freshBars) =>
                {
                    // Apply compression to freshBars and update RawDataCacheManager cache
                    // so that RefreshSessionInPlace reads from fresh data
                    if (compressionInterval != 0 && freshBars.Count > 0)
                    {
                        foreach (var batch in freshBars.GroupBy(b => b.Symbol)
                                                       .ToDictionary(g => g.Key, g => g.ToList()))
                        {
                            string sym = batch.Key;
                            var newBars = batch.Value;
                            var existing = new List<BrivaNex.Models.MarketData>(
                                BrivaNex.Managers.RawDataCacheManager.GetRawBars(sym));
                            existing.AddRange(newBars);

                            var compressed = BrivaNex.StrategyManagement.Services.StrategyDataBridge.Instance
                                .CompressMarketData(existing, compressionInterval);
                            if (compressed != null && compressed.Count > 0)
                            {
                                BrivaNex.Managers.RawDataCacheManager.ClearRawBars(sym);
                                foreach (var bar in compressed)
                                    BrivaNex.Managers.RawDataCacheManager.AddRawBar(sym, bar);
                            }
                        }
                    }
                    else
                    {
                        foreach (var bar in freshBars)
                            BrivaNex.Managers.RawDataCacheManager.AddRawBar(bar.Symbol, bar);
                    }

                    // After cache is fresh, re-run the scan in-place on the session's tab
                    Dispatcher.Invoke(async () =>
                    {
                        // Build dataMap from updated cache for RefreshSessionInPlace
                        var dataMap = new Dictionary<string, List<BrivaNex.Models.MarketData>>();
                        // Symbols whose cache is empty are left out of the map, so
                        // ExecuteScanForSession gives them NA rows.
                        foreach (var item in filteredWatchlist.Items)
                        {
                            var rawData = BrivaNex.Managers.RawDataCacheManager.GetRawBars(item.Symbol);
                            if (rawData != null && rawData.Count > 0)
                                dataMap[item.Symbol] = rawData;
                        }

                        // Update the session's DataTable in-place - reuse existing RefreshSessionInPlace
                        await RefreshSessionInPlace(session, session.Scan, filteredWatchlist, dataMap);
                        // Record refresh time after async completes
                        session.UpdateLastRefreshTime();
                    });
                },
                barIntervalMinutes: intervalMs);
        }
    }
}
