using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using BrivaNex.Models;

namespace BrivaNex.ScanEngine.Scans
{
    /// <summary>
    /// Walks the symbol's history day by day with the ID-MagicLevels levels of the four sessions
    /// before each day, counts the day types (as MagicLevelsScan names them) and stores the row in
    /// progdata/MagicLevelsStats/&lt;symbol&gt;.csv for MagicLevelsStatsViewer.
    /// </summary>
    public class MagicLevelsStatsGenerator : IScan
    {
        /// <summary>
        /// The viewer reads from this same folder, so both scans must agree on it.
        /// </summary>
        internal static readonly string StatsFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "progdata", "MagicLevelsStats");
        /// <summary>
        /// This order fixes both the column order and the CSV field order, and the viewer reads
        /// those fields by position.
        /// </summary>
        private static readonly string[] DayTypes = { "GAP UP", "GAP DN", "WIDE", "BRK UP", "BRK DN", "INSIDE" };

        public string Name => "ID-MagicLevels Stats Generator";

        public List<string> OutputColumns => new List<string> { "Symbol", "Days" }.Concat(DayTypes).ToList();

        public DataTable Run(List<MarketData> marketData, string symbol, string name)
        {
            var resultTable = new DataTable();
            foreach (var column in OutputColumns)
            {
                resultTable.Columns.Add(column, typeof(string));
            }
            if (marketData == null || marketData.Count == 0)
            {
                return resultTable;
            }

            var counts = DayTypes.ToDictionary(t => t, t => 0);
            int days = 0;
            foreach (var day in marketData.GroupBy(b => b.DateTime.Date).OrderBy(g => g.Key))
            {
                // Passing the day as today makes the levels come from the four dated sessions
                // before it. Each call scans the whole list, so the work grows with days times
                // bars.
                var (buyHere, sellHere) = MagicLevelsScan.GetDailyMagicLevels(marketData, day.Key);
                if (buyHere == 0 || sellHere == 0)
                {
                    continue;
                }
                var bars = day.OrderBy(b => b.DateTime).ToList();
                double high = bars.Max(b => b.High), low = bars.Min(b => b.Low);
                // Same tests in the same order as MagicLevelsScan, but without its check on the
                // bar count.
                string dayType = bars[0].Low > sellHere ? "GAP UP"
                    : bars[0].High < buyHere ? "GAP DN"
                    : high > sellHere && low < buyHere ? "WIDE"
                    : high > sellHere ? "BRK UP"
                    : low < buyHere ? "BRK DN"
                    : "INSIDE";
                counts[dayType]++;
                days++;
            }
            if (days == 0)
            {
                return resultTable;
            }

            var row = resultTable.NewRow();
            row["Symbol"] = symbol;
            row["Days"] = days.ToString();
            foreach (var dayType in DayTypes)
            {
                // Each share is rounded on its own, so the six may not add up to exactly 100%.
                row[dayType] = $"{(double)counts[dayType] / days:P0}";
            }
            resultTable.Rows.Add(row);

            Directory.CreateDirectory(StatsFolder);
            // Each run overwrites the file. The viewer splits the second line on commas, so no
            // value may contain one.
            File.WriteAllLines(Path.Combine(StatsFolder, symbol + ".csv"), new[]
            {
                string.Join(",", OutputColumns),
                string.Join(",", row.ItemArray)
            });
            return resultTable;
        }
    }
}
