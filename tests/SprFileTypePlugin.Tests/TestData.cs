/*
 * Builds sprite byte streams and Paint.NET documents for the plugin tests, and passes them through
 * the registered sprite file type. Sprite writes a fixed header and a four-colour palette, then
 * appends frame records made by Single or Group, each of which wraps Frame. Save and Load go
 * through SpriteFileType, and Pixels flattens a layer or surface into row-major packed BGRA values
 * for comparison.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PaintDotNet;

namespace SprFileTypePlugin.Tests
{
    internal static class TestData
    {
        public static readonly ColorBgra Red = Rgb(255, 0, 0);
        public static readonly ColorBgra Green = Rgb(0, 255, 0);
        public static readonly ColorBgra Blue = Rgb(0, 0, 255);
        public static readonly ColorBgra White = Rgb(255, 255, 255);
        public static readonly ColorBgra Clear = new ColorBgra();

        public static FileType SpriteFileType
        {
            // Throws unless exactly one file type from the plugin lists the .spr extension; each
            // access builds a new instance.
            get { return new SPRFileTypes().GetFileTypeInstances().Single(t => t.Extensions.Contains(".spr")); }
        }

        public static ColorBgra Rgb(byte r, byte g, byte b, byte a = 255)
        {
            return new ColorBgra { R = r, G = g, B = b, A = a };
        }

        // An IDSP sprite with a 1x1 header size and the palette red, green, blue, white.
        public static byte[] Sprite(int format, params byte[][] frames)
        {
            // Ten 32-bit header fields; the eighth is the frame count, taken from the number of
            // frame records passed in.
            var header = new[] { 0x50534449, 2, 2, format, 0x3F800000, 1, 1, frames.Length, 0, 1 };
            // The header is followed by a two-byte little-endian colour count of 4, then four RGB
            // triples, then the frame records as given.
            return header.SelectMany(BitConverter.GetBytes).Concat(new byte[] { 4, 0, 255, 0, 0, 0, 255, 0, 0, 0, 255, 255, 255, 255 })
                .Concat(frames.SelectMany(f => f)).ToArray();
        }

        public static byte[] Single(int width, int height, params byte[] indices)
        {
            // A leading 0 marks a single-frame record.
            return BitConverter.GetBytes(0).Concat(Frame(width, height, indices)).ToArray();
        }

        public static byte[] Group(params byte[][] frames)
        {
            // A leading 1 marks a group; it is followed by the frame count, one 0.1 float per
            // frame, and then the frames.
            return new[] { 1, frames.Length }.SelectMany(BitConverter.GetBytes)
                .Concat(frames.SelectMany(f => BitConverter.GetBytes(0.1f))).Concat(frames.SelectMany(f => f)).ToArray();
        }

        public static byte[] Frame(int width, int height, params byte[] indices)
        {
            // The origin is -width/2 and height/2 with integer division, so a 3x3 frame gets -1
            // and 1; the indices are not checked, so their count should equal width times height.
            return new[] { -width / 2, height / 2, width, height }.SelectMany(BitConverter.GetBytes).Concat(indices).ToArray();
        }

        public static BitmapLayer Layer(int width, int height, Func<int, int, ColorBgra> pixel)
        {
            BitmapLayer layer = PaintDotNet.Layer.CreateBackgroundLayer(width, height);
            for (int i = 0; i < width * height; i++)
            {
                // Row-major fill: with width 3, i = 4 sets the pixel at x 1, y 1.
                layer.Surface[i % width, i / width] = pixel(i % width, i / width);
            }
            return layer;
        }

        public static Document Picture(params BitmapLayer[] layers)
        {
            // Needs at least one layer; the document takes the first layer's size.
            var document = new Document(layers[0].Surface.Width, layers[0].Surface.Height);
            document.Layers.AddRange(layers);
            return document;
        }

        public static SprSaveConfigToken DefaultToken()
        {
            return (SprSaveConfigToken)SpriteFileType.CreateDefaultSaveConfigToken();
        }

        public static byte[] Save(Document document, SaveConfigToken token, List<double> progress = null)
        {
            var output = new MemoryStream();
            // The scratch surface matches the document size; without a progress list the callback
            // does nothing.
            SpriteFileType.Save(document, output, token, new Surface(document.Width, document.Height), (s, e) => progress?.Add(e.Percent));
            return output.ToArray();
        }

        public static Document Load(byte[] sprite)
        {
            return SpriteFileType.Load(new MemoryStream(sprite));
        }

        public static uint[] Pixels(Document document, int layer)
        {
            return Pixels(((BitmapLayer)document.Layers[layer]).Surface);
        }

        public static uint[] Pixels(Surface surface)
        {
            return Enumerable.Range(0, surface.Width * surface.Height).Select(i => surface[i % surface.Width, i / surface.Width].Bgra).ToArray();
        }
    }
}
