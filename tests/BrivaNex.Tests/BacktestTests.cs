using System.Globalization;
using BrivaNex.Backtest;
using BrivaNex.Backtest.WalkForward;
using BrivaNex.Backtest.WFO;
using BrivaNex.Backtest.WFO.Rules;
using BrivaNex.Models;
using BrivaNex.Models.Filters;
using Xunit;

namespace BrivaNex.Tests;

public class BacktestTests
{
    // EMA(1) is the close and EMA(3) lags it: the fast line crosses above at bar 4 and below at bar 7.
    // Each bar opens 0.5 under its close; bars 0-5 fall on one day, bars 6-9 on the next.
    private static readonly double[] Closes = { 10, 10, 10, 10, 12, 14, 16, 9, 9, 9 };

    private static List<MarketData> Bars() => Closes.Select((c, i) => new MarketData
    {
        DateTime = new DateTime(2024, 1, 1, 10, 0, 0).AddDays(i < 6 ? 0 : 1).AddMinutes(15 * i),
        Open = i == 0 ? c : c - 0.5, High = c, Low = c - 0.5, Close = c, Symbol = "TEST"
    }).ToList();

    private class Crossover(StopLossType stopType, bool exitAtEndOfDay) : MACrossoverStrategy_Safe(1, 3)
    {
        public override StopLossType StopLossType => stopType;
        public override double StopLossPoints => 1.5;
        public override bool ExitAtEndOfDay => exitAtEndOfDay;
    }

    [Theory]
    [InlineData(StopLossType.None, false, 8, 8.5, "EMA(1) crossed below EMA(3)")] // signal exit at the next open
    [InlineData(StopLossType.Points, false, 7, 9.0, "Stop Loss")]                  // close 9 under 13.5 - 1.5: out at that close
    [InlineData(StopLossType.None, true, 7, 8.5, "Time-based exit")]              // first bar of the next day, out at the next open
    public void EngineEntersAtNextOpenAndExitsByItsRule(StopLossType stopType, bool eod, int exitIndex, double exitPrice, string reason)
    {
        var result = new BacktestEngine(new Crossover(stopType, eod), Bars()).RunWithResult();

        var trade = Assert.Single(result.SpotTrades);
        Assert.Equal((PositionType.Long, 5, 13.5), (trade.PositionType, trade.EntryIndex, trade.EntryPrice));
        Assert.Equal((exitIndex, exitPrice, reason), (trade.ExitIndex, trade.ExitPrice.Value, trade.ExitReason));
        Assert.Equal(exitPrice - 13.5, trade.ProfitLoss.Value, 6);
        Assert.Equal(exitPrice - 13.5, result.TotalProfitInQuote, 6);
    }

    [Fact]
    public void EarlierResultKeepsItsTradesWhenTheEngineRunsOnNewData()
    {
        var engine = new BacktestEngine(new Crossover(StopLossType.None, false), Bars());
        var first = engine.RunWithResult();

        // The four flat bars make no cross, so the new run has no trade.
        engine.UpdateData(Bars().Take(4).ToList());
        engine.Run();

        Assert.Empty(engine.Trades);
        Assert.Equal(13.5, Assert.Single(first.SpotTrades).EntryPrice);
    }

    [Fact]
    public void UniversalWfoRunsWhenTheMomentumLagReachesPastTheInSampleWindow()
    {
        // Five days of 5-minute bars from 09:15 to 15:30 on a slow sine. Mult 5 x MaxLength 45 looks
        // back 225 bars, more than InSample 100 + MaxLength 45 + 7.
        var bars = Enumerable.Range(0, 5).SelectMany(d => Enumerable.Range(0, 76).Select(k =>
        {
            var c = 100 + 5 * Math.Sin((76 * d + k) / 7.0);
            return new MarketData { DateTime = new DateTime(2024, 1, 1 + d, 9, 15, 0).AddMinutes(5 * k), Open = c, High = c + 0.5, Low = c - 0.5, Close = c };
        })).ToList();

        var engine = new BacktestEngine(new UniversalWfoStrategy(25, 45, 5, 100, 0, "09:30", "15:00"), bars);

        Assert.Null(Record.Exception(engine.Run));
    }

