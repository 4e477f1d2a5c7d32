// Stand-in for the host image editor's file type API, written from this plug-in's callers.
using System;
using System.IO;
using System.Windows.Forms;

namespace PaintDotNet
{
    [Flags]
    public enum FileTypeFlags
    {
        SupportsLoading = 1,
        SupportsSaving = 2,
        SavesWithProgress = 4
    }

    public abstract class FileType
    {
        protected FileType(string name, FileTypeFlags flags, string[] extensions)
        {
            Name = name;
            Flags = flags;
            Extensions = extensions;
        }

        public string Name { get; }

        public FileTypeFlags Flags { get; }

        public string[] Extensions { get; }

        public abstract SaveConfigWidget CreateSaveConfigWidget();

        protected abstract SaveConfigToken OnCreateDefaultSaveConfigToken();

        protected abstract void OnSave(Document input, Stream output, SaveConfigToken token, Surface scratchSurface, ProgressEventHandler callback);

        protected abstract Document OnLoad(Stream input);

        public SaveConfigToken CreateDefaultSaveConfigToken()
        {
            return OnCreateDefaultSaveConfigToken();
        }

        /// <summary>
        /// This stub calls OnLoad whatever the flags are, unlike Paint.NET, which refuses a type
        /// without SupportsLoading.
        /// </summary>
        public Document Load(Stream input)
        {
            return OnLoad(input);
        }

        public void Save(Document input, Stream output, SaveConfigToken token, Surface scratchSurface, ProgressEventHandler callback)
        {
            // The host refuses a bad token before anything is written.
            token.Validate();
            OnSave(input, output, token, scratchSurface, callback);
        }
    }

    [Serializable]
    public abstract class SaveConfigToken : ICloneable
    {
        public abstract object Clone();

        public virtual void Validate()
        {
        }
    }

    public abstract class SaveConfigWidget : UserControl
    {
        protected FileType fileType;
        protected SaveConfigToken token;

        protected SaveConfigWidget()
        {
            InitFileType();
            token = fileType.CreateDefaultSaveConfigToken();
        }

        protected abstract void InitFileType();

        protected abstract void InitTokenFromWidget();

        protected abstract void InitWidgetFromToken(SaveConfigToken sourceToken);

        protected void UpdateToken()
        {
            InitTokenFromWidget();
        }

        public SaveConfigToken Token
        {
            get { return token; }
            set
            {
                token = (SaveConfigToken)value.Clone();
                InitWidgetFromToken(token);
            }
        }
    }

    public delegate void ProgressEventHandler(object sender, ProgressEventArgs e);

    public class ProgressEventArgs : EventArgs
    {
        public ProgressEventArgs(double percent)
        {
            Percent = percent;
        }

        public double Percent { get; }
    }
}

namespace PaintDotNet.Data
{
    public interface IFileTypeFactory
    {
        FileType[] GetFileTypeInstances();
    }
}
