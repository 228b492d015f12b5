using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Linq;

namespace BrivaNex
{
    /// <summary>
    /// Keys without an explicit name are written under the property name. Renaming a property or an
    /// explicit key stops older saved values from loading, and those fields keep the defaults set
    /// here.
    /// </summary>
    public class UserSettings
    {
        // Core theme properties
        [JsonProperty]
        public ChartSettings DefaultTheme { get; set; } = new ChartSettings();
        [JsonProperty]
        public Dictionary<string, ChartSettings> CustomThemes { get; set; } = new Dictionary<string, ChartSettings>();
        [JsonProperty]
        public string DashboardThemeName { get; set; } = "Light Mode";
        [JsonProperty]
        public string ChartThemeName { get; set; } = "Light Mode";

        // Track which theme is currently active for the application
        [JsonProperty]
        public string ActiveThemeName { get; set; } = "Light Mode";

        // Track which custom theme was last used (for convenience functions)
        [JsonProperty]
        public string LastUsedTheme { get; set; } = "Light Mode";

        // User data
        [JsonProperty]
        public int BarsToLoad { get; set; } = 5000;
        [JsonProperty]
        public int BarsToDisplay { get; set; } = 75; // Default bars to display on the chart
        [JsonProperty]
        public int BarsToLoadForScans { get; set; } = 500; // Default bars to load specifically for scans
        [JsonProperty]
        public string PathWebEOD { get; set; } = @"C:\Trend Analyser\Data\EODascii";
        [JsonProperty]
        public string PathWeb30m { get; set; } = @"C:\Trend Analyser\Data\Web30m";
        [JsonProperty]
        public string PathWeb5m { get; set; } = @"C:\Trend Analyser\Data\Web5m";

        [JsonProperty]
        public List<string> RecentUnified { get; set; } = new List<string>();
        [JsonProperty]
        public List<string> FavoritesUnified { get; set; } = new List<string>();

        // Data refresh settings
        [JsonProperty("startTime")]
        public string StartTime { get; set; } = "0900";
        [JsonProperty("lastTime")]
        public string LastTime { get; set; } = "2330";
        /// <summary>
        /// 300 seconds is five minutes and 120 seconds is two minutes. Validate resets zero or
        /// negative values to these.
        /// </summary>
        [JsonProperty("dataRefreshIntervalSeconds")]
        public int DataRefreshIntervalSeconds { get; set; } = 300;
        [JsonProperty("dataAvailabilityDelaySeconds")]
        public int DataAvailabilityDelaySeconds { get; set; } = 120;

        // Settings management properties
        [JsonProperty]
        public bool RestoreThemeOnStartup { get; set; } = true;
        [JsonProperty]
        public bool AutoSaveThemeChanges { get; set; } = true;
        /// <summary>
        /// The cap is applied only in AddCustomTheme. Validate resets zero or negative values to
        /// 20.
        /// </summary>
        [JsonProperty]
        public int MaxCustomThemes { get; set; } = 20;

        // Floating Panel Settings
        [JsonProperty("floatingPanelX")]
        public double FloatingPanelX { get; set; } = 15.0;

        [JsonProperty("floatingPanelY")]
        public double FloatingPanelY { get; set; } = 15.0;

        [JsonProperty("floatingPanelFontSize")]
        public double FloatingPanelFontSize { get; set; } = 11.0;

        // Single-collapse mode - panel opens collapsed to just header
        [JsonProperty("floatingPanelCollapsed")]
        public bool FloatingPanelCollapsed { get; set; } = false;

        // Settings version for migration support
        [JsonProperty]
        public string SettingsVersion { get; set; } = "1.0";
        [JsonProperty]
        public DateTime LastModified { get; set; } = DateTime.UtcNow;
        [JsonProperty]
        public DateTime CreatedDate { get; set; } = DateTime.UtcNow;

        // Theme schema migration marker
        [JsonProperty("themeSchemaMigrated")]
        public bool ThemeSchemaMigrated { get; set; } = false;

