/*
 * Builds chart series for several indicators and returns them as named lists of doubles, with NaN
 * marking bars that have no value. Trade markers are placed at trade entry and exit indexes,
 * offset from each bar's high or low. The trend-adaptive and Trend Intensity series share one
 * colouring loop that splits a single series into up and down lines. Trend Step and Wave Trend
 * pass quotes to the OoplesFinance calculations and repackage their outputs, while TVI and the
 * zero-lag filter with its Voss predictor are computed here directly. Several entry points catch
 * every exception and return an empty dictionary, so callers should read an empty result as having
 * no data.
 */
using System.Linq;
using BrivaNex.Functions;
using Skender.Stock.Indicators; // Import the Skender library for Quote class
using System.IO;
using System.Text.Json;
using System;
using System.Collections.Generic;

namespace BrivaNex
{
    public static partial class IndicatorCalculator
    {
        // Trade signal markers
        public static (List<double> UpSignals, List<double> UpExits, List<double> DownSignals, List<double> DownExits) CalculateTradeSignals(
            List<double> highs, 
            List<double> lows,
            IReadOnlyList<BrivaNex.Backtest.Trade>? trades = null)
        {
            // The bar count comes from highs only, so lows must be at least as long for every
            // index that a trade refers to.
            int n = highs.Count;
            // All four marker series start as NaN so that only bars with a trade event draw a
            // marker. If two trades share an index, the later one in the list overwrites the
            // earlier one.
            var upSignals = Enumerable.Repeat<double>(double.NaN, n).ToList();
            var upExits = Enumerable.Repeat<double>(double.NaN, n).ToList();
            var downSignals = Enumerable.Repeat<double>(double.NaN, n).ToList();
            var downExits = Enumerable.Repeat<double>(double.NaN, n).ToList();
            
            // Use trade list passed from caller
            var currentTrades = trades ?? BrivaNex.Services.TradeSignalProvider.CurrentTrades;
            
            // With no trades, the four all-NaN lists are returned unchanged.
            if (currentTrades.Count > 0)
            {
                foreach (var trade in currentTrades)
                {
                    // Entry and exit are checked separately, so a trade whose exit lies beyond the
                    // loaded bars still gets its entry marker.
                    int entryIndex = trade.EntryIndex;
                    int exitIndex = trade.ExitIndex;
                    
                    // Entry signals
                    if (entryIndex >= 0 && entryIndex < n)
                    {
                        // The offset is 2% of the bar's range. For example, with high 110 and low
                        // 100 the range is 10, so a long entry marker sits at 99.8.
                        double range = highs[entryIndex] - lows[entryIndex];
                        // Every position type other than Long is drawn as a short, on the down
                        // lists.
                        if (trade.PositionType == BrivaNex.Backtest.PositionType.Long)
                        {
                            upSignals[entryIndex] = lows[entryIndex] - range * 0.02; // Gold signal below bar
                        }
                        else
                        {
                            downSignals[entryIndex] = highs[entryIndex] + range * 0.02; // Blue signal above bar
                        }
                    }
                    
                    // Exit signals
                    if (exitIndex >= 0 && exitIndex < n)
                    {
                        // This uses the range of the exit bar, not the entry bar, so the exit
                        // offset follows that bar's size.
                        double range = highs[exitIndex] - lows[exitIndex];
                        if (trade.PositionType == BrivaNex.Backtest.PositionType.Long)
                        {
                            // A long exit is placed above the bar and a short exit below it,
                            // mirroring the entry placement.
                            upExits[exitIndex] = highs[exitIndex] + range * 0.02; // Green X above bar
                        }
                        else
                        {
                            downExits[exitIndex] = lows[exitIndex] - range * 0.02; // Red X below bar
                        }
                    }
                }
            }
            
            // Each list has one slot per bar, so the four series line up with the highs and lows
            // passed in.
            return (upSignals, upExits, downSignals, downExits);
        }

