using System.Data;
using System.Reflection;
using BrivaNex.Models;
using BrivaNex.ScanEngine;
using Xunit;

namespace BrivaNex.Tests;

/// <summary>
/// Each scan is taken from the registry and started through ConcurrentScanManager as the Watchlist
/// window's Start Scan does, over a HIT symbol whose bars meet the scanned condition and a MISS one.
/// </summary>
public class ScanTests
{
    private static MarketData Bar(DateTime t, double o, double h, double l, double c) =>
        new() { DateTime = t, Open = o, High = h, Low = l, Close = c, Volume = 1000 };

    /// <summary>n five-minute bars from 09:15 on the given day, each from close(i) with a spread of 0.5.</summary>
    private static List<MarketData> Session(DateTime day, int n, Func<int, double> close) =>
        Enumerable.Range(0, n).Select(i => Bar(day.AddMinutes(555 + 5 * i), close(i), close(i) + 0.5, close(i) - 0.5, close(i))).ToList();

    /// <summary>Four sessions ranging 90..110 and closing at 100: the magic levels are then 90 and 110.</summary>
    private static List<MarketData> FlatDays(DateTime firstDay, int days) =>
        Enumerable.Range(0, days).SelectMany(d => Enumerable.Range(0, 25)
            .Select(i => Bar(firstDay.AddDays(d).AddMinutes(555 + 5 * i), 100, 110, 90, 100))).ToList();

    private static readonly Dictionary<string, Func<bool, List<MarketData>>> Bars = new()
    {
        // HIT trades above the 09:15-09:45 range at 10:00.
        ["Opening Range Breakout"] = hit => Session(DateTime.Today, 30, i => hit && i == 9 ? 102 : 100),
        // HIT opens today above the sell level (gap up), MISS stays inside the levels.
        ["ID-MagicLevels"] = hit => FlatDays(DateTime.Today.AddDays(-4), 4).Concat(Session(DateTime.Today, 10, i => hit ? 120 : 100)).ToList(),
        // HIT rises in a straight line, MISS falls.
        ["Regime Walker"] = hit => Enumerable.Range(0, 60).Select(i => 100 + (hit ? i : -i))
            .Select((c, i) => Bar(new DateTime(2024, 1, 1).AddDays(i), c, c + 1, c - 1, c)).ToList(),
    };

    private static DataTable Execute(string scanName, Dictionary<string, List<MarketData>> data)
    {
        var manager = ConcurrentScanManager.Instance;
        var watchlist = new WatchlistCollection("W");
        foreach (var symbol in data.Keys) watchlist.Items.Add(new WatchlistItem(symbol));
        var session = manager.StartScanAsync(scanName, manager.GetScanManager().GetScanByName(scanName), watchlist, data).Result;
        // Clustered scans finish only after the clustering, on a later pass
        Assert.True(SpinWait.SpinUntil(() => session.Status == ScanStatus.Completed, TimeSpan.FromSeconds(30)), session.ErrorMessage);
        return session.Results;
    }

    private static string Cell(DataTable table, string symbol, string column) =>
        table.Rows.Cast<DataRow>().FirstOrDefault(r => (string)r["Symbol"] == symbol)?[column]?.ToString();

    [Theory]
    [InlineData("Opening Range Breakout", "Breakout", "UP", null)]
    [InlineData("ID-MagicLevels", "DayType", "GAP UP", "INSIDE")]
    [InlineData("Regime Walker", "Bias", "BULLISH", "BEARISH")]
    public void ScanFlagsTheSymbolWhoseBarsMeetItsCondition(string scanName, string column, string hit, string miss)
    {
        var table = Execute(scanName, new() { ["HIT"] = Bars[scanName](true), ["MISS"] = Bars[scanName](false) });
        Assert.Equal(hit, Cell(table, "HIT", column));
        Assert.Equal(miss, Cell(table, "MISS", column));
    }

    [Fact]
    public void MagicLevelsLeavesTheDayTypeBlankWhenTheLatestSessionIsBeforeToday()
    {
        // The latest session is yesterday's: it feeds today's levels and is not classified against them.
        var bars = FlatDays(DateTime.Today.AddDays(-5), 4).Concat(Session(DateTime.Today.AddDays(-1), 10, i => 120)).ToList();
        var table = Execute("ID-MagicLevels", new() { ["HIT"] = bars });
        Assert.Equal("", Cell(table, "HIT", "DayType"));
    }

