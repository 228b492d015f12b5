using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media; 
using System.Windows.Threading;
using Newtonsoft.Json;
using SciChart.Charting;
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Annotations;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.PointMarkers;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Data.Model;
using Skender.Stock.Indicators;
using Size = System.Windows.Size;
using Microsoft.Win32;
using System.Data;


using BrivaNex.Models;
using BrivaNex.Services;
using BrivaNex.Helpers;
using static System.Collections.Specialized.BitVector32;
using BrivaNex.Backtest;
using BrivaNex.AlgoSetup;

namespace BrivaNex
{
    public partial class ChartWindow : Window
    {
        #region Simulate via Algo Setup

        /// <summary>
        /// Builds simulation-trigger menu items directly into the provided ContextMenu.
        /// When a single indicator is found the items are added flat; when multiple indicators are found
        /// each gets a SubMenu submenu.
        /// </summary>
        private void BuildSimulateMenuItems(ContextMenu cm, List<(string IndicatorName, bool IsOverlay)> names)
        {
            // The store is loaded once per menu build, and each indicator filters that same list.
            var store = new BrivaNex.AlgoSetup.Services.AlgoSetupProfileStore();
            var allProfiles = store.Load();

            foreach (var entry in names)
            {
                var profiles = allProfiles
                    .Where(p => p.IndicatorName == entry.IndicatorName)
                    .OrderBy(p => p.Name)
                    .ToList();

                // Parent menu item — submenu when multiple indicators, flat when only one
                MenuItem? submenuContainer = null;
                // A single indicator gets flat items in the context menu. Two or more each get a
                // submenu headed by the indicator name.
                if (names.Count > 1)
                {
                    submenuContainer = new MenuItem { Header = entry.IndicatorName };
                    cm.Items.Add(submenuContainer);
                }
                // The cast gives both operands of ?? the common ItemsControl type, since MenuItem
                // and ContextMenu share no other. Items go into the submenu when one exists and
                // straight into the context menu otherwise.
                var itemTarget = (System.Windows.Controls.ItemsControl?)submenuContainer ?? cm;

                if (profiles.Count == 0)
                {
                    itemTarget.Items.Add(new MenuItem
                    {
                        Header = "(no profiles saved)",
                        IsEnabled = false,
                        Foreground = System.Windows.Media.Brushes.Gray,
                        FontStyle = System.Windows.FontStyles.Italic
                    });
                    itemTarget.Items.Add(new Separator());
                }
                else
                {
                    foreach (var profile in profiles)
                    {
                        var profileItem = new MenuItem { Header = profile.Name };
                        // Changing the order or types in this tuple breaks the pattern match in
                        // AlgoSetupSimulate_ContextMenu_Click, which then ignores the click.
                        profileItem.Tag = (entry.IndicatorName, entry.IsOverlay, profile);
                        profileItem.Click += AlgoSetupSimulate_ContextMenu_Click;
                        itemTarget.Items.Add(profileItem);
                    }
                    itemTarget.Items.Add(new Separator());
                }

                // Default (run now) and Save options
                var defaultItem = new MenuItem { Header = "Default (run now)" };
                // The null is cast to the profile type so the Tag is a ValueTuple<string, bool,
                // AlgoSetupProfile?>, the exact shape the click handler pattern-matches. A null
                // profile there selects the default path.
                defaultItem.Tag = (entry.IndicatorName, entry.IsOverlay, (BrivaNex.AlgoSetup.Models.AlgoSetupProfile?)null);
                defaultItem.Click += AlgoSetupSimulate_ContextMenu_Click;
                itemTarget.Items.Add(defaultItem);

                var saveItem = new MenuItem { Header = "Save a profile..." };
                // A two-element tuple, matched as ValueTuple<string, bool> by the save handler.
                // Adding a third element would make that handler return without opening the
                // dialog.
                saveItem.Tag = (entry.IndicatorName, entry.IsOverlay);
                saveItem.Click += AlgoSetupSaveProfile_ContextMenu_Click;
                itemTarget.Items.Add(saveItem);
            }
        }

        private async void AlgoSetupSimulate_ContextMenu_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem mi) return;
            // Only the three-element tuple from profile and default items matches. The two-element
            // tuple on the save item, or any other Tag, makes this handler return silently.
            if (mi.Tag is not ValueTuple<string, bool, BrivaNex.AlgoSetup.Models.AlgoSetupProfile?> tag) return;
            var indicatorName = tag.Item1;
            var isOverlay = tag.Item2;
            var profile = tag.Item3;

