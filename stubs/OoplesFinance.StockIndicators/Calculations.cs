// Stand-in replacement for the OoplesFinance.StockIndicators library: the calculations BrivaNex
// calls, each worked out from its published definition. Each output holds one value per bar; bars
// before its look-back is filled hold NaN.
using OoplesFinance.StockIndicators.Enums;
using OoplesFinance.StockIndicators.Models;

namespace OoplesFinance.StockIndicators
{
    public static class Calculations
    {
        /// <summary>E. W. Dreiss: 100 * log10(sum of true ranges / (highest high - lowest low)) / log10(length).
        /// A one-bar ATR is the true range whatever the averaging, so maType does not change the result.</summary>
        public static StockData CalculateChoppinessIndex(this StockData stockData, MovingAvgType maType, int length)
        {
            var sum = Roll(TrueRange(stockData), length, w => w.Sum());
            var hh = Roll(stockData.High, length, w => w.Max());
            var ll = Roll(stockData.Low, length, w => w.Min());
            return Output(stockData, ("Ci", Map(sum.Count, i => 100 * Math.Log10(Div(sum[i], hh[i] - ll[i])) / Math.Log10(length))));
        }

        /// <summary>J. C. Lotter: the share of the last length - 1 moves that head back towards the
        /// reference level (a fall from above it or a rise from below it), times 100. The reference
        /// is the moving average of maType over the same window.</summary>
        public static StockData CalculateMarketMeannessIndex(this StockData stockData, MovingAvgType maType, int length)
        {
            var p = stockData.Input();
            var m = Ma(p, maType, length);
            return Output(stockData, ("Mmi", Map(p.Count, i => double.IsNaN(m[i]) ? double.NaN :
                100.0 * Enumerable.Range(i - length + 2, length - 1)
                    .Count(j => (p[j - 1] > m[i] && p[j] < p[j - 1]) || (p[j - 1] < m[i] && p[j] > p[j - 1])) / (length - 1))));
        }

        /// <summary>V. Apirine's moving average bands: middle = slow MA, bands = middle +- mult *
        /// sqrt(mean of (fast MA - slow MA)^2 over fastLength); width = (upper - lower) / middle * 100.</summary>
        public static StockData CalculateMovingAverageBandWidth(this StockData stockData, MovingAvgType maType, int fastLength, int slowLength, double mult)
        {
            var p = stockData.Input();
            var fast = Ma(p, maType, fastLength);
            var slow = Ma(p, maType, slowLength);
            var dev = Roll(Map(p.Count, i => Math.Pow(fast[i] - slow[i], 2)), fastLength, w => Math.Sqrt(w.Average()));
            return Output(stockData, ("Mabw", Map(p.Count, i => Div(2 * mult * dev[i], slow[i]) * 100)));
        }

        /// <summary>Highest high - lowest low over length, smoothed by maType over smoothLength.</summary>
        public static StockData CalculateDonchianChannelWidth(this StockData stockData, MovingAvgType maType, int length, int smoothLength)
        {
            var hh = Roll(stockData.High, length, w => w.Max());
            var ll = Roll(stockData.Low, length, w => w.Min());
            return Output(stockData, ("Dcw", Ma(Map(hh.Count, i => hh[i] - ll[i]), maType, smoothLength)));
        }

        /// <summary>Population standard deviation of the price about its moving average over length.</summary>
        public static StockData CalculateStandardDeviationVolatility(this StockData stockData, MovingAvgType maType, int length)
        {
            var p = stockData.Input();
            return Output(stockData, ("StdDev", StdDev(p, Ma(p, maType, length), length)));
        }

        /// <summary>A. White: (highest - lowest price over length) / sum of absolute one-bar changes over
        /// length. Only "Vhf" is read, so maType and signalLength (its signal line) change nothing.</summary>
        public static StockData CalculateVerticalHorizontalFilter(this StockData stockData, MovingAvgType maType, int length, int signalLength)
        {
            var p = stockData.Input();
            var hh = Roll(p, length, w => w.Max());
            var ll = Roll(p, length, w => w.Min());
            var moves = Roll(Changes(p).Select(d => Math.Abs(d)).ToList(), length, w => w.Sum());
            return Output(stockData, ("Vhf", Map(p.Count, i => Div(hh[i] - ll[i], moves[i]))));
        }

        /// <summary>V. Apirine's slow RSI: the distances of the price above and below its EMA over
        /// smoothLength, each smoothed by maType over length, set against each other as in the RSI.</summary>
        public static StockData CalculateApirineSlowRelativeStrengthIndex(this StockData stockData, MovingAvgType maType, int length, int smoothLength)
        {
            var p = stockData.Input();
            var ema = Ma(p, MovingAvgType.ExponentialMovingAverage, smoothLength);
            var up = Ma(Map(p.Count, i => Math.Max(p[i] - ema[i], 0)), maType, length);
            var down = Ma(Map(p.Count, i => Math.Max(ema[i] - p[i], 0)), maType, length);
            return Output(stockData, ("Asrsi", RsiOf(up, down)));
        }

