/*
 * Builds a walk-forward MACD strategy by giving the generic WFO base a MACD indicator rule and a
 * configuration made from the in-sample length, time-of-day strings, LSB and stop-loss percentage,
 * with debug output switched on.
 */
using BrivaNex.Backtest.WFO;
using BrivaNex.Backtest.WFO.Rules;

namespace BrivaNex.Backtest
{
    public class MACDWfoStrategy : GenericWfoStrategyBase
    {
        public MACDWfoStrategy(
            int    InSample,
            string EntryTimeStr,
            string ExitTimeStr,
            string LastTradeTimeStr   = "14:00",
            string EndTradeTimeStr    = "15:30",
            int    LSB                = 0,
            double StopLossPercent    = 0,
            bool   EnableDebug        = false)
            : base(
                  new MACDIndicatorRule(),
                  new WfoConfiguration(InSample, EntryTimeStr, ExitTimeStr, LastTradeTimeStr, EndTradeTimeStr, LSB, StopLossPercent)
                  {
                      EnableDebugOutput = true
                  })
        {}
    }
}
