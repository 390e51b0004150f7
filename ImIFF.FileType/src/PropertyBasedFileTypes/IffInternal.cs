/*
 * Turns an IFF stream into a Paint.NET Document. FileFormatIFF decodes the stream into a frame
 * list and a resolution, and FramesDocument builds the document from these. Both file types route
 * their OnLoad calls through Load here.
 */
using System.Drawing;
using System.IO;
using PaintDotNet;
using System.Collections.Generic;
using FileFormats;

namespace PropertyBasedFileTypes
{
    using System.Runtime.InteropServices;

    internal class IffInternal
    {
        public const string PLUGIN_HOME_LINK = @"http://plugins.example/viewforum.php?title=Paint.NET Tools";
        public const string PLUGIN_FRIENDLY_NAME = @"ImIFF.FileType";
        public const string PLUGIN_FRIENDLY_VERSION = @"v1.1";

        public enum TuplTypeEnum
        {
            NONE = 0,
            BLACKANDWHITE_PLAIN = 1,
            GRAYSCALE_PLAIN = 2,
            RGB_PLAIN = 3,
            BLACKANDWHITE_RAW = 4,
            GRAYSCALE_RAW = 5,
            RGB_RAW = 6,
            ARBITRARY = 7,
            BLACKANDWHITE = 8,
            GRAYSCALE = 9,
            RGB = 10,
            BLACKANDWHITE_ALPHA = 11,
            GRAYSCALE_ALPHA = 12,
            RGB_ALPHA = 13,
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern void OutputDebugString(string message);

        public IffInternal(string selectedSubType)
        {

        }

        public PaintDotNet.Document Load(Stream input)
        {
            System.Drawing.SizeF imageDpi;
            List<FrameItem> frames;
            // A fresh decoder per call, so no decoder instance state carries over from an earlier
            // load.
            FileFormatIFF format = new FileFormatIFF();
            // The bool result is passed on to FramesDocument.Create as its animation flag,
            // together with the decoded frames and resolution.
            var isAnim = format.Load(input, null, out imageDpi, out frames);
            return FramesDocument.Create(frames, imageDpi, isAnim);
        }
    }
}
