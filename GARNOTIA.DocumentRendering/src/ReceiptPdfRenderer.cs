/*
 * Turns a receipt document into PDF bytes. The document is validated first, then its template is
 * resolved and checked for compatibility. The template draws into a Skia PDF document backed by a
 * memory stream. The bytes are returned together with the template id and version that produced
 * them.
 */
using SkiaSharp;
using GARNOTIA.DocumentRendering.Contracts;

namespace GARNOTIA.DocumentRendering;

public sealed class ReceiptPdfRenderer : IReceiptPdfRenderer
{
    private readonly ReceiptTemplateRegistry _templates;

    public ReceiptPdfRenderer(ReceiptTemplateRegistry? templates = null)
    {
        // Without a registry, only the built-in templates are available.
        _templates = templates ?? new ReceiptTemplateRegistry();
    }

    public ReceiptPdf Render(ReceiptDocument document, ReceiptRenderOptions? options = null)
    {
        ReceiptDocumentValidator.Validate(document);

        // A null reference falls back to ThermalV1, and an unregistered id or version throws.
        var template = _templates.Resolve(document.Template);
        ReceiptDocumentValidator.EnsureTemplateCanPrint(document, template);

        // The page width follows the template's preference; explicit caller options still win.
        options ??= new ReceiptRenderOptions
        {
            PageWidth = template.PreferredPageWidthPoints ?? new ReceiptRenderOptions().PageWidth,
        };
        using var output = new MemoryStream();
        // The PDF document is closed and disposed before ToArray, so the stream holds the finished
        // file when it is copied.
        using (var pdf = SKDocument.CreatePdf(output))
        {
            template.Render(document, pdf, options);
            pdf.Close();
        }

        return new ReceiptPdf
        {
            Content = output.ToArray(),
            TemplateId = template.Id,
            TemplateVersion = template.Version,
        };
    }

}

public sealed class ReceiptPdf
{
    /// <summary>
    /// The content type is fixed, because Render only produces PDF.
    /// </summary>
    public string ContentType => "application/pdf";
    public int TemplateVersion { get; init; }
    public byte[] Content { get; init; } = Array.Empty<byte>();
    public string TemplateId { get; init; } = string.Empty;
}

public sealed class ReceiptRasterPage
{
    public float WidthPoints { get; init; }
    public float HeightPoints { get; init; }
    public byte[] PngContent { get; init; } = Array.Empty<byte>();
}
