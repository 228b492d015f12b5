using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Linq;
using System.Reflection;
using System.Windows;
using Skender.Stock.Indicators;
using SciChart.Charting;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals.Annotations;
using BrivaNex.Models;
using BrivaNex.Services;


namespace BrivaNex
{
    public static partial class IndicatorCalculator
    {

        /// <summary>
        /// Calculates the Ichimoku Cloud indicator based on the provided timestamps, highs, lows, and closes.
        /// </summary>
        /// <remarks>This method computes the Ichimoku Cloud, which includes Tenkan-sen, Kijun-sen, and
        /// Senkou Span B components. The calculations account for specified periods, and the resulting data includes
        /// projections for future values.</remarks>
        /// <param name="timestamps">A list of dates corresponding to the market data points.</param>
        /// <param name="highs">A list of high prices for the corresponding dates.</param>
        /// <param name="lows">A list of low prices for the corresponding dates.</param>
        /// <param name="closes">A list of closing prices for the corresponding dates.</param>
        /// <param name="tenkanPeriod">The look-back period for the Tenkan-sen (Conversion Line) calculation. Default is 9.</param>
        /// <param name="kijunPeriod">The look-back period for the Kijun-sen (Base Line) calculation. Default is 26.</param>
        /// <param name="senkouBPeriod">The look-back period for the Senkou Span B (Leading Span B) calculation. Default is 52.</param>
        /// <returns>A tuple containing:
        /// <list type="bullet">
        /// <item><description>A list of calculated data points with date, price, and indicator values.</description></item>
        /// <item><description>An XyyDataSeries representing the cloud data, including Senkou Span A and B, for visualization.</description></item>
        /// </list>
        /// </returns>
        public static (List<(DateTime Date, double Price, double ColVal1, double ColVal2, double ColVal3, double ColVal4)>, XyyDataSeries<DateTime, double>?) CalculateShiftedClose(
            List<DateTime> timestamps,
            List<double> highs,
            List<double> lows,
            List<double> closes,
            int tenkanPeriod = 9,
            int kijunPeriod = 26,
            int senkouBPeriod = 52)
        {
            // The leading and trailing loops index 25 and 26 bars back, so they rely on at least
            // 26 bars. This guard gives that only while senkouBPeriod is 26 or more.
            if (timestamps == null || highs == null || lows == null || closes == null || timestamps.Count < senkouBPeriod)
            {
                return (new List<(DateTime, double, double, double, double, double)>(), null);
            }

            int originalCount = timestamps.Count;
            // Capacity matches the final length: one row per bar plus 26 projected rows.
            var results = new List<(DateTime Date, double Price, double ColVal1, double ColVal2, double ColVal3, double ColVal4)>(originalCount + 26);
            var cloud = new XyyDataSeries<DateTime, double> { SeriesName = "Ichimoku Cloud" };
            
            // Store Senkou Span A and B values for each timestamp to track offsets correctly
            var senkouASpanValues = new List<double>(new double[originalCount]);
            var senkouBSpanValues = new List<double>(new double[originalCount]);

            for (int i = 0; i < originalCount; i++)
            {
                // Each window covers the tenkanPeriod bars before bar i and leaves bar i out. With
                // period 9, bar 9 uses bars 0 to 8, and bars 0 to 8 get NaN. The Kijun and Senkou
                // B windows follow the same rule.
                double tenkanSen = i >= tenkanPeriod ? 
                    (highs.Skip(i - tenkanPeriod).Take(tenkanPeriod).Max() + 
                     lows.Skip(i - tenkanPeriod).Take(tenkanPeriod).Min()) / 2d : double.NaN;

                double kijunSen = i >= kijunPeriod ? 
                    (highs.Skip(i - kijunPeriod).Take(kijunPeriod).Max() + 
                     lows.Skip(i - kijunPeriod).Take(kijunPeriod).Min()) / 2d : double.NaN;

                // Span A stays NaN while Tenkan is still NaN, so if tenkanPeriod is above
                // kijunPeriod it starts at tenkanPeriod instead.
                double senkouASpan = i >= kijunPeriod ? (tenkanSen + kijunSen) / 2d : double.NaN;

                double senkouBSpan = i >= senkouBPeriod ? 
                    (highs.Skip(i - senkouBPeriod).Take(senkouBPeriod).Max() + 
                     lows.Skip(i - senkouBPeriod).Take(senkouBPeriod).Min()) / 2d : double.NaN;

                // ColVal4 at bar i holds the close 26 bars later, so the last 26 bars get NaN.
                // With 100 bars, bar 0 shows close 26 and bars 74 to 99 are NaN.
                double shiftedClose = (i < originalCount - 26) ? closes[i + 26] : double.NaN;
                
                // Store the Senkou Span values at their natural first-appearance points
                senkouASpanValues[i] = senkouASpan;
                senkouBSpanValues[i] = senkouBSpan;

                // Price holds Tenkan and ColVal1 holds Kijun. ColVal2 and ColVal3 hold Senkou A
                // and B, filled in below, and ColVal4 holds the shifted close.
                results.Add((timestamps[i], tenkanSen, kijunSen, double.NaN, double.NaN, shiftedClose));
            }

            // Add leading offsets (25 null points)
            for (int i = 0; i < 25; i++)
            {
                cloud.Append(timestamps[i], double.NaN, double.NaN); // First 25 have no valid Senkou Spans
            }
            
            // Fill in the Senkou Span values with their proper 25-bar offset
            for (int i = 0; i < (originalCount - 25); i++)
            {
                // Span values computed at bar i are written 25 bars later. With 100 bars, spans 0
                // to 74 land on rows 25 to 99, so before the projection the cloud holds exactly
                // one point per input bar.
                results[i + 25] = (results[i + 25].Date, results[i + 25].Price, results[i+25].ColVal1,
                    senkouASpanValues[i], senkouBSpanValues[i], results[i + 25].ColVal4);
                
                // Add to cloud series with the right timestamp offset
                cloud.Append(results[i + 25].Date, senkouASpanValues[i], senkouBSpanValues[i]);
            }

            // Add trailing projections (26 points)
            var projectedTimestamps = ExtendTimestamps(timestamps.Select(dt => new MarketData { DateTime = dt }).ToList(), 26);
            for (int i = 0; i < 26; i++)
            {
                // Projected points step one detected bar interval past the last bar. With 100
                // bars they take span values 75 to 99 and the last point is NaN, which gives 126
                // rows in both results and cloud.
                var nextTimestamp = projectedTimestamps[originalCount + i];
                int spanIndex = originalCount - 25 + i;
                double projectedA = spanIndex < originalCount ? senkouASpanValues[spanIndex] : double.NaN;
                double projectedB = spanIndex < originalCount ? senkouBSpanValues[spanIndex] : double.NaN;
                results.Add((nextTimestamp, double.NaN, double.NaN, 
                    projectedA, // Use the calculated Senkou values at the right positions
                    projectedB, double.NaN));
                
                // Append trailing cloud data
                cloud.Append(nextTimestamp, 
                    projectedA,
                    projectedB);
            }

            return (results, cloud);
        }

