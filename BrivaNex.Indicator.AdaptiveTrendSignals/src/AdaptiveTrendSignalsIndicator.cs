using System;
using System.Collections.Generic;
using System.Linq;
using OoplesFinance.StockIndicators;
using OoplesFinance.StockIndicators.Models;
using BrivaNex.Models;
using System.Windows.Media;

namespace BrivaNex.Indicator.AdaptiveTrendSignals
{
    /// <summary>
    /// ML Adaptive Trend Signals - volatility-clustered adaptive trend indicator ported from a Pine Script original.
    /// 
    /// KEY IMPLEMENTATIONS:
    /// - K-means clustering (up to 10 iterations) of historical ATR values to categorize volatility levels
    /// - Dynamic factor adjustment based on volatility cluster (0.8x, 1.0x, 1.2x)
    /// - Gaussian smoothing with configurable length for trend stability
    /// - Two trend lines built from high/low bands, smoothed and averaged into one trend line
    /// - Trend line split into a bullish and a bearish plot depending on close versus trend
    /// - No future look-ahead: uses current and historical data only for each bar calculation
    /// </summary>
    public class AdaptiveTrendSignalsIndicator
    {
        /// <summary>
        /// Fully defines the ML Adaptive Trend Signals indicator for the UI to consume
        /// </summary>
        public static IndicatorFinalObject GetDefinition()
        {
            var indicator = new IndicatorFinalObject("ML Adaptive Trend Signals")
            {
                Description = "Machine Learning inspired adaptive trend following indicator. Uses K-means volatility clustering to dynamically adjust trend bands. Generates buy/sell signals when SmartTrend lines cross with RSI and ADX confirmation. Based on Ralrito indicator with look-ahead bias corrections.",
                Category = IndicatorCategory.Trend,
                PrimaryTag = IndicatorPrimaryTag.Trend,
                SecondaryTags = IndicatorSecondaryTag.None,
                Creator = "Ralrito (Pine Script), C# Port with corrections",
                Version = "1.0",
                BriefDescription = "Adaptive trend signals with volatility regime detection",
                
                // Configuration: Close, High, Low input
                CalcOptions = new List<string>
                {
                    "Close", "High", "Low"
                },
                
                // Parameters
                Parameters = new List<string> 
                { 
                    "ATRLength",           
                    "CommonPeriod",
                    "BaseFactor",
                    "SmoothingLength",
                    "TrainingDataPeriod",
                    "BullColor",
                    "BearColor"
                },
                
                // Input types
                InputTypes = new Dictionary<string, string>
                {
                    { "ATRLength", "Numeric" },
                    { "CommonPeriod", "Numeric" },
                    { "BaseFactor", "Numeric" },
                    { "SmoothingLength", "Numeric" },
                    { "TrainingDataPeriod", "Numeric" },
                    { "BullColor", "Numeric" },
                    { "BearColor", "Numeric" }
                },
                
                // Default settings
                DefaultSettings = new Dictionary<string, object> 
                {
                    { "ATRLength", 14 },
                    { "CommonPeriod", 21 },
                    { "BaseFactor", 2.0 },
                    { "SmoothingLength", 10 },
                    { "TrainingDataPeriod", 100 },
                    { "BullColor", 0 },
                    { "BearColor", 0 }
                },
                
                // Does not use external library
                UsesLibrary = false,
                
                // Plot definitions
                Plots = new List<IndicatorFinalPlot>
                {
                    // Primary output: bullish trend line (green)
                    new IndicatorFinalPlot("BullishTrend", Colors.Green, 3.0, "Main")
                    {
                        DisplayName = "Bullish Trend"
                    },
                    // Secondary output: bearish trend line (red)
                    new IndicatorFinalPlot("BearishTrend", Colors.Red, 3.0, "Main")
                    {
                        DisplayName = "Bearish Trend"
                    }
                }
            };
            
            return indicator;
        }
        
