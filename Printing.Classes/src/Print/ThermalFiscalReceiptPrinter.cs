/*
 * Prints a fiscal receipt through the Windows spooler as a single monochrome page. Print reads the
 * bill's receipt document and renders it once at 203 dpi to size a custom roll. In the PrintPage
 * handler it renders again at the device's own resolution and width, then draws the dots 1:1 with
 * PrinterPageImage. Both the roll size and each page's drawing figures are appended to the
 * diagnostics log. ThermalFiscalDocumentSource turns the bill's JSON into the validated document,
 * with the current app logo attached.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using Newtonsoft.Json;
using GARNOTIA.DocumentRendering;
using GARNOTIA.DocumentRendering.Contracts;
using ObbeRo.Core.Models;

namespace Printing.Classes.Print
{
    internal static class ThermalFiscalReceiptPrinter
    {
        private const int MeasureDpi = 203;
        /// <summary>
        /// 204 points is about 2.83 inches, the widest drawing allowed.
        /// </summary>
        private const float MaxPrintableWidthPoints = 204f;
        /// <summary>
        /// RawKind value for a user-defined paper size.
        /// </summary>
        private const int DmPaperUser = 256;

        public static void Print(BillPrint bill)
        {
            ReceiptDocument receipt = ThermalFiscalDocumentSource.Read(bill);
            ThermalReceiptRasterRenderer renderer = new ThermalReceiptRasterRenderer();
            // Measure the receipt at its natural size so the roll handed to Windows always fits the whole content.
            ReceiptRasterPage measured = renderer.Render(receipt, MeasureDpi, true, null);
            using PrintDocument document = new PrintDocument();
            document.DocumentName = "GARNOTIA Receipt " + receipt.Identity.DocumentNumber;
            // An empty or blank name keeps the default printer.
            if (!string.IsNullOrWhiteSpace(bill.PrinterName))
                document.PrinterSettings.PrinterName = bill.PrinterName;
            // Converts points to hundredths of an inch, e.g. 204 × 1440 pt gives 283 × 2000.
            document.DefaultPageSettings.PaperSize = new PaperSize("Receipt",
                (int)Math.Round(measured.WidthPoints / 72f * 100f),
                (int)Math.Round(measured.HeightPoints / 72f * 100f)) { RawKind = DmPaperUser };
            document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
            document.PrintPage += (_, args) =>
            {
                Graphics graphics = args.Graphics ?? throw new InvalidOperationException("Windows did not provide a graphics surface for the receipt.");
                // Pixel units with a scale of 1 map one bitmap pixel to one device dot.
                graphics.PageUnit = GraphicsUnit.Pixel;
                graphics.PageScale = 1f;
                // Draw at the device's own resolution, limited to the printable width the driver reports.
                int drawingDpi = (int)Math.Round(graphics.DpiX);
                float reportedWidthPoints = graphics.VisibleClipBounds.Width / graphics.DpiX * 72f;
                // A reported width of 1 inch or less is not used, and the 204-point maximum
                // applies instead; e.g. 576 pixels at 203 dpi report 204.3 pt and draw 204 pt.
                float drawnWidthPoints = reportedWidthPoints > 72f
                    ? Math.Min(reportedWidthPoints, MaxPrintableWidthPoints)
                    : MaxPrintableWidthPoints;
                // Device resolutions outside 72–600 dpi fall back to the 203 dpi measuring render.
                byte[] rasterPng = drawingDpi >= 72 && drawingDpi <= 600
                    ? renderer.Render(receipt, drawingDpi, true, drawnWidthPoints).PngContent
                    : measured.PngContent;
                using MemoryStream raster = new MemoryStream(rasterPng, false);
                using Bitmap source = (Bitmap)Image.FromStream(raster);
                using Bitmap page = MonochromePageImage.FromBlackAndWhite(source);
                ReceiptFileDestination.RecordSpooled(bill, receipt.Template.Id,
                    $"dpi={drawingDpi} reported={reportedWidthPoints:0.#}pt drawn={drawnWidthPoints:0.#}pt " +
                    $"dots={page.Width}x{page.Height}");
                // The destination equals the page size, so Draw takes its 1:1 path.
                PrinterPageImage.Draw(graphics, page, new Rectangle(0, 0, page.Width, page.Height));
                // The whole receipt is one page.
                args.HasMorePages = false;
            };
            ReceiptFileDestination.RecordSpooled(bill, receipt.Template.Id,
                $"roll={measured.WidthPoints:0.#}x{measured.HeightPoints:0.#}pt");
            document.Print();
        }
    }

    // Shared by the thermal print and the PDF writer, so the data rule cannot diverge between paths.
    internal static class ThermalFiscalDocumentSource
    {
        public static ReceiptDocument Read(BillPrint bill)
        {
            // Missing JSON, a JSON null and a non-fiscal template each stop the print with an
            // exception before anything is drawn.
            if (string.IsNullOrWhiteSpace(bill.ReceiptDocumentJson))
                throw new InvalidOperationException("POS selected the fiscal thermal template but did not provide its immutable print document.");
            ReceiptDocument document = JsonConvert.DeserializeObject<ReceiptDocument>(bill.ReceiptDocumentJson)
                ?? throw new InvalidOperationException("The fiscal thermal receipt document is invalid.");
            // Only a fiscal-receipt template may be printed through this route.
            if (Templates.Resolve(document.Template).TemplateClass != ReceiptTemplateClass.FiscalReceipt)
                throw new InvalidOperationException("The receipt document does not match the selected print template.");
            // The issuer logo is replaced on each read with the current app logo as PNG bytes, and
            // the image is disposed after encoding.
            using (Image logo = AppLogo.getLogo())
            using (MemoryStream stream = new MemoryStream())
            {
                logo.Save(stream, ImageFormat.Png);
                document.Issuer.Logo = stream.ToArray();
                return document;
            }
        }

        /// <summary>
        /// Created once and shared by all reads.
        /// </summary>
        private static readonly ReceiptTemplateRegistry Templates = new ReceiptTemplateRegistry();
    }
}
