using System;
using System.Collections.Generic;
using System.Linq;
using IndicatorFramework;
using Skender.Stock.Indicators;

namespace BrivaNex.Indicators
{
    /// <summary>
    /// Example of an indicator that uses the Skender.Stock.Indicators library
    /// </summary>
    public class RSIIndicator : IIndicatorLibrary
    {
        public string Name => "RSI";
        public string[] RequiredInputs => new[] { "Close" };
        public string[] Parameters => new[] { "Period" };
        
        /// <summary>
        /// Returns one value per bar under "RSI". A missing "Period" entry makes the dictionary
        /// indexer throw.
        /// </summary>
        public Dictionary<string, List<double>> Calculate(
            List<Models.MarketData> marketData, 
            Dictionary<string, object> parameters)
        {
            // Convert our data to Skender's format
            var quotes = marketData.Select(m => new Skender.Stock.Indicators.Quote 
            { 
                Date = m.DateTime,
                Open = (decimal)m.Open,
                High = (decimal)m.High,
                Low = (decimal)m.Low,
                Close = (decimal)m.Close,
                Volume = (decimal)m.Volume
            });
            
            // Get RSI using Skender's library
            int period = Convert.ToInt32(parameters["Period"]);
            // quotes is a lazy Select, so a NaN or infinite price fails its decimal cast here
            // rather than above. Null RSI values during warm-up are stored as NaN.
            var rsiResults = quotes.GetRsi(period);
            
            // Convert back to our format
            return new Dictionary<string, List<double>>
            {
                { "RSI", rsiResults.Select(r => r.Rsi ?? double.NaN).ToList() }
            };
        }
    }
}
