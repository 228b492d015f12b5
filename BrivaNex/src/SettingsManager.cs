/*
 * Persists user settings, chiefly chart themes, as indented JSON in usersettings.json inside a
 * progdata folder under the application base directory. Theme queries and edits are built on top
 * of that file. Every theme operation reloads the whole settings object through LoadSettings,
 * changes it and writes it back through SaveSettings, so nothing is cached between calls. Both
 * entry points share one lock and two failure flags: a non-JSON read failure blocks later saves
 * until a load succeeds, and SaveTheme reads the save flag to turn a silent failure into an
 * exception. Saves copy the previous file to a backup first and copy it back when a JsonException
 * escapes the save.
 */
using Newtonsoft.Json;
using SciChart.Charting.Visuals.RenderableSeries;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;

namespace BrivaNex
{
    public static class SettingsManager
    {
        /// <summary>
        /// Both names are joined to AppDomain.CurrentDomain.BaseDirectory, so the settings file
        /// sits beside the executable.
        /// </summary>
        private const string SETTINGS_FOLDER = "progdata";
        private const string SETTINGS_FILE = "usersettings.json";
        /// <summary>
        /// Guards every read and write of the file. Monitor locks are reentrant, so LoadSettings
        /// can call SaveSettings, and SaveTheme can hold the lock around SaveSettings, without
        /// deadlocking.
        /// </summary>
        private static readonly object _lockObject = new object();
        /// <summary>
        /// Set when a load hits any non-JSON exception and cleared at the start of the next
        /// LoadSettings. While it is set, SaveSettings writes nothing.
        /// </summary>
        private static bool _lastLoadFailed;
        /// <summary>
        /// Reflects only the most recent SaveSettings call, since each call clears it first.
        /// SaveTheme reads it inside the lock to detect a failure that was swallowed.
        /// </summary>
        private static bool _lastSaveFailed;
        
        /// <summary>
        /// Loads user settings from file with enhanced theme support and validation
        /// </summary>
        public static UserSettings LoadSettings()
        {
            lock (_lockObject)
            {
                try
                {
                    _lastLoadFailed = false;
                    string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                    string settingsFolder = Path.Combine(baseDirectory, SETTINGS_FOLDER);
                    string settingsFilePath = Path.Combine(settingsFolder, SETTINGS_FILE);

                    // Creating the folder here lets the default save below succeed on first run.
                    if (!Directory.Exists(settingsFolder))
                    {
                        Directory.CreateDirectory(settingsFolder);
                    }

                    if (!File.Exists(settingsFilePath))
                    {
                        var defaultSettings = CreateDefaultSettings();
                        // This is a nested call into SaveSettings under the same lock. It cannot
                        // be blocked by _lastLoadFailed, which was reset just above.
                        SaveSettings(defaultSettings);
                        return defaultSettings;
                    }

                    var json = File.ReadAllText(settingsFilePath);
                    var result = JsonConvert.DeserializeObject<UserSettings>(json);
                    
                    // Json.NET returns null for empty or whitespace-only text and for a literal
                    // null, so those files give defaults without validation and without the file
                    // being rewritten.
                    if (result == null)
                    {
                        return CreateDefaultSettings();
                    }

                    // Validate and repair any inconsistencies
                    if (result.CustomThemes == null)
                    {
                        result.CustomThemes = new Dictionary<string, ChartSettings>();
                    }

                    // Migrate legacy theme schema
                    bool wasMigrated = false;
                    // The one-time migration copies the single older theme name into both the
                    // dashboard and chart names, preferring LastUsedTheme and falling back to
                    // ActiveThemeName. For example, LastUsedTheme "" with ActiveThemeName "Dark
                    // Mode" sets both new names to "Dark Mode". The flag is set even when neither
                    // name is present.
                    if (!result.ThemeSchemaMigrated)
                    {
                        string legacyName = !string.IsNullOrWhiteSpace(result.LastUsedTheme)
                            ? result.LastUsedTheme
                            : result.ActiveThemeName;
                        if (!string.IsNullOrWhiteSpace(legacyName))
                        {
                            result.DashboardThemeName = legacyName;
                            result.ChartThemeName = legacyName;
                        }
                        result.ThemeSchemaMigrated = true;
                        wasMigrated = true;
                    }

                    // Runs after migration so the migrated object is repaired before it is saved
                    // back and returned.
                    ValidateSettings(result);

                    // Persist migration immediately
                    if (wasMigrated)
                    {
                        // A failed write is ignored here. The migrated settings are still
                        // returned, and because the file still lacks the flag, migration runs
                        // again on the next load.
                        try { SaveSettings(result); } catch { }
                    }

                    return result;
                }
                catch (JsonException)
                {
                    // Malformed JSON returns defaults without setting _lastLoadFailed, so the next
                    // save backs up the unreadable file and then overwrites it with the new
                    // settings.
                    return CreateDefaultSettings();
                }
                catch (Exception)
                {
                    // The file could not be read, so saves are held back until a load succeeds.
                    _lastLoadFailed = true;
                    return CreateDefaultSettings();
                }
            }
        }
        
