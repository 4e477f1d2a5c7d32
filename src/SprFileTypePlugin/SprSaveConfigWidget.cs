/*
 * Save-options panel for SPR files that copies settings between a SprSaveConfigToken and its
 * controls. InitWidgetFromToken fills the controls while bUpdatingToken is set, and
 * InitTokenFromWidget reads them back into the token. Every control's change event goes to
 * SprSaveConfigWidget_ControlChanged, which calls UpdateToken outside of that fill and switches
 * dependent controls on or off.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using PaintDotNet;

namespace SprFileTypePlugin
{
    internal class SprSaveConfigWidget : SaveConfigWidget
    {
        /// <summary>
        /// Set while InitWidgetFromToken assigns controls, so the change events those assignments
        /// raise do not push partly loaded values back into the token.
        /// </summary>
        private bool bUpdatingToken = false;

        private TabControl tabMain;
        private TabPage tabGeneral;
        private GroupBox grpSpriteType;
        private ComboBox cboSpriteType;
        private GroupBox grpTextureFormat;
        private ComboBox cboTextureFormat;
        private GroupBox grpGeneral;
        private CheckBox chkAnimateLayers;
        private CheckBox chkCommonPellate;
        private Label lblPallateIndex;
        private NumericUpDown numPallateIndex;
        private GroupBox grpTransparent;
        private GroupBox grpDisher;
        private TrackBar trbDisher;
        private TrackBar trbTransparent;
        private CheckBox chkFullPellate;
        private CheckBox chkOnlyActiveLayers;

        public SprSaveConfigWidget()
        {
            InitializeComponent();
        }

        protected override void InitFileType()
        {
            fileType = new SprFileType();
        }

        protected override void InitTokenFromWidget()
        {
            SprSaveConfigToken t = (SprSaveConfigToken)token;

            // Combo indices are cast straight to the enums, so the order of each list's items must
            // match the enum's value order.
            t.eTextureFormat = (SprFile.TextureFormat)cboTextureFormat.SelectedIndex;
            t.eSpriteType = (SprFile.SpriteType)cboSpriteType.SelectedIndex;
            t.bAnimateLayers = chkAnimateLayers.Checked;
            t.uiPallateIndex = (uint)numPallateIndex.Value - 1;
            t.btTransparent = (byte)trbTransparent.Value;
            t.bCommonPellate = chkCommonPellate.Checked;
            t.btDisher = (byte)trbDisher.Value;
            t.bFullPellate = chkFullPellate.Checked;
            t.bOnlyActiveLayers = chkOnlyActiveLayers.Checked;
        }

        protected override void InitWidgetFromToken(SaveConfigToken token)
        {
            if (token is SprSaveConfigToken)
            {
                bUpdatingToken = true;

                SprSaveConfigToken t = (SprSaveConfigToken)token;

                cboSpriteType.SelectedIndex = (int)t.eSpriteType;
                cboTextureFormat.SelectedIndex = (int)t.eTextureFormat;
                chkAnimateLayers.Checked = t.bAnimateLayers;
                chkCommonPellate.Checked = t.bCommonPellate;
                chkFullPellate.Checked = t.bFullPellate;
                chkOnlyActiveLayers.Checked = t.bOnlyActiveLayers;
                numPallateIndex.Value = t.uiPallateIndex + 1;
                trbTransparent.Value = t.btTransparent;
                trbDisher.Value = t.btDisher;

                bUpdatingToken = false;
            }
            else
            {
                // Any token of another type is replaced by a default SprSaveConfigToken, which
                // takes the first branch on the recursive call.
                InitWidgetFromToken(new SprSaveConfigToken());
            }
        }

        private void InitializeComponent()
        {
            this.tabMain = new System.Windows.Forms.TabControl();
            this.tabGeneral = new System.Windows.Forms.TabPage();
            this.grpDisher = new System.Windows.Forms.GroupBox();
            this.trbDisher = new System.Windows.Forms.TrackBar();
            this.grpGeneral = new System.Windows.Forms.GroupBox();
            this.chkAnimateLayers = new System.Windows.Forms.CheckBox();
            this.chkCommonPellate = new System.Windows.Forms.CheckBox();
            this.chkFullPellate = new System.Windows.Forms.CheckBox();
            this.chkOnlyActiveLayers = new System.Windows.Forms.CheckBox();
            this.lblPallateIndex = new System.Windows.Forms.Label();
            this.numPallateIndex = new System.Windows.Forms.NumericUpDown();
            this.grpTextureFormat = new System.Windows.Forms.GroupBox();
            this.cboTextureFormat = new System.Windows.Forms.ComboBox();
            this.grpSpriteType = new System.Windows.Forms.GroupBox();
            this.cboSpriteType = new System.Windows.Forms.ComboBox();
            this.grpTransparent = new System.Windows.Forms.GroupBox();
            this.trbTransparent = new System.Windows.Forms.TrackBar();
            this.tabMain.SuspendLayout();
            this.tabGeneral.SuspendLayout();
            this.grpDisher.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.trbDisher)).BeginInit();
            this.grpGeneral.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numPallateIndex)).BeginInit();
            this.grpTextureFormat.SuspendLayout();
            this.grpSpriteType.SuspendLayout();
            this.grpTransparent.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.trbTransparent)).BeginInit();
            this.SuspendLayout();
            // 
            // tabMain
            // 
            this.tabMain.Controls.Add(this.tabGeneral);
            this.tabMain.Location = new System.Drawing.Point(0, 3);
            this.tabMain.Name = "tabMain";
            this.tabMain.SelectedIndex = 0;
            this.tabMain.Size = new System.Drawing.Size(176, 451);
            this.tabMain.TabIndex = 0;
            // 
            // tabGeneral
            // 
            this.tabGeneral.Controls.Add(this.grpDisher);
            this.tabGeneral.Controls.Add(this.grpGeneral);
            this.tabGeneral.Controls.Add(this.grpTextureFormat);
            this.tabGeneral.Controls.Add(this.grpSpriteType);
            this.tabGeneral.Controls.Add(this.grpTransparent);
            this.tabGeneral.Location = new System.Drawing.Point(4, 22);
            this.tabGeneral.Name = "tabGeneral";
            this.tabGeneral.Padding = new System.Windows.Forms.Padding(3);
            this.tabGeneral.Size = new System.Drawing.Size(168, 425);
            this.tabGeneral.TabIndex = 3;
            this.tabGeneral.Text = "General";
            this.tabGeneral.UseVisualStyleBackColor = true;
            // 
            // grpDisher
            // 
            this.grpDisher.Controls.Add(this.trbDisher);
            this.grpDisher.Location = new System.Drawing.Point(3, 349);
            this.grpDisher.Name = "grpDisher";
            this.grpDisher.Size = new System.Drawing.Size(162, 70);
            this.grpDisher.TabIndex = 3;
            this.grpDisher.TabStop = false;
            this.grpDisher.Text = "Dither Level:";
            // 
            // trbDisher
            // 
            this.trbDisher.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.trbDisher.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.trbDisher.Location = new System.Drawing.Point(9, 18);
            this.trbDisher.Maximum = 8;
            this.trbDisher.Name = "trbDisher";
            this.trbDisher.Size = new System.Drawing.Size(147, 45);
            this.trbDisher.TabIndex = 8;
            this.trbDisher.ValueChanged += new System.EventHandler(this.SprSaveConfigWidget_ControlChanged);
            // 
            // grpGeneral
            // 
            this.grpGeneral.Controls.Add(this.chkAnimateLayers);
            this.grpGeneral.Controls.Add(this.chkCommonPellate);
            this.grpGeneral.Controls.Add(this.chkFullPellate);
            this.grpGeneral.Controls.Add(this.chkOnlyActiveLayers);
            this.grpGeneral.Controls.Add(this.lblPallateIndex);
            this.grpGeneral.Controls.Add(this.numPallateIndex);
            this.grpGeneral.Location = new System.Drawing.Point(3, 122);
            this.grpGeneral.Name = "grpGeneral";
            this.grpGeneral.Size = new System.Drawing.Size(162, 145);
            this.grpGeneral.TabIndex = 2;
            this.grpGeneral.TabStop = false;
            this.grpGeneral.Text = "General:";
            // 
            // chkAnimateLayers
            // 
            this.chkAnimateLayers.AutoSize = true;
            this.chkAnimateLayers.Location = new System.Drawing.Point(6, 19);
            this.chkAnimateLayers.Name = "chkAnimateLayers";
            this.chkAnimateLayers.Size = new System.Drawing.Size(98, 17);
            this.chkAnimateLayers.TabIndex = 0;
            this.chkAnimateLayers.Text = "Animate Layers";
            this.chkAnimateLayers.UseVisualStyleBackColor = true;
            this.chkAnimateLayers.CheckedChanged += new System.EventHandler(this.SprSaveConfigWidget_ControlChanged);
            // 
            // chkCommonPellate
            // 
            this.chkCommonPellate.Enabled = false;
            this.chkCommonPellate.Location = new System.Drawing.Point(6, 68);
            this.chkCommonPellate.Name = "chkCommonPellate";
            this.chkCommonPellate.Size = new System.Drawing.Size(130, 19);
            this.chkCommonPellate.TabIndex = 1;
            this.chkCommonPellate.Text = "Common Palette";
            this.chkCommonPellate.CheckedChanged += new System.EventHandler(this.SprSaveConfigWidget_ControlChanged);
            // 
            // chkFullPellate
            // 
            this.chkFullPellate.Location = new System.Drawing.Point(6, 93);
            this.chkFullPellate.Name = "chkFullPellate";
            this.chkFullPellate.Size = new System.Drawing.Size(130, 19);
            this.chkFullPellate.TabIndex = 1;
            this.chkFullPellate.Text = "Force 256 Palette";
            this.chkFullPellate.CheckedChanged += new System.EventHandler(this.SprSaveConfigWidget_ControlChanged);
            // 
            // chkOnlyActiveLayers
            // 
            this.chkOnlyActiveLayers.Enabled = false;
            this.chkOnlyActiveLayers.Location = new System.Drawing.Point(6, 117);
            this.chkOnlyActiveLayers.Name = "chkOnlyActiveLayers";
            this.chkOnlyActiveLayers.Size = new System.Drawing.Size(130, 19);
            this.chkOnlyActiveLayers.TabIndex = 1;
            this.chkOnlyActiveLayers.Text = "Only active layers";
            this.chkOnlyActiveLayers.CheckedChanged += new System.EventHandler(this.SprSaveConfigWidget_ControlChanged);
            // 
            // lblPallateIndex
            // 
            this.lblPallateIndex.AutoSize = true;
            this.lblPallateIndex.Location = new System.Drawing.Point(3, 44);
            this.lblPallateIndex.Name = "lblPallateIndex";
            this.lblPallateIndex.Size = new System.Drawing.Size(75, 13);
            this.lblPallateIndex.TabIndex = 7;
            this.lblPallateIndex.Text = "Palette Frame:";
            // 
            // numPallateIndex
            // 
            this.numPallateIndex.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.numPallateIndex.Enabled = false;
            this.numPallateIndex.Location = new System.Drawing.Point(104, 42);
            this.numPallateIndex.Maximum = new decimal(new int[] {
            256,
            0,
            0,
            0});
            this.numPallateIndex.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numPallateIndex.Name = "numPallateIndex";
            this.numPallateIndex.Size = new System.Drawing.Size(52, 20);
            this.numPallateIndex.TabIndex = 8;
            this.numPallateIndex.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numPallateIndex.ValueChanged += new System.EventHandler(this.SprSaveConfigWidget_ControlChanged);
            // 
            // grpTextureFormat
            // 
            this.grpTextureFormat.Controls.Add(this.cboTextureFormat);
            this.grpTextureFormat.Location = new System.Drawing.Point(3, 64);
            this.grpTextureFormat.Name = "grpTextureFormat";
            this.grpTextureFormat.Size = new System.Drawing.Size(162, 52);
            this.grpTextureFormat.TabIndex = 1;
            this.grpTextureFormat.TabStop = false;
            this.grpTextureFormat.Text = "Texture Format:";
            // 
            // cboTextureFormat
            // 
            this.cboTextureFormat.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.cboTextureFormat.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboTextureFormat.FormattingEnabled = true;
            this.cboTextureFormat.Items.AddRange(new object[] {
            "Normal",
            "Additive",
            "Indexalpha",
            "Alphatest"});
            this.cboTextureFormat.Location = new System.Drawing.Point(9, 19);
            this.cboTextureFormat.Name = "cboTextureFormat";
            this.cboTextureFormat.Size = new System.Drawing.Size(147, 21);
            this.cboTextureFormat.TabIndex = 0;
            this.cboTextureFormat.SelectedIndexChanged += new System.EventHandler(this.SprSaveConfigWidget_ControlChanged);
            // 
            // grpSpriteType
            // 
            this.grpSpriteType.Controls.Add(this.cboSpriteType);
            this.grpSpriteType.Location = new System.Drawing.Point(3, 6);
            this.grpSpriteType.Name = "grpSpriteType";
            this.grpSpriteType.Size = new System.Drawing.Size(162, 52);
            this.grpSpriteType.TabIndex = 0;
            this.grpSpriteType.TabStop = false;
            this.grpSpriteType.Text = "Sprite Type:";
            // 
            // cboSpriteType
            // 
            this.cboSpriteType.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.cboSpriteType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboSpriteType.FormattingEnabled = true;
            this.cboSpriteType.Items.AddRange(new object[] {
            "VP Parallel Upright",
            "Facing Upright",
            "VP Parallel",
            "Oriented",
            "VP Parallel Oriented"});
            this.cboSpriteType.Location = new System.Drawing.Point(9, 18);
            this.cboSpriteType.Name = "cboSpriteType";
            this.cboSpriteType.Size = new System.Drawing.Size(147, 21);
            this.cboSpriteType.TabIndex = 0;
            this.cboSpriteType.SelectedIndexChanged += new System.EventHandler(this.SprSaveConfigWidget_ControlChanged);
            // 
            // grpTransparent
            // 
            this.grpTransparent.Controls.Add(this.trbTransparent);
            this.grpTransparent.Location = new System.Drawing.Point(3, 273);
            this.grpTransparent.Name = "grpTransparent";
            this.grpTransparent.Size = new System.Drawing.Size(162, 70);
            this.grpTransparent.TabIndex = 2;
            this.grpTransparent.TabStop = false;
            this.grpTransparent.Text = "Transparent Sensitivity:";
            // 
            // trbTransparent
            // 
            this.trbTransparent.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.trbTransparent.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.trbTransparent.Enabled = false;
            this.trbTransparent.Location = new System.Drawing.Point(9, 18);
            this.trbTransparent.Maximum = 255;
            this.trbTransparent.Name = "trbTransparent";
            this.trbTransparent.Size = new System.Drawing.Size(147, 45);
            this.trbTransparent.TabIndex = 8;
            this.trbTransparent.ValueChanged += new System.EventHandler(this.SprSaveConfigWidget_ControlChanged);
            // 
            // SprSaveConfigWidget
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.Controls.Add(this.tabMain);
            this.Name = "SprSaveConfigWidget";
            this.Size = new System.Drawing.Size(178, 430);
            this.tabMain.ResumeLayout(false);
            this.tabGeneral.ResumeLayout(false);
            this.grpDisher.ResumeLayout(false);
            this.grpDisher.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.trbDisher)).EndInit();
            this.grpGeneral.ResumeLayout(false);
            this.grpGeneral.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numPallateIndex)).EndInit();
            this.grpTextureFormat.ResumeLayout(false);
            this.grpSpriteType.ResumeLayout(false);
            this.grpTransparent.ResumeLayout(false);
            this.grpTransparent.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.trbTransparent)).EndInit();
            this.ResumeLayout(false);

        }

        // checkbox boolean disabler
        private void SprSaveConfigWidget_ControlChanged(object sender, EventArgs e)
        {
            if (bUpdatingToken == false) { UpdateToken(); }

            // The palette frame is editable only when layers are animated and no common palette is
            // used; the common-palette and active-layers options depend on animation alone.
            if (sender == chkAnimateLayers) { numPallateIndex.Enabled = (chkAnimateLayers.Checked && !chkCommonPellate.Checked); chkCommonPellate.Enabled = chkAnimateLayers.Checked; chkOnlyActiveLayers.Enabled = chkAnimateLayers.Checked; }
            if (sender == chkCommonPellate) { numPallateIndex.Enabled = (chkAnimateLayers.Checked && !chkCommonPellate.Checked); }
            // Transparent sensitivity is enabled only when the alpha-test texture format is
            // selected.
            if (sender == cboTextureFormat) { trbTransparent.Enabled = (cboTextureFormat.SelectedIndex == (int)SprFile.TextureFormat.TextureFormatAlphaTest); }
        }
    }
}
