using BrivaNex.Models;

namespace BrivaNex.Backtest
{
    /// <summary>
    /// Long when Voss crosses above ZeroLag (prevSig < prevFilt & sig0 > filt0) & filt0 < 0.  
    /// Short when Voss crosses below ZeroLag (prevSig > prevFilt & sig0 < filt0) & filt0 > 0.  
    /// Exits on crossovers; LSB filter; optional stop-loss.
    /// </summary>
    public class ZeroLagFiltCrossStrategy : StrategyBase
    {
        private readonly int _zlLen;
        private readonly int _lead;
        private readonly int _lsb;
        private readonly TradeSignalsStopLoss _sl;

        private List<double?> _filt;
        private List<double?> _signal;

        public ZeroLagFiltCrossStrategy(int ZeroLagLength, int Lead, int LSB, double StopLossPercent)
        {
            _zlLen = ZeroLagLength;
            _lead = Lead;
            _lsb = LSB;
            // A percent of zero or less leaves _sl null, which disables the stop-loss check and
            // makes GetStopLoss return null.
            _sl = StopLossPercent > 0
                ? new TradeSignalsStopLoss(StopLossType.Percentage,
                                               StopLossMethod.CloseOnly, StopLossPercent, 0)
                : null;
        }

        public override bool EntryAtClose => false;
        public override bool ExitAtClose => false;
        public override bool RescheduleOnExitAtClose => false;
        public override int MinimumHoldBars => 0;

        public override void Initialize(List<MarketData> fullData)
        {
            // _filt holds ZL and _signal the Voss series built from it, so ZL must be computed
            // first.
            _filt = ComputeZeroLag(fullData, _zlLen);
            _signal = ComputeVoss(_filt, _lead);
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
            // Weight example for len = 4: angles 2π·i/5 give about 0.69, 1.81, 1.81 and 0.69, with
            // denom = 5.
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
                // The queue keeps only the last len closes and sumClose keeps their running total.
                if (smaQueue.Count > len)
                    sumClose -= smaQueue.Dequeue();

                // once we have 'len' bars, we have a valid SMA(length), so compute Ehlers
                if (smaQueue.Count == len)
                {
                    double sma_t = sumClose / len;

                    // Ehlers1 = len * (1.5*P[t] - 0.5*P[t-2] + P[t-len]/len - SMA(len))
                    // but guard small-array indices:
                    //    if t >= len, we have p2 = data[t-2], pLen = data[t-len]
                    //    if t < len, those refer to "t-len < 0" => data[-(someIdx)] => invalid
                    // We'll only compute Ehlers for t>=len, and if t>=2 we can do:
                    //    p2 = data[t-2], pLen = data[t-len], so t-len≥0 => t≥len.
                    //
                    // If t < len, we simply leave ehlersTemp[t] = NaN => ZL stays null there.

                    if (t >= len && t >= 2)
                    {
                        double p2 = data[t - 2].Close;
                        double pLen = data[t - len].Close;
                        double ehlersVal = len * (1.5 * p0 - 0.5 * p2 + (pLen / len) - sma_t);
                        // Ehlers(t) = ehlersVal, then subtract SMA again:
                        ehlersTemp[t] = (ehlersVal - sma_t);
                    }
                }
            }

            // 4) Now apply the 'len' filter to ehlersTemp to get ZL[t].
            //    ZL[t] = Σ (c[i] * ehlersTemp[t − i]) / denom over i = 0..(len−1).
            //    If any ehlersTemp value in that span is NaN, ZL[t] stays null.

