// Stand-in replacement for the Skender.Stock.Indicators library: each indicator computed from its usual published formula.
namespace Skender.Stock.Indicators
{
    public static partial class Indicator
    {
        // ---------- moving averages ----------

        public static IEnumerable<SmaResult> GetSma<TQuote>(this IEnumerable<TQuote> quotes, int lookbackPeriods) where TQuote : IQuote
        {
            // Unlike the library, which orders quotes by date and throws
            // ArgumentOutOfRangeException for out-of-range periods, each method here keeps the
            // given order and checks no argument; for this SMA a lookback below 1 leaves every
            // value null.
            var q = quotes.ToList();
            var v = Sma(Part(q, x => x.Close), lookbackPeriods);
            return q.Select((x, i) => new SmaResult { Date = x.Date, Sma = v[i] }).ToList();
        }

        public static IEnumerable<EmaResult> GetEma<TQuote>(this IEnumerable<TQuote> quotes, int lookbackPeriods) where TQuote : IQuote
        {
            var q = quotes.ToList();
            var v = Ema(Part(q, x => x.Close), lookbackPeriods);
            return q.Select((x, i) => new EmaResult { Date = x.Date, Ema = v[i] }).ToList();
        }

        public static IEnumerable<WmaResult> GetWma<TQuote>(this IEnumerable<TQuote> quotes, int lookbackPeriods) where TQuote : IQuote
        {
            var q = quotes.ToList();
            var v = Wma(Part(q, x => x.Close), lookbackPeriods);
            return q.Select((x, i) => new WmaResult { Date = x.Date, Wma = v[i] }).ToList();
        }

        /// <summary>Hull: WMA over sqrt(n) bars of 2 x WMA(n/2) - WMA(n).</summary>
        public static IEnumerable<HmaResult> GetHma<TQuote>(this IEnumerable<TQuote> quotes, int lookbackPeriods) where TQuote : IQuote
        {
            var q = quotes.ToList();
            var c = Part(q, x => x.Close);
            var half = Wma(c, lookbackPeriods / 2);
            var full = Wma(c, lookbackPeriods);
            var diff = half.Select((h, i) => h.HasValue && full[i].HasValue ? 2 * h - full[i] : null).ToArray();
            var v = Wma(diff, (int)Math.Sqrt(lookbackPeriods));
            return q.Select((x, i) => new HmaResult { Date = x.Date, Hma = v[i] }).ToList();
        }

        // ---------- oscillators ----------

        /// <summary>Wilder's RSI: 100 - 100 / (1 + average gain / average loss); 100 when there is no loss.</summary>
        public static IEnumerable<RsiResult> GetRsi<TQuote>(this IEnumerable<TQuote> quotes, int lookbackPeriods) where TQuote : IQuote
        {
            var q = quotes.ToList();
            var v = Rsi(Part(q, x => x.Close), lookbackPeriods);
            return q.Select((x, i) => new RsiResult { Date = x.Date, Rsi = v[i] }).ToList();
        }

        /// <summary>CCI: (typical price - its SMA) / (0.015 x mean absolute deviation).</summary>
        public static IEnumerable<CciResult> GetCci<TQuote>(this IEnumerable<TQuote> quotes, int lookbackPeriods) where TQuote : IQuote
        {
            var q = quotes.ToList();
            var tp = q.Select(x => (double?)(double)((x.High + x.Low + x.Close) / 3)).ToArray();
            var sma = Sma(tp, lookbackPeriods);
            return q.Select((x, i) =>
            {
                double? cci = null;
                if (sma[i].HasValue)
                {
                    double dev = 0;
                    for (int j = i - lookbackPeriods + 1; j <= i; j++) dev += Math.Abs(tp[j].Value - sma[i].Value);
                    dev /= lookbackPeriods;
                    cci = dev == 0 ? null : (tp[i] - sma[i]) / (0.015 * dev);
                }
                return new CciResult { Date = x.Date, Cci = cci };
            }).ToList();
        }

