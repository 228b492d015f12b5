using BrivaNex.BrokerLink.Adapters;
using BrivaNex.BrokerLink.Models;
using BrivaNex.BrokerLink.Services;
using Xunit;

namespace BrivaNex.Tests;

public class SignalRoutingTests
{
    [Fact]
    public async Task SignalReachesConsoleAndFileAdapters()
    {
        string csv = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "signals.csv");
        var router = new SignalRouter();
        var console = new ConsoleLoggerAdapter();
        var file = new FileWriterAdapter();
        router.RegisterAdapter(console);
        router.RegisterAdapter(file);
        await console.ConnectAsync(new BrokerConfig());
        await file.ConnectAsync(new BrokerConfig { AdditionalSettings = { ["LogFilePath"] = csv } });
        var signal = new SignalData
        {
            Symbol = "RELIANCE", Action = SignalAction.SellShort, Quantity = 3, OrderType = OrderType.Limit,
            LimitPrice = 2501.456m, StrategyName = "Trend, short", Timestamp = new DateTime(2025, 3, 4, 9, 15, 0), BarNumber = 42
        };

        var result = await router.RouteSignalAsync(signal, RoutingMode.BroadcastAll);

        Assert.Equal("Broadcast to 2 brokers successful", result.BrokerResponse);
        var lines = File.ReadAllLines(csv);
        Assert.Equal(2, lines.Length);
        Assert.Equal($"2025-03-04 09:15:00,{signal.SignalId},\"Trend, short\",,RELIANCE,SellShort,3,Limit,2501.46,,42", lines[1]);
    }

    [Fact]
    public async Task RouterRefusesWhenNoBrokerCanTakeTheSignal()
    {
        var router = new SignalRouter();
        router.RegisterAdapter(new ConsoleLoggerAdapter());
        var signal = new SignalData { Symbol = "TCS", Action = SignalAction.BuyLong, Quantity = 1 };

        Assert.Equal("No active broker configured", (await router.RouteSignalAsync(signal)).ErrorMessage);
        Assert.Equal("No connected brokers available", (await router.RouteSignalAsync(signal, RoutingMode.BroadcastAll)).ErrorMessage);
        router.SetActiveAdapter("ConsoleLogger");
        Assert.False((await router.RouteSignalAsync(signal)).Success);
    }
}
