/*
 * Contract for an indicator rule used in walk-forward optimisation. Indicators are calculated into
 * named lists of nullable doubles from an object parameter dictionary. The same dictionaries then
 * feed signal generation for a single bar index and profit/loss simulation between entry and exit
 * TimeSpan values. GetParameterDefinitions lists the parameters that can be tuned.
 */
using System;
using System.Collections.Generic;
using BrivaNex.Models;

namespace BrivaNex.Backtest.WFO
{
    /// <summary>
    /// Indicator rule used by walk-forward optimization.
    /// </summary>
    public interface IWfoIndicatorRule
    {
        Dictionary<string, List<double?>> CalculateIndicators(
            List<MarketData> data,
            Dictionary<string, object> parameters);

        /// <summary>
        /// Evaluates the single bar at barIndex against indicators calculated beforehand.
        /// </summary>
        SignalResult GenerateSignals(
            List<MarketData> data,
            Dictionary<string, List<double?>> indicators,
            Dictionary<string, object> parameters,
            int barIndex);

        List<ParameterDefinition> GetParameterDefinitions();

        double SimulateProfitLoss(
            List<MarketData> data,
            Dictionary<string, List<double?>> indicators,
            Dictionary<string, object> parameters,
            TimeSpan entryTime,
            TimeSpan exitTime);

        Dictionary<string, List<double?>> CalculateIndicatorsForFullDataset(
            List<MarketData> data,
            Dictionary<string, object> parameters);

        ProfitLossResult SimulateProfitLossWithoutFinalClose(
            List<MarketData> data,
            Dictionary<string, List<double?>> indicators,
            Dictionary<string, object> parameters,
            TimeSpan entryTime,
            TimeSpan exitTime);

        string RuleName { get; }
    }
}
