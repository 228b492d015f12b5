/*
 * Covers three parts of the live pipeline. First, the order pipeline writes one active JSON state
 * file per session and strategy, then archives it once the position is flat. Second, the symbol
 * feed merges a bar that repeats the last bar's time. Third, the compression tracker's missing-bar
 * lookup returns for a compression size of zero.
 */
using System.Runtime.CompilerServices;
using BrivaNex.Models;
using BrivaNex.StrategyManagement.Models;
using BrivaNex.StrategyManagement.Services;
using Newtonsoft.Json;
using Xunit;

namespace BrivaNex.Tests;

public class LiveOrderPipelineTests
{
    [Fact]
    public async Task PipelineWritesActiveFileWithPositionAndArchivesTheClosedTrade()
    {
        var root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        using var pipeline = new OrderPipelineService(root);
        // StrategySession's constructor builds WindowSettings, which holds a WPF WindowState; the pipeline reads only Name and SessionId.
        var session = (StrategySession)RuntimeHelpers.GetUninitializedObject(typeof(StrategySession));
        session.Name = "Morning";
        session.SessionId = Guid.NewGuid();
        var strategy = new Strategy("Dual/MA");
        strategy.SetSymbolInfo("NIFTY", 5);
        strategy.Parameters["Quantity"] = "25";
        // The active file is named session_strategy; the slash in "Dual/MA" is expected as an
        // underscore.
        var active = Path.Combine(root, "active", "Morning_Dual_MA.json");
        try
        {
            // The Buy opens a long whose quantity, 25, comes from the strategy's "Quantity"
            // parameter; the 5-minute interval shows up as timeframe "5m".
            await pipeline.UpdateOrdersAsync(session, strategy, new SignalResult(new DateTime(2024, 3, 1, 9, 20, 0), 100m, SignalType.Buy));
            var open = JsonConvert.DeserializeObject<OrderPipelineData>(File.ReadAllText(active));
            Assert.Equal(("Long", 25, 100m, "NIFTY", "5m"), (open.Position.Type, open.Position.Quantity, open.Position.EntryPrice, open.Strategy.Symbol, open.Strategy.Timeframe));

            await pipeline.UpdateOrdersAsync(session, strategy, new SignalResult(new DateTime(2024, 3, 1, 9, 25, 0), 110m, SignalType.Sell));
            var closed = JsonConvert.DeserializeObject<OrderPipelineData>(File.ReadAllText(active));
            Assert.Null(closed.Position);
            var trade = Assert.Single(closed.ClosedTrades);
            // The realized PnL traces as (110 - 100) × 25 = 250.
            Assert.Equal((110m, new DateTime(2024, 3, 1, 9, 25, 0), 250m), (trade.ExitPrice, trade.ExitTime, trade.RealizedPnL));
            Assert.Equal(new[] { "Buy", "Sell" }, closed.Signals.Select(s => s.Type));
            // With no position open the state is also archived under history/yyyy/MM/dd.
            var archived = Directory.GetFiles(Path.Combine(root, "history"), "Morning_Dual_MA_*.json", SearchOption.AllDirectories);
            Assert.Contains(archived, f => JsonConvert.DeserializeObject<OrderPipelineData>(File.ReadAllText(f)).Signals.Count == 2);

            // Clearing the session by its id removes its active file.
            pipeline.ClearSession(session.SessionId);
            Assert.False(File.Exists(active));
        }
        finally
        {
            // The temporary root is removed even when an assertion fails.
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void FeedMergesAnUpdateOfTheLastBarKeepingItsOpen()
    {
        var feed = new SymbolDataFeed("NIFTY", 5);
        var t = new DateTime(2024, 3, 1, 9, 15, 0);
        feed.AddBar(new MarketData { DateTime = t, Open = 100, High = 102, Low = 99, Close = 101, Volume = 10 });
        // This bar repeats 09:15. The merge keeps open 100, takes high max(102, 104) = 104, low
        // min(99, 100) = 99 and the new close 103, and sums volume 10 + 5 = 15.
        feed.AddBar(new MarketData { DateTime = t, Open = 101, High = 104, Low = 100, Close = 103, Volume = 5 });

        var bar = Assert.Single(feed.Bars);
        Assert.Equal((100d, 104d, 99d, 103d, 15L), (bar.Open, bar.High, bar.Low, bar.Close, bar.Volume));
    }

    [Fact]
    public void MissingBarTimesEndForASizeOfZero()
    {
        var tracker = CompressionCompletionTracker.Instance;
        // A size of 0 stores the bar time itself; 20:00 lies outside the 09:00-15:30 session.
        tracker.IsCompressedBarComplete("GAPS", 1, 0, new DateTime(2024, 3, 1, 20, 0, 0));
        // The lookup runs on a worker thread so that a call that never returns fails the
        // five-second wait instead of stalling the test run.
        var run = Task.Run(() => tracker.GetMissingBarTimes("GAPS", 0, new DateTime(2024, 3, 4, 10, 0, 0)));

        Assert.True(run.Wait(TimeSpan.FromSeconds(5)));
        Assert.Empty(run.Result);
    }
}
