using System.Collections.Generic;
using System.Linq;
using BrivaNex.StrategyManagement.Models;

namespace BrivaNex.StrategyManagement.Services
{
    /// <summary>
    /// Bridge class that connects the strategy runtime system with the backtest strategy system
    /// Allows reusing backtest strategies for real-time signal generation
    /// </summary>
    public static class StrategyBridge
    {
        /// <summary>
        /// Creates a runtime strategy from a backtest strategy definition
        /// </summary>
        /// <param name="backtestDef">The backtest strategy definition</param>
        /// <param name="parameters">Strategy parameters</param>
        /// <param name="symbol">Trading symbol</param>
        /// <param name="compressionMinutes">Compression interval</param>
        /// <param name="dataSource">Data source identifier</param>
        /// <returns>Configured runtime strategy</returns>
        public static Strategy CreateRuntimeStrategy(
            Backtest.StrategyDefinition backtestDef, 
            Dictionary<string, object> parameters,
            string symbol, 
            int compressionMinutes, 
            string dataSource = "default")
        {
            // Create the runtime strategy
            var strategy = RuntimeStrategyRegistry.Instance.RegisterStrategy(
                backtestDef.DisplayName, 
                symbol, 
                compressionMinutes, 
                dataSource);

            // Set the parameters
            strategy.Parameters = new Dictionary<string, object>(parameters);
            // Parameters is a copy, so the caller's dictionary is left unchanged. These two keys
            // overwrite any caller entries with the same names.
            strategy.Parameters["StrategyKey"] = backtestDef.StrategyKey;
            strategy.Parameters["StrategyType"] = backtestDef.StrategyType;

            // Set symbol info on the runtime strategy
            strategy.SetSymbolInfo(symbol, compressionMinutes, dataSource);
            
            // Subscribe strategy to symbol data
            SymbolDataManager.Instance.SubscribeStrategy(strategy.Id, symbol, compressionMinutes);

            // Registration comes first because the registry supplies the Id used for the data
            // subscription.
            return strategy;
        }

        /// <summary>
        /// Converts backtest trades to runtime signals (for comparison purposes)
        /// </summary>
        /// <param name="backtestTrades">Trades from backtest</param>
        /// <returns>List of signals</returns>
        public static List<SignalResult> ConvertBacktestTradesToSignals(List<Backtest.Trade> backtestTrades)
        {
            var signals = new List<SignalResult>();

            // Each trade yields one entry signal, plus one exit signal if it has an ExitTime. An
            // empty list gives an empty result.
            foreach (var trade in backtestTrades)
            {
                // Entry signal
                signals.Add(new SignalResult(
                    trade.EntryTime, 
                    (decimal)trade.EntryPrice,
                    trade.PositionType == Backtest.PositionType.Long 
                        ? SignalType.Buy 
                        : SignalType.Sell, 
                    $"{trade.PositionType} entry at {trade.EntryPrice}"
                ));

                // Exit signal (if trade is closed)
                if (trade.ExitTime.HasValue)
                {
                    // The exit type is inferred by rechecking the exit price. Stop-loss wins if
                    // both checks match. Any other exit is Sell for long and Buy for short positions. A
                    // missing ExitPrice is treated as 0.
                    var exitSignalType = trade.CheckStopLoss(trade.ExitPrice ?? 0) ? SignalType.StopLoss :
                                        trade.CheckTakeProfit(trade.ExitPrice ?? 0) ? SignalType.TakeProfit :
                                        trade.PositionType == Backtest.PositionType.Long
                                            ? SignalType.Sell
                                            : SignalType.Buy; // Regular exits close the position opposite to entry

                    signals.Add(new SignalResult(
                        trade.ExitTime.Value, 
                        (decimal)(trade.ExitPrice ?? 0),
                        exitSignalType, 
                        $"{trade.PositionType} exit at {trade.ExitPrice}, P&L: {trade.ProfitLoss:F2}"
                    ));
                }
            }

            return signals;
        }
    }
}
