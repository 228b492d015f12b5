/*
 * Scores every bar for bullish and bearish regime strength on a 0 to 100 scale. Calculate first
 * builds full-length EMA, RSI, Donchian channel and rolling linear-regression series from the
 * input lists. It then counts, for each bar, how many of five bullish and five bearish tests pass,
 * and stores 20 points per passing test in two arrays. The getters only read those arrays, so
 * Calculate must run first, and each call replaces the previous results. The static helpers return
 * one value per input bar, so their outputs are indexed with the same bar index as the prices.
 */
using System;
using System.Collections.Generic;

namespace BrivaNex.Indicator.RegimeDetector
{
    /// <summary>
    /// Dual-line Regime Detector
    /// Uptrend Line: bullish strength score (0-100%)
    /// Downtrend Line: bearish strength score (0-100%)
    /// </summary>
    public class RegimeDetectorCore
    {
        /// <summary>
        /// Window length for the Donchian channel; it also raises the warm-up bar count whenever it
        /// exceeds the fixed periods.
        /// </summary>
        private readonly int _lookbackBars;

        // Constants
        private const int EMA_Period = 30;
        private const int RSI_Period = 14;
        private const double RSI_Bullish = 60;
        private const double RSI_Bearish = 40;
        private const int HighLow_Lookback = 5;
        private const int LinReg_Period = 20;
        /// <summary>
        /// Minimum fit quality, on R²'s 0 to 1 scale, for a regression slope to count as a trend,
        /// so a slope from a noisy window is ignored.
        /// </summary>
        private const double RSquared_Threshold = 0.5;

        // Results storage
        private int _barCount;
        /// <summary>
        /// Start empty so the getters return 0 and the list copies are empty before Calculate has
        /// run.
        /// </summary>
        private double[] _uptrendScores = Array.Empty<double>();
        private double[] _downtrendScores = Array.Empty<double>();

        public RegimeDetectorCore(int lookbackBars = 20)
        {
            _lookbackBars = lookbackBars;
        }

        /// <summary>
        /// Calculate dual-line regime detector.
        /// </summary>
        public void Calculate(List<double> closes, List<double> highs, List<double> lows)
        {
            // highs and lows are read at the same positions as closes, so each needs at least
            // closes.Count entries.
            _barCount = closes.Count;
            _uptrendScores = new double[_barCount];
            _downtrendScores = new double[_barCount];

            // Calculate all indicators
            var ema = CalculateEMA(closes, EMA_Period);
            var rsi = CalculateRSI(closes, RSI_Period);
            // The Donchian window is the only period set through the constructor; the rest are
            // constants.
            var donchian = CalculateDonchian(highs, lows, _lookbackBars);
            var linReg = CalculateLinearRegression(closes, LinReg_Period);

            // Calculate scores for each bar
            for (int i = 0; i < _barCount; i++)
            {
                // Need enough bars for all indicators
                int minBarsNeeded = Math.Max(Math.Max(EMA_Period, LinReg_Period), 
                                            Math.Max(RSI_Period, _lookbackBars));
                
                // Warm-up: with the default lookback of 20 the bound is max(30, 20, 14, 20) = 30,
                // so bars 0 to 29 score 0 on both lines, while a lookback of 50 moves it to 50;
                // before that point the helpers return partial averages or placeholders.
                if (i < minBarsNeeded)
                {
                    _uptrendScores[i] = 0;
                    _downtrendScores[i] = 0;
                    continue;
                }

                double close = closes[i];
                double high = highs[i];
                double low = lows[i];

                // Get indicator values
                double emaValue = ema[i];
                double slope = linReg.Slopes[i];
                double rSquared = linReg.RSquared[i];
                double rsiValue = rsi[i];
                // The channel window includes the current bar, so the close always lies between
                // Lower and Upper, and the midpoint splits that range in half.
                double donchianMid = (donchian.Upper[i] + donchian.Lower[i]) / 2;

                // Calculate recent high/low (5 bars back)
                double recentHigh = double.MinValue;
                double recentLow = double.MaxValue;
                // Scans the five bars before i, leaving out bar i itself, so that bar i's own high
                // or low can exceed them.
                for (int j = Math.Max(0, i - HighLow_Lookback); j < i; j++)
                {
                    if (highs[j] > recentHigh) recentHigh = highs[j];
                    if (lows[j] < recentLow) recentLow = lows[j];
                }

                // ==================== UPTREND CONDITIONS (5 conditions) ====================
                int uptrendTrue = 0;

                // Condition 1: LinReg Slope > 0 and R² > 0.5
                if (slope > 0 && rSquared > RSquared_Threshold)
                    uptrendTrue++;

                // Condition 2: close > EMA30
                if (close > emaValue)
                    uptrendTrue++;

                // Condition 3: close > Donchian midpoint
                if (close > donchianMid)
                    uptrendTrue++;

                // Condition 4: RSI > 60
                if (rsiValue > RSI_Bullish)
                    uptrendTrue++;

                // Condition 5: high > recent 5-bar high (breakout)
                if (i >= HighLow_Lookback && high > recentHigh)
                    uptrendTrue++;

                // ==================== DOWNTREND CONDITIONS (5 conditions) ====================
                int downtrendTrue = 0;

                // Condition 1: LinReg Slope < 0 and R² > 0.5
                if (slope < 0 && rSquared > RSquared_Threshold)
                    downtrendTrue++;

                // Condition 2: close < EMA30
                if (close < emaValue)
                    downtrendTrue++;

                // Condition 3: close < Donchian midpoint
                if (close < donchianMid)
                    downtrendTrue++;

                // Condition 4: RSI < 40
                if (rsiValue < RSI_Bearish)
                    downtrendTrue++;

                // Condition 5: low < recent 5-bar low (breakdown)
                if (i >= HighLow_Lookback && low < recentLow)
                    downtrendTrue++;

                // Calculate scores (0-100%)
                _uptrendScores[i] = uptrendTrue * 20.0;  // 5 conditions × 20% = 100%
                // Example: three passing tests give 60. The first four tests on each line exclude
                // their counterparts, and a close or RSI exactly on a threshold counts for
                // neither, but a bar that breaks both the prior high and the prior low passes both
                // fifth tests, so the two scores need not sum to 100.
                _downtrendScores[i] = downtrendTrue * 20.0;
            }
        }

