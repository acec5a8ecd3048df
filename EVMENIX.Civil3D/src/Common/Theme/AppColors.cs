using System.Drawing;

namespace EVMENIX.Civil3D.Common.Theme
{
    /// <summary>
    /// The flat colours of the plug-in's own WinForms controls, matching the web UI's slate theme.
    /// </summary>
    public static class AppColors
    {
        /// <summary>
        /// The accent colour, used for the filled part of progress bars.
        /// </summary>
        public static Color Primary { get; } = Color.FromArgb(37, 99, 235);

        public static class ProgressBar
        {
            /// <summary>
            /// The unfilled track.
            /// </summary>
            public static Color Channel { get; } = Color.FromArgb(51, 65, 85);

            public static Color Background { get; } = Color.FromArgb(30, 41, 59);
        }
    }
}
