using BrivaNex.Backtest;
using BrivaNex.Models;
using Xunit;

namespace BrivaNex.Tests;

public class StrategyPluginTests
{
    private static readonly string[] PluginKeys = StrategyPlugins().Select(d => d.StrategyKey).ToArray();

    private static IEnumerable<StrategyDefinition> StrategyPlugins() =>
        StrategyRegistry.AllStrategies.Where(d => d.StrategyClass.Assembly.Location.Contains(Path.Combine("Plugins", "Strategies")));

    [Fact]
    public void LoaderRegistersEachBuiltPluginOnce()
    {
        StrategyPluginLoader.LoadPlugins();
        var dlls = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Plugins", "Strategies"), "*.dll");
        var keys = StrategyRegistry.AllStrategies.Select(d => d.StrategyKey).ToList();
        Assert.Equal(14, dlls.Length);
        Assert.Equal(dlls.Length, PluginKeys.Length);
        Assert.All(PluginKeys, k => Assert.Single(keys, k));
    }
}
