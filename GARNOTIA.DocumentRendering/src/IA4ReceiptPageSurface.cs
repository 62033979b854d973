using SkiaSharp;

namespace GARNOTIA.DocumentRendering;

/// <summary>Seam over the canvas of one A4 receipt page.</summary>
internal interface IA4ReceiptPageSurface : IDisposable
{
    /// <summary>Begins a page and returns its canvas.</summary>
    SKCanvas BeginPage(float widthPoints, float heightPoints);

    /// <summary>Ends the page.</summary>
    void EndPage();
}
