using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using PaintDotNet;

namespace PcxFileTypePlugin.Quantize
{
    /// <summary>
    /// Turns a picture into an 8-bit indexed bitmap, with an optional first pass that lets the
    /// subclass learn the picture's colours and optional error-diffusion dithering.
    /// </summary>
    internal abstract class Quantizer
    {
        private bool _singlePass;

        protected Quantizer(bool singlePass)
        {
            _singlePass = singlePass;
        }

        /// <summary>
        /// 0 for none up to 8 for the full Floyd-Steinberg error.
        /// </summary>
        public int DitherLevel { get; set; }

        public Bitmap Quantize(Image source)
        {
            int width = source.Width;
            int height = source.Height;
            Rectangle bounds = new Rectangle(0, 0, width, height);

            Bitmap sourceBitmap = source as Bitmap ?? new Bitmap(source);
            Bitmap output = new Bitmap(width, height, PixelFormat.Format8bppIndexed);

            BitmapData sourceData = sourceBitmap.LockBits(bounds, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                if (!_singlePass)
                {
                    FirstPass(sourceData, width, height);
                }

                output.Palette = GetPalette(output.Palette);
                SecondPass(sourceData, output, width, height, bounds);
            }
            finally
            {
                sourceBitmap.UnlockBits(sourceData);
            }

            return output;
        }

        private unsafe void FirstPass(BitmapData sourceData, int width, int height)
        {
            for (int y = 0; y < height; y++)
            {
                ColorBgra* pixel = (ColorBgra*)((byte*)sourceData.Scan0 + (long)y * sourceData.Stride);
                for (int x = 0; x < width; x++, pixel++)
                {
                    InitialQuantizePixel(pixel);
                }
            }
        }

        private unsafe void SecondPass(BitmapData sourceData, Bitmap output, int width, int height, Rectangle bounds)
        {
            Color[] entries = output.Palette.Entries;

            // Dithered colours are looked up among the entries that are not clear, so that an
            // opaque pixel never gets a clear entry.
            List<int> opaqueIndices = new List<int>();
            List<Color> opaqueColors = new List<Color>();
            for (int i = 0; i < entries.Length; i++)
            {
                if (entries[i].A != 0)
                {
                    opaqueIndices.Add(i);
                    opaqueColors.Add(entries[i]);
                }
            }
            PaletteTable table = new PaletteTable(opaqueColors.ToArray());
            bool dither = DitherLevel > 0 && opaqueColors.Count > 0;

            // The error carried to this row and the next, three channels a pixel, with one pixel
            // of margin on each side.
            int[] errorThisRow = new int[(width + 2) * 3];
            int[] errorNextRow = new int[(width + 2) * 3];
            int[] error = new int[3];

            BitmapData outputData = output.LockBits(bounds, ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
            try
            {
                for (int y = 0; y < height; y++)
                {
                    ColorBgra* pixel = (ColorBgra*)((byte*)sourceData.Scan0 + (long)y * sourceData.Stride);
                    byte* destination = (byte*)outputData.Scan0 + (long)y * outputData.Stride;

                    for (int x = 0; x < width; x++, pixel++, destination++)
                    {
                        if (!dither || (*pixel).A == 0)
                        {
                            *destination = QuantizePixel(pixel);
                            continue;
                        }

                        int e = (x + 1) * 3;
                        int r = Clamp((*pixel).R + errorThisRow[e] / 16);
                        int g = Clamp((*pixel).G + errorThisRow[e + 1] / 16);
                        int b = Clamp((*pixel).B + errorThisRow[e + 2] / 16);

                        int found = table.FindClosestPaletteIndex(Color.FromArgb(r, g, b));
                        Color chosen = opaqueColors[found];
                        *destination = (byte)opaqueIndices[found];

                        error[0] = r - chosen.R;
                        error[1] = g - chosen.G;
                        error[2] = b - chosen.B;
                        for (int c = 0; c < 3; c++)
                        {
                            // Floyd-Steinberg weights in sixteenths, scaled by DitherLevel / 8.
                            int scaled = error[c] * DitherLevel;
                            errorThisRow[e + 3 + c] += scaled * 7 / 8;
                            errorNextRow[e - 3 + c] += scaled * 3 / 8;
                            errorNextRow[e + c] += scaled * 5 / 8;
                            errorNextRow[e + 3 + c] += scaled / 8;
                        }
                    }

                    int[] swap = errorThisRow;
                    errorThisRow = errorNextRow;
                    errorNextRow = swap;
                    Array.Clear(errorNextRow, 0, errorNextRow.Length);
                }
            }
            finally
            {
                output.UnlockBits(outputData);
            }
        }

        private static int Clamp(int value)
        {
            return value < 0 ? 0 : (value > 255 ? 255 : value);
        }

        protected unsafe virtual void InitialQuantizePixel(ColorBgra* pixel)
        {
        }

        protected unsafe abstract byte QuantizePixel(ColorBgra* pixel);

        protected abstract ColorPalette GetPalette(ColorPalette original);
    }
}
