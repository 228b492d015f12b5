/*
 * Defines twelve ILogicRule implementations that each turn a bar list and a precomputed
 * IndicatorSet into one boolean per bar, true where the rule's entry condition holds, with
 * separate arrays for long and short. Crossing rules compare bar i with bar i-1, so index 0 always
 * stays false; slope rules start at index 2; level rules test each bar on its own. Every method
 * reads the indicator arrays at the same index as the bars, so those arrays must be at least
 * bars.Count long. The rules hold no state, so one instance can serve any number of calls and
 * ranges.
 */
using System.Collections.Generic;
using System.Windows;
using BrivaNex.Models;


namespace BrivaNex.Backtest
{
    /// <summary>
    /// Fires on the bar where +DI moves from at or below -DI to strictly above it; the short side
    /// mirrors this, with -DI crossing above +DI.
    /// </summary>
    public class PlusDIOverMinusDI : ILogicRule
    {
        public string Name => "+DI > -DI";
        public bool[] GenerateEntrySignalsLong(List<MarketData> bars, IndicatorSet ind)
        {
            int n = bars.Count;
            var arr = new bool[n];
            // The loop starts at 1 so it can read the previous bar. The <= on the prior bar and >
            // on the current bar mean a tie counts as not yet crossed: +DI 20 and -DI 20, then 22
            // and 21, fires on the second bar, while two bars of 20 and 20 never fire.
            for(int i=1; i<n; i++)
                arr[i] = ind.PlusDI[i-1] <= ind.MinusDI[i-1]
                       && ind.PlusDI[i]   >  ind.MinusDI[i];
            return arr;
        }
        public bool[] GenerateEntrySignalsShort(List<MarketData> bars, IndicatorSet ind)
        {
            int n = bars.Count;
            var arr = new bool[n];
            for(int i=1; i<n; i++)
                arr[i] = ind.MinusDI[i-1] <= ind.PlusDI[i-1]
                       && ind.MinusDI[i]   >  ind.PlusDI[i];
            return arr;
        }
    }

    /// <summary>
    /// Long fires when +DI crosses above ADX; the short side tests -DI crossing above ADX rather
    /// than +DI falling below it.
    /// </summary>
    public class PlusDIOverADX : ILogicRule
    {
        public string Name => "+DI > ADX";
        public bool[] GenerateEntrySignalsLong(List<MarketData> bars, IndicatorSet ind)
        {
            int n = bars.Count;
            var arr = new bool[n];
            for(int i=1; i<n; i++)
                arr[i] = ind.PlusDI[i-1] <= ind.ADX[i-1]
                       && ind.PlusDI[i]   >  ind.ADX[i];
            return arr;
        }
        public bool[] GenerateEntrySignalsShort(List<MarketData> bars, IndicatorSet ind)
        {
            int n = bars.Count;
            var arr = new bool[n];
            for(int i=1; i<n; i++)
                arr[i] = ind.MinusDI[i-1] <= ind.ADX[i-1]
                       && ind.MinusDI[i]   >  ind.ADX[i];
            return arr;
        }
    }

    /// <summary>
    /// Long fires when ADX crosses above its forecast series, short when it crosses below; because
    /// the short test uses &gt;= then &lt;, the two sides can never fire on the same bar.
    /// </summary>
    public class ADXCrossesForecast : ILogicRule
    {
        public string Name => "ADX crosses forecast";
        public bool[] GenerateEntrySignalsLong(List<MarketData> bars, IndicatorSet ind)
        {
            int n = bars.Count;
            var arr = new bool[n];
            for(int i=1; i<n; i++)
                arr[i] = ind.ADX[i-1] <= ind.ADXForecast[i-1]
                       && ind.ADX[i]   >  ind.ADXForecast[i];
            return arr;
        }
        public bool[] GenerateEntrySignalsShort(List<MarketData> bars, IndicatorSet ind)
        {
            int n = bars.Count;
            var arr = new bool[n];
            for(int i=1; i<n; i++)
                arr[i] = ind.ADX[i-1] >= ind.ADXForecast[i-1]
                       && ind.ADX[i]   <  ind.ADXForecast[i];
            return arr;
        }
    }

