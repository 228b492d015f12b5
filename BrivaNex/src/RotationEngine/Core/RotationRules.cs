/*
 * Stateless helpers a rotation backtest calls around each rebalance. The regime check can veto
 * holding stocks at all. The stock filters then walk the strategy's ranking. Their benchmark bars
 * and the summary that counts their picks are prepared once, and when the summary is null
 * selection falls back to a plain top N. Between rebalances, stop-loss and take-profit exits are
 * scanned. The last two helpers add end-of-data and cost figures to the results. The regime and
 * filter checks cut each series to bars on or before the date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BrivaNex.RotationEngine.Interfaces;
using BrivaNex.RotationEngine.Models;
using BrivaNex.RotationEngine.Utilities;
using Skender.Stock.Indicators;

namespace BrivaNex.RotationEngine.Core
{
    /// <summary>
    /// The rules both rotation engines apply on top of the strategy's ranking: regime filter,
    /// stock filters, stop-loss/take-profit exits and the cost figures of the metrics.
    /// </summary>
    internal static class RotationRules
    {
        /// <summary>
        /// Null when the regime filter is off; otherwise whether the regime index is bullish on
        /// the date (for ConfirmationBars bars in a row). Too little index data gives DefaultWhenMissing.
        /// </summary>
        public static bool? RegimeState(BacktestConfiguration config, Dictionary<string, List<PriceData>> prices, DateTime date)
        {
            var rc = config.RegimeConfig;
            if (!config.ApplyRegimeFilter || rc == null || string.IsNullOrEmpty(config.RegimeIndex))
                return null;

            // A missing regime series becomes an empty list, so the first pass gets null and the
            // fallback decides.
            var bars = prices.TryGetValue(config.RegimeIndex, out var series) ? UpTo(series, date) : new List<PriceData>();
            // Pass k drops the last k bars and tests again. With ConfirmationBars 3, the date and
            // the two bars before it must all be bullish. Zero or negative still checks one bar.
            // Running out of bars (k reaching the count) counts as undecided.
            for (int k = 0; k < Math.Max(1, rc.ConfirmationBars); k++)
            {
                var bullish = k < bars.Count ? IsBullish(rc, bars.Take(bars.Count - k).ToList()) : null;
                // An undecidable pass returns the fallback at once, even after earlier passes were
                // bullish.
                if (bullish == null)
                    return rc.DefaultWhenMissing == RegimeFallback.Bullish;
                if (!bullish.Value)
                    return false;
            }
            return true;
        }

        private static bool? IsBullish(RegimeConfiguration rc, List<PriceData> bars)
        {
            var quotes = TechnicalIndicators.ToQuotes(bars);
            // bars always has at least one element here, because the caller keeps Count - k above
            // zero.
            double close = bars[^1].Close;
            switch (rc.Method)
            {
                case RegimeMethod.ADX:
                    var adx = quotes.GetAdx(rc.Period).Last();
                    // ADX must reach the threshold and +DI must lead -DI. A null ADX during
                    // warm-up means undecided.
                    return adx.Adx == null ? null : adx.Adx >= rc.Threshold && adx.Pdi > adx.Mdi;
                case RegimeMethod.DualEMA:
                    double? fast = quotes.GetEma(rc.Period).Last().Ema;
                    double? slow = quotes.GetEma(rc.Period2).Last().Ema;
                    // Example: with SeparationPercent 2 and slow EMA 100, fast must exceed 102.
                    return fast == null || slow == null ? null : fast > slow * (1 + rc.SeparationPercent / 100);
                default:
                    // Every other method compares the close with a moving average raised by
                    // BufferPercent. With close 105, MA 100 and buffer 5, the result is not
                    // bullish, since 105 > 105 fails.
                    double? ma = rc.Method == RegimeMethod.HullMA
                        ? quotes.GetHma(rc.Period).Last().Hma
                        : quotes.GetSma(rc.Period).Last().Sma;
                    return ma == null ? null : close > ma * (1 + rc.BufferPercent / 100);
            }
        }

        /// <summary>
        /// Benchmark bars of the relative-strength stock filter (null when that filter is off or
        /// the index has no data); kept apart from the traded symbols
        /// </summary>
        public static async Task<List<PriceData>?> LoadFilterIndexAsync(BacktestConfiguration config,
            Func<List<string>, Task<Dictionary<string, List<PriceData>>>> load)
        {
            var f = config.StockFilterConfig;
            // Index bars are only needed for relative strength, so any other filter setup skips
            // the load.
            if (f == null || !f.Enabled || !f.RelativeStrengthEnabled || string.IsNullOrEmpty(f.FilterIndex))
                return null;
            var data = await load(new List<string> { f.FilterIndex });
            // A loader result without the index gives null, and relative strength then runs
            // without a benchmark.
            return data.TryGetValue(f.FilterIndex, out var bars) ? bars : null;
        }

        /// <summary>
        /// Summary to count into, or null when the stock filters are off
        /// </summary>
        public static StockFilterSummary? NewSummary(BacktestConfiguration config)
        {
            var f = config.StockFilterConfig;
            return f != null && f.Enabled
                ? new StockFilterSummary { FilteringEnabled = true, ActiveFilters = f.GetActiveFilters() }
                : null;
        }

        /// <summary>
        /// The top N of the ranking; with stock filters on, the first N within MaxRankDepth that pass
        /// every enabled filter (none passing leaves the portfolio in cash).
        /// </summary>
        public static List<string> SelectSymbols(BacktestConfiguration config, List<(string Symbol, double Ranking)> ranked,
            Dictionary<string, List<PriceData>> prices, List<PriceData>? filterIndex, DateTime date, StockFilterSummary? summary)
        {
            var f = config.StockFilterConfig;
            // With filters off, or no summary, the plain top N is returned. A ranking shorter than
            // TopN is returned whole.
            if (f == null || !f.Enabled || summary == null)
                return ranked.Take(config.TopN).Select(r => r.Symbol).ToList();

            var picked = new List<string>();
            var indexBars = filterIndex != null ? UpTo(filterIndex, date) : null;
            // Rank is 1-based. The walk stops at MaxRankDepth, at the ranking's end, or once TopN
            // are picked. With TopN 2, if ranks 2 and 3 fail, ranks 1 and 4 are picked and rank 5
            // is never examined.
            for (int rank = 1; rank <= Math.Min(f.MaxRankDepth, ranked.Count) && picked.Count < config.TopN; rank++)
            {
                var symbol = ranked[rank - 1].Symbol;
                // Symbols without price data are skipped like failing ones, but are not counted in
                // the summary.
                if (!prices.TryGetValue(symbol, out var series) || !Passes(f, UpTo(series, date), indexBars))
                    continue;
                picked.Add(symbol);
                // Each pick is tallied by the rank it came from, with ranks above 3 pooled
                // together.
                if (rank == 1) summary.Rank1Selected++;
                else if (rank == 2) summary.Rank2Selected++;
                else if (rank == 3) summary.Rank3Selected++;
                else summary.RankNSelected++;
            }
            // This counts a date on which every examined rank failed, and the empty list leaves
            // the portfolio in cash.
            if (picked.Count == 0)
                summary.NoStockQualified++;
            return picked;
        }

        private static bool Passes(StockFilterConfiguration f, List<PriceData> bars, List<PriceData>? indexBars)
        {
            var closes = bars.Select(b => b.Close).ToList();
            // The negated comparison also fails a NaN rate of change (too little history), not
            // just a flat or falling one.
            if (f.AbsoluteMomentumEnabled && !(Roc(closes, f.AbsoluteMomentumPeriod) > 0))
                return false;
            if (f.RelativeStrengthEnabled)
            {
                // A stock without enough history fails, and so does one that only matches the
                // benchmark.
                double stockRoc = Roc(closes, f.RelativeStrengthPeriod);
                double indexRoc = indexBars != null ? Roc(indexBars.Select(b => b.Close).ToList(), f.RelativeStrengthPeriod) : double.NaN;
                // Without benchmark data the stock is not compared
                if (double.IsNaN(stockRoc) || (!double.IsNaN(indexRoc) && stockRoc <= indexRoc))
                    return false;
            }
            if (f.ADXRangeEnabled)
            {
                double? adx = TechnicalIndicators.ToQuotes(bars).GetAdx(f.ADXPeriod).LastOrDefault()?.Adx;
                // A null ADX makes both comparisons false, so warm-up fails the range. Both bounds
                // are inclusive.
                if (!(adx >= f.ADXMin && adx <= f.ADXMax))
                    return false;
            }
            if (f.TrendFilterEnabled)
            {
                var quotes = TechnicalIndicators.ToQuotes(bars);
                double? ma = f.TrendFilterMAType == "EMA"
                    ? quotes.GetEma(f.TrendFilterPeriod).LastOrDefault()?.Ema
                    : quotes.GetSma(f.TrendFilterPeriod).LastOrDefault()?.Sma;
                // When above-MA is required, a close on or below the MA fails. Otherwise the close
                // must be strictly below the MA. A missing MA fails either way.
                if (ma == null || (f.TrendFilterRequireAboveMA ? closes[^1] <= ma : closes[^1] >= ma))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Sells a held position at the close of the first day between the two dates (both
        /// excluded) on which it is down StopLossPercent or up TakeProfitPercent from its entry.
        /// </summary>
        public static void ApplyExits(BacktestConfiguration config, PortfolioManager portfolio,
            Dictionary<string, List<PriceData>> prices, DateTime after, DateTime before)
        {
            // A null or non-positive percentage disables that side, and with both disabled nothing
            // is scanned.
            double sl = config.StopLossPercent ?? 0, tp = config.TakeProfitPercent ?? 0;
            if (sl <= 0 && tp <= 0)
                return;

            // Copying the holdings first keeps the loop valid if Sell alters Holdings.
            foreach (var position in portfolio.Holdings.Values.ToList())
            {
                if (!prices.TryGetValue(position.Symbol, out var series))
                    continue;
                // Dates are compared by day with both ends excluded and visited in time order, so
                // the earliest trigger wins.
                foreach (var bar in series.Where(p => p.Date.Date > after.Date && p.Date.Date < before.Date).OrderBy(p => p.Date))
                {
                    // Example: entry 50 and close 46 give -8%, which with StopLossPercent 8 sells
                    // the whole position at 46.
                    double changePct = (bar.Close - position.EntryPrice) / position.EntryPrice * 100;
                    if ((sl > 0 && changePct <= -sl) || (tp > 0 && changePct >= tp))
                    {
                        portfolio.Sell(bar.Date, position.Symbol, bar.Close, position.Shares);
                        // Stopping after the first exit keeps the same position from being sold
                        // twice.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Trading days from the last rebalance to the end of the data
        /// </summary>
        public static int? DaysFromLastTradeToDataEnd(PortfolioManager portfolio, Dictionary<string, List<PriceData>> priceData,
            List<DateTime> rebalanceDates)
        {
            int? daysFromLastTradeToDataEnd = null;
            if (rebalanceDates.Count > 0 && priceData.Count > 0)
            {
                // Only buys dated on the last rebalance day count.
                var lastRebalanceDate = rebalanceDates.Last();
                var lastBuyTrades = portfolio.Trades.Where(t => t.Action == "BUY" && 
                    t.Date.Date == lastRebalanceDate.Date).ToList();
                
                // No buy on the last rebalance, such as a cash period, leaves the result null.
                if (lastBuyTrades.Any())
                {
                    // The alphabetically first symbol bought that day stands in for all of them.
                    var symbol = lastBuyTrades.OrderBy(t => t.Symbol).First().Symbol;
                    if (priceData.ContainsKey(symbol))
                    {
                        var symbolPrices = priceData[symbol].OrderBy(p => p.Date).ToList();
                        var lastRebalancePriceIndex = symbolPrices.FindIndex(p => p.Date.Date == lastRebalanceDate.Date);
                        // The result also stays null when that symbol has no bar on the rebalance
                        // day.
                        if (lastRebalancePriceIndex >= 0)
                        {
                            // Example: the rebalance bar at index 7 of 10 bars gives 9 - 7 = 2
                            // days.
                            daysFromLastTradeToDataEnd = (symbolPrices.Count - 1) - lastRebalancePriceIndex;
                        }
                    }
                }
            }
            return daysFromLastTradeToDataEnd;
        }

        /// <summary>
        /// Transaction costs paid and the figures they would have been without them
        /// </summary>
        public static void AddCostFigures(PerformanceMetrics metrics, double totalCosts, List<PairedTrade> pairedTrades,
            List<(DateTime Date, double Equity)> equityCurve, double initialCash)
        {
            metrics.TotalTransactionCosts = totalCosts;
            // Gross gains add only winning trades' price gain times shares, with losers counted as
            // zero and costs ignored.
            metrics.GrossTotalGains = pairedTrades.Sum(t => Math.Max(0, (t.ExitPrice - t.EntryPrice) * t.Shares));
            if (equityCurve.Count == 0)
                return;
            // Adding the costs back gives the cost-free end value. With a 10,000 start, an 11,000
            // end and 200 in costs, the gross return is 12%.
            double grossFinal = equityCurve[^1].Equity + totalCosts;
            metrics.GrossTotalReturn = (grossFinal - initialCash) / initialCash * 100;
            // Years use 365.25 days, so a curve within a single day gives zero years and a
            // GrossCAGR of 0.
            double years = (equityCurve[^1].Date - equityCurve[0].Date).TotalDays / 365.25;
            metrics.GrossCAGR = years > 0 ? TechnicalIndicators.CalculateCAGR(initialCash, grossFinal, years) * 100 : 0;
        }

        private static double Roc(List<double> closes, int period)
        {
            // Needs more than period closes and a non-zero base. Period 3 compares the last close
            // with closes[^4], three bars earlier, and otherwise gives NaN.
            return period > 0 && closes.Count > period && closes[^(period + 1)] != 0
                ? TechnicalIndicators.CalculatePercentageChange(closes[^1], closes[^(period + 1)])
                : double.NaN;
        }

        private static List<PriceData> UpTo(List<PriceData> series, DateTime date)
        {
            // Sorting here lets callers treat the last element as the latest bar, even if the
            // source series is unordered.
            return series.Where(p => p.Date.Date <= date.Date).OrderBy(p => p.Date).ToList();
        }
    }
}
