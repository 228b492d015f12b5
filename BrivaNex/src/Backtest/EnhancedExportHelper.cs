/*
 * Turns a finished BacktestResult into three kinds of output: a comma-separated table of summary,
 * risk, equity-curve, monthly and per-trade figures; a plain-text report with rule-based ratings
 * and recommendations; and four chart files named after the symbol and timeframe. Each export
 * builds its whole content in memory from the result's properties and optional sub-analyses, then
 * writes it once with File.WriteAllText, which replaces any existing file. Any failure is rethrown
 * as a new Exception whose message names the export and whose InnerException keeps the cause. The
 * methods share no state and can be called in any order.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;

namespace BrivaNex.Backtest
{
    /// <summary>
    /// Stateless helper. The symbol and timeframe strings are never checked: they are only echoed
    /// into the output text or into file names.
    /// </summary>
    public static class EnhancedExportHelper
    {
        /// <summary>
        /// Export backtest results to Excel format
        /// </summary>
        public static void ExportToExcel(BacktestResult result, string symbol, string timeframe, string filePath)
        {
            try
            {
                // The whole table is built in memory and only the final File.WriteAllText touches
                // disk, so an exception while formatting leaves an existing file at filePath
                // unchanged.
                var csv = new StringBuilder();

                // Add header section with summary
                csv.AppendLine("BACKTEST SUMMARY");
                csv.AppendLine($"Symbol,{symbol}");
                csv.AppendLine($"Timeframe,{timeframe}");
                csv.AppendLine($"Period,{result.FirstCandleTime:yyyy-MM-dd} to {result.LastCandleTime:yyyy-MM-dd}");
                // TotalDays is fractional and F0 rounds it to whole days, so a span of 30.6 days
                // prints as 31.
                csv.AppendLine($"Total Days,{result.EvaluatedCandleTimespan().TotalDays:F0}");
                csv.AppendLine();

                // Add performance metrics
                csv.AppendLine("PERFORMANCE METRICS");
                csv.AppendLine("Metric,Value");
                // The invariant culture fixes the decimal separator as '.', so a profit of 1234.5
                // prints as ₹1234.50 on any machine, and no culture-specific decimal comma can
                // split the value into an extra column.
                csv.AppendLine(FormattableString.Invariant($"Total Profit,₹{result.TotalProfit:F2}"));
                csv.AppendLine(FormattableString.Invariant($"Open Position P&L,₹{result.OpenPositionPL:F2}"));
                csv.AppendLine(FormattableString.Invariant($"Buy Hold Return,{result.BuyHoldReturn:F2}%"));
                csv.AppendLine(FormattableString.Invariant($"Buy Hold Points,₹{result.BuyHoldPointsValue:F2}"));
                csv.AppendLine($"Total Trades,{result.TotalTrades}");
                csv.AppendLine($"Profitable Trades,{result.ProfitableTrades}");
                csv.AppendLine($"Losing Trades,{result.LosingTrades}");
                csv.AppendLine(FormattableString.Invariant($"Win Rate,{result.WinRate:F2}%"));
                csv.AppendLine(FormattableString.Invariant($"Average Trade,₹{result.AverageTrade:F2}"));
                csv.AppendLine(FormattableString.Invariant($"Average Win,₹{result.AverageWin:F2}"));
                csv.AppendLine(FormattableString.Invariant($"Average Loss,₹{result.AverageLoss:F2}"));
                csv.AppendLine(FormattableString.Invariant($"Profit Factor,{result.ProfitFactor:F2}"));
                csv.AppendLine(FormattableString.Invariant($"Max Drawdown,₹{result.MaxDrawdown:F2}"));
                csv.AppendLine(FormattableString.Invariant($"Max Drawdown %,{result.MaxDrawdownPercent:F2}%"));
                csv.AppendLine(FormattableString.Invariant($"Per Trade,₹{result.PerTrade:F2}"));
                csv.AppendLine(FormattableString.Invariant($"SQN,{result.SQN:F2}"));
                // The score keeps one decimal and gets a literal "/100" suffix, so 72.46 prints as
                // 72.5/100.
                csv.AppendLine(FormattableString.Invariant($"Performance Score,{result.PerformanceScore:F1}/100"));
                csv.AppendLine();

                // Add risk metrics if available
                if (result.RiskMetrics != null)
                {
                    // This whole section is left out when RiskMetrics is null, so row positions
                    // change between exports; readers of the file should find sections by their
                    // heading rows, not by line number.
                    csv.AppendLine("RISK METRICS");
                    csv.AppendLine("Metric,Value");
                    csv.AppendLine(FormattableString.Invariant($"Sharpe Ratio,{result.RiskMetrics.SharpeRatio:F3}"));
                    csv.AppendLine(FormattableString.Invariant($"Sortino Ratio,{result.RiskMetrics.SortinoRatio:F3}"));
                    csv.AppendLine(FormattableString.Invariant($"Calmar Ratio,{result.RiskMetrics.CalmarRatio:F3}"));
                    csv.AppendLine(FormattableString.Invariant($"VaR 95%,₹{result.RiskMetrics.VaR95:F2}"));
                    csv.AppendLine(FormattableString.Invariant($"VaR 99%,₹{result.RiskMetrics.VaR99:F2}"));
                    csv.AppendLine(FormattableString.Invariant($"CVaR 95%,₹{result.RiskMetrics.ConditionalVaR95:F2}"));
                    csv.AppendLine(FormattableString.Invariant($"CVaR 99%,₹{result.RiskMetrics.ConditionalVaR99:F2}"));
                    csv.AppendLine(FormattableString.Invariant($"Ulcer Index,{result.RiskMetrics.UlcerIndex:F3}"));
                    csv.AppendLine();
                }

                // Add equity curve analysis if available
                if (result.EquityCurveAnalysis != null)
                {
                    csv.AppendLine("EQUITY CURVE ANALYSIS");
                    // This section has three columns: each row gives the label, then the above-MA
                    // figure, then the below-MA figure.
                    csv.AppendLine("Metric,Above MA,Below MA");
                    csv.AppendLine($"Trades,{result.EquityCurveAnalysis.TradesAboveMA},{result.EquityCurveAnalysis.TradesBelowMA}");
                    csv.AppendLine(FormattableString.Invariant($"Total P&L,₹{result.EquityCurveAnalysis.ProfitWhenAboveMA:F2},₹{result.EquityCurveAnalysis.ProfitWhenBelowMA:F2}"));
                    csv.AppendLine(FormattableString.Invariant($"Win Rate,{result.EquityCurveAnalysis.WinRateAboveMA:F2}%,{result.EquityCurveAnalysis.WinRateBelowMA:F2}%"));
                    // The bool prints through its default ToString, as True or False.
                    csv.AppendLine($"Use Filter,{result.EquityCurveAnalysis.ShouldUseEquityFilter}");
                    csv.AppendLine();
                }

                // Add time analysis if available
                if (result.TimeAnalysis != null)
                {
                    csv.AppendLine("TIME ANALYSIS");
                    csv.AppendLine($"Best Month,{result.TimeAnalysis.BestMonth}");
                    csv.AppendLine($"Worst Month,{result.TimeAnalysis.WorstMonth}");
                    csv.AppendLine($"Best Day of Week,{result.TimeAnalysis.BestDayOfWeek}");
                    csv.AppendLine($"Worst Day of Week,{result.TimeAnalysis.WorstDayOfWeek}");
                    csv.AppendLine();

                    // Monthly P&L breakdown
                    if (result.TimeAnalysis.MonthlyPL?.Any() == true)
                    {
                        csv.AppendLine("MONTHLY P&L");
                        csv.AppendLine("Month,P&L");
                        // Rows are sorted by the key's default ordering rather than in the
                        // dictionary's enumeration order.
                        foreach (var month in result.TimeAnalysis.MonthlyPL.OrderBy(kvp => kvp.Key))
                        {
                            csv.AppendLine(FormattableString.Invariant($"{month.Key},₹{month.Value:F2}"));
                        }
                        csv.AppendLine();
                    }
                }

                // Add detailed trade history
                csv.AppendLine("DETAILED TRADES");
                csv.AppendLine("Trade#,Type,Entry Time,Entry Price,Exit Time,Exit Price,Quantity,P&L,RSI Period,RSI Level,N Bars");

                // The post-increment in the row text numbers the first trade 1, and numbers follow
                // the enumeration order of SpotTrades.
                var tradeNumber = 1;
                foreach (var trade in result.SpotTrades)
                {
                    // Prices and quantity use default formatting and the rest use fixed formats.
                    // Numeric fields use the invariant culture, so separators do not depend on
                    // the machine's settings.
                    csv.AppendLine($"{tradeNumber++}," +
                        $"{trade.PositionType}," +
                        $"{trade.EntryTime:yyyy-MM-dd HH:mm:ss}," +
                        FormattableString.Invariant($"{trade.EntryPrice},") +
                        $"{trade.ExitTime:yyyy-MM-dd HH:mm:ss}," +
                        FormattableString.Invariant($"{trade.ExitPrice},") +
                        FormattableString.Invariant($"{trade.Quantity},") +
                        FormattableString.Invariant($"₹{trade.ProfitLoss:F2},") +
                        FormattableString.Invariant($"{trade.EntryRSIPeriod:F0},") +
                        FormattableString.Invariant($"{trade.EntryThreshold:F1},") +
                        $"{trade.HoldingBars}");
                }

                // This creates the file or overwrites it. The directory in filePath must already
                // exist, or the call throws and the catch below wraps the error.
                File.WriteAllText(filePath, csv.ToString());
            }
            catch (Exception ex)
            {
                // This catch also covers formatting errors. For example, a null result or a null
                // SpotTrades throws a NullReferenceException, which reaches the caller wrapped
                // with this prefix.
                throw new Exception($"Error exporting to Excel: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Export backtest results to PDF format
        /// </summary>
        public static void ExportToPDF(BacktestResult result, string symbol, string timeframe, string filePath)
        {
            try
            {
                // Unlike the CSV export, every number in this report uses the current culture's
                // formatting. As above, nothing is written until the final call.
                var content = new StringBuilder();

                content.AppendLine("ENHANCED BACKTEST REPORT");
                content.AppendLine("========================");
                content.AppendLine();
                content.AppendLine($"Symbol: {symbol}");
                content.AppendLine($"Timeframe: {timeframe}");
                // The local clock time at export, so two reports made from the same result differ
                // in this line.
                content.AppendLine($"Analysis Date: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                content.AppendLine($"Test Period: {result.FirstCandleTime:yyyy-MM-dd} to {result.LastCandleTime:yyyy-MM-dd}");
                content.AppendLine($"Duration: {result.EvaluatedCandleTimespan().TotalDays:F0} days");
                content.AppendLine();

                content.AppendLine("EXECUTIVE SUMMARY");
                content.AppendLine("-----------------");
                content.AppendLine($"Performance Score: {result.PerformanceScore:F1}/100");
                content.AppendLine($"Total Return: ₹{result.TotalProfit:F2}");
                content.AppendLine($"Buy Hold Return: {result.BuyHoldReturn:F2}%");
                content.AppendLine($"Buy Hold Points: ₹{result.BuyHoldPointsValue:F2}");
                content.AppendLine($"Open Position P&L: ₹{result.OpenPositionPL:F2}");
                // When RiskMetrics is null, the null-conditional gives a null, which interpolation
                // renders as empty text, so the line ends right after the colon. The full risk
                // section further down is skipped in that case.
                content.AppendLine($"Risk-Adjusted Return (Sharpe): {result.RiskMetrics?.SharpeRatio:F3}");
                content.AppendLine($"Maximum Drawdown: ₹{result.MaxDrawdown:F2}");
                content.AppendLine();

                // Performance assessment
                var assessment = result.TotalProfit > 0 ? "PROFITABLE" : "LOSS-MAKING";
                // The assessment uses a strict test, so a total profit of exactly zero is rated
                // LOSS-MAKING. Drawdown bands: below 10 is LOW, 10 up to but not including 20 is
                // MODERATE, and 20 or more is HIGH; for example, 15 gives MODERATE and 20 gives
                // HIGH.
                var riskLevel = result.MaxDrawdownPercent < 10 ? "LOW" : result.MaxDrawdownPercent < 20 ? "MODERATE" : "HIGH";
                // Both tests are strict: above 60 is HIGH, above 40 up to 60 is MODERATE, and 40
                // or below is LOW, so a win rate of exactly 40 rates LOW.
                var consistency = result.WinRate > 60 ? "HIGH" : result.WinRate > 40 ? "MODERATE" : "LOW";

                content.AppendLine($"Strategy Assessment: {assessment} | Risk Level: {riskLevel} | Consistency: {consistency}");
                content.AppendLine();

                content.AppendLine("KEY PERFORMANCE METRICS");
                content.AppendLine("------------------------");
                content.AppendLine($"Total Trades: {result.TotalTrades}");
                content.AppendLine($"Profitable Trades: {result.ProfitableTrades} ({result.WinRate:F1}%)");
                content.AppendLine($"Average Trade: ₹{result.AverageTrade:F2}");
                content.AppendLine($"Profit Factor: {result.ProfitFactor:F2}");
                content.AppendLine($"Per Trade: ₹{result.PerTrade:F2}");
                content.AppendLine($"SQN (System Quality Number): {result.SQN:F2}");
                content.AppendLine();

                // Risk analysis
                if (result.RiskMetrics != null)
                {
                    content.AppendLine("RISK ANALYSIS");
                    content.AppendLine("-------------");
                    content.AppendLine($"Sharpe Ratio: {result.RiskMetrics.SharpeRatio:F3}");
                    content.AppendLine($"Sortino Ratio: {result.RiskMetrics.SortinoRatio:F3}");
                    content.AppendLine($"Calmar Ratio: {result.RiskMetrics.CalmarRatio:F3}");
                    content.AppendLine($"Value at Risk (95%): ₹{result.RiskMetrics.VaR95:F2}");
                    content.AppendLine($"Conditional VaR (95%): ₹{result.RiskMetrics.ConditionalVaR95:F2}");
                    content.AppendLine();
                }

                // Enhancement recommendations
                content.AppendLine("ENHANCEMENT RECOMMENDATIONS");
                content.AppendLine("---------------------------");

                // Each recommendation below is tested on its own, so any number of them, including
                // none, can print under the heading. The heading itself always prints. A null
                // analysis counts as false here.
                if (result.EquityCurveAnalysis?.ShouldUseEquityFilter == true)
                {
                    content.AppendLine("✓ Consider implementing equity curve filtering - strategy performs better when equity > moving average");
                }

                if (result.MarketConditionAnalysis?.ShouldUseADXFilter == true)
                {
                    // The threshold is written with its default formatting, with no fixed number
                    // of decimals.
                    content.AppendLine($"✓ Consider ADX filtering - strategy performs better when ADX > {result.MarketConditionAnalysis.ADXThreshold}");
                }

                // These warning thresholds are checked separately from the rating bands computed
                // above.
                if (result.WinRate < 40)
                {
                    content.AppendLine("⚠ Low win rate detected - consider tightening entry criteria or improving signal quality");
                }

                if (result.MaxDrawdownPercent > 20)
                {
                    content.AppendLine("⚠ High drawdown detected - consider implementing position sizing or stop-loss improvements");
                }

                // A profit factor of 1.2 triggers this warning; 1.5 exactly does not.
                if (result.ProfitFactor < 1.5)
                {
                    content.AppendLine("⚠ Low profit factor - consider optimizing exit strategies or reducing transaction costs");
                }

                content.AppendLine();

                // Time analysis
                if (result.TimeAnalysis != null)
                {
                    content.AppendLine("TEMPORAL ANALYSIS");
                    content.AppendLine("-----------------");
                    content.AppendLine($"Best performing month: {result.TimeAnalysis.BestMonth}");
                    content.AppendLine($"Worst performing month: {result.TimeAnalysis.WorstMonth}");
                    content.AppendLine($"Best day of week: {result.TimeAnalysis.BestDayOfWeek}");
                    content.AppendLine($"Worst day of week: {result.TimeAnalysis.WorstDayOfWeek}");
                    content.AppendLine();
                }

                // Trade efficiency
                if (result.TradeAnalysis != null)
                {
                    content.AppendLine("TRADE EFFICIENCY ANALYSIS");
                    content.AppendLine("-------------------------");
                    content.AppendLine($"Maximum Favorable Excursion: ₹{result.TradeAnalysis.MFE:F2}");
                    content.AppendLine($"Maximum Adverse Excursion: ₹{result.TradeAnalysis.MAE:F2}");
                    content.AppendLine($"Trade Efficiency Ratio: {result.TradeAnalysis.EfficiencyRatio:F3}");
                    content.AppendLine();

                    // Take(5) prints at most five trades, or fewer when the list is shorter, in
                    // the order TopWinners already holds; nothing is sorted here.
                    if (result.TradeAnalysis.TopWinners?.Any() == true)
                    {
                        content.AppendLine("TOP 5 WINNING TRADES:");
                        foreach (var trade in result.TradeAnalysis.TopWinners.Take(5))
                        {
                            // The entry date is written day first, as dd/MM/yyyy, unlike the
                            // year-first dates elsewhere in the report.
                            content.AppendLine($"  {trade.EntryTime:dd/MM/yyyy} - {trade.PositionType} - ₹{trade.ProfitLoss:F2}");
                        }
                        content.AppendLine();
                    }
                }

                // Conclusion
                content.AppendLine("CONCLUSION");
                content.AppendLine("----------");

                // The score ladder is checked from the top: 70 or more reads strong, 50 up to but
                // not including 70 reads moderate, and anything lower needs optimization; a score
                // of 55 gives the moderate line.
                if (result.PerformanceScore >= 70)
                {
                    content.AppendLine("This strategy shows strong performance characteristics with good risk-adjusted returns.");
                }
                else if (result.PerformanceScore >= 50)
                {
                    content.AppendLine("This strategy shows moderate performance with room for improvement in key areas.");
                }
                else
                {
                    content.AppendLine("This strategy requires significant optimization before live deployment.");
                }

                content.AppendLine();
                content.AppendLine("Report generated by BrivaNex Enhanced Backtest System");
                // The year comes from the local clock at the time of export.
                content.AppendLine($"© {DateTime.Now.Year} - Advanced Trading Analytics");

                File.WriteAllText(filePath, content.ToString());
            }
            catch (Exception ex)
            {
                // This wrapper also catches a null result and I/O errors from the write.
                throw new Exception($"Error generating PDF report: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Export charts as images (for embedded charts in reports)
        /// </summary>
        public static void ExportChartsAsImages(BacktestResult result, string symbol, string timeframe, string basePath)
        {
            try
            {
                // Symbol and timeframe go into the file names exactly as given. basePath must
                // already exist, and repeated calls with the same inputs overwrite the same four
                // files.
                var equityCurvePath = Path.Combine(basePath, $"EquityCurve_{symbol}_{timeframe}.png");
                var underwaterCurvePath = Path.Combine(basePath, $"UnderwaterCurve_{symbol}_{timeframe}.png");
                var monthlyHeatmapPath = Path.Combine(basePath, $"MonthlyHeatmap_{symbol}_{timeframe}.png");
                var tradeDistPath = Path.Combine(basePath, $"TradeDistribution_{symbol}_{timeframe}.png");

                // Write a placeholder file for each chart
                foreach (var chartPath in new[] { equityCurvePath, underwaterCurvePath, monthlyHeatmapPath, tradeDistPath })
                {
                    File.WriteAllText(chartPath, "Chart placeholder for " + Path.GetFileName(chartPath));
                }
            }
            catch (Exception ex)
            {
                // The failure of any one of the four writes stops the loop, so files already
                // written stay on disk and the later ones are not created.
                throw new Exception($"Error exporting chart images: {ex.Message}", ex);
            }
        }
    }
}
