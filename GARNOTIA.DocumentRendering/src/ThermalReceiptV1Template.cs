/*
 * Draws the legacy 80mm receipt layout with the same two-pass scheme: Render measures with paint
 * false, opens a PDF page of at least 72 points, then paints with paint true. Draw prints the
 * issuer and a rule, any heading and subheading, the header metadata, the table header and one row
 * per line, and then the summary. After that comes either the fiscal block or a PDF417 code,
 * followed by an optional note and footer. It returns the canvas bottom as the content height.
 */
using GARNOTIA.DocumentRendering.Contracts;
using SkiaSharp;

namespace GARNOTIA.DocumentRendering;

/// <summary>
/// The 80mm companion for the same structured receipt, drawn in the legacy layout.
/// </summary>
public sealed class ThermalReceiptV1Template : IReceiptTemplate
{
    public string Id => "thermal-v1";
    public int Version => 1;
    public ReceiptTemplateClass TemplateClass => ReceiptTemplateClass.Thermal;

    public void Render(ReceiptDocument document, SKDocument pdf, ReceiptRenderOptions options)
    {
        using (var measure = new ReceiptCanvas(canvas: null, options: options, monochrome: false))
        {
            // The measured bottom becomes the page height and is clamped to at least 72 points.
            var pageHeight = Math.Max(Draw(document, measure, paint: false), 72);
            var page = pdf.BeginPage(options.PageWidth, pageHeight);
            page.Clear(SKColors.White);
            using var receiptCanvas = new ReceiptCanvas(page, options, monochrome: false);
            Draw(document, receiptCanvas, paint: true);
            pdf.EndPage();
        }
    }

    /// <summary>
    /// Every branch depends only on the document, so the measuring and painting passes follow the
    /// same path and reach the same bottom.
    /// </summary>
    internal static float Draw(ReceiptDocument receipt, ReceiptCanvas page, bool paint)
    {
        page.DrawLegacyIssuer(receipt.Issuer, paint);
        page.Rule(paint);
        if (!string.IsNullOrWhiteSpace(receipt.Presentation.Heading))
        {
            page.Space(7);
            page.LegacyHeading(receipt.Presentation.Heading, paint);
        }

        if (!string.IsNullOrWhiteSpace(receipt.Presentation.SubHeading))
        {
            page.Space(7);
            page.LegacySubHeading(receipt.Presentation.SubHeading, paint);
        }

        page.Space(7);
        page.LegacyHeaderMeta(receipt, paint);
        page.LegacyTableHeader(paint);
        foreach (var line in receipt.Lines)
        {
            page.LegacyItem(line, paint);
        }

        page.LegacySummary(receipt, paint);
        // A receipt gets either the fiscal block or the PDF417 code, never both.
        if (receipt.Fiscal is not null)
        {
            page.LegacyFiscal(receipt, paint);
        }
        else
        {
            page.Space(8);
            page.DrawLegacyPdf417(receipt, paint);
        }

        if (!string.IsNullOrWhiteSpace(receipt.Presentation.Note))
        {
            page.Space(10);
            page.LegacyFooterText(receipt.Presentation.Note, paint);
        }

        if (!string.IsNullOrWhiteSpace(receipt.Presentation.Footer))
        {
            page.Space(6);
            // The footer text is framed by a rule above it and another rule below it.
            page.Rule(paint, false, true);
            page.Space(2);
            page.LegacyFooterText(receipt.Presentation.Footer, paint);
            page.Space(4);
            page.Rule(paint, false, true);
        }

        // Render and the raster renderer use this bottom as the page height.
        return page.Bottom;
    }
}
