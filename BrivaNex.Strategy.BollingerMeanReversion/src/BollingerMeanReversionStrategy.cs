/*
 * Runs a Bollinger Band mean-reversion strategy for the backtester. Initialize computes Bollinger
 * Bands, a slower SMA and an ATR once over the full data set. Each later entry, exit and indicator
 * call reads those cached series at the position of the latest bar in history. Entries fade a
 * previous close outside the band only when the band's middle line sits on the matching side of
 * the slow SMA. Exits fire on a return past the middle line, on a losing trade held too long, or
 * on an ATR distance against the entry price. Initialize must run first, since until then the
 * cached lists are null and every signal method returns false or null.
 */
using BrivaNex.Backtest;
using BrivaNex.Models;
using Skender.Stock.Indicators;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivaNex.Strategy.BollingerMeanReversion
{
    public class BollingerMeanReversionStrategy : StrategyBase
    {
        private readonly int _lsb;
        private readonly int _length;
        /// <summary>
        /// Standard-deviation multiplier that sets the band width.
        /// </summary>
        private readonly double _mult;
        /// <summary>
        /// Bar count after which a trade still below its entry price (above it for shorts) is
        /// closed.
        /// </summary>
        private readonly int _timeExit;
        /// <summary>
        /// Multiple of the current ATR that sets the stop distance from the entry price.
        /// </summary>
        private readonly double _atrMult;

        /// <summary>
        /// Filled by Initialize and indexed like the data passed to it, so index i matches
        /// history[i] only when history starts at the same first bar.
        /// </summary>
        private List<BollingerBandsResult>? _bb;
        /// <summary>
        /// Its values stay null until five times the band length has passed (100 bars for the
        /// default 20), so no entry can fire before then.
        /// </summary>
        private List<SmaResult>? _bbLineSlow;
        private List<AtrResult>? _atr;

        /// <summary>
        /// Only stores parameters, because the indicators need the full data that arrives later in
        /// Initialize.
        /// </summary>
        public BollingerMeanReversionStrategy(int LSB, int Length, double Mult, int TimeExit, double AtrMult)
        {
            _lsb = LSB;
            _length = Length;
            _mult = Mult;
            _timeExit = TimeExit;
            _atrMult = AtrMult;
        }

        public override int LSB => _lsb;

        public override void Initialize(List<MarketData> fullData)
        {
            // The series are materialized with ToList so each signal call can index them directly.
            var quotes = fullData.ToQuote();
            _bb = quotes.GetBollingerBands(_length, _mult).ToList();
            _bbLineSlow = quotes.GetSma(_length * 5).ToList();
            // The ATR period is fixed at 5 and does not follow Length.
            _atr = quotes.GetAtr(5).ToList();
        }

        public override bool EnterLong(List<MarketData> history, MarketData currentBar)
        {
            // The base class decides from _lsb whether long entries are allowed, and a false
            // answer ends the check before any indicator lookup.
            if (!ShouldAllowLong(_lsb)) return false;
            if (_bb == null || _bbLineSlow == null) return false;

            int i = history.Count - 1;
            // i must be at least 1 because the rule reads the previous bar's close. An index past
            // the cached series returns false instead of throwing.
            if (i < 1 || i >= _bb.Count || i >= _bbLineSlow.Count) return false;

            // Compares the previous bar's close with the current bar's bands. Example: prevClose
            // 98, lower band 99, middle 105 and slow 102 give a long entry.
            double prevClose = history[i - 1].Close;
            double? bbLower = _bb[i].LowerBand;
            double? bbMid = _bb[i].Sma;
            double? bbSlow = _bbLineSlow[i].Sma;

            // Warm-up bars carry null indicator values, which count as no signal here.
            if (!bbLower.HasValue || !bbMid.HasValue || !bbSlow.HasValue) return false;

            bool belowLower = prevClose < bbLower.Value;
            bool midGreaterThanSlow = bbMid.Value > bbSlow.Value;

            return belowLower && midGreaterThanSlow;
        }

        public override bool ExitLong(List<MarketData> history, MarketData currentBar, Trade openTrade)
        {
            if (_bb == null || _atr == null || openTrade == null) return false;

            int i = history.Count - 1;
            if (i < 1 || i >= _bb.Count || i >= _atr.Count) return false;

            double prevClose = history[i - 1].Close;
            double currentClose = currentBar.Close;
            double? bbMid = _bb[i].Sma;
            double? atrVal = _atr[i].Atr;

            if (!bbMid.HasValue || !atrVal.HasValue) return false;

            // Example stop: entry 100, AtrMult 3 and ATR 2 put the level at 94, so a close of 93.5
            // exits.
            double entryPrice = openTrade.EntryPrice;
            // Assumes EntryIndex counts bars the same way as history. With EntryIndex 40, i 50 and
            // TimeExit 10, a close below entry exits by timeout.
            int barsSinceEntry = i - openTrade.EntryIndex;

            // Exit when price returns to middle band
            if (prevClose > bbMid.Value) return true;

            // Timeout exit for losing trades
            if (currentClose < entryPrice && barsSinceEntry >= _timeExit) return true;

            // ATR-based stop loss
            if (currentClose < entryPrice - (_atrMult * atrVal.Value)) return true;

            // No exit condition held, so the position stays open.
            return false;
        }

        public override bool EnterShort(List<MarketData> history, MarketData currentBar)
        {
            if (!ShouldAllowShort(_lsb)) return false;
            if (_bb == null || _bbLineSlow == null) return false;

            int i = history.Count - 1;
            if (i < 1 || i >= _bb.Count || i >= _bbLineSlow.Count) return false;

            // Mirror of the long rule: prevClose 106 above an upper band of 105, with the middle
            // at 100 below a slow SMA of 102, gives a short entry.
            double prevClose = history[i - 1].Close;
            double? bbUpper = _bb[i].UpperBand;
            double? bbMid = _bb[i].Sma;
            double? bbSlow = _bbLineSlow[i].Sma;

            if (!bbUpper.HasValue || !bbMid.HasValue || !bbSlow.HasValue) return false;

            bool aboveUpper = prevClose > bbUpper.Value;
            bool midBelowSlow = bbMid.Value < bbSlow.Value;

            return aboveUpper && midBelowSlow;
        }

        public override bool ExitShort(List<MarketData> history, MarketData currentBar, Trade openTrade)
        {
            if (_bb == null || _atr == null || openTrade == null) return false;

            int i = history.Count - 1;
            if (i < 1 || i >= _bb.Count || i >= _atr.Count) return false;

            double prevClose = history[i - 1].Close;
            double currentClose = currentBar.Close;
            double? bbMid = _bb[i].Sma;
            double? atrVal = _atr[i].Atr;

            if (!bbMid.HasValue || !atrVal.HasValue) return false;

            // The stop sits above the entry: entry 50, AtrMult 3 and ATR 1 give 53, so a close of
            // 53.2 exits. The timeout applies only while the close is above the entry.
            double entryPrice = openTrade.EntryPrice;
            int barsSinceEntry = i - openTrade.EntryIndex;

            // Exit when price returns to middle band
            if (prevClose < bbMid.Value) return true;

            // Timeout exit for losing trades
            if (currentClose > entryPrice && barsSinceEntry >= _timeExit) return true;

            // ATR-based stop loss
            if (currentClose > entryPrice + (_atrMult * atrVal.Value)) return true;

            return false;
        }

        public override Dictionary<string, double?>? GetEntryIndicators(List<MarketData> history, MarketData currentBar, PositionType positionType)
        {
            if (_bb == null || _bbLineSlow == null || _atr == null) return null;

            int i = history.Count - 1;
            // Unlike the signal methods, i == 0 is accepted because no previous bar is read.
            // Values can still be null during warm-up.
            if (i < 0 || i >= _bb.Count || i >= _bbLineSlow.Count || i >= _atr.Count) return null;

            return new Dictionary<string, double?>
            {
                { "BB_Upper", _bb[i].UpperBand },
                { "BB_Middle", _bb[i].Sma },
                { "BB_Lower", _bb[i].LowerBand },
                { "BB_Slow", _bbLineSlow[i].Sma },
                { "ATR", _atr[i].Atr }
            };
        }

        /// <summary>
        /// Static metadata used to register the strategy. The parameter names are spelled like the
        /// constructor's parameters, and the defaults give Length 20, Mult 2.0, TimeExit 10 and
        /// AtrMult 3.0.
        /// </summary>
        public static StrategyDefinition GetDefinition()
        {
            return new StrategyDefinition
            {
                StrategyKey = "bollinger_mean_reversion_plugin",
                DisplayName = "Bollinger Mean Reversion (Plugin)",
                Description = "Mean reversion strategy using Bollinger Bands with trend filter. Enters when price breaks bands in oversold/overbought territory, but only when trend filter confirms direction. Exits on return to middle band, timeout, or ATR-based stop loss. Converted from MultiCharts.",
                StrategyClass = typeof(BollingerMeanReversionStrategy),
                StrategyType = "Mean Reversion",
                AvailableForScan = true,
                Parameters = new List<StrategyParameter>
                {
                    new StrategyParameter
                    {
                        // The value reaches the constructor as LSB and is then handed to
                        // ShouldAllowLong and ShouldAllowShort.
                        Name = "LSB",
                        Label = "Trade Side (1=Long, -1=Short, 0=Both)",
                        Type = ParameterType.Integer,
                        DefaultValue = 1,
                        OptimizationRange = new ParameterOptimizationRange(min: -1, max: 1, step: 1)
                    },
                    new StrategyParameter
                    {
                        Name = "Length",
                        Label = "Bollinger Band Period",
                        Type = ParameterType.Integer,
                        DefaultValue = 20,
                        OptimizationRange = new ParameterOptimizationRange(min: 10, max: 50, step: 5)
                    },
                    new StrategyParameter
                    {
                        Name = "Mult",
                        Label = "Bollinger Band Multiplier (StdDev)",
                        Type = ParameterType.Double,
                        DefaultValue = 2.0,
                        OptimizationRange = new ParameterOptimizationRange(min: 1.5, max: 3.0, step: 0.5)
                    },
                    new StrategyParameter
                    {
                        Name = "TimeExit",
                        Label = "Timeout Exit (bars for losing trades)",
                        Type = ParameterType.Integer,
                        DefaultValue = 10,
                        OptimizationRange = new ParameterOptimizationRange(min: 5, max: 20, step: 5)
                    },
                    new StrategyParameter
                    {
                        Name = "AtrMult",
                        Label = "ATR Stop Loss Multiplier",
                        Type = ParameterType.Double,
                        DefaultValue = 3.0,
                        OptimizationRange = new ParameterOptimizationRange(min: 2.0, max: 5.0, step: 0.5)
                    }
                }
            };
        }
    }
}
