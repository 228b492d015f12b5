/*
 * Runs the rotation backtest engine, watchlist scanner, config store, position extraction and
 * session cache over synthetic daily bars from an in-memory provider. BarsProvider turns
 * per-symbol close formulas into bars on a fixed weekday calendar and counts its requests. Run
 * wires one provider instance in as both data source and compressor. Each test checks one visible
 * outcome: rebalance dates, holdings, trade sizes, rule effects, ranking, saved configs, open
 * positions or cache hits. The static session cache is switched off in the constructor, and only
 * the cache test turns it on and then off again.
 */
using System.Globalization;
using BrivaNex.RotationEngine.Allocation;
using BrivaNex.RotationEngine.Core;
using BrivaNex.RotationEngine.Helpers;
using BrivaNex.RotationEngine.Interfaces;
using BrivaNex.RotationEngine.Models;
using BrivaNex.RotationEngine.Scanner.Models;
using BrivaNex.RotationEngine.Scanner.Services;
using BrivaNex.RotationEngine.Services;
using BrivaNex.RotationEngine.Strategies;
using Xunit;

namespace BrivaNex.Tests;

/// <summary>
/// Hand-made daily bars served through the engines' data provider (bar i on the i-th weekday from 2023-01-02)
/// </summary>
internal class BarsProvider : IWebDataProvider, IDataCompressor
{
    /// <summary>
    /// The first 160 weekdays from Monday 2 January 2023; 300 calendar days are more than enough to
    /// yield them. Bar index i in the close formulas is the position in this list.
    /// </summary>
    public static readonly List<DateTime> Days = Enumerable.Range(0, 300).Select(i => new DateTime(2023, 1, 2).AddDays(i))
        .Where(d => d.DayOfWeek != DayOfWeek.Saturday && d.DayOfWeek != DayOfWeek.Sunday).Take(160).ToList();
    private readonly Dictionary<string, Func<int, double>> _closes;
    /// <summary>
    /// Incremented on each EOD request; the cache test uses it to count how many loads reached the
    /// provider.
    /// </summary>
    public int Requests;
    public BarsProvider(Dictionary<string, Func<int, double>> closes) { _closes = closes; }

    public Task<List<IStockDataInfo>> GetEODDataAsync(string symbol, DateTime start, DateTime end)
    {
        Requests++;
        // An unknown symbol gets an empty list. Otherwise only days whose date lies in start..end
        // are returned, each priced by the symbol's formula at its index, e.g. Days[20] uses
        // f(20).
        return Task.FromResult(_closes.TryGetValue(symbol, out var f)
            ? Days.Select((d, i) => (d, i)).Where(x => x.d >= start.Date && x.d <= end.Date)
                .Select(x => (IStockDataInfo)new Bar(x.d, f(x.i))).ToList()
            : new List<IStockDataInfo>());
    }
    /// <summary>
    /// No intraday bars are served, and compression hands the bars back as they are, since they are
    /// already daily.
    /// </summary>
    public Task<List<IStockDataInfo>> Get5MinDataAsync(string symbol, DateTime start, DateTime end) => Task.FromResult(new List<IStockDataInfo>());
    public List<IMarketData> CompressToDaily(List<IMarketData> data, DateTime startDate, DateTime endDate) => data;

    /// <summary>
    /// Flat bar: open equals close, and high and low sit 1% either side, giving every bar a range
    /// of 2% of close.
    /// </summary>
    private record Bar(DateTime Day, double Close) : IStockDataInfo
    {
        /// <summary>
        /// Invariant culture keeps the date text the same whatever the machine's locale.
        /// </summary>
        public string Timestamp => Day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        public double Open => Close;
        public double High => Close * 1.01;
        public double Low => Close * 0.99;
        public double Volume => 1000;
    }
}

public class RotationEngineTests
{
    /// <summary>
    /// A compounds 1% a bar, B compounds 0.5% and C loses 0.2%, so their momentum ranks A, B, C at
    /// every date.
    /// </summary>
    private static readonly Dictionary<string, Func<int, double>> Steady = new()
    {
        ["A"] = i => 100 * Math.Pow(1.01, i),
        ["B"] = i => 100 * Math.Pow(1.005, i),
        ["C"] = i => 100 * Math.Pow(0.998, i),
    };

