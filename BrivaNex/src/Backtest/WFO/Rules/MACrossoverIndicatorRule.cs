using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Models;
using Skender.Stock.Indicators;

namespace BrivaNex.Backtest.WFO.Rules;

/// <summary>
/// Moving Average Crossover strategy using Skender.Stock.Indicators
/// Supports SMA, EMA, and HMA crossovers
/// </summary>
public class MACrossoverIndicatorRule : IWfoIndicatorRule
{
    // Cache of precomputed moving averages per dataset
    private readonly Dictionary<string, Dictionary<string, List<double?>>> _maCache = new();
        
    public string RuleName => "MA Crossover (Flexible)";

    /// <summary>
    /// Grid of 9 fast periods, 7 slow periods and 3 types for each average. Every value must be a
    /// boxed int, because CalculateIndicators reads these lists back with Cast&lt;int&gt;, which
    /// only unboxes exact int values.
    /// </summary>
    public List<ParameterDefinition> GetParameterDefinitions()
    {
        var definitions = new List<ParameterDefinition>();
            
        // For ONE-TIME KPL PRECOMPUTATION: Create the full range of possible values
        // This will generate 9 * 7 * 3 * 3 = 567 parameter combinations
            
        // Fast MA periods - this list defines ALL possible values we might ever need
        definitions.Add(ParameterDefinition.List("FastPeriod", new object[] { 5, 8, 9, 10, 12, 15, 20, 21, 25 }));
            
        // Slow MA periods - comprehensive range to cover all timeframes
        definitions.Add(ParameterDefinition.List("SlowPeriod", new object[] { 21, 26, 30, 40, 50, 60, 100 }));
            
        // MA Type selection - covers all strategy combinations 
        definitions.Add(ParameterDefinition.List("FastMAType", new object[] { 0, 1, 2 })); // 0=SMA, 1=EMA, 2=HMA
        definitions.Add(ParameterDefinition.List("SlowMAType", new object[] { 0, 1, 2 })); // 0=SMA, 1=EMA, 2=HMA

        return definitions;
    }

