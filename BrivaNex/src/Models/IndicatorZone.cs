using System.Windows.Media;

namespace BrivaNex.Models
{
    /// <summary>
    /// A value band of an indicator, from LowerBound to UpperBound inclusive, shaded on its panel.
    /// </summary>
    public class IndicatorZone
    {
        public string Name { get; set; }
        public double LowerBound { get; set; }
        public double UpperBound { get; set; }
        public Color? BorderColor { get; set; }
    }
}
