/*
 * Prints a bill's A4 receipt directly to a Windows printer. The receipt is read from the bill,
 * rendered into PNG pages at 300 DPI, and each page is drawn by the PrintPage handler. One A4
 * paper form is chosen once, then applied with zero margins and portrait orientation to the
 * default settings and again to each page's settings. On the first page only, the device geometry
 * is logged and the drawable surface is checked against A4. Each page image is scaled uniformly to
 * fit the margin bounds and then centered.
 */
using System.Drawing;
using System.Drawing.Printing;
using GARNOTIA.DocumentRendering;

namespace Printing.Classes.Print;

internal static class A4ReceiptDirectPrinter
{
    /// <summary>
    /// The rendering resolution only sets the image's pixel count, because each page is rescaled to
    /// the device surface when it is drawn.
    /// </summary>
    private const int DirectPrintDpi = 300;
    /// <summary>
    /// A4 in hundredths of an inch, the unit PaperSize uses: 210 x 297 mm is about 8.27 x 11.69 in.
    /// </summary>
    private const int A4WidthHundredthsOfAnInch = 827;
    private const int A4HeightHundredthsOfAnInch = 1169;
    /// <summary>
    /// Allowed difference, in hundredths of an inch, between a driver's listed form and nominal A4,
    /// so a form reporting 826 x 1170 still matches.
    /// </summary>
    private const int PaperSizeTolerance = 4;
    private const int DmPaperUser = 256;
    /// <summary>
    /// Fraction of the A4 width or height the surface may differ by; 0.1 accepts widths from about
    /// 7.44 to 9.10 in.
    /// </summary>
    private const double PageSizeDriftTolerance = 0.1;

    public static void Print(ObbeRo.Core.Models.BillPrint bill)
    {
        var receipt = A4ReceiptDocumentSource.Read(bill);
        var pages = new A4ReceiptRasterRenderer().Render(receipt, DirectPrintDpi).ToList();
        // Rejecting an empty list here matters because the PrintPage handler reads pages[0]
        // without checking.
        if (pages.Count == 0) throw new InvalidOperationException("The A4 receipt has no printable pages.");

        using var document = new PrintDocument();
        document.DocumentName = $"GARNOTIA Invoice {receipt.Identity.DocumentNumber}";
        if (!string.IsNullOrWhiteSpace(bill.PrinterName)) document.PrinterSettings.PrinterName = bill.PrinterName;
        var a4Paper = SelectA4Paper(document);
        var pageMargins = new Margins(0, 0, 0, 0);
        ApplyA4PageSettings(document.DefaultPageSettings, a4Paper, pageMargins);
        // Every page gets the same PaperSize and Margins instances as the default settings, so
        // each page requests the same A4 form.
        document.QueryPageSettings += (_, args) => ApplyA4PageSettings(args.PageSettings, a4Paper, pageMargins);

        // Captured by the PrintPage closure, this counter advances once per printed page and picks
        // which rendered PNG to draw.
        int pageIndex = 0;
        document.PrintPage += (_, args) =>
        {
            var graphics = args.Graphics ?? throw new InvalidOperationException("Windows did not provide a graphics surface for the A4 receipt.");
            using var pageStream = new MemoryStream(pages[pageIndex].PngContent, false);
            using var image = (Bitmap)Image.FromStream(pageStream);
            // With pixel units and scale 1, drawing coordinates are device pixels, which is why
            // the margin bounds below are converted using the graphics DPI.
            graphics.PageUnit = GraphicsUnit.Pixel;
            graphics.PageScale = 1f;
            if (pageIndex == 0)
            {
                // Because this runs on the first page, a wrong surface aborts the job before any
                // page is drawn.
                LogDeviceGeometry(document, args, graphics, image);
                EnsurePageIsA4(graphics, document.PrinterSettings.PrinterName);
            }

            // MarginBounds is the printable area inside the selected physical paper, not a
            // separate drawing convention.
            var marginBounds = args.MarginBounds;
            // Converts MarginBounds from hundredths of an inch to device pixels; at 600 DPI a
            // zero-margin width of 827 becomes 4962 px.
            var printable = new RectangleF(
                marginBounds.X * graphics.DpiX / 100f,
                marginBounds.Y * graphics.DpiY / 100f,
                marginBounds.Width * graphics.DpiX / 100f,
                marginBounds.Height * graphics.DpiY / 100f);
            // The smaller ratio fits the whole image without distortion; for example, a 2481 x
            // 3508 px image in a 4962 x 7014 px area gives min(2.0, 1.9994) = 1.9994.
            var scale = Math.Min(printable.Width / image.Width, printable.Height / image.Height);
            var drawWidth = (int)Math.Round(image.Width * scale);
            var drawHeight = (int)Math.Round(image.Height * scale);
            // Centering splits any leftover space evenly on both sides.
            var drawX = (int)Math.Round(printable.X + (printable.Width - drawWidth) / 2f);
            var drawY = (int)Math.Round(printable.Y + (printable.Height - drawHeight) / 2f);

            PrinterPageImage.Draw(graphics, image, new Rectangle(drawX, drawY, drawWidth, drawHeight));
            // Advances to the next image and asks for another PrintPage call while rendered pages
            // remain.
            args.HasMorePages = ++pageIndex < pages.Count;
        };
        document.Print();
    }

