using System;
using System.Timers;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.StrategyManagement.Models;
using BrivaNex;
using BrivaNex.Models;
using BrivaNex.Services;
using System.IO;

namespace BrivaNex.StrategyManagement.Services;

public class SymbolRegistrationInfo
{
    public string Symbol { get; set; }
    public int CompressionMinutes { get; set; }
    public string DataSource { get; set; }
    public int LookbackBars { get; set; }  // 파라미터로 등록된 LookbackBars 값

    public Guid SessionId { get; set; }
    public DateTime RegisteredAt { get; set; }
}

public class SymbolRegistrationStats
{
    public Guid? SessionId { get; set; }
    public int TotalSymbols { get; set; }
    public int TotalSessions { get; set; }
    public List<SymbolRegistrationInfo> RegisteredSymbols { get; set; } = new();
}



public class StrategyDataTimer
{
    private static StrategyDataTimer? _instance;
    private System.Timers.Timer? _refreshTimer;
    private bool _isRunning;
    private readonly object _lockObject = new object();
    
    private DateTime _lastDataCheckTime = DateTime.MinValue;
    
    // NOTE: All data loading happens on Timer thread
    // This design ensures:
    // 1. Consistent threading - all strategy execution on single thread (Timer thread)
    // 2. No duplicate executions - only one thread calls StrategyProcessor
    
    // Per-symbol session tracking: Dictionary<symbolKey, HashSet<SessionId>>
    // symbolKey = "{symbol}_{compressionMinutes}_{dataSource}"
    private readonly Dictionary<string, HashSet<Guid>> _symbolSessionReferences = new();
    
    // Per-symbol timer info: Dictionary<symbolKey, SymbolTimerInfo>
    private readonly Dictionary<string, SymbolTimerInfo> _symbolTimerInfo = new();
    
    public static StrategyDataTimer Instance => _instance ??= new StrategyDataTimer();
    
    // Event raised when data refresh is about to start
    public event EventHandler<DataRefreshEventArgs>? DataRefreshStarted;

    // Event raised when data refresh is completed
    public event EventHandler<DataRefreshEventArgs>? DataRefreshCompleted;

    // Event raised when timer status changes
    public event EventHandler<string>? TimerStatusChanged;

    private StrategyDataTimer()
    {
        // Don't start timer in constructor - wait for strategies to be registered
        // Timer will start when first strategy session is registered
    }
    
