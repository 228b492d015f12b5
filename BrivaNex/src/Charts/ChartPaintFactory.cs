using SciChart.Charting.Visuals.PaletteProviders;
using System;
using System.Collections.Generic;

namespace BrivaNex.Charts
{
    public static class ChartPaintFactory
    {
        /// <summary>
        /// Creates a palette provider using the PaintModeRegistry
        /// </summary>
        /// <param name="paintMode">Name of the paint mode</param>
        /// <param name="chartWindow">Reference to the chart window, passed on to the provider</param>
        public static IPaletteProvider GetPaletteProvider(string paintMode, ChartWindow chartWindow = null)
        {
            // Null, empty or "Default" means no provider, so the series draws in its own colours;
            // the comparison is case-sensitive.
            if (string.IsNullOrEmpty(paintMode) || paintMode == "Default")
                return null;

            // Look up the paint mode configuration by name
            var paintModeConfig = PaintModeRegistry.GetPaintMode(paintMode);
            if (paintModeConfig == null)
            {
                // Paint mode name not found, return null to draw with default colors
                return null;
            }

            // Pass the full ColoringLogic to IndicatorPaintProvider
            try
            {
                return new IndicatorPaintProvider(
                    paintModeConfig.IndicatorName,
                    paintModeConfig.SeriesName,
                    paintModeConfig.ColoringLogic,
                    chartWindow);
            }
            catch (Exception)
            {
                // Any failure while building the provider falls back to default colours instead of
                // breaking the chart.
                return null;
            }
        }

        /// <summary>
        /// Gets list of available paint modes
        /// </summary>
        public static List<string> GetAvailablePaintModes()
        {
            // "Default" always comes first because it is handled here and not in the registry.
            var modes = new List<string> { "Default" };
            modes.AddRange(PaintModeRegistry.GetRegisteredModes());
            return modes;
        }

        /// <summary>
        /// Checks if a paint mode name exists
        /// </summary>
        public static bool IsPaintModeAvailable(string paintMode)
        {
            // Only "Default" is answered here; every other name, including null or empty, goes to
            // the registry lookup.
            if (paintMode == "Default")
                return true;

            return PaintModeRegistry.GetPaintMode(paintMode) != null;
        }
    }
}
