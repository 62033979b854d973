using GARNOTIA.DocumentRendering;
using GARNOTIA.DocumentRendering.Contracts;
using ObbeRo.Core.Models;
using ObbeRo.Core.PrintServer;
using SkiaSharp;

namespace ObbeRo.Core.Printing;

/// <summary>
/// The print host of a machine with no GDI printing. Bills and kitchen tickets are built with
/// <see cref="PrintJobDocuments"/> and drawn by the document renderer, then sent where
/// <see cref="PrintConfiguration.ResolveTarget(string?)"/> says: an ESC/POS raster to a direct printer, a PDF
/// through the system's print queue otherwise, and a PDF file when full pages go to a folder.
/// </summary>
public sealed class RenderedPrintHost(PrintConfiguration printers, ISystemPrintQueue queue, Func<byte[]> logo) : IPrintHost
{
    /// <summary>A thermal printer's resolution; the raster is drawn at one dot per pixel.</summary>
    private const int PrinterDpi = 203;

    /// <summary>A4 in points, the page every full-page document is drawn on.</summary>
    private const float A4WidthPoints = 595.28f;
    private const float A4HeightPoints = 841.89f;

    private static readonly ReceiptTemplateRegistry Templates = PrintJobDocuments.Registry();

    /// <summary>IDs below 1 print nothing, and the task still completes normally.</summary>
    public Task PrintBill(BillPrint billPrint) => Task.Run(() =>
    {
        if (billPrint.ID < 1) return;

        var document = PrintJobDocuments.ForBill(billPrint, logo());
        var fullPage = PrintJobDocuments.TemplateClass(document) == ReceiptTemplateClass.FullPage;
        if (printers.SendsFullPageToFile(billPrint.PrinterName))
        {
            SaveAsFile(billPrint, document, fullPage ? "GARNOTIA Invoice" : "GARNOTIA Receipt");
            return;
        }

        var documentName = (fullPage ? "GARNOTIA Invoice " : "GARNOTIA Receipt ") + document.Identity.DocumentNumber;
        var target = printers.ResolveTarget(billPrint.PrinterName);
        // A full page is never cut into a roll's raster: it goes through the printer's own driver.
        if (fullPage)
        {
            var pdf = new ReceiptPdfRenderer(Templates).Render(document);
            queue.SendDocument(target.PrinterName, pdf.Content, documentName, A4WidthPoints, A4HeightPoints, 1, null, printers.SpoolerTimeoutMs);
            return;
        }

        PrintRoll(target, document, documentName);
    });

    /// <summary>One copy of the kitchen ticket, whatever PrintedCopies says.</summary>
    public Task PrintOrder(OrderPrint orderPrint) => Task.Run(() =>
    {
        var document = PrintJobDocuments.ForOrder(orderPrint, logo());
        PrintRoll(printers.ResolveTarget(orderPrint.PrinterName), document, "GARNOTIA Kitchen Ticket " + document.Identity.DocumentNumber);
    });

    /// <summary>
    /// Opens the drawer over whichever route the printer uses, never through a driver. False when the
    /// printer is not direct, or when the drawer kick could not be delivered.
    /// </summary>
    public bool OpenCashDrawer(string? printerName)
    {
        var target = printers.ResolveTarget(printerName);
        if (!target.IsDirect) return false;
        try
        {
            Deliver(target, EscPos.OpenCashDrawer, "GARNOTIA Cash Drawer", printers.DrawerTimeoutMs);
            return true;
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or TimeoutException or System.Net.Sockets.SocketException)
        {
            ReceiptFileDestination.AppendDiagnostic($"{DateTime.Now:s} | printer={printerName} | cash drawer | {exception.Message}");
            return false;
        }
    }

    /// <summary>Sends an ESC/POS test page straight to a direct printer, at its width and chunking.</summary>
    public void PrintTestPage(PrintTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);

        // Only direct printers can be tested here; a queue would print through its own driver.
        if (!target.IsDirect)
            throw new InvalidOperationException(
                $"'{target.PrinterName}' is served by the system print queue, so there is nothing here to test.\n\n" +
                "Either the switch for its kind of printer is off, a rule sends it to the queue, or it is " +
                "not on a raw TCP port and raw printing is off.");

