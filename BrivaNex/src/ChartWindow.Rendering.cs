/*
 * Builds and refreshes the price chart and its indicator series, and recalculates strategy trade
 * signals against whatever bar list is currently displayed. Incoming bars are merged into the raw
 * list by timestamp and sorted. When compression is on, the raw list is recompressed, and the
 * result becomes activeDataList, which feeds rendering, the header text and strategy re-runs.
 * Indicator plots are turned into renderable series through a case-insensitive name lookup.
 * FillAbove/FillBelow plots are paired with their Lower/Upper series into bands, and zone
 * backgrounds are added behind the other series. Theme changes reload chart settings and then
 * restyle the main chart and its subplots.
 */
using Microsoft.Extensions.DependencyInjection;
using BrivaNex.Backtest;
using BrivaNex.Common;
using BrivaNex.Controls;
using BrivaNex.Helpers;
using BrivaNex.Models;
using Newtonsoft.Json.Linq;
using Skender.Stock.Indicators;
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Annotations;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.PointMarkers;
using SciChart.Charting.Visuals.RenderableSeries;
using Skender.Stock.Indicators;
using BrivaNex.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Cursors = System.Windows.Input.Cursors;
using Window = System.Windows.Window;

namespace BrivaNex
{
    public partial class ChartWindow : Window 
    {
        // 売買サインのみを再計算（データ全体は保持）
        private void RecalculateStrategySignalsOnly()
        {
            // Nothing to recalculate until a backtest has produced a result and a strategy is
            // selected, because the saved parameters and the strategy name both come from that
            // earlier run.
            if (_backtestResult == null || string.IsNullOrEmpty(_strategyName))
                return;
            
            // 戦略定義を取得
            var strategyDef = StrategyRegistry.AllStrategies
                .FirstOrDefault(s => s.DisplayName == _strategyName);
            // The strategy is matched by its exact display name, so a renamed or unregistered
            // strategy makes this a silent no-op.
            if (strategyDef == null)
                return;
            
            // Any exception from creating or running the strategy is swallowed, so the previous
            // result and trade list stay on screen.
            try
            {
                // ★修正: Parametersをそのまま渡すだけで良い
                // 戦略クラスは CompressionApplied と CompressionInterval を参照して動作する
                var newParams = new Dictionary<string, object>(_backtestResult.Parameters);
                newParams["CompressionApplied"] = isUsingCompressedData;
                newParams["CompressionInterval"] = compressionInterval;
                var strategy = StrategyFactory.CreateStrategy(strategyDef, newParams);
                if (strategy == null)
                    return;

                // ★修正：runnerで使用しているのと同じactiveDataListを使用
                var dataForStrategy = new List<MarketData>(activeDataList);
                
                var backtestEngine = new BacktestEngine(strategy, dataForStrategy, false);
                var result = backtestEngine.RunWithResult();

                // A null result leaves both _backtestResult and the trade list as they were.
                if (result != null)
                {
                    // パラメータを最新のものに更新
                    result.Parameters = newParams;

                    // 取引ごとにデータ上のインデックスを付け直す
                    var newTrades = result.SpotTrades?.Select(bt => new Trade
                    {
                        Symbol = bt.Symbol,
                        EntryTime = bt.EntryTime,
                        EntryPrice = bt.EntryPrice,
                        ExitTime = bt.ExitTime,
                        ExitPrice = bt.ExitPrice,
                        PositionType = bt.PositionType,
                        Quantity = bt.Quantity,
                        EntryIndex = dataForStrategy.FindIndex(d => d.DateTime == bt.EntryTime),
                        ExitIndex = bt.ExitTime.HasValue ?
                            dataForStrategy.FindIndex(d => d.DateTime == bt.ExitTime.Value) : -1,
                        StopLoss = bt.StopLoss,
                        TakeProfit = bt.TakeProfit,
                        IsReversal = bt.IsReversal,
                        EntryRSI = bt.EntryRSI,
                        EntryThreshold = bt.EntryThreshold,
                        EntryRSIPeriod = bt.EntryRSIPeriod
                    }).ToList() ?? new List<Trade>();

                    // The result is stored before SetTradeList is called, so anything that method
                    // reads from _backtestResult already sees the new run.
                    _backtestResult = result;
                    SetTradeList(newTrades);
                }
            }
            catch (Exception ex)
            {
            }
        }
        
