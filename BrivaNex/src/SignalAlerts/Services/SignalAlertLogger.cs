/*
 * Keeps an in-memory log of signal and order outcomes, mirrored to a JSON file under progdata.
 * Load fills the list once from disk and prunes old entries. Append and Clear change the list
 * under a lock and rewrite the whole file each time. GetAll, GetByFilter and ExportToCsv read
 * under the same lock and return copies or text. Write failures are swallowed, so the in-memory
 * list can be ahead of the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace BrivaNex.SignalAlerts.Services
{
    public class SignalLogEntry
    {
        public DateTime Timestamp { get; set; }
        public string ChartId { get; set; }
        public string IndicatorName { get; set; }
        public string MethodName { get; set; }
        public string Symbol { get; set; }
        public string Action { get; set; }
        public int Quantity { get; set; }
        public string BrokerResponse { get; set; }
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public string PositionBefore { get; set; }
        public string PositionAfter { get; set; }
        public double EntryPrice { get; set; }
    }

    public class SignalAlertLogger
    {
        private static readonly string FilePath = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "progdata", "signal-alert-log.json");

        /// <summary>
        /// Replaced wholesale by Load; otherwise changed only under _lock.
        /// </summary>
        private List<SignalLogEntry> _entries = new List<SignalLogEntry>();
        private readonly object _lock = new object();

        /// <summary>
        /// Drops entries older than 30 days: loading on the 31st keeps entries from the 1st at the
        /// same time of day onward. The file is rewritten only when something was dropped. If the
        /// read or parse fails, the log starts empty, the file is first copied aside to a
        /// timestamped .bak file, and the next save overwrites the file with only the new entries.
        /// </summary>
        public void Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var loaded = JsonConvert.DeserializeObject<List<SignalLogEntry>>(File.ReadAllText(FilePath))
                                 ?? new List<SignalLogEntry>();

                    // Keep last 30 days
                    var cutoff = DateTime.Now.AddDays(-30);
                    _entries = loaded.Where(e => e.Timestamp >= cutoff).ToList();

                    // Comparing the counts shows whether pruning dropped anything, which is the
                    // only case where loading writes the file.
                    if (_entries.Count < loaded.Count)
                        SaveToFile();
                }
            }
            catch (Exception)
            {
                _entries = new List<SignalLogEntry>();
                try
                {
                    if (File.Exists(FilePath))
                        File.Copy(FilePath, FilePath + "." + DateTime.Now.ToString("yyyyMMddHHmmss") + ".bak");
                }
                catch (Exception) { }
            }
        }

        public void Append(SignalLogEntry entry)
        {
            lock (_lock)
            {
                _entries.Add(entry);
                // Every append rewrites the full file, so its cost grows with the number of
                // entries kept.
                SaveToFile();
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                _entries.Clear();
                SaveToFile();
            }
        }

        public List<SignalLogEntry> GetAll()
        {
            lock (_lock) { return _entries.ToList(); }
        }

        /// <summary>
        /// Each filter applies only when given; null or empty strings and null values skip it.
        /// Symbol and indicator must match exactly. The from and to bounds are inclusive, so
        /// passing t for both keeps only entries stamped exactly t.
        /// </summary>
        public List<SignalLogEntry> GetByFilter(string symbol = null, string indicator = null,
            DateTime? from = null, DateTime? to = null, bool? successOnly = null)
        {
            lock (_lock)
            {
                var result = _entries.AsEnumerable();
                if (!string.IsNullOrEmpty(symbol))
                    result = result.Where(e => e.Symbol == symbol);
                if (!string.IsNullOrEmpty(indicator))
                    result = result.Where(e => e.IndicatorName == indicator);
                if (from.HasValue)
                    result = result.Where(e => e.Timestamp >= from.Value);
                if (to.HasValue)
                    result = result.Where(e => e.Timestamp <= to.Value);
                if (successOnly.HasValue)
                    result = result.Where(e => e.Success == successOnly.Value);
                // Materialising inside the lock stops the deferred Where chain from running
                // against the list after the lock is released.
                return result.ToList();
            }
        }

        public string ExportToCsv()
        {
            lock (_lock)
            {
                var lines = new List<string>();
                // Text fields go through Escape. Action, Quantity, Success and the position fields
                // are written as they are, and EntryPrice is not exported.
                lines.Add("Timestamp,ChartId,Indicator,Method,Symbol,Action,Qty,BrokerResponse,Success,Error,PosBefore,PosAfter");
                foreach (var e in _entries)
                    lines.Add($"{e.Timestamp:yyyy-MM-dd HH:mm:ss},{Escape(e.ChartId)},{Escape(e.IndicatorName)},{Escape(e.MethodName)},{Escape(e.Symbol)},{e.Action},{e.Quantity},{Escape(e.BrokerResponse)},{e.Success},{Escape(e.ErrorMessage)},{e.PositionBefore},{e.PositionAfter}");
                return string.Join(Environment.NewLine, lines);
            }
        }

        private void SaveToFile()
        {
            try
            {
                var dir = Path.GetDirectoryName(FilePath);
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                // Any I/O or serialization error is ignored, and the previous file contents stay
                // in place.
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(_entries, Formatting.Indented));
            }
            catch (Exception) { }
        }

        private static string Escape(string value)
        {
            // Null or empty becomes an empty cell. Anything else is quoted with inner quotes
            // doubled, so a"b becomes "a""b".
            if (string.IsNullOrEmpty(value)) return "";
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
    }
}
