using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using BrivaNex.Common;
using BrivaNex.Models;
using SciChart.Charting;
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Annotations;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.PaletteProviders;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Data.Model;
using Skender.Stock.Indicators;
using Brushes = System.Windows.Media.Brushes;
using File = System.IO.File;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using BrivaNex.ViewModels;
using BrivaNex.Managers;
using Path = System.IO.Path;
using Transform = System.Windows.Media.Transform;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using Timer = System.Timers.Timer;
using StackPanel = System.Windows.Controls.StackPanel;
using BrivaNex.Helpers;
using BrivaNex.StrategyManagement.Services;
using BrivaNex.StrategyManagement.Models;
using BrivaNex.Controls;
using BrivaNex.Backtest;
using BrivaNex.Services;
using BrivaNex.Services.WebDataProvider;
using SymbolDataManager = BrivaNex.StrategyManagement.Services.SymbolDataManager;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;
using MessageBoxImage = System.Windows.MessageBoxImage;
using DateTime = System.DateTime;
using BrivaNex.Charts;

namespace BrivaNex

{
	/// <summary>
	/// ChartWindow - Core WPF window class for SciChart integration
	/// 
	/// This partial class contains the core fields, properties, and methods for
	/// chart window initialization, data loading, and chart display.
	/// </summary>
	public partial class ChartWindow : Window
	{
		#region Private Fields
		
		private List<SciChartSurface> subCharts = new List<SciChartSurface>();
		private List<GridSplitter> splitters = new List<GridSplitter>();
		private List<XyDataSeries<DateTime, double>> chartSpecificIndicators = new List<XyDataSeries<DateTime, double>>();
		private List<string> chartSpecificIndicatorNames = new List<string>();
		private List<IndicatorFinalObject> activeOverlays = new List<IndicatorFinalObject>();
		public List<OverlayData> appliedOverlays { get; private set; } = new List<OverlayData>();
		private List<SubchartInfo> subchartList = new List<SubchartInfo>();
		private string selectedTheme = "ExpressionDark"; // Default theme for backwards compatibility
		
		// Simple backtest state management
		private List<BrivaNex.Backtest.Trade> _tradeList = new List<BrivaNex.Backtest.Trade>();

		#endregion

		#region Block AddTrendlineAutoMode

