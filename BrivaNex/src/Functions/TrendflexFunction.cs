using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivaNex.Functions
{
    /// <summary>
    /// Ehlers Trendflex: average of (smoothed − smoothed[i]) over the last "length" bars
    /// using a Super Smoother pre-filter.
    /// 
    /// Converted from Pine Script V6: "Ehlers Trendflex"
    /// 
    /// This implementation follows the Pine Script logic:
    /// 1. Apply Ehlers Super Smoother to close prices
    /// 2. Calculate difference between current smoothed value and each historical value
    /// 3. Return the simple average of these differences over the specified length
    /// </summary>
    public static class TrendflexFunction
    {
        /// <summary>
        /// Calculates the Trendflex value for the current bar.
        /// The Trendflex oscillator measures trend strength by comparing the current
        /// smoothed price to its historical values over a lookback period.
        /// </summary>
        /// <param name="prices">Array of price values (typically close prices)</param>
        /// <param name="length">Lookback period for trend measurement (default: 14)</param>
        /// <returns>Trendflex value indicating trend strength and direction</returns>
        public static double Calculate(double[] prices, int length = 14)
        {
            // A null array or fewer than 2 × length prices returns 0.0, which is the same value
            // GetSignal reads as Neutral.
            if (prices == null || prices.Length < length * 2)
                return 0.0;

            // Apply Ehlers Super Smoother with period = length/2 (as specified in Pine Script)
            int smootherPeriod = length / 2;
            // length 1 would give period 0, and ApplySuperSmoother divides by the period.
            if (smootherPeriod < 1) smootherPeriod = 1;

            double[] smoothed = ApplySuperSmoother(prices, smootherPeriod);
            
            if (smoothed.Length < length)
                return 0.0;

            // Calculate Trendflex: SMA over 'length' periods of (smoothed - smoothed[i])
            // This matches the Pine Script: ta.sma(ff - ff[i], length)
            double sum = 0.0;
            // Every difference is taken against the final bar, so only the latest trend is
            // reported.
            double currentValue = smoothed[smoothed.Length - 1];
            
            for (int i = 1; i <= length; i++)
            {
                if (smoothed.Length - 1 - i >= 0)
                {
                    sum += (currentValue - smoothed[smoothed.Length - 1 - i]);
                }
            }

            // Example with length 2 and smoothed ending 10, 11, 13: ((13 − 11) + (13 − 10)) / 2 =
            // 2.5.
            return sum / length; // Simple average (SMA)
        }
        
        /// <summary>
        /// Calculates Trendflex with explicit smoother period (for custom configurations)
        /// </summary>
        /// <param name="prices">Array of price values</param>
        /// <param name="length">Lookback period for trend calculation</param>
        /// <param name="smootherPeriod">Period for Ehlers Super Smoother pre-filter</param>
        /// <returns>Trendflex value</returns>
        public static double Calculate(double[] prices, int length, int smootherPeriod)
        {
            // smootherPeriod is used as given, without the clamp the other overload applies. It is
            // expected to be at least 1.
            if (prices == null || prices.Length < length * 2)
                return 0.0;

            double[] smoothed = ApplySuperSmoother(prices, smootherPeriod);
            
            if (smoothed.Length < length)
                return 0.0;

            double sum = 0.0;
            double currentValue = smoothed[smoothed.Length - 1];
            
            // Calculate sum of differences: smoothed - smoothed[i] for i=1 to length
            for (int i = 1; i <= length; i++)
            {
                if (smoothed.Length - 1 - i >= 0)
                {
                    sum += (currentValue - smoothed[smoothed.Length - 1 - i]);
                }
            }

            return sum / length; // Simple average (SMA)
        }
        
        /// <summary>
        /// Calculates Trendflex values for an entire price series
        /// Useful for generating Trendflex arrays for display or further analysis
        /// </summary>
        /// <param name="prices">Array of price values</param>
        /// <param name="length">Lookback period for Trendflex calculation</param>
        /// <returns>Array of Trendflex values (same length as input, with NaN for insufficient data)</returns>
        public static double[] CalculateSeries(double[] prices, int length = 14)
        {
            // Null or empty input gives an empty array.
            if (prices == null || prices.Length == 0)
                return new double[0];
            
            double[] results = new double[prices.Length];
            
            // Calculate smoother period (length / 2, minimum 1)
            int smootherPeriod = length / 2;
            if (smootherPeriod < 1) smootherPeriod = 1;
            
            // First pass: calculate all smoothed values
            double[] smoothed = ApplySuperSmoother(prices, smootherPeriod);
            
            // Second pass: calculate Trendflex for each bar with sufficient data
            for (int i = 0; i < prices.Length; i++)
            {
                // The first length bars are NaN. Later bars need only length earlier values,
                // whereas Calculate requires 2 × length.
                if (i < length)
                {
                    // Not enough historical data - return NaN
                    results[i] = double.NaN;
                    continue;
                }
                
                double sum = 0.0;
                // The smoother is causal, so results[i] matches Calculate on prices[0..i] whenever
                // i + 1 ≥ 2 × length.
                double currentValue = smoothed[i];
                
                // Calculate sum of (currentSmoothed - historicalSmoothed)
                for (int j = 1; j <= length; j++)
                {
                    if (i - j >= 0)
                    {
                        sum += (currentValue - smoothed[i - j]);
                    }
                }
                
                results[i] = sum / length;
            }
            
            return results;
        }
        
        /// <summary>
        /// Applies Ehlers Super Smoother Filter.
        /// This is a 2-pole infinite impulse response (IIR) filter designed to
        /// remove high-frequency noise while preserving the underlying trend.
        /// 
        /// Formula: smooth = (1 − a0 + a1) × price + a0 × prev − a1 × prev2
        /// Where: a0 = 2 × exp(−π√2/period) × cos(π√2/period), a1 = exp(−π√2/period)²
        /// </summary>
        /// <param name="prices">Input price array</param>
        /// <param name="period">Filter period (typically length/2 for Trendflex)</param>
        /// <returns>Smoothed price array</returns>
        public static double[] ApplySuperSmoother(double[] prices, int period)
        {
            if (prices == null || prices.Length == 0)
                return new double[0];
            
            // The output always has the same length as the input.
            double[] smoothed = new double[prices.Length];
            
            // Calculate smoother coefficients (Ehlers Super Smoother)
            double w = 4.442212012175967 / period; // π * √2 / period
            double cosW = Math.Cos(w);
            double expW = Math.Exp(-4.442212012175967 / period); // -π * √2 / period
            
            // b0 = 1 − a0 + a1 gives unit gain, so a constant c stays c. Period 10 gives a0 ≈
            // 1.158, a1 ≈ 0.411 and b0 ≈ 0.253.
            double a0 = 2.0 * expW * cosW;
            double a1 = expW * expW;
            double b0 = 1.0 - a0 + a1;
            
            // Initialize filter state
            double prevFiltered = 0.0;
            double prevPrevFiltered = 0.0;
            
            for (int i = 0; i < prices.Length; i++)
            {
                // The first two bars copy the price to seed the two-bar filter state, and the
                // recursion starts at bar 2.
                if (i == 0)
                {
                    smoothed[i] = prices[i];
                    prevFiltered = smoothed[i];
                    // This is overwritten at bar 1 before it is ever read.
                    prevPrevFiltered = 0.0;
                }
                else if (i == 1)
                {
                    smoothed[i] = prices[i];
                    prevPrevFiltered = prevFiltered;
                    prevFiltered = smoothed[i];
                }
                else
                {
                    // Ehlers Super Smoother formula:
                    // smooth = b0 * price + a0 * prevFiltered - a1 * prevPrevFiltered
                    smoothed[i] = b0 * prices[i] + a0 * prevFiltered - a1 * prevPrevFiltered;
                    
                    prevPrevFiltered = prevFiltered;
                    prevFiltered = smoothed[i];
                }
            }
            
            return smoothed;
        }
        
        /// <summary>
        /// Gets trading signal based on Trendflex value.
        /// This provides trend direction guidance for trading decisions.
        /// </summary>
        /// <param name="value">Current Trendflex value</param>
        /// <returns>Trading signal string</returns>
        public static string GetSignal(double value)
        {
            // Zero and NaN both fall through to "Neutral".
            if (value > 0)
                return "Bullish";
            if (value < 0)
                return "Bearish";
            return "Neutral";
        }
        
        /// <summary>
        /// Checks if Trendflex indicates a positive trend (bullish)
        /// Uses simple value comparison as in Pine Script (v > 0)
        /// </summary>
        /// <param name="value">Trendflex value</param>
        /// <returns>True for bullish trend, false for bearish</returns>
        public static bool IsPositiveTrend(double value)
        {
            // Zero and NaN both count as not positive.
            return value > 0;
        }
        
        /// <summary>
        /// Gets the strength of the trend based on absolute Trendflex value
        /// Higher absolute values indicate stronger trends
        /// </summary>
        /// <param name="value">Trendflex value</param>
        /// <param name="strongThreshold">Threshold for strong trend</param>
        /// <param name="moderateThreshold">Threshold for moderate trend</param>
        /// <param name="weakThreshold">Threshold for weak trend</param>
        /// <returns>Trend strength classification (0=Weak, 1=Moderate, 2=Strong, 3=Very Strong)</returns>
        public static int GetTrendStrength(double value, 
            double strongThreshold = 2.0, 
            double moderateThreshold = 1.0, 
            double weakThreshold = 0.5)
        {
            // Each threshold is exclusive and they are checked from the top, so they are expected
            // in descending order. With the defaults, 1.5 → 2, exactly 2.0 → 2, and NaN → 0.
            double absValue = Math.Abs(value);
            
            if (absValue > strongThreshold)
                return 3; // Very Strong
            else if (absValue > moderateThreshold)
                return 2; // Strong
            else if (absValue > weakThreshold)
                return 1; // Moderate
            else
                return 0; // Weak
        }
    }
    
    /// <summary>
    /// Extension methods for easier integration with existing codebase
    /// </summary>
    public static class TrendflexExtensions
    {
        /// <summary>
        /// Calculates Trendflex for the entire list
        /// </summary>
        /// <param name="prices">Price list</param>
        /// <param name="length">TrendFlex period</param>
        /// <returns>Latest Trendflex value</returns>
        public static double Trendflex(this List<double> prices, int length = 14)
        {
            // A null list throws on ToArray, whereas Calculate returns 0.0 for a null array.
            return TrendflexFunction.Calculate(prices.ToArray(), length);
        }
        
        /// <summary>
        /// Calculates Trendflex for a specific period
        /// </summary>
        /// <param name="prices">Price array</param>
        /// <param name="length">TrendFlex period</param>
        /// <returns>Latest Trendflex value</returns>
        public static double Trendflex(this double[] prices, int length = 14)
        {
            return TrendflexFunction.Calculate(prices, length);
        }
        
        /// <summary>
        /// Calculates Trendflex series for an entire list
        /// </summary>
        /// <param name="prices">Price list</param>
        /// <param name="length">TrendFlex period</param>
        /// <returns>Array of Trendflex values</returns>
        public static double[] TrendflexSeries(this List<double> prices, int length = 14)
        {
            // A null list throws here as well.
            return TrendflexFunction.CalculateSeries(prices.ToArray(), length);
        }
    }
}