        /// <summary>
        /// Saves user settings to file with enhanced validation and corruption prevention
        /// </summary>
        public static void SaveSettings(UserSettings settings)
        {
            lock (_lockObject)
            {
                try
                {
                    // Cleared first so the flag describes this call only. The early return below
                    // for an object that fails validation leaves it false.
                    _lastSaveFailed = false;
                    // Settings built after an unreadable load must not replace the file.
                    if (_lastLoadFailed)
                    {
                        _lastSaveFailed = true;
                        return;
                    }

                    // Validate settings before saving
                    if (!ValidateSettingsForSave(settings))
                    {
                        return;
                    }

                    string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                    string settingsFolder = Path.Combine(baseDirectory, SETTINGS_FOLDER);
                    string settingsFilePath = Path.Combine(settingsFolder, SETTINGS_FILE);

                    if (!Directory.Exists(settingsFolder))
                    {
                        Directory.CreateDirectory(settingsFolder);
                    }

                    // Create backup before saving
                    CreateBackupIfExists(settingsFilePath);

                    // Final validation and cleanup
                    ValidateSettings(settings);

                    // Serialize with error handling
                    var jsonSettings = new JsonSerializerSettings
                    {
                        Formatting = Formatting.Indented,
                        NullValueHandling = NullValueHandling.Include,
                        DefaultValueHandling = DefaultValueHandling.Include,
                        Error = HandleJsonSerializationError
                    };

                    // Because the Error handler marks every error as handled, a member that fails
                    // to serialize is skipped rather than aborting the save, so the output can
                    // lack fields. ValidateJsonBeforeSave checks only that the result is parseable
                    // and not trivially short.
                    var json = JsonConvert.SerializeObject(settings, jsonSettings);
                    
                    // Validate JSON before writing
                    ValidateJsonBeforeSave(json);
                    
                    // Any exception from this point is caught below and only recorded in
                    // _lastSaveFailed, so callers other than SaveTheme do not see it.
                    File.WriteAllText(settingsFilePath, json);
                }
                catch (JsonException jsonEx)
                {
                    // Restore from backup if available
                    RestoreFromBackupIfAvailable();
                    // Only a JsonException triggers the backup restore. The
                    // InvalidOperationException raised by ValidateJsonBeforeSave lands in the
                    // general catch, and since it is thrown before the write, the file is left
                    // untouched.
                    _lastSaveFailed = true;
                    // Don't rethrow - settings save failures shouldn't crash the app
                }
                catch (IOException ioEx)
                {
                    _lastSaveFailed = true;
                    // Don't rethrow - settings save failures shouldn't crash the app
                }
                catch (Exception ex)
                {
                    _lastSaveFailed = true;
                    // Don't rethrow - settings save failures shouldn't crash the app
                }
            }
        }
        
