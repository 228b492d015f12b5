using System;

namespace BrivaNex
{
    /// <summary>
    /// Custom event args for theme change notifications
    /// </summary>
    public class ThemeChangedEventArgs : EventArgs
    {
        public ThemeScope Scope { get; }
        public string ThemeName { get; }

        /// <summary>
        /// Both values are fixed at construction. themeName is not checked for null or blank.
        /// </summary>
        public ThemeChangedEventArgs(ThemeScope scope, string themeName)
        {
            Scope = scope;
            ThemeName = themeName;
        }
    }
}
