/*
 * Same shape as IIndicator, except that Calculate takes the market data bars directly instead of
 * prepared input series.
 */
using System.Collections.Generic;

namespace IndicatorFramework
{
    public interface IIndicatorLibrary
    {
        string Name { get; }

        string[] RequiredInputs { get; }

        string[] Parameters { get; }

        Dictionary<string, List<double>> Calculate(
            List<BrivaNex.Models.MarketData> marketData,
            Dictionary<string, object> parameters);
    }
}