        /// <summary>The Coral trend filter: six cascaded EMAs with alpha 2 / ((length - 1) / 2 + 2),
        /// mixed by the cd coefficients -cd^3, 3(cd^2 + cd^3), -3(2cd^2 + cd + cd^3), 1 + 3cd + cd^3 + 3cd^2
        /// (they sum to 1). The filters start at the first price.</summary>
        public static StockData CalculateCoralTrendIndicator(this StockData stockData, int length, double cd)
        {
            var p = stockData.Input();
            double c1 = 2 / ((length - 1) / 2.0 + 2), c2 = 1 - c1;
            double c3 = 3 * (cd * cd + cd * cd * cd), c4 = -3 * (2 * cd * cd + cd + cd * cd * cd), c5 = 3 * cd + 1 + cd * cd * cd + 3 * cd * cd;
            var e = new double[6];
            var cti = new List<double>(p.Count);
            for (int i = 0; i < p.Count; i++)
            {
                for (int k = 0; k < 6; k++)
                    e[k] = i == 0 ? p[0] : c1 * (k == 0 ? p[i] : e[k - 1]) + c2 * e[k];
                cti.Add(-cd * cd * cd * e[5] + c3 * e[4] + c4 * e[3] + c5 * e[2]);
            }
            return Output(stockData, ("Cti", cti));
        }

        /// <summary>J. Ehlers: an RSI over half the dominant cycle, the cycle measured by the homodyne
        /// discriminator (clamped to 6..50 bars). Only "Rsi" is read, so length (its signal line)
        /// changes nothing.</summary>
        public static StockData CalculateDominantCycleTunedRelativeStrengthIndex(this StockData stockData, int length)
        {
            var p = stockData.Input().ToArray();
            int c = p.Length;
            double[] sm = new double[c], det = new double[c], q1 = new double[c], i1 = new double[c], i2 = new double[c],
                q2 = new double[c], re = new double[c], im = new double[c], per = new double[c], sp = new double[c];
            double At(double[] a, int i) => i >= 0 ? a[i] : 0;
            double Hilbert(double[] a, int i) => (0.0962 * At(a, i) + 0.5769 * At(a, i - 2) - 0.5769 * At(a, i - 4) - 0.0962 * At(a, i - 6)) * (0.075 * At(per, i - 1) + 0.54);
            var changes = Changes(p.ToList());
            var rsi = new List<double>(c);
            for (int i = 0; i < c; i++)
            {
                sm[i] = (4 * p[i] + 3 * At(p, i - 1) + 2 * At(p, i - 2) + At(p, i - 3)) / 10;
                det[i] = Hilbert(sm, i);
                q1[i] = Hilbert(det, i);
                i1[i] = At(det, i - 3);
                double jI = Hilbert(i1, i), jQ = Hilbert(q1, i);
                i2[i] = 0.2 * (i1[i] - jQ) + 0.8 * At(i2, i - 1);
                q2[i] = 0.2 * (q1[i] + jI) + 0.8 * At(q2, i - 1);
                re[i] = 0.2 * (i2[i] * At(i2, i - 1) + q2[i] * At(q2, i - 1)) + 0.8 * At(re, i - 1);
                im[i] = 0.2 * (i2[i] * At(q2, i - 1) - q2[i] * At(i2, i - 1)) + 0.8 * At(im, i - 1);
                double prev = At(per, i - 1);
                double period = im[i] != 0 && re[i] != 0 ? 2 * Math.PI / Math.Atan(im[i] / re[i]) : prev;
                period = Math.Clamp(Math.Clamp(period, 0.67 * prev, 1.5 * prev), 6, 50);
                per[i] = 0.2 * period + 0.8 * prev;
                sp[i] = 0.33 * per[i] + 0.67 * At(sp, i - 1);
                int n = Math.Max(2, (int)Math.Round(sp[i] / 2));
                if (i < n) { rsi.Add(double.NaN); continue; }
                var w = changes.GetRange(i - n + 1, n);
                double gain = w.Where(d => d > 0).Sum(), loss = -w.Where(d => d < 0).Sum();
                rsi.Add(loss == 0 ? 100 : 100 * gain / (gain + loss));
            }
            return Output(stockData, ("Rsi", rsi));
        }

