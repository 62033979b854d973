namespace GARNOTIA.DocumentRendering;

/// <summary>Seam that supplies the A4 page layout.</summary>
internal interface IA4LayoutSource
{
    /// <summary>
    /// Supplies the layout used for the A4 page.
    /// </summary>
    A4Layout Layout { get; }
}
