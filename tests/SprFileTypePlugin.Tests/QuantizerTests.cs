/*
 * Runs the quantizers on small generated pictures and compares, pixel by pixel, the palette colour
 * that each output index names.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using PcxFileTypePlugin.Quantize;
using Xunit;

namespace SprFileTypePlugin.Tests
{
    public class QuantizerTests
    {
        private static Bitmap Picture(int width, int height, Func<int, int, Color> pixel)
        {
            var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            for (int i = 0; i < width * height; i++)
            {
                bitmap.SetPixel(i % width, i / width, pixel(i % width, i / width));
            }
            return bitmap;
        }

        private static Color[] Entries(Bitmap indexed)
        {
            var data = indexed.LockBits(new Rectangle(0, 0, indexed.Width, indexed.Height), ImageLockMode.ReadOnly, PixelFormat.Format8bppIndexed);
            Color[] palette = indexed.Palette.Entries;
            Color[] entries = Enumerable.Range(0, indexed.Width * indexed.Height)
                .Select(i => palette[Marshal.ReadByte(data.Scan0, i / indexed.Width * data.Stride + i % indexed.Width)]).ToArray();
            indexed.UnlockBits(data);
            return entries;
        }

        private static Color Gradient(int x, int y)
        {
            // Red and green are 4x and 4y, so every pixel of a 64x64 picture gets its own colour,
            // and all channels stay within 0 to 252.
            return Color.FromArgb(x * 4, y * 4, (x + y) * 2);
        }

        [Fact]
        public void OctreeKeepsAFewColoursExactlyAndGivesClearPixelsTheirOwnIndex()
        {
            Color[] colors = { Color.FromArgb(200, 10, 30), Color.FromArgb(0, 128, 255), Color.FromArgb(7, 7, 7), Color.FromArgb(0, 0, 0, 0) };
            // Three opaque colours fit well within 255 leaves, so none is folded and each comes
            // back exactly. The clear pixel gets index 255, the entry checked to be clear.
            Bitmap result = new OctreeQuantizer(255, 8).Quantize(Picture(4, 4, (x, y) => colors[(x + y) % 4]));

            Assert.Equal(Enumerable.Range(0, 16).Select(i => colors[(i % 4 + i / 4) % 4].ToArgb()), Entries(result).Select(c => c.ToArgb()));
            Assert.Equal(0, result.Palette.Entries[255].A);
        }

        [Fact]
        public void OctreeReducesManyColoursCloselyAndDithersWithoutClearEntries()
        {
            Bitmap picture = Picture(64, 64, Gradient);

            // 4096 distinct colours force folding, and each pixel must still land within a summed
            // channel error of 48.
            Bitmap plain = new OctreeQuantizer(255, 8).Quantize(picture);
            Color[] dithered = Entries(new OctreeQuantizer(255, 8) { DitherLevel = 8 }.Quantize(picture));

            Assert.True(plain.Palette.Entries.Count(c => c.A != 0) <= 255);
            Color[] entries = Entries(plain);
            for (int i = 0; i < entries.Length; i++)
            {
                Color expected = Gradient(i % 64, i / 64);
                Assert.Equal(255, entries[i].A);
                Assert.InRange(Math.Abs(entries[i].R - expected.R) + Math.Abs(entries[i].G - expected.G) + Math.Abs(entries[i].B - expected.B), 0, 48);
            }
            Assert.NotEqual(entries, dithered);
            // Dithered lookups are confined to the opaque entries, so no dithered pixel picks the
            // clear one.
            Assert.All(dithered, c => Assert.Equal(255, c.A));
        }

        [Fact]
        public void PaletteQuantizerMatchesClearAndNearestColours()
        {
            var palette = new List<Color> { Color.Red, Color.FromArgb(0, 1, 2, 3), Color.Blue };
            Bitmap picture = Picture(3, 1, (x, y) => new[] { Color.FromArgb(0, 9, 9, 9), Color.FromArgb(250, 20, 10), Color.FromArgb(10, 0, 200) }[x]);

            Color[] entries = Entries(new PaletteQuantizer(palette).Quantize(picture));

            // The clear source pixel takes the clear entry, and each opaque one takes the palette
            // colour closest to it.
            Assert.Equal(new[] { palette[1], palette[0], palette[2] }.Select(c => c.ToArgb()), entries.Select(c => c.ToArgb()));
        }
    }
}
