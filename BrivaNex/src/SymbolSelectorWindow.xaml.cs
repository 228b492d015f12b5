/*
 * Shows a dialog where the user picks a web data source, a symbol, a bar compression and either a
 * bar count or a date range, then fetches the bars and hands them to the caller through static
 * per-source caches. Settings and the recent and favorite lists come from
 * progdata/chartsettings.json, which is read once per process into static dictionaries that every
 * window instance shares, and are written back after each successful load or list edit. Each
 * constructor loads those settings if needed, then restores the last-used source, loading mode and
 * compression before filling the symbol list. A load runs the matching Handle...LoadAsync method,
 * which on success calls CaptureAllSettings, stores the bars with the matching Set...Data method,
 * sets CustomDialogResult to true and closes the window. The caller then reads the public
 * properties and fetches the bars from the cache by symbol.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using BrivaNex.Common;
using BrivaNex.Services;
using WebDataProvider = BrivaNex.Services.WebDataProvider;

namespace BrivaNex
{
    public partial class SymbolSelectorWindow : Window
    {
        /// <summary>
        /// True until the first successful load in the process, when CaptureAllSettings clears it.
        /// While it is true, ApplyLastUsedSettings puts today into the end date picker instead of
        /// the saved end date.
        /// </summary>
        private static bool isFirstAppStartup = true; 

        /// <summary>
        /// Chooses between fetching the latest N bars (GetLatestBarsAsync) and fetching a window
        /// between two dates (GetStockDataAsync). It is persisted by name under
        /// "LastUsedLoadingMode".
        /// </summary>
        public enum LoadingMode
        {
            LastNBars,
            DateRange
        }

        /// <summary>
        /// Set by CaptureAllSettings. For the three web sources it holds a tag of the form
        /// "source:symbol", for example "Web30m:ABC", rather than a file on disk.
        /// </summary>
        public string SelectedFilePath { get; private set; }
        /// <summary>
        /// Source name at the moment of capture, which tells the caller which static cache (WebEOD,
        /// Web30m or Web5m) holds the loaded bars.
        /// </summary>
        public string SelectedSource { get; private set; } 

        /// <summary>
        /// Static state filled by LoadSettingsAndSymbols and shared by all windows. It stays null
        /// when loading fails, so the next window to be constructed tries again.
        /// </summary>
        private static Dictionary<string, List<string>> cachedSymbolMap = null;
        /// <summary>
        /// Source name to folder map used by HandleFileBasedLoad. It is created empty on a
        /// successful settings load.
        /// </summary>
        private static Dictionary<string, string> cachedSourcePathMap = null; 
        /// <summary>
        /// Raw settings dictionary. Values that were read from JSON arrive as JsonElement, while
        /// values written by this class are plain .NET objects, so readers must handle both forms.
        /// </summary>
        private static Dictionary<string, object> cachedConfig = null;
        
        // Cache for loaded (active) instrument instances like WebEOD, Web30m, and Web5m
        private static Dictionary<string, List<BrivaNex.Services.WebDataProvider.StockDataInfo>> webEODDataCache = new Dictionary<string, List<BrivaNex.Services.WebDataProvider.StockDataInfo>>();
        /// <summary>
        /// Per-symbol bar lists for Web30m, keyed by the symbol name without any " - description"
        /// suffix. They are filled by SetWeb30mData and MergeWeb30mBars and last until they are
        /// removed or cleared.
        /// </summary>
        private static Dictionary<string, List<BrivaNex.Services.WebDataProvider.StockDataInfo>> web30mDataCache = new Dictionary<string, List<BrivaNex.Services.WebDataProvider.StockDataInfo>>();
        /// <summary>
        /// Per-symbol bar lists for Web5m. They are filled by SetWeb5mData after a load and updated
        /// by MergeWeb5mBars as new bars arrive.
        /// </summary>
        private static Dictionary<string, List<BrivaNex.Services.WebDataProvider.StockDataInfo>> web5mDataCache = new Dictionary<string, List<BrivaNex.Services.WebDataProvider.StockDataInfo>>();

        /// <summary>
        /// Instance aliases of the static maps, assigned in the constructors. When the static maps
        /// are null, symbolMap and config fall back to fresh empty dictionaries.
        /// </summary>
        private Dictionary<string, List<string>> symbolMap;
        private Dictionary<string, string> sourcePathMap;
        private Dictionary<string, object> config;

        /// <summary>
        /// True after a successful load and false after Cancel. It stays null if the window is
        /// closed any other way, such as from the title bar.
        /// </summary>
        public bool? CustomDialogResult { get; private set; }
        /// <summary>
        /// Zero means original data. Positive values are minute intervals, either from the list or
        /// entered as a custom value, or one of the Compression.Daily, Weekly or Monthly constants.
        /// </summary>
        public int CompressionInterval { get; private set; }
        public LoadingMode SelectedLoadingMode { get; private set; }
        public DateTime? StartDate { get; private set; }
        public DateTime? EndDate { get; private set; }
        public TimeSpan StartTime { get; private set; }
        public TimeSpan EndTime { get; private set; }
        /// <summary>
        /// Overwritten from ApplyCompressionCheckBox in CaptureAllSettings.
        /// </summary>
        public bool ApplyCompression { get; private set; } = true;
        /// <summary>
        /// Starts at 1000. It is replaced by a saved positive count, by the config
        /// "DefaultBarCount" value, or by a positive number in the bar count text box at capture
        /// time.
        /// </summary>
        public int RequestedBarCount { get; private set; } = 1000;

        /// <summary>
        /// Holds a "symbol|source" entry, for example "ABC|Web30m". It is set by CaptureAllSettings
        /// and by the recents and favorites handlers, and is read by the favorite button, the
        /// status display and the Load fallback.
        /// </summary>
        private string lastSelectedEntry = null;
        /// <summary>
        /// Name of the source currently shown. It drives FilterSymbols,
        /// InitializeCompressionOptions and the Load dispatch.
        /// </summary>
        private string selectedSource = "WebEOD";
        /// <summary>
        /// Upper bound checked by FavoriteButton_Click. Recents use a separate cap of 15 in
        /// UpdateUnifiedRecents.
        /// </summary>
        private int maxFavorites = 10;
        /// <summary>
        /// Raised while a filter method replaces the symbol list, so that SearchBox_TextChanged and
        /// SymbolListBox_SelectionChanged ignore the events that the refresh itself raises.
        /// </summary>
        private bool isUpdatingFilter = false;
        /// <summary>
        /// Raised while code, rather than the user, fills the bar count and date controls, so that
        /// BarsCountInput_Changed and DateRangeInput_Changed do not flip the loading-mode radio
        /// buttons.
        /// </summary>
        private bool _suppressInputAutoSwitch = false;

        /// <summary>
        /// Parameterless construction path. Overload resolution prefers it over the constructor
        /// whose parameters are all optional.
        /// </summary>
        public SymbolSelectorWindow()
        {
            InitializeComponent();
            this.LoadButton.IsEnabled = false;
            // A fixed en-GB language makes both date pickers show day/month/year, whatever the
            // culture of the operating system.
            this.StartDatePicker.Language = XmlLanguage.GetLanguage("en-GB");
            this.EndDatePicker.Language = XmlLanguage.GetLanguage("en-GB");

            // Settings are read at most once per successful load per process. After a failure the
            // static maps stay null, so every new window calls this again.
            if (cachedSymbolMap == null) { LoadSettingsAndSymbols(); }
            // When loading succeeded, these fields reference the static dictionaries, not copies.
            // Edits to config in one window are visible to every later window.
            this.symbolMap = cachedSymbolMap ?? new Dictionary<string, List<string>>();
            // Unlike symbolMap and config, this alias has no empty fallback.
            this.sourcePathMap = cachedSourcePathMap;
            this.config = cachedConfig ?? new Dictionary<string, object>();

            // ApplyLastUsedSettings and the favorites and recents handlers check saved source
            // names against these items, so a saved name that is missing here is not restored.
            SourceComboBox.ItemsSource = ChartDataSourceProvider.GetDataSources();
            // The order matters here. The saved source must be set first because
            // InitializeCompressionOptions offers minute intervals only when the source is not
            // WebEOD, and ApplyLastUsedCompression can only select an option that already exists
            // in the list.
            ApplyLastUsedSettings();
            InitializeCompressionOptions();
            // Runs after ApplyLastUsedSettings so that it only fills a bar count, a radio choice
            // or dates that were not restored.
            InitializeLoadingOptions();
            ApplyLastUsedCompression();
            LoadRecentUnified(); LoadFavoritesUnified();
            UpdateStatusDisplays();
            // Defaults of midnight to 23:59. CaptureAllSettings replaces them when the time
            // pickers hold parsable items.
            StartTime = TimeSpan.Zero;
            EndTime = new TimeSpan(23, 59, 0);
        }

        /// <summary>
        /// Same setup as the parameterless constructor. In addition, the caller's source,
        /// compression and symbol override the saved values, each only when it matches an existing
        /// item.
        /// </summary>
        public SymbolSelectorWindow(string defaultSymbol = null, string defaultSource = null, int defaultCompression = 0)
        {
            InitializeComponent();
            this.LoadButton.IsEnabled = false;
            this.StartDatePicker.Language = XmlLanguage.GetLanguage("en-GB");
            this.EndDatePicker.Language = XmlLanguage.GetLanguage("en-GB");

            if (cachedSymbolMap == null) { LoadSettingsAndSymbols(); }
            this.symbolMap = cachedSymbolMap ?? new Dictionary<string, List<string>>();
            this.sourcePathMap = cachedSourcePathMap;
            this.config = cachedConfig ?? new Dictionary<string, object>();

            SourceComboBox.ItemsSource = ChartDataSourceProvider.GetDataSources();
            ApplyLastUsedSettings();

            // The caller's source wins over the saved one, but only when it exactly matches an
            // item in the source list. Otherwise the restored source stays.
            if (!string.IsNullOrEmpty(defaultSource) && SourceComboBox.Items.Contains(defaultSource))
            {
                selectedSource = defaultSource;
                SourceComboBox.SelectedItem = defaultSource;
            }

            InitializeCompressionOptions();
            InitializeLoadingOptions();
            ApplyLastUsedCompression();

            // Zero means "no override", so Original Data cannot be forced through this parameter.
            // An interval that is not offered for the source, such as 5 while the source is
            // WebEOD, leaves the saved compression selected.
            if (defaultCompression != 0)
            {
                foreach (CompressionOption option in CompressionComboBox.Items)
                {
                    if (option.Interval == defaultCompression)
                    {
                        CompressionComboBox.SelectedItem = option;
                        CompressionInterval = defaultCompression; break;
                    }
                }
            }

            LoadRecentUnified(); LoadFavoritesUnified();
            // FilterSymbols is async void. It returns at its first await, and the fetched symbols
            // are assigned to the list later on the UI thread.
            FilterSymbols();

            if (!string.IsNullOrEmpty(defaultSymbol))
            {
                // The preselection requires the symbol to be present in symbolMap for the chosen
                // source, not merely in the displayed list.
                if (symbolMap.ContainsKey(selectedSource) && symbolMap[selectedSource].Contains(defaultSymbol))
                {
                    SymbolListBox.SelectedItem = defaultSymbol;
                    LoadButton.IsEnabled = true;
                }
            }

            UpdateStatusDisplays();
            StartTime = TimeSpan.Zero;
            EndTime = new TimeSpan(23, 59, 0);
        }

        /// <summary>
        /// Restores source, bar count, loading mode and, in DateRange mode, the dates from config.
        /// The suppress flag keeps these programmatic changes from switching the radio buttons, and
        /// any exception falls back to the WebEOD source.
        /// </summary>
        private void ApplyLastUsedSettings()
        {
            _suppressInputAutoSwitch = true;
            try
            {
                // A missing, empty or unknown saved source falls back to the name "WebEOD".
                if (config.TryGetValue("LastUsedSource", out object lastSource) && lastSource != null)
                {
                    string sourceName = lastSource.ToString();
                    if (!string.IsNullOrEmpty(sourceName) && SourceComboBox.Items.Contains(sourceName))
                    {
                        selectedSource = sourceName;
                        SourceComboBox.SelectedItem = sourceName;
                    }
                    else
                    {
                        selectedSource = "WebEOD";
                        // Selects the item at index 2 of the list returned by GetDataSources.
                        SourceComboBox.SelectedIndex = 2;
                    }
                }
                else
                {
                    selectedSource = "WebEOD";
                    SourceComboBox.SelectedIndex = 2;
                }

                if (config.TryGetValue("LastUsedBarsCount", out object lastBarsCount) && lastBarsCount != null)
                {
                    // Only positive integers are restored. A saved value such as "0" or "abc"
                    // leaves the text box empty, and InitializeLoadingOptions fills it later.
                    if (int.TryParse(lastBarsCount.ToString(), out int barsCount) && barsCount > 0)
                    {
                        BarsCountTextBox.Text = barsCount.ToString();
                        RequestedBarCount = barsCount;
                    }
                }

                // Any saved value other than exactly "DateRange" restores LastNBars. When the key
                // is absent, the radios are left alone and SelectedLoadingMode keeps its default
                // value of LastNBars.
                if (config.TryGetValue("LastUsedLoadingMode", out object lastLoadingMode) && lastLoadingMode != null)
                {
                    string modeString = lastLoadingMode.ToString();
                    if (modeString == "DateRange")
                    {
                        DateRangeRadio.IsChecked = true;
                        LastNBarsRadio.IsChecked = false;
                        SelectedLoadingMode = LoadingMode.DateRange;
                    }
                    else
                    {
                        LastNBarsRadio.IsChecked = true;
                        DateRangeRadio.IsChecked = false;
                        SelectedLoadingMode = LoadingMode.LastNBars;
                    }
                }

                // Saved dates are restored only in DateRange mode. In LastNBars mode
                // InitializeLoadingOptions puts a default window into the pickers instead.
                if (SelectedLoadingMode == LoadingMode.DateRange)
                {
                    if (config.TryGetValue("LastUsedStartDate", out object lastStartDate) && lastStartDate != null)
                    {
                        // SaveLastUsedSettings writes dates as yyyy-MM-dd, and they are parsed
                        // here with the invariant culture, so the stored text does not depend on
                        // the user's culture.
                        if (DateTime.TryParse(lastStartDate.ToString(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime startDate))
                        {
                            StartDatePicker.SelectedDate = startDate;
                        }
                    }
                    
                    if (config.TryGetValue("LastUsedEndDate", out object lastEndDate) && lastEndDate != null)
                    {
                        if (DateTime.TryParse(lastEndDate.ToString(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime endDate))
                        {
                            // In the first window of the process, today replaces the saved end
                            // date. Later windows reuse the end date from the last load.
                            if (isFirstAppStartup)
                            {
                                EndDatePicker.SelectedDate = DateTime.Today;
                            }
                            else
                            {
                                EndDatePicker.SelectedDate = endDate;
                            }
                        }
                    }
                    else if (isFirstAppStartup)
                    {
                        // With no saved end date, only the first window of the process gets today.
                        // Later windows leave the end picker as it is here.
                        EndDatePicker.SelectedDate = DateTime.Today;
                    }
                }
            }
            catch (Exception)
            {
                // Any failure while restoring resets only the source. Values already applied
                // before the exception remain.
                selectedSource = "WebEOD";
                SourceComboBox.SelectedIndex = 2;
            }
            finally
            {
                // The flag is cleared even after an exception, so later user edits switch the
                // radio buttons again.
                _suppressInputAutoSwitch = false;
            }
        }

        /// <summary>
        /// Selects the saved compression only when an option with that interval exists for the
        /// current source. For example, a saved 30 with the source WebEOD finds no match, so
        /// "Original Data" stays selected and CompressionInterval stays 0 in a new window.
        /// </summary>
        private void ApplyLastUsedCompression()
        {
            try
            {
                if (config.TryGetValue("LastUsedCompression", out object lastCompression) && lastCompression != null)
                {
                    if (int.TryParse(lastCompression.ToString(), out int compressionInterval))
                    {
                        foreach (CompressionOption option in CompressionComboBox.Items)
                        {
                            if (option.Interval == compressionInterval)
                            {
                                CompressionComboBox.SelectedItem = option;
                                CompressionInterval = compressionInterval;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Rebuilds the compression list for selectedSource. WebEOD gets only Original Data, Daily,
        /// Weekly and Monthly, while other sources also get 1 to 60 minute intervals. Custom
        /// intervals added by QuickCompression_Click are lost at each rebuild.
        /// </summary>
        private void InitializeCompressionOptions()
        {
            var options = new List<CompressionOption>
            {
                new CompressionOption { DisplayName = "Original Data", Interval = 0 }
            };

            if (selectedSource != "WebEOD")
            {
                options.AddRange(new[]
                {
                    new CompressionOption { DisplayName = "1 Minute", Interval = 1 },
                    new CompressionOption { DisplayName = "5 Minutes", Interval = 5 },
                    new CompressionOption { DisplayName = "10 Minutes", Interval = 10 },
                    new CompressionOption { DisplayName = "15 Minutes", Interval = 15 },
                    new CompressionOption { DisplayName = "30 Minutes", Interval = 30 },
                    new CompressionOption { DisplayName = "60 Minutes", Interval = 60 }
                });
            }

            options.AddRange(new[]
            {
                new CompressionOption { DisplayName = "Daily", Interval = Compression.Daily },
                new CompressionOption { DisplayName = "Weekly", Interval = Compression.Weekly },
                new CompressionOption { DisplayName = "Monthly", Interval = Compression.Monthly }
            });

            CompressionComboBox.ItemsSource = options;

            // The options are new objects, so a previous selection does not carry over into the
            // new list. In that case the selection lands on the first entry, Original Data.
            if (CompressionComboBox.SelectedIndex == -1)
            {
                CompressionComboBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Fills in whatever ApplyLastUsedSettings did not restore: a default radio choice, a bar
        /// count and, in LastNBars mode, a start and end date.
        /// </summary>
        private void InitializeLoadingOptions()
        {
            _suppressInputAutoSwitch = true;
            try
            {
                // Falls back to LastNBars when that radio's state is undetermined or when neither
                // radio is checked.
                if (!LastNBarsRadio.IsChecked.HasValue || (!LastNBarsRadio.IsChecked.Value && !DateRangeRadio.IsChecked.Value))
                {
                    LastNBarsRadio.IsChecked = true;
                    SelectedLoadingMode = LoadingMode.LastNBars;
                }

                if (string.IsNullOrEmpty(BarsCountTextBox.Text))
                {
                    // "DefaultBarCount" applies only when no valid "LastUsedBarsCount" was
                    // restored into the text box. Without either value, the count is 1000.
                    if (config.TryGetValue("DefaultBarCount", out object defaultCount) && int.TryParse(defaultCount.ToString(), out int count))
                    {
                        BarsCountTextBox.Text = count.ToString();
                        RequestedBarCount = count;
                    }
                    else
                    {
                        BarsCountTextBox.Text = "1000";
                        RequestedBarCount = 1000;
                    }
                }

                // In LastNBars mode the pickers still get a window from 100 days before today up
                // to today, so switching to DateRange shows usable dates. In DateRange mode they
                // keep whatever ApplyLastUsedSettings restored.
                if (SelectedLoadingMode != LoadingMode.DateRange)
                {
                    if (!StartDatePicker.SelectedDate.HasValue)
                    {
                        StartDatePicker.SelectedDate = DateTime.Today.AddDays(-100);
                    }
                    if (!EndDatePicker.SelectedDate.HasValue)
                    {
                        EndDatePicker.SelectedDate = DateTime.Today;
                    }
                }
            }
            finally
            {
                _suppressInputAutoSwitch = false;
            }
        }
        /// <summary>
        /// Runs DataSourceManager.Initialize, reads the settings JSON into cachedConfig, converts
        /// the recents and favorites arrays to string lists, and creates an empty symbol list for
        /// each of the three web sources. Any exception, for example a missing file or invalid
        /// JSON, is reported in a message box.
        /// </summary>
        private void LoadSettingsAndSymbols()
        {
            try
            {
                DataSourceManager.Initialize();
                string settingsPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "progdata", "chartsettings.json");
                // The using declaration keeps the file open until the method returns.
                using var file = File.OpenRead(settingsPath);
                // System.Text.Json turns each object-typed value into a JsonElement, which is why
                // list values need the conversion that follows.
                cachedConfig = JsonSerializer.Deserialize<Dictionary<string, object>>(file);

                NormalizeStringList(cachedConfig, "RecentUnified");
                NormalizeStringList(cachedConfig, "FavoritesUnified");
                
                cachedSymbolMap = new Dictionary<string, List<string>>
                {
                    { "WebEOD", new List<string>() },
                    { "Web30m", new List<string>() },
                    { "Web5m", new List<string>() }
                };
                cachedSourcePathMap = new Dictionary<string, string>();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error loading settings: " + ex.Message);
            }
        }

        /// <summary>
        /// Replaces a JsonElement array with a List&lt;string&gt; and drops null or blank strings.
        /// For example, ["A|WebEOD", "", null] becomes ["A|WebEOD"]. A missing key or a non-array
        /// value is left unchanged.
        /// </summary>
        private void NormalizeStringList(Dictionary<string, object> c, string key)
        {
            if (c.TryGetValue(key, out object obj) && obj is JsonElement element && element.ValueKind == JsonValueKind.Array)
            {
                c[key] = element.EnumerateArray().Select(e => e.GetString()).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
            }
        }

        /// <summary>
        /// Whenever the source changes, whether the user changed it or code set
        /// SourceComboBox.SelectedItem, this refreshes the symbols, rebuilds the compression list,
        /// clears the symbol selection and disables Load. The favorites and recents handlers
        /// re-enable Load after setting the source.
        /// </summary>
        private void SourceComboBox_SelectionChanged(object s, SelectionChangedEventArgs e)
        {
            // An item that is not a string yields null. The status then shows "None", and
            // FilterSymbols shows its placeholder message.
            selectedSource = SourceComboBox.SelectedItem as string;
            FilterSymbols();
            InitializeCompressionOptions();
            SymbolListBox.SelectedItem = null;
            LoadButton.IsEnabled = false;
            UpdateStatusDisplays();
        }

        /// <summary>
        /// Writes source, symbol and compression into two parallel sets of labels. The symbol comes
        /// from the list selection first and otherwise from lastSelectedEntry. The compression text
        /// comes from the dropdown unless CompressionInterval has moved away from it, so a custom
        /// 45 shows "45 Minutes".
        /// </summary>
        private void UpdateStatusDisplays()
        {
            SelectedSourceText.Text = selectedSource ?? "None";
            SelectedSourceText2.Text = selectedSource ?? "None";

            string symbol = "None";
            if (SymbolListBox.SelectedItem != null)
            {
                symbol = SymbolListBox.SelectedItem.ToString();
            }
            else if (!string.IsNullOrWhiteSpace(lastSelectedEntry))
            {
                string[] parts = lastSelectedEntry.Split('|');
                // An entry with any number of parts other than two, such as "A|B|C" or "ABC",
                // leaves the symbol shown as "None".
                if (parts.Length == 2)
                {
                    symbol = parts[0];
                }
            }
            SelectedSymbolText.Text = symbol;
            SelectedSymbolText2.Text = symbol;

            string compressionText = "Original Data"; // Default fallback
            
            if (CompressionComboBox.SelectedItem is CompressionOption selectedOption)
            {
                // If the dropdown is selected, its DisplayName already reads perfectly (e.g. "Original Data", "5 Minutes", "Daily")
                if (selectedOption.Interval == CompressionInterval)
                {
                    compressionText = selectedOption.DisplayName;
                }
                else
                {
                    // Fallback just in case the internal state variable drifted during a quick preset toolbar action
                    if (CompressionInterval == 0)
                        compressionText = "Original Data";
                    else if (CompressionInterval == Compression.Daily)
                        compressionText = "Daily";
                    else if (CompressionInterval == Compression.Weekly)
                        compressionText = "Weekly";
                    else if (CompressionInterval == Compression.Monthly)
                        compressionText = "Monthly";
                    else
                        compressionText = $"{CompressionInterval} Minutes";
                }
            }
            else
            {
                // If the dropdown selected item is null but compression variable has a value
                if (CompressionInterval > 0)
                {
                    // With no dropdown selection and an interval of zero or less, the default text
                    // "Original Data" stays.
                    if (CompressionInterval == Compression.Daily)
                        compressionText = "Daily";
                    else if (CompressionInterval == Compression.Weekly)
                        compressionText = "Weekly";
                    else if (CompressionInterval == Compression.Monthly)
                        compressionText = "Monthly";
                    else
                        compressionText = $"{CompressionInterval} Minutes";
                }
            }

            // Both label sets receive the same text.
            SelectedCompressionText.Text = compressionText;
            SelectedCompressionText2.Text = compressionText;
        }

        private void SearchBox_TextChanged(object s, TextChangedEventArgs e)
        {
            // Each keystroke calls the master data service's GetSymbolNamesAsync again through
            // FilterSymbols, except while a filter method is assigning the list.
            if (isUpdatingFilter) return;
            FilterSymbols();
        }

        /// <summary>
        /// Keeps CompressionInterval in step with the dropdown. When the selection becomes null
        /// during a list rebuild, the old interval stays, and UpdateStatusDisplays then falls back
        /// to describing that interval.
        /// </summary>
        private void CompressionComboBox_SelectionChanged(object s, SelectionChangedEventArgs e)
        {
            if (CompressionComboBox.SelectedItem is CompressionOption option)
            {
                CompressionInterval = option.Interval;
            }
            UpdateStatusDisplays();
        }

        private void LoadingOption_Changed(object s, RoutedEventArgs e)
        {
            // The mode is derived from LastNBarsRadio alone. Any state of that radio other than
            // checked means DateRange.
            SelectedLoadingMode = LastNBarsRadio.IsChecked == true ? LoadingMode.LastNBars : LoadingMode.DateRange;
        }

        /// <summary>
        /// A user edit to a date switches the mode to DateRange by checking its radio, which in
        /// turn raises LoadingOption_Changed. Nothing happens while the suppress flag is set, while
        /// the radio field is unassigned, or when DateRange is already checked.
        /// </summary>
        private void DateRangeInput_Changed(object s, RoutedEventArgs e)
        {
            if (_suppressInputAutoSwitch) return;
            if (DateRangeRadio == null) return;
            if (DateRangeRadio.IsChecked == true) return;
            DateRangeRadio.IsChecked = true; 
        }

        /// <summary>
        /// Mirror of DateRangeInput_Changed: typing a bar count checks the LastNBars radio, unless
        /// the change came from code.
        /// </summary>
        private void BarsCountInput_Changed(object s, TextChangedEventArgs e)
        {
            if (_suppressInputAutoSwitch) return;
            if (LastNBarsRadio == null) return;
            if (LastNBarsRadio.IsChecked == true) return;
            LastNBarsRadio.IsChecked = true; 
        }

        /// <summary>
        /// Maps a button Tag to an interval and selects the matching option. "1M" means Monthly,
        /// not one minute. An unknown tag gives 0 and selects Original Data, and a tag whose
        /// interval is not offered for the source, such as "5M" with WebEOD, leaves the selection
        /// unchanged.
        /// </summary>
        private void QuickRange_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is string value)
            {
                int minutes = 0;
                switch (value)
                {
                    case "5M": minutes = 5; break;
                    case "10M": minutes = 10; break;
                    case "15M": minutes = 15; break;
                    case "30M": minutes = 30; break;
                    case "60M": minutes = 60; break;
                    case "1D": minutes = Compression.Daily; break;
                    case "1W": minutes = Compression.Weekly; break;
                    case "1M": minutes = Compression.Monthly; break;
                }

                foreach (CompressionOption option in CompressionComboBox.Items)
                {
                    if (option.Interval == minutes)
                    {
                        CompressionComboBox.SelectedItem = option;
                        CompressionInterval = minutes;
                        break;
                    }
                }
                UpdateStatusDisplays();
            }
        }

        /// <summary>
        /// Handles three kinds of Tag: "CUSTOM" prompts for minutes, a numeric tag selects that
        /// interval, and "DAILY", "WEEKLY" or "MONTHLY" select the Compression constants. Any other
        /// text selects Original Data through the value 0. The numeric branch returns without
        /// calling UpdateStatusDisplays and relies on CompressionComboBox_SelectionChanged to
        /// refresh the labels.
        /// </summary>
        private void QuickCompression_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag != null)
            {
                string tag = button.Tag.ToString();
                if (tag == "CUSTOM")
                {
                    InputDialog inputDialog = new InputDialog("Enter custom compression (minutes):", "Custom Compression", this);
                    if (inputDialog.ShowDialog() == true)
                    {
                        // Only positive integers are accepted. For example, "45" creates a "45
                        // Minutes" option, while "0", "-5" or "abc" show the warning and leave the
                        // compression unchanged.
                        if (int.TryParse(inputDialog.Answer, out int customInterval) && customInterval > 0)
                        {
                            CompressionInterval = customInterval;
                            
                            var newOption = new CompressionOption
                            {
                                DisplayName = $"{customInterval} Minutes",
                                Interval = customInterval
                            };

                            var sourceList = CompressionComboBox.ItemsSource as List<CompressionOption>;
                            if (sourceList != null)
                            {
                                // Removing any option with the same interval prevents duplicates.
                                // Entering 30, for example, replaces the built-in "30 Minutes"
                                // item with a new one at the end of the list.
                                sourceList.RemoveAll(x => x.Interval == customInterval);
                                sourceList.Add(newOption);
                                // A List<T> raises no change notifications, so clearing and
                                // reassigning ItemsSource makes the combo box re-read the list
                                // before the new option is selected.
                                CompressionComboBox.ItemsSource = null;
                                CompressionComboBox.ItemsSource = sourceList;
                                CompressionComboBox.SelectedItem = newOption;
                            }
                            UpdateStatusDisplays();
                        }
                        else MessageBox.Show("Please enter a valid positive number for minutes.", "Invalid Input", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    return;
                }
                if (int.TryParse(tag, out int interval))
                {
                    foreach (CompressionOption option in CompressionComboBox.Items)
                    {
                        if (option.Interval == interval)
                        {
                            CompressionComboBox.SelectedItem = option;
                            CompressionInterval = interval;
                            break;
                        }
                    }
                    return;
                }
                int compressionValue = 0;
                switch (tag)
                {
                    case "DAILY": compressionValue = Compression.Daily; break;
                    case "WEEKLY": compressionValue = Compression.Weekly; break;
                    case "MONTHLY": compressionValue = Compression.Monthly; break;
                }
                foreach (CompressionOption option in CompressionComboBox.Items)
                {
                    if (option.Interval == compressionValue)
                    {
                        CompressionComboBox.SelectedItem = option;
                        CompressionInterval = compressionValue;
                        break;
                    }
                }
                UpdateStatusDisplays();
            }
        }

        /// <summary>
        /// Selects the ComboBoxItem whose content, parsed as a TimeSpan, is closest to targetTime
        /// in absolute terms. For example, items 09:15, 09:30 and 10:00 with a target of 09:40 give
        /// differences of 25, 10 and 20 minutes, so 09:30 is chosen. Ties keep the earlier item,
        /// and when no item parses, index 0 is selected.
        /// </summary>
        private void UpdateTimePickerToClosestTime(ComboBox timePicker, TimeSpan targetTime)
        {
            int closestIndex = 0;
            TimeSpan smallestDiff = TimeSpan.MaxValue;
            for (int i = 0; i < timePicker.Items.Count; i++)
            {
                if (timePicker.Items[i] is ComboBoxItem item)
                {
                    if (TimeSpan.TryParse(item.Content.ToString(), out TimeSpan itemTime))
                    {
                        TimeSpan diff = targetTime > itemTime ? targetTime - itemTime : itemTime - targetTime;
                        if (diff < smallestDiff)
                        {
                            smallestDiff = diff;
                            closestIndex = i;
                        }
                    }
                }
            }
            timePicker.SelectedIndex = closestIndex;
        }

        /// <summary>
        /// Dispatches to the filter method for the current source without being awaited by callers.
        /// Any other source gets a single placeholder line in the symbol list.
        /// </summary>
        private async void FilterSymbols()
        {
            if (selectedSource == "WebEOD") { await FilterWebEODSymbolsAsync(); }
            else if (selectedSource == "Web30m") { await FilterWeb30mSymbolsAsync(); }
            else if (selectedSource == "Web5m") { await FilterWeb5mSymbolsAsync(); }
            else { SymbolListBox.ItemsSource = new List<string> { "Please select a web data source (WebEOD, Web30m, or Web5m)" }; }
        }

        /// <summary>
        /// Fetches all WebEOD symbol names, keeps those containing the search text regardless of
        /// case, sorts them and restores the previous selection if it survived. On any exception
        /// the list holds a single error line instead.
        /// </summary>
        private async Task FilterWebEODSymbolsAsync()
        {
            try
            {
                // The selection is read before the placeholder might replace the items, because
                // replacing them clears it.
                string previousSelection = SymbolListBox.SelectedItem?.ToString();
                // The "Loading" placeholder is shown only when the list is empty or already shows
                // a loading line. Refiltering a populated list keeps the old items visible until
                // the new ones arrive.
                if (SymbolListBox.Items.Count == 0 || (SymbolListBox.Items.Count == 1 && SymbolListBox.Items[0].ToString().StartsWith("Loading")))
                {
                    SymbolListBox.ItemsSource = new List<string> { "Loading WebEOD symbols..." };
                }
                
                var masterDataService = WebDataProvider.WebEODMasterDataService.Instance;
                var symbols = await masterDataService.GetSymbolNamesAsync();
                
                // Both sides are upper-cased, so "ab" matches "CAB - ...". An empty query matches
                // every symbol.
                string query = SearchBox.Text.Trim().ToUpper();
                var filtered = symbols
                    .Where(sym => sym.ToUpper().Contains(query))
                    .OrderBy(sym => sym)
                    .ToList();
                
                isUpdatingFilter = true;
                SymbolListBox.ItemsSource = filtered;
                // Because the flag is still set, the cleared and restored selections do not reach
                // SymbolListBox_SelectionChanged, so the refresh leaves the Load button as it was.
                if (!string.IsNullOrEmpty(previousSelection) && filtered.Contains(previousSelection)) { SymbolListBox.SelectedItem = previousSelection; }
                isUpdatingFilter = false;
            }
            catch (Exception)
            {
                // The line begins with "Error", which SymbolListBox_SelectionChanged refuses to
                // treat as a symbol.
                SymbolListBox.ItemsSource = new List<string> { "Error loading WebEOD symbols. Check connection." };
            }
        }

        /// <summary>
        /// Same flow as FilterWebEODSymbolsAsync, reading names from Web30mMasterDataService.
        /// </summary>
        private async Task FilterWeb30mSymbolsAsync()
        {
            try
            {
                string previousSelection = SymbolListBox.SelectedItem?.ToString();
                if (SymbolListBox.Items.Count == 0 || (SymbolListBox.Items.Count == 1 && SymbolListBox.Items[0].ToString().StartsWith("Loading")))
                {
                    SymbolListBox.ItemsSource = new List<string> { "Loading Web30m symbols..." };
                }
                
                var masterDataService = WebDataProvider.Web30mMasterDataService.Instance;
                var symbols = await masterDataService.GetSymbolNamesAsync();
                
                string query = SearchBox.Text.Trim().ToUpper();
                var filtered = symbols
                    .Where(sym => sym.ToUpper().Contains(query))
                    .OrderBy(sym => sym)
                    .ToList();
                
                isUpdatingFilter = true;
                SymbolListBox.ItemsSource = filtered;
                if (!string.IsNullOrEmpty(previousSelection) && filtered.Contains(previousSelection)) { SymbolListBox.SelectedItem = previousSelection; }
                isUpdatingFilter = false;
            }
            catch (Exception)
            {
                SymbolListBox.ItemsSource = new List<string> { "Error loading Web30m symbols. Check connection." };
            }
        }

        /// <summary>
        /// Same flow as FilterWebEODSymbolsAsync, reading names from Web5mMasterDataService.
        /// </summary>
        private async Task FilterWeb5mSymbolsAsync()
        {
            try
            {
                string previousSelection = SymbolListBox.SelectedItem?.ToString();
                if (SymbolListBox.Items.Count == 0 || (SymbolListBox.Items.Count == 1 && SymbolListBox.Items[0].ToString().StartsWith("Loading")))
                {
                    SymbolListBox.ItemsSource = new List<string> { "Loading Web5m symbols..." };
                }
                
                var masterDataService = WebDataProvider.Web5mMasterDataService.Instance;
                var symbols = await masterDataService.GetSymbolNamesAsync();
                
                string query = SearchBox.Text.Trim().ToUpper();
                var filtered = symbols
                    .Where(sym => sym.ToUpper().Contains(query))
                    .OrderBy(sym => sym)
                    .ToList();
                
                isUpdatingFilter = true;
                SymbolListBox.ItemsSource = filtered;
                if (!string.IsNullOrEmpty(previousSelection) && filtered.Contains(previousSelection)) { SymbolListBox.SelectedItem = previousSelection; }
                isUpdatingFilter = false;
            }
            catch (Exception)
            {
                SymbolListBox.ItemsSource = new List<string> { "Error loading Web5m symbols. Check connection." };
            }
        }

        private void SymbolListBox_SelectionChanged(object s, SelectionChangedEventArgs e)
        {
            // Selection changes raised by a list refresh are ignored.
            if (isUpdatingFilter) return;
            if (SymbolListBox.SelectedItem != null)
            {
                string selectedSymbol = SymbolListBox.SelectedItem.ToString();
                // Placeholder lines starting with "Loading" or "Error" return early and leave the
                // Load button state unchanged.
                if (selectedSymbol.StartsWith("Loading") || selectedSymbol.StartsWith("Error")) return;
                LoadButton.IsEnabled = true; UpdateStatusDisplays();
            }
            else { LoadButton.IsEnabled = false; UpdateStatusDisplays(); }
        }

        private void SymbolListBox_DoubleClick(object s, MouseButtonEventArgs e)
        {
            // LoadButton_Click does not read its event arguments, so passing null is enough to
            // trigger a load.
            if (SymbolListBox.SelectedItem != null) { LoadButton_Click(s, null); }
        }

        /// <summary>
        /// Takes the symbol from the list together with the current source. With no list selection,
        /// it takes both from lastSelectedEntry instead: for example, "ABC|Web30m" loads ABC from
        /// Web30m even while WebEOD is shown.
        /// </summary>
        private async void LoadButton_Click(object s, RoutedEventArgs e)
        {
            string sym = null;
            string entryKeyForAdd = selectedSource;

            if (SymbolListBox.SelectedItem != null)
            {
                sym = SymbolListBox.SelectedItem.ToString();
            }
            else if (!string.IsNullOrWhiteSpace(lastSelectedEntry))
            {
                string[] parts = lastSelectedEntry.Split('|');
                if (parts.Length == 2)
                {
                    sym = parts[0];
                    entryKeyForAdd = parts[1];
                }
            }

            if (string.IsNullOrWhiteSpace(sym))
            {
                MessageBox.Show("Please select a valid symbol.");
                return;
            }

            // Each handler keeps the window open on failure or empty data, and closes it on
            // success.
            if (entryKeyForAdd == "WebEOD") await HandleWebEODLoadAsync(sym);
            else if (entryKeyForAdd == "Web30m") await HandleWeb30mLoadAsync(sym);
            else if (entryKeyForAdd == "Web5m") await HandleWeb5mLoadAsync(sym);
            else MessageBox.Show($"Source '{entryKeyForAdd}' is no longer supported. Please use WebEOD, Web30m, or Web5m.", "Unsupported Data Source", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void HandleFileBasedLoad(string sym, string source)
        {
            // Resolves the symbol to "<folder>\<symbol>.txt" using the folder mapped to the
            // source. The existence check is skipped when any of the three web converters
            // recognises the path. On success it captures the settings and closes the window with
            // a true result.
            if (!sourcePathMap.ContainsKey(source)) { MessageBox.Show("Please select a valid symbol."); return; }
            string filePath = System.IO.Path.Combine(sourcePathMap[source], sym + ".txt");
            if (!WebDataProvider.WebEODDataConverter.IsWebEODPath(filePath) && 
                !WebDataProvider.Web30mDataConverter.IsWeb30mPath(filePath) && 
                !WebDataProvider.Web5mDataConverter.IsWeb5mPath(filePath) && 
                !File.Exists(filePath))
            {
                MessageBox.Show($"File not found: {filePath}"); return;
            }
            CaptureAllSettings(sym, filePath); CustomDialogResult = true; Close();
        }

        /// <summary>
        /// Fetches WebEOD bars for the chosen mode using the "EOD" timeframe. Empty results show a
        /// message and keep the window open. Success captures the settings, caches the bars under
        /// the bare symbol name and closes the window, so the data is in place before the caller's
        /// dialog call returns.
        /// </summary>
        private async Task HandleWebEODLoadAsync(string symbolDisplay)
        {
            try
            {
                // Extract symbol name from display (format: "SYMBOL - Name" or just "SYMBOL")
                int dashIndex = symbolDisplay.IndexOf(" - ");
                // "ABC - Alpha Corp" gives "ABC". The test dashIndex > 0 means text that starts
                // with " - " is kept whole after trimming.
                string symbolName = dashIndex > 0 ? symbolDisplay.Substring(0, dashIndex).Trim() : symbolDisplay.Trim();
                
                var masterDataService = WebDataProvider.WebEODMasterDataService.Instance;
                List<BrivaNex.Services.WebDataProvider.StockDataInfo> data = null;
                
                if (SelectedLoadingMode == LoadingMode.LastNBars)
                {
                    int count = RequestedBarCount;
                    // The text box value decides the count: TryParse overwrites count, and
                    // unparsable text falls back to 1000.
                    if (!int.TryParse(BarsCountTextBox.Text, out count))
                        count = 1000;
                    data = await masterDataService.GetLatestBarsAsync(symbolName, count, "EOD");
                }
                else if (SelectedLoadingMode == LoadingMode.DateRange && StartDatePicker.SelectedDate.HasValue && EndDatePicker.SelectedDate.HasValue)
                {
                    data = await masterDataService.GetStockDataAsync(symbolName, StartDatePicker.SelectedDate.Value, EndDatePicker.SelectedDate.Value, "EOD");
                }
                else
                {
                    MessageBox.Show("Please select valid start and end dates.");
                    return;
                }
                
                if (data == null || data.Count == 0)
                {
                    MessageBox.Show($"No data found for {symbolName}. Please check the symbol and date range.");
                    return;
                }
                
                // For WebEOD, we'll use a special path that indicates this is web data
                string webEODPath = $"WebEOD:{symbolName}";
                // The stripped symbol name, not the display text, is what goes into the recents
                // and into lastSelectedEntry.
                CaptureAllSettings(symbolName, webEODPath);
                SetWebEODData(symbolName, data);
                
                CustomDialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading WebEOD data: {ex.Message}");
            }
        }

        /// <summary>
        /// Same flow as HandleWebEODLoadAsync, using Web30mMasterDataService with the timeframe
        /// "30" and the Web30m cache.
        /// </summary>
        private async Task HandleWeb30mLoadAsync(string symbolDisplay)
        {
            try
            {
                // Extract symbol name from display (format: "SYMBOL - Name" or just "SYMBOL")
                int dashIndex = symbolDisplay.IndexOf(" - ");
                string symbolName = dashIndex > 0 ? symbolDisplay.Substring(0, dashIndex).Trim() : symbolDisplay.Trim();
                
                var masterDataService = WebDataProvider.Web30mMasterDataService.Instance;
                List<BrivaNex.Services.WebDataProvider.StockDataInfo> data = null;
                
                if (SelectedLoadingMode == LoadingMode.LastNBars)
                {
                    int count = RequestedBarCount;
                    if (!int.TryParse(BarsCountTextBox.Text, out count))
                        count = 1000;
                    data = await masterDataService.GetLatestBarsAsync(symbolName, count, "30");
                }
                else if (SelectedLoadingMode == LoadingMode.DateRange && StartDatePicker.SelectedDate.HasValue && EndDatePicker.SelectedDate.HasValue)
                {
                    data = await masterDataService.GetStockDataAsync(symbolName, StartDatePicker.SelectedDate.Value, EndDatePicker.SelectedDate.Value, "30");
                }
                else
                {
                    MessageBox.Show("Please select valid start and end dates.");
                    return;
                }
                
                if (data == null || data.Count == 0)
                {
                    MessageBox.Show($"No data found for {symbolName}. Please check the symbol and date range.");
                    return;
                }
                
                // For Web30m, we'll use a special path that indicates this is web data
                string web30mPath = $"Web30m:{symbolName}";
                CaptureAllSettings(symbolName, web30mPath);
                SetWeb30mData(symbolName, data);
                
                CustomDialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading Web30m data: {ex.Message}");
            }
        }

        /// <summary>
        /// Same flow as HandleWebEODLoadAsync, using Web5mMasterDataService with the timeframe "5"
        /// and the Web5m cache, except that in DateRange mode the selected times are added to the
        /// dates.
        /// </summary>
        private async Task HandleWeb5mLoadAsync(string symbolDisplay)
        {
            try
            {
                // Extract symbol name from display (format: "SYMBOL - Name" or just "SYMBOL")
                int dashIndex = symbolDisplay.IndexOf(" - ");
                string symbolName = dashIndex > 0 ? symbolDisplay.Substring(0, dashIndex).Trim() : symbolDisplay.Trim();
                
                var masterDataService = WebDataProvider.Web5mMasterDataService.Instance;
                List<BrivaNex.Services.WebDataProvider.StockDataInfo> data = null;
                
                if (SelectedLoadingMode == LoadingMode.LastNBars)
                {
                    int count = RequestedBarCount;
                    if (!int.TryParse(BarsCountTextBox.Text, out count))
                        count = 1000;
                    data = await masterDataService.GetLatestBarsAsync(symbolName, count, "5");
                }
                else if (SelectedLoadingMode == LoadingMode.DateRange && StartDatePicker.SelectedDate.HasValue && EndDatePicker.SelectedDate.HasValue)
                {
                    // Each date starts at midnight. A selected time such as 09:15 moves it to that
                    // time of day, and a missing or unparsable time leaves it at midnight.
                    DateTime startDateTime = StartDatePicker.SelectedDate.Value.Date;
                    DateTime endDateTime = EndDatePicker.SelectedDate.Value.Date;

                    if (StartTimePicker.SelectedItem is ComboBoxItem startComboBoxItem && 
                        TimeSpan.TryParse(startComboBoxItem.Content.ToString(), out TimeSpan startTimeSpan))
                    {
                        startDateTime = startDateTime.Add(startTimeSpan);
                    }

                    if (EndTimePicker.SelectedItem is ComboBoxItem endComboBoxItem && 
                        TimeSpan.TryParse(endComboBoxItem.Content.ToString(), out TimeSpan endTimeSpan))
                    {
                        endDateTime = endDateTime.Add(endTimeSpan);
                    }
                    
                    data = await masterDataService.GetStockDataAsync(symbolName, startDateTime, endDateTime, "5");
                }
                else
                {
                    MessageBox.Show("Please select valid start and end dates.");
                    return;
                }
                
                if (data == null || data.Count == 0)
                {
                    MessageBox.Show($"No data found for {symbolName}. Please check the symbol and date range.");
                    return;
                }
                
                // For Web5m, we'll use a special path that indicates this is web data
                string web5mPath = $"Web5m:{symbolName}";
                CaptureAllSettings(symbolName, web5mPath);
                SetWeb5mData(symbolName, data);
                
                CustomDialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading Web5m data: {ex.Message}");
            }
        }

        /// <summary>
        /// Saves nothing and leaves the caches untouched.
        /// </summary>
        private void CancelButton_Click(object s, RoutedEventArgs e) { CustomDialogResult = false; Close(); }

        // Static methods to retrieve WebEOD data from cache
        public static void SetWebEODData(string symbol, List<BrivaNex.Services.WebDataProvider.StockDataInfo> data)
        {
            // Replaces any previous list for the symbol with the given list itself.
            webEODDataCache[symbol] = data;
        }

        public static List<BrivaNex.Services.WebDataProvider.StockDataInfo> GetWebEODData(string symbol)
        {
            // Returns null for a symbol that has never been stored or has been cleared.
            return webEODDataCache.ContainsKey(symbol) ? webEODDataCache[symbol] : null;
        }

        public static void ClearWebEODData(string symbol)
        {
            // Removing a symbol that is not present does nothing.
            webEODDataCache.Remove(symbol);
        }

        public static void ClearAllWebEODData()
        {
            webEODDataCache.Clear();
        }

        public static List<string> GetWebEODCacheInfo()
        {
            // Returns a new list of the cached symbol names, so later cache changes do not alter
            // it.
            return webEODDataCache.Keys.ToList();
        }

        // Static methods to retrieve Web30m data from cache
        public static void SetWeb30mData(string symbol, List<BrivaNex.Services.WebDataProvider.StockDataInfo> data)
        {
            // Replaces any previous Web30m list for the symbol with the given list.
            web30mDataCache[symbol] = data;
        }

        public static List<BrivaNex.Services.WebDataProvider.StockDataInfo> GetWeb30mData(string symbol)
        {
            // Returns null when the symbol has no Web30m entry.
            return web30mDataCache.ContainsKey(symbol) ? web30mDataCache[symbol] : null;
        }

        public static void ClearWeb30mData(string symbol)
        {
            web30mDataCache.Remove(symbol);
        }

        public static void ClearAllWeb30mData()
        {
            web30mDataCache.Clear();
        }

        public static List<string> GetWeb30mCacheInfo()
        {
            return web30mDataCache.Keys.ToList();
        }

        // Static methods to retrieve Web5m data from cache
        public static void SetWeb5mData(string symbol, List<BrivaNex.Services.WebDataProvider.StockDataInfo> data)
        {
            // Replaces any previous Web5m list for the symbol with the given list.
            web5mDataCache[symbol] = data;
        }

        public static List<BrivaNex.Services.WebDataProvider.StockDataInfo> GetWeb5mData(string symbol)
        {
            // Returns null when the symbol has no Web5m entry.
            return web5mDataCache.ContainsKey(symbol) ? web5mDataCache[symbol] : null;
        }

        /// <summary>
        /// Merge freshly-streamed bars into the live Web5m cache. Bars whose timestamps are
        /// already in the cache get their open, high, low, close and volume overwritten;
        /// new timestamps are appended. The cache is then re-sorted by Timestamp using an
        /// ordinal string comparison.
        /// </summary>
        public static void MergeWeb5mBars(string symbol, IEnumerable<BrivaNex.Services.WebDataProvider.StockDataInfo> newBars)
        {
            MergeIntoCache(web5mDataCache, symbol, newBars, "Web5m");
        }

        public static void ClearWeb5mData(string symbol)
        {
            web5mDataCache.Remove(symbol);
        }

        public static void ClearAllWeb5mData()
        {
            web5mDataCache.Clear();
        }

        public static List<string> GetWeb5mCacheInfo()
        {
            return web5mDataCache.Keys.ToList();
        }

        /// <summary>
        /// Same merge rules as MergeWeb5mBars, applied to the Web30m cache.
        /// </summary>
        public static void MergeWeb30mBars(string symbol, IEnumerable<BrivaNex.Services.WebDataProvider.StockDataInfo> newBars)
        {
            MergeIntoCache(web30mDataCache, symbol, newBars, "Web30m");
        }

        /// <summary>
        /// Shared merge logic. It returns without change for an empty symbol or a null bar
        /// sequence, and creates the symbol's list when it is missing. For example, a cache holding
        /// 09:30 and 09:35 merged with bars for 09:35 and 09:40 updates one bar, appends one and
        /// then sorts.
        /// </summary>
        private static void MergeIntoCache(Dictionary<string, List<BrivaNex.Services.WebDataProvider.StockDataInfo>> cache,
                                           string symbol,
                                           IEnumerable<BrivaNex.Services.WebDataProvider.StockDataInfo> newBars,
                                           string label)
        {
            if (string.IsNullOrEmpty(symbol) || newBars == null) return;
            if (!cache.TryGetValue(symbol, out var existing) || existing == null)
            {
                existing = new List<BrivaNex.Services.WebDataProvider.StockDataInfo>();
                cache[symbol] = existing;
            }

            int updated = 0;
            int added = 0;

            // Build a timestamp -> bar dictionary for O(1) lookups
            var byTimestamp = existing
                .Where(b => !string.IsNullOrEmpty(b.Timestamp))
                .ToDictionary(b => b.Timestamp, b => b);

            foreach (var bar in newBars)
            {
                // Null bars and bars without a timestamp are skipped.
                if (bar == null || string.IsNullOrEmpty(bar.Timestamp)) continue;
                if (byTimestamp.TryGetValue(bar.Timestamp, out var found))
                {
                    // Update in place — keeps array length and order stable
                    found.Open = bar.Open;
                    found.High = bar.High;
                    found.Low = bar.Low;
                    found.Close = bar.Close;
                    found.Volume = bar.Volume;
                    updated++;
                }
                else
                {
                    existing.Add(bar);
                    // Registering the new bar means that a later bar in the same batch with the
                    // same timestamp takes the update path and overwrites its values, instead of
                    // being appended a second time.
                    byTimestamp[bar.Timestamp] = bar;
                    added++;
                }
            }

            // The list is sorted only when something changed. Ordinal order matches time order
            // only when every timestamp uses the same fixed-width format, such as year-month-day
            // hour:minute.
            if (updated + added > 0)
            {
                // Re-sort: in the unlikely event a closed-bar arrives behind the cache tail,
                // this will keep the series monotone for downstream indicator calculators.
                existing.Sort((a, b) => String.CompareOrdinal(a.Timestamp, b.Timestamp));
            }
        }

        /// <summary>
        /// Copies the UI state into the public properties, records the entry in recents and
        /// persists the last-used settings. The load handlers call it after the fetch has succeeded
        /// and before storing the bars and closing.
        /// </summary>
        private void CaptureAllSettings(string sym, string path)
        {
            SelectedFilePath = path; SelectedSource = selectedSource;
            lastSelectedEntry = sym + "|" + selectedSource;
            UpdateUnifiedRecents(sym, selectedSource);
            // A null selection records 0, meaning Original Data.
            CompressionInterval = (CompressionComboBox.SelectedItem as CompressionOption)?.Interval ?? 0;
            ApplyCompression = ApplyCompressionCheckBox.IsChecked == true;

            // Capture number of bars setting
            if (int.TryParse(BarsCountTextBox.Text, out int barCount) && barCount > 0)
            {
                // Only a positive count replaces RequestedBarCount. Otherwise the earlier value
                // stays.
                RequestedBarCount = barCount;
            }

            StartDate = StartDatePicker.SelectedDate; EndDate = EndDatePicker.SelectedDate;
            
            // Validate that we have either valid number of bars or valid date range
            bool hasValidDateRange = StartDate.HasValue && EndDate.HasValue;
            
            // If there is no valid number of bars but a valid date range, switch to date range mode
            if (SelectedLoadingMode == LoadingMode.LastNBars && (!int.TryParse(BarsCountTextBox.Text, out barCount) || barCount <= 0))
            {
                if (hasValidDateRange)
                {
                    // Switch to date range mode
                    SelectedLoadingMode = LoadingMode.DateRange;
                }
            }
            
            // Times are taken from the picker items only when their content parses as a TimeSpan.
            // Otherwise the defaults of 00:00 and 23:59 remain.
            if (StartTimePicker.SelectedItem is ComboBoxItem startTimeItem && TimeSpan.TryParse(startTimeItem.Content.ToString(), out TimeSpan startTimeSpan))
            {
                StartTime = startTimeSpan;
            }
            if (EndTimePicker.SelectedItem is ComboBoxItem endTimeItem && TimeSpan.TryParse(endTimeItem.Content.ToString(), out TimeSpan endTimeSpan))
            {
                EndTime = endTimeSpan;
            }
            SaveLastUsedSettings();
            // From now on, later windows restore the saved end date instead of using today.
            isFirstAppStartup = false;
        }

        /// <summary>
        /// Stores source, bar count, compression and mode, and in DateRange mode also the dates as
        /// yyyy-MM-dd, then writes the file. Any exception, for example from the write, is caught
        /// here, so the load still closes the window.
        /// </summary>
        private void SaveLastUsedSettings()
        {
            try
            {
                // The values go into the shared static config, so later windows in this process
                // see them even if the file write fails.
                config["LastUsedSource"] = selectedSource;
                config["LastUsedBarsCount"] = RequestedBarCount;
                config["LastUsedCompression"] = CompressionInterval;
                config["LastUsedLoadingMode"] = SelectedLoadingMode.ToString();
                if (SelectedLoadingMode == LoadingMode.DateRange)
                {
                    if (StartDate.HasValue) config["LastUsedStartDate"] = StartDate.Value.ToString("yyyy-MM-dd");
                    if (EndDate.HasValue) config["LastUsedEndDate"] = EndDate.Value.ToString("yyyy-MM-dd");
                }
                SaveSettings();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Adds lastSelectedEntry, which SymbolListBox_SelectionChanged does not set, to the front
        /// of the favorites. Duplicates are rejected by exact string match, and the list is capped
        /// at maxFavorites.
        /// </summary>
        private void FavoriteButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(lastSelectedEntry)) { MessageBox.Show("Please select a symbol first."); return; }
            var favs = GetStringListFromConfig("FavoritesUnified");
            if (favs.Contains(lastSelectedEntry)) { MessageBox.Show("Already in favorites."); return; }
            if (favs.Count >= maxFavorites) { MessageBox.Show($"Favorites limit reached (Max {maxFavorites}). Remove one first."); return; }
            // Newest favorites come first. The list is stored back, saved and rebound in that
            // order.
            favs.Insert(0, lastSelectedEntry); config["FavoritesUnified"] = favs; SaveSettings(); LoadFavoritesUnified();
            MessageBox.Show($"'{lastSelectedEntry}' added to favorites.");
        }

        private void RemoveFavoriteButton_Click(object sender, RoutedEventArgs e)
        {
            // Removes the first matching entry, persists the change and rebinds the list.
            if (FavoritesListBox.SelectedItem is string sel) { var favs = GetStringListFromConfig("FavoritesUnified"); favs.Remove(sel); config["FavoritesUnified"] = favs; SaveSettings(); LoadFavoritesUnified(); }
        }

        private void ClearFavoritesButton_Click(object sender, RoutedEventArgs e)
        {
            // Clears the favorites only after a Yes answer, then persists the empty list.
            if (MessageBox.Show("Clear ALL favorites?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) { config["FavoritesUnified"] = new List<string>(); SaveSettings(); LoadFavoritesUnified(); }
        }

        /// <summary>
        /// Selecting a favorite makes it the Load fallback, switches to its source and refilters.
        /// The symbol is preselected only when it is listed in symbolMap.
        /// </summary>
        private void FavoritesListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (FavoritesListBox.SelectedItem is string entry)
            {
                lastSelectedEntry = entry;

                string[] parts = entry.Split('|');
                if (parts.Length == 2)
                {
                    string sym = parts[0];
                    string source = parts[1];

                    if (SourceComboBox.Items.Contains(source))
                    {
                        selectedSource = source;
                        SourceComboBox.SelectedItem = source;
                        FilterSymbols();

                        if (symbolMap.ContainsKey(source) && symbolMap[source].Contains(sym))
                        {
                            SymbolListBox.SelectedItem = sym;
                        }
                    }
                }
                // Load is enabled even for an entry that does not split into two parts. For
                // example, for "ABC" with nothing selected in the list, LoadButton_Click finds no
                // symbol and asks for a valid one.
                LoadButton.IsEnabled = true;
            }
            else LoadButton.IsEnabled = false;

            // Remove is available only while a favorite is selected.
            RemoveFavoriteButton.IsEnabled = FavoritesListBox.SelectedItem != null;
            UpdateStatusDisplays();
        }

        private void FavoritesListBox_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click loads straight from the entry and bypasses the symbol list.
            if (FavoritesListBox.SelectedItem is string entry) { lastSelectedEntry = entry; LoadFromEntry(entry); }
        }

        /// <summary>
        /// Same behaviour as FavoritesListBox_SelectionChanged, applied to the recents list.
        /// </summary>
        private void RecentListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (RecentListBox.SelectedItem is string entry)
            {
                lastSelectedEntry = entry;

                string[] parts = entry.Split('|');
                if (parts.Length == 2)
                {
                    string sym = parts[0];
                    string source = parts[1];

                    if (SourceComboBox.Items.Contains(source))
                    {
                        selectedSource = source;
                        SourceComboBox.SelectedItem = source;
                        FilterSymbols();

                        if (symbolMap.ContainsKey(source) && symbolMap[source].Contains(sym))
                        {
                            SymbolListBox.SelectedItem = sym;
                        }
                    }
                }
                LoadButton.IsEnabled = true;
            }
            else LoadButton.IsEnabled = false;
            UpdateStatusDisplays();
        }

        private void RecentListBox_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click loads straight from the recent entry.
            if (RecentListBox.SelectedItem is string entry) { lastSelectedEntry = entry; LoadFromEntry(entry); }
        }

        private void ClearRecentButton_Click(object sender, RoutedEventArgs e)
        {
            // Clears the recents only after a Yes answer, then persists the empty list.
            if (MessageBox.Show("Clear ALL recent symbols?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) { config["RecentUnified"] = new List<string>(); SaveSettings(); LoadRecentUnified(); }
        }

        /// <summary>
        /// GetStringListFromConfig returns a new list, so the list box shows a copy. Edits go
        /// through config and then rebind.
        /// </summary>
        private void LoadRecentUnified() => RecentListBox.ItemsSource = GetStringListFromConfig("RecentUnified");
        private void LoadFavoritesUnified() => FavoritesListBox.ItemsSource = GetStringListFromConfig("FavoritesUnified");

        /// <summary>
        /// Moves the entry to the front and keeps at most 15. For example, ["B|WebEOD", "A|Web30m"]
        /// plus "A|Web30m" becomes ["A|Web30m", "B|WebEOD"]. The result is saved to disk at once.
        /// </summary>
        private void UpdateUnifiedRecents(string symbol, string source)
        {
            string entry = symbol + "|" + source;
            var recents = GetStringListFromConfig("RecentUnified");
            recents.Remove(entry); recents.Insert(0, entry);
            if (recents.Count > 15) { recents = recents.Take(15).ToList(); }
            config["RecentUnified"] = recents; SaveSettings(); LoadRecentUnified();
        }

        /// <summary>
        /// Reads a string list whether config holds the raw JsonElement array or an already
        /// converted List&lt;string&gt;, dropping blank items. Missing keys and values of other
        /// types give an empty list. The result is always a new list that the caller may change and
        /// store back.
        /// </summary>
        private List<string> GetStringListFromConfig(string key)
        {
            if (config.TryGetValue(key, out object obj))
            {
                if (obj is JsonElement el && el.ValueKind == JsonValueKind.Array)
                {
                    return el.EnumerateArray().Select(e => e.GetString()).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
                }
                if (obj is List<string> strList) { return strList.Where(s => !string.IsNullOrWhiteSpace(s)).ToList(); }
            }
            return new List<string>();
        }

        private void SaveSettings()
        {
            // Overwrites the whole settings file with the shared config, including keys this
            // window never reads.
            string path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "progdata", "chartsettings.json");
            var options = new JsonSerializerOptions { WriteIndented = true };
            // Exceptions from this write are not caught here. SaveLastUsedSettings catches them.
            File.WriteAllText(path, JsonSerializer.Serialize(config, options));
        }

        /// <summary>
        /// Loads directly from a "symbol|source" entry. Malformed entries are ignored without a
        /// message. Setting the source can raise SourceComboBox_SelectionChanged, which clears the
        /// list selection, but the symbol still comes from the entry.
        /// </summary>
        private async void LoadFromEntry(string entry)
        {
            string[] parts = entry.Split('|');
            if (parts.Length != 2) return;
            string sym = parts[0], source = parts[1];
            selectedSource = source;
            SourceComboBox.SelectedItem = source;

            if (source == "WebEOD") await HandleWebEODLoadAsync(sym);
            else if (source == "Web30m") await HandleWeb30mLoadAsync(sym);
            else if (source == "Web5m") await HandleWeb5mLoadAsync(sym);
            else MessageBox.Show($"Source '{source}' is no longer supported. Please use WebEOD, Web30m, or Web5m.", "Unsupported Data Source", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Dropdown item whose ToString supplies the displayed DisplayName. Selection code finds
        /// options by comparing Interval values, because each rebuild creates new instances.
        /// </summary>
        private class CompressionOption
        {
            public string DisplayName { get; set; }
            public int Interval { get; set; }

            public override string ToString() => DisplayName;
        }
    }
}
