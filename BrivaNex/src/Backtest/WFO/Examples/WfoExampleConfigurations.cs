using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivaNex.Backtest.WFO.Examples
{
    /// <summary>
    /// Example configurations demonstrating different anchor methods for various trading strategies.
    /// 
    /// These examples show how to configure WFO for:
    /// - Different trading styles (intraday, overnight, swing)
    /// - Different market conditions
    /// - Different strategy types
    /// - Performance monitoring and stability controls
    /// </summary>
    public static class WfoExampleConfigurations
    {
        /// <summary>
        /// RSI Strategy - Daily reoptimization for intraday trading
        /// Best for: Active day traders, high-frequency adaptation
        /// </summary>
        public static WfoConfiguration RSI_IntradayExample()
        {
            var config = WfoConfiguration.ForIntradayStrategy(inSampleBars: 100);
            
            // Intraday-specific settings
            config.EntryTime = TimeSpan.Parse("09:30");  // 9:30 AM entry
            // TimeSpan.Parse reads "hh:mm" as a time of day; a bare number such as "15" would
            // parse as 15 days.
            config.ExitTime = TimeSpan.Parse("15:00");   // 3:00 PM exit
            config.LastTradeTime = TimeSpan.Parse("14:00");  // Last trade before close
            config.EndTradeTime = TimeSpan.Parse("15:30");   // End by 3:30 PM
            
            // Strategy bias
            config.LongShortBias = 0;  // Balanced long/short
            
            // Enable stability controls
            config.EnableParameterThrottling = true;
            config.MaxParameterChange = 3;  // Allow step size 3 changes for RSI
            
            return config;
        }

        /// <summary>
        /// RSI Strategy - Weekly reoptimization for overnight trading
        /// Best for: Swing traders holding overnight positions
        /// </summary>
        public static WfoConfiguration RSI_OvernightExample()
        {
            var config = WfoConfiguration.ForOvernightStrategy(inSampleBars: 500);
            // Assigned after the factory call, so it overrides any anchor the factory chose.
            config.WeeklyAnchor = WeeklyAnchorDay.Monday;  // Optimize over weekend
            
            // Overnight-specific settings
            config.EntryTime = TimeSpan.Parse("15:45");  // Enter before close
            // Exit is earlier on the clock than entry, so this window runs across midnight.
            config.ExitTime = TimeSpan.Parse("09:45");   // Exit after gap fill period
            
            // Strategy bias - slight long bias for overnight uptrend
            config.LongShortBias = 1;  // Prefer long positions
            
            // Enable stability controls with smaller step size
            config.EnableParameterThrottling = true;
            config.MaxParameterChange = 2;  // Smaller changes for weekly reopt
            config.MinDaysBetweenReoptimization = 7;  // At least weekly
            
            return config;
        }

        /// <summary>
        /// MACD Strategy - Monthly reoptimization for swing trading
        /// Best for: Position traders, medium-term stability
        /// </summary>
        public static WfoConfiguration MACD_SwingExample()
        {
            var config = WfoConfiguration.ForSwingStrategy(inSampleBars: 1000);
            config.MonthlyAnchor = MonthlyAnchorDay.FirstTradingDay;  // Fresh parameters monthly
            
            // Swing trading settings
            config.EntryTime = TimeSpan.Parse("09:30");  // 9:30 AM entry
            config.ExitTime = TimeSpan.Parse("15:00");   // 3:00 PM exit
            
            // Neutral strategy bias
            config.LongShortBias = 0;  // Balanced long/short
            
            // Strong stability controls for swing trading
            config.EnableParameterThrottling = true;
            config.MaxParameterChange = 1;  // Conservative parameter changes
            config.MinDaysBetweenReoptimization = 20;  // At least monthly
            
            return config;
        }

        /// <summary>
        /// Universal Example - Custom bar-based intervals
        /// Best for: Experimental strategies, fine-tuning, research
        /// </summary>
        public static WfoConfiguration Universal_CustomExample()
        {
            // The object initializer runs after the constructor, so these values override any the
            // constructor set.
            return new WfoConfiguration(
                anchorType: WfoAnchorType.BarBased,
                inSample: 750,
                entryTime: "09:30",
                exitTime: "15:00"
            )
            {
                // Custom 10-bar reoptimization
                BarBasedInterval = 10,
                
                // Universal settings
                LongShortBias = 0,  // Neutral
                
                // Flexible stability controls
                EnableParameterThrottling = true,
                MaxParameterChange = 2,
                MinDaysBetweenReoptimization = 5,
                
                // No calendar alignment for precise control
                AlignToCalendarBoundaries = false
            };
        }

        /// <summary>
        /// Event-Driven Example - Custom dates for major events
        /// Best for: News-driven strategies, earnings plays, Fed announcements
        /// </summary>
        public static WfoConfiguration EventDriven_Example()
        {
            // The dates go in as one comma-separated string of yyyy-MM-dd values.
            var config = WfoConfiguration.ForCustomDates(
                "2024-01-31,2024-03-20,2024-05-01,2024-06-12,2024-07-31,2024-09-18,2024-11-07,2024-12-18",  // FOMC dates
                inSampleBars: 300
            );
            
            // Event trading settings
            config.EntryTime = TimeSpan.Parse("14:30");  // 2:30 PM entry
            config.ExitTime = TimeSpan.Parse("15:00");   // 3:00 PM exit
            
            // Neutral for event trading
            config.LongShortBias = 0;
            
            // No throttling for maximum event adaptation
            config.EnableParameterThrottling = false;
            // Consecutive listed dates are 41 to 50 calendar days apart, all above this 30-day
            // minimum.
            config.MinDaysBetweenReoptimization = 30;  // Monthly around FOMC
            
            return config;
        }

        /// <summary>
        /// Scalping Example - Frequent bar-based reoptimization
        /// Best for: Short-term scalping strategies
        /// </summary>
        public static WfoConfiguration Scalping_Example()
        {
            return new WfoConfiguration(
                anchorType: WfoAnchorType.BarBased,
                inSample: 50,
                entryTime: "09:30",
                exitTime: "16:00"
            )
            {
                // Reoptimize every 3 bars for scalping
                BarBasedInterval = 3,
                
                // Scalping-specific settings
                EntryTime = TimeSpan.Parse("09:30"),
                ExitTime = TimeSpan.Parse("16:00"),
                
                // Neutral for scalping
                LongShortBias = 0,
                
                // More flexible for frequent trading
                EnableParameterThrottling = true,
                MaxParameterChange = 5,
                MinDaysBetweenReoptimization = 1
            };
        }

        /// <summary>
        /// Demonstration of how to choose configuration based on strategy characteristics
        /// </summary>
        public static WfoConfiguration GetExampleByStrategyName(string strategyName)
        {
            // Cases are tested top to bottom, so the combined rsi-and-overnight case must stay
            // above the plain rsi case. A name such as "rsi scalp" matches the rsi case first.
            // Null becomes an empty string and falls to the default.
            return (strategyName?.ToLower() ?? "") switch
            {
                var name when name.Contains("rsi") && name.Contains("overnight") => RSI_OvernightExample(),
                var name when name.Contains("rsi") => RSI_IntradayExample(),
                var name when name.Contains("macd") => MACD_SwingExample(),
                var name when name.Contains("universal") => Universal_CustomExample(),
                var name when name.Contains("scalp") => Scalping_Example(),
                var name when name.Contains("event") || name.Contains("fomc") => EventDriven_Example(),
                _ => RSI_IntradayExample()  // Default fallback
            };
        }

        /// <summary>
        /// Get all available configuration examples for reference
        /// </summary>
        public static Dictionary<string, WfoConfiguration> GetAllExamples()
        {
            // Each call builds new instances. Index initializers overwrite on a repeated key
            // instead of throwing. RSI_Daily_Compare equals RSI_Intraday in content but is a
            // separate object.
            return new Dictionary<string, WfoConfiguration>
            {
                ["RSI_Intraday"] = RSI_IntradayExample(),
                ["RSI_Overnight"] = RSI_OvernightExample(),
                ["MACD_Swing"] = MACD_SwingExample(),
                ["Universal_Custom"] = Universal_CustomExample(),
                ["EventDriven"] = EventDriven_Example(),
                ["Scalping"] = Scalping_Example(),
                ["RSI_Daily_Compare"] = PerformanceComparison.RSI_Daily(),
                ["RSI_Weekly_Compare"] = PerformanceComparison.RSI_Weekly(),
                ["RSI_Monthly_Compare"] = PerformanceComparison.RSI_Monthly()
            };
        }

        /// <summary>
        /// Consistency example showing how same anchor produces same result
        /// </summary>
        public static void DemonstrateConsistency()
        {
            var config = RSI_OvernightExample();
            
            // Generate two different test periods
            var periodA = GenerateTestTradingDates(
                new DateTime(2024, 1, 1),   // Start
                new DateTime(2024, 6, 30)   // End
            );
            
            // Overlaps the first period from March through June.
            var periodB = GenerateTestTradingDates(
                new DateTime(2024, 3, 1),   // Start (overlapping period)
                new DateTime(2024, 12, 31)  // End
            );
            
            // Get anchor dates for both periods
            var anchorsA = WfoAnchorCalculator.GetReoptimizationDates(config, periodA, periodA.First(), periodA.Last());
            var anchorsB = WfoAnchorCalculator.GetReoptimizationDates(config, periodB, periodB.First(), periodB.Last());
            
            // Extract overlapping part
            var overlapA = anchorsA.Where(d => d >= new DateTime(2024, 3, 1) && d <= new DateTime(2024, 6, 30)).ToList();
            // Generated dates are at midnight, so the inclusive upper bound keeps the last day of
            // the window.
            var overlapB = anchorsB.Where(d => d >= new DateTime(2024, 3, 1) && d <= new DateTime(2024, 6, 30)).ToList();
            
            // SequenceEqual compares in order, so the same anchors in a different order would
            // report false. The result is only printed.
            Console.WriteLine($"Overlapping anchors are identical: {overlapA.SequenceEqual(overlapB)}");
        }

        /// <summary>
        /// Helper method for consistency demonstration
        /// </summary>
        private static List<DateTime> GenerateTestTradingDates(DateTime start, DateTime end)
        {
            var dates = new List<DateTime>();
            // Both ends are inclusive.
            for (var date = start; date <= end; date = date.AddDays(1))
            {
                // Only weekends and the two fixed-date holidays are skipped; no observed
                // substitute days are removed.
                if (date.DayOfWeek != DayOfWeek.Saturday && date.DayOfWeek != DayOfWeek.Sunday)
                {
                    // Exclude major holidays for consistent testing
                    if (!(date.Month == 12 && date.Day == 25) && // Christmas
                        !(date.Month == 1 && date.Day == 1))     // New Year
                    {
                        dates.Add(date);
                    }
                }
            }
            return dates;
        }
        
        /// <summary>
        /// Quick comparison configurations for performance testing
        /// </summary>
        public static class PerformanceComparison
        {
            /// <summary>
            /// RSI Daily for performance comparison
            /// </summary>
            public static WfoConfiguration RSI_Daily()
            {
                return RSI_IntradayExample();  // Same as intraday example
            }
            
            /// <summary>
            /// RSI Weekly for performance comparison  
            /// </summary>
            public static WfoConfiguration RSI_Weekly()
            {
                // Starts from the intraday configuration, so entry and exit times, bias and
                // throttling carry over; only anchor, window size and spacing change.
                var config = RSI_IntradayExample();
                config.AnchorType = WfoAnchorType.Weekly;
                config.WeeklyAnchor = WeeklyAnchorDay.Monday;
                config.InSampleBars = 500;  // Larger window for weekly
                config.MinDaysBetweenReoptimization = 7;
                return config;
            }
            
            /// <summary>
            /// RSI Monthly for performance comparison
            /// </summary>
            public static WfoConfiguration RSI_Monthly()
            {
                var config = RSI_IntradayExample();
                config.AnchorType = WfoAnchorType.Monthly;
                config.MonthlyAnchor = MonthlyAnchorDay.FirstTradingDay;
                config.InSampleBars = 1000;  // Largest window for monthly
                config.MinDaysBetweenReoptimization = 20;
                return config;
            }
        }
    }
}
