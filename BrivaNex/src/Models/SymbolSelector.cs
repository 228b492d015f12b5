/*
 * Opens SymbolSelectorWindow and copies the user's choices into a SymbolSelectionResult. There are
 * three blocking variants: owned by the main window, owned with preset defaults, or ownerless. A
 * fourth, non-blocking variant delivers the result through a callback when the window closes. Each
 * variant leaves Success false, with other fields at their defaults, if the user did not confirm.
 * SymbolSelectionResult also derives values from the stored compression: a bar count scaled for
 * weekly or monthly grouping, and a display label for the timeframe.
 */
using BrivaNex;
using System;
using System.Windows;
using BrivaNex.Common;

namespace BrivaNex.Models
{
    /// <summary>
    /// CompressionInterval encodes the timeframe. 0 means the original data and a positive value
    /// means that many minutes. Negative values are matched against the Compression constants for
    /// daily, weekly and monthly.
    /// </summary>
    public class SymbolSelectionResult
    {
        public bool Success { get; set; }
        public string FilePath { get; set; }
        public string Source { get; set; }
        public string SymbolName { get; set; }
        public int CompressionInterval { get; set; }
        public bool ApplyCompression { get; set; }
        public SymbolSelectorWindow.LoadingMode LoadingMode { get; set; }
        public int RequestedBarCount { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public TimeSpan StartTime { get; set; }
        public TimeSpan EndTime { get; set; }

        /// <summary>
        /// Returns true if this selection needs compression to be applied
        /// </summary>
        public bool IsEodWithCompression =>
            Source?.Equals("EOD", StringComparison.OrdinalIgnoreCase) == true &&
            ApplyCompression &&
            CompressionInterval < 0;

        /// <summary>
        /// Returns the adjusted bar count for EOD with compression
        /// </summary>
        public int AdjustedBarCount
        {
            get
            {
                // Scaling applies only when compression is requested and the interval is one of
                // the negative codes. The Source is not checked here.
                if (!ApplyCompression || CompressionInterval >= 0)
                    return RequestedBarCount;

                // Converts a count of grouped bars into the approximate number of daily bars
                // needed to build them. For example, 10 weekly bars gives 50 and 10 monthly bars
                // gives 210. Daily and any other negative code keep the requested count.
                return CompressionInterval switch
                {
                    Compression.Weekly => RequestedBarCount * 5,   // Weekly
                    Compression.Monthly => RequestedBarCount * 21,  // Monthly
                    _ => RequestedBarCount
                };
            }
        }

        /// <summary>
        /// Returns the timeframe display string
        /// </summary>
        public string TimeFrameString
        {
            get
            {
                // Zero is tested first, so "Original" never reaches the switch.
                if (CompressionInterval == 0)
                    return "Original";

                // For example, an interval of 15 displays as "15min".
                if (CompressionInterval > 0)
                    return $"{CompressionInterval}min";

                // A negative value that matches none of the three constants displays as "Unknown".
                return CompressionInterval switch
                {
                    Compression.Daily => "Daily",
                    Compression.Weekly => "Weekly",
                    Compression.Monthly => "Monthly",
                    _ => "Unknown"
                };
            }
        }
    }

