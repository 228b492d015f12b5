using System.Windows.Media;

namespace BrivaNex.Models
{
    /// <summary>
    /// A plot with drawing order, transparency and an optional fill down to a baseline.
    /// </summary>
    public class EnhancedPlot : IndicatorFinalPlot
    {
        /// <summary>
        /// Lower values are drawn first.
        /// </summary>
        public int ZOrder { get; set; }

        /// <summary>
        /// Percent, 0 (opaque) to 100.
        /// </summary>
        public int Transparency { get; set; }
        public bool EnableFill { get; set; }
        public double FillBaseline { get; set; }
        public Color? FillColor { get; set; }

        public EnhancedPlot(string name, Color lineColor, double lineThickness)
            : base(name, lineColor, lineThickness)
        {
        }
    }
}
