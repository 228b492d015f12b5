/*
 * Builds in code a modal picker that lists charts by symbol and name and reports the id of the
 * chosen chart. The list's selection handler stores that id in SelectedChartId. OK closes the
 * dialog with a true DialogResult only once an id has been stored; otherwise it shows a prompt and
 * stays open. Cancel closes it with false.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using BrivaNex.Charts;

namespace BrivaNex.StrategyManagement.Views
{
    /// <summary>
    /// Dialog for selecting a chart from a list - pure C# UI
    /// </summary>
    public class ChartSelectorDialog : Window
    {
        /// <summary>
        /// Stays Guid.Empty until a ChartInfo row is selected. It is only ever overwritten by a
        /// later selection, so clearing the selection keeps the last id, which the OK handler then
        /// accepts.
        /// </summary>
        public Guid SelectedChartId { get; private set; }

        public ChartSelectorDialog(List<ChartInfo> charts)
        {
            Title = "Select Chart";
            Width = 400;
            Height = 300;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // Row 0 takes all the remaining height for the list, and row 1 sizes itself to the
            // button panel below it.
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // ListView
            var listView = new ListView { Margin = new Thickness(10) };
            var gridView = new GridView();
            gridView.Columns.Add(new GridViewColumn 
            { 
                Header = "Symbol", 
                DisplayMemberBinding = new System.Windows.Data.Binding("Symbol"),
                Width = 100
            });
            gridView.Columns.Add(new GridViewColumn 
            { 
                Header = "Chart Name", 
                DisplayMemberBinding = new System.Windows.Data.Binding("Name"),
                Width = 250
            });
            listView.View = gridView;
            // The columns bind by name to the Symbol and Name properties of each ChartInfo, shown
            // in the order of the given list.
            listView.ItemsSource = charts;
            listView.SelectionChanged += (s, e) =>
            {
                if (listView.SelectedItem is ChartInfo selected)
                {
                    SelectedChartId = selected.Id;
                }
            };

            Grid.SetRow(listView, 0);
            grid.Children.Add(listView);

            // Buttons
            var buttonPanel = new StackPanel 
            { 
                Orientation = Orientation.Horizontal, 
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(10)
            };

            var cancelButton = new Button { Content = "Cancel", Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(5) };
            // Cancel does not look at SelectedChartId, so a caller should read the id only after a
            // true result.
            cancelButton.Click += (s, e) => { DialogResult = false; Close(); };

            // IsDefault makes Enter run the same empty-id check as a click on OK.
            var okButton = new Button { Content = "OK", Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(5), IsDefault = true };
            okButton.Click += (s, e) =>
            {
                if (SelectedChartId != Guid.Empty)
                {
                    DialogResult = true;
                    Close();
                }
                else
                {
                    MessageBox.Show("Please select a chart.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            };

            buttonPanel.Children.Add(cancelButton);
            buttonPanel.Children.Add(okButton);

            Grid.SetRow(buttonPanel, 1);
            grid.Children.Add(buttonPanel);

            Content = grid;
        }
    }
}