        /// <summary>
        /// Splits the Trendflex series into an up line and a down line for two-colour plotting.
        /// colorMode 2 colours by the direction of the series, and any other value colours by its
        /// position against midlineLevel.
        /// </summary>
        public static Dictionary<string, List<double>> CalculateTrendAdaptive(List<double> prices, int period, double midlineLevel, int colorMode)
        {
            try
            {
                if (prices == null || prices.Count == 0)
                    return new Dictionary<string, List<double>>();

                // A period outside 1 to prices.Count throws here, but the catch at the end turns
                // this into an empty dictionary rather than an exception for the caller.
                if (period <= 0 || period > prices.Count)
                    throw new ArgumentException($"Period must be between 1 and {prices.Count}");
                var trendflexValues = new List<double>();

                trendflexValues = CalculateTrendAdaptiveSimple(prices, period);

                if (trendflexValues == null || trendflexValues.Count == 0)
                    return new Dictionary<string, List<double>>();

                // All output lists take their length from the Trendflex result, not from prices.
                int count = trendflexValues.Count;
                var midline = Enumerable.Repeat(midlineLevel, count).ToList();

                var upLine = new List<double>(count);
                var downLine = new List<double>(count);

                // lastValue is NaN until the first real value is seen, and again after every NaN
                // bar. That makes mode 2 compare against 0, and suppresses crossing detection, at
                // those points.
                double lastValue = double.NaN;
                bool lastAboveMidline = true;

                for (int i = 0; i < count; i++)
                {
                    double currentValue = trendflexValues[i];

                    // Handle NaN values to avoid artifacts
                    if (double.IsNaN(currentValue))
                    {
                        // Both lines get NaN so the plot breaks at gaps instead of drawing a line
                        // across them.
                        upLine.Add(double.NaN);
                        downLine.Add(double.NaN);
                        lastValue = currentValue;
                        continue;
                    }

                    bool isAboveMidline;

                    // Determine direction based on mode
                    if (colorMode == 2)
                    {
                        // CMO Mode: Compare to previous value (rising/falling)
                        if (double.IsNaN(lastValue))
                            isAboveMidline = currentValue >= 0;
                        else
                            isAboveMidline = currentValue >= lastValue;
                    }
                    else
                    {
                        // Original Mode: Compare to midline
                        isAboveMidline = currentValue >= midlineLevel;
                    }

                    // Detect crossing for smooth transitions
                    bool isCrossing = (i > 0 && !double.IsNaN(lastValue) && isAboveMidline != lastAboveMidline);

                    // On a crossing bar the value is written to both lines so the two coloured
                    // segments join. For example, with a midline of 0 and values 5 then -3, bar 1
                    // is below and crossing, so both upLine and downLine get -3.
                    if (isAboveMidline)
                    {
                        // High Wave (Green) - Above/Rising
                        upLine.Add(currentValue);
                        downLine.Add(isCrossing ? currentValue : double.NaN);
                    }
                    else
                    {
                        // Low Wave (Red) - Below/Falling
                        upLine.Add(isCrossing ? currentValue : double.NaN);
                        downLine.Add(currentValue);
                    }

                    // Both pieces of state are updated only on non-NaN bars, so the next bar is
                    // compared against the last real value.
                    lastValue = currentValue;
                    lastAboveMidline = isAboveMidline;
                }

                // Callers look up the series by these exact key names.
                return new Dictionary<string, List<double>>
                {
                    { "TrendAdaptiveUp", upLine },
                    { "TrendAdaptiveDown", downLine },
                    { "Midline", midline }
                };

            }
            catch (Exception)
            {
                return new Dictionary<string, List<double>>();
            }
        }

        /// <summary>
        /// Generic wrapper for TrendAdaptive (fits the TaLib function signature)
        /// </summary>
        public static Dictionary<string, List<double>> CalculateTrendAdaptive_Generic(
            List<double> prices,
            Dictionary<string, object> parameters)
        {
            // Missing keys fall back to period 21, midline 0 and colour mode 1. Convert throws on
            // a value that cannot be converted, and nothing in this method catches it.
            int period = parameters.ContainsKey("Period")
                ? Convert.ToInt32(parameters["Period"]) : 21;
            double midlineLevel = parameters.ContainsKey("MidlineLevel")
                ? Convert.ToDouble(parameters["MidlineLevel"]) : 0.00;
            int colorMode = parameters.ContainsKey("ColorMode")
                ? Convert.ToInt32(parameters["ColorMode"]) : 1;

            // Period checks and error handling are left to CalculateTrendAdaptive.
            return CalculateTrendAdaptive(prices, period, midlineLevel, colorMode);
        }

