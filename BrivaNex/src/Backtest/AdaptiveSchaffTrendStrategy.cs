using System;
using System.Collections.Generic;
using BrivaNex.Models;

namespace BrivaNex.Backtest
{
    /// <summary>
    /// Adaptive Schaff Trend strategy.
    /// Long entry when Schaff Trend crosses above support level; exit when it falls below resistance.
    /// Short entry when Schaff Trend crosses below resistance; exit when it rises above support.
    /// </summary>
    public class AdaptiveSchaffTrendStrategy : StrategyBase
    {
        // ---------- parameters ----------
        private readonly double _winMult;          // Windowing multiplier
        private readonly double _ratioX;           // Scaling ratio for Schaff Trend
        private readonly int _smoothPeriod;        // Smoothing period
        private readonly double _supportLevel;     // Support level (long entry trigger)
        private readonly double _resistanceLevel;  // Resistance level (short entry trigger)
        private readonly bool _meanReversionMode;  // true = enter on crossing; false = enter on trend confirmation
        private readonly int _lsb;
        private readonly TradeSignalsStopLoss? _sl;

        // ---------- indicator ----------
        private List<double>? _schTrendValues;     // Schaff Trend series

        public AdaptiveSchaffTrendStrategy(
            double WinMult = 2.0,
            double RatioX = 0.5,
            int SmoothPeriod = 3,
            double SupportLevel = 25.0,
            double ResistanceLevel = 75.0,
            bool MeanReversionMode = true,
            int LSB = 0,
            double StopLossPercent = 0.0)
        {
            _winMult = WinMult;
            _ratioX = RatioX;
            _smoothPeriod = SmoothPeriod;
            _supportLevel = SupportLevel;
            _resistanceLevel = ResistanceLevel;
            _meanReversionMode = MeanReversionMode;
            _lsb = LSB;
            _sl = StopLossPercent > 0
                ? new TradeSignalsStopLoss(StopLossType.Percentage, StopLossMethod.CloseOnly, StopLossPercent, 0)
                : null;
        }

        public override bool EntryAtClose => false;
        public override bool ExitAtClose => false;
        public override bool RescheduleOnExitAtClose => false;
        public override int MinimumHoldBars => 0;

        public override void Initialize(List<MarketData> fullData)
        {
            // Calculate the Schaff Trend series using the existing IndicatorCalculator method
            var result = IndicatorCalculator.CalculateAdaptiveSchaffTrend(
                fullData.ToQuote(),
                _ratioX,
                _smoothPeriod,
                _supportLevel,
                _resistanceLevel);

            // A missing key leaves an empty list, so TryGetSchaffValues fails on every bar and no
            // signal ever fires.
            _schTrendValues = result.ContainsKey("SchTrend") ? result["SchTrend"] : new List<double>();
        }

        // Helper to safely get three consecutive valid values
        private bool TryGetSchaffValues(int i, out double schaff0, out double schaff1, out double schaff2)
        {
            // Needs i >= 2 and three non-NaN values at i, i-1 and i-2; otherwise the caller emits
            // nothing.
            schaff0 = schaff1 = schaff2 = 0;
            if (_schTrendValues == null) return false;
            if (i < 2 || i >= _schTrendValues.Count) return false;
            schaff0 = _schTrendValues[i];
            schaff1 = _schTrendValues[i - 1];
            schaff2 = _schTrendValues[i - 2];
            return !(double.IsNaN(schaff0) || double.IsNaN(schaff1) || double.IsNaN(schaff2));
        }

        public override bool EnterLong(List<MarketData> hist, MarketData bar)
        {
            // LSB gates entries only; the exits do not check it.
            if (_lsb == -1) return false;

            int i = hist.Count - 1;
            // Example: support 25, previous 24 and current 26 is a mean-reversion entry; in trend
            // mode 20, 22, 30 enters since all three rise and 30 is above 25.
            if (!TryGetSchaffValues(i, out double s, out double s1, out double s2)) return false;
            if (!CheckLongFilter(i)) return false;

            // Mean reversion: cross above support level
            if (_meanReversionMode)
                return s > _supportLevel && s1 <= _supportLevel;

            // Trend confirmation: three consecutive rising values and above support
            return s > s1 && s1 > s2 && s > _supportLevel;
        }

        public override bool EnterShort(List<MarketData> hist, MarketData bar)
        {
            if (_lsb == 1) return false;

            int i = hist.Count - 1;
            if (!TryGetSchaffValues(i, out double s, out double s1, out double s2)) return false;
            if (!CheckShortFilter(i)) return false;

            // Mean reversion: cross below resistance level
            if (_meanReversionMode)
                return s < _resistanceLevel && s1 >= _resistanceLevel;

            // Trend confirmation: three consecutive falling values and below resistance
            return s < s1 && s1 < s2 && s < _resistanceLevel;
        }

        public override bool ExitLong(List<MarketData> hist, MarketData bar, Trade open)
        {
            if (open.PositionType != PositionType.Long) return false;
            // Checked before the indicator values, so the stop still works while Schaff values are
            // unavailable.
            if (_sl?.IsStopLossTriggered(hist, bar, open) == true) return true;

            int i = hist.Count - 1;
            if (!TryGetSchaffValues(i, out double s, out double s1, out double s2)) return false;

            // Mean reversion: crossing below resistance while previous bar was above
            if (_meanReversionMode)
                return s < _resistanceLevel && s1 >= _resistanceLevel;

            // Trend reversal: three consecutive falling values
            return s < s1 && s1 < s2;
        }

        public override bool ExitShort(List<MarketData> hist, MarketData bar, Trade open)
        {
            if (open.PositionType != PositionType.Short) return false;
            if (_sl?.IsStopLossTriggered(hist, bar, open) == true) return true;

            int i = hist.Count - 1;
            if (!TryGetSchaffValues(i, out double s, out double s1, out double s2)) return false;

            // Mean reversion: crossing above support while previous bar was below
            if (_meanReversionMode)
                return s > _supportLevel && s1 <= _supportLevel;

            // Trend reversal: three consecutive rising values
            return s > s1 && s1 > s2;
        }

        public override double? GetStopLoss(MarketData bar, PositionType pos) =>
            _sl?.GetInitialStopLoss(bar, pos);
    }
}
