/*
 * Pins the chart's calculations to values the tests work out themselves from small synthetic price
 * sets. The static Bars list and its Quote copy feed the indicator, chart-series, Ichimoku and
 * trade-marker tests. FiveMinute and a one-minute session feed the compressor tests, whose
 * expected bars come from grouping the input with LINQ and taking the first open, highest high,
 * lowest low, last close and summed volume. Indicator checks look only at series lengths and
 * warm-up counts, while Ichimoku rows and trade markers are compared with formulas rebuilt in the
 * test at chosen bars.
 */
using BrivaNex.Backtest;
using BrivaNex.Helpers;
using BrivaNex.Models;
using BrivaNex.ViewModels;
using Skender.Stock.Indicators;
using Xunit;

namespace BrivaNex.Tests;

/// <summary>
/// The chart's calculations below the window: the built-in indicators and overlays of
/// IndicatorDefinitions through the IndicatorCalculator method each name dispatches to
/// (Calculate + name without spaces), compression of 5-minute bars, the trade-signal overlay and
/// the conversion of results into chart data series.
/// </summary>
public class ChartIndicatorTests
{
    // 120 daily bars of a wave on a rising line, so every oscillator sees ups and downs.
    static readonly List<MarketData> Bars = Enumerable.Range(0, 120).Select(i =>
    {
        // A sine of period about 25 bars on a slope of 0.3 a bar: bar 0 closes at 100, bar 10 at
        // 103 + 5·sin(2.5) ≈ 105.99.
        double c = 100 + i * 0.3 + 5 * Math.Sin(i / 4.0);
        // Every bar spans exactly 2.5 (High 1 above the close, Low 1.5 below), which the
        // trade-marker offsets below rely on.
        return new MarketData { DateTime = new DateTime(2024, 1, 1).AddDays(i), Open = c - 0.5, High = c + 1, Low = c - 1.5, Close = c, Volume = 1000 + i * 10, Symbol = "T" };
    }).ToList();

    /// <summary>
    /// Static initializers run in textual order, so this must stay below Bars or it would read a
    /// null list.
    /// </summary>
    static readonly List<Quote> Quotes = Bars.ToQuote();
    /// <summary>
    /// Each call builds a new list, so no two calculators share an input list.
    /// </summary>
    static List<double> Col(Func<MarketData, double> f) => Bars.Select(f).ToList();

    // The calculation each built-in name dispatches to, with its definition's default settings.
    static readonly Dictionary<string, Func<Dictionary<string, List<double>>>> Calc = new()
    {
        ["RSI"] = () => IndicatorCalculator.CalculateRSI(Col(b => b.Close), 14, 70, 30, 50),
        ["MACD"] = () => IndicatorCalculator.CalculateMACD(Col(b => b.Close), 12, 26, 9),
        ["CMO"] = () => IndicatorCalculator.CalculateCMO(Quotes, 14),
        ["ADX"] = () => IndicatorCalculator.CalculateADX(Quotes, 14),
        ["Stochastics"] = () => IndicatorCalculator.CalculateStochastics(Quotes, 14, 3, 3),
        ["CCI"] = () => IndicatorCalculator.CalculateCCI(Quotes, 20),
        ["StochasticRSI"] = () => IndicatorCalculator.CalculateStochasticRSI(Quotes, 14, 14, 3, 1),
        ["Average True Range"] = () => IndicatorCalculator.CalculateAverageTrueRange(Col(b => b.Open), Col(b => b.High), Col(b => b.Low), Col(b => b.Close), 14, "SimpleMovingAverage", 1, "SimpleMovingAverage"),
        ["Price Volume Trend"] = () => IndicatorCalculator.CalculatePriceVolumeTrend(Quotes),
        ["AdaptiveRSI"] = () => IndicatorCalculator.CalculateAdaptiveRSI(Quotes, "WildersSmoothingMethod", 14),
        ["MoneyFlowIndex"] = () => IndicatorCalculator.CalculateMoneyFlowIndex(Quotes, 14, 80, 20, 50),
        ["Normalized ATR"] = () => IndicatorCalculator.CalculateNormalizedATR(Col(b => b.Open), Col(b => b.High), Col(b => b.Low), Col(b => b.Close), 14, "Wilder", 0, "Hull"),
        ["MurreyMathOsc"] = () => IndicatorCalculator.CalculateMurreyMathOsc(Col(b => b.Close), 100, 0.125),
        ["SMA"] = () => new() { ["SMA"] = IndicatorCalculator.CalculateSMA(Col(b => b.Close), 20) },
        ["HullMA"] = () => new() { ["HullMA"] = IndicatorCalculator.CalculateHullMA(Quotes, 20) },
        ["Bollinger Bands"] = () => new() { ["Middle"] = IndicatorCalculator.CalculateBollingerBands(Col(b => b.Close), 20, 2).Middle },
        ["Trend Step"] = () => IndicatorCalculator.CalculateTrendStep(Quotes, 50),
        ["Coral Trend Indicator"] = () => IndicatorCalculator.CalculateCoralTrendIndicator(Quotes),
        ["ApirineSlowRSI"] = () => IndicatorCalculator.CalculateApirineSlowRSI(Quotes, "WildersSmoothingMethod", 14, 6),
        ["SelfAdjustingRSI"] = () => IndicatorCalculator.CalculateSelfAdjustingRSI(Quotes, "SimpleMovingAverage", 14, 21, 2.0),
        ["SchaffTrendCycle"] = () => IndicatorCalculator.CalculateSchaffTrendCycle(Quotes, 10, 23, 50),
        ["SMI"] = () => IndicatorCalculator.CalculateSMI(Quotes, 13, 25, 2, 3),
        ["AdaptiveSchaffTrend"] = () => IndicatorCalculator.CalculateAdaptiveSchaffTrend(Quotes, 0.5, 3, 25, 75),
        ["Trend Intensity Index"] = () => IndicatorCalculator.CalculateTrendIntensityIndex(Quotes, "SimpleMovingAverage", 30, 60),
        ["Wave Trend Oscillator"] = () => IndicatorCalculator.CalculateWaveTrendOscillator(Quotes, "FullTypicalPrice", "ExponentialMovingAverage", 10, 21, 8),
        // One band a bar: the upper one while the trend is down, the lower one while it is up.
        ["SuperTrend"] = () =>
        {
            // Period 10 and multiplier 3.0 are the SuperTrend settings the warm-up count of 10
            // below is pinned to.
            var bands = IndicatorCalculator.CalculateSuperTrend(Quotes, 10, 3.0);
            // Where both bands are NaN the pick is NaN too, so warm-up bars stay empty; where both
            // hold values the upper band wins.
            return new() { ["SuperTrend"] = bands["UpperBand"].Zip(bands["LowerBand"], (up, down) => double.IsNaN(up) ? down : up).ToList() };
        },
    };

