using System.Collections.Generic;
using System.Linq;

namespace BrivaNex.AlgoSetup.WindowOptimizer
{
    // ---------------------------------------------------------------
    // OOS slice result — one per OOS window
    // ---------------------------------------------------------------
    public class WfoSliceResult
    {
        public System.DateTime IsStart { get; set; }
        public System.DateTime IsEnd { get; set; }
        public System.DateTime OosStart { get; set; }
        public System.DateTime OosEnd { get; set; }
        public Dictionary<string, int> BestParams { get; set; }
        public double OosScore { get; set; }
        public int OosTrades { get; set; }
        public double OosPL { get; set; }
        /// <summary>
        /// Only a strictly positive OosPL counts, so a break-even window of 0 is not positive.
        /// </summary>
        public bool IsPositive => OosPL > 0;
        /// <summary>
        /// Starts as "" rather than null.
        /// </summary>
        public string Method { get; set; } = "";

        // Raw OOS trade list
        public List<BrivaNex.Backtest.Trade> OosTrades_Raw { get; set; } = new();
    }

    // ---------------------------------------------------------------
    // Combination result — one per (lookbackDays × oosDays)
    // ---------------------------------------------------------------
    public class WfoCombinationResult
    {
        public int LookbackDays { get; set; }          // rolling window size
        public int OosDays { get; set; }
        public int WindowsRun { get; set; }
        public List<WfoSliceResult> Slices { get; set; } = new();

        // Aggregate metrics
        public double AvgOosScore { get; set; }
        public double MinOosScore { get; set; }
        public double PctPositive { get; set; }       // % of OOS windows profitable
        public double AvgOosTrades { get; set; }
        public double TotalOosPL { get; set; }
        public double OosSQN { get; set; }            // SQN across all raw OOS trades
        public double OosPF { get; set; }             // Profit Factor across all raw OOS trades
        public double AvgTradePerWindow { get; set; }
        public int TotalOosTrades { get; set; }       // Sum of all OOS trades across windows
        public double AvgTradeSize { get; set; }      // Average $ per trade
        public double OosPLLong { get; set; }         // P&L from long OOS trades only
        public double OosPLShort { get; set; }        // P&L from short OOS trades only
        public int LongTradeCount { get; set; }       // Count of long OOS trades
        public int ShortTradeCount { get; set; }      // Count of short OOS trades

        // Ranking
        public int ScoreRank { get; set; }
        public int ConsistencyRank { get; set; }
        public int CombinedRank { get; set; }

        public bool IsRecommended { get; set; }

        /// <summary>
        /// Reads the best settings of the final entry in Slices, so list order decides which
        /// settings are reported. For example, {"Fast"=10, "Slow"=30} becomes "Fast=10, Slow=30",
        /// in the dictionary's enumeration order. A null or empty Slices gives "".
        /// </summary>
        public string LatestBestParams =>
            Slices?.Count > 0
                ? string.Join(", ", Slices.Last().BestParams.Select(kv => $"{kv.Key}={kv.Value}"))
                : "";

        /// <summary>
        /// Gives "" when Slices is null or empty, or when the final slice's Method is null.
        /// </summary>
        public string LatestMethod =>
            Slices?.Count > 0 ? Slices.Last().Method ?? "" : "";
    }
}
