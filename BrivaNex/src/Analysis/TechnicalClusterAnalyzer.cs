using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Analysis.Models;
using BrivaNex.Models;
using Skender.Stock.Indicators;

namespace BrivaNex.Analysis
{
    /// <summary>
    /// Analyzer for technical characteristics of stocks to classify them into clusters
    /// </summary>
    public class TechnicalClusterAnalyzer
    {
        /// <summary>
        /// Technical profile of a stock for clustering
        /// </summary>
        public class TechnicalProfile
        {
            /// <summary>
            /// Stock symbol
            /// </summary>
            public string Symbol { get; set; } = string.Empty;
            
            /// <summary>
            /// Volatility measured by ATR relative to price
            /// </summary>
            public double Volatility { get; set; }
            
            /// <summary>
            /// Trend strength measured by ADX
            /// </summary>
            public double TrendStrength { get; set; }
            
            /// <summary>
            /// Mean reversion tendency (share of RSI overbought/oversold readings followed by a move back)
            /// </summary>
            public double MeanReversion { get; set; }
            
            /// <summary>
            /// Volume consistency (inverse of the coefficient of variation of recent volume)
            /// </summary>
            public double VolumeProfile { get; set; }
            
            /// <summary>
            /// Price stability measured by normalized standard deviation
            /// </summary>
            public double PriceStability { get; set; }
            
            /// <summary>
            /// Noise level measured by High/Low range to close ratio
            /// </summary>
            public double NoiseLevel { get; set; }
            
            /// <summary>
            /// Response speed to market changes (measured by crossing frequency)
            /// </summary>
            public double ResponseSpeed { get; set; }
            
            /// <summary>
            /// Range expansion (breakout potential)
            /// </summary>
            public double RangeExpansion { get; set; }
            
            /// <summary>
            /// Indicates if stock is in downtrend
            /// </summary>
            public bool IsDowntrend { get; set; }
            
            /// <summary>
            /// Trend direction: -1 strong downtrend, 0 neutral, 1 strong uptrend
            /// </summary>
            public double TrendDirection { get; set; }
        }
        
        /// <summary>
        /// Create technical profile based on stock price history
        /// </summary>
        public TechnicalProfile CreateTechnicalProfile(string symbol, List<MarketData> marketData)
        {
            // Check if we have enough data for analysis
            if (marketData == null || marketData.Count < 100)
            {
                // With fewer than 100 bars the stock gets the neutral default profile instead of a
                // partial one.
                return CreateDefaultProfile(symbol);
            }
            
            try
            {
                // Convert to quotes for analysis
                var quotes = marketData.ToQuote();
                
                // Create technical profile
                var profile = new TechnicalProfile { Symbol = symbol };
                
                // Calculate volatility with safe operations to avoid NaN
                var atrResults = quotes.GetAtr(14).ToList();
                // Null ATR values from the warm-up period are dropped before TakeLast, so the 30
                // values averaged are all real readings.
                var recentAtrs = atrResults
                    .Where(r => r.Atr.HasValue)
                    .TakeLast(30)
                    .ToList();
                
                // The last 30 closes roughly cover the same days as the 30 ATR values, which keeps
                // the ratio on one time window.
                var recentClosePrices = marketData.TakeLast(30).Select(m => m.Close).ToList();
                var avgPrice = recentClosePrices.Average();
                
                if (recentAtrs.Any() && avgPrice > 0)
                {
                    // With an average ATR of 2.0 and an average close of 80, Volatility is 2.5,
                    // meaning ATR is 2.5% of price.
                    double avgAtr = recentAtrs.Average(r => r.Atr!.Value);
                    double volatilityRatio = (avgAtr / avgPrice) * 100.0;
                    profile.Volatility = Math.Max(0.5, Math.Min(15.0, volatilityRatio)); // Cap between 0.5-15%
                }
                else
                {
                    // This matches the Volatility value used by CreateDefaultProfile.
                    profile.Volatility = 2.5; // Default moderate volatility
                }
                
                // Calculate trend strength (ADX)
                var adxResults = quotes.GetAdx(14).ToList();
                var recentAdxValues = adxResults
                    .Where(r => r.Adx.HasValue)
                    .TakeLast(20)
                    .ToList();
                
                // The fallback of 25 matches the TrendStrength used by CreateDefaultProfile.
                profile.TrendStrength = recentAdxValues.Any() 
                    ? recentAdxValues.Average(r => r.Adx!.Value) 
                    : 25.0; // Default moderate trend
                
                // Calculate mean reversion tendency
                var rsiResults = quotes.GetRsi(14).ToList();
                profile.MeanReversion = CalculateMeanReversionTendency(rsiResults);
                
                // Calculate volume profile
                profile.VolumeProfile = CalculateVolumeProfile(marketData);
                
                // Calculate price stability
                profile.PriceStability = CalculatePriceStability(marketData);
                
                // Calculate noise level
                profile.NoiseLevel = CalculateNoiseLevel(marketData);
                
                // Calculate response speed
                profile.ResponseSpeed = CalculateResponseSpeed(marketData);
                
                // Calculate range expansion
                profile.RangeExpansion = CalculateRangeExpansion(quotes);
                
                // Analyze trend direction and downtrend status
                var trendAnalysis = AnalyzeTrendDirection(marketData, quotes);
                profile.IsDowntrend = trendAnalysis.IsDowntrend;
                profile.TrendDirection = trendAnalysis.Direction;
                
                return profile;
            }
            catch (Exception)
            {
                // Any failure while computing indicators yields the same neutral profile as short
                // data, so callers always get a profile.
                return CreateDefaultProfile(symbol);
            }
        }
        
