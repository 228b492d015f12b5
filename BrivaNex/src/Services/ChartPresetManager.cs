/*
 * Stores chart presets as indented JSON files, one per preset, in a "preset" folder under the
 * application's base directory, using the preset name plus .json as the file name. Saving creates
 * the folder on demand and overwrites any file with the same name. Loading throws when that file
 * is absent, and listing yields nothing until the folder exists.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Collections.Generic;
using BrivaNex.Models;

namespace BrivaNex.Services
{
    public static class ChartPresetManager
    {
        private static readonly string PresetsFolder = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "preset");

        public static void SavePreset(string name, ChartPreset preset)
        {
            Directory.CreateDirectory(PresetsFolder);
            var filePath = Path.Combine(PresetsFolder, $"{name}.json");
            var json = JsonSerializer.Serialize(preset, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(filePath, json);
        }

        public static ChartPreset LoadPreset(string name)
        {
            var filePath = Path.Combine(PresetsFolder, $"{name}.json");
            // A missing preset is reported as a FileNotFoundException carrying the full path
            // rather than as a null result.
            if (!File.Exists(filePath))
                throw new FileNotFoundException($"Preset '{name}' not found", filePath);

            var json = File.ReadAllText(filePath);
            return JsonSerializer.Deserialize<ChartPreset>(json);
        }

        public static IEnumerable<string> GetAvailablePresets()
        {
            if (!Directory.Exists(PresetsFolder))
                yield break;

            foreach (var file in Directory.EnumerateFiles(PresetsFolder, "*.json"))
            {
                yield return Path.GetFileNameWithoutExtension(file);
            }
        }
    }
}
