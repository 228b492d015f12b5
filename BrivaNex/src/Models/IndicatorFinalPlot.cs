using System.Windows.Media;

namespace BrivaNex.Models
{
    /// <summary>
    /// One plotted series of an indicator: its name, colour, thickness, panel and colour mode.
    /// </summary>
    public class IndicatorFinalPlot
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public Color LineColor { get; set; }
        public double LineThickness { get; set; }
        public string Panel { get; set; }
        public bool ShowInTooltip { get; set; } = true;
        public bool SupportsZoneDisplay { get; set; }
        public PlotColorMode ColorMode { get; set; } = PlotColorMode.Fixed;
        public Color? CustomColor { get; set; }
        public int ThemeColorIndex { get; set; }
        public ConditionalColorConfig ConditionalColors { get; set; }
        public PlotType PlotStyle { get; set; } = PlotType.Line;
        public string LineStyle { get; set; } = "Solid";

        /// <summary>
        /// A plot drawn in the given colour (ColorMode Fixed).
        /// </summary>
        public IndicatorFinalPlot(string name, Color lineColor, double lineThickness, string panel = "Main")
            : this(name, lineThickness, panel)
        {
            LineColor = lineColor;
        }

        /// <summary>
        /// A plot that takes the theme's colour number themeColorIndex (ColorMode ThemeBased).
        /// </summary>
        public IndicatorFinalPlot(string name, double lineThickness, int themeColorIndex, string panel = "Main")
            : this(name, lineThickness, panel)
        {
            ColorMode = PlotColorMode.ThemeBased;
            ThemeColorIndex = themeColorIndex;
        }

        /// <summary>
        /// A plot coloured point by point by conditionalColors (ColorMode Conditional); its line
        /// colour is the neutral colour.
        /// </summary>
        public IndicatorFinalPlot(string name, double lineThickness, ConditionalColorConfig conditionalColors, string panel = "Main")
            : this(name, lineThickness, panel)
        {
            ColorMode = PlotColorMode.Conditional;
            ConditionalColors = conditionalColors;
            LineColor = conditionalColors?.NeutralColor ?? Colors.Gray;
        }

        private IndicatorFinalPlot(string name, double lineThickness, string panel)
        {
            Name = name;
            DisplayName = name;
            LineThickness = lineThickness;
            Panel = panel;
        }
    }
}