        /// <summary>
        /// Classify stock into cluster based on technical profile
        /// </summary>
        public ClusterType ClassifyFromTechnicalProfile(TechnicalProfile profile)
        {
            var scores = new Dictionary<ClusterType, double>();
            
            // Check downtrend status using the technical profile's IsDowntrend property
            bool isDowntrend = profile.IsDowntrend;
            
            // Calculate scores for volatility/higher-level categories
            scores[ClusterType.HighVolatility] = CalculateHighVolatilityScore(profile);
            scores[ClusterType.MediumVolatility] = CalculateMediumVolatilityScore(profile);
            scores[ClusterType.LowVolatility] = CalculateLowVolatilityScore(profile);
            
            // Calculate scores for sector-like categories
            scores[ClusterType.Financial] = CalculateFinancialScore(profile);
            scores[ClusterType.Technology] = CalculateTechnologyScore(profile);
            
            // Important: Reduce Cyclical score if in downtrend
            double cyclicalScore = CalculateCyclicalScore(profile);
            // A downtrend zeroes the Cyclical score, so Cyclical can never be chosen while
            // IsDowntrend is set.
            if (isDowntrend)
            {
                cyclicalScore = 0.0; // Don't allow cyclical classification during downtrends
            }
            scores[ClusterType.Cyclical] = cyclicalScore;
            
            scores[ClusterType.Defensive] = CalculateDefensiveScore(profile);
            
            // Calculate scores for size-like categories
            scores[ClusterType.LargeCap] = CalculateLargeCapScore(profile);
            scores[ClusterType.SmallCap] = CalculateSmallCapScore(profile);
            
            // Find cluster with highest score
            ClusterType bestCluster = ClusterType.MediumVolatility; // Default fallback
            // Starting at 0 means a cluster needs a positive score to win. Several scores can go
            // negative for extreme inputs, because Math.Min only caps them from above.
            double bestScore = 0;
            
            foreach (var score in scores)
            {
                // The comparison is strict, so on a tie the cluster reached first in enumeration
                // keeps the lead.
                if (score.Value > bestScore)
                {
                    bestScore = score.Value;
                    bestCluster = score.Key;
                }
            }
            
            // If there's no strong match (confidence too low), use volatility classification
            if (bestScore < 0.3)
            {
                // The fallback uses the same 3.0 and 1.5 breakpoints as the volatility scores, so
                // it agrees with their full-credit bands.
                if (profile.Volatility > 3.0)
                    return ClusterType.HighVolatility;
                else if (profile.Volatility < 1.5)
                    return ClusterType.LowVolatility;
                else
                    return ClusterType.MediumVolatility;
            }
            
            return bestCluster;
        }
        
