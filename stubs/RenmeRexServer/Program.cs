// Stand-in for the RenmeRex market-data REST API (the real server can't be had): login with a Bearer
// token, exchanges, segments, master data and bars read from the CSV files in data/, filtered and
// compressed on request. Start: dotnet run --project stubs/RenmeRexServer -- --urls http://127.0.0.1:5080
// Settings (command line or environment): ApiKey (when set, the login must carry it),
// TokenLifetimeSeconds (default 54000, the 15 hours the client assumes), DataFolder.
// It also serves the update manifest and files of data/update/ under /TAUpdate/TA2025/ (Check for Updates).
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("http://127.0.0.1:5080");
var app = builder.Build();

string dataFolder = app.Configuration["DataFolder"] ?? Path.Combine(AppContext.BaseDirectory, "data");
string apiKey = app.Configuration["ApiKey"];
double tokenSeconds = double.Parse(app.Configuration["TokenLifetimeSeconds"] ?? "54000", CultureInfo.InvariantCulture);
var tokens = new ConcurrentDictionary<string, DateTime>();
var store = new BarStore(dataFolder);

object Answer(object data) => new { data, status = 200, message = "success" };

bool Authorised(HttpRequest request)
{
    string header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ") && tokens.TryGetValue(header.Substring(7), out var expiry) && DateTime.UtcNow < expiry;
}

IResult Guarded(HttpRequest request, Func<object> data) =>
    Authorised(request) ? Results.Json(Answer(data())) : Results.Json(new { status = 401, message = "invalid or expired token" }, statusCode: 401);

app.MapPost("/auth/login", (Login login) =>
{
    if (string.IsNullOrEmpty(login.platform) || string.IsNullOrEmpty(login.productid) || string.IsNullOrEmpty(login.key)
        || (!string.IsNullOrEmpty(apiKey) && login.key != apiKey))
        return Results.Json(new { status = 401, message = "login refused" }, statusCode: 401);
    string token = Guid.NewGuid().ToString("N");
    tokens[token] = DateTime.UtcNow.AddSeconds(tokenSeconds);
    return Results.Json(Answer(new { token }));
});

app.MapGet("/exchanges", (HttpRequest r) => Guarded(r, () => new[] { new Dictionary<string, object>
    { ["_id"] = BarStore.ExchangeId, ["country"] = "India", ["exchange_code"] = "NSE", ["exchange_name"] = "National Stock Exchange" } }));

app.MapGet("/segments", (HttpRequest r) => Guarded(r, () => new[] { new Dictionary<string, object>
    { ["_id"] = BarStore.SegmentId, ["segment_code"] = "EQ", ["segment_name"] = "Equity" } }));

app.MapPost("/master-data/GetData", (HttpRequest r, BarRequest q) => Guarded(r, () => store.MasterData(q)));
app.MapPost("/stocks/GetStockData", (HttpRequest r, BarRequest q) => Guarded(r, () => store.Range(q, q.timeFrame)));
app.MapPost("/stocks/data/getBars", (HttpRequest r, BarRequest q) => Guarded(r, () => store.Last(q)));
app.MapPost("/stocks/GetCompressedData", (HttpRequest r, BarRequest q) => Guarded(r, () => store.Range(q, q.compressed)));

app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(Path.Combine(dataFolder, "update")),
    RequestPath = "/TAUpdate/TA2025",
    ServeUnknownFileTypes = true
});

app.Run();

record Login(string platform, string productid, string key);

record BarRequest(int exchangeId, int? segmentId, string timeFrame, string compressed, string symbolId,
    string startDate, string endDate, string startTime, string endTime, int bars);

record Bar(DateTime Time, double Open, double High, double Low, double Close, long Volume);

/// <summary>Reads data/&lt;SYMBOL&gt;_&lt;EOD|30|5&gt;.csv and data/symbols.csv; symbol ids are "NSE-EQ-&lt;SYMBOL&gt;".</summary>
class BarStore
{
    public const int ExchangeId = 1, SegmentId = 1;
    private readonly string _folder;
    private readonly ConcurrentDictionary<string, List<Bar>> _files = new();

    public BarStore(string folder) => _folder = folder;

    public List<Dictionary<string, object>> MasterData(BarRequest q)
    {
        var result = new List<Dictionary<string, object>>();
        var (baseFrame, _) = Frame(q.timeFrame);
        if (q.exchangeId != ExchangeId || (q.segmentId ?? SegmentId) != SegmentId || baseFrame == null)
            return result;
        foreach (var line in File.ReadLines(Path.Combine(_folder, "symbols.csv")).Skip(1))
        {
            var parts = line.Split(',', 2);
            if (File.Exists(Path.Combine(_folder, $"{parts[0]}_{baseFrame}.csv")))
                result.Add(new() { ["_id"] = "NSE-EQ-" + parts[0], ["symbol"] = parts[0], ["full_name"] = parts[1],
                    ["exchange_id"] = ExchangeId, ["segment_id"] = SegmentId, ["timeFrame"] = q.timeFrame });
        }
        return result;
    }

