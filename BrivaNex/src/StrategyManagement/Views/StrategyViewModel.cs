/*
 * Wraps a Strategy for display on a card, exposing its name, symbol, parameter summary, position
 * and P&L as bindable strings and raising PropertyChanged when they change. Two sources feed it:
 * the current bar from SymbolDataManager for the last traded price and time, and a StrategyStatus
 * held in _cachedStatus. RefreshStatus fills that cache by fetching up to 1000 bars, deduplicating
 * and sorting them, and passing the user parameters and long/short filters to
 * StrategyManagerHelper.GetStrategyStatus. It then writes the resulting trades and position back
 * onto the Strategy. The status-based properties read the cache on every get, so bindings see new
 * values only when UpdateStatusProperties or RefreshProperties raises change notifications for
 * them.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using BrivaNex.Common;
using BrivaNex.Models;
using BrivaNex.Models.Filters;
using BrivaNex.StrategyManagement.Models;
using BrivaNex.StrategyManagement.Services;
using BrivaNex.Backtest;

namespace BrivaNex.StrategyManagement.Views
{
    /// <summary>
    /// View model for strategy card display
    /// </summary>
    public class StrategyViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Replaced by UpdateStrategy; Id, Name, Symbol and ChartName read through it without null
        /// checks.
        /// </summary>
        internal Strategy _strategy;
        /// <summary>
        /// Null until RefreshStatus first sets it; the card then shows the fallbacks "Flat", "No
        /// Orders" and "None".
        /// </summary>
        internal StrategyStatus _cachedStatus;
        private DateTime? _pendingOrderBarTime = null;
        private SignalResult _pendingOrder = null;
        private DateTime? _lastBarTime = null;
        private bool _isRefreshing = false;
        private string _parameterSummary = null;
        /// <summary>
        /// Stays "N/A" until UpdateLtpValues finds a current bar.
        /// </summary>
        private string _cachedLtpPrice = "N/A";
        private string _cachedLtpDateTime = "N/A";
        private int _lastSignalCount = -1;
        private bool _isAPIEnabled = false;
        private string _targetBroker = "ConsoleLogger";
        /// <summary>
        /// Copied from the strategy at construction and in UpdateStrategy; the setter below raises
        /// a notification but does not write to _strategy.
        /// </summary>
        private bool _isActive;

        /// <summary>
        /// Replaced through UpdateSessionId, which also raises a change notification.
        /// </summary>
        public Guid SessionId { get; private set; }
        public Guid Id => _strategy.Id;
        public string Name => _strategy.Name;
        public string Symbol => _strategy.GetSymbol();
        /// <summary>
        /// Combines the symbol with the timeframe display in parentheses, for example a symbol
        /// followed by " (5m)" if that is what GetTimeframeDisplay returns.
        /// </summary>
        public string ChartName => $"{Symbol} ({_strategy.GetTimeframeDisplay()})";

        public string ParameterSummary
        {
            get
            {
                // Null marks the cache as stale (RefreshProperties sets it so); an empty summary
                // is cached as "", so a strategy with no user parameters is not recomputed on
                // every get.
                if (_parameterSummary == null)
                {
                    _parameterSummary = GetParameterSummary();
                }
                return _parameterSummary;
            }
            private set
            {
                if (_parameterSummary != value)
                {
                    _parameterSummary = value;
                    OnPropertyChanged(nameof(ParameterSummary));
                }
            }
        }



        public string LastTradedPrice
        {
            get => _cachedLtpPrice;
            private set
            {
                if (_cachedLtpPrice != value)
                {
                    _cachedLtpPrice = value;
                    OnPropertyChanged(nameof(LastTradedPrice));
                }
            }
        }

        public string LastTradedDateTime
        {
            get => _cachedLtpDateTime;
            private set
            {
                if (_cachedLtpDateTime != value)
                {
                    _cachedLtpDateTime = value;
                    OnPropertyChanged(nameof(LastTradedDateTime));
                }
            }
        }

        /// <summary>
        /// Reads the current bar for the strategy's symbol and compression and formats its close
        /// and time. Any exception, or a missing bar, resets both values to "N/A" rather than
        /// propagating.
        /// </summary>
        private void UpdateLtpValues()
        {
            try
            {
                var currentBar = SymbolDataManager.Instance.GetCurrentBar(_strategy.GetSymbol(), _strategy.GetCompressionMinutes());
                if (currentBar != null)
                {
                    // F2 rounds to two decimals, so a close of 123.456 shows as "123.46".
                    LastTradedPrice = currentBar.Close.ToString("F2");

                    int compressionMinutes = _strategy.GetCompressionMinutes();
                    // The compression is compared with the Compression constants: daily shows the
                    // date only, weekly adds " (Week)", monthly shows year-month with " (Month)",
                    // and every other value is treated as intraday and shown to the minute.
                    if (compressionMinutes == Compression.Daily)
                    {
                        LastTradedDateTime = currentBar.DateTime.ToString("yyyy-MM-dd");
                    }
                    else if (compressionMinutes == Compression.Weekly)
                    {
                        LastTradedDateTime = currentBar.DateTime.ToString("yyyy-MM-dd") + " (Week)";
                    }
                    else if (compressionMinutes == Compression.Monthly)
                    {
                        LastTradedDateTime = currentBar.DateTime.ToString("yyyy-MM") + " (Month)";
                    }
                    else
                    {
                        LastTradedDateTime = currentBar.DateTime.ToString("yyyy-MM-dd HH:mm");
                    }
                }
                else
                {
                    LastTradedPrice = "N/A";
                    LastTradedDateTime = "N/A";
                }
            }
            catch
            {
                LastTradedPrice = "N/A";
                LastTradedDateTime = "N/A";
            }
        }

        public string OpenPosition => _cachedStatus?.Position ?? "Flat";
        public string NewOrder => _cachedStatus?.OrderStatus ?? "No Orders";
        public string LastAction => _cachedStatus?.LastAction ?? "None";
        /// <summary>
        /// 12.5 gives "+12.50", -3 gives "-3.00" and 0 gives "0.00". With no cached status the
        /// first comparison is false (null is not 0), so the result is "+0.00".
        /// </summary>
        public string UnrealizedPL => _cachedStatus?.UnrealizedPL == 0 ? "0.00" :
            ((_cachedStatus?.UnrealizedPL ?? 0) >= 0 ? "+" : "") + (_cachedStatus?.UnrealizedPL ?? 0).ToString("F2");

        /// <summary>
        /// Gets the unrealized P&L value for comparison operations
        /// </summary>
        public double GetUnrealizedPL()
        {
            // Returns the raw number so callers can compare or sort without parsing the formatted
            // string; 0 when there is no status yet.
            return _cachedStatus?.UnrealizedPL ?? 0.0;
        }

        /// <summary>
        /// Gets the strategy notes from parameters
        /// </summary>
        public string Notes => _strategy?.Parameters?.TryGetValue("Notes", out var notes) == true ? notes?.ToString() ?? "" : "";

        /// <summary>
        /// Indicates if API execution is enabled for this strategy
        /// </summary>
        public bool IsAPIEnabled
        {
            get => _isAPIEnabled;
            set
            {
                if (_isAPIEnabled != value)
                {
                    _isAPIEnabled = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Target broker name for live execution
        /// </summary>
        public string TargetBroker
        {
            get => _targetBroker;
            set
            {
                if (_targetBroker != value)
                {
                    _targetBroker = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Strategy configuration including webhook URLs and risk parameters
        /// </summary>
        public StrategyConfiguration Configuration { get; set; }

        /// <summary>
        /// Updates strategy notes by modifying the Parameters dictionary
        /// </summary>
        public void UpdateNotes(string newNotes)
        {
            // Does nothing, and raises no notification, when there is no strategy or no parameter
            // dictionary.
            if (_strategy?.Parameters != null)
            {
                // Writes into the strategy's own dictionary. "Notes" is not among the keys
                // RefreshStatus excludes, so it is passed on to GetStrategyStatus. The summary
                // cache is not cleared here, so ParameterSummary shows the old notes until
                // RefreshProperties runs.
                _strategy.Parameters["Notes"] = newNotes ?? "";
                OnPropertyChanged(nameof(Notes));
            }
        }

        public bool IsActive
        {
            get => _isActive;
            set
            {
                if (_isActive != value)
                {
                    _isActive = value;
                    OnPropertyChanged();
                }
            }
        }



        public StrategyViewModel(Strategy strategy, Guid sessionId)
        {
            _strategy = strategy;
            SessionId = sessionId;
            _isActive = strategy.IsActive;
            // Fills the price and time from the current bar right away; status fields keep their
            // fallbacks until RefreshStatus runs.
            RefreshProperties(); // Initialize cached values
        }

        /// <summary>
        /// Updates the SessionId for this ViewModel (used when restoring saved workspaces)
        /// </summary>
        public void UpdateSessionId(Guid newSessionId)
        {
            // Only the id changes; the strategy and its cached status are kept.
            SessionId = newSessionId;
            OnPropertyChanged(nameof(SessionId));
        }

        /// <summary>
        /// Refreshes all cached properties - call this periodically or when needed
        /// </summary>
        public void RefreshProperties()
        {
            // Clear cache to force recalculation
            _parameterSummary = null;

            // Raise property changed for all computed properties
            OnPropertyChanged(nameof(ParameterSummary));
            // IsActive, Name, Notes and Id are not in this list, so bindings to them are not told
            // to re-read here.
            OnPropertyChanged(nameof(OpenPosition));
            OnPropertyChanged(nameof(NewOrder));
            OnPropertyChanged(nameof(LastAction));
            OnPropertyChanged(nameof(UnrealizedPL));
            OnPropertyChanged(nameof(Symbol));
            OnPropertyChanged(nameof(ChartName));
            // The price and time setters raise their own notifications, and only when the text
            // actually changes.
            UpdateLtpValues();
        }

        /// <summary>
        /// Swaps the wrapped strategy but keeps _cachedStatus, so the status fields describe the
        /// previous object until RefreshStatus runs again.
        /// </summary>
        public void UpdateStrategy(Strategy updatedStrategy)
        {
            _strategy = updatedStrategy;
            _isActive = updatedStrategy.IsActive;
            RefreshProperties();
        }



        /// <summary>
        /// Refreshes the strategy status by running a backtest
        /// </summary>
        public void RefreshStatus()
        {
            // Blocks a re-entrant call on this view model while a refresh is running.
            if (_isRefreshing)
            {
                return;
            }

            // Cache results to prevent recalculation within 2 seconds
            if ((DateTime.Now - _strategy.LastBacktestTimestamp).TotalSeconds < 2 && _cachedStatus != null)
            {
                // Just refresh the UI properties without recalculating
                UpdateStatusProperties();
                // A backtest that finished less than 2 s ago is reused, for example a call 1.5 s
                // after the last one only re-raises notifications. The first call always runs,
                // because _cachedStatus starts null.
                return;
            }

            // Don't allow multiple simultaneous backtests
            if (_strategy.IsBacktestInProgress)
            {
                // The flag lives on the Strategy, so another view model holding the same instance
                // also blocks this one; the status is left unchanged.
                return;
            }

            // Both flags are set before the try block so that the finally block clears them on
            // every exit, including the early returns.
            _isRefreshing = true;
            _strategy.IsBacktestInProgress = true;

            try
            {
                // Get strategy key from parameters
                string strategyKey = null;
                // The key must be stored as a string; any other type becomes null and leads to the
                // "No strategy key" status.
                if (_strategy.Parameters.TryGetValue("StrategyKey", out var key))
                {
                    strategyKey = key as string;
                }

                if (strategyKey == null)
                {
                    // Early-exit statuses like this one do not update LastBacktestTimestamp, so
                    // the next call tries again instead of reusing the cache.
                    _cachedStatus = new StrategyStatus { LastAction = "No strategy key" };
                    UpdateStatusProperties();
                    return;
                }

                // Get strategy definition for this strategy
                var strategyDef = StrategyRegistry.AllStrategies.FirstOrDefault(s => s.StrategyKey == strategyKey);
                if (strategyDef == null)
                {
                    _cachedStatus = new StrategyStatus { LastAction = "Strategy not found" };
                    UpdateStatusProperties();
                    return;
                }

                // Get market data from shared cache - use GetHistoricalData directly for exact count
                var marketData = SymbolDataManager.Instance.GetHistoricalData(_strategy.GetSymbol(), _strategy.GetCompressionMinutes(), 1000);

                // At least 50 bars are required, for example 30 bars give "Insufficient data (30
                // bars)", and null data reports 0 bars; the check runs before deduplication, which
                // may remove some bars.
                if (marketData == null || marketData.Count < 50)
                {
                    _cachedStatus = new StrategyStatus { LastAction = $"Insufficient data ({marketData?.Count ?? 0} bars)" };
                    UpdateStatusProperties();
                    return;
                }

                // Ensure data is properly sorted (oldest to newest) and deduplicated
                marketData = Views.ActiveStrategiesWindow.DeduplicateAndSortData(marketData, "RefreshStatus",
                    _strategy.GetSymbol(), _strategy.GetCompressionMinutes());

                // Build parameters dictionary excluding configuration fields
                var parameters = new Dictionary<string, object>();
                // The eight configuration keys (the same list GetParameterSummary uses) are left
                // out, and every other entry is passed to the strategy as a user parameter.
                foreach (var kvp in _strategy.Parameters)
                {
                    // Skip configuration/metadata fields
                    if (kvp.Key != "StrategyKey" &&
                        kvp.Key != "StrategyType" &&
                        kvp.Key != "Symbol" &&
                        kvp.Key != "CompressionMinutes" &&
                        kvp.Key != "DataSource" &&
                        kvp.Key != "LookbackBars" &&
                        kvp.Key != "StartTime" &&
                        kvp.Key != "EndTime")
                    {
                        parameters[kvp.Key] = kvp.Value;
                    }
                }

                // Generate strategy status (entry/exit signals and prices) - pass strategy filters
                _cachedStatus = StrategyManagerHelper.GetStrategyStatus(
                    _strategy.GetSymbol(),
                    marketData,
                    strategyDef,
                    parameters,
                    _strategy.LongFilters,
                    _strategy.ShortFilters
                );

                // Also save trades to the strategy for windows that read strategy.SavedTrades
                _strategy.SavedTrades = new System.Collections.Generic.List<Backtest.Trade>(_cachedStatus.BacktestTrades);
                // SavedTrades is given a new list built from the backtest trades, so later changes
                // to that list do not touch the status object.
                _strategy.CurrentPosition = _cachedStatus.BacktestCurrentPosition;
                _strategy.LastBacktestRun = DateTime.Now;
                // This timestamp drives the 2-second reuse check at the top of this method.
                _strategy.LastBacktestTimestamp = DateTime.Now;

                UpdateStatusProperties();
            }
            catch (Exception ex)
            {
                // The error text replaces any earlier status, so the card shows it as the last
                // action.
                _cachedStatus = new StrategyStatus { LastAction = $"Error: {ex.Message}" };
                UpdateStatusProperties();
            }
            finally
            {
                _isRefreshing = false;
                _strategy.IsBacktestInProgress = false;
            }
        }

        /// <summary>
        /// Re-invokes itself synchronously on the UI thread when called from another thread,
        /// because bound properties must be raised there; it needs Application.Current to exist.
        /// </summary>
        private void UpdateStatusProperties()
        {
            // Ensure we're on UI thread
            if (!System.Windows.Application.Current.Dispatcher.CheckAccess())
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() => UpdateStatusProperties());
                return;
            }

            OnPropertyChanged(nameof(OpenPosition));
            OnPropertyChanged(nameof(NewOrder));
            OnPropertyChanged(nameof(LastAction));
            OnPropertyChanged(nameof(UnrealizedPL));

            // Also update LTP
            UpdateLtpValues();
        }
        private bool HasSufficientData()
        {
            var marketData = SymbolDataManager.Instance.GetHistoricalData(_strategy.GetSymbol(), _strategy.GetCompressionMinutes(), 50);
            return marketData != null && marketData.Count >= 50;
        }

        /// <summary>
        /// Filters out the eight configuration keys and keeps the first three remaining entries in
        /// the dictionary's enumeration order, for example Fast=10, Slow=30, Stop=2, Size=1 give
        /// "Fast=10, Slow=30, Stop=2". Any exception yields "&lt;error&gt;", which is cached like a
        /// normal summary until RefreshProperties clears it.
        /// </summary>
        private string GetParameterSummary()
        {
            try
            {
                // Take only first 3 meaningful parameters (exclude internal config)
                var topParams = _strategy.Parameters
                    .Where(p => p.Key != "StrategyKey" &&
                               p.Key != "StrategyType" &&
                               p.Key != "Symbol" &&
                               p.Key != "CompressionMinutes" &&
                               p.Key != "DataSource" &&
                               p.Key != "LookbackBars" &&
                               p.Key != "StartTime" &&
                               p.Key != "EndTime")
                    .Take(3);

                if (!topParams.Any())
                {
                    return ""; // No parameters besides standard config
                }

                // Values are formatted by interpolation, so a null value appears as nothing after
                // "=".
                var summary = string.Join(", ", topParams.Select(p => $"{p.Key}={p.Value}"));
                return summary;
            }
            catch
            {
                return "<error>";
            }
        }



        // **INotifyPropertyChanged implementation**
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters can call this with no
        /// argument.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
