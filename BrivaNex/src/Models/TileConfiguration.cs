/*
 * Holds layout settings, in device-independent units, for arranging several windows side by side
 * or in a cascade. Defaults come from the property initializers.
 */
using System.Windows;

namespace BrivaNex.Models
{
    public class TileConfiguration
    {
        public double MinWindowWidth { get; set; } = 200;
        public double MinWindowHeight { get; set; } = 150;
        public double LeftMargin { get; set; } = 10;
        public double TopMargin { get; set; } = 10;
        public double RightMargin { get; set; } = 10;
        public double BottomMargin { get; set; } = 10;
        public double WindowGap { get; set; } = 2;
        public double ToolbarHeight { get; set; } = 100;
        public double BaseChartOffset { get; set; } = 100;
        public double CascadeOffset { get; set; } = 30;
        public int MaxCascadeWindows { get; set; } = 10;
        public bool RespectMinSizes { get; set; } = true;
        public bool SnapToGrid { get; set; } = false;

        public Thickness GetMargins()
        {
            // Maps the four margins to WPF Thickness in its constructor order: left, top, right,
            // bottom.
            return new Thickness(LeftMargin, TopMargin, RightMargin, BottomMargin);
        }

        /// <summary>
        /// Each read returns a new instance, so changing the returned object never affects later
        /// reads of Default.
        /// </summary>
        public static TileConfiguration Default => new TileConfiguration();
    }
}
