/*
 * Loads the indicator plug-ins straight from their DLLs and calls each one's static Calculate by
 * reflection, with arguments built from compact strings: comma-separated MarketData fields for the
 * price series and pipe-separated parameter values. The plug-ins are first copied from the main
 * project's build output beside the tests; PluginDir's static initializer does this once, before
 * first use. The tests check that every named plot comes back with one value per bar, that two
 * plug-ins match values worked out by hand, that the KNN win rate is unchanged by later bars, and
 * that a scan finds and runs its plug-in.
 */
using System.Globalization;
using System.Reflection;
using BrivaNex.Models;
using BrivaNex.ScanEngine.Scans;
using Xunit;

namespace BrivaNex.Tests;

/// <summary>
/// The indicator plug-ins as the program reaches them: DLLs in Plugins/Indicators beside the program, each
/// Calculate found by reflection and called with one series per CalcOptions entry, then the Parameters in order.
/// GetDefinition builds WPF colours, so the CalcOptions, defaults and plot names below are read from each definition.
/// </summary>
public class IndicatorPluginTests
{
    /// <summary>
    /// A static initializer runs once, when the class is first touched, so the copy happens before
    /// any test loads a DLL.
    /// </summary>
    private static readonly string PluginDir = CopyPluginsBesideTests();

