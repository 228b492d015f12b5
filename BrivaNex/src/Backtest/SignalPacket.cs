namespace BrivaNex.Backtest
{
    /// <summary>
    /// Simultaneous signal packet for framework-level conflict resolution and trade reversals
    /// </summary>
    public class SignalPacket
    {
        /// <summary>
        /// Long entry signal
        /// </summary>
        public bool LongEntry { get; set; }

        /// <summary>
        /// Short entry signal
        /// </summary>
        public bool ShortEntry { get; set; }

        /// <summary>
        /// Long exit signal (closes long position)
        /// </summary>
        public bool LongExit { get; set; }

        /// <summary>
        /// Short exit signal (closes short position)
        /// </summary>
        public bool ShortExit { get; set; }

        /// <summary>
        /// Stop loss triggered
        /// </summary>
        public bool StopLossTriggered { get; set; }

        /// <summary>
        /// Specific price for long entry (null = use close)
        /// </summary>
        public double? LongEntryPrice { get; set; }

        /// <summary>
        /// Specific price for short entry (null = use close)
        /// </summary>
        public double? ShortEntryPrice { get; set; }

        /// <summary>
        /// Specific price for long exit (null = use timing-based)
        /// </summary>
        public double? LongExitPrice { get; set; }

        /// <summary>
        /// Specific price for short exit (null = use timing-based)
        /// </summary>
        public double? ShortExitPrice { get; set; }

        /// <summary>
        /// Reason for long entry
        /// </summary>
        public string? LongEntryReason { get; set; }

        /// <summary>
        /// Reason for short entry
        /// </summary>
        public string? ShortEntryReason { get; set; }

        /// <summary>
        /// Reason for long exit
        /// </summary>
        public string? LongExitReason { get; set; }

        /// <summary>
        /// Reason for short exit
        /// </summary>
        public string? ShortExitReason { get; set; }

        /// <summary>
        /// Execution timing source for long entry (null = framework default)
        /// </summary>
        public ExecutionTiming? LongEntryTiming { get; set; }

        /// <summary>
        /// Execution timing source for long exit (null = framework default)
        /// </summary>
        public ExecutionTiming? LongExitTiming { get; set; }

        /// <summary>
        /// Execution timing source for short entry (null = framework default)
        /// </summary>
        public ExecutionTiming? ShortEntryTiming { get; set; }

        /// <summary>
        /// Execution timing source for short exit (null = framework default)
        /// </summary>
        public ExecutionTiming? ShortExitTiming { get; set; }

        /// <summary>
        /// True if this packet contains a long-to-short reversal (exit long + enter short)
        /// </summary>
        public bool HasLongToShortReversal => LongExit && ShortEntry;

        /// <summary>
        /// True if this packet contains a short-to-long reversal (exit short + enter long)
        /// </summary>
        public bool HasShortToLongReversal => ShortExit && LongEntry;

        /// <summary>
        /// True if this packet contains any reversal (either direction)
        /// </summary>
        public bool HasAnyReversal => HasLongToShortReversal || HasShortToLongReversal;

        /// <summary>
        /// True if this packet has conflicting entry signals (both long and short)
        /// </summary>
        public bool HasConflictingEntries => LongEntry && ShortEntry;

        /// <summary>
        /// Clears all signals, prices and reasons
        /// </summary>
        public void Clear()
        {
            // The reversal and conflict properties are computed from these flags, so they read
            // false after clearing.
            LongEntry = ShortEntry = LongExit = ShortExit = StopLossTriggered = false;
            // With the prices null again, entries fall back to the close and exits to timing-based
            // prices.
            LongEntryPrice = ShortEntryPrice = LongExitPrice = ShortExitPrice = null;
            // The four timing properties are not reset here; they keep the values they held before
            // Clear.
            LongEntryReason = ShortEntryReason = LongExitReason = ShortExitReason = null;
        }
    }
}
