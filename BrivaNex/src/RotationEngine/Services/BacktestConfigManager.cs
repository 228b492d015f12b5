using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrivaNex.RotationEngine.Models;
using Newtonsoft.Json;

namespace BrivaNex.RotationEngine.Services
{
    /// <summary>
    /// Manages saving and loading of backtest configurations.
    /// Provides persistence for user's backtest setup including selected stocks,
    /// date ranges, initial capital, and strategy settings.
    /// </summary>
    public class BacktestConfigManager
    {
        private readonly string _configFolder;

        public BacktestConfigManager()
        {
            // Default configuration folder
            _configFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserData", "SavedBacktestConfigs");
            EnsureFolderExists();
        }

        public BacktestConfigManager(string customFolder)
        {
            _configFolder = customFolder;
            EnsureFolderExists();
        }

        /// <summary>
        /// Gets the configuration folder path
        /// </summary>
        public string ConfigFolder => _configFolder;

        /// <summary>
        /// Ensures the configuration folder exists
        /// </summary>
        private void EnsureFolderExists()
        {
            if (!Directory.Exists(_configFolder))
            {
                Directory.CreateDirectory(_configFolder);
            }
        }

        #region Save Configuration

        /// <summary>
        /// Saves a backtest configuration to file
        /// </summary>
        public bool Save(SavedBacktestConfig config)
        {
            // Validate runs before the timestamp is set and the file is written, so the date and
            // the file change only for a config that passes it.
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            config.Validate();
            config.LastModified = DateTime.Now;

            // Load, Delete and Exists look for SanitizeFileName(name) + ".json", so they find this
            // file only when config.FileName produces that same name.
            string filePath = Path.Combine(_configFolder, config.FileName);
            string json = JsonConvert.SerializeObject(config, Formatting.Indented);

            // Overwrites any existing file with that name. The method returns true or throws; it
            // never returns false.
            File.WriteAllText(filePath, json);
            return true;
        }

        #endregion

        #region Load Configuration

        /// <summary>
        /// Loads a configuration by name
        /// </summary>
        public SavedBacktestConfig? Load(string configName)
        {
            if (string.IsNullOrWhiteSpace(configName))
            {
                return null;
            }

            string safeFileName = SanitizeFileName(configName);
            string fileName = safeFileName + ".json";
            string filePath = Path.Combine(_configFolder, fileName);

            if (!File.Exists(filePath))
            {
                return null;
            }

            // A file holding the JSON literal null deserializes to null and comes back as null.
            // Malformed JSON throws from JsonConvert.
            string json = File.ReadAllText(filePath);
            return MigrateLegacyRegimeStrategy(JsonConvert.DeserializeObject<SavedBacktestConfig>(json));
        }

        /// <summary>
        /// Loads a configuration from a specific file path
        /// </summary>
        public SavedBacktestConfig? LoadFromFile(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return null;
            }

            string json = File.ReadAllText(filePath);
            return MigrateLegacyRegimeStrategy(JsonConvert.DeserializeObject<SavedBacktestConfig>(json));
        }

        /// <summary>
        /// v1.1.0 backward-compat: old configs that saved StrategyName as
        /// "Foo with Regime" should be migrated to base strategy name +
        /// ApplyRegimeFilter = true.
        /// </summary>
        private static SavedBacktestConfig? MigrateLegacyRegimeStrategy(SavedBacktestConfig? cfg)
        {
            // Every load path passes through here, so callers only see the migrated form. The next
            // Save writes that form back to disk.
            if (cfg == null) return null;
            const string suffix = " with Regime";
            // Ordinal and case-sensitive: "Momentum with Regime" becomes "Momentum" with
            // ApplyRegimeFilter = true, but "Momentum with regime" is left as it is. Without the
            // suffix, ApplyRegimeFilter keeps its saved value.
            if (!string.IsNullOrEmpty(cfg.StrategyName) && cfg.StrategyName.EndsWith(suffix, StringComparison.Ordinal))
            {
                cfg.StrategyName = cfg.StrategyName.Substring(0, cfg.StrategyName.Length - suffix.Length);
                cfg.ApplyRegimeFilter = true;
            }
            return cfg;
        }

