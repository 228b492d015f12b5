using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.RotationEngine.Models;
using BrivaNex.RotationEngine.Interfaces;

namespace BrivaNex.RotationEngine.Services
{
    /// <summary>
    /// Service for extracting current positions from backtest results
    /// </summary>
    public static class PositionExtractor
    {
        /// <summary>
        /// Gets the list of symbols that are currently held (open positions) from backtest results
        /// An open position is one where the most recent trade is a BUY (no subsequent SELL)
        /// </summary>
        /// <param name="results">Backtest results containing trade history</param>
        /// <returns>List of symbol strings for open positions, empty list if none</returns>
        public static List<string> GetOpenPositionSymbols(BacktestResults? results)
        {
            // A missing or empty trade list gives an empty list, never null.
            if (results == null || results.Trades == null || !results.Trades.Any())
            {
                return new List<string>();
            }

            var openPositionSymbols = new List<string>();

            // Group trades by symbol
            var tradesBySymbol = results.Trades
                .OrderBy(t => t.Date)
                .ToList()
                .GroupBy(t => t.Symbol);

            foreach (var symbolTrades in tradesBySymbol)
            {
                // The group keeps the order of the date-sorted source. OrderBy is stable, so
                // trades on the same date stay in their input order, and that order decides
                // whether a same-day BUY or SELL counts as later.
                var trades = symbolTrades.OrderBy(t => t.Date).ToList();

                // Check if there's an open position (most recent trade is BUY with no subsequent SELL)
                TradeData? lastBuyTrade = null;
                TradeData? lastSellTrade = null;

                // Positions in the sorted list decide which trade is later, so same-day BUY and
                // SELL trades are still ordered. -1 means none seen.
                int lastBuyIndex = -1;
                int lastSellIndex = -1;

                for (int i = 0; i < trades.Count; i++)
                {
                    var trade = trades[i];

                    // Action must match exactly and is case-sensitive. Other actions are ignored
                    // and do not affect whether the position is open.
                    if (trade.Action == "BUY")
                    {
                        lastBuyTrade = trade;
                        lastBuyIndex = i;
                    }
                    else if (trade.Action == "SELL")
                    {
                        lastSellTrade = trade;
                        lastSellIndex = i;
                    }
                }

                // Check if there's an open position (most recent trade is BUY)
                if (lastBuyTrade != null && (lastSellTrade == null || lastBuyIndex > lastSellIndex))
                {
                    // There is one entry per symbol group, so a symbol is never listed twice.
                    openPositionSymbols.Add(lastBuyTrade.Symbol);
                }
            }

            return openPositionSymbols;
        }

        /// <summary>
        /// Gets current open positions from backtest results
        /// An open position is one where the most recent trade is a BUY (no subsequent SELL)
        /// </summary>
        /// <param name="results">Backtest results containing trade history</param>
        /// <returns>List of open positions, empty list if none</returns>
        public static List<CurrentPosition> GetOpenPositions(BacktestResults? results, string watchlistName, Dictionary<string, double>? currentPrices)
        {
            if (results == null || results.Trades == null || !results.Trades.Any())
            {
                return new List<CurrentPosition>();
            }

            var positions = new List<CurrentPosition>();

            // Sort trades by date
            var sortedTrades = results.Trades.OrderBy(t => t.Date).ToList();

            // Group trades by symbol
            var tradesBySymbol = sortedTrades.GroupBy(t => t.Symbol);

            foreach (var symbolTrades in tradesBySymbol)
            {
                var trades = symbolTrades.OrderBy(t => t.Date).ToList();

                // Check if there's an open position (most recent trade is BUY with no subsequent SELL)
                TradeData? lastBuyTrade = null;
                TradeData? lastSellTrade = null;

                // Track the LAST occurrence of BUY and SELL by iterating through all trades
                int lastBuyIndex = -1;
                int lastSellIndex = -1;

                for (int i = 0; i < trades.Count; i++)
                {
                    var trade = trades[i];

                    if (trade.Action == "BUY")
                    {
                        lastBuyTrade = trade;
                        lastBuyIndex = i;
                    }
                    else if (trade.Action == "SELL")
                    {
                        lastSellTrade = trade;
                        lastSellIndex = i;
                    }
                }

                // Check if there's an open position (most recent trade is BUY)
                if (lastBuyTrade != null && (lastSellTrade == null || lastBuyIndex > lastSellIndex))
                {
                    // This is an open position
                    var currentPrice = lastBuyTrade.Price;

                    // Try to get current price from current prices dictionary
                    if (currentPrices != null && currentPrices.TryGetValue(lastBuyTrade.Symbol, out var price))
                    {
                        // Without a listed price, CurrentPrice stays equal to EntryPrice.
                        currentPrice = price;
                    }

                    // Entry date, price and shares come only from the most recent BUY.
                    var currentPosition = new CurrentPosition
                    {
                        WatchlistName = watchlistName,
                        Symbol = lastBuyTrade.Symbol,
                        EntryDate = lastBuyTrade.Date,
                        EntryPrice = lastBuyTrade.Price,
                        CurrentPrice = currentPrice,
                        Shares = lastBuyTrade.Shares
                    };

                    positions.Add(currentPosition);
                }
            }

            return positions;
        }

