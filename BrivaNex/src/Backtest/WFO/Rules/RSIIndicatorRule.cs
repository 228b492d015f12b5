using BrivaNex.Models;

namespace BrivaNex.Backtest.WFO.Rules
{
    /// <summary>
    /// Same crossover scheme as the CCI rule applied to RSI, but its simulation can carry an open
    /// position forward to the next window.
    /// </summary>
    public class RSIIndicatorRule : IWfoIndicatorRule
    {
        private readonly Dictionary<string, Dictionary<int, List<double?>>> _rsiCache = new();

        public string RuleName => "RSI Mean Reversion";

        public List<ParameterDefinition> GetParameterDefinitions()
        {
            return new List<ParameterDefinition>
            {
                ParameterDefinition.List("rsi_length", 2, 4, 5, 7, 8, 10, 12, 14, 18),
                ParameterDefinition.List("oversold_threshold", 10, 15, 20, 25, 30, 35, 40),
                ParameterDefinition.List("overbought_threshold", 60, 65, 70, 75, 80, 85, 90)
            };
        }

        public Dictionary<string, List<double?>> CalculateIndicators(List<MarketData> data, Dictionary<string, object> parameters)
        {
            // Throws InvalidCastException if the value is boxed as anything other than int.
            int rsiLength = (int)parameters["rsi_length"];
            
            // Use a unique key for this dataset instance
            string cacheKey = WfoDataKey.For(data);
            
            // Pre-calculate and cache RSI for all possible lengths
            if (!_rsiCache.ContainsKey(cacheKey))
            {
                var closes = data.Select(d => d.Close).ToList();
                var rsiValues = new Dictionary<int, List<double?>>();
                
                // Get the rsi_length parameter range
                var rsiParam = GetParameterDefinitions().First(p => p.Name == "rsi_length");
                var rsiLengths = rsiParam.ValueList.Cast<int>().ToList();
                
                foreach (int length in rsiLengths.ToList())
                {
                    // Warm-up nulls are added here, so the RSI list is assumed to exclude the
                    // first length bars; alignment with data depends on that.
                    var rsiList = IndicatorCalculator.CalculateRSI_prev(closes, length);
                    
                    // Convert to nullable list and add fillers at the beginning
                    var convertedRsi = new List<double?>();
                    for (int i = 0; i < length; i++)
                    {
                        convertedRsi.Add(null);
                    }
                    foreach (double rsi in rsiList)
                    {
                        convertedRsi.Add(rsi);
                    }
                    
                    rsiValues[length] = convertedRsi;
                }
                
                _rsiCache[cacheKey] = rsiValues;
            }
            
            // Defensive: If the cache or requested length is missing, calculate without caching
            if (!_rsiCache.ContainsKey(cacheKey) || !_rsiCache[cacheKey].ContainsKey(rsiLength))
            {
                var closes = data.Select(d => d.Close).ToList();
                var rsiList = IndicatorCalculator.CalculateRSI_prev(closes, rsiLength);
                // Convert to nullable list and add fillers at the beginning
                var convertedRsi = new List<double?>();
                for (int i = 0; i < rsiLength; i++)
                {
                    convertedRsi.Add(null);
                }
                foreach (double rsi in rsiList)
                {
                    convertedRsi.Add(rsi);
                }
                return new Dictionary<string, List<double?>> { ["RSI"] = convertedRsi };
            }

            return new Dictionary<string, List<double?>> { ["RSI"] = _rsiCache[cacheKey][rsiLength] };
        }

        public SignalResult GenerateSignals(List<MarketData> data, Dictionary<string, List<double?>> indicators, Dictionary<string, object> parameters, int barIndex)
        {
            if (barIndex < 1) return new SignalResult(); // Need previous bar for crossover

            // Missing indicator or thresholds give an empty signal rather than an exception.
            if (!indicators.ContainsKey("RSI") || !parameters.ContainsKey("oversold_threshold") || !parameters.ContainsKey("overbought_threshold"))
                return new SignalResult();
                
            var rsi = indicators["RSI"];
            double oversold = Convert.ToDouble(parameters["oversold_threshold"]);
            double overbought = Convert.ToDouble(parameters["overbought_threshold"]);

            // Check for valid values
            if (barIndex >= rsi.Count || !rsi[barIndex].HasValue || !rsi[barIndex - 1].HasValue)
                return new SignalResult();

            double rsiNow = rsi[barIndex].Value;
            double rsiPrev = rsi[barIndex - 1].Value;

            // Values exactly equal to a threshold never count as crossing it, on either bar.
            bool enterLong = rsiPrev > oversold && rsiNow < oversold;    // Cross below oversold
            bool enterShort = rsiPrev < overbought && rsiNow > overbought; // Cross above overbought

            return new SignalResult 
            { 
                EnterLong = enterLong, 
                ExitLong = enterShort,    // Exit long when short signal appears
                EnterShort = enterShort,  // Enter short on overbought
                ExitShort = enterLong     // Exit short when long signal appears
            };
        }

