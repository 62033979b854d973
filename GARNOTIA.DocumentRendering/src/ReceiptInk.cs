using SkiaSharp;

namespace GARNOTIA.DocumentRendering;

/// <summary>
/// The one place that decides which pixels of a receipt are ink.
/// </summary>
internal static class ReceiptInk
{
    /// <summary>
    /// Luma strictly below 128 becomes black; 128 and above becomes white.
    /// </summary>
    public const byte Threshold = 128;

    /// <summary>
    /// Perceptual luma of an opaque pixel, 0 for black and 255 for white.
    /// </summary>
    public static int Luma(SKColor pixel)
        => (pixel.Red * 299 + pixel.Green * 587 + pixel.Blue * 114) / 1000;

    /// <summary>
    /// Reduce every pixel to pure black or pure white. Transparency is preserved so a logo or a
    /// signature keeps its outline against whatever the renderer draws behind it.
    /// </summary>
    public static void Reduce(SKBitmap bitmap)
    {
        var pixels = bitmap.Pixels;
        for (var index = 0; index < pixels.Length; index++)
        {
            var pixel = pixels[index];
            var value = Luma(pixel) < Threshold ? (byte)0x00 : (byte)0xFF;
            pixels[index] = new SKColor(value, value, value, pixel.Alpha);
        }

        // Pixels returns a copy, so the reduced array must be written back for the bitmap to
        // change.
        bitmap.Pixels = pixels;
    }
}
