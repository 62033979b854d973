namespace ObbeRo.Core.Printing;

/// <summary>
/// The ESC/POS commands a receipt printer is sent, and the raster image encoding (GS v 0) that
/// every direct print uses: receipts are drawn, never sent as printer text.
/// </summary>
public static class EscPos
{
    /// <summary>ESC @: clears the printer's buffer and resets its modes.</summary>
    public static byte[] Initialize => [0x1B, 0x40];

    /// <summary>ESC p 0 25 250: a 50 ms pulse on drawer pin 2, then 500 ms off.</summary>
    public static byte[] OpenCashDrawer => [0x1B, 0x70, 0x00, 0x19, 0xFA];

    /// <summary>ESC d n feeds the last lines past the head, then GS V 66 0 feeds to the cutter and
    /// cuts, leaving a hinge.</summary>
    public static byte[] FeedAndCut(int lines) => [0x1B, 0x64, (byte)Math.Clamp(lines, 0, 255), 0x1D, 0x56, 0x42, 0x00];

    /// <summary>
    /// The tone of one pixel as it prints on white paper, 0 (black) to 255 (white): its luminance,
    /// faded towards white by its transparency.
    /// </summary>
    public static int Tone(byte red, byte green, byte blue, byte alpha)
    {
        var luminance = (299 * red + 587 * green + 114 * blue) / 1000;
        return 255 - alpha * (255 - luminance) / 255;
    }

    /// <summary>
    /// A picture of row-major tones as GS v 0 raster images. A tone below <paramref name="threshold"/>
    /// prints a dot. The picture goes in bands of at most <paramref name="bandRows"/> rows, each its
    /// own GS v 0 command, so no single image overruns a small printer's receive buffer.
    /// </summary>
    public static byte[] EncodeRaster(int[] tones, int width, int height, int threshold, int bandRows)
    {
        ArgumentNullException.ThrowIfNull(tones);
        if (width <= 0 || height <= 0) return [];
        if (tones.Length < width * height) throw new ArgumentException("There are fewer tones than pixels.", nameof(tones));
        bandRows = Math.Max(1, bandRows);
        var rowBytes = (width + 7) / 8;
        using var output = new MemoryStream();
        for (var top = 0; top < height; top += bandRows)
        {
            var rows = Math.Min(bandRows, height - top);
            output.Write([0x1D, 0x76, 0x30, 0x00, (byte)rowBytes, (byte)(rowBytes >> 8), (byte)rows, (byte)(rows >> 8)]);
            var band = new byte[rowBytes * rows];
            for (var y = 0; y < rows; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    // The leftmost pixel is the highest bit of its byte.
                    if (tones[(top + y) * width + x] < threshold) band[y * rowBytes + x / 8] |= (byte)(0x80 >> (x % 8));
                }
            }
            output.Write(band);
        }
        return output.ToArray();
    }
}
