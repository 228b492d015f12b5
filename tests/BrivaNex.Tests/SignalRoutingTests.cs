/*
 * Tests how strategy signals are routed: SignalBridge finds a registered strategy by Id and hands
 * its signal to SignalRouter, which sends it to whichever registered adapter is active. The first
 * two tests watch the adapters' SignalSent events and check the CSV that FileWriterAdapter writes
 * under Logs, including field order, quoting and price formatting under a German culture. The last
 * test checks the router's error messages when no adapter is active or the active one cannot
 * connect.
 */
using BrivaNex.BrokerLink.Adapters;
using BrivaNex.BrokerLink.Models;
using BrivaNex.BrokerLink.Services;
using StrategyConfiguration = BrivaNex.StrategyManagement.Models.StrategyConfiguration;
using Xunit;

namespace BrivaNex.Tests;

public class SignalRoutingTests
{
    [Fact]
    public async Task StrategySignalReachesTheActiveConsoleThenFileAdapterThroughTheBridge()
    {
        // As ServiceLocator joins them: one router holding the built-in adapters, the bridge over it; the
        // session window registers each API-enabled strategy and passes its signals to the bridge.
        var router = new SignalRouter(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
        var console = new ConsoleLoggerAdapter();
        var file = new FileWriterAdapter();
        router.RegisterAdapter(console);
        router.RegisterAdapter(file);
        var bridge = new SignalBridge(router);
        // The comma in the name makes the CSV writer quote that field, as the expected row below
        // shows.
        var config = new StrategyConfiguration { Name = "Trend, short", Symbol = "RELIANCE", APITradingEnabled = true };
        config.APIConfiguration.ApiToken = "token-01";
        bridge.RegisterStrategy(config);
        // Records each SignalSent event with the adapter that raised it, so each send can be
        // matched to the adapter active at that moment.
        var sent = new List<(string Broker, SignalResultEventArgs E)>();
        console.SignalSent += (_, e) => sent.Add(("ConsoleLogger", e));
        file.SignalSent += (_, e) => sent.Add(("FileWriter", e));
        var signal = new StrategySignalEventArgs { Symbol = "RELIANCE", Action = SignalAction.SellShort, Quantity = 3, Price = 2501.456m,
            OrderType = OrderType.Market, Timestamp = new DateTime(2025, 3, 4, 9, 15, 0) };
        // With no LogFilePath setting the file adapter writes to Logs/signals_<date>.csv under the working folder.
        string csv = Path.Combine("Logs", $"signals_{DateTime.Now:yyyyMMdd}.csv");
        // Removes a file left by an earlier run today, so the row read below comes from this run.
        if (File.Exists(csv)) File.Delete(csv);
        try
        {
            // The router connects each adapter on first use with the strategy's token.
            router.SetActiveAdapter("ConsoleLogger");
            await bridge.OnStrategySignalAsync(config.Id, signal);
            router.SetActiveAdapter("FileWriter");
            await bridge.OnStrategySignalAsync(config.Id, signal);

            // Exactly one event per call, in order, shows that switching the active adapter took
            // effect between the two sends.
            Assert.Equal(new[] { ("ConsoleLogger", true), ("FileWriter", true) }, sent.Select(s => (s.Broker, s.E.Result.Success)));
            // A market order leaves the price field empty, giving three commas before the final 0;
            // the limit test below fills that same field.
            Assert.Equal($"2025-03-04 09:15:00,{sent[1].E.Signal.SignalId},\"Trend, short\",{config.SessionId},RELIANCE,SellShort,3,Market,,,0",
                File.ReadAllLines(csv)[1]);
        }
        finally
        {
            File.Delete(csv);
        }
    }

    [Fact]
    public async Task FileAdapterWritesLimitPriceWithAPointUnderACommaCulture()
    {
        var router = new SignalRouter(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
        var file = new FileWriterAdapter();
        router.RegisterAdapter(file);
        router.SetActiveAdapter("FileWriter");
        var bridge = new SignalBridge(router);
        var config = new StrategyConfiguration { Name = "Limit", Symbol = "TCS", APITradingEnabled = true };
        config.APIConfiguration.ApiToken = "token-02";
        bridge.RegisterStrategy(config);
        var signal = new StrategySignalEventArgs { Symbol = "TCS", Action = SignalAction.BuyLong, Quantity = 1, Price = 3501.456m,
            OrderType = OrderType.Limit, Timestamp = new DateTime(2025, 3, 4, 9, 15, 0) };
        string csv = Path.Combine("Logs", $"signals_{DateTime.Now:yyyyMMdd}.csv");
        // Saved because the culture is changed for the current thread and has to be restored for
        // whatever runs next.
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        try
        {
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            await bridge.OnStrategySignalAsync(config.Id, signal);

            // Under de-DE, 3501.456 would normally print as 3501,46. The expected 3501.46 shows
            // the adapter writes a point and rounds to two places, and Last() skips rows written
            // earlier today.
            Assert.EndsWith(",TCS,BuyLong,1,Limit,3501.46,,0", File.ReadAllLines(csv).Last());
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentCulture = culture;
            File.Delete(csv);
        }
    }

    [Fact]
    public async Task RouterRefusesWhenTheActiveBrokerCannotTakeTheSignal()
    {
        var router = new SignalRouter();
        router.RegisterAdapter(new ConsoleLoggerAdapter());
        var signal = new SignalData { Symbol = "TCS", Action = SignalAction.BuyLong, Quantity = 1 };

        // SetActiveAdapter has not been called yet, so routing fails before any adapter is chosen.
        Assert.Equal("No active broker configured", (await router.RouteSignalAsync(signal)).ErrorMessage);
        // Not connected and the signal carries no API configuration whose token could connect it.
        router.SetActiveAdapter("ConsoleLogger");
        Assert.Equal("Broker ConsoleLogger is not connected and no API token available for reconnect", (await router.RouteSignalAsync(signal)).ErrorMessage);
    }
}
