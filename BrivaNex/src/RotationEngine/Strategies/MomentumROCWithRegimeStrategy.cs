using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.RotationEngine.Interfaces;

namespace BrivaNex.RotationEngine.Strategies
{
    /// <summary>
    /// Momentum (ROC) strategy with market regime filter.
    /// Only allows new allocations if the regime index's ZeroLag value is above its value lookback periods ago.
    /// </summary>
    public class MomentumROCWithRegimeStrategy : MomentumROCStrategy
    {
        private readonly string _regimeIndex;
        private bool _zeroLagCalculated;
        /// <summary>
        /// The regime check is skipped, and trading allowed, when the index has fewer than 50 bars.
        /// </summary>
        private readonly int _zeroLagPeriod = 50; // Default ZeroLag EMA period
        /// <summary>
        /// Built once per instance from the first index series seen. A later call with different
        /// price data reuses the old values.
        /// </summary>
        private Dictionary<DateTime, double> _regimeZeroLagValues = new();

        public MomentumROCWithRegimeStrategy(string regimeIndex)
        {
            _regimeIndex = regimeIndex;
        }

        public override List<(string Symbol, double Ranking)> RankSymbols(
            Dictionary<string, List<PriceData>> prices,
            DateTime date,
            List<string> symbols,
            int lookback)
        {
            // Check if regime allows trading
            if (!IsRegimePositive(prices, date, lookback))
            {
                // An empty ranking blocks new allocations while the regime is down.
                return new List<(string, double)>();
            }
            
            // If regime is positive, return normal momentum ranking
            return base.RankSymbols(prices, date, symbols, lookback);
        }

        private bool IsRegimePositive(Dictionary<string, List<PriceData>> prices, DateTime date, int lookback)
        {
            // If regime index is None or "None", always return true
            if (string.IsNullOrEmpty(_regimeIndex) || _regimeIndex == "None")
                return true;

            // Get regime index prices
            if (!prices.ContainsKey(_regimeIndex))
            {
                // If regime index not found, default to allowing trading
                return true;
            }

            var indexPrices = prices[_regimeIndex];
            
            // Calculate ZeroLag for the entire index series first (only once)
            if (!_zeroLagCalculated)
            {
                CalculateZeroLagForEntireSeries(indexPrices);
                _zeroLagCalculated = true;
            }

            // Find the exact date in the ZeroLag series (handle date mismatches)
            double currentZeroLag;
            if (!_regimeZeroLagValues.ContainsKey(date))
            {
                // Date mismatch - use the most recent available date
                var availableDates = _regimeZeroLagValues.Keys.Where(d => d <= date).OrderByDescending(d => d);
                
                var nearestDate = availableDates.FirstOrDefault();
                // When the first ZeroLag value falls after this date, trading is allowed rather
                // than blocked.
                if (nearestDate == default)
                    return true; // No valid date found, default to positive
                
                date = nearestDate;
            }

            currentZeroLag = _regimeZeroLagValues[date];
            
            // Get ZeroLag value N periods ago (using the same lookback as momentum)
            var pastDates = _regimeZeroLagValues.Keys
                .Where(d => d <= date)
                .OrderByDescending(d => d)
                .ToList();
            
            if (pastDates.Count < lookback + 1)
                return true; // Not enough historical data
            
            // Takes the value from lookback available index dates back, not calendar days. For
            // example, with lookback 20 it compares against the 21st most recent date.
            var pastDate = pastDates[lookback];
            var pastZeroLag = _regimeZeroLagValues[pastDate];
            
            // Check if current ZeroLag > past ZeroLag (uptrend)
            return currentZeroLag > pastZeroLag;
        }

        /// <summary>
        /// Calculate ZeroLag EMA for the entire index series (once per strategy execution)
        /// </summary>
        private void CalculateZeroLagForEntireSeries(List<PriceData> indexPrices)
        {
            if (indexPrices == null || indexPrices.Count < _zeroLagPeriod)
                return;

            // Sort by date to ensure chronological order
            var sortedPrices = indexPrices.OrderBy(p => p.Date).ToList();
            
            // Calculate ZeroLag EMA using the entire series
            var zeroLagValues = ComputeZeroLag(sortedPrices, _zeroLagPeriod);
            
            // Store all ZeroLag values by date
            _regimeZeroLagValues.Clear();
            for (int i = 0; i < sortedPrices.Count && i < zeroLagValues.Count; i++)
            {
                if (zeroLagValues[i].HasValue)
                {
                    _regimeZeroLagValues[sortedPrices[i].Date] = zeroLagValues[i].Value;
                }
            }
        }

        // ZeroLag calculation smoothed with cosine weights
        private List<double?> ComputeZeroLag(List<PriceData> data, int len)
        {
            int n = data.Count;
            // Entries stay null until there are enough bars. The first non-null value appears at
            // index 2*len-1, e.g. 99 for len 50.
            var result = new List<double?>(new double?[n]);

            double[] lsmaWeights = new double[len];
            double sumWeights = 0;
            for (int i = 0; i < len; i++)
            {
                int k = i + 1;
                // The weights 1 − cos(2πk/(len+1)) rise to a peak mid-window and fall again,
                // giving a bell-shaped smoothing window.
                lsmaWeights[i] = 1 - Math.Cos(2 * Math.PI * k / (len + 1));
                sumWeights += lsmaWeights[i];
            }

            var closePrices = new Queue<double>();
            double sumClose = 0;
            var zlTemp = new double[n];
            Array.Fill(zlTemp, double.NaN);

            for (int i = 0; i < n; i++)
            {
                double close = data[i].Close;
                closePrices.Enqueue(close);
                sumClose += close;

                if (closePrices.Count > len)
                    sumClose -= closePrices.Dequeue();

                if (closePrices.Count == len)
                {
                    double smaTemp = sumClose / len;
                    // Needs len earlier bars before data[i-len] can be used, so zlTemp starts at
                    // index len.
                    if (i >= len && i >= 2)
                    {
                        double closeLag1 = data[i - 2].Close;
                        double closeLag2 = data[i - len].Close;
                        double zlVal = len * (1.5 * close - 0.5 * closeLag1 + (closeLag2 / len) - smaTemp);
                        zlTemp[i] = zlVal - smaTemp;
                    }
                }
            }

            for (int i = len - 1; i < n; i++)
            {
                double weightedSum = 0;
                bool valid = true;
                // Weight j is applied to the value j bars back, so the most recent value uses the
                // first weight.
                for (int j = 0; j < len; j++)
                {
                    int idx = i - j;
                    double v = zlTemp[idx];
                    if (double.IsNaN(v)) { valid = false; break; }
                    weightedSum += lsmaWeights[j] * v;
                }
                if (valid)
                    result[i] = weightedSum / sumWeights;
            }

            return result;
        }

        public override string GetName() => "Momentum (ROC) with Regime";
    }
}
