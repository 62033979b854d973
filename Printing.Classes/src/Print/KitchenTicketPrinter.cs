/*
 * Prints an order's kitchen ticket as a monochrome raster image. The rendered document is first
 * offered to PrintDispatcher.TryPrintRenderedDirect through a callback that renders at a requested
 * dot width. Only if that returns false does the spooler path run: it renders at 203 dpi to size
 * custom paper exactly, then re-renders at the device resolution when the page is drawn.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using GARNOTIA.DocumentRendering;
using ObbeRo.Core.Models;
using ObbeRo.Core.Printing;

namespace Printing.Classes.Print;

/// <summary>The appliance's native kitchen ticket, rendered from the resident process. Heights are
/// measured and raw-fed so a kitchen ticket never carries WinForms-inherited blank paper.</summary>
internal static class KitchenTicketPrinter
{
    private const int MeasureDpi = 203;
    /// <summary>
    /// Passed as RawKind so the driver treats the page as a user-defined size rather than a
    /// predefined paper.
    /// </summary>
    private const int DmPaperUser = 256;

    public static void Print(OrderPrint order)
    {
        var document = PrintJobDocuments.ForOrder(order, LogoPng());
        var renderer = new ThermalReceiptRasterRenderer(PrintJobDocuments.Registry());
        var documentName = "GARNOTIA Kitchen Ticket " + document.Identity.DocumentNumber;
        // The callback converts dots to points at 203 dpi, so 576 dots give 576 / 203 × 72 ≈ 204.3
        // points; a true result means the ticket was handled and the spooler path is skipped.
        if (PrintDispatcher.TryPrintRenderedDirect(
                order.PrinterName,
                widthDots => Decode(renderer.Render(document, MeasureDpi, monochrome: true, pageWidthPoints: widthDots / 203f * 72f)),
                documentName))
            return;

        var measured = renderer.Render(document, MeasureDpi, monochrome: true);
        using var printDocument = new PrintDocument { DocumentName = documentName };
        if (!string.IsNullOrWhiteSpace(order.PrinterName))
            printDocument.PrinterSettings.PrinterName = order.PrinterName;
        // PaperSize takes hundredths of an inch, so a 204-point width becomes 204 / 72 × 100 ≈
        // 283.
        var paperWidth = (int)Math.Round(measured.WidthPoints / 72f * 100f);
        var paperHeight = (int)Math.Round(measured.HeightPoints / 72f * 100f);
        printDocument.DefaultPageSettings.PaperSize =
            new PaperSize("Receipt", paperWidth, paperHeight) { RawKind = DmPaperUser };
        printDocument.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        printDocument.PrintPage += (_, args) =>
        {
            var graphics = args.Graphics ?? throw new InvalidOperationException("Windows did not provide a graphics surface for the kitchen ticket.");
            graphics.PageUnit = GraphicsUnit.Pixel;
            graphics.PageScale = 1;
            var deviceDpi = (int)Math.Round(graphics.DpiX);
            var pageWidthPoints = graphics.VisibleClipBounds.Width / graphics.DpiX * 72f;
            // A clip of 72 points or less falls back to 204, and wider clips are capped at 204.
            var renderWidthPoints = pageWidthPoints > 72 ? Math.Min(pageWidthPoints, 204) : 204;
            // A device resolution outside 72–600 dpi reuses the 203-dpi measured render instead.
            using var page = Decode(deviceDpi is >= 72 and <= 600
                ? renderer.Render(document, deviceDpi, monochrome: true, pageWidthPoints: renderWidthPoints)
                : measured);
            using var image = MonochromePageImage.FromBlackAndWhite(page);
            PrinterPageImage.Draw(graphics, image, new Rectangle(0, 0, image.Width, image.Height));
            args.HasMorePages = false;
        };
        printDocument.Print();
    }

    private static Bitmap Decode(ReceiptRasterPage page)
    {
        using var stream = new MemoryStream(page.PngContent, writable: false);
        using var image = Image.FromStream(stream);
        // Copying into a new Bitmap lets the stream and the decoded image be disposed here.
        return new Bitmap(image);
    }

    private static byte[] LogoPng()
    {
        using var image = AppLogo.getLogo();
        using var stream = new MemoryStream();
        image.Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }
}