            // Priority: explicit profile.PresetKey → most recently used stored profile → IndicatorFinalObject.SignalMethodPresets[0].PresetKey → null
            string? presetKey;
            // A selected profile with an empty PresetKey falls through to the resolver. The
            // resolver may return the key of a different profile for the same indicator, the one
            // with the latest LastUsed.
            if (profile != null && !string.IsNullOrEmpty(profile.PresetKey))
                presetKey = profile.PresetKey;
            else
                presetKey = ResolvePresetKeyForSimulate(indicatorName, isOverlay);

            if (presetKey == null)
            {
                System.Windows.MessageBox.Show(
                    $"No signal method configured for {indicatorName}.\nUse AlgoSetup → Simulate to configure and save a profile.",
                    "No Method Found", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            // Build options — apply profile if available, otherwise empty defaults
            var runOptions = profile != null
                ? BuildOptionsFromProfile(profile)
                : new BrivaNex.AlgoSetup.Models.AlgoSetupOptions();

            // Refresh LastUsed on selection
            if (profile != null)
            {
                // LastUsed is written before the run starts and after presetKey is resolved. The
                // update therefore affects only later resolutions, where the most recently used
                // profile wins.
                profile.LastUsed = DateTime.Now;
                var store = new BrivaNex.AlgoSetup.Services.AlgoSetupProfileStore();
                store.AddOrUpdate(profile);
            }

            // On the default item, presetKey may come from a stored profile while runOptions stay
            // as empty defaults, because options are built only from the clicked profile.
            await BrivaNex.AlgoSetup.AlgoSetupRunner.RunSimulationAsync(
                this, this, indicatorName, presetKey, runOptions);
        }

        private void AlgoSetupSaveProfile_ContextMenu_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem mi) return;
            if (mi.Tag is not ValueTuple<string, bool> tag) return;

