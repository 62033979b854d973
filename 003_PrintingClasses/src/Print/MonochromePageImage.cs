using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using ObbeRo.Core.Printing;

namespace Printing.Classes.Print;

/// <summary>
/// Packs a black-and-white render into a 1-bpp bitmap, so <see cref="PrinterPageImage"/> hands the
/// driver exact dots instead of grey it would halftone.
/// </summary>
internal static class MonochromePageImage
{
    /// <summary>
    /// A pixel is black where its tone on white paper is below 128, the threshold the raster
    /// route uses; transparent is white.
    /// Palette index 0 is black and 1 white, as PrinterPageImage reads them.
    /// </summary>
    public static Bitmap FromBlackAndWhite(Bitmap source)
    {
        if (source == null) throw new ArgumentNullException(nameof(source));
        int width = source.Width, height = source.Height;
        var result = new Bitmap(width, height, PixelFormat.Format1bppIndexed);
        result.SetResolution(source.HorizontalResolution, source.VerticalResolution);
        BitmapData from = source.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        BitmapData to = result.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format1bppIndexed);
        try
        {
            var pixels = new byte[width * 4];
            var bits = new byte[to.Stride];
            for (int y = 0; y < height; y++)
            {
                Marshal.Copy(IntPtr.Add(from.Scan0, y * from.Stride), pixels, 0, pixels.Length);
                Array.Clear(bits);
                for (int x = 0; x < width; x++)
                {
                    int i = x * 4;
                    // B, G, R, A in memory; a set bit is palette index 1, white.
                    if (EscPos.Tone(pixels[i + 2], pixels[i + 1], pixels[i], pixels[i + 3]) >= 128)
                        bits[x >> 3] |= (byte)(0x80 >> (x & 7));
                }
                Marshal.Copy(bits, 0, IntPtr.Add(to.Scan0, y * to.Stride), bits.Length);
            }
        }
        finally
        {
            source.UnlockBits(from);
            result.UnlockBits(to);
        }
        return result;
    }
}
