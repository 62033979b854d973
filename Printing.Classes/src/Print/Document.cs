/*
 * Builds a receipt PrintDocument from a header, an item table and a footer, and sizes it either
 * for a direct printer that takes raw bytes or for a driver-served queue. The constructor resolves
 * the printer route, picks a paper size and a drawing width, and sets the drawer's font scale and
 * height limit. It then wires a PrintPage handler that draws the header once, the items page by
 * page and the footer on the last page. Width is static, so the most recently constructed Document
 * sets the width that Table columns and the raster dispatcher read. Nothing is drawn until a
 * caller takes the document from GetPrintDoc and prints it.
 */
using ObbeRo.Core.Printing;
using Printing.Classes.Print.Network;
using System.Drawing;
using System.Drawing.Printing;

namespace Printing.Classes.Print
{
    internal class Document
    {
        /// <summary>
        /// Fallback paper size in hundredths of an inch, used when the driver reports neither a
        /// printable area nor a paper size.
        /// </summary>
        private const int ReceiptPaperWidth = 315;
        private const int ReceiptPaperHeight = 1169;
        /// <summary>
        /// Subtracted from the direct paper width to get the drawing width, and added back when the
        /// paper width comes from POSPrintWidth.
        /// </summary>
        private const int PaperSideMargin = 15;
        /// <summary>
        /// Converts a printer's dot width into hundredths of an inch for the measuring paper size.
        /// </summary>
        private const int ReceiptDotsPerInch = 203;

        private PrintDocument _document;

        public Document(Header header, Table table, Footer footer, string printerName, short printCopies, bool isBill=false, string warningMessage=null)
        {
            AppSettings.init();
            _document = new PrintDocument();
            PrintTarget target = PrintDispatcher.ResolveTarget(printerName);
            bool isDirectPrinter = target.IsDirect;

            //printerName can be empty
            if (!isDirectPrinter && printerName.Length > 0)
            {
                // An empty name leaves the default printer from PrinterSettings in place.
                _document.PrinterSettings.PrinterName = printerName;
            }
            else if (isDirectPrinter)
            {
                // A direct printer's name is not applied, because its bytes bypass the driver; the
                // document only needs some valid installed printer to measure against.
                EnsureRenderingContext();
            }

            _document.PrinterSettings.Copies = printCopies;
            _document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);

            // Returns 0 when no paper size was applied, but that value is only used on the direct
            // branch, where ApplyPaperSize always returns the width it set.
            int targetPaperWidth = ApplyPaperSize(isDirectPrinter, target.PaperWidthDots);
            if (isDirectPrinter)
                Width = targetPaperWidth - PaperSideMargin;
            else
            {
                // Driver route: the printable width minus the drawer's left offset plus 2; results
                // above 400, such as a full office page, are clamped to 300.
                Width = (int)(PrintableWidth() - DocDrawer.pageLeftOffset + 2);
                Width = Width > 400 ? 300 : Width;
            }
            float fontScale = 1f;
            // A configured width (any value above -1) overrides both routes, and widths from 0 to
            // 239 also shrink fonts to 88%.
            if (AppSettings.POSPrintWidth > -1)
            {
                Width = AppSettings.POSPrintWidth;
                if (AppSettings.POSPrintWidth < 240)
                {
                    fontScale = 0.88f;
                }
            }

            DocDrawer.init(fontScale);

            // Direct printers get no height limit (-1); driver pages are limited to the smaller of
            // the printable height and POSPrintHeight, e.g. 1169 and 800 give 800, and a
            // POSPrintHeight of -1 removes the limit.
            if (isDirectPrinter)
                DocDrawer.SetMaxDocHeight(-1f);
            else
            {
                float docHeight = PrintableHeight();
                DocDrawer.SetMaxDocHeight(docHeight >= AppSettings.POSPrintHeight ? AppSettings.POSPrintHeight : docHeight);
                if (AppSettings.POSPrintHeight == -1)
                {
                    DocDrawer.SetMaxDocHeight(-1);
                }
            }