        /// <summary>
        /// Main calculation method - builds the adaptive trend line and splits it into bullish and bearish plots
        /// </summary>
        public static Dictionary<string, List<double>> Calculate(
            List<double> closes,
            List<double> highs,
            List<double> lows,
            int atrLength,
            int commonPeriod,
            double baseFactor,
            int smoothingLength,
            int trainingDataPeriod,
            int bullColor,
            int bearColor)
        {
            int count = closes.Count;
            List<double> newTrend = new List<double>(count);
            List<double> trend1 = new List<double>(count);
            List<double> trend2 = new List<double>(count);
            
            // Check if we have enough data points
            int requiredDataPoints = Math.Max(trainingDataPeriod, commonPeriod + 50);
            // With too little history, both plots are returned as all NaN at full length so they
            // still line up with the bars. The bearish list is a separate copy.
            if (count < requiredDataPoints)
            {
                var emptyResults = new List<double>(count);
                for (int i = 0; i < count; i++) emptyResults.Add(double.NaN);
                return new Dictionary<string, List<double>>
                {
                    { "BullishTrend", emptyResults },
                    { "BearishTrend", new List<double>(emptyResults) }
                };
            }
            
            // Step 1: Calculate basic indicators
            // Calculate ATR
            var atrResult = OoplesFinance.StockIndicators.Calculations.CalculateAverageTrueRange(
                CreateStockData(closes, highs, lows),
                OoplesFinance.StockIndicators.Enums.MovingAvgType.SimpleMovingAverage,
                atrLength);
            List<double> atrValues = atrResult.OutputValues["Atr"].ToList();
            
            // Calculate RSI
            var rsiResult = OoplesFinance.StockIndicators.Calculations.CalculateRelativeStrengthIndex(
                CreateStockData(closes, highs, lows),
                OoplesFinance.StockIndicators.Enums.MovingAvgType.SimpleMovingAverage,
                commonPeriod,
                3);
            List<double> rsiValues = rsiResult.OutputValues["Rsi"].ToList();
            
            // Calculate ADX
            var adxResult = OoplesFinance.StockIndicators.Calculations.CalculateAverageDirectionalIndex(
                CreateStockData(closes, highs, lows),
                OoplesFinance.StockIndicators.Enums.MovingAvgType.SimpleMovingAverage,
                14);
            List<double> adxValues = adxResult.OutputValues["Adx"].ToList();
            
            // Calculate Standard Deviation (population stddev)
            List<double> stdDevValues = PineStdev(closes, commonPeriod);
            
            // Calculate smoothed RSI and ADX using Gaussian smoothing
            List<double> smoothedRsiChange = GaussianSmooth(rsiValues, 14);  // RSI uses a fixed length of 14
            List<double> smoothedAdxChange = GaussianSmooth(adxValues, commonPeriod);
            
            // Step 2: Build both trend lines sequentially bar by bar
            double trendBandUpper = 0, trendBandLower = 0; // Current values of trend1 and trend2
            
            for (int barIndex = 0; barIndex < count; barIndex++)
            {
                // Warm-up bars are stored as NaN so trend1 and trend2 stay the same length as the
                // input and each index matches its bar.
                if (barIndex < requiredDataPoints - 1)
                {
                    trend1.Add(double.NaN);
                    trend2.Add(double.NaN);
                    continue;
                }
                
                double currentHigh = highs[barIndex];
                double currentLow = lows[barIndex];
                
                // Get indicator values with current-bar availability (no NaN data leakage)
                double currentRsi = barIndex < smoothedRsiChange.Count ? smoothedRsiChange[barIndex] : 50.0;
                double currentAdx = barIndex < adxValues.Count ? adxValues[barIndex] : 0.0;
                double smoothedAdx = barIndex < smoothedAdxChange.Count ? smoothedAdxChange[barIndex] : 0.0;
                
                // Validate indicator values for NaN
                if (double.IsNaN(currentRsi)) currentRsi = 50.0;
                if (double.IsNaN(currentAdx)) currentAdx = 0.0;
                if (double.IsNaN(smoothedAdx)) smoothedAdx = 0.0;
                
                // Step A: Volatility cluster from data up to this bar only
                int currentCluster = CalculateVolatilityCluster(atrValues, barIndex, trainingDataPeriod);
                double dynamicFactor = GetDynamicFactor(currentCluster, baseFactor);
                
                // Step B: Calculate current trend bands
                double volatilitySecondDerivative = dynamicFactor * 1.382;
                // This returns 0 when the standard deviation is NaN or 0, which collapses both
                // band sets onto the high and the low.
                double primaryStdDev = CalculateDynamicStdDev(stdDevValues, atrValues, barIndex, commonPeriod);
                
                // Calculate bands for both factor sets
                double upperBand1 = currentHigh + primaryStdDev * dynamicFactor;
                double lowerBand1 = currentLow - primaryStdDev * dynamicFactor; 
                double upperBand2 = currentHigh + primaryStdDev * volatilitySecondDerivative;
                double lowerBand2 = currentLow - primaryStdDev * volatilitySecondDerivative;
                
                // Step C: Detect trend conditions using CURRENT bar data only
                bool bullishCondition = currentRsi > 50 && currentAdx > smoothedAdx && currentAdx > 15;
                bool bearishCondition = currentRsi < 50 && currentAdx > smoothedAdx && currentAdx > 15;
                
                // Step D: Update trend values
                double prevTrendBandUpper = trendBandUpper;
                double prevTrendBandLower = trendBandLower;
                
                // Update trend1 based on conditions - use nz(trend[1], lower) logic
                if (bullishCondition)
                {
                    // trend := longCondition ? (lower < nz(trend[1], lower) ? nz(trend[1], lower) : lower)
                    if (prevTrendBandUpper == 0 || double.IsNaN(prevTrendBandUpper))
                        trendBandUpper = lowerBand1;
                    else
                        trendBandUpper = lowerBand1 < prevTrendBandUpper ? prevTrendBandUpper : lowerBand1;
                }
                else if (bearishCondition)
                {
                    // trend := shortCondition ? (upper > nz(trend[1], upper) ? nz(trend[1], upper) : upper)
                    if (prevTrendBandUpper == 0 || double.IsNaN(prevTrendBandUpper))
                        trendBandUpper = upperBand1;
                    else
                        trendBandUpper = upperBand1 > prevTrendBandUpper ? prevTrendBandUpper : upperBand1;
                }
                else
                {
                    // Keep previous value, or start at the middle of the bands
                    trendBandUpper = prevTrendBandUpper == 0 || double.IsNaN(prevTrendBandUpper) ? 
                                     (lowerBand1 + upperBand1) / 2 : prevTrendBandUpper;
                }
                
                // Similarly update trend2
                if (bullishCondition)
                {
                    if (prevTrendBandLower == 0 || double.IsNaN(prevTrendBandLower))
                        trendBandLower = lowerBand2;
                    else
                        trendBandLower = lowerBand2 < prevTrendBandLower ? prevTrendBandLower : lowerBand2;
                }
                else if (bearishCondition)
                {
                    if (prevTrendBandLower == 0 || double.IsNaN(prevTrendBandLower))
                        trendBandLower = upperBand2;
                    else
                        trendBandLower = upperBand2 > prevTrendBandLower ? prevTrendBandLower : upperBand2;
                }
                else
                {
                    trendBandLower = prevTrendBandLower == 0 || double.IsNaN(prevTrendBandLower) ? 
                                     (lowerBand2 + upperBand2) / 2 : prevTrendBandLower;
                }
                
                // Store trend values
                trend1.Add(trendBandUpper);
                trend2.Add(trendBandLower);
            }
            
            // Step 3: Apply Gaussian smoothing to both trend lines
            List<double> smoothedTrend1 = GaussianSmooth(trend1, smoothingLength);
            List<double> smoothedTrend2 = GaussianSmooth(trend2, smoothingLength);
            
            // Step 4: Combined trend line is the average of both smoothed trends
            for (int i = 0; i < count; i++)
            {
                // Any bar where either smoothed line is NaN, or any warm-up bar, gives no combined
                // trend.
                if (i < requiredDataPoints - 1 || double.IsNaN(smoothedTrend1[i]) || double.IsNaN(smoothedTrend2[i]))
                {
                    newTrend.Add(double.NaN);
                }
                else
                {
                    double averageTrend = (smoothedTrend1[i] + smoothedTrend2[i]) / 2;
                    newTrend.Add(averageTrend);
                }
            }
            
            // Step 5: Split the trend line into bullish and bearish plots
            List<double> smartTrend1 = new List<double>(count);
            List<double> smartTrend2 = new List<double>(count);
            // The state carries over when the close equals the trend exactly. It starts at 0, and
            // 0 is drawn as bearish.
            double smartTrendState = 0; // 0=neutral, 1=bullish, -1=bearish
            
            for (int i = 0; i < newTrend.Count; i++)
            {
                double currentTrend = newTrend[i];
                if (double.IsNaN(currentTrend))
                {
                    smartTrend1.Add(double.NaN);
                    smartTrend2.Add(double.NaN);
                    continue;
                }
                
                if (i < closes.Count)
                {
                    double currentClose = closes[i];
                    if (currentClose > currentTrend)
                        smartTrendState = 1;
                    else if (currentClose < currentTrend)
                        smartTrendState = -1;
                }
                
                // Only one of the two plots holds a value on each bar, so the line switches colour
                // as the close crosses it.
                if (smartTrendState > 0)
                {
                    smartTrend1.Add(currentTrend);
                    smartTrend2.Add(double.NaN);
                }
                else
                {
                    smartTrend1.Add(double.NaN);
                    smartTrend2.Add(currentTrend);
                }
            }
            
            return new Dictionary<string, List<double>>
            {
                { "BullishTrend", smartTrend1 },
                { "BearishTrend", smartTrend2 }
            };
        }
        
