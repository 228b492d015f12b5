/*
 * Builds a modal WPF dialog for configuring an optimisation run over one indicator on a chart. The
 * dialog also loads and saves named setup profiles. Choosing an indicator fills the signal-method
 * list, choosing a method builds one range row per tunable parameter, and every edit to a row
 * recomputes the combination count and whether Run is enabled. On Run the dialog reads the
 * controls into options plus per-parameter min/max/step overrides, publishes them through its
 * public properties and closes with DialogResult true. A profile-tracking state (active name,
 * modified flag, loading guard) is shared by the event handlers so the label can show "(modified)"
 * only after user edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BrivaNex;
using BrivaNex.AlgoSetup.Models;
using BrivaNex.AlgoSetup.Services;
using BrivaNex.Models;

namespace BrivaNex.AlgoSetup.Views
{
    public class AlgoSetupDialog : Window
    {
        // ── Theme-aware resource lookup ──
        private static Brush Themed(string key)
        {
            // Tries the requested theme brush first, then the theme's primary text brush, then
            // plain gray, so a missing resource or a null Application never leaves a control
            // without a brush.
            return Application.Current?.TryFindResource(key) as Brush ?? Application.Current?.TryFindResource("PrimaryTextBrush") as Brush ?? Brushes.Gray;
        }

        // ── Output ──
        public AlgoSetupOptions SelectedOptions { get; private set; }
        /// <summary>
        /// These output properties are assigned only in BtnRun_Click, just before DialogResult is
        /// set to true. If the dialog is cancelled they keep their defaults, so callers should read
        /// them only after a true result.
        /// </summary>
        public string SelectedIndicator { get; private set; }
        public string SelectedPresetKey { get; private set; }
        public List<MethodParamMeta> TuningOverrides { get; private set; }

        // ── Profile state ──
        private readonly AlgoSetupProfileStore _store = new AlgoSetupProfileStore();
        /// <summary>
        /// Index-aligned with the items of _cboIndicator: item i of the combo is
        /// _indicators[i].Name, which is what GetSelectedIndicatorInfo relies on.
        /// </summary>
        private List<IndicatorInfo> _indicators = new List<IndicatorInfo>();
        private List<RangeRowControls> _rangeRows = new List<RangeRowControls>();

        // ── UI Controls ──
        private readonly ComboBox _cboIndicator;
        /// <summary>
        /// Holds ComboBoxItems whose Tag is a SignalMethodPreset. The only exception is the plain
        /// "(no methods)" string when the indicator has no presets.
        /// </summary>
        private readonly ComboBox _cboMethod;
        private readonly StackPanel _rangesPanel;
        private readonly TextBlock _lblCombinations;
        private readonly TextBlock _lblWarning;
        private readonly RadioButton _rbBoth, _rbLong, _rbShort;
        private readonly CheckBox _chkIntraday, _chkReenter;
        private readonly TextBox _txtSessionStart, _txtSessionEnd;
        private readonly TextBox _txtMaxProfit, _txtMaxLoss;
        private readonly TextBox _txtStopLoss, _txtTakeProfit;
        private readonly ComboBox _cboProfile;
        private readonly TextBlock _lblProfileName;
        private readonly Button _btnRun;

        /// <summary>
        /// May be null; PopulateIndicators then leaves both dropdowns empty and the header shows
        /// "No Chart".
        /// </summary>
        private readonly ChartWindow _chart;
        /// <summary>
        /// The preset whose tunables are shown in the range grid. It is null whenever no real
        /// method item is selected, and UpdateCombinations keeps Run disabled in that case.
        /// </summary>
        private SignalMethodPreset _currentPreset;
        /// <summary>
        /// Name of the profile last loaded or saved; null or empty means no profile is active and
        /// MarkProfileModified does nothing.
        /// </summary>
        private string _activeProfileName;
        private bool _profileModified;
        /// <summary>
        /// True only inside LoadProfileIntoDialog, so the change events fired by programmatic
        /// assignments neither flag the profile as modified nor abandon it.
        /// </summary>
        private bool _isLoadingProfile;

        /// <summary>
        /// All controls, including _btnRun, _lblCombinations and _lblWarning, must exist before
        /// PopulateIndicators runs at the end. Its SelectedIndex assignment synchronously cascades
        /// through PopulateMethods, BuildRangesGrid and UpdateCombinations, which touch those
        /// controls.
        /// </summary>
        public AlgoSetupDialog(Window owner, ChartWindow chart)
        {
            _chart = chart;
            Title = "AlgoSetup";
            Width = 620;
            MinHeight = 500;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Owner = owner;

            // The MaxHeight of 700 caps the window height that SizeToContent would otherwise grow
            // without limit; past it the content scrolls.
            var scrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxHeight = 700
            };

            var root = new StackPanel { Margin = new Thickness(20, 15, 20, 15) };

            // ── Chart info ──
            var chartLabel = chart?.Title ?? "No Chart";
            root.Children.Add(new TextBlock
            {
                Text = "Chart: " + chartLabel,
                FontSize = 12,
                Foreground = Themed("MutedTextBrush"),
                Margin = new Thickness(0, 0, 0, 10)
            });

            // ── Indicator selector ──
            root.Children.Add(MakeLabel("Indicator"));
            _cboIndicator = new ComboBox { Margin = new Thickness(0, 0, 0, 10) };
            // Wired before any item is added, so selecting the first indicator during construction
            // already builds the method list and range grid.
            _cboIndicator.SelectionChanged += CboIndicator_SelectionChanged;
            root.Children.Add(_cboIndicator);

            // ── Method selector ──
            root.Children.Add(MakeLabel("Signal Method"));
            _cboMethod = new ComboBox { Margin = new Thickness(0, 0, 0, 10) };
            _cboMethod.SelectionChanged += CboMethod_SelectionChanged;
            root.Children.Add(_cboMethod);

            // ── Direction ──
            root.Children.Add(MakeLabel("Direction"));
            var dirPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            _rbBoth = new RadioButton { Content = "Both", IsChecked = true, Margin = new Thickness(0, 0, 20, 0), VerticalContentAlignment = VerticalAlignment.Center };
            _rbLong = new RadioButton { Content = "Long Only", Margin = new Thickness(0, 0, 20, 0), VerticalContentAlignment = VerticalAlignment.Center };
            _rbShort = new RadioButton { Content = "Short Only", VerticalContentAlignment = VerticalAlignment.Center };
            // The three radio buttons share a parent panel, so WPF groups them automatically; only
            // the newly checked one raises Checked, which is enough to mark the profile modified
            // once per change.
            _rbBoth.Checked += (s, ev) => MarkProfileModified();
            _rbLong.Checked += (s, ev) => MarkProfileModified();
            _rbShort.Checked += (s, ev) => MarkProfileModified();
            dirPanel.Children.Add(_rbBoth);
            dirPanel.Children.Add(_rbLong);
            dirPanel.Children.Add(_rbShort);
            root.Children.Add(dirPanel);

            // ── Parameter ranges ──
            root.Children.Add(new Separator { Margin = new Thickness(0, 5, 0, 5) });
            root.Children.Add(MakeLabel("Optimization Ranges"));

            // The header columns total 440 pixels (120+70+60+60+60+70), the same as each range
            // row's 120+70+180+70. The row's single 180 column sits under the Min, Max and Step
            // headers, and the Current column lines up with the last header.
            var headerGrid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
            AddToGrid(headerGrid, MakeSmallLabel("Parameter"), 0);
            AddToGrid(headerGrid, MakeSmallLabel("Optimize?"), 1);
            AddToGrid(headerGrid, MakeSmallLabel("Min"), 2);
            AddToGrid(headerGrid, MakeSmallLabel("Max"), 3);
            AddToGrid(headerGrid, MakeSmallLabel("Step"), 4);
            AddToGrid(headerGrid, MakeSmallLabel("Current"), 5);
            root.Children.Add(headerGrid);

            // Filled by CreateRangeRow, one Grid per tunable parameter. It is cleared whenever the
            // method changes.
            _rangesPanel = new StackPanel();
            root.Children.Add(_rangesPanel);

            // ── Combinations counter ──
            _lblCombinations = new TextBlock { Text = "Combinations: 0", FontSize = 12, Margin = new Thickness(0, 6, 0, 2) };
            root.Children.Add(_lblCombinations);

            // Shows the first validation problem found by UpdateCombinations, or an empty string
            // when all optimised rows parse and are consistent.
            _lblWarning = new TextBlock { Text = "", FontSize = 11, Foreground = Themed("BearishRed"), Margin = new Thickness(0, 0, 0, 5), TextWrapping = TextWrapping.Wrap };
            root.Children.Add(_lblWarning);

            // ── Options ──
            root.Children.Add(new Separator { Margin = new Thickness(0, 5, 0, 5) });
            root.Children.Add(MakeLabel("Options"));

            // The session boxes and re-enter checkbox start disabled and are enabled only while
            // this box is checked.
            _chkIntraday = new CheckBox { Content = "Intraday Only", Margin = new Thickness(0, 0, 0, 4), FontSize = 12 };
            root.Children.Add(_chkIntraday);

            var sessionPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(20, 0, 0, 4) };
            sessionPanel.Children.Add(new TextBlock { Text = "Start:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0), FontSize = 12 });
            // Times are entered as two-digit hours and minutes. BuildOptions parses them with the
            // exact pattern hh:mm, so an entry like "9:15" does not parse.
            _txtSessionStart = new TextBox { Text = "09:15", Width = 55, IsEnabled = false, VerticalContentAlignment = VerticalAlignment.Center };
            sessionPanel.Children.Add(_txtSessionStart);
            sessionPanel.Children.Add(new TextBlock { Text = "End:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(15, 0, 5, 0), FontSize = 12 });
            _txtSessionEnd = new TextBox { Text = "15:20", Width = 55, IsEnabled = false, VerticalContentAlignment = VerticalAlignment.Center };
            sessionPanel.Children.Add(_txtSessionEnd);
            root.Children.Add(sessionPanel);

            // Checked by default but only read by BuildOptions when Intraday Only is on.
            _chkReenter = new CheckBox { Content = "Re-enter carry-over signals", IsChecked = true, IsEnabled = false, Margin = new Thickness(20, 0, 0, 8), FontSize = 11 };
            root.Children.Add(_chkReenter);

            // Besides toggling the dependent inputs, both handlers mark the profile modified, so
            // switching intraday on or off counts as an edit.
            _chkIntraday.Checked += (s, ev) => { _txtSessionStart.IsEnabled = true; _txtSessionEnd.IsEnabled = true; _chkReenter.IsEnabled = true; MarkProfileModified(); };
            _chkIntraday.Unchecked += (s, ev) => { _txtSessionStart.IsEnabled = false; _txtSessionEnd.IsEnabled = false; _chkReenter.IsEnabled = false; MarkProfileModified(); };

            // ── SL/TP ──
            var slTpPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
            slTpPanel.Children.Add(new TextBlock { Text = "Stop Loss:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0), FontSize = 12 });
            // Free-text numeric inputs. BuildOptions ignores any value that does not parse as a
            // double or is not greater than zero, which is how blank means no limit.
            _txtStopLoss = new TextBox { Width = 60, VerticalContentAlignment = VerticalAlignment.Center };
            slTpPanel.Children.Add(_txtStopLoss);
            slTpPanel.Children.Add(new TextBlock { Text = "Take Profit:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(15, 0, 5, 0), FontSize = 12 });
            _txtTakeProfit = new TextBox { Width = 60, VerticalContentAlignment = VerticalAlignment.Center };
            slTpPanel.Children.Add(_txtTakeProfit);
            root.Children.Add(slTpPanel);

            // ── Max P&L ──
            var pnlPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
            pnlPanel.Children.Add(new TextBlock { Text = "Max Profit:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0), FontSize = 12 });
            _txtMaxProfit = new TextBox { Width = 60, VerticalContentAlignment = VerticalAlignment.Center };
            pnlPanel.Children.Add(_txtMaxProfit);
            pnlPanel.Children.Add(new TextBlock { Text = "Max Loss:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(15, 0, 5, 0), FontSize = 12 });
            _txtMaxLoss = new TextBox { Width = 60, VerticalContentAlignment = VerticalAlignment.Center };
            pnlPanel.Children.Add(_txtMaxLoss);
            root.Children.Add(pnlPanel);

            // Hint text for SL/TP
            root.Children.Add(new TextBlock
            {
                Text = "Leave blank for no limit. Points distance from entry for SL/TP.",
                FontSize = 10,
                Foreground = Themed("MutedTextBrush"),
                Margin = new Thickness(0, 2, 0, 8)
            });

            // Wire all text box changes to mark profile modified
            _txtStopLoss.TextChanged += (s, ev) => MarkProfileModified();
            // None of these handlers recompute the combination count, because only range rows
            // affect it.
            _txtTakeProfit.TextChanged += (s, ev) => MarkProfileModified();
            _txtMaxProfit.TextChanged += (s, ev) => MarkProfileModified();
            _txtMaxLoss.TextChanged += (s, ev) => MarkProfileModified();
            _txtSessionStart.TextChanged += (s, ev) => MarkProfileModified();
            _txtSessionEnd.TextChanged += (s, ev) => MarkProfileModified();
            _chkReenter.Checked += (s, ev) => MarkProfileModified();
            _chkReenter.Unchecked += (s, ev) => MarkProfileModified();

            // ── Profile section ──
            root.Children.Add(new Separator { Margin = new Thickness(0, 5, 0, 5) });
            root.Children.Add(MakeLabel("Profile"));
            _lblProfileName = new TextBlock { Text = "", FontSize = 11, FontStyle = FontStyles.Italic, Foreground = Themed("SecondaryTextBrush"), Margin = new Thickness(0, 0, 0, 4) };
            root.Children.Add(_lblProfileName);
            var profilePanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            // Item 0 is always "(none)" with a null Tag. Real profiles follow, sorted by
            // RefreshProfileDropdown.
            _cboProfile = new ComboBox { Width = 220, Margin = new Thickness(0, 0, 10, 0) };
            _cboProfile.SelectionChanged += CboProfile_SelectionChanged;
            profilePanel.Children.Add(_cboProfile);

            var btnSaveProfile = new Button { Content = "Save", Width = 70, Margin = new Thickness(0, 0, 5, 0) };
            btnSaveProfile.Click += BtnSaveProfile_Click;
            profilePanel.Children.Add(btnSaveProfile);

            var btnClear = new Button { Content = "Clear", Width = 70 };
            btnClear.Click += BtnClear_Click;
            profilePanel.Children.Add(btnClear);

            root.Children.Add(profilePanel);

            // ── Run button ──
            root.Children.Add(new Separator { Margin = new Thickness(0, 5, 0, 10) });
            var runPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            // IsDefault makes Enter trigger this button, but only while UpdateCombinations has
            // left it enabled.
            _btnRun = new Button
            {
                Content = "Run Optimisation",
                Width = 120,
                Height = 30,
                IsDefault = true,
                Margin = new Thickness(0, 0, 10, 0),
                Background = Themed("AccentBrush"),
                Foreground = Themed("AccentForegroundBrush"),
                FontWeight = FontWeights.SemiBold
            };
            _btnRun.Click += BtnRun_Click;
            runPanel.Children.Add(_btnRun);

            // IsCancel closes the dialog with a false result on Escape or click, leaving the
            // output properties unset.
            var btnCancel = new Button { Content = "Cancel", Width = 80, Height = 30, IsCancel = true };
            runPanel.Children.Add(btnCancel);
            root.Children.Add(runPanel);

            scrollViewer.Content = root;
            Content = scrollViewer;

            // Must run after the whole tree is built: it selects the first indicator, which
            // cascades into method and range construction and the Run-button state.
            PopulateIndicators();
            // Selects "(none)", whose null Tag makes CboProfile_SelectionChanged do nothing, so no
            // profile is applied on open.
            RefreshProfileDropdown();
        }

        // ═══════════════════════════════════════
        // Populate indicator dropdown
        // ═══════════════════════════════════════

        private void PopulateIndicators()
        {
            // Clearing the combo items can itself raise SelectionChanged with no selection.
            // GetSelectedIndicatorInfo then returns null and PopulateMethods just empties the
            // method list.
            _indicators.Clear();
            _cboIndicator.Items.Clear();

            if (_chart == null)
                return;

            // Collect from all applied indicators and overlays
            foreach (var ind in _chart.AppliedIndicators)
            {
                // Only definitions that exist and report SupportsAlgoSetup are offered; other
                // applied indicators are skipped silently.
                var def = IndicatorDefinitions.GetIndicator(ind);
                if (def != null && def.SupportsAlgoSetup)
                    _indicators.Add(new IndicatorInfo { Name = ind, Definition = def });
            }
            // Overlays are appended after the indicators, so the combo lists indicators first,
            // then overlays, each in chart order.
            if (_chart.appliedOverlays != null)
            {
                foreach (var ov in _chart.appliedOverlays)
                {
                    var def = IndicatorDefinitions.GetOverlay(ov.OverlayName);
                    if (def != null && def.SupportsAlgoSetup)
                        _indicators.Add(new IndicatorInfo { Name = ov.OverlayName, Definition = def });
                }
            }

            // With nothing eligible, a placeholder string is shown. Because _indicators is empty,
            // GetSelectedIndicatorInfo still returns null for index 0, and Run stays disabled.
            if (_indicators.Count == 0)
            {
                _cboIndicator.Items.Add("(no AlgoSetup indicators on chart)");
                _cboIndicator.SelectedIndex = 0;
                _cboIndicator.IsEnabled = false;
                _btnRun.IsEnabled = false;
                return;
            }

            // Items are the plain name strings, not IndicatorInfo objects; LoadProfileIntoDialog
            // matches profiles against these strings.
            foreach (var ind in _indicators)
                _cboIndicator.Items.Add(ind.Name);
            // Setting the index raises CboIndicator_SelectionChanged, which fills the method list
            // for the first entry.
            _cboIndicator.SelectedIndex = 0;
        }

        // ═══════════════════════════════════════
        // Indicator selection changed
        // ═══════════════════════════════════════

        private void CboIndicator_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Switching indicator drops the active profile first, because the range grid is about
            // to be rebuilt for a different indicator. During a profile load AbandonProfile
            // returns early, so the name just set survives.
            AbandonProfile();
            PopulateMethods();
        }

        /// <summary>
        /// Rebuilds the method list for the selected indicator. Each selection change cascades into
        /// CboMethod_SelectionChanged and from there into the range grid.
        /// </summary>
        private void PopulateMethods()
        {
            // Clearing fires CboMethod_SelectionChanged with no item. Its else branch empties the
            // range rows, so stale rows from the previous indicator never survive.
            _cboMethod.Items.Clear();
            _currentPreset = null;

            var info = GetSelectedIndicatorInfo();
            if (info == null)
                return;

            // A definition without presets gets a disabled placeholder. Its selection is a string,
            // not a ComboBoxItem, so _currentPreset stays null and Run stays disabled.
            var presets = info.Definition.SignalMethodPresets;
            if (presets == null || presets.Count == 0)
            {
                _cboMethod.Items.Add("(no methods)");
                _cboMethod.SelectedIndex = 0;
                _cboMethod.IsEnabled = false;
                return;
            }

            // Re-enabled here because an earlier indicator without presets may have disabled the
            // combo.
            _cboMethod.IsEnabled = true;
            foreach (var p in presets)
            {
                // The label joins the style hint with the first rule name, or "?" when there are
                // none. The preset itself rides in Tag for later lookup by
                // CboMethod_SelectionChanged and LoadProfileIntoDialog.
                var item = new ComboBoxItem
                {
                    Content = p.StyleHint + " (" + (p.RuleNames?.FirstOrDefault() ?? "?") + ")",
                    Tag = p
                };
                _cboMethod.Items.Add(item);
            }
            _cboMethod.SelectedIndex = 0;
        }

        private void CboMethod_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only a ComboBoxItem carrying a preset counts as a real method. Placeholder strings
            // and an empty selection fall to the reset branch.
            if (_cboMethod.SelectedItem is ComboBoxItem item && item.Tag is SignalMethodPreset preset)
            {
                _currentPreset = preset;
                BuildRangesGrid(preset);
            }
            else
            {
                // Clears the grid and recomputes so the counter and Run button reflect that no
                // method is selected.
                _currentPreset = null;
                _rangesPanel.Children.Clear();
                _rangeRows.Clear();
                UpdateCombinations();
            }
        }

        // ═══════════════════════════════════════
        // Build parameter range rows
        // ═══════════════════════════════════════

        private void BuildRangesGrid(SignalMethodPreset preset)
        {
            // Both the visual rows and the control list are reset together so UpdateCombinations
            // and BtnRun_Click never see rows from a previous preset.
            _rangesPanel.Children.Clear();
            _rangeRows.Clear();

            // A preset without tunables gives an empty row list. UpdateCombinations then reports 1
            // combination and enables Run if a preset and indicator exist.
            if (preset.Tunables == null || preset.Tunables.Count == 0)
            {
                _rangesPanel.Children.Add(new TextBlock
                {
                    Text = "(no tunable parameters)",
                    FontStyle = FontStyles.Italic,
                    Foreground = Themed("MutedTextBrush"),
                    Margin = new Thickness(0, 4, 0, 4)
                });
                UpdateCombinations();
                return;
            }

            var info = GetSelectedIndicatorInfo();
            // Reads the indicator's current inputs from the chart so each row can show and seed
            // its fixed value; without a selected indicator an empty map is used.
            var currentValues = info != null
                ? AlgoSetupRunner.GetCurrentUserInputs(_chart, info.Name)
                : new Dictionary<string, object>();

            foreach (var tun in preset.Tunables)
            {
                // CreateRangeRow also adds the row's grid to _rangesPanel, so rows appear in the
                // same order as preset.Tunables.
                var row = CreateRangeRow(tun, currentValues);
                _rangeRows.Add(row);
            }

            // Recomputed once after all rows exist, because the rows' TextChanged handlers are
            // attached only after their initial text is set.
            UpdateCombinations();
        }

        /// <summary>
        /// Builds one parameter row and attaches it to _rangesPanel. Min, Max and Step start from
        /// the tunable's declared range, and every row starts in optimise mode.
        /// </summary>
        private RangeRowControls CreateRangeRow(MethodParamMeta tunable, Dictionary<string, object> currentValues)
        {
            var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
            // This 180-pixel column holds either the Min/Max/Step panel or the Fixed panel;
            // exactly one is visible at a time.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) }); // range or fixed value
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });

            // Parameter name
            var lblName = new TextBlock { Text = tunable.Name, VerticalAlignment = VerticalAlignment.Center, FontSize = 12 };
            AddToGrid(grid, lblName, 0);

            // Optimize checkbox
            var chkOptimize = new CheckBox { IsChecked = true, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
            // Starts checked, so the range panel is visible and the fixed panel collapsed until
            // the user unchecks it.
            AddToGrid(grid, chkOptimize, 1);

            // Range panel (Min/Max/Step) - visible when optimize is checked
            var rangePanel = new StackPanel { Orientation = Orientation.Horizontal };
            // Initial text is assigned before the TextChanged handlers are attached below, so
            // building a row neither recomputes the count nor marks a profile modified.
            var txtMin = new TextBox { Text = tunable.Min.ToString(), Width = 50, Margin = new Thickness(0, 0, 5, 0), VerticalContentAlignment = VerticalAlignment.Center };
            var txtMax = new TextBox { Text = tunable.Max.ToString(), Width = 50, Margin = new Thickness(0, 0, 5, 0), VerticalContentAlignment = VerticalAlignment.Center };
            var txtStep = new TextBox { Text = tunable.Step.ToString(), Width = 50, VerticalContentAlignment = VerticalAlignment.Center };
            rangePanel.Children.Add(txtMin);
            rangePanel.Children.Add(txtMax);
            rangePanel.Children.Add(txtStep);

            // Fixed value panel - visible when optimize is unchecked
            int currentVal = tunable.Min;
            // The fixed value defaults to the tunable's Min. It is replaced by the chart's current
            // value when one exists and converts to int.
            if (currentValues.TryGetValue(tunable.Name, out var cv))
            {
                // Convert.ToInt32 rounds a fractional value to the nearest integer, with halves
                // going to the even neighbour (14.5 becomes 14). A value it cannot convert throws,
                // the exception is swallowed, and Min is kept.
                try { currentVal = System.Convert.ToInt32(cv); } catch { }
            }

            // Collapsed rather than hidden, so it takes no space while the row is in optimise
            // mode.
            var fixedPanel = new StackPanel { Orientation = Orientation.Horizontal, Visibility = Visibility.Collapsed };
            // Seeded with the chart's current value, so unchecking Optimize by default runs with
            // the setting the chart already uses.
            var txtFixedValue = new TextBox { Text = currentVal.ToString(), Width = 80, VerticalContentAlignment = VerticalAlignment.Center };
            fixedPanel.Children.Add(new TextBlock { Text = "Fixed:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0), FontSize = 11 });
            fixedPanel.Children.Add(txtFixedValue);

            var inputPanel = new StackPanel();
            inputPanel.Children.Add(rangePanel);
            inputPanel.Children.Add(fixedPanel);
            AddToGrid(grid, inputPanel, 2);

            // Current value (read-only display)
            var lblCurrent = new TextBlock
            {
                Text = currentVal.ToString(),
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 11,
                Foreground = Themed("MutedTextBrush")
            };
            AddToGrid(grid, lblCurrent, 3);

            // Keeps the row's controls together so UpdateCombinations, BtnRun_Click, profile load
            // and profile save can read and write them by parameter name.
            var rowControls = new RangeRowControls
            {
                ParamName = tunable.Name,
                Optimize = chkOptimize,
                Min = txtMin,
                Max = txtMax,
                Step = txtStep,
                FixedValue = txtFixedValue,
                CurrentValue = lblCurrent,
                RangePanel = rangePanel,
                FixedPanel = fixedPanel
            };

            // Toggle visibility and enable/disable inputs based on Optimize checkbox
            chkOptimize.Checked += (s, ev) =>
            {
                // The handlers swap which panel is shown. Both hidden and visible values are kept,
                // so toggling back restores the earlier range or fixed value.
                rangePanel.Visibility = Visibility.Visible;
                fixedPanel.Visibility = Visibility.Collapsed;
                UpdateCombinations();
                MarkProfileModified();
            };
            chkOptimize.Unchecked += (s, ev) =>
            {
                // An unchecked row contributes a factor of 1 to the combination count, so the
                // count is recomputed here.
                rangePanel.Visibility = Visibility.Collapsed;
                fixedPanel.Visibility = Visibility.Visible;
                UpdateCombinations();
                MarkProfileModified();
            };

            // Update combinations when values change
            txtMin.TextChanged += (s, ev) => { UpdateCombinations(); MarkProfileModified(); };
            // Any edit to the range boxes revalidates immediately, which also updates whether Run
            // is enabled.
            txtMax.TextChanged += (s, ev) => { UpdateCombinations(); MarkProfileModified(); };
            txtStep.TextChanged += (s, ev) => { UpdateCombinations(); MarkProfileModified(); };
            // The fixed value is not validated here; an unparsable entry becomes 0 in
            // BtnRun_Click.
            txtFixedValue.TextChanged += (s, ev) => MarkProfileModified();

            // Adding the grid here means the caller only needs to keep the returned controls, not
            // place the row.
            _rangesPanel.Children.Add(grid);
            return rowControls;
        }

        // ═══════════════════════════════════════
        // Combinations counter
        // ═══════════════════════════════════════

        private void UpdateCombinations()
        {
            // Starts at 1, so with no optimised rows, including no rows at all, the counter shows
            // 1 combination.
            long product = 1;
            bool valid = true;
            string warning = "";

            // Multiplies the number of values each optimised row will try. Unchecked rows are
            // skipped, since a fixed parameter contributes exactly one value.
            foreach (var row in _rangeRows)
            {
                if (row.Optimize.IsChecked == true)
                {
                    // Validation stops at the first bad row. The warning names only that row, and
                    // later rows are not checked until it is fixed.
                    if (!int.TryParse(row.Min.Text, out int min) ||
                        !int.TryParse(row.Max.Text, out int max) ||
                        !int.TryParse(row.Step.Text, out int step))
                    {
                        valid = false;
                        warning = "Non-numeric value in " + row.ParamName;
                        break;
                    }
                    // Max equal to Min is allowed and yields a single value.
                    if (max < min)
                    {
                        valid = false;
                        warning = $"{row.ParamName}: Max ({max}) < Min ({min})";
                        break;
                    }
                    // Zero or negative steps are rejected before the division below, which would
                    // otherwise divide by zero or count backwards.
                    if (step <= 0)
                    {
                        valid = false;
                        warning = row.ParamName + ": Step must be > 0";
                        break;
                    }
                    // Integer division counts the values min, min+step, … not exceeding max. With
                    // min 5, max 20 and step 5 that is 15/5+1 = 4 values; with step 4 it is 15/4+1
                    // = 4 values (5, 9, 13, 17).
                    long count = ((max - min) / step) + 1;
                    // Example: two optimised rows with 4 and 10 values give 4 × 10 = 40
                    // combinations; the long product keeps large grids from overflowing int.
                    product *= count;
                }
            }

            // The N0 format adds thousands separators for the current culture. An invalid row
            // shows "--" instead of a partial product.
            _lblCombinations.Text = valid ? $"Combinations: {product:N0}" : "Combinations: --";
            _lblWarning.Text = warning;
            // Run needs a valid grid, a real preset and at least one eligible indicator; this is
            // the only place besides PopulateIndicators that changes the button's enabled state.
            _btnRun.IsEnabled = valid && _currentPreset != null && _indicators.Count > 0;
        }

        // ═══════════════════════════════════════
        // Run button
        // ═══════════════════════════════════════

        private void BtnRun_Click(object sender, RoutedEventArgs e)
        {
            // A null result means BuildOptions already showed a message about invalid session
            // times; the dialog stays open for correction.
            var options = BuildOptions();
            if (options == null)
                return;

            // Every row yields an override, whether optimised or fixed, so the caller receives one
            // entry per tunable parameter.
            var overrides = new List<MethodParamMeta>();
            foreach (var row in _rangeRows)
            {
                // Run is enabled only while UpdateCombinations has accepted every optimised row,
                // so these parses are expected to succeed.
                if (row.Optimize.IsChecked == true)
                {
                    // Optimizing this param - use the range as-is
                    int.TryParse(row.Min.Text, out int min);
                    // If parsing does fail, TryParse leaves the out value at 0.
                    int.TryParse(row.Max.Text, out int max);
                    int.TryParse(row.Step.Text, out int step);
                    overrides.Add(new MethodParamMeta(row.ParamName, min, max, step));
                }
                else
                {
                    // Fixed param - use the value from the FixedValue textbox
                    int.TryParse(row.FixedValue.Text, out int value);
                    // A fixed parameter is passed as a one-value range, min = max = value with
                    // step 1, which gives exactly one combination.
                    overrides.Add(new MethodParamMeta(row.ParamName, value, value, 1));
                }
            }

            // The outputs are assigned before DialogResult because setting DialogResult to true
            // closes the modal dialog and returns control to the caller.
            SelectedOptions = options;
            SelectedIndicator = GetSelectedIndicatorInfo()?.Name;
            SelectedPresetKey = _currentPreset?.PresetKey;
            TuningOverrides = overrides;
            // Setting DialogResult true closes the modal window and makes ShowDialog return true.
            DialogResult = true;
        }

        /// <summary>
        /// Converts the direction, session and limit controls into an AlgoSetupOptions. It returns
        /// null, after warning the user, when intraday session times are out of order.
        /// </summary>
        private AlgoSetupOptions BuildOptions()
        {
            var opts = new AlgoSetupOptions();

            // If no radio button is checked, which can follow loading a profile with an
            // unrecognised direction string, the filter falls back to Both.
            if (_rbLong.IsChecked == true) opts.Direction = TradeDirectionFilter.LongOnly;
            else if (_rbShort.IsChecked == true) opts.Direction = TradeDirectionFilter.ShortOnly;
            else opts.Direction = TradeDirectionFilter.Both;

            // Session times and the re-enter flag are read only in intraday mode; otherwise they
            // keep whatever AlgoSetupOptions defaults to.
            opts.IntradayOnly = _chkIntraday.IsChecked == true;
            if (opts.IntradayOnly)
            {
                // A time that does not match the hh:mm pattern is ignored rather than reported,
                // leaving that session bound at its prior value on the options object.
                if (System.TimeSpan.TryParseExact(_txtSessionStart.Text.Trim(), @"hh\:mm", null, out var ss)) opts.SessionStart = ss;
                if (System.TimeSpan.TryParseExact(_txtSessionEnd.Text.Trim(), @"hh\:mm", null, out var se)) opts.SessionEnd = se;
                // An empty or reversed window is rejected: 09:15 to 15:20 passes, while 15:20 to
                // 09:15 or 10:00 to 10:00 shows the warning.
                if (opts.SessionStart >= opts.SessionEnd)
                {
                    System.Windows.MessageBox.Show("Session Start must be before Session End.", "Invalid Session Times",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return null;
                }
                // Read only in intraday mode; outside it the re-enter setting is not copied into
                // the options.
                opts.ReenterCarryOver = _chkReenter.IsChecked == true;
            }

            // SL/TP
            if (double.TryParse(_txtMaxProfit.Text.Trim(), out double mp) && mp > 0)
                opts.MaxProfit = mp;
            // All four limits use the same rule: a value is set only when it parses and is
            // strictly positive, so blank, zero, negative or unparsable text means no limit.
            if (double.TryParse(_txtMaxLoss.Text.Trim(), out double ml) && ml > 0)
                opts.MaxLoss = ml;
            if (double.TryParse(_txtStopLoss.Text.Trim(), out double sl) && sl > 0)
                opts.StopLossPoints = sl;
            if (double.TryParse(_txtTakeProfit.Text.Trim(), out double tp) && tp > 0)
                opts.TakeProfitPoints = tp;

            return opts;
        }

        // ═══════════════════════════════════════
        // Profile management
        // ═══════════════════════════════════════

        private void RefreshProfileDropdown()
        {
            // Clearing may raise SelectionChanged with no item, which the handler ignores because
            // there is no profile Tag.
            _cboProfile.Items.Clear();
            // The "(none)" entry stays at index 0, so resetting the index to 0 deselects any
            // profile without loading anything.
            _cboProfile.Items.Add(new ComboBoxItem { Content = "(none)", Tag = null });

            // Reads the saved profiles on every refresh, so the list reflects what was just
            // written by a save.
            var profiles = _store.Load();
            // Profiles are listed most recently used first; each entry shows the name followed by
            // the indicator it was saved for.
            foreach (var p in profiles.OrderByDescending(p => p.LastUsed))
            {
                _cboProfile.Items.Add(new ComboBoxItem
                {
                    Content = p.Name + "  (" + p.IndicatorName + ")",
                    Tag = p
                });
            }
            // Selecting "(none)" here does not clear the active profile name; BtnSaveProfile_Click
            // sets it right after the refresh.
            _cboProfile.SelectedIndex = 0;
        }

        private void CboProfile_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only entries carrying a profile load anything. Picking "(none)" leaves the current
            // settings and active name untouched, and reselecting the already selected entry
            // raises no event.
            if (_cboProfile.SelectedItem is ComboBoxItem item && item.Tag is AlgoSetupProfile profile)
            {
                LoadProfileIntoDialog(profile);
            }
        }

        /// <summary>
        /// Applies a saved profile to the controls. The order matters: the indicator selection
        /// rebuilds the method list, the method selection rebuilds the range rows, and only then
        /// can the stored ranges be matched to rows by name.
        /// </summary>
        private void LoadProfileIntoDialog(AlgoSetupProfile profile)
        {
            // Suppress profile-modified marking while we're programmatically setting values
            _isLoadingProfile = true;

            // Set active profile state
            _activeProfileName = profile.Name;
            // The label shows the profile name right away; the loading guard keeps the assignments
            // below from turning it into "(modified)".
            _profileModified = false;
            UpdateProfileLabel();

            // Indicator
            for (int i = 0; i < _cboIndicator.Items.Count; i++)
            {
                // Matches the stored indicator name case-insensitively against the combo's name
                // strings. If the indicator is not on this chart, the current selection is kept.
                if (_cboIndicator.Items[i] is string s && string.Equals(s, profile.IndicatorName, StringComparison.OrdinalIgnoreCase))
                {
                    _cboIndicator.SelectedIndex = i;
                    break;
                }
            }

            // Method
            for (int i = 0; i < _cboMethod.Items.Count; i++)
            {
                // Preset keys are compared case-insensitively. An unknown key leaves the current
                // method selected, and reselecting the method already selected raises no event, so
                // its existing rows are kept.
                if (_cboMethod.Items[i] is ComboBoxItem ci && ci.Tag is SignalMethodPreset sp &&
                    string.Equals(sp.PresetKey, profile.PresetKey, StringComparison.OrdinalIgnoreCase))
                {
                    _cboMethod.SelectedIndex = i;
                    break;
                }
            }

            // Direction
            _rbBoth.IsChecked = profile.Direction == "Both";
            // Each button is assigned in turn, so exactly the one matching the stored direction
            // ends up checked. An unknown direction string leaves none checked.
            _rbLong.IsChecked = profile.Direction == "LongOnly";
            _rbShort.IsChecked = profile.Direction == "ShortOnly";

            // Ranges
            if (profile.Ranges != null)
            {
                foreach (var pr in profile.Ranges)
                {
                    // Row names are compared with ordinal, case-sensitive equality. Stored ranges
                    // without a matching row are ignored, and rows absent from the profile keep
                    // the defaults just built.
                    var row = _rangeRows.FirstOrDefault(r => r.ParamName == pr.Name);
                    if (row != null)
                    {
                        // Changing the checkbox fires its Checked or Unchecked handler, which
                        // swaps the visible panel. Only the boxes for the chosen mode are
                        // overwritten; the other panel keeps its current text.
                        row.Optimize.IsChecked = pr.Optimize;
                        if (pr.Optimize)
                        {
                            // Optimized param: load Min/Max/Step
                            row.Min.Text = pr.Min.ToString();
                            row.Max.Text = pr.Max.ToString();
                            row.Step.Text = pr.Step.ToString();
                        }
                        else
                        {
                            // Fixed param: load FixedValue
                            row.FixedValue.Text = pr.FixedValue.ToString();
                        }
                    }
                }
            }

            // SL/TP
            _txtStopLoss.Text = profile.StopLossPoints > 0 ? profile.StopLossPoints.ToString() : "";
            // Stop-loss and take-profit are stored as numbers where zero means none; max profit
            // and max loss use null for none. Either way the box is left blank when unset.
            _txtTakeProfit.Text = profile.TakeProfitPoints > 0 ? profile.TakeProfitPoints.ToString() : "";
            // An empty box means no limit, matching how BuildOptions treats blank input.
            _txtMaxProfit.Text = profile.MaxProfit.HasValue ? profile.MaxProfit.Value.ToString() : "";
            _txtMaxLoss.Text = profile.MaxLoss.HasValue ? profile.MaxLoss.Value.ToString() : "";

            // Options
            _chkIntraday.IsChecked = profile.IntradayOnly;
            // A profile without session times falls back to the same 09:15–15:20 defaults the
            // constructor uses.
            _txtSessionStart.Text = profile.SessionStart ?? "09:15";
            _txtSessionEnd.Text = profile.SessionEnd ?? "15:20";
            _chkReenter.IsChecked = profile.ReenterCarryOver;

            // Recomputed explicitly because the range text changes above may not have covered
            // every row, and the Run state must reflect the loaded values.
            UpdateCombinations();

            // Done loading - re-enable profile modification tracking
            _isLoadingProfile = false;
        }

        private void BtnSaveProfile_Click(object sender, RoutedEventArgs e)
        {
            // Saving needs a real indicator and preset, because the profile records both and they
            // are needed to restore the grid later.
            var info = GetSelectedIndicatorInfo();
            if (info == null || _currentPreset == null)
            {
                System.Windows.MessageBox.Show("Select an indicator and method first.", "Save Profile",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            // Ask for profile name
            string defaultName = info.Name + " " + _currentPreset.StyleHint;
            // An ad-hoc modal prompt owned by this dialog. Only the Save button sets a true
            // result; closing the window any other way cancels the save.
            var nameDialog = new Window
            {
                Title = "Save Profile",
                Width = 350,
                Height = 150,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize
            };
            var nameStack = new StackPanel { Margin = new Thickness(15) };
            nameStack.Children.Add(new TextBlock { Text = "Profile Name:", Margin = new Thickness(0, 0, 0, 5) });
            var txtName = new TextBox { Text = defaultName };
            nameStack.Children.Add(txtName);
            var btnOk = new Button { Content = "Save", Width = 80, Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true };
            // Setting DialogResult true closes the prompt and makes ShowDialog return true.
            btnOk.Click += (s, ev) => { nameDialog.DialogResult = true; };
            nameStack.Children.Add(btnOk);
            nameDialog.Content = nameStack;
            // The suggested name is preselected so typing replaces it outright.
            txtName.SelectAll();
            txtName.Focus();
            // ShowDialog blocks until the prompt closes; anything but a true result abandons the
            // save.
            if (nameDialog.ShowDialog() != true)
                return;

            // Surrounding spaces are trimmed, and a blank name quietly aborts without a message.
            string profileName = txtName.Text.Trim();
            if (string.IsNullOrEmpty(profileName))
                return;

            // Check if a profile with this name already exists
            var existingProfiles = _store.Load();
            // Names are matched case-insensitively, so "Trend A" and "trend a" refer to the same
            // profile and saving one offers to overwrite the other.
            var existing = existingProfiles.FirstOrDefault(p => string.Equals(p.Name, profileName, StringComparison.OrdinalIgnoreCase));

            // Build profile
            var profile = existing ?? new AlgoSetupProfile();
            // Fields are filled in before the overwrite question; if the user declines,
            // AddOrUpdate is never called.
            profile.Name = profileName;
            profile.IndicatorName = info.Name;
            profile.PresetKey = _currentPreset.PresetKey;
            profile.MethodName = _currentPreset.RuleNames?.FirstOrDefault() ?? "";
            profile.Direction = _rbLong.IsChecked == true ? "LongOnly" : _rbShort.IsChecked == true ? "ShortOnly" : "Both";
            // LastUsed sets the position in the dropdown, since RefreshProfileDropdown sorts
            // newest first.
            profile.LastUsed = DateTime.Now;

            // Ranges
            profile.Ranges = _rangeRows.Select(r => new ProfileParamRange
            {
                Name = r.ParamName,
                Optimize = r.Optimize.IsChecked == true,
                Min = int.TryParse(r.Min.Text, out int mn) ? mn : 0,
                Max = int.TryParse(r.Max.Text, out int mx) ? mx : 0,
                Step = int.TryParse(r.Step.Text, out int st) ? st : 1,
                FixedValue = int.TryParse(r.FixedValue.Text, out int fv) ? fv : 0
            }).ToList();

            // SL/TP
            profile.StopLossPoints = double.TryParse(_txtStopLoss.Text, out double sl) ? (int)sl : 0;
            // Stop-loss and take-profit are truncated to whole numbers when saved, so 12.7 is
            // stored as 12. Unparsable text is stored as 0, which loading shows as blank.
            profile.TakeProfitPoints = double.TryParse(_txtTakeProfit.Text, out double tp) ? (int)tp : 0;
            profile.MaxProfit = double.TryParse(_txtMaxProfit.Text, out double mp) && mp > 0 ? (double?)mp : null;
            profile.MaxLoss = double.TryParse(_txtMaxLoss.Text, out double ml) && ml > 0 ? (double?)ml : null;

            // Options
            profile.IntradayOnly = _chkIntraday.IsChecked == true;
            // Session times are stored as raw text, without checking them against the hh:mm
            // pattern BuildOptions uses.
            profile.SessionStart = _txtSessionStart.Text;
            profile.SessionEnd = _txtSessionEnd.Text;
            profile.ReenterCarryOver = _chkReenter.IsChecked == true;

            // If a profile with this name exists, ask before overwriting it
            if (existing != null)
            {
                // Only an existing name triggers the question; a new name is saved without
                // confirmation.
                var overwriteResult = System.Windows.MessageBox.Show(
                    "Profile '" + profileName + "' already exists. Overwrite?",
                    "Overwrite Profile", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
                if (overwriteResult != System.Windows.MessageBoxResult.Yes)
                    return;
            }

            // Adds the profile, or updates the one with the same name.
            _store.AddOrUpdate(profile);

            // The refresh resets the dropdown to "(none)", so the saved profile is tracked through
            // _activeProfileName rather than through the combo selection.
            RefreshProfileDropdown();

            // Track the newly saved profile as active
            _activeProfileName = profileName;
            // Settings just saved now match the stored profile, so the label shows the name
            // without "(modified)".
            _profileModified = false;
            UpdateProfileLabel();
        }

        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            // Reset profile tracking to blank state
            _activeProfileName = null;
            // Tracking is cleared before the controls are reset, so the change events raised by
            // the resets find no active profile and MarkProfileModified does nothing.
            _profileModified = false;
            UpdateProfileLabel();

            // Reset dropdown to "(none)"
            _cboProfile.SelectedIndex = 0;

            // Reset all controls to defaults
            if (_currentPreset != null)
                BuildRangesGrid(_currentPreset);

            // These are the same defaults the constructor sets. The range grid above was rebuilt
            // from the preset's declared ranges and the chart's current values.
            _rbBoth.IsChecked = true;
            _chkIntraday.IsChecked = false;
            _txtSessionStart.Text = "09:15";
            _txtSessionEnd.Text = "15:20";
            _chkReenter.IsChecked = true;
            _txtStopLoss.Text = "";
            _txtTakeProfit.Text = "";
            _txtMaxProfit.Text = "";
            _txtMaxLoss.Text = "";
        }

        // ═══════════════════════════════════════
        // Helpers
        // ═══════════════════════════════════════

        private IndicatorInfo GetSelectedIndicatorInfo()
        {
            // Returns null for no selection or for the placeholder entry, since _indicators is
            // empty whenever the placeholder is shown.
            int idx = _cboIndicator.SelectedIndex;
            if (idx < 0 || idx >= _indicators.Count) return null;
            return _indicators[idx];
        }

        /// <summary>
        /// Pairs an indicator or overlay name with its definition; ToString returns the name for
        /// display.
        /// </summary>
        private class IndicatorInfo
        {
            public string Name { get; set; }
            public IndicatorFinalObject Definition { get; set; }
            public override string ToString() => Name;
        }

        /// <summary>
        /// The controls of one range row, keyed by parameter name; CreateRangeRow creates one per
        /// tunable.
        /// </summary>
        private class RangeRowControls
        {
            public string ParamName { get; set; }
            public CheckBox Optimize { get; set; }
            public TextBox Min { get; set; }
            public TextBox Max { get; set; }
            public TextBox Step { get; set; }
            public TextBox FixedValue { get; set; }
            public TextBlock CurrentValue { get; set; }
            public StackPanel RangePanel { get; set; }
            public StackPanel FixedPanel { get; set; }
        }

        // ── Profile tracking ──

        private void UpdateProfileLabel()
        {
            // With no active profile the label is blanked; otherwise it appends "(modified)" while
            // _profileModified is set.
            if (string.IsNullOrEmpty(_activeProfileName))
            {
                _lblProfileName.Text = "";
                return;
            }
            _lblProfileName.Text = _profileModified
                ? "Profile: " + _activeProfileName + " (modified)"
                : "Profile: " + _activeProfileName;
        }

        /// <summary>
        /// Call this whenever the user changes any option or
        /// parameter value.  Marks the profile as modified so the label shows
        /// "(modified)".  No-ops when no profile is active.
        /// </summary>
        private void MarkProfileModified()
        {
            // Ignored during programmatic loads and when no profile is active, so only user edits
            // to a loaded or saved profile count.
            if (_isLoadingProfile || string.IsNullOrEmpty(_activeProfileName))
                return;
            // The label is refreshed only on the first edit after a load or save; later edits
            // leave it as it is.
            if (!_profileModified)
            {
                _profileModified = true;
                UpdateProfileLabel();
            }
        }

        /// <summary>
        /// Called when the indicator changes.  Since switching
        /// indicator resets the range grid, we deselect the current
        /// profile entirely — any prior profile no longer applies.
        /// </summary>
        private void AbandonProfile()
        {
            // Skipped during a profile load, because the load itself changes the indicator and
            // must keep the profile name it has just set.
            if (_isLoadingProfile)
                return;
            // Unlike BtnClear_Click, this leaves the profile dropdown's selection and every
            // control value as they are.
            _activeProfileName = null;
            _profileModified = false;
            UpdateProfileLabel();
        }

        // ── Grid/label helpers ──

        private static TextBlock MakeLabel(string text)
        {
            // Section heading style: semibold 13-point text with a small bottom gap before the
            // section's controls.
            return new TextBlock
            {
                Text = text,
                FontWeight = FontWeights.SemiBold,
                FontSize = 13,
                Margin = new Thickness(0, 0, 0, 4)
            };
        }

        /// <summary>
        /// Column header style for the range table, coloured with the theme's secondary text brush.
        /// </summary>
        private static TextBlock MakeSmallLabel(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = Themed("SecondaryTextBrush")
            };
        }

        /// <summary>
        /// Sets the attached column property before adding the element. Elements default to row 0,
        /// which suits these single-row grids.
        /// </summary>
        private static void AddToGrid(Grid grid, UIElement element, int column)
        {
            Grid.SetColumn(element, column);
            grid.Children.Add(element);
        }
    }
}