        /// <summary>
        /// Internal method for TrendAdaptive without signals
        /// </summary>
        public static List<double> CalculateTrendAdaptiveSimple(List<double> prices, int period = 14)
        {
            try
            {
                if (prices == null || prices.Count == 0)
                    return new List<double>();

                // The prices are copied to an array for TrendflexFunction. Any exception it throws
                // is caught below and becomes an empty list, which the caller treats as no data.
                var trendflexValues = TrendflexFunction.CalculateSeries(prices.ToArray(), period);
                return trendflexValues.ToList();
            }
            catch (Exception)
            {
                return new List<double>();
            }
        }

        // ----------------------------------------------------------------
        // Trend Intensity Index
        // ----------------------------------------------------------------

        /// <summary>
        /// Trend Intensity Index (TII)
        /// Bounded [0, 100]. Changes colour at the midline (default 50) so the histogram
        /// shows whether the trend is intensifying (> 50) or fading (< 50).
        /// </summary>
        public static Dictionary<string, List<double>> CalculateTrendIntensityIndex(
            IEnumerable<Skender.Stock.Indicators.Quote> quotes,
            string maType = "SimpleMovingAverage",
            int fastLength = 30,
            int slowLength = 60,
            double midlineLevel = 50.0,
            int colorMode = 1,
            int upColor = 0,
            int downColor = 0)
        {
            try
            {
                // With fewer quotes than slowLength the method returns an empty dictionary without
                // calling the library.
                var quoteList = quotes.ToList();
                if (quoteList == null || quoteList.Count < slowLength)
                    return new Dictionary<string, List<double>>();

                // The quote fields are converted to parallel double lists in the form that the
                // OoplesFinance StockData constructor takes.
                var open  = quoteList.Select(q => (double)q.Open).ToList();
                var high  = quoteList.Select(q => (double)q.High).ToList();
                var low   = quoteList.Select(q => (double)q.Low).ToList();
                var close = quoteList.Select(q => (double)q.Close).ToList();
                var vol   = quoteList.Select(q => (double)q.Volume).ToList();
                var dates = quoteList.Select(q => q.Date).ToList();

                var stockData = new OoplesFinance.StockIndicators.Models.StockData(
                    open, high, low, close, vol, dates);

                // Enum.Parse throws on a name that is not in MovingAvgType, and the catch below
                // logs the error and returns an empty dictionary.
                var maEnum = (OoplesFinance.StockIndicators.Enums.MovingAvgType)
                    Enum.Parse(typeof(OoplesFinance.StockIndicators.Enums.MovingAvgType), maType);

                var tiiData = OoplesFinance.StockIndicators.Calculations.CalculateTrendIntensityIndex(
                    stockData, maEnum, fastLength, slowLength);

                var tiiValues = new List<double>();
                // A missing "Tii" output leaves the list empty, which makes the method return an
                // empty dictionary.
                if (tiiData.OutputValues.ContainsKey("Tii"))
                    tiiValues = tiiData.OutputValues["Tii"].Select(v => (double)v).ToList();

                if (tiiValues.Count == 0)
                    return new Dictionary<string, List<double>>();

                int count = tiiValues.Count;

                var upLine   = new List<double>(count);
                var downLine = new List<double>(count);

                // This is the same colouring state as in CalculateTrendAdaptive, except that mode
                // 2 falls back to midlineLevel rather than 0 when there is no previous value.
                double lastValue      = double.NaN;
                bool   lastAboveMid   = true;

                for (int i = 0; i < count; i++)
                {
                    double v = tiiValues[i];
                    // A NaN bar resets lastValue, so the next real value cannot be marked as a
                    // crossing.
                    if (double.IsNaN(v))
                    {
                        upLine.Add(double.NaN); downLine.Add(double.NaN);
                        lastValue = v;
                        continue;
                    }

                    bool isAbove;
                    if (colorMode == 2) // Rising vs Falling
                        isAbove = double.IsNaN(lastValue) ? v >= midlineLevel : v >= lastValue;
                    else
                        isAbove = v >= midlineLevel;

                    // The crossing flag duplicates the value into both lines on the bar where the
                    // colour flips, so the segments join.
                    bool crossing = i > 0 && !double.IsNaN(lastValue) && isAbove != lastAboveMid;

                    if (isAbove)
                    {
                        upLine.Add(v);
                        downLine.Add(crossing ? v : double.NaN);
                    }
                    else
                    {
                        upLine.Add(crossing ? v : double.NaN);
                        downLine.Add(v);
                    }

                    lastValue    = v;
                    lastAboveMid = isAbove;
                }

                // The 80 and 20 reference lines are fixed, and only the midline follows the
                // parameter.
                var upper    = Enumerable.Repeat(80.0,         count).ToList();
                var lower    = Enumerable.Repeat(20.0,         count).ToList();
                var midline  = Enumerable.Repeat(midlineLevel, count).ToList();

                return new Dictionary<string, List<double>>
                {
                    { "TIIUp",   upLine   },
                    { "TIIDown", downLine },
                    { "Upper",   upper    },
                    { "Lower",   lower    },
                    { "Midline", midline  }
                };
            }
            catch (Exception ex)
            {
                // Unlike the other methods here, failures are appended to app_output.log in the
                // application's base directory before an empty dictionary is returned.
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app_output.log"),
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] TII ERROR: {ex.Message}{Environment.NewLine}");
                return new Dictionary<string, List<double>>();
            }
        }

