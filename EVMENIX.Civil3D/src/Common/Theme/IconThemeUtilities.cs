using System;
using System.Drawing;

namespace EVMENIX.Civil3D.Common.Theme
{
    /// <summary>
    /// Recolours ribbon icons for the host's theme. The icon files are drawn for the default dark
    /// theme; for the light theme their colours are inverted, transparency kept.
    /// </summary>
    public static class IconThemeUtilities
    {
        /// <summary>
        /// Returns a new bitmap the caller owns; the source bitmap is not changed.
        /// </summary>
        public static Bitmap CreateIconForTheme(Bitmap source, CivilThemeVariant theme)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            var themed = new Bitmap(source.Width, source.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            for (int y = 0; y < source.Height; y++)
            {
                for (int x = 0; x < source.Width; x++)
                {
                    Color pixel = source.GetPixel(x, y);
                    themed.SetPixel(x, y, theme == CivilThemeVariant.Light ? Invert(pixel) : pixel);
                }
            }

            return themed;
        }

        private static Color Invert(Color pixel)
        {
            return Color.FromArgb(pixel.A, 255 - pixel.R, 255 - pixel.G, 255 - pixel.B);
        }
    }
}