        #region Private Scoring Methods
        
        private double CalculateHighVolatilityScore(TechnicalProfile profile)
        {
            double score = 0;
            
            // High volatility typically characterized by:
            // - High volatility
            // - High noise level
            // - High range expansion
            // - Low price stability
            
            score += profile.Volatility > 3.0 ? 0.4 : profile.Volatility / 7.5; // Max 0.4
            // At the 0.6 threshold, 0.6 × 0.33 is about 0.2, so the score rises smoothly up to the
            // cap.
            score += profile.NoiseLevel > 0.6 ? 0.2 : profile.NoiseLevel * 0.33; // Max 0.2
            score += profile.RangeExpansion > 0.7 ? 0.2 : profile.RangeExpansion * 0.29; // Max 0.2
            score += profile.PriceStability < 0.4 ? 0.3 : (1 - profile.PriceStability) * 0.5; // Max 0.3
            
            return Math.Min(1.0, score);
        }
        
        private double CalculateMediumVolatilityScore(TechnicalProfile profile)
        {
            double score = 0;
            
            // Medium volatility typically characterized by:
            // - Medium volatility
            // - Moderate trend strength
            // - Moderate mean reversion
            // - Moderate price stability
            
            score += (profile.Volatility >= 1.5 && profile.Volatility <= 3.0) ? 0.4 : 
                    (1 - Math.Abs(profile.Volatility - 2.25) / 2.25) * 0.4; // Max 0.4
                    
            // Outside the 20 to 35 band, credit reaches zero at 0 and at 55 and turns negative
            // above 55.
            score += (profile.TrendStrength >= 20 && profile.TrendStrength <= 35) ? 0.2 : 
                    (1 - Math.Abs(profile.TrendStrength - 27.5) / 27.5) * 0.2; // Max 0.2
                    
            // MeanReversion stays within 0 to 1, so the falloff here never goes negative.
            score += (profile.MeanReversion >= 0.4 && profile.MeanReversion <= 0.6) ? 0.2 : 
                    (1 - Math.Abs(profile.MeanReversion - 0.5) / 0.5) * 0.2; // Max 0.2
                    
            score += (profile.PriceStability >= 0.4 && profile.PriceStability <= 0.6) ? 0.2 : 
                    (1 - Math.Abs(profile.PriceStability - 0.5) / 0.5) * 0.2; // Max 0.2
            
            return Math.Min(1.0, score);
        }
        
        private double CalculateLowVolatilityScore(TechnicalProfile profile)
        {
            double score = 0;
            
            // Low volatility typically characterized by:
            // - Low volatility
            // - High price stability
            // - Low noise level
            // - Low range expansion
            
            score += profile.Volatility < 1.5 ? 0.4 : (3.0 - profile.Volatility) / 4.5 * 0.4; // Max 0.4
            // At the threshold, 0.6 × 0.5 gives 0.3, so there is no jump.
            score += profile.PriceStability > 0.6 ? 0.3 : profile.PriceStability * 0.5; // Max 0.3
            score += profile.NoiseLevel < 0.4 ? 0.2 : (1 - profile.NoiseLevel) * 0.33; // Max 0.2
            // At the threshold, 0.7 × 0.14 gives 0.098, which is close to the 0.1 cap.
            score += profile.RangeExpansion < 0.3 ? 0.1 : (1 - profile.RangeExpansion) * 0.14; // Max 0.1
            
            return Math.Min(1.0, score);
        }
        
