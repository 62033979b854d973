namespace GARNOTIA.DocumentRendering;

/// <summary>
/// Page widths of the 80mm roll, in points.
/// </summary>
public static class ThermalPageWidths
{
    /// <summary>80mm document width.</summary>
    public const float RollPoints = 226.77f;

    /// <summary>Printable column of the roll.</summary>
    public const float PrintablePoints = 204f;
}
