/*
 * Turns a data-source string into a list of MarketData bars. The string is either a web source
 * prefix (WebEOD, Web30m, Web5m) followed by a symbol, or a path to a comma-separated file.
 * Prefixed strings are handed to the matching converter. Files are parsed here line by line, and
 * bad lines are dropped. One family of overloads keeps only the last N bars. The other keeps bars
 * between two dates. The shorter overloads fill in defaults and pass down to one full overload in
 * each family.
 */
using BrivaNex;
using BrivaNex.Services.WebDataProvider;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;

namespace BrivaNex.Models
{
    public static class MarketDataLoader
    {
        /// <summary>
        /// Passes down with compressionInterval 0, which the chain then carries to the
        /// four-argument overload together with forceFresh false.
        /// </summary>
        public static List<MarketData> ReadMarketData(string filePath, int barsToLoad)
        {
            return ReadMarketData(filePath, barsToLoad, 0);
        }

        /// <summary>
        /// Reads market data with optional force refresh for WebRT symbols
        /// </summary>
        /// <param name="filePath">Path to data file or "Web5m:symbol" for WebRT</param>
        /// <param name="barsToLoad">Number of bars to load</param>
        /// <param name="forceFresh">Force fresh fetch for WebRT (delete cache first)</param>
        public static List<MarketData> ReadMarketData(string filePath, int barsToLoad, bool forceFresh)
        {
            // Keeps the caller's forceFresh and uses compression 0.
            return ReadMarketData(filePath, barsToLoad, 0, forceFresh);
        }

        public static List<MarketData> ReadMarketData(string filePath, int barsToLoad, int compressionInterval)
        {
            // Uses no forced refresh, so a Web5m source may be served from whatever the converter
            // already holds.
            return ReadMarketData(filePath, barsToLoad, compressionInterval, false);
        }

