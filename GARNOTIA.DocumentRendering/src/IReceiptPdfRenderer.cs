using GARNOTIA.DocumentRendering.Contracts;

namespace GARNOTIA.DocumentRendering;

/// <summary>Converts a canonical receipt document to PDF.</summary>
public interface IReceiptPdfRenderer
{
    /// <summary>Renders the document with optional layout settings.</summary>
    ReceiptPdf Render(ReceiptDocument document, ReceiptRenderOptions? options = null);
}