        /// <summary>Running sum of volume * one-bar relative price change; the signal is its moving
        /// average over length.</summary>
        public static StockData CalculatePriceVolumeTrend(this StockData stockData, MovingAvgType maType, int length)
        {
            var p = stockData.Input();
            var pvt = new List<double>(p.Count);
            for (int i = 0; i < p.Count; i++)
                pvt.Add(i == 0 ? 0 : pvt[i - 1] + stockData.Volume[i] * Div(p[i] - p[i - 1], p[i - 1]));
            return Output(stockData, ("Pvt", pvt), ("Signal", Ma(pvt, maType, length)));
        }

        /// <summary>D. Sepiashvili: the signal, the RSI smoothed by maType over smoothingLength. Only
        /// "Signal" is read, so mult (the bands at 50 +- mult * the RSI's deviation) changes nothing.</summary>
        public static StockData CalculateSelfAdjustingRelativeStrengthIndex(this StockData stockData, MovingAvgType maType, int length, int smoothingLength, double mult)
        {
            return Output(stockData, ("Signal", Ma(Rsi(stockData.Input(), maType, length), maType, smoothingLength)));
        }

        /// <summary>M. H. Pee: over the last fastLength bars, the share of the price's distance above its
        /// slowLength moving average in its total distance above and below it, times 100.</summary>
        public static StockData CalculateTrendIntensityIndex(this StockData stockData, MovingAvgType maType, int fastLength, int slowLength)
        {
            var p = stockData.Input();
            var ma = Ma(p, maType, slowLength);
            var above = Roll(Map(p.Count, i => Math.Max(p[i] - ma[i], 0)), fastLength, w => w.Sum());
            var below = Roll(Map(p.Count, i => Math.Max(ma[i] - p[i], 0)), fastLength, w => w.Sum());
            return Output(stockData, ("Tii", Map(p.Count, i => 100 * Div(above[i], above[i] + below[i]))));
        }

        /// <summary>A step line that moves to the price only when the price is more than two standard
        /// deviations (over length) away from it.</summary>
        public static StockData CalculateTrendStep(this StockData stockData, int length)
        {
            var p = stockData.Input();
            var sd = StdDev(p, Ma(p, MovingAvgType.SimpleMovingAverage, length), length);
            var ts = new List<double>(p.Count);
            for (int i = 0; i < p.Count; i++)
            {
                double prev = i > 0 ? ts[i - 1] : double.NaN;
                ts.Add(double.IsNaN(sd[i]) ? double.NaN : double.IsNaN(prev) || Math.Abs(p[i] - prev) > 2 * sd[i] ? p[i] : prev);
            }
            return Output(stockData, ("Ts", ts));
        }

        /// <summary>LazyBear's wave trend: esa = MA(price, length1), d = MA(|price - esa|, length1),
        /// ci = (price - esa) / (0.015 d), the oscillator = MA(ci, length2), the signal its SMA over smoothLength.</summary>
        public static StockData CalculateWaveTrendOscillator(this StockData stockData, InputName inputName, MovingAvgType maType, int length1, int length2, int smoothLength)
        {
            var p = stockData.Input(inputName);
            var esa = Ma(p, maType, length1);
            var d = Ma(Map(p.Count, i => Math.Abs(p[i] - esa[i])), maType, length1);
            var wto = Ma(Map(p.Count, i => Div(p[i] - esa[i], 0.015 * d[i])), maType, length2);
            return Output(stockData, ("Wto", wto), ("Signal", Ma(wto, MovingAvgType.SimpleMovingAverage, smoothLength)));
        }

        /// <summary>An adaptive average of the price whose smoothing factor is 2 * |RSI / 100 - 0.5|,
        /// the RSI taken by maType over length; it starts at the price of the first bar with an RSI.</summary>
        public static StockData CalculateAdaptiveRelativeStrengthIndex(this StockData stockData, MovingAvgType maType, int length)
        {
            var p = stockData.Input();
            var rsi = Rsi(p, maType, length);
            var arsi = new List<double>(p.Count);
            for (int i = 0; i < p.Count; i++)
            {
                double prev = i > 0 ? arsi[i - 1] : double.NaN;
                arsi.Add(double.IsNaN(rsi[i]) ? double.NaN : double.IsNaN(prev) ? p[i] : prev + 2 * Math.Abs(rsi[i] / 100 - 0.5) * (p[i] - prev));
            }
            return Output(stockData, ("Arsi", arsi));
        }

