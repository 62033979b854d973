/*
 * Renders a receipt onto A4 pages through one page-surface abstraction, either as PNG images or
 * into a PDF the caller supplies. The raster renderer validates the document, resolves its
 * template, requires a full-page template, and then drives an A4ReceiptPage over a raster surface
 * that turns each finished page into PNG bytes. The two template classes write into the caller's
 * PDF instead, using the standard or the fiscal layout. A display helper turns the document into
 * header rows and discount and tax summary lines. A layout class holds the fixed column and money
 * settings for both variants.
 */
using SkiaSharp;
using GARNOTIA.DocumentRendering.Contracts;

namespace GARNOTIA.DocumentRendering;

/// <summary>
/// Keeps at most one open pixel surface and stores each finished page in call order.
/// </summary>
internal sealed class RasterA4ReceiptPageSurface : IA4ReceiptPageSurface
{
    /// <summary>
    /// _scale is pixels per point; the point sizes are kept so each stored page records its size in
    /// points rather than pixels.
    /// </summary>
    private readonly float _scale; private SKSurface? _surface; private float _widthPoints; private float _heightPoints;
    private readonly List<ReceiptRasterPage> _pages = [];
    public RasterA4ReceiptPageSurface(int dpi)
    {
        if (dpi is < 72 or > 600) throw new ArgumentOutOfRangeException(nameof(dpi));
        // At the default 203 dpi the scale is 203 / 72, about 2.8194.
        _scale = dpi / 72f;
    }
    public SKCanvas BeginPage(float widthPoints, float heightPoints)
    {
        // Any open page is closed first, so calling BeginPage twice in a row keeps the earlier
        // page.
        EndPage(); _widthPoints = widthPoints; _heightPoints = heightPoints;
        // A 595 x 842 point page at 203 dpi becomes 1678 x 2374 pixels after rounding up; Math.Max
        // keeps a zero or negative size at least one pixel wide.
        var width = Math.Max(1, (int)Math.Ceiling(widthPoints * _scale));
        var height = Math.Max(1, (int)Math.Ceiling(heightPoints * _scale));
        _surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul))
            ?? throw new ReceiptRenderingException("Could not allocate the A4 print page.");
        // The canvas is scaled so that drawing code can work in points.
        _surface.Canvas.Scale(_scale); return _surface.Canvas;
    }
    public void EndPage()
    {
        // With no open page this returns at once, so repeated EndPage, TakePages or Dispose calls
        // add no page.
        if (_surface == null) return;
        using var image = _surface.Snapshot(); using var png = image.Encode(SKEncodedImageFormat.Png, 100);
        _pages.Add(new ReceiptRasterPage { PngContent = png.ToArray(), WidthPoints = _widthPoints, HeightPoints = _heightPoints });
        // Clearing _surface closes the page, and the next EndPage call becomes a no-op.
        _surface.Dispose(); _surface = null;
    }
    /// <summary>
    /// Closes any open page and returns a copy; _pages is not cleared, so a second call returns the
    /// same pages again.
    /// </summary>
    public IReadOnlyList<ReceiptRasterPage> TakePages() { EndPage(); return _pages.ToArray(); }
    public void Dispose() => EndPage();
}

public sealed class A4ReceiptRasterRenderer : IA4ReceiptRasterRenderer
{
    private readonly ReceiptTemplateRegistry _templates;
    public A4ReceiptRasterRenderer(ReceiptTemplateRegistry? templates = null) => _templates = templates ?? new ReceiptTemplateRegistry(null);
    /// <summary>
    /// Checks run in order: the document, the template lookup, print compatibility, and then the
    /// full-page class.
    /// </summary>
    public IReadOnlyList<ReceiptRasterPage> Render(ReceiptDocument document, int dpi = 203)
    {
        ReceiptDocumentValidator.Validate(document);
        var template = _templates.Resolve(document.Template);
        ReceiptDocumentValidator.EnsureTemplateCanPrint(document, template);
        if (template.TemplateClass != ReceiptTemplateClass.FullPage) throw new ReceiptRenderingException($"Physical A4 rendering requires a full-page receipt template; '{template.Id}' is {template.TemplateClass}.");
        using var surface = new RasterA4ReceiptPageSurface(dpi);
        // Templates that do not implement IA4LayoutSource pass a null layout.
        using var page = new A4ReceiptPage(surface, (template as IA4LayoutSource)?.Layout);
        // Pages are taken before the using blocks end, so the surface's Dispose then finds no open
        // page.
        page.Render(document); return surface.TakePages();
    }
}

