using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using BrivaNex;

/// <summary>
/// Reads chart, path, market-time and refresh settings from the unified user settings. It also
/// keeps the older progdata/chartsettings.json file as a migration source and a fallback.
/// </summary>
public static class ChartDisplayConfig
{
    private const string FolderName = "progdata";
    private const string FileName = "chartsettings.json";

    /// <summary>
    /// Each getter reads through the 30-second cache. Two reads can come from different loads if
    /// the cache expires between them.
    /// </summary>
    public static int BarsToLoad 
    { 
        get 
        { 
            return GetUserSettings().BarsToLoad; 
        } 
    }
    
    public static int BarsToDisplay 
    { 
        get 
        { 
            return GetUserSettings().BarsToDisplay; 
        } 
    }
    
    public static int BarsToLoadForScans 
    { 
        get 
        { 
            return GetUserSettings().BarsToLoadForScans; 
        } 
    }

    // Market timing properties
    public static string StartTime 
    { 
        get 
        { 
            return GetUserSettings().StartTime; 
        } 
    }
    
    public static string LastTime 
    { 
        get 
        { 
            return GetUserSettings().LastTime; 
        } 
    }

    // Data refresh settings
    public static int DataRefreshIntervalSeconds 
    { 
        get 
        { 
            return GetUserSettings().DataRefreshIntervalSeconds; 
        } 
    }
    
    public static int DataAvailabilityDelaySeconds 
    { 
        get 
        { 
            return GetUserSettings().DataAvailabilityDelaySeconds; 
        } 
    }

    public class ConfigData
    {
        /// <summary>
        /// These literals are repeated in CreateDefaultConfig, UpdateMissingConfigValues,
        /// EnsureNewPropertiesExist and the default checks in MigrateToUnifiedSettings. Change them
        /// together.
        /// </summary>
        public int BarsToLoad { get; set; } = 5000;
        public int BarsToDisplay { get; set; } = 75;
        public int BarsToLoadForScans { get; set; } = 500;
        public string PathWebEOD { get; set; } = @"C:\Trend Analyser\Data\EODascii";
        public string PathWeb30m { get; set; } = @"C:\Trend Analyser\Data\Web30m";
        public string PathWeb5m { get; set; } = @"C:\Trend Analyser\Data\Web5m";
        public List<string> RecentUnified { get; set; } = new List<string>();
        public List<string> FavoritesUnified { get; set; } = new List<string>();
        
        // Market timing properties
        public string StartTime { get; set; } = "0900";  // Market open (HHMM format)
        public string LastTime { get; set; } = "2330";   // Market close (HHMM format)
        
        // Data refresh interval
        public int DataRefreshIntervalSeconds { get; set; } = 300;     // 5 minutes default
        public int DataAvailabilityDelaySeconds { get; set; } = 120;   // 2 minutes default
    }

    /// <summary>
    /// Load configuration or create default if not exists
    /// </summary>
    public static ConfigData LoadOrCreate()
    {
        // Returns a config on every path. Failures fall back to defaults rather than propagate.
        ConfigData config;
        
        try
        {
            // Try to load from unified settings first
            var settings = SettingsManager.LoadSettings();
            config = CreateConfigFromUserSettings(settings);
            
            // Migrate legacy settings if they exist
            var legacyConfig = LoadLegacyConfig();
            // The legacy file is left in place. A marker file written after the first successful
            // migration stops it from running again on later calls.
            if (legacyConfig != null)
            {
                MigrateToUnifiedSettings();
                // The config built above predates the migration, so it is rebuilt from a fresh
                // load.
                config = CreateConfigFromUserSettings(SettingsManager.LoadSettings());
            }
            
            return config;
        }
        catch (Exception)
        {
            // Fallback to legacy config loading if unified settings fail
        }
        
        // This file-based path is reached only when loading or migrating the unified settings
        // throws.
        string folderPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FolderName);
        string filePath = Path.Combine(folderPath, FileName);

        try
        {
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }

