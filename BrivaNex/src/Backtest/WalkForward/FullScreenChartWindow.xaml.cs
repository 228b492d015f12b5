/*
 * Shows a walk-forward run in a window with three SciChart surfaces: per-period train and test
 * profit/loss, cumulative train profit/loss, and cumulative test profit/loss. The constructor
 * stores the results and calls the three builders in turn, but only when the results are non-null.
 * Each builder reads the stored results, wipes its own chart's series and axes, then adds a
 * numeric X axis titled Period, a Y axis and blue (train) or green (test) line series. Test points
 * are placed one X step to the right of their train points, so each test value sits after the
 * window it was trained on. Escape or the close button closes the window.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SciChart.Charting.Visuals;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.Model;
using SciChart.Data.Model;

namespace BrivaNex.Backtest.WalkForward
{
    /// <summary>
    /// Interaction logic for FullScreenChartWindow.xaml
    /// </summary>
    public partial class FullScreenChartWindow : Window
    {
        private WalkForwardResults _results;
        
        public FullScreenChartWindow(WalkForwardResults results)
        {
            // InitializeComponent must run first, because it creates the named chart surfaces that
            // the builders below write into.
            InitializeComponent();
            _results = results;
            
            // Allow ESC key to close the window
            this.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Escape)
                    this.Close();
            };
            
            // With null results the three charts are left as the XAML defines them; the builders
            // themselves do not check for null.
            if (_results != null)
            {
                CreatePeriodPLChart();
                CreateCumulativeTrainPLChart();
                CreateCumulativeTestPLChart();
            }
        }
        
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        
        private void CreatePeriodPLChart()
        {
            // Clearing the series and both axis collections first means a second call rebuilds the
            // chart rather than stacking a second set of axes and lines.
            chartPeriodPL.RenderableSeries.Clear();
            chartPeriodPL.XAxes.Clear();
            chartPeriodPL.YAxes.Clear();
            
            // Count the periods
            int periodCount = _results.PeriodResults.Count;
            
            // Configure axes with fixed range
            chartPeriodPL.XAxes.Add(new NumericAxis 
            { 
                AxisTitle = "Period",
                VisibleRange = new SciChart.Data.Model.DoubleRange(-0.5, periodCount + 0.5)
            });
            
            chartPeriodPL.YAxes.Add(new NumericAxis 
            { 
                AxisTitle = "Profit/Loss"
            });
            
            // Create data series for train and test P&L
            var trainSeries = new XyDataSeries<double, double> { SeriesName = "Train P&L" };
            var testSeries = new XyDataSeries<double, double> { SeriesName = "Test P&L" };
            
            // Add data points by period index
            foreach (var period in _results.PeriodResults)
            {
                // The train value goes at PeriodIndex and the test value at PeriodIndex + 1. With
                // PeriodIndex 0, 1, 2 the train points land at x = 0, 1, 2 and the test points at
                // x = 1, 2, 3, all inside the fixed X range of -0.5 to 3.5 that three periods
                // give.
                trainSeries.Append(period.PeriodIndex, period.TrainProfitLoss);
                testSeries.Append(period.PeriodIndex + 1, period.TestProfitLoss);
            }
            
            // Add line series for train P&L (blue)
            chartPeriodPL.RenderableSeries.Add(new FastLineRenderableSeries 
            { 
                DataSeries = trainSeries,
                Stroke = System.Windows.Media.Colors.Blue,
                StrokeThickness = 2
            });
            
            // Add line series for test P&L (green)
            chartPeriodPL.RenderableSeries.Add(new FastLineRenderableSeries 
            { 
                DataSeries = testSeries,
                Stroke = System.Windows.Media.Colors.Green,
                StrokeThickness = 2
            });
            
            // Add legend
            chartPeriodPL.ChartModifier = new ModifierGroup(
                new LegendModifier
                {
                    ShowLegend = true,
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Top,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(10)
                }
            );
        }
        
        private void CreateCumulativeTrainPLChart()
        {
            chartCumulativeTrainPL.RenderableSeries.Clear();
            chartCumulativeTrainPL.XAxes.Clear();
            chartCumulativeTrainPL.YAxes.Clear();
            
            // Use same X-axis range as other charts
            int periodCount = _results.CumulativeTestPL.Count;
            
            // The X range comes from the count of CumulativeTestPL rather than CumulativeTrainPL,
            // so both cumulative charts get the same fixed window of -0.5 to count + 0.5.
            chartCumulativeTrainPL.XAxes.Add(new NumericAxis 
            { 
                AxisTitle = "Period",
                VisibleRange = new SciChart.Data.Model.DoubleRange(-0.5, periodCount + 0.5)
            });
            
            chartCumulativeTrainPL.YAxes.Add(new NumericAxis { AxisTitle = "Cumulative P&L" });
            
            // Add cumulative train P&L data
            var data = new XyDataSeries<double, double> { SeriesName = "Cumulative Train P&L" };
            for (int i = 0; i < _results.CumulativeTrainPL.Count; i++)
            {
                // With three entries the points fall at x = 0, 1, 2, the same positions as the
                // train line on the period chart.
                data.Append(i, _results.CumulativeTrainPL[i]); // Start at 0 to match other charts
            }
            
            // No legend modifier is set on this chart in code, unlike the period chart, so the
            // series name is not shown by this method.
            chartCumulativeTrainPL.RenderableSeries.Add(new FastLineRenderableSeries 
            { 
                DataSeries = data,
                Stroke = System.Windows.Media.Colors.Blue,
                StrokeThickness = 2
            });
        }
        
        private void CreateCumulativeTestPLChart()
        {
            chartCumulativeTestPL.RenderableSeries.Clear();
            chartCumulativeTestPL.XAxes.Clear();
            chartCumulativeTestPL.YAxes.Clear();
            
            // Use same X-axis range as other charts
            int periodCount = _results.CumulativeTestPL.Count;
            
            chartCumulativeTestPL.XAxes.Add(new NumericAxis 
            { 
                AxisTitle = "Period",
                VisibleRange = new SciChart.Data.Model.DoubleRange(-0.5, periodCount + 0.5)
            });
            
            chartCumulativeTestPL.YAxes.Add(new NumericAxis { AxisTitle = "Cumulative P&L" });
            
            // Add cumulative test P&L data - Start at index 1 to align with period results
            var data = new XyDataSeries<double, double> { SeriesName = "Cumulative Test P&L" };
            for (int i = 0; i < _results.CumulativeTestPL.Count; i++)
            {
                // With three entries the points fall at x = 1, 2, 3, so the last one sits 0.5
                // inside the right edge of the -0.5 to 3.5 range.
                data.Append(i + 1, _results.CumulativeTestPL[i]); // Start at 1 to match PeriodIndex + 1
            }
            
            chartCumulativeTestPL.RenderableSeries.Add(new FastLineRenderableSeries 
            { 
                DataSeries = data,
                Stroke = System.Windows.Media.Colors.Green,
                StrokeThickness = 2
            });
        }
    }
}
