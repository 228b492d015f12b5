using System;
using System.Collections.Generic;
using BrivaNex.Models;

namespace BrivaNex.Backtest
{
    /// <summary>
    /// Adapter that allows the new time-aware strategies to be backtested with older code.
    /// Creates the TimeAwareDataContext from the full data list and passes it to the strategy.
    /// </summary>
    public class TimeAwareStrategyAdapter : StrategyBase
    {
        private readonly TimeAwareStrategyBase _innerStrategy;
        private TimeAwareDataContext _context;

        public TimeAwareStrategyAdapter(TimeAwareStrategyBase innerStrategy)
        {
            _innerStrategy = innerStrategy ?? throw new ArgumentNullException(nameof(innerStrategy));
            // These are copied once. Later changes to the inner strategy's Symbol or Quantity do
            // not reach the adapter. The overrides below, by contrast, forward on every read.
            Symbol = innerStrategy.Symbol;
            Quantity = innerStrategy.Quantity;
        }

        public override StopLossType StopLossType => _innerStrategy.StopLossType;
        public override double StopLossPoints => _innerStrategy.StopLossPoints;
        public override double StopLossPercent => _innerStrategy.StopLossPercent;
        public override bool StopLossAtClose => _innerStrategy.StopLossAtClose;
        public override bool EntryAtClose => _innerStrategy.EntryAtClose;
        public override bool ExitAtClose => _innerStrategy.ExitAtClose;
        public override int MinimumHoldBars => _innerStrategy.MinimumHoldBars;
        public override TimeSpan? TradingStartTime => _innerStrategy.TradingStartTime;
        public override TimeSpan? TradingEndTime => _innerStrategy.TradingEndTime;
        public override bool ExitAtEndOfDay => _innerStrategy.ExitAtEndOfDay;
        public override int LSB => _innerStrategy.LSB;
        public override ConflictResolution ConflictResolution => _innerStrategy.ConflictResolution;

        /// <summary>
        /// The context must be set before the inner Initialize runs, so Initialize can already read
        /// Data. The context holds fullData by reference.
        /// </summary>
        public override void Initialize(List<MarketData> fullData)
        {
            // Create time-aware context with the full dataset
            _context = new TimeAwareDataContext(fullData);

            // Give the strategy access to the time-aware context
            _innerStrategy.SetDataContext(_context);

            // Initialize the inner strategy
            _innerStrategy.Initialize(_context);
        }

        /// <summary>
        /// Intentionally a no-op. The inner strategy reads everything from the context built in
        /// Initialize.
        /// </summary>
        public override void InitializeMetadata(string symbol, DateTime startDate, DateTime endDate, int barCount)
        {
            // Time-aware strategies don't need this - they have access to full data
        }

        /// <summary>
        /// The current bar becomes history.Count - 1, so history must be the leading part of
        /// fullData starting at bar 0. An empty history gives -1, which throws
        /// ArgumentOutOfRangeException. Before Initialize, _context is null, so the bar is not set.
        /// </summary>
        public override bool EnterLong(List<MarketData> history, MarketData currentBar)
        {
            // Set the time-aware context's current bar (history.Count - 1)
            _context?.SetCurrentBar(history.Count - 1);

            // Delegate to the inner time-aware strategy
            // It will access data via _context, which enforces time awareness
            return _innerStrategy.EnterLong();
        }

        public override bool EnterShort(List<MarketData> history, MarketData currentBar)
        {
            _context?.SetCurrentBar(history.Count - 1);
            return _innerStrategy.EnterShort();
        }

        public override bool ExitLong(List<MarketData> history, MarketData currentBar, Trade openTrade)
        {
            _context?.SetCurrentBar(history.Count - 1);
            return _innerStrategy.ExitLong(openTrade);
        }

        public override bool ExitShort(List<MarketData> history, MarketData currentBar, Trade openTrade)
        {
            _context?.SetCurrentBar(history.Count - 1);
            return _innerStrategy.ExitShort(openTrade);
        }

        public override SignalPacket GenerateSignals(List<MarketData> history, MarketData currentBar, Trade openTrade)
        {
            _context?.SetCurrentBar(history.Count - 1);
            return _innerStrategy.GenerateSignals(openTrade);
        }

        /// <summary>
        /// The bar argument is dropped. The inner strategy sees whatever bar the last signal call
        /// set.
        /// </summary>
        public override double? GetStopLoss(MarketData bar, PositionType positionType)
        {
            return _innerStrategy.GetStopLoss(positionType);
        }

        public override double? GetTakeProfit(MarketData bar, PositionType positionType)
        {
            return _innerStrategy.GetTakeProfit(positionType);
        }

        public override TradingAction ResolveConflict(SignalPacket packet)
        {
            return _innerStrategy.ResolveConflict(packet);
        }
    }
}