        /// <summary>
        /// Get uptrend score for a bar (0-100%).
        /// </summary>
        public double GetUptrendScore(int barIndex)
        {
            // Any index outside the stored range, including every index before Calculate runs,
            // returns 0 instead of throwing, the same value as a warm-up bar.
            if (barIndex < 0 || barIndex >= _barCount) return 0;
            return _uptrendScores[barIndex];
        }

        /// <summary>
        /// Get downtrend score for a bar (0-100%).
        /// </summary>
        public double GetDowntrendScore(int barIndex)
        {
            // Uses the same range rule as GetUptrendScore.
            if (barIndex < 0 || barIndex >= _barCount) return 0;
            return _downtrendScores[barIndex];
        }

        /// <summary>
        /// Get all uptrend scores.
        /// </summary>
        public List<double> GetAllUptrendScores()
        {
            // Returns a new list, so callers can change it without altering the stored scores.
            return new List<double>(_uptrendScores);
        }

        /// <summary>
        /// Get all downtrend scores.
        /// </summary>
        public List<double> GetAllDowntrendScores()
        {
            return new List<double>(_downtrendScores);
        }

        // ==================== HELPER FUNCTIONS ====================

        /// <summary>
        /// Calculate EMA.
        /// </summary>
        private static List<double> CalculateEMA(List<double> prices, int period)
        {
            var results = new List<double>(prices.Count);
            // Smoothing factor: for the 30-bar period used here it is 2/31 ≈ 0.0645, so each new
            // price pulls the EMA about 6.5% of the way toward it.
            double multiplier = 2.0 / (period + 1);
            double previousEma = 0;

            for (int i = 0; i < prices.Count; i++)
            {
                double ema;
                // Before a full period exists, the value is the average of all prices so far, so
                // every bar gets a number.
                if (i < period - 1)
                {
                    // Simple average until we have enough data
                    double sum = 0;
                    for (int j = 0; j <= i; j++)
                        sum += prices[j];
                    ema = sum / (i + 1);
                }
                else if (i == period - 1)
                {
                    // First period is simple average
                    double sum = 0;
                    // Seeds the recursion with the simple average of bars 0 to period-1.
                    for (int j = 0; j < period; j++)
                        sum += prices[i - j];
                    ema = sum / period;
                }
                else
                {
                    // EMA formula
                    ema = (prices[i] - previousEma) * multiplier + previousEma;
                }

                results.Add(ema);
                // Carried forward because the recursive branch needs the previous bar's value,
                // starting from the seeded average.
                previousEma = ema;
            }

            return results;
        }

        /// <summary>
        /// Calculate RSI.
        /// </summary>
        private static List<double> CalculateRSI(List<double> prices, int period)
        {
            var results = new List<double>(prices.Count);
            // Index 0 holds a placeholder 0, so gains[i] and losses[i] describe the move into bar
            // i.
            var gains = new List<double> { 0 };
            var losses = new List<double> { 0 };

            // Calculate gains and losses
            for (int i = 1; i < prices.Count; i++)
            {
                double change = prices[i] - prices[i - 1];
                gains.Add(change > 0 ? change : 0);
                losses.Add(change < 0 ? -change : 0);
            }

            double avgGain = 0, avgLoss = 0;

            for (int i = 0; i < prices.Count; i++)
            {
                if (i < period)
                {
                    // Bars 0 to period-1 get a neutral 50; with period 14 the first computed value
                    // is at bar 14.
                    results.Add(50); // Neutral until enough data
                }
                else if (i == period)
                {
                    // First RSI calculation (simple average)
                    double sumGains = 0, sumLosses = 0;
                    // Averages the first period changes, gains[1] to gains[period], which need
                    // prices 0 to period.
                    for (int j = 1; j <= period; j++)
                    {
                        sumGains += gains[j];
                        sumLosses += losses[j];
                    }
                    avgGain = sumGains / period;
                    avgLoss = sumLosses / period;

                    // Example: avgGain 1 and avgLoss 0.5 give 100 - 100/(1+2) ≈ 66.7. A zero
                    // average loss yields 100, even for a completely flat window.
                    double rsi = avgLoss == 0 ? 100 : 100 - (100 / (1 + avgGain / avgLoss));
                    results.Add(rsi);
                }
                else
                {
                    // Wilder's smoothing
                    avgGain = (avgGain * (period - 1) + gains[i]) / period;
                    // Each step keeps (period-1)/period of the previous average, 13/14 for period
                    // 14, so older moves fade gradually.
                    avgLoss = (avgLoss * (period - 1) + losses[i]) / period;

                    double rsi = avgLoss == 0 ? 100 : 100 - (100 / (1 + avgGain / avgLoss));
                    results.Add(rsi);
                }
            }

            return results;
        }

