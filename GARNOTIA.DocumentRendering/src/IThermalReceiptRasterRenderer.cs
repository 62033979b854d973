using GARNOTIA.DocumentRendering.Contracts;

namespace GARNOTIA.DocumentRendering;

/// <summary>
/// Produces receipt images directly from the structured document; the requested template
/// is honoured as-is. The roll path passes <paramref name="pageWidthPoints"/> null and keeps
/// the default page width.
/// </summary>
public interface IThermalReceiptRasterRenderer
{
    /// <summary>
    /// Renders the document as one page image straight onto a bitmap. Optional
    /// <paramref name="pageWidthPoints"/> overrides the page width; the height follows
    /// the content.
    /// </summary>
    ReceiptRasterPage Render(
        ReceiptDocument document, int dpi = 203, bool monochrome = false, float? pageWidthPoints = null);
}
