using System;
using System.Linq;
using System.Windows;
using BrivaNex.Models;

namespace BrivaNex.Services
{
    /// <summary>
    /// Save Preset: asks for a name (the preset's own name suggested) and stores the preset
    /// through ChartPresetManager, asking before an existing preset is overwritten.
    /// </summary>
    public static class PresetSaveService
    {
        public static void SaveWithDialog(ChartPreset preset)
        {
            var dialog = new InputDialog("Enter a name for the preset:", "Save Preset", Application.Current?.MainWindow);
            dialog.SetInitialText(preset.Name);
            // Cancel, closing the dialog, or a blank or whitespace-only answer all return without
            // saving or showing any message.
            if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.Answer))
                return;

            // The answer is trimmed before the existence check and the save, so " A " and "A"
            // refer to the same preset.
            string name = dialog.Answer.Trim();
            if (ChartPresetManager.GetAvailablePresets().Contains(name) &&
                MessageBox.Show($"A preset named '{name}' already exists. Do you want to overwrite it?", "Save Preset",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            try
            {
                // The preset is renamed before SavePreset runs, so it keeps the new name even when
                // the save throws.
                preset.Name = name;
                ChartPresetManager.SavePreset(name, preset);
                MessageBox.Show($"Preset '{name}' saved.", "Save Preset", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error saving preset:\n{ex.Message}", "Save Preset", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
