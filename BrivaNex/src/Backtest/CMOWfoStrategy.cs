/*
 * Builds a walk-forward strategy by passing a CMOIndicatorRule and a WfoConfiguration built from
 * the constructor arguments to GenericWfoStrategyBase; the class adds no members of its own. LSB
 * selects the trading direction as noted on the parameter, a zero stop percentage is the default,
 * and debug output is switched on in the configuration.
 */
using BrivaNex.Backtest.WFO;
using BrivaNex.Backtest.WFO.Rules;

namespace BrivaNex.Backtest
{
    public class CMOWfoStrategy : GenericWfoStrategyBase
    {
        public CMOWfoStrategy(
            int InSample,
            string EntryTimeStr,
            string ExitTimeStr,
            string LastTradeTimeStr = "14:00",
            string EndTradeTimeStr = "15:30",
            int    LSB            = 0 /* 0=all, -1=short-only, 1=long-only */,
            double StopLossPercent = 0.0,
            bool EnableDebug       = false)
            : base(
                indicatorRule: new CMOIndicatorRule(),
                config: new WfoConfiguration(InSample, EntryTimeStr, ExitTimeStr,
                                             LastTradeTimeStr, EndTradeTimeStr,
                                             LSB, StopLossPercent)
                {
                    EnableDebugOutput = true
                })
        {

        }
    }
}
