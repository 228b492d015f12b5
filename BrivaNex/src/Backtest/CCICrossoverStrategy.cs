/*
 * Turns CCI crossings of two fixed levels into entry and exit signals for a backtest. Initialize
 * computes the CCI once over the full series and caches it. GenerateSignals then reads the cached
 * values for the current and previous bar by the current bar's position in history, so history
 * must line up index for index with the data given to Initialize. With a trade open it checks the
 * optional percentage stop first, then the crossing that closes that side; with no trade open it
 * checks the entry crossings, gated by LSB and the base-class filters.
 */
using BrivaNex.Models;
using Skender.Stock.Indicators;

namespace BrivaNex.Backtest
{
    /// <summary>
    /// CCI (Commodity Channel Index) crossover strategy.
    /// Enters long when CCI crosses below oversold level, exits when CCI crosses above overbought level.
    /// Enters short when CCI crosses above overbought level, exits when CCI crosses below oversold level.
    /// </summary>
    public class CCICrossoverStrategy : StrategyBase
    {
        private readonly int _cciPeriod;
        private readonly double _oversoldLevel;
        private readonly double _overboughtLevel;
        /// <summary>
        /// Direction switch: 1 blocks short entries, -1 blocks long entries, and any other value
        /// allows both.
        /// </summary>
        private readonly int _lsb;
        private readonly double _stopLossPercent;
        /// <summary>
        /// Null when the percentage is zero or below, which turns off both the stop check in
        /// GenerateSignals and GetStopLoss.
        /// </summary>
        private readonly TradeSignalsStopLoss? _sl;

        private List<CciResult>? _cciResults;

        public CCICrossoverStrategy(int CciPeriod, double OversoldLevel, double OverboughtLevel, int LSB, double StopLossPercent)
        {
            _cciPeriod = CciPeriod;
            _oversoldLevel = OversoldLevel;
            _overboughtLevel = OverboughtLevel;
            _lsb = LSB;
            _stopLossPercent = StopLossPercent;
            _sl = StopLossPercent > 0
                ? new TradeSignalsStopLoss(StopLossType.Percentage, StopLossMethod.CloseOnly, StopLossPercent, 0)
                : null;
        }

        public override int LSB => _lsb;
        public override bool EntryAtClose => false;
        public override bool ExitAtClose => false;
        public override int MinimumHoldBars => 0;

        public override void InitializeMetadata(string symbol, DateTime startDate, DateTime endDate, int barCount)
        {
            // Drops any cached series, so Initialize must run after this call or every
            // GenerateSignals call returns an empty packet.
            _cciResults = null;
        }

        public override void Initialize(List<MarketData> fullData)
        {
            var quotes = fullData.ToQuote();
            // The library returns one result per quote in the same order, so index i here matches
            // bar i of fullData; bars with no computed value keep a null Cci.
            _cciResults = quotes.GetCci(_cciPeriod).ToList();
        }

        public override SignalPacket GenerateSignals(List<MarketData> history, MarketData currentBar, Trade? openTrade)
        {
            var signalPacket = new SignalPacket();

            int currentIndex = history.Count - 1;
            // A crossing needs a previous bar and a cached value for the current bar; without them
            // the packet goes back with no signals.
            if (_cciResults == null || currentIndex < 1 || currentIndex >= _cciResults.Count)
                return signalPacket;

            var prev = _cciResults[currentIndex - 1];
            var curr = _cciResults[currentIndex];
            if (!prev.Cci.HasValue || !curr.Cci.HasValue) return signalPacket;

            var prevCci = (double)prev.Cci.Value;
            var currCci = (double)curr.Cci.Value;

            if (openTrade != null)
            {
                // Comparing with true treats a null _sl as no stop. A hit returns at once, so no
                // CCI exit is added on that bar.
                if (_sl?.IsStopLossTriggered(history, currentBar, openTrade) == true)
                {
                    if (openTrade.PositionType == PositionType.Long)
                    { signalPacket.LongExit = true; signalPacket.LongExitReason = "Stop loss triggered"; }
                    else
                    { signalPacket.ShortExit = true; signalPacket.ShortExitReason = "Stop loss triggered"; }
                    return signalPacket;
                }

                // The previous value must be strictly on one side and the current value at or past
                // the level. With oversold at -100, prev -90 and curr -110 set cciBelowOversold,
                // but prev -100 and curr -110 do not.
                var cciAboveOverbought = prevCci < _overboughtLevel && currCci >= _overboughtLevel;
                var cciBelowOversold = prevCci > _oversoldLevel && currCci <= _oversoldLevel;

                if (openTrade.PositionType == PositionType.Long)
                {
                    if (cciAboveOverbought)
                    { signalPacket.LongExit = true; signalPacket.LongExitReason = $"CCI crossed above overbought ({_overboughtLevel})"; }
                }
                else
                {
                    if (cciBelowOversold)
                    { signalPacket.ShortExit = true; signalPacket.ShortExitReason = $"CCI crossed below oversold ({_oversoldLevel})"; }
                }
            }
            else
            {
                var cciAboveOverbought = prevCci < _overboughtLevel && currCci >= _overboughtLevel;
                var cciBelowOversold = prevCci > _oversoldLevel && currCci <= _oversoldLevel;

                // A failed long filter returns at once, so the short check below is not reached on
                // that bar.
                if (cciBelowOversold && _lsb != -1)
                {
                    if (!CheckLongFilter(currentIndex)) return signalPacket;
                    signalPacket.LongEntry = true;
                    signalPacket.LongEntryReason = $"CCI crossed below oversold ({_oversoldLevel})";
                }

                if (cciAboveOverbought && _lsb != 1)
                {
                    if (!CheckShortFilter(currentIndex)) return signalPacket;
                    signalPacket.ShortEntry = true;
                    signalPacket.ShortEntryReason = $"CCI crossed above overbought ({_overboughtLevel})";
                }
            }

            return signalPacket;
        }

        public override double? GetStopLoss(MarketData bar, PositionType pos)
            => _sl?.GetInitialStopLoss(bar, pos);

        /// <summary>
        /// These per-side hooks always return false; signals come only from GenerateSignals.
        /// </summary>
        public override bool EnterLong(List<MarketData> history, MarketData currentBar) => false;
        public override bool ExitLong(List<MarketData> history, MarketData currentBar, Trade openTrade) => false;
        public override bool EnterShort(List<MarketData> history, MarketData currentBar) => false;
        public override bool ExitShort(List<MarketData> history, MarketData currentBar, Trade openTrade) => false;
    }
}
