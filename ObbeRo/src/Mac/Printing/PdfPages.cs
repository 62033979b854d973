using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace ObbeRo.Mac.Printing;

/// <summary>
/// Draws a PDF the way CoreGraphics draws it. A PDF is all curves and drawn text, and a
/// line printer cannot understand either, so the only way through is to rasterize — and
/// the renderer that drew the file is the one that decides what its text looks like.
/// PDFKit is an Objective-C framework; CoreGraphics has this as plain C.
/// </summary>
internal static class PdfPages
{
    private const string CoreGraphics =
        "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";

    // CGBitmapInfo for a BGRA context: the alpha premultiplied and first, the bytes
    // little-endian.
    private const uint PremultipliedFirstLittleEndian = 8194; // kCGImageAlphaPremultipliedFirst | kCGBitmapByteOrder32Little

    [StructLayout(LayoutKind.Sequential)]
    private struct CGRect
    {
        public double X;
        public double Y;
        public double Width;
        public double Height;
    }

    [DllImport(CoreGraphics)]
    private static extern nint CGDataProviderCreateWithFilename(string path);

    [DllImport(CoreGraphics)]
    private static extern void CGDataProviderRelease(nint provider);

    [DllImport(CoreGraphics)]
    private static extern nint CGPDFDocumentCreateWithProvider(nint provider);

    [DllImport(CoreGraphics)]
    private static extern void CGPDFDocumentRelease(nint document);

    [DllImport(CoreGraphics)]
    private static extern nint CGPDFDocumentGetNumberOfPages(nint document);

    [DllImport(CoreGraphics)]
    private static extern nint CGPDFDocumentGetPage(nint document, nint number);

    [DllImport(CoreGraphics)]
    private static extern CGRect CGPDFPageGetBoxRect(nint page, int box);

    [DllImport(CoreGraphics)]
    private static extern nint CGColorSpaceCreateDeviceRGB();

    [DllImport(CoreGraphics)]
    private static extern void CGColorSpaceRelease(nint space);

    [DllImport(CoreGraphics)]
    private static extern nint CGBitmapContextCreate(
        nint data, nuint width, nuint height, nuint bitsPerComponent, nuint bytesPerRow,
        nint space, uint bitmapInfo);

    [DllImport(CoreGraphics)]
    private static extern void CGContextRelease(nint context);

    [DllImport(CoreGraphics)]
    private static extern void CGContextSetRGBFillColor(
        nint context, double red, double green, double blue, double alpha);

    [DllImport(CoreGraphics)]
    private static extern void CGContextFillRect(nint context, CGRect rect);

    [DllImport(CoreGraphics)]
    private static extern void CGContextScaleCTM(nint context, double sx, double sy);

    [DllImport(CoreGraphics)]
    private static extern void CGContextTranslateCTM(nint context, double tx, double ty);

    [DllImport(CoreGraphics)]
    private static extern void CGContextDrawPDFPage(nint context, nint page);

    /// <summary>What became of a PDF: its pages as pictures, and the size one page was drawn at.</summary>
    public sealed record Drawn(List<Bitmap> Pictures, int PageCount,
        float WidthPoints, float HeightPoints);

    /// <summary>
    /// Draws each page of a PDF file to a picture, at the width given. Pages are taken in
    /// order; anything past <paramref name="maxPages"/> is left unsaid rather than drawn.
    /// </summary>
    public static Drawn Draw(string pdfPath, int widthPixels, int maxPages)
    {
        var pictures = new List<Bitmap>();

        var provider = CGDataProviderCreateWithFilename(pdfPath);
        if (provider == IntPtr.Zero)
        {
            // A file CoreGraphics cannot open gives no pages and a size of zero, not an exception.
            return new Drawn(pictures, 0, 0, 0);
        }

        var document = CGPDFDocumentCreateWithProvider(provider);
        var space = CGColorSpaceCreateDeviceRGB();
        // The colour space is made before the try so the finally always releases it, even on an
        // early return.
        try
        {
            if (document == IntPtr.Zero)
            {
                return new Drawn(pictures, 0, 0, 0);
            }

            var pageCount = (int)CGPDFDocumentGetNumberOfPages(document);
            if (pageCount == 0)
            {
                return new Drawn(pictures, 0, 0, 0);
            }

            // A multi-line printer wants the size the page was drawn at — its width is
            // what makes a column. Every page is laid out the same way, so page one is
            // the page.
            var firstBox = CGPDFPageGetBoxRect(CGPDFDocumentGetPage(document, 1), 0);

            // PageCount reports every page even when fewer are drawn, so the caller can tell some
            // were left out.
            var take = Math.Min(pageCount, maxPages);
            for (var number = 1; number <= take; number++)
            {
                var page = CGPDFDocumentGetPage(document, number);
                pictures.Add(DrawPage(page, widthPixels, space));
            }

            return new Drawn(pictures, pageCount, (float)firstBox.Width, (float)firstBox.Height);
        }
        finally
        {
            CGColorSpaceRelease(space);
            if (document != IntPtr.Zero)
            {
                CGPDFDocumentRelease(document);
            }

            // The provider is released last, after the document that reads from it.
            CGDataProviderRelease(provider);
        }
    }

    private static Bitmap DrawPage(nint page, int width, nint colours)
    {
        var box = CGPDFPageGetBoxRect(page, 0); // the media box: what the page is, not what it is shown on
        // A page of zero width gives an infinite scale and no usable height.
        var scale = width / box.Width;
        // Rounds up so the bottom row is not cut; a 226.77 by 566.93 page at 576 pixels wide
        // scales by about 2.54 and comes out 1440 high.
        var height = (int)Math.Ceiling(box.Height * scale);
        // Four bytes a pixel, rows packed with no padding, matching what the Bitmap is told below.
        var stride = width * 4;

        var pixels = Marshal.AllocHGlobal(stride * height);
        try
        {
            // The page is scaled so that its width fills the width asked for.
            var context = CGBitmapContextCreate(pixels, (nuint)width, (nuint)height,
                8, (nuint)stride, colours, PremultipliedFirstLittleEndian);

            // Fills the page white first, since a PDF may leave its background transparent and
            // premultiplied zero alpha would print as black.
            CGContextSetRGBFillColor(context, 1, 1, 1, 1);
            CGContextFillRect(context, new CGRect { Width = width, Height = height });

            CGContextScaleCTM(context, scale, scale);

            // A page is printed from where its media box starts, which need not be the
            // page's own origin. Without this, a page that does not start at 0,0 draws
            // off the paper.
            CGContextTranslateCTM(context, -box.X, -box.Y);
            CGContextDrawPDFPage(context, page);
            // The context is released before the Bitmap is made, once drawing into the buffer is
            // done.
            CGContextRelease(context);

            return new Bitmap(PixelFormat.Bgra8888, AlphaFormat.Premul, pixels,
                new PixelSize(width, height), new Vector(96, 96), stride);
        }
        finally
        {
            // The bitmap copies the pixels when it is made, so this memory can be given back.
            Marshal.FreeHGlobal(pixels);
        }
    }
}