    /// <summary>
    /// Level tests need no prior bar, so the loop starts at 0 and every bar where +DI (long) or -DI
    /// (short) stays above 25 is true, not only the first such bar.
    /// </summary>
    public class PlusDIAboveThreshold : ILogicRule
    {
        public string Name => "+DI > 25";
        public bool[] GenerateEntrySignalsLong(List<MarketData> bars, IndicatorSet ind)
        {
            int n = bars.Count;
            var arr = new bool[n];
            for(int i=0; i<n; i++)
                arr[i] = ind.PlusDI[i] > 25;
            return arr;
        }
        public bool[] GenerateEntrySignalsShort(List<MarketData> bars, IndicatorSet ind)
        {
            int n = bars.Count;
            var arr = new bool[n];
            for(int i=0; i<n; i++)
                arr[i] = ind.MinusDI[i] > 25;
            return arr;
        }
    }

    public class ADXAboveThreshold : ILogicRule
    {
        /// <summary>
        /// Both sides return the same array, so the rule itself carries no direction.
        /// </summary>
        public string Name => "ADX > 20";
        public bool[] GenerateEntrySignalsLong(List<MarketData> bars, IndicatorSet ind)
        {
            int n = bars.Count;
            var arr = new bool[n];
            for(int i=0; i<n; i++)
                arr[i] = ind.ADX[i] > 20;
            return arr;
        }
        // For short: same condition
        public bool[] GenerateEntrySignalsShort(List<MarketData> bars, IndicatorSet ind)
        => GenerateEntrySignalsLong(bars, ind);
    }
    /// <summary>
    /// True on every bar with ADX strictly under 20; a bar at exactly 20 is true for neither this
    /// rule nor ADXAboveThreshold.
    /// </summary>
    public class ADXBelowThreshold : ILogicRule
    {
        public string Name => "ADX < 20";
        public bool[] GenerateEntrySignalsLong(List<MarketData> bars, IndicatorSet ind)
        {
            int n = bars.Count;
            var arr = new bool[n];
            for(int i=0; i<n; i++)
                arr[i] = ind.ADX[i] < 20;
            return arr;
        }
        // For short: same condition
        public bool[] GenerateEntrySignalsShort(List<MarketData> bars, IndicatorSet ind)
        => GenerateEntrySignalsLong(bars, ind);
    }

    /// <summary>
    /// Compares +DI with -DI directly and reads no forecast series, so its signals equal those of
    /// PlusDIOverMinusDI bar for bar.
    /// </summary>
    public class PlusDICrossesMinusDIForecast : ILogicRule
    {
        public string Name => "+DI crosses -DI Forecast";
        public bool[] GenerateEntrySignalsLong(List<MarketData> bars, IndicatorSet ind)
        {
            int n = bars.Count;
            var arr = new bool[n];
            for(int i=1; i<n; i++)
                arr[i] = ind.PlusDI[i-1] <= ind.MinusDI[i-1]
                       && ind.PlusDI[i]   >  ind.MinusDI[i];
            return arr;
        }
        public bool[] GenerateEntrySignalsShort(List<MarketData> bars, IndicatorSet ind)
        {
            int n = bars.Count;
            var arr = new bool[n];
            for(int i=1; i<n; i++)
                arr[i] = ind.MinusDI[i-1] <= ind.PlusDI[i-1]
                       && ind.MinusDI[i]   >  ind.PlusDI[i];
            return arr;
        }
    }

    /// <summary>
    /// Long fires when ADX rises through +DI, short when ADX drops back below +DI; -DI is not read
    /// by either side.
    /// </summary>
    public class ADXCrossesPlusDIForecast : ILogicRule
    {
        public string Name => "ADX crosses +DI Forecast";
        public bool[] GenerateEntrySignalsLong(List<MarketData> bars, IndicatorSet ind)
        {
            int n = bars.Count;
            var arr = new bool[n];
            for(int i=1; i<n; i++)
                arr[i] = ind.ADX[i-1] <= ind.PlusDI[i-1]
                       && ind.ADX[i]   >  ind.PlusDI[i];
            return arr;
        }
        public bool[] GenerateEntrySignalsShort(List<MarketData> bars, IndicatorSet ind)
        {
            int n = bars.Count;
            var arr = new bool[n];
            for(int i=1; i<n; i++)
                arr[i] = ind.ADX[i-1] >= ind.PlusDI[i-1]
                       && ind.ADX[i]   <  ind.PlusDI[i];
            return arr;
        }
    }

