/*
 * Draws a bitmap onto a Graphics surface by handing its locked pixel bits to GDI's StretchDIBits
 * instead of drawing through GDI+. Draw locks the bits, keeping 1 bpp pages packed and reading
 * anything else as 32 bpp, and describes them in a BITMAPINFO with a two-entry palette. It then
 * takes the device context from the Graphics, blits, and releases the context before unlocking the
 * bits. The nested finally blocks keep that order even if the blit throws.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Printing.Classes.Print
{
    internal static class PrinterPageImage
    {
        private const uint DibRgbColors = 0;
        private const uint SrcCopy = 0x00CC0020;
        private const int HalftoneStretch = 4;
        private const int ColorOnColorStretch = 3;
        private const int BiRgb = 0;

        public static void Draw(Graphics graphics, Bitmap page, Rectangle destination)
        {
            if (graphics == null) throw new ArgumentNullException(nameof(graphics));
            if (page == null) throw new ArgumentNullException(nameof(page));

            // Only Format1bppIndexed stays packed; LockBits converts every other format to 32 bpp.
            bool isOneBit = page.PixelFormat == PixelFormat.Format1bppIndexed;
            BitmapData data = page.LockBits(new Rectangle(0, 0, page.Width, page.Height),
                ImageLockMode.ReadOnly, isOneBit ? PixelFormat.Format1bppIndexed : PixelFormat.Format32bppRgb);
            try
            {
                // A negative height marks top-down rows, matching locked data whose first row is
                // at Scan0; SizeImage is stride × height, e.g. 576 dots at 1 bpp give a 72-byte
                // stride.
                BitmapInfo info = new BitmapInfo
                {
                    Header = new BitmapInfoHeader
                    {
                        Size = (uint)Marshal.SizeOf(typeof(BitmapInfoHeader)),
                        Width = page.Width,
                        Height = -page.Height,
                        Planes = 1,
                        BitCount = (ushort)(isOneBit ? 1 : 32),
                        Compression = BiRgb,
                        SizeImage = (uint)(data.Stride * page.Height),
                        ClrUsed = isOneBit ? 2u : 0u
                    }
                };
                if (isOneBit)
                {
                    // Palette index 0 is black and index 1 is white, so a set bit draws white;
                    // ClrUsed of 2 tells GDI that both entries are present.
                    info.Colour0 = new RgbQuad { Red = 0, Green = 0, Blue = 0 };
                    info.Colour1 = new RgbQuad { Red = 255, Green = 255, Blue = 255 };
                }

                IntPtr hdc = graphics.GetHdc();
                try
                {
                    bool oneToOne = destination.Width == page.Width && destination.Height == page.Height;
                    // Packed 1-bpp pages and 1:1 copies keep crisp dot stretching; anything else is halftoned.
                    _ = SetStretchBltMode(hdc, isOneBit || oneToOne
                        ? ColorOnColorStretch : HalftoneStretch);
                    // The brush origin is reset after the stretch mode is chosen, as halftone
                    // stretching requires.
                    _ = SetBrushOrgEx(hdc, 0, 0, IntPtr.Zero);
                    // The source is the whole page; the returned count of scan lines is ignored.
                    _ = StretchDIBits(hdc, destination.X, destination.Y, destination.Width, destination.Height,
                        0, 0, page.Width, page.Height, data.Scan0, ref info, DibRgbColors, SrcCopy);
                }
                finally
                {
                    // While the HDC is held, GDI+ calls on this Graphics fail, so it is released
                    // before control returns.
                    graphics.ReleaseHdc(hdc);
                }
            }
            finally
            {
                page.UnlockBits(data);
            }
        }

        /// <summary>
        /// Sequential layout matching BITMAPINFO, with the header followed directly by a two-colour
        /// table that is ignored at 32 bpp since ClrUsed is then 0.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BitmapInfo
        {
            public BitmapInfoHeader Header;
            public RgbQuad Colour0;
            public RgbQuad Colour1;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct BitmapInfoHeader
        {
            public uint Size;
            public int Width;
            public int Height;
            public ushort Planes;
            public ushort BitCount;
            public uint Compression;
            public uint SizeImage;
            public int XPelsPerMeter;
            public int YPelsPerMeter;
            public uint ClrUsed;
            public uint ClrImportant;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RgbQuad
        {
            /// <summary>
            /// The field order of blue, green, red and reserved matches the RGBQUAD layout that GDI
            /// reads.
            /// </summary>
            public byte Blue;
            public byte Green;
            public byte Red;
            public byte Reserved;
        }

        [DllImport("gdi32.dll")]
        private static extern int StretchDIBits(IntPtr hdc, int destinationX, int destinationY,
            int destinationWidth, int destinationHeight, int sourceX, int sourceY, int sourceWidth,
            int sourceHeight, IntPtr bits, ref BitmapInfo bitmapInfo, uint colorUse, uint rasterOperation);

        [DllImport("gdi32.dll")]
        private static extern int SetStretchBltMode(IntPtr hdc, int mode);

        [DllImport("gdi32.dll")]
        private static extern bool SetBrushOrgEx(IntPtr hdc, int x, int y, IntPtr previous);
    }
}
