using EVMENIX.Civil3D.Common.Theme;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// Turns ribbon icon files into frozen WPF bitmaps, recoloured for the theme and scaled to a
    /// square pixel size.
    /// </summary>
    public class ImageServices
    {
        public const int RibbonSmallIconPixels = 16;
        public const int RibbonLargeIconPixels = 32;

        /// <summary>
        /// Encodes the bitmap as PNG in memory and decodes it into a BitmapImage. The caller keeps
        /// ownership of the source bitmap.
        /// </summary>
        public static BitmapImage GetBitmap(Bitmap image)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                image.Save(memory, ImageFormat.Png);
                memory.Position = 0;

                BitmapImage bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                // OnLoad decodes all pixels during EndInit, so the stream can be disposed when the
                // using block exits. Without it, the image would read from a closed stream later.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.StreamSource = memory;
                bitmapImage.EndInit();
                bitmapImage.Freeze(); // Important for cross-thread UI use

                return bitmapImage;
            }
        }

        /// <summary>
        /// Loads and processes an icon for ribbon display with theme awareness.
        /// </summary>
        /// <param name="iconPath">Path to the icon file.</param>
        /// <param name="theme">Target theme variant (Light or Dark).</param>
        /// <param name="targetSize">Target size in pixels (typically 16 or 32).</param>
        /// <returns>A BitmapImage ready for WPF, or null if loading fails.</returns>
        public static BitmapImage LoadIcon(string iconPath, CivilThemeVariant theme, int targetSize)
        {
            // A missing or blank path returns null rather than throwing, the same as any load
            // failure below.
            if (string.IsNullOrWhiteSpace(iconPath) || !File.Exists(iconPath))
            {
                return null;
            }

            // Zero or negative sizes fall back to the small ribbon size, so a 0 passed in yields a
            // 16x16 icon.
            if (targetSize <= 0)
            {
                targetSize = RibbonSmallIconPixels;
            }

            // Any failure to decode, theme or resize the file returns null, so callers must handle
            // a null icon.
            try
            {
                using (Bitmap originalBitmap = new Bitmap(iconPath))
                {
                    // Invert icon if needed for theme
                    using (Bitmap themedBitmap = IconThemeUtilities.CreateIconForTheme(originalBitmap, theme))
                    {
                        // Resize to target size if needed
                        using (Bitmap resizedBitmap = ResizeToSquare(themedBitmap, targetSize))
                        {
                            return GetBitmap(resizedBitmap);
                        }
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Resizes a bitmap to a square dimension with high-quality scaling.
        /// </summary>
        private static Bitmap ResizeToSquare(Bitmap source, int size)
        {
            // Returns a copy even when no scaling is needed, so the caller can always dispose the
            // result without touching the source.
            if (source.Width == size && source.Height == size)
            {
                return new Bitmap(source);
            }

            // The source is stretched to fill the square and its aspect ratio is not kept. A 32x16
            // image drawn at size 16 is squeezed to half its width.
            Bitmap resized = new Bitmap(size, size, PixelFormat.Format32bppArgb);

            using (Graphics graphics = Graphics.FromImage(resized))
            {
                // High-quality scaling settings
                graphics.CompositingQuality = CompositingQuality.HighQuality;
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graphics.SmoothingMode = SmoothingMode.HighQuality;

                // Clear with transparent background
                graphics.Clear(System.Drawing.Color.Transparent);

                // Draw scaled image
                graphics.DrawImage(source, new Rectangle(0, 0, size, size));
            }

            return resized;
        }
    }
}
