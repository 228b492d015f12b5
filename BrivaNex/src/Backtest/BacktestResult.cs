using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Models;

namespace BrivaNex.Backtest
{
    public class BacktestResult
    {
        /// <summary>
        /// Set from outside rather than derived from SpotTrades, while ProfitRatio divides it by a
        /// drawdown derived from SpotTrades; both need to describe the same run.
        /// </summary>
        public double TotalProfitInQuote { get; set; } // Total Profit in Quote Currency
        
        // Calculated property for Profit Ratio (return on max drawdown in percent)
        public double ProfitRatio 
        {
            // Example: TotalProfitInQuote 50 and MaxDrawdown 20 give 250. With no drawdown this
            // returns 0 rather than infinity.
            get { return CalculateReturnOnMaxDrawdown(); }
        } 
        
        /// <summary>
        /// Stored as a fraction; BuyHoldReturn multiplies it by 100, so 0.15 shows as 15.
        /// </summary>
        public double BuyAndHoldProfitRatio { get; set; } // Compare to buy & hold for efficiency

        // Add CandleRange information
        public DateTime FirstCandleTime { get; set; }
        public DateTime LastCandleTime { get; set; }

        // These properties are needed by the UI components
        public List<Trade> SpotTrades { get; set; } = new List<Trade>();
        /// <summary>
        /// Base of the equity curve, so drawdown amounts and percentages depend on it.
        /// </summary>
        public double StartingQuoteBudget { get; set; } = 100; // Starting budget for calculations
        public double FinalQuoteBudget { get; set; } = 100; // Final budget at end of trading
        public double FinalBaseBudget { get; set; } = 0; // Final base currency amount at end of trading
        public Dictionary<string, object> Parameters { get; set; } = new Dictionary<string, object>();
        
        // Calculated properties based on SpotTrades
        public int TotalTrades => SpotTrades.Count;
        public int LongTrades => SpotTrades.Count(t => t.PositionType == PositionType.Long);
        public int ShortTrades => SpotTrades.Count(t => t.PositionType == PositionType.Short);
        /// <summary>
        /// Includes trades without an ExitTime, while the equity curve holds only closed trades, so
        /// this total can differ from the curve's final equity minus StartingQuoteBudget.
        /// </summary>
        public double TotalProfit => SpotTrades.Sum(t => t.ProfitLoss ?? 0);
        public double UnrealizedProfitLoss { get; set; } // Track unrealized P&L for open positions
        public double LongProfit => SpotTrades.Where(t => t.PositionType == PositionType.Long).Sum(t => t.ProfitLoss ?? 0);
        public double ShortProfit => SpotTrades.Where(t => t.PositionType == PositionType.Short).Sum(t => t.ProfitLoss ?? 0);
        public double BuyAndHoldPoints { get; set; } // Profit in points for Buy & Hold strategy
        public TimeSpan EvaluatedCandleTimespan()
        {
            // Both times default to DateTime.MinValue, giving zero if never set; the span is
            // negative if LastCandleTime precedes FirstCandleTime.
            return LastCandleTime - FirstCandleTime; // Calculate the timespan between first and last candle
        }
        
        // Additional calculated properties
        public int ProfitableTrades => SpotTrades.Count(t => (t.ProfitLoss ?? 0) > 0);
        
        // Long and Short Trades Winning properties
        public int ProfitableTradesLong => SpotTrades.Count(t => t.PositionType == PositionType.Long && (t.ProfitLoss ?? 0) > 0);
        public int ProfitableTradesShort => SpotTrades.Count(t => t.PositionType == PositionType.Short && (t.ProfitLoss ?? 0) > 0);

        /// <summary>
        /// A missing ProfitLoss counts as zero, so break-even and unpriced trades are neither wins
        /// nor losses, yet they still count in TotalTrades and in WinRate's denominator.
        /// </summary>
        public int LosingTrades => SpotTrades.Count(t => (t.ProfitLoss ?? 0) < 0);
        
