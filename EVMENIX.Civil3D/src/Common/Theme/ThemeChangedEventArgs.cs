using System;

namespace EVMENIX.Civil3D.Common.Theme
{
    /// <summary>
    /// Carries the theme the host has switched to.
    /// </summary>
    public class ThemeChangedEventArgs : EventArgs
    {
        public ThemeChangedEventArgs(CivilThemeVariant theme)
        {
            Theme = theme;
        }

        public CivilThemeVariant Theme { get; }
    }
}
