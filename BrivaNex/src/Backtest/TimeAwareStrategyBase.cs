using System;

namespace BrivaNex.Backtest
{
    /// <summary>
    /// Time-aware base class for strategies that prevents lookahead bias.
    /// Strategies inherit from this and access data via the Data property.
    /// All data access goes through time-aware series that enforce ago indexing.
    /// </summary>
    public abstract class TimeAwareStrategyBase
    {
        /// <summary>
        /// The adapter copies Symbol and Quantity once, in its constructor. Set them before
        /// wrapping the strategy.
        /// </summary>
        public string Symbol { get; set; }

        /// <summary>
        /// Time-aware data context - prevents lookahead bias
        /// Available properties: Open, High, Low, Close, Volume, Data
        /// Each returns a TimeAwareSeries that enforces ago indexing (Data[0], Data[1], etc.)
        /// </summary>
        protected TimeAwareDataContext Data { get; private set; }

        /// <summary>
        /// Type of stop loss to use
        /// </summary>
        public virtual StopLossType StopLossType => StopLossType.None;

        /// <summary>
        /// Stop loss in points (used when StopLossType = Points)
        /// </summary>
        public virtual double StopLossPoints => 0;

        /// <summary>
        /// Stop loss as percentage (0.02 = 2%, used when StopLossType = Percentage)
        /// </summary>
        public virtual double StopLossPercent => 0;

        /// <summary>
        /// If true, stop loss is checked against closing price (current bar's close)
        /// If false, stop loss is checked against entry price
        /// </summary>
        public virtual bool StopLossAtClose => true;

        /// <summary>
        /// If true, entry signals execute at the closing price of the signal bar.
        /// If false (default), entry signals execute at the next bar's opening price.
        /// </summary>
        public virtual bool EntryAtClose => false;

        /// <summary>
        /// If true, exit signals (and take profit / stop-loss for the default intrabar check) execute at the closing price of the signal bar.
        /// If false (default), they apply on the next bar at the next bar's opening price.
        /// </summary>
        public virtual bool ExitAtClose => false;

        /// <summary>
        /// Minimum number of bars a position should be held before allowing exit.
        /// This prevents immediate exits. Strategy logic must enforce this by checking
        /// the bar count since entry.
        /// </summary>
        public virtual int MinimumHoldBars => 0;

        /// <summary>
        /// Test quantity for trading (number of contracts/shares per trade)
        /// </summary>
        public int Quantity { get; set; } = 1;

        /// <summary>
        /// Trading session start time (only trade after this time). Null = no restriction.
        /// Use strategy-local/exchange market time consistently with parsed CSV data.
        /// </summary>
        public virtual TimeSpan? TradingStartTime => null;

        /// <summary>
        /// Trading session end time (only trade before this time). Null = no restriction.
        /// Use strategy-local/exchange market time consistently with parsed CSV data.
        /// </summary>
        public virtual TimeSpan? TradingEndTime => null;

        /// <summary>
        /// If true, automatically close position at end of trading day (EOD flattening)
        /// </summary>
        public virtual bool ExitAtEndOfDay => false;

        /// <summary>
        /// Long/Short Bias: -1 = Short Only, 0 = Both Long and Short, 1 = Long Only
        /// This controls which types of trades are allowed.
        /// </summary>
        public virtual int LSB => 0;

        /// <summary>
        /// How to resolve conflicting entry signals when both long and short are signaled
        /// </summary>
        public virtual ConflictResolution ConflictResolution => ConflictResolution.PreferLong;

        /// <summary>
        /// Internal method to set the time-aware data context (called by adapter)
        /// </summary>
        internal void SetDataContext(TimeAwareDataContext context)
        {
            // Data stays null until the adapter calls this. CurrentBar, HasBars and
            // IsWithinTradingHours throw NullReferenceException before then, except when no
            // trading hours are set.
            Data = context;
        }

        /// <summary>
        /// Entry signals are produced only inside trading hours. Exit checks run at any hour
        /// whenever a trade is open. LSB is not applied in this method.
        /// </summary>
        public virtual SignalPacket GenerateSignals(Trade openTrade)
        {
            var packet = new SignalPacket();

            if (IsWithinTradingHours())
            {
                packet.LongEntry = EnterLong();
                packet.ShortEntry = EnterShort();
            }

            if (openTrade != null)
            {
                // Any position type other than Long is routed to ExitShort.
                if (openTrade.PositionType == PositionType.Long)
                    packet.LongExit = ExitLong(openTrade);
                else
                    packet.ShortExit = ExitShort(openTrade);
            }

            return packet;
        }

