using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BrivaNex.Models;
using BrivaNex.Common;

namespace BrivaNex.Controls
{
    /// <summary>
    /// Floating, collapsible chart info panel
    /// Shows chart symbol/data source/compression and overlay summary
    /// </summary>
    public partial class FloatingInfoPanel : UserControl
    {
        /// <summary>
        /// Kept in step with ContentPanel visibility and the button glyph. ToggleCollapse is the
        /// only place that flips it, so LoadSettings reaches a stored state by toggling rather than
        /// by assigning.
        /// </summary>
        private bool _isCollapsed = false;

        // Font size management
        private double _currentFontSize = 11.0;

        public ChartWindow ParentChartWindow { get; set; }

        /// <summary>
        /// InitializeComponent must run first because the font and theme code write to named
        /// elements. Font and colours come from saved settings before the panel is first shown.
        /// </summary>
        public FloatingInfoPanel()
        {
            InitializeComponent();

            this.IsHitTestVisible = true; // Panel itself should be clickable for drag/collapse
            this.PanelBorder.IsHitTestVisible = true; // Border should also be clickable

            // Load and apply saved font size
            LoadFontSize();

            // Apply current theme
            ApplyCurrentTheme();

            // Subscribe to theme changes
            try
            {
                // ThemeManager.Instance outlives the panel, so this handler keeps the panel
                // referenced until OnUnloaded removes it.
                ThemeManager.Instance.ThemeChanged += OnThemeChanged;
                System.Diagnostics.Debug.WriteLine("[STEP8.17-THEME] FloatingInfoPanel subscribed to ThemeManager.ThemeChanged");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[STEP8.17-THEME] Error subscribing to ThemeManager: {ex.Message}");
            }

            // Unsubscribe when control is unloaded
            this.Unloaded += OnUnloaded;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribe from theme changes
            try
            {
                if (ThemeManager.Instance != null)
                {
                    ThemeManager.Instance.ThemeChanged -= OnThemeChanged;
                    System.Diagnostics.Debug.WriteLine("[STEP8.17-THEME] FloatingInfoPanel unsubscribed from ThemeManager");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[STEP8.17-THEME] Error unsubscribing: {ex.Message}");
            }
        }

        private void CollapseButton_Click(object sender, RoutedEventArgs e)
        {
            ToggleCollapse();
        }

        /// <summary>
        /// Every toggle writes settings, including when LoadSettings calls it to restore the stored
        /// state.
        /// </summary>
        private void ToggleCollapse()
        {
            _isCollapsed = !_isCollapsed;

            if (_isCollapsed)
            {
                // Collapse to small button
                ContentPanel.Visibility = Visibility.Collapsed;
                CollapseButton.Content = "+";
                System.Diagnostics.Debug.WriteLine("[STEP8.17-INFO-PANEL] Panel collapsed");
            }
            else
            {
                // Expand to full panel
                ContentPanel.Visibility = Visibility.Visible;
                CollapseButton.Content = "-";
                System.Diagnostics.Debug.WriteLine("[STEP8.17-INFO-PANEL] Panel expanded");
            }

            // Save collapse state
            SaveSettings();
        }

        // Font size controls
        private void FontSizeDown_Click(object sender, RoutedEventArgs e)
        {
            ChangeFontSize(-1);
        }

        private void FontSizeUp_Click(object sender, RoutedEventArgs e)
        {
            ChangeFontSize(1);
        }

        /// <summary>
        /// Result stays within 8..20. At 20, A+ leaves 20; at 9, A- gives 8 and a further A- keeps
        /// 8. The new size is saved at once, so a restart keeps it.
        /// </summary>
        private void ChangeFontSize(double delta)
        {
            // Clamp between 8 and 20
            _currentFontSize = Math.Max(8.0, Math.Min(20.0, _currentFontSize + delta));

            ApplyFontSize();
            SaveFontSize();

            System.Diagnostics.Debug.WriteLine($"[STEP8.17-INFO-PANEL] Font size changed to {_currentFontSize}");
        }

        /// <summary>
        /// Only these three blocks follow the chosen size. The symbol stays one point larger, so
        /// base 11 gives 12, matching the layout defaults.
        /// </summary>
        private void ApplyFontSize()
        {
            // Symbol is larger (+1)
            SymbolText.FontSize = _currentFontSize + 1;

            // Other text uses base size
            DateTimeText.FontSize = _currentFontSize;
            OverlayText.FontSize = _currentFontSize;
        }

        /// <summary>
        /// Any settings failure falls back to 11 so the text still gets a size.
        /// </summary>
        private void LoadFontSize()
        {
            try
            {
                var settings = SettingsManager.LoadSettings();
                _currentFontSize = settings.FloatingPanelFontSize;
                ApplyFontSize();
                System.Diagnostics.Debug.WriteLine($"[STEP8.17-INFO-PANEL] Loaded font size: {_currentFontSize}");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[STEP8.17-INFO-PANEL] Error loading font size: {ex.Message}");
                _currentFontSize = 11.0; // Default
                ApplyFontSize();
            }
        }

        private void SaveFontSize()
        {
            try
            {
                // Loads the whole settings object and writes it back, so other stored fields
                // survive this one change.
                var settings = SettingsManager.LoadSettings();
                settings.FloatingPanelFontSize = _currentFontSize;
                SettingsManager.SaveSettings(settings);
                System.Diagnostics.Debug.WriteLine($"[STEP8.17-INFO-PANEL] Saved font size: {_currentFontSize}");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[STEP8.17-INFO-PANEL] Error saving font size: {ex.Message}");
            }
        }

        /// <summary>
        /// Update chart information display
        /// Shows the actual overlay results
        /// Called by ChartDisplayManager when updating overlays
        /// </summary>
        public void UpdateChartInfo(string symbol, string source, string compression, 
            BrivaNex.Models.MarketData? lastBar, List<OverlayData>? overlays)
        {
            // Only the overlay list is shown, and the symbol, date and OHLC rows are collapsed on
            // every call. A null or empty list hides the whole panel until a later call brings
            // overlays.
            try
            {
                // Hide panel if no overlays present (no point showing empty panel)
                if (overlays == null || overlays.Count == 0)
                {
                    this.Visibility = Visibility.Collapsed;
                    System.Diagnostics.Debug.WriteLine(
                        "[STEP8.17-INFO-PANEL] Panel hidden - no overlays loaded");
                    return;
                }

                // Panel has overlays - show it
                this.Visibility = Visibility.Visible;

                // OVERLAYS-ONLY INFO PANEL: Hide Symbol, DateTime, OHLC rows
                SymbolText.Visibility = Visibility.Collapsed;      // OVERLAYS-ONLY: Hide symbol/source/compression
                DateTimeText.Visibility = Visibility.Collapsed;    // OVERLAYS-ONLY: Hide DateTime
                OHLCText.Visibility = Visibility.Collapsed;        // OVERLAYS-ONLY: Hide OHLC
                
                // Only update overlay info - shows actual overlay results with parameters
                UpdateOverlayInfo(overlays);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[STEP8.17-INFO-PANEL] Error updating info: {ex.Message}");
            }
        }

        /// <summary>
        /// Update overlay information with actual overlay names and user parameters
        /// Shows what's actually rendered on the chart (user's choice), not external configuration
        /// </summary>
        private void UpdateOverlayInfo(List<OverlayData>? overlays)
        {
            if (overlays == null || overlays.Count == 0)
            {
                OverlayText.Text = "";
                OverlayText.Visibility = Visibility.Collapsed;
                return;
            }

            var sb = new StringBuilder();
            
            foreach (var overlay in overlays)
            {
                // Build overlay info line: "OverlayName(P1:val1,P2:val2...)"
                string paramDisplay = "";
                
                // Show user parameters if available (what user chose to apply)
                if (overlay.UserInputs != null && overlay.UserInputs.Count > 0)
                {
                    // Shows at most three inputs in enumeration order and marks more with "...".
                    // Example: SMA {Period:20} and BB with four inputs give "SMA(Period:20) |
                    // BB(A:1,B:2,C:3...)". An overlay without inputs shows its name alone.
                    var paramPairs = overlay.UserInputs.Take(3).Select(p => $"{p.Key}:{p.Value}");
                    if (overlay.UserInputs.Count > 3)
                    {
                        paramDisplay = $"({string.Join(",", paramPairs)}...)";
                    }
                    else
                    {
                        paramDisplay = $"({string.Join(",", paramPairs)})";
                    }
                }
                
                // The separator goes before every entry except the first.
                if (sb.Length > 0) sb.Append(" | ");
                sb.Append($"{overlay.OverlayName}{paramDisplay}");
            }
            
            OverlayText.Text = sb.ToString();
            OverlayText.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Update last bar data (high-frequency updates from chart hover)
        /// Updates DateTimeText without touching overlay text
        /// </summary>
        public void UpdateLastBarOnly(BrivaNex.Models.MarketData? lastBar)
        {
            // A null bar leaves the previous text in place.
            if (lastBar != null)
            {
                DateTimeText.Text = lastBar.DateTime.ToString("yyyy-MM-dd HH:mm");
            }
        }

        /// <summary>
        /// Save collapsed state to settings for persistence
        /// </summary>
        public void SaveSettings()
        {
            try
            {
                // Collapse state and font size are written in one save.
                var settings = SettingsManager.LoadSettings();
                settings.FloatingPanelCollapsed = _isCollapsed;
                settings.FloatingPanelFontSize = _currentFontSize;
                SettingsManager.SaveSettings(settings);
                
                System.Diagnostics.Debug.WriteLine($"[STEP8.17-PANEL] Saved collapsed state: {_isCollapsed}");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[STEP8.17-PANEL] ERROR saving settings: {ex.Message}");
            }
        }

        /// <summary>
        /// Load collapsed state from settings
        /// </summary>
        public void LoadSettings()
        {
            try
            {
                var settings = SettingsManager.LoadSettings();
                // Toggles only on mismatch, so the glyph and visibility follow the stored state.
                // The toggle also saves settings again.
                if (settings.FloatingPanelCollapsed != _isCollapsed)
                {
                    ToggleCollapse();
                }
                
                // Load font size
                _currentFontSize = settings.FloatingPanelFontSize;
                ApplyFontSize();
                
                System.Diagnostics.Debug.WriteLine($"[STEP8.17-PANEL] Loaded panel state - collapsed: {_isCollapsed}, font: {_currentFontSize}");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[STEP8.17-PANEL] ERROR loading settings: {ex.Message}");
                _currentFontSize = 11.0; // Default
                ApplyFontSize();
            }
        }

        /// <summary>
        /// Handle theme changes
        /// </summary>
        private void OnThemeChanged(object? sender, ThemeChangedEventArgs e)
        {
            // Only chart-scope changes recolour. Colours are read from saved settings, not from
            // the event args, so the new theme must already be stored when the event is raised.
            if (e.Scope != ThemeScope.Chart)
                return;

            System.Diagnostics.Debug.WriteLine($"[STEP8.17-THEME] FloatingInfoPanel received ThemeChanged: {e.Scope}");
            ApplyCurrentTheme();
        }

        /// <summary>
        /// Public method to refresh theme (called from MainWindow)
        /// </summary>
        public void RefreshTheme()
        {
            System.Diagnostics.Debug.WriteLine($"[STEP8.17-THEME] FloatingInfoPanel RefreshTheme called");
            ApplyCurrentTheme();
        }

        /// <summary>
        /// Apply current theme from SettingsManager
        /// </summary>
        private void ApplyCurrentTheme()
        {
            try
            {
                var settings = SettingsManager.LoadSettings();
                var activeChart = settings.GetActiveTheme();

                // Determine if theme is dark based on chart background color
                bool isDark = false;
                if (activeChart != null)
                {
                    // Check if background is dark (luminance < 128)
                    var bg = activeChart.BackgroundColor;
                    // Weighted brightness on a 0..255 scale. Background (30,30,30) gives 30 and
                    // counts as dark. (128,128,128) gives 128 and counts as light because the test
                    // is strict.
                    var luminance = (0.299 * bg.R) + (0.587 * bg.G) + (0.114 * bg.B);
                    isDark = luminance < 128;
                }
                
                // Also check theme name as backup
                var themeName = settings.ActiveThemeName?.ToLower() ?? "";
                // A name match can only force dark, never light. "High Contrast" gives dark
                // colours even on a white background.
                if (themeName.Contains("dark") || themeName.Contains("black") || themeName.Contains("contrast"))
                {
                    isDark = true;
                }

                if (isDark)
                {
                    // Dark theme colors
                    System.Diagnostics.Debug.WriteLine($"[STEP8.17-THEME] Floating panel using DARK colors");
                    // Alpha 200 of 255 is about 78% opaque, so the chart shows faintly through.
                    PanelBorder.Background = new SolidColorBrush(Color.FromArgb(200, 20, 20, 20));
                    PanelBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 85, 85, 85));
                    SymbolText.Foreground = new SolidColorBrush(Colors.White);
                    DateTimeText.Foreground = new SolidColorBrush(Colors.LightGray);
                    OverlayText.Foreground = new SolidColorBrush(Colors.LightBlue); // Highlight overlay info
                    FontSizeDownButton.Foreground = new SolidColorBrush(Colors.LightGray);
                    FontSizeUpButton.Foreground = new SolidColorBrush(Colors.LightGray);
                    CollapseButton.Foreground = new SolidColorBrush(Colors.LightGray);
                    // Drag handle dots
                    UpdateDragHandleColor(Colors.LightGray);
                }
                else
                {
                    // Light theme colors
                    System.Diagnostics.Debug.WriteLine($"[STEP8.17-THEME] Floating panel using LIGHT colors");
                    PanelBorder.Background = new SolidColorBrush(Color.FromArgb(200, 245, 245, 245));
                    PanelBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 160, 160, 160));
                    SymbolText.Foreground = new SolidColorBrush(Colors.Black);
                    DateTimeText.Foreground = new SolidColorBrush(Colors.DarkGray);
                    OverlayText.Foreground = new SolidColorBrush(Colors.DarkBlue); // Highlight overlay info
                    FontSizeDownButton.Foreground = new SolidColorBrush(Colors.DarkGray);
                    FontSizeUpButton.Foreground = new SolidColorBrush(Colors.DarkGray);
                    CollapseButton.Foreground = new SolidColorBrush(Colors.DarkGray);
                    // Drag handle dots
                    UpdateDragHandleColor(Colors.DarkGray);
                }
            }
            catch (Exception ex)
            {
                // Any failure while reading settings falls back to the light colours.
                System.Diagnostics.Debug.WriteLine($"[STEP8.17-THEME] Error applying theme: {ex.Message}");
                // Default to light theme on error
                ApplyLightTheme();
            }
        }

        /// <summary>
        /// Apply light theme colors
        /// </summary>
        private void ApplyLightTheme()
        {
            // Mirrors the light branch above and the layout defaults, where #C8F5F5F5 equals
            // (200,245,245,245). Keep all three in step.
            try
            {
                PanelBorder.Background = new SolidColorBrush(Color.FromArgb(200, 245, 245, 245));
                PanelBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 160, 160, 160));
                SymbolText.Foreground = new SolidColorBrush(Colors.Black);
                DateTimeText.Foreground = new SolidColorBrush(Colors.DarkGray);
                OverlayText.Foreground = new SolidColorBrush(Colors.DarkBlue);
                FontSizeDownButton.Foreground = new SolidColorBrush(Colors.DarkGray);
                FontSizeUpButton.Foreground = new SolidColorBrush(Colors.DarkGray);
                CollapseButton.Foreground = new SolidColorBrush(Colors.DarkGray);
                UpdateDragHandleColor(Colors.DarkGray);
                System.Diagnostics.Debug.WriteLine($"[STEP8.17-THEME] Applied fallback LIGHT theme");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[STEP8.17-THEME] Error in ApplyLightTheme: {ex.Message}");
            }
        }

        /// <summary>
        /// Update drag handle dot colors
        /// The drag handle is defined in the layout without names,
        /// so we need to find and update the Ellipse elements
        /// </summary>
        private void UpdateDragHandleColor(Color color)
        {
            try
            {
                // Find ContentGrid -> Grid.Row="1" -> Grid (drag handle) -> Border -> Grid -> Ellipse
                var contentGrid = FindName("ContentGrid") as Grid;
                if (contentGrid?.Children.Count > 0)
                {
                    // Depends on the layout order: ContentGrid child 1 is the header Grid, and its
                    // child 0 is the handle Border whose Child is the Ellipse Grid. Reordering or
                    // wrapping these stops the recolour without error, because the failed casts
                    // yield null.
                    var infoHeader = contentGrid.Children[1] as Grid;
                    if (infoHeader?.Children.Count > 0)
                    {
                        var dragHandle = infoHeader.Children[0] as Border;
                        var dragGrid = dragHandle?.Child as Grid;
                        if (dragGrid != null)
                        {
                            // Update all Ellipse children
                            foreach (var child in dragGrid.Children)
                            {
                                if (child is System.Windows.Shapes.Ellipse ellipse)
                                {
                                    ellipse.Fill = new SolidColorBrush(color);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[STEP8.17-THEME] Error updating drag handle color: {ex.Message}");
            }
        }
    }
}