        // リアルタイム更新用の新しいメソッド
        private void AppendNewBarsToChart(List<MarketData> newBars)
        {
            // Empty or null input returns before any list is touched or the chart is refreshed.
            if (newBars == null || newBars.Count == 0)
                return;

            // 新規足が一審目はnull
            if (marketDataList == null)
                marketDataList = new List<MarketData>();
            if (activeDataList == null)
                activeDataList = new List<MarketData>();
                    
              // Each incoming bar is matched by exact timestamp with a linear scan of
              // marketDataList. A match is overwritten in place, which is how a still-forming live
              // bar gets its OHLCV revised. A new timestamp is appended.
              foreach (var newBar in newBars)
            {
                var existingBar = marketDataList.FirstOrDefault(bar => bar.DateTime == newBar.DateTime);

                // New bars are added at the end and the list is sorted afterwards, so callers do
                // not need to deliver bars in time order.
                if (existingBar == null)
                {
                    // 新しい足を追加
                    marketDataList.Add(newBar);
                }
                else
                {
                    // 既存の足を更新
                    existingBar.Open = newBar.Open;
                    existingBar.High = newBar.High;
                    existingBar.Low = newBar.Low;
                    existingBar.Close = newBar.Close;
                    existingBar.Volume = newBar.Volume;
                }
            }
            
            // 日付順にソート
            marketDataList = marketDataList.OrderBy(bar => bar.DateTime).ToList();
            
            // 圧縮データの場合は再圧縮
            if (isUsingCompressedData && (compressionInterval > 0 || compressionInterval == Compression.Daily || compressionInterval == Compression.Weekly || compressionInterval == Compression.Monthly))
            {
                // Compression runs on the whole sorted raw list every time, so a revised last bar
                // also changes the last compressed bar. The same condition and fallback are used
                // in ApplyCompression.
                try
                {
                    compressedDataList = CompressMarketData(marketDataList, compressionInterval);
                    activeDataList = compressedDataList;
                }
                catch (Exception ex)
                {
                    // If compression throws, the chart shows the uncompressed bars and does not
                    // stop the live update.
                    activeDataList = marketDataList;
                }
            }
            else
            {
                activeDataList = marketDataList;
            }
            
            // The flag is true only while the refresh call runs and is reset right after it.
            isRealTimeUpdate = true;
            RefreshChartForLiveUpdate(); // ★全シリーズを最新データで完全更新
            isRealTimeUpdate = false;
        }

        // リアルタイム更新時に最後の足のみを追加するメソッド
        private void AppendBarsToSeries(List<MarketData> newBars)
        {
            // Nothing is appended until a series exists. The candle series is assumed to be the
            // first renderable series, and if that series is not OHLC the method does nothing.
            if (sciChart.RenderableSeries.Count == 0)
            {
                return;
            }

            var candleSeries = sciChart.RenderableSeries[0].DataSeries as OhlcDataSeries<DateTime, double>;
            if (candleSeries != null)
            {
                foreach (var bar in newBars)
                {
                    // 既存データをチェックして重複を避ける（最後の数個のみチェック）
                    bool isDuplicate = false;
                    // Only the last ten points are searched for a matching timestamp. For example,
                    // with 25 points it checks indices 24 down to 15, which covers a live bar
                    // repeated near the end without scanning the whole series.
                    for (int i = candleSeries.Count - 1; i >= Math.Max(0, candleSeries.Count - 10); i--)
                    {
                        if (candleSeries.XValues[i] == bar.DateTime)
                        {
                            isDuplicate = true;
                            break;
                        }
                    }
                    
                    // Only unseen timestamps are appended. A repeated timestamp keeps its earlier
                    // OHLC values here, unlike AppendNewBarsToChart, which overwrites them.
                    if (!isDuplicate)
                    {
                        candleSeries.Append(bar.DateTime, bar.Open, bar.High, bar.Low, bar.Close);
                    }
                }
            }
        }