    public static class SymbolSelector
    {
        /// <summary>
        /// Blocks until the window closes. Success is read from the window's CustomDialogResult
        /// rather than from the value ShowDialog returns.
        /// </summary>
        public static SymbolSelectionResult ShowDialog()
        {
            var selector = new SymbolSelectorWindow();
            // Reads Application.Current.MainWindow, so an application and a main window must exist
            // when this runs.
            selector.Owner = Application.Current.MainWindow;
            selector.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var result = new SymbolSelectionResult();
            var dialogResult = selector.ShowDialog();

            // Any value other than true leaves result at its defaults, with Success false and null
            // strings.
            if (selector.CustomDialogResult == true)
            {
                result.Success = true;
                result.FilePath = selector.SelectedFilePath;
                result.Source = selector.SelectedSource;

                // Extract symbol name: for Web5m: just return symbol, for files return filename
                if (selector.SelectedFilePath.StartsWith("Web5m:"))
                {
                    // The symbol is whatever follows the prefix, so "Web5m:SBIN" yields "SBIN".
                    // The prefix checks are case-sensitive.
                    result.SymbolName = selector.SelectedFilePath.Substring("Web5m:".Length);
                }
                else if (selector.SelectedFilePath.StartsWith("Web30m:"))
                {
                    result.SymbolName = selector.SelectedFilePath.Substring("Web30m:".Length);
                }
                else if (selector.SelectedFilePath.StartsWith("WebEOD:"))
                {
                    result.SymbolName = selector.SelectedFilePath.Substring("WebEOD:".Length);
                }
                else
                {
                    // Any other value is treated as a file path, and its name without extension
                    // becomes the symbol, so "data/SBIN.txt" yields "SBIN".
                    result.SymbolName = System.IO.Path.GetFileNameWithoutExtension(selector.SelectedFilePath);
                }

                // Handle compression properly
                result.CompressionInterval = selector.CompressionInterval;
                // The remaining fields are copied as the window reports them, without validation.
                result.ApplyCompression = selector.ApplyCompression;
                result.LoadingMode = selector.SelectedLoadingMode;
                result.RequestedBarCount = selector.RequestedBarCount;
                result.StartDate = selector.StartDate;
                result.EndDate = selector.EndDate;
                result.StartTime = selector.StartTime;
                result.EndTime = selector.EndTime;
            }

            return result;
        }

        /// <summary>
        /// Because every parameter is optional, a call with no arguments binds to the parameterless
        /// overload above. This one is reached only when at least one argument is passed.
        /// </summary>
        public static SymbolSelectionResult ShowDialog(string defaultSymbol = null, string defaultSource = null, int defaultCompression = 0)
        {
            var selector = new SymbolSelectorWindow(defaultSymbol, defaultSource, defaultCompression);
            selector.Owner = Application.Current.MainWindow;
            selector.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var result = new SymbolSelectionResult();
            var dialogResult = selector.ShowDialog();

            // Here success is taken from the standard value returned by ShowDialog, not from
            // CustomDialogResult as in the other variants.
            if (dialogResult == true)
            {
                result.Success = true;
                result.FilePath = selector.SelectedFilePath;
                result.Source = selector.SelectedSource;

                // Extract symbol name: for Web5m: just return symbol, for files return filename
                if (selector.SelectedFilePath.StartsWith("Web5m:"))
                {
                    result.SymbolName = selector.SelectedFilePath.Substring("Web5m:".Length);
                }
                else if (selector.SelectedFilePath.StartsWith("Web30m:"))
                {
                    result.SymbolName = selector.SelectedFilePath.Substring("Web30m:".Length);
                }
                else if (selector.SelectedFilePath.StartsWith("WebEOD:"))
                {
                    result.SymbolName = selector.SelectedFilePath.Substring("WebEOD:".Length);
                }
                else
                {
                    result.SymbolName = System.IO.Path.GetFileNameWithoutExtension(selector.SelectedFilePath);
                }

                // Handle compression properly
                result.CompressionInterval = selector.CompressionInterval;
                result.ApplyCompression = selector.ApplyCompression;
                result.LoadingMode = selector.SelectedLoadingMode;
                result.RequestedBarCount = selector.RequestedBarCount;
                result.StartDate = selector.StartDate;
                result.EndDate = selector.EndDate;
                result.StartTime = selector.StartTime;
                result.EndTime = selector.EndTime;
            }

            return result;
        }

