using System;
using System.Collections.Generic;
using System.Windows.Media;
using SciChart.Charting.Visuals;

namespace BrivaNex.Models
{
    /// <summary>
    /// The full definition of an indicator or overlay: its description, inputs and defaults, plots,
    /// zones, fills, bar colours, alerts and presets. IndicatorDefinitions and every indicator
    /// plug-in's GetDefinition build it; an instance placed on a chart also carries its chart,
    /// UniqueKey, parameters and plot selections.
    /// </summary>
    public class IndicatorFinalObject
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string BriefDescription { get; set; }
        public string Notes { get; set; }
        public string Formula { get; set; }
        public string Creator { get; set; }
        public string Version { get; set; }
        public IndicatorCategory Category { get; set; } = IndicatorCategory.Other;
        public IndicatorPrimaryTag PrimaryTag { get; set; } = IndicatorPrimaryTag.None;
        public IndicatorSecondaryTag SecondaryTags { get; set; } = IndicatorSecondaryTag.None;

        /// <summary>
        /// Input names in display order, with their input type ("Numeric", "Dropdown", ...), their
        /// defaults and the choices of each dropdown input.
        /// </summary>
        public List<string> Parameters { get; set; } = new List<string>();
        public Dictionary<string, string> InputTypes { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, object> DefaultSettings { get; set; } = new Dictionary<string, object>();
        public Dictionary<string, object> CalculationParameters { get; set; } = new Dictionary<string, object>();
        public Dictionary<string, List<string>> DropdownOptions { get; set; } = new Dictionary<string, List<string>>();

        /// <summary>
        /// The price fields the calculation can take as input ("Close", "High", ...).
        /// </summary>
        public List<string> CalcOptions { get; set; } = new List<string>();
        public List<IndicatorFinalPlot> Plots { get; set; } = new List<IndicatorFinalPlot>();

        public bool UsesLibrary { get; set; }
        public bool UsesCustomDateTime { get; set; }
        public int FutureProjectionBars { get; set; }
        public PanelLocation DisplayPanel { get; set; }
        public string ScaleType { get; set; }
        public string YAxisPosition { get; set; }
        public double? MinValue { get; set; }
        public double? MaxValue { get; set; }
        public bool ShowLabels { get; set; }
        public PlotType PlotStyle { get; set; } = PlotType.Line;

        public bool HasZoneDisplay { get; set; }
        public List<IndicatorZone> Zones { get; set; }
        public List<AreaFillConfig> AreaFills { get; set; }
        public List<BarColorConfig> BarColors { get; set; }
        public bool HasBarColors => BarColors != null && BarColors.Count > 0;

        public List<TransformationDefinition> Transformations { get; set; } = new List<TransformationDefinition>();
        public List<AddonDefinition> Addons { get; set; } = new List<AddonDefinition>();
        public List<AlertCondition> AlertConditions { get; set; } = new List<AlertCondition>();
        public List<CustomInputSource> CustomInputSources { get; set; } = new List<CustomInputSource>();
        public string AlertMessage { get; set; }
        public string AlertSoundFile { get; set; }

        public List<SignalMethodPreset> SignalMethodPresets { get; set; } = new List<SignalMethodPreset>();
        public List<BestFitPreset> BestFitPresets { get; set; } = new List<BestFitPreset>();
        public bool SupportsAlgoSetup => SignalMethodPresets != null && SignalMethodPresets.Count > 0;
        public bool SupportsBestFit => BestFitPresets != null && BestFitPresets.Count > 0;

        public bool IsCore { get; set; }
        public bool IsFavorite { get; set; }
        public bool IsRecent { get; set; }
        public DateTime LastUpdated { get; set; }
        public int MinimumDataPoints { get; set; }
        public string CalculationMethodName { get; set; }
        public Type PluginType { get; set; }

        /// <summary>
        /// The chart this instance is on, its key there, the plots the user chose to show and the
        /// sub-chart it is drawn in.
        /// </summary>
        public ChartWindow ParentChart { get; set; }
        public string UniqueKey { get; set; } = Guid.NewGuid().ToString("N");
        public Dictionary<string, bool> PlotSelections { get; set; } = new Dictionary<string, bool>();
        public SciChartSurface AssociatedSubchart { get; set; }

        public IndicatorFinalObject(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Adds an EnhancedPlot drawn in the given colour, style, drawing order, transparency (%)
        /// and line style ("Solid", "Dashed").
        /// </summary>
        public void AddEnhancedPlot(string name, Color color, double thickness, PlotType plotStyle, int zOrder, int transparency, string lineStyle)
        {
            var plot = new EnhancedPlot(name, color, thickness)
            {
                PlotStyle = plotStyle,
                ZOrder = zOrder,
                Transparency = transparency,
                LineStyle = lineStyle
            };
            Plots.Add(plot);
        }
    }
}
