/*
 * Modal dialog that loads a StockFilterConfiguration into its controls, lets the user edit the
 * momentum, relative strength, ADX, trend and rank-depth settings, and on OK builds a new
 * configuration from the controls. Construction loads the values, applies visibility for regime or
 * non-regime strategies and sets the enabled state of inputs before the checkbox handler is
 * allowed to act. BuildAndValidateConfig stops at the first invalid field with a warning and focus
 * on that field. ResultConfig is assigned only when validation passes, so after Cancel or closing
 * the window it stays null.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using BrivaNex.RotationEngine.Models;
using BrivaNex.Services;

namespace BrivaNex.RotationEngine.Views
{
    /// <summary>
    /// Dialog for configuring stock-level filters.
    /// The index-level filter is selected in the strategy selection row.
    /// </summary>
    public partial class StockFilterSettingsDialog : Window
    {
        /// <summary>
        /// Gets the resulting configuration after OK is clicked.
        /// </summary>
        public StockFilterConfiguration ResultConfig { get; private set; }

        /// <summary>
        /// Fixed at construction; decides both whether the filter index combo is shown and whether
        /// BuildAndValidateConfig reads it.
        /// </summary>
        private readonly bool _isRegimeStrategy;
        /// <summary>
        /// While true, FilterCheckbox_Changed returns at once, so checkbox events raised as
        /// LoadConfigToUI sets IsChecked do not update input states midway through loading; the
        /// constructor makes one full update afterward.
        /// </summary>
        private bool _isInitializing = true;

        /// <summary>
        /// A null config falls back to StockFilterConfiguration.Default.
        /// </summary>
        public StockFilterSettingsDialog(StockFilterConfiguration config, bool isRegimeStrategy)
        {
            InitializeComponent();

            _isRegimeStrategy = isRegimeStrategy;

            // Load existing configuration
            LoadConfigToUI(config ?? StockFilterConfiguration.Default);

            // Update visibility and states
            UpdateFilterIndexVisibility();
            UpdateFilterInputStates();

            // Cleared last, so from now on every checkbox change updates the input states.
            _isInitializing = false;
        }

        private void LoadConfigToUI(StockFilterConfiguration config)
        {
            // Filter Index (Benchmark/Momentum)
            SelectComboBoxItem(cmbFilterIndex, config.FilterIndex);

            // Momentum Filter
            chkAbsoluteMomentum.IsChecked = config.AbsoluteMomentumEnabled;
            // Numbers are written with ToString and read back with TryParse, both under the
            // current culture, so a value such as 25.5 round-trips.
            txtAbsoluteMomentumPeriod.Text = config.AbsoluteMomentumPeriod.ToString();
            
            chkRelativeStrength.IsChecked = config.RelativeStrengthEnabled;
            txtRelativeStrengthPeriod.Text = config.RelativeStrengthPeriod.ToString();

            // ADX Filter
            chkADXRange.IsChecked = config.ADXRangeEnabled;
            txtADXPeriod.Text = config.ADXPeriod.ToString();
            txtADXMin.Text = config.ADXMin.ToString();
            txtADXMax.Text = config.ADXMax.ToString();

            // Trend Filter
            chkTrendFilter.IsChecked = config.TrendFilterEnabled;
            // If no item matches, or the value is empty, the combo keeps whatever selection it
            // already had.
            SelectComboBoxItem(cmbTrendMAType, config.TrendFilterMAType);
            txtTrendPeriod.Text = config.TrendFilterPeriod.ToString();
            // Index 0 means the price must be above the MA and index 1 below; on save any index
            // other than 1, including -1 for no selection, is read as above.
            cmbTrendDirection.SelectedIndex = config.TrendFilterRequireAboveMA ? 0 : 1;

            // Rank Threshold
            txtMaxRankDepth.Text = config.MaxRankDepth.ToString();
        }

        /// <summary>
        /// Only the combo and its label are toggled; the regime notice takes their place.
        /// </summary>
        private void UpdateFilterIndexVisibility()
        {
            // Filter index: Hide ComboBox for regime, show for non-regime
            if (_isRegimeStrategy)
            {
                // Regime: Hide ComboBox, show notice
                lblFilterIndex.Visibility = Visibility.Collapsed;
                cmbFilterIndex.Visibility = Visibility.Collapsed;
                lblUsingRegimeIndex.Visibility = Visibility.Visible;
            }
            else
            {
                // Non-regime: Show ComboBox, hide notice
                lblFilterIndex.Visibility = Visibility.Visible;
                cmbFilterIndex.Visibility = Visibility.Visible;
                lblUsingRegimeIndex.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Each input is enabled only while its filter checkbox is checked; Max Rank Depth is not
        /// listed here, so it stays editable.
        /// </summary>
        private void UpdateFilterInputStates()
        {
            // Momentum Filter
            txtAbsoluteMomentumPeriod.IsEnabled = chkAbsoluteMomentum.IsChecked == true;
            txtRelativeStrengthPeriod.IsEnabled = chkRelativeStrength.IsChecked == true;

            // ADX Filter
            bool adxEnabled = chkADXRange.IsChecked == true;
            txtADXPeriod.IsEnabled = adxEnabled;
            txtADXMin.IsEnabled = adxEnabled;
            txtADXMax.IsEnabled = adxEnabled;

            // Trend Filter
            bool trendEnabled = chkTrendFilter.IsChecked == true;
            cmbTrendMAType.IsEnabled = trendEnabled;
            txtTrendPeriod.IsEnabled = trendEnabled;
            cmbTrendDirection.IsEnabled = trendEnabled;
        }

        /// <summary>
        /// Shared by the filter checkboxes; it recomputes every input state rather than just the
        /// one that changed.
        /// </summary>
        private void FilterCheckbox_Changed(object sender, RoutedEventArgs e)
        {
            if (_isInitializing) return;
            UpdateFilterInputStates();
        }

        private bool BuildAndValidateConfig(out StockFilterConfiguration config)
        {
            // A fresh object, so any field not assigned below keeps the constructor's value, not
            // the loaded one; for regime strategies FilterIndex is one such field.
            config = new StockFilterConfiguration();

            // Enabled is always true for configs loaded into dialog
            config.Enabled = true;

            // Filter Index (Benchmark/Momentum) - only for non-regime strategies
            // For regime strategies, FilterIndex is set in the strategy selection row
            if (!_isRegimeStrategy)
            {
                if (cmbFilterIndex.SelectedItem is ComboBoxItem filterIndexItem)
                {
                    // Stores the item's displayed text, the same string SelectComboBoxItem matches
                    // against when loading.
                    config.FilterIndex = filterIndexItem.Content.ToString();
                }
            }

            // Momentum Filters
            config.AbsoluteMomentumEnabled = chkAbsoluteMomentum.IsChecked == true;
            // Enabled filters must parse to a positive value or saving fails; for disabled filters
            // text such as "abc" or "0" is ignored silently and the constructor's period is kept.
            if (config.AbsoluteMomentumEnabled)
            {
                // Example: "0", "-5" and "abc" all fail; "20" is stored as 20.
                if (!int.TryParse(txtAbsoluteMomentumPeriod.Text, out int amPer) || amPer <= 0)
                {
                    MessageBox.Show("Absolute Momentum Period must be a positive integer.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtAbsoluteMomentumPeriod.Focus();
                    return false;
                }
                config.AbsoluteMomentumPeriod = amPer;
            }
            else
            {
                // Still parse even if disabled
                if (int.TryParse(txtAbsoluteMomentumPeriod.Text, out int amPer) && amPer > 0)
                    config.AbsoluteMomentumPeriod = amPer;
            }

            config.RelativeStrengthEnabled = chkRelativeStrength.IsChecked == true;
            if (config.RelativeStrengthEnabled)
            {
                if (!int.TryParse(txtRelativeStrengthPeriod.Text, out int rsPer) || rsPer <= 0)
                {
                    MessageBox.Show("Relative Strength Period must be a positive integer.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtRelativeStrengthPeriod.Focus();
                    return false;
                }
                config.RelativeStrengthPeriod = rsPer;
            }
            else
            {
                // Still parse even if disabled
                if (int.TryParse(txtRelativeStrengthPeriod.Text, out int rsPer) && rsPer > 0)
                    config.RelativeStrengthPeriod = rsPer;
            }

            // ADX Filter
            config.ADXRangeEnabled = chkADXRange.IsChecked == true;
            if (config.ADXRangeEnabled)
            {
                if (!int.TryParse(txtADXPeriod.Text, out int adxPer) || adxPer <= 0)
                {
                    MessageBox.Show("ADX Period must be a positive integer.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtADXPeriod.Focus();
                    return false;
                }
                config.ADXPeriod = adxPer;

                // Min may be 0 but Max must be greater than 0; both are stored before they are
                // compared, and a failure discards the whole config.
                if (!double.TryParse(txtADXMin.Text, out double adxMin) || adxMin < 0)
                {
                    MessageBox.Show("ADX Min must be a non-negative number.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtADXMin.Focus();
                    return false;
                }
                config.ADXMin = adxMin;

                if (!double.TryParse(txtADXMax.Text, out double adxMax) || adxMax <= 0)
                {
                    MessageBox.Show("ADX Max must be a positive number.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtADXMax.Focus();
                    return false;
                }
                config.ADXMax = adxMax;

                // Example: Min 25 with Max 25 fails, as does Min 40 with Max 25; focus goes to
                // Min.
                if (adxMin >= adxMax)
                {
                    MessageBox.Show("ADX Min must be less than ADX Max.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtADXMin.Focus();
                    return false;
                }
            }
            else
            {
                // Still parse even if disabled
                if (int.TryParse(txtADXPeriod.Text, out int adxPer) && adxPer > 0)
                    config.ADXPeriod = adxPer;
                // Disabled ADX values are not compared with each other, so a saved disabled config
                // can hold a Min at or above its Max.
                if (double.TryParse(txtADXMin.Text, out double adxMin) && adxMin >= 0)
                    config.ADXMin = adxMin;
                if (double.TryParse(txtADXMax.Text, out double adxMax) && adxMax > 0)
                    config.ADXMax = adxMax;
            }

            // Trend Filter
            config.TrendFilterEnabled = chkTrendFilter.IsChecked == true;
            // MA type is read whether or not the trend filter is enabled, and falls back to "SMA"
            // when nothing is selected or the item has no content.
            if (cmbTrendMAType.SelectedItem is ComboBoxItem maTypeItem)
            {
                config.TrendFilterMAType = maTypeItem.Content?.ToString() ?? "SMA";
            }
            else
            {
                config.TrendFilterMAType = "SMA";
            }
            
            if (config.TrendFilterEnabled)
            {
                if (!int.TryParse(txtTrendPeriod.Text, out int trendPer) || trendPer <= 0)
                {
                    MessageBox.Show("Trend Filter Period must be a positive integer.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtTrendPeriod.Focus();
                    return false;
                }
                config.TrendFilterPeriod = trendPer;
            }
            else
            {
                // Still parse even if disabled
                if (int.TryParse(txtTrendPeriod.Text, out int trendPer) && trendPer > 0)
                    config.TrendFilterPeriod = trendPer;
            }
            config.TrendFilterRequireAboveMA = cmbTrendDirection.SelectedIndex != 1;

            // Rank Threshold
            if (!int.TryParse(txtMaxRankDepth.Text, out int maxRank) || maxRank <= 0)
            {
                // Rank depth is checked on every save, whichever filters are enabled.
                MessageBox.Show("Max Rank Depth must be a positive integer.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtMaxRankDepth.Focus();
                return false;
            }
            config.MaxRankDepth = maxRank;

            return true;
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // On failure the dialog stays open with the message already shown and focus on the
            // offending field.
            if (BuildAndValidateConfig(out var config))
            {
                ResultConfig = config;
                DialogResult = true;
                Close();
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Matches an item by the string of its Content, using the exact, case-sensitive comparison
        /// of string ==; the first match wins.
        /// </summary>
        private void SelectComboBoxItem(ComboBox comboBox, string value)
        {
            if (string.IsNullOrEmpty(value))
                return;

            foreach (var item in comboBox.Items)
            {
                if (item is ComboBoxItem cbItem && cbItem.Content.ToString() == value)
                {
                    comboBox.SelectedItem = item;
                    return;
                }
            }
        }
    }
}
