/*
 * Exercises the alert definition store and the signal alert log against JSON files in a progdata
 * folder beside the test binaries. Each test deletes or overwrites its file first and deletes it
 * afterwards, so runs start from a known state.
 */
using BrivaNex.AlgoSetup.Models;
using BrivaNex.BrokerLink.Models;
using BrivaNex.SignalAlerts.Services;
using Xunit;

namespace BrivaNex.Tests;

public class LiveSignalAlertTests
{
    /// <summary>
    /// Created once when the class loads; the tests expect the store and logger to keep their files
    /// in this folder.
    /// </summary>
    private static readonly string ProgData = Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "progdata")).FullName;

    [Fact]
    public void AlertStoreKeepsDefinitionsAndReplacesByIdInPlace()
    {
        var file = Path.Combine(ProgData, "signal-alerts.json");
        File.Delete(file);
        var store = new AlertDefinitionStore();
        var rsi = new AlertDefinition { Name = "RSI cross", IndicatorName = "RSI", MethodName = "TwoLineCross", Symbol = "NIFTY", Quantity = 50, OrderType = OrderType.Limit, Parameters = { ["Period"] = 14 } };
        var macd = new AlertDefinition { Name = "MACD", IndicatorName = "MACD", Symbol = "BANKNIFTY" };
        try
        {
            store.AddOrUpdate(rsi);
            store.AddOrUpdate(macd);
            // The same instance is changed and added again; it must replace the entry with that Id
            // rather than add a third one.
            rsi.Quantity = 75;
            rsi.SellContract.OptionType = "PE";
            store.AddOrUpdate(rsi);

            var back = store.Load();
            // The updated RSI entry keeps its first position.
            Assert.Equal(new[] { "RSI cross", "MACD" }, back.Select(a => a.Name));
            // Nested settings, such as the sell contract's option type and the parameter
            // dictionary, must survive the save and load.
            Assert.Equal((75, OrderType.Limit, 14, "PE"), (back[0].Quantity, back[0].OrderType, back[0].Parameters["Period"], back[0].SellContract.OptionType));

            store.Delete(rsi.Id);
            Assert.Equal(macd.Id, Assert.Single(store.Load()).Id);
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void AlertStoreLeavesAnUnreadableFileAsItIsOnAdd()
    {
        var file = Path.Combine(ProgData, "signal-alerts.json");
        // A file cut off in the middle of a write.
        const string cut = "[{\"Name\": \"RSI cross\", \"Symbol\": \"NIFTY\"";
        // Puts the truncated JSON where the store keeps its file.
        File.WriteAllText(file, cut);
        try
        {
            new AlertDefinitionStore().AddOrUpdate(new AlertDefinition { Name = "MACD", Symbol = "BANKNIFTY" });
            // Adding must not rewrite a file it cannot parse, so the cut text is still there
            // unchanged.
            Assert.Equal(cut, File.ReadAllText(file));
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void AlertLogKeepsEntriesOfThirtyDaysAndFiltersThem()
    {
        var file = Path.Combine(ProgData, "signal-alert-log.json");
        File.Delete(file);
        var log = new SignalAlertLogger();
        try
        {
            // Thirty-one days old, so this entry falls outside the kept window.
            log.Append(new SignalLogEntry { Timestamp = DateTime.Now.AddDays(-31), Symbol = "NIFTY", IndicatorName = "RSI" });
            log.Append(new SignalLogEntry { Timestamp = DateTime.Now.AddMinutes(-5), Symbol = "NIFTY", IndicatorName = "RSI", Action = "Buy", Success = true, BrokerResponse = "ok \"filled\"" });
            log.Append(new SignalLogEntry { Timestamp = DateTime.Now, Symbol = "NIFTY", IndicatorName = "MACD", Success = false });

            // A fresh logger reads the file the first one wrote, which shows the entries were
            // saved.
            var reloaded = new SignalAlertLogger();
            reloaded.Load();

            // The entry older than thirty days is dropped on load.
            Assert.Equal(2, reloaded.GetAll().Count);
            var hit = Assert.Single(reloaded.GetByFilter(symbol: "NIFTY", indicator: "RSI"));
            Assert.Equal("Buy", hit.Action);
            // Once the old entry is gone, only the MACD entry is a failure.
            Assert.Single(reloaded.GetByFilter(successOnly: false));
            // The inner quotes of the broker response are doubled and the whole field is quoted,
            // as CSV escaping needs.
            Assert.Contains(",\"ok \"\"filled\"\"\",True,", reloaded.ExportToCsv());
        }
        finally
        {
            File.Delete(file);
        }
    }
}
