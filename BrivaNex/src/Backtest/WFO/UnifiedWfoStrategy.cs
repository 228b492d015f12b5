/*
 * Builds walk-forward strategies by pairing an indicator rule chosen from IndicatorType with a
 * configuration chosen from StrategyProfile, then wrapping both in UnifiedWfoStrategy. The other
 * public entry points all end in CreateStrategy. Auto-anchoring asks WfoConfiguration for an
 * anchor type, legacy names are matched by substring, and comparison sets build one strategy per
 * anchor type. Each profile builder sets the session times, direction bias, throttling limit and
 * re-optimization spacing.
 */
using System;
using System.Collections.Generic;
using BrivaNex.Models;

namespace BrivaNex.Backtest.WFO
{
    /// <summary>
    /// Factory for creating WFO strategies with different indicators and configurations
    /// This is now the primary way to create WFO strategies dynamically
    /// </summary>
    public static class UnifiedWfoStrategyFactory
    {
        /// <summary>
        /// Create a WFO strategy for any supported indicator
        /// </summary>
        public static GenericWfoStrategyBase CreateStrategy(
            IndicatorType indicatorType,
            WfoAnchorType anchorType = WfoAnchorType.Daily,
            StrategyProfile strategyProfile = StrategyProfile.Intraday,
            WfoConfiguration customConfig = null)
        {
            // The rule is resolved first, so an unsupported indicator throws before any
            // configuration is built.
            var rule = CreateIndicatorRule(indicatorType);
            // A custom configuration replaces the profile builder entirely, so anchorType and
            // strategyProfile then have no effect.
            var config = customConfig ?? CreateConfiguration(anchorType, strategyProfile);

            return new UnifiedWfoStrategy(rule, config);
        }

        /// <summary>
        /// Create automatically anchored strategy based on strategy characteristics
        /// </summary>
        public static GenericWfoStrategyBase CreateAutoAnchoredStrategy(
            IndicatorType indicatorType,
            StrategyProfile strategyProfile,
            TimeSpan? averageHoldingPeriod = null)
        {
            // The key combines the enum names with an underscore, as in RSI_Intraday; the holding
            // period is passed through unchanged.
            var recommendedAnchor = WfoConfiguration.GetRecommendedAnchorType(
                $"{indicatorType}_{strategyProfile}", averageHoldingPeriod);
                
            return CreateStrategy(indicatorType, recommendedAnchor, strategyProfile);
        }

        /// <summary>
        /// Create strategy equivalent to a legacy WFO strategy
        /// </summary>
        public static GenericWfoStrategyBase CreateFromLegacyName(string legacyStrategyName)
        {
            // Matching is by substring in a fixed order, so a name containing both "rsi" and
            // "macd" resolves to RSI. For example, "RSI_Overnight" gives the Overnight profile
            // with a Weekly anchor.
            string name = legacyStrategyName.ToLower();

            if (name.Contains("rsi"))
            {
                var profile = name.Contains("overnight") ? StrategyProfile.Overnight : StrategyProfile.Intraday;
                var anchor = name.Contains("overnight") ? WfoAnchorType.Weekly : WfoAnchorType.Daily;
                return CreateStrategy(IndicatorType.RSI, anchor, profile);
            }
            
            if (name.Contains("macd"))
            {
                // Any name containing "macd" gets the Weekly anchor and the Swing profile,
                // whatever else it contains.
                return CreateStrategy(IndicatorType.MACD, WfoAnchorType.Weekly, StrategyProfile.Swing);
            }
            
            if (name.Contains("cci"))
            {
                return CreateStrategy(IndicatorType.CCI, WfoAnchorType.Daily, StrategyProfile.Intraday);
            }

            if (name.Contains("cmo"))
            {
                return CreateStrategy(IndicatorType.CMO, WfoAnchorType.Daily, StrategyProfile.Intraday);
            }

            if (name.Contains("universal"))
            {
                // "universal" maps to a BarBased anchor with the Custom profile, whose
                // configuration sets BarBasedInterval 10.
                return CreateStrategy(IndicatorType.Universal, WfoAnchorType.BarBased, StrategyProfile.Custom);
            }

            // Default fallback
            return CreateStrategy(IndicatorType.RSI, WfoAnchorType.Daily, StrategyProfile.Intraday);
        }