        /// <summary>
        /// Builds on the carry-forward simulation, then closes any open position at the last close
        /// so both methods agree on realised trades.
        /// </summary>
        public double SimulateProfitLoss(List<MarketData> data, Dictionary<string, List<double?>> indicators, Dictionary<string, object> parameters, TimeSpan entryTime, TimeSpan exitTime)
        {
            // Use the centralized simulation (without final close) to ensure consistency
            var result = SimulateProfitLossWithoutFinalClose(data, indicators, parameters, entryTime, exitTime);
            
            // Force close any open position at the end
            double finalProfitLoss = result.ProfitLoss;
            // The carried EntryPrice is the open trade's entry price, so the P&L added here
            // realises the open position at the last close.
            if (result.FinalPositionState.Position != 0 && data.Count > 0)
            {
                var lastBar = data.Last();
                double finalPnl = result.FinalPositionState.Position == 1 ? 
                    lastBar.Close - result.FinalPositionState.EntryPrice : 
                    result.FinalPositionState.EntryPrice - lastBar.Close;
                finalProfitLoss += finalPnl;
            }
            
            return finalProfitLoss;
        }

        /// <summary>
        /// Calculate profit/loss without final close, returning the final position state
        /// This allows for proper carry-forward position management and edge-to-edge simulation
        /// </summary>
        public ProfitLossResult SimulateProfitLossWithoutFinalClose(List<MarketData> data, Dictionary<string, List<double?>> indicators, Dictionary<string, object> parameters, TimeSpan entryTime, TimeSpan exitTime)
        {
            double profitLoss = 0;
            int currentPosition = 0; // 0 = flat, 1 = long, -1 = short
            double currentPrice = 0;
            int tradeCount = 0;
            var tradeDetails = new List<double>(); // Track individual trade P&L

            if (!indicators.ContainsKey("RSI") || !parameters.ContainsKey("oversold_threshold") || !parameters.ContainsKey("overbought_threshold"))
                return new ProfitLossResult { ProfitLoss = 0, FinalPositionState = new PositionState { Position = 0, EntryPrice = 0 } };

            var rsi = indicators["RSI"];
            double oversold = Convert.ToDouble(parameters["oversold_threshold"]);
            double overbought = Convert.ToDouble(parameters["overbought_threshold"]);

            // Skip bar 0 because GenerateSignals requires barIndex >= 1 (needs previous bar for crossover)
            // This prevents false signals on the first bar due to missing previous bar data
            for (int i = 1; i < data.Count; i++)
            {
                var marketData = data[i];
                var signals = GenerateSignals(data, indicators, parameters, i);

                // Enhanced position management for both long and short
                if (currentPosition == 0) // Flat
                {
                    if (signals.EnterLong)
                    {
                        currentPosition = 1;
                        currentPrice = marketData.Close;
                        tradeCount++;
                    }
                    else if (signals.EnterShort)
                    {
                        currentPosition = -1;
                        currentPrice = marketData.Close;
                        tradeCount++;
                    }
                }
                else if (currentPosition == 1) // Long position
                {
                    if (signals.ExitLong || signals.EnterShort)
                    {
                        double tradePnl = marketData.Close - currentPrice;
                        profitLoss += tradePnl;
                        tradeDetails.Add(tradePnl);

                        if (signals.EnterShort)
                        {
                            currentPosition = -1;
                            currentPrice = marketData.Close;
                            tradeCount++;
                        }
                        else
                        {
                            currentPosition = 0;
                            // Entry price is zeroed when flat so the returned state reports 0 in
                            // that case.
                            currentPrice = 0; // Clear entry price when closing long position
                        }
                    }
                }
                else if (currentPosition == -1) // Short position
                {
                    if (signals.ExitShort || signals.EnterLong)
                    {
                        double tradePnl = currentPrice - marketData.Close;
                        profitLoss += tradePnl;
                        tradeDetails.Add(tradePnl);

                        if (signals.EnterLong)
                        {
                            currentPosition = 1;
                            currentPrice = marketData.Close;
                            tradeCount++;
                        }
                        else
                        {
                            currentPosition = 0;
                            currentPrice = 0; // Clear entry price when closing short position
                        }
                    }
                }
            }

            // Return result with final position state but no forced close
            // When flat the entry price is 0; with an open position it is that trade's entry price
            double finalEntryPrice = currentPrice;


            return new ProfitLossResult 
            { 
                ProfitLoss = profitLoss,
                FinalPositionState = new PositionState { 
                    Position = currentPosition, 
                    EntryPrice = finalEntryPrice
                }
            };
        }

        /// <summary>
        /// Bypasses the cache and accepts any length, recomputing on every call.
        /// </summary>
        public Dictionary<string, List<double?>> CalculateIndicatorsForFullDataset(List<MarketData> data, Dictionary<string, object> parameters)
        {
            int rsiLength = (int)parameters["rsi_length"];
            
            // ALWAYS calculate RSI using the FULL dataset (no caching, no length restrictions)
            var closes = data.Select(d => d.Close).ToList();
            var rsiList = IndicatorCalculator.CalculateRSI_prev(closes, rsiLength);
            
            // Convert to nullable list and add fillers at the beginning
            var convertedRsi = new List<double?>();
            for (int i = 0; i < rsiLength; i++)
            {
                convertedRsi.Add(null);
            }
            foreach (double rsi in rsiList)
            {
                convertedRsi.Add(rsi);
            }
            
            return new Dictionary<string, List<double?>> { ["RSI"] = convertedRsi };
        }
    }
}