        private double CalculateFinancialScore(TechnicalProfile profile)
        {
            double score = 0;
            
            // Financial sector typically characterized by:
            // - Low response speed (slower reactions)
            // - Higher volume profile
            // - Good stability
            // - Medium volatility
            
            score += profile.ResponseSpeed < 0.4 ? 0.3 : (1 - profile.ResponseSpeed) * 0.43; // Max 0.3
            score += profile.VolumeProfile > 0.6 ? 0.3 : profile.VolumeProfile * 0.5; // Max 0.3
            score += profile.PriceStability > 0.5 ? 0.2 : profile.PriceStability * 0.4; // Max 0.2
            // Volatility outside 1.0 to 2.5 gets no partial credit.
            score += (profile.Volatility >= 1.0 && profile.Volatility <= 2.5) ? 0.2 : 0; // Max 0.2
            
            return Math.Min(1.0, score);
        }
        
        private double CalculateTechnologyScore(TechnicalProfile profile)
        {
            double score = 0;
            
            // Technology sector typically characterized by:
            // - High response speed (faster reactions)
            // - Higher volume
            // - Higher volatility
            // - Strong range expansion
            
            score += profile.ResponseSpeed > 0.5 ? 0.3 : profile.ResponseSpeed * 0.6; // Max 0.3
            score += profile.VolumeProfile > 0.4 ? 0.2 : profile.VolumeProfile * 0.5; // Max 0.2
            // Volatility outside 2.0 to 4.0 gets no partial credit.
            score += (profile.Volatility >= 2.0 && profile.Volatility <= 4.0) ? 0.3 : 0; // Max 0.3
            score += profile.RangeExpansion > 0.5 ? 0.2 : profile.RangeExpansion * 0.4; // Max 0.2
            
            return Math.Min(1.0, score);
        }
        
        private double CalculateCyclicalScore(TechnicalProfile profile)
        {
            double score = 0;
            
            // Cyclical sector typically characterized by:
            // - Higher trend strength
            // - Lower mean reversion
            // - Higher trend direction (positive for economic upturns)
            // - Moderate range expansion
            
            score += profile.TrendStrength > 25 ? 0.4 : profile.TrendStrength / 62.5; // Max 0.4
            score += profile.MeanReversion < 0.5 ? 0.3 : (1 - profile.MeanReversion) * 0.6; // Max 0.3
            // Below 0.2 the direction counts as its own value, and a negative direction adds
            // nothing.
            score += profile.TrendDirection > 0.2 ? 0.2 : Math.Max(0, profile.TrendDirection); // Max 0.2
            score += profile.RangeExpansion > 0.4 ? 0.1 : profile.RangeExpansion * 0.25; // Max 0.1
            
            return Math.Min(1.0, score);
        }
        
        private double CalculateDefensiveScore(TechnicalProfile profile)
        {
            double score = 0;
            
            // Defensive sector typically characterized by:
            // - Higher mean reversion (more stable)
            // - Lower trend strength
            // - Higher price stability
            // - Lower volatility
            
            score += profile.MeanReversion > 0.6 ? 0.4 : profile.MeanReversion * 0.67; // Max 0.4
            // At 25, (50 - 25) / 125 gives 0.2. An ADX above 50 makes this term negative.
            score += profile.TrendStrength < 25 ? 0.2 : (50 - profile.TrendStrength) / 125; // Max 0.2
            score += profile.PriceStability > 0.5 ? 0.2 : profile.PriceStability * 0.4; // Max 0.2
            // At 2.0, (4.0 - 2.0) / 10 gives 0.2. Volatility above 4 makes this term negative.
            score += profile.Volatility < 2.0 ? 0.2 : (4.0 - profile.Volatility) / 10; // Max 0.2
            
            return Math.Min(1.0, score);
        }
        
        private double CalculateLargeCapScore(TechnicalProfile profile)
        {
            double score = 0;
            
            // Large cap typically characterized by:
            // - Lower range expansion (more stable)
            // - Higher price stability
            // - Lower response speed (slower reactions)
            // - Higher volume
            
            score += profile.RangeExpansion < 0.4 ? 0.3 : (1 - profile.RangeExpansion) * 0.5; // Max 0.3
            score += profile.PriceStability > 0.6 ? 0.3 : profile.PriceStability * 0.5; // Max 0.3
            score += profile.ResponseSpeed < 0.5 ? 0.2 : (1 - profile.ResponseSpeed) * 0.4; // Max 0.2
            score += profile.VolumeProfile > 0.5 ? 0.2 : profile.VolumeProfile * 0.4; // Max 0.2
            
            return Math.Min(1.0, score);
        }
        
