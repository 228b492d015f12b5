using BrivaNex.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivaNex.Backtest
{
    public class UniversalWfoStrategy : StrategyBase
    {
        // Constructor parameters
        private readonly int _minLength;
        private readonly int _maxLength;
        private readonly int _mult;
        private readonly int _inSample;
        private readonly int _lsb;
        private readonly TimeSpan _entryTime;
        private readonly TimeSpan _exitTime;
        private readonly TimeSpan _lastTradeTime;
        private readonly TimeSpan _endTradeTime;
        private readonly TradeSignalsStopLoss? _sl;

        // optimization state
        private readonly Dictionary<DateTime, int> _bestByDate = new();

        // data and bar interval
        private List<MarketData>? _data;
        private TimeSpan _barInterval;

        // Efficient circular arrays for indicator calculation
        private readonly int _maxArraySize;
        private readonly double[] _degapHistory;
        private readonly Dictionary<int, double[]> _momArrays = new();
        private readonly Dictionary<int, double[]> _filtArrays = new();
        private readonly Dictionary<int, double[]> _rmsArrays = new();
        private readonly Dictionary<int, double[]> _rocArrays = new();

        // Cache for precomputed indicator series
        private readonly Dictionary<int, (
            List<double?> mom, List<double?> filt, List<double?> rms, List<double?> roc
        )> _seriesCache = new();

        public UniversalWfoStrategy(
            int MinLength,
            int MaxLength,
            int Mult,
            int InSample,
            int LSB,
            string EntryTimeStr,
            string ExitTimeStr,
            string LastTradeTimeStr = "14:00",
            string EndTradeTimeStr = "15:30",
            double StopLossPercent = 0.0)
        {
            _minLength = MinLength;
            _maxLength = MaxLength;
            _mult = Mult;
            _inSample = InSample;
            _lsb = LSB;
            // TimeSpan.Parse throws on a malformed time string, so bad parameters fail at
            // construction.
            _entryTime = TimeSpan.Parse(EntryTimeStr);
            _exitTime = TimeSpan.Parse(ExitTimeStr);
            _lastTradeTime = TimeSpan.Parse(LastTradeTimeStr);
            _endTradeTime = TimeSpan.Parse(EndTradeTimeStr);
            // A StopLossPercent of zero or below disables the stop, and GetStopLoss then returns
            // null.
            _sl = StopLossPercent > 0
                ? new TradeSignalsStopLoss(StopLossType.Percentage,
                                           StopLossMethod.IntraBar,
                                           StopLossPercent,
                                           0.0)
                : null;

            // Initialize efficient arrays
            _maxArraySize = Math.Max(InSample + MaxLength + 7, Mult * MaxLength + 1); // Add buffer
            _degapHistory = new double[_maxArraySize];

            // One set of arrays is made per length in the inclusive range [MinLength, MaxLength].
            // No sets are made when MinLength > MaxLength.
            for (int length = MinLength; length <= MaxLength; length++)
            {
                _momArrays[length] = new double[_maxArraySize];
                _filtArrays[length] = new double[_maxArraySize];
                _rmsArrays[length] = new double[_maxArraySize];
                _rocArrays[length] = new double[_maxArraySize];
            }
        }

        public override bool EntryAtClose => false;
        public override bool ExitAtClose => false;
        public override TimeSpan? TradingStartTime => _entryTime;
        public override TimeSpan? TradingEndTime => _endTradeTime;
        /// <summary>
        /// Positions are closed at day end because the length used for trading can change from one
        /// date to the next.
        /// </summary>
        public override bool ExitAtEndOfDay => true; // Daily wfo for tomorrow

        /// <summary>
        /// The order here matters: the series cache must be filled before RunDailyOptimization,
        /// which throws if a length is missing from it.
        /// </summary>
        public override void Initialize(List<MarketData> fullData)
        {
            _data = fullData;

            // Calculate bar interval
            _barInterval = fullData.Count >= 2
                ? fullData[1].DateTime - fullData[0].DateTime
                : TimeSpan.FromMinutes(5);

            // Pre-compute all indicator arrays for efficient access
            PrecomputeAllIndicators();

            // Process all data through the stacking arrays
            ProcessAllBars();

            // Precompute the entire optimization sweep once per date
            RunDailyOptimization();
        }

        /// <summary>
        /// Pre-compute all indicator arrays using circular buffers for efficiency
        /// </summary>
        private void PrecomputeAllIndicators()
        {
            // Pre-compute series for each length (needed for optimization)
            for (int length = _minLength; length <= _maxLength; length++)
            {
                var (mom, filt, rms, roc) = PrecomputeSeries(_data, length, _mult);
                _seriesCache[length] = (mom, filt, rms, roc);
            }
        }

        /// <summary>
        /// Process all bars through stacking arrays
        /// </summary>
        private void ProcessAllBars()
        {
            for (int i = 0; i < _data.Count; i++)
            {
                var bar = _data[i];

                // Shift all arrays (stack operation)
                StackArrays();

                // Insert new values at index 0
                _degapHistory[0] = bar.Close;

                // Calculate indicators for current position
                CalculateIndicatorsForCurrentBar(i);
            }
        }

        /// <summary>
        /// Stack arrays by shifting all values down one position
        /// </summary>
        private void StackArrays()
        {
            // Shift degapping history
            for (int i = _maxArraySize - 1; i > 0; i--)
            {
                _degapHistory[i] = _degapHistory[i - 1];
            }

            // Shift all indicator arrays
            for (int length = _minLength; length <= _maxLength; length++)
            {
                var momArray = _momArrays[length];
                var filtArray = _filtArrays[length];
                var rmsArray = _rmsArrays[length];
                var rocArray = _rocArrays[length];

                for (int i = _maxArraySize - 1; i > 0; i--)
                {
                    momArray[i] = momArray[i - 1];
                    filtArray[i] = filtArray[i - 1];
                    rmsArray[i] = rmsArray[i - 1];
                    rocArray[i] = rocArray[i - 1];
                }
            }
        }

        /// <summary>
        /// Calculate indicators for current bar position
        /// </summary>
        private void CalculateIndicatorsForCurrentBar(int barIndex)
        {
            for (int length = _minLength; length <= _maxLength; length++)
            {
                var momArray = _momArrays[length];
                var filtArray = _filtArrays[length];
                var rmsArray = _rmsArrays[length];
                var rocArray = _rocArrays[length];

                int lookback = _mult * length;

                // Momentum calculation
                if (barIndex >= lookback)
                {
                    // The lookback index must stay below _maxArraySize for this read to stay in
                    // range.
                    momArray[0] = _degapHistory[0] - _degapHistory[lookback];
                }
                else
                {
                    momArray[0] = 0;
                }

                // G-channel calculation
                double weightedSum = 0.0;
                double weightSum = 0.0;

                for (int j = 1; j <= length; j++)
                {
                    // The j - 1 <= barIndex check skips slots that have not yet been filled by a
                    // real bar.
                    if (j - 1 <= barIndex)
                    {
                        double angle = 360.0 * j / (length + 1);
                        double w = 1.0 - Math.Cos(angle * Math.PI / 180.0);
                        weightedSum += w * momArray[j - 1];
                        weightSum += w;
                    }
                }

                filtArray[0] = weightSum > 0 ? weightedSum / weightSum : 0;

                // RMS calculation
                double sumSquares = 0.0;
                for (int j = 1; j <= 50; j++)
                {
                    if (j - 1 <= barIndex)
                    {
                        double val = filtArray[j - 1];
                        sumSquares += val * val;
                    }
                }
                rmsArray[0] = Math.Sqrt(sumSquares / 50.0);

                // Rate of change calculation
                if (barIndex >= 2)
                {
                    // roc compares filt with its value two bars back, because index 2 holds the
                    // value from two bars earlier after the shift.
                    rocArray[0] = filtArray[0] - filtArray[2];
                }
                else
                {
                    rocArray[0] = 0;
                }
            }
        }

        /// <summary>
        /// Runs a full in-sample/out-of-sample sweep once per date,
        /// filling _bestByDate[date] with the optimal length.
        /// </summary>
        private void RunDailyOptimization()
        {
            int n = _data.Count;
            var days = _data.Select(b => b.DateTime.Date).Distinct().OrderBy(d => d).ToList();

            // start at the first bar with enough in-sample history
            for (int i = _inSample; i < n - 1; i++)
            {
                var currentBar = _data[i];
                // only once per day, at the final bar of the day
                if (currentBar.DateTime.TimeOfDay < _endTradeTime) continue;

                var today = currentBar.DateTime.Date;
                int dayIndex = days.IndexOf(today);
                // The last day has no following date to optimize for, so it is skipped; a date
                // missing from the list is skipped too.
                if (dayIndex < 0 || dayIndex >= days.Count - 1) continue;

                // determine tomorrow's date
                DateTime nextDate = days[dayIndex + 1];

                // if we've already run the sweep for that next date, skip
                if (_bestByDate.ContainsKey(nextDate))
                    continue;

                // run the full sweep over all lengths to find the best
                double bestPerf = double.MinValue;
                // This midpoint is kept only if no length scores above double.MinValue. Because
                // the comparison is strict, ties keep the shorter length.
                int bestLen = (_minLength + _maxLength) / 2;

                for (int length = _minLength; length <= _maxLength; length++)
                {
                    // subset for in-sample window + forward next day
                    var subsetData = _data.Take(i + 1).ToList();
                    if (!_seriesCache.TryGetValue(length, out var cached))
                        throw new InvalidOperationException($"No cached indicators for length {length}");
                    var (_, fS, rS, rcS) = cached;
                    var fSub = fS.Take(i + 1).ToList();
                    var rSub = rS.Take(i + 1).ToList();
                    var rcSub = rcS.Take(i + 1).ToList();

                    // build in-sample slices
                    int startIdx = Math.Max(0, subsetData.Count - _inSample);
                    var sampleBars = subsetData.Skip(startIdx).ToList();
                    var sFilt = fSub.Skip(startIdx).ToList();
                    var sRms = rSub.Skip(startIdx).ToList();
                    var sRoc = rcSub.Skip(startIdx).ToList();

                    // run pure sim (no calendar logic inside)
                    double perf = Simulate(sampleBars, sFilt, sRms, sRoc);

                    if (perf > bestPerf)
                    {
                        bestPerf = perf;
                        bestLen = length;
                    }
                }

                // enforce your ±2 jump rule
                if (_bestByDate.TryGetValue(today, out int prevBest))
                {
                    if (bestLen > prevBest + 2) bestLen = prevBest + 2;
                    if (bestLen < prevBest - 2) bestLen = prevBest - 2;
                }

                // The length is stored under tomorrow's date, so each day trades on a length
                // chosen only from bars up to the prior day's close.
                _bestByDate[nextDate] = bestLen;
            }
        }
        // === Full-series precompute (no rolling window) ===

        private (
            List<double?> mom,
            List<double?> filt,
            List<double?> rms,
            List<double?> roc
        ) PrecomputeSeries(
            List<MarketData> bars,
            int length,
            int mult
        )
        {
            int n = bars.Count;
            var mom = new List<double?>(new double?[n]);
            var filt = new List<double?>(new double?[n]);
            var rms = new List<double?>(new double?[n]);
            var roc = new List<double?>(new double?[n]);

            // 1) Momentum: Close[t] - Close[t - mult*length]
            for (int t = 0; t < n; t++)
            {
                int lookback = mult * length;
                if (t >= lookback)
                    mom[t] = bars[t].Close - bars[t - lookback].Close;
                else
                    mom[t] = null;
            }

            // 2) G-Channel (“filt”): weighted average of mom over same length, with weights w_i = (1 - cos(2πi/(length+1)))
            for (int t = 0; t < n; t++)
            {
                double sum = 0.0;
                double wsum = 0.0;
                // sum over i=1..length (t − (i−1) offset)
                for (int i = 1; i <= length; i++)
                {
                    int idx = t - (i - 1);
                    if (idx >= 0 && mom[idx].HasValue)
                    {
                        // angle: 360·i/(length+1)
                        double angleDeg = (360.0 * i) / (length + 1);
                        double angleRad = angleDeg * Math.PI / 180.0;
                        double w = 1.0 - Math.Cos(angleRad);
                        sum += w * mom[idx].Value;
                        wsum += w;
                    }
                    // else: treat missing mom[idx] as zero (no contribution)
                }
                // filt stays null until momentum exists, so with mult = 1 and length = 3, mom
                // starts at t = 3, filt at t = 3 and roc at t = 5.
                filt[t] = (wsum > 0) ? sum / wsum : (double?)null;
            }

            // 3) RMS over 50 bars of filt: sqrt( (1/50) * Σ filt[t-(j-1)]² ), missing values treated as zero
            for (int t = 0; t < n; t++)
            {
                double sumSquares = 0.0;
                for (int j = 1; j <= 50; j++)
                {
                    int idx = t - (j - 1);
                    double val = (idx >= 0 && filt[idx].HasValue)
                                 ? filt[idx].Value
                                 : 0.0;
                    sumSquares += val * val;
                }
                // The sum is always divided by 50, even when fewer than 50 bars exist, so early
                // RMS values are damped. For example, a single filt of 2 at t = 0 gives sqrt(4/50)
                // ≈ 0.283.
                rms[t] = Math.Sqrt(sumSquares / 50.0);
            }

            // 4) ROC: filt[t] − filt[t − 2], null when either side is missing
            for (int t = 0; t < n; t++)
            {
                int lag = 2;
                if (t >= lag && filt[t].HasValue && filt[t - lag].HasValue)
                    roc[t] = filt[t].Value - filt[t - lag].Value;
                else
                    roc[t] = (double?)null;
            }

            return (mom, filt, rms, roc);
        }

        /// <summary>
        /// Pure replication of your Simulate(): inputs must already be in-sample slices;
        /// outputs sum of per-trade profit/loss.
        /// </summary>
        private double Simulate(
            List<MarketData> bars,
            List<double?> filt,
            List<double?> rms,
            List<double?> roc
        )
        {
            // The result is the summed point difference in Open prices, with no costs or sizing,
            // and it is compared only across lengths on the same slice.
            double pnl = 0;
            int dir = 0;
            double cost = 0, best = 0;
            DateTime? lastDate = null;

            for (int j = 0; j < bars.Count; j++)
            {
                var b = bars[j];
                var t = b.DateTime.TimeOfDay;

                // reset daily position if we moved to a new date
                if (lastDate != null && b.DateTime.Date != lastDate.Value)
                    dir = 0;
                lastDate = b.DateTime.Date;

                // The j < 2 check keeps roc[j - 2] in range. Signals come from the prior bar's close
                // and fill at this bar's open. Bars whose prior-bar inputs are still in warm-up, with
                // any null input, take no signal, but they still update lastDate above.
                if (j < 2 || roc[j - 1] == null || roc[j - 2] == null ||
                     filt[j - 1] == null ||  rms[j - 1] == null)
                    continue;

                double cur = roc[j - 1].Value,
                       prev = roc[j - 2].Value,
                       f = filt[j - 1].Value,
                       r = rms[j - 1].Value;

                bool longSignal = prev >= 0 && cur < 0 && f > 0.5 * r; // Inverted Z Score
                bool shortSignal = prev <= 0 && cur > 0 && f < -0.5 * r; // Inverted Z score

                // before exitTime: close on opposite signal, open on new signal
                if (t < _exitTime)
                {
                    if (dir == 1 && longSignal) { pnl += b.Open - cost; dir = 0; }
                    if (dir == -1 && shortSignal) { pnl += best - b.Open; dir = 0; }
                    if (dir == 0)
                    {
                        if (shortSignal) { dir = 1; cost = b.Open; }
                        else if (longSignal) { dir = -1; best = b.Open; }
                    }
                }
                // force-close at/after exitTime
                else if (t >= _exitTime)
                {
                    if (dir == -1) { pnl += best - b.Open; dir = 0; }
                    else if (dir == 1) { pnl += b.Open - cost; dir = 0; }
                }
            }

            return pnl;
        }

        /// <summary>
        /// This returns nulls when fewer than two bars are in hist, because the crossing test needs
        /// both the current and the prior roc.
        /// </summary>
        private (double? RocNow, double? RocPrev, double? Filt, double? Rms) GetLiveSignalValues(
            List<MarketData> hist, MarketData bar)
        {
            int last = hist.Count - 1;
            if (last < 1)
                return (null, null, null, null);

            // 1) Pick today's best length (or the prior date's if missing)
            if (!_bestByDate.TryGetValue(bar.DateTime.Date, out int periodLen))
            {
                // fallback to the most‐recent prior date
                var days = _data.Select(b => b.DateTime.Date).Distinct().OrderBy(d => d).ToList();
                int idxOfDay = days.IndexOf(bar.DateTime.Date);
                if (idxOfDay > 0 && _bestByDate.TryGetValue(days[idxOfDay - 1], out int prevLen))
                    periodLen = prevLen;
                else
                    periodLen = (_minLength + _maxLength) / 2;  // absolute fallback
            }

            // 2) Re-precompute the series for the *chosen* periodLen
            var (_, fS, rS, rcSR) = PrecomputeSeries(hist, periodLen, _mult);
            // The indices line up because each series has one entry per bar of hist.
            if (last >= fS.Count || last >= rS.Count || last >= rcSR.Count)
                return (null, null, null, null);

            var roc0 = rcSR[last];
            var roc1 = last > 0 ? rcSR[last - 1] : null;
            var filt0 = fS[last];
            var rms0 = rS[last];

            return (roc0, roc1, filt0, rms0);
        }


        /// <summary>
        /// Entry‐long on the live bar:
        ///   prev.roc <= 0 && cur.roc > 0 && cur.filt < –0.5 * cur.rms
        /// </summary>
        public override bool EnterLong(List<MarketData> hist, MarketData bar)
        {
            // An _lsb of -1 blocks longs and 1 blocks shorts; any other value allows both. No
            // entries are taken at or after _lastTradeTime.
            if (_lsb == -1 || bar.DateTime.TimeOfDay >= _lastTradeTime)
                return false;

            // 1) Fetch the current and prior roc, plus current filt and rms
            var (rocNow, rocPrev, filtNow, rmsNow) = GetLiveSignalValues(hist, bar);

            // 2) If any of them is null (warm‐up), bail out
            if (rocNow == null || rocPrev == null || filtNow == null || rmsNow == null)
                return false;

            // 3) Apply the Z‐score entry condition
            return (rocPrev <= 0.0) && (rocNow > 0.0) && (filtNow < -0.5 * rmsNow);
        }

        /// <summary>
        /// Entry‐short on the live bar:
        ///   prev.roc >= 0 && cur.roc < 0 && cur.filt > 0.5 * cur.rms
        /// </summary>
        public override bool EnterShort(List<MarketData> hist, MarketData bar)
        {
            if (_lsb == 1 || bar.DateTime.TimeOfDay >= _lastTradeTime)
                return false;

            var (rocNow, rocPrev, filtNow, rmsNow) = GetLiveSignalValues(hist, bar);
            if (rocNow == null || rocPrev == null || filtNow == null || rmsNow == null)
                return false;

            return (rocPrev >= 0.0) && (rocNow < 0.0) && (filtNow > 0.5 * rmsNow);
        }

        public override bool ExitLong(List<MarketData> hist, MarketData bar, Trade openTrade)
        {
            // The stop loss is checked before the time and signal tests, so a triggered stop exits
            // even when the indicators are still in warm-up.
            if (_sl?.IsStopLossTriggered(hist, bar, openTrade) == true) return true;

            // Force exit at or after exit time
            if (bar.DateTime.TimeOfDay >= _exitTime) return true;

            // Get live signal values
            var (rocNow, rocPrev, filtNow, rmsNow) = GetLiveSignalValues(hist, bar);
            if (rocNow == null || rocPrev == null || filtNow == null || rmsNow == null) return false;

            // Exit long positions (prev.roc >= 0 && cur.roc < 0 && filt > 0.5 * rms)
            return (rocPrev >= 0.0) && (rocNow < 0.0) && (filtNow > 0.5 * rmsNow);
        }

        public override bool ExitShort(List<MarketData> hist, MarketData bar, Trade openTrade)
        {
            if (_sl?.IsStopLossTriggered(hist, bar, openTrade) == true) return true;

            // Force exit at or after exit time
            if (bar.DateTime.TimeOfDay >= _exitTime) return true;

            // Get live signal values
            var (rocNow, rocPrev, filtNow, rmsNow) = GetLiveSignalValues(hist, bar);
            if (rocNow == null || rocPrev == null || filtNow == null || rmsNow == null) return false;

            // The short exit uses the same test as the long entry, so an opposite signal closes
            // the position.
            return (rocPrev <= 0.0) && (rocNow > 0.0) && (filtNow < -0.5 * rmsNow);
        }

        public override double? GetStopLoss(MarketData bar, PositionType pos)
            => _sl?.GetInitialStopLoss(bar, pos);
    }
}
/* How to use
strategy Optimizer UI

For strategy param string:

1,10,1,20,1,09:35,15:45,15:45,15:55 

Arg1 = Min Length
Arg2 = Max Length
Arg3 = Mult
Arg4 = In Sample
Arg5 = LSB
Arg6 = Entry Start Time
Arg7 = exit time
Arg8 = last trade time
Arg9 = end trade time
*/
