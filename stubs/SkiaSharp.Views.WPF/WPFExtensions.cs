// Stand-in for SkiaSharp.Views.WPF (SkiaSharp.Views.WPF.WPFExtensions): only the conversion GarveRa.WPF uses.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SkiaSharp.Views.WPF;

/// <summary>
/// Conversions between SkiaSharp bitmaps and WPF images.
/// </summary>
public static class WPFExtensions
{
    /// <summary>
    /// Copies the pixels of <paramref name="skiaBitmap"/> into a new 96-DPI <see cref="WriteableBitmap"/> in
    /// premultiplied BGRA (<see cref="PixelFormats.Pbgra32"/>), converting colour type and alpha as needed.
    /// </summary>
    public static WriteableBitmap ToWriteableBitmap(this SKBitmap skiaBitmap)
    {
        ArgumentNullException.ThrowIfNull(skiaBitmap);

        var info = new SKImageInfo(skiaBitmap.Width, skiaBitmap.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        var bitmap = new WriteableBitmap(info.Width, info.Height, 96, 96, PixelFormats.Pbgra32, null);
        bitmap.Lock();
        try
        {
            using var source = skiaBitmap.PeekPixels();
            source.ReadPixels(info, bitmap.BackBuffer, bitmap.BackBufferStride);
            bitmap.AddDirtyRect(new Int32Rect(0, 0, info.Width, info.Height));
        }
        finally
        {
            bitmap.Unlock();
        }

        return bitmap;
    }
}