        /// <summary>
        /// Pine Script stdev implementation using population standard deviation (matches ta.stdev exactly)
        /// Pine Script: ta.stdev(source, length) = sqrt(ta.variance(source, length))
        /// Pine Script: ta.variance(source, length) = (1 / length) * sum((x - mean)^2) for population variance
        /// </summary>
        private static List<double> PineStdev(List<double> source, int length)
        {
            List<double> result = new List<double>(source.Count);
            
            for (int i = 0; i < source.Count; i++)
            {
                // The first length - 1 entries are NaN because a full window is not yet available.
                if (i < length - 1)
                {
                    result.Add(double.NaN);
                    continue;
                }
                
                // Calculate mean
                double mean = 0.0;
                for (int j = 0; j < length; j++)
                {
                    mean += source[i - j];
                }
                mean /= length;
                
                // Calculate variance (population variance - divide by length, not length-1)
                double variance = 0.0;
                for (int j = 0; j < length; j++)
                {
                    double deviation = source[i - j] - mean;
                    variance += deviation * deviation;
                }
                
                // Take square root to get standard deviation
                double stdDev = Math.Sqrt(variance / length);
                
                result.Add(stdDev);
            }
            
            return result;
        }
        
        /// <summary>
        /// Creates a StockData object for OoplesFinance calculations
        /// </summary>
        private static OoplesFinance.StockIndicators.Models.StockData CreateStockData(List<double> closes, List<double> highs, List<double> lows)
        {
            // The dates are placeholders starting from now and advancing one day per bar. Only
            // their count and order line up with the price lists.
            var dates = Enumerable.Range(0, closes.Count)
                .Select(i => DateTime.Now.AddDays(i))
                .ToList();
                
            // Close is passed again in the open position, and volume is all zeros.
            return new OoplesFinance.StockIndicators.Models.StockData(
                closes,
                highs,
                lows,
                closes,
                Enumerable.Repeat(0.0, closes.Count),
                dates,
                OoplesFinance.StockIndicators.Enums.InputName.Close);
        }

        
        #region Smoothing Functions
        
