using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections.Generic;

namespace FileFormats
{
    /// <summary>File format feeder class for IFF images: BODY decoding and frame creation.</summary>
    internal partial class FileFormatIFF
    {
        #region BODY

        /// <summary>
        /// Count of bytes of one plane line: a word aligned bit plane line, or one chunky line of
        /// even length for FORM.PBM.
        /// </summary>
        /// <param name="bmhd">BitMap Header.</param>
        private static int BytesPerPlaneLine(ChunkBMHD bmhd)
        {
            return bmhd.flagPBM ? (bmhd.width + 1) & ~1 : ((bmhd.width + 15) / 16) * 2;
        }

        /// <summary>
        /// Read the BODY chunk into both scan line buffers (each line is the bit plane lines
        /// without the mask plane, the layout the DLTA decoders work on).
        /// </summary>
        /// <param name="stream">Stream.</param>
        /// <param name="end">Stream position of BODY chunk end.</param>
        /// <param name="bmhd">BitMap Header.</param>
        /// <param name="maskPlanes">Count of mask planes following the bit planes of a line (0 or 1).</param>
        /// <param name="cmap">Colormap.</param>
        /// <param name="frames">Into frames.</param>
        unsafe private void ReadChunkBODY(Stream stream, long end, ChunkBMHD bmhd, int maskPlanes, byte[] cmap, List<FrameItem> frames)
        {
            int bytesPerPlaneLine = BytesPerPlaneLine(bmhd);
            int planes = bmhd.flagPBM ? 1 : bmhd.planes;
            int lineSize = bytesPerPlaneLine * planes;

            scanLinesBuffer0 = new byte[lineSize * bmhd.height];
            byte[] lineBuffer = new byte[bytesPerPlaneLine * (planes + maskPlanes)];
            fixed (byte* pLine = lineBuffer)
            {
                for (int y = 0; y < bmhd.height && stream.Position < end; y++)
                {
                    if (!ReadAndDecodeScanLine(stream, pLine, planes + maskPlanes, bytesPerPlaneLine, bmhd.compression, false))
                    {
                        Verbose("BODY: Bad coding in line " + y);
                        break;
                    }
                    Array.Copy(lineBuffer, 0, scanLinesBuffer0, y * lineSize, lineSize);
                }
            }
            scanLinesBuffer1 = (byte[])scanLinesBuffer0.Clone();
        }

        /// <summary>
        /// Palette for every index ExpandLineToBGRA may look up: the colormap's entries, with
        /// EHB the half bright entries 32-63, all others black.
        /// </summary>
        /// <param name="bmhd">BitMap Header.</param>
        /// <param name="cmap">Colormap (RGB triples), may be null.</param>
        private static byte[] FullPalette(ChunkBMHD bmhd, byte[] cmap)
        {
            int colors = bmhd.flagPBM ? 256 : bmhd.isHAM ? 1 << (bmhd.planes - 2) : bmhd.planes < 24 ? 1 << bmhd.planes : 0;
            byte[] palette = new byte[colors * 3];
            if (cmap != null)
                Array.Copy(cmap, palette, Math.Min(cmap.Length, palette.Length));
            if (bmhd.isEHB)
            {
                for (int i = 32 * 3; i < Math.Min(64 * 3, palette.Length); i++)
                    palette[i] = (byte)(palette[i - 32 * 3] >> 1);
            }
            return palette;
        }

        /// <summary>
        /// Create a new frame from scan lines.
        /// </summary>
        /// <param name="scanLines">Scan line buffer.</param>
        /// <param name="bmhd">BitMap Header.</param>
        /// <param name="anhd">Animation Header (frame time), may be null.</param>
        /// <param name="cmap">Colormap.</param>
        /// <param name="frames">Into frames.</param>
        unsafe private void ScanLinesToFrame(byte[] scanLines, ChunkBMHD bmhd, ChunkANHD anhd, byte[] cmap, List<FrameItem> frames)
        {
            int bytesPerPlaneLine = BytesPerPlaneLine(bmhd);
            int lineSize = bytesPerPlaneLine * (bmhd.flagPBM ? 1 : bmhd.planes);
            byte[] palette = FullPalette(bmhd, cmap);

            Bitmap bmp = new Bitmap(bmhd.width, bmhd.height, PixelFormat.Format32bppArgb);
            BitmapData bits = bmp.LockBits(new Rectangle(Point.Empty, bmp.Size), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                fixed (byte* pLines = scanLines)
                {
                    for (int y = 0; y < bmhd.height; y++)
                        ExpandLineToBGRA(pLines + y * lineSize, bytesPerPlaneLine, (byte*)bits.Scan0 + y * bits.Stride, bmhd.planes, bmhd.maskColorIndex, bmhd, palette, y);
                }
            }
            finally
            {
                bmp.UnlockBits(bits);
            }

            FrameItem frame = new FrameItem(bmp);
            frame.Duration = anhd != null ? anhd.reltime * 1000 / 60 : 0;
            frames.Add(frame);
        }

        #endregion
    }
}
