/*
 * Plots an Ichimoku overlay on the main chart from the bar data in activeDataList, sets up the
 * modifiers of new sub-charts, and turns an indicator plot style into a renderable series.
 * PlotIchimoku reads the High, Low, Close and DateTime of each bar and passes them to
 * IndicatorManager.RequestIchimoku. It then adds five line series and a band series to sciChart.
 * After that it rebuilds the chart's modifier group, swapping the full set back in after a short
 * delay. Sub-charts join the same "SharedCrosshair" mouse event group as the main chart, and their
 * rollover labels get a compact style that is looked up by reflection once and cached in static
 * fields.
 */
using SciChart.Charting.ChartModifiers; // Needed for ShowTooltipOptions
using Microsoft.Extensions.DependencyInjection;
using BrivaNex.Models;
using Newtonsoft.Json;
using SciChart.Charting;
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.Model;
using SciChart.Charting.Model.ChartData;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Annotations;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.PointMarkers;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Core.Utility.Mouse;
using ChartModifiersLib = SciChart.Charting.ChartModifiers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;


namespace BrivaNex
{
    public partial class ChartWindow : Window
    {
        #region Chart Setup & Initialization

           public void PlotIchimoku(IndicatorFinalObject overlay, Guid? instanceId = null)
           {
               // A null overlay only shows an error, and nothing is plotted or changed.
               if (overlay == null)
               {
                   MessageBox.Show("No overlay selected!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                   return;
               }

               // The four lists are built from the same sequence in the same order, so index i in
               // each one refers to the same bar.
               var times = activeDataList.Select(d => d.DateTime).ToList();
               var highs = activeDataList.Select(d => d.High).ToList();
               var lows = activeDataList.Select(d => d.Low).ToList();
               var closes = activeDataList.Select(d => d.Close).ToList();
               // These defaults stay in place whenever a parameter is missing, null, not parseable
               // as an int, or not positive.
               int tenkanPeriod = 9;
               int kijunPeriod = 26;
               int senkouSpanBPeriod = 52;
               if (overlay.CalculationParameters != null)
               {
                   // Values are parsed from ToString(), so a boxed int or a numeric string both
                   // work; for example "0" or "abc" keep the default of 9.
                   if (overlay.CalculationParameters.TryGetValue("Tenkan-Sen", out object tenkanParam) && tenkanParam != null)
                   {
                       if (int.TryParse(tenkanParam.ToString(), out int tenkan) && tenkan > 0)
                           tenkanPeriod = tenkan;
                   }
                   if (overlay.CalculationParameters.TryGetValue("Kijun-Sen", out object kijunParam) && kijunParam != null)
                   {
                       if (int.TryParse(kijunParam.ToString(), out int kijun) && kijun > 0)
                           kijunPeriod = kijun;
                   }
                   if (overlay.CalculationParameters.TryGetValue("Senkou Span B", out object senkouBParam) && senkouBParam != null)
                   {
                       if (int.TryParse(senkouBParam.ToString(), out int senkouB) && senkouB > 0)
                           senkouSpanBPeriod = senkouB;
                   }
               }

               // Only an overlay named exactly "Ichimoku" adds any series; any other name goes
               // straight to the modifier rebuild below.
               if (overlay.Name == "Ichimoku")
               {
                   var (ichimokuData, cloudSeries) = IndicatorManager.RequestIchimoku(times, highs, lows, closes, tenkanPeriod, kijunPeriod, senkouSpanBPeriod);
                   // An empty result must return here, because ichimokuData[^1] below would throw
                   // on an empty list.
                   if (ichimokuData.Count == 0)
                   {
                       MessageBox.Show($"No data calculated for {overlay.Name}!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                       return;
                   }

                   var ichimokuSeries = new Dictionary<string, XyDataSeries<DateTime, double>>
                   {
                       {"Tenkan-sen", new XyDataSeries<DateTime, double> { SeriesName = "Tenkan-sen" }},
                       {"Kijun-sen", new XyDataSeries<DateTime, double> { SeriesName = "Kijun-sen" }},
                       {"Senkou Span A", new XyDataSeries<DateTime, double> { SeriesName = "Senkou Span A" }},
                       {"Senkou Span B", new XyDataSeries<DateTime, double> { SeriesName = "Senkou Span B" }},
                       {"Chikou Span", new XyDataSeries<DateTime, double> { SeriesName = "Chikou Span" }}
                   };
                   // The returned cloud series is cleared so it ends up holding only the points
                   // appended in the loop below.
                   cloudSeries.Clear();

                   // Both strokes are transparent, so only the band fill between Span A and Span B
                   // shows.
                   var cloudRenderable = new FastBandRenderableSeries
                   {
                       Stroke = Colors.Transparent,
                       StrokeY1 = Colors.Transparent,
                       AntiAliasing = true
                   };

                   DateTime lastDate = ichimokuData[^1].Time;
                   // The cutoff is a fixed 26 days after the final entry's time and does not
                   // follow kijunPeriod; any entry later than that is skipped for all six series
                   // alike.
                   DateTime crosshairRangeEnd = lastDate.AddDays(26);

                   // Each tuple fans out to the five line series and the cloud, so every series
                   // gets the same set of timestamps.
                   foreach (var (time, tenkanSen, kijunSen, senkouSpanA, senkouSpanB, chikouSpan) in ichimokuData)
                   {
                       if (time > crosshairRangeEnd)
                           continue;
                       ichimokuSeries["Tenkan-sen"].Append(time, tenkanSen);
                       ichimokuSeries["Kijun-sen"].Append(time, kijunSen);
                       ichimokuSeries["Senkou Span A"].Append(time, senkouSpanA);
                       ichimokuSeries["Senkou Span B"].Append(time, senkouSpanB);
                       ichimokuSeries["Chikou Span"].Append(time, chikouSpan);
                       cloudSeries.Append(time, senkouSpanA, senkouSpanB);
                   }

                   var ichimokuColors = new Dictionary<string, Color>
                   {
                       { "Tenkan-sen", Colors.Red },
                       { "Kijun-sen", Colors.Blue },
                       { "Senkou Span A", Colors.Green },
                       { "Senkou Span B", Colors.Orange },
                       { "Chikou Span", Colors.White }
                   };

                   // If there is no X axis, or no Y axes at all, the series are given the id
                   // "DefaultAxisId".
                   var xAxisId = sciChart.XAxis?.Id ?? "DefaultAxisId";
                   var yAxisId = sciChart.YAxes.Any()
                       ? sciChart.YAxes.First().Id
                       : "DefaultAxisId";

                   // The "N" format writes the GUID as 32 hex digits with no hyphens, giving tags
                   // such as "iid:<32 hex>|Kijun-sen". When instanceId is null, the tags are left
                   // unset.
                   string tagPrefix = instanceId == null ? null : $"iid:{instanceId.Value:N}|";

                   foreach (var kvp in ichimokuSeries)
                   {
                       if (tagPrefix != null)
                           kvp.Value.Tag = tagPrefix + kvp.Key;

                       // The stroke colour is looked up by the same key, so a key added to
                       // ichimokuSeries without a matching entry in ichimokuColors would throw
                       // KeyNotFoundException.
                       var lineSeries = new FastLineRenderableSeries
                       {
                           DataSeries = kvp.Value,
                           Stroke = ichimokuColors[kvp.Key],
                           StrokeThickness = 2,
                           XAxisId = xAxisId,
                           YAxisId = yAxisId
                       };
                       sciChart.RenderableSeries.Add(lineSeries);
                   }

                   if (tagPrefix != null)
                       cloudSeries.Tag = tagPrefix + "Cloud";

                   // The cloud is added after the five lines, so it is the last of these series in
                   // RenderableSeries.
                   cloudRenderable.DataSeries = cloudSeries;
                   cloudRenderable.XAxisId = xAxisId;
                   cloudRenderable.YAxisId = yAxisId;
                   sciChart.RenderableSeries.Add(cloudRenderable);
               }

               // This runs whether or not anything was plotted. It copies the current group's
               // children into a new group, leaving out any modifier that is a RolloverModifier or
               // derives from one.
               var modGroup = sciChart.ChartModifier as ModifierGroup;
               if (modGroup != null)
               {
                   ModifierGroup safeModGroup = new ModifierGroup(
                       modGroup.ChildModifiers.Where(mod => !(mod is RolloverModifier)).ToArray()
                   );
                   safeModGroup.MouseEventGroup = "SharedCrosshair";
                   sciChart.ChartModifier = safeModGroup;
               }

               // The task is not awaited, so the method returns at once. After about 100 ms,
               // Dispatcher.Invoke moves back to the UI thread and replaces the whole modifier
               // group with a fresh set. The group built above is therefore in use only during
               // that delay.
               Task.Delay(100).ContinueWith(_ => Dispatcher.Invoke(() =>
               {
                   var newModifierGroup = new ModifierGroup(new IChartModifier[]
                   {
                new ZoomPanModifier { ReceiveHandledEvents = true },
                new MouseWheelZoomModifier(),
                new ZoomExtentsModifier(),
                new BoundedRolloverModifier
                {
                    ShowAxisLabels = true,
                    DrawVerticalLine = true,
                    ReceiveHandledEvents = true,
                    ShowTooltipOn = ShowTooltipOptions.MouseOver,
                    UseInterpolation = false,
                    SourceMode = SourceMode.AllVisibleSeries
                }
                   })
                   { MouseEventGroup = "SharedCrosshair" };
                   sciChart.ChartModifier = newModifierGroup;
                   sciChart.InvalidateElement();
               }));

               // This redraw runs right away, so the new series render before the delayed modifier
               // swap.
               sciChart.InvalidateElement();
           }



            /// <summary>
            /// The style is looked up once. The flag is set before the lookup, so a null result or
            /// an exception is also cached, and every later call returns that same null without
            /// trying again.
            /// </summary>
            private static Style GetCompactSubchartRolloverLabelStyle()
            {
                if (_compactSubchartRolloverLabelStyleResolved)
                {
                    return _compactSubchartRolloverLabelStyle;
                }

                _compactSubchartRolloverLabelStyleResolved = true;

                try
                {
                    Assembly chartAssembly = typeof(RolloverModifier).Assembly;
                    // The '+' form is the CLR name of a nested type; the dotted form is tried as a
                    // second choice.
                    Type labelType = chartAssembly.GetType("SciChart.Charting.ChartModifiers.RolloverModifier+RolloverLabel")
                                  ?? chartAssembly.GetType("SciChart.Charting.ChartModifiers.RolloverModifier.RolloverLabel");

                    if (labelType == null)
                    {
                        return null;
                    }

                    // The style sets padding to 4,2,4,2 and the font size to 11.
                    Style labelStyle = new Style(labelType);
                    labelStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(4, 2, 4, 2)));
                    labelStyle.Setters.Add(new Setter(Control.FontSizeProperty, 11.0));
                    _compactSubchartRolloverLabelStyle = labelStyle;
                    return labelStyle;
                }
                catch (Exception)
                {
                }

                return null;
            }

