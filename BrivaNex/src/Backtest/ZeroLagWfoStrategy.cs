/*
 * Picks a Zero-Lag length and Voss lead for each trading day, then trades Voss/Zero-Lag crossovers
 * with that pair. For each day, every pair in the configured grid is scored by simulating
 * crossovers over the InSample bars that end at the previous day's last bar at or before the exit
 * time. The best-scoring pair is stored under the next date. Initialize must run before any signal
 * call: it stores the data, infers the bar spacing, fills the indicator caches and then the
 * per-date choices. Live signals read the caches at hist.Count − 1, so hist must be a prefix of
 * the data passed to Initialize.
 */
using BrivaNex.Indicators;
using BrivaNex.Models;

namespace BrivaNex.Backtest
{
    /// <summary>
    /// Walk-forward optimized strategy using Ehlers Zero-Lag indicator.
    /// Uses optimized parameters (Length, Lead) from previous periods to generate
    /// trading signals based on Voss vs ZeroLag crossovers.
    /// </summary>
    public class ZeroLagWfoStrategy : StrategyBase
    {
        /// <summary>
        /// Inclusive bounds of the daily search grid. Every length and every (length, lead) pair is
        /// precomputed over the full data, so a wider grid costs memory and time.
        /// </summary>
        private readonly int _minLength;
        private readonly int _maxLength;
        private readonly int _minLead;
        private readonly int _maxLead;
        private readonly int _inSample;
        /// <summary>
        /// -1 blocks long entries and 1 blocks short entries; the exit methods never check it.
        /// </summary>
        private readonly int _lsb;
        /// <summary>
        /// Parsed with TimeSpan.Parse, so a malformed string throws in the constructor.
        /// </summary>
        private readonly TimeSpan _entryTime;
        private readonly TimeSpan _exitTime;

        private List<MarketData> _data;
        /// <summary>
        /// The gap between the first two bars, or 5 minutes when there are fewer than two bars. It
        /// is used only to recognise the bar that directly follows an exit signal.
        /// </summary>
        private TimeSpan _barInterval;
        /// <summary>
        /// Time and direction of the latest crossover exit. Only one of the two flags is true after
        /// an exit, and the entry methods read them on the next bar.
        /// </summary>
        private DateTime? _lastExitSignalTime;
        private bool _lastExitWasLongOnCrossUnder;
        private bool _lastExitWasShortOnCrossOver;

        /// <summary>
        /// Keyed by the date the pair is used on, which is one day after the window it was scored
        /// on.
        /// </summary>
        private readonly Dictionary<DateTime, (int Length, int Lead)> _bestByDate = new();
        private readonly Dictionary<int, List<double?>> _zeroLagCache = new();
        private readonly Dictionary<(int Length, int Lead), List<double?>> _vossCache = new();

        public ZeroLagWfoStrategy(
            int MinLength,
            int MaxLength,
            int MinLead,
            int MaxLead,
            int InSample,
            int LSB,
            string EntryTimeStr,
            string ExitTimeStr)
        {
            _minLength = MinLength;
            _maxLength = MaxLength;
            _minLead = MinLead;
            _maxLead = MaxLead;
            _inSample = InSample;
            _lsb = LSB;
            _entryTime = TimeSpan.Parse(EntryTimeStr);
            _exitTime = TimeSpan.Parse(ExitTimeStr);
        }

        public override bool EntryAtClose => true;
        public override bool ExitAtClose => true;
        public override TimeSpan? TradingStartTime => _entryTime;
        public override TimeSpan? TradingEndTime => _exitTime;
        public override bool ExitAtEndOfDay => true;

        /// <summary>
        /// PrecomputeIndicators must run before RunDailyOptimization, which indexes the caches
        /// directly and would throw on a missing key.
        /// </summary>
        public override void Initialize(List<MarketData> fullData)
        {
            _data = fullData;

            // Detect interval
            if (fullData.Count >= 2)
                _barInterval = fullData[1].DateTime - fullData[0].DateTime;
            else
                _barInterval = TimeSpan.FromMinutes(5);

            // Precompute Zero-Lag and Voss for all (Length,Lead)
            PrecomputeIndicators();

            // Run daily WFO to pick best (Length,Lead) for the next day
            RunDailyOptimization();
        }

