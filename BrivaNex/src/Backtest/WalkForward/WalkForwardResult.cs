/*
 * Holds the outcome of a walk-forward run and WPF value converters for showing it.
 * WalkForwardResults collects one WalkForwardPeriodResult per train/test window plus flat
 * TestTrade rows. Its totals and averages are recomputed from PeriodResults on every read. The
 * cumulative P/L lists are filled only by CalculateCumulativePL, so that call must follow any
 * change to PeriodResults. GetParameterStability compares each period's BestParameters to score
 * how often the chosen values change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;
using BrivaNex.Backtest.WFO;

namespace BrivaNex.Backtest.WalkForward
{
    /// <summary>
    /// Returns true only for a double, decimal or int above zero; any other type, including null,
    /// float or long, yields false rather than an error.
    /// </summary>
    public class GreaterThanZeroConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is double doubleValue)
                return doubleValue > 0;
            if (value is decimal decimalValue)
                return decimalValue > 0;
            if (value is int intValue)
                return intValue > 0;
            return false;
        }

        /// <summary>
        /// One-way converter: binding a value back from the target throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Mirror of GreaterThanZeroConverter, so zero, null or an unhandled type makes both converters
    /// return false.
    /// </summary>
    public class LessThanZeroConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is double doubleValue)
                return doubleValue < 0;
            if (value is decimal decimalValue)
                return decimalValue < 0;
            if (value is int intValue)
                return intValue < 0;
            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Only an exact Dictionary&lt;string, object&gt; is formatted; anything else, including null,
    /// becomes an empty string.
    /// </summary>
    public class DictionaryToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is Dictionary<string, object> dict)
            {
                // Pairs follow the dictionary's enumeration order as key=value joined by ", ",
                // e.g. keys Fast and Slow with 10 and 30 give "Fast=10, Slow=30"; an empty
                // dictionary gives an empty string.
                var items = dict.Select(kvp => $"{kvp.Key}={kvp.Value}");
                return string.Join(", ", items);
            }
            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class InheritedTradeInfo
    {
        public PositionState Position { get; set; }
        public DateTime InheritedDate { get; set; }
        public DateTime? ClosedDate { get; set; }
        public double PL { get; set; }
        /// <summary>
        /// Whole days from InheritedDate to ClosedDate, truncated by TimeSpan.Days, so 1 day 23
        /// hours counts as 1; a trade without ClosedDate reports 0.
        /// </summary>
        public int DurationDays => ClosedDate.HasValue ? (ClosedDate.Value - InheritedDate).Days : 0;
    }

    // Represents a single test trade for reporting
    public class TestTrade
    {
        public int PeriodIndex { get; set; }
        public DateTime PeriodStartDate { get; set; }
        public DateTime PeriodEndDate { get; set; }
        public string TradeType { get; set; }
        public DateTime TradeDate { get; set; }
        public double Price { get; set; }
        public double PL { get; set; } // Profit/Loss for this trade
        public string Notes { get; set; }
        public Dictionary<string, object> PeriodParameters { get; set; } = new Dictionary<string, object>();
        /// <summary>
        /// Same key=value format as DictionaryToStringConverter, rebuilt on each read, so it throws
        /// if PeriodParameters is set to null.
        /// </summary>
        public string ParametersString => string.Join(", ", PeriodParameters.Select(p => $"{p.Key}={p.Value}"));
    }

    public class WalkForwardPeriodResult
    {
        public int PeriodIndex { get; set; }
        public DateTime TrainStart { get; set; }
        public DateTime TrainEnd { get; set; }
        public DateTime TestStart { get; set; }
        public DateTime TestEnd { get; set; }

        public bool IsForwardLooking { get; set; } // Indicates this period has no test data yet

        public Dictionary<string, object> BestParameters { get; set; } = new Dictionary<string, object>();
        public double TrainScore { get; set; }
        public double TrainProfitLoss { get; set; }

        public double TestScore { get; set; }
        public double TestProfitLoss { get; set; }

        public double TrainInheritedPL { get; set; }
        public double TrainOptimizedPL { get; set; }

        public double TestInheritedPL { get; set; }
        public double TestOptimizedPL { get; set; }
        public int InheritedTradeDurationDays { get; set; }

        public InheritedTradeInfo TrainInheritedTrade { get; set; }
        public InheritedTradeInfo TestInheritedTrade { get; set; }

        public int TrainTradeCount { get; set; }
        public int TestTradeCount { get; set; }

        public string TrainPeriodString => $"{TrainStart:yyyy-MM-dd} to {TrainEnd:yyyy-MM-dd}";
        /// <summary>
        /// A forward-looking period shows the placeholder text whatever TestStart and TestEnd hold.
        /// </summary>
        public string TestPeriodString => IsForwardLooking
            ? "Forward-looking (awaiting data)"
            : $"{TestStart:yyyy-MM-dd} to {TestEnd:yyyy-MM-dd}";

        public List<ParameterSetResult> AllTrainResults { get; set; } = new List<ParameterSetResult>();
    }

    public class ParameterSetResult
    {
        public Dictionary<string, object> Parameters { get; set; } = new Dictionary<string, object>();
        public double Score { get; set; }
        public double ProfitLoss { get; set; }
        public int TradeCount { get; set; }
        public double InheritedPL { get; set; }
        public double OptimizedPL { get; set; }
        public PositionState FinalPositionState { get; set; }
    }

    public class WalkForwardResults
    {
        public string StrategyName { get; set; }
        public List<WalkForwardPeriodResult> PeriodResults { get; set; } = new List<WalkForwardPeriodResult>();

        public List<TestTrade> TestTrades { get; set; } = new List<TestTrade>();

        public DateTime AnalysisStartDate { get; set; }
        public DateTime AnalysisEndDate { get; set; }
        public int TrainMonths { get; set; }
        public int TestMonths { get; set; }
        public int TrainDays { get; set; }
        public int TestDays { get; set; }

        // P/L Charts Data
        public List<double> CumulativeTrainPL { get; private set; } = new List<double>();
        /// <summary>
        /// Private setters keep these list instances fixed; CalculateCumulativePL clears and
        /// refills them in place.
        /// </summary>
        public List<double> CumulativeTestPL { get; private set; } = new List<double>();

        // Summary Statistics
        public double TotalTrainProfitLoss => PeriodResults.Sum(r => r.TrainProfitLoss);
        /// <summary>
        /// Both totals sum over every period, forward-looking ones included, and are 0 for an empty
        /// list.
        /// </summary>
        public double TotalTestProfitLoss => PeriodResults.Sum(r => r.TestProfitLoss);
        /// <summary>
        /// Any() guards the averages because Enumerable.Average throws on an empty sequence.
        /// </summary>
        public double AverageTrainScore => PeriodResults.Any() ? PeriodResults.Average(r => r.TrainScore) : 0;
        public double AverageTestScore => PeriodResults.Any() ? PeriodResults.Average(r => r.TestScore) : 0;

        /// <summary>
        /// Builds running totals in PeriodIndex order rather than list order, so element i is the
        /// total through the i-th period by index; e.g. test P/L of 100, -30 and 50 gives 100, 70,
        /// 120.
        /// </summary>
        public void CalculateCumulativePL()
        {
            CumulativeTrainPL.Clear();
            CumulativeTestPL.Clear();

            double cumulativeTrain = 0;
            double cumulativeTest = 0;

            var sortedResults = PeriodResults.OrderBy(p => p.PeriodIndex).ToList();

            foreach (var result in sortedResults)
            {
                cumulativeTrain += result.TrainProfitLoss;
                cumulativeTest += result.TestProfitLoss;

                CumulativeTrainPL.Add(cumulativeTrain);
                CumulativeTestPL.Add(cumulativeTest);
            }
        }

        public Dictionary<string, ParameterStability> GetParameterStability()
        {
            var stability = new Dictionary<string, ParameterStability>();

            if (!PeriodResults.Any())
                return stability;

            // Parameter names come from the first period only; a later period lacking one of these
            // keys makes the indexer throw KeyNotFoundException, and extra keys in later periods
            // are ignored.
            var firstResult = PeriodResults.First();
            var paramNames = firstResult.BestParameters.Keys;

            foreach (var paramName in paramNames)
            {
                var values = PeriodResults.Select(r => r.BestParameters[paramName]).ToList();
                // Distinct and GroupBy compare the boxed values with Equals, so an int 10 and a
                // double 10 count as different values.
                var uniqueValues = values.Distinct().Count();
                // On a tie the value seen first wins, because GroupBy keeps first-appearance order
                // and OrderByDescending is stable.
                var mostCommonValue = values.GroupBy(v => v).OrderByDescending(g => g.Count()).First().Key;

                // StabilityScore is 1 minus (distinct values - 1) / periods: values 10, 10, 20, 10
                // give 1 - 1/4 = 0.75; one constant value gives 1, and n all-different values give
                // 1/n.
                stability[paramName] = new ParameterStability
                {
                    ParameterName = paramName,
                    UniqueValues = uniqueValues,
                    MostCommonValue = mostCommonValue,
                    StabilityScore = 1.0 - ((double)(uniqueValues - 1) / values.Count)
                };
            }

            return stability;
        }
    }

    public class ParameterStability
    {
        public string ParameterName { get; set; }
        public int UniqueValues { get; set; }
        public object MostCommonValue { get; set; }
        public double StabilityScore { get; set; }
    }
}
