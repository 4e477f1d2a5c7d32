/*
 * Opens and saves sprites from the command line through the sprite file type. "open" loads through
 * the type's Load, prints the canvas size and each layer's name, and writes layer i as (i + 1).png
 * in the folder. "save" stacks the pictures as layers of one document, shows the type's save
 * widget in a dialog, and writes the sprite. Exit codes are 0 on success, 1 for a refused file or
 * a cancelled dialog, and 2 for bad arguments.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PaintDotNet;
using SprFileTypePlugin;

namespace SprHost
{
    // Does the host editor's part: finds the sprite file type through the factory, opens a sprite
    // into layer pictures, and saves pictures as a sprite through the save dialog.
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Both commands need three arguments at least, so save always gets one picture or more
            // and its document is never left null.
            if (args.Length < 3 || (args[0] != "open" && args[0] != "save"))
            {
                Console.Error.WriteLine("usage: SprHost open <in.spr> <folder> | save <out.spr> <layer.png>...");
                return 2;
            }

            // First throws InvalidOperationException when no type lists ".spr", and the match is
            // exact and case-sensitive.
            FileType fileType = new SPRFileTypes().GetFileTypeInstances().First(t => t.Extensions.Contains(".spr"));
            return args[0] == "open" ? Open(fileType, args[1], args[2]) : Save(fileType, args[1], args.Skip(2).ToArray());
        }

        private static int Open(FileType fileType, string path, string folder)
        {
            Document document;
            // Only format errors and a truncated file become exit code 1; any other failure, such
            // as a missing input file, escapes Main.
            try
            {
                using (FileStream input = File.OpenRead(path))
                {
                    document = fileType.Load(input);
                }
            }
            catch (Exception e) when (e is FormatException || e is EndOfStreamException)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }

            Console.WriteLine("{0}x{1}", document.Width, document.Height);
            Directory.CreateDirectory(folder);
            for (int i = 0; i < document.Layers.Count; i++)
            {
                // The cast assumes every loaded layer is a BitmapLayer, and with alpha true the
                // PNG keeps each pixel's alpha.
                Surface surface = ((BitmapLayer)document.Layers[i]).Surface;
                Console.WriteLine(document.Layers[i].Name);
                surface.CreateAliasedBitmap(surface.Bounds, true).Save(Path.Combine(folder, (i + 1) + ".png"), ImageFormat.Png);
            }
            return 0;
        }

        private static int Save(FileType fileType, string path, string[] pictures)
        {
            Document document = null;
            foreach (string picturePath in pictures)
            {
                Bitmap picture = new Bitmap(picturePath);
                // The first picture fixes the canvas size. Later pictures are clipped to it, and
                // where one is smaller the rest of its layer keeps the layer's initial pixels: a
                // 10x6 picture after an 8x8 one fills 8x6 and leaves rows 6 and 7 untouched.
                document = document ?? new Document(picture.Width, picture.Height);
                BitmapLayer layer = Layer.CreateBackgroundLayer(document.Width, document.Height);
                layer.Name = Path.GetFileNameWithoutExtension(picturePath);
                for (int y = 0; y < Math.Min(picture.Height, document.Height); y++)
                {
                    for (int x = 0; x < Math.Min(picture.Width, document.Width); x++)
                    {
                        Color c = picture.GetPixel(x, y);
                        layer.Surface[x, y] = new ColorBgra { B = c.B, G = c.G, R = c.R, A = c.A };
                    }
                }
                document.Layers.Add(layer);
            }

            SaveConfigWidget widget = fileType.CreateSaveConfigWidget();
            widget.Token = fileType.CreateDefaultSaveConfigToken();
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(10, widget.Bottom + 8) };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(ok.Right + 10, ok.Top) };
            Form dialog = new Form
            {
                Text = "Save Configuration",
                ClientSize = new Size(widget.Width, ok.Bottom + 8),
                AcceptButton = ok,
                CancelButton = cancel
            };
            dialog.Controls.AddRange(new Control[] { widget, ok, cancel });
            if (dialog.ShowDialog() != DialogResult.OK)
            {
                return 1;
            }

            // The output file is created only after OK, so cancelling leaves any existing file at
            // path as it was.
            using (FileStream output = File.Create(path))
            {
                fileType.Save(document, output, widget.Token, new Surface(document.Width, document.Height),
                    (sender, e) => Console.WriteLine("{0:0}%", e.Percent));
            }
            Console.WriteLine("saved {0}", path);
            return 0;
        }
    }
}
