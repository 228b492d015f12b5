using OoplesFinance.StockIndicators;
using OoplesFinance.StockIndicators.Enums;
using OoplesFinance.StockIndicators.Models;
using Xunit;

namespace BrivaNex.Tests;

/// <summary>The OoplesFinance calculations the plug-ins and IndicatorCalculator call, built the way
/// they build StockData, against short series worked out by hand.</summary>
public class OoplesIndicatorTests
{
    const double N = double.NaN;

    // As the plug-ins do: the closes fill every price slot and volume is zero.
    static StockData Closes(params double[] c) =>
        new StockData(c, c, c, c, Enumerable.Repeat(0.0, c.Length), Dates(c.Length));

    static StockData Bars(double[] high, double[] low, double[] close, double[] volume = null) =>
        new StockData(close, high, low, close, volume ?? new double[close.Length], Dates(close.Length), InputName.Close);

    static List<DateTime> Dates(int n) => Enumerable.Range(0, n).Select(i => new DateTime(2024, 1, 1).AddDays(i)).ToList();

    static void Series(double[] expected, List<double> actual)
    {
        Assert.Equal(expected.Length, actual.Count);
        for (int i = 0; i < expected.Length; i++)
            Assert.Equal(expected[i], actual[i], 4);
    }

    // Bars closing at 10 with true ranges 2, 4, 8, 2; each type averages them over 2 bars.
    [Theory]
    [InlineData(MovingAvgType.SimpleMovingAverage, 6, 5)]
    [InlineData(MovingAvgType.WeightedMovingAverage, 20.0 / 3, 4)]
    [InlineData(MovingAvgType.ExponentialMovingAverage, 19.0 / 3, 31.0 / 9)]
    [InlineData(MovingAvgType.WildersSmoothingMethod, 5.5, 3.75)]
    [InlineData(MovingAvgType.McginleyDynamic, 3.0494384765625, 0.2135672)]
    public void AverageTrueRange_SmoothsTheTrueRangeByEachMovingAverageType(MovingAvgType type, double third, double fourth)
    {
        var atr = Bars(new double[] { 12, 14, 18, 12 }, new double[] { 10, 10, 10, 10 }, new double[] { 10, 10, 10, 10 })
            .CalculateAverageTrueRange(type, 2).OutputValues["Atr"];
        Series(new[] { N, third, fourth }, new List<double> { atr[0], atr[2], atr[3] });
    }

    [Fact]
    public void ChoppinessIndex_IsZeroForAStraightTrend()
    {
        double[] h = { 1, 2, 3, 4, 5 }, l = { 0, 1, 2, 3, 4 };
        Series(new[] { N, N, 0, 0, 0 }, Calculations.CalculateChoppinessIndex(Bars(h, l, h), MovingAvgType.WildersSmoothingMethod, 3).OutputValues["Ci"]);
    }

    [Fact]
    public void MarketMeannessIndex_CountsTheMovesBackTowardsTheMean()
    {
        Series(new[] { N, N, N, 100, 100 }, Calculations.CalculateMarketMeannessIndex(Closes(1, 3, 1, 3, 1), MovingAvgType.SimpleMovingAverage, 4).OutputValues["Mmi"]);
    }

    [Fact]
    public void DonchianChannelWidth_IsTheSmoothedRangeOfTheWindow()
    {
        // Widths over 3 bars: 4, 3, 2; smoothed over 2 bars.
        Series(new[] { N, N, N, 3.5, 2.5 }, Closes(1, 5, 3, 2, 4).CalculateDonchianChannelWidth(MovingAvgType.SimpleMovingAverage, 3, 2).OutputValues["Dcw"]);
    }

    [Fact]
    public void StandardDeviationVolatility_IsThePopulationDeviation()
    {
        var sd = Calculations.CalculateStandardDeviationVolatility(Closes(2, 4, 4, 4, 5, 5, 7, 9), MovingAvgType.SimpleMovingAverage, 8).OutputValues["StdDev"];
        Series(new[] { N, N, N, N, N, N, N, 2 }, sd);
    }

    [Fact]
    public void VerticalHorizontalFilter_IsTheRangeOverTheSumOfMoves()
    {
        Assert.Equal(0.25, Calculations.CalculateVerticalHorizontalFilter(Closes(1, 3, 1, 3, 1), MovingAvgType.Smma, 4, 2).OutputValues["Vhf"][4]);
    }