    /// <summary>
    /// 현재 시간이 조회시간 범위 내에 있는지 확인 (StartTime ~ LastTime, 24시간)
    /// </summary>
    private bool IsMarketActive(DateTime? checkTime = null)
    {
        try
        {
            var now = checkTime ?? DateTime.Now;
            
            // Both bounds are inclusive and compared as times of day only. A start later than the
            // last time never matches. Any exception, such as a null config string, reads as
            // inactive and so stops the timer on its next tick.
            var startTime = ParseTimeString(ChartDisplayConfig.StartTime);
            var lastTime = ParseTimeString(ChartDisplayConfig.LastTime);
            var currentTime = now.TimeOfDay;

            // StartTime ~ LastTime, 24시간 내에서 확인
            bool isActive = currentTime >= startTime && currentTime <= lastTime;

            return isActive;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Register a symbol for data refresh
    /// </summary>
    public void RegisterSymbol(string symbol, int compressionMinutes, string dataSource, Guid? sessionId = null)
    {
        lock (_lockObject)
        {
            // A null session id maps to Guid.Empty, so all registrations without a session share
            // one slot per key.
            var actualSessionId = sessionId ?? Guid.Empty;
            var key = GetSymbolKey(symbol, compressionMinutes, dataSource);

            // Create symbol entry if doesn't exist
            if (!_symbolSessionReferences.ContainsKey(key))
            {
                _symbolSessionReferences[key] = new HashSet<Guid>();
                _symbolTimerInfo[key] = new SymbolTimerInfo
                {
                    Symbol = symbol,
                    CompressionMinutes = compressionMinutes,
                    DataSource = dataSource,
                    FirstRegisteredAt = DateTime.Now
                };
            }

            // Increment session count for this symbol
            _symbolSessionReferences[key].Add(actualSessionId);
            // Updated on every call, including a repeat registration of the same session, which
            // the HashSet otherwise ignores.
            _symbolTimerInfo[key].LastRegisteredAt = DateTime.Now;
            
            // Check if this is the first symbol and timer should be started (Market Active check)
            var totalSymbols = GetTotalRegisteredSymbols();
            var isActive = IsMarketActive();
            
            // Only a registration that leaves exactly one key can start the timer, and only inside
            // the trading window. If that moment passes outside the window, later registrations of
            // other keys do not start it; StartDataRefreshCycle must be called.
            if (totalSymbols == 1 && !_isRunning && isActive)
            {
                StartDataRefreshCycle();
            }
        }
    }

    /// <summary>
    /// Unregister a symbol from data refresh
    /// </summary>
    public void UnregisterSymbol(string symbol, int compressionMinutes, string dataSource, Guid? sessionId = null)
    {
        lock (_lockObject)
        {
            var actualSessionId = sessionId ?? Guid.Empty;
            var key = GetSymbolKey(symbol, compressionMinutes, dataSource);

            // Unknown keys are ignored. Removing a session that is not in the set leaves the key
            // registered.
            if (!_symbolSessionReferences.ContainsKey(key))
            {
                return;
            }

            // Decrement session count
            _symbolSessionReferences[key].Remove(actualSessionId);

            // Remove the symbol entry if no more sessions
            if (_symbolSessionReferences[key].Count == 0)
            {
                // Both maps are removed together. Other methods index _symbolTimerInfo with keys
                // from _symbolSessionReferences and rely on both holding the same keys.
                _symbolSessionReferences.Remove(key);
                _symbolTimerInfo.Remove(key);
            }

            // Check if any symbol still has active sessions
            if (GetTotalRegisteredSymbols() == 0 && _isRunning)
            {
                StopDataRefreshCycle();
            }
        }
    }

    /// <summary>
    /// Unregister all symbols for a specific session
    /// </summary>
    public void UnregisterAllSymbolsForSession(Guid sessionId)
    {
        lock (_lockObject)
        {
            // Find all symbol-session pairs that match this session
            var symbolsToUnregister = new List<(string symbol, int compressionMinutes, string dataSource)>();
            
            // Matches are collected first because UnregisterSymbol removes keys while this loop
            // would still be enumerating. That call re-enters the lock on the same thread.
            foreach (var key in _symbolSessionReferences.Keys.ToList())
            {
                if (_symbolSessionReferences[key].Contains(sessionId))
                {
                    var info = _symbolTimerInfo[key];
                    symbolsToUnregister.Add((info.Symbol, info.CompressionMinutes, info.DataSource));
                }
            }

            // Unregister each symbol-session pair
            foreach (var (symbol, compressionMinutes, dataSource) in symbolsToUnregister)
            {
                UnregisterSymbol(symbol, compressionMinutes, dataSource, sessionId);
            }
        }
    }

    /// <summary>
    /// Get total number of registered symbol-session pairs
    /// </summary>
    private int GetTotalRegisteredSymbols()
    {
        // Counts distinct symbol keys, not symbol-session pairs. Callers already hold the lock.
        return _symbolSessionReferences.Count;
    }
    
    
    /// <summary>
    /// Start the data refresh cycle
    /// </summary>
    public void StartDataRefreshCycle()
    {
        lock (_lockObject)
        {
            if (_isRunning)
            {
                return;
            }

            // Seconds converted to milliseconds, so 5 seconds gives 5000. System.Timers.Timer
            // rejects an interval of zero or less. AutoReset repeats ticks on thread-pool threads.
            _refreshTimer = new System.Timers.Timer
            {
                Interval = BrivaNex.Core.PollingSettings.FastPollingIntervalSeconds * 1000,  // config variable
                AutoReset = true
            };

            _refreshTimer.Elapsed += OnTimerElapsed;
            _refreshTimer.Start();
            _isRunning = true;

            // Raised while the lock is held; a handler that waits on another thread needing this
            // lock will not return.
            TimerStatusChanged?.Invoke(this, $"Timer started with {BrivaNex.Core.PollingSettings.FastPollingIntervalSeconds}s polling");
        }
    }

    /// <summary>
    /// Stop the data refresh cycle
    /// </summary>
    public void StopDataRefreshCycle()
    {
        lock (_lockObject)
        {
            if (_refreshTimer != null)
            {
                _refreshTimer.Stop();
                // Unsubscribed before Dispose so a tick already queued cannot reach OnTimerElapsed
                // through this timer.
                _refreshTimer.Elapsed -= OnTimerElapsed;
                _refreshTimer.Dispose();
                _refreshTimer = null;
            }

            _isRunning = false;
            // Raised even when no timer was running.
            TimerStatusChanged?.Invoke(this, "Timer stopped");
        }
    }

    /// <summary>
    /// Manually trigger a data refresh - useful for testing
    /// </summary>
    public void TriggerManualRefresh()
    {
        // Goes through the same gates as a tick. Outside the window, or with nothing registered,
        // this stops the timer instead of loading.
        OnTimerElapsed(this, null);
    }

    /// <summary>
    /// Diagnostic method to check if timer should be running based on current time
    /// </summary>
    public void DiagnosticCheckTimerState()
    {
        lock (_lockObject)
        {
            var now = DateTime.Now;

            // Get configured interval
            int refreshIntervalMinutes = ChartDisplayConfig.DataRefreshIntervalSeconds / 60;

            // Calculate next refresh time
            int minutesSinceLastHourStart = now.Minute % refreshIntervalMinutes;
            int minutesUntilNextRefresh = minutesSinceLastHourStart == 0 ? 0 : refreshIntervalMinutes - minutesSinceLastHourStart;
            var nextRefreshTime = now.AddMinutes(minutesUntilNextRefresh).AddSeconds(-now.Second);
        }
    }
    
    /// <summary>
    /// Parse time string in HHmm format to TimeSpan
    /// </summary>
    private TimeSpan ParseTimeString(string timeString)
    {
        // "HHmm" only. "1530" gives 15:30, while "930" or any non-numeric text falls back to
        // 09:00.
        if (timeString.Length == 4 && int.TryParse(timeString, out int timeValue))
        {
            int hours = timeValue / 100;
            int minutes = timeValue % 100;
            return new TimeSpan(hours, minutes, 0);
        }

        // Default to 9:00 AM if invalid format
        return new TimeSpan(9, 0, 0);
    }

    /// <summary>
    /// Called when timer elapses
    /// </summary>
    private void OnTimerElapsed(object sender, ElapsedEventArgs e)
    {
        // Captured before taking the lock so the window check, the refresh-minute check and the
        // event times all use the same instant.
        var currentTime = DateTime.Now;
        
        try
        {
            lock (_lockObject)
            {
                // Check if any symbols are registered (do this first)
                var symbolCount = GetTotalRegisteredSymbols();
                if (symbolCount == 0)
                {
                    // Stopping from inside the Elapsed handler re-enters the lock on the same
                    // thread, which Monitor allows, and disposes the timer that raised this call.
                    StopDataRefreshCycle();
                    return;
                }

                // Stop timer when market becomes inactive (not at end of active period)
                if (!IsMarketActive(currentTime))
                {
                    StopDataRefreshCycle();
                    return; // Market is inactive, exit now!
                }
                
                // Check configurable interval
                int refreshIntervalMinutes = Math.Max(1, ChartDisplayConfig.DataRefreshIntervalSeconds / 60);
                // Whole minutes only, so 90 seconds counts as 1 and 300 as 5. A refresh fires only
                // on a minute that is a multiple of that value, during its first 30 seconds. With
                // 5 minutes, 10:15:12 refreshes while 10:15:40 and 10:16:05 do not. Every timer
                // tick that lands in that half-minute refreshes, so a polling interval under 30
                // seconds can load the same boundary more than once.
                bool isRefreshTime = currentTime.Minute % refreshIntervalMinutes == 0;
                bool isRightTrigger = currentTime.Second < 30; // Only trigger in first 30 seconds

                if (isRefreshTime && isRightTrigger)
                {
                    // Trigger refresh
                    DataRefreshStarted?.Invoke(this, new DataRefreshEventArgs
                    {
                        RefreshTime = currentTime,
                        SymbolCount = symbolCount
                    });
                    
                    // Completed is raised only when at least one key's latest bar moved to a later
                    // time; otherwise listeners see Started without Completed.
                    if (TryLoadSymbolsData())
                    {
                        DataRefreshCompleted?.Invoke(this, new DataRefreshEventArgs
                        {
                            RefreshTime = currentTime,
                            CompletedTime = DateTime.Now,
                            SymbolCount = symbolCount
                        });
                    }
                    
                }
            }
        }
        catch (Exception)
        {
            // Handle error silently
        }
    }
    
    /// <summary>
    /// Try to load data for registered symbols
    /// </summary>
    private bool TryLoadSymbolsData()
    {
        // Track if any symbols had new data
        bool anyDataUpdated = false;

        // Store the last bar time for each symbol before loading
        var lastBarTimes = new Dictionary<string, DateTime?>();
        // Times are taken before loading so each key can be compared with its own previous bar.
        // This runs under the lock from OnTimerElapsed, so the key set cannot change between the
        // two passes.
        foreach (var key in _symbolTimerInfo.Keys.ToList())
        {
            var info = _symbolTimerInfo[key];
            var lastBar = SymbolDataManager.Instance.GetCurrentBar(info.Symbol, info.CompressionMinutes);
            lastBarTimes[key] = lastBar?.DateTime;
        }

        // Bulk load data for all symbols
        BulkLoadAllActiveSymbols();

        // Check which symbols have new data by comparing DateTime
        foreach (var key in _symbolTimerInfo.Keys.ToList())
        {
            var info = _symbolTimerInfo[key];
            var currentBar = SymbolDataManager.Instance.GetCurrentBar(info.Symbol, info.CompressionMinutes);
            var currentTime = currentBar?.DateTime;

            // Check if data was updated (new bar loaded or updated)
            if (lastBarTimes.ContainsKey(key))
            {
                var lastBarTime = lastBarTimes[key];
                // Only a strictly later timestamp counts as new. An in-progress bar rewritten
                // under the same time is not reported, while a key that had no bar before and has
                // one now is.
                if (currentTime.HasValue && (!lastBarTime.HasValue || currentTime > lastBarTime))
                {
                    anyDataUpdated = true;
                }
            }
        }

        return anyDataUpdated;
    }
    
    /// <summary>
    /// Bulk load data for all active symbols efficiently
    /// </summary>
    private void BulkLoadAllActiveSymbols()
    {
        // Convert all registered symbols to SymbolLoadInfo
        var symbolsToLoad = new List<SymbolLoadInfo>();
        
        // Copied to a list first. Each symbol is loaded in its own try block so one failing symbol
        // does not skip the rest.
        foreach (var key in _symbolTimerInfo.Keys.ToList())
        {
            var info = _symbolTimerInfo[key];
            symbolsToLoad.Add(new SymbolLoadInfo
            {
                Symbol = info.Symbol,
                CompressionMinutes = info.CompressionMinutes,
                DataSource = info.DataSource
            });
        }

        // Load each symbol directly on current thread (Timer thread)
        foreach (var symbolInfo in symbolsToLoad)
        {
            try
            {
                LoadSymbolData(symbolInfo);
            }
            catch (Exception ex)
            {
                // Handle error silently
            }
        }
    }

    /// <summary>
    /// Load market data for a single symbol from cache, falling back to the data file
    /// </summary>
    private void LoadSymbolData(SymbolLoadInfo symbolInfo)
    {
        try
        {
            // 1. Get lookback from registered strategy parameters (NOT chart display LookbackBars)
            var allStrategies = RuntimeStrategyRegistry.Instance.GetStrategiesForSymbolAndTimeframe(symbolInfo.Symbol, symbolInfo.CompressionMinutes);

            if (!allStrategies.Any())
            {
                return;  // No strategies registered
            }

            // Get lookback from first strategy
            var firstStrategy = allStrategies.First();
            // Lookback comes from the first strategy for this symbol and timeframe. It stays at
            // 500 when the parameter is missing or does not parse as an integer.
            int lookbackCount = 500;
            if (firstStrategy.Parameters.TryGetValue("LookbackBars", out var lookbackObj))
            {
                if (int.TryParse(lookbackObj?.ToString(), out int parsedLookback))
                {
                    lookbackCount = parsedLookback;
                }
            }
            
            // 2. Check if historical data file exists (for fallback only)
            var filePath = DataSourceManager.GetFilePath(symbolInfo.Symbol, symbolInfo.DataSource);

            // A path that starts with "Web" in any case and contains a colon is treated as a
            // remote ticker and is not checked on disk.
            bool isWebTicker = filePath.StartsWith("Web", StringComparison.OrdinalIgnoreCase) && filePath.Contains(":");
            if (!isWebTicker && !File.Exists(filePath))
            {
                return;  // 파일이 없으면 스킵
            }
            
            // 3. Get cached data to check for new bars
            var lastBar = SymbolDataManager.Instance.GetCurrentBar(
                symbolInfo.Symbol,
                symbolInfo.CompressionMinutes);
            
            // 4. Load data - always include in-progress bar during refresh
            // Step 1: Calculate how many source bars needed for the requested compression
            int sourceBarCount = StrategyDataBridge.Instance.CalculateSourceBarsNeeded(
                lookbackCount,
                symbolInfo.DataSource,
                symbolInfo.CompressionMinutes);
            
            // Step 2: Check what data is in SymbolDataManager
            // User requested: compression × lookbackBars
            // We need SOURCE bars to calculate the requested compression correctly
            int sourceCompressionMinutes = StrategyDataBridge.Instance.GetSourceCompressionMinutes(symbolInfo.DataSource);
            
            List<MarketData>? sourceBarsToProcess = null;
            
            // When the requested timeframe differs from the source, bars are built from cached
            // source bars. The file is read only while that cache is empty, so later source bars
            // must reach SymbolDataManager by some other path.
            if (symbolInfo.CompressionMinutes != sourceCompressionMinutes)
            {
                // COMPRESSION CASE
                // Get source data from SymbolDataManager
                var cachedSourceBars = SymbolDataManager.Instance.GetHistoricalData(
                    symbolInfo.Symbol,
                    sourceCompressionMinutes,
                    sourceBarCount);
                
                if (cachedSourceBars == null || cachedSourceBars.Count == 0)
                {
                    // Cache is empty, load from file if exists
                    var loadedSourceBars = StrategyDataBridge.Instance.LoadLatestBarsFromFile(
                        filePath,
                       sourceCompressionMinutes,
                        sourceBarCount,
                        symbolInfo.DataSource,
                        true);
                    
                      if (loadedSourceBars != null && loadedSourceBars.Count > 0)
                        {
                            SymbolDataManager.Instance.AddMarketDataBulk(
                          symbolInfo.Symbol,
                         sourceCompressionMinutes,
                       loadedSourceBars);
                     cachedSourceBars = loadedSourceBars;
                        }
                    }
                    
                    if (cachedSourceBars != null && cachedSourceBars.Count > 0)
                    {
                    // Calculate requested compression from source bars
                    sourceBarsToProcess = StrategyDataBridge.Instance.CompressMarketData(
                        cachedSourceBars,
                        symbolInfo.CompressionMinutes);
                }
            }
            else
            {
                // NO COMPRESSION - use source data directly
                var loadedBars = StrategyDataBridge.Instance.LoadLatestBarsFromFile(
                    filePath,
                    symbolInfo.CompressionMinutes,
                    sourceBarCount,
                symbolInfo.DataSource,
                    true);
                
                if (loadedBars != null && loadedBars.Count > 0)
                {
                    sourceBarsToProcess = loadedBars;
                }
            }
            
            if (sourceBarsToProcess != null && sourceBarsToProcess.Count > 0)
            {
                // Step 3: Take the latest loaded bar
                var latestBarFromLoad = sourceBarsToProcess[sourceBarsToProcess.Count - 1];
                
                var cachedLatest = lastBar;
                
                // On the first load for a key, the bar is only cached and no strategy runs.
                if (cachedLatest == null)
                {
                    // No cache - use LAST bar (most recent)
                    SymbolDataManager.Instance.AddMarketData(symbolInfo.Symbol, symbolInfo.CompressionMinutes, latestBarFromLoad);
                }
                else if (latestBarFromLoad.DateTime >= cachedLatest.DateTime)
                {
                    // New bar available or updated
                    
                    // Check if compressed bar is complete to determine if strategy should process
                    bool isBarComplete = false;
                    
                    // Get timeframe from first strategy
                    string startTime;
                    // Session bounds also come from the first strategy, defaulting to 0900 and
                    // 1530 when absent or null.
                    if (!firstStrategy.Parameters.TryGetValue("StartTime", out var startTimeObj)) 
                        startTime = "0900";
                    else 
                    {
                        startTime = startTimeObj?.ToString() ?? "0900";
                    }
                    
                    string endTime;
                    if (!firstStrategy.Parameters.TryGetValue("EndTime", out var endTimeObj)) 
                        endTime = "1530";
                    else 
                    {
                        endTime = endTimeObj?.ToString() ?? "1530";
                    }
                        
                    // Use CompletionTracker to check if current bar's window is closed
                    isBarComplete = CompressionCompletionTracker.Instance.IsCompressedBarComplete(
                        symbolInfo.Symbol,
                        1,  // 1-minute source
                        symbolInfo.CompressionMinutes,  // Target compression
                        latestBarFromLoad.DateTime,  // Bar's actual timestamp
                        startTime,
                        endTime);
                    
                    // Update cache with new data
                    SymbolDataManager.Instance.AddMarketData(symbolInfo.Symbol, symbolInfo.CompressionMinutes, latestBarFromLoad);
                    
                    // Incomplete bars only refresh the cache; strategies see a bar once its
                    // compression window is closed.
                    if (isBarComplete)
                    {
                        // Process strategies to generate signals (DIRECT, not via event)
                        foreach (var strategy in allStrategies)
                        {
                            // Load historical data for strategy processing
                            var historicalBars = SymbolDataManager.Instance.GetHistoricalData(
                                symbolInfo.Symbol, 
                                symbolInfo.CompressionMinutes, 
                                lookbackCount);
                            
                            if (historicalBars != null && historicalBars.Count > 0)
                            {
                                // Extract SessionId from strategy parameters
                                Guid? sessionId = null;
                                // Only a boxed Guid is accepted; a session id stored as a string
                                // leaves sessionId null.
                                if (strategy.Parameters.TryGetValue("SessionId", out var sidObj) && sidObj is Guid g)
                                {
                                    sessionId = g;
                                }
                                
                                // Process strategy to generate signals
                                var signalResults = StrategyProcessor.Instance.ProcessBar(
                                    strategy.Id, 
                                    historicalBars, 
                                    latestBarFromLoad,
                                    sessionId);
                                
                                // Raise an event for each generated signal
                                if (signalResults != null && signalResults.Count > 0)
                                {
                                    // One SignalGenerated event per signal, all raised on the
                                    // timer thread while the lock is held.
                                    foreach (var signal in signalResults)
                                    {
                                        var signalArgs = new StrategySignalEventArgs
                                        {
                                            StrategyId = strategy.Id,
                                            Symbol = symbolInfo.Symbol,
                                            Signal = signal,
                                            SessionId = sessionId
                                        };
                                        StrategyProcessor.Instance.RaiseSignalGenerated(signalArgs);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Handle error silently
        }
    }
    
    /// <summary>
    /// Get symbol key for hash map lookup
    /// </summary>
    private string GetSymbolKey(string symbol, int compressionMinutes, string dataSource)
    {
        // For "ABC", 5 and "Daily" this gives "ABC_5_Daily". Keys stay distinct only while symbol
        // and data source contain no underscore.
        return $"{symbol}_{compressionMinutes}_{dataSource}";
    }
    
    /// <summary>
    /// Get current timer status
    /// </summary>
    public TimerStatus GetStatus(Guid? sessionId = null)
    {
        lock (_lockObject)
        {
            var now = DateTime.Now;
            // Get configured interval (convert seconds to minutes)
            int refreshIntervalMinutes = ChartDisplayConfig.DataRefreshIntervalSeconds / 60;

            // Calculate next refresh time based on interval boundaries
            int minutesSinceLastHourStart = now.Minute % refreshIntervalMinutes;
            // Rounds up to the next interval boundary with seconds cleared. At 10:13:42 with 5
            // minutes this gives 10:15:00; at 10:15:42 it gives 10:15:00, already past.
            // Milliseconds are kept.
            int minutesUntilNextRefresh = minutesSinceLastHourStart == 0 ? 0 : refreshIntervalMinutes - minutesSinceLastHourStart;
            var nextRefreshTime = now.AddMinutes(minutesUntilNextRefresh).AddSeconds(-now.Second);
            
            var status = new TimerStatus
            {
                IsRunning = _isRunning,
                RegisteredSymbolCount = GetTotalRegisteredSymbols(),
                NextRefreshTime = nextRefreshTime,
                IsMarketActive = IsMarketActive(),
                RefreshIntervalSeconds = ChartDisplayConfig.DataRefreshIntervalSeconds,
                DelaySeconds = 0,
                SessionId = sessionId
            };
            
            // Add symbol keys managed by this session
            if (sessionId.HasValue)
            {
                foreach (var symbolKey in _symbolSessionReferences.Keys)
                {
                    if (_symbolSessionReferences[symbolKey].Contains(sessionId.Value))
                    {
                        status.RegisteredSymbols.Add(symbolKey);
                    }
                }
                // With a session given, the count is replaced by that session's keys only.
                status.RegisteredSymbolCount = status.RegisteredSymbols.Count;
            }
            else
            {
                status.RegisteredSymbols = _symbolTimerInfo.Keys.ToList();
            }
            
            return status;
        }
    }

    /// <summary>
    /// Get reference count statistics for all symbols
    /// </summary>
    public Dictionary<string, TimerReferenceInfo> GetReferenceStats()
    {
        lock (_lockObject)
        {
            var stats = new Dictionary<string, TimerReferenceInfo>();

            foreach (var key in _symbolSessionReferences.Keys)
            {
                var sessionIds = _symbolSessionReferences[key];
                var info = _symbolTimerInfo[key];
                
                stats[key] = new TimerReferenceInfo
                {
                    SymbolKey = key,
                    Symbol = info.Symbol,
                    CompressionMinutes = info.CompressionMinutes,
                    DataSource = info.DataSource,
                    SessionCount = sessionIds.Count,
                    SessionIds = sessionIds.ToList(),
                    FirstRegisteredAt = info.FirstRegisteredAt,
                    LastRegisteredAt = info.LastRegisteredAt
                };
            }

            return stats;
        }
    }
}

// ============ Additional Classes ============

public class SymbolTimerInfo
{
    public string Symbol { get; set; }
    public int CompressionMinutes { get; set; }
    public string DataSource { get; set; }
    public DateTime FirstRegisteredAt { get; set; }
    public DateTime LastRegisteredAt { get; set; }
}

public class SymbolLoadInfo
{
    public string Symbol { get; set; }
    public int CompressionMinutes { get; set; }
    public string DataSource { get; set; }
}

public class DataRefreshEventArgs : EventArgs
{
    public DateTime RefreshTime { get; set; }
    public DateTime? CompletedTime { get; set; }
    public int SymbolCount { get; set; }
    public List<string> RefreshedSymbols { get; set; } = new();
}

public class TimerStatus
{
    public bool IsRunning { get; set; }
    public int RegisteredSymbolCount { get; set; }
    public DateTime NextRefreshTime { get; set; }
    public bool IsMarketActive { get; set; }
    public int RefreshIntervalSeconds { get; set; }
    public int DelaySeconds { get; set; }
    public List<string> RegisteredSymbols { get; set; } = new();
    public Guid? SessionId { get; set; } // Session tracking
}

public class TimerReferenceInfo
{
    public string SymbolKey { get; set; }
    public string Symbol { get; set; }
    public int CompressionMinutes { get; set; }
    public string DataSource { get; set; }
    public int SessionCount { get; set; }
    public List<Guid> SessionIds { get; set; } = new();
    public DateTime FirstRegisteredAt { get; set; }
    public DateTime LastRegisteredAt { get; set; }
}


// ============ Event Classes ============

public class StrategyUpdateEventArgs : EventArgs
{
    public Guid StrategyId { get; set; }
    public string Symbol { get; set; }
    public int CompressionMinutes { get; set; }
    public MarketData NewBar { get; set; }
    public List<MarketData> HistoricalBars { get; set; }
    public Guid? SessionId { get; set; } // Session tracking for this strategy instance
}

public class StrategySignalEventArgs : EventArgs
{
    public Guid StrategyId { get; set; }
    public string Symbol { get; set; }
    public SignalResult Signal { get; set; }
    public Guid? SessionId { get; set; } // Session tracking for this strategy instance
}

public class SymbolFeedEventArgs : EventArgs
{
    public string Symbol { get; set; }
    public int CompressionMinutes { get; set; }
}

public class DataConnectionEventArgs : EventArgs
{
    public bool IsConnected { get; set; }
    public string Message { get; set; }
    public Exception Error { get; set; }
}

// ============ Extension Methods ============

public static class StrategyExtensions
{
    public static void SetSymbolInfo(this Strategy strategy, string symbol, int compressionMinutes, string dataSource =
"default")
    {
        // Overwrites existing entries; compression is stored as a boxed int.
        strategy.Parameters["Symbol"] = symbol;
        strategy.Parameters["CompressionMinutes"] = compressionMinutes;
        strategy.Parameters["DataSource"] = dataSource;
    }
    
    public static int GetCompressionMinutes(this Strategy strategy)
    {
        return strategy.GetCompressionMinutes();
    }
    
    public static string GetDataSource(this Strategy strategy)
    {
        return strategy.GetDataSource();
    }
}