        private double CalculateSmallCapScore(TechnicalProfile profile)
        {
            double score = 0;
            
            // Small cap typically characterized by:
            // - Higher range expansion (more volatile)
            // - Higher volatility
            // - Higher response speed
            // - Higher noise level
            
            score += profile.RangeExpansion > 0.6 ? 0.3 : profile.RangeExpansion * 0.5; // Max 0.3
            // At the threshold, 2.5 / 8.33 is about 0.3, which keeps the step continuous.
            score += profile.Volatility > 2.5 ? 0.3 : profile.Volatility / 8.33; // Max 0.3
            score += profile.ResponseSpeed > 0.6 ? 0.2 : profile.ResponseSpeed * 0.33; // Max 0.2
            score += profile.NoiseLevel > 0.5 ? 0.2 : profile.NoiseLevel * 0.4; // Max 0.2
            
            return Math.Min(1.0, score);
        }
        
        #endregion
        
        #region Private Calculation Methods
        
        /// <summary>
        /// This returns the share of overbought or oversold RSI readings whose next reading moves
        /// back toward the middle. For example, 7 retreats out of 10 extreme readings gives 0.7.
        /// </summary>
        private double CalculateMeanReversionTendency(List<RsiResult> rsiResults)
        {
            // Filter out results with null RSI values
            var validRsiResults = rsiResults.Where(r => r.Rsi.HasValue).ToList();
            
            // Fewer than 20 valid readings, or no extreme reading at all, gives the neutral 0.5.
            if (validRsiResults.Count < 20) return 0.5;
            
            int reversions = 0;
            int opportunities = 0;
            
            // Neighbours here are adjacent valid readings, because null RSI values were removed
            // first.
            for (int i = 1; i < validRsiResults.Count; i++)
            {
                double currentRsi = validRsiResults[i].Rsi!.Value;
                double prevRsi = validRsiResults[i-1].Rsi!.Value;
                
                // Potential mean reversion when RSI is overbought/oversold
                if (prevRsi > 70 || prevRsi < 30)
                {
                    // Each day spent in an extreme zone counts as its own opportunity, so long
                    // extreme runs weigh more.
                    opportunities++;
                    
                    // Mean reversion occurred if RSI changes in opposite direction
                    if ((prevRsi > 70 && currentRsi < prevRsi) || (prevRsi < 30 && currentRsi > prevRsi))
                    {
                        reversions++;
                    }
                }
            }
            
            return opportunities > 0 ? (double)reversions / opportunities : 0.5;
        }
        
        private double CalculateVolumeProfile(List<MarketData> marketData)
        {
            // This computes 1 minus the coefficient of variation over the last 50 volumes, using
            // the population standard deviation. For example, a mean of 1,000,000 with a standard
            // deviation of 300,000 gives 0.7.
            var recentVolumes = marketData.TakeLast(50).Select(m => m.Volume).ToList();
            if (!recentVolumes.Any()) return 0.5;
            
            // A zero mean volume gives a variability of 1, so VolumeProfile becomes 0. Any
            // variation at or above the mean also floors at 0.
            double avgVolume = recentVolumes.Average();
            double volumeVariability = Math.Sqrt(recentVolumes.Average(v => Math.Pow(v - avgVolume, 2)));
            
            // Normalize - higher variability indicates irregular volume
            double normalizedVariability = avgVolume > 0 ? volumeVariability / avgVolume : 1.0;
            
            // Invert - stocks with consistent volume patterns have higher scores
            return Math.Max(0, 1.0 - normalizedVariability);
        }
        
