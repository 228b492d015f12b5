using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivaNex.Backtest.WFO
{
    /// <summary>
    /// Handles re-optimization scheduling based on different time anchoring modes
    /// </summary>
    public static class WfoAnchorCalculator
    {
        /// <summary>
        /// Gets the re-optimization dates for the given trading dates based on config
        /// </summary>
        public static List<DateTime> GetReoptimizationDates(
            WfoConfiguration config,
            List<DateTime> tradingDates,
            DateTime dataStartDate,
            DateTime dataEndDate)
        {
            // Stays empty when AnchorType matches no case below, so an unrecognised type schedules
            // nothing.
            var reoptDates = new List<DateTime>();
            switch (config.AnchorType)
            {
                case WfoAnchorType.Daily:
                    reoptDates = GetDailyAnchors(tradingDates, config);
                    break;

                case WfoAnchorType.Weekly:
                    reoptDates = GetWeeklyAnchors(tradingDates, config);
                    break;

                case WfoAnchorType.Monthly:
                    reoptDates = GetMonthlyAnchors(tradingDates, config);
                    break;

                case WfoAnchorType.BarBased:
                    reoptDates = GetBarBasedAnchors(tradingDates, config);
                    break;

                case WfoAnchorType.CustomDates:
                    reoptDates = GetCustomDateAnchors(tradingDates, config);
                    break;
            }

            // Apply minimum spacing constraint
            reoptDates = ApplyMinimumSpacing(reoptDates, config.MinDaysBetweenReoptimization);

            // Never allow reoptimization on the first trading day
            // because we have no out-of-sample data to evaluate
            if (tradingDates.Count > 1)
            {
                // Assumes tradingDates is ascending, so index 1 is the second day. With one date
                // or none this filter is skipped, and a lone date can be kept.
                var firstValidDate = tradingDates[1]; // Second trading day (first one with possible out-of-sample data)
                reoptDates = reoptDates.Where(d => d >= firstValidDate).ToList();
            }

            // Daily, bar-based and custom lists keep input or config order, and
            // ApplyMinimumSpacing sorts only when it filters, so this sort is what makes the
            // output ascending.
            return reoptDates.OrderBy(d => d).ToList();
        }

        /// <summary>
        /// Daily anchoring: reoptimize every trading day
        /// </summary>
        private static List<DateTime> GetDailyAnchors(List<DateTime> tradingDates, WfoConfiguration config)
        {
            // Return ALL trading dates - every single day for maximum responsiveness
            return tradingDates.ToList();
        }

        /// <summary>
        /// Weekly anchoring: reoptimize once per week (Monday or Friday)
        /// </summary>
        private static List<DateTime> GetWeeklyAnchors(List<DateTime> tradingDates, WfoConfiguration config)
        {
            var anchors = new List<DateTime>();
            var targetDay = config.WeeklyAnchor;

            if (config.AlignToCalendarBoundaries)
            {
                // Group trading dates by calendar week
                var weeklyGroups = tradingDates.GroupBy(d => GetWeekKey(d));

                foreach (var group in weeklyGroups)
                {
                    // Find the target day of the week, or the nearest available trading day
                    DateTime? anchor = null;

                    if (targetDay == WeeklyAnchorDay.Monday)
                    {
                        // Rank 0 is Monday, so a week without a Monday falls back to Tuesday, then
                        // Wednesday and so on. Saturday and Sunday share rank 5 and win only in a
                        // weekend-only group. ThenBy keeps the earliest of equal ranks.
                        anchor = group.OrderBy(d => d.DayOfWeek == DayOfWeek.Monday ? 0 :
                                                   d.DayOfWeek == DayOfWeek.Tuesday ? 1 :
                                                   d.DayOfWeek == DayOfWeek.Wednesday ? 2 :
                                                   d.DayOfWeek == DayOfWeek.Thursday ? 3 :
                                                   d.DayOfWeek == DayOfWeek.Friday ? 4 : 5)
                                     .ThenBy(d => d)
                                     .FirstOrDefault();
                    }
                    else
                    {
                        // Mirror of the Monday case: Friday first, falling back to Thursday and
                        // earlier. ThenByDescending keeps the latest of equal ranks.
                        anchor = group.OrderBy(d => d.DayOfWeek == DayOfWeek.Friday ? 0 :
                                                   d.DayOfWeek == DayOfWeek.Thursday ? 1 :
                                                   d.DayOfWeek == DayOfWeek.Wednesday ? 2 :
                                                   d.DayOfWeek == DayOfWeek.Tuesday ? 3 :
                                                   d.DayOfWeek == DayOfWeek.Monday ? 4 : 5)
                                     .ThenByDescending(d => d)
                                     .FirstOrDefault();
                    }

                    // GroupBy never yields an empty group, so anchor always has a value here.
                    if (anchor.HasValue)
                    {
                        anchors.Add(anchor.Value);
                    }
                }
            }
            else
            {
                // Simple approach: every 7 trading days
                int step = 7; // Assume 7 days for weekly
                // Counts list entries, not calendar days: the anchors are entries 0, 7, 14 and so
                // on, whatever gaps lie between them.
                for (int i = 0; i < tradingDates.Count; i += step)
                {
                    if (i < tradingDates.Count)
                    {
                        anchors.Add(tradingDates[i]);
                    }
                }
            }

            return anchors;
        }

        /// <summary>
        /// Monthly anchoring: reoptimize once per month
        /// </summary>
        private static List<DateTime> GetMonthlyAnchors(List<DateTime> tradingDates, WfoConfiguration config)
        {
            var anchors = new List<DateTime>();

            if (config.AlignToCalendarBoundaries)
            {
                // Group by month and find first/last trading day
                var monthlyGroups = tradingDates.GroupBy(d => new { d.Year, d.Month });

                foreach (var group in monthlyGroups)
                {
                    DateTime? anchor = null;

                    if (config.MonthlyAnchor == MonthlyAnchorDay.FirstTradingDay)
                    {
                        anchor = group.OrderBy(d => d).FirstOrDefault();
                    }
                    else
                    {
                        anchor = group.OrderByDescending(d => d).FirstOrDefault();
                    }

                    if (anchor.HasValue)
                    {
                        anchors.Add(anchor.Value);
                    }
                }
            }
            else
            {
                // Simple approach: roughly every 21 trading days (1 month)
                int approxDaysPerMonth = 21;
                // Same entry counting as the weekly fallback: entries 0, 21, 42 and so on.
                for (int i = 0; i < tradingDates.Count; i += approxDaysPerMonth)
                {
                    if (i < tradingDates.Count)
                    {
                        anchors.Add(tradingDates[i]);
                    }
                }
            }

            return anchors;
        }

        /// <summary>
        /// Bar-based anchoring: reoptimize every N bars
        /// </summary>
        private static List<DateTime> GetBarBasedAnchors(List<DateTime> tradingDates, WfoConfiguration config)
        {
            var anchors = new List<DateTime>();
            // Clamped to 1 because a zero or negative interval would never advance the loop. With
            // interval 5 and 12 dates the anchors are entries 0, 5 and 10.
            var interval = Math.Max(1, config.BarBasedInterval);

            for (int i = 0; i < tradingDates.Count; i += interval)
            {
                if (i < tradingDates.Count)
                {
                    anchors.Add(tradingDates[i]);
                }
            }

            return anchors;
        }

        /// <summary>
        /// Custom dates anchoring: reoptimize on specific dates
        /// </summary>
        private static List<DateTime> GetCustomDateAnchors(List<DateTime> tradingDates, WfoConfiguration config)
        {
            var anchors = new List<DateTime>();

            // Each custom date snaps to the nearest trading date by absolute distance. On a tie
            // OrderBy is stable, so the date earlier in tradingDates wins.
            foreach (var customDate in config.CustomAnchorDates)
            {
                // Find the closest trading date to the custom date
                var closestDate = tradingDates
                    .OrderBy(td => Math.Abs((td - customDate).TotalDays))
                    .FirstOrDefault();

                // default(DateTime) here only comes from an empty tradingDates list.
                if (closestDate != default(DateTime))
                {
                    anchors.Add(closestDate);
                }
            }

            // Two custom dates that snap to the same trading date become one anchor.
            return anchors.Distinct().ToList();
        }

        /// <summary>
        /// Apply minimum spacing between reoptimization dates
        /// </summary>
        private static List<DateTime> ApplyMinimumSpacing(List<DateTime> dates, int minDays)
        {
            // A minDays of 0 or 1 returns the list as given, unsorted.
            if (minDays <= 1 || dates.Count <= 1)
            {
                return dates; // No spacing constraint or too few dates
            }

            var filteredDates = new List<DateTime>();
            DateTime? lastIncludedDate = null;

            foreach (var date in dates.OrderBy(d => d))
            {
                // Greedy: the gap is measured from the last kept date, not the last one seen.
                // TotalDays counts calendar days including time of day. With minDays 7, dates on
                // the 1st, 5th, 8th and 12th keep only the 1st and 8th.
                if (!lastIncludedDate.HasValue || (date - lastIncludedDate.Value).TotalDays >= minDays)
                {
                    filteredDates.Add(date);
                    lastIncludedDate = date;
                }
            }

            return filteredDates;
        }

        /// <summary>
        /// Create a key for grouping trading dates by week
        /// </summary>
        private static string GetWeekKey(DateTime date)
        {
            // Week numbering relative to the Monday-aligned start of the year
            var startOfYear = new DateTime(date.Year, 1, 1);
            // DayOfWeek numbers Sunday as 0. A year starting on Sunday therefore gets offset -1,
            // and its first week starts on Monday 2 January. 1 January is then -1 days away, which
            // integer division truncates to 0, week 1.
            var offset = (int)startOfYear.DayOfWeek - 1;
            var firstWeekStart = startOfYear.AddDays(-offset);
            // Example: if 1 January is a Wednesday, the first week starts on the preceding Monday,
            // 30 December. 1 January is week 1 and Monday 6 January is week 2.
            var weekOfYear = ((date - firstWeekStart).Days / 7) + 1;
            // The key carries the calendar year, so a week that spans 31 December and 1 January
            // falls into two groups.
            return $"{date.Year}-W{weekOfYear:D2}";
        }

        /// <summary>
        /// Determines if a specific date is a valid re-optimization point
        /// </summary>
        public static bool ShouldReoptimize(
            DateTime currentDate,
            DateTime? lastReoptDate,
            WfoConfiguration config,
            List<DateTime> tradingDates)
        {
            // Get all reoptimization dates
            var dataStartDate = tradingDates.FirstOrDefault();
            var dataEndDate = tradingDates.LastOrDefault();
            // The whole schedule is rebuilt on every call. Contains compares the full DateTime, so
            // currentDate must carry the same time of day as its entry in tradingDates.
            var reoptDates = GetReoptimizationDates(config, tradingDates, dataStartDate, dataEndDate);

            // Check if current date is scheduled for reoptimization
            bool isScheduled = reoptDates.Contains(currentDate);

            // If not scheduled, no need to reoptimize
            if (!isScheduled)
            {
                return false;
            }

            // Check minimum spacing if we have a previous reoptimization date
            if (lastReoptDate.HasValue)
            {
                var daysSinceLastReopt = (currentDate - lastReoptDate.Value).TotalDays;
                // Measured from the caller's actual last run rather than the schedule. Even with
                // the default of 1, a second call on the same date returns false.
                if (daysSinceLastReopt < config.MinDaysBetweenReoptimization)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Get a human-readable description of the anchoring configuration
        /// </summary>
        public static string GetAnchorDescription(WfoConfiguration config)
        {
            switch (config.AnchorType)
            {
                case WfoAnchorType.Daily:
                    return "Reoptimize every trading day";

                case WfoAnchorType.Weekly:
                    var weekDay = config.WeeklyAnchor == WeeklyAnchorDay.Monday ? "Monday" : "Friday";
                    return $"Reoptimize every {weekDay} (weekly)";

                case WfoAnchorType.Monthly:
                    var monthPosition = config.MonthlyAnchor == MonthlyAnchorDay.FirstTradingDay ? "first" : "last";
                    return $"Reoptimize on {monthPosition} trading day of each month";

                case WfoAnchorType.BarBased:
                    // Shows the configured value; scheduling itself uses at least 1.
                    return $"Reoptimize every {config.BarBasedInterval} trading days";

                case WfoAnchorType.CustomDates:
                    var dateCount = config.CustomAnchorDates.Count;
                    return $"Reoptimize on {dateCount} custom dates";

                default:
                    return "Unknown anchoring type";
            }
        }
    }
}
