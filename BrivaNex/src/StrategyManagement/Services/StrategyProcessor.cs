/*
 * Turns incoming market bars into trading signals for strategies registered in
 * RuntimeStrategyRegistry. InitializeStrategy builds a StrategyBase instance from a registry
 * entry's StrategyKey and parameters and stores it by strategy ID, together with the strategy's
 * session. ProcessBar runs that instance on history plus the current bar and converts its
 * SignalPacket, or its entry conditions, into SignalResult items. It also tracks one open position
 * per strategy and appends the signals to the registry. ProcessStrategyUpdate and
 * TriggerStrategyProcessing are two routes into ProcessBar; the first waits for a completed
 * compressed bar and raises SignalGenerated for each signal. All dictionaries share one lock
 * object, which methods take again while already holding it, as C# lock allows on the same thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.StrategyManagement.Models;
using BrivaNex.Models;
using BrivaNex.Backtest;

namespace BrivaNex.StrategyManagement.Services
{
    public class StrategyProcessor
    {
        /// <summary>
        /// Created lazily on the first read of Instance; the constructor is private, so this
        /// accessor is the only way to get an instance.
        /// </summary>
        private static StrategyProcessor? _instance;
        public static StrategyProcessor Instance => _instance ?? (_instance = new StrategyProcessor());

        /// <summary>
        /// Raised once per signal by ProcessStrategyUpdate and by RaiseSignalGenerated; handlers
        /// invoked from ProcessStrategyUpdate run while the lock is held.
        /// </summary>
        public event EventHandler<StrategySignalEventArgs> SignalGenerated;

        /// <summary>
        /// Keyed by strategy ID. An ID is present here only after InitializeStrategy succeeded, and
        /// ProcessBar returns an empty list for any ID missing from it.
        /// </summary>
        private readonly Dictionary<Guid, StrategyBase?> _runtimeStrategies;
        /// <summary>
        /// Latest bar time handled by ProcessStrategyUpdate for each strategy. It is set to
        /// DateTime.MinValue on initialization, so the first completed bar always passes the
        /// later-than check.
        /// </summary>
        private readonly Dictionary<Guid, DateTime> _lastProcessedTime;
        /// <summary>
        /// Maps a strategy ID to its session, with Guid.Empty meaning no session; the
        /// session-filtered queries and removals below read it.
        /// </summary>
        private readonly Dictionary<Guid, Guid> _strategyToSession;
        /// <summary>
        /// Guards all five dictionaries.
        /// </summary>
        private readonly object _lockObject = new object();
        // Track the last processed bar time for each strategy to avoid duplicate signals
        private readonly Dictionary<Guid, DateTime> _lastProcessedBarTime;
        
        // Track current position for each strategy
        private readonly Dictionary<Guid, Trade> _strategyPositions;

        private StrategyProcessor()
        {
            _runtimeStrategies = new Dictionary<Guid, StrategyBase?>();
            _lastProcessedTime = new Dictionary<Guid, DateTime>();
            _strategyToSession = new Dictionary<Guid, Guid>();
            _lastProcessedBarTime = new Dictionary<Guid, DateTime>();
            _strategyPositions = new Dictionary<Guid, Trade>();
        }

        /// <summary>
        /// Initialize a strategy instance from RuntimeStrategyRegistry
        /// </summary>
        public void InitializeStrategy(Guid strategyId, Guid? sessionId = null)
        {
            lock (_lockObject)
            {
                // Returns without registering anything when the registry has no entry, the entry
                // lacks a string StrategyKey, no definition matches, or the factory yields null;
                // in those cases any earlier entries for this ID stay as they were.
                var strategy = RuntimeStrategyRegistry.Instance.GetStrategy(strategyId, sessionId);
                if (strategy == null) return;

                // Guid.Empty stands for no session, so the session map never holds null.
                var sid = sessionId ?? Guid.Empty;

                // Extract strategy key and parameters
                if (!strategy.Parameters.TryGetValue("StrategyKey", out var strategyKeyObj) || strategyKeyObj is not string strategyKey)
                    return;

                // Find strategy definition
                var strategyDef = StrategyRegistry.AllStrategies.FirstOrDefault(s => s.StrategyKey == strategyKey);
                if (strategyDef == null) return;

                // Build parameters dictionary (exclude internal tracking params)
                var parameters = new Dictionary<string, object>();
                foreach (var kvp in strategy.Parameters)
                {
                    // The six listed keys are left out and every other parameter reaches the
                    // factory unchanged; for example, an entry holding StrategyKey, Symbol and
                    // Period passes only Period.
                    if (kvp.Key != "StrategyKey" && kvp.Key != "StrategyType" && 
                        kvp.Key != "Symbol" && kvp.Key != "CompressionMinutes" && 
                        kvp.Key != "DataSource" && kvp.Key != "SessionId")
                    {
                        parameters[kvp.Key] = kvp.Value;
                    }
                }

                // Create strategy instance
                var strategyInstance = StrategyFactory.CreateStrategy(strategyDef, parameters);

                if (strategyInstance != null)
                {
                    // Apply filters from managed strategy
                    if (strategy.LongFilters != null && strategy.ShortFilters != null)
                    {
                        // Filters are copied only when both lists are present; if either is null,
                        // the instance keeps whatever filters the factory gave it.
                        strategyInstance.LongFilters = strategy.LongFilters;
                        strategyInstance.ShortFilters = strategy.ShortFilters;
                    }

                    // Re-initializing an ID overwrites all three entries, which also resets its
                    // update-time gate to MinValue.
                    _runtimeStrategies[strategyId] = strategyInstance;
                    _lastProcessedTime[strategyId] = DateTime.MinValue;
                    _strategyToSession[strategyId] = sid;
                }
            }
        }

        /// <summary>
        /// Hands the update to the thread pool so the caller does not wait on the lock or on
        /// strategy evaluation; exceptions are caught inside ProcessStrategyUpdate.
        /// </summary>
        private void OnStrategyUpdateRequired(object? sender, StrategyUpdateEventArgs e)
        {
            // Process in the background
            System.Threading.Tasks.Task.Run(() => ProcessStrategyUpdate(e));
        }

        private void ProcessStrategyUpdate(StrategyUpdateEventArgs e)
        {
            try
            {
                lock (_lockObject)
                {
                    if (!_runtimeStrategies.ContainsKey(e.StrategyId)) return;

                    var sessionId = _strategyToSession.GetValueOrDefault(e.StrategyId, Guid.Empty);
                    // Guid.Empty is turned back into null, so strategies without a session are
                    // looked up without one.
                    var strategy = RuntimeStrategyRegistry.Instance.GetStrategy(e.StrategyId, sessionId != Guid.Empty ? sessionId : null);
                    if (strategy == null) return;

                    // A missing key and a null value both fall back to the default, and a present
                    // value is used through ToString; an EndTime stored as the integer 1500
                    // becomes "1500". Both strings go to the completion tracker below.
                    var startTimeStr = strategy.Parameters.TryGetValue("StartTime", out var st) ? st?.ToString() ?? "0900" : "0900";
                    var endTimeStr = strategy.Parameters.TryGetValue("EndTime", out var et) ? et?.ToString() ?? "1530" : "1530";
                    
                    var isBarComplete = CompressionCompletionTracker.Instance
                        .IsCompressedBarComplete(e.Symbol, 1, e.CompressionMinutes, e.NewBar.DateTime, startTimeStr, endTimeStr);

                    // Skip if bar is not complete yet
                    if (!isBarComplete) return;

                    // Check if we've already processed this bar
                    if (_lastProcessedTime.TryGetValue(e.StrategyId, out DateTime lastProcessed) && e.NewBar.DateTime <= lastProcessed)
                        return;

                    // Process the strategy
                    var signals = ProcessBar(e.StrategyId, e.HistoricalBars, e.NewBar, sessionId);
                    // The gate time is recorded after ProcessBar returns, even when it produced no
                    // signals. With 10:15 recorded, a second 10:15 bar and a 10:10 bar both return
                    // at the check above.
                    _lastProcessedTime[e.StrategyId] = e.NewBar.DateTime;

                    // Raise signal events for each signal
                    foreach (var signal in signals)
                    {
                        // SessionId is null rather than Guid.Empty for strategies without a
                        // session, matching GetStrategySessionId.
                        var signalArgs = new StrategySignalEventArgs
                        {
                            StrategyId = e.StrategyId,
                            Symbol = e.Symbol,
                            Signal = signal,
                            SessionId = sessionId != Guid.Empty ? sessionId : null
                        };
                        // Events are raised in signal order while the lock is still held. A
                        // handler calling back into this class on the same thread re-enters it,
                        // while other threads wait until the handlers finish.
                        SignalGenerated?.Invoke(this, signalArgs);
                    }
                }
            }
            catch (Exception)
            {
                // Error processing strategy update
            }
        }

        /// <summary>
        /// Process a single bar for a strategy and generate signals via StrategyBase.GenerateSignals,
        /// falling back to the entry conditions when the packet carries no signal
        /// </summary>
        public List<SignalResult> ProcessBar(Guid strategyId, List<MarketData> history, MarketData currentBar, Guid? sessionId = null)
        {
            StrategyBase? strategyInstance;
            // The instance is read under the lock, but the registry lookup below runs before the
            // lock is taken again.
            lock (_lockObject)
            {
                if (!_runtimeStrategies.TryGetValue(strategyId, out strategyInstance))
                    return new List<SignalResult>();
            }

            var signals = new List<SignalResult>();

            var strategy = RuntimeStrategyRegistry.Instance.GetStrategy(strategyId, sessionId);
            // An inactive registry entry yields no signals and does not mark the bar, so the same
            // bar is evaluated again if the strategy becomes active.
            if (strategy == null || !strategy.IsActive) return signals;

            // Check if we've already processed this specific bar
            lock (_lockObject)
            {
                // Only an exact repeat of the last marked bar time is skipped; an earlier bar time
                // is evaluated again, unlike the later-than test in ProcessStrategyUpdate.
                if (_lastProcessedBarTime.TryGetValue(strategyId, out DateTime lastBarTime) &&
                    lastBarTime == currentBar.DateTime)
                {
                    // Already processed this bar - skip without regenerating signals
                    return signals;
                }

            // The lock is held from the check above until the bar is marked.
            try
            {
                // With fewer than two history bars the method returns before the bar is marked, so
                // the same bar is tried again once more history exists.
                if (history == null || history.Count < 2)
                    return signals;

                // Ensure strategy is initialized with complete history before testing conditions
                try
                {
                    // Initialize runs on every call with the full history passed in, before any
                    // signals are generated.
                    strategyInstance.Initialize(history);
                }
                catch
                {
                    // Don't fail here - strategy might already be initialized from previous session
                }

                // Get current position for this strategy
                Trade? currentPosition = null;
                lock (_lockObject)
                {
                    // The stored position is passed to GenerateSignals; it is null when no entry
                    // has been tracked or after an exit cleared it.
                    _strategyPositions.TryGetValue(strategyId, out currentPosition);
                }

                // Call the strategy's GenerateSignals method with the current position
                SignalPacket? packet = null;
                try
                {
                    packet = strategyInstance.GenerateSignals(history, currentBar, currentPosition);
                }
                catch
                {
                    // A throwing GenerateSignals is treated like an empty packet, which sends
                    // control to the entry-condition fallback.
                    packet = null;
                }

                // Primary path: signal packet from strategy
                if (packet != null && (packet.LongEntry || packet.ShortEntry || packet.LongExit || packet.ShortExit))
                {
                    // Convert SignalPacket to SignalResult
                    // Exits are handled before entries, and every case writes or removes the
                    // single slot for this strategy. A packet with both entries leaves a short
                    // position; an exit plus an entry in the same packet leaves the new position.
                    if (packet.LongExit)
                    {
                        // Long exits become Sell signals at the bar close. A null or empty reason
                        // is replaced by the symbol and the close with two decimals, so a close of
                        // 101.5 ends the text with "at 101.50".
                        string exitReason = string.IsNullOrEmpty(packet.LongExitReason) ?
                            $"Exit Long: {strategy.GetSymbol()} at {currentBar.Close:F2}" :
                            $"Exit Long: {packet.LongExitReason}";
                        signals.Add(new SignalResult(
                            currentBar.DateTime,
                            (decimal)currentBar.Close,
                            SignalType.Sell,
                            exitReason
                        ));
                        
                        // Clear position on exit
                        lock (_lockObject)
                        {
                            _strategyPositions.Remove(strategyId);
                        }
                    }
                    if (packet.ShortExit)
                    {
                        // Short exits are the mirror case: a Buy signal with the same reason
                        // fallback.
                        string exitReason = string.IsNullOrEmpty(packet.ShortExitReason) ?
                            $"Exit Short: {strategy.GetSymbol()} at {currentBar.Close:F2}" :
                            $"Exit Short: {packet.ShortExitReason}";
                        signals.Add(new SignalResult(
                            currentBar.DateTime,
                            (decimal)currentBar.Close,
                            SignalType.Buy,
                            exitReason
                        ));
                        
                        // Clear position on exit
                        lock (_lockObject)
                        {
                            _strategyPositions.Remove(strategyId);
                        }
                    }
                    if (packet.LongEntry)
                    {
                        // Unlike exit reasons, entry reasons fall back only when null; an empty
                        // string is kept as is.
                        signals.Add(new SignalResult(
                            currentBar.DateTime,
                            (decimal)currentBar.Close,
                            SignalType.Buy,
                            packet.LongEntryReason ?? $"Long Entry: {strategy.GetSymbol()} at {currentBar.Close:F2}"
                        ));
                        
                        // Track position
                        lock (_lockObject)
                        {
                            // The tracked position is a fixed quantity of 1 entered at the bar
                            // close, and it replaces whatever the slot held.
                            _strategyPositions[strategyId] = new Trade
                            {
                                PositionType = PositionType.Long,
                                EntryPrice = currentBar.Close,
                                EntryTime = currentBar.DateTime,
                                Quantity = 1
                            };
                        }
                    }
                    if (packet.ShortEntry)
                    {
                        signals.Add(new SignalResult(
                            currentBar.DateTime,
                            (decimal)currentBar.Close,
                            SignalType.Sell,
                            packet.ShortEntryReason ?? $"Short Entry: {strategy.GetSymbol()} at {currentBar.Close:F2}"
                        ));
                        
                        // Track position
                        lock (_lockObject)
                        {
                            // Same fixed quantity of 1 at the close, marked PositionType.Short.
                            _strategyPositions[strategyId] = new Trade
                            {
                                PositionType = PositionType.Short,
                                EntryPrice = currentBar.Close,
                                EntryTime = currentBar.DateTime,
                                Quantity = 1
                            };
                        }
                    }
                }
                // Fallback path: condition-based approach, reached when the packet is null or carries no signal
                else
                {
                    // Use the strategy's entry conditions only if no packet signal
                    bool longEntry = strategyInstance.EnterLong(history, currentBar);
                    // Both conditions are evaluated even when the first is true, so one bar can
                    // yield a Buy and a Sell. This path adds no exit signals and leaves the
                    // tracked position unchanged.
                    bool shortEntry = strategyInstance.EnterShort(history, currentBar);
                    
                    if (longEntry)
                    {
                        signals.Add(new SignalResult(
                            currentBar.DateTime,
                            (decimal)currentBar.Close,
                            SignalType.Buy,
                            $"Long Entry: {strategy.GetSymbol()} at {currentBar.Close:F2}"
                        ));
                    }

                    if (shortEntry)
                    {
                        signals.Add(new SignalResult(
                            currentBar.DateTime,
                            (decimal)currentBar.Close,
                            SignalType.Sell,
                            $"Short Entry: {strategy.GetSymbol()} at {currentBar.Close:F2}"
                        ));
                    }
                }

                // Save signals if any were generated
                if (signals.Count > 0)
                {
                    // The registry's existing signals are copied into a new list and the new ones
                    // appended; the combined list then replaces the stored results.
                    var currentSignals = new List<SignalResult>(strategy.Signals);
                    
                    currentSignals.AddRange(signals);
                    
                    // Keep only the last 1000 signals to prevent memory growth
                    if (currentSignals.Count > 1000)
                    {
                        // Sorting by timestamp keeps the newest 1000 and restores ascending order;
                        // 995 stored plus 8 new gives 1003, and the 3 oldest are dropped.
                        currentSignals = currentSignals.OrderByDescending(s => s.TimeStamp).Take(1000).OrderBy(s => s.TimeStamp).ToList();
                    }
                    
                    RuntimeStrategyRegistry.Instance.UpdateStrategyResults(strategyId, currentSignals);
                }

                // Record that we've processed this bar
                lock (_lockObject)
                {
                    // The bar is marked only when the whole evaluation finishes. An exception
                    // lands in the catch below and leaves the bar unmarked, so it can be evaluated
                    // again.
                    _lastProcessedBarTime[strategyId] = currentBar.DateTime;
                }
            }
            catch (Exception)
            {
                // Error processing strategy
            }
            }

            // Returns the signals built so far, which can be a partial list when an exception
            // interrupted processing.
            return signals;
        }

        /// <summary>
        /// Manually raise a signal generated event from external sources (live data)
        /// </summary>
        public void RaiseSignalGenerated(StrategySignalEventArgs args)
        {
            // Invoked on the caller's thread without taking the lock.
            SignalGenerated?.Invoke(this, args);
        }

        /// <summary>
        /// Trigger strategy processing after compressed bar is built from live data
        /// </summary>
        public void TriggerStrategyProcessing(string symbol, int compressionMinutes, Guid? sessionId = null)
        {
            // Get current and historical data
            var currentBar = SymbolDataManager.Instance.GetCurrentBar(symbol, compressionMinutes);
            // The same bar and history are shared by every eligible strategy below.
            var historicalData = SymbolDataManager.Instance.GetHistoricalData(symbol, compressionMinutes, 200);

            // A missing current bar or empty history ends the call before any strategy runs.
            if (currentBar == null || historicalData == null || historicalData.Count == 0)
                return;

            // Find all active strategies for this symbol and timeframe
            var eligibleStrategies = RuntimeStrategyRegistry.Instance
                .GetStrategiesForSymbolAndTimeframe(symbol, compressionMinutes, sessionId)
                .Where(s => s.IsActive)
                .ToList();

            // Process each eligible strategy
            foreach (var strategy in eligibleStrategies)
            {
                // The returned lists are discarded here. Signals from this route are saved to the
                // registry inside ProcessBar but raise no SignalGenerated event, and strategies
                // not initialized in this class get an empty list.
                ProcessBar(strategy.Id, historicalData, currentBar, sessionId);
            }
        }

        /// <summary>
        /// Remove strategy from processing
        /// </summary>
        public void RemoveStrategy(Guid strategyId, Guid? sessionId = null)
        {
            lock (_lockObject)
            {
                // With a sessionId, a strategy mapped to a different session is left untouched. An
                // unmapped ID, or a call without sessionId, goes on to the removals, and removing
                // absent keys has no effect.
                if (sessionId.HasValue && _strategyToSession.TryGetValue(strategyId, out var sid) && sid != sessionId.Value)
                    return;

                _runtimeStrategies.Remove(strategyId);
                _lastProcessedTime.Remove(strategyId);
                _strategyToSession.Remove(strategyId);
                _lastProcessedBarTime.Remove(strategyId); // Also remove bar tracking
            }
        }

        /// <summary>
        /// Get active strategy IDs being processed
        /// </summary>
        public List<Guid> GetActiveStrategyIds(Guid? sessionId = null)
        {
            lock (_lockObject)
            {
                // Without a sessionId every initialized ID is returned. With one, IDs are matched
                // through the session map, where unmapped counts as Guid.Empty, so passing
                // Guid.Empty selects strategies initialized without a session.
                var ids = _runtimeStrategies.Keys.AsEnumerable();
                if (sessionId.HasValue)
                    ids = ids.Where(id => _strategyToSession.GetValueOrDefault(id, Guid.Empty) == sessionId.Value);
                // The query runs inside the lock, so callers get a snapshot list.
                return ids.ToList();
            }
        }

        /// <summary>
        /// Get statistics about strategy processing
        /// </summary>
        public StrategyProcessingStats GetProcessingStats(Guid? sessionId = null)
        {
            lock (_lockObject)
            {
                int totalStrategies = _runtimeStrategies.Count;
                // ActiveStrategies comes from the registry's own active list rather than from this
                // class's dictionaries, so it can differ from TotalStrategies.
                int activeStrategies = RuntimeStrategyRegistry.Instance.GetActiveStrategies(sessionId).Count;
                // Copied so the returned dictionary is separate from the internal one.
                Dictionary<Guid, DateTime> lastProcessingTimes = new Dictionary<Guid, DateTime>(_lastProcessedTime);

                if (sessionId.HasValue)
                {
                    // With a session, the total counts only the IDs mapped to it, and the time map
                    // is filtered to those IDs.
                    var sessionStrategyIds = _strategyToSession.Where(kvp => kvp.Value == sessionId.Value).Select(kvp => kvp.Key).ToHashSet();
                    totalStrategies = sessionStrategyIds.Count;
                    lastProcessingTimes = lastProcessingTimes.Where(kvp => sessionStrategyIds.Contains(kvp.Key)).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
                }

                return new StrategyProcessingStats
                {
                    TotalStrategies = totalStrategies,
                    ActiveStrategies = activeStrategies,
                    LastProcessingTimes = lastProcessingTimes,
                    SessionId = sessionId
                };
            }
        }

        public int RemoveAllStrategiesForSession(Guid sessionId)
        {
            lock (_lockObject)
            {
                // IDs are collected into a list first because the loop removes entries from the
                // dictionary being queried. The count is 0 when no strategy maps to the session.
                var toRemove = _strategyToSession.Where(kvp => kvp.Value == sessionId).Select(kvp => kvp.Key).ToList();
                int count = 0;
                foreach (var id in toRemove)
                {
                    _runtimeStrategies.Remove(id);
                    _lastProcessedTime.Remove(id);
                    _strategyToSession.Remove(id);
                    _lastProcessedBarTime.Remove(id);
                    count++;
                }
                return count;
            }
        }

        public Guid? GetStrategySessionId(Guid strategyId)
        {
            lock (_lockObject)
            {
                // Unknown IDs and IDs stored with Guid.Empty both give null.
                return _strategyToSession.TryGetValue(strategyId, out var sid) ? (sid == Guid.Empty ? (Guid?)null : sid) : null;
            }
        }

        /// <summary>
        /// Current position lookup; positions are not exposed here, so this always returns null
        /// </summary>
        public Trade? GetCurrentPosition(Guid strategyId)
        {
            return null;
        }

        /// <summary>
        /// Set current position for a strategy manually
        /// </summary>
        public void SetCurrentPosition(Guid strategyId, Trade? position)
        {
            lock (_lockObject)
            {
                // Only an open position is stored; a null or closed trade clears the slot, which
                // ProcessBar then reads as no position.
                if (position != null && position.IsOpen)
                {
                    _strategyPositions[strategyId] = position;
                }
                else
                {
                    _strategyPositions.Remove(strategyId);
                }
            }
        }

        /// <summary>
        /// Refresh strategy instances
        /// </summary>
        public void ReinitializeAllStrategies(Guid? sessionId = null)
        {
            lock (_lockObject)
            {
                // With a session, only its mapped IDs are rebuilt; without one, every initialized
                // ID is.
                var toReinit = sessionId.HasValue
                    ? _strategyToSession.Where(kvp => kvp.Value == sessionId.Value).Select(kvp => kvp.Key).ToList()
                    : _runtimeStrategies.Keys.ToList();

                foreach (var id in toReinit)
                {
                    // The session is read before its map entry is removed and is passed back, so
                    // InitializeStrategy restores the same mapping. If initialization returns
                    // early, the ID stays out of these three maps. InitializeStrategy takes the
                    // lock again on this thread.
                    var sid = _strategyToSession.GetValueOrDefault(id, Guid.Empty);
                    _runtimeStrategies.Remove(id);
                    _lastProcessedTime.Remove(id);
                    _strategyToSession.Remove(id);
                    InitializeStrategy(id, sid == Guid.Empty ? null : sid);
                }
            }
        }

        public Dictionary<Guid, StrategyProcessingStats> GetStatsBySession()
        {
            lock (_lockObject)
            {
                var result = new Dictionary<Guid, StrategyProcessingStats>();
                // Groups the session map by session and skips the Guid.Empty group, so strategies
                // without a session appear in no entry.
                foreach (var group in _strategyToSession.GroupBy(kvp => kvp.Value))
                {
                    var sid = group.Key;
                    if (sid != Guid.Empty)
                    {
                        // GetProcessingStats takes the same lock again on this thread.
                        result[sid] = GetProcessingStats(sid);
                    }
                }
                return result;
            }
        }
    }

    /// <summary>
    /// Snapshot of counts and last processing times returned by GetProcessingStats and
    /// GetStatsBySession.
    /// </summary>
    public class StrategyProcessingStats
    {
        public int TotalStrategies { get; set; }
        public int ActiveStrategies { get; set; }
        public Dictionary<Guid, DateTime> LastProcessingTimes { get; set; }
        public Guid? SessionId { get; set; }

        /// <summary>
        /// Takes the first 8 characters of the GUID's default string form, which is its first hex
        /// group; a null SessionId gives "Unknown".
        /// </summary>
        public string SessionShortId => SessionId?.ToString()[..8] ?? "Unknown";
    }
}
