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
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    bitmap.SetPixel(x, y, pixel(x, y));
                }
            }
            return bitmap;
        }

        private static byte[] Indices(Bitmap indexed)
        {
            var rect = new Rectangle(0, 0, indexed.Width, indexed.Height);
            BitmapData data = indexed.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format8bppIndexed);
            var indices = new byte[indexed.Width * indexed.Height];
            for (int y = 0; y < indexed.Height; y++)
            {
                Marshal.Copy(data.Scan0 + y * data.Stride, indices, y * indexed.Width, indexed.Width);
            }
            indexed.UnlockBits(data);
            return indices;
        }

        private static Color Gradient(int x, int y)
        {
            return Color.FromArgb(x * 4, y * 4, 255 - x * 2);
        }

        [Fact]
        public void OctreeKeepsAFewColoursExactlyAndGivesClearPixelsTheirOwnIndex()
        {
            Color[] colors = { Color.FromArgb(200, 10, 30), Color.FromArgb(0, 128, 255), Color.FromArgb(7, 7, 7), Color.FromArgb(0, 0, 0, 0) };
            Bitmap picture = Picture(4, 4, (x, y) => colors[(x + y) % 4]);

            Bitmap result = new OctreeQuantizer(255, 8).Quantize(picture);

            Assert.Equal(PixelFormat.Format8bppIndexed, result.PixelFormat);
            Color[] palette = result.Palette.Entries;
            byte[] indices = Indices(result);
            for (int i = 0; i < indices.Length; i++)
            {
                Color expected = colors[(i % 4 + i / 4) % 4];
                if (expected.A == 0)
                {
                    Assert.Equal(255, indices[i]);
                    Assert.Equal(0, palette[255].A);
                }
                else
                {
                    Assert.Equal(expected.ToArgb(), palette[indices[i]].ToArgb());
                }
            }
        }

        [Fact]
        public void OctreeReducesManyColoursToCloseOnes()
        {
            Bitmap picture = Picture(64, 64, Gradient);

            Bitmap result = new OctreeQuantizer(255, 8).Quantize(picture);

            Color[] palette = result.Palette.Entries;
            Assert.True(palette.Count(c => c.A != 0) <= 255);
            byte[] indices = Indices(result);
            for (int i = 0; i < indices.Length; i++)
            {
                Color expected = Gradient(i % 64, i / 64);
                Color actual = palette[indices[i]];
                Assert.Equal(255, actual.A);
                Assert.InRange(Math.Abs(actual.R - expected.R) + Math.Abs(actual.G - expected.G) + Math.Abs(actual.B - expected.B), 0, 40);
            }
        }

        [Fact]
        public void DitherChangesIndicesButNeverPicksAClearEntry()
        {
            Bitmap picture = Picture(64, 64, Gradient);

            byte[] plain = Indices(new OctreeQuantizer(255, 8).Quantize(picture));
            Bitmap dithered = new OctreeQuantizer(255, 8) { DitherLevel = 8 }.Quantize(picture);

            Assert.NotEqual(plain, Indices(dithered));
            Color[] palette = dithered.Palette.Entries;
            Assert.All(Indices(dithered), i => Assert.Equal(255, palette[i].A));
        }

        [Fact]
        public void PaletteQuantizerMatchesClearAndNearestColours()
        {
            var palette = new List<Color> { Color.Red, Color.FromArgb(0, 1, 2, 3), Color.Blue };
            Bitmap picture = Picture(3, 1, (x, y) => new[] { Color.FromArgb(0, 9, 9, 9), Color.FromArgb(250, 20, 10), Color.FromArgb(10, 0, 200) }[x]);

            Bitmap result = new PaletteQuantizer(palette).Quantize(picture);

            Assert.Equal(new byte[] { 1, 0, 2 }, Indices(result));
            Assert.Equal(Color.Blue.ToArgb(), result.Palette.Entries[2].ToArgb());
        }
    }
}
