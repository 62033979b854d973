using SkiaSharp;

namespace GARNOTIA.DocumentRendering;

/// <summary>
/// Geometry for printing the mark as ink rather than as its bounding box. One scale factor
/// serves the box and the raster: the mark's own blank margin is deducted so that its ink lands
/// in the box the text fills.
/// </summary>
internal static class ReceiptMarkInk
{
    /// <summary>
    /// How wide the mark's ink is at a given cap height: the box the text and the raster both
    /// fill. Zero when the mark holds no ink to size it by.
    /// </summary>
    public static float WidthFor(SKBitmap mark, float inkHeight)
    {
        // A null mark measures as zero width, the same as a mark without ink.
        if (mark is null)
        {
            return 0F;
        }

        var bounds = BoundsOf(mark);
        // Keeps the ink's aspect ratio: ink 40 wide by 20 high at a cap height of 10 is 20 wide.
        return bounds.Height > 0 ? inkHeight * bounds.Width / bounds.Height : 0F;
    }

    /// <summary>
    /// Where the mark's raster is drawn in the label's frame: scaled by one factor for the box
    /// the text fills, and so laid out that the ink's own box lands there.
    /// </summary>
    public static SKRect BoxFor(
        SKBitmap mark,
        float edge,
        float top,
        float inkHeight,
        bool rightAligned)
    {
        var bounds = BoundsOf(mark);
        // Returns an empty rectangle when there is no ink, so nothing is drawn and there is no
        // division by zero.
        if (bounds.Height == 0 || bounds.Width == 0)
        {
            return SKRect.Empty;
        }

        // The factor comes from the ink height, not the raster height, so blank margins do not
        // shrink the ink below the cap height.
        var scale = inkHeight / bounds.Height;
        var rasterWidth = mark.Width * scale;
        var rasterHeight = mark.Height * scale;

        // Shifts the raster by the scaled margin so the ink's right edge, or its left edge, sits
        // exactly on the given edge.
        var left = rightAligned ? edge - bounds.Right * scale : edge - bounds.Left * scale;
        var markTop = top - bounds.Top * scale;

        return new SKRect(left, markTop, left + rasterWidth, markTop + rasterHeight);
    }

    /// <summary>
    /// The rectangle the mark's ink occupies: the opaque pixels off pure white. The raster's
    /// own colours stay untouched. Empty when the bitmap holds no ink at all.
    /// </summary>
    public static SKRectI BoundsOf(SKBitmap mark)
    {
        // Pixels below half opacity are never ink, whatever their colour.
        const int halfOpacity = 128;
        const int nearWhite = 240;

        var pixels = mark.Pixels;
        var left = mark.Width;
        var right = -1;
        var top = mark.Height;
        var bottom = -1;

        for (var y = 0; y < mark.Height; y++)
        {
            var row = y * mark.Width;
            for (var x = 0; x < mark.Width; x++)
            {
                var pixel = pixels[row + x];
                if (pixel.Alpha < halfOpacity)
                {
                    continue;
                }

                // A pixel is ink when any channel is 240 or less; only pixels with all three
                // channels above 240 count as blank.
                if (pixel.Red <= nearWhite || pixel.Green <= nearWhite || pixel.Blue <= nearWhite)
                {
                    if (x < left) left = x;
                    if (x > right) right = x;
                    if (y < top) top = y;
                    if (y > bottom) bottom = y;
                }
            }
        }

        // Right and bottom are exclusive, hence the +1; a single ink pixel at (3,5) gives a box 1
        // wide and 1 high.
        return right >= left && bottom >= top
            ? new SKRectI(left, top, right + 1, bottom + 1)
            : SKRectI.Empty;
    }
}
