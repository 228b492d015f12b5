using BrivaNex.Contracts.Filters;
using BrivaNex.Models;
using BrivaNex.Models.Filters;
using BrivaNex.Services;
using System;
using System.Collections.Generic;

namespace BrivaNex.Backtest
{
    /// <summary>
    /// Minimal infrastructure-only strategy base class.
    /// Contains only framework properties and generates no signals.
    /// </summary>
    public abstract class StrategyBase
    {
        /// <summary>
        /// Symbol being traded
        /// </summary>
        public string Symbol { get; set; }

        /// <summary>
        /// Stop loss type - determines how stop loss is calculated
        /// </summary>
        public virtual StopLossType StopLossType => StopLossType.None;

        /// <summary>
        /// Stop loss points (for Points type) - distance from entry price in points
        /// </summary>
        public virtual double StopLossPoints => 0;

        /// <summary>
        /// Stop loss percentage (for Percentage type) - distance from entry price as percentage
        /// </summary>
        public virtual double StopLossPercent => 0;

        /// <summary>
        /// If true, stop loss is checked at bar close (exit when close hits SL)
        /// If false, stop loss is checked intraday using high/low
        /// </summary>
        public virtual bool StopLossAtClose => true;

        /// <summary>
        /// The base returns null for both stop loss and take profit, meaning the strategy sets no
        /// level.
        /// </summary>
        public virtual double? GetStopLoss(MarketData bar, PositionType positionType) => null;
        public virtual double? GetTakeProfit(MarketData bar, PositionType positionType) => null;

        /// <summary>
        /// Gets entry indicator values for capture and post-hoc filtering.
        /// Strategy implementations should override this method to return indicator values
        /// specific to their trading logic.
        /// </summary>
        /// <param name="history">Historical market data used for calculations</param>
        /// <param name="currentBar">Current bar being analyzed</param>
        /// <param name="positionType">Position type context (can be used for position-specific filters)</param>
        /// <returns>Dictionary of entry indicator key-value pairs, or null if not applicable</returns>
        public virtual Dictionary<string, double?> GetEntryIndicators(List<MarketData> history, MarketData currentBar, PositionType positionType) => null;

        /// <summary>
        /// When true, after an exit at close time the framework will immediately re-evaluate
        /// entry conditions and may open a new trade in the same direction on the same bar.
        /// Default is false (no re-entry after exit).
        /// </summary>
        public virtual bool RescheduleOnExitAtClose => false;

        /// <summary>
        /// Receives the whole series, so anything computed here can see bars later than the one
        /// being evaluated.
        /// </summary>
        [Obsolete("Use InitializeMetadata() instead to avoid future data leakage risks")]
        public virtual void Initialize(List<MarketData> fullData) { }

        /// <summary>
        /// Initialize strategy with market metadata only (no data access).
        /// Use this method to set up any one-time strategy configuration that doesn't depend on historical data.
        /// </summary>
        /// <param name="symbol">Symbol being traded</param>
        /// <param name="startDate">Backtest start date</param>
        /// <param name="endDate">Backtest end date</param>
        /// <param name="barCount">Total number of bars in the dataset</param>
        public virtual void InitializeMetadata(string symbol, DateTime startDate, DateTime endDate, int barCount) { }

        /// <summary>
        /// If true, entry decisions are made at bar close and trade enters at close price.
        /// If false (default), entry decisions are evaluated at next bar open and trade enters at open price.
        /// </summary>
        public virtual bool EntryAtClose => false;

        /// <summary>
        /// If true, exit decisions are made at bar close and trade exits at close price.
        /// If false (default), exit decisions are evaluated at next bar open and trade exits at open price.
        /// </summary>
        public virtual bool ExitAtClose => false;

        /// <summary>
        /// Minimum holding period in bars before strategy-based exits are allowed.
        /// Default is 0 (no minimum).
        /// </summary>
        public virtual int MinimumHoldBars => 0;

        /// <summary>
        /// Optional daily start-time of the trading window.
        /// If null (default), no daily-window gating is applied.
        /// </summary>
        public virtual TimeSpan? TradingStartTime => null;

        /// <summary>
        /// Optional daily end-time of the trading window.
        /// See TradingStartTime.
        /// </summary>
        public virtual TimeSpan? TradingEndTime => null;

        /// <summary>
        /// If true, open positions are exited at the end of the trading day.
        /// Default is false.
        /// </summary>
        public virtual bool ExitAtEndOfDay => false;

        [Obsolete("Use ExitAtClose and time-based exits instead")]
        public virtual bool ExitPositionsAtClose => false;

        // SIMULTANEOUS SIGNAL GENERATION
        // These methods allow strategies to generate multiple signals simultaneously

        /// <summary>
        /// Generates all applicable signals simultaneously for the current market condition
        /// </summary>
        /// <param name="history">Historical market data</param>
        /// <param name="currentBar">Current bar to analyze</param>
        /// <param name="openTrade">Current open trade (null if no position)</param>
        /// <returns>Signal packet with all applicable signals, or null if the strategy produces none</returns>
        public virtual SignalPacket? GenerateSignals(List<MarketData> history, MarketData currentBar, Trade? openTrade)
        {
            // The base produces no packet; strategies that signal through packets must override
            // this.
            return null;
        }

