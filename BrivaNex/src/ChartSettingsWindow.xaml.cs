/*
 * Provides a dialog for editing chart colours, chart type, line and bar widths, a few data and
 * startup options, and for choosing, saving and deleting named themes. Edits go into a cloned
 * ChartSettings working copy, while a UserSettings object loaded through SettingsManager holds the
 * theme list, the active theme name and the advanced options. Choosing a theme swaps the working
 * copy for that theme's settings and pushes it into the controls. Apply writes the controls back,
 * stores the copy under the current theme, saves to disk and hands a clone to the main window and
 * every open ChartWindow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Newtonsoft.Json;
using BrivaNex.Helpers;

namespace BrivaNex
{
    public partial class ChartSettingsWindow : Window
    {
        /// <summary>
        /// Working copy edited by the dialog; a caller can read it afterwards through the public
        /// getter, and it is replaced, not mutated, whenever a theme is chosen.
        /// </summary>
        public ChartSettings Settings { get; private set; }
        /// <summary>
        /// Loaded from disk in the constructor and changed in memory by most handlers; it only
        /// reaches disk when SettingsManager.SaveSettings is called in apply, save, delete or
        /// restore.
        /// </summary>
        private UserSettings _userSettings;
        /// <summary>
        /// Tag of the selected theme item, not its display text; it decides whether apply stores
        /// the settings as the default theme or as a custom theme.
        /// </summary>
        private string _currentThemeName;

        /// <summary>
        /// A null argument is ignored; otherwise the controls show a clone of the new settings, but
        /// the theme selection and _currentThemeName stay as they were.
        /// </summary>
        public void UpdateSettings(ChartSettings newSettings)
        {
            if (newSettings != null)
            {
                Settings = newSettings.Clone();
                UpdateUIFromSettings();
            }
        }

        /// <summary>
        /// The order matters: _userSettings must be loaded before LoadThemes reads its custom
        /// themes and active name, and UpdateUIFromSettings runs last so the controls show whatever
        /// Settings holds after theme selection.
        /// </summary>
        public ChartSettingsWindow(ChartSettings currentSettings)
        {
            InitializeComponent();
            Settings = currentSettings.Clone();
            _userSettings = SettingsManager.LoadSettings();
            LoadThemes();
            LoadAdvancedSettings();
            UpdateUIFromSettings();
        }

        /// <summary>
        /// Clearing first keeps repeated calls, after a save, delete or restore, from listing
        /// themes twice.
        /// </summary>
        private void LoadThemes()
        {
            ThemeComboBox.Items.Clear();

            // Add built-in themes
            ThemeComboBox.Items.Add(new ComboBoxItem { Content = "Light Mode", Tag = "Light Mode" });
            ThemeComboBox.Items.Add(new ComboBoxItem { Content = "Dark Mode", Tag = "Dark Mode" });
            // The display text has a space but the tag does not; IsBuiltInTheme and
            // CreateBuiltInTheme match on the tag "HighContrast".
            ThemeComboBox.Items.Add(new ComboBoxItem { Content = "High Contrast", Tag = "HighContrast" });

            // Add separator
            ThemeComboBox.Items.Add(new Separator());

            // Add custom themes
            foreach (var customTheme in _userSettings.CustomThemes)
            {
                // Custom items show a prefixed name but keep the bare dictionary key as Tag, so
                // theme lookups by Tag still match the key.
                ThemeComboBox.Items.Add(new ComboBoxItem
                {
                    Content = $"💾 {customTheme.Key}",
                    Tag = customTheme.Key
                });
            }

            // Select current theme
            SelectCurrentTheme();
        }
        /// <summary>
        /// The three performance controls at the end are set to fixed values on every load, and
        /// SaveAdvancedSettings never reads them back.
        /// </summary>
        private void LoadAdvancedSettings()
        {
            // Load data settings
            BarsToLoadTextBox.Text = _userSettings.BarsToLoad.ToString();
            BarsToDisplayTextBox.Text = _userSettings.BarsToDisplay.ToString();

            // Load theme behavior settings
            RestoreThemeOnStartupCheckBox.IsChecked = _userSettings.RestoreThemeOnStartup;
            AutoSaveThemeChangesCheckBox.IsChecked = _userSettings.AutoSaveThemeChanges;

            // Load performance settings
            AutoRefreshCheckBox.IsChecked = false; // Default value since no setting storage
            EnableCachingCheckBox.IsChecked = true; // Default value since no setting storage
            CacheIntervalTextBox.Text = "30"; // Default value since no setting storage
        }

        /// <summary>
        /// OfType skips the Separator. If ActiveThemeName matches no tag, for example after its
        /// custom theme was deleted, the first item, Light Mode, is selected instead.
        /// </summary>
        private void SelectCurrentTheme()
        {
            foreach (ComboBoxItem item in ThemeComboBox.Items.OfType<ComboBoxItem>())
            {
                if (item.Tag?.ToString() == _userSettings.ActiveThemeName)
                {
                    ThemeComboBox.SelectedItem = item;
                    _currentThemeName = _userSettings.ActiveThemeName;
                    return;
                }
            }

            // Default to Light if no selection found
            ThemeComboBox.SelectedIndex = 0;
            _currentThemeName = "Light Mode";
        }

        /// <summary>
        /// Chart type is matched on the item's Content text; if nothing matches, the selection
        /// becomes null and ApplySettingsInternal then keeps the previous ChartType.
        /// </summary>
        private void UpdateUIFromSettings()
        {
            // Update chart type selection
            ChartTypeComboBox.SelectedItem = ChartTypeComboBox.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(item => item.Content.ToString() == Settings.ChartType);

            // Update color buttons
            UpdateColorButton(BackgroundColorBtn, Settings.BackgroundColor);
            // Each button shows its colour twice: as its background, which ColorButton_Click later
            // reads as the starting colour, and as hex text.
            UpdateColorButton(XAxisLabelColorBtn, Settings.XAxisLabelColor);
            UpdateColorButton(YAxisLabelColorBtn, Settings.YAxisLabelColor);
            UpdateColorButton(OHLCUpColorBtn, Settings.OHLCUpColor);
            UpdateColorButton(OHLCDownColorBtn, Settings.OHLCDownColor);
            UpdateColorButton(FilledCandleUpColorBtn, Settings.FilledCandleUpColor);
            UpdateColorButton(FilledCandleDownColorBtn, Settings.FilledCandleDownColor);
            UpdateColorButton(LineChartColorBtn, Settings.LineChartColor);
            UpdateColorButton(GridLineColorBtn, Settings.GridLineColor);
            UpdateColorButton(IndicatorLine1ColorBtn, Settings.IndicatorLine1Color);
            UpdateColorButton(IndicatorLine2ColorBtn, Settings.IndicatorLine2Color);

            // Update sliders
            LineChartWidthSlider.Value = Settings.LineChartStrokeThickness;
            // A WPF slider coerces Value into its Minimum to Maximum range, so an out-of-range
            // stored width is shown, and later applied, as the clamped value.
            OHLCBarWidthSlider.Value = Settings.OHLCBarWidth;
        }
        /// <summary>
        /// The label drops alpha: a colour with A=128, R=255, G=128, B=0 shows as "#FF8000", while
        /// the brush keeps the full ARGB value.
        /// </summary>
        private void UpdateColorButton(Button button, System.Windows.Media.Color color)
        {
            button.Background = new SolidColorBrush(color);
            button.Content = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        }
        /// <summary>
        /// One handler serves every colour button; it starts the picker from the button's current
        /// background, or white if that is not a solid brush.
        /// </summary>
        private void ColorButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button != null)
            {
                var currentColor = System.Windows.Media.Colors.White;
                var background = button.Background as SolidColorBrush;
                if (background != null)
                {
                    currentColor = background.Color;
                }

                var newColor = BrivaNex.Helpers.ColorDialogHelper.ShowColorDialog(currentColor);
                // A cancelled picker returns no value and changes nothing. A button missing from
                // the chain below would only change its look, not Settings.
                if (newColor.HasValue)
                {
                    UpdateColorButton(button, newColor.Value);

                    // Update the corresponding setting
                    if (button == BackgroundColorBtn) Settings.BackgroundColor = newColor.Value;
                    else if (button == OHLCUpColorBtn) Settings.OHLCUpColor = newColor.Value;
                    else if (button == OHLCDownColorBtn) Settings.OHLCDownColor = newColor.Value;
                    else if (button == XAxisLabelColorBtn) Settings.XAxisLabelColor = newColor.Value;
                    else if (button == YAxisLabelColorBtn) Settings.YAxisLabelColor = newColor.Value;
                    else if (button == FilledCandleUpColorBtn) Settings.FilledCandleUpColor = newColor.Value;
                    else if (button == FilledCandleDownColorBtn) Settings.FilledCandleDownColor = newColor.Value;
                    else if (button == LineChartColorBtn) Settings.LineChartColor = newColor.Value;
                    else if (button == GridLineColorBtn) Settings.GridLineColor = newColor.Value;
                    else if (button == IndicatorLine1ColorBtn) Settings.IndicatorLine1Color = newColor.Value;
                    else if (button == IndicatorLine2ColorBtn) Settings.IndicatorLine2Color = newColor.Value;
                }
            }
        }



        /// <summary>
        /// Public click handler that runs the apply path for whichever theme is currently selected.
        /// </summary>
        public void ApplySettings(object sender, RoutedEventArgs e)
        {
            ApplySettingsInternal();
        }

        /// <summary>
        /// Any exception before or during the save, including one from SettingsManager, is caught
        /// and shown in red, leaving the window open with its edits.
        /// </summary>
        private void ApplySettingsInternal(string themeName = null)
        {
            try
            {
                // Update basic settings
                var selectedChartType = ChartTypeComboBox.SelectedItem as ComboBoxItem;
                if (selectedChartType != null)
                    Settings.ChartType = selectedChartType.Content.ToString();

                // The slider values are doubles and are narrowed to float for ChartSettings.
                Settings.OHLCBarWidth = (float)OHLCBarWidthSlider.Value;
                Settings.LineChartStrokeThickness = (float)LineChartWidthSlider.Value;

                // Save advanced settings
                SaveAdvancedSettings();

                // Update current theme if it's a built-in theme, otherwise save to custom theme
                if (IsBuiltInTheme(_currentThemeName))
                {
                    // Built-in themes are not stored by name; the edited copy becomes
                    // DefaultTheme. SetActiveTheme is told not to save because SaveSettings runs a
                    // few lines later.
                    var updatedThemeSettings = Settings.Clone();
                    updatedThemeSettings.CurrentTheme = _currentThemeName;
                    _userSettings.DefaultTheme = updatedThemeSettings;
                    _userSettings.SetActiveTheme(_currentThemeName, save: false);
                }
                else
                {
                    // A clone is stored so that further edits in the window do not change the
                    // saved theme before the next apply.
                    var updatedThemeSettings = Settings.Clone();
                    updatedThemeSettings.CurrentTheme = _currentThemeName;
                    _userSettings.AddCustomTheme(_currentThemeName, updatedThemeSettings, makeActive: true);
                }

                // Save settings
                SettingsManager.SaveSettings(_userSettings);

                // Refresh all open charts
                RefreshAllCharts();

                ShowStatusMessage("Settings applied successfully!", true);
            }
            catch (Exception ex)
            {
                ShowStatusMessage($"Error saving settings: {ex.Message}", false);
            }
        }
        /// <summary>
        /// Text that does not parse as an int, such as "abc" or an empty box, leaves the previous
        /// count in place rather than failing the apply.
        /// </summary>
        private void SaveAdvancedSettings()
        {
            // Save data settings
            if (int.TryParse(BarsToLoadTextBox.Text, out int barsToLoad))
            {
                _userSettings.BarsToLoad = barsToLoad;
            }

            if (int.TryParse(BarsToDisplayTextBox.Text, out int barsToDisplay))
            {
                _userSettings.BarsToDisplay = barsToDisplay;
            }

            // Save theme behavior settings
            _userSettings.RestoreThemeOnStartup = RestoreThemeOnStartupCheckBox.IsChecked ?? true;
            // An indeterminate check box, IsChecked null, counts as true for restoring the theme
            // on startup but as false for auto-saving theme changes.
            _userSettings.AutoSaveThemeChanges = AutoSaveThemeChangesCheckBox.IsChecked == true;
        }

        /// <summary>
        /// Only custom themes are updated, and only in memory; a later SaveSettings call is needed
        /// to persist the change.
        /// </summary>
        private void SaveCurrentThemeChanges()
        {
            if (!string.IsNullOrEmpty(_currentThemeName) && !IsBuiltInTheme(_currentThemeName))
            {
                var updatedSettings = Settings.Clone();
                updatedSettings.CurrentTheme = _currentThemeName;
                _userSettings.CustomThemes[_currentThemeName] = updatedSettings;
            }
        }

        /// <summary>
        /// Setting DialogResult closes a window shown with ShowDialog and makes that call return
        /// false.
        /// </summary>
        private void CloseWindow(object sender, RoutedEventArgs e) => DialogResult = false;

        /// <summary>
        /// The guard ignores the null selection raised while LoadThemes clears the list, and the
        /// Separator. ApplyTheme runs before _currentThemeName changes, and the new active name
        /// stays in memory until something saves.
        /// </summary>
        private void ThemeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ThemeComboBox.SelectedItem is ComboBoxItem selectedItem &&
                selectedItem.Tag != null)
            {
                var themeName = selectedItem.Tag.ToString();
                ApplyTheme(themeName);
                _currentThemeName = themeName;
                _userSettings.ActiveThemeName = themeName;

                // Enable/disable delete button
                DeleteThemeButton.IsEnabled = !IsBuiltInTheme(themeName);
            }
        }

        /// <summary>
        /// An existing custom theme with the same name is replaced without asking. The new theme is
        /// a clone of the current working copy.
        /// </summary>
        private void SaveThemeButton_Click(object sender, RoutedEventArgs e)
        {
            var inputDialog = new InputDialog("Enter theme name:", "Save Theme", this);
            if (inputDialog.ShowDialog() == true)
            {
                var themeName = inputDialog.Answer.Trim();
                if (string.IsNullOrEmpty(themeName))
                {
                    ShowStatusMessage("Theme name cannot be empty.", false);
                    return;
                }

                if (IsBuiltInTheme(themeName))
                {
                    ShowStatusMessage("Cannot overwrite built-in themes.", false);
                    return;
                }

                try
                {
                    var customTheme = Settings.Clone();
                    customTheme.CurrentTheme = themeName;
                    _userSettings.CustomThemes[themeName] = customTheme;

                    SettingsManager.SaveSettings(_userSettings);
                    LoadThemes();
                    // LoadThemes has just reselected the active theme, so this second selection
                    // switches to the new theme and reloads its clone, which holds the same values
                    // as Settings.
                    SelectThemeByName(themeName);

                    ShowStatusMessage($"Theme '{themeName}' saved successfully!", true);
                }
                catch (Exception ex)
                {
                    ShowStatusMessage($"Error saving theme: {ex.Message}", false);
                }
            }
        }

        /// <summary>
        /// The Delete button is enabled only for custom themes, but the check is repeated here
        /// because _currentThemeName can also be null.
        /// </summary>
        private void DeleteThemeButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_currentThemeName) || IsBuiltInTheme(_currentThemeName))
            {
                ShowStatusMessage("Cannot delete built-in themes.", false);
                return;
            }

            var result = MessageBox.Show($"Are you sure you want to delete the theme '{_currentThemeName}'?",
                "Delete Theme", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                // The name is captured because LoadThemes changes _currentThemeName.
                // ActiveThemeName still holds the deleted name, so SelectCurrentTheme falls back
                // to Light Mode and sets _currentThemeName to it.
                var deletedThemeName = _currentThemeName;
                try
                {
                    _userSettings.CustomThemes.Remove(deletedThemeName);
                    SettingsManager.SaveSettings(_userSettings);

                    LoadThemes();
                    ThemeComboBox.SelectedIndex = 0; // Select Light theme

                    ShowStatusMessage($"Theme '{deletedThemeName}' deleted successfully!", true);
                }
                catch (Exception ex)
                {
                    ShowStatusMessage($"Error deleting theme: {ex.Message}", false);
                }
            }
        }

        /// <summary>
        /// Built-in themes are rebuilt from their factory each time; custom themes are cloned so
        /// edits stay out of the stored entry until apply. An unknown name leaves Settings and the
        /// controls unchanged.
        /// </summary>
        private void ApplyTheme(string themeName)
        {
            try
            {
                ChartSettings themeSettings = null;

                if (IsBuiltInTheme(themeName))
                {
                    themeSettings = CreateBuiltInTheme(themeName);
                }
                else if (_userSettings.CustomThemes.ContainsKey(themeName))
                {
                    themeSettings = _userSettings.CustomThemes[themeName].Clone();
                }

                if (themeSettings != null)
                {
                    Settings = themeSettings;
                    UpdateUIFromSettings();
                }
            }
            catch (Exception ex)
            {
                ShowStatusMessage($"Error applying theme: {ex.Message}", false);
            }
        }

        /// <summary>
        /// Any name other than the three built-in tags gets a plain new ChartSettings.
        /// </summary>
        private ChartSettings CreateBuiltInTheme(string themeName)
        {
            return themeName switch
            {
                "Light Mode" => ChartSettings.CreateDefaultLight(),
                "Dark Mode" => ChartSettings.CreateDefaultDark(),
                "HighContrast" => ChartSettings.CreateDefaultHighContrast(),
                _ => new ChartSettings()
            };
        }

        /// <summary>
        /// Compares tags only, so "High Contrast" with a space is not treated as built-in here.
        /// </summary>
        private bool IsBuiltInTheme(string themeName)
        {
            return themeName == "Light Mode" || themeName == "Dark Mode" || themeName == "HighContrast";
        }

        private void SelectThemeByName(string themeName)
        {
            foreach (ComboBoxItem item in ThemeComboBox.Items.OfType<ComboBoxItem>())
            {
                if (item.Tag?.ToString() == themeName)
                {
                    ThemeComboBox.SelectedItem = item;
                    break;
                }
            }
        }

        /// <summary>
        /// Each call starts its own timer, so a message shown within three seconds of an earlier
        /// one is cleared when the earlier timer fires.
        /// </summary>
        private void ShowStatusMessage(string message, bool isSuccess)
        {
            ThemeStatusText.Text = message;
            ThemeStatusText.Foreground = isSuccess ? Brushes.Green : Brushes.Red;

            // Clear message after 3 seconds
            var timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(3)
            };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                ThemeStatusText.Text = "";
            };
            timer.Start();
        }

        private void RestoreDefaults(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show("This will reset all settings to default values. Continue?",
                "Restore Defaults", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                // LoadThemes below reselects the active theme, now the default one, and its
                // handler replaces this instance with that theme's defaults.
                Settings = new ChartSettings();
                // Reloading from disk discards any unsaved changes; the saved custom themes stay
                // listed, while the active theme and advanced settings take their defaults.
                _userSettings = SettingsManager.LoadSettings();
                // A fresh UserSettings supplies the default values for only these fields;
                // DefaultTheme and CustomThemes keep what was read from disk. Nothing is saved
                // until the user applies.
                var defaults = new UserSettings();
                _userSettings.ActiveThemeName = defaults.ActiveThemeName;
                _userSettings.BarsToLoad = defaults.BarsToLoad;
                _userSettings.BarsToDisplay = defaults.BarsToDisplay;
                _userSettings.RestoreThemeOnStartup = defaults.RestoreThemeOnStartup;
                _userSettings.AutoSaveThemeChanges = defaults.AutoSaveThemeChanges;
                LoadThemes();
                LoadAdvancedSettings();
                UpdateUIFromSettings();
                ShowStatusMessage("Settings restored to defaults.", true);
            }
        }

        /// <summary>
        /// The main window receives a clone so that later edits in this dialog do not reach it.
        /// Open ChartWindow instances are updated only when the main window is a MainWindow, and
        /// after its settings have been replaced.
        /// </summary>
        private void RefreshAllCharts()
        {
            try
            {
                // Refresh main window charts
                if (Application.Current.MainWindow is MainWindow mainWindow)
                {
                    mainWindow.GlobalChartSettings = Settings.Clone();

                    // Refresh all open chart windows
                    foreach (Window window in Application.Current.Windows)
                    {
                        if (window is ChartWindow chartWindow)
                        {
                            chartWindow.UpdateThemeSettings();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ShowStatusMessage($"Error refreshing charts: {ex.Message}", false);
            }
        }
    }
}