    // The build copies the plug-ins into the program's Plugins/Indicators; the tests run beside their own copy of it.
    private static string CopyPluginsBesideTests()
    {
        // Trimming the trailing separator makes Name and Parent refer to the output folder itself.
        var bin = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));
        var root = bin;
        while (!File.Exists(Path.Combine(root.FullName, "BrivaNex.sln"))) root = root.Parent;
        // Reuses the last two folder names of the test output path, so the program's matching
        // build output is read.
        string source = Path.Combine(root.FullName, "BrivaNex", "bin", bin.Parent.Name, bin.Name, "Plugins", "Indicators");
        string target = Path.Combine(bin.FullName, "Plugins", "Indicators");
        Directory.CreateDirectory(target);
        foreach (var dll in Directory.GetFiles(source, "*.dll"))
            File.Copy(dll, Path.Combine(target, Path.GetFileName(dll)), true);
        return target;
    }

    /// <summary>
    /// Close swings ±10 on a line rising 0.1 a bar, with High and Low 2 either side; Open uses the
    /// previous bar's sine term.
    /// </summary>
    private static List<MarketData> Bars(int n) => Enumerable.Range(0, n).Select(i => new MarketData
    {
        DateTime = new DateTime(2024, 1, 1).AddDays(i),
        Close = 100 + 10 * Math.Sin(i / 5.0) + i * 0.1,
        High = 102 + 10 * Math.Sin(i / 5.0) + i * 0.1,
        Low = 98 + 10 * Math.Sin(i / 5.0) + i * 0.1,
        Open = 100 + 10 * Math.Sin((i - 1) / 5.0) + i * 0.1,
        Volume = 1000
    }).ToList();

    // The calculator's call: the series named in CalcOptions, then each parameter converted to int or double as
    // Calculate declares it, other types passed as stored.
    private static object Calculate(string type, string calcOptions, string parameters, List<MarketData> bars)
    {
        // The DLL name is the type name without its last segment: JurikMA.JurikMAIndicator loads
        // BrivaNex.Indicator.JurikMA.dll.
        var method = Assembly.LoadFrom(Path.Combine(PluginDir, type[..type.LastIndexOf('.')] + ".dll"))
            .GetType(type).GetMethod("Calculate", BindingFlags.Public | BindingFlags.Static);
        // The cast to double needs the property to be a double itself; any other type throws
        // InvalidCastException.
        var args = calcOptions.Split(',').Select(o => (object)bars.Select(b => (double)typeof(MarketData).GetProperty(o).GetValue(b)).ToList()).ToList();
        var types = method.GetParameters();
        foreach (var p in parameters.Split('|'))
        {
            // The next parameter's index equals the number of arguments built so far, which starts
            // after the series.
            var t = types[args.Count].ParameterType;
            // Parsing through double lets "2.0" fill an int; the invariant culture keeps "0.12"
            // from depending on the machine's locale.
            args.Add(t == typeof(int) ? Convert.ToInt32(double.Parse(p, CultureInfo.InvariantCulture))
                : t == typeof(double) ? double.Parse(p, CultureInfo.InvariantCulture) : p);
        }
        // Too few values fail here; too many would already fail at the index lookup above.
        Assert.Equal(types.Length, args.Count);
        // Calculate is static, so it is invoked with no target object.
        return method.Invoke(null, args.ToArray());
    }

    [Theory]
    [InlineData("BrivaNex.Indicator.ChoppinessIndex.ChoppinessIndexIndicator", "Close", "14|0.12|0.88|60|0", "CI,UpperBand,LowerBand")]
    [InlineData("BrivaNex.Indicator.MarketMeannessIndex.MarketMeannessIndexIndicator", "Close", "100|0.12|0.88|60|0", "MMI,UpperBand,LowerBand")]
    [InlineData("BrivaNex.Indicator.AdaptiveR.AdaptiveRIndicator", "Close", "9|0|0", "BullishLine,BearishLine")]
    [InlineData("BrivaNex.Indicator.AdaptiveTrendSignals.AdaptiveTrendSignalsIndicator", "Close,High,Low", "14|21|2.0|10|100|0|0", "BullishTrend,BearishTrend")]
    [InlineData("BrivaNex.Indicator.BollingerBandWidth.BollingerBandWidthIndicator", "Close", "10|50|1|0.12|0.88|60|0", "Width,UpperBand,LowerBand")]
    [InlineData("BrivaNex.Indicator.DonchianChannelWidth.DonchianChannelWidthIndicator", "Close", "20|22", "DCW")]
    [InlineData("BrivaNex.Indicator.DynamicZonesRSI.DynamicZonesRSIIndicator", "Close,High,Low,Open", "14|0.12|0.88|60|60|2", "RSI,OB Zone,OS Zone")]
    [InlineData("BrivaNex.Indicator.HistoricalVolatility.HistoricalVolatilityIndicator", "Close", "20|252", "HV")]
    [InlineData("BrivaNex.Indicator.HistoricalVolatilityPercentile.HistoricalVolatilityPercentileIndicator", "Close", "21|252|252", "HVP")]
    [InlineData("BrivaNex.Indicator.JCParabolic.JCParabolicIndicator", "High,Low,Close", "10|0.0|1|1|0|0", "JFGHLA")]
    [InlineData("BrivaNex.Indicator.JurikCFBEMA.JurikCFBEMAIndicator", "Close", "50|10|8|10|20|10|0.0|1|1|0|0", "JCFB_EMA")]
    [InlineData("BrivaNex.Indicator.JurikCFBJMA.JurikCFBJMAIndicator", "Close,High,Low", "50|10|8|8|34|10|0.0|0.0|1|1|0|0", "JCFB_JMA")]
    [InlineData("BrivaNex.Indicator.JurikMA.JurikMAIndicator", "Close", "7|50.0|2.0", "JMA")]
    [InlineData("BrivaNex.Indicator.JurikVelocity.JurikVelocityIndicator", "Close", "25|0|0", "JurikVelocity,ZeroLine")]
    [InlineData("BrivaNex.Indicator.KnnPatternMatcher.KnnPatternMatcherIndicator", "Close,High,Low", "10|5|10|500", "WinRate,Neutral,Bullish,Bearish")]
    [InlineData("BrivaNex.Indicator.MLPattern.BullishHS.MLPatternBullishHSIndicator", "Close", "85.0|30|150|0|5|30", "BarsAgo,RecentLine,MaxLine")]
    [InlineData("BrivaNex.Indicator.RegimeDetector.RegimeDetectorIndicator", "Close,High,Low", "20|0|0", "Uptrend,Downtrend,MidLine")]
    [InlineData("BrivaNex.Indicator.RegimeFilter.RegimeFilterIndicator", "Close,High,Low", "50|10|8|8|34|21|0.0|34|14|5", "RegimeScore,TrendThreshold,ChopThreshold")]
    [InlineData("BrivaNex.Indicator.RSComparative.RSComparativeIndicator", "Close", "NIFTY|WebEOD|0|5|10|20", "MA5,MA10,MA20")]
    [InlineData("BrivaNex.Indicator.RSIJurik.RSIJurikIndicator", "Close", "14|0.12|0.88|60|0", "RSX,UpperBand,LowerBand")]
    [InlineData("BrivaNex.Indicator.RSReturn.RSReturnIndicator", "Close", "NIFTY|WebEOD|0|20|60|120", "Short,Medium,Long,ZeroLine")]
    [InlineData("BrivaNex.Indicator.StdDevVolatility.StdDevVolatilityIndicator", "Close", "20", "StdDev")]
    [InlineData("BrivaNex.Indicator.VerticalHorizontalFilter.VerticalHorizontalFilterIndicator", "Close", "18|6|0.12|0.88|60|0", "VHF,UpperBand,LowerBand")]
    public void EachPluginCalculatesThePlotsItsDefinitionNames(string type, string calcOptions, string parameters, string plots)
    {
        // 300 bars are more than any listed warm-up length, such as the 252-bar volatility
        // windows.
        var result = Calculate(type, calcOptions, parameters, Bars(300));

        // A single list (JC Moving Average) is drawn as the definition's one plot.
        var series = result as Dictionary<string, List<double>> ?? new() { [plots] = (List<double>)result };
        foreach (var plot in plots.Split(','))
        {
            Assert.True(series.ContainsKey(plot), $"{type} lacks {plot}");
            // Every named plot must hold one value per bar.
            Assert.Equal(300, series[plot].Count);
        }
    }

    [Fact]
    public void PluginValuesMatchTheirFormulas()
    {
        var closes = new[] { 100.0, 110, 100, 110, 100 }.Select(c => new MarketData { Close = c }).ToList();
        // Historical volatility of returns alternating +-ln(1.1) over 2 bars, annual factor 1: the
        // population deviation ln(1.1), in percent; the first `length` bars are 0.
        double r = Math.Round(Math.Log(1.1) * 100, 9);
        var hv = (Dictionary<string, List<double>>)Calculate("BrivaNex.Indicator.HistoricalVolatility.HistoricalVolatilityIndicator", "Close", "2|1", closes);
        // Rounding both sides to 9 places absorbs floating-point noise in the logarithms.
        Assert.Equal(new[] { 0, 0, r, r, r }, hv["HV"].Select(v => Math.Round(v, 9)));

        // JC Velocity, length 2, on 1,2,3: weights 2,1,0 give (4*3 + 2)/5 - (2*3 + 2)/3 = 2/15.
        var rising = new[] { 1.0, 2, 3 }.Select(c => new MarketData { Close = c }).ToList();
        var velocity = (Dictionary<string, List<double>>)Calculate("BrivaNex.Indicator.JurikVelocity.JurikVelocityIndicator", "Close", "2|0|0", rising);
        // Index 1 is still inside the 2-bar warm-up, so it is NaN rather than 0.
        Assert.True(double.IsNaN(velocity["JurikVelocity"][1]));
        Assert.Equal(2.0 / 15, velocity["JurikVelocity"][2], 9);
    }

    [Fact]
    public void KnnWinRateUsesOnlyOutcomesKnownAtEachBar()
    {
        // A steady rise, whose nearest patterns are the latest ones; then the same bars falling after bar 200.
        const string knn = "BrivaNex.Indicator.KnnPatternMatcher.KnnPatternMatcherIndicator";
        // High and Low sit 1 either side of each close.
        List<MarketData> Rise(Func<int, double> close) => Enumerable.Range(0, 300).Select(i => new MarketData { Close = close(i), High = close(i) + 1, Low = close(i) - 1 }).ToList();
        var before = ((Dictionary<string, List<double>>)Calculate(knn, "Close,High,Low", "10|5|10|500", Rise(i => 100 + i)))["WinRate"];
        // Bar 200 still closes at 300; bar 201 drops to 99 and the closes keep falling.
        var after = ((Dictionary<string, List<double>>)Calculate(knn, "Close,High,Low", "10|5|10|500", Rise(i => i > 200 ? 300 - i : 100 + i)))["WinRate"];

        // Closes after bar 200 change no win rate up to bar 200.
        Assert.Equal(before.Take(201), after.Take(201));
    }

    [Fact]
    public void BullishHSScanLoadsThePluginByNameAndScansTheBars()
    {
        // Reading PluginDir runs its initializer, so the DLLs are in place before the scan loads
        // its plug-in itself.
        _ = PluginDir;
        var table = new MLBullishHSScan().Run(Bars(200), "TEST", "list");

        var row = Assert.Single(table.Rows.Cast<System.Data.DataRow>());
        Assert.Equal("TEST", row["Symbol"]);
        // The score is only checked for range, 0 to 100, not for any particular value.
        Assert.InRange((int)row["Strict85"], 0, 100);
        // LTP is the last close formatted to 2 decimals as text.
        Assert.Equal(Bars(200)[^1].Close.ToString("F2"), row["LTP"]);
    }
}
