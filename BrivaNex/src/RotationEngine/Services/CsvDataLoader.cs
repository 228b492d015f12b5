/*
 * Loads open, high, low, close and volume bars for each symbol from a folder of text files,
 * keeping only bars between the start and end timestamps. LoadDataAsync walks the symbol list and
 * calls LoadSymbolDataAsync once per file. A symbol is kept only when its file exists, loads
 * without error and yields at least one bar. LoadSymbolDataAsync skips the first line, parses the
 * date, time and price columns, drops malformed rows and returns the bars in date order.
 */
using BrivaNex.RotationEngine.Interfaces;
using System.IO;
using System.Globalization;
using BrivaNex.RotationEngine.Exceptions;

namespace BrivaNex.RotationEngine.Services;

/// <summary>
/// Loads price data from CSV files
/// </summary>
public class CsvDataLoader
{
    public async Task<Dictionary<string, List<PriceData>>> LoadDataAsync(
        string dataPath, 
        List<string> symbols, 
        DateTime startDate, 
        DateTime endDate)
    {
        var result = new Dictionary<string, List<PriceData>>();
        var excludedSymbols = new List<string>();
        
        foreach (var symbol in symbols)
        {
            try
            {
                // Each symbol maps to one file, so symbol "ABC" is read from dataPath/ABC.txt.
                var filePath = Path.Combine(dataPath, $"{symbol}.txt");
                if (!File.Exists(filePath))
                {
                    excludedSymbols.Add(symbol);
                    continue;
                }
                
                var priceData = await LoadSymbolDataAsync(filePath, startDate, endDate);
                if (priceData.Count > 0)
                {
                    result[symbol] = priceData;
                }
                else
                {
                    excludedSymbols.Add(symbol);
                }
            }
            catch (Exception)
            {
                // LoadSymbolDataAsync wraps read failures in InsufficientDataException, so
                // catching here drops only that symbol and keeps loading the rest.
                excludedSymbols.Add(symbol);
            }
        }
        
        return result;
    }
    
    public async Task<List<PriceData>> LoadSymbolDataAsync(
        string filePath, 
        DateTime startDate, 
        DateTime endDate)
    {
        var priceData = new List<PriceData>();
        
        try
        {
            var lines = await File.ReadAllLinesAsync(filePath);
            
            // Skip header line
            foreach (var line in lines.Skip(1))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                
                var parts = line.Split(',');
                if (parts.Length >= 6)
                {
                    try
                    {
                        // Parse Date and Time columns
                        var dateStr = parts[0].Trim();
                        var timeStr = parts[1].Trim();
                        
                        // Try different date formats
                        DateTime date;
                        // These formats accept day and month with or without a leading zero. If
                        // all four fail, date is left at DateTime.MinValue, so the range check
                        // below drops the row unless startDate is that low.
                        if (!DateTime.TryParseExact(dateStr, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                        {
                            if (!DateTime.TryParseExact(dateStr, "d/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                            {
                                if (!DateTime.TryParseExact(dateStr, "dd/M/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                                {
                                    DateTime.TryParseExact(dateStr, "d/M/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
                                }
                            }
                        }
                        
                        // Parse time and combine with date
                        if (!string.IsNullOrEmpty(timeStr) && timeStr.Length >= 4)
                        {
                            // The first four characters of the time are read as HHMM, so "0930"
                            // adds 9 hours and 30 minutes to midnight. A non-numeric time leaves
                            // the bar at midnight.
                            if (int.TryParse(timeStr.Substring(0, 2), out var hours) && 
                                int.TryParse(timeStr.Substring(2, 2), out var minutes))
                            {
                                date = date.AddHours(hours).AddMinutes(minutes);
                            }
                        }
                        
                        // The check compares full timestamps. With endDate at midnight, a 09:30
                        // bar on that same day is excluded.
                        if (date < startDate || date > endDate) continue;
                        
                        // Columns 2 to 5 are open, high, low and close, and the optional column 6
                        // is volume, defaulting to 0. A bad number throws, and the inner catch
                        // skips that line.
                        var priceItem = new PriceData
                        {
                            Date = date,
                            Open = double.Parse(parts[2], CultureInfo.InvariantCulture),
                            High = double.Parse(parts[3], CultureInfo.InvariantCulture),
                            Low = double.Parse(parts[4], CultureInfo.InvariantCulture),
                            Close = double.Parse(parts[5], CultureInfo.InvariantCulture),
                            Volume = parts.Length > 6 ? double.Parse(parts[6], CultureInfo.InvariantCulture) : 0
                        };
                        
                        priceData.Add(priceItem);
                    }
                    catch
                    {
                        // Skip malformed lines
                    }
                }
            }
            
            // Sorting here gives callers ascending dates whatever order the file rows were in.
            return priceData.OrderBy(p => p.Date).ToList();
        }
        catch (Exception ex)
        {
            // Read failures, such as a missing or locked file, surface as
            // InsufficientDataException with the original exception kept as the inner exception.
            throw new InsufficientDataException($"Failed to load data from {filePath}: {ex.Message}", ex);
        }
    }
}
