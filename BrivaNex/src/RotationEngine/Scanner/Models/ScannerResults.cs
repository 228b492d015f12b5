using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivaNex.RotationEngine.Scanner.Models
{
    /// <summary>
    /// Results from an offset scanner analysis and parameter optimization
    /// </summary>
    public class ScannerResults
    {
        /// <summary>
        /// Individual watchlist results
        /// </summary>
        public List<WatchlistResult> Results { get; set; } = new List<WatchlistResult>();
        
        /// <summary>
        /// Total number of watchlists scanned
        /// </summary>
        public int TotalWatchlists { get; set; }
        
        /// <summary>
        /// Number of successful scans
        /// </summary>
        public int SuccessfulScans => Results.Count(r => r.IsSuccessful);
        
        /// <summary>
        /// Number of failed scans
        /// </summary>
        public int FailedScans => Results.Count(r => !r.IsSuccessful);
        
        /// <summary>
        /// Success rate as percentage
        /// </summary>
        public double SuccessRate => TotalWatchlists > 0 ? (double)SuccessfulScans / TotalWatchlists * 100 : 0;
        
        /// <summary>
        /// Scan duration
        /// </summary>
        public TimeSpan ScanDuration { get; set; }
        
        /// <summary>
        /// Timestamp when scan was completed
        /// </summary>
        public DateTime ScanCompleted { get; set; } = DateTime.Now;
        
        /// <summary>
        /// Configuration used for the scan
        /// </summary>
        public ScannerConfiguration Configuration { get; set; } = new ScannerConfiguration();
        
        /// <summary>
        /// Get results sorted by specified metric
        /// </summary>
        /// <param name="sortBy">Metric to sort by (CAGR, MaxDrawdown, WinRate, FinalValue, etc.)</param>
        /// <param name="ascending">Sort order</param>
        /// <returns>Sorted results</returns>
        public List<WatchlistResult> GetSortedResults(string sortBy = "CAGR", bool ascending = false)
        {
            // Keys are matched case-insensitively via ToUpper, so "cagr" and "CAGR" select the
            // same ordering. An unrecognised key falls through to the default arm and returns the
            // live Results list itself, not a copy, so callers that modify it change this object's
            // results.
            var sortedResults = sortBy.ToUpper() switch
            {
                "CAGR" => ascending ? Results.OrderBy(r => r.CAGR).ToList() : Results.OrderByDescending(r => r.CAGR).ToList(),
                "MAXDRAWDOWN" => ascending ? Results.OrderBy(r => r.MaxDrawdown).ToList() : Results.OrderByDescending(r => r.MaxDrawdown).ToList(),
                "WINRATE" => ascending ? Results.OrderBy(r => r.WinRate).ToList() : Results.OrderByDescending(r => r.WinRate).ToList(),
                "FINALVALUE" => ascending ? Results.OrderBy(r => r.FinalValue).ToList() : Results.OrderByDescending(r => r.FinalValue).ToList(),
                "WATCHLISTNAME" => ascending ? Results.OrderBy(r => r.WatchlistName).ToList() : Results.OrderByDescending(r => r.WatchlistName).ToList(),
                "LASTTRADEDATE" => ascending ? Results.OrderBy(r => r.LastTradeDate ?? DateTime.MinValue).ToList() : Results.OrderByDescending(r => r.LastTradeDate ?? DateTime.MinValue).ToList(),
                "OFFSETDAYS" => ascending ? Results.OrderBy(r => r.OffsetDays).ToList() : Results.OrderByDescending(r => r.OffsetDays).ToList(),
                "DAYSTONEXTTRADE" => ascending ? Results.OrderBy(r => r.DaysToNextTrade ?? int.MaxValue).ToList() : Results.OrderByDescending(r => r.DaysToNextTrade ?? int.MaxValue).ToList(),
                _ => Results
            };
            
            // Every recognised key produces a new list, so sorting never reorders Results; only
            // the default arm shares the underlying list.
            return sortedResults;
        }
        
        /// <summary>
        /// Get top performing watchlists
        /// </summary>
        /// <param name="count">Number of top performers to return</param>
        /// <returns>Top performing results</returns>
        public List<WatchlistResult> GetTopPerformers(int count = 10)
        {
            // Failed runs are excluded before ranking, because their CAGR reads as 0 when the
            // metric is missing and would otherwise mix with genuine zero returns. A count of zero
            // or less yields an empty list.
            return Results.Where(r => r.IsSuccessful)
                         .OrderByDescending(r => r.CAGR)
                         .Take(count)
                         .ToList();
        }
        
        /// <summary>
        /// Get watchlists with upcoming trades
        /// </summary>
        /// <param name="daysAhead">Maximum days to next trade</param>
        /// <returns>Results with trades within specified days</returns>
        public List<WatchlistResult> GetUpcomingTrades(int daysAhead = 30)
        {
            // Runs with no next trade are dropped here rather than treated as far away, and the
            // result is ordered soonest first. A negative daysAhead keeps only runs whose
            // DaysToNextTrade is at or below that negative value.
            return Results.Where(r => r.IsSuccessful && r.DaysToNextTrade.HasValue && r.DaysToNextTrade.Value <= daysAhead)
                         .OrderBy(r => r.DaysToNextTrade.Value)
                         .ToList();
        }
        
        /// <summary>
        /// Gets performance statistics by strategy
        /// </summary>
        /// <returns>Dictionary of strategy names and their average performance</returns>
        public Dictionary<string, (double AvgCAGR, int Count)> GetStrategyStats()
        {
            // Only successful runs are averaged, so each group has at least one element and
            // Average never throws on an empty group. Runs whose strategy name was never set are
            // grouped together under the empty string key.
            return Results.Where(r => r.IsSuccessful)
                         .GroupBy(r => r.StrategyName)
                         .ToDictionary(g => g.Key, 
                                     g => (g.Average(r => r.CAGR), g.Count()));
        }
        
        /// <summary>
        /// Gets performance statistics by allocation method
        /// </summary>
        /// <returns>Dictionary of allocation methods and their average performance</returns>
        public Dictionary<string, (double AvgCAGR, int Count)> GetAllocationStats()
        {
            // Follows the same rules as the strategy grouping: failed runs are skipped, and an
            // unset method is grouped under the empty string key.
            return Results.Where(r => r.IsSuccessful)
                         .GroupBy(r => r.AllocationMethod)
                         .ToDictionary(g => g.Key, 
                                     g => (g.Average(r => r.CAGR), g.Count()));
        }
        
        /// <summary>
        /// Gets offset distribution statistics
        /// </summary>
        /// <returns>Dictionary of offset days and their frequency</returns>
        public Dictionary<int, int> GetOffsetDistribution()
        {
            // Unlike the other statistics, this counts failed runs as well, so the counts add up
            // to Results.Count. For example, three runs at offset 5, one of them failed, give the
            // entry 5 -> 3.
            return Results.GroupBy(r => r.OffsetDays)
                         .ToDictionary(g => g.Key, g => g.Count());
        }
    }
}