    /// <summary>
    /// Bars of the request's time frame between startDate and endDate (and, within each day, startTime to
    /// endTime), compressed to the frame asked.
    /// </summary>
    public List<Dictionary<string, object>> Range(BarRequest q, string frame)
    {
        DateTime from = ParseDate(q.startDate, DateTime.MinValue), to = ParseDate(q.endDate, DateTime.MaxValue.Date);
        TimeSpan fromTime = ParseTime(q.startTime, TimeSpan.Zero), toTime = ParseTime(q.endTime, new TimeSpan(23, 59, 0));
        var bars = Source(q, q.timeFrame).Where(b => b.Time.Date >= from && b.Time.Date <= to
            && (b.Time.TimeOfDay == TimeSpan.Zero || (b.Time.TimeOfDay >= fromTime && b.Time.TimeOfDay <= toTime)));
        return Shape(q, frame, Compress(bars, frame));
    }

    public List<Dictionary<string, object>> Last(BarRequest q)
    {
        var bars = Compress(Source(q, q.timeFrame), q.timeFrame);
        return Shape(q, q.timeFrame, bars.Skip(Math.Max(0, bars.Count - q.bars)).ToList());
    }

    private List<Bar> Source(BarRequest q, string frame)
    {
        var (baseFrame, _) = Frame(frame);
        if (q.exchangeId != ExchangeId || baseFrame == null || q.symbolId == null || !q.symbolId.StartsWith("NSE-EQ-"))
            return new List<Bar>();
        string file = Path.Combine(_folder, $"{q.symbolId.Substring(7)}_{baseFrame}.csv");
        return File.Exists(file) ? _files.GetOrAdd(file, Read) : new List<Bar>();
    }

    private static List<Bar> Read(string file) => File.ReadLines(file).Skip(1).Select(line => line.Split(',')).Select(f => new Bar(
        DateTime.ParseExact(f[0], "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
        double.Parse(f[1], CultureInfo.InvariantCulture), double.Parse(f[2], CultureInfo.InvariantCulture),
        double.Parse(f[3], CultureInfo.InvariantCulture), double.Parse(f[4], CultureInfo.InvariantCulture),
        long.Parse(f[5], CultureInfo.InvariantCulture))).ToList();

    /// <summary>
    /// The file a frame is built from and the grouping that builds it: minutes ("5", "15", "60") from the
    /// 5-minute file, or the 30-minute file when they are a multiple of 30; "EOD"/"D"/"1D" the daily file;
    /// "1W" and "1M" weeks and months of it. An unknown frame gives (null, null).
    /// </summary>
    private static (string baseFrame, Func<Bar, DateTime> slot) Frame(string frame)
    {
        string f = (frame ?? "").Trim().ToUpperInvariant();
        if (f is "EOD" or "D" or "1D") return ("EOD", b => b.Time.Date);
        if (f is "1W") return ("EOD", b => b.Time.Date.AddDays(-(((int)b.Time.DayOfWeek + 6) % 7)));
        if (f is "1M") return ("EOD", b => new DateTime(b.Time.Year, b.Time.Month, 1));
        int minutes = int.TryParse(f, out int m) ? m : 0;
        if (minutes <= 0 || minutes % 5 != 0) return (null, null);
        var open = new TimeSpan(9, 15, 0);
        return (minutes % 30 == 0 ? "30" : "5",
            b => b.Time.Date + open + TimeSpan.FromMinutes((int)((b.Time.TimeOfDay - open).TotalMinutes) / minutes * minutes));
    }

    private static List<Bar> Compress(IEnumerable<Bar> bars, string frame)
    {
        var (_, slot) = Frame(frame);
        if (slot == null) return new List<Bar>();
        return bars.GroupBy(slot).Select(g => new Bar(g.Key, g.First().Open, g.Max(b => b.High), g.Min(b => b.Low),
            g.Last().Close, g.Sum(b => b.Volume))).ToList();
    }

    private static List<Dictionary<string, object>> Shape(BarRequest q, string frame, List<Bar> bars) =>
        bars.Select(b => new Dictionary<string, object> { ["symbol_id"] = q.symbolId, ["timeFrame"] = frame,
            ["timestamp"] = b.Time.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture), ["open"] = Math.Round(b.Open, 2),
            ["high"] = Math.Round(b.High, 2), ["low"] = Math.Round(b.Low, 2), ["close"] = Math.Round(b.Close, 2), ["volume"] = b.Volume }).ToList();

    private static DateTime ParseDate(string s, DateTime fallback) =>
        DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : fallback;

    private static TimeSpan ParseTime(string s, TimeSpan fallback) =>
        TimeSpan.TryParseExact(s, @"hh\:mm", CultureInfo.InvariantCulture, out var t) ? t : fallback;
}