        // ----------------------------------------------------------------
        // Trend Step
        // ----------------------------------------------------------------

        /// <summary>
        /// Trend Step
        /// Number of consecutive bars the trend has persisted. Bounded [1, length].
        /// Values near the cap indicate a mature, persistent trend.
        /// </summary>
        public static Dictionary<string, List<double>> CalculateTrendStep(
            IEnumerable<Skender.Stock.Indicators.Quote> quotes,
            int length = 50)
        {
            try
            {
                var quoteList = quotes.ToList();
                // Fewer quotes than length gives an empty result without calling the library.
                if (quoteList == null || quoteList.Count < length)
                    return new Dictionary<string, List<double>>();

                var open  = quoteList.Select(q => (double)q.Open).ToList();
                var high  = quoteList.Select(q => (double)q.High).ToList();
                var low   = quoteList.Select(q => (double)q.Low).ToList();
                var close = quoteList.Select(q => (double)q.Close).ToList();
                var vol   = quoteList.Select(q => (double)q.Volume).ToList();
                var dates = quoteList.Select(q => q.Date).ToList();

                var stockData = new OoplesFinance.StockIndicators.Models.StockData(
                    open, high, low, close, vol, dates);

                var tsData = OoplesFinance.StockIndicators.Calculations.CalculateTrendStep(stockData, length);

                var tsValues = new List<double>();
                // Only the "Ts" output is used, and it is returned under the key "TrendStep".
                if (tsData.OutputValues.ContainsKey("Ts"))
                    tsValues = tsData.OutputValues["Ts"].Select(v => (double)v).ToList();

                if (tsValues.Count == 0)
                    return new Dictionary<string, List<double>>();

                return new Dictionary<string, List<double>>
                {
                    { "TrendStep", tsValues }
                };
            }
            catch (Exception)
            {
                return new Dictionary<string, List<double>>();
            }
        }

        /// <summary>
        /// MA Dispersion Index - computed with the Trend Visualization Index (TVI)
        /// </summary>
        public static Dictionary<string, List<double>> CalculateMADispersionIndex(
            IEnumerable<Quote> quotes,
            int smooth = 3)
        {
            // Returns the same dictionary as CalculateTVI, with keys "TVI" and "Smooth".
            return CalculateTVI(quotes, smooth);
        }

