/*
 * Builds a WPF parameter form in code from a StrategyDefinition: one labelled row per parameter,
 * an entry-filter line, and Cancel/OK buttons pinned below a scrolling area. Each control starts
 * from the value in the existing-parameter dictionary when that dictionary holds the parameter's
 * name, and from the definition's default otherwise. Controls are kept in _controls by parameter
 * name so that CollectParameters, run on OK, can read them back, convert each one by its declared
 * type and fill Parameters. Only a pass with no conversion errors sets CustomDialogResult to true
 * and closes the window. The Configure button opens a separate filter dialog and shows the
 * dialog's result as a count badge.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using BrivaNex.Backtest;

namespace BrivaNex.StrategyManagement.Views
{
    /// <summary>
    /// Simple dialog for entering strategy parameters
    /// </summary>
    public class SimpleStrategyInputWindow : Window
    {
        /// <summary>
        /// Rebuilt on every OK click, so read it after the window closes with CustomDialogResult
        /// true.
        /// </summary>
        public Dictionary<string, object> Parameters { get; private set; } = new Dictionary<string, object>();
        /// <summary>
        /// Keyed by parameter name, so if two parameters share a name the later control replaces
        /// the earlier one and only the later one is read back.
        /// </summary>
        private readonly Dictionary<string, FrameworkElement> _controls = new Dictionary<string, FrameworkElement>();
        /// <summary>
        /// Never null after construction, so the lookups in the constructor need no null checks.
        /// </summary>
        private readonly Dictionary<string, object> _existingParameters;
        /// <summary>
        /// Handed to the entry-filter dialog's constructor when Configure is clicked.
        /// </summary>
        private readonly string _strategyKey;
        /// <summary>
        /// Kept separate from Window.DialogResult: false after Cancel, true after a successful OK,
        /// and still null if the window is closed any other way, such as from the title bar.
        /// </summary>
        public bool? CustomDialogResult { get; private set; }

        /// <summary>
        /// Delegates with no existing values, so every control starts from the definition defaults.
        /// </summary>
        public SimpleStrategyInputWindow(StrategyDefinition definition) : this(definition, null) { }

        public SimpleStrategyInputWindow(StrategyDefinition definition, Dictionary<string, object> existingParameters)
        {
            _existingParameters = existingParameters ?? new Dictionary<string, object>();
            _strategyKey = definition?.StrategyKey ?? "unknown";
            Title = $"Configure {definition.DisplayName}";
            Width = 400;
            Height = 500;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // Create grid to hold scrollable content and fixed buttons
            var mainGrid = new Grid();
            // The star row takes all remaining height for the scrolling content and the Auto row
            // sizes to the buttons, so the buttons stay visible however many parameter rows there
            // are.
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // ScrollViewer for content
            var scrollViewer = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var mainStack = new StackPanel { Margin = new Thickness(10) };
            scrollViewer.Content = mainStack;
            Grid.SetRow(scrollViewer, 0);
            mainGrid.Children.Add(scrollViewer);

            // Title
            var titleBlock = new TextBlock
            {
                Text = definition.DisplayName,
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 10)
            };
            mainStack.Children.Add(titleBlock);

            // Description if exists
            if (!string.IsNullOrEmpty(definition.Description))
            {
                var descBlock = new TextBlock
                {
                    Text = definition.Description,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 15)
                };
                mainStack.Children.Add(descBlock);
            }

            // Parameters section
            var paramLabel = new TextBlock
            {
                Text = "Parameters",
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 5)
            };
            mainStack.Children.Add(paramLabel);

            // Create parameter controls
            foreach (var param in definition.Parameters)
            {
                var row = new Grid { Margin = new Thickness(0, 5, 0, 5) };
                // The 1.5 : 1 ratio gives the label 60% of the row width (1.5 / 2.5) and the
                // control 40%.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.5, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var label = new TextBlock
                {
                    Text = param.Label,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 10, 0)
                };
                Grid.SetColumn(label, 0);
                row.Children.Add(label);

                // Create appropriate control based on type - use existing parameters if available
                object valueToUse = _existingParameters.ContainsKey(param.Name) ?
                    _existingParameters[param.Name] : param.DefaultValue;

                FrameworkElement control;
                switch (param.Type)
                {
                    case ParameterType.Boolean:
                        var checkBox = new CheckBox
                        {
                            IsChecked = valueToUse != null ? Convert.ToBoolean(valueToUse) : Convert.ToBoolean(param.DefaultValue),
                            VerticalAlignment = VerticalAlignment.Center,
                            HorizontalAlignment = HorizontalAlignment.Left
                        };
                        control = checkBox;
                        break;

                    // A plain text box; nothing is validated until CollectParameters parses it on
                    // OK.
                    case ParameterType.Integer:
                        var intBox = new TextBox
                        {
                            Text = valueToUse?.ToString() ?? param.DefaultValue?.ToString() ?? "",
                            VerticalAlignment = VerticalAlignment.Center,
                            HorizontalAlignment = HorizontalAlignment.Stretch
                        };
                        control = intBox;
                        break;

                    // Double, String and any other type also get a text box, which is why
                    // CollectParameters can cast every non-boolean control to TextBox.
                    default:
                        var textBox = new TextBox
                        {
                            Text = valueToUse?.ToString() ?? param.DefaultValue?.ToString() ?? "",
                            VerticalAlignment = VerticalAlignment.Center,
                            HorizontalAlignment = HorizontalAlignment.Stretch
                        };
                        control = textBox;
                        break;
                }

                Grid.SetColumn(control, 1);
                row.Children.Add(control);
                // Registers the control under the parameter name so CollectParameters can find it
                // again.
                _controls[param.Name] = control;

                mainStack.Children.Add(row);
            }

            // Entry Filters Section
            mainStack.Children.Add(new Separator { Margin = new Thickness(0, 15, 0, 10) });

            // The lambda lets the line's Configure button call back into this window without the
            // line knowing about the dialog.
            var filtersLine = CreateEntryFiltersLine(() => OpenFilterConfigDialog());
            mainStack.Children.Add(filtersLine);

            // Button panel
            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(10)
            };

            var cancelButton = new Button
            {
                Content = "Cancel",
                Padding = new Thickness(20, 5, 20, 5),
                Margin = new Thickness(0, 0, 10, 0)
            };
            // Parameters is not touched here, so it keeps whatever the last failed OK attempt left
            // in it, or stays empty if OK was never clicked.
            cancelButton.Click += (s, e) => {
                CustomDialogResult = false;
                Close();
            };

            // IsDefault lets Enter trigger OK from anywhere in the form.
            var okButton = new Button
            {
                Content = "OK",
                Padding = new Thickness(20, 5, 20, 5),
                IsDefault = true
            };
            okButton.Click += (s, e) => {
                // On a conversion failure the window stays open with the error message shown, so
                // the user can correct the value and press OK again.
                if (CollectParameters(definition.Parameters))
                {
                    CustomDialogResult = true;
                    Close();
                }
            };

            buttonPanel.Children.Add(cancelButton);
            buttonPanel.Children.Add(okButton);

            // Add button panel to the grid (fixed position)
            Grid.SetRow(buttonPanel, 1);
            mainGrid.Children.Add(buttonPanel);
            Content = mainGrid;
        }

        /// <summary>
        /// Clears Parameters, then walks the definitions in order and converts each control's
        /// content by type. The first failure shows a message and returns false, leaving Parameters
        /// with only the entries converted before it. A definition whose name has no control is
        /// skipped silently.
        /// </summary>
        private bool CollectParameters(List<StrategyParameter> parameterDefs)
        {
            Parameters.Clear();

            foreach (var param in parameterDefs)
            {
                if (_controls.TryGetValue(param.Name, out var control))
                {
                    try
                    {
                        object value;
                        switch (param.Type)
                        {
                            case ParameterType.Integer:
                                // int.Parse uses the current culture: "12" gives 12, while "12.5",
                                // an empty box or a number outside the int range throws, and the
                                // throw is caught below.
                                value = int.Parse(((TextBox)control).Text);
                                break;

                            case ParameterType.Double:
                                // Uses the current culture's decimal separator, so "1.5" parses
                                // only where the period is that separator.
                                value = double.Parse(((TextBox)control).Text);
                                break;

                            case ParameterType.Boolean:
                                // A cleared or indeterminate checkbox (null) is stored as false.
                                value = ((CheckBox)control).IsChecked ?? false;
                                break;

                            case ParameterType.String:
                            default:
                                value = ((TextBox)control).Text;
                                break;
                        }

                        Parameters[param.Name] = value;
                    }
                    catch (Exception ex)
                    {
                        // Names the offending parameter by its label and includes the parser's
                        // message.
                        MessageBox.Show($"Invalid value for {param.Label}: {ex.Message}",
                            "Parameter Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Assigned by CreateEntryFiltersLine during construction; UpdateFilterBadge checks for
        /// null before using it.
        /// </summary>
        private TextBlock _filterBadge;

        /// <summary>
        /// Three columns: the label sized to its text, the badge filling the middle, and the
        /// Configure button sized to itself at the right.
        /// </summary>
        private Grid CreateEntryFiltersLine(Action onConfigureClick)
        {
            var grid = new Grid { Margin = new Thickness(0, 5, 0, 5) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // "Entry Filters" label
            var filterLabel = new TextBlock
            {
                Text = "Entry Filters",
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 10, 0)
            };
            Grid.SetColumn(filterLabel, 0);
            grid.Children.Add(filterLabel);

            // Filter count badge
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

            // "Configure..." button
            var configButton = new Button
            {
                Content = "Configure...",
                Width = 100,
                HorizontalAlignment = HorizontalAlignment.Right,
                Padding = new Thickness(10, 5, 10, 5)
            };
            // The null-conditional call makes the button do nothing if no action was supplied.
            configButton.Click += (s, e) => onConfigureClick?.Invoke();
            Grid.SetColumn(configButton, 2);
            grid.Children.Add(configButton);

            return grid;
        }

        /// <summary>
        /// Shows the filter dialog modally, owned by the window that contains this one, and updates
        /// the badge only when the dialog returns true. Any exception while creating or showing the
        /// dialog is reported in a message box, so the parameter form stays open.
        /// </summary>
        private void OpenFilterConfigDialog()
        {
            try
            {
                // Open EntryFiltersDialog for this strategy
                var dialog = new BrivaNex.Views.EntryFiltersDialog(_strategyKey)
                {
                    Owner = Window.GetWindow(this),
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };

                if (dialog.ShowDialog() == true)
                {
                    // Get filter configuration and update badge
                    var (longFilters, shortFilters) = dialog.GetFilterConfiguration();
                    UpdateFilterBadge(longFilters, shortFilters);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error opening filter configuration: {ex.Message}",
                              "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Adds up the active filters on both sides, counting a null side as 0. For example, 2 long
        /// and 1 short give "🔍 3" in green with the tooltip "Long: 2 filter(s), Short: 1
        /// filter(s)"; 0 in total gives gray and "No filters active".
        /// </summary>
        private void UpdateFilterBadge(BrivaNex.Models.Filters.StrategyFilters longFilters, BrivaNex.Models.Filters.StrategyFilters shortFilters)
        {
            if (_filterBadge == null) return;

            var longCount = longFilters?.CountActiveFilters() ?? 0;
            var shortCount = shortFilters?.CountActiveFilters() ?? 0;
            var totalCount = longCount + shortCount;

            _filterBadge.Text = $"🔍 {totalCount}";

            if (totalCount > 0)
            {
                _filterBadge.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green);
            }
            else
            {
                _filterBadge.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray);
            }

            // Update tooltip
            var tooltip = totalCount == 0 ? "No filters active" :
                         $"Long: {longCount} filter(s), Short: {shortCount} filter(s)";
            ToolTipService.SetToolTip(_filterBadge, tooltip);
        }
    }
}
