/*
 * Scans a close-price series for bullish inverse head-and-shoulders shapes by comparing rescaled
 * windows of closes against a table of fixed template shapes using dynamic time warping. For each
 * candidate bar and each window size from a fixed list, four steps run in turn.
 * GetMatchingTemplateIndices picks templates whose declared length is near the window size,
 * ExtractAndNormalize rescales the window to 0–100, HasBasicHSShape drops windows whose middle
 * section lacks the strict lowest and highest points, and CalculateDTWSimilarity scores what is
 * left. Calculate walks every bar forward with a cooldown and emits a bars-since-match series.
 * ScanForPatternMulti walks backward from the last bar and reports the latest match for three
 * fixed cutoffs, and ScanForPattern picks one of them. All state is local to each call; the
 * template table is the only shared data and is read-only.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using BrivaNex.Models;

namespace BrivaNex.Indicator.MLPattern.BullishHS
{
    /// <summary>
    /// Every member is static, so one call never sees another's cooldown or counters.
    /// </summary>
    public class MLPatternBullishHSIndicator
    {
        /// <summary>
        /// A tolerance of 0.7 accepts templates whose length is roughly 0.3 to 1.7 times the window
        /// size.
        /// </summary>
        private const double DefaultLengthTolerance = 0.7;  // 70% length tolerance for pre-filter

        public static IndicatorFinalObject GetDefinition()
        {
            // The plot names BarsAgo, RecentLine and MaxLine are the same keys Calculate returns,
            // and the six DefaultSettings entries line up with Calculate's threshold, window,
            // scoring, TopN and cooldown parameters.
            return new IndicatorFinalObject("MLPattern BullishHS")
       {
           Description = @"Detects Inverse Head & Shoulders patterns using Dynamic Time Warping (DTW). Shape pre-filter: (1) Middle 70% low < Left/Right 15% lows (head lowest), (2) Middle 70% high > Left/Right 15% highs (neckline highest). Length pre-filter: ±70% tolerance. Two modes: AnyMatch (Mode=0) signals if ANY template >= threshold; Consensus (Mode=1) signals if top-N average >= threshold. Output: 0 = pattern now, N = N bars ago, 100 = not found.",
           Category = IndicatorCategory.MLPattern,
           PrimaryTag = IndicatorPrimaryTag.Reversal,  // Bullish reversal pattern (Inverse H&S = bullish)
           SecondaryTags = IndicatorSecondaryTag.None,
           Creator = "ML Pattern Recognition System",
           Version = "2.9",
           BriefDescription = "Inverse H&S detection - 14 templates + head/neckline pre-filter",
                CalcOptions = new List<string> { "Close" },
                Parameters = new List<string> { "Threshold", "MinWindow", "MaxWindow", "ScoringMode", "TopN", "CooldownBars" },
                InputTypes = new Dictionary<string, string>
                {
           { "Threshold", "Numeric" },
           { "MinWindow", "Numeric" },
           { "MaxWindow", "Numeric" },
           { "ScoringMode", "Numeric" },
           { "TopN", "Numeric" },
           { "CooldownBars", "Numeric" }
                },
                DefaultSettings = new Dictionary<string, object>
                {
           { "Threshold", 85.0 },
           { "MinWindow", 30 },
           { "MaxWindow", 150 },
           { "ScoringMode", 0 },
           { "TopN", 5 },
           { "CooldownBars", 30 }
                },
                UsesLibrary = false, // Uses embedded templates
                Plots = new List<IndicatorFinalPlot>
                {
           new IndicatorFinalPlot("BarsAgo", 2.0, 0, "MLPattern") {
           DisplayName = "Bars Since Pattern",
           ColorMode = PlotColorMode.ThemeCycle,
           ThemeColorIndex = 0
                    },
           new IndicatorFinalPlot("RecentLine", 1.0, 0, "MLPattern") { LineStyle = "Dashed",
           DisplayName = "Recent (10)",
           ColorMode = PlotColorMode.Custom,
           CustomColor = Colors.Green,
            ShowInTooltip = false
                    },
           new IndicatorFinalPlot("MaxLine", 1.0, 0, "MLPattern") { LineStyle = "Dotted",
           DisplayName = "Max (100)",
           ColorMode = PlotColorMode.Custom,
           CustomColor = Colors.Gray,
            ShowInTooltip = false
                    }
                }
            };
        }

        /// <summary>
        /// Gets template indices that pass the pre-filter for a given window size.
        /// Uses ratio-based filtering: only templates where template length is within ±tolerance of candidate window size.
        /// This ensures all templates use their native length without stretching/compression.
        /// </summary>
        private static List<int> GetMatchingTemplateIndices(int windowSize, double tolerance = 0.7)
        {
            // The int casts truncate the bounds. For a window of 100 the range is 30 to 170, which
            // admits 12 of the 14 templates and leaves out the 209- and 285-bar ones. For a window
            // of 30 the range is about 9 to 51, so only the 46- and 49-bar templates pass.
            int minLength = (int)(windowSize * (1.0 - tolerance));
            int maxLength = (int)(windowSize * (1.0 + tolerance));

            var matching = new List<int>();
            for (int i = 0; i < Templates.Length; i++)
            {
                // Filtering uses the declared length stored in the tuple, not the length of the
                // shape array that DTW later compares.
                var (name, shape, length) = Templates[i];
                if (length >= minLength && length <= maxLength)
                 matching.Add(i);
            }
            // Indices come back in table order. An empty list makes both scanning loops skip that
            // window size before any extraction or DTW work.
            return matching;
        }

        /// <summary>
        /// Basic H&S shape pre-filter for Inverse (bullish) pattern:
        /// 1. Head (middle 70%) must be lower than shoulders (left and right 15%)
        /// 2. Neckline (middle 70%) must be higher than the valleys (left and right 15%)
        /// This overlap approach ensures adequate shape before DTW correlation.
        /// </summary>
        private static bool HasBasicHSShape(double[] window)
        {
            int windowSize = window.Length;
            // The window splits into a left part [0, oneFifth), a middle part [oneFifth,
            // fourFifths) and a right part [fourFifths, n). For n = 30 the cuts are 4 and 25,
            // giving parts of 4, 21 and 5 points; for n = 100 the cuts are 15 and 85.
            int oneFifth = (int)(windowSize * 0.15);
            int fourFifths = (int)(windowSize * 0.85);

            // Ensure valid indices
            if (oneFifth < 1) oneFifth = 1;
            // Together with the lower bound of 1 above, these clamps keep the left and right parts
            // non-empty.
            if (fourFifths >= windowSize) fourFifths = windowSize - 1;
            // This only triggers for windows of two points or fewer, so they pass unchecked. The
            // callers never pass fewer than 20 points (n = 20 gives cuts 3 and 17), so for them
            // the check always runs.
            if (fourFifths <= oneFifth) return true;  // Window too small to filter

            // Calculate min/max for each section
            double leftMin = double.MaxValue, leftMax = double.MinValue;
            // Each part holds at least one point once the clamps above have run, so none of these
            // sentinels survives into the comparisons.
            double midMin = double.MaxValue, midMax = double.MinValue;
            double rightMin = double.MaxValue, rightMax = double.MinValue;

            for (int i = 0; i < oneFifth; i++)
            {
                if (window[i] < leftMin) leftMin = window[i];
                if (window[i] > leftMax) leftMax = window[i];
            }

            for (int i = oneFifth; i < fourFifths; i++)
            {
                if (window[i] < midMin) midMin = window[i];
                if (window[i] > midMax) midMax = window[i];
            }

            for (int i = fourFifths; i < windowSize; i++)
            {
                if (window[i] < rightMin) rightMin = window[i];
                if (window[i] > rightMax) rightMax = window[i];
            }

            // RELAXED Shape requirements for Inverse (bullish) H&S:
            // 1. Head low must be BELOW left & right LOWS (lower trough = stronger reversal)
            bool headLowerThanShoulders = midMin < leftMin && midMin < rightMin;

            // 2. Neckline high must be ABOVE left & right HIGHS (higher peak = strength)
            bool necklineHigherThanValleys = midMax > leftMax && midMax > rightMax;

            // Both tests must hold, so the middle part must also own the unique 100. A flat
            // window, set to all 50 by ExtractAndNormalize, fails both tests and is rejected.
            return headLowerThanShoulders && necklineHigherThanValleys;
        }

        /// <summary>
        /// Builds three lists of exactly closes.Count entries, one per bar. BarsAgo is 0 on a bar
        /// where a match is found, then counts up each bar to a ceiling of 100, and stays at 100
        /// until the first match.
        /// </summary>
        public static Dictionary<string, List<double>> Calculate(
             List<double> closes,
             double threshold,
             int minWindow,
             int maxWindow,
             int scoringMode = 0,
             int topN = 5,
             int cooldownBars = 30)
        {
            int count = closes.Count;
            var barsAgo = new List<double>(count);
            var recentLine = new List<double>(count);
            var maxLine = new List<double>(count);

            // Parameter repair runs before anything else. A minWindow of 400, for example, pushes
            // maxWindow to 450 and then back to 300; no listed window size fits in that range, so
            // every bar reports 100.
            if (minWindow < 20) minWindow = 20;
            if (maxWindow < minWindow) maxWindow = minWindow + 50;
            if (maxWindow > 300) maxWindow = 300;

            // Validate TopN doesn't exceed available templates
            if (topN < 1) topN = 1;
            // The upper bound is the table size of 14, so a TopN above that simply averages every
            // matching template.
            if (topN > Templates.Length) topN = Templates.Length;

            // Cooldown boundaries
            if (cooldownBars < 0) cooldownBars = 0;

            // Generate window sizes to test
            int[] windowSizes = GenerateWindowSizes(minWindow, maxWindow);

            // Cooldown tracking (runs entire simulation for accurate bars-ago counting)
            int barsSinceLastPattern = 100;  // Start with "not found"
            // Counts the bars still to skip after a match; while it is above zero, no matching is
            // done for the bar.
            int cooldownRemaining = 0;

            for (int i = 0; i < count; i++)
            {
                // These two reference lines are added on every bar, including warm-up bars, so all
                // three lists stay the same length.
                recentLine.Add(10);
                maxLine.Add(100);

                // Warm-up bars, 0 through 28 for minWindow 30, report 100 and leave both counters
                // untouched.
                if (i < minWindow - 1)
                {
                    barsAgo.Add(100.0);
                    continue;
                }

                bool patternDetectedThisBar = false;

                // Only run DTW matching if not in cooldown
                if (cooldownRemaining == 0)
                {
                    // Window sizes come in ascending order, so the smallest size that produces a
                    // match ends the search for this bar.
                    foreach (int windowSize in windowSizes)
                    {
                        // A window must end at bar i and start at or after bar 0; this check is
                        // what keeps ExtractAndNormalize inside the list.
                        if (i >= windowSize - 1)
                        {
                            // Get templates that pass pre-filter for this window size
                            var matchingIndices = GetMatchingTemplateIndices(windowSize, DefaultLengthTolerance);
                            if (matchingIndices.Count == 0) continue;

                            // The window is rebuilt and rescaled for every size on every bar.
                            // Together with the DTW cost below, this makes the work roughly bars ×
                            // sizes × templates × window × template length.
                            double[] window = ExtractAndNormalize(closes, i, windowSize);

                            // Check basic H&S shape before expensive DTW
                            if (!HasBasicHSShape(window)) continue;

                            // Get best similarity among pre-filtered templates
                            if (scoringMode == 0)
                            {
                                // MODE 0: Any single template >= threshold
                                foreach (int templateIdx in matchingIndices)
                                {
                                    // Similarity is on a 0–100 scale, so the threshold is compared
                                    // on that same scale; mode 0 stops at the first template that
                                    // reaches it.
                                    double similarity = CalculateDTWSimilarity(window, Templates[templateIdx].shape);
                                    if (similarity >= threshold)
                                    {
                                        patternDetectedThisBar = true;
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                // MODE 1: Consensus - top N averaged must be >= threshold
                                if (matchingIndices.Count >= topN)
                                {
                                    // Consensus only runs when at least topN templates passed the
                                    // length filter. With the default topN of 5, a 30-bar window,
                                    // which has 2 matching templates, can never trigger it.
                                    var similarities = new double[matchingIndices.Count];
                                    for (int i2 = 0; i2 < matchingIndices.Count; i2++)
                                    {
                                        similarities[i2] = CalculateDTWSimilarity(window, Templates[matchingIndices[i2]].shape);
                                    }

                                 // Scores are sorted high to low and the best topN are averaged.
                                 // For example, 90, 88, 86, 80, 79 and 60 with topN 5 average
                                 // 84.6, which falls short of a threshold of 85.
                                 double avgTopN = System.Linq.Enumerable.Average(
                                System.Linq.Enumerable.Take(
                                System.Linq.Enumerable.OrderByDescending(similarities, s => s),
                                topN));
                                if (avgTopN >= threshold)
                                {
                                    patternDetectedThisBar = true;
                                }
                                }
                            }

                            // A match found at any size ends the size loop for this bar.
                            if (patternDetectedThisBar) break;
                        }
                    }
                }

                // Update cooldown and bars-ago tracking
                if (patternDetectedThisBar)
                {
                    // With cooldownBars 30 and a match at bar 200, bars 201 to 230 are not scanned
                    // and show 1 to 30; bar 231 is scanned again. A cooldown of 0 scans every bar.
                    barsSinceLastPattern = 0;
                    cooldownRemaining = cooldownBars;
                }
                else
                {
                    // Capping at 100 keeps "not found" and "100 or more bars ago" as the same
                    // value. Before any match, 100 stays at 100.
                    barsSinceLastPattern = Math.Min(100, barsSinceLastPattern + 1);
                    // The countdown only runs on bars without a match, and a match can only happen
                    // once it has reached zero.
                    if (cooldownRemaining > 0)
                        cooldownRemaining--;
                }

                barsAgo.Add((double)barsSinceLastPattern);
            }

            // The keys must match the plot names given in GetDefinition.
            return new Dictionary<string, List<double>>
            {
                { "BarsAgo", barsAgo },
                { "RecentLine", recentLine },
                { "MaxLine", maxLine }
            };
        }

        /// <summary>
        /// The threshold argument only chooses between two fixed cutoffs: 85 or above uses the 85
        /// cutoff result, anything lower uses the 80 cutoff. For example, 90 behaves like 85 and 82
        /// behaves like 80. A signal is reported only when the chosen bars-ago value is below 100.
        /// </summary>
        public static (bool signal, int barsAgo) ScanForPattern(
       List<double> closes,
       double threshold = 85.0,
       int minWindow = 30,
       int maxWindow = 150,
       int lookbackBars = 100,
       int scoringMode = 0,
       int topN = 5)
        {
            // All three results come from one backward scan, so a TopN or lookback change affects
            // all three at once.
            var (signal100, signal85, signalConsensus) = ScanForPatternMulti(closes, minWindow, maxWindow, lookbackBars, topN);

            if (scoringMode == 0)
            {
                return (threshold >= 85.0) ? (signal100 < 100, signal100) : (signal85 < 100, signal85);
            }
            else
            {
                // Any scoringMode other than 0 selects the consensus result, whose cutoff is fixed
                // at 75.
                return (signalConsensus < 100, signalConsensus);
            }
        }

        /// <summary>
        /// Returns, for each of three fixed cutoffs, how many bars back the most recent matching
        /// window ends, or 100 if none is found. It applies no cooldown, unlike Calculate.
        /// </summary>
        public static (int barsAgo100, int barsAgo85, int barsAgoConsensus) ScanForPatternMulti(
       List<double> closes,
       int minWindow = 30,
       int maxWindow = 150,
       int lookbackBars = 100,
       int topN = 5)
        {
            int count = closes?.Count ?? 0;
            // The length check uses minWindow before it is clamped. For minWindow 10 and 15
            // closes, the call passes here, minWindow becomes 20, lookbackStart becomes 19, which
            // is past the last index of 14, and the loop below never runs.
            if (closes == null || count < minWindow) return (100, 100, 100);

            if (minWindow < 20) minWindow = 20;
            if (maxWindow < minWindow) maxWindow = minWindow + 50;
            if (maxWindow > 300) maxWindow = 300;

            // A lookback below 1 falls back to 100 bars rather than to zero.
            if (lookbackBars < 1) lookbackBars = 100;

            // Validate TopN doesn't exceed available templates
            if (topN < 1) topN = 1;
            if (topN > Templates.Length) topN = Templates.Length;

            int[] windowSizes = GenerateWindowSizes(minWindow, maxWindow);
            int lastBarIndex = count - 1;
            // With 500 closes and a lookback of 100, the scan covers bars 499 down to 399, that
            // is, bars-ago values 0 to 100. The lower bound keeps the earliest bar able to hold a
            // minimum-size window.
            int lookbackStart = Math.Max(minWindow - 1, lastBarIndex - lookbackBars);

            int bestSignal100 = 100;
            int bestSignal85 = 100;
            int bestSignalConsensus = 100;

            // Search ONLY within lookback window
            for (int i = lastBarIndex; i >= lookbackStart; i--)
            {
                // Once all three cutoffs have a result, older bars cannot replace them, so the
                // scan stops.
                if (bestSignal100 < 100 && bestSignal85 < 100 && bestSignalConsensus < 100)
                    break;

                foreach (int windowSize in windowSizes)
                {
                    if (i >= windowSize - 1)
                    {
                        // Get templates that pass pre-filter for this window size
                        var matchingIndices = GetMatchingTemplateIndices(windowSize, DefaultLengthTolerance);
                        if (matchingIndices.Count == 0) continue;

                        double[] window = ExtractAndNormalize(closes, i, windowSize);

                        // Check basic H&S shape before expensive DTW
                        if (!HasBasicHSShape(window)) continue;

                        // Calculate max similarity among pre-filtered templates
                        var similarities = new double[matchingIndices.Count];
                        // Every matching template is scored here, with no early exit, because both
                        // the maximum and the top-N average are needed.
                        for (int i2 = 0; i2 < matchingIndices.Count; i2++)
                        {
                            similarities[i2] = CalculateDTWSimilarity(window, Templates[matchingIndices[i2]].shape);
                        }

                        // Any match 100 or more bars back is reported as 100, the same value as
                        // not found.
                        int barsAgo = lastBarIndex - i;
                        // The array is never empty, because a window size with no matching
                        // templates was skipped above.
                        double maxSim = System.Linq.Enumerable.Max(similarities);

                        // Each slot is only filled while still at 100. Because bars are scanned
                        // newest first, the first hit is the most recent one. This slot uses a
                        // fixed cutoff of 85.
                        if (bestSignal100 == 100 && maxSim >= 85.0)
                             bestSignal100 = Math.Min(barsAgo, 100);

                        // The same first-hit rule applies here, with a lower fixed cutoff of 80.
                        if (bestSignal85 == 100 && maxSim >= 80.0)
                           bestSignal85 = Math.Min(barsAgo, 100);

                        // As in Calculate, consensus needs at least topN length-matched templates
                        // for this window size.
                        if (bestSignalConsensus == 100 && matchingIndices.Count >= topN)
                       {
                        double avgTopN = System.Linq.Enumerable.Average(
                          System.Linq.Enumerable.Take(
                         System.Linq.Enumerable.OrderByDescending(similarities, s => s),
                              topN));

                    // The consensus cutoff is fixed at 75, whatever threshold the caller used.
                    if (avgTopN >= 75.0)
                   bestSignalConsensus = Math.Min(barsAgo, 100);
                     }
                }
            }
        }

  // A value of 100 in any position means no qualifying window ended within the scanned span.
  return (bestSignal100, bestSignal85, bestSignalConsensus);
}

/// <summary>
/// Standard dynamic time warping with absolute difference as the step cost, turned into a 0–100
/// score. It takes time and memory proportional to n times m for each call.
/// </summary>
private static double CalculateDTWSimilarity(double[] sequence1, double[] sequence2)
        {
            int n = sequence1.Length;
            int m = sequence2.Length;

            // A 140-point window against the 141-bar template fills 142 × 142 cells.
            double[,] dtw = new double[n + 1, m + 1];
            for (int i = 0; i <= n; i++)
                for (int j = 0; j <= m; j++)
                    dtw[i, j] = double.MaxValue;

            // Setting the corner to 0 while the rest of row 0 and column 0 stay at MaxValue forces
            // every path to start by pairing the first points of both sequences.
            dtw[0, 0] = 0;

            for (int i = 1; i <= n; i++)
            {
                for (int j = 1; j <= m; j++)
                {
                    double cost = Math.Abs(sequence1[i - 1] - sequence2[j - 1]);
                    // Each interior cell has at least one finite neighbour: the corner for cell
                    // (1,1), the left cell in row 1, and the upper cell in column 1. The minimum
                    // is therefore finite and adding the cost never reaches MaxValue.
                    dtw[i, j] = cost + Math.Min(dtw[i - 1, j], Math.Min(dtw[i, j - 1], dtw[i - 1, j - 1]));
                }
            }

            double totalCost = dtw[n, m];
            double pathLength = n + m;
            // Dividing by n + m gives an average cost per point of both sequences, which lets
            // windows and templates of different lengths be compared.
            double normalizedCost = totalCost / pathLength;
            double maxExpectedCost = 15.0;
            // An average cost of 0 gives 100 and an average cost of 15 gives about 36.8. Reaching
            // 85 needs an average cost of at most about 2.44 points, 80 needs about 3.35, and 75
            // needs about 4.32, on the 0–100 scale.
            double similarity = 100.0 * Math.Exp(-normalizedCost / maxExpectedCost);

            return Math.Max(0, Math.Min(100, similarity));
        }

        /// <summary>
        /// Only sizes from this fixed list are ever tried, so minWindow and maxWindow act as
        /// filters on it rather than as a range that gets stepped through.
        /// </summary>
        private static int[] GenerateWindowSizes(int minWindow, int maxWindow)
        {
            // Explicit inclusion of key sizes for pattern matching coverage
            var sizes = new List<int> { 30, 45, 55, 60, 70, 80, 100, 120, 140, 180, 210, 250, 285 };
            // Both bounds are inclusive and list order is kept. With the defaults of 30 and 150,
            // this yields 30, 45, 55, 60, 70, 80, 100, 120 and 140.
            return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(sizes, s => s >= minWindow && s <= maxWindow));
        }

        /// <summary>
        /// Copies the windowSize closes ending at endBar, inclusive, and min-max scales them to
        /// 0–100. Callers must ensure endBar is at least windowSize − 1.
        /// </summary>
        private static double[] ExtractAndNormalize(List<double> closes, int endBar, int windowSize)
        {
            int startBar = endBar - windowSize + 1;
            double[] window = new double[windowSize];

            double minVal = double.MaxValue;
            double maxVal = double.MinValue;

            for (int j = 0; j < windowSize; j++)
            {
                double val = closes[startBar + j];
                window[j] = val;
                if (val < minVal) minVal = val;
                if (val > maxVal) maxVal = val;
            }

            double range = maxVal - minVal;
            // For closes 10, 12 and 14 the range is 4, and the window becomes 0, 50 and 100.
            if (range > 0)
            {
                for (int j = 0; j < windowSize; j++)
                {
                    window[j] = ((window[j] - minVal) / range) * 100.0;
                }
            }
            else
            {
                // A flat window has no range to divide by, so every point is set to 50;
                // HasBasicHSShape then rejects it.
                for (int j = 0; j < windowSize; j++)
                    window[j] = 50.0;
            }

        return window;
        }

        // ================================================================
        // EMBEDDED TEMPLATES
        // ================================================================

        private static readonly double[] Template_BullishHS_Wide_1 = new double[] { 91.94, 83.06, 66.13, 50.81, 48.39, 58.06, 62.1, 65.32, 65.32, 71.77, 72.58, 92.74, 95.16, 100.0, 98.39, 95.97, 91.13, 86.29, 83.87, 66.94, 41.94, 41.94, 37.9, 34.68, 30.65, 21.77, 60.48, 41.13, 31.45, 38.71, 28.23, 37.9, 41.13, 37.1, 39.52, 35.48, 30.65, 25.0, 36.29, 50.81, 69.35, 62.1, 7.26, 0.0, 20.97, 12.9, 1.61, 21.77, 48.39, 77.42, 81.45, 78.23, 78.23, 95.97, 95.16, 91.13, 97.58, 88.71, 66.13, 42.74, 52.42, };
        /// <summary>
        /// Each template array is on the same 0–100 scale as ExtractAndNormalize output and
        /// contains both 0.0 and 100.0, so DTW costs compare like with like. A new template must be
        /// scaled the same way.
        /// </summary>
        private static readonly double[] Template_BullishHS_Wide_2 = new double[] { 75.23, 81.08, 78.38, 66.22, 50.9, 49.1, 48.65, 51.8, 51.35, 49.1, 46.4, 54.05, 58.56, 55.41, 56.76, 56.31, 55.86, 57.21, 76.13, 64.86, 78.83, 85.59, 88.74, 87.39, 80.63, 81.53, 74.77, 85.59, 90.54, 93.69, 97.75, 100.0, 93.24, 98.2, 92.79, 94.14, 80.63, 66.22, 55.41, 63.51, 68.92, 73.42, 71.17, 66.67, 63.06, 57.66, 58.56, 57.21, 55.86, 52.25, 55.41, 56.76, 55.41, 53.6, 54.5, 51.35, 46.4, 36.94, 28.38, 27.03, 32.43, 34.68, 36.49, 36.49, 40.09, 40.54, 51.8, 53.15, 55.86, 54.95, 53.6, 50.9, 48.2, 46.85, 37.39, 23.42, 23.42, 21.17, 19.37, 17.12, 12.16, 33.78, 22.97, 17.57, 21.62, 15.77, 21.17, 22.97, 20.72, 22.07, 19.82, 17.12, 13.96, 20.27, 28.38, 38.74, 34.68, 4.05, 0.0, 11.71, 7.21, 0.9, 12.16, 27.03, 43.24, 45.5, 43.69, 43.69, 53.6, 53.15, 50.9, 54.5, 49.55, 36.94, 23.87, 29.28, 38.29, 45.5, 48.2, 49.1, 50.45, 53.6, 54.95, 54.5, 56.76, 60.81, 76.58, 76.58, 74.32, 77.48, 78.83, 87.84, 82.88, 78.38, 84.68, 82.43, 81.08, 75.23, 69.82, 62.16, 64.41, };
        private static readonly double[] Template_BullishHS_Narrow_3 = new double[] { 84.73, 83.97, 80.15, 74.05, 66.41, 72.52, 69.47, 62.6, 63.36, 56.49, 67.94, 64.89, 77.86, 78.63, 73.28, 83.21, 87.02, 84.73, 89.31, 97.71, 91.6, 88.55, 87.79, 86.26, 94.66, 89.31, 100.0, 88.55, 93.13, 83.21, 80.15, 86.26, 74.05, 70.23, 62.6, 64.12, 49.62, 35.88, 30.53, 28.24, 31.3, 28.24, 0.0, 32.82, 35.88, 21.37, 39.69, 38.93, 25.95, 41.22, 47.33, 52.67, 57.25, 71.76, 82.44, 83.21, 76.34, 90.84, 84.73, 80.15, 74.05, 83.21, 71.76, 65.65, 62.6, 52.67, 57.25, };
        private static readonly double[] Template_BullishHS_LeftSWide_4 = new double[] { 97.64, 98.03, 94.09, 96.46, 93.31, 94.49, 91.34, 97.24, 95.28, 94.09, 92.52, 94.49, 89.37, 92.52, 93.7, 84.25, 85.83, 85.83, 85.83, 87.01, 83.46, 58.27, 59.06, 51.18, 38.19, 53.54, 59.06, 64.57, 53.54, 53.15, 49.61, 52.36, 52.36, 48.03, 47.24, 55.12, 55.51, 57.48, 55.12, 54.72, 50.39, 49.61, 50.79, 51.57, 49.21, 44.09, 38.98, 45.67, 45.28, 45.28, 44.49, 48.82, 50.0, 52.36, 45.28, 44.49, 48.82, 45.28, 44.49, 49.21, 46.06, 48.43, 55.12, 45.28, 49.61, 55.91, 41.34, 48.43, 56.69, 50.39, 44.88, 48.03, 50.0, 51.97, 51.97, 58.27, 51.18, 47.24, 59.45, 60.24, 55.91, 54.72, 64.17, 72.83, 71.26, 71.65, 70.87, 67.32, 73.62, 72.05, 59.06, 61.81, 60.63, 63.78, 66.54, 67.32, 89.37, 92.91, 88.98, 85.83, 71.65, 67.32, 66.14, 62.2, 55.91, 50.79, 50.79, 51.57, 45.67, 50.39, 56.69, 58.66, 57.87, 60.24, 57.48, 54.72, 53.54, 49.61, 42.13, 42.52, 29.53, 25.98, 29.92, 27.56, 32.28, 31.1, 29.53, 33.86, 35.43, 35.43, 19.69, 20.47, 22.05, 23.62, 9.45, 15.35, 4.33, 0.0, 8.27, 9.45, 12.6, 11.02, 3.54, 7.09, 7.48, 11.81, 13.78, 24.8, 22.44, 22.05, 24.8, 16.54, 22.44, 24.8, 23.62, 22.44, 15.75, 32.68, 31.1, 40.55, 40.55, 44.49, 38.58, 42.52, 44.09, 33.46, 33.07, 31.1, 30.71, 24.02, 22.44, 68.11, 69.69, 73.23, 74.02, 61.81, 62.6, 61.81, 61.42, 59.45, 59.06, 64.57, 72.83, 74.41, 81.5, 81.89, 88.19, 87.8, 88.98, 85.43, 94.49, 98.43, 92.91, 89.37, 88.98, 89.37, 93.31, 100.0, 95.28, 93.7, 93.7, 90.94, 93.31, 94.88, 88.98, 93.31, 87.8, 89.76, 89.76 };
        private static readonly double[] Template_BullishHS_Narrow_5 = new double[] { 69.23, 52.75, 50.55, 61.54, 58.24, 45.05, 49.45, 39.56, 34.07, 48.35, 51.65, 49.45, 71.43, 75.82, 80.22, 83.52, 81.32, 67.03, 57.14, 67.03, 57.14, 53.85, 69.23, 70.33, 69.23, 58.24, 47.25, 43.96, 39.56, 40.66, 48.35, 34.07, 37.36, 39.56, 32.97, 25.27, 0.0, 21.98, 12.09, 19.78, 34.07, 42.86, 28.57, 32.97, 35.16, 15.38, 10.99, 15.38, 6.59, 12.09, 36.26, 23.08, 40.66, 58.24, 70.33, 75.82, 90.11, 100.0, 79.12, 80.22, 43.96, 52.75, };
        private static readonly double[] Template_BullishHS_Long_6 = new double[] { 99.3, 83.92, 79.02, 76.22, 80.42, 93.71, 98.6, 92.31, 97.2, 95.8, 90.21, 81.12, 78.32, 100.0, 81.12, 86.01, 83.22, 78.32, 63.64, 43.36, 45.45, 54.55, 55.94, 50.35, 30.77, 33.57, 27.27, 23.08, 34.27, 30.07, 32.17, 44.76, 45.45, 37.06, 41.96, 30.07, 32.87, 28.67, 15.38, 8.39, 14.69, 15.38, 10.49, 10.49, 12.59, 15.38, 9.09, 0.0, 4.2, 2.1, 4.2, 13.29, 11.89, 25.87, 25.17, 37.76, 41.26, 38.46, 33.57, 47.55, 44.06, 42.66, 46.85, 61.54, 68.53, 62.94, 76.92, 72.03, 83.22, 86.01, 79.02, 72.03, 64.34, 74.13, 70.63, 67.83, 59.44, };
        private static readonly double[] Template_BullishHS_Wide_7 = new double[] { 100.0, 94.02, 95.73, 86.32, 85.47, 87.18, 72.65, 39.32, 46.15, 55.56, 47.01, 28.21, 19.66, 23.08, 11.97, 5.98, 9.4, 9.4, 4.27, 21.37, 16.24, 9.4, 13.68, 5.98, 0.0, 5.13, 1.71, 8.55, 10.26, 11.97, 13.68, 11.97, 11.97, 21.37, 30.77, 32.48, 35.04, 35.04, 31.62, 37.61, 44.44, 40.17, 37.61, 25.64, 23.08, 28.21, 29.91, 30.77, 30.77, 26.5, 22.22, 25.64, 29.06, 10.26, 6.84, 13.68, 11.97, 11.97, 15.38, 1.71, 2.56, 17.09, 23.93, 37.61, 68.38, 63.25, 79.49, 93.16, 80.34, 86.32, 86.32, 70.94, 75.21, 70.94, 66.67, 64.96, 54.7, 43.59, 47.01, 40.17, 31.62, };
        private static readonly double[] Template_BullishHS_Tight_8 = new double[] { 100.0, 71.43, 77.14, 81.43, 60.0, 38.57, 50.0, 58.57, 55.71, 42.86, 25.71, 40.0, 50.0, 47.14, 25.71, 31.43, 20.0, 12.86, 18.57, 27.14, 25.71, 48.57, 55.71, 27.14, 31.43, 31.43, 54.29, 54.29, 60.0, 52.86, 28.57, 35.71, 44.29, 22.86, 0.0, 7.14, 21.43, 31.43, 21.43, 40.0, 44.29, 52.86, 80.0, 74.29, 30.0, 45.71, };
        private static readonly double[] Template_BullishHS_Tight_9 = new double[] { 80.72, 66.27, 97.59, 73.49, 80.72, 63.86, 62.65, 66.27, 68.67, 79.52, 68.67, 57.83, 57.83, 48.19, 56.63, 62.65, 68.67, 77.11, 69.88, 60.24, 49.4, 55.42, 62.65, 56.63, 57.83, 59.04, 49.4, 57.83, 45.78, 44.58, 50.6, 53.01, 54.22, 55.42, 67.47, 77.11, 78.31, 71.08, 96.39, 100.0, 79.52, 67.47, 75.9, 83.13, 84.34, 78.31, 55.42, 38.55, 16.87, 19.28, 0.0, 22.89, 39.76, 53.01, 28.92, 39.76, 46.99, 39.76, 46.99, 68.67, 78.31, 75.9, 91.57, 86.75, 86.75, 75.9, 95.18, 97.59, 84.34, 67.47, 65.06, };
        private static readonly double[] Template_BullishHS_Wide_10 = new double[] { 100.0, 96.71, 49.3, 58.69, 84.04, 82.16, 67.61, 69.48, 61.03, 54.93, 36.15, 35.68, 30.52, 22.07, 27.7, 33.33, 30.52, 25.35, 29.58, 30.05, 24.41, 28.17, 31.92, 41.31, 44.6, 55.4, 50.23, 46.48, 43.66, 41.78, 58.22, 56.81, 54.46, 61.97, 55.87, 45.07, 40.85, 32.86, 31.46, 35.21, 36.62, 38.03, 37.56, 35.21, 36.62, 34.74, 37.09, 37.09, 30.52, 23.47, 27.23, 26.76, 29.11, 34.74, 38.97, 35.21, 33.33, 44.6, 43.66, 49.77, 47.89, 44.6, 38.97, 47.42, 41.78, 39.91, 46.01, 44.6, 41.31, 46.01, 53.99, 52.11, 61.03, 67.61, 64.32, 69.95, 69.01, 72.3, 68.08, 69.95, 81.69, 82.16, 76.53, 78.4, 69.95, 67.61, 62.44, 60.56, 56.81, 57.75, 61.03, 71.83, 71.83, 61.03, 48.83, 45.07, 48.83, 53.05, 52.11, 50.7, 54.46, 52.11, 53.52, 48.36, 45.54, 44.6, 40.38, 46.48, 58.69, 55.4, 54.93, 53.52, 59.15, 62.44, 60.09, 62.44, 60.09, 53.05, 45.07, 46.48, 40.85, 44.6, 41.31, 51.17, 42.25, 43.19, 40.38, 35.68, 41.31, 37.09, 32.86, 33.33, 28.17, 23.94, 13.15, 0.0, 0.94, 11.27, 12.21, 20.66, 21.13, 16.9, 7.51, 15.02, 12.21, 25.35, 18.31, 15.02, 25.82, 25.35, 21.6, 27.23, 60.09, 60.09, 52.11, 57.75, 72.77, 68.54, 74.65, 63.38, 61.03, 69.01, 71.83, 68.08, 71.36, 67.61, 74.65, 73.71, 77.46, 75.12, 73.71, 71.83, 75.59, 73.24, 77.93, 80.75, 81.22, 78.87, 79.34, 84.04, 75.59, 79.81, 77.46, 77.93, 78.87, 80.75, 73.24, 69.95, 68.08, 72.3, 74.18, 73.24, 71.83, 74.18, 75.12, 78.87, 76.53, 73.24, 72.77, 73.24, 67.14, 70.89, 76.06, 71.36, 75.12, 76.06, 79.34, 79.81, 77.46, 84.04, 85.92, 86.38, 84.51, 83.1, 87.79, 90.14, 91.08, 97.18, 94.37, 92.49, 90.14, 89.2, 90.14, 88.26, 89.67, 92.02, 92.96, 81.69, 69.48, 55.4, 53.52, 53.05, 60.56, 53.05, 49.77, 41.78, 48.36, 47.42, 44.6, 44.13, 49.3, 52.58, 56.81, 60.09, 58.22, 54.46, 46.01, 50.23, 52.58, 49.77, 54.93, 51.64, 49.3, 53.52, 53.05, 54.46, 54.93, 55.4, 55.4, 58.22, 61.5, 58.22, 60.09, 61.5, 56.81, 56.34, 59.15, 55.87, 55.87, 60.09, 55.4, 53.05, 46.01, 45.07, 43.19, 46.48, 47.42, 44.6, 33.8, 31.92, 26.76, 30.52, 29.11, 29.11, 25.35, };
        private static readonly double[] Template_BullishHS_Wide_11 = new double[] { 100.0, 98.26, 98.26, 89.57, 90.43, 92.17, 97.39, 86.96, 86.09, 79.13, 73.04, 76.52, 71.3, 73.04, 75.65, 66.96, 74.78, 70.43, 60.0, 46.09, 48.7, 47.83, 41.74, 33.91, 32.17, 26.96, 13.91, 20.0, 6.96, 8.7, 0.0, 5.22, 23.48, 36.52, 55.65, 55.65, 54.78, 53.91, 57.39, 43.48, 68.7, 63.48, 64.35, 70.43, 53.91, 53.91, 68.7, 83.48, 86.09, 91.3, 97.39, 94.78, 64.35, 62.61, 56.52, 53.91, };
        private static readonly double[] Template_BullishHS_Tight_12 = new double[] { 100.0, 84.02, 76.33, 76.92, 92.9, 86.39, 88.76, 91.12, 84.62, 92.9, 93.49, 97.63, 95.86, 89.94, 88.76, 72.78, 64.5, 76.33, 57.4, 46.15, 50.3, 49.11, 59.17, 63.91, 69.82, 80.47, 81.66, 80.47, 79.88, 70.41, 75.15, 70.41, 59.76, 64.5, 59.76, 77.51, 64.5, 60.36, 63.91, 66.27, 57.4, 44.38, 38.46, 42.6, 43.79, 44.38, 33.73, 36.09, 27.81, 32.54, 26.63, 46.75, 46.75, 46.15, 38.46, 25.44, 27.22, 18.93, 14.2, 0.0, 13.02, 8.88, 16.57, 19.53, 27.22, 54.44, 68.05, 63.91, 91.12, 91.72, 88.76, 88.76, 85.21, 83.43, 87.57, 85.21, 74.56, 79.29, };
        private static readonly double[] Template_BullishHS_Tight_13 = new double[] { 100.0, 99.17, 93.39, 78.51, 60.33, 63.64, 53.72, 59.5, 60.33, 76.86, 80.99, 68.6, 59.5, 62.81, 53.72, 35.54, 39.67, 48.76, 40.5, 34.71, 38.84, 30.58, 26.45, 23.97, 17.36, 47.11, 4.96, 0.0, 1.65, 6.61, 6.61, 18.18, 38.02, 37.19, 53.72, 58.68, 63.64, 74.38, 65.29, 69.42, 65.29, 71.9, 76.86, 80.99, 80.99, 85.95, 87.6, 80.17, 80.99, };
        private static readonly double[] Template_BullishHS_Tight_14 = new double[] { 100.0, 79.75, 85.28, 74.23, 57.67, 74.23, 71.17, 53.37, 51.53, 58.28, 51.53, 64.42, 77.3, 61.35, 89.57, 76.69, 58.9, 68.71, 63.8, 47.24, 51.53, 52.15, 41.72, 41.72, 39.26, 53.37, 66.87, 62.58, 71.78, 79.75, 87.73, 81.6, 81.6, 72.39, 88.34, 80.98, 91.41, 86.5, 82.82, 91.41, 95.71, 96.32, 97.55, 100.0, 93.87, 85.89, 82.82, 83.44, 89.57, 85.89, 79.14, 73.01, 69.94, 74.23, 81.6, 85.28, 76.69, 73.01, 65.64, 60.74, 55.21, 63.8, 66.87, 69.33, 65.64, 62.58, 60.12, 60.12, 56.44, 47.85, 47.24, 55.83, 65.03, 67.48, 72.39, 40.49, 42.94, 31.9, 28.22, 36.2, 36.81, 49.69, 23.93, 13.5, 0.0, 3.07, 3.68, 16.56, 71.17, 75.46, 74.85, 82.21, 79.75, 79.14, 77.91, 92.64, 85.89, 80.37, 77.3, 71.17, 66.87, 65.03, };

        /// <summary>
        /// Position in this table is the index that GetMatchingTemplateIndices returns. The third
        /// field is the declared length used by the length filter. Static field initializers run in
        /// textual order, so this table must stay below the arrays it references.
        /// </summary>
        private static readonly (string name, double[] shape, int length)[] Templates = new[]
        {
     ("BullishHS-Wide_61bars", Template_BullishHS_Wide_1, 61),
     ("BullishHS-Wide_141bars", Template_BullishHS_Wide_2, 141),
     ("BullishHS-Narrow_67bars", Template_BullishHS_Narrow_3, 67),
     ("BullishHS-LeftSWide_209bars", Template_BullishHS_LeftSWide_4, 209),
     ("BullishHS-Narrow_62bars", Template_BullishHS_Narrow_5, 62),
     ("BullishHS-Long_77bars", Template_BullishHS_Long_6, 77),
     ("BullishHS-Wide_81bars", Template_BullishHS_Wide_7, 81),
     ("BullishHS-Tight_46bars", Template_BullishHS_Tight_8, 46),
     ("BullishHS-Tight_71bars", Template_BullishHS_Tight_9, 71),
     ("BullishHS-Wide_285bars", Template_BullishHS_Wide_10, 285),
     ("BullishHS-Wide_56bars", Template_BullishHS_Wide_11, 56),
     ("BullishHS-Tight_78bars", Template_BullishHS_Tight_12, 78),
     ("BullishHS-Tight_49bars", Template_BullishHS_Tight_13, 49),
     ("BullishHS-Tight_102bars", Template_BullishHS_Tight_14, 102),
        };
    }
}
