/*
 * Derives per-bar support and resistance bands from the four preceding daily ranges, shifts them
 * during the session according to where the early bars traded, and separately builds Money Flow
 * Index series with threshold lines and fill bands. CalculateMagicLevels and
 * CalculateMagicLevelsPrev run the same three passes: collapse bars into daily high/low/close
 * summaries, compute one level pair for each day that has four earlier days, then shift that pair
 * using the bars at or before 10:15. A final pass gives each input bar the original or shifted
 * pair by its time of day. CalculateMagicLevels also appends projections from
 * CalculateFutureMagicLevels, which reuses its two level dictionaries. DetectTimeframe and
 * CalculateMoneyFlowIndex share no state with the level methods.
 */
using BrivaNex.Models;
using System;
using System.Collections.Generic;
using System.Linq;

using MySkender = Skender.Stock.Indicators;
using SkenderQuote = Skender.Stock.Indicators.Quote;

namespace BrivaNex
{
    public static partial class IndicatorCalculator
    {
        /// <summary>
        /// Returns "Support" and "Resistance" lists with one entry per input bar, in input order.
        /// Bars on the first four trading days present in the data get NaN, because their levels
        /// need four earlier days. Null or empty input returns both keys with empty lists.
        /// </summary>
        public static Dictionary<string, List<double>> CalculateMagicLevelsPrev(List<MarketData> marketData)
        {
            var levels = new Dictionary<string, List<double>>
            {
                { "Support", new List<double>() },
                { "Resistance", new List<double>() }
            };

            if (marketData == null || marketData.Count == 0)
                return levels;

            // Group data by day
            var dailySummaries = marketData
                .GroupBy(md => md.DateTime.Date)
                .Select(g => new DailySummary
                {
                    Date = g.Key,
                    High = g.Max(x => x.High),
                    Low = g.Min(x => x.Low),
                    Close = g.Last().Close
                })
                .OrderBy(b => b.Date)
                .ToList();

            // Original CPR levels
            var cprLevels = new Dictionary<DateTime, (double support, double resistance)>();

            // dailySummaries holds only dates that occur in the data, sorted ascending, with Close
            // taken from each date's last bar in input order. So i - 1 is the previous trading day
            // present, not the previous calendar day. Starting at 4 gives each level four earlier
            // days, so the first four dates get no entry.
            for (int i = 4; i < dailySummaries.Count; i++)
            {
                var bar_3_ago = dailySummaries[i - 4];
                var bar_2_ago = dailySummaries[i - 3];
                var bar_1_ago = dailySummaries[i - 2];
                var prevBar = dailySummaries[i - 1];
                var currDate = dailySummaries[i].Date;

                // Calculate CPR levels
                var q1 = prevBar.High - ((bar_1_ago.High - prevBar.Low) + (bar_2_ago.High - bar_1_ago.Low) + (bar_3_ago.High - bar_2_ago.Low)) / 3;
                // The three low differences telescope, so p1 equals prevBar.Low minus one third of
                // (bar_3_ago.Low - prevBar.Low). q1 above subtracts the average gap between each
                // day's high and the following day's low from the previous high.
                var p1 = prevBar.Low - ((bar_1_ago.Low - prevBar.Low) + (bar_2_ago.Low - bar_1_ago.Low) + (bar_3_ago.Low - bar_2_ago.Low)) / 3;
                // pivot1 is twice the previous day's typical price (H+L+C)/3 minus its high, the
                // level below that pivot. pivot2 below does the same with the low, giving the
                // level above it.
                var pivot1 = 2 * ((prevBar.High + prevBar.Low + prevBar.Close) / 3) - prevBar.High;
                // Example with four days, oldest first, H/L of 110/100, 112/102, 114/104 and
                // 116/106 and a previous close of 110: q1 = 108, p1 = 108 and pivot1 ≈ 105.33. So
                // resistance1 ≈ 106.83, an average built from low-side terms.
                var resistance1 = (q1 + p1 + prevBar.Low + pivot1) / 4;

                var p2 = prevBar.Low + ((prevBar.High - bar_1_ago.Low) + (bar_1_ago.High - bar_2_ago.Low) + (bar_2_ago.High - bar_3_ago.Low)) / 3;
                // The high differences telescope as well, so q2 equals prevBar.High plus one third
                // of (prevBar.High - bar_3_ago.High).
                var q2 = prevBar.High + ((prevBar.High - bar_1_ago.High) + (bar_1_ago.High - bar_2_ago.High) + (bar_2_ago.High - bar_3_ago.High)) / 3;
                var pivot2 = 2 * ((prevBar.High + prevBar.Low + prevBar.Close) / 3) - prevBar.Low;
                // For the same example p2 = 118, q2 = 118 and pivot2 ≈ 115.33, giving support1 ≈
                // 116.83, an average of high-side terms.
                var support1 = (p2 + q2 + prevBar.High + pivot2) / 4;

                // The tuple is named (support, resistance), so resistance1, the low-side average,
                // lands in support and support1 lands in resistance. For the example the day's
                // pair is support ≈ 106.83 and resistance ≈ 116.83, a width of 10. All later reads
                // go through these names.
                cprLevels[currDate] = (resistance1, support1);
            }

            // Prepare the adjusted CPR levels
            var adjustedLevelsByDate = new Dictionary<DateTime, (double support, double resistance)>();

            // Define adjustment time at 10:15 AM (DateTime component)
            var adjustmentTime = new TimeSpan(10, 15, 0);

            // Iterate over each day's data
            var groupedByDate = marketData
                .GroupBy(md => md.DateTime.Date);

            foreach (var dayGroup in groupedByDate)
            {
                // Get the data points for this day
                var dayData = dayGroup.OrderBy(b => b.DateTime).ToList();

                // Find data points up to adjustmentTime
                var preAdjustmentData = dayData
                    .Where(b => b.DateTime.TimeOfDay <= adjustmentTime)
                    .ToList();

                // Adjusted pairs exist only for days that have a level pair and at least one bar
                // at or before 10:15. Other days fall back to the original pair when bars are
                // assigned.
                if (preAdjustmentData.Count > 0 && cprLevels.TryGetValue(dayGroup.Key, out var originalLevels))
                {
                    // The inclusive <= above means a bar stamped exactly 10:15 counts toward the
                    // opening range. In the assignment pass it also receives the adjusted levels.
                    var maxHigh = preAdjustmentData.Max(b => b.High);
                    var minLow = preAdjustmentData.Min(b => b.Low);

                    // Calculate CPR width
                    var cprWidth = originalLevels.resistance - originalLevels.support;

                    // Initialize adjusted levels
                    double support_adjusted = originalLevels.support;
                    double resistance_adjusted = originalLevels.resistance;

                    // The first two tests catch an opening range lying wholly above resistance or
                    // wholly below support. The last two record whether the range reached each
                    // level, inclusive.
                    bool lowBreakout = minLow > originalLevels.resistance;
                    bool highBreakout = maxHigh < originalLevels.support;
                    bool inteval_upper = maxHigh >= originalLevels.resistance;
                    bool inteval_lower = minLow <= originalLevels.support;

                    // Branches are tried in order, and each keeps the original width, moving the
                    // band rather than resizing it. With support 106.83, resistance 116.83 (width
                    // 10) and an opening range of 118 to 121, this branch gives support 118 and
                    // resistance 128.
                    if (lowBreakout)
                    {
                        support_adjusted = minLow;
                        resistance_adjusted = support_adjusted + cprWidth;
                    }
                    else if (highBreakout)
                    {
                        // When the range lies wholly below support, the band hangs from the
                        // opening high: a high of 104 gives resistance 104 and support 94.
                        resistance_adjusted = maxHigh;
                        support_adjusted = resistance_adjusted - cprWidth;
                    }
                    
                    else if (inteval_upper && !inteval_lower)
                    {
                        // When the range reached resistance but not support, resistance moves to
                        // the opening high: a range of 110 to 119 gives resistance 119 and support
                        // 109. If the range touched both levels or neither, no branch applies and
                        // the original pair is stored unchanged.
                        resistance_adjusted = maxHigh;
                        support_adjusted = resistance_adjusted - cprWidth;
                    }
                    else if (inteval_lower && !inteval_upper)
                    {
                        // This is the mirror case: the range reached support only, so the band is
                        // rebuilt upward from the opening low.
                        support_adjusted = minLow;
                        resistance_adjusted = support_adjusted + cprWidth;
                    }

                    // Store adjusted levels
                    adjustedLevelsByDate[dayGroup.Key] = (support_adjusted, resistance_adjusted);
                }
            }

            // Assign values to data points
            foreach (var dataPoint in marketData)
            {
                // Bars are visited in input order, so each list entry lines up with its bar. Dates
                // without a level pair (the first four trading days) produce NaN.
                if (cprLevels.TryGetValue(dataPoint.DateTime.Date, out var dailyLevels))
                {
                    // Strictly before 10:15 a bar keeps the original pair, so the levels can step
                    // at the first bar at or after 10:15.
                    if (dataPoint.DateTime.TimeOfDay < adjustmentTime)
                    {
                        // Use original levels
                        levels["Support"].Add(dailyLevels.support);
                        levels["Resistance"].Add(dailyLevels.resistance);
                    }
                    else
                    {
                        // Use adjusted levels
                        if (adjustedLevelsByDate.TryGetValue(dataPoint.DateTime.Date, out var adjustedLevels))
                        {
                            levels["Support"].Add(adjustedLevels.support);
                            levels["Resistance"].Add(adjustedLevels.resistance);
                        }
                        else
                        {
                            // If adjustedLevels are not available, fallback to original
                            levels["Support"].Add(dailyLevels.support);
                            levels["Resistance"].Add(dailyLevels.resistance);
                        }
                    }
                }
                else
                {
                    // If no daily levels are available, use NaN
                    levels["Support"].Add(double.NaN);
                    levels["Resistance"].Add(double.NaN);
                }
            }

            

            return levels;
        }