        /// <summary>
        /// Gaussian filter over the current and previous length - 1 values
        /// </summary>
        private static List<double> GaussianSmooth(List<double> source, int length)
        {
            List<double> result = new List<double>(source.Count);
            
            // Calculate gaussian weights (sigma = length / 6)
            double sigma = length / 6.0;
            double[] weights = new double[length];
            double sumWeights = 0.0;
            
            for (int i = 0; i < length; i++)
            {
                // The weights are one-sided: index 0 is the current bar and has the largest
                // weight. This keeps the filter from using future bars.
                double relativePos = i;
                weights[i] = Math.Exp(-Math.Pow(relativePos, 2) / (2 * Math.Pow(sigma, 2)));
                sumWeights += weights[i];
            }
            
            for (int i = 0; i < source.Count; i++)
            {
                // Values are passed through unsmoothed until a full window exists, so early
                // outputs equal the source, NaN included.
                if (i < length - 1)
                {
                    result.Add(source[i]); // Return original for unpopulated periods
                    continue;
                }
                
                double weightedSum = 0.0;
                
                for (int j = 0; j < length; j++)
                {
                    int sourceIndex = i - j; // Progressive from current to past
                    double value = source[sourceIndex];
                    
                    // Handle NaN values
                    if (double.IsNaN(value))
                        value = source[i];
                        
                    weightedSum += value * weights[j];
                }
                
                // Dividing by the weight sum normalises the output, so a constant input returns
                // the same constant.
                result.Add(weightedSum / sumWeights);
            }
            
            return result;
        }
        
