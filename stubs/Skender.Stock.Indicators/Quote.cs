// Stand-in replacement for the Skender.Stock.Indicators library: quotes, candle parts and Use().
namespace Skender.Stock.Indicators
{
    public interface IQuote
    {
        DateTime Date { get; }
        decimal Open { get; }
        decimal High { get; }
        decimal Low { get; }
        decimal Close { get; }
        decimal Volume { get; }
    }

    public class Quote : IQuote
    {
        public DateTime Date { get; set; }
        public decimal Open { get; set; }
        public decimal High { get; set; }
        public decimal Low { get; set; }
        public decimal Close { get; set; }
        public decimal Volume { get; set; }
    }

    public enum CandlePart { Open, High, Low, Close, Volume, HL2, HLC3, OC2, OHL3, OHLC4 }

    public static partial class Indicator
    {
        /// <summary>
        /// One quote per bar whose open, high, low and close all hold the chosen candle part, so
        /// the result goes wherever quotes go. Volume is kept.
        /// </summary>
        public static IEnumerable<Quote> Use<TQuote>(this IEnumerable<TQuote> quotes, CandlePart candlePart)
            where TQuote : IQuote
            => quotes.Select(q =>
            {
                decimal v = candlePart switch
                {
                    CandlePart.Open => q.Open,
                    CandlePart.High => q.High,
                    CandlePart.Low => q.Low,
                    CandlePart.Volume => q.Volume,
                    CandlePart.HL2 => (q.High + q.Low) / 2,
                    CandlePart.HLC3 => (q.High + q.Low + q.Close) / 3,
                    CandlePart.OC2 => (q.Open + q.Close) / 2,
                    CandlePart.OHL3 => (q.Open + q.High + q.Low) / 3,
                    CandlePart.OHLC4 => (q.Open + q.High + q.Low + q.Close) / 4,
                    _ => q.Close
                };
                return new Quote { Date = q.Date, Open = v, High = v, Low = v, Close = v, Volume = q.Volume };
            });
    }
}
