// Stand-in for the VelnoVex broker order API (the /custom-trade calls RandomSignal makes): records each order it
// receives on 127.0.0.1 and answers call history and symbol positions from those records.
var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
if (string.IsNullOrEmpty(app.Configuration["urls"]))
    app.Urls.Add("http://127.0.0.1:5081");

var orders = new List<Order>();

app.MapGet("/custom-trade", (HttpRequest req) =>
{
    string Q(string name) => req.Query[name].ToString();
    if (string.IsNullOrEmpty(Q("token")))
        return Results.Json(new { status = "error", message = "token is required" }, statusCode: 401);
    if (string.IsNullOrEmpty(Q("symbol")) || string.IsNullOrEmpty(Q("call_type")))
        return Results.BadRequest(new { status = "error", message = "symbol and call_type are required" });

    lock (orders)
    {
        var order = new Order(orders.Count + 1, DateTime.Now, Q("token"), Q("exchange"), Q("segment"), Q("symbol"),
            Q("contract"), Q("expiry"), Q("option_type"), Q("atm"), Q("call_type"));
        orders.Add(order);
        return Results.Ok(new { status = "success", order_id = order.Id });
    }
});

app.MapGet("/custom-trade/getcallhistory", (string token) =>
{
    lock (orders)
        return Results.Ok(new { status = "success", calls = orders.Where(o => o.Token == token).ToList() });
});

app.MapGet("/custom-trade/getsymbolposition", (string token) =>
{
    lock (orders)
    {
        // Net lots per instrument: buys add one, sells take one, full exits flatten, partial exits step toward flat.
        var positions = orders.Where(o => o.Token == token)
            .GroupBy(o => (o.Exchange, o.Segment, o.Symbol, o.Contract, o.Expiry, o.OptionType))
            .Select(g => new
            {
                exchange = g.Key.Exchange, segment = g.Key.Segment, symbol = g.Key.Symbol, contract = g.Key.Contract,
                expiry = g.Key.Expiry, option_type = g.Key.OptionType,
                net_lots = g.Aggregate(0, (net, o) => Apply(net, o.CallType.ToUpper().Replace(" ", "")))
            }).ToList();
        return Results.Ok(new { status = "success", positions });
    }
});

app.Run();

static int Apply(int net, string call) => call switch
{
    "BUYEXIT" or "SELLEXIT" or "EXITALL" or "RESET" => 0,
    "PARTIALBUYEXIT" => net > 0 ? net - 1 : net,
    "PARTIALSELLEXIT" => net < 0 ? net + 1 : net,
    _ when call.StartsWith("BUY") => net + 1,
    _ when call.StartsWith("SELL") => net - 1,
    _ => net
};

record Order(int Id, DateTime Time, string Token, string Exchange, string Segment, string Symbol, string Contract,
    string Expiry, string OptionType, string Atm, string CallType);
