/*
 * Keeps one shared set of market-data feeds keyed by symbol and bar compression, and notifies
 * subscribed strategies when a feed gets a new bar. SubscribeStrategy creates a feed on first use
 * and records each strategy's session; UnsubscribeStrategy drops the session reference once that
 * session has no other strategy on the feed, and discards the feed once nothing subscribes to it.
 * Bars enter through AddMarketData or AddMarketDataBulk; the feed's NewBarAvailable event, or
 * ForceUpdate, reaches TriggerStrategyUpdates, which raises StrategyUpdateRequired per matching
 * active subscription on the thread pool. All dictionaries are shared state touched only under
 * _lockObject.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using BrivaNex.Models;
using BrivaNex.Services;
using System.Text.Json;

namespace BrivaNex.StrategyManagement.Services
{
    public class SymbolDataManager
    {
        private static SymbolDataManager _instance;
        /// <summary>
        /// Created lazily on first access; the constructor is private, so this property is the only
        /// way to get a manager, and all callers share its feeds and subscriptions.
        /// </summary>
        public static SymbolDataManager Instance => _instance ?? (_instance = new SymbolDataManager());

        /// <summary>
        /// Raised from a separate thread-pool task per subscription, so handlers can run
        /// concurrently and in any order.
        /// </summary>
        public event EventHandler<StrategyUpdateEventArgs>? StrategyUpdateRequired;
        /// <summary>
        /// Raised synchronously while _lockObject is held, so a slow handler delays manager calls
        /// from other threads; SymbolFeedRemoved behaves the same.
        /// </summary>
        public event EventHandler<SymbolFeedEventArgs>? SymbolFeedCreated;
        public event EventHandler<SymbolFeedEventArgs>? SymbolFeedRemoved;

        /// <summary>
        /// Feeds keyed by GetFeedKey, e.g. symbol ABC at 5 minutes is ABC_5; a feed entry is added
        /// and removed together with its entry in _feedSessionReferences.
        /// </summary>
        private readonly Dictionary<string, SymbolDataFeed> _dataFeeds = new();
        /// <summary>
        /// One subscription per strategy id; a later SubscribeStrategy for the same id replaces it.
        /// </summary>
        private readonly Dictionary<Guid, StrategySubscription> _subscriptions = new();
        /// <summary>
        /// Per feed key, the non-empty session ids added when a strategy of that session subscribes
        /// and removed when that session's last strategy on the feed unsubscribes;
        /// _subscriptionToSession maps each strategy id to its session, Guid.Empty for none.
        /// </summary>
        private readonly Dictionary<string, HashSet<Guid>> _feedSessionReferences = new();        private readonly Dictionary<Guid, Guid> _subscriptionToSession = new();
        /// <summary>
        /// Timers per feed key, disposed by StopFeedMonitoring when a feed is removed.
        /// </summary>
        private readonly Dictionary<string, Timer> _feedTimers = new();
        /// <summary>
        /// Guards all the dictionaries; C# lock is reentrant, which lets
        /// UnsubscribeAllStrategiesForSession call UnsubscribeStrategy while already holding it.
        /// </summary>
        private readonly object _lockObject = new();

        private SymbolDataManager() { }

        public void SubscribeStrategy(Guid strategyId, string symbol, int compressionMinutes, Guid? sessionId = null)
        {
            lock (_lockObject)
            {
                string feedKey = GetFeedKey(symbol, compressionMinutes);
                // A null session becomes Guid.Empty, meaning no session: such strategies never
                // enter a feed's session references and only match session filters given
                // Guid.Empty.
                Guid actualSessionId = sessionId ?? Guid.Empty;

                // Create or get data feed
                if (!_dataFeeds.ContainsKey(feedKey))
                {
                    // The first subscriber for this symbol and compression creates the feed and
                    // hooks its new-bar event before storing it.
                    var feed = new SymbolDataFeed(symbol, compressionMinutes);
                    feed.NewBarAvailable += OnNewBarAvailable;
                    _dataFeeds[feedKey] = feed;
                    _feedSessionReferences[feedKey] = new HashSet<Guid>();
                    
                    // Start monitoring this feed
                    StartFeedMonitoring(feedKey, feed);

                    SymbolFeedCreated?.Invoke(this, new SymbolFeedEventArgs
                    {
                        Symbol = symbol,
                        CompressionMinutes = compressionMinutes
                    });
                }

                // Add session reference to feed
                if (actualSessionId != Guid.Empty)
                {
                    // A HashSet, so several strategies of one session on the same feed record the
                    // session once.
                    _feedSessionReferences[feedKey].Add(actualSessionId);
                }

                // Create or update subscription
                var subscription = new StrategySubscription(strategyId, symbol, compressionMinutes);
                // Overwrites any earlier subscription for this strategy; the feed and session
                // reference of that earlier subscription are left as they were.
                _subscriptions[strategyId] = subscription;
                _subscriptionToSession[strategyId] = actualSessionId;
            }
        }

        public void UnsubscribeStrategy(Guid strategyId)
        {
            string feedKey;
            Guid sessionId;

            lock (_lockObject)
            {
                // Unknown ids return without effect, so a second call for the same id does
                // nothing.
                if (!_subscriptions.TryGetValue(strategyId, out var subscription))
                    return;

                feedKey = subscription.GetFeedKey();
                // Captured before the removals below, which delete the mapping the session check
                // still needs.
                sessionId = _subscriptionToSession.GetValueOrDefault(strategyId, Guid.Empty);
                _subscriptions.Remove(strategyId);
                _subscriptionToSession.Remove(strategyId);

                // Remove session reference if no other strategies in this session use the feed
                if (sessionId != Guid.Empty && _feedSessionReferences.ContainsKey(feedKey))
                {
                    // Runs after this strategy's own entries are removed, so it finds only other
                    // strategies of the same session on this feed; with two strategies of session
                    // S on ABC_5, removing the first keeps S and removing the second drops it.
                    var hasOtherStrategiesInSession = _subscriptions.Values.Any(s => 
                        s.GetFeedKey() == feedKey && 
                        _subscriptionToSession.GetValueOrDefault(s.StrategyId, Guid.Empty) == sessionId);
                    
                    if (!hasOtherStrategiesInSession)
                    {
                        _feedSessionReferences[feedKey].Remove(sessionId);
                    }
                }

                // Remove the feed once no subscriptions use it
                bool hasSubscriptions = _subscriptions.Values.Any(s => s.GetFeedKey() == feedKey);
                
                // The feed lives while any subscription, of any session or none, still uses it;
                // only then is the handler detached, the feed, its session set and any timer
                // dropped, and SymbolFeedRemoved raised.
                if (!hasSubscriptions && _dataFeeds.ContainsKey(feedKey))
                {
                    _dataFeeds[feedKey].NewBarAvailable -= OnNewBarAvailable;
                    _dataFeeds.Remove(feedKey);
                    _feedSessionReferences.Remove(feedKey);
                    
                    // Stop monitoring this feed
                    StopFeedMonitoring(feedKey);

                    SymbolFeedRemoved?.Invoke(this, new SymbolFeedEventArgs
                    {
                        Symbol = subscription.Symbol,
                        CompressionMinutes = subscription.CompressionMinutes
                    });
                }
            }
        }

        public void UnsubscribeAllStrategiesForSession(Guid sessionId)
        {
            lock (_lockObject)
            {
                // Ids are copied into a list first because UnsubscribeStrategy removes entries
                // from _subscriptionToSession, which must not change while being enumerated;
                // passing Guid.Empty removes every strategy subscribed without a session.
                var strategiesToRemove = _subscriptionToSession
                    .Where(kvp => kvp.Value == sessionId)
                    .Select(kvp => kvp.Key)
                    .ToList();

                foreach (var strategyId in strategiesToRemove)
                {
                    UnsubscribeStrategy(strategyId);
                }
            }
        }

        public void AddMarketData(string symbol, int compressionMinutes, MarketData bar)
        {
            lock (_lockObject)
            {
                string feedKey = GetFeedKey(symbol, compressionMinutes);
                
                if (_dataFeeds.TryGetValue(feedKey, out var feed))
                {
                    // Bars for a symbol and compression with no feed are dropped silently, so data
                    // must arrive after the first SubscribeStrategy for that pair.
                    feed.AddBar(bar);
                }
            }
        }

        public void AddMarketDataBulk(string symbol, int compressionMinutes, List<MarketData> bars)
        {
            // Null or empty input returns before the lock is taken.
            if (bars == null || bars.Count == 0) return;

            lock (_lockObject)
            {
                string feedKey = GetFeedKey(symbol, compressionMinutes);
                
                if (_dataFeeds.TryGetValue(feedKey, out var feed))
                {
                    // Add all bars except the last one to avoid triggering multiple strategy updates
                    var barsToAdd = bars.OrderBy(b => b.DateTime).ToList();
                    
                    // All but the newest bar go straight into feed.Bars, bypassing AddBar, so the
                    // whole batch yields one new-bar notification; LastUpdate takes the local
                    // clock time, not the bar time.
                    for (int i = 0; i < barsToAdd.Count - 1; i++)
                    {
                        var bar = barsToAdd[i];
                        // Add bar directly to feed without triggering event
                        feed.Bars.Add(bar);
                        feed.LastUpdate = DateTime.Now;
                        
                        // Maintain max bars limit
                        if (feed.Bars.Count > 1000) // MaxBars constant
                        {
                            // Dropping index 0 keeps the list at 1000 bars, e.g. a full feed given
                            // a three-bar batch loses its two oldest bars in this loop.
                            feed.Bars.RemoveAt(0);
                        }
                    }
                    
                    // Add the last bar normally (this will trigger strategy update)
                    if (barsToAdd.Count > 0)
                    {
                        var lastBar = barsToAdd.Last();
                        feed.AddBar(lastBar);
                    }
                }
            }
        }

        public List<MarketData> GetHistoricalData(string symbol, int compressionMinutes, int barCount = 100)
        {
            lock (_lockObject)
            {
                string feedKey = GetFeedKey(symbol, compressionMinutes);
                
                if (_dataFeeds.TryGetValue(feedKey, out var feed))
                {
                    // Sorting then grouping by DateTime keeps one bar per timestamp; OrderBy is
                    // stable, so among equal times the bar that came first from GetRecentBars
                    // wins, e.g. 10:00, 10:05, 10:05 gives two bars, fewer than barCount.
                    var recentBars = feed.GetRecentBars(barCount);
                    // Remove duplicates based on DateTime and ensure chronological order
                    var uniqueBars = recentBars
                        .OrderBy(b => b.DateTime)
                        .GroupBy(b => b.DateTime)
                        .Select(g => g.First()) // Take first occurrence if duplicates exist
                        .ToList();
                    return uniqueBars;
                }

                // A missing feed gives an empty list, not null.
                return new List<MarketData>();
            }
        }

        public MarketData? GetCurrentBar(string symbol, int compressionMinutes)
        {
            lock (_lockObject)
            {
                string feedKey = GetFeedKey(symbol, compressionMinutes);
                
                if (_dataFeeds.TryGetValue(feedKey, out var feed))
                {
                    return feed.GetCurrentBar();
                }

                return null;
            }
        }

        public List<SymbolDataFeed> GetActiveFeeds(Guid? sessionId = null)
        {
            lock (_lockObject)
            {
                // Deferred query, evaluated by ToList below while the lock is still held.
                var feeds = _dataFeeds.Values.Where(f => f.IsActive);
                
                if (sessionId.HasValue)
                {
                    // With a session id, only feeds that session references are kept; feeds used
                    // only by sessionless strategies never match.
                    feeds = feeds.Where(f => 
                    {
                        string feedKey = GetFeedKey(f.Symbol, f.CompressionMinutes);
                        return _feedSessionReferences.TryGetValue(feedKey, out var sessionRefs) && 
                               sessionRefs.Contains(sessionId.Value);
                    });
                }
                
                return feeds.ToList();
            }
        }

        public StrategySubscription? GetStrategySubscription(Guid strategyId)
        {
            lock (_lockObject)
            {
                return _subscriptions.TryGetValue(strategyId, out var subscription) ? subscription : null;
            }
        }

        public List<StrategySubscription> GetSubscriptionsForFeed(string symbol, int compressionMinutes, Guid? sessionId = null)
        {
            lock (_lockObject)
            {
                string feedKey = GetFeedKey(symbol, compressionMinutes);
                // Inactive subscriptions are excluded here, so TriggerStrategyUpdates never
                // notifies them.
                var subscriptions = _subscriptions.Values.Where(s => s.GetFeedKey() == feedKey && s.IsActive);
                
                if (sessionId.HasValue)
                {
                    // Without a filter every session's subscriptions are returned; Guid.Empty as
                    // the filter selects strategies subscribed without a session.
                    subscriptions = subscriptions.Where(s => _subscriptionToSession.GetValueOrDefault(s.StrategyId, Guid.Empty) == sessionId.Value);
                }
                
                return subscriptions.ToList();
            }
        }

        public void ForceUpdate(string symbol, int compressionMinutes, Guid? sessionId = null)
        {
            // Current bar and history are read in two separate lock sections; nothing is raised
            // unless the feed exists and holds at least one bar.
            var currentBar = GetCurrentBar(symbol, compressionMinutes);
            var historicalData = GetHistoricalData(symbol, compressionMinutes, 200);

            if (currentBar != null && historicalData != null && historicalData.Count > 0)
            {
                // Unlike OnNewBarAvailable, the history here is sorted and deduplicated by
                // GetHistoricalData, and sessionId can restrict the update to one session's
                // strategies.
                TriggerStrategyUpdates(symbol, compressionMinutes, currentBar, historicalData, sessionId);
            }
        }

        public SymbolDataManagerStatus GetStatus(Guid? sessionId = null)
        {
            lock (_lockObject)
            {
                var allFeedDetails = _dataFeeds.Values.ToList();
                var allSubscriptions = _subscriptions.Values.ToList();
                
                if (sessionId.HasValue)
                {
                    allFeedDetails = allFeedDetails.Where(f => 
                    {
                        string feedKey = GetFeedKey(f.Symbol, f.CompressionMinutes);
                        return _feedSessionReferences.TryGetValue(feedKey, out var sessionRefs) && 
                               sessionRefs.Contains(sessionId.Value);
                    }).ToList();
                    
                    allSubscriptions = allSubscriptions.Where(s => 
                        _subscriptionToSession.GetValueOrDefault(s.StrategyId, Guid.Empty) == sessionId.Value)
                        .ToList();
                }
                
                var status = new SymbolDataManagerStatus
                {
                    TotalFeeds = allFeedDetails.Count,
                    ActiveFeeds = allFeedDetails.Count(f => f.IsActive),
                    TotalSubscriptions = allSubscriptions.Count,
                    ActiveSubscriptions = allSubscriptions.Count(s => s.IsActive),
                    FeedDetails = allFeedDetails.Select(f => new FeedStatus
                    {
                        Symbol = f.Symbol,
                        CompressionMinutes = f.CompressionMinutes,
                        BarCount = f.Bars.Count,
                        LastUpdate = f.LastUpdate,
                        IsActive = f.IsActive,
                        SessionReferenceCount = _feedSessionReferences.TryGetValue(GetFeedKey(f.Symbol, f.CompressionMinutes), out var refs) ? refs.Count : 0
                    }).ToList()
                };
                
                if (sessionId.HasValue)
                {
                    status.SessionId = sessionId.Value;
                    // Guid.ToString() uses the 36-character hyphenated form, so the first 8
                    // characters are its first hex group.
                    status.SessionShortId = sessionId.Value.ToString().Substring(0, 8);
                }
                
                return status;
            }
        }

        public Dictionary<string, FeedReferenceInfo> GetFeedReferenceStats()
        {
            lock (_lockObject)
            {
                var stats = new Dictionary<string, FeedReferenceInfo>();
                
                // Iterates the session-reference map, which has a key for every live feed, so
                // feeds with no sessions still appear with SessionCount 0.
                foreach (var feedRefs in _feedSessionReferences)
                {
                    var feedKey = feedRefs.Key;
                    var sessions = feedRefs.Value;
                    var subscriptionCount = _subscriptions.Values.Count(s => s.GetFeedKey() == feedKey);
                    
                    stats[feedKey] = new FeedReferenceInfo
                    {
                        FeedKey = feedKey,
                        SessionCount = sessions.Count,
                        SessionIds = sessions.ToList(),
                        SubscriptionCount = subscriptionCount,
                        IsActive = _dataFeeds.ContainsKey(feedKey) && _dataFeeds[feedKey].IsActive
                    };
                }
                
                return stats;
            }
        }

        private string GetFeedKey(string symbol, int compressionMinutes)
        {
            // Joins symbol and compression with an underscore, e.g. ABC and 15 give ABC_15;
            // subscriptions are matched by comparing their own GetFeedKey result to this string.
            return $"{symbol}_{compressionMinutes}";
        }        private void OnNewBarAvailable(object? sender, MarketData bar)
        {
            // Ignores senders that are not a SymbolDataFeed; the 200 most recent bars are passed
            // as the feed returns them, with no session filter, so every active subscriber across
            // all sessions is notified.
            if (sender is SymbolDataFeed feed)
            {
                TriggerStrategyUpdates(feed.Symbol, feed.CompressionMinutes, bar, feed.GetRecentBars(200));
            }
        }

        private void TriggerStrategyUpdates(string symbol, int compressionMinutes, MarketData newBar, List<MarketData> historicalBars, Guid? sessionId = null)
        {
            var relevantSubscriptions = GetSubscriptionsForFeed(symbol, compressionMinutes, sessionId);

            foreach (var subscription in relevantSubscriptions)
            {
                // Each subscriber gets its own copy of the bar list, so a handler that reorders or
                // trims it cannot affect others; the MarketData objects inside are shared.
                var updateArgs = new StrategyUpdateEventArgs
                {
                    StrategyId = subscription.StrategyId,
                    Symbol = symbol,
                    CompressionMinutes = compressionMinutes,
                    NewBar = newBar,
                    HistoricalBars = new List<MarketData>(historicalBars)
                };

                // Run strategy update asynchronously
                _ = Task.Run(() =>
                {
                    // The task is discarded, so handler exceptions are not observed here and the
                    // caller returns before any handler finishes.
                    StrategyUpdateRequired?.Invoke(this, updateArgs);
                });
            }
        }

        private void StartFeedMonitoring(string feedKey, SymbolDataFeed feed)
        {
            // No automatic update timers - updates only triggered by new market data
        }

        private void StopFeedMonitoring(string feedKey)
        {
            // Disposes and forgets the timer for this key if one is registered;
            // UnsubscribeStrategy calls this while holding the lock.
            if (_feedTimers.TryGetValue(feedKey, out var timer))
            {
                timer?.Dispose();
                _feedTimers.Remove(feedKey);
            }
        }
    }

    // Supporting classes for status reporting
    public class SymbolDataManagerStatus
    {
        public int TotalFeeds { get; set; }
        public int ActiveFeeds { get; set; }
        public int TotalSubscriptions { get; set; }
        public int ActiveSubscriptions { get; set; }
        public List<FeedStatus> FeedDetails { get; set; } = new();
        /// <summary>
        /// Set only when GetStatus gets a session filter; otherwise both stay null.
        /// </summary>
        public Guid? SessionId { get; set; }
        public string? SessionShortId { get; set; }
    }

    public class FeedStatus
    {
        public string Symbol { get; set; } = "";
        public int CompressionMinutes { get; set; }
        public int BarCount { get; set; }
        public DateTime LastUpdate { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// Number of distinct sessions referencing the feed; 0 when only sessionless strategies use
        /// it.
        /// </summary>
        public int SessionReferenceCount { get; set; }
    }

    public class FeedReferenceInfo
    {
        public string FeedKey { get; set; } = "";
        public int SessionCount { get; set; }
        public List<Guid> SessionIds { get; set; } = new();
        public int SubscriptionCount { get; set; }
        public bool IsActive { get; set; }
    }
}
