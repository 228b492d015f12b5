/*
 * Computes statistics from a BacktestResult's spot trades after a run: an equity-curve regime
 * split, an ADX regime split, calendar breakdowns, risk ratios, price excursions and holding
 * periods, and long/short statistics. Each public static method stands alone. It takes the result,
 * sometimes with a bar list, and returns a new nested result object that keeps its default values
 * when there are no spot trades. Closed trades sorted by exit time feed
 * CalculateEquityCurveWithDates. The moving average and CalculateUnderwaterCurve reuse its points,
 * so those series line up point for point. Nothing is kept between calls.
 */
using BrivaNex.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivaNex.Backtest
{
    public class AdvancedAnalysisCalculator
    {
        /// <summary>
        /// Result of AnalyzeEquityCurveTrading. While trades are being classified, WinRateAboveMA
        /// and WinRateBelowMA hold raw win counts. They are turned into percentages afterwards.
        /// </summary>
        public class EquityCurveAnalysis
        {
            public List<(DateTime Time, double Equity, double SMA, double Drawdown)> EquityCurveData { get; set; } = new();
            public double EquityAboveMA { get; set; }
            public double EquityBelowMA { get; set; }
            public double ProfitWhenAboveMA { get; set; }
            public double ProfitWhenBelowMA { get; set; }
            public int TradesAboveMA { get; set; }
            public int TradesBelowMA { get; set; }
            public double WinRateAboveMA { get; set; }
            public double WinRateBelowMA { get; set; }
            public bool ShouldUseEquityFilter { get; set; }
            public int MovingAveragePeriod { get; set; }
        }

        /// <summary>
        /// Result of AnalyzeMarketConditions. As in EquityCurveAnalysis, the two win-rate fields
        /// count wins until the end, when they become percentages.
        /// </summary>
        public class MarketConditionAnalysis
        {
            public double ADXThreshold { get; set; } = 20;
            public double ProfitHighADX { get; set; }
            public double ProfitLowADX { get; set; }
            public int TradesHighADX { get; set; }
            public int TradesLowADX { get; set; }
            public double WinRateHighADX { get; set; }
            public double WinRateLowADX { get; set; }
            public bool ShouldUseADXFilter { get; set; }
        }

        /// <summary>
        /// Result of AnalyzeTimePatterns. Month keys have the form "yyyy-MM" and quarter keys
        /// "yyyy-Qn". If no trade has closed, BestDayOfWeek and WorstDayOfWeek keep the enum
        /// default, Sunday.
        /// </summary>
        public class TimeAnalysis
        {
            public Dictionary<string, double> MonthlyPL { get; set; } = new();
            public Dictionary<int, double> AnnualPL { get; set; } = new();
            public Dictionary<DayOfWeek, double> DayOfWeekPL { get; set; } = new();
            public Dictionary<int, double> HourlyPL { get; set; } = new();
            public Dictionary<string, (double PL, int Trades, double WinRate)> QuarterlyStats { get; set; } = new();
            public string BestMonth { get; set; }
            public string WorstMonth { get; set; }
            public DayOfWeek BestDayOfWeek { get; set; }
            public DayOfWeek WorstDayOfWeek { get; set; }
        }

        /// <summary>
        /// Result of CalculateRiskMetrics. The VaR and CVaR fields are positive magnitudes of
        /// single-trade profit or loss, not percentages of equity.
        /// </summary>
        public class RiskMetrics
        {
            public double VaR95 { get; set; }
            public double VaR99 { get; set; }
            public double ConditionalVaR95 { get; set; }
            public double ConditionalVaR99 { get; set; }
            public double SharpeRatio { get; set; }
            public double SortinoRatio { get; set; }
            public double CalmarRatio { get; set; }
            public double UlcerIndex { get; set; }
            public List<(DateTime Time, double Drawdown)> UnderwaterCurve { get; set; } = new();
        }

        /// <summary>
        /// Result of AnalyzeTrades. MAE and MFE are the largest excursions across trades, and the
        /// Average fields are their means. Both are in quote-currency amounts (price difference
        /// times quantity).
        /// </summary>
        public class TradeAnalysis
        {
            public double MAE { get; set; }
            public double MFE { get; set; }
            public double AverageMAE { get; set; }
            public double AverageMFE { get; set; }
            public double EfficiencyRatio { get; set; }
            public Dictionary<string, int> HoldingPeriodDistribution { get; set; } = new();
            public List<Trade> TopWinners { get; set; } = new();
            public List<Trade> TopLosers { get; set; } = new();
        }

        public class PositionTypeAnalysis
        {
            public string BestPerformingType { get; set; }
            public double LongShortRatio { get; set; }
            public PositionStats LongStats { get; set; } = new();
            public PositionStats ShortStats { get; set; } = new();
            public PositionStats CombinedStats { get; set; } = new();

            /// <summary>
            /// AverageLoss and LargestLoss keep the negative sign of the losing trades. GrossLoss
            /// is stored as a positive magnitude.
            /// </summary>
            public class PositionStats
            {
                public int TotalTrades { get; set; }
                public int WinningTrades { get; set; }
                public int LosingTrades { get; set; }
                public double TotalProfit { get; set; }
                public double GrossProfit { get; set; }
                public double GrossLoss { get; set; }
                public double WinRate { get; set; }
                public double ProfitFactor { get; set; }
                public double AverageWin { get; set; }
                public double AverageLoss { get; set; }
                public double LargestWin { get; set; }
                public double LargestLoss { get; set; }
                public double Expectancy { get; set; }
                public double SQN { get; set; }
                public double OpenPositionPL { get; set; }
                public int OpenPositions { get; set; }
            }
        }

        /// <summary>
        /// Rebuilds the equity curve from closed trades and smooths it with a trailing moving
        /// average of maPeriod points. Each later trade is then labelled by whether equity was
        /// above its average when the trade was entered. Example: six trades above with four wins
        /// and 120 profit give 66.7% and an average of 20. Four trades below with one win and -20
        /// give 25% and -5. The filter flag becomes true.
        /// </summary>
        public static EquityCurveAnalysis AnalyzeEquityCurveTrading(BacktestResult result, int maPeriod = 20)
        {
            var analysis = new EquityCurveAnalysis { MovingAveragePeriod = maPeriod };
            
            if (result.SpotTrades.Count == 0) return analysis;

            // Calculate equity curve
            var sortedTrades = result.SpotTrades.Where(t => t.ExitTime.HasValue).OrderBy(t => t.ExitTime).ToList();
            // The equity curve, its moving average and CalculateUnderwaterCurve's output each have
            // one point for the start plus one per closed trade. The three-way Zip below therefore
            // pairs matching times without dropping points.
            var equityCurveWithTime = CalculateEquityCurveWithDates(result, sortedTrades);
            
            // Calculate moving average
            var ma = CalculateMovingAverage(equityCurveWithTime, maPeriod);
            
            // Create combined series with equity, MA and drawdown (equity below its running peak)
            analysis.EquityCurveData = equityCurveWithTime.Zip(ma, CalculateUnderwaterCurve(result))
                .Select(p => (p.First.Time, p.First.Equity, p.Second, p.Third.Drawdown)).ToList();
            
            // Analyze trades based on equity curve position
            foreach (var trade in sortedTrades.Skip(maPeriod))
            {
                // Trades come from Skip(maPeriod), so the first maPeriod closed trades (by exit
                // order) are never classified while the average is still warming up.
                if (!trade.ExitTime.HasValue) continue;
                
                // Curve points sit at the exit times of earlier trades. Taking the last one at or
                // before the entry time uses only equity that was known when the trade opened.
                var curvePoint = analysis.EquityCurveData.LastOrDefault(e => e.Time <= trade.EntryTime);
                // If a trade was entered before the curve's first point, LastOrDefault returns the
                // default tuple. Its default Time marks the trade as unclassifiable.
                if (curvePoint.Time == default) continue;
                
                // Equity exactly equal to the average counts as below.
                bool aboveMA = curvePoint.Equity > curvePoint.SMA;
                double profitLoss = trade.ProfitLoss ?? 0;
                bool isWin = profitLoss > 0;
                
                if (aboveMA)
                {
                    analysis.TradesAboveMA++;
                    analysis.ProfitWhenAboveMA += profitLoss;
                    if (isWin) analysis.WinRateAboveMA++;
                }
                else
                {
                    analysis.TradesBelowMA++;
                    analysis.ProfitWhenBelowMA += profitLoss;
                    if (isWin) analysis.WinRateBelowMA++;
                }
            }
            
            // Calculate win rates
            analysis.WinRateAboveMA = analysis.TradesAboveMA > 0 ? (analysis.WinRateAboveMA / analysis.TradesAboveMA) * 100 : 0;
            analysis.WinRateBelowMA = analysis.TradesBelowMA > 0 ? (analysis.WinRateBelowMA / analysis.TradesBelowMA) * 100 : 0;
            
            // Determine if filter should be used
            double avgProfitAbove = analysis.TradesAboveMA > 0 ? analysis.ProfitWhenAboveMA / analysis.TradesAboveMA : 0;
            double avgProfitBelow = analysis.TradesBelowMA > 0 ? analysis.ProfitWhenBelowMA / analysis.TradesBelowMA : 0;
            
            // Both conditions must hold strictly. A tie in average profit or in win rate leaves
            // the flag false.
            analysis.ShouldUseEquityFilter = avgProfitAbove > avgProfitBelow && analysis.WinRateAboveMA > analysis.WinRateBelowMA;
            
            return analysis;
        }

        /// <summary>
        /// Splits closed trades by the indicator value from CalculateADX (14-bar window) at or
        /// before each exit time. Trades above adxThreshold go in one group and the rest in the
        /// other. The same strict comparison of average profit and win rate as the equity filter
        /// sets ShouldUseADXFilter.
        /// </summary>
        public static MarketConditionAnalysis AnalyzeMarketConditions(BacktestResult result, List<MarketData> marketData, double adxThreshold = 20)
        {
            var analysis = new MarketConditionAnalysis { ADXThreshold = adxThreshold };
            
            if (result.SpotTrades.Count == 0 || marketData.Count == 0) return analysis;

            // Calculate ADX for each point in time
            var adxData = CalculateADX(marketData, 14);
            
            // Analyze trades based on ADX at exit
            foreach (var trade in result.SpotTrades.Where(t => t.ExitTime.HasValue))
            {
                // A trade that closed before the first bar is skipped. Both LastOrDefault lookups
                // return the last matching element in list order, which is the latest bar only if
                // marketData is in chronological order.
                var marketPoint = marketData.LastOrDefault(m => m.DateTime <= trade.ExitTime.Value);
                if (marketPoint == null) continue;
                
                // CalculateADX has no value for the first 14 bars. A trade closing in that span
                // gets the default tuple, whose Value of 0 puts it in the low-ADX group.
                var adx = adxData.LastOrDefault(a => a.Time <= trade.ExitTime.Value);
                double profitLoss = trade.ProfitLoss ?? 0;
                bool isWin = profitLoss > 0;
                
                // A value exactly equal to the threshold is counted as low ADX.
                if (adx.Value > adxThreshold)
                {
                    analysis.TradesHighADX++;
                    analysis.ProfitHighADX += profitLoss;
                    if (isWin) analysis.WinRateHighADX++;
                }
                else
                {
                    analysis.TradesLowADX++;
                    analysis.ProfitLowADX += profitLoss;
                    if (isWin) analysis.WinRateLowADX++;
                }
            }
            
            // Calculate win rates and determine filter usage
            analysis.WinRateHighADX = analysis.TradesHighADX > 0 ? (analysis.WinRateHighADX / analysis.TradesHighADX) * 100 : 0;
            analysis.WinRateLowADX = analysis.TradesLowADX > 0 ? (analysis.WinRateLowADX / analysis.TradesLowADX) * 100 : 0;
            
            double avgProfitHigh = analysis.TradesHighADX > 0 ? analysis.ProfitHighADX / analysis.TradesHighADX : 0;
            double avgProfitLow = analysis.TradesLowADX > 0 ? analysis.ProfitLowADX / analysis.TradesLowADX : 0;
            
            analysis.ShouldUseADXFilter = avgProfitHigh > avgProfitLow && analysis.WinRateHighADX > analysis.WinRateLowADX;
            
            return analysis;
        }

        /// <summary>
        /// Buckets the P/L of closed trades by calendar month, year, weekday and hour of the exit
        /// time, and sums each bucket. It then builds per-quarter P/L, trade count and win rate for
        /// every year that has trades, and picks the best and worst month and weekday by summed
        /// P/L.
        /// </summary>
        public static TimeAnalysis AnalyzeTimePatterns(BacktestResult result)
        {
            var analysis = new TimeAnalysis();
            
            if (result.SpotTrades.Count == 0) return analysis;

            // Group by various time periods
            var monthlyGroups = new Dictionary<string, List<double>>();
            var annualGroups = new Dictionary<int, List<double>>();
            var dayOfWeekGroups = new Dictionary<DayOfWeek, List<double>>();
            var hourlyGroups = new Dictionary<int, List<double>>();
            
            foreach (var trade in result.SpotTrades.Where(t => t.ExitTime.HasValue))
            {
                var exitTime = trade.ExitTime.Value;
                var profitLoss = trade.ProfitLoss ?? 0;
                
                // Monthly grouping
                string monthKey = exitTime.ToString("yyyy-MM");
                // Each grouping creates its list on first sight of a key. Only periods with at
                // least one closed trade appear in the results.
                if (!monthlyGroups.ContainsKey(monthKey)) monthlyGroups[monthKey] = new List<double>();
                monthlyGroups[monthKey].Add(profitLoss);
                
                // Annual grouping
                if (!annualGroups.ContainsKey(exitTime.Year)) annualGroups[exitTime.Year] = new List<double>();
                annualGroups[exitTime.Year].Add(profitLoss);
                
                // Day of week grouping
                if (!dayOfWeekGroups.ContainsKey(exitTime.DayOfWeek)) dayOfWeekGroups[exitTime.DayOfWeek] = new List<double>();
                dayOfWeekGroups[exitTime.DayOfWeek].Add(profitLoss);
                
                // Hourly grouping
                if (!hourlyGroups.ContainsKey(exitTime.Hour)) hourlyGroups[exitTime.Hour] = new List<double>();
                hourlyGroups[exitTime.Hour].Add(profitLoss);
            }
            
            // Calculate P&L for each period
            analysis.MonthlyPL = monthlyGroups.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Sum());
            analysis.AnnualPL = annualGroups.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Sum());
            analysis.DayOfWeekPL = dayOfWeekGroups.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Sum());
            analysis.HourlyPL = hourlyGroups.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Sum());
            
            // Calculate quarterly statistics
            foreach (var year in annualGroups.Keys)
            {
                // Trades are scanned again for each of the four quarters of every year present. A
                // quarter with no trades gets no entry, so QuarterlyStats can have gaps.
                for (int quarter = 1; quarter <= 4; quarter++)
                {
                    var quarterTrades = result.SpotTrades.Where(t => 
                        t.ExitTime.HasValue && 
                        t.ExitTime.Value.Year == year && 
                        GetQuarter(t.ExitTime.Value) == quarter
                    ).ToList();
                    
                    if (quarterTrades.Any())
                    {
                        var quarterKey = $"{year}-Q{quarter}";
                        var pl = quarterTrades.Sum(t => t.ProfitLoss ?? 0);
                        var trades = quarterTrades.Count;
                        // Multiplying by 100.0 forces floating-point division. For example, 3
                        // winners out of 8 trades gives 37.5.
                        var winRate = quarterTrades.Count(t => (t.ProfitLoss ?? 0) > 0) * 100.0 / trades;
                        
                        analysis.QuarterlyStats[quarterKey] = (pl, trades, winRate);
                    }
                }
            }
            
            // Find best and worst periods
            if (analysis.MonthlyPL.Any())
            {
                analysis.BestMonth = analysis.MonthlyPL.OrderByDescending(kvp => kvp.Value).First().Key;
                analysis.WorstMonth = analysis.MonthlyPL.OrderBy(kvp => kvp.Value).First().Key;
            }
            
            if (analysis.DayOfWeekPL.Any())
            {
                analysis.BestDayOfWeek = analysis.DayOfWeekPL.OrderByDescending(kvp => kvp.Value).First().Key;
                analysis.WorstDayOfWeek = analysis.DayOfWeekPL.OrderBy(kvp => kvp.Value).First().Key;
            }
            
            return analysis;
        }

        /// <summary>
        /// Works on per-trade ProfitLoss values sorted from worst to best, so quantiles and tail
        /// averages are read off the front of the list. Ratios use trade-level P/L with no
        /// annualisation or risk-free rate.
        /// </summary>
        public static RiskMetrics CalculateRiskMetrics(BacktestResult result)
        {
            var metrics = new RiskMetrics();
            
            if (result.SpotTrades.Count == 0) return metrics;

            var returns = result.SpotTrades
                .Where(t => t.ProfitLoss.HasValue)
                .Select(t => t.ProfitLoss.Value)
                .OrderBy(r => r)
                .ToList();

            // Spot trades can exist while none has a ProfitLoss yet. The early return avoids
            // Average on an empty list.
            if (returns.Count == 0) return metrics;

            // VaR calculations
            int var95Index = (int)(returns.Count * 0.05);
            // The quantile index is floored. With 40 returns, var95Index is 2 and var99Index is 0.
            // VaR95 is then the magnitude of the third-worst trade and VaR99 that of the worst.
            int var99Index = (int)(returns.Count * 0.01);
            
            metrics.VaR95 = returns.Count > var95Index ? Math.Abs(returns[var95Index]) : 0;
            metrics.VaR99 = returns.Count > var99Index ? Math.Abs(returns[var99Index]) : 0;
            
            // Conditional VaR (Expected Shortfall)
            var worstReturns95 = returns.Take(var95Index + 1);
            // The tail averages take index+1 items. With 40 returns, CVaR95 averages the 3 worst
            // trades and CVaR99 uses only the worst.
            var worstReturns99 = returns.Take(var99Index + 1);
            
            metrics.ConditionalVaR95 = worstReturns95.Any() ? Math.Abs(worstReturns95.Average()) : 0;
            metrics.ConditionalVaR99 = worstReturns99.Any() ? Math.Abs(worstReturns99.Average()) : 0;
            
            // Sharpe Ratio (simplified)
            double avgReturn = returns.Average();
            // This is the population standard deviation (divides by N), unlike CalculateSQN, which
            // divides by N-1.
            double stdDev = Math.Sqrt(returns.Average(r => Math.Pow(r - avgReturn, 2)));
            metrics.SharpeRatio = stdDev > 0 ? avgReturn / stdDev : 0;
            
            // Sortino Ratio (uses downside deviation)
            var downsideReturns = returns.Where(r => r < 0).ToList();
            // Downside deviation is the root mean square of only the losing trades, averaged over
            // the count of losers rather than all trades. Example: losses -3 and -4 give
            // sqrt((9+16)/2) ≈ 3.54.
            double downsideDeviation = downsideReturns.Any() ? 
                Math.Sqrt(downsideReturns.Average(r => Math.Pow(r, 2))) : 0;
            metrics.SortinoRatio = downsideDeviation > 0 ? avgReturn / downsideDeviation : 0;
            
            // Calmar Ratio
            double maxDrawdown = result.MaxDrawdownPercent;
            // ProfitRatio is scaled by 100 before dividing by MaxDrawdownPercent. With no recorded
            // drawdown the ratio is 0 instead of infinite.
            metrics.CalmarRatio = maxDrawdown > 0 ? (result.ProfitRatio * 100) / maxDrawdown : 0;
            
            // Calculate underwater curve and Ulcer Index
            metrics.UnderwaterCurve = CalculateUnderwaterCurve(result);
            // The underwater curve holds absolute drawdown amounts, so the Ulcer Index here is in
            // quote currency.
            metrics.UlcerIndex = CalculateUlcerIndex(metrics.UnderwaterCurve);
            
            return metrics;
        }

        /// <summary>
        /// Measures, for each closed trade with bars inside its open interval, the worst and best
        /// unrealised P/L from bar lows and highs. It also counts holding-period buckets and lists
        /// the five best and five worst trades. When marketData is null, every MAE/MFE figure and
        /// EfficiencyRatio stay 0.
        /// </summary>
        public static TradeAnalysis AnalyzeTrades(BacktestResult result, List<MarketData> marketData = null)
        {
            var analysis = new TradeAnalysis();
            
            if (result.SpotTrades.Count == 0) return analysis;

            // MAE/MFE analysis
            var maeList = new List<double>();
            var mfeList = new List<double>();
            
            // The null check sits inside the filter, so with no market data the loop runs zero
            // times and marketData is never dereferenced.
            foreach (var trade in result.SpotTrades.Where(t => t.ExitTime.HasValue && marketData != null))
            {
                // Bars are matched by time, inclusive at both ends. A trade whose interval holds
                // no bar adds nothing to the MAE or MFE lists.
                var tradeMarketData = marketData.Where(m => m.DateTime >= trade.EntryTime && 
                                                           m.DateTime <= trade.ExitTime.Value).ToList();
                
                if (tradeMarketData.Any())
                {
                    // Both extremes start at 0, so an excursion only counts if it goes past the
                    // entry price. A trade that never moved against the position records an MAE of
                    // 0.
                    double worstPoint = 0;
                    double bestPoint = 0;
                    
                    foreach (var bar in tradeMarketData)
                    {
                        // For a long, the adverse move is to the bar low. For a short, it is to
                        // the bar high. Example: a long entered at 100 with quantity 2 and a bar
                        // low of 97 gives -6, recorded as MAE 6.
                        double barMae = trade.PositionType == PositionType.Long 
                            ? (bar.Low - trade.EntryPrice) * trade.Quantity
                            : (trade.EntryPrice - bar.High) * trade.Quantity;
                            
                        // The favourable side mirrors this. The same long with a bar high of 105
                        // gives an MFE of 10.
                        double barMfe = trade.PositionType == PositionType.Long
                            ? (bar.High - trade.EntryPrice) * trade.Quantity
                            : (trade.EntryPrice - bar.Low) * trade.Quantity;
                        
                        worstPoint = Math.Min(worstPoint, barMae);
                        bestPoint = Math.Max(bestPoint, barMfe);
                    }
                    
                    maeList.Add(Math.Abs(worstPoint));
                    mfeList.Add(bestPoint);
                }
            }
            
            analysis.MAE = maeList.Any() ? maeList.Max() : 0;
            analysis.MFE = mfeList.Any() ? mfeList.Max() : 0;
            analysis.AverageMAE = maeList.Any() ? maeList.Average() : 0;
            analysis.AverageMFE = mfeList.Any() ? mfeList.Average() : 0;
            
            // Holding period analysis
            foreach (var trade in result.SpotTrades.Where(t => t.HoldingPeriod.HasValue))
            {
                var holdingPeriod = trade.HoldingPeriod.Value;
                string bucket = GetHoldingPeriodBucket(holdingPeriod);
                
                // GetValueOrDefault starts a new bucket at 0, so each bucket counts the trades
                // that fell into it.
                analysis.HoldingPeriodDistribution[bucket] = analysis.HoldingPeriodDistribution.GetValueOrDefault(bucket, 0) + 1;
            }
            
            // Top winners and losers
            analysis.TopWinners = result.SpotTrades
                .Where(t => t.ProfitLoss.HasValue)
                .OrderByDescending(t => t.ProfitLoss.Value)
                .Take(5)
                .ToList();
                
            // With fewer than ten priced trades, the same trade can appear in both TopWinners and
            // TopLosers.
            analysis.TopLosers = result.SpotTrades
                .Where(t => t.ProfitLoss.HasValue)
                .OrderBy(t => t.ProfitLoss.Value)
                .Take(5)
                .ToList();
            
            // Efficiency ratio (how much of the favorable excursion is kept by closing time)
            double totalProfitLoss = result.SpotTrades.Sum(t => t.ProfitLoss ?? 0);
            // The numerator sums P/L over all spot trades, but the denominator sums MFE only over
            // trades that had bars. Example: total P/L 40 against total MFE 100 gives 0.4.
            double totalMFE = mfeList.Sum();
            analysis.EfficiencyRatio = totalMFE > 0 ? totalProfitLoss / totalMFE : 0;
            
            return analysis;
        }

        /// <summary>
        /// Starts at FirstCandleTime with StartingQuoteBudget and adds one point per closed trade,
        /// carrying running equity. For n closed trades the list has n+1 points, which other
        /// helpers rely on to stay aligned.
        /// </summary>
        private static List<(DateTime Time, double Equity)> CalculateEquityCurveWithDates(BacktestResult result, List<Trade> sortedTrades)
        {
            var equityCurve = new List<(DateTime, double)>();
            double currentEquity = result.StartingQuoteBudget;
            
            equityCurve.Add((result.FirstCandleTime, currentEquity));
            
            foreach (var trade in sortedTrades)
            {
                if (!trade.ExitTime.HasValue) continue;
                // A closed trade with no ProfitLoss still adds a point but leaves equity
                // unchanged, keeping the point count tied to the trade count.
                currentEquity += trade.ProfitLoss ?? 0;
                equityCurve.Add((trade.ExitTime.Value, currentEquity));
            }
            
            return equityCurve;
        }

        /// <summary>
        /// Trailing simple moving average over at most period points. The window grows from one
        /// point until period points exist. With period 3, index 0 averages point 0, index 1
        /// averages points 0–1, and index 3 averages points 1–3. Output length equals input length.
        /// </summary>
        private static List<double> CalculateMovingAverage(List<(DateTime Time, double Equity)> data, int period)
        {
            var ma = new List<double>();
            
            for (int i = 0; i < data.Count; i++)
            {
                int start = Math.Max(0, i - period + 1);
                // Each average re-reads its window, so the cost is about data.Count times period.
                double avg = data.Skip(start).Take(i - start + 1).Average(x => x.Equity);
                ma.Add(avg);
            }
            
            return ma;
        }

        /// <summary>
        /// Produces one value per bar from index period onward, stamped with that bar's time. Bars
        /// before that have no value. That gap is why AnalyzeMarketConditions can receive a default
        /// tuple.
        /// </summary>
        private static List<(DateTime Time, double Value)> CalculateADX(List<MarketData> data, int period)
        {
            var adxList = new List<(DateTime, double)>();
            
            for (int i = period; i < data.Count; i++)
            {
                double adx = CalculateADXAtIndex(data, i, period);
                adxList.Add((data[i].DateTime, adx));
            }
            
            return adxList;
        }

        /// <summary>
        /// Sums directional movement and true range over the period bars ending at index, each
        /// compared with the bar before it. These become +DI and -DI, and the result is their
        /// normalised spread, with no extra smoothing.
        /// </summary>
        private static double CalculateADXAtIndex(List<MarketData> data, int index, int period)
        {
            // Simplified ADX calculation
            double sumTrueRange = 0;
            double sumPlusDM = 0;
            double sumMinusDM = 0;
            
            // The lower bound of 1 keeps data[i - 1] inside the list.
            for (int i = Math.Max(1, index - period + 1); i <= index; i++)
            {
                double high = data[i].High;
                double low = data[i].Low;
                double prevHigh = data[i - 1].High;
                double prevLow = data[i - 1].Low;
                double prevClose = data[i - 1].Close;
                
                // Only the larger of the up-move and down-move counts, and only if it is positive.
                // An inside bar adds to neither sum, and when the two moves are equal both are 0.
                double plusDM = high - prevHigh > prevLow - low ? Math.Max(high - prevHigh, 0) : 0;
                double minusDM = prevLow - low > high - prevHigh ? Math.Max(prevLow - low, 0) : 0;
                // True range also covers a gap from the previous close. Example: previous close
                // 10, high 13, low 12 gives max(1, 3, 2) = 3.
                double trueRange = Math.Max(high - low, Math.Max(Math.Abs(high - prevClose), Math.Abs(low - prevClose)));
                
                sumPlusDM += plusDM;
                sumMinusDM += minusDM;
                sumTrueRange += trueRange;
            }
            
            // Flat bars with zero total range return 0 before the DI ratios would divide by zero.
            if (sumTrueRange == 0) return 0;
            
            double plusDI = (sumPlusDM / sumTrueRange) * 100;
            double minusDI = (sumMinusDM / sumTrueRange) * 100;
            
            // Example: +DI 30 and -DI 10 give |30 - 10| / 40 × 100 = 50.
            return Math.Abs(plusDI - minusDI) / (plusDI + minusDI) * 100;
        }

        /// <summary>
        /// Rebuilds the equity curve from closed trades in exit order and records, at each point,
        /// how far equity sits below its running peak. The result is a positive amount, 0 at new
        /// highs.
        /// </summary>
        private static List<(DateTime Time, double Drawdown)> CalculateUnderwaterCurve(BacktestResult result)
        {
            var underwater = new List<(DateTime, double)>();
            var equityCurve = CalculateEquityCurveWithDates(result, result.SpotTrades
                .Where(t => t.ExitTime.HasValue)
                .OrderBy(t => t.ExitTime)
                .ToList());
                
            // The peak starts at the starting budget. A first trade that loses therefore shows a
            // drawdown from that budget.
            double peak = result.StartingQuoteBudget;
            
            foreach (var point in equityCurve)
            {
                // Example: equity 1000, 1100, 1050 gives drawdowns 0, 0, 50, because the peak
                // rises to 1100 before the drop.
                if (point.Equity > peak) peak = point.Equity;
                double drawdown = peak - point.Equity;
                underwater.Add((point.Time, drawdown));
            }
            
            return underwater;
        }

        /// <summary>
        /// Root mean square of the drawdown amounts. Example: drawdowns 0, 3 and 4 give sqrt(25/3)
        /// ≈ 2.89. An empty curve returns 0.
        /// </summary>
        private static double CalculateUlcerIndex(List<(DateTime Time, double Drawdown)> underwaterCurve)
        {
            if (!underwaterCurve.Any()) return 0;
            
            // Ulcer Index = sqrt(average of squared drawdowns)
            double sumSquaredDrawdowns = underwaterCurve.Sum(point => Math.Pow(point.Drawdown, 2));
            return Math.Sqrt(sumSquaredDrawdowns / underwaterCurve.Count);
        }

        private static int GetQuarter(DateTime date)
        {
            // Integer division maps months 1–3 to 1, 4–6 to 2, and so on. For example, May gives
            // (5-1)/3+1 = 2.
            return (date.Month - 1) / 3 + 1;
        }

        /// <summary>
        /// Checks run from shortest to longest, so each bucket's lower bound is the previous check.
        /// Example: 90 minutes gives "1-24 hours" and 10 days gives "1-4 weeks".
        /// </summary>
        private static string GetHoldingPeriodBucket(TimeSpan period)
        {
            if (period.TotalMinutes < 60) return "< 1 hour";
            if (period.TotalHours < 24) return "1-24 hours";
            if (period.TotalDays < 7) return "1-7 days";
            if (period.TotalDays < 30) return "1-4 weeks";
            return "> 1 month";
        }

        /// <summary>
        /// Computes stats separately for closed long trades, closed short trades and all closed
        /// trades, and counts open positions by type. It divides the result's UnrealizedProfitLoss
        /// among the types and sets LongShortRatio as closed longs over closed shorts. That ratio
        /// is positive infinity when only longs closed and 0 when neither did.
        /// </summary>
        public static PositionTypeAnalysis AnalyzePositionTypes(BacktestResult result)
        {
            var analysis = new PositionTypeAnalysis();
            
            if (!result.SpotTrades.Any())
            {
                return analysis;
            }
            
            // A trade counts as completed only with both an exit time and a ProfitLoss. A closed
            // trade missing its P/L is left out of every stats block.
            var completedTrades = result.SpotTrades.Where(t => t.ExitTime.HasValue && t.ProfitLoss.HasValue).ToList();
            // Open trades are found by IsOpen, separately from the completed filter.
            var openTrades = result.SpotTrades.Where(t => t.IsOpen).ToList();
            
            // Separate trades by position type
            var longTrades = completedTrades.Where(t => t.PositionType == PositionType.Long).ToList();
            var shortTrades = completedTrades.Where(t => t.PositionType == PositionType.Short).ToList();
            var openLongTrades = openTrades.Where(t => t.PositionType == PositionType.Long).ToList();
            var openShortTrades = openTrades.Where(t => t.PositionType == PositionType.Short).ToList();
            
            // Calculate stats for Long positions
            analysis.LongStats = CalculatePositionStats(longTrades);
            
            // Calculate stats for Short positions
            analysis.ShortStats = CalculatePositionStats(shortTrades);
            
            // Calculate combined stats
            analysis.CombinedStats = CalculatePositionStats(completedTrades);
            
            // Update open position counts
            analysis.LongStats.OpenPositions = openLongTrades.Count;
            analysis.ShortStats.OpenPositions = openShortTrades.Count;
            analysis.CombinedStats.OpenPositions = openTrades.Count;
            
            // Calculate open position P&L - split unrealized P&L when both types are open
            var unrealizedPL = result.UnrealizedProfitLoss;
            
            // Unrealised P/L is split by the count of open positions, not by their size. Example:
            // 3 longs, 1 short and 200 unrealised give 150 to long and 50 to short.
            if (openTrades.Count > 0) // If there are any open positions
            {
                if (openLongTrades.Count > 0 && openShortTrades.Count == 0)
                {
                    // Only long positions open
                    analysis.LongStats.OpenPositionPL = unrealizedPL;
                    analysis.ShortStats.OpenPositionPL = 0;
                }
                else if (openShortTrades.Count > 0 && openLongTrades.Count == 0)
                {
                    // Only short positions open
                    analysis.LongStats.OpenPositionPL = 0;
                    analysis.ShortStats.OpenPositionPL = unrealizedPL;
                }
                else if (openLongTrades.Count > 0 && openShortTrades.Count > 0)
                {
                    // Mixed positions open - split proportionally
                    double longRatio = (double)openLongTrades.Count / openTrades.Count;
                    analysis.LongStats.OpenPositionPL = unrealizedPL * longRatio;
                    analysis.ShortStats.OpenPositionPL = unrealizedPL * (1.0 - longRatio);
                }
                
                // Combined always gets the full unrealized P&L
                analysis.CombinedStats.OpenPositionPL = unrealizedPL;
            }
            else
            {
                // No open positions - no unrealized P&L
                analysis.LongStats.OpenPositionPL = 0;
                analysis.ShortStats.OpenPositionPL = 0;
                analysis.CombinedStats.OpenPositionPL = 0;
            }
            
            // Calculate Long/Short ratio
            analysis.LongShortRatio = shortTrades.Count > 0 ? 
                (double)longTrades.Count / shortTrades.Count : 
                longTrades.Count > 0 ? double.PositiveInfinity : 0;
            
            // Determine best performing type
            if (analysis.LongStats.TotalProfit > analysis.ShortStats.TotalProfit)
            {
                // Only realised TotalProfit is compared. Open-position P/L does not affect this
                // label, and exact equality yields "Equal".
                analysis.BestPerformingType = "Long";
            }
            else if (analysis.ShortStats.TotalProfit > analysis.LongStats.TotalProfit)
            {
                analysis.BestPerformingType = "Short";
            }
            else
            {
                analysis.BestPerformingType = "Equal";
            }
            
            return analysis;
        }
        
        /// <summary>
        /// Builds one PositionStats from closed trades. An empty list returns all zeros.
        /// OpenPositions and OpenPositionPL are left for the caller to set.
        /// </summary>
        private static PositionTypeAnalysis.PositionStats CalculatePositionStats(List<Trade> trades)
        {
            var stats = new PositionTypeAnalysis.PositionStats();
            
            if (!trades.Any())
            {
                return stats;
            }
            
            stats.TotalTrades = trades.Count;
            // Trades with P/L exactly 0 count in TotalTrades but in neither the winning nor the
            // losing list. WinningTrades plus LosingTrades can therefore be less than TotalTrades.
            var winningTrades = trades.Where(t => t.ProfitLoss > 0).ToList();
            var losingTrades = trades.Where(t => t.ProfitLoss < 0).ToList();
            
            stats.WinningTrades = winningTrades.Count;
            stats.LosingTrades = losingTrades.Count;
            stats.WinRate = trades.Count > 0 ? (double)winningTrades.Count / trades.Count * 100 : 0;
            
            stats.GrossProfit = winningTrades.Sum(t => t.ProfitLoss ?? 0);
            // Losses are summed as negatives, then made positive so ProfitFactor divides two
            // magnitudes.
            stats.GrossLoss = Math.Abs(losingTrades.Sum(t => t.ProfitLoss ?? 0));
            stats.TotalProfit = trades.Sum(t => t.ProfitLoss ?? 0);
            
            // With no losing trades, ProfitFactor is reported as 0 rather than infinity.
            stats.ProfitFactor = stats.GrossLoss > 0 ? stats.GrossProfit / stats.GrossLoss : 0;
            
            stats.AverageWin = winningTrades.Count > 0 ? winningTrades.Average(t => t.ProfitLoss ?? 0) : 0;
            stats.AverageLoss = losingTrades.Count > 0 ? losingTrades.Average(t => t.ProfitLoss ?? 0) : 0;
            
            stats.LargestWin = winningTrades.Count > 0 ? winningTrades.Max(t => t.ProfitLoss ?? 0) : 0;
            // Min over losers picks the most negative P/L, so LargestLoss is a negative number.
            stats.LargestLoss = losingTrades.Count > 0 ? losingTrades.Min(t => t.ProfitLoss ?? 0) : 0;
            
            // Expectancy is the plain mean P/L per trade, including breakeven trades.
            stats.Expectancy = trades.Count > 0 ? trades.Average(t => t.ProfitLoss ?? 0) : 0;
            
            // SQN (System Quality Number) = sqrt(N) * Expectancy / StdDev
            stats.SQN = CalculateSQN(trades);

            return stats;
        }

        /// <summary>
        /// Mean P/L divided by the sample standard deviation (N-1), scaled by the square root of
        /// the trade count. Example: profits 10, -5 and 25 have mean 10 and squared deviations
        /// summing to 450, so sd = sqrt(450/2) = 15 and SQN = 10/15 × sqrt(3) ≈ 1.15.
        /// </summary>
        private static double CalculateSQN(List<Trade> trades)
        {
            if (trades.Count < 2) return 0;

            var profits = trades.Where(t => t.ProfitLoss.HasValue).Select(t => t.ProfitLoss.Value).ToList();
            // Trades without a ProfitLoss are dropped here, so the count is checked again.
            if (profits.Count < 2) return 0;

            double average = profits.Average();
            double standardDeviation = Math.Sqrt(profits.Sum(x => Math.Pow(x - average, 2)) / (profits.Count - 1));

            // Identical P/L on every trade gives zero spread, and 0 is returned instead of
            // dividing by it.
            if (standardDeviation == 0) return 0;

            // SQN = (Average Profit / Standard Deviation) * sqrt(Number of Trades)
            return (average / standardDeviation) * Math.Sqrt(profits.Count);
        }
    }
}
