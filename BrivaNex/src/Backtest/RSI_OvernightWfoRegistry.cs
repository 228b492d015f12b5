/*
 * Declares the RSI overnight walk-forward strategy to the backtest framework and builds it from a
 * parameter dictionary. GetStrategyDefinition returns twelve named parameters, each with a label,
 * type and default. All but LSB also carry an optimization range. CreateStrategy looks up those
 * same names, converts each value to int or double, and passes them positionally to the
 * RSI_OvernightWfoStrategy constructor. The last six parameters (hold bars, in-sample size, LSB,
 * optimization interval and stop loss) use the same names, defaults and ranges as the
 * mean-reversion registry, so shared handling of those keys works for both.
 */
using System;
using System.Collections.Generic;

namespace BrivaNex.Backtest
{
    /// <summary>
    /// Registry entry for RSI Overnight WFO strategy.
    /// RSI-based overnight strategy with walk forward optimization.
    /// </summary>
    public static class RSI_OvernightWfoRegistry
    {
        /// <summary>
        /// Gets the strategy definition for RSI Overnight WFO.
        /// </summary>
        public static StrategyDefinition GetStrategyDefinition()
        {
            // StrategyType is the same "Overnight WFO" string used by the mean-reversion registry,
            // and StrategyClass must stay the type that CreateStrategy instantiates.
            return new StrategyDefinition
            {
                StrategyKey = "rsi_overnight_wfo",
                DisplayName = "RSI Overnight WFO",
                Description = "RSI-based overnight strategy with walk forward optimization",
                StrategyClass = typeof(RSI_OvernightWfoStrategy),
                StrategyType = "Overnight WFO",
                AvailableForScan = false,
                Parameters = new List<StrategyParameter>
                {
                    new StrategyParameter
                    {
                        Name = "MinRsiPeriod",
                        Label = "Min RSI Period",
                        Type = ParameterType.Integer,
                        DefaultValue = 5,
                        OptimizationRange = new ParameterOptimizationRange(2, 30, 1)
                    },
                    new StrategyParameter
                    {
                        Name = "MaxRsiPeriod",
                        Label = "Max RSI Period",
                        Type = ParameterType.Integer,
                        DefaultValue = 25,
                        OptimizationRange = new ParameterOptimizationRange(5, 50, 1)
                    },
                    new StrategyParameter
                    {
                        Name = "MinOversoldLevel",
                        Label = "Min Oversold Level",
                        Type = ParameterType.Double,
                        DefaultValue = 15.0,
                        OptimizationRange = new ParameterOptimizationRange(5, 40, 5)
                    },
                    new StrategyParameter
                    {
                        Name = "MaxOversoldLevel",
                        Label = "Max Oversold Level",
                        Type = ParameterType.Double,
                        DefaultValue = 35.0,
                        OptimizationRange = new ParameterOptimizationRange(15, 45, 5)
                    },
                    new StrategyParameter
                    {
                        Name = "MinOverboughtLevel",
                        Label = "Min Overbought Level",
                        Type = ParameterType.Double,
                        DefaultValue = 65.0,
                        OptimizationRange = new ParameterOptimizationRange(55, 85, 5)
                    },
                    new StrategyParameter
                    {
                        Name = "MaxOverboughtLevel",
                        Label = "Max Overbought Level",
                        Type = ParameterType.Double,
                        DefaultValue = 85.0,
                        OptimizationRange = new ParameterOptimizationRange(65, 95, 5)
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
        /// Creates an instance of RSI_OvernightWfoStrategy with the given parameters.
        /// </summary>
        public static StrategyBase CreateStrategy(Dictionary<string, object> parameters)
        {
            return new RSI_OvernightWfoStrategy(
                Convert.ToInt32(parameters["MinRsiPeriod"]),
                Convert.ToInt32(parameters["MaxRsiPeriod"]),
                Convert.ToDouble(parameters["MinOversoldLevel"]),
                Convert.ToDouble(parameters["MaxOversoldLevel"]),
                Convert.ToDouble(parameters["MinOverboughtLevel"]),
                Convert.ToDouble(parameters["MaxOverboughtLevel"]),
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
