using System;
using System.Collections.Generic;

namespace BrivaNex.Backtest
{
    /// <summary>
    /// Holds optimized parameters for WFO strategy
    /// </summary>
    public class OptimizedParams
    {
        public Dictionary<string, object> Parameters { get; set; } = new();
        public double OptimizationProfit { get; set; }
        public DateTime OptimizationDate { get; set; }
    }
}
