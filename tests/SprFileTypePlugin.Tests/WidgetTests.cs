using System.Windows.Forms;
using PaintDotNet;
using Xunit;
using static SprFileTypePlugin.Tests.TestData;

namespace SprFileTypePlugin.Tests
{
    /// <summary>
    /// The save widget as the host gets it from the file type; needs a display (xvfb-run).
    /// </summary>
    public class WidgetTests
    {
        private readonly SaveConfigWidget widget;

        public WidgetTests()
        {
            widget = SpriteFileType.CreateSaveConfigWidget();
            widget.Token = SpriteFileType.CreateDefaultSaveConfigToken();
        }

        private T Find<T>(string name) where T : Control
        {
            return (T)widget.Controls.Find(name, true)[0];
        }

        [Fact]
        public void ControlsWriteTheToken()
        {
            Find<ComboBox>("cboSpriteType").SelectedIndex = 4;
            Find<ComboBox>("cboTextureFormat").SelectedIndex = 3;
            Find<CheckBox>("chkAnimateLayers").Checked = true;
            Find<NumericUpDown>("numPallateIndex").Value = 256;
            Find<TrackBar>("trbTransparent").Value = 77;
            Find<TrackBar>("trbDisher").Value = 5;
            Find<CheckBox>("chkCommonPellate").Checked = true;
            Find<CheckBox>("chkFullPellate").Checked = false;
            Find<CheckBox>("chkOnlyActiveLayers").Checked = true;

            var token = (SprSaveConfigToken)widget.Token;
            Assert.Equal(SprFile.SpriteType.SpriteTypeVPParallelOriented, token.eSpriteType);
            Assert.Equal(SprFile.TextureFormat.TextureFormatAlphaTest, token.eTextureFormat);
            Assert.True(token.bAnimateLayers);
            Assert.Equal(255u, token.uiPallateIndex);
            Assert.Equal(77, token.btTransparent);
            Assert.Equal(5, token.btDisher);
            Assert.True(token.bCommonPellate);
            Assert.False(token.bFullPellate);
            Assert.True(token.bOnlyActiveLayers);
        }

        [Fact]
        public void EnableRulesFollowTheOptions()
        {
            var animate = Find<CheckBox>("chkAnimateLayers");
            var common = Find<CheckBox>("chkCommonPellate");
            var onlyActive = Find<CheckBox>("chkOnlyActiveLayers");
            var paletteFrame = Find<NumericUpDown>("numPallateIndex");
            var format = Find<ComboBox>("cboTextureFormat");
            var threshold = Find<TrackBar>("trbTransparent");
            Assert.False(common.Enabled || onlyActive.Enabled || paletteFrame.Enabled || threshold.Enabled);

            animate.Checked = true;
            Assert.True(common.Enabled && onlyActive.Enabled && paletteFrame.Enabled);
            common.Checked = true;
            Assert.False(paletteFrame.Enabled);

            format.SelectedIndex = 3;
            Assert.True(threshold.Enabled);
            format.SelectedIndex = 2;
            Assert.False(threshold.Enabled);
        }

        [Fact]
        public void ARememberedTokenComesBackWhole()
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
            Find<CheckBox>("chkFullPellate").Checked = false;

            var token = (SprSaveConfigToken)widget.Token;
            Assert.Equal(remembered.eSpriteType, token.eSpriteType);
            Assert.Equal(remembered.eTextureFormat, token.eTextureFormat);
            Assert.True(token.bAnimateLayers && token.bCommonPellate && token.bOnlyActiveLayers);
            Assert.Equal(6u, token.uiPallateIndex);
            Assert.Equal(90, token.btTransparent);
            Assert.Equal(3, token.btDisher);
            Assert.False(token.bFullPellate);
        }
    }
}