    /// <summary>
    /// Each warm-up count is pinned per indicator; for instance a 20-bar SMA first has a full
    /// window at index 19, so 19 leading empty values. A count of 0 means the very first value is
    /// already a non-zero number.
    /// </summary>
    [Theory]
    [InlineData("RSI", 14)]
    [InlineData("MACD", 25)]
    [InlineData("CMO", 14)]
    [InlineData("ADX", 27)]
    [InlineData("Stochastics", 15)]
    [InlineData("CCI", 19)]
    [InlineData("StochasticRSI", 27)]
    [InlineData("Average True Range", 14)]
    [InlineData("Price Volume Trend", 1)]
    [InlineData("AdaptiveRSI", 14)]
    [InlineData("MoneyFlowIndex", 14)]
    [InlineData("Normalized ATR", 14)]
    [InlineData("MurreyMathOsc", 99)]
    [InlineData("SMA", 19)]
    [InlineData("HullMA", 22)]
    [InlineData("Bollinger Bands", 19)]
    [InlineData("Trend Step", 49)]
    [InlineData("Coral Trend Indicator", 0)]
    [InlineData("ApirineSlowRSI", 18)]
    [InlineData("SelfAdjustingRSI", 34)]
    [InlineData("SchaffTrendCycle", 60)]
    [InlineData("SMI", 12)]
    [InlineData("AdaptiveSchaffTrend", 0)]
    [InlineData("Trend Intensity Index", 88)]
    [InlineData("Wave Trend Oscillator", 38)]
    [InlineData("SuperTrend", 10)]
    public void BuiltInIndicatorGivesAPointPerBarAfterItsWarmUp(string name, int warmUp)
    {
        // A name in the data without an entry in Calc throws KeyNotFoundException here rather than
        // failing an assertion.
        var result = Calc[name]();

        // Every plot has a point per bar; the first plot holds no value (NaN, or 0 where the
        // calculator draws warm-up bars at zero) until its look-back is filled, then one per bar.
        Assert.All(result.Values, series => Assert.Equal(Bars.Count, series.Count));
        // Only the plot the calculator's dictionary enumerates first is checked for warm-up; the
        // others are checked for length only.
        var main = result.Values.First();
        // A genuine zero right after the warm-up would also be counted, so such an indicator would
        // need a larger count here.
        Assert.Equal(warmUp, main.TakeWhile(v => double.IsNaN(v) || v == 0).Count());
        // Zeros are allowed after the warm-up; only NaN gaps fail.
        Assert.DoesNotContain(main.Skip(warmUp), double.IsNaN);
    }