        /// <summary>
        /// Gets the currently active theme settings based on the active theme name
        /// </summary>
        public ChartSettings GetActiveTheme()
        {
            // Resolution follows ChartThemeName. ActiveThemeName and DashboardThemeName are not
            // read here, and a null name falls back to "Light Mode".
            var activeName = ChartThemeName ?? "Light Mode";

            // If it's a custom theme, return it directly
            if (activeName == "Custom")
            {
                // The name "Custom" means the stored DefaultTheme. A fresh light theme is built
                // only when that is null.
                return DefaultTheme ?? ChartSettings.CreateDefaultLight();
            }

            // Check if it's a named custom theme
            if (CustomThemes != null && CustomThemes.ContainsKey(activeName))
            {
                // This returns the stored instance, so changes made by the caller alter the saved
                // custom theme. A custom theme wins over a built-in theme with the same name.
                return CustomThemes[activeName];
            }

            // Check if DefaultTheme matches the name
            if (DefaultTheme != null && DefaultTheme.CurrentTheme == activeName)
            {
                // For predefined themes, return the stored DefaultTheme if names match
                if (activeName == "Light" || activeName == "Light Mode" ||
                    activeName == "Dark" || activeName == "Dark Mode" ||
                    activeName == "HighContrast" || activeName == "High Contrast")
                {
                    // The stored DefaultTheme is reused only when its CurrentTheme equals one of
                    // these six built-in spellings. Any other name gets freshly built settings
                    // below.
                    return DefaultTheme;
                }
            }

            // If not found, resolve from predefined themes
            return ResolveThemeSettings(activeName);
        }

        /// <summary>
        /// Gets the active theme settings for dashboard scope
        /// </summary>
        public ChartSettings GetActiveDashboardTheme()
        {
            return ResolveThemeSettings(DashboardThemeName);
        }

        /// <summary>
        /// Gets the active theme settings for chart scope
        /// </summary>
        public ChartSettings GetActiveChartTheme()
        {
            return ResolveThemeSettings(ChartThemeName);
        }

        /// <summary>
        /// Helper method to resolve theme settings from theme name
        /// </summary>
        private ChartSettings ResolveThemeSettings(string themeName)
        {
            // Null, empty or blank names give a fresh light theme rather than failing.
            if (string.IsNullOrWhiteSpace(themeName))
            {
                return ChartSettings.CreateDefaultLight();
            }

            // First check custom themes
            if (CustomThemes != null && CustomThemes.ContainsKey(themeName))
            {
                return CustomThemes[themeName];
            }

            // Then check predefined themes
            switch (themeName)
            {
                case "Light":
                case "Light Mode":
                    return ChartSettings.CreateDefaultLight();
                case "Dark":
                case "Dark Mode":
                    return ChartSettings.CreateDefaultDark();
                case "HighContrast":
                case "High Contrast":
                    return ChartSettings.CreateDefaultHighContrast();
                // Unknown names, including one whose custom theme was removed, resolve to light
                // without error.
                default:
                    return ChartSettings.CreateDefaultLight();
            }
        }

        /// <summary>
        /// Sets the active theme and optionally saves settings
        /// </summary>
        public void SetActiveTheme(string themeName, bool save = true)
        {
            if (string.IsNullOrWhiteSpace(themeName))
                return;

            // This overload sets chart scope only, so DashboardThemeName keeps its value.
            ChartThemeName = themeName;
            ActiveThemeName = themeName;
            LastUsedTheme = themeName;
            LastModified = DateTime.UtcNow;

            // Saving needs both the argument and AutoSaveThemeChanges. With save false the change
            // stays in memory until something else saves.
            if (save && AutoSaveThemeChanges)
            {
                SettingsManager.SaveSettings(this);
            }
        }

        /// <summary>
        /// Sets the active theme for a specific scope and optionally saves settings
        /// </summary>
        public void SetActiveTheme(ThemeScope scope, string themeName, bool save = true)
        {
            if (string.IsNullOrWhiteSpace(themeName))
                return;

            // Any scope other than Dashboard is treated as chart scope.
            if (scope == ThemeScope.Dashboard)
            {
                DashboardThemeName = themeName;
            }
            else
            {
                ChartThemeName = themeName;
            }

            ActiveThemeName = themeName;
            LastUsedTheme = themeName;
            LastModified = DateTime.UtcNow;

            if (save && AutoSaveThemeChanges)
            {
                SettingsManager.SaveSettings(this);
            }
        }

        /// <summary>
        /// Adds or updates a custom theme
        /// </summary>
        public void AddCustomTheme(string themeName, ChartSettings settings, bool makeActive = false)
        {
            if (string.IsNullOrWhiteSpace(themeName) || settings == null)
                return;

            // Enforce max custom themes limit
            if (CustomThemes.Count >= MaxCustomThemes && !CustomThemes.ContainsKey(themeName))
            {
                // Remove oldest theme (first one)
                var oldestTheme = CustomThemes.Keys.FirstOrDefault();
                // The dictionary is empty here only when MaxCustomThemes is zero or negative. In
                // that case nothing is removed and the theme is still added.
                if (oldestTheme != null)
                {
                    CustomThemes.Remove(oldestTheme);
                    // Rebuild so the freed slot is not reused and new entries stay last in order.
                    CustomThemes = new Dictionary<string, ChartSettings>(CustomThemes, CustomThemes.Comparer);
                }
            }

            CustomThemes[themeName] = settings.Clone();
            LastModified = DateTime.UtcNow;

            if (makeActive)
            {
                // Passing save false here means the save below runs once, and only when
                // AutoSaveThemeChanges is set. Activation changes chart scope only.
                SetActiveTheme(themeName, save: false);
            }

            if (AutoSaveThemeChanges)
            {
                SettingsManager.SaveSettings(this);
            }
        }

