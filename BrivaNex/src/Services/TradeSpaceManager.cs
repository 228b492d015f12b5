using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using BrivaNex.Models;

namespace BrivaNex.Services
{
    /// <summary>
    /// Provides save and load operations for trade spaces.
    /// A trade space is a serialized snapshot of every open chart window (preset,
    /// position and size) stored as one JSON file in /preset/tradespaces/.
    /// </summary>
    public static class TradeSpaceManager
    {
        /// <summary>
        /// Resolved from the application's base directory, not the working directory, so files stay
        /// next to the executable.
        /// </summary>
        private static readonly string TradeSpacesFolder = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "preset", "tradespaces");

        /// <summary>
        /// Saves a trade space to disk.
        /// </summary>
        /// <param name="name">Name of the trade space</param>
        /// <param name="tradeSpace">The trade space to save</param>
        public static void SaveTradeSpace(string name, TradeSpace tradeSpace)
        {
            // CreateDirectory does nothing if the folder already exists. A file with the same name
            // is overwritten without warning.
            Directory.CreateDirectory(TradeSpacesFolder);

            var filePath = Path.Combine(TradeSpacesFolder, name + ".json");

            // This changes the caller's object, not only the file contents.
            tradeSpace.Name = name;
            tradeSpace.LastModified = DateTime.Now;

            // Default naming is used here and in LoadTradeSpace, so property names match on the
            // way back in.
            var json = JsonSerializer.Serialize(tradeSpace, new JsonSerializerOptions
            {
                WriteIndented = true
            });

            File.WriteAllText(filePath, json);
        }

        /// <summary>
        /// Loads a trade space from disk.
        /// </summary>
        /// <param name="name">Name of the trade space to load</param>
        /// <returns>The loaded TradeSpace</returns>
        /// <exception cref="FileNotFoundException">Thrown if trade space file doesn't exist</exception>
        public static TradeSpace LoadTradeSpace(string name)
        {
            var filePath = Path.Combine(TradeSpacesFolder, name + ".json");

            if (!File.Exists(filePath))
                throw new FileNotFoundException($"TradeSpace '{name}' not found", filePath);

            var json = File.ReadAllText(filePath);

            // Default options compare property names case-sensitively, so the file must keep the
            // casing written by SaveTradeSpace.
            return JsonSerializer.Deserialize<TradeSpace>(json)!;
        }

        /// <summary>
        /// Gets all available trade space names.
        /// </summary>
        /// <returns>Enumerable of trade space names (without .json extension)</returns>
        public static IEnumerable<string> GetAvailableTradeSpaces()
        {
            // The method is a lazy iterator, so this check runs when enumeration starts, not when
            // the method is called. Results come in file system order and include only top-level
            // .json files.
            if (!Directory.Exists(TradeSpacesFolder))
                yield break;

            foreach (var file in Directory.EnumerateFiles(TradeSpacesFolder, "*.json"))
            {
                yield return Path.GetFileNameWithoutExtension(file)!;
            }
        }

        /// <summary>
        /// Deletes a trade space.
        /// </summary>
        /// <param name="name">Name of the trade space to delete</param>
        public static void DeleteTradeSpace(string name)
        {
            var filePath = Path.Combine(TradeSpacesFolder, name + ".json");

            // Deleting a name that does not exist is a silent no-op.
            if (File.Exists(filePath))
                File.Delete(filePath);
        }

        /// <summary>
        /// Copies a trade space to a new name.
        /// </summary>
        /// <param name="sourceName">Source trade space name</param>
        /// <param name="targetName">Target trade space name</param>
        public static void CopyTradeSpace(string sourceName, string targetName)
        {
            var sourcePath = Path.Combine(TradeSpacesFolder, sourceName + ".json");

            // The copy throws the same exception type as a load, and an existing target is
            // overwritten.
            if (!File.Exists(sourcePath))
                throw new FileNotFoundException($"TradeSpace '{sourceName}' not found", sourcePath);

            var tradeSpace = LoadTradeSpace(sourceName);
            tradeSpace.Name = targetName;
            // The copy counts as a new space, so its creation time is reset. SaveTradeSpace sets
            // LastModified again anyway.
            tradeSpace.CreatedDate = DateTime.Now;
            tradeSpace.LastModified = DateTime.Now;

            SaveTradeSpace(targetName, tradeSpace);
        }