            // Both are captured by the PrintPage handler and persist across its calls, so the
            // header is drawn only on the first page and the item index carries over to the next
            // page.
            bool drawHeader = true;
            int currentPrintItem = 0;
            _document.PrintPage += delegate (object sender, PrintPageEventArgs e)
            {
                _graphics = e.Graphics;
                _graphics.Clear(Color.White);
                _graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.High;
                _graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                if (drawHeader)
                {
                    DocDrawer.Header(_graphics, header);
                    drawHeader = false;
                }

                // Each report of true asks for another page; each false advances currentPrintItem
                // and clears HasMorePages, so the last report on a page decides whether another
                // page follows. The footer below is drawn only when none follows or no report was
                // made, since HasMorePages starts false.
                DocDrawer.ItemsTable(_graphics, table, currentPrintItem, (bool reachedPageEnd) =>
                {
                    if (reachedPageEnd)
                    {
                        e.HasMorePages = true;
                    }
                    else
                    {
                        currentPrintItem++;
                        e.HasMorePages = false;
                    }
                });


                if (!e.HasMorePages)
                {
                    DocDrawer.Footer(_graphics, footer, isBill);
                }
            };
        }

        // Direct printers are still measured through a PrintDocument, so pick any valid installed printer
        // as the rendering context when the current one is not valid.
        private void EnsureRenderingContext()
        {
            // Keeps the current printer if it is valid; otherwise tries installed printers in
            // order and stops at the first valid one, leaving the last name tried when none is
            // valid.
            if (_document.PrinterSettings.IsValid)
                return;

            foreach (string name in PrinterSettings.InstalledPrinters)
            {
                _document.PrinterSettings.PrinterName = name;
                if (_document.PrinterSettings.IsValid)
                    return;
            }
        }

        private int ApplyPaperSize(bool isDirectPrinter, int paperWidthDots)
        {
            int targetWidth;
            int targetHeight;

            // Width in hundredths of an inch: a configured POSPrintWidth plus the side margin,
            // else dots * 100 / 203, e.g. 576 dots give 283 with integer division.
            if (isDirectPrinter)
            {
                // Direct printers receive ESC/POS bytes from PrintDispatcher; this paper size is only used for measuring.
                int dots = paperWidthDots > 0 ? paperWidthDots : PrintPreferences.NetworkPaperWidthDots;
                targetWidth = AppSettings.POSPrintWidth > 0
                    ? AppSettings.POSPrintWidth + PaperSideMargin
                    : (dots * 100) / ReceiptDotsPerInch;
                targetHeight = PrintPreferences.DirectPaperHeight;
            }
            else if (PrintPreferences.FitPaperToMaxHeight && AppSettings.POSPrintHeight > 0)
            {
                // Keep the queue's own paper width; only the height comes from the app settings.
                PaperSize current = _document.DefaultPageSettings.PaperSize;
                targetWidth = current != null && current.Width > 0 ? current.Width : ReceiptPaperWidth;
                targetHeight = AppSettings.POSPrintHeight;
            }
            else
            {
                // With no custom size the driver's paper size stays and 0 is returned.
                return 0;
            }

            try
            {
                // Width and height are in hundredths of an inch; the name is only a label.
                _document.DefaultPageSettings.PaperSize = new PaperSize("GARNOTIA Receipt", targetWidth, targetHeight);
            }
            catch
            {
                // Keep the driver's default paper size if the custom one is rejected.
            }

            return targetWidth;
        }

        private float PrintableWidth()
        {
            // Prefers the driver's printable area, then the paper width, then the fixed receipt
            // width.
            float printableArea = _document.DefaultPageSettings.PrintableArea.Width;
            if (printableArea > 0)
                return printableArea;

            PaperSize paper = _document.DefaultPageSettings.PaperSize;
            return paper != null && paper.Width > 0 ? paper.Width : ReceiptPaperWidth;
        }

        private float PrintableHeight()
        {
            // Same fallback order as PrintableWidth, ending at the fixed receipt height.
            float printableArea = _document.DefaultPageSettings.PrintableArea.Height;
            if (printableArea > 0)
                return printableArea;

            PaperSize paper = _document.DefaultPageSettings.PaperSize;
            return paper != null && paper.Height > 0 ? paper.Height : ReceiptPaperHeight;
        }

        /// <summary>
        /// Static, so it holds the graphics of the last page drawn by any Document.
        /// </summary>
        private static Graphics _graphics { get; set; }
        /// <summary>
        /// Shared by every Document: Table.Col.getWidth and PrintDispatcher read whatever value the
        /// last constructor set.
        /// </summary>
        public static int Width { get; private set; }
        public PrintDocument GetPrintDoc() {
            return _document;
        }
    }
}
