using System;

namespace BrivaNex.RotationEngine.Interfaces
{
    /// <summary>
    /// Represents price data for calculations
    /// </summary>
    public class PriceData
    {
        /// <summary>
        /// Date of the price data
        /// </summary>
        public DateTime Date { get; set; }
        
        /// <summary>
        /// Opening price
        /// </summary>
        public double Open { get; set; }
        
        /// <summary>
        /// High price
        /// </summary>
        public double High { get; set; }
        
        /// <summary>
        /// Low price
        /// </summary>
        public double Low { get; set; }
        
        /// <summary>
        /// Closing price
        /// </summary>
        public double Close { get; set; }
        
        /// <summary>
        /// Trading volume
        /// </summary>
        public double Volume { get; set; }
    }
    
    /// <summary>
    /// Represents performance metrics from a strategy analysis/backtest
    /// </summary>
    public class PerformanceMetrics
    {
        /// <summary>
        /// These are plain settable values with no validation. WatchlistResult reads its CAGR,
        /// drawdown and win rate from a string-keyed dictionary rather than from this type.
        /// </summary>
        public double TotalReturn { get; set; }
        public double CAGR { get; set; }
        public double WinRate { get; set; }
        public int TotalTrades { get; set; }
        public int Winners { get; set; }
        public int Losers { get; set; }
        public double TotalGains { get; set; }
        public double TotalLosses { get; set; }
        public double MaxDrawdown { get; set; }
        public double SharpeRatio { get; set; }
        public DateTime? MaxDrawdownDate { get; set; }
        public double TotalTransactionCosts { get; set; }
        public double GrossTotalReturn { get; set; }
        public double GrossCAGR { get; set; }
        public double GrossTotalGains { get; set; }
    }
    
    /// <summary>
    /// Represents a paired trade with PnL the same as shown in the widget
    /// </summary>
    public class PairedTrade
    {
        /// <summary>
        /// Each entry and exit pair carries its own P&amp;L, return and holding days already
        /// calculated, and nothing here recomputes them from the prices or shares.
        /// </summary>
        public string Symbol { get; set; }
        public DateTime EntryDate { get; set; }
        public DateTime ExitDate { get; set; }
        public double EntryPrice { get; set; }
        public double ExitPrice { get; set; }
        public int Shares { get; set; }
        public double Pnl { get; set; }
        public double ReturnPct { get; set; }
        public int HoldingDays { get; set; }
    }
    
    /// <summary>
    /// Represents a trade action in the rotation engine
    /// </summary>
    public class TradeData
    {
        /// <summary>
        /// Symbol being traded
        /// </summary>
        public string Symbol { get; set; }
        
        /// <summary>
        /// Action taken (BUY/SELL)
        /// </summary>
        public string Action { get; set; }
        
        /// <summary>
        /// Date of trade
        /// </summary>
        public DateTime Date { get; set; }
        
        /// <summary>
        /// Price at which trade was executed
        /// </summary>
        public double Price { get; set; }
        
        /// <summary>
        /// Number of shares traded
        /// </summary>
        public int Shares { get; set; }
        
        /// <summary>
        /// PnL for this trade (for closed positions)
        /// </summary>
        public double? Pnl { get; set; }
        
        /// <summary>
        /// Return percentage for this trade
        /// </summary>
        public double? ReturnPct { get; set; }
        
        /// <summary>
        /// Holding days for this trade
        /// </summary>
        public int? HoldingDays { get; set; }
        
        /// <summary>
        /// Live update text for ongoing positions (shows real-time data)
        /// </summary>
        public string? LiveUpdate { get; set; }
        
        /// <summary>
        /// Regime state on the trade date when the regime filter is applied
        /// </summary>
        public bool? RegimeActive { get; set; }
    }
}
