/*
 * Builds an adaptive Supertrend line once in Initialize and trades crosses of the close through
 * it. ComputeAdaptiveSupertrend derives per-bar efficiency, volatility-ratio, momentum and
 * consistency scores, classifies each bar as trending, choppy or neutral, and from that shortens
 * or lengthens the ATR window and scales the band multiplier before ratcheting upper and lower
 * bands. The result has one nullable value per input bar, null during warm-up. Entry and exit
 * methods read it at history.Count - 1, so the history passed in must be a prefix of the data
 * given to Initialize. Each exit is the opposite side's entry cross.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using BrivaNex.Models;

namespace BrivaNex.Backtest
{
    public class AdaptiveSupertrendStrategy : StrategyBase
    {
        private readonly int _baseAtrLen, _adaptPeriod, _volRegimeLen, _smoothLen;
        private readonly int _maxAtrLen, _minAtrLen, _lsb;
        private readonly double _baseMult, _maxMult, _minMult;
        private List<double?> _superTrend;

        public AdaptiveSupertrendStrategy(
            int BaseATRLength,
            double BaseMultiplier,
            int AdaptivePeriod,
            int VolRegimeLength,
            int SmoothingPeriod,
            int MaxATRLength,
            int MinATRLength,
            double MaxMultiplier,
            double MinMultiplier,
            int LSB)
        {
            _baseAtrLen = BaseATRLength;
            _baseMult = BaseMultiplier;
            _adaptPeriod = AdaptivePeriod;
            _volRegimeLen = VolRegimeLength;
            _smoothLen = SmoothingPeriod;
            _maxAtrLen = MaxATRLength;
            _minAtrLen = MinATRLength;
            _maxMult = MaxMultiplier;
            _minMult = MinMultiplier;
            _lsb = LSB;
        }

        public override bool EntryAtClose => true;
        public override bool ExitAtClose  => true;

        public override void Initialize(List<MarketData> fullData)
        {
            _superTrend = ComputeAdaptiveSupertrend(
                fullData,
                _baseAtrLen,
                _baseMult,
                _adaptPeriod,
                _volRegimeLen,
                _smoothLen,
                _maxAtrLen,
                _minAtrLen,
                _maxMult,
                _minMult
            );
        }

        public override bool EnterLong(List<MarketData> history, MarketData bar)
        {
            if (_lsb == -1) return false;
            int i = history.Count - 1;
            // Rejects the first bar, which has no predecessor to compare, and any history longer
            // than the computed series.
            if (i < 1 || i >= _superTrend.Count || i - 1 >= _superTrend.Count)
                return false;
            // Nulls cover the warm-up, so nothing fires until two consecutive values exist.
            if (!_superTrend[i].HasValue || !_superTrend[i - 1].HasValue)
                return false;
            if (!CheckLongFilter(i)) return false;
            double close  = history[i].Close;
            double prev   = history[i - 1].Close;
            double st     = _superTrend[i].Value;
            double stPrev = _superTrend[i - 1].Value;
            // A cross from at or below to strictly above: closes 99 then 102 against line values
            // 100 and 101 fires.
            return close > st && prev <= stPrev;
        }

        public override bool EnterShort(List<MarketData> history, MarketData bar)
        {
            if (_lsb == +1) return false;
            int i = history.Count - 1;
            if (i < 1 || i >= _superTrend.Count || i - 1 >= _superTrend.Count)
                return false;
            if (!_superTrend[i].HasValue || !_superTrend[i - 1].HasValue)
                return false;
            if (!CheckShortFilter(i)) return false;
            double close  = history[i].Close;
            double prev   = history[i - 1].Close;
            double st     = _superTrend[i].Value;
            double stPrev = _superTrend[i - 1].Value;
            return close < st && prev >= stPrev;
        }

        /// <summary>
        /// Same condition as EnterShort but without the _lsb check or CheckShortFilter, so a long
        /// still closes when shorts are disabled or filtered.
        /// </summary>
        public override bool ExitLong(List<MarketData> history, MarketData bar, Trade openTrade)
        {
            int i = history.Count - 1;
            if (i < 1 || i >= _superTrend.Count || i - 1 >= _superTrend.Count)
                return false;
            if (!_superTrend[i].HasValue || !_superTrend[i - 1].HasValue)
                return false;
            double close  = history[i].Close;
            double prev   = history[i - 1].Close;
            double st     = _superTrend[i].Value;
            double stPrev = _superTrend[i - 1].Value;
            return close < st && prev >= stPrev;
        }

        /// <summary>
        /// Same condition as EnterLong, again without _lsb or the long filter.
        /// </summary>
        public override bool ExitShort(List<MarketData> history, MarketData bar, Trade openTrade)
        {
            int i = history.Count - 1;
            if (i < 1 || i >= _superTrend.Count || i - 1 >= _superTrend.Count)
                return false;
            if (!_superTrend[i].HasValue || !_superTrend[i - 1].HasValue)
                return false;
            double close  = history[i].Close;
            double prev   = history[i - 1].Close;
            double st     = _superTrend[i].Value;
            double stPrev = _superTrend[i - 1].Value;
            return close > st && prev <= stPrev;
        }

        #region ComputeAdaptiveSupertrend and SMA

        /// <summary>
        /// A running-sum mean whose window grows until it reaches period, so early values average
        /// fewer points: period 3 on 2, 4, 6, 8 gives 2, 3, 4, 6.
        /// </summary>
        private static double[] SMA(double[] series, int period)
        {
            int n = series.Length;
            var ret = new double[n];
            double sum = 0;
            for (int i = 0; i < n; i++)
            {
                sum += series[i];
                if (i >= period) sum -= series[i - period];
                ret[i] = sum / Math.Min(period, i + 1);
            }
            return ret;
        }

        private static List<double?> ComputeAdaptiveSupertrend(
            List<MarketData> data,
            int baseAtrLength,
            double baseMultiplier,
            int adaptivePeriod,
            int volRegimeLength,
            int smoothingPeriod,
            int maxAtrLength,
            int minAtrLength,
            double maxMultiplier,
            double minMultiplier)
        {
            int n = data.Count;
            int lookback = Math.Max(
                Math.Max(baseAtrLength, adaptivePeriod),
                Math.Max(volRegimeLength, smoothingPeriod)
            ) + 1;
            // Fewer bars than the longest parameter plus one yields n nulls, so every Enter and
            // Exit check then returns false.
            if (n < lookback)
                return new List<double?>(new double?[n]);

            double[] tr   = new double[n];
            double[] hl2  = new double[n];
            for (int i = 0; i < n; i++)
            {
                // The first bar has no previous close, so its true range is just high minus low.
                double prevClose = (i > 0) ? data[i - 1].Close : data[i].Close;
                tr[i] = Math.Max(
                    data[i].High - data[i].Low,
                    Math.Max(Math.Abs(data[i].High - prevClose),
                             Math.Abs(data[i].Low  - prevClose))
                );
                hl2[i] = (data[i].High + data[i].Low) * 0.5;
            }

            // atrBase is a plain SMA of true range over baseAtrLength and feeds only the
            // volatility ratio.
            double[] atrBase = SMA(tr, baseAtrLength);

            double[] raw_er      = new double[n];
            double[] raw_vr      = new double[n];
            double[] raw_mom     = new double[n];
            double[] raw_consist = new double[n];

            for (int i = 0; i < n; i++)
            {
                // Efficiency is the absolute net close change over adaptivePeriod bars divided by
                // the summed true range of those bars: a net move of 4 over ranges summing 10
                // gives 0.4. Before adaptivePeriod bars, or with zero range, the neutral 0.5 is
                // used.
                if (i >= adaptivePeriod)
                {
                    double sumAbs = 0, sumRange = 0;
                    for (int j = 0; j < adaptivePeriod && (i - j) >= 0 && (i - j - 1) >= 0; j++)
                    {
                        sumAbs   += Math.Abs(data[i - j].Close - data[i - j - 1].Close);
                        sumRange += tr[i - j];
                    }
                    double net = Math.Abs(data[i].Close - data[i - adaptivePeriod].Close);
                    raw_er[i] = sumRange > 0 ? net / sumRange : 0.5;
                }
                else raw_er[i] = 0.5;

                {
                    // Volatility ratio is the current atrBase over its own mean across the last
                    // volRegimeLength bars (fewer at the start); above 1 means ranges are
                    // widening, and 1.0 is used when the mean is zero.
                    int startVr = Math.Max(0, i - volRegimeLength + 1);
                    double sumBase = 0;
                    for (int k = startVr; k <= i; k++) sumBase += atrBase[k];
                    double avgBase = sumBase / (i - startVr + 1);
                    raw_vr[i] = avgBase > 0 ? atrBase[i] / avgBase : 1.0;
                }

                if (i >= adaptivePeriod)
                {
                    // Both branches add the signed close change, so signedNet equals close[i] -
                    // close[i - adaptivePeriod] and raw_mom takes the same value as raw_er on
                    // these bars, with 0.0 rather than 0.5 as its fallback.
                    double signedNet = 0, sumRange2 = 0;
                    for (int j = 0; j < adaptivePeriod && (i - j) >= 0 && (i - j - 1) >= 0; j++)
                    {
                        if (data[i - j].Close > data[i - j - 1].Close)
                            signedNet += (data[i - j].Close - data[i - j - 1].Close);
                        else
                            signedNet -= (data[i - j - 1].Close - data[i - j].Close);
                        sumRange2 += tr[i - j];
                    }
                    raw_mom[i] = sumRange2 > 0 ? Math.Abs(signedNet) / sumRange2 : 0.0;
                }
                else raw_mom[i] = 0.0;

                if (i >= adaptivePeriod)
                {
                    // Consistency is the share of window bars whose close moved in the net
                    // direction: 7 of 10 gives 0.7. Flat bars never count, and a zero net move
                    // gives 0.
                    double netMove = 0;
                    for (int j = 0; j < adaptivePeriod && (i - j) >= 0 && (i - j - 1) >= 0; j++)
                    {
                        if (data[i - j].Close > data[i - j - 1].Close)
                            netMove += (data[i - j].Close - data[i - j - 1].Close);
                        else
                            netMove -= (data[i - j - 1].Close - data[i - j].Close);
                    }
                    int countUp = 0;
                    for (int j = 0; j < adaptivePeriod && (i - j) >= 0 && (i - j - 1) >= 0; j++)
                    {
                        bool upBar   = data[i - j].Close > data[i - j - 1].Close;
                        bool downBar = data[i - j].Close < data[i - j - 1].Close;
                        if ((upBar && netMove > 0) || (downBar && netMove < 0))
                            countUp++;
                    }
                    raw_consist[i] = adaptivePeriod > 0 ? (double)countUp / adaptivePeriod : 0.0;
                }
                else raw_consist[i] = 0.0;
            }

            // Each score is smoothed with the growing-window SMA before the regime tests below use
            // it.
            double[] er      = SMA(raw_er,      smoothingPeriod);
            double[] vr      = SMA(raw_vr,      smoothingPeriod);
            double[] mom     = SMA(raw_mom,     smoothingPeriod);
            double[] consist = SMA(raw_consist, smoothingPeriod);

            double[] raw_ATR = new double[n];
            for (int i = 0; i < n; i++)
            {
                // Regime 1 (trending) needs mom > 0.4 and consist > 0.65 and is tested first; -1
                // (choppy) needs er < 0.25 with vr > 1.3; anything else is 0.
                int regime = (mom[i] > 0.4 && consist[i] > 0.65) ?  1 :
                             (er[i]  < 0.25 && vr[i]  > 1.3   ) ? -1 : 0;

                // Trending shortens the window and choppy lengthens it: with base 14 and min 7,
                // mom 0.5 gives 14 - round(1.05) = 13; with max 28, er 0.2 gives 14 + round(3.36)
                // = 17.
                double effAtr = regime switch
                {
                    1  => baseAtrLength - Math.Round(
                            (baseAtrLength - minAtrLength) * mom[i] * 0.3),
                    -1 => baseAtrLength + Math.Round(
                            (maxAtrLength - baseAtrLength) * (1.0 - er[i]) * 0.3),
                    _  => baseAtrLength
                };
                // Math.Clamp throws ArgumentException when minAtrLength exceeds maxAtrLength, so
                // those limits must be ordered; the same holds for the multiplier limits.
                raw_ATR[i] = Math.Clamp(effAtr, minAtrLength, maxAtrLength);
            }
            double[] adaptiveATR = SMA(raw_ATR, smoothingPeriod);

            double[] raw_MULT = new double[n];
            for (int i = 0; i < n; i++)
            {
                // The multiplier first grows with the volatility ratio and then takes a regime
                // factor: base 3 with vr 1 in regime 0 gives 3 x 1.1 x 1.05 = 3.465.
                double effMult = baseMultiplier * (0.9 + 0.2 * vr[i]);
                int regime = (mom[i] > 0.4 && consist[i] > 0.65) ?  1 :
                             (er[i]  < 0.25 && vr[i]  > 1.3   ) ? -1 : 0;
                // Trending tightens the band, with a factor from 0.9 to 1.0 as consist falls from
                // 1 to 0; choppy widens it, from 1.0 to 1.15 as er falls from 1 to 0.
                if (regime == 1)
                    effMult *= (0.9 + 0.1 * (1.0 - consist[i]));
                else if (regime == -1)
                    effMult *= (1.0 + 0.15 * (1.0 - er[i]));
                else
                    effMult *= (0.95 + 0.1 * vr[i]);

                raw_MULT[i] = Math.Clamp(effMult, minMultiplier, maxMultiplier);
            }
            double[] adaptiveMULT = SMA(raw_MULT, smoothingPeriod);

            var rawUpper = new double[n];
            var rawLower = new double[n];
            var superT    = new double[n];
            for (int i = 0; i < n; i++)
            {
                // Before smoothingPeriod bars, the base length and multiplier stand in for the
                // adaptive ones; after that the smoothed ATR length is rounded to a whole window
                // of at least 1 bar.
                int lookbackLen = (i >= smoothingPeriod)
                    ? Math.Max(1, (int)Math.Round(adaptiveATR[i]))
                    : baseAtrLength;
                int startATR = Math.Max(0, i - lookbackLen + 1);
                double sumTR = 0;
                for (int k = startATR; k <= i; k++)
                    sumTR += tr[k];
                // The current ATR is a plain mean of true range over that window, shortened at the
                // start of the series.
                double atrCurrent = sumTR / (i - startATR + 1);

                double multCurrent = (i >= smoothingPeriod)
                    ? adaptiveMULT[i]
                    : baseMultiplier;

                double rawU = hl2[i] + (multCurrent * atrCurrent);
                double rawL = hl2[i] - (multCurrent * atrCurrent);

                if (i == 0)
                {
                    rawUpper[0] = rawU;
                    rawLower[0] = rawL;
                    superT[0]   = rawU;
                }
                else
                {
                    // The upper band only moves down unless the previous close was above it, which
                    // resets it to the fresh value; the lower band mirrors this upward, so both
                    // ratchet toward price during a move.
                    rawUpper[i] = (rawU < rawUpper[i - 1] || data[i - 1].Close > rawUpper[i - 1])
                                  ? rawU
                                  : rawUpper[i - 1];
                    rawLower[i] = (rawL > rawLower[i - 1] || data[i - 1].Close < rawLower[i - 1])
                                  ? rawL
                                  : rawLower[i - 1];

                    // The line sits on one band: it stays on the upper band while the close is at
                    // or below it and flips to the lower band on a close above, stays on the lower
                    // band while the close is at or above it, and flips up otherwise. The exact ==
                    // tests work because superT is always copied from one of the band arrays.
                    double prevSuperT = superT[i - 1];
                    if (prevSuperT == rawUpper[i - 1] && data[i].Close <= rawUpper[i])
                        superT[i] = rawUpper[i];
                    else if (prevSuperT == rawUpper[i - 1] && data[i].Close > rawUpper[i])
                        superT[i] = rawLower[i];
                    else if (prevSuperT == rawLower[i - 1] && data[i].Close >= rawLower[i])
                        superT[i] = rawLower[i];
                    else
                        superT[i] = rawUpper[i];
                }
            }

            var result = new List<double?>(n);
            // Values before max(baseAtrLength, smoothingPeriod) + 10 bars become null: base 10
            // with smoothing 5 blanks the first 20.
            int warmup = Math.Max(baseAtrLength, smoothingPeriod) + 10;
            for (int i = 0; i < n; i++)
            {
                if (i < warmup) result.Add(null);
                else            result.Add(superT[i]);
            }
            return result;
        }

        #endregion
    }
}
