namespace GARNOTIA.DocumentRendering;

/// <summary>
/// Geometry of an output, in PDF points (1/72 inch). The values are millimetres converted
/// exactly: a 72mm thermal roll is 204.09pt and a 58mm one 164.41pt.
/// </summary>
public sealed class ReceiptRenderOptions
{
    /// <summary>
    /// The default of 226.77pt is 80mm: 80 / 25.4 * 72.
    /// </summary>
    public float PageWidth { get; set; } = ThermalPageWidths.RollPoints;
    public float HorizontalPadding { get; set; } = 9f;
    public float VerticalPadding { get; set; } = 9f;
}
