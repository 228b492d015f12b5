using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.StrategyManagement.Models;

namespace BrivaNex.StrategyManagement.Services
{
    // Central registry for all running strategies per session
    // Manages strategy lifecycle and lookup operations
    // Session-aware for multi-session support
    public class RuntimeStrategyRegistry
    {
        /// <summary>
        /// Created lazily on first access; every caller shares this one instance, so strategies
        /// registered anywhere are visible to every lookup.
        /// </summary>
        private static RuntimeStrategyRegistry _instance;
        public static RuntimeStrategyRegistry Instance => _instance ?? (_instance = new RuntimeStrategyRegistry());

        private readonly Dictionary<Guid, Strategy> _strategies;
        /// <summary>
        /// Each id in _strategies also has an entry here; the two maps are filled together in
        /// RegisterStrategy and emptied together in RemoveStrategy. Guid.Empty marks a strategy
        /// registered without a session.
        /// </summary>
        private readonly Dictionary<Guid, Guid> _strategyToSession; // Strategy ID -> Session ID mapping

        // Private constructor to prevent direct instantiation
        private RuntimeStrategyRegistry()
        {
            _strategies = new Dictionary<Guid, Strategy>();
            _strategyToSession = new Dictionary<Guid, Guid>();
        }

        // Register a new strategy with session support
        public Strategy RegisterStrategy(string name, string symbol, int compressionMinutes, string dataSource = "default", Guid? sessionId = null)
        {
            var strategy = new Strategy(name);
            // A missing sessionId is stored as Guid.Empty, which GetStatistics counts as orphaned
            // and GetStrategySessionId reports as null.
            Guid actualSessionId = sessionId ?? Guid.Empty; // Use Guid.Empty for backward compatibility

            _strategies.Add(strategy.Id, strategy);
            _strategyToSession.Add(strategy.Id, actualSessionId);

            strategy.SetSymbolInfo(symbol, compressionMinutes, dataSource);
            // The session id is mirrored into Parameters; lookups still use _strategyToSession,
            // not this value.
            strategy.Parameters["SessionId"] = actualSessionId;

            return strategy;
        }

        // Update strategy parameters and calculate results
        public void UpdateStrategyParameters(Guid strategyId, Dictionary<string, object> parameters)
        {
            if (_strategies.TryGetValue(strategyId, out var strategy))
            {
                // Old parameters are replaced, not merged, so SessionId is written back below
                // because the new set may lack it.
                strategy.Parameters = parameters;

                // Preserve session ID in parameters for backward compatibility
                if (_strategyToSession.TryGetValue(strategyId, out Guid sessionId))
                {
                    strategy.Parameters["SessionId"] = sessionId;
                }
            }
        }

        // Update strategy results
        public void UpdateStrategyResults(Guid strategyId, List<SignalResult> signals)
        {
            if (_strategies.TryGetValue(strategyId, out var strategy))
            {
                strategy.Signals = signals;
                strategy.LastCalculated = DateTime.Now;
            }
        }

        // Get strategies for a symbol with optional session filtering
        public List<Strategy> GetStrategiesForSymbol(string symbol, Guid? sessionId = null)
        {
            var query = _strategies.Values.Where(s =>
                s.GetSymbol().Equals(symbol, StringComparison.OrdinalIgnoreCase));

            if (sessionId.HasValue)
            {
                // Strategies without a mapping never match a session filter; passing Guid.Empty
                // selects the strategies registered without a session.
                query = query.Where(s => _strategyToSession.TryGetValue(s.Id, out Guid strategySessionId) &&
                                        strategySessionId == sessionId.Value);
            }

            return query.ToList();
        }

        // Get strategies for both symbol AND timeframe with optional session filtering
        public List<Strategy> GetStrategiesForSymbolAndTimeframe(string symbol, int compressionMinutes, Guid? sessionId = null)
        {
            var query = _strategies.Values.Where(s =>
                s.GetSymbol().Equals(symbol, StringComparison.OrdinalIgnoreCase) &&
                s.GetCompressionMinutes() == compressionMinutes);

            // Apply session filter if specified
            if (sessionId.HasValue)
            {
                query = query.Where(s => _strategyToSession.TryGetValue(s.Id, out Guid strategySessionId) &&
                                        strategySessionId == sessionId.Value);
            }

            return query.ToList();
        }

        // Get a specific strategy by ID with optional session filtering
        public Strategy GetStrategy(Guid strategyId, Guid? sessionId = null)
        {
            // An unknown id and a session mismatch both return null, so callers cannot tell them
            // apart.
            if (!_strategies.TryGetValue(strategyId, out Strategy strategy))
                return null;

            // If session filtering is requested, check session match
            if (sessionId.HasValue)
            {
                if (!_strategyToSession.TryGetValue(strategyId, out Guid strategySessionId) ||
                    strategySessionId != sessionId.Value)
                    return null;
            }

            return strategy;
        }

        // Remove a strategy with optional session validation
        public bool RemoveStrategy(Guid strategyId, Guid? sessionId = null)
        {
            // If session filtering is requested, validate session ownership
            if (sessionId.HasValue)
            {
                // Ownership is checked before anything is removed, so a mismatched session leaves
                // the strategy and its data subscription untouched.
                if (!_strategyToSession.TryGetValue(strategyId, out Guid strategySessionId) ||
                    strategySessionId != sessionId.Value)
                    return false;
            }

            if (_strategies.Remove(strategyId))
            {
                _strategyToSession.Remove(strategyId);
                // The strategy's subscription in SymbolDataManager is released along with its
                // registry entries.
                SymbolDataManager.Instance.UnsubscribeStrategy(strategyId);
                return true;
            }
            return false;
        }

