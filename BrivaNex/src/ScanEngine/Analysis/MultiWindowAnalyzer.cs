using BrivaNex.Backtest;
using BrivaNex.Models;

namespace BrivaNex.ScanEngine.Analysis;

/// <summary>
/// Main orchestrator that analyzes strategies across multiple time windows
/// Calculates performance trends and consistency scores
/// </summary>
public class MultiWindowAnalyzer
{
    private readonly SingleWindowAnalyzer _singleAnalyzer;

    public MultiWindowAnalyzer()
    {
        _singleAnalyzer = new SingleWindowAnalyzer();
    }

    /// <summary>
    /// Number of most recent bars to exclude from window sizing (default 100)
    /// </summary>
    public int CoolingOffBars { get; set; } = 100;

    /// <summary>
    /// Ratio of available data to use for short window (default 15%)
    /// </summary>
    public double ShortWindowRatio { get; set; } = 0.15;

    /// <summary>
    /// Ratio of available data to use for medium window (default 375/900 = 41.67%)
    /// </summary>
    public double MediumWindowRatio { get; set; } = 375.0 / 900.0;

    /// <summary>
    /// Analyzes a strategy across multiple time windows with cooling-off period
    /// </summary>
    public MultiWindowAnalysisResult Analyze(StrategyBase strategy, List<MarketData> marketData, string symbol, string strategyKey, Dictionary<string, object> originalParameters)
    {
        try
        {
            // Worked sizing: 1000 bars with the defaults leave 900 available, giving 135 short and
            // 375 medium bars, and the long window is all 900. With 150 bars the floor of 90
            // applies, giving 13 short and 37 medium bars, since the int cast truncates.
            var totalBars = marketData.Count;
            
            // Bars available after the cooling-off period (at least 90)
            var availableBars = Math.Max(90, totalBars - CoolingOffBars);
            
            // Calculate window sizes based on AVAILABLE data (not total)
            var shortPeriodBars = (int)(availableBars * ShortWindowRatio);
            var mediumPeriodBars = (int)(availableBars * MediumWindowRatio);
            
            // Cooling-off bars only shrink the window sizes; every window below still ends at the
            // most recent bar. This check needs the cooling-off bars plus one short window, so 150
            // bars pass against a need of 113.
            if (totalBars < CoolingOffBars + shortPeriodBars)
                return MultiWindowAnalysisResult.CreateError($"Insufficient data (need {CoolingOffBars + shortPeriodBars}+ bars)");
            
            // Create data windows from the most recent data
            var shortWindowData = totalBars >= shortPeriodBars 
                ? marketData.Skip(totalBars - shortPeriodBars).ToList()  // Most recent available data
                : null;
            
            // A window longer than the data is left null. Its metrics then report as 0, and it
            // counts as a zero profit factor in the trend and consistency scores.
            var mediumWindowData = totalBars >= mediumPeriodBars 
                ? marketData.Skip(totalBars - mediumPeriodBars).ToList()
                : null;
            
            // The long window falls back to the whole list only when the 90-bar floor exceeds the
            // data, which needs a CoolingOffBars small enough to pass the check above.
            var longWindowData = totalBars >= availableBars 
                ? marketData.Skip(totalBars - availableBars).ToList()  // All available data
                : marketData;
            
            // The 90/250/600 suffixes name the short, medium and long windows; the actual sizes
            // come from the ratios above.
            var result90 = shortWindowData != null
                ? AnalyzeWindow(strategyKey, originalParameters, shortWindowData, symbol, $"{shortPeriodBars}d")
                : null;
                
            var result250 = mediumWindowData != null
                ? AnalyzeWindow(strategyKey, originalParameters, mediumWindowData, symbol, $"{mediumPeriodBars}d")
                : null;
                
            // The long window is always analyzed, so latestResult below is never null.
            var result600 = AnalyzeWindow(strategyKey, originalParameters, longWindowData, symbol, $"{availableBars}d");

            // Calculate performance trend metrics
            var trendMetrics = CalculatePerformanceTrend(result90, result250, result600);
            
            // Use the most recent (short) window for other metadata
            var latestResult = result90 ?? result250 ?? result600;
            // Only the window picked as latest can abort the whole analysis. An error in any other
            // window just zeroes its metrics through CreateError.
            if (latestResult.IsError)
                return MultiWindowAnalysisResult.CreateError(latestResult.ErrorMessage);

            // Calculate consistency score
            var consistencyScore = CalculateConsistencyScore(result90, result250, result600);

            return new MultiWindowAnalysisResult
            {
                // Primary Metrics (from most recent window)
                TotalProfit = latestResult.TotalProfit,
                ProfitFactor = latestResult.ProfitFactor,
                WinRate = latestResult.WinRate,
                TotalTrades = latestResult.TotalTrades,
                MaxDrawdown = latestResult.MaxDrawdown,

                // Current Signal Fields (from most recent window)
                CurrentSignal = latestResult.CurrentSignal,
                UnrealizedPL = latestResult.UnrealizedPL,
                HasOpenPosition = latestResult.HasOpenPosition,
                NextDayAction = latestResult.NextDayAction,

                // LastClose
                LastClose = latestResult.LastClose,

                // Multi-Window Metrics - Short window
                ProfitFactor90 = result90?.ProfitFactor ?? 0,
                WinRate90 = result90?.WinRate ?? 0,
                TotalTrades90 = result90?.TotalTrades ?? 0,
                TotalProfit90 = result90?.TotalProfit ?? 0,
                MaxDrawdown90 = result90?.MaxDrawdown ?? 0,

                // Multi-Window Metrics - Medium window
                ProfitFactor250 = result250?.ProfitFactor ?? 0,
                WinRate250 = result250?.WinRate ?? 0,
                TotalTrades250 = result250?.TotalTrades ?? 0,
                TotalProfit250 = result250?.TotalProfit ?? 0,
                MaxDrawdown250 = result250?.MaxDrawdown ?? 0,

                // Multi-Window Metrics - Long window
                ProfitFactor600 = result600?.ProfitFactor ?? 0,
                WinRate600 = result600?.WinRate ?? 0,
                TotalTrades600 = result600?.TotalTrades ?? 0,
                TotalProfit600 = result600?.TotalProfit ?? 0,
                MaxDrawdown600 = result600?.MaxDrawdown ?? 0,

                // Performance Analysis
                ConsistencyScore = consistencyScore,
                IsConsistentPerformer = consistencyScore >= 70, // 70%+ consistency threshold

                // Performance Trend Analysis
                PerformanceTrend = trendMetrics.Trend,
                PerformanceScore = trendMetrics.Score,
                TrendIndicator = trendMetrics.Indicator,

                // Configurable Window Values (for display labels)
                ActualShortWindow = shortPeriodBars,
                ActualMediumWindow = mediumPeriodBars,
                ActualLongWindow = availableBars, // Use available data, not fixed 600

                // Status
                IsError = false
            };
        }
        catch (Exception ex)
        {
            // Any failure is reported as an error result instead of propagating to the scan.
            return MultiWindowAnalysisResult.CreateError(ex.Message);
        }
    }

