using SkiaSharp;

namespace GARNOTIA.DocumentRendering;

/// <summary>
/// Decodes raster data carried by a receipt. Data its codecs cannot read must never bring
/// rendering down: an unreadable image simply renders without that field.
/// </summary>
internal static class ReceiptImageDecoder
{
    /// <summary>
    /// Null and empty input return null without calling the codec; a codec that throws or returns
    /// null also yields null, so callers handle one absent case.
    /// </summary>
    public static SKBitmap? TryDecode(byte[]? data)
    {
        if (data is null || data.Length == 0)
        {
            return null;
        }

        try
        {
            return SKBitmap.Decode(data);
        }
        catch
        {
            return null;
        }
    }
}
