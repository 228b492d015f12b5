using BrivaNex.RotationEngine.Interfaces;

namespace BrivaNex.RotationEngine.Strategies;

/// <summary>
/// RSI Oversold strategy that uses a regime index to filter trades
/// </summary>
public class RSIOversoldWithRegimeStrategy : RSIOversoldStrategy
{
    private readonly string _regimeIndex;
    private readonly int _zeroLagPeriod = 50;
    private Dictionary<DateTime, double> _regimeZeroLagValues = new();
    /// <summary>
    /// Set once on the first ranking call and never reset, so the regime series is computed from
    /// whichever index prices are passed first.
    /// </summary>
    private bool _zeroLagCalculated = false;
    
    public RSIOversoldWithRegimeStrategy(string regimeIndex)
    {
        _regimeIndex = regimeIndex;
    }
    
    public override List<(string Symbol, double Ranking)> RankSymbols(
        Dictionary<string, List<PriceData>> prices, 
        DateTime date, 
        List<string> symbols, 
        int lookback)
    {
        // Check regime filter
        if (!IsRegimePositive(prices, date, lookback))
        {
            // An empty list means no symbols are held on this date while the regime is falling or
            // flat.
            return new List<(string, double)>();
        }
        
        return base.RankSymbols(prices, date, symbols, lookback);
    }
    
    private bool IsRegimePositive(Dictionary<string, List<PriceData>> prices, DateTime date, int lookback)
    {
        // An empty index name or "None" disables the regime filter, so every date is tradable.
        if (string.IsNullOrEmpty(_regimeIndex) || _regimeIndex == "None")
        {
            return true;
        }
        
        // A regime index with no loaded prices also lets trading through rather than blocking it.
        if (!prices.ContainsKey(_regimeIndex))
        {
            return true;
        }
        
        var indexPrices = prices[_regimeIndex];
        
        // Calculate ZeroLag for entire series if not done yet
        if (!_zeroLagCalculated)
        {
            CalculateZeroLagForEntireSeries(indexPrices);
            _zeroLagCalculated = true;
        }
        
        // Find the ZeroLag value for the current date
        if (!_regimeZeroLagValues.ContainsKey(date))
        {
            // Try to find the nearest date BEFORE or ON the current date
            var nearestDate = _regimeZeroLagValues.Keys
                .Where(d => d <= date)
                .OrderByDescending(d => d)
                .FirstOrDefault();
                
            // FirstOrDefault returns DateTime.MinValue when no stored date is on or before the
            // current one, which means no value exists yet.
            if (nearestDate == default(DateTime))
            {
                // No data available at all, allow trading
                return true;
            }
            
            // Use the nearest available date
            date = nearestDate;
        }
        
        // Get current ZeroLag value
        var currentZeroLag = _regimeZeroLagValues[date];
        
        // Find the ZeroLag value lookback days ago
        var dates = _regimeZeroLagValues.Keys.Where(d => d <= date).OrderByDescending(d => d).ToList();
        // Index 0 is the current date, so comparing against the value lookback entries back needs
        // lookback + 1 dates; e.g. lookback 20 needs 21 entries.
        if (dates.Count < lookback + 1)
        {
            return true; // Not enough historical data
        }
        
        // Counts stored regime values back, not calendar days, so weekends and gaps are skipped.
        var lookbackDate = dates[lookback];
        var lookbackZeroLag = _regimeZeroLagValues[lookbackDate];
        
        // Check if current ZeroLag is higher than the lookback value
        return currentZeroLag > lookbackZeroLag;
    }
    
    private void CalculateZeroLagForEntireSeries(List<PriceData> indexPrices)
    {
        // Fewer than 50 bars leaves the dictionary empty, and every later check then falls through
        // to allowing trades.
        if (indexPrices == null || indexPrices.Count < _zeroLagPeriod)
            return;
            
        // Sort by date
        var sortedPrices = indexPrices.OrderBy(p => p.Date).ToList();
        
        // Calculate ZeroLag for the entire series
        var zeroLagValues = ComputeZeroLag(sortedPrices, _zeroLagPeriod);
        
        // Store in dictionary for quick lookup
        _regimeZeroLagValues.Clear(); // Clear any previous data
        
        for (int i = 0; i < sortedPrices.Count && i < zeroLagValues.Count; i++)
        {
            if (zeroLagValues[i].HasValue)
            {
                _regimeZeroLagValues[sortedPrices[i].Date] = zeroLagValues[i]!.Value;
            }
        }
    }
    
    private List<double?> ComputeZeroLag(List<PriceData> data, int len)
    {
        var n = data.Count;
        var result = new List<double?>(new double?[n]);
        
        // Calculate weights
        var weights = new double[len];
        double weightSum = 0;
        for (int i = 0; i < len; i++)
        {
            // Cosine-shaped weights rise from near zero to a peak in the middle of the window and
            // fall again; for len 50 the first weight is 1 - cos(2π/51).
            weights[i] = 1.0 - Math.Cos(2.0 * Math.PI * (i + 1) / (len + 1));
            weightSum += weights[i];
        }
        
        // First, calculate SMAs for all positions where we have enough data
        var slowSmaQueue = new Queue<double>();
        double slowSum = 0;
        
        // Store SMA values efficiently
        var smaValues = new double[n];
        Array.Fill(smaValues, double.NaN);
        
        // Calculate SMAs
        for (int i = 0; i < n; i++)
        {
            var slow = data[i].Close;
            
            // Update slow SMA
            slowSmaQueue.Enqueue(slow);
            slowSum += slow;
            // Keeps the running sum to exactly the last len closes so each SMA costs O(1).
            if (slowSmaQueue.Count > len)
                slowSum -= slowSmaQueue.Dequeue();
                
            if (slowSmaQueue.Count == len)
            {
                var slowSma = slowSum / len;
                
                // ZeroPhase calculation - need at least 2 previous prices and lenPrice
                if (i >= len && i >= 2)
                {
                    var prevPrice = data[i - 2].Close; // price[2]
                    var lenPrice = data[i - len].Close; // price[len]
                    
                    // Match PineScript formula exactly
                    var zp = len * (1.5 * slow - 0.5 * prevPrice + lenPrice / len - slowSma);
                    smaValues[i] = zp - slowSma;
                }
            }
        }
        
        // Apply weighted average - need to check all previous len values are valid
        for (int i = len - 1; i < n; i++)
        {
            double weightedSum = 0;
            bool allValid = true;
            
            for (int j = 0; j < len; j++)
            {
                // Any NaN in the window, from warm-up, leaves this position null.
                var value = smaValues[i - j];
                if (double.IsNaN(value))
                {
                    allValid = false;
                    break;
                }
                weightedSum += weights[j] * value;
            }
            
            if (allValid)
            {
                // Dividing by the weight total makes this a normalised weighted average; with len
                // 50 the first result appears at index 2 * 50 - 1 = 99.
                result[i] = weightedSum / weightSum;
            }
        }
        
        return result;
    }
    
    public override string GetName() => "RSI Oversold with Regime";
}