        /// <summary>
        /// Long/Short/Both direction (1=long, -1=short, 0=both). Default is 0.
        /// </summary>
        public virtual int LSB => 0;

        /// <summary>
        /// How conflicting simultaneous entry signals are resolved. Default is PreferLong.
        /// </summary>
        public virtual ConflictResolution ConflictResolution => ConflictResolution.PreferLong;

        /// <summary>
        /// Resolves a packet with conflicting signals into a single action.
        /// </summary>
        /// <param name="packet">Signal packet to resolve</param>
        /// <returns>The action to take</returns>
        public virtual TradingAction ResolveConflict(SignalPacket packet)
        {
            // The base always answers EnterLong, whatever the packet holds and whatever
            // ConflictResolution returns.
            return TradingAction.EnterLong;
        }

        // FILTERING SYSTEM - Separate filters for long and short positions

        /// <summary>
        /// Long position trading filters. When null, long entries are allowed.
        /// Filters are evaluated with AND logic within group, OR logic between groups.
        /// </summary>
        public StrategyFilters? LongFilters { get; set; }

        /// <summary>
        /// Short position trading filters. When null, short entries are allowed.
        /// Filters are evaluated with AND logic within group, OR logic between groups.
        /// </summary>
        public StrategyFilters? ShortFilters { get; set; }

        // Internal filter evaluation components
        private FilterEvaluator? _filterEvaluator;
        /// <summary>
        /// Null means every entry is allowed. It stays null until CalculateFilters succeeds.
        /// </summary>
        private FilterResults? _filterResults;

        /// <summary>
        /// Calculate filter arrays for the strategy. Called by strategy execution engines.
        /// </summary>
        /// <param name="data">Historical market data</param>
        public void CalculateFilters(List<MarketData> data)
        {
            // Returns before touching the cached results, so results from an earlier call stay in
            // effect if both filter sets are later set to null.
            if (LongFilters == null && ShortFilters == null)
                return; // No filters to calculate

            // Any exception from filter calculation clears the cached results and is rethrown,
            // stopping the backtest instead of running it unfiltered.
            try
            {
                // A new evaluator is created on each call, replacing the previous one.
                _filterEvaluator = new FilterEvaluator();
                _filterResults = _filterEvaluator.CalculateFilters(data, LongFilters, ShortFilters);
            }
            catch (Exception)
            {
                _filterResults = null; // Error calculating filters - do not keep stale results
                throw;
            }
        }

        /// <summary>
        /// Check if long entry is allowed at the specified bar index based on long filters.
        /// </summary>
        /// <param name="barIndex">Bar index to check</param>
        /// <returns>True if long entry is allowed</returns>
        protected bool CheckLongFilter(int barIndex)
        {
            if (_filterResults == null)
                return true; // No filters defined - allow trade

            // The index refers to positions in the data passed to CalculateFilters, so callers'
            // bar indices must count from the same first bar.
            return _filterResults.GetLongResult(barIndex);
        }

        /// <summary>
        /// Check if short entry is allowed at the specified bar index based on short filters.
        /// </summary>
        /// <param name="barIndex">Bar index to check</param>
        /// <returns>True if short entry is allowed</returns>
        protected bool CheckShortFilter(int barIndex)
        {
            if (_filterResults == null)
                return true; // No filters defined - allow trade

            return _filterResults.GetShortResult(barIndex);
        }

        /// <summary>
        /// Check if long entry is allowed based on LSB direction logic.
        /// </summary>
        /// <param name="lsb">Long/Short/Both direction (1=long allowed, -1=short allowed, 0=both allowed)</param>
        /// <returns>True if long entry is allowed</returns>
        protected bool ShouldAllowLong(int lsb)
        {
            // Any positive value allows longs, so 2 behaves like 1.
            return lsb >= 0; // LSB = 1 (long allowed) or LSB = 0 (both allowed)
        }

        /// <summary>
        /// Check if short entry is allowed based on LSB direction logic.
        /// </summary>
        /// <param name="lsb">Long/Short/Both direction (1=long allowed, -1=short allowed, 0=both allowed)</param>
        /// <returns>True if short entry is allowed</returns>
        protected bool ShouldAllowShort(int lsb)
        {
            // Any negative value allows shorts, so -2 behaves like -1.
            return lsb <= 0; // LSB = -1 (short allowed) or LSB = 0 (both allowed)
        }

        /// <summary>
        /// Number of shares/units to trade per entry. Default is 1.
        /// </summary>
        public int Quantity { get; set; } = 1;

        /// <summary>
        /// The strategies shown return false from these four and signal only through
        /// GenerateSignals.
        /// </summary>
        public abstract bool EnterLong(List<MarketData> history, MarketData currentBar);
        public abstract bool EnterShort(List<MarketData> history, MarketData currentBar);
        public abstract bool ExitLong(List<MarketData> history, MarketData currentBar, Trade openTrade);
        public abstract bool ExitShort(List<MarketData> history, MarketData currentBar, Trade openTrade);
    }
}
