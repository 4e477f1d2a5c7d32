/*
 * Maps each pixel to the index of the closest color in a fixed palette given at construction.
 * QuantizePixel scans the palette once per distinct packed BGRA value and caches the chosen index
 * in a dictionary, so repeated colors are looked up directly. GetPalette writes the same fixed
 * colors into the output palette, so the indices it returns line up with those entries.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using PaintDotNet;

namespace PcxFileTypePlugin.Quantize
{
    /// <summary>
    /// A quantizer for a fixed palette
    /// </summary>
    internal class PaletteQuantizer
        : Quantizer
    {
        // since we have a fixed palette, it's quicker to cache the colors when we match them
        private Dictionary<uint, byte> _colorMap;
        private Color[] _colors;

        /// <summary>
        /// Creates a new quantizer with the given palette
        /// </summary>
        public PaletteQuantizer(List<Color> palette)
            : base(true)
        {
            _colorMap = new Dictionary<uint, byte>();
            _colors = new Color[palette.Count];
            // The colors are copied into an array, so later changes to the caller's list do not
            // change matching.
            palette.CopyTo(_colors);
        }

        protected override unsafe byte QuantizePixel(ColorBgra* pixel)
        {
            byte i = 0;

            uint c = (*pixel).Bgra;
            // The cache key is the whole packed BGRA value, alpha included, so two pixels that
            // differ only in alpha are matched and cached separately.
            if (_colorMap.ContainsKey(c))
            {
                i = _colorMap[c];
            }
            else
            {
                // search through each color in the palette to find the closest match
                if ((*pixel).A == 0)
                {
                    // special case for transparency
                    for (int j = 0; j < _colors.Length; ++j)
                    {
                        // A fully transparent pixel takes the first palette entry whose alpha is
                        // 0; if there is none, the index stays 0.
                        if (_colors[j].A == 0)
                        {
                            i = (byte)j;
                            break;
                        }
                    }
                }
                else
                {
                    int closest = Int32.MaxValue;

                    int r = (*pixel).R;
                    int g = (*pixel).G;
                    int b = (*pixel).B;

                    for (int j = 0; j < _colors.Length; ++j)
                    {
                        Color entry = _colors[j];
                        int dr = entry.R - r;
                        int dg = entry.G - g;
                        int db = entry.B - b;
                        // Squared RGB distance with alpha ignored, e.g. pixel (10,20,30) against
                        // entry (13,16,30) gives 9+16+0=25. The strict < keeps the earliest entry
                        // on ties, and a distance of 0 ends the scan early.
                        int distance = (dr * dr) + (dg * dg) + (db * db);
                        if (distance < closest)
                        {
                            i = (byte)j;
                            closest = distance;

                            if (distance == 0)
                            {
                                break;
                            }
                        }
                    }
                }

                // Every miss is stored, so the cache grows by one entry per distinct input color.
                _colorMap.Add(c, i);
            }

            return i;
        }

        protected override ColorPalette GetPalette(ColorPalette palette)
        {
            for (int i = 0; i < _colors.Length; ++i)
            {
                palette.Entries[i] = _colors[i];
            }

            // Slots past the fixed palette are padded with Color.Transparent, e.g. a 16-color
            // palette in a 256-entry ColorPalette leaves entries 16 to 255 transparent; the first
            // loop needs palette.Entries to hold at least _colors.Length entries.
            for (int i = _colors.Length; i < palette.Entries.Length; ++i)
            {
                palette.Entries[i] = Color.Transparent;
            }

            return palette;
        }
    }
}