        /// <summary>
        /// Runs the same support and resistance passes as CalculateMagicLevelsPrev and adds
        /// Support_Projected and Resistance_Projected. Real bars put NaN in the projected lists. A
        /// positive futureProjectionBars appends that many entries, with NaN in Support and
        /// Resistance and the projected pair in the projected lists. All four lists then have
        /// length marketData.Count + futureProjectionBars; zero or a negative value appends
        /// nothing.
        /// </summary>
        public static Dictionary<string, List<double>> CalculateMagicLevels(List<MarketData> marketData, int futureProjectionBars = 0)
        {
            var levelsSeries = new Dictionary<string, List<double>>
            {
                { "Support", new List<double>() },
                { "Resistance", new List<double>() },
                { "Support_Projected", new List<double>() },
                { "Resistance_Projected", new List<double>() }
            };

            // Null or empty input returns the four keys with empty lists and no projection, even
            // when futureProjectionBars is positive.
            if (marketData == null || marketData.Count == 0)
                return levelsSeries;

            // Group data by day
            var dailySummaries = marketData
                .GroupBy(md => md.DateTime.Date)
                .Select(g => new DailySummary
                {
                    Date = g.Key,
                    High = g.Max(x => x.High),
                    Low = g.Min(x => x.Low),
                    Close = g.Last().Close
                })
                .OrderBy(b => b.Date)
                .ToList();

            // Original CPR levels calculation
            var cprLevels = new Dictionary<DateTime, (double support, double resistance)>();

            // This uses the same four-day formula and the same (support, resistance) slot order as
            // CalculateMagicLevelsPrev.
            for (int i = 4; i < dailySummaries.Count; i++)
            {
                var bar_3_ago = dailySummaries[i - 4];
                var bar_2_ago = dailySummaries[i - 3];
                var bar_1_ago = dailySummaries[i - 2];
                var prevBar = dailySummaries[i - 1];
                var currDate = dailySummaries[i].Date;

                // Calculate CPR levels
                var q1 = prevBar.High - ((bar_1_ago.High - prevBar.Low) + (bar_2_ago.High - bar_1_ago.Low) + (bar_3_ago.High - bar_2_ago.Low)) / 3;
                var p1 = prevBar.Low - ((bar_1_ago.Low - prevBar.Low) + (bar_2_ago.Low - bar_1_ago.Low) + (bar_3_ago.Low - bar_2_ago.Low)) / 3;
                var pivot1 = 2 * ((prevBar.High + prevBar.Low + prevBar.Close) / 3) - prevBar.High;
                var resistance1 = (q1 + p1 + prevBar.Low + pivot1) / 4;

                var p2 = prevBar.Low + ((prevBar.High - bar_1_ago.Low) + (bar_1_ago.High - bar_2_ago.Low) + (bar_2_ago.High - bar_3_ago.Low)) / 3;
                var q2 = prevBar.High + ((prevBar.High - bar_1_ago.High) + (bar_1_ago.High - bar_2_ago.High) + (bar_2_ago.High - bar_3_ago.High)) / 3;
                var pivot2 = 2 * ((prevBar.High + prevBar.Low + prevBar.Close) / 3) - prevBar.Low;
                var support1 = (p2 + q2 + prevBar.High + pivot2) / 4;

                // Store the calculated CPR levels for the date
                cprLevels[currDate] = (resistance1, support1);
            }

            // Prepare the adjusted CPR levels
            var adjustedLevelsByDate = new Dictionary<DateTime, (double support, double resistance)>();

            // Define adjustment time at 10:15 AM (DateTime component)
            var adjustmentTime = new TimeSpan(10, 15, 0);

            // Iterate over each day's data
            var groupedByDate = marketData
                .GroupBy(md => md.DateTime.Date);

            foreach (var dayGroup in groupedByDate)
            {
                // Get the data points for this day
                var dayData = dayGroup.OrderBy(b => b.DateTime).ToList();

                // Find data points up to adjustmentTime
                var preAdjustmentData = dayData
                    .Where(b => b.DateTime.TimeOfDay <= adjustmentTime)
                    .ToList();

                if (preAdjustmentData.Count > 0 && cprLevels.TryGetValue(dayGroup.Key, out var originalLevels))
                {
                    var maxHigh = preAdjustmentData.Max(b => b.High);
                    var minLow = preAdjustmentData.Min(b => b.Low);

                    // Calculate CPR width
                    var cprWidth = originalLevels.resistance - originalLevels.support;

                    // Initialize adjusted levels
                    double support_adjusted = originalLevels.support;
                    double resistance_adjusted = originalLevels.resistance;

                    // Apply breakout adjustments
                    bool high_breakout = minLow > originalLevels.resistance;
                    bool low_breakout = maxHigh < originalLevels.support;
                    bool inteval_upper = maxHigh >= originalLevels.resistance;
                    bool inteval_lower = minLow <= originalLevels.support;

                    // Here high_breakout means the opening range sits wholly above resistance, and
                    // low_breakout means it sits wholly below support. The branch order and the
                    // width-preserving shifts match CalculateMagicLevelsPrev.
                    if (high_breakout)
                    {
                        support_adjusted = minLow;
                        resistance_adjusted = support_adjusted + cprWidth;
                    }
                    else if (low_breakout)
                    {
                        resistance_adjusted = maxHigh;
                        support_adjusted = resistance_adjusted - cprWidth;
                    }
                    
                    else if (inteval_upper && !inteval_lower)
                    {
                        resistance_adjusted = maxHigh;
                        support_adjusted = resistance_adjusted - cprWidth;
                    }
                    else if (inteval_lower && !inteval_upper)
                    {
                        support_adjusted = minLow;
                        resistance_adjusted = support_adjusted + cprWidth;
                    }

                    // Store adjusted levels
                    adjustedLevelsByDate[dayGroup.Key] = (support_adjusted, resistance_adjusted);
                }
            }

            // Assign values to data points
            foreach (var dataPoint in marketData)
            {
                // Each bar takes the original pair before 10:15 and the adjusted pair from 10:15
                // on, falling back to the original pair. The first four trading days get NaN.
                if (cprLevels.TryGetValue(dataPoint.DateTime.Date, out var dailyLevels))
                {
                    if (dataPoint.DateTime.TimeOfDay < adjustmentTime)
                    {
                        // Use original levels
                        levelsSeries["Support"].Add(dailyLevels.support);
                        levelsSeries["Resistance"].Add(dailyLevels.resistance);
                    }
                    else
                    {
                        // Use adjusted levels
                        if (adjustedLevelsByDate.TryGetValue(dataPoint.DateTime.Date, out var adjustedLevels))
                        {
                            levelsSeries["Support"].Add(adjustedLevels.support);
                            levelsSeries["Resistance"].Add(adjustedLevels.resistance);
                        }
                        else
                        {
                            // If adjustedLevels are not available, fallback to original
                            levelsSeries["Support"].Add(dailyLevels.support);
                            levelsSeries["Resistance"].Add(dailyLevels.resistance);
                        }
                    }
                }
                else
                {
                    // If no daily levels are available, use NaN
                    levelsSeries["Support"].Add(double.NaN);
                    levelsSeries["Resistance"].Add(double.NaN);
                }
                // For the actual data points, projected values are NaN
                levelsSeries["Support_Projected"].Add(double.NaN);
                // Padding the projected lists for every real bar keeps them index-aligned with
                // Support and Resistance before any projection is appended.
                levelsSeries["Resistance_Projected"].Add(double.NaN);
            }

            // Now, calculate the future magic levels
            if (futureProjectionBars > 0)
            {
                // The projection reads cprLevels and adjustedLevelsByDate, so it must run after
                // both are filled.
                var futureLevels = CalculateFutureMagicLevels(
                    marketData,
                    cprLevels,
                    adjustedLevelsByDate,
                    futureProjectionBars);

                // Add NaN to the main series and the calculated values to the projected series
                for (int i = 0; i < futureLevels.Count; i++)
                {
                    levelsSeries["Support"].Add(double.NaN);
                    levelsSeries["Resistance"].Add(double.NaN);
                    levelsSeries["Support_Projected"].Add(futureLevels[i].support);
                    levelsSeries["Resistance_Projected"].Add(futureLevels[i].resistance);
                }
            }

            return levelsSeries;
        }


