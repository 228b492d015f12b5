/*
 * Runs a bullish head-and-shoulders pattern scan on one symbol at a time, using a static method
 * loaded by reflection from a plugin DLL. Each Run call passes the closes to that method and
 * receives three scores. It turns them into one DataTable row with a pattern bar, the latest price
 * and a background colour. It also appends the row to a static list. That list, the watchlist name
 * and the scan start time are shared by every instance. Creating an instance clears the results
 * and restarts the clock. SaveResultsToCsv later writes the accumulated rows to one file and then
 * resets the list and the name.
 */
using System.IO;
using System.Reflection;
using System.Text;
using System.Data;
using BrivaNex.Models;

namespace BrivaNex.ScanEngine.Scans
{
    /// <summary>
    /// ML Bullish Head and Shoulders Pattern Scanner.
    /// 
    /// Three confidence levels: Strict85, Medium80, Consensus75.
    /// 
    /// Output columns: Strict85, Medium80, Consensus75, PatternDate, PatternPrice, LTP
    /// </summary>
    public class MLBullishHSScan : IScan
    {
        /// <summary>
        /// This static list is shared by all instances and collects one string row per symbol that
        /// scanned. The constructor and SaveResultsToCsv both clear it.
        /// </summary>
        private static readonly List<string[]> _scanResults = new();
        private static string _currentWatchlist = "";
        /// <summary>
        /// This becomes true only after the plugin type and method have been found. Until then,
        /// each new instance tries the load again.
        /// </summary>
        private static bool _initialized = false;
        private static DateTime _scanStartTime;
        private static Assembly? _indicatorAssembly;
        private static MethodInfo? _scanMethodMulti;

        private readonly int _lookbackBars;
        private readonly int _minWindow;
        private readonly int _maxWindow;
        private readonly int _topN;

        public string Name => "ML Bullish HS";

        public List<string> OutputColumns => new()
        {
            "Symbol",
            "Strict85",
            "Medium80",
            "Consensus75",
            "PatternDate",
            "PatternPrice",
            "LTP"
        };

        public int BarsRequired => 150;

        public MLBullishHSScan(int lookbackBars = 100, int minWindow = 30, int maxWindow = 150, int topN = 5)
        {
            _lookbackBars = lookbackBars;
            _minWindow = minWindow;
            _maxWindow = maxWindow;
            _topN = topN;
            
            // Clear any accumulated results from previous runs
            _scanResults.Clear();
            _scanStartTime = DateTime.Now;
            
            InitializeReflection();
        }

        private static void InitializeReflection()
        {
            // Any failure leaves _scanMethodMulti null or unset. Run then returns empty tables,
            // because exceptions here are swallowed.
            if (_initialized) return;
            
            try
            {
                var pluginPath = Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "Plugins", "Indicators",
                    "BrivaNex.Indicator.MLPattern.BullishHS.dll");

                if (!File.Exists(pluginPath)) return;

                _indicatorAssembly = Assembly.LoadFrom(pluginPath);
                var type = _indicatorAssembly.GetType(
                    "BrivaNex.Indicator.MLPattern.BullishHS.MLPatternBullishHSIndicator");
                if (type == null) return;

                // The plugin method must be public and static, because Run invokes it with a null
                // target.
                _scanMethodMulti = type.GetMethod("ScanForPatternMulti",
                    BindingFlags.Public | BindingFlags.Static);
                
                if (_scanMethodMulti == null) return;

                _initialized = true;
            }
            catch (Exception)
            {
            }
        }

