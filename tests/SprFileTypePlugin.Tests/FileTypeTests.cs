/*
 * Checks the sprite file type's registration and its loading: one layer per frame on a canvas the
 * size of the largest frame, alpha taken from the texture format, and bad files refused with fixed
 * messages. It also checks saving, mostly by loading the result back: flattening, the alpha-test
 * threshold, animation that skips hidden layers, and refusal of bad tokens before anything is
 * written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PaintDotNet;
using Xunit;
using static SprFileTypePlugin.Tests.TestData;

namespace SprFileTypePlugin.Tests
{
    public class FileTypeTests
    {
        [Fact]
        public void FactoryRegistersTheSpriteType()
        {
            FileType type = SpriteFileType;

            Assert.Equal("Half-Life Sprite", type.Name);
            Assert.Equal(new[] { ".spr" }, type.Extensions);
            Assert.Equal(FileTypeFlags.SupportsLoading | FileTypeFlags.SupportsSaving | FileTypeFlags.SavesWithProgress, type.Flags);
        }

        [Fact]
        public void LoadGivesALayerPerFrameOnTheLargestFrame()
        {
            // The widest frame gives the width 4 and the tallest the height 3. Layers are named
            // "Frame N.M", where M counts frames within a group. The assertions show indices 0 to
            // 3 coming back as red, green, blue and white, with unused pixels left 0.
            byte[] sprite = Sprite(0,
                Single(2, 2, 0, 1, 2, 3),
                Single(4, 3, Enumerable.Repeat((byte)1, 12).ToArray()),
                Group(Frame(3, 3, Enumerable.Repeat((byte)2, 9).ToArray()), Frame(1, 1, 3)));

            Document document = Load(sprite);

            Assert.Equal(4, document.Width);
            Assert.Equal(3, document.Height);
            Assert.Equal(new[] { "Frame 1.1", "Frame 2.1", "Frame 3.1", "Frame 3.2" }, document.Layers.Select(l => l.Name));
            Assert.Equal(new[] { Red.Bgra, Green.Bgra, Blue.Bgra, White.Bgra }, Pixels(document, 0).Where(p => p != 0));
            // Red at pixel 1, that is (1, 0), shows that the 2x2 frame is placed away from the
            // layer's corner.
            Assert.Equal(Red.Bgra, Pixels(document, 0)[1]);
            Assert.All(Pixels(document, 1), p => Assert.Equal(Green.Bgra, p));
            Assert.Equal(9, Pixels(document, 2).Count(p => p == Blue.Bgra));
            Assert.Equal(new[] { White.Bgra }, Pixels(document, 3).Where(p => p != 0));
        }

        /// <summary>
        /// 76, 149 and 29 are what ColorBgra.GetIntensityByte gives for full red, green and blue,
        /// so format 1 takes alpha from brightness. Format 2's alphas rise by 85 per index, and in
        /// format 3 only index 3 comes out clear.
        /// </summary>
        [Theory]
        [InlineData(0, 255, 255, 255, 255)]
        [InlineData(1, 76, 149, 29, 255)]
        [InlineData(2, 0, 85, 170, 255)]
        [InlineData(3, 255, 255, 255, 0)]
        public void LoadTakesAlphaFromTheTextureFormat(int format, byte red, byte green, byte blue, byte white)
        {
            Document document = Load(Sprite(format, Single(4, 1, 0, 1, 2, 3)));

            Assert.Equal(new[] { red, green, blue, white }, Pixels(document, 0).Select(p => (byte)(p >> 24)));
        }

        [Fact]
        public void LoadRefusesBadFiles()
        {
            byte[] good = Sprite(0, Single(2, 1, 0, 3));
            byte[] wrongId = (byte[])good.Clone();
            // Each copy changes one header byte, byte 3 in the ID and byte 4 in the version, as
            // the two messages show.
            wrongId[3] = (byte)'Q';
            byte[] wrongVersion = (byte[])good.Clone();
            wrongVersion[4] = 1;

            Assert.Equal("File ID must be IDSP", Assert.Throws<FormatException>(() => Load(wrongId)).Message);
            Assert.Equal("Sprite version must be 2", Assert.Throws<FormatException>(() => Load(wrongVersion)).Message);
            Assert.Equal("Invalid frame dimensions", Assert.Throws<FormatException>(() => Load(Sprite(0, Single(4, 4, 0, 1)))).Message);
            Assert.Equal("Palette index out of range", Assert.Throws<FormatException>(() => Load(Sprite(0, Single(2, 1, 0, 4)))).Message);
            // A file cut to 30 bytes fails with EndOfStreamException rather than FormatException;
            // SprHost treats both as a refused file.
            Assert.Throws<EndOfStreamException>(() => Load(good.Take(30).ToArray()));
        }

        [Fact]
        public void SaveOneFrameFlattensThePictureExactly()
        {
            BitmapLayer bottom = Layer(8, 8, (x, y) => x < 4 ? Red : Green);
            BitmapLayer top = Layer(8, 8, (x, y) => y < 4 ? Blue : Clear);
            SprSaveConfigToken token = DefaultToken();
            token.bFullPellate = false;

            byte[] sprite = Save(Picture(bottom, top), token);
            Document document = Load(sprite);

            // With the full palette off, the 16-bit field at byte 40 is 3, matching the three
            // colours the flattened picture uses.
            Assert.Equal(3, BitConverter.ToInt16(sprite, 40));
            Assert.Single(document.Layers);
            // Rows 0 to 3 are the top layer's blue. Rows 4 to 7 show the bottom layer through the
            // clear half: red for x below 4 and green after.
            Assert.Equal(Enumerable.Range(0, 64).Select(i => (i < 32 ? Blue : i % 8 < 4 ? Red : Green).Bgra), Pixels(document, 0));
        }

        [Theory]
        [InlineData(0, true, false)]
        [InlineData(50, true, false)]
        [InlineData(50, false, false)]
        [InlineData(50, true, true)]
        [InlineData(50, false, true)]
        public void SaveAlphaTestClearsPixelsAtOrBelowTheThreshold(byte firstAlpha, bool fullPalette, bool animate)
        {
            // With threshold 128, alphas of 0 or 50 and 100 come back clear, while 200 and 255
            // stay. Each layer is this row twice, hence expected twice.
            ColorBgra[] row = { Rgb(0, 0, 255, firstAlpha), Rgb(0, 0, 255, 100), Rgb(0, 0, 255, 200), White };
            SprSaveConfigToken token = DefaultToken();
            token.eTextureFormat = SprFile.TextureFormat.TextureFormatAlphaTest;
            token.btTransparent = 128;
            token.bFullPellate = fullPalette;
            token.bAnimateLayers = animate;

            // Frame 2's green is nearest white.
            Document document = Load(Save(Picture(new[] { Layer(4, 2, (x, y) => row[x]), Layer(4, 2, (x, y) => x == 3 ? Green : row[x]) }.Take(animate ? 2 : 1).ToArray()), token));

            uint[] expected = { 0, 0, Blue.Bgra, White.Bgra };
            for (int i = 0; i < document.Layers.Count; i++)
            {
                // Clear pixels are compared as 0, so whatever colour bits they keep don't matter.
                Assert.Equal(expected.Concat(expected), Pixels(document, i).Select(p => p >> 24 == 0 ? 0 : p));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SaveAnimationGivesAFramePerShownLayer(bool commonPalette)
        {
            ColorBgra yellow = Rgb(255, 255, 0);
            Func<int, int, ColorBgra>[] pictures =
            {
                (x, y) => x < 4 ? Red : Blue,
                (x, y) => new[] { Red, Green, Blue, yellow }[(x / 4) + (y / 4) * 2],
                (x, y) => (x + y) % 2 == 0 ? yellow : Green,
            };
            SprSaveConfigToken token = DefaultToken();
            token.bAnimateLayers = true;
            token.uiPallateIndex = 1;
            token.bCommonPellate = commonPalette;
            token.bOnlyActiveLayers = true;
            var progress = new List<double>();
            BitmapLayer hidden = Layer(8, 8, (x, y) => White);
            hidden.Visible = false;

            // The hidden layer is left out because bOnlyActiveLayers is set. Three frames come
            // back, each identical to its picture in both palette modes.
            Document document = Load(Save(Picture(pictures.Select(p => Layer(8, 8, p)).Concat(new[] { hidden }).ToArray()), token, progress));

            Assert.Equal(3, document.Layers.Count);
            for (int i = 0; i < 3; i++)
            {
                Assert.Equal(Pixels(Layer(8, 8, pictures[i]).Surface), Pixels(document, i));
            }
            Assert.Equal(100, progress.Last());
        }

        [Fact]
        public void SaveRefusesAnUnknownTypeOrFormatBeforeWriting()
        {
            SprSaveConfigToken badType = DefaultToken();
            badType.eSpriteType = SprFile.SpriteType.SpriteTypeCount;
            SprSaveConfigToken badFormat = DefaultToken();
            badFormat.eTextureFormat = SprFile.TextureFormat.TextureFormatNone;

            foreach (SprSaveConfigToken token in new[] { badType, badFormat })
            {
                var output = new MemoryStream();
                // FileType.Save validates the token before calling OnSave, so the stream must stay
                // empty. A null scratch surface and callback are passed because the refusal comes
                // before either is used.
                Assert.Throws<ArgumentOutOfRangeException>(() => SpriteFileType.Save(Picture(Layer(2, 2, (x, y) => Red)), output, token, null, null));
                Assert.Equal(0, output.Length);
            }
        }
    }
}