        /// <summary>
        /// Create multiple strategy variations for comparison
        /// </summary>
        public static Dictionary<string, GenericWfoStrategyBase> CreateComparisonSet(
            IndicatorType indicatorType,
            StrategyProfile strategyProfile)
        {
            // Each entry is a separate instance with its own configuration, so the three
            // strategies share no optimization state.
            var strategies = new Dictionary<string, GenericWfoStrategyBase>();

            // Create strategies with different anchor types for comparison
            var anchorTypes = new[] { WfoAnchorType.Daily, WfoAnchorType.Weekly, WfoAnchorType.Monthly };

            foreach (var anchorType in anchorTypes)
            {
                var strategy = CreateStrategy(indicatorType, anchorType, strategyProfile);
                // Keys look like RSI_Intraday_Weekly, so one set never has duplicate keys.
                var key = $"{indicatorType}_{strategyProfile}_{anchorType}";
                strategies[key] = strategy;
            }

            return strategies;
        }

        #region Private Helper Methods

        private static IWfoIndicatorRule CreateIndicatorRule(IndicatorType indicatorType)
        {
            switch (indicatorType)
            {
                case IndicatorType.RSI:
                    return new Rules.RSISignalMethod();
                    
                case IndicatorType.MACD:
                    return new Rules.MACDIndicatorRule();
                    
                case IndicatorType.CCI:
                    return new Rules.CCISignalMethod();

                case IndicatorType.CMO:
                    return new Rules.CMOIndicatorRule();
                    
                case IndicatorType.Universal:
                    return new Rules.RSISignalMethod(); // Placeholder
                    
                case IndicatorType.ADX:
                    return new Rules.RSISignalMethod(); // Placeholder - ADX rule not implemented
                    
                case IndicatorType.ZeroLag:
                    return new Rules.RSISignalMethod(); // Placeholder - ZeroLag rule not implemented
                    
                // Any enum value not listed above throws, so adding an IndicatorType needs a case
                // here.
                default:
                    throw new ArgumentException($"Unsupported indicator type: {indicatorType}");
            }
        }

        /// <summary>
        /// The anchor type passes through unchanged, and only the profile picks the builder; an
        /// unlisted profile throws.
        /// </summary>
        private static WfoConfiguration CreateConfiguration(WfoAnchorType anchorType, StrategyProfile strategyProfile)
        {
            switch (strategyProfile)
            {
                case StrategyProfile.Intraday:
                    return CreateIntradayConfig(anchorType);
                    
                case StrategyProfile.Overnight:
                    return CreateOvernightConfig(anchorType);
                    
                case StrategyProfile.Swing:
                    return CreateSwingConfig(anchorType);
                    
                case StrategyProfile.Scalping:
                    return CreateScalpingConfig(anchorType);
                    
                case StrategyProfile.Custom:
                    return CreateCustomConfig(anchorType);
                    
                default:
                    throw new ArgumentException($"Unsupported strategy profile: {strategyProfile}");
            }
        }

        /// <summary>
        /// Entries stop from 14:00 and the anchor-bar cutoff is 15:30. Integer parameters may move
        /// by at most 3 between periods. Spacing is 1 day for a Daily anchor and 7 otherwise.
        /// </summary>
        private static WfoConfiguration CreateIntradayConfig(WfoAnchorType anchorType)
        {
            return new WfoConfiguration(anchorType, 100, "09:30", "15:00")
            {
                LastTradeTime = TimeSpan.Parse("14:00"),
                EndTradeTime = TimeSpan.Parse("15:30"),
                LongShortBias = 0, // Both directions
                EnableParameterThrottling = true,
                MaxParameterChange = 3,
                MinDaysBetweenReoptimization = anchorType == WfoAnchorType.Daily ? 1 : 7
            };
        }

