/*
 * Saves a fully filled preset under a unique name, loads it back and compares chart info,
 * indicator, overlay and strategy settings field by field, then deletes the saved file whether or
 * not the checks pass.
 */
using BrivaNex.Models;
using BrivaNex.Services;
using Xunit;

namespace BrivaNex.Tests;

public class ChartPresetTests
{
    [Fact]
    public void SavedPresetReadsBackTheSame()
    {
        // The GUID in "N" form is 32 hex digits with no hyphens, so concurrent runs never
        // overwrite each other's file.
        var name = "test_" + Guid.NewGuid().ToString("N");
        var preset = new ChartPreset
        {
            Name = "NIFTY_30",
            ThemeName = "Dark Mode",
            ChartInfo = new ModelChartInfo { Symbol = "NIFTY", DataSource = "Web30m", Compression = "30", TotalBarsLoaded = 500, StartDate = new DateTime(2024, 1, 2), EndDate = new DateTime(2024, 3, 1), VisibleBarsRange = 200 },
            Strategy = new StrategySetting { StrategyName = "Dual MA", StrategySource = "Plugin", HasBacktestResults = true, Parameters = { ["Fast"] = 10 } }
        };
        // A false plot selection is included so that both values must survive the round trip.
        preset.Indicators.Add(new IndicatorSetting { InstanceId = "a1", IndicatorName = "RSI", Parameters = { ["Period"] = 14 }, PlotSelections = { ["RSI"] = true, ["Signal"] = false }, EnabledPlots = ["RSI"] });
        preset.Overlays.Add(new OverlaySetting { InstanceId = "b2", OverlayName = "SMA", Parameters = { ["Period"] = 20 }, EnabledPlots = ["SMA"] });

        ChartPresetManager.SavePreset(name, preset);
        try
        {
            var back = ChartPresetManager.LoadPreset(name);

            Assert.Contains(name, ChartPresetManager.GetAvailablePresets());
            Assert.Equal(("NIFTY_30", "Dark Mode"), (back.Name, back.ThemeName));
            // Compared through ToString, so fields it doesn't print go unchecked; TotalBarsLoaded
            // is asserted on its own.
            Assert.Equal(preset.ChartInfo.ToString(), back.ChartInfo.ToString());
            Assert.Equal(500, back.ChartInfo.TotalBarsLoaded);
            var ind = Assert.Single(back.Indicators);
            // Parameter values are compared as text, which holds whatever numeric type they are
            // read back as.
            Assert.Equal(("a1", "RSI", "14"), (ind.InstanceId, ind.IndicatorName, ind.Parameters["Period"].ToString()));
            Assert.Equal(new Dictionary<string, bool> { ["RSI"] = true, ["Signal"] = false }, ind.PlotSelections);
            Assert.Equal(["RSI"], ind.EnabledPlots);
            var ov = Assert.Single(back.Overlays);
            Assert.Equal(("b2", "SMA", "20"), (ov.InstanceId, ov.OverlayName, ov.Parameters["Period"].ToString()));
            Assert.Equal(("Dual MA", "Plugin", true, "10"), (back.Strategy.StrategyName, back.Strategy.StrategySource, back.Strategy.HasBacktestResults, back.Strategy.Parameters["Fast"].ToString()));
        }
        finally
        {
            // The path assumes SavePreset writes name.json in a preset folder under the program's
            // base directory.
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "preset", name + ".json"));
        }
    }
}
