using System;
using System.Windows.Media;

namespace BrivaNex.Models
{
    /// <summary>
    /// How an indicator's series colours the price bars (see BarColorHelper).
    /// </summary>
    public class BarColorConfig
    {
        public string IndicatorName { get; set; }
        public string SeriesName { get; set; }
        public BarColorType ColorType { get; set; }

        /// <summary>
        /// The one colour of BarColorType.Simple.
        /// </summary>
        public Color? Color { get; set; }

        /// <summary>
        /// BarColorType.ValueBased: (value, bar index) gives the bar's colour, or null for none.
        /// </summary>
        public Func<double, int, Color?> ColoringLogic { get; set; }

        /// <summary>
        /// BarColorType.ThresholdBased: names of the parameters holding the two thresholds.
        /// </summary>
        public string UpperThresholdParam { get; set; }
        public string LowerThresholdParam { get; set; }
        public Color? UpperColor { get; set; }
        public Color? LowerColor { get; set; }
        public Color? MiddleColor { get; set; }

        /// <summary>
        /// BarColorType.Gradient: colours of the lowest and the highest value.
        /// </summary>
        public Color? GradientStartColor { get; set; }
        public Color? GradientEndColor { get; set; }

        public BarColorConfig(string indicatorName, string seriesName, BarColorType colorType)
        {
            IndicatorName = indicatorName;
            SeriesName = seriesName;
            ColorType = colorType;
        }
    }
}