        /// <summary>
        /// LongShortBias 1 makes EnterShort always false. LastTradeTime 15:50 is later than
        /// EndTradeTime 15:30, so entries are refused only from 15:50, while the trading window and
        /// the anchor-bar cutoff end at 15:30.
        /// </summary>
        private static WfoConfiguration CreateOvernightConfig(WfoAnchorType anchorType)
        {
            return new WfoConfiguration(anchorType, 500, "15:45", "09:45")
            {
                LastTradeTime = TimeSpan.Parse("15:50"),
                EndTradeTime = TimeSpan.Parse("15:30"),
                LongShortBias = 1, // Long only for overnight
                EnableParameterThrottling = true,
                MaxParameterChange = 2,
                MinDaysBetweenReoptimization = 7,
                WeeklyAnchor = WeeklyAnchorDay.Monday
            };
        }

        /// <summary>
        /// This is the tightest throttle: integer parameters move by at most 1 per period. Spacing
        /// is 20 days, with the first trading day of the month set as the monthly anchor.
        /// </summary>
        private static WfoConfiguration CreateSwingConfig(WfoAnchorType anchorType)
        {
            return new WfoConfiguration(anchorType, 1000, "09:30", "15:00")
            {
                LastTradeTime = TimeSpan.Parse("14:00"),
                EndTradeTime = TimeSpan.Parse("15:30"),
                LongShortBias = 0,
                EnableParameterThrottling = true,
                MaxParameterChange = 1,
                MinDaysBetweenReoptimization = 20,
                MonthlyAnchor = MonthlyAnchorDay.FirstTradingDay
            };
        }

        /// <summary>
        /// This is the loosest throttle at 5 per period. Entries stop from 15:30 and the session
        /// and anchor cutoff end at 16:00.
        /// </summary>
        private static WfoConfiguration CreateScalpingConfig(WfoAnchorType anchorType)
        {
            return new WfoConfiguration(anchorType, 50, "09:30", "16:00")
            {
                LastTradeTime = TimeSpan.Parse("15:30"),
                EndTradeTime = TimeSpan.Parse("16:00"),
                LongShortBias = 0,
                EnableParameterThrottling = true,
                MaxParameterChange = 5,
                MinDaysBetweenReoptimization = 1,
                BarBasedInterval = 3 // Re-optimize every 3 bars
            };
        }

        /// <summary>
        /// Integer changes are limited to 2, spacing is 5 days and the bar interval is 10, with the
        /// same session times as Intraday.
        /// </summary>
        private static WfoConfiguration CreateCustomConfig(WfoAnchorType anchorType)
        {
            return new WfoConfiguration(anchorType, 250, "09:30", "15:00")
            {
                LastTradeTime = TimeSpan.Parse("14:00"),
                EndTradeTime = TimeSpan.Parse("15:30"),
                LongShortBias = 0,
                EnableParameterThrottling = true,
                MaxParameterChange = 2,
                MinDaysBetweenReoptimization = 5,
                BarBasedInterval = 10 // Re-optimize every 10 bars
            };
        }

        #endregion
    }

    /// <summary>
    /// Default implementation of GenericWfoStrategyBase for dynamic strategy creation
    /// </summary>
    internal class UnifiedWfoStrategy : GenericWfoStrategyBase
    {
        /// <summary>
        /// Adds nothing to the base and exists so the abstract base can be instantiated; being
        /// internal, callers only ever see GenericWfoStrategyBase.
        /// </summary>
        public UnifiedWfoStrategy(IWfoIndicatorRule indicatorRule, WfoConfiguration config) 
            : base(indicatorRule, config)
        {
        }
    }
}