        /// <summary>
        /// The prefixes are checked in a fixed order: WebEOD, then Web30m, then Web5m, then a plain
        /// file. For files, the bars are kept in the order the file lists them. The last barsToLoad
        /// rows are then taken from that order. For example, 1200 parsed rows with barsToLoad 500
        /// gives GetRange(700, 500). "Most recent" holds only if the file is chronological, and a
        /// barsToLoad of 0 returns an empty list when any row parsed.
        /// </summary>
        public static List<MarketData> ReadMarketData(string filePath, int barsToLoad, int compressionInterval, bool forceFresh)
        {
            // Check for special data source formats
            if (WebEODDataConverter.IsWebEODPath(filePath))
            {
                // WebEOD format: "WebEOD:symbol" → extract symbol
                string symbol = WebEODDataConverter.ExtractSymbolFromWebEODPath(filePath);
                // The compression interval goes to the WebEOD converter, but forceFresh is not
                // passed on for this source or for Web30m.
                return WebEODDataConverter.LoadWebEODData(symbol, barsToLoad, compressionInterval);
            }

            if (Web30mDataConverter.IsWeb30mPath(filePath))
            {
                // Web30m format: "Web30m:symbol" → extract symbol
                string symbol = Web30mDataConverter.ExtractSymbolFromWeb30mPath(filePath);
                return Web30mDataConverter.LoadWeb30mData(symbol, barsToLoad, compressionInterval);
            }

            if (Web5mDataConverter.IsWeb5mPath(filePath))
            {
                // Web5m format: "Web5m:symbol" → fetch 5-minute data
                string symbol = Web5mDataConverter.ExtractSymbolFromWeb5mPath(filePath);
                // A prefix with no symbol after it gives an empty list before any fetch is tried.
                if (string.IsNullOrWhiteSpace(symbol)) return new List<MarketData>();
                return Web5mDataConverter.LoadWeb5mData(symbol, barsToLoad, compressionInterval, forceFresh);
            }

            // Default: Regular file format (CSV)
            var marketData = new List<MarketData>();
            int skippedLines = 0;

            try
            {
                // If the file can't be opened, the error reaches the outer catch, so no lines are
                // read.
                using (StreamReader sr = new StreamReader(filePath))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        try
                        {
                            // The split is a plain comma split with no quote handling. A row must
                            // have exactly seven fields: date, time, open, high, low, close,
                            // volume.
                            string[] parts = line.Split(',');

                            // Ensure line contains exactly 7 parts
                            if (parts.Length != 7)
                            {
                                skippedLines++;
                                continue;
                            }

                            // Extract date and time strings
                            string dateStr = parts[0].Trim();
                            // The time is padded to four digits, so "930" becomes "0930" and
                            // parses as 09:30 with the HHmm pattern.
                            string timeStr = parts[1].Trim().PadLeft(4, '0');
                            // The date must be day/month/four-digit year. A header row or any
                            // other text fails here and is counted as skipped.
                            DateTime dateTime = DateTime.ParseExact(dateStr + " " + timeStr, "dd/MM/yyyy HHmm", CultureInfo.InvariantCulture);

                            // Convert parts to double for price data
                            double open = double.Parse(parts[2], CultureInfo.InvariantCulture);
                            double high = double.Parse(parts[3], CultureInfo.InvariantCulture);
                            double low = double.Parse(parts[4], CultureInfo.InvariantCulture);
                            double close = double.Parse(parts[5], CultureInfo.InvariantCulture);
                            long volume = long.Parse(parts[6], CultureInfo.InvariantCulture);

                            // Add MarketData object to the list
                            marketData.Add(new MarketData
                            {
                                DateTime = dateTime,
                                Open = open,
                                High = high,
                                Low = low,
                                Close = close,
                                Volume = volume
                            });
                        }
                        catch (Exception)
                        {
                            // A failure on one line skips only that line, and reading goes on with
                            // the next.
                            skippedLines++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // After the message box, the method still returns whatever rows were parsed before
                // the failure, possibly none.
                MessageBox.Show("Error reading file: " + ex.Message, "File Read Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // Return only the most recent "barsToLoad" entries
            return (marketData.Count > barsToLoad) ? marketData.GetRange(marketData.Count - barsToLoad, barsToLoad) : marketData;
        }

        /// <summary>
        /// The bar count is taken from ChartDisplayConfig.BarsToLoad at call time.
        /// </summary>
        public static List<MarketData> ReadMarketData(string filePath)
        {
            // Default to ChartDisplayConfig.BarsToLoad for backward compatibility
            return ReadMarketData(filePath, ChartDisplayConfig.BarsToLoad);
        }

        public static List<MarketData> ReadMarketData(string filePath, DateTime startDate, DateTime endDate)
        {
            // Uses no forced refresh.
            return ReadMarketData(filePath, startDate, endDate, false);
        }
        
        /// <summary>
        /// In this family, every source keeps only bars inside the date range. No bar-count limit
        /// and no compression are applied.
        /// </summary>
        public static List<MarketData> ReadMarketData(string filePath, DateTime startDate, DateTime endDate, bool forceFresh)
        {
            // Check for special data source formats
            if (WebEODDataConverter.IsWebEODPath(filePath))
            {
                // WebEOD format: "WebEOD:symbol" → extract symbol and fetch ALL data, then filter by date range
                string symbol = WebEODDataConverter.ExtractSymbolFromWebEODPath(filePath);
                // A count of 0 asks the converter for all data. The range check then compares
                // calendar dates only, inclusive at both ends, so any time on endDate is kept.
                var allData = WebEODDataConverter.LoadWebEODData(symbol, 0); // 0 = all data
                return allData.Where(d => d.DateTime.Date >= startDate.Date && d.DateTime.Date <= endDate.Date).ToList();
            }

            if (Web30mDataConverter.IsWeb30mPath(filePath))
            {
                // Web30m format: "Web30m:symbol" → extract symbol and fetch ALL data, then filter by date range
                string symbol = Web30mDataConverter.ExtractSymbolFromWeb30mPath(filePath);
                var allData = Web30mDataConverter.LoadWeb30mData(symbol, 0); // 0 = all data
                // Same load-all-then-filter-by-date pattern as WebEOD.
                return allData.Where(d => d.DateTime.Date >= startDate.Date && d.DateTime.Date <= endDate.Date).ToList();
            }

            if (Web5mDataConverter.IsWeb5mPath(filePath))
            {
                // Web5m format: "Web5m:symbol" → fetch ALL 5-minute data, then filter by date range
                string symbol = Web5mDataConverter.ExtractSymbolFromWeb5mPath(filePath);
                if (string.IsNullOrWhiteSpace(symbol)) return new List<MarketData>();
                // This is the only web source in this family that receives forceFresh.
                var allData = Web5mDataConverter.LoadWeb5mData(symbol, 0, 0, forceFresh); // 0 bars = load all
                return allData.Where(d => d.DateTime.Date >= startDate.Date && d.DateTime.Date <= endDate.Date).ToList();
            }

            // Default: Regular file format (CSV)
            var marketData = new List<MarketData>();
            int skippedLines = 0;

            try
            {
                using (StreamReader sr = new StreamReader(filePath))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        try
                        {
                            string[] parts = line.Split(',');
                            if (parts.Length != 7)
                            {
                                skippedLines++;
                                continue;
                            }

                            string dateStr = parts[0].Trim();
                            string timeStr = parts[1].Trim().PadLeft(4, '0');
                            // For file rows, the start is compared with the full timestamp but the
                            // end only by date. A startDate carrying a time of day therefore drops
                            // earlier bars on that first day, while every bar on endDate is kept.
                            DateTime dateTime = DateTime.ParseExact(dateStr + " " + timeStr, "dd/MM/yyyy HHmm", CultureInfo.InvariantCulture);

                            // ✅ FILTER: Only include dates within range
                            if (dateTime < startDate || dateTime.Date > endDate.Date)
                                continue;

                            // Rows outside the range skip past the `continue` before reaching
                            // these parses, so bad prices in them are never seen or counted.
                            double open = double.Parse(parts[2], CultureInfo.InvariantCulture);
                            double high = double.Parse(parts[3], CultureInfo.InvariantCulture);
                            double low = double.Parse(parts[4], CultureInfo.InvariantCulture);
                            double close = double.Parse(parts[5], CultureInfo.InvariantCulture);
                            long volume = long.Parse(parts[6], CultureInfo.InvariantCulture);

                            marketData.Add(new MarketData
                            {
                                DateTime = dateTime,
                                Open = open,
                                High = high,
                                Low = low,
                                Close = close,
                                Volume = volume
                            });
                        }
                        catch (Exception)
                        {
                            skippedLines++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // As above, the rows gathered so far are still returned.
                MessageBox.Show("Error reading file: " + ex.Message, "File Read Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // The rows come back in file order, with no sorting applied.
            return marketData;
        }
    }
}
