using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using Skender.Stock.Indicators;
using Newtonsoft.Json;
using System.Net.Http;
using BrivaNex.Models;
using BrivaNex.Services;
using IndicatorInputs = System.Collections.Generic.Dictionary<string, object>;

// Alias for indicator parameter dictionaries
using IndicatorParams = System.Collections.Generic.Dictionary<string, object>;

// Alias for the library's CandlePart to avoid ambiguity with the nested CandlePart enum
using ConvertersCandlePart = Skender.Stock.Indicators.CandlePart;

namespace BrivaNex
{
    public static partial class IndicatorCalculator
    {
        /// <summary>
        /// Gets cached Trend line data for a specific Overlay instance.
        /// Returns null if no Trend data is cached for the given key.
        /// </summary>
        public static List<double>? GetTrendData(string overlayName)
        {
            // Returns null rather than an empty list when overlayName has no entry.
            return TrendDataCache.TryGetValue(overlayName, out var data) ? data : null;
        }

        /// <summary>
        /// Clears cached Trend data (called when Overlay is cleared or recalculated)
        /// </summary>
        public static void ClearTrendData(string overlayName)
        {
            // Removing a name that has no entry does nothing.
            TrendDataCache.Remove(overlayName);
        }

        /// <summary>
        /// Calculates overlay values based on input data series
        /// </summary>
        public static Dictionary<string, List<double>> CalculateOverlay(
            string overlayName,
            Dictionary<string, List<double>> marketData,
            Dictionary<string, object> parameters)
        {
            if (marketData == null || marketData.Count == 0)
            {
                return new Dictionary<string, List<double>>();
            }

            // Get the overlay definition to determine required parameters
            var overlayDefinition = IndicatorDefinitions.GetOverlay(overlayName);

            // Verify we have the right number of parameters
            if (overlayDefinition != null && overlayDefinition.Parameters.Any() &&
                (parameters == null || parameters.Count < overlayDefinition.Parameters.Count))
            {
                // Extra keys are allowed; only a count below the number of defined parameters is
                // rejected here. Names are matched individually in the loop below.
                return new Dictionary<string, List<double>>();
            }

            var overlay = IndicatorDefinitions.GetOverlay(overlayName);
            if (overlay == null)
            {
                return new Dictionary<string, List<double>>();
            }

            // Get method info
            var methodInfo = overlay.PluginType != null 
                ? overlay.PluginType.GetMethod("Calculate", BindingFlags.Public | BindingFlags.Static)
                : typeof(IndicatorCalculator).GetMethod($"Calculate{overlayName.Replace(" ", "")}");
                
            if (methodInfo == null)
            {
                return new Dictionary<string, List<double>>();
            }

            // Build parameter list for method invocation
            var methodParameters = new List<object>();

            // First add all CalcOptions (series data)
            foreach (var input in overlay.CalcOptions)
            {
                // Unlike CalculateIndicator, an overlay does not fall back to Close: any missing
                // series makes the whole result empty.
                if (marketData.TryGetValue(input, out var data))
                {
                    methodParameters.Add(data);
                }
                else
                {
                    return new Dictionary<string, List<double>>();
                }
            }

            // Add parameters with type conversion
            var paramInfos = methodInfo.GetParameters();
            // parameters can be null here only when the overlay defines no Parameters, because the
            // check above returns early otherwise. In that case this loop never reads it.
            foreach (var param in overlay.Parameters)
            {
                if (!parameters.TryGetValue(param, out var paramValue))
                {
                    var availableKeys = string.Join(", ", parameters.Keys);
                    MessageBox.Show($"? Required parameter '{param}' not found. Available: [{availableKeys}]");
                    return new Dictionary<string, List<double>>();
                }

                // Determine the expected parameter type from the method signature
                // CalcOptions are parameters 0 to (CalcOptions.Count - 1)
                var paramIndex = methodParameters.Count; // Current index in parameter array
                // The settings follow the series in the method signature, so the number of
                // arguments added so far is the index of the next parameter. The signature must
                // list the CalcOptions series first, then the settings in the order of
                // overlay.Parameters.
                var expectedType = paramInfos[paramIndex].ParameterType;

                // Convert parameter value to match method signature
                try
                {
                    object? convertedValue;
                    if (expectedType == typeof(int))
                    {
                        // Convert.ToInt32 rounds half to even, so a slider value of 14.5 becomes
                        // 14 and 15.5 becomes 16. Types other than int and double pass through
                        // unchanged and must already match the method's parameter type.
                        convertedValue = Convert.ToInt32(paramValue);
                    }
                    else if (expectedType == typeof(double))
                    {
                        convertedValue = Convert.ToDouble(paramValue);
                    }
                    else
                    {
                        convertedValue = paramValue;
                    }

                    methodParameters.Add(convertedValue);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"? Could not convert parameter '{param}' to {expectedType.Name}: {ex.Message}",
                        "Type Conversion Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return new Dictionary<string, List<double>>();
                }
            }

            // Invoke method
            var result = methodInfo.Invoke(null, methodParameters.ToArray());

            // Handle different result types
            if (result is List<double> singleResult)
            {
                // A single list is keyed by the first plot name when Plots is not empty, as in
                // ProcessCalculationResult, so the chart finds the plot's settings.
                return new Dictionary<string, List<double>>
                {
                    { overlay.Plots.Count > 0 ? overlay.Plots[0].Name : overlayName, singleResult }
                };
            }
            else if (result is Dictionary<string, List<double>> dictResult)
            {
                // Cache Trend line data if available (for TrendHist support)
                if (dictResult.TryGetValue("Trend", out var trendLine))
                {
                    // The entry is overwritten on every calculation that returns a Trend series. A
                    // result without one leaves any earlier entry in place until ClearTrendData
                    // removes it.
                    TrendDataCache[overlayName] = trendLine;
                }
                return dictResult;
            }
            else if (result != null && result.GetType().IsGenericType &&
                     result.GetType().FullName.Contains("ValueTuple"))
            {
                // Handle tuple results for multi-value returns
                var tupleResult = new Dictionary<string, List<double>>();
                // Tuple items are matched to Plots by position. Items that are not List<double>
                // leave their plot unset, and items or plots beyond the shorter of the two counts
                // are dropped.
                var items = result.GetType().GetFields().Select(f => f.GetValue(result)).ToList();

                for (int i = 0; i < items.Count && i < overlay.Plots.Count; i++)
                {
                    if (items[i] is List<double> listResult)
                    {
                        tupleResult[overlay.Plots[i].Name] = listResult;
                    }
                }

                return tupleResult;
            }

            return new Dictionary<string, List<double>>();
        }

