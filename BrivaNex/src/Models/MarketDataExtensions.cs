using System.Collections.Generic;
using System.Linq;
using Skender.Stock.Indicators;

namespace BrivaNex.Models
{
    /// <summary>
    /// Turns price bars into the quotes that the indicator library computes on.
    /// </summary>
    public static class MarketDataExtensions
    {
        /// <summary>
        /// One quote per bar with its time, open, high, low, close and volume. Prices are cast to
        /// decimal, so a NaN or infinite price throws here.
        /// </summary>
        public static List<Quote> ToQuote(this List<MarketData> bars)
        {
            return bars.Select(b => new Quote
            {
                Date = b.DateTime,
                Open = (decimal)b.Open,
                High = (decimal)b.High,
                Low = (decimal)b.Low,
                Close = (decimal)b.Close,
                Volume = b.Volume
            })
            .ToList();
        }
    }
}