    /// <summary>
    /// Returns FastMA and SlowMA series for the requested combination, each data.Count long. The
    /// first call for a dataset builds every grid combination, and later calls are lookups.
    /// Datasets are told apart by bar count, first and last timestamps to the minute and a hash of
    /// the closes. Entries are never removed. An empty data list
    /// throws from First() while the key is built. The returned lists are the cached instances, so
    /// a caller that changes one changes every later lookup.
    /// </summary>
    public Dictionary<string, List<double?>> CalculateIndicators(List<MarketData> data, Dictionary<string, object> parameters)
    {
        int fastPeriod = Convert.ToInt32(parameters["FastPeriod"]);
        int slowPeriod = Convert.ToInt32(parameters["SlowPeriod"]);
        int fastMAType = Convert.ToInt32(parameters["FastMAType"]);
        int slowMAType = Convert.ToInt32(parameters["SlowMAType"]);

        // Validate parameters
        if (fastPeriod >= slowPeriod)
        {
            // Checked before any cache work, so a fast period not below the slow one always
            // throws, even when the dataset is already cached.
            throw new ArgumentException($"Fast period ({fastPeriod}) must be less than slow period ({slowPeriod}).");
        }

        // Create a unique dataset identifier
        string datasetKey = WfoDataKey.For(data);
            
        // **CRITICAL: SINGLE COMPREHENSIVE CALCULATION ON FIRST CALL** 
        // The first call precomputes indicators for ALL possible optimization combinations
        if (!_maCache.ContainsKey(datasetKey))
        {
            // Convert data to Skender Quote format (only once)
            var quotes = data.Select(d => new Quote
            {
                Date = d.DateTime,
                Open = (decimal)d.Open,
                High = (decimal)d.High,
                Low = (decimal)d.Low,
                Close = (decimal)d.Close,
                Volume = (decimal)d.Volume
            }).ToList();
                
            // **CRITICAL: GENERATE ALL POSSIBLE COMBINATIONS UPFRONT**
            // This is the ONE-TIME COMPREHENSIVE CALCULATION that happens only once per dataset
            var crossoverDefinition = GetParameterDefinitions();
            var allFastPeriods = crossoverDefinition.First(p => p.Name == "FastPeriod").ValueList.Cast<int>().ToList();
            var allSlowPeriods = crossoverDefinition.First(p => p.Name == "SlowPeriod").ValueList.Cast<int>().ToList();
            // Only the fast-type list is read, and the slow type loops over the same values, so
            // the two type lists must stay identical.
            var allMATypes = crossoverDefinition.First(p => p.Name == "FastMAType").ValueList.Cast<int>().ToList();
                
            var dictionaries = new Dictionary<string, List<double?>>();
                
            // **ONE-TIME LOOP: Compute ALL valid combinations upfront**
            foreach (int fastPeriodValue in allFastPeriods)
            {
                // Pairs with fast >= slow are skipped. The 7 fast periods up to 20 pair with all 7
                // slow ones, and 21 and 25 pair with 6 each, giving 61 pairs. Times 9 type pairs,
                // that is 549 combinations and 1098 cached lists.
                foreach (int slowPeriodValue in allSlowPeriods)
                {
                    // Must ensure fast < slow for valid crossover signals
                    if (fastPeriodValue < slowPeriodValue)
                    {
                        foreach (int fastMATypeValue in allMATypes)
                        {
                            foreach (int slowMATypeValue in allMATypes)
                            {
                                string currentKey = $"{fastPeriodValue}_{slowPeriodValue}_{fastMATypeValue}_{slowMATypeValue}";
                                    
                                // A failing combination is stored as all-null series rather than
                                // stopping the build, so GenerateSignals yields no signal on any
                                // bar for it. The same list instance backs both keys.
                                try
                                {
                                    // Calculate the specific MA combination
                                    var fastMA = CalculateMA(quotes, fastPeriodValue, fastMATypeValue);
                                    var slowMA = CalculateMA(quotes, slowPeriodValue, slowMATypeValue);

                                    var fastMatchedMA = EnsureMatchingLength(fastMA, data.Count);
                                    var slowMatchedMA = EnsureMatchingLength(slowMA, data.Count);

                                    // Store the result with the composite key using proper separate indicator names
                                    dictionaries[currentKey + "_Fast"] = fastMatchedMA;
                                    dictionaries[currentKey + "_Slow"] = slowMatchedMA;
                                }
                                catch (Exception)
                                {
                                    // Create empty indicators if calculation fails
                                    var emptyIndicator = Enumerable.Repeat((double?)null, data.Count).ToList();
                                    dictionaries[currentKey + "_Fast"] = emptyIndicator;
                                    dictionaries[currentKey + "_Slow"] = emptyIndicator;
                                }
                            }
                        }
                    }
                }
            }
                
            // Stored only after the whole build. An exception outside the per-combination try,
            // such as a price that does not fit in decimal, leaves nothing cached, and the next
            // call starts over.
            _maCache[datasetKey] = dictionaries;
        }

        // **CRITICAL: LOOKUP CACHED COMBINATION (INSTANT AFTER FIRST CALL)**
        string lookupKey = $"{fastPeriod}_{slowPeriod}_{fastMAType}_{slowMAType}";
            
        // Ensure the requested combination exists (for robustness)
        if (!_maCache[datasetKey].ContainsKey(lookupKey + "_Fast"))
        {
            // Calculate fallback for robustness (but shouldn't happen if pre-computation worked)
            var quotes = data.Select(d => new Quote
            {
                Date = d.DateTime,
                Open = (decimal)d.Open,
                High = (decimal)d.High,
                Low = (decimal)d.Low,
                Close = (decimal)d.Close,
                Volume = (decimal)d.Volume
            }).ToList();

            // Reached for periods or types outside the grid. This result is not cached, and an
            // unknown MA type throws here instead of yielding null series.
            var fastMA = CalculateMA(quotes, fastPeriod, fastMAType);
            var slowMA = CalculateMA(quotes, slowPeriod, slowMAType);

            return new Dictionary<string, List<double?>>
            {
                ["FastMA"] = EnsureMatchingLength(fastMA, data.Count),
                ["SlowMA"] = EnsureMatchingLength(slowMA, data.Count)
            };
        }
            
        // **INSTANT: Return pre-calculated indicators from cache**
        return new Dictionary<string, List<double?>>
        {
            ["FastMA"] = _maCache[datasetKey][lookupKey + "_Fast"],
            ["SlowMA"] = _maCache[datasetKey][lookupKey + "_Slow"]
        };
    }

    /// <summary>
    /// Calculate Moving Average using Skender.Stock.Indicators
    /// </summary>
    private List<double?> CalculateMA(List<Quote> quotes, int period, int maType)
    {
        // Type codes: 0 is SMA, 1 is EMA, 2 is HMA, and any other value throws.
        return maType switch
        {
            0 => Skender.Stock.Indicators.Indicator.GetSma(quotes, period).Select(r => r.Sma.HasValue ? (double?)r.Sma.Value : null).ToList(),
            1 => Skender.Stock.Indicators.Indicator.GetEma(quotes, period).Select(r => r.Ema.HasValue ? (double?)r.Ema.Value : null).ToList(),
            2 => Skender.Stock.Indicators.Indicator.GetHma(quotes, period).Select(r => r.Hma.HasValue ? (double?)r.Hma.Value : null).ToList(),
            _ => throw new ArgumentException($"Invalid MA type: {maType}. Valid values are 0 (SMA), 1 (EMA), 2 (HMA)")
        };
    }

