/*
 * Trades mean reversion on daily bars under walk-forward optimization: buy when the close sits a
 * set percent below its simple moving average, short when it sits that far above, and hold for a
 * fixed number of bars. GetParameterRanges defines the search grid, and SimulateParameters scores
 * one grid point by summing per-unit point PnL over a window of bars. SimulateParameters reads SMA
 * series from _maCache, which PrecomputeIndicators fills from _data; a period missing from the
 * cache is computed on demand. GenerateEntrySignal and GenerateExitSignal apply a chosen parameter
 * set to live history, recomputing the SMA from that history.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Models;

namespace BrivaNex.Backtest
{
    /// <summary>
    /// Mean Reversion strategy for EOD/Overnight markets with Walk-Forward Optimization.
    /// Uses GetParameterRanges() to enable optimization over the MA period,
    /// distance from equilibrium (Deviation) and Holding Days.
    /// </summary>
    public class MeanReversion_OvernightWfoStrategy : EOD_OvernightWfoStrategy
    {
        /// <summary>
        /// The MA period bounds feed both the optimization grid and the precompute loop; the
        /// deviation bounds are percentages, not fractions.
        /// </summary>
        private readonly int _minMaPeriod;
        private readonly int _maxMaPeriod;
        private readonly double _minDeviationThreshold;
        private readonly double _maxDeviationThreshold;
        
        // Cache for MA arrays to avoid recalculating them during the grid search
        private readonly Dictionary<int, List<double>> _maCache = new Dictionary<int, List<double>>();

        /// <summary>
        /// Hold-day bounds, window sizes and stop loss go to the base; lsb is read in
        /// SimulateParameters, where -1 blocks longs, 1 blocks shorts and any other value allows
        /// both.
        /// </summary>
        public MeanReversion_OvernightWfoStrategy(
            int minMaPeriod = 10,
            int maxMaPeriod = 50,
            double minDeviationThreshold = 0.5,
            double maxDeviationThreshold = 3.0,
            int minHoldDays = 1,
            int maxHoldDays = 10,
            int inSample = 252,
            int lsb = 0,
            int optimizeEveryNBars = 1,
            double stopLossPercent = 0.0)
            : base(minHoldDays, maxHoldDays, inSample, lsb, optimizeEveryNBars, stopLossPercent)
        {
            _minMaPeriod = minMaPeriod;
            _maxMaPeriod = maxMaPeriod;
            _minDeviationThreshold = minDeviationThreshold;
            _maxDeviationThreshold = maxDeviationThreshold;
        }

        /// <summary>
        /// Fills every integer period from min to max, although the grid steps by 2, so odd periods
        /// are cached too. Each series lines up index for index with _data.
        /// </summary>
        protected override void PrecomputeIndicators()
        {
            // Pre-calculate every SMA in the range of the MA Period to avoid heavy recalculation
            // per parameter combination.
            for (int period = _minMaPeriod; period <= _maxMaPeriod; period++)
            {
                _maCache[period] = CalculateMovingAverage(_data, period);
            }
        }

        protected override Dictionary<string, (double start, double end, double step)> GetParameterRanges()
        {
            // Each tuple is (start, end, step), e.g. MA periods 10, 12, 14 and deviation 0.5,
            // 0.75, 1.0 with the defaults.
            return new Dictionary<string, (double, double, double)>
            {
                { "MA_Period", (_minMaPeriod, _maxMaPeriod, 2.0) },
                { "Deviation_Threshold", (_minDeviationThreshold, _maxDeviationThreshold, 0.25) },
                { "Hold_Days", (_minHoldDays, _maxHoldDays, 1.0) }
            };
        }

        protected override double SimulateParameters(List<MarketData> bars, OptimizedParams parameters)
        {
            // Grid values come through as doubles and are truncated to int, so 12.0 becomes period
            // 12.
            int maPeriod = (int)Convert.ToDouble(parameters.Parameters["MA_Period"]);
            double threshold = Convert.ToDouble(parameters.Parameters["Deviation_Threshold"]);
            int holdDays = (int)Convert.ToDouble(parameters.Parameters["Hold_Days"]);

            // Get cached MA
            if (!_maCache.TryGetValue(maPeriod, out var maArray))
            {
                // On a cache miss the series is built from the full _data and stored, so later
                // combinations with the same period reuse it.
                maArray = CalculateMovingAverage(_data, maPeriod);
                _maCache[maPeriod] = maArray;
            }

            var simulationStartTime = bars[0].DateTime;
            // Locates the window's first bar in the full series by timestamp so the cached SMA can
            // be sliced to match; if no bar matches, the window is treated as starting at the
            // first element of _data.
            int startIndex = _data.FindIndex(d => d.DateTime == simulationStartTime);
            if (startIndex == -1) startIndex = 0;
            
            var currentMaArray = maArray.Skip(startIndex).Take(bars.Count).ToList();

            double totalPnl = 0;
            
            // Simulation state
            var openTrades = new List<(int entryIndex, bool isLong, double entryPrice)>();

            // Bars whose SMA is still NaN (warm-up) are skipped entirely, so no trades open there.
            for (int i = 0; i < bars.Count; i++)
            {
                var bar = bars[i];
                double ma = currentMaArray[i];
                
                if (double.IsNaN(ma)) continue;

                // Check Exits
                for (int j = openTrades.Count - 1; j >= 0; j--)
                {
                    var trade = openTrades[j];
                    // A trade exits once it has aged holdDays bars, filled at the next bar's open:
                    // entered at i=3 with holdDays 2, it exits at i=5 at bars[6].Open. On the last
                    // bar there is no next open, so the trade is dropped with no PnL. The loop
                    // runs backward so RemoveAt does not skip entries.
                    if (i - trade.entryIndex >= holdDays)
                    {
                        // Exit at next OPEN 
                        if (i + 1 < bars.Count)
                        {
                            double exitPrice = bars[i + 1].Open;
                            
                            if (trade.isLong)
                                totalPnl += (exitPrice - trade.entryPrice);
                            else
                                totalPnl += (trade.entryPrice - exitPrice);
                        }
                        
                        openTrades.RemoveAt(j);
                    }
                }

                // Check Entries based on today's close vs MA deviation
                double deviationPercent = ((bar.Close - ma) / ma) * 100.0;

                // A new trade opens on every qualifying bar, so positions can overlap and stack;
                // the long test runs first, so it wins if both conditions hold.
                if (_lsb != -1 && deviationPercent <= -threshold)
                {
                    // Enter Long at Today's Close
                    openTrades.Add((i, true, bar.Close));
                }
                else if (_lsb != 1 && deviationPercent >= threshold)
                {
                    // Enter Short at Today's Close
                    openTrades.Add((i, false, bar.Close));
                }
            }

            // Close any remaining trades at the end of the window
            foreach (var trade in openTrades)
            {
                // Trades still open are marked at the window's last close. PnL is in price points
                // for one unit with no costs.
                double lastPrice = bars[bars.Count - 1].Close;
                if (trade.isLong)
                    totalPnl += (lastPrice - trade.entryPrice);
                else
                    totalPnl += (trade.entryPrice - lastPrice);
            }

            return totalPnl;
        }

        /// <summary>
        /// Rebuilds the SMA over the whole history on each call and uses its last value. A history
        /// shorter than the period gives NaN and no entry. The direction comes from isLong, and
        /// _lsb is not checked here.
        /// </summary>
        protected override bool GenerateEntrySignal(List<MarketData> history, MarketData currentBar, OptimizedParams parameters, bool isLong)
        {
            int maPeriod = (int)Convert.ToDouble(parameters.Parameters["MA_Period"]);
            double threshold = Convert.ToDouble(parameters.Parameters["Deviation_Threshold"]);

            var maArray = CalculateMovingAverage(history, maPeriod);
            double currentMa = maArray.LastOrDefault();
            
            if (double.IsNaN(currentMa)) return false;

            double deviationPercent = ((currentBar.Close - currentMa) / currentMa) * 100.0;

            if (isLong) return deviationPercent <= -threshold;
            return deviationPercent >= threshold;
        }

        protected override bool GenerateExitSignal(List<MarketData> history, MarketData currentBar, Trade openTrade, OptimizedParams parameters)
        {
            // Counts bars in history strictly after EntryTime, walking back from the newest. An
            // entry on day 1 with history through day 4 gives 3 bars held, which exits when
            // holdDays is 3 or less.
            int holdDays = (int)Convert.ToDouble(parameters.Parameters["Hold_Days"]);
            
            // Count how many bars have passed since entry
            int barsHeld = 0;
            for (int i = history.Count - 1; i >= 0; i--)
            {
                if (history[i].DateTime <= openTrade.EntryTime) break;
                barsHeld++;
            }
            
            return barsHeld >= holdDays;
        }

        /// <summary>
        /// Calculates Simple Moving Average array
        /// </summary>
        private List<double> CalculateMovingAverage(List<MarketData> data, int period)
        {
            // Simple moving average of closes, recomputed in full at each index. The first
            // period-1 slots are NaN: period 3 on closes 1, 2, 3, 4 gives NaN, NaN, 2, 3.
            var result = new List<double>(data.Count);
            for (int i = 0; i < data.Count; i++)
            {
                if (i < period - 1)
                {
                    result.Add(double.NaN);
                }
                else
                {
                    double sum = 0;
                    for (int j = i - period + 1; j <= i; j++)
                    {
                        sum += data[j].Close;
                    }
                    result.Add(sum / period);
                }
            }
            return result;
        }
    }
}