    [Fact]
    public void IndicatorResultsBecomeChartDataSeriesWithTheSameValuesAtTheSameTimes()
    {
        // RSI with its level lines gives several plots, so the conversion is checked for more than
        // one series.
        var results = IndicatorCalculator.CalculateRSI(Col(b => b.Close), 14, 70, 30, 50);
        var times = Bars.Select(b => b.DateTime).ToList();

        // The result is keyed by plot name, the same keys as the calculator's dictionary.
        var series = IndicatorNewManager.ConvertToXyDataSeries(times, results);

        // Sorting both key lists compares the names as sets, independent of dictionary order.
        Assert.Equal(results.Keys.OrderBy(k => k), series.Keys.OrderBy(k => k));
        foreach (var (name, values) in results)
        {
            Assert.Equal(name, series[name].SeriesName);
            Assert.Equal(times, series[name].XValues);
            // Y values must match in order and count, so no point may be dropped or moved.
            Assert.Equal(values, series[name].YValues);
        }
    }

    // Four trading days over two weeks of 5-minute bars from 09:05 to 10:00, each stamped at its end.
    static readonly List<MarketData> FiveMinute = new[] { 4, 5, 8, 9 }.SelectMany(day => Enumerable.Range(1, 12).Select(k =>
    {
        // The factor (k % 3) − 1 cycles 0, 1, −1: on day 4, k = 1, 2, 3 open at 140, 142 and 137.
        double o = 100 + day * 10 + k * ((k % 3) - 1);
        // High and Low move with k % 4 and k % 3, so a group's extremes are not simply its first
        // or last bar.
        return new MarketData { DateTime = new DateTime(2024, 1, day, 9, 0, 0).AddMinutes(5 * k), Open = o, High = o + 2 + k % 4, Low = o - 1 - k % 3, Close = o + 0.5, Volume = 10 + k, Symbol = "T" };
    })).ToList();

    /// <summary>
    /// Thirty-minute bars split each day's 09:05–10:00 run in two (8 bars); daily gives one bar a
    /// day (4); weekly gives one for days 4–5 and one for days 8–9 (2).
    /// </summary>
    [Theory]
    [InlineData(30, 8)]
    [InlineData(-1, 4)]
    [InlineData(-2, 2)]
    public void CompressingFiveMinuteBarsKeepsOpenHighLowCloseAndVolume(int interval, int expectedBars)
    {
        // As ChartWindow.CompressMarketData calls the compressor: -1 daily, -2 weekly, else minutes.
        var compressor = new DataCompressor();
        // Start and end are the midnight dates of the first and last bar, so the whole range is
        // inside.
        DateTime start = FiveMinute.First().DateTime.Date, end = FiveMinute.Last().DateTime.Date;
        var compressed = interval switch
        {
            -1 => compressor.CompressToDaily(FiveMinute, start, end),
            -2 => compressor.CompressToWeekly(FiveMinute, start, end),
            _ => compressor.CompressData(FiveMinute, start, end, "0900", "2330", interval)
        };

        // The weekly key steps back to Monday, as (DayOfWeek + 6) % 7 counts days since Monday:
        // Sunday 0 → 6, Monday 1 → 0. The minute key rounds up to the interval's end: 09:05 (545
        // min) → 570 = 09:30, 09:30 stays, 09:35 (575) → 600 = 10:00.
        Func<MarketData, DateTime> period = interval switch
        {
            -1 => b => b.DateTime.Date,
            -2 => b => b.DateTime.Date.AddDays(-(((int)b.DateTime.DayOfWeek + 6) % 7)),
            _ => b => b.DateTime.Date.AddMinutes(Math.Ceiling(b.DateTime.TimeOfDay.TotalMinutes / interval) * interval)
        };
        // GroupBy keeps groups in the order their first bar appears, so group i lines up with
        // compressed bar i.
        var expected = FiveMinute.GroupBy(period).ToList();

        Assert.Equal(expectedBars, compressed.Count);
        for (int i = 0; i < expected.Count; i++)
        {
            var g = expected[i].ToList();
            // Tuples compare all five values at once, so a failure shows which bar and field
            // differ.
            Assert.Equal((g.First().Open, g.Max(b => b.High), g.Min(b => b.Low), g.Last().Close, g.Sum(b => b.Volume)),
                (compressed[i].Open, compressed[i].High, compressed[i].Low, compressed[i].Close, compressed[i].Volume));
        }
        // Only minute bars have their timestamps checked: end-of-interval, as the rounding-up key
        // gives.
        if (interval > 0)
            Assert.Equal(expected.Select(g => g.Key), compressed.Select(b => b.DateTime));
    }