    /// <summary>
    /// Ensure indicator values match the expected length by padding with nulls at the end
    /// </summary>
    private List<double?> EnsureMatchingLength(List<double?> values, int expectedLength)
    {
        // The same instance is returned when lengths match, so no copy is made.
        if (values.Count == expectedLength)
        {
            return values;
        }

        // Alignment is kept from the start: a longer input is cut to expectedLength and a shorter
        // one is padded with nulls at the end. Example: 3 values and expectedLength 5 give v0, v1,
        // v2, null, null.
        var result = new List<double?>();
            
        // Pad with nulls at the end to match data length
        for (int i = 0; i < expectedLength; i++)
        {
            if (i < values.Count)
            {
                result.Add(values[i]);
            }
            else
            {
                result.Add(null);
            }
        }

        return result;
    }

    /// <summary>
    /// Needs both the current and the previous bar, so bar 0, and any bar where either average is
    /// null, gives an empty result. Only the fast series length is bounds-checked; the slow series
    /// must be at least as long.
    /// </summary>
    public SignalResult GenerateSignals(List<MarketData> data, Dictionary<string, List<double?>> indicators, 
        Dictionary<string, object> parameters, int barIndex)
    {
        // Check if we have enough data and valid indicators
        if (barIndex < 1)
        {
            return new SignalResult();
        }

        // Get the fast and slow moving averages (they have different names in our dictionary)
        var fastMA = indicators["FastMA"];
        var slowMA = indicators["SlowMA"];

        // Check for valid indicator values at current and previous bars
        if (barIndex >= fastMA.Count || !fastMA[barIndex].HasValue || !fastMA[barIndex - 1].HasValue)
        {
            return new SignalResult();
        }

        if (!slowMA[barIndex].HasValue || !slowMA[barIndex - 1].HasValue)
        {
            return new SignalResult();
        }

        // Long when the fast MA crosses above the slow MA, short when it crosses below
        double currentMA = fastMA[barIndex]!.Value;
        double previousMA = fastMA[barIndex - 1]!.Value;

        // Touching at the previous bar counts as below, but the current bar must be strictly
        // above. Example: fast 10 vs slow 10, then fast 11 vs slow 10.5, is a long cross. Fast
        // 10.5 vs slow 10.5 on the current bar is not.
        bool wasBelow = previousMA <= slowMA[barIndex - 1]!.Value;
        bool isAbove = currentMA > slowMA[barIndex]!.Value;

        // EnterShort equals ExitLong and EnterLong equals ExitShort. A bar can only cross one way,
        // so at most one direction fires per bar.
        return new SignalResult
        {
            EnterLong = wasBelow && isAbove,
            EnterShort = previousMA >= slowMA[barIndex - 1]!.Value && currentMA < slowMA[barIndex]!.Value, // Opposite signal
            ExitLong = previousMA >= slowMA[barIndex - 1]!.Value && currentMA < slowMA[barIndex]!.Value, // Exit on reverse
            ExitShort = wasBelow && isAbove             // Exit on reverse
        };
    }