        /// <summary>Chande momentum: 100 x (sum of up moves - sum of down moves) / (their total) over n changes.</summary>
        public static IEnumerable<CmoResult> GetCmo<TQuote>(this IEnumerable<TQuote> quotes, int lookbackPeriods) where TQuote : IQuote
        {
            var q = quotes.ToList();
            var c = Part(q, x => x.Close);
            return q.Select((x, i) =>
            {
                double? cmo = null;
                if (i >= lookbackPeriods)
                {
                    double up = 0, down = 0;
                    for (int j = i - lookbackPeriods + 1; j <= i; j++)
                    {
                        double d = c[j].Value - c[j - 1].Value;
                        if (d > 0) up += d; else down -= d;
                    }
                    cmo = up + down == 0 ? null : 100 * (up - down) / (up + down);
                }
                return new CmoResult { Date = x.Date, Cmo = cmo };
            }).ToList();
        }

        /// <summary>MACD: EMA(fast) - EMA(slow), its EMA(signal) and the difference of the two.</summary>
        public static IEnumerable<MacdResult> GetMacd<TQuote>(this IEnumerable<TQuote> quotes, int fastPeriods, int slowPeriods, int signalPeriods) where TQuote : IQuote
        {
            var q = quotes.ToList();
            var macd = MacdLine(Part(q, x => x.Close), fastPeriods, slowPeriods);
            var signal = Ema(macd, signalPeriods);
            // Only the MACD line, signal and histogram are set; the library's result also holds
            // the fast and slow EMAs.
            return q.Select((x, i) => new MacdResult { Date = x.Date, Macd = macd[i], Signal = signal[i], Histogram = macd[i] - signal[i] }).ToList();
        }

        /// <summary>Stochastic: %K = 100 x (close - lowest low) / (highest high - lowest low), smoothed; %D its SMA.</summary>
        public static IEnumerable<StochResult> GetStoch<TQuote>(this IEnumerable<TQuote> quotes, int lookbackPeriods, int signalPeriods, int smoothPeriods) where TQuote : IQuote
        {
            var q = quotes.ToList();
            var k = Sma(RawStoch(Part(q, x => x.High), Part(q, x => x.Low), Part(q, x => x.Close), lookbackPeriods), smoothPeriods);
            var d = Sma(k, signalPeriods);
            // %J, which the library also reports as 3 x %K - 2 x %D, is not set here.
            return q.Select((x, i) => new StochResult { Date = x.Date, Oscillator = k[i], Signal = d[i] }).ToList();
        }

        /// <summary>Stochastic of the RSI series, smoothed by an SMA, with an SMA signal line.</summary>
        public static IEnumerable<StochRsiResult> GetStochRsi<TQuote>(this IEnumerable<TQuote> quotes, int rsiPeriods, int stochPeriods, int signalPeriods, int smoothPeriods) where TQuote : IQuote
        {
            var q = quotes.ToList();
            var rsi = Rsi(Part(q, x => x.Close), rsiPeriods);
            var k = Sma(RawStoch(rsi, rsi, rsi, stochPeriods), smoothPeriods);
            var signal = Sma(k, signalPeriods);
            return q.Select((x, i) => new StochRsiResult { Date = x.Date, StochRsi = k[i], Signal = signal[i] }).ToList();
        }

        /// <summary>Stochastic momentum index: double-EMA of (close - range midpoint) over half the double-EMA of the range, x 100.</summary>
        public static IEnumerable<SmiResult> GetSmi<TQuote>(this IEnumerable<TQuote> quotes, int lookbackPeriods, int firstSmoothPeriods, int secondSmoothPeriods, int signalPeriods) where TQuote : IQuote
        {
            var q = quotes.ToList();
            var results = q.Select(x => new SmiResult { Date = x.Date }).ToList();
            double k1 = 2.0 / (firstSmoothPeriods + 1), k2 = 2.0 / (secondSmoothPeriods + 1), ks = 2.0 / (signalPeriods + 1);
            double sm1 = 0, sm2 = 0, hl1 = 0, hl2 = 0, sig = 0;
            for (int i = lookbackPeriods - 1; i < q.Count; i++)
            {
                var win = q.Skip(i - lookbackPeriods + 1).Take(lookbackPeriods).ToList();
                double hh = (double)win.Max(x => x.High), ll = (double)win.Min(x => x.Low);
                double sm = (double)q[i].Close - 0.5 * (hh + ll), hl = hh - ll;
                bool first = i == lookbackPeriods - 1;
                sm1 = first ? sm : sm1 + k1 * (sm - sm1);
                sm2 = first ? sm1 : sm2 + k2 * (sm1 - sm2);
                hl1 = first ? hl : hl1 + k1 * (hl - hl1);
                hl2 = first ? hl1 : hl2 + k2 * (hl1 - hl2);
                double? smi = hl2 != 0 ? 100 * sm2 / (0.5 * hl2) : null;
                if (smi.HasValue) sig = first ? smi.Value : sig + ks * (smi.Value - sig);
                results[i].Smi = smi;
                results[i].Signal = smi.HasValue ? sig : null;
            }
            return results;
        }

