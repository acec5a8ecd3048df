using System;
using Autodesk.AutoCAD.ApplicationServices;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace EVMENIX.Civil3D.Common.Theme
{
    /// <summary>
    /// Follows the host's colour theme, the COLORTHEME system variable (0 dark, 1 light), and
    /// tells subscribers when it changes.
    /// </summary>
    public static class ThemeService
    {
        public const string ColorThemeVariable = "COLORTHEME";

        private static readonly object _lock = new object();
        private static CivilThemeVariant _currentTheme;

        /// <summary>
        /// Raised after the host's theme changed, on the thread that set the variable.
        /// </summary>
        public static event EventHandler<ThemeChangedEventArgs> ThemeChanged;

        static ThemeService()
        {
            _currentTheme = ReadHostTheme();
            try
            {
                CoreApplication.SystemVariableChanged += OnSystemVariableChanged;
            }
            catch (Exception)
            {
                // Outside the host the theme stays at what was read.
            }
        }

        public static CivilThemeVariant CurrentTheme
        {
            get
            {
                lock (_lock)
                {
                    return _currentTheme;
                }
            }
        }

        /// <summary>
        /// COLORTHEME 1 is the light theme; any other value, or none, is the default dark theme.
        /// </summary>
        public static CivilThemeVariant ToThemeVariant(object colorThemeValue)
        {
            try
            {
                return colorThemeValue != null && Convert.ToInt32(colorThemeValue) == 1
                    ? CivilThemeVariant.Light
                    : CivilThemeVariant.Dark;
            }
            catch (Exception)
            {
                return CivilThemeVariant.Dark;
            }
        }

        private static CivilThemeVariant ReadHostTheme()
        {
            try
            {
                return ToThemeVariant(CoreApplication.GetSystemVariable(ColorThemeVariable));
            }
            catch (Exception)
            {
                return CivilThemeVariant.Dark;
            }
        }

        private static void OnSystemVariableChanged(object sender, SystemVariableChangedEventArgs e)
        {
            if (e == null || !string.Equals(e.Name, ColorThemeVariable, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            CivilThemeVariant theme = ReadHostTheme();
            lock (_lock)
            {
                if (theme == _currentTheme)
                {
                    return;
                }

                _currentTheme = theme;
            }

            ThemeChanged?.Invoke(null, new ThemeChangedEventArgs(theme));
        }
    }
}
