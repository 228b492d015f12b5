/*
 * Walk-forward selection of one entry rule per trading day from a fixed list of ADX/DI rules.
 * Initialize must run before any Enter or Exit call: it computes indicators over the full data
 * and, at each day end, scores every rule on the trailing in-sample bars, storing the winner under
 * the next date present in the data. The Enter and Exit overrides look up the rule for the bar's
 * date and read its signal at the last history index; a date with no stored rule never trades.
 * Exits reuse the opposite side's entry signal of that same rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Models;

namespace BrivaNex.Backtest
{
    public class ADXRulesWfoStrategy : StrategyBase
    {
        private readonly int _adxPeriod;
        private readonly int _forecastLength;
        private readonly int _inSample;      // optimization window in bars
        /// <summary>
        /// -1 blocks longs and +1 blocks shorts in EnterLong/EnterShort; any other value allows
        /// both.
        /// </summary>
        private readonly int _lsb;
        private readonly TimeSpan _entryTime;
        private readonly TimeSpan _exitTime;

        private List<MarketData> _data;
        private TimeSpan _barInterval;
        private IndicatorSet _indicators;
        private List<ILogicRule> _rules;
        /// <summary>
        /// Keys are calendar dates with no time part; filled once by RunDailyOptimization and only
        /// read afterwards.
        /// </summary>
        private Dictionary<DateTime, ILogicRule> _bestRuleByDate
            = new Dictionary<DateTime, ILogicRule>();

        public ADXRulesWfoStrategy(
            int    AdxPeriod,
            int    ForecastLength,
            int    InSample,
            int    LSB,
            string EntryTimeStr,
            string ExitTimeStr)
        {
            _adxPeriod     = AdxPeriod;
            _forecastLength= ForecastLength;
            _inSample      = InSample;
            _lsb           = LSB;
            // TimeSpan.Parse throws FormatException on text it cannot read, so a bad time string
            // fails at construction.
            _entryTime     = TimeSpan.Parse(EntryTimeStr);
            _exitTime      = TimeSpan.Parse(ExitTimeStr);

            // List order matters: OptimizeRule keeps the earliest rule on a score tie and falls
            // back to _rules[0].
            _rules = new List<ILogicRule>
            {
                // the 12 rules:
                new PlusDIOverMinusDI(),
                new PlusDIOverADX(),
                new ADXCrossesForecast(),
                new PlusDIAboveThreshold(),
                new ADXAboveThreshold(),
                new ADXBelowThreshold(),
                new PlusDICrossesMinusDIForecast(),
                new ADXCrossesPlusDIForecast(),
                new ADXSlopeUp(),
                new ADXSlopeDown(),
                new PlusDIOverMinusDI_And_ADXOverForecast(),
                new PlusDIOverADX_And_ADXAboveThreshold()
            };
        }

        public override bool EntryAtClose => false;
        public override bool ExitAtClose  => false;
        public override TimeSpan? TradingStartTime => _entryTime;
        public override TimeSpan? TradingEndTime   => _exitTime;
        public override bool ExitAtEndOfDay => true;

        public override void Initialize(List<MarketData> fullData)
        {
            _data = fullData;
            if (_data.Count >= 2) 
                _barInterval = _data[1].DateTime - _data[0].DateTime;
            else 
                _barInterval = TimeSpan.FromMinutes(5);

            // Indicators cover the whole series and are indexed by absolute bar position, which
            // the Enter and Exit methods depend on when they read index hist.Count - 1.
            _indicators = IndicatorSet.Calculate(_data, _adxPeriod, _forecastLength);

            // Run in-sample optimization on every day:
            RunDailyOptimization();
        }

        private void RunDailyOptimization()
        {
            int total = _data.Count;
            // everything from index inSample..total-1 is "trading area"
            for (int i = _inSample; i < total - 1; i++)
            {
                var bar  = _data[i];
                var next = _data[i + 1];

                // On end-of-day bars:
                if (bar.DateTime.TimeOfDay == TimeSpan.Parse("15:30:00")
                    || bar.DateTime.Date != next.DateTime.Date)
                {
                    // optimize on in-sample = last inSample bars
                    var optRange = _data.GetRange(i - _inSample + 1, _inSample);
                    // The window is the _inSample bars ending at i inclusive: _inSample 78 and i
                    // 100 take indices 23 to 100.
                    var bestRule = OptimizeRule(optRange);
                    // Keyed by the next later date in the data, so a rule chosen on one day's bars
                    // trades the following day. Days without an entry, including the first ones, never trade.
                    int k = i + 1;
                    while (k < total && _data[k].DateTime.Date == bar.DateTime.Date) k++;
                    // When no later date exists, the rule chosen on the final day is dropped.
                    if (k < total)
                        _bestRuleByDate[_data[k].DateTime.Date] = bestRule;
                }
            }
        }

        // Very simple immediate-entry/immediate-exit optimization:
        private ILogicRule OptimizeRule(List<MarketData> optRange)
        {
            // Seeding with _rules[0] and double.MinValue means the first rule with any finite
            // score replaces the seed, while strict > keeps the earliest of equal scores.
            ILogicRule best = _rules[0];
            double bestScore = double.MinValue;

            foreach (var rule in _rules)
            {
                // Only long signals are scored, so a rule's short side never affects whether it is
                // chosen.
                var longSignals = rule.GenerateEntrySignalsLong(optRange, _indicators);
                double score = Simulate(optRange, longSignals);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = rule;
                }
            }
            return best;
        }

        private double Simulate(
            List<MarketData> bars,
            bool[] entrySignals)
        {
            double pnl = 0;
            int pos = 0;
            double entryPrice = 0;

            // Bars outside [_entryTime, _exitTime) are skipped; the loop ends one bar early so
            // bars[i + 1].Open, the fill price, always exists.
            for (int i = 1; i < bars.Count - 1; i++)
            {
                var t = bars[i].DateTime.TimeOfDay;
                if (t < _entryTime || t >= _exitTime)
                    continue;

                // Signals alternate entry and exit: the first buys at the next open and the next
                // sells there. Signals at bars 5 and 9, with opens 100 at bar 6 and 103 at bar 10,
                // add 3; a position still open at the end adds nothing.
                if (pos == 0 && entrySignals[i])
                {
                    pos = 1;
                    entryPrice = bars[i + 1].Open;
                }
                else if (pos == 1 && entrySignals[i])
                {
                    // sell on next signal
                    pnl += (bars[i + 1].Open - entryPrice);
                    pos = 0;
                }
            }
            return pnl;
        }

        // --- Live entry/exit logic uses the best rule for this bar’s date ---
        public override bool EnterLong(List<MarketData> hist, MarketData bar)
        {
            if (_lsb == -1) return false;  // short-only

            int idx = hist.Count - 1;
            if (idx < 1 
             || !_bestRuleByDate.TryGetValue(bar.DateTime.Date, out var rule))
                return false;
            if (!CheckLongFilter(idx)) return false;

            // Signals are regenerated over the whole history on every call, costing time linear in
            // hist.Count per bar, and only the last element is used.
            var longs = rule.GenerateEntrySignalsLong(hist, _indicators);
            return longs[idx];
        }

        public override bool EnterShort(List<MarketData> hist, MarketData bar)
        {
            if (_lsb == +1) return false;  // long-only

            int idx = hist.Count - 1;
            if (idx < 1 
             || !_bestRuleByDate.TryGetValue(bar.DateTime.Date, out var rule))
                return false;
            if (!CheckShortFilter(idx)) return false;

            var shorts = rule.GenerateEntrySignalsShort(hist, _indicators);
            return shorts[idx];
        }

        public override bool ExitLong(List<MarketData> hist, MarketData bar, Trade open)
        {
            int idx = hist.Count - 1;
            // Unlike entries, exits ignore _lsb and the long/short filters.
            if (idx < 1
             || !_bestRuleByDate.TryGetValue(bar.DateTime.Date, out var rule))
                return false;
            // exit a long whenever current rule's short signal fires
            return rule.GenerateEntrySignalsShort(hist, _indicators)[idx];
        }

        public override bool ExitShort(List<MarketData> hist, MarketData bar, Trade open)
        {
            int idx = hist.Count - 1;
            if (idx < 1
             || !_bestRuleByDate.TryGetValue(bar.DateTime.Date, out var rule))
                return false;
            // exit a short whenever current rule's long signal fires
            return rule.GenerateEntrySignalsLong(hist, _indicators)[idx];
        }
    }
}