        /// <summary>Schaff trend cycle: a stochastic over the cycle of the MACD line (fast, slow), smoothed over 3 bars.</summary>
        public static IEnumerable<StcResult> GetStc<TQuote>(this IEnumerable<TQuote> quotes, int cyclePeriods, int fastPeriods, int slowPeriods) where TQuote : IQuote
        {
            var q = quotes.ToList();
            var macd = MacdLine(Part(q, x => x.Close), fastPeriods, slowPeriods);
            var stc = Sma(RawStoch(macd, macd, macd, cyclePeriods), 3);
            return q.Select((x, i) => new StcResult { Date = x.Date, Stc = stc[i] }).ToList();
        }

        /// <summary>Money flow index: 100 - 100 / (1 + positive flow / negative flow) of typical price x volume over n bars.</summary>
        public static IEnumerable<MfiResult> GetMfi<TQuote>(this IEnumerable<TQuote> quotes, int lookbackPeriods) where TQuote : IQuote
        {
            var q = quotes.ToList();
            var tp = q.Select(x => (double)((x.High + x.Low + x.Close) / 3)).ToArray();
            return q.Select((x, i) =>
            {
                double? mfi = null;
                if (i >= lookbackPeriods)
                {
                    double pos = 0, neg = 0;
                    for (int j = i - lookbackPeriods + 1; j <= i; j++)
                    {
                        double flow = tp[j] * (double)q[j].Volume;
                        if (tp[j] > tp[j - 1]) pos += flow; else if (tp[j] < tp[j - 1]) neg += flow;
                    }
                    mfi = neg == 0 ? 100 : 100 - 100 / (1 + pos / neg);
                }
                return new MfiResult { Date = x.Date, Mfi = mfi };
            }).ToList();
        }

        // ---------- volatility and trend ----------

        /// <summary>Wilder's average true range; the first bar has no prior close, so the first value sits at bar n.</summary>
        public static IEnumerable<AtrResult> GetAtr<TQuote>(this IEnumerable<TQuote> quotes, int lookbackPeriods) where TQuote : IQuote
        {
            var q = quotes.ToList();
            var v = Atr(q, lookbackPeriods);
            // Only Atr is set; the library's result also carries the true range and the ATR as a
            // percent of close.
            return q.Select((x, i) => new AtrResult { Date = x.Date, Atr = v[i] }).ToList();
        }

        /// <summary>Wilder's directional movement: +DI, -DI from n bars on, ADX (Wilder average of DX) from bar 2n - 1 on.</summary>
        public static IEnumerable<AdxResult> GetAdx<TQuote>(this IEnumerable<TQuote> quotes, int lookbackPeriods) where TQuote : IQuote
        {
            var q = quotes.ToList();
            int n = lookbackPeriods;
            var results = q.Select(x => new AdxResult { Date = x.Date }).ToList();
            double tr = 0, pdm = 0, mdm = 0, dxSum = 0, adx = 0;
            for (int i = 1; i < q.Count; i++)
            {
                double h = (double)q[i].High, l = (double)q[i].Low, pc = (double)q[i - 1].Close;
                double up = h - (double)q[i - 1].High, down = (double)q[i - 1].Low - l;
                double t = Math.Max(h - l, Math.Max(Math.Abs(h - pc), Math.Abs(l - pc)));
                double p = up > down && up > 0 ? up : 0, m = down > up && down > 0 ? down : 0;
                if (i <= n) { tr += t; pdm += p; mdm += m; }
                else { tr = tr - tr / n + t; pdm = pdm - pdm / n + p; mdm = mdm - mdm / n + m; }
                if (i < n || tr == 0) continue;
                double pdi = 100 * pdm / tr, mdi = 100 * mdm / tr;
                results[i].Pdi = pdi;
                results[i].Mdi = mdi;
                double dx = pdi + mdi == 0 ? 0 : 100 * Math.Abs(pdi - mdi) / (pdi + mdi);
                if (i < 2 * n - 1) { dxSum += dx; continue; }
                adx = i == 2 * n - 1 ? (dxSum + dx) / n : (adx * (n - 1) + dx) / n;
                results[i].Adx = adx;
            }
            return results;
        }

