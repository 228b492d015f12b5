/*
 * Finds which applied overlay sits under a right-click point, handles the edit and delete commands
 * for detected indicators and overlays, and builds the AlgoSetup "Simulate" menus. Overlay
 * detection pairs each applied overlay with a renderable series, first by an id prefix in the data
 * series Tag and then by name, and asks that series' hit-test provider. The manual nearest-point
 * distance check, built from FindNearestDataIndex and the X/Y value getters, runs only when the
 * hit test throws. Menu items carry their target in Tag: a DetectedChartElement for edit and
 * delete, or a tuple of element name, overlay flag and optional profile for simulate. Each
 * simulate list shows saved profiles for one element name, ordered by profile name, followed by a
 * default-run entry and a save entry.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using Skender.Stock.Indicators;
using System.Windows.Controls;
using System.Windows.Media;
using SciChart.Charting;
using SciChart.Charting.Visuals;
using SciChart.Charting.Model;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals.Annotations;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Numerics;
using SciChart.Charting.Numerics.CoordinateCalculators;
using SciChart.Charting.Visuals.RenderableSeries;
using System.Windows.Documents;
using BrivaNex.Credentials;
using BrivaNex.Models;
using BrivaNex.Services;
using BrivaNex.AlgoSetup.Models;
using BrivaNex.AlgoSetup.Services;
using System.Windows.Controls.Primitives;

namespace BrivaNex
{
    /// <summary>
    /// Interaction logic for ChartWindow.xaml
    /// </summary>
    public partial class ChartWindow : Window
    {
        #region Enhanced Element Detection for Context Menu

        /// <summary>
        /// Enhanced overlay detection with specific overlay identification
        /// </summary>
        private DetectedChartElement DetectOverlayUnderCursor(Point mousePosition)
        {
            // A null result means no overlay was found, so an empty or missing overlay list ends
            // detection at once.
            if (appliedOverlays == null || appliedOverlays.Count == 0) return null;
            
            // Check if the click is in the chart area (not indicator panel)
            var chartArea = sciChart.ActualHeight;
            var chartWidth = sciChart.ActualWidth;
            
            // If clicking in indicator panel area (bottom 40%), skip overlay detection
            if (mousePosition.Y > chartArea * 0.6) return null;

            // Clicks below 60% of the chart height were rejected above: with an ActualHeight of
            // 500, a Y of 320 never gets here, while a Y of 280 does. Overlays are tried in list
            // order, and the first hit wins.
            foreach (var overlay in appliedOverlays)
            {
                // Find the renderable series that corresponds to this overlay.
                // iid: prefix is the primary match for Ichimoku multi-line overlays;
                // fall back to name-contains matching for single-line overlays.
                string idPrefix = $"iid:{overlay.Id:N}|";
                // The id is formatted with "N", the same format used for UniqueKey below, so the
                // Tag prefix and the key built for the menu agree. The first series whose Tag
                // string starts with the prefix is taken.
                var overlaySeries = sciChart.RenderableSeries.FirstOrDefault(s => 
                    s.DataSeries?.Tag?.ToString()?.StartsWith(idPrefix) == true);
                if (overlaySeries == null)
                {
                    // Contains is case-sensitive and Equals ignores case. A series named "SMA(20)"
                    // matches overlay "SMA" through Contains. Two overlays with the same name
                    // resolve to the same first matching series.
                    overlaySeries = sciChart.RenderableSeries.FirstOrDefault(s => 
                        s.DataSeries?.SeriesName != null && 
                        (s.DataSeries.SeriesName.Contains(overlay.OverlayName) ||
                         s.DataSeries.SeriesName.Equals(overlay.OverlayName, StringComparison.OrdinalIgnoreCase)));
                }
                
                if (overlaySeries != null)
                {
                    // Only an exception from the hit test leads to the proximity fallback. A clean
                    // miss moves on to the next overlay.
                    try
                    {
                        // Try SciChart's built-in hit test first
                        var hitTestProvider = overlaySeries.HitTestProvider;
                        if (hitTestProvider != null)
                        {
                            // The 15-pixel radius matches the default tolerance of
                            // DetectOverlayByProximity, so both paths accept the same distance.
                            var hitTestInfo = hitTestProvider.HitTest(mousePosition, 15.0, true); // 15px tolerance
                            // When the test is not a hit, nothing is returned here and the loop
                            // tries the next overlay.
                            if (hitTestInfo.IsHit)
                            {
                                return new DetectedChartElement
                                {
                                    ElementType = ChartElementType.Overlay,
                                    Name = overlay.OverlayName,
                                    UniqueKey = overlay.Id.ToString("N")
                                };
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Fallback: Manual proximity detection
                        var proximityElement = DetectOverlayByProximity(mousePosition, overlaySeries, overlay);
                        // A null proximity result lets the loop go on to the remaining overlays.
                        if (proximityElement != null) return proximityElement;
                    }
                }
            }
            
            // Reached when no overlay series matched, none was hit, or the series lookup found
            // nothing.
            return null;
        }

        /// <summary>
        /// Enhanced overlay detection using proximity to data points
        /// </summary>
        private DetectedChartElement DetectOverlayByProximity(Point mousePosition, IRenderableSeries overlaySeries, OverlayData overlay, double tolerance = 15.0)
        {
            // Any exception during conversion or lookup is caught below and reported as "no
            // overlay here".
            try
            {
                var dataSeries = overlaySeries.DataSeries;
                // An empty series has no point to measure against.
                if (dataSeries.Count == 0) return null;

                // Transform mouse position to data coordinates
                var xAxis = sciChart.XAxis;
                var yAxis = sciChart.YAxis;
                
                // The axes' current coordinate calculators convert between pixel positions and
                // data values for the visible range. They are used in both directions below.
                var xCoordCalc = xAxis.GetCurrentCoordinateCalculator();
                var yCoordCalc = yAxis.GetCurrentCoordinateCalculator();
                
                // Without both calculators the mouse position cannot be mapped into data space.
                if (xCoordCalc == null || yCoordCalc == null) return null;

                // Pixel X becomes a data X value, which FindNearestDataIndex expects to be a
                // DateTime.
                var mouseDataX = xCoordCalc.GetDataValue(mousePosition.X);
                var mouseDataY = yCoordCalc.GetDataValue(mousePosition.Y);

                // Find nearest data point
                var nearestIndex = FindNearestDataIndex(dataSeries, mouseDataX);
                // FindNearestDataIndex returns -1 for series or X values it does not handle. The
                // upper bound is checked too, because its exception path returns Count / 2.
                if (nearestIndex < 0 || nearestIndex >= dataSeries.Count) return null;

                // Get the data value at nearest index
                var dataYValue = GetDataSeriesYValue(dataSeries, nearestIndex);
                // A null means the series is not DateTime/double or the index was out of range.
                if (!dataYValue.HasValue) return null;

                // Convert data point back to screen coordinates
                var dataXValue = GetDataSeriesXValue(dataSeries, nearestIndex);
                // The cast holds because GetDataSeriesXValue returns a DateTime on every path.
                var screenX = xCoordCalc.GetCoordinate((DateTime)dataXValue);
                var screenY = yCoordCalc.GetCoordinate(dataYValue.Value);

                // Calculate distance from mouse to data point
                var distance = Math.Sqrt(Math.Pow(mousePosition.X - screenX, 2) + Math.Pow(mousePosition.Y - screenY, 2));

                // The pixel distance is Euclidean. For a mouse at (100, 50) and a point at (109,
                // 62), the distance is sqrt(81 + 144) = 15, which passes because the comparison is
                // inclusive.
                if (distance <= tolerance)
                {
                    return new DetectedChartElement
                    {
                        ElementType = ChartElementType.Overlay,
                        Name = overlay.OverlayName,
                        UniqueKey = overlay.Id.ToString("N")
                    };
                }

                // The nearest point by time can still lie far from the cursor vertically, which is
                // rejected here.
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Find the index of the nearest data point to the given X value
        /// </summary>
        private int FindNearestDataIndex(IDataSeries dataSeries, IComparable mouseDataX)
        {
            // The search scans every point in turn, so its cost grows with the series length.
            try
            {
                // Only date-based series are handled
                if (dataSeries is XyDataSeries<DateTime, double> dateTimeSeries)
                {
                    if (mouseDataX is DateTime mouseDate)
                    {
                        // Starting from TimeSpan.MaxValue means the first point always becomes the
                        // initial candidate.
                        TimeSpan minDifference = TimeSpan.MaxValue;
                        int nearestIndex = -1;
                        
                        for (int i = 0; i < dateTimeSeries.Count; i++)
                        {
                            // The gap is measured as an absolute tick count, so points before and
                            // after the cursor are compared alike.
                            var difference = Math.Abs((dateTimeSeries.XValues[i] - mouseDate).Ticks);
                            // The strict less-than keeps the earlier index on ties. With the
                            // cursor at 12:00 and points at 11:00 and 13:00, the 11:00 index is
                            // kept.
                            if (difference < minDifference.Ticks)
                            {
                                minDifference = TimeSpan.FromTicks(difference);
                                nearestIndex = i;
                            }
                        }
                        // Stays -1 only if the series is empty, which the caller has already ruled
                        // out.
                        return nearestIndex;
                    }
                }
                
                // Any other series type or non-DateTime mouse value yields -1, which the caller
                // treats as no match.
                return -1;
            }
            catch (Exception)
            {
                // For example, a 101-point series yields index 50. The caller's range and distance
                // checks still decide whether that counts as a hit.
                return dataSeries.Count / 2; // Middle of series as fallback
            }
        }

        /// <summary>
        /// Get Y value from data series at specific index
        /// </summary>
        private double? GetDataSeriesYValue(IDataSeries dataSeries, int index)
        {
            // A negative index throws inside the indexer and is turned into null by the catch.
            try
            {
                if (dataSeries is XyDataSeries<DateTime, double> dateTimeSeries)
                {
                    // Only the upper bound is checked before indexing.
                    if (index < dateTimeSeries.YValues.Count)
                        return dateTimeSeries.YValues[index];
                }
                // Series of any other type give no Y value.
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Get X value from data series at specific index
        /// </summary>
        private IComparable GetDataSeriesXValue(IDataSeries dataSeries, int index)
        {
            // This mirrors GetDataSeriesYValue but never returns null.
            try
            {
                if (dataSeries is XyDataSeries<DateTime, double> dateTimeSeries)
                {
                    if (index < dateTimeSeries.XValues.Count)
                        return dateTimeSeries.XValues[index];
                }
                // The current time is returned so the caller's DateTime cast still succeeds. A
                // point mapped from it would normally land away from the cursor and fail the
                // distance check.
                return DateTime.Now; // Fallback
            }
            catch (Exception)
            {
                return DateTime.Now;
            }
        }

        #endregion

        #region Element Editing/Deletion Context Menu Handlers

        /// <summary>
        /// Edit and delete handlers read their target from the clicked MenuItem's Tag.
        /// </summary>
        private void EditIndicator_Click(object sender, RoutedEventArgs e)
        {
            // A sender that is not a MenuItem, or a Tag of another type, makes the handler do
            // nothing.
            var menuItem = sender as MenuItem;
            var element = menuItem?.Tag as DetectedChartElement;
            if (element != null)
            {
                // Use invisible editing instead of UI navigation
                bool success = BrivaNex.ChartElementsPanel.EditIndicatorInvisibly(element.UniqueKey, this);
                
                // Editing is delegated to ChartElementsPanel with the element's UniqueKey and this
                // window. A false result only shows an error.
                if (!success)
                {
                    MessageBox.Show("Could not edit the indicator.", "Error", 
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Deletion asks for confirmation first, then removes the indicator by key through
        /// DeleteIndicatorWithoutUICollection.
        /// </summary>
        private void DeleteIndicator_Click(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            var element = menuItem?.Tag as DetectedChartElement;
            if (element != null)
            {
                // The confirmation names the element, so the user sees which one is being removed.
                var result = MessageBox.Show($"Delete {element.Name} from chart?", "Confirm Deletion", 
                    MessageBoxButton.YesNo, MessageBoxImage.Question);
                
                // Any answer other than Yes, including closing the box, leaves the chart
                // unchanged.
                if (result == MessageBoxResult.Yes)
                {
                    // Use specialized method that doesn't interfere with current chart's UI collection
                    bool success = DeleteIndicatorWithoutUICollection(element.UniqueKey);
                    
                    // A confirmation message is shown only after the removal succeeds.
                    if (success)
                    {
                        MessageBox.Show($"{element.Name} has been removed.", "Element Removed", 
                            MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show("Could not delete the indicator.", "Error", 
                            MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Overlay edits go through ChartElementsPanel by overlay id, using the same UniqueKey that
        /// detection built.
        /// </summary>
        private void EditOverlay_Click(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            var element = menuItem?.Tag as DetectedChartElement;
            if (element != null)
            {
                // Use invisible editing instead of UI navigation
                bool success = BrivaNex.ChartElementsPanel.EditOverlayByIdInvisibly(element.UniqueKey, this);
                
                // A false result only informs the user. No state is changed here.
                if (!success)
                {
                    MessageBox.Show("Could not edit the overlay.", "Error", 
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Overlay deletion follows the same confirm-then-delete order as the indicator handler.
        /// </summary>
        private void DeleteOverlay_Click(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            var element = menuItem?.Tag as DetectedChartElement;
            if (element != null)
            {
                // The prompt uses the overlay name taken from the detected element.
                var result = MessageBox.Show($"Delete {element.Name} from chart?", "Confirm Deletion", 
                    MessageBoxButton.YesNo, MessageBoxImage.Question);
                
                if (result == MessageBoxResult.Yes)
                {
                    // Overlays are global (shared across all charts), so we need to update the main panel collection
                    bool success = BrivaNex.ChartElementsPanel.DeleteOverlayByIdInvisibly(element.UniqueKey, this);
                    
                    // Success and failure each get their own message box after the panel call
                    // returns.
                    if (success)
                    {
                        MessageBox.Show($"{element.Name} has been removed.", "Element Removed", 
                            MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show("Could not delete the overlay.", "Error", 
                            MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        #endregion
        #region AlgoSetup: Simulate menu

        /// <summary>Adds a per-element "Simulate (X) >" submenu next to the standard items.</summary>
        private void AddAlgoSetupReportContextMenu(ContextMenu cm, string elementName, bool isOverlay)
        {
            // Overlays and indicators are looked up in separate definition tables, so the
            // isOverlay flag must match the element.
            var def = isOverlay
                ? IndicatorDefinitions.GetOverlay(elementName)
                : IndicatorDefinitions.GetIndicator(elementName);
            // Unknown names and definitions without AlgoSetup support add nothing to the menu.
            if (def == null || !def.SupportsAlgoSetup) return;

            // Profiles are read from the store each time the menu is built, so newly saved
            // profiles appear at the next right-click.
            var store = new AlgoSetupProfileStore();
            // Names are matched exactly with ==, so the comparison is case-sensitive. Profiles are
            // sorted by their own name.
            var profiles = store.Load()
                .Where(p => p.IndicatorName == elementName)
                .OrderBy(p => p.Name)
                .ToList();

            var sim = new MenuItem { Header = $"Simulate ({elementName})" };

            // A disabled grey placeholder tells the user that no profiles exist yet. The default
            // and save entries are still added below it.
            if (profiles.Count == 0)
            {
                sim.Items.Add(new MenuItem
                {
                    Header = "(no profiles saved)",
                    IsEnabled = false,
                    Foreground = System.Windows.Media.Brushes.Gray,
                    FontStyle = System.Windows.FontStyles.Italic
                });
                sim.Items.Add(new Separator());
            }
            else
            {
                foreach (var p in profiles)
                {
                    // The (name, isOverlay, profile) tuple is what
                    // AlgoSetupSimulate_ContextMenu_Click reads to know what to run.
                    var profileItem = new MenuItem { Header = p.Name, Tag = (elementName, isOverlay, p) };
                    profileItem.Click += AlgoSetupSimulate_ContextMenu_Click;
                    sim.Items.Add(profileItem);
                }
                sim.Items.Add(new Separator());
            }

            // The typed null cast gives the default entry the same three-part tuple shape as a
            // profile entry. A null profile marks the default run.
            var defaultItem = new MenuItem { Header = "Default (run now)", Tag = (elementName, isOverlay, (AlgoSetupProfile)null) };
            defaultItem.Click += AlgoSetupSimulate_ContextMenu_Click;
            sim.Items.Add(defaultItem);

            // The save entry carries a two-part tuple, which differs from the simulate entries'
            // shape.
            var saveItem = new MenuItem { Header = "Save a profile...", Tag = (elementName, isOverlay) };
            saveItem.Click += AlgoSetupSaveProfile_ContextMenu_Click;
            sim.Items.Add(saveItem);

            // The submenu is appended after whatever items the context menu already holds.
            cm.Items.Add(sim);
        }

        /// <summary>When ≥1 supported element is on the chart, adds a single simulate
        /// submenu (picking an element if more than one).</summary>
        private void AddAlgoSetupReportGeneralMenu(ContextMenu cm)
        {
            // This collects the same list that GetAlgoSetupNames builds, with indicators first and
            // overlays after.
            var algoSetupElements = new List<(string name, bool isOverlay)>();
            // AppliedIndicators holds names, which are looked up directly as indicator
            // definitions.
            foreach (var ind in AppliedIndicators)
            {
                var def = IndicatorDefinitions.GetIndicator(ind);
                if (def != null && def.SupportsAlgoSetup) algoSetupElements.Add((ind, false));
            }
            // The overlay list may be null, unlike AppliedIndicators, which is iterated without a
            // check.
            if (appliedOverlays != null)
                foreach (var ov in appliedOverlays)
                {
                    var def = IndicatorDefinitions.GetOverlay(ov.OverlayName);
                    if (def != null && def.SupportsAlgoSetup) algoSetupElements.Add((ov.OverlayName, true));
                }
            // With no supported element, the context menu gets no simulate entry at all.
            if (algoSetupElements.Count == 0) return;

            var profileStore = new AlgoSetupProfileStore();
            // Profiles are loaded once and filtered per element, instead of reading the store for
            // every element.
            var allProfiles = profileStore.Load();

            // Single supported element: collapse to a direct profile list (no first-level entry).
            if (algoSetupElements.Count == 1)
            {
                // The single element's name and overlay flag are unpacked for the flat menu.
                var (name, isOverlay) = algoSetupElements[0];
                var profiles = allProfiles
                    .Where(p => p.IndicatorName == name)
                    .OrderBy(p => p.Name)
                    .ToList();

                // The header names the element, so no separate first-level pick is needed.
                var top = new MenuItem { Header = $"Simulate ({name})" };
                if (profiles.Count == 0)
                {
                    top.Items.Add(new MenuItem
                    {
                        Header = "(no profiles saved)", IsEnabled = false,
                        Foreground = System.Windows.Media.Brushes.Gray,
                        FontStyle = System.Windows.FontStyles.Italic
                    });
                    top.Items.Add(new Separator());
                }
                else
                {
                    foreach (var p in profiles)
                    {
                        var profileItem = new MenuItem { Header = p.Name, Tag = (name, isOverlay, p) };
                        profileItem.Click += AlgoSetupSimulate_ContextMenu_Click;
                        top.Items.Add(profileItem);
                    }
                    top.Items.Add(new Separator());
                }
                var defaultItem = new MenuItem { Header = "Default (run now)", Tag = (name, isOverlay, (AlgoSetupProfile)null) };
                defaultItem.Click += AlgoSetupSimulate_ContextMenu_Click;
                top.Items.Add(defaultItem);
                var saveItem = new MenuItem { Header = "Save a profile...", Tag = (name, isOverlay) };
                saveItem.Click += AlgoSetupSaveProfile_ContextMenu_Click;
                top.Items.Add(saveItem);
                cm.Items.Add(top);
                // The return keeps the nested multi-element menu from also being built.
                return;
            }

            // Multiple supported elements: first level = element, second = its profiles.
            var topLevel = new MenuItem { Header = "Simulate" };
            // With two supported elements A and B, the result is Simulate > A > profiles and
            // Simulate > B > profiles. No duplicates are removed, so a name collected twice
            // appears twice.
            foreach (var entry in algoSetupElements)
            {
                var profiles = allProfiles
                    .Where(p => p.IndicatorName == entry.name)
                    .OrderBy(p => p.Name)
                    .ToList();

                // Each element gets its own submenu, holding the same placeholder, profile,
                // default and save entries as the single-element case.
                var elementItem = new MenuItem { Header = entry.name };
                if (profiles.Count == 0)
                {
                    elementItem.Items.Add(new MenuItem
                    {
                        Header = "(no profiles saved)", IsEnabled = false,
                        Foreground = System.Windows.Media.Brushes.Gray,
                        FontStyle = System.Windows.FontStyles.Italic
                    });
                    elementItem.Items.Add(new Separator());
                }
                else
                {
                    foreach (var p in profiles)
                    {
                        var profileItem = new MenuItem { Header = p.Name, Tag = (entry.name, entry.isOverlay, p) };
                        profileItem.Click += AlgoSetupSimulate_ContextMenu_Click;
                        elementItem.Items.Add(profileItem);
                    }
                    elementItem.Items.Add(new Separator());
                }
                var defaultItem = new MenuItem { Header = "Default (run now)", Tag = (entry.name, entry.isOverlay, (AlgoSetupProfile)null) };
                defaultItem.Click += AlgoSetupSimulate_ContextMenu_Click;
                elementItem.Items.Add(defaultItem);
                var saveItem = new MenuItem { Header = "Save a profile...", Tag = (entry.name, entry.isOverlay) };
                saveItem.Click += AlgoSetupSaveProfile_ContextMenu_Click;
                elementItem.Items.Add(saveItem);

                // Each element submenu is added in collection order: indicators first, then
                // overlays.
                topLevel.Items.Add(elementItem);
            }
            // The one "Simulate" entry is added to the context menu only after all element
            // submenus are built.
            cm.Items.Add(topLevel);
        }

        /// <summary>Shows a simulate popup near the given MenuItem/toolbar element.</summary>
        public void ShowSimulatePopup(UIElement placementTarget)
        {
            // The supported elements are collected at the moment the popup is requested, so the
            // list reflects the chart's current elements.
            var algoSetupElements = GetAlgoSetupNames();
            // An information message replaces the popup when nothing on the chart supports
            // AlgoSetup.
            if (algoSetupElements.Count == 0)
            {
                MessageBox.Show("No indicators/overlays on this chart support AlgoSetup Simulate.\n" +
                                "Add an indicator that supports AlgoSetup first.",
                                "Simulate", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // A fresh ContextMenu is built each time and filled from the collected list by
            // BuildSimulateMenuItems.
            var cm = new ContextMenu();
            BuildSimulateMenuItems(cm, algoSetupElements);
            // The popup opens directly below the given element.
            cm.PlacementTarget = placementTarget;
            cm.Placement = PlacementMode.Bottom;
            // Setting IsOpen shows the menu without a right-click on any control.
            cm.IsOpen = true;
        }

        /// <summary>Shows a simulate popup at the current mouse position (for keyboard shortcut).</summary>
        public void ShowSimulatePopupAtMouse()
        {
            // This is the same collection step as ShowSimulatePopup, but the menu is placed at the
            // cursor.
            var algoSetupElements = GetAlgoSetupNames();

            if (algoSetupElements.Count == 0)
            {
                MessageBox.Show("No indicators/overlays on this chart support AlgoSetup Simulate.\n" +
                                "Add an indicator that supports AlgoSetup first.",
                                "Simulate", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var cm = new ContextMenu();
            BuildSimulateMenuItems(cm, algoSetupElements);
            // MousePoint positions the menu at the cursor, so no placement target is set.
            cm.Placement = PlacementMode.MousePoint;
            cm.IsOpen = true;
        }

        /// <summary>
        /// Indicators are listed before overlays. An element is included only when its definition
        /// exists and supports AlgoSetup.
        /// </summary>
        private List<(string name, bool isOverlay)> GetAlgoSetupNames()
        {
            var result = new List<(string name, bool isOverlay)>();
            foreach (var ind in AppliedIndicators)
            {
                var def = IndicatorDefinitions.GetIndicator(ind);
                if (def != null && def.SupportsAlgoSetup) result.Add((ind, false));
            }
            // A null overlay list adds nothing, while indicators are still returned.
            if (appliedOverlays != null)
                foreach (var ov in appliedOverlays)
                {
                    var def = IndicatorDefinitions.GetOverlay(ov.OverlayName);
                    if (def != null && def.SupportsAlgoSetup) result.Add((ov.OverlayName, true));
                }
            // An empty list is what makes both popup methods show the information message instead
            // of a menu.
            return result;
        }
        #endregion
    }
}
