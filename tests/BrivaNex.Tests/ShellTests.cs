using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrivaNex.Credentials;
using BrivaNex.Events;
using BrivaNex.Services;
using BrivaNex.Views;
using Xunit;

namespace BrivaNex.Tests;

public class ShellTests
{
    [Fact]
    public void EventAggregatorDeliversToSubscribersOfTheTypeUntilTheyUnsubscribe()
    {
        var aggregator = new EventAggregator();
        var charts = new List<string>();
        var opened = new List<string>();
        void OnChart(RequestChartEvent e) => charts.Add(e.Symbol);
        aggregator.Subscribe<RequestChartEvent>(OnChart);
        aggregator.Subscribe<ChartOpenedEvent>(e => opened.Add(e.Symbol));

        aggregator.Publish(new RequestChartEvent { Symbol = "INFY", Timeframe = "EOD" });
        aggregator.Unsubscribe<RequestChartEvent>(OnChart);
        aggregator.Publish(new RequestChartEvent { Symbol = "TCS", Timeframe = "EOD" });

        Assert.Equal(new[] { "INFY" }, charts);
        Assert.Empty(opened);
    }

    // Favourites are read back only by LoadAllIndicators, which builds the definitions with WPF colours: not here.
    [Fact]
    public void IndicatorSelectorServiceKeepsRecentsPerItemType()
    {
        IndicatorSelectorService.SaveRecents(new List<string> { "CCI", "RSI" }, "Indicator");
        IndicatorSelectorService.SaveRecents(new List<string>(), "Overlay");

        Assert.Equal(new[] { "CCI", "RSI" }, IndicatorSelectorService.LoadRecents("Indicator"));
        Assert.Empty(IndicatorSelectorService.LoadRecents("Overlay"));
    }

    [Fact]
    public void UpdateManagerFindsTheNewerVersionOnTheServerAndDownloadsItsFiles()
    {
        using var server = new RenmeRexServerProcess();
        Environment.SetEnvironmentVariable("BRIVANEX_UPDATE_URL", server.BaseUrl + "/TAUpdate/TA2025/Update.dat");
        try
        {
            var result = UpdateManager.CheckForUpdate();
            Assert.True(result.UpdateAvailable, result.ErrorMessage);
            Assert.Equal("1.1.0", result.LatestVersion);
            var reports = new List<int>();

            Assert.True(UpdateManager.DownloadUpdate(result, (percent, _) => reports.Add(percent)));

            string served = Path.Combine(RenmeRexServerProcess.DataFolder, "update", "ReleaseNotes.txt");
            Assert.Equal(File.ReadAllText(served), File.ReadAllText(Path.Combine(UpdateManager.UpdateFolder, "ReleaseNotes.txt")));
            Assert.Equal(100, reports.Last());
        }
        finally
        {
            Environment.SetEnvironmentVariable("BRIVANEX_UPDATE_URL", null);
            if (Directory.Exists(UpdateManager.UpdateFolder))
                Directory.Delete(UpdateManager.UpdateFolder, true);
        }
    }
}
