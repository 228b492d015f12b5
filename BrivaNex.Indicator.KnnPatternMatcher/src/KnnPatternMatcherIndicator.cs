using BrivaNex.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivaNex.Indicator.KnnPatternMatcher
{
    /// <summary>
    /// KNN-based pattern matching indicator that finds historical price patterns
    /// similar to the current pattern and reports how they resolved.
    /// </summary>
    public class KnnPatternMatcherIndicator
    {
        private const int AtrPeriod = 14;
        private const int RsiPeriod = 14;

        /// <summary>
        /// Get indicator definition with metadata, parameters, and plot configuration
        /// </summary>
        public static IndicatorFinalObject GetDefinition()
        {
            // The plot names below must match the keys of the dictionary Calculate returns.
            var definition = new IndicatorFinalObject("KNN Pattern Matcher")
            {
                Description = "Uses K-Nearest Neighbors to find historical price patterns similar to the current pattern. " +
                             "Reports how often similar patterns were followed by bullish vs bearish moves. " +
                             "Plots win rate (bullish %) for all historical bars.",
                Category = IndicatorCategory.Oscillator,
                PrimaryTag = IndicatorPrimaryTag.Utility,
                SecondaryTags = IndicatorSecondaryTag.None,
                Creator = "KNN Pattern System",
                Version = "1.0",
                BriefDescription = "KNN-based pattern matching with win rate analysis"
            };

            definition.Parameters = new List<string>
            {
                "PatternLength",
                "Lookahead",
                "KValue",
                "HistoryDepth"
            };

            definition.InputTypes = new Dictionary<string, string>
            {
                { "PatternLength", "Numeric" },
                { "Lookahead", "Numeric" },
                { "KValue", "Numeric" },
                { "HistoryDepth", "Numeric" }
            };

            definition.DefaultSettings = new Dictionary<string, object>
            {
                { "PatternLength", 10 },
                { "Lookahead", 5 },
                { "KValue", 10 },
                { "HistoryDepth", 500 }
            };

            // Calculate takes closes, highs and lows, which ATR needs in addition to closes.
            definition.CalcOptions = new List<string> { "Close", "High", "Low" };
            definition.UsesLibrary = false;

            // Pane separation - all plots share one pane, no overlay
            definition.Plots = new List<IndicatorFinalPlot>();

            // Plot 0: Win Rate % (single pane, win rate scale)
            var winRatePlot = new IndicatorFinalPlot("WinRate", 2.0, 0, "KNN Pattern");
            winRatePlot.DisplayName = "Win Rate %";
            winRatePlot.ColorMode = PlotColorMode.ThemeColor;
            winRatePlot.ThemeColorIndex = 0;
            definition.Plots.Add(winRatePlot);

            // Plot 1: Neutral (50) for reference
            var neutralPlot = new IndicatorFinalPlot("Neutral", 1.0, 1, "KNN Pattern");
            neutralPlot.DisplayName = "Neutral (50)";
            neutralPlot.ColorMode = PlotColorMode.CustomColor;
            neutralPlot.CustomColor = System.Windows.Media.Colors.Gray;
            neutralPlot.ShowInTooltip = false;
            definition.Plots.Add(neutralPlot);

            // Plot 2: Bullish Zone (70) upper threshold
            var bullishPlot = new IndicatorFinalPlot("Bullish", 1.0, 2, "KNN Pattern");
            bullishPlot.DisplayName = "Bullish Zone (70)";
            bullishPlot.ColorMode = PlotColorMode.CustomColor;
            bullishPlot.CustomColor = System.Windows.Media.Colors.Green;
            bullishPlot.ShowInTooltip = false;
            definition.Plots.Add(bullishPlot);

            // Plot 3: Bearish Zone (30) lower threshold
            var bearishPlot = new IndicatorFinalPlot("Bearish", 1.0, 3, "KNN Pattern");
            bearishPlot.DisplayName = "Bearish Zone (30)";
            bearishPlot.ColorMode = PlotColorMode.CustomColor;
            bearishPlot.CustomColor = System.Windows.Media.Colors.Red;
            bearishPlot.ShowInTooltip = false;
            definition.Plots.Add(bearishPlot);

            return definition;
        }

        /// <summary>
        /// This holds one neighbour. BarIndex is the pattern end bar, and Outcome is the percent
        /// move over the lookahead that followed it.
        /// </summary>
        private class MatchDetail
        {
            public int BarIndex { get; set; }
            public double Distance { get; set; }
            public double Outcome { get; set; }
        }

        /// <summary>
        /// Calculate KNN pattern matching for all bars
        /// Returns win rate (0-100%) for each bar
        /// </summary>
        public static Dictionary<string, List<double>> Calculate(
            List<double> closes,
            List<double> highs,
            List<double> lows,
            int patternLength = 10,
            int lookahead = 5,
            int kValue = 10,
            int historyDepth = 500)
        {
            int n = closes.Count;
            var winRateLine = new List<double>();
            var neutralLine = new List<double>();
            var bullishLine = new List<double>();
            var bearishLine = new List<double>();

            // Parameter validation
            if (patternLength < 3) patternLength = 3;
            if (lookahead < 1) lookahead = 1;
            if (kValue < 3) kValue = 3;

            // Minimum bars check
            int minBars = patternLength + lookahead + kValue + Math.Max(AtrPeriod, RsiPeriod);
            if (n < minBars)
            {
                for (int i = 0; i < n; i++)
                {
                    // Every returned list always has n entries, so each plot stays aligned with
                    // the bars.
                    winRateLine.Add(50);
                    neutralLine.Add(50);
                    bullishLine.Add(70);
                    bearishLine.Add(30);
                }
                return new Dictionary<string, List<double>>
                {
                    { "WinRate", winRateLine },
                    { "Neutral", neutralLine },
                    { "Bullish", bullishLine },
                    { "Bearish", bearishLine }
                };
            }

            // Pre-compute ATR and RSI for entire series
            var atrValues = CalculateATR(highs, lows, closes, AtrPeriod);
            var rsiValues = CalculateRSI(closes, RsiPeriod);

            // Build historical feature vectors and outcomes (computed once, reused per bar)
            var historicalFeatures = new List<double[]>();
            var historicalOutcomes = new List<double>();
            var historicalBarIndices = new List<int>(); // bar index of pattern END (used by FindKNearestNeighbors)

            // With the default 14-bar ATR and RSI and a pattern length of 10 this is bar 23. ATR
            // is first defined at bar 13 and RSI at bar 14, so every bar in the pattern window
            // already has both values.
            int patternStart = Math.Max(AtrPeriod, RsiPeriod) + patternLength - 1;

            // Pre-compute valid pattern end bars: must have enough history AND future data
            for (int i = patternStart; i <= n - lookahead - 1; i++)
            {
                // Build feature vector for pattern ending at bar i
                var features = BuildFeatureVector(closes, atrValues, rsiValues, i, patternLength);
                if (features != null)
                {
                    historicalFeatures.Add(features);

                    // Outcome: return from bar i to bar (i + lookahead)
                    double outcome = ((closes[i + lookahead] - closes[i]) / closes[i]) * 100;
                    historicalOutcomes.Add(outcome);

                    // Store the pattern-END bar index (i)
                    historicalBarIndices.Add(i);
                }
            }

            // Generate KNN predictions for all bars
            for (int i = 0; i < n; i++)
            {
                // Always add threshold lines
                neutralLine.Add(50);
                bullishLine.Add(70);
                bearishLine.Add(30);

                // Bars before patternStart are NaN so the chart leaves a gap rather than drawing a
                // fake neutral value.
                if (i < patternStart)
                {
                    winRateLine.Add(double.NaN);
                    continue;
                }

                // Build feature vector for current pattern ending at bar i
                var currentFeatures = BuildFeatureVector(closes, atrValues, rsiValues, i, patternLength);

                if (currentFeatures == null)
                {
                    winRateLine.Add(double.NaN);
                    continue;
                }

                // Find K nearest neighbors
                // Pass the first bar whose outcome is not yet known at bar i, so neighbors'
                // lookahead windows end no later than bar i
                var neighbors = FindKNearestNeighbors(
                    currentFeatures,
                    historicalFeatures,
                    historicalOutcomes,
                    historicalBarIndices,
                    kValue,
                    historyDepth > 0 ? historyDepth - (lookahead - 1) : int.MaxValue,
                    currentBarIndex: i - lookahead + 1);

                // This only happens when no earlier pattern end lies within historyDepth, for
                // example at the earliest valid bar.
                if (neighbors.Count == 0)
                {
                    winRateLine.Add(50); // Neutral if no neighbors found
                    continue;
                }

                // Calculate win rate: % of neighbors with positive outcome
                int bullishCount = neighbors.Count(n => n.Outcome > 0);
                // Example: 7 of 10 neighbours with a positive outcome gives 70, the bullish
                // reference level.
                double winRate = (double)bullishCount / neighbors.Count * 100;
                winRateLine.Add(winRate);
            }

            return new Dictionary<string, List<double>>
            {
                { "WinRate", winRateLine },
                { "Neutral", neutralLine },
                { "Bullish", bullishLine },
                { "Bearish", bearishLine }
            };
        }

        /// <summary>
        /// Build feature vector for a pattern ending at barIndex.
        /// Features: [pct_change ... for the pattern window, normalized_ATR, normalized_RSI]
        /// </summary>
        private static double[] BuildFeatureVector(
            List<double> closes,
            List<double> atrValues,
            List<double> rsiValues,
            int barIndex,
            int patternLength)
        {
            // Need at least patternLength returns + ATR + RSI
            if (barIndex < patternLength - 1)
                return null;

            // Check indicators are available
            if (double.IsNaN(atrValues[barIndex]) || double.IsNaN(rsiValues[barIndex]))
                return null;

            // There is one slot per return, plus ATR and RSI, minus one, because patternLength
            // bars give only patternLength - 1 consecutive returns.
            var features = new double[patternLength + 1];
            int idx = 0;

            // Percentage returns between consecutive closes
            for (int i = barIndex - patternLength + 2; i <= barIndex; i++)
            {
                if (closes[i - 1] == 0) // Avoid division by zero
                    features[idx] = 0;
                else
                {
                    double rawReturn = (closes[i] - closes[i - 1]) / closes[i - 1];
                    features[idx] = rawReturn;
                }
                idx++;
            }

            // Normalized ATR: ATR / average ATR of pattern window
            double avgAtr = 0;
            int validAtrCount = 0;
            for (int i = barIndex - patternLength + 1; i <= barIndex; i++)
            {
                if (!double.IsNaN(atrValues[i]))
                {
                    avgAtr += atrValues[i];
                    validAtrCount++;
                }
            }

            if (validAtrCount > 0 && avgAtr > 0)
            {
                avgAtr /= validAtrCount;
                double normalizedAtr = atrValues[barIndex] / avgAtr;
                // Halve the ratio to scale it
                features[idx] = normalizedAtr / 2.0;
            }
            else
            {
                features[idx] = 0.5; // Neutral baseline
            }
            idx++;

            // Normalized RSI: RSI / 100
            features[idx] = rsiValues[barIndex] / 100.0;

            return features;
        }

        /// <summary>
        /// Find K nearest neighbors based on Euclidean distance
        /// currentBarIndex ensures only past patterns are used
        /// </summary>
        private static List<MatchDetail> FindKNearestNeighbors(
            double[] currentFeatures,
            List<double[]> historicalFeatures,
            List<double> outcomes,
            List<int> patternBars,
            int k,
            int historyDepth,
            int currentBarIndex)
        {
            // Calculate distances
            var distances = new List<(int index, double distance, double outcome, int patternBar)>();

            for (int i = 0; i < historicalFeatures.Count; i++)
            {
                int patternBar = patternBars[i];

                // Strict causal constraints:
                // 1. Pattern must end BEFORE current bar (no same-bar, no future)
                // 2. Pattern must be within historyDepth
                // 3. Pattern end must be in the past
                if (patternBar == currentBarIndex)
                    continue; // No same-bar neighbors

                // Age is measured between pattern end bars. With historyDepth = 500 at bar 800,
                // only ends from bar 300 onward are kept.
                if (currentBarIndex - patternBar > historyDepth)
                    continue; // Outside history depth

                // This check also covers the same-bar case above. Together they keep only pattern
                // ends strictly before the current bar.
                if (patternBar >= currentBarIndex)
                    continue; // No future or present neighbors

                double distance = CalculateEuclideanDistance(currentFeatures, historicalFeatures[i]);
                distances.Add((i, distance, outcomes[i], patternBar));
            }

            // Sort by distance and take K nearest
            return distances
                .OrderBy(d => d.distance)
                .Take(k)
                .Select(d => new MatchDetail
                {
                    BarIndex = d.patternBar,
                    Distance = d.distance,
                    Outcome = d.outcome
                })
                .ToList();
        }

        /// <summary>
        /// Calculate Euclidean distance between two feature vectors
        /// </summary>
        private static double CalculateEuclideanDistance(double[] a, double[] b)
        {
            // Every vector here is built with the same patternLength, so lengths match. A mismatch
            // sorts last instead of throwing.
            if (a.Length != b.Length)
                return double.MaxValue;

            double sumSquares = 0;
            for (int i = 0; i < a.Length; i++)
            {
                double diff = a[i] - b[i];
                sumSquares += diff * diff;
            }

            return Math.Sqrt(sumSquares);
        }

        /// <summary>
        /// Calculate ATR (True Range, Wilder's smoothing)
        /// </summary>
        private static List<double> CalculateATR(List<double> highs, List<double> lows, List<double> closes, int period)
        {
            var atr = new List<double>();
            var trueRanges = new List<double>();

            // First bar — no ATR
            for (int i = 0; i < closes.Count; i++)
            {
                if (i == 0)
                {
                    // The first bar has no previous close, so its true range is just high - low.
                    // It is still stored because it is part of the first average.
                    double tr = highs[i] - lows[i];
                    trueRanges.Add(tr);
                    atr.Add(double.NaN);
                    continue;
                }

                double prevClose = closes[i - 1];
                double tr2 = Math.Max(highs[i] - lows[i],
                    Math.Max(Math.Abs(highs[i] - prevClose), Math.Abs(lows[i] - prevClose)));
                trueRanges.Add(tr2);

                if (i < period - 1)
                {
                    atr.Add(double.NaN);
                    continue;
                }

                // The seed ATR averages TRs 0..period-1, so with period 14 the first ATR appears
                // at bar 13, one bar before the first RSI.
                if (i == period - 1)
                {
                    // First ATR = simple average of first period TRs
                    double sum = 0;
                    for (int j = 0; j < period; j++)
                        sum += trueRanges[j];
                    atr.Add(sum / period);
                    continue;
                }

                // Wilder's smoothing: ATR = (prevATR * (period-1) + TR) / period
                double prevAtr = atr[i - 1];
                double currentAtr = (prevAtr * (period - 1) + tr2) / period;
                atr.Add(currentAtr);
            }

            return atr;
        }

        /// <summary>
        /// Calculate RSI (simple average of gains and losses over the period)
        /// </summary>
        private static List<double> CalculateRSI(List<double> closes, int period)
        {
            var rsi = new List<double>();
            if (closes.Count < period + 1)
            {
                for (int i = 0; i < closes.Count; i++)
                    rsi.Add(double.NaN);
                return rsi;
            }

            var gains = new List<double>();
            var losses = new List<double>();
            // Bar 0 has no change, so the gains and losses lists run one index behind the bar
            // index. Bar i's change sits at index i - 1.
            rsi.Add(double.NaN); // First bar (no change)

            for (int i = 1; i < closes.Count; i++)
            {
                double change = closes[i] - closes[i - 1];
                gains.Add(change > 0 ? change : 0);
                losses.Add(change < 0 ? -change : 0);

                if (i < period)
                {
                    rsi.Add(double.NaN);
                    continue;
                }

                // Bar period is the first bar with period changes (indices 0..period-1) available.
                if (i == period)
                {
                    // First RSI = simple average
                    double avgGain = gains.Take(period).Average();
                    double avgLoss = losses.Take(period).Average();

                    // A window with no losses reports 100, even when there were also no gains
                    // (flat prices).
                    if (avgLoss == 0)
                        rsi.Add(100);
                    else
                    {
                        double rs = avgGain / avgLoss;
                        rsi.Add(100 - 100 / (1 + rs));
                    }
                    continue;
                }

                // This is the change index of the current bar, because of the one-bar lag in gains
                // and losses.
                int gainIndex = i - 1;

                // Averages over the last period changes, recomputed from history
                double avgGainRun = 0, avgLossRun = 0;
                // The window is always the last period changes, recomputed each bar as a plain
                // average rather than a smoothed one. With i > period, j never falls below 1.
                for (int j = gainIndex - period + 1; j <= gainIndex; j++)
                {
                    if (j >= 0)
                    {
                        avgGainRun += gains[j];
                        avgLossRun += losses[j];
                    }
                }
                avgGainRun /= period;
                avgLossRun /= period;

                if (avgLossRun == 0)
                    rsi.Add(100);
                else
                {
                    double rs = avgGainRun / avgLossRun;
                    rsi.Add(100 - 100 / (1 + rs));
                }
            }

            return rsi;
        }

        /// <summary>
        /// Show results in MessageBox for standalone testing mode
        /// </summary>
        private static void ShowResultsMessageBox(List<MatchDetail> neighbors, int patternLength, int lookahead, int kValue)
        {
            if (neighbors.Count == 0)
            {
                System.Windows.MessageBox.Show(
                    "KNN Pattern Matcher Results\n" +
                    "===========================\n\n" +
                    "No matching patterns found.\n" +
                    "Try reducing PatternLength or increasing HistoryDepth.",
                    "KNN Pattern Matcher",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return;
            }

            // The win rate uses the same rule as Calculate: only a strictly positive outcome
            // counts as bullish.
            int bullishCount = neighbors.Count(n => n.Outcome > 0);
            double avgOutcome = neighbors.Average(n => n.Outcome);

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("KNN Pattern Matcher Results");
            sb.AppendLine("===========================");
            sb.AppendLine($"Pattern: {patternLength} bars | Lookahead: {lookahead} bars | K: {kValue}");
            sb.AppendLine();
            sb.AppendLine($"Bullish Bias: {bullishCount * 100.0 / neighbors.Count:F1}% ({bullishCount} of {neighbors.Count})");
            sb.AppendLine($"Average Move: {(avgOutcome >= 0 ? "+" : "")}{avgOutcome:F2}%");
            sb.AppendLine();
            sb.AppendLine("Matching Patterns:");

            int rank = 1;
            foreach (var neighbor in neighbors.OrderBy(n => n.Distance))
            {
                string sign = neighbor.Outcome > 0 ? "+" : "";
                sb.AppendLine($"{rank}. Bar {neighbor.BarIndex} (distance: {neighbor.Distance:F4}, outcome: {sign}{neighbor.Outcome:F2}%)");
                rank++;
            }

            System.Windows.MessageBox.Show(sb.ToString(),
                "KNN Pattern Matcher",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }
    }
}