        /// <summary>
        /// Trend Visualization Index (TVI)
        /// </summary>
        public static Dictionary<string, List<double>> CalculateTVI(
            IEnumerable<Quote> quotes,
            int smooth = 3)
        {
            // Both keys exist even on early return, so for null or short input the caller gets two
            // empty lists rather than an empty dictionary.
            var result = new Dictionary<string, List<double>>
            {
                { "TVI", new List<double>() },
                { "Smooth", new List<double>() }
            };

            // Clamping smooth to at least 1 keeps the divisor and the window offsets in the
            // smoothing loop valid.
            if (smooth < 1) smooth = 1; // Sanity check

            var quoteList = quotes != null ? quotes.ToList() : null;
            
            // Need at least 70 bars for SMA(70)
            if (quoteList == null || quoteList.Count < 70)
                return result;

            // Calculate SMAs for close prices
            var sma10 = quoteList.GetSma(10).Select(r => r.Sma.HasValue ? (double)r.Sma.Value : double.NaN).ToList();
            // Skender's GetSma yields a null Sma for warm-up bars, and these become NaN. The
            // 70-bar average is the last to fill, at index 69.
            var sma20 = quoteList.GetSma(20).Select(r => r.Sma.HasValue ? (double)r.Sma.Value : double.NaN).ToList();
            // Every SMA list has one entry per quote, so index i refers to the same bar in all
            // four lists.
            var sma40 = quoteList.GetSma(40).Select(r => r.Sma.HasValue ? (double)r.Sma.Value : double.NaN).ToList();
            var sma70 = quoteList.GetSma(70).Select(r => r.Sma.HasValue ? (double)r.Sma.Value : double.NaN).ToList();

            // Calculate TVI for each bar
            for (int i = 0; i < quoteList.Count; i++)
            {
                // Skip bars without sufficient SMA data
                if (double.IsNaN(sma70[i]))
                {
                    // Only the 70-bar SMA is checked, because it is the last to fill: once it has
                    // a value, the shorter SMAs have one too.
                    result["TVI"].Add(double.NaN);
                    continue;
                }

                // TVI is the mean of the six pairwise absolute gaps between the four averages, so
                // it grows as the averages spread apart.
                double absDiff1vs2 = Math.Abs(sma10[i] - sma20[i]);
                double absDiff1vs3 = Math.Abs(sma10[i] - sma40[i]);
                double absDiff1vs4 = Math.Abs(sma10[i] - sma70[i]);
                double absDiff2vs3 = Math.Abs(sma20[i] - sma40[i]);
                double absDiff2vs4 = Math.Abs(sma20[i] - sma70[i]);
                double absDiff3vs4 = Math.Abs(sma40[i] - sma70[i]);

                // For example, with SMAs 105, 103, 101 and 100 the gaps are 2, 4, 5, 2, 3 and 1,
                // which sum to 17. 17 / 6 = 2.83, which rounds to 3. Math.Round rounds exact
                // halves to the nearest even number.
                double tvi = Math.Round((absDiff1vs2 + absDiff1vs3 + absDiff1vs4 + 
                                       absDiff2vs3 + absDiff2vs4 + absDiff3vs4) / 6.0);

                result["TVI"].Add(tvi);
            }

            // Manual smoothing (SMA)
            double sum = 0;
            // A running sum over the last smooth TVI values gives an O(n) moving average, and
            // every bar gets an entry so Smooth has the same length as TVI.
            for (int i = 0; i < result["TVI"].Count; i++)
            {
                // NaN entries add nothing to the sum, and the one leaving the window is subtracted
                // only if it was added.
                if (!double.IsNaN(result["TVI"][i]))
                    sum += result["TVI"][i];

                // Once i reaches smooth, the value that has just left the window is taken back out
                // of the sum.
                if (i >= smooth)
                {
                    if (!double.IsNaN(result["TVI"][i - smooth]))
                        sum -= result["TVI"][i - smooth];
                }

                // The divisor stays at smooth even when the window still holds NaNs. So with
                // smooth 3, the first real bar (index 69) gets TVI[69] / 3.
                if (i >= (smooth - 1) && !double.IsNaN(result["TVI"][i]))
                {
                    result["Smooth"].Add(sum / smooth);
                }
                else
                {
                    result["Smooth"].Add(double.NaN);
                }
            }

            return result;
        }