        // Long and Short Trades Losing properties
        public int LosingTradesLong => SpotTrades.Count(t => t.PositionType == PositionType.Long && (t.ProfitLoss ?? 0) < 0);
        public int LosingTradesShort => SpotTrades.Count(t => t.PositionType == PositionType.Short && (t.ProfitLoss ?? 0) < 0);

        /// <summary>
        /// A percentage from 0 to 100, and 0 when there are no trades.
        /// </summary>
        public double WinRate => TotalTrades > 0 ? (ProfitableTrades / (double)TotalTrades) * 100 : 0;
        
        // Long and Short Trades Win Rate as percentage
        public double WinRateLong => LongTrades > 0 ? (ProfitableTradesLong / (double)LongTrades) * 100 : 0;
        public double WinRateShort => ShortTrades > 0 ? (ProfitableTradesShort / (double)ShortTrades) * 100 : 0;

        public double AverageWin => ProfitableTrades > 0 ? 
            SpotTrades.Where(t => (t.ProfitLoss ?? 0) > 0).Average(t => t.ProfitLoss ?? 0) : 0;

        /// <summary>
        /// Averages the raw negative values, so this is zero or negative; PayoffRatio takes its
        /// absolute value.
        /// </summary>
        public double AverageLoss => LosingTrades > 0 ? 
            SpotTrades.Where(t => (t.ProfitLoss ?? 0) < 0).Average(t => t.ProfitLoss ?? 0) : 0;

        /// <summary>
        /// Includes ProfitLoss recorded on open trades, because TotalProfit does.
        /// </summary>
        public double AverageTrade => TotalTrades > 0 ? TotalProfit / TotalTrades : 0;

        public double ProfitFactor
        {
            get { return CalculateProfitFactor(); }
        }

        /// <summary>
        /// Each read rebuilds the equity curve, and ProfitRatio and PerformanceScore read these
        /// values again on every access.
        /// </summary>
        public double MaxDrawdown
        {
            get { return CalculateMaxDrawdown(); }
        }

        public double MaxDrawdownPercent
        {
            get { return CalculateMaxDrawdownPercent(); }
        }

        public int MaxConsecutiveWinners
        {
            get { return CalculateMaxConsecutiveWinners(); }
        }

        public int MaxConsecutiveLosers
        {
            get { return CalculateMaxConsecutiveLosers(); }
        }
        
        /// <summary>
        /// Calculates the profit factor - the ratio of gross profit to gross loss
        /// Values above 1.0 indicate profitable systems, below 1.0 indicate losing systems
        /// </summary>
        private double CalculateProfitFactor()
        {
            // Sum all winning trades
            double grossProfit = SpotTrades.Where(t => (t.ProfitLoss ?? 0) > 0).Sum(t => t.ProfitLoss ?? 0);
            
            // Sum all losing trades (as absolute value)
            double grossLoss = Math.Abs(SpotTrades.Where(t => (t.ProfitLoss ?? 0) < 0).Sum(t => t.ProfitLoss ?? 0));
            
            // Return the ratio with safeguards for division by zero
            if (grossLoss <= 0)
            {
                // If there are trades but no losses, that's nearly infinite profit factor
                return grossProfit > 0 ? double.PositiveInfinity : 0;
            }
            
            // Example: gross profit 300 and gross loss 150 give 2.0. With no losses the result is
            // positive infinity, which PerformanceScore caps at 20 points.
            return grossProfit / grossLoss;
        }
        
        /// <summary>
        /// Calculates the maximum drawdown in money terms
        /// </summary>
        private double CalculateMaxDrawdown()
        {
            // With trades but none closed, the curve holds only the starting budget and the result
            // is 0.
            if (SpotTrades.Count == 0)
                return 0;
                
            // Get equity curve
            var equityCurve = CalculateEquityCurveForDrawdown();
            
            // Track peak equity and maximum drawdown
            double peak = StartingQuoteBudget;
            // The peak starts at the starting budget, so a loss on the first closed trade already
            // counts. Example: start 100, equity 120 then 90 gives a drawdown of 30.
            double maxDrawdown = 0;
            
            // Find maximum drawdown
            foreach (var equity in equityCurve)
            {
                if (equity > peak)
                    peak = equity;
                    
                double drawdown = peak - equity;
                if (drawdown > maxDrawdown)
                    maxDrawdown = drawdown;
            }
            
            return maxDrawdown;
        }
        
