// Stand-in replacement for the OoplesFinance.StockIndicators library: the bar lists a calculation
// reads and the output series it leaves, keyed by name.
using OoplesFinance.StockIndicators.Enums;

namespace OoplesFinance.StockIndicators.Models
{
    public class StockData
    {
        internal readonly List<double> Open, High, Low, Close, Volume;
        internal readonly InputName InputName;

        public Dictionary<string, List<double>> OutputValues { get; internal set; } = new Dictionary<string, List<double>>();

        public StockData(IEnumerable<double> openPrices, IEnumerable<double> highPrices, IEnumerable<double> lowPrices,
            IEnumerable<double> closePrices, IEnumerable<double> volumes, IEnumerable<DateTime> dates, InputName inputName = InputName.Close)
        {
            Open = openPrices.ToList();
            High = highPrices.ToList();
            Low = lowPrices.ToList();
            Close = closePrices.ToList();
            Volume = volumes.ToList();
            InputName = inputName;
        }

        /// <summary>The price of each bar named by the input; Close and UserInput read the close list.</summary>
        internal List<double> Input(InputName name) => Enumerable.Range(0, Close.Count).Select(i => name switch
        {
            InputName.TypicalPrice => (High[i] + Low[i] + Close[i]) / 3,
            InputName.FullTypicalPrice => (Open[i] + High[i] + Low[i] + Close[i]) / 4,
            InputName.MedianPrice => (High[i] + Low[i]) / 2,
            InputName.WeightedClose => (High[i] + Low[i] + 2 * Close[i]) / 4,
            _ => Close[i]
        }).ToList();

        internal List<double> Input() => Input(InputName);
    }
}
