/*
 * Builds a window that lists the registered backtest strategies as clickable rows and lets the
 * user pick one, mark favorites, open description and notes popups, and search by text. Favorites
 * and recently used keys are loaded from a JSON file beside the executable when the window opens,
 * and written back whenever either list changes. LoadStrategies and ApplyFilters both clear
 * StrategiesPanel and refill it through AddSectionHeader, AddSeparator and AddStrategyRow, and
 * both read the same private fields. The choice is only committed in OkButton_Click, which sets
 * SelectedStrategy, moves the key to the front of the recent list and reports the outcome through
 * both DialogResult and CustomDialogResult.
 */
using BrivaNex.Backtest;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;

namespace BrivaNex.Backtest.Views
{
    public partial class StrategyCardSelector : Window
    {
        /// <summary>
        /// Null until OK is pressed with a selected key that is still in the registry; callers read
        /// it after the window closes.
        /// </summary>
        public StrategyDefinition? SelectedStrategy { get; private set; }
        /// <summary>
        /// Set to true by OK and false by Cancel, so the outcome can be read even when the window
        /// was opened with Show and DialogResult cannot be assigned.
        /// </summary>
        public bool? CustomDialogResult { get; private set; }
        private HashSet<string> _favoriteStrategies = new HashSet<string>();
        /// <summary>
        /// Most recent first, capped at 10 entries by AddToRecentStrategies; only the first 5 are
        /// shown in the list.
        /// </summary>
        private List<string> _recentStrategies = new List<string>();
        private bool _showFavoritesOnly = false;
        /// <summary>
        /// The key of the row the user has checked, kept apart from the row controls so that
        /// rebuilding the panel can re-check the same row.
        /// </summary>
        private string? _selectedStrategyKey = null;
        private string? _settingsFilePath;

        public StrategyCardSelector()
        {
            InitializeComponent();
            
            // Initialize settings file path
            _settingsFilePath = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "progdata",
                "BacktestSettings.json");
            
            // Notes and preferences are loaded before LoadStrategies because each row reads
            // strategy.UserNotes and the favorite set when it is built.
            UserNotesManager.LoadAllNotes();
            LoadUserPreferences();
            LoadStrategies();
        }

        /// <summary>
        /// Groups the registry into favorites, recent and everything else, so each strategy appears
        /// in exactly one section. Example: with recent keys A,B,C,D,E,F and none favorited, A to E
        /// go under Recently Used and F, being past the first five, falls into All Strategies. It
        /// does not read the search box, so calling it replaces any search results.
        /// </summary>
        private void LoadStrategies()
        {
            var strategies = StrategyRegistry.AllStrategies;
            
            // Clear existing rows
            StrategiesPanel.Children.Clear();

            // Get favorited strategies
            var favorites = strategies.Where(s => _favoriteStrategies.Contains(s.StrategyKey)).ToList();
            
            // Get recent strategies (not already in favorites)
            var shownRecent = _recentStrategies.Take(5).ToList();
            // A favorite that is also recent is left out here so it shows only under Favorites.
            var recent = strategies.Where(s => shownRecent.Contains(s.StrategyKey) && 
                                                !_favoriteStrategies.Contains(s.StrategyKey)).ToList();
            
            // Get other strategies (not in favorites or recent)
            var others = strategies.Where(s => !_favoriteStrategies.Contains(s.StrategyKey) && 
                                                !shownRecent.Contains(s.StrategyKey)).ToList();

            // If showing favorites only, display only favorites
            if (_showFavoritesOnly)
            {
                // In favorites-only mode with no favorites the panel is left empty, with no header
                // or message.
                if (favorites.Any())
                {
                    AddSectionHeader("? FAVORITES");
                    foreach (var strategy in favorites.OrderBy(s => s.DisplayName))
                    {
                        AddStrategyRow(strategy);
                    }
                }
            }
            else
            {
                // Show all sections: Favorites, Recently Used, All Strategies
                
                if (favorites.Any())
                {
                    AddSectionHeader("? FAVORITES");
                    foreach (var strategy in favorites.OrderBy(s => s.DisplayName))
                    {
                        AddStrategyRow(strategy);
                    }
                    AddSeparator();
                }

                // The section is shown only when at least one of the first five recent keys is a
                // registered, non-favorite strategy.
                if (recent.Any())
                {
                    AddSectionHeader("?? RECENTLY USED");
                    // Iterates the stored keys instead of the recent list so rows keep
                    // most-recent-first order; keys no longer in the registry are skipped by the
                    // null check.
                    foreach (var strategyKey in _recentStrategies.Take(5))
                    {
                        var strategy = strategies.FirstOrDefault(s => s.StrategyKey == strategyKey);
                        if (strategy != null && !_favoriteStrategies.Contains(strategy.StrategyKey))
                        {
                            AddStrategyRow(strategy);
                        }
                    }
                    AddSeparator();
                }

                // Unlike Recently Used, this section and Favorites are sorted alphabetically by
                // display name.
                if (others.Any())
                {
                    AddSectionHeader("?? ALL STRATEGIES");
                    foreach (var strategy in others.OrderBy(s => s.DisplayName))
                    {
                        AddStrategyRow(strategy);
                    }
                }
            }
        }

