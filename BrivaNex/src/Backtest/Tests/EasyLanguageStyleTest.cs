/*
 * Console harness for the time-aware strategy layer. RunTests builds one seeded list of 1000 bars
 * and feeds it, in order, to a backtest of the crossover strategy, a backtest of the RSI strategy,
 * a run of a strategy that reads a negative index, and a timing comparison. Each backtest wraps
 * its strategy in TimeAwareStrategyAdapter before handing it to BacktestEngine. Results go only to
 * the console; nothing is asserted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BrivaNex.Models;
using BrivaNex.Backtest.StrategyNew;

namespace BrivaNex.Backtest.Tests
{
    /// <summary>
    /// Test the EasyLanguage-style TimeAware strategy implementation
    /// </summary>
    public class EasyLanguageStyleTest
    {
        public static void RunTests()
        {
            // Generate test data
            var data = GenerateTestData(1000);
            
            // Test 1: EasyLanguage-style strategy
            TestEasyLanguageStrategy(data);
            
            // Test 2: Simple RSI strategy
            TestRSIStrategy(data);
            
            // Test 3: Verify future access prevention
            TestFutureAccessPrevention(data);
            
            // Test 4: Compare performance with old approach
            ComparePerformance(data);
        }
        
        private static void TestEasyLanguageStrategy(List<MarketData> data)
        {
            // Periods 10, 20 and 14 are the same as the constructor defaults.
            var strategy = new EasyLanguageStyleStrategy(10, 20, 14)
            {
                Symbol = "TEST",
                Quantity = 1
            };
            
            var wrapper = new TimeAwareStrategyAdapter(strategy);
            var engine = new BacktestEngine(wrapper, data, false);
            
            var stopwatch = Stopwatch.StartNew();
            var result = engine.RunWithResult();
            stopwatch.Stop();

            // Trades with no ProfitLoss count as not winning. Math.Max(1, count) prints 0.0%
            // instead of dividing by zero when there are no trades; 7 winners out of 20 trades
            // prints 35.0%.
            Console.WriteLine($"  Win Rate: {result.SpotTrades.Count(t => (t.ProfitLoss ?? 0) > 0) * 100.0 / Math.Max(1, result.SpotTrades.Count):F1}%");
            
            // Show some trades
            if (result.SpotTrades.Any())
            {
                foreach (var trade in result.SpotTrades.Take(3))
                {
                }
            }
        }
        
        private static void TestRSIStrategy(List<MarketData> data)
        {
            // Period 14 with levels 30 and 70, the same as the constructor defaults.
            var strategy = new SimpleRSIStrategy(14, 30, 70)
            {
                Symbol = "TEST",
                Quantity = 1
            };
            
            var wrapper = new TimeAwareStrategyAdapter(strategy);
            var engine = new BacktestEngine(wrapper, data, false);
            
            var stopwatch = Stopwatch.StartNew();
            var result = engine.RunWithResult();
            stopwatch.Stop();
        }
        
        private static void TestFutureAccessPrevention(List<MarketData> data)
        {
            // Create a strategy that TRIES to cheat by using negative indices
            var leakyStrategy = new LeakyTimeAwareStrategy
            {
                Symbol = "TEST",
                Quantity = 1
            };
            
            // Wrapped the same way as the real strategies, so the Close[-1] read happens inside a
            // normal backtest run.
            var wrapper = new TimeAwareStrategyAdapter(leakyStrategy);
            
            try
            {
                var engine = new BacktestEngine(wrapper, data, false);
                var result = engine.RunWithResult();
            }
            catch (ArgumentException ex) when (ex.Message.Contains("Cannot access future data"))
            {
                // Reached when the run fails with the expected future-data message, and only its
                // first line is printed; any other exception goes to the second handler and prints
                // nothing.
                Console.WriteLine($"    Error: {ex.Message.Split('\n')[0]}");
            }
            catch (Exception)
            {
            }
        }
        
        private static void ComparePerformance(List<MarketData> data)
        {
            // Test old approach (incremental calculation)
            var sw1 = Stopwatch.StartNew();
            // Five passes of the hand-written calculation are timed as the baseline.
            for (int run = 0; run < 5; run++)
            {
                // Simulate incremental calculation
                SimulateIncrementalCalculation(data);
            }
            sw1.Stop();
            
            // Test new approach (cached global indicators)
            var strategy = new EasyLanguageStyleStrategy(10, 20, 14)
            {
                Symbol = "TEST",
                Quantity = 1
            };
            var wrapper = new TimeAwareStrategyAdapter(strategy);
            
            var sw2 = Stopwatch.StartNew();
            // Each pass builds a new engine over the same data.
            for (int run = 0; run < 5; run++)
            {
                var engine = new BacktestEngine(wrapper, data, false);
                engine.RunWithResult();
            }
            sw2.Stop();
            
            Console.WriteLine($"  Incremental Approach: {sw1.ElapsedMilliseconds}ms (5 runs)");
            Console.WriteLine($"  Pre-calculation Approach: {sw2.ElapsedMilliseconds}ms (5 runs)");
            // Baseline time divided by backtest time; 600 ms against 150 ms prints 4.0x.
            Console.WriteLine($"  Performance Improvement: {(double)sw1.ElapsedMilliseconds / sw2.ElapsedMilliseconds:F1}x faster");
        }
        
        /// <summary>
        /// Recomputes a 10-bar mean and a 14-change RSI from scratch at every bar as a cost
        /// baseline; the results are not kept.
        /// </summary>
        private static void SimulateIncrementalCalculation(List<MarketData> data)
        {
            // Simulate what the old approach does - calculate everything for each step
            for (int i = 20; i < data.Count; i++)
            {
                // Calculate MAs
                double fastMA = 0;
                // Starting at bar 20 keeps i - j at 11 or more for the ten closes i-9 through i.
                for (int j = 0; j < 10; j++)
                    fastMA += data[i - j].Close;
                fastMA /= 10;
                
                // Calculate RSI (simplified)
                if (i > 30)
                {
                    double gains = 0, losses = 0;
                    // Sums the 14 close-to-close changes ending at bar i, with losses added as
                    // positive amounts; the i > 30 check keeps i - 14 inside the list.
                    for (int j = 1; j <= 14; j++)
                    {
                        var change = data[i - j + 1].Close - data[i - j].Close;
                        if (change > 0) gains += change;
                        else losses -= change;
                    }
                    if (losses > 0)
                    {
                        // With gains 6 and losses 3, RS is 2 and RSI = 100 - 100/3 ≈ 66.7; the
                        // losses > 0 check avoids dividing by zero on a window where every change
                        // is a rise.
                        var rsi = 100 - (100 / (1 + gains / losses));
                    }
                }
            }
        }
        
        private static List<MarketData> GenerateTestData(int count)
        {
            var data = new List<MarketData>();
            var basePrice = 100.0;
            // The fixed seed gives the same series on every run, so the strategies and the timings
            // see identical data.
            var random = new Random(42);
            
            for (int i = 0; i < count; i++)
            {
                // Create more realistic price movement with trends
                var trendComponent = Math.Sin(i * 0.02) * 5; // Larger range with slower oscillation
                var noiseComponent = (random.NextDouble() - 0.5) * 2; // Add more noise
                // The trend adds at most ±0.5 per bar, and the noise, drawn from [-1, 1), adds at
                // most ±0.5 more.
                var change = (trendComponent * 0.1) + noiseComponent * 0.5;
                
                basePrice += change;
                // High and Low sit 0 to 0.5 from Close. Open is offset by a quarter of the noise,
                // which is half the range, so it always lies between Low and High.
                var range = Math.Abs(noiseComponent) * 0.5; // Variable range
                
                // Bars are 15 minutes apart starting at midnight today, so 1000 bars span 250
                // hours.
                data.Add(new MarketData
                {
                    DateTime = DateTime.Today.AddMinutes(i * 15),
                    Open = basePrice - noiseComponent * 0.25,
                    High = basePrice + range,
                    Low = basePrice - range,
                    Close = basePrice,
                    Volume = 1000000 + (long)(random.NextDouble() * 500000)
                });
            }
            
            return data;
        }
        
        /// <summary>
        /// A leaky strategy that tries to cheat by accessing future data
        /// </summary>
        private class LeakyTimeAwareStrategy : TimeAwareStrategyBase
        {
            /// <summary>
            /// No series are built, because the only reads go to Data.Close directly.
            /// </summary>
            public override void Initialize(TimeAwareDataContext context)
            {
                // No indicators
            }
            
            public override bool EnterLong()
            {
                // Skips the read while CurrentBar is below 10.
                if (CurrentBar < 10) return false;
                
                // Deliberately try to access future data with negative index
                try
                {
                    // A negative index asks for a bar after the current one; the harness expects
                    // this read to throw an ArgumentException whose message says it cannot access
                    // future data.
                    var futurePrice = Data.Close[-1]; // This should throw
                    return futurePrice > Data.Close[0];
                }
                catch
                {
                    // Rethrown unchanged so the exception reaches TestFutureAccessPrevention with
                    // its original message.
                    throw; // Re-throw to show the error
                }
            }
            
            public override bool ExitLong(Trade openTrade)
            {
                return false;
            }
            
            public override bool EnterShort()
            {
                return false;
            }
            
            public override bool ExitShort(Trade openTrade)
            {
                return false;
            }
        }
    }
}
