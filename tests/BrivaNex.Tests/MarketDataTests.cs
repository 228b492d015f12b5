/*
 * Checks a web data provider against a local server process that the class fixture starts once and
 * shares across these tests. The checks cover login, listing exchanges, segments and symbols,
 * fetching bars by date range and by count, a refused key, and logging in again after the token
 * expires. Returned bars are compared field by field with the CSV rows the server serves. A last
 * test checks that the data compressor counts intraday bars and raises errors on bad input.
 */
using System.Globalization;
using System.Reflection;
using BrivaNex.Helpers;
using BrivaNex.Models;
using BrivaNex.Services.WebDataProvider;
using Xunit;

namespace BrivaNex.Tests;

public class MarketDataTests : IClassFixture<MarketDataTests.Server>
{
    /// <summary>
    /// Wrapping the process in an IDisposable fixture lets xUnit dispose it after the class's last
    /// test.
    /// </summary>
    public sealed class Server : IDisposable
    {
        public RenmeRexServerProcess Process { get; } = new RenmeRexServerProcess();
        public void Dispose() => Process.Dispose();
    }

    private readonly string _baseUrl;

    public MarketDataTests(Server server) => _baseUrl = server.Process.BaseUrl;

    /// <summary>
    /// Skip(1) drops the CSV header, so index 0 is the first bar.
    /// </summary>
    private static string[] DataRows(string file) =>
        File.ReadAllLines(Path.Combine(RenmeRexServerProcess.DataFolder, file)).Skip(1).ToArray();

    /// <summary>
    /// Fields are timestamp, open, high, low, close, volume; prices parse with the invariant
    /// culture so the decimal point does not depend on the machine's culture.
    /// </summary>
    private static void AssertBar(string row, StockDataInfo bar)
    {
        var f = row.Split(',');
        Assert.Equal(f[0], bar.Timestamp);
        Assert.Equal(double.Parse(f[1], CultureInfo.InvariantCulture), bar.Open);
        Assert.Equal(double.Parse(f[2], CultureInfo.InvariantCulture), bar.High);
        Assert.Equal(double.Parse(f[3], CultureInfo.InvariantCulture), bar.Low);
        Assert.Equal(double.Parse(f[4], CultureInfo.InvariantCulture), bar.Close);
        Assert.Equal(long.Parse(f[5]), bar.Volume);
    }

    [Fact]
    public async Task ProviderLogsInListsSymbolsAndGetsBarsByDateRangeAndByCount()
    {
        var provider = new RenmeRexProvider(_baseUrl, "BrivaNex", "TA", RenmeRexServerProcess.ApiKey);
        Assert.True(await provider.AuthenticateAsync());

        var nse = (await provider.GetExchangesWithDataAsync()).Single(e => e.Code == "NSE");
        var eq = (await provider.GetSegmentsAsync()).Single(s => s.Code == "EQ");
        var master = await provider.GetMasterDataWithDetailsAsync(nse.Id, eq.Id, "30");
        Assert.Contains("NIFTY - Nifty 50 Index", await provider.GetMasterDataAsync(nse.Id, eq.Id, "30"));
        // The symbol is looked up by the lowercase name "nifty"; its Id drives both bar requests
        // below.
        var nifty = provider.FindSymbolInMasterData(master, "nifty");

        // The request spans the same single day, 09:15 to 15:30, so the count and each bar in
        // order must match that day's rows.
        var day = DataRows("NIFTY_30.csv").Where(r => r.StartsWith("2025-03-27")).ToArray();
        var range = await provider.GetStockDataAsync(nifty.Id, nse.Id, eq.Id, "30", "2025-03-27", "2025-03-27", "09:15", "15:30");
        Assert.Equal(day.Length, range.Count);
        for (int i = 0; i < day.Length; i++) AssertBar(day[i], range[i]);

        var daily = DataRows("NIFTY_EOD.csv");
        // The three returned bars must equal the file's last three rows, oldest first.
        var last = await provider.GetLatestBarsAsync(nifty.Id, nse.Id, eq.Id, "EOD", 3);
        Assert.Equal(3, last.Count);
        for (int i = 0; i < 3; i++) AssertBar(daily[daily.Length - 3 + i], last[i]);
    }

    [Fact]
    public async Task ProviderWithARefusedKeyGetsNoData()
    {
        // With a refused key, authentication reports failure and data calls return empty lists
        // rather than throwing.
        var provider = new RenmeRexProvider(_baseUrl, "BrivaNex", "TA", "wrong-key");

        Assert.False(await provider.AuthenticateAsync());
        Assert.False(provider.IsAuthenticated);
        Assert.Empty(await provider.GetExchangesWithDataAsync());
    }

    [Fact]
    public async Task ProviderLogsInAgainOnceItsTokenHasExpired()
    {
        // A separate server issues tokens that last one second; the 1.5-second delay outlasts
        // them.
        using var shortLived = new RenmeRexServerProcess(tokenLifetimeSeconds: 1);
        var provider = new RenmeRexProvider(shortLived.BaseUrl, "BrivaNex", "TA", RenmeRexServerProcess.ApiKey);
        Assert.True(await provider.AuthenticateAsync());
        await Task.Delay(1500);

        // The server has dropped the token, but the provider still holds it as valid: the call is refused.
        Assert.Empty(await provider.GetExchangesWithDataAsync());

        // Once the provider's own expiry (15 hours after login) has passed, it logs in again first.
        typeof(RenmeRexProvider).GetField("_tokenExpiry", BindingFlags.NonPublic | BindingFlags.Instance)
            .SetValue(provider, DateTime.Now.AddMinutes(-1));
        // After the forced expiry the provider logs in again before the call, so the exchange list
        // comes back.
        Assert.Single(await provider.GetExchangesWithDataAsync());
        // An expiry more than 14 hours ahead shows that a fresh login set it.
        Assert.True(provider.TokenExpiry > DateTime.Now.AddHours(14));
    }

    [Fact]
    public void IntradayCompressionThatFailsPartWayReportsTheFailure()
    {
        var day = new DateTime(2025, 3, 27);
        // Twelve five-minute bars start at 555 minutes (09:15) and run to 10:10.
        var bars = Enumerable.Range(0, 12).Select(i => new MarketData
            { DateTime = day.AddMinutes(555 + 5 * i), Open = 100, High = 101, Low = 99, Close = 100, Volume = 10 }).ToList();
        var compressor = new DataCompressor();
        // At 15 minutes these group into 09:15, 09:30, 09:45 and 10:00, giving 4 bars.
        Assert.Equal(4, compressor.CompressData(bars, day, day, "0915", "1530", 15).Count);

        // A session start not in "HHmm" form, and a bar listed twice, stop the compression with an error.
        Assert.Throws<FormatException>(() => compressor.CompressData(bars, day, day, "09:15", "1530", 15));
        Assert.Throws<ArgumentException>(() => compressor.CompressData(bars.Append(bars[0]).ToList(), day, day, "0915", "1530", 15));
    }
}
