using GARNOTIA.DocumentRendering.Contracts;
using SkiaSharp;

namespace GARNOTIA.DocumentRendering;

/// <summary>
/// Paints the structured thermal receipt straight onto a bitmap that is as wide as the
/// page width and exactly as tall as the content.
/// </summary>
public sealed class ThermalReceiptRasterRenderer(ReceiptTemplateRegistry? templates = null)
    : IThermalReceiptRasterRenderer
{
    private readonly ReceiptTemplateRegistry _templates = templates ?? new();

    /// <summary>
    /// Only the three 80mm layouts can be rasterized; any other template is rejected before any
    /// bitmap is allocated.
    /// </summary>
    public ReceiptRasterPage Render(
        ReceiptDocument document, int dpi = 203, bool monochrome = false, float? pageWidthPoints = null)
    {
        ReceiptDocumentValidator.Validate(document);
        // dpi must lie in 72 to 600 inclusive; anything else throws before layout begins.
        if (dpi is < 72 or > 600)
        {
            throw new ArgumentOutOfRangeException(nameof(dpi));
        }

        var template = _templates.Resolve(document.Template);
        // The document must be printable with the resolved template before a layout is chosen.
        ReceiptDocumentValidator.EnsureTemplateCanPrint(document, template);
        Func<ReceiptDocument, ReceiptCanvas, bool, float> draw = template switch
        {
            ThermalFiscalReceiptV1Template => ThermalFiscalReceiptV1Template.Draw,
            ThermalReceiptV1Template => ThermalReceiptV1Template.Draw,
            KitchenOrderTicketV1Template => KitchenOrderTicketV1Template.Draw,
            _ => throw new ReceiptRenderingException(
                $"'{template.Id}' is not an 80mm layout, so it cannot be printed on a roll.")
        };

        var options = new ReceiptRenderOptions();
        // A supplied page width wider than 72 points replaces the default; the roll path
        // passes null and keeps the default width. Height always follows the content.
        if (pageWidthPoints is { } widthPoints && widthPoints > 72)
        {
            options.PageWidth = widthPoints;
        }

        // Points are 1/72 inch, so at the default 203 dpi one point is about 2.82 pixels.
        var scale = dpi / 72f;

        // One uniform scale maps PDF points onto device pixels, so the bitmap renders the
        // exact rules of the PDF at the printer's DPI.
        using var measure = new ReceiptCanvas(canvas: null, options, monochrome, pixelWidths: true, scale);
        var height = Math.Max(draw(document, measure, false), 72);
        // Sizes round up so the last partial pixel row is kept; the 204-point printable width at
        // 203 dpi gives 576 pixels.
        var pixelWidth = Math.Max(1, (int)Math.Ceiling(options.PageWidth * scale));
        var pixelHeight = Math.Max(1, (int)Math.Ceiling(height * scale));

        using var surface = SKSurface.Create(new SKImageInfo(pixelWidth, pixelHeight, SKColorType.Bgra8888, SKAlphaType.Premul))
            ?? throw new ReceiptRenderingException("Could not allocate the 80mm print page.");
        surface.Canvas.Clear(SKColors.White);
        // The canvas is scaled once here, so the template keeps drawing in points; the
        // ReceiptCanvas receives the scale for its pixel-width handling.
        surface.Canvas.Scale(scale);
        using (var page = new ReceiptCanvas(surface.Canvas, options, monochrome, pixelWidths: true, scale))
        {
            draw(document, page, true);
        }

        surface.Canvas.Flush();
        using var image = surface.Snapshot();
        using var bitmap = SKBitmap.FromImage(image);
        // Reduction runs on the finished bitmap, after all drawing, so anti-aliased edges are
        // thresholded together.
        if (monochrome)
        {
            // The device contract is a 1-bit page.
            ReceiptInk.Reduce(bitmap);
        }

        using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        // The returned size is in points, not pixels; the measured height is the one given back.
        return new ReceiptRasterPage { PngContent = png.ToArray(), WidthPoints = options.PageWidth, HeightPoints = height };
    }
}
