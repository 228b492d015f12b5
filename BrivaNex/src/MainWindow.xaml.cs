/*
 * Acts as the main application shell. It loads unified settings and themes, starts the service
 * locator and subscribes to chart and backtest request events, then routes menu and toolbar
 * actions to `ChartWindow.ActiveChart` or to new analysis windows. Charts opened from here are
 * registered in `activeCharts`, and their `Activated`, `Closed` and title-change events drive the
 * smart symbol toolbar and its row of chart buttons. TradeSpace commands save, load, copy and
 * delete whole chart layouts, and `currentTradeSpaceName` feeds the window title. A static symbol
 * cache is shared by every `MainWindow` instance and feeds the toolbar's auto-complete list.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using System.IO;
using Newtonsoft.Json;
using System.Windows.Controls;
using System.Collections.Concurrent;
using SciChart.Charting.Model.DataSeries;
using System.Windows.Controls.Primitives;
using SciChart.Charting.Visuals.RenderableSeries;
using BrivaNex.Charts;
using BrivaNex.Backtest;
using BrivaNex.Common;
using BrivaNex.Core;
using BrivaNex.Backtest.Views;
using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;
using BrivaNex.Interfaces;
using BrivaNex.Services;
using BrivaNex.Services.WebDataProvider;
using BrivaNex.ViewModels;
using BrivaNex.Authentication;
using BrivaNex.Authentication.Views;
using BrivaNex.Models;
using BrivaNex.Helpers;
using BrivaNex.Views;

namespace BrivaNex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// View model that becomes the window's `DataContext`. Its `IndicatorManager` later
        /// replaces the manager first stored in `_indicatorManager`, so both fields end up
        /// referring to the same manager.
        /// </summary>
        private readonly IndicatorNewViewModel _indicatorViewModel;
        private bool isDropdownInitialized = false;
        /// <summary>
        /// Usable area for chart windows, filled in once by the `Loaded` handler from the window
        /// size minus fixed margins and the measured toolbar height. Both values stay 0 until the
        /// window has loaded.
        /// </summary>
        private double mdiWidth;
        private double mdiHeight;
        /// <summary>
        /// Combined height of the menu bar, the main toolbar and, when it is visible, the smart
        /// toolbar. It stays 0 until the `Loaded` handler or `RefreshActualToolbarHeight` has
        /// measured them.
        /// </summary>
        public double ActualToolbarHeight => actualToolbarHeight;
        private bool isOverlayDropdownInitialized = false;
        /// <summary>
        /// Assigned twice in the constructor. The second assignment, from the view model, is the
        /// value that remains.
        /// </summary>
        private IndicatorNewManager _indicatorManager;
        /// <summary>
        /// Set only by `InitializeThemeSystem`, and only when `chartSettingsWindow` already exists
        /// at that point. `ThemeButton_Click` builds its own local selector instead of reading this
        /// field.
        /// </summary>
        private ThemeSelector themeSelector;
        /// <summary>
        /// Settings window built in the constructor with a fresh `ChartSettings`. It is handed to
        /// every `ThemeSelector` this class creates.
        /// </summary>
        private ChartSettingsWindow chartSettingsWindow;
        /// <summary>
        /// Backing value for `ActualToolbarHeight`. It is written by the `Loaded` handler and by
        /// `RefreshActualToolbarHeight`, which each apply a different minimum.
        /// </summary>
        private double actualToolbarHeight = 0;

        /// <summary>
        /// Template settings for new charts. Every chart is constructed with
        /// `GlobalChartSettings.Clone()` rather than this instance, so replacing or editing the
        /// template affects only charts opened afterwards.
        /// </summary>
        public ChartSettings GlobalChartSettings { get; set; } = new ChartSettings();
        /// <summary>
        /// Field initializers run before the constructor body, so this `LoadOrCreate` call happens
        /// before `InitializeUnifiedSettings` has migrated or loaded anything.
        /// </summary>
        public ChartDisplayConfig.ConfigData ChartConfig { get; set; } = ChartDisplayConfig.LoadOrCreate();

        string selectedIndicator = "";
        private Point _startPoint;
        /// <summary>
        /// A null or blank value means no TradeSpace is active. `UpdateWindowTitle` reads it, save
        /// and load set it, and `ClearCurrentTradeSpace` resets it unless a load is in progress.
        /// </summary>
        private string currentTradeSpaceName = null; // Track the current TradeSpace name

        // Maintain a mapping from watchlists to chart windows
        private Dictionary<WatchlistWindow, ChartWindow> watchlistToChartMapping = new Dictionary<WatchlistWindow, ChartWindow>();
        /// <summary>
        /// True only while `LoadTradeSpace_Click` is awaiting the load. A `finally` block resets
        /// it, so a failed load cannot leave it set.
        /// </summary>
        private bool isLoadingTradeSpace = false; // Flag to track if a trade space is being loaded

        // Charts registered with the smart toolbar
        private Dictionary<ChartWindow, ChartInfo> activeCharts = new Dictionary<ChartWindow, ChartInfo>();
        /// <summary>
        /// Chart the smart toolbar acts on. It is separate from the static
        /// `ChartWindow.ActiveChart` used by the menu handlers, is changed only through
        /// `SetActiveChart` and `UnregisterChart`, and is null when no chart is registered.
        /// </summary>
        private ChartWindow currentActiveChart;

        // Window positioning
        private int chartWindowCount;
        private int chartWindowOffset = 30;
        /// <summary>
        /// `chartWindowCount` cycles through 0..9 as a position index for `WindowTileManager`.
        /// After index 9 the next window gets (9 + 1) % 10 = 0 and reuses the first slot.
        /// </summary>
        private const int maxOffsetWindows = 10;
        private const int MAX_INDICATORS_PER_CHART = 3;

        // Quick symbol list windows
        private SymbolListWindow _currentSymbolListWindow;
        /// <summary>
        /// One reusable chart for the quick symbol list. Its `Closed` handler sets this back to
        /// null so the next pick creates a new chart.
        /// </summary>
        private ChartWindow _quickSymbolChartWindow;

        /// <summary>
        /// Win32 volume query declared with an int result, where nonzero means success, and ref
        /// output parameters.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "GetVolumeInformation")]
        private static extern int GetVolumeInformation(string lpRootPathName, StringBuilder lpVolumeNameBuffer, int nVolumeNameSize, ref int lpVolumeSerialNumber, ref int lpMaximumComponentLength, ref int lpFileSystemFlags, StringBuilder lpFileSystemNameBuffer, int nFileSystemNameSize);

        /// <summary>
        /// Startup order matters here. Unified settings must be loaded before themes are read.
        /// Named XAML controls exist only after `InitializeComponent`. The service locator must be
        /// initialized before the event aggregator is resolved from it. The final `Task.Run` starts
        /// symbol preloading on the thread pool without being awaited, and
        /// `PreloadSymbolsForAllSources` catches its own errors.
        /// </summary>
        public MainWindow()
        {
            // Initialize unified settings first to ensure proper loading order
            InitializeUnifiedSettings();
            
            // Migrate from old config if needed
            ChartDisplayConfig.LoadOrCreate();

            // Creates the named controls that the later steps use, such as
            // `ToggleLiveUpdateMenuItem`, `QuickDataSourceCombo` and `DrawingToolsPopup`. None of
            // those calls can move above this line.
            InitializeComponent();

            // Initialize Quick Symbol List controls
            InitializeQuickSymbolControls();

            // Initialize ServiceLocator first
            ServiceLocator.Initialize();

            // Subscribe to events
            var eventAggregator = ServiceLocator.GetService<BrivaNex.Services.IEventAggregator>();
            // Any component that publishes a `RequestChartEvent` through the aggregator gets a new
            // chart window built by `CreateChartFromRequest`. `RequestBacktestEvent` is handled
            // the same way by `HandleBacktestRequest`.
            eventAggregator.Subscribe<BrivaNex.Events.RequestChartEvent>(CreateChartFromRequest);
            eventAggregator.Subscribe<BrivaNex.Events.RequestBacktestEvent>(HandleBacktestRequest);
            
            // Initialize themes after unified settings are loaded
            InitializeThemeSystem();

            // Sets the menu text from the current live-update flag, so the header matches the
            // state the application started with.
            ToggleLiveUpdateMenuItem.Header = AppState.IsLiveUpdateEnabled ? "Disable Live Updates" : "Enable Live Updates";

            // `ChartWindow`'s static indicator manager receives its own new instance, separate
            // from the manager this window keeps in `_indicatorManager`.
            ChartWindow.InitializeIndicatorManager(new IndicatorNewManager());

            // Initialize the indicator manager
            _indicatorManager = new IndicatorNewManager();

            this.WindowState = WindowState.Maximized;

            // The view model is created after the theme and menu setup and then becomes the
            // binding source for the whole window.
            _indicatorViewModel = new IndicatorNewViewModel();
            DataContext = _indicatorViewModel;

            DrawingToolsPopup.IsOpen = false; // Hide on startup

            // Connect the ViewModel's IndicatorManager to the window's _indicatorManager field
            _indicatorManager = _indicatorViewModel.IndicatorManager;

            // Initialize the smart toolbar but keep it hidden on startup
            InitializeSmartSymbolToolbar();

            // Built after `InitializeThemeSystem` has already run, so the theme-selector branch in
            // that method found this field still null.
            chartSettingsWindow = new ChartSettingsWindow(new ChartSettings());

            // Initialize after window is loaded to ensure controls exist
            this.Loaded += (s, e) =>
            {
                // Get actual heights from the controls
                double menuHeight = 0;
                double toolbarHeight = 0;
                double smartToolbarHeight = 0;

                // Each `FindName` lookup is optional. A control that is not found, or is not of
                // the expected type, adds 0 to the total height.
                var menuBar = FindName("MainMenuBar") as Menu;
                if (menuBar != null)
                    menuHeight = menuBar.ActualHeight;

                var border = FindName("ToolbarBorder") as Border;
                if (border != null)
                    toolbarHeight = border.ActualHeight;

                var smartBar = FindName("SmartSymbolToolbar") as Border;
                // The smart toolbar counts only while it is visible. It starts collapsed and
                // becomes visible once a chart is registered.
                if (smartBar != null && smartBar.Visibility == Visibility.Visible)
                    smartToolbarHeight = smartBar.ActualHeight;

                // Calculate actual total height
                actualToolbarHeight = menuHeight + toolbarHeight + smartToolbarHeight;

                // Guards against controls that report no height yet. For example, a 20 px menu
                // with 0 for both toolbars sums to 20, which is below 40, so 120 is used instead.
                if (actualToolbarHeight < 40) // Fallback if measurement fails
                    actualToolbarHeight = 120; // More generous default

                // Set MDI dimensions
                mdiWidth = this.ActualWidth - 40;
                // Subtracts a fixed 100 px margin, the toolbar height and 20 px more. For a 1080
                // px window with 120 px of toolbars the height is 1080 − 100 − 120 − 20 = 840, and
                // a 1920 px wide window gives 1880.
                mdiHeight = this.ActualHeight - 100 - actualToolbarHeight - 20;
                
            };

            DoAuth();
            
            // Preload symbols in background for faster toolbar access
            _ = Task.Run(async () => await PreloadSymbolsForAllSources());
        }

        /// <summary>
        /// Disposes the services the locator created before the base close logic runs.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            ServiceLocator.Dispose();
            base.OnClosed(e);
        }

        /// <summary>
        /// Builds a standalone container that maps four service interfaces to singleton
        /// implementations, one instance each per provider returned.
        /// </summary>
        private ServiceProvider ConfigureServices()
        {
            var services = new ServiceCollection();

            // Update service registration to use wrapper classes
            services.AddSingleton<IMarketDataLoader, MarketDataLoaderWrapper>();
            services.AddSingleton<IDataSourceManager, DataSourceManagerWrapper>();
            services.AddSingleton<IDataPathHelper, DataPathHelperWrapper>();
            services.AddSingleton<IDataService, DataService>();

            return services.BuildServiceProvider();
        }

        private void MoreBars_Click(object sender, RoutedEventArgs e)
        {
            // Widens the active chart by ten bars. The null-conditional makes this a silent no-op
            // when no chart is active.
            ChartWindow.ActiveChart?.AdjustBarCount(10);
        }

        private void FewerBars_Click(object sender, RoutedEventArgs e)
        {
            // Narrows the active chart by ten bars. Nothing happens when no chart is active.
            ChartWindow.ActiveChart?.AdjustBarCount(-10);
        }

        private void AboutTA2025_Click(object sender, RoutedEventArgs e)
        {
            // Modal and owned by this window, so it stays in front of the main window until
            // closed.
            var aboutWindow = new AboutWindow { Owner = this };
            aboutWindow.ShowDialog();
        }

        private void NewChart_Click(object sender, RoutedEventArgs e)
        {
            // The "new chart" menu item shares the symbol selector path with Quick Start.
            OpenSymbolSelector_Click(sender, e);
        }

        private void ToggleLiveUpdates_Click(object sender, RoutedEventArgs e)
        {
            // This handler flips only the flag and the menu header. The polling stop is done in
            // `ToggleLiveUpdateMenuItem_Click`.
            BrivaNex.Core.AppState.IsLiveUpdateEnabled = !BrivaNex.Core.AppState.IsLiveUpdateEnabled;
            ToggleLiveUpdateMenuItem.Header = BrivaNex.Core.AppState.IsLiveUpdateEnabled ? "Disable Live Updates" : "Enable Live Updates";
        }

        private async void Backtest_Click(object sender, RoutedEventArgs e)
        {
            // The parameterless constructor opens the backtest manager without any chart bars
            // preloaded, as a non-modal window.
            BacktestManager backtestManager = new BacktestManager();
            backtestManager.Show();
        }

        private void StrategyComparator_Click(object sender, RoutedEventArgs e)
        {
            // Each analysis window is created inside `try`, so an exception from its constructor
            // or `Show` appears as a message box instead of escaping the click handler.
            try
            {
                // Open Strategy Comparator without preloaded data initially
                var strategyComparator = new BrivaNex.Backtest.Views.StrategyComparatorWindow();
                strategyComparator.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error launching Strategy Comparator: {ex.Message}", 
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void WalkForwardAnalysis_Click(object sender, RoutedEventArgs e)
        {
            // Same launch pattern as Strategy Comparator: a new independent window every click,
            // with failures reported in a dialog.
            try
            {
                // Open Walk-Forward Analysis window without preloaded data initially
                var walkForwardWindow = new BrivaNex.Backtest.WalkForward.WalkForwardWindow();
                walkForwardWindow.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error opening Walk-Forward Analysis: {ex.Message}", 
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void RotationBacktest_Click(object sender, RoutedEventArgs e)
        {
            // Opens a new rotation backtest window every click. Earlier instances are not reused.
            try
            {
                var rotationBacktestWindow = new BrivaNex.RotationEngine.Views.RotationBacktestWindow();
                rotationBacktestWindow.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error opening Portfolio Rotation Backtesting: {ex.Message}", 
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void RotationScanner_Click(object sender, RoutedEventArgs e)
        {
            // Opens a new rotation scanner window every click. Constructor errors are shown in a
            // message box.
            try
            {
                var rotationScannerWindow = new BrivaNex.RotationEngine.Scanner.Views.RotationScannerWindow();
                rotationScannerWindow.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error opening Rotation Scanner: {ex.Message}", 
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void RotationControlCenter_Click(object sender, RoutedEventArgs e)
        {
            // Opens a new control center window every click, using the same error handling as the
            // other launchers.
            try
            {
                var controlCenterWindow = new BrivaNex.RotationEngine.Views.RotationControlCenterWindow();
                controlCenterWindow.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error opening Rotation Control Center: {ex.Message}", 
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs the symbol selection flow. A confirmed choice creates and registers a chart, loads
        /// data by date range or bar count, optionally compresses it, then refreshes the title and
        /// brings the chart forward. A cancelled dialog leaves everything unchanged.
        /// </summary>
        private void OpenSymbolSelector_Click(object sender, RoutedEventArgs e)
        {
            // Use a completely independent approach without MainWindow dependency
            var result = SymbolSelector.ShowDialogIndependent();

            // Only a confirmed selection proceeds. Cancelling the dialog leaves no chart window
            // behind.
            if (result.Success)
            {
                // Create a new ChartWindow using the selected file and source
                ChartWindow newChart = CreateChartWindow(result.FilePath, result.Source);

                // Use the loading mode from the dialog
                if (result.LoadingMode == SymbolSelectorWindow.LoadingMode.DateRange && 
                    result.StartDate.HasValue && result.EndDate.HasValue)
                {
                    // Date-range mode needs both dates. If either is missing the code falls
                    // through to bar-count loading with the dialog's adjusted count.
                    newChart.LoadDataByDateRange(result.SymbolName, result.Source, result.StartDate.Value, result.EndDate.Value);
                }
                else
                {
                    newChart.LoadDataByBarCount(result.SymbolName, result.Source, result.AdjustedBarCount);
                }

                // Apply compression if needed
                if (result.ApplyCompression && result.CompressionInterval != 0)
                {
                    // A positive interval means minutes and a negative one means a calendar code.
                    // For example, 15 on a chart whose native resolution is daily only shows the
                    // warning, and the chart keeps its original bars.
                    if (result.CompressionInterval > 0 && newChart.NativeResolution == DataResolution.Daily)
                    {
                        MessageBox.Show("Cannot apply minute-based compression on daily data.",
                            "Invalid Compression", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    else
                    {
                        // The dataset is switched after the load, because compression works on
                        // bars the chart already holds.
                        newChart.SwitchDataset(true, result.CompressionInterval);
                    }
                }

                // Ensure chart title is properly refreshed
                newChart.RefreshChartTitle();

                // Show the chart window
                newChart.Show();
                // `CreateChartWindow` has already shown the chart. These calls bring it to the
                // front and give it keyboard focus after loading.
                newChart.Activate();
                newChart.Focus();
            }
        }


        /// <summary>
        /// Maps the source name to a native resolution, creates the chart with a cloned settings
        /// template, positions it using the rotating index, shows it and registers it with the
        /// smart toolbar. For example, "Web30m" gives ThirtyMin and timeframe "30 MIN". Any other
        /// source name, such as a local folder name, falls back to Daily and "EOD".
        /// </summary>
        private ChartWindow CreateChartWindow(string filePath, string selectedSource)
        {
            // Map source to DataResolution
            DataResolution nativeResolution = selectedSource switch
            {
                "WebEOD" => DataResolution.Daily,
                "Web5m" => DataResolution.FiveMin,
                "Web30m" => DataResolution.ThirtyMin,
                _ => DataResolution.Daily // Default fallback
            };

            // Create a new ChartWindow
            ChartWindow newChart = new ChartWindow(filePath, GlobalChartSettings.Clone(), false);

            // Set native resolution directly as a DataResolution enum
            newChart.NativeResolution = nativeResolution;

            // Apply window tiling/offset
            WindowTileManager.PositionNewWindow(newChart, this, chartWindowCount);

            // Increment offset
            chartWindowCount = (chartWindowCount + 1) % maxOffsetWindows;

            // Show the window
            newChart.Show();
            
            // Register the chart for smart toolbar
            string symbol = System.IO.Path.GetFileNameWithoutExtension(filePath);
            // Uses the same source-to-label mapping as the switch above. An unknown source is
            // labelled "EOD".
            string timeframe = GetTimeframeFromSource(selectedSource);
            // `RegisterChart` prefers the chart's own `CurrentSymbol` and `CurrentSource`, and
            // removes everything up to the first colon. A prefixed value such as "Web5m:ABC"
            // therefore ends up as "ABC".
            RegisterChart(newChart, symbol, timeframe, selectedSource);
            
            // Smart toolbar visibility is handled by RegisterChart

            return newChart;
        }



        /// <summary>
        /// Opens the shared `CompressionMenu` resource directly under the clicked button instead of
        /// at the mouse position.
        /// </summary>
        private void CompressionButton_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            ContextMenu contextMenu = this.FindResource("CompressionMenu") as ContextMenu;

            if (contextMenu != null)
            {
                // Position the menu relative to the button
                contextMenu.PlacementTarget = button;
                contextMenu.Placement = PlacementMode.Bottom;
                contextMenu.IsOpen = true;
            }
        }


        /// <summary>
        /// Decides the compression from the menu item's header text. "Original Data" reverts to raw
        /// bars, "Daily", "Weekly" and "Monthly" map to the codes −1, −2 and −3, and any other
        /// header is read as a leading minute count. For example, "15 Minute" splits to "15" and
        /// calls `SwitchDataset(true, 15)`.
        /// </summary>
        private void CompressionMenu_Click(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            if (menuItem == null) return;

            string compressionText = menuItem.Header.ToString();
            ChartWindow activeChart = ChartWindow.ActiveChart;

            if (activeChart == null)
            {
                MessageBox.Show("No active chart window found", "Error",
                                MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Reverting uses flag false with interval 0. This path runs before the minute check,
            // so it is allowed on any chart.
            if (compressionText == "Original Data")
            {
                activeChart.SwitchDataset(false, 0);
                return;
            }

            // Validation for minute-based compression on daily data
            if (compressionText.Contains("Minute") && activeChart.NativeResolution == DataResolution.Daily)
            {
                MessageBox.Show("Cannot apply minute-based compression on daily data.",
                    "Invalid Compression", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Handle EOD-based compression options
            switch (compressionText)
            {
                case "Daily":
                    activeChart.SwitchDataset(true, -1);
                    break;
                case "Weekly":
                    activeChart.SwitchDataset(true, -2);
                    break;
                case "Monthly":
                    activeChart.SwitchDataset(true, -3);
                    break;
                // The first space-separated token must parse as an integer. A header such as
                // "Custom" fails the parse and shows the error dialog, leaving the chart
                // unchanged.
                default:
                    // Assume it's a number of minutes
                    if (int.TryParse(compressionText.Split(' ')[0], out int mins))
                        activeChart.SwitchDataset(true, mins);
                    else
                        MessageBox.Show("Invalid compression interval selected.", "Error",
                                        MessageBoxButton.OK, MessageBoxImage.Error);
                    break;
            }
        }

        /// <summary>
        /// Asks for a custom minute interval. Only a strictly positive integer is accepted, so "0",
        /// "-5" and "abc" all show the warning. The active chart is looked up only after valid
        /// input has been entered.
        /// </summary>
        private void CustomCompressionMenu_Click(object sender, RoutedEventArgs e)
        {
            // Open input dialog for custom compression minutes
            InputDialog inputDialog = new InputDialog("Enter custom compression (minutes):", "Custom Compression", null);
            if (inputDialog.ShowDialog() == true)
            {
                // The input check comes before the chart check. Invalid text is reported even when
                // no chart is open.
                if (int.TryParse(inputDialog.Answer, out int customMinutes) && customMinutes > 0)
                {
                    ChartWindow activeChart = ChartWindow.ActiveChart;

                    if (activeChart == null)
                    {
                        MessageBox.Show("No active chart window found", "Error",
                                        MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    activeChart.SwitchDataset(true, customMinutes);
                }
                else
                {
                    MessageBox.Show("Please enter a valid positive number.", "Invalid Input",
                                    MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }


        private void ThemeButton_Click(object sender, RoutedEventArgs e)
        {
            // Creates a new selector each click, stored in a local variable that hides the
            // `themeSelector` field. The popup is anchored to the clicked button.
            var themeSelector = new ThemeSelector(this, chartSettingsWindow);
            themeSelector.ShowThemePopup((Button)sender);

        }

        /// <summary>
        /// Edits the template used for future charts. Only an OK result replaces
        /// `GlobalChartSettings`, with a clone of the dialog's settings. Charts already open keep
        /// the clone they were created with.
        /// </summary>
        private void OpenSettingsWindow(object sender, RoutedEventArgs e)
        {
            var settingsWindow = new ChartSettingsWindow(GlobalChartSettings);
            if (settingsWindow.ShowDialog() == true) // Ensure we get updated settings
            {
                GlobalChartSettings = settingsWindow.Settings.Clone(); // Ensure fresh copy

            }
        }


        private void ToggleDrawingToolbar_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the floating drawing-tools popup. The toggle button's checked state is
            // synchronised only by the close handler below.
            DrawingToolsPopup.IsOpen = !DrawingToolsPopup.IsOpen;
        }

        private void CloseDrawingToolbar_Click(object sender, RoutedEventArgs e)
        {
            // Closes the popup and unchecks the toolbar toggle, so the next toggle click opens the
            // popup again instead of closing an already closed one.
            DrawingToolsPopup.IsOpen = false;
            if (DrawingToolbarToggle != null)
            {
                DrawingToolbarToggle.IsChecked = false;
            }
        }

        private void DrawingToolsThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            // Moves the popup by the drag delta since the last event. Offsets accumulate, so a
            // drag of +10 then +5 shifts the popup 15 px.
            DrawingToolsPopup.HorizontalOffset += e.HorizontalChange;
            DrawingToolsPopup.VerticalOffset += e.VerticalChange;
        }


        private void ChartTypeToggle_Checked(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Shows the chart-type menu resource below its button, like the compression button.
        /// </summary>
        private void ChartTypeButton_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            ContextMenu contextMenu = this.FindResource("ChartTypeMenu") as ContextMenu;

            if (contextMenu != null)
            {
                // Position the menu relative to the button
                contextMenu.PlacementTarget = button;
                contextMenu.Placement = PlacementMode.Bottom;
                contextMenu.IsOpen = true;
            }
        }

        /// <summary>
        /// Requires an active chart. It copies the item's `Tag` into the button label, maps short
        /// tags to the titles the chart expects (for example "HollowCandle" becomes "Hollow
        /// Candlestick"), and passes unknown tags through unchanged before redrawing.
        /// </summary>
        private void ChartType_Selected(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem selectedMenuItem && ChartWindow.ActiveChart != null)
            {
                string chartType = selectedMenuItem.Tag?.ToString() ?? "";

                // Update the button text
                TextBlock buttonText = this.FindName("ChartTypeText") as TextBlock;
                if (buttonText != null)
                    buttonText.Text = chartType;

                // Convert simple names to the format expected by UpdateChartType method
                string chartTypeTitle = chartType switch
                {
                    "Candles" => "Candlestick",
                    "OHLC" => "OHLC",
                    "Line" => "Line",
                    "HollowCandle" => "Hollow Candlestick",
                    "BlackWhite" => "Black & White",
                    _ => chartType
                };

                // Set the chart type and update
                ChartWindow.ActiveChart.ChartType = chartTypeTitle;
                // `ChartType` must be set before `UpdateChartType` is called, because the redraw
                // reads the new title.
                ChartWindow.ActiveChart.UpdateChartType();
            }
        }

        /// <summary>
        /// Opens a backtest for the active chart's current bars. Without an active chart or with no
        /// bars it shows a message and stops. Bars are copied into a new list, so later changes to
        /// the chart's list do not change the list the backtest holds.
        /// </summary>
        private void ShowChartBacktest_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ChartWindow activeChart = ChartWindow.ActiveChart;

                if (activeChart == null)
                {
                    MessageBox.Show("No active chart found. Please open a chart first.",
                        "No Active Chart", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Check if chart has data
                if (activeChart.Bars == null || activeChart.Bars.Count == 0)
                {
                    MessageBox.Show("The active chart has no data.",
                        "No Data", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Open backtest manager
                var backtestWindow = new BacktestManager(true);
                // The symbol and source come from the chart. A null source is sent as "chart".
                backtestWindow.SelectedSymbol = activeChart.CurrentSymbol;
                backtestWindow.SelectedSource = activeChart.CurrentSource ?? "chart"; // Use current source or default to "chart"
                
                // Directly pass the exact bars used in the chart - avoiding any hardcoded defaults
                backtestWindow.SetPreloadedBars(new List<MarketData>(activeChart.Bars));
                // The bars are already in the chart's displayed form, so the backtest is told not
                // to compress them again. The interval is passed only as information.
                backtestWindow.CompressionApplied = false; // No compression for preloaded bars - use as-is
                backtestWindow.CompressionInterval = activeChart.CompressionInterval; // Pass chart's compression for reference
                
                // Pass chart ID for bidirectional sync between Chart and Strategy Optimizer
                backtestWindow.OriginatingChartId = activeChart.ChartId;
                
                // Non-modal, so the chart and the backtest window can be used side by side.
                backtestWindow.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error launching backtest: {ex.Message}\n\nStack trace:\n{ex.StackTrace}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Re-measures the three bars after forcing a layout pass, so `ActualHeight` values are
        /// current. It applies larger minimums than the `Loaded` handler. For example, a 22 px menu
        /// plus a 40 px toolbar plus a visible smart bar measuring 0 (replaced by 36) gives 98,
        /// which is raised to 140.
        /// </summary>
        public void RefreshActualToolbarHeight()
        {
            // Force a layout update before measuring
            this.UpdateLayout();

            // Calculate actual toolbar height
            double menuHeight = 0;
            double toolbarHeight = 0;
            double smartToolbarHeight = 0;

            // Get menu height if available
            var menuBar = FindName("MainMenuBar") as Menu;
            if (menuBar != null)
                menuHeight = menuBar.ActualHeight;

            // Get toolbar height if available
            var border = FindName("ToolbarBorder") as Border;
            if (border != null)
                toolbarHeight = border.ActualHeight;

            // Get smart toolbar height if visible
            var smartBar = FindName("SmartSymbolToolbar") as Border;
            if (smartBar != null && smartBar.Visibility == Visibility.Visible)
            {
                smartToolbarHeight = smartBar.ActualHeight;
                // Sanity check - if ActualHeight is suspiciously small, use expected height
                if (smartToolbarHeight < 20) // Expected minimum height
                    smartToolbarHeight = 36;
            }

            // Sum up actual heights
            actualToolbarHeight = menuHeight + toolbarHeight + smartToolbarHeight;

            // Ensure reasonable minimum - larger when the smart toolbar is visible
            var expectedMinimum = smartToolbarHeight > 0 ? 140 : 108;
            // Without the smart toolbar the minimum is 108. For example, 22 + 40 = 62 is raised to
            // 108.
            if (actualToolbarHeight < expectedMinimum)
                actualToolbarHeight = expectedMinimum;
        }

        private void TileHorizontally_Click(object sender, RoutedEventArgs e)
        {
            // Re-measures first, so the toolbar height is current when this window is passed to
            // the tiler.
            RefreshActualToolbarHeight();

            // Collects every open `ChartWindow` in the application, registered with the smart
            // toolbar or not.
            var openWindows = Application.Current.Windows.OfType<ChartWindow>().ToList();
            WindowTileManager.TileWindows(openWindows, Models.TileMode.Horizontal, this);
        }

        private void TileVertically_Click(object sender, RoutedEventArgs e)
        {
            // Same re-measure step before a vertical tiling pass over all open charts.
            RefreshActualToolbarHeight();

            var openWindows = Application.Current.Windows.OfType<ChartWindow>().ToList();
            WindowTileManager.TileWindows(openWindows, Models.TileMode.Vertical, this);
        }

        private void TileGrid_Click(object sender, RoutedEventArgs e)
        {
            // Same re-measure step before a grid tiling pass over all open charts.
            RefreshActualToolbarHeight();

            var openWindows = Application.Current.Windows.OfType<ChartWindow>().ToList();
            WindowTileManager.TileWindows(openWindows, Models.TileMode.Grid, this);
        }

        /// <summary>
        /// Restores only minimized charts and counts them, so the final message can say either that
        /// none were found or how many were restored.
        /// </summary>
        private void RestoreAllWindows_Click(object sender, RoutedEventArgs e)
        {
            var windows = Application.Current.Windows.OfType<ChartWindow>().ToList();
            int restoredCount = 0;

            foreach (var window in windows)
            {
                if (window.WindowState == WindowState.Minimized)
                {
                    window.WindowState = WindowState.Normal;
                    window.Activate();
                    restoredCount++;
                }
            }

            if (restoredCount == 0)
            {
                MessageBox.Show("No minimized chart windows found.", "Window Restore",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show($"Restored {restoredCount} chart windows.", "Window Restore",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Rebuilds the minimized-charts submenu each time the Window menu opens, so it reflects
        /// the current window states. A disabled placeholder item is shown when there are none.
        /// </summary>
        private void WindowMenu_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            // Clear existing minimized charts
            MinimizedChartsMenu.Items.Clear();

            // Get all minimized windows
            var minimizedWindows = Application.Current.Windows.OfType<ChartWindow>()
                .Where(w => w.WindowState == WindowState.Minimized)
                .ToList();

            if (minimizedWindows.Count == 0)
            {
                // Add placeholder item
                var placeholderItem = new MenuItem
                {
                    Header = "No minimized charts",
                    IsEnabled = false
                };
                MinimizedChartsMenu.Items.Add(placeholderItem);
                return;
            }

            // Add menu items for each minimized chart
            foreach (var window in minimizedWindows)
            {
                // The item keeps its chart in `Tag`. The click handler reads it back from there to
                // restore and activate that chart.
                var menuItem = new MenuItem
                {
                    Header = window.Title ?? "Chart Window",
                    Tag = window
                };

                // Add click handler to restore the window
                menuItem.Click += (s, args) =>
                {
                    if (menuItem.Tag is ChartWindow chart)
                    {
                        chart.WindowState = WindowState.Normal;
                        chart.Activate();
                    }
                };

                // Limit title length to prevent very long menu items
                string title = window.Title ?? "Chart Window";
                // Caps long labels at 50 characters. For example, a 60-character title becomes its
                // first 47 characters plus "...".
                if (title.Length > 50)
                    title = title.Substring(0, 47) + "...";

                // This replaces the untruncated header set in the initializer above.
                menuItem.Header = title;
                MinimizedChartsMenu.Items.Add(menuItem);
            }
        }
        /// <summary>
        /// Starts the elastic trendline mode on the active chart. If no chart is active a warning
        /// is shown instead.
        /// </summary>
        private void ElasticTrendlineTool_Click(object sender, RoutedEventArgs e)
        {
            if (ChartWindow.ActiveChart != null)
            {
                ChartWindow.ActiveChart.StartElasticTrendline();
            }
            else
            {
                MessageBox.Show("No active chart found!", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Same drawing tool as `TextTool_Click`. Both buttons activate `DrawingToolType.Text`.
        /// </summary>
        private void TextAnnotationButton_Click(object sender, RoutedEventArgs e)
        {
            ActivateDrawingTool(DrawingToolType.Text);
        }

        /// <summary>
        /// Each drawing-tool button only selects a tool type. The shared helper does the
        /// active-chart check.
        /// </summary>
        private void HorizontalLineTool_Click(object sender, RoutedEventArgs e)
        {
            ActivateDrawingTool(DrawingToolType.HorizontalLine);
        }

        private void VerticalLineTool_Click(object sender, RoutedEventArgs e)
        {
            ActivateDrawingTool(DrawingToolType.VerticalLine);
        }

        private void ArrowTool_Click(object sender, RoutedEventArgs e)
        {
            ActivateDrawingTool(DrawingToolType.Arrow);
        }

        private void RectangleTool_Click(object sender, RoutedEventArgs e)
        {
            ActivateDrawingTool(DrawingToolType.Rectangle);
        }

        private void TextTool_Click(object sender, RoutedEventArgs e)
        {
            ActivateDrawingTool(DrawingToolType.Text);
        }

        private void TextBoxTool_Click(object sender, RoutedEventArgs e)
        {
            ActivateDrawingTool(DrawingToolType.TextBox);
        }

        private void FibonacciTool_Click(object sender, RoutedEventArgs e)
        {
            // Fibonacci retracement goes through the same active-chart helper as the other tools.
            ActivateDrawingTool(DrawingToolType.FibonacciRetracement);
        }

        /// <summary>
        /// Targets the last clicked chart first and falls back to the active chart when none was
        /// clicked.
        /// </summary>
        private void CrossbarTool_Click(object sender, RoutedEventArgs e)
        {
            // Toggle CrossBar on the last clicked chart (fallback to active)
            ChartWindow targetChart = ChartWindow.LastClickedChart ?? ChartWindow.ActiveChart;
            if (targetChart != null)
            {
                targetChart.ToggleCrossbar();
            }
            else
            {
                MessageBox.Show("No active chart found!", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Deletes only the annotations currently selected on the active chart.
        /// </summary>
        private void DeleteSelectedTool_Click(object sender, RoutedEventArgs e)
        {
            if (ChartWindow.ActiveChart != null)
            {
                ChartWindow.ActiveChart.DeleteSelectedAnnotations();
            }
            else
            {
                MessageBox.Show("No active chart found!", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Asks for confirmation before removing every drawing on the active chart. Declining
        /// leaves the drawings in place.
        /// </summary>
        private void ClearAllTool_Click(object sender, RoutedEventArgs e)
        {
            if (ChartWindow.ActiveChart != null)
            {
                // Ask for confirmation before clearing all
                if (MessageBox.Show("Are you sure you want to clear all drawings?", "Confirm Clear",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    ChartWindow.ActiveChart.ClearAllAnnotations();
                }
            }
            else
            {
                MessageBox.Show("No active chart found!", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Shared entry point for the tool buttons. It forwards the tool type to the active chart,
        /// or shows a warning when no chart is active.
        /// </summary>
        private void ActivateDrawingTool(DrawingToolType toolType)
        {
            if (ChartWindow.ActiveChart != null)
            {
                ChartWindow.ActiveChart.ActivateDrawingTool(toolType);
            }
            else
            {
                MessageBox.Show("No active chart found!", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }








        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            // Ends the whole application, closing every open window, not just this one.
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Opens the help page in the default browser. `UseShellExecute = true` is what lets a URL
        /// be passed as the file name. A failure to launch is shown in a dialog.
        /// </summary>
        private void HelpCenter_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Open help center URL
                var url = "https://help-center.example/";
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to open Help Center: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Shows the subscription details as a modal dialog owned by this window. Errors while
        /// opening it are reported, not thrown.
        /// </summary>
        private void SubscriptionInfo_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Open subscription info window
                var subscriptionWindow = new SubscriptionInfoWindow();
                subscriptionWindow.Owner = this;
                subscriptionWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to open Subscription Info: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds an update window in code and checks for an update on a worker thread. The
        /// Download and Install buttons appear only as each step succeeds. Handlers for the buttons
        /// are attached after the check finishes, and the buttons stay hidden until then. Every UI
        /// change made from a worker thread goes through `Dispatcher.Invoke`.
        /// </summary>
        private async void TestLiveUpdate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Create test window
                var testWindow = new Window
                {
                    Title = "Update Program",
                    Width = 560,
                    Height = 480,
                    MinHeight = 320,
                    MaxHeight = SystemParameters.WorkArea.Height - 80,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                };

                // DockPanel order sets the layout. The header docks to the top, then the buttons
                // and the progress bar dock to the bottom, and the last child (the status
                // scroller) fills the remaining space.
                var panel = new DockPanel { Margin = new Thickness(20), LastChildFill = true };
                
                // Use theme-aware color instead of hardcoded black
                var sectionHeader = new TextBlock 
                { 
                    Text = "Live Update System", 
                    FontSize = 18, 
                    FontWeight = FontWeights.Bold, 
                    Margin = new Thickness(0, 0, 0, 16) 
                };
                // A resource reference, unlike a fixed brush, follows later theme changes to
                // "PrimaryTextBrush".
                sectionHeader.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryTextBrush");
                
                DockPanel.SetDock(sectionHeader, Dock.Top);
                panel.Children.Add(sectionHeader);

                var buttonPanel = new StackPanel 
                { 
                    Orientation = Orientation.Horizontal, 
                    HorizontalAlignment = HorizontalAlignment.Left, 
                    Margin = new Thickness(0, 12, 0, 0) 
                };
                
                // Hidden until the check reports that an update is available.
                var downloadButton = new Button 
                { 
                    Content = "Download Update", 
                    Padding = new Thickness(20, 8, 20, 8), 
                    Margin = new Thickness(5), 
                    Visibility = Visibility.Collapsed 
                };
                
                // Hidden until a download completes successfully.
                var installButton = new Button 
                { 
                    Content = "Install & Restart", 
                    Padding = new Thickness(20, 8, 20, 8), 
                    Margin = new Thickness(5), 
                    Visibility = Visibility.Collapsed 
                };
                
                var closeButton = new Button 
                { 
                    Content = "Close", 
                    Padding = new Thickness(20, 8, 20, 8), 
                    Margin = new Thickness(5) 
                };
                
                buttonPanel.Children.Add(downloadButton);
                buttonPanel.Children.Add(installButton);
                buttonPanel.Children.Add(closeButton);
                DockPanel.SetDock(buttonPanel, Dock.Bottom);
                panel.Children.Add(buttonPanel);

                var progressBar = new ProgressBar 
                { 
                    Height = 25, 
                    Margin = new Thickness(0, 8, 0, 0), 
                    Visibility = Visibility.Collapsed 
                };
                // Docked bottom after the button row, so it sits just above the buttons.
                DockPanel.SetDock(progressBar, Dock.Bottom);
                panel.Children.Add(progressBar);
                
                // Use theme-aware color for status text
                var statusText = new TextBlock 
                { 
                    Text = "Checking for updates from server...", 
                    FontSize = 14,
                    TextWrapping = TextWrapping.Wrap
                };
                // Follows the theme's secondary text brush, like the header.
                statusText.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
                
                // Long release notes scroll vertically. Horizontal scrolling is disabled so the
                // text wraps to the window width.
                var statusScroll = new ScrollViewer 
                { 
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Content = statusText,
                    Margin = new Thickness(0, 0, 0, 4)
                };
                panel.Children.Add(statusScroll);

                testWindow.Content = panel;
                // `Show` is non-modal, so this method continues straight on to the update check
                // while the window is visible.
                testWindow.Show();

                // Check for updates
                BrivaNex.Credentials.UpdateCheckResult updateResult = null;

                // The network check runs off the UI thread, and its result is stored in
                // `updateResult`. The button handlers attached later read that stored result.
                await Task.Run(() =>
                {
                    try
                    {
                        updateResult = BrivaNex.Credentials.UpdateManager.CheckForUpdate();

                        Dispatcher.Invoke(() =>
                        {
                            // There are three outcomes: check failed, update available, or up to
                            // date. Only the "available" case reveals the Download button.
                            if (updateResult.CheckSuccessful)
                            {
                                if (updateResult.UpdateAvailable)
                                {
                                    statusText.Text = 
                                        $"Update Available\n\n" +
                                        $"Current Version: {updateResult.CurrentVersion}\n" +
                                        $"Latest Version: {updateResult.LatestVersion}\n" +
                                        $"Download Size: {updateResult.TotalDownloadSizeMB}\n" +
                                        $"Files to Update: {updateResult.FilesToUpdate.Count}\n\n" +
                                        $"Release Notes:\n{updateResult.ReleaseNotes}";
                                    
                                    // The download handler's guard checks the same
                                    // `UpdateAvailable` flag, so the button is only useful in this
                                    // state.
                                    downloadButton.Visibility = Visibility.Visible;
                                }
                                else
                                {
                                    statusText.Text = 
                                        $"? You're Up-to-Date!\n\n" +
                                        $"Current Version: {updateResult.CurrentVersion}\n" +
                                        $"Latest Version: {updateResult.LatestVersion}\n\n" +
                                        $"No updates available.";
                                }
                            }
                            else
                            {
                                // On failure the message shows the error text and the update
                                // server's address.
                                statusText.Text = 
                                    $"? Update Check Failed\n\n" +
                                    $"Error: {updateResult.ErrorMessage}\n\n" +
                                    $"Server URL: https://renmerex.example/TAUpdate/TA2025/Update.dat";
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        // Any exception from the check is also shown in the status area instead of
                        // escaping the worker task.
                        Dispatcher.Invoke(() =>
                        {
                            statusText.Text = $"? Test Error\n\n{ex.Message}";
                        });
                    }
                });

                // Download button handler
                downloadButton.Click += async (s, ev) =>
                {
                    // Stops the download when the check produced no result or no update.
                    if (updateResult == null || !updateResult.UpdateAvailable)
                        return;

                    // The button is disabled while downloading, so repeated clicks cannot start
                    // parallel downloads.
                    downloadButton.IsEnabled = false;
                    progressBar.Visibility = Visibility.Visible;
                    statusText.Text = "Downloading update files...";

                    await Task.Run(() =>
                    {
                        // The progress callback runs on the worker thread. Each update is
                        // marshalled to the UI thread before it touches the progress bar or the
                        // text.
                        var success = BrivaNex.Credentials.UpdateManager.DownloadUpdate(updateResult, (percent, status) =>
                        {
                            Dispatcher.Invoke(() =>
                            {
                                progressBar.Value = percent;
                                statusText.Text = $"Downloading... {percent}%\n\n{status}";
                            });
                        });

                        Dispatcher.Invoke(() =>
                        {
                            if (success)
                            {
                                statusText.Text = 
                                    "? Download Complete!\n\n" +
                                    "Files downloaded to update_temp folder.\n\n" +
                                    "Click 'Install & Restart' to apply the update.";
                                // Install becomes available only after a successful download. The
                                // progress bar is hidden in both outcomes.
                                installButton.Visibility = Visibility.Visible;
                                progressBar.Visibility = Visibility.Collapsed;
                            }
                            else
                            {
                                statusText.Text = "? Download Failed\n\nPlease check the error and try again.";
                                // On failure the Download button is enabled again, so the user can
                                // retry.
                                downloadButton.IsEnabled = true;
                                progressBar.Visibility = Visibility.Collapsed;
                            }
                        });
                    });
                };

                // Install button handler
                installButton.Click += (s, ev) =>
                {
                    var result = MessageBox.Show(
                        "?? WARNING\n\n" +
                        "This will close the application and install the update.\n\n" +
                        "The application will restart automatically.\n\n" +
                        "Continue?",
                        "Confirm Installation",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);

                    // Installs only after an explicit Yes and when a check result exists.
                    if (result == MessageBoxResult.Yes && updateResult != null)
                    {
                        BrivaNex.Credentials.UpdateManager.InstallAndRestart(updateResult);
                    }
                };

                // Closing the window does not cancel a check or download that is still running.
                closeButton.Click += (s, ev) => testWindow.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Test failed: {ex.Message}\n\n{ex.StackTrace}", 
                    "Update Test Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Refreshes the active chart through its `ChartRefreshManager`. Separate warnings cover
        /// "no active chart" and "manager missing".
        /// </summary>
        private void RefreshChart_Click(object sender, RoutedEventArgs e)
        {
            if (ChartWindow.ActiveChart != null)
            {
                var refreshManager = ChartWindow.ActiveChart.ChartRefreshManager;

                if (refreshManager != null)
                {
                    refreshManager.RefreshChart();
                }
                else
                {
                    MessageBox.Show("ChartRefreshManager is not initialized.", "Refresh Chart", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            else
            {
                MessageBox.Show("No active chart found!", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }



        private void EditDeleteIndicator_Click(object sender, RoutedEventArgs e)
        {
            // The menu action opens the chart elements panel through `TestIndicatorFunctions`.
            TestIndicatorFunctions();
        }


        /// <summary>
        /// The dialog's callbacks capture the chart that was active when it opened. Listing and
        /// adding keep targeting that chart even if another chart becomes active while the dialog
        /// is open.
        /// </summary>
        private void OpenIndicatorSelector(object sender, RoutedEventArgs e)
        {
            ChartWindow chart = ChartWindow.ActiveChart;
            if (chart == null)
            {
                MessageBox.Show("No active chart found!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            var dlg = new BrivaNex.Views.IndicatorSelectorWindow
            {
                Owner = this,
                GetCurrentInstances = () => GetIndicatorInstancesForChart(chart),
                OnAddInstance = (inst) => ApplyNewIndicatorInstance(chart, inst)
            };
            dlg.ShowDialog();
        }

        /// <summary>
        /// Lists the chart's indicators for the selector. Parameters come from
        /// `CalculationParameters` when that is non-empty, otherwise from `DefaultSettings`,
        /// otherwise from an empty dictionary. Each source is copied into a new dictionary before
        /// being handed over.
        /// </summary>
        private static List<BrivaNex.Models.ExistingElementInstance> GetIndicatorInstancesForChart(ChartWindow chart)
        {
            var list = new List<BrivaNex.Models.ExistingElementInstance>();
            foreach (var ind in BrivaNex.Models.ChartElementManager.Instance.GetIndicatorsForChart(chart))
            {
                var parameters = ind.CalculationParameters != null && ind.CalculationParameters.Count > 0
                    ? new Dictionary<string, object>(ind.CalculationParameters)
                    : (ind.DefaultSettings != null ? new Dictionary<string, object>(ind.DefaultSettings) : new Dictionary<string, object>());
                list.Add(new BrivaNex.Models.ExistingElementInstance
                {
                    InstanceId = ind.UniqueKey,
                    ElementName = ind.Name,
                    Parameters = parameters
                });
            }
            return list;
        }

        /// <summary>
        /// Ignores a missing chart, instance or element name. Null parameters and plot selections
        /// become empty dictionaries. The indicator is plotted only when the calculation returns at
        /// least one series.
        /// </summary>
        private static void ApplyNewIndicatorInstance(ChartWindow chart, BrivaNex.Models.NewElementInstance inst)
        {
            if (chart == null || inst == null || string.IsNullOrEmpty(inst.ElementName))
                return;
            var parameters = inst.Parameters ?? new Dictionary<string, object>();
            var plotSelections = inst.PlotSelections ?? new Dictionary<string, bool>();
            var seriesDict = IndicatorManager.RequestNewIndicator_latest(inst.ElementName, parameters, chart, false);
            
            if (seriesDict != null && seriesDict.Count > 0)
            {
                chart.PlotIndicator(inst.ElementName, seriesDict, parameters, plotSelections);
            }
        }

        /// <summary>
        /// Same capture pattern as the indicator selector, applied to overlays on the chart that
        /// was active when the dialog opened.
        /// </summary>
        private void OpenOverlaySelector(object sender, RoutedEventArgs e)
        {
            ChartWindow chart = ChartWindow.ActiveChart;
            if (chart == null)
            {
                MessageBox.Show("No active chart found!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            var dlg = new BrivaNex.Views.OverlaySelectorWindow
            {
                Owner = this,
                GetCurrentInstances = () => GetOverlayInstancesForChart(chart),
                OnAddInstance = (inst) => ApplyNewOverlayInstance(chart, inst)
            };
            dlg.ShowDialog();
        }

        /// <summary>
        /// Lists overlays for the selector, skipping "TradeSignals" in any letter case. Each
        /// overlay's `Id` with format "N" becomes the instance id, and its user inputs are copied
        /// or replaced by an empty dictionary.
        /// </summary>
        private static List<BrivaNex.Models.ExistingElementInstance> GetOverlayInstancesForChart(ChartWindow chart)
        {
            var list = new List<BrivaNex.Models.ExistingElementInstance>();
            if (chart?.appliedOverlays == null) return list;
            foreach (var o in chart.appliedOverlays)
            {
                if (string.Equals(o.OverlayName, "TradeSignals", StringComparison.OrdinalIgnoreCase))
                    continue;
                list.Add(new BrivaNex.Models.ExistingElementInstance
                {
                    InstanceId = o.Id.ToString("N"),
                    ElementName = o.OverlayName,
                    Parameters = o.UserInputs != null ? new Dictionary<string, object>(o.UserInputs) : new Dictionary<string, object>()
                });
            }
            return list;
        }

        /// <summary>
        /// Ichimoku is matched case-insensitively and has its own plot path through `PlotIchimoku`.
        /// Any other overlay needs a known template and a non-empty series result before
        /// `PlotOverlay` runs. In both paths the `OverlayData` is added to `appliedOverlays` before
        /// anything is plotted.
        /// </summary>
        private static void ApplyNewOverlayInstance(ChartWindow chart, BrivaNex.Models.NewElementInstance inst)
        {
            if (chart == null || inst == null || string.IsNullOrEmpty(inst.ElementName))
                return;
            if (string.Equals(inst.ElementName, "Ichimoku", StringComparison.OrdinalIgnoreCase))
            {
                var ichimokuTemplate = IndicatorDefinitions.GetOverlay("Ichimoku");
                if (ichimokuTemplate == null)
                {
                    MessageBox.Show("Error: Ichimoku definition not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                var parameters = inst.Parameters ?? new Dictionary<string, object>();
                // The overlay id created here is passed to the plot call, which ties the plotted
                // series to this `appliedOverlays` entry.
                var overlayData = new OverlayData("Ichimoku", parameters, chart, null);
                chart.appliedOverlays.Add(overlayData);
                ichimokuTemplate.ParentChart = chart;
                ichimokuTemplate.CalculationParameters = parameters;
                chart.PlotIchimoku(ichimokuTemplate, overlayData.Id);
                return;
            }
            var template = IndicatorDefinitions.GetOverlay(inst.ElementName);
            if (template == null)
                return;
            var parameters2 = inst.Parameters ?? new Dictionary<string, object>();
            var plotSelections = inst.PlotSelections ?? new Dictionary<string, bool>();
            var overlayData2 = new OverlayData(inst.ElementName, parameters2, chart, null);
            chart.appliedOverlays.Add(overlayData2);
            // The overlay series are requested by name and parameters only. The chart is attached
            // to the template afterwards.
            var seriesDict = IndicatorManager.RequestNewOverlay(inst.ElementName, parameters2, null);
            if (seriesDict == null || seriesDict.Count == 0)
                return;
            template.ParentChart = chart;
            chart.PlotOverlay(inst.ElementName, seriesDict, parameters2, template, plotSelections, overlayData2.Id);
        }


        /// <summary>
        /// Opens a watchlist and keeps at most one chart per watchlist window. Picking a symbol
        /// reloads that chart while it is still loaded, or otherwise creates, positions and
        /// registers a new one. The mapping entry is dropped when the watchlist closes.
        /// </summary>
        private void OpenWatchlist(object sender, RoutedEventArgs e)
        {
            var watchlistManager = BrivaNex.Services.WatchlistManager.Instance;
            var watchlistWindow = watchlistManager.ShowWatchlist(this);
            
            watchlistWindow.SymbolSelected += (symbol, dataSource) =>
            {
                try
                {
                    // Add appropriate prefix based on data source
                    string actualSymbolSource;
                    // Builds the source-prefixed path the chart expects. For example, source
                    // "Web30m" and symbol "ABC" give "Web30m:ABC". Any other source is rejected
                    // with a warning.
                    if (dataSource == "WebEOD")
                    {
                        actualSymbolSource = "WebEOD:" + symbol;
                    }
                    else if (dataSource == "Web30m")
                    {
                        actualSymbolSource = "Web30m:" + symbol;
                    }
                    else if (dataSource == "Web5m")
                    {
                        actualSymbolSource = "Web5m:" + symbol;
                    }
                    else
                    {
                        MessageBox.Show($"Unknown data source: {dataSource}", "Invalid Data Source", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // Check if this watchlist window already has a chart window
                    if (watchlistToChartMapping.TryGetValue(watchlistWindow, out ChartWindow existingChart) &&
                        existingChart != null && existingChart.IsLoaded)
                    {
                        // Update existing chart with new symbol
                        existingChart.LoadSymbol(symbol, actualSymbolSource);
                        // `IsLoaded` is false once a chart has been closed, so a closed chart is
                        // never reused. A new one replaces it in the mapping.
                        existingChart.Activate();
                    }
                    else
                    {
                        // Create new chart window for this watchlist
                        var newChart = new ChartWindow(
                            actualSymbolSource,
                            GlobalChartSettings.Clone(),
                            false); // Not preloaded

                        // Set native resolution from the source, as CreateChartWindow does
                        newChart.NativeResolution = dataSource == "Web5m" ? DataResolution.FiveMin :
                                                    dataSource == "Web30m" ? DataResolution.ThirtyMin : DataResolution.Daily;

                        // Position directly, ignore offsets
                        WindowTileManager.PositionNewWindow(newChart, this, chartWindowCount);

                        // Show the chart window
                        newChart.Show();

                        // Increment offset for next window
                        chartWindowCount = (chartWindowCount + 1) % maxOffsetWindows;
                        
                        // Register the chart for smart toolbar
                        string timeframe = dataSource.Contains("5m") ? "5MIN" : 
                                         dataSource.Contains("30m") ? "30MIN" : "EOD";
                        // Labels here are "5MIN", "30MIN" or "EOD". "Web30m" does not contain
                        // "5m", so the first test cannot pick it up by mistake.
                        RegisterChart(newChart, symbol, timeframe, dataSource);

                        // Save the mapping
                        watchlistToChartMapping[watchlistWindow] = newChart;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error opening chart for {symbol}: {ex.Message}",
                        "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            };

            // When the watchlist window closes, remove its mapping
            watchlistWindow.Closed += (s, args) =>
            {
                // Removes the closed watchlist window from the mapping.
                watchlistToChartMapping.Remove(watchlistWindow);
            };
        }
        /// <summary>
        /// Unlike `ToggleLiveUpdates_Click`, turning live updates off here also stops the polling
        /// manager. Turning them on only changes the flag and header.
        /// </summary>
        private void ToggleLiveUpdateMenuItem_Click(object sender, RoutedEventArgs e)
        {
            AppState.IsLiveUpdateEnabled = !AppState.IsLiveUpdateEnabled;
            ToggleLiveUpdateMenuItem.Header = AppState.IsLiveUpdateEnabled ? "Disable Live Updates" : "Enable Live Updates";
            if (!AppState.IsLiveUpdateEnabled)
            {
                // Stop polling if live updates are disabled
                BrivaNex.Core.LivePollingManager.Stop();
            }
        }

        /// <summary>
        /// Initializes unified settings at startup to ensure proper theme, compression, and other settings loading.
        /// </summary>
        private void InitializeUnifiedSettings()
        {
            // Runs migration, then loading, then cache refresh, so the cache is built from
            // settings that are already migrated. Any exception is swallowed and startup continues
            // with whatever state was reached.
            try
            {
                // Run migration from legacy formats first
                ChartDisplayConfig.MigrateToUnifiedSettings();
                
                // Load unified settings first (primary source)
                SettingsManager.LoadSettings();
                
                // Refresh ChartDisplayConfig cache from unified settings
                ChartDisplayConfig.RefreshSettingsCache();
            }
            catch (Exception)
            {
                // Settings initialization failed - continue with defaults
            }
        }

        /// <summary>
        /// Initializes the theme system after unified settings are loaded.
        /// </summary>
        private void InitializeThemeSystem()
        {
            // Checks the theme folder and repairs it if needed, loads theme settings, then sets
            // `GlobalChartSettings` from the saved chart theme. The "Light Mode" theme is the
            // fallback. Any failure drops to fresh default settings, with "Light Mode" requested
            // for both dashboard and chart.
            try
            {
                // Verify theme integrity at startup before trying to use themes
                bool themeDirectoryValid = SettingsManager.VerifyThemeIntegrity();
                if (!themeDirectoryValid)
                {
                    // Theme directory is corrupted or missing, try to repair
                    SettingsManager.RepairThemeSystem();
                }

                // Load theme settings from .tatheme file
                ThemeManager.Instance.LoadThemeSettings();
                
                // Try to load saved chart theme from settings
                string savedChartTheme = ThemeManager.GetActiveTheme(ThemeScope.Chart);
                // The saved theme is used only if its name is non-blank and the theme still
                // exists. Otherwise the chart scope is switched to "Light Mode".
                if (!string.IsNullOrWhiteSpace(savedChartTheme) && SettingsManager.ThemeExists(savedChartTheme))
                {
                    ChartSettings loadedChartSettings = SettingsManager.LoadTheme(savedChartTheme);
                    // A null from `LoadTheme` leaves `GlobalChartSettings` at its initializer
                    // value.
                    if (loadedChartSettings != null)
                    {
                        GlobalChartSettings = loadedChartSettings.Clone();
                    }
                }
                else
                {
                    // Fallback to default theme if saved theme doesn't exist
                    ThemeManager.SetTheme(ThemeScope.Chart, "Light Mode", true);
                    // If `LoadTheme` returns null, `Clone` throws here and the catch below
                    // installs default settings.
                    GlobalChartSettings = SettingsManager.LoadTheme("Light Mode").Clone();
                }
                
                // Initialize the theme selector only if chartSettingsWindow is available
                if (chartSettingsWindow != null)
                {
                    themeSelector = new ThemeSelector(this, chartSettingsWindow);
                }
            }
            catch (Exception)
            {
                // Settings initialization failed - continue with defaults
                try
                {
                    // The fallback passes false as the third `SetTheme` argument, where the main
                    // path passes true.
                    GlobalChartSettings = new ChartSettings();
                    ThemeManager.SetTheme(ThemeScope.Dashboard, "Light Mode", false);
                    ThemeManager.SetTheme(ThemeScope.Chart, "Light Mode", false);
                }
                catch (Exception)
                {
                    // Settings initialization failed - continue with defaults
                    GlobalChartSettings = new ChartSettings(); // Just use default settings to be safe
                }
            }
        }




        /// <summary>
        /// Opens the chart elements panel bound to whatever chart is active at that moment, centred
        /// on screen and non-modal.
        /// </summary>
        private void TestIndicatorFunctions()
        {
            // Open the new ChartElementsPanel
            var elementsPanel = new ChartElementsPanel();
            elementsPanel.SetChartWindow(ChartWindow.ActiveChart);
            elementsPanel.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            elementsPanel.Show();
            return;
        }
        
        /// <summary>
        /// Like `ShowChartBacktest_Click`, but a strategy must be chosen first. Cancelling the card
        /// selector opens nothing, and the chosen strategy is preselected in the backtest manager.
        /// </summary>
        private void RunBacktestOnChart_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Get the current active chart
                ChartWindow activeChart = ChartWindow.ActiveChart;
                
                if (activeChart == null)
                {
                    MessageBox.Show("Please select or activate a chart first.", 
                        "No Active Chart", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                
                // Check if chart has data
                if (activeChart.Bars == null || activeChart.Bars.Count == 0)
                {
                    MessageBox.Show("The active chart has no data.", 
                        "No Data", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                
                // Show strategy selector first
                var strategySelector = new BrivaNex.Backtest.Views.StrategyCardSelector();
                strategySelector.Owner = this;
                // Only an explicit true result continues. Closing the selector any other way
                // returns.
                if (strategySelector.ShowDialog() != true)
                    return;
                
                // Open backtest manager with the active chart's data
                var backtestWindow = new BacktestManager();
                backtestWindow.SelectedSymbol = activeChart.CurrentSymbol;
                backtestWindow.SelectedSource = activeChart.CurrentSource ?? "chart"; // Use current source or default to "chart"
                // Copies the selector's choice into the new manager before its bars are set.
                backtestWindow.SelectedStrategy = strategySelector.SelectedStrategy;
                
                // Directly pass the exact bars used in the chart - avoiding any hardcoded defaults
                backtestWindow.SetPreloadedBars(new List<MarketData>(activeChart.Bars));
                // As in the chart backtest handler, the copied bars are taken as-is, and the
                // interval is passed only as information.
                backtestWindow.CompressionApplied = false; // No compression for preloaded bars - use as-is
                backtestWindow.CompressionInterval = activeChart.CompressionInterval; // Pass chart's compression for reference
                
                // Pass chart ID for bidirectional sync between Chart and Strategy Optimizer
                backtestWindow.OriginatingChartId = activeChart.ChartId;
                
                backtestWindow.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error launching backtest: {ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        /// <summary>
        /// Shows the setup dialog for the active chart. If it is confirmed, it awaits the run of
        /// every selected option on the UI thread's context, passing the dialog's indicator, preset
        /// key and tuning overrides.
        /// </summary>
        private async void AlgoSetupOptimise_Click(object sender, RoutedEventArgs e)
        {
            ChartWindow chart = ChartWindow.ActiveChart;
            if (chart == null)
            {
                MessageBox.Show("Please select or activate a chart first.");
                return;
            }
            var optDialog = new BrivaNex.AlgoSetup.Views.AlgoSetupDialog(this, chart);
            if (optDialog.ShowDialog() != true)
                return;
            // The await lets the UI keep handling input while the runner works.
            await AlgoSetup.AlgoSetupRunner.RunAllAsync(
                chart,
                this,
                optDialog.SelectedOptions,
                optDialog.SelectedIndicator,
                optDialog.SelectedPresetKey,
                optDialog.TuningOverrides);
        }

        /// <summary>
        /// A toolbar button anchors the simulate popup to itself. A menu item has no button, so the
        /// popup is shown at the mouse position after a dispatcher pass at `Loaded` priority.
        /// </summary>
        private void AlgoSetupSimulate_Click(object sender, RoutedEventArgs e)
        {
            var chart = ChartWindow.ActiveChart;
            if (chart == null)
            {
                MessageBox.Show("Please select or activate a chart first.");
                return;
            }
            if (sender is Button btn)
            {
                chart.ShowSimulatePopup(btn);
                return;
            }
            // From menu item: defer so status bar is laid out, then show popup at status bar location
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, (Action)(() => {
                chart.ShowSimulatePopupAtMouse();
            }));
        }

        /// <summary>
        /// Requires a chart with bars. The options dialog gets the bars and the chart, and a
        /// confirmed dialog opens a non-modal results window.
        /// </summary>
        private void MenuItem_AlgoSetupWindowOptimizer_Click(object sender, RoutedEventArgs e)
        {
            ChartWindow chart = ChartWindow.ActiveChart;
            if (chart == null || chart.Bars == null || chart.Bars.Count == 0)
            {
                MessageBox.Show("Please open a chart first.", "Best Fit Window Optimizer", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var optionsDialog = new BrivaNex.AlgoSetup.WindowOptimizer.WfoOptionsDialog(this, chart.Bars, chart);
            if (optionsDialog.ShowDialog() != true)
                return;
            var resultsWindow = new BrivaNex.AlgoSetup.WindowOptimizer.WfoResultsWindow(chart, optionsDialog.SelectedOptions, this);
            resultsWindow.Show();
        }

        /// <summary>
        /// Offers a quick symbol swap or the full selector. The advanced path wins whenever the
        /// user chose it, and the quick path runs only on a confirmed quick result. The compression
        /// label comes from `GetCompressionDisplayText`, or is "Original Data" when no compression
        /// is applied.
        /// </summary>
        private void ReplaceSymbol_Click(object sender, RoutedEventArgs e)
        {
            ChartWindow activeChart = ChartWindow.ActiveChart;

            if (activeChart == null)
            {
                MessageBox.Show("No active chart window found. Please select a chart first.",
                    "No Active Chart", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Show Quick Replace dialog - user can choose between quick symbol entry or advanced options
            string currentSymbol = activeChart.CurrentSymbol ?? "Unknown";
            // Null symbol and source become "Unknown" for display. The quick path still passes
            // that value on as the source.
            string currentSource = activeChart.CurrentSource ?? "Unknown";
            string currentCompression = activeChart.IsCompressionApplied ? 
                GetCompressionDisplayText(activeChart.CompressionInterval) : "Original Data";

            var quickReplaceDialog = new QuickReplaceDialog(
                currentSymbol,
                currentSource,
                currentCompression)
            {
                Owner = this
            };

            quickReplaceDialog.ShowDialog();

            // This flag is checked before the dialog's own result, so choosing Advanced Options
            // always opens the selector.
            if (quickReplaceDialog.OpenAdvancedDialog)
            {
                // User clicked "Advanced Options" - open SymbolSelectorWindow
                var selector = new SymbolSelectorWindow(currentSymbol, currentSource, activeChart.CompressionInterval)
                {
                    Owner = this
                };
                selector.ShowDialog();
                
                if (selector.CustomDialogResult == true)
                {
                    // Process the advanced replacement
                    ReplaceSymbolWithSelector(activeChart, selector);
                }
            }
            else if (quickReplaceDialog.CustomDialogResult == true)
            {
                // Process the quick replacement
                string newSymbol = quickReplaceDialog.SelectedSymbol;
                
                // The quick path keeps the chart's current source and changes only the symbol.
                ReplaceSymbolQuick(activeChart, newSymbol, currentSource);
            }
        }

        /// <summary>
        /// Swaps the symbol while keeping the source, the loading method, the compression and the
        /// zoom. It clears any cached web data for the new symbol, builds its path, reloads the
        /// same way the chart was first loaded, and on success reapplies compression, refreshes,
        /// restores the visible bar count and recalculates the backtest. On failure only the file
        /// path is put back.
        /// </summary>
        private void ReplaceSymbolQuick(ChartWindow activeChart, string newSymbol, string currentSource)
        {
            // Store current bar count to maintain zoom level
            int currentVisibleBars = activeChart.GetVisibleBarsCount();

            // Clear cache for new symbol if applicable
            if (currentSource == "WebEOD")
            {
                // Clearing cached data for the new symbol makes the reload fetch it fresh instead
                // of using stale cached bars.
                SymbolSelectorWindow.ClearWebEODData(newSymbol);
            }
            else if (currentSource == "Web30m")
            {
                SymbolSelectorWindow.ClearWeb30mData(newSymbol);
            }
            else if (currentSource == "Web5m")
            {
                SymbolSelectorWindow.ClearWeb5mData(newSymbol);
            }

            // Build path based on current data source ONLY - no auto-switching
            string newFilePath;
            
            if (currentSource == "WebEOD")
            {
                // The web sources use prefixed pseudo-paths. For example, "WebEOD" and "XYZ" give
                // "WebEOD:XYZ".
                newFilePath = $"WebEOD:{newSymbol}";
            }
            else if (currentSource == "Web30m")
            {
                newFilePath = $"Web30m:{newSymbol}";
            }
            else if (currentSource == "Web5m")
            {
                newFilePath = $"Web5m:{newSymbol}";
            }
            else
            {
                // Handle local file sources - use current source only
                string dataSource = BrivaNex.Services.DataSourceManager.GetDataSourcePath(currentSource);
                // A local source resolves to a folder, and the path becomes folder\SYMBOL.txt. An
                // unknown source stops before the chart is touched.
                if (!string.IsNullOrEmpty(dataSource))
                {
                    newFilePath = Path.Combine(dataSource, newSymbol + ".txt");
                }
                else
                {
                    MessageBox.Show($"Unknown data source: {currentSource}", "Error", 
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            // Store current compression settings
            bool isCompressed = activeChart.IsCompressionApplied;
            // Compression is recorded before loading, because loading new data replaces the
            // chart's dataset.
            int compressionInterval = activeChart.CompressionInterval;

            // Store original loading info to preserve
            var originalMethod = activeChart.OriginalLoadingMethod;
            var originalBarCount = activeChart.OriginalBarCount;
            var originalStartDate = activeChart.OriginalStartDate;
            var originalEndDate = activeChart.OriginalEndDate;
            // Kept so a failed load can restore the previous path.
            string originalFilePath = activeChart.FilePath;

            // Update chart with new symbol using EXACT same logic as loading time
            activeChart.FilePath = newFilePath;
            
            bool success = false;
            
            // Check if we should preserve date range or use bar count
            if (originalMethod == ChartWindow.LoadingMethod.DateRange && 
                originalStartDate.HasValue && originalEndDate.HasValue)
            {
                // Preserve the original date range
                success = activeChart.LoadDataByDateRange(newSymbol, currentSource, 
                    originalStartDate.Value, originalEndDate.Value);
            }
            else if (originalMethod == ChartWindow.LoadingMethod.BarCount && originalBarCount > 0)
            {
                // Use EXACT same logic as SymbolSelector - request the same bar count
                // This request will be processed by AdjustBarCountForCompression in DataService
                success = activeChart.LoadDataByBarCount(newSymbol, currentSource, originalBarCount);
            }
            else
            {
                // Default fallback - use current bar count or default
                int barCountToUse = currentVisibleBars > 0 ? currentVisibleBars : 1000;
                // Used when the original method was neither a complete date range nor a positive
                // bar count. It reuses the visible bar count, or 1000 when that is 0 or negative.
                success = activeChart.LoadDataByBarCount(newSymbol, currentSource, barCountToUse);
            }

            // Every post-load step depends on success. A failed load changes nothing except
            // putting back `FilePath`.
            if (success)
            {
                // Reapply compression AFTER loading new symbol data (same as original flow)
                if (isCompressed && compressionInterval != 0)
                {
                    // Reapply the current compression (all compression types handled by SwitchDataset)
                    // The DataService will automatically calculate the correct bar count needed
                    activeChart.SwitchDataset(true, compressionInterval);
                }

                // Update title to show new symbol
                activeChart.RefreshChartTitle();
                
                // Ensure all indicators, overlays, and backtests are recalculated with new symbol data
                // This is critical because existing indicators/overlays don't automatically update when symbol changes
                activeChart.RefreshChartWithActiveData();
                
                // Restore zoom level to match original (maintain same number of visible bars)
                if (currentVisibleBars > 0)
                {
                    // Restores the zoom width. For example, 120 visible bars before the swap means
                    // 120 after it, whatever length the new data has.
                    activeChart.SetVisibleBarsToShow(currentVisibleBars);
                }
                
                // Recalculate backtest with new symbol data to update progress bars and metrics
                activeChart.RecalculateBacktest(false); // false = don't regenerate bas signals, recalculate with existing
                
                // Focus the chart window to ensure user sees the change
                activeChart.Focus();
            }
            else
            {
                // Loading failed - restore the previous file path
                activeChart.FilePath = originalFilePath;
            }
        }

        /// <summary>
        /// Applies a symbol, source and loading mode chosen in the advanced selector. The bare
        /// symbol is taken from the prefixed path for web sources, or from the file name otherwise.
        /// Then data is loaded, compression applied, and the chart refreshed the same way as in the
        /// quick path.
        /// </summary>
        private void ReplaceSymbolWithSelector(ChartWindow activeChart, SymbolSelectorWindow selector)
        {
            // Store current bar count to maintain zoom level
            int currentVisibleBars = activeChart.GetVisibleBarsCount();

            // Ensure we have a valid source
            string selectedFilePath = selector.SelectedFilePath;
            string chartSource = selector.SelectedSource;

            // Properly handle derived sources
            string symbol;
            // The prefix is stripped only when it matches the selected source. For example,
            // "Web30m:ABC" with source "Web30m" gives "ABC". A local path such as "...\\ABC.txt"
            // gives "ABC" from the file name.
            if (chartSource == "WebEOD" && selectedFilePath.StartsWith("WebEOD:"))
            {
                symbol = selectedFilePath.Substring("WebEOD:".Length);
            }
            else if (chartSource == "Web30m" && selectedFilePath.StartsWith("Web30m:"))
            {
                symbol = selectedFilePath.Substring("Web30m:".Length);
            }
            else if (chartSource == "Web5m" && selectedFilePath.StartsWith("Web5m:"))
            {
                symbol = selectedFilePath.Substring("Web5m:".Length);
            }
            else
            {
                symbol = Path.GetFileNameWithoutExtension(selectedFilePath);
            }

            // Update the chart window's properties to reflect the new source and path
            activeChart.FilePath = selectedFilePath;

            // Load data based on User's Selected Mode
            if (selector.SelectedLoadingMode == SymbolSelectorWindow.LoadingMode.DateRange &&
                selector.StartDate.HasValue && selector.EndDate.HasValue)
            {
                // 1. Date Range Mode (Primary)
                activeChart.LoadDataByDateRange(
                    symbol,
                    chartSource,
                    selector.StartDate.Value,
                    selector.EndDate.Value);
            }
            else
            {
                // 2. Number of Bars Mode (Fallback/Legacy)
                // Adjust bar count for potential compression
                int barCountToUse = selector.RequestedBarCount;
                // Calendar compressions need more raw bars than requested. For example, 100 weekly
                // bars load 500 daily bars and 100 monthly bars load 2100, while Daily and minute
                // compressions keep the requested count.
                if (selector.ApplyCompression && selector.CompressionInterval < 0)
                {
                    // Estimate bigger count for higher timeframes
                    switch (selector.CompressionInterval)
                    {
                        case Compression.Weekly:
                            barCountToUse = selector.RequestedBarCount * 5;
                            break;
                        case Compression.Monthly:
                            barCountToUse = selector.RequestedBarCount * 21;
                            break;
                    }
                }

                activeChart.LoadDataByBarCount(
                    symbol,
                    chartSource,
                    barCountToUse);
            }

            // Apply compression if requested
            if (selector.ApplyCompression && selector.CompressionInterval != 0)
            {
                // A positive (minute) interval on daily native data is rejected with a warning.
                // Calendar codes are allowed on any data.
                if (selector.CompressionInterval > 0 &&
                    activeChart.NativeResolution == DataResolution.Daily)
                {
                    MessageBox.Show("Cannot apply minute-based compression on daily data.",
                        "Invalid Compression", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    activeChart.SwitchDataset(true, selector.CompressionInterval);
                }
            }

            // Update title to show new symbol
            activeChart.RefreshChartTitle();

            // Ensure all indicators, overlays, and backtests are recalculated with new symbol data
            // This is critical because existing indicators/overlays don't automatically update when symbol changes
            activeChart.RefreshChartWithActiveData();

            // Restore zoom level to match original (maintain same number of visible bars)
            if (currentVisibleBars > 0)
            {
                // Keeps the same visible bar count as before the swap when one was measured.
                activeChart.SetVisibleBarsToShow(currentVisibleBars);
            }

            // Recalculate backtest with new symbol data to update progress bars and metrics
            activeChart.RecalculateBacktest(false); // false = don't regenerate bas signals, recalculate with existing

            // Focus the chart window to ensure user sees the change
            activeChart.Focus();
        }

        /// <summary>
        /// Turns an interval into the label shown in the quick replace dialog. For example, 15
        /// gives "15min" and 0 gives "Original Data", as does any negative value that is not one of
        /// the three calendar codes.
        /// </summary>
        private string GetCompressionDisplayText(int compressionInterval)
        {
            return compressionInterval switch
            {
                // Negative values represent calendar-based compressions (EOD only)
                Compression.Daily => "Daily",
                Compression.Weekly => "Weekly",
                Compression.Monthly => "Monthly",
                // Positive values represent minute-based compression
                _ when compressionInterval > 0 => $"{compressionInterval}min",
                _ => "Original Data" // Default case if no compression
            };
        }
        
        /// <summary>
        /// Saves the active chart's current preset through the shared save dialog. Without a chart
        /// it shows a warning instead.
        /// </summary>
        private void SavePreset_Click(object sender, RoutedEventArgs e)
        {
            ChartWindow activeChart = ChartWindow.ActiveChart;
            if (activeChart == null)
            {
                MessageBox.Show("There is no open chart to save a preset for.", "Save Preset", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            
            var preset = activeChart.GetCurrentPreset();
            
            // Use PresetSaveService to handle the dialog and save operation
            PresetSaveService.SaveWithDialog(preset);
        }

        /// <summary>
        /// Opens a new session manager window each click. Constructor errors are shown in a dialog.
        /// </summary>
        private void OpenStrategiesManager_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Launch the new Session Manager - Admin panel for strategy session management
                var sessionManager = new BrivaNex.StrategyManagement.Views.SessionManagerDialog();
                sessionManager.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error opening session manager: {ex.Message}",
                    "Session Manager Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens a new signal alerts window each click, with the same error dialog pattern.
        /// </summary>
        private void SignalAlerts_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var signalAlertsWindow = new BrivaNex.SignalAlerts.Views.SignalAlertsWindow();
                signalAlertsWindow.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error opening Signal Alerts: {ex.Message}",
                    "Signal Alerts Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens a session JSON file from the sessions folder, loads it, opens a monitor window for
        /// it and reports its name and strategy count. Load or parse errors are shown in one
        /// dialog.
        /// </summary>
        private void LoadStrategySession_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Load Strategy Session",
                    InitialDirectory = BrivaNex.StrategyManagement.Services.StrategySessionManager.SessionsFolder,
                    Filter = "Strategy Session Files (*.json)|*.json|All Files (*.*)|*.*",
                    FilterIndex = 1,
                    Multiselect = false
                };
                
                if (dialog.ShowDialog() == true)
                {
                    var session = BrivaNex.StrategyManagement.Services.StrategySessionManager.Instance.LoadSession(dialog.FileName);
                    var monitorWindow = new BrivaNex.StrategyManagement.Views.ActiveStrategiesWindow(session);
                    monitorWindow.Show();
                    
                    MessageBox.Show(
                        $"Loaded session: {session.Name}\n" +
                        $"Strategies: {session.Strategies.Count}",
                        "Session Loaded",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading session: {ex.Message}", 
                    "Load Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Creates an empty session (null argument) and opens a monitor window for it right away.
        /// </summary>
        private void NewStrategySession_Click(object sender, RoutedEventArgs e)
        {
            var newSession = BrivaNex.StrategyManagement.Services.StrategySessionManager.Instance.CreateNewSession(null);
            var monitorWindow = new BrivaNex.StrategyManagement.Views.ActiveStrategiesWindow(newSession);
            
            monitorWindow.Show();
        }

        /// <summary>
        /// Opens the watchlist manager as a modal dialog owned by this window.
        /// </summary>
        private void WatchlistManager_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var watchlistManagerWindow = new BrivaNex.WatchlistManagement.WatchlistManagerWindow();
                watchlistManagerWindow.Owner = this;
                watchlistManagerWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error opening Watchlist Manager:\n{ex.Message}", 
                    "Watchlist Manager Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        
        /// <summary>
        /// Picks a preset file, but only its file name without extension is used.
        /// `ChartPresetManager` then looks the preset up by that name, wherever the chosen file
        /// actually lives.
        /// </summary>
        private void OpenPreset_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Create a file dialog to select preset file
                var openFileDialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Select Preset to Load",
                    Filter = "JSON Files (*.json)|*.json",
                    InitialDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "preset")
                };

                // Ensure preset directory exists
                Directory.CreateDirectory(openFileDialog.InitialDirectory);

                if (openFileDialog.ShowDialog() == true)
                {
                    // Load the selected preset
                    string presetName = Path.GetFileNameWithoutExtension(openFileDialog.FileName);
                    ChartWindow newChart = CreateChartFromPreset(presetName);
                    newChart.Show();
                    newChart.Activate();
                    newChart.Focus();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading preset:\n{ex.Message}",
                    "Load Preset Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Loads a named preset and resolves its symbol and source to a data path. Web pseudo-paths
        /// skip the file-exists test, while local paths must exist, otherwise a
        /// `FileNotFoundException` is thrown to the caller. It then builds the chart and hands the
        /// preset over.
        /// </summary>
        private ChartWindow CreateChartFromPreset(string presetName)
        {
            // Load preset data
            var preset = BrivaNex.Services.ChartPresetManager.LoadPreset(presetName);
            
            // Get data file path using the appropriate manager
            string filePath = BrivaNex.Services.DataSourceManager.GetFilePath(
                preset.ChartInfo.Symbol, preset.ChartInfo.DataSource);
            
            // Check using appropriate converter methods for special browser sources
            bool isWebEOD = BrivaNex.Services.WebDataProvider.WebEODDataConverter.IsWebEODPath(filePath);
            bool isWeb30m = BrivaNex.Services.WebDataProvider.Web30mDataConverter.IsWeb30mPath(filePath);
            bool isWeb5m = BrivaNex.Services.WebDataProvider.Web5mDataConverter.IsWeb5mPath(filePath);
            
            // For example, a local source whose file is missing throws, while "WebEOD:ABC" passes
            // because the WebEOD check recognises it without touching the disk.
            if (string.IsNullOrEmpty(filePath) || (!isWebEOD && !isWeb30m && !isWeb5m && !File.Exists(filePath)))
            {
                throw new FileNotFoundException($"Data file not found for symbol '{preset.ChartInfo.Symbol}' with source '{preset.ChartInfo.DataSource}'");
            }
            
            // Create new chart with this file
            ChartWindow chart = CreateChartWindow(filePath, preset.ChartInfo.DataSource);
            
            // Apply preset settings
            chart.LoadPresetData(preset);
            
            return chart;
        }

        /// <summary>
        /// Same validation and chart creation as the name-based overload, for a preset object that
        /// is already loaded.
        /// </summary>
        public ChartWindow CreateChartFromPreset(BrivaNex.Models.ChartPreset preset)
        {
            // Create a new empty chart with NO data loading, then let preset handle ALL data loading
            // Get file path to determine source and symbol
            string filePath = BrivaNex.Services.DataSourceManager.GetFilePath(preset.ChartInfo.Symbol, preset.ChartInfo.DataSource);
            
            // Check using appropriate converter methods for special browser sources
            bool isWebEOD = BrivaNex.Services.WebDataProvider.WebEODDataConverter.IsWebEODPath(filePath);
            bool isWeb30m = BrivaNex.Services.WebDataProvider.Web30mDataConverter.IsWeb30mPath(filePath);
            bool isWeb5m = BrivaNex.Services.WebDataProvider.Web5mDataConverter.IsWeb5mPath(filePath);
            
            if (string.IsNullOrEmpty(filePath) || (!isWebEOD && !isWeb30m && !isWeb5m && !File.Exists(filePath)))
            {
                throw new FileNotFoundException($"Data file not found for symbol '{preset.ChartInfo.Symbol}' with source '{preset.ChartInfo.DataSource}'");
            }
            
            // Create chart window with NO initial data loading
            ChartWindow chart = CreateChartWindow(filePath, preset.ChartInfo.DataSource);
            
            // Let preset handle ALL data loading and configuration
            chart.LoadPresetData(preset);
            
            return chart;
        }


        /// <summary>
        /// Source whose symbols are currently in `availableSymbols`. Switching between charts of
        /// the same source skips reloading the list.
        /// </summary>
        private string currentActiveChartSource = null; // Tracks the source of the CURRENT active chart in toolbar

        
        /// <summary>
        /// Forgets the current TradeSpace name and resets the title, unless a TradeSpace load is in
        /// progress.
        /// </summary>
        private void ClearCurrentTradeSpace()
        {
            // Never clear during trade space loading
            if (isLoadingTradeSpace)
            {
                return; // Skip clearing entirely during trade space loading
            }
            
            currentTradeSpaceName = null;
            UpdateWindowTitle();
        }
        
        /// <summary>
        /// Updates the main window title to reflect the current state
        /// </summary>
        private void UpdateWindowTitle()
        {
            // The title shows the TradeSpace name only when one is set. Otherwise it shows the
            // plain application name.
            if (string.IsNullOrWhiteSpace(currentTradeSpaceName))
            {
                this.Title = "Visual Algo";
            }
            else
            {
                this.Title = $"Visual Algo - TradeSpace: {currentTradeSpaceName}";
            }
        }
        
        /// <summary>
        /// Saves all open charts as a named TradeSpace. It asks for a name (the current one, or a
        /// timestamped "TradeSpace_yyyyMMdd_HHmmss" name), confirms overwriting an existing name,
        /// asks for a description, then captures and saves. On success the saved name becomes the
        /// current TradeSpace.
        /// </summary>
        private void SaveTradeSpace_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Check if there are any chart windows open
                var chartWindows = Application.Current.Windows.OfType<ChartWindow>().ToList();
                if (!chartWindows.Any())
                {
                    MessageBox.Show("No chart windows are open to save as a TradeSpace.", "Save TradeSpace", 
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                
                // Prompt for TradeSpace name
                var inputDialog = new InputDialog("Enter a name for the TradeSpace:", "Save TradeSpace", this);
                
                // Suggest the current TradeSpace name, or a new timestamped name
                string suggestedName = !string.IsNullOrWhiteSpace(currentTradeSpaceName) 
                    ? currentTradeSpaceName
                    : $"TradeSpace_{DateTime.Now:yyyyMMdd_HHmmss}";
                    
                inputDialog.SetInitialText(suggestedName);
                
                if (inputDialog.ShowDialog() != true || string.IsNullOrWhiteSpace(inputDialog.Answer))
                {
                    return;
                }
                
                string tradeSpaceName = inputDialog.Answer;
                
                // Check if a TradeSpace with this name already exists
                if (TradeSpaceManager.GetAvailableTradeSpaces().Contains(tradeSpaceName))
                {
                    if (MessageBox.Show(
                        $"A TradeSpace named '{tradeSpaceName}' already exists. Do you want to overwrite it?",
                        "Overwrite TradeSpace", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    {
                        return;
                    }
                }
                
                // Prompt for description
                string description = null;
                string existingDescription = null;
                
                // If we're overwriting an existing space, try to retrieve its description
                if (!string.IsNullOrWhiteSpace(currentTradeSpaceName) && tradeSpaceName == currentTradeSpaceName)
                {
                    try
                    {
                        var existingSpace = TradeSpaceManager.LoadTradeSpace(currentTradeSpaceName);
                        existingDescription = existingSpace.Description;
                    }
                    catch (Exception)
                    {
                        // Silently ignore errors retrieving the description
                    }
                }
                
                var descriptionDialog = new InputDialog("Enter an optional description:", "TradeSpace Description", this);
                
                // If we have an existing description, pre-populate it
                if (!string.IsNullOrWhiteSpace(existingDescription))
                {
                    descriptionDialog.SetInitialText(existingDescription);
                }
                
                // Cancelling the description prompt keeps the previous description instead of
                // clearing it.
                if (descriptionDialog.ShowDialog() == true)
                {
                    description = descriptionDialog.Answer;
                }
                else
                {
                    // User canceled - keep the existing description if any
                    description = existingDescription;
                }
                
                // Capture current state and save
                var tradeSpace = TradeSpaceManager.CaptureCurrentTradeSpace(this, tradeSpaceName, description);
                TradeSpaceManager.SaveTradeSpace(tradeSpaceName, tradeSpace);
                
                // Update current TradeSpace tracking
                currentTradeSpaceName = tradeSpaceName;
                UpdateWindowTitle();
                
                MessageBox.Show($"TradeSpace '{tradeSpaceName}' saved successfully with {tradeSpace.Charts.Count} charts.", 
                    "Save TradeSpace", MessageBoxButton.OK, MessageBoxImage.Information);
                
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error saving TradeSpace:\n{ex.Message}", 
                    "Save TradeSpace Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        /// <summary>
        /// Picks a TradeSpace and, after confirmation if charts are open, loads it. The name and
        /// title are set before loading, and `isLoadingTradeSpace` stays true for the whole load so
        /// `ClearCurrentTradeSpace` cannot wipe the name midway.
        /// </summary>
        private async void LoadTradeSpace_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Get available TradeSpaces
                var availableTradeSpaces = TradeSpaceManager.GetAvailableTradeSpaces().ToList();
                if (!availableTradeSpaces.Any())
                {
                    MessageBox.Show("No TradeSpaces found.", "Load TradeSpace", 
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                
                // Show selection dialog
                var selectionDialog = new SelectionDialog()
                {
                    Title = "Select TradeSpace to Load",
                    Items = availableTradeSpaces
                };
                
                if (selectionDialog.ShowDialog() != true || selectionDialog.SelectedItem == null)
                {
                    return;
                }
                
                // Items are strings, so the cast gives the chosen TradeSpace name.
                string selectedName = selectionDialog.SelectedItem as string;
                
                // Confirm before closing existing windows
                var existingCharts = Application.Current.Windows.OfType<ChartWindow>().ToList();
                // Confirmation is asked only when chart windows exist. With none open the load
                // starts immediately.
                if (existingCharts.Any())
                {
                    if (MessageBox.Show(
                        "Loading a TradeSpace will close all existing chart windows. Continue?",
                        "Confirm Load", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    {
                        return;
                    }
                }
                
                // Set current TradeSpace name BEFORE any operations
                currentTradeSpaceName = selectedName;
                UpdateWindowTitle();
                
                // Set flag to prevent clearing the name during load
                isLoadingTradeSpace = true;
                
                BrivaNex.Models.TradeSpace tradeSpace;
                try
                {
                    // Load the selected TradeSpace
                    tradeSpace = TradeSpaceManager.LoadTradeSpace(selectedName);
                    
                    // Load the TradeSpace into windows
                    await TradeSpaceManager.LoadTradeSpaceIntoWindowsAsync(this, tradeSpace);
                }
                finally
                {
                    // Clear the loading flag
                    isLoadingTradeSpace = false;
                }
                
                MessageBox.Show($"TradeSpace '{selectedName}' loaded successfully with {tradeSpace.Charts.Count} charts.", 
                    "Load TradeSpace", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading TradeSpace:\n{ex.Message}", 
                    "Load TradeSpace Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        /// <summary>
        /// Lets the user pick a TradeSpace and deletes it after confirmation. It does not change
        /// `currentTradeSpaceName` or the title.
        /// </summary>
        private void DeleteTradeSpace_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Get available TradeSpaces
                var availableTradeSpaces = TradeSpaceManager.GetAvailableTradeSpaces().ToList();
                if (!availableTradeSpaces.Any())
                {
                    MessageBox.Show("No TradeSpaces found.", "Delete TradeSpace", 
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                
                // Show selection dialog
                var selectionDialog = new SelectionDialog()
                {
                    Title = "Select TradeSpace to Delete",
                    Items = availableTradeSpaces
                };
                
                if (selectionDialog.ShowDialog() != true || selectionDialog.SelectedItem == null)
                {
                    return;
                }
                
                string selectedName = selectionDialog.SelectedItem as string;
                
                // Confirm deletion
                if (MessageBox.Show(
                    $"Are you sure you want to delete TradeSpace '{selectedName}'?",
                    "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    return;
                }
                
                // Delete the TradeSpace
                TradeSpaceManager.DeleteTradeSpace(selectedName);
                
                MessageBox.Show($"TradeSpace '{selectedName}' deleted successfully.", 
                    "Delete TradeSpace", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error deleting TradeSpace:\n{ex.Message}", 
                    "Delete TradeSpace Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        /// <summary>
        /// Copies a chosen TradeSpace under a new name, suggested as the source name plus "_Copy".
        /// A blank or cancelled name aborts the copy.
        /// </summary>
        private void CopyTradeSpace_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Get available TradeSpaces
                var availableTradeSpaces = TradeSpaceManager.GetAvailableTradeSpaces().ToList();
                if (!availableTradeSpaces.Any())
                {
                    MessageBox.Show("No TradeSpaces found to copy.", "Copy TradeSpace", 
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                
                // Show selection dialog for source
                var selectionDialog = new SelectionDialog()
                {
                    Title = "Select TradeSpace to Copy",
                    Items = availableTradeSpaces
                };
                
                if (selectionDialog.ShowDialog() != true || selectionDialog.SelectedItem == null)
                {
                    return;
                }
                
                string selectedSourceName = selectionDialog.SelectedItem as string;
                
                // Prompt for new name
                var inputDialog = new InputDialog("Enter a name for the new TradeSpace:", "Copy TradeSpace", this);
                inputDialog.SetInitialText(selectedSourceName + "_Copy");
                
                if (inputDialog.ShowDialog() != true || string.IsNullOrWhiteSpace(inputDialog.Answer))
                {
                    return;
                }
                
                string newName = inputDialog.Answer;
                
                // Copy the TradeSpace
                TradeSpaceManager.CopyTradeSpace(selectedSourceName, newName);
                
                MessageBox.Show($"TradeSpace '{selectedSourceName}' copied to '{newName}' successfully.", 
                    "Copy TradeSpace", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error copying TradeSpace:\n{ex.Message}", 
                    "Copy TradeSpace Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        /// <summary>
        /// Event handler for the Open TradeSpace menu item
        /// </summary>
        private void OpenTradeSpace_Click(object sender, RoutedEventArgs e)
        {
            // Simply calls the same method as Load TradeSpace since they're the same functionality
            LoadTradeSpace_Click(sender, e);
        }

        private void UnifiedStrategyTest_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opens the smart backtest launcher as a modal dialog, passing this window to its
                // constructor.
                var launcher = new BrivaNex.Views.SmartBacktestLauncher(this);
                launcher.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error launching strategy test: {ex.Message}", 
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void QuickStart_Click(object sender, RoutedEventArgs e)
        {
            // Quick Start opens the same symbol selector flow as New Chart.
            OpenSymbolSelector_Click(sender, e);
        }
        
        private void DoAuth()
        {
        }

        /// <summary>
        /// View cache statistics and memory usage for data cache management
        /// </summary>
        private void ViewCacheStats_Click(object sender, RoutedEventArgs e)
        {
            // Shows cache statistics in megabytes against a fixed 100 MB display limit. For
            // example, 52,428,800 bytes gives 50.00 MB used and 50.00 MB available, and 10 entries
            // with 3 expired show 7 active.
            try
            {
                var (entries, estimatedBytes, expired) = BrivaNex.RotationEngine.Services.SessionDataCache.GetCacheStats();
                
                var estimatedMB = estimatedBytes / (1024.0 * 1024.0);
                
                string message;
                if (entries == 0)
                {
                    message = "Data cache is currently empty.\n\nNo cached data entries found.";
                }
                else
                {
                    message = $"DATA CACHE STATISTICS\n\n" +
                             $"?? Total Entries: {entries}\n" +
                             $"?? Memory Usage: {estimatedMB:F2} MB\n" +
                             $"? Expired Entries: {expired}\n" +
                             $"? Active Entries: {entries - expired}\n\n" +
                             $"Cache limit: 100 MB\n" +
                             $"Available space: {100.0 - estimatedMB:F2} MB";
                }
                
                System.Windows.MessageBox.Show(message, 
                    "Cache Statistics", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Error retrieving cache statistics: {ex.Message}", 
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Clear the data cache to free up memory and force fresh downloads
        /// </summary>
        private void ClearDataCache_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var (entries, estimatedBytes, expired) = BrivaNex.RotationEngine.Services.SessionDataCache.GetCacheStats();
                
                // An empty cache is reported without asking. Otherwise the user must confirm
                // before the cache is cleared.
                if (entries == 0)
                {
                    MessageBox.Show("Data cache is already empty.", "Cache Status", 
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                
                // Size in binary megabytes. For example, 1,048,576 bytes shows as 1.0 MB.
                var estimatedMB = estimatedBytes / (1024.0 * 1024.0);
                var result = MessageBox.Show(
                    $"Clear data cache?\n\n" +
                    $"Current cache contains:\n" +
                    $"â¢ {entries} data entries\n" +
                    $"â¢ {estimatedMB:F1} MB of data\n" +
                    $"â¢ {expired} expired entries\n\n" +
                    $"This will free up memory and force fresh downloads for future operations.", 
                    "Clear Data Cache", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    
                if (result == MessageBoxResult.Yes)
                {
                    BrivaNex.RotationEngine.Services.SessionDataCache.ClearCache();
                    
                    MessageBox.Show($"Data cache cleared successfully.\n\n" +
                                   $"Freed {estimatedMB:F1} MB of memory.", 
                                   "Cache Cleared", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error clearing cache: {ex.Message}", 
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Toggle caching on/off to control memory usage and caching behavior
        /// </summary>
        private void StopCache_Click(object sender, RoutedEventArgs e)
        {
            // Toggles caching according to the current state. Each direction needs a Yes. When
            // disabling, the confirmation text includes current usage only if there are entries.
            try
            {
                if (BrivaNex.RotationEngine.Services.SessionDataCache.IsCachingEnabled)
                {
                    // Currently enabled, ask to disable
                    var (entries, estimatedBytes, expired) = BrivaNex.RotationEngine.Services.SessionDataCache.GetCacheStats();
                    
                    var result = MessageBox.Show(
                        $"Disable data caching?\n\n" +
                        $"This will:\n" +
                        $"â¢ Stop storing downloaded data in memory\n" +
                        $"â¢ Clear the current cache contents\n" +
                        $"â¢ Force fresh downloads for all future operations\n\n" +
                        $"{(entries > 0 ? $"Current cache: {entries} entries ({estimatedBytes/(1024.0*1024.0):F1} MB)\n\n" : "")}" +
                        $"You can re-enable caching later from this menu.", 
                        "Disable Data Caching", MessageBoxButton.YesNo, MessageBoxImage.Question);
                        
                    if (result == MessageBoxResult.Yes)
                    {
                        BrivaNex.RotationEngine.Services.SessionDataCache.IsCachingEnabled = false;
                        MessageBox.Show("Data caching disabled.\n\n" +
                                       "All future downloads will fetch fresh data from the server.", 
                                       "Caching Disabled", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                else
                {
                    // Currently disabled, ask to enable
                    var result = MessageBox.Show(
                        $"Enable data caching?\n\n" +
                        $"This will:\n" +
                        $"â¢ Store downloaded data in memory for faster access\n" +
                        $"â¢ Reduce redundant downloads within the session\n" +
                        $"â¢ Improve performance for repeated operations\n\n" +
                        $"Cache limit: 100 MB", 
                        "Enable Data Caching", MessageBoxButton.YesNo, MessageBoxImage.Question);
                        
                    if (result == MessageBoxResult.Yes)
                    {
                        BrivaNex.RotationEngine.Services.SessionDataCache.IsCachingEnabled = true;
                        MessageBox.Show("Data caching enabled.\n\n" +
                                       "Downloaded data will be cached for faster access.", 
                                       "Caching Enabled", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error toggling cache state: {ex.Message}", 
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        private void DarkTheme_Click(object sender, RoutedEventArgs e)
        {
            // Stores "Dark Mode" as the dashboard theme, then applies the dark theme type right
            // away.
            ThemeManager.SetTheme(ThemeScope.Dashboard, "Dark Mode", true);
            ThemeManager.ApplyTheme(ThemeScope.Dashboard, ThemeType.Dark);
        }

        private void LightTheme_Click(object sender, RoutedEventArgs e)
        {
            // Stores "Light Mode" as the dashboard theme, then applies the light theme type right
            // away.
            ThemeManager.SetTheme(ThemeScope.Dashboard, "Light Mode", true);
            ThemeManager.ApplyTheme(ThemeScope.Dashboard, ThemeType.Light);
        }
        
        /// <summary>
        /// Creates a new chart window from a remote request received via the Event Aggregator pattern.
        /// This is used for services like Elastic Optimiser that request chart creation after optimization completes.
        /// </summary>
        public void CreateChartFromRequest(BrivaNex.Events.RequestChartEvent chartRequest)
        {
            // Opens a chart for a published request. The timeframe text picks the source prefix,
            // the chart is positioned and registered, and compression and signals are applied
            // later on timers. For example, "15m" contains "5m" and so maps to Web5m, and a
            // timeframe matching nothing defaults to Web30m.
            try
            {
                // Construct the source-prefixed file path based on the timeframe
                string filePath;
                switch (chartRequest.Timeframe)
                {
                    case "5M":
                    case "Web5m":
                        filePath = $"Web5m:{chartRequest.Symbol}";
                        break;
                        
                    case "30M":
                    case "Web30m":
                        filePath = $"Web30m:{chartRequest.Symbol}";
                        break;
                        
                    case "EOD":
                    case "WebEOD":
                        filePath = $"WebEOD:{chartRequest.Symbol}";
                        break;
                        
                    default:
                        // For other timeframes, try to guess the correct source based on timeframe string
                        if (chartRequest.Timeframe.Contains("5m", StringComparison.OrdinalIgnoreCase))
                            filePath = $"Web5m:{chartRequest.Symbol}";
                        else if (chartRequest.Timeframe.Contains("30m", StringComparison.OrdinalIgnoreCase))
                            filePath = $"Web30m:{chartRequest.Symbol}";
                        else if (chartRequest.Timeframe.Contains("EOD", StringComparison.OrdinalIgnoreCase))
                            filePath = $"WebEOD:{chartRequest.Symbol}";
                        else
                            filePath = $"Web30m:{chartRequest.Symbol}"; // Default to Web30m
                        break;
                }

                // Create a new ChartWindow using proper constructor
                var newChart = new ChartWindow(filePath, GlobalChartSettings.Clone(), false);

                // Set native resolution from the source prefix, as CreateChartWindow does
                newChart.NativeResolution = filePath.StartsWith("Web5m:") ? DataResolution.FiveMin :
                                            filePath.StartsWith("Web30m:") ? DataResolution.ThirtyMin : DataResolution.Daily;
                
                // Apply window tiling/offset like other windows
                int windowIndex = Application.Current.Windows.OfType<ChartWindow>().Count();
                WindowTileManager.PositionNewWindow(newChart, this, windowIndex);
                
                // Show the chart window
                newChart.Show();
                
                // Determine the source type for registration
                string dataSource = chartRequest.Timeframe.Contains("5m", StringComparison.OrdinalIgnoreCase) ? "Web5m" : 
                                  chartRequest.Timeframe.Contains("30m", StringComparison.OrdinalIgnoreCase) ? "Web30m" : "WebEOD";
                                  
                // Get proper timeframe and source description
                string timeframe = GetTimeframeFromSource(dataSource);
                
                // Explicitly register the chart with symbol and timeframe
                RegisterChart(newChart, chartRequest.Symbol, timeframe, dataSource);
                
                // Apply compression if specified
                if (chartRequest.CompressionApplied && chartRequest.CompressionInterval != 0)
                {
                    // Give the chart time to load data first
                    Task.Delay(500).ContinueWith(_ => 
                        newChart.Dispatcher.Invoke(() => {
                            // Runs on the chart's dispatcher 500 ms after creation, giving the
                            // data load a head start before compression is applied.
                            newChart.SwitchDataset(true, chartRequest.CompressionInterval);
                            
                            // Builds the title suffix. For example, 15 gives " - 15min", the
                            // Weekly code gives " - Weekly", and an unrecognised negative code
                            // such as −7 gives " - Custom(-7)".
                            string compressionText = chartRequest.CompressionInterval > 0 
                                ? $" - {chartRequest.CompressionInterval}min" 
                                : chartRequest.CompressionInterval == Compression.Daily ? " - Daily"
                                : chartRequest.CompressionInterval == Compression.Weekly ? " - Weekly"
                                : chartRequest.CompressionInterval == Compression.Monthly ? " - Monthly"
                                : $" - Custom({chartRequest.CompressionInterval})";
                                
                            newChart.Title = $"{chartRequest.Symbol} ({chartRequest.Timeframe}){compressionText} - {chartRequest.RequestSource}";
                        })
                    );
                }
                
                // Apply signals after data is loaded if signals are provided
                if (chartRequest.InitialSignals != null)
                {
                    // Signals wait 1000 ms when a compression step is scheduled at 500 ms, so they
                    // are drawn after compression. Otherwise they wait 500 ms.
                    Task.Delay(chartRequest.CompressionApplied && chartRequest.CompressionInterval != 0 ? 1000 : 500).ContinueWith(_ => 
                        newChart.Dispatcher.Invoke(() => {
                            var signalTrades = chartRequest.InitialSignals.Trades;
                            // Only a non-empty trade list is applied. Signals with no trades leave
                            // the chart untouched.
                            if (signalTrades != null && signalTrades.Count > 0)
                            {
                                // The trades are wrapped in a minimal backtest result, with only
                                // `SpotTrades` set, so the chart's backtest display and the
                                // TradeSignals overlay can show them.
                                var backtestResult = new BrivaNex.Backtest.BacktestResult
                                {
                                    SpotTrades = signalTrades
                                };
                                
                                // First clear any existing overlays
                                newChart.RemoveExistingTradeSignalsOverlay();
                                
                                // Set the backtest result
                                newChart.SetBacktestResult(backtestResult, "Strategy Backtest", chartRequest.RequestSource);

                                // Add overlay to visualize signals
                                newChart.AddNewOverlay("TradeSignals");
                            }
                        })
                    );
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error creating chart: {ex.Message}", "Error",
                                MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        /// <summary>
        /// Handles requests to run a backtest with a specific strategy on a particular chart.
        /// This supports integrated backtests between the Elastic Optimiser and the Chart window.
        /// </summary>
        public void HandleBacktestRequest(BrivaNex.Events.RequestBacktestEvent backtestRequest)
        {
            // Opens a backtest manager for a published request. The target chart is always
            // `ChartWindow.ActiveChart`, and `ChartId` is only forwarded as the originating chart
            // id. Symbol, timeframe and strategy are applied only when supplied.
            try
            {
                // Find the appropriate chart window to run the backtest on
                ChartWindow targetChart = null;
                
                if (!string.IsNullOrEmpty(backtestRequest.ChartId))
                {
                    // Charts are not tracked by ID; use the active chart
                    targetChart = ChartWindow.ActiveChart;
                }
                else
                {
                    // Use the active chart if no specific ID is provided
                    targetChart = ChartWindow.ActiveChart;
                }
                
                // Create a new backtest manager window
                var backtestManager = new BrivaNex.Backtest.Views.BacktestManager();
                
                // Set the source chart ID if provided
                if (!string.IsNullOrEmpty(backtestRequest.ChartId))
                {
                    backtestManager.OriginatingChartId = backtestRequest.ChartId;
                }
                
                // Pass the symbol and timeframe from the event if provided
                if (!string.IsNullOrEmpty(backtestRequest.Symbol))
                {
                    backtestManager.SelectedSymbol = backtestRequest.Symbol;
                }
                
                if (!string.IsNullOrEmpty(backtestRequest.Timeframe))
                {
                    // The request's timeframe string is passed on as the manager's source.
                    backtestManager.SelectedSource = backtestRequest.Timeframe;
                }
                
                // If we have a target chart, pass its data to the backtest manager
                if (targetChart != null)
                {
                    // Pass the loaded bars directly to avoid reloading
                    var chartBars = targetChart.GetMarketDataList();
                    if (chartBars != null && chartBars.Count > 0)
                    {
                        // Unlike the menu handlers, this passes the chart's real compression state
                        // along with the copied bars.
                        backtestManager.SetPreloadedBars(new List<MarketData>(chartBars));
                        backtestManager.CompressionApplied = targetChart.IsCompressionApplied;
                        backtestManager.CompressionInterval = targetChart.CompressionInterval;
                    }
                }
                
                // Pre-select the strategy if provided
                if (!string.IsNullOrEmpty(backtestRequest.StrategyName))
                {
                    var availableStrategies = BrivaNex.Backtest.StrategyRegistry.AllStrategies;
                    // Strategies are matched by display name, ignoring case. An unknown name
                    // leaves the manager's default strategy in place.
                    var strategy = availableStrategies.FirstOrDefault(s => 
                        s.DisplayName.Equals(backtestRequest.StrategyName, StringComparison.OrdinalIgnoreCase));
                    
                    if (strategy != null)
                    {
                        backtestManager.SelectedStrategy = strategy;
                        // The parameters will be automatically loaded when the window initializes
                    }
                }
                
                // Show the backtest window
                backtestManager.Show();
                
                
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error launching backtest: {ex.Message}", "Error", 
                                MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Symbols offered by the smart toolbar's auto-complete. Each `LoadAvailableSymbols` call
        /// clears and refills it.
        /// </summary>
        private List<string> availableSymbols = new List<string>();

        /// <summary>
        /// Initialize the Quick Symbol List controls in the toolbar
        /// </summary>
        private void InitializeQuickSymbolControls()
        {
            // Load data sources
            QuickDataSourceCombo.ItemsSource = ChartDataSourceProvider.GetDataSources();
            // Selects the provider's default data source. This runs from the constructor before
            // `ServiceLocator.Initialize`.
            QuickDataSourceCombo.SelectedIndex = ChartDataSourceProvider.GetDefaultIndex();

            // Load watchlists
            LoadQuickWatchlists();

            // Set default selections
            if (QuickWatchlistCombo.Items.Count > 0)
                QuickWatchlistCombo.SelectedIndex = 0;
        }

        /// <summary>
        /// Load watchlists for the quick access dropdown
        /// </summary>
        private void LoadQuickWatchlists()
        {
            // Binds directly to the manager's watchlist collection and shows each entry's `Name`.
            QuickWatchlistCombo.ItemsSource = WatchlistManager.Instance.Watchlists;
            QuickWatchlistCombo.DisplayMemberPath = "Name";
        }

        /// <summary>
        /// Event handler for Quick Symbol List button click
        /// </summary>
        private void QuickSymbolList_Click(object sender, RoutedEventArgs e)
        {
            // The toolbar button toggles the quick symbol popup open and closed.
            QuickSymbolPopup.IsOpen = !QuickSymbolPopup.IsOpen;
        }

        /// <summary>
        /// Event handler for Quick Symbol Cancel button click
        /// </summary>
        private void QuickSymbolCancel_Click(object sender, RoutedEventArgs e)
        {
            QuickSymbolPopup.IsOpen = false;
        }

        /// <summary>
        /// Event handler for Quick Symbol Go button click
        /// </summary>
        private void QuickSymbolGo_Click(object sender, RoutedEventArgs e)
        {
            // Needs both a data source and a watchlist. It loads the watchlist's items on demand
            // when it has none, closes any previous symbol list window, and opens a new one whose
            // picks go to `OnQuickSymbolSelected`.
            try
            {
                var selectedDataSource = QuickDataSourceCombo.SelectedItem as string;
                var selectedWatchlist = QuickWatchlistCombo.SelectedItem as WatchlistCollection;

                if (string.IsNullOrEmpty(selectedDataSource) || selectedWatchlist == null)
                {
                    MessageBox.Show("Please select both a data source and watchlist.",
                        "Selection Required", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Load symbols from the selected watchlist
                if (selectedWatchlist.Items.Count == 0)
                {
                    WatchlistManager.Instance.LoadWatchlistContent(selectedWatchlist);
                }

                // Always close any existing symbol list window first
                if (_currentSymbolListWindow != null)
                {
                    // Closing raises the window's `Closed` handler, which also clears the field.
                    // The explicit null here makes the reset independent of that handler.
                    _currentSymbolListWindow.Close();
                    _currentSymbolListWindow = null;
                }

                // Create new symbol list window
                _currentSymbolListWindow = new SymbolListWindow();
                _currentSymbolListWindow.Owner = this;
                _currentSymbolListWindow.Closing += (s, args) =>
                {
                    var win = s as Window;
                    // The window detaches from its owner while it is closing.
                    if (win != null)
                        win.Owner = null;
                };

                // Subscribe to symbol selection
                _currentSymbolListWindow.SymbolSelected += OnQuickSymbolSelected;

                // Handle window closed - clear reference
                _currentSymbolListWindow.Closed += (s, args) =>
                {
                    _currentSymbolListWindow = null;
                };

                // Load symbols into the list window
                _currentSymbolListWindow.LoadSymbols(selectedWatchlist.Items.ToList(), selectedDataSource, selectedWatchlist.Name);

                // Show the symbol list window
                _currentSymbolListWindow.Show();

                // Close the popup
                QuickSymbolPopup.IsOpen = false;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error opening symbol list: {ex.Message}", 
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Handle symbol selection from the quick symbol list
        /// </summary>
        private void OnQuickSymbolSelected(string symbol, string dataSource)
        {
            try
            {
                // Get the proper file path for this symbol and data source
                string filePath = DataPathHelper.GetFilePathForSymbol(symbol, dataSource);
                
                if (string.IsNullOrEmpty(filePath))
                {
                    MessageBox.Show($"Unable to determine file path for symbol {symbol} with data source {dataSource}", 
                        "Path Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Check if we already have a chart window for symbol loading
                if (_quickSymbolChartWindow == null || !_quickSymbolChartWindow.IsLoaded)
                {
                    // Create new chart window using CreateChartWindow to ensure proper registration
                    _quickSymbolChartWindow = CreateChartWindow(filePath, dataSource);
                    
                    if (_quickSymbolChartWindow != null)
                    {
                        _quickSymbolChartWindow.Show();

                        // Increment offset for next window
                        chartWindowCount = (chartWindowCount + 1) % maxOffsetWindows;

                        // Handle window closed
                        _quickSymbolChartWindow.Closed += (s, args) =>
                        {
                            _quickSymbolChartWindow = null;
                        };
                    }
                }
                else
                {
                    // Update existing chart with new symbol
                    _quickSymbolChartWindow.LoadSymbol(symbol, filePath);
                    _quickSymbolChartWindow.Activate();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading symbol {symbol}: {ex.Message}", 
                    "Symbol Loading Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Starts the toolbar collapsed and empty, with Go disabled. The two-symbol default list is
        /// loaded now, and one second later a background task replaces it on the UI thread with the
        /// WebEOD symbol list.
        /// </summary>
        private void InitializeSmartSymbolToolbar()
        {
            // Load symbols from current chart's data source on startup
            LoadAvailableSymbols();
            
            // Always start with toolbar hidden
            SmartSymbolToolbar.Visibility = Visibility.Collapsed;
            SmartSymbolTextBox.Text = ""; // Start with empty
            SmartSymbolTextBox.IsEnabled = true;
            SmartSymbolPopup.IsOpen = false;
            SmartSymbolGoButton.IsEnabled = false; // Disabled until valid symbol entered
            
            // Ensure symbols are loaded after initialization
            _ = Task.Run(async () =>
            {
                await Task.Delay(1000); // Give UI time to load
                Dispatcher.Invoke(() =>
                {
                    LoadAvailableSymbols("WebEOD"); // Default fallback
                });
            });
            
            // Initialize indicators panel for first time
            UpdateOpenChartsIndicators();
        }

        /// <summary>
        /// Fills the static cache for all three web sources. Each source is fetched independently,
        /// so one failure does not block the others, and empty results are not cached. Lists cached
        /// here are not sorted, unlike those cached by `LoadAvailableSymbols`.
        /// </summary>
        private async Task PreloadSymbolsForAllSources()
        {
            try
            {
                // Preload WebEOD symbols
                try
                {
                    var webEODSymbols = await WebEODMasterDataService.Instance.GetSymbolNamesAsync();
                    if (webEODSymbols != null && webEODSymbols.Count > 0)
                    {
                        symbolCache["WebEOD"] = webEODSymbols;
                    }
                }
                catch (Exception)
                {
                    // Continue with other sources even if this one fails
                }

                // Preload Web30m symbols
                try
                {
                    var web30mSymbols = await Web30mMasterDataService.Instance.GetSymbolNamesAsync();
                    if (web30mSymbols != null && web30mSymbols.Count > 0)
                    {
                        symbolCache["Web30m"] = web30mSymbols;
                    }
                }
                catch (Exception)
                {
                    // Continue with other sources even if this one fails
                }

                // Preload Web5m symbols
                try
                {
                    var web5mSymbols = await Web5mMasterDataService.Instance.GetSymbolNamesAsync();
                    if (web5mSymbols != null && web5mSymbols.Count > 0)
                    {
                        symbolCache["Web5m"] = web5mSymbols;
                    }
                }
                catch (Exception)
                {
                    // Continue even if this one fails
                }

                // The refresh time is set once after all three attempts, even if none of them
                // stored anything.
                lastCacheRefresh = DateTime.Now;
            }
            catch (Exception)
            {
                // Handle any critical preloading errors
            }
        }

        // Add symbol caching for performance
        private static Dictionary<string, List<string>> symbolCache = new Dictionary<string, List<string>>();
        /// <summary>
        /// A single timestamp covers every source, so caching any one source restarts the four-hour
        /// expiry for all of them.
        /// </summary>
        private static DateTime lastCacheRefresh = DateTime.MinValue;
        private static readonly TimeSpan CacheExpiry = TimeSpan.FromHours(4); // Cache for 4 hours
        /// <summary>
        /// Fills `availableSymbols` for a source. With no source it uses a two-symbol default.
        /// Otherwise it takes the cached list when present and fresh, or fetches, sorts and caches
        /// a new list. Unknown sources, and web sources that return nothing, use a built-in
        /// fallback list. The list is empty between the `Clear` and the end of any await.
        /// </summary>
        private async void LoadAvailableSymbols(string dataSource = null)
        {
            availableSymbols.Clear();
            
            try
            {
                List<string> symbolNames = new List<string>();
                
                // If no dataSource specified, use a minimal default list
                if (string.IsNullOrEmpty(dataSource))
                {
                    symbolNames.Add("NIFTY");
                    symbolNames.Add("BANKNIFTY");
                }
                else
                {
                    // Check cache validity - 4 hour cache expiry
                    bool shouldRefreshCache = DateTime.Now - lastCacheRefresh > CacheExpiry;
                    
                    // Check if we have cached symbols for this source and cache is still valid
                    if (symbolCache.ContainsKey(dataSource) && !shouldRefreshCache)
                    {
                        // Use cached symbols for fast loading
                        symbolNames = symbolCache[dataSource];
                    }
                    else
                    {
                        // Only load symbols from the current chart's data source
                        switch (dataSource)
                        {
                            case "Web5m":
                                symbolNames = await Web5mMasterDataService.Instance.GetSymbolNamesAsync();
                                break;
                            case "Web30m":
                                symbolNames = await Web30mMasterDataService.Instance.GetSymbolNamesAsync();
                                break;
                            case "WebEOD":
                                symbolNames = await WebEODMasterDataService.Instance.GetSymbolNamesAsync();
                                break;
                        }
                        
                        // Cache the results and update cache time if we got valid data
                        if (symbolNames.Count > 0)
                        {
                            // The list is sorted once before caching, so later cache hits are
                            // already in order.
                            symbolNames.Sort(); // Sort once and cache
                            symbolCache[dataSource] = symbolNames;
                            lastCacheRefresh = DateTime.Now;
                        }
                    }
                }
                
                // A non-empty result goes straight into the toolbar list. An empty result falls
                // through to the fallback below.
                if (symbolNames != null && symbolNames.Count > 0)
                {
                    availableSymbols.AddRange(symbolNames);
                    
                    // Successfully loaded symbols dynamically
                    if (availableSymbols.Count > 0)
                    {
                        // Dynamic symbols loaded successfully
                        return; // Exit early on success
                    }
                }
                else
                {
                    // Fallback to comprehensive hardcoded list including current symbols
                    List<string> fallbackSymbols = new List<string> 
                    { 
                        "NIFTY", "BANKNIFTY", "ACC", "ADANIPORTS", "APOLLOHOSP", "ASIANPAINT", "AXISBANK", 
                        "BAJAJ-AUTO", "BAJFINANCE", "BAJAJFINSV", "BHARTIARTL", "BPCL", "BRITANNIA", "CIPLA",
                        "COALINDIA", "DIVISLAB", "DRREDDY", "EICHERMOT", "GRASIM", "HCLTECH", "HDFCBANK",
                        "HEROMOTOCO", "HINDALCO", "HINDUNILVR", "HDFC", "ICICIBANK", "ITC", "INDUSINDBK",
                        "INFY", "JSWSTEEL", "KOTAKBANK", "LT", "M&M", "MARUTI", "NESTLEIND", "NTPC", "ONGC",
                        "POWERGRID", "RELIANCE", "SBILIFE", "SHREECEM", "SBIN", "SUNPHARMA", "TCS",
                        "TATACONSUM", "TATAMOTORS", "TATASTEEL", "TECHM", "TITAN", "ULTRACEMCO", "UPL", "WIPRO"
                    };
                    
                    // The fallback list is sorted once it has been added.
                    availableSymbols.AddRange(fallbackSymbols);
                    availableSymbols.Sort(); // Sort from start
                }
            }
            catch (Exception)
            {
                // Final fallback to minimal symbols on error
                if (availableSymbols.Count == 0)
                {
                    // On any exception, the two defaults are used only if nothing was added before
                    // the failure.
                    availableSymbols.Add("NIFTY");
                    availableSymbols.Add("BANKNIFTY");
                }
            }
        }

        // Smart Symbol Toolbar Event Handlers
        private void SmartSymbolTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter commits the typed or selected symbol through the Go handler, passing null
            // event args. Marking the key handled suppresses the system beep.
            if (e.Key == Key.Enter)
            {
                // Prevent the beep sound by handling the event
                e.Handled = true;
                // Close popup and execute symbol change
                SmartSymbolPopup.IsOpen = false;
                SmartSymbolGo_Click(sender, null);
            }
            else if (e.Key == Key.Escape)
            {
                // Close popup and clear text
                SmartSymbolPopup.IsOpen = false;
                // Escape closes the popup and empties the box instead of restoring the previous
                // symbol.
                SmartSymbolTextBox.Text = ""; // Clear text instead of restoring
                e.Handled = true;
            }
            else if (e.Key == Key.Down && SmartSymbolListBox.Items.Count > 0)
            {
                // Navigate to listbox
                SmartSymbolListBox.Focus();
                // Down moves focus into the suggestion list and selects the first entry when
                // nothing is selected yet.
                if (SmartSymbolListBox.SelectedIndex < 0)
                    SmartSymbolListBox.SelectedIndex = 0;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Reopens suggestions on focus only when symbols are loaded, the box already has text, and
        /// the text is not being set by code.
        /// </summary>
        private void SmartSymbolTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Show popup when getting focus if has symbols
            if (!isUpdatingSmartToolbar && availableSymbols.Count > 0 && !string.IsNullOrEmpty(SmartSymbolTextBox.Text))
            {
                FilterSymbolsForTextBox(SmartSymbolTextBox.Text.Trim());
            }
        }

        private void SmartSymbolDropdownButton_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the dropdown: open closes it, closed shows the full sorted list.
            if (SmartSymbolPopup.IsOpen)
            {
                SmartSymbolPopup.IsOpen = false;
            }
            else
            {
                ShowAllSymbols();
            }
        }

        /// <summary>
        /// Shows every available symbol, sorted, and highlights and scrolls to the entry matching
        /// the box text, ignoring case. Focus is returned to the text box so typing continues
        /// there.
        /// </summary>
        private void ShowAllSymbols()
        {
            // Show all available symbols (sorted alphabetically)
            var symbols = availableSymbols?.OrderBy(s => s).ToList();
            SmartSymbolListBox.ItemsSource = symbols;
            SmartSymbolPopup.IsOpen = true;
            
            // Highlight current symbol if available
            string currentSymbol = SmartSymbolTextBox.Text?.Trim() ?? "";
            if (!string.IsNullOrEmpty(currentSymbol) && symbols != null)
            {
                var match = symbols.FirstOrDefault(s => string.Equals(s, currentSymbol, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                {
                    SmartSymbolListBox.SelectedItem = match;
                    SmartSymbolListBox.ScrollIntoView(match);
                }
            }
            
            // Keep focus on textbox for immediate typing
            SmartSymbolTextBox.Focus();
        }

        private void SmartSymbolTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Text set by code, from the selection handler or a toolbar refresh, is ignored here
            // so it does not reopen the suggestions.
            if (isAutoCompleteUpdating || isUpdatingSmartToolbar) return;
            
            string searchText = SmartSymbolTextBox.Text?.Trim() ?? "";
            
            // If text is empty, hide popup and disable Go button
            if (string.IsNullOrEmpty(searchText))
            {
                // Empty text hides suggestions and disables Go.
                SmartSymbolPopup.IsOpen = false;
                SmartSymbolGoButton.IsEnabled = false;
                return;
            }
            
            // Filter symbols based on search text
            FilterSymbolsForTextBox(searchText);
            
            // Enable Go button if text has content and chart is active
            SmartSymbolGoButton.IsEnabled = currentActiveChart != null;
        }
        

        private void SmartSymbolListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Selections made while the text is being updated by code are ignored.
            if (isAutoCompleteUpdating) return;
            
            if (SmartSymbolListBox.SelectedItem != null)
            {
                string selectedSymbol = SmartSymbolListBox.SelectedItem.ToString();
                
                // Update textbox with selected symbol
                isAutoCompleteUpdating = true;
                SmartSymbolTextBox.Text = selectedSymbol;
                SmartSymbolPopup.IsOpen = false;
                isAutoCompleteUpdating = false;
                
                // Enable Go button
                SmartSymbolGoButton.IsEnabled = currentActiveChart != null;
            }
        }

        private void SmartSymbolListBox_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Double-clicking a selected suggestion commits it immediately.
            if (SmartSymbolListBox.SelectedItem != null)
            {
                SmartSymbolGo_Click(sender, null);
            }
        }

        // Filter symbols based on textbox text
        private void FilterSymbolsForTextBox(string searchText)
        {
            // Filters `availableSymbols` into at most 20 suggestions. Entries in the "SYMBOL -
            // Name" form match by symbol prefix or by name substring, while plain entries match by
            // prefix only. For example, searching "AB" ranks "AB - ..." 0, "ABC" 1, and "XY -
            // Alpha Bank" 2 through its name.
            if (isAutoCompleteUpdating) return;
            
            // Use symbols from current chart's data source only
            if (availableSymbols.Count == 0)
            {
                // While the list is empty, this keystroke only starts a load for the active
                // chart's source, or WebEOD, and shows no suggestions.
                if (currentActiveChart != null && activeCharts.ContainsKey(currentActiveChart))
                {
                    var chartInfo = activeCharts[currentActiveChart];
                    LoadAvailableSymbols(chartInfo.DataSource);
                    return;
                }
                
                LoadAvailableSymbols("WebEOD"); // Default fallback
                return;
            }
            
            // Filter symbols by match type priority - fast and efficient
            var matchingSymbols = availableSymbols
                .Where(symbol =>
                {
                    if (string.IsNullOrEmpty(searchText)) return false;
                    // Handle combined format like "MAXIND02 - Max India Ltd."
                    int dashIndex = symbol.IndexOf(" - ");
                    if (dashIndex > 0)
                    {
                        string symbolOnly = symbol.Substring(0, dashIndex);
                        string nameOnly = symbol.Substring(dashIndex + 3);
                        return symbolOnly.StartsWith(searchText, StringComparison.OrdinalIgnoreCase) ||
                               nameOnly.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0;
                    }
                    return symbol.StartsWith(searchText, StringComparison.OrdinalIgnoreCase);
                })
                .OrderBy(symbol => 
                {
                    // Extract symbol part for comparison (before " - " if present)
                    int dashIndex = symbol.IndexOf(" - ");
                    string symbolOnly = dashIndex > 0 ? symbol.Substring(0, dashIndex) : symbol;
                    
                    // Prioritize exact symbol matches
                    if (symbolOnly.Equals(searchText, StringComparison.OrdinalIgnoreCase)) return 0;
                    if (symbolOnly.StartsWith(searchText, StringComparison.OrdinalIgnoreCase)) return 1;
                    return 2; // Contains match fallback
                })
                .Take(20)
                .ToList();

            SmartSymbolListBox.ItemsSource = matchingSymbols;
            
            // Show popup if we have matches
            if (matchingSymbols.Count > 0)
            {
                // The popup is shown only when something matches.
                SmartSymbolPopup.IsOpen = true;
            }
            else
            {
                SmartSymbolPopup.IsOpen = false;
            }
        }

        /// <summary>
        /// Takes the symbol part of the text, in upper case (for example "abc - Alpha Ltd" becomes
        /// "ABC"), and swaps it into the toolbar's active chart using that chart's registered
        /// source. It then updates the chart info and its button. It does nothing without an active
        /// chart or text.
        /// </summary>
        private void SmartSymbolGo_Click(object sender, RoutedEventArgs e)
        {
            if (currentActiveChart == null || string.IsNullOrWhiteSpace(SmartSymbolTextBox.Text))
            {
                return;
            }

            try
            {
                string newSymbol;
                string inputText = SmartSymbolTextBox.Text.Trim();
                
                // Check if input contains a combined format like "MAXIND02 - Max India Ltd."
                int dashIndex = inputText.IndexOf(" - ");
                if (dashIndex > 0)
                {
                    // Extract only the symbol part before the dash
                    newSymbol = inputText.Substring(0, dashIndex).Trim().ToUpper();
                }
                else
                {
                    // Use the full input as symbol (stock code)
                    newSymbol = inputText.ToUpper();
                }
                
                // Get the data source of the currently active chart from activeCharts dictionary
                var chartInfo = activeCharts[currentActiveChart];
                string currentDataSource = chartInfo.DataSource;
                
                // Use the existing quick replace logic
                ReplaceSymbolQuick(currentActiveChart, newSymbol, currentDataSource);
                
                // Update chart info
                chartInfo.Symbol = newSymbol;
                
                // Update the indicator button text immediately
                UpdateChartIndicatorButton(currentActiveChart, chartInfo);
                
                SmartSymbolPopup.IsOpen = false;
                
                // Maintain the displayed symbol in textbox after replacement
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    isUpdatingSmartToolbar = true;
                    SmartSymbolTextBox.Text = newSymbol;
                    isUpdatingSmartToolbar = false;
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error changing symbol: {ex.Message}", 
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Per-chart toolbar state kept in `activeCharts`. It holds the bare symbol, the labels
        /// shown on the chart's button, the button itself, and the title-change handler needed to
        /// detach it later.
        /// </summary>
        public class ChartInfo
        {
            public string Symbol { get; set; }
            public string Timeframe { get; set; }
            public string DataSource { get; set; }
            public string Compression { get; set; }
            public Button IndicatorButton { get; set; }
            /// <summary>
            /// The exact delegate instance is stored because `RemoveValueChanged` must receive the
            /// same handler that was added.
            /// </summary>
            public EventHandler TitleChangedHandler { get; set; }
        }

        /// <summary>
        /// Register a new chart window for smart toolbar functionality
        /// </summary>
        public void RegisterChart(ChartWindow chartWindow, string symbol, string timeframe, string dataSource)
        {
            if (chartWindow == null) return;

            // Get symbol and source from chart window itself if available
            string actualSymbol = chartWindow.CurrentSymbol ?? symbol;
            string actualDataSource = chartWindow.CurrentSource ?? dataSource;
            
            // Clean up symbol if it contains prefixes
            if (actualSymbol.Contains(":"))
            {
                // Removes everything up to and including the first colon. For example, "Web5m:ABC"
                // becomes "ABC".
                actualSymbol = actualSymbol.Substring(actualSymbol.IndexOf(":") + 1);
            }

            // Extract compression info
            string compression = ExtractCompressionFromTitle(chartWindow);

            var chartInfo = new ChartInfo
            {
                Symbol = actualSymbol,
                Timeframe = timeframe,
                DataSource = actualDataSource,
                Compression = compression
            };
            
            // An existing entry for the same chart is replaced by the new info.
            activeCharts[chartWindow] = chartInfo;
            
            // Register events for tracking active chart and removal
            chartWindow.Activated += ChartWindow_Activated;
            chartWindow.Closed += ChartWindow_Closed;
            
            // Track title changes for compression updates (when SetChartTitle is called)
            var titleChangeHandler = new EventHandler((sender, e) =>
            {
                UpdateChartCompressionInfo(chartWindow);
            });
            
            var titlePropertyDescriptor = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(
                Window.TitleProperty, typeof(Window));
            // `AddValueChanged` keeps a reference to the handler until the matching
            // `RemoveValueChanged` in `UnregisterChart`.
            titlePropertyDescriptor.AddValueChanged(chartWindow, titleChangeHandler);
            
            // Store handlers for cleanup
            chartInfo.TitleChangedHandler = titleChangeHandler;
            
            // Create and add indicator button
            CreateChartIndicatorButton(chartWindow, chartInfo);
            
            // Set as current if no chart is active
            if (currentActiveChart == null)
            {
                // Set this as the current active chart - will set toolbar state
                SetActiveChart(chartWindow);
            }
            
            // Force initial compression detection after a brief delay to ensure chart is loaded
            var initialTimer = new System.Windows.Threading.DispatcherTimer();
            // A one-shot timer that stops on its first tick. The title is read again 500 ms after
            // registration, once the chart has had time to set it.
            initialTimer.Interval = TimeSpan.FromMilliseconds(500);
            initialTimer.Tick += (s, args) =>
            {
                initialTimer.Stop();
                UpdateChartCompressionInfo(chartWindow);
            };
            initialTimer.Start();
            
            // Rebuilds the button row, so the new chart's button appears, then shows the toolbar.
            UpdateOpenChartsIndicators();
            UpdateToolbarVisibility();
        }

        /// <summary>
        /// Unregister a chart window
        /// </summary>
        public void UnregisterChart(ChartWindow chartWindow)
        {
            // Reverses `RegisterChart`: removes the chart's button, detaches its events and title
            // watcher, and drops its entry. If it was the active chart, whichever chart the
            // dictionary lists first takes over, or none when the dictionary is empty. Unknown
            // charts are ignored.
            if (chartWindow == null || !activeCharts.ContainsKey(chartWindow)) return;

            var chartInfo = activeCharts[chartWindow];
            
            // Remove indicator button
            if (chartInfo.IndicatorButton != null)
            {
                OpenChartsIndicators.Children.Remove(chartInfo.IndicatorButton);
            }

            // Unregister events
            chartWindow.Activated -= ChartWindow_Activated;
            chartWindow.Closed -= ChartWindow_Closed;
            
            // Clean up title monitoring
            if (chartInfo.TitleChangedHandler != null)
            {
                var titlePropertyDescriptor = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(
                    Window.TitleProperty, typeof(Window));
                titlePropertyDescriptor.RemoveValueChanged(chartWindow, chartInfo.TitleChangedHandler);
                chartInfo.TitleChangedHandler = null;
            }
            
            // Remove from dictionary
            activeCharts.Remove(chartWindow);
            
            // Update current active chart if this was it
            if (currentActiveChart == chartWindow)
            {
                // With no charts left this is null, and the toolbar update clears the text box and
                // disables Go.
                currentActiveChart = activeCharts.Keys.FirstOrDefault();
                UpdateSmartToolbarForActiveChart();
            }
            
            UpdateOpenChartsIndicators();
            // The toolbar collapses once the last chart is unregistered.
            UpdateToolbarVisibility();
        }

        private void ChartWindow_Activated(object sender, EventArgs e)
        {
            // Only registered charts can become the toolbar's target when activated.
            if (sender is ChartWindow chartWindow && activeCharts.ContainsKey(chartWindow))
            {
                SetActiveChart(chartWindow);
            }
        }

        private void ChartWindow_Closed(object sender, EventArgs e)
        {
            // Closing a chart removes it from the toolbar through `UnregisterChart`.
            if (sender is ChartWindow chartWindow)
            {
                UnregisterChart(chartWindow);
            }
        }

        private void SetActiveChart(ChartWindow chartWindow)
        {
            // Highlights the chosen chart's button, resets the others to their style values, then
            // retargets the toolbar. Unregistered or null charts are ignored.
            if (chartWindow == null || !activeCharts.ContainsKey(chartWindow)) return;

            // Update visual state of indicator buttons
            foreach (var chart in activeCharts)
            {
                if (chart.Value.IndicatorButton != null)
                {
                    bool isActive = chart.Key == chartWindow;
                    // Use a grayed light blue for selected chart button
                    chart.Value.IndicatorButton.Background = isActive 
                        ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E5A96")) 
                        : new SolidColorBrush(Colors.Transparent);
                    if (isActive)
                    {
                        chart.Value.IndicatorButton.Foreground = new SolidColorBrush(Colors.White);
                        chart.Value.IndicatorButton.FontWeight = FontWeights.SemiBold;
                    }
                    else
                    {
                        // Reset to theme-based properties instead of fixed colors for non-active buttons
                        chart.Value.IndicatorButton.ClearValue(Control.ForegroundProperty);
                        // `ClearValue` removes the local values, so inactive buttons go back to
                        // their style's theme-driven foreground and weight.
                        chart.Value.IndicatorButton.ClearValue(Control.FontWeightProperty);
                    }
                }
            }

            currentActiveChart = chartWindow;
            UpdateSmartToolbarForActiveChart();
        }

        private bool isUpdatingSmartToolbar = false;
        private bool isAutoCompleteUpdating = false;

        /// <summary>
        /// Syncs the toolbar with the active chart. The symbol list is reloaded only when the
        /// source differs from the last one, and the chart's symbol fills the box only when it is
        /// empty. The updating flag stays raised throughout, so text changes made here are not
        /// handled as typing.
        /// </summary>
        private async void UpdateSmartToolbarForActiveChart()
        {
            isUpdatingSmartToolbar = true;
            
            try
            {
                if (currentActiveChart != null && activeCharts.ContainsKey(currentActiveChart))
                {
                    var chartInfo = activeCharts[currentActiveChart];
                    
                    // Only update symbols if data source actually changed
                    if (currentActiveChartSource != chartInfo.DataSource)
                    {
                        // Data source changed - updating symbols
                        currentActiveChartSource = chartInfo.DataSource;
                        // Records the new source before loading, so a repeat activation of a chart
                        // with the same source skips the reload.
                        LoadAvailableSymbols(chartInfo.DataSource); // Load only this source's symbols
                    }
                    
                    // Don't overwrite textbox content if user is actively typing
                    if (string.IsNullOrWhiteSpace(SmartSymbolTextBox.Text))
                    {
                        // Text the user has typed is kept. Only an empty box receives the chart's
                        // symbol.
                        SmartSymbolTextBox.Text = chartInfo.Symbol;
                    }
                    
                    SmartSymbolTextBox.IsEnabled = true;
                    SmartSymbolGoButton.IsEnabled = !string.IsNullOrWhiteSpace(SmartSymbolTextBox.Text);
                }
                else
                {
                    // Clear data source tracking when no chart
                    currentActiveChartSource = null;
                    SmartSymbolTextBox.Text = ""; // Start empty instead of "No files"
                    SmartSymbolPopup.IsOpen = false; // Close any open popup
                    SmartSymbolTextBox.IsEnabled = true; // Keep textbox enabled
                    SmartSymbolGoButton.IsEnabled = false; // Disable Go button
                }
            }
            finally
            {
                isUpdatingSmartToolbar = false;
            }
        }


        /// <summary>
        /// The toolbar is visible only while at least one chart is registered.
        /// </summary>
        private void UpdateToolbarVisibility()
        {
            // Show the toolbar only while charts are registered
            SmartSymbolToolbar.Visibility = activeCharts.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Builds the chart's toolbar button, labelled "SYMBOL TIMEFRAME" plus " - COMPRESSION"
        /// when a compression other than "Original" is known. For example, "ABC", "30 MIN" and "15
        /// MIN" give "ABC 30 MIN - 15 MIN". The button keeps its chart in `Tag` and is added to the
        /// panel by `UpdateOpenChartsIndicators`.
        /// </summary>
        private void CreateChartIndicatorButton(ChartWindow chartWindow, ChartInfo chartInfo)
        {
            // Show format: "SYMBOL TIMEFRAME - COMPRESSION"
            string displayText = chartInfo.Symbol + " " + chartInfo.Timeframe;
            
            if (!string.IsNullOrEmpty(chartInfo.Compression) && chartInfo.Compression != "Original")
            {
                displayText = displayText + " - " + chartInfo.Compression;
            }
            
            var indicatorButton = new Button
            {
                Content = displayText,
                Style = (Style)FindResource("ModernSecondaryButton"),
                Height = 28,
                MinWidth = 80,
                Margin = new Thickness(2, 0, 2, 0),
                Padding = new Thickness(12, 0, 12, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Tag = chartWindow
            };

            indicatorButton.Click += ChartIndicatorButton_Click;
            chartInfo.IndicatorButton = indicatorButton;
        }

        /// <summary>
        /// Re-cleans the stored symbol, re-reads the compression from the title, and relabels the
        /// button. Unlike `CreateChartIndicatorButton`, this appends any non-empty compression
        /// text. A chart without a button is left unchanged.
        /// </summary>
        private void UpdateChartIndicatorButton(ChartWindow chartWindow, ChartInfo chartInfo)
        {
            if (chartInfo.IndicatorButton != null)
            {
                // Strip any source prefix from the symbol
                string cleanSymbol = chartInfo.Symbol;
                if (cleanSymbol.Contains(":"))
                {
                    cleanSymbol = cleanSymbol.Substring(cleanSymbol.IndexOf(":") + 1);
                }
                chartInfo.Symbol = cleanSymbol;
                
                // Get updated compression info
                string currentCompression = ExtractCompressionFromTitle(chartWindow);
                chartInfo.Compression = currentCompression;
                
                // Show format: "SYMBOL TIMEFRAME - COMPRESSION"
                string displayText = chartInfo.Symbol + " " + chartInfo.Timeframe;
                
                if (!string.IsNullOrEmpty(chartInfo.Compression))
                {
                    displayText = displayText + " - " + chartInfo.Compression;
                }
                
                chartInfo.IndicatorButton.Content = displayText;
            }
        }

        private void ChartIndicatorButton_Click(object sender, RoutedEventArgs e)
        {
            // Brings the chart forward and retargets the toolbar. Activation also raises
            // `Activated`, which calls `SetActiveChart` as well.
            if (sender is Button button && button.Tag is ChartWindow chartWindow)
            {
                // Activate and bring the chart window to front
                chartWindow.Activate();
                SetActiveChart(chartWindow);
            }
        }

        /// <summary>
        /// Rebuilds the panel from `activeCharts`. Only `Button` children are removed, so any other
        /// child elements stay, and the buttons follow the dictionary's enumeration order.
        /// </summary>
        private void UpdateOpenChartsIndicators()
        {
            // Clear existing indicator buttons
            var buttonsToRemove = OpenChartsIndicators.Children.OfType<Button>().ToList();
            foreach (var button in buttonsToRemove)
            {
                OpenChartsIndicators.Children.Remove(button);
            }

            // Add indicator buttons for each active chart
            foreach (var chart in activeCharts)
            {
                if (chart.Value.IndicatorButton != null)
                {
                    OpenChartsIndicators.Children.Add(chart.Value.IndicatorButton);
                }
            }
        }







        /// <summary>
        /// Get the file path for a specific symbol and timeframe
        /// </summary>
        private string GetSymbolFilePath(string symbol, string timeframe, string dataSource)
        {
            // Builds a CSV path in the configured folder for the timeframe, matched
            // case-insensitively. For example, "5 MIN" goes to the Web5m folder as SYMBOL.csv. Any
            // unmatched timeframe uses the WebEOD folder.
            var config = ChartDisplayConfig.LoadOrCreate();
            
            // Determine the correct data path based on timeframe
            switch (timeframe.ToLower())
            {
                case "5min":
                case "5 min":
                    return Path.Combine(config.PathWeb5m, symbol + ".csv");
                case "30min":
                case "30 min":
                    return Path.Combine(config.PathWeb30m, symbol + ".csv");
                case "eod":
                case "daily":
                    return Path.Combine(config.PathWebEOD, symbol + ".csv");
                default:
                    return Path.Combine(config.PathWebEOD, symbol + ".csv"); // Default to EOD
            }
        }
    
        /// <summary>
        /// Turns a source name into the label shown on chart buttons. Any unknown source is
        /// labelled "EOD".
        /// </summary>
        private string GetTimeframeFromSource(string selectedSource)
        {
            return selectedSource switch
            {
                "WebEOD" => "EOD",     // Daily
                "Web5m" => "5 MIN",    // 5 minutes
                "Web30m" => "30 MIN",  // 30 minutes
                _ => "EOD"              // Default fallback
            };
        }

        /// <summary>
        /// Extract compression information from chart window title
        /// </summary>
        private string ExtractCompressionFromTitle(ChartWindow chartWindow)
        {
            try
            {
                // ChartWindow title format: "Symbol (Timeframe) - Compression - Source"
                var titleParts = (chartWindow.Title ?? "").Split(new[] { " - " }, StringSplitOptions.RemoveEmptyEntries);
                
                // Look for compression in titles like "SYMBOL (TIMEFRAME) - COMPRESSION - SOURCE"
                // For EOD charts, valid titles are:
                // "RELIANCE (EOD) - 5min - WebEOD" (with compression)
                // "RELIANCE (EOD) - WebEOD" (no compression)
                if (titleParts.Length >= 3)
                {
                    var compression = titleParts[2]; // 3rd part is compression
                    
                    // Convert compression values to short form
                    if (compression.EndsWith("min", StringComparison.OrdinalIgnoreCase))
                    {
                        // Convert "5min" to "5 MIN", "15min" to "15 MIN", etc.
                        compression = compression.Replace("min", " MIN");
                    }
                    else if (compression.Equals("Daily", StringComparison.OrdinalIgnoreCase))
                    {
                        compression = "DAILY";
                    }
                    else if (compression.Equals("Weekly", StringComparison.OrdinalIgnoreCase))
                    {
                        compression = "WEEKLY";
                    }
                    else if (compression.Equals("Monthly", StringComparison.OrdinalIgnoreCase))
                    {
                        compression = "MONTHLY";
                    }
                    
                    return compression;
                }
                else
                {
                    // No compression (original data) - return empty string
                    return "";
                }
            }
            catch (Exception)
            {
                return ""; // Default to empty if can't extract compression
            }
        }

        /// <summary>
        /// Update chart compression info and refresh the indicator button
        /// </summary>
        private void UpdateChartCompressionInfo(ChartWindow chartWindow)
        {
            // Keeps a registered chart's compression text and button label in step with its title,
            // and refreshes the toolbar when that chart is the active one. Unregistered charts are
            // ignored.
            if (chartWindow == null || !activeCharts.ContainsKey(chartWindow)) return;
            
            // Extract current compression from title
            string newCompression = ExtractCompressionFromTitle(chartWindow);
            
            var chartInfo = activeCharts[chartWindow];
            
            // Update compression info
            chartInfo.Compression = newCompression;
            
            // Update the button display - this now also updates the clean symbol
            UpdateChartIndicatorButton(chartWindow, chartInfo);
            
            if (currentActiveChart == chartWindow)
            {
                UpdateSmartToolbarForActiveChart();
            }
        }

        /// <summary>
        /// Reads the volume serial number of the drive holding the process's current working
        /// directory, falling back to "C:\\" when no root can be taken from it. A failed call
        /// throws a `Win32Exception` built from the last Win32 error, which `SetLastError = true`
        /// preserves. The int serial is widened with its sign, so a serial with the top bit set is
        /// returned as a negative long.
        /// </summary>
        public static class VolumeHelper
        {
            [DllImport("kernel32.dll", EntryPoint = "GetVolumeInformation", CharSet = CharSet.Auto, SetLastError = true)]
            private static extern bool GetVolumeInformation(string lpRootPathName, StringBuilder lpVolumeNameBuffer, int nVolumeNameSize, out int lpVolumeSerialNumber, out int lpMaximumComponentLength, out int lpFileSystemFlags, StringBuilder lpFileSystemNameBuffer, int nFileSystemNameSize);

            /// <summary>
            /// Returns the serial number of the volume the application runs from
            /// </summary>
            public static long GetAuthorisationCode()
            {
                var volumeName = new StringBuilder(260);
                var fileSystemName = new StringBuilder(260);
                string root = Path.GetPathRoot(Environment.CurrentDirectory) ?? "C:\\";

                if (!GetVolumeInformation(root, volumeName, 260, out int serialNumber, out int maxComponentLength, out int fileSystemFlags, fileSystemName, 260))
                {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }

                return serialNumber;
            }
        }
    }
}