    [Theory]
    [InlineData(ComparisonOperator.GreaterThan, 0)]
    public void RsiFilterDecidesTheEntry(ComparisonOperator op, int expectedTrades)
    {
        // 30 falling bars hold RSI(14) low; the jump at bar 30 makes the cross with RSI near 70, under 95.
        var bars = Enumerable.Range(0, 40).Select(i =>
        {
            var c = i < 30 ? 40 - 0.1 * i : 40 + i - 29;
            return new MarketData { DateTime = new DateTime(2024, 1, 1).AddDays(i), Open = c, High = c, Low = c, Close = c };
        }).ToList();
        var strategy = new MACrossoverStrategy_Safe(1, 3)
        {
            LongFilters = new StrategyFilters { RSIFilter = new FilterCondition { Enabled = true, Operator = op, Value = 95 } }
        };

        var engine = new BacktestEngine(strategy, bars);
        engine.Run();

        Assert.Equal(expectedTrades, engine.Trades.Count);
    }

    [Fact]
    public void CsvExportWritesOneRowPerTrade()
    {
        var result = new BacktestEngine(new Crossover(StopLossType.None, false), Bars()).RunWithResult();
        var path = Path.Combine(Path.GetTempPath(), $"bt_{Guid.NewGuid():N}.csv");
        try
        {
            EnhancedExportHelper.ExportToExcel(result, "TEST", "15m", path);

            var rows = File.ReadAllLines(path).SkipWhile(l => l != "DETAILED TRADES").Skip(2).ToList();
            Assert.Equal(result.SpotTrades.Count, rows.Count);
            Assert.StartsWith("1,Long,2024-01-01 11:15:00,13.5,2024-01-02 12:00:00,8.5,1,", rows[0]);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void CsvExportKeepsTradeColumnsUnderACommaDecimalCulture()
    {
        var result = new BacktestEngine(new Crossover(StopLossType.None, false), Bars()).RunWithResult();
        var path = Path.Combine(Path.GetTempPath(), $"bt_{Guid.NewGuid():N}.csv");
        var culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        culture.NumberFormat.NumberDecimalSeparator = ",";
        var previous = CultureInfo.CurrentCulture;
        try
        {
            CultureInfo.CurrentCulture = culture;
            EnhancedExportHelper.ExportToExcel(result, "TEST", "15m", path);

            var row = File.ReadAllLines(path).SkipWhile(l => l != "DETAILED TRADES").Skip(2).First();
            Assert.StartsWith("1,Long,2024-01-01 11:15:00,13.5,2024-01-02 12:00:00,8.5,1,₹-5.00,", row);
            Assert.Equal(11, row.Split(',').Length);
        }
        finally
        {
            CultureInfo.CurrentCulture = previous;
            File.Delete(path);
        }
    }

    [Fact]
    public void WalkForwardSplitsMonthsAndPicksTheBestOfTheWholeGrid()
    {
        // Weekday bars from Jan to Apr 2024 on a slow sine, so RSI swings through its levels.
        var bars = Enumerable.Range(0, 121).Select(d => new DateTime(2024, 1, 1).AddDays(d))
            .Where(d => d.DayOfWeek != DayOfWeek.Saturday && d.DayOfWeek != DayOfWeek.Sunday)
            .Select((d, i) =>
            {
                var c = 100 + 10 * Math.Sin(i / 4.0);
                return new MarketData { DateTime = d.AddHours(10), Open = c, High = c + 1, Low = c - 1, Close = c };
            }).ToList();
        var rule = new RSIIndicatorRule();

        var results = new WalkForwardAnalyzer().RunAnalysis(rule, bars, bars[0].DateTime.Date, bars[^1].DateTime.Date, 2, 1);

        Assert.Equal(
            new[] { (new DateTime(2024, 1, 1), new DateTime(2024, 2, 29), new DateTime(2024, 3, 1), new DateTime(2024, 3, 29)),
                    (new DateTime(2024, 2, 1), new DateTime(2024, 3, 29), new DateTime(2024, 4, 1), new DateTime(2024, 4, 30)) },
            results.PeriodResults.Select(p => (p.TrainStart, p.TrainEnd, p.TestStart, p.TestEnd)));
        var first = results.PeriodResults[0];
        var gridSize = rule.GetParameterDefinitions().Aggregate(1, (n, d) => n * d.ValueList.Length);
        Assert.Equal(gridSize, first.AllTrainResults.Select(r => string.Join(",", r.Parameters.Values)).Distinct().Count());
        Assert.True(first.AllTrainResults.Select(r => r.Score).Distinct().Count() > 5, "scores vary");
        Assert.Equal(first.AllTrainResults.Max(r => r.Score), first.TrainScore);
        Assert.Equal(first.AllTrainResults.First(r => r.Score == first.TrainScore).Parameters, first.BestParameters);
    }

    [Theory]
    [InlineData("CCI")]
    [InlineData("CMO")]
    public void OscillatorRuleGoesLongOnTheRiseOutOfOversold(string name)
    {
        // The line rises from -120 through the oversold -50 to -40, then falls from 60 through the overbought 50 to 40.
        IWfoIndicatorRule rule = name == "CCI" ? new CCISignalMethod() : new CMOIndicatorRule();
        var bars = Enumerable.Range(0, 4).Select(i => new MarketData { DateTime = new DateTime(2024, 1, 1).AddDays(i), Close = 100 }).ToList();
        var line = new Dictionary<string, List<double?>> { [name] = new List<double?> { -120, -40, 60, 40 } };
        var levels = new Dictionary<string, object> { ["Oversold"] = -50, ["Overbought"] = 50 };

        var up = rule.GenerateSignals(bars, line, levels, 1);
        var down = rule.GenerateSignals(bars, line, levels, 3);

        Assert.Equal((true, false), (up.EnterLong, up.EnterShort));
        Assert.Equal((false, true), (down.EnterLong, down.EnterShort));
    }

    [Theory]
    [InlineData("RSI")]
    [InlineData("CCI")]
    public void WfoRuleCarriesTheOpenTradeAtItsEntryPrice(string name)
    {
        // The line crosses below oversold at bar 1 (close 100) and stays there; the last close is 110.
        var (rule, line, levels) = name == "RSI"
            ? ((IWfoIndicatorRule)new RSIIndicatorRule(), new List<double?> { 50, 20, 25, 25 },
               new Dictionary<string, object> { ["oversold_threshold"] = 30, ["overbought_threshold"] = 70 })
            : (new CCIIndicatorRule(), new List<double?> { 0, -110, -105, -105 },
               new Dictionary<string, object> { ["Oversold"] = -100, ["Overbought"] = 100 });
        var bars = new[] { 100.0, 100, 104, 110 }.Select((c, i) => new MarketData { DateTime = new DateTime(2024, 1, 1).AddDays(i), Close = c }).ToList();
        var indicators = new Dictionary<string, List<double?>> { [name] = line };

        var open = rule.SimulateProfitLossWithoutFinalClose(bars, indicators, levels, TimeSpan.Zero, TimeSpan.Zero);

        Assert.Equal((1, 100.0, 0.0), (open.FinalPositionState.Position, open.FinalPositionState.EntryPrice, open.ProfitLoss));
        Assert.Equal(10.0, rule.SimulateProfitLoss(bars, indicators, levels, TimeSpan.Zero, TimeSpan.Zero));
    }

    [Fact]
    public void RsiRuleGivesWildersRsiLinedUpWithItsBar()
    {
        // Changes +1, -1, +2 with length 2: the first average (gains 0.5, losses 0.5) gives 50 at bar 2,
        // then Wilder smoothing with +2 gives gains 1.25, losses 0.25, so 100 - 100/6 at bar 3.
        var bars = new[] { 10.0, 11, 10, 12 }.Select((c, i) => new MarketData { DateTime = new DateTime(2024, 1, 1).AddDays(i), Open = c, High = c, Low = c, Close = c }).ToList();

        var rsi = new RSIIndicatorRule().CalculateIndicatorsForFullDataset(bars, new() { ["rsi_length"] = 2 })["RSI"];

        Assert.Equal(new double?[] { null, null, 50, 100 - 100 / 6.0 }, rsi);
    }

    [Fact]
    public void RobustnessRanksThePlateauAboveTheIsolatedPeak()
    {
        // One parameter from 1 to 5, step 1: profit 100 on a plateau and a spike of 1000 at 5.
        var results = new[] { 100.0, 100, 100, 100, 1000 }.Select((p, i) => (new Dictionary<string, double> { ["Period"] = i + 1 },
            new BacktestResult { SpotTrades = { new Trade { PositionType = PositionType.Long, EntryPrice = 0, ExitPrice = p, Quantity = 1 } } })).ToList();

        var ranked = new RobustnessAnalyzer(results, new() { ["Period"] = (1, 5, 1) }).AnalyzeRobustness();

        // 40% neighbour quality + 30% plateau (10 a neighbour within 10%) + 30% stability; a set is not its own neighbour.
        // Period 2: quality 100, plateau 2, spread 0 -> 76; period 1: one neighbour, so stability 0 -> 43;
        // period 4: quality 0, plateau 1, CV 81.8% -> 8.5; period 5: quality 10, plateau 0, one neighbour -> 4.
        Assert.Equal(new[] { (2.0, 76.0), (3, 76), (1, 43), (4, 8.5), (5, 4) }, ranked.Select(r => (r.Parameters["Period"], r.RobustnessScore)));
    }
}