        /// <summary>
        /// Initialize the strategy before backtesting begins
        /// </summary>
        public abstract void Initialize(TimeAwareDataContext context);

        /// <summary>
        /// Returns true if should enter long position.
        /// Only access current bar and historical data via Data properties.
        /// </summary>
        public abstract bool EnterLong();

        /// <summary>
        /// Returns true if should enter short position.
        /// Only access current bar and historical data via Data properties.
        /// </summary>
        public abstract bool EnterShort();

        /// <summary>
        /// Returns true if should exit long position.
        /// Only access current bar and historical data via Data properties.
        /// </summary>
        public abstract bool ExitLong(Trade openTrade);

        /// <summary>
        /// Returns true if should exit short position.
        /// Only access current bar and historical data via Data properties.
        /// </summary>
        public abstract bool ExitShort(Trade openTrade);

        /// <summary>
        /// Optional: Get stop loss price for the current open position.
        /// </summary>
        public virtual double? GetStopLoss(PositionType positionType) => null;

        /// <summary>
        /// Optional: Get take profit price for the current open position.
        /// </summary>
        public virtual double? GetTakeProfit(PositionType positionType) => null;

        /// <summary>
        /// Resolves conflicting entry signals when both long and short are signaled
        /// </summary>
        public virtual TradingAction ResolveConflict(SignalPacket packet)
        {
            // Returns EnterLong for every packet. The ConflictResolution property is not read
            // here.
            return TradingAction.EnterLong;
        }

        /// <summary>
        /// Checks if current bar is within trading hours
        /// </summary>
        protected bool IsWithinTradingHours()
        {
            // With neither bound set, this returns before touching Data.
            if (!TradingStartTime.HasValue && !TradingEndTime.HasValue)
                return true;

            var barTime = Data.CurrentBarData.DateTime.TimeOfDay;

            // Only the time of day is compared. The start is inclusive and the end exclusive: with
            // 09:30 to 16:00, a 09:30 bar trades and a 16:00 bar does not. A window that wraps
            // past midnight, such as 18:00 to 02:00, rejects every bar.
            if (TradingStartTime.HasValue && barTime < TradingStartTime.Value)
                return false;

            if (TradingEndTime.HasValue && barTime >= TradingEndTime.Value)
                return false;

            return true;
        }

        /// <summary>
        /// Checks if long trades are allowed based on LSB
        /// </summary>
        protected bool CanGoLong() => LSB >= 0;

        /// <summary>
        /// Checks if short trades are allowed based on LSB
        /// </summary>
        protected bool CanGoShort() => LSB <= 0;

        // ==================== HELPER METHODS FOR BAR-BASED INDEXING ====================

        /// <summary>
        /// Gets the current bar index. Use this instead of tracking indices manually.
        /// Note: All bar referencing uses ago indexing (0, 1, 2, ...) rather than absolute indices.
        /// </summary>
        protected int CurrentBar => Data.CurrentBar;

        /// <summary>
        /// Returns true if enough bars exist up to the current bar.
        /// Example: if (HasBars(2)) { // Safe to access Data[1] }
        /// </summary>
        protected bool HasBars(int barsNeeded) => CurrentBar >= barsNeeded - 1;

        /// <summary>
        /// Helper method to check if one series crosses above another
        /// </summary>
        protected bool CrossesAbove(TimeAwareSeries<double?> series1, TimeAwareSeries<double?> series2)
        {
            // HasValue only checks the index range, not nulls. A null value still passes this
            // guard, but the lifted comparisons below are then false, so the method returns false.
            if (!HasBars(2) || !series1.HasValue(1) || !series2.HasValue(1) ||
                !series1.HasValue(0) || !series2.HasValue(0))
                return false;

            var prev1 = series1[1];
            var prev2 = series2[1];
            var curr1 = series1[0];
            var curr2 = series2[0];

            // Starting equal counts as a cross. For example, previous values 10 and 10 followed by
            // 11 and 10 return true.
            return prev1 <= prev2 && curr1 > curr2;
        }

        /// <summary>
        /// Helper method to check if one series crosses below another
        /// </summary>
        protected bool CrossesBelow(TimeAwareSeries<double?> series1, TimeAwareSeries<double?> series2)
        {
            if (!HasBars(2) || !series1.HasValue(1) || !series2.HasValue(1) ||
                !series1.HasValue(0) || !series2.HasValue(0))
                return false;

            var prev1 = series1[1];
            var prev2 = series2[1];
            var curr1 = series1[0];
            var curr2 = series2[0];

            // Same rule mirrored: previous values 10 and 10 followed by 9 and 10 return true.
            return prev1 >= prev2 && curr1 < curr2;
        }
    }
}
