using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivaNex.Backtest.WFO.Rules
{
    /// <summary>
    /// Zero Lag Direction WFO Rule
    /// Adapted from VossBandPassFilter indicator for WFO backtesting
    /// Strategy: Long on Voss upturn (Voss[0] > Voss[1] and Voss[1] < Voss[2]), Short on downturn
    /// Parameters: length (Zero Lag calculation period), lead (Voss predictor lead)
    /// </summary>
    public class ZeroLagDirectionIndicatorRule : IWfoIndicatorRule
    {
        // Per-instance cache keyed by dataset and parameter combination
        private readonly Dictionary<string, Dictionary<string, Dictionary<string, List<double?>>>> _indicatorCache = new();
        
        /// <summary>
        /// Gets the human-readable name of this indicator rule for display purposes.
        /// </summary>
        public string RuleName => "Zero Lag Direction";

        /// <summary>
        /// Defines the adjustable parameters for this rule and their value ranges.
        /// </summary>
        public List<ParameterDefinition> GetParameterDefinitions()
        {
            // 8 lengths by 7 leads gives 56 combinations, all built the first time a dataset is
            // seen: 8 ZeroLag series and 56 Voss series.
            return new List<ParameterDefinition>
            {
                ParameterDefinition.List("length", new object[] { 10, 15, 20, 25, 30, 35, 40, 50 }),
                ParameterDefinition.List("lead", new object[] { 1, 2, 3, 4, 5, 6, 8 })
            };
        }

        /// <summary>
        /// Calculates indicator values for all data points using the provided parameters.
        /// Uses caching to pre-compute all possible values once for efficiency.
        /// </summary>
        public Dictionary<string, List<double?>> CalculateIndicators(List<Models.MarketData> data, Dictionary<string, object> parameters)
        {
            // Extract current parameters
            var length = (int)parameters["length"];
            // Both values are unboxed with (int), which throws unless each was stored as a boxed
            // int.
            var lead = (int)parameters["lead"];
            
            // Create cache key for current data set
            var dataKey = WfoDataKey.For(data);
            // Example: length 20 and lead 3 give "20_3". The dataset key holds bar count,
            // first and last timestamps to the minute and a hash of the closes.
            var paramKey = $"{length}_{lead}";
            
            // Check if we already calculated this specific combination
            if (_indicatorCache.ContainsKey(dataKey) && _indicatorCache[dataKey].ContainsKey(paramKey))
            {
                // Returns the cached dictionary and its lists themselves; changing them changes
                // what later calls see.
                return _indicatorCache[dataKey][paramKey];
            }
            
            // Check if we already pre-calculated all combinations for this dataset
            if (!_indicatorCache.ContainsKey(dataKey))
            {
                // Pre-calculate ALL possible Length -> Lead combinations once (expensive operation)
                PrecalculateAllCombinations(data, dataKey);
            }
            
            // Return the pre-calculated values
            if (_indicatorCache.ContainsKey(dataKey) && _indicatorCache[dataKey].ContainsKey(paramKey))
            {
                // Only a length or lead outside the listed values misses here; those go to the
                // fallback below and are never cached.
                return _indicatorCache[dataKey][paramKey];
            }
            
            // Fallback calculation (shouldn't happen with proper cache)
            return CalculateForParameters(data, length, lead);
        }

        /// <summary>
        /// Pre-calculates all Length -> Lead combinations for caching efficiency.
        /// </summary>
        private void PrecalculateAllCombinations(List<Models.MarketData> data, string dataKey)
        {
            var paramDefs = GetParameterDefinitions();
            var lengthDef = paramDefs.First(p => p.Name == "length");
            var leadDef = paramDefs.First(p => p.Name == "lead");
            
            var lengths = lengthDef.ValueList.Cast<int>().ToList();
            var leads = leadDef.ValueList.Cast<int>().ToList();
            
            var cacheForData = new Dictionary<string, Dictionary<string, List<double?>>>();
            
            // First calculate Zero Lag for all lengths
            var zeroLagCache = new Dictionary<int, List<double?>>();
            // ZeroLag depends only on length, so it is computed once per length and shared by
            // every lead.
            foreach (var len in lengths)
            {
                zeroLagCache[len] = ComputeZeroLag(data, len);
            }
            
            // Then calculate Voss for all combinations
            foreach (var len in lengths)
            {
                // All seven entries for this length hold the same ZeroLag list instance.
                var zlList = zeroLagCache[len];
                
                foreach (var ld in leads)
                {
                    var paramKey = $"{len}_{ld}";
                    var vossList = ComputeVoss(zlList, ld);
                    
                    cacheForData[paramKey] = new Dictionary<string, List<double?>>
                    {
                        ["ZeroLag"] = zlList,
                        ["Voss"] = vossList
                    };
                }
            }
            
            // Stored only after every combination finishes, so an exception leaves no partial
            // entry for this dataset.
            _indicatorCache[dataKey] = cacheForData;
        }

        /// <summary>
        /// Non-cached calculation for current parameters (fallback)
        /// </summary>
        private Dictionary<string, List<double?>> CalculateForParameters(List<Models.MarketData> data, int length, int lead)
        {
            var zl = ComputeZeroLag(data, length);
            var voss = ComputeVoss(zl, lead);
            
            return new Dictionary<string, List<double?>>
            {
                ["ZeroLag"] = zl,
                ["Voss"] = voss
            };
        }

        /// <summary>
        /// Computes Zero Lag EMA using NinjaTrader algorithm
        /// </summary>
        private static List<double?> ComputeZeroLag(List<Models.MarketData> data, int len)
        {
            int n = data.Count;
            // Bars without enough history stay null.
            var result = new List<double?>(new double?[n]); // Initialize with nulls
            
            // Precompute cosine weights for centered FIR smoothing
            var weights = new double[len];
            double weightSum = 0;
            for (int i = 0; i < len; i++)
            {
                double offset = i + 1;
                // Weights are symmetric and all positive for len >= 1. Example len 3: offsets 1,
                // 2, 3 over 4 give 1, 2, 1, sum 4. Symmetry means the direction Pass 2 applies
                // them in makes no difference.
                weights[i] = 1 - Math.Cos(2 * Math.PI * offset / (len + 1));
                weightSum += weights[i];
            }

            // Pass 1: compute raw KalmanFilter values (stored in rawKF array)
            var queue = new Queue<double>();
            double sum = 0;
            var rawKF = new double[n];
            Array.Fill(rawKF, double.NaN); // default to NaN for early bars

            for (int i = 0; i < n; i++)
            {
                double close = data[i].Close;
                queue.Enqueue(close);
                sum += close;

                // Keeps the window at the last len closes, so sum is always their total.
                if (queue.Count > len)
                    sum -= queue.Dequeue();

                if (queue.Count == len)
                {
                    double sma = sum / len;
                    
                    // i >= len keeps data[i - len] in range, so the first raw value is at bar len
                    // and bars 0 to len - 1 stay NaN.
                    if (i >= len && i >= 2)
                    {
                        // NinjaTrader uses close values, not previous indicator values
                        double prev1 = data[i - 2].Close;  // Kalman[-2]
                        // The close just before the current window, which covers bars i - len + 1
                        // to i.
                        double prev2 = data[i - len].Close;  // Kalman[-len]
                        
                        double sum1 = len * (1.5 * close - 0.5 * prev1 + prev2 / len - sma);
                        // For a constant close of 50: sma 50, sum1 50, raw value 0, so flat prices
                        // give a zero line.
                        rawKF[i] = sum1 - sma;
                    }
                }
            }

            // Pass 2: apply weighted smoothing and final ZL calculation
            for (int i = len - 1; i < n; i++)
            {
                // The window needs raw values at bars i - len + 1 to i, which start at bar len, so
                // the first output is at bar 2 * len - 1; with length 10 that is bar 19.
                double weightedSum = 0;
                bool anyNaN = false;
                
                for (int j = 0; j < len; j++)
                {
                    double val = rawKF[i - j];
                    // NaN only appears at the start, so one NaN means the whole window is not
                    // ready.
                    if (double.IsNaN(val))
                    {
                        anyNaN = true;
                        break;
                    }
                    weightedSum += weights[j] * val;
                }
                
                if (!anyNaN)
                {
                    result[i] = weightedSum / weightSum;
                }
            }

            return result;
        }

        /// <summary>
        /// Computes Voss predictor using NinjaTrader algorithm
        /// </summary>
        private static List<double?> ComputeVoss(List<double?> zl, int lead)
        {
            int n = zl.Count;
            // Looks back 3 * lead bars: lead 2 uses the previous 6 values.
            int coeff = 3 * lead;
            // Example: lead 1 gives 3, lead 2 gives 4.5.
            double quotient = (3.0 + 3.0 * lead) / 2.0;
            
            var result = new List<double?>(new double?[n]);
            
            // Initialize first bars with ZeroLag values
            for (int i = 0; i < Math.Min(coeff, n); i++)
            {
                // Seed bars copy ZeroLag with nulls turned into 0, so every Voss entry has a
                // value. Until ZeroLag starts, the recursion below sees only zeros and stays at 0.
                result[i] = zl[i] ?? 0.0;
            }
            
            // Apply Voss formula
            for (int i = coeff; i < n; i++)
            {
                double sum = 0;
                
                // Weighted sum of previous VB values
                for (int j = 1; j <= coeff; j++)
                {
                    double prevVoss = result[i - j] ?? 0.0;
                    // Nearest bar weighs 1, farthest 1/coeff; the cast keeps the division from
                    // truncating. With lead 1: Voss = 3*ZL - (V[-1] + 2/3 V[-2] + 1/3 V[-3]).
                    double weight = (double)(coeff - j + 1) / coeff;
                    sum += weight * prevVoss;
                }
                
                double currentZl = zl[i] ?? 0.0;
                result[i] = quotient * currentZl - sum;
            }
            
            return result;
        }

        /// <summary>
        /// Generates trading signals for a specific bar based on Voss turning points.
        /// </summary>
        public SignalResult GenerateSignals(List<Models.MarketData> data, Dictionary<string, List<double?>> indicators, 
                                          Dictionary<string, object> parameters, int barIndex)
        {
            // Reads barIndex - 2 below, so bars 0 and 1 give no signal.
            if (barIndex < 2) // Need 3 bars for turning point detection
                return new SignalResult();

            // Get Voss values for turning point detection
            if (!indicators.ContainsKey("Voss"))
                return new SignalResult();

            var vossValues = indicators["Voss"];

            // Check if we have valid values for current and previous bars
            if (barIndex >= vossValues.Count || 
                !vossValues[barIndex].HasValue || 
                !vossValues[barIndex - 1].HasValue ||
                !vossValues[barIndex - 2].HasValue)
                return new SignalResult();

            // Comparisons are strict, so a run of equal values, including the zero warm-up, gives
            // no turning point.
            var currentVoss = vossValues[barIndex].Value;
            var prevVoss = vossValues[barIndex - 1].Value;
            var prevPrevVoss = vossValues[barIndex - 2].Value;

            // Strategy Logic: NinjaTrader's turning point detection
            // Long signal: Voss[0] > Voss[1] & Voss[1] < Voss[2]
            bool enterLong = (currentVoss > prevVoss) && (prevVoss < prevPrevVoss);
            
            // Exit signal: Voss[0] < Voss[1] & Voss[1] > Voss[2]
            bool exitLong = (currentVoss < prevVoss) && (prevVoss > prevPrevVoss);
            
            // Short side mirrors the long side
            bool enterShort = exitLong;
            // Since short entry equals long exit and short exit equals long entry, every exit in
            // the simulation is also a reversal.
            bool exitShort = enterLong;

            return new SignalResult
            {
                EnterLong = enterLong,
                ExitLong = exitLong,
                EnterShort = enterShort,
                ExitShort = exitShort
            };
        }

        /// <summary>
        /// Simulates trading with Voss turning point logic and calculates total profit/loss.
        /// </summary>
        public double SimulateProfitLoss(List<Models.MarketData> data, Dictionary<string, List<double?>> indicators, 
                                       Dictionary<string, object> parameters, TimeSpan entryTime, TimeSpan exitTime)
        {
            // Use the new method that can track final states but close at the end to maintain compatibility
            var result = SimulateProfitLossWithoutFinalClose(data, indicators, parameters, entryTime, exitTime);
            
            // If there's a remaining position, close it at the final market price
            double finalPL = 0.0;
            if (result.FinalPositionState.Position != 0 && data.Count > 0)
            {
                var finalPrice = data.Last().Close;
                finalPL = result.FinalPositionState.Position == 1
                    ? finalPrice - result.FinalPositionState.EntryPrice
                    : result.FinalPositionState.EntryPrice - finalPrice;
            }
            
            return result.ProfitLoss + finalPL;
        }
        
        /// <summary>
        /// Simulates profit/loss without force-closing open positions, for seamless state transfer between periods.
        /// </summary>
        public ProfitLossResult SimulateProfitLossWithoutFinalClose(List<Models.MarketData> data, Dictionary<string, List<double?>> indicators, 
                                                                    Dictionary<string, object> parameters, TimeSpan entryTime, TimeSpan exitTime)
        {
            // Initialize trading state
            double totalProfitLoss = 0.0;
            int currentPosition = 0; // 0: flat, 1: long, -1: short
            double entryPrice = 0.0;
            
            if (!indicators.ContainsKey("Voss"))
                return new ProfitLossResult 
                { 
                    ProfitLoss = 0.0, 
                    FinalPositionState = new PositionState { Position = 0, EntryPrice = 0.0 }
                };
            
            // Start from bar 2 to have enough data for turning point detection
            for (int i = 2; i < data.Count; i++)
            {
                var currentData = data[i];
                var signals = GenerateSignals(data, indicators, parameters, i);
                
                if (currentPosition == 0) // Flat - look for entries
                {
                    // EnterLong needs a rise from the previous bar and EnterShort a fall, so at
                    // most one is true.
                    if (signals.EnterLong)
                    {
                        currentPosition = 1;
                        // Fills at the signal bar's close, with no costs.
                        entryPrice = currentData.Close;
                    }
                    else if (signals.EnterShort)
                    {
                        currentPosition = -1;
                        entryPrice = currentData.Close;
                    }
                }
                else if (currentPosition == 1) // Currently Long
                {
                    // ExitLong and EnterShort are the same condition, so a long always flips
                    // straight into a short at this close.
                    if (signals.ExitLong || signals.EnterShort)
                    {
                        // Close long position
                        double tradePL = currentData.Close - entryPrice;
                        totalProfitLoss += tradePL;
                        
                        // Check for immediate short entry
                        if (signals.EnterShort)
                        {
                            currentPosition = -1;
                            entryPrice = currentData.Close;
                        }
                        else
                        {
                            currentPosition = 0;
                            entryPrice = 0.0;
                        }
                    }
                }
                else if (currentPosition == -1) // Currently Short
                {
                    if (signals.ExitShort || signals.EnterLong)
                    {
                        // Close short position
                        double tradePL = entryPrice - currentData.Close;
                        totalProfitLoss += tradePL;
                        
                        // Check for immediate long entry
                        if (signals.EnterLong)
                        {
                            currentPosition = 1;
                            entryPrice = currentData.Close;
                        }
                        else
                        {
                            currentPosition = 0;
                            entryPrice = 0.0;
                        }
                    }
                }
            }
            
            // Return result WITHOUT force-closing open positions
            return new ProfitLossResult 
            { 
                ProfitLoss = totalProfitLoss,
                FinalPositionState = new PositionState 
                { 
                    Position = currentPosition, 
                    EntryPrice = entryPrice
                }
            };
        }

        /// <summary>
        /// Pre-calculates all indicator values for the entire dataset once for WFO optimization.
        /// </summary>
        public Dictionary<string, List<double?>> CalculateIndicatorsForFullDataset(List<Models.MarketData> data, Dictionary<string, object> parameters)
        {
            // Extract parameters
            var length = (int)parameters["length"];
            var lead = (int)parameters["lead"];
            
            // Calculate indicators for the full dataset
            return CalculateForParameters(data, length, lead);
        }
    }
}