        var widthDots = target.PaperWidthDots > 0 ? target.PaperWidthDots : printers.NetworkPaperWidthDots;
        using var page = TestPage(widthDots, target);
        Deliver(target, Job(Tones(page), page.Width, page.Height), "GARNOTIA Test Print");
    }

    /// <summary>A roll document: a raster to a direct printer, else a one-page PDF through the queue.</summary>
    private void PrintRoll(PrintTarget target, ReceiptDocument document, string documentName)
    {
        var renderer = new ThermalReceiptRasterRenderer(Templates);
        if (target.IsDirect)
        {
            // The printer's dot width is turned into points at its resolution: 576 dots is about 204.3 pt.
            var widthDots = target.PaperWidthDots > 0 ? target.PaperWidthDots : printers.NetworkPaperWidthDots;
            var raster = renderer.Render(document, PrinterDpi, monochrome: true, pageWidthPoints: widthDots / (float)PrinterDpi * 72f);
            using var page = SKBitmap.Decode(raster.PngContent);
            Deliver(target, Job(Tones(page), page.Width, page.Height), documentName);
            return;
        }

        // Measured at the lowest resolution only for the page size the queue is told.
        var measured = renderer.Render(document, 72);
        var pdf = new ReceiptPdfRenderer(Templates).Render(document, new ReceiptRenderOptions { PageWidth = measured.WidthPoints });
        queue.SendPdf(target.PrinterName, pdf.Content, documentName, measured.WidthPoints, measured.HeightPoints, printers.SpoolerTimeoutMs);
    }

    private void SaveAsFile(BillPrint bill, ReceiptDocument document, string stem)
    {
        var pdf = new ReceiptPdfRenderer(Templates).Render(document);
        var folder = printers.ResolveFullPagePdfFolder();
        Directory.CreateDirectory(folder);
        // The PDF is fully rendered before a name is reserved, so a failed render leaves no file behind.
        var path = ReceiptFileDestination.Reserve(folder, stem, document.Identity.DocumentNumber);
        File.WriteAllBytes(path, pdf.Content);
        ReceiptFileDestination.Record(bill, document.Template.Id, path, pdf.Content.Length);
    }

    /// <summary>A socket target with an address gets the bytes directly; any other goes as a raw queue job.</summary>
    private void Deliver(PrintTarget target, byte[] payload, string documentName, int timeoutMs = 0)
    {
        if (target.Route == PrintRoute.Socket && target.Endpoint != null)
            RawNetworkPrinter.Send(target.Endpoint, payload, target.ChunkSize, target.ChunkDelayMs,
                timeoutMs > 0 ? timeoutMs : RawNetworkPrinter.DefaultConnectTimeoutMs);
        else
            queue.SendRaw(target.PrinterName, payload, documentName, timeoutMs > 0 ? timeoutMs : printers.SpoolerTimeoutMs);
    }

    /// <summary>One complete job: initialize, the raster, then four lines fed and a cut.</summary>
    private static byte[] Job(int[] tones, int width, int height)
    {
        using var stream = new MemoryStream();
        stream.Write(EscPos.Initialize);
        stream.Write(EscPos.EncodeRaster(tones, width, height, 128, 160));
        stream.Write(EscPos.FeedAndCut(4));
        return stream.ToArray();
    }

    private static int[] Tones(SKBitmap page) =>
        Array.ConvertAll(page.Pixels, pixel => EscPos.Tone(pixel.Red, pixel.Green, pixel.Blue, pixel.Alpha));

    private static SKBitmap TestPage(int widthDots, PrintTarget target)
    {
        // Tall enough for the title, the rule at y=64 and 40 rows 22 pixels apart, ending near y=932.
        const int height = 970;
        var bitmap = new SKBitmap(widthDots, height);
        using var canvas = new SKCanvas(bitmap);
        using var title = new SKFont(SKTypeface.FromFamilyName(null, SKFontStyle.Bold), 16);
        using var body = new SKFont(SKTypeface.FromFamilyName("monospace"), 12);
        using var ink = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        canvas.Clear(SKColors.White);

        var route = target.Route == PrintRoute.Socket
            ? $"socket {target.Endpoint}  chunk {target.ChunkSize}B  delay {target.ChunkDelayMs}ms"
            : $"RAW via queue '{target.PrinterName}'";
        canvas.DrawText("GARNOTIA DIRECT PRINT TEST", 8, 8 + 16, title, ink);
        canvas.DrawText($"{widthDots} dots  {route}", 8, 40 + 12, body, ink);
        canvas.DrawLine(8, 64, widthDots - 8, 64, ink);
        for (var row = 1; row <= 40; row++)
            canvas.DrawText($"{row:D2} ABCDEFGHIJKLMNOPQRSTUVWXYZ 0123456789 |#*", 8, 74 + (row - 1) * 22 + 12, body, ink);
        return bitmap;
    }
}