        /// <summary>
        /// Wave Trend Oscillator (LazyBear) - Full Implementation
        /// TCI with Signal Line - NOT the unhelpful %D crossover indicator
        /// </summary>
        public static Dictionary<string, List<double>> CalculateWaveTrendOscillator(
            IEnumerable<Quote> quotes,
            string inputName = "FullTypicalPrice",
            string maType = "ExponentialMovingAverage",
            int length1 = 10,
            int length2 = 21,
            int smoothLength = 4)
        {
            try
            {
                // Fewer quotes than length2 returns an empty dictionary before the enum names are
                // parsed.
                var quoteList = quotes.ToList();
                if (quoteList == null || quoteList.Count < length2)
                    return new Dictionary<string, List<double>>();

                // Prepare stock data
                var open = quoteList.Select(q => (double)q.Open).ToList();
                var high = quoteList.Select(q => (double)q.High).ToList();
                var low = quoteList.Select(q => (double)q.Low).ToList();
                var close = quoteList.Select(q => (double)q.Close).ToList();
                var volume = quoteList.Select(q => (double)q.Volume).ToList();
                var dates = quoteList.Select(q => q.Date).ToList();

                var stockData = new OoplesFinance.StockIndicators.Models.StockData(
                    open, high, low, close, volume, dates);

                // Parse enum values
                var inputEnum = (OoplesFinance.StockIndicators.Enums.InputName)Enum.Parse(
                    typeof(OoplesFinance.StockIndicators.Enums.InputName), inputName);
                // Unknown input or moving-average names make Enum.Parse throw, and the catch
                // returns an empty dictionary.
                var maEnum = (OoplesFinance.StockIndicators.Enums.MovingAvgType)Enum.Parse(
                    typeof(OoplesFinance.StockIndicators.Enums.MovingAvgType), maType);

                // Calculate WTO
                var wtoData = OoplesFinance.StockIndicators.Calculations.CalculateWaveTrendOscillator(
                    stockData,
                    inputEnum,
                    maEnum,
                    length1,
                    length2,
                    smoothLength);

                // Extract TCI and Signal
                var tci = new List<double>();
                var signal = new List<double>();

                // The library's "Wto" output is returned as "WTO". "Signal" stays an empty list if
                // the library does not supply it.
                if (wtoData.OutputValues.ContainsKey("Wto"))
                    tci = wtoData.OutputValues["Wto"].Select(v => (double)v).ToList();

                if (wtoData.OutputValues.ContainsKey("Signal"))
                    signal = wtoData.OutputValues["Signal"].Select(v => (double)v).ToList();

                // Only a missing WTO series counts as no data; an empty signal list is still
                // returned.
                if (tci.Count == 0)
                    return new Dictionary<string, List<double>>();

                // Create reference lines (TCI oscillates around 0)
                var upper = Enumerable.Repeat(53.0, tci.Count).ToList();   // Upper threshold
                var lower = Enumerable.Repeat(-53.0, tci.Count).ToList();  // Lower threshold

                return new Dictionary<string, List<double>>
                {
                    { "WTO", tci },
                    { "Signal", signal },
                    { "Upper", upper },
                    { "Lower", lower }
                };
            }
            catch (Exception)
            {
                return new Dictionary<string, List<double>>();
            }
        }

        // ZERO-LAG + VOSS PREDICTOR
		public static Dictionary<string, List<double>> CalculateZeroLag(
			List<double> closes,
			int length,
			int lead)
		{
			// Both series have one entry per close, and bars where the filter or predictor has no
			// value come back as NaN.
			var result = new Dictionary<string, List<double>>();
			
			// First compute the zero-lag filter
			var zeroLag = ComputeZeroLagFilter(closes, length);
			
			// Then compute Voss predictor
			var voss = ComputeVossPredictor(zeroLag, lead);
			
			// Null entries in the nullable lists become NaN here, so chart code sees plain
			// doubles.
			result["ZeroLag"] = ConvertNullableToDouble(zeroLag);
			result["Voss"] = ConvertNullableToDouble(voss);
			return result;
		}
		