        // Converts the string-based calcOptions from IndicatorFinalObject to the appropriate CandlePart
        // enum used by Skender.Stock.Indicators for extracting price values from candles
        public static CandlePart DetermineCandlePart(List<string> calcOptions)
        {
            // Check for combination prices first (HL2, HLC3, etc.)
            if (calcOptions.Contains("HL2")) return CandlePart.HL2;
            // The order of these checks decides ties: a list holding both "HL2" and "HLC3" yields
            // HL2, whatever else it contains.
            if (calcOptions.Contains("HLC3")) return CandlePart.HLC3;
            if (calcOptions.Contains("OC2")) return CandlePart.OC2;
            if (calcOptions.Contains("OHL3")) return CandlePart.OHL3;
            if (calcOptions.Contains("OHLC4")) return CandlePart.OHLC4;

            // If it's a single option, return the specific CandlePart
            if (calcOptions.Count == 1)
            {
                // An unknown single name falls back to Close. An empty list also ends in Close,
                // after all checks below fail.
                switch (calcOptions[0])
                {
                    case "Open": return CandlePart.Open;
                    case "High": return CandlePart.High;
                    case "Low": return CandlePart.Low;
                    case "Close": return CandlePart.Close;
                    case "Volume": return CandlePart.Volume;
                    default: return CandlePart.Close; // Default to Close if unknown
                }
            }

            // For combinations we didn't explicitly identify above, return the closest match
            if (calcOptions.Count == 2 && calcOptions.Contains("High") && calcOptions.Contains("Low"))
                return CandlePart.HL2;
            if (calcOptions.Count == 2 && calcOptions.Contains("Open") && calcOptions.Contains("Close"))
                return CandlePart.OC2;
            if (calcOptions.Count == 3 && calcOptions.Contains("High") && calcOptions.Contains("Low") && calcOptions.Contains("Close"))
                return CandlePart.HLC3;
            if (calcOptions.Count == 3 && calcOptions.Contains("Open") && calcOptions.Contains("High") && calcOptions.Contains("Low"))
                return CandlePart.OHL3;
            if (calcOptions.Count == 4 && calcOptions.Contains("Open") && calcOptions.Contains("High") && calcOptions.Contains("Low") && calcOptions.Contains("Close"))
                return CandlePart.OHLC4;

            // Default to Close as a universal fallback
            return CandlePart.Close;
        }

