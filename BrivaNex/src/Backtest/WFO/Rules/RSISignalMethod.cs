using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Models;

namespace BrivaNex.Backtest.WFO.Rules;

/// <summary>
/// RSI Mean reversion with oversold/overbought levels
/// </summary>
public class RSISignalMethod : IWfoIndicatorRule
{
    // Per-dataset cache of RSI series to prevent redundant calculations
    private readonly Dictionary<string, Dictionary<int, List<double?>>> _rsiCache = new();
        
    public string RuleName => "RSI Mean Reversion";

    /// <summary>
    /// 9 lengths, 7 oversold and 7 overbought levels give 441 combinations. Only the length changes
    /// the indicator, so 9 cached series serve the whole grid. Every oversold value is below every
    /// overbought value, so a long trigger and a short trigger cannot fire on the same bar.
    /// </summary>
    public List<ParameterDefinition> GetParameterDefinitions()
    {
        var definitions = new List<ParameterDefinition>();
            
        // RSI period
        definitions.Add(ParameterDefinition.List("rsi_length", new object[] { 2, 4, 5, 7, 8, 10, 12, 14, 18 }));
            
        // Oversold threshold
        definitions.Add(ParameterDefinition.List("oversold_threshold", new object[] { 10, 15, 20, 25, 30, 35, 40 }));
            
        // Overbought threshold
        definitions.Add(ParameterDefinition.List("overbought_threshold", new object[] { 60, 65, 70, 75, 80, 85, 90 }));

        return definitions;
    }

    /// <summary>
    /// The length is unboxed with a direct cast, so it must be a boxed int; a long or double throws
    /// InvalidCastException. An empty data list throws from First(). Datasets are keyed by bar count,
    /// first and last minute and a hash of the closes, and entries are never removed.
    /// </summary>
    public Dictionary<string, List<double?>> CalculateIndicators(List<MarketData> data, Dictionary<string, object> parameters)
    {
        // Get the RSI period from parameters
        int rsiLength = (int)parameters["rsi_length"];

        // Create a unique dataset identifier
        string datasetKey = WfoDataKey.For(data);
            
        // Check if we've already pre-computed all RSI combinations for this dataset
        if (!_rsiCache.ContainsKey(datasetKey))
        {
            // Convert to doubles for calculation that will be reused thousands of times
            var closePrices = data.Select(d => d.Close).ToList();
                
            // Get all possible RSI_length values from parameter definitions
            var definitions = GetParameterDefinitions();
            var rsiLengthDef = definitions.First(p => p.Name == "rsi_length");
            // Cast<int> unboxes, so every rsi_length grid value must be a boxed int.
            var allRsiLengths = rsiLengthDef.ValueList.Cast<int>().ToList();
                
            // Pre-compute RSI_prev for ALL possible RSI lengths once
            var preComputedRSIs = new Dictionary<int, List<double?>>();
            foreach (int rsiPeriod in allRsiLengths)
            {
                var rsiResults = IndicatorCalculator.CalculateRSI_prev(closePrices, rsiPeriod);
                // Bar i maps to result i - rsiPeriod. The series length is rsiPeriod plus the
                // result count, and it is not checked against data.Count.
                var rsi = new List<double?>();
                    
                // Pad nulls for initial bars that can't be calculated
                for (int i = 0; i < rsiPeriod; i++)
                {
                    rsi.Add(null);
                }
                    
                foreach (var val in rsiResults)
                {
                    rsi.Add(val);
                }
                    
                preComputedRSIs[rsiPeriod] = rsi;
            }
                
            // Store pre-computed RSI for the entire dataset
            _rsiCache[datasetKey] = preComputedRSIs;
        }

        // Retrieve pre-computed indicator from cache (instant return)
        if (!_rsiCache.ContainsKey(datasetKey) || !_rsiCache[datasetKey].ContainsKey(rsiLength))
        {
            // Safety check - if not pre-computed, calculate on the fly (fallback)
            var closePrices = data.Select(d => d.Close).ToList();
            // Reached for lengths outside the grid. It is recomputed on every such call and not
            // cached.
            var rsiResults = IndicatorCalculator.CalculateRSI_prev(closePrices, rsiLength);
            var rsi = new List<double?>();
                
            // Pad nulls for initial bars that can't be calculated
            for (int i = 0; i < rsiLength; i++)
            {
                rsi.Add(null);
            }
                
            foreach (var val in rsiResults)
            {
                rsi.Add(val);
            }

            return new Dictionary<string, List<double?>>
            {
                ["RSI"] = rsi
            };
        }

        // Return pre-computed RSI from cache
        return new Dictionary<string, List<double?>>
        {
            ["RSI"] = _rsiCache[datasetKey][rsiLength]
        };
    }

