/*
 * Builds a modal WPF window entirely in code, where the user types or picks a symbol and picks a
 * timeframe and a data source. The constructor first builds the layout, which assigns the three
 * combo box fields through CreateInputRow, and then fills them; reversing those calls would leave
 * the fields null. OkButton_Click validates each field in turn, copies the choices into the three
 * read-only properties and closes with DialogResult true. Cancel closes with false and leaves the
 * properties at null or zero, so callers should read them only after a true result.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.Generic;

namespace BrivaNex.StrategyManagement.Views
{
    /// <summary>
    /// Dialog for selecting symbol and timeframe for strategy configuration
    /// </summary>
    public class SymbolSelectorDialog : Window
    {
        /// <summary>
        /// Assigned through the out parameter of CreateInputRow and null until CreateUI has run.
        /// </summary>
        private ComboBox _symbolComboBox;
        private ComboBox _timeframeComboBox;
        private ComboBox _dataSourceComboBox;
        
        /// <summary>
        /// Selected symbol
        /// </summary>
        public string SelectedSymbol { get; private set; }
        
        /// <summary>
        /// Selected timeframe in minutes
        /// </summary>
        public int SelectedCompressionMinutes { get; private set; }
        
        /// <summary>
        /// Selected data source type
        /// </summary>
        public string SelectedDataSource { get; private set; }

        public SymbolSelectorDialog()
        {
            Title = "Select Symbol and Timeframe";
            Width = 450;
            Height = 280;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            
            // CreateUI must come first because PopulateControls adds items to the combo boxes it
            // creates.
            CreateUI();
            PopulateControls();
        }

        private void CreateUI()
        {
            var mainGrid = new Grid
            {
                Margin = new Thickness(15)
            };
            
            // Define rows
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Symbol label
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) }); // Symbol spacing
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Timeframe label
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) }); // Timeframe spacing
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Data source label
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) }); // Data source spacing
            // The star row takes all height the other rows leave over, which pushes the button row
            // to the bottom of the fixed 280-unit window.
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // Stretch
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Buttons
            
            // Symbol selection
            var symbolGrid = CreateInputRow("Symbol:", out _symbolComboBox);
            // Being editable, the box accepts a typed symbol that is not in the list; the default
            // text is set here, before PopulateControls adds any items.
            _symbolComboBox.IsEditable = true;
            _symbolComboBox.Text = "AAPL"; // Default
            // The three input rows sit on rows 0, 2 and 4, and the 20-unit rows between them act
            // as spacers.
            Grid.SetRow(symbolGrid, 0);
            mainGrid.Children.Add(symbolGrid);
            
            // Timeframe selection
            var timeframeGrid = CreateInputRow("Timeframe:", out _timeframeComboBox);
            Grid.SetRow(timeframeGrid, 2);
            mainGrid.Children.Add(timeframeGrid);
            
            // Data source selection
            var dataSourceGrid = CreateInputRow("Data Source:", out _dataSourceComboBox);
            Grid.SetRow(dataSourceGrid, 4);
            mainGrid.Children.Add(dataSourceGrid);
            
            // Buttons
            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            
            var cancelButton = new Button
            {
                Content = "Cancel",
                Margin = new Thickness(0, 0, 10, 0),
                MinWidth = 75
            };
            // Setting DialogResult closes a window opened with ShowDialog, and WPF throws if the
            // window was shown without it.
            cancelButton.Click += (s, e) => { DialogResult = false; Close(); };
            
            // IsDefault makes Enter trigger OkButton_Click, so validation runs the same way from
            // the keyboard.
            var okButton = new Button
            {
                Content = "OK",
                IsDefault = true,
                MinWidth = 75
            };
            okButton.Click += OkButton_Click;
            
            buttonPanel.Children.Add(cancelButton);
            buttonPanel.Children.Add(okButton);
            
            // Row 7 is the last of the eight rows defined above.
            Grid.SetRow(buttonPanel, 7);
            mainGrid.Children.Add(buttonPanel);
            
            Content = mainGrid;
        }
        
        /// <summary>
        /// Each row is a 120-unit label column plus a combo box that fills the remaining width
        /// after a 10-unit left margin; the out parameter hands the new combo box back so the
        /// caller can keep it in a field.
        /// </summary>
        private Grid CreateInputRow(string labelText, out ComboBox comboBox)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            
            var label = new TextBlock
            {
                Text = labelText,
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeights.SemiBold
            };
            Grid.SetColumn(label, 0);
            grid.Children.Add(label);
            
            comboBox = new ComboBox
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0)
            };
            Grid.SetColumn(comboBox, 1);
            grid.Children.Add(comboBox);
            
            return grid;
        }
        
        private void PopulateControls()
        {
            // Populate symbol list with common trading symbols
            var commonSymbols = new List<string>
            {
                "AAPL", "MSFT", "GOOGL", "AMZN", "TSLA", "META", "NVDA", "AMD",
                "SPY", "QQQ", "IWM", "TLT", "GLD", "SLV", 
                "EURUSD", "GBPUSD", "USDJPY", "USDCHF", "AUDUSD",
                "BTCUSD", "ETHUSD"
            };
            
            // Items are listed alphabetically, whatever order the list above is written in.
            foreach (var symbol in commonSymbols.OrderBy(s => s))
            {
                _symbolComboBox.Items.Add(symbol);
            }

            // Populate timeframes using TimeframeOption objects
            var timeframeOptions = new List<TimeframeOption>
            {
                new TimeframeOption("1 Minute", 1),
                new TimeframeOption("5 Minutes", 5),
                new TimeframeOption("15 Minutes", 15),
                new TimeframeOption("30 Minutes", 30),
                new TimeframeOption("1 Hour", 60),
                new TimeframeOption("4 Hours", 240),
                new TimeframeOption("1 Day", 1440)
            };
            
            // The items are TimeframeOption objects, so the box shows Display while Minutes
            // carries the value; "1 Day" is stored as 1440 minutes (24 × 60), not as a separate
            // code.
            foreach (var option in timeframeOptions)
            {
                _timeframeComboBox.Items.Add(option);
            }
            
            // The index counts from zero in the order the options were added, so reordering the
            // list changes which option is the default.
            _timeframeComboBox.SelectedIndex = 3; // Default to 30 minutes

            // Populate data sources
            var dataSources = new List<string>
            {
                "Default",
                "Real-time Feed",
                "Simulated Data",
                "Historical Only"
            };
            
            foreach (var source in dataSources)
            {
                _dataSourceComboBox.Items.Add(source);
            }
            
            _dataSourceComboBox.SelectedIndex = 0; // Default
        }
        
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Text is checked instead of SelectedItem because a typed symbol has no selected item;
            // text of only spaces is rejected as empty.
            if (string.IsNullOrWhiteSpace(_symbolComboBox.Text))
            {
                MessageBox.Show("Please enter a symbol.", "Symbol Required", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                _symbolComboBox.Focus();
                return;
            }
            
            if (_timeframeComboBox.SelectedItem == null)
            {
                MessageBox.Show("Please select a timeframe.", "Timeframe Required", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                _timeframeComboBox.Focus();
                return;
            }
            
            if (_dataSourceComboBox.SelectedItem == null)
            {
                MessageBox.Show("Please select a data source.", "Data Source Required", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                _dataSourceComboBox.Focus();
                return;
            }

            // Typed input is normalized, so " msft " becomes "MSFT".
            SelectedSymbol = _symbolComboBox.Text.Trim().ToUpper();
            // The cast holds because only TimeframeOption objects are ever added to this box.
            SelectedCompressionMinutes = ((TimeframeOption)_timeframeComboBox.SelectedItem).Minutes;
            // The items are strings, so this yields the shown text, such as "Real-time Feed".
            SelectedDataSource = _dataSourceComboBox.SelectedItem.ToString();
            
            // The properties are filled before the dialog closes, so they are ready when
            // ShowDialog returns true.
            DialogResult = true;
            Close();
        }

        // Helper class for timeframe options
        private class TimeframeOption
        {
            public string Display { get; }
            public int Minutes { get; }
            
            public TimeframeOption(string display, int minutes)
            {
                Display = display;
                Minutes = minutes;
            }
            
            /// <summary>
            /// The combo box renders an item through ToString, which is why the label text appears
            /// instead of the type name.
            /// </summary>
            public override string ToString() => Display;
        }
    }
}