        /// <summary>
        /// Calculates overlay values based on input market data with proper CandlePart processing
        /// </summary>
        public static Dictionary<string, List<double>> CalculateOverlay(
            string indicatorName,
            List<MarketData> marketDataList,
            Dictionary<string, object> parameters)
        {
            // A call with no parameters returns empty, even for an overlay that defines none or
            // whose DefaultSettings could supply them.
            if (marketDataList == null || marketDataList.Count == 0 || parameters == null || parameters.Count == 0)
            {
                return new Dictionary<string, List<double>>();
            }

            // Get overlay definition by name
            var overlayDefinition = IndicatorDefinitions.GetOverlay(indicatorName);

            if (overlayDefinition == null)
            {
                return new Dictionary<string, List<double>>();
            }

            // Check if this overlay has a plugin
            if (overlayDefinition.PluginType != null)
            {
                // Build market data dictionary
                var marketDataDict = new Dictionary<string, List<double>>();
                foreach (var option in overlayDefinition.CalcOptions)
                {
                    // GetProperty matches the option name against MarketData properties, so
                    // derived options such as "HL2" add no series. The dictionary overload then
                    // finds the key missing and returns an empty result.
                    var prop = typeof(MarketData).GetProperty(option);
                    if (prop != null)
                    {
                        // Unboxing with (double) requires the property to be declared as double; a
                        // property of any other type throws InvalidCastException here.
                        marketDataDict[option] = marketDataList.Select(b => (double)prop.GetValue(b)!).ToList();
                    }
                }

                // Build parameters dictionary with defaults
                var parametersWithDefaults = new Dictionary<string, object>(parameters);
                if (overlayDefinition.DefaultSettings != null)
                {
                    foreach (var kvp in overlayDefinition.DefaultSettings)
                    {
                        if (!parametersWithDefaults.ContainsKey(kvp.Key))
                        {
                            parametersWithDefaults[kvp.Key] = kvp.Value;
                        }
                    }
                }

                // Call the dictionary version which will invoke the plugin
                return CalculateOverlay(indicatorName, marketDataDict, parametersWithDefaults);
            }

            // Convert market bars to Skender.Stock.Indicators quotes
            var quotes = marketDataList.Select(md => new Quote
            {
                Date = md.DateTime,
                Open = (decimal)md.Open,
                High = (decimal)md.High,
                Low = (decimal)md.Low,
                Close = (decimal)md.Close,
                Volume = (decimal)md.Volume
            });

            // Apply specific CandlePart if the Overlay has exactly one calcOption
            object inputData = quotes;

            // The quotes query is deferred, so the double-to-decimal casts run only when the
            // sequence is enumerated, and again on each enumeration. A NaN or infinite price
            // throws OverflowException at that point rather than where the query is built.
            if (overlayDefinition.CalcOptions != null && overlayDefinition.CalcOptions.Count == 1)
            {
                // Determine the appropriate CandlePart based on the calcOptions
                CandlePart cp = DetermineCandlePart(overlayDefinition.CalcOptions);

                // Close never goes through Indicator.Use. The method therefore receives the raw
                // Quote sequence for Close, for an unknown single option, and for zero or several
                // CalcOptions. Otherwise it receives the output of Indicator.Use. Its first
                // parameter must accept whichever of these it is given.
                if (cp != CandlePart.Close) // Only process if not the default
                {
                    // Convert CandlePart to library's CandlePart enum value
                    ConvertersCandlePart libraryCp = ConvertToLibraryCandlePart(cp);

                    // Generate the specific price data using library's function
                    inputData = Skender.Stock.Indicators.Indicator.Use(quotes, libraryCp);
                }
            }

            // Get method info from built-in methods
            string methodName = $"Calculate{indicatorName.Replace(" ", "")}";
            // GetMethod by name alone throws AmbiguousMatchException when several public overloads
            // share the name. Each built-in name must map to exactly one public method, e.g.
            // "Bollinger Bands" to CalculateBollingerBands.
            var methodInfo = typeof(IndicatorCalculator).GetMethod(methodName);

            if (methodInfo == null)
            {
                return new Dictionary<string, List<double>>();
            }

            // Build parameter list for method invocation
            var methodParameters = new List<object> { inputData };

            if (!AppendMethodParameters(methodInfo, overlayDefinition, parameters, methodParameters))
            {
                return new Dictionary<string, List<double>>();
            }

            // Invoke method
            var result = methodInfo.Invoke(null, methodParameters.ToArray());
            return ProcessCalculationResult(result, indicatorName, overlayDefinition);
        }