    [Fact]
    public void MovingAverageBandWidth_IsTheBandSpanOverTheSlowAverage()
    {
        // Fast (1) and slow (2) averages differ by 1 around a slow average of 2: bands 2 apart.
        var mabw = Calculations.CalculateMovingAverageBandWidth(Closes(1, 3, 1, 3), MovingAvgType.SimpleMovingAverage, 1, 2, 1.0).OutputValues["Mabw"];
        Series(new[] { N, 100, 100, 100 }, mabw);
    }

    [Fact]
    public void PriceVolumeTrend_AddsVolumeTimesRelativeChange()
    {
        double[] c = { 10, 11, 9.9 };
        var pvt = Calculations.CalculatePriceVolumeTrend(Bars(c, c, c, new double[] { 100, 200, 300 }), MovingAvgType.SimpleMovingAverage, 2);
        Series(new[] { 0, 20, -10.0 }, pvt.OutputValues["Pvt"]);
        Series(new[] { N, 10, 5.0 }, pvt.OutputValues["Signal"]);
    }

    [Fact]
    public void RsiFamily_OfASteadilyRisingSeriesIsHundred()
    {
        var c = Enumerable.Range(1, 120).Select(i => (double)i).ToArray();
        Assert.Equal(100, Calculations.CalculateRelativeStrengthIndex(Closes(c), MovingAvgType.WildersSmoothingMethod, 14, 3).OutputValues["Rsi"].Last());
        Assert.Equal(100, Closes(c).CalculateApirineSlowRelativeStrengthIndex(maType: MovingAvgType.WildersSmoothingMethod, length: 14, smoothLength: 6).OutputValues["Asrsi"].Last());
        Assert.Equal(100, Calculations.CalculateSelfAdjustingRelativeStrengthIndex(Closes(c), MovingAvgType.SimpleMovingAverage, 14, 21, 2.0).OutputValues["Signal"].Last());
        Assert.Equal(100, Calculations.CalculateDominantCycleTunedRelativeStrengthIndex(Closes(c), 5).OutputValues["Rsi"].Last());
        // Rising highs and lows: all directional movement is up.
        Assert.Equal(100, Calculations.CalculateAverageDirectionalIndex(Bars(c.Select(x => x + 1).ToArray(), c, c), MovingAvgType.WildersSmoothingMethod, 14).OutputValues["Adx"].Last());
    }

    [Fact]
    public void AdaptiveRsi_FollowsThePriceByTheRsisDistanceFromFifty()
    {
        // Wilder's RSI over 2 bars: 50, 75, 37.5, so the smoothing factors are 0, 0.5, 0.25.
        var arsi = Calculations.CalculateAdaptiveRelativeStrengthIndex(Closes(1, 3, 1, 3, 1), MovingAvgType.WildersSmoothingMethod, 2).OutputValues["Arsi"];
        Series(new[] { N, N, 1, 2, 1.75 }, arsi);
    }

    [Fact]
    public void CoralTrend_CascadesEmas()
    {
        // cd = 0 leaves the third EMA; length 3 gives alpha 2/3: 2, 4/3, 8/9 after a step from 0 to 3.
        Series(new[] { 0, 8.0 / 9 }, Closes(0, 3).CalculateCoralTrendIndicator(length: 3, cd: 0).OutputValues["Cti"]);
    }

    [Fact]
    public void TrendIntensityIndex_IsTheShareAboveTheAverage()
    {
        // Distances from the 2-bar mean: +1, -0.5, 0.
        var tii = Calculations.CalculateTrendIntensityIndex(Closes(1, 3, 2, 2), MovingAvgType.SimpleMovingAverage, 2, 2).OutputValues["Tii"];
        Series(new[] { N, N, 200.0 / 3, 0 }, tii);
    }

    [Fact]
    public void TrendStep_MovesOnlyBeyondTwoStandardDeviations()
    {
        // Thresholds 0, 9.43, 9.93: the jump to 20 moves the step, the rise to 21 does not.
        Series(new[] { N, N, 10, 20, 20.0 }, Calculations.CalculateTrendStep(Closes(10, 10, 10, 20, 21), 3).OutputValues["Ts"]);
    }

    [Fact]
    public void WaveTrendOscillator_ScalesTheDistanceFromItsAverageByTheMeanDeviation()
    {
        var wto = Calculations.CalculateWaveTrendOscillator(Closes(1, 3, 1, 3), InputName.Close, MovingAvgType.SimpleMovingAverage, 2, 1, 2);
        Series(new[] { N, N, -1 / 0.015, 1 / 0.015 }, wto.OutputValues["Wto"]);
        Series(new[] { N, N, N, 0.0 }, wto.OutputValues["Signal"]);
    }
}
