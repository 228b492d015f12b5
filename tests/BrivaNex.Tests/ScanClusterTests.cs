using BrivaNex.Analysis;
using BrivaNex.Models;
using Xunit;

namespace BrivaNex.Tests;

public class ScanClusterTests
{
    /// <summary>Daily random walk with the given typical daily move (fraction of price).</summary>
    private static List<MarketData> Walk(int seed, double move)
    {
        var random = new Random(seed);
        var bars = new List<MarketData>();
        double close = 100;
        for (int i = 0; i < 300; i++)
        {
            double open = close;
            close = open * (1 + move * (random.NextDouble() * 2 - 1));
            bars.Add(new MarketData
            {
                DateTime = new DateTime(2023, 1, 2).AddDays(i), Open = open, Close = close,
                High = Math.Max(open, close) * (1 + move / 2), Low = Math.Min(open, close) * (1 - move / 2),
                Volume = 1000 + random.Next(500)
            });
        }
        return bars;
    }

    [Fact]
    public void Cluster_analysis_groups_calm_and_wild_symbols_apart()
    {
        var data = new Dictionary<string, List<MarketData>>();
        for (int i = 0; i < 4; i++)
        {
            data["CALM" + i] = Walk(i, 0.002);
            data["WILD" + i] = Walk(10 + i, 0.06);
        }
        var symbols = data.Keys.ToList();

        // As ClusteredIftScan does: discover clusters over the whole universe.
        var manager = new TechnicalClusterManager();
        manager.DiscoverClusters(symbols, s => data[s], 8);
        var ids = symbols.ToDictionary(s => s, manager.GetClusterIdForSymbol);
        Assert.Single(ids.Where(p => p.Key.StartsWith("CALM")).Select(p => p.Value).Distinct());
        Assert.Single(ids.Where(p => p.Key.StartsWith("WILD")).Select(p => p.Value).Distinct());
        Assert.NotEqual(ids["CALM0"], ids["WILD0"]);
    }
}