        /// <summary>
        /// Removes a custom theme
        /// </summary>
        public void RemoveCustomTheme(string themeName)
        {
            // A name that is not a stored custom theme is ignored, so built-in names cannot be
            // removed.
            if (string.IsNullOrWhiteSpace(themeName) || !CustomThemes.ContainsKey(themeName))
                return;

            CustomThemes.Remove(themeName);
            LastModified = DateTime.UtcNow;

            // If this was the active theme, switch to default
            if (DashboardThemeName == themeName) DashboardThemeName = "Light Mode";
            if (ChartThemeName == themeName) ChartThemeName = "Light Mode";
            if (ActiveThemeName == themeName) ActiveThemeName = "Light Mode";
            if (LastUsedTheme == themeName) LastUsedTheme = "Light Mode";

            if (AutoSaveThemeChanges)
            {
                SettingsManager.SaveSettings(this);
            }
        }

        /// <summary>
        /// Gets all available theme names (predefined + custom)
        /// </summary>
        public List<string> GetAllThemeNames()
        {
            // Only these three spellings count as built-in names here. "Light", "Dark" and "High
            // Contrast" are accepted when resolving but are not listed, so Validate resets them to
            // "Light Mode".
            var results = new List<string>
            {
                "Light Mode",
                "Dark Mode",
                "HighContrast"
            };
            if (CustomThemes != null)
                results.AddRange(CustomThemes.Keys);
            // Distinct drops a custom theme that shares a built-in name, keeping the built-in
            // entry.
            return results.Distinct().ToList();
        }

        /// <summary>
        /// Validates the current UserSettings and fixes any potential issues
        /// </summary>
        public void Validate()
        {
            // The list is built before CustomThemes is initialised below. GetAllThemeNames already
            // skips a null dictionary.
            var availableThemes = GetAllThemeNames();

            // Ensure active theme names exist
            if (string.IsNullOrWhiteSpace(DashboardThemeName) || !availableThemes.Contains(DashboardThemeName))
            {
                DashboardThemeName = "Light Mode";
            }

            if (string.IsNullOrWhiteSpace(ChartThemeName) || !availableThemes.Contains(ChartThemeName))
            {
                ChartThemeName = "Light Mode";
            }

            // Ensure ActiveThemeName is valid
            if (!availableThemes.Contains(ActiveThemeName))
            {
                // A null ActiveThemeName is not in the list, so it is reset as well.
                ActiveThemeName = "Light Mode";
            }

            // Ensure LastUsedTheme is valid
            if (!availableThemes.Contains(LastUsedTheme))
            {
                LastUsedTheme = "Light Mode";
            }

            // Ensure collections are initialized
            CustomThemes ??= new Dictionary<string, ChartSettings>();
            RecentUnified ??= new List<string>();
            FavoritesUnified ??= new List<string>();

            // Ensure defaults for performance settings
            if (BarsToLoad <= 0) BarsToLoad = 5000;
            // Zero or negative counts return to their defaults. Positive values are kept with no
            // upper bound, and BarsToDisplay is not compared with BarsToLoad.
            if (BarsToDisplay <= 0) BarsToDisplay = 75;
            if (BarsToLoadForScans <= 0) BarsToLoadForScans = 500;

            // Ensure refresh settings are reasonable
            if (DataRefreshIntervalSeconds <= 0) DataRefreshIntervalSeconds = 300;
            if (DataAvailabilityDelaySeconds <= 0) DataAvailabilityDelaySeconds = 120;

            // Ensure custom theme limit is reasonable
            if (MaxCustomThemes <= 0) MaxCustomThemes = 20;

            // Ensure start/end times are valid
            if (string.IsNullOrWhiteSpace(StartTime)) StartTime = "0900";
            // Only blank values are replaced. The text is never parsed, so any non-blank string
            // passes.
            if (string.IsNullOrWhiteSpace(LastTime)) LastTime = "2330";

            // This runs on every call, even when nothing was changed.
            LastModified = DateTime.UtcNow;
        }
    }
}
