using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using BrivaNex.Models;

namespace BrivaNex
{
    /// <summary>
    /// Static layout helper for chart windows. The config in _config is shared by every caller and
    /// every tiling mode.
    /// </summary>
    public static class WindowTileManager
    {
        private static TileConfiguration _config = TileConfiguration.Default;

        public static void SetConfiguration(TileConfiguration config)
        {
            // A null config falls back to the default, so _config is never null.
            _config = config ?? TileConfiguration.Default;
        }

        public static void TileWindows(IEnumerable<Window> windows, TileMode mode, Window parentWindow = null)
        {
            // The list is built once so that the count and the indexing below see the same
            // windows. An empty sequence returns before any window or the work area is touched.
            var windowList = windows.ToList();
            if (windowList.Count == 0) return;

            var workArea = GetWorkingArea(parentWindow);
            var toolbarHeight = GetActualToolbarHeight(parentWindow);

            // A mode outside these four cases leaves every window where it is.
            switch (mode)
            {
                case TileMode.Horizontal:
                    TileHorizontally(windowList, workArea, toolbarHeight);
                    break;
                case TileMode.Vertical:
                    TileVertically(windowList, workArea, toolbarHeight);
                    break;
                case TileMode.Grid:
                    TileInGrid(windowList, workArea, toolbarHeight);
                    break;
                case TileMode.Cascade:
                    TileCascade(windowList, workArea, toolbarHeight);
                    break;
            }
        }

        /// <summary>
        /// Places windows side by side in equal columns. For example, a work area 1200 wide with
        /// margins of 10 and 10 and 3 windows gives each window (1200 - 20) / 3 ≈ 393.33.
        /// </summary>
        private static void TileHorizontally(List<Window> windows, Rect workArea, double toolbarHeight)
        {
            var windowCount = windows.Count;
            var windowWidth = (workArea.Width - _config.LeftMargin - _config.RightMargin) / windowCount;
            var windowHeight = workArea.Height - _config.TopMargin - _config.BottomMargin;

            // Ensure minimum sizes using config
            if (_config.RespectMinSizes && windowWidth < _config.MinWindowWidth)
                windowWidth = _config.MinWindowWidth;

            // X advances by each width with no gap added between windows.
            var currentX = workArea.Left + _config.LeftMargin;
            var currentY = workArea.Top + _config.TopMargin;

            for (int i = 0; i < windows.Count; i++)
            {
                var window = windows[i];

                // Adjust width for last window to fill remaining space
                var adjustedWidth = i == windows.Count - 1 ? 
                    workArea.Right - currentX : 
                    windowWidth;

                ConfigureWindow(window, currentX, currentY, adjustedWidth, windowHeight);
                currentX += adjustedWidth;
            }
        }

        /// <summary>
        /// Stacks windows top to bottom. For example, a height of 900 with margins of 10 and 10 and
        /// 3 windows gives each window (900 - 20) / 3 ≈ 293.33.
        /// </summary>
        private static void TileVertically(List<Window> windows, Rect workArea, double toolbarHeight)
        {
            var windowCount = windows.Count;
            var windowHeight = (workArea.Height - _config.TopMargin - _config.BottomMargin) / windowCount;
            var windowWidth = workArea.Width - _config.LeftMargin - _config.RightMargin;

            // Ensure minimum sizes using config
            if (_config.RespectMinSizes && windowHeight < _config.MinWindowHeight)
                windowHeight = _config.MinWindowHeight;

            var currentX = workArea.Left + _config.LeftMargin;
            var currentY = workArea.Top + _config.TopMargin;

            for (int i = 0; i < windows.Count; i++)
            {
                var window = windows[i];

                // Adjust height for last window to fill remaining space
                var adjustedHeight = i == windows.Count - 1 ? 
                    workArea.Bottom - currentY : 
                    windowHeight;

                ConfigureWindow(window, currentX, currentY, windowWidth, adjustedHeight);
                // The gap is added after each window, so the next one starts below it.
                currentY += adjustedHeight + _config.WindowGap;
            }
        }