        /// <summary>
        /// Returns exactly futureProjectionBars pairs, all identical, chosen from the last bar in
        /// marketData. A last bar stamped exactly 15:30 is treated as the day's close, and a fresh
        /// pair is computed from the final four days. Any other time picks that day's adjusted or
        /// original pair by the 10:15 rule.
        /// </summary>
        private static List<(double support, double resistance)> CalculateFutureMagicLevels(
                    List<MarketData> marketData,
                    Dictionary<DateTime, (double support, double resistance)> levelsByDate,
                    Dictionary<DateTime, (double support, double resistance)> adjustedLevelsByDate,
                    int futureProjectionBars)
        {
            var futureLevels = new List<(double support, double resistance)>();

            
            // With no bars there is nothing to base levels on, so the requested number of NaN
            // pairs is returned.
            if (marketData.Count == 0)
            {
                for (int i = 0; i < futureProjectionBars; i++)
                {
                    futureLevels.Add((double.NaN, double.NaN));
                }
                return futureLevels;
            }

            // This is the last bar in list order, not the latest timestamp, so the input order
            // decides which bar counts as current.
            var lastDataPoint = marketData.Last();

            // Check for END-OF-DAY timestamp 
            if (lastDataPoint.DateTime.TimeOfDay == TimeSpan.FromHours(15.5))
            {
                // Only an exact 15:30 timestamp reaches this branch; bars at 15:29 or 15:31 use
                // the intraday rule below.
                var secondLastDataPoint = (marketData.Count > 1) ? marketData[marketData.Count - 2] : lastDataPoint;
                bool isNewDayStart = false;

                if (lastDataPoint.DateTime.TimeOfDay >= TimeSpan.FromHours(15.5))
                {
                    isNewDayStart = true;
                }

                if (lastDataPoint.DateTime.Date != secondLastDataPoint.DateTime.Date)
                {
                    isNewDayStart = true;
                }

                if (isNewDayStart)
                {
                    // Daily summaries are rebuilt the same way as in CalculateMagicLevels, because
                    // cprLevels only holds pairs for dates already present in the data.
                    var dailySummaries = marketData
                        .GroupBy(md => md.DateTime.Date)
                        .Select(g => new DailySummary
                        {
                            Date = g.Key,
                            High = g.Max(x => x.High),
                            Low = g.Min(x => x.Low),
                            Close = g.Last().Close
                        })
                        .OrderBy(b => b.Date)
                        .ToList();

                    // This is the next calendar day, even across a weekend, and it only serves as
                    // the date of the appended summary.
                    var nextDay = lastDataPoint.DateTime.Date.AddDays(1);
                    var latestSummary = dailySummaries.Last();
                    // Appending one summary moves the last real day into the prevBar slot, so the
                    // formula below reads the final four real days.
                    dailySummaries.Add(new DailySummary
                    {
                        Date = nextDay,
                        High = latestSummary.Close,
                        Low = latestSummary.Close,
                        Close = latestSummary.Close
                    });

                    var lastIndex = dailySummaries.Count - 1;

                    // At least four real days are needed. With fewer, the last pair enumerated
                    // from levelsByDate is repeated, or the default (0, 0) when it is empty.
                    if (lastIndex >= 4)
                    {
                        var bar_3_ago = dailySummaries[lastIndex - 4];
                        var bar_2_ago = dailySummaries[lastIndex - 3];
                        var bar_1_ago = dailySummaries[lastIndex - 2];
                        var prevBar = dailySummaries[lastIndex - 1];

                        var q1 = prevBar.High - ((bar_1_ago.High - prevBar.Low) + (bar_2_ago.High - bar_1_ago.Low) + (bar_3_ago.High - bar_2_ago.Low)) / 3;
                        var p1 = prevBar.Low - ((bar_1_ago.Low - prevBar.Low) + (bar_2_ago.Low - bar_1_ago.Low) + (bar_3_ago.Low - bar_2_ago.Low)) / 3;
                        var pivot1 = 2 * ((prevBar.High + prevBar.Low + prevBar.Close) / 3) - prevBar.High;
                        var resistance1 = (q1 + p1 + prevBar.Low + pivot1) / 4;

                        var p2 = prevBar.Low + ((prevBar.High - bar_1_ago.Low) + (bar_1_ago.High - bar_2_ago.Low) + (bar_2_ago.High - bar_3_ago.Low)) / 3;
                        var q2 = prevBar.High + ((prevBar.High - bar_1_ago.High) + (bar_1_ago.High - bar_2_ago.High) + (bar_2_ago.High - bar_3_ago.High)) / 3;
                        var pivot2 = 2 * ((prevBar.High + prevBar.Low + prevBar.Close) / 3) - prevBar.Low;
                        var support1 = (p2 + q2 + prevBar.High + pivot2) / 4;

                        for (int i = 0; i < futureProjectionBars; i++)
                        {
                            // The pair is stored as (resistance1, support1) like cprLevels, so the
                            // low-side value lands in the support slot.
                            futureLevels.Add((resistance1, support1));
                        }
                    }
                    else
                    {
                        var lastLevels = levelsByDate.Values.LastOrDefault();
                        for (int i = 0; i < futureProjectionBars; i++)
                        {
                            futureLevels.Add(lastLevels);
                        }
                    }
                }
                else
                {
                    var levelsToBreak = adjustedLevelsByDate.TryGetValue(lastDataPoint.DateTime.Date, out var adjLevel)
                                      ? adjLevel
                                      : levelsByDate.TryGetValue(lastDataPoint.DateTime.Date, out var origLevel) ? origLevel : levelsByDate.Values.LastOrDefault();

                    for (int i = 0; i < futureProjectionBars; i++)
                    {
                        futureLevels.Add(levelsToBreak);
                    }
                }
            }
            else
            {
                // --- ADJUSTMENT TIME LOGIC (For Intraday Timeframes) ---
                var adjustmentTime = new TimeSpan(10, 15, 0);
                (double support, double resistance) levelsToBreak;

                // This mirrors the assignment pass: from 10:15 on, the day's adjusted pair is
                // preferred, then its original pair, then the last stored pair. For example, a
                // last bar at 14:00 on a day whose band shifted to 109/119 projects 109/119 for
                // every future bar.
                if (lastDataPoint.DateTime.TimeOfDay >= adjustmentTime)
                {
                    levelsToBreak = adjustedLevelsByDate.TryGetValue(lastDataPoint.DateTime.Date, out var adjLevel)
                                  ? adjLevel
                                  : levelsByDate.TryGetValue(lastDataPoint.DateTime.Date, out var origLevel) ? origLevel : levelsByDate.Values.LastOrDefault();
                }
                else
                {
                    // Before 10:15 no adjustment applies yet, so the day's original pair is
                    // projected, or the last stored pair if the day has none.
                    levelsToBreak = levelsByDate.TryGetValue(lastDataPoint.DateTime.Date, out var origLevel) ? origLevel : levelsByDate.Values.LastOrDefault();
                }

                for (int i = 0; i < futureProjectionBars; i++)
                {
                    futureLevels.Add(levelsToBreak);
                }
            }

            return futureLevels;
        }

