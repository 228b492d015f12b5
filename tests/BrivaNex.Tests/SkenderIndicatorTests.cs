using BrivaNex.Models;
using Skender.Stock.Indicators;
using Xunit;

namespace BrivaNex.Tests;

/// <summary>
/// The indicators the strategies, scans and calculators compute on, against short series worked
/// out by hand from each definition. Bars have high = close + 1 and low = close - 1; NaN stands for
/// a warm-up bar, whose value must be null.
/// </summary>
public class SkenderIndicatorTests
{
    const double N = double.NaN;

    static List<MarketData> Bars(string closes) => closes.Split(',').Select((c, i) => new MarketData
    {
        DateTime = new DateTime(2024, 1, 1).AddDays(i),
        Open = double.Parse(c), High = double.Parse(c) + 1, Low = double.Parse(c) - 1, Close = double.Parse(c),
        Volume = 100, Symbol = "T"
    }).ToList();

    static IEnumerable<double?> Compute(string indicator, List<Quote> q) => indicator switch
    {
        "SMA3" => q.GetSma(3).Select(r => r.Sma),
        "EMA3" => q.GetEma(3).Select(r => r.Ema),
        "WMA3" => q.GetWma(3).Select(r => r.Wma),
        "HMA4" => q.GetHma(4).Select(r => r.Hma),
        "RSI2" => q.GetRsi(2).Select(r => r.Rsi),
        "CMO3" => q.GetCmo(3).Select(r => r.Cmo),
        "SlopeLine3" => q.GetSlope(3).Select(r => (double?)r.Line),
        "ATR3" => q.GetAtr(3).Select(r => r.Atr),
        "CCI3" => q.GetCci(3).Select(r => r.Cci),
        "ADX2" => q.GetAdx(2).Select(r => r.Adx),
        "MFI2" => q.GetMfi(2).Select(r => r.Mfi),
        "StochK3" => q.GetStoch(3, 1, 1).Select(r => r.K),
        "SuperTrend2x1" => q.GetSuperTrend(2, 1).Select(r => (double?)r.SuperTrend),
        "SMI2" => q.GetSmi(2, 1, 1, 1).Select(r => r.Smi),
        "PSAR" => q.GetParabolicSar(0.02, 0.2).Select(r => r.Sar),
        "STC2-1-2" => q.GetStc(2, 1, 2).Select(r => r.Stc),
        "StochRsi1-2" => q.GetStochRsi(1, 2, 1, 1).Select(r => r.StochRsi),
        "MACDSignal2-4-2" => q.GetMacd(2, 4, 2).Select(r => r.Signal),
        "BBUpper3x2" => q.GetBollingerBands(3, 2).Select(r => r.UpperBand),
        "HtTrendline" => q.GetHtTrendline().Select(r => r.Trendline),
        "UseHigh" => q.Use(CandlePart.High).Select(r => (double?)r.Close),
        _ => throw new ArgumentException(indicator)
    };

    [Theory]
    [InlineData("SMA3", "1,2,3,4,5,6", new[] { N, N, 2, 3, 4, 5 })]
    [InlineData("EMA3", "1,2,3,4,5,6", new[] { N, N, 2, 3, 4, 5 })]                   // seeded with the SMA, then half-way steps
    [InlineData("WMA3", "1,2,3,4,5,6", new[] { N, N, 2.3333, 3.3333, 4.3333, 5.3333 })] // (1x1 + 2x2 + 3x3) / 6
    [InlineData("HMA4", "1,2,3,4,5,6", new[] { N, N, N, N, 5, 6 })]                   // Hull removes the lag of a straight line
    [InlineData("RSI2", "1,2,1,2", new[] { N, N, 50, 75 })]                           // Wilder smoothing: gain .75, loss .25
    [InlineData("CMO3", "1,2,3,4,5,6", new[] { N, N, N, 100, 100, 100 })]
    [InlineData("SlopeLine3", "1,2,3,4,5,6", new[] { N, N, 3, 4, 5, 6 })]             // the fitted line of a line is the line
    [InlineData("ATR3", "1,2,3,4,5,6", new[] { N, N, N, 2, 2, 2 })]                   // constant range 2
    [InlineData("CCI3", "1,2,3,4,5,6", new[] { N, N, 100, 100, 100, 100 })]           // (3 - 2) / (0.015 x 2/3)
    [InlineData("ADX2", "1,2,3,4,5,6", new[] { N, N, N, 100, 100, 100 })]             // only +DM, so DX is 100
    [InlineData("MFI2", "1,2,3,4,5,6", new[] { N, N, 100, 100, 100, 100 })]           // no negative money flow
    [InlineData("StochK3", "1,2,3,4,5,6", new[] { N, N, 75, 75, 75, 75 })]            // close 3 in the range 0..4
    [InlineData("SuperTrend2x1", "1,2,3,4,5,6", new[] { N, N, 1, 2, 3, 4 })]          // up trend: midpoint - 1 x ATR(2)
    [InlineData("SMI2", "1,2,3,4,5,6", new[] { N, 33.3333, 33.3333, 33.3333, 33.3333, 33.3333 })] // 0.5 / (0.5 x 3)
    [InlineData("PSAR", "1,2,3,4,5,6", new[] { N, 0, 0, 0.24, 0.6208, 1.1587 })]      // held under the two prior lows
    [InlineData("STC2-1-2", "1,4,9,16,25,36", new[] { N, N, N, N, 100, 100 })]         // MACD keeps rising
    [InlineData("StochRsi1-2", "1,2,1,2,1,2", new[] { N, N, 0, 100, 0, 100 })]         // RSI(1) swings 100/0
    [InlineData("MACDSignal2-4-2", "1,2,3,4,5,6", new[] { N, N, N, N, 1, 1 })]         // EMA lags (n-1)/2: 1.5 - 0.5
    [InlineData("BBUpper3x2", "1,2,3,4,5,6", new[] { N, N, 3.6330, 4.6330, 5.6330, 6.6330 })] // 2 + 2 x sqrt(2/3)
    [InlineData("HtTrendline", "10,10,10,10,10,10,10,10,10,10,10,10,10", new[] { N, N, N, N, N, N, N, N, N, N, N, 10, 10 })]
    [InlineData("UseHigh", "1,2,3", new[] { 2.0, 3, 4 })]
    public void IndicatorFollowsItsDefinitionAndIsNullDuringWarmUp(string indicator, string closes, double[] expected)
    {
        var bars = Bars(closes);
        var quotes = bars.ToQuote();

        var actual = Compute(indicator, quotes).ToList();

        Assert.Equal(expected.Length, actual.Count);
        for (int i = 0; i < expected.Length; i++)
        {
            if (double.IsNaN(expected[i])) Assert.Null(actual[i]);
            else Assert.Equal(expected[i], actual[i]!.Value, 3);
        }
    }

    [Fact]
    public void ToQuoteKeepsEveryBarsValues()
    {
        var bars = new List<MarketData>
        {
            new() { DateTime = new DateTime(2024, 3, 1, 9, 15, 0), Open = 10.5, High = 12.25, Low = 9.75, Close = 11, Volume = 1500 },
            new() { DateTime = new DateTime(2024, 3, 1, 9, 20, 0), Open = 11, High = 11.5, Low = 10.125, Close = 10.5, Volume = 0 }
        };

        var quotes = bars.ToQuote();

        Assert.Equal(
            bars.Select(b => (b.DateTime, b.Open, b.High, b.Low, b.Close, (double)b.Volume)),
            quotes.Select(q => (q.Date, (double)q.Open, (double)q.High, (double)q.Low, (double)q.Close, (double)q.Volume)));
    }
}
