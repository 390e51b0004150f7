/*
 * Opens the WebP fixtures from the data folder beside the test assembly, both through the plug-in
 * and directly through FileFormatWEBP. It checks size, layers, timing markers, resolution and the
 * comment built from EXIF. Mux rebuilds a file through the LIBAWEBP wrapper of libwebp's mux, so a
 * test can put in EXIF written by ImageInfo.ToExif or built with the Exif class.
 */
extern alias webp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PaintDotNet;
using webp::FileFormats;
using Xunit;
using static Plugins;

/// <summary>
/// The WebP plug-in. data/ holds files made with Debian's webp tools and exiftool from 8 x 4
/// PNGs: still.webp (cwebp -lossless, red left half, blue right half; exiftool resolution 300 per
/// inch, ImageDescription "Red and blue", UserComment "Hello", MM order), still_cm.webp (the
/// same picture; exiftool -ExifByteOrder=II, resolution 100 x 50 per cm) and anim.webp
/// (img2webp -lossless, a red frame of 100 ms and a blue one of 250 ms).
/// </summary>
public class WebpTests
{
    private static byte[] Fixture(string name) =>
        File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(typeof(WebpTests).Assembly.Location), "data", name));

    private static Document Open(byte[] file, bool trickle = false) => Plugins.Open(new webp::PropertyBasedFileTypes.FileTypeFactory(), ".webp", file, trickle);

    /// <summary>
    /// Calls the format reader directly to get per-frame fields such as Comment.
    /// </summary>
    private static List<FrameItem> Frames(byte[] file)
    {
        new FileFormatWEBP().LoadFromStream(new MemoryStream(file), out List<FrameItem> frames);
        return frames;
    }

    /// <summary>The file run through libwebp's mux, with what edit sets in it.</summary>
    private static unsafe byte[] Mux(byte[] file, Action<LIBAWEBP, IntPtr> edit)
    {
        var libawebp = new LIBAWEBP();
        // The file stays pinned while the mux is created, edited and assembled.
        fixed (byte* pFile = file)
        {
            var data = new LIBAWEBP.WebPData(pFile, file.Length);
            IntPtr mux = libawebp.WebPMuxCreate(ref data, true);
            edit(libawebp, mux);
            var assembled = new LIBAWEBP.WebPData();
            // Assembly must succeed. The mux is deleted only after that, and the assembled data is
            // then turned into a managed array.
            Assert.Equal(LIBAWEBP.WebPMuxError.WEBP_MUX_OK, libawebp.WebPMuxAssemble(mux, ref assembled));
            libawebp.WebPMuxDelete(mux);
            return libawebp.WebPDataToBytes(ref assembled);
        }
    }

    [Fact]
    public void StillWebpOpensAsOneLayerWithExifResolution()
    {
        Document document = Open(Fixture("still.webp"));

        Assert.Equal(new[] { 8, 4 }, new[] { document.Width, document.Height });
        Assert.Equal(new[] { "Image 1" }, Names(document));
        Assert.True(document.Layers[0].Visible);
        AssertColour(0xFF0000, Pixel(document, 0, 0, 0));
        AssertColour(0x0000FF, Pixel(document, 0, 7, 3));
        Assert.Equal(MeasurementUnit.Inch, document.DpuUnit);
        Assert.Equal(new[] { 300.0, 300.0 }, new[] { document.DpuX, document.DpuY });
        // The trickled stream must decode the same blue pixel.
        AssertColour(0x0000FF, Pixel(Open(Fixture("still.webp"), trickle: true), 0, 7, 3));
    }

    [Fact]
    public void CentimetreResolutionInIntelOrderIsConvertedToInches()
    {
        Document document = Open(Fixture("still_cm.webp"));

        // 100 and 50 dots per cm times 2.54 give 254 and 127 per inch, compared to 3 decimals.
        Assert.Equal(254.0, document.DpuX, 3);
        Assert.Equal(127.0, document.DpuY, 3);
    }

    [Fact]
    public void AnimatedWebpGivesOneLayerPerFrameWithTimingMarkers()
    {
        Document document = Open(Fixture("anim.webp"));

        // Each frame's duration goes into its name after " !ST", and only frame 1 is visible.
        Assert.Equal(new[] { "Frame 1 !ST100", "Frame 2 !ST250" }, Names(document));
        Assert.Equal(new[] { true, false }, document.Layers.Select(l => l.Visible));
        AssertColour(0xFF0000, Pixel(document, 0, 0, 0));
        AssertColour(0x0000FF, Pixel(document, 1, 0, 0));
    }

    [Fact]
    public void DescriptionAndAsciiCommentAreJoinedInTheFirstFrame()
    {
        // ImageDescription and UserComment are joined with "; ".
        Assert.Equal("Red and blue; Hello", Frames(Fixture("still.webp"))[0].Comment);
    }

    [Fact]
    public void ToExifWritesWhatLoadingReadsBack()
    {
        var info = new FileFormatWEBP.ImageInfo
        {
            exifImageDescription = "Round trip",
            exifUserComment = "Grüße",
            exifResolutionUnit = 3,
            exifXResolution = 10,
            exifYResolution = 20,
        };
        // Resolution unit 3 is per centimetre in EXIF, so 10 and 20 per cm read back as 25.4 and
        // 50.8 per inch. The method group info.ToExif fits the edit action's signature.
        byte[] file = Mux(Fixture("anim.webp"), info.ToExif);

        // The non-ASCII UserComment comes back intact, joined after the description.
        Assert.Equal("Round trip; Grüße", Frames(file)[0].Comment);
        Document document = Open(file);
        Assert.Equal(new[] { 25.4, 50.8 }, new[] { document.DpuX, document.DpuY }.Select(d => Math.Round(d, 3)));
        // Adding EXIF leaves both animation frames in place.
        Assert.Equal(2, document.Layers.Count);
    }

    [Fact]
    public void CommentWithAnUnknownCharacterCodeIsLeftOut()
    {
        var exif = new Exif();
        // Tag 34665 is the EXIF sub-IFD and 37510 its UserComment, whose first 8 bytes name the
        // character code; "JIS" is one the loader does not read.
        exif.RootIFD.AddIFD(34665).AddUNDEFINED(37510, Encoding.ASCII.GetBytes("JIS\0\0\0\0\0text"));
        byte[] block = exif.ToBinary(true);

        byte[] file = Mux(Fixture("anim.webp"), (libawebp, mux) =>
        {
            unsafe
            {
                fixed (byte* pBlock = block)
                {
                    var data = new LIBAWEBP.WebPData(pBlock, block.Length);
                    // Puts the block in as the file's EXIF chunk.
                    libawebp.WebPMuxSetChunk(mux, "EXIF", ref data, true);
                }
            }
        });

        // The unreadable comment leaves Comment null rather than holding raw text.
        Assert.Null(Frames(file)[0].Comment);
    }
}
