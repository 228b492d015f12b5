using System.Windows.Media;

namespace BrivaNex.Models
{
    /// <summary>
    /// A fill between an indicator's line and the level held in the parameter LevelParameterName.
    /// The fill series are keyed by SeriesPrefix.
    /// </summary>
    public class AreaFillConfig
    {
        public string Name { get; set; }
        public string LevelParameterName { get; set; }
        public AreaFillType FillType { get; set; }
        public string SeriesPrefix { get; set; }
        public Color FillColor { get; set; }
        public double Opacity { get; set; }

        public AreaFillConfig(string name, string levelParameterName, AreaFillType fillType, string seriesPrefix)
        {
            Name = name;
            LevelParameterName = levelParameterName;
            FillType = fillType;
            SeriesPrefix = seriesPrefix;
        }
    }
}
