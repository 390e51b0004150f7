/*
 * Decodes WebP files, still or animated, into a list of GDI+ bitmap frames and reads resolution
 * and comment text from an embedded EXIF chunk. The public load entry reads the whole stream into
 * a pinned array and passes it to the native WebP animation decoder. That decoder yields each full
 * canvas as a BGRA buffer, which is copied into a Bitmap. Before the decoder is deleted, its
 * demuxer is asked for the EXIF chunk, which ImageInfo parses. The nested ImageInfo class can also
 * build an EXIF block and attach it to a muxer when saving.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;

namespace FileFormats
{
    internal class FileFormatWEBP : FileFormat
    {
        public override string FriendlyName => "WEBP Images (Google VP8 format)";

        public override string[] Extensions => new[] { ".webp" };

        public override byte[][] Signatures => WebpSignatures;

        /// <summary>
        /// The file type is matched by this byte pattern, whose layout is kept exactly as written.
        /// </summary>
        public static byte[][] WebpSignatures = new byte[][] {
                    new byte[] { 0, 4, 0x52, 0x49, 0x46, 0x46, 8, 4, 0x57, 0x45, 0x42, 0x50, },  // RIFF size WEBP
                };

        public override FormatFlags Flags => FormatFlags.Bitmap;

        public string ResourcesBasename => LIBAWEBP.ResourcesBasename;

        /// <summary>
        /// Wraps Load and totals the frame durations into OverallMs. For example, frames of 100,
        /// 150 and 150 ms give 400. The finally block logs the frame count even when Load throws,
        /// reporting 0 while frames is still null.
        /// </summary>
        public override FramesInfo LoadFromStream(System.IO.Stream stream, out List<FrameItem> frames)
        {
            Trace.WriteLine("AWEBP: Load: LoadFromStream");

            bool isAnimation = false;

            frames = default;
            
            try
            {
                // Load's return value comes from the bitstream's animation flag, not from the
                // number of frames decoded.
                isAnimation = Load(stream, out var dpi, out var cyclesCount, out frames);
                long overallMs = 0;
                foreach (var frame in frames)
                {
                    overallMs += frame.Duration;
                }
                return new FramesInfo()
                {
                    FirstIsDefault = false,
                    IsAnimation = isAnimation,
                    Dpi = dpi,
                    OverallMs = overallMs,
                    CyclesCount = cyclesCount,
                };
            }
            finally
            {
                Trace.WriteLine("AWEBP: Load: End: " + (frames is null ? 0 : frames.Count) + (frames?.Count == 1 ? " frame" : " frames") + (isAnimation ? "" : " not") + " animated");
            }
        }

        /// <summary>
        /// Returns whether the bitstream reports animation and fills the frames, the loop count and
        /// the DPI. Each native call works on one pinned copy of the stream, so the fixed block
        /// must enclose every use of webp_data and of the decoder built on it.
        /// </summary>
        private unsafe bool Load(System.IO.Stream stream, out SizeF dpi, out int cyclesCount, out List<FrameItem> frames)
        {
            bool isAnimation = false;
            dpi = default;
            frames = new List<FrameItem>();

            var libawebp = new LIBAWEBP();

            // The native API needs the whole file in memory, and the stream length sets the buffer
            // size, so the stream must be seekable.
            var bytes = new byte[stream.Length];
            ReadFully(stream, bytes, bytes.Length);

            fixed (byte* pBytes = bytes)
            {
                var webp_data = new LIBAWEBP.WebPData(pBytes, bytes.Length);

                var bitstreamFeatures = new LIBAWEBP.WebPBitstreamFeatures();
                // A feature probe that fails rejects the data before any decoder is created, so
                // nothing native needs freeing on this path.
                if (libawebp.WebPGetFeatures(webp_data, ref bitstreamFeatures) != LIBAWEBP.VP8StatusCode.VP8_STATUS_OK)
                {
                    throw new Exception("Failed to get WebP features");
                }

                Trace.WriteLine("AWEBP: Load:   Features=" + bitstreamFeatures);

                isAnimation = bitstreamFeatures.has_animation;

                var animDecoderOptions = new LIBAWEBP.WebPAnimDecoderOptions();
                libawebp.WebPAnimDecoderOptionsInit(ref animDecoderOptions);
                // MODE_BGRA produces bytes in the same B,G,R,A order that Format32bppArgb stores
                // in memory, so BgraFromData can copy the bytes without reordering them.
                animDecoderOptions.color_mode = LIBAWEBP.WEBP_CSP_MODE.MODE_BGRA;

                var animDecoder = libawebp.WebPAnimDecoderNew(ref webp_data, animDecoderOptions);

                var animInfo = new LIBAWEBP.WebPAnimInfo();
                libawebp.WebPAnimDecoderGetInfo(animDecoder, ref animInfo);

                Trace.WriteLine("AWEBP: Load:   Animation Info: " + animInfo.canvas_width + " x " + animInfo.canvas_height + ", " + animInfo.frame_count + (animInfo.frame_count == 1 ? " frame" : " frames") + ", " + animInfo.loop_count + (animInfo.loop_count == 1 ? " cycle" : " cycles"));

                // loop_count is passed through unchanged. In the WebP format, 0 means the
                // animation loops forever.
                cyclesCount = (int)animInfo.loop_count;

                Trace.WriteLine("AWEBP: Load:   Decode image");
                long time = 0;
                int timestamp_prev = 0, fcount = 0;

                var imageInfo = new ImageInfo();
                try
                {
                    while (libawebp.WebPAnimDecoderHasMoreFrames(animDecoder))
                    {
                        ++fcount;

                        if (!libawebp.WebPAnimDecoderGetNext(animDecoder, out var imageBuffer, out var timestamp_ms))
                        {
                            throw new Exception("Failed to get next frame " + fcount);
                        }

                        // timestamp_ms is the time at which the current frame ends, so each
                        // duration is the difference from the previous end. Timestamps 100, 250
                        // and 400 give durations of 100, 150 and 150 ms and CurrentMs values of 0,
                        // 100 and 250.
                        var duration_ms = timestamp_ms - timestamp_prev;
                        timestamp_prev = timestamp_ms;
                        // Decoder output is a tightly packed full canvas at 4 bytes per pixel, so
                        // a canvas 100 pixels wide has a 400-byte stride.
                        var srcStride = (int)animInfo.canvas_width * 4;
                        // The frame buffer belongs to the decoder and is replaced on the next
                        // GetNext call, so it is copied into a managed Bitmap at once.
                        var bmp = BgraFromData(imageBuffer, srcStride, (int)animInfo.canvas_width, (int)animInfo.canvas_height);

                        FrameItem item = new FrameItem(bmp);
                        item.Duration = duration_ms;
                        item.CurrentMs = time;
                        frames.Add(item);
                        time += duration_ms;
                    }

                    // The demuxer is owned by the decoder, so EXIF has to be read here, before the
                    // finally block deletes the decoder.
                    var demuxer = libawebp.WebPAnimDecoderGetDemuxer(animDecoder);

                    if ((libawebp.WebPDemuxGetI(demuxer, LIBAWEBP.WebPFormatFeature.WEBP_FF_FORMAT_FLAGS) & LIBAWEBP.WebPFeatureFlags.EXIF_FLAG) != 0)
                    {
                        imageInfo.FromExif(libawebp, demuxer);
                    }
                }
                finally
                {
                    // Deleting the decoder in finally frees the native decoder even when a frame
                    // fails to decode.
                    libawebp.WebPAnimDecoderDelete(animDecoder);
                }

                // ImageInfo's defaults are 72 with unit 2, so a file with no EXIF still gets 72 x
                // 72 DPI. Unit 3 stores pixels per centimetre and is scaled to inches, so 28.35
                // becomes about 72. Any other unit leaves dpi at its default value.
                switch (imageInfo.exifResolutionUnit)
                {
                    case 2:
                        dpi = new SizeF((float)imageInfo.exifXResolution, (float)imageInfo.exifYResolution);
                        break;
                    case 3:
                        dpi = new SizeF((float)(imageInfo.exifXResolution * 2.54), (float)(imageInfo.exifYResolution * 2.54));
                        break;
                    default:
                        break;
                }
                // EXIF text goes only on the first frame. When both fields are present they are
                // joined, so "Cat" and "Hi" become "Cat; Hi".
                if (!string.IsNullOrEmpty(imageInfo.exifImageDescription))
                {
                    frames[0].Comment = imageInfo.exifImageDescription;
                }
                if (!string.IsNullOrEmpty(imageInfo.exifUserComment))
                {
                    if (!string.IsNullOrEmpty(frames[0].Comment))
                    {
                        frames[0].Comment += "; ";
                    }
                    frames[0].Comment += imageInfo.exifUserComment;
                }

                Trace.WriteLine("AWEBP: Load:   Version: '" + imageInfo.exifExifVersion + "'");
                Trace.WriteLine("AWEBP: Load:   DPI: " + dpi);
                Trace.WriteLine("AWEBP: Load:   Software: '" + imageInfo.exifSoftware + "'");
                Trace.WriteLine("AWEBP: Load:   Description: '" + imageInfo.exifImageDescription + "'");
                Trace.WriteLine("AWEBP: Load:   Comment: '" + imageInfo.exifUserComment + "'");
            }
            return isAnimation;
        }
        /// <summary>
        /// Copies srcHeight rows of srcWidth*4 bytes from native memory into a locked 32bpp ARGB
        /// bitmap. The source and destination strides advance separately because GDI+ may pad each
        /// destination row.
        /// </summary>
        private unsafe Bitmap BgraFromData(byte* srcStart, int srcStride, int srcWidth, int srcHeight)
        {
            Bitmap bmp = new Bitmap(srcWidth, srcHeight);
            var bits = bmp.LockBits(new Rectangle(Point.Empty, bmp.Size), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            // The long cast keeps the height times stride product from overflowing int on very
            // large canvases.
            var srcEnd = srcStart + (long)srcHeight * srcStride;
            var dstScan = (byte*)bits.Scan0;
            var dstStride = bits.Stride;

            while (srcStart < srcEnd)
            {
                byte* srcCur = srcStart;
                var srcLineEnd = srcStart + srcWidth * 4;
                byte* dstCur = dstScan;
                while (srcCur < srcLineEnd)
                {
                    *dstCur++ = *srcCur++;
                }
                srcStart += srcStride;
                dstScan += dstStride;
            }

            bmp.UnlockBits(bits);

            return bmp;
        }

        /// <summary>
        /// Holds the EXIF fields this format reads and writes. Their defaults stand in when a tag
        /// is absent, or when parsing stops partway.
        /// </summary>
        public class ImageInfo
        {
            // See details in https://developer.mozilla.org/en-US/docs/Web/API/Blob#Inclusion_of_Exif_metadata
            // https://developers.google.com/speed/webp/faq
            // https://github.com/webmproject/libwebp/blob/main/examples/webpmux.c
            public string exifImageDescription = "";
            /// <summary>
            /// Orientation is read into this field, but ToExif writes 1 instead of this value.
            /// </summary>
            public ushort exifOrientation = 1;
            public double exifXResolution = 72;
            public double exifYResolution = 72;
            public ushort exifResolutionUnit = 2; // 2 = Inch, 3 = Centimetre
            public string exifSoftware = "";
            public string exifExifVersion = "";
            public ushort exifColorSpec = 1;
            public uint exifPixelXDimension;
            public uint exifPixelYDimension;
            public string exifUserComment = "";

            /// <summary>
            /// Parses the first EXIF chunk, if there is one, by passing each tag to onExifTagGet. A
            /// parse exception is swallowed, so any fields already set are kept and the rest keep
            /// their defaults. The chunk iterator is released whether or not parsing succeeds.
            /// </summary>
            public void FromExif(LIBAWEBP libawebp, IntPtr demuxer)
            {
                if(libawebp.WebPDemuxGetChunk(demuxer, "EXIF", 1, out var chunkIterator))
                {
                    // The chunk bytes live in native memory owned by the demuxer, so they are
                    // copied into a managed array before they are parsed.
                    byte[] binaryValue = new byte[(int)chunkIterator.chunk.size];
                    Marshal.Copy(chunkIterator.chunk.bytes, binaryValue, 0, binaryValue.Length);

                    Trace.WriteLine("AWEBP: Load:   Handle EXIF chunk (" + binaryValue.Length + " bytes)");
                    try
                    {
                        using var binaryStream = new System.IO.MemoryStream(binaryValue);
                        var exif = new Exif(binaryStream);
                        exif.GetTags(onExifTagGet);
                    }
                    catch
                    {
                    }
                    libawebp.WebPDemuxReleaseChunkIterator(ref chunkIterator);
                }
            }


            /// <summary>
            /// Builds an EXIF block from the current fields and stores it as the muxer's EXIF
            /// chunk. The resolution tags are written only when both resolutions are positive. The
            /// ExifVersion, Orientation, ColorSpace and pixel-dimension tags are always written.
            /// The text tags are added only when they are non-empty.
            /// </summary>
            public unsafe void ToExif(LIBAWEBP libawebp, IntPtr muxer)
            {
                var exif = new Exif();

                if (exifXResolution > 0 && exifYResolution > 0)
                {
                    exif.RootIFD.AddSHORT(296, exifResolutionUnit);     // ResolutionUnit
                    exif.RootIFD.AddRATIONAL(282, exifXResolution);     // XResolution
                    exif.RootIFD.AddRATIONAL(283, exifYResolution);     // YResolution
                }

                var ifd = exif.RootIFD.AddIFD(34665);   // EXIF IFD

                ifd.AddUNDEFINED(36864, System.Text.Encoding.ASCII.GetBytes("0232"));  // ExifVersion
                exif.RootIFD.AddSHORT(274, 1);          // Orientation
                ifd.AddSHORT(40961, 1);   // ColorSpace, 1 == sRGB
                ifd.AddLONG(40962, exifPixelXDimension);    // PixelXDimension
                ifd.AddLONG(40963, exifPixelYDimension);    // PixelYDimension

                if (!string.IsNullOrEmpty(exifUserComment))
                {
                    AddUserComment(ifd, exifUserComment);
                }

                if (!string.IsNullOrEmpty(exifSoftware))
                {
                    exif.RootIFD.AddASCII(305, exifSoftware);   // Software
                }

                if (!string.IsNullOrEmpty(exifImageDescription))
                {
                    exif.RootIFD.AddASCII(270, exifImageDescription);   // ImageDescription
                }

                // The chunk is set only when ToBinary returns data. binaryValue stays pinned only
                // for the WebPMuxSetChunk call, so that call is expected to copy it, as the true
                // argument asks.
                var binaryValue = exif.ToBinary(false);
                if (binaryValue is not null)
                {
                    fixed (byte* pBinaryValue = binaryValue)
                    {
                        var exifData = new LIBAWEBP.WebPData(pBinaryValue, binaryValue.Length);
                        Trace.WriteLine("AWEBP: Save:   Add EXIF chunk (" + binaryValue.Length + " bytes)");
                        libawebp.WebPMuxSetChunk(muxer, "EXIF", ref exifData, true);
                    }
                }
            }

            /// <summary>
            /// Callback for each root tag: it stores the tags it knows and returns true for them,
            /// and returns false for any other tag. The EXIF sub-IFD, tag 34665, is walked with a
            /// nested callback that follows the same convention.
            /// </summary>
            private bool onExifTagGet(Exif.IFD imageIFD, ushort imageTagId)
            {
                switch (imageTagId)
                {
                    case 270:   // ImageDescription
                        imageIFD.GetASCII(ref exifImageDescription);
                        return true;
                    case 274:   // Orientation
                        imageIFD.GetOneSHORT(ref exifOrientation);
                        return true;
                    case 282:   // XResolution
                        imageIFD.GetOneRATIONAL(ref exifXResolution);
                        return true;
                    case 283:   // YResolution
                        imageIFD.GetOneRATIONAL(ref exifYResolution);
                        return true;
                    case 296:   // ResolutionUnit
                        imageIFD.GetOneSHORT(ref exifResolutionUnit);
                        return true;
                    case 305:   // Software
                        imageIFD.GetASCII(ref exifSoftware);
                        return true;
                    case 34665: // EXIF IFD
                        imageIFD.GetTags(
                            (exifIFD, exifTagId) =>
                            {
                                switch (exifTagId)
                                {
                                    case 36864: // ExifVersion
                                        // ExifVersion is four undefined bytes read as ASCII, such
                                        // as "0232".
                                        if (exifIFD.GetUNDEFINED(out var exifVersionBinary))
                                        {
                                            exifExifVersion = System.Text.Encoding.ASCII.GetString(exifVersionBinary);
                                        }
                                        return true;

                                    case 40961: // ColorSpace
                                        exifIFD.GetOneSHORT(ref exifColorSpec);
                                        return true;

                                    case 40962: // PixelXDimension
                                        // Pixel dimensions may be stored as SHORT or LONG, so the
                                        // reader accepts either type into a uint.
                                        exifIFD.GetOneSHORTorLONG(ref exifPixelXDimension);
                                        return true;

                                    case 40963: // PixelYDimension
                                        exifIFD.GetOneSHORTorLONG(ref exifPixelYDimension);
                                        return true;

                                    case 37510: // UserComment
                                        if (exifIFD.GetUNDEFINED(out var userCommentBinary))
                                        {
                                            // UserComment starts with an 8-byte character-code
                                            // header. A length of exactly 8 means no text follows,
                                            // and both that case and any unknown code leave the
                                            // comment empty. Text after the UNICODE header is
                                            // decoded as UTF-16 little-endian, which matches what
                                            // AddUserComment writes.
                                            if (userCommentBinary.Length > 8)
                                            {
                                                switch (System.Text.Encoding.ASCII.GetString(userCommentBinary, 0, 8))
                                                {
                                                    case "ASCII\x0\x0\x0":
                                                        exifUserComment = System.Text.Encoding.ASCII.GetString(userCommentBinary, 8, userCommentBinary.Length - 8); break;
                                                    case "UNICODE\x0":
                                                        exifUserComment = System.Text.Encoding.Unicode.GetString(userCommentBinary, 8, userCommentBinary.Length - 8); break;
                                                    default:
                                                        exifUserComment = ""; break;
                                                }
                                            }
                                            else
                                            {
                                                exifUserComment = "";
                                            }
                                        }
                                        return true;

                                    default:
                                        return false;
                                }
                            }
                        );
                        return true;

                    default:
                        return false;
                }
            }

        }
        /// <summary>
        /// Writes a comment as the 8-byte "UNICODE" header followed by UTF-16 little-endian text
        /// under tag 0x9286, which is 37510, the same tag the reader handles as UserComment. For
        /// example, "Hi" gives 8 + 4 = 12 bytes.
        /// </summary>
        public static void AddUserComment(Exif.TiffIFD exifIFD, string comment)
        {
            var code = System.Text.Encoding.ASCII.GetBytes("UNICODE\x00");
            var data = System.Text.Encoding.Unicode.GetBytes(comment);
            var value = new byte[code.Length + data.Length];
            Array.Copy(code, value, code.Length);
            Array.Copy(data, 0, value, code.Length, data.Length);
            exifIFD.AddUNDEFINED(0x9286, value);
        }
    }
}
