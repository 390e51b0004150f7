/*
 * Supplies Paint.NET with one file type instance, ImAwebpFileType, from this plugin.
 */
using PaintDotNet;

namespace PropertyBasedFileTypes
{
    [PluginSupportInfo(typeof(PluginSupportInfo))]
    public sealed class FileTypeFactory : IFileTypeFactory
    {
        public FileType[] GetFileTypeInstances()
        {
            return new FileType[] { 
				new ImAwebpFileType(),
            };
        }
    }
}
