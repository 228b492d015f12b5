/*
 * Manages a WPF Grid that stacks a main SciChart surface above up to three indicator subcharts,
 * with a 5-pixel draggable GridSplitter row between each pair. Charts sit on even rows (main on
 * row 0, subcharts on 2, 4 and 6) and splitters on odd rows. Every layout change therefore
 * rebuilds RowDefinitions from scratch and reassigns Grid.Row values. The Setup methods grow the
 * stack by one chart; the Delete methods dispose a subchart, drop it from SubCharts and rebuild
 * the layout for one fewer. RemoveIndicatorSubchart picks the Delete method from a count supplied
 * by the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SciChart.Charting.Visuals;

public class ChartLayoutManager
{
    /// <summary>
    /// Lower bounds in device-independent pixels for chart rows; once a star row reaches its floor,
    /// WPF stops shrinking it and the other star rows give up the space instead.
    /// </summary>
    private const double MinSubchartHeight = 90;
    private const double MinMainChartHeight = 120;

    public Grid ChartGrid { get; }
    /// <summary>
    /// May be null, in which case every method skips it; only DeleteSingleSubplot collapses it, and
    /// every other layout change makes it visible.
    /// </summary>
    public UIElement ChartSplitter { get; set; }
    public SciChartSurface MainChart { get; set; }
    /// <summary>
    /// Ordered top to bottom. Only the Delete methods modify this list; the Setup methods never add
    /// to it.
    /// </summary>
    public List<SciChartSurface> SubCharts { get; set; }

    /// <summary>
    /// Cleared by each Delete method and reassigned by the two- and three-subplot deletes; the
    /// Setup methods create local splitters instead.
    /// </summary>
    private GridSplitter splitter1;
    private GridSplitter splitter2;
    private GridSplitter splitter3;

    public ChartLayoutManager(
        Grid chartGrid,
        UIElement chartSplitter,
        SciChartSurface mainChart,
        List<SciChartSurface> subCharts
    )
    {
        ChartGrid = chartGrid;
        ChartSplitter = chartSplitter;
        MainChart = mainChart;
        SubCharts = subCharts;
    }

    /// <summary>
    /// Builds rows 0 and 2 at 1* each with a 5 px row between, so 405 px of grid leaves 400, giving
    /// 200 each. The main chart is not re-added and keeps its Grid.Row (0 by default); only the new
    /// subchart is added to Children.
    /// </summary>
    public void SetupLayoutForOneSubchart(SciChartSurface newSubChart)
    {
        // Children keep their attached Grid.Row values across this clear, so each chart must land
        // on a row index that exists in the rebuilt set.
        ChartGrid.RowDefinitions.Clear();

        ChartGrid.RowDefinitions.Add(
            new RowDefinition
            {
                Height = new GridLength(1, GridUnitType.Star),
                MinHeight = MinMainChartHeight,
            }
        );

        ChartGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(5) });

        ChartGrid.RowDefinitions.Add(
            new RowDefinition
            {
                Height = new GridLength(1, GridUnitType.Star),
                MinHeight = MinSubchartHeight,
            }
        );

        // Stretching both ways makes the splitter fill its 5 px row, so a vertical drag resizes
        // the star rows above and below it.
        GridSplitter splitter1 = new GridSplitter
        {
            Height = 5,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = Brushes.Gray,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        Grid.SetRow(splitter1, 1);
        ChartGrid.Children.Add(splitter1);

        Grid.SetRow(newSubChart, 2);
        ChartGrid.Children.Add(newSubChart);

        if (ChartSplitter != null)
        {
            ChartSplitter.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Rebuilds as 2*:1*:1*, giving the main chart half the chart height and each subchart a
    /// quarter. existingSubChart is only moved to row 2, not added, so it must already be in
    /// Children; newSubChart is added at the bottom, row 4.
    /// </summary>
    public void SetupLayoutForTwoSubcharts(SciChartSurface newSubChart, SciChartSurface existingSubChart)
    {
        ChartGrid.RowDefinitions.Clear();

        ChartGrid.RowDefinitions.Add(
            new RowDefinition
            {
                Height = new GridLength(2, GridUnitType.Star),
                MinHeight = MinMainChartHeight,
            }
        );
        ChartGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(5) });
        ChartGrid.RowDefinitions.Add(
            new RowDefinition
            {
                Height = new GridLength(1, GridUnitType.Star),
                MinHeight = MinSubchartHeight,
            }
        );
        ChartGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(5) });
        ChartGrid.RowDefinitions.Add(
            new RowDefinition
            {
                Height = new GridLength(1, GridUnitType.Star),
                MinHeight = MinSubchartHeight,
            }
        );

        GridSplitter splitter1 = new GridSplitter
        {
            Height = 5,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = Brushes.Gray,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        Grid.SetRow(splitter1, 1);
        ChartGrid.Children.Add(splitter1);

        GridSplitter splitter2 = new GridSplitter
        {
            Height = 5,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = Brushes.Gray,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        Grid.SetRow(splitter2, 3);
        ChartGrid.Children.Add(splitter2);

        Grid.SetRow(existingSubChart, 2);
        Grid.SetRow(newSubChart, 4);
        ChartGrid.Children.Add(newSubChart);

        if (ChartSplitter != null)
        {
            ChartSplitter.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Rebuilds as 3*:1*:1*:1*. For example, 615 px minus 15 px of splitters leaves 600, giving
    /// 300/100/100/100. If a subchart would drop under 90 px, its MinHeight wins and the other rows
    /// shrink.
    /// </summary>
    public void SetupLayoutForThreeSubcharts(SciChartSurface newSubChart, SciChartSurface subChart1, SciChartSurface subChart2)
    {
        ChartGrid.RowDefinitions.Clear();

        ChartGrid.RowDefinitions.Add(
            new RowDefinition
            {
                Height = new GridLength(3, GridUnitType.Star),
                MinHeight = MinMainChartHeight,
            }
        );
        ChartGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(5) });
        ChartGrid.RowDefinitions.Add(
            new RowDefinition
            {
                Height = new GridLength(1, GridUnitType.Star),
                MinHeight = MinSubchartHeight,
            }
        );
        ChartGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(5) });
        ChartGrid.RowDefinitions.Add(
            new RowDefinition
            {
                Height = new GridLength(1, GridUnitType.Star),
                MinHeight = MinSubchartHeight,
            }
        );
        ChartGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(5) });
        ChartGrid.RowDefinitions.Add(
            new RowDefinition
            {
                Height = new GridLength(1, GridUnitType.Star),
                MinHeight = MinSubchartHeight,
            }
        );

        GridSplitter splitter1 = new GridSplitter
        {
            Height = 5,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = Brushes.Gray,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        Grid.SetRow(splitter1, 1);
        ChartGrid.Children.Add(splitter1);

        GridSplitter splitter2 = new GridSplitter
        {
            Height = 5,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = Brushes.Gray,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        Grid.SetRow(splitter2, 3);
        ChartGrid.Children.Add(splitter2);

        GridSplitter splitter3 = new GridSplitter
        {
            Height = 5,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = Brushes.Gray,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        Grid.SetRow(splitter3, 5);
        ChartGrid.Children.Add(splitter3);

        Grid.SetRow(subChart1, 2);
        Grid.SetRow(subChart2, 4);
        Grid.SetRow(newSubChart, 6);
        ChartGrid.Children.Add(newSubChart);

        if (ChartSplitter != null)
        {
            ChartSplitter.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Takes no index and removes SubCharts[0], then returns the grid to a single full-height row
    /// holding only the main chart. With an empty list it returns before touching the layout.
    /// </summary>
    public void DeleteSingleSubplot()
    {
        if (SubCharts.Count == 0)
        {
            // No subcharts to delete
            return;
        }

        var chartToRemove = SubCharts[0];
        // Detaches the chart from the visual tree before disposing it, then removes it from the
        // list so SubCharts matches what is on screen.
        ChartGrid.Children.Remove(chartToRemove);
        chartToRemove?.Dispose();
        SubCharts.RemoveAt(0);

        // Remove splitters
        foreach (var splitter in ChartGrid.Children.OfType<GridSplitter>().ToList())
        {
            ChartGrid.Children.Remove(splitter);
        }
        splitter1 = splitter2 = splitter3 = null;

        // Set main chart to fill the entire grid and hide the ChartSplitter
        ChartGrid.RowDefinitions.Clear();
        // This single row has no MinHeight, so the main chart can shrink freely. WPF clamps any
        // child whose Grid.Row is larger into this last row.
        ChartGrid.RowDefinitions.Add(new RowDefinition
        {
            Height = new GridLength(1, GridUnitType.Star),
        });

        // Resets both row and span so the main chart occupies exactly the one remaining row, even
        // if it had been given a larger span.
        Grid.SetRow(MainChart, 0);
        Grid.SetRowSpan(MainChart, 1);

        // Force layout update
        ChartGrid.UpdateLayout();

        if (ChartSplitter != null)
        {
            ChartSplitter.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Removes the subchart at the index and rebuilds the one-subchart layout (1*:1* with a
    /// splitter between), the same proportions as SetupLayoutForOneSubchart. For example, with
    /// SubCharts = [A, B] and index 0, A is removed, B shifts to index 0 and is moved to row 2.
    /// </summary>
    public void DeleteOneOfTwoSubplots(int subplotIndexToDelete)
    {
        if (subplotIndexToDelete < 0 || subplotIndexToDelete >= SubCharts.Count)
            throw new ArgumentOutOfRangeException(nameof(subplotIndexToDelete));

        var chartToRemove = SubCharts[subplotIndexToDelete];
        // Dispose runs only when the chart was actually in the grid, but the entry is removed from
        // SubCharts either way.
        if (ChartGrid.Children.Contains(chartToRemove))
        {
            ChartGrid.Children.Remove(chartToRemove);
            chartToRemove?.Dispose();
        }
        SubCharts.RemoveAt(subplotIndexToDelete);

        // Remove old splitters
        foreach (var splitter in ChartGrid.Children.OfType<GridSplitter>().ToList())
        {
            ChartGrid.Children.Remove(splitter);
        }
        ChartGrid.RowDefinitions.Clear();
        splitter1 = splitter2 = null;

        ChartGrid.RowDefinitions.Add(
            new RowDefinition
            {
                Height = new GridLength(1, GridUnitType.Star),
                MinHeight = MinMainChartHeight,
            }
        );
        ChartGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(5) });
        ChartGrid.RowDefinitions.Add(
            new RowDefinition
            {
                Height = new GridLength(1, GridUnitType.Star),
                MinHeight = MinSubchartHeight,
            }
        );

        // If the list held a single chart, nothing is placed here, and row 2 stays empty while
        // still keeping its 90 px floor.
        if (SubCharts.Count > 0)
        {
            Grid.SetRow(SubCharts[0], 2);
        }

        // Unlike the Setup methods, this assigns the splitter1 field rather than a local variable.
        splitter1 = new GridSplitter
        {
            Height = 5,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = Brushes.Gray,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        Grid.SetRow(splitter1, 1);
        ChartGrid.Children.Add(splitter1);

        // Update layout to complete changes
        ChartGrid.UpdateLayout();

        if (ChartSplitter != null)
        {
            ChartSplitter.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Same flow as DeleteOneOfTwoSubplots, but rebuilds the two-subchart layout (2*:1*:1*).
    /// Survivors keep their relative order: removing index 1 from [A, B, C] leaves [A, C], with A
    /// in row 2 and C in row 4.
    /// </summary>
    public void DeleteOneOfThreeSubplots(int subplotIndexToDelete)
    {
        if (subplotIndexToDelete < 0 || subplotIndexToDelete >= SubCharts.Count)
            throw new ArgumentOutOfRangeException(nameof(subplotIndexToDelete));

        var chartToRemove = SubCharts[subplotIndexToDelete];
        if (ChartGrid.Children.Contains(chartToRemove))
        {
            ChartGrid.Children.Remove(chartToRemove);
            chartToRemove?.Dispose();
        }
        SubCharts.RemoveAt(subplotIndexToDelete);

        // Remove old splitters
        foreach (var splitter in ChartGrid.Children.OfType<GridSplitter>().ToList())
        {
            ChartGrid.Children.Remove(splitter);
        }
        ChartGrid.RowDefinitions.Clear();
        splitter1 = splitter2 = splitter3 = null;

        ChartGrid.RowDefinitions.Add(
            new RowDefinition
            {
                Height = new GridLength(2, GridUnitType.Star),
                MinHeight = MinMainChartHeight,
            }
        );
        ChartGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(5) });
        ChartGrid.RowDefinitions.Add(
            new RowDefinition
            {
                Height = new GridLength(1, GridUnitType.Star),
                MinHeight = MinSubchartHeight,
            }
        );
        ChartGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(5) });
        ChartGrid.RowDefinitions.Add(
            new RowDefinition
            {
                Height = new GridLength(1, GridUnitType.Star),
                MinHeight = MinSubchartHeight,
            }
        );

        // The nested checks place only as many subcharts as remain, so a shorter list leaves the
        // lower rows empty.
        if (SubCharts.Count > 0)
        {
            Grid.SetRow(SubCharts[0], 2);
            if (SubCharts.Count > 1)
            {
                Grid.SetRow(SubCharts[1], 4);
            }
        }

        splitter1 = new GridSplitter
        {
            Height = 5,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = Brushes.Gray,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        Grid.SetRow(splitter1, 1);
        ChartGrid.Children.Add(splitter1);

        splitter2 = new GridSplitter
        {
            Height = 5,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = Brushes.Gray,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        Grid.SetRow(splitter2, 3);
        ChartGrid.Children.Add(splitter2);

        // Update layout to complete changes
        ChartGrid.UpdateLayout();

        if (ChartSplitter != null)
        {
            ChartSplitter.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// maxActiveSubplots chooses the rebuild: 1 clears to the main chart only, 2 leaves one
    /// subchart row and 3 leaves two; SubCharts.Count plays no part in that choice. The index is
    /// checked first, so an empty list throws ArgumentOutOfRangeException even for 1, before
    /// DeleteSingleSubplot's own empty check can run. Any other count throws ArgumentException.
    /// </summary>
    public void RemoveIndicatorSubchart(
        int maxActiveSubplots,
        int subplotIndexToDelete
    )
    {
        if (subplotIndexToDelete < 0 || subplotIndexToDelete >= SubCharts.Count)
            throw new ArgumentOutOfRangeException(nameof(subplotIndexToDelete));

        switch (maxActiveSubplots)
        {
            // The validated index is not passed on; DeleteSingleSubplot removes the first entry.
            case 1:
                DeleteSingleSubplot();
                break;
            case 2:
                DeleteOneOfTwoSubplots(subplotIndexToDelete);
                break;
            case 3:
                DeleteOneOfThreeSubplots(subplotIndexToDelete);
                break;
            default:
                throw new ArgumentException("Invalid number of active subplots", nameof(maxActiveSubplots));
        }

        // Runs after the chosen Delete method; for counts 2 and 3 that method has already called
        // UpdateLayout once.
        ChartGrid.UpdateLayout();
    }
}