        /// <summary>
        /// Shows the symbol selector dialog in modeless mode (non-blocking)
        /// </summary>
        public static void ShowDialogModeless(Action<SymbolSelectionResult> callback,
    string defaultSymbol = null, string defaultSource = null, int defaultCompression = 0)
        {
            // Returns at once. The result arrives later through the callback.
            var selector = new SymbolSelectorWindow(defaultSymbol, defaultSource, defaultCompression);
            selector.Owner = null;
            selector.ShowInTaskbar = true;   // ✅ Lets user switch back if needed
            // Together with no owner and a taskbar entry, this lets the window open without taking
            // keyboard focus from the current window.
            selector.ShowActivated = false;  // ✅ Stops the selector from stealing keyboard/focus

            // Explicitly set StartupLocation to avoid positioning conflicts
            selector.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // The Closed handler is attached right after Show on the same UI thread, so the window
            // cannot close before the handler is in place.
            selector.Show();
            selector.Closed += (s, args) =>
            {
                // The result is built only after closing, when the window's selections are final.
                var result = new SymbolSelectionResult();

                // Only a true CustomDialogResult fills in the fields.
                if (selector.CustomDialogResult == true)
                {
                    result.Success = true;
                    result.FilePath = selector.SelectedFilePath;
                    result.Source = selector.SelectedSource;

                    // Extract symbol name: for Web5m/Web30m/WebEOD: just return symbol, for files return filename
                    if (selector.SelectedFilePath.StartsWith("Web5m:"))
                    {
                        result.SymbolName = selector.SelectedFilePath.Substring("Web5m:".Length);
                    }
                    else if (selector.SelectedFilePath.StartsWith("Web30m:"))
                    {
                        result.SymbolName = selector.SelectedFilePath.Substring("Web30m:".Length);
                    }
                    else if (selector.SelectedFilePath.StartsWith("WebEOD:"))
                    {
                        result.SymbolName = selector.SelectedFilePath.Substring("WebEOD:".Length);
                    }
                    else
                    {
                        result.SymbolName = System.IO.Path.GetFileNameWithoutExtension(selector.SelectedFilePath);
                    }

                    // Handle compression properly
                    result.CompressionInterval = selector.CompressionInterval;
                    result.ApplyCompression = selector.ApplyCompression;
                    result.LoadingMode = selector.SelectedLoadingMode;
                    result.RequestedBarCount = selector.RequestedBarCount;
                    result.StartDate = selector.StartDate;
                    result.EndDate = selector.EndDate;
                    result.StartTime = selector.StartTime;
                    result.EndTime = selector.EndTime;
                }

                // Invoke callback
                callback?.Invoke(result);
            };
        }

        /// <summary>
        /// Shows the symbol selector dialog independently without owner relationship
        /// This allows the window to be moved to any monitor including secondary displays
        /// </summary>
        public static SymbolSelectionResult ShowDialogIndependent()
        {
            // Uses the window's parameterless constructor, so no default symbol, source or
            // compression is preset.
            var selector = new SymbolSelectorWindow();

            // Remove owner relationship to allow moving to any monitor
            selector.Owner = null;

            // Explicitly set StartupLocation to avoid positioning conflicts
            selector.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // Ensure window appears in taskbar so user can switch if needed
            selector.ShowInTaskbar = true;

            var result = new SymbolSelectionResult();
            // Still modal: this call blocks until the window closes, even though no owner is set.
            var dialogResult = selector.ShowDialog();

            // Same field mapping as the owned variant, with success taken from CustomDialogResult.
            if (selector.CustomDialogResult == true)
            {
                result.Success = true;
                result.FilePath = selector.SelectedFilePath;
                result.Source = selector.SelectedSource;

                // Extract symbol name: for Web5m/Web30m/WebEOD: just return symbol, for files return filename
                if (selector.SelectedFilePath.StartsWith("Web5m:"))
                {
                    result.SymbolName = selector.SelectedFilePath.Substring("Web5m:".Length);
                }
                else if (selector.SelectedFilePath.StartsWith("Web30m:"))
                {
                    result.SymbolName = selector.SelectedFilePath.Substring("Web30m:".Length);
                }
                else if (selector.SelectedFilePath.StartsWith("WebEOD:"))
                {
                    result.SymbolName = selector.SelectedFilePath.Substring("WebEOD:".Length);
                }
                else
                {
                    result.SymbolName = System.IO.Path.GetFileNameWithoutExtension(selector.SelectedFilePath);
                }

                // Handle compression properly
                result.CompressionInterval = selector.CompressionInterval;
                result.ApplyCompression = selector.ApplyCompression;
                result.LoadingMode = selector.SelectedLoadingMode;
                result.RequestedBarCount = selector.RequestedBarCount;
                result.StartDate = selector.StartDate;
                result.EndDate = selector.EndDate;
                result.StartTime = selector.StartTime;
                result.EndTime = selector.EndTime;
            }

            return result;
        }
    }
}