        private double CalculatePriceStability(List<MarketData> marketData)
        {
            // This uses the population standard deviation of daily returns over the last 50
            // closes. A 0.4% standard deviation gives 0.6, and 1% or more gives 0.
            var recentPrices = marketData.TakeLast(50).Select(m => m.Close).ToList();
            if (recentPrices.Count < 2) return 0.5;
            
            var returns = new List<double>();
            for (int i = 1; i < recentPrices.Count; i++)
            {
                returns.Add((recentPrices[i] - recentPrices[i-1]) / recentPrices[i-1]);
            }
            
            double avgReturn = returns.Average();
            double stdDev = Math.Sqrt(returns.Average(r => Math.Pow(r - avgReturn, 2)));
            
            return Math.Max(0, 1.0 - (stdDev * 100)); // Scale to 0-1
        }
        
        private double CalculateNoiseLevel(List<MarketData> marketData)
        {
            // Noise is the average daily (High - Low) / Close. For example, a high of 102, a low
            // of 98 and a close of 100 give 0.04.
            var recentData = marketData.TakeLast(50).ToList();
            if (recentData.Count < 10) return 0.5;
            
            double totalNoise = 0;
            int validDays = 0;
            
            foreach (var day in recentData)
            {
                // Days with a non-positive close are skipped rather than counted as zero noise.
                if (day.Close > 0)
                {
                    totalNoise += (day.High - day.Low) / day.Close;
                    validDays++;
                }
            }
            
            return validDays > 0 ? totalNoise / validDays : 0.5;
        }
        
        private double CalculateResponseSpeed(List<MarketData> marketData)
        {
            // The crossing rate is multiplied by 10 and capped at 1, so one crossing per ten valid
            // days already gives 1. For example, 3 crossings over 80 comparisons gives 0.375.
            if (marketData.Count < 20) return 0.5;
            
            var quotes = marketData.ToQuote();
            var sma5 = quotes.GetSma(5).ToList();
            var sma20 = quotes.GetSma(20).ToList();
            
            int crossings = 0;
            int validComparisons = 0;
            
            // Both SMA lists come from the same quotes, so index i refers to the same bar in each.
            for (int i = 1; i < Math.Min(sma5.Count, sma20.Count); i++)
            {
                // Safe check for null values
                if (sma5[i].Sma.HasValue && sma20[i].Sma.HasValue && 
                    sma5[i-1].Sma.HasValue && sma20[i-1].Sma.HasValue)
                {
                    validComparisons++;
                    
                    double prevDiff = sma5[i-1].Sma.Value - sma20[i-1].Sma.Value;
                    double currDiff = sma5[i].Sma.Value - sma20[i].Sma.Value;
                    
                    // Detect crossings of the short average over or under the long one
                    if ((prevDiff > 0 && currDiff < 0) || (prevDiff < 0 && currDiff > 0))
                    {
                        crossings++;
                    }
                }
            }
            
            return validComparisons > 0 ? Math.Min(1.0, (double)crossings / validComparisons * 10) : 0.5;
        }
        
        private double CalculateRangeExpansion(IEnumerable<IQuote> quotes)
        {
            // Width is (upper - lower) / SMA. A width of 0.05 maps to 0 and 0.30 maps to 1. For
            // example, 0.15 gives 0.4.
            var bollingerResults = quotes.GetBollingerBands(20, 2).ToList();
            var recentBbValues = bollingerResults
                .Where(r => r.UpperBand.HasValue && r.LowerBand.HasValue)
                .TakeLast(50)
                .ToList();
            
            // Fewer than 10 bars with complete bands gives the neutral 0.5.
            if (recentBbValues.Count < 10) return 0.5;
            
            // Calculate average Bollinger Band width
            var avgBandWidth = recentBbValues.Average(r => (r.UpperBand!.Value - r.LowerBand!.Value) / r.Sma!.Value);
            
            // Normalize value: typical values are around 0.1-0.3 for stocks
            return Math.Min(1.0, Math.Max(0.0, (avgBandWidth - 0.05) / 0.25));
        }
        
        #endregion
        
        #region Trend Analysis
        
