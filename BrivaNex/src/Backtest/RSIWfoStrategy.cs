/*
 * Builds an RSI walk-forward strategy. It gives the generic walk-forward base an RSISignalMethod
 * and a WfoConfiguration made from the in-sample length, session time strings, long/short bias and
 * stop-loss percent.
 */
using Skender.Stock.Indicators;
using BrivaNex.Models;
using BrivaNex.Backtest.WFO;
using BrivaNex.Backtest.WFO.Rules;

namespace BrivaNex.Backtest
{
    public class RSIWfoStrategy : GenericWfoStrategyBase
    {
        public RSIWfoStrategy(
            int InSample,
            string EntryTimeStr,
            string ExitTimeStr,
            string LastTradeTimeStr = "14:00",
            string EndTradeTimeStr = "15:30",
            int LSB = 0,
            double StopLossPercent = 0,
            bool EnableDebug = false)
            : base(new RSISignalMethod(), new WfoConfiguration(
                InSample, EntryTimeStr, ExitTimeStr, LastTradeTimeStr, EndTradeTimeStr, LSB, StopLossPercent)
            {
                EnableDebugOutput = true // Debug output is always enabled, regardless of builder settings
            })
        {
        }
    }
}
