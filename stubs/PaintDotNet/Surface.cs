// Stand-in for the host image editor's surface and pixel types, written from this plug-in's
// callers.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace PaintDotNet
{
    // A pixel laid out B, G, R, A in memory, as in a 32-bit ARGB bitmap row.
    [StructLayout(LayoutKind.Sequential)]
    public struct ColorBgra
    {
        public byte B, G, R, A;

        public uint Bgra
        {
            get { return (uint)(B | (G << 8) | (R << 16) | (A << 24)); }
        }

        // Luma with the weights 0.299 R, 0.587 G, 0.114 B.
        public byte GetIntensityByte()
        {
            return (byte)((7471 * B + 38470 * G + 19595 * R) >> 16);
        }
    }

    // Pixels in pinned memory, rows top down, so that bitmaps can alias them.
    public class Surface : IDisposable
    {
        private readonly ColorBgra[] pixels;
        private GCHandle handle;

        public Surface(int width, int height)
        {
            Width = width;
            Height = height;
            pixels = new ColorBgra[width * height];
            handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        }

        public int Width { get; }

        public int Height { get; }

        public Rectangle Bounds
        {
            get { return new Rectangle(0, 0, Width, Height); }
        }

        public ColorBgra this[int x, int y]
        {
            get { return pixels[y * Width + x]; }
            set { pixels[y * Width + x] = value; }
        }

        public void Clear()
        {
            Array.Clear(pixels, 0, pixels.Length);
        }

        // A bitmap over this surface's own memory: what is written through it reaches the pixels.
        public Bitmap CreateAliasedBitmap(Rectangle bounds, bool alpha)
        {
            IntPtr scan0 = handle.AddrOfPinnedObject() + (bounds.Y * Width + bounds.X) * 4;
            return new Bitmap(bounds.Width, bounds.Height, Width * 4,
                alpha ? PixelFormat.Format32bppArgb : PixelFormat.Format32bppRgb, scan0);
        }

        public void Dispose()
        {
            if (handle.IsAllocated)
            {
                handle.Free();
            }
        }
    }
}
