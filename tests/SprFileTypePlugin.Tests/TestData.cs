using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PaintDotNet;
using SprFileTypePlugin;

namespace SprFileTypePlugin.Tests
{
    /// <summary>
    /// Sprites built from bytes, pictures built from pixels, and the file type as the host finds it.
    /// </summary>
    internal static class TestData
    {
        public static readonly ColorBgra Red = Rgb(255, 0, 0);
        public static readonly ColorBgra Green = Rgb(0, 255, 0);
        public static readonly ColorBgra Blue = Rgb(0, 0, 255);
        public static readonly ColorBgra White = Rgb(255, 255, 255);
        public static readonly ColorBgra Clear = new ColorBgra();

        public static FileType SpriteFileType
        {
            get { return new SPRFileTypes().GetFileTypeInstances().Single(t => t.Extensions.Contains(".spr")); }
        }

        public static ColorBgra Rgb(byte r, byte g, byte b, byte a = 255)
        {
            return new ColorBgra { R = r, G = g, B = b, A = a };
        }

        /// <summary>
        /// An IDSP sprite with a 1x1 header size and the palette red, green, blue, white.
        /// </summary>
        public static byte[] Sprite(int format, params byte[][] frames)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write(0x50534449);
            writer.Write(2);
            writer.Write(2);
            writer.Write(format);
            writer.Write(1.0f);
            writer.Write(1);
            writer.Write(1);
            writer.Write(frames.Length);
            writer.Write(0);
            writer.Write(1);
            writer.Write((ushort)4);
            writer.Write(new byte[] { 255, 0, 0, 0, 255, 0, 0, 0, 255, 255, 255, 255 });
            foreach (byte[] frame in frames)
            {
                writer.Write(frame);
            }
            return stream.ToArray();
        }

        public static byte[] Single(int width, int height, params byte[] indices)
        {
            return BitConverter.GetBytes(0).Concat(Frame(width, height, indices)).ToArray();
        }

        public static byte[] Group(params byte[][] frames)
        {
            var bytes = new List<byte>(BitConverter.GetBytes(1));
            bytes.AddRange(BitConverter.GetBytes(frames.Length));
            bytes.AddRange(frames.SelectMany(f => BitConverter.GetBytes(0.1f)));
            bytes.AddRange(frames.SelectMany(f => f));
            return bytes.ToArray();
        }

        public static byte[] Frame(int width, int height, params byte[] indices)
        {
            return new[] { -width / 2, height / 2, width, height }.SelectMany(BitConverter.GetBytes).Concat(indices).ToArray();
        }

        public static BitmapLayer Layer(int width, int height, Func<int, int, ColorBgra> pixel)
        {
            BitmapLayer layer = PaintDotNet.Layer.CreateBackgroundLayer(width, height);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    layer.Surface[x, y] = pixel(x, y);
                }
            }
            return layer;
        }

        public static Document Picture(params BitmapLayer[] layers)
        {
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
            using (var scratch = new Surface(document.Width, document.Height))
            {
                SpriteFileType.Save(document, output, token, scratch, (s, e) =>
                {
                    lock (output)
                    {
                        progress?.Add(e.Percent);
                    }
                });
            }
            return output.ToArray();
        }

        public static Document Load(byte[] sprite)
        {
            return SpriteFileType.Load(new MemoryStream(sprite));
        }

        public static Surface SurfaceOf(Document document, int layer)
        {
            return ((BitmapLayer)document.Layers[layer]).Surface;
        }

        public static IEnumerable<uint> Pixels(Surface surface)
        {
            for (int y = 0; y < surface.Height; y++)
            {
                for (int x = 0; x < surface.Width; x++)
                {
                    yield return surface[x, y].Bgra;
                }
            }
        }
    }
}
