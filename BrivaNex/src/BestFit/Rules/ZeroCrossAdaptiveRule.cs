/*
 * Trades crosses of a main series through a midline, which is the per-bar average of an upper and
 * a lower series. All three are looked up by name in allSeries, and if any name is missing no
 * trades come back. A long opens on an up-cross and closes on a down-cross; a short does the
 * reverse. Each side is tracked separately at bar closes, and a position still open is closed at
 * the last bar.
 */
using BrivaNex.Models;
using BrivaNex.Backtest;
using System.Collections.Generic;
using System.Linq;

namespace BrivaNex.BestFit.Rules;

internal sealed class ZeroCrossAdaptiveRule : IIndicatorRuleMultiSeries
{
    public string Name { get; }
    private readonly bool _tradeLong, _tradeShort;

    public ZeroCrossAdaptiveRule(string name, bool tradeLong, bool tradeShort)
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
        // Need all three series
        if (!allSeries.TryGetValue(mainPlot, out var mainV) ||
            !allSeries.TryGetValue(upperPlot, out var upV) ||
            !allSeries.TryGetValue(lowerPlot, out var loV))
            return new List<Trade>();

        // compute midline
        var mid = upV.Zip(loV, (u, l) => double.IsNaN(u) || double.IsNaN(l) ? double.NaN : (u + l) / 2.0).ToList();

        var trades = new List<Trade>();
        Trade? longTrade = null, shortTrade = null;

        // same cross‐logic as ZeroCrossRule, but use mid[i]
        for (int i = 1; i < bars.Count && i < mainV.Count; i++)
        {
            // mid is as long as the shorter band series; for example, bands 80 and 20 give 50. A
            // NaN in either band makes that bar's midline NaN, and the bar is skipped.
            if (double.IsNaN(mainV[i - 1]) || double.IsNaN(mainV[i]) || double.IsNaN(mid[i]))
                continue;

            double ml = mid[i];
            if (_tradeLong)
            {
                // Example against a midline of 50: main 45 then 55 opens a long. Then 55 then 48
                // closes the long and, if shorts are enabled, opens a short on the same bar.
                if (longTrade == null && mainV[i - 1] <= ml && mainV[i] > ml)
                    longTrade = OpenTrade(bars[i], PositionType.Long);
                else if (longTrade != null && mainV[i - 1] >= ml && mainV[i] < ml)
                {
                    CloseTrade(longTrade, bars[i], trades);
                    longTrade = null;
                }
            }
            if (_tradeShort)
            {
                if (shortTrade == null && mainV[i - 1] >= ml && mainV[i] < ml)
                    shortTrade = OpenTrade(bars[i], PositionType.Short);
                else if (shortTrade != null && mainV[i - 1] <= ml && mainV[i] > ml)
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