    /// <summary>
    /// RSI must cross strictly through a level between the previous and current bar. Example with
    /// oversold 30: 32 then 28 enters long, but 30 then 28 does not. Overbought works the same way
    /// upward. Bar 0 and null RSI values give an empty result.
    /// </summary>
    public SignalResult GenerateSignals(List<MarketData> data, Dictionary<string, List<double?>> indicators, 
        Dictionary<string, object> parameters, int barIndex)
    {
        // Check if we have enough data and valid indicators
        if (barIndex < 1)
        {
            return new SignalResult();
        }

        // Make sure all necessary keys exist
        if (!indicators.ContainsKey("RSI") || 
            !parameters.ContainsKey("oversold_threshold") || 
            !parameters.ContainsKey("overbought_threshold"))
        {
            return new SignalResult();
        }

        var rsi = indicators["RSI"];

        // Get thresholds from parameters
        double oversoldThreshold = Convert.ToDouble(parameters["oversold_threshold"]);
        double overboughtThreshold = Convert.ToDouble(parameters["overbought_threshold"]);

        // Make sure indices are valid
        if (barIndex >= rsi.Count || !rsi[barIndex].HasValue || !rsi[barIndex - 1].HasValue)
        {
            return new SignalResult();
        }

        // Get the RSI value
        double currentRSI = rsi[barIndex]!.Value;
        double previousRSI = rsi[barIndex - 1]!.Value;
            
        // Calculate signal conditions based on RSI crossing thresholds
        bool enterLong = previousRSI > oversoldThreshold && currentRSI < oversoldThreshold;
        bool exitLong = previousRSI < overboughtThreshold && currentRSI > overboughtThreshold;
            
        // When exit condition is true, also return enter short for opposite signal
        // This ensures existing positions are closed before establishing new opposite position
        return new SignalResult
        {
            EnterLong = enterLong,
            ExitLong = exitLong,
            EnterShort = exitLong, // Opposite signal: short entry same as exit long condition
            ExitShort = enterLong  // Exit short when long signal appears
        };
    }

    /// <summary>
    /// Adds a final-close term to the result of SimulateProfitLossWithoutFinalClose.
    /// </summary>
    public double SimulateProfitLoss(List<MarketData> data, Dictionary<string, List<double?>> indicators,
        Dictionary<string, object> parameters, TimeSpan entryTime, TimeSpan exitTime)
    {
        var profitLoss = SimulateProfitLossWithoutFinalClose(data, indicators, parameters, entryTime, exitTime);
        // Stays zero when flat. For an open position, it is the gain from
        // FinalPositionState.EntryPrice, the position's entry price, to the last bar's close.
        double doubledFinalSeasonalityCloseProfitLoss = 0.0;

        // Close any open position at the end
        if (profitLoss.FinalPositionState.Position != 0 && data.Count > 0)
        {
            var lastBar = data.Last();
            if (profitLoss.FinalPositionState.Position == 1)
            {
                doubledFinalSeasonalityCloseProfitLoss += lastBar.Close - profitLoss.FinalPositionState.EntryPrice;
            }
            else
            {
                doubledFinalSeasonalityCloseProfitLoss += profitLoss.FinalPositionState.EntryPrice - lastBar.Close;
            }
        }

        return profitLoss.ProfitLoss + doubledFinalSeasonalityCloseProfitLoss;
    }

