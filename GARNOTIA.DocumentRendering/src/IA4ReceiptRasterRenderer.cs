using GARNOTIA.DocumentRendering.Contracts;

namespace GARNOTIA.DocumentRendering;

/// <summary>
/// Produces receipt page images directly from the A4 receipt source.
/// </summary>
public interface IA4ReceiptRasterRenderer
{
    /// <summary>
    /// Renders the document as one image per page.
    /// </summary>
    IReadOnlyList<ReceiptRasterPage> Render(ReceiptDocument document, int dpi = 203);
}
