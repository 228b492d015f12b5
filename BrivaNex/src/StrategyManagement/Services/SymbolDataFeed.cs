using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Models;
using BrivaNex.StrategyManagement.Models;

namespace BrivaNex.StrategyManagement.Services
{
    // Represents a data feed for a specific symbol and timeframe
    // Manages market data updates and distribution to subscribed strategies
    public class SymbolDataFeed
    {
        public string Symbol { get; }
        public int CompressionMinutes { get; }
        public List<MarketData> Bars { get; private set; }
        public DateTime LastUpdate { get; set; }
        public bool IsActive { get; set; } = true;

        public event EventHandler<MarketData> NewBarAvailable;

        public SymbolDataFeed(string symbol, int compressionMinutes)
        {
            Symbol = symbol;
            CompressionMinutes = compressionMinutes;
            Bars = new List<MarketData>();
        }

        // Add new bar and notify subscribers if needed
        public void AddBar(MarketData bar)
        {
            // Null bars are ignored and raise no event.
            if (bar == null) return;

            // Check if this is an update to an existing bar (same timestamp)
            if (Bars.Count > 0)
            {
                var lastBar = Bars[Bars.Count - 1];
                // Only the last bar is compared by timestamp; a bar with an older timestamp is
                // appended as a new bar.
                if (lastBar.DateTime == bar.DateTime)
                {
                    // Update existing bar with OHLC merge logic; the bar keeps its first Open
                    lastBar.High = Math.Max(lastBar.High, bar.High);
                    lastBar.Low = Math.Min(lastBar.Low, bar.Low);
                    lastBar.Close = bar.Close; // Always update to latest close
                    // Volume is added, so each update's volume counts as an increment on the bar.
                    lastBar.Volume += bar.Volume;

                    LastUpdate = DateTime.Now;
                    // Updates and new bars raise the same event; handlers receive the existing bar
                    // object, not the incoming one.
                    NewBarAvailable?.Invoke(this, lastBar); // Notify that existing bar was updated
                    return;
                }
            }

            // Add new bar
            Bars.Add(bar);
            LastUpdate = DateTime.Now;

            // Limit bar history to prevent memory issues
            if (Bars.Count > 1000)
            {
                // History is capped at 1000 bars; each add past that evicts exactly the oldest
                // bar.
                Bars.RemoveAt(0);
            }

            NewBarAvailable?.Invoke(this, bar);
        }

        // Get most recent bars for analysis
        public List<MarketData> GetRecentBars(int count)
        {
            if (Bars.Count == 0) return new List<MarketData>();

            // Example: with 1000 bars and count 50, bars 950 to 999 are returned. A count above
            // the total returns all bars; zero or negative returns none.
            int startIndex = Math.Max(0, Bars.Count - count);
            return Bars.Skip(startIndex).ToList();
        }

        // Get current bar (most recent)
        public MarketData GetCurrentBar()
        {
            return Bars.LastOrDefault();
        }

        // Display string for debugging
        public override string ToString()
        {
            return $"{Symbol} ({CompressionMinutes}m) - {Bars.Count} bars";
        }
    }
}
