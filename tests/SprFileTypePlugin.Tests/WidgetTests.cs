/*
 * Checks the sprite save widget obtained from the file type. A token set on the widget must read
 * back with every option intact, and edits to its controls must change the token it returns.
 * Controls must also enable and disable as the options change, each test driving controls found by
 * name and reading results through widget.Token.
 */
using System.Windows.Forms;
using PaintDotNet;
using Xunit;
using static SprFileTypePlugin.Tests.TestData;

namespace SprFileTypePlugin.Tests
{
    // The save widget as the host gets it from the file type, on a display.
    public class WidgetTests
    {
        /// <summary>
        /// xUnit builds a new test class instance for each test, so each test gets a fresh widget.
        /// </summary>
        private readonly SaveConfigWidget widget = SpriteFileType.CreateSaveConfigWidget();

        private T Find<T>(string name) where T : Control
        {
            // Searches nested controls as well and takes the first match; a missing name throws
            // because the result array is empty.
            return (T)widget.Controls.Find(name, true)[0];
        }

        [Fact]
        public void ARememberedTokenComesBackWholeAndControlsWriteIt()
        {
            SprSaveConfigToken remembered = DefaultToken();
            remembered.eSpriteType = SprFile.SpriteType.SpriteTypeOriented;
            remembered.eTextureFormat = SprFile.TextureFormat.TextureFormatAdditive;
            remembered.bAnimateLayers = true;
            remembered.uiPallateIndex = 6;
            remembered.btTransparent = 90;
            remembered.bCommonPellate = true;
            remembered.bOnlyActiveLayers = true;
            remembered.btDisher = 3;

            widget.Token = remembered;
            // Changed after the token is set, so the read-back shows this edit on top of the
            // remembered values.
            Find<CheckBox>("chkFullPellate").Checked = false;

            var token = (SprSaveConfigToken)widget.Token;
            Assert.Equal((remembered.eSpriteType, remembered.eTextureFormat, 6u, 90, 3), (token.eSpriteType, token.eTextureFormat, token.uiPallateIndex, token.btTransparent, token.btDisher));
            Assert.True(token.bAnimateLayers && token.bCommonPellate && token.bOnlyActiveLayers && !token.bFullPellate);

            Find<ComboBox>("cboSpriteType").SelectedIndex = 4;
            Find<ComboBox>("cboTextureFormat").SelectedIndex = 3;
            // The test expects this control value of 256 to come back as 255 in the token.
            Find<NumericUpDown>("numPallateIndex").Value = 256;
            Find<TrackBar>("trbTransparent").Value = 77;
            Find<TrackBar>("trbDisher").Value = 5;
            Find<CheckBox>("chkAnimateLayers").Checked = false;

            token = (SprSaveConfigToken)widget.Token;
            // Combo index 4 gives the VP-parallel-oriented type and index 3 the alpha-test format.
            Assert.Equal((SprFile.SpriteType.SpriteTypeVPParallelOriented, SprFile.TextureFormat.TextureFormatAlphaTest, 255u, 77, 5, false),
                (token.eSpriteType, token.eTextureFormat, token.uiPallateIndex, token.btTransparent, token.btDisher, token.bAnimateLayers));
        }

        [Fact]
        public void EnableRulesFollowTheOptions()
        {
            widget.Token = DefaultToken();
            var animate = Find<CheckBox>("chkAnimateLayers");
            var common = Find<CheckBox>("chkCommonPellate");
            var onlyActive = Find<CheckBox>("chkOnlyActiveLayers");
            var paletteFrame = Find<NumericUpDown>("numPallateIndex");
            var format = Find<ComboBox>("cboTextureFormat");
            var threshold = Find<TrackBar>("trbTransparent");
            Assert.False(common.Enabled || onlyActive.Enabled || paletteFrame.Enabled || threshold.Enabled);

            animate.Checked = true;
            Assert.True(common.Enabled && onlyActive.Enabled && paletteFrame.Enabled);
            // A common palette turns off the palette-frame choice that the animate option had just
            // enabled.
            common.Checked = true;
            Assert.False(paletteFrame.Enabled);

            // Index 3, the alpha-test format, enables the threshold; index 2 turns it off again.
            format.SelectedIndex = 3;
            Assert.True(threshold.Enabled);
            format.SelectedIndex = 2;
            Assert.False(threshold.Enabled);
        }
    }
}
