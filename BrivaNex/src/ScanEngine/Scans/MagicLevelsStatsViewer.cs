using System.Collections.Generic;
using System.Data;
using System.IO;
using BrivaNex.Models;

namespace BrivaNex.ScanEngine.Scans
{
    /// <summary>
    /// Shows the statistics MagicLevelsStatsGenerator last stored for the symbol; the bars are not
    /// used. A symbol with no stored statistics gets no row.
    /// </summary>
    public class MagicLevelsStatsViewer : IScan
    {
        public string Name => "ID-MagicLevels Stats Viewer";

        public List<string> OutputColumns => new MagicLevelsStatsGenerator().OutputColumns;

        public DataTable Run(List<MarketData> marketData, string symbol, string name)
        {
            var resultTable = new DataTable();
            foreach (var column in OutputColumns)
            {
                resultTable.Columns.Add(column, typeof(string));
            }
            var path = Path.Combine(MagicLevelsStatsGenerator.StatsFolder, symbol + ".csv");
            if (File.Exists(path))
            {
                var lines = File.ReadAllLines(path);
                if (lines.Length > 1)
                {
                    resultTable.Rows.Add(lines[1].Split(','));
                }
            }
            return resultTable;
        }
    }
}
