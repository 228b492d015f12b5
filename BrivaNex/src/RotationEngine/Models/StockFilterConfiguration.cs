using System.Collections.Generic;

namespace BrivaNex.RotationEngine.Models
{
    /// <summary>
    /// Stock-level filters: a ranked stock is bought only if it passes every enabled filter;
    /// ranks below MaxRankDepth are never bought.
    /// </summary>
    public class StockFilterConfiguration
    {
        /// <summary>
        /// Each read builds a new instance, so a caller can change the result without affecting
        /// later reads of Default.
        /// </summary>
        public static StockFilterConfiguration Default => new StockFilterConfiguration();

        /// <summary>
        /// Enabled is separate from the per-filter flags. GetActiveFilters reads only the
        /// per-filter flags, so it can list filters while Enabled is false.
        /// </summary>
        public bool Enabled { get; set; }
        /// <summary>Index that relative strength is measured against</summary>
        public string FilterIndex { get; set; } = "NIFTY";

        public bool AbsoluteMomentumEnabled { get; set; }
        public int AbsoluteMomentumPeriod { get; set; } = 50;
        public bool RelativeStrengthEnabled { get; set; }
        public int RelativeStrengthPeriod { get; set; } = 50;

        public bool ADXRangeEnabled { get; set; }
        public int ADXPeriod { get; set; } = 14;
        public double ADXMin { get; set; } = 20;
        public double ADXMax { get; set; } = 50;

        public bool TrendFilterEnabled { get; set; }
        public string TrendFilterMAType { get; set; } = "SMA";
        public int TrendFilterPeriod { get; set; } = 50;
        public bool TrendFilterRequireAboveMA { get; set; } = true;

        public int MaxRankDepth { get; set; } = 3;

        public List<string> GetActiveFilters()
        {
            var active = new List<string>();
            if (AbsoluteMomentumEnabled) active.Add($"AbsMom({AbsoluteMomentumPeriod})");
            if (RelativeStrengthEnabled) active.Add($"RS vs {FilterIndex}({RelativeStrengthPeriod})");
            // With the defaults this reads "ADX(14) 20-50". The doubles are formatted with the
            // current culture, so the separator in a value like 20.5 can differ between machines.
            if (ADXRangeEnabled) active.Add($"ADX({ADXPeriod}) {ADXMin}-{ADXMax}");
            // With the defaults this reads "Above SMA(50)". When TrendFilterRequireAboveMA is
            // false it reads "Below SMA(50)".
            if (TrendFilterEnabled) active.Add($"{(TrendFilterRequireAboveMA ? "Above" : "Below")} {TrendFilterMAType}({TrendFilterPeriod})");
            return active;
        }
    }

    /// <summary>
    /// How often each rank was bought with the stock filters on
    /// </summary>
    public class StockFilterSummary
    {
        public bool FilteringEnabled { get; set; }
        public List<string> ActiveFilters { get; set; } = new List<string>();
        public int Rank1Selected { get; set; }
        public int Rank2Selected { get; set; }
        public int Rank3Selected { get; set; }
        public int RankNSelected { get; set; }
        public int NoStockQualified { get; set; }
    }
}
