using System;
using System.Collections.Generic;
using BrivaNex.Models;

namespace BrivaNex.Indicator.JCParabolic
{
    /// <summary>
    /// JC Parabolic Indicator - Jurik-Filtered Gann HiLo Activator
    /// A trend-following overlay that switches between Jurik-smoothed high and low prices.
    /// 
    /// Algorithm:
    /// - Compute Jurik-smoothed High and Jurik-smoothed Low (length, phase)
    /// - Track trend state: switches between High and Low based on price crossovers
    /// - Bullish (close > value): plot Low, trend = +1
    /// - Bearish (close < value): plot High, trend = -1
    /// </summary>
    public class JCParabolicIndicator
    {
        /// <summary>
        /// Gets the indicator definition with plots, parameters, and calculation options.
        /// </summary>
        public static IndicatorFinalObject GetDefinition()
        {
            return new IndicatorFinalObject("JC Parabolic")
            {
                Description = "Jurik-Filtered Gann HiLo Activator (JFGHLA) - A trend-following overlay that applies Jurik smoothing to high/low prices and switches between them based on price crossovers. Acts as a dynamic support/resistance and trend direction indicator.",
                Category = IndicatorCategory.TrendDirection,
                Creator = "tvscripter (Pine Script), Plugin by BrivaNex",
                Version = "1.0",
                BriefDescription = "Jurik-smoothed Gann HiLo Activator overlay",
                
                CalcOptions = new List<string> { "High", "Low", "Close" },
                Parameters = new List<string> { "Length", "Phase", "ShowLine", "ColorBars", "BullColor", "BearColor" },
                InputTypes = new Dictionary<string, string>
                {
                    { "Length", "Numeric" },
                    { "Phase", "Numeric" },
                    { "ShowLine", "Numeric" },
                    { "ColorBars", "Numeric" },
                    { "BullColor", "Numeric" },
                    { "BearColor", "Numeric" }
                },
                DefaultSettings = new Dictionary<string, object>
                {
                    { "Length", 10 },
                    { "Phase", 0.0 },
                    { "ShowLine", 1 },
                    { "ColorBars", 1 },
                    { "BullColor", 0 },
                    { "BearColor", 0 }
                },
                UsesLibrary = false,
                
                // Plots - Main overlay line
                Plots = new List<IndicatorFinalPlot>
                {
                    new IndicatorFinalPlot("JFGHLA", 2.0, 0, "Main")
                    {
                        DisplayName = "JC Parabolic",
                        ColorMode = PlotColorMode.Conditional,
                        ThemeColorIndex = 0
                    }
                }
            };
        }

        /// <summary>
        /// Calculates the JC Parabolic (JFGHLA) indicator values.
        /// </summary>
        /// <param name="highs">List of high prices</param>
        /// <param name="lows">List of low prices</param>
        /// <param name="closes">List of close prices</param>
        /// <param name="length">Jurik smoothing length</param>
        /// <param name="phase">Jurik phase (-100 to 100)</param>
        /// <param name="showLine">1 = show line, 0 = hide (NaN)</param>
        /// <param name="colorBars">1 = enable bar coloring</param>
        /// <param name="bullColor">0 = Theme color, 1 = Green, 2 = None</param>
        /// <param name="bearColor">0 = Theme color, 1 = Red, 2 = None</param>
        /// <returns>Dictionary with IndicatorName as key and value list as value</returns>
        public static Dictionary<string, List<double>> Calculate(
            List<double> highs,
            List<double> lows,
            List<double> closes,
            int length,
            double phase,
            int showLine,
            int colorBars,
            int bullColor,
            int bearColor)
        {
            // The bar count comes from highs. lows and closes must hold at least as many values or
            // the indexing below throws.
            int n = highs.Count;
            var results = new List<double>(n);
            var trend = new List<double>(n);
            
            // Calculate Jurik-smoothed high and low
            var jmaHigh = JurikFilter(highs, length, phase);
            var jmaLow = JurikFilter(lows, length, phase);
            
            // Carries the previous bar's line value for the hold branch below.
            double jfghla = 0;
            
            for (int i = 0; i < n; i++)
            {
                double src = closes[i];
                double val;
                
                if (i == 0)
                {
                    // The first bar has no previous smoothed values to test against, so the line
                    // starts on the smoothed low.
                    val = jmaLow[i];
                }
                else
                {
                    // Crossovers are tested against the previous bar's smoothed values. A close
                    // above that smoothed high switches the line to the low, a close below that
                    // smoothed low switches it to the high, and anything in between keeps the line
                    // where it was.
                    double prevVal = jmaHigh[i - 1];
                    double prevVal1 = jmaLow[i - 1];
                    
                    if (src > prevVal)
                        val = jmaLow[i];
                    else if (src < prevVal1)
                        val = jmaHigh[i];
                    else
                        val = jfghla; // Maintain previous value
                }
                
                // Stored before the showLine check, so hiding the line does not change how the
                // line or trend evolve.
                jfghla = val;
                
                // Calculate trend direction
                double indi;
                // Trend compares the close with this bar's line, not with the crossover bands, so
                // a held line can still report either sign. An exact tie gives 0.
                if (src > val)
                    indi = 1.0;  // Bullish
                else if (src < val)
                    indi = -1.0; // Bearish
                else
                    indi = 0.0;  // Neutral
                
                trend.Add(indi);
                
                // Set plot value
                if (showLine == 0)
                    results.Add(double.NaN);
                else
                    results.Add(val);
            }

            // Return dictionary with named series
            return new Dictionary<string, List<double>>
            {
                { "JFGHLA", results },
                { "Trend", trend }
            };
        }

