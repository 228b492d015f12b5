using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using BrivaNex.Models;

namespace BrivaNex.Indicator.JurikVelocity
{
    /// <summary>
    /// Jurik Velocity ("smoother moment")
    /// A smoothed momentum/velocity oscillator using Jurik's weighted calculation scheme.
    /// Converted from a Jurik Velocity PineScript.
    /// </summary>
    public class JurikVelocityIndicator
    {
        /// <summary>
        /// The default Length of 25 matches the default of Calculate's length parameter.
        /// </summary>
        public static IndicatorFinalObject GetDefinition()
        {
            var indicator = new IndicatorFinalObject("Jurik Velocity")
            {
                Description = "Jurik Velocity (\"smoother moment\") - A smoothed momentum/velocity oscillator using Jurik's weighted calculation scheme. Oscillates around zero with positive values indicating upward momentum and negative values indicating downward momentum.",
                Category = IndicatorCategory.Momentum,
                Creator = "scriptauthor (Pine Script), Converted to C#",
                Version = "1.0",
                BriefDescription = "Smoothed momentum oscillator using weighted velocity"
            };
            
            indicator.Parameters = new List<string> { "Length" };
            indicator.InputTypes = new Dictionary<string, string>
            {
                { "Length", "Numeric" }
            };
            indicator.DefaultSettings = new Dictionary<string, object>
            {
                { "Length", 25 }
            };
            
            // Calculation options
            indicator.CalcOptions = new List<string> { "Close", "Open", "High", "Low", "HL2", "HLC3", "HLCC4", "OHLC4" };
            indicator.UsesLibrary = false;
            
            // Plot definitions
            indicator.Plots = new List<IndicatorFinalPlot>();
            
            // Main Jurik Velocity line
            var mainPlot = new IndicatorFinalPlot("JurikVelocity", 2.0, 0, "Oscillator");
            mainPlot.DisplayName = "Jurik Velocity";
            mainPlot.ColorMode = PlotColorMode.Conditional; // Use conditional coloring for histogram
            mainPlot.ThemeColorIndex = 0;
            indicator.Plots.Add(mainPlot);
            
            // Zero line (horizontal reference)
            var zeroPlot = new IndicatorFinalPlot("ZeroLine", 1.0, 1, "Oscillator");
            zeroPlot.DisplayName = "Zero Line";
            zeroPlot.ColorMode = PlotColorMode.Fixed;
            zeroPlot.CustomColor = Colors.Gray;
            zeroPlot.ShowInTooltip = false;
            indicator.Plots.Add(zeroPlot);
            
            return indicator;
        }
        
        /// <summary>
        /// Calculate Jurik Velocity indicator values
        /// Jurik Velocity uses a weighted calculation over the period.
        /// </summary>
        /// <param name="prices">List of price values (close prices typically)</param>
        /// <param name="length">Period for calculation (default 25)</param>
        /// <returns>Dictionary containing "Velocity", "Signal" and "ZeroLine" values lists</returns>
        public static Dictionary<string, List<double>> Calculate(List<double> prices, int length = 25)
        {
            // Empty input returns three empty lists. Each list always holds exactly prices.Count
            // entries.
            int n = prices.Count;
            var velOut = new List<double>(n);
            var signal = new List<double>(n);
            var zeroLine = new List<double>(n);
            
            // Calculate velocity for each bar
            for (int t = 0; t < n; t++)
            {
                double vel = 0.0;
                
                // Bars before length get velocity 0, and therefore signal +1.
                if (t >= length)
                {
                    double sum = 0.0;
                    double cd = 0.0;
                    double cds = 0.0;
                    double den = 0.0;
                    
                    // Calculate weighted sums over the period
                    for (int k = 0; k <= length; k++)
                    {
                        int idx = t - k;
                        if (idx >= 0 && idx < n)
                        {
                            double w = length - k;  // Weight from length down to 0
                            double price = prices[idx];
                            
                            sum += price * w;        // Sum of weighted prices
                            cds += price * w * w;    // Sum of price * weight^2
                            cd += w;                 // Sum of weights
                            den += w * w;            // Sum of weights^2
                        }
                    }
                    
                    // Avoid division by zero
                    if (den != 0.0 && cd != 0.0)
                    {
                        // Mean weighted by w² minus mean weighted by w; the first leans harder on
                        // recent bars. Length 2 with prices 10, 11, 12 gives 59/5 − 35/3 ≈ 0.133.
                        // A flat series gives 0.
                        vel = (cds / den) - (sum / cd);
                    }
                }
                
                velOut.Add(vel);
                
                // Generate signal based on whether velocity is positive or negative
                double sig = vel >= 0.0 ? 1.0 : -1.0;
                signal.Add(sig);
                
                // Zero line for reference
                zeroLine.Add(0.0);
            }
            
            return new Dictionary<string, List<double>>
            {
                { "Velocity", velOut },
                { "Signal", signal },
                { "ZeroLine", zeroLine }
            };
        }
    }
}