        /// <summary>
        /// EMA-like smoothing of a single value
        /// </summary>
        private static double SmoothValue(double current, double previous, int length)
        {
            // A previous value of 0 or NaN means there is no history, so the current value is used
            // as is.
            if (previous == 0 || double.IsNaN(previous))
                return current;
            
            // The smoothing factor is alpha = 2 / (length + 1). With length 9, alpha is 0.2.
            double alpha = 2.0 / (length + 1);
            return alpha * current + (1 - alpha) * previous;
        }
        
        #endregion

        #region Volatility Clustering (Pure quantitative approach)
        
        /// <summary>
        /// K-means clustering of ATR values - returns cluster ID of the previous bar's ATR (0=nearest high centre, 1=medium, 2=low)
        /// </summary>
        private static int CalculateVolatilityCluster(
            List<double> atrValues,
            int currentBar,
            int trainingPeriod)
        {
            // The training window starts at bar 1 or later, never at bar 0, and spans
            // trainingPeriod + 1 bars ending at the current bar. With trainingPeriod 100 and
            // currentBar 150 it covers bars 50 to 150.
            int lastIndex = Math.Max(1, currentBar - trainingPeriod);
            
            // Ensure we have valid indices for current data
            int validCurrentBar = currentBar;
            if (validCurrentBar < lastIndex || validCurrentBar < 0)
                return 1; // Default to normal cluster
            
            // Collect ATR data from available bars up to current - only use data available at that time
            List<double> floatArray = new List<double>();
            int maxAvailableIndex = validCurrentBar;
            
            for (int i = lastIndex; i <= maxAvailableIndex; i++)
            {
                if (i < atrValues.Count && !double.IsNaN(atrValues[i]))
                {
                    floatArray.Add(atrValues[i]);
                }
            }
            
            // Fewer than 10 valid ATR samples, for example during the library's ATR warm-up NaNs,
            // fall back to the normal cluster and therefore to the plain base factor.
            if (floatArray.Count < 10)
            {
                return 1; // Default to normal cluster if not enough data
            }
            
            double maxVal = floatArray.Max();
            double minVal = floatArray.Min();
            
            double volatilityRange = maxVal - minVal;
            // If all ATR values are equal, the three initial centres would coincide, so no
            // clustering is attempted.
            if (volatilityRange <= 0)
            {
                return 1; // No spread in the data
            }
            
            // Initialize three clusters
            double initialHigh = minVal + volatilityRange * 0.75;
            double initialMedium = minVal + volatilityRange * 0.5;
            double initialLow = minVal + volatilityRange * 0.25;
            
            // Up to 10 iterations K-means
            double currentHigh = initialHigh;
            double currentMedium = initialMedium;
            double currentLow = initialLow;
            
            for (int iter = 0; iter < 10; iter++)
            {
                List<double> highCluster = new List<double>();
                List<double> mediumCluster = new List<double>();
                List<double> lowCluster = new List<double>();
                
                // Assign each data point to nearest cluster
                foreach (double dataPoint in floatArray)
                {
                    double distHigh = Math.Abs(dataPoint - currentHigh);
                    double distMedium = Math.Abs(dataPoint - currentMedium);
                    double distLow = Math.Abs(dataPoint - currentLow);
                    
                    // Ties go to the high cluster first, then medium. Only points strictly closer
                    // to the low centre land in the low cluster.
                    if (distHigh <= distMedium && distHigh <= distLow)
                    {
                        highCluster.Add(dataPoint);
                    }
                    else if (distMedium <= distHigh && distMedium <= distLow)
                    {
                        mediumCluster.Add(dataPoint);
                    }
                    else
                    {
                        lowCluster.Add(dataPoint);
                    }
                }
                
                // Update cluster centers
                double newHigh = highCluster.Count > 0 ? highCluster.Average() : currentHigh;
                double newMedium = mediumCluster.Count > 0 ? mediumCluster.Average() : currentMedium;
                double newLow = lowCluster.Count > 0 ? lowCluster.Average() : currentLow;
                
                // Check for convergence
                if (Math.Abs(newHigh - currentHigh) < 0.0001 &&
                    Math.Abs(newMedium - currentMedium) < 0.0001 &&
                    Math.Abs(newLow - currentLow) < 0.0001)
                    break;
                
                currentHigh = newHigh;
                currentMedium = newMedium;
                currentLow = newLow;
            }
            
            // Assign previous bar's ATR to nearest cluster
            double currentAtr = currentBar > 0 && (currentBar - 1) < atrValues.Count ? atrValues[currentBar - 1] : currentMedium;
            if (double.IsNaN(currentAtr))
                return 1;
            
            double distanceFinalHigh = Math.Abs(currentAtr - currentHigh);
            double distanceFinalMedium = Math.Abs(currentAtr - currentMedium);
            double distanceFinalLow = Math.Abs(currentAtr - currentLow);
            
            // Ties resolve toward the high centre first, then low, then medium. The result is 0
            // for high, 2 for low and 1 for medium, and GetDynamicFactor maps these to 0.8x, 1.2x
            // and 1.0x of the base factor.
            if (distanceFinalHigh <= distanceFinalMedium && distanceFinalHigh <= distanceFinalLow)
                return 0; // Nearest high centre
            else if (distanceFinalLow <= distanceFinalHigh && distanceFinalLow <= distanceFinalMedium)
                return 2; // Nearest low centre
            else
                return 1; // Nearest medium centre
        }
        