        // Helper method to detect timeframe from data
        private static TimeSpan DetectTimeframe(List<MarketData> marketData)
        {
            // Returns the most frequent positive gap between consecutive bars; with fewer than two
            // bars it defaults to one day.
            if (marketData == null || marketData.Count < 2)
                return TimeSpan.FromDays(1); // Default to daily

            // Calculate time differences between consecutive bars
            var timeDifferences = new List<TimeSpan>();
            // Only the first 100 bars are read, giving at most 99 gaps.
            for (int i = 1; i < Math.Min(marketData.Count, 100); i++) // Sample first 100 bars
            {
                var diff = marketData[i].DateTime - marketData[i - 1].DateTime;
                // Zero or negative gaps, such as duplicate or out-of-order timestamps, are
                // skipped. If none remain, the one-day default is returned.
                if (diff > TimeSpan.Zero)
                {
                    timeDifferences.Add(diff);
                }
            }

            if (timeDifferences.Count == 0)
                return TimeSpan.FromDays(1);

            // Find the most common time difference (mode)
            var mostCommonDifference = timeDifferences
                .GroupBy(t => t)
                .OrderByDescending(g => g.Count())
                .First()
                .Key;

            // For 5-minute bars with an overnight jump, the 5-minute gap outnumbers the jump and
            // is returned. On a tie, GroupBy keeps first-appearance order and OrderByDescending is
            // stable, so the gap seen first wins.
            return mostCommonDifference;
        }

