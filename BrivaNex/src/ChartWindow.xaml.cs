/*
 * Keeps the overlay series drawn on this chart in step with the appliedOverlays list, and saves or
 * restores the whole chart state as a preset. Overlays are rebuilt by recomputing them through
 * IndicatorManager and PlotOverlay, or through PlotIchimoku for Ichimoku. The series of one
 * overlay instance are picked out by a DataSeries tag that starts with "iid:" plus that instance's
 * Id, so one instance can be refreshed or hidden without touching the others. GetCurrentPreset
 * collects the source, compression, range, indicators, overlays and strategy parameters, and
 * LoadPresetData applies them in a fixed order: data, compression, theme, indicators and overlays,
 * then strategy. Parameter values read back from a preset go through ConvertParameterValue, and
 * for web sources a background request fills a symbol-id cache.
 */
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Annotations;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Core.Utility;
using SciChart.Data.Model;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Threading;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Generic;
using SciChart.Charting.Model;
using Model = BrivaNex.Models;
using System.Data;
using SciChart.Charting;
using BrivaNex.Common;
using BrivaNex.Services;
using BrivaNex.Services.WebDataProvider;          // Web5minService
using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;

using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System.Linq;
#nullable enable
namespace BrivaNex
{
    /// <summary>
    /// Interaction logic for ChartWindow.xaml
    /// </summary>
    public partial class ChartWindow : Window
    {
        /// <summary>
        /// Rebuilds every overlay from appliedOverlays by clearing all series except the first and
        /// plotting each overlay again, so nothing from an earlier pass is left behind. Ichimoku
        /// entries go to PlotIchimoku with their Id. Other entries are recomputed by
        /// IndicatorManager and drawn with PlotOverlay. If a definition is missing, an error box is
        /// shown and that entry is skipped, so the rest still plot.
        /// </summary>
        private void RefreshOverlays()
        {
            // The first renderable series is the only one kept through the clear. It is remembered
            // here so it can be put back at index 0 at the end.
            var candlesSeries = sciChart.RenderableSeries.Count > 0 ? sciChart.RenderableSeries[0] : null;

            // ToList takes a snapshot before the loop, so removing items does not change the
            // collection while it is being enumerated. The index filter (index > 0) leaves only
            // position 0 in place.
            foreach (var series in sciChart.RenderableSeries.Where((s, index) => index > 0).ToList())
            {
                sciChart.RenderableSeries.Remove(series);
            }

            // Overlays are replotted in list order. Later overlays therefore end up later in
            // RenderableSeries and are drawn above earlier ones.
            foreach (var overlayData in appliedOverlays)
            {
                // Handle Ichimoku specially
                if (overlayData.OverlayName == "Ichimoku")
                {
                    // Ichimoku takes a separate path: it skips IndicatorManager and is drawn
                    // directly from the definition object, with the stored user inputs as its
                    // calculation parameters.
                    var ichimokuObject = IndicatorDefinitions.GetOverlay("Ichimoku");
                    if (ichimokuObject == null) {
                        MessageBox.Show("Error: Ichimoku definition not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        continue;
                    }
                    // The definition object is given the chart and inputs stored with this overlay
                    // entry before plotting, so the calculation runs against that chart.
                    ichimokuObject.ParentChart = overlayData.ParentChart;
                    ichimokuObject.CalculationParameters = overlayData.UserInputs;
                    
                    // Plot Ichimoku directly
                    ActiveChart.PlotIchimoku(ichimokuObject, overlayData.Id);

                    // continue skips the generic RequestNewOverlay path below, so Ichimoku is
                    // never plotted twice in one refresh.
                    continue;
                }

                // The definition lookup is needed both to check that the overlay name is known and
                // to pass the object into ApplyUserColorSettings and PlotOverlay.
                var overlayObject = IndicatorDefinitions.GetOverlay(overlayData.OverlayName);
                if (overlayObject == null) {
                    MessageBox.Show($"Error: Overlay definition not found for '{overlayData.OverlayName}'.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    continue;
                }
                overlayObject.ParentChart = overlayData.ParentChart;

                // Recomputes the overlay's output series from the stored user inputs on the
                // overlay's own parent chart.
                var multiSeries = IndicatorManager.RequestNewOverlay(overlayData.OverlayName, overlayData.UserInputs, overlayData.ParentChart);

                // A null or empty result plots nothing and shows no message. The overlay simply
                // stays missing from the chart until the next refresh.
                if (multiSeries != null && multiSeries.Count > 0)
                {
                    ApplyUserColorSettings(overlayObject, overlayData.UserInputs);
                    PlotOverlay(overlayData.OverlayName, multiSeries, overlayData.UserInputs, overlayObject, null, overlayData.Id);
                }
            }

            // The first series is put back at index 0 only if plotting has removed it. If it is
            // still present, its position is left as it is.
            if (candlesSeries != null && !sciChart.RenderableSeries.Contains(candlesSeries))
            {
                sciChart.RenderableSeries.Insert(0, candlesSeries);
            }
        }

        /// <summary>
        /// Replaces one overlay instance's inputs and redraws only that instance. Its old series
        /// are found and removed, then it is recomputed and plotted again with the same Id, so the
        /// new series keep the same tag prefix. Any exception ends the method with no message.
        /// Series removed before the failure stay removed.
        /// </summary>
        public void RefreshSingleOverlay(OverlayData overlayToRefresh, Dictionary<string, object> newUserInputs)
        {
            try
            {
                // First update the stored user inputs
                overlayToRefresh.UserInputs = new Dictionary<string, object>(newUserInputs);

                // Target series that belong to this exact overlay instance using Tag prefix first.
                var idPrefix = $"iid:{overlayToRefresh.Id:N}|";
                // The prefix uses the Guid "N" format, which is 32 hex digits with no hyphens.
                // Matching on the prefix picks every output series of this one instance and no
                // series of another instance with the same overlay name.
                var seriesToRemove = sciChart.RenderableSeries
                    .Where(s => s.DataSeries != null &&
                                (s.DataSeries.Tag?.ToString() ?? "").StartsWith(idPrefix))
                    .ToList();

                // Fallback for older series that may not carry the Tag
                if (seriesToRemove.Count == 0 && overlayToRefresh.OverlayName == "Ichimoku")
                {
                    // Match Ichimoku lines by their series names
                    var ichimokuIdentifiers = new[] { "Ichimoku", "Tenkan", "Kijun", "Senkou", "Chikou" };
                    // This fallback is used only for Ichimoku and only when no tagged series
                    // matched. It takes untagged series whose names contain any of the listed
                    // words, ignoring case. Tagged series are left out, so other Ichimoku
                    // instances that carry their own tag are not touched.
                    seriesToRemove = sciChart.RenderableSeries
                        .Where(s =>
                            s.DataSeries != null &&
                            !string.IsNullOrEmpty(s.DataSeries.SeriesName) &&
                            string.IsNullOrEmpty(s.DataSeries.Tag?.ToString()) &&
                            ichimokuIdentifiers.Any(id => s.DataSeries.SeriesName.IndexOf(id, StringComparison.OrdinalIgnoreCase) >= 0))
                        .ToList();
                }

                // The old series are removed before plotting, so the new series do not stack on
                // top of stale ones with the same name.
                foreach (var series in seriesToRemove)
                {
                    sciChart.RenderableSeries.Remove(series);
                }

                // Get overlay definition
                var overlayObject = IndicatorDefinitions.GetOverlay(overlayToRefresh.OverlayName);
                // If the definition is missing, the method returns after the old series are gone.
                // The overlay then shows nothing, and the header is not updated.
                if (overlayObject == null)
                {
                    return;
                }
                overlayObject.ParentChart = overlayToRefresh.ParentChart;
                
                // Special case for Ichimoku
                if (overlayToRefresh.OverlayName == "Ichimoku")
                {
                    // newUserInputs is assigned directly here, while the stored UserInputs above
                    // holds a separate dictionary built from it.
                    overlayObject.CalculationParameters = newUserInputs;
                    ActiveChart.PlotIchimoku(overlayObject, overlayToRefresh.Id);
                }
                else
                {
                    // Calculate using IndicatorManager with the new user inputs
                    var multiSeries = IndicatorManager.RequestNewOverlay(overlayToRefresh.OverlayName, newUserInputs, overlayToRefresh.ParentChart);
                    // As in RefreshOverlays, an empty or null result means nothing is plotted for
                    // this instance. The header update below still runs.
                    if (multiSeries != null && multiSeries.Count > 0)
                    {
                        ApplyUserColorSettings(overlayObject, newUserInputs);
                        PlotOverlay(overlayToRefresh.OverlayName, multiSeries, newUserInputs, overlayObject, null, overlayToRefresh.Id); // Pass Id to link to instance
                    }
                }

                // Force chart to render
                sciChart.InvalidateElement();

                // Update overlay parameters display
                UpdateFloatingInfoPanel();

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Shows or hides the output series of one overlay instance, one entry per plot name. A
        /// series matches if it carries this instance's tag and its name is "Overlay (Plot)". A
        /// series also matches, whatever its tag, if its name equals the bare overlay name.
        /// Example: for an overlay "BB" with selections {Upper: false}, a tagged series named "BB
        /// (Upper)" is hidden, and any series named exactly "BB" is hidden as well.
        /// </summary>
        public void UpdateOverlayPlotVisibility(OverlayData overlay, Dictionary<string, bool> plotSelections)
        {
            try
            {
                // This is the same instance prefix that RefreshSingleOverlay uses, so the two
                // methods select the same tagged series.
                var idPrefix = $"iid:{overlay.Id:N}|";
                var overlaySeriesName = overlay.OverlayName;
                foreach (var kvp in plotSelections)
                {
                    var plotName = kvp.Key;
                    var visible = kvp.Value;
                    // The condition is evaluated once per plot name. A series named with the bare
                    // overlay name therefore takes the visibility of the last selection in
                    // dictionary order.
                    var targetSeries = sciChart.RenderableSeries.Where(s => s.DataSeries != null && (((((s.DataSeries.Tag?.ToString() ?? "").StartsWith(idPrefix))) && (s.DataSeries.SeriesName == $"{overlaySeriesName} ({plotName})")) || (s.DataSeries.SeriesName == overlaySeriesName))).ToList();
                    foreach (var series in targetSeries)
                    {
                        series.IsVisible = visible;
                    }
                }
                // Redraws the chart once after all visibility changes, not once per series.
                sciChart.InvalidateElement();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds one line per overlay: the name followed by its inputs in parentheses. Example:
        /// SMA with {Period: 20} and EMA with no inputs give "SMA(Period:20)" and "EMA" on separate
        /// lines. An empty or null list gives an empty string.
        /// </summary>
        private string BuildOverlayParametersText()
        {
            if (appliedOverlays == null || appliedOverlays.Count == 0)
                return string.Empty;

            var sb = new System.Text.StringBuilder();
            foreach (var overlay in appliedOverlays)
            {
                string paramsText = "";
                if (overlay.UserInputs != null && overlay.UserInputs.Count > 0)
                {
                    // Values are formatted with their default ToString. A nested object therefore
                    // shows its type name, not its contents.
                    paramsText = "(" + string.Join(", ", overlay.UserInputs.Select(p => $"{p.Key}:{p.Value}")) + ")";
                }
                // A line break is added only before the second and later entries, so there is no
                // leading or trailing blank line.
                if (sb.Length > 0) sb.AppendLine();
                sb.Append($"{overlay.OverlayName}{paramsText}");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Refreshes the header with symbol, source, compression, the newest candle and the overlay
        /// list. Any exception is swallowed, so a header problem never stops the caller.
        /// </summary>
        private void UpdateFloatingInfoPanel()
        {
            try
            {
                // When CurrentSymbol is null, the symbol shown is the data file name without its
                // extension.
                var symbol = CurrentSymbol ?? Path.GetFileNameWithoutExtension(filePath);
                var source = GetSourceDisplayName();
                var compression = GetCompressionDisplayName();

                // Latest candle of the active data
                Model.MarketData latestCandle = null;
                // The newest candle is the last item of activeDataList. If the list is null or
                // empty, latestCandle stays null and is passed on as null.
                if (activeDataList != null && activeDataList.Count > 0)
                {
                    latestCandle = activeDataList.Last();
                }

                // Pass the overlay list so the header can show their parameters
                if (chartHeaderOverlay != null)
                {
                    // The header is updated only when chartHeaderOverlay exists. Otherwise the
                    // method does nothing visible.
                    chartHeaderOverlay.UpdateChartInfo(symbol, source, compression, latestCandle, appliedOverlays);
                }
            }
            catch (Exception)
            {
            }
        }

        #region Preset Save/Load Methods

        /// <summary>
        /// Gets the ChartPreset object representing the current chart state for saving.
        /// </summary>
        public Model.ChartPreset GetCurrentPreset()
        {
            // 1. Extract Symbol from the file name
            string symbol = Path.GetFileNameWithoutExtension(this.filePath);
            // The symbol is taken from the file name, and anything up to and including the first
            // colon is dropped. Example: "X:ABC" becomes "ABC", and "ABC" stays "ABC".
            // LoadPresetData later uses this cleaned name as the symbol to load.
            string cleanSymbol = symbol;
            // Compression is saved either as the integer interval text, such as "60", or as
            // "None". LoadPresetData parses it back with int.TryParse, or treats "None" as no
            // compression. The default preset name joins symbol and compression, for example
            // "ABC_60" or "ABC_None".
            if (symbol.Contains(':'))
            {
                cleanSymbol = symbol.Substring(symbol.IndexOf(':') + 1);
            }

            // 2. Create ChartInfo
            var chartInfo = new Model.ModelChartInfo
            {
                Symbol = cleanSymbol,
                DataSource = this.CurrentSource,
                Compression = this.IsCompressionApplied ? this.compressionInterval.ToString() : "None",
                TotalBarsLoaded = this.marketDataList.Count,
                StartDate = this.visibleRangeMin,
                EndDate = this.visibleRangeMax,
                VisibleBarsRange = this.activeDataList?.Count ?? 0
            };

            // 3. Create Preset
            var preset = new Model.ChartPreset
            {
                Name = $"{chartInfo.Symbol}_{chartInfo.Compression}", // Default name
                ChartInfo = chartInfo,
                ThemeName = CurrentChartThemeName
            };

            // 4. Add Indicators (Sub-chart & Overlays managed by ChartElementManager)
            var managedIndicators = BrivaNex.Models.ChartElementManager.Instance.GetIndicatorsForChart(this);
            // Every indicator managed for this window is saved, each with its own copy of its
            // parameters and plot selections.
            foreach (var inst in managedIndicators)
            {
                // Resolve parameters
                var parameters = new Dictionary<string, object>();
                // Live calculation parameters take priority. Default settings are used only when
                // no live parameters exist, and an empty dictionary when neither has entries.
                if (inst.CalculationParameters != null && inst.CalculationParameters.Count > 0)
                {
                    parameters = new Dictionary<string, object>(inst.CalculationParameters);
                }
                else if (inst.DefaultSettings != null && inst.DefaultSettings.Count > 0)
                {
                    parameters = new Dictionary<string, object>(inst.DefaultSettings);
                }

                // Resolve plot selections
                var plotSelections = new Dictionary<string, bool>();
                // Saved selections take priority. Without them, each declared plot is recorded
                // with its ShowInTooltip flag as its selection.
                if (inst.PlotSelections != null && inst.PlotSelections.Count > 0)
                {
                    foreach (var plot in inst.PlotSelections)
                    {
                        plotSelections[plot.Key] = plot.Value;
                    }
                }
                else if (inst.Plots != null)
                {
                    foreach (var plot in inst.Plots)
                    {
                        plotSelections[plot.Name] = plot.ShowInTooltip;
                    }
                }

                // EnabledPlots holds only the indicator name, and InstanceId comes from UniqueKey,
                // not from a Guid.
                preset.Indicators.Add(new Model.IndicatorSetting
                {
                    InstanceId = inst.UniqueKey,
                    IndicatorName = inst.Name,
                    Parameters = parameters,
                    PlotSelections = plotSelections,
                    EnabledPlots = [inst.Name]
                });
            }

            // 5. Add Overlays
            foreach (var overlay in appliedOverlays)
            {
                // TradeSignals overlays are not saved, in any letter case. After a preset load,
                // AutoRunBacktestWithParameters adds that overlay again from a fresh backtest.
                // Null entries in the list are skipped.
                if (overlay != null && !string.Equals(overlay.OverlayName, "TradeSignals", StringComparison.OrdinalIgnoreCase))
                {
                    // A null UserInputs is saved as an empty parameter dictionary, so every saved
                    // overlay has a non-null Parameters value.
                    var overlayParams = overlay.UserInputs != null ? new Dictionary<string, object>(overlay.UserInputs) : new Dictionary<string, object>();
                    preset.Overlays.Add(new Model.OverlaySetting
                    {
                        InstanceId = overlay.Id.ToString("N"),
                        OverlayName = overlay.OverlayName,
                        Parameters = overlayParams,
                        EnabledPlots = [overlay.OverlayName]
                    });
                }
            }

            // 6. Add Strategy (if applicable)
            if (!string.IsNullOrEmpty(_strategyName))
            {
                // Strategy parameters start from the last backtest's parameters. The compression
                // keys are then overwritten, so they always show the chart's current state even if
                // resampling changed after the backtest.
                var strategyParams = new Dictionary<string, object>();

                // 1. First, add ALL parameters from backtest result (includes all original parameters)
                if (_backtestResult?.Parameters != null)
                {
                    foreach (var kvp in _backtestResult.Parameters)
                    {
                        strategyParams[kvp.Key] = kvp.Value;
                    }
                }

                // 2. Then, ensure compression/resampling state is updated to current chart state
                // This handles cases where user changed resampling after the backtest
                strategyParams["CompressionApplied"] = this.IsCompressionApplied;
                // This key reads the CompressionInterval property, while the ChartInfo compression
                // above reads the compressionInterval field.
                strategyParams["CompressionInterval"] = this.CompressionInterval;

                // HasBacktestResults is true only when a backtest result is present.
                // LoadStrategyFromPreset uses it to decide whether to offer a re-run.
                preset.Strategy = new Model.StrategySetting
                {
                    StrategyName = _strategyName,
                    StrategySource = _strategySource ?? "Unknown",
                    HasBacktestResults = _backtestResult != null,
                    Parameters = strategyParams
                };
            }

            return preset;
        }

        /// <summary>
        /// Loads preset data into the chart without clearing existing state.
        /// </summary>
        public void LoadPresetData(Model.ChartPreset preset)
        {
            // Steps run in a fixed order: source, then data, then compression, title, theme,
            // indicators and overlays, and finally the strategy. Indicators and overlays are
            // calculated on the data just loaded and compressed. An exception in any step stops
            // the steps after it and shows one error box.
            try
            {
                var info = preset.ChartInfo;
                var symbol = info.Symbol;

                CurrentSource = info.DataSource;

                // Parse compression
                int intervalMinutes = 0;
                // Any compression text other than "None" (ignoring case) first counts as needed.
                // Unknown text is turned back to "not needed" by the switch below.
                bool compressionNeeded = !string.Equals(info.Compression, "None", StringComparison.OrdinalIgnoreCase);

                if (compressionNeeded)
                {
                    // A numeric text such as "60" is used as the interval in minutes. Only
                    // non-numeric text reaches the switch below.
                    if (int.TryParse(info.Compression, out intervalMinutes))
                    {
                        // success
                    }
                    else
                    {
                        // handle string like "Weekly"
                        switch (info.Compression.ToUpper())
                        {
                            // Only WEEKLY and MONTHLY, in any case, are recognised. Any other word
                            // sets the interval to 0 and turns compression off, so the data is
                            // shown uncompressed.
                            case "WEEKLY": intervalMinutes = Compression.Weekly; break;
                            case "MONTHLY": intervalMinutes = Compression.Monthly; break;
                            default: intervalMinutes = 0; compressionNeeded = false; break;
                        }
                    }
                }

                // Load data
                if (info.StartDate != null && info.EndDate != null)
                {
                    LoadDataByDateRange(symbol, info.DataSource, info.StartDate.Value, info.EndDate.Value);
                }
                else
                {
                    // With no saved date range, the saved bar count is loaded, or 1000 when it is
                    // 0 or below.
                    int barsToLoad = info.TotalBarsLoaded > 0 ? info.TotalBarsLoaded : 1000;

                    // Request extra data for daily-based presets so indicators are fully plotted.
                    // When the preset uses weekly or monthly compression, more base bars are needed
                    // so that the compressor can give enough compressed bars.
                    if (compressionNeeded && intervalMinutes < 0)
                    {
                        // The bar count is multiplied only when the interval is negative and
                        // equals Monthly or Weekly. Example: a saved count of 200 with Monthly
                        // loads 4200 base bars, and the default 1000 with Weekly loads 5000.
                        if (intervalMinutes == Compression.Monthly) // MONTHLY
                        {
                            barsToLoad *= 21; // Magnification factor for monthly
                        }
                        else if (intervalMinutes == Compression.Weekly) // WEEKLY
                        {
                            barsToLoad *= 5;  // Magnification factor for weekly
                        }
                    }

                    // This is reached only when StartDate or EndDate is missing. When both are
                    // present, the date-range load above is used instead.
                    LoadDataByBarCount(symbol, info.DataSource, barsToLoad);
                }

                // --- Ensure cached symbol-id for live updates when loading presets (web sources) ---
                EnsureSymbolIdCachedForLiveUpdates(symbol, info.DataSource);

                // Apply compression
                // For daily+ resolution data, allow ALL compressed views (both weekly/monthly and intraday like 2H, 3H, 4H)
                // Only block intraday (minute) compression on daily data
                if (compressionNeeded && intervalMinutes != 0)
                {
                    // A positive interval on data whose native resolution is Daily shows a warning
                    // and is not applied. The interval is still stored in compressionInterval
                    // below.
                    if (intervalMinutes > 0 && NativeResolution == Model.DataResolution.Daily)
                    {
                        // Only intraday (minute) compression is invalid on daily data
                        MessageBox.Show("Cannot apply minute-based compression on daily data.",
                            "Invalid Compression", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    else
                    {
                        // Allow: negative = daily-based (weekly/monthly), positive = intraday (1H, 2H, 3H, 4H, etc.)
                        SwitchDataset(true, intervalMinutes);
                    }
                }

                // Update compressionInterval state for correct display
                compressionInterval = intervalMinutes;

                // Update title
                string compressionText = GetCompressionText();
                // The title is the symbol with the compression text in parentheses, taken from
                // GetCompressionText after compressionInterval has been set.
                string titleText = symbol + " (" + compressionText + ")";
                this.Title = titleText;

                // Apply theme if saved
                if (!string.IsNullOrWhiteSpace(preset.ThemeName))
                {
                    // The theme is applied before indicators and overlays are created, so they are
                    // built while that theme is active.
                    ApplyChartThemeByName(preset.ThemeName);
                }

                // Apply indicators and overlays
                using (BrivaNex.ThemeManager.PushChartSettingsOverride(this.chartSettings))
                {
                    // Both loads run while this window's chartSettings are pushed as an override.
                    // The override ends when the using block disposes it, right after the overlays
                    // are loaded.
                    LoadIndicatorsFromPreset(preset.Indicators);
                    LoadOverlaysFromPreset(preset.Overlays);
                }

                // Update theme only to avoid recalculating overlays (which causes double plotting)
                if (!string.IsNullOrWhiteSpace(preset.ThemeName))
                {
                    // This runs only when the preset names a theme, after the overlays exist, so
                    // it restyles them without recalculating them.
                    UpdateThemeOnly();
                }

                // Load strategy
                if (preset.Strategy != null)
                {
                    LoadStrategyFromPreset(preset.Strategy);
                }
            }
            catch (Exception ex)
            {
                // The message shows only the exception text. The full exception, including its
                // stack, goes to debug output on the next line.
                MessageBox.Show($"Error loading preset data:\n{ex.Message}", "Load Preset Error", MessageBoxButton.OK, MessageBoxImage.Error);
                 System.Diagnostics.Debug.WriteLine($"LoadPresetData error: {ex}");
            }
        }

        /// <summary>
        /// Gets the file path for a given symbol and data source.
        /// Delegates to DataSourceManager.GetFilePath.
        /// </summary>
        private string GetFilePathForSymbol(string symbol, string dataSource)
        {
            return DataSourceManager.GetFilePath(symbol, dataSource);
        }

        /// <summary>
        /// Loads indicator sub-charts from preset settings.
        /// </summary>
        private void LoadIndicatorsFromPreset(List<Model.IndicatorSetting> indicators)
        {
            // Each indicator is loaded inside its own try block, so one failure shows a message
            // and the loop goes on with the next indicator.
            foreach (var indicator in indicators)
            {
                try
                {
                     // A null Parameters value is replaced by an empty dictionary. The same
                     // replacement is made again below for PlotIndicator.
                     var result = IndicatorManager.RequestNewIndicator_latest(
                        indicator.IndicatorName,
                        indicator.Parameters ?? new Dictionary<string, object>(),
                        this,
                        false // Don't check GlobalSignalProviderRegistry for preset loading
                    );

                    // Plotting happens only when calculation returns at least one series. An empty
                    // or null result shows a warning for that indicator.
                    if (result != null && result.Count > 0)
                    {
                        // Restore plot selections
                        var savedSelections = indicator.PlotSelections ?? new Dictionary<string, bool>();
                        PlotIndicator(indicator.IndicatorName, result, indicator.Parameters ?? new Dictionary<string, object>(), savedSelections);
                    }
                    else
                    {
                        MessageBox.Show($"Failed to calculate {indicator.IndicatorName}: No data returned.\n\nPlease check if the indicator calculation is implemented correctly.", "Indicator Calculation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                catch (Exception ex)
                {
                    // Provide detailed error message
                    string errorDetails = ex.Message;
                    // Only one level of inner exception is added to the message. Deeper causes are
                    // not shown.
                    if (ex.InnerException != null)
                    {
                        errorDetails += $"\n\nInner exception: {ex.InnerException.Message}";
                    }
                    MessageBox.Show($"Failed to load {indicator.IndicatorName}:\n\n{errorDetails}\n\nCheck the debug output for more details.", "Indicator Load Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Loads overlays from preset settings.
        /// </summary>
        private void LoadOverlaysFromPreset(List<Model.OverlaySetting> overlays)
        {
            foreach (var overlay in overlays)
            {
                try
                {
                     // Skip Backtest Results overlays as they are re-generated by the strategy
                    if (overlay.OverlayName.Contains("Backtest Results") || overlay.OverlayName.Contains("🎯"))
                    {
                        continue;
                    }

                    // Check if overlay exists in definitions
                    var overlayObject = IndicatorDefinitions.GetOverlay(overlay.OverlayName);
                    // An overlay name not found in the definitions is skipped with no message.
                    if (overlayObject == null)
                    {
                         continue;
                    }

                    // Special handling for Ichimoku to ensure correct parameters and plotting
                    if (overlay.OverlayName == "Ichimoku")
                    {
                        // The definition object is bound to this window, whatever chart the saved
                        // overlay referred to.
                        var ichimokuObj = IndicatorDefinitions.GetOverlay("Ichimoku");
                        ichimokuObj.ParentChart = this;

                        // Saved parameters replace the definition's CalculationParameters only
                        // when there is at least one. Otherwise the definition keeps whatever
                        // parameters it already has.
                        if (overlay.Parameters != null && overlay.Parameters.Count > 0)
                        {
                            // Convert JsonElement values to proper types
                            var convertedParams = new Dictionary<string, object>();
                            foreach (var param in overlay.Parameters)
                            {
                                var convertedValue = ConvertParameterValue(param.Value);
                                convertedParams[param.Key] = convertedValue;
                            }
                            ichimokuObj.CalculationParameters = convertedParams;
                        }

                        // When the definition has no parameters, the raw saved Parameters are used
                        // as they are. These may be null or unconverted.
                        var ichimokuParams = ichimokuObj.CalculationParameters ?? overlay.Parameters;
                        
                        // Add overlay to appliedOverlays BEFORE plotting to prevent an orphaned panel
                        var overlayData = new OverlayData("Ichimoku", ichimokuParams, this);
                        // The entry is added before plotting, so the plot can link to an overlay
                        // instance that already exists in appliedOverlays.
                        appliedOverlays.Add(overlayData);
                        
                        // Pass the GUID to PlotIchimoku to link the panel to the overlay instance
                        PlotIchimoku(ichimokuObj, overlayData.Id);
                    }
                    else
                    {
                        // Store preset parameters temporarily for this overlay
                        var presetParams = new Dictionary<string, object>();
                        // Each saved value is converted from its JSON form, so the overlay
                        // receives int, double, bool or string values. Null Parameters give an
                        // empty dictionary.
                        if (overlay.Parameters != null)
                        {
                            foreach (var param in overlay.Parameters)
                            {
                                // Convert JsonElement values to proper types
                                var convertedValue = ConvertParameterValue(param.Value);
                                presetParams[param.Key] = convertedValue;
                            }
                        }

                        // The preset parameters are stored in this field only while AddNewOverlay
                        // runs. The field is set back to null right after, so a later call to
                        // AddNewOverlay does not see these values.
                        _presetOverlayParameters = presetParams;
                        AddNewOverlay(overlay.OverlayName);
                        _presetOverlayParameters = null;
                    }
                }
                catch (Exception)
                {
                    // Skip overlays that fail to load and continue
                }
            }
        }

        /// <summary>
        /// Loads a strategy from preset settings.
        /// </summary>
        private void LoadStrategyFromPreset(Model.StrategySetting strategySetting)
        {
            // The method records the strategy, finds its definition by display name, and may offer
            // to re-run the backtest. Any exception becomes a warning box.
            try
            {
                // A preset without a strategy name changes nothing, and the current strategy
                // fields keep their values.
                if (string.IsNullOrEmpty(strategySetting.StrategyName))
                    return;

                // Set strategy info
                _strategyName = strategySetting.StrategyName;
                _strategySource = strategySetting.StrategySource;

                // Find the strategy definition
               var strategyDef = BrivaNex.Backtest.StrategyRegistry.AllStrategies
                     .FirstOrDefault(s => s.DisplayName == strategySetting.StrategyName);

                // When no registered strategy has this display name, only an information box is
                // shown. The name and source have already been stored above.
                if (strategyDef == null)
                {
                    MessageBox.Show($"Strategy '{strategySetting.StrategyName}' is not available in the current registry.\n\nYou may need to manually select and run the strategy.",
                        "Strategy Not Found", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Ask user if they want to re-run the backtest
                if (strategySetting.HasBacktestResults && strategySetting.Parameters?.Count > 0)
                {
                    // Convert JsonElement parameters before running
                    var convertedParams = new Dictionary<string, object>();
                    // The converted values replace strategySetting.Parameters. Both the message
                    // below and the deferred backtest therefore use the converted dictionary.
                    foreach (var param in strategySetting.Parameters)
                    {
                        var convertedValue = ConvertParameterValue(param.Value);
                        convertedParams[param.Key] = convertedValue;
                    }
                    strategySetting.Parameters = convertedParams;

                    // STEP 1: Inform user that parameters were loaded
                    var paramsList = string.Join("\n", strategySetting.Parameters.Select(p => $"  {p.Key}: {p.Value}"));
                    // The parameter list is shown one per line with two-space indents, for example
                    // "  Period: 14".
                    var result = MessageBox.Show(
                        $"Strategy '{strategySetting.StrategyName}' was loaded with its optimized parameters:\n\n{paramsList}\n\nWould you like to automatically run the backtest with these saved parameters?",
                        "Auto-run Backtest?",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);

                    // The backtest is queued at Background priority, so it runs after the current
                    // preset load has returned and higher-priority dispatcher work has been
                    // handled. Exceptions from the run are caught inside the queued call and shown
                    // as a warning.
                    if (result == MessageBoxResult.Yes)
                    {
                        // STEP 2: Run backtest with loaded parameters (deferred)
                        Application.Current.Dispatcher.BeginInvoke(() =>
                        {
                            try
                            {
                                AutoRunBacktestWithParameters(strategyDef, strategySetting.Parameters);
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show($"Failed to auto-run backtest: {ex.Message}", "Auto-backtest Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                            }
                        }, DispatcherPriority.Background);
                    }
                    // After this branch, the notice below for results without parameters is never
                    // shown.
                    return; // Parameters were handled above
                }

                // If no parameters were saved but has backtest results, just notify
                if (strategySetting.HasBacktestResults)
                {
                    MessageBox.Show($"Strategy '{strategySetting.StrategyName}' was loaded.\n\nPlease re-run the backtest to see the trading signals.",
                        "Strategy Loaded", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to load strategy '{strategySetting.StrategyName}':\n\n{ex.Message}", "Strategy Load Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Automatically runs a backtest using saved optimized parameters.
        /// </summary>
        private void AutoRunBacktestWithParameters(BrivaNex.Backtest.StrategyDefinition strategyDef, Dictionary<string, object> parameters)
        {
            // Runs the strategy on the active data and stores the result, then adds the
            // TradeSignals overlay again. If the required data is missing or the run fails, the
            // exception is rethrown to the caller.
            try
            {
                // Ensure we have data
                if (marketDataList == null || marketDataList.Count == 0)
                {
                    throw new InvalidOperationException("Market data is not available for backtest");
                }

                // The symbol passed to the runner is the file name without its extension, so an
                // empty path cannot be used.
                if (string.IsNullOrEmpty(filePath))
                {
                    throw new InvalidOperationException("File path is not set");
                }

                // Get active data
                var dataToUse = activeDataList ?? marketDataList;

                // Run the backtest (parameters were already converted in LoadStrategyFromPreset)
                var result = BrivaNex.Backtest.BacktestRunner.RunStrategy(
                    this,
                    Path.GetFileNameWithoutExtension(filePath),
                    CurrentSource,
                    strategyDef,
                    parameters,
                    dataToUse
                );

                // A null result shows an information box, and no overlay or provider is changed.
                if (result != null)
                {
                    // Set the backtest result
                    SetBacktestResult(result, strategyDef.DisplayName, "Preset");

                    // Re-add the TradeSignals overlay, which is skipped when presets are saved
                    RemoveExistingTradeSignalsOverlay();
                    // The removal call runs before the add, so the chart is left with the one
                    // TradeSignals overlay added here.
                    AddNewOverlay("TradeSignals");

                    // Also add to global provider for general visibility across windows
                    if (_tradeList != null && _tradeList.Count > 0)
                    {
                        BrivaNex.Services.TradeSignalProvider.CurrentTrades = _tradeList;
                    }
                }
                else
                {
                    MessageBox.Show("Auto-backtest completed but no results were generated.", "No Results", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Stack trace: {ex.StackTrace}");
                // The stack is written to debug output and then the exception is rethrown
                // unchanged. In LoadStrategyFromPreset it reaches the catch inside the queued
                // call.
                throw;
            }
        }

        /// <summary>
        /// Converts JsonElement and string values from presets to proper C# types.
        /// </summary>
        private object ConvertParameterValue(object value)
        {
            // Turns preset values into int, double, decimal, bool or string, trying narrower
            // number types first. Example: JSON 14 gives int 14, JSON 2.5 gives double 2.5, and
            // the plain string "20" gives int 20.
            if (value == null) return null;

            // Handle JsonElement (which System.Text.Json uses internally)
            if (value is System.Text.Json.JsonElement jsonElement)
            {
                // Array, Object and Null JSON values reach the default branch and come back as
                // their ToString text.
                switch (jsonElement.ValueKind)
                {
                    case System.Text.Json.JsonValueKind.Number:
                        // Try int first, then double
                        if (jsonElement.TryGetInt32(out int intVal)) return intVal;
                        // Double is tried only after int fails, for example for fractions or
                        // numbers outside the int range. Decimal is reached only if double also
                        // fails.
                        if (jsonElement.TryGetDouble(out double doubleVal)) return doubleVal;
                        if (jsonElement.TryGetDecimal(out decimal decimalVal)) return decimalVal;
                        break;
                    // A JSON string holding a number becomes int or double. A JSON string "true"
                    // stays a string, because this branch does not try bool parsing.
                    case System.Text.Json.JsonValueKind.String:
                        var strVal = jsonElement.GetString();
                        // Check if it's actually a number stored as string
                        if (int.TryParse(strVal, out int intFromStr)) return intFromStr;
                        // double.TryParse uses the current culture, so decimal-separator handling
                        // follows the machine's settings.
                        if (double.TryParse(strVal, out double doubleFromStr)) return doubleFromStr;
                        return strVal;
                    case System.Text.Json.JsonValueKind.True:
                        return true;
                    case System.Text.Json.JsonValueKind.False:
                        return false;
                    default:
                        return jsonElement.ToString();
                }
            }

            // Try to convert string numbers to proper types
            if (value is string strValue)
            {
                // Plain strings go through the same int, then double, order. Unlike the JSON
                // string branch, this path also turns "true" or "false" into a bool.
                if (int.TryParse(strValue, out int intValue)) return intValue;
                if (double.TryParse(strValue, out double doubleValue)) return doubleValue;
                if (bool.TryParse(strValue, out bool boolValue)) return boolValue;
                return strValue;
            }

            // Values that are neither JsonElement nor string, such as numbers already typed, are
            // returned unchanged.
            return value;
        }

        /// <summary>
        /// Ensures the symbol ID is cached for live updates when loading presets (web sources).
        /// </summary>
        private void EnsureSymbolIdCachedForLiveUpdates(string symbolName, string dataSource)
        {
            // The Web5m check is made first. A symbol that would match both checks only takes the
            // Web5m path. All errors are written to debug output and never reach the caller.
            try
            {
                // Check if this is a Web5m source and ensure symbol ID is cached
                if (Web5mDataConverter.IsWeb5mPath("Web5m:" + symbolName))
                {
                    // The cache lookup runs on the calling thread. The network request is started
                    // only when no id is cached yet.
                    var cachedId = Web5mMasterDataService.Instance.GetCachedSymbolId(symbolName);
                    if (string.IsNullOrEmpty(cachedId))
                    {
                        // GetLatestBarsAsync populates the symbol ID cache
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                // The request for a single bar is made only for its side effect of
                                // filling the id cache. The method does not wait for the task, so
                                // the preset load goes on while it runs.
                                await Web5mMasterDataService.Instance.GetLatestBarsAsync(symbolName, 1, "5");
                                var newCachedId = Web5mMasterDataService.Instance.GetCachedSymbolId(symbolName);
                            }
                            catch (Exception preCacheEx)
                            {
                                System.Diagnostics.Debug.WriteLine($"[nextDorm] Pre-cache warning for preset load (Web5m): {preCacheEx.Message}");
                            }
                        });
                    }
                }
                else if (Web30mDataConverter.IsWeb30mPath("Web30m:" + symbolName))
                {
                    // Same pattern as the Web5m branch, but with the 30-minute service and
                    // resolution "30".
                    var cachedId = Web30mMasterDataService.Instance.GetCachedSymbolId(symbolName);
                    if (string.IsNullOrEmpty(cachedId))
                    {
                        // GetLatestBarsAsync populates the symbol ID cache
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                // On success, the id read back after the request is written to
                                // debug output.
                                await Web30mMasterDataService.Instance.GetLatestBarsAsync(symbolName, 1, "30");
                                var newCachedId = Web30mMasterDataService.Instance.GetCachedSymbolId(symbolName);
                                System.Diagnostics.Debug.WriteLine($"[nextDorm] Pre-cached symbol ID for {symbolName}: {newCachedId}");
                            }
                            catch (Exception preCacheEx)
                            {
                                System.Diagnostics.Debug.WriteLine($"[nextDorm] Pre-cache warning for preset load (Web30m): {preCacheEx.Message}");
                            }
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[nextDorm] Error in EnsureSymbolIdCachedForLiveUpdates: {ex.Message}");
            }
        }

        #endregion

        #region Control Initialization and Event Methods

        /// <summary>
        /// Initializes chart refresh manager event handlers.
        /// </summary>
        private void InitializeChartEvents()
        {
            // Subscribe to refresh manager events
            ChartRefreshManager.ChartDataCleared += OnChartDataCleared;
            // All three refresh-manager events are handled by this window. Once subscribed, the
            // handlers run whenever the manager raises these events.
            ChartRefreshManager.ChartReadyForDataLoad += OnChartReadyForDataLoad;
            // OnChartDataLoaded is subscribed here as well. It is registered in the same place as
            // the other two handlers.
            ChartRefreshManager.ChartDataLoaded += OnChartDataLoaded;
        }

        /// <summary>
        /// Called by ChartRefreshManager when chart is cleared
        /// </summary>
        private void OnChartDataCleared(object sender, EventArgs e)
        {
            // Suspend chart updates while new data is loaded
            chartSuspender = sciChart.SuspendUpdates();
        }

       #endregion
        }

    }
