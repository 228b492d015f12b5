/*
 * Computes moving averages, RSI and rolling highs and lows over a whole TimeAwareSeries in one
 * pass, returning a new series bound to the same context. Each method reads the series' full
 * backing array through _allValues and fills a nullable result array sized to context.TotalBars.
 * The value at each index is built only from input values at that index or earlier, so a strategy
 * reading the result with ago indexing sees nothing from later bars. Warm-up bars that lack enough
 * history are left null for Average, Highest, Lowest and RSI. XAverage instead starts from the
 * first value.
 */
using System;
using System.Linq;
using BrivaNex.Models;

namespace BrivaNex.Backtest
{
    /// <summary>
    /// Indicator functions that work with TimeAwareSeries and respect ago indexing.
    /// All indicators return TimeAwareSeries to maintain time-awareness.
    /// </summary>
    public static class TimeAwareIndicatorExtensions
    {
        /// <summary>
        /// Simple Moving Average - calculated only up to current bar
        /// </summary>
        public static TimeAwareSeries<double?> Average(this TimeAwareDataContext context, TimeAwareSeries<double> series, int period)
        {
            // The result array is sized by the context rather than by the input series, so both
            // are expected to cover the same bars.
            var results = new double?[context.TotalBars];
            // This is the series' own backing array, not a copy, so the loops below read it but
            // must never write to it.
            var values = series._allValues(); // Extension method to access internal array

            for (int i = 0; i < context.TotalBars; i++)
            {
                if (i < period - 1)
                {
                    results[i] = null; // Not enough data
                }
                else
                {
                    double sum = 0;
                    for (int j = 0; j < period; j++)
                    {
                        sum += values[i - j];
                    }
                    // Example: with period 3 and values 1, 2, 3, 4, results are null, null, 2 and
                    // 3, since each bar averages itself and the two bars before it.
                    results[i] = sum / period;
                }
            }

            return context.CreateSeries(results, $"SMA({series._name},{period})");
        }

        /// <summary>
        /// Exponential Moving Average - calculated only up to current bar
        /// </summary>
        public static TimeAwareSeries<double?> XAverage(this TimeAwareDataContext context, TimeAwareSeries<double> series, int period)
        {
            var results = new double?[context.TotalBars];
            var values = series._allValues();
            // Smoothing weight, for example 2/(9+1) = 0.2 for period 9. With period 3 the weight
            // is 0.5, and values 10 then 20 give 10 then 15.
            double multiplier = 2.0 / (period + 1);

            for (int i = 0; i < context.TotalBars; i++)
            {
                if (i == 0)
                {
                    // The first bar seeds the average with its own value, so unlike Average there
                    // is no null warm-up.
                    results[i] = values[i];
                }
                else if (results[i - 1].HasValue)
                {
                    results[i] = (values[i] * multiplier) + (results[i - 1].Value * (1 - multiplier));
                }
                else
                {
                    results[i] = values[i];
                }
            }

            return context.CreateSeries(results, $"EMA({series._name},{period})");
        }

