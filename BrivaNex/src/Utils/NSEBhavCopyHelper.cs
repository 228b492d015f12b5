/*
 * Appends daily bar rows from price archives to per-symbol text files. The archives are zip files
 * named PR followed by a ddMMyy date and are placed by hand in a TempBhavCopy folder next to the
 * executable. A reference symbol file's last dated line decides which archives count as new. The
 * user confirms the list in a dialog, and the archives are merged oldest first. For each equity
 * row whose symbol has a matching .txt file, a line is appended only when its date is newer than
 * that file's last date. Matching _eod.txt files are also updated when the reference _eod file
 * exists. Results and failures are reported through message boxes.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Windows;

namespace BrivaNex.Utils
{
    public static class NSEBhavCopyHelper
    {
        private const string EodFolder = @"C:\Trend Analyser\Data\NSECsv";
        /// <summary>
        /// The last date in this one file stands for the last processed date of the whole data
        /// folder when new archives are being chosen.
        /// </summary>
        private const string SymbolFile = "Reliance.txt";
        /// <summary>
        /// Whether this file exists turns _eod.txt updating on or off for every symbol in the run.
        /// </summary>
        private const string EodIndicatorFile = "RELIANCE_eod.txt";

        public static async Task ProcessAvailableBhavCopiesAsync()
        {
            Directory.CreateDirectory(EodFolder);
            var eodFile = Path.Combine(EodFolder, SymbolFile);
            
            // Without the reference file there is no last processed date, so the method stops
            // before looking at any archive.
            if (!File.Exists(eodFile))
            {
                MessageBox.Show($"EOD file not found:\n{eodFile}", "Bhav Copy", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            
            // Use TempBhavCopy folder in the executable directory
            var tempDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TempBhavCopy");
            Directory.CreateDirectory(tempDir);
            
            // This is checked once, up front. Symbol _eod.txt files are written later only if this
            // one exists.
            var hasEodFile = File.Exists(Path.Combine(EodFolder, EodIndicatorFile));
            
            // Get PR zip files from temp folder only
            var prFiles = Directory.GetFiles(tempDir, "PR*.zip")
                          .Select(Path.GetFileName)
                          .OrderBy(f => f.Length >= 8 && DateTime.TryParseExact(f.Substring(2, 6), "ddMMyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d) ? d : DateTime.MinValue)
                          .ThenBy(f => f)
                          .ToList();
            
            // The list above is ordered by the ddMMyy date in characters 2 to 7 of each name.
            // Names without a valid date sort first, and names with the same date fall back to
            // plain name order.
            if (!prFiles.Any())
            {
                MessageBox.Show(
                    $"No PR*.zip files found in:\n{tempDir}\n\n" +
                    $"Please manually download bhavcopy files and place them in this folder.",
                    "Bhav Copy", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            
            // Find files newer than last processed date
            var lastProcessedDate = GetLastEodDate(eodFile);
            var filesToProcess = new List<string>();
            var alreadyProcessed = new List<string>();
            
            foreach (var file in prFiles)
            {
                var dateStr = file.Substring(2, 6);
                // An archive whose name has no valid date is neither processed nor counted as
                // already processed.
                if (DateTime.TryParseExact(dateStr, "ddMMyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime fileDate))
                {
                    if (fileDate > lastProcessedDate)
                    {
                        filesToProcess.Add(file);
                    }
                    else
                    {
                        alreadyProcessed.Add(file);
                    }
                }
            }
            
            // When nothing is newer than the reference date, the user sees the counts and no file
            // is touched.
            if (!filesToProcess.Any())
            {
                MessageBox.Show(
                    $"All available bhavcopy files have already been processed.\n\n" +
                    $"Last processed date: {lastProcessedDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)}\n" +
                    $"Available files: {prFiles.Count}\n" +
                    $"Already processed: {alreadyProcessed.Count}",
                    "Bhav Copy", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            
            var updateModeText = hasEodFile ? 
                "Processing mode: symbol.txt + symbol_eod.txt files" :
                "Processing mode: symbol.txt files only";
            
            var result = MessageBox.Show(
                $"Found {filesToProcess.Count} new bhavcopy file(s) to process:\n\n" +
                $"{string.Join("\n", filesToProcess)}\n\n" +
                $"Last processed date: {lastProcessedDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)}\n" +
                $"{updateModeText}\n\n" +
                $"Process these files?",
                "Process Bhav Copy Files", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes);
            
            // Any answer other than Yes, including closing the dialog, ends the method without
            // writing anything.
            if (result != MessageBoxResult.Yes) return;
            
            // The list is already sorted by the ddMMyy date in each file name, so archives are
            // merged in date order.
            MergeDownloads(tempDir, filesToProcess, hasEodFile);
            
            var processedMsg = $"Processing completed.\n\nProcessed files ({filesToProcess.Count}):\n{string.Join("\n", filesToProcess)}";
            if (alreadyProcessed.Any())
            {
                processedMsg += $"\n\nAlready processed ({alreadyProcessed.Count}):\n{string.Join("\n", alreadyProcessed)}";
            }
            
            MessageBox.Show(processedMsg, "Bhav Copy Processing Complete", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private static DateTime GetLastEodDate(string filePath)
        {
            // Lines are scanned from the end. Blank lines and lines whose first field is not a
            // dd/MM/yyyy date are skipped, so trailing junk does not hide the last real bar.
            foreach (var line in File.ReadLines(filePath).Reverse())
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                var parts = line.Split(',');
                if (parts.Length > 0 && DateTime.TryParseExact(parts[0], "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
                    return date;
            }
            // A file with no dated line reports MinValue, so every archive date is later than it.
            return DateTime.MinValue;
        }

        private static void MergeDownloads(string tempDir, IEnumerable<string> prFiles, bool processEodFiles)
        {
            // The symbol lookup maps a file name without extension, matched case-insensitively, to
            // its path. For example, ABC.txt becomes key ABC, and _eod.txt files are left out.
            var symbolFiles = Directory.GetFiles(EodFolder, "*.txt")
                              .Where(p => !Path.GetFileName(p).EndsWith("_eod.txt", StringComparison.OrdinalIgnoreCase))
                              .ToDictionary(p => Path.GetFileNameWithoutExtension(p), p => p, StringComparer.OrdinalIgnoreCase);
            
            // Create eod file lookup: "RELIANCE" -> "RELIANCE_eod.txt"
            var eodFiles = new Dictionary<string, string>();
            if (processEodFiles)
            {
                // An _eod file is keyed by its name with _eod removed, so ABC_eod.txt is looked up
                // as ABC.
                eodFiles = Directory.GetFiles(EodFolder, "*_eod.txt")
                          .ToDictionary(p => Path.GetFileNameWithoutExtension(p).Replace("_eod", ""), p => p, StringComparer.OrdinalIgnoreCase);
            }
            
            // Each symbol's last date is read from its file once. After each append the cached
            // date moves forward, so later archives in the same run skip dates already written
            // without reading the file again.
            var lastDateCache = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            var eodLastDateCache = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            
            foreach (var file in prFiles)
            {
                // The date comes from the archive name, not from the CSV rows, and every row in
                // the archive is stamped with it.
                var dateStr = file.Substring(2, 6);
                if (!DateTime.TryParseExact(dateStr, "ddMMyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date)) continue;
                
                var zipPath = Path.Combine(tempDir, file);
                try
                {
                    using (var archive = ZipFile.OpenRead(zipPath))
                    {
                        // Only the first entry whose name starts with PD and ends in .csv is read.
                        // An archive without one is skipped without any message.
                        var csvEntry = archive.Entries.FirstOrDefault(e => 
                            e.Name.StartsWith("PD", StringComparison.OrdinalIgnoreCase) && 
                            e.Name.EndsWith(".csv", StringComparison.OrdinalIgnoreCase));
                        
                        if (csvEntry == null) continue;
                        
                        int totalEQ = 0, processed = 0, failed = 0;
                        
                        using (var entryStream = csvEntry.Open())
                        using (var reader = new StreamReader(entryStream))
                        {
                            reader.ReadLine(); // Skip header
                            
                            while (!reader.EndOfStream)
                            {
                                var line = reader.ReadLine();
                                if (line == null) continue;
                                
                                // Reading stops at the first line that contains this marker, so
                                // rows after it are never imported.
                                if (line.IndexOf("TRADE FOR TRADE STOCKS", StringComparison.OrdinalIgnoreCase) >= 0)
                                    break;
                                
                                // Only lines that start with N, are considered, and the second
                                // field must be EQ. Lines with fewer than 11 fields are skipped,
                                // because fields 5 to 8 and 10 are read below.
                                if (!line.StartsWith("N,", StringComparison.Ordinal)) continue;
                                
                                var fields = line.Split(',');
                                if (fields.Length < 11) continue;
                                
                                if (!fields[1].Trim().Equals("EQ", StringComparison.OrdinalIgnoreCase)) continue;
                                
                                totalEQ++;
                                var symbol = fields[2].Trim();
                                
                                // Rows for symbols without their own .txt file are skipped, so
                                // this step never creates a new symbol file.
                                if (!symbolFiles.TryGetValue(symbol, out var symbolFilePath)) continue;
                                
                                // Get last date for this symbol (with caching)
                                if (!lastDateCache.TryGetValue(symbol, out DateTime lastDate))
                                {
                                    lastDate = GetLastEodDate(symbolFilePath);
                                    lastDateCache[symbol] = lastDate;
                                }
                                
                                // A date on or before the file's last date is skipped. That makes
                                // a rerun over the same archives leave the files unchanged.
                                if (date <= lastDate) continue;
                                
                                var open = fields[5].Trim();
                                var high = fields[6].Trim();
                                var low = fields[7].Trim();
                                var close = fields[8].Trim();
                                // Volume is cut at the decimal point and stripped of commas,
                                // spaces and non-breaking spaces, so 12345.00 becomes 12345.
                                var volume = fields[10].Trim();
                                
                                // Handle N/A genuinely - IsNullOrEmpty handles null and empty strings
                                if (!string.IsNullOrEmpty(volume) && volume != "-")
                                {
                                    // Remove decimal point and any remaining decimals
                                    volume = volume.Split('.')[0].Replace(",", "").Replace(" ", "").Replace("\u00A0", "");
                                }
                                else
                                {
                                    volume = "0"; // Default to 0 for N/A or empty values
                                }
                                
                                // Check for missing OHLC data, but allow 0 volume
                                if (string.IsNullOrEmpty(open) || string.IsNullOrEmpty(high) || 
                                    string.IsNullOrEmpty(low) || string.IsNullOrEmpty(close) ||
                                    open == "-" || high == "-" || low == "-" || close == "-") continue;
                                
                                // The date is written as dd/MM/yyyy, the same format
                                // GetLastEodDate parses. That lets later runs find this line as
                                // the file's last date.
                                var newLine = $"{date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)},1600,{open},{high},{low},{close},{volume}";
                                
                                // The _eod file is written only after the main file append
                                // succeeds. It keeps its own cached last date, so it can be behind
                                // or ahead of the main file independently.
                                try
                                {
                                    // Write to main symbol file
                                    File.AppendAllText(symbolFilePath, newLine + Environment.NewLine);
                                    processed++;
                                    lastDateCache[symbol] = date; // Update cache
                                    
                                    // Write to eod file ONLY if processEodFiles is true (both files exist) AND (new date > eod file's last date)
                                    if (processEodFiles && eodFiles.TryGetValue(symbol, out var eodFilePath))
                                    {
                                        if (!eodLastDateCache.TryGetValue(symbol, out DateTime eodLastDate))
                                        {
                                            eodLastDate = GetLastEodDate(eodFilePath);
                                            eodLastDateCache[symbol] = eodLastDate;
                                        }
                                        
                                        if (date > eodLastDate)
                                        {
                                            File.AppendAllText(eodFilePath, newLine + Environment.NewLine);
                                            eodLastDateCache[symbol] = date; // Update cache
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                    // A failed append only adds to the count for this archive. The
                                    // row is not retried, and the cached last date is not moved
                                    // forward.
                                    failed++;
                                }
                            }
                        }
                        
                        if (failed > 0)
                        {
                            MessageBox.Show($"{failed} row(s) from {file} could not be written.", "Bhav Copy", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any error while opening or reading an archive is shown for that file. Rows
                    // already appended from it stay, and the loop moves on to the next archive.
                    MessageBox.Show($"{file} could not be processed:\n{ex.Message}", "Bhav Copy", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }
}