        /// <summary>Bollinger bands: SMA of close plus and minus k population standard deviations.</summary>
        public static IEnumerable<BollingerBandsResult> GetBollingerBands<TQuote>(this IEnumerable<TQuote> quotes, int lookbackPeriods, double standardDeviations) where TQuote : IQuote
        {
            var q = quotes.ToList();
            var c = Part(q, x => x.Close);
            var sma = Sma(c, lookbackPeriods);
            return q.Select((x, i) =>
            {
                // Only the SMA and the two bands are set; the library also gives %B, z-score and
                // band width.
                var r = new BollingerBandsResult { Date = x.Date, Sma = sma[i] };
                if (sma[i].HasValue)
                {
                    double ss = 0;
                    for (int j = i - lookbackPeriods + 1; j <= i; j++) ss += Math.Pow(c[j].Value - sma[i].Value, 2);
                    double sd = Math.Sqrt(ss / lookbackPeriods);
                    r.UpperBand = sma[i] + standardDeviations * sd;
                    r.LowerBand = sma[i] - standardDeviations * sd;
                }
                return r;
            }).ToList();
        }

        /// <summary>SuperTrend: bands at the bar midpoint plus and minus multiplier x ATR; the line follows the lower band in an up trend, the upper in a down trend.</summary>
        public static IEnumerable<SuperTrendResult> GetSuperTrend<TQuote>(this IEnumerable<TQuote> quotes, int lookbackPeriods, double multiplier) where TQuote : IQuote
        {
            var q = quotes.ToList();
            var atr = Atr(q, lookbackPeriods);
            var results = q.Select(x => new SuperTrendResult { Date = x.Date }).ToList();
            double upper = 0, lower = 0;
            bool bullish = true;
            for (int i = lookbackPeriods; i < q.Count; i++)
            {
                double mid = (double)(q[i].High + q[i].Low) / 2, close = (double)q[i].Close, prevClose = (double)q[i - 1].Close;
                double basicUpper = mid + multiplier * atr[i].Value, basicLower = mid - multiplier * atr[i].Value;
                if (i == lookbackPeriods)
                {
                    bullish = close >= mid;
                    upper = basicUpper;
                    lower = basicLower;
                }
                else
                {
                    upper = basicUpper < upper || prevClose > upper ? basicUpper : upper;
                    lower = basicLower > lower || prevClose < lower ? basicLower : lower;
                }
                bullish = close > (bullish ? lower : upper);
                decimal line = (decimal)(bullish ? lower : upper);
                results[i].SuperTrend = line;
                if (bullish) results[i].LowerBand = line; else results[i].UpperBand = line;
            }
            return results;
        }

        /// <summary>Wilder's parabolic stop and reverse, starting long from the first bar's low.</summary>
        public static IEnumerable<ParabolicSarResult> GetParabolicSar<TQuote>(this IEnumerable<TQuote> quotes, double accelerationStep, double maxAccelerationFactor) where TQuote : IQuote
        {
            var q = quotes.ToList();
            var results = q.Select(x => new ParabolicSarResult { Date = x.Date }).ToList();
            if (q.Count == 0) return results;
            bool rising = true;
            double af = accelerationStep, ep = (double)q[0].High, sar = (double)q[0].Low;
            for (int i = 1; i < q.Count; i++)
            {
                double h = (double)q[i].High, l = (double)q[i].Low;
                sar += af * (ep - sar);
                if (rising)
                {
                    sar = Math.Min(sar, Math.Min((double)q[i - 1].Low, (double)q[Math.Max(i - 2, 0)].Low));
                    if (l < sar) { rising = false; sar = ep; ep = l; af = accelerationStep; }
                    else if (h > ep) { ep = h; af = Math.Min(af + accelerationStep, maxAccelerationFactor); }
                }
                else
                {
                    sar = Math.Max(sar, Math.Max((double)q[i - 1].High, (double)q[Math.Max(i - 2, 0)].High));
                    if (h > sar) { rising = true; sar = ep; ep = h; af = accelerationStep; }
                    else if (l < ep) { ep = l; af = Math.Min(af + accelerationStep, maxAccelerationFactor); }
                }
                // Reversal bars are not flagged; the library's result also marks them.
                results[i].Sar = sar;
            }
            return results;
        }

