/*
 * Describes one walk-forward strategy to the backtest framework and builds instances of it from
 * chosen values. GetStrategyDefinition lists ten named parameters, each with a label, a type and a
 * default, and all but LSB with an optimization range. CreateStrategy reads those same names back
 * from a dictionary and passes the converted values to the MeanReversion_OvernightWfoStrategy
 * constructor in a fixed positional order. The two methods share no state, so the parameter names
 * and types are the only link between them and must be kept in step by hand.
 */
using System;
using System.Collections.Generic;

namespace BrivaNex.Backtest
{
    /// <summary>
    /// Registry entry for Mean Reversion Overnight WFO strategy.
    /// Mean reversion overnight strategy with walk forward optimization.
    /// </summary>
    public static class MeanReversion_OvernightWfoRegistry
    {
        /// <summary>
        /// Gets the strategy definition for Mean Reversion Overnight WFO.
        /// </summary>
        public static StrategyDefinition GetStrategyDefinition()
        {
            // StrategyClass names the concrete type that CreateStrategy constructs, so if one
            // changes the other must change with it.
            return new StrategyDefinition
            {
                StrategyKey = "mean_reversion_overnight_wfo",
                DisplayName = "Mean Reversion Overnight WFO",
                Description = "Mean reversion overnight strategy with walk forward optimization",
                StrategyClass = typeof(MeanReversion_OvernightWfoStrategy),
                StrategyType = "Overnight WFO",
                AvailableForScan = false,
                Parameters = new List<StrategyParameter>
                {
                    new StrategyParameter
                    {
                        // Each Name string is also the dictionary key CreateStrategy reads, so
                        // renaming one here alone makes CreateStrategy throw KeyNotFoundException.
                        // Defaults are written as int or double literals to match the
                        // ParameterType. MinHoldDays and MaxHoldDays keep their day names although
                        // their labels say they count bars.
                        Name = "MinMaPeriod",
                        Label = "Min MA Period",
                        Type = ParameterType.Integer,
                        DefaultValue = 10,
                        OptimizationRange = new ParameterOptimizationRange(5, 30, 2)
                    },
                    new StrategyParameter
                    {
                        Name = "MaxMaPeriod",
                        Label = "Max MA Period",
                        Type = ParameterType.Integer,
                        DefaultValue = 50,
                        OptimizationRange = new ParameterOptimizationRange(20, 100, 5)
                    },
                    new StrategyParameter
                    {
                        Name = "MinDeviationThreshold",
                        Label = "Min Deviation Threshold",
                        Type = ParameterType.Double,
                        DefaultValue = 0.5,
                        OptimizationRange = new ParameterOptimizationRange(0.1, 2.0, 0.25)
                    },
                    new StrategyParameter
                    {
                        Name = "MaxDeviationThreshold",
                        Label = "Max Deviation Threshold",
                        Type = ParameterType.Double,
                        DefaultValue = 3.0,
                        OptimizationRange = new ParameterOptimizationRange(1.0, 5.0, 0.5)
                    },
                    new StrategyParameter
                    {
                        Name = "MinHoldDays",
                        Label = "Min Hold Bars (not days)",
                        Type = ParameterType.Integer,
                        DefaultValue = 1,
                        OptimizationRange = new ParameterOptimizationRange(1, 100, 1)
                    },
                    new StrategyParameter
                    {
                        Name = "MaxHoldDays",
                        Label = "Max Hold Bars (not days)",
                        Type = ParameterType.Integer,
                        DefaultValue = 10,
                        OptimizationRange = new ParameterOptimizationRange(1, 200, 1)
                    },
                    new StrategyParameter
                    {
                        Name = "InSample",
                        Label = "In-Sample Bars",
                        Type = ParameterType.Integer,
                        DefaultValue = 252,
                        OptimizationRange = new ParameterOptimizationRange(50, 1000, 50)
                    },
                    new StrategyParameter
                    {
                        Name = "LSB",
                        Label = "Long/Short Bias (-1=Short, 0=Both, 1=Long)",
                        Type = ParameterType.Integer,
                        DefaultValue = 0
                    },
                    new StrategyParameter
                    {
                        Name = "OptimizeEveryNBars",
                        Label = "Optimize Every N Bars",
                        Type = ParameterType.Integer,
                        DefaultValue = 1,
                        OptimizationRange = new ParameterOptimizationRange(1, 100, 1)
                    },
                    new StrategyParameter
                    {
                        Name = "StopLossPercent",
                        Label = "Stop Loss % (0 = disabled)",
                        Type = ParameterType.Double,
                        DefaultValue = 0.0,
                        OptimizationRange = new ParameterOptimizationRange(0, 10, 0.5)
                    }
                }
            };
        }

        /// <summary>
        /// Creates an instance of MeanReversion_OvernightWfoStrategy with the given parameters.
        /// </summary>
        public static StrategyBase CreateStrategy(Dictionary<string, object> parameters)
        {
            // The arguments are positional, so their order must match the constructor's signature.
            // Every key except OptimizeEveryNBars is read with the indexer and must be present. A
            // missing OptimizeEveryNBars falls back to 1, the same as its declared default.
            // Convert.ToInt32 rounds a double to the nearest integer with ties to even, so an
            // optimizer value of 2.5 becomes 2 and 3.5 becomes 4. Strings are parsed, and a null
            // value converts to 0.
            return new MeanReversion_OvernightWfoStrategy(
                Convert.ToInt32(parameters["MinMaPeriod"]),
                Convert.ToInt32(parameters["MaxMaPeriod"]),
                Convert.ToDouble(parameters["MinDeviationThreshold"]),
                Convert.ToDouble(parameters["MaxDeviationThreshold"]),
                Convert.ToInt32(parameters["MinHoldDays"]),
                Convert.ToInt32(parameters["MaxHoldDays"]),
                Convert.ToInt32(parameters["InSample"]),
                Convert.ToInt32(parameters["LSB"]),
                parameters.ContainsKey("OptimizeEveryNBars") ? Convert.ToInt32(parameters["OptimizeEveryNBars"]) : 1,
                Convert.ToDouble(parameters["StopLossPercent"])
            );
        }
    }
}
