using System;
using System.IO;
using System.Text.Json;
using System.Collections.Generic;

namespace BrivaNex.Backtest
{
    /// <summary>
    /// Korisnikove funkcije za rad sa napomenama i konfiguracijom strategija na trajnom disku
    /// </summary>
    public static class UserNotesManager
    {
        private static readonly string UserDataPath;
        private static readonly string StrategyNotesPath;

        /// <summary>
        /// Runs once before first use; if creating the folders throws, every later call fails with
        /// a TypeInitializationException.
        /// </summary>
        static UserNotesManager()
        {
            // Postavi putanju do AppData direktorijuma
            UserDataPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "BrivaNex",
                "UserData");

            StrategyNotesPath = Path.Combine(UserDataPath, "StrategyNotes");

            // Kreiraj direktorije ako ne postoje
            Directory.CreateDirectory(UserDataPath);
            Directory.CreateDirectory(StrategyNotesPath);
        }

        /// <summary>
        /// Sačuvaj korisničke napomene za određenu strategiju
        /// </summary>
        public static void SaveNotes(string strategyKey, string notes)
        {
            if (string.IsNullOrEmpty(strategyKey))
                return;

            // The key becomes the file name, so it must be valid as one.
            string filePath = Path.Combine(StrategyNotesPath, $"{strategyKey}.notes");
            File.WriteAllText(filePath, notes);

            // Takođe sačuvaj u StrategyRegistry za brži pristup tokom sesije
            var strategy = StrategyRegistry.AllStrategies.Find(s => s.StrategyKey == strategyKey);
            if (strategy != null)
            {
                strategy.UserNotes = notes;
            }
        }

        /// <summary>
        /// Učitaj korisničke napomene za određenu strategiju
        /// </summary>
        public static string LoadNotes(string strategyKey)
        {
            if (string.IsNullOrEmpty(strategyKey))
                return string.Empty;

            string filePath = Path.Combine(StrategyNotesPath, $"{strategyKey}.notes");
            
            if (File.Exists(filePath))
            {
                return File.ReadAllText(filePath);
            }

            return string.Empty;
        }

        /// <summary>
        /// Učitaj sve korisničke napomene prilikom pokretanja
        /// </summary>
        public static void LoadAllNotes()
        {
            var allStrategies = StrategyRegistry.AllStrategies;
            
            foreach (var strategy in allStrategies)
            {
                // A missing notes file yields an empty string, so earlier in-memory notes are
                // cleared.
                string notes = LoadNotes(strategy.StrategyKey);
                strategy.UserNotes = notes;
            }
        }

        /// <summary>
        /// Ažuriraj tip strategije (kategoriju)
        /// </summary>
        public static void UpdateStrategyCategory(string strategyKey, string category)
        {
            if (string.IsNullOrEmpty(strategyKey))
                return;

            // Ažuriraj u memoriji
            var strategy = StrategyRegistry.AllStrategies.Find(s => s.StrategyKey == strategyKey);
            // For an unknown key nothing is stored, not even on disk, unlike SaveNotes.
            if (strategy != null)
            {
                strategy.StrategyType = category;

                // Sačuvaj konfiguraciju
                string configPath = Path.Combine(StrategyNotesPath, $"{strategyKey}.config");
                var config = new Dictionary<string, string>
                {
                    { "Category", category },
                    { "Notes", strategy.UserNotes ?? string.Empty }
                };

                // The notes stored here are a snapshot; SaveNotes writes only the .notes file, so
                // this copy changes only on the next category update.
                File.WriteAllText(configPath, JsonSerializer.Serialize(config));
            }
        }

        /// <summary>
        /// Učitaj konfiguraciju strategije (kategoriju i napomene)
        /// </summary>
        public static void LoadStrategyConfig(StrategyDefinition strategy)
        {
            if (strategy == null)
                return;

            string configPath = Path.Combine(StrategyNotesPath, $"{strategy.StrategyKey}.config");
            
            // Without a config file the strategy is left untouched.
            if (File.Exists(configPath))
            {
                try
                {
                    string configJson = File.ReadAllText(configPath);
                    // A file holding the JSON literal null yields a null dictionary; the exception
                    // from using it lands in the catch below, just like unreadable JSON.
                    var config = JsonSerializer.Deserialize<Dictionary<string, string>>(configJson);

                    // An empty or missing category leaves the current strategy type in place.
                    if (config.TryGetValue("Category", out string category) && !string.IsNullOrEmpty(category))
                    {
                        strategy.StrategyType = category;
                    }

                    // The .notes file takes precedence; otherwise, unlike the category, an empty
                    // notes value still replaces what is in memory.
                    string notesPath = Path.Combine(StrategyNotesPath, $"{strategy.StrategyKey}.notes");
                    if (File.Exists(notesPath))
                    {
                        strategy.UserNotes = File.ReadAllText(notesPath);
                    }
                    else if (config.TryGetValue("Notes", out string notes))
                    {
                        strategy.UserNotes = notes;
                    }
                }
                catch (Exception)
                {
                    // Ako dođe do greške pri učitavanju, učitaj napomene iz .notes fajla
                    strategy.UserNotes = LoadNotes(strategy.StrategyKey);
                }
            }
        }

        /// <summary>
        /// Učitaj sve konfiguracije prilikom pokretanja
        /// </summary>
        public static void LoadAllConfigurations()
        {
            var allStrategies = StrategyRegistry.AllStrategies;
            
            foreach (var strategy in allStrategies)
            {
                LoadStrategyConfig(strategy);
            }
        }
    }
}
