using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Linq;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.Annotations;
using System.Windows.Media.Animation;
using BrivaNex.Models;

namespace BrivaNex
{
    /// <summary>
    /// Manages themes for the Dashboard and Chart scopes independently.
    /// </summary>
    public class ThemeManager
    {
        private static ThemeManager _instance;
        /// <summary>
        /// The instance is created on first access. Static members reach _activeThemes through it,
        /// so the first static call constructs it.
        /// </summary>
        public static ThemeManager Instance => _instance ?? (_instance = new ThemeManager());

        // Thread-local override so the chart color-picker dialog can preview
        // unsaved settings without mutating the shared in-memory AppSettings.
        [ThreadStatic]
        private static ChartSettings _chartSettingsOverride;

        /// <summary>
        /// The returned scope must be disposed on the same thread. While it lives,
        /// GetChartElementColor uses these settings instead of the saved ones, and [ThreadStatic]
        /// keeps other threads from seeing them. Scopes nest: push A, push B, dispose B, and A is
        /// current again; dispose A and null is restored.
        /// </summary>
        public static IDisposable PushChartSettingsOverride(ChartSettings settings)
        {
            return new ChartSettingsOverrideScope(settings);
        }

        private sealed class ChartSettingsOverrideScope : IDisposable
        {
            private readonly ChartSettings _previous;

            public ChartSettingsOverrideScope(ChartSettings settings)
            {
                _previous = _chartSettingsOverride;
                _chartSettingsOverride = settings;
            }

            public void Dispose()
            {
                // This restores the value captured at construction, so scopes must be disposed in
                // reverse order of creation. Disposing the outer scope first and the inner one
                // second leaves the outer settings in force after both are gone.
                _chartSettingsOverride = _previous;
            }
        }

        #region Win32 title-bar immersive-dark support

        // Win32 DWMWA_USE_IMMERSIVE_DARK_MODE attribute id.
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        /// <summary>
        /// This id is used only when the call with DWMWA_USE_IMMERSIVE_DARK_MODE returns a failure
        /// HRESULT.
        /// </summary>
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1 = 19;

        /// <summary>
        /// The function returns an HRESULT. The value is passed by reference together with its size
        /// in bytes, which is 4 for an int.
        /// </summary>
        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        #endregion

        /// <summary>
        /// Event fired when theme changes.
        /// </summary>
        public event EventHandler<ThemeChangedEventArgs> ThemeChanged;

        /// <summary>
        /// Apply theme to the dashboard scope and broadcast ThemeChanged.
        /// </summary>
        public static void ApplyTheme(ThemeType theme)
        {
            // This always targets the dashboard scope. The chart scope is reached only through the
            // two-argument overload or SetTheme.
            ApplyTheme(ThemeScope.Dashboard, theme);
        }

        /// <summary>
        /// Apply theme for the specified scope. Dashboard scope also repaints
        /// the resource dictionary and window chrome; Chart scope only
        /// broadcasts ThemeChanged so open charts can re-read their own colours.
        /// </summary>
        public static void ApplyTheme(ThemeScope scope, ThemeType theme)
        {
            // For the Chart scope the theme argument is ignored. The event carries the stored
            // chart theme name, and no resources or title bars are touched.
            if (scope == ThemeScope.Chart)
            {
                // Broadcast to running charts.
                Instance.ThemeChanged?.Invoke(Instance,
                    new ThemeChangedEventArgs(ThemeScope.Chart, Instance._activeThemes[ThemeScope.Chart]));
                return;
            }

            // Every exception is swallowed. A failure part-way leaves some resources on the new
            // palette and the rest on the old one, and no ThemeChanged is raised.
            try
            {
                // Update theme colors in resources
                var theColors = GetThemeColors(theme);

                foreach (var color in theColors)
                {
                    // The value is replaced in every dictionary that already holds the key, merged
                    // ones included. This lets resource references into any of those dictionaries
                    // pick up the new brush. Only a key found nowhere is added at the root.
                    if (!UpdateKeyInAllDictionaries(Application.Current.Resources, color.Key, color.Value))
                    {
                        // Key wasn't present in any dictionary - set it directly
                        Application.Current.Resources[color.Key] = color.Value;
                    }
                }

                // Update the raw color resources as well
                var rawColors = GetThemeRawColors(theme);
                // The Color entries are written separately from the brushes because their
                // consumers look up a Color, not a Brush. Both loops must run for a full palette
                // switch.
                foreach (var color in rawColors)
                {
                    if (!UpdateKeyInAllDictionaries(Application.Current.Resources, color.Key, color.Value))
                    {
                        Application.Current.Resources[color.Key] = color.Value;
                    }
                }

                // Force a complete refresh of the visual tree for the main window
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    var mainWindow = Application.Current.MainWindow;
                    if (mainWindow != null)
                    {
                        // Capture the content presenter content temporarily
                        var tempContent = mainWindow.Content;

                        // Set to null temporarily which will force an invalidation of the whole visual tree
                        mainWindow.Content = null;

                        // Force a complete invalidation of visual tree
                        mainWindow.InvalidateVisual();

                        // Update layout
                        mainWindow.UpdateLayout();

                        // Restore the content
                        mainWindow.Content = tempContent;

                        // Force a refresh
                        mainWindow.InvalidateVisual();
                        mainWindow.UpdateLayout();
                    }
                }), System.Windows.Threading.DispatcherPriority.Render);

                // Track the active theme in the dashboard scope entry.
                var themeName = Instance._activeThemes[ThemeScope.Dashboard];
                // The stored dashboard name is replaced by the enum name when it is empty,
                // "Light" or "Dark", and by "Light Mode" or "Dark Mode" when it is one of those.
                // Names such as "HighContrast" or a custom theme are kept. The title bar and
                // ThemeChanged both read this stored name, so they follow it rather than the
                // theme argument for kept names.
                if (string.IsNullOrWhiteSpace(themeName) || themeName == "Light" || themeName == "Dark")
                {
                    Instance._activeThemes[ThemeScope.Dashboard] = theme.ToString();
                }
                else if (themeName == "Light Mode" || themeName == "Dark Mode")
                {
                    Instance._activeThemes[ThemeScope.Dashboard] = theme == ThemeType.Dark ? "Dark Mode" : "Light Mode";
                }

                // Title bar follows the dashboard theme. Run over all open
                // windows so child windows repaint immediately.
                ApplyTitleBarThemeToAllOpenWindows();

