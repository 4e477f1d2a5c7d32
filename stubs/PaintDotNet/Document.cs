// Stand-in for the host image editor's document, layer and render API, written from this
// plug-in's callers.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace PaintDotNet
{
    public class Document
    {
        public Document(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }

        public int Height { get; }

        public List<Layer> Layers { get; } = new List<Layer>();

        // Flattens the visible layers, bottom first, onto the args' surface.
        public void Render(RenderArgs args, bool clearBackground)
        {
            if (clearBackground)
            {
                args.Surface.Clear();
            }

            foreach (Layer layer in Layers)
            {
                if (layer.Visible)
                {
                    layer.Render(args, args.Surface.Bounds);
                }
            }
        }
    }

    public abstract class Layer
    {
        public string Name { get; set; }

        public bool Visible { get; set; } = true;

        public abstract void Render(RenderArgs args, Rectangle roi);

        /// <summary>
        /// The layer starts with every pixel zero (clear) and no name in this stub, whereas
        /// Paint.NET fills a background layer with white.
        /// </summary>
        public static BitmapLayer CreateBackgroundLayer(int width, int height)
        {
            return new BitmapLayer(width, height);
        }
    }

    public class BitmapLayer : Layer
    {
        public BitmapLayer(int width, int height)
        {
            Surface = new Surface(width, height);
        }

        public Surface Surface { get; }

        // Blends this layer over the args' surface inside roi with normal (straight) alpha.
        public override void Render(RenderArgs args, Rectangle roi)
        {
            Surface target = args.Surface;
            roi.Intersect(Surface.Bounds);
            roi.Intersect(target.Bounds);

            for (int y = roi.Top; y < roi.Bottom; y++)
            {
                for (int x = roi.Left; x < roi.Right; x++)
                {
                    ColorBgra src = Surface[x, y];
                    ColorBgra dst = target[x, y];
                    // Both weights scaled to 255 * 255.
                    int srcWeight = src.A * 255;
                    int dstWeight = dst.A * (255 - src.A);
                    int total = Math.Max(srcWeight + dstWeight, 1);
                    target[x, y] = new ColorBgra
                    {
                        B = (byte)((src.B * srcWeight + dst.B * dstWeight) / total),
                        G = (byte)((src.G * srcWeight + dst.G * dstWeight) / total),
                        R = (byte)((src.R * srcWeight + dst.R * dstWeight) / total),
                        A = (byte)((srcWeight + dstWeight + 127) / 255)
                    };
                }
            }
        }
    }

    public class RenderArgs : IDisposable
    {
        public RenderArgs(Surface surface)
        {
            Surface = surface;
        }

        public Surface Surface { get; }

        public void Dispose()
        {
        }
    }
}