    [Fact]
    public void CompressingToOneMinuteKeepsEveryBarOfTheSession()
    {
        // One session of 1-minute bars from 09:16 to 15:30, compressed to 1 minute with the default market times.
        var day = new DateTime(2024, 1, 4);
        // 375 bars run from 09:16 to 15:30, since 16 + 374 minutes past 09:00 is 15:30.
        var bars = Enumerable.Range(0, 375).Select(k => new MarketData { DateTime = day.AddHours(9).AddMinutes(16 + k),
            Open = 100 + k, High = 101 + k, Low = 99 + k, Close = 100.5 + k, Volume = 10 + k, Symbol = "T" }).ToList();

        // The 0900–2330 window holds every bar, so none should be cut by session limits.
        var compressed = new DataCompressor().CompressData(bars, day, day, "0900", "2330", 1);

        // Equal sequences of stamp and close mean no bar is dropped, merged or restamped.
        Assert.Equal(bars.Select(b => (b.DateTime, b.Close)), compressed.Select(b => (b.DateTime, b.Close)));
    }

    [Fact]
    public void IchimokuShiftsTheSpansForwardAndTheCloseBackAndProjects26Bars()
    {
        // 60 bars are enough for the 26-bar Kijun window with rows left to check.
        var bars = Bars.Take(60).ToList();
        var (rows, cloud) = IndicatorManager.RequestIchimoku(bars.Select(b => b.DateTime).ToList(),
            Col(b => b.High).Take(60).ToList(), Col(b => b.Low).Take(60).ToList(), Col(b => b.Close).Take(60).ToList());

        // Tenkan over the 9 bars before bar 30; Senkou A of bar 30 drawn at bar 55; the lagging
        // close of bar 56 drawn at bar 30; 26 projected rows after the last bar.
        double Mid(int from, int n) => (bars.Skip(from).Take(n).Max(b => b.High) + bars.Skip(from).Take(n).Min(b => b.Low)) / 2;
        // 60 bars plus 26 projected rows give 86, and the cloud has one entry per row.
        Assert.Equal((86, 86), (rows.Count, cloud.Count));
        // Item2 is the Tenkan; the comparison allows 9 decimal places.
        Assert.Equal(Mid(21, 9), rows[30].Item2, 9);
        // Item4 is Senkou A: the mean of bar 30's Tenkan (bars 21–29) and Kijun (bars 4–29), drawn
        // 25 rows later at 55.
        Assert.Equal((Mid(21, 9) + Mid(4, 26)) / 2, rows[55].Item4, 9);
        // Item6 is the lagging close, copied exactly, so no tolerance is needed.
        Assert.Equal(bars[56].Close, rows[30].Item6);
        // The last projected row is stamped 26 days after the last daily bar.
        Assert.Equal(bars[^1].DateTime.AddDays(26), rows[^1].Item1);
    }

    [Fact]
    public void TradeSignalOverlayMarksEntriesAndExitsAtTheTradesBars()
    {
        var highs = Col(b => b.High).Take(10).ToList();
        var lows = Col(b => b.Low).Take(10).ToList();
        // The third trade has no exit (ExitIndex −1), so only its entry should be marked.
        var trades = new List<Trade>
        {
            new Trade { PositionType = PositionType.Long, EntryIndex = 2, ExitIndex = 5 },
            new Trade { PositionType = PositionType.Short, EntryIndex = 6, ExitIndex = 8 },
            new Trade { PositionType = PositionType.Long, EntryIndex = 9, ExitIndex = -1 }
        };

        // Each returned list has one slot per bar, NaN where nothing is marked.
        var (longEntry, longExit, shortEntry, shortExit) = IndicatorCalculator.CalculateTradeSignals(highs, lows, trades);

        // Entries of longs and exits of shorts below the bar, the others above it, 2% of the range away.
        double Below(int i) => lows[i] - (highs[i] - lows[i]) * 0.02;
        // With every bar 2.5 wide the offset is 0.05, so Below(2) is bar 2's low minus 0.05.
        double Above(int i) => highs[i] + (highs[i] - lows[i]) * 0.02;
        // Every bar missing from the map must be NaN, so a stray mark anywhere fails.
        void Marks(List<double> list, Dictionary<int, double> at) =>
            Assert.All(Enumerable.Range(0, 10), i => Assert.Equal(at.TryGetValue(i, out var v) ? v : double.NaN, list[i]));
        // Trade 3 is open and marks only its entry at bar 9; no exit appears for it.
        Marks(longEntry, new() { [2] = Below(2), [9] = Below(9) });
        Marks(longExit, new() { [5] = Above(5) });
        Marks(shortEntry, new() { [6] = Above(6) });
        Marks(shortExit, new() { [8] = Below(8) });
    }
}