        /// <summary>
        /// Calculates the maximum drawdown as a percentage
        /// </summary>
        private double CalculateMaxDrawdownPercent()
        {
            if (SpotTrades.Count == 0)
                return 0;
                
            // Get equity curve
            var equityCurve = CalculateEquityCurveForDrawdown();
            
            // Track peak equity and maximum drawdown
            double peak = StartingQuoteBudget;
            double maxDrawdownPercent = 0;
            
            // Find maximum drawdown
            foreach (var equity in equityCurve)
            {
                if (equity > peak)
                    peak = equity;
                    
                if (peak > 0)
                {
                    // Example: a peak of 120 and equity of 90 give 25 percent. Points with a peak
                    // of zero or less are skipped, so a zero starting budget yields 0 until equity
                    // rises above it.
                    double drawdownPercent = ((peak - equity) / peak) * 100;
                    if (drawdownPercent > maxDrawdownPercent)
                        maxDrawdownPercent = drawdownPercent;
                }
            }
            
            return maxDrawdownPercent;
        }
        
        /// <summary>
        /// Calculates a return-on-max-drawdown ratio, which is similar to the Calmar ratio
        /// </summary>
        private double CalculateReturnOnMaxDrawdown()
        {
            double maxDrawdown = MaxDrawdown;
            if (maxDrawdown <= 0)
                return 0;
                
            // Calculate total profit
            double returnAmount = TotalProfitInQuote;
            
            // Return ratio of return to max drawdown as a percentage
            return returnAmount / maxDrawdown * 100;
        }
        
        /// <summary>
        /// Helper method to calculate equity curve for drawdown calculations
        /// </summary>
        private List<double> CalculateEquityCurveForDrawdown()
        {
            List<double> equityCurve = new List<double>();
            double currentEquity = StartingQuoteBudget;
            
            // Add initial equity
            equityCurve.Add(currentEquity);
            
            // Calculate equity after each trade is closed
            foreach (var trade in SpotTrades.Where(t => t.ExitTime.HasValue).OrderBy(t => t.ExitTime))
            {
                // Add profit/loss to current equity
                currentEquity += trade.ProfitLoss ?? 0;
                // One point per closed trade after the starting point, so the curve has one more
                // entry than there are closed trades.
                equityCurve.Add(currentEquity);
            }
            
            return equityCurve;
        }
        
        /// <summary>
        /// Calculates the maximum number of consecutive winning trades
        /// </summary>
        private int CalculateMaxConsecutiveWinners()
        {
            if (SpotTrades.Count == 0)
                return 0;
                
            // Only closed trades are ordered by exit time, so open trades neither extend nor break
            // a streak.
            var sortedTrades = SpotTrades.Where(t => t.ExitTime.HasValue)
                                       .OrderBy(t => t.ExitTime)
                                       .ToList();
                                       
            int maxConsecutiveWinners = 0;
            int currentConsecutiveWinners = 0;
            
            foreach (var trade in sortedTrades)
            {
                // A break-even trade resets the winning streak, just as it resets the losing
                // streak in CalculateMaxConsecutiveLosers.
                if ((trade.ProfitLoss ?? 0) > 0)
                {
                    // Winning trade
                    currentConsecutiveWinners++;
                    maxConsecutiveWinners = Math.Max(maxConsecutiveWinners, currentConsecutiveWinners);
                }
                else
                {
                    // Not a winning trade
                    currentConsecutiveWinners = 0;
                }
            }
            
            return maxConsecutiveWinners;
        }
        
