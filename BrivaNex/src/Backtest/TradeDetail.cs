/*
 * Holds one trade's record as settable properties: entry and exit date, time text and price, the
 * profit or loss, and three indicator settings stored as text.
 */
using System;

namespace BrivaNex.Backtest
{
    public class TradeDetail
    {
        public int TradeNumber { get; set; }
        public DateTime EntryDate { get; set; }
        public string EntryTime { get; set; }
        public double EntryPrice { get; set; }
        public DateTime ExitDate { get; set; }
        public string ExitTime { get; set; }
        public double ExitPrice { get; set; }
        public double ProfitLoss { get; set; }
        public string RSIPeriod { get; set; }
        public string RSILevel { get; set; }
        public string NBars { get; set; }
    }
}
