/*
 * Tests the update manager against a local server process that it is pointed at through an
 * environment variable. It also tests the trade space manager saving, copying, loading and
 * deleting a one-chart layout.
 */
using BrivaNex.Credentials;
using BrivaNex.Models;
using BrivaNex.Services;
using Xunit;

namespace BrivaNex.Tests;

public class ShellTests
{
    [Fact]
    public void UpdateManagerFindsTheNewerVersionOnTheServerAndDownloadsItsFiles()
    {
        using var server = new RenmeRexServerProcess();
        // The update manager reads its URL from this variable, so the check and the download go to
        // the local server.
        Environment.SetEnvironmentVariable("BRIVANEX_UPDATE_URL", server.BaseUrl + "/TAUpdate/TA2025/Update.dat");
        try
        {
            var result = UpdateManager.CheckForUpdate();
            Assert.True(result.UpdateAvailable, result.ErrorMessage);
            // The server offers version 1.1.0, which the check must report as newer.
            Assert.Equal("1.1.0", result.LatestVersion);
            var reports = new List<int>();

            // Progress comes as a percentage plus a second argument that is ignored here; the last
            // report must be 100.
            Assert.True(UpdateManager.DownloadUpdate(result, (percent, _) => reports.Add(percent)));

            string served = Path.Combine(RenmeRexServerProcess.DataFolder, "update", "ReleaseNotes.txt");
            // The downloaded release notes must match the served file exactly.
            Assert.Equal(File.ReadAllText(served), File.ReadAllText(Path.Combine(UpdateManager.UpdateFolder, "ReleaseNotes.txt")));
            Assert.Equal(100, reports.Last());
        }
        finally
        {
            // Clears the variable and the download folder, so later runs start with no override
            // and no downloaded files.
            Environment.SetEnvironmentVariable("BRIVANEX_UPDATE_URL", null);
            if (Directory.Exists(UpdateManager.UpdateFolder))
                Directory.Delete(UpdateManager.UpdateFolder, true);
        }
    }

    [Fact]
    public void TradeSpaceSavedAndCopiedByTheManagerReadsBackTheSameUntilDeleted()
    {
        // A GUID-based name keeps this test clear of other trade spaces, and the copy shares that
        // prefix.
        string name = "ts_" + Guid.NewGuid().ToString("N"), copy = name + "_Copy";
        var preset = new ChartPreset { Name = "NIFTY_30", ThemeName = "Dark Mode", ChartInfo = new ModelChartInfo { Symbol = "NIFTY", DataSource = "Web30m", TotalBarsLoaded = 500 } };
        preset.Indicators.Add(new IndicatorSetting { InstanceId = "a1", IndicatorName = "RSI", Parameters = { ["Period"] = 14 } });
        var space = new TradeSpace { Description = "one chart" };
        space.Charts.Add(new TradeSpaceChart { PresetName = "NIFTY_30", PresetData = preset, WindowIndex = 1, PositionLeft = 10, PositionTop = 20, Width = 800, Height = 600 });

        TradeSpaceManager.SaveTradeSpace(name, space);
        TradeSpaceManager.CopyTradeSpace(name, copy);
        try
        {
            var back = TradeSpaceManager.LoadTradeSpace(copy);
            // The copy takes the new name but keeps the description.
            Assert.Equal((copy, "one chart"), (back.Name, back.Description));
            var chart = Assert.Single(back.Charts);
            Assert.Equal(("NIFTY_30", 1, 10.0, 20.0, 800.0, 600.0), (chart.PresetName, chart.WindowIndex, chart.PositionLeft, chart.PositionTop, chart.Width, chart.Height));
            // ChartInfo is compared by its string form.
            Assert.Equal(preset.ChartInfo.ToString(), chart.PresetData.ChartInfo.ToString());
            var rsi = Assert.Single(chart.PresetData.Indicators);
            // The parameter is compared as text, so the check holds whatever numeric type loading
            // produces.
            Assert.Equal(("a1", "RSI", "14"), (rsi.InstanceId, rsi.IndicatorName, rsi.Parameters["Period"].ToString()));

            TradeSpaceManager.DeleteTradeSpace(name);
            // The copy's name starts with the original's, so the prefix filter finds only the copy
            // that is left.
            Assert.Equal(new[] { copy }, TradeSpaceManager.GetAvailableTradeSpaces().Where(n => n.StartsWith(name)));
            Assert.Throws<FileNotFoundException>(() => TradeSpaceManager.CopyTradeSpace(name, copy));
        }
        finally
        {
            // Both names are deleted even if already gone, so deleting a missing trade space must
            // not throw.
            TradeSpaceManager.DeleteTradeSpace(name);
            TradeSpaceManager.DeleteTradeSpace(copy);
        }
    }
}