        private void RunDailyOptimization()
        {
            var dates = _data
                .Select(b => b.DateTime.Date)
                .Distinct()
                .OrderBy(d => d)
                .ToList();

            // The last date is skipped because no later date exists to receive its result.
            for (int i = 0; i < dates.Count - 1; i++)
            {
                var today = dates[i];
                var nextDay = dates[i + 1];

                // The day's last bar at or before the exit time. Days with no such bar get no
                // parameters, so they produce no signals.
                var exitBar = _data
                    .Where(b => b.DateTime.Date == today && b.DateTime.TimeOfDay <= _exitTime)
                    .OrderByDescending(b => b.DateTime.TimeOfDay)
                    .FirstOrDefault();

                if (exitBar == null)
                    continue;

                // A linear scan of the full data for each day.
                int idxExit = _data.IndexOf(exitBar);

                // skip if we don't yet have _inSample bars up to idxExit
                if (idxExit < _inSample - 1)
                    continue;

                // Example: with InSample 100 and idxExit 150, startIdx is 51 and the window covers
                // bars 51 through 150.
                int startIdx = idxExit - _inSample + 1;
                var window = _data.GetRange(startIdx, _inSample);

                // The strict > comparison below means a tie keeps the earlier pair, which is the
                // smaller length and then the smaller lead. If MinLength exceeds MaxLength, the
                // minimums stay as the choice, but they are not cached, so GetIndicatorValues
                // later yields nothing.
                double bestPnl = double.MinValue;
                int bestLength = _minLength;
                int bestLead = _minLead;

                for (int length = _minLength; length <= _maxLength; length++)
                {
                    var zlAll = _zeroLagCache[length];
                    // The slices line up index for index with the window. They are cut from series
                    // computed over the whole history, so warm-up nulls appear only near the start
                    // of the data.
                    var zlWindow = zlAll.Skip(startIdx).Take(_inSample).ToList();

                    for (int lead = _minLead; lead <= _maxLead; lead++)
                    {
                        var vossAll = _vossCache[(length, lead)];
                        var vossWindow = vossAll.Skip(startIdx).Take(_inSample).ToList();

                        double pnl = Simulate(window, zlWindow, vossWindow);
                        if (pnl > bestPnl)
                        {
                            bestPnl = pnl;
                            bestLength = length;
                            bestLead = lead;
                        }
                    }
                }

                _bestByDate[nextDay] = (bestLength, bestLead);
            }
        }

        /// <summary>
        /// Builds one Zero-Lag list per length and one Voss list per (length, lead). For example,
        /// lengths 10 to 20 with leads 1 to 3 give 11 and 33 lists, each as long as the data.
        /// </summary>
        private void PrecomputeIndicators()
        {
            // Build ZeroLag series for Lengths
            for (int L = _minLength; L <= _maxLength; L++)
                _zeroLagCache[L] = EhlersIndicators.ComputeZeroLag(_data, L);

            // Build Voss for each (Length,Lead) using its ZL
            for (int L = _minLength; L <= _maxLength; L++)
            {
                for (int M = _minLead; M <= _maxLead; M++)
                {
                    var zl = _zeroLagCache[L];
                    var voss = EhlersIndicators.ComputeVoss(zl, M);
                    _vossCache[(L, M)] = voss;
                }
            }
        }

        /// <summary>
        /// Scores one parameter pair in price points over a window. It starts at index 1 because
        /// every crossover compares a bar with the one before it. Nulls are read as 0.
        /// </summary>
        private double Simulate(
            List<MarketData> bars,
            List<double?> filt,
            List<double?> signal)
        {
            double pnl = 0;
            int position = 0;
            double entry = 0;
            DateTime? currentDay = null;

            for (int i = 1; i < bars.Count; i++)
            {
                var bar = bars[i];

                // Reset position state on new day
                if (currentDay == null || bar.DateTime.Date != currentDay)
                {
                    // A position still open when a new day starts is set flat without adding its
                    // result to pnl.
                    if (currentDay != null)
                        position = 0;

                    currentDay = bar.DateTime.Date;
                }

                var t = bar.DateTime.TimeOfDay;
                // Bars outside the entry-to-exit window are skipped. Unlike the live helpers, this
                // simulation uses strict < and > for the previous bar, so an exact tie on the
                // previous bar does not count here.
                if (t < _entryTime || t >= _exitTime)
                    continue;

                double v0 = filt[i] ?? 0;
                double v1 = filt[i - 1] ?? 0;
                double s0 = signal[i] ?? 0;
                double s1 = signal[i - 1] ?? 0;
                if (double.IsNaN(v0) || double.IsNaN(v1) || double.IsNaN(s0) || double.IsNaN(s1))
                    continue;

                // Fills and pnl use the close of the bar whose values made the signal, as live
                // trades do, in price points. An exit and a new entry never happen on the same bar.
                if (position == 0)
                {
                    // Enter long on Voss crossover Zero-Lag (upward)
                    if (s1 < v1 && s0 > v0)
                    {
                        // Example: a long entry at close 100 that is exited at close 103 adds 3 to
                        // pnl.
                        position = 1;
                        entry = bar.Close;
                    }
                    // Enter short on Voss crossunder Zero-Lag (downward)
                    else if (s1 > v1 && s0 < v0)
                    {
                        position = -1;
                        entry = bar.Close;
                    }
                }
                else if (position == 1 && s1 > v1 && s0 < v0)
                {
                    // Exit long on Voss crossdown
                    pnl += bar.Close - entry;
                    // Going flat here means the opposite entry can only start on a later bar.
                    position = 0;
                }
                else if (position == -1 && s1 < v1 && s0 > v0)
                {
                    // Exit short on Voss crossup
                    pnl += entry - bar.Close;
                    position = 0;
                }
            }

            return pnl;
        }

