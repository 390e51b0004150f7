using System.Drawing;
using System.IO;
using PaintDotNet;
using IO = PaintDotNet.IO;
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

        /// <summary>
        /// Turns every decoded frame into one layer. Throws if the decoder returns no frames,
        /// because frames[0] sizes the document.
        /// </summary>
        public PaintDotNet.Document Load(Stream input)
        {
            System.Drawing.SizeF imageDpi;
            List<FrameItem> frames;
            FileFormatIFF format = new FileFormatIFF();
            var isAnim = format.Load(input, null, out imageDpi, out frames);
            var document = new Document(frames[0].Image.Size);

            // Resolution is applied only when both axes are positive; otherwise the document keeps
            // its default.
            if (imageDpi.Width > 0 && imageDpi.Height > 0)
            {
                document.DpuUnit = MeasurementUnit.Inch;
                document.DpuX = imageDpi.Width;
                document.DpuY = imageDpi.Height;
            }
            // -1 ensures the first animation frame always gets a timing marker, since it can never
            // equal a real duration.
            long prevDur = -1;
            for (int i = 0; i < frames.Count; i++)
            {
                System.Drawing.Bitmap frame = frames[i].Image;
                var surface = Surface.CopyFromBitmap(frame);
                var dest = new BitmapLayer(surface);

                if (isAnim)
                {
                    // The "!ST" marker is written only where timing changes. Durations 5, 5, 8
                    // give "Frame 1 !ST5", "Frame 2", "Frame 3 !ST8".
                    if (frames[i].Duration != prevDur)
                    {
                        prevDur = frames[i].Duration;
                        dest.Name = @"Frame " + (i + 1) + @" !ST" + prevDur;
                    }
                    else
                    {
                        dest.Name = @"Frame " + (i + 1);
                    }
                }
                else
                {
                    dest.Name = @"Image " + (i + 1);
                }

                dest.Opacity = 255;
                dest.SetBlendOp(new global::PaintDotNet.UserBlendOps.NormalBlendOp());
                // Only the first layer is visible, so the canvas shows one picture instead of all
                // frames stacked.
                dest.Visible = (i == 0);

                document.Layers.Add(dest);
                // The surface holds its own copy of the pixels, so the source bitmap is released
                // here, leaving FrameItem.Image disposed.
                frame.Dispose();
            }
            return document;
        }
    }
}
