/*
 * Precomputes moving-average crossover flags over the full data and turns them into entry, exit
 * and reversal signals for the bar at the end of the history passed to GenerateSignals. Initialize
 * must run first: it builds fast and slow averages, each an SMA, EMA or HMA, and marks for every
 * bar whether the fast average crossed above or below the slow one. GenerateSignals looks the
 * flags up by index and gives an optional percentage stop loss priority over crossings. It then
 * applies LSB and the base class side filters before any entry or reversal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Models;
using Skender.Stock.Indicators;

namespace BrivaNex.Backtest
{
    /// <summary>
    /// MA Crossover Signal Generator Strategy
    /// Generates long/short signals based on moving average crossovers.
    /// Supports SMA, EMA, and HMA.
    /// Parameters:
    ///   - FastPeriod: Fast MA period
    ///   - SlowPeriod: Slow MA period
    ///   - FastMAType: 0=SMA, 1=EMA, 2=HMA
    ///   - SlowMAType: 0=SMA, 1=EMA, 2=HMA
    ///   - LSB: 0=both, 1=long only, -1=short only
    ///   - StopLossPercent: stop loss percentage
    /// Long: Fast MA crosses above Slow MA
    /// Short: Fast MA crosses below Slow MA
    /// </summary>
    public class MACrossoverSignalStrategy : StrategyBase
    {
        private readonly int _fastPeriod;
        private readonly int _slowPeriod;
        private readonly int _fastMAType;
        private readonly int _slowMAType;
        private readonly int _lsb;
        /// <summary>
        /// Null when StopLossPercent is not positive, which disables the stop check and
        /// GetStopLoss.
        /// </summary>
        private readonly TradeSignalsStopLoss? _sl;
        
        private List<double>? _fastMA;
        private List<double>? _slowMA;
        /// <summary>
        /// Per-bar flags aligned with the data passed to Initialize; for any one bar, at most one
        /// of the two is true.
        /// </summary>
        private List<bool>? _bullishCross;
        private List<bool>? _bearishCross;

        public MACrossoverSignalStrategy(int FastPeriod, int SlowPeriod, int FastMAType = 1, int SlowMAType = 1, int LSB = 0, double StopLossPercent = 0)
        {
            _fastPeriod = FastPeriod;
            _slowPeriod = SlowPeriod;
            _fastMAType = FastMAType;
            _slowMAType = SlowMAType;
            _lsb = LSB;
            _sl = StopLossPercent > 0
                ? new TradeSignalsStopLoss(
                      StopLossType.Percentage,
                      StopLossMethod.CloseOnly,
                      StopLossPercent,
                      0)
                : null;
        }

        public override bool EntryAtClose => false;
        public override bool ExitAtClose => false;
        public override bool RescheduleOnExitAtClose => false;
        public override int MinimumHoldBars => 0;
        public override int LSB => _lsb;

        public override void Initialize(List<MarketData> fullData)
        {
            // Both averages come from the same quotes, and the library returns one result per
            // quote, so the two lists have equal length.
            var quotes = fullData.ToQuote();
            
            _fastMA = CalculateMovingAverage(quotes, _fastPeriod, _fastMAType);
            _slowMA = CalculateMovingAverage(quotes, _slowPeriod, _slowMAType);
            
            // Initialize crossover tracking
            int count = _fastMA.Count;
            // The constructor argument only reserves capacity; the loop below adds the false
            // entries so the crossover loop can assign by index.
            _bullishCross = new List<bool>(count);
            _bearishCross = new List<bool>(count);
            
            for (int i = 0; i < count; i++)
            {
                _bullishCross.Add(false);
                _bearishCross.Add(false);
            }

            // Calculate crossovers
            for (int i = 1; i < count; i++)
            {
                // Starts at index 1 because each cross compares with the prior bar, so index 0
                // stays false. Example: fast 99.8 against slow 100, then 100.2 against 100.1,
                // marks a bullish cross.
                double prevFast = _fastMA[i - 1];
                double prevSlow = _slowMA[i - 1];
                double currFast = _fastMA[i];
                double currSlow = _slowMA[i];

                // A NaN from either average's warm-up leaves both flags false, so no cross fires
                // until both averages exist on two consecutive bars.
                if (!double.IsNaN(prevFast) && !double.IsNaN(prevSlow) && !double.IsNaN(currFast) && !double.IsNaN(currSlow))
                {
                    // Bullish cross: fast MA crosses above slow MA
                    _bullishCross[i] = prevFast <= prevSlow && currFast > currSlow;
                    
                    // Bearish cross: fast MA crosses below slow MA  
                    _bearishCross[i] = prevFast >= prevSlow && currFast < currSlow;
                }
            }
        }

        private List<double> CalculateMovingAverage(IEnumerable<Skender.Stock.Indicators.Quote> quotes, int period, int maType)
        {
            switch (maType)
            {
                case 0: // SMA
                    // Null warm-up results become NaN so the cross loop can skip them.
                    return quotes.GetSma(period).Select(r => r.Sma ?? double.NaN).ToList();
                case 1: // EMA
                    return quotes.GetEma(period).Select(r => r.Ema ?? double.NaN).ToList();
                case 2: // HMA
                    return quotes.GetHma(period).Select(r => r.Hma ?? double.NaN).ToList();
                default:
                    // An unsupported type stops Initialize with this exception.
                    throw new ArgumentException($"Invalid MA type: {maType}. Valid values are 0 (SMA), 1 (EMA), 2 (HMA)");
            }
        }

        /// <summary>
        /// Only feeds the reason strings attached to signals.
        /// </summary>
        private string GetMATypeName(int maType)
        {
            return maType switch
            {
                0 => "SMA",
                1 => "EMA", 
                2 => "HMA",
                _ => "Unknown"
            };
        }

        public override SignalPacket GenerateSignals(
            List<MarketData> history,
            MarketData       currentBar,
            Trade?           openTrade)
        {
            var sig = new SignalPacket();
            int i = history.Count - 1;

            // Returns an empty packet before Initialize, or when the history is longer than the
            // precomputed data.
            if (i < 0 || _bullishCross == null || _bearishCross == null || 
                i >= _bullishCross.Count || i >= _bearishCross.Count)
                return sig;

            bool bullishSignal = _bullishCross[i];
            bool bearishSignal = _bearishCross[i];

            // ------------ exit / reversal handling ------------
            if (openTrade != null)
            {
                // The stop is checked on every bar with a trade open, whether or not a crossing
                // occurred.
                if (_sl?.IsStopLossTriggered(history, currentBar, openTrade) == true)
                {
                    // Stop loss takes priority
                    if (openTrade.PositionType == PositionType.Long)
                    {
                        sig.LongExit = true;
                        sig.LongExitReason = "Stop loss triggered";
                    }
                    else
                    {
                        sig.ShortExit = true;
                        sig.ShortExitReason = "Stop loss triggered";
                    }
                    return sig;
                }

                if (openTrade.PositionType == PositionType.Long)
                {
                    // Exit long on bearish signal
                    if (bearishSignal)
                    {
                        sig.LongExit = true;
                        sig.LongExitReason = $"Bearish MA crossover";

                        // Check for reversal to short
                        if (_lsb != 1)  // Can reverse to short if not long-only
                        {
                            // If the short filter blocks the reversal, the long exit stays set and
                            // only the exit happens.
                            if (!CheckShortFilter(i))
                                return sig;

                            sig.ShortEntry = true;
                            sig.ShortEntryReason = $"Reversal from long ({GetMATypeName(_fastMAType)} crossed below {GetMATypeName(_slowMAType)})";
                        }
                    }
                }
                else // short trade open
                {
                    // Exit short on bullish signal
                    if (bullishSignal)
                    {
                        sig.ShortExit = true;
                        sig.ShortExitReason = $"Bullish MA crossover";

                        // Check for reversal to long
                        if (_lsb != -1)  // Can reverse to long if not short-only
                        {
                            // If the long filter blocks the reversal, the short exit still stands.
                            if (!CheckLongFilter(i))
                                return sig;

                            sig.LongEntry = true;
                            sig.LongEntryReason = $"Reversal from short ({GetMATypeName(_fastMAType)} crossed above {GetMATypeName(_slowMAType)})";
                        }
                    }
                }
            }
            else
            {
                // flat – look for new entries
                if (bullishSignal && _lsb != -1)
                {
                    // Returning early is harmless here because a bar never carries both flags.
                    if (!CheckLongFilter(i))
                        return sig;

                    sig.LongEntry = true;
                    sig.LongEntryReason = $"Bullish MA cross ({GetMATypeName(_fastMAType)} > {GetMATypeName(_slowMAType)})";
                }

                if (bearishSignal && _lsb != 1)
                {
                    if (!CheckShortFilter(i))
                        return sig;

                    sig.ShortEntry = true;
                    sig.ShortEntryReason = $"Bearish MA cross ({GetMATypeName(_fastMAType)} < {GetMATypeName(_slowMAType)})";
                }
            }

            return sig;
        }

        // not used since we generate signals directly
        public override bool EnterLong(List<MarketData> history, MarketData currentBar) => false;
        public override bool EnterShort(List<MarketData> history, MarketData currentBar) => false;
        public override bool ExitLong(List<MarketData> history, MarketData currentBar, Trade openTrade) => false;
        public override bool ExitShort(List<MarketData> history, MarketData currentBar, Trade openTrade) => false;

        /// <summary>
        /// Null when no stop loss is configured.
        /// </summary>
        public override double? GetStopLoss(MarketData bar, PositionType pos)
            => _sl?.GetInitialStopLoss(bar, pos);
    }
}
