/*
 * Lets the user pick a symbol, a bar timeframe in minutes and a data source for a strategy, and
 * packages the result as a StrategySymbolInfo. StrategySymbolDialog collects the three values with
 * validation and a live preview. StrategySymbolSelector offers three entry points: two open
 * SymbolSelectorWindow (one modeless with a callback, one modal), and one opens
 * StrategySymbolDialog seeded with current values. On every selector path the data source is
 * lowercased and DisplayName is built as "symbol (timeframe)".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BrivaNex.Common;
using BrivaNex.StrategyManagement.Models;
using BrivaNex.StrategyManagement.Services;

namespace BrivaNex.StrategyManagement.Views
{
    /// <summary>
    /// Enhanced dialog for selecting symbol and compression interval for strategies
    /// </summary>
    public partial class StrategySymbolDialog : Window
    {
        /// <summary>
        /// These three results are set only by OK_Click, so they stay null or zero unless
        /// ShowDialog returned true.
        /// </summary>
        public string SelectedSymbol { get; private set; }
        public int SelectedCompressionMinutes { get; private set; }
        public string SelectedDataSource { get; private set; }
        /// <summary>
        /// These are set by the caller through an object initializer, which runs after the
        /// constructor, and they take effect through ApplyPreselectedTimeframe on Loaded. The
        /// default "default" matches none of the data source entries, so EOD stays selected.
        /// </summary>
        public int PreselectedCompressionMinutes { get; set; } = 30;
        public string PreselectedDataSource { get; set; } = "default";

        /// <summary>
        /// Pairs the label shown in the timeframe box with its minute count. ToString supplies the
        /// label text a ComboBox shows for items that have no template.
        /// </summary>
        private class TimeframeOption
        {
            public string Display { get; }
            public int Minutes { get; }

            public TimeframeOption(string display, int minutes)
            {
                Display = display;
                Minutes = minutes;
            }

            public override string ToString() => Display;
        }

        private List<string> availableSymbols = new List<string>();

        public StrategySymbolDialog(string defaultSymbol = "")
        {
            InitializeComponent();
            InitializeControls();
            // ApplyPreselectedTimeframe searches the items that InitializeControls has just
            // installed, so it relies on that call having run first.
            Loaded += (s, e) => ApplyPreselectedTimeframe();
            if (!string.IsNullOrEmpty(defaultSymbol))
            {
                // The default symbol is written as free text, so a symbol that is not in the
                // drop-down is still shown and accepted.
                SymbolComboBox.Text = defaultSymbol;
            }
            // Runs once so the preview already reflects the default symbol and the initial
            // timeframe before any selection handler fires.
            UpdatePreview();
        }

        private void InitializeControls()
        {
            // Setup timeframe options with display and minute values
            var timeframeOptions = new List<TimeframeOption>
            {
                new TimeframeOption("1 Minute", 1),
                new TimeframeOption("5 Minutes", 5),
                new TimeframeOption("15 Minutes", 15),
                new TimeframeOption("30 Minutes", 30),
                new TimeframeOption("1 Hour", 60),
                new TimeframeOption("4 Hours", 240),
                new TimeframeOption("Daily", Compression.Daily),
                new TimeframeOption("Weekly", Compression.Weekly),
                new TimeframeOption("Monthly", Compression.Monthly)
            };

            // The Daily, Weekly and Monthly entries take their minute values from Compression
            // constants. ApplyPreselectedTimeframe and BrowseSymbols_Click find entries by that
            // number.
            TimeframeComboBox.ItemsSource = timeframeOptions;
            
            // Set default or preselected timeframe
            var selectedTimeframe = timeframeOptions.FirstOrDefault(t => t.Minutes == PreselectedCompressionMinutes) 
                                 ?? timeframeOptions.FirstOrDefault(t => t.Minutes == 30);
            // Because this runs from the constructor, PreselectedCompressionMinutes is still at
            // its default here and the 30-minute entry is chosen. A caller's value is applied
            // later, on Loaded.
            TimeframeComboBox.SelectedItem = selectedTimeframe;

            // Setup data sources with proper capitalization for display
            var dataSources = new List<string> { "EOD", "30min", "5min" };
            // These capitalized labels are what the user sees. OK_Click lowercases the chosen one,
            // so "EOD" is returned as "eod".
            DataSourceComboBox.ItemsSource = dataSources;
            DataSourceComboBox.SelectedItem = "EOD"; // Default selection
        }

        private void ApplyPreselectedTimeframe()
        {
            // Preselection is assigned after construction, so apply it once the window loads
            var preselected = TimeframeComboBox.Items.Cast<TimeframeOption>()
                .FirstOrDefault(t => t.Minutes == PreselectedCompressionMinutes);
            // A preselected minute count with no matching option leaves the constructor's
            // selection in place rather than clearing it.
            if (preselected != null)
            {
                TimeframeComboBox.SelectedItem = preselected;
            }
            // Data source matching ignores case, so a stored "eod" or "30MIN" reselects "EOD" or
            // "30min".
            var preselectedSource = DataSourceComboBox.Items.Cast<string>()
                .FirstOrDefault(d => string.Equals(d, PreselectedDataSource, StringComparison.OrdinalIgnoreCase));
            if (preselectedSource != null)
            {
                DataSourceComboBox.SelectedItem = preselectedSource;
            }
        }

        private void LoadAvailableSymbols()
        {
            try
            {
                availableSymbols = GetDefaultSymbolList();
                SymbolComboBox.ItemsSource = availableSymbols;
            }
            catch
            {
                // Fallback to basic symbols if anything fails
                availableSymbols = GetDefaultSymbolList();
                SymbolComboBox.ItemsSource = availableSymbols;
            }
        }

        private List<string> GetDefaultSymbolList()
        {
            // Common symbols that users might want to trade
            return new List<string>
            {
                // US Stocks
                "AAPL", "MSFT", "GOOGL", "AMZN", "TSLA", "META", "NVDA", "AMD",
                // ETFs  
                "SPY", "QQQ", "IWM", "TLT", "GLD", "SLV",
                // Indices
                "VIX", "NIFTY", "BANKNIFTY",
                // Indian Stocks
                "RELIANCE", "TCS", "INFY", 
                // Forex
                "EURUSD", "GBPUSD", "USDJPY", "USDCHF", "AUDUSD",
                // Crypto
                "BTCUSD", "ETHUSD", "ADAUSD", "DOTUSD"
            }.OrderBy(s => s).ToList();
        }

        private void SymbolComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdatePreview();
        }

        private void TimeframeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdatePreview();
        }

        private void UpdatePreview()
        {
            // The symbol is trimmed and uppercased the same way OK_Click does, so the preview
            // shows what will be returned. For example, " aapl " with the 1 Hour option gives
            // "AAPL (60m)".
            var symbol = SymbolComboBox.Text?.Trim()?.ToUpper() ?? "";
            var selectedTimeframe = TimeframeComboBox.SelectedItem as TimeframeOption;
            
            if (!string.IsNullOrEmpty(symbol) && selectedTimeframe != null)
            {
                var timeframeDisplay = GetTimeframeDisplay(selectedTimeframe.Minutes);
                PreviewTextBlock.Text = $"{symbol} ({timeframeDisplay})";
            }
            else
            {
                PreviewTextBlock.Text = "Select symbol and timeframe";
            }
        }
        
        /// <summary>
        /// Only 1440 differs from the fallback format, showing as "1d". Every other value, listed
        /// or not, renders as minutes plus "m"; for example, 240 gives "240m".
        /// </summary>
        private string GetTimeframeDisplay(int minutes)
        {
            return minutes switch
            {
                1 => "1m",
                5 => "5m",
                15 => "15m",
                30 => "30m",
                60 => "60m",
                120 => "120m",
                240 => "240m",
                1440 => "1d",
                _ => $"{minutes}m"
            };
        }

        private void QuickSymbol_Click(object sender, RoutedEventArgs e)
        {
            // The symbol is taken from the button's label, so each quick-pick button's Content
            // must be the symbol text itself.
            if (sender is Button button)
            {
                SymbolComboBox.Text = button.Content.ToString();
                UpdatePreview();
            }
        }

        private void BrowseSymbols_Click(object sender, RoutedEventArgs e)
        {
            // Launch the comprehensive SymbolSelectorWindow
            var symbolSelector = new SymbolSelectorWindow();
            // Setting Owner keeps the selector in front of this dialog while it is shown modally.
            symbolSelector.Owner = this;
            
            if (symbolSelector.ShowDialog() == true)
            {
                // Extract just the symbol name from the full path
                var selectedPath = symbolSelector.SelectedFilePath;
                // A path that starts with "Web" and contains a colon carries the symbol in its
                // second colon-separated part, so "Web:AAPL" gives "AAPL". Any other path, such as
                // "C:\Data\MSFT.csv" (which has a colon but no "Web" prefix), gives the file name
                // without extension, "MSFT".
                if (selectedPath.Contains(":") && selectedPath.StartsWith("Web", StringComparison.OrdinalIgnoreCase))
                {
                    var parts = selectedPath.Split(':');
                    SymbolComboBox.Text = parts.Length > 1 ? parts[1] : parts[0];
                }
                else
                {
                    SymbolComboBox.Text = System.IO.Path.GetFileNameWithoutExtension(selectedPath);
                }
                
                // Also apply the timeframe chosen in the selector
                var mainTimeframe = symbolSelector.CompressionInterval;
                // An interval of zero or less, or one that matches no listed option, leaves the
                // current timeframe selection unchanged.
                if (mainTimeframe > 0)
                {
                    var timeframeOption = TimeframeComboBox.Items.Cast<TimeframeOption>()
                        .FirstOrDefault(t => t.Minutes == mainTimeframe);
                    if (timeframeOption != null)
                    {
                        TimeframeComboBox.SelectedItem = timeframeOption;
                    }
                }
                
                UpdatePreview();
            }
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // Any typed text is accepted, not only list entries; it is trimmed and uppercased
            // before validation.
            var symbol = SymbolComboBox.Text?.Trim()?.ToUpper();
            var selectedTimeframe = TimeframeComboBox.SelectedItem as TimeframeOption;
            var selectedDataSource = DataSourceComboBox.SelectedItem?.ToString();

            // Validation
            if (string.IsNullOrEmpty(symbol))
            {
                // Each failed check returns before any result is set, which leaves the dialog open
                // with focus on the field that needs fixing.
                MessageBox.Show("Please enter a symbol.", "Symbol Required", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                SymbolComboBox.Focus();
                return;
            }

            if (selectedTimeframe == null)
            {
                MessageBox.Show("Please select a timeframe.", "Timeframe Required", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                TimeframeComboBox.Focus();
                return;
            }

            // Set results
            SelectedSymbol = symbol;
            SelectedCompressionMinutes = selectedTimeframe.Minutes;
            // If no data source is selected, the result falls back to "eod", the lowercased form
            // of the default entry.
            SelectedDataSource = selectedDataSource?.ToLower() ?? "eod";

            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }

    /// <summary>
    /// Enhanced StrategySymbolSelector utility class with compression interval support
    /// </summary>
    public static class StrategySymbolSelector
    {
        /// <summary>
        /// Show enhanced symbol/timeframe selection dialog with proper callback (non-blocking)
        /// </summary>
        public static void SelectSymbolForStrategy(Window owner, Action<StrategySymbolInfo> callback)
        {
            // Create SymbolSelectorWindow as a separate window with no owner to avoid complex parent-child relationships
            var symbolSelector = new SymbolSelectorWindow();
            // The method returns as soon as the window is shown. The result arrives only through
            // the callback, after the window closes.
            symbolSelector.Owner = null; // No owner to prevent modal dialog complications
            symbolSelector.ShowInTaskbar = true; // Show in taskbar for proper user interaction
            symbolSelector.ShowActivated = false; // Show without activating - keeps current window focused
            symbolSelector.WindowStartupLocation = WindowStartupLocation.CenterScreen; // Position on screen
            
            // Show as a regular window that won't steal focus
            symbolSelector.Show(); // Show without modal blocking
            
            // Handle result using custom result tracking
            symbolSelector.Closed += (s, args) =>
            {
                // The selector was opened modeless with Show(), so the answer is read from
                // CustomDialogResult once Closed fires. Any other outcome, including closing
                // without confirming, passes null to the callback.
                if (symbolSelector.CustomDialogResult == true)
                {
                    // Web paths are colon-separated: take the second part
                    // For other files, use the standard filename extraction
                    string symbolName;
                    // This uses the same path rule as BrowseSymbols_Click, but the symbol name is
                    // not uppercased on this path.
                    if (symbolSelector.SelectedFilePath.Contains(":") && symbolSelector.SelectedFilePath.StartsWith("Web", StringComparison.OrdinalIgnoreCase))
                    {
                        var parts = symbolSelector.SelectedFilePath.Split(':');
                        symbolName = parts.Length > 1 ? parts[1] : parts[0];
                    }
                    else
                    {
                        symbolName = System.IO.Path.GetFileNameWithoutExtension(symbolSelector.SelectedFilePath);
                    }
                    
                    // CompressionInterval is passed through as it is, and DataSource is lowercased
                    // to match the form StrategySymbolDialog returns.
                    var symbolInfo = new StrategySymbolInfo
                    {
                        Symbol = symbolName,
                        CompressionMinutes = symbolSelector.CompressionInterval,
                        DataSource = symbolSelector.SelectedSource.ToLower(),
                        DisplayName = $"{symbolName} ({GetTimeframeDisplay(symbolSelector.CompressionInterval)})"
                    };
                    
                    callback?.Invoke(symbolInfo);
                }
                else
                {
                    callback?.Invoke(null);
                }
            };
        }

        /// <summary>
        /// Show symbol/timeframe selection dialog and return selected symbol info
        /// </summary>
        public static StrategySymbolInfo SelectSymbolForStrategy(Window owner = null, string defaultSymbol = "")
        {
            var symbolSelector = new SymbolSelectorWindow();
            if (owner != null)
                symbolSelector.Owner = owner;
                
            // This blocks until the selector closes and reads the standard DialogResult. A null
            // return means the user did not confirm.
            if (symbolSelector.ShowDialog() == true)
            {
                // Web paths are colon-separated: take the second part
                // For other files, use the standard filename extraction
                string symbolName;
                if (symbolSelector.SelectedFilePath.Contains(":") && symbolSelector.SelectedFilePath.StartsWith("Web", StringComparison.OrdinalIgnoreCase))
                {
                    var parts = symbolSelector.SelectedFilePath.Split(':');
                    symbolName = parts.Length > 1 ? parts[1] : parts[0];
                }
                else
                {
                    symbolName = System.IO.Path.GetFileNameWithoutExtension(symbolSelector.SelectedFilePath);
                }
                
                return new StrategySymbolInfo
                {
                    Symbol = symbolName,
                    CompressionMinutes = symbolSelector.CompressionInterval,
                    DataSource = symbolSelector.SelectedSource.ToLower(),
                    DisplayName = $"{symbolName} ({GetTimeframeDisplay(symbolSelector.CompressionInterval)})"
                };
            }
            return null;
        }
        
        /// <summary>
        /// Show enhanced symbol/timeframe selection dialog with current values
        /// </summary>
        public static StrategySymbolInfo SelectSymbolForStrategy(Window owner, string currentSymbol, int currentCompressionMinutes, string currentDataSource = "default")
        {
            // The initializer assigns the preselection after the dialog's constructor has already
            // chosen its defaults. The dialog reapplies the preselection on Loaded, which fires
            // during ShowDialog before the user can interact.
            var symbolDialog = new StrategySymbolDialog(currentSymbol)
            {
                Owner = owner,
                PreselectedCompressionMinutes = currentCompressionMinutes,
                PreselectedDataSource = currentDataSource
            };
                
            if (symbolDialog.ShowDialog() == true)
            {
                // Symbol and DataSource arrive already uppercased and lowercased by OK_Click, so
                // they are copied without further changes.
                return new StrategySymbolInfo
                {
                    Symbol = symbolDialog.SelectedSymbol,
                    CompressionMinutes = symbolDialog.SelectedCompressionMinutes,
                    DataSource = symbolDialog.SelectedDataSource,
                    DisplayName = $"{symbolDialog.SelectedSymbol} ({GetTimeframeDisplay(symbolDialog.SelectedCompressionMinutes)})"
                };
            }
            return null;
        }
        
        /// <summary>
        /// Uses the same mapping as the dialog's instance GetTimeframeDisplay, so DisplayName
        /// strings match the dialog preview; for example, 15 gives "15m" and 1440 gives "1d".
        /// </summary>
        private static string GetTimeframeDisplay(int minutes)
        {
            return minutes switch
            {
                1 => "1m",
                5 => "5m",
                15 => "15m",
                30 => "30m",
                60 => "60m",
                120 => "120m",
                240 => "240m",
                1440 => "1d",
                _ => $"{minutes}m"
            };
        }
    }

    /// <summary>
    /// Information about selected symbol and compression interval for strategies
    /// </summary>
    public class StrategySymbolInfo
    {
        /// <summary>
        /// Symbol is uppercased only on the StrategySymbolDialog path. DataSource is lowercased on
        /// every selector path, and CompressionMinutes holds the raw minute count.
        /// </summary>
        public string Symbol { get; set; }
        public int CompressionMinutes { get; set; }
        public string DataSource { get; set; }
        public string DisplayName { get; set; }
    }
}