            /// <summary>
            /// This does nothing when the modifier is null or no compact style could be resolved.
            /// </summary>
            private static void ApplyCompactLabelStyle(RolloverModifier modifier)
            {
                if (modifier == null)
                {
                    return;
                }

                Style compactStyle = GetCompactSubchartRolloverLabelStyle();
                if (compactStyle == null)
                {
                    return;
                }

                try
                {
                    Type modifierType = modifier.GetType();
                    // The style goes onto the first writable property, in _rolloverStyleProperties
                    // order, that the modifier type exposes, and then the loop stops. Any
                    // exception is swallowed, which leaves the modifier's default label look.
                    foreach (string propertyName in _rolloverStyleProperties)
                    {
                        PropertyInfo styleProp = modifierType.GetProperty(propertyName);
                        if (styleProp != null && styleProp.CanWrite)
                        {
                            styleProp.SetValue(modifier, compactStyle);
                            break;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            /// <summary>
            /// Builds a sub-chart with zero margin and padding. Its modifier group uses the same
            /// "SharedCrosshair" mouse event group as the main chart, so mouse events are shared
            /// between them.
            /// </summary>
            private SciChartSurface InitializeSubChart()
            {
                var subChart = new SciChartSurface();
                subChart.Margin = new Thickness(0);
                subChart.Padding = new Thickness(0);

            var modifierGroup = new ModifierGroup();
            modifierGroup.MouseEventGroup = "SharedCrosshair";

            BoundedRolloverModifier subchartRolloverModifier = new BoundedRolloverModifier
            {
                ShowAxisLabels = true,
                DrawVerticalLine = true,
                ReceiveHandledEvents = true,
                ShowTooltipOn = ShowTooltipOptions.MouseOver,
                UseInterpolation = false,
                SourceMode = SourceMode.AllVisibleSeries
            };

            // The compact style is applied before the rollover modifier is added to the group.
            ApplyCompactLabelStyle(subchartRolloverModifier);

            modifierGroup.ChildModifiers.Add(subchartRolloverModifier);
            modifierGroup.ChildModifiers.Add(new ZoomPanModifier { ReceiveHandledEvents = true });
            modifierGroup.ChildModifiers.Add(new MouseWheelZoomModifier());
            modifierGroup.ChildModifiers.Add(new ZoomExtentsModifier());
            subChart.ChartModifier = modifierGroup;

            return subChart;
        }
        
        /// <summary>
        /// Returns a column or line series bound to dataSeries. Its colour, alpha and thickness
        /// come from the plot style, plus a conditional palette when one is configured.
        /// </summary>
        private SciChart.Charting.Visuals.RenderableSeries.IRenderableSeries CreateRenderableSeriesFromPlotStyle(
        SciChart.Charting.Model.DataSeries.XyDataSeries<DateTime, double> dataSeries,
        BrivaNex.Models.IndicatorFinalPlot plotStyle)
        {
            SciChart.Charting.Visuals.RenderableSeries.IRenderableSeries series = null;
            // The colour is worked out once and used by both branches below.
            Color baseColor = GetEffectiveColorForPlot(plotStyle, dataSeries);

            if (plotStyle is EnhancedPlot enhancedPlot)
            {
                switch (enhancedPlot.PlotStyle)
                {
                    // The column fill uses the base colour at full opacity; the transparency below
                    // changes only Stroke.
                    case PlotType.Histogram:
                        series = new SciChart.Charting.Visuals.RenderableSeries.FastColumnRenderableSeries
                        {
                            Fill = new System.Windows.Media.SolidColorBrush(baseColor)
                        };
                        break;
                    case PlotType.Line:
                    // Line, and any PlotType not listed here, falls back to a line series.
                    default:
                        series = new SciChart.Charting.Visuals.RenderableSeries.FastLineRenderableSeries();
                        break;
                }
                Color finalColor = baseColor;
                // Transparency is a percentage: alpha = 255 × (1 − T/100), truncated by the byte
                // cast. For example, T = 25 gives 191.25, which becomes 191, and T = 100 gives 0.
                // T = 0 keeps the base colour's own alpha.
                if (enhancedPlot.Transparency > 0)
                {
                    finalColor = Color.FromArgb(
                        (byte)(255 * (1.0 - (enhancedPlot.Transparency / 100.0))),
                        baseColor.R,
                        baseColor.G,
                        baseColor.B);
                }
                series.Stroke = finalColor;
                // This branch rounds, while the plain branch below truncates; for example, 1.6
                // becomes 2 here but 1 there.
                series.StrokeThickness = (int)Math.Round(enhancedPlot.LineThickness);
            }
            else
            {
                series = new SciChart.Charting.Visuals.RenderableSeries.FastLineRenderableSeries
                {
                    Stroke = baseColor,
                    StrokeThickness = (int)plotStyle.LineThickness
                };
            }

            series.DataSeries = dataSeries;
            // The palette is attached only when the mode is Conditional and ConditionalColors is
            // non-null; otherwise the single stroke colour is used.
            if (plotStyle.ColorMode == PlotColorMode.Conditional && plotStyle.ConditionalColors != null)
            {
                series.PaletteProvider = new BrivaNex.Charts.ConditionalColorPaletteProvider(plotStyle.ConditionalColors);
            }
            
            return series;
        }
        #endregion

    }
}