        /// <summary>
        /// Applies the Jurik Volty Filter to a price series.
        /// This is a complex adaptive noise filter with dynamic factor calculation.
        /// </summary>
        private static List<double> JurikFilter(List<double> prices, int length, double phase)
        {
            if (prices == null || prices.Count == 0)
                return new List<double>();

            int n = prices.Count;
            var jFilt = new List<double>(n);
            var avolty = new List<double>();

            double del1 = 0, del2 = 0;
            double vSum = 0, losum = 0;
            double safp1 = 0, safp2 = 0, dtt = 0;
            double uu = 0, jump = 0;
            double powr, len1, pow1, bet, lowdpas;

            // For length 10: powr ≈ 3.09, len1 ≈ 6.55, pow1 ≈ 1.09, bet ≈ 0.67, lowdpas = 0.1.
            // Length 1 gives powr 0 and len1 0. A length below 1 takes the square root of a
            // negative number, and every constant becomes NaN.
            powr = Math.Max(Math.Log(Math.Sqrt(0.5 * (length - 1))) / Math.Log(2) + 2, 0);
            len1 = Math.Sqrt(0.5 * (length - 1)) * powr;
            pow1 = Math.Max(powr - 2.0, 0.5);
            bet = 0.45 * (length - 1) / (0.45 * (length - 1) + 2);
            // lowdpas is 1/10 up to length 10 and falls linearly to 1/20 at length 110 and above.
            // Length 60 gives 1/15.
            lowdpas = 1.0 / (10.0 + 10.0 * (Math.Min(Math.Max(length - 10, 0), 100)) / 100.0);

            double length1;
            // Phase maps linearly onto 0.5 to 2.5: -100 gives 0.5, 0 gives 1.5, 100 gives 2.5.
            // Values beyond that range are clamped.
            if (phase < -100)
                length1 = 0.5;
            else if (phase > 100)
                length1 = 2.5;
            else
                length1 = 1.5 + phase * 0.01;

            // For length 10, beta ≈ 0.867.
            double beta = len1 / (len1 + 1);

            for (int i = 0; i < n; i++)
            {
                double price = prices[i];

                if (i == 0)
                {
                    // The first bar seeds both bands and both smoothing stages with the price, so
                    // the output starts exactly on the input.
                    safp2 = price;
                    safp1 = price;
                    jump = price;
                    uu = price;
                    avolty.Add(0);
                    jFilt.Add(price);
                    continue;
                }

                // Calculate volty (volatility)
                double diff1 = price - safp2;
                double diff2 = price - safp1;
                // Volatility is the larger distance from the price to either adaptive band.
                del1 = Math.Abs(diff1) > Math.Abs(diff2) ? Math.Abs(diff1) : Math.Abs(diff2);
                avolty.Add(del1);

                // avolty holds one entry per bar, including the seeded zero, so index i - 10 is
                // the value ten bars back. With lowdpas = 0.1, vSum is the mean of the last ten
                // volatilities.
                double lookback = i >= 10 ? avolty[i - 10] : 0;
                vSum += lowdpas * (del1 - lookback);

                // del2 is an EMA of vSum with alpha 2 / (max(4 * length, 30) + 1), which is 2/41
                // at length 10.
                del2 += 2.0 / (Math.Max(4.0 * length, 30) + 1) * (vSum - del2);
                
                // Relative volatility clamped to [1, powr^(1/pow1)], about [1, 2.82] at length 10.
                // Before del2 turns positive the ratio is 0 and the clamp lifts it to 1.
                double d1 = del2 > 0 ? del1 / del2 : 0.0;
                d1 = Math.Max(1.0, Math.Min(Math.Pow(powr, 1.0 / pow1), d1));
                // pow2 ranges from 1 to powr. Higher values shrink len2 and bet_pow, so the bands
                // and the smoother follow price faster.
                double pow2 = Math.Pow(d1, pow1);
                double len2 = Math.Pow(beta, Math.Sqrt(pow2));

                // Update trend lines
                safp2 = diff1 > 0 ? price : price - len2 * diff1;
                // A band jumps to the price when the price breaks through it. Otherwise it moves
                // toward the price, keeping len2 of the old gap.
                safp1 = diff2 < 0 ? price : price - len2 * diff2;

                // Filter
                double bet_pow = Math.Pow(bet, pow2);
                // First stage: an EMA of price with adaptive weight 1 - bet^pow2.
                uu = (1.0 - bet_pow) * price + bet_pow * uu;
                
                double loSum = losum;
                // losum smooths the lag price - uu. The phase factor length1 decides how much of
                // it is added back below.
                losum = (price - uu) * (1.0 - bet) + bet * loSum;
                
                dtt = (uu + length1 * losum - jump) * Math.Pow(1.0 - bet_pow, 2) + Math.Pow(bet_pow, 2) * dtt;
                // jump integrates dtt, so the output moves each bar by a damped step toward uu
                // plus the phase-weighted lag.
                jump = dtt + jump;

                jFilt.Add(jump);
            }

            return jFilt;
        }
    }
}