    /// <summary>
    /// Prefers a driver-listed form that is A4 both by kind and by size; otherwise it builds a
    /// custom 827 x 1169 paper size.
    /// </summary>
    private static PaperSize SelectA4Paper(PrintDocument document) =>
        document.PrinterSettings.PaperSizes.Cast<PaperSize>().FirstOrDefault(IsPhysicalA4)
        ?? new PaperSize("A4", A4WidthHundredthsOfAnInch, A4HeightHundredthsOfAnInch) { RawKind = DmPaperUser };

    /// <summary>
    /// Appends one pipe-separated line about the printer, paper, resolutions, surface and image to
    /// a log under the user's application data folder. Every failure is swallowed, so logging never
    /// stops the print.
    /// </summary>
    private static void LogDeviceGeometry(PrintDocument document, PrintPageEventArgs args, Graphics graphics, Image image)
    {
        try
        {
            var settings = args.PageSettings;
            var paper = settings.PaperSize;
            var resolution = settings.PrinterResolution;
            // PageUnit is pixels and PageScale is 1, so this is the physical drawable surface in
            // device pixels independent of any renderer DPI.
            var visibleClip = graphics.VisibleClipBounds;
            var line = string.Join(" | ",
                DateTime.Now.ToString("s"),
                $"printer={document.PrinterSettings.PrinterName}",
                $"valid={document.PrinterSettings.IsValid}",
                $"paper={paper.PaperName}/{paper.Kind}/raw={paper.RawKind}/{paper.Width}x{paper.Height}(1/100in)",
                $"resolution={resolution.Kind}/{resolution.X}x{resolution.Y}dpi",
                $"graphicsDpi={graphics.DpiX:0}x{graphics.DpiY:0}",
                $"pageBounds={args.PageBounds.Width}x{args.PageBounds.Height}(1/100in)",
                $"visibleClip={visibleClip.Width:0}x{visibleClip.Height:0}(pageUnit={graphics.PageUnit})",
                $"surfaceInches={visibleClip.Width / graphics.DpiX:0.00}x{visibleClip.Height / graphics.DpiY:0.00}",
                $"image={image.Width}x{image.Height}px@{image.HorizontalResolution:0}x{image.VerticalResolution:0}dpi",
                $"renderDpi={DirectPrintDpi}");
            var diagnosticsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObbeRo");
            Directory.CreateDirectory(diagnosticsDir);
            File.AppendAllText(Path.Combine(diagnosticsDir, "a4-print-diagnostics.log"), line + Environment.NewLine);
        }
        catch { }
    }

    /// <summary>
    /// Both the kind and the measured size must match, so a form labeled A4 with other dimensions
    /// is not chosen.
    /// </summary>
    private static bool IsPhysicalA4(PaperSize size) =>
        size.Kind == PaperKind.A4 &&
        Math.Abs(size.Width - A4WidthHundredthsOfAnInch) <= PaperSizeTolerance &&
        Math.Abs(size.Height - A4HeightHundredthsOfAnInch) <= PaperSizeTolerance;

    // Some driver stacks (notably Microsoft Print to PDF) silently ignore a custom
    // PaperSize and keep their own default form, so a by-spec A4 print comes out
    // letter width. Treat any printable surface that drifts more than 10% from
    // A4 as that failure instead of silently cutting the receipt's right edge.
    //
    // A full 210 x 297 mm physical surface is necessary but not sufficient: Microsoft
    // Print to PDF reports a full-bleed paper surface, while laser drivers like XP-80ii
    // expose their physically supported hardware clip. A document that cannot fit
    // inside that device-reported surface must fail before the job reaches the spooler.
    private static void EnsurePageIsA4(Graphics graphics, string printerName)
    {
        // Measured in device pixels, since PageUnit is already pixels, then divided by DPI to get
        // inches. For example, 2400 px at 600 DPI is 4.00 in, a width drift of about 0.52, which
        // throws.
        var surface = graphics.VisibleClipBounds;
        var widthInches = surface.Width / graphics.DpiX;
        var heightInches = surface.Height / graphics.DpiY;
        const float a4WidthInches = 8.27f;
        const float a4HeightInches = 11.69f;
        var widthDrift = Math.Abs(widthInches - a4WidthInches) / a4WidthInches;
        var heightDrift = Math.Abs(heightInches - a4HeightInches) / a4HeightInches;
        if (widthDrift <= PageSizeDriftTolerance && heightDrift <= PageSizeDriftTolerance) return;
        throw new InvalidOperationException(
            $"'{printerName}' gave a {widthInches:0.00} x {heightInches:0.00} in printable surface at {graphics.DpiX:0}x{graphics.DpiY:0} DPI for an A4 fiscal receipt " +
            $"({a4WidthInches:0.00} x {a4HeightInches:0.00} in). The printer's own default paper form " +
            "overrode the requested one. Open its printing preferences and set the default paper to A4 " +
            "(Microsoft Print to PDF ignores custom page sizes, so only a built-in form takes effect).");
    }

    /// <summary>
    /// These settings shape MarginBounds in the PrintPage handler, so zero margins make the
    /// printable area the whole selected paper.
    /// </summary>
    private static void ApplyA4PageSettings(PageSettings settings, PaperSize paper, Margins margins)
    {
        settings.PaperSize = paper;
        settings.Margins = margins;
        settings.Landscape = false;
    }
}
