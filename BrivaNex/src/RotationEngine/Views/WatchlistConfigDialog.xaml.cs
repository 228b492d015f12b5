/*
 * Edits a WatchlistConfig in a modal WPF window. The constructor copies each config value into the
 * controls, and OK copies them back after validation into the same object the caller passed in.
 * Loading runs while _isInitializing is true, so the change handlers stay silent and
 * LoadConfigToUI calls the visibility and enable updaters itself once all values are in place.
 * After loading, the handlers use IsRegimeActive and the Update methods to show the regime panel,
 * the per-method regime fields and whichever stock filter controls apply. SaveUIToConfig stops at
 * the first invalid field, shows a warning, focuses that control and leaves the dialog open; only
 * a true return lets OK set DialogResult.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using BrivaNex.RotationEngine.Models;

namespace BrivaNex.RotationEngine.Views
{
    /// <summary>
    /// Dialog for configuring a watchlist
    /// </summary>
    public partial class WatchlistConfigDialog : Window
    {
        /// <summary>
        /// Never reassigned after the constructor. LoadConfigToUI reads it and the three Save
        /// methods write into it, creating RegimeConfig or StockFilterConfig on it when those are
        /// null.
        /// </summary>
        private WatchlistConfig _config;

        /// <summary>
        /// A null config throws ArgumentNullException before any control is filled.
        /// InitializeComponent has to run first because it creates the named controls that
        /// LoadConfigToUI writes to.
        /// </summary>
        public WatchlistConfigDialog(WatchlistConfig config)
        {
            InitializeComponent();
            _config = config ?? throw new ArgumentNullException(nameof(config));
            // LoadConfigToUI runs while _isInitializing is still true, so the handlers ignore the
            // values it assigns and it sets up visibility itself. The flag is cleared only after
            // it returns.
            LoadConfigToUI();
            _isInitializing = false; // Enable event handlers after UI is loaded
        }

        /// <summary>
        /// This field is declared below the constructor, but its initializer runs before the
        /// constructor body. It is therefore already true while InitializeComponent and
        /// LoadConfigToUI raise selection or check events.
        /// </summary>
        private bool _isInitializing = true; // Prevent event handlers from running during initialization

        private void LoadConfigToUI()
        {
            // Load basic settings
            txtWatchlistName.Text = _config.WatchlistName;
            dpStartDate.SelectedDate = _config.StartDate;
            dpEndDate.SelectedDate = _config.EndDate;
            
            // Load strategy
            foreach (var item in cmbStrategy.Items)
            {
                // The item's text is compared exactly and case-sensitively with StrategyName. If
                // nothing matches, the current selection is left as it was.
                if (item is ComboBoxItem cbi && cbi.Content.ToString() == _config.StrategyName)
                {
                    cmbStrategy.SelectedItem = item;
                    break;
                }
            }
            
            // Formatted with the current culture. double.TryParse in SaveUIToConfig parses with
            // the same culture, so text written here parses back.
            txtCapital.Text = _config.InitialCash.ToString();
            
            // Load allocation method
            foreach (var item in cmbAllocation.Items)
            {
                if (item is ComboBoxItem cbi && cbi.Content.ToString() == _config.AllocationMethod)
                {
                    cmbAllocation.SelectedItem = item;
                    break;
                }
            }
            
            txtLookback.Text = _config.LookbackPeriod.ToString();
            txtTopN.Text = _config.TopN.ToString();
            txtRebalance.Text = _config.NumDays.ToString();
            chkUseOffset.IsChecked = _config.UseOffset;
            
            // Optional fields - treat 0 as "not set" (None)
            if (_config.StopLossPercent != null && _config.StopLossPercent.Value > 0)
            {
                // For example, a StopLossPercent of 5 shows as "5", while 0 or -2 shows an empty
                // box. Saving an empty box stores null, so a stored non-positive value becomes
                // null after a successful OK.
                txtStopLoss.Text = _config.StopLossPercent.Value.ToString();
            }
            else
            {
                txtStopLoss.Text = string.Empty;
            }
            
            // Take profit and transaction cost below follow the same display rule as stop loss:
            // only values above zero appear.
            if (_config.TakeProfitPercent != null && _config.TakeProfitPercent.Value > 0)
            {
                txtTakeProfit.Text = _config.TakeProfitPercent.Value.ToString();
            }
            else
            {
                txtTakeProfit.Text = string.Empty;
            }
            
            if (_config.TransactionCostPercent != null && _config.TransactionCostPercent.Value > 0)
            {
                txtTransactionCost.Text = _config.TransactionCostPercent.Value.ToString();
            }
            else
            {
                txtTransactionCost.Text = string.Empty;
            }
            
            // Data Source
            rbWebEOD.IsChecked = !_config.UseLiveTradingMode;
            // Both radio buttons are set from one flag in opposite states, so exactly one starts
            // checked. Only rbLiveTradingMode is read back on save.
            rbLiveTradingMode.IsChecked = _config.UseLiveTradingMode;
            
            // Load regime config
            LoadRegimeConfigToUI();
            
            // Load stock filter config
            LoadStockFilterConfigToUI();
            
            // Update visibility based on strategy selection (must be done after loading config)
            UpdateRegimeConfigVisibility();
            
            // Update stock filter controls enabled state (must be done after loading config and regime visibility)
            // This ensures the "Using Regime Index" message is shown correctly when strategy starts with "with Regime"
            UpdateStockFilterControlsEnabled();
        }

        /// <summary>
        /// Load regime configuration from config object into UI
        /// </summary>
        private void LoadRegimeConfigToUI()
        {
            // Load ApplyRegimeFilter toggle if it exists (for non-regime strategies)
            chkApplyRegimeFilter.IsChecked = _config.ApplyRegimeFilter;
            
            // Load regime index
            if (!string.IsNullOrEmpty(_config.RegimeIndex))
            {
                // cmbRegimeIndex keeps its current selection when RegimeIndex is null or empty, or
                // when no item's text matches it exactly.
                SelectComboBoxItem(cmbRegimeIndex, _config.RegimeIndex);
            }
            
            // Load regime method and settings
            if (_config.RegimeConfig != null)
            {
                // Translates the enum into the text the combo items carry. These strings must
                // equal the item contents and the labels used in SaveRegimeConfigFromUI and
                // UpdateRegimeMethodVisibility. Any other enum value is shown as SMA.
                var methodName = _config.RegimeConfig.Method switch
                {
                    BrivaNex.RotationEngine.Models.RegimeMethod.SMA => "SMA",
                    BrivaNex.RotationEngine.Models.RegimeMethod.HullMA => "Hull MA",
                    BrivaNex.RotationEngine.Models.RegimeMethod.ADX => "ADX",
                    BrivaNex.RotationEngine.Models.RegimeMethod.DualEMA => "Dual EMA",
                    _ => "SMA"
                };
                SelectComboBoxItem(cmbRegimeMethod, methodName);
                
                txtRegimePeriod.Text = _config.RegimeConfig.Period.ToString();
                // All numeric boxes are filled whatever the method, including ones
                // UpdateRegimeMethodVisibility is about to hide. Switching methods in the dialog
                // therefore shows the stored values rather than blanks.
                txtRegimePeriod2.Text = _config.RegimeConfig.Period2.ToString();
                txtRegimeThreshold.Text = _config.RegimeConfig.Threshold.ToString();
                // One text box serves two fields: for Dual EMA it shows SeparationPercent, and for
                // every other method BufferPercent. SaveRegimeConfigFromUI splits it the same way,
                // so the field that does not match the method is left untouched on save.
                double bufferDisplayValue = _config.RegimeConfig.Method == BrivaNex.RotationEngine.Models.RegimeMethod.DualEMA
                    ? _config.RegimeConfig.SeparationPercent
                    : _config.RegimeConfig.BufferPercent;
                txtRegimeBuffer.Text = bufferDisplayValue.ToString();
                // The shown value is clamped to at least 1. A stored 0 or -3 appears as 1, which
                // then passes the positive-integer check on save and is written back as 1.
                txtRegimeConfirmationBars.Text = Math.Max(1, _config.RegimeConfig.ConfirmationBars).ToString();
                
                // Only Bearish maps to the block-trades label; every other fallback value shows as
                // Bullish. On save the text is tested with StartsWith("Bearish"), so the label
                // must keep that prefix.
                var fallbackName = _config.RegimeConfig.DefaultWhenMissing == BrivaNex.RotationEngine.Models.RegimeFallback.Bearish
                    ? "Bearish (block trades)"
                    : "Bullish (allow trades)";
                SelectComboBoxItem(cmbRegimeFallback, fallbackName);
            }
            
            // Update method-specific visibility
            UpdateRegimeMethodVisibility();
        }

        /// <summary>
        /// Load stock filter configuration from config object into UI
        /// </summary>
        private void LoadStockFilterConfigToUI()
        {
            // With no StockFilterConfig, every filter control keeps whatever it already holds.
            // SaveStockFilterConfigFromUI creates the object when a save reaches it.
            if (_config.StockFilterConfig != null)
            {
                chkEnableStockFilters.IsChecked = _config.StockFilterConfig.Enabled;
                
                // Load filter index
                if (!string.IsNullOrEmpty(_config.StockFilterConfig.FilterIndex))
                {
                    SelectComboBoxItem(cmbStockFilterIndex, _config.StockFilterConfig.FilterIndex);
                }
                
                // Load filter settings
                chkAbsoluteMomentum.IsChecked = _config.StockFilterConfig.AbsoluteMomentumEnabled;
                txtAbsoluteMomentumPeriod.Text = _config.StockFilterConfig.AbsoluteMomentumPeriod.ToString();
                
                chkRelativeStrength.IsChecked = _config.StockFilterConfig.RelativeStrengthEnabled;
                txtRelativeStrengthPeriod.Text = _config.StockFilterConfig.RelativeStrengthPeriod.ToString();
                
                chkADXRange.IsChecked = _config.StockFilterConfig.ADXRangeEnabled;
                txtADXFilterPeriod.Text = _config.StockFilterConfig.ADXPeriod.ToString();
                txtADXMin.Text = _config.StockFilterConfig.ADXMin.ToString();
                txtADXMax.Text = _config.StockFilterConfig.ADXMax.ToString();
                
                chkTrendFilter.IsChecked = _config.StockFilterConfig.TrendFilterEnabled;
                // The MA type text must equal an item's content exactly, or the combo keeps its
                // current selection.
                SelectComboBoxItem(cmbTrendMAType, _config.StockFilterConfig.TrendFilterMAType);
                txtTrendPeriod.Text = _config.StockFilterConfig.TrendFilterPeriod.ToString();
                // Index 0 stands for requiring price above the MA and index 1 for below. The
                // combo's item order must stay in step with this.
                cmbTrendDirection.SelectedIndex = _config.StockFilterConfig.TrendFilterRequireAboveMA ? 0 : 1;
                
                txtMaxRankDepth.Text = _config.StockFilterConfig.MaxRankDepth.ToString();
            }
        }

        /// <summary>
        /// Helper to select a ComboBox item by content
        /// </summary>
        private void SelectComboBoxItem(ComboBox comboBox, string value)
        {
            // Walks the items in order and stops at the first one whose Content text equals value
            // exactly. Items that are not ComboBoxItem are skipped, and with no match the
            // selection is unchanged.
            foreach (var item in comboBox.Items)
            {
                if (item is ComboBoxItem cbi && cbi.Content.ToString() == value)
                {
                    comboBox.SelectedItem = item;
                    break;
                }
            }
        }

        /// <summary>
        /// Each value is written to _config as soon as it passes, and _config is the caller's own
        /// object. A false return can therefore leave earlier fields already changed. StartDate
        /// and EndDate are written only after every check has passed.
        /// </summary>
        private bool SaveUIToConfig()
        {
            // The try also covers the nested Save calls. An exception in any of them is shown in
            // an error box and becomes a false return, so the dialog stays open.
            try
            {
                // Basic settings
                if (!dpStartDate.SelectedDate.HasValue)
                {
                    MessageBox.Show("Please select a start date.", "Validation Error", 
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    dpStartDate.Focus();
                    return false;
                }
                var startDate = dpStartDate.SelectedDate.Value;
                
                if (!dpEndDate.SelectedDate.HasValue)
                {
                    MessageBox.Show("Please select an end date.", "Validation Error", 
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    dpEndDate.Focus();
                    return false;
                }
                var endDate = dpEndDate.SelectedDate.Value;

                // Equal dates fail as well: the end must be strictly later than the start. The
                // comparison is on full DateTime values, time of day included.
                if (startDate >= endDate)
                {
                    MessageBox.Show("End date must be after start date.", "Validation Error", 
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    dpEndDate.Focus();
                    return false;
                }
                
                // Strategy
                if (cmbStrategy.SelectedItem is ComboBoxItem strategyItem)
                {
                    // With no strategy selected, StrategyName keeps its previous value instead of
                    // being cleared. The same holds for AllocationMethod below.
                    _config.StrategyName = strategyItem.Content.ToString();
                }
                
                // Values of zero or below are rejected. So "0" and "-100" both fail, while "1000"
                // is stored as 1000.
                if (!double.TryParse(txtCapital.Text, out double capital) || capital <= 0)
                {
                    MessageBox.Show("Initial Capital must be a positive number.", "Validation Error", 
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtCapital.Focus();
                    return false;
                }
                _config.InitialCash = capital;
                
                // Allocation method
                if (cmbAllocation.SelectedItem is ComboBoxItem allocItem)
                {
                    _config.AllocationMethod = allocItem.Content.ToString();
                }
                
                // Lookback, Top N and Rebalance days share one rule: the text must parse as an int
                // greater than zero. A decimal such as "2.5" fails int.TryParse and is rejected
                // the same way as an empty box.
                if (!int.TryParse(txtLookback.Text, out int lookback) || lookback <= 0)
                {
                    MessageBox.Show("Lookback must be a positive integer.", "Validation Error", 
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtLookback.Focus();
                    return false;
                }
                _config.LookbackPeriod = lookback;
                
                if (!int.TryParse(txtTopN.Text, out int topN) || topN <= 0)
                {
                    MessageBox.Show("Symbols (Top N) must be a positive integer.", "Validation Error", 
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtTopN.Focus();
                    return false;
                }
                _config.TopN = topN;
                
                if (!int.TryParse(txtRebalance.Text, out int numDays) || numDays <= 0)
                {
                    MessageBox.Show("Rebalance (Days) must be a positive integer.", "Validation Error", 
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtRebalance.Focus();
                    return false;
                }
                _config.NumDays = numDays;
                // Unchecked and indeterminate both save as false, since only IsChecked == true
                // counts.
                _config.UseOffset = chkUseOffset.IsChecked == true;
                
                // Optional fields
                if (!string.IsNullOrWhiteSpace(txtStopLoss.Text))
                {
                    // Blank or whitespace-only text clears the value to null. Text that parses is
                    // stored only when above zero, so "0" or "-1" also become null. Text that does
                    // not parse, such as "abc", stops the save.
                    if (double.TryParse(txtStopLoss.Text, out double stopLoss))
                    {
                        _config.StopLossPercent = stopLoss > 0 ? stopLoss : null; // 0 means "not set"
                    }
                    else
                    {
                        MessageBox.Show("Stop Loss must be a valid number.", "Validation Error", 
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        txtStopLoss.Focus();
                        return false;
                    }
                }
                else
                {
                    _config.StopLossPercent = null;
                }
                
                if (!string.IsNullOrWhiteSpace(txtTakeProfit.Text))
                {
                    if (double.TryParse(txtTakeProfit.Text, out double takeProfit))
                    {
                        _config.TakeProfitPercent = takeProfit > 0 ? takeProfit : null; // 0 means "not set"
                    }
                    else
                    {
                        MessageBox.Show("Take Profit must be a valid number.", "Validation Error", 
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        txtTakeProfit.Focus();
                        return false;
                    }
                }
                else
                {
                    _config.TakeProfitPercent = null;
                }
                
                // Transaction cost follows the same blank, non-positive and unparseable rules as
                // stop loss and take profit.
                if (!string.IsNullOrWhiteSpace(txtTransactionCost.Text))
                {
                    if (double.TryParse(txtTransactionCost.Text, out double transCost))
                    {
                        _config.TransactionCostPercent = transCost > 0 ? transCost : null; // 0 means "not set"
                    }
                    else
                    {
                        MessageBox.Show("Cost % must be a valid number.", "Validation Error", 
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        txtTransactionCost.Focus();
                        return false;
                    }
                }
                else
                {
                    _config.TransactionCostPercent = null;
                }
                
                // Data Source
                // Always use Web EOD database data
                _config.UseWebEOD = true;
                // UseWebEOD is set to true on every pass that reaches this point, regardless of
                // the radio buttons. Only the live trading flag follows rbLiveTradingMode.
                _config.UseLiveTradingMode = rbLiveTradingMode.IsChecked == true;
                
                // Save regime config
                if (!SaveRegimeConfigFromUI())
                {
                    // The regime section is saved before the stock filter section.
                    // SaveStockFilterConfigFromUI relies on IsRegimeActive, which reads the same
                    // checkbox just stored as ApplyRegimeFilter, to choose which index combo to
                    // copy.
                    return false; // Validation failed
                }
                
                // Save stock filter config
                if (!SaveStockFilterConfigFromUI())
                {
                    return false; // Validation failed
                }
                
                _config.StartDate = startDate;
                _config.EndDate = endDate;
                return true;
            }
            catch (Exception ex)
            {
                // Only the exception message is shown. The false return keeps OK_Click from
                // closing the window.
                MessageBox.Show($"Error saving configuration: {ex.Message}", "Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// Save regime configuration from UI to config object
        /// </summary>
        private bool SaveRegimeConfigFromUI()
        {
            // When "with Regime" is in strategy name, filter is automatically active
            // Otherwise, check the ApplyRegimeFilter toggle
            _config.ApplyRegimeFilter = chkApplyRegimeFilter?.IsChecked == true;
            
            // ApplyRegimeFilter is stored from the checkbox even when a regime strategy activates
            // this section on its own. A regime strategy can therefore save with ApplyRegimeFilter
            // false and still get regime settings.
            if (IsRegimeStrategySelected() || _config.ApplyRegimeFilter)
            {
                // Save regime index
                if (cmbRegimeIndex.SelectedItem is ComboBoxItem indexItem)
                {
                    // With no index selected, the previous RegimeIndex is kept.
                    _config.RegimeIndex = indexItem.Content.ToString();
                }
                
                // Ensure regime config exists
                if (_config.RegimeConfig == null)
                {
                    // Created on demand so the assignments below never hit a null RegimeConfig. In
                    // the inactive branch an existing RegimeConfig is not touched.
                    _config.RegimeConfig = new BrivaNex.RotationEngine.Models.RegimeConfiguration();
                }
                
                // Save regime method
                if (cmbRegimeMethod.SelectedItem is ComboBoxItem methodItem)
                {
                    // The label-to-enum map mirrors the one in LoadRegimeConfigToUI, with unknown
                    // or null text becoming SMA. Method is set before the checks below because
                    // they branch on it.
                    var methodStr = methodItem.Content.ToString() ?? "SMA";
                    _config.RegimeConfig.Method = methodStr switch
                    {
                        "SMA" => BrivaNex.RotationEngine.Models.RegimeMethod.SMA,
                        "Hull MA" => BrivaNex.RotationEngine.Models.RegimeMethod.HullMA,
                        "ADX" => BrivaNex.RotationEngine.Models.RegimeMethod.ADX,
                        "Dual EMA" => BrivaNex.RotationEngine.Models.RegimeMethod.DualEMA,
                        _ => BrivaNex.RotationEngine.Models.RegimeMethod.SMA
                    };
                }
                
                // Save regime period
                if (!int.TryParse(txtRegimePeriod.Text, out int regimePeriod) || regimePeriod <= 0)
                {
                    MessageBox.Show("Regime Period must be a positive integer.", "Validation Error", 
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtRegimePeriod.Focus();
                    return false;
                }
                _config.RegimeConfig.Period = regimePeriod;
                
                // Save regime period 2 (for Dual EMA)
                if (_config.RegimeConfig.Method == BrivaNex.RotationEngine.Models.RegimeMethod.DualEMA)
                {
                    // Period2 is parsed and written only for Dual EMA, and Threshold only for ADX.
                    // For other methods those boxes are not read, so invalid text there does not
                    // stop the save and the stored values are kept.
                    if (!int.TryParse(txtRegimePeriod2.Text, out int regimePeriod2) || regimePeriod2 <= 0)
                    {
                        MessageBox.Show("Regime Period 2 must be a positive integer.", "Validation Error", 
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        txtRegimePeriod2.Focus();
                        return false;
                    }
                    _config.RegimeConfig.Period2 = regimePeriod2;
                }
                
                // Save threshold (for ADX)
                if (_config.RegimeConfig.Method == BrivaNex.RotationEngine.Models.RegimeMethod.ADX)
                {
                    if (!double.TryParse(txtRegimeThreshold.Text, out double threshold) || threshold <= 0)
                    {
                        MessageBox.Show("Regime Threshold must be a positive number.", "Validation Error", 
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        txtRegimeThreshold.Focus();
                        return false;
                    }
                    _config.RegimeConfig.Threshold = threshold;
                }
                
                // Save buffer/separation
                if (!double.TryParse(txtRegimeBuffer.Text, out double buffer) || buffer < 0)
                {
                    MessageBox.Show("Buffer % must be zero or a positive number.", "Validation Error", 
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtRegimeBuffer.Focus();
                    return false;
                }
                // Unlike Period2 and Threshold, the buffer box is parsed for every method,
                // including Hull MA and ADX where it is hidden, and zero is accepted. The value
                // goes to SeparationPercent for Dual EMA and to BufferPercent otherwise.
                if (_config.RegimeConfig.Method == BrivaNex.RotationEngine.Models.RegimeMethod.DualEMA)
                {
                    _config.RegimeConfig.SeparationPercent = buffer;
                }
                else
                {
                    _config.RegimeConfig.BufferPercent = buffer;
                }
                
                // Save confirmation bars
                if (!int.TryParse(txtRegimeConfirmationBars.Text, out int confirmationBars) || confirmationBars <= 0)
                {
                    MessageBox.Show("Confirmation Bars must be a positive integer.", "Validation Error", 
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtRegimeConfirmationBars.Focus();
                    return false;
                }
                _config.RegimeConfig.ConfirmationBars = confirmationBars;
                
                // Save default when missing
                if (cmbRegimeFallback.SelectedItem is ComboBoxItem fallbackItem)
                {
                    // A null Content becomes an empty string, which does not start with "Bearish"
                    // and so saves as Bullish.
                    var fallbackStr = fallbackItem.Content?.ToString() ?? string.Empty;
                    _config.RegimeConfig.DefaultWhenMissing = fallbackStr.StartsWith("Bearish") 
                        ? BrivaNex.RotationEngine.Models.RegimeFallback.Bearish 
                        : BrivaNex.RotationEngine.Models.RegimeFallback.Bullish;
                }
            }
            else
            {
                // Clear regime index if strategy doesn't match
                _config.RegimeIndex = string.Empty;
            }
            
            // In the inactive case only RegimeIndex is cleared. ApplyRegimeFilter was already
            // stored above, and RegimeConfig is left as it was.
            return true;
        }

        /// <summary>
        /// Save stock filter configuration from UI to config object
        /// </summary>
        private bool SaveStockFilterConfigFromUI()
        {
            // Ensure stock filter config exists
            if (_config.StockFilterConfig == null)
            {
                // Created even when filters stay disabled, so after a save reaches this point
                // StockFilterConfig is never null.
                _config.StockFilterConfig = new BrivaNex.RotationEngine.Models.StockFilterConfiguration();
            }
            
            _config.StockFilterConfig.Enabled = chkEnableStockFilters.IsChecked == true;
            
            // When filters are disabled, only Enabled is written. All other filter settings keep
            // their earlier values.
            if (_config.StockFilterConfig.Enabled)
            {
                // Save filter index (when regime is active, use regime index, otherwise use separate filter index)
                if (IsRegimeActive())
                {
                    // While a regime is active, the filter index copies the regime index combo;
                    // this is why UpdateStockFilterIndexVisibility hides cmbStockFilterIndex in
                    // that state. With no selection, the previous FilterIndex is kept.
                    if (cmbRegimeIndex.SelectedItem is ComboBoxItem regimeIndexItem)
                    {
                        _config.StockFilterConfig.FilterIndex = regimeIndexItem.Content.ToString();
                    }
                }
                else
                {
                    if (cmbStockFilterIndex.SelectedItem is ComboBoxItem filterIndexItem)
                    {
                        _config.StockFilterConfig.FilterIndex = filterIndexItem.Content.ToString();
                    }
                }
                
                // Save filter settings
                _config.StockFilterConfig.AbsoluteMomentumEnabled = chkAbsoluteMomentum.IsChecked == true;
                // Each sub-filter period is validated only while its own checkbox is on. An
                // unchecked filter's period box is not parsed, and its stored period is kept.
                if (_config.StockFilterConfig.AbsoluteMomentumEnabled)
                {
                    if (!int.TryParse(txtAbsoluteMomentumPeriod.Text, out int momPeriod) || momPeriod <= 0)
                    {
                        MessageBox.Show("Absolute Momentum Period must be a positive integer.", "Validation Error", 
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        txtAbsoluteMomentumPeriod.Focus();
                        return false;
                    }
                    _config.StockFilterConfig.AbsoluteMomentumPeriod = momPeriod;
                }
                
                _config.StockFilterConfig.RelativeStrengthEnabled = chkRelativeStrength.IsChecked == true;
                if (_config.StockFilterConfig.RelativeStrengthEnabled)
                {
                    if (!int.TryParse(txtRelativeStrengthPeriod.Text, out int rsPeriod) || rsPeriod <= 0)
                    {
                        MessageBox.Show("Relative Strength Period must be a positive integer.", "Validation Error", 
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        txtRelativeStrengthPeriod.Focus();
                        return false;
                    }
                    _config.StockFilterConfig.RelativeStrengthPeriod = rsPeriod;
                }
                
                _config.StockFilterConfig.ADXRangeEnabled = chkADXRange.IsChecked == true;
                if (_config.StockFilterConfig.ADXRangeEnabled)
                {
                    if (!int.TryParse(txtADXFilterPeriod.Text, out int adxPeriod) || adxPeriod <= 0)
                    {
                        MessageBox.Show("ADX Filter Period must be a positive integer.", "Validation Error", 
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        txtADXFilterPeriod.Focus();
                        return false;
                    }
                    _config.StockFilterConfig.ADXPeriod = adxPeriod;
                    
                    if (!double.TryParse(txtADXMin.Text, out double adxMin) || adxMin < 0)
                    {
                        MessageBox.Show("ADX Min must be a non-negative number.", "Validation Error", 
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        txtADXMin.Focus();
                        return false;
                    }
                    // ADXMin may be 0, but ADXMax must be above 0. Both are written before the
                    // ordering check: min 30 with max 20 fails after storing both, while min 0
                    // with max 25 passes.
                    _config.StockFilterConfig.ADXMin = adxMin;
                    
                    if (!double.TryParse(txtADXMax.Text, out double adxMax) || adxMax <= 0)
                    {
                        MessageBox.Show("ADX Max must be a positive number.", "Validation Error", 
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        txtADXMax.Focus();
                        return false;
                    }
                    _config.StockFilterConfig.ADXMax = adxMax;
                    
                    if (adxMin >= adxMax)
                    {
                        MessageBox.Show("ADX Min must be less than ADX Max.", "Validation Error", 
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        txtADXMin.Focus();
                        return false;
                    }
                }
                
                _config.StockFilterConfig.TrendFilterEnabled = chkTrendFilter.IsChecked == true;
                // The MA type is saved whenever filters are on, even with the trend filter
                // unchecked. The trend period is checked and saved only when the trend filter is
                // checked.
                if (cmbTrendMAType.SelectedItem is ComboBoxItem maTypeItem)
                {
                    _config.StockFilterConfig.TrendFilterMAType = maTypeItem.Content?.ToString() ?? "SMA";
                }
                if (_config.StockFilterConfig.TrendFilterEnabled)
                {
                    if (!int.TryParse(txtTrendPeriod.Text, out int trendPeriod) || trendPeriod <= 0)
                    {
                        MessageBox.Show("Trend Filter Period must be a positive integer.", "Validation Error", 
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        txtTrendPeriod.Focus();
                        return false;
                    }
                    _config.StockFilterConfig.TrendFilterPeriod = trendPeriod;
                }
                // Any index other than 1, including -1 for no selection, saves as requiring price
                // above the MA.
                _config.StockFilterConfig.TrendFilterRequireAboveMA = cmbTrendDirection.SelectedIndex != 1;
                
                // Max Rank Depth is required whenever stock filters are enabled, whichever
                // individual filters are on.
                if (!int.TryParse(txtMaxRankDepth.Text, out int maxRankDepth) || maxRankDepth <= 0)
                {
                    MessageBox.Show("Max Rank Depth must be a positive integer.", "Validation Error", 
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtMaxRankDepth.Focus();
                    return false;
                }
                _config.StockFilterConfig.MaxRankDepth = maxRankDepth;
            }
            
            return true;
        }

        /// <summary>
        /// Called when strategy selection changes
        /// </summary>
        private void Strategy_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Each handler starts with this guard, so assignments made by LoadConfigToUI do not
            // trigger updates partway through loading.
            if (_isInitializing) return; // Don't run during initialization
            // Both the strategy choice and the regime checkbox feed IsRegimeActive. This handler
            // refreshes the regime panel first and then the filter controls, whose index label
            // depends on the regime state.
            UpdateRegimeConfigVisibility();
            UpdateStockFilterControlsEnabled();
        }

        /// <summary>
        /// Called when ApplyRegimeFilter checkbox changes
        /// </summary>
        private void ApplyRegimeFilter_Changed(object sender, RoutedEventArgs e)
        {
            if (_isInitializing) return; // Don't run during initialization
            UpdateRegimeConfigVisibility();
            UpdateStockFilterControlsEnabled();
        }

        /// <summary>
        /// Called when regime method selection changes
        /// </summary>
        private void RegimeMethod_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing) return; // Don't run during initialization
            // Only the method-specific fields change here, because panel visibility does not
            // depend on the method.
            UpdateRegimeMethodVisibility();
        }

        /// <summary>
        /// Called when stock filters are enabled/disabled
        /// </summary>
        private void EnableStockFilters_Changed(object sender, RoutedEventArgs e)
        {
            if (_isInitializing) return; // Don't run during initialization
            // Both checkbox handlers rerun the whole enable pass, which recomputes every filter
            // control from the current checkbox states. The result is the same whichever box
            // changed.
            UpdateStockFilterControlsEnabled();
        }

        /// <summary>
        /// Called when filter checkboxes change
        /// </summary>
        private void FilterCheckbox_Changed(object sender, RoutedEventArgs e)
        {
            if (_isInitializing) return; // Don't run during initialization
            UpdateStockFilterControlsEnabled();
        }

        /// <summary>
        /// Called when data source selection changes
        /// </summary>
        private void DataSource_Changed(object sender, RoutedEventArgs e)
        {
            if (_isInitializing) return; // Don't run during initialization

            // When "Live Data" is selected, automatically set end date to today's date
            if (rbLiveTradingMode?.IsChecked == true && dpEndDate != null)
            {
                // Only switching to live mode changes the end date; switching back leaves it as it
                // is. The value comes from DateTime.Now, so it carries the current time of day.
                dpEndDate.SelectedDate = DateTime.Now;
            }
        }

        /// <summary>
        /// Check if the selected strategy is a regime-based strategy
        /// </summary>
        private bool IsRegimeStrategySelected()
        {
            if (cmbStrategy.SelectedItem is ComboBoxItem item)
            {
                var strategyName = item.Content?.ToString() ?? "";
                // The test is a case-sensitive substring match. A strategy named "Momentum with
                // Regime" counts, while "momentum WITH regime" does not.
                return strategyName.Contains("with Regime");
            }
            return false;
        }

        /// <summary>
        /// Check if regime filter is active (either from strategy name or ApplyRegimeFilter toggle)
        /// </summary>
        private bool IsRegimeActive()
        {
            // This rule is shared by visibility, enabling and saving: the regime section is active
            // if either the strategy name or the checkbox asks for it.
            return IsRegimeStrategySelected() || (chkApplyRegimeFilter?.IsChecked == true);
        }

        /// <summary>
        /// Update visibility of regime configuration settings based on ApplyRegimeFilter toggle or "with Regime" in strategy name
        /// </summary>
        private void UpdateRegimeConfigVisibility()
        {
            bool isRegimeActive = IsRegimeActive();
            
            // Show/hide regime config controls
            if (grpRegimeConfig.Content is StackPanel panel)
            {
                // Start from index 1 to skip the checkbox itself
                for (int i = 1; i < panel.Children.Count; i++)
                {
                    // Every child after the first is shown or collapsed together, and children
                    // that are not FrameworkElement are skipped. If the group's content is not a
                    // StackPanel, nothing changes.
                    if (panel.Children[i] is FrameworkElement element)
                    {
                        element.Visibility = isRegimeActive ? Visibility.Visible : Visibility.Collapsed;
                    }
                }
            }
            
            // Update stock filter index visibility
            UpdateStockFilterIndexVisibility();
        }

        /// <summary>
        /// Update visibility of regime method-specific settings
        /// </summary>
        private void UpdateRegimeMethodVisibility()
        {
            // With no method selected, nothing is changed and the fields keep their previous
            // visibility.
            if (cmbRegimeMethod.SelectedItem is ComboBoxItem item)
            {
                var method = item.Content?.ToString() ?? "SMA";
                
                // Show/hide period 2 (only for Dual EMA)
                bool isDualEMA = method == "Dual EMA";
                lblRegimePeriod2.Visibility = isDualEMA ? Visibility.Visible : Visibility.Collapsed;
                txtRegimePeriod2.Visibility = isDualEMA ? Visibility.Visible : Visibility.Collapsed;
                
                // Show/hide threshold (only for ADX)
                bool isADX = method == "ADX";
                lblRegimeThreshold.Visibility = isADX ? Visibility.Visible : Visibility.Collapsed;
                txtRegimeThreshold.Visibility = isADX ? Visibility.Visible : Visibility.Collapsed;
                
                // Show/hide buffer/separation (only for SMA and Dual EMA)
                bool showBuffer = method == "SMA" || method == "Dual EMA";
                if (lblRegimeBuffer != null && txtRegimeBuffer != null)
                {
                    // The label reads Separation % for Dual EMA, matching the field
                    // SaveRegimeConfigFromUI writes in that case. Hull MA and ADX hide both the
                    // label and the box.
                    lblRegimeBuffer.Text = method == "Dual EMA" ? "Separation %:" : "Buffer %:";
                    lblRegimeBuffer.Visibility = showBuffer ? Visibility.Visible : Visibility.Collapsed;
                    txtRegimeBuffer.Visibility = showBuffer ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Update stock filter controls enabled/disabled state based on master checkbox and active filters
        /// </summary>
        private void UpdateStockFilterControlsEnabled()
        {
            // When the master checkbox is off, every filter control is disabled. Each period box
            // is enabled only when both the master and its own checkbox are checked; for example,
            // master on with ADX unchecked leaves the three ADX boxes disabled.
            bool filtersEnabled = chkEnableStockFilters.IsChecked == true;
            
            // Update stock filter index visibility first
            UpdateStockFilterIndexVisibility();
            
            // Enable/disable all filter checkboxes
            chkAbsoluteMomentum.IsEnabled = filtersEnabled;
            chkRelativeStrength.IsEnabled = filtersEnabled;
            chkADXRange.IsEnabled = filtersEnabled;
            txtMaxRankDepth.IsEnabled = filtersEnabled;
            
            // Enable/disable period textboxes based on checkbox state
            bool momEnabled = filtersEnabled && chkAbsoluteMomentum.IsChecked == true;
            txtAbsoluteMomentumPeriod.IsEnabled = momEnabled;
            
            bool rsEnabled = filtersEnabled && chkRelativeStrength.IsChecked == true;
            txtRelativeStrengthPeriod.IsEnabled = rsEnabled;
            
            bool adxEnabled = filtersEnabled && chkADXRange.IsChecked == true;
            txtADXFilterPeriod.IsEnabled = adxEnabled;
            txtADXMin.IsEnabled = adxEnabled;
            txtADXMax.IsEnabled = adxEnabled;
            
            // Enable/disable trend filter controls
            chkTrendFilter.IsEnabled = filtersEnabled;
            bool trendEnabled = filtersEnabled && chkTrendFilter.IsChecked == true;
            cmbTrendMAType.IsEnabled = trendEnabled;
            txtTrendPeriod.IsEnabled = trendEnabled;
            cmbTrendDirection.IsEnabled = trendEnabled;
        }

        /// <summary>
        /// Update visibility of stock filter index control based on regime state
        /// When regime is active, the regime index is used instead and a helper text is shown
        /// </summary>
        private void UpdateStockFilterIndexVisibility()
        {
            // Called from both UpdateRegimeConfigVisibility and UpdateStockFilterControlsEnabled,
            // because its result depends on the regime state and on the master filter checkbox.
            bool filtersEnabled = chkEnableStockFilters.IsChecked == true;
            bool isRegimeActive = IsRegimeActive();
            
            if (isRegimeActive)
            {
                // When regime is active, hide the "Index:" label and combo box and show helper text instead
                lblStockFilterIndex.Visibility = Visibility.Collapsed;
                cmbStockFilterIndex.Visibility = Visibility.Collapsed;
                // The helper label appears only when filters are enabled. With the regime active
                // and filters off, neither the index combo nor the label is shown.
                lblUsingRegimeIndex.Visibility = filtersEnabled ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                // When regime is not active, show the combo box with "Index:" label
                lblStockFilterIndex.Visibility = Visibility.Visible;
                cmbStockFilterIndex.Visibility = Visibility.Visible;   // Show combo box
                cmbStockFilterIndex.IsEnabled = filtersEnabled;       // Enable only when filters are enabled
                lblUsingRegimeIndex.Visibility = Visibility.Collapsed;
            }
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // A failed save has already shown its message and focused the bad field, so the window
            // stays open for correction.
            if (SaveUIToConfig())
            {
                // DialogResult can only be set on a window opened with ShowDialog. The true value
                // is what the caller receives from that call.
                DialogResult = true;
                Close();
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel does not restore _config. Values written by an earlier OK attempt that failed
            // validation remain in the caller's object.
            DialogResult = false;
            Close();
        }
    }
}