    // A rises then crashes, E falls then spikes; IDX (regime) outruns every stock, then turns down at bar 90; IDX2 (benchmark) rises 2% a day
    private static readonly Dictionary<string, Func<int, double>> Mixed = new()
    {
        ["A"] = i => i <= 80 ? 100 * Math.Pow(1.01, i) : 100 * Math.Pow(1.01, 80) * Math.Pow(0.97, i - 80),
        ["B"] = i => 100 * Math.Pow(1.005, i),
        ["C"] = i => 100 * Math.Pow(0.998, i),
        ["E"] = i => i <= 100 ? 100 * Math.Pow(0.99, i) : 100 * Math.Pow(0.99, 100) * Math.Pow(1.03, i - 100),
        ["IDX"] = i => i <= 90 ? 100 * Math.Pow(1.015, i) : 100 * Math.Pow(1.015, 90) * Math.Pow(0.97, i - 90),
        ["IDX2"] = i => 100 * Math.Pow(1.02, i),
    };

    public RotationEngineTests()
    {
        // The session cache is static, so turning it off keeps one test's bars from being served
        // to another test with other formulas.
        SessionDataCache.IsCachingEnabled = false;
    }

    /// <summary>
    /// Starting at bar 20 leaves history for the lookbacks. The settings hold one stock, use a
    /// 10-bar momentum lookback and rebalance every 10 bars.
    /// </summary>
    private static BacktestConfiguration Config(params string[] symbols) => new()
    {
        Symbols = symbols.ToList(),
        StartDate = BarsProvider.Days[20],
        EndDate = BarsProvider.Days[^1],
        TopN = 1,
        MomentumLookback = 10,
        NumDays = 10,
        UseWebEOD = true
    };

    private static Task<BacktestResults> Run(BacktestConfiguration config, Dictionary<string, Func<int, double>> closes,
        IAllocationStrategy? allocation = null, IRebalancingStrategy? strategy = null)
    {
        var provider = new BarsProvider(closes);
        // Defaults are momentum ranking with fixed allocation.
        return new BacktestEngine(config, strategy ?? new MomentumROCStrategy(), allocation ?? new FixedAllocationStrategy(), provider, provider)
            .RunBacktestAsync();
    }

    [Fact]
    public async Task EngineHoldsTheTopNByRankAndRebalancesEveryNumDays()
    {
        var config = Config("A", "B", "C");
        config.TopN = 2;

        var results = await Run(config, Steady);

        var rebalances = results.EquityCurve.Select(e => e.Date).ToList();
        // The first equity point is bar 30, ten bars after the start date, and each later point is
        // exactly ten bars on.
        Assert.Equal(BarsProvider.Days[30], rebalances[0]);
        Assert.All(rebalances.Zip(rebalances.Skip(1)),
            p => Assert.Equal(10, BarsProvider.Days.IndexOf(p.Second) - BarsProvider.Days.IndexOf(p.First)));
        // With TopN 2, every rebalance buys A and B, the two stocks with positive momentum.
        Assert.All(rebalances, d => Assert.Equal(new[] { "A", "B" },
            results.Trades.Where(t => t.Action == "BUY" && t.Date == d).Select(t => t.Symbol).OrderBy(s => s)));
    }