        private class TrendAnalysisResult
        {
            public bool IsDowntrend { get; set; }
            public double Direction { get; set; } // -1 to 1
        }
        
        /// <summary>
        /// The result combines price against SMA50, SMA20 against SMA50, and recent momentum. Their
        /// caps of 0.5, 0.3 and 0.2 add up to 1.
        /// </summary>
        private TrendAnalysisResult AnalyzeTrendDirection(List<MarketData> marketData, IEnumerable<IQuote> quotes)
        {
            // Default to neutral
            var result = new TrendAnalysisResult { IsDowntrend = false, Direction = 0 };
            
            // SMA50 needs at least 50 bars. With fewer, the result stays neutral: not a downtrend,
            // direction 0.
            if (marketData.Count < 50)
            {
                return result;
            }
            
            // Get key moving averages
            var sma20 = quotes.GetSma(20).ToList();
            var sma50 = quotes.GetSma(50).ToList();
            
            // Get current price
            double currentPrice = marketData.Last().Close;
            
            // Get last available MA values safely
            var lastSma20 = sma20.LastOrDefault(s => s.Sma.HasValue);
            var lastSma50 = sma50.LastOrDefault(s => s.Sma.HasValue);
            
            // Make sure we have valid MA data
            if (lastSma20?.Sma == null || lastSma50?.Sma == null)
            {
                return result;
            }
            
            // Check if in downtrend: price below MA50 and MA20 below MA50
            bool priceUnderMA50 = currentPrice < lastSma50.Sma!.Value;
            bool ma20BelowMa50 = lastSma20.Sma!.Value < lastSma50.Sma!.Value;
            // Both conditions must hold. A price dip below SMA50 alone does not count as a
            // downtrend.
            result.IsDowntrend = priceUnderMA50 && ma20BelowMa50;
            
            // Calculate directional indicator from -1 (strong downtrend) to 1 (strong uptrend)
            double trendPosition = currentPrice / lastSma50.Sma!.Value; // >1 means above MA50
            double maSlope = lastSma20.Sma!.Value / lastSma50.Sma!.Value; // >1 means MA20 above MA50
            
            // Calculate momentum (recent price action)
            double recentMomentum = 0;
            if (marketData.Count >= 10)
            {
                // Count - 10 is nine bars before the last bar.
                double price10DaysAgo = marketData[marketData.Count - 10].Close;
                recentMomentum = (currentPrice - price10DaysAgo) / price10DaysAgo;
            }
            
            // Combine factors into direction indicator (-1 to 1)
            // 0 is neutral, negative is downtrend, positive is uptrend
            double posComponent = Math.Max(-0.5, Math.Min(0.5, (trendPosition - 1) * 5)); 
            // The caps are reached when the price is 10% from SMA50, when SMA20 is 3% from SMA50,
            // or when the price moves 10% over the momentum window.
            double maSlope_component = Math.Max(-0.3, Math.Min(0.3, (maSlope - 1) * 10));
            double momentum = Math.Max(-0.2, Math.Min(0.2, recentMomentum * 2));
            
            result.Direction = posComponent + maSlope_component + momentum;
            
            // Normalize to -1 to 1 range
            result.Direction = Math.Max(-1.0, Math.Min(1.0, result.Direction));
            
            return result;
        }
        
        #endregion
        
        #region Utility Methods
        
        /// <summary>
        /// These are the same neutral fallbacks the individual calculations return on short data:
        /// 2.5, 25 and 0.5.
        /// </summary>
        private TechnicalProfile CreateDefaultProfile(string symbol)
        {
            return new TechnicalProfile
            {
                Symbol = symbol,
                Volatility = 2.5,
                TrendStrength = 25,
                MeanReversion = 0.5,
                VolumeProfile = 0.5,
                PriceStability = 0.5,
                NoiseLevel = 0.5,
                ResponseSpeed = 0.5,
                RangeExpansion = 0.5,
                IsDowntrend = false,
                TrendDirection = 0.0
            };
        }
        
        #endregion
    }
}
