/*
 * Contract for signal methods that read a main plot and upper and lower plots by name from a
 * shared series dictionary, and turn the bars into a list of closed trades.
 */
using System.Collections.Generic;
using BrivaNex.Backtest;
using BrivaNex.Models;

namespace BrivaNex.AlgoSetup.Methods
{
    /// <summary>Multi-series signal method — main + upper + lower line.</summary>
    public interface ISignalMethodMultiSeries
    {
        string Name { get; }

        List<Trade> Run(
            List<MarketData>        bars,
            Dictionary<string,List<double>> allSeries,
            string mainPlot,
            string upperPlot,
            string lowerPlot,
            Dictionary<string,int>  parms);
    }
}