    /// <summary>
    /// Needs two consecutive strict rises, so indices 0 and 1 stay false and a flat step breaks the
    /// run: ADX 18, 19, 21 fires on the third bar, 18, 18, 21 does not. The short side returns the
    /// same array.
    /// </summary>
    public class ADXSlopeUp : ILogicRule
    {
        public string Name => "ADX Slope Up (2 bars)";
        public bool[] GenerateEntrySignalsLong(List<MarketData> bars, IndicatorSet ind)
        {
            int n = bars.Count;
            var arr = new bool[n];
            for(int i=2; i<n; i++)
                arr[i] = ind.ADX[i] > ind.ADX[i-1] 
                      && ind.ADX[i-1] > ind.ADX[i-2];
            return arr;
        }
        public bool[] GenerateEntrySignalsShort(List<MarketData> bars, IndicatorSet ind)
        => GenerateEntrySignalsLong(bars, ind);
    }

    /// <summary>
    /// Mirror of ADXSlopeUp with two consecutive strict falls; both directions return the same
    /// array.
    /// </summary>
    public class ADXSlopeDown : ILogicRule
    {
        public string Name => "ADX Slope Down (2 bars)";
        public bool[] GenerateEntrySignalsLong(List<MarketData> bars, IndicatorSet ind)
        {
            int n = bars.Count;
            var arr = new bool[n];
            for(int i=2; i<n; i++)
                arr[i] = ind.ADX[i] < ind.ADX[i-1] 
                      && ind.ADX[i-1] < ind.ADX[i-2];
            return arr;
        }
        public bool[] GenerateEntrySignalsShort(List<MarketData> bars, IndicatorSet ind)
            => GenerateEntrySignalsLong(bars, ind);
    }

    /// <summary>
    /// Adds a level filter to the DI cross: ADX must be above its forecast on the crossing bar
    /// itself, so a cross that comes one bar before ADX passes its forecast produces no signal.
    /// </summary>
    public class PlusDIOverMinusDI_And_ADXOverForecast : ILogicRule
    {
        public string Name => "+DI > -DI AND ADX > Forecast";
        public bool[] GenerateEntrySignalsLong(List<MarketData> bars, IndicatorSet ind)
        {
            int n = bars.Count;
            var arr = new bool[n];
            for(int i=1; i<n; i++)
                arr[i] = ind.PlusDI[i-1] <= ind.MinusDI[i-1]
                       && ind.PlusDI[i]   >  ind.MinusDI[i]
                       && ind.ADX[i]       >  ind.ADXForecast[i];
            return arr;
        }
        public bool[] GenerateEntrySignalsShort(List<MarketData> bars, IndicatorSet ind)
        {
            int n = bars.Count;
            var arr = new bool[n];
            for(int i=1; i<n; i++)
                arr[i] = ind.MinusDI[i-1] <= ind.PlusDI[i-1]
                       && ind.MinusDI[i]   >  ind.PlusDI[i]
                       && ind.ADX[i]        >  ind.ADXForecast[i];
            return arr;
        }
    }

    /// <summary>
    /// A level test rather than a crossing: true on every bar where +DI (long) or -DI (short)
    /// exceeds ADX while ADX is above 20.
    /// </summary>
    public class PlusDIOverADX_And_ADXAboveThreshold : ILogicRule
    {
        public string Name => "+DI > ADX AND ADX > 20";
        public bool[] GenerateEntrySignalsLong(List<MarketData> bars, IndicatorSet ind)
        {
            int n = bars.Count;
            var arr = new bool[n];
            for(int i=0; i<n; i++)
                arr[i] = ind.PlusDI[i] > ind.ADX[i]
                       && ind.ADX[i]   > 20;
            return arr;
        }
        public bool[] GenerateEntrySignalsShort(List<MarketData> bars, IndicatorSet ind)
        {
            int n = bars.Count;
            var arr = new bool[n];
            for(int i=0; i<n; i++)
                arr[i] = ind.MinusDI[i] > ind.ADX[i]
                       && ind.ADX[i]     > 20;
            return arr;
        }
    }
}
