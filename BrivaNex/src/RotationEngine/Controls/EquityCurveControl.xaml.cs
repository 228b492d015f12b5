/*
 * Draws an equity curve on a set of WPF canvases. SetData stores the series and starting capital
 * and redraws. The same full redraw runs again on load and on every resize, because all positions
 * come from the canvas's current pixel size. DrawChart clears the canvases, pads the value range,
 * and maps each point's date and equity to x and y. It then adds the grid, axis labels,
 * start/current/drawdown markers and the return and drawdown text. Drawdown is computed twice: as
 * a fraction to place the marker and as a percentage for the text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace BrivaNex.RotationEngine.Controls
{
    public partial class EquityCurveControl : UserControl
    {
        /// <summary>
        /// The series is read as time-ordered. The first and last entries serve as the start and
        /// end dates for the x scale and labels.
        /// </summary>
        private List<(DateTime Date, double Equity)> _equityData;
        /// <summary>
        /// Used only as the baseline for the total return text.
        /// </summary>
        private double _initialCapital;

        public EquityCurveControl()
        {
            InitializeComponent();
            SizeChanged += OnSizeChanged;
            Loaded += OnLoaded;
        }

        /// <summary>
        /// If SetData ran before layout, the canvas had no size and nothing was drawn, so the first
        /// real draw often happens here.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_equityData != null && _equityData.Count > 0)
            {
                DrawChart();
            }
        }

        public void SetData(List<(DateTime Date, double Equity)> equityData, double initialCapital)
        {
            _equityData = equityData;
            _initialCapital = initialCapital;
            // This draws immediately. If the control is not laid out yet, the drawing is deferred
            // to the Loaded or SizeChanged handlers.
            DrawChart();
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_equityData != null && _equityData.Count > 0)
            {
                DrawChart();
            }
        }

        private void DrawChart()
        {
            // A single point gives no line or time span, so fewer than two points clears the chart
            // and its text.
            if (_equityData == null || _equityData.Count < 2)
            {
                ClearChart();
                return;
            }

            // Every draw rebuilds all shapes from scratch, so repeated resizes never stack old
            // lines and labels.
            ChartCanvas.Children.Clear();
            GridCanvas.Children.Clear();
            YAxisCanvas.Children.Clear();
            XAxisCanvas.Children.Clear();

            // Canvas dimensions
            double width = ChartCanvas.ActualWidth;
            double height = ChartCanvas.ActualHeight;

            // Before layout, ActualWidth and ActualHeight are 0. Returning here leaves the
            // canvases empty and the text labels unchanged until a later redraw.
            if (width <= 0 || height <= 0) return;

            // Calculate min/max with padding
            double minEquity = _equityData.Min(d => d.Equity);
            double maxEquity = _equityData.Max(d => d.Equity);
            double equityRange = maxEquity - minEquity;
            
            // Adds 5% of the range above and below so the extremes don't touch the canvas edge.
            // For example, equity 100000..120000 gives padding 1000 and an axis of 99000..121000.
            // A flat curve has no range, so it is padded by 5% of its value (at least 1) instead.
            double padding = equityRange > 0
                ? equityRange * 0.05 // 5% padding
                : Math.Max(Math.Abs(maxEquity) * 0.05, 1);
            minEquity = minEquity - padding;
            maxEquity = maxEquity + padding;
            // The range is recomputed after padding so the y mapping spans the padded axis, not
            // the raw data.
            equityRange = maxEquity - minEquity;

            // Calculate X scale (time)
            var startDate = _equityData.First().Date;
            var endDate = _equityData.Last().Date;
            var totalDays = (endDate - startDate).TotalDays;

            // Draw grid lines and axis labels
            DrawGridAndAxes(width, height, minEquity, maxEquity);

            // Create polyline for equity curve
            var polyline = new Polyline
            {
                Stroke = Brushes.LimeGreen,
                StrokeThickness = 2,
                StrokeLineJoin = PenLineJoin.Round
            };

            var points = new PointCollection();
            foreach (var data in _equityData)
            {
                // x is the fraction of elapsed days times the width. In a 30-day series on a
                // 600-pixel canvas, day 15 maps to x = 300.
                double x = ((data.Date - startDate).TotalDays / totalDays) * width;
                // Canvas y grows downward, so the value fraction is subtracted from the height. On
                // axis 99000..121000 with height 220, equity 110000 gives 0.5 × 220 = 110, so y =
                // 110.
                double y = height - ((data.Equity - minEquity) / equityRange) * height;
                
                points.Add(new Point(x, y));
            }

            polyline.Points = points;
            ChartCanvas.Children.Add(polyline);

            // Mark start point
            AddMarker(points.First(), Brushes.Green, "Start");
            
            // Mark current point
            AddMarker(points.Last(), Brushes.Gold, "Current");

            // Calculate and mark max drawdown point
            MarkMaxDrawdown(width, height, minEquity, equityRange);

            // Update info panel
            UpdateInfoPanel();

            // Update date labels
            StartDateLabel.Text = $"Start: {startDate:MMM dd, yyyy}";
            EndDateLabel.Text = $"End: {endDate:MMM dd, yyyy}";
        }

        private void DrawGridAndAxes(double width, double height, double minValue, double maxValue)
        {
            var range = maxValue - minValue;
            var numYLines = 5;
            
            // Draw Y-axis grid lines and labels
            for (int i = 0; i <= numYLines; i++)
            {
                // Six lines (i from 0 to 5) split the height into five bands, with the top at
                // maxValue. For 99000..121000 the labels step down by 4400, from 121000 to 99000.
                double yPos = height * i / numYLines;
                double value = maxValue - (range * i / numYLines);
                
                // Grid line
                var gridLine = new Line
                {
                    X1 = 0,
                    Y1 = yPos,
                    X2 = width,
                    Y2 = yPos,
                    Stroke = Brushes.DarkGray,
                    StrokeThickness = 0.5,
                    StrokeDashArray = new DoubleCollection { 2, 2 }
                };
                GridCanvas.Children.Add(gridLine);
                
                // Y-axis label
                var yLabel = new TextBlock
                {
                    Text = FormatCurrency(value),
                    Foreground = Brushes.White,
                    FontSize = 10,
                    TextAlignment = TextAlignment.Right
                };
                // Measure fills in DesiredSize so the label can be centred vertically on its grid
                // line before it is positioned.
                yLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                // Anchoring to the right edge right-aligns every label against the chart, whatever
                // its text width.
                Canvas.SetRight(yLabel, 5);
                Canvas.SetTop(yLabel, yPos - (yLabel.DesiredSize.Height / 2));
                YAxisCanvas.Children.Add(yLabel);
            }
            
            // Draw X-axis time labels and grid lines
            DrawXAxisLabels(width, height);
        }

        private void DrawXAxisLabels(double width, double height)
        {
            if (_equityData == null || _equityData.Count < 2) return;
            
            var startDate = _equityData.First().Date;
            var endDate = _equityData.Last().Date;
            var totalDays = (endDate - startDate).TotalDays;
            
            // Show up to 6 time labels
            var numLabels = Math.Min(6, _equityData.Count);
            
            for (int i = 0; i < numLabels; i++)
            {
                var position = (double)i / (numLabels - 1);
                var x = width * position;
                // Label dates are evenly spaced in time between the first and last dates, not
                // taken from the data points. With 6 labels they fall at 0, 20, 40, 60, 80 and 100
                // percent of the span.
                var date = startDate.AddDays(totalDays * position);
                
                // Vertical grid line
                if (i > 0 && i < numLabels - 1) // Skip first and last to avoid clutter
                {
                    var gridLine = new Line
                    {
                        X1 = x,
                        Y1 = 0,
                        X2 = x,
                        Y2 = height,
                        Stroke = Brushes.DarkGray,
                        StrokeThickness = 0.5,
                        StrokeDashArray = new DoubleCollection { 2, 2 }
                    };
                    GridCanvas.Children.Add(gridLine);
                }
                
                // Time label
                var timeLabel = new TextBlock
                {
                    Text = date.ToString("MMM dd"),
                    Foreground = Brushes.White,
                    FontSize = 10
                };
                timeLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                // Shifting by half the measured width centres each date label on its x position.
                Canvas.SetLeft(timeLabel, x - (timeLabel.DesiredSize.Width / 2));
                Canvas.SetTop(timeLabel, 2);
                XAxisCanvas.Children.Add(timeLabel);
            }
        }

        private void AddMarker(Point point, Brush color, string tooltip)
        {
            var marker = new Ellipse
            {
                Width = 8,
                Height = 8,
                Fill = color,
                Stroke = Brushes.White,
                StrokeThickness = 1,
                ToolTip = tooltip
            };

            // Offsetting by half the 8-pixel size centres the ellipse on the curve point.
            Canvas.SetLeft(marker, point.X - 4);
            Canvas.SetTop(marker, point.Y - 4);
            ChartCanvas.Children.Add(marker);
        }

        private void MarkMaxDrawdown(double width, double height, double minEquity, double equityRange)
        {
            if (_equityData == null || _equityData.Count < 2) return;

            // Here drawdown is a fraction (0.15 means 15%), unlike the percentage used in
            // UpdateInfoPanel.
            double maxDrawdown = 0;
            double runningMax = _equityData[0].Equity;
            int maxDrawdownIndex = 0;

            for (int i = 1; i < _equityData.Count; i++)
            {
                if (_equityData[i].Equity > runningMax)
                {
                    runningMax = _equityData[i].Equity;
                }

                // Drawdown is measured from the highest equity seen so far. A peak of 120000
                // followed by 102000 gives (120000 - 102000) / 120000 = 0.15.
                double drawdown = (runningMax - _equityData[i].Equity) / runningMax;
                if (drawdown > maxDrawdown)
                {
                    maxDrawdown = drawdown;
                    maxDrawdownIndex = i;
                }
            }

            // Dips of 1% or less get no marker, which avoids a dot on every small wobble.
            if (maxDrawdown > 0.01) // Only mark if drawdown > 1%
            {
                var point = _equityData[maxDrawdownIndex];
                var startDate = _equityData.First().Date;
                var endDate = _equityData.Last().Date;
                var totalDays = (endDate - startDate).TotalDays;

                // This uses the same x/y mapping as DrawChart, so the red marker sits exactly on
                // the curve.
                double x = ((point.Date - startDate).TotalDays / totalDays) * width;
                double y = height - ((point.Equity - minEquity) / equityRange) * height;

                var marker = new Ellipse
                {
                    Width = 8,
                    Height = 8,
                    Fill = Brushes.Red,
                    Stroke = Brushes.White,
                    StrokeThickness = 1,
                    ToolTip = $"Max Drawdown: {maxDrawdown:P1}"
                };

                Canvas.SetLeft(marker, x - 4);
                Canvas.SetTop(marker, y - 4);
                ChartCanvas.Children.Add(marker);
            }
        }

        private void UpdateInfoPanel()
        {
            if (_equityData == null || _equityData.Count == 0) return;

            // Calculate total return
            double finalEquity = _equityData.Last().Equity;
            // The return is a percentage of starting capital. An initial 100000 and a final 112500
            // give 12.5, shown as "Return: 12.5%".
            double totalReturn = (finalEquity - _initialCapital) / _initialCapital * 100;

            // Calculate max drawdown
            double maxDrawdown = 0;
            double runningMax = _equityData[0].Equity;
            
            // The loop starts at the first point, whose drawdown is 0. The result matches
            // MarkMaxDrawdown's value scaled by 100.
            foreach (var data in _equityData)
            {
                if (data.Equity > runningMax)
                {
                    runningMax = data.Equity;
                }
                
                double drawdown = (runningMax - data.Equity) / runningMax * 100;
                if (drawdown > maxDrawdown)
                {
                    maxDrawdown = drawdown;
                }
            }

            ReturnText.Text = $"Return: {totalReturn:F1}%";
            DrawdownText.Text = $"Max DD: {maxDrawdown:F1}%";
        }

        /// <summary>
        /// This also blanks the return, drawdown and date text, unlike the early return on a
        /// zero-size canvas.
        /// </summary>
        private void ClearChart()
        {
            ChartCanvas.Children.Clear();
            GridCanvas.Children.Clear();
            YAxisCanvas.Children.Clear();
            XAxisCanvas.Children.Clear();
            ReturnText.Text = "";
            DrawdownText.Text = "";
            StartDateLabel.Text = "";
            EndDateLabel.Text = "";
        }

        private string FormatCurrency(double value)
        {
            // Values use Indian units, with 1 crore = 10,000,000 and 1 lakh = 100,000. So
            // 12,000,000 shows as ₹1.2Cr, 2,500,000 as ₹25.0L and 45,300 as ₹45K. Values below
            // 1000, including negatives, print as whole rupees.
            if (value >= 10000000) // 1 Crore
            {
                return $"₹{value / 10000000:F1}Cr";
            }
            else if (value >= 100000) // 1 Lakh
            {
                return $"₹{value / 100000:F1}L";
            }
            else if (value >= 1000) // 1 Thousand
            {
                return $"₹{value / 1000:F0}K";
            }
            else
            {
                return $"₹{value:F0}";
            }
        }
    }
}
