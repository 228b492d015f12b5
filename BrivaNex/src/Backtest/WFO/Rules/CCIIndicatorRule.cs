/*
 * Scores a CCI crossover strategy for walk-forward optimisation. CalculateIndicators builds a CCI
 * series for every listed period the first time it sees a dataset, caches them, and returns the
 * one for the requested period. GenerateSignals reads that series bar by bar, and
 * SimulateProfitLossCore steps through the bars as a flat, long or short state machine that trades
 * one unit at each bar's close. The two public simulation methods differ only in whether an open
 * position is closed at the last bar.
 */
using BrivaNex.Models;
using Skender.Stock.Indicators;

namespace BrivaNex.Backtest.WFO.Rules
{
    public class CCIIndicatorRule : IWfoIndicatorRule
    {
        /// <summary>
        /// Outer key identifies a dataset by bar count, first/last timestamps and a hash of the
        /// closes; inner key is the CCI period.
        /// </summary>
        private readonly Dictionary<string, Dictionary<int, List<double?>>> _cciCache = new();

        public string RuleName => "CCI Crossover";

        public List<ParameterDefinition> GetParameterDefinitions()
        {
            return new List<ParameterDefinition>
            {
                ParameterDefinition.List("Period", 5, 8, 10, 14, 20, 25, 30, 35, 40, 50),
                ParameterDefinition.List("Oversold", -200, -175, -150, -125, -100, -75, -50),
                ParameterDefinition.List("Overbought", 50, 75, 100, 125, 150, 175, 200)
            };
        }

        public Dictionary<string, List<double?>> CalculateIndicators(List<MarketData> data, Dictionary<string, object> parameters)
        {
            // This is an unboxing cast, so the value must be a boxed int; a boxed long or double
            // throws InvalidCastException.
            int period = (int)parameters["Period"];
            // Two calls with equal data produce the same key, so later parameter combinations on
            // that dataset reuse the series built by the first call.
            string cacheKey = WfoDataKey.For(data);
            
            // Pre-cache all CCI periods for this dataset
            if (!_cciCache.ContainsKey(cacheKey))
            {
                var quotes = data.Select(d => new Quote
                {
                    Date = d.DateTime,
                    Open = (decimal)d.Open,
                    High = (decimal)d.High,
                    Low = (decimal)d.Low,
                    Close = (decimal)d.Close,
                    Volume = (decimal)d.Volume
                }).ToList();
                
                // Get the period parameter range
                var periodParam = GetParameterDefinitions().First(p => p.Name == "Period");
                // Only these listed periods are precomputed, so a requested period outside the
                // list is not in the cache and the lookup at the return throws.
                var periodValues = periodParam.ValueList.Cast<int>().ToList();
                
                var cciCache = new Dictionary<int, List<double?>>();
                foreach (int p in periodValues)
                {
                    var results = quotes.GetCci(p);
                    var cciValues = new List<double?>();
                    // The library returns one result per quote; padding p nulls and then skipping
                    // p results keeps index i aligned with bar i. With p = 14 and 100 bars,
                    // entries 0–13 are null and 14–99 hold CCI values. The library's value at
                    // index 13 is dropped here. With fewer bars than p, the list has p nulls and
                    // is longer than the data.
                    for (int i = 0; i < p; i++) cciValues.Add(null);
                    foreach (var result in results.Skip(p))
                    {
                        cciValues.Add(result.Cci != null ? result.Cci : null);
                    }
                    cciCache[p] = cciValues;
                }
                _cciCache[cacheKey] = cciCache;
            }
            
            return new Dictionary<string, List<double?>> { ["CCI"] = _cciCache[cacheKey][period] };
        }

