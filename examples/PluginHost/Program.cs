/*
 * Acts as a minimal host: it scans the program's own folder for DLLs, creates every exported
 * non-interface IFileTypeFactory and collects the file types it returns. The first file type whose
 * extensions include the input's extension, ignoring case, loads the image. The host then prints
 * size and resolution and saves each layer as a numbered PNG in the output folder. Exit codes are
 * 0 on success, 1 when no file type matches or loading fails, and 2 when the image argument is
 * missing.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using PaintDotNet;

namespace PluginHost
{
    /// <summary>
    /// Does the host program's part and no more: loads every plug-in assembly beside it, opens
    /// one image with the file type its extension names, prints the document and writes each
    /// layer as a PNG.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: PluginHost <image> [outdir]");
                return 2;
            }

            var fileTypes = new List<FileType>();
            foreach (string path in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
            {
                // Each matching factory type must carry a PluginSupportInfoAttribute naming a
                // class with a public parameterless constructor; its details are printed before
                // the factory's file types are added.
                foreach (Type type in Assembly.LoadFrom(path).GetExportedTypes().Where(t => typeof(IFileTypeFactory).IsAssignableFrom(t) && !t.IsInterface))
                {
                    var info = (IPluginSupportInfo)Activator.CreateInstance(type.GetCustomAttribute<PluginSupportInfoAttribute>().Type);
                    Console.WriteLine("Plug-in " + info.DisplayName + " " + info.Version + " by " + info.Author + ", " + info.Copyright + ", " + info.WebsiteUri);
                    fileTypes.AddRange(((IFileTypeFactory)Activator.CreateInstance(type)).GetFileTypeInstances());
                }
            }

            string extension = Path.GetExtension(args[0]);
            // Path.GetExtension keeps the dot, e.g. ".webp", the form in which file types register
            // their extensions; when two file types claim one extension, the one collected first
            // wins, in the order Directory.GetFiles lists the DLLs.
            FileType fileType = fileTypes.FirstOrDefault(ft => ft.Extensions.Contains(extension, StringComparer.OrdinalIgnoreCase));
            if (fileType == null)
            {
                Console.Error.WriteLine(args[0] + ": no file type opens " + extension + " files");
                return 1;
            }

            Document document;
            try
            {
                using (Stream input = File.OpenRead(args[0]))
                    document = fileType.Load(input);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(args[0] + ": " + e.Message);
                return 1;
            }

            Console.WriteLine(fileType.Name + ": " + document.Width + " x " + document.Height + ", " + document.DpuX + " x " + document.DpuY + " per " + document.DpuUnit);
            string outdir = args.Length > 1 ? args[1] : ".";
            Directory.CreateDirectory(outdir);
            for (int i = 0; i < document.Layers.Count; i++)
            {
                // The cast expects every layer to be a BitmapLayer, as FramesDocument builds them;
                // layer files are numbered from 1 and overwrite files of the same name.
                var layer = (BitmapLayer)document.Layers[i];
                Console.WriteLine("Layer " + (i + 1) + ": " + layer.Name + (layer.Visible ? " (visible)" : " (hidden)"));
                layer.Surface.CreateAliasedBitmap().Save(Path.Combine(outdir, "layer" + (i + 1) + ".png"), ImageFormat.Png);
            }
            return 0;
        }
    }
}
