/*
 * Chooses how a print job reaches a printer and, for direct printers, turns it into ESC/POS bytes.
 * Entry points that take a printer name resolve it through PrintPreferences.ResolveTarget, while
 * PrintTestPage is handed its target directly. Driver queues fall back to PrintDocument.Print or
 * to the caller. Direct targets get a payload made of an initialize command, raster images and a
 * feed-and-cut, which Deliver sends over a socket or as a raw spool job. PrintAsRaster sizes its
 * raster from the static Document.Width, so the Document that built the PrintDocument must be the
 * most recent one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using ObbeRo.Core.Printing;
using Printing.Classes.Print.Network;

namespace Printing.Classes.Print
{
    public static class PrintDispatcher
    {
        private static void Deliver(PrintTarget target, byte[] payload, string documentName,
                                    int timeoutMs = 0, int? chunkSize = null, int? chunkDelayMs = null)
        {
            // Uses the socket only when the target names that route and has an endpoint; otherwise
            // the raw spool route is used with the printer name. Null chunk values fall back to
            // the target's own, and a socket timeout of 0 becomes 5000 ms, while the spooler
            // receives the timeout unchanged.
            if (target.Route == PrintRoute.Socket && target.Endpoint != null)
                RawNetworkPrinter.Send(target.Endpoint, payload,
                    chunkSize ?? target.ChunkSize, chunkDelayMs ?? target.ChunkDelayMs, timeoutMs > 0 ? timeoutMs : 5000);
            else
                RawSpoolerPrinter.Send(target.PrinterName, payload, documentName, timeoutMs);
        }

        /// <summary>
        /// Sends an ESC/POS test page straight to a direct printer, using the given width and chunking.
        /// </summary>
        public static void PrintTestPage(PrintTarget target, int widthDots, int chunkSize, int chunkDelayMs)
        {
            if (target == null) throw new ArgumentNullException(nameof(target));

            // Only direct printers can be tested here; a spooler queue would print through its own driver.
            if (!target.IsDirect)
                throw new InvalidOperationException(
                    $"'{target.PrinterName}' is served by the Windows spooler, so there is nothing here to test.\r\n\r\n" +
                    "Either the switch for its kind of printer is off, an override sends it to the spooler, or it is " +
                    "not on a raw TCP port and raw printing is off.");

            // Byte order is initialize, one raster image, then feed and cut; the bitmap has one
            // pixel per printer dot.
            using (Bitmap image = BuildTestPage(widthDots, target, chunkSize, chunkDelayMs))
            using (MemoryStream stream = new MemoryStream())
            {
                stream.Write(EscPos.Initialize, 0, EscPos.Initialize.Length);
                byte[] raster = BitmapTones.EncodeRaster(image);
                stream.Write(raster, 0, raster.Length);
                byte[] tail = EscPos.FeedAndCut(4);
                stream.Write(tail, 0, tail.Length);

                // Passes the tested chunk values explicitly so they override the target's own.
                Deliver(target, stream.ToArray(), "GARNOTIA Test Print", chunkSize: chunkSize, chunkDelayMs: chunkDelayMs);
            }
        }

        private static Bitmap BuildTestPage(int widthDots, PrintTarget target, int chunkSize, int chunkDelayMs)
        {
            // Tall enough for the last of the 40 rows, since row 40 starts at 74 + 39 × 22 = 932.
            const int height = 970;
            Bitmap bitmap = new Bitmap(widthDots, height);
            using (Graphics g = Graphics.FromImage(bitmap))
            using (Font title = new Font("Arial", 12, FontStyle.Bold))
            using (Font body = new Font("Consolas", 9, FontStyle.Regular))
            {
                g.Clear(Color.White);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                // The route line prints the exact settings under test, so a printout shows which
                // socket, chunk size and delay produced it.
                string route = target.Route == PrintRoute.Socket
                    ? $"socket {target.Endpoint}  chunk {chunkSize}B  delay {chunkDelayMs}ms"
                    : $"RAW via queue '{target.PrinterName}'";

                g.DrawString("GARNOTIA DIRECT PRINT TEST", title, Brushes.Black, 8, 8);
                g.DrawString($"{widthDots} dots  {route}", body, Brushes.Black, 8, 40);
                g.DrawLine(Pens.Black, 8, 64, widthDots - 8, 64);

                for (int row = 1; row <= 40; row++)
                    g.DrawString($"{row:D2} ABCDEFGHIJKLMNOPQRSTUVWXYZ 0123456789 |#*", body, Brushes.Black, 8, 74 + (row - 1) * 22);
            }

            return bitmap;
        }

        // Opens the drawer over whichever route the printer uses: the socket for a network ESC/POS printer, or a raw
        // spool job for a printer queue. It never touches the GDI driver.
        public static bool TryOpenCashDrawer(string printerName)
        {
            PrintTarget target = PrintPreferences.ResolveTarget(printerName);
            if (!target.IsDirect) return false;
            // The drawer pulse uses the preference's timeout rather than the socket default of
            // 5000 ms.
            Deliver(target, EscPos.OpenCashDrawer, "GARNOTIA Cash Drawer", timeoutMs: PrintPreferences.DrawerTimeoutMs);
            return true;
        }

        // True when the named printer gets its bytes delivered straight to it, bypassing the Windows print driver.
        public static bool IsDirectPrinter(string printerName) => ResolveTarget(printerName).IsDirect;

        public static PrintTarget ResolveTarget(string printerName) => PrintPreferences.ResolveTarget(printerName);

        public static void Print(PrintDocument document, string printerName)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));

            // Driver queues print through the normal PrintDocument path; direct targets never call
            // document.Print.
            PrintTarget target = PrintPreferences.ResolveTarget(printerName);
            if (target.IsDirect)
            {
                PrintAsRaster(document, target);
                return;
            }

            document.Print();
        }

        // For a direct printer, renders one page at the printer's dot width and sends it as raster; false leaves
        // a spooler queue to the caller's own print path.
        public static bool TryPrintRenderedDirect(string printerName, Func<int, Bitmap> render, string documentName)
        {
            PrintTarget target = PrintPreferences.ResolveTarget(printerName);
            if (!target.IsDirect) return false;

            // A target without its own dot width uses the network default, and the render callback
            // receives that width.
            int paperWidthDots = target.PaperWidthDots > 0 ? target.PaperWidthDots : PrintPreferences.NetworkPaperWidthDots;
            using (Bitmap page = render(paperWidthDots))
                Deliver(target, BuildPayload(new List<Bitmap> { page }, 1), documentName);
            return true;
        }

        private static void PrintAsRaster(PrintDocument document, PrintTarget target)
        {
            int paperWidthDots = target.PaperWidthDots > 0 ? target.PaperWidthDots : PrintPreferences.NetworkPaperWidthDots;

            PaperSize paper = document.DefaultPageSettings.PaperSize;
            double paperWidth = paper != null && paper.Width > 0 ? paper.Width : 0;
            // The raster width is Document.Width plus the drawer's left offset; the paper width is
            // used only when that sum is not positive.
            double printableWidth = Document.Width + DocDrawer.pageLeftOffset;
            double rasterWidth = printableWidth > 0 ? printableWidth : paperWidth;

            List<Bitmap> pages = DocumentRasterizer.Rasterize(document, paperWidthDots, rasterWidth);
            try
            {
                // Copies below 1 become 1, so a direct job always prints at least once.
                short copies = document.PrinterSettings.Copies;
                if (copies < 1) copies = 1;

                byte[] payload = BuildPayload(pages, copies);
                Deliver(target, payload, "GARNOTIA Receipt");
            }
            finally
            {
                // Pages are disposed even when encoding or delivery throws.
                foreach (Bitmap page in pages)
                    page.Dispose();
            }
        }

        private static byte[] BuildPayload(List<Bitmap> pages, short copies)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // Each copy is a complete job with its own initialize and cut; e.g. 2 copies of 3
                // pages give two runs of initialize, three rasters, then feed and cut.
                for (short copy = 0; copy < copies; copy++)
                {
                    stream.Write(EscPos.Initialize, 0, EscPos.Initialize.Length);
                    foreach (Bitmap page in pages)
                    {
                        byte[] raster = BitmapTones.EncodeRaster(page);
                        stream.Write(raster, 0, raster.Length);
                    }
                    byte[] tail = EscPos.FeedAndCut(4);
                    stream.Write(tail, 0, tail.Length);
                }

                return stream.ToArray();
            }
        }
    }
}
