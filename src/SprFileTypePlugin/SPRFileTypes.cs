/*
 * Registers the Half-Life sprite format with Paint.NET. The factory hands out the single
 * SprFileType instance, which declares the .spr extension and supplies the save widget and default
 * token. It passes each load or save to a new SprFile.
 */
using PaintDotNet;
using PaintDotNet.Data;
using System;
using System.Runtime.InteropServices;

namespace SprFileTypePlugin
{
    public class SPRFileTypes : IFileTypeFactory
    {
        private static readonly FileType Spr = new SprFileType();

        public FileType[] GetFileTypeInstances()
        {
            // Returns a copy, so a caller that changes the array cannot alter the shared static
            // list.
            return (FileType[])FileTypes.Clone();
        }

        /// <summary>
        /// Static initializers run in textual order, so Spr is already set when this array is
        /// built.
        /// </summary>
        private static readonly FileType[] FileTypes = new[]
                                                          {
                                                              Spr
                                                          };
    }

    [Guid("6638f405-98b4-44ae-b84f-68da04064584")]
    public class SprFileType : FileType
    {
        public SprFileType()
            : base("Half-Life Sprite",
                FileTypeFlags.SupportsLoading | FileTypeFlags.SupportsSaving | FileTypeFlags.SavesWithProgress,
                new[] { ".spr" })
        {
        }

        public override SaveConfigWidget CreateSaveConfigWidget()
        {
            return new SprSaveConfigWidget();
        }

        protected override SaveConfigToken OnCreateDefaultSaveConfigToken()
        {
            return new SprSaveConfigToken();
        }

        protected override void OnSave(Document input, System.IO.Stream output, SaveConfigToken token, Surface scratchSurface, ProgressEventHandler callback) 
        {
            var file = new SprFile();
            // A token that is not an SprSaveConfigToken makes this cast throw
            // InvalidCastException.
            file.Save(output, input, (SprSaveConfigToken)token, scratchSurface, callback);
        }

        protected override Document OnLoad(System.IO.Stream input)
        {
            var file = new SprFile();
            return file.Load(input);
        }
    }
}
