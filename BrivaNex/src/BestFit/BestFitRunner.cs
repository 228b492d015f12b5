/*
 * Runs a CMO parameter sweep over all supplied bars and shows the winner in a modal message box
 * owned by the given window. Only Period has a real range (5 to 30 in steps of 5); the three level
 * entries have equal min and max. The winning Period chooses a style label, and the metric value
 * is shown to two decimals.
 */
using System.Collections.Generic;
using System.Windows;
using BrivaNex.Models;   // MarketData
using BrivaNex.BestFit;
using Skender.Stock.Indicators;
using BrivaNex.Backtest;

namespace BrivaNex.BestFit
{
    // BestFitRunner.cs
    public static class BestFitRunner
    {
        public static void Run(List<MarketData> bars, Window owner)
        {
            // CMO baseline
            var grid = new Dictionary<string, (int min, int max, int step)>
        {
            { "Period", (5, 30, 5) },
            { "ResistanceLevel", (50, 50, 1) },
            { "SupportLevel",    (-50,-50,1) },
            { "MidlineLevel",    (0, 0, 1) }
        };

            var opt = new BestFitOptimizer();
            var result = opt.FindBest(
                indicatorName: "CMO",
                data: bars,
                grid: grid,
                testBars: bars.Count,
                metric: Metric.Sharpe
            );

            string style = InferStyle(result.Parameters["Period"]);
            MessageBox.Show(owner,
                $"Suggested Period: {result.Parameters["Period"]}\n" +
                $"Sharpe (proxy):   {result.MetricValue:0.00}\n" +
                $"Likely style:     {style}",
                "Best-Fit (CMO)");
        }

        /// <summary>
        /// The split is a strict less-than, so a Period of 15 gives Mean-Reversion and 20 gives
        /// Trend-Following.
        /// </summary>
        private static string InferStyle(int period) =>
            period < 20 ? "Mean-Reversion" : "Trend-Following";
    }
}