        /// <summary>
        /// Captures the current state of all open chart windows into a TradeSpace.
        /// </summary>
        /// <param name="mainWindow">The main window instance</param>
        /// <param name="name">Name for the trade space</param>
        /// <param name="description">Optional description</param>
        /// <returns>Captured TradeSpace</returns>
        public static TradeSpace CaptureCurrentTradeSpace(MainWindow mainWindow, string name, string? description = null)
        {
            var tradeSpace = new TradeSpace
            {
                Name = name,
                Description = description,
                CreatedDate = DateTime.Now,
                LastModified = DateTime.Now,
                Charts = new List<TradeSpaceChart>()
            };

            var chartWindows = Application.Current.Windows
                .OfType<ChartWindow>()
                .ToList();

            // i is the position among all chart windows, including skipped ones, so WindowIndex
            // values may have gaps, for example 0, 2, 3.
            for (int i = 0; i < chartWindows.Count; i++)
            {
                var chartWindow = chartWindows[i];
                try
                {
                    var preset = chartWindow.GetCurrentPreset();
                    if (preset == null)
                        continue;

                    var tradeSpaceChart = new TradeSpaceChart
                    {
                        PresetName = preset.Name ?? $"Chart_{i}",
                        PresetData = preset,
                        WindowIndex = i,
                        PositionLeft = chartWindow.Left,
                        PositionTop = chartWindow.Top,
                        Width = chartWindow.Width,
                        Height = chartWindow.Height
                    };

                    tradeSpace.Charts.Add(tradeSpaceChart);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error capturing chart {i}: {ex.Message}",
                        "TradeSpace Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            return tradeSpace;
        }

        /// <summary>
        /// Loads a trade space by closing all charts and creating new ones from the trade space.
        /// </summary>
        /// <param name="mainWindow">The main window instance</param>
        /// <param name="tradeSpace">The trade space to load</param>
        public static async Task LoadTradeSpaceIntoWindowsAsync(MainWindow mainWindow, TradeSpace tradeSpace)
        {
            // Close all existing chart windows
            var existingCharts = Application.Current.Windows.OfType<ChartWindow>().ToList();
            foreach (var window in existingCharts)
                window.Close();

            // Awaiting hands control back to the dispatcher, so work queued by the closes can run
            // before new windows are created.
            await Task.Delay(100);

            // Create new charts from trade space
            foreach (var tradeSpaceChart in tradeSpace.Charts.OrderBy(c => c.WindowIndex))
            {
                try
                {
                    var preset = tradeSpaceChart.PresetData;
                    var chartWindow = mainWindow.CreateChartFromPreset(preset);

                    if (chartWindow != null)
                    {
                        // A missing value keeps whatever position or size the newly created window
                        // already has. These are applied before Show, so the window first appears
                        // at the saved place.
                        if (tradeSpaceChart.PositionLeft.HasValue)
                            chartWindow.Left = tradeSpaceChart.PositionLeft.Value;
                        if (tradeSpaceChart.PositionTop.HasValue)
                            chartWindow.Top = tradeSpaceChart.PositionTop.Value;
                        if (tradeSpaceChart.Width.HasValue)
                            chartWindow.Width = tradeSpaceChart.Width.Value;
                        if (tradeSpaceChart.Height.HasValue)
                            chartWindow.Height = tradeSpaceChart.Height.Value;

                        chartWindow.Show();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error loading chart '{tradeSpaceChart.PresetName}': {ex.Message}",
                        "TradeSpace Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }
    }
}