        /// <summary>
        /// Calculates summary statistics for a watchlist from its positions
        /// </summary>
        /// <param name="config">The watchlist configuration</param>
        /// <param name="positions">Current positions in the watchlist</param>
        /// <param name="dataTimestamp">Timestamp of when the data was updated (MAX trade date from EOD files)</param>
        /// <returns>WatchlistSummary with calculated totals</returns>
        public static WatchlistSummary CreateSummary(WatchlistConfig config, List<CurrentPosition> positions, DateTime? dataTimestamp)
        {
            // A null positions list counts as empty, which gives a count of 0 and a 0 percentage.
            if (config == null)
                throw new ArgumentNullException(nameof(config));

            if (positions == null)
                positions = new List<CurrentPosition>();

            // This is the cost basis, used only as the denominator of the percentage.
            double totalValue = positions.Sum(p => p.EntryPrice * p.Shares); // Use entry cost, not current value
            double positionsMarketValue = positions.Sum(p => p.MarketValue); // This is CurrentPrice * Shares
            // For example, a cost of 1000 and a market value of 1100 give 10. A zero cost gives 0
            // instead of dividing by zero.
            double totalPnLPct = totalValue != 0 ? ((positionsMarketValue - totalValue) / totalValue) * 100 : 0;

            // TotalValue is the market value, not the cost basis. LastUpdated falls back to the
            // local clock when no timestamp is given.
            var summary = new WatchlistSummary
            {
                WatchlistName = config.WatchlistName,
                Strategy = config.StrategyName,
                AllocationMethod = config.AllocationMethod,
                IsActive = config.Active,
                PositionCount = positions.Count,
                Capital = config.InitialCash,
                TotalValue = positionsMarketValue,
                TotalPnL = positions.Sum(p => p.UnrealizedPnL),
                TotalPnLPct = totalPnLPct,
                DaysToNextRebalance = config.DaysToNextRebalance,
                LastUpdated = dataTimestamp ?? DateTime.Now,
                Status = "OK"
            };

            return summary;
        }

        /// <summary>
        /// Updates watchlist config with calculated rebalancing dates from backtest results
        /// </summary>
        /// <param name="config">The watchlist configuration to update</param>
        /// <param name="results">Backtest results containing trade history</param>
        public static void UpdateConfigFromResults(WatchlistConfig config, BacktestResults? results, int? offsetDays = null)
        {
            // Null input leaves the config untouched.
            if (config == null || results == null)
                return;

            // Find the most recent BUY trade date as the last rebalance date
            var lastBuyTrade = results.Trades?
                .Where(t => t.Action == "BUY")
                .OrderByDescending(t => t.Date)
                .FirstOrDefault();

            if (lastBuyTrade != null)
            {
                // With no BUY trades, LastRebalanceDate keeps its earlier value.
                config.LastRebalanceDate = lastBuyTrade.Date;
            }

            // Calculate days to next rebalance
            // The rebalancing frequency is in NumDays (from strategy parameters)
            if (results.DaysFromLastTradeToDataEnd.HasValue && config.NumDays > 0)
            {
                // The cast truncates, so NumDays 20 with 5.7 days gives 20 - 5 = 15.
                int daysSinceLastTrade = results.DaysFromLastTradeToDataEnd.Value;
                int calculatedDays = config.NumDays - daysSinceLastTrade;
                config.DaysToNextRebalance = calculatedDays;

                // If the calculated value is negative or zero, set to 0 (ready to rebalance today)
                if (config.DaysToNextRebalance <= 0)
                {
                    // An overdue rebalance is clamped, so 20 - 23 = -3 becomes 0.
                    config.DaysToNextRebalance = 0;
                }

                // Calculate the actual next rebalance date
                if (config.LastRebalanceDate.HasValue && config.DaysToNextRebalance.HasValue)
                {
                    // This is last rebalance plus NumDays and ignores the clamp, so it can lie in
                    // the past while DaysToNextRebalance is 0. If NumDays <= 0 or the data-end gap
                    // is absent, both values keep their old state.
                    config.NextRebalanceDate = config.LastRebalanceDate.Value.AddDays(config.NumDays);
                }
            }
        }
    }
}