                // Notify about theme change so that other parts of the application can respond
                Instance.ThemeChanged?.Invoke(Instance,
                    new ThemeChangedEventArgs(ThemeScope.Dashboard, Instance._activeThemes[ThemeScope.Dashboard]));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Get theme colors for the specified theme type.
        /// </summary>
        private static Dictionary<string, SolidColorBrush> GetThemeColors(ThemeType theme)
        {
            // A new set of brushes is built on each call, and every ThemeType other than Dark gets
            // the light set. Both branches must define the same keys. A key defined for only one
            // theme keeps its old value after switching to the other, because the loop in
            // ApplyTheme writes only the keys returned here.
            var colors = new Dictionary<string, SolidColorBrush>();

            if (theme == ThemeType.Dark)
            {
                // Dark theme colors
                colors["MainBackgroundBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E1E1E"));
                colors["PanelBackgroundBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2D2D30"));
                colors["ControlBackgroundBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3C3C3C"));
                colors["ControlForegroundBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFFF"));
                colors["AccentBlueBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0078D4"));
                colors["AccentCyanBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00BCF2"));
                colors["BullishGreen"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00C851"));
                colors["BearishRed"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF4444"));
                colors["NeutralGray"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6C757D"));
                colors["PrimaryTextBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFFF"));
                colors["SecondaryTextBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#CCCCCC"));
                colors["MutedTextBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#999999"));
                colors["BorderBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#555555"));
                colors["HoverBorderBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0078D4"));
                colors["AccentBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0078D4"));
                colors["AccentForegroundBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFFF"));
                colors["AccentHoverBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#106EBE"));
                colors["HoverBackgroundBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3E3E40"));
                colors["ButtonBackgroundBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3C3C3C"));
                colors["ButtonForegroundBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFFF"));
                colors["ButtonBorderBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#555555"));
                colors["ButtonHoverBackgroundBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#505052"));
                colors["ButtonPressedBackgroundBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0078D4"));
                colors["GroupBoxHeaderForegroundBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFFF"));
                colors["TabBackgroundBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2D2D30"));
                colors["TabSelectedBackgroundBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E1E1E"));
                colors["TabBorderBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#555555"));
                colors["DataGridHeaderBackgroundBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3C3C3C"));
                colors["DataGridHeaderForegroundBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFFF"));
                colors["DataGridAlternatingRowBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2A2A2C"));
                colors["DataGridGridLinesBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3A3A3C"));
                colors["ScrollBarBackgroundBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2D2D30"));
                colors["ScrollBarThumbBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#555555"));
                colors["ScrollBarThumbHoverBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#777777"));
                colors["DisabledBackgroundBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2A2A2A"));
                colors["DisabledForegroundBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#666666"));
                colors["MenuBackgroundBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2D2D30"));
                colors["TooltipBackgroundBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2D2D30"));
                colors["TooltipForegroundBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFFF"));
            }
            else // Light theme
            {
                // Light theme colors
                colors["MainBackgroundBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFFF"));
                colors["PanelBackgroundBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F5F5F5"));
                colors["ControlBackgroundBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E8E8E8"));
                colors["ControlForegroundBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#212529"));
                colors["AccentBlueBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0078D4"));
                colors["AccentCyanBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00BCF2"));
                colors["BullishGreen"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#28A745"));
                colors["BearishRed"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DC3545"));
                colors["NeutralGray"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6C757D"));
                colors["PrimaryTextBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#212529"));
                colors["SecondaryTextBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#495057"));
                colors["MutedTextBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6C757D"));
                colors["BorderBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#999999"));
                colors["HoverBorderBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0078D4"));
                colors["AccentBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0078D4"));
                colors["AccentForegroundBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFFF"));
                colors["AccentHoverBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#106EBE"));
                colors["HoverBackgroundBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E5F1FB"));
                colors["ButtonBackgroundBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E1E1E1"));
                colors["ButtonForegroundBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#212529"));
                colors["ButtonBorderBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#ADADAD"));
                colors["ButtonHoverBackgroundBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E5F1FB"));
                colors["ButtonPressedBackgroundBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#CCE4F7"));
                colors["GroupBoxHeaderForegroundBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#212529"));
                colors["TabBackgroundBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F5F5F5"));
                colors["TabSelectedBackgroundBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFFF"));
                colors["TabBorderBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#999999"));
                colors["DataGridHeaderBackgroundBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E8E8E8"));
                colors["DataGridHeaderForegroundBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#212529"));
                colors["DataGridAlternatingRowBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F9F9F9"));
                colors["DataGridGridLinesBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D0D0D0"));
                colors["ScrollBarBackgroundBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F5F5F5"));
                colors["ScrollBarThumbBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C1C1C1"));
                colors["ScrollBarThumbHoverBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#A8A8A8"));
                colors["DisabledBackgroundBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F0F0F0"));
                colors["DisabledForegroundBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#A0A0A0"));
                colors["MenuBackgroundBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFFF"));
                colors["TooltipBackgroundBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFE1"));
                colors["TooltipForegroundBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#212529"));
            }

            return colors;
        }

        /// <summary>
        /// Update a key in the specified ResourceDictionary and all its merged dictionaries (recursive)
        /// </summary>
        private static bool UpdateKeyInAllDictionaries(ResourceDictionary root, string key, object value)
        {
            // The visited set stops a dictionary that is merged in more than one place from being
            // processed twice, and guards against merge cycles. The result is true when at least
            // one dictionary held the key.
            var visited = new HashSet<ResourceDictionary>();
            return UpdateKeyInAllDictionariesCore(root, key, value, visited);
        }

        private static bool UpdateKeyInAllDictionariesCore(ResourceDictionary dict, string key, object value, HashSet<ResourceDictionary> visited)
        {
            if (dict == null || !visited.Add(dict))
                return false;

            bool updated = false;

            // Check and update resource in current dictionary
            if (dict.Contains(key))
            {
                dict[key] = value;
                updated = true;
            }

            // Traverse merged dictionaries
            foreach (ResourceDictionary merged in dict.MergedDictionaries)
            {
                // There is no early exit: every dictionary holding the key is updated, not only
                // the first one found.
                if (UpdateKeyInAllDictionariesCore(merged, key, value, visited))
                {
                    updated = true;
                }
            }

            return updated;
        }

        /// <summary>
        /// Get raw color resources for the specified theme type.
        /// </summary>
        private static Dictionary<string, Color> GetThemeRawColors(ThemeType theme)
        {
            var colors = new Dictionary<string, Color>();

            if (theme == ThemeType.Dark)
            {
                // Dark theme raw colors
                colors["PrimaryTextColor"] = (Color)ColorConverter.ConvertFromString("#FFFFFF");
                colors["MutedTextColor"] = (Color)ColorConverter.ConvertFromString("#999999");
                colors["DisabledForegroundColor"] = (Color)ColorConverter.ConvertFromString("#666666");
                colors["AccentColor"] = (Color)ColorConverter.ConvertFromString("#0078D4");
                colors["AccentForegroundColor"] = (Color)ColorConverter.ConvertFromString("#FFFFFF");
                colors["HoverBackgroundColor"] = (Color)ColorConverter.ConvertFromString("#3E3E40");
                colors["CalendarTodayBackgroundColor"] = (Color)ColorConverter.ConvertFromString("#555555");
                colors["CalendarFocusVisualColor"] = (Color)ColorConverter.ConvertFromString("#45D6FA");
                // An eight-digit string is read as #AARRGGBB, so this entry carries its own alpha.
                colors["CalendarDisabledOverlayColor"] = (Color)ColorConverter.ConvertFromString("#A5000000");
            }
            else // Light theme
            {
                // Light theme raw colors
                colors["PrimaryTextColor"] = (Color)ColorConverter.ConvertFromString("#212529");
                colors["MutedTextColor"] = (Color)ColorConverter.ConvertFromString("#6C757D");
                colors["DisabledForegroundColor"] = (Color)ColorConverter.ConvertFromString("#A0A0A0");
                colors["AccentColor"] = (Color)ColorConverter.ConvertFromString("#0078D4");
                colors["AccentForegroundColor"] = (Color)ColorConverter.ConvertFromString("#FFFFFF");
                colors["HoverBackgroundColor"] = (Color)ColorConverter.ConvertFromString("#E5F1FB");
                colors["CalendarTodayBackgroundColor"] = (Color)ColorConverter.ConvertFromString("#DDDDDD");
                colors["CalendarFocusVisualColor"] = (Color)ColorConverter.ConvertFromString("#45D6FA");
                colors["CalendarDisabledOverlayColor"] = (Color)ColorConverter.ConvertFromString("#A5FFFFFF");
            }

            return colors;
        }

        /// <summary>
        /// Forces a style refresh by cycling through states
        /// </summary>
        private static void ForceStyleRefresh(DependencyObject obj)
        {
            // This visits every visual descendant. Nodes that are not FrameworkElements are not
            // restyled, but their children still are. Each element calls UpdateLayout twice, so
            // the cost grows with the size of the tree.
            if (obj is FrameworkElement element)
            {
                // Store current style temporarily
                var tempStyle = element.Style;

                // Temporarily remove style to force recalculation
                element.Style = null;

                // Force visual update
                element.InvalidateVisual();
                element.UpdateLayout();

                // Restore style
                element.Style = tempStyle;

                // Force another refresh
                element.InvalidateVisual();
                element.InvalidateArrange();
                element.InvalidateMeasure();
                element.UpdateLayout();
            }

            // Recursively update all children
            int childCount = VisualTreeHelper.GetChildrenCount(obj);
            for (int i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(obj, i);
                ForceStyleRefresh(child);
            }
        }

        /// <summary>
        /// Get the current dashboard theme type.
        /// Chart theme queries use GetCurrentThemeType(ThemeScope.Chart).
        /// </summary>
        public static ThemeType GetCurrentThemeType()
        {
            var t = Instance._activeThemes[ThemeScope.Dashboard];
            // Only "Dark", "Dark Mode" and "HighContrast" map to Dark. Custom theme names and
            // anything else map to Light.
            return (t == "Dark" || t == "Dark Mode" || t == "HighContrast"
                ? ThemeType.Dark
                : ThemeType.Light);
        }

        public static ThemeType GetCurrentThemeType(ThemeScope scope)
        {
            var t = Instance._activeThemes[scope];
            return (t == "Dark" || t == "Dark Mode" || t == "HighContrast"
                ? ThemeType.Dark
                : ThemeType.Light);
        }

        /// <summary>
        /// Get the active theme name for the specified scope.
        /// </summary>
        public static string GetActiveTheme(ThemeScope scope)
        {
            // _activeThemes holds only Dashboard and Chart. Any other ThemeScope value makes the
            // indexer throw KeyNotFoundException.
            return Instance._activeThemes[scope];
        }

        /// <summary>
        /// Load the saved theme settings from UserSettings
        /// </summary>
        /// <remarks>
        /// Only applies anything if the user has RestoreThemeOnStartup turned on.
        /// </remarks>
        public static void LoadSavedTheme()
        {
            try
            {
                UserSettings settings = SettingsManager.LoadSettings();
                // With restore turned off, both scopes stay at their initial "Light Mode" and no
                // palette is applied here.
                if (!settings.RestoreThemeOnStartup)
                {
                    return;
                }

                var deviceTheme = settings.DashboardThemeName;
                var chartTheme = settings.ChartThemeName;

                // Each scope falls back to "Light Mode" on its own, so a missing chart theme does
                // not reset a valid dashboard theme.
                if (string.IsNullOrWhiteSpace(deviceTheme) || !SettingsManager.ThemeExists(deviceTheme))
                {
                    deviceTheme = "Light Mode";
                }
                if (string.IsNullOrWhiteSpace(chartTheme) || !SettingsManager.ThemeExists(chartTheme))
                {
                    chartTheme = "Light Mode";
                }

                Instance._activeThemes[ThemeScope.Dashboard] = deviceTheme;
                Instance._activeThemes[ThemeScope.Chart] = chartTheme;

                // This list differs from GetCurrentThemeType, since "Dark" is not included here. A
                // new dark theme name has to be added to each of these string lists to get the
                // dark palette everywhere.
                var theme = (deviceTheme == "Dark Mode" || deviceTheme == "HighContrast"
                    ? ThemeType.Dark
                    : ThemeType.Light);
                ApplyTheme(ThemeScope.Dashboard, theme);
            }
            catch (Exception)
            {
                // Any failure while loading resets both scopes and applies the light palette.
                // ApplyTheme swallows its own errors, so this call does not rethrow from the
                // catch.
                Instance._activeThemes[ThemeScope.Dashboard] = "Light Mode";
                Instance._activeThemes[ThemeScope.Chart] = "Light Mode";
                ApplyTheme(ThemeScope.Dashboard, ThemeType.Light);
            }
        }

        /// <summary>
        /// Set the dashboard theme in code and persist.
        /// Valid names: "Light Mode", "Dark Mode", "HighContrast".
        /// For per-chart themes use SetTheme(ThemeScope.Chart, name).
        /// </summary>
        public static void SetTheme(string themeName)
        {
            SetTheme(ThemeScope.Dashboard, themeName, true);
        }

        public static void SetTheme(string themeName, bool saveToSettings)
        {
            SetTheme(ThemeScope.Dashboard, themeName, saveToSettings);
        }

        public static void SetTheme(ThemeScope scope, string themeName)
        {
            SetTheme(scope, themeName, true);
        }

        /// <summary>
        /// Set the theme for one scope, optionally persist it, and broadcast ThemeChanged.
        /// </summary>
        public static void SetTheme(ThemeScope scope, string themeName, bool saveToSettings)
        {
            // The equality check runs before the name is validated. With "Light Mode" active, an
            // unknown name is not equal, so it gets past this check. It is then replaced by "Light
            // Mode", stored, saved and broadcast, although the effective theme is unchanged. An
            // identical name returns here without saving and without raising ThemeChanged.
            if (Instance._activeThemes[scope] == themeName)
            {
                return;
            }
            if (!SettingsManager.ThemeExists(themeName))
            {
                themeName = "Light Mode";
            }

            // Only the name is recorded, persisted and broadcast. Application resources and title
            // bars are not touched here; ApplyTheme is what repaints them.
            Instance._activeThemes[scope] = themeName;

            if (saveToSettings)
            {
                try
                {
                    var settings = SettingsManager.LoadSettings();
                    if (scope == ThemeScope.Dashboard)
                        settings.DashboardThemeName = themeName;
                    else
                        settings.ChartThemeName = themeName;
                    // These two fields are written whichever scope is being set. They therefore
                    // always hold the name from the scope that was set last.
                    settings.ActiveThemeName = themeName;
                    settings.LastUsedTheme = themeName;
                    SettingsManager.SaveSettings(settings);
                }
                catch (Exception)
                {
                }
            }

            // The event is raised even when saving failed or was skipped, so listeners cannot tell
            // whether the name was persisted.
            Instance.ThemeChanged?.Invoke(Instance,
                new ThemeChangedEventArgs(scope, themeName));
        }

        /// <summary>
        /// Apply theme by name and repaint the given element by its type.
        /// </summary>
        public static void SetTheme(UIElement element, string themeName)
        {
            // This always sets the dashboard scope and persists it, whatever element is passed.
            SetTheme(themeName);

            if (element is Window window)
            {
                Instance.ApplyThemeToWindow(window);
            }
            else if (element is SciChartSurface chart)
            {
                Instance.ApplyThemeToChart(chart);
            }
            else if (element is DependencyObject dep)
            {
                // Every UIElement is a DependencyObject, so this branch takes any element that is
                // neither a Window nor a SciChartSurface.
                Instance.ApplyThemeToControls(dep);
            }
        }

        /// <summary>
        /// Apply theme to SciChart elements.
        /// </summary>
        public void ApplyThemeToChart(SciChartSurface sciChart)
        {
            // Update chart background
            sciChart.Background = GetChartElementColor("Background");

            // Force complete chart invalidation
            sciChart.InvalidateElement();
            sciChart.InvalidateVisual();

            // Update axes styling
            foreach (var axis in sciChart.XAxes)
            {
                // The axis string only selects the label colour key and the grid-line flags.
                // Anything other than "X" is treated as a Y axis.
                ApplyThemeToAxis(axis, "X");
            }

            foreach (var axis in sciChart.YAxes)
            {
                ApplyThemeToAxis(axis, "Y");
            }

            // Update series styling
            foreach (var series in sciChart.RenderableSeries)
            {
                ApplyThemeToSeries(series);
            }

            // Update annotations
            foreach (var annotation in sciChart.Annotations)
            {
                ApplyThemeToAnnotation(annotation);
            }
        }

        /// <summary>
        /// Apply theme to chart axis.
        /// </summary>
        private void ApplyThemeToAxis(IAxis axis, string axisType)
        {
            if (axis is AxisBase axisBase)
            {
                // Update axis styling
                if (axisType == "X")
                {
                    axisBase.Foreground = GetChartElementColor("XAxisLabel");
                    // Every value table below returns false for the four grid-line keys, and so
                    // does the default passed here. These lines therefore always turn grid lines
                    // off.
                    axisBase.DrawMajorGridLines = GetThemeValue<bool>("ShowXMajorGridLines", false);
                    axisBase.DrawMinorGridLines = GetThemeValue<bool>("ShowXMinorGridLines", false);
                }
                else
                {
                    axisBase.Foreground = GetChartElementColor("YAxisLabel");
                    axisBase.DrawMajorGridLines = GetThemeValue<bool>("ShowYMajorGridLines", false);
                    axisBase.DrawMinorGridLines = GetThemeValue<bool>("ShowYMinorGridLines", false);
                }

                // Set grid line colors
                try
                {
                    // The grid brushes are looked up by reflection, so an axis type without these
                    // properties is skipped. An exception from either setter is ignored and leaves
                    // the settings made so far in place.
                    var majorGridProp = axisBase.GetType().GetProperty("MajorGridLineBrush");
                    if (majorGridProp != null)
                    {
                        majorGridProp.SetValue(axisBase, GetChartElementColor("MajorGridLine"));
                    }

                    var minorGridProp = axisBase.GetType().GetProperty("MinorGridLineBrush");
                    if (minorGridProp != null)
                    {
                        minorGridProp.SetValue(axisBase, GetChartElementColor("MinorGridLine"));
                    }
                }
                catch
                {
                    // Gracefully handle if properties are not available
                }
            }
        }

        /// <summary>
        /// Apply theme to chart series.
        /// </summary>
        public void ApplyThemeToSeries(IRenderableSeries series, int lineIndex = 0)
        {
            if (series is FastCandlestickRenderableSeries candleSeries)
            {
                // Check if this is a transparent fill type
                if (candleSeries.FillUp is SolidColorBrush solidBrush && solidBrush.Color == Colors.Transparent)
                {
                    // This is an open candle type, apply special styling
                    candleSeries.FillUp = Brushes.Transparent;
                    candleSeries.FillDown = GetChartElementColor("CandleDownFill");
                    // For strokes, we now always use the custom added colors only
                    candleSeries.StrokeUp = ((SolidColorBrush)GetChartElementColor("CandleUpStroke")).Color;
                    candleSeries.StrokeDown = ((SolidColorBrush)GetChartElementColor("CandleDownStroke")).Color;
                }
                else
                {
                    // Apply normal candlestick series styling
                    candleSeries.FillUp = GetChartElementColor("CandleUpFill");
                    candleSeries.FillDown = GetChartElementColor("CandleDownFill");
                    // For normal candles, we always use the custom added colors only
                    candleSeries.StrokeUp = ((SolidColorBrush)GetChartElementColor("CandleUpStroke")).Color;
                    candleSeries.StrokeDown = ((SolidColorBrush)GetChartElementColor("CandleDownStroke")).Color;
                }
            }
            else if (series is FastOhlcRenderableSeries ohlcSeries)
            {
                // For OHLC series, we now always use the custom added colors only
                ohlcSeries.StrokeUp = ((SolidColorBrush)GetChartElementColor("OHLCUpStroke")).Color;
                ohlcSeries.StrokeDown = ((SolidColorBrush)GetChartElementColor("OHLCDownStroke")).Color;
            }
            else if (series is FastLineRenderableSeries lineSeries)
            {
                // Get the line color based on the series name and theme
                var seriesName = lineSeries.DataSeries?.SeriesName ?? "Line";

                // Apply the theme-specific color
                Color lineColor;
                // Names not listed here, custom themes included, get the light colours through
                // GetCustomThemeColor. lineIndex defaults to 0, so series coloured without an
                // index all get the first colour of the cycle.
                switch (ChartScopeTheme)
                {
                    case "Light":
                    case "Light Mode":
                        lineColor = GetLightModeColor(seriesName, lineIndex);
                        break;
                    case "Dark":
                    case "Dark Mode":
                        lineColor = GetDarkModeColor(seriesName, lineIndex);
                        break;
                    case "HighContrast":
                        lineColor = GetHighContrastModeColor(seriesName, lineIndex);
                        break;
                    default:
                        lineColor = GetCustomThemeColor(seriesName, lineIndex);
                        break;
                }

                lineSeries.Stroke = lineColor;
            }
        }

        /// <summary>
        /// Apply theme to chart annotations.
        /// </summary>
        private void ApplyThemeToAnnotation(IAnnotation annotation)
        {
            if (annotation is TextAnnotation textAnnotation)
            {
                textAnnotation.Foreground = GetChartElementColor("ChartTitle");
                // Every table below defines ChartTitleFontSize: 12 for light and dark, 14 for high
                // contrast. The 16 passed here is therefore never returned, and custom themes
                // resolve through the light table to 12.
                textAnnotation.FontSize = GetThemeValue<int>("ChartTitleFontSize", 16);
            }
        }

        /// <summary>
        /// Generic theme value resolution.
        /// </summary>
        public static T GetThemeValue<T>(string key, T defaultValue)
        {
            // Custom theme names take the light values.
            switch (ChartScopeTheme)
            {
                case "Light":
                case "Light Mode":
                    return GetLightModeValue(key, defaultValue);
                case "Dark":
                case "Dark Mode":
                    return GetDarkModeValue(key, defaultValue);
                case "HighContrast":
                    return GetHighContrastModeValue(key, defaultValue);
                default:
                    return GetLightModeValue(key, defaultValue);
            }
        }

        private static T GetLightModeValue<T>(string key, T defaultValue)
        {
            switch (key)
            {
                case "ShowMajorGridLines":
                case "ShowYMajorGridLines":
                    return (T)(object)false;
                case "ShowMinorGridLines":
                case "ShowYMinorGridLines":
                case "ShowXMajorGridLines":
                case "ShowXMinorGridLines":
                    return (T)(object)false;
                case "ChartTitleFontSize":
                    return (T)(object)12;
                default:
                    return defaultValue;
            }
        }

        private static T GetDarkModeValue<T>(string key, T defaultValue)
        {
            switch (key)
            {
                case "ShowMajorGridLines":
                case "ShowYMajorGridLines":
                    return (T)(object)false;
                case "ShowMinorGridLines":
                case "ShowYMinorGridLines":
                case "ShowXMajorGridLines":
                case "ShowXMinorGridLines":
                    return (T)(object)false;
                case "ChartTitleFontSize":
                    return (T)(object)12;
                default:
                    return defaultValue;
            }
        }

        private static T GetHighContrastModeValue<T>(string key, T defaultValue)
        {
            switch (key)
            {
                case "ShowMajorGridLines":
                case "ShowYMajorGridLines":
                case "ShowXMajorGridLines":
                    return (T)(object)false;
                case "ShowMinorGridLines":
                case "ShowYMinorGridLines":
                    return (T)(object)false;
                case "ShowXMinorGridLines":
                    return (T)(object)false;
                case "ChartTitleFontSize":
                    return (T)(object)14;
                default:
                    return defaultValue;
            }
        }

        /// <summary>
        /// Generic overlay color for the current theme.
        /// </summary>
        public Color GetOverlayColor(string overlayIdentifier, int lineIndex = 0)
        {
            // Generate a consistent color based on the overlay identifier and line index
            int hash = overlayIdentifier.GetHashCode();
            hash = Math.Abs(hash); // Ensure positive number
            hash += lineIndex; // Make each line for the same overlay slightly different

            // Generate a color from the hash
            var themeColors = GetCurrentThemeColors();

            // Cycle through theme colors based on hash
            int colorIndex = hash % themeColors.Length;
            // Example: a hash of 13 with lineIndex 2 gives 15 % 8 = 7, the last colour. String
            // hash codes are randomized per process in .NET. The same identifier keeps its colour
            // within a run, but may get a different one after a restart.
            return themeColors[colorIndex];
        }

        /// <summary>
        /// The 8-color cycle used to derive a color for an overlay/indicator by
        /// its ordinal index. Keyed off the *chart* theme since these colors only
        /// make sense over the chart's own canvas.
        /// </summary>
        public Color[] GetCurrentThemeColors()
        {
            // A new array is built on each call. Custom names get the light list.
            switch (ChartScopeTheme)
            {
                case "Dark":
                case "Dark Mode":
                    return new Color[] {
                        Color.FromRgb(0, 176, 240),   // Light Blue (Dark)
                        Color.FromRgb(255, 192, 0),   // Amber (Dark)
                        Color.FromRgb(146, 208, 80),  // Green (Dark)
                        Color.FromRgb(255, 102, 0),   // Orange (Dark)
                        Color.FromRgb(237, 125, 49),  // Dark Orange (Dark)
                        Color.FromRgb(112, 48, 160),  // Purple (Dark)
                        Color.FromRgb(91, 155, 213),  // Blue-Gray (Dark)
                        Color.FromRgb(255, 255, 0)    // Yellow (Dark)
                    };

                case "HighContrast":
                    return new Color[] {
                        Color.FromRgb(255, 255, 0),   // Yellow
                        Color.FromRgb(0, 255, 255),   // Cyan
                        Color.FromRgb(255, 0, 255),   // Magenta
                        Color.FromRgb(255, 128, 0),   // Orange
                        Color.FromRgb(0, 255, 0),     // Green
                        Color.FromRgb(255, 255, 255), // White
                        Color.FromRgb(0, 200, 255),   // Light Blue
                        Color.FromRgb(255, 105, 180)  // Pink
                    };
                case "Light":
                case "Light Mode":
                default:
                    return new Color[] {
                        Color.FromRgb(0, 76, 153),   // Steel Blue (Light)
                        Color.FromRgb(0, 128, 0),    // Green (Light)
                        Color.FromRgb(204, 0, 0),    // Red (Light)
                        Color.FromRgb(128, 0, 128),  // Purple (Light)
                        Color.FromRgb(153, 51, 0),   // Brown (Light)
                        Color.FromRgb(0, 153, 153),  // Teal (Light)
                        Color.FromRgb(76, 0, 153),   // Indigo (Light)
                        Color.FromRgb(204, 102, 0)   // Orange (Light)
                    };
            }
        }

        /// <summary>
        /// Current theme name
        /// </summary>
        public string CurrentTheme
        {
            get => _activeThemes[ThemeScope.Dashboard];
            set
            {
                // Unlike SetTheme, this setter takes any string without checking that the theme
                // exists. It persists the name through SaveThemeSettings and raises ThemeChanged,
                // but repaints nothing itself.
                if (_activeThemes[ThemeScope.Dashboard] != value)
                {
                    _activeThemes[ThemeScope.Dashboard] = value;
                    SaveThemeSettings();
                    ThemeChanged?.Invoke(this, new ThemeChangedEventArgs(ThemeScope.Dashboard, value));
                }
            }
        }

        /// <summary>
        /// Per-scope theme store. Dashboard and Chart scopes are independent.
        /// </summary>
        private readonly Dictionary<ThemeScope, string> _activeThemes = new Dictionary<ThemeScope, string>
        {
            { ThemeScope.Dashboard, "Light Mode" },
            { ThemeScope.Chart,     "Light Mode" },
        };

        /// <summary>
        /// This is read on every access, so a chart theme change takes effect at the next colour
        /// lookup with no cache to clear.
        /// </summary>
        private static string ChartScopeTheme => Instance._activeThemes[ThemeScope.Chart];

        /// <summary>
        /// Private constructor for singleton pattern.
        /// </summary>
        private ThemeManager() { }

        /// <summary>
        /// Get color for a specific indicator/plot combination, by chart theme name.
        /// </summary>
        public Color GetColor(string indicatorName, string plotName, int index = 0)
        {
            // Only the literal "Custom" reaches GetCustomThemeColor. Other custom names take the
            // default branch, which gives the same light colours.
            switch (ChartScopeTheme)
            {
                case "Light":
                case "Light Mode":
                    return GetLightModeColor(plotName, index);
                case "Dark":
                case "Dark Mode":
                    return GetDarkModeColor(plotName, index);
                case "HighContrast":
                    return GetHighContrastModeColor(plotName, index);
                case "Custom":
                    return GetCustomThemeColor(plotName, index);
                default:
                    return GetLightModeColor(plotName, index);
            }
        }

        /// <summary>
        /// Get color for Light Mode (white background).
        /// </summary>
        public Color GetLightModeColor(string plotName, int index = 0)
        {
            // Assign colors based on plot function
            if (plotName == "Signal") return Colors.DarkRed;
            // plotName must not be null. The exact-name checks let null through, but the Contains
            // calls below would throw on it.
            if (plotName == "Histogram") return Colors.DarkGreen;
            if (plotName == "UpperBand") return Colors.Gray;
            if (plotName == "LowerBand") return Colors.Gray;
            if (plotName == "MiddleBand") return Colors.Black;

            // For regular lines, use distinct colors for multiple lines using the standard 8-color cycle
            if (plotName == "Line" || plotName.Contains("Band") == false && plotName.Contains("Signal") == false && plotName.Contains("Histogram") == false)
            {
                Color[] lightModeColors = {
                    Color.FromRgb(0, 76, 153),   // Steel Blue (Color 1)
                    Color.FromRgb(0, 128, 0),    // Green (Color 2)
                    Color.FromRgb(204, 0, 0),    // Red (Color 3)
                    Color.FromRgb(128, 0, 128),  // Purple (Color 4)
                    Color.FromRgb(153, 51, 0),   // Brown (Color 5)
                    Color.FromRgb(0, 153, 153),  // Teal (Color 6)
                    Color.FromRgb(76, 0, 153),   // Indigo (Color 7)
                    Color.FromRgb(204, 102, 0)   // Orange (Color 8)
                };
                // index must be 0 or more, because a negative remainder would index outside the
                // array. Example: index 10 gives 10 % 8 = 2, the third colour.
                return lightModeColors[index % lightModeColors.Length];
            }

            // This is reached only by names that match none of the exact names above yet contain
            // "Band", "Signal" or "Histogram", such as "UpperBand2". && binds tighter than ||, so
            // the test above passes "Line" or any name containing none of the three.
            return Colors.Black; // Default
        }

        /// <summary>
        /// Get color for Dark Mode (black background).
        /// </summary>
        public Color GetDarkModeColor(string plotName, int index = 0)
        {
            // Assign colors based on plot function
            if (plotName == "Signal") return Colors.Red;
            if (plotName == "Histogram") return Colors.LightGreen;
            if (plotName == "UpperBand") return Colors.LightGray;
            if (plotName == "LowerBand") return Colors.LightGray;
            if (plotName == "MiddleBand") return Colors.White;

            // For regular lines, use distinct colors for multiple lines using the standard 8-color cycle
            if (plotName == "Line" || plotName.Contains("Band") == false && plotName.Contains("Signal") == false && plotName.Contains("Histogram") == false)
            {
                Color[] darkModeColors = {
                    Color.FromRgb(102, 178, 255), // Light Blue
                    Color.FromRgb(102, 255, 102), // Light Green
                    Color.FromRgb(255, 102, 102), // Light Red
                    Color.FromRgb(178, 102, 255), // Light Purple
                    Color.FromRgb(255, 178, 102), // Light Orange
                    Color.FromRgb(102, 255, 255), // Light Teal
                    Color.FromRgb(255, 153, 204), // Light Pink
                    Color.FromRgb(255, 255, 153)  // Light Yellow
                };
                // The same rules hold as in GetLightModeColor: index must be 0 or more, and 8
                // wraps to 0.
                return darkModeColors[index % darkModeColors.Length];
            }

            return Colors.White; // Default
        }

        /// <summary>
        /// Get color for High Contrast Mode (black background).
        /// </summary>
        public Color GetHighContrastModeColor(string plotName, int index = 0)
        {
            // Assign colors based on plot function
            if (plotName == "Signal") return Colors.Yellow;
            if (plotName == "Histogram") return Colors.Cyan;
            if (plotName == "UpperBand") return Colors.Yellow;
            if (plotName == "LowerBand") return Colors.Yellow;
            if (plotName == "MiddleBand") return Colors.White;

            // For regular lines, use distinct colors for multiple lines using the standard 8-color cycle
            if (plotName == "Line" || plotName.Contains("Band") == false && plotName.Contains("Signal") == false && plotName.Contains("Histogram") == false)
            {
                Color[] highContrastColors = {
                    Colors.Lime,           // Color 1
                    Colors.Cyan,           // Color 2
                    Colors.Magenta,        // Color 3
                    Colors.Yellow,         // Color 4
                    Colors.White,          // Color 5
                    Color.FromRgb(255, 128, 0),   // Orange (Color 6)
                    Color.FromRgb(255, 105, 180), // Pink (Color 7)
                    Color.FromRgb(0, 255, 255)    // Turquoise (Color 8)
                };
                // The same rules hold as in GetLightModeColor: index must be 0 or more, and 8
                // wraps to 0.
                return highContrastColors[index % highContrastColors.Length];
            }

            return Colors.White; // Default
        }

        /// <summary>
        /// Get color for Custom Theme; uses the light mode colors.
        /// </summary>
        private Color GetCustomThemeColor(string plotName, int index = 0)
        {
            return GetLightModeColor(plotName, index);
        }

        /// <summary>
        /// Apply the current dashboard theme to a window's background and title bar.
        /// </summary>
        public static void ApplyDashboardThemeToWindow(Window window)
        {
            // A resource reference, unlike a direct value, lets the background follow later
            // replacements of MainBackgroundBrush made by ApplyTheme.
            if (window == null) return;
            window.SetResourceReference(Window.BackgroundProperty, "MainBackgroundBrush");

            ApplyTitleBarTheme(window);
        }

        /// <summary>
        /// Make the window's title bar dark when the dashboard theme is Dark Mode, light otherwise.
        /// </summary>
        public static void ApplyTitleBarTheme(Window window)
        {
            if (window == null) return;
            try
            {
                // Only the exact name "Dark Mode" gives a dark title bar. "Dark", "HighContrast"
                // and custom names all get the light one.
                bool dark = GetActiveTheme(ThemeScope.Dashboard) == "Dark Mode";
                // EnsureHandle creates the native window if it does not exist yet, so the
                // zero-handle path is a fallback. Removing the handler before adding it keeps at
                // most one TitleBarSourceInit subscription, however often this runs.
                var hwnd = new System.Windows.Interop.WindowInteropHelper(window).EnsureHandle();
                if (hwnd == IntPtr.Zero)
                {
                    // Will be applied once the window has its native handle.
                    window.SourceInitialized -= TitleBarSourceInit;
                    window.SourceInitialized += TitleBarSourceInit;
                    return;
                }
                SetWindowImmersiveDark(hwnd, dark);
            }
            catch
            {
                // Title-bar theming is best-effort.
            }
        }

        private static void TitleBarSourceInit(object sender, EventArgs e)
        {
            if (sender is Window win)
            {
                // The handler is unsubscribed first so it runs only once per window.
                win.SourceInitialized -= TitleBarSourceInit;
                ApplyTitleBarTheme(win);
            }
        }

        /// <summary>
        /// Walk every open Window in the app and apply the current title-bar
        /// theme, so child windows track later theme changes on the dashboard.
        /// </summary>
        private static void ApplyTitleBarThemeToAllOpenWindows()
        {
            try
            {
                if (Application.Current == null) return;
                // ApplyTitleBarTheme catches its own errors, so one window failing does not stop
                // the rest of the loop.
                foreach (Window w in Application.Current.Windows)
                {
                    ApplyTitleBarTheme(w);
                }
            }
            catch
            {
                // Best-effort.
            }
        }

        private static void SetWindowImmersiveDark(IntPtr hwnd, bool dark)
        {
            int v = dark ? 1 : 0;
            // An HRESULT of 0 means success. Any other value triggers a retry with the older
            // attribute id, and the result of that retry is not checked.
            int hr = DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref v, sizeof(int));
            // Older Windows builds reported the attribute under a different id;
            // fall back if the first call failed.
            if (hr != 0)
            {
                DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1, ref v, sizeof(int));
            }
        }

        /// <summary>
        /// Apply the current chart theme (applied separately from the UI theme) to a chart window.
        /// </summary>
        public static void ApplyChartThemeToWindow(Window chartWindow)
        {
            // A null window is ignored.
            if (chartWindow == null) return;

            try
            {
                var chartScope = Instance._activeThemes[ThemeScope.Chart];
                var chartSettings = SettingsManager.LoadTheme(chartScope);
                // A chart theme that fails to load leaves the window untouched. chartSettings
                // serves only as this check and is not passed on.
                if (chartSettings == null) return;

                // GetMethod finds only a public instance method with this name. It is invoked with
                // no arguments, so a version that takes parameters throws, as does an overloaded
                // name. Both cases end in the empty catch.
                var methodInfo = chartWindow.GetType().GetMethod("UpdateThemeSettings");
                if (methodInfo != null)
                {
                    methodInfo.Invoke(chartWindow, null);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Apply theme to a window
        /// </summary>
        public void ApplyThemeToWindow(Window window)
        {
            // Assigning Background here replaces any resource reference set by
            // ApplyDashboardThemeToWindow. Later changes to MainBackgroundBrush then no longer
            // reach this window. "Light Mode" and custom names take the default branch.
            switch (_activeThemes[ThemeScope.Dashboard])
            {
                case "Dark":
                case "Dark Mode":
                    window.Background = new SolidColorBrush(Colors.Black);
                    window.Foreground = new SolidColorBrush(Colors.White);
                    break;
                case "HighContrast":
                    window.Background = new SolidColorBrush(Colors.Black);
                    window.Foreground = new SolidColorBrush(Colors.Yellow);
                    break;
                case "Light":
                default:
                    window.Background = new SolidColorBrush(Colors.White);
                    window.Foreground = new SolidColorBrush(Colors.Black);
                    break;
            }

            // Update all child controls
            window.Dispatcher.Invoke(() => ApplyThemeToControls(window));
        }

        /// <summary>
        /// Apply theme to controls recursively.
        /// </summary>
        private void ApplyThemeToControls(DependencyObject parent)
        {
            // Children are visited after their parent is styled, so controls inside a matched
            // element's template are reached too. Only visuals that exist at call time are
            // reached.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);

                if (child is Button button)
                {
                    ApplyThemeToButton(button);
                }
                else if (child is TextBox textBox)
                {
                    ApplyThemeToTextBox(textBox);
                }
                else if (child is ListView listView)
                {
                    ApplyThemeToListView(listView);
                }
                else if (child is Border border)
                {
                    ApplyThemeToBorder(border);
                }

                ApplyThemeToControls(child);
            }
        }

        private void ApplyThemeToButton(Button button)
        {
            switch (_activeThemes[ThemeScope.Dashboard])
            {
                case "Dark":
                case "Dark Mode":
                    button.Background = new SolidColorBrush(Colors.DarkGray);
                    button.Foreground = new SolidColorBrush(Colors.White);
                    button.BorderBrush = new SolidColorBrush(Colors.Gray);
                    break;
                case "HighContrast":
                    button.Background = new SolidColorBrush(Colors.Black);
                    button.Foreground = new SolidColorBrush(Colors.Yellow);
                    button.BorderBrush = new SolidColorBrush(Colors.White);
                    // Only the HighContrast branch sets BorderThickness, and the other branches do
                    // not reset it. A thickness of 2 therefore remains after switching to another
                    // theme. The same holds for the text box, list view and border methods below.
                    button.BorderThickness = new Thickness(2);
                    break;
                case "Light":
                default:
                    button.Background = new SolidColorBrush(Colors.LightGray);
                    button.Foreground = new SolidColorBrush(Colors.Black);
                    button.BorderBrush = new SolidColorBrush(Colors.DarkGray);
                    break;
            }
        }

        private void ApplyThemeToTextBox(TextBox textBox)
        {
            switch (_activeThemes[ThemeScope.Dashboard])
            {
                case "Dark":
                case "Dark Mode":
                    textBox.Background = new SolidColorBrush(Colors.DarkGray);
                    textBox.Foreground = new SolidColorBrush(Colors.White);
                    textBox.BorderBrush = new SolidColorBrush(Colors.Gray);
                    break;
                case "HighContrast":
                    textBox.Background = new SolidColorBrush(Colors.Black);
                    textBox.Foreground = new SolidColorBrush(Colors.Yellow);
                    textBox.BorderBrush = new SolidColorBrush(Colors.White);
                    textBox.BorderThickness = new Thickness(2);
                    break;
                case "Light":
                default:
                    textBox.Background = new SolidColorBrush(Colors.White);
                    textBox.Foreground = new SolidColorBrush(Colors.Black);
                    textBox.BorderBrush = new SolidColorBrush(Colors.Gray);
                    break;
            }
        }

        private void ApplyThemeToListView(ListView listView)
        {
            switch (_activeThemes[ThemeScope.Dashboard])
            {
                case "Dark":
                case "Dark Mode":
                    listView.Background = new SolidColorBrush(Colors.DarkGray);
                    listView.Foreground = new SolidColorBrush(Colors.White);
                    listView.BorderBrush = new SolidColorBrush(Colors.Gray);
                    break;
                case "HighContrast":
                    listView.Background = new SolidColorBrush(Colors.Black);
                    listView.Foreground = new SolidColorBrush(Colors.Yellow);
                    listView.BorderBrush = new SolidColorBrush(Colors.White);
                    listView.BorderThickness = new Thickness(2);
                    break;
                case "Light":
                default:
                    listView.Background = new SolidColorBrush(Colors.White);
                    listView.Foreground = new SolidColorBrush(Colors.Black);
                    listView.BorderBrush = new SolidColorBrush(Colors.Gray);
                    break;
            }
        }

        private void ApplyThemeToBorder(Border border)
        {
            switch (_activeThemes[ThemeScope.Dashboard])
            {
                case "Dark":
                case "Dark Mode":
                    border.BorderBrush = new SolidColorBrush(Colors.Gray);
                    break;
                case "HighContrast":
                    border.BorderBrush = new SolidColorBrush(Colors.White);
                    border.BorderThickness = new Thickness(2);
                    break;
                case "Light":
                default:
                    border.BorderBrush = new SolidColorBrush(Colors.LightGray);
                    break;
            }
        }

        // ========== CHART THEME UTILITIES ==========

        /// <summary>
        /// Get color for a specific chart element based on current theme settings.
        /// </summary>
        /// <param name="elementName">Name of the chart element (MajorGridLine, XAxisLabel, etc)</param>
        /// <returns>Brush for the requested element</returns>
        public static Brush GetChartElementColor(string elementName)
        {
            // 1. Explicit per-call override (settings panel preview / save).
            var settings = _chartSettingsOverride;

            // 2. Otherwise use the active chart theme from the saved user settings.
            //    Only if none resolves does the built-in palette below apply.
            if (settings == null)
            {
                // Without an override, every call goes to SettingsManager.LoadSettings, so one
                // chart repaint makes one such call per element it colours. When the saved
                // settings yield an active chart theme, the built-in palettes below are never
                // reached.
                settings = SettingsManager.LoadSettings().GetActiveChartTheme();
            }

            if (settings != null)
            {
                return GetColorFromChartSettings(elementName, settings);
            }

            switch (ChartScopeTheme)
            {
                case "Dark":
                case "Dark Mode":
                    return GetDarkModeChartColor(elementName);
                case "HighContrast":
                    return GetHighContrastChartColor(elementName);
                case "Light":
                case "Light Mode":
                default:
                    return GetLightModeChartColor(elementName);
            }
        }

        private static Brush GetColorFromChartSettings(string elementName, ChartSettings settings)
        {
            switch (elementName)
            {
                case "Background": return new SolidColorBrush(settings.BackgroundColor);
                case "XAxisLabel": return new SolidColorBrush(settings.XAxisLabelColor);
                case "YAxisLabel": return new SolidColorBrush(settings.YAxisLabelColor);
                case "MajorGridLine": return new SolidColorBrush(settings.GridLineColor);
                // The alpha is halved with integer division: 255 becomes 127, and 200 becomes 100.
                case "MinorGridLine": return new SolidColorBrush(Color.FromArgb((byte)(settings.GridLineColor.A / 2), settings.GridLineColor.R, settings.GridLineColor.G, settings.GridLineColor.B));
                case "CandleUpFill": return new SolidColorBrush(settings.FilledCandleUpColor);
                case "CandleDownFill": return new SolidColorBrush(settings.FilledCandleDownColor);
                case "CandleUpWick": return new SolidColorBrush(settings.OHLCUpColor);
                case "CandleDownWick": return new SolidColorBrush(settings.OHLCDownColor);
                case "OHLCUpStroke": return new SolidColorBrush(settings.OHLCUpColor);
                case "OHLCDownStroke": return new SolidColorBrush(settings.OHLCDownColor);
                // This key is "Line", not the "LineChart" key used by the built-in palettes. When
                // settings resolve, "LineChart" gets the contrast default.
                case "Line": return new SolidColorBrush(settings.LineChartColor);
                default:
                    // Keys with no case above fall back to black or white, chosen against the
                    // background. These include "CandleUpStroke", "ChartTitle",
                    // "LineChart" and the IndicatorLine keys. Example: a background of (30, 30,
                    // 30) gives a brightness of about 0.118, which is not above 0.5, so the result
                    // is white.
                    return new SolidColorBrush(GetBrightness(settings.BackgroundColor) > 0.5 ? Colors.Black : Colors.White);
            }
        }

        /// <summary>Relative luminance in [0,1] for picking a contrasting text color.</summary>
        private static double GetBrightness(Color color)
        {
            // The three weights sum to 1, so white gives 1.0 and black gives 0. Pure green (0,
            // 255, 0) gives 0.587, which is above the 0.5 split used above.
            return (0.299 * color.R + 0.587 * color.G + 0.114 * color.B) / 255.0;
        }

        private static Brush GetLightModeChartColor(string elementName)
        {
            switch (elementName)
            {
                case "Background":
                    return new SolidColorBrush(Colors.White);
                case "XAxisLabel":
                case "YAxisLabel":
                case "ChartTitle":
                    return new SolidColorBrush(Colors.Black);
                case "MajorGridLine":
                    return new SolidColorBrush(Color.FromArgb(40, 0, 0, 0));
                case "MinorGridLine":
                    return new SolidColorBrush(Color.FromArgb(20, 0, 0, 0));
                case "AxisBand":
                    return new SolidColorBrush(Color.FromArgb(5, 0, 0, 0));
                // Candlestick series colors
                case "CandleUpFill":
                    return new SolidColorBrush(Colors.Green);
                case "CandleDownFill":
                    return new SolidColorBrush(Colors.Red);
                case "CandleUpStroke":
                    return new SolidColorBrush(Colors.DarkGreen);
                case "CandleDownStroke":
                    return new SolidColorBrush(Colors.DarkRed);
                // OHLC series colors
                case "OHLCUpStroke":
                    return new SolidColorBrush(Colors.Green);
                case "OHLCDownStroke":
                    return new SolidColorBrush(Colors.Red);
                // Line series colors
                case "LineChart":
                    return new SolidColorBrush(Colors.Blue);
                // Indicator colors
                case "IndicatorLine1":
                    return new SolidColorBrush(Color.FromArgb(255, 0, 102, 204)); // Steel Blue (light)
                case "IndicatorLine2":
                    return new SolidColorBrush(Color.FromArgb(255, 204, 0, 0));   // Red (light)
                case "IndicatorLine3":
                    return new SolidColorBrush(Color.FromArgb(255, 0, 102, 0));   // Forest Green (light)
                case "IndicatorLine4":
                    return new SolidColorBrush(Color.FromArgb(255, 102, 0, 153)); // Purple (light)
                case "IndicatorLine5":
                    return new SolidColorBrush(Color.FromArgb(255, 255, 102, 0)); // Orange (light)
                case "IndicatorLine6":
                    return new SolidColorBrush(Color.FromArgb(255, 0, 128, 128)); // Teal (light)
                case "IndicatorLine7":
                    return new SolidColorBrush(Color.FromArgb(255, 128, 0, 0));   // Maroon (light)
                case "IndicatorLine8":
                    return new SolidColorBrush(Color.FromArgb(255, 0, 0, 128));   // Navy (light)
                default:
                    return new SolidColorBrush(Colors.Black); // Default fallback
            }
        }

        private static Brush GetDarkModeChartColor(string elementName)
        {
            switch (elementName)
            {
                case "Background":
                    return new SolidColorBrush(Color.FromArgb(255, 30, 30, 30));
                case "XAxisLabel":
                case "YAxisLabel":
                case "ChartTitle":
                    return new SolidColorBrush(Colors.White);
                case "MajorGridLine":
                    return new SolidColorBrush(Color.FromArgb(40, 255, 255, 255));
                case "MinorGridLine":
                    return new SolidColorBrush(Color.FromArgb(20, 255, 255, 255));
                case "AxisBand":
                    return new SolidColorBrush(Color.FromArgb(5, 255, 255, 255));
                // Candlestick series colors
                case "CandleUpFill":
                    return new SolidColorBrush(Colors.LightGreen);
                case "CandleDownFill":
                    return new SolidColorBrush(Colors.Red);
                case "CandleUpStroke":
                    return new SolidColorBrush(Colors.Green);
                case "CandleDownStroke":
                    return new SolidColorBrush(Colors.DarkRed);
                // OHLC series colors
                case "OHLCUpStroke":
                    return new SolidColorBrush(Colors.LightGreen);
                case "OHLCDownStroke":
                    return new SolidColorBrush(Colors.Red);
                // Line series colors
                case "LineChart":
                    return new SolidColorBrush(Colors.LightBlue);
                // Indicator colors
                case "IndicatorLine1":
                    return new SolidColorBrush(Color.FromArgb(255, 0, 204, 255));   // Light Blue (dark)
                case "IndicatorLine2":
                    return new SolidColorBrush(Color.FromArgb(255, 255, 102, 102)); // Light Red (dark)
                case "IndicatorLine3":
                    return new SolidColorBrush(Color.FromArgb(255, 102, 255, 102)); // Light Green (dark)
                case "IndicatorLine4":
                    return new SolidColorBrush(Color.FromArgb(255, 255, 102, 255)); // Light Pink (dark)
                case "IndicatorLine5":
                    return new SolidColorBrush(Color.FromArgb(255, 255, 204, 0));   // Light Gold (dark)
                case "IndicatorLine6":
                    return new SolidColorBrush(Color.FromArgb(255, 102, 204, 255)); // Light Sky Blue (dark)
                case "IndicatorLine7":
                    return new SolidColorBrush(Color.FromArgb(255, 255, 153, 204)); // Light Peach (dark)
                case "IndicatorLine8":
                    return new SolidColorBrush(Color.FromArgb(255, 153, 255, 153)); // Light Mint (dark)
                default:
                    return new SolidColorBrush(Colors.White); // Default fallback
            }
        }

        private static Brush GetHighContrastChartColor(string elementName)
        {
            switch (elementName)
            {
                case "Background":
                    return new SolidColorBrush(Colors.Black);
                case "XAxisLabel":
                case "YAxisLabel":
                case "ChartTitle":
                    return new SolidColorBrush(Colors.White);
                case "MajorGridLine":
                    return new SolidColorBrush(Color.FromArgb(80, 255, 255, 255));
                case "MinorGridLine":
                    return new SolidColorBrush(Color.FromArgb(40, 255, 255, 255));
                case "AxisBand":
                    return new SolidColorBrush(Color.FromArgb(10, 255, 255, 255));
                // Candlestick series colors
                case "CandleUpFill":
                    return new SolidColorBrush(Colors.Lime);
                case "CandleDownFill":
                    return new SolidColorBrush(Colors.Red);
                case "CandleUpStroke":
                    return new SolidColorBrush(Colors.White);
                case "CandleDownStroke":
                    return new SolidColorBrush(Colors.White);
                // OHLC series colors
                case "OHLCUpStroke":
                    return new SolidColorBrush(Colors.Lime);
                case "OHLCDownStroke":
                    return new SolidColorBrush(Colors.Red);
                // Line series colors
                case "LineChart":
                    return new SolidColorBrush(Colors.White);
                // Indicator colors
                case "IndicatorLine1":
                    return new SolidColorBrush(Color.FromArgb(255, 255, 255, 0));   // Yellow (contrast)
                case "IndicatorLine2":
                    return new SolidColorBrush(Color.FromArgb(255, 0, 255, 255));   // Cyan (contrast)
                case "IndicatorLine3":
                    return new SolidColorBrush(Color.FromArgb(255, 255, 0, 255));   // Magenta (contrast)
                case "IndicatorLine4":
                    return new SolidColorBrush(Color.FromArgb(255, 0, 255, 0));     // Lime (contrast)
                case "IndicatorLine5":
                    return new SolidColorBrush(Color.FromArgb(255, 255, 128, 0));   // Orange (contrast)
                case "IndicatorLine6":
                    return new SolidColorBrush(Color.FromArgb(255, 255, 255, 255)); // White (contrast)
                case "IndicatorLine7":
                    return new SolidColorBrush(Color.FromArgb(255, 0, 128, 255));   // Sky Blue (contrast)
                case "IndicatorLine8":
                    return new SolidColorBrush(Color.FromArgb(255, 255, 96, 255));  // Pink (contrast)
                default:
                    return new SolidColorBrush(Colors.White); // Default fallback
            }
        }

        // ========== INDICATOR COLOR SYSTEM ==========

        /// <summary>The 8 point-line colors for the light (white) theme</summary>
        private static readonly System.Windows.Media.Color[] LightThemeIndicatorColors = new System.Windows.Media.Color[]
        {
            System.Windows.Media.Color.FromArgb(255, 0, 102, 204),   // Steel Blue
            System.Windows.Media.Color.FromArgb(255, 204, 0, 0),     // Red
            System.Windows.Media.Color.FromArgb(255, 0, 102, 0),     // Forest Green
            System.Windows.Media.Color.FromArgb(255, 102, 0, 153),   // Purple
            System.Windows.Media.Color.FromArgb(255, 255, 102, 0),   // Orange
            System.Windows.Media.Color.FromArgb(255, 0, 128, 128),   // Teal
            System.Windows.Media.Color.FromArgb(255, 128, 0, 0),     // Maroon
            System.Windows.Media.Color.FromArgb(255, 0, 0, 128),     // Navy
        };

        /// <summary>The 8 point-line colors for the dark (black) theme</summary>
        private static readonly System.Windows.Media.Color[] DarkThemeIndicatorColors = new System.Windows.Media.Color[]
        {
            System.Windows.Media.Color.FromArgb(255, 0, 204, 255),    // Light Blue
            System.Windows.Media.Color.FromArgb(255, 255, 102, 102),  // Light Red
            System.Windows.Media.Color.FromArgb(255, 102, 255, 102),  // Light Green
            System.Windows.Media.Color.FromArgb(255, 255, 102, 255),  // Light Pink
            System.Windows.Media.Color.FromArgb(255, 255, 204, 0),    // Light Gold
            System.Windows.Media.Color.FromArgb(255, 102, 204, 255),  // Light Sky Blue
            System.Windows.Media.Color.FromArgb(255, 255, 153, 204),  // Light Peach
            System.Windows.Media.Color.FromArgb(255, 153, 255, 153),  // Light Mint
        };

        /// <summary>The 8 point-line colors for High Contrast mode</summary>
        private static readonly System.Windows.Media.Color[] HighContrastThemeIndicatorColors = new System.Windows.Media.Color[]
        {
            System.Windows.Media.Color.FromArgb(255, 255, 255, 0),    // Yellow
            System.Windows.Media.Color.FromArgb(255, 0, 255, 255),    // Cyan
            System.Windows.Media.Color.FromArgb(255, 255, 0, 255),    // Magenta
            System.Windows.Media.Color.FromArgb(255, 0, 255, 0),      // Lime
            System.Windows.Media.Color.FromArgb(255, 255, 128, 0),    // Orange
            System.Windows.Media.Color.FromArgb(255, 255, 255, 255),  // White
            System.Windows.Media.Color.FromArgb(255, 0, 128, 255),    // Sky Blue
            System.Windows.Media.Color.FromArgb(255, 255, 96, 255),   // Pink
        };

        /// <summary>
        /// Use this when adding an indicator panel (or any repeated per-line color) to the chart.
        /// </summary>
        public static System.Windows.Media.Color GetIndicatorColor(int lineIndex, string themeName)
        {
            // lineIndex is 1-based: 1 maps to slot 0, 8 to slot 7, and 9 wraps back to slot 0.
            // Zero and negative indices give a negative remainder in C#, for example (0 - 1) % 8 =
            // -1. Such values are clamped to slot 0.
            var s = (lineIndex - 1) % 8;
            if (s < 0) s = 0;
            // Matching is case-insensitive and accepts more spellings than _activeThemes holds,
            // such as "contrast" and "high contrast". Null, empty and custom names all get the
            // light colours.
            switch ((themeName ?? string.Empty).ToLower())
            {
                case "dark":
                case "dark mode":
                    return DarkThemeIndicatorColors[s];
                case "contrast":
                case "highcontrast":
                case "high contrast":
                    return HighContrastThemeIndicatorColors[s];
                case "light":
                case "light mode":
                default:
                    return LightThemeIndicatorColors[s];
            }
        }

        /// <summary>
        /// Same as <see cref="GetIndicatorColor"/> but wraps the result in a fresh <see cref="System.Windows.Media.Brush"/>.
        /// </summary>
        public static System.Windows.Media.Brush GetIndicatorBrush(int lineIndex, string themeName)
        {
            return new System.Windows.Media.SolidColorBrush(GetIndicatorColor(lineIndex, themeName));
        }

        /// <summary>
        /// Save current dashboard theme preference to UserSettings.
        /// </summary>
        public void SaveThemeSettings()
        {
            // Only the dashboard name is saved, and ActiveThemeName and LastUsedTheme are
            // overwritten with it as well. Any failure is swallowed.
            try
            {
                var settings = SettingsManager.LoadSettings();
                var themeName = _activeThemes[ThemeScope.Dashboard];

                settings.DashboardThemeName = themeName;
                settings.LastUsedTheme = themeName;
                settings.ActiveThemeName = themeName;

                SettingsManager.SaveSettings(settings);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Load theme preference from UserSettings.
        /// </summary>
        public void LoadThemeSettings()
        {
            // This applies the same validation as LoadSavedTheme, but ignores
            // RestoreThemeOnStartup and only sets the stored names. No palette is applied and no
            // ThemeChanged is raised.
            try
            {
                var settings = SettingsManager.LoadSettings();
                var deviceTheme = settings.DashboardThemeName;
                var chartTheme = settings.ChartThemeName;

                // Validate theme names - ensure only valid themes are applied
                if (string.IsNullOrWhiteSpace(deviceTheme) || !SettingsManager.ThemeExists(deviceTheme))
                {
                    deviceTheme = "Light Mode";
                }
                if (string.IsNullOrWhiteSpace(chartTheme) || !SettingsManager.ThemeExists(chartTheme))
                {
                    chartTheme = "Light Mode";
                }

                _activeThemes[ThemeScope.Dashboard] = deviceTheme;
                _activeThemes[ThemeScope.Chart] = chartTheme;
            }
            catch (Exception)
            {
                _activeThemes[ThemeScope.Dashboard] = "Light Mode";
                _activeThemes[ThemeScope.Chart] = "Light Mode";
            }
        }

        /// <summary>
        /// Save the CURRENT chart theme to disk under a new name.
        /// </summary>
        public static bool SaveCurrentThemeAs(string themeName)
        {
            return SaveCurrentThemeAs(ThemeScope.Chart, themeName);
        }

        /// <summary>
        /// Save the current theme for the specified scope under a new name.
        /// </summary>
        public static bool SaveCurrentThemeAs(ThemeScope scope, string themeName)
        {
            try
            {
                var current = SettingsManager.LoadTheme(Instance._activeThemes[scope]);
                // Any exception, whether from loading or from saving, becomes false.
                return SettingsManager.SaveThemeAs(current, themeName, false);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Delete a custom theme. Built-ins cannot be deleted. If the deleted
        /// theme was active in either scope, falls back to Light Mode.
        /// </summary>
        public static bool DeleteCustomTheme(string themeName)
        {
            try
            {
                // Built-in names are rejected before the custom check, so a name reported as both
                // is never deleted.
                if (SettingsManager.IsBuiltInTheme(themeName)) return false;
                if (!SettingsManager.IsCustomTheme(themeName)) return false;

                SettingsManager.DeleteCustomTheme(themeName);

                // The active scopes are reset only after the deletion succeeds, and SetTheme with
                // saving rewrites them to "Light Mode" in the saved settings. If the deletion
                // throws, no scope is reset and false is returned.
                if (Instance._activeThemes[ThemeScope.Dashboard] == themeName)
                    SetTheme(ThemeScope.Dashboard, "Light Mode", saveToSettings: true);
                if (Instance._activeThemes[ThemeScope.Chart] == themeName)
                    SetTheme(ThemeScope.Chart, "Light Mode", saveToSettings: true);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// List of all themes for INI ConfigTheme ComboBox (order: Light Mode, Dark Mode, HighContrast, then custom).
        /// </summary>
        public static List<string> GetAvailableThemes()
        {
            try
            {
                return SettingsManager.GetAvailableThemes();
            }
            catch (Exception)
            {
                // The fallback lists the three built-ins in the same order as the full list.
                return new List<string> { "Light Mode", "Dark Mode", "HighContrast" };
            }
        }

        /// <summary>
        /// Convenience for the INI + JSON ConfigTheme ComboBoxes (custom-only list).
        /// </summary>
        public static List<string> GetCustomThemes()
        {
            try
            {
                return SettingsManager.GetCustomThemeNames();
            }
            catch (Exception)
            {
                // On failure this returns an empty list, never null.
                return new List<string>();
            }
        }

        /// <summary>
        /// Which themes are not built in and able to be deleted.
        /// </summary>
        public static bool IsCustomTheme(string themeName)
        {
            return SettingsManager.IsCustomTheme(themeName);
        }

        /// <summary>
        /// Get chart theme settings for the specified theme name.
        /// </summary>
        /// <returns>ChartSettings for the theme, or default settings if not found.</returns>
        public static ChartSettings GetThemeSettings(string themeName)
        {
            try
            {
                return SettingsManager.LoadTheme(themeName);
            }
            catch (Exception)
            {
                // An exception while loading gives default ChartSettings instead of propagating.
                return new ChartSettings();
            }
        }

        // ===== Plot Color Mode Methods =====

        /// <summary>
        /// Apply theme colors to all plots in an indicator based on their color modes.
        /// Call this after loading indicators or when theme changes.
        /// </summary>
        public static void ApplyColorsToIndicatorPlots(Models.IndicatorFinalObject indicator)
        {
            // A null indicator or null plot list is ignored. Each plot's position i is its
            // fallback colour slot.
            if (indicator?.Plots == null) return;
            // The theme is read once so that all plots of one indicator use the same theme.
            var theme = ChartScopeTheme;
            for (int i = 0; i < indicator.Plots.Count; i++)
            {
                ApplyColorToPlot(indicator.Plots[i], i, theme);
            }
        }

        /// <summary>
        /// Apply the appropriate theme color to a single plot based on its color mode.
        /// Uses the chart theme when no theme name is given.
        /// </summary>
        public static void ApplyColorToPlot(Models.IndicatorFinalPlot plot, int plotIndex, string themeName = null)
        {
            if (plot == null) return;
            var theme = themeName ?? ChartScopeTheme;
            switch (plot.ColorMode)
            {
                case Models.PlotColorMode.Fixed:
                    // Use the custom color if set
                    if (plot.CustomColor.HasValue)
                    {
                        plot.LineColor = plot.CustomColor.Value;
                    }
                    // If no custom fixed color specified, the plot keeps its current LineColor
                    break;
                case Models.PlotColorMode.ThemeBased:
                    // ThemeColorIndex is 0-based while GetIndicatorColor expects a 1-based index,
                    // hence the + 1. ThemeColorIndex 0 yields the first colour of the cycle.
                    plot.LineColor = GetIndicatorColor(plot.ThemeColorIndex + 1, theme);
                    break;
                case Models.PlotColorMode.Conditional:
                    // Conditional coloring is evaluated per-value, set initial to neutral
                    if (plot.ConditionalColors != null)
                    {
                        // With no ConditionalColors, LineColor is left unchanged.
                        plot.LineColor = plot.ConditionalColors.NeutralColor;
                    }
                    break;
                default:
                    // Any other mode colours the plot by its position in the indicator, shifted to
                    // 1-based in the same way.
                    plot.LineColor = GetIndicatorColor(plotIndex + 1, theme);
                    break;
            }
        }
        /// <summary>
        /// Get the conditional color for a plot based on its value.
        /// Call this when you need to determine the color for a specific value.
        /// </summary>
        public static System.Windows.Media.Color GetConditionalColor(Models.IndicatorFinalPlot plot, double currentValue, double? previousValue = null)
        {
            // A null plot gives Gray, and a plot without ConditionalColors gives its own
            // LineColor.
            if (plot?.ConditionalColors == null)
                return plot?.LineColor ?? Colors.Gray;

            return plot.ConditionalColors.GetColor(currentValue, previousValue);
        }

        /// <summary>
        /// Update all plots in a list of indicators with new theme colors.
        /// Use this when theme changes.
        /// </summary>
        public static void UpdateAllIndicatorColors(System.Collections.Generic.List<Models.IndicatorFinalObject> indicators)
        {
            // A null list is ignored, and null entries are skipped by ApplyColorsToIndicatorPlots.
            if (indicators == null) return;

            foreach (var indicator in indicators)
            {
                ApplyColorsToIndicatorPlots(indicator);
            }
        }

        /// <summary>
        /// Create a ThemeBased plot with automatic color from theme.
        /// This is the recommended way to create new plots that should follow theme colors.
        /// </summary>
        public static Models.IndicatorFinalPlot CreateThemeBasedPlot(string name, double thickness, int themeColorIndex = 0, string panel = "Main")
        {
            var plot = new Models.IndicatorFinalPlot(name, thickness, themeColorIndex, panel);
            // themeColorIndex also serves as the position, which matters only when the plot's
            // ColorMode is none of the three named modes.
            ApplyColorToPlot(plot, themeColorIndex, ChartScopeTheme);
            return plot;
        }

        /// <summary>
        /// Create a Conditional plot with custom bullish/bearish/neutral colors.
        /// </summary>
        public static Models.IndicatorFinalPlot CreateConditionalPlot(string name, double thickness, Models.ConditionalColorConfig conditionalColors, string panel = "Main")
        {
            return new Models.IndicatorFinalPlot(name, thickness, conditionalColors, panel);
        }

        /// <summary>
        /// Create a Fixed color plot that never changes with theme.
        /// </summary>
        public static Models.IndicatorFinalPlot CreateFixedColorPlot(string name, System.Windows.Media.Color color, double thickness, string panel = "Main")
        {
            return new Models.IndicatorFinalPlot(name, color, thickness, panel);
        }
    }
}