            if (!File.Exists(filePath))
            {
                // Create file with default values
                config = CreateDefaultConfig();
                // A missing file is created with defaults. If the save fails, the defaults are
                // still returned.
                SaveConfig(filePath, config);
            }
            else
            {
                string json = File.ReadAllText(filePath);
                // Empty text or a literal null deserializes to null rather than throwing.
                config = JsonConvert.DeserializeObject<ConfigData>(json);
                
                // Handle null config
                if (config == null)
                {
                    config = CreateDefaultConfig();
                }
                
                // Update missing values
                bool missingValues = UpdateMissingConfigValues(config);
                
                // Check for new properties that might not exist in old files
                bool needsMigration = EnsureNewPropertiesExist(config, json);
                
                // The file is rewritten only when something was filled in, so a complete file is
                // left untouched.
                if (missingValues || needsMigration)
                {
                    SaveConfig(filePath, config);
                }
            }
        }
        catch (JsonException)
        {
            // Handle corrupted JSON
            config = CreateDefaultConfig();
            // Backup corrupted file
            TryBackupCorruptedConfig();
        }
        catch (Exception)
        {
            // Last resort fallback
            config = CreateDefaultConfig();
        }

        return config;
    }

    /// <summary>
    /// Apply config values to static properties
    /// </summary>
    private static void ApplyConfigToStaticProperties(ConfigData config)
    {
        // The static properties are kept for backward compatibility
        Console.WriteLine("🔄 Loading configuration via legacy static properties (consider using unified settings)");
    }

    /// <summary>
    /// Create ConfigData from UserSettings for backward compatibility
    /// </summary>
    private static ConfigData CreateConfigFromUserSettings(UserSettings userSettings)
    {
        // Null lists become empty, so callers never see null lists from this path.
        return new ConfigData
        {
            BarsToLoad = userSettings.BarsToLoad,
            BarsToDisplay = userSettings.BarsToDisplay,
            BarsToLoadForScans = userSettings.BarsToLoadForScans,
            PathWebEOD = userSettings.PathWebEOD,
            PathWeb30m = userSettings.PathWeb30m,
            PathWeb5m = userSettings.PathWeb5m,
            RecentUnified = userSettings.RecentUnified ?? new List<string>(),
            FavoritesUnified = userSettings.FavoritesUnified ?? new List<string>(),
            StartTime = userSettings.StartTime,
            LastTime = userSettings.LastTime,
            DataRefreshIntervalSeconds = userSettings.DataRefreshIntervalSeconds,
            DataAvailabilityDelaySeconds = userSettings.DataAvailabilityDelaySeconds
        };
    }

    /// <summary>
    /// Update missing config values with defaults
    /// </summary>
    private static bool UpdateMissingConfigValues(ConfigData config)
    {
        bool needsUpdate = false;
        
        // Check for zero/negative values and missing properties
        if (config.BarsToLoad <= 0)
        {
            config.BarsToLoad = 5000;
            needsUpdate = true;
        }
        
        if (config.BarsToDisplay <= 0)
        {
            config.BarsToDisplay = 75;
            needsUpdate = true;
        }
        
        if (config.BarsToLoadForScans <= 0)
        {
            config.BarsToLoadForScans = 500;
            needsUpdate = true;
        }
        
        // Update timing settings if missing
        if (string.IsNullOrWhiteSpace(config.StartTime))
        {
            config.StartTime = "0900";
            needsUpdate = true;
        }
        
        if (string.IsNullOrWhiteSpace(config.LastTime))
        {
            config.LastTime = "2330";
            needsUpdate = true;
        }
        
        // Update lists if null
        if (config.RecentUnified == null)
        {
            config.RecentUnified = new List<string>();
            needsUpdate = true;
        }
        
        if (config.FavoritesUnified == null)
        {
            config.FavoritesUnified = new List<string>();
            needsUpdate = true;
        }
        
        return needsUpdate;
    }

    /// <summary>
    /// Check if JSON file has new properties, add them if missing
    /// </summary>
    private static bool EnsureNewPropertiesExist(ConfigData config, string json)
    {
        bool needsMigration = false;
        
        // Check if the JSON contains new properties
        if (!json.Contains("DataRefreshIntervalSeconds"))
        {
            config.DataRefreshIntervalSeconds = 300; // Default 5 minutes
            needsMigration = true;
        }
        
        if (!json.Contains("DataAvailabilityDelaySeconds"))
        {
            config.DataAvailabilityDelaySeconds = 120; // Default 2 minutes
            needsMigration = true;
        }
        
        return needsMigration;
    }

    /// <summary>
    /// Create default configuration
    /// </summary>
    private static ConfigData CreateDefaultConfig()
    {
        return new ConfigData
        {
            BarsToLoad = 5000,
            BarsToDisplay = 75,
            BarsToLoadForScans = 500,
            PathWebEOD = @"C:\Trend Analyser\Data\EODascii",
            PathWeb30m = @"C:\Trend Analyser\Data\Web30m",
            PathWeb5m = @"C:\Trend Analyser\Data\Web5m",
            RecentUnified = new List<string>(),
            FavoritesUnified = new List<string>(),
            StartTime = "0900",
            LastTime = "2330",
            DataRefreshIntervalSeconds = 300,     // 5 minutes
            DataAvailabilityDelaySeconds = 120    // 2 minutes
        };
    }

    /// <summary>
    /// Save configuration to file
    /// </summary>
    private static void SaveConfig(string filePath, ConfigData config)
    {
        try
        {
            string newJson = JsonConvert.SerializeObject(config, Formatting.Indented);
            // A failed write is ignored. The in-memory config is still used.
            File.WriteAllText(filePath, newJson);
        }
        catch (Exception)
        {
            // Silent failure - config will work with defaults
        }
    }

    /// <summary>
    /// Try to backup corrupted configuration file
    /// </summary>
    private static void TryBackupCorruptedConfig()
    {
        try
        {
            string folderPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FolderName);
            string filePath = Path.Combine(folderPath, FileName);
            // The name is stamped to the second. A second backup within the same second makes
            // File.Copy throw, and that is swallowed.
            string backupPath = Path.Combine(folderPath, $"chartsettings_corrupted_{DateTime.Now:yyyyMMdd_HHmmss}.json");
            
            if (File.Exists(filePath))
            {
                File.Copy(filePath, backupPath);
            }
        }
        catch (Exception)
        {
            // Silent backup failure
        }
    }

    /// <summary>
    /// Get data refresh interval as TimeSpan for easy use in timers
    /// </summary>
    public static TimeSpan GetDataRefreshInterval()
    {
        // With the default of 300 seconds, this is a five-minute interval.
        return TimeSpan.FromSeconds(DataRefreshIntervalSeconds);
    }
    
    /// <summary>
    /// Get data availability delay as TimeSpan
    /// </summary>
    public static TimeSpan GetDataAvailabilityDelay()
    {
        return TimeSpan.FromSeconds(DataAvailabilityDelaySeconds);
    }
    
    /// <summary>
    /// Check if current time is within market hours
    /// </summary>
    public static bool IsWithinMarketHours(DateTime dateTime)
    {
        var currentTime = dateTime.TimeOfDay;
        var startTime = ParseTimeString(StartTime);
        var lastTime = ParseTimeString(LastTime);
        
        // Both ends are inclusive and TimeOfDay keeps seconds. With 2330 as the last time,
        // 23:30:00 is inside and 23:30:01 is outside. There is no wrap past midnight, so a start
        // of 2200 with a last time of 0200 never matches.
        return currentTime >= startTime && currentTime <= lastTime;
    }
    
    /// <summary>
    /// Parse HHMM format time string to TimeSpan
    /// </summary>
    private static TimeSpan ParseTimeString(string timeString)
    {
        // Exactly four digits are required. "0930" gives 930, which becomes 9 h 30 m. "930" falls
        // back to 09:00.
        if (timeString.Length == 4 && int.TryParse(timeString, out int time))
        {
            var hours = time / 100;
            var minutes = time % 100;
            // TimeSpan carries overflow, so "0975" becomes 10:15. "2500" becomes one day and one
            // hour, which TimeOfDay can never reach.
            return new TimeSpan(hours, minutes, 0);
        }
        
        return new TimeSpan(9, 0, 0); // Default 09:00
    }

    // === Settings Bridge Methods ===

    /// <summary>
    /// Get UserSettings instance with caching for performance
    /// </summary>
    private static UserSettings? _cachedSettings = null;
    private static DateTime _lastCacheUpdate = DateTime.MinValue;
    private static readonly TimeSpan CACHE_DURATION = TimeSpan.FromSeconds(30);
    
    private static UserSettings GetUserSettings()
    {
        // Use cache if still valid
        if (_cachedSettings != null && DateTime.UtcNow - _lastCacheUpdate < CACHE_DURATION)
        {
            return _cachedSettings;
        }

        try
        {
            _cachedSettings = SettingsManager.LoadSettings();
            _lastCacheUpdate = DateTime.UtcNow;
            return _cachedSettings;
        }
        catch (Exception)
        {
            // Fallback to empty settings if loading fails
            _cachedSettings = new UserSettings();
            _lastCacheUpdate = DateTime.UtcNow;
            return _cachedSettings;
        }
    }

    /// <summary>
    /// Force refresh of cached settings
    /// </summary>
    public static void RefreshSettingsCache()
    {
        // A null cache alone forces a reload on the next read.
        _cachedSettings = null;
        _lastCacheUpdate = DateTime.MinValue;
    }

    /// <summary>
    /// Update settings and save to unified system
    /// </summary>
    public static void UpdateChartSettings(int? barsToLoad = null, int? barsToDisplay = null, int? barsToLoadForScans = null)
    {
        try
        {
            // This loads from SettingsManager rather than the cache, so other fields keep the
            // values stored there.
            var settings = SettingsManager.LoadSettings();
            
            // A null or non-positive argument leaves that field unchanged.
            if (barsToLoad.HasValue && barsToLoad.Value > 0)
                settings.BarsToLoad = barsToLoad.Value;
                
            if (barsToDisplay.HasValue && barsToDisplay.Value > 0)
                settings.BarsToDisplay = barsToDisplay.Value;
                
            if (barsToLoadForScans.HasValue && barsToLoadForScans.Value > 0)
                settings.BarsToLoadForScans = barsToLoadForScans.Value;
                
            settings.LastModified = DateTime.UtcNow;
            SettingsManager.SaveSettings(settings);
            
            // Clear cache to force refresh
            RefreshSettingsCache();
        }
        catch (Exception)
        {
            // Silent failure - keep existing values
        }
    }

    /// <summary>
    /// Update market timing settings
    /// </summary>
    public static void UpdateMarketTiming(string? startTime = null, string? lastTime = null)
    {
        try
        {
            var settings = SettingsManager.LoadSettings();
            
            // No HHMM format check is made here. An unparsable value later reads as 09:00 in
            // IsWithinMarketHours.
            if (!string.IsNullOrWhiteSpace(startTime))
                settings.StartTime = startTime;
                
            if (!string.IsNullOrWhiteSpace(lastTime))
                settings.LastTime = lastTime;
                
            settings.LastModified = DateTime.UtcNow;
            SettingsManager.SaveSettings(settings);
            
            // Clear cache to force refresh
            RefreshSettingsCache();
        }
        catch (Exception)
        {
            // Silent failure - keep existing values
        }
    }

    /// <summary>
    /// Update data refresh settings
    /// </summary>
    public static void UpdateDataRefreshSettings(int? refreshIntervalSeconds = null, int? availabilityDelaySeconds = null)
    {
        try
        {
            var settings = SettingsManager.LoadSettings();
            
            // A null or non-positive argument leaves that field unchanged.
            if (refreshIntervalSeconds.HasValue && refreshIntervalSeconds.Value > 0)
                settings.DataRefreshIntervalSeconds = refreshIntervalSeconds.Value;
                
            if (availabilityDelaySeconds.HasValue && availabilityDelaySeconds.Value > 0)
                settings.DataAvailabilityDelaySeconds = availabilityDelaySeconds.Value;
                
            settings.LastModified = DateTime.UtcNow;
            SettingsManager.SaveSettings(settings);
            
            // Clear cache to force refresh
            RefreshSettingsCache();
        }
        catch (Exception)
        {
            // Silent failure - keep existing values
        }
    }

    /// <summary>
    /// Migrate from legacy settings to unified settings
    /// </summary>
    public static void MigrateToUnifiedSettings()
    {
        try
        {
            var legacyConfig = LoadLegacyConfig();
            if (legacyConfig == null || File.Exists(GetMigrationMarkerPath())) return;

            var userSettings = SettingsManager.LoadSettings();
            
            // Only migrate if user settings are still defaults
            if (userSettings.BarsToLoad == 5000) 
                userSettings.BarsToLoad = legacyConfig.BarsToLoad;
                
            if (userSettings.BarsToDisplay == 75) 
                userSettings.BarsToDisplay = legacyConfig.BarsToDisplay;
                
            if (userSettings.BarsToLoadForScans == 500) 
                userSettings.BarsToLoadForScans = legacyConfig.BarsToLoadForScans;
                
            if (userSettings.StartTime == "0900") 
                userSettings.StartTime = legacyConfig.StartTime;
                
            if (userSettings.LastTime == "2330") 
                userSettings.LastTime = legacyConfig.LastTime;
                
            if (userSettings.DataRefreshIntervalSeconds == 300) 
                userSettings.DataRefreshIntervalSeconds = legacyConfig.DataRefreshIntervalSeconds;
                
            if (userSettings.DataAvailabilityDelaySeconds == 120) 
                userSettings.DataAvailabilityDelaySeconds = legacyConfig.DataAvailabilityDelaySeconds;
                
            // Migrate paths if the legacy config has them
            if (!string.IsNullOrEmpty(legacyConfig.PathWebEOD)) 
                userSettings.PathWebEOD = legacyConfig.PathWebEOD;
                
            if (!string.IsNullOrEmpty(legacyConfig.PathWeb30m)) 
                userSettings.PathWeb30m = legacyConfig.PathWeb30m;
                
            if (!string.IsNullOrEmpty(legacyConfig.PathWeb5m)) 
                userSettings.PathWeb5m = legacyConfig.PathWeb5m;
                
            // Migrate lists if the legacy config has entries
            if (legacyConfig.RecentUnified?.Count > 0) 
                userSettings.RecentUnified = legacyConfig.RecentUnified;
                
            if (legacyConfig.FavoritesUnified?.Count > 0) 
                userSettings.FavoritesUnified = legacyConfig.FavoritesUnified;
            
            userSettings.LastModified = DateTime.UtcNow;
            SettingsManager.SaveSettings(userSettings);
            File.WriteAllText(GetMigrationMarkerPath(), DateTime.UtcNow.ToString("o"));
            
            // Clear cache to pick up migrated settings
            RefreshSettingsCache();
        }
        catch (Exception)
        {
            // Silent failure - continue with existing settings
        }
    }

    /// <summary>
    /// Path of the file that records a completed legacy migration
    /// </summary>
    private static string GetMigrationMarkerPath()
    {
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FolderName, "chartsettings.migrated");
    }

    /// <summary>
    /// Load legacy configuration file directly (bypass unified settings)
    /// </summary>
    private static ConfigData? LoadLegacyConfig()
    {
        try
        {
            string folderPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FolderName);
            string filePath = Path.Combine(folderPath, FileName);
            
            // Returns null both for a missing file and for any read or parse error, so callers
            // cannot tell them apart.
            if (!File.Exists(filePath))
                return null;
                
            string json = File.ReadAllText(filePath);
            return JsonConvert.DeserializeObject<ConfigData>(json);
        }
        catch
        {
            return null;
        }
    }
}
