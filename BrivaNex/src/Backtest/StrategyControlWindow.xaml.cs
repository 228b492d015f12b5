/*
 * Lets the user pick a strategy, a symbol file and a run mode in a window, then starts a backtest
 * through BacktestRunner. Confirming a strategy builds one labelled control per parameter, keyed
 * by parameter name, plus an entry-filters row with a count badge. Run reads those controls back
 * and parses them by parameter type for a single run. In optimize mode it passes the min/max/step
 * ranges collected from OptimizationWindow instead. A strategy must be confirmed and a symbol
 * chosen before Run. Confirming again discards any ranges, so ranges must be configured after the
 * last confirm. The filter dialog's result only updates the badge here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace BrivaNex.Backtest
{
    public partial class StrategyControlWindow : Window
    {
        /// <summary>
        /// Parameter Name to its input control, filled by GenerateInputs and read by
        /// RunBacktest_Click; parameters whose type gets no control have no entry here.
        /// </summary>
        private readonly Dictionary<string, UIElement> _inputControls = new Dictionary<string, UIElement>();
        /// <summary>
        /// Null until a strategy is confirmed; the optimization, run and filter handlers all depend
        /// on it.
        /// </summary>
        private StrategyDefinition? _selectedStrategy;

        /// <summary>
        /// Holds the chosen file's name without extension, e.g. a path ending in "ES.csv" gives
        /// "ES"; Run requires both this and the source to be non-empty.
        /// </summary>
        private string _selectedSymbol = string.Empty;
        private string _selectedSource = string.Empty;

        // Filter management
        private TextBlock? _filterBadge;

        public StrategyControlWindow()
        {
            InitializeComponent();
            // The combo's items are StrategyDefinition objects, which ConfirmStrategy_Click relies
            // on when reading SelectedItem.
            StrategyComboBox.ItemsSource = StrategyRegistry.AllStrategies;
        }

        // ─────────────────────────────────────────────
        // 1️⃣ Confirm Strategy
        // ─────────────────────────────────────────────
        private void ConfirmStrategy_Click(object sender, RoutedEventArgs e)
        {
            // Fails both when nothing is selected and when the selected item is not a
            // StrategyDefinition.
            if (StrategyComboBox.SelectedItem is StrategyDefinition def)
            {
                _selectedStrategy = def;
                // Re-confirming, even the same strategy, rebuilds every control with default
                // values and drops optimization ranges.
                GenerateInputs();
            }
            else
            {
                MessageBox.Show("Select a strategy first", "No Strategy");
            }
        }

        // ─────────────────────────────────────────────
        // 2️⃣ Select Symbol
        // ─────────────────────────────────────────────
        private void SelectSymbol_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new SymbolSelectorWindow();
            if (dlg.ShowDialog() == true)
            {
                _selectedSource = dlg.SelectedSource;
                _selectedSymbol = System.IO.Path.GetFileNameWithoutExtension(dlg.SelectedFilePath);
                SelectedSymbolText.Text = $"{_selectedSymbol} ({_selectedSource})";
            }
        }

        // ─────────────────────────────────────────────
        // 3️⃣ Generate Inputs Dynamically
        // ─────────────────────────────────────────────
        private void GenerateInputs()
        {
            // These are cleared so that Run never reads controls or ranges left over from a
            // previously confirmed strategy.
            DynamicInputsPanel.Children.Clear();
            _inputControls.Clear();
            _optRanges = new Dictionary<string, (double min, double max, double step)>();

            // Returning here leaves the panel fully empty, without the filter row.
            if (_selectedStrategy == null) return;

            foreach (var param in _selectedStrategy.Parameters)
            {
                Grid grid = new Grid { Margin = new Thickness(0, 5, 0, 2) };
                // A fixed 130-pixel label column, with the control taking the remaining width.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var label = new TextBlock
                {
                    Text = param.Label,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 5, 0)
                };
                Grid.SetColumn(label, 0);
                grid.Children.Add(label);

                UIElement control;
                switch (param.Type)
                {
                    case ParameterType.Integer:
                    case ParameterType.Double:
                        // Numeric parameters are plain text boxes; their values are only checked
                        // at Run, by int.Parse or double.Parse.
                        control = new TextBox { Text = param.DefaultValue.ToString() };
                        break;
                    case ParameterType.Boolean:
                        // Convert.ToBoolean accepts either a bool or a "True"/"False" string as
                        // the default.
                        control = new CheckBox { IsChecked = Convert.ToBoolean(param.DefaultValue) };
                        break;
                    case ParameterType.String:
                        control = new TextBox { Text = param.DefaultValue.ToString() };
                        break;
                    default:
                        // Unknown types skip both the control map and the panel, so even the label
                        // is not shown.
                        continue;
                }

                // A repeated parameter name overwrites the earlier entry, so only the last control
                // is read at Run.
                _inputControls[param.Name] = control;
                Grid.SetColumn(control, 1);
                grid.Children.Add(control);

                DynamicInputsPanel.Children.Add(grid);
            }

            // Add separator and filter configuration line
            DynamicInputsPanel.Children.Add(new Separator { Margin = new Thickness(0, 15, 0, 10) });
            // A fresh row, and with it a new _filterBadge showing zero, is built on every confirm.
            var filterLine = CreateEntryFiltersLine(onConfigureClick: () => OpenFilterConfigDialog());
            DynamicInputsPanel.Children.Add(filterLine);
        }

        // ─────────────────────────────────────────────
        // 4️⃣ Mode Change
        // ─────────────────────────────────────────────

        private bool _isOptimizeMode = false;
        /// <summary>
        /// Keyed by parameter name; replaced wholesale when the optimization dialog is accepted and
        /// reset by GenerateInputs.
        /// </summary>
        private Dictionary<string, (double min, double max, double step)> _optRanges = new Dictionary<string, (double min, double max, double step)>();

        private void ModeSelector_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is not RadioButton rb) return;
            // The mode comes from the sender's element name, so any radio button other than
            // RbOptimize selects single-run mode.
            bool isOpt = string.Equals(rb.Name, "RbOptimize", StringComparison.Ordinal);
            _isOptimizeMode = isOpt;
            // Checked can fire while the XAML is still loading, before this named button is
            // assigned.
            if (BtnConfigureOptimization != null)
                BtnConfigureOptimization.Visibility = isOpt ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BtnConfigureOptimization_Click(object sender, RoutedEventArgs e)
        {
            // Without a confirmed strategy the click does nothing and shows no message.
            if (_selectedStrategy == null) return;
            var win = new OptimizationWindow(_selectedStrategy.Parameters);
            win.Owner = this;
            if (win.ShowDialog() == true)
            {
                // Cancelling the dialog keeps the previous ranges; a repeated ParameterName makes
                // ToDictionary throw.
                _optRanges = win.Ranges.ToDictionary(r => r.ParameterName, r => (min: r.Min, max: r.Max, step: r.Step));
            }
        }

        // ─────────────────────────────────────────────
        // 5️⃣ Run Backtest
        // ─────────────────────────────────────────────
        private void RunBacktest_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedStrategy == null)
            {
                MessageBox.Show("Select a strategy first", "Missing Strategy");
                return;
            }

            if (string.IsNullOrEmpty(_selectedSymbol) || string.IsNullOrEmpty(_selectedSource))
            {
                MessageBox.Show("Select a symbol first", "Missing Symbol");
                return;
            }

            if (!_isOptimizeMode)
            {
                var paramInputs = new Dictionary<string, object>();
                foreach (var param in _selectedStrategy.Parameters)
                {
                    // Skipped parameters are absent from the inputs, so CreateStrategy falls back
                    // to constructor defaults for them.
                    if (!_inputControls.TryGetValue(param.Name, out var control)) continue;
                    try
                    {
                        // Parsing uses the current culture, so "1.5" fails where the decimal
                        // separator is a comma, and int.Parse rejects "2.0"; either lands in the
                        // catch below.
                        paramInputs[param.Name] = param.Type switch
                        {
                            ParameterType.Integer => int.Parse(((TextBox)control).Text),
                            ParameterType.Double => double.Parse(((TextBox)control).Text),
                            ParameterType.String => ((TextBox)control).Text,
                            ParameterType.Boolean => ((CheckBox)control).IsChecked ?? false,
                            _ => throw new InvalidOperationException()
                        };
                    }
                    catch
                    {
                        // The first unparsable value aborts the whole run; nothing is started with
                        // partial inputs.
                        MessageBox.Show($"Invalid value for {param.Label}", "Input Error");
                        return;
                    }
                }

                // Single run
                BacktestRunner.RunStrategy(this, _selectedSymbol, _selectedSource, _selectedStrategy, paramInputs, null);
            }
            else
            {
                // Optimization needs at least one range; ranges are only set through the
                // optimization dialog after a confirm.
                if (_optRanges == null || _optRanges.Count == 0)
                {
                    MessageBox.Show("Configure optimization ranges first", "No Ranges");
                    return;
                }

                // Optimization
                BacktestRunner.OptimizeStrategy(this, _selectedSymbol, _selectedSource, _selectedStrategy, _optRanges, null, null, null, null);
            }
        }

        #region Entry Filters Integration

        /// <summary>
        /// Three columns: the label and button size to content, and the badge fills the space
        /// between.
        /// </summary>
        private Grid CreateEntryFiltersLine(Action onConfigureClick)
        {
            var grid = new Grid { Margin = new Thickness(0, 5, 0, 5) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Label
            var label = new TextBlock
            {
                Text = "Entry Filters",
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 10, 0)
            };
            Grid.SetColumn(label, 0);
            grid.Children.Add(label);

            // Badge
            _filterBadge = new TextBlock
            {
                Text = "🔍 0",
                Margin = new Thickness(0, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray),
                FontSize = 12
            };
            Grid.SetColumn(_filterBadge, 1);
            grid.Children.Add(_filterBadge);

            // Configure button
            var btn = new Button
            {
                Content = "Configure...",
                Width = 100,
                HorizontalAlignment = HorizontalAlignment.Right,
                Padding = new Thickness(10, 5, 10, 5)
            };
            // The null-conditional invoke lets the button do nothing when no action was given.
            btn.Click += (s, e) => onConfigureClick?.Invoke();
            Grid.SetColumn(btn, 2);
            grid.Children.Add(btn);

            return grid;
        }

        private void OpenFilterConfigDialog()
        {
            try
            {
                // The dialog gets the strategy key, or "unknown" when none is set.
                var dialog = new BrivaNex.Views.EntryFiltersDialog(_selectedStrategy?.StrategyKey ?? "unknown")
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };

                // Cancelling leaves the badge as it was.
                if (dialog.ShowDialog() == true)
                {
                    var (longFilters, shortFilters) = dialog.GetFilterConfiguration();
                    UpdateFilterBadge(longFilters, shortFilters);
                }
            }
            catch (Exception ex)
            {
                // Any exception from building, showing or reading the dialog is reported here
                // rather than propagated.
                MessageBox.Show($"Error opening filter configuration: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void UpdateFilterBadge(Models.Filters.StrategyFilters longFilters,
                                        Models.Filters.StrategyFilters shortFilters)
        {
            // Null until GenerateInputs has built a filter row.
            if (_filterBadge == null) return;

            // A null filter set counts as zero; e.g. 2 long and 1 short give "🔍 3" in green with
            // the tooltip "Long: 2 filter(s), Short: 1 filter(s)".
            int longCount = longFilters?.CountActiveFilters() ?? 0;
            int shortCount = shortFilters?.CountActiveFilters() ?? 0;
            int totalFilters = longCount + shortCount;

            _filterBadge.Text = $"🔍 {totalFilters}";

            if (totalFilters > 0)
            {
                _filterBadge.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Colors.Green);
            }
            else
            {
                _filterBadge.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Colors.Gray);
            }

            // Update tooltip
            string tooltipText = totalFilters == 0
                ? "No filters active"
                : $"Long: {longCount} filter(s), Short: {shortCount} filter(s)";

            ToolTipService.SetToolTip(_filterBadge, tooltipText);
        }

        #endregion
    }
}
