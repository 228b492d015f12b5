/*
 * Data models for combining strategy backtests into a portfolio view. StrategyPortfolioData wraps
 * one strategy's BacktestResult and scales its starting budget, profit and trade quantities by an
 * integer Quantity multiplier. PortfolioResults collects aggregate metrics, an equity curve of
 * EquityPoint items and per-strategy StrategyContribution rows, and turns them into display
 * strings and a fixed-width text summary. SignalResult pairs a timestamp, a decimal price, a
 * signal type and a message set through its constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Backtest;

namespace BrivaNex.StrategyManagement.Models
{
    /// <summary>
    /// Represents a strategy instance with its backtest results and trading settings
    /// </summary>
    public class StrategyPortfolioData
    {
        public Guid StrategyId { get; set; }
        public string? StrategyName { get; set; }
        public string? Symbol { get; set; }
        public string? Timeframe { get; set; }
        /// <summary>
        /// Multiplier for every Adjusted value and for each trade's quantity; the default 1 leaves
        /// backtest figures unchanged, and 0 zeroes them.
        /// </summary>
        public int Quantity { get; set; } = 1;
        public BacktestResult? BacktestResult { get; set; }

        // Calculated properties
        public bool HasBacktestData => BacktestResult != null && BacktestResult.SpotTrades.Any();
        /// <summary>
        /// Scales the starting quote budget by Quantity, e.g. a budget of 1000 with Quantity 3
        /// gives 3000; without a result it is 0.
        /// </summary>
        public double AdjustedInitialCapital => BacktestResult != null ? BacktestResult.StartingQuoteBudget * Quantity : 0;
        /// <summary>
        /// Same scaling for total profit, and losses scale alike: -40 at Quantity 2 reports -80.
        /// </summary>
        public double AdjustedNetProfit => BacktestResult != null ? BacktestResult.TotalProfit * Quantity : 0;

        /// <summary>
        /// Get trades adjusted for the quantity multiplier
        /// </summary>
        public List<Trade> GetAdjustedTrades()
        {
            // A missing result or trade list yields a fresh empty list rather than null, so
            // callers can enumerate without checks.
            if (BacktestResult?.SpotTrades == null) return new List<Trade>();

            // Builds a new Trade for each backtest trade instead of editing in place, so
            // SpotTrades keeps its original quantities and repeated calls do not compound the
            // multiplier; every other field is copied across as-is.
            return BacktestResult.SpotTrades.Select(t => new Trade
            {
                Symbol = t.Symbol,
                EntryTime = t.EntryTime,
                EntryPrice = t.EntryPrice,
                ExitTime = t.ExitTime,
                ExitPrice = t.ExitPrice,
                EntryIndex = t.EntryIndex,
                ExitIndex = t.ExitIndex,
                Quantity = t.Quantity * Quantity, // Apply quantity multiplier
                PositionType = t.PositionType,
                StopLoss = t.StopLoss,
                TakeProfit = t.TakeProfit,
                IsReversal = t.IsReversal,
                ExitReason = t.ExitReason,
                IsStopLoss = t.IsStopLoss,
                EntryRSI = t.EntryRSI,
                EntryThreshold = t.EntryThreshold,
                EntryRSIPeriod = t.EntryRSIPeriod,
                HoldingBars = t.HoldingBars
            }).ToList();
        }
    }

    /// <summary>
    /// Represents a data point for equity curve visualization
    /// </summary>
    public class EquityPoint
    {
        public DateTime DateTime { get; set; }
        public double Equity { get; set; }
        public double DrawdownFromPeak { get; set; }
        public double DrawdownPercent { get; set; }
    }

    /// <summary>
    /// Represents individual strategy contribution to portfolio
    /// </summary>
    public class StrategyContribution
    {
        public string? StrategyName { get; set; }
        public string? SymbolTimeframe { get; set; }
        public int Quantity { get; set; }
        public double NetProfit { get; set; }
        public double AdjustedNetProfit { get; set; }
        public int TradeCount { get; set; }
        public double ContributionPercent { get; set; }
        public double MaxDrawdown { get; set; }
        public double WinRate { get; set; }
    }

    /// <summary>
    /// Complete portfolio performance results
    /// </summary>
    public class PortfolioResults
    {
        // Key Metrics
        public double PortfolioMaxDrawdown { get; set; }
        public double PortfolioMaxDrawdownPercent { get; set; }
        public double CombinedNetProfit { get; set; }
        public double PortfolioReturn { get; set; } // Return / Max Drawdown ratio
        public double StartingEquity { get; set; }
        public double FinalEquity { get; set; }

        // Trade Statistics
        public int TotalTrades { get; set; }
        public int StrategyCount { get; set; }
        /// <summary>
        /// This and LastTradeDate must both be set for DateRangeDisplay to show a yyyy-MM-dd range;
        /// if either is null it shows N/A.
        /// </summary>
        public DateTime? FirstTradeDate { get; set; }
        public DateTime? LastTradeDate { get; set; }
        public double AverageTradeProfit { get; set; }
        public int WinningTrades { get; set; }
        public int LosingTrades { get; set; }

        // Risk Metrics
        public double WinRate { get; set; }
        public double ProfitFactor { get; set; }
        public double AverageWin { get; set; }
        public double AverageLoss { get; set; }

        // Visual Data
        public List<EquityPoint> EquityCurve { get; set; } = new();
        /// <summary>
        /// Starts empty, so GetTextSummary prints only the breakdown header and rule when no
        /// contributions were added.
        /// </summary>
        public List<StrategyContribution> StrategyBreakdown { get; set; } = new();

        // Calculated display properties
        public string DateRangeDisplay =>
            FirstTradeDate.HasValue && LastTradeDate.HasValue
                ? $"{FirstTradeDate.Value:yyyy-MM-dd} to {LastTradeDate.Value:yyyy-MM-dd}"
                : "N/A";

        /// <summary>
        /// Shows absolute and percent drawdown together; N2 follows the current culture's
        /// separators, so 1234.5 and 12.3 render as $1,234.50 (12.30%) under an en-US culture.
        /// </summary>
        public string MaxDrawdownDisplay =>
            $"${PortfolioMaxDrawdown:N2} ({PortfolioMaxDrawdownPercent:N2}%)";

        public string CombinedNetProfitDisplay => $"${CombinedNetProfit:N2}";
        /// <summary>
        /// The percent sign is literal text and the value is not multiplied by 100, so 1.5 displays
        /// as 1.50%.
        /// </summary>
        public string PortfolioReturnDisplay => $"{PortfolioReturn:N2}%";
        public string WinRateDisplay => $"{WinRate:N2}%";
        public string ProfitFactorDisplay => $"{ProfitFactor:N2}";

        /// <summary>
        /// Get formatted text summary for export
        /// </summary>
        public string GetTextSummary()
        {
            // Builds the export text line by line; breakdown rows follow the order of
            // StrategyBreakdown as stored.
            var summary = new System.Text.StringBuilder();

            summary.AppendLine($"PORTFOLIO PERFORMANCE SUMMARY");
            summary.AppendLine($"═══════════════════════════════════════════════");
            summary.AppendLine();

            summary.AppendLine($"KEY METRICS:");
            summary.AppendLine($"  Portfolio Max Drawdown:    {MaxDrawdownDisplay}");
            summary.AppendLine($"  Combined Net Profit:       {CombinedNetProfitDisplay}");
            summary.AppendLine($"  Return / Max DD:           {PortfolioReturnDisplay}");
            summary.AppendLine($"  Total Trades:              {TotalTrades}");
            summary.AppendLine($"  Number of Strategies:      {StrategyCount}");
            summary.AppendLine($"  Date Range:                {DateRangeDisplay}");
            summary.AppendLine($"  Win Rate:                  {WinRateDisplay}");
            summary.AppendLine($"  Profit Factor:             {ProfitFactorDisplay}");
            summary.AppendLine();

            summary.AppendLine($"STRATEGY BREAKDOWN:");
            // Header layout: name left-aligned in 30 characters, then right-aligned fields of 12,
            // 8 and 12.
            summary.AppendLine($"{"Strategy Name",-30} {"Net P&L",12} {"Quantity",8} {"Contribution",12}");
            summary.AppendLine(new string('─', 65));

            foreach (var strategy in StrategyBreakdown)
            {
                // The name is padded to 30 characters but longer names are not cut, which shifts
                // later columns; profit prints the adjusted figure at width 10 after a literal $,
                // and contribution shows one decimal, e.g. 42.37 becomes 42.4%.
                summary.AppendLine($"{strategy.StrategyName,-30} ${strategy.AdjustedNetProfit,10:N2} {strategy.Quantity,8} {strategy.ContributionPercent,10:N1}%");
            }

            return summary.ToString();
        }
    }



    /// <summary>
    /// Represents a trading signal with timestamp, price, and signal type
    /// </summary>
    public class SignalResult
    {
        public DateTime TimeStamp { get; set; }
        public decimal Price { get; set; }
        public SignalType Type { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// Message defaults to an empty string when the caller omits it.
        /// </summary>
        public SignalResult(DateTime timeStamp, decimal price, SignalType type, string message = "")
        {
            TimeStamp = timeStamp;
            Price = price;
            Type = type;
            Message = message;
        }
    }
}
