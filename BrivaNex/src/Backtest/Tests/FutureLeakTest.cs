/*
 * Console check of look-ahead detection for StrategyBase strategies. RunTests builds 100 seeded
 * daily bars and runs a strategy that peeks at the next bar twice: once plainly and once wrapped
 * by WithValidation. It then backtests MACrossoverStrategy and MACrossoverStrategy_Safe on the
 * same data. The plain run prints the profit; the validated run prints whether violations were
 * recorded and how many there are beyond the first three.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Models;

namespace BrivaNex.Backtest.Tests
{
    /// <summary>
    /// Simple test to verify future leak detection works
    /// </summary>
    public class FutureLeakTest
    {
        public static void RunTests()
        {
            var testData = GenerateTestData();
            
            // Test 1: Strategy with future leak (should detect violations)
            Console.WriteLine("Test 1: Leaky Strategy (No Validation)");
            // Run first without the wrapper to show the profit made when next-bar prices are
            // visible.
            TestLeakyStrategy(testData, validate: false);
            
            Console.WriteLine("\nTest 2: Leaky Strategy (With Validation)");
            TestLeakyStrategy(testData, validate: true);
            
            // Test 3: Compare with clean MA Crossover
            CompareMACrossoverStrategies(testData);
        }
        
        private static void TestLeakyStrategy(List<MarketData> data, bool validate)
        {
            var leakyStrategy = new LeakyStrategy 
            { 
                Symbol = "TEST", 
                Quantity = 1 
            };
            
            if (validate)
            {
                // throwOnViolation: false lets the backtest finish and collect violations for
                // reporting afterwards, instead of stopping at the first one.
                var validated = leakyStrategy.WithValidation(throwOnViolation: false);
                var engine = new BacktestEngine(validated, data, false);
                engine.RunWithResult();
                
                Console.WriteLine($"Violations detected: {validated.HasViolations()}");
                if (validated.HasViolations())
                {
                    foreach (var v in validated.GetValidationViolations().Take(3))
                    {
                    }
                    // With 12 violations, for example, this prints "... and 9 more violations".
                    if (validated.GetValidationViolations().Count > 3)
                        Console.WriteLine($"  ... and {validated.GetValidationViolations().Count - 3} more violations");
                }
            }
            else
            {
                // The raw strategy goes straight to the engine, so none of its reads are checked.
                var engine = new BacktestEngine(leakyStrategy, data, false);
                var result = engine.RunWithResult();
                Console.WriteLine($"P/L: {result.TotalProfitInQuote:F2} (This is unrealistic due to future leak!)");
            }
        }
        
        /// <summary>
        /// Both strategies use periods 10 and 20 on identical data so their total profits can be
        /// compared directly.
        /// </summary>
        private static void CompareMACrossoverStrategies(List<MarketData> data)
        {
            // Test the original (cheating) version
            var cheatingStrategy = new MACrossoverStrategy(10, 20)
            {
                Symbol = "TEST",
                Quantity = 1
            };
            
            var engine1 = new BacktestEngine(cheatingStrategy, data, false);
            var result1 = engine1.RunWithResult();
            
            // Test the safe version
            var safeStrategy = new MACrossoverStrategy_Safe(10, 20)
            {
                Symbol = "TEST",
                Quantity = 1
            };
            
            var engine2 = new BacktestEngine(safeStrategy, data, false);
            var result2 = engine2.RunWithResult();
            
            var profitDiff = Math.Abs(result1.TotalProfitInQuote - result2.TotalProfitInQuote);
        }
        
        private static List<MarketData> GenerateTestData()
        {
            var data = new List<MarketData>();
            var basePrice = 100.0;
            // Uses the same seed as the other harness, so the 100 bars are reproducible.
            var random = new Random(42);
            
            for (int i = 0; i < 100; i++)
            {
                // Daily change is drawn from [-1, 1); High and Low sit 0.5 above and below Close,
                // and Open equals Low.
                var change = (random.NextDouble() - 0.5) * 2;
                basePrice += change;
                
                data.Add(new MarketData
                {
                    DateTime = DateTime.Today.AddDays(i),
                    Open = basePrice - 0.5,
                    High = basePrice + 0.5,
                    Low = basePrice - 0.5,
                    Close = basePrice,
                    Volume = 1000000
                });
            }
            
            return data;
        }
        
        /// <summary>
        /// A strategy that deliberately tries to look ahead - for testing validation
        /// </summary>
        private class LeakyStrategy : StrategyBase
        {
            /// <summary>
            /// Holds the full series passed to Initialize, which includes bars after the one being
            /// evaluated.
            /// </summary>
            private List<MarketData> _storedData;
            
            public override void Initialize(List<MarketData> fullData)
            {
                _storedData = fullData; // Storing reference to cheat
            }
            
            public override bool EnterLong(List<MarketData> history, MarketData currentBar)
            {
                // Deliberately trying to cheat by looking ahead
                var currentIndex = history.Count - 1;
                
                // Cheating: Enter if tomorrow's price is higher
                if (_storedData != null && currentIndex < _storedData.Count - 1)
                {
                    // history.Count - 1 is taken as the current bar's position in the full list,
                    // so with 5 bars of history this reads element 5, the next day; on the last
                    // bar the bound check fails and the method returns false.
                    var tomorrow = _storedData[currentIndex + 1]; // LOOKING INTO FUTURE!
                    return tomorrow.Close > currentBar.Close;
                }
                
                return false;
            }
            
            public override bool ExitLong(List<MarketData> history, MarketData currentBar, Trade openTrade)
            {
                var currentIndex = history.Count - 1;
                
                // Cheating: Exit if tomorrow's price is lower
                if (_storedData != null && currentIndex < _storedData.Count - 1)
                {
                    // Same next-bar read: exits when the next close is below the current one.
                    var tomorrow = _storedData[currentIndex + 1]; // LOOKING INTO FUTURE!
                    return tomorrow.Close < currentBar.Close;
                }
                
                return false;
            }
            
            public override bool EnterShort(List<MarketData> history, MarketData currentBar)
            {
                // Shorts are never entered, so only the long methods read ahead.
                return false;
            }

            public override bool ExitShort(List<MarketData> history, MarketData currentBar, Trade openTrade)
            {
                return false;
            }
        }
    }
}
