/*
 * Builds a scatter renderable series for a signal data series, choosing the point marker's shape,
 * size and colours from a signal name carried in the series tag. The signal name is the text after
 * the last " - " in the tag, so any prefix before that separator does not change the style. Names
 * like HiLiteUp_p_n or HiLiteDown_p_n are split into a direction, a pattern number that picks the
 * shape and a second number that picks the colour. Other names are matched exactly against a fixed
 * set of entry, exit and HiLite cases. Every path returns a new series bound to the given data
 * series and axis ids, with a fresh marker instance created on each call.
 */
using System;
using System.Linq;
using System.Windows.Media;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Charting.Visuals.PointMarkers;
using SciChart.Charting.Visuals.Axes;

namespace BrivaNex.Charts
{
    /// <summary>
    /// Holds no fields, so each result depends only on the arguments of that call.
    /// </summary>
    public static class ScatterSeriesFactory
    {
        /// <summary>
        /// Create overlay scatter series with appropriate styling based on signal type
        /// </summary>
        public static XyScatterRenderableSeries CreateOverlayScatterSeries<T>(
            XyDataSeries<T, double> seriesData,
            string xAxisId,
            string yAxisId,
            Color? plotColor = null) where T : IComparable
        {
            // A string Tag takes precedence over SeriesName, and a Tag of any other type is
            // ignored. One of the two must yield a non-null string, because the next line calls
            // Contains on it.
            var tag = seriesData.Tag as string ?? seriesData.SeriesName;
            // For "Strategy A - Sub - HiLiteUp_2_3", LastIndexOf finds the last separator and the
            // + 3 skips its three characters, giving "HiLiteUp_2_3". A tag without " - " is used
            // whole.
            var signalType = tag.Contains(" - ") ? tag.Substring(tag.LastIndexOf(" - ") + 3) : tag;
            
            // Handle HiLite signals with pattern-, direction-, and payne-specific styling
            if (signalType.StartsWith("HiLiteUp_") || signalType.StartsWith("HiLiteDown_"))
            {
                // For example, "HiLiteDown_3_1" splits into ["HiLiteDown", "3", "1"].
                var parts = signalType.Split('_');
                // Only names with exactly three parts are decoded here. "HiLiteUp_2" or
                // "HiLiteUp_2_3_x" skip this block, match no case in the switch below, and get the
                // default dot.
                if (parts.Length == 3)
                {
                    // The StartsWith test above guarantees that parts[0] is either "HiLiteUp" or
                    // "HiLiteDown", so any name that is not up is down.
                    var isUp = parts[0] == "HiLiteUp";
                    // The second and third parts must be integer text. int.Parse throws
                    // FormatException otherwise, for example on "HiLiteUp_a_1", and this method
                    // does not catch it.
                    var pattern = int.Parse(parts[1]);
                    // The third number selects only the colour. For up signals 1 is green, 2 blue,
                    // 3 cyan and any other value yellow. For down signals 1 is red, 2 orange, 3
                    // magenta and any other value purple. So "HiLiteUp_2_3" gets a cyan square.
                    var payne = int.Parse(parts[2]);
                    
                    // Determine color based on direction and Payne filter
                    var markerColor = isUp ? 
                        (payne == 1 ? Colors.Green : payne == 2 ? Colors.Blue : payne == 3 ? Colors.Cyan : Colors.Yellow) :
                        (payne == 1 ? Colors.Red : payne == 2 ? Colors.Orange : payne == 3 ? Colors.Magenta : Colors.Purple);
                    
                    // Create appropriate marker
                    IPointMarker marker;
                    // The shape depends on direction and pattern together. Every shape except the
                    // down pattern 3 cross is filled with markerColor and outlined in 2px white.
                    if (isUp)
                    {
                        // Up arrows
                        switch (pattern)
                        {
                            // Up pattern 1 is an 18px upright triangle, the same marker the
                            // default case uses for unknown pattern numbers.
                            case 1:
                                marker = new TrianglePointMarker
                                {
                                    Width = 18,
                                    Height = 18,
                                    Fill = markerColor,
                                    Stroke = Colors.White,
                                    StrokeThickness = 2
                                };
                                break;
                            // In both directions the square is drawn at 16px, 2px smaller than the
                            // 18px shapes, which keeps its apparent size close to theirs.
                            case 2:
                                marker = new SquarePointMarker
                                {
                                    Width = 16,
                                    Height = 16,
                                    Fill = markerColor,
                                    Stroke = Colors.White,
                                    StrokeThickness = 2
                                };
                                break;
                            // Up patterns 3 and 4 are both ellipses, told apart only by size (18px
                            // against 20px) and by the colour from the third number.
                            case 3:
                                marker = new EllipsePointMarker
                                {
                                    Width = 18,
                                    Height = 18,
                                    Fill = markerColor,
                                    Stroke = Colors.White,
                                    StrokeThickness = 2
                                };
                                break;
                            case 4:
                                marker = new EllipsePointMarker
                                {
                                    Width = 20, // Larger for LiteUp
                                    Height = 20,
                                    Fill = markerColor,
                                    Stroke = Colors.White,
                                    StrokeThickness = 2
                                };
                                break;
                            // Any pattern outside 1 to 4, including 0 or a negative number, falls
                            // back to the pattern 1 triangle.
                            default:
                                marker = new TrianglePointMarker
                                {
                                    Width = 18,
                                    Height = 18,
                                    Fill = markerColor,
                                    Stroke = Colors.White,
                                    StrokeThickness = 2
                                };
                                break;
                        }
                    }
                    else
                    {
                        // Down arrows
                        switch (pattern)
                        {
                            // Down pattern 1 uses the same upright TrianglePointMarker as up
                            // pattern 1, so only the colour family shows the direction.
                            case 1:
                                marker = new TrianglePointMarker
                                {
                                    Width = 18,
                                    Height = 18,
                                    Fill = markerColor,
                                    Stroke = Colors.White,
                                    StrokeThickness = 2
                                };
                                break;
                            case 2:
                                marker = new SquarePointMarker
                                {
                                    Width = 16,
                                    Height = 16,
                                    Fill = markerColor,
                                    Stroke = Colors.White,
                                    StrokeThickness = 2
                                };
                                break;
                            case 3:
                                // The cross has no fill, so markerColor goes to Stroke, and the
                                // 3px line keeps the thin shape visible.
                                marker = new CrossPointMarker
                                {
                                    Width = 18,
                                    Height = 18,
                                    Stroke = markerColor,
                                    StrokeThickness = 3
                                };
                                break;
                            // Down pattern 4 is an upright triangle enlarged to 20px, unlike the
                            // 18px triangles of down pattern 1 and the default case.
                            case 4:
                                marker = new TrianglePointMarker
                                {
                                    Width = 20, // Larger for LiteDown
                                    Height = 20,
                                    Fill = markerColor,
                                    Stroke = Colors.White,
                                    StrokeThickness = 2
                                };
                                break;
                            default:
                                marker = new TrianglePointMarker
                                {
                                    Width = 18,
                                    Height = 18,
                                    Fill = markerColor,
                                    Stroke = Colors.White,
                                    StrokeThickness = 2
                                };
                                break;
                        }
                    }

                    // The caller's data series and axis ids are passed through unchanged.
                    // plotColor is not used anywhere on this decoded HiLite path.
                    var pattHiLitePureSeries = new XyScatterRenderableSeries
                    {
                        DataSeries = seriesData,
                        PointMarker = marker,
                        XAxisId = xAxisId,
                        YAxisId = yAxisId
                    };
                    
                    return pattHiLitePureSeries;
                }
            }
            
            // Default styling for unknown signal types or HiLite signals
            // Use direction-specific styling for multipliers too
            switch (signalType)
            {
                // Long position markers
                case "LongEntry":
                    // Long entry and long exit share LimeGreen and differ by shape and size: a
                    // 12px triangle for the entry and a 10px square for the exit.
                    var longColor = Colors.LimeGreen;
                    var longMarker = new TrianglePointMarker
                    {
                        Width = 12,
                        Height = 12,
                        Fill = longColor,
                        Stroke = Colors.White,
                        StrokeThickness = 1
                    };
                    return new XyScatterRenderableSeries
                    {
                        DataSeries = seriesData,
                        PointMarker = longMarker,
                        XAxisId = xAxisId,
                        YAxisId = yAxisId
                    };
                    
                case "LongExit":
                    var longExitColor = Colors.LimeGreen;
                    var longExitMarker = new SquarePointMarker
                    {
                        Width = 10,
                        Height = 10,
                        Fill = longExitColor,
                        Stroke = Colors.White,
                        StrokeThickness = 1
                    };
                    return new XyScatterRenderableSeries
                    {
                        DataSeries = seriesData,
                        PointMarker = longExitMarker,
                        XAxisId = xAxisId,
                        YAxisId = yAxisId
                    };

                // Short position markers  
                case "ShortEntry":
                    var shortColor = Colors.Red;
                    // The short entry mirrors the long entry in red, using a downward
                    // InvertedTrianglePointMarker of the same 12px size.
                    var shortMarker = new InvertedTrianglePointMarker
                    {
                        Width = 12,
                        Height = 12,
                        Fill = shortColor,
                        Stroke = Colors.White,
                        StrokeThickness = 1
                    };
                    return new XyScatterRenderableSeries
                    {
                        DataSeries = seriesData,
                        PointMarker = shortMarker,
                        XAxisId = xAxisId,
                        YAxisId = yAxisId
                    };
                    
                case "ShortExit":
                    var shortExitColor = Colors.Red;
                    // The cross marker takes its colour from Stroke alone, so red is set there
                    // with a 2px line instead of a fill.
                    var shortExitMarker = new CrossPointMarker
                    {
                        Width = 10,
                        Height = 10,
                        Stroke = shortExitColor,
                        StrokeThickness = 2
                    };
                    return new XyScatterRenderableSeries
                    {
                        DataSeries = seriesData,
                        PointMarker = shortExitMarker,
                        XAxisId = xAxisId,
                        YAxisId = yAxisId
                    };

                // Multiplier signals - direction-specific colors
                case "LongEntrySignal":
                    // The "Signal" variants are 14px for entries and 9px for exits, and the filled
                    // ones use a dark green outline instead of white.
                    var longEntryMarker = new TrianglePointMarker
                    {
                        Width = 14,
                        Height = 14,
                        Fill = Colors.Green,
                        Stroke = Colors.DarkGreen,
                        StrokeThickness = 1
                    };
                    return new XyScatterRenderableSeries
                    {
                        DataSeries = seriesData,
                        PointMarker = longEntryMarker,
                        XAxisId = xAxisId,
                        YAxisId = yAxisId
                    };
                    
                case "ShortEntrySignal":
                    // The transparent fill leaves only the 2px red outline visible, which sets
                    // this short entry apart from the solid long entry.
                    var shortEntryMarker = new InvertedTrianglePointMarker
                    {
                        Width = 14,
                        Height = 14,
                        Fill = Colors.Transparent,  // Hollow marker
                        Stroke = Colors.Red,        // Hollow border
                        StrokeThickness = 2
                    };
                    return new XyScatterRenderableSeries
                    {
                        DataSeries = seriesData,
                        PointMarker = shortEntryMarker,
                        XAxisId = xAxisId,
                        YAxisId = yAxisId
                    };
                    
                case "LongExitSignal":
                    // A long exit signal is a 9px hollow red downward triangle: ShortEntrySignal's
                    // look at a smaller size with a thinner 1.5px line.
                    var longExitSignalMarker = new InvertedTrianglePointMarker
                    {
                        Width = 9,
                        Height = 9,
                        Fill = Colors.Transparent,  // Hollow marker
                        Stroke = Colors.Red,        // Hollow border
                        StrokeThickness = 1.5
                    };
                    return new XyScatterRenderableSeries
                    {
                        DataSeries = seriesData,
                        PointMarker = longExitSignalMarker,
                        XAxisId = xAxisId,
                        YAxisId = yAxisId
                    };
                    
                case "ShortExitSignal":
                    // A short exit signal is a 9px solid green upward triangle, a smaller copy of
                    // the LongEntrySignal marker.
                    var shortExitSignalMarker = new TrianglePointMarker
                    {
                        Width = 9,
                        Height = 9,
                        Fill = Colors.Green,
                        Stroke = Colors.DarkGreen,
                        StrokeThickness = 1
                    };
                    return new XyScatterRenderableSeries
                    {
                        DataSeries = seriesData,
                        PointMarker = shortExitSignalMarker,
                        XAxisId = xAxisId,
                        YAxisId = yAxisId
                    };

                // HiLite signals
                case "HiLiteUp":
                    // A bare "HiLiteUp" with no underscore suffix lands here and not in the
                    // decoded block, which requires the "HiLiteUp_" prefix. Its style matches the
                    // decoded up pattern 1 with colour number 1.
                    var hiLiteUpColor = Colors.Green;
                    var hiLiteUpMarker = new TrianglePointMarker
                    {
                        Width = 18,
                        Height = 18,
                        Fill = hiLiteUpColor,
                        Stroke = Colors.White,
                        StrokeThickness = 2
                    };
                    return new XyScatterRenderableSeries
                    {
                        DataSeries = seriesData,
                        PointMarker = hiLiteUpMarker,
                        XAxisId = xAxisId,
                        YAxisId = yAxisId
                    };
                    
                case "HiLiteDown":
                    var hiLiteDownColor = Colors.Red;
                    // A bare "HiLiteDown" is drawn as an inverted triangle, unlike decoded down
                    // patterns 1 and 4, which use upright triangles.
                    var hiLiteDownMarker = new InvertedTrianglePointMarker
                    {
                        Width = 18,
                        Height = 18,
                        Fill = hiLiteDownColor,
                        Stroke = Colors.White,
                        StrokeThickness = 2
                    };
                    return new XyScatterRenderableSeries
                    {
                        DataSeries = seriesData,
                        PointMarker = hiLiteDownMarker,
                        XAxisId = xAxisId,
                        YAxisId = yAxisId
                    };

                // Case labels compare by exact, case-sensitive string equality, so "longentry", or
                // "LongEntry" with a trailing space, also ends up here.
                default:
                    // Any unmatched signal type gets a small 6px dot, grey unless a plot colour is
                    // given. This includes HiLite tags with the wrong number of parts.
                    var defaultColor = plotColor ?? Colors.Gray;
                    var defaultMarker = new EllipsePointMarker
                    {
                        Width = 6,
                        Height = 6,
                        Fill = defaultColor,
                        Stroke = Colors.White,
                        StrokeThickness = 1
                    };
                    return new XyScatterRenderableSeries
                    {
                        DataSeries = seriesData,
                        PointMarker = defaultMarker,
                        XAxisId = xAxisId,
                        YAxisId = yAxisId
                    };
            }
        }
    }
}
