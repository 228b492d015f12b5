using System.Collections.Generic;

namespace BrivaNex.Models
{
    /// <summary>
    /// A saved chart: its data, theme, indicators, overlays and strategy (see ChartPresetManager).
    /// </summary>
    public class ChartPreset
    {
        public string Name { get; set; }
        public ModelChartInfo ChartInfo { get; set; }
        public string ThemeName { get; set; }
        public List<IndicatorSetting> Indicators { get; set; } = new List<IndicatorSetting>();
        public List<OverlaySetting> Overlays { get; set; } = new List<OverlaySetting>();
        public StrategySetting Strategy { get; set; }
    }
}