		/// <summary>
		/// Detrends each price against its len-bar mean, then smooths the result with a
		/// Hann-weighted sum over the last len bars. Bars without enough history stay null.
		/// </summary>
		private static List<double?> ComputeZeroLagFilter(List<double> prices, int len)
		{
			int n = prices.Count;
			// The list is filled with len nulls up front, so the results can be assigned by index.
			var zeroLagPrice = new List<double?>(new double?[n]);
			
			// compute Hann window and its sum
			var weights = new double[len];
			double sumW = 0;
			// Hann weights use j = 1 to len over len + 1. For len 3 they are 1, 2 and 1, which sum
			// to 4.
			for (int i = 0; i < len; i++)
			{
				int j = i + 1;
				weights[i] = 1.0 - Math.Cos(2 * Math.PI * j / (len + 1));
				sumW += weights[i];
			}
			
			// The queue holds the last len prices, so sumPrice stays the sum of exactly that
			// window.
			var detren = new Queue<double>();
			double sumPrice = 0.0;
			var diffs = new double[n];
			Array.Fill(diffs, double.NaN);
			
			// 1) detrend & diff
			for (int t = 0; t < n; t++)
			{
				var p = prices[t];
				detren.Enqueue(p);
				sumPrice += p;
				
				if (detren.Count > len)
					sumPrice -= detren.Dequeue();
				
				// The mean is used only once the window is full, at index len - 1 and after.
				if (detren.Count == len)
				{
					var mean = sumPrice / len;
					
					// Both look-backs, t - 2 and t - len, must exist, so diffs stays NaN through
					// index len - 1.
					if (t >= len && t >= 2)
					{
						var p2 = prices[t - 2];
						var pL = prices[t - len];
						// For a flat price c this gives len * (c / len) - c = 0, so constant
						// prices produce a zero difference.
						var detrenMom = len * (1.5 * p - 0.5 * p2 + pL / len - mean);
						diffs[t] = detrenMom - mean;
					}
				}
			}
			
			// 2) weighted sum
			for (int i = len - 1; i < n; i++)
			{
				double num = 0;
				bool okay = true;
				
				// weights[0] goes with the current bar. Any NaN in the window leaves the bar null,
				// so the first value appears at index 2 * len - 1 when len is at least 2.
				for (int k = 0; k < len; k++)
				{
					var v = diffs[i - k];
					if (double.IsNaN(v))
					{
						okay = false;
						break;
					}
					num += weights[k] * v;
				}
				
				// Dividing by the weight sum normalises the result, so a constant difference d
				// gives back d.
				if (okay)
					zeroLagPrice[i] = num / sumW;
			}
			
			return zeroLagPrice;
		}
		
		/// <summary>
		/// Predicts ahead by lead bars: p = 3 * lead previous Voss values are weighted linearly
		/// from 1 down to 1 / p and subtracted from a scaled zero-lag value.
		/// </summary>
		private static List<double?> ComputeVossPredictor(List<double?> zl, int lead)
		{
			int n = zl.Count;
			int p = 3 * lead;
			// For lead 1, p is 3 and a is 3, giving voss[t] = 3 * zl[t] - (v[t-1] + 2/3 v[t-2] +
			// 1/3 v[t-3]).
			double a = (3.0 + 3.0 * lead) / 2.0;
			
			var voss = new List<double?>(new double?[n]);
			
			// seed first p bars with zero-lag filter
			for (int i = 0; i < Math.Min(p, n); i++)
				voss[i] = zl[i];
			
			// blend using PREVIOUS Voss values
			for (int t = p; t < n; t++)
			{
				// Bars with no filter value stay null, and they are read as 0 by later bars that
				// look back at them.
				if (!zl[t].HasValue)
					continue;
				double sumw = 0;
				for (int k = 1; k <= p; k++)
				{
					double w = (double)(p - k + 1) / p;
					// GetValueOrDefault reads a null past Voss value as 0, so the earliest
					// predictions blend against zeros.
					var prevVoss = voss[t - k].GetValueOrDefault();
					sumw += w * prevVoss;
				}
				
				var currentZl = zl[t].GetValueOrDefault();
				voss[t] = a * currentZl - sumw;
			}
			
			return voss;
		}
		
		// Helper method to convert List<double?> to List<double>
		private static List<double> ConvertNullableToDouble(List<double?> nullableList)
		{
			// This keeps the same length and order as the input, and each null becomes NaN.
			var result = new List<double>(nullableList.Count);
			foreach (var value in nullableList)
			{
				result.Add(value.GetValueOrDefault(double.NaN));
			}
			return result;
		}

        /// <summary>
        /// Golden Template Y template - Dual MA system placeholder
        /// </summary>
        public static Dictionary<string, List<double>> CalculateGoldenTemplate(
            List<double> prices,
            int param1,  // Primary MA period
            int param2,  // Secondary MA period
            int param3,  // Unused
            int param4)  // Unused
        {
            try
            {
                return new Dictionary<string, List<double>>
                {
                    { "Primary", new List<double>() },
                    { "Secondary", new List<double>() }
                };
            }
            catch (Exception)
            {
                return new Dictionary<string, List<double>>();
            }
        }
    }
}