    /// <summary>
    /// Simulate profit/loss without final position close to avoid double-counting in out-of-sample testing
    /// </summary>
    public ProfitLossResult SimulateProfitLossWithoutFinalClose(List<MarketData> data, Dictionary<string, List<double?>> indicators,
        Dictionary<string, object> parameters, TimeSpan entryTime, TimeSpan exitTime)
    {
        // A long exits when ExitLong or EnterShort is set, and these are the same condition, so
        // every exit reverses into a short; shorts mirror this. After the first entry the position
        // is never flat again. An open position is returned with its own entry price, and its
        // gain since entry is not added to ProfitLoss.
        double totalPL = 0.0;
        int currentPosition = 0; // -1 for short, 0 for flat, 1 for long
        double entryPrice = 0.0;
        int transactions = 0;
        List<double> transactionPLs = new List<double>();
            
        // Make sure we have all necessary indicator data
        if (!indicators.ContainsKey("RSI") || 
            !parameters.ContainsKey("oversold_threshold") || 
            !parameters.ContainsKey("overbought_threshold"))
        {
            return new ProfitLossResult { ProfitLoss = 0.0, FinalPositionState = new PositionState { Position = 0, EntryPrice = 0.0 } };
        }
            
        var rsi = indicators["RSI"];
        double oversoldThreshold = Convert.ToDouble(parameters["oversold_threshold"]);
        double overboughtThreshold = Convert.ToDouble(parameters["overbought_threshold"]);
            
        // Bar 0 is skipped because signals need the previous RSI value.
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
                    transactions++;
                }
                else if (signals.EnterShort)
                {
                    currentPosition = -1;
                    entryPrice = currentBar.Close;
                    transactions++;
                }
            }
            else if (currentPosition == 1) // Currently long
            {
                // Check for exit signals or signal reversal
                if (signals.ExitLong || signals.EnterShort)
                {
                    double pnl = currentBar.Close - entryPrice;
                    totalPL += pnl;
                    transactionPLs.Add(pnl);
                        
                    // If we exit due to contrarian signal, immediately enter opposite position
                    if (signals.EnterShort)
                    {
                        currentPosition = -1;
                        entryPrice = currentBar.Close;
                        transactions++;
                    }
                    else
                    {
                        currentPosition = 0;
                        entryPrice = 0.0; // Reset for clarity
                    }
                }
            }
            else if (currentPosition == -1) // Currently short
            {
                // Check for exit signals or signal reversal
                if (signals.ExitShort || signals.EnterLong)
                {
                    double pnl = entryPrice - currentBar.Close;
                    totalPL += pnl;
                    transactionPLs.Add(pnl);
                        
                    // If we exit due to contrarian signal, immediately enter opposite position
                    if (signals.EnterLong)
                    {
                        currentPosition = 1;
                        entryPrice = currentBar.Close;
                        transactions++;
                    }
                    else
                    {
                        currentPosition = 0;
                        entryPrice = 0.0; // Reset for clarity
                    }
                }
            }
        }

        // An open position is carried over at its entry price
        double finalEntryPrice = entryPrice;
            
        // Return position state for proper continuation in out-of-sample
        return new ProfitLossResult { ProfitLoss = totalPL, FinalPositionState = new PositionState { Position = currentPosition, EntryPrice = finalEntryPrice } };
    }

    /// <summary>
    /// Calculate indicators for the entire dataset without time constraints
    /// This is used in KPL generation phase to precompute indicators that are reused across combinations
    /// </summary>
    public Dictionary<string, List<double?>> CalculateIndicatorsForFullDataset(List<MarketData> data, Dictionary<string, object> parameters)
    {
        // Get the RSI period from parameters
        int rsiLength = (int)parameters["rsi_length"];
            
        // Convert to doubles for calculation
        var closePrices = data.Select(d => d.Close).ToList();
        // Not cached: each call recomputes, with the same null padding as CalculateIndicators.
        var rsiResults = IndicatorCalculator.CalculateRSI_prev(closePrices, rsiLength);
        var rsi = new List<double?>();
            
        // Pad nulls for initial bars that can't be calculated
        for (int i = 0; i < rsiLength; i++)
        {
            rsi.Add(null);
        }
            
        foreach (var val in rsiResults)
        {
            rsi.Add(val);
        }

        return new Dictionary<string, List<double?>>
        {
            ["RSI"] = rsi
        };
    }
}
