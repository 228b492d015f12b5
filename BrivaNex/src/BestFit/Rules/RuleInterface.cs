using System.Collections.Generic;
using BrivaNex.Backtest;
using BrivaNex.Models;

namespace BrivaNex.BestFit.Rules
{
    /// <summary>
    /// Single-series rule interface: 
    ///   bars — full bar list
    ///   series — the one indicator for this calculation pass
    ///   parms  — integer parameters for the rule (e.g. {"Period": 14})
    /// </summary>
    public interface IIndicatorRule
    {
        string Name { get; }  // rule name (e.g. "CCI_Cross")
        /// <summary>
        /// Series is expected to be index-aligned with bars.
        /// </summary>
        List<Trade> Run(
            List<MarketData> bars,
            List<double> series,
            Dictionary<string, int> parms   // e.g. {"Period":14, "Oversold":-150....}
        );
    }

    /// <summary>
    /// Multi-series rule interface (e.g. VWAP bands):
    ///   bars — full bar list
    ///   allSeries — dictionary { plotName -> double[] }
    ///   mainPlot, upperPlot, lowerPlot — which keys to use
    ///   parms — integer parameters
    /// </summary>
    public interface IIndicatorRuleMultiSeries
    {
        string Name { get; }
        List<Trade> Run(
            List<MarketData> bars,
            Dictionary<string, List<double>> allSeries,
            string mainPlot,
            string upperPlot,
            string lowerPlot,
            Dictionary<string, int> parms    // e.g. {"VWAPPeriod":30, "OversoldPct":15, "OverboughtPct":85, "ConfW":5}
        );
    }
}
