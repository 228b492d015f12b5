using System;
using System.Linq;
using Skender.Stock.Indicators;
using BrivaNex.Models;

namespace BrivaNex.ScanEngine.Scans
{
    /// <summary>
    /// Flags the first move outside the opening range of the latest session and any later trade
    /// through the opposite side.
    /// </summary>
    public class ORBScan : IScan
    {
        private readonly int _rangeStartMinutes;
        private readonly int _rangeEndMinutes;
        private readonly int _maxBreakoutTimeMinutes; // Latest time of day (in minutes) to consider a breakout

        public string Name => "Opening Range Breakout";
        

        public System.Collections.Generic.List<string> OutputColumns => new()
{
    "Symbol",
    "LTP",             // last bar's close
    "Range High",
    "Range Low",
    "Current",         // last candle's close
    "Day High",
    "Day Low",
    "Breakout",        // "UP"/"DOWN"
    "Time",
    "Reversal",        // "❌" / ""
    "Rev Time",        // "" or "hh:mm"
    "Range Size"
    
};

        public int BarsRequired => 100;

        /// <summary>
        /// Values are minutes after midnight: 555 is 09:15, 570 is 09:30 and 600 is 10:00. They are
        /// compared with each bar's time of day.
        /// </summary>
        public ORBScan(int rangeStart = 555, int rangeEnd = 570, int maxBreakoutTime = 600)
        {
            _rangeStartMinutes = rangeStart;
            _rangeEndMinutes = rangeEnd;
            _maxBreakoutTimeMinutes = maxBreakoutTime;
        }

        public System.Data.DataTable Run(System.Collections.Generic.List<MarketData> marketData, string symbol, string name)
        {
            var dt = new System.Data.DataTable();
            dt.Columns.Add("Symbol");
            dt.Columns.Add("LTP", typeof(string));
            dt.Columns.Add("Range High", typeof(string));
            dt.Columns.Add("Range Low", typeof(string));
            dt.Columns.Add("Current", typeof(string));
            dt.Columns.Add("Day High", typeof(string));
            dt.Columns.Add("Day Low", typeof(string));
            dt.Columns.Add("Breakout", typeof(string));
            dt.Columns.Add("Time", typeof(string));
            
            dt.Columns.Add("Reversal", typeof(string));
            dt.Columns.Add("Rev Time", typeof(string));
            dt.Columns.Add("Range Size", typeof(string));
            dt.Columns.Add("Symbol_Background", typeof(string));
            // Every early return gives the table with its columns but no row, so the symbol drops
            // out of the results.
            if (marketData == null || marketData.Count < 10)
            return dt;
            // "Today" is the date of the last bar in the data, not the clock date, so an older
            // dataset still scans its final session.
            var today = marketData.Last().DateTime.Date;   // dataset's last day

            var today5 = marketData
                .Where(b => b.DateTime.Date == today)
                .ToList();                             // all bars in that day

            if (today5.Count < 5)
            return dt;

            // Use the configured time window for the opening range
    var rangeStart = TimeSpan.FromMinutes(_rangeStartMinutes);
    var rangeEnd = TimeSpan.FromMinutes(_rangeEndMinutes);
    var maxBreakoutTime = TimeSpan.FromMinutes(_maxBreakoutTimeMinutes); // Latest time of day for a breakout

           // Both ends are inclusive, so a bar stamped exactly at the range end belongs to the
           // range and never counts as a breakout.
           var openingRange = today5
                .Where(b => 
                    b.DateTime.TimeOfDay >= rangeStart && 
                    b.DateTime.TimeOfDay <= rangeEnd)
                .ToList();
            
            if (openingRange.Count == 0)
            return dt;

           var rangeHigh = openingRange.Max(b => b.High);
    var rangeLow = openingRange.Min(b => b.Low);
    // For example, a range high of 105.50 and a low of 103.25 give a size of 2.25.
    var rangeSize = rangeHigh - rangeLow;
    
  

    // Get latest data (today's most recent price)
    var latestPrice = marketData.Last().Close;
    
    // Get day high and low from today's entire day
    var dayHigh = today5.Max(b => b.High);
    var dayLow = today5.Min(b => b.Low);

    // Find potential breakout bars (after range end within time limit)
    // Bars must be after the range end and no later than the max breakout time
    var postRangeBars = today5
        .Where(b => 
            b.DateTime.TimeOfDay > rangeEnd && 
            b.DateTime.TimeOfDay <= maxBreakoutTime)
        .ToList();
    
    if (postRangeBars.Count == 0)
        return dt;

    // Track if/when a breakout is first made after range end
    bool hasBrokenUp = false;
    bool hasBrokenDown = false;
    DateTime? breakoutTime = null;
    
    // Check for breakouts first
    foreach (var bar in postRangeBars)
    {
        // Only the first crossing counts; later bars pass through the loop without changing
        // anything.
        if (!hasBrokenUp && !hasBrokenDown) // Only check for first breakout
        {
            // Up is tested first, so a bar that pierces both sides of the range is recorded as an
            // UP breakout.
            if (bar.High > rangeHigh)
            {
                hasBrokenUp = true;
                breakoutTime = bar.DateTime;
            }
            else if (bar.Low < rangeLow)
            {
                hasBrokenDown = true;
                breakoutTime = bar.DateTime;
            }
        }
    }

    // If no breakout, return empty
    if (!hasBrokenUp && !hasBrokenDown)
        return dt;

    // Look for a reversal after the breakout
    // The reversal must trade beyond the opposite extreme of the range
    bool hasReversed = false;
    DateTime? reversalTime = null;
    
    // Get all bars after the breakout bar
    var barsAfterBreakout = today5
        .Where(b => b.DateTime > breakoutTime.Value)
        .ToList();

    // Check for reversal in subsequent bars
    foreach (var bar in barsAfterBreakout)
    {
        if (hasBrokenUp && bar.Low < rangeLow && !hasReversed)
        {
            hasReversed = true;
            reversalTime = bar.DateTime;
            break; // Found reversal, stop checking
        }
        else if (hasBrokenDown && bar.High > rangeHigh && !hasReversed)
        {
            hasReversed = true;
            reversalTime = bar.DateTime;
            break; // Found reversal, stop checking
        }
    }

    var row = dt.NewRow();
    row["Symbol"] = symbol;
    // LTP and Current both hold the last bar's close.
    row["LTP"] = latestPrice.ToString("F2");
    row["Range High"] = rangeHigh.ToString("F2");
    row["Range Low"] = rangeLow.ToString("F2");
    row["Current"] = latestPrice.ToString("F2");
    row["Day High"] = dayHigh.ToString("F2");
    row["Day Low"] = dayLow.ToString("F2");
    
    string breakout = hasBrokenUp ? "UP" : "DOWN";
    string breakoutColor = hasBrokenUp ? "LightGreen" : "LightCoral";
    
    // A reversal turns the symbol gray in place of the green or red breakout colour.
    if (hasReversed)
    {
        // Reversal found regardless of time limit
        breakoutColor = "LightGray";
        row["Reversal"] = "❌";
        row["Rev Time"] = reversalTime?.ToString("HH:mm");
    }
    else
    {
        // No reversal
        row["Reversal"] = "";
        row["Rev Time"] = "";
    }
    
    row["Breakout"] = breakout;
    row["Time"] = breakoutTime?.ToString("HH:mm");
    row["Range Size"] = rangeSize.ToString("F2");
    row["Symbol_Background"] = breakoutColor;
    
    dt.Rows.Add(row);
    

    return dt;
        }
    }
}
