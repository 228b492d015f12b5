/*
 * Builds the chart axes: a date-category X axis and an auto-ranging numeric Y axis for the main
 * chart, and themed versions of both for sub-charts. Sub-chart Y axes also get a compact, centred
 * title style. That style is built once by reflection from the SciChart assembly and then shared
 * by every axis that receives it. Both X-axis builders take the same margin arguments, so a main
 * chart and a sub-chart built with the same values get the same left and right padding.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using SciChart.Charting.Visuals.Axes;
using SciChart.Data.Model;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Charting.Visuals.Annotations;
using SciChart.Charting.Model.DataSeries;
using BrivaNex.Models;

namespace BrivaNex.Charts
{
    public static class AxisFactory
    {
        private static Style _subchartTitleStyle;
        /// <summary>
        /// Set to true before the build is tried, so a missing type or a failed build is remembered
        /// and never retried. GetSubchartTitleStyle then keeps returning null, and the single
        /// shared Style stays unbuilt.
        /// </summary>
        private static bool _subchartTitleStyleResolved;
        /// <summary>
        /// GrowBy reads this as a fraction of the data range, so 0.1 adds about a tenth. It also
        /// sets the top and bottom padding of both Y-axis builders.
        /// </summary>
        private const double DefaultRightMarginPercentage = 0.1;

        private static Style GetSubchartTitleStyle()
        {
            if (_subchartTitleStyleResolved)
            {
                return _subchartTitleStyle;
            }

            _subchartTitleStyleResolved = true;

            try
            {
                // The title control type is looked up by full name in the assembly that defines
                // NumericAxis, because a Style needs a target type. A null result leaves axes with
                // their default title look.
                Type titleType = typeof(NumericAxis).Assembly.GetType("SciChart.Charting.Visuals.Axes.LabelProviders.AxisTitle");
                if (titleType == null)
                {
                    return null;
                }

                Style style = new Style(titleType);
                style.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center));
                style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
                style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0)));
                // Written as 11.0 because FontSize holds a double, and a boxed int in a Setter is
                // not accepted for it; the same applies to MinHeight below.
                style.Setters.Add(new Setter(Control.FontSizeProperty, 11.0));
                style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
                style.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 0.0));
                _subchartTitleStyle = style;
                return style;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void ApplyTitleStyle(NumericAxis axis)
        {
            if (axis == null)
            {
                return;
            }

            Style style = GetSubchartTitleStyle();
            if (style == null)
            {
                return;
            }

            try
            {
                // The property is found on the axis's runtime type and set only when it exists and
                // is writable. Otherwise, or if setting throws, the axis keeps its own title
                // style.
                PropertyInfo titleStyleProperty = axis.GetType().GetProperty("TitleStyle");
                if (titleStyleProperty != null && titleStyleProperty.CanWrite)
                {
                    titleStyleProperty.SetValue(axis, style);
                }
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// 创建主图X轴
        /// </summary>
        public static CategoryDateTimeAxis CreateMainXAxis(bool isForwardIndicatorActive = false, double rightMarginPercentage = DefaultRightMarginPercentage)
        {
            // 如果正向指标激活，使用30%的右侧空白
            double actualRightMargin = isForwardIndicatorActive ? 0.3 : rightMarginPercentage;
            
            // When the flag is set, rightMarginPercentage is ignored. GrowBy adds 5% of the range
            // on the left and actualRightMargin on the right: with 200 bars and the flag set, that
            // is about 10 bars of room before the first bar and 60 after the last. AutoRange.Once
            // fits the range a single time, after which zoom and pan are left alone.
            var xAxis = new CategoryDateTimeAxis
            {
                AutoRange = SciChart.Charting.Visuals.Axes.AutoRange.Once,
                GrowBy = new DoubleRange(0.05, actualRightMargin),
                DrawMajorBands = false,
                DrawMajorGridLines = false,
                DrawMinorGridLines = false,
                TextFormatting = "yy-MM-dd HH:mm"
            };
            
            return xAxis;
        }
        
        public static NumericAxis CreateMainYAxis()
        {
            var yAxis = new NumericAxis
            {
                AutoRange = SciChart.Charting.Visuals.Axes.AutoRange.Always,
                GrowBy = new DoubleRange(DefaultRightMarginPercentage, DefaultRightMarginPercentage),
                DrawMajorBands = false
            };
            
            return yAxis;
        }

        /// <summary>
        /// 创建子图X轴
        /// </summary>
        public static CategoryDateTimeAxis CreateXAxis(bool isForwardIndicatorActive = false, double rightMarginPercentage = DefaultRightMarginPercentage)
        {
            // 如果正向指标激活，使用30%的右侧空白
            double actualRightMargin = isForwardIndicatorActive ? 0.3 : rightMarginPercentage;
            
            // Uses the same padding rule as CreateMainXAxis, including the fixed 0.3 when the flag
            // is set. No AutoRange or label format is set here, so the library defaults apply; the
            // label colour comes from the theme.
            var xAxis = new CategoryDateTimeAxis
            {
                DrawMajorBands = false,
                DrawMajorGridLines = false,
                DrawMinorGridLines = false,
                GrowBy = new DoubleRange(0.05, actualRightMargin), // 使用实际的右侧空白比例
                Foreground = ThemeManager.GetChartElementColor("XAxisLabel"),
                Visibility = Visibility.Visible
            };
            
            return xAxis;
        }
        
        /// <summary>
        /// 创建Y轴
        /// </summary>
        public static NumericAxis CreateYAxis(string axisTitle, string axisId = null)
        {
            var yAxis = new NumericAxis
            {
                AutoRange = SciChart.Charting.Visuals.Axes.AutoRange.Always,
                AxisTitle = axisTitle,
                GrowBy = new DoubleRange(DefaultRightMarginPercentage, DefaultRightMarginPercentage),
                DrawMajorBands = false,
                DrawMajorGridLines = false,
                DrawMinorGridLines = false,
                Foreground = ThemeManager.GetChartElementColor("YAxisLabel"),
                Visibility = Visibility.Visible
            };

            // A null, empty or whitespace-only axisId leaves the axis with its default Id.
            if (!string.IsNullOrWhiteSpace(axisId))
            {
                yAxis.Id = axisId;
            }

            ApplyTitleStyle(yAxis);
            
            return yAxis;
        }
    }
} 