        /// <summary>
        /// Calculates the maximum number of consecutive losing trades
        /// </summary>
        private int CalculateMaxConsecutiveLosers()
        {
            if (SpotTrades.Count == 0)
                return 0;
                
            var sortedTrades = SpotTrades.Where(t => t.ExitTime.HasValue)
                                       .OrderBy(t => t.ExitTime)
                                       .ToList();
                                       
            int maxConsecutiveLosers = 0;
            int currentConsecutiveLosers = 0;
            
            foreach (var trade in sortedTrades)
            {
                if ((trade.ProfitLoss ?? 0) < 0)
                {
                    // Losing trade
                    currentConsecutiveLosers++;
                    maxConsecutiveLosers = Math.Max(maxConsecutiveLosers, currentConsecutiveLosers);
                }
                else
                {
                    // Not a losing trade
                    currentConsecutiveLosers = 0;
                }
            }
            
            return maxConsecutiveLosers;
        }
        
        /// <summary>
        /// SQN for all trades when called without parameters
        /// </summary>
        public double SQN => CalculateSQN();
        
        /// <summary>
        /// SQN for Long trades only
        /// </summary>
        public double SQNLong => CalculateSQN(PositionType.Long);
        
        /// <summary>
        /// SQN for Short trades only
        /// </summary>
        public double SQNShort => CalculateSQN(PositionType.Short);
        
        /// <summary>
        /// Calculates System Quality Number (SQN) for evaluating a trading strategy's profitability
        /// SQN = sqrt(number of trades) * (average profit / standard deviation of profits)
        /// </summary>
        /// <param name="positionType">Optional filter to calculate SQN for just Long or Short trades</param>
        /// <returns>SQN value, where higher values indicate better quality. Values greater than 2.0 are generally considered acceptable.</returns>
        private double CalculateSQN(PositionType? positionType = null)
        {
            // Filter by position type if specified
            var tradesToAnalyze = positionType.HasValue 
                ? SpotTrades.Where(t => t.PositionType == positionType.Value).ToList() 
                : SpotTrades;
            
            // Need at least 2 trades to calculate SQN
            if (tradesToAnalyze.Count < 2)
                return 0;
            
            // Extract P&L values
            var plValues = tradesToAnalyze.Select(t => t.ProfitLoss ?? 0).ToList();
            
            // Calculate average profit
            double average = plValues.Average();
            
            // Calculate standard deviation of profits
            double stdDev = Math.Sqrt(plValues.Sum(p => Math.Pow(p - average, 2)) / (plValues.Count - 1));
            
            // Prevent division by zero
            if (stdDev == 0)
                return 0;
                
            // Calculate SQN
            return (average / stdDev) * Math.Sqrt(plValues.Count);
        }

        // Advanced analytics properties
        public AdvancedAnalysisCalculator.EquityCurveAnalysis EquityCurveAnalysis { get; set; }
        /// <summary>
        /// These stay null until CalculateAdvancedAnalytics assigns them, and
        /// MarketConditionAnalysis is assigned only when market data is passed.
        /// </summary>
        public AdvancedAnalysisCalculator.MarketConditionAnalysis MarketConditionAnalysis { get; set; }
        public AdvancedAnalysisCalculator.TimeAnalysis TimeAnalysis { get; set; }
        public AdvancedAnalysisCalculator.RiskMetrics RiskMetrics { get; set; }
        public AdvancedAnalysisCalculator.TradeAnalysis TradeAnalysis { get; set; }
        public AdvancedAnalysisCalculator.PositionTypeAnalysis PositionTypeAnalysis { get; set; }
        
        // Performance metrics properties for UI compatibility
        /// <summary>
        /// Alias for UnrealizedProfitLoss
        /// </summary>
        public double OpenPositionPL => UnrealizedProfitLoss;
        
        /// <summary>
        /// Buy & Hold return in percentage terms
        /// </summary>
        public double BuyHoldReturn => BuyAndHoldProfitRatio * 100; // Convert ratio to percentage
        