        private void UpdateChartHeader(MarketData latestBar)
        {
            try
            {
                // Without a CurrentSymbol, the header uses the data file name without its
                // extension, so "ABC.csv" shows as "ABC".
                string symbol = CurrentSymbol ?? System.IO.Path.GetFileNameWithoutExtension(filePath);
                string sourceDisplay = GetSourceDisplayName();
                string compressionDisplay = GetCompressionDisplayName();

                // The overlay is optional. When it is null nothing happens, and any exception
                // while building the header text is ignored.
                chartHeaderOverlay?.UpdateChartInfo(symbol, sourceDisplay, compressionDisplay, latestBar, appliedOverlays);
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Theme broadcasts reach every chart window, but only chart-scoped changes sent to the
        /// currently active chart are applied.
        /// </summary>
        private void ChartWindow_OnThemeChanged(object sender, ThemeChangedEventArgs e)
        {
            if (e.Scope != ThemeScope.Chart)
                return;

            if (!ReferenceEquals(this, ChartWindow.ActiveChart))
                return;

            ApplyChartThemeByName(e.ThemeName);
        }

        public void ApplyChartThemeByName(string themeName)
        {
            // A blank theme name is ignored. A theme that fails to load, or that throws, leaves
            // the current settings and theme name unchanged.
            if (string.IsNullOrWhiteSpace(themeName))
                return;

            try
            {
                var settings = SettingsManager.LoadTheme(themeName);
                if (settings != null)
                {
                    // The loaded settings are cloned, so later edits to this chart do not change
                    // the object SettingsManager returned.
                    chartSettings = settings.Clone();
                    CurrentChartThemeName = themeName;
                    UpdateThemeOnly();
                    UpdateSubplotThemes();
                }
            }
            catch
            {
                // ignore
            }
        }
        
        /// <summary>
        /// Replaces this chart's settings with a copy of the main window's global settings. Local
        /// changes are discarded, and the application's main window must be a MainWindow.
        /// </summary>
        public void UpdateThemeSettings()
        {
            // グローバル設定をコピー
            chartSettings = (((MainWindow)System.Windows.Application.Current.MainWindow).GlobalChartSettings.Clone());
            // チャートタイプを反映
            bool chartTypeChanged = false;
            // The chart type is compared ignoring case, and an empty setting keeps the current
            // type. UpdateChartType runs only on an actual change and after the theme has been
            // restyled.
            if (!string.IsNullOrEmpty(chartSettings.ChartType)
                && !string.Equals(ChartType, chartSettings.ChartType, StringComparison.OrdinalIgnoreCase))
            {
                ChartType = chartSettings.ChartType;
                chartTypeChanged = true;
            }

            UpdateThemeOnly();
            UpdateSubplotThemes();

            // チャートタイプの変更を反映
            if (chartTypeChanged)
                UpdateChartType();
        }
        
        private void OpenChartSettings(object sender, RoutedEventArgs e)
        {
            // The dialog gets a clone and is shown modally. Nothing it changes is copied back to
            // chartSettings here.
            var settingsWindow = new ChartSettingsWindow(chartSettings.Clone())
            {
                Owner = this,
            };

            settingsWindow.ShowDialog();
        }

        /// <summary>
        /// 指定されたインデックスに基づいて色を取得するヘルパーメソッド
        /// </summary>
        private Color GetColorByIndex(int index, string themeName = null)
        {
            // With no theme given, the chart's current theme decides the palette. Only the exact
            // name "Dark Mode" selects the bright palette.
            if (string.IsNullOrEmpty(themeName))
                themeName = chartSettings.CurrentTheme;

            if (themeName == "Dark Mode")
            {
                Color[] colors = new Color[]
                {
                    chartSettings.LineChartColor,
                    Colors.Lime,
                    Colors.OrangeRed,
                    Colors.Yellow,
                    Colors.Magenta,
                    Colors.Cyan,
                    Colors.LightGreen,
                    Colors.Orange
                };
                // The index wraps around eight colours, so 10 % 8 = 2 gives OrangeRed. Slot 0 is
                // always the chart's own line colour. The modulo keeps a negative index negative,
                // so callers pass zero or more.
                return colors[index % colors.Length];
            }
            else
            {
                Color[] colors = new Color[]
                {
                    chartSettings.LineChartColor,
                    Colors.Green,
                    Colors.Red,
                    Colors.DarkBlue,
                    Colors.Purple,
                    Colors.Brown,
                    Colors.Navy,
                    Colors.DarkOrange
                };
                // In the light palette the same wrap gives index 10 → Red.
                return colors[index % colors.Length];
            }
        }
        
        // MainWindow等から呼び出して、marketDataListを更新する
        public void SetMarketDataList(List<MarketData> data)
        {
            // ここでインスタンス変数に保持
            marketDataList = data;
        }
        
        // marketDataList のゲッター
        public List<MarketData> GetMarketDataList()
        {
            // Callers get the compressed view when one exists. SetMarketDataList only replaces the
            // raw list and does not rebuild activeDataList.
            return activeDataList ?? marketDataList;
        }
        
        /// <summary>
        /// 指定したインジケーターの出力データを必要とする描画シリーズを生成して返す。
        /// EnhancedPlot（FillAbove/FillBelowの場合）であれば、Lower/Upperシリーズを取得して帯グラフを生成し、
        /// シリーズ型はPlotTypeに応じてFAST系に変換（ただしCandleStickは変換しない）する。
        /// </summary>
        private List<IRenderableSeries> CreateRenderableSeriesForIndicator(
            string indicatorName,
            IndicatorFinalObject indicator,
            List<XyDataSeries<DateTime, double>> indicatorSeriesList,
            List<IndicatorFinalPlot> plotStyles,
            SciChartSurface sciChart,
            string yAxisId,
            Dictionary<string, XyDataSeries<DateTime, double>> additionalSeries = null)
        {
            // Returns the renderable series for one indicator, with any zone backgrounds first and
            // the visible plots after them in plot-style order.
            var renderableSeriesList = new List<IRenderableSeries>();
            
            // シリーズ名をキーにしたDictionaryを作成（大文字小文字を無視して比較）
            var seriesDict = new Dictionary<string, XyDataSeries<DateTime, double>>(StringComparer.OrdinalIgnoreCase);
            // Keys ignore case, and a later series with the same name replaces an earlier one.
            // Series with no name cannot be looked up, so they are skipped.
            foreach (var series in indicatorSeriesList)
            {
                if (!string.IsNullOrEmpty(series.SeriesName))
                {
                    seriesDict[series.SeriesName] = series;
                }
            }
            // 追加シリーズ（ゾーンターゲットなど）を統合
            if (additionalSeries != null)
            {
                // Extra series override indicator series with the same name.
                foreach (var kv in additionalSeries)
                    seriesDict[kv.Key] = kv.Value;
            }
            // 変換済みシリーズから不足している Lower/Upper を補完
            var convertedSeries = IndicatorManager.LastConvertedSeriesDict;
            // The last conversion is used only to fill in Lower/Upper series that are still
            // missing, so it never replaces one supplied directly. Its suffix check is
            // case-sensitive, while the plot filter below ignores case.
            if (convertedSeries != null)
            {
                foreach (var kv in convertedSeries)
                {
                    if (kv.Key.EndsWith("Lower") || kv.Key.EndsWith("Upper"))
                    {
                        if (!seriesDict.ContainsKey(kv.Key))
                            seriesDict[kv.Key] = kv.Value;
                    }
                }
            }
            
            // Lower/Upper は帯グラフの構成要素なので単独のプロットとしては描画しない
            var visibleIndicatorPlots = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Where(plotStyles, ps =>
                    !ps.Name.EndsWith("Lower", StringComparison.OrdinalIgnoreCase) &&
                    !ps.Name.EndsWith("Upper", StringComparison.OrdinalIgnoreCase)));
            // Plots whose names end in Lower or Upper are filtered out above, so they appear only
            // as band edges inside a fill plot.
            foreach (var plotStyle in visibleIndicatorPlots)
            {
                IRenderableSeries renderableSeries = null;
                
                // EnhancedPlot の FillAbove/FillBelow は Lower/Upper を使った帯グラフとして生成
                if (plotStyle is EnhancedPlot enhancedPlot && 
                    (enhancedPlot.PlotStyle == PlotType.FillAbove || enhancedPlot.PlotStyle == PlotType.FillBelow))
                {
                    renderableSeries = CreateFillRenderableSeries(enhancedPlot, seriesDict);
                    
                    if (renderableSeries != null)
                    {
                        renderableSeries.YAxisId = yAxisId;
                    }
                }
                else
                {
                    // 通常のプロットは既存のDictionaryから取得
                    XyDataSeries<DateTime, double> dataSeries = null;
                    // A plot with no matching data still gets an empty series, so the plot list
                    // and the legend keep every visible plot.
                    if (!seriesDict.TryGetValue(plotStyle.Name, out dataSeries))
                    {
                        // Dictionaryに存在しない場合は空のシリーズを作成
                        dataSeries = new XyDataSeries<DateTime, double>();
                    }
                    
                    // Band series set their tooltip flag inside CreateFillRenderableSeries. This
                    // branch sets it for ordinary plots.
                    renderableSeries = CreateRenderableSeriesFromPlotStyle(dataSeries, plotStyle);
                    
                    if (renderableSeries != null)
                    {
                        renderableSeries.YAxisId = yAxisId;
                        // ツールチップ表示制御: ShowInTooltip に基づいて IncludeSeries を設定
                        if (plotStyle != null)
                            renderableSeries.SetValue(RolloverModifier.IncludeSeriesProperty, plotStyle.ShowInTooltip);
                    }
                }
                
                // ツールチップ用simplifiedSeriesNameを設定
                string simplifiedName = "";
                // The tooltip name prefers DisplayName, falls back to Name, and ends up as an
                // empty string when both are null.
                if (plotStyle != null)
                    simplifiedName = (plotStyle.DisplayName ?? plotStyle.Name) ?? "";

                simplifiedName = SimplifySeriesNameForTooltip(simplifiedName);

                if (renderableSeries != null && renderableSeries.DataSeries != null)
                    renderableSeries.DataSeries.SeriesName = simplifiedName;


                if (renderableSeries != null)
                    renderableSeriesList.Add(renderableSeries);
            }
            
            // ゾーン背景色の追加（Zonesを持つindicatorのみ）
            if (indicatorSeriesList != null &&
                indicatorSeriesList.Count > 0 &&
                indicator.Zones != null)
            {
                // Zones are placed using the first indicator series only. Its X and Y values are
                // copied into lists for CreateZoneColumns.
                var dataSeries = indicatorSeriesList[0];
                var xValues = dataSeries.XValues.ToList();
                var yValues = dataSeries.YValues.ToList();

                // 指標に割り当てられた正しい YAxisId を使用
                // 新しい yAxis ID を特別対応しない。既存のyAxisを使用
                if (!sciChart.YAxes.Any(a => a.Id == yAxisId))
                {
                    // When the target axis id is missing from YAxes, the collection is reset to
                    // hold only the primary Y axis, provided that axis carries the same id.
                    var mainAxis = sciChart.YAxis;
                    if (mainAxis != null && mainAxis.Id == yAxisId)
                    {
                        sciChart.YAxes.Clear();
                        sciChart.YAxes.Add(mainAxis);
                    }
                }

                // Zone backgrounds are drawn for indicators that declare a zone display, and for
                // MurreyMathOsc by name even when it does not declare one.
                bool normalizeZone =
                    indicator.HasZoneDisplay ||
                    indicator.Name == "MurreyMathOsc";

                // HasZoneDisplay=true の指標は Zones を持つ
                if (normalizeZone && indicator.Zones != null)
                {
                    // Each zone series is inserted at index 0. Zones A, B, C end up as C, B, A
                    // ahead of the indicator lines, so they are drawn behind them.
                    var zoneSeriesList = CreateZoneColumns(
                        xValues, yValues, indicator.Zones, sciChart, yAxisId);
                    foreach (var zs in zoneSeriesList)
                        // Insertで背景色を指標系リストの先頭に追加（最奥に表示される）
                        renderableSeriesList.Insert(0, zs);
                }
            }
            return renderableSeriesList;
        }

            /// <summary>
            /// Picks one colour for a plot: a fixed custom colour or its line colour, a themed
            /// palette entry, or the neutral conditional colour.
            /// </summary>
            private Color GetEffectiveColorForPlot(IndicatorFinalPlot plotStyle, XyDataSeries<DateTime, double> dataSeries)
        {
            switch (plotStyle.ColorMode)
            {
                case PlotColorMode.Fixed:
                    return plotStyle.CustomColor ?? plotStyle.LineColor;
                case PlotColorMode.ThemeBased:
                    // The chart's own theme takes priority. The globally active chart theme is
                    // used only when the chart has no theme name.
                    string themeName = !string.IsNullOrWhiteSpace(CurrentChartThemeName)
                        ? CurrentChartThemeName
                        : ThemeManager.GetActiveTheme(ThemeScope.Chart);
                    // The palette index passed is ThemeColorIndex + 1, so ThemeColorIndex 0 asks
                    // ThemeManager for entry 1.
                    return ThemeManager.GetIndicatorColor(plotStyle.ThemeColorIndex + 1, themeName);
                case PlotColorMode.Conditional:
                    // Conditional plots are drawn with their neutral colour here. Without
                    // conditional colours they fall back to LineColor.
                    if (plotStyle.ConditionalColors != null)
                        return plotStyle.ConditionalColors.NeutralColor;
                    return plotStyle.LineColor;
                default:
                    return plotStyle.LineColor;
            }
        }

        // FillRenderableSeries生成メソッド
        private IRenderableSeries CreateFillRenderableSeries(
            EnhancedPlot enhancedPlot, 
            Dictionary<string, XyDataSeries<DateTime, double>> seriesDict)
        {
            // Band edges are found by suffix. A plot named "BB" needs series "BBLower" and
            // "BBUpper" in the dictionary, with names matched ignoring case.
            string baseName = enhancedPlot.Name;
            string lowerName = baseName + "Lower";
            string upperName = baseName + "Upper";
            
            // Every branch below assigns this variable before the shared tooltip setting is
            // applied.
            IRenderableSeries renderableSeries;
            
            // Lower/Upperシリーズを取得
            if (!seriesDict.TryGetValue(lowerName, out var lowerSeries) || 
                !seriesDict.TryGetValue(upperName, out var upperSeries))
            {
                // Lower/Upperがない場合は通常の線で描画
                var lineColor = GetEffectiveColorForPlot(enhancedPlot, seriesDict.ContainsKey(baseName) ? seriesDict[baseName] : null);
                // If either edge is missing, the plot becomes a plain line over its base-named
                // series, or over an empty series, at the rounded line thickness.
                renderableSeries = new FastLineRenderableSeries
                {
                    DataSeries = seriesDict.ContainsKey(baseName) ? seriesDict[baseName] : new XyDataSeries<DateTime, double>(),
                    Stroke = lineColor,
                    StrokeThickness = (int)Math.Round(enhancedPlot.LineThickness)
                };
            }
            else
            {
                // The band takes its X values from the Lower series. The Upper series must have
                // the same count and point order for each upper Y to pair with the right time.
                var newBandSeries = new XyyDataSeries<DateTime, double>
                {
                    SeriesName = baseName + "_Band"
                };
                
                // XあるいはY値を収集
                newBandSeries.Append(
                    lowerSeries.XValues,
                    lowerSeries.YValues,
                    upperSeries.YValues);
                
                // The band outline and a plain line fall back to the same colour rule, so
                // switching between them does not change the stroke colour.
                var lineColor = GetEffectiveColorForPlot(enhancedPlot, lowerSeries);
                
                renderableSeries = new FastBandRenderableSeries
                {
                    DataSeries = newBandSeries,
                    Stroke = lineColor,
                    StrokeThickness = (int)Math.Round(enhancedPlot.LineThickness),
                    Fill = enhancedPlot.FillColor ?? Colors.Transparent,
                    AntiAliasing = true
                };
            }
            // ツールチップ: ShowInTooltip を共通適用
            {
                // Both the band and the line fallback follow the plot's ShowInTooltip setting.
                bool showInTooltip = true;
                if (enhancedPlot != null) showInTooltip = enhancedPlot.ShowInTooltip;
                renderableSeries.SetValue(RolloverModifier.IncludeSeriesProperty, showInTooltip);
            }
            
            return renderableSeries;
        }
        
        // Zone背景描画メソッド
        public static List<IRenderableSeries> CreateZoneBands(
            List<DateTime> xValues,
            List<double> yValues,
            List<IndicatorZone> zones,
            string baseSeriesName = "Zone")
        {
            // Builds one band series per zone, filling from the zone's lower bound up to the value
            // at each bar inside that zone. Null input returns an empty list.
            var list = new List<IRenderableSeries>();
            if (xValues == null || yValues == null || zones == null)
                return list;
            
            // Only indices present in both lists are read, so mismatched lengths are cut to the
            // shorter one.
            int dataLen = Math.Min(xValues.Count, yValues.Count);
            
            foreach (var zone in zones)
            {
                var filteredX = new List<DateTime>();
                var filteredLower = new List<double>();
                var filteredUpper = new List<double>();
                
                for (int i = 0; i < dataLen; i++)
                {
                    // NaN values, for example indicator warm-up bars, never fall inside a zone.
                    double val = yValues[i];
                    if (double.IsNaN(val))
                        continue;
                    
                    // zone.LowerBound～UpperBoundの区間なら塗りつぶす
                    if (val >= zone.LowerBound && val <= zone.UpperBound)
                    {
                        filteredX.Add(xValues[i]);
                        filteredLower.Add(zone.LowerBound);
                        filteredUpper.Add(val);
                    }
                }
                
                // A zone with no value inside its range produces no series at all.
                if (filteredX.Count > 0)
                {
                    // The fill is opaque red for every zone. The border uses the zone's colour, or
                    // transparent when it has none, with zero thickness.
                    var fillableRenderableSeries = new FastBandRenderableSeries
                    {
                        DataSeries = new XyyDataSeries<DateTime, double>
                        {
                            SeriesName = baseSeriesName + "_" + zone.Name
                        },
                        Fill = Color.FromArgb(255, 255, 0, 0),
                        Stroke = zone.BorderColor ?? Colors.Transparent,
                        StrokeThickness = 0,
                        AntiAliasing = true
                    };
                    (fillableRenderableSeries.DataSeries as XyyDataSeries<DateTime, double>)
                        .Append(filteredX, filteredLower, filteredUpper);

                    // Zone bands are excluded from rollover tooltips so they do not add rows to
                    // them.
                    fillableRenderableSeries.SetValue(RolloverModifier.IncludeSeriesProperty, false); // ToolTipへ含まない
                    list.Add(fillableRenderableSeries);
                }
            }
            return list;
        }

        private void PlotCandlestickChart(List<MarketData> marketDataList, string symbolName)
        {
            // An existing candlestick series is refilled in place, which keeps its styling and
            // axis binding. A new chart is built only when none exists.
            var existingSeries = sciChart.RenderableSeries
                .FirstOrDefault(s => s is FastCandlestickRenderableSeries) as FastCandlestickRenderableSeries;

            if (existingSeries != null)
            {
                UpdateCandlestickSeries(existingSeries, marketDataList, symbolName);
            }
            else
            {
                CreateNewCandlestickChart(marketDataList, symbolName);
            }
        }
        
        private void UpdateCandlestickSeries(FastCandlestickRenderableSeries series, 
            List<MarketData> marketDataList, string symbolName)
        {
            var dataSeries = series.DataSeries as OhlcDataSeries<DateTime, double>;
            // Suspending updates batches the clear and all the appends into one redraw instead of
            // one redraw per bar.
            using (dataSeries.SuspendUpdates())
            {
                // The series is fully cleared and rebuilt from the given list in list order.
                dataSeries.Clear(false);
                
                foreach (var data in marketDataList)
                {
                    dataSeries.Append(data.DateTime, data.Open, data.High, data.Low, data.Close);
                }
            }
        }


        /// <summary>
        /// メインチャートのヘッダー表示用テキスト（シンボル・足種・最新OHLC・パラメータ）を組み立てる
        /// </summary>
        private string BuildMainChartDisplayText(string symbol)
        {
            // Produces lines like "SYM - source - compression", then the latest bar's time and its
            // O/H/L/C, then the overlay parameters after a blank line.
            var sb = new System.Text.StringBuilder();

            // タイムフレーム情報
            string sourceDisplay = GetSourceDisplayName();

            string compressionDisplay = GetCompressionDisplayName();

            // シンボルとセッション名
            if (string.IsNullOrEmpty(compressionDisplay))
            {
                // Without compression, the header line has only the symbol and the data source.
                sb.AppendLine($"{symbol} - {sourceDisplay}");
            }
            else
            {
                sb.AppendLine($"{symbol} - {sourceDisplay} - {compressionDisplay}");
            }

            // 新形式: 時間 + OHLC
            if (activeDataList != null && activeDataList.Count > 0)
            {
                // Values use two decimals, so a close of 123.456 shows as "123.46". With no active
                // bars the time and OHLC lines are left out.
                var latestBar = activeDataList.Last();
                sb.AppendLine($"{latestBar.DateTime:yyyy-MM-dd HH:mm}");
                sb.AppendLine($"O: {latestBar.Open:F2}  H: {latestBar.High:F2}");
                sb.AppendLine($"L: {latestBar.Low:F2}   C: {latestBar.Close:F2}");
            }

            // パラメータセクション
            var paramsText = BuildOverlayParametersText();
            // The parameters section, with its blank separator line, appears only when at least
            // one parameter is shown.
            if (!string.IsNullOrEmpty(paramsText))
            {
                sb.AppendLine();
                sb.Append(paramsText);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Sets activeDataList from the raw list. It holds the compressed bars when compression is
        /// on and the interval is positive or one of the Daily/Weekly/Monthly values, and the raw
        /// list itself otherwise.
        /// </summary>
        private void ApplyCompression()
        {
            if (isUsingCompressedData && (compressionInterval > 0 || compressionInterval == Compression.Daily || compressionInterval == Compression.Weekly || compressionInterval == Compression.Monthly))
            {
                try
                {
                    // compressedDataList is rebuilt only here or during a live append, so it goes
                    // stale after the raw list changes until one of these runs.
                    compressedDataList = CompressMarketData(marketDataList, compressionInterval);
                    activeDataList = compressedDataList;
                }
                catch (Exception ex)
                {
                    activeDataList = marketDataList; // エラー時は未圧縮データにフォールバック
                }
            }
            else
            {
                // With compression off, the active list and the raw list are the same object, so
                // changes to one show up in the other.
                activeDataList = marketDataList;
            }
        }
    }
}
