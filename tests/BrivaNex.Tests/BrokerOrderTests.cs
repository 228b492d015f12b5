using BrivaNex.BrokerLink.Adapters;
using BrivaNex.BrokerLink.Models;
using BrivaNex.BrokerLink.Services;
using Xunit;

namespace BrivaNex.Tests;

public class BrokerOrderTests : IClassFixture<VelnoVexServerProcess>
{
    private readonly VelnoVexServerProcess _server;

    public BrokerOrderTests(VelnoVexServerProcess server) => _server = server;

    [Fact]
    public async Task VelnoVexAdapterSendsConfiguredOrderThatTheBrokerRecords()
    {
        // As the order buttons send it: VelnoVex made active, the signal carrying the strategy's API configuration;
        // the router connects the adapter with that configuration's token.
        var config = new APITradingConfiguration { ApiToken = "token-velnovex-01" };
        config.BuyExitSignal.InstrumentConfig = new InstrumentConfiguration
            { InstrumentType = "OPTIONS", Exchange = "NFO", Segment = "FO", Symbol = "BANKNIFTY", Contract = "BANKNIFTY", Expiry = "CURWEEK", OptionType = "PE" };
        var router = new SignalRouter(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
        router.RegisterAdapter(new VelnoVexAdapter());
        router.SetActiveAdapter("VelnoVex");
        var signal = new SignalData { Symbol = "BANKNIFTY", Action = SignalAction.ExitLong, Quantity = 1, OrderType = OrderType.Market };
        signal.CustomParameters["APIConfiguration"] = config;

        var result = await router.RouteSignalAsync(signal);

        Assert.True(result.Success, result.ErrorMessage);
        string history = _server.Get("getcallhistory?token=token-velnovex-01");
        // Exiting a long goes out as the SELL its configuration names, with the FO segment sent as OPT.
        Assert.Contains("\"symbol\":\"BANKNIFTY\"", history);
        Assert.Contains("\"callType\":\"SELL\"", history);
        Assert.Contains("\"segment\":\"OPT\"", history);

        // An exit call type as the API trading dialog offers it passes its Save check and goes out as chosen.
        config.SellExitSignal = new SignalConfiguration { CallTypeOverride = "SELL EXIT", InstrumentConfig = config.BuyExitSignal.InstrumentConfig };
        Assert.True(config.SellExitSignal.IsValid(out string error), error);
        var exit = new SignalData { Symbol = "BANKNIFTY", Action = SignalAction.ExitShort, Quantity = 1, OrderType = OrderType.Market };
        exit.CustomParameters["APIConfiguration"] = config;
        Assert.True((await router.RouteSignalAsync(exit)).Success);
        Assert.Contains("\"callType\":\"SELL EXIT\"", _server.Get("getcallhistory?token=token-velnovex-01"));
    }

    [Fact]
    public async Task VelnoVexAdapterPlacesNoBuyOrderForAnExitAll()
    {
        // A stop loss or take profit reaches the broker as ExitAll; with the strategy's BUY signal configured it
        // must not open a long.
        await RouteRelianceSignalAsync("token-velnovex-02",
            new SignalData { Symbol = "RELIANCE", Action = SignalAction.ExitAll, Quantity = 1, OrderType = OrderType.Market });

        Assert.DoesNotContain("\"callType\":\"BUY\"", _server.Get("getcallhistory?token=token-velnovex-02"));
    }

    [Fact]
    public async Task VelnoVexAdapterPlacesNoMarketOrderForALimitSignal()
    {
        // The broker's order calls carry no price: a limit buy must fail rather than go out at market.
        Assert.False((await RouteRelianceSignalAsync("token-velnovex-03",
            new SignalData { Symbol = "RELIANCE", Action = SignalAction.BuyLong, Quantity = 1, OrderType = OrderType.Limit, LimitPrice = 2400m })).Success);
        Assert.DoesNotContain("\"callType\":\"BUY\"", _server.Get("getcallhistory?token=token-velnovex-03"));
    }

    /// <summary>Routes the signal to VelnoVex, made active, under a configuration whose BUY signal is RELIANCE cash equity.</summary>
    private static Task<SignalResult> RouteRelianceSignalAsync(string token, SignalData signal)
    {
        var config = new APITradingConfiguration { ApiToken = token };
        config.BuySignal.InstrumentConfig = new InstrumentConfiguration
            { InstrumentType = "EQUITY", Exchange = "NSE", Segment = "CASH", Symbol = "RELIANCE" };
        var router = new SignalRouter(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
        router.RegisterAdapter(new VelnoVexAdapter());
        router.SetActiveAdapter("VelnoVex");
        signal.CustomParameters["APIConfiguration"] = config;
        return router.RouteSignalAsync(signal);
    }

    [Fact]
    public async Task VelnoVexAdapterRefusesConfigurationWithoutToken()
    {
        var adapter = new VelnoVexAdapter();

        Assert.False(await adapter.ConnectAsync(new BrokerConfig { BrokerName = "VelnoVex", ApiKey = "" }));
        Assert.False(adapter.IsConnected);
    }
}
