/*
 * Builds a SignalConfig for live signal monitoring of one chart. The user picks an indicator or
 * overlay already applied to the chart, then one of its signal-method presets, integer parameters,
 * symbol, quantity, direction, order type and four contract tabs. The constructor builds a flat
 * candidate list once. Picking an indicator fills the preset list. Picking a preset stores its key
 * and overlay flag, sets the live-support warning and builds one text box per tunable. Arm_Click
 * looks the candidate up again, validates, creates the rule, reads the tabs, sets Config, may save
 * an AlertDefinition, and closes. Tab controls are found by name built from a prefix, so their
 * XAML names must follow that pattern.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BrivaNex.AlgoSetup;
using BrivaNex.AlgoSetup.Models;
using BrivaNex.BrokerLink.Models;
using BrivaNex.Models;
using BrivaNex.SignalAlerts.Services;

namespace BrivaNex.SignalAlerts.Views
{
    public partial class DirectArmDialog : Window
    {
        /// <summary>
        /// Captured once at construction and copied into Config.ChartId.
        /// </summary>
        private readonly string _chartId;
        /// <summary>
        /// Source of the applied indicators, applied overlays and current symbol.
        /// </summary>
        private readonly ChartWindow _chart;

        /// <summary>
        /// Set together with _selectedIsOverlay by OnPresetChanged and reset by OnIndicatorChanged.
        /// Arm_Click combines both with the selected indicator name to find the candidate again.
        /// </summary>
        private string _selectedPresetKey;
        private bool _selectedIsOverlay;
        /// <summary>
        /// One entry per preset of each supported indicator or overlay, so an indicator name
        /// repeats once per preset. It is built only in the constructor and does not follow later
        /// changes to the chart.
        /// </summary>
        private readonly List<(string IndicatorName, string PresetKey, SignalMethodPreset Preset, bool IsOverlay)> _allCandidates;

        /// <summary>The resulting SignalConfig (set on successful Arm click).</summary>
        public SignalConfig Config { get; private set; }

        /// <summary>
        /// Keyed by tunable name. OnPresetChanged fills it, ClearParamPanel empties it, and
        /// Arm_Click reads values from it, so it only ever holds boxes for the preset currently
        /// shown.
        /// </summary>
        private readonly Dictionary<string, TextBox> _paramTextBoxes = new Dictionary<string, TextBox>();

        public DirectArmDialog(ChartWindow chart)
        {
            // Must run first, because every named control used below is created here.
            InitializeComponent();
            _chart = chart;
            _chartId = chart.ChartId;

            // A null symbol becomes empty text, which Arm_Click rejects as a missing symbol.
            txtSymbol.Text = chart.CurrentSymbol ?? "";

            // Toggle name field visibility
            chkSaveAsAlert.Checked += (s, e) => pnlAlertName.Visibility = Visibility.Visible;
            // The alert name field is only read when this box is checked, so hiding it does not
            // clear its text.
            chkSaveAsAlert.Unchecked += (s, e) => pnlAlertName.Visibility = Visibility.Collapsed;

            // Initialize tab visibility based on defaults
            UpdateTabVisibility("Buy");
            // These prefixes have no spaces because they are joined into control names. They run
            // here because the Exchange and Segment handlers do nothing until the window is
            // loaded.
            UpdateTabVisibility("BuyExit");
            UpdateTabVisibility("Sell");
            UpdateTabVisibility("SellExit");

            // The candidates must exist before the dropdown is filled from them.
            _allCandidates = BuildCandidates();
            PopulateIndicatorDropdown();
        }

        /// <summary>
        /// Looks up each applied indicator name, drops unknown names and those without AlgoSetup
        /// support, and turns each preset into a tuple. Overlays go through the same steps. For
        /// example, an indicator with two presets plus an overlay with one gives three entries,
        /// sub-pane ones first.
        /// </summary>
        private List<(string IndicatorName, string PresetKey, SignalMethodPreset Preset, bool IsOverlay)> BuildCandidates()
        {
            var candidates = new List<(string IndicatorName, string PresetKey, SignalMethodPreset Preset, bool IsOverlay)>();

            var subPaneCandidates = _chart.AppliedIndicators
                .Select(name => IndicatorDefinitions.GetIndicator(name))
                .Where(ind => ind != null && ind.SupportsAlgoSetup)
                .SelectMany(ind => ind.SignalMethodPresets
                    .Select(preset => (IndicatorName: ind.Name, PresetKey: preset.PresetKey, Preset: preset, IsOverlay: false)));

            // A null overlay collection is treated as empty, so the chart then yields only
            // sub-pane candidates.
            var overlayNames = _chart.appliedOverlays?.Select(o => o.OverlayName).ToList() ?? new List<string>();
            var overlayCandidates = overlayNames
                .Select(name => IndicatorDefinitions.GetOverlay(name))
                .Where(ovl => ovl != null && ovl.SupportsAlgoSetup)
                .SelectMany(ovl => ovl.SignalMethodPresets
                    .Select(preset => (IndicatorName: ovl.Name, PresetKey: preset.PresetKey, Preset: preset, IsOverlay: true)));

            // Sub-pane entries come before overlay entries. Lookups elsewhere also match on
            // IsOverlay, so this order matters only for exact duplicates.
            candidates.AddRange(subPaneCandidates);
            candidates.AddRange(overlayCandidates);

            return candidates.ToList();
        }

        /// <summary>
        /// Turns preset fixed values into ints. An int is copied, a double is truncated toward zero
        /// (2.9 gives 2, -2.9 gives -2), and anything else is parsed from its text. Values that do
        /// not parse, such as "14.5" or null, are dropped without an error. A null dictionary
        /// yields an empty one, and the result is always a new dictionary that Arm_Click then adds
        /// tunables to.
        /// </summary>
        private static Dictionary<string, int> ConvertFixedParams(Dictionary<string, object> fixedParams)
        {
            var fixedInt = new Dictionary<string, int>();
            if (fixedParams == null) return fixedInt;

            foreach (var kvp in fixedParams)
            {
                if (kvp.Value is int iv)
                    fixedInt[kvp.Key] = iv;
                else if (kvp.Value is double dv)
                    fixedInt[kvp.Key] = (int)dv;
                else if (int.TryParse(kvp.Value?.ToString(), out int parsed))
                    fixedInt[kvp.Key] = parsed;
            }
            return fixedInt;
        }

        /// <summary>
        /// With no candidates, a placeholder line is selected and both the dropdown and Arm are
        /// disabled. The placeholder matches no candidate name, so no preset can be found for it.
        /// </summary>
        private void PopulateIndicatorDropdown()
        {
            if (_allCandidates.Count == 0)
            {
                cmbIndicator.Items.Add("(No AlgoSetup indicators on this chart)");
                cmbIndicator.SelectedIndex = 0;
                cmbIndicator.IsEnabled = false;
                btnArm.IsEnabled = false;
                return;
            }

            // The set lists each name only once, in first-seen order. An indicator and an overlay
            // with the same name share one entry, and their presets both show under it, told apart
            // by the overlay flag in each item's Tag.
            var names = new HashSet<string>();
            foreach (var c in _allCandidates)
            {
                if (names.Add(c.IndicatorName))
                    cmbIndicator.Items.Add(c.IndicatorName);
            }
        }

        // ── Event handlers ─────────────────────────────────────────

        private void OnIndicatorChanged(object sender, SelectionChangedEventArgs e)
        {
            // Resetting first keeps a preset key chosen for a previous indicator from reaching
            // Arm_Click.
            cmbPreset.Items.Clear();
            _selectedPresetKey = null;
            _selectedIsOverlay = false;
            ClearParamPanel();

            string selectedIndicator = cmbIndicator.SelectedItem as string;
            if (selectedIndicator == null) return;

            // Collects every preset for this name, sub-pane and overlay alike.
            var presets = _allCandidates.Where(c => c.IndicatorName == selectedIndicator).ToList();
            foreach (var p in presets)
            {
                // The label is the style hint and the first rule name joined by a slash.
                string label = $"{p.Preset.StyleHint} / {p.Preset.RuleNames[0]}";
                // The Tag holds both the key and the overlay flag, because the key alone does not
                // tell a sub-pane preset from an overlay preset.
                var item = new ComboBoxItem { Content = label, Tag = (p.PresetKey, p.IsOverlay) };
                cmbPreset.Items.Add(item);
            }

            // Selecting the first preset fills the parameter panel without a further click.
            if (cmbPreset.Items.Count > 0)
                cmbPreset.SelectedIndex = 0;
        }

        private void OnPresetChanged(object sender, SelectionChangedEventArgs e)
        {
            ClearParamPanel();

            // Also exits when the list was just cleared and nothing is selected, leaving only the
            // placeholder panel. A Tag whose key is null fails the string pattern and also exits
            // here.
            if (cmbPreset.SelectedItem is not ComboBoxItem selected ||
                selected.Tag is not (string presetKey, bool isOverlay))
                return;
            // Stored before the lookup, so if no candidate matches below, Arm_Click's identical
            // lookup also fails and shows its validation message.
            _selectedPresetKey = presetKey;
            _selectedIsOverlay = isOverlay;

            // Matches on key, overlay flag and selected indicator name, because several indicators
            // can carry the same preset key. A default tuple with a null Preset means no match.
            string selectedIndicator = cmbIndicator.SelectedItem as string;
            var candidate = _allCandidates.FirstOrDefault(c => c.PresetKey == presetKey && c.IsOverlay == isOverlay && c.IndicatorName == selectedIndicator);
            if (candidate.Preset == null) return;

            var preset = candidate.Preset;
            // Use the preset's live-facing rule name for warning/rule creation.
            string liveRuleName = preset.RuleNames.Length > 0 ? preset.RuleNames[0] : null;
            // Sets the Arm button state even when the preset has no tunables, because the early
            // return below comes after this call.
            UpdateLiveSupportWarning(candidate.IndicatorName, liveRuleName);

            // Populate parameter fields (only tunables get UI fields)
            _paramTextBoxes.Clear();
            // Removes the placeholder that ClearParamPanel added.
            pnlParams.Children.Clear();

            // With no tunables, Arm_Click builds its parameters from the fixed values alone.
            if (preset.Tunables.Count == 0)
            {
                pnlParams.Children.Add(new TextBlock
                {
                    Text = "(No tunable parameters for this preset)",
                    Foreground = System.Windows.Media.Brushes.Gray,
                    FontStyle = System.Windows.FontStyles.Italic
                });
                return;
            }

            foreach (var meta in preset.Tunables)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 3) };

                row.Children.Add(new TextBlock
                {
                    Text = $"{meta.Name}:",
                    Width = 120,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontWeight = System.Windows.FontWeights.SemiBold
                });

                // The default is the midpoint snapped down onto the step grid that starts at Min.
                // For example, Min 5, Max 50 and Step 5 give (55)/2 = 27, then 5 + ((27-5)/5)*5 =
                // 5 + 4*5 = 25.
                int defVal = (meta.Min + meta.Max) / 2;
                defVal = meta.Min + ((defVal - meta.Min) / meta.Step) * meta.Step;

                // The range shown beside the box is only a hint. Arm_Click checks only that the
                // text parses as an integer.
                var tb = new TextBox
                {
                    Width = 80,
                    Height = 26,
                    Text = defVal.ToString(),
                    VerticalContentAlignment = VerticalAlignment.Center
                };
                row.Children.Add(tb);

                row.Children.Add(new TextBlock
                {
                    Text = $"  ({meta.Min} - {meta.Max}, step {meta.Step})",
                    Foreground = System.Windows.Media.Brushes.Gray,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 11
                });

                pnlParams.Children.Add(row);
                // Arm_Click looks values up by this same name.
                _paramTextBoxes[meta.Name] = tb;
            }
        }

        /// <summary>
        /// Runs on every indicator or preset change. Emptying the box map means stale boxes from a
        /// previous preset can never feed Arm_Click.
        /// </summary>
        private void ClearParamPanel()
        {
            _paramTextBoxes.Clear();
            pnlParams.Children.Clear();
            pnlParams.Children.Add(new TextBlock
            {
                Text = "(Select an indicator and preset above)",
                Foreground = System.Windows.Media.Brushes.Gray,
                FontStyle = System.Windows.FontStyles.Italic
            });
        }

        /// <summary>
        /// Apart from the empty-chart case, this is the only place that enables or disables Arm.
        /// The rule name may be null when the preset lists no rules.
        /// </summary>
        private void UpdateLiveSupportWarning(string indicatorName, string ruleName)
        {
            if (SignalMonitor.IsPresetSupportedLive(indicatorName, ruleName))
            {
                pnlUnsupportedWarning.Visibility = Visibility.Collapsed;
                btnArm.IsEnabled = true;
                btnArm.ToolTip = null;
            }
            else
            {
                txtUnsupportedWarning.Text =
                    $"'{ruleName}' on '{indicatorName}' is not supported for live monitoring. " +
                    $"Supported rules: {string.Join(", ", SignalMonitor.LiveSupportedRules)}.";
                pnlUnsupportedWarning.Visibility = Visibility.Visible;
                btnArm.IsEnabled = false;
                btnArm.ToolTip = "This rule cannot be armed for live monitoring.";
            }
        }

        // ── Arm ────────────────────────────────────────────────────

        private void Arm_Click(object sender, RoutedEventArgs e)
        {
            // The candidate is looked up again at click time, using the key and overlay flag
            // stored by OnPresetChanged and the selected indicator name.
            string selectedIndicator = cmbIndicator.SelectedItem as string;
            // A blank stored key skips the search and yields the default tuple, whose null Preset
            // triggers the message below.
            var candidate = !string.IsNullOrWhiteSpace(_selectedPresetKey)
                ? _allCandidates.FirstOrDefault(c => c.PresetKey == _selectedPresetKey && c.IsOverlay == _selectedIsOverlay && c.IndicatorName == selectedIndicator)
                : default;
            if (candidate.Preset == null)
            {
                MessageBox.Show("Please select an indicator and preset.", "Validation",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var preset = candidate.Preset;

            if (string.IsNullOrWhiteSpace(txtSymbol.Text))
            {
                MessageBox.Show("Please enter a symbol.", "Validation",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Accepts only a positive integer, so "0", "-3" and "1.5" are all rejected.
            if (!int.TryParse(txtQuantity.Text, out int qty) || qty <= 0)
            {
                MessageBox.Show("Please enter a valid quantity (positive integer).", "Validation",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Build parameters
            var algoParams = ConvertFixedParams(preset.Fixed);
            // A tunable whose name also appears among the fixed values overwrites the fixed entry.
            foreach (var meta in preset.Tunables)
            {
                // Reached only when the box map has no entry for a tunable the preset lists.
                if (!_paramTextBoxes.TryGetValue(meta.Name, out var tb))
                {
                    MessageBox.Show($"Missing parameter field: {meta.Name}", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                if (!int.TryParse(tb.Text, out int val))
                {
                    MessageBox.Show($"Invalid value for {meta.Name}. Please enter an integer.", "Validation",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                algoParams[meta.Name] = val;
            }

            // Validate that the selected rule is actually supported for live monitoring.
            string ruleName = preset.RuleNames[0];
            // Creating the rule is a second check on top of the warning panel. A null result stops
            // arming before Config is set.
            var rule = SignalMonitor.CreateFreshRule(ruleName, _selectedIsOverlay);
            if (rule == null)
            {
                MessageBox.Show(
                    $"'{ruleName}' is a multi-series rule and is not supported for live monitoring yet.\n\n" +
                    $"Supported rules: {string.Join(", ", SignalMonitor.LiveSupportedRules)}.",
                    "Rule Not Supported",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Direction
            var dir = TradeDirection.Both;
            // If neither radio button is checked, Both is kept. For the order type below,
            // SelectedIndex 0 maps to Market and any other index, including -1 for no selection,
            // maps to Limit.
            if (rbLongOnly.IsChecked == true) dir = TradeDirection.Long;
            else if (rbShortOnly.IsChecked == true) dir = TradeDirection.Short;

            // Order type
            var orderType = cmbOrderType.SelectedIndex == 0 ? OrderType.Market : OrderType.Limit;

            // Contracts
            var buyContract     = ReadContractFromTab("Buy");
            // These tab names contain spaces, and ReadContractFromTab maps each one to its
            // space-free control prefix.
            var buyExitContract = ReadContractFromTab("Buy Exit");
            var sellContract    = ReadContractFromTab("Sell");
            var sellExitContract = ReadContractFromTab("Sell Exit");

            string mainPlot = "";
            string upperBandPlot = "";

            // Only TwoLineCross carries plot names. Other rules get empty strings, and a null plot
            // on the preset also becomes empty.
            if (ruleName == "TwoLineCross")
            {
                mainPlot = preset.MainPlot ?? "";
                upperBandPlot = preset.UpperBandPlot ?? "";
            }

            // Build config
            Config = new SignalConfig
            {
                ChartId = _chartId,
                IndicatorName = candidate.IndicatorName,
                MethodName = ruleName,
                Rule = rule,
                AlgoSetupParameters = algoParams,
                Symbol = txtSymbol.Text.Trim(),
                Quantity = qty,
                Direction = dir,
                OrderType = orderType,
                BuyContract = buyContract,
                BuyExitContract = buyExitContract,
                SellContract = sellContract,
                SellExitContract = sellExitContract,
                ApiToken = txtApiToken.Text.Trim(),
                IsOverlay = _selectedIsOverlay,
                PrimaryPlot = mainPlot,
                SecondaryPlot = upperBandPlot,
                ArmedAt = DateTime.Now
            };

            // Optionally save as an alert
            if (chkSaveAsAlert.IsChecked == true)
            {
                // A blank name falls back to indicator, rule and symbol plus "(Direct)", for
                // example "IndicatorA TwoLineCross SYM (Direct)".
                string alertName = txtAlertName.Text.Trim();
                if (string.IsNullOrEmpty(alertName))
                    alertName = $"{candidate.IndicatorName} {ruleName} {txtSymbol.Text.Trim()} (Direct)";

                // Parameters gets its own copy of algoParams, so later changes to the Config's
                // dictionary do not reach the saved alert.
                var alertDef = new AlertDefinition
                {
                    Name = alertName,
                    IndicatorName = candidate.IndicatorName,
                    MethodName = ruleName,
                    Parameters = new Dictionary<string, int>(algoParams),
                    Symbol = txtSymbol.Text.Trim(),
                    Quantity = qty,
                    Direction = dir,
                    OrderType = orderType,
                    BuyContract = buyContract.Clone(),
                    BuyExitContract = buyExitContract.Clone(),
                    SellContract = sellContract.Clone(),
                    SellExitContract = sellExitContract.Clone(),
                    ApiToken = txtApiToken.Text.Trim(),
                    LastKnownSQN = 0
                };

                // A new store instance is created for each save.
                var alertStore = new AlertDefinitionStore();
                alertStore.AddOrUpdate(alertDef);

                // Links the armed config to the alert saved just above.
                Config.SourceAlertId = alertDef.Id;
            }

            // Config is assigned only on this path, so callers should read it only after a true
            // dialog result.
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Config is left unset, because it is assigned only in Arm_Click.
            DialogResult = false;
            Close();
        }

        // ── Segment / Exchange event handlers ──────────────────────

        private void OnExchangeChanged(object sender, SelectionChangedEventArgs e)
        {
            // The IsLoaded guard skips selection changes raised while the XAML is still loading.
            // The constructor sets the initial visibility itself.
            if (sender is ComboBox cb && IsLoaded)
            {
                string prefix = GetPrefixFromControl(cb.Name, "Exchange");
                if (prefix != null) UpdateTabVisibility(prefix);
            }
        }

        private void OnSegmentChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox cb && IsLoaded)
            {
                string prefix = GetPrefixFromControl(cb.Name, "Segment");
                if (prefix != null) UpdateTabVisibility(prefix);
            }
        }

        private string GetPrefixFromControl(string controlName, string suffix)
        {
            // For example, "cmbBuyExitExchange" (18 characters) with suffix "Exchange" (8) gives
            // Substring(3, 7), which is "BuyExit". Names without the prefix and suffix return null
            // and are ignored.
            if (controlName.StartsWith("cmb") && controlName.EndsWith(suffix))
                return controlName.Substring(3, controlName.Length - 3 - suffix.Length);
            return null;
        }

        /// <summary>
        /// NFO shows the segment and derivative controls, and option controls appear only when the
        /// segment is also OPT. Missing selections fall back to NFO and OPT, which shows all of
        /// them. Any control that cannot be found is skipped.
        /// </summary>
        private void UpdateTabVisibility(string prefix)
        {
            var cbExchange = FindName("cmb" + prefix + "Exchange") as ComboBox;
            var lblSegment = FindName("lbl" + prefix + "Segment") as TextBlock;
            var cbSegment = FindName("cmb" + prefix + "Segment") as ComboBox;
            var pnlDerivative = FindName("pnl" + prefix + "Derivative") as StackPanel;
            var pnlOptions = FindName("pnl" + prefix + "Options") as StackPanel;

            if (cbExchange == null) return;

            string exchange = GetComboText(cbExchange, "NFO");
            bool isNfo = exchange == "NFO";

            // Toggle Segment visibility based on Exchange
            if (lblSegment != null) lblSegment.Visibility = isNfo ? Visibility.Visible : Visibility.Collapsed;
            if (cbSegment != null) cbSegment.Visibility = isNfo ? Visibility.Visible : Visibility.Collapsed;

            // Toggle derivative visibility based on Exchange
            if (pnlDerivative != null) pnlDerivative.Visibility = isNfo ? Visibility.Visible : Visibility.Collapsed;

            // Option type depends on Segment
            bool showOptions = false;
            // The options panel stays hidden for every exchange other than NFO, whatever the
            // segment combo holds.
            if (isNfo && cbSegment != null)
            {
                string segment = GetComboText(cbSegment, "OPT");
                showOptions = segment == "OPT";
            }

            if (pnlOptions != null) pnlOptions.Visibility = showOptions ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Fallbacks apply to empty selections: NFO, NEAR, WEEKLY and CE, with the option
        /// transaction defaulting to the tab's own name. An unknown tab name returns a default
        /// config.
        /// </summary>
        private SignalContractConfig ReadContractFromTab(string tabName)
        {
            // Map tab names to control names
            switch (tabName)
            {
                case "Buy":
                    return new SignalContractConfig
                    {
                        IsEnabled = chkBuyEnabled.IsChecked == true,
                        Exchange = GetComboText(cmbBuyExchange, "NFO"),
                        Segment = GetSegmentForTab("Buy"),
                        Contract = GetComboText(cmbBuyContract, "NEAR"),
                        Expiry = GetComboText(cmbBuyExpiry, "WEEKLY"),
                        OptionType = GetComboText(cmbBuyOptionType, "CE"),
                        OptionTransaction = GetComboText(cmbBuyOptTxn, "Buy"),
                        ATM = txtBuyATM.Text.Trim()
                    };
                case "Buy Exit":
                    return new SignalContractConfig
                    {
                        IsEnabled = chkBuyExitEnabled.IsChecked == true,
                        Exchange = GetComboText(cmbBuyExitExchange, "NFO"),
                        Segment = GetSegmentForTab("BuyExit"),
                        Contract = GetComboText(cmbBuyExitContract, "NEAR"),
                        Expiry = GetComboText(cmbBuyExitExpiry, "WEEKLY"),
                        OptionType = GetComboText(cmbBuyExitOptionType, "CE"),
                        OptionTransaction = GetComboText(cmbBuyExitOptTxn, "Buy Exit"),
                        ATM = txtBuyExitATM.Text.Trim()
                    };
                case "Sell":
                    return new SignalContractConfig
                    {
                        IsEnabled = chkSellEnabled.IsChecked == true,
                        Exchange = GetComboText(cmbSellExchange, "NFO"),
                        Segment = GetSegmentForTab("Sell"),
                        Contract = GetComboText(cmbSellContract, "NEAR"),
                        Expiry = GetComboText(cmbSellExpiry, "WEEKLY"),
                        OptionType = GetComboText(cmbSellOptionType, "CE"),
                        OptionTransaction = GetComboText(cmbSellOptTxn, "Sell"),
                        ATM = txtSellATM.Text.Trim()
                    };
                case "Sell Exit":
                    return new SignalContractConfig
                    {
                        IsEnabled = chkSellExitEnabled.IsChecked == true,
                        Exchange = GetComboText(cmbSellExitExchange, "NFO"),
                        Segment = GetSegmentForTab("SellExit"),
                        Contract = GetComboText(cmbSellExitContract, "NEAR"),
                        Expiry = GetComboText(cmbSellExitExpiry, "WEEKLY"),
                        OptionType = GetComboText(cmbSellExitOptionType, "CE"),
                        OptionTransaction = GetComboText(cmbSellExitOptTxn, "Sell Exit"),
                        ATM = txtSellExitATM.Text.Trim()
                    };
                default:
                    return new SignalContractConfig();
            }
        }

        /// <summary>
        /// NSE always forces "EQ". Any other exchange returns the segment combo's text, or "OPT" if
        /// it has none, even when UpdateTabVisibility has hidden that combo.
        /// </summary>
        private string GetSegmentForTab(string prefix)
        {
            var cbExchange = FindName("cmb" + prefix + "Exchange") as ComboBox;
            string exchange = cbExchange != null ? GetComboText(cbExchange, "NFO") : "NFO";
            
            if (exchange == "NSE") return "EQ";

            var cbSegment = FindName("cmb" + prefix + "Segment") as ComboBox;
            if (cbSegment == null) return "OPT";
            
            return GetComboText(cbSegment, "OPT");
        }

        private static string GetComboText(ComboBox combo, string fallback)
        {
            // Only ComboBoxItem selections are read. A plain string item, no selection or null
            // content all return the fallback.
            if (combo.SelectedItem is ComboBoxItem item)
                return item.Content?.ToString() ?? fallback;
            return fallback;
        }
    }
}
