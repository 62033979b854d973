using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Runtime.InteropServices;

namespace Printing.Classes.Print;

/// <summary>
/// Turns a laid-out PrintDocument into page bitmaps for a printer that takes raster bytes: the
/// pages are recorded through a preview controller, then drawn at the printer's dot width.
/// </summary>
internal static class DocumentRasterizer
{
    /// <summary>
    /// One bitmap per page, <paramref name="paperWidthDots"/> wide. <paramref name="rasterWidth"/> is
    /// the width the layout drew, in hundredths of an inch, and is what fills the dot width; the
    /// blank paper below the last mark is cut off.
    /// </summary>
    public static List<Bitmap> Rasterize(PrintDocument document, int paperWidthDots, double rasterWidth)
    {
        var preview = new PreviewPrintController { UseAntiAlias = true };
        PrintController previous = document.PrintController;
        document.PrintController = preview;
        try
        {
            document.Print();
        }
        finally
        {
            document.PrintController = previous;
        }

        var pages = new List<Bitmap>();
        foreach (PreviewPageInfo info in preview.GetPreviewPageInfo())
        {
            using (Image recorded = info.Image)
            {
                // PhysicalSize is in hundredths of an inch, the same unit as rasterWidth.
                double dotsPerUnit = paperWidthDots / (rasterWidth > 0 ? rasterWidth : info.PhysicalSize.Width);
                int height = Math.Max(1, (int)Math.Ceiling(info.PhysicalSize.Height * dotsPerUnit));
                var page = new Bitmap(paperWidthDots, height, PixelFormat.Format32bppArgb);
                using (Graphics g = Graphics.FromImage(page))
                {
                    g.Clear(Color.White);
                    // Drawn at full page scale from the top left, so anything past rasterWidth falls off the right edge.
                    g.DrawImage(recorded, 0, 0, (int)Math.Ceiling(info.PhysicalSize.Width * dotsPerUnit), height);
                }
                pages.Add(TrimBlankTail(page));
            }
        }
        return pages;
    }

    private static Bitmap TrimBlankTail(Bitmap page)
    {
        int last = LastMarkedRow(page);
        if (last == page.Height - 1) return page;
        // A page with no mark at all keeps one row, so the printer still gets a valid image.
        using (page)
            return page.Clone(new Rectangle(0, 0, page.Width, last + 1), page.PixelFormat);
    }

    private static int LastMarkedRow(Bitmap page)
    {
        BitmapData data = page.LockBits(new Rectangle(0, 0, page.Width, page.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            var row = new byte[page.Width * 4];
            for (int y = page.Height - 1; y > 0; y--)
            {
                Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, row.Length);
                // B, G, R, A per pixel: any channel short of white is a mark.
                for (int i = 0; i < row.Length; i++)
                    if (row[i] != 255) return y;
            }
            return 0;
        }
        finally
        {
            page.UnlockBits(data);
        }
    }
}
