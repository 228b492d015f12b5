using BrivaNex.Backtest;
using BrivaNex.Models;
using Xunit;

namespace BrivaNex.Tests;

public class StrategyPluginTests
{
    private static readonly string[] PluginKeys = StrategyPlugins().Select(d => d.StrategyKey).ToArray();

    private static IEnumerable<StrategyDefinition> StrategyPlugins() =>
        StrategyRegistry.AllStrategies.Where(d => d.StrategyClass.Assembly.Location.Contains(Path.Combine("Plugins", "Strategies")));

    [Fact]
    public void LoaderRegistersEachBuiltPluginOnce()
    {
        StrategyPluginLoader.LoadPlugins();
        var dlls = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Plugins", "Strategies"), "*.dll");
        var keys = StrategyRegistry.AllStrategies.Select(d => d.StrategyKey).ToList();
        Assert.Equal(14, dlls.Length);
        Assert.Equal(dlls.Length, PluginKeys.Length);
        Assert.All(PluginKeys, k => Assert.Single(keys, k));
    }

    /// <summary>As StrategyFactory.CreateStrategy binds the definition's default values (it shows a MessageBox on failure).</summary>
    private static StrategyBase Create(StrategyDefinition d, string set = null)
    {
        var inputs = d.Parameters.ToDictionary(p => p.Name, p => p.DefaultValue, StringComparer.OrdinalIgnoreCase);
        foreach (var kv in (set ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)) inputs[kv.Split('=')[0]] = kv.Split('=')[1];
        var ctor = d.StrategyClass.GetConstructors().OrderByDescending(c => c.GetParameters().Length)
            .First(c => c.GetParameters().All(p => inputs.ContainsKey(p.Name) || p.HasDefaultValue));
        return (StrategyBase)ctor.Invoke(ctor.GetParameters()
            .Select(p => inputs.TryGetValue(p.Name, out var v) ? Convert.ChangeType(v, p.ParameterType) : p.DefaultValue).ToArray());
    }

    /// <summary>Bars from closes: open at the previous close, high/low a quarter point beyond the body.</summary>
    private static List<MarketData> Bars(IEnumerable<(DateTime Time, double Close)> closes)
    {
        var bars = new List<MarketData>();
        foreach (var (t, c) in closes)
        {
            var o = bars.Count == 0 ? c : bars[^1].Close;
            bars.Add(new MarketData { DateTime = t, Open = o, Close = c, High = Math.Max(o, c) + 0.25, Low = Math.Min(o, c) - 0.25, Volume = 1000, Symbol = "T" });
        }
        return bars;
    }

    private static List<MarketData> Daily(int n, Func<int, double> close) =>
        Bars(Enumerable.Range(0, n).Select(i => (new DateTime(2024, 1, 1).AddDays(i), close(i))));

    /// <summary>75 five-minute bars a day from 09:15, days from Friday 2024-01-05 (Monday is day 1).</summary>
    private static List<MarketData> Intraday(int days, Func<int, int, double> close) =>
        Bars(Enumerable.Range(0, days * 75).Select(i => (new DateTime(2024, 1, 5).AddDays(i / 75 + (i / 75 > 0 ? 2 : 0)).AddHours(9.25).AddMinutes(5 * (i % 75)), close(i / 75, i % 75))));

    private static readonly Dictionary<string, List<MarketData>> Scenarios = new()
    {
        ["riseThenDrop"] = Daily(170, i => i < 150 ? 100 + 0.2 * i + (i % 2) * 0.3 : i == 150 ? 124 : 124 + 0.1 * (i - 150)),
        ["vBottom"] = Daily(160, i => i < 80 ? 140 - 0.5 * i + (i % 2) * 0.2 : 100 + 0.5 * (i - 80) + (i % 2) * 0.2),
        ["stepUp"] = Daily(120, i => i < 60 ? 100 : 110),
        ["stepDown"] = Daily(120, i => i < 60 ? 100 : 90),
        ["dipRebound"] = Daily(160, i => i < 130 ? 100 + (i % 2) * 0.2 : i < 142 ? 229 - i : 90),
        ["orBreaks"] = Intraday(3, OrBreaks),
        ["earlyClose"] = Intraday(4, OrBreaks).Where(b => b.DateTime.Date != new DateTime(2024, 1, 9) || b.DateTime.Hour < 14).ToList(),
    };

