/*
 * Where a theme applies, and whether it is dark or light.
 */
namespace BrivaNex
{
    public enum ThemeScope
    {
        Dashboard,
        Chart
    }

    public enum ThemeType
    {
        Dark,
        Light
    }
}