        /// <summary>
        /// Relative Strength Index - calculated only up to current bar using Wilder's smoothing
        /// </summary>
        public static TimeAwareSeries<double?> RSI(this TimeAwareDataContext context, TimeAwareSeries<double> series, int period)
        {
            var results = new double?[context.TotalBars];
            var values = series._allValues();

            // With fewer than period+1 bars there are not enough price changes to seed the
            // averages, so every entry stays null.
            if (context.TotalBars < period + 1)
            {
                return context.CreateSeries(results, $"RSI({series._name},{period})");
            }

            var gains = new double[context.TotalBars];
            var losses = new double[context.TotalBars];

            // Calculate price changes
            for (int i = 1; i < context.TotalBars; i++)
            {
                var change = values[i] - values[i - 1];
                gains[i] = change > 0 ? change : 0;
                losses[i] = change < 0 ? -change : 0;
            }

            // Initial SMA for first average gain/loss (Wilder's method)
            double avgGain = 0;
            double avgLoss = 0;

            // The seed averages the first `period` changes (indexes 1 through period). gains[0]
            // and losses[0] stay 0 because bar 0 has no previous bar.
            for (int i = 1; i <= period; i++)
            {
                avgGain += gains[i];
                avgLoss += losses[i];
            }
            avgGain /= period;
            avgLoss /= period;

            // Calculate RSI using Wilder's smoothing for bars from period onwards
            for (int i = period; i < context.TotalBars; i++)
            {
                // The first RSI lands at index `period`, using the seed averages directly. Example
                // with period 2 and values 10, 12, 11: the changes give avgGain 1 and avgLoss 0.5,
                // so rs is 2 and RSI is 100 − 100/3 ≈ 66.67.
                if (i == period)
                {
                    // First RSI calculation
                    if (avgLoss == 0)
                    {
                        // A zero average loss yields 100 even when the average gain is also zero,
                        // so a completely flat stretch reads as 100.
                        results[i] = 100; // No losses
                    }
                    else
                    {
                        var rs = avgGain / avgLoss;
                        results[i] = 100 - (100 / (1 + rs));
                    }
                }
                else
                {
                    // Subsequent calculations use Wilder's smoothing
                    avgGain = (avgGain * (period - 1) + gains[i]) / period;
                    // Wilder's smoothing keeps (period−1)/period of the previous average and adds
                    // 1/period of the new change. This carries the averages forward one bar at a
                    // time, so they must be updated in index order.
                    avgLoss = (avgLoss * (period - 1) + losses[i]) / period;

                    if (avgLoss == 0)
                    {
                        results[i] = 100; // No losses
                    }
                    else
                    {
                        var rs = avgGain / avgLoss;
                        results[i] = 100 - (100 / (1 + rs));
                    }
                }
            }

            return context.CreateSeries(results, $"RSI({series._name},{period})");
        }

        /// <summary>
        /// Highest value over a period - calculated only up to current bar
        /// </summary>
        public static TimeAwareSeries<double?> Highest(this TimeAwareDataContext context, TimeAwareSeries<double> series, int period)
        {
            var results = new double?[context.TotalBars];
            var values = series._allValues();

            for (int i = 0; i < context.TotalBars; i++)
            {
                if (i < period - 1)
                {
                    results[i] = null;
                }
                else
                {
                    // The window is the current bar plus the period−1 bars before it. Example:
                    // period 3 and values 5, 7, 6 give 7 at index 2.
                    var max = values[i];
                    for (int j = 1; j < period; j++)
                    {
                        if (values[i - j] > max)
                            max = values[i - j];
                    }
                    results[i] = max;
                }
            }

            return context.CreateSeries(results, $"Highest({series._name},{period})");
        }

        /// <summary>
        /// Lowest value over a period - calculated only up to current bar
        /// </summary>
        public static TimeAwareSeries<double?> Lowest(this TimeAwareDataContext context, TimeAwareSeries<double> series, int period)
        {
            var results = new double?[context.TotalBars];
            var values = series._allValues();

            for (int i = 0; i < context.TotalBars; i++)
            {
                if (i < period - 1)
                {
                    results[i] = null;
                }
                else
                {
                    // This mirrors Highest with the comparison reversed. For example, period 3 and
                    // values 5, 7, 6 give 5 at index 2.
                    var min = values[i];
                    for (int j = 1; j < period; j++)
                    {
                        if (values[i - j] < min)
                            min = values[i - j];
                    }
                    results[i] = min;
                }
            }

            return context.CreateSeries(results, $"Lowest({series._name},{period})");
        }

            /// <summary>
            /// This exposes the raw backing array through the internal GetAllValues, so only code
            /// in this assembly, such as the indicators above, can bypass ago indexing.
            /// </summary>
            internal static T[] _allValues<T>(this TimeAwareSeries<T> series) => series.GetAllValues();
    }
}
