using System.Reflection;
using SkiaSharp;

namespace GARNOTIA.DocumentRendering;

/// <summary>
/// The roles the receipt renderer lets a face play. A template picks a role, never a face, so the
/// face can change without any caller's code changing.
/// </summary>
internal static class ReceiptTypefaces
{
    // The embedded faces keep the glyph painting independent of the machine the printout lands on.
    private const string RegularResource = "GARNOTIA.DocumentRendering.Resources.GARNOTIAReceiptSans-Regular.ttf";
    private const string BoldResource = "GARNOTIA.DocumentRendering.Resources.GARNOTIAReceiptSans-Bold.ttf";

    private static readonly Lazy<SKTypeface> Regular =
        new(() => Load(RegularResource, SKFontStyleWeight.Normal));

    private static readonly Lazy<SKTypeface> Bold =
        new(() => Load(BoldResource, SKFontStyleWeight.Bold));

    private static readonly Lazy<SKTypeface?> VerdanaRegular =
        new(() => Installed("Verdana", SKFontStyleWeight.Normal));

    private static readonly Lazy<SKTypeface?> ArialBold =
        new(() => Installed("Arial", SKFontStyleWeight.Bold));

    /// <summary>
    /// The receipt printouts set their own type, so a receipt does not depend on the host's
    /// installed fonts. A weight of 600 and above is bold; everything lighter is regular.
    /// </summary>
    public static SKTypeface Sans(SKFontStyleWeight weight)
        => weight >= SKFontStyleWeight.SemiBold ? Bold.Value : Regular.Value;

    /// <summary>
    /// The installed sans family: ordinary text in Verdana, its emphasis in Arial Bold. A host
    /// without the family falls back to the embedded face of the same weight.
    /// </summary>
    public static SKTypeface LegacyThermal(SKFontStyleWeight weight)
        => weight >= SKFontStyleWeight.SemiBold
            ? ArialBold.Value ?? Bold.Value
            : VerdanaRegular.Value ?? Regular.Value;

    /// <summary>
    /// Returns null when the family is missing or the lookup throws, so each caller chooses its own
    /// fallback.
    /// </summary>
    private static SKTypeface? Installed(string family, SKFontStyleWeight weight)
    {
        try
        {
            var typeface = SKTypeface.FromFamilyName(family, weight, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright);
            // Skia substitutes a fallback face for an unknown family rather than returning null,
            // so a typeface answering to another name means the family is not installed.
            return typeface is not null
                && string.Equals(typeface.FamilyName, family, StringComparison.OrdinalIgnoreCase)
                ? typeface
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A missing resource, unreadable font data or an exception all fall back to a system face, so
    /// a typeface is still returned.
    /// </summary>
    private static SKTypeface Load(string resource, SKFontStyleWeight weight)
    {
        try
        {
            // The stream is disposed after FromStream returns; the typeface has to be read from it
            // before that.
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
            if (stream is null)
            {
                return SystemFallback(weight);
            }

            return SKTypeface.FromStream(stream) ?? SystemFallback(weight);
        }
        catch
        {
            return SystemFallback(weight);
        }
    }

    /// <summary>
    /// The system face is whatever Skia finds for Arial at this weight, so its look depends on the
    /// host.
    /// </summary>
    private static SKTypeface SystemFallback(SKFontStyleWeight weight)
        => SKTypeface.FromFamilyName("Arial", weight, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright);
}