        /// <summary>
        /// Fills a near-square grid row by row. For example, 5 windows give columns = ceil(√5) = 3
        /// and rows = ceil(5 / 3) = 2, so the second row holds 2 windows and one cell stays empty.
        /// </summary>
        private static void TileInGrid(List<Window> windows, Rect workArea, double toolbarHeight)
        {
            var windowCount = windows.Count;
            var columns = (int)Math.Ceiling(Math.Sqrt(windowCount));
            var rows = (int)Math.Ceiling((double)windowCount / columns);

            var availableWidth = workArea.Width - _config.LeftMargin - _config.RightMargin;
            var availableHeight = workArea.Height - _config.TopMargin - _config.BottomMargin;

            // Gaps sit only between cells, so columns - 1 of them are subtracted. For example,
            // (1200 - 5 * 2) / 3 ≈ 396.67.
            var windowWidth = (availableWidth - (_config.WindowGap * (columns - 1))) / columns;
            var windowHeight = (availableHeight - (_config.WindowGap * (rows - 1))) / rows;

            // Ensure minimum sizes using config
            if (_config.RespectMinSizes)
            {
                windowWidth = Math.Max(windowWidth, _config.MinWindowWidth);
                windowHeight = Math.Max(windowHeight, _config.MinWindowHeight);
            }

            for (int i = 0; i < windows.Count; i++)
            {
                var window = windows[i];
                // Row-major order: index 4 with 3 columns lands at row 1, col 1.
                var row = i / columns;
                var col = i % columns;

                var x = workArea.Left + _config.LeftMargin + (col * (windowWidth + _config.WindowGap));
                var y = workArea.Top + _config.TopMargin + (row * (windowHeight + _config.WindowGap));

                // Handle last column and row
                var isLastCol = (col == columns - 1);
                var isLastRow = (row == rows - 1);

                // Only the last column and the last row stretch to the work area's edge. Windows
                // in a short last row that are not in the last column keep the computed width.
                var adjustedWidth = isLastCol ? workArea.Right - x : windowWidth;
                var adjustedHeight = isLastRow ? workArea.Bottom - y : windowHeight;

                ConfigureWindow(window, x, y, adjustedWidth, adjustedHeight);
            }
        }

        /// <summary>
        /// Offsets each window diagonally by CascadeOffset * index. The index wraps every
        /// MaxCascadeWindows, so with 5 the sixth window returns to the base position.
        /// MaxCascadeWindows must be positive, because zero makes the modulo throw
        /// DivideByZeroException.
        /// </summary>
        private static void TileCascade(List<Window> windows, Rect workArea, double toolbarHeight)
        {
            var baseX = workArea.Left + _config.BaseChartOffset;
            var baseY = workArea.Top + _config.BaseChartOffset;

            for (int i = 0; i < windows.Count; i++)
            {
                var window = windows[i];
                var cascadeIndex = i % _config.MaxCascadeWindows; // Reset cascade after the configured number of windows
                var cascadeOffsetX = _config.CascadeOffset * cascadeIndex;
                var cascadeOffsetY = _config.CascadeOffset * cascadeIndex;

                var x = baseX + cascadeOffsetX;
                var y = baseY + cascadeOffsetY;

                // Ensure window doesn't go off screen using config
                var availableWidth = workArea.Right - x - _config.RightMargin;
                var availableHeight = workArea.Bottom - y - _config.BottomMargin;

                // An unsized WPF window has Width NaN, and NaN > 0 is false, so it takes 800 (or
                // 600 for height). The result is then capped by the space left to the right or
                // below.
                var width = Math.Min(window.Width > 0 ? window.Width : 800, availableWidth);
                var height = Math.Min(window.Height > 0 ? window.Height : 600, availableHeight);

                ConfigureWindow(window, x, y, width, height);
            }
        }

        /// <summary>
        /// Applies position and size to one window and floors the size at the configured minimums,
        /// even when the layout computed less.
        /// </summary>
        private static void ConfigureWindow(Window window, double x, double y, double width, double height)
        {
            // ⭐ RESTORE IF MAXIMIZED - Critical for making maximized windows participate in tiling
            if (window.WindowState == WindowState.Maximized)
            {
                window.WindowState = WindowState.Normal;
            }
            
            // ⭐ Set startup location to manual to prevent WPF from auto-positioning
            window.WindowStartupLocation = WindowStartupLocation.Manual;

            // Set position first
            window.Left = x;
            window.Top = y;

            // Set size with minimum constraints from config
            window.Width = Math.Max(width, _config.MinWindowWidth);
            window.Height = Math.Max(height, _config.MinWindowHeight);

            // Apply any remaining size constraints to prevent future issues
            window.MinWidth = _config.MinWindowWidth;
            window.MinHeight = _config.MinWindowHeight;
            // Clears any earlier max limits so larger tiles are not clamped.
            window.MaxWidth = double.PositiveInfinity;
            window.MaxHeight = double.PositiveInfinity;

            // ⭐ FORCE COMPLETE CHART ELEMENT RECALCULATION
            // This resets internal chart calculations that cache previous size information
            window.InvalidateMeasure();
            window.InvalidateVisual();

            // Ensure window is visible
            EnsureWindowOnScreen(window);
        }

