using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BrivaNex.Models;
using BrivaNex.Services;

namespace BrivaNex.Views
{
    /// <summary>
    /// Window for quickly switching between symbols in a watchlist
    /// </summary>
    public partial class SymbolListWindow : Window
    {
        private string _currentDataSource;
        private string _currentWatchlistName;
        private List<WatchlistItem> _allSymbols;
        private bool _isLoadingWatchlists;  // Guard to prevent recursion during Loaded event

        /// <summary>
        /// Occurs when a symbol is selected
        /// </summary>
        public event SymbolSelectedEventHandler SymbolSelected;

        /// <summary>
        /// Delegate for symbol selection events
        /// </summary>
        /// <param name="symbol">The selected symbol</param>
        /// <param name="dataSource">The data source of the selected symbol</param>
        public delegate void SymbolSelectedEventHandler(string symbol, string dataSource);

        public SymbolListWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Loads symbols for the specified data source and watchlist
        /// </summary>
        public void LoadSymbols(List<WatchlistItem> symbols, string dataSource, string watchlistName)
        {
            _currentDataSource = dataSource;
            _currentWatchlistName = watchlistName;
            // A copy, so later changes to the caller's list do not alter what the window shows or
            // filters.
            _allSymbols = new List<WatchlistItem>(symbols);

            // Update window title and labels
            Title = $"{watchlistName} - {dataSource}";
            DataSourceLabel.Text = dataSource;

            // Populate watchlist dropdown (without triggering SelectionChanged)
            _isLoadingWatchlists = true;
            // Without the guard, the handler would replace the symbols passed in with the selected
            // watchlist's own Items.
            WatchlistCombo.ItemsSource = WatchlistManager.Instance.Watchlists;

            // Select the current watchlist
            foreach (var wl in WatchlistManager.Instance.Watchlists)
            {
                // First name match wins; the symbols shown stay the ones passed in, whatever the
                // combo shows.
                if (wl.Name == watchlistName)
                {
                    WatchlistCombo.SelectedItem = wl;
                    break;
                }
            }
            _isLoadingWatchlists = false;

            // Populate symbols list
            SymbolListBox.ItemsSource = _allSymbols;

            // Select the first symbol
            if (_allSymbols.Count > 0)
            {
                SymbolListBox.SelectedIndex = 0;
            }

            // Clear search box
            SearchTextBox.Text = "";
        }

        private void WatchlistCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignore during initial loading to prevent recursion
            if (_isLoadingWatchlists)
                return;

            if (WatchlistCombo.SelectedItem is not WatchlistCollection selectedWatchlist)
                return;

            // Load watchlist content if not already loaded
            if (selectedWatchlist.Items.Count == 0)
            {
                WatchlistManager.Instance.LoadWatchlistContent(selectedWatchlist);
            }

            // Update current watchlist name and title
            _currentWatchlistName = selectedWatchlist.Name;
            // The data source from LoadSymbols is kept; only the watchlist changes. _allSymbols is
            // replaced before the search box is cleared, so the TextChanged filter already sees
            // the new list.
            _allSymbols = new List<WatchlistItem>(selectedWatchlist.Items);

            // Update window title
            Title = $"{_currentWatchlistName} - {_currentDataSource}";

            // Clear search box and reset filter
            SearchTextBox.Text = "";

            // Update symbol list
            SymbolListBox.ItemsSource = _allSymbols;

            // Select first symbol
            if (_allSymbols.Count > 0)
            {
                SymbolListBox.SelectedIndex = 0;
            }
        }

        private void SymbolListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            SelectCurrentSymbol();
        }

        private void SymbolListBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                SelectCurrentSymbol();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                this.Close();
                e.Handled = true;
            }
        }

        private void SelectCurrentSymbol()
        {
            if (SymbolListBox.SelectedItem is WatchlistItem selectedItem)
            {
                // The window stays open after a pick; Escape or the caller closes it.
                SymbolSelected?.Invoke(selectedItem.Symbol, _currentDataSource);
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                // The border stands in for the missing system title bar; DragMove throws unless
                // the left button is down, hence the check.
                this.DragMove();
            }
        }

        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_allSymbols == null)
                return;

            // Case-insensitive substring match on symbol or name after trimming; for example " es"
            // matches a symbol "ES" and any name containing "es".
            string searchText = SearchTextBox.Text?.Trim().ToLowerInvariant();

            if (string.IsNullOrEmpty(searchText))
            {
                SymbolListBox.ItemsSource = _allSymbols;
            }
            else
            {
                var filteredSymbols = _allSymbols.Where(symbol =>
                    symbol.Symbol.ToLowerInvariant().Contains(searchText) ||
                    (symbol.Name != null && symbol.Name.ToLowerInvariant().Contains(searchText))
                ).ToList();
                SymbolListBox.ItemsSource = filteredSymbols;
            }

            // Select first item after filtering
            if (SymbolListBox.Items.Count > 0)
            {
                // Keeps the top match selected so Enter in the list picks it without another
                // click.
                SymbolListBox.SelectedIndex = 0;
            }
        }
    }
}