        /// <summary>
        /// Alias for BuyAndHoldPoints
        /// </summary>
        public double BuyHoldPointsValue => BuyAndHoldPoints;
        
        /// <summary>
        /// Payoff ratio is average win divided by average loss
        /// </summary>
        public double PayoffRatio => AverageLoss == 0 ? 0 : AverageWin / Math.Abs(AverageLoss);
        
        /// <summary>
        /// Alias for AverageTrade (Profit per Trade)
        /// </summary>
        public double PerTrade => TotalTrades > 0 ? TotalProfit / TotalTrades : 0;
        
        /// <summary>
        /// Performance score on scale of 0-100 based on multiple factors
        /// </summary>
        public double PerformanceScore => CalculatePerformanceScore();
        
        /// <summary>
        /// Calculates a performance score on scale of 0-100 based on profitability, risk, and stability
        /// </summary>
        private double CalculatePerformanceScore()
        {
            // Initialize with a base score
            double score = 0;
            
            // Add points for profitable trades (up to 30 points)
            if (TotalProfit > 0)
            {
                // The five parts add up to at most 30 + 20 + 20 + 15 + 15 = 100. Example: a
                // profitable total, 60 percent win rate, profit factor 1.5, Sharpe 1.0 and 12
                // percent drawdown score 30 + 12 + 5 + 7.5 + 10 = 64.5.
                score += 30;
            }
            
            // Add points for win rate (up to 20 points)
            score += Math.Min(WinRate / 5, 20);
            
            // Add points for profit factor (up to 20 points)
            if (ProfitFactor > 1)
            {
                score += Math.Min((ProfitFactor - 1) * 10, 20);
            }
            
            // Add points for risk/reward from Sharpe ratio (up to 15 points)
            if (RiskMetrics != null && RiskMetrics.SharpeRatio > 0)
            {
                // RiskMetrics stays null until CalculateAdvancedAnalytics runs, and until then
                // these points are never awarded.
                score += Math.Min(RiskMetrics.SharpeRatio * 7.5, 15);
            }
            
            // Add points for low drawdown (up to 15 points)
            if (MaxDrawdownPercent < 10)
            {
                // Each band excludes its upper edge, so exactly 10 percent earns 10 points and 30
                // percent or more earns none.
                score += 15;
            }
            else if (MaxDrawdownPercent < 20)
            {
                score += 10;
            }
            else if (MaxDrawdownPercent < 30)
            {
                score += 5;
            }
            
            // Score is already in 0-100 range, but ensure it's capped
            return Math.Max(0, Math.Min(100, score));
        }

        /// <summary>
        /// Calculates all advanced analytics for this backtest result
        /// </summary>
        public void CalculateAdvancedAnalytics(List<BrivaNex.Models.MarketData> marketData = null)
        {
            // Calculate equity curve analysis
            EquityCurveAnalysis = AdvancedAnalysisCalculator.AnalyzeEquityCurveTrading(this, 20);

            // Calculate time-based analytics
            TimeAnalysis = AdvancedAnalysisCalculator.AnalyzeTimePatterns(this);

            // Calculate risk metrics
            RiskMetrics = AdvancedAnalysisCalculator.CalculateRiskMetrics(this);

            // Generate trade analysis
            TradeAnalysis = AdvancedAnalysisCalculator.AnalyzeTrades(this, marketData);

            // Calculate position type analysis (Long vs. Short)
            PositionTypeAnalysis = AdvancedAnalysisCalculator.AnalyzePositionTypes(this);

            // Calculate market condition analysis if market data is provided
            if (marketData != null)
            {
                // Reached only with market data; without it MarketConditionAnalysis keeps its
                // previous value, which may be null.
                double trendThreshold = 20.0;
                MarketConditionAnalysis = AdvancedAnalysisCalculator.AnalyzeMarketConditions(this, marketData, trendThreshold);
            }
        }
    }
}