    /// <summary>Friday zigzags; Monday's opening range closes at 75% of it and the 09:40 bar breaks its high; Tuesday mirrors it down.</summary>
    private static double OrBreaks(int day, int slot) => day == 0 ? 100 + (slot % 2) * 0.5
        : day == 1 ? (slot < 4 ? 101 + 0.5 * slot : slot == 4 ? 102.25 : 103.5)
        : (slot < 4 ? 102.5 - 0.5 * slot : slot == 4 ? 101.25 : 100);

    /// <summary>The first trade of each plug-in: its side, the bar it fills on (signals fill at the next open) and the bar it exits on (-1: not checked).</summary>
    [Theory]
    [InlineData("bollinger_mean_reversion_plugin", "riseThenDrop", PositionType.Long, 152, 168)] // close 150 below the lower band while mid > SMA(100); back above mid
    [InlineData("evleto_plugin", "stepDown", PositionType.Long, 61, -1)]                          // close 60 below the lower band
    [InlineData("evleto_plugin", "stepUp", PositionType.Short, 61, -1)]                           // close 60 above the upper band
    [InlineData("evleto_plugin", "stepUp", PositionType.Short, 31, -1, "Style=3,LSB=-1")]         // width under 10% once the ATR(30) bands exist at bar 30
    [InlineData("cci_smoothed_direction", "stepUp", PositionType.Long, 61, 64)]                   // smoothed CCI rises at the step, falls three bars on
    [InlineData("dual_ma_crossover_plugin", "stepUp", PositionType.Long, 61, -1)]                 // EMA(10) crosses EMA(20) at the step
    [InlineData("moving_average_direction_plugin", "stepUp", PositionType.Long, 61, -1)]          // EMA turns up at the step
    [InlineData("jc_velocity", "stepDown", PositionType.Short, 61, 85)]                           // velocity below zero at the step, back to zero when the step leaves the 25-bar window
    [InlineData("k_reversal_indicator_plugin", "dipRebound", PositionType.Long, 149, -1)]         // close under the lower band as MACD crosses up
    [InlineData("parabolic_sar_plugin", "vBottom", PositionType.Long, 84, -1)]                    // SAR flips below the low after the bottom
    [InlineData("schaff_trend_cycle_plugin", "riseThenDrop", PositionType.Long, 19, 24)]
    [InlineData("nifty_trend_long", "orBreaks", PositionType.Long, 81, 150)]                      // Monday score 75, 09:40 breaks the OR high; EOD exit at 15:25
    [InlineData("nifty_trend_short", "orBreaks", PositionType.Short, 156, -1)]                    // Tuesday score 75, 09:40 breaks the OR low
    [InlineData("nifty_trend_short", "earlyClose", PositionType.Short, 156, 208)]                 // Tuesday ends at 13:55; closed on Wednesday's first bar
    [InlineData("nifty_trend_short_ml", "orBreaks", PositionType.Short, 156, -1)]
    [InlineData("nifty_no_signal", "orBreaks", PositionType.Long, 16, 75)]                        // entry at 10:30, EOD exit at 15:25
    [InlineData("nifty_notrend_ml", "orBreaks", PositionType.Short, 16, 18)]                      // entry at 10:30, stopped out
    public void PluginStrategyTradesWhereItsRuleSays(string key, string scenario, PositionType side, int entryBar, int exitBar, string set = null)
    {
        var engine = new BacktestEngine(Create(StrategyPlugins().Single(d => d.StrategyKey == key), set), Scenarios[scenario]);
        engine.Run();
        var first = engine.Trades.First();
        Assert.Equal((side, entryBar), (first.PositionType, first.EntryIndex));
        if (exitBar >= 0) Assert.Equal(exitBar, first.ExitIndex);
    }
}