        /// <summary>
        /// Saves a custom theme with the specified name
        /// </summary>
        public static void SaveTheme(string themeName, ChartSettings theme)
        {
            // Stores the theme without changing ActiveThemeName or LastUsedTheme.
            SaveTheme(themeName, theme, makeActive: false);
        }

        /// <summary>
        /// Saves a custom theme with the specified name, optionally activating it immediately.
        /// </summary>
        public static void SaveTheme(string themeName, ChartSettings theme, bool makeActive)
        {
            try
            {
                // Settings are loaded before the arguments are checked, so even a rejected call
                // creates the folder and the default file when they are missing.
                var settings = LoadSettings();
                
                if (string.IsNullOrWhiteSpace(themeName))
                {
                    throw new ArgumentException("Theme name cannot be empty");
                }
                
                if (theme == null)
                {
                    throw new ArgumentException("Theme cannot be null");
                }
                
                // Verify theme is valid before saving
                if (!theme.IsValid())
                {
                    // This resets the caller's own object, not a copy, because cloning happens
                    // only after these checks.
                    theme.ResetToDefaults();
                }
                
                // Check if this would overwrite a built-in theme
                if (IsBuiltInTheme(themeName))
                {
                    // Built-in names are matched exactly, so a differently cased name such as
                    // "dark mode" passes and is stored as a custom theme.
                    throw new ArgumentException($"Cannot overwrite built-in theme '{themeName}'");
                }
                
                // Create a clean copy to avoid reference issues
                var themeCopy = theme.Clone();
                themeCopy.CurrentTheme = themeName; // Ensure theme name is set
                
                // Add or update the theme
                settings.CustomThemes[themeName] = themeCopy;
                
                // Update active and last used theme only when activating
                if (makeActive)
                {
                    settings.ActiveThemeName = themeName;
                    settings.LastUsedTheme = themeName;
                }
                
                // The lock keeps another thread's SaveSettings from changing _lastSaveFailed
                // between this save and the check, so the exception reflects this save only.
                lock (_lockObject)
                {
                    SaveSettings(settings);
                    if (_lastSaveFailed)
                    {
                        // Turns the silently recorded failure, including a save refused after a
                        // failed load, into an exception for the caller.
                        throw new IOException("Settings could not be saved");
                    }
                }
            }
            catch (Exception ex)
            {
                throw; // Re-throw to let caller handle
            }
        }
        
        /// <summary>
        /// Saves current theme as a new custom theme with validation
        /// </summary>
        public static bool SaveThemeAs(ChartSettings currentTheme, string newThemeName, bool makeActive = false)
        {
            try
            {
                // ThemeExists is also true for built-in names, so a built-in name yields false
                // here rather than the ArgumentException that SaveTheme would throw.
                if (ThemeExists(newThemeName))
                {
                    return false;
                }

                SaveTheme(newThemeName, currentTheme, makeActive);
                return true;
            }
            catch (Exception ex)
            {
                // Every failure from SaveTheme, such as an empty name, a null theme or a file that
                // could not be saved, is reported as false.
                return false;
            }
        }
        
/// <summary>
/// Loads a theme by name with corruption recovery.
/// Custom themes take priority; built-in themes are used as a fallback.
/// </summary>
public static ChartSettings LoadTheme(string themeName)
{
    try
    {
        // A custom theme is returned as a clone so the caller can edit it without altering the
        // stored settings. An unknown name falls through to GetBuiltInTheme, whose default case
        // returns a plain ChartSettings.
        var settings = LoadSettings();

        if (settings.CustomThemes.ContainsKey(themeName))
            return settings.CustomThemes[themeName].Clone();

        return GetBuiltInTheme(themeName);
    }
    catch (Exception ex)
    {
        // A null name makes ContainsKey throw, so that case ends here with a default
        // ChartSettings.
        return new ChartSettings();
    }
}
        
