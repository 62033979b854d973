using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Printing.Classes.Print.Network;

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
        int[] tones = BitmapTones.Read(source);
        var result = new Bitmap(width, height, PixelFormat.Format1bppIndexed);
        result.SetResolution(source.HorizontalResolution, source.VerticalResolution);
        BitmapData to = result.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format1bppIndexed);
        try
        {
            var bits = new byte[to.Stride];
            for (int y = 0; y < height; y++)
            {
                Array.Clear(bits);
                for (int x = 0; x < width; x++)
                {
                    // A set bit is palette index 1, white.
                    if (tones[y * width + x] >= 128)
                        bits[x >> 3] |= (byte)(0x80 >> (x & 7));
                }
                Marshal.Copy(bits, 0, IntPtr.Add(to.Scan0, y * to.Stride), bits.Length);
            }
        }
        finally
        {
            result.UnlockBits(to);
        }
        return result;
    }
}