        // Get all strategies with optional session filter
        public List<Strategy> GetAllStrategies(Guid? sessionId = null)
        {
            var query = _strategies.Values.AsEnumerable();

            if (sessionId.HasValue)
            {
                query = query.Where(s => _strategyToSession.TryGetValue(s.Id, out Guid strategySessionId) &&
                                        strategySessionId == sessionId.Value);
            }

            return query.ToList();
        }

        // Get active strategies with optional session filter
        public List<Strategy> GetActiveStrategies(Guid? sessionId = null)
        {
            var query = _strategies.Values.Where(s => s.IsActive);

            if (sessionId.HasValue)
            {
                query = query.Where(s => _strategyToSession.TryGetValue(s.Id, out Guid strategySessionId) &&
                                        strategySessionId == sessionId.Value);
            }

            return query.ToList();
        }

        // Get all unique symbols being tracked with optional session filter
        public List<string> GetTrackedSymbols(Guid? sessionId = null)
        {
            var query = _strategies.Values.AsEnumerable();

            if (sessionId.HasValue)
            {
                query = query.Where(s => _strategyToSession.TryGetValue(s.Id, out Guid strategySessionId) &&
                                        strategySessionId == sessionId.Value);
            }

            // Symbols are compared case-insensitively, so "abc" and "ABC" collapse to one entry,
            // keeping whichever appears first. Null or empty symbols are dropped.
            return query.Select(s => s.GetSymbol())
                .Where(s => !string.IsNullOrEmpty(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(s => s)
                .ToList();
        }

        // Get unique compression minutes with optional session filter
        public List<int> GetTrackedTimeframes(Guid? sessionId = null)
        {
            var query = _strategies.Values.AsEnumerable();

            if (sessionId.HasValue)
            {
                query = query.Where(s => _strategyToSession.TryGetValue(s.Id, out Guid strategySessionId) &&
                                        strategySessionId == sessionId.Value);
            }

            return query.Select(s => s.GetCompressionMinutes())
                .Distinct()
                .OrderBy(t => t)
                .ToList();
        }

        // Session-specific helper methods

        // Get the session ID for a strategy
        public Guid? GetStrategySessionId(Guid strategyId)
        {
            // Guid.Empty is reported as null, the same as an unknown id, so an unsessioned
            // strategy looks like a missing one.
            return _strategyToSession.TryGetValue(strategyId, out Guid sessionId) ?
                   (sessionId == Guid.Empty ? (Guid?)null : sessionId) : (Guid?)null;
        }

        // Get strategy count by session
        public Dictionary<Guid, int> GetStrategyCountBySession()
        {
            var sessionCounts = new Dictionary<Guid, int>();

            foreach (var sessionId in _strategyToSession.Values)
            {
                // Unsessioned strategies are counted separately as OrphanedStrategies in
                // GetStatistics.
                if (sessionId != Guid.Empty) // Skip orphaned strategies
                {
                    sessionCounts[sessionId] = sessionCounts.GetValueOrDefault(sessionId, 0) + 1;
                }
            }

            return sessionCounts;
        }

        // Remove all strategies for a specific session (cleanup when unloading session)
        public int RemoveAllStrategiesForSession(Guid sessionId)
        {
            // Ids are copied to a list first because RemoveStrategy changes _strategyToSession,
            // and changing a Dictionary while enumerating it throws.
            var strategiesToRemove = _strategyToSession
                .Where(kvp => kvp.Value == sessionId)
                .Select(kvp => kvp.Key)
                .ToList();

            int removedCount = 0;
            foreach (var strategyId in strategiesToRemove)
            {
                if (RemoveStrategy(strategyId, sessionId))
                {
                    removedCount++;
                }
            }

            return removedCount;
        }

        // Transfer strategy from one session to another (if needed)
        public bool TransferStrategyToSession(Guid strategyId, Guid newSessionId)
        {
            if (_strategies.ContainsKey(strategyId))
            {
                // Any target is accepted, including Guid.Empty, which turns the strategy into an
                // orphan. An unknown id returns false and leaves the mapping unchanged.
                _strategyToSession[strategyId] = newSessionId;

                // Update strategy parameters to reflect new session
                if (_strategies.TryGetValue(strategyId, out Strategy strategy))
                {
                    strategy.Parameters["SessionId"] = newSessionId;
                }

                return true;
            }
            return false;
        }

        // Get session statistics for monitoring
        public RegistryStatistics GetStatistics()
        {
            var sessionCounts = GetStrategyCountBySession();

            // TotalStrategies includes orphans and TotalSessions does not. Example: 5 strategies,
            // 2 without a session and 3 spread over sessions A and B give TotalSessions 2 and
            // OrphanedStrategies 2.
            return new RegistryStatistics
            {
                TotalStrategies = _strategies.Count,
                TotalSessions = sessionCounts.Count,
                StrategiesPerSession = sessionCounts,
                OrphanedStrategies = _strategyToSession.Values.Count(s => s == Guid.Empty)
            };
        }
    }

    // Statistics class for registry monitoring
    public class RegistryStatistics
    {
        public int TotalStrategies { get; set; }
        public int TotalSessions { get; set; }
        public Dictionary<Guid, int> StrategiesPerSession { get; set; } = new Dictionary<Guid, int>();
        public int OrphanedStrategies { get; set; }
    }
}
