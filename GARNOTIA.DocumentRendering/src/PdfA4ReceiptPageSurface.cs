/*
 * Wraps an open SkiaSharp PDF document so that each BeginPage and EndPage pair on the page surface
 * writes one PDF page.
 */
using SkiaSharp;

namespace GARNOTIA.DocumentRendering;

internal sealed class PdfA4ReceiptPageSurface : IA4ReceiptPageSurface
{
    private readonly SKDocument _pdf;
    public PdfA4ReceiptPageSurface(SKDocument pdf) => _pdf = pdf;
    public SKCanvas BeginPage(float widthPoints, float heightPoints) => _pdf.BeginPage(widthPoints, heightPoints);
    public void EndPage() => _pdf.EndPage();
    public void Dispose() {}
}
