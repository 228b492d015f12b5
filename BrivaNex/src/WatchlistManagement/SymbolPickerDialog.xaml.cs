/*
 * Lets the user pick symbols for one data source, filter them by typed text, and confirm the
 * choice as WatchlistItem objects in SelectedSymbols. A load runs after the window renders, and
 * again each time the unlocked combo box changes source. Results are sorted and kept in a static
 * per-source cache that all dialog instances share, so later dialogs skip the fetch. A version
 * counter lets only the newest load publish its list. ApplyFilter rebuilds the bound collection
 * from _allSymbols, and UpdateStatus reports the counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BrivaNex.Models;
using BrivaNex.Services;

namespace BrivaNex.WatchlistManagement
{
    public partial class SymbolPickerDialog : Window
    {
        /// <summary>
        /// Unfiltered list for the current source. After a cache hit it is the cached list object
        /// itself, so it must not be changed in place.
        /// </summary>
        private List<string> _allSymbols;
        /// <summary>
        /// Bound once as the list box ItemsSource, so it is refreshed with Clear and Add rather
        /// than replaced.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<string> _filteredSymbols;
        private DataSourceType _currentDataSource;
        private bool _lockDataSource;
        /// <summary>
        /// Each load increments this and keeps its own number. After awaiting, a load whose number
        /// no longer matches drops its result. Example: picking Web30m gives load 1, then quickly
        /// picking WebEOD gives load 2; when load 1 finishes, 1 != 2, so it returns without
        /// touching the lists.
        /// </summary>
        private int _loadVersion;
        /// <summary>
        /// True while the placeholder row is shown, so Enter cannot add the placeholder text as a
        /// symbol.
        /// </summary>
        private bool _isLoading;

        // Cache symbols by data source to avoid repeated loading
        private static Dictionary<DataSourceType, List<string>> _symbolCache = new Dictionary<DataSourceType, List<string>>();
        
        public List<WatchlistItem> SelectedSymbols { get; private set; }

        /// <summary>
        /// Static, so the last combo choice carries over to the next unlocked dialog; only
        /// SelectionChanged writes it.
        /// </summary>
        private static DataSourceType _lastSelectedDataSource = DataSourceType.Web5Min;

        /// <summary>
        /// With lockDataSource true, the source is fixed to initialDataSource and the source
        /// selector is hidden.
        /// </summary>
        public SymbolPickerDialog(DataSourceType initialDataSource = DataSourceType.ThirtyMin, bool lockDataSource = false)
        {
            InitializeComponent();
            _lockDataSource = lockDataSource;
            InitializeDialog(initialDataSource);
        }

        private void InitializeDialog(DataSourceType initialDataSource)
        {
            _allSymbols = new List<string>();
            _filteredSymbols = new System.Collections.ObjectModel.ObservableCollection<string>();
            SelectedSymbols = new List<WatchlistItem>();

            // Initialize DataSourceManager
            Services.DataSourceManager.Initialize();

            // Set the list box source once
            SymbolListBox.ItemsSource = _filteredSymbols;

            if (_lockDataSource)
            {
                // Use the passed-in data source and hide the combo box
                _currentDataSource = initialDataSource;
                // Selecting the item raises SelectionChanged, which is ignored while the source
                // is locked. The load starts once the window has rendered.
                SelectComboItemForDataSource(initialDataSource);
                // Walks up the logical parents from the combo box to the nearest GroupBox and
                // collapses it; if no GroupBox is found, nothing is hidden.
                var parent = DataSourceComboBox.Parent;
                while (parent != null && !(parent is GroupBox))
                    parent = (parent as FrameworkElement)?.Parent;
                if (parent is GroupBox gb)
                    gb.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Default to EOD if last selection was a non-web source
                _currentDataSource = IsWebDataSource(_lastSelectedDataSource) ? _lastSelectedDataSource : DataSourceType.EndOfDay;
                // Setting the selection may raise SelectionChanged and start a load.
                // OnContentRendered starts another, and the version counter lets the later one's
                // result stand.
                SelectComboItemForDataSource(_currentDataSource);
            }

            // Focus on search box
            SearchTextBox.Focus();
        }

        private void DataSourceComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_lockDataSource)
                return;
            if (DataSourceComboBox.SelectedItem is ComboBoxItem selectedItem &&
                selectedItem.Tag is string tagValue)
            {
                // Unknown tags map to Web5Min.
                _currentDataSource = DataSourceFromTag(tagValue);
                _lastSelectedDataSource = _currentDataSource;
                LoadSymbolsForDataSource();
            }
        }

        /// <summary>Map a tag string from the combo box to DataSourceType.</summary>
        private static DataSourceType DataSourceFromTag(string tag) => tag switch
        {
            "Web5m"  => DataSourceType.Web5Min,
            "Web30m" => DataSourceType.Web30Min,
            "WebEOD" => DataSourceType.WebEOD,
            _        => DataSourceType.Web5Min,
        };

        private static bool IsWebDataSource(DataSourceType ds) =>
            ds == DataSourceType.Web5Min || ds == DataSourceType.Web30Min || ds == DataSourceType.WebEOD;

        /// <summary>
        /// Maps the source to a combo tag. Any non-web source, such as FiveMin, maps to the Web5m
        /// item. If no item carries the tag, the first item is selected instead.
        /// </summary>
        private void SelectComboItemForDataSource(DataSourceType ds)
        {
            var targetTag = ds switch
            {
                DataSourceType.Web30Min  => "Web30m",
                DataSourceType.WebEOD    => "WebEOD",
                _                        => "Web5m",
            };
            foreach (var item in DataSourceComboBox.Items)
            {
                if (item is ComboBoxItem cbi && cbi.Tag is string tag && tag == targetTag)
                {
                    DataSourceComboBox.SelectedItem = cbi;
                    return;
                }
            }
            // fallback: first item
            if (DataSourceComboBox.Items.Count > 0)
                DataSourceComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// async void, so every exception is handled in the catch below. A cache hit finishes
        /// synchronously without awaiting.
        /// </summary>
        private async void LoadSymbolsForDataSource()
        {
            int loadVersion = ++_loadVersion;
            try
            {                
                // Check cache first
                if (_symbolCache.ContainsKey(_currentDataSource))
                {
                    // Reset because an earlier load for another source may have left the flag set.
                    _isLoading = false;
                    _allSymbols = _symbolCache[_currentDataSource];
                    ApplyFilter();
                    UpdateStatus();
                    return;
                }
                
                // Show loading message for web data sources
                if (_currentDataSource == DataSourceType.Web5Min || _currentDataSource == DataSourceType.Web30Min || _currentDataSource == DataSourceType.WebEOD)
                {
                    _isLoading = true;
                    // The placeholder goes into both lists, so UpdateStatus sees 1 of 1 and shows
                    // "1 symbols loaded" until the fetch finishes.
                    _allSymbols = new List<string> { "Loading symbols..." };
                    _filteredSymbols.Clear();
                    _filteredSymbols.Add("Loading symbols...");
                    UpdateStatus();
                }
                
                // Load symbols based on data source type
                List<string> symbols;
                // Web sources use their master data service singletons. Every other source reads
                // from DataSourceManager by folder name.
                if (_currentDataSource == DataSourceType.WebEOD)
                {
                    symbols = await BrivaNex.Services.WebDataProvider.WebEODMasterDataService.Instance.GetSymbolNamesAsync();
                }
                else if (_currentDataSource == DataSourceType.Web30Min)
                {
                    symbols = await BrivaNex.Services.WebDataProvider.Web30mMasterDataService.Instance.GetSymbolNamesAsync();
                }
                else if (_currentDataSource == DataSourceType.Web5Min)
                {
                    symbols = await BrivaNex.Services.WebDataProvider.Web5mMasterDataService.Instance.GetSymbolNamesAsync();
                }
                else
                {
                    // Use factory method for file-based data
                    string folderName = GetFolderNameForDataSource(_currentDataSource);
                    symbols = Services.DataSourceManager.GetAvailableSymbols(folderName);
                }
                // Any source change also starts a new load, so passing this check means
                // _currentDataSource still names the source that was fetched.
                if (loadVersion != _loadVersion)
                    return;
                _isLoading = false;
                _allSymbols = symbols;
                // Sorts the returned list in place, using the default string comparison.
                _allSymbols.Sort();
                
                // Cache the results
                _symbolCache[_currentDataSource] = new List<string>(_allSymbols);

                ApplyFilter();
                UpdateStatus();
            }
            catch (Exception ex)
            {
                // A failure from a superseded load is ignored, so it cannot show a message or
                // clear a newer list.
                if (loadVersion != _loadVersion)
                    return;
                _isLoading = false;
                MessageBox.Show($"Error loading symbols: {ex.Message}", "Error", 
                              MessageBoxButton.OK, MessageBoxImage.Error);
                _allSymbols = new List<string>();
                _filteredSymbols.Clear();
            }
        }

        /// <summary>
        /// Only reached for non-web sources here. Any unlisted source falls back to "30min".
        /// </summary>
        private string GetFolderNameForDataSource(DataSourceType dataSource)
        {
            return dataSource switch
            {
                DataSourceType.FiveMin => "5min",
                DataSourceType.ThirtyMin => "30min",
                DataSourceType.EndOfDay => "eod",
                DataSourceType.Web5Min => "Web5m",
                DataSourceType.Web30Min => "Web30m",
                DataSourceType.WebEOD => "WebEOD",
                _ => "30min"
            };
        }

        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyFilter();
        }

        /// <summary>
        /// Enter confirms without the Add button. If the filter leaves exactly one entry and
        /// nothing is selected, that entry is selected and added.
        /// </summary>
        private void SearchTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && !_isLoading)
            {
                // If there is exactly one item and nothing is selected, select it first
                if (_filteredSymbols.Count == 1 && SymbolListBox.SelectedItems.Count == 0)
                {
                    SymbolListBox.SelectedIndex = 0;
                }
                if (SymbolListBox.SelectedItems.Count > 0)
                {
                    AddButton_Click(sender, e);
                }
            }
        }

        private void ApplyFilter()
        {
            _filteredSymbols.Clear();

            // Both sides are upper-cased, so the match is a case-insensitive substring test.
            // Example: typing " ab" trims to "AB" and matches "XAB - Alpha".
            string searchText = SearchTextBox.Text.Trim().ToUpper();

            IEnumerable<string> filteredSymbols = _allSymbols;
            if (!string.IsNullOrEmpty(searchText))
            {
                filteredSymbols = _allSymbols.Where(symbol => symbol.ToUpper().Contains(searchText));
            }

            foreach (string symbol in filteredSymbols)
            {
                _filteredSymbols.Add(symbol);
            }

            // Runs after the rebuild so the filtered count is current. Rebuilding the collection
            // removes list items, so the Add button state is recomputed after it.
            UpdateStatus();

            // Enable/disable add button
            AddButton.IsEnabled = SymbolListBox.SelectedItems.Count > 0;
        }

        private void UpdateStatus()
        {
            int totalCount = _allSymbols.Count;
            int filteredCount = _filteredSymbols.Count;

            // Equal counts mean no filter applied or every symbol matched.
            if (totalCount == filteredCount)
            {
                StatusTextBlock.Text = $"{totalCount} symbols loaded";
            }
            else
            {
                StatusTextBlock.Text = $"Showing {filteredCount} of {totalCount} symbols";
            }
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            SearchTextBox.Clear();
            SearchTextBox.Focus();
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Iterates every selected row, so a multi-selection yields one WatchlistItem per
                // row.
                foreach (string selectedDisplay in SymbolListBox.SelectedItems)
                {
                    string symbol;
                    string name;

                    // Handle different data source formats
                    if (_currentDataSource == DataSourceType.Web5Min || _currentDataSource == DataSourceType.Web30Min || _currentDataSource == DataSourceType.WebEOD)
                    {
                        // Parse symbol and name from "(symbol) - (name)" format
                        var parts = selectedDisplay.Split(new[] { " - " }, 2, StringSplitOptions.None);
                        // Splits on the first " - " only. Example: "ABC - Alpha - B" gives symbol
                        // "ABC" and name "Alpha - B".
                        if (parts.Length == 2)
                        {
                            symbol = parts[0].Trim();
                            name = parts[1].Trim();
                        }
                        else
                        {
                            // Fallback if format is unexpected
                            symbol = selectedDisplay;
                            name = selectedDisplay;
                        }
                    }
                    else
                    {
                        // For other data sources, remove .txt extension for symbol but keep as name
                        symbol = selectedDisplay.Replace(".txt", "", StringComparison.OrdinalIgnoreCase);
                        name = selectedDisplay; // Keep original with extension for name
                    }

                    // Example: the file entry "XYZ.txt" becomes symbol "XYZ" and name "XYZ.txt".
                    // Every ".txt" is removed, in any letter case.
                    var item = new WatchlistItem(symbol, name);
                    SelectedSymbols.Add(item);
                }

                // The caller reads SelectedSymbols after a true result. On any exception the
                // dialog stays open and shows the error.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error adding symbols: {ex.Message}", "Error", 
                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CancelDialogButton_Click(object sender, RoutedEventArgs e)
        {
            // SelectedSymbols stays empty on cancel.
            DialogResult = false;
            Close();
        }

        private void SymbolListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Add is enabled only while at least one row is selected.
            AddButton.IsEnabled = SymbolListBox.SelectedItems.Count > 0;
        }

        protected override void OnContentRendered(EventArgs e)
        {
            // The first load waits until the window has rendered, which also covers a locked
            // source whose selection change was ignored.
            base.OnContentRendered(e);
            // Load symbols only once the window is fully initialized
            LoadSymbolsForDataSource();
        }

        /// <summary>
        /// Clear the symbol cache to free memory
        /// </summary>
        public static void ClearSymbolCache()
        {
            // Affects every dialog instance. Each source is fetched again the next time it is
            // loaded.
            _symbolCache.Clear();
        }

        /// <summary>
        /// Clear cache for a specific data source
        /// </summary>
        public static void ClearSymbolCache(DataSourceType dataSource)
        {
            // Only that source is fetched again. A dialog already showing it keeps its current
            // list.
            _symbolCache.Remove(dataSource);
        }

        /// <summary>
        /// Get cached symbols count for each data source
        /// </summary>
        public static Dictionary<DataSourceType, int> GetCacheInfo()
        {
            // Reports the number of cached symbols per source. Sources never loaded are absent.
            return _symbolCache.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Count);
        }
    }
}