        /// <summary>
        /// Appends method parameters for built-in methods with proper type conversion
        /// </summary>
        private static bool AppendMethodParameters(MethodInfo methodInfo, IndicatorFinalObject overlayDefinition,
            Dictionary<string, object> inputParams, List<object> methodParams)
        {
            var methodParamInfos = methodInfo.GetParameters();

            // Add all parameters defined in the Overlay definition
            for (int i = 0; i < overlayDefinition.Parameters.Count; i++)
            {
                string paramName = overlayDefinition.Parameters[i];
                if (!inputParams.TryGetValue(paramName, out object paramValue))
                {
                    ThemedMessageBox.Show($"⚠ Required parameter {paramName} not found in inputs", "Indicator Calculation",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                // Convert parameter value to match method signature
                try
                {
                    // The input series is always exactly one argument at index 0, so setting i
                    // maps to method parameter i + 1.
                    Type expectedType = methodParamInfos[i + 1].ParameterType; // +1 to skip the input data candles series
                    // Convert.ChangeType needs a value that implements IConvertible. A double 14.6
                    // bound for an int parameter becomes 15, and a string such as "14" is parsed
                    // with the current culture.
                    object convertedValue = Convert.ChangeType(paramValue, expectedType);
                    methodParams.Add(convertedValue);
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show($"? Could not convert parameter '{paramName}' to {methodParamInfos[i + 1].ParameterType.Name}: {ex.Message}",
                        "Type Conversion Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Processes calculation result and converts to Dictionary format
        /// </summary>
        private static Dictionary<string, List<double>> ProcessCalculationResult(object result, string indicatorName,
            IndicatorFinalObject overlayDefinition)
        {
            var resultDict = new Dictionary<string, List<double>>();

            // Handle different result types
            if (result is Dictionary<string, List<double>>)
            {
                // A dictionary result is returned as the same instance, with no padding and no
                // Trend caching.
                return (Dictionary<string, List<double>>)result;
            }
            else if (result is List<double> listResult)
            {
                // Single list result - use overlay name or first plot name as key
                string key = indicatorName;
                // A single list takes the first plot's name when one exists, otherwise the
                // indicator name.
                if (overlayDefinition.Plots != null && overlayDefinition.Plots.Count > 0)
                {
                    key = overlayDefinition.Plots[0].Name;
                }
                resultDict[key] = listResult;
                return resultDict;
            }
            else if (result != null && result.GetType().IsGenericType &&
                    result.GetType().FullName.Contains("ValueTuple"))
            {
                // Handle tuple results (for methods that return multiple arrays like Bollinger Bands)
                var items = result.GetType().GetFields().Select(f => f.GetValue(result)).ToList();

                // Map each tuple item to the appropriate Plot by index
                for (int i = 0; i < items.Count && i < overlayDefinition.Plots.Count; i++)
                {
                    if (items[i] is List<double> doubleArray)
                    {
                        resultDict[overlayDefinition.Plots[i].Name] = doubleArray;
                    }
                }

                return resultDict;
            }

            // Return empty dictionary if processing failed
            return resultDict;
        }

        /// <summary>
        /// Maps our app's CandlePart enum to Skender's CandlePart enum.
        /// </summary>
        private static ConvertersCandlePart ConvertToLibraryCandlePart(CandlePart cp)
        {
            // Direct mapping for simple candle parts
            switch (cp)
            {
                // Mapping by name rather than casting the numeric value keeps the result
                // independent of the order in which each enum declares its members.
                case CandlePart.Open: return ConvertersCandlePart.Open;
                case CandlePart.High: return ConvertersCandlePart.High;
                case CandlePart.Low: return ConvertersCandlePart.Low;
                case CandlePart.Close: return ConvertersCandlePart.Close;
                case CandlePart.Volume: return ConvertersCandlePart.Volume;
                case CandlePart.HL2: return ConvertersCandlePart.HL2;
                case CandlePart.HLC3: return ConvertersCandlePart.HLC3;
                case CandlePart.OC2: return ConvertersCandlePart.OC2;
                case CandlePart.OHL3: return ConvertersCandlePart.OHL3;
                case CandlePart.OHLC4: return ConvertersCandlePart.OHLC4;
                default: return ConvertersCandlePart.Close; // Default fallback
            }
        }

        /// <summary>
        /// Calculates indicator values based on input data series
        /// </summary>
        public static Dictionary<string, List<double>> CalculateIndicator(
            string indicatorName,
            Dictionary<string, List<double>> marketData,
            Dictionary<string, object> parameters)
        {
            // An empty parameters dictionary returns empty even for TrendAdaptive, whose settings
            // have defaults below.
            if (marketData == null || marketData.Count == 0 || parameters == null || parameters.Count == 0)
            {
                return new Dictionary<string, List<double>>();
            }

            // Special handling for TrendAdaptive (no plugin, uses built-in methods)
            if (indicatorName == "TrendAdaptive")
            {
                if (!marketData.ContainsKey("Close"))
                {
                    MessageBox.Show("Close prices are required for TrendAdaptive calculation", "Missing Data",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return new Dictionary<string, List<double>>();
                }

                var closePrices = marketData["Close"];
                // Defaults apply per key: Period 21, MidlineLevel 0.0, ColorMode 1. TrendAdaptive
                // is handled before the definition lookup, so it needs no entry in
                // IndicatorDefinitions.
                int period = parameters.ContainsKey("Period") ? Convert.ToInt32(parameters["Period"]) : 21;
                double midlineLevel = parameters.ContainsKey("MidlineLevel") ? Convert.ToDouble(parameters["MidlineLevel"]) : 0.0;
                int colorMode = parameters.ContainsKey("ColorMode") ? Convert.ToInt32(parameters["ColorMode"]) : 1;

                // Call CalculateTrendAdaptive with correct parameter order
                return CalculateTrendAdaptive(closePrices, period, midlineLevel, colorMode);
            }

            // Get indicator definition by name
            var overlayDefinition = IndicatorDefinitions.GetIndicator(indicatorName);

            if (overlayDefinition == null)
            {
                return new Dictionary<string, List<double>>();
            }

            // Get method info - handle both plugin and built-in indicators
            MethodInfo? methodInfo = null;
            if (overlayDefinition.PluginType != null)
            {
                // Plugin-based indicator: get Calculate method from plugin type
                methodInfo = overlayDefinition.PluginType.GetMethod("Calculate", BindingFlags.Public | BindingFlags.Static);
            }
            else
            {
                // Built-in indicator: get Calculate method from IndicatorCalculator using reflection
                string methodName = $"Calculate{indicatorName.Replace(" ", "")}";
                // Spaces are removed from the name to build the method name, so the same
                // single-overload rule applies here.
                methodInfo = typeof(IndicatorCalculator).GetMethod(methodName);
            }
            
            if (methodInfo == null)
            {
                var available = string.Join("\n", typeof(IndicatorCalculator).GetMethods()
                    .Where(m => m.Name.StartsWith("Calculate"))
                    .Select(m => m.Name)
                    .Distinct()
                    .OrderBy(m => m));
                var expected = overlayDefinition.PluginType != null 
                    ? $"Calculate (in plugin)" 
                    : $"Calculate{indicatorName.Replace(" ", "")}";
                MessageBox.Show($"? Error: Method {expected} not found in {(overlayDefinition.PluginType != null ? overlayDefinition.PluginType.Name : "IndicatorCalculator")}\n\nAvailable methods:\n{available}",
                    "Method Not Found", MessageBoxButton.OK, MessageBoxImage.Error);
                return new Dictionary<string, List<double>>();
            }

            // Build parameter list for method invocation
            var result_msg = "Method parameters:";
            var parameters_list = new List<object>();

            // First add all CalcOptions (series data) - required inputs
            foreach (var input in overlayDefinition.CalcOptions)
            {
                // Try to find exact match first (e.g., HT_DCPERIOD needs HT_DCPERIOD input)
                if (marketData.TryGetValue(input, out var data))
                {
                    parameters_list.Add(data);
                    result_msg += $"\n- {input}: {data.Count} values";
                }
                // Fall back to Close if exact match not found (for most indicators)
                else if (marketData.TryGetValue("Close", out var closeData))
                {
                    parameters_list.Add(closeData);
                    result_msg += $"\n- {input} not found, using Close: {closeData.Count} values";
                }
                else
                {
                    MessageBox.Show($"? Required input {input} not found in market data and Close data is not available");
                    return new Dictionary<string, List<double>>();
                }
            }

            // Add parameters with type conversion
            var paramInfos = methodInfo.GetParameters();
            foreach (var param in overlayDefinition.Parameters)
            {
                if (!parameters.TryGetValue(param, out var paramValue))
                {
                    ThemedMessageBox.Show($"⚠ Required parameter {param} not found in inputs", "Indicator Calculation",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return new Dictionary<string, List<double>>();
                }

                // Determine the expected parameter type from the method signature
                // CalcOptions are parameters 0 to (CalcOptions.Count - 1), so parameters start at CalcOptions.Count
                var paramIndex = parameters_list.Count; // Current index in parameter array (skips CalcOptions)
                // Same positional rule as the overlay path: with two CalcOptions the first setting
                // is read from parameter index 2, so a signature that orders its arguments
                // differently receives mismatched values.
                var expectedType = paramInfos[paramIndex].ParameterType;

                // Convert parameter value to match method signature
                try
                {
                    object? convertedValue;
                    if (expectedType == typeof(int))
                    {
                        convertedValue = Convert.ToInt32(paramValue);
                    }
                    else if (expectedType == typeof(double))
                    {
                        convertedValue = Convert.ToDouble(paramValue);
                    }
                    else
                    {
                        convertedValue = paramValue;
                    }

                    parameters_list.Add(convertedValue);
                    result_msg += $"\n- {param}: {convertedValue} ({convertedValue.GetType().Name})";
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"? Could not convert parameter '{param}' to {expectedType.Name}: {ex.Message}",
                        "Type Conversion Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return new Dictionary<string, List<double>>();
                }
            }

            // Length of the primary series, used to pad the results
            int expectedLength = marketData.First().Value.Count;

            // Invoke method
            var result = methodInfo.Invoke(null, parameters_list.ToArray());

            // Handle different result types
            Dictionary<string, List<double>> resultDict;
            if (result is List<double> singleResult)
            {
                resultDict = new Dictionary<string, List<double>>
                {
                    { indicatorName, singleResult }
                };
            }
            else if (result is Dictionary<string, List<double>> dictResult)
            {
                resultDict = dictResult;
            }
            else if (result != null && result.GetType().IsGenericType &&
                        result.GetType().FullName.Contains("ValueTuple"))
            {
                // Handle tuple results for multi-value returns
                resultDict = new Dictionary<string, List<double>>();
                var items = result.GetType().GetFields().Select(f => f.GetValue(result)).ToList();

                for (int i = 0; i < items.Count && i < overlayDefinition.Plots.Count; i++)
                {
                    if (items[i] is List<double> listResult)
                    {
                        resultDict[overlayDefinition.Plots[i].Name] = listResult;
                    }
                }
            }
            else
            {
                // Unrecognised results, including null, return empty before area fills and padding
                // run.
                return new Dictionary<string, List<double>>();
            }

            // Apply fillMaxMin if specified in individual output Properties (already parsed as bool or PriceSeries)
            ApplyGenericAreaFills(resultDict, overlayDefinition, parameters);

            // Pad all results with leading NaN values to match market data length
            // This ensures all indicators have the same series length as the primary price series
            return PadIndicatorResults(resultDict, expectedLength);
        }

        /// <summary>
        /// Calculates indicator values based on input market data with proper CandlePart processing
        /// </summary>
        public static Dictionary<string, List<double>> CalculateIndicator(
            string indicatorName,
            List<MarketData> marketDataList,
            Dictionary<string, object> parameters)
        {
            if (marketDataList == null || marketDataList.Count == 0 || parameters == null || parameters.Count == 0)
            {
                return new Dictionary<string, List<double>>();
            }

            // Get indicator definition by name
            var overlayDefinition = IndicatorDefinitions.GetIndicator(indicatorName);

            if (overlayDefinition == null)
            {
                return new Dictionary<string, List<double>>();
            }

            // Convert market bars to Skender.Stock.Indicators quotes
            var quotes = marketDataList.Select(md => new Quote
            {
                Date = md.DateTime,
                Open = (decimal)md.Open,
                High = (decimal)md.High,
                Low = (decimal)md.Low,
                Close = (decimal)md.Close,
                Volume = (decimal)md.Volume
            });

            // Apply specific CandlePart if the indicator has exactly one calcOption
            object inputData = quotes;

            if (overlayDefinition.CalcOptions != null && overlayDefinition.CalcOptions.Count == 1)
            {
                // Determine the appropriate CandlePart based on the calcOptions
                CandlePart cp = DetermineCandlePart(overlayDefinition.CalcOptions);

                if (cp != CandlePart.Close) // Only process if not the default
                {
                    // Convert CandlePart to library's CandlePart enum value
                    ConvertersCandlePart libraryCp = ConvertToLibraryCandlePart(cp);

                    // Generate the specific price data using library's function
                    inputData = Skender.Stock.Indicators.Indicator.Use(quotes, libraryCp);
                }
            }

            // Get method info from built-in methods
            if (overlayDefinition.PluginType != null)
            {
                // Plugin-based indicator: pass the bar series to the dictionary overload, which invokes the plugin
                var marketDataDict = new Dictionary<string, List<double>>();
                foreach (var option in overlayDefinition.CalcOptions.Append("Close"))
                {
                    var prop = typeof(MarketData).GetProperty(option);
                    if (prop != null)
                    {
                        marketDataDict[option] = marketDataList.Select(b => Convert.ToDouble(prop.GetValue(b))).ToList();
                    }
                }
                return CalculateIndicator(indicatorName, marketDataDict, parameters);
            }

            string methodName = $"Calculate{indicatorName.Replace(" ", "")}";
            var methodInfo = typeof(IndicatorCalculator).GetMethod(methodName);

            if (methodInfo == null)
            {
                return new Dictionary<string, List<double>>();
            }

            // Build parameter list for method invocation
            var methodParameters = new List<object> { inputData };

            if (!AppendMethodParameters(methodInfo, overlayDefinition, parameters, methodParameters))
            {
                return new Dictionary<string, List<double>>();
            }

            // Invoke method
            var result = methodInfo.Invoke(null, methodParameters.ToArray());
            // This overload returns results without padding them to the bar count, unlike the
            // dictionary overload.
            return ProcessCalculationResult(result, indicatorName, overlayDefinition);
        }

        /// <summary>
        /// Pads all indicator result series with leading NaN values to match market data length.
        /// This ensures all indicators have the same series length as the primary price series,
        /// even if the indicator needs warmup period to calculate valid values.
        /// This prevents series length mismatches when sliders change the indicator settings.
        /// </summary>
        private static Dictionary<string, List<double>> PadIndicatorResults(
            Dictionary<string, List<double>> results,
            int expectedLength)
        {
            var paddedResults = new Dictionary<string, List<double>>();

            foreach (var kvp in results)
            {
                string key = kvp.Key;
                List<double> series = kvp.Value;
                // Example: 100 bars and an 86-value series give 14 leading NaN values. A series
                // longer than expectedLength is kept whole, not trimmed.
                int missingCount = expectedLength - series.Count;

                if (missingCount > 0)
                {
                    // Prepend NaN values at the beginning
                    var padded = new List<double>(expectedLength);
                    for (int i = 0; i < missingCount; i++)
                    {
                        padded.Add(double.NaN);
                    }
                    padded.AddRange(series);
                    paddedResults[key] = padded;
                }
                else
                {
                    // When no padding is needed, the caller's list is reused rather than copied.
                    paddedResults[key] = series;
                }
            }

            return paddedResults;
        }
    }
}