        /// <summary>
        /// Calculate Linear Regression.
        /// </summary>
        private static LinearRegressionResult CalculateLinearRegression(List<double> closes, int period)
        {
            int count = closes.Count;
            var slopes = new List<double>(count);
            var rSquared = new List<double>(count);

            for (int i = 0; i < count; i++)
            {
                // Bars before the first full window get slope 0 and R² 0, which never pass either
                // regression test.
                if (i < period - 1)
                {
                    slopes.Add(0);
                    rSquared.Add(0);
                }
                else
                {
                    int n = period;
                    double sumX = 0, sumY = 0, sumXY = 0, sumX2 = 0;

                    for (int j = 0; j < n; j++)
                    {
                        // x runs 0 to n-1 from oldest to newest, so a positive slope means closes
                        // rising toward bar i, measured in price units per bar.
                        int idx = i - (n - 1) + j;
                        double x = j;
                        double y = closes[idx];

                        sumX += x;
                        sumY += y;
                        sumXY += x * y;
                        sumX2 += x * x;
                    }

                    // Calculate slope
                    double denominator = n * sumX2 - sumX * sumX;
                    // The denominator depends only on n: for n = 20, sumX = 190 and sumX2 = 2470,
                    // giving 20*2470 - 190² = 13300.
                    if (denominator == 0)
                    {
                        slopes.Add(0);
                        rSquared.Add(0);
                    }
                    else
                    {
                        // Ordinary least-squares slope and intercept of the line fitted through
                        // the window.
                        double m = (n * sumXY - sumX * sumY) / denominator;
                        double b = (sumY - m * sumX) / n;

                        // Calculate R²
                        double yMean = sumY / n;
                        double ssRes = 0;
                        double ssTot = 0;

                        for (int j = 0; j < n; j++)
                        {
                            int idx = i - (n - 1) + j;
                            double y = closes[idx];
                            double yPred = b + m * j;

                            ssRes += Math.Pow(y - yPred, 2);
                            ssTot += Math.Pow(y - yMean, 2);
                        }

                        // R² is 1 minus the share of variance the line leaves unexplained; a
                        // window of identical closes has ssTot 0 and is given 0.
                        double r2 = ssTot == 0 ? 0 : 1 - (ssRes / ssTot);

                        slopes.Add(m);
                        rSquared.Add(r2);
                    }
                }
            }

            return new LinearRegressionResult
            {
                Slopes = slopes,
                RSquared = rSquared
            };
        }

        /// <summary>
        /// Calculate Donchian Channel.
        /// </summary>
        private static DonchianResult CalculateDonchian(List<double> highs, List<double> lows, int period)
        {
            int count = highs.Count;
            var upper = new List<double>(count);
            var lower = new List<double>(count);

            for (int i = 0; i < count; i++)
            {
                // Early bars use every bar so far, so the channel can only widen until a full
                // window exists.
                if (i < period - 1)
                {
                    // Not enough data, use available
                    double maxHigh = double.MinValue;
                    double minLow = double.MaxValue;

                    for (int j = 0; j <= i; j++)
                    {
                        if (highs[j] > maxHigh) maxHigh = highs[j];
                        if (lows[j] < minLow) minLow = lows[j];
                    }

                    upper.Add(maxHigh);
                    lower.Add(minLow);
                }
                else
                {
                    // Full period
                    double maxHigh = double.MinValue;
                    double minLow = double.MaxValue;

                    // Window of period bars that ends at and includes bar i.
                    for (int j = i - period + 1; j <= i; j++)
                    {
                        if (highs[j] > maxHigh) maxHigh = highs[j];
                        if (lows[j] < minLow) minLow = lows[j];
                    }

                    upper.Add(maxHigh);
                    lower.Add(minLow);
                }
            }

            return new DonchianResult
            {
                Upper = upper,
                Lower = lower
            };
        }

        // ==================== RESULT CLASSES ====================

        private class LinearRegressionResult
        {
            public List<double> Slopes { get; set; } = new();
            public List<double> RSquared { get; set; } = new();
        }

        private class DonchianResult
        {
            public List<double> Upper { get; set; } = new();
            public List<double> Lower { get; set; } = new();
        }
    }
}
