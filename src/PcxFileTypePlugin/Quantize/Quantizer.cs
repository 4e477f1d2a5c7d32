/*
 * Quantize locks the source as 32-bit ARGB and reads it as ColorBgra, whose B, G, R, A order
 * matches those rows. Unless the subclass asked for a single pass, InitialQuantizePixel sees every
 * pixel first. GetPalette then receives the output's palette and returns the one to store. A
 * second pass writes one index per pixel, taken either from QuantizePixel or, when dithering, from
 * the opaque entry nearest the pixel plus its carried error.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using PaintDotNet;

namespace PcxFileTypePlugin.Quantize
{
    // Turns a picture into an 8-bit indexed bitmap, optionally dithered.
    internal abstract class Quantizer
    {
        private bool _singlePass;

        protected Quantizer(bool singlePass)
        {
            _singlePass = singlePass;
        }

        // 0 for none up to 8 for the full Floyd-Steinberg error.
        public int DitherLevel { get; set; }

        public unsafe Bitmap Quantize(Image source)
        {
            int width = source.Width;
            int height = source.Height;
            Rectangle bounds = new Rectangle(0, 0, width, height);
            // A source that is not a Bitmap is copied into one so that its bits can be locked.
            Bitmap sourceBitmap = source as Bitmap ?? new Bitmap(source);
            Bitmap output = new Bitmap(width, height, PixelFormat.Format8bppIndexed);
            BitmapData sourceData = sourceBitmap.LockBits(bounds, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);

            for (int y = 0; y < height && !_singlePass; y++)
            {
                ColorBgra* pixel = (ColorBgra*)(sourceData.Scan0 + y * sourceData.Stride);
                for (int x = 0; x < width; x++)
                {
                    InitialQuantizePixel(pixel + x);
                }
            }

            // Bitmap.Palette hands out a copy, so the filled palette takes effect only when it is
            // assigned back.
            output.Palette = GetPalette(output.Palette);

            // Dithered colours are looked up among the opaque entries alone.
            Color[] entries = output.Palette.Entries;
            List<int> opaqueIndices = new List<int>();
            for (int i = 0; i < entries.Length; i++)
            {
                if (entries[i].A != 0)
                {
                    opaqueIndices.Add(i);
                }
            }
            PaletteTable table = new PaletteTable(opaqueIndices.ConvertAll(i => entries[i]).ToArray());
            // With no opaque entry there would be nothing to look up, so dithering is switched
            // off.
            bool dither = DitherLevel > 0 && opaqueIndices.Count > 0;

            // The error carried to this row and the next, with a pixel of margin on each side.
            int[] errorThisRow = new int[(width + 2) * 3];
            int[] errorNextRow = new int[(width + 2) * 3];
            int[] wanted = new int[3];
            int[] got = new int[3];

            BitmapData outputData = output.LockBits(bounds, ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
            for (int y = 0; y < height; y++)
            {
                ColorBgra* pixel = (ColorBgra*)(sourceData.Scan0 + y * sourceData.Stride);
                byte* destination = (byte*)(outputData.Scan0 + y * outputData.Stride);

                for (int x = 0; x < width; x++, pixel++, destination++)
                {
                    // Clear pixels go to QuantizePixel undithered; they spread no error, and any
                    // error carried onto them is dropped.
                    if (!dither || (*pixel).A == 0)
                    {
                        *destination = QuantizePixel(pixel);
                        continue;
                    }

                    // The margin shifts x by one, so x = -1 and x = width land in slots that
                    // absorb error spread past either edge.
                    int e = (x + 1) * 3;
                    // Error is stored sixteen times too large and divided here. With DitherLevel 8
                    // and a red difference of 32, scaled is 256, the right neighbour gets 224, and
                    // it adds 224 / 16 = 14, which is 7/16 of 32.
                    wanted[0] = Clamp((*pixel).R + errorThisRow[e] / 16);
                    wanted[1] = Clamp((*pixel).G + errorThisRow[e + 1] / 16);
                    wanted[2] = Clamp((*pixel).B + errorThisRow[e + 2] / 16);

                    int index = opaqueIndices[table.FindClosestPaletteIndex(Color.FromArgb(wanted[0], wanted[1], wanted[2]))];
                    *destination = (byte)index;
                    got[0] = entries[index].R;
                    got[1] = entries[index].G;
                    got[2] = entries[index].B;
                    for (int c = 0; c < 3; c++)
                    {
                        // Floyd-Steinberg weights in sixteenths, scaled by DitherLevel / 8.
                        int scaled = (wanted[c] - got[c]) * DitherLevel;
                        errorThisRow[e + 3 + c] += scaled * 7 / 8;
                        errorNextRow[e - 3 + c] += scaled * 3 / 8;
                        errorNextRow[e + c] += scaled * 5 / 8;
                        errorNextRow[e + 3 + c] += scaled / 8;
                    }
                }

                int[] swap = errorThisRow;
                errorThisRow = errorNextRow;
                errorNextRow = swap;
                // The array that held this row's error is reused for the row after next, so it
                // must be emptied or old error would be added in again.
                Array.Clear(errorNextRow, 0, errorNextRow.Length);
            }

            output.UnlockBits(outputData);
            sourceBitmap.UnlockBits(sourceData);
            return output;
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