        /// <summary>
        /// Clamps against the system work area, whatever area the tile was computed for. Position
        /// is corrected first and size afterwards, and the position is not re-checked after
        /// shrinking.
        /// </summary>
        private static void EnsureWindowOnScreen(Window window)
        {
            var workArea = GetWorkingArea();

            // Adjust position if window is mostly off-screen
            if (window.Left < workArea.Left) window.Left = workArea.Left;
            if (window.Top < workArea.Top) window.Top = workArea.Top;
            
            // Check if window would be off-screen to the right
            if (window.Left + window.Width > workArea.Right) 
                window.Left = workArea.Right - window.Width;
            
            // Check if window would be off-screen at the bottom
            if (window.Top + window.Height > workArea.Bottom) 
                window.Top = workArea.Bottom - window.Height;

            // Adjust size if too large for work area
            if (window.Width > workArea.Width) 
                window.Width = workArea.Width * 0.9;
                
            if (window.Height > workArea.Height) 
                window.Height = workArea.Height * 0.9;
        }

        /// <summary>
        /// For a MainWindow the area is the client region below its toolbar, in the same screen
        /// coordinates as Left/Top. For example, a 1600×1000 window with a 60 toolbar gives width
        /// 1584, height 1000 - 60 - 4 - 8 - 40 = 888, and origin (Left + 8, Top + 64).
        /// </summary>
        private static Rect GetWorkingArea(Window parentWindow = null)
        {
            // If we have a MainWindow parent, use its boundaries instead of system work area
            if (parentWindow is MainWindow mainWindow)
            {
                var tileBorderWidth = 16.0; // 8px margin on each side
                var toolbarMargin = 4.0;    // 4px margin below toolbar
                var statusBarHeight = 40.0; // Approximate status bar height
                
                // Get the actual parent window bounds within tile border
                var width = mainWindow.ActualWidth - tileBorderWidth;
                var height = mainWindow.ActualHeight - mainWindow.ActualToolbarHeight - toolbarMargin - (tileBorderWidth / 2) - statusBarHeight;

                // Ensure minimum workspace size
                if (width < 200) width = 200;
                // The 200 floor keeps the tiling divisions positive when the main window is very
                // small.
                if (height < 200) height = 200;

                return new Rect(
                    mainWindow.Left + (tileBorderWidth / 2),
                    mainWindow.Top + mainWindow.ActualToolbarHeight + toolbarMargin,
                    width,
                    height
                );
            }

            // For child windows or when no specific parent, use system work area
            return new Rect(
                SystemParameters.WorkArea.Left,
                SystemParameters.WorkArea.Top,
                SystemParameters.WorkArea.Width,
                SystemParameters.WorkArea.Height
            );
        }

        private static double GetActualToolbarHeight(Window parentWindow)
        {
            // Try to get actual toolbar height from MainWindow
            if (parentWindow is MainWindow mainWindow)
            {
                // Uses the live measured height instead of the configured estimate.
                return mainWindow.ActualToolbarHeight;
            }
            
            // Fallback to config value
            return _config.ToolbarHeight;
        }

        /// <summary>
        /// Position a new window to work well with tiling
        /// </summary>
        public static void PositionNewWindow(Window window, Window parentWindow, int windowIndex = 0)
        {
            // Get the proper working area within the parent window boundaries
            var workArea = GetWorkingArea(parentWindow);
            
            // Simple cascade positioning as fallback
            var cascadeIndex = windowIndex % _config.MaxCascadeWindows;
            var cascadeOffsetX = _config.CascadeOffset * cascadeIndex;
            var cascadeOffsetY = _config.CascadeOffset * cascadeIndex;
                
            // Uses the same base offset and wrap as TileCascade, so window n lands where a cascade
            // would place index n. For example, with base 20 and offset 30, index 2 sits at +80 on
            // both axes.
            var x = workArea.Left + _config.BaseChartOffset + cascadeOffsetX;
            var y = workArea.Top + _config.BaseChartOffset + cascadeOffsetY;
            
            ConfigureWindow(window, x, y, window.Width, window.Height);
        }
    }
}