    /// <summary>
    /// Analyzes strategy for a specific data window
    /// </summary>
    private AnalysisResult AnalyzeWindow(string strategyKey, Dictionary<string, object> parameters, 
        List<MarketData> windowData, string symbol, string windowName)
    {
        try
        {
            // Create strategy instance for this window
            var strategyDef = StrategyRegistry.AllStrategies.FirstOrDefault(s => 
                s.StrategyKey.Equals(strategyKey, StringComparison.OrdinalIgnoreCase));
            
            if (strategyDef == null)
                return AnalysisResult.CreateError($"Strategy definition not found for {strategyKey}");
                
            // Each window backtests its own instance built from the key and parameters, not the
            // strategy object passed to Analyze.
            var strategy = StrategyFactory.CreateStrategy(strategyDef, parameters);
            if (strategy == null)
                return AnalysisResult.CreateError($"Failed to create strategy for {windowName}");
            
            // Run single window analysis
            return _singleAnalyzer.Analyze(strategy, windowData, symbol);
        }
        catch (Exception ex)
        {
            // The window label prefixes the message so the failing window can be told apart.
            return AnalysisResult.CreateError($"{windowName}: {ex.Message}");
        }
    }

    /// <summary>
    /// Calculates performance trend across time windows
    /// Determines if performance is improving, stable, or degrading over time
    /// </summary>
    private (string Trend, double Score, string Indicator) CalculatePerformanceTrend(
        AnalysisResult? result90, AnalysisResult? result250, AnalysisResult? result600)
    {
        // Extract profit factors, treating infinity as high value
        double pf90 = result90?.IsError == false ? result90.ProfitFactor : 0;
        // Missing or errored windows count as a profit factor of 0, which the branches below read
        // as no data for that window.
        double pf250 = result250?.IsError == false ? result250.ProfitFactor : 0;
        double pf600 = result600?.IsError == false ? result600.ProfitFactor : 0;
        
        // Clean up infinity values
        if (double.IsInfinity(pf90)) pf90 = 10.0;
        // Capping infinite profit factors at 10 keeps the ratio scores finite.
        if (double.IsInfinity(pf250)) pf250 = 10.0;
        if (double.IsInfinity(pf600)) pf600 = 10.0;
        
        string trend;
        string indicator;
        double score;
        
        if (pf90 == 0 && pf250 == 0 && pf600 == 0)
        {
            trend = "No Data";
            indicator = "⚪";
            score = 0;
        }
        else if (pf90 > 0 && pf250 > 0 && pf600 > 0)
        {
            // Comparisons are strict, so equal neighbouring values fall through to Stable.
            // Example: 2.0, 1.5, 1.0 scores 2.0 / 1.0 × 30 = 60.
            if (pf90 > pf250 && pf250 > pf600)
            {
                // Recent performance getting better
                trend = "Improving";
                indicator = "↗";
                score = Math.Min(100, pf90 / Math.Max(pf600, 0.1) * 30);
            }
            else if (pf90 < pf250 && pf250 < pf600)
            {
                // Recent performance getting worse
                trend = "Degrading";
                indicator = "↘";
                // Example: 1.0, 1.5, 2.0 scores 100 − 2.0 / 1.0 × 20 = 60. The floor of 0 is
                // reached once the long window is five times the short.
                score = Math.Max(0, 100 - pf600 / Math.Max(pf90, 0.1) * 20);
            }
            else
            {
                // No clear trend
                trend = "Stable";
                indicator = "➡";
                // A short-window profit factor of 4 or more reaches the cap of 100.
                score = Math.Min(100, pf90 * 25);
            }
        }
        else if (pf90 > 0)
        {
            // Reached when the short window is positive but at least one longer window is zero or
            // missing.
            trend = "Recent Only";
            indicator = "??";
            score = Math.Min(100, pf90 * 20);
        }
        else
        {
            // Reached only when the short window is zero; the better of the two longer windows
            // sets the score.
            trend = "Historical Only";
            indicator = "??";
            score = Math.Min(100, Math.Max(pf250, pf600) * 15);
        }
        
        return (trend, Math.Round(score, 1), indicator);
    }

