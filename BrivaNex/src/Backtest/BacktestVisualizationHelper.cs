/*
 * Builds WPF visuals for a backtest result: SciChart surfaces for the equity curve, the underwater
 * curve and a score gauge, Canvas drawings for a monthly profit heatmap and a trade P&L histogram,
 * and a bordered metric card. Each public method creates a new control, fills it from its
 * arguments and returns it, and keeps no state between calls. Colors come from the shared
 * ChartTheme palette. Private helpers compute cumulative equity points, bucket trade profits, and
 * pick cell, text and gauge colors. When their data is missing, the underwater, heatmap and
 * distribution methods return an empty control of the set size rather than null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Annotations;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Data.Model;


namespace BrivaNex.Backtest
{
    /// <summary>
    /// Helper class for backtest visualization components
    /// </summary>
    public static class BacktestVisualizationHelper
    {
        /// <summary>
        /// Chart theme for backtest visualizations
        /// </summary>
        public static class ChartTheme
        {
            /// <summary>
            /// Shared palette. BackgroundColor fills every surface and canvas. GridColor draws the
            /// gauge track and the card border. NeutralColor draws the drawdown overlay and
            /// zero-valued heatmap cells.
            /// </summary>
            public static readonly Color BackgroundColor = Color.FromRgb(250, 250, 250);
            public static readonly Color GridColor = Color.FromRgb(240, 240, 240);
            public static readonly Color EquityLineColor = Color.FromRgb(52, 152, 219);
            public static readonly Color PositiveColor = Color.FromRgb(39, 174, 96);
            public static readonly Color NegativeColor = Color.FromRgb(192, 57, 43);
            public static readonly Color NeutralColor = Color.FromRgb(127, 140, 141);
        }

        /// <summary>
        /// Creates an interactive SciChart visualization for equity curve with drawdown overlay
        /// </summary>
        /// <param name="result">Backtest result</param>
        /// <returns>SciChart SciChartSurface with equity curve visualization</returns>
        public static SciChartSurface CreateEquityCurveChart(BacktestResult result)
        {
            // Each call builds a new 350 px high surface, so the returned chart can be placed in
            // one visual tree without clashing with other calls.
            var chart = new SciChartSurface
            {
                Height = 350,
                Background = new SolidColorBrush(ChartTheme.BackgroundColor)
            };

            // Configure axes
            var xAxis = new DateTimeAxis
            {
                GrowBy = new DoubleRange(0.05, 0.05),
                TextFormatting = "dd/MM/yy",
                DrawMajorBands = false,
                DrawMajorGridLines = false,
                DrawMinorGridLines = false
            };

            // GrowBy adds 5% padding at both ends so the curve's extremes stay off the edges. "F0"
            // shows whole-number labels.
            var yAxis = new NumericAxis
            {
                GrowBy = new DoubleRange(0.05, 0.05),
                TextFormatting = "F0",
                DrawMajorBands = false,
                DrawMajorGridLines = false,
                DrawMinorGridLines = false
            };

            // Both the equity line and the drawdown overlay use this single Y axis, so they are
            // plotted on the same scale.
            chart.XAxis = xAxis;
            chart.YAxis = yAxis;

            // Create equity curve data
            var equityData = CalculateEquityCurveData(result);
            // Points arrive in time order from CalculateEquityCurveData: the starting budget
            // first, then one point per closed trade.
            var equitySeries = new XyDataSeries<DateTime, double>();

            foreach (var point in equityData)
            {
                equitySeries.Append(point.Time, point.Value);
            }

            // The equity line is drawn at twice the drawdown line's thickness so it stands out as
            // the main series.
            var equityLine = new FastLineRenderableSeries
            {
                DataSeries = equitySeries,
                Stroke = ChartTheme.EquityLineColor,
                StrokeThickness = 2
            };

            chart.RenderableSeries.Add(equityLine);

            // Add drawdown overlay if available
            if (result.EquityCurveAnalysis?.EquityCurveData?.Any() == true)
            {
                // Drawdown values come from EquityCurveAnalysis, not from the points computed
                // above, so the two series can have different timestamps.
                var drawdownSeries = new XyDataSeries<DateTime, double>();
                
                foreach (var point in result.EquityCurveAnalysis.EquityCurveData)
                {
                    drawdownSeries.Append(point.Time, point.Drawdown);
                }

                var drawdownLine = new FastLineRenderableSeries
                {
                    DataSeries = drawdownSeries,
                    Stroke = ChartTheme.NeutralColor,
                    StrokeThickness = 1
                };

                chart.RenderableSeries.Add(drawdownLine);
            }

            return chart;
        }

        /// <summary>
        /// Creates underwater curve visualization
        /// </summary>
        /// <param name="result">Backtest result</param>
        /// <returns>SciChart SciChartSurface with underwater curve</returns>
        public static SciChartSurface CreateUnderwaterCurveChart(BacktestResult result)
        {
            // Builds the same axis setup as the equity chart on a shorter 250 px surface. Without
            // an underwater curve, only the empty axes are returned.
            var chart = new SciChartSurface
            {
                Height = 250,
                Background = new SolidColorBrush(ChartTheme.BackgroundColor)
            };

            // Configure axes
            var xAxis = new DateTimeAxis
            {
                GrowBy = new DoubleRange(0.05, 0.05),
                TextFormatting = "dd/MM/yy",
                DrawMajorBands = false,
                DrawMajorGridLines = false,
                DrawMinorGridLines = false
            };

            var yAxis = new NumericAxis
            {
                GrowBy = new DoubleRange(0.05, 0.05),
                TextFormatting = "F0",
                DrawMajorBands = false,
                DrawMajorGridLines = false,
                DrawMinorGridLines = false
            };

            chart.XAxis = xAxis;
            chart.YAxis = yAxis;

            // Create underwater data
            if (result.RiskMetrics?.UnderwaterCurve?.Any() == true)
            {
                // Each point's Drawdown becomes the Y value at its Time.
                var underwaterSeries = new XyDataSeries<DateTime, double>();

                foreach (var point in result.RiskMetrics.UnderwaterCurve)
                {
                    underwaterSeries.Append(point.Time, point.Drawdown);
                }

                // The mountain series fills the area under the drawdown line with translucent red
                // (alpha 100 of 255) and outlines it in NegativeColor.
                var underwaterLine = new FastMountainRenderableSeries
                {
                    DataSeries = underwaterSeries,
                    Fill = new SolidColorBrush(Color.FromArgb(100, 231, 76, 60)),
                    Stroke = ChartTheme.NegativeColor,
                    StrokeThickness = 1
                };

                chart.RenderableSeries.Add(underwaterLine);
            }

            return chart;
        }

        /// <summary>
        /// Creates monthly performance heatmap
        /// </summary>
        /// <param name="result">Backtest result</param>
        /// <returns>Canvas with heatmap visualization</returns>
        public static Canvas CreateMonthlyHeatmap(BacktestResult result)
        {
            // Grid layout: a 50 px year-label column, twelve 45 px month columns, a 10 px gap,
            // then a 65 px year-total column. Each year takes a 25 px row.
            var canvas = new Canvas
            {
                Width = 700,
                Height = 200,
                Background = new SolidColorBrush(ChartTheme.BackgroundColor)
            };

            // With no monthly data, the bare 700×200 canvas is returned.
            if (result.TimeAnalysis?.MonthlyPL?.Any() != true)
                return canvas;

            var monthlyData = result.TimeAnalysis.MonthlyPL;
            // Keys are expected as "yyyy-MM". Appending "-01" makes each key a parsable date so
            // its year can be taken. Distinct years, sorted ascending, become rows from the top
            // down.
            var years = monthlyData.Keys.Select(k => DateTime.Parse(k + "-01").Year).Distinct().OrderBy(y => y).ToList();
            var months = Enumerable.Range(1, 12).ToList();

            // Create heatmap grid
            double cellWidth = 45;
            double cellHeight = 25;
            // maxAbsValue is passed to GetHeatmapColor, but that method picks a color by sign
            // only, so cells share three fixed colors whatever their size.
            double maxAbsValue = monthlyData.Values.Max(v => Math.Abs(v));

            // Draw years as rows
            for (int y = 0; y < years.Count; y++)
            {
                // Row y sits at y*25 px. For example, the third year (y=2) starts at 50 px.
                int year = years[y];
                
                // Year label
                var yearLabel = new TextBlock
                {
                    Text = year.ToString(),
                    FontSize = 12,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Colors.Black)
                };
                Canvas.SetLeft(yearLabel, 5);
                Canvas.SetTop(yearLabel, y * cellHeight + 5);
                canvas.Children.Add(yearLabel);

                // Month cells
                double yearTotal = 0;
                for (int m = 0; m < months.Count; m++)
                {
                    int month = months[m];
                    // Builds the lookup key in the same "yyyy-MM" form. Months not in the
                    // dictionary leave a blank cell and add nothing to the year total.
                    string key = $"{year:D4}-{month:D2}";
                    
                    if (monthlyData.ContainsKey(key))
                    {
                        double value = monthlyData[key];
                        yearTotal += value;
                        
                        Color cellColor = GetHeatmapColor(value, maxAbsValue);
                        
                        var cellRect = new Rectangle
                        {
                            Width = cellWidth,
                            Height = cellHeight,
                            Fill = new SolidColorBrush(cellColor),
                            Stroke = new SolidColorBrush(Colors.White),
                            StrokeThickness = 1
                        };
                        // Column x starts at 50 + m*45. March (m=2), for example, starts at 140
                        // px.
                        Canvas.SetLeft(cellRect, 50 + m * cellWidth);
                        Canvas.SetTop(cellRect, y * cellHeight);
                        canvas.Children.Add(cellRect);

                        // Month value label
                        var valueLabel = new TextBlock
                        {
                            Text = value.ToString("F0"),
                            FontSize = 10,
                            Foreground = new SolidColorBrush(GetTextColor(cellColor)),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center
                        };
                        // Canvas ignores HorizontalAlignment and VerticalAlignment on its
                        // children, so these fixed offsets (-10 px, -8 px from the cell center)
                        // place the label near the middle.
                        Canvas.SetLeft(valueLabel, 50 + m * cellWidth + cellWidth / 2 - 10);
                        Canvas.SetTop(valueLabel, y * cellHeight + cellHeight / 2 - 8);
                        canvas.Children.Add(valueLabel);
                    }
                }

                // Year total cell
                Color yearColor = GetHeatmapColor(yearTotal, maxAbsValue);
                var yearTotalCell = new Rectangle
                {
                    Width = cellWidth + 20,
                    Height = cellHeight,
                    Fill = new SolidColorBrush(yearColor),
                    Stroke = new SolidColorBrush(Colors.White),
                    StrokeThickness = 2
                };
                // The total column starts at 50 + 12*45 + 10 = 600 px, after all twelve month
                // columns and a 10 px gap.
                Canvas.SetLeft(yearTotalCell, 50 + 12 * cellWidth + 10);
                Canvas.SetTop(yearTotalCell, y * cellHeight);
                canvas.Children.Add(yearTotalCell);

                // Year total label
                var yearTotalLabel = new TextBlock
                {
                    Text = yearTotal.ToString("F0"),
                    FontSize = 11,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(GetTextColor(yearColor)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The label is placed at 600 + 65/2 - 15 = 617.5 px, near the center of the total
                // cell.
                Canvas.SetLeft(yearTotalLabel, 50 + 12 * cellWidth + 10 + (cellWidth + 20) / 2 - 15);
                Canvas.SetTop(yearTotalLabel, y * cellHeight + cellHeight / 2 - 8);
                canvas.Children.Add(yearTotalLabel);
            }

            // Month headers
            for (int m = 0; m < 12; m++)
            {
                // The year 2000 is only a carrier for the month number. "MMM" gives the
                // abbreviated month name in the current culture.
                var monthLabel = new TextBlock
                {
                    Text = new DateTime(2000, m + 1, 1).ToString("MMM"),
                    FontSize = 10,
                    Foreground = new SolidColorBrush(Colors.Black)
                };
                Canvas.SetLeft(monthLabel, 50 + m * cellWidth + cellWidth / 2 - 10);
                // Month headers sit 5 px below the last year row, so they move down as more years
                // are drawn.
                Canvas.SetTop(monthLabel, years.Count * cellHeight + 5);
                canvas.Children.Add(monthLabel);
            }

            // "Year Total" header
            var totalHeader = new TextBlock
            {
                Text = "Year Total",
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Colors.Black)
            };
            // The header starts at 615 px, 15 px into the year-total column.
            Canvas.SetLeft(totalHeader, 50 + 12 * cellWidth + 10 + 5);
            Canvas.SetTop(totalHeader, years.Count * cellHeight + 5);
            canvas.Children.Add(totalHeader);

            return canvas;
        }

        /// <summary>
        /// Creates performance gauge visualization using SciChart
        /// </summary>
        /// <param name="value">Value to display (0-100)</param>
        /// <param name="max">Maximum value</param>
        /// <param name="title">Gauge title</param>
        /// <returns>SciChart SciChartSurface with gauge</returns>
        public static SciChartSurface CreatePerformanceGaugeChart(double value, double max = 100, string title = "Performance Score")
        {
            // Draws a 280-degree arc with both axes hidden. A light track is drawn first, and a
            // colored arc on top covers the part proportional to value/max.
            var chart = new SciChartSurface
            {
                Width = 200,
                Height = 200,
                Background = new SolidColorBrush(ChartTheme.BackgroundColor)
            };

            // Configure axes (collapsed)
            var xAxis = new NumericAxis
            {
                Visibility = Visibility.Collapsed,
                DrawMajorBands = false,
                DrawMajorGridLines = false,
                DrawMinorGridLines = false
            };

            var yAxis = new NumericAxis
            {
                Visibility = Visibility.Collapsed,
                DrawMajorBands = false,
                DrawMajorGridLines = false,
                DrawMinorGridLines = false
            };

            chart.XAxis = xAxis;
            chart.YAxis = yAxis;

            // Create gauge background
            var backgroundSeries = new XyDataSeries<double, double>();
            // The filled part of the arc, from the start angle up to the value's angle
            var valueSeries = new XyDataSeries<double, double>();
            int segments = 100;
            // Angles run from -140 to 140 degrees. Since cos(±140°) ≈ -0.77, the gap in the arc
            // faces the negative X side.
            double startAngle = -140;
            double angleRange = 140 - startAngle;
            // For example, value 50 and max 100 give -140 + 0.5*280 = 0 degrees, the point (1, 0)
            // at the middle of the arc.
            double currentAngle = startAngle + (value / max) * angleRange;

            for (int i = 0; i <= segments; i++)
            {
                // With 100 segments, the 101 points are 2.8 degrees apart, placed on the unit
                // circle by cos and sin of the angle in radians.
                double angle = startAngle + (i / (double)segments) * angleRange;
                double x = Math.Cos(angle * Math.PI / 180);
                double y = Math.Sin(angle * Math.PI / 180);
                
                // Only points up to the value's angle go into the colored arc. Value 0 gives a
                // single point, and value ≥ max gives the full arc.
                if (angle <= currentAngle)
                    valueSeries.Append(x, y);
                
                backgroundSeries.Append(x, y);
            }

            var gaugeLine = new FastLineRenderableSeries
            {
                DataSeries = backgroundSeries,
                Stroke = ChartTheme.GridColor,
                StrokeThickness = 8
            };

            // The track is added before the value arc, so the colored arc is drawn over it.
            chart.RenderableSeries.Add(gaugeLine);
            // The arc color comes from the raw value through GetGaugeColor's thresholds, not from
            // value/max.
            chart.RenderableSeries.Add(new FastLineRenderableSeries
            {
                DataSeries = valueSeries,
                Stroke = GetGaugeColor(value),
                StrokeThickness = 8
            });

            return chart;
        }

        /// <summary>
        /// Creates trade analysis visualization
        /// </summary>
        /// <param name="result">Backtest result</param>
        /// <returns>Canvas with trade distribution chart</returns>
        public static Canvas CreateTradeDistributionChart(BacktestResult result)
        {
            // Histogram of trade profits on a fixed 400×300 canvas. Bars share a baseline at 250
            // px.
            var canvas = new Canvas
            {
                Width = 400,
                Height = 300,
                Background = new SolidColorBrush(ChartTheme.BackgroundColor)
            };

            if (result.SpotTrades?.Any() != true)
                return canvas;

            // Trades without ProfitLoss are dropped here. CreatePLBuckets reads ProfitLoss.Value
            // and depends on this filter.
            var trades = result.SpotTrades.Where(t => t.ProfitLoss.HasValue).ToList();
            if (!trades.Any()) return canvas;

            // Create P&L distribution histogram
            var plBuckets = CreatePLBuckets(trades);
            // The fullest bucket sets the scale: its bar is 200 px tall, and the other bars are
            // scaled in proportion.
            var maxCount = plBuckets.Values.Max();
            
            double barWidth = 30;
            double barSpacing = 5;
            double chartHeight = 200;
            int barIndex = 0;

            // Buckets are drawn left to right by ascending start value, one every 35 px (30 px bar
            // plus 5 px gap).
            foreach (var bucket in plBuckets.OrderBy(kvp => kvp.Key))
            {
                double barHeight = (bucket.Value / (double)maxCount) * chartHeight;
                // The color depends on the bucket's start value. A bucket that starts below zero
                // is red even if it reaches into profit.
                Color barColor = bucket.Key < 0 ? ChartTheme.NegativeColor : ChartTheme.PositiveColor;

                var bar = new Rectangle
                {
                    Width = barWidth,
                    Height = barHeight,
                    Fill = new SolidColorBrush(barColor),
                    Stroke = new SolidColorBrush(Colors.White),
                    StrokeThickness = 1
                };
                Canvas.SetLeft(bar, barIndex * (barWidth + barSpacing));
                // The top is 250 - barHeight, so every bar ends at y = 250. A bar with count 0 has
                // zero height.
                Canvas.SetTop(bar, chartHeight - barHeight + 50);
                canvas.Children.Add(bar);

                // Bar label
                var barLabel = new TextBlock
                {
                    Text = bucket.Key.ToString("F0"),
                    FontSize = 9,
                    Foreground = new SolidColorBrush(Colors.Black),
                    RenderTransform = new RotateTransform(45)
                };
                Canvas.SetLeft(barLabel, barIndex * (barWidth + barSpacing) + barWidth / 2);
                // Labels show the rounded bucket start. They sit at 260 px, 10 px below the
                // baseline, rotated 45 degrees about their top-left corner.
                Canvas.SetTop(barLabel, chartHeight + 60);
                canvas.Children.Add(barLabel);

                barIndex++;
            }

            // Title
            var title = new TextBlock
            {
                Text = "Trade P&L Distribution",
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Colors.Black)
            };
            // The title is added last, so it is drawn above any bar that reaches into the top of
            // the canvas.
            Canvas.SetLeft(title, 10);
            Canvas.SetTop(title, 10);
            canvas.Children.Add(title);

            return canvas;
        }

        /// <summary>
        /// Creates performance metrics card
        /// </summary>
        /// <param name="title">Metric title</param>
        /// <param name="value">Metric value</param>
        /// <param name="subtitle">Additional info</param>
        /// <param name="backgroundColor">Background color</param>
        /// <returns>Border holding the styled metric card</returns>
        public static Border CreatePerformanceCard(string title, string value, string subtitle = "", Color? backgroundColor = null)
        {
            // Builds a StackPanel card wrapped in a rounded Border. The Border gives the 1 px
            // outline and 15 px padding, and the panel holds the text blocks.
            var card = new StackPanel
            {
                Background = new SolidColorBrush(backgroundColor ?? Colors.White),
                Margin = new Thickness(5),
                MinWidth = 150,
                MinHeight = 80
            };

            // Card border
            var border = new Border
            {
                BorderBrush = new SolidColorBrush(ChartTheme.GridColor),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(15),
                Child = card
            };

            // Title
            var titleBlock = new TextBlock
            {
                Text = title,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Colors.Gray),
                Margin = new Thickness(0, 0, 0, 5)
            };

            // Value
            var valueBlock = new TextBlock
            {
                Text = value,
                FontSize = 24,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Colors.Black),
                HorizontalAlignment = HorizontalAlignment.Center
            };

            // Subtitle if provided
            if (!string.IsNullOrEmpty(subtitle))
            {
                // Added before the title and value, so when present the subtitle appears at the
                // top of the stack.
                var subtitleBlock = new TextBlock
                {
                    Text = subtitle,
                    FontSize = 10,
                    Foreground = new SolidColorBrush(Colors.Gray),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 5, 0, 0)
                };
                card.Children.Add(subtitleBlock);
            }

            card.Children.Add(titleBlock);
            card.Children.Add(valueBlock);

            // The Border, with the card as its Child, is returned, so callers place the outline
            // and content as one element.
            return border;
        }

        #region Private Methods

        /// <summary>
        /// Builds a cumulative equity curve. It starts at the quote budget at the first candle, and
        /// each closed trade's P&amp;L is added in exit-time order. For example, budget 1000 with
        /// trades of +50 then -20 gives 1000, 1050, 1030.
        /// </summary>
        private static List<(DateTime Time, double Value)> CalculateEquityCurveData(BacktestResult result)
        {
            var points = new List<(DateTime, double)>();
            
            // Starting point
            double currentEquity = result.StartingQuoteBudget;
            points.Add((result.FirstCandleTime, currentEquity));

            // Sort trades by exit time
            var sortedTrades = result.SpotTrades
                .Where(t => t.ExitTime.HasValue)
                .OrderBy(t => t.ExitTime)
                .ToList();

            foreach (var trade in sortedTrades)
            {
                // A closed trade with no ProfitLoss adds 0, giving a flat step at its exit time.
                currentEquity += trade.ProfitLoss.GetValueOrDefault();
                // The Where filter above ensures ExitTime has a value here.
                points.Add((trade.ExitTime!.Value, currentEquity));
            }

            return points;
        }

        /// <summary>
        /// Returns green for profit, red for loss and grey for exactly zero. The magnitude argument
        /// is not used.
        /// </summary>
        private static Color GetHeatmapColor(double value, double maxAbsValue)
        {
            if (value > 0)
                return ChartTheme.PositiveColor;
            if (value < 0)
                return ChartTheme.NegativeColor;
            return ChartTheme.NeutralColor;
        }

        /// <summary>
        /// Uses the 0.299/0.587/0.114 luma weights. For example, PositiveColor (39,174,96) gives
        /// about 124.7 and gets white text, while NeutralColor (127,140,141) gives about 136.2 and
        /// gets black text.
        /// </summary>
        private static Color GetTextColor(Color backgroundColor)
        {
            // Calculate luminance
            double luminance = (0.299 * backgroundColor.R + 0.587 * backgroundColor.G + 0.114 * backgroundColor.B);
            return luminance > 128 ? Colors.Black : Colors.White;
        }

        /// <summary>
        /// Lower bounds are inclusive and checked from the top down: 80 is green, 79.9 yellow, 60
        /// yellow, 40 orange, and anything under 40 red.
        /// </summary>
        private static Color GetGaugeColor(double value)
        {
            if (value >= 80) return Color.FromRgb(46, 204, 113);  // Green
            if (value >= 60) return Color.FromRgb(241, 196, 15);  // Yellow
            if (value >= 40) return Color.FromRgb(230, 126, 34);  // Orange
            return Color.FromRgb(231, 76, 60);  // Red
        }

        /// <summary>
        /// Splits the P&amp;L range into equal-width buckets keyed by their start value and counts
        /// the trades in each. For example, values -30, 10 and 50 give 3 buckets of width 26.67
        /// starting at -30, -3.33 and 23.33, with one trade in each.
        /// </summary>
        private static Dictionary<double, int> CreatePLBuckets(List<Trade> trades)
        {
            var buckets = new Dictionary<double, int>();
            var plValues = trades.Select(t => t.ProfitLoss!.Value).ToList();
            
            var minValue = plValues.Min();
            var maxValue = plValues.Max();
            // There are never more buckets than trades, so with few trades no bucket is forced to
            // stay empty just to reach 20.
            int bucketCount = Math.Min(20, trades.Count); // At most 20 buckets
            var bucketSize = (maxValue - minValue) / bucketCount;

            for (int i = 0; i < bucketCount; i++)
            {
                // Every bucket is seeded with a zero count, so empty buckets still appear as
                // zero-height bars.
                double bucketStart = minValue + i * bucketSize;
                buckets[bucketStart] = 0;
            }

            foreach (var value in plValues)
            {
                int bucketIndex = (int)((value - minValue) / bucketSize);
                // The maximum value maps to index bucketCount exactly. The clamp folds it into the
                // last bucket; in the example, 50 gives index 3, which becomes 2.
                bucketIndex = Math.Min(bucketIndex, bucketCount - 1); // Ensure last value goes to last bucket
                // The start is computed with the same expression used for seeding, so the double
                // key matches the seeded entry exactly.
                double bucketStart = minValue + bucketIndex * bucketSize;
                buckets[bucketStart]++;
            }

            return buckets;
        }

        #endregion
    }
}