		public void AddTrendline()
		{
			Debug.WriteLine("[AddTrendline] Starting trendline creation...");

			// Ensure sciChart has essential properties initialized
			if (sciChart == null)
			{
				MessageBox.Show("Chart surface not initialized!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}

			if (sciChart.Annotations == null)
			{
				MessageBox.Show("Annotations collection is null!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}

			if (sciChart.XAxis == null)
			{
				MessageBox.Show("X-Axis is not initialized!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}

			if (sciChart.YAxes.Count == 0)
			{
				MessageBox.Show("No Y-Axes found!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}

			// Ensure Y-Axis has a valid range
			var yAxis = sciChart.YAxes[0]; // Get the primary Y-Axis
			if (yAxis.VisibleRange == null)
			{
				MessageBox.Show("Y-Axis VisibleRange is not initialized!", "Warning", MessageBoxButton.OK,
					MessageBoxImage.Warning);
				// The fallback range is written into the axis itself and stays there after the
				// trendline is added.
				yAxis.VisibleRange = new DoubleRange(1000, 2000); // Default Y-Axis range
			}

			// Ensure X-Axis has a valid range
			if (sciChart.XAxis.VisibleRange == null)
			{
				// The fallback covers the five days up to the local current time.
				sciChart.XAxis.VisibleRange = new DateRange(DateTime.Now.AddDays(-5), DateTime.Now);
			}

			// Debug: Print axis ranges
			var xAxisRange = sciChart.XAxis.VisibleRange as DateRange;
			var yAxisRange = yAxis.VisibleRange as DoubleRange;

			// A visible range of any other type makes the cast null, and no line is added.
			if (xAxisRange == null || yAxisRange == null)
			{
				MessageBox.Show("Visible range is still null after initialization!", "Error", MessageBoxButton.OK,
					MessageBoxImage.Error);
				return;
			}

			Debug.WriteLine($"[AddTrendline] X-Axis Range: {xAxisRange.Min} to {xAxisRange.Max}");
			Debug.WriteLine($"[AddTrendline] Y-Axis Range: {yAxisRange.Min} to {yAxisRange.Max}");

			// Convert Axis Range to Double for Calculations
			double xAxisMinAsDouble = xAxisRange.Min.ToOADate();
			double xAxisMaxAsDouble = xAxisRange.Max.ToOADate();
			double yAxisMinAsDouble = Convert.ToDouble(yAxisRange.Min);
			double yAxisLength = Convert.ToDouble(yAxisRange.Max) - yAxisMinAsDouble;
			double yAxisMidpoint = yAxisMinAsDouble + yAxisLength / 2;

			// Define the Trendline Position Using Midpoint as Center
			double y1 = yAxisMidpoint - (yAxisLength * 0.125); // Half of 25% below midpoint
			double y2 = yAxisMidpoint + (yAxisLength * 0.125); // Half of 25% above midpoint

			// Create the Trendline (Use DateTime for X-Axis, Double for Y-Axis)
			var newTrendline = new LineAnnotation()
			{
				X1 = DateTime.FromOADate(xAxisMinAsDouble + (xAxisMaxAsDouble - xAxisMinAsDouble) * 0.2), // 20% of X range
				X2 = DateTime.FromOADate(xAxisMinAsDouble + (xAxisMaxAsDouble - xAxisMinAsDouble) * 0.8), // 80% of X range
				Y1 = y1, // Horizontally centered at midpoint
				Y2 = y2, // Keeps the same offsets for better visibility
				StrokeThickness = 2,
				Stroke = Brushes.Red,
				IsEditable = true,
				AnnotationCanvas = AnnotationCanvas.AboveChart
			};

			// Add to the Chart
			sciChart.Annotations.Add(newTrendline);

			// Debug: Print axis ranges and trendline coordinates
			MessageBox.Show(
				$"Trendline added!\n" +
				$"X1: {newTrendline.X1}, X2: {newTrendline.X2}\n" +
				$"Y1: {newTrendline.Y1}, Y2: {newTrendline.Y2}",
				"Debug", MessageBoxButton.OK, MessageBoxImage.Information);

			// Force UI Refresh
			sciChart.InvalidateElement();
		}

		/// <summary>
		/// Test method to check actual SciChart properties available on FastMountainRenderableSeries
		/// </summary>
		public void TestSciChartProperties()
		{
			var testSeries = new FastMountainRenderableSeries();
			var properties = testSeries.GetType().GetProperties().Select(p => p.Name).OrderBy(name => name).ToList();
			var fillProperties = properties.Where(p => p.Contains("Fill") || p.Contains("Area") || p.Contains("Background") || p.Contains("Brush")).ToList();

			string message = "All Properties:\n" + string.Join(", ", properties) + "\n\nPossible Fill Properties:\n" + string.Join(", ", fillProperties);
			MessageBox.Show(message, "SciChart Properties Test");
		}

		#endregion


		#region Private Methods

		private List<IRenderableSeries> CreateZoneColumns(List<DateTime> xValues, List<double> yValues,
			List<IndicatorZone> zones, SciChartSurface sciChart, string yAxisId)
		{
			var renderableSeriesCollection = new List<IRenderableSeries>();
			// Zone boundaries: the first zone covers [-1, -0.75], the last zone covers [0.75, 1].
			double[] referenceValues = new double[]
				{ -1.00, -0.75, -0.50, -0.25, 0.00, 0.25, 0.50, 0.75, 1.00 };
			var columnSeries = new OhlcDataSeries<DateTime, double>()
			{
				SeriesName = "Zone Columns"
			};
			// Iteration stops at the shorter list, so surplus x or y values are ignored.
			for (int i = 0; i < xValues.Count && i < yValues.Count; i++)
			{
				double currentValue = yValues[i];
				// Values at or below -0.75 always fall into the lowest zone [-1, -0.75].
				if (Math.Abs(currentValue - (-1.0)) < 0.0000001 || currentValue <= -0.75)
				{
					// Open equals low and close equals high, so every column is an up candle whose
					// body fills the whole zone, such as -1 to -0.75 here.
					columnSeries.Append(xValues[i], -1.0, -0.75, -1.0, -0.75);
					continue;
				}
				// Determine which zone this value belongs to
				int zoneIndex = -1;
				for (int j = 0; j < referenceValues.Length - 1; j++)
				{
					// The small tolerance puts a value lying exactly on a boundary into the lower
					// zone. For example, 0.25 matches j = 4 and becomes [0.00, 0.25], and 1.0
					// becomes [0.75, 1.00].
					if (currentValue >= referenceValues[j] - 0.0000001 &&
					    currentValue < referenceValues[j + 1] + 0.0000001)
					{
						zoneIndex = j;
						break;
					}
				}
				// A value above 1.0000001 or NaN matches no band, and every comparison below is
				// false for it, so it lands in zone 7.
				if (zoneIndex == -1)
				{
					// Fallback: clamp to valid array bounds
					if (currentValue < -0.75) zoneIndex = 0; // Corresponds to -1.00, -0.75 range
					else if (currentValue < -0.50) zoneIndex = 1;
					else if (currentValue < -0.25) zoneIndex = 2;
					else if (currentValue < 0.00) zoneIndex = 3;
					else if (currentValue < 0.25) zoneIndex = 4;
					else if (currentValue < 0.50) zoneIndex = 5;
					else if (currentValue < 0.75) zoneIndex = 6;
					else zoneIndex = 7; // Covers 0.75 to 1.00
				}
				// zoneIndex is at most 7, so zoneIndex + 1 never goes past the last of the nine
				// boundaries.
				double zoneMin = referenceValues[zoneIndex];
				double zoneMax = referenceValues[zoneIndex + 1];
				columnSeries.Append(xValues[i], zoneMin, zoneMax, zoneMin, zoneMax);
			}
			var columnRenderable = new FastCandlestickRenderableSeries
			{
				DataSeries = columnSeries,
				YAxisId = yAxisId,
				FillUp = new SolidColorBrush(Colors.Blue), // Default, will be overridden by ZonePaletteProvider
				FillDown = new SolidColorBrush(Colors.Blue), // Same as FillUp to ensure no transparency
				StrokeUp = Colors.Blue,
				StrokeDown = Colors.Blue,
				StrokeThickness = 1,
				DataPointWidth = 1.0, // Full bar width
				// Apply zone palette provider to color the candlesticks based on zone ranges
				PaletteProvider = new ZonePaletteProvider()
			};
			// Add the renderable series to the collection
			renderableSeriesCollection.Add(columnRenderable);
			return renderableSeriesCollection;
		}

		private void ResetAll_Click(object sender, RoutedEventArgs e)
		{
			var result = MessageBox.Show(
				"This will remove all indicators, overlays, strategies, and drawing tools from the chart. Continue?",
				"Reset All",
				MessageBoxButton.YesNo,
				MessageBoxImage.Warning);
			
			// Closing the dialog or choosing No both leave the chart untouched.
			if (result != MessageBoxResult.Yes)
			{
				return;
			}
			
			try
			{
				DebugLogger.Log($"ChartWindow ResetAll called for {CurrentSymbol}");
				
				// Remove all indicators using UniqueKeys (the system's native approach)
				if (BrivaNex.Models.ChartElementManager.Instance != null)
				{
					var allIndicators = BrivaNex.Models.ChartElementManager.Instance.GetIndicatorsForChart(this);
					if (allIndicators != null && allIndicators.Count > 0)
					{
						DebugLogger.Log($"Found {allIndicators.Count} indicators to remove");
						
						// Create a copy of the indicators list to avoid collection modification issues
						var indicatorsCopy = allIndicators.ToList();
						
						// Create ChartElementViewModel collection for the deletion method
						var chartElements = new System.Collections.ObjectModel.ObservableCollection<ChartElementViewModel>();
						foreach (var ind in indicatorsCopy)
						{
							chartElements.Add(new ChartElementViewModel
							{
								Name = ind.Name,
								UniqueKey = ind.UniqueKey
							});
						}
						
						// Remove each indicator using the system's deletion method
						for (int i = indicatorsCopy.Count - 1; i >= 0; i--)
						{
							var indicator = indicatorsCopy[i];
							DebugLogger.Log($"Removing indicator: {indicator.Name} (UniqueKey: {indicator.UniqueKey})");
							
							// Use the existing DeleteIndicatorInvisibly method with the correct parameters
							ChartElementsPanel.DeleteIndicatorInvisibly(indicator.UniqueKey, this, chartElements);
							
							// Also remove from the chartElements collection
							var elementToRemove = chartElements.FirstOrDefault(x => x.UniqueKey == indicator.UniqueKey);
							if (elementToRemove != null)
							{
								chartElements.Remove(elementToRemove);
							}
						}
					}
					else
					{
						DebugLogger.Log($"No indicators found to remove for {CurrentSymbol}");
					}
				}
				
				// Remove all overlays using the system's native approach
				if (appliedOverlays != null)
				{
					// The overlays are copied first because each deletion may remove entries from
					// appliedOverlays while the loop runs.
					var overlaysToRemove = appliedOverlays.ToList();
					DebugLogger.Log($"Removing {overlaysToRemove.Count} overlays from {CurrentSymbol}");
					
					foreach (var overlay in overlaysToRemove)
					{
						// Use the existing DeleteOverlayByIdInvisibly method (handles both backtest overlays and regular overlays)
						ChartElementsPanel.DeleteOverlayByIdInvisibly(overlay.Id.ToString("N"), this);
					}
				}
				
				// Remove all drawings (trendlines, zones, annotations)
				ClearAllAnnotations();
				
				// Remove any remaining backtest overlays (TradeSignals)
				if (_backtestResult != null)
				{
					DebugLogger.Log($"Clearing backtest result for {CurrentSymbol}");
					_backtestResult = null;
					_strategyName = null;
					
					// Remove TradeSignals overlay if it exists
					var tradeSignalsOverlay = appliedOverlays?.FirstOrDefault(o => o.OverlayName == "TradeSignals");
					if (tradeSignalsOverlay != null)
					{
						ChartElementsPanel.DeleteOverlayInvisibly("TradeSignals", this);
					}
				}
				
				DebugLogger.Log($"Performing comprehensive refresh after ResetAll for {CurrentSymbol}");
				
				// Refresh all chart elements
				RefreshIndicators();
				RefreshOverlays();
				
				DebugLogger.Log($"ResetAll completed for {CurrentSymbol}");
				MessageBox.Show("Chart reset successfully.", "Reset Complete", MessageBoxButton.OK, MessageBoxImage.Information);
			}
			catch (Exception ex)
			{
				// An exception part-way through leaves whatever was already removed gone, and no
				// rollback takes place.
				DebugLogger.Log($"Error in ResetAll for {CurrentSymbol}: {ex.Message}");
				MessageBox.Show($"Error resetting chart: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}
		
		/// <summary>
		/// Gets or sets whether this chart should automatically theme itself with SciChart's `ExpressionDark` theme.
		/// If true, it overrides the app-wide chart theme and uses `ExpressionDark`. If false, it uses the app-wide chart theme.
		/// </summary>
		public bool UseSciChartTheme { get; set; } = false; // Default to app-wide chart theme

		/// <summary>
		/// Gets the most recently created chart window instance, if any.
		/// </summary>
		public static ChartWindow ActiveInstance { get; private set; }

		/// <summary>
		/// Simplifies series names for tooltips by removing trailing numeric suffixes and
		/// separating camel-case words with spaces.
		/// Transforms: "MovingAverage_20" -> "Moving Average", "RsiLine_1_2" -> "Rsi Line"
		/// </summary>
		/// <param name="fullName">Full series name with special characters and identifiers</param>
		/// <returns>Simplified name for display</returns>
		private static string SimplifySeriesNameForTooltip(string fullName)
		{
			if (string.IsNullOrEmpty(fullName))
				return fullName;

			// Remove trailing numbers and numeric groups (e.g. "_20" or "_1_2")
			string workingName = System.Text.RegularExpressions.Regex.Replace(fullName, @"\d+(_\d+)*$", "");
			workingName = workingName.TrimEnd('_');

			// If the result is empty, return the original name
			if (string.IsNullOrEmpty(workingName))
				return fullName;

			// Insert spaces between camel-case words
			return System.Text.RegularExpressions.Regex.Replace(workingName, @"(?<!^)(?=[A-Z][a-z])|(?<=[a-z])(?=[A-Z])", " ");
		}


		/// <summary>
		/// Returns the ChartRefreshManager associated with this chart window.
		/// </summary>
		public ChartRefreshManager ChartRefreshManager => chartRefreshManager;
		
		/// <summary>
		/// Returns the ChartLayoutManager associated with this chart window.
		/// </summary>
		public ChartLayoutManager LayoutManager => layoutManager;

		/// <summary>
		/// Gets or sets the native data resolution loaded from source.
		/// </summary>
		public BrivaNex.Models.DataResolution NativeResolution { get; set; } = BrivaNex.Models.DataResolution.Daily;

		/// <summary>
		/// Gets the current symbol (e.g., "SPY", "AAPL").
		/// </summary>
		public string CurrentSymbol { get; private set; }
		
		/// <summary>
		/// Gets the current data source (e.g., "LocalCache", "Web5m", "Web30m").
		/// </summary>
		public string CurrentSource { get; private set; }

		/// <summary>
		/// Gets the BarDataList (for external access to Bars property).
		/// </summary>
		public List<MarketData> Bars => activeDataList;

		/// <summary>
		/// Gets whether chart data has compression applied.
		/// </summary>
		public bool IsCompressionApplied => isUsingCompressedData;

		/// <summary>
		/// Gets the compression interval if compression is applied.
		/// </summary>
		public int CompressionInterval => compressionInterval;

		/// <summary>
		/// Gets the original loading method used when the chart was first opened.
		/// </summary>
		public LoadingMethod OriginalLoadingMethod => originalLoadingMethod;

		/// <summary>
		/// Gets the original bar count used when the chart was first opened.
		/// </summary>
		public int OriginalBarCount => originalBarCount;

		/// <summary>
		/// Gets the original start date used when the chart was first opened.
		/// </summary>
		public DateTime? OriginalStartDate => originalStartDate;

		/// <summary>
		/// Gets the original end date used when the chart was first opened.
		/// </summary>
		public DateTime? OriginalEndDate => originalEndDate;

		/// <summary>
		/// Gets a read-only list of currently applied indicator names.
		/// </summary>
		public IReadOnlyList<string> AppliedIndicators =>
			ChartElementManager.Instance.GetIndicatorsForChart(this).Select(ind => ind.Name).ToList();

		/// <summary>
		/// Unique identifier for the chart.
		/// </summary>
		public string ChartId => _chartId.ToString();

		/// <summary>
		/// Sets the data source file path for the chart.
		/// </summary>
		public void SetDataSource(string filePath)
		{
			this.ChartRefreshManager.DataFilePath = filePath;
		}

		public static ChartWindow ActiveChart 
		{ 
			get; 
			private set; 
		}
		
		public static ChartWindow LastClickedChart { get; private set; }

		private int numBars = 75;  // Default to ensure enough bars
		public List<MarketData> marketDataList { get; private set; } = new List<MarketData>();
		private double rightMarginPercentage = 0.2; // 20% space on the right for transparency

		public string ChartType { get; set; } = "Candlestick"; // Default, keeps "Candlestick"

		private Guid _chartId = Guid.NewGuid();

		/// <summary>
		/// Gets the name of the chart theme applied to this window.
		/// </summary>
		public string CurrentChartThemeName { get; private set; } = "Light Mode";

		private int _lastSnappedIndex = -1;

		/// <summary>
		/// Creates a chart window for the given data file using the given chart settings.
		/// </summary>
		/// <param name="selectedFile">Path of the data file to display.</param>
		/// <param name="settings">Chart settings used when no chart theme is active.</param>
		/// <param name="deferDataLoading">If true, the chart data is not loaded immediately.</param>
		public ChartWindow(string selectedFile, ChartSettings settings, bool deferDataLoading = false)
		{
			// InitializeComponent must run first because the named XAML elements used below are
			// null until it does.
			InitializeComponent();

			if (chartHeaderOverlay != null)
			{
				chartHeaderOverlay.ParentChartWindow = this;
			}

			ActiveInstance = this;

			chartRefreshManager = new ChartRefreshManager(sciChart, loadingIndicator, false);
			// The handlers are attached before any data load starts, so events raised during that
			// load reach this window.
			chartRefreshManager.ChartReadyForDataLoad += OnChartReadyForDataLoad;
			chartRefreshManager.NewBarsReceived += OnNewBarsReceived;

			layoutManager = new ChartLayoutManager(ChartGrid, ChartSplitter, sciChart, subCharts);
			_drawingToolsManager = new BrivaNex.Charts.DrawingToolsManager(sciChart);
			InitializeCustomCrosshair();

			ShowInTaskbar = false;
			Owner = Application.Current.MainWindow;
			BrivaNex.Services.WindowExtensions.AttachOwnerActivationFix(this);
			ActiveChart = this;

			// FilePath is set after chartRefreshManager exists so the setter can pass the path on.
			// Title generation below reads the same field.
			FilePath = selectedFile;

			// Context menu with access to the chart settings
			contextMenu = new ContextMenu();
			var chartSettingsItem = new MenuItem { Header = "Chart Settings" };
			chartSettingsItem.Click += OpenChartSettings;
			contextMenu.Items.Add(chartSettingsItem);

			chartSettings = settings.Clone();

			// Use the active chart theme if one is set
			try
			{
				// An active chart theme replaces the settings passed in. The theme name is still
				// recorded when its settings fail to load, and any exception keeps the passed
				// settings.
				string activeThemeName = ThemeManager.GetActiveTheme(ThemeScope.Chart);
				if (!string.IsNullOrWhiteSpace(activeThemeName))
				{
					ChartSettings themeSettings = SettingsManager.LoadTheme(activeThemeName);
					if (themeSettings != null)
					{
						chartSettings = themeSettings.Clone();
					}
					CurrentChartThemeName = activeThemeName;
				}
			}
			catch
			{
			}

			try
			{
				ThemeManager.Instance.ThemeChanged += ChartWindow_OnThemeChanged;
				// The handler is removed on close because ThemeManager.Instance outlives the
				// window. Its event would otherwise keep the closed window reachable.
				Closed += (s, e) =>
				{
					ThemeManager.Instance.ThemeChanged -= ChartWindow_OnThemeChanged;
				};
			}
			catch
			{
			}

			// Indicator area is hidden until indicators are added
			IndicatorRow.Height = new GridLength(0);
			ChartSplitter.Visibility = Visibility.Collapsed;

			string fileName = Path.GetFileNameWithoutExtension(filePath);
			Title = GenerateUnifiedChartTitle(fileName);

			RegisterWithChartManager();
			BrivaNex.Charts.ChartManager.Instance.RegisterChartWindow(_chartId, this);

			_eventAggregator = ServiceLocator.GetService<BrivaNex.Services.IEventAggregator>();
			SubscribeToEvents();

			// With deferred loading, no data is read here.
			if (!deferDataLoading)
			{
				LoadChartData();
			}

			Width = 800;
			Height = 600;

			StateChanged += ChartWindow_StateChanged;
			// The hook is added on SourceInitialized because the window's HwndSource does not
			// exist before then.
			SourceInitialized += (s, e) => SetMaximizedBounds();
			Closed += (s, e) =>
			{
				if (ActiveChart == this)
				{
					ActiveChart = null;
				}
				if (LastClickedChart == this)
				{
					LastClickedChart = null;
				}
				if (this.ChartRefreshManager != null && !string.IsNullOrEmpty(this.ChartRefreshManager.DataFilePath))
				{
					FileMonitorManager.Instance.UnregisterChartForFile(this.ChartRefreshManager, this.ChartRefreshManager.DataFilePath);
				}
				BrivaNex.Charts.ChartManager.Instance.MarkChartClosed(_chartId);
			};
		}

		/// <summary>
		/// Hooks the window procedure so that maximizing keeps the window inside the main window's chart area.
		/// </summary>
		private void SetMaximizedBounds()
		{
			var source = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
			if (source != null)
			{
				source.AddHook(WndProc);
			}
		}

		private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			const int WM_GETMINMAXINFO = 0x0024;

			// WM_GETMINMAXINFO asks for the maximized position and size, and the handling below
			// confines a maximized chart to the main window's area below its menus.
			if (msg == WM_GETMINMAXINFO)
			{
				if (Owner is MainWindow mainWindow)
				{
					// Top of the area below the main window's menus and toolbars
					double topOffset = 80;
					if (mainWindow.MdiContainer != null)
					{
						// The container's top-left corner is converted into main-window
						// coordinates to find where the chart area begins.
						topOffset = mainWindow.MdiContainer.TransformToAncestor(mainWindow).Transform(new Point(0, 0)).Y;
					}

					// PointToScreen returns device pixels, which is the unit the MINMAXINFO fields
					// expect.
					Point topLeft = mainWindow.PointToScreen(new Point(0, topOffset));
					Point bottomRight = mainWindow.PointToScreen(new Point(mainWindow.ActualWidth, mainWindow.ActualHeight));

					// The structure is copied out of lParam, and it must be written back or the
					// changes are lost.
					var minMaxInfo = (MINMAXINFO)Marshal.PtrToStructure(lParam, typeof(MINMAXINFO));
					minMaxInfo.ptMaxPosition.x = (int)topLeft.X;
					minMaxInfo.ptMaxPosition.y = (int)topLeft.Y;
					minMaxInfo.ptMaxSize.x = (int)(bottomRight.X - topLeft.X);
					minMaxInfo.ptMaxSize.y = (int)(bottomRight.Y - topLeft.Y);
					Marshal.StructureToPtr(minMaxInfo, lParam, true);

					// The message is marked handled only when the owner is MainWindow. Otherwise,
					// default maximizing applies.
					handled = true;
				}
			}

			return IntPtr.Zero;
		}

		/// <summary>
		/// Gets or sets the data file path and passes it on to the ChartRefreshManager.
		/// </summary>
		public string FilePath
		{
			get => filePath;
			set
			{
				filePath = value;
				// The null check covers assignments made before chartRefreshManager is created.
				// The path is then stored only locally.
				if (chartRefreshManager != null)
				{
					chartRefreshManager.DataFilePath = filePath;
				}
			}
		}

		/// <summary>
		/// Compresses market data by time: -1 = Daily, -2 = Weekly, -3 = Monthly, values above 0 = minutes.
		/// Returns the original data if compression is not possible.
		/// </summary>
		private List<MarketData> CompressMarketData(List<MarketData> data, int compressionInterval)
		{
			try
			{
				if (data == null || data.Count == 0)
				{
					return data;
				}

				var compressor = new DataCompressor();
				// .Date drops the time of day, so a range from 2:30 PM to 10:15 AM two days later
				// becomes two whole calendar dates.
				DateTime startDate = data.Min(d => d.DateTime).Date;
				DateTime endDate = data.Max(d => d.DateTime).Date;
				string startTime = ChartDisplayConfig.StartTime;
				string lastTime = ChartDisplayConfig.LastTime;

				List<MarketData> compressed;
				switch (compressionInterval)
				{
					case Compression.Daily:
						compressed = compressor.CompressToDaily(data, startDate, endDate);
						break;
					case Compression.Weekly:
						compressed = compressor.CompressToWeekly(data, startDate, endDate);
						break;
					case Compression.Monthly:
						compressed = compressor.CompressToMonthly(data, startDate, endDate);
						break;
					default:
						compressed = compressor.CompressData(data, startDate, endDate, startTime, lastTime, compressionInterval);
						break;
				}

				// A null result or any exception returns the input list unchanged, so callers
				// cannot tell whether compression took place.
				return compressed ?? data;
			}
			catch (Exception)
			{
				return data;
			}
		}

		/// <summary>
		/// Sets the static indicator manager that will be used by all ChartWindow instances.
		/// This method should be called from MainWindow after instantiating the indicator manager.
		/// </summary>
		/// <param name="indicatorManager">An instance of IndicatorNewManager that holds the applied indicators.</param>
		public static void InitializeIndicatorManager(BrivaNex.ViewModels.IndicatorNewManager indicatorManager)
		{
			_staticIndicatorNewManager = indicatorManager;
		}

		protected override void OnActivated(EventArgs e)
		{
			base.OnActivated(e);
			ActiveChart = this;
		}

		private void ChartWindow_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			ActiveChart = this;
			LastClickedChart = this;
		}


		/// <summary>
		/// Handles incoming data bars from the NewBarsReceived event of ChartRefreshManager.
		/// </summary>
		private void OnNewBarsReceived(object sender, List<MarketData> newBars)
		{
			try
			{
				// MULTIPLE OPENINGS OF SAME SYMBOL:
				// Feed new bars to SymbolDataManager first (central source of truth)
				FeedBarsToSymbolDataManager(newBars);
				
				// Update local marketDataList and activeDataList (Source of Truth), re-apply strategies,
				// and refresh the chart once
				ProcessLiveDataUpdate(newBars);
				SyncPersistentWebCache(newBars);

				// Alerts armed on this chart are evaluated on its bars as the chartless poller does
				_ = BrivaNex.AlgoSetup.SignalMonitorManager.Instance.OnChartBarsAsync(ChartId, activeDataList);
			}
			catch (Exception ex)
			{
				// Any failure in the feed, merge or cache sync falls back to a plain refresh of
				// whatever data is already loaded.
				chartRefreshManager.RefreshChart();
			}
		}

		private void SyncPersistentWebCache(List<MarketData> newBars)
		{
			// Only the Web5m and Web30m sources are merged into the persistent cache, matched
			// without regard to case. Empty input or a missing symbol does nothing.
			if (newBars == null || newBars.Count == 0 || string.IsNullOrEmpty(CurrentSymbol))
			{
				return;
			}

			try
			{
				if (string.Equals(CurrentSource, "Web5m", StringComparison.OrdinalIgnoreCase))
				{
					SymbolSelectorWindow.MergeWeb5mBars(CurrentSymbol, Web5mDataConverter.ToStockDataInfo(newBars));
				}
				else if (string.Equals(CurrentSource, "Web30m", StringComparison.OrdinalIgnoreCase))
				{
					SymbolSelectorWindow.MergeWeb30mBars(CurrentSymbol, Web5mDataConverter.ToStockDataInfo(newBars));
				}
			}
			catch (Exception ex)
			{
				DebugLogger.Log($"[Web Cache Sync] Failed for {CurrentSymbol}: {ex.Message}");
			}
		}

		/// <summary>
		/// Feeds new market data bars to the SymbolDataManager (central data source).
		/// This ensures that when MULTIPLE OPENINGS OF SAME SYMBOL occurs, all consumers
		/// receive data from a single source of truth, preventing stale local copies.
		/// </summary>
		private void FeedBarsToSymbolDataManager(List<MarketData> newBars)
		{
			try
			{
				if (newBars == null || newBars.Count == 0 || string.IsNullOrEmpty(CurrentSymbol))
				{
					return;
				}

				// Feed native/base data to SymbolDataManager
				foreach (var bar in newBars)
				{
					// Timeframe 0 marks the native resolution. Compressed bars are stored under
					// their minute interval instead.
					SymbolDataManager.Instance.AddMarketData(
						CurrentSymbol,
						compressionMinutes: 0, // 0 indicates base/native timeframe
						bar
					);
				}

				// If chart displays compressed data, also feed compressed version if available
				if (isUsingCompressedData && compressionInterval > 0)
				{
					// Only minute intervals above zero are fed here. Daily, weekly and monthly
					// charts send only the native bars to SymbolDataManager. The compression sees
					// just this batch, so its date range comes from these bars alone.
					var compressedBars = CompressMarketData(newBars, compressionInterval);
					foreach (var bar in compressedBars)
					{
						SymbolDataManager.Instance.AddMarketData(
							CurrentSymbol,
							compressionMinutes: compressionInterval,
							bar
						);
					}
				}

				DebugLogger.Log($"[MULTI-OPEN SYNC] Fed {newBars.Count} bars for {CurrentSymbol} to SymbolDataManager");
			}
			catch (Exception ex)
			{
				DebugLogger.Log($"[MULTI-OPEN SYNC ERROR] Failed to feed bars for {CurrentSymbol}: {ex.Message}");
			}
		}

		/// <summary>
		/// Processes incoming live data updates by updating the appropriate data source
		/// and triggering a refresh of strategies and the chart.
		/// This unified method ensures consistent behavior between refresh button and auto-refresh.
		/// </summary>
		/// <param name="newBars">New bars from broker or other data source</param>
		private void ProcessLiveDataUpdate(List<MarketData> newBars)
		{
			//  Updating activeDataList (Source of Truth)

			// Handle null or empty input
			if (newBars == null || newBars.Count == 0)
			{
				DebugLogger.Log($"[ProcessLiveDataUpdate] {CurrentSymbol}: Received null or empty bar list. No update performed.");
				return;
			}
			
			// Step 1: Update raw data (marketDataList) with new bars
			UpdateRawDataWithNewBars(newBars);

			// Step 2: Determine which data source to use for display
			if (isUsingCompressedData && (compressionInterval > 0 || compressionInterval == Compression.Daily || compressionInterval == Compression.Weekly || compressionInterval == Compression.Monthly))
			{
				// Time-based compression: -1=Daily, -2=Weekly, -3=Monthly, >0=minutes
				// For compressed data, recompress the updated marketDataList
				try 
				{
					DebugLogger.Log($"[ProcessLiveDataUpdate] {CurrentSymbol}: Recompressing with interval {compressionInterval}");
					// The whole raw history is recompressed, not just the new bars. A period that
					// was partly filled before the update is rebuilt with the bars that have since
					// arrived.
					compressedDataList = CompressMarketData(marketDataList, compressionInterval);
					activeDataList = compressedDataList;
					DebugLogger.Log($"[ProcessLiveDataUpdate] {CurrentSymbol}: Using compressed data by TIME ({compressedDataList.Count} bars from {marketDataList.Count} raw bars)");
				}
				catch (Exception ex) 
				{
					DebugLogger.Log($"[ProcessLiveDataUpdate] {CurrentSymbol}: Failed to recompress data: {ex.Message}. Using raw data.");
					activeDataList = marketDataList;
				}
			}
			else 
			{
				// Use raw data directly
				activeDataList = marketDataList;
			}
			
			// Re-apply strategies with the new data using light refresh
			// RecalculateStrategySignalsOnly method is defined in another partial class file
			if (HasAppliedStrategy())
			{
				RecalculateStrategySignalsOnly();
			}
			
			// Use isRealTimeUpdate flag to alert chart drawing methods this is a live data update
			isRealTimeUpdate = true;
			RefreshChartForLiveUpdate();
			isRealTimeUpdate = false;
		}

		/// <summary>
		/// Updates the raw data (marketDataList) with new bars from real-time feed.
		/// </summary>
		private void UpdateRawDataWithNewBars(List<MarketData> newBars)
		{
			if (marketDataList == null)
			{
				marketDataList = new List<MarketData>();
			}
			
			if (activeDataList == null)
			{
				activeDataList = new List<MarketData>();
			}

			// Update raw data first (marketDataList) - the source of all data
			foreach (var newBar in newBars)
			{
				// Check if this bar already exists in raw data
				var existingBar = marketDataList.FirstOrDefault(b => b.DateTime == newBar.DateTime);
				
				if (existingBar != null)
				{
					// Update existing bar (likely the current day or current bar)
					existingBar.Open = newBar.Open;
					existingBar.High = newBar.High;
					existingBar.Low = newBar.Low;
					existingBar.Close = newBar.Close;
					existingBar.Volume = newBar.Volume;
				}
				else
				{
					// Add new bar if it doesn't exist
					marketDataList.Add(newBar);
					DebugLogger.Log($"[Added New Raw Bar] {newBar.DateTime}: O={newBar.Open:F2} H={newBar.High:F2} L={newBar.Low:F2} C={newBar.Close:F2}");
				}
			}
			
			// Re-sort raw data by date to ensure proper ordering
			marketDataList = marketDataList.OrderBy(bar => bar.DateTime).ToList();
		}

		#endregion
	}
}
