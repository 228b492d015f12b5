using BrivaNex.RotationEngine.Interfaces;
using BrivaNex.RotationEngine.Exceptions;

namespace BrivaNex.RotationEngine.Strategies.Base;

/// <summary>
/// Base class for rebalancing strategies providing common functionality
/// </summary>
public abstract class RebalancingStrategyBase : IRebalancingStrategy
{
    /// <summary>
    /// Ranks symbols based on the strategy's criteria
    /// </summary>
    public abstract List<(string Symbol, double Ranking)> RankSymbols(
        Dictionary<string, List<PriceData>> prices, 
        DateTime date, 
        List<string> symbols, 
        int lookback);
    
    /// <summary>
    /// Gets the unique name for this strategy
    /// </summary>
    public abstract string GetName();
    
    /// <summary>
    /// Validates strategy-specific parameters
    /// </summary>
    public virtual void ValidateParameters(int lookback, int symbolCount)
    {
        if (lookback <= 0)
            throw new InvalidConfigurationException("Lookback period must be greater than zero");
        
        if (symbolCount <= 0)
            throw new InvalidConfigurationException("Symbol count must be greater than zero");
    }
    
    /// <summary>
    /// Gets price data for a specific date, or the closest available date
    /// </summary>
    protected PriceData? GetPriceOnDate(List<PriceData> prices, DateTime targetDate)
    {
        // Compares calendar days only, so for intraday data this returns the first bar of that
        // day.
        var exactDate = prices.FirstOrDefault(p => p.Date.Date == targetDate.Date);
        if (exactDate != null) return exactDate;
        
        // Find closest date
        return prices.OrderBy(p => Math.Abs((p.Date.Date - targetDate.Date).TotalDays))
                    .FirstOrDefault();
    }
    
    /// <summary>
    /// Gets the price N days ago from the current date
    /// </summary>
    protected PriceData? GetPriceNDaysAgo(List<PriceData> prices, DateTime currentDate, int daysAgo)
    {
        var validPrices = prices
            .Where(p => p.Date.Date <= currentDate.Date)
            .OrderByDescending(p => p.Date)
            .ToList();
        
        // When history is shorter than daysAgo this falls back to the oldest bar instead of
        // returning null.
        if (validPrices.Count <= daysAgo)
            return validPrices.LastOrDefault();
        
        return validPrices.Skip(daysAgo).FirstOrDefault();
    }
    
    /// <summary>
    /// Checks if a symbol has sufficient data for the lookback period
    /// </summary>
    protected bool HasSufficientData(List<PriceData> prices, DateTime date, int lookback)
    {
        var validPrices = prices.Where(p => p.Date.Date <= date.Date).ToList();
        // Strictly greater, so a lookback of 20 needs at least 21 bars on or before the date.
        return validPrices.Count > lookback;
    }
    
    /// <summary>
    /// Filters and sorts rankings by value
    /// </summary>
    protected List<(string Symbol, double Ranking)> FilterAndSortSymbols(
        List<(string Symbol, double Ranking)> rankings, 
        bool ascending = false)
    {
        // NaN would break the sort order and infinities would always rank first or last, so both
        // are dropped here.
        var filtered = rankings.Where(r => !double.IsNaN(r.Ranking) && !double.IsInfinity(r.Ranking)).ToList();
        return ascending 
            ? filtered.OrderBy(r => r.Ranking).ToList()
            : filtered.OrderByDescending(r => r.Ranking).ToList();
    }
}