    [Fact]
    public async Task LowVolatilityStrategyHoldsTheCalmestStock()
    {
        // CALM drifts up 0.01 a bar, while WILD swings between 100 and 110 on alternate bars.
        var closes = new Dictionary<string, Func<int, double>> { ["CALM"] = i => 100 + 0.01 * i, ["WILD"] = i => i % 2 == 0 ? 100 : 110 };

        var results = await Run(Config("WILD", "CALM"), closes, strategy: new LowVolatilityATRStrategy());

        Assert.NotEmpty(results.Trades);
        // Every trade, buy or sell, must be in CALM.
        Assert.All(results.Trades, t => Assert.Equal("CALM", t.Symbol));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task AllocationSizesEachBuyFromInitialOrCurrentCash(bool compounding)
    {
        var results = await Run(Config("A", "B", "C"), Steady,
            compounding ? new CompoundingAllocationStrategy() : new FixedAllocationStrategy());

        // The second buy comes after the first holding period, by which time compounded cash has
        // grown.
        var secondBuy = results.Trades.Where(t => t.Action == "BUY").ElementAt(1);
        double value = secondBuy.Price * secondBuy.Shares;
        // With compounding, A gains about 10.5% over ten bars (1.01^10), so the buy exceeds
        // 105000. Fixed sizing spends at most the 100000 starting amount, less under one share's
        // price lost to whole shares.
        if (compounding)
            Assert.True(value > 100000 * 1.05, $"compounding buys with the grown cash, got {value}");
        else
            Assert.InRange(value, 100000 - secondBuy.Price, 100000);
    }

    [Theory]
    [InlineData("StopLoss")]
    [InlineData("TakeProfit")]
    [InlineData("Costs")]
    [InlineData("Regime")]
    [InlineData("AbsoluteMomentum")]
    [InlineData("RelativeStrength")]
    [InlineData("ADXRange")]
    [InlineData("TrendBelowMA")]
    public async Task EachRuleChangesTheTradesAsConfigured(string rule)
    {
        // A run with no rule, so each rule can be shown to change the trade list.
        var baseline = await Run(Config("A", "B", "C", "E"), Mixed);
        var config = Config("A", "B", "C", "E");
        var filters = new StockFilterConfiguration { Enabled = true, FilterIndex = "IDX2" };
        switch (rule)
        {
            case "StopLoss": config.StopLossPercent = 5; break;
            case "TakeProfit": config.TakeProfitPercent = 5; break;
            case "Costs": config.TransactionCostPercent = 1; break;
            case "Regime":
                config.RegimeIndex = "IDX";
                config.ApplyRegimeFilter = true;
                config.RegimeConfig = new RegimeConfiguration { Method = RegimeMethod.SMA, Period = 20 };
                break;
            case "AbsoluteMomentum": filters.AbsoluteMomentumEnabled = true; filters.AbsoluteMomentumPeriod = 60; break;
            case "RelativeStrength": filters.RelativeStrengthEnabled = true; filters.RelativeStrengthPeriod = 10; break;
            case "ADXRange": filters.ADXRangeEnabled = true; filters.ADXMin = 0; filters.ADXMax = 5; break;
            case "TrendBelowMA": filters.TrendFilterEnabled = true; filters.TrendFilterRequireAboveMA = false; filters.TrendFilterPeriod = 20; break;
        }
        // Filter settings are attached only for the four filter rules; the other four rules run
        // without a stock filter.
        if (filters.GetActiveFilters().Count > 0)
            config.StockFilterConfig = filters;

        var results = await Run(config, Mixed);

        // Trades are compared by action, symbol, date and shares, so a change in any of these
        // counts.
        static string Trades(BacktestResults r) => string.Join(";", r.Trades.Select(t => $"{t.Action} {t.Symbol} {t.Date:d} {t.Shares}"));
        Assert.NotEqual(Trades(baseline), Trades(results));
        var rebalances = results.EquityCurve.Select(e => e.Date).ToHashSet();
        // Sells on dates that are not rebalance dates are rule-driven exits between rebalances.
        var exits = results.Trades.Where(t => t.Action == "SELL" && !rebalances.Contains(t.Date)).ToList();
        var summary = results.StockFilterSummary;
        switch (rule)
        {
            // A's 3% daily fall after bar 80 gives the stop a loss of at least 5% to catch.
            case "StopLoss": Assert.Contains(exits, t => t.ReturnPct <= -5); break;
            // A's 1% daily climb and E's 3% daily rise after bar 100 give the target gains of 5%
            // or more.
            case "TakeProfit": Assert.Contains(exits, t => t.ReturnPct >= 5); break;
            case "Costs":
                Assert.True(results.Metrics.TotalTransactionCosts > 0);
                // Costs come out of gross return, so the net return must end lower.
                Assert.True(results.Metrics.GrossTotalReturn > results.Metrics.TotalReturn);
                break;
            case "Regime":
                // After IDX turns down at bar 90 the regime can go inactive. Buys happen only
                // while it is active, some trades happen while it is inactive, and the regime
                // index itself is never traded.
                Assert.All(results.Trades.Where(t => t.Action == "BUY"), t => Assert.True(t.RegimeActive));
                Assert.Contains(results.Trades, t => t.RegimeActive == false);
                Assert.DoesNotContain(results.Trades, t => t.Symbol == "IDX");
                break;
            case "AbsoluteMomentum":
            case "TrendBelowMA":
                // These filters can push the pick down to the second or third ranked stock, or
                // leave none, and the summary counts each outcome.
                Assert.True(summary!.Rank2Selected + summary.Rank3Selected + summary.NoStockQualified > 0);
                break;
            // An ADX band of 0 to 5, or relative strength measured against IDX2, which outruns
            // every stock, leaves at least one rebalance with no stock that qualifies.
            default: Assert.True(summary!.NoStockQualified > 0); break;
        }
    }

    [Fact]
    public void HashOffsetIsStablePerWatchlistName()
    {
        var calc = new HashBasedOffsetCalculator();

        // A .txt extension does not change the offset. The offset lies in 0..period-1 and differs
        // between some names, and a period of 1 leaves only 0.
        Assert.Equal(calc.CalculateOffset("Banks.txt", 15), calc.CalculateOffset("Banks", 15));
        Assert.All(new[] { "Banks", "Pharma", "Autos", "IT", "Metals" }, n => Assert.InRange(calc.CalculateOffset(n, 15), 0, 14));
        Assert.True(new[] { "Banks", "Pharma", "Autos", "IT", "Metals" }.Select(n => calc.CalculateOffset(n, 15)).Distinct().Count() > 1);
        Assert.Equal(0, calc.CalculateOffset("Banks", 1));
    }

    [Fact]
    public async Task ScannerRanksWatchlistsByTheirBacktests()
    {
        var folder = Directory.CreateTempSubdirectory("rotscan").FullName;
        File.WriteAllLines(Path.Combine(folder, "Strong.txt"), new[] { "A", "B" });
        // Strong holds A, the fastest riser; Weak holds B and a line with text before a comma.
        File.WriteAllLines(Path.Combine(folder, "Weak.txt"), new[] { "Strong list,C", "B" });
        var provider = new BarsProvider(Steady);
        var config = new ScannerConfiguration
        {
            WatchlistFolder = folder,
            UseWebEOD = true,
            StartDate = BarsProvider.Days[20],
            EndDate = BarsProvider.Days[^1],
            TopN = 1,
            MomentumLookback = 10,
            NumDays = 10
        };

        var scanner = new WatchlistScanner(config, new HashBasedOffsetCalculator(), provider, provider);
        await scanner.ScanAllWatchlistsAsync();
        // A second scan on the same scanner reports only its own results
        var results = await scanner.ScanAllWatchlistsAsync();
        WatchlistScanner.ExportResultsToCSV(results, Path.Combine(folder, "scan.csv"));

        Assert.Equal((2, 2), (results.SuccessfulScans, results.Results.Count));
        // Strong can hold A, so it ranks above Weak.
        Assert.Equal(new[] { "Strong", "Weak" }, results.GetTopPerformers().Select(r => r.WatchlistName));
        var csv = File.ReadAllLines(Path.Combine(folder, "scan.csv"));
        // The first column holds the header's Watchlist title plus one row per watchlist; sorting
        // keeps the check free of row order.
        Assert.Equal(new[] { "Strong", "Watchlist", "Weak" }, csv.Select(l => l.Split(',')[0]).OrderBy(n => n));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void RotationConfigIsSavedLoadedAndDeleted()
    {
        var folder = Directory.CreateTempSubdirectory("rotcfg").FullName;
        // The manager is rooted in its own temp folder, which is removed at the end.
        var manager = new BacktestConfigManager(folder);
        manager.Save(new SavedBacktestConfig
        {
            ConfigName = "Banks 15d", Symbols = "A,B", StopLossPercent = 7, StrategyName = "RSI Oversold with Regime",
            RegimeConfig = new RegimeConfiguration { Method = RegimeMethod.DualEMA, Period2 = 40 },
            StockFilterConfig = new StockFilterConfiguration { Enabled = true, ADXRangeEnabled = true }
        });

        var loaded = manager.Load("Banks 15d")!;
        // A saved "with Regime" strategy comes back as the plain strategy with the regime filter on
        Assert.Equal(("RSI Oversold", true), (loaded.StrategyName, loaded.ApplyRegimeFilter));
        Assert.Equal((RegimeMethod.DualEMA, 40, 7.0), (loaded.RegimeConfig.Method, loaded.RegimeConfig.Period2, loaded.StopLossPercent!.Value));
        // Only ADXRange is enabled, and its period and band, which were left unset, come back as
        // 14 and 20-50.
        Assert.Equal(new[] { "ADX(14) 20-50" }, loaded.StockFilterConfig.GetActiveFilters());
        // Delete reports success, and afterwards Load returns null for that name.
        Assert.True(manager.Delete("Banks 15d"));
        Assert.Null(manager.Load("Banks 15d"));
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task ControlCenterScanGivesEachWatchlistItsOpenPositions()
    {
        var file = Path.GetTempFileName();
        File.WriteAllLines(file, new[] { "A", "B", "C" });
        var watchlist = new WatchlistConfig
        {
            WatchlistName = "Banks", WatchlistFilePath = file, StartDate = BarsProvider.Days[20], EndDate = BarsProvider.Days[^1],
            TopN = 1, LookbackPeriod = 10, NumDays = 10, UseOffset = false
        };
        var provider = new BarsProvider(Steady);

        // Maps the watchlist settings and the symbols from its file into a backtest configuration,
        // which is then run like the other tests.
        var config = ConfigMapper.ToBacktestConfiguration(watchlist, ConfigMapper.LoadSymbolsFromFile(watchlist.WatchlistFilePath));
        var results = await new BacktestEngine(config, new MomentumROCStrategy(), new FixedAllocationStrategy(), provider, provider).RunBacktestAsync();
        // The price map gives A a current price of 1000, which the position then reports.
        var positions = PositionExtractor.GetOpenPositions(results, watchlist.WatchlistName, new() { ["A"] = 1000 });
        PositionExtractor.UpdateConfigFromResults(watchlist, results);
        var summary = PositionExtractor.CreateSummary(watchlist, positions, null);

        // TopN 1 on Steady leaves A as the one open position.
        var position = Assert.Single(positions);
        Assert.Equal(("A", 1000.0), (position.Symbol, position.CurrentPrice));
        // Last rebalance on bar 150 of 160, 9 bars before the data ends, so the next is 1 day away
        Assert.Equal((1, 1000.0 * position.Shares, (int?)1), (summary.PositionCount, summary.TotalValue, summary.DaysToNextRebalance));
        File.Delete(file);
    }

    [Fact]
    public async Task SessionCacheServesRepeatedLoadsUntilCachingIsTurnedOff()
    {
        // Switched on for this test only and switched off again at the end.
        SessionDataCache.IsCachingEnabled = true;
        var provider = new BarsProvider(Steady);
        var loader = new ProviderDataLoader(provider);
        var symbols = new List<string> { "A", "B" };

        var first = await loader.LoadDataAsync(symbols, BarsProvider.Days[0], BarsProvider.Days[^1]);
        var second = await loader.LoadDataAsync(symbols, BarsProvider.Days[0], BarsProvider.Days[^1]);

        // Two requests, one per symbol, on the first load; the second load is served entirely from
        // the cache.
        Assert.Equal(2, provider.Requests);
        // The cache returns the same list instance, not a reloaded copy.
        Assert.Same(first["A"], second["A"]);
        Assert.Equal(2, SessionDataCache.GetCacheStats().EntryCount);
        SessionDataCache.IsCachingEnabled = false;
        // Turning caching off empties the cache, so other tests start with no cached bars.
        Assert.Equal(0, SessionDataCache.GetCacheStats().EntryCount);
    }
}
