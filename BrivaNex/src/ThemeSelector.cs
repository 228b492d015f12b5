using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace BrivaNex
{
    /// <summary>
    /// The theme button's popup: one entry per available theme. Picking one makes it the chart
    /// theme and hands its settings to the main window and the chart settings window.
    /// </summary>
    public class ThemeSelector
    {
        private readonly MainWindow _mainWindow;
        private readonly ChartSettingsWindow _chartSettingsWindow;

        public ThemeSelector(MainWindow mainWindow, ChartSettingsWindow chartSettingsWindow)
        {
            _mainWindow = mainWindow;
            _chartSettingsWindow = chartSettingsWindow;
        }

        public void ShowThemePopup(Button button)
        {
            var menu = new ContextMenu { PlacementTarget = button, Placement = PlacementMode.Bottom };
            string active = ThemeManager.GetActiveTheme(ThemeScope.Chart);
            foreach (var themeName in ThemeManager.GetAvailableThemes())
            {
                var item = new MenuItem { Header = themeName, IsCheckable = true, IsChecked = themeName == active };
                item.Click += (s, e) => SelectTheme(themeName);
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        }

        private void SelectTheme(string themeName)
        {
            ThemeManager.SetTheme(ThemeScope.Chart, themeName, true);
            _mainWindow.GlobalChartSettings = ThemeManager.GetThemeSettings(themeName).Clone();
            _chartSettingsWindow?.UpdateSettings(_mainWindow.GlobalChartSettings);
        }
    }
}
