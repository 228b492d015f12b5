/*
 * Builds, in code, a modal WPF dialog where the user picks one AlgoSetup-capable indicator or
 * overlay already on the chart, one of its signal-method presets and a set of trade options. When
 * Run Simulation succeeds, it returns these choices through public properties. Choosing an
 * indicator repopulates the method list, and choosing a method refreshes the preview of the
 * chart's current tunable inputs, so selection changes cascade through chained SelectionChanged
 * handlers. Saved profiles come from AlgoSetupProfileStore: loading one writes every field while
 * _isLoadingProfile suppresses change tracking, and any later edit marks the active profile as
 * modified. BuildOptions turns the text fields into an AlgoSetupOptions and rejects an inverted
 * intraday session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BrivaNex.AlgoSetup.Models;
using BrivaNex.AlgoSetup.Services;
using BrivaNex.Models;

namespace BrivaNex.AlgoSetup.Views
{
    /// <summary>
    /// Simulate dialog — single method, single set of params, no grid search.
    /// Uses SignalMethodPreset from IndicatorDefinition.
    /// Sets DialogResult=true when "Run" is clicked.
    /// </summary>
    public class SimulateDialog : Window
    {
        // Looks up a themed brush, falling back to the primary text brush or gray.
        private static Brush Themed(string key)
        {
            // When there is no current Application, both lookups give null, so the result is
            // Brushes.Gray.
            var brush = Application.Current?.TryFindResource(key) as Brush;
            if (brush != null) return brush;
            return Application.Current?.TryFindResource("PrimaryTextBrush") as Brush ?? Brushes.Gray;
        }

        // ── UI Controls ──
        private readonly ComboBox _cboIndicator;
        /// <summary>
        /// Holds ComboBoxItems whose Tag is the SignalMethodPreset, or a single placeholder string
        /// when the indicator has no presets.
        /// </summary>
        private readonly ComboBox _cboMethod;
        /// <summary>
        /// Read-only preview of the chart's present values for the selected preset's tunable
        /// inputs; UpdateCurrentParamsDisplay refreshes it.
        /// </summary>
        private readonly TextBlock _lblCurrentParams;

        // Direction
        private readonly RadioButton _rbBoth, _rbLong, _rbShort;

        // Time-window
        private readonly CheckBox _chkIntraday;
        /// <summary>
        /// Only enabled while Intraday Only is checked, and its value reaches the options only in
        /// that case.
        /// </summary>
        private readonly CheckBox _chkReenter;
        /// <summary>
        /// Session times are typed as hh:mm text and parsed in BuildOptions; they start disabled to
        /// match the unchecked Intraday box.
        /// </summary>
        private readonly TextBox _txtSessionStart, _txtSessionEnd;

        // Thresholds
        private readonly TextBox _txtMaxProfit, _txtMaxLoss;

        // SL/TP
        private readonly TextBox _txtStopLoss, _txtTakeProfit;

        // Profile
        private readonly ComboBox _cboProfile;
        /// <summary>
        /// Shows the active profile name, with "(modified)" once an edit follows a load or save; it
        /// is empty when no profile is active.
        /// </summary>
        private readonly TextBlock _lblProfileName;

        // Actions
        private readonly Button _btnRun;
        /// <summary>
        /// May be null; then no indicators are listed, Run stays disabled and the heading reads "No
        /// Chart". Every other use of it happens only after an indicator was found, which requires
        /// a chart.
        /// </summary>
        private readonly ChartWindow _chart;

        // ── Results ──
        public string SelectedIndicator { get; private set; }
        /// <summary>
        /// These results are set together by BtnRun_Click just before DialogResult becomes true,
        /// and stay null if the dialog is cancelled.
        /// </summary>
        public string SelectedPresetKey { get; private set; }
        public BrivaNex.AlgoSetup.Models.AlgoSetupOptions SelectedOptions { get; private set; }

        // ── State ──
        private SignalMethodPreset _currentPreset;
        /// <summary>
        /// Name of the profile last loaded or saved; null means no profile is active, which also
        /// switches off modified tracking.
        /// </summary>
        private string _activeProfileName;
        /// <summary>
        /// Set by the first edit after a load or save, so the label is rewritten once rather than
        /// on every keystroke.
        /// </summary>
        private bool _profileModified;
        /// <summary>
        /// True only while LoadProfileIntoDialog writes the fields, so the change events it
        /// triggers neither mark the profile modified nor abandon it.
        /// </summary>
        private bool _isLoadingProfile;
        /// <summary>
        /// Load is called afresh both for the dropdown and for the duplicate-name check when
        /// saving.
        /// </summary>
        private readonly AlgoSetupProfileStore _store = new AlgoSetupProfileStore();

        // Retained copy of IndicatorDefinition info per selected (visible) indicator
        private class IndicatorInfo
        {
            /// <summary>
            /// Name as applied on the chart; it is also the key for GetCurrentUserInputs and the
            /// value stored in profiles.
            /// </summary>
            public string Name { get; set; }
            public IndicatorFinalObject Definition { get; set; }
            public override string ToString() => Name;
        }

        /// <summary>
        /// Kept in the same order as the indicator combo's items, so the combo's SelectedIndex
        /// indexes straight into this list in GetSelectedIndicatorInfo.
        /// </summary>
        private List<IndicatorInfo> _indicators = new List<IndicatorInfo>();

        /// <summary>
        /// The SelectionChanged handlers are wired before any items exist, so the first automatic
        /// selection during data loading already fills the method list and the preview.
        /// </summary>
        public SimulateDialog(ChartWindow chart)
        {
            _chart = chart;
            Title = "AlgoSetup — Simulate";
            Width = 520;
            MinHeight = 420;
            // Width is fixed and resizing is off; only the height follows the content.
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // Cap height at ~650px (~85% of typical 768px screen) and scroll when content is taller
            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 650 };
            var panel = new StackPanel { Margin = new Thickness(20, 15, 20, 15) };

            // ── Chart info ──
            panel.Children.Add(new TextBlock
            {
                Text = $"Chart: {chart?.Title ?? "No Chart"}",
                FontSize = 12,
                Foreground = Themed("MutedTextBrush"),
                Margin = new Thickness(0, 0, 0, 10)
            });

            // ── Indicator selection ──
            panel.Children.Add(MakeLabel("Indicator"));
            _cboIndicator = new ComboBox { Margin = new Thickness(0, 0, 0, 10) };
            _cboIndicator.SelectionChanged += CboIndicator_SelectionChanged;
            panel.Children.Add(_cboIndicator);

            // ── Method selection ──
            panel.Children.Add(MakeLabel("Signal Method"));
            _cboMethod = new ComboBox { Margin = new Thickness(0, 0, 0, 10) };
            _cboMethod.SelectionChanged += CboMethod_SelectionChanged;
            panel.Children.Add(_cboMethod);

            var lblCurrent = MakeLabel("Current Parameters (from chart):");
            panel.Children.Add(lblCurrent);

            _lblCurrentParams = new TextBlock
            {
                Text = "",
                FontSize = 12,
                FontStyle = FontStyles.Italic,
                Foreground = Themed("PrimaryTextBrush"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10)
            };
            panel.Children.Add(_lblCurrentParams);

            // ── Direction ──
            panel.Children.Add(MakeLabel("Direction"));
            var rbPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            _rbBoth = new RadioButton { Content = "Both", IsChecked = true, Margin = new Thickness(0, 0, 20, 0), VerticalContentAlignment = VerticalAlignment.Center };
            _rbLong = new RadioButton { Content = "Long Only", Margin = new Thickness(0, 0, 20, 0), VerticalContentAlignment = VerticalAlignment.Center };
            _rbShort = new RadioButton { Content = "Short Only", VerticalContentAlignment = VerticalAlignment.Center };
            // Checked fires only on the button that becomes selected, so one direction change
            // marks the profile modified once.
            _rbBoth.Checked += (s, ev) => MarkProfileModified();
            _rbLong.Checked += (s, ev) => MarkProfileModified();
            _rbShort.Checked += (s, ev) => MarkProfileModified();
            rbPanel.Children.Add(_rbBoth);
            rbPanel.Children.Add(_rbLong);
            rbPanel.Children.Add(_rbShort);
            panel.Children.Add(rbPanel);

            panel.Children.Add(new Separator { Margin = new Thickness(0, 5, 0, 5) });

            // ── Time Window + Option Params + ProSim-macro (consolidated) ──
            panel.Children.Add(MakeLabel("Options"));
            _chkIntraday = new CheckBox { Content = "Intraday Only", Margin = new Thickness(0, 0, 0, 4), FontSize = 12 };
            panel.Children.Add(_chkIntraday);
            var sessPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(20, 0, 0, 4) };
            sessPanel.Children.Add(new TextBlock { Text = "Start:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0), FontSize = 12 });
            _txtSessionStart = new TextBox { Text = "09:15", Width = 55, IsEnabled = false, VerticalContentAlignment = VerticalAlignment.Center };
            sessPanel.Children.Add(_txtSessionStart);
            sessPanel.Children.Add(new TextBlock { Text = "End:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(15, 0, 5, 0), FontSize = 12 });
            _txtSessionEnd = new TextBox { Text = "15:20", Width = 55, IsEnabled = false, VerticalContentAlignment = VerticalAlignment.Center };
            sessPanel.Children.Add(_txtSessionEnd);
            panel.Children.Add(sessPanel);

            _chkReenter = new CheckBox { Content = "Re-enter carry-over signals", IsChecked = true, IsEnabled = false, Margin = new Thickness(20, 0, 0, 8), FontSize = 11 };
            panel.Children.Add(_chkReenter);

            // Checking Intraday enables the session and re-enter controls; unchecking disables
            // them but keeps their text, which BuildOptions then ignores.
            _chkIntraday.Checked += (s, ev) => { _txtSessionStart.IsEnabled = true; _txtSessionEnd.IsEnabled = true; _chkReenter.IsEnabled = true; MarkProfileModified(); };
            _chkIntraday.Unchecked += (s, ev) => { _txtSessionStart.IsEnabled = false; _txtSessionEnd.IsEnabled = false; _chkReenter.IsEnabled = false; MarkProfileModified(); };

            // Stop Loss / Take Profit
            var slPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
            slPanel.Children.Add(new TextBlock { Text = "Stop Loss:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0), FontSize = 12 });
            // SL/TP accept decimals here, but a saved profile keeps only their whole part (see
            // BtnSaveProfile_Click).
            _txtStopLoss = new TextBox { Width = 60, VerticalContentAlignment = VerticalAlignment.Center };
            slPanel.Children.Add(_txtStopLoss);
            slPanel.Children.Add(new TextBlock { Text = "Take Profit:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(15, 0, 5, 0), FontSize = 12 });
            _txtTakeProfit = new TextBox { Width = 60, VerticalContentAlignment = VerticalAlignment.Center };
            slPanel.Children.Add(_txtTakeProfit);
            panel.Children.Add(slPanel);

            // Max Profit / Max Loss
            var maxPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
            maxPanel.Children.Add(new TextBlock { Text = "Max Profit:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0), FontSize = 12 });
            _txtMaxProfit = new TextBox { Width = 60, VerticalContentAlignment = VerticalAlignment.Center };
            maxPanel.Children.Add(_txtMaxProfit);
            maxPanel.Children.Add(new TextBlock { Text = "Max Loss:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(15, 0, 5, 0), FontSize = 12 });
            _txtMaxLoss = new TextBox { Width = 60, VerticalContentAlignment = VerticalAlignment.Center };
            maxPanel.Children.Add(_txtMaxLoss);
            panel.Children.Add(maxPanel);

            panel.Children.Add(new TextBlock
            {
                Text = "Leave blank for no limit. Points distance from entry for SL/TP.",
                FontSize = 10, Foreground = Themed("MutedTextBrush"), Margin = new Thickness(0, 2, 0, 8)
            });

            // Hook up change tracking for manual edits
            _txtStopLoss.TextChanged += (s, ev) => MarkProfileModified();
            _txtTakeProfit.TextChanged += (s, ev) => MarkProfileModified();
            _txtMaxProfit.TextChanged += (s, ev) => MarkProfileModified();
            _txtMaxLoss.TextChanged += (s, ev) => MarkProfileModified();
            _txtSessionStart.TextChanged += (s, ev) => MarkProfileModified();
            _txtSessionEnd.TextChanged += (s, ev) => MarkProfileModified();
            _chkReenter.Checked += (s, ev) => MarkProfileModified();
            _chkReenter.Unchecked += (s, ev) => MarkProfileModified();

            panel.Children.Add(new Separator { Margin = new Thickness(0, 5, 0, 5) });

            // ── Profile ──
            panel.Children.Add(MakeLabel("Profile"));
            _lblProfileName = new TextBlock
            {
                Text = "",
                FontSize = 11,
                FontStyle = FontStyles.Italic,
                Foreground = Themed("SecondaryTextBrush"),
                Margin = new Thickness(0, 0, 0, 4)
            };
            panel.Children.Add(_lblProfileName);
            var profilePanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            _cboProfile = new ComboBox { Width = 220, Margin = new Thickness(0, 0, 10, 0) };
            // Selecting a saved profile applies it at once; the "(none)" entry applies nothing.
            _cboProfile.SelectionChanged += CboProfile_SelectionChanged;
            profilePanel.Children.Add(_cboProfile);
            var btnSave = new Button { Content = "Save", Width = 70, Margin = new Thickness(0, 0, 5, 0) };
            btnSave.Click += BtnSaveProfile_Click;
            profilePanel.Children.Add(btnSave);
            var btnClear = new Button { Content = "Clear", Width = 70 };
            btnClear.Click += BtnClear_Click;
            profilePanel.Children.Add(btnClear);
            panel.Children.Add(profilePanel);

            panel.Children.Add(new Separator { Margin = new Thickness(0, 5, 0, 10) });

            // ── Action buttons ──
            var btnPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            // IsDefault makes Enter trigger Run. The button is disabled whenever no usable
            // indicator or preset is selected.
            _btnRun = new Button
            {
                Content = "Run Simulation",
                Width = 130,
                Height = 30,
                IsDefault = true,
                Margin = new Thickness(0, 0, 10, 0),
                Background = Themed("AccentBrush"),
                Foreground = Themed("AccentForegroundBrush"),
                FontWeight = FontWeights.SemiBold,
            };
            _btnRun.Click += BtnRun_Click;
            // IsCancel lets Escape close the dialog without DialogResult becoming true, so the
            // Selected results stay null.
            var btnCancel = new Button { Content = "Cancel", Width = 80, Height = 30, IsCancel = true };
            btnPanel.Children.Add(_btnRun);
            btnPanel.Children.Add(btnCancel);
            panel.Children.Add(btnPanel);

            scroll.Content = panel;
            Content = scroll;

            // Initial data load
            PopulateIndicators();
            RefreshProfileDropdown();
        }

        // ── Indicator / Method population ──

        private void PopulateIndicators()
        {
            // Both lists are cleared together to keep their indexes aligned.
            _indicators.Clear();
            _cboIndicator.Items.Clear();

            if (_chart == null)
                return;

            // Walk all currently-applied indicators on the chart
            foreach (var indName in _chart.AppliedIndicators)
            {
                // Only indicators whose definition exists and that support AlgoSetup are listed;
                // other indicators on the chart are skipped without notice.
                var def = IndicatorDefinitions.GetIndicator(indName);
                if (def != null && def.SupportsAlgoSetup)
                    _indicators.Add(new IndicatorInfo { Name = indName, Definition = def });
            }

            // Also walk all applied overlays
            if (_chart.appliedOverlays != null)
            {
                foreach (var ov in _chart.appliedOverlays)
                {
                    // Overlays are looked up by OverlayName in the overlay definitions and
                    // appended after the indicators in the same list.
                    var def = IndicatorDefinitions.GetOverlay(ov.OverlayName);
                    if (def != null && def.SupportsAlgoSetup)
                        _indicators.Add(new IndicatorInfo { Name = ov.OverlayName, Definition = def });
                }
            }

            if (_indicators.Count == 0)
            {
                // The placeholder is a plain string. GetSelectedIndicatorInfo returns null for it
                // because _indicators is empty, so the method list stays empty and Run is
                // disabled.
                _cboIndicator.Items.Add("(no AlgoSetup indicators on chart)");
                _cboIndicator.SelectedIndex = 0;
                _cboIndicator.IsEnabled = false;
                _btnRun.IsEnabled = false;
                return;
            }

            foreach (var info in _indicators)
                _cboIndicator.Items.Add(info.Name);

            // Selecting index 0 fires CboIndicator_SelectionChanged, which fills the methods and
            // the preview for the first indicator.
            _cboIndicator.SelectedIndex = 0;
        }

        private void CboIndicator_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A manual indicator switch drops the active profile, as it no longer describes the
            // selection; during a profile load AbandonProfile does nothing.
            AbandonProfile();
            // Methods are rebuilt before the preview so the preview reads the new indicator's
            // preset, not the previous one.
            PopulateMethods();
            UpdateCurrentParamsDisplay();
        }

        private void PopulateMethods()
        {
            // _currentPreset is reset first so that, if the new indicator has no presets, none
            // from the previous indicator survives.
            _cboMethod.Items.Clear();
            _currentPreset = null;

            var info = GetSelectedIndicatorInfo();
            if (info == null)
                return;

            var presets = info.Definition.SignalMethodPresets;
            if (presets == null || presets.Count == 0)
            {
                // The placeholder is a plain string, so CboMethod_SelectionChanged finds no Tag,
                // leaves _currentPreset null and disables Run.
                _cboMethod.Items.Add("(no methods)");
                _cboMethod.SelectedIndex = 0;
                _cboMethod.IsEnabled = false;
                return;
            }

            _cboMethod.IsEnabled = true;
            foreach (var preset in presets)
            {
                // Item text is the style hint plus the first rule name; for example, StyleHint
                // "Crossover" with RuleNames ["FastSlow"] gives "Crossover (FastSlow)". Null or
                // empty RuleNames shows "?".
                var itemText = preset.StyleHint + " (" + (preset.RuleNames?.FirstOrDefault() ?? "?") + ")";
                var cboItem = new ComboBoxItem { Content = itemText, Tag = preset };
                _cboMethod.Items.Add(cboItem);
            }

            // Selecting the first preset triggers CboMethod_SelectionChanged, which sets
            // _currentPreset and re-enables Run.
            _cboMethod.SelectedIndex = 0;
        }

        private void CboMethod_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var item = _cboMethod.SelectedItem as ComboBoxItem;
            // Only ComboBoxItems carry a preset in Tag; a placeholder string or an empty selection
            // yields null.
            _currentPreset = (item?.Tag as SignalMethodPreset);
            // Run needs both a preset and at least one real indicator.
            _btnRun.IsEnabled = (_currentPreset != null) && (_indicators.Count > 0);
            UpdateCurrentParamsDisplay();
        }

        // ── Current param display ──

        private void UpdateCurrentParamsDisplay()
        {
            if (_currentPreset == null || _chart == null)
            {
                _lblCurrentParams.Text = "(select indicator and method)";
                return;
            }

            var info = GetSelectedIndicatorInfo();
            if (info == null)
            {
                _lblCurrentParams.Text = "(no indicator selected)";
                return;
            }

            var preset = _currentPreset;
            // Gives name/value pairs for the selected indicator's inputs on the chart; only those
            // named as tunables in the preset are shown.
            var currentParams = AlgoSetupRunner.GetCurrentUserInputs(_chart, info.Name);
            // A preset without Tunables gives an empty set, so the text ends up as "(no tunable
            // parameters)".
            var tunableNames = preset.Tunables?.Select(t => t.Name).ToHashSet() ?? new HashSet<string>();

            // Show only tunable parameter values in comma-separated text
            var text = string.Join(",  ", currentParams
                .Where(kv => tunableNames.Contains(kv.Key))
                .Select(kv => $"{kv.Key} = {kv.Value}"));

            // For example, inputs Period=14 and Source=Close with tunable Period show "Period =
            // 14"; several tunables are joined by a comma and two spaces.
            _lblCurrentParams.Text = string.IsNullOrEmpty(text) ? "(no tunable parameters)" : text;
        }

        // ── Actions ──

        private void BtnRun_Click(object sender, RoutedEventArgs e)
        {
            // BuildOptions returns null after showing its own warning, and the dialog then stays
            // open for correction.
            var options = BuildOptions();
            if (options == null) return;

            SelectedOptions = options;
            SelectedIndicator = GetSelectedIndicatorInfo()?.Name;
            SelectedPresetKey = _currentPreset?.PresetKey;
            // Setting DialogResult closes the modal dialog and makes ShowDialog return true.
            DialogResult = true;
        }

        private BrivaNex.AlgoSetup.Models.AlgoSetupOptions BuildOptions()
        {
            // Any option not assigned below keeps the default AlgoSetupOptions gives it.
            var options = new BrivaNex.AlgoSetup.Models.AlgoSetupOptions();

            // Direction
            if (_rbLong.IsChecked == true)
                options.Direction = TradeDirectionFilter.LongOnly;
            else if (_rbShort.IsChecked == true)
                options.Direction = TradeDirectionFilter.ShortOnly;
            else
                options.Direction = TradeDirectionFilter.Both;

            // Time window
            options.IntradayOnly = _chkIntraday.IsChecked == true;
            if (options.IntradayOnly)
            {
                // Text must match the hh:mm pattern; text that fails to parse leaves the option's
                // default start or end in place rather than raising an error.
                if (TimeSpan.TryParseExact(_txtSessionStart.Text.Trim(), "hh\\:mm", null, out var ss))
                    options.SessionStart = ss;
                if (TimeSpan.TryParseExact(_txtSessionEnd.Text.Trim(), "hh\\:mm", null, out var se))
                    options.SessionEnd = se;

                // Equal or inverted times are rejected, for example start 15:20 with end 09:15, so
                // a session cannot span midnight.
                if (options.SessionStart >= options.SessionEnd)
                {
                    MessageBox.Show("Session Start must be before Session End.",
                        "Invalid Session Times", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return null;
                }

                // Re-entry is recorded only for intraday runs; otherwise the default stays.
                options.ReenterCarryOver = _chkReenter.IsChecked == true;
            }

            // Thresholds
            if (double.TryParse(_txtMaxProfit.Text.Trim(), out var mp) && mp > 0)
                options.MaxProfit = mp;
            // Each threshold is set only when it parses, using the current culture, as a number
            // greater than zero. Blank, non-numeric, zero or negative text means no limit.
            if (double.TryParse(_txtMaxLoss.Text.Trim(), out var ml) && ml > 0)
                options.MaxLoss = ml;
            if (double.TryParse(_txtStopLoss.Text.Trim(), out var sl) && sl > 0)
                options.StopLossPoints = sl;
            if (double.TryParse(_txtTakeProfit.Text.Trim(), out var tp) && tp > 0)
                options.TakeProfitPoints = tp;

            return options;
        }

        // ── Profile management ──

        /// <summary>
        /// Load all saved profiles into the dropdown, sorted by LastUsed descending.
        /// </summary>
        private void RefreshProfileDropdown()
        {
            // The "(none)" entry with a null Tag sits at index 0, which lets the selection handler
            // tell it apart from real profiles.
            _cboProfile.Items.Clear();
            _cboProfile.Items.Add(new ComboBoxItem { Content = "(none)", Tag = null });

            var profiles = _store.Load().OrderByDescending(p => p.LastUsed);
            foreach (var p in profiles)
            {
                // Each entry shows "Name  (Indicator)" and keeps the profile object in Tag for
                // loading.
                _cboProfile.Items.Add(new ComboBoxItem
                {
                    Content = p.Name + "  (" + p.IndicatorName + ")",
                    Tag = p
                });
            }

            // Selecting "(none)" fires CboProfile_SelectionChanged, which ignores it, so a refresh
            // never reapplies a profile.
            _cboProfile.SelectedIndex = 0;
        }

        private void CboProfile_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var item = _cboProfile.SelectedItem as ComboBoxItem;
            // Reselecting "(none)" does not reset the fields; the Clear button does that.
            if (item?.Tag is AlgoSetupProfile profile)
                LoadProfileIntoDialog(profile);
        }

        /// <summary>
        /// Populates all dialog fields from a saved profile.
        /// Sets _isLoadingProfile = true to suppress the "modified" indicator.
        /// </summary>
        private void LoadProfileIntoDialog(AlgoSetupProfile profile)
        {
            // The flag stays set across all the writes below, because each write fires change
            // handlers. The indicator change in particular would otherwise call AbandonProfile and
            // wipe the name assigned just below.
            _isLoadingProfile = true;
            _activeProfileName = profile.Name;
            _profileModified = false;
            UpdateProfileLabel();

            // Indicator
            for (int i = 0; i < _cboIndicator.Items.Count; i++)
            {
                // Indicator items are plain strings matched case-insensitively. If the saved
                // indicator is not on the chart, the current selection is kept.
                if (_cboIndicator.Items[i] is string txt &&
                    string.Equals(txt, profile.IndicatorName, StringComparison.OrdinalIgnoreCase))
                {
                    // This fires CboIndicator_SelectionChanged, which rebuilds the method list, so
                    // the method search below runs against the restored indicator's presets.
                    _cboIndicator.SelectedIndex = i;
                    break;
                }
            }

            // Methods
            for (int i = 0; i < _cboMethod.Items.Count; i++)
            {
                // A preset key not found in the list leaves the current method selected.
                if (_cboMethod.Items[i] is ComboBoxItem cboItem && cboItem.Tag is SignalMethodPreset p &&
                    string.Equals(p.PresetKey, profile.PresetKey, StringComparison.OrdinalIgnoreCase))
                {
                    _cboMethod.SelectedIndex = i;
                    break;
                }
            }

            // Direction
            _rbBoth.IsChecked = profile.Direction == "Both";
            // Direction is stored as text. A value matching none of the three strings leaves no
            // button checked, and BuildOptions then falls back to Both.
            _rbLong.IsChecked = profile.Direction == "LongOnly";
            _rbShort.IsChecked = profile.Direction == "ShortOnly";

            // SL/TP
            _txtStopLoss.Text = profile.StopLossPoints > 0 ? profile.StopLossPoints.ToString() : "";
            // Zero or negative stop-loss and take-profit values load as blank, meaning no limit.
            _txtTakeProfit.Text = profile.TakeProfitPoints > 0 ? profile.TakeProfitPoints.ToString() : "";

            // Thresholds
            _txtMaxProfit.Text = profile.MaxProfit.HasValue ? profile.MaxProfit.Value.ToString() : "";
            // A missing MaxProfit or MaxLoss also loads as blank.
            _txtMaxLoss.Text = profile.MaxLoss.HasValue ? profile.MaxLoss.Value.ToString() : "";

            // Time-window
            _chkIntraday.IsChecked = profile.IntradayOnly;
            // Missing session strings fall back to the same 09:15 and 15:20 defaults used by the
            // constructor and Clear. Setting IntradayOnly above fires Checked or Unchecked, so the
            // session controls' enabled state follows the profile.
            _txtSessionStart.Text = profile.SessionStart ?? "09:15";
            _txtSessionEnd.Text = profile.SessionEnd ?? "15:20";
            _chkReenter.IsChecked = profile.ReenterCarryOver;

            // Cleared only after the last write, so edits the user makes from here on mark the
            // profile modified.
            _isLoadingProfile = false;
        }

        private void BtnSaveProfile_Click(object sender, RoutedEventArgs e)
        {
            // Saving needs both a real indicator and a preset, and the placeholders supply
            // neither.
            var info = GetSelectedIndicatorInfo();
            if (info == null || _currentPreset == null)
            {
                MessageBox.Show("Select an indicator and method first.",
                    "Save Profile", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Suggested name; for example, indicator "RSI" with StyleHint "Crossover" gives "RSI
            // Crossover".
            string defaultName = $"{info.Name} {_currentPreset.StyleHint}";

            // A small modal name prompt, built in code and owned by this dialog.
            var nameDialog = new Window
            {
                Title = "Save Profile",
                Width = 350,
                Height = 150,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize,
            };

            var nameStack = new StackPanel { Margin = new Thickness(15) };
            nameStack.Children.Add(new TextBlock { Text = "Profile Name:", Margin = new Thickness(0, 0, 0, 5) });
            var nameTextBox = new TextBox { Text = defaultName };
            nameStack.Children.Add(nameTextBox);
            var okBtn = new Button { Content = "Save", Width = 80, Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true };
            // Only the Save button returns true; closing the prompt any other way makes ShowDialog
            // return false and aborts the save.
            okBtn.Click += (s, ev) => { nameDialog.DialogResult = true; };
            nameStack.Children.Add(okBtn);
            nameDialog.Content = nameStack;

            // The suggestion is preselected so typing replaces it.
            nameTextBox.SelectAll();
            nameTextBox.Focus();

            if (nameDialog.ShowDialog() != true)
                return;

            string profileName = nameTextBox.Text.Trim();
            // A blank name aborts without a message.
            if (string.IsNullOrEmpty(profileName))
                return;

            // Check for existing profile with same name
            var existing = _store.Load()
                .FirstOrDefault(p => string.Equals(p.Name, profileName, StringComparison.OrdinalIgnoreCase));

            // Names match case-insensitively, so saving "rsi crossover" over "RSI Crossover"
            // reuses that profile object and keeps any fields not assigned below.
            var profile = existing ?? new AlgoSetupProfile();
            profile.Name = profileName;
            profile.IndicatorName = info.Name;
            profile.PresetKey = _currentPreset.PresetKey;
            profile.MethodName = _currentPreset.RuleNames?.FirstOrDefault() ?? "";
            profile.Direction = _rbLong.IsChecked == true ? "LongOnly" :
                                _rbShort.IsChecked == true ? "ShortOnly" : "Both";
            // The new LastUsed moves this profile to the top of the dropdown's ordering.
            profile.LastUsed = DateTime.Now;

            // Never save option ranges — clear out the field entirely
            profile.Ranges = new List<ProfileParamRange>();

            // Stop loss and take profit are stored as whole points by truncation, for example 12.7
            // becomes 12. Blank or non-numeric text stores 0, which loads back as blank.
            profile.StopLossPoints = double.TryParse(_txtStopLoss.Text, out double sl) ? (int)sl : 0;
            profile.TakeProfitPoints = double.TryParse(_txtTakeProfit.Text, out double tp) ? (int)tp : 0;
            // MaxProfit and MaxLoss keep decimals and store null unless the value is above zero.
            profile.MaxProfit = (double.TryParse(_txtMaxProfit.Text, out double mp) && mp > 0) ? mp : (double?)null;
            profile.MaxLoss = (double.TryParse(_txtMaxLoss.Text, out double ml) && ml > 0) ? ml : (double?)null;

            // ---- Time-window + ProSim-macro knobs (consolidated) ----
            profile.IntradayOnly = _chkIntraday.IsChecked == true;
            // Session text is stored as typed, without the hh:mm parsing BuildOptions applies, and
            // even when Intraday is off.
            profile.SessionStart = _txtSessionStart.Text;
            profile.SessionEnd = _txtSessionEnd.Text;
            profile.ReenterCarryOver = _chkReenter.IsChecked == true;

            // FixedParams: indicator inputs other than the tunables, so we can replicate
            // the chart "Run Profile" state later.
            var currentInputs = AlgoSetupRunner.GetCurrentUserInputs(_chart, info.Name);
            // Every input not listed among the preset's tunables goes into FixedParams as an
            // Int32. Convert.ToInt32 rounds a double (2.6 becomes 3), and any value it cannot
            // convert, such as non-numeric text, is stored as 0.
            profile.FixedParams = currentInputs
                .Where(kv => _currentPreset?.Tunables?.Any(t => t.Name == kv.Key) != true)
                .ToDictionary(kv => kv.Key, kv => {
                    try { return Convert.ToInt32(kv.Value); } catch { return 0; }
                });

            if (existing != null)
            {
                // The overwrite prompt comes after the profile is filled in; answering No returns
                // before AddOrUpdate, so nothing is written to the store.
                var res = MessageBox.Show(
                    $"Profile '{profileName}' already exists. Overwrite?",
                    "Overwrite Profile", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (res != MessageBoxResult.Yes)
                    return;
            }

            // After writing, the dropdown is rebuilt and returns to "(none)", yet the saved
            // profile becomes the active, unmodified one shown in the label.
            _store.AddOrUpdate(profile);
            RefreshProfileDropdown();
            _activeProfileName = profileName;
            _profileModified = false;
            UpdateProfileLabel();
        }

        /// <summary>
        /// Clears the profile dropdown back to "(none)" and resets all fields
        /// to defaults.
        /// </summary>
        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            // The active name is cleared first so the field resets below do not flag a profile as
            // modified.
            _activeProfileName = null;
            _profileModified = false;
            UpdateProfileLabel();
            // Index 0 is "(none)", whose selection loads nothing.
            _cboProfile.SelectedIndex = 0;

            // Reset to defaults
            _rbBoth.IsChecked = true;
            // Unchecking Intraday also disables the session and re-enter controls. The indicator
            // and method selections are left as they are.
            _chkIntraday.IsChecked = false;
            _txtSessionStart.Text = "09:15";
            _txtSessionEnd.Text = "15:20";
            _chkReenter.IsChecked = true;
            _txtStopLoss.Text = "";
            _txtTakeProfit.Text = "";
            _txtMaxProfit.Text = "";
            _txtMaxLoss.Text = "";
        }

        // ── Helpers ──

        private IndicatorInfo GetSelectedIndicatorInfo()
        {
            // Covers both no selection (-1) and the placeholder item that exists when _indicators
            // is empty.
            if (_cboIndicator.SelectedIndex < 0 || _cboIndicator.SelectedIndex >= _indicators.Count)
                return null;
            return _indicators[_cboIndicator.SelectedIndex];
        }

        private void UpdateProfileLabel()
        {
            if (string.IsNullOrEmpty(_activeProfileName))
            {
                _lblProfileName.Text = "";
                return;
            }
            _lblProfileName.Text = _profileModified
                ? $"Profile: {_activeProfileName} (modified)"
                : $"Profile: {_activeProfileName}";
        }

        private void MarkProfileModified()
        {
            // Ignored while loading and when no profile is active, so only user edits to a loaded
            // or saved profile count.
            if (_isLoadingProfile || string.IsNullOrEmpty(_activeProfileName))
                return;
            // The label is rewritten only on the first change.
            if (!_profileModified)
            {
                _profileModified = true;
                UpdateProfileLabel();
            }
        }

        private void AbandonProfile()
        {
            // Loading selects the profile's indicator, and that selection must not cancel the
            // profile being loaded.
            if (_isLoadingProfile)
                return;
            _activeProfileName = null;
            _profileModified = false;
            UpdateProfileLabel();
        }

        private static TextBlock MakeLabel(string text)
        {
            // The shared heading style for every section label in the layout.
            return new TextBlock
            {
                Text = text,
                FontWeight = FontWeights.SemiBold,
                FontSize = 13,
                Margin = new Thickness(0, 0, 0, 4)
            };
        }
    }
}
