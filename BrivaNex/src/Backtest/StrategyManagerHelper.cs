using BrivaNex.Models;
using BrivaNex.Models.Filters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace BrivaNex.Backtest
{
    /// <summary>
    /// Tracks the current status of a strategy instance
    /// </summary>
    public class StrategyStatus
    {
        public string Position { get; set; } = "Flat";
        public string OrderStatus { get; set; } = "No Orders";
        public string LastSignal { get; set; } = "No Signal";  // Last signal from strategy
        public string LastAction { get; set; } = "None";       // What actually happened (entry/exit)
        public double UnrealizedPL { get; set; } = 0; // Show unrealized P/L
        public List<string> ActiveOrders { get; set; } = new List<string>(); // All active orders

        // Backtest results
        public List<Trade> BacktestTrades { get; set; } = new List<Trade>();
        public Trade BacktestCurrentPosition { get; set; } = null;
    }

    /// <summary>
    /// Helper methods for monitoring and displaying strategy status
    /// </summary>
    public static class StrategyManagerHelper
    {
        private static readonly HashSet<string> _shownMessageBoxes = new HashSet<string>();

        /// <summary>
        /// Gets current status from a strategy's most recent backtest using BacktestEngine
        /// </summary>
        public static StrategyStatus GetStrategyStatus(
            string symbol,
            List<MarketData> data,
            StrategyDefinition strategyDef,
            Dictionary<string, object> parameters,
            StrategyFilters longFilters = null,
            StrategyFilters shortFilters = null)
        {
            // Every path returns a status. Failures are reported through LastAction rather than
            // thrown.
            var status = new StrategyStatus();

            try
            {
                if (data == null || data.Count == 0)
                {
                    status.LastAction = "No data provided";
                    return status;
                }

                // Create the strategy instance
                var strategy = StrategyFactory.CreateStrategy(strategyDef, parameters);
                if (strategy == null)
                {
                    status.LastAction = "Strategy creation failed";
                    return status;
                }

                // Set required properties on strategy
                strategy.Symbol = symbol;
                // Fixed at one unit, so P/L figures are per single unit.
                strategy.Quantity = 1;

                // Pass filters directly to strategy (no adapter)
                if (longFilters != null && shortFilters != null)
                {
                    strategy.LongFilters = longFilters;
                    strategy.ShortFilters = shortFilters;
                }

                // Create and run backtest engine
                var engine = new BacktestEngine(strategy, data) { Verbose = true };
                engine.Run();

                // Get current state
                var currentPos = engine.GetCurrentPosition();
                var activeOrders = engine.GetActiveOrders();

                // Build position status
                if (currentPos != null)
                {
                    var sl = currentPos.StopLoss.HasValue ? $" (SL:{currentPos.StopLoss:F2})" : "";
                    var tp = currentPos.TakeProfit.HasValue ? $" (TP:{currentPos.TakeProfit:F2})" : "";

                    // Include entry date/time in position string
                    string entryDateTime = "";
                    // An entry at exactly midnight is shown as a date only.
                    if (currentPos.EntryTime.Hour != 0 || currentPos.EntryTime.Minute != 0)
                    {
                        entryDateTime = $" on {currentPos.EntryTime:yyyy-MM-dd HH:mm}";
                    }
                    else
                    {
                        entryDateTime = $" on {currentPos.EntryTime:yyyy-MM-dd}";
                    }

                    status.Position = $"{currentPos.PositionType} @{currentPos.EntryPrice:F2}{entryDateTime}{sl}{tp}";

                    var lastBar = data.Last();
                    double currentPrice = lastBar.Close;
                    double direction = (currentPos.PositionType == PositionType.Long) ? 1 : -1;
                    // Short at 100 with a last close of 95 and quantity 1: -1 × (95 − 100) × 1 =
                    // +5.
                    status.UnrealizedPL = direction * (currentPrice - currentPos.EntryPrice) * currentPos.Quantity;
                }

                // Get active orders
                var pendingOrder = activeOrders.Where(o => o.Status == OrderStatus.Pending).FirstOrDefault();
                if (pendingOrder != null)
                {
                    status.OrderStatus = CleanOrderDescription(pendingOrder.Description);
                }
                else
                {
                    var triggeredOrder = activeOrders.Where(o => o.Status == OrderStatus.Triggered).FirstOrDefault();
                    if (triggeredOrder != null)
                    {
                        status.OrderStatus = CleanOrderDescription(triggeredOrder.Description);
                    }
                }

                // Store all active orders
                status.ActiveOrders = activeOrders.Select(o => CleanOrderDescription(o.Description)).ToList();

                // Get current bar signals using engine method
                var (isLong, isShort, isExit) = engine.GetCurrentSignals();

                // Determine LastSignal (what signal would be generated)
                if (isLong)
                    status.LastSignal = "Long Signal";
                else if (isShort)
                    status.LastSignal = "Short Signal";
                else if (isExit)
                    status.LastSignal = "Exit Signal";

                // If no active order exists, check the last signal and predict action
                if (status.OrderStatus == "No Orders")
                {
                    if (isLong)
                        status.OrderStatus = "Enter Long at next bar";
                    else if (isShort)
                        status.OrderStatus = "Enter Short at next bar";
                    else if (isExit)
                    {
                        if (currentPos != null)
                            status.OrderStatus = $"Exit {currentPos.PositionType} at next bar";
                        else
                            status.OrderStatus = "Exit at next bar";
                    }
                }

                // Determine LastAction (what actually happened based on trades)
                var trades = engine.Trades;
                if (trades.Any())
                {
                    var lastTrade = trades.LastOrDefault();
                    if (lastTrade != null)
                    {
                        if (lastTrade.IsOpen)
                        {
                            // Entry action
                            status.LastAction = $"Entered {lastTrade.PositionType} @{lastTrade.EntryPrice:F2}";
                        }
                        else
                        {
                            // Exit action
                            status.LastAction = $"Exited {lastTrade.PositionType} {(lastTrade.ProfitLoss > 0 ? "+" : "")}{lastTrade.ProfitLoss:F2}pts";
                        }
                    }
                }

                // Transfer backtest results into status object
                status.BacktestTrades = new List<Trade>(engine.Trades);
                status.BacktestCurrentPosition = currentPos;
            }
            catch (Exception ex)
            {
                // Anything filled in before the failure is discarded.
                status = new StrategyStatus { LastAction = $"Error: {ex.Message}" };
            }

            return status;
        }

        /// <summary>
        /// Gets strategy status by loading data from file
        /// </summary>
        public static StrategyStatus GetStrategyStatus(
            string symbol,
            string source,
            StrategyDefinition strategyDef,
            Dictionary<string, object> parameters,
            int barCount = 500)
        {
            try
            {
                var marketDataService = new MarketDataService();
                // barCount limits how much data is loaded; this overload passes no filters.
                var data = marketDataService.LoadData(symbol, source, barCount);

                return GetStrategyStatus(symbol, data, strategyDef, parameters);
            }
            catch (Exception ex)
            {
                return new StrategyStatus
                {
                    LastAction = $"Error loading data: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Cleans order descriptions to show standard format
        /// Exit orders: "Exit at next bar" or "Exit Long at next bar"
        /// Entry orders: "Enter Long at next bar"
        /// </summary>
        private static string CleanOrderDescription(string description)
        {
            if (string.IsNullOrEmpty(description))
                return "No Orders";

            // The text is lower-cased, so every keyword below must be written in lowercase.
            var upper = description.ToLower();

            bool isExit = upper.Contains("exit");
            bool isEntry = upper.Contains("entry");
            bool isEnter = upper.Contains("enter");
            bool isBuy = upper.Contains("buy");
            bool isSell = upper.Contains("sell");
            bool isLong = upper.Contains("long");
            bool isShort = upper.Contains("short");

            // Handle combined exit + enter orders (like "Exit Long & Enter Short")
            if (isExit && (isEnter || isEntry))
            {
                if (upper.Contains("exit long") || upper.Contains("longexit") || upper.Contains("close long"))
                    return "Exit Long & Enter Short at next bar";
                if (upper.Contains("exit short") || upper.Contains("shortexit") || upper.Contains("close short"))
                    return "Exit Short & Enter Long at next bar";
            }

            // Handle exit-only orders
            if (isExit || upper.Contains("close"))
            {
                if (isLong)
                    return "Exit Long at next bar";
                if (isShort)
                    return "Exit Short at next bar";
                return "Exit at next bar";
            }

            // Handle entry orders
            if (isEntry || isEnter || isBuy)
            {
                // "buy" is treated as long before "short" is looked at.
                if (isLong || isBuy)
                    return "Enter Long at next bar";
                if (isShort)
                    return "Enter Short at next bar";
            }

            // Handle sell/short orders
            if (isSell && isShort)
                return "Enter Short at next bar";

            // Return original if can't parse
            return description;
        }
    }
}
