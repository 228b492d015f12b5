/*
 * Pairs one parameter combination's description with the total profit it produced.
 */
namespace BrivaNex.Backtest
{
    public class GridSearchResult
    {
        public double TotalProfit { get; set; }
        public string ParameterSummary { get; set; } = string.Empty;
    }
}