        #endregion

        #region Delete Configuration

        /// <summary>
        /// Deletes a configuration file
        /// </summary>
        public bool Delete(string configName)
        {
            if (string.IsNullOrWhiteSpace(configName))
            {
                return false;
            }

            string safeFileName = SanitizeFileName(configName);
            string fileName = safeFileName + ".json";
            string filePath = Path.Combine(_configFolder, fileName);

            if (File.Exists(filePath))
            {
                // Returns true only when a file existed and was removed.
                File.Delete(filePath);
                return true;
            }

            return false;
        }

        #endregion

        #region List Configurations

        /// <summary>
        /// Gets a list of all saved configuration names
        /// </summary>
        public List<string> GetAllConfigNames()
        {
            // The folder is checked again here because it may have been removed since
            // construction; Directory.GetFiles throws on a missing folder.
            EnsureFolderExists();

            string[] files = Directory.GetFiles(_configFolder, "*.json");
            // These are file names, which are sanitized, so they can differ from the ConfigName
            // stored inside each file.
            return files.Select(f => Path.GetFileNameWithoutExtension(f)).OrderBy(n => n).ToList();
        }

        /// <summary>
        /// Gets all configurations
        /// </summary>
        public List<SavedBacktestConfig> GetAllConfigs()
        {
            EnsureFolderExists();

            List<SavedBacktestConfig> configs = new List<SavedBacktestConfig>();
            string[] files = Directory.GetFiles(_configFolder, "*.json");

            foreach (string file in files)
            {
                try
                {
                    string json = File.ReadAllText(file);
                    var config = MigrateLegacyRegimeStrategy(JsonConvert.DeserializeObject<SavedBacktestConfig>(json));
                    if (config != null)
                    {
                        configs.Add(config);
                    }
                }
                catch
                {
                    // Skip corrupted files
                    continue;
                }
            }

            return configs.OrderBy(c => c.ConfigName).ToList();
        }

        #endregion

        #region Utility Methods

        /// <summary>
        /// Checks if a configuration exists
        /// </summary>
        public bool Exists(string configName)
        {
            if (string.IsNullOrWhiteSpace(configName))
            {
                return false;
            }

            string safeFileName = SanitizeFileName(configName);
            string fileName = safeFileName + ".json";
            string filePath = Path.Combine(_configFolder, fileName);

            return File.Exists(filePath);
        }

        /// <summary>
        /// Renames a configuration
        /// </summary>
        public bool Rename(string oldName, string newName)
        {
            if (string.IsNullOrWhiteSpace(oldName) || string.IsNullOrWhiteSpace(newName))
            {
                return false;
            }

            // Loading first means a missing old name changes nothing on disk.
            var config = Load(oldName);
            if (config == null)
            {
                return false;
            }

            // Save with new name
            config.ConfigName = newName;
            Save(config);

            // Delete old configuration, unless it is the file just written
            if (!string.Equals(config.FileName, SanitizeFileName(oldName) + ".json", StringComparison.OrdinalIgnoreCase))
            {
                Delete(oldName);
            }

            return true;
        }

        /// <summary>
        /// Sanitizes a file name by removing invalid characters
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return "Untitled";
            }

            char[] invalidChars = Path.GetInvalidFileNameChars();
            // Splitting with RemoveEmptyEntries collapses each run of invalid characters into one
            // underscore and drops runs at the ends. Examples: "Tech/Growth" becomes
            // "Tech_Growth", "a//b" becomes "a_b", and "/a" becomes "a". The invalid set depends
            // on the platform.
            string sanitized = string.Join("_", name.Split(invalidChars, StringSplitOptions.RemoveEmptyEntries));
            return sanitized.Trim();
        }

        #endregion
    }
}