        public SignalResult GenerateSignals(List<MarketData> data, Dictionary<string, List<double?>> indicators, Dictionary<string, object> parameters, int barIndex)
        {
            // Bar 0 has no previous value, so no crossover can be tested there.
            if (barIndex < 1) return new SignalResult(); // Need previous bar for crossover

            var cci = indicators["CCI"];
            double oversold = Convert.ToDouble(parameters["Oversold"]);
            double overbought = Convert.ToDouble(parameters["Overbought"]);

            // Check for valid values
            if (barIndex >= cci.Count || !cci[barIndex].HasValue || !cci[barIndex - 1].HasValue)
                return new SignalResult();

            double cciNow = cci[barIndex].Value;
            double cciPrev = cci[barIndex - 1].Value;

            // Inequalities are strict. With oversold -100, a move from -90 to -110 signals long,
            // but a move that lands exactly on -100 does not. All listed oversold values are below
            // all overbought values, so both flags cannot be set on the same bar.
            bool enterLong = cciPrev > oversold && cciNow < oversold;    // Cross below oversold (buy weakness)
            bool enterShort = cciPrev < overbought && cciNow > overbought; // Cross above overbought (sell strength)

            // Each exit flag equals the opposite entry flag. A position is therefore only closed
            // when the opposite entry fires, which makes every exit a reversal.
            return new SignalResult 
            { 
                EnterLong = enterLong, 
                ExitLong = enterShort,    // Exit long when short signal appears
                EnterShort = enterShort,  // Enter short on overbought
                ExitShort = enterLong     // Exit short when long signal appears
            };
        }

        /// <summary>
        /// entryTime and exitTime are not used. Any open position is closed at the last bar.
        /// </summary>
        public double SimulateProfitLoss(List<MarketData> data, Dictionary<string, List<double?>> indicators, Dictionary<string, object> parameters, TimeSpan entryTime, TimeSpan exitTime)
        {
            return SimulateProfitLossCore(data, indicators, parameters, true, out _, out _);
        }

        private double SimulateProfitLossCore(List<MarketData> data, Dictionary<string, List<double?>> indicators, Dictionary<string, object> parameters, bool closeAtEnd, out int finalPosition, out double finalPrice)
        {
            finalPosition = 0;
            finalPrice = 0;
            double profitLoss = 0;
            int currentPosition = 0;
            double currentPrice = 0;
            int tradeCount = 0;
            var tradeDetails = new List<double>();

            // When the series or a threshold is missing, the result is 0 and both out values stay
            // 0.
            if (!indicators.ContainsKey("CCI") || !parameters.ContainsKey("Oversold") || !parameters.ContainsKey("Overbought"))
                return 0;

            var cci = indicators["CCI"];
            double oversold = Convert.ToDouble(parameters["Oversold"]);
            double overbought = Convert.ToDouble(parameters["Overbought"]);

            // Starts at bar 1 to match GenerateSignals, which never signals on bar 0.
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
                    // Example: long from 100 with a short signal at a close of 105 adds +5, then
                    // opens a short at 105 on the same bar.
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
                            // currentPrice is not reset here. If the run ends flat, finalPrice
                            // still holds the last trade's entry price.
                            currentPosition = 0;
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
                        }
                    }
                }
            }

            // Force close any open position at the end
            if (closeAtEnd && currentPosition != 0 && data.Count > 0)
            {
                var lastBar = data.Last();
                double finalPnl = currentPosition == 1 ? 
                    lastBar.Close - currentPrice : 
                    currentPrice - lastBar.Close;
                profitLoss += finalPnl;
                tradeDetails.Add(finalPnl);
                
            }

            // With closeAtEnd false, these values describe the position left open and its entry
            // price.
            finalPosition = currentPosition;
            finalPrice = currentPrice;
            return profitLoss;
        }

        public Dictionary<string, List<double?>> CalculateIndicatorsForFullDataset(List<MarketData> data, Dictionary<string, object> parameters)
        {
            // Just use the normal calculation method
            return CalculateIndicators(data, parameters);
        }

        /// <summary>
        /// Runs the simulation without closing an open position at the end, and reports that
        /// position as the final state so it can be carried forward.
        /// </summary>
        public ProfitLossResult SimulateProfitLossWithoutFinalClose(List<MarketData> data, Dictionary<string, List<double?>> indicators, Dictionary<string, object> parameters, TimeSpan entryTime, TimeSpan exitTime)
        {
            // Runs the simulation without a final close and reports the open position
            double profitLoss = SimulateProfitLossCore(data, indicators, parameters, false, out int finalPosition, out double finalPrice);
            
            // A caller can realise the carried position later as Position × (close − EntryPrice).
            // This gives close − entry for a long and entry − close for a short.
            return new ProfitLossResult
            {
                ProfitLoss = profitLoss,
                FinalPositionState = new PositionState { Position = finalPosition, EntryPrice = finalPrice }
            };
        }
    }
}
