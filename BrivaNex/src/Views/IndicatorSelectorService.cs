/*
 * Keeps favourite and recent name lists for each item type as JSON string arrays in a progdata
 * folder beside the program, and builds the selector catalog from IndicatorDefinitions with each
 * entry's favourite flag set from the saved list. All reads and writes go through FilePath, so a
 * loader and a saver given the same item type share one file. A list that was never saved reads as
 * empty, and a save replaces the whole list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BrivaNex.Models;

namespace BrivaNex.Views
{
    /// <summary>
    /// Catalog, favourites and recents for the indicator and overlay selectors. Favourites and
    /// recents are name lists kept per item type ("Indicator", "Overlay") in progdata.
    /// </summary>
    public static class IndicatorSelectorService
    {
        /// <summary>
        /// The item type is lower-cased, so "Overlay" with "recents" gives
        /// progdata/overlay_recents.json, and "overlay" would share that file.
        /// </summary>
        private static string FilePath(string itemType, string list) =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "progdata", $"{itemType.ToLower()}_{list}.json");

        /// <summary>
        /// Every indicator (or overlay) IndicatorDefinitions defines, flagged with the saved favourites.
        /// </summary>
        public static List<IndicatorFinalObject> LoadAllIndicators(string itemType)
        {
            // The match is exact and case-sensitive, so any other item type reads the indicator
            // catalog.
            bool overlays = itemType == "Overlay";
            var names = overlays ? IndicatorDefinitions.GetAvailableOverlays() : IndicatorDefinitions.GetAvailableIndicators();
            // Duplicate names in the saved list collapse here.
            var favorites = new HashSet<string>(ReadList(itemType, "favorites"));
            var items = new List<IndicatorFinalObject>();
            foreach (var name in names)
            {
                var item = overlays ? IndicatorDefinitions.GetOverlay(name) : IndicatorDefinitions.GetIndicator(name);
                // Names that IndicatorDefinitions cannot resolve are dropped, so the result can be
                // shorter than the name list.
                if (item == null)
                    continue;
                item.IsFavorite = favorites.Contains(item.Name);
                items.Add(item);
            }
            return items;
        }

        public static List<string> LoadRecents(string itemType) => ReadList(itemType, "recents");

        public static void SaveFavorites(List<string> favorites, string itemType) =>
            WriteList(itemType, "favorites", favorites);

        public static void SaveRecents(List<string> recents, string itemType) =>
            WriteList(itemType, "recents", recents);

        private static List<string> ReadList(string itemType, string list)
        {
            string path = FilePath(itemType, list);
            if (!File.Exists(path))
                return new List<string>();
            // A file holding JSON null gives an empty list. Malformed JSON makes Deserialize
            // throw.
            return JsonSerializer.Deserialize<List<string>>(File.ReadAllText(path)) ?? new List<string>();
        }

        private static void WriteList(string itemType, string list, List<string> names)
        {
            string path = FilePath(itemType, list);
            // This is needed for the first save, when progdata may not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonSerializer.Serialize(names));
        }
    }
}
