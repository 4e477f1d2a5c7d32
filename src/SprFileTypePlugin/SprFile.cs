/*
 * Reads and writes Half-Life version-2 sprite files for Paint.NET. Save writes the header, then
 * takes one of two paths. Either it quantizes each selected layer in parallel and remaps every
 * frame onto one palette, taken from a chosen frame or from all frames stitched together, or it
 * quantizes the flattened image as a single frame. Palettes and pixel indices come from saving
 * each quantized bitmap as an in-memory BMP and reading its header, colour table and bottom-up
 * rows. Load scans all frames once to find the largest size, rewinds, and builds one layer per
 * frame, with alpha derived from the texture format.
 */
using PaintDotNet;
using PaintDotNet.Data;
using PcxFileTypePlugin.Quantize;
using System;
using System.Drawing;
using System.Linq;
using System.Drawing.Imaging;
using System.IO;
using PaintDotNet.IO;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SprFileTypePlugin
{
    internal class SprFile
    {
        /// <summary>
        /// Values are written to and read from the header as 32-bit integers. Count and None act as
        /// the bounds checked in the token's Validate.
        /// </summary>
        public enum SpriteType
        {
            SpriteTypeVPParallelUpright = 0,
            SpriteTypeFacingUpright = 1,
            SpriteTypeVPParallel = 2,
            SpriteTypeOriented = 3,
            SpriteTypeVPParallelOriented = 4,
            SpriteTypeCount = 5,

            SpriteTypeNone = -1,
        };

        public enum TextureFormat
        {
            TextureFormatNormal = 0,
            TextureFormatAdditive = 1,
            TextureFormatIndexAlpha = 2,
            TextureFormatAlphaTest = 3,
            TextureFormatCount = 4,

            TextureFormatNone = -1,
        };

        /// <summary>
        /// The subset of the save token that Save reads through options; the boolean choices are
        /// read from the token directly.
        /// </summary>
        public struct CreateOptions
        {
            public TextureFormat eTextureFormat;
            public SpriteType eSpriteType;
            public uint uiPallateIndex;
            public byte btTransparent;
            public byte btDisher;
        }

        public void Save(Stream output, Document input, SprSaveConfigToken token, Surface scratchSurface, ProgressEventHandler callback)
        {
            var options = token.GetCreateOptions();

            // Header fields in order: the magic value Load checks, version 2, sprite type and
            // texture format.
            output.WriteInt32(0x50534449);
            output.WriteInt32(2);
            output.WriteInt32((int)options.eSpriteType);
            output.WriteInt32((int)options.eTextureFormat);

            // Every frame is written at the full document size, so these are also the per-frame
            // dimensions.
            short maxWidth = (short)input.Width;
            short maxHeight = (short)input.Height;            
            List<Layer> layers = new List<Layer>();

            foreach(Layer layer in input.Layers)
            {
                // With bOnlyActiveLayers set, only visible layers are kept; otherwise every layer
                // is kept, hidden or not.
                if (!token.bOnlyActiveLayers || layer.Visible)
                {
                    layers.Add(layer);
                }
            }

            // The bounding radius is the distance from the centre to a corner, using integer
            // halves: for 64x32 it is sqrt(32*32+16*16), about 35.78. The float's bits are stored
            // unchanged as an int.
            byte[] radTemp = BitConverter.GetBytes((float)Math.Sqrt((maxWidth / 2) * (maxWidth / 2) + (maxHeight / 2) * (maxHeight / 2)));

            output.WriteInt32(BitConverter.ToInt32(radTemp, 0));
            output.WriteInt32(maxWidth);
            output.WriteInt32(maxHeight);
            // Frame count, then two fields written as 0 and 1, which Load skips over.
            output.WriteInt32(token.bAnimateLayers ? layers.Count : 1);
            output.WriteInt32(0);
            output.WriteInt32(1);
                      
            // With animation off, or with fewer than two layers, the else branch writes the
            // flattened image as one frame.
            if (token.bAnimateLayers && layers.Count > 1)
            {
                var frames = new Bitmap[layers.Count];
                var transMask = new bool[layers.Count][];

                int iterNum = 0;

                // Each iteration touches only its own slot of frames and transMask, so the layers
                // can be rendered and quantized concurrently.
                Parallel.For(0, layers.Count, (i) =>
                {
                    var quantizer = new OctreeQuantizer(255, 8) { DitherLevel = options.btDisher };

                    using (Surface bmp = new Surface(input.Width, input.Height))
                    {
                        using (var ra = new RenderArgs(bmp))
                        {
                            // Each layer is rendered alone onto a blank, document-sized surface.
                            layers[i].Render(ra, new Rectangle(0, 0, input.Width, input.Height));
                        }

                        var quantizingBitmap = bmp.CreateAliasedBitmap(bmp.Bounds, true);
                        // Locked for writing, so the mask and fill helpers can read and edit the
                        // 32-bit pixels in place before quantizing.
                        var data = quantizingBitmap.LockBits(new Rectangle(0, 0, maxWidth, maxHeight), ImageLockMode.ReadWrite, quantizingBitmap.PixelFormat);
                        
                        // Alpha-test keeps a mask of pixels at or below the threshold and leaves
                        // their colours alone. Other formats instead turn fully transparent pixels
                        // opaque black.
                        transMask[i] = options.eTextureFormat == TextureFormat.TextureFormatAlphaTest ? CreateTransparentMask(maxWidth, maxHeight, data, options.btTransparent) : null;
                        if (options.eTextureFormat != TextureFormat.TextureFormatAlphaTest)
                        {
                            FillTransparentPixels(maxWidth, maxHeight, data);
                        }

                        quantizingBitmap.UnlockBits(data);

                        frames[i] = quantizer.Quantize(quantizingBitmap);   
                        quantizingBitmap.Dispose();

                        // The lock serializes iterNum and the callbacks. Reported progress runs
                        // from 0 up to (n-1)/n, and 100 is sent after writing.
                        lock (frames)
                        {
                            callback(this, new ProgressEventArgs(((double)iterNum / layers.Count) * 100));
                            iterNum++;
                        }
                    }
                });                             

                // Picks the frame that supplies the palette when it is not shared. The index is
                // clamped, so 7 with 3 layers picks frame 2.
                int id = (int)Math.Max(0, Math.Min(layers.Count - 1, options.uiPallateIndex));

                byte[] def;
                byte[] precolors;

                // Common palette: all frames are drawn side by side into one strip and quantized
                // again, so the palette reflects every frame. precolors then holds the strip's
                // indices.
                if (token.bCommonPellate)
                {
                    var whole = new Bitmap(maxWidth * layers.Count, maxHeight);
                    var g_whole = Graphics.FromImage(whole);

                    for (int i = 0; i < layers.Count; i++)
                    {
                        g_whole.DrawImage(frames[i], new Point(i * maxWidth, 0));
                    }

                    var quantized_w = new OctreeQuantizer(255, 8) { DitherLevel = options.btDisher }.Quantize(whole);
                    byte[] rawTemp_w = ImageToBmpBytes(quantized_w);
                    g_whole.Dispose();
                    whole.Dispose();
                    quantized_w.Dispose();

                    // Offset 46 holds the colour count. A count of 0 or above 256 cannot be stored
                    // as a sprite palette, so the save stops with FormatException.
                    int paletteSize_w = BitConverter.ToInt32(rawTemp_w, 46);
                    if (paletteSize_w == 0 || paletteSize_w > 256)
                    {
                        throw new FormatException("Unsupported palette size");
                    }

                    def = CreatePalette(rawTemp_w, paletteSize_w);
                    precolors = CreateColors(rawTemp_w, maxWidth * layers.Count, maxHeight);
                }
                else
                {
                    // Otherwise the chosen frame's own palette and indices are used directly.
                    byte[] rawTemp_def = ImageToBmpBytes(frames[id]);

                    int paletteSize_def = BitConverter.ToInt32(rawTemp_def, 46);
                    if (paletteSize_def == 0 || paletteSize_def > 256)
                    {
                        throw new FormatException("Unsupported palette size");
                    }

                    def = CreatePalette(rawTemp_def, paletteSize_def);
                    precolors = CreateColors(rawTemp_def, maxWidth, maxHeight);
                }                
                              
                // Highest palette index that any pixel uses; entries past it are dropped unless a
                // full palette is requested.
                var maxUsedIndex = precolors.Max();

                int paletteSize = UsedPaletteSize(maxUsedIndex, options.eTextureFormat);
                if (token.bFullPellate && paletteSize < 256)
                {
                    paletteSize = 256;
                }
                // Palette: a 16-bit entry count followed by three RGB bytes per entry.
                output.WriteInt16((short)paletteSize);

                output.Write(def, 0, paletteSize * 3);

                for (int i = 0; i < layers.Count; i++)
                {
                    // The palette frame already indexes def, so its indices are written as they
                    // are. Every other frame is remapped, and so is every frame when the palette
                    // is shared.
                    if (i == id && !token.bCommonPellate)
                    {
                        if (options.eTextureFormat == TextureFormat.TextureFormatAlphaTest)
                        {
                            for (int j = 0; j < precolors.Length; j++)
                            {
                                // Masked pixels take the last palette entry, which Load reads as
                                // fully transparent.
                                if (transMask[i][j])
                                    precolors[j] = (byte)(paletteSize - 1);
                            }
                        }

                        // Frame header: type 0 (a single frame), origin at minus half the width
                        // and plus half the height, then the size.
                        output.WriteInt32(0);
                        // C# division truncates toward zero, so width 65 gives -32, and
                        // LoadFrame's 65/2 + (-32) places the frame at x 0.
                        output.WriteInt32(maxWidth / -2);
                        output.WriteInt32(maxHeight / 2);
                        output.WriteInt32(maxWidth);
                        output.WriteInt32(maxHeight);
                        output.Write(precolors, 0, precolors.Length);
                    }
                    else
                    {
                        var rawTemp = ImageToBmpBytes(frames[i]);

                        int paletteSize_local = BitConverter.ToInt32(rawTemp, 46);
                        if (paletteSize_local == 0 || paletteSize_local > 256)
                        {
                            throw new FormatException("Unsupported palette size");
                        }

                        var pal = CreatePalette(rawTemp, paletteSize_local);
                        var colors = CreateColors(rawTemp, maxWidth, maxHeight);

                        // Each index is mapped to the nearest colour among def entries
                        // 0..maxUsedIndex; masked pixels go to the last entry of the written
                        // palette.
                        var data = CreateBestColors(pal, colors, def, maxUsedIndex, (byte)(paletteSize - 1),
                            options.eTextureFormat == TextureFormat.TextureFormatAlphaTest, transMask[i]);

                        output.WriteInt32(0);
                        output.WriteInt32(maxWidth / -2);
                        output.WriteInt32(maxHeight / 2);
                        output.WriteInt32(maxWidth);
                        output.WriteInt32(maxHeight);
                        output.Write(data, 0, data.Length);
                    }
                }

                foreach (var frame in frames)
                {
                    frame.Dispose();
                }
                callback(this, new ProgressEventArgs(100));
            }
            else
            {
                var octreeQuantizer = new OctreeQuantizer(255, 8) { DitherLevel = options.btDisher };

                using (Surface background = new Surface(input.Width, input.Height))
                {
                    using (RenderArgs ra2 = new RenderArgs(background))
                    {
                        // Single-frame path: the document as a whole is rendered, not the
                        // individual layers collected above.
                        input.Render(ra2, true);
                    }

                    var quantizingBitmap = background.CreateAliasedBitmap(background.Bounds, true);
                    var data = quantizingBitmap.LockBits(new Rectangle(0, 0, maxWidth, maxHeight), ImageLockMode.ReadWrite, quantizingBitmap.PixelFormat);
                    
                    var transMask = options.eTextureFormat == TextureFormat.TextureFormatAlphaTest ?
                        CreateTransparentMask(maxWidth, maxHeight, data, options.btTransparent) : null;
                    if (options.eTextureFormat != TextureFormat.TextureFormatAlphaTest)
                    {
                        FillTransparentPixels(maxWidth, maxHeight, data);
                    }

                    quantizingBitmap.UnlockBits(data);
                    var quantized = octreeQuantizer.Quantize(quantizingBitmap);
                    var rawTemp = ImageToBmpBytes(quantized);
                    quantizingBitmap.Dispose();
                    quantized.Dispose();

                    int paletteSize_raw = BitConverter.ToInt32(rawTemp, 46);
                    if (paletteSize_raw == 0 || paletteSize_raw > 256)
                    {
                        throw new FormatException("Unsupported palette size");
                    }

                    var palette = CreatePalette(rawTemp, paletteSize_raw);
                    var colors = CreateColors(rawTemp, maxWidth, maxHeight);

                    var maxUsedIndex = colors.Max();

                    // Same palette sizing as the animated path, applied to this single frame's
                    // indices.
                    int paletteSize = UsedPaletteSize(maxUsedIndex, options.eTextureFormat);
                    if (token.bFullPellate && paletteSize < 256)
                    {
                        paletteSize = 256;
                    }
                    output.WriteInt16((short)paletteSize);

                    output.Write(palette, 0, paletteSize * 3);
                    output.WriteInt32(0);
                    output.WriteInt32(maxWidth / -2);
                    output.WriteInt32(maxHeight / 2);
                    output.WriteInt32(maxWidth);
                    output.WriteInt32(maxHeight);

                    if (options.eTextureFormat == TextureFormat.TextureFormatAlphaTest)
                    {
                        for (int i = 0; i < colors.Length; i++)
                        {
                            // As in the animated path, masked pixels take the entry that Load
                            // treats as transparent.
                            if (transMask[i])
                                colors[i] = (byte)(paletteSize - 1);
                        }
                    }
                    
                    output.Write(colors, 0, colors.Length);
                }
            }
        }

        public Document Load(Stream input)
        {
            // The magic value and version must match what Save writes; any other file is rejected
            // before anything is allocated.
            if (input.ReadUInt32() != 0x50534449)
            {
                throw new FormatException("File ID must be IDSP");
            }
            if (input.ReadUInt32() != 2)
            {
                throw new FormatException("Sprite version must be 2");
            }

            // The sprite type is read and discarded; the loaded document does not record it.
            input.ReadUInt32();

            var format = (TextureFormat)input.ReadUInt32();

            // Skips the bounding radius.
            input.Position += 4;

            // The header size is only a starting point; the first pass below grows it to fit the
            // largest frame.
            int width = (int)input.ReadUInt32();
            int height = (int)input.ReadUInt32();

            // ReadUInt32 values above int.MaxValue become negative through the cast and are
            // rejected here.
            if (width < 0 || height < 0)
            {
                throw new FormatException("Invalid sprite dimensions");
            }

            long count = input.ReadUInt32();

            // Skips the two fields Save writes as 0 and 1.
            input.Position += 8;

            // Palette entries are stored as RGB triples. Alpha is left at 0 here and set per pixel
            // in LoadFrame.
            int paletteSize = input.ReadUInt16();
            var palette = new ColorBgra[paletteSize];
            for (int i = 0; i < paletteSize; i++)
            {
                palette[i].R = (byte)input.ReadByte();
                palette[i].G = (byte)input.ReadByte();
                palette[i].B = (byte)input.ReadByte();
            }

            // Remembered so the second pass can restart at the first frame.
            long framesStart = input.Position;

            // First pass: walks every frame without decoding it, to validate sizes and find the
            // largest width and height, which become the document size.
            for (int i = 0; i < count; i++)
            {
                long frameType = input.ReadUInt32();

                long tempCount = 1;
                // A non-zero type marks a group: an entry count, one 4-byte value per entry
                // (skipped), then that many frames.
                if (frameType > 0)
                {
                    tempCount = input.ReadUInt32();
                    input.Seek(tempCount * 4, SeekOrigin.Current);
                }

                for (int j = 0; j < tempCount; j++)
                {
                    // Skips the frame's x and y origin.
                    input.Seek(8, SeekOrigin.Current);

                    int localWidth = (int)input.ReadUInt32();
                    int localHeight = (int)input.ReadUInt32();

                    long frameBytes = (long)localWidth * localHeight;
                    // Width and height must be non-negative, and their product must fit in the
                    // bytes left. A corrupt size therefore fails here rather than during
                    // allocation or decoding.
                    if (localWidth < 0 || localHeight < 0 || frameBytes > input.Length - input.Position)
                    {
                        throw new FormatException("Invalid frame dimensions");
                    }

                    input.Seek(frameBytes, SeekOrigin.Current);

                    if (localWidth > width)
                    {
                        width = localWidth;
                    }
                    if (localHeight > height)
                    {
                        height = localHeight;
                    }
                }
            }

            // Second pass: decodes each frame into its own layer, named by group and entry, such
            // as Frame 2.1.
            input.Position = framesStart;

            var document = new Document(width, height);

            for (int i = 0; i < count; i++)
            {
                long frameType = input.ReadUInt32();

                long tempCount = 1;
                if (frameType > 0)
                {
                    tempCount = input.ReadUInt32();
                    input.Seek(tempCount * 4, SeekOrigin.Current);
                }

                for (int j = 0; j < tempCount; j++)
                {
                    var frame = LoadFrame(input, format, palette, paletteSize, width, height);
                    frame.Name = string.Format("Frame {0}.{1}", i + 1, j + 1);

                    document.Layers.Add(frame);
                }
            }

            return document;
        }

        /// <summary>
        /// Decodes one frame into a document-sized layer. The frame is placed by its origin,
        /// clamped to stay inside the layer, and each pixel's alpha comes from the texture format.
        /// </summary>
        private static BitmapLayer LoadFrame(Stream input, TextureFormat format, ColorBgra[] palette, int paletteSize, int maxWidth, int maxHeight)
        {
            int x = input.ReadInt32();
            int y = input.ReadInt32();

            int width = (int)input.ReadUInt32();
            int height = (int)input.ReadUInt32();

            if (width < 0 || height < 0 || width > maxWidth || height > maxHeight)
            {
                throw new FormatException("Invalid frame dimensions");
            }

            // The new layer's content is overwritten with fully transparent pixels, so areas
            // outside the frame stay empty.
            var image = Layer.CreateBackgroundLayer(maxWidth, maxHeight);
            var surface = image.Surface;

            var clear = new ColorBgra { B = 0, G = 0, R = 0, A = 0 };
            for (int row = 0; row < maxHeight; row++)
            {
                for (int i = 0; i < maxWidth; i++)
                {
                    surface[i, row] = clear;
                }
            }

            // Converts the origin, measured from the centre with y pointing up, into a top-left
            // position; Save's (-w/2, h/2) gives (0,0).
            long x_work = (long)(maxWidth / 2) + x;
            long y_work = (long)(maxHeight / 2) - y;

            // Clamping keeps the frame inside the layer: a 32-wide frame at x_work 50 in a 64-wide
            // layer moves to 32.
            x_work = (x_work < 0) ? 0 : ((x_work > maxWidth - width) ? maxWidth - width : x_work);
            y_work = (y_work < 0) ? 0 : ((y_work > maxHeight - height) ? maxHeight - height : y_work);

            for (int row = 0; row < height; row++)
            {
                for (int i = 0; i < width; i++)
                {
                    var index = input.ReadByte();
                    // ReadByte returns -1 at the end of the stream.
                    if (index < 0)
                    {
                        throw new EndOfStreamException();
                    }
                    if (index >= paletteSize)
                    {
                        throw new FormatException("Palette index out of range");
                    }

                    var color = new ColorBgra
                    {
                        R = palette[index].R,
                        G = palette[index].G,
                        B = palette[index].B
                    };

                    switch (format)
                    {
                        // Additive: alpha follows brightness, so black becomes fully transparent.
                        case TextureFormat.TextureFormatAdditive:
                            color.A = color.GetIntensityByte();
                            break;
                        case TextureFormat.TextureFormatIndexAlpha:
                            // Index alpha: alpha grows with the index. With 256 entries, index 128
                            // gives floor(128/255*256) = 128, and the last index gives 255.
                            var temp = Math.Max(0.0f, Math.Min(1.0f, index / (float)(paletteSize - 1)));
                            color.A = (byte)((temp == 1.0f) ? 255 : Math.Floor(temp * 256));
                            break;
                        case TextureFormat.TextureFormatAlphaTest:
                            // Alpha test: only the last palette entry is transparent.
                            color.A = (byte)((index == paletteSize - 1) ? 0 : 255);
                            break;
                        default:
                            color.A = 255;
                            break;
                    }

                    surface[i + (int)x_work, row + (int)y_work] = color;
                }
            }

            return image;
        }

        /// <summary>
        /// Marks pixels whose alpha is at or below sens; a sens of 0 marks only fully transparent
        /// pixels. The pointer advances four bytes per pixel, and x*height+y equals the running
        /// pixel count, so mask entry k is the k-th pixel in the locked buffer.
        /// </summary>
        private unsafe static bool[] CreateTransparentMask(short width, short height, BitmapData bmpData, byte sens)
        {
            bool[] mask = new bool[width * height];
            byte* ptr = (byte*)bmpData.Scan0;

            for (short x = 0; x < width; x++)
            {
                for (short y = 0; y < height; y++)
                {
                    mask[x * height + y] = ptr[3] <= sens;

                    ptr += 4;
                }
            }

            return mask;
        }

        /// <summary>
        /// Turns fully transparent pixels opaque black in place and leaves partly transparent ones
        /// unchanged.
        /// </summary>
        private unsafe static void FillTransparentPixels(short width, short height, BitmapData bmpData)
        {
            byte* ptr = (byte*)bmpData.Scan0;

            for (short x = 0; x < width; x++)
            {
                for (short y = 0; y < height; y++)
                {
                    if (ptr[3] == 0)
                    {
                        ptr[2] = ptr[1] = ptr[0] = 0;
                        ptr[3] = 255;
                    }

                    ptr += 4;
                }
            }
        }

        // Alpha-test clears the last entry, which must follow every opaque colour.
        private static int UsedPaletteSize(byte maxUsedIndex, TextureFormat format)
        {
            // With maxUsedIndex 200 the palette has 201 entries, or 202 for alpha-test, leaving
            // index 201 free for transparency. At 255 no room is left and the count stays 256.
            return maxUsedIndex + (format == TextureFormat.TextureFormatAlphaTest && maxUsedIndex < 255 ? 2 : 1);
        }

        /// <summary>
        /// Saves an image as BMP bytes so its header, colour table and index rows can be read at
        /// fixed offsets.
        /// </summary>
        private static byte[] ImageToBmpBytes(Image img)
        {
            byte[] byteArray;

            using (MemoryStream stream = new MemoryStream())
            {
                img.Save(stream, ImageFormat.Bmp);
                // ToArray still returns the contents after a MemoryStream is closed.
                stream.Close();

                byteArray = stream.ToArray();
            }

            // A biClrUsed of 0 means a full table; store the entry count that CreatePalette reads.
            if (BitConverter.ToInt32(byteArray, 46) == 0)
            {
                // Offset 10 is the pixel-data offset, and a table of 4-byte entries follows the 54
                // header bytes; an offset of 1078 gives 256.
                BitConverter.GetBytes((BitConverter.ToInt32(byteArray, 10) - 54) / 4).CopyTo(byteArray, 46);
            }

            return byteArray;
        }

        /// <summary>
        /// Converts the BMP colour table, stored per entry as blue, green, red and a spare byte,
        /// into packed RGB triples as the sprite file stores them. The table's end is taken from
        /// the pixel-data offset at byte 10.
        /// </summary>
        private static byte[] CreatePalette(byte[] raw, int paletteSize)
        {
            byte[] palette = new byte[paletteSize * 3];

            int paletteOffset = BitConverter.ToInt32(raw, 10);

            int localIter = 54;
            int paletteIter = 0;
            while (localIter < paletteOffset)
            {
                palette[paletteIter] = raw[localIter + 2];
                palette[paletteIter + 1] = raw[localIter + 1];
                palette[paletteIter + 2] = raw[localIter];

                localIter += 4;
                paletteIter += 3;
            }

            return palette;
        }

        /// <summary>
        /// BMP rows are stored bottom-up and padded to multiples of 4 bytes. This reads one index
        /// byte per pixel and returns unpadded rows top-down; width 30 gives a 32-byte stride.
        /// </summary>
        private static byte[] CreateColors(byte[] raw, int width, int height)
        {
            byte[] colors = new byte[width * height];

            int colorOffset = BitConverter.ToInt32(raw, 10);
            int stride = (int)(Math.Ceiling((double)width / 4) * 4);

            int row = 0;
            int colorIndex = 0;
            while (row < height)
            {
                int rowOffset = colorOffset + (height - row - 1) * stride;
                for (int i = 0; i < width; i++)
                {
                    colors[colorIndex++] = raw[rowOffset + i];
                }

                row++;
            }

            return colors;
        }

        /// <summary>
        /// Remaps a frame quantized with its own palette onto defPal. Each pal entry is matched to
        /// the closest of defPal's first maxIndex+1 entries, then every pixel index goes through
        /// that table.
        /// </summary>
        private static byte[] CreateBestColors(byte[] pal, byte[] colors, byte[] defPal, byte maxIndex, byte clearIndex, bool useMask, bool[] mask)
        {
            byte[] corresponds = new byte[colors.Length];
            byte[] nearest = new byte[pal.Length / 3];

            int palOffset = 0;
            int palIndex = 0;
            while (palOffset < pal.Length)
            {
                int minDist = int.MaxValue;
                int defOffset = 0;
                int defIndex = 0;
                while (defOffset < (maxIndex + 1) * 3)
                {
                    // Squared RGB differences are weighted 30, 59 and 11 for red, green and blue,
                    // so green errors count most. An exact match stops the search, and on ties the
                    // lower index is kept.
                    int dist = (30 * (pal[palOffset] - defPal[defOffset]) * (pal[palOffset] - defPal[defOffset]) +
                        59 * (pal[palOffset + 1] - defPal[defOffset + 1]) * (pal[palOffset + 1] - defPal[defOffset + 1]) +
                        11 * (pal[palOffset + 2] - defPal[defOffset + 2]) * (pal[palOffset + 2] - defPal[defOffset + 2]));

                    if (dist == 0)
                    {
                        nearest[palIndex] = (byte)(defIndex);
                        break;
                    }

                    if (dist < minDist)
                    {
                        nearest[palIndex] = (byte)(defIndex);
                        minDist = dist;
                    }

                    defOffset += 3;
                    defIndex += 1;
                }

                palOffset += 3;
                palIndex += 1;
            }

            for (int i = 0; i < corresponds.Length; i++)
            {
                // With useMask set, masked pixels get clearIndex whatever their colour.
                corresponds[i] = (useMask && mask[i]) ? clearIndex : nearest[colors[i]];
            }

            return corresponds;
        }
    }
}