        private static string GetResultsFolder()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ScanResults");
        }

        public DataTable Run(List<MarketData> marketData, string symbol, string name)
        {
            // Create output DataTable with correct columns - ALWAYS
            var dt = new DataTable();
            // The columns are added before any early return, so every caller gets the same table
            // shape even when the table is empty. Symbol_Background is an extra column that is not
            // listed in OutputColumns.
            dt.Columns.Add("Symbol");
            dt.Columns.Add("Strict85", typeof(int));
            dt.Columns.Add("Medium80", typeof(int));
            dt.Columns.Add("Consensus75", typeof(int));
            dt.Columns.Add("PatternDate", typeof(string));
            dt.Columns.Add("PatternPrice", typeof(string));
            dt.Columns.Add("LTP", typeof(string));
            dt.Columns.Add("Symbol_Background", typeof(string));

            // The first non-empty name is kept as the watchlist for the CSV file name. It stays
            // until SaveResultsToCsv clears it.
            if (string.IsNullOrEmpty(_currentWatchlist) && !string.IsNullOrEmpty(name))
                _currentWatchlist = name;

            // Check preconditions but still return empty DataTable with correct structure
            if (marketData == null || marketData.Count < BarsRequired)
                return dt;

            if (_scanMethodMulti == null)
                return dt;

            try
            {
                // Get close prices
                var closes = marketData.Select(b => b.Close).ToList();
                int currentBar = marketData.Count - 1;
                var currentBarData = marketData[currentBar];

                // Call the multi-confidence scan method
                var args = new object[] { closes, _minWindow, _maxWindow, _lookbackBars, _topN };
                // The argument order must match the plugin signature: closes, minimum window,
                // maximum window, lookback bars, top N.
                var result = _scanMethodMulti.Invoke(null, args);

                if (result == null)
                    return dt; // Return empty DataTable with structure instead of null

                // The plugin result is unboxed as a tuple of three ints. Any other return type
                // throws, the catch below swallows it, and the table comes back empty.
                var (strict85, medium80, consensus75) = ((int, int, int))result;

                // Determine which pattern detected first (lowest score)
                int minScore = Math.Min(strict85, Math.Min(medium80, consensus75));
                
                string patternDate = "-";
                string patternPrice = "-";
                
                // Pattern date is the lowest score bar date
                if (minScore < 100)
                {
                    // A minimum score under 100 is used as a count of bars back from the latest
                    // bar. For example, with 200 bars and a minimum score of 12, the pattern bar
                    // is index 199 − 12 = 187.
                    int patternIndex = currentBar - minScore;
                    if (patternIndex >= 0 && patternIndex < marketData.Count)
                    {
                        var pb = marketData[patternIndex];
                        patternDate = pb.DateTime.ToString("dd-MMM-yy");
                        patternPrice = pb.Close.ToString("F2");
                    }
                }

                // Current bar data (LTP)
                string currentPrice = currentBarData.Close.ToString("F2");

                // Create output row - data goes to DataTable for WatchlistPanel display
                var row = dt.NewRow();
                row["Symbol"] = symbol;
                row["Strict85"] = strict85;
                row["Medium80"] = medium80;
                row["Consensus75"] = consensus75;
                row["PatternDate"] = patternDate;
                row["PatternPrice"] = patternPrice;
                row["LTP"] = currentPrice;
                
                // Set background color based on the lowest score
                // 0-10: Very close match (green) | 11-40: Close match (yellow) | 41-100: No match (transparent)
                string bgColor;
                // The colour comes from the lowest score. For example, a lowest score of 25 gives
                // LightYellow, and a lowest score of 10 or less gives LightGreen.
                if (minScore <= 10)
                    bgColor = "LightGreen";
                else if (minScore <= 40)
                    bgColor = "LightYellow";
                else
                    bgColor = "Transparent";
                row["Symbol_Background"] = bgColor;
                // The row is added to the table before it is stored for export, so the table and
                // the export list hold the same values.
                dt.Rows.Add(row);
                
                // Store for in-memory collection (for Export feature)
                _scanResults.Add(new[]
                {
                    symbol,
                    strict85.ToString(),
                    medium80.ToString(),
                    consensus75.ToString(),
                    patternDate,
                    patternPrice,
                    currentPrice
                });
            }
            catch (Exception)
            {
            }

            // Always return the DataTable, whether empty or populated
            return dt;
        }



        /// <summary>
        /// Saves accumulated scan results to CSV file.
        /// </summary>
        public static void SaveResultsToCsv()
        {
            // With nothing scanned, no file is written and the watchlist name is not reset.
            if (_scanResults.Count == 0) return;

            try
            {
                var folder = GetResultsFolder();
                if (!Directory.Exists(folder))
                    Directory.CreateDirectory(folder);

                var watchlist = string.IsNullOrEmpty(_currentWatchlist) ? "scan" : _currentWatchlist;
                // Each character that is invalid in a file name becomes an underscore, so a
                // watchlist named My:List yields My_List.
                watchlist = string.Join("_", watchlist.Split(Path.GetInvalidFileNameChars()));

                var timestamp = _scanStartTime.ToString("yyyy-MM-dd_HHmm");
                var fileName = $"MLBullishHS_{watchlist}_{timestamp}.csv";
                var filePath = Path.Combine(folder, fileName);

                var sb = new StringBuilder();
                sb.AppendLine("Symbol,Strict85,Medium80,Consensus75,PatternDate,PatternPrice,LTP");

                // Column 3 of each stored row is Consensus75, so the file lists rows in ascending
                // Consensus75 order.
                foreach (var row in _scanResults.OrderBy(r => int.Parse(r[3])))
                {
                    sb.AppendLine(string.Join(",", row));
                }

                File.WriteAllText(filePath, sb.ToString());

                // The rows and the name are cleared only after the write succeeds. If the write
                // fails, the exception is swallowed and the rows stay for another attempt.
                _scanResults.Clear();
                _currentWatchlist = "";
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Gets the current scan results.
        /// </summary>
        public static List<string[]> GetResults() => _scanResults.ToList();

        /// <summary>
        /// Gets the count of results.
        /// </summary>
        public static int ResultCount => _scanResults.Count;
    }
}