        /// <summary>
        /// Headers are plain TextBlocks added to the same StackPanel children as the rows, so they
        /// disappear on every Children.Clear.
        /// </summary>
        private void AddSectionHeader(string title)
        {
            var header = new TextBlock
            {
                Text = title,
                FontWeight = FontWeights.Bold,
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 100, 100)),
                Margin = new Thickness(5, 10, 5, 5)
            };
            StrategiesPanel.Children.Add(header);
        }

        private void AddSeparator()
        {
            var separator = new System.Windows.Controls.Border
            {
                Height = 1,
                Background = new SolidColorBrush(Color.FromRgb(220, 220, 220)),
                Margin = new Thickness(5, 10, 5, 10)
            };
            StrategiesPanel.Children.Add(separator);
        }

        /// <summary>
        /// Builds one row as a Border holding a seven-column grid of fixed widths, 580 pixels in
        /// total, so columns line up across rows. The info and notes buttons carry the
        /// StrategyDefinition in Tag while the star button carries only the key string, and each
        /// click handler checks for the matching type.
        /// </summary>
        private void AddStrategyRow(StrategyDefinition strategy)
        {
            var row = new System.Windows.Controls.Border
            {
                Background = new SolidColorBrush(Colors.White),
                BorderBrush = new SolidColorBrush(Color.FromRgb(230, 230, 230)),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(10, 8, 10, 8),
                Tag = strategy,
                Height = 35
            };

            // Fixed widths mean long names are cut with an ellipsis instead of widening the row;
            // the full name is kept in the tooltip.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(25) }); // Radio
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) }); // Name
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) }); // Type
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) }); // Params
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(25) }); // Info
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(25) }); // Notes
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(25) }); // Star

            // Radio button for selection
            var radioButton = new RadioButton
            {
                GroupName = "StrategySelection",
                VerticalAlignment = VerticalAlignment.Center,
                IsChecked = _selectedStrategyKey == strategy.StrategyKey
            };
            // All rows share one group name, so checking this radio unchecks any other row's
            // radio.
            radioButton.Checked += (s, e) =>
            {
                _selectedStrategyKey = strategy.StrategyKey;
            };
            Grid.SetColumn(radioButton, 0);
            grid.Children.Add(radioButton);

            // Strategy name
            var nameText = new TextBlock
            {
                Text = strategy.DisplayName,
                FontWeight = FontWeights.Normal,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = strategy.DisplayName
            };
            Grid.SetColumn(nameText, 1);
            grid.Children.Add(nameText);

            // Type
            var typeText = new TextBlock
            {
                Text = strategy.StrategyType ?? "Generic",
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 100, 100)),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(typeText, 2);
            grid.Children.Add(typeText);

            // Parameters count
            var paramsText = new TextBlock
            {
                Text = $"{strategy.Parameters.Count} params",
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(Color.FromRgb(120, 120, 120)),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            Grid.SetColumn(paramsText, 3);
            grid.Children.Add(paramsText);

            // Info icon
            var infoButton = new Button
            {
                Content = "??",
                FontSize = 12,
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(2),
                ToolTip = "View description",
                Tag = strategy,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            infoButton.Click += InfoButton_Click;
            Grid.SetColumn(infoButton, 4);
            grid.Children.Add(infoButton);

            // Notes button
            var notesButton = new Button
            {
                Content = string.IsNullOrEmpty(strategy.UserNotes) ? "??" : "??",
                FontSize = 12,
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(2),
                ToolTip = string.IsNullOrEmpty(strategy.UserNotes) ? "Add notes" : "Edit notes",
                Tag = strategy,
                Cursor = System.Windows.Input.Cursors.Hand,
                Opacity = string.IsNullOrEmpty(strategy.UserNotes) ? 0.6 : 1.0
            };
            notesButton.Click += NotesButton_Click;
            Grid.SetColumn(notesButton, 5);
            grid.Children.Add(notesButton);

            // Star button
            var starButton = new Button
            {
                Content = _favoriteStrategies.Contains(strategy.StrategyKey) ? "?" : "?",
                FontSize = 14,
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(2),
                ToolTip = "Toggle favorite",
                Tag = strategy.StrategyKey
            };
            starButton.Click += StarButton_Click;
            Grid.SetColumn(starButton, 6);
            grid.Children.Add(starButton);

            row.Child = grid;

            // Mouse events for row hover
            row.MouseEnter += (s, e) => Row_MouseEnter(s, e);
            // Hover colour is swapped on the Border itself, so the handlers below need the sender
            // to be that Border.
            row.MouseLeave += (s, e) => Row_MouseLeave(s, e);

            // Click to select
            row.MouseLeftButtonUp += (s, e) =>
            {
                // Clicking anywhere on the row checks the radio; the key is also set directly so
                // it holds even if the radio was already checked and Checked does not fire again.
                radioButton.IsChecked = true;
                _selectedStrategyKey = strategy.StrategyKey;
            };

            StrategiesPanel.Children.Add(row);
        }

        /// <summary>
        /// Called only from OkButton_Click, so a strategy enters the recent list only when the
        /// choice is confirmed, not when a row is merely clicked.
        /// </summary>
        private void SelectStrategy(StrategyDefinition strategy)
        {
            _selectedStrategyKey = strategy.StrategyKey;
            AddToRecentStrategies(strategy.StrategyKey);
            SelectedStrategy = strategy;
        }

        /// <summary>
        /// Moves the key to the front without duplicates, then trims to 10. Example: with ten keys
        /// and this key at position 4, Remove leaves nine, Insert makes ten again and nothing is
        /// cut; a new key makes eleven and the oldest is dropped.
        /// </summary>
        private void AddToRecentStrategies(string strategyKey)
        {
            _recentStrategies.Remove(strategyKey);
            _recentStrategies.Insert(0, strategyKey);

            // Keep only last 10
            if (_recentStrategies.Count > 10)
            {
                _recentStrategies = _recentStrategies.Take(10).ToList();
            }

            // Saved at once, so the list survives even if the caller never reads SelectedStrategy.
            SaveUserPreferences();
        }

        /// <summary>
        /// Toggles membership in the favorite set and saves it, but does not call LoadStrategies,
        /// so the row stays in its current section until the list is next rebuilt.
        /// </summary>
        private void StarButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is string strategyKey)
            {
                if (_favoriteStrategies.Contains(strategyKey))
                {
                    _favoriteStrategies.Remove(strategyKey);
                    button.Content = "?";
                }
                else
                {
                    _favoriteStrategies.Add(strategyKey);
                    button.Content = "?";
                }

                SaveUserPreferences();
            }
        }

        private void Row_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (sender is System.Windows.Controls.Border border)
            {
                // A new brush is made on each enter and leave instead of one shared brush.
                border.Background = new SolidColorBrush(Color.FromRgb(248, 248, 248));
            }
        }

        private void Row_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (sender is System.Windows.Controls.Border border)
            {
                border.Background = new SolidColorBrush(Colors.White);
            }
        }

        /// <summary>
        /// A missing file, unreadable JSON or any other exception leaves the fields as they were,
        /// which at construction means empty favorites and no recent keys.
        /// </summary>
        private void LoadUserPreferences()
        {
            try
            {
                if (File.Exists(_settingsFilePath))
                {
                    var json = File.ReadAllText(_settingsFilePath);
                    var settings = JsonConvert.DeserializeObject<BacktestUserSettings>(json);
                    if (settings != null)
                    {
                        // The null checks cover JSON that holds an explicit null for a list, which
                        // would override the property initialisers in BacktestUserSettings.
                        _favoriteStrategies = new HashSet<string>(settings.FavoriteStrategies ?? new List<string>());
                        _recentStrategies = settings.RecentStrategies ?? new List<string>();
                    }
                }
            }
            catch (Exception)
            {
                // Silently fail - user preferences are optional
            }
        }

        /// <summary>
        /// Creates the progdata folder on first save, then writes both lists as indented JSON; any
        /// I/O failure is ignored, so changes live only in memory until a later save succeeds.
        /// </summary>
        private void SaveUserPreferences()
        {
            try
            {
                var directory = Path.GetDirectoryName(_settingsFilePath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory!);
                }

                var settings = new BacktestUserSettings
                {
                    FavoriteStrategies = _favoriteStrategies.ToList(),
                    RecentStrategies = _recentStrategies
                };

                var json = JsonConvert.SerializeObject(settings, Formatting.Indented);
                File.WriteAllText(_settingsFilePath!, json);
            }
            catch (Exception)
            {
                // Silently fail - user preferences are optional
            }
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyFilters();
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting the text raises TextChanged, which may rebuild the list through ApplyFilters
            // while the favorites flag is still set; the LoadStrategies below runs after the flag
            // is reset, so the final list shows all sections.
            SearchBox.Text = string.Empty;
            _showFavoritesOnly = false;
            FavoritesToggle.Content = "?";
            LoadStrategies();
        }

        private void FavoritesToggle_Click(object sender, RoutedEventArgs e)
        {
            // Rebuilds through LoadStrategies, which ignores the search box, so any search results
            // on screen are replaced by the sectioned list.
            _showFavoritesOnly = !_showFavoritesOnly;
            FavoritesToggle.Content = _showFavoritesOnly ? "?" : "?";
            LoadStrategies();
        }

        private void InfoButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is StrategyDefinition strategy)
            {
                var infoPopup = new StrategyInfoPopup(strategy);
                infoPopup.Owner = this;
                // Shown modally with this window as owner, so the selector is blocked until the
                // description popup closes.
                infoPopup.ShowDialog();
            }
        }

        private void NotesButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is StrategyDefinition strategy)
            {
                var notesPopup = new StrategyNotesPopup(strategy);
                notesPopup.Owner = this;
                var result = notesPopup.ShowDialog();
                
                // Only a true result refreshes the button, reading strategy.UserNotes again after
                // the popup closes; the glyph set when the row was built is not changed.
                if (result == true)
                {
                    button.Opacity = string.IsNullOrEmpty(strategy.UserNotes) ? 0.6 : 1.0;
                    button.ToolTip = string.IsNullOrEmpty(strategy.UserNotes) ? "Add notes" : "Edit notes";
                }
            }
        }

        /// <summary>
        /// Runs on every keystroke. With empty text it falls back to the sectioned list; otherwise
        /// it shows one flat, alphabetically sorted result list with a count header, ignoring
        /// favorites-only mode and the section rules.
        /// </summary>
        private void ApplyFilters()
        {
            // Add null check to prevent crash during initialization
            if (SearchBox == null || StrategiesPanel == null)
                return;

            // Lowercasing both the query and the fields below makes matching case-insensitive;
            // Trim lets a query of spaces count as empty.
            string searchText = SearchBox.Text?.ToLowerInvariant().Trim() ?? string.Empty;
            
            // If no search text, just load normally
            if (string.IsNullOrEmpty(searchText))
            {
                LoadStrategies(); // LoadStrategies handles favorites properly
                return;
            }

            // Split by spaces for multi-term search (e.g., "stochastic #oscillator")
            string[] searchTerms = searchText.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            
            // Separate regular search terms from hashtags
            var tags = searchTerms.Where(t => t.StartsWith("#")).Select(t => t.Substring(1)).ToList();
            // Terms starting with # are set apart with the # removed, and every other term must be
            // found somewhere in the strategy.
            var textTerms = searchTerms.Where(t => !t.StartsWith("#")).ToList();

            var filteredStrategies = StrategyRegistry.AllStrategies
                .Where(strategy =>
                {
                    // Match ALL text search terms
                    bool matchesText = textTerms.Count == 0 || textTerms.All(term =>
                        strategy.DisplayName.ToLowerInvariant().Contains(term) ||
                        (strategy.Description?.ToLowerInvariant().Contains(term) ?? false) ||
                        (strategy.StrategyType?.ToLowerInvariant().Contains(term) ?? false));

                    // Only searches without tags match
                    bool matchesTags = tags.Count == 0;

                    // Because matchesTags is false whenever a tag term is present, any query
                    // containing a #term yields a header showing 0 and no rows.
                    return matchesText && matchesTags;
                })
                .ToList();

            // Clear and repopulate the existing panel
            StrategiesPanel.Children.Clear();
            
            // Add results header
            AddSectionHeader($"?? SEARCH RESULTS ({filteredStrategies.Count})");
            
            // Display sorted results
            foreach (var strategy in filteredStrategies.OrderBy(s => s.DisplayName))
            {
                // Rows here are built with the same selection state, so a checked strategy stays
                // checked if it is among the results.
                AddStrategyRow(strategy);
            }
        }

        /// <summary>
        /// Commits the current radio selection. If the stored key is no longer in the registry
        /// nothing happens, with no message and no close.
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_selectedStrategyKey))
            {
                var strategy = StrategyRegistry.AllStrategies.FirstOrDefault(s => s.StrategyKey == _selectedStrategyKey);
                if (strategy != null)
                {
                    SelectStrategy(strategy);
                    // Set before DialogResult so callers that opened the window with Show still
                    // see the outcome.
                    CustomDialogResult = true;

                    try
                    {
                        // Assigning DialogResult throws InvalidOperationException when the window
                        // was not opened with ShowDialog, hence the catch.
                        this.DialogResult = true;
                    }
                    catch (InvalidOperationException)
                    {
                        // Window wasn't shown as dialog - safe to ignore
                    }

                    // Close is still called so the window shuts in the non-modal case, where the
                    // DialogResult assignment did nothing.
                    this.Close();
                }
            }
            else
            {
                MessageBox.Show("Please select a strategy first.", "No Strategy Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Leaves SelectedStrategy as it was, which is null unless OK succeeded earlier.
            CustomDialogResult = false;

            try
            {
                this.DialogResult = false;
            }
            catch (InvalidOperationException)
            {
                // Window wasn't shown as dialog - safe to ignore
            }

            this.Close();
        }

        private void ClearRecentButton_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show(
                "Clear all recently used strategies?",
                "Clear Recent",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                // Only the recent list is cleared; favorites and the current selection are kept,
                // and the rebuild removes the Recently Used section.
                _recentStrategies.Clear();
                SaveUserPreferences();
                LoadStrategies();
            }
        }
    }

    /// <summary>
    /// Shape of the JSON file read by LoadUserPreferences and written by SaveUserPreferences; both
    /// lists hold strategy keys, not display names.
    /// </summary>
    public class BacktestUserSettings
    {
        public List<string> FavoriteStrategies { get; set; } = new List<string>();
        public List<string> RecentStrategies { get; set; } = new List<string>();
    }
}