    [Fact]
    public void ScanKeepsARowForASymbolWithoutDataAfterTypedColumns()
    {
        // SHORT has too few bars for a pattern but fixes the typed layout; NODATA comes after it with no bars.
        var table = Execute("ML Bullish HS", new() { ["SHORT"] = Session(DateTime.Today, 10, i => 100), ["NODATA"] = new() });
        Assert.Equal("NA", Cell(table, "NODATA", "PatternDate"));
        Assert.Equal("", Cell(table, "NODATA", "Strict85"));
    }

    [Fact]
    public void MagicLevelsStatsAreGeneratedPerDayStoredAndShownByTheViewer()
    {
        var day = new DateTime(2024, 3, 4);
        // Six sessions: two have four sessions before them. On the last one BRKHIT breaks above 110
        // after a 105 open and closes at 112; FLATSYM stays inside.
        var data = new Dictionary<string, List<MarketData>>
        {
            ["BRKHIT"] = FlatDays(day, 5).Concat(Session(day.AddDays(5), 25, i => i == 0 ? 105 : 112)).ToList(),
            ["FLATSYM"] = FlatDays(day, 6),
        };
        var generated = Execute("ID-MagicLevels Stats Generator", data);
        Assert.Equal("2", Cell(generated, "BRKHIT", "Days"));
        Assert.Equal($"{0.5:P0}", Cell(generated, "BRKHIT", "BRK UP"));
        Assert.Equal($"{1.0:P0}", Cell(generated, "FLATSYM", "INSIDE"));

        // The viewer reads the stored rows back without bars of its own.
        var shown = Execute("ID-MagicLevels Stats Viewer", new() { ["BRKHIT"] = data["BRKHIT"], ["FLATSYM"] = data["FLATSYM"] });
        Assert.Equal(generated.Rows.Cast<DataRow>().Select(r => string.Join(",", r.ItemArray)),
            shown.Rows.Cast<DataRow>().Select(r => string.Join(",", r.ItemArray)));
    }

    /// <summary>HIT climbs for 200 bars then drops hard; MISS is its mirror (overbought at the end).</summary>
    private static Dictionary<string, List<MarketData>> TurningTrends() => new()
    {
        ["HIT"] = Enumerable.Range(0, 210).Select(i => i < 200 ? 100.0 + i : 300 - 6 * (i - 199))
            .Select((c, i) => Bar(new DateTime(2023, 1, 1).AddDays(i), c, c + 1, c - 1, c)).ToList(),
        ["MISS"] = Enumerable.Range(0, 210).Select(i => i < 200 ? 300.0 - i : 101 + 6 * (i - 199))
            .Select((c, i) => Bar(new DateTime(2023, 1, 1).AddDays(i), c, c + 1, c - 1, c)).ToList(),
    };

    [Fact]
    public void ClusteredOversoldScanClustersTheWatchlistThenFlagsTheOversoldSymbol()
    {
        var data = TurningTrends();
        ClusteredIftScan.SetExpectedSymbolCount(data.Count);

        var table = Execute("IFT Clustered Oversold", data);
        Assert.Equal("Strong Buy", Cell(table, "HIT", "Signal"));
        Assert.Equal("Strong Sell", Cell(table, "MISS", "Signal"));
    }

    [Fact]
    public void ClusteredScanRunWithoutAnExpectedCountClustersASmallWatchlistOnALaterPass()
    {
        // Run Scan and its live updates call ExecuteScan pass after pass with no expected count set.
        var scan = new ClusteredIftOversoldScan(); // a new instance clears the shared clustering state
        var data = TurningTrends();
        var watchlist = new WatchlistCollection("W");
        foreach (var symbol in data.Keys) watchlist.Items.Add(new WatchlistItem(symbol));
        var scanManager = ConcurrentScanManager.Instance.GetScanManager();
        try
        {
            Assert.Equal("Collecting", Cell(scanManager.ExecuteScan(scan, watchlist, data), "HIT", "Signal"));
            // The collection timeout has passed by the next pass.
            typeof(ClusteredIftScan).GetField("_collectionStartTime", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, DateTime.Now.AddSeconds(-9));
            scanManager.ExecuteScan(scan, watchlist, data);
            Assert.True(SpinWait.SpinUntil(ClusteredIftScan.IsScanComplete, TimeSpan.FromSeconds(30)));

            var table = scanManager.ExecuteScan(scan, watchlist, data);
            Assert.Equal("Strong Buy", Cell(table, "HIT", "Signal"));
            Assert.Equal("Strong Sell", Cell(table, "MISS", "Signal"));
        }
        finally
        {
            new ClusteredIftOversoldScan(); // the other clustered test starts from cleared state
        }
    }
}
