// Stand-in for the host paint program's plug-in API: only the types and members that the plug-ins
// and the host example use. The host program itself is not part of this project.
using System;
using System.Collections.Generic;
using System.IO;
using PaintDotNet.PropertySystem;

namespace PaintDotNet
{
    [Flags]
    public enum FileTypeFlags
    {
        SupportsLayers = 1,
        SupportsLoading = 2,
    }

    public delegate void ProgressEventHandler(object sender, EventArgs e);

    public class PropertyBasedSaveConfigToken
    {
    }

    public abstract class FileType
    {
        public string Name { get; }
        public FileTypeFlags Flags { get; }
        public string[] Extensions { get; }

        protected FileType(string name, FileTypeFlags flags, string[] extensions)
        {
            Name = name;
            Flags = flags;
            Extensions = extensions;
        }

        /// <summary>What the host calls to open a file.</summary>
        public Document Load(Stream input)
        {
            return OnLoad(input);
        }

        protected abstract Document OnLoad(Stream input);
    }

    public abstract class PropertyBasedFileType : FileType
    {
        protected PropertyBasedFileType(string name, FileTypeFlags flags, string[] extensions)
            : base(name, flags, extensions)
        {
        }

        public abstract PropertyCollection OnCreateSavePropertyCollection();

        protected abstract void OnSaveT(Document input, Stream output, PropertyBasedSaveConfigToken token, Surface scratchSurface, ProgressEventHandler progressCallback);
    }

    public interface IFileTypeFactory
    {
        FileType[] GetFileTypeInstances();
    }

    public interface IPluginSupportInfo
    {
        string DisplayName { get; }
        Version Version { get; }
        string Author { get; }
        string Copyright { get; }
        Uri WebsiteUri { get; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly)]
    public sealed class PluginSupportInfoAttribute : Attribute
    {
        public Type Type { get; }

        public PluginSupportInfoAttribute(Type type)
        {
            Type = type;
        }
    }
}

namespace PaintDotNet.PropertySystem
{
    public abstract class Property
    {
    }

    public class PropertyCollection
    {
        public IList<Property> Properties { get; }

        public PropertyCollection(IEnumerable<Property> properties, IEnumerable<object> rules)
        {
            // The rules argument is ignored in this stub, while the host's PropertyCollection
            // applies its rules to the properties it holds.
            Properties = new List<Property>(properties);
        }
    }
}
