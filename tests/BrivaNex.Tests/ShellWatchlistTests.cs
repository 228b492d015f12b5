/*
 * Writes a two-line watchlist file into UserData/Watchlists under the test output folder.
 * WatchlistManager then refreshes and loads it, and the test checks each line's symbol and display
 * name and that they agree with ConfigMapper's symbol reader. The file is deleted afterward.
 */
using BrivaNex.RotationEngine.Helpers;
using BrivaNex.Services;
using Xunit;

namespace BrivaNex.Tests;

public class ShellWatchlistTests
{
    [Fact]
    public void WatchlistManagerReadsEachSymbolUnderItsOwnName()
    {
        string file = Path.Combine(AppContext.BaseDirectory, "UserData", "Watchlists", "ShellTest.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        // The Watchlist Manager writes "Name, Symbol"; the rotation readers also take "SYMBOL,chartNN.txt".
        File.WriteAllLines(file, new[] { "Reliance Industries, RELIANCE", "TCS,chart12.txt" });
        try
        {
            WatchlistManager.Instance.RefreshWatchlists();
            var watchlist = WatchlistManager.Instance.Watchlists.Single(w => w.Name == "ShellTest");
            WatchlistManager.Instance.LoadWatchlistContent(watchlist);

            // The first line splits to name "Reliance Industries" and symbol RELIANCE, and the
            // second to symbol TCS with name chart12, without ".txt".
            Assert.Equal(new[] { ("RELIANCE", "Reliance Industries"), ("TCS", "chart12") },
                watchlist.Items.Select(i => (i.Symbol, i.Name)));
            Assert.Equal(ConfigMapper.LoadSymbolsFromFile(file), watchlist.Items.Select(i => i.Symbol));
        }
        finally
        {
            File.Delete(file);
        }
    }
}