        // FlexiMA implementation
        public static List<double> CalcFlexiMA(List<double> values, int period)
        {
            // This is a simple moving average over the last period values, including the current
            // one. Fewer values than period give an empty list. Otherwise there is one output per
            // input, with 0 rather than NaN for the first period - 1 entries. With period 3, [1,
            // 2, 3, 4] gives [0, 0, 2, 3].
            var result = new List<double>();
            if (values == null || values.Count < period) return result;

            for (int i = 0; i < values.Count; i++)
            {
                if (i < period - 1)
                {
                    result.Add(0); // placeholder for values before period
                    continue;
                }

                double sum = 0;
                for (int j = i - period + 1; j <= i; j++)
                {
                    sum += values[j];
                }
                result.Add(sum / period);
            }

            return result;
        }

        public static Dictionary<string, List<double>> CalculateCustomIndicator(string indicatorName, Dictionary<string, List<double>> marketData, Dictionary<string, object> parameters)
        {

            // Parameters must be non-empty even for an indicator that takes none, or nothing is
            // calculated.
            if (marketData == null || marketData.Count == 0 || parameters == null || parameters.Count == 0)
            {
                return new Dictionary<string, List<double>>();
            }

            // Get indicator definition
            var indicator = IndicatorDefinitions.GetIndicator(indicatorName) ?? IndicatorDefinitions.GetOverlay(indicatorName);
            if (indicator == null)
            {
                return new Dictionary<string, List<double>>();
            }

            // Build the calculation method name with spaces removed
            string methodName = "Calculate" + indicatorName.Replace(" ", "");


            // Try to find the method based on naming convention
            MethodInfo methodInfo = null;
            
            // First check if there's a specific plugin type with this calculation logic
            if (indicator.PluginType != null)
            {
                 // A plugin's public static Calculate takes precedence over the name-based method
                 // on this class.
                 methodInfo = indicator.PluginType.GetMethod("Calculate", BindingFlags.Public | BindingFlags.Static);
            }

            if (methodInfo == null)
            {
                 // GetMethod by name alone throws AmbiguousMatchException when the name is
                 // overloaded, so each Calculate method name on this class must be unique.
                 methodInfo = typeof(IndicatorCalculator).GetMethod(methodName);
            }

            if (methodInfo == null)
            {
                MessageBox.Show("? Error: Method " + methodName + " not found in IndicatorCalculator or plugin", "Method Not Found",
                                MessageBoxButton.OK, MessageBoxImage.Error);
                return new Dictionary<string, List<double>>();
            }

            // Prepare the method arguments - first the market data and then the parameters
            // Start with an empty list for method arguments
            var methodArgs = new List<object>();

            // Describe the method arguments
            string argumentList = "Method parameters:";

            // First add required data series based on CalcOptions
            foreach (var input in indicator.CalcOptions)
            {
                // Check if the requested input exists in market data
                if (marketData.TryGetValue(input, out var values))
                {
                    // Series go first, in CalcOptions order. A missing series is replaced by Close
                    // so that the argument count still matches the signature.
                    methodArgs.Add(values);
                    argumentList += $"\n- {input}: {values.Count} values";
                }
                else
                {
                    // If the specific input like "Open" isn't found, try fallback to "Close"
                    if (marketData.TryGetValue("Close", out var closeValues))
                    {
                        methodArgs.Add(closeValues);
                        argumentList += $"\n- {input} not found, using Close: {closeValues.Count} values";
                    }
                    else
                    {
                        MessageBox.Show($"? Required input {input} not found in market data and Close data is not available");
                        return new Dictionary<string, List<double>>();
                    }
                }
            }

            // Get method parameters to handle type conversions properly
            var methodParams = methodInfo.GetParameters();
            
            // Then add parameters in the correct order with correct types
            foreach (var paramName in indicator.Parameters)
            {
                
                if (!parameters.TryGetValue(paramName, out var paramValue))
                {
                    ThemedMessageBox.Show($"⚠ Required parameter {paramName} not found in inputs", 
                                   "Indicator Calculation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return new Dictionary<string, List<double>>();
                }
                
                // Convert parameter to the type expected by the method to avoid AmbiguousMatch
                // The market data arguments come first, so the next argument index is the current count
                int paramIndex = methodArgs.Count; // This gives us the right index in the method signature
                // Indexing by methodArgs.Count assumes the target signature is every CalcOptions
                // series followed by every entry of Parameters, in that order.
                Type expectedType = methodParams[paramIndex].ParameterType;
                
                try
                {
                    object convertedValue;
                    // Only int and double targets are converted. Any other value is passed as
                    // stored and must already match the parameter type.
                    if (expectedType == typeof(int))
                    {
                        // Convert.ToInt32 rounds a fractional value to the nearest even integer,
                        // so 2.5 becomes 2.
                        convertedValue = Convert.ToInt32(paramValue);
                    }
                    else if (expectedType == typeof(double))
                    {
                        convertedValue = Convert.ToDouble(paramValue);
                    }
                    else
                    {
                        // For other types, use the original value
                        convertedValue = paramValue;
                    }
                    
                    methodArgs.Add(convertedValue);
                    argumentList += $"\n- {paramName}: {convertedValue} ({convertedValue.GetType().Name})";
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"? Could not convert parameter '{paramName}' to {expectedType.Name}: {ex.Message}",
                        "Type Conversion Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return new Dictionary<string, List<double>>();
                }
            }

            // Get the length of the first market data array for padding results
            int marketDataLength = marketData.First().Value.Count;

            // Call the calculation method with the market data and parameters
            object result = methodInfo.Invoke(null, methodArgs.ToArray());

            if (result is List<double> resultList)
            {
                // Simple single-output indicator
                var res = new Dictionary<string, List<double>> { { indicatorName, resultList } };
                // Area fills are computed from the unpadded series. Every series, fills included,
                // is then padded to the length of the first market data entry, so all inputs
                // should share one length.
                ApplyGenericAreaFills(res, indicator, parameters);
                return PadIndicatorResults(res, marketDataLength);
            }
            else if (result is Dictionary<string, List<double>> resultDict)
            {
                ApplyGenericAreaFills(resultDict, indicator, parameters);
                // Return results directly without renaming keys
                // This preserves key naming from the calculation method
                return PadIndicatorResults(resultDict, marketDataLength);
            }
            else if (result != null && result.GetType().IsGenericType && result.GetType().FullName.Contains("ValueTuple"))
            {
                // Handle ValueTuple results
                var resultDict2 = new Dictionary<string, List<double>>();
                
                // Get all fields/properties of the ValueTuple
                var itemValues = result.GetType().GetFields()
                    .Select(f => f.GetValue(result))
                    .ToList();
                
                // Add each item to the dictionary with indicator plot names if available
                for (int i = 0; i < itemValues.Count && i < indicator.Plots.Count; i++)
                {
                    // Tuple items pair with Plots by position. Items past the last plot, or not of
                    // type List<double>, are dropped.
                    if (itemValues[i] is List<double> itemList)
                    {
                        resultDict2[indicator.Plots[i].Name] = itemList;
                    }
                }
                
                ApplyGenericAreaFills(resultDict2, indicator, parameters);
                return PadIndicatorResults(resultDict2, marketDataLength);
            }

            // Any other return type, including null, yields an empty dictionary.
            return new Dictionary<string, List<double>>();
        }

        public static Dictionary<string, List<double>> CalculateLibraryIndicator(string indicatorName, List<MarketData> marketDataList, Dictionary<string, object> parameters)
        {
            // Validate input data
            if (marketDataList == null || marketDataList.Count == 0 || 
                parameters == null || parameters.Count == 0)
            {
                return new Dictionary<string, List<double>>();
            }

            // Get indicator definition
            var indicator = IndicatorDefinitions.GetIndicator(indicatorName) ?? IndicatorDefinitions.GetOverlay(indicatorName);
            if (indicator == null)
            {
                return new Dictionary<string, List<double>>();
            }

            // Convert MarketData to proper Quote class instances
            var quotes = marketDataList.Select(md => new Skender.Stock.Indicators.Quote
            {
                Date = md.DateTime,
                Open = (decimal)md.Open,
                High = (decimal)md.High,
                Low = (decimal)md.Low,
                Close = (decimal)md.Close,
                Volume = (decimal)md.Volume
            });

            // The quote sequence is lazy, so the decimal casts run when the library enumerates it.
            // A NaN or infinite price throws OverflowException at that point. dynamic lets this
            // variable hold either the quotes or the result of Indicator.Use, and the invoked
            // method's first parameter must accept whichever one is passed.
            dynamic typedQuotes = quotes;

            // Check if the indicator requires a specific price field as CalcOptions
            if (indicator.CalcOptions != null && indicator.CalcOptions.Count == 1)
            {
                // A price source other than Close is applied only when CalcOptions names exactly
                // one field. Otherwise the full quotes are passed.
                var candlePart = DetermineCandlePart(indicator.CalcOptions);
                
                // If it specifies a non-Close candle part, use Indicator.Use
                if (candlePart != CandlePart.Close)
                {
                   Skender.Stock.Indicators.CandlePart libraryCandlePart = ConvertToLibraryCandlePart(candlePart);
                   typedQuotes = Skender.Stock.Indicators.Indicator.Use(quotes, libraryCandlePart);
                }
            }




            // Find corresponding calculation method using method naming convention
            // Match parameters exactly with method parameters
            var methodName = "Calculate" + indicatorName.Replace(" ", "");
            // Plugin types are not searched on this path; the method must be declared on this
            // class.
            var methodInfo = typeof(IndicatorCalculator).GetMethod(methodName);

            if (methodInfo == null)
            {
                return new Dictionary<string, List<double>>();
            }

            // List to hold all arguments for the method
            var orderedArgs = new List<object> { typedQuotes };

            // Append parameters with the strict type checking
            if (!AppendMethodParameters(methodInfo, indicator, parameters, orderedArgs))
                return new Dictionary<string, List<double>>();

            object result = methodInfo.Invoke(null, orderedArgs.ToArray());

            // Process and return the calculation result
            return ProcessCalculationResult(result, indicatorName, indicator);

        }

        /// <summary>
        /// Router method for evaluating indicators by routing to the appropriate calculation engine.
        /// </summary>
        public static Dictionary<string, List<double>> EvaluateIndicator(string indicatorName, 
            List<BrivaNex.Models.MarketData> bars, 
            Dictionary<string, object> parameters)
        {
            // Text from the first underscore on is dropped to find the definition, so "RSI_2"
            // resolves to "RSI". A name starting with an underscore is kept whole. The base name
            // is what gets passed on, and on the custom path it becomes the key of single-list
            // results.
            string baseName = indicatorName;
            int underscoreIdx = indicatorName.IndexOf('_');
            if (underscoreIdx > 0)
            {
                baseName = indicatorName.Substring(0, underscoreIdx);
            }

            var indicator = IndicatorDefinitions.GetIndicator(baseName);
            if (indicator == null) indicator = IndicatorDefinitions.GetOverlay(baseName);
            
            if (indicator == null)
            {
                return new Dictionary<string, List<double>>();
            }
            
            if (indicator.UsesLibrary)
            {
                // Pass the original MarketData list directly to the library wrapper
                return IndicatorCalculator.CalculateLibraryIndicator(baseName, bars, parameters);
            }
            else
            {
                // Each CalcOptions entry must name a public MarketData property holding a double.
                // GetProperty returns null for unknown names, and the unboxing cast accepts no
                // other type. Duplicate entries make ToDictionary throw.
                var marketData = indicator.CalcOptions.ToDictionary(
                    field => field, 
                    field => bars.Select(b => (double)b.GetType().GetProperty(field).GetValue(b)).ToList());
                    
                return IndicatorCalculator.CalculateCustomIndicator(baseName, marketData, parameters);
            }
        }

        /// <summary>
        /// Extends timestamps for future projection on timeframe axes too.
        /// </summary>
        public static List<DateTime> ExtendTimestamps(List<BrivaNex.Models.MarketData> marketData, int futureProjectionBars)
        {
            // A new list is returned in every case, so callers may append to it.
            if (futureProjectionBars <= 0)
            {
                return marketData.Select(md => md.DateTime).ToList();
            }

            var timestamps = marketData.Select(md => md.DateTime).ToList();
            
            // Auto-detect timeframe to project forward
            TimeSpan timeframe = DetectTimeframe(marketData);
            // Projecting needs at least one bar, because Last throws on an empty list.
            DateTime lastTimestamp = marketData.Last().DateTime;
            
            for (int i = 1; i <= futureProjectionBars; i++)
            {
                // Future bars are spaced by the detected timeframe. With hourly bars and 3
                // projection bars, the last time gains 1, 2 and 3 hours.
                DateTime futureTime = lastTimestamp.Add(TimeSpan.FromTicks(timeframe.Ticks * i));
                timestamps.Add(futureTime);
            }

            return timestamps;
        }

        /// <summary>
        /// Calculates a custom overlay by executing the static method named "Calculate<OverlayName>" dynamically.
        /// </summary>
        public static Dictionary<string, List<double>> CalculateCustomOverlay(string overlayName, List<MarketData> marketDataList, Dictionary<string, object> parameters)
        {
            if (marketDataList == null || marketDataList.Count == 0)
            {
                return new Dictionary<string, List<double>>();
            }

            var overlay = IndicatorDefinitions.GetOverlay(overlayName);
            if (overlay == null)
            {
                return new Dictionary<string, List<double>>();
            }

            // Method name following the convention (no spaces)
            string methodName = "Calculate" + overlayName.Replace(" ", "");
            var methodInfo = typeof(IndicatorCalculator).GetMethod(methodName);

            if (methodInfo == null)
            {
                return new Dictionary<string, List<double>>();
            }

            int projectionBars = overlay.FutureProjectionBars;

            // Prepare standard args: MarketData list and projection bars
            var orderedArgs = new List<object> { marketDataList };
            
            // Check if the method expects a second 'int' parameter for projection (futureProjectionBars)
            var methodParams = methodInfo.GetParameters();
            // The projection count is passed only when the second parameter is an int. Custom
            // parameters then take the following positions, in Parameters order.
            if (methodParams.Length > 1 && methodParams[1].ParameterType == typeof(int))
            {
                orderedArgs.Add(projectionBars);
            }

            // Add custom parameters in correct order with type conversion
            if (overlay.Parameters != null)
            {
                for (int i = 0; i < overlay.Parameters.Count; i++)
                {
                    var paramName = overlay.Parameters[i];
                    if (parameters != null && parameters.TryGetValue(paramName, out var paramObj))
                    {
                        try 
                        {
                            int expectedParamIndex = orderedArgs.Count;
                            var expectedType = methodParams[expectedParamIndex].ParameterType;
                            // A value that cannot be converted, or a missing parameter, returns an
                            // empty dictionary rather than invoking with a short argument list.
                            object convertedValue = Convert.ChangeType(paramObj, expectedType);
                            orderedArgs.Add(convertedValue);
                        }
                        catch (Exception)
                        {
                            return new Dictionary<string, List<double>>();
                        }
                    }
                    else
                    {
                        return new Dictionary<string, List<double>>();
                    }
                }
            }

            object result = methodInfo.Invoke(null, orderedArgs.ToArray());

            // Overlay results are returned without padding or area fills.
            if (result is Dictionary<string, List<double>> resultDict)
            {
                return resultDict;
            }
            else if (result is List<double> singleList)
            {
                return new Dictionary<string, List<double>> { { overlayName, singleList } };
            }

            return new Dictionary<string, List<double>>();
        }

        /// <summary>
        /// Generic converter for all indicators - converts List<double> to XyDataSeries with future projection support
        /// </summary>
        public static Dictionary<string, XyDataSeries<DateTime, double>> ConvertToXyDataSeriesWithProjection(
            List<DateTime> originalTimestamps,
            Dictionary<string, List<double>> indicatorResults,
            int futureProjectionBars = 0)
        {
            // Names are case-insensitive here, so two results differing only in case leave just
            // the later one.
            var result = new Dictionary<string, XyDataSeries<DateTime, double>>(StringComparer.OrdinalIgnoreCase);

            // Determine if we need extended timestamps
            var timestamps = originalTimestamps;
            // Timestamps are extended only when some series is longer than the input. In that case
            // the axis gains futureProjectionBars points, for example 100 plus 26 gives 126.
            if (futureProjectionBars > 0 && indicatorResults.Values.Any(v => v.Count > originalTimestamps.Count))
            {
                // Create extended marketData equivalent for timestamp extension
                var tempMarketData = originalTimestamps.Select((dt, i) => new BrivaNex.Models.MarketData { DateTime = dt }).ToList();
                timestamps = ExtendTimestamps(tempMarketData, futureProjectionBars);
            }

            foreach (var (name, values) in indicatorResults)
            {
                // Skip special indicators
                if (name.Equals("Trend", StringComparison.OrdinalIgnoreCase))
                    continue;

                // With 100 bars and 26 projection bars, a 126-value series uses the extended axis
                // and a 100-value series uses the original one. Any other length is cut to at most
                // 100 points, so a 110-value series keeps only its first 100.
                var series = new XyDataSeries<DateTime, double> { SeriesName = name };
                
                // If the indicator has more values than original timestamps, it's already extended
                if (values.Count == timestamps.Count)
                {
                    series.Append(timestamps, values.ToArray());
                }
                else if (values.Count == originalTimestamps.Count)
                {
                    // Values match original data
                    series.Append(originalTimestamps, values.ToArray());
                }
                else
                {
                    // Handle partial or mismatched data
                    var minCount = Math.Min(originalTimestamps.Count, values.Count);
                    series.Append(originalTimestamps.Take(minCount), values.Take(minCount).ToArray());
                }

                result[name] = series;
            }

            return result;
        }

        /// <summary>
        /// GENERIC AREA FILL CALCULATOR
        /// Calculates area fills for any indicator based on its AreaFillConfig configuration.
        /// </summary>
        /// <param name="results">The calculation results dictionary to modify</param>
        /// <param name="indicatorDefinition">The indicator definition containing AreaFills</param>
        /// <param name="parameters">Parameters used for the calculation (for dynamic levels)</param>
        public static void ApplyGenericAreaFills(
            Dictionary<string, List<double>> results,
            IndicatorFinalObject indicatorDefinition,
            Dictionary<string, object> parameters)
        {
            // Exit early if no area fills configured
            if (indicatorDefinition.AreaFills == null || indicatorDefinition.AreaFills.Count == 0)
            {
                return;
            }

            // Get the main indicator line
            var primaryName = indicatorDefinition.Name;
            // Fills are built only from the series keyed by the definition's Name. If that key is
            // absent, nothing is added.
            if (!results.ContainsKey(primaryName))
            {
                return;
            }

            var mainLine = results[primaryName];
            int dataCount = mainLine.Count;

            // Convert BrivaNex.Models.AreaFillConfig to AreaFillHelper.FillConfiguration
            var fillConfigs = new List<AreaFillHelper.FillConfiguration>();
            
            foreach (var areaFill in indicatorDefinition.AreaFills)
            {
                // Get the level value from parameters
                if (parameters.TryGetValue(areaFill.LevelParameterName, out var levelObject))
                {
                    // A fill whose level parameter is absent is skipped without notice. A level
                    // value that cannot be converted to double throws.
                    double levelValue = Convert.ToDouble(levelObject);
                    
                    // Convert AreaFillType enum
                    var fillType = ConvertAreaFillType(areaFill.FillType);
                    
                    // Generate series keys based on name and type
                    var lowerKey = $"{areaFill.SeriesPrefix}_{GetFillSuffix(areaFill.FillType, "Lower")}";
                    // With prefix "RSI", AboveLevel gives "RSI_FillLower" and "RSI_FillUpper", and
                    // BelowLevel gives "RSI_SupportFillLower" and "RSI_SupportFillUpper". Any
                    // other type falls through to the AboveLevel keys, so it shares them with an
                    // AboveLevel fill of the same prefix.
                    var upperKey = $"{areaFill.SeriesPrefix}_{GetFillSuffix(areaFill.FillType, "Upper")}";
                    
                    fillConfigs.Add(new AreaFillHelper.FillConfiguration
                    {
                        Name = areaFill.Name,
                        LevelValue = levelValue,
                        Type = fillType,
                        LowerSeriesKey = lowerKey,
                        UpperSeriesKey = upperKey
                    });
                }
            }

            // Generate area fill series using AreaFillHelper
            var fillResults = AreaFillHelper.CreateFillSeries(mainLine, fillConfigs, dataCount);

            // Add the generated fill series to results dictionary
            foreach (var fillResult in fillResults)
            {
                // Generated series replace any existing result with the same key.
                results[fillResult.Key] = fillResult.Value;
            }
        }

        /// <summary>
        /// Convert BrivaNex.Models.AreaFillType to AreaFillHelper.FillType
        /// </summary>
        private static AreaFillHelper.FillType ConvertAreaFillType(BrivaNex.Models.AreaFillType areaFillType)
        {
            // Unrecognised fill types are drawn as AboveLevel.
            return areaFillType switch
            {
                BrivaNex.Models.AreaFillType.AboveLevel => AreaFillHelper.FillType.AboveLevel,
                BrivaNex.Models.AreaFillType.BelowLevel => AreaFillHelper.FillType.BelowLevel,
                BrivaNex.Models.AreaFillType.BetweenLevels => AreaFillHelper.FillType.BetweenLevels,
                _ => AreaFillHelper.FillType.AboveLevel // Default fallback
            };
        }

        /// <summary>
        /// Generate appropriate suffix for fill series keys based on fill type
        /// </summary>
        private static string GetFillSuffix(BrivaNex.Models.AreaFillType fillType, string position)
        {
            return fillType switch
            {
                BrivaNex.Models.AreaFillType.AboveLevel when position == "Lower" => "FillLower",
                BrivaNex.Models.AreaFillType.AboveLevel => "FillUpper", 
                BrivaNex.Models.AreaFillType.BelowLevel when position == "Lower" => "SupportFillLower",
                BrivaNex.Models.AreaFillType.BelowLevel => "SupportFillUpper",
                _ => $"Fill{position}" // Default fallback
            };
        }

        /// <summary>
        /// GENERIC BAR COLOR CALCULATOR
        /// Applies bar colors to a chart window based on its BarColors configuration.
        /// </summary>
        public static void ApplyGenericBarColors(
            ChartWindow chartWindow,
            IndicatorFinalObject indicatorDefinition,
            Dictionary<string, object> parameters)
        {
            if (indicatorDefinition.BarColors == null || indicatorDefinition.BarColors.Count == 0)
            {
                return;
            }

            BarColorHelper.ApplyBarColors(
                chartWindow, 
                indicatorDefinition.Name, 
                indicatorDefinition.BarColors, 
                parameters
            );
        }

        // --- Calculation Methods ---

        private static readonly Dictionary<string, List<double>> TrendDataCache = new Dictionary<string, List<double>>();

        public static Dictionary<string, List<double>> CalculateDonchianChannel(
            List<double> high,
            List<double> low,
            List<double> close,
            int entryPeriod,
            int exitPeriod,
            int showSignalMarkers)
        {
            // Count comes from high, so low must be at least as long. Every output list gets
            // exactly count entries.
            int count = high.Count;
            var entryHigh = new List<double>(count);
            var entryLow = new List<double>(count);
            var exitHigh = new List<double>(count);
            var exitLow = new List<double>(count);

            // Calculate Entry Channel
            for (int i = 0; i < count; i++)
            {
                // Here the windows include bar i itself. With entryPeriod 20, the first channel
                // value is at index 19 and earlier ones are NaN.
                if (i < entryPeriod - 1)
                {
                    entryHigh.Add(double.NaN);
                    entryLow.Add(double.NaN);
                }
                else
                {
                    double maxHigh = double.MinValue;
                    double minLow = double.MaxValue;
                    for (int j = i - entryPeriod + 1; j <= i; j++)
                    {
                        if (high[j] > maxHigh) maxHigh = high[j];
                        if (low[j] < minLow) minLow = low[j];
                    }
                    entryHigh.Add(maxHigh);
                    entryLow.Add(minLow);
                }

                // Calculate Exit Channel
                if (i < exitPeriod - 1)
                {
                    exitHigh.Add(double.NaN);
                    exitLow.Add(double.NaN);
                }
                else
                {
                    double maxHigh = double.MinValue;
                    double minLow = double.MaxValue;
                    for (int j = i - exitPeriod + 1; j <= i; j++)
                    {
                        if (high[j] > maxHigh) maxHigh = high[j];
                        if (low[j] < minLow) minLow = low[j];
                    }
                    exitHigh.Add(maxHigh);
                    exitLow.Add(minLow);
                }
            }

            // Compute signal points
            var longEntrySignal = new List<double>(count);
            var shortEntrySignal = new List<double>(count);
            var longExitSignal = new List<double>(count);
            var shortExitSignal = new List<double>(count);

            // A bar that closes a position returns the state to flat, so a reversal needs a later
            // bar with a fresh entry break. At most one marker is set per bar.
            int currentState = 0; // 0 = Flat, 1 = Long, 2 = Short
            for (int i = 0; i < count; i++)
            {
                double st1 = double.NaN;
                double st2 = double.NaN;
                double ex1 = double.NaN;
                double ex2 = double.NaN;

                // With showSignalMarkers at 0, every signal stays NaN and the state never leaves
                // flat.
                if (showSignalMarkers != 0 && i >= 1)
                {
                    // A break means the channel edge moved compared with the previous bar, that
                    // is, a new extreme entered or an old one left the window. NaN edges never
                    // count.
                    bool longBreak = !double.IsNaN(entryHigh[i]) && !double.IsNaN(entryHigh[i - 1]) && entryHigh[i] > entryHigh[i - 1];
                    bool shortBreak = !double.IsNaN(entryLow[i]) && !double.IsNaN(entryLow[i - 1]) && entryLow[i] < entryLow[i - 1];
                    bool longExitBreak = !double.IsNaN(exitHigh[i]) && !double.IsNaN(exitHigh[i - 1]) && exitHigh[i] > exitHigh[i - 1];
                    bool shortExitBreak = !double.IsNaN(exitLow[i]) && !double.IsNaN(exitLow[i - 1]) && exitLow[i] < exitLow[i - 1];

                    // Markers sit 3% of the channel width outside the edge. An entry channel from
                    // 100 to 110 gives an offset of 0.3 and a long entry marker at 110.3. The exit
                    // channel width is used while the entry channel is still NaN, and 0 when both
                    // are NaN.
                    double offset = 0.0;
                    if (!double.IsNaN(entryHigh[i]) && !double.IsNaN(entryLow[i]))
                    {
                        offset = (entryHigh[i] - entryLow[i]) * 0.03;
                    }
                    else if (!double.IsNaN(exitHigh[i]) && !double.IsNaN(exitLow[i]))
                    {
                        offset = (exitHigh[i] - exitLow[i]) * 0.03;
                    }

                    if (currentState == 0)
                    {
                        // When both entry edges break on the same flat bar, long wins.
                        if (longBreak)
                        {
                            st1 = entryHigh[i] + offset;
                            currentState = 1;
                        }
                        else if (shortBreak)
                        {
                            st2 = entryLow[i] - offset;
                            currentState = 2;
                        }
                    }
                    else if (currentState == 1)
                    {
                        // A long closes when the exit channel's low drops, or failing that the
                        // entry channel's low. Both cases are recorded in LongExitSignal.
                        if (shortExitBreak)
                        {
                            ex1 = exitLow[i] - offset;
                            currentState = 0;
                        }
                        else if (shortBreak)
                        {
                            ex1 = entryLow[i] - offset;
                            currentState = 0;
                        }
                    }
                    else if (currentState == 2)
                    {
                        // A short closes when the exit channel's high rises, or failing that the
                        // entry channel's high. Both cases are recorded in ShortExitSignal.
                        if (longExitBreak)
                        {
                            ex2 = exitHigh[i] + offset;
                            currentState = 0;
                        }
                        else if (longBreak)
                        {
                            ex2 = entryHigh[i] + offset;
                            currentState = 0;
                        }
                    }
                }

                longEntrySignal.Add(st1);
                shortEntrySignal.Add(st2);
                longExitSignal.Add(ex1);
                shortExitSignal.Add(ex2);
            }

            return new Dictionary<string, List<double>>
            {
                ["EntryHigh"] = entryHigh,
                ["EntryLow"] = entryLow,
                ["ExitHigh"] = exitHigh,
                ["ExitLow"] = exitLow,
                ["LongEntrySignal"] = longEntrySignal,
                ["ShortEntrySignal"] = shortEntrySignal,
                ["LongExitSignal"] = longExitSignal,
                ["ShortExitSignal"] = shortExitSignal
            };
        }

        private struct DailySummary
        {
            public DateTime Date { get; set; }
            public double High { get; set; }
            public double Low { get; set; }
            public double Close { get; set; }
        }

        /// <summary>
        /// This enum is separate from the library's CandlePart. ConvertToLibraryCandlePart maps it
        /// before Indicator.Use is called.
        /// </summary>
        public enum CandlePart
        {
            Open, High, Low, Close, Volume, HL2, HLC3, OC2, OHL3, OHLC4
        }

    }
}
