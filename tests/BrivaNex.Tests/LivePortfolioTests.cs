/*
 * Tests the portfolio calculator on two strategies whose closed spot trades, scaled by quantity,
 * merge in exit order into one equity curve. It also tests the bridge that turns backtest trades
 * into entry and exit signals.
 */
using BrivaNex.Backtest;
using BrivaNex.StrategyManagement.Models;
using BrivaNex.StrategyManagement.Services;
using Xunit;

namespace BrivaNex.Tests;

public class LivePortfolioTests
{
    /// <summary>
    /// Builds a trade that is closed on the same March 2024 day, entered at 09:15 and exited at
    /// 15:00, so exit order follows the day number.
    /// </summary>
    private static Trade Closed(int day, PositionType side, double entry, double exit) =>
        new() { PositionType = side, EntryTime = new DateTime(2024, 3, day, 9, 15, 0), ExitTime = new DateTime(2024, 3, day, 15, 0, 0), EntryPrice = entry, ExitPrice = exit };

    [Fact]
    public void PortfolioCombinesStrategiesScaledByQuantityIntoOneEquityCurve()
    {
        var trend = new StrategyPortfolioData { StrategyName = "Trend", Symbol = "NIFTY", Timeframe = "5m", Quantity = 2,
            BacktestResult = new BacktestResult { SpotTrades = { Closed(1, PositionType.Long, 100, 110), Closed(3, PositionType.Long, 110, 105) } } };
        var fade = new StrategyPortfolioData { StrategyName = "Fade", Symbol = "BANKNIFTY", Timeframe = "15m", Quantity = 2,
            BacktestResult = new BacktestResult { SpotTrades = { Closed(2, PositionType.Short, 50, 40) } } };
        var strategies = new List<StrategyPortfolioData> { trend, fade };

        Assert.Equal((true, ""), PortfolioCalculator.ValidateStrategies(strategies));
        var r = PortfolioCalculator.CalculatePortfolioMetrics(strategies);

        // Trades in exit order: +20, +20, -10 on a starting equity of 2 x 100 + 2 x 100.
        Assert.Equal(new[] { 400d, 420, 440, 430 }, r.EquityCurve.Select(p => p.Equity));
        // Drawdown is 440 down to 430, net profit is 20 + 20 - 10, and profit factor is 40 gained
        // over 10 lost.
        Assert.Equal((10d, 30d, 300d, 4d), (r.PortfolioMaxDrawdown, r.CombinedNetProfit, r.PortfolioReturn, r.ProfitFactor));
        Assert.Equal(10d / 440 * 100, r.PortfolioMaxDrawdownPercent, 9);
        Assert.Equal(new[] { "Fade", "Trend" }, r.StrategyBreakdown.Select(c => c.StrategyName));
        // Fade's 20 of the 30 net profit is 200/3 percent.
        Assert.Equal(200d / 3, r.StrategyBreakdown[0].ContributionPercent, 9);

        // A zero quantity must make validation fail.
        fade.Quantity = 0;
        Assert.False(PortfolioCalculator.ValidateStrategies(strategies).isValid);
    }

    [Fact]
    public void BacktestTradesBecomeAnEntrySignalAndAnOppositeExitSignal()
    {
        var signals = StrategyBridge.ConvertBacktestTradesToSignals(new List<Trade> { Closed(1, PositionType.Long, 100, 110), Closed(2, PositionType.Short, 50, 40) });

        // A long trade gives Buy then Sell, and a short trade gives Sell then Buy.
        Assert.Equal(new[] { SignalType.Buy, SignalType.Sell, SignalType.Sell, SignalType.Buy }, signals.Select(s => s.Type));
    }
}