    /// <summary>
    /// Trades one unit at bar closes with no costs, so the result is in price points. The position
    /// starts flat, and an open one is closed at the last close.
    /// </summary>
    public double SimulateProfitLoss(List<MarketData> data, Dictionary<string, List<double?>> indicators,
        Dictionary<string, object> parameters, TimeSpan entryTime, TimeSpan exitTime)
    {
        double totalPL = 0.0;
        int currentPosition = 0; // -1 for short, 0 for flat, 1 for long
        double entryPrice = 0.0;
            
        // Make sure we have all necessary indicator data
        if (!indicators.ContainsKey("FastMA") || !indicators.ContainsKey("SlowMA"))
        {
            return 0.0;
        }
            
        // Starts at bar 1 because signals compare with the previous bar.
        for (int i = 1; i < data.Count; i++)
        {
            var currentBar = data[i];
            var signals = GenerateSignals(data, indicators, parameters, i);
                
            // Simple position management
            if (currentPosition == 0)
            {
                // No current position - check for entry signals
                if (signals.EnterLong)
                {
                    currentPosition = 1;
                    entryPrice = currentBar.Close;
                }
                else if (signals.EnterShort)
                {
                    currentPosition = -1;
                    entryPrice = currentBar.Close;
                }
            }
            else if (currentPosition == 1) // Currently long
            {
                // Check for exit signals
                if (signals.ExitLong)
                {
                    // EnterShort is the same condition as ExitLong, so an exited long always
                    // reverses into a short at this close. The mirror holds for shorts.
                    double pnl = currentBar.Close - entryPrice;
                    totalPL += pnl;
                    currentPosition = 0;
                        
                    // Check for short entry
                    if (signals.EnterShort)
                    {
                        currentPosition = -1;
                        entryPrice = currentBar.Close;
                    }
                }
            }
            else if (currentPosition == -1) // Currently short
            {
                // Check for exit signals
                if (signals.ExitShort)
                {
                    double pnl = entryPrice - currentBar.Close;
                    totalPL += pnl;
                    currentPosition = 0;
                        
                    // Check for long entry
                    if (signals.EnterLong)
                    {
                        currentPosition = 1;
                        entryPrice = currentBar.Close;
                    }
                }
            }
        }
            
        // Close any open position at the end
        if (currentPosition != 0 && data.Count > 0)
        {
            var lastBar = data.Last();
            if (currentPosition == 1)
            {
                totalPL += lastBar.Close - entryPrice;
            }
            else
            {
                totalPL += entryPrice - lastBar.Close;
            }
        }
            
        return totalPL;
    }

    /// <summary>
    /// Calculate indicators for the entire dataset without time constraints
    /// This is used in KPL generation phase to precompute indicators that are reused across combinations
    /// </summary>
    public Dictionary<string, List<double?>> CalculateIndicatorsForFullDataset(List<MarketData> data, Dictionary<string, object> parameters)
    {
        // For this indicator, CalculateIndicators already works on the full dataset
        return CalculateIndicators(data, parameters);
    }

    /// <summary>
    /// Simulate profit/loss without final position close to avoid double-counting in out-of-sample testing
    /// </summary>
    public ProfitLossResult SimulateProfitLossWithoutFinalClose(List<MarketData> data, Dictionary<string, List<double?>> indicators,
        Dictionary<string, object> parameters, TimeSpan entryTime, TimeSpan exitTime)
    {
        // Same trading loop as SimulateProfitLoss, but an open position is returned with its
        // original entry price, and its unrealized gain is left out of ProfitLoss.
        double totalPL = 0.0;
        int currentPosition = 0; // -1 for short, 0 for flat, 1 for long
        double entryPrice = 0.0;
            
        // Make sure we have all necessary indicator data
        if (!indicators.ContainsKey("FastMA") || !indicators.ContainsKey("SlowMA"))
        {
            return new ProfitLossResult { ProfitLoss = 0.0, FinalPositionState = new PositionState { Position = 0, EntryPrice = 0.0 } };
        }
            
        for (int i = 1; i < data.Count; i++)
        {
            var currentBar = data[i];
            var signals = GenerateSignals(data, indicators, parameters, i);
                
            // Simple position management
            if (currentPosition == 0)
            {
                // No current position - check for entry signals
                if (signals.EnterLong)
                {
                    currentPosition = 1;
                    entryPrice = currentBar.Close;
                }
                else if (signals.EnterShort)
                {
                    currentPosition = -1;
                    entryPrice = currentBar.Close;
                }
            }
            else if (currentPosition == 1) // Currently long
            {
                // Check for exit signals
                if (signals.ExitLong)
                {
                    double pnl = currentBar.Close - entryPrice;
                    totalPL += pnl;
                    currentPosition = 0;
                        
                    // Check for short entry
                    if (signals.EnterShort)
                    {
                        currentPosition = -1;
                        entryPrice = currentBar.Close;
                    }
                }
            }
            else if (currentPosition == -1) // Currently short
            {
                // Check for exit signals
                if (signals.ExitShort)
                {
                    double pnl = entryPrice - currentBar.Close;
                    totalPL += pnl;
                    currentPosition = 0;
                        
                    // Check for long entry
                    if (signals.EnterLong)
                    {
                        currentPosition = 1;
                        entryPrice = currentBar.Close;
                    }
                }
            }
        }
            
        // For out-of-sample tests, we don't close positions at the end to avoid double-counting
        // with in-sample results. The position state is returned for proper continuation in out-of-sample.
        return new ProfitLossResult { ProfitLoss = totalPL, FinalPositionState = new PositionState { Position = currentPosition, EntryPrice = entryPrice } };
    }
}