        /// <summary>
        /// Gets list of all available theme names (built-in + custom)
        /// </summary>
        public static List<string> GetAvailableThemes()
        {
            try
            {
                var settings = LoadSettings();
                // Built-in names come first in a fixed order, followed by custom names in the
                // dictionary's enumeration order. A custom key equal to a built-in name is listed
                // once.
                var themes = new List<string>
                {
                    "Light Mode",
                    "Dark Mode",
                    "HighContrast"
                };
                
                // Add custom themes
                foreach (var customTheme in settings.CustomThemes.Keys)
                {
                    if (!themes.Contains(customTheme))
                    {
                        themes.Add(customTheme);
                    }
                }
                
                return themes;
            }
            catch (Exception ex)
            {
                return new List<string> { "Light Mode", "Dark Mode", "HighContrast" };
            }
        }
        
        /// <summary>
        /// Checks if a theme exists (with improved validation)
        /// </summary>
        public static bool ThemeExists(string themeName)
        {
            try
            {
                // Check for built-in themes
                if (IsBuiltInTheme(themeName))
                {
                    return true;
                }
                
                // Built-in names are answered without reading the file. Any other name costs a
                // full settings load, so a loop calling this rereads the file on every iteration.
                var settings = LoadSettings();
                return settings.CustomThemes.ContainsKey(themeName);
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        
        /// <summary>
        /// Checks if a theme is one of the built-in themes
        /// </summary>
        public static bool IsBuiltInTheme(string themeName)
        {
            var builtInThemes = new[] { "Light Mode", "Dark Mode", "HighContrast" };
            // Exact, case-sensitive comparison against the three fixed names; a null name returns
            // false.
            return builtInThemes.Contains(themeName);
        }
        
        /// <summary>
        /// Checks if a theme is a custom theme (created by user)
        /// </summary>
        public static bool IsCustomTheme(string themeName)
        {
            try
            {
                // A custom key that matches a built-in name is reported as not custom, although
                // LoadTheme would still return the stored custom version.
                if (IsBuiltInTheme(themeName))
                {
                    return false;
                }
                
                var settings = LoadSettings();
                return settings.CustomThemes.ContainsKey(themeName);
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        
        /// <summary>
        /// Gets list of custom theme names only (excludes built-in themes)
        /// </summary>
        public static List<string> GetCustomThemeNames()
        {
            try
            {
                var settings = LoadSettings();
                // Returns a separate list copied from the freshly loaded dictionary.
                return settings.CustomThemes.Keys.ToList();
            }
            catch (Exception ex)
            {
                return new List<string>();
            }
        }
        
        /// <summary>
        /// Gets list of built-in theme names only
        /// </summary>
        public static List<string> GetBuiltInThemeNames()
        {
            // The same three names are repeated in GetAvailableThemes, IsBuiltInTheme and
            // GetBuiltInTheme, so a change here must be made in all of them.
            return new List<string> { "Light Mode", "Dark Mode", "HighContrast" };
        }
        
        /// <summary>
        /// Gets count of custom themes
        /// </summary>
        public static int GetCustomThemeCount()
        {
            try
            {
                var settings = LoadSettings();
                return settings.CustomThemes.Count;
            }
            catch (Exception ex)
            {
                return 0;
            }
        }
        
        /// <summary>
        /// Repairs theme system by ensuring active theme exists and is valid
        /// </summary>
        public static void RepairThemeSystem()
        {
            try
            {
                // Each ThemeExists call below loads the file again, so theme names are checked
                // against what is saved rather than against this in-memory copy.
                var settings = LoadSettings();
                bool needsSave = false;
                
                // Ensure active theme exists
                if (!string.IsNullOrWhiteSpace(settings.ActiveThemeName))
                {
                    if (!ThemeExists(settings.ActiveThemeName))
                    {
                        settings.ActiveThemeName = "Light Mode";
                        needsSave = true;
                    }
                }
                else
                {
                    settings.ActiveThemeName = "Light Mode";
                    needsSave = true;
                }
                
                // Ensure last used theme exists
                if (!string.IsNullOrWhiteSpace(settings.LastUsedTheme))
                {
                    if (!ThemeExists(settings.LastUsedTheme))
                    {
                        settings.LastUsedTheme = "Light Mode";
                        needsSave = true;
                    }
                }
                else
                {
                    settings.LastUsedTheme = "Light Mode";
                    needsSave = true;
                }
                
                // Remove any corrupted custom themes
                var corruptedThemes = new List<string>();
                // Iterates over a copy and removes entries afterwards. A theme is dropped when it
                // is null, fails IsValid or throws during the round-trip, whose result is
                // otherwise unused.
                foreach (var kvp in settings.CustomThemes.ToList())
                {
                    try
                    {
                        var theme = kvp.Value;
                        if (theme == null || !theme.IsValid())
                        {
                            corruptedThemes.Add(kvp.Key);
                            continue;
                        }
                        
                        // Test serialization
                        var testJson = JsonConvert.SerializeObject(theme);
                        var testDeserialize = JsonConvert.DeserializeObject<ChartSettings>(testJson);
                    }
                    catch (Exception ex)
                    {
                        corruptedThemes.Add(kvp.Key);
                    }
                }
                
                // Remove corrupted themes
                foreach (var corruptedTheme in corruptedThemes)
                {
                    settings.CustomThemes.Remove(corruptedTheme);
                    needsSave = true;
                }
                
                // Ensure DefaultTheme is valid
                if (settings.DefaultTheme == null)
                {
                    settings.DefaultTheme = new ChartSettings();
                    needsSave = true;
                }
                
                // Writes only when something changed, which also keeps a run with nothing to fix
                // from replacing the backup file.
                if (needsSave)
                {
                    SaveSettings(settings);
                }
            }
            catch (Exception ex)
            {
                // If repair fails, try to save default settings
                try
                {
                    // SaveSettings swallows its own errors and refuses to write after a failed
                    // load, so this fallback may write nothing.
                    SaveSettings(CreateDefaultSettings());
                }
                catch (Exception saveEx)
                {
                }
            }
        }
        
        /// <summary>
        /// Validates that all saved themes can be loaded correctly
        /// </summary>
        public static bool VerifyThemeIntegrity()
        {
            try
            {
                // Apart from any write LoadSettings itself makes, nothing here is repaired or
                // saved. The collected messages only decide the result by whether any exist.
                var settings = LoadSettings();
                var issues = new List<string>();
                
                // Check active theme
                if (!ThemeExists(settings.ActiveThemeName))
                {
                    issues.Add($"Active theme '{settings.ActiveThemeName}' not found");
                }
                else
                {
                    // LoadTheme reloads the file and returns a clone, so the validity check runs
                    // on a fresh copy.
                    var activeTheme = LoadTheme(settings.ActiveThemeName);
                    if (!activeTheme.IsValid())
                    {
                        issues.Add($"Active theme '{settings.ActiveThemeName}' is invalid");
                    }
                }
                
                // Check all custom themes
                foreach (var kvp in settings.CustomThemes)
                {
                    var theme = kvp.Value;
                    // A null stored theme throws here, and the outer catch turns that into false.
                    if (!theme.IsValid())
                    {
                        issues.Add($"Custom theme '{kvp.Key}' is invalid");
                        continue;
                    }
                    
                    // Test serialization round-trip
                    try
                    {
                        var json = JsonConvert.SerializeObject(theme);
                        var deserialized = JsonConvert.DeserializeObject<ChartSettings>(json);
                        if (deserialized == null)
                        {
                            issues.Add($"Custom theme '{kvp.Key}' failed serialization test");
                        }
                    }
                    catch (Exception ex)
                    {
                        issues.Add($"Custom theme '{kvp.Key}' serialization error: {ex.Message}");
                    }
                }
                
                if (issues.Any())
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        
        /// <summary>
        /// Deletes a custom theme (cannot delete built-in themes)
        /// </summary>
        public static void DeleteCustomTheme(string themeName)
        {
            try
            {
                
                // A name that is not a custom key, including a built-in name, leaves the file
                // untouched.
                var settings = LoadSettings();
                
                if (settings.CustomThemes.ContainsKey(themeName))
                {
                    settings.CustomThemes.Remove(themeName);
                    
                    // If this was the active or last used theme, switch to Light Mode
                    if (settings.ActiveThemeName == themeName || settings.LastUsedTheme == themeName)
                    {
                        settings.ActiveThemeName = "Light Mode";
                        settings.LastUsedTheme = "Light Mode";
                    }
                    
                    // Failures are swallowed by SaveSettings and by the empty catch below, so a
                    // caller cannot tell whether the deletion reached the file.
                    SaveSettings(settings);
                }
            }
            catch (Exception ex)
            {
            }
        }
        
        #region Helper Methods
        
        /// <summary>
        /// Creates default UserSettings when no settings file exists
        /// </summary>
        
        private static UserSettings CreateDefaultSettings()
        {
            // These numeric and time values match the fallbacks in ValidateSettings, so repaired
            // fields and fresh defaults agree.
            return new UserSettings
            {
                DefaultTheme = new ChartSettings(),
                CustomThemes = new Dictionary<string, ChartSettings>(),
                ActiveThemeName = "Light Mode",
                LastUsedTheme = "Light Mode",
                BarsToLoad = 5000,
                BarsToDisplay = 75,
                BarsToLoadForScans = 500,
                StartTime = "0900",
                LastTime = "2330",
                DataRefreshIntervalSeconds = 300,
                DataAvailabilityDelaySeconds = 120
            };
        }
        
        /// <summary>
        /// Validates settings before saving
        /// </summary>
        private static bool ValidateSettingsForSave(UserSettings settings)
        {
            try
            {
                // A null object makes SaveSettings return without writing and without setting
                // _lastSaveFailed.
                if (settings == null)
                {
                    return false;
                }

                // Ensure collections are initialized
                if (settings.CustomThemes == null)
                {
                    settings.CustomThemes = new Dictionary<string, ChartSettings>();
                }
                
                if (settings.DefaultTheme == null)
                {
                    settings.DefaultTheme = new ChartSettings();
                }

                // Validate required fields
                if (string.IsNullOrWhiteSpace(settings.ActiveThemeName))
                {
                    settings.ActiveThemeName = "Light Mode";
                }
                
                if (string.IsNullOrWhiteSpace(settings.LastUsedTheme))
                {
                    settings.LastUsedTheme = "Light Mode";
                }
                
                // Clean up any invalid custom themes
                var invalidThemes = new List<string>();
                // Removal waits until the scan is finished. A key is dropped when it is blank,
                // when its value is null, or when the value throws during a
                // serialize-and-deserialize round-trip.
                foreach (var kvp in settings.CustomThemes.ToList())
                {
                    if (string.IsNullOrWhiteSpace(kvp.Key))
                    {
                        invalidThemes.Add(kvp.Key);
                        continue;
                    }
                    
                    if (kvp.Value == null)
                    {
                        invalidThemes.Add(kvp.Key);
                        continue;
                    }
                    
                    // Test if theme survives a serialization round-trip
                    try
                    {
                        var testJson = JsonConvert.SerializeObject(kvp.Value);
                        JsonConvert.DeserializeObject<ChartSettings>(testJson);
                    }
                    catch (Exception ex)
                    {
                        invalidThemes.Add(kvp.Key);
                    }
                }
                
                // Remove invalid themes
                foreach (var invalidTheme in invalidThemes)
                {
                    settings.CustomThemes.Remove(invalidTheme);
                }

                // True means the object, possibly trimmed, may be written. False comes only from a
                // null object or an unexpected exception.
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        
        /// <summary>
        /// Creates a backup of the existing settings file
        /// </summary>
        private static void CreateBackupIfExists(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    // Each save overwrites the same .backup file, so it holds only the version
                    // from just before the latest save. Copy failures are ignored and the save
                    // continues.
                    var backupPath = filePath + ".backup";
                    File.Copy(filePath, backupPath, true);
                }
            }
            catch (Exception ex)
            {
            }
        }
        
        /// <summary>
        /// Handles JSON serialization errors gracefully
        /// </summary>
        private static void HandleJsonSerializationError(object sender, Newtonsoft.Json.Serialization.ErrorEventArgs e)
        {
            
            // Mark as handled to prevent exceptions
            e.ErrorContext.Handled = true;
        }
        
        /// <summary>
        /// Validates JSON before saving to prevent corruption
        /// </summary>
        private static void ValidateJsonBeforeSave(string json)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(json))
                {
                    throw new InvalidOperationException("Generated JSON is empty");
                }
                
                // Rejects output too small to hold a settings object. For example, "{}" has 2
                // characters and "null" has 4, so both fail the 10-character minimum.
                if (json.Length < 10)
                {
                    throw new InvalidOperationException("Generated JSON is too short");
                }
                
                // Test if JSON can be parsed
                var testParse = JsonConvert.DeserializeObject(json);
            }
            catch (Exception ex)
            {
                // Every failure, including the two checks above, is rethrown as
                // InvalidOperationException, which SaveSettings handles in its general catch
                // rather than the JsonException one.
                throw new InvalidOperationException($"Generated JSON is invalid: {ex.Message}", ex);
            }
        }

        private static void RestoreFromBackupIfAvailable()
        {
            try
            {
                var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                var settingsFolder = Path.Combine(baseDirectory, SETTINGS_FOLDER);
                var settingsFile = Path.Combine(settingsFolder, SETTINGS_FILE);
                // Rebuilds the same path SaveSettings used, since no path is passed in. The copy
                // overwrites the main file, and any failure is ignored.
                var backupFile = settingsFile + ".backup";
                
                if (File.Exists(backupFile))
                {
                    File.Copy(backupFile, settingsFile, true);
                }
            }
            catch (Exception ex)
            {
            }
        }
        
        /// <summary>
        /// Validates loaded settings and repairs inconsistencies
        /// </summary>
        private static void ValidateSettings(UserSettings settings)
        {
            // Repairs in place with no checks beyond these: names and times only need to be
            // non-blank, and numbers only need to be positive. For example, BarsToLoad of 0 or -20
            // becomes 5000, while 1000000 is kept. Custom theme entries are left as they are.
            if (string.IsNullOrWhiteSpace(settings.ActiveThemeName))
            {
                settings.ActiveThemeName = "Light Mode";
            }
            
            if (string.IsNullOrWhiteSpace(settings.LastUsedTheme))
            {
                settings.LastUsedTheme = "Light Mode";
            }
            
            if (settings.DefaultTheme == null)
            {
                settings.DefaultTheme = new ChartSettings();
            }
            
            if (settings.CustomThemes == null)
            {
                settings.CustomThemes = new Dictionary<string, ChartSettings>();
            }
            
            if (settings.BarsToLoad <= 0)
            {
                settings.BarsToLoad = 5000;
            }
            
            if (settings.BarsToDisplay <= 0)
            {
                settings.BarsToDisplay = 75;
            }

            if (settings.BarsToLoadForScans <= 0)
            {
                settings.BarsToLoadForScans = 500;
            }
            
            if (settings.DataRefreshIntervalSeconds <= 0)
            {
                settings.DataRefreshIntervalSeconds = 300;
            }
            
            if (settings.DataAvailabilityDelaySeconds <= 0)
            {
                settings.DataAvailabilityDelaySeconds = 120;
            }
            
            // The time strings are not parsed, so any non-blank text is kept whether or not it is
            // well formed.
            if (string.IsNullOrWhiteSpace(settings.StartTime))
            {
                settings.StartTime = "0900";
            }
            
            if (string.IsNullOrWhiteSpace(settings.LastTime))
            {
                settings.LastTime = "2330";
            }
        }
        
        /// <summary>
        /// Gets built-in theme definition
        /// </summary>
        private static ChartSettings GetBuiltInTheme(string themeName)
        {
            // Each call builds a new object, so callers may modify the result freely. Names must
            // match exactly, and any other name gets a default ChartSettings.
            switch (themeName)
            {
                case "Light Mode":
                    // Grid lines use a partly transparent colour: alpha 40 of 255 in the Light and
                    // Dark themes and 80 in HighContrast, which keeps them faint against the
                    // background.
                    return new ChartSettings
                    {
                        ChartType = "Candlestick",
                        BackgroundColor = Colors.White,
                        XAxisLabelColor = Colors.Black,
                        YAxisLabelColor = Colors.Black,
                        OHLCUpColor = Colors.Green,
                        OHLCDownColor = Colors.Red,
                        FilledCandleUpColor = Colors.Green,
                        FilledCandleDownColor = Colors.Red,
                        LineChartColor = Colors.Blue,
                        IndicatorLine1Color = System.Windows.Media.Color.FromRgb(0x00, 0x66, 0xCC), // Improved contrast
                        IndicatorLine2Color = System.Windows.Media.Color.FromRgb(0x00, 0x80, 0x00), // Improved contrast
                        IndicatorLine3Color = System.Windows.Media.Color.FromRgb(0xCC, 0x00, 0x00), // Improved contrast
                        IndicatorHistogramColor = Colors.Navy,
                        GridLineColor = System.Windows.Media.Color.FromArgb(40, 80, 80, 80)
                    };
                    
                case "Dark Mode":
                    return new ChartSettings
                    {
                        ChartType = "Candlestick",
                        BackgroundColor = Colors.Black,
                        XAxisLabelColor = Colors.White,
                        YAxisLabelColor = Colors.White,
                        OHLCUpColor = Colors.Lime,
                        OHLCDownColor = Colors.OrangeRed,
                        FilledCandleUpColor = Colors.Lime,
                        FilledCandleDownColor = Colors.OrangeRed,
                        LineChartColor = Colors.Cyan,
                        IndicatorLine1Color = Colors.Cyan,
                        IndicatorLine2Color = Colors.Lime,
                        IndicatorLine3Color = Colors.Magenta,
                        IndicatorHistogramColor = Colors.Yellow,
                        GridLineColor = System.Windows.Media.Color.FromArgb(40, 180, 180, 180)
                    };
                    
                case "HighContrast":
                    return new ChartSettings
                    {
                        ChartType = "Candlestick",
                        BackgroundColor = Colors.Black,
                        XAxisLabelColor = Colors.White,
                        YAxisLabelColor = Colors.White,
                        OHLCUpColor = Colors.Lime,
                        OHLCDownColor = Colors.Red,
                        FilledCandleUpColor = Colors.Lime,
                        FilledCandleDownColor = Colors.Red,
                        LineChartColor = Colors.White,
                        IndicatorLine1Color = Colors.Yellow,
                        IndicatorLine2Color = Colors.Cyan,
                        IndicatorLine3Color = Colors.Magenta,
                        IndicatorHistogramColor = Colors.White,
                        GridLineColor = System.Windows.Media.Color.FromArgb(80, 255, 255, 255)
                    };
                    
                default:
                    return new ChartSettings(); // Fallback to default
            }
        }
        
        #endregion
    }
}
