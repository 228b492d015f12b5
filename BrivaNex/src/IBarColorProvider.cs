using SciChart.Charting.Visuals.PaletteProviders;

namespace BrivaNex
{
    /// <summary>
    /// Palette provider that colors bars on behalf of an indicator
    /// </summary>
    public interface IBarColorProvider : IPaletteProvider
    {
        /// <summary>
        /// Name of the indicator whose values drive the bar colours.
        /// </summary>
        string IndicatorName { get; }
    }
}