        /// <summary>Least-squares line of close over the last n bars: its slope, R squared and fitted value at the bar.</summary>
        public static IEnumerable<SlopeResult> GetSlope<TQuote>(this IEnumerable<TQuote> quotes, int lookbackPeriods) where TQuote : IQuote
        {
            var q = quotes.ToList();
            var c = Part(q, x => x.Close);
            int n = lookbackPeriods;
            return q.Select((x, i) =>
            {
                var r = new SlopeResult { Date = x.Date };
                if (i < n - 1) return r;
                double mx = 0, my = 0;
                for (int j = i - n + 1; j <= i; j++) { mx += j + 1; my += c[j].Value; }
                mx /= n; my /= n;
                double sxy = 0, sxx = 0, syy = 0;
                for (int j = i - n + 1; j <= i; j++)
                {
                    double dx = j + 1 - mx, dy = c[j].Value - my;
                    sxy += dx * dy; sxx += dx * dx; syy += dy * dy;
                }
                double slope = sxy / sxx;
                r.Slope = slope;
                r.RSquared = syy == 0 ? null : sxy * sxy / (sxx * syy);
                // The fitted value is set at every bar from its own window, whereas the library
                // gives Line only over the last n bars, from the final fit; intercept and standard
                // deviation, which the library also reports, are not set.
                r.Line = (decimal)(my + slope * (i + 1 - mx));
                return r;
            }).ToList();
        }

        /// <summary>Ehlers' Hilbert transform dominant cycle period of each bar.</summary>
        public static IEnumerable<HtlResult> GetHtTrendline<TQuote>(this IEnumerable<TQuote> quotes) where TQuote : IQuote
        {
            var q = quotes.ToList();
            int len = q.Count;
            var results = q.Select(x => new HtlResult { Date = x.Date }).ToList();
            double[] pr = q.Select(x => (double)(x.High + x.Low) / 2).ToArray();
            double[] sp = new double[len], dt = new double[len], pd = new double[len], q1 = new double[len], i1 = new double[len];
            double[] i2 = new double[len], q2 = new double[len], re = new double[len], im = new double[len], sd = new double[len];
            double Ht(double[] a, int i, double adj) => (0.0962 * a[i] + 0.5769 * a[i - 2] - 0.5769 * a[i - 4] - 0.0962 * a[i - 6]) * adj;
            for (int i = 0; i < len; i++)
            {
                if (i <= 5) continue;
                double adj = 0.075 * pd[i - 1] + 0.54;
                sp[i] = (4 * pr[i] + 3 * pr[i - 1] + 2 * pr[i - 2] + pr[i - 3]) / 10;
                dt[i] = Ht(sp, i, adj);
                q1[i] = Ht(dt, i, adj);
                i1[i] = dt[i - 3];
                double jI = Ht(i1, i, adj), jQ = Ht(q1, i, adj);
                i2[i] = 0.2 * (i1[i] - jQ) + 0.8 * i2[i - 1];
                q2[i] = 0.2 * (q1[i] + jI) + 0.8 * q2[i - 1];
                re[i] = 0.2 * (i2[i] * i2[i - 1] + q2[i] * q2[i - 1]) + 0.8 * re[i - 1];
                im[i] = 0.2 * (i2[i] * q2[i - 1] - q2[i] * i2[i - 1]) + 0.8 * im[i - 1];
                double p = im[i] != 0 && re[i] != 0 ? 2 * Math.PI / Math.Atan(im[i] / re[i]) : 0;
                if (p > 1.5 * pd[i - 1]) p = 1.5 * pd[i - 1];
                if (p < 0.67 * pd[i - 1]) p = 0.67 * pd[i - 1];
                p = Math.Min(Math.Max(p, 6), 50);
                pd[i] = 0.2 * p + 0.8 * pd[i - 1];
                sd[i] = 0.33 * pd[i] + 0.67 * sd[i - 1];
                // Only the cycle period is filled; the library's result also gives the trendline
                // and smoothed price, left unset in this stub.
                results[i].DcPeriods = (int)(sd[i] + 0.5);
            }
            return results;
        }

