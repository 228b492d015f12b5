/*
 * Trades a main series against per-bar upper and lower band series, each looked up by name in
 * allSeries; if any of the three names is missing, no trades come back. A long opens when main
 * crosses up through the lower band and closes when it crosses down through the upper band. A
 * short opens on that down-cross and closes on the up-cross. The two sides are separate, and a
 * position still open is closed at the last bar.
 */
using BrivaNex.Models;
using BrivaNex.Backtest;
using System.Collections.Generic;

namespace BrivaNex.BestFit.Rules;

internal sealed class OBOSAdaptiveRule : IIndicatorRuleMultiSeries
{
    public string Name { get; }
    private readonly bool _tradeLong, _tradeShort;

    public OBOSAdaptiveRule(string name, bool tradeLong, bool tradeShort)
    {
        Name = name;
        _tradeLong = tradeLong;
        _tradeShort = tradeShort;
    }

    public List<Trade> Run(
        List<MarketData> bars,
        Dictionary<string, List<double>> allSeries,
        string mainPlot,
        string upperPlot,
        string lowerPlot,
        Dictionary<string, int> parms)
    {
        if (!allSeries.TryGetValue(mainPlot, out var mainV) ||
            !allSeries.TryGetValue(upperPlot, out var upV) ||
            !allSeries.TryGetValue(lowerPlot, out var loV))
            return new List<Trade>();

        var trades = new List<Trade>();
        Trade? longTrade = null, shortTrade = null;

        // Long: enter on cross up through lower band, exit on cross down through upper band
        // Short: the mirror image
        for (int i = 1; i < bars.Count && i < mainV.Count; i++)
        {
            // The bands are read only at the current bar, so a cross compares the previous main
            // value with the current band. A NaN in either band or in either main value skips the
            // bar.
            if (double.IsNaN(mainV[i - 1]) || double.IsNaN(mainV[i])
                || double.IsNaN(upV[i]) || double.IsNaN(loV[i]))
                continue;

            double U = loV[i], O = upV[i];

            if (_tradeLong)
            {
                // Example with lower 30 and upper 70: main 28 then 35 opens a long. Later, 72 then
                // 65 closes it and, if shorts are enabled, opens a short on the same bar.
                if (longTrade == null && mainV[i - 1] <= U && mainV[i] > U)
                    longTrade = OpenTrade(bars[i], PositionType.Long);
                else if (longTrade != null && mainV[i - 1] >= O && mainV[i] < O)
                {
                    CloseTrade(longTrade, bars[i], trades);
                    longTrade = null;
                }
            }
            if (_tradeShort)
            {
                if (shortTrade == null && mainV[i - 1] >= O && mainV[i] < O)
                    shortTrade = OpenTrade(bars[i], PositionType.Short);
                else if (shortTrade != null && mainV[i - 1] <= U && mainV[i] > U)
                {
                    CloseTrade(shortTrade, bars[i], trades);
                    shortTrade = null;
                }
            }
        }

        if (longTrade != null) CloseTrade(longTrade, bars[^1], trades);
        if (shortTrade != null) CloseTrade(shortTrade, bars[^1], trades);
        return trades;
    }

    private static Trade OpenTrade(MarketData bar, PositionType dir) => new Trade
    {
        EntryTime = bar.DateTime,
        EntryPrice = bar.Close,
        PositionType = dir,
        Quantity = 1
    };
    private static void CloseTrade(Trade tr, MarketData bar, List<Trade> list)
    {
        tr.ExitTime = bar.DateTime;
        tr.ExitPrice = bar.Close;
        list.Add(tr);
    }
}
