using BrivaNex.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivaNex.Indicators
{
    /// <summary>
    /// Ehlers timer functions for specialized Trendflex calculations.
    /// These functions provide zero-lag filtering and predictive capabilities
    /// used specifically by the Trendflex indicator.
    /// </summary>
    public static class EhlersIndicators
    {
        /// <summary>
        /// Zero-lag filter to reduce phase shift
        /// Converted from: Pine Script data.mq5, getZeroLag line 56
        /// Original function: getZeroLag(close, src, len)
        /// </summary>
        public static List<double?> ComputeZeroLag(List<MarketData> data, int len)
        {
            // One entry per bar. For len of 2 or more, entries stay null until 2·len − 1 bars
            // exist (len 3: first value at index 5). len is expected to be at least 1.
            int count = data.Count;
            var filt = new List<double?>(new double?[count]);
            
            // Create a weighted window of length len
            double[] weights = new double[len];
            // The weights rise and fall like a raised cosine and are all positive. len 3 gives 1,
            // 2, 1, with sum 4.
            double sum = 0;
            for (int i = 0; i < len; i++)
            {
                int bar = i + 1;
                weights[i] = 1.0 - Math.Cos(2 * Math.PI * bar / (len + 1));
                sum += weights[i];
            }

            // A small FIFO of the last n real prices
            var recent = new Queue<double>();  
            double recentSum = 0;              // running sum of those n prices
            double[] tmp = new double[count];  
            Array.Fill(tmp, double.NaN);       // holds ZL-values, NaN until we have n prices

            for (int i = 0; i < count; i++)
            {
                double price = data[i].Close;
                recent.Enqueue(price);
                recentSum += price;

                // Keeps the queue at len prices, so recentSum is always the sum of the last len
                // closes.
                if (recent.Count > len)
                {
                    recentSum -= recent.Dequeue();
                }

                // i >= len keeps data[i - len] in range, and i >= 2 does the same for data[i - 2]
                // when len is 1.
                if (recent.Count == len && i >= len && i >= 2)
                {
                    double sma = recentSum / len;
                    double c0 = data[i].Close;
                    double c2 = data[i - 2].Close;
                    double cL = data[i - len].Close;

                    // This is the 3-term zero-lag estimator Ehlers uses before "unloading" the linear part
                    double zl = len * (1.5 * c0 - 0.5 * c2 + cL / len - sma);
                    // For a flat series where every close is c, zl equals c, so this difference is
                    // 0.
                    tmp[i] = zl - sma;
                }
            }

            // Starting at len - 1 keeps tmp[i - j] at index 0 or above. One NaN in the window
            // leaves filt[i] null. weights[0] applies to the newest bar.
            for (int i = len - 1; i < count; i++)
            {
                double acc = 0;
                bool valid = true;
                
                for (int j = 0; j < len; j++)
                {
                    double val = tmp[i - j];
                    if (double.IsNaN(val))
                    {
                        valid = false;
                        break;
                    }
                    acc += weights[j] * val;
                }
                
                if (valid)
                {
                    // Dividing by the weight sum passes a constant tmp through unchanged.
                    filt[i] = acc / sum;
                }
            }

            return filt;
        }
        
        /// <summary>
        /// Predictive filter that provides early turning points
        /// Converted from: Pine Script data.mq5, getVoss line 69
        /// Original function: getVoss(Filt, len, Lead)
        /// </summary>
        public static List<double?> ComputeVoss(List<double?> filt, int lead)
        {
            // lead 3 gives period 9 and coef 6. lead 0 gives period 0, so every bar becomes 1.5 ×
            // filt.
            int count = filt.Count;
            int period = 3 * lead;                           // how far back we look
            double coef = (3.0 + 3.0 * lead) / 2.0;          // weighting coefficient
            var voss = new List<double?>(new double?[count]);
            
            // Bars 0 .. period-1: just copy
            // These don't have enough history for the full lookback
            for (int i = 0; i < Math.Min(period, count); i++)
            {
                // Nulls become 0 here and in the loop below, so the result never contains null.
                voss[i] = filt[i] ?? 0.0;
            }

            // Bars >= period: do the weighted lookback + lead
            for (int i = period; i < count; i++)
            {
                double sum = 0;
                
                // linear taper from period down to 1
                // Note: This uses reverse indexing [i - k] which goes backwards in time
                for (int k = 1; k <= period; k++)
                {
                    // The previous bar gets weight 1 and the oldest gets 1/period (period 9: 1,
                    // 8/9, ..., 1/9).
                    double w = (double)(period - k + 1) / period;
                    // Feeds back this filter's own earlier outputs, not filt.
                    double past = voss[i - k] ?? 0.0;
                    sum += w * past;
                }
                
                // Predictive/lead formula for faster response
                double curr = filt[i] ?? 0.0;
                voss[i] = coef * curr - sum;
            }

            return voss;
        }
        
        /// <summary>
        /// Helper method to calculate Signal and Voss values for a given index
        /// Returns signal and voss values, along with their previous values
        /// </summary>
        public static bool TryVals(
            int index, 
            List<double?> signal, 
            List<double?> filt, 
            out double s0, 
            out double s1, 
            out double f0, 
            out double f1)
        {
            // The outs are zeroed first so they hold defined values even when false is returned.
            s0 = s1 = f0 = f1 = 0.0;
            
            // Need at least 2 data points (current and previous)
            if (index < 1 || index >= signal.Count || index >= filt.Count)
            {
                return false;
            }
            
            // Null counts as 0, so only a NaN entry makes the result false.
            s0 = signal[index] ?? 0.0;
            s1 = signal[index - 1] ?? 0.0;
            f0 = filt[index] ?? 0.0;
            f1 = filt[index - 1] ?? 0.0;
            
            // Return true if all values are valid (not null/NaN)
            return !double.IsNaN(s0) && !double.IsNaN(s1) && 
                   !double.IsNaN(f0) && !double.IsNaN(f1);
        }
    }
}
