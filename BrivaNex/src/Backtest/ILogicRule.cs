using System.Collections.Generic;
using BrivaNex.Models;

namespace BrivaNex.Backtest
{
    /// <summary>
    /// Defines a backtest logic rule that generates entry signals.
    /// </summary>
    public interface ILogicRule
    {
        string Name { get; }
        /// <summary>
        /// Long and short entries come in separate arrays, so both may be set on one bar.
        /// </summary>
        bool[] GenerateEntrySignalsLong(List<MarketData> bars, IndicatorSet ind);
        bool[] GenerateEntrySignalsShort(List<MarketData> bars, IndicatorSet ind);
    }
}
