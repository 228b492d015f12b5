using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrivaNex.Common;
using BrivaNex.Models;
using BrivaNex.Helpers;
using BrivaNex.Services;

namespace BrivaNex.StrategyManagement.Services
{
    /// <summary>
    /// Bridge service that connects strategy management with chart data loading
    /// Handles loading initial data, symbol registration, and compression data
    /// </summary>
    public class StrategyDataBridge
    {
        /// <summary>
        /// Created on first access to Instance. The private constructor keeps this the only
        /// instance.
        /// </summary>
        private static StrategyDataBridge? _instance;
        public static StrategyDataBridge Instance => _instance ??= new StrategyDataBridge();

        // Reference counting for symbol registrations across multiple sessions
        private readonly Dictionary<string, HashSet<Guid>> _symbolSessionReferences = new();
        /// <summary>
        /// Shares keys with _symbolSessionReferences. Both maps are guarded by locking on that set
        /// map.
        /// </summary>
        private readonly Dictionary<string, Dictionary<Guid, SymbolRegistrationInfo>> _symbolRegistrations = new();

        // Services for accessing data loading capabilities
        private readonly DataService _dataService = new();

        private StrategyDataBridge() { }

        /// <summary>
        /// Registers a symbol for a strategy and ensures data flow starts immediately
        /// Implements reference counting to handle multiple sessions/strategies using same symbol
        /// </summary>
        public void RegisterStrategySymbol(string symbol, int compressionMinutes, int lookbackBars, string dataSource = "eod", Guid? sessionId = null)
        {
            try
            {
                // Every registration without a session shares Guid.Empty, so such callers count as
                // a single reference.
                var actualSessionId = sessionId ?? Guid.Empty; // Use empty GUID for global registrations
                var symbolKey = GetSymbolKey(symbol, compressionMinutes, dataSource);

                // The whole registration, including file loading and timer setup, runs under this
                // lock. Other register and unregister calls wait until it finishes.
                lock (_symbolSessionReferences)
                {
                    // Initialize tracking if this is the first registration
                    if (!_symbolSessionReferences.ContainsKey(symbolKey))
                    {
                        _symbolSessionReferences[symbolKey] = new HashSet<Guid>();
                        _symbolRegistrations[symbolKey] = new Dictionary<Guid, SymbolRegistrationInfo>();
                    }

                    // Add session reference
                    _symbolSessionReferences[symbolKey].Add(actualSessionId);
                    // Registering the same session twice overwrites its info. The HashSet ignores
                    // the duplicate, so the reference count does not grow.
                    _symbolRegistrations[symbolKey][actualSessionId] = new SymbolRegistrationInfo
                    {
                        Symbol = symbol,
                        CompressionMinutes = compressionMinutes,
                        DataSource = dataSource,
                        LookbackBars = lookbackBars,
                        SessionId = actualSessionId,
                        RegisteredAt = DateTime.Now
                    };

                    // Only perform initial setup if this is the first reference
                    if (_symbolSessionReferences[symbolKey].Count == 1)
                    {
                        // Only the first reference registers the symbol with the timer. If the
                        // file check inside returns early, the tracking for this key is removed
                        // again.
                        PerformInitialSymbolRegistration(symbol, compressionMinutes, lookbackBars, dataSource, actualSessionId);
                    }
                    else
                    {
                        // Later references only load data, and only when SymbolDataManager has no
                        // current bar.
                        LoadInitialDataIfNeeded(symbol, compressionMinutes, dataSource, lookbackBars);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Unregisters a symbol from a strategy/session
        /// Only removes symbol if no other sessions are using it
        /// </summary>
        public void UnregisterStrategySymbol(string symbol, int compressionMinutes, string dataSource = "eod", Guid? sessionId = null)
        {
            try
            {
                var actualSessionId = sessionId ?? Guid.Empty;
                var symbolKey = GetSymbolKey(symbol, compressionMinutes, dataSource);

                lock (_symbolSessionReferences)
                {
                    if (!_symbolSessionReferences.ContainsKey(symbolKey))
                    {
                        // The key is built the same way as at registration. Symbol, compression
                        // and data source must all match exactly.
                        return; // Already unregistered
                    }

                    // Remove this session's reference
                    _symbolSessionReferences[symbolKey].Remove(actualSessionId);
                    // Removing a session that never registered this key does nothing.
                    _symbolRegistrations[symbolKey].Remove(actualSessionId);

                    // Only stop symbol if no more sessions are using it
                    if (_symbolSessionReferences[symbolKey].Count == 0)
                    {
                        // Clean up the symbol immediately
                        StrategyDataTimer.Instance.UnregisterSymbol(symbol, compressionMinutes, dataSource, actualSessionId);

                        // Reset completion tracking
                        CompressionCompletionTracker.Instance.ResetTracking(symbol, compressionMinutes);

                        // Remove from tracking
                        _symbolSessionReferences.Remove(symbolKey);
                        // Both entries are removed after the last reference goes, so the next
                        // registration is treated as first again and re-registers with the timer.
                        _symbolRegistrations.Remove(symbolKey);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Unregisters all symbols for a specific session
        /// Used when a session window is closed
        /// </summary>
        public void UnregisterAllSymbolsForSession(Guid sessionId)
        {
            try
            {
                lock (_symbolSessionReferences)
                {
                    // Get all symbols this session is using
                    var symbolsToUnregister = new List<(string symbol, int compressionMinutes, string dataSource)>();
                    
                    // Targets are collected first from a snapshot. UnregisterStrategySymbol
                    // removes keys from these maps.
                    foreach (var symbolKey in _symbolRegistrations.Keys.ToList())
                    {
                        if (_symbolRegistrations[symbolKey].TryGetValue(sessionId, out var registration))
                        {
                            symbolsToUnregister.Add((registration.Symbol, registration.CompressionMinutes, registration.DataSource));
                        }
                    }

                    // Unregister each symbol
                    foreach (var (symbol, compressionMinutes, dataSource) in symbolsToUnregister)
                    {
                        // Re-enters the same lock on this thread, which the reentrant Monitor
                        // allows.
                        UnregisterStrategySymbol(symbol, compressionMinutes, dataSource, sessionId);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Performs initial symbol registration with data loading (only for first session)
        /// </summary>
        private void PerformInitialSymbolRegistration(string symbol, int compressionMinutes, int lookbackBars, string dataSource, Guid sessionId)
        {
            // Calculate how much source data we need based on desired target bars
            // lookbackBars represents the desired number of COMPRESSED bars for the chart
            var sourceBarsNeeded = CalculateSourceBarsNeeded(lookbackBars, dataSource, compressionMinutes);


            var filePath = GetFilePathForSymbol(symbol, compressionMinutes, dataSource);
            // A path starting with "Web" and containing ':' is treated as a web source and skips
            // the file-existence check. Any other missing file stops setup here.
            if (!(filePath.StartsWith("Web", StringComparison.OrdinalIgnoreCase) && filePath.Contains(":")) && !System.IO.File.Exists(filePath))
            {
                var symbolKey = GetSymbolKey(symbol, compressionMinutes, dataSource);
                _symbolSessionReferences.Remove(symbolKey);
                _symbolRegistrations.Remove(symbolKey);
                return;
            }

            // Check if data is already loaded for this symbol
            var currentBar = SymbolDataManager.Instance.GetCurrentBar(symbol, compressionMinutes);
            // Data that is already loaded is not reloaded. The timer registration below still
            // happens.
            if (currentBar == null)
            {
                // Load initial data
                LoadInitialDataForSymbol(symbol, compressionMinutes, filePath, sourceBarsNeeded, dataSource);
            }

            // Register with timer for future updates (with session tracking)
            StrategyDataTimer.Instance.RegisterSymbol(symbol, compressionMinutes, dataSource, sessionId);
        }

        /// <summary>
        /// Ensures data is loaded for additional sessions (when symbol already registered)
        /// </summary>
        private void LoadInitialDataIfNeeded(string symbol, int compressionMinutes, string dataSource, int lookbackBars)
        {
            var currentBar = SymbolDataManager.Instance.GetCurrentBar(symbol, compressionMinutes);
            if (currentBar == null)
            {
                var filePath = GetFilePathForSymbol(symbol, compressionMinutes, dataSource);
                // Same web-or-existing-file test as in PerformInitialSymbolRegistration. && binds
                // tighter than ||.
                if (filePath.StartsWith("Web", StringComparison.OrdinalIgnoreCase) && filePath.Contains(":") || System.IO.File.Exists(filePath))
                {
                    // Calculate source data needed based on desired target bars
                    var sourceBarsNeeded = CalculateSourceBarsNeeded(lookbackBars, dataSource, compressionMinutes);
                    LoadInitialDataForSymbol(symbol, compressionMinutes, filePath, sourceBarsNeeded, dataSource);
                }
            }
        }

        /// <summary>
        /// Gets registration statistics
        /// </summary>
        public SymbolRegistrationStats GetRegistrationStats(Guid? sessionId = null)
        {
            lock (_symbolSessionReferences)
            {
                var stats = new SymbolRegistrationStats();

                if (sessionId.HasValue)
                {
                    // Stats for specific session
                    stats.SessionId = sessionId.Value;
                    foreach (var symbolKey in _symbolRegistrations.Keys)
                    {
                        if (_symbolRegistrations[symbolKey].ContainsKey(sessionId.Value))
                        {
                            var reg = _symbolRegistrations[symbolKey][sessionId.Value];
                            // Per-session stats hold copies. The global branch below adds the
                            // stored objects themselves.
                            stats.RegisteredSymbols.Add(new SymbolRegistrationInfo
                            {
                                Symbol = reg.Symbol,
                                CompressionMinutes = reg.CompressionMinutes,
                                DataSource = reg.DataSource,
                                LookbackBars = reg.LookbackBars,
                                SessionId = reg.SessionId,
                                RegisteredAt = reg.RegisteredAt
                            });
                        }
                    }
                }
                else
                {
                    // Global stats
                    foreach (var symbolKey in _symbolSessionReferences.Keys)
                    {
                        stats.TotalSymbols++;
                        // References are summed per symbol, so one session using three symbols
                        // counts three times.
                        stats.TotalSessions += _symbolSessionReferences[symbolKey].Count;
                        
                        foreach (var reg in _symbolRegistrations[symbolKey].Values)
                        {
                            stats.RegisteredSymbols.Add(reg);
                        }
                    }
                }

                return stats;
            }
        }

        /// <summary>
        /// Generates a unique key for symbol registration tracking
        /// </summary>
        private string GetSymbolKey(string symbol, int compressionMinutes, string dataSource)
        {
            // Case-sensitive key. For example, "ABC", 5, "5min" gives "ABC_5_5min", and "eod" and
            // "EOD" produce different keys.
            return $"{symbol}_{compressionMinutes}_{dataSource}";
        }

        /// <summary>
        /// Calculates how many bars we need from source data to generate the requested COMPRESSED bars
        /// Accounts for the fact that compression combines multiple source bars into fewer target bars
        /// </summary>
        /// <param name="desiredCompressedBars">The number of bars we want in the chart</param>
        /// <param name="dataSource">Source data file identifier</param>
        /// <param name="targetCompressionMinutes">Target compression interval in minutes (1=1min, 5=5min, 30=30min, 0=raw, -1=daily, -2=weekly, -3=monthly, -4=EOD)</param>
        /// <returns>Number of source bars needed to produce the desired compressed output</returns>
        public int CalculateSourceBarsNeeded(int desiredCompressedBars, string dataSource, int targetCompressionMinutes)
        {
            var sourceCompressionMinutes = GetSourceCompressionMinutes(dataSource);
            
            // Special case: compression 0 means no compression, just need raw bars
            if (targetCompressionMinutes == 0)
            {
                // Returns 0 (raw) and -4 (EOD) without the 20% margin applied at the end. The same
                // holds when the source and target compressions are equal.
                return desiredCompressedBars;
            }
            
            if (targetCompressionMinutes == Compression.DailyServer) // EOD
            {
                return desiredCompressedBars;
            }
            
            // If target compression equals source compression, 1:1 ratio
            if (sourceCompressionMinutes == targetCompressionMinutes)
            {
                return desiredCompressedBars;
            }
            
            int sourceBarsNeeded;
            
            // Calculate compression ratio
            if (IsIntraday(sourceCompressionMinutes) && IsIntraday(targetCompressionMinutes))
            {
                // Intraday to intraday compression (e.g., 1min → 5min, 30min → 5min)
                var compressionRatio = (double)targetCompressionMinutes / sourceCompressionMinutes;
                // With 100 bars from 1-minute to 5-minute data, ratio 5 gives 500 + 5 = 505, and
                // the final margin makes 606. From 30-minute to 5-minute, ceil(16.67) gives 17,
                // the integer buffer 5/30 adds 0, and the result is 20.
                sourceBarsNeeded = (int)Math.Ceiling(desiredCompressedBars * compressionRatio);
                
                // Add buffer for boundary effects - each target bar needs complete source bars
                // The buffer increases with the compression ratio
                sourceBarsNeeded += targetCompressionMinutes / sourceCompressionMinutes;
            }
            else if (IsIntraday(sourceCompressionMinutes) && targetCompressionMinutes == Compression.Daily) // Daily
            {
                // Intraday to Daily: need many source bars per daily bar
                var tradingMinutesPerDay = GetTradingMinutesPerDay();
                // A 390-minute day gives 390 one-minute, 78 five-minute or 13 thirty-minute bars.
                // With 10 daily bars from 1-minute data, 3900 + 390 = 4290, and the margin makes
                // 5148.
                var sourceBarsPerDay = tradingMinutesPerDay / sourceCompressionMinutes;
                sourceBarsNeeded = desiredCompressedBars * sourceBarsPerDay;
                
                // Add small buffer for day boundaries
                sourceBarsNeeded += sourceBarsPerDay;
            }
            else if (IsIntraday(sourceCompressionMinutes) && targetCompressionMinutes == Compression.Weekly) // Weekly
            {
                // Intraday to Weekly: need many source bars per weekly bar
                var tradingMinutesPerDay = GetTradingMinutesPerDay();
                var tradingDaysPerWeek = 5; // Mon-Fri
                // From 1-minute data, a week is 390 × 5 = 1950 bars, and one extra week is added
                // as buffer.
                var sourceBarsPerWeek = (tradingMinutesPerDay / sourceCompressionMinutes) * tradingDaysPerWeek;
                sourceBarsNeeded = desiredCompressedBars * sourceBarsPerWeek;
                
                // Add buffer for week boundaries
                sourceBarsNeeded += sourceBarsPerWeek;
            }
            else if (IsIntraday(sourceCompressionMinutes) && targetCompressionMinutes == Compression.Monthly) // Monthly
            {
                // Intraday to Monthly: need many source bars per monthly bar
                var tradingMinutesPerDay = GetTradingMinutesPerDay();
                var tradingDaysPerMonth = 22; // ~22 trading days per month
                // From 5-minute data, a month is 78 × 22 = 1716 bars.
                var sourceBarsPerMonth = (tradingMinutesPerDay / sourceCompressionMinutes) * tradingDaysPerMonth;
                sourceBarsNeeded = desiredCompressedBars * sourceBarsPerMonth;
                
                // Add buffer for month boundaries
                sourceBarsNeeded += sourceBarsPerMonth;
            }
            else if (sourceCompressionMinutes == Compression.Daily && targetCompressionMinutes == Compression.Weekly) // Daily to Weekly
            {
                // Daily to Weekly: need 5 daily bars per weekly bar
                var tradingDaysPerWeek = 5;
                // 10 weekly bars need 10 × 5 + 5 = 55 daily bars, which the margin makes 66.
                sourceBarsNeeded = desiredCompressedBars * tradingDaysPerWeek + tradingDaysPerWeek;
            }
            else if (sourceCompressionMinutes == Compression.Daily && targetCompressionMinutes == Compression.Monthly) // Daily to Monthly
            {
                // Daily to Monthly: need ~22 daily bars per monthly bar
                var tradingDaysPerMonth = 22;
                sourceBarsNeeded = desiredCompressedBars * tradingDaysPerMonth + tradingDaysPerMonth;
            }
            else if (sourceCompressionMinutes == Compression.Weekly && targetCompressionMinutes == Compression.Monthly) // Weekly to Monthly
            {
                // Weekly to Monthly: need ~4.33 weekly bars per monthly bar  
                var weeksPerMonth = 4.33;
                sourceBarsNeeded = (int)Math.Ceiling(desiredCompressedBars * weeksPerMonth) + 5;
            }
            else
            {
                // Other compression combinations - use conservative estimate
                sourceBarsNeeded = desiredCompressedBars + 100; // Conservative buffer
            }
            
            // Add a safety margin of 20% more bars to be safe
            return (int)(sourceBarsNeeded * 1.2);
        }
        
        /// <summary>
        /// Determines if a compression interval is intraday (less than daily)
        /// </summary>
        private bool IsIntraday(int compressionMinutes)
        {
            // 0 (raw) and all negative codes (daily, weekly, monthly, EOD) count as non-intraday.
            return compressionMinutes > 0;
        }
        
        /// <summary>
        /// Gets trading minutes per day from the default session open and close times
        /// </summary>
        private int GetTradingMinutesPerDay()
        {
            var startTime = "0900"; // Default market open
            var endTime = "1530";   // Default market close (Israeli market)
            
            // 09:00 to 15:30 gives 390 minutes.
            var totalMinutes = (int)(ParseTimeString(endTime) - ParseTimeString(startTime)).TotalMinutes;
            return totalMinutes;
        }
        
        private TimeSpan ParseTimeString(string timeString)
        {
            // Expects four-digit "HHMM". Other lengths or non-numeric text fall back to 09:00.
            if (timeString.Length == 4 && int.TryParse(timeString, out var time))
            {
                var hours = time / 100;
                var minutes = time % 100;
                return new TimeSpan(hours, minutes, 0);
            }
            return new TimeSpan(9, 0, 0); // Default 9:00 AM
        }

        /// <summary>
        /// Loads initial data for a symbol from file
        /// </summary>
        private void LoadInitialDataForSymbol(string symbol, int compressionMinutes, string filePath, int sourceBarsNeeded, string dataSource)
        {
            try
            {
                var isWebData = filePath.StartsWith("Web", StringComparison.OrdinalIgnoreCase) && filePath.Contains(":");
                if (!isWebData && !File.Exists(filePath))
                {
                    return;
                }


                // Load the source data first
                var rawData = LoadLatestBarsFromFile(filePath, compressionMinutes, sourceBarsNeeded, dataSource);
                
                // A null or empty read leaves SymbolDataManager untouched.
                if (rawData?.Count > 0)
                {
                    // Load into symbol data manager
                    SymbolDataManager.Instance.AddMarketDataBulk(symbol, compressionMinutes, rawData);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Loads the latest bars from a file
        /// </summary>
        public List<MarketData> LoadLatestBarsFromFile(string filePath, int compressionMinutes, int barCount, string dataSource)
        {
            // This overload always bypasses the cache.
            return LoadLatestBarsFromFile(filePath, compressionMinutes, barCount, dataSource, forceFresh: true);
        }
        
        /// <summary>
        /// Overloaded version that allows control over cache usage
        /// </summary>
        /// <param name="forceFresh">If true, always read from file (ignore cache) - recommended for strategy engine</param>
        public List<MarketData> LoadLatestBarsFromFile(string filePath, int compressionMinutes, int barCount, string dataSource, bool forceFresh)
        {
            try
            {
                // The same web-path test as above. A missing local file yields an empty list, not
                // an exception.
                if (!(filePath.StartsWith("Web", StringComparison.OrdinalIgnoreCase) && filePath.Contains(":")) && !System.IO.File.Exists(filePath))
                {
                    return new List<MarketData>();
                }

                // Use the existing MarketDataLoader for efficient reading
                var allData = MarketDataLoader.ReadMarketData(filePath, barCount, forceFresh);
                
                if (allData.Count == 0)
                {
                    return new List<MarketData>();
                }
                
                // If compression is 0, return raw data
                if (compressionMinutes == 0)
                {
                    return allData;
                }
                
                // For EOD data with -1 compression, no further compression needed
                if (dataSource == "EOD" && compressionMinutes == Compression.Daily)
                {
                    return allData;
                }
                
                // Check if data is already at the target compression level
                if (compressionMinutes == GetSourceCompressionMinutes(dataSource))
                {
                    return allData;
                }
                
                // Compress the data
                return CompressMarketData(allData, compressionMinutes);
            }
            catch (Exception)
            {
                // Any failure while reading or compressing gives an empty list.
                return new List<MarketData>();
            }
        }
        
        /// <summary>
        /// Compresses market data to the specified interval
        /// </summary>
        public List<MarketData> CompressMarketData(List<MarketData> data, int compressionInterval)
        {
            try
            {
                // Null or empty input is returned unchanged.
                if (data == null || data.Count == 0)
                    return data;
                
                var compressor = new DataCompressor();
                
                // Calculate date range from data
                var fromDate = data.Min(d => d.DateTime).Date;
                var toDate = data.Max(d => d.DateTime).Date;
                
                // Use default start/end times
                var startTime = ChartDisplayConfig.StartTime;
                var endTime = ChartDisplayConfig.LastTime;
                
                List<MarketData>? compressed;
                
                // Use appropriate compression method based on interval
                switch (compressionInterval)
                {
                    // Daily, weekly and monthly ignore the session times. Only the default branch
                    // uses the ChartDisplayConfig start and end times.
                    case Compression.Daily: // Daily
                        compressed = compressor.CompressToDaily(data, fromDate, toDate);
                        break;
                    case Compression.Weekly: // Weekly
                        compressed = compressor.CompressToWeekly(data, fromDate, toDate);
                        break;
                    case Compression.Monthly: // Monthly
                        compressed = compressor.CompressToMonthly(data, fromDate, toDate);
                        break;
                    default:
                        // Regular time-based compression
                        compressed = compressor.CompressData(
                            data, fromDate, toDate, startTime, endTime, compressionInterval);
                        break;
                }
                
                // A null compressor result falls back to the uncompressed input.
                return compressed ?? data;
            }
            catch (Exception)
            {
                return data; // Return uncompressed on error
            }
        }

        /// <summary>
        /// Gets the file path for a symbol based on compression and data source
        /// Uses DataSourceManager as single source of truth for symbol-to-file mapping
        /// </summary>
        private string GetFilePathForSymbol(string symbol, int compressionMinutes, string dataSource)
        {
            // Use singleton DataSourceManager for consistent symbol-to-file mapping
            // dataSource parameter contains the key like "SYMBOL1.D1H1M5..." or "1min", "5min", etc
            return DataSourceManager.GetFilePath(symbol, dataSource);
        }

        /// <summary>
        /// Gets the source compression minutes for a data source
        /// </summary>
        public int GetSourceCompressionMinutes(string dataSource)
        {
            // Handle combined edition names like "1min:Premium"
            string baseDataSource = dataSource;
            // Only the part before the first ':' is used, so "1min:Premium" maps to 1.
            if (dataSource.Contains(":"))
            {
                var parts = dataSource.Split(':');
                baseDataSource = parts[0];
            }
            
            // Lowercased before matching, so "EOD" and "eod" both map to -1. Names not listed
            // count as 1-minute.
            return baseDataSource.ToLower() switch
            {
                "1min" => 1,
                "5min" => 5,
                "web5m" => 5,
                "30min" => 30,
                "web30m" => 30,
                "eod" => Compression.Daily,
                "webeod" => Compression.Daily,
                _ => 1 // Default to 1 minute
            };
        }
    }
}
