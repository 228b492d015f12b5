/*
 * Shows a dialog window where the user can browse trading strategies grouped by category, filter
 * them, mark favorites and pick one. Every filter acts on the one default collection view of
 * AllStrategies: each change installs a new Filter delegate on that view, which makes it
 * re-evaluate its items. Picking a strategy stamps its LastUsed time, stores it in
 * SelectedStrategy and closes the window with DialogResult true, so the caller reads
 * SelectedStrategy once ShowDialog returns true.
 */
using BrivaNex.StrategySelector;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace BrivaNex.StrategySelector
{
    /// <summary>
    /// Interaction logic for StrategySelector.xaml
    /// </summary>
    public partial class StrategySelector : Window
    {
        /// <summary>
        /// Collection of all strategies
        /// </summary>
        public ObservableCollection<TradingStrategy> AllStrategies { get; set; }

        /// <summary>
        /// Gets the selected strategy
        /// </summary>
        public TradingStrategy SelectedStrategy { get; private set; }

        public StrategySelector()
        {
            // This creates the named controls, so it must run before strategyListView is touched
            // below.
            InitializeComponent();

            // Initialize with sample strategies
            AllStrategies = new ObservableCollection<TradingStrategy>
            {
                new TradingStrategy { Name = "Moving Average Crossover", Category = "Trend Following", Description = "Classic strategy using 50/200 SMA crossover signals", WinRate = 62.5, ProfitFactor = 1.85, MaxDrawdown = 15.3, IsFavorite = true, LastUsed = DateTime.Now.AddDays(-1) },
                new TradingStrategy { Name = "RSI Oversold Bounce", Category = "Mean Reversion", Description = "Buy when RSI(14) drops below 30, sell above 70", WinRate = 71.2, ProfitFactor = 1.63, MaxDrawdown = 12.7, IsFavorite = false, LastUsed = DateTime.Now.AddDays(-12) },
                new TradingStrategy { Name = "Bollinger Band Squeeze", Category = "Volatility Breakout", Description = "Enter when price breaks out after band contraction", WinRate = 55.8, ProfitFactor = 2.15, MaxDrawdown = 18.1, IsFavorite = true, LastUsed = DateTime.Now.AddHours(-5) },
                new TradingStrategy { Name = "MACD Histogram Reversal", Category = "Trend Following", Description = "Enter when MACD histogram changes direction", WinRate = 59.3, ProfitFactor = 1.71, MaxDrawdown = 14.5, IsFavorite = false, LastUsed = DateTime.Now.AddDays(-30) },
                new TradingStrategy { Name = "ADX Trend Strength", Category = "Trend Following", Description = "Trade with trend when ADX is above 25", WinRate = 64.1, ProfitFactor = 1.92, MaxDrawdown = 16.2, IsFavorite = false, LastUsed = DateTime.Now.AddMinutes(-30) }
            };

            // Every later GetDefaultView call on this collection returns the same view, so the
            // grouping and filters below all share one view.
            strategyListView.ItemsSource = AllStrategies;

            // Setup grouping by category
            var view = CollectionViewSource.GetDefaultView(strategyListView.ItemsSource);
            // Items are grouped by the value of their Category property, so the three "Trend
            // Following" samples form one group.
            view.GroupDescriptions.Add(new PropertyGroupDescription("Category"));

            // Bindings without an explicit source resolve against this window's own properties,
            // such as AllStrategies.
            this.DataContext = this;
        }

        /// <summary>
        /// Loads strategies from external source
        /// </summary>
        public void LoadStrategies(ObservableCollection<TradingStrategy> strategies)
        {
            // A null argument leaves the current list as it is.
            if (strategies != null)
            {
                // The existing collection is refilled in place rather than replaced, so the
                // ItemsSource binding, grouping and any filter on its view stay attached.
                AllStrategies.Clear();
                foreach (var strategy in strategies)
                {
                    AllStrategies.Add(strategy);
                }
            }
        }

        /// <summary>
        /// Filters strategies based on search text
        /// </summary>
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Keep the checkbox filters when they are active
            if ((favoriteCheckbox?.IsChecked ?? false) || (recentCheckbox?.IsChecked ?? false))
            {
                // When either checkbox is active, ApplyFilters builds one filter that combines the
                // search text with the checkbox conditions. The null-conditional checks let this
                // handler run even while the checkboxes are still null.
                ApplyFilters();
                return;
            }

            // Both sides are lowercased, so matching ignores case: "rsi" matches "RSI Oversold
            // Bounce".
            string filterText = searchBox.Text.ToLower();
            ICollectionView view = CollectionViewSource.GetDefaultView(strategyListView.ItemsSource);

            if (string.IsNullOrEmpty(filterText))
            {
                // Clearing the filter shows every strategy again.
                view.Filter = null;
            }
            else
            {
                view.Filter = obj =>
                {
                    var strategy = obj as TradingStrategy;
                    // A strategy passes if the text appears anywhere in its name, description or
                    // category.
                    return strategy.Name.ToLower().Contains(filterText) ||
                           strategy.Description.ToLower().Contains(filterText) ||
                           strategy.Category.ToLower().Contains(filterText);
                };
            }
        }

        /// <summary>
        /// Toggles the favorites-only filter
        /// </summary>
        private void ShowFavoritesCheckbox_Changed(object sender, RoutedEventArgs e)
        {
            ApplyFilters();
        }

        /// <summary>
        /// Toggles the recently-used filter
        /// </summary>
        private void ShowRecentCheckbox_Changed(object sender, RoutedEventArgs e)
        {
            ApplyFilters();
        }

        /// <summary>
        /// Applies all filters based on current filter settings
        /// </summary>
        private void ApplyFilters()
        {
            // The checkbox states and search text are read once, when this runs; the filter
            // delegate keeps using those values until it is rebuilt.
            bool showFavoritesOnly = favoriteCheckbox.IsChecked ?? false;
            bool showRecentOnly = recentCheckbox.IsChecked ?? false;
            string filterText = searchBox.Text.ToLower();

            ICollectionView view = CollectionViewSource.GetDefaultView(strategyListView.ItemsSource);

            // Setting a new delegate makes the view re-run it over every item.
            view.Filter = obj =>
            {
                var strategy = obj as TradingStrategy;

                // Text filter
                bool textMatch = string.IsNullOrEmpty(filterText) ||
                                strategy.Name.ToLower().Contains(filterText) ||
                                strategy.Description.ToLower().Contains(filterText) ||
                                strategy.Category.ToLower().Contains(filterText);

                // Favorites filter
                bool favoriteMatch = !showFavoritesOnly || strategy.IsFavorite;

                // Recent filter (within last 7 days)
                bool recentMatch = !showRecentOnly || strategy.LastUsed >= DateTime.Now.AddDays(-7);

                // An item is shown only if it passes all three checks. For example, with only
                // "recent" ticked, the RSI sample (12 days old) and the MACD sample (30 days) drop
                // out, while the 1-day, 5-hour and 30-minute samples stay.
                return textMatch && favoriteMatch && recentMatch;
            };
        }

        /// <summary>
        /// Toggle favorite status of a strategy
        /// </summary>
        private void ToggleFavorite_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            // The button's DataContext is the strategy shown in its row.
            var strategy = button?.DataContext as TradingStrategy;

            if (strategy != null)
            {
                strategy.IsFavorite = !strategy.IsFavorite;

                // Refresh the list if we're filtering by favorites
                if (favoriteCheckbox.IsChecked ?? false)
                {
                    // The view does not re-filter on its own when IsFavorite changes, so the
                    // filter is rebuilt. This makes a strategy that was just unstarred drop out of
                    // a favorites-only list.
                    ApplyFilters();
                }
            }
        }

        /// <summary>
        /// Selects a strategy and closes the window
        /// </summary>
        private void SelectStrategy_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var strategy = button?.DataContext as TradingStrategy;

            // The click is ignored unless the button belongs to a strategy row.
            if (strategy != null)
            {
                // Update last used time
                strategy.LastUsed = DateTime.Now;

                // Set the selected strategy
                SelectedStrategy = strategy;

                // Close dialog with success
                this.DialogResult = true;
                // Setting DialogResult to true signals success to a caller that used ShowDialog.
                this.Close();
            }
        }
    }
}
