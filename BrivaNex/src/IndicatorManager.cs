/*
 * Turns an indicator or overlay name plus user inputs into chart-ready XY series. Each request
 * looks up the definition, checks that every declared parameter is present, and parses numeric
 * ones. It then takes market data from the given chart or the active chart (for indicators,
 * TemporaryMarketData first) and extracts the needed OHLC columns. Calculation is dispatched to
 * IndicatorCalculator through the TradeSignals special case, the library path or a custom path.
 * Indicator requests also record their result in LastConvertedSeriesDict and, unless refreshing,
 * register a copied IndicatorFinalObject with ChartElementManager. Failures show a message box and
 * return an empty dictionary, and a separate name-keyed list keeps stored indicators.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using BrivaNex.ViewModels;
using BrivaNex.Models;
using System.Windows;
using SciChart.Charting.Model.DataSeries;
using System.Xaml;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.RenderableSeries;
using System.Windows.Controls;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Model.ChartData;
using System.ComponentModel;


namespace BrivaNex
{
    public static class IndicatorManager
    {
        // ? Stores indicators and their data
        public class StoredIndicator
        {
            public string Name { get; set; }
            public Dictionary<string, XyDataSeries<DateTime, double>> DataSeries { get; set; }
            public Dictionary<string, object> Parameters { get; set; }
        }

        /// <summary>
        /// Names are unique here because StoreIndicator refuses duplicates.
        /// </summary>
        private static List<StoredIndicator> storedIndicators = new List<StoredIndicator>();
        private static List<string> availableIndicators = new List<string>();

        public static ObservableCollection<string> AvailableIndicators { get; private set; } = new ObservableCollection<string>();

        /// <summary>
        /// When non-null it overrides chart data in RequestNewIndicator_latest (not in
        /// RequestNewOverlay). It stays in effect until it is set back to null.
        /// </summary>
        public static List<MarketData> TemporaryMarketData { get; set; } = null;

        private static IndicatorNewManager _globalIndicatorNewManager;

        /// <summary>
        /// Overwritten by each successful indicator request. Overlay requests do not touch it.
        /// </summary>
        public static Dictionary<string, XyDataSeries<DateTime, double>> LastConvertedSeriesDict { get; set; }

        public static void Initialize(IndicatorNewManager indicatorNewManager)
        {
            _globalIndicatorNewManager = indicatorNewManager;
            
            // Load external plugin indicators dynamically
            IndicatorPluginLoader.LoadPlugins();
        }


        public static (List<(DateTime Time, double Tenkan, double Kijun, double Chikou, double SenkouA, double SenkouB)> IchimokuData, XyyDataSeries<DateTime, double> CloudSeries) RequestIchimoku(
        List<DateTime> timestamps,
        List<double> highs,
        List<double> lows,
        List<double> closes,
        int tenkanPeriod = 9,
        int kijunPeriod = 26,
        int senkouBPeriod = 52)
        {
            // Passes the periods through unchanged. The defaults are 9, 26 and 52.
            return IndicatorCalculator.CalculateShiftedClose(timestamps, highs, lows, closes, tenkanPeriod, kijunPeriod, senkouBPeriod);
        }





        public static Dictionary<string, XyDataSeries<DateTime, double>> RequestNewIndicator_latest(
         string indicatorName,
         Dictionary<string, object> userInputs,
         ChartWindow sourceChart = null,
         bool isRefresh = false)
        {
            // An unknown name shows an error and returns an empty dictionary before any inputs are
            // read.
            var indicatorDef = IndicatorDefinitions.GetIndicator(indicatorName);
            if (indicatorDef == null)
            {
                MessageBox.Show($"? Error: Indicator '{indicatorName}' not found in definitions.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return new Dictionary<string, XyDataSeries<DateTime, double>>();
            }

            var validatedInputs = new Dictionary<string, object>();

            // ?? Validate user inputs before calculations
            foreach (var paramName in indicatorDef.Parameters)
            {
                // Only parameters declared in the definition are copied into validatedInputs.
                // Extra keys in userInputs are dropped, and one missing key aborts the whole
                // request.
                if (!userInputs.TryGetValue(paramName, out var value))
                {
                    MessageBox.Show($"? Missing required input: {paramName}.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return new Dictionary<string, XyDataSeries<DateTime, double>>();
                }

                // Ensure numeric parameters are properly converted
                if (indicatorDef.InputTypes[paramName] == "Numeric")
                {
                    // int and double values are kept with their own type, while other values are
                    // parsed to double. For example, the string "14" becomes 14.0, so
                    // validatedInputs can hold a mix of int and double.
                    if (value is int || value is double)
                        validatedInputs[paramName] = value; // ? Already numeric
                    else if (double.TryParse(value.ToString(), out double numericValue))
                        validatedInputs[paramName] = numericValue; // ? Convert from string to double
                    else
                    {
                        MessageBox.Show($"? Invalid numeric value for {paramName}.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return new Dictionary<string, XyDataSeries<DateTime, double>>();
                    }
                }
                else
                {
                    validatedInputs[paramName] = value; // Keep boolean or other types as-is
                }
            }

            // ? Retrieve Market Data
            ChartWindow chart = sourceChart ?? ChartWindow.ActiveChart;
            // TemporaryMarketData wins over any chart. A null chart with no temporary data leaves
            // marketData null.
            List<MarketData> marketData = TemporaryMarketData ?? chart?.GetMarketDataList();

            if (TemporaryMarketData != null)
            {
                marketData = TemporaryMarketData; // ? Use temporary market data for preview
            }

            if (marketData == null)
            {
                MessageBox.Show("? Failed to retrieve market data.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return new Dictionary<string, XyDataSeries<DateTime, double>>();
            }

            var requiredInputs = indicatorDef.CalcOptions;
            // Only the Close, High, Low and Open columns named in CalcOptions are extracted.
            var extractedOptions = ExtractIndicatorInputs(marketData, requiredInputs);

            // An empty extraction aborts the request even for library indicators that would use
            // marketData directly. So CalcOptions must name at least one of the four columns.
            if (extractedOptions == null || extractedOptions.Count == 0)
            {
                MessageBox.Show($"? Failed to extract market data for {indicatorName}.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return new Dictionary<string, XyDataSeries<DateTime, double>>();
            }

            // ? Ensure `IndicatorNewManager` is ready before fetching
            if (_globalIndicatorNewManager == null)
            {
                var _ = new IndicatorNewManager();
            }

            // **Run Calculation (Library or Custom)**
            Dictionary<string, List<double>> results;
            
            // TradeSignals needs a chart for its trade list. With no chart it falls through to the
            // library or custom branch. Missing High or Low columns are passed as empty lists.
            if (indicatorName == "TradeSignals" && chart != null)
            {
                // Special handling for TradeSignals: Convert backtest trades into visual entry/exit signals
                var extractedHighs = extractedOptions.ContainsKey("High") ? extractedOptions["High"] : new List<double>();
                var extractedLows = extractedOptions.ContainsKey("Low") ? extractedOptions["Low"] : new List<double>();
                var tradeList = chart.GetTradeList(); // Get Trade objects for position color tracking
                
                var (longEntry, longExit, shortEntry, shortExit) = IndicatorCalculator.CalculateTradeSignals(
                    extractedHighs, extractedLows, tradeList);
                
                results = new Dictionary<string, List<double>>
                {
                    ["LongEntry"] = longEntry,
                    ["LongExit"] = longExit,
                    ["ShortEntry"] = shortEntry,
                    ["ShortExit"] = shortExit
                };
            }
            else if (indicatorDef.UsesLibrary)
            {
                // The library path gets the full MarketData list, while the custom path below gets
                // only the extracted columns.
                results = IndicatorCalculator.CalculateIndicator(indicatorName, marketData, validatedInputs);
            }
            else
            {
                results = IndicatorCalculator.CalculateIndicator(indicatorName, extractedOptions, validatedInputs);
            }

            // Nothing is converted or saved when the calculation yields no series.
            if (results == null || results.Count == 0)
            {
                MessageBox.Show($"? Calculation failed for {indicatorName}.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return new Dictionary<string, XyDataSeries<DateTime, double>>();
            }

            // ? Convert to XyDataSeries
            var timestamps = marketData.Select(d => d.DateTime).ToList();
            // Every bar's timestamp is paired with the result lists by the converter.
            var convertedSeriesDict = IndicatorNewManager.ConvertToXyDataSeries(timestamps, results);

            // After results are computed
            LastConvertedSeriesDict = convertedSeriesDict;

            // A refresh skips the save, because each save creates and adds a new
            // IndicatorFinalObject to the chart elements.
            if (!isRefresh)
            {
                SaveIndicatorWithProperties(indicatorName, validatedInputs, chart);
            }

            return convertedSeriesDict;
        }
		public static void SaveIndicatorWithProperties(string indicatorName, Dictionary<string, object> validatedInputs, ChartWindow chart = null)
		{
		    // Copies the definition into a fresh object so per-chart settings do not alter the
		    // shared definition. If the definition is null, CopyProperties does nothing and newObj
		    // stays as constructed.
		    var newObj = new IndicatorFinalObject(indicatorName);
		    var templateDef = IndicatorDefinitions.GetIndicator(indicatorName);
		    CopyProperties(templateDef, newObj);
		    // DefaultSettings holds the caller's dictionary itself, while CalculationParameters
		    // gets its own copy. Later changes to validatedInputs therefore show up in
		    // DefaultSettings only.
		    newObj.DefaultSettings = validatedInputs;
		    newObj.CalculationParameters = new Dictionary<string, object>(validatedInputs);
		    ChartWindow targetChart = chart ?? ChartWindow.ActiveChart;
		    // Without a chart the indicator is added unbound and no bar colors are applied.
		    if (targetChart != null)
		    {
		        newObj.ParentChart = targetChart;
		        ChartElementManager.Instance.AddIndicator(newObj, targetChart);
		        // HasBarColors comes from the copied definition. Bar colors are applied with the
		        // same validated inputs used for the calculation.
		        if (newObj.HasBarColors)
		            IndicatorCalculator.ApplyGenericBarColors(targetChart, newObj, validatedInputs);
		    }
		    else
		        ChartElementManager.Instance.AddIndicator(newObj);
		}



        private static void CopyProperties(IndicatorFinalObject source, IndicatorFinalObject target)
        {
            // Copies collections one level deep. Lists and dictionaries are new, but the objects
            // inside DefaultSettings and similar dictionaries are shared with the source.
            if (source == null || target == null) return;

            target.Name = source.Name;
            target.Description = source.Description;
            target.Category = source.Category;
            target.Creator = source.Creator;
            target.Version = source.Version;
            target.CalculationMethodName = source.CalculationMethodName;
            // LastUpdated is set to the copy time rather than taken from the source.
            target.LastUpdated = DateTime.Now;

            // Every collection on target is replaced. A null source collection becomes an empty
            // one, so target never ends up with null collections here.
            target.Parameters = source.Parameters != null
                ? new List<string>(source.Parameters)
                : new List<string>();
            target.CalcOptions = source.CalcOptions != null
                ? new List<string>(source.CalcOptions)
                : new List<string>();
            target.DefaultSettings = source.DefaultSettings != null
                ? new Dictionary<string, object>(source.DefaultSettings)
                : new Dictionary<string, object>();
            target.InputTypes = source.InputTypes != null
                ? new Dictionary<string, string>(source.InputTypes)
                : new Dictionary<string, string>();
            target.CalculationParameters = source.CalculationParameters != null
                ? new Dictionary<string, object>(source.CalculationParameters)
                : new Dictionary<string, object>();

            // ? Create new Plots List and **explicitly copy each plot**
            target.Plots = new List<IndicatorFinalPlot>();
            if (source.Plots != null)
            {
                foreach (var plot in source.Plots)
                {
                    // EnhancedPlot keeps its style, z-order, transparency and line style. Any
                    // other plot type is rebuilt as a plain IndicatorFinalPlot with only name,
                    // color and thickness.
                    if (plot is EnhancedPlot enhancedPlot)
                    {
                        // Copy EnhancedPlot with all its extended properties
                        var newPlot = new EnhancedPlot(enhancedPlot.Name, enhancedPlot.LineColor, enhancedPlot.LineThickness)
                        {
                            PlotStyle = enhancedPlot.PlotStyle,
                            ZOrder = enhancedPlot.ZOrder,
                            Transparency = enhancedPlot.Transparency,
                            LineStyle = enhancedPlot.LineStyle
                        };
                        target.Plots.Add(newPlot);
                    }
                    else
                    {
                        // Copy basic plot
                        target.Plots.Add(new IndicatorFinalPlot(plot.Name, plot.LineColor, plot.LineThickness));
                    }
                }
            }

            target.Transformations = new List<TransformationDefinition>();
            if (source.Transformations != null)
            {
                foreach (var t in source.Transformations)
                {
                    // Only the name and a copy of DefaultParameters are carried over for each
                    // transformation, and the addons below are copied the same way.
                    var newTransformation = new TransformationDefinition(t.Name);
                    if (t.DefaultParameters != null)
                    {
                        newTransformation.DefaultParameters = new Dictionary<string, object>(t.DefaultParameters);
                    }
                    target.Transformations.Add(newTransformation);
                }
            }

            target.Addons = new List<AddonDefinition>();
            if (source.Addons != null)
            {
                foreach (var a in source.Addons)
                {
                    var newAddon = new AddonDefinition(a.Name);
                    if (a.DefaultParameters != null)
                    {
                        newAddon.DefaultParameters = new Dictionary<string, object>(a.DefaultParameters);
                    }
                    target.Addons.Add(newAddon);
                }
            }

            target.AlertConditions = new List<AlertCondition>();
            if (source.AlertConditions != null)
            {
                foreach (var ac in source.AlertConditions)
                {
                    // Type, Condition, Value and CompareToIndicator are copied. No other alert
                    // fields are carried over.
                    var newCondition = new AlertCondition(ac.Type, ac.Condition, ac.Value);
                    newCondition.CompareToIndicator = ac.CompareToIndicator;  // Copy cross-indicator reference
                    target.AlertConditions.Add(newCondition);
                }
            }

            target.CustomInputSources = new List<CustomInputSource>();
            if (source.CustomInputSources != null)
            {
                foreach (var cis in source.CustomInputSources)
                {
                    // Copies the source's name, type and output name. Parameters get their own
                    // dictionary when present.
                    var newCustomInputSource = new CustomInputSource
                    {
                        SourceName = cis.SourceName,
                        SourceType = cis.SourceType,
                        OutputName = cis.OutputName
                    };
                    if (cis.Parameters != null)
                    {
                        newCustomInputSource.Parameters = new Dictionary<string, object>(cis.Parameters);
                    }
                    target.CustomInputSources.Add(newCustomInputSource);
                }
            }
        }




        public static Dictionary<string, XyDataSeries<DateTime, double>> RequestNewOverlay(
         string overlayName,
         Dictionary<string, object> userInputs,
         ChartWindow sourceChart = null)
        {
            // Follows the indicator flow with some differences. Market data comes only from a
            // chart, a missing-input error lists the keys received, and there is an extra
            // custom-datetime branch. Results are projected FutureProjectionBars ahead, and
            // nothing is saved or recorded in LastConvertedSeriesDict.
            var overlayDef = IndicatorDefinitions.GetOverlay(overlayName);
            if (overlayDef == null)
            {
                MessageBox.Show($"? Error: Overlay '{overlayName}' not found in definitions.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return new Dictionary<string, XyDataSeries<DateTime, double>>();
            }

            var validatedInputs = new Dictionary<string, object>();

            // ?? Validate user inputs before calculations
            foreach (var paramName in overlayDef.Parameters)
            {
                if (!userInputs.TryGetValue(paramName, out var value))
                {
                    string availableKeys = string.Join(", ", userInputs.Keys);
                    MessageBox.Show($"? Missing required input: '{paramName}'. Available: [{availableKeys}]",
                                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return new Dictionary<string, XyDataSeries<DateTime, double>>();
                }

                // Convert numeric values properly
                if (overlayDef.InputTypes[paramName] == "Numeric")
                {
                    if (value is int || value is double)
                        validatedInputs[paramName] = value;
                    else if (double.TryParse(value.ToString(), out double numericValue))
                        validatedInputs[paramName] = numericValue;
                    else
                    {
                        MessageBox.Show($"? Invalid numeric value for {paramName}.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return new Dictionary<string, XyDataSeries<DateTime, double>>();
                    }
                }
                else
                {
                    validatedInputs[paramName] = value; // Keep boolean or other types as-is
                }
            }

            // ? Retrieve Market Data
            ChartWindow chart = sourceChart ?? ChartWindow.ActiveChart;
            // TemporaryMarketData is ignored here, so overlays always use the chart's own data.
            var marketData = chart?.GetMarketDataList();
            if (marketData == null)
            {
                MessageBox.Show("? Failed to retrieve market data.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return new Dictionary<string, XyDataSeries<DateTime, double>>();
            }

            var requiredInputs = overlayDef.CalcOptions;
            var extractedOptions = ExtractIndicatorInputs(marketData, requiredInputs);

            if (extractedOptions == null || extractedOptions.Count == 0)
            {
                MessageBox.Show($"? Failed to extract market data for {overlayName}.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return new Dictionary<string, XyDataSeries<DateTime, double>>();
            }

            // **Run Calculation (Library, Custom, or Synthetic)**
            Dictionary<string, List<double>> results;
            
            if (overlayName == "TradeSignals" && chart != null)
            {
                // Special handling for TradeSignals: Convert backtest trades into visual entry/exit signals
                var extractedHighs = extractedOptions.ContainsKey("High") ? extractedOptions["High"] : new List<double>();
                var extractedLows = extractedOptions.ContainsKey("Low") ? extractedOptions["Low"] : new List<double>();
                var tradeList = chart.GetTradeList(); // Get Trade objects for position color tracking
                
                var (longEntry, longExit, shortEntry, shortExit) = IndicatorCalculator.CalculateTradeSignals(
                    extractedHighs, extractedLows, tradeList);
                
                results = new Dictionary<string, List<double>>
                {
                    ["LongEntry"] = longEntry,
                    ["LongExit"] = longExit,
                    ["ShortEntry"] = shortEntry,
                    ["ShortExit"] = shortExit
                };
            }
            else if (overlayDef.UsesLibrary)
            {
                results = IndicatorCalculator.CalculateOverlay(overlayName, marketData, validatedInputs);
            }
            else if (overlayDef.UsesCustomDateTime)
            {
                // Custom-datetime overlays get the full MarketData list, including timestamps,
                // instead of extracted columns.
                results = IndicatorCalculator.CalculateCustomOverlay(overlayName, marketData, validatedInputs);
            }
            else
            {
                results = IndicatorCalculator.CalculateOverlay(overlayName, extractedOptions, validatedInputs);
            }

            // The return value goes straight to the caller for display and is not stored anywhere
            // in this class.
            if (results == null || results.Count == 0)
            {
                MessageBox.Show($"? Calculation failed for {overlayName}.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return new Dictionary<string, XyDataSeries<DateTime, double>>();
            }

            // Convert results to XyDataSeries for visualization WITH projection for overlays
            var convertedSeriesDict = IndicatorCalculator.ConvertToXyDataSeriesWithProjection(
                marketData.Select(d => d.DateTime).ToList(), 
                results, 
                overlayDef.FutureProjectionBars);
            
            // Return all calculated series for immediate display
            return convertedSeriesDict;
        }


        // Extracts the required market data fields
        public static Dictionary<string, List<double>> ExtractIndicatorInputs(List<MarketData> marketData, List<string> requiredInputs)
        {
            // Produces one list per recognised column, one value per bar in marketData order.
            // Other names are ignored, so ["Close", "Volume"] yields only a Close key. A null
            // requiredInputs or marketData throws.
            var extractedOptions = new Dictionary<string, List<double>>();

            if (requiredInputs.Contains("Close"))
                extractedOptions["Close"] = marketData.Select(d => d.Close).ToList();

            if (requiredInputs.Contains("High"))
                extractedOptions["High"] = marketData.Select(d => d.High).ToList();

            if (requiredInputs.Contains("Low"))
                extractedOptions["Low"] = marketData.Select(d => d.Low).ToList();

            if (requiredInputs.Contains("Open"))
                extractedOptions["Open"] = marketData.Select(d => d.Open).ToList();

            return extractedOptions;
        }


        public static void StoreIndicator(string name, Dictionary<string, XyDataSeries<DateTime, double>> dataSeries, Dictionary<string, object> parameters)
        {

            // Names are compared case-sensitively. On a duplicate, the existing entry is kept
            // unchanged and only a warning is shown.
            if (storedIndicators.Any(i => i.Name == name))
            {
                MessageBox.Show("Indicator " + name + " already exists!", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }


            // Stores the given dictionaries by reference, not as copies.
            storedIndicators.Add(new StoredIndicator { Name = name, DataSeries = dataSeries, Parameters = parameters });
        }

        public static List<string> GetStoredIndicatorNames()
        {
            return storedIndicators.Select(i => i.Name).ToList();
        }

        public static StoredIndicator GetStoredIndicator(string name)
        {
            // Returns null when no stored indicator has that exact name.
            return storedIndicators.FirstOrDefault(i => i.Name == name);
        }

        public static void ClearIndicators()
        {
            // Empties only this stored list. Indicators registered with ChartElementManager are
            // unaffected.
            storedIndicators.Clear();
        }


    }
}
