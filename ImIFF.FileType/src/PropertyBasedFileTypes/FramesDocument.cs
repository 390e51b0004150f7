/*
 * Turns decoded frames into the host's document: one bitmap layer per frame in list order, sized
 * like the first frame, with resolution set in inches when both DPI values are positive. Only the
 * first layer is visible.
 */
using System.Collections.Generic;
using System.Drawing;
using PaintDotNet;
using FileFormats;

namespace PropertyBasedFileTypes
{
    internal static class FramesDocument
    {
        /// <summary>
        /// Builds the host's document from decoded frames, one layer a frame, for every file type
        /// of the plug-ins.
        /// </summary>
        public static Document Create(List<FrameItem> frames, SizeF imageDpi, bool isAnim)
        {
            // frames must hold at least one item; later frames are not compared with the first
            // frame's size.
            var document = new Document(frames[0].Image.Size);

            if (imageDpi.Width > 0 && imageDpi.Height > 0)
            {
                document.DpuUnit = MeasurementUnit.Inch;
                document.DpuX = imageDpi.Width;
                document.DpuY = imageDpi.Height;
            }
            long prevDur = -1;
            for (int i = 0; i < frames.Count; i++)
            {
                System.Drawing.Bitmap frame = frames[i].Image;
                var surface = Surface.CopyFromBitmap(frame);
                var dest = new BitmapLayer(surface);

                if (isAnim)
                {
                    // The !ST duration suffix is written only when the duration differs from the
                    // last one written; durations 100, 100, 50 give "Frame 1 !ST100", "Frame 2",
                    // "Frame 3 !ST50". Since prevDur starts at -1, a first frame with any
                    // non-negative duration is tagged.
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
                dest.Visible = (i == 0);

                document.Layers.Add(dest);
                // The surface holds its own copy of the pixels, so the frame's bitmap is disposed
                // here and must not be used afterwards.
                frame.Dispose();
            }
            return document;
        }
    }
}
