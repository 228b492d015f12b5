using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Models;
using BrivaNex.Models.Filters;
using Skender.Stock.Indicators;

namespace BrivaNex.Contracts.Filters
{
    /// <summary>
    /// Evaluates the entry filters of a strategy (ADX, Hull MA, RSI) on every bar, giving the
    /// pass/fail arrays that StrategyBase checks before an entry.
    /// </summary>
    public class FilterEvaluator
    {
        /// <summary>Look-back of the ADX filter.</summary>
        private const int AdxPeriod = 14;
        /// <summary>Look-back of the Hull MA filter, the usual Hull MA period of the strategies.</summary>
        private const int HullPeriod = 20;
        /// <summary>Look-back of the RSI filter.</summary>
        private const int RsiPeriod = 14;

        /// <summary>
        /// A bar passes a direction when its enabled conditions combine to true under the set's
        /// Logic. A direction whose set is null or has nothing enabled passes every bar. A
        /// condition whose indicator is still warming up is not met.
        /// </summary>
        public FilterResults CalculateFilters(List<MarketData> data, StrategyFilters longFilters, StrategyFilters shortFilters)
        {
            var results = new FilterResults(data.Count);
            var quotes = data.ToQuote();
            var adx = quotes.GetAdx(AdxPeriod).Select(r => r.Adx).ToList();
            var hull = quotes.GetHma(HullPeriod).Select(r => r.Hma).ToList();
            var rsi = quotes.GetRsi(RsiPeriod).Select(r => r.Rsi).ToList();

            for (int i = 0; i < data.Count; i++)
            {
                results.SetLongResult(i, Passes(longFilters, data, i, adx, hull, rsi));
                results.SetShortResult(i, Passes(shortFilters, data, i, adx, hull, rsi));
            }
            return results;
        }

        private static bool Passes(StrategyFilters filters, List<MarketData> data, int i,
            List<double?> adx, List<double?> hull, List<double?> rsi)
        {
            if (filters == null || !filters.HasAnyEnabled())
                return true;

            var outcomes = new List<bool>();
            if (filters.ADXFilter.Enabled)
                outcomes.Add(Compare(filters.ADXFilter, adx, i, filters.ADXFilter.Value));
            if (filters.HullMAFilter.Enabled)
            {
                // Rising/Falling follow the Hull MA's own direction; the other operators compare
                // the bar's reference price with the Hull MA, and the condition's Value is not used.
                var hullFilter = filters.HullMAFilter;
                outcomes.Add(IsDirection(hullFilter.Operator)
                    ? Compare(hullFilter, hull, i, 0)
                    : hull[i].HasValue && Holds(hullFilter.Operator, Price(data[i], hullFilter.PriceReference), hull[i].Value));
            }
            if (filters.RSIFilter.Enabled)
                outcomes.Add(Compare(filters.RSIFilter, rsi, i, filters.RSIFilter.Value));

            return filters.Logic == FilterLogic.OR ? outcomes.Any(o => o) : outcomes.All(o => o);
        }

        /// <summary>Compares an indicator's value on bar i with the level, or with its previous value for Rising/Falling.</summary>
        private static bool Compare(FilterCondition condition, List<double?> series, int i, double level)
        {
            if (!series[i].HasValue)
                return false;
            if (IsDirection(condition.Operator))
            {
                if (i == 0 || !series[i - 1].HasValue)
                    return false;
                level = series[i - 1].Value;
            }
            return Holds(condition.Operator, series[i].Value, level);
        }

        private static bool IsDirection(ComparisonOperator op) =>
            op == ComparisonOperator.Rising || op == ComparisonOperator.Falling;

        private static double Price(MarketData bar, PriceType type) => type switch
        {
            PriceType.Open => bar.Open,
            PriceType.High => bar.High,
            PriceType.Low => bar.Low,
            _ => bar.Close
        };

        private static bool Holds(ComparisonOperator op, double value, double level) => op switch
        {
            ComparisonOperator.GreaterThan or ComparisonOperator.Rising => value > level,
            ComparisonOperator.GreaterOrEqual => value >= level,
            ComparisonOperator.LessThan or ComparisonOperator.Falling => value < level,
            ComparisonOperator.LessOrEqual => value <= level,
            ComparisonOperator.Equal => value == level,
            ComparisonOperator.NotEqual => value != level,
            _ => false
        };
    }
}