        /// <summary>
        /// Returns true on a fresh crossover. When LSB is 0, it also returns true on the bar one
        /// interval after a short was closed by a crossover.
        /// </summary>
        public override bool EnterLong(List<MarketData> hist, MarketData bar)
        {
            if (_lsb == -1)
                return false; // LSB=-1 means short only

            var cross = VossCrossesOverZeroLag(hist, bar);
            // Example: with 5-minute bars, a short exit signal at 10:00 lets this return true at
            // 10:05 even without a new crossover.
            bool entrySameBarAsExit =
                _lsb == 0 &&
                _lastExitSignalTime != null &&
                _lastExitSignalTime.Value.Add(_barInterval) == bar.DateTime &&
                _lastExitWasShortOnCrossOver;
            return cross || entrySameBarAsExit;
        }

        public override bool EnterShort(List<MarketData> hist, MarketData bar)
        {
            if (_lsb == 1)
                return false; // LSB=1 means long only

            var cross = VossCrossesUnderZeroLag(hist, bar);
            bool entrySameBarAsExit =
                _lsb == 0 &&
                _lastExitSignalTime != null &&
                _lastExitSignalTime.Value.Add(_barInterval) == bar.DateTime &&
                _lastExitWasLongOnCrossUnder;
            return cross || entrySameBarAsExit;
        }

        public override bool ExitLong(List<MarketData> hist, MarketData bar, Trade open)
        {
            // Records the exit so EnterShort can act on the next bar. The second flag is cleared
            // so a stale direction cannot trigger.
            var cross = VossCrossesUnderZeroLag(hist, bar);
            if (cross)
            {
                _lastExitSignalTime = bar.DateTime;
                _lastExitWasLongOnCrossUnder = cross;
                _lastExitWasShortOnCrossOver = !cross;
            }
            return cross;
        }

        public override bool ExitShort(List<MarketData> hist, MarketData bar, Trade open)
        {
            // Mirror of ExitLong. It records a short exit so EnterLong can follow on the next bar.
            var cross = VossCrossesOverZeroLag(hist, bar);
            if (cross)
            {
                _lastExitSignalTime = bar.DateTime;
                _lastExitWasShortOnCrossOver = cross;
                _lastExitWasLongOnCrossUnder = !cross;
            }
            return cross;
        }

        // ─── Inline Helpers ──────────────────────────────────────────────────────────

        private bool VossCrossesOverZeroLag(List<MarketData> hist, MarketData bar)
        {
            var (voss, zl) = GetIndicatorValues(hist, bar);
            if (voss == null || zl == null)
                return false;
            // A tie on the previous bar still counts as a cross here.
            return voss.Value.prev <= zl.Value.prev && voss.Value.curr > zl.Value.curr;
        }

        private bool VossCrossesUnderZeroLag(List<MarketData> hist, MarketData bar)
        {
            var (voss, zl) = GetIndicatorValues(hist, bar);
            if (voss == null || zl == null)
                return false;
            return voss.Value.prev >= zl.Value.prev && voss.Value.curr < zl.Value.curr;
        }

        /// <summary>
        /// Returns (prevVoss, currVoss) and (prevZeroLag, currZeroLag),
        /// looking up our cached ZeroLag and Voss using the stored best (Length,Lead).
        /// </summary>
        private (
            (double prev, double curr)? voss,
            (double prev, double curr)? zl) GetIndicatorValues(List<MarketData> hist, MarketData bar)
        {
            // The bar index in the full data, which assumes hist starts at the same first bar as
            // the data given to Initialize.
            int idx = hist.Count - 1;
            if (idx < 1)
                return (null, null);

            // A date without a stored pair gets no values. This always includes the first date,
            // and any date whose previous day lacked a full window.
            if (!_bestByDate.TryGetValue(bar.DateTime.Date, out var best))
                return (null, null);

            if (!_zeroLagCache.TryGetValue(best.Length, out var zlAll))
                return (null, null);
            if (!_vossCache.TryGetValue((best.Length, best.Lead), out var vossAll))
                return (null, null);

            if (idx >= zlAll.Count || idx >= vossAll.Count)
                return (null, null);

            // Missing values are read as 0, so a warm-up null can still appear to cross.
            double fPrev = zlAll[idx - 1] ?? 0;
            double sPrev = vossAll[idx - 1] ?? 0;
            double fCurr = zlAll[idx] ?? 0;
            double sCurr = vossAll[idx] ?? 0;

            if (double.IsNaN(fPrev) || double.IsNaN(sPrev) ||
                double.IsNaN(fCurr) || double.IsNaN(sCurr))
            {
                return (null, null);
            }

            // The Voss pair comes first and the Zero-Lag pair second, and both crossover helpers
            // destructure them in that order.
            return ((sPrev, sCurr), (fPrev, fCurr));
        }
    }
}