        // ---------- series helpers (null marks a bar without a value) ----------

        private static double?[] Part<TQuote>(List<TQuote> q, Func<TQuote, decimal> part) => q.Select(x => (double?)(double)part(x)).ToArray();

        private static bool Filled(double?[] x, int i, int n)
        {
            if (n < 1 || i < n - 1) return false;
            for (int j = i - n + 1; j <= i; j++) if (!x[j].HasValue) return false;
            return true;
        }

        private static double?[] Sma(double?[] x, int n)
            => x.Select((_, i) => Filled(x, i, n) ? x.Skip(i - n + 1).Take(n).Average() : null).ToArray();

        private static double?[] Wma(double?[] x, int n)
            => x.Select((_, i) =>
            {
                if (!Filled(x, i, n)) return (double?)null;
                double sum = 0;
                for (int k = 1; k <= n; k++) sum += k * x[i - n + k].Value;
                return sum / (n * (n + 1) / 2.0);
            }).ToArray();

        /// <summary>EMA seeded with the SMA of its first n values, then prev + 2 / (n + 1) x (value - prev).</summary>
        private static double?[] Ema(double?[] x, int n)
        {
            var r = new double?[x.Length];
            double k = 2.0 / (n + 1);
            for (int i = 0; i < x.Length; i++)
            {
                if (r.ElementAtOrDefault(i - 1) is double prev && x[i].HasValue) r[i] = prev + k * (x[i].Value - prev);
                else if (Filled(x, i, n) && (i < n || !x[i - n].HasValue)) r[i] = x.Skip(i - n + 1).Take(n).Average();
            }
            return r;
        }

        private static double?[] MacdLine(double?[] c, int fast, int slow)
        {
            var f = Ema(c, fast);
            var s = Ema(c, slow);
            return f.Select((v, i) => v - s[i]).ToArray();
        }

        private static double?[] Rsi(double?[] c, int n)
        {
            var r = new double?[c.Length];
            double gain = 0, loss = 0;
            int count = 0;
            for (int i = 1; i < c.Length; i++)
            {
                if (!c[i].HasValue || !c[i - 1].HasValue) { count = 0; gain = loss = 0; continue; }
                double d = c[i].Value - c[i - 1].Value, g = Math.Max(d, 0), l = Math.Max(-d, 0);
                count++;
                if (count <= n) { gain += g / n; loss += l / n; }
                else { gain = (gain * (n - 1) + g) / n; loss = (loss * (n - 1) + l) / n; }
                if (count >= n) r[i] = loss == 0 ? 100 : 100 - 100 / (1 + gain / loss);
            }
            return r;
        }

        private static double?[] RawStoch(double?[] h, double?[] l, double?[] c, int n)
            => c.Select((_, i) =>
            {
                if (!Filled(c, i, n)) return (double?)null;
                double hh = h.Skip(i - n + 1).Take(n).Max().Value, ll = l.Skip(i - n + 1).Take(n).Min().Value;
                return hh == ll ? 0 : 100 * (c[i].Value - ll) / (hh - ll);
            }).ToArray();

        private static double?[] Atr<TQuote>(List<TQuote> q, int n) where TQuote : IQuote
        {
            var r = new double?[q.Count];
            double atr = 0;
            for (int i = 1; i < q.Count; i++)
            {
                double h = (double)q[i].High, l = (double)q[i].Low, pc = (double)q[i - 1].Close;
                double tr = Math.Max(h - l, Math.Max(Math.Abs(h - pc), Math.Abs(l - pc)));
                atr = i <= n ? atr + tr / n : (atr * (n - 1) + tr) / n;
                if (i >= n) r[i] = atr;
            }
            return r;
        }
    }
}
