/*
 * A modal dialog builds a parameter form at run time from an indicator or overlay definition, and
 * on Apply collects typed values and plot choices into UserInputs and PlotSelections for the
 * caller to read. The constructor looks up the definition, lays caller-supplied values over its
 * DefaultSettings, and calls GenerateInputFields. That method registers each visible control in
 * _inputFields and each plot checkbox in _plotCheckBoxes. BtnApply_Click walks the same Parameters
 * list. It fills Hidden parameters from the active chart and reads the rest back by control type,
 * and a failed number parse keeps the dialog open.
 */
using BrivaNex.Models;
using BrivaNex.WatchlistManagement;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace BrivaNex.Views
{
    public partial class IndicatorInputWindow : Window
    {
        /// <summary>
        /// Keyed by parameter name, this holds the control Apply reads from; for Symbol parameters
        /// that is the StackPanel wrapping the text box and picker button. Hidden and unknown-type
        /// parameters get no entry.
        /// </summary>
        private readonly Dictionary<string, UIElement> _inputFields = new Dictionary<string, UIElement>();
        /// <summary>
        /// Keyed by plot Name rather than DisplayName, so PlotSelections comes back with the same
        /// keys the caller passes in as currentPlotSelections.
        /// </summary>
        private readonly Dictionary<string, CheckBox> _plotCheckBoxes = new Dictionary<string, CheckBox>();
        private readonly Models.IndicatorFinalObject? _indicator;
        public Models.IndicatorFinalObject? IndicatorDefinition { get; private set; }
        public Dictionary<string, object> UserInputs { get; private set; } = new Dictionary<string, object>();
        public Dictionary<string, bool> PlotSelections { get; private set; } = new Dictionary<string, bool>();

        public IndicatorInputWindow(string indicatorName, Dictionary<string, object> currentValues = null, Dictionary<string, bool> currentPlotSelections = null)
        {
            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Indicators are looked up before overlays, so a name defined as both resolves to the
            // indicator.
            _indicator = IndicatorDefinitions.GetIndicator(indicatorName) ?? IndicatorDefinitions.GetOverlay(indicatorName);
            IndicatorDefinition = _indicator;

            // The error and close wait for Loaded so they run once the window is showing;
            // returning here leaves the form empty and UserInputs unfilled.
            if (_indicator == null)
            {
                Loaded += (s, e) =>
                {
                    MessageBox.Show("Error: Invalid indicator selected!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    DialogResult = false;
                    Close();
                };
                return;
            }

            // Merge parameter values into DefaultSettings
            if (currentValues != null)
            {
                // The defaults are copied first and then overwritten, so caller values win key by
                // key and untouched defaults stay as they were. For example, defaults {Period:14,
                // Calc On:Close} with current {Period:20} give {Period:20, Calc On:Close}. The
                // result is assigned onto the definition object returned by the lookup.
                var mergedDefaults = new Dictionary<string, object>(_indicator.DefaultSettings);
                foreach (var kvp in currentValues)
                {
                    mergedDefaults[kvp.Key] = kvp.Value;
                }
                _indicator.DefaultSettings = mergedDefaults;
            }

            TxtIndicatorName.Text = _indicator.Name;

            // Pass plot selections when generating UI
            GenerateInputFields(currentPlotSelections);
        }

        public IndicatorInputWindow(string indicatorName) : this(indicatorName, null, null)
        {
        }

        /// <summary>
        /// Each parameter becomes a grid row with a 100-pixel label column and the control in the
        /// star-sized column, and rows appear in Parameters order.
        /// </summary>
        private void GenerateInputFields(Dictionary<string, bool> currentPlotSelections = null)
        {
            DynamicInputsPanel.Children.Clear();

            foreach (var param in _indicator.Parameters)
            {
                var grid = new Grid { Margin = new Thickness(0, 5, 0, 2) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var label = new TextBlock { Text = param, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0) };
                Grid.SetColumn(label, 0);
                grid.Children.Add(label);

                UIElement input;
                // Every parameter needs an InputTypes entry here, because the indexer throws
                // KeyNotFoundException when a key is missing.
                string inputType = _indicator.InputTypes[param];

                if (inputType == "Numeric")
                {
                    var textBox = new TextBox { Width = 100 };
                    // Numeric and Dropdown parameters also need a DefaultSettings entry, while
                    // Text and Symbol parameters fall back to an empty string.
                    textBox.Text = _indicator.DefaultSettings[param].ToString();
                    input = textBox;
                }
                else if (inputType == "Dropdown")
                {
                    var combo = new ComboBox { Width = 120 };
                    // "Calc On" options come from CalcOptions. Other dropdowns use DropdownOptions
                    // and stay empty when no list exists for that name.
                    if (param == "Calc On")
                    {
                        foreach (var option in _indicator.CalcOptions)
                        {
                            combo.Items.Add(option);
                        }
                    }
                    else if (_indicator.DropdownOptions != null && _indicator.DropdownOptions.ContainsKey(param))
                    {
                        foreach (var option in _indicator.DropdownOptions[param])
                        {
                            combo.Items.Add(option);
                        }
                    }
                    // A default that equals none of the added items leaves nothing selected, and
                    // Apply then leaves that parameter out of UserInputs.
                    combo.SelectedItem = _indicator.DefaultSettings[param];
                    input = combo;
                }
                else if (inputType == "Text")
                {
                    var textBox = new TextBox { Width = 150 };
                    textBox.Text = _indicator.DefaultSettings.ContainsKey(param)
                        ? _indicator.DefaultSettings[param].ToString()
                        : "";
                    input = textBox;
                }
                else if (inputType == "Symbol")
                {
                    var panel = new StackPanel { Orientation = Orientation.Horizontal };
                    var textBox = new TextBox
                    {
                        Width = 120,
                        Text = _indicator.DefaultSettings.ContainsKey(param)
                            ? _indicator.DefaultSettings[param].ToString()
                            : ""
                    };
                    panel.Children.Add(textBox);

                    var pickerButton = new Button
                    {
                        Content = "...",
                        Width = 30,
                        Margin = new Thickness(4, 0, 0, 0)
                    };
                    // The picker is opened for the active chart's source type when a chart with a
                    // source exists, otherwise with ThirtyMin and false. Only the first selected
                    // symbol is copied into the text box.
                    pickerButton.Click += (s, ev) =>
                    {
                        var activeChart = BrivaNex.ChartWindow.ActiveChart;
                        SymbolPickerDialog dialog;
                        if (activeChart != null && !string.IsNullOrEmpty(activeChart.CurrentSource))
                        {
                            var dsType = MapSourceToDataSourceType(activeChart.CurrentSource);
                            dialog = new SymbolPickerDialog(dsType, true);
                        }
                        else
                            dialog = new SymbolPickerDialog(DataSourceType.ThirtyMin, false);

                        dialog.Owner = this;
                        if (dialog.ShowDialog() == true && dialog.SelectedSymbols.Count > 0)
                        {
                            textBox.Text = dialog.SelectedSymbols.First().Symbol;
                        }
                    };
                    panel.Children.Add(pickerButton);
                    input = panel;
                }
                else if (inputType == "Hidden")
                {
                    // No control is made for Hidden parameters; BtnApply_Click supplies their
                    // values when Apply is clicked.
                    continue; // Don't show in UI, handled automatically
                }
                else
                {
                    continue; // Skip unknown input types
                }

                _inputFields[param] = input;
                Grid.SetColumn(input, 1);
                grid.Children.Add(input);

                // Only parameters that produced a control reach this point, because Hidden and
                // unknown types skip ahead above.
                DynamicInputsPanel.Children.Add(grid);
            }

            // Add plotting checkboxes if indicator has plots
            if (_indicator.Plots != null && _indicator.Plots.Count > 0)
            {
                var plotLabel = new TextBlock
                {
                    Text = "Select Plots to Display:",
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, 10, 0, 5)
                };
                DynamicInputsPanel.Children.Add(plotLabel);

                // Use existing plot selections if available
                foreach (var plot in _indicator.Plots)
                {
                    // A plot without a Name is keyed as "Plot". Several unnamed plots therefore
                    // share one key, so the later checkbox replaces the earlier one in
                    // _plotCheckBoxes while all of them stay on screen.
                    var plotName = plot.Name ?? "Plot";
                    var displayName = !string.IsNullOrEmpty(plot.DisplayName) ? plot.DisplayName : plotName;

                    // Check if this plot was previously selected
                    bool isChecked = true; // Default to checked
                    // Plots missing from the supplied selections start checked, so a plot the
                    // caller has not seen before is shown unless the user turns it off.
                    if (currentPlotSelections != null && currentPlotSelections.ContainsKey(plotName))
                    {
                        isChecked = currentPlotSelections[plotName];
                    }

                    var checkBox = new CheckBox
                    {
                        Content = displayName,
                        IsChecked = isChecked,
                        Margin = new Thickness(0, 0, 0, 5)
                    };
                    DynamicInputsPanel.Children.Add(checkBox);
                    _plotCheckBoxes[plotName] = checkBox;
                }
            }
        }

        /// <summary>
        /// UserInputs is rebuilt on every click. A parse failure returns with it partly filled and
        /// the window still open, and the next click clears it and starts over.
        /// </summary>
        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            UserInputs.Clear();
            foreach (var param in _indicator.Parameters)
            {
                // A parameter with no InputTypes entry is treated as Numeric here.
                string inputType = _indicator.InputTypes.ContainsKey(param)
                    ? _indicator.InputTypes[param]
                    : "Numeric";

                if (inputType == "Hidden")
                {
                    var activeChart = BrivaNex.ChartWindow.ActiveChart;
                    if (param == "DataSource")
                    {
                        // Auto-inject current chart's data source
                        UserInputs[param] = activeChart?.CurrentSource
                            ?? _indicator.DefaultSettings[param]?.ToString()
                            ?? "WebEOD";
                    }
                    else if (param == "Compression")
                    {
                        // Auto-inject current chart's compression interval
                        UserInputs[param] = (double)(activeChart?.CompressionInterval ?? 0);
                    }
                    else
                    {
                        // Other hidden parameters pass the stored default through with its
                        // original type, or an empty string if there is no default.
                        UserInputs[param] = _indicator.DefaultSettings.ContainsKey(param)
                            ? _indicator.DefaultSettings[param]
                            : "";
                    }
                    continue;
                }

                // Parameters without a registered control, such as unknown types, are skipped and
                // get no UserInputs entry.
                if (_inputFields.TryGetValue(param, out UIElement input))
                {
                    if (input is TextBox textBox)
                    {
                        // Text parameters share the TextBox branch with Numeric ones, so they are
                        // stored as raw strings before the number parse is reached.
                        if (inputType == "Text")
                        {
                            UserInputs[param] = textBox.Text;
                            continue;
                        }

                        // Numbers are parsed with the current culture and stored as double, so
                        // "14" becomes 14.0. An empty or non-numeric box shows the warning below.
                        if (double.TryParse(textBox.Text, out double value))
                        {
                            UserInputs[param] = value;
                        }
                        else
                        {
                            MessageBox.Show($"Invalid value for {param}. Please enter a valid number.",
                                "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                    }
                    else if (input is StackPanel panel)
                    {
                        // Symbol type: extract value from inner TextBox
                        var symbolTextBox = panel.Children.OfType<TextBox>().FirstOrDefault();
                        // Symbol text is stored exactly as typed, including an empty string.
                        if (symbolTextBox != null)
                            UserInputs[param] = symbolTextBox.Text;
                    }
                    else if (input is ComboBox combo)
                    {
                        if (combo.SelectedItem != null)
                        {
                            // The selected item is stored in its string form, not as the item
                            // object.
                            UserInputs[param] = combo.SelectedItem.ToString();
                        }
                    }
                }
            }

            // Save plot selections
            foreach (var plotCheck in _plotCheckBoxes)
            {
                // A checkbox in the indeterminate state counts as unselected.
                PlotSelections[plotCheck.Key] = plotCheck.Value.IsChecked ?? false;
            }

            // The caller should read UserInputs and PlotSelections only when ShowDialog returns
            // true.
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Matching is exact and case-sensitive, and any other string falls back to WebEOD. For
        /// example, "30min" maps to ThirtyMin, while "30Min" maps to WebEOD.
        /// </summary>
        private static BrivaNex.WatchlistManagement.DataSourceType MapSourceToDataSourceType(string source)
        {
            return source switch
            {
                "Web30m" => BrivaNex.WatchlistManagement.DataSourceType.Web30Min,
                "WebEOD" => BrivaNex.WatchlistManagement.DataSourceType.WebEOD,
                "Web5m" => BrivaNex.WatchlistManagement.DataSourceType.Web5Min,
                "30min" => BrivaNex.WatchlistManagement.DataSourceType.ThirtyMin,
                "5min" => BrivaNex.WatchlistManagement.DataSourceType.FiveMin,
                "eod" => BrivaNex.WatchlistManagement.DataSourceType.EndOfDay,
                _ => BrivaNex.WatchlistManagement.DataSourceType.WebEOD
            };
        }
    }
}
