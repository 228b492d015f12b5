using System;
using System.Collections.Generic;

namespace BrivaNex
{
    /// <summary>
    /// Adaptive smoother. Volatility is measured against two trailing bands and sets how quickly
    /// three stacked smoothing stages follow the input.
    /// </summary>
    public static class JurikFilterCalculator
    {
        /// <summary>
        /// Returns one value per input, and null or empty input gives an empty list. The first
        /// output equals the first input.
        /// </summary>
        public static List<double> Calculate(List<double> prices, int length, double phase = 0.0)
        {
            if (prices == null || prices.Count == 0)
                return new List<double>();

            int len = prices.Count;
            var result = new List<double>(len);
            var volatilityArray = new List<double>();

            // Initialize variables
            double avgVolatAccum = 0.0;
            double priceJumpAccum = 0.0;
            double endPriceJumpFilteredAccum = 0.0;
            double totalVolatilityAccum = 0.0;
            double smoothedFilterAccum = 0.0;
            double filteredSlopeAccum = 0.0;
            double detrendedAccum = 0.0;
            double outputDeltaAccum = 0.0;
            double filteredOutputAccum = 0.0;

            // Calculate persistent values
            double lengthExpTemp = Math.Max(Math.Log(Math.Sqrt(0.5 * (length - 1))) / Math.Log(2.0) + 2.0, 0.0);
            // For length 21: sqrt(10) ≈ 3.162, lengthExpTemp ≈ 3.66, lengthExp ≈ 11.58,
            // lengthVolat ≈ 1.66 and alphaPrice = 9/11 ≈ 0.818.
            double lengthExp = Math.Sqrt(0.5 * (length - 1)) * lengthExpTemp;
            double lengthVolat = Math.Max(lengthExpTemp - 2.0, 0.5);
            double alphaPrice = 0.45 * (length - 1) / (0.45 * (length - 1) + 2.0);
            // Length 10 or less gives 1/10, which makes priceJumpAccum the mean of the last ten
            // volatilities. Length 110 and above gives 1/20.
            double alphaVolat = 1.0 / (10.0 + 10.0 * Math.Min(Math.Max(length - 10, 0), 100) / 100.0);

            // Phase is clamped to [-100, 100] and mapped linearly onto 0.5..2.5, so phase 0 gives
            // 1.5.
            double phaseRatio = phase < -100 ? 0.5 : phase > 100 ? 2.5 : 1.5 + phase * 0.01;
            double lengthExpPow = lengthExp / (lengthExp + 1.0);

            for (int i = 0; i < len; i++)
            {
                double price = prices[i];

                if (i == 0)
                {
                    // First iteration initialization
                    endPriceJumpFilteredAccum = price;
                    smoothedFilterAccum = price;
                    filteredSlopeAccum = price;
                    filteredOutputAccum = price;
                    volatilityArray.Add(0.0);
                    result.Add(price);
                    continue;
                }

                double prevEndPriceJumpFiltered = endPriceJumpFilteredAccum;
                double prevFilteredSlope = filteredSlopeAccum;

                // Calculate price difference from the two bands
                double priceDiffPrev = price - prevEndPriceJumpFiltered;
                double priceDiffCurr = price - prevFilteredSlope;

                // Calculate total volatility for this bar
                totalVolatilityAccum = Math.Abs(priceDiffPrev) > Math.Abs(priceDiffCurr)
                    ? Math.Abs(priceDiffPrev)
                    : Math.Abs(priceDiffCurr);

                volatilityArray.Add(totalVolatilityAccum);

                // Calculate price jump (rate of change of total volatility over window of 10)
                double volatLookback = i >= 10 ? volatilityArray[i - 10] : 0.0;
                // Adds the new volatility and drops the one ten bars back, keeping alphaVolat
                // times the sum of the last ten. volatilityArray has one entry per bar, including
                // the 0 for bar 0, so index i-10 is ten bars back.
                priceJumpAccum = priceJumpAccum + alphaVolat * (totalVolatilityAccum - volatLookback);

                // Calculate average volatility
                avgVolatAccum = avgVolatAccum + 2.0 / (Math.Max(4.0 * length, 30.0) + 1.0) * (priceJumpAccum - avgVolatAccum);

                // Calculate normalized relative volatility ratio
                double relVolatRatio = avgVolatAccum > 0.0 ? totalVolatilityAccum / avgVolatAccum : 0.0;
                // For length 2 or more this clamp keeps alphaSlope within [1, lengthExpTemp],
                // about 1..3.66 for length 21. At length 1 the ratio is always 1.
                relVolatRatio = Math.Max(1.0, Math.Min(Math.Pow(lengthExpTemp, 1.0 / lengthVolat), relVolatRatio));

                // Calculate adaptive exponent and band alpha from normalized relative volatility
                double alphaSlope = Math.Pow(relVolatRatio, lengthVolat);
                double alphaSlopePow = Math.Pow(lengthExpPow, Math.Sqrt(alphaSlope));

                // Update the upper and lower bands
                endPriceJumpFilteredAccum = priceDiffPrev > 0.0
                    ? price
                    : price - alphaSlopePow * priceDiffPrev;

                // The band above snaps up to a rising price and otherwise decays toward it. This
                // lower band snaps down to a falling price. Volatility is the larger distance from
                // either band.
                filteredSlopeAccum = priceDiffCurr < 0.0
                    ? price
                    : price - alphaSlopePow * priceDiffCurr;

                // Adaptive alpha derived from alphaPrice
                double alphaAdaptive = Math.Pow(alphaPrice, alphaSlope);

                // First smoothing stage
                double prevSmoothedFilter = smoothedFilterAccum;
                // Higher volatility raises alphaSlope and lowers alphaAdaptive =
                // alphaPrice^alphaSlope, so this stage follows the price faster.
                smoothedFilterAccum = (1.0 - alphaAdaptive) * price + alphaAdaptive * prevSmoothedFilter;

                // Second stage: smoothed detrended component using fixed alphaPrice
                double prevDetrended = detrendedAccum;
                detrendedAccum = (price - smoothedFilterAccum) * (1.0 - alphaPrice) + alphaPrice * prevDetrended;

                // Apply phase adjustment
                double finalOutput1 = smoothedFilterAccum + phaseRatio * detrendedAccum;

                // Third stage: adaptive filtering of the output
                double prevOutputPass1 = filteredOutputAccum;
                double prevOutputDelta = outputDeltaAccum;
                outputDeltaAccum = (finalOutput1 - prevOutputPass1) * Math.Pow(1.0 - alphaAdaptive, 2.0)
                                   + Math.Pow(alphaAdaptive, 2.0) * prevOutputDelta;

                // The output moves from its previous value by a smoothed step toward the
                // phase-adjusted value.
                filteredOutputAccum = outputDeltaAccum + prevOutputPass1;

                result.Add(filteredOutputAccum);
            }

            return result;
        }

        // Convenience method that applies the filter twice in sequence (as used in CFB)
        public static List<double> CalculateDouble(List<double> prices, int length, double phase = 0.0)
        {
            // First pass
            var firstPass = Calculate(prices, length, phase);

            // Second pass over the complete first-pass output
            return Calculate(firstPass, length, phase);
        }
    }
}
