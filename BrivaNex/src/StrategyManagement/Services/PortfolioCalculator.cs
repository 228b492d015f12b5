/*
 * Combines several backtested strategies into one portfolio result. Only strategies with backtest
 * data are used: their quantity-scaled trades are merged into one list ordered by exit time and
 * replayed against the summed starting capital to build an equity curve. Each later step reads
 * values that earlier steps wrote on the shared PortfolioResults, so the order in
 * CalculatePortfolioMetrics matters: drawdown needs the curve, profit metrics need the max
 * drawdown, and the breakdown needs the combined net profit. ValidateStrategies returns the same
 * empty and no-backtest checks as messages instead of exceptions, and adds a quantity check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Backtest;
using BrivaNex.StrategyManagement.Models;

namespace BrivaNex.StrategyManagement.Services
{
    public class PortfolioCalculator
    {
        public static PortfolioResults CalculatePortfolioMetrics(List<StrategyPortfolioData> strategies)
        {
            if (strategies == null || !strategies.Any())
            {
                throw new ArgumentException("No strategies provided for portfolio calculation");
            }

            // Filter to only strategies with backtest data
            var backtestedStrategies = strategies.Where(s => s.HasBacktestData).ToList();
            if (!backtestedStrategies.Any())
            {
                throw new InvalidOperationException("No strategies have backtest data");
            }

            var results = new PortfolioResults();
            // The count covers only backtested strategies, so it can be smaller than the input
            // list.
            results.StrategyCount = backtestedStrategies.Count;

            // Calculate starting equity (sum of all initial capital adjusted by quantity)
            results.StartingEquity = backtestedStrategies.Sum(s => s.AdjustedInitialCapital);

            // Build combined equity curve
            var allTrades = GetCombinedTradeList(backtestedStrategies);
            // The curve is built from StartingEquity, so starting equity must be set before this
            // call.
            results.EquityCurve = BuildEquityCurve(allTrades, results.StartingEquity);

            // Calculate drawdown metrics
            CalculateDrawdownMetrics(results);

            // Calculate profit/loss metrics
            CalculateProfitMetrics(results, backtestedStrategies, allTrades);

            // Build strategy breakdown
            BuildStrategyBreakdown(results, backtestedStrategies);

            // Calculate date range
            CalculateDateRange(results, allTrades);

            return results;
        }

        /// <summary>
        /// Trades without an exit time or a profit value are dropped here, so every later count,
        /// average and date uses only trades that have both.
        /// </summary>
        private static List<Trade> GetCombinedTradeList(List<StrategyPortfolioData> strategies)
        {
            var allTrades = new List<Trade>();

            foreach (var strategy in strategies)
            {
                // Get adjusted trades (profit/loss scaled by quantity)
                var adjustedTrades = strategy.GetAdjustedTrades();
                allTrades.AddRange(adjustedTrades);
            }

            // Sort by exit time to ensure chronological order
            return allTrades
                .Where(t => t.ExitTime.HasValue && t.ProfitLoss.HasValue)
                .OrderBy(t => t.ExitTime)
                .ToList();
        }

        /// <summary>
        /// Each trade adds its profit to a running equity, and drawdown is measured from the
        /// highest equity seen so far. Example: starting at 10000 with trades +500, -800 and +200
        /// gives equities 10500 (drawdown 0), 9700 (drawdown 800, about 7.62%) and 9900 (drawdown
        /// 600, about 5.71%). An empty trade list returns an empty curve.
        /// </summary>
        private static List<EquityPoint> BuildEquityCurve(List<Trade> trades, double startingEquity)
        {
            var equityCurve = new List<EquityPoint>();
            double runningEquity = startingEquity;
            double peakEquity = startingEquity;

            // Add starting point
            if (trades.Any() && trades.First().ExitTime.HasValue)
            {
                // The opening point is dated at midnight of the first exit day and has zero
                // drawdown.
                equityCurve.Add(new EquityPoint
                {
                    DateTime = trades.First().ExitTime!.Value.Date,
                    Equity = startingEquity,
                    DrawdownFromPeak = 0,
                    DrawdownPercent = 0
                });
            }

            // Process each trade
            foreach (var trade in trades)
            {
                // This repeats the filter in GetCombinedTradeList, so trades from that list always
                // pass.
                if (trade.ExitTime.HasValue && trade.ProfitLoss.HasValue)
                {
                    runningEquity += trade.ProfitLoss.Value;

                    // Update peak if we've reached new highs
                    if (runningEquity > peakEquity)
                    {
                        peakEquity = runningEquity;
                    }

                    // Calculate drawdown from peak
                    double drawdownFromPeak = peakEquity - runningEquity;
                    // A peak of zero or below gives 0 percent, which avoids dividing by zero or by
                    // a negative peak.
                    double drawdownPercent = peakEquity > 0 ? (drawdownFromPeak / peakEquity) * 100 : 0;

                    equityCurve.Add(new EquityPoint
                    {
                        DateTime = trade.ExitTime!.Value,
                        Equity = runningEquity,
                        DrawdownFromPeak = drawdownFromPeak,
                        DrawdownPercent = drawdownPercent
                    });
                }
            }

            return equityCurve;
        }

        private static void CalculateDrawdownMetrics(PortfolioResults results)
        {
            // The curve is empty only when no trade survived the filter, so final equity stays at
            // the starting capital.
            if (!results.EquityCurve.Any())
            {
                results.PortfolioMaxDrawdown = 0;
                results.PortfolioMaxDrawdownPercent = 0;
                results.FinalEquity = results.StartingEquity;
                return;
            }

            // Find maximum drawdown
            var maxDrawdownPoint = results.EquityCurve
                .OrderByDescending(p => p.DrawdownFromPeak)
                .FirstOrDefault();

            if (maxDrawdownPoint != null)
            {
                // OrderByDescending is a stable sort, so on ties the earliest point wins. The
                // percent comes from the point with the largest dollar drawdown, which may not be
                // the point with the largest percent.
                results.PortfolioMaxDrawdown = maxDrawdownPoint.DrawdownFromPeak;
                results.PortfolioMaxDrawdownPercent = maxDrawdownPoint.DrawdownPercent;
            }

            // The last point holds the latest exit because the trades were sorted by exit time.
            results.FinalEquity = results.EquityCurve.Last().Equity;
        }

        /// <summary>
        /// This reads PortfolioMaxDrawdown, so it must run after CalculateDrawdownMetrics.
        /// </summary>
        private static void CalculateProfitMetrics(PortfolioResults results, 
            List<StrategyPortfolioData> strategies, List<Trade> allTrades)
        {
            // Combined net profit
            results.CombinedNetProfit = strategies.Sum(s => s.AdjustedNetProfit);

            // Portfolio return (simplified calculation)
            if (results.PortfolioMaxDrawdown > 0)
            {
                // Return is measured against max drawdown, not against starting equity. For
                // example, a profit of 1200 with a max drawdown of 800 gives 150.
                results.PortfolioReturn = (results.CombinedNetProfit / results.PortfolioMaxDrawdown) * 100;
            }
            else if (results.CombinedNetProfit > 0)
            {
                // If no drawdown, set a high but not infinite value
                results.PortfolioReturn = 999.99;
            }
            else
            {
                // No drawdown and no positive profit gives zero.
                results.PortfolioReturn = 0;
            }

            // Trade statistics
            results.TotalTrades = allTrades.Count;
            // A trade with exactly zero profit counts toward the total but is neither a win nor a
            // loss.
            results.WinningTrades = allTrades.Count(t => t.ProfitLoss > 0);
            results.LosingTrades = allTrades.Count(t => t.ProfitLoss < 0);

            if (results.TotalTrades > 0)
            {
                results.WinRate = (double)results.WinningTrades / results.TotalTrades * 100;
                // Net profit here is the sum of the strategies' adjusted figures, not of the
                // filtered trades. The average therefore divides that figure by the number of
                // surviving trades.
                results.AverageTradeProfit = results.CombinedNetProfit / results.TotalTrades;
            }

            // Win/Loss analysis
            var wins = allTrades.Where(t => t.ProfitLoss > 0).ToList();
            var losses = allTrades.Where(t => t.ProfitLoss < 0).ToList();

            if (wins.Any())
            {
                results.AverageWin = wins.Average(t => t.ProfitLoss!.Value);
            }

            if (losses.Any())
            {
                results.AverageLoss = losses.Average(t => t.ProfitLoss!.Value);
            }

            // Profit factor
            double totalWins = wins.Sum(t => t.ProfitLoss!.Value);
            // Example: wins of 300 and 200 and losses of -100 and -150 give 500 / 250 = 2.0. Wins
            // with no losses give infinity, and with neither, ProfitFactor is left untouched.
            double totalLosses = Math.Abs(losses.Sum(t => t.ProfitLoss!.Value));
            
            if (totalLosses > 0)
            {
                results.ProfitFactor = totalWins / totalLosses;
            }
            else if (totalWins > 0)
            {
                results.ProfitFactor = double.PositiveInfinity;
            }
        }

        /// <summary>
        /// This reads CombinedNetProfit, so it must run after CalculateProfitMetrics. Each
        /// strategy's max drawdown is scaled by its quantity, in the same way as its adjusted
        /// profit.
        /// </summary>
        private static void BuildStrategyBreakdown(PortfolioResults results, 
            List<StrategyPortfolioData> strategies)
        {
            results.StrategyBreakdown = new List<StrategyContribution>();

            foreach (var strategy in strategies)
            {
                var contribution = new StrategyContribution
                {
                    StrategyName = strategy.StrategyName,
                    SymbolTimeframe = $"{strategy.Symbol} ({strategy.Timeframe})",
                    Quantity = strategy.Quantity,
                    NetProfit = strategy.BacktestResult!.TotalProfit,
                    AdjustedNetProfit = strategy.AdjustedNetProfit,
                    TradeCount = strategy.BacktestResult.TotalTrades,
                    MaxDrawdown = strategy.BacktestResult.MaxDrawdown * strategy.Quantity,
                    WinRate = strategy.BacktestResult.WinRate
                };

                // Calculate contribution percentage
                if (results.CombinedNetProfit != 0)
                {
                    // The share keeps the sign of the division. A strategy earning +100 when the
                    // combined profit is -200 shows -50. When the combined profit is zero, the
                    // share is left unset.
                    contribution.ContributionPercent = 
                        (strategy.AdjustedNetProfit / results.CombinedNetProfit) * 100;
                }

                results.StrategyBreakdown.Add(contribution);
            }

            // Sort by contribution (highest first)
            results.StrategyBreakdown = results.StrategyBreakdown
                .OrderByDescending(c => c.AdjustedNetProfit)
                .ToList();
        }

        /// <summary>
        /// The first date is the earliest entry time, which can be earlier than the first curve
        /// point because curve points are dated by exit.
        /// </summary>
        private static void CalculateDateRange(PortfolioResults results, List<Trade> allTrades)
        {
            if (allTrades.Any())
            {
                results.FirstTradeDate = allTrades.Min(t => t.EntryTime);
                results.LastTradeDate = allTrades.Max(t => t.ExitTime);
            }
        }

        /// <summary>
        /// Validates if portfolio calculation can be performed
        /// </summary>
        public static (bool isValid, string message) ValidateStrategies(List<StrategyPortfolioData> strategies)
        {
            if (strategies == null || !strategies.Any())
            {
                return (false, "No strategies provided");
            }

            var backtestedStrategies = strategies.Where(s => s.HasBacktestData).ToList();
            if (!backtestedStrategies.Any())
            {
                return (false, "None of the selected strategies have backtest data. Please run backtests first.");
            }

            // The quantity check covers every input strategy, including ones without backtest
            // data. Because it runs after the backtest check, that earlier message takes priority.
            if (strategies.Any(s => s.Quantity <= 0))
            {
                return (false, "All quantities must be greater than zero");
            }

            return (true, string.Empty);
        }
    }
}