            var dlg = new BrivaNex.AlgoSetup.Views.SimulateDialog(this);
            dlg.ShowDialog();
        }

        /// <summary>Maps a persisted profile into the AlgoSetupOptions shape the runner expects.</summary>
        private BrivaNex.AlgoSetup.Models.AlgoSetupOptions BuildOptionsFromProfile(
            BrivaNex.AlgoSetup.Models.AlgoSetupProfile profile)
        {
            var options = new BrivaNex.AlgoSetup.Models.AlgoSetupOptions();

            // A null or unrecognized Direction string maps to Both, never to an error.
            options.Direction = profile.Direction switch
            {
                "LongOnly"  => BrivaNex.AlgoSetup.Models.TradeDirectionFilter.LongOnly,
                "ShortOnly" => BrivaNex.AlgoSetup.Models.TradeDirectionFilter.ShortOnly,
                _            => BrivaNex.AlgoSetup.Models.TradeDirectionFilter.Both
            };

            options.IntradayOnly = profile.IntradayOnly;
            options.ReenterCarryOver = profile.ReenterCarryOver;

            // TryParse returns false for null or malformed text, so the option keeps its default.
            // For example, "09:30" parses to 9 hours 30 minutes.
            if (TimeSpan.TryParse(profile.SessionStart, out var ss))
                options.SessionStart = ss;
            if (TimeSpan.TryParse(profile.SessionEnd, out var se))
                options.SessionEnd = se;

            options.StopLossPoints = profile.StopLossPoints;
            options.TakeProfitPoints = profile.TakeProfitPoints;
            // A null cap leaves the option's own default in place rather than overwriting it.
            if (profile.MaxProfit.HasValue) options.MaxProfit = profile.MaxProfit.Value;
            if (profile.MaxLoss.HasValue)   options.MaxLoss   = profile.MaxLoss.Value;

            return options;
        }

        /// <summary>
        /// Resolves the signal method/preset key for an indicator.
        /// A stored profile with a preset key takes precedence.
        /// For overlays: reads SignalMethodPresets[0].PresetKey from the overlay definition.
        /// For sub-plots: reads SignalMethodPresets[0].PresetKey from the indicator definition.
        /// </summary>
        private string? ResolvePresetKeyForSimulate(string indicatorName, bool isOverlay)
        {
            // Check for an explicit profile override first
            var store = new BrivaNex.AlgoSetup.Services.AlgoSetupProfileStore();
            // The latest LastUsed wins. OrderByDescending is stable, so equal timestamps keep the
            // order the store returned.
            var profileOverride = store.Load()
                .Where(p => p.IndicatorName == indicatorName)
                .OrderByDescending(p => p.LastUsed)
                .FirstOrDefault();
            if (profileOverride != null && !string.IsNullOrEmpty(profileOverride.PresetKey))
                return profileOverride.PresetKey;

            // Fall back to the built-in preset from the definition
            var defn = isOverlay
                ? IndicatorDefinitions.GetOverlay(indicatorName)
                : IndicatorDefinitions.GetIndicator(indicatorName);
            // A missing definition, a null preset list or an empty preset list all yield null,
            // which the caller reports as "No Method Found".
            if (defn == null) return null;
            var presets = defn.SignalMethodPresets;
            if (presets == null) return null;
            var firstPreset = presets.FirstOrDefault();
            return firstPreset?.PresetKey;
        }

        private void EditOverlayFromSubmenu_Click(object sender, RoutedEventArgs e)
        {
            var mi = sender as System.Windows.Controls.MenuItem;
            // The Tag carries the instance ID, so two overlays with the same name are told apart.
            var overlayInstanceId = mi?.Tag as string; // stable per-instance ID, not overlay name
            if (!string.IsNullOrEmpty(overlayInstanceId))
            {
                if (!BrivaNex.ChartElementsPanel.EditOverlayByIdInvisibly(overlayInstanceId, this))
                    MessageBox.Show($"Could not edit overlay.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void DeleteOverlayFromSubmenu_Click(object sender, RoutedEventArgs e)
        {
            var mi = sender as System.Windows.Controls.MenuItem;
            var overlayInstanceId = mi?.Tag as string; // stable per-instance ID
            if (!string.IsNullOrEmpty(overlayInstanceId))
            {
                // Look up display name for the confirmation dialog
                var overlayName = appliedOverlays
                    .FirstOrDefault(o => o.Id.ToString("N") == overlayInstanceId)?.OverlayName ?? "overlay";
                // The display name comes from matching Id.ToString("N"), which is 32 hex digits
                // without hyphens, so the Tag must use that format. With no match the name falls
                // back to "overlay" and deletion is still attempted by ID.
                var result = System.Windows.MessageBox.Show($"Delete overlay '{overlayName}' from chart?",
                    "Confirm Deletion",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    if (BrivaNex.ChartElementsPanel.DeleteOverlayByIdInvisibly(overlayInstanceId, this))
                        System.Windows.MessageBox.Show($"Overlay '{overlayName}' has been removed.", "Element Removed", MessageBoxButton.OK, MessageBoxImage.Information);
                    else
                        System.Windows.MessageBox.Show($"Could not delete overlay '{overlayName}'.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Helper method to delete an indicator without UI collections from ChartElementsPanel
        /// </summary>
        private bool DeleteIndicatorWithoutUICollection(string indicatorUniqueKey)
        {
            // Get indicator data from ChartElementManager
            var indicators = BrivaNex.Models.ChartElementManager.Instance.GetIndicatorsForChart(this);
            // An unknown key returns false before ChartElementsPanel is touched.
            var indicatorToRemove = indicators.FirstOrDefault(ind => ind.UniqueKey == indicatorUniqueKey);

            if (indicatorToRemove == null)
            {
                return false; // Indicator not found
            }

            // Create a simple dummy collection that doesn't actually contain any UI elements
            // This satisfies the method signature while preventing UI updates
            var dummyCollection = new ObservableCollection<ChartElementViewModel>();

            // Populate dummy collection with data from ChartElementManager (no UI elements)
            foreach (var ind in indicators)
            {
                // Each entry carries only UniqueKey and Name. Every indicator of this chart is
                // included, including the one being removed.
                dummyCollection.Add(new ChartElementViewModel
                {
                    UniqueKey = ind.UniqueKey,
                    Name = ind.Name
                });
            }

            // Call the invisible method which will skip all UI operations
            return ChartElementsPanel.DeleteIndicatorInvisibly(indicatorUniqueKey, this, dummyCollection);
        }

        #endregion
        #region Clone Chart Implementation

        /// <summary>
        /// Clone chart button click handler - creates a new chart window with the same data and settings
        /// </summary>
        private void CloneChart_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var mainWindow = Application.Current.MainWindow as MainWindow;
                if (mainWindow == null)
                {
                    System.Windows.MessageBox.Show("Cannot access main window for chart cloning.",
                                   "Clone Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Get current chart information
                CloneCurrentChart(mainWindow);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Error cloning chart: {ex.Message}",
                               "Clone Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CloneCurrentChart(MainWindow mainWindow)
        {
            // Create a new ChartWindow with the EXACT SAME data source
            var clonedChart = new ChartWindow(this.FilePath, this.chartSettings.Clone(), false)
            {
                NativeResolution = this.NativeResolution,
                CurrentSymbol = this.CurrentSymbol,
                CurrentSource = this.CurrentSource
            };

            // CRITICAL: The cloned chart uses the EXACT same FilePath as the original

            // Calculate offset position for the cloned window
            // Position it slightly offset from the original to make both visible
            int windowCount = Application.Current.Windows.OfType<ChartWindow>().Count();
            // For example, 12 ChartWindows give a multiplier of 2, so the clone sits 100 + 60 =
            // 160 px right of and below this window. Any multiple of 10 gives the base offset of
            // 100 px.
            double offsetAmount = 30; // pixels to offset
            double offsetMultiplier = windowCount % 10; // Reset offset every 10 windows to prevent going off-screen

            clonedChart.Left = this.Left + 100 + (offsetAmount * offsetMultiplier);
            clonedChart.Top = this.Top + 100 + (offsetAmount * offsetMultiplier);
            // Manual startup location makes WPF honor the Left and Top set above.
            clonedChart.WindowStartupLocation = WindowStartupLocation.Manual;

            // Show the cloned chart
            clonedChart.Show();

            // Synchronize the data compression state
            if (this.isUsingCompressedData && this.compressionInterval != 0)
            {
                // Compression is switched after Show and only when the interval is non-zero.
                // Otherwise the clone stays on the dataset it was constructed with.
                clonedChart.SwitchDataset(true, this.compressionInterval);
                Debug.WriteLine($"Applied compression state: {this.compressionInterval}min to cloned chart");
            }

            // Update cloned chart title
            clonedChart.RefreshChartTitle();

            // If this chart has a backtest result, apply it to the clone
            if (HasAppliedStrategy())
            {
                // The result is set before the deferred pass below runs, so
                // clonedChart.HasAppliedStrategy() there sees it and the Trade Signals overlay is
                // re-added.
                clonedChart.SetBacktestResult(_backtestResult, _strategyName, _strategySource);
                Debug.WriteLine($"[StrategyClone] Applied backtest result to cloned chart");
            }

            // Wait for the new chart to fully load before cloning indicators and overlays
            clonedChart.Dispatcher.BeginInvoke(new Action(async () =>
            {
                // The work is queued at Background priority and then waits 500 ms before cloning.
                // Indicators go first, then overlays, then Trade Signals. The lambda is async
                // void, so this try is the only place its exceptions surface.
                try
                {
                    // Wait a bit for chart initialization
                    await Task.Delay(500);

                    // Clone indicators
                    CloneIndicators(clonedChart);

                    // Clone overlays
                    CloneOverlays(clonedChart);

                    // Re-add Trade Signals overlay if original chart had backtest results
                    if (clonedChart.HasAppliedStrategy())
                    {
                        // The overlay is added by name only, after the cloned overlays.
                        clonedChart.AddNewOverlay("TradeSignals");
                        Debug.WriteLine($"[StrategyClone] Re-added Trade Signals overlay to cloned chart");
                    }
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show($"Warning: Some indicators or overlays may not have been cloned properly: {ex.Message}",
                       "Clone Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }), DispatcherPriority.Background);

            // Bring the cloned window to focus
            clonedChart.Activate();
        }

        /// <summary>
        /// Clone all existing indicators to the target chart window
        /// </summary>
        private void CloneIndicators(ChartWindow targetChart)
        {
            try
            {
                var indicators = BrivaNex.Models.ChartElementManager.Instance.GetIndicatorsForChart(this);
                // A null or empty list ends the method with only a debug message.
                if (indicators == null || indicators.Count == 0)
                {
                    Debug.WriteLine("No indicators to clone");
                    return;
                }

                // The target chart already has the user settings from the source chart
                // (passed in constructor: new ChartWindow(FilePath, chartSettings.Clone(), false))
                Debug.WriteLine($"Starting to clone {indicators.Count} indicators with existing user settings");

                // The try wraps the whole loop, so one failing indicator stops the remaining ones
                // and is only written to the debug output.
                foreach (var indicator in indicators)
                {
                    // CRITICAL: Use the EXACT same settings as the original indicator
                    // This ensures the calculations produce identical results
                    Dictionary<string, XyDataSeries<DateTime, double>> newSeries = default;

                    // PRIMARY: Use the exact same settings from the original indicator
                    // The UserInputs are already in the correct format and match the original calculation exactly
                    newSeries = IndicatorManager.RequestNewIndicator_latest(
                        indicator.Name,
                        indicator.DefaultSettings,  // Use EXACT same settings as original = identical results
                        targetChart,
                        false
                    );

                    // A null or empty result skips the indicator without any message to the user.
                    if (newSeries != null && newSeries.Count > 0)
                    {
                        // Show all plots of the indicator
                        var plotsVisibility = indicator.Plots?.ToDictionary(p => p.Name, p => true);

                        // Plot the cloned indicator
                        targetChart.PlotIndicator(
                            indicator.Name,
                            newSeries,
                            indicator.DefaultSettings, // Same settings as the original
                            plotsVisibility
                        );

                        Debug.WriteLine($"Successfully cloned indicator: {indicator.Name}");
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error in CloneIndicators: {ex.Message}");
            }
        }

        /// <summary>
        /// Clone all existing overlays to the target chart window
        /// </summary>
        private void CloneOverlays(ChartWindow targetChart)
        {
            try
            {
                if (this.appliedOverlays == null || this.appliedOverlays.Count == 0)
                {
                    Debug.WriteLine("No overlays to clone");
                    return;
                }

                // The target chart already has the user settings from the source chart
                // (passed in constructor: new ChartWindow(FilePath, chartSettings.Clone(), false))
                Debug.WriteLine($"Starting to clone {this.appliedOverlays.Count} overlays with existing user settings");

                // The try wraps the whole loop, so one failing overlay stops the remaining ones.
                foreach (var overlay in this.appliedOverlays)
                {
                    if (overlay.OverlayName == "Ichimoku")
                    {
                        // Add to target chart's applied overlays list
                        var ichimokuOverlayData = new OverlayData("Ichimoku", overlay.UserInputs, targetChart);
                        // Ichimoku is recorded in the clone's list before plotting. Its GetOverlay
                        // result is used without a null check, unlike the other overlays.
                        targetChart.appliedOverlays.Add(ichimokuOverlayData);

                        // Get the overlay object and prepare it for plotting
                        var indicatorFinalObject = IndicatorDefinitions.GetOverlay("Ichimoku");
                        indicatorFinalObject.ParentChart = targetChart;
                        indicatorFinalObject.CalculationParameters = overlay.UserInputs;

                        // Plot the Ichimoku overlay with the new overlay's Id
                        targetChart.PlotIchimoku(indicatorFinalObject, ichimokuOverlayData.Id);

                        Debug.WriteLine("Successfully cloned Ichimoku overlay with preserved settings");
                    }
                    else
                    {
                        // Handle other overlays (Pivots, SupportResistance, VolumeProfileVisible, etc.)
                        var newOverlayData = new OverlayData(
                            overlay.OverlayName,
                            overlay.UserInputs,
                            targetChart
                        );

                        // Each overlay type has unique calculation methods
                        var overlaySeries = IndicatorManager.RequestNewOverlay(
                            overlay.OverlayName,
                            overlay.UserInputs,
                            null
                        );

                        // Plotting needs non-empty series and a definition. The OverlayData is
                        // still added to the clone's list below when either is missing, so the
                        // list can hold overlays with nothing drawn.
                        if (overlaySeries != null && overlaySeries.Count > 0)
                        {
                            // Get fresh definition and apply stored color settings from existing overlay data
                            var indicatorFinalObject = IndicatorDefinitions.GetOverlay(overlay.OverlayName);

                            if (indicatorFinalObject != null)
                            {
                                // Apply the same color settings as the original overlay
                                targetChart.ApplyUserColorSettings(indicatorFinalObject, overlay.UserInputs);

                                // Every returned series key is shown. No per-plot visibility is
                                // copied from the original.
                                var plotsVisibility = overlaySeries.Keys.ToDictionary(key => key, key => true);

                                // Plot the overlay with same settings and the new overlay's Id
                                targetChart.PlotOverlay(overlay.OverlayName, overlaySeries, overlay.UserInputs,
                                    indicatorFinalObject, plotsVisibility, newOverlayData.Id);
                            }
                        }

                        // Add to target chart's applied overlays list
                        targetChart.appliedOverlays.Add(newOverlayData);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error in CloneOverlays: {ex.Message}");
            }
        }
        #endregion 

        public void StartElasticTrendline()
        {
            // The flag is raised before the null check, so it stays true when there is no chart
            // and the method returns.
            isDrawingElasticTrendline = true;
            if (sciChart == null)
                return;

            // Attach an annotation modifier to enable drawing a trendline annotation.
            var annotationModifier = new AnnotationCreationModifier
            {
                AnnotationType = typeof(LineAnnotation),
                IsEnabled = true,        // Explicitly enabled
                ReceiveHandledEvents = true
            };

            // When an annotation is created, move it to the below-chart canvas
            // so the chart can “see” mouse events again.
            annotationModifier.AnnotationCreated += (s, e) =>
            {
                // Drawing is complete.
                isDrawingElasticTrendline = false;
                // Assuming the last annotation added is the trendline annotation
                if (sciChart.Annotations.Count > 0)
                {
                    // This relies on the newly created line being the last annotation in the
                    // collection.
                    var lastAnnotation = sciChart.Annotations.Last() as LineAnnotation;
                    if (lastAnnotation != null)
                    {
                        // Place the annotation below the chart so that
                        // subsequent LMB events reach the chart rather than being intercepted.
                        lastAnnotation.AnnotationCanvas = SciChart.Charting.Visuals.Annotations.AnnotationCanvas.BelowChart;
                    }
                }

                // Also, re-focus the chart (this helps in forcing re-rendering)
                sciChart.Focus();

                // Reapply shared modifiers immediately to ensure LMB events work right away
                var modifierGroup = sciChart.ChartModifier as ModifierGroup;
                // The interim group drops rollover. MouseEventGroup "SharedCrosshair" puts this
                // chart's modifiers in the same mouse-event group as other charts using that name.
                if (modifierGroup != null)
                {
                    // Create a new modifier group with all shared modifiers except rollover
                    var newGroup = new ModifierGroup(
                        modifierGroup.ChildModifiers
                            .Where(mod => !(mod is RolloverModifier))
                            .ToArray()
                    );
                    newGroup.MouseEventGroup = "SharedCrosshair";
                    sciChart.ChartModifier = newGroup;
                }

                // Invalidate chart to ensure re-rendering
                sciChart.InvalidateElement();

                // Small delay then restore the full modifier set including rollover
                Task.Delay(100).ContinueWith(_ =>
                {
                    // The continuation runs on a thread-pool thread, so chart access is marshalled
                    // back to the UI thread. The restored group is a new fixed set, not the group
                    // in use before drawing began.
                    Dispatcher.Invoke(() =>
                    {
                        // Create rollover modifier with shared mouse event group
                        var existingModifiers = new IChartModifier[]
                        {
                            new ZoomPanModifier { ReceiveHandledEvents = true },
                            new MouseWheelZoomModifier(),
                            new ZoomExtentsModifier(),
                            new BoundedRolloverModifier
                            {
                                ShowAxisLabels = true,
                                DrawVerticalLine = true,
                                ReceiveHandledEvents = true,
                                ShowTooltipOn = SciChart.Charting.ChartModifiers.ShowTooltipOptions.MouseOver,
                                UseInterpolation = false,
                                SourceMode = SourceMode.AllVisibleSeries // Show all visible series, not just belonging ones
                            }
                        };

                        // Reapply modifier group with shared mouse event group
                        var restoreGroup = new ModifierGroup(existingModifiers);
                        restoreGroup.MouseEventGroup = "SharedCrosshair";
                        sciChart.ChartModifier = restoreGroup;

                        sciChart.InvalidateElement();


                        // Final delay
                        Task.Delay(100).ContinueWith(__ =>
                        {
                            Dispatcher.Invoke(() =>
                            {
                            });
                        });
                    });
                });
            };

            // Set the annotation modifier as the chart's active modifier.
            sciChart.ChartModifier = new ModifierGroup(
                annotationModifier,   // Intercepts LMB until annotation is complete.
                new ZoomPanModifier(),
                new MouseWheelZoomModifier(),
                new ZoomExtentsModifier(),
                new BoundedRolloverModifier()
            );
            // During drawing the annotation modifier comes first in the group and the group has no
            // MouseEventGroup. Clicks are not shared with other charts until AnnotationCreated
            // replaces it.
            sciChart.InvalidateElement();
        }
    }
}