            for (int t = len - 1; t < n; t++)
            {
                // This needs len consecutive detrended values ending at t. With len = 4 they start
                // at t = 4, so the first ZL is at t = 7.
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

        /// <summary>Voss on ZL: (3+3L)/2 times ZL minus a linearly weighted sum of the previous 3L outputs</summary>
        private static List<double?> ComputeVoss(List<double?> filt, int lead)
        {
            int n = filt.Count;
            // Lead = 2 gives s = 6 and gain1 = 4.5, with past outputs weighted 6/6, 5/6 and so on
            // down to 1/6 from newest.
            int s = 3 * lead;
            double gain1 = (3.0 + 3.0 * lead) / 2.0;

            // Null ZL enters as 0, so every index is filled and Voss is 0 through the ZL warm-up.
            var voss = new List<double?>(new double?[n]);
            for (int i = 0; i < Math.Min(s, n); i++)
                voss[i] = filt[i] ?? 0.0;

            for (int i = s; i < n; i++)
            {
                double sum = 0;
                for (int j = 1; j <= s; j++)
                {
                    double coeff = (s - j + 1) / (double)s;
                    double prev = voss[i - j] ?? 0.0;
                    sum += coeff * prev;
                }
                double ztr = filt[i] ?? 0.0;
                voss[i] = gain1 * ztr - sum;
            }
            return voss;
        }

        private bool TryVals(int i, out double sig0, out double sig1,
                             out double filt0, out double filt1)
        {
            // Nulls read as 0, so during warm-up both series are 0 and the strict cross tests
            // fail. i ≥ 1 is needed for the previous bar, and i is taken as the bar's position in
            // the data given to Initialize.
            sig0 = sig1 = filt0 = filt1 = 0;
            if (_signal == null || _filt == null) return false;
            if (i < 1 || i >= _signal.Count) return false;
            sig0 = _signal[i] ?? 0;
            sig1 = _signal[i - 1] ?? 0;
            filt0 = _filt[i] ?? 0;
            filt1 = _filt[i - 1] ?? 0;
            return !double.IsNaN(sig0) && !double.IsNaN(sig1)
                && !double.IsNaN(filt0) && !double.IsNaN(filt1);
        }

        public override bool EnterLong(List<MarketData> hist, MarketData bar)
        {
            // LSB −1 blocks longs and 1 blocks shorts. Any other value allows both.
            if (_lsb == -1) return false;
            int i = hist.Count - 1;
            if (!CheckLongFilter(i)) return false;
            if (!TryVals(i, out double sig0, out double sig1, out double filt0, out double filt1))
                return false;
            // Example: sig1 = −2 is below filt1 = −1, then sig0 = −0.5 is above filt0 = −0.8, and
            // filt0 is below zero, so a long is given. A bar where the lines are equal counts as
            // neither side.
            return (sig0 > filt0) && (sig1 < filt1) && (filt0 < 0);
        }

        public override bool EnterShort(List<MarketData> hist, MarketData bar)
        {
            if (_lsb == 1) return false;
            int i = hist.Count - 1;
            if (!CheckShortFilter(i)) return false;
            if (!TryVals(i, out double sig0, out double sig1, out double filt0, out double filt1))
                return false;
            // This mirrors the long rule: Voss must drop through ZL while ZL is above zero.
            return (sig0 < filt0) && (sig1 > filt1) && (filt0 > 0);
        }

        public override bool ExitLong(List<MarketData> hist, MarketData bar, Trade open)
        {
            if (_lsb == -1 || open.PositionType != PositionType.Long) return false;
            // The stop-loss is tested first, so it can exit even when indicator values are
            // missing.
            if (_sl?.IsStopLossTriggered(hist, bar, open) == true) return true;
            int i = hist.Count - 1;
            if (!TryVals(i, out double sig0, out double sig1, out double filt0, out double filt1))
                return false;
            // An exit needs only the opposite crossing. The sign of ZL is not checked here.
            return (sig0 < filt0) && (sig1 > filt1);
        }

        public override bool ExitShort(List<MarketData> hist, MarketData bar, Trade open)
        {
            if (_lsb == 1 || open.PositionType != PositionType.Short) return false;
            if (_sl?.IsStopLossTriggered(hist, bar, open) == true) return true;
            int i = hist.Count - 1;
            if (!TryVals(i, out double sig0, out double sig1, out double filt0, out double filt1))
                return false;
            return (sig0 > filt0) && (sig1 < filt1);
        }

        public override double? GetStopLoss(MarketData bar, PositionType pos)
            => _sl?.GetInitialStopLoss(bar, pos);
    }
}
