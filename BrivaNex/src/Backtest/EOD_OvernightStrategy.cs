using BrivaNex.Models;
using Skender.Stock.Indicators;

namespace BrivaNex.Backtest
{
    /// <summary>
    /// EOD Overnight strategy:
    /// - Enters LONG (LSB = 1) or SHORT (LSB = -1) at end of day (EntryAtClose = true).
    /// - Signals an exit once the minimum hold of N bars (MinimumHoldBars = N) has passed.
    ///
    /// Property summary:
    ///   EntryAtClose            = true   → entry bar uses close price, not the next bar's open.
    ///   ExitAtClose             = false  → exits at next bar open.
    ///   MinimumHoldBars         = N      → stay in trade for at least N bars before allowing exit.
    /// </summary>
    public class EOD_OvernightStrategy : StrategyBase
    {
        private readonly int _lsb;
        private readonly int _nDays;

        public EOD_OvernightStrategy(int lsb, int nDays = 0)
        {
            _lsb = lsb;
            _nDays = nDays;
        }

        public override int LSB => _lsb;
        public override bool EntryAtClose => true;
        public override bool ExitAtClose => false;
        /// <summary>
        /// The hold length comes only from MinimumHoldBars; GenerateSignals requests an exit on
        /// every bar a trade is open. With the default of 0, the exit is requested on the first bar
        /// after entry.
        /// </summary>
        public override int MinimumHoldBars => _nDays;

        public override void InitializeMetadata(string symbol, DateTime startDate, DateTime endDate, int barCount) { }
        public override void Initialize(List<MarketData> fullData) { }

        public override SignalPacket GenerateSignals(List<MarketData> history, MarketData currentBar, Trade? openTrade)
        {
            var signalPacket = new SignalPacket();
            // Used only to look up the filter result for the current bar.
            int currentIndex = history.Count - 1;

            if (openTrade != null)
            {
                // The exit is signalled regardless of price, so every trade closes once the hold
                // period allows it.
                if (openTrade.PositionType == PositionType.Long)
                {
                    signalPacket.LongExit = true;
                    signalPacket.LongExitReason = $"Minimum hold period ({_nDays} bars) reached";
                }
                else
                {
                    signalPacket.ShortExit = true;
                    signalPacket.ShortExitReason = $"Minimum hold period ({_nDays} bars) reached";
                }
            }
            else
            {
                // Only exactly 1 or -1 enters. An LSB of 0 never opens a trade, although the base
                // class reads 0 as both directions.
                if (_lsb == 1)
                {
                    // A filtered-out bar returns an empty packet, and a later bar may enter
                    // instead.
                    if (!CheckLongFilter(currentIndex)) return signalPacket;
                    signalPacket.LongEntry = true;
                    signalPacket.LongEntryReason = "EOD overnight long entry";
                }
                else if (_lsb == -1)
                {
                    if (!CheckShortFilter(currentIndex)) return signalPacket;
                    signalPacket.ShortEntry = true;
                    signalPacket.ShortEntryReason = "EOD overnight short entry";
                }
            }

            return signalPacket;
        }

        public override bool EnterLong(List<MarketData> history, MarketData currentBar) => false;
        public override bool ExitLong(List<MarketData> history, MarketData currentBar, Trade openTrade) => false;
        public override bool EnterShort(List<MarketData> history, MarketData currentBar) => false;
        public override bool ExitShort(List<MarketData> history, MarketData currentBar, Trade openTrade) => false;
    }
}