        /// <summary>
        /// Returns the MFI series, flat Resistance, Support and Midline lines and four fill series,
        /// all as long as the result of GetMfi. The fill series are NaN except where the MFI lies
        /// beyond a threshold, where they hold the lower and upper bounds of the band between the
        /// line and the MFI.
        /// </summary>
        public static Dictionary<string, List<double>> CalculateMoneyFlowIndex(
           IEnumerable<SkenderQuote> quotes,
           int lookbackPeriods,
           int resistanceLevel = 80,
           int supportLevel = 20,
           int midlineLevel = 50)
        {
            try
            {
                var mfiResults = MySkender.Indicator.GetMfi(quotes, lookbackPeriods);
                // Bars without an MFI value (null) become 0. With a positive supportLevel they
                // count as below support and receive support fill.
                var mfiValues = mfiResults.Select(r => r.Mfi ?? 0).ToList();

                // Empty input returns a dictionary with no keys, whereas the level methods return
                // their keys with empty lists.
                if (mfiValues == null || mfiValues.Count == 0)
                    return new Dictionary<string, List<double>>();

                int count = mfiValues.Count;
                var resistanceList = Enumerable.Repeat((double)resistanceLevel, count).ToList();
                var supportList = Enumerable.Repeat((double)supportLevel, count).ToList();
                var midlineList = Enumerable.Repeat((double)midlineLevel, count).ToList();

                var fillLowerResistance = Enumerable.Repeat(double.NaN, count).ToList();
                var fillUpperResistance = Enumerable.Repeat(double.NaN, count).ToList();
                var fillLowerSupport = Enumerable.Repeat(double.NaN, count).ToList();
                var fillUpperSupport = Enumerable.Repeat(double.NaN, count).ToList();

                // In the first pass, above resistance the fill spans resistance to MFI, and below
                // support it spans MFI to support.
                for (int i = 0; i < count; i++)
                {
                    var mfiValue = mfiValues[i];
                    if (mfiValue > resistanceLevel)
                    {
                        fillLowerResistance[i] = resistanceLevel;
                        fillUpperResistance[i] = mfiValue;
                    }
                    if (mfiValue < supportLevel)
                    {
                        fillLowerSupport[i] = mfiValue;
                        fillUpperSupport[i] = supportLevel;
                    }
                }

                // The second pass anchors each shaded run on its threshold line with zero-height
                // points, overwriting first-pass entries. With resistance 80 and MFI values 75,
                // 85, 78, the lower/upper pairs become 80/80, 80/85, 80/80.
                for (int i = 1; i < count; i++)
                {
                    var currentMfi = mfiValues[i];
                    var prevMfi = mfiValues[i - 1];

                    // On a cross upward, the bar before the cross gets the anchor.
                    if (prevMfi <= resistanceLevel && currentMfi > resistanceLevel)
                    {
                        fillLowerResistance[i - 1] = resistanceLevel;
                        fillUpperResistance[i - 1] = resistanceLevel;
                    }
                    // On a cross downward, the first bar back at or below the line gets the
                    // anchor.
                    if (prevMfi > resistanceLevel && currentMfi <= resistanceLevel)
                    {
                        fillLowerResistance[i] = resistanceLevel;
                        fillUpperResistance[i] = resistanceLevel;
                    }

                    // Same anchoring for support: on a cross below it, the bar before the cross
                    // gets the anchor.
                    if (prevMfi >= supportLevel && currentMfi < supportLevel)
                    {
                        fillLowerSupport[i - 1] = supportLevel;
                        fillUpperSupport[i - 1] = supportLevel;
                    }
                    // On a return to or above support, the first bar back gets the anchor.
                    if (prevMfi < supportLevel && currentMfi >= supportLevel)
                    {
                        fillLowerSupport[i] = supportLevel;
                        fillUpperSupport[i] = supportLevel;
                    }
                }

                var mfiData = new Dictionary<string, List<double>>
                {
                    { "MFI", mfiValues },
                    { "Resistance", resistanceList },
                    { "Support", supportList },
                    { "Midline", midlineList },
                    { "MFI_FillAboveLower", fillLowerResistance },
                    { "MFI_FillAboveUpper", fillUpperResistance },
                    { "MFI_SupportFillLower", fillLowerSupport },
                    { "MFI_SupportFillUpper", fillUpperSupport }
                };

                return mfiData;
            }
            catch (Exception)
            {
                // Any exception, including one raised by GetMfi, yields an empty dictionary
                // instead of propagating.
                return new Dictionary<string, List<double>>();
            }
        }
    }
}
