/*
 * Holds the sprite save settings. The public constructor sets the defaults and Clone copies them
 * through the protected constructor. GetCreateOptions passes the subset that SprFile.Save reads as
 * options, and Validate range-checks the two enums.
 */
using PaintDotNet;
using System;

namespace SprFileTypePlugin
{
    [Serializable]
    internal class SprSaveConfigToken : SaveConfigToken
    {
        public SprFile.SpriteType eSpriteType;
        public SprFile.TextureFormat eTextureFormat;
        public bool bAnimateLayers;
        /// <summary>
        /// Index of the frame whose palette is used when bCommonPellate is off; Save clamps it to
        /// the layer count.
        /// </summary>
        public uint uiPallateIndex;
        /// <summary>
        /// Alpha threshold for alpha-test: pixels with alpha at or below it are written with the
        /// transparent index.
        /// </summary>
        public byte btTransparent;
        /// <summary>
        /// When set, Save quantizes all frames together into one palette instead of taking frame
        /// uiPallateIndex's palette.
        /// </summary>
        public bool bCommonPellate;
        /// <summary>
        /// When set, the written palette is padded to 256 entries.
        /// </summary>
        public bool bFullPellate;
        /// <summary>
        /// When set, Save keeps only visible layers as frames.
        /// </summary>
        public bool bOnlyActiveLayers;
        /// <summary>
        /// Dither level given to every OctreeQuantizer that Save creates.
        /// </summary>
        public byte btDisher;

        public SprSaveConfigToken()
        {
            eTextureFormat = SprFile.TextureFormat.TextureFormatNormal;
            eSpriteType = SprFile.SpriteType.SpriteTypeVPParallel;

            bAnimateLayers = false;
            uiPallateIndex = 0;
            btTransparent = 0;
            bCommonPellate = false;
            bFullPellate = true;
            bOnlyActiveLayers = false;
            btDisher = 0;
        }

        protected SprSaveConfigToken(SprSaveConfigToken token)
        {
            eTextureFormat = token.eTextureFormat;
            eSpriteType = token.eSpriteType;

            bAnimateLayers = token.bAnimateLayers;
            uiPallateIndex = token.uiPallateIndex;
            btTransparent = token.btTransparent;
            bCommonPellate = token.bCommonPellate;
            bFullPellate = token.bFullPellate;
            bOnlyActiveLayers = token.bOnlyActiveLayers;
            btDisher = token.btDisher;
        }

        public override object Clone()
        {
            return new SprSaveConfigToken(this);
        }

        public SprFile.CreateOptions GetCreateOptions()
        {
            SprFile.CreateOptions options = new SprFile.CreateOptions();
            options.eSpriteType = eSpriteType;
            options.eTextureFormat = eTextureFormat;
            options.uiPallateIndex = uiPallateIndex;
            options.btTransparent = btTransparent;
            options.btDisher = btDisher;

            return options;
        }

        public override void Validate()
        {
            // Rejects the None sentinel and every value from Count upward.
            if (eSpriteType == SprFile.SpriteType.SpriteTypeNone || eSpriteType >= SprFile.SpriteType.SpriteTypeCount)
            {
                throw new ArgumentOutOfRangeException("Unrecognised sprite type (" + eSpriteType + ").");
            }
            if (eTextureFormat == SprFile.TextureFormat.TextureFormatNone || eTextureFormat >= SprFile.TextureFormat.TextureFormatCount)
            {
                throw new ArgumentOutOfRangeException("Unrecognised texture format (" + eTextureFormat + ").");
            }
        }
    }
}
