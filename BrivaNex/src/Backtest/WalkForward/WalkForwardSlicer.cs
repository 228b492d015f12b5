/*
 * Cuts a price history into rolling train/test windows, either by calendar months or by counts of
 * distinct trading dates. Month slicing computes nominal boundaries with calendar arithmetic and
 * snaps each one to a date that has data through AdjustToNearestAvailable. Day-count slicing
 * instead indexes straight into the sorted array of distinct dates. Both step the window by the
 * test length, so train windows overlap when the train length is larger. The overloads taking
 * start and end dates only filter the data to that inclusive range before delegating.
 */
using BrivaNex.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivaNex.Backtest.WalkForward
{
    public static class WalkForwardSlicer
    {
        public static List<WalkForwardSlice> CreateMonthlySlices(
            List<MarketData> data,
            int trainMonthsPerSlice,
            int testMonthsPerSlice)
        {
            if (data == null || data.Count == 0)
                return new List<WalkForwardSlice>();

            var slices = new List<WalkForwardSlice>();
            // Sorting makes first and last the range bounds; times are dropped so all windows work
            // on calendar dates.
            var sortedData = data.OrderBy(d => d.DateTime).ToList();

            var firstDate = sortedData.First().DateTime.Date;
            var lastDate = sortedData.Last().DateTime.Date;

            var trainStart = AdjustToNearestAvailable(sortedData, firstDate, backward: false);
            if (trainStart == null)
                return slices;

            // The nominal end is one day before the same day N months later, so a 6-month train
            // window starting on the 1st ends on the last day of month 6; it is clamped to
            // lastDate and snapped back to a date with data, keeping the unsnapped value if none
            // is earlier.
            var trainEnd = trainStart.Value.AddMonths(trainMonthsPerSlice).AddDays(-1);
            trainEnd = AdjustToNearestAvailable(sortedData, trainEnd > lastDate ? lastDate : trainEnd, backward: true) ?? trainEnd;

            // Each start is stepped from this unsnapped anchor rather than from the snapped
            // trainStart, so weekend or holiday shifts do not accumulate across slices.
            var nextTrainStart = trainStart.Value;

            while (trainStart.HasValue && trainStart.Value < lastDate)
            {
                if (trainStart == null || trainEnd == DateTime.MinValue)
                    break;

                // The test starts on the first date with data after the train end; when none
                // exists the train window already reached the end of the data and slicing stops.
                DateTime? testStart = trainEnd.AddDays(1);
                testStart = AdjustToNearestAvailable(sortedData, testStart.Value, backward: false);
                if (testStart == null)
                    break;

                if (testStart.Value <= trainEnd)
                    throw new InvalidOperationException("Test period starts before the train period ends!");
                var testEnd = testStart.Value.AddMonths(testMonthsPerSlice).AddDays(-1);
                // The final test window is cut short at lastDate rather than dropped, so the last
                // slice may cover fewer than testMonthsPerSlice months.
                var adjustedTestEnd = AdjustToNearestAvailable(sortedData, testEnd > lastDate ? lastDate : testEnd, backward: true);
                if (adjustedTestEnd == null)
                    break;
                testEnd = adjustedTestEnd.Value;

                var slice = new WalkForwardSlice
                {
                    TrainStart = trainStart.Value,
                    TrainEnd = trainEnd,
                    TestStart = testStart.Value,
                    TestEnd = testEnd
                };

                slices.Add(slice);

                // With train 6 and test 1, successive train windows start one month apart and
                // overlap by five months.
                nextTrainStart = nextTrainStart.AddMonths(testMonthsPerSlice);
                trainStart = AdjustToNearestAvailable(sortedData, nextTrainStart, backward: false);

                if (trainStart == null || trainStart.Value > lastDate)
                    break;

                trainEnd = trainStart.Value.AddMonths(trainMonthsPerSlice).AddDays(-1);
                var adjustedTrainEnd = AdjustToNearestAvailable(sortedData, trainEnd > lastDate ? lastDate : trainEnd, backward: true);
                if (adjustedTrainEnd == null)
                    break;
                trainEnd = adjustedTrainEnd.Value;
            }

            return slices;
        }

        /// <summary>
        /// Returns the target's calendar date if any bar falls on it, else the nearest earlier
        /// (backward) or later date with data, or null when that side has none. Each call scans the
        /// whole list, so input order does not matter.
        /// </summary>
        public static DateTime? AdjustToNearestAvailable(List<MarketData> data, DateTime targetDate, bool backward = true)
        {
            if (data.Any(d => d.DateTime.Date == targetDate.Date))
                return targetDate.Date;

            if (backward)
            {
                var previousDate = data
                    .Where(d => d.DateTime.Date < targetDate.Date)
                    .Select(d => d.DateTime.Date)
                    .Distinct()
                    .OrderByDescending(d => d)
                    .FirstOrDefault();

                // FirstOrDefault yields default(DateTime) for an empty sequence, which serves here
                // as the not-found marker.
                return previousDate != default(DateTime) ? (DateTime?)previousDate : null;
            }
            else
            {
                var nextDate = data
                    .Where(d => d.DateTime.Date > targetDate.Date)
                    .Select(d => d.DateTime.Date)
                    .Distinct()
                    .OrderBy(d => d)
                    .FirstOrDefault();

                return nextDate != default(DateTime) ? (DateTime?)nextDate : null;
            }
        }

        public static List<WalkForwardSlice> CreateMonthlySlices(
            List<MarketData> fullData,
            DateTime startDate,
            DateTime endDate,
            int trainMonthsPerSlice,
            int testMonthsPerSlice)
        {
            // Both bounds compare calendar dates and are inclusive, so bars at any time on endDate
            // are kept.
            var filteredData = fullData
                .Where(d => d.DateTime.Date >= startDate.Date && d.DateTime.Date <= endDate.Date)
                .OrderBy(d => d.DateTime)
                .ToList();

            return CreateMonthlySlices(
                filteredData,
                trainMonthsPerSlice,
                testMonthsPerSlice);
        }

        // Day-count based slicing methods
        public static List<WalkForwardSlice> CreateDayCountSlices(
            List<MarketData> data,
            int trainDaysPerSlice,
            int testDaysPerSlice)
        {
            if (data == null || data.Count == 0)
                return new List<WalkForwardSlice>();

            var slices = new List<WalkForwardSlice>();
            // Windows count distinct dates with data, not calendar days, so a 20-day window spans
            // 20 trading dates whatever gaps lie between them.
            var uniqueDates = data.OrderBy(d => d.DateTime)
                                 .Select(d => d.DateTime.Date)
                                 .Distinct()
                                 .OrderBy(d => d)
                                 .ToArray();

            // At least one date beyond a full train window is required; with fewer, not even a
            // forward-looking slice is produced.
            if (uniqueDates.Length < trainDaysPerSlice + 1)
                return slices;

            int currentIndex = 0;

            // Example with 10 dates, train 4 and test 2: slices take train/test indexes 0-3/4-5,
            // 2-5/6-7 and 4-7/8-9; at index 6 the train window ends exactly on the last date, so
            // the loop breaks and a forward-looking slice is added below.
            while (currentIndex + trainDaysPerSlice <= uniqueDates.Length)
            {
                // Regular slice creation with both train and test periods
                var trainStart = uniqueDates[currentIndex];
                var trainEnd = uniqueDates[currentIndex + trainDaysPerSlice - 1];

                DateTime testStart, testEnd;

                if (currentIndex + trainDaysPerSlice + testDaysPerSlice <= uniqueDates.Length)
                {
                    // Full test period available
                    testStart = uniqueDates[currentIndex + trainDaysPerSlice];
                    testEnd = uniqueDates[currentIndex + trainDaysPerSlice + testDaysPerSlice - 1];
                }
                else
                {
                    // Test period would extend beyond available data
                    // Check if we have enough data for at least partial test period
                    if (currentIndex + trainDaysPerSlice < uniqueDates.Length)
                    {
                        testStart = uniqueDates[currentIndex + trainDaysPerSlice];
                        // With 11 dates, train 4 and test 2, the slice at index 6 tests only index
                        // 10, and the next pass fails the loop condition.
                        testEnd = uniqueDates[uniqueDates.Length - 1]; // Use all remaining data
                    }
                    else
                    {
                        // No data left for test period, break out to create forward-looking slice
                        break;
                    }
                }

                var slice = new WalkForwardSlice
                {
                    TrainStart = trainStart,
                    TrainEnd = trainEnd,
                    TestStart = testStart,
                    TestEnd = testEnd,
                    IsForwardLooking = false
                };

                slices.Add(slice);
                currentIndex += testDaysPerSlice; // Step by test size
            }

            // Check if we should create a final forward-looking slice
            if (slices.Count > 0)
            {
                var lastSlice = slices[slices.Count - 1];

                // Count how many days of data fall within the last test period
                int daysAfterLastTest = 0;
                for (int i = 0; i < uniqueDates.Length; i++)
                {
                    if (uniqueDates[i] >= lastSlice.TestStart && uniqueDates[i] <= lastSlice.TestEnd)
                    {
                        daysAfterLastTest++;
                    }
                }

                // Create forward-looking slice if:
                // 1. Last test period covered exactly the requested number of days
                // 2. It ends on the last available date and a new train period still fits
                bool lastTestWasComplete = daysAfterLastTest == testDaysPerSlice;
                bool isAtEndOfData = lastSlice.TestEnd == uniqueDates[uniqueDates.Length - 1];
                // This holds only after the break above, which happens when currentIndex +
                // trainDaysPerSlice equals the number of dates, so the forward slice trains on
                // exactly the last trainDaysPerSlice dates.
                bool hasEnoughDataForNewTrain = currentIndex + trainDaysPerSlice <= uniqueDates.Length;

                if (lastTestWasComplete && isAtEndOfData && hasEnoughDataForNewTrain)
                {
                    // Create final forward-looking slice
                    var trainStart = uniqueDates[currentIndex];
                    var trainEnd = uniqueDates[currentIndex + trainDaysPerSlice - 1];
                    // The forward test starts on the calendar day after the last date, which need
                    // not be a trading day; TestEnd equals TestStart as a placeholder.
                    var testStart = trainEnd.AddDays(1);
                    var testEnd = testStart; // Forward-looking: no test data available yet

                    var forwardSlice = new WalkForwardSlice
                    {
                        TrainStart = trainStart,
                        TrainEnd = trainEnd,
                        TestStart = testStart,
                        TestEnd = testEnd,
                        IsForwardLooking = true
                    };

                    slices.Add(forwardSlice);
                }
            }

            return slices;
        }

        public static List<WalkForwardSlice> CreateDayCountSlices(
            List<MarketData> fullData,
            DateTime startDate,
            DateTime endDate,
            int trainDaysPerSlice,
            int testDaysPerSlice)
        {
            var filteredData = fullData
                .Where(d => d.DateTime.Date >= startDate.Date && d.DateTime.Date <= endDate.Date)
                .OrderBy(d => d.DateTime)
                .ToList();

            return CreateDayCountSlices(
                filteredData,
                trainDaysPerSlice,
                testDaysPerSlice);
        }

        /// <summary>
        /// All four bounds are inclusive calendar dates; month slicing never sets IsForwardLooking,
        /// so it stays false there.
        /// </summary>
        public class WalkForwardSlice
        {
            public DateTime TrainStart { get; set; }
            public DateTime TrainEnd { get; set; }
            public DateTime TestStart { get; set; }
            public DateTime TestEnd { get; set; }
            public bool IsForwardLooking { get; set; } // Indicates no test data available yet
        }
    }
}
