using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace BrivaNex.Backtest.WFO
{
    /// <summary>
    /// Run settings for one walk-forward pass: in-sample length, session times, direction bias,
    /// stop loss, throttling and re-optimization scheduling. The defaults re-optimize on every
    /// trading day.
    /// </summary>
    public class WfoConfiguration
    {
        public int InSampleBars { get; set; } = 100;
        public TimeSpan EntryTime { get; set; } = TimeSpan.Parse("09:30");
        public TimeSpan ExitTime { get; set; } = TimeSpan.Parse("15:00");
        public TimeSpan LastTradeTime { get; set; } = TimeSpan.Parse("14:00");
        public TimeSpan EndTradeTime { get; set; } = TimeSpan.Parse("15:30");

        public int LongShortBias { get; set; } = 0; // 0=both, 1=long only, -1=short only
        public bool EnableStopLoss { get; set; } = false;
        public double StopLossPercent { get; set; } = 0.0;
        public bool EnableDebugOutput { get; set; } = false;

        // Parameter throttling
        public bool EnableParameterThrottling { get; set; } = true;
        public int MaxParameterChange { get; set; } = 2; // Maximum index steps allowed

        // Anchoring configuration
        public WfoAnchorType AnchorType { get; set; } = WfoAnchorType.Daily;
        public WeeklyAnchorDay WeeklyAnchor { get; set; } = WeeklyAnchorDay.Monday;
        public MonthlyAnchorDay MonthlyAnchor { get; set; } = MonthlyAnchorDay.FirstTradingDay;
        public int BarBasedInterval { get; set; } = 1; // For bar-based anchoring
        public List<DateTime> CustomAnchorDates { get; set; } = new List<DateTime>(); // For custom date anchoring

        // Anchoring constraints
        public int MinDaysBetweenReoptimization { get; set; } = 1; // Minimum spacing between re-optimizations
        /// <summary>
        /// True groups by calendar week or month; false takes every 7th or 21st trading-date entry.
        /// Only weekly and monthly anchoring read it.
        /// </summary>
        public bool AlignToCalendarBoundaries { get; set; } = true; // Align to week/month boundaries vs. exact intervals
        
        /// <summary>
        /// Helper property to get/set custom anchor dates as a comma-separated string (for easier serialization/deserialization)
        /// </summary>
        public string CustomAnchorDateString
        {
            // The yyyy-MM-dd format drops any time of day, so a set-then-get round trip loses it.
            get { return string.Join(",", CustomAnchorDates.Select(d => d.ToString("yyyy-MM-dd"))); }
            set
            {
                // Clears the existing list in place rather than replacing it. Null or empty input
                // leaves it empty.
                CustomAnchorDates.Clear();
                if (!string.IsNullOrEmpty(value))
                {
                    var dateStrings = value.Split(',');
                    foreach (var dateStr in dateStrings)
                    {
                        // Unparseable entries are skipped without error, and TryParse follows the
                        // current culture.
                        if (DateTime.TryParse(dateStr.Trim(), out DateTime date))
                        {
                            CustomAnchorDates.Add(date);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Get recommended anchoring type based on strategy characteristics
        /// </summary>
        public static WfoAnchorType GetRecommendedAnchorType(string strategyType, TimeSpan? averageHoldingPeriod = null)
        {
            // Null becomes empty, which falls through to the holding period or the default.
            // Keywords are checked in order, so a name containing both "intraday" and "swing" maps
            // to Daily.
            strategyType = strategyType?.ToLower() ?? "";
            
            // High-frequency intraday strategies
            if (strategyType.Contains("intraday") || strategyType.Contains("scalp") || strategyType.Contains("daytrading"))
            {
                return WfoAnchorType.Daily;
            }
            
            // Medium-term strategies (overnight gaps)
            if (strategyType.Contains("overnight") || strategyType.Contains("gap"))
            {
                return WfoAnchorType.Weekly;
            }
            
            // Long-term or position strategies
            if (strategyType.Contains("swing") || strategyType.Contains("position"))
            {
                return WfoAnchorType.Monthly;
            }
            
            // Based on holding period hints
            if (averageHoldingPeriod.HasValue)
            {
                var hours = averageHoldingPeriod.Value.TotalHours;
                // Under 8 hours is Daily and under 168 hours (7 × 24) is Weekly, so a 12-hour hold
                // maps to Weekly.
                if (hours < 8) return WfoAnchorType.Daily;  // Less than 1 day
                if (hours < 168) return WfoAnchorType.Weekly;  // Less than 1 week  
                return WfoAnchorType.Monthly; // More than 1 week
            }
            
            // Default to daily for maximum responsiveness
            return WfoAnchorType.Daily;
        }

        /// <summary>
        /// Leaves every property at its initializer default.
        /// </summary>
        public WfoConfiguration()
        {
        }

        // Legacy constructor for backward compatibility
        public WfoConfiguration(int inSample, string entryTime, string exitTime,
                              string lastTradeTime = "14:00", string endTradeTime = "15:30",
                              int longShortBias = 0, double stopLossPercent = 0.0)
        {
            // TimeSpan.Parse throws FormatException on any malformed time string.
            InSampleBars = inSample;
            EntryTime = TimeSpan.Parse(entryTime);
            ExitTime = TimeSpan.Parse(exitTime);
            LastTradeTime = TimeSpan.Parse(lastTradeTime);
            EndTradeTime = TimeSpan.Parse(endTradeTime);
            LongShortBias = longShortBias;
            // Stop loss is switched on exactly when a positive percent is given.
            EnableStopLoss = stopLossPercent > 0;
            StopLossPercent = stopLossPercent;
        }

        /// <summary>
        /// Constructor with anchoring configuration
        /// </summary>
        public WfoConfiguration(WfoAnchorType anchorType, int inSample = 100, 
                              string entryTime = "09:30", string exitTime = "15:00")
        {
            // Last-trade and end-of-trading times are fixed here to the same values as the
            // property defaults.
            AnchorType = anchorType;
            InSampleBars = inSample;
            EntryTime = TimeSpan.Parse(entryTime);
            ExitTime = TimeSpan.Parse(exitTime);
            LastTradeTime = TimeSpan.Parse("14:00");
            EndTradeTime = TimeSpan.Parse("15:30");
        }
        
        /// <summary>
        /// Create configuration optimized for intraday strategies
        /// </summary>
        public static WfoConfiguration ForIntradayStrategy(int inSampleBars = 100)
        {
            return new WfoConfiguration(WfoAnchorType.Daily, inSampleBars)
            {
                MinDaysBetweenReoptimization = 1,
                AlignToCalendarBoundaries = true
            };
        }
        
        /// <summary>
        /// Create configuration optimized for overnight/gap strategies  
        /// </summary>
        public static WfoConfiguration ForOvernightStrategy(int inSampleBars = 500)
        {
            // Spacing counts calendar days. A Tuesday fallback after a Monday holiday is 6 days
            // from the next Monday, so that Monday is dropped.
            return new WfoConfiguration(WfoAnchorType.Weekly, inSampleBars)
            {
                WeeklyAnchor = WeeklyAnchorDay.Monday,
                MinDaysBetweenReoptimization = 7, // Minimum 1 week
                AlignToCalendarBoundaries = true
            };
        }
        
        /// <summary>
        /// Create configuration optimized for swing/position strategies
        /// </summary>
        public static WfoConfiguration ForSwingStrategy(int inSampleBars = 1000)
        {
            return new WfoConfiguration(WfoAnchorType.Monthly, inSampleBars)
            {
                MonthlyAnchor = MonthlyAnchorDay.FirstTradingDay,
                MinDaysBetweenReoptimization = 20, // Minimum 1 month
                AlignToCalendarBoundaries = true
            };
        }

        /// <summary>
        /// Create configuration with custom anchor dates
        /// </summary>
        public static WfoConfiguration ForCustomDates(string anchorDateString, 
                                                    int inSampleBars = 250)
        {
            // The initializer runs after the constructor, so the string is parsed into
            // CustomAnchorDates here and bad entries are dropped. Custom-date anchoring does not
            // read AlignToCalendarBoundaries.
            return new WfoConfiguration(WfoAnchorType.CustomDates, inSampleBars)
            {
                CustomAnchorDateString = anchorDateString,
                AlignToCalendarBoundaries = false // Use exact dates
            };
        }
    }
}