        /// <summary>J. W. Wilder: the directional movements smoothed by maType over length give +DI and
        /// -DI; DX = 100 |+DI - -DI| / (+DI + -DI), and the ADX is DX smoothed the same way. Both DIs
        /// divide by the same smoothed true range, which cancels in DX.</summary>
        public static StockData CalculateAverageDirectionalIndex(this StockData stockData, MovingAvgType maType, int length)
        {
            List<double> h = stockData.High, l = stockData.Low;
            var up = Map(h.Count, i => i == 0 ? double.NaN : h[i] - h[i - 1]);
            var down = Map(h.Count, i => i == 0 ? double.NaN : l[i - 1] - l[i]);
            var plus = Ma(Map(h.Count, i => up[i] > down[i] && up[i] > 0 ? up[i] : double.IsNaN(up[i]) ? double.NaN : 0), maType, length);
            var minus = Ma(Map(h.Count, i => down[i] > up[i] && down[i] > 0 ? down[i] : double.IsNaN(down[i]) ? double.NaN : 0), maType, length);
            var dx = Map(h.Count, i => 100 * Div(Math.Abs(plus[i] - minus[i]), plus[i] + minus[i]));
            return Output(stockData, ("Adx", Ma(dx, maType, length)));
        }

        /// <summary>The true range smoothed by maType over length.</summary>
        public static StockData CalculateAverageTrueRange(this StockData stockData, MovingAvgType maType, int length)
        {
            return Output(stockData, ("Atr", Ma(TrueRange(stockData), maType, length)));
        }

        /// <summary>J. W. Wilder's RSI with gains and losses smoothed by maType over length. Only "Rsi"
        /// is read, so signalLength (its signal line) changes nothing.</summary>
        public static StockData CalculateRelativeStrengthIndex(this StockData stockData, MovingAvgType maType, int length, int signalLength)
        {
            return Output(stockData, ("Rsi", Rsi(stockData.Input(), maType, length)));
        }

        /// <summary>The moving average of maType over n. A NaN input restarts it; each run of values
        /// gives NaN until n values are in, and the recursive types start from their first n-bar mean.</summary>
        internal static List<double> Ma(List<double> x, MovingAvgType type, int n)
        {
            var r = new List<double>(x.Count);
            int run = 0;
            double prev = double.NaN;
            for (int i = 0; i < x.Count; i++)
            {
                double v = x[i], o = double.NaN;
                if (!double.IsFinite(v)) { run = 0; prev = double.NaN; }
                else if (++run >= n)
                {
                    var w = x.GetRange(i - n + 1, n);
                    o = type switch
                    {
                        MovingAvgType.SimpleMovingAverage => w.Average(),
                        MovingAvgType.WeightedMovingAverage => w.Select((y, k) => y * (k + 1)).Sum() / (n * (n + 1) / 2.0),
                        _ when double.IsNaN(prev) => w.Average(),
                        MovingAvgType.ExponentialMovingAverage => prev + 2.0 / (n + 1) * (v - prev),
                        MovingAvgType.McginleyDynamic => prev + (v - prev) / (n * Math.Pow(v / prev, 4)),
                        _ => prev + (v - prev) / n // Wilder's smoothing, which is also the smoothed moving average (Smma)
                    };
                    prev = o;
                }
                r.Add(o);
            }
            return r;
        }

        private static List<double> Rsi(List<double> p, MovingAvgType maType, int length)
        {
            var changes = Changes(p);
            return RsiOf(Ma(changes.Select(d => Math.Max(d, 0)).ToList(), maType, length),
                Ma(changes.Select(d => Math.Max(-d, 0)).ToList(), maType, length));
        }

        // 100 - 100 / (1 + up / down), 100 when there is nothing down.
        private static List<double> RsiOf(List<double> up, List<double> down) =>
            Map(up.Count, i => double.IsNaN(up[i]) || double.IsNaN(down[i]) ? double.NaN : down[i] == 0 ? 100 : 100 - 100 / (1 + up[i] / down[i]));

        private static List<double> StdDev(List<double> p, List<double> mean, int n) =>
            Map(p.Count, i => i < n - 1 ? double.NaN : Math.Sqrt(p.GetRange(i - n + 1, n).Average(y => (y - mean[i]) * (y - mean[i]))));

        private static List<double> TrueRange(StockData d) =>
            Map(d.Close.Count, i => i == 0 ? d.High[0] - d.Low[0] : Math.Max(d.High[i], d.Close[i - 1]) - Math.Min(d.Low[i], d.Close[i - 1]));

        private static List<double> Changes(List<double> p) => Map(p.Count, i => i == 0 ? double.NaN : p[i] - p[i - 1]);

        private static List<double> Roll(List<double> x, int n, Func<List<double>, double> f) =>
            Map(x.Count, i => i < n - 1 ? double.NaN : f(x.GetRange(i - n + 1, n)));

        private static List<double> Map(int count, Func<int, double> f) => Enumerable.Range(0, count).Select(f).ToList();

        private static double Div(double a, double b) => b != 0 ? a / b : double.NaN;

        private static StockData Output(StockData stockData, params (string Name, List<double> Values)[] outputs)
        {
            stockData.OutputValues = outputs.ToDictionary(o => o.Name, o => o.Values);
            return stockData;
        }
    }
}
