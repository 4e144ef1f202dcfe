using System.IO;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Extensions.Logging;
using SkiaSharp;
using Svg.Skia;
using SkiaSharp.Views.WPF;

namespace GarveRa.WPF.Tools
{
    /// <summary>
    /// Renders an SVG into a WPF Image control and shows a PNG instead when the file is missing,
    /// unreadable or throws.
    /// </summary>
    public static class SvgImageHelper
    {
        /// <summary>
        /// Loads an SVG file and renders it to an image control
        /// </summary>
        /// <param name="path">Path to the SVG file</param>
        /// <param name="imageControl">The WPF Image control to set</param>
        /// <param name="fallbackPngPath">Path to fallback PNG if SVG loading fails</param>
        /// <param name="bitmapWidth">Width of the rendered bitmap (default: 256)</param>
        /// <param name="bitmapHeight">Height of the rendered bitmap (default: 256)</param>
        /// <param name="logger">Optional logger for error reporting</param>
        public static void LoadSvgImage(
            string path,
            Image imageControl,
            string fallbackPngPath = "pack://application:,,,/Assets/Square310x310Logo.png",
            int bitmapWidth = 256,
            int bitmapHeight = 256,
            ILogger? logger = null)
        {
            try
            {
                if (!File.Exists(path))
                {
                    logger?.LogWarning("SVG file not found at {Path}, falling back to PNG", path);
                    SetFallbackImage(imageControl, fallbackPngPath);
                    return;
                }

                // Load SVG using Svg.Skia
                var svg = new SKSvg();
                // A parse failure may leave Picture null instead of throwing, which the check
                // below handles.
                svg.Load(path);

                if (svg.Picture == null)
                {
                    logger?.LogWarning("Failed to load SVG from {Path}, falling back to PNG", path);
                    SetFallbackImage(imageControl, fallbackPngPath);
                    return;
                }

                // Create a bitmap to render the SVG
                var bitmap = new SKBitmap(bitmapWidth, bitmapHeight, isOpaque: false);
                using (var canvas = new SKCanvas(bitmap))
                {
                    // Clear with transparent background
                    canvas.Clear(SKColors.Transparent);

                    // Calculate scaling to fit the SVG within the bitmap while maintaining aspect ratio
                    float scaleX = bitmapWidth / svg.Picture.CullRect.Width;
                    // The smaller scale fits the whole picture; a 512x256 SVG in 256x256 scales by
                    // 0.5 to 256x128, drawn from the top-left.
                    float scaleY = bitmapHeight / svg.Picture.CullRect.Height;
                    // A zero-size cull rect gives an infinite or NaN scale here.
                    float scale = Math.Min(scaleX, scaleY);

                    // Create a transformation matrix
                    var matrix = SKMatrix.CreateScale(scale, scale);

                    // Draw the picture
                    canvas.DrawPicture(svg.Picture, ref matrix);
                }

                // Convert SKBitmap to WriteableBitmap for WPF display
                imageControl.Source = bitmap.ToWriteableBitmap();
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Error loading SVG from {Path}, falling back to PNG", path);
                SetFallbackImage(imageControl, fallbackPngPath);
            }
        }

        private static void SetFallbackImage(Image imageControl, string fallbackPngPath)
        {
            // Also runs from the catch block, so a bad fallback URI throws out to the caller.
            imageControl.Source = new BitmapImage(new Uri(fallbackPngPath));
        }
    }
}