    /// <summary>
    /// Calculates consistency score based on performance across time windows
    /// Higher score = more consistent performance over time
    /// </summary>
    private double CalculateConsistencyScore(AnalysisResult? result90, AnalysisResult? result250, AnalysisResult? result600)
    {
        try
        {
            // Extract profit factors with null safety
            double pf90 = result90?.IsError == false ? result90.ProfitFactor : 0;
            // As in the trend, missing or errored windows contribute 0 for both profit factor and
            // trade count.
            double pf250 = result250?.IsError == false ? result250.ProfitFactor : 0;
            double pf600 = result600?.IsError == false ? result600.ProfitFactor : 0;

            // Extract trade counts
            int trades90 = result90?.IsError == false ? result90.TotalTrades : 0;
            int trades250 = result250?.IsError == false ? result250.TotalTrades : 0;
            int trades600 = result600?.IsError == false ? result600.TotalTrades : 0;

            // Handle infinity values
            if (double.IsInfinity(pf90)) pf90 = 10.0;
            if (double.IsInfinity(pf250)) pf250 = 10.0;
            if (double.IsInfinity(pf600)) pf600 = 10.0;

            // Calculate consistency components
            double profitabilityConsistency = CalculateProfitabilityConsistency(pf90, pf250, pf600);
            // The component ranges differ: profitability 0–100, stability at most 25, and trade
            // count 0–20. A window with no trades forces the trade-count part to 0.
            double tradeCountConsistency = CalculateTradeCountConsistency(trades90, trades250, trades600);
            // Example: three windows at PF 1.5 with 10 trades each give 100, 25 and 20, so 50 +
            // 7.5 + 4 = 61.5.
            double stabilityScore = CalculateStabilityScore(pf90, pf250, pf600);

            // Weight the components
            double overallConsistency = (profitabilityConsistency * 0.5) + 
                                       (stabilityScore * 0.3) + 
                                       (tradeCountConsistency * 0.2);

            // Ensure score is within reasonable bounds
            return Math.Round(Math.Max(0, Math.Min(100, overallConsistency)), 1);
        }
        catch (Exception)
        {
            // An exception yields 0 so the rest of the analysis still completes.
            return 0;
        }
    }

