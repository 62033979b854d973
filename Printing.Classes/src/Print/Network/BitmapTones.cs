/*
 * Turns a GDI bitmap into per-pixel tones for EscPos raster encoding. Read locks the bitmap as
 * 32-bit ARGB and walks it row by row, producing a row-major tone array. EncodeRaster passes that
 * array to EscPos together with the bitmap's dimensions.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using ObbeRo.Core.Printing;

namespace Printing.Classes.Print.Network;

/// <summary>Reads a GDI bitmap's tones for <see cref="EscPos"/>' grayscale rasteriser. RGBA and region
/// lock pin the byte layout.</summary>
internal static class BitmapTones
{
    internal static byte[] EncodeRaster(Bitmap bitmap)
    {
        if (bitmap is null)
            throw new ArgumentNullException(nameof(bitmap));
        return EscPos.EncodeRaster(Read(bitmap), bitmap.Width, bitmap.Height, 128, 160);
    }

    internal static int[] Read(Bitmap bitmap)
    {
        int width = bitmap.Width, height = bitmap.Height;
        var tones = new int[width * height];
        if (width <= 0 || height <= 0)
            return tones;
        var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            int stride = data.Stride;
            var row = new byte[stride];
            for (int y = 0; y < height; y++)
            {
                // Each row is copied whole by stride, which can exceed width × 4 because of
                // padding.
                Marshal.Copy(IntPtr.Add(data.Scan0, y * stride), row, 0, stride);
                for (int x = 0; x < width; x++)
                {
                    int i = x * 4;
                    // Format32bppArgb stores each pixel in memory as blue, green, red, alpha, so
                    // indices 2, 1, 0 and 3 supply red, green, blue and alpha.
                    tones[y * width + x] = ObbeRo.Core.Printing.EscPos.Tone(row[i + 2], row[i + 1], row[i], row[i + 3]);
                }
            }
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
        return tones;
    }
}
