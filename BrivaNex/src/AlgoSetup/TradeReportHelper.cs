/*
 * Builds a modal WPF window that reports on a list of backtest trades in three tabs: a trade list,
 * a cumulative P&L chart drawn with SciChart, and a table of statistics split into total, long and
 * short columns. ShowTradeReportPopup lays out the window and calls the three tab builders. Each
 * builder filters the input to closed trades on its own, meaning trades with both an exit time and
 * a profit-or-loss value. The statistics come from small private helpers that return zero on empty
 * input and are turned into strings before they reach the grid. Nothing is cached between calls,
 * so each popup recomputes everything from the list it is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Charting.ChartModifiers;
using SciChart.Data.Model;
using BrivaNex.Backtest;

namespace BrivaNex.AlgoSetup
{
    /// <summary>
    /// Shared helper that builds trade report popup windows (Trades, Equity Curve, Performance).
    /// </summary>
    internal static class TradeReportHelper
    {
        /// <summary>
        /// Opens a trade report popup window with three tabs: Trades, Equity Curve, Performance.
        /// </summary>
        public static void ShowTradeReportPopup(
            string title,
            string subtitle,
            List<Trade> trades,
            Window? owner)
        {
            // Owner may be null; the window is modal either way because it is opened with
            // ShowDialog below.
            var popup = new Window
            {
                Title = title,
                Width = 900, Height = 520,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.CanResize,
                Owner = owner
            };

            // Three rows: a fixed 40-pixel header, a star row that takes the remaining height for
            // the tabs, and a fixed 45-pixel footer; the row indices 0, 1 and 2 set below depend
            // on this order.
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(45) });

            // Header
            var header = new TextBlock
            {
                Text = subtitle,
                FontSize = 13, FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(15, 10, 15, 0)
            };
            Grid.SetRow(header, 0);
            grid.Children.Add(header);

            // Tabs
            var tabs = new TabControl { Margin = new Thickness(10, 5, 10, 5) };

            // All three tab contents are built here before the window is shown, so every tab's
            // work is done even if the user only opens one.
            var tradesTab = new TabItem { Header = "Trades" };
            tradesTab.Content = BuildTradesTab(trades);
            tabs.Items.Add(tradesTab);

            var equityTab = new TabItem { Header = "Equity Curve" };
            equityTab.Content = BuildEquityCurveTab(trades);
            tabs.Items.Add(equityTab);

            var perfTab = new TabItem { Header = "Performance" };
            perfTab.Content = BuildPerformanceTab(trades);
            tabs.Items.Add(perfTab);

            Grid.SetRow(tabs, 1);
            grid.Children.Add(tabs);

            // Footer with close button
            var footer = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 15, 10)
            };
            var closeBtn = new Button { Content = "Close", Width = 80, Height = 28 };
            // The handler captures popup; closing it is what lets ShowDialog return.
            closeBtn.Click += (s, e) => popup.Close();
            footer.Children.Add(closeBtn);

            Grid.SetRow(footer, 2);
            grid.Children.Add(footer);

            popup.Content = grid;
            // ShowDialog blocks, so this method returns only after the user closes the window.
            popup.ShowDialog();
        }

        /// <summary>
        /// Builds the Trades tab content (ListView with trade details).
        /// </summary>
        public static UIElement BuildTradesTab(List<Trade> trades)
        {
            var list = new ListView();
            var gridView = new GridView();
            // Columns bind to Trade properties by name string; a renamed property leaves its cells
            // empty rather than throwing.
            gridView.Columns.Add(new GridViewColumn { Header = "Entry Date", DisplayMemberBinding = new System.Windows.Data.Binding("EntryTime") { StringFormat = "dd-MMM-yy HH:mm" }, Width = 120 });
            gridView.Columns.Add(new GridViewColumn { Header = "Exit Date", DisplayMemberBinding = new System.Windows.Data.Binding("ExitTime") { StringFormat = "dd-MMM-yy HH:mm" }, Width = 120 });
            gridView.Columns.Add(new GridViewColumn { Header = "Type", DisplayMemberBinding = new System.Windows.Data.Binding("PositionType"), Width = 55 });
            gridView.Columns.Add(new GridViewColumn { Header = "Entry Price", DisplayMemberBinding = new System.Windows.Data.Binding("EntryPrice") { StringFormat = "N2" }, Width = 85 });
            gridView.Columns.Add(new GridViewColumn { Header = "Exit Price", DisplayMemberBinding = new System.Windows.Data.Binding("ExitPrice") { StringFormat = "N2" }, Width = 85 });
            gridView.Columns.Add(new GridViewColumn { Header = "P&L", DisplayMemberBinding = new System.Windows.Data.Binding("ProfitLoss") { StringFormat = "N2" }, Width = 80 });
            gridView.Columns.Add(new GridViewColumn { Header = "Bars Held", DisplayMemberBinding = new System.Windows.Data.Binding("HoldingBars"), Width = 65 });
            list.View = gridView;

            // Open trades, with no exit time or no P&L, are left out, and sorting by exit time
            // lists trades in closing order; the null-forgiving operator relies on the Where
            // filter before it.
            var closedTrades = trades
                .Where(t => t.ExitTime.HasValue && t.ProfitLoss.HasValue)
                .OrderBy(t => t.ExitTime!.Value)
                .ToList();
            list.ItemsSource = closedTrades;
            return list;
        }

        /// <summary>
        /// Builds the Equity Curve tab with SciChart.
        /// </summary>
        public static SciChartSurface BuildEquityCurveTab(List<Trade> trades)
        {
            // Same filter and ordering as the trades tab; the order matters because each point
            // carries a running total and the date series is appended in ascending time.
            var closedTrades = trades
                .Where(t => t.ExitTime.HasValue && t.ProfitLoss.HasValue)
                .OrderBy(t => t.ExitTime!.Value)
                .ToList();

            var surface = new SciChartSurface();
            // GrowBy pads the visible range by a fraction of the data range: 2% before and 5%
            // after on the date axis, 10% on both ends of the P&L axis.
            var xAxis = new DateTimeAxis { AxisTitle = "Date", GrowBy = new DoubleRange(0.02, 0.05) };
            var yAxis = new NumericAxis { AxisTitle = "Cumulative P&L", GrowBy = new DoubleRange(0.1, 0.1) };
            surface.XAxes.Add(xAxis);
            surface.YAxes.Add(yAxis);

            var series = new XyDataSeries<DateTime, double> { SeriesName = "Equity" };
            // With no closed trades the series stays empty and the chart shows only its axes.
            if (closedTrades.Count > 0)
            {
                // An anchor point at zero one day before the first exit makes the curve start from
                // zero, e.g. a first exit on 10 Jan with +500 gives (9 Jan, 0) then (10 Jan, 500).
                series.Append(closedTrades[0].ExitTime!.Value.AddDays(-1), 0);
                // Running total of P&L; trades of +500, -200 and +100 plot 500, 300 and 400.
                double cum = 0;
                foreach (var t in closedTrades)
                {
                    cum += t.ProfitLoss!.Value;
                    series.Append(t.ExitTime!.Value, cum);
                }
            }

            surface.RenderableSeries.Add(new FastLineRenderableSeries
            {
                DataSeries = series,
                Stroke = System.Windows.Media.Color.FromRgb(0, 120, 215),
                StrokeThickness = 2,
                AntiAliasing = true
            });

            // Dragging zooms to a rectangle, ZoomExtentsModifier restores the full view, and the
            // legend shows the series name "Equity".
            surface.ChartModifier = new ModifierGroup(
                new RubberBandXyZoomModifier(),
                new ZoomExtentsModifier(),
                new LegendModifier { ShowLegend = true, Orientation = System.Windows.Controls.Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(10) }
            );

            return surface;
        }

        /// <summary>
        /// Builds the Performance tab with metrics table.
        /// </summary>
        public static UIElement BuildPerformanceTab(List<Trade> trades)
        {
            // Not sorted here, because the order-dependent helpers MaxDrawdown and MaxConsecutive
            // sort their own copies; a trade whose PositionType is neither Long nor Short counts
            // only in the Total column.
            var closedTrades = trades.Where(t => t.ExitTime.HasValue && t.ProfitLoss.HasValue).ToList();
            var longTrades = closedTrades.Where(t => t.PositionType == PositionType.Long).ToList();
            var shortTrades = closedTrades.Where(t => t.PositionType == PositionType.Short).ToList();

            var metrics = BuildPerformanceRows(closedTrades, longTrades, shortTrades);

            var grid = new DataGrid
            {
                AutoGenerateColumns = false, IsReadOnly = true,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                CanUserSortColumns = false, CanUserResizeRows = false, CanUserReorderColumns = false,
                FontSize = 13, Margin = new Thickness(5)
            };

            // Columns bind to PerfRow property names, and the values are already formatted
            // strings, so no StringFormat is needed.
            grid.Columns.Add(new DataGridTextColumn { Header = "Metric", Binding = new System.Windows.Data.Binding("Metric"), Width = 200, FontWeight = FontWeights.SemiBold });
            grid.Columns.Add(new DataGridTextColumn { Header = "Total", Binding = new System.Windows.Data.Binding("Total"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            grid.Columns.Add(new DataGridTextColumn { Header = "Long", Binding = new System.Windows.Data.Binding("Long"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            grid.Columns.Add(new DataGridTextColumn { Header = "Short", Binding = new System.Windows.Data.Binding("Short"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });

            grid.ItemsSource = metrics;
            return grid;
        }

        // ---- Performance helpers ----

        private static System.Collections.Generic.List<PerfRow> BuildPerformanceRows(
            System.Collections.Generic.List<Trade> all, System.Collections.Generic.List<Trade> longs, System.Collections.Generic.List<Trade> shorts)
        {
            // Each row computes one metric three times, once per list; the loss rows and Max
            // Drawdown come out as negative numbers.
            var rows = new System.Collections.Generic.List<PerfRow>
            {
                new("Net P&L", FormatPL(all.Sum(t => t.ProfitLoss!.Value)), FormatPL(longs.Sum(t => t.ProfitLoss!.Value)), FormatPL(shorts.Sum(t => t.ProfitLoss!.Value))),
                new("No. of Trades", all.Count.ToString(), longs.Count.ToString(), shorts.Count.ToString()),
                new("Avg Trade", FormatPL(SafeAvg(all)), FormatPL(SafeAvg(longs)), FormatPL(SafeAvg(shorts))),
                new("Win Rate %", FormatPct(WinRate(all)), FormatPct(WinRate(longs)), FormatPct(WinRate(shorts))),
                new("Profit Factor", FormatPF(ProfitFactor(all)), FormatPF(ProfitFactor(longs)), FormatPF(ProfitFactor(shorts))),
                new("Gross Profit", FormatPL(all.Where(t => t.ProfitLoss!.Value > 0).Sum(t => t.ProfitLoss!.Value)), FormatPL(longs.Where(t => t.ProfitLoss!.Value > 0).Sum(t => t.ProfitLoss!.Value)), FormatPL(shorts.Where(t => t.ProfitLoss!.Value > 0).Sum(t => t.ProfitLoss!.Value))),
                new("Gross Loss", FormatPL(all.Where(t => t.ProfitLoss!.Value < 0).Sum(t => t.ProfitLoss!.Value)), FormatPL(longs.Where(t => t.ProfitLoss!.Value < 0).Sum(t => t.ProfitLoss!.Value)), FormatPL(shorts.Where(t => t.ProfitLoss!.Value < 0).Sum(t => t.ProfitLoss!.Value))),
                new("Largest Win", FormatPL(MaxWin(all)), FormatPL(MaxWin(longs)), FormatPL(MaxWin(shorts))),
                new("Largest Loss", FormatPL(MaxLoss(all)), FormatPL(MaxLoss(longs)), FormatPL(MaxLoss(shorts))),
                new("Avg Winner", FormatPL(AvgWinner(all)), FormatPL(AvgWinner(longs)), FormatPL(AvgWinner(shorts))),
                new("Avg Loser", FormatPL(AvgLoser(all)), FormatPL(AvgLoser(longs)), FormatPL(AvgLoser(shorts))),
                new("Max Drawdown", FormatPL(MaxDrawdown(all)), FormatPL(MaxDrawdown(longs)), FormatPL(MaxDrawdown(shorts))),
                new("Max Consecutive Wins", MaxConsecutive(all, true).ToString(), MaxConsecutive(longs, true).ToString(), MaxConsecutive(shorts, true).ToString()),
                new("Max Consecutive Losses", MaxConsecutive(all, false).ToString(), MaxConsecutive(longs, false).ToString(), MaxConsecutive(shorts, false).ToString()),
            };
            return rows;
        }

        /// <summary>
        /// Average throws on an empty sequence, hence the count check.
        /// </summary>
        private static double SafeAvg(System.Collections.Generic.List<Trade> trades) =>
            trades.Count == 0 ? 0 : trades.Average(t => t.ProfitLoss!.Value);

        /// <summary>
        /// Only strictly positive P&amp;L counts as a win, so breakeven trades lower the rate; 3
        /// winners out of 4 trades gives 75.
        /// </summary>
        private static double WinRate(System.Collections.Generic.List<Trade> trades) =>
            trades.Count == 0 ? 0 : 100.0 * trades.Count(t => t.ProfitLoss!.Value > 0) / trades.Count;

        /// <summary>
        /// Profit factor is gross profit divided by the absolute gross loss, e.g. 600 / 200 = 3.00.
        /// </summary>
        private static double ProfitFactor(System.Collections.Generic.List<Trade> trades)
        {
            double grossProfit = trades.Where(t => t.ProfitLoss!.Value > 0).Sum(t => t.ProfitLoss!.Value);
            double grossLoss = Math.Abs(trades.Where(t => t.ProfitLoss!.Value < 0).Sum(t => t.ProfitLoss!.Value));
            // With no losses the result is the marker 999.99 when there is profit, which FormatPF
            // shows as "---", or 0 when there is none, which includes an empty list.
            return grossLoss == 0 ? (grossProfit > 0 ? 999.99 : 0) : grossProfit / grossLoss;
        }

        /// <summary>
        /// Max throws on an empty sequence; otherwise this returns the highest P&amp;L, which is
        /// negative when every trade lost.
        /// </summary>
        private static double MaxWin(System.Collections.Generic.List<Trade> trades) =>
            trades.Count == 0 ? 0 : trades.Max(t => t.ProfitLoss!.Value);

        /// <summary>
        /// Returns the lowest P&amp;L, which is positive when every trade made money.
        /// </summary>
        private static double MaxLoss(System.Collections.Generic.List<Trade> trades) =>
            trades.Count == 0 ? 0 : trades.Min(t => t.ProfitLoss!.Value);

        private static double AvgWinner(System.Collections.Generic.List<Trade> trades)
        {
            // Trades with zero P&L fall into neither winners nor losers.
            var w = trades.Where(t => t.ProfitLoss!.Value > 0).ToList();
            return w.Count == 0 ? 0 : w.Average(t => t.ProfitLoss!.Value);
        }

        private static double AvgLoser(System.Collections.Generic.List<Trade> trades)
        {
            var l = trades.Where(t => t.ProfitLoss!.Value < 0).ToList();
            return l.Count == 0 ? 0 : l.Average(t => t.ProfitLoss!.Value);
        }

        /// <summary>
        /// Measures the deepest fall of the running total below its highest point. The peak starts
        /// at zero, so losses from the very start count. For +100, -300, +50 the running total goes
        /// 100, -200, -150, the largest gap from the peak of 100 is 300, and the method returns
        /// -300.
        /// </summary>
        private static double MaxDrawdown(System.Collections.Generic.List<Trade> trades)
        {
            if (trades.Count == 0) return 0;
            var ordered = trades.OrderBy(t => t.ExitTime!.Value).ToList();
            double peak = 0, maxDD = 0, running = 0;
            foreach (var t in ordered)
            {
                running += t.ProfitLoss!.Value;
                if (running > peak) peak = running;
                double dd = peak - running;
                if (dd > maxDD) maxDD = dd;
            }
            return -maxDD;
        }

        /// <summary>
        /// Longest run of winning trades, or of non-winning trades when wins is false, taken in
        /// exit-time order.
        /// </summary>
        private static int MaxConsecutive(System.Collections.Generic.List<Trade> trades, bool wins)
        {
            if (trades.Count == 0) return 0;
            var ordered = trades.OrderBy(t => t.ExitTime!.Value).ToList();
            int maxConsec = 0, current = 0;
            foreach (var t in ordered)
            {
                // Breakeven trades are not wins, so they extend a losing streak and break a
                // winning one; W W L W W W gives 3 for wins and 1 for losses.
                bool isWin = t.ProfitLoss!.Value > 0;
                if (isWin == wins) { current++; if (current > maxConsec) maxConsec = current; }
                else current = 0;
            }
            return maxConsec;
        }

        /// <summary>
        /// N2 and N1 use the current culture's separators, e.g. 1234.5 shows as "1,234.50" under
        /// en-US.
        /// </summary>
        private static string FormatPL(double val) => val.ToString("N2");
        private static string FormatPct(double val) => val.ToString("N1") + "%";
        /// <summary>
        /// Any value of 999 or more shows as "---", including a real ratio that large, not just the
        /// 999.99 marker.
        /// </summary>
        private static string FormatPF(double val) => val >= 999 ? "---" : val.ToString("N2");

        /// <summary>
        /// Row object for the performance DataGrid; its public properties are the binding targets,
        /// holding the metric label and its total, long and short values as display strings.
        /// </summary>
        internal class PerfRow
        {
            public string Metric { get; set; }
            public string Total { get; set; }
            public string Long { get; set; }
            public string Short { get; set; }
            public PerfRow(string metric, string total, string lng, string sht)
            { Metric = metric; Total = total; Long = lng; Short = sht; }
        }
    }
}
