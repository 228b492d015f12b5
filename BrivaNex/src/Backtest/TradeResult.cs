/*
 * Outcome of one closed trade: win flag, profit or loss, reversal flag and date.
 */
using System;

namespace BrivaNex.Backtest
{
    internal struct TradeResult
    {
        internal bool IsWin;
        internal double PnL;
        internal bool WasReversed;
        internal DateTime Date;
    }
}
