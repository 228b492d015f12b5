/*
 * Builds a borderless tool window that lists the indicators and overlays applied to one chart in
 * two grids, plus static helpers that edit or remove those elements. SetChartWindow must be called
 * before the lists fill. LoadChartElements then reads indicators from ChartElementManager and
 * overlays from the chart's appliedOverlays, wrapping each in a ChartElementViewModel that keeps
 * the element and a lookup key. Ticking a row's Visible box raises PropertyChanged, and
 * Element_VisibilityChanged then shows or hides the matching chart series. The Edit and Delete
 * buttons take the selected row's key and pass it to the static helpers, which find the element
 * again, change it on the chart and report success so the handler can update the row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.ObjectModel;
using System.ComponentModel;
using BrivaNex.Models;
using BrivaNex.Views;

namespace BrivaNex
{
    public class ChartElementsPanel : Window
    {
        /// <summary>
        /// Set only through SetChartWindow; while it is null, LoadChartElements leaves both lists
        /// empty.
        /// </summary>
        private ChartWindow _chartWindow;
        /// <summary>
        /// Bound directly as the ItemsSource of the Indicators grid, so adding or removing items
        /// here updates that grid; DeleteIndicatorInvisibly also reads its order and count.
        /// </summary>
        private ObservableCollection<ChartElementViewModel> indicators = new ObservableCollection<ChartElementViewModel>();
        /// <summary>
        /// Bound as the ItemsSource of the Overlays grid; its rows are rebuilt on each load and one
        /// is removed after each successful delete.
        /// </summary>
        private ObservableCollection<ChartElementViewModel> overlays = new ObservableCollection<ChartElementViewModel>();
        
        // Public property to get indicators
        public IReadOnlyList<ChartElementViewModel> Indicators => indicators;
        
        // Public property to get overlays
        public IReadOnlyList<ChartElementViewModel> Overlays => overlays;

        /// <summary>
        /// Builds the whole visual tree in code; both lists stay empty until SetChartWindow
        /// supplies a chart.
        /// </summary>
        public ChartElementsPanel()
        {
            InitializeComponent();
            SetupWindow();
        }

        /// <summary>
        /// With WindowStyle None and transparency allowed, the window has no system title bar, so
        /// the 30-pixel custom bar supplies the close button and, through DragMove on a left press,
        /// window dragging. The tree is mainGrid holding the title bar and then contentGrid, which
        /// holds the tab control and then the buttons. FindTabControl depends on that child order,
        /// and the Edit and Delete handlers depend on the Indicators tab being added first (index
        /// 0).
        /// </summary>
        private void InitializeComponent()
        {
            Title = "Chart Elements Manager";
            Width = 550;
            Height = 400;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            SetResourceReference(BackgroundProperty, "MainBackgroundBrush");
            SetResourceReference(BorderBrushProperty, "BorderBrush");
            BorderThickness = new Thickness(1);
            ResizeMode = ResizeMode.CanResize;

            // Main grid
            var mainGrid = new Grid();
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(30) }); // Title bar
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // Content
            
            // Title bar
            var titleBar = new Grid();
            titleBar.SetResourceReference(Panel.BackgroundProperty, "PanelBackgroundBrush");
            
            var titleText = new TextBlock
            {
                Text = "Chart Elements Manager",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0),
                FontWeight = FontWeights.Bold
            };

            var closeButton = new Button
            {
                Content = "?",
                Width = 30,
                Height = 30,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0)
            };
            closeButton.Click += CloseButton_Click;

            titleBar.Children.Add(titleText);
            titleBar.Children.Add(closeButton);
            Grid.SetRow(titleBar, 0);

            // Content area with tabs
            var tabControl = new TabControl();
            
            // Indicators Tab
            var indicatorsTab = new TabItem { Header = "Indicators" };
            var indicatorsDataGrid = CreateElementsDataGrid();
            indicatorsDataGrid.ItemsSource = indicators;
            indicatorsTab.Content = indicatorsDataGrid;
            
            // Overlays Tab
            var overlaysTab = new TabItem { Header = "Overlays" };
            var overlaysDataGrid = CreateElementsDataGrid();
            overlaysDataGrid.ItemsSource = overlays;
            overlaysTab.Content = overlaysDataGrid;
            
            tabControl.Items.Add(indicatorsTab);
            tabControl.Items.Add(overlaysTab);
            Grid.SetRow(tabControl, 1);

            // Buttons panel
            var buttonsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 0, 5)
            };

            var editButton = new Button
            {
                Content = "Edit",
                Width = 75,
                Margin = new Thickness(5, 0, 0, 0),
                Padding = new Thickness(5)
            };
            editButton.Click += EditButton_Click;

            var deleteButton = new Button
            {
                Content = "Delete",
                Width = 75,
                Margin = new Thickness(5, 0, 5, 0),
                Padding = new Thickness(5)
            };
            deleteButton.Click += DeleteButton_Click;

            buttonsPanel.Children.Add(editButton);
            buttonsPanel.Children.Add(deleteButton);

            // Combine content and buttons
            var contentGrid = new Grid();
            contentGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            contentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            contentGrid.Children.Add(tabControl);
            contentGrid.Children.Add(buttonsPanel);
            Grid.SetRow(tabControl, 0);
            Grid.SetRow(buttonsPanel, 1);

            // Add all to main grid
            mainGrid.Children.Add(titleBar);
            mainGrid.Children.Add(contentGrid);
            Grid.SetRow(titleBar, 0);
            Grid.SetRow(contentGrid, 1);

            Content = mainGrid;

            // Allow dragging
            titleBar.MouseLeftButtonDown += (s, e) => { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove(); };
        }

        /// <summary>
        /// Links the panel to a chart and at once rebuilds both lists from it; calling it again
        /// with another chart replaces every row.
        /// </summary>
        public void SetChartWindow(ChartWindow chartWindow)
        {
            _chartWindow = chartWindow;
            LoadChartElements();
        }

        /// <summary>
        /// Both tabs get their grid from here, so their columns match. Rows cannot be added or
        /// deleted through the grid itself, so removal goes only through the Delete button.
        /// </summary>
        private DataGrid CreateElementsDataGrid()
        {
            var dataGrid = new DataGrid
            {
                AutoGenerateColumns = false,
                Margin = new Thickness(5),
                IsReadOnly = false,
                SelectionMode = DataGridSelectionMode.Single,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };

            // Add columns
            dataGrid.Columns.Add(new DataGridTextColumn 
            { 
                Header = "Name", 
                Binding = new System.Windows.Data.Binding("Name"),
                Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                MinWidth = 100
            });
            
            // With widths of 1 star and 2 stars, Key Parameters takes twice the share of spare
            // width that Name gets; the MinWidth values hold when the window is narrow.
            dataGrid.Columns.Add(new DataGridTextColumn 
            { 
                Header = "Key Parameters", 
                Binding = new System.Windows.Data.Binding("KeyParameters"),
                Width = new DataGridLength(2, DataGridLengthUnitType.Star),
                MinWidth = 150
            });
            
            // TwoWay writes a checkbox click back to IsVisible on the row, whose PropertyChanged
            // then drives Element_VisibilityChanged.
            var visibilityChk = new DataGridCheckBoxColumn
            {
                Header = "Visible",
                Binding = new System.Windows.Data.Binding("IsVisible") { Mode = System.Windows.Data.BindingMode.TwoWay },
                Width = new DataGridLength(50)
            };
            dataGrid.Columns.Add(visibilityChk);
            
            dataGrid.Columns.Add(new DataGridTextColumn 
            { 
                Header = "Status", 
                Binding = new System.Windows.Data.Binding("Status"),
                Width = new DataGridLength(80)
            });

            return dataGrid;
        }

        private void SetupWindow()
        {
        }

        /// <summary>
        /// Rebuilds both lists from scratch. Clearing comes before the null check, so a panel
        /// without a chart shows empty grids rather than stale rows.
        /// </summary>
        public void LoadChartElements()
        {
            indicators.Clear();
            overlays.Clear();

            if (_chartWindow == null) return;

            // Load indicators from ChartElementManager
            var chartIndicators = ChartElementManager.Instance.GetIndicatorsForChart(_chartWindow);
            foreach (var indicator in chartIndicators)
            {
                // Format key parameters from CalculationParameters or DefaultSettings
                string keyParams = "";
                // Each pair becomes "Key: Value, " and the last two characters are cut, so
                // {Period: 14, Source: Close} turns into "Period: 14, Source: Close". Non-empty
                // CalculationParameters win; a null or empty one falls back to DefaultSettings,
                // and if neither gives pairs the text stays empty.
                if (indicator.CalculationParameters != null && indicator.CalculationParameters.Count > 0)
                {
                    foreach (var param in indicator.CalculationParameters)
                    {
                        keyParams += $"{param.Key}: {param.Value}, ";
                    }
                    // Remove trailing comma and space
                    if (keyParams.Length > 2)
                        keyParams = keyParams.Substring(0, keyParams.Length - 2);
                }
                else if (indicator.DefaultSettings != null)
                {
                    foreach (var setting in indicator.DefaultSettings)
                    {
                        keyParams += $"{setting.Key}: {setting.Value}, ";
                    }
                    // Remove trailing comma and space
                    if (keyParams.Length > 2)
                        keyParams = keyParams.Substring(0, keyParams.Length - 2);
                }

                // IsVisible is set to true before the change handler is attached at the end of
                // this method, so building rows does not touch the chart's series.
                indicators.Add(new ChartElementViewModel
                {
                    Name = indicator.Name,
                    KeyParameters = keyParams,
                    IsVisible = true, // All indicators are visible by default
                    Status = "Ready",
                    Element = indicator,
                    UniqueKey = indicator.UniqueKey // Store for easy identification
                });
            }

            // Load overlays from ChartWindow.appliedOverlays
            if (_chartWindow != null && _chartWindow.appliedOverlays != null)
            {
                // Overlays come from the chart's own list, not from ChartElementManager; a null
                // list leaves this tab empty while indicators still load.
                foreach (var overlay in _chartWindow.appliedOverlays)
                {
                    string keyParams = "";
                    
                    // Format key parameters from UserInputs
                    if (overlay.UserInputs != null)
                    {
                        foreach (var input in overlay.UserInputs)
                        {
                            keyParams += $"{input.Key}: {input.Value}, ";
                        }
                        // Remove trailing comma and space
                        if (keyParams.Length > 2)
                            keyParams = keyParams.Substring(0, keyParams.Length - 2);
                    }

                    // Special handling for TradeSignals overlay
                    string displayName = overlay.OverlayName;
                    // The TradeSignals overlay gets a fixed display name and status;
                    // EditButton_Click also checks that name and refuses to edit it.
                    string displayStatus = "Ready";
                    if (overlay.OverlayName == "TradeSignals")
                    {
                        displayName = "?? Backtest Results";
                        displayStatus = "System Generated";
                    }

                    // The key is the overlay's GUID in "N" format (32 hex digits, no hyphens), the
                    // form the edit and delete helpers compare against and the series tag filter
                    // uses.
                    overlays.Add(new ChartElementViewModel
                    {
                        Name = displayName,
                        KeyParameters = keyParams,
                        IsVisible = true, // All applied overlays are visible by default
                        Status = displayStatus,
                        Element = overlay,
                        UniqueKey = overlay.Id.ToString("N") // Use the unique GUID ID for identification
                    });
                }
            }

            // Each row's Visible checkbox shows or hides its element on the chart.
            foreach (var element in indicators.Concat(overlays))
                element.PropertyChanged += Element_VisibilityChanged;
        }

        /// <summary>
        /// Acts only on IsVisible changes; KeyParameters changes raise the same event and are
        /// dropped by the first check.
        /// </summary>
        private void Element_VisibilityChanged(object sender, PropertyChangedEventArgs e)
        {
            // For an overlay, the tag prefix is "iid:", then its N-format Id, then "|", so series
            // of overlays with other Ids never match; a series with a null tag is compared as an
            // empty string.
            if (e.PropertyName != nameof(ChartElementViewModel.IsVisible) || !(sender is ChartElementViewModel element)) return;

            // An indicator's panel holds only its own series; an overlay's series on the price
            // chart carry its "iid:" tag.
            var series = element.Element is IndicatorFinalObject indicator
                ? indicator.AssociatedSubchart?.RenderableSeries.ToList()
                : _chartWindow?.sciChart.RenderableSeries.Where(s => (s.DataSeries?.Tag?.ToString() ?? "").StartsWith($"iid:{((OverlayData)element.Element).Id:N}|")).ToList();
            // A missing subchart or an unlinked chart gives null, and the toggle then leaves the
            // chart unchanged.
            if (series == null) return;
            // Every matched series takes the row's value, so all plots of one element show or hide
            // together.
            foreach (var s in series) s.IsVisible = element.IsVisible;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Reads the selection from the grid in the active tab. Indicators go through
        /// EditIndicatorInvisibly and overlays through EditOverlayByIdInvisibly, both keyed by
        /// UniqueKey. On success the row's Key Parameters text is rebuilt; any false result,
        /// including a cancelled dialog, shows the error message.
        /// </summary>
        private void EditButton_Click(object sender, RoutedEventArgs e)
        {
            var tabControl = FindTabControl();
            if (tabControl == null) return;

            ChartElementViewModel selectedItem = null;
            bool isIndicator = false;

            if (tabControl.SelectedIndex == 0) // Indicators tab
            {
                var dataGrid = tabControl.SelectedContent as DataGrid;
                if (dataGrid != null)
                {
                    selectedItem = dataGrid.SelectedItem as ChartElementViewModel;
                    isIndicator = true;
                }
            }
            else // Overlays tab
            {
                var dataGrid = tabControl.SelectedContent as DataGrid;
                if (dataGrid != null)
                {
                    selectedItem = dataGrid.SelectedItem as ChartElementViewModel;
                    isIndicator = false;
                }
            }

            if (selectedItem != null)
            {
                bool success = false;
                if (isIndicator)
                {
                    // Use the UniqueKey to edit the specific indicator instance
                    success = ChartElementsPanel.EditIndicatorInvisibly(selectedItem.UniqueKey, _chartWindow);
                    // The text is rebuilt from DefaultSettings, the dictionary the edit dialog
                    // writes into, with the same "Key: Value" joining as LoadChartElements.
                    if (success)
                    {
                        // Update the key parameters in the UI
                        if (selectedItem.Element is IndicatorFinalObject updatedIndicator && updatedIndicator.DefaultSettings != null)
                        {
                            string newKeyParams = "";
                            foreach (var setting in updatedIndicator.DefaultSettings)
                            {
                                newKeyParams += $"{setting.Key}: {setting.Value}, ";
                            }
                            if (newKeyParams.Length > 2)
                                newKeyParams = newKeyParams.Substring(0, newKeyParams.Length - 2);
                            selectedItem.KeyParameters = newKeyParams;
                        }
                        MessageBox.Show($"Indicator {selectedItem.Name} has been updated.", "Update Complete", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                else
                {
                    // Check if this is the TradeSignals overlay
                    if (selectedItem.Element is OverlayData overlayData && overlayData.OverlayName == "TradeSignals")
                    {
                        MessageBox.Show("Backtest results cannot be edited. Use the delete option to remove them.", "Cannot Edit", MessageBoxButton.OK, MessageBoxImage.Information);
                        // Returning here skips the shared failure message below, so only this
                        // notice appears.
                        return;
                    }
                    
                    // Use the UniqueKey to edit the specific overlay instance
                    success = ChartElementsPanel.EditOverlayByIdInvisibly(selectedItem.UniqueKey, _chartWindow);
                    // The text is rebuilt from UserInputs, which EditOverlayInstance has refilled
                    // with the dialog's values.
                    if (success)
                    {
                        // Update the key parameters in the UI
                        if (selectedItem.Element is OverlayData updatedOverlay && updatedOverlay.UserInputs != null)
                        {
                            string newKeyParams = "";
                            foreach (var input in updatedOverlay.UserInputs)
                            {
                                newKeyParams += $"{input.Key}: {input.Value}, ";
                            }
                            if (newKeyParams.Length > 2)
                                newKeyParams = newKeyParams.Substring(0, newKeyParams.Length - 2);
                            selectedItem.KeyParameters = newKeyParams;
                        }
                        MessageBox.Show($"Overlay {selectedItem.Name} has been updated.", "Update Complete", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }

                if (!success)
                {
                    MessageBox.Show($"Error: Could not edit the selected element.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                MessageBox.Show("Please select an element to edit.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Asks for confirmation, then calls the delete helper for the active tab and removes the
        /// row only after the helper reports success.
        /// </summary>
        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            var tabControl = FindTabControl();
            if (tabControl == null) return;

            ChartElementViewModel selectedItem = null;

            if (tabControl.SelectedIndex == 0) // Indicators tab
            {
                var dataGrid = tabControl.SelectedContent as DataGrid;
                if (dataGrid != null)
                {
                    selectedItem = dataGrid.SelectedItem as ChartElementViewModel;
                }
            }
            else // Overlays tab
            {
                var dataGrid = tabControl.SelectedContent as DataGrid;
                if (dataGrid != null)
                {
                    selectedItem = dataGrid.SelectedItem as ChartElementViewModel;
                }
            }

            if (selectedItem != null)
            {
                var result = MessageBox.Show($"Remove {selectedItem.Name} from chart?", "Confirm Deletion", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    bool success = false;
                    if (tabControl.SelectedIndex == 0) // Indicators tab
                    {
                        success = ChartElementsPanel.DeleteIndicatorInvisibly(selectedItem.UniqueKey, _chartWindow, indicators);
                        if (success)
                        {
                            // Removed only after the helper has run, since
                            // DeleteIndicatorInvisibly reads this collection's count and the row's
                            // index.
                            indicators.Remove(selectedItem);
                        }
                    }
                    else // Overlays tab
                    {
                        success = ChartElementsPanel.DeleteOverlayByIdInvisibly(selectedItem.UniqueKey, _chartWindow);
                        if (success)
                        {
                            overlays.Remove(selectedItem);
                        }
                    }

                    if (success)
                    {
                        MessageBox.Show($"{selectedItem.Name} has been removed.", "Element Removed", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show($"Error: Could not delete the selected element.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            else
            {
                MessageBox.Show("Please select an element to delete.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Clamps the row count to the range 1 to 3: 0 rows gives 1, 2 gives 2, 5 gives 3.
        /// DeleteIndicatorInvisibly computes the same value inline.
        /// </summary>
        private int CountActiveSubplots()
        {
            // Count all indicators as they all have subcharts now
            int indicatorCount = indicators.Count;
            return Math.Min(3, Math.Max(1, indicatorCount));
        }

        /// <summary>
        /// Gives -1 when the row is not in the list, as IndexOf does.
        /// </summary>
        private int GetSubplotIndex(ChartElementViewModel viewModel)
        {
            // Return the actual index in the indicators collection
            return indicators.IndexOf(viewModel);
        }

        /// <summary>
        /// Walks the tree built by InitializeComponent: the second child of the window's grid, then
        /// that grid's first child. If those children are reordered, this returns null and both
        /// button handlers do nothing.
        /// </summary>
        private TabControl FindTabControl()
        {
            var mainGrid = Content as Grid;
            if (mainGrid?.Children.Count >= 2)
            {
                var contentGrid = mainGrid.Children[1] as Grid;
                if (contentGrid?.Children.Count >= 1)
                {
                    return contentGrid.Children[0] as TabControl;
                }
            }
            return null;
        }

        // Public methods for other panels to call
        public static bool EditIndicatorInvisibly(string indicatorUniqueKey, ChartWindow chartWindow)
        {
            // The indicator is looked up again in ChartElementManager by key, so one no longer
            // registered for this chart gives false.
            if (chartWindow == null || string.IsNullOrEmpty(indicatorUniqueKey))
                return false;

            // Find the indicator using its unique key
            var indicators = ChartElementManager.Instance.GetIndicatorsForChart(chartWindow);
            var indicator = indicators.FirstOrDefault(i => i.UniqueKey == indicatorUniqueKey);
            
            if (indicator == null)
                return false;

            // Open the input dialog with the indicator's current settings and plot selections
            var editWindow = new IndicatorInputWindow(indicator.Name, indicator.DefaultSettings, indicator.PlotSelections);

            // Only a true dialog result counts; false or null from ShowDialog is treated as a
            // cancel.
            if (editWindow.ShowDialog() == true)
            {
                // Merge the new parameters into the stored settings
                if (indicator.DefaultSettings != null)
                {
                    // New values are merged: keys the dialog returns overwrite or add, and keys it
                    // omits keep their old values. When DefaultSettings is null, the dialog's
                    // inputs are not stored.
                    foreach (var kvp in editWindow.UserInputs)
                    {
                        indicator.DefaultSettings[kvp.Key] = kvp.Value;
                    }
                }

                // Replace the plot selections when the dialog returned any
                if (editWindow.PlotSelections.Count > 0)
                {
                    // Copied into a new dictionary, so the indicator does not share the dialog's
                    // collection; an empty result keeps the old selections.
                    indicator.PlotSelections = new Dictionary<string, bool>(editWindow.PlotSelections);
                }

                // Refresh this specific indicator on the chart using its unique key
                chartWindow.RefreshSingleIndicator(indicator.UniqueKey, indicator.DefaultSettings);

                // The chart has been redrawn from the merged DefaultSettings by this point.
                return true;
            }

            return false; // User cancelled
        }

        public static bool EditOverlayByIdInvisibly(string overlayInstanceId, ChartWindow chartWindow)
        {
            // Overlays are matched by GUID, so two overlays with the same name stay distinct.
            if (chartWindow == null || string.IsNullOrEmpty(overlayInstanceId) || chartWindow.appliedOverlays == null)
                return false;

            // Find the overlay using the unique GUID ID
            var overlay = chartWindow.appliedOverlays.FirstOrDefault(o => o.Id.ToString("N") == overlayInstanceId);
            
            if (overlay == null)
                return false;

            return EditOverlayInstance(overlay, chartWindow);
        }

        // Keep the old method for backward compatibility, but it will find the first match
        public static bool EditOverlayInvisibly(string overlayName, ChartWindow chartWindow)
        {
            // Matches by name, so when several overlays share a name only the first in
            // appliedOverlays is edited.
            if (chartWindow == null || string.IsNullOrEmpty(overlayName) || chartWindow.appliedOverlays == null)
                return false;

            // Find the first overlay that matches the name (for backward compatibility)
            var overlay = chartWindow.appliedOverlays.FirstOrDefault(o => o.OverlayName == overlayName);
            
            if (overlay == null)
                return false;

            return EditOverlayInstance(overlay, chartWindow);
        }

        /// <summary>
        /// Unlike the indicator path, inputs are replaced, not merged: the existing dictionary is
        /// cleared and refilled, so a key the dialog omits is dropped. Refilling in place keeps the
        /// same dictionary object on the overlay; a null dictionary is replaced with a copy. The
        /// dialog gets no plot selections to start from.
        /// </summary>
        private static bool EditOverlayInstance(OverlayData overlay, ChartWindow chartWindow)
        {
            // Open the input dialog with the overlay's current inputs
            var editWindow = new IndicatorInputWindow(overlay.OverlayName, overlay.UserInputs, null);

            if (editWindow.ShowDialog() == true)
            {
                // Update the overlay with new settings
                if (overlay.UserInputs != null)
                {
                    overlay.UserInputs.Clear();
                    foreach (var kvp in editWindow.UserInputs)
                    {
                        overlay.UserInputs[kvp.Key] = kvp.Value;
                    }
                }
                else
                {
                    overlay.UserInputs = new Dictionary<string, object>(editWindow.UserInputs);
                }

                // Refresh this specific overlay instance on the chart
                chartWindow.RefreshSingleOverlay(overlay, overlay.UserInputs);

                // Apply plot visibility when the dialog returned any selections
                if (editWindow.PlotSelections.Count > 0)
                {
                    // Plot visibility is applied after RefreshSingleOverlay, and only when the
                    // dialog returned selections.
                    chartWindow.UpdateOverlayPlotVisibility(overlay, editWindow.PlotSelections);
                }

                return true;
            }

            return false; // User cancelled
        }

        /// <summary>
        /// Needs the collection the panel shows, with the target row still in it. The subchart
        /// value is the row count clamped to 1 to 3, and the position is the row's index, both
        /// taken before removal. With 4 rows and the third deleted, RemoveIndicatorSubchart gets 3
        /// and 2. The row is left for the caller to remove.
        /// </summary>
        public static bool DeleteIndicatorInvisibly(string indicatorUniqueKey, ChartWindow chartWindow, ObservableCollection<ChartElementViewModel> uiIndicators)
        {
            if (chartWindow == null || string.IsNullOrEmpty(indicatorUniqueKey) || uiIndicators == null)
                return false;

            // Find the UI element to get its index for chart removal
            var uiElement = uiIndicators.FirstOrDefault(ui => ui.UniqueKey == indicatorUniqueKey);
            
            if (uiElement == null)
                return false;

            // Calculate the subplot index
            int subchartIndex = Math.Min(3, Math.Max(1, uiIndicators.Count));
            int indicatorIndex = uiIndicators.IndexOf(uiElement);

            // Remove the indicator from the chart using its unique key
            if (ChartElementManager.Instance.RemoveIndicator(indicatorUniqueKey))
            {
                // Remove from chart if it has a valid subchart index
                if (indicatorIndex >= 0)
                {
                    // indicatorIndex comes from the same list that produced uiElement, so this
                    // removal runs whenever the manager removal succeeds.
                    chartWindow.LayoutManager.RemoveIndicatorSubchart(subchartIndex, indicatorIndex);
                }

                // Don't remove from uiIndicators here - let the calling method handle UI updates
                return true;
            }

            return false;
        }

        /// <summary>
        /// Removes the overlay from appliedOverlays before the chart removal, which gets the name,
        /// inputs and Id of this one instance. The result is true once the overlay is found and
        /// does not depend on the chart removal step.
        /// </summary>
        public static bool DeleteOverlayByIdInvisibly(string overlayInstanceId, ChartWindow chartWindow)
        {
            if (chartWindow == null || string.IsNullOrEmpty(overlayInstanceId) || chartWindow.appliedOverlays == null)
                return false;

            // Find the overlay using the unique GUID ID
            var overlayToRemove = chartWindow.appliedOverlays.FirstOrDefault(o => o.Id.ToString("N") == overlayInstanceId);
            
            if (overlayToRemove == null)
                return false;

            // Remove from the appliedOverlays list
            chartWindow.appliedOverlays.Remove(overlayToRemove);

            // Call the overlay removal method with the specific ID
            chartWindow.RemoveOverlayFromChart(overlayToRemove.OverlayName, overlayToRemove.UserInputs, overlayToRemove.Id);

            return true;
        }

        // Keep the old method for backward compatibility
        public static bool DeleteOverlayInvisibly(string overlayName, ChartWindow chartWindow)
        {
            // Only the first overlay with that name is removed, but the chart call still passes
            // that overlay's own Id.
            if (chartWindow == null || string.IsNullOrEmpty(overlayName) || chartWindow.appliedOverlays == null)
                return false;

            // Find the first overlay that matches the name (for backward compatibility)
            var overlayToRemove = chartWindow.appliedOverlays.FirstOrDefault(o => o.OverlayName == overlayName);
            
            if (overlayToRemove == null)
                return false;

            // Remove from the appliedOverlays list
            chartWindow.appliedOverlays.Remove(overlayToRemove);

            // Call the overlay removal method
            chartWindow.RemoveOverlayFromChart(overlayToRemove.OverlayName, overlayToRemove.UserInputs, overlayToRemove.Id);

            return true;
        }
    }

    /// <summary>
    /// Row model shared by both grids. Only KeyParameters and IsVisible raise PropertyChanged, and
    /// their setters raise it even when the value is unchanged.
    /// </summary>
    public class ChartElementViewModel : INotifyPropertyChanged
    {
        private string _keyParameters;
        public event PropertyChangedEventHandler PropertyChanged;
        public string Name { get; set; }
        public string KeyParameters
        {
            get => _keyParameters;
            set
            {
                _keyParameters = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(KeyParameters)));
            }
        }
        private bool _isVisible;
        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                _isVisible = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible)));
            }
        }
        public string Status { get; set; }
        /// <summary>
        /// Holds an IndicatorFinalObject for indicator rows and an OverlayData for overlay rows;
        /// Element_VisibilityChanged and the edit handler choose their path by testing this type.
        /// </summary>
        public object Element { get; set; } // Store reference to original element
        /// <summary>
        /// Indicator rows hold the indicator's UniqueKey, and overlay rows hold the overlay Id in
        /// "N" format; the edit and delete helpers look elements up by this value.
        /// </summary>
        public string UniqueKey { get; set; } // Store the unique key for proper identification
    }
}
