using BrivaNex.Models;

namespace BrivaNex.Backtest
{
    /// <summary>
    /// Zero-Lag Direction strategy:
    /// • Zero-Lag filter: (1 − cos)-weighted average over Length bars of a detrended close series.
    /// • Voss predictor applied to the Zero-Lag series, using 3*Lead previous outputs.
    /// • Enters long at a filter valley and short at a filter peak;
    ///   exits long when the filter turns down, exits short when it turns up.
    /// • LSB parameter (Long/Short/Both), plus optional stop-loss.
    /// </summary>
    public class ZeroLagDirectionStrategy : StrategyBase
    {
        private readonly int _length;
        private readonly int _lead;
        private readonly int _lsb;
        private readonly TradeSignalsStopLoss _stopLossSignals;

        private List<double?> _zl;
        private List<double?> _filt;

        public ZeroLagDirectionStrategy(int Length, int Lead, int LSB, double StopLossPercent)
        {
            _length = Length;
            _lead = Lead;
            _lsb = LSB;
            // With a percent of zero or less there is no stop-loss object, so the ?. checks below
            // never trigger an exit and GetStopLoss returns null.
            _stopLossSignals = StopLossPercent > 0
                ? new TradeSignalsStopLoss(StopLossType.Percentage, StopLossMethod.CloseOnly, StopLossPercent, 0.0)
                : null;
        }

        public override bool EntryAtClose => true;
        public override bool ExitAtClose => true;
        public override bool RescheduleOnExitAtClose => false;
        public override int MinimumHoldBars => 0;

        public override void Initialize(List<MarketData> fullData)
        {
            // ZL must be built first because Voss is derived from it. Both series are indexed by
            // bar position in fullData.
            _zl = ComputeZeroLag(fullData, _length);
            _filt = ComputeVoss(_zl, _lead);
        }

        /// <summary>
        /// Zero-Lag: (1 − cos)-weighted average over len bars of a detrended close series.
        /// </summary>
        private static List<double?> ComputeZeroLag(List<MarketData> data, int len)
        {
            int n = data.Count;

            // 1) Weights of the filter:
            //    Coefficients: c_i = 1 − cos(2πi / (len+1)) for i = 1..len.
            //    Denominator = sum of all c_i.
            double[] c = new double[len];
            double denom = 0.0;
            // Weight example for len = 3: angles π/2, π and 3π/2 give c = 1, 2, 1 and denom = 4,
            // so the middle lag weighs most. c[0] applies to the newest value.
            for (int i = 0; i < len; i++)
            {
                int lag = i + 1;
                c[i] = 1.0 - Math.Cos(2.0 * Math.PI * lag / (len + 1));
                denom += c[i];
            }

            // 2) Pre-fill the output list with null
            List<double?> zl = new List<double?>(new double?[n]);

            // 3) Compute the detrended series at each index t ≥ len:
            //    Ehlers(t) = len * (1.5 * P[t] − 0.5 * P[t−2] + (P[t − len] / len) − SMA_len(t)) − SMA_len(t)
            //    where SMA_len(t) = (P[t] + P[t−1] + … + P[t−len+1]) / len.
            //
            // We'll do that in one pass, storing Ehlers in a temporary double[] (NaN where undefined).

            double[] ehlersTemp = new double[n];
            // NaN marks bars without a detrended value, so the filter pass can tell them apart
            // from a real 0.
            Array.Fill(ehlersTemp, double.NaN);

            // We need a moving SMA over 'len' bars:
            Queue<double> smaQueue = new Queue<double>();
            double sumClose = 0.0;

            for (int t = 0; t < n; t++)
            {
                double p0 = data[t].Close;

                // maintain SMA(len) queue:
                smaQueue.Enqueue(p0);
                sumClose += p0;
                // The queue holds at most the last len closes and sumClose holds their total, so
                // each bar costs one add and one subtract.
                if (smaQueue.Count > len)
                    sumClose -= smaQueue.Dequeue();

                // once we have 'len' bars, we can compute SMA(t):
                if (smaQueue.Count == len)
                {
                    // The SMA is ready from t = len − 1, but the detrended value also needs P[t −
                    // len] and P[t − 2], so it first exists at t = max(len, 2).
                    double sma_t = sumClose / len;

                    // to compute Ehlers(t), need P[t], P[t−2], and P[t − len],
                    // but only if t ≥ len and t ≥ 2:
                    if (t >= len && t >= 2)
                    {
                        double p2 = data[t - 2].Close;
                        double pLen = data[t - len].Close;

                        // len * (1.5*p0 − 0.5*p2 + pLen/len − sma_t)
                        double ehlersVal = len * (1.5 * p0 - 0.5 * p2 + (pLen / len) - sma_t);
                        ehlersTemp[t] = ehlersVal - sma_t;
                    }
                }
            }

            // 4) Now apply the 'len' filter to ehlersTemp to get ZL[t].
            //    ZL[t] = Σ (c[i] * ehlersTemp[t − i]) / denom over i = 0..(len−1).
            //    If any ehlersTemp value in that span is NaN, ZL[t] stays null.

            for (int t = len - 1; t < n; t++)
            {
                // t starts at len − 1, so t − i never drops below 0. With len = 3 the detrended
                // values start at t = 3, so the first ZL is at t = 5.
                double zlSum = 0.0;
                bool anyNaN = false;
                for (int i = 0; i < len; i++)
                {
                    double val = ehlersTemp[t - i];
                    if (double.IsNaN(val))
                    {
                        anyNaN = true;
                        break;
                    }
                    zlSum += c[i] * val;
                }
                if (!anyNaN)
                {
                    // divide by denom to get ZL[t]
                    zl[t] = zlSum / denom;
                }
                else
                {
                    zl[t] = null;
                }
            }

            return zl;
        }

