/*
 * Hands Paint.NET two file types, one for IFF still images and one for IFF animations, each time
 * it asks the plugin for them.
 */
namespace PropertyBasedFileTypes
{
    using System;
    using System.Reflection;
    using PaintDotNet;
    using System.Drawing.Imaging;

    [PluginSupportInfo(typeof(PluginSupportInfo))]
    public sealed class FileTypeFactory
        : IFileTypeFactory
    {
        public FileType[] GetFileTypeInstances()
        {
            return new FileType[] { new IffIlbmFileType(), new IffAnimFileType() };
        }
    }
}
