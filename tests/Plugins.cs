/*
 * Holds what the tests of both plug-ins share. A byte array is opened the way the host opens a
 * file: the FileType that claims the extension is picked and its Load is called. Layer names and
 * pixels are then read back. PluginInfoTests checks the support info that each factory points to
 * through its attribute.
 */
extern alias iff;
extern alias webp;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using PaintDotNet;
using Xunit;

/// <summary>What the tests of both plug-ins share: the host's part, and the plug-in info.</summary>
public static class Plugins
{
    /// <summary>Opens the file as the host does; with trickle, from a stream that gives at most 3 bytes a read.</summary>
    internal static Document Open(IFileTypeFactory factory, string extension, byte[] file, bool trickle = false)
    {
        // Single throws unless exactly one of the factory's file types lists the extension, so a
        // mistyped or shared extension fails the test.
        FileType fileType = factory.GetFileTypeInstances().Single(t => t.Extensions.Contains(extension));
        return fileType.Load(trickle ? new Trickle(file) : new MemoryStream(file));
    }

    private class Trickle : MemoryStream
    {
        public Trickle(byte[] file) : base(file) { }

        /// <summary>
        /// Gives at most 3 bytes a call, so a loader that expects Read to fill its buffer gets
        /// short data.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 3));
    }

    internal static Color Pixel(Document document, int layer, int x, int y) =>
        ((BitmapLayer)document.Layers[layer]).Surface.CreateAliasedBitmap().GetPixel(x, y);

    internal static string[] Names(Document document) => document.Layers.Select(l => l.Name).ToArray();

    /// <summary>
    /// Only the low 24 bits are compared, so alpha is ignored.
    /// </summary>
    internal static void AssertColour(int rgb, Color colour) => Assert.Equal(rgb, colour.ToArgb() & 0xFFFFFF);
}

public class PluginInfoTests
{
    [Theory]
    [InlineData(typeof(iff::PropertyBasedFileTypes.FileTypeFactory), "ImIFF.FileType", "1.1.0.0")]
    [InlineData(typeof(webp::PropertyBasedFileTypes.FileTypeFactory), "ImAwebp.FileType", "1.0.0.0")]
    public void PluginSupportInfo(Type factory, string name, string version)
    {
        var attribute = (PluginSupportInfoAttribute)Attribute.GetCustomAttribute(factory, typeof(PluginSupportInfoAttribute));
        // The attribute names a type, which is created with its parameterless constructor and read
        // as IPluginSupportInfo.
        var info = (IPluginSupportInfo)Activator.CreateInstance(attribute.Type);

        Assert.Equal(name, info.DisplayName);
        Assert.Equal(new Version(version), info.Version);
        Assert.Equal("Alex Sample", info.Author);
        Assert.Equal("Copyright © Alex Sample", info.Copyright);
        Assert.Equal("plugins.example", info.WebsiteUri.Host);
    }
}