        /// <summary>
        /// Voss predictor on ZL: (3+3*Lead)/2 times ZL minus a linearly weighted sum of the previous 3*Lead outputs.
        /// </summary>
        private static List<double?> ComputeVoss(List<double?> zl, int lead)
        {
            int n = zl.Count;
            // s past outputs feed back. For Lead = 1: s = 3 and gain1 = 3, and the last three
            // outputs are weighted 1, 2/3 and 1/3, newest heaviest.
            int s = 3 * lead;
            double gain1 = (3.0 + 3.0 * lead) / 2.0;

            // Every index is filled below, so unlike ZL this series has no nulls. Null ZL counts
            // as 0, so Voss stays 0 until ZL starts.
            List<double?> voss = new List<double?>(new double?[n]);

            // Copy the first 3*Lead values from ZL (null as 0)
            for (int i = 0; i < Math.Min(s, n); i++)
                voss[i] = zl[i] ?? 0.0;

            // Lead = 0 gives s = 0: the seed loop is skipped and the output is 1.5 × ZL.
            for (int i = s; i < n; i++)
            {
                double sum = 0.0;
                for (int j = 1; j <= s; j++)
                {
                    double coeff = (s - j + 1) / (double)s;
                    double prev = voss[i - j] ?? 0.0;
                    sum += coeff * prev;
                }
                double zlNow = zl[i] ?? 0.0;
                voss[i] = gain1 * zlNow - sum;
            }
            return voss;
        }

        /// <summary>
        /// f0 is the bar at idx and f1, f2 the two before it. idx is taken as the bar's position in
        /// the data given to Initialize, and must be at least 2.
        /// </summary>
        private bool TryGetThree(int idx, out double f0, out double f1, out double f2)
        {
            f0 = f1 = f2 = 0.0;
            if (_filt == null || idx < 2 || idx >= _filt.Count) return false;

            var v0 = _filt[idx];
            var v1 = _filt[idx - 1];
            var v2 = _filt[idx - 2];
            if (!v0.HasValue || !v1.HasValue || !v2.HasValue) return false;

            f0 = v0.Value;
            f1 = v1.Value;
            f2 = v2.Value;
            return true;
        }

        public override bool EnterLong(List<MarketData> hist, MarketData bar)
        {
            // LSB −1 blocks longs and 1 blocks shorts. Any other value allows both.
            if (_lsb == -1) return false;
            int idx = hist.Count - 1;
            if (!CheckLongFilter(idx)) return false;
            // The comparisons are strict, so a flat run such as the warm-up zeros is neither a
            // valley nor a peak.
            if (!TryGetThree(idx, out double f0, out double f1, out double f2))
                return false;
            // valley: f0 > f1 && f1 < f2
            return (f0 > f1 && f1 < f2);
        }

        public override bool EnterShort(List<MarketData> hist, MarketData bar)
        {
            if (_lsb == 1) return false;
            int idx = hist.Count - 1;
            if (!CheckShortFilter(idx)) return false;
            if (!TryGetThree(idx, out double f0, out double f1, out double f2))
                return false;
            // peak: f0 < f1 && f1 > f2
            return (f0 < f1 && f1 > f2);
        }

        public override bool ExitLong(List<MarketData> hist, MarketData bar, Trade open)
        {
            if (_lsb == -1) return false;
            if (open.PositionType != PositionType.Long) return false;

            // The stop-loss is checked first, so it can close the trade even when fewer than three
            // filter values exist.
            if (_stopLossSignals?.IsStopLossTriggered(hist, bar, open) == true)
                return true;

            int idx = hist.Count - 1;
            if (!TryGetThree(idx, out double f0, out double f1, out double f2))
                return false;
            // exit when the filter turns down: f0 < f1
            return f0 < f1;
        }

        public override bool ExitShort(List<MarketData> hist, MarketData bar, Trade open)
        {
            if (_lsb == 1) return false;
            if (open.PositionType != PositionType.Short) return false;

            if (_stopLossSignals?.IsStopLossTriggered(hist, bar, open) == true)
                return true;

            int idx = hist.Count - 1;
            if (!TryGetThree(idx, out double f0, out double f1, out double f2))
                return false;
            // exit shorts when the filter turns up: f0 > f1
            return f0 > f1;
        }

        public override double? GetStopLoss(MarketData bar, PositionType pos)
            => _stopLossSignals?.GetInitialStopLoss(bar, pos);
    }
}
