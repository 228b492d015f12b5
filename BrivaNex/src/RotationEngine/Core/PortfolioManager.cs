/*
 * Holds cash, open positions and a trade log for a backtest, charging a percentage cost on each
 * buy and sell. Buy and Sell move money between cash and positions, and each one that goes through
 * appends a TradeData record. Liquidate sells held symbols at the close nearest the given date,
 * and GetPortfolioValue marks holdings to that same nearest close and adds cash. Reset swaps in
 * new holdings and trade collections and zeroes the cost total, so references taken before a reset
 * keep the old data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.RotationEngine.Interfaces;

namespace BrivaNex.RotationEngine.Core
{
    /// <summary>
    /// Manages portfolio state during backtest
    /// </summary>
    public class PortfolioManager : IPortfolioManager
    {
        private double _initialCash;
        public double Cash { get; private set; }
        public Dictionary<string, PortfolioPosition> Holdings { get; private set; }
        public List<TradeData> Trades { get; private set; }

        /// <summary>
        /// Cost in percent of the traded value, paid on every buy and sell
        /// </summary>
        public double TransactionCostPercent { get; }

        /// <summary>
        /// Transaction costs paid since the last Reset
        /// </summary>
        public double TotalTransactionCosts { get; private set; }

        public PortfolioManager(double initialCash, double transactionCostPercent = 0)
        {
            // Reset never touches the cost percent, so only the constructor sets it.
            TransactionCostPercent = transactionCostPercent;
            _initialCash = initialCash;
            Reset(initialCash);
        }

        public void Reset(double initialCash)
        {
            _initialCash = initialCash;
            Cash = initialCash;
            TotalTransactionCosts = 0;
            Holdings = new Dictionary<string, PortfolioPosition>();
            Trades = new List<TradeData>();
        }

        public void Liquidate(DateTime date, Dictionary<string, List<PriceData>> prices)
        {
            // Holdings is copied with ToList because Sell removes entries while this loop runs.
            foreach (var kvp in Holdings.ToList())
            {
                var symbol = kvp.Key;
                var position = kvp.Value;

                if (!prices.ContainsKey(symbol)) continue;

                var priceList = prices[symbol];
                var priceOnDate = GetPriceOnDate(priceList, date);
                if (priceOnDate == null) continue;

                Sell(date, symbol, priceOnDate.Close, position.Shares);
            }
            Holdings.Clear();
        }

        public void Buy(DateTime date, string symbol, double price, int shares)
        {
            if (shares <= 0) return;

            // With a 0.1% cost the factor is 1.001. Buying 100 shares at 50 needs 5005; with only
            // 3000 in cash, the order shrinks to (int)(3000/50.05) = 59 shares, costing 2952.95
            // including a fee of 2.95.
            var costFactor = 1 + TransactionCostPercent / 100;
            var cost = price * shares;
            if (cost * costFactor > Cash)
            {
                shares = (int)(Cash / (price * costFactor));
                cost = price * shares;
            }

            if (shares <= 0) return;

            Cash -= cost * costFactor;
            TotalTransactionCosts += cost * (costFactor - 1);

            // Adding to a holding averages the entry price over all shares and keeps the first
            // entry date. For example, 100 shares at 10 plus 50 at 12 give 150 shares at 10.67.
            // The entry price excludes the buy fee.
            if (Holdings.ContainsKey(symbol))
            {
                var existing = Holdings[symbol];
                var totalShares = existing.Shares + shares;
                var avgPrice = (existing.EntryPrice * existing.Shares + cost) / totalShares;
                Holdings[symbol] = new PortfolioPosition
                {
                    Symbol = symbol,
                    Shares = totalShares,
                    EntryPrice = avgPrice,
                    EntryDate = existing.EntryDate
                };
            }
            else
            {
                Holdings[symbol] = new PortfolioPosition
                {
                    Symbol = symbol,
                    Shares = shares,
                    EntryPrice = price,
                    EntryDate = date
                };
            }

            Trades.Add(new TradeData
            {
                Symbol = symbol,
                Action = "BUY",
                Date = date,
                Price = price,
                Shares = shares,
                Pnl = null,
                ReturnPct = null,
                HoldingDays = null
            });
        }

        public void Sell(DateTime date, string symbol, double price, int shares)
        {
            // An unknown symbol or a non-positive count does nothing and logs no trade.
            if (!Holdings.ContainsKey(symbol) || shares <= 0) return;

            var position = Holdings[symbol];
            // At most the shares held are sold, and the trade records that capped count.
            var actualShares = Math.Min(shares, position.Shares);
            var revenue = price * actualShares;
            var fee = revenue * TransactionCostPercent / 100;
            Cash += revenue - fee;
            TotalTransactionCosts += fee;

            // PnL is measured against the averaged entry price, so it covers every buy merged into
            // the position.
            // Net of the costs of both legs
            var exitPnl = (price - position.EntryPrice) * actualShares - fee - position.EntryPrice * actualShares * TransactionCostPercent / 100;
            // Example: entry 10, selling 100 shares at 12 with a 0.1% cost gives a sell fee of 1.2
            // and an entry-leg cost of 1.0, so PnL is 197.8 and the return is 19.78%. A zero entry
            // price gives a return of 0.
            var returnPct = position.EntryPrice != 0
                ? exitPnl / (position.EntryPrice * actualShares) * 100
                : 0;
            // Holding days run from the position's first entry date and are truncated to whole
            // days.
            var holdingDays = (int)(date - position.EntryDate).TotalDays;

            Trades.Add(new TradeData
            {
                Symbol = symbol,
                Action = "SELL",
                Date = date,
                Price = price,
                Shares = actualShares,
                Pnl = exitPnl,
                ReturnPct = returnPct,
                HoldingDays = holdingDays
            });

            // A partial sale keeps the original entry price and date for the remaining shares.
            if (position.Shares > actualShares)
            {
                Holdings[symbol] = new PortfolioPosition
                {
                    Symbol = symbol,
                    Shares = position.Shares - actualShares,
                    EntryPrice = position.EntryPrice,
                    EntryDate = position.EntryDate
                };
            }
            else
            {
                Holdings.Remove(symbol);
            }
        }

        public double GetPortfolioValue(DateTime date, Dictionary<string, List<PriceData>> prices)
        {
            var holdingsValue = 0.0;
            foreach (var position in Holdings.Values)
            {
                // Symbols missing from prices, or with an empty price list, add nothing to the
                // value.
                if (!prices.ContainsKey(position.Symbol)) continue;

                var priceList = prices[position.Symbol];
                var priceOnDate = GetPriceOnDate(priceList, date);
                if (priceOnDate != null)
                {
                    holdingsValue += priceOnDate.Close * position.Shares;
                }
            }
            return Cash + holdingsValue;
        }

        private PriceData? GetPriceOnDate(List<PriceData> prices, DateTime targetDate)
        {
            // An exact calendar-date match wins. Otherwise the bar the fewest days away in either
            // direction is used, with ties going to the earlier entry in the list because OrderBy
            // is stable. An empty list gives null.
            return prices.FirstOrDefault(p => p.Date.Date == targetDate.Date)
                ?? prices.OrderBy(p => Math.Abs((p.Date.Date - targetDate.Date).TotalDays)).FirstOrDefault();
        }
    }
}