    /// <summary>
    /// Calculates how consistently profitable the strategy is across time windows
    /// </summary>
    private double CalculateProfitabilityConsistency(double pf90, double pf250, double pf600)
    {
        // Profitable means strictly above 1.0; a PF of exactly 1.0 does not count.
        int profitableWindows = 0;
        
        // Count how many windows are profitable (PF > 1.0)
        if (pf90 > 1.0) profitableWindows++;
        if (pf250 > 1.0) profitableWindows++;
        if (pf600 > 1.0) profitableWindows++;
        
        // Base score from profitable window percentage
        double baseScore = (profitableWindows / 3.0) * 80; // Max 80 points
        
        // Example: two profitable windows give 53.3 + 20 = 73.3 before the bonus. Three give 100,
        // which the cap already holds.
        if (profitableWindows > 0) baseScore += 20; // 20 points for having any profitable windows
        
        // Additional bonus for consistency (similar PF across windows)
        if (profitableWindows >= 2)
        {
            var profitableVals = new[] { pf90, pf250, pf600 }
                .Where(pf => pf > 1.0)
                .ToArray();
                
            if (profitableVals.Length >= 2)
            {
                double avgPF = profitableVals.Average();
                // This is the population variance of the profitable values. Example: 1.2 and 2.0
                // average 1.6 with variance 0.16, so the bonus is 19.2. The bonus drops to 0 at a
                // variance of 4.
                double variance = profitableVals.Sum(pf => Math.Pow(pf - avgPF, 2)) / profitableVals.Length;
                double consistencyBonus = Math.Max(0, 20 - (variance * 5)); // Reward low variance
                baseScore += consistencyBonus;
            }
        }
        
        // Three profitable windows always end at 100, so the bonus only moves two-window scores.
        return Math.Min(100, baseScore);
    }

    /// <summary>
    /// Calculates consistency in trade frequency across time windows
    /// </summary>
    private double CalculateTradeCountConsistency(int trades90, int trades250, int trades600)
    {
        // Reward strategies that trade consistently across time frames
        int minTrades = Math.Min(Math.Min(trades90, trades250), trades600);
        
        // Need at least 3 trades in each window to be consistent
        if (minTrades < 3) return 0;
        
        // Max 20 points for consistent trade activity
        if (minTrades >= 8) return 20; // 8+ trades per window
        return (minTrades * 2.5); // Linear scale from 7.5 to 17.5
    }

    /// <summary>
    /// Calculates stability score based on performance variation across time windows
    /// </summary>
    private double CalculateStabilityScore(double pf90, double pf250, double pf600)
    {
        // Only positive profit factors count, so missing windows are left out instead of pulling
        // the mean down.
        var nonZeroValues = new[] { pf90, pf250, pf600 }.Where(pf => pf > 0).ToArray();
        
        // Fewer than two values cannot vary, so a fixed 10 is returned.
        if (nonZeroValues.Length < 2) return 10; // Low stability if insufficient data
        
        // Calculate coefficient of variation (lower = more stable)
        double mean = nonZeroValues.Average();
        if (mean == 0) return 0;
        
        // This is the population standard deviation. Example: 1.0 and 3.0 give mean 2, deviation
        // 1, CV 0.5 and a score of 15. Any CV of 1 or more hits the floor of 5.
        double stdDev = Math.Sqrt(nonZeroValues.Sum(pf => Math.Pow(pf - mean, 2)) / nonZeroValues.Length);
        double coefficientOfVariation = stdDev / mean;
        
        // Convert to 5-25 point scale (lower CV = higher stability score)
        return Math.Max(5, 25 - (coefficientOfVariation * 20));
    }
}

/// <summary>
/// Result of analyzing a strategy over a specific time window
/// </summary>
public class AnalysisResult
{
    // Performance Metrics
    public double TotalProfit { get; set; }
    /// <summary>
    /// This can be positive infinity as passed through by SingleWindowAnalyzer; the multi-window
    /// scores cap it at 10.
    /// </summary>
    public double ProfitFactor { get; set; }
    public double WinRate { get; set; }
    public int TotalTrades { get; set; }
    public double MaxDrawdown { get; set; }

    // Current Signal Fields
    public string CurrentSignal { get; set; }
    public double UnrealizedPL { get; set; }
    public bool HasOpenPosition { get; set; }
    public string NextDayAction { get; set; }

    // Status
    public bool IsError { get; set; }
    public string? ErrorMessage { get; set; }

    // LastClose
    public double LastClose { get; set; }

    /// <summary>
    /// Creates an error result with specified message
    /// </summary>
    public static AnalysisResult CreateError(string message)
    {
        // Metrics are zeroed, so a caller reading them without checking IsError sees a profit
        // factor of 0 and no trades.
        return new AnalysisResult
        {
            IsError = true,
            ErrorMessage = message,
            TotalProfit = 0,
            ProfitFactor = 0,
            WinRate = 0,
            TotalTrades = 0,
            MaxDrawdown = 0,
            CurrentSignal = $"Error: {message}",
            UnrealizedPL = 0,
            HasOpenPosition = false,
            NextDayAction = "Error",
            LastClose = 0
        };
    }
}