        /// <summary>
        /// Apply dynamic factor adjustment based on volatility cluster
        /// </summary>
        private static double GetDynamicFactor(int cluster, double baseFactor)
        {
            // Cluster 0 = 0.8x base factor
            // Cluster 1 = 1.0x base factor
            // Cluster 2 = 1.2x base factor
            switch (cluster)
            {
                // Cluster 0 (nearest the high centre) narrows the bands to 0.8x, and cluster 2
                // (nearest the low centre) widens them to 1.2x. Any other value uses the base
                // factor.
                case 0:
                    return baseFactor * 0.8;
                case 1:
                    return baseFactor;
                case 2:
                    return baseFactor * 1.2;
                default:
                    return baseFactor;
            }
        }
        
        /// <summary>
        /// Adaptive standard deviation calculation including volatility confirmation
        /// </summary>
        private static double CalculateDynamicStdDev(
            List<double> stdDevValues, 
            List<double> atrValues, 
            int currentBar, 
            int period)
        {
            // Step 1: Realtime standard deviation from available bars only 
            int availableIndex = currentBar;
            // This uses the current bar's standard deviation and ATR. An index past the end of
            // either list reads as 0.
            double baseStdDev = availableIndex < stdDevValues.Count ? stdDevValues[availableIndex] : 0.0;
            double currentAtr = availableIndex < atrValues.Count ? atrValues[availableIndex] : 0.0;
            
            if (double.IsNaN(baseStdDev) || baseStdDev == 0)
                return 0.0;
            
            // Step 2: Calculate realtime average ATR from available bars (replaces the look-ahead 'request.security' call)
            double averageAtr = 0.0;
            int historicalPeriod = 50;
            int sampleCount = 0;
            
            // Calculate realtime average from available bars (not future bars)
            for (int i = Math.Max(0, currentBar - historicalPeriod); i <= availableIndex && i < atrValues.Count; i++)
            {
                if (!double.IsNaN(atrValues[i]))
                {
                    averageAtr += atrValues[i];
                    sampleCount++;
                }
            }
            
            // If no valid samples exist, the current ATR is used, which makes the adjustment 1.0.
            averageAtr = sampleCount > 0 ? averageAtr / sampleCount : currentAtr;
            
            // Step 3: Multiplier adjustment based on current ATR versus its average
            double stdDevAdjustment;
            // The thresholds step the multiplier from 1.0 to 1.4. An ATR of 1.6 against an average
            // of 1.0 gives 1.3.
            if (currentAtr > averageAtr * 2.0)
                stdDevAdjustment = 1.4;
            else if (currentAtr >= averageAtr * 1.5)
                stdDevAdjustment = 1.3;
            else if (currentAtr >= averageAtr * 1.25)
                stdDevAdjustment = 1.2;
            else if (currentAtr > averageAtr)
                stdDevAdjustment = 1.1;
            else
                stdDevAdjustment = 1.0;
            
            // Step 4: Apply multiplier
            double finalStdDev = baseStdDev * stdDevAdjustment;
            
            return finalStdDev;
        }
        
        #endregion
        
        #region Results Generation
        
        /// <summary>
        /// Create results dictionary with proper structure
        /// </summary>
        private static Dictionary<string, List<double>> CreateResultDictionary(
            List<double> smartTrend3, 
            List<double> direction, 
            List<double> buySignal, 
            List<double> sellSignal, 
            List<double> cluster)
        {
            var results = new Dictionary<string, List<double>>
            {
                { "SmartTrend", smartTrend3 }
            };
            
            return results;
        }
        
        #endregion
    }
}