internal static class A4ReceiptV1Display
{
    /// <summary>
    /// The cashier and purchase code rows appear only when non-blank and are trimmed; both date
    /// rows always appear.
    /// </summary>
    internal static A4ReceiptV1Header Header(ReceiptDocument document)
    {
        var rows = new List<string>();
        if (!string.IsNullOrWhiteSpace(document.Presentation.CashierName)) rows.Add("Prepared By : " + document.Presentation.CashierName.Trim());
        rows.Add("Date : " + Date(document.Identity.OccurredAt));
        rows.Add("Print date : " + Date(document.Identity.RenderedAt));
        if (!string.IsNullOrWhiteSpace(document.Presentation.PurchaseCode)) rows.Add("Purchase code : " + document.Presentation.PurchaseCode.Trim());
        var version = GarnotiaPosVersion(document.Presentation.Footer); if (!string.IsNullOrWhiteSpace(version)) rows.Add("GARNOTIA POS version: " + version);
        return new A4ReceiptV1Header(ReceiptPresentationLabels.DocumentTitle(document), ReceiptPresentationLabels.RefundReference(document), rows);
    }
    internal static A4ReceiptV1Summary Summary(ReceiptDocument document, bool fiscal = false)
    {
        // A zero discount gives null; any other value is shown as negative, so 1500 and -1500 both
        // become -1500.
        decimal? discount = document.Totals.DiscountTotal == 0 ? null : -Math.Abs(document.Totals.DiscountTotal);
        // A rate of 12.5 gives "Discount (12.5%)"; a zero rate leaves just "Discount".
        var label = discount is null ? null : document.Totals.DiscountRate == 0 ? "Discount" : $"Discount ({Number(document.Totals.DiscountRate)}%)";
        var taxes = TaxBreakdown(document.Taxes, fiscal).ToList();
        if (fiscal)
        {
            // Only fiscal summaries get a tourism-tax line, and only when the presentation reports
            // an amount.
            var tourism = FiscalReceiptPresentation.From(document).TourismTaxTotal;
            if (tourism is { } amount) taxes.Add(new A4ReceiptV1TaxLine("Total TT", amount));
        }
        // The tax-exclusive row shows when any tax line exists or when the subtotal equals the
        // grand total.
        return new A4ReceiptV1Summary(document.Taxes.Count > 0 || document.Totals.SubTotal == document.Totals.GrandTotal, document.Totals.SubTotal, label, discount, taxes);
    }
    internal static IReadOnlyList<A4ReceiptV1TaxLine> TaxBreakdown(IEnumerable<ReceiptTaxLine> taxes, bool fiscal = false)
    {
        var source = taxes.ToList();
        if (!fiscal) return StandardTaxBreakdown(source);
        var lines = new List<A4ReceiptV1TaxLine>();
        foreach (var tax in source)
        {
            var code = Code(tax);
            // Code "b" at rate 18 gives "Total B-18.00%"; zero-rate code A gives "Total A-EX", and
            // other zero-rate codes give "Total " plus the code.
            var label = tax.Rate > 0 ? $"Total {code}-{Rate(tax.Rate)}%" : code == "A" ? "Total A-EX" : "Total " + code;
            lines.Add(new A4ReceiptV1TaxLine(label, tax.TaxableAmount));
        }
        // This second pass adds tax-amount lines for positive rates only, after every taxable
        // line, so the two groups stay separate.
        foreach (var tax in source.Where(tax => tax.Rate > 0)) lines.Add(new A4ReceiptV1TaxLine("Total Tax " + Code(tax), tax.TaxAmount));
        return lines;
    }
    private static IReadOnlyList<A4ReceiptV1TaxLine> StandardTaxBreakdown(IEnumerable<ReceiptTaxLine> taxes) => taxes.Select(tax =>
    {
        var code = Code(tax); var positiveRate = tax.Rate > 0;
        // Codes A to D get fixed labels whatever their rate; any other code is labelled by its
        // rate when that rate is positive.
        var label = code switch { "A" => "Total A-EX", "B" => "Tax B-18%", "C" => "Total C", "D" => "Total D", _ when positiveRate => $"Tax {code}-{Number(tax.Rate)}%", _ => "Total " + code };
        // A positive rate shows the tax amount; otherwise the taxable amount is shown.
        return new A4ReceiptV1TaxLine(label, positiveRate ? tax.TaxAmount : tax.TaxableAmount);
    }).ToList();
    /// <summary>
    /// A null code becomes an empty string, so it matches no fixed label.
    /// </summary>
    private static string Code(ReceiptTaxLine tax) => (tax.Code ?? string.Empty).Trim().ToUpperInvariant();
    private static string Rate(decimal value) => value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
    internal static string? CisVersion(string? footer) => GarnotiaPosVersion(footer);
    private static string? GarnotiaPosVersion(string? footer)
    {
        // Returns null unless the trimmed footer begins with the powered-by prefix, ignoring case.
        if (string.IsNullOrWhiteSpace(footer) || !footer.Trim().StartsWith("POWERED BY GARNOTIA POS ", StringComparison.OrdinalIgnoreCase)) return null;
        // The text after the prefix is cut at the website marker when that marker appears.
        var value = footer.Trim()["POWERED BY GARNOTIA POS ".Length..]; var website = value.IndexOf(" WWW.GARNOTIA.EXAMPLE", StringComparison.OrdinalIgnoreCase);
        return (website >= 0 ? value[..website] : value).Trim();
    }
    private static string Date(DateTimeOffset value) => value.ToString("dd/MM/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Up to two decimals with thousands separators, for example 1234.5 gives "1,234.5".
    /// </summary>
    private static string Number(decimal value) => value.ToString("#,##0.##", System.Globalization.CultureInfo.InvariantCulture);
}

internal sealed record A4ReceiptV1Header(string DocumentTitle, string RefundReference, IReadOnlyList<string> MetadataLines);
internal sealed record A4ReceiptV1Summary(bool ShowTaxExclusive, decimal TaxExclusiveAmount, string? DiscountLabel, decimal? DiscountAmount, IReadOnlyList<A4ReceiptV1TaxLine> Taxes);
internal sealed record A4ReceiptV1TaxLine(string Label, decimal Amount);
/// <summary>
/// The items start below the customer block and at least 7 points below the header: customer 180
/// and header 176 give max(180, 183) = 183.
/// </summary>
internal static class A4ReceiptV1Layout { internal const float HeaderToItemsSafetyGap = 7; internal static float ResolveFirstPageItemsTop(float customerBottom, float headerBottom) => Math.Max(customerBottom, headerBottom + HeaderToItemsSafetyGap); }

public sealed class A4ReceiptV1Template : IReceiptTemplate, IA4LayoutSource
{
    A4Layout IA4LayoutSource.Layout => A4Layout.Standard;
    public string Id => "a4-v1"; public int Version => 1; public ReceiptTemplateClass TemplateClass => ReceiptTemplateClass.FullPage;
    /// <summary>
    /// PdfA4ReceiptPageSurface's Dispose does nothing, so the caller's PDF stays open after
    /// rendering.
    /// </summary>
    public void Render(ReceiptDocument document, SKDocument pdf, ReceiptRenderOptions options) { using var surface = new PdfA4ReceiptPageSurface(pdf); using var page = new A4ReceiptPage(surface, null); page.Render(document); }
}

public sealed class A4FiscalReceiptV1Template : IReceiptTemplate, IA4LayoutSource, IRendersTourismTax
{
    A4Layout IA4LayoutSource.Layout => A4Layout.Fiscal;
    public string Id => "a4-fiscal-v1"; public int Version => 1; public ReceiptTemplateClass TemplateClass => ReceiptTemplateClass.FullPage;
    public void Render(ReceiptDocument document, SKDocument pdf, ReceiptRenderOptions options) { using var surface = new PdfA4ReceiptPageSurface(pdf); using var page = new A4ReceiptPage(surface, A4Layout.Fiscal); page.Render(document); }
}

/// <summary>
/// The private constructor means Standard and Fiscal are the only instances; each ColumnWeights
/// array sums to 1.0 across its five or seven columns.
/// </summary>
internal sealed class A4Layout
{
    public static readonly A4Layout Standard = new()
    {
        MoneyDecimals = 0,
        MinimumTableRows = 8,
        ColumnWeights = new[] { .145f, .455f, .087f, .194f, .119f },
        ShowsItemCounter = false,
        ShowsItemTaxColumn = false,
        UsesFiscalChrome = false
    };
    public static readonly A4Layout Fiscal = new()
    {
        MoneyDecimals = 2,
        MinimumTableRows = 20,
        ColumnWeights = [.040f, .145f, .330f, .085f, .087f, .147f, .166f],
        ShowsItemCounter = true,
        ShowsItemTaxColumn = true,
        UsesFiscalChrome = true
    };
    public int MoneyDecimals { get; private init; }
    public int MinimumTableRows { get; private init; }
    public float[] ColumnWeights { get; private init; } = [];
    public bool ShowsItemCounter { get; private init; }
    public bool ShowsItemTaxColumn { get; private init; }
    public bool UsesFiscalChrome { get; private init; }
    private A4Layout() { }
}
