/*
 * Builds IFF files in memory from small chunk helpers and opens them through the IFF plug-in's
 * factory, then checks layer names, visibility and pixel colours. Chunk and Form, along with the
 * BMHD, CAMG, CMAP and ANHD builders, write big-endian chunk bytes. PlaneRows writes uncompressed
 * interleaved bitplane rows, and Delta builds DLTA payloads. The cases cover ByteRun1 and raw
 * ILBM, mask planes, 24-plane colour, HAM, half-bright palettes, chunky PBM, CRNG and CCRT
 * cycling, ANIM delta modes 5, 7 and 8, and the loader's error messages.
 */
extern alias iff;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using PaintDotNet;
using Xunit;
using static Plugins;

/// <summary>The IFF plug-in, through its factory and FileType.Load as the host joins them.</summary>
public class IffTests
{
    private static Document Open(string extension, byte[] file, bool trickle = false) => Plugins.Open(new iff::PropertyBasedFileTypes.FileTypeFactory(), extension, file, trickle);

    private static byte[] Chunk(string id, params byte[][] parts)
    {
        byte[] data = parts.SelectMany(p => p).ToArray();
        // On a little-endian machine BitConverter gives the low byte first, so reversing it makes
        // the big-endian size field.
        byte[] size = BitConverter.GetBytes(data.Length).Reverse().ToArray();
        // An odd-sized payload gets one zero pad byte that the size field does not count:
        // data.Length & 1 is then 1, otherwise 0.
        return Encoding.ASCII.GetBytes(id).Concat(size).Concat(data).Concat(new byte[data.Length & 1]).ToArray();
    }

    /// <summary>
    /// A FORM's payload is its four-character type followed by its child chunks, each already
    /// padded.
    /// </summary>
    private static byte[] Form(string type, params byte[][] chunks) => Chunk("FORM", Encoding.ASCII.GetBytes(type), chunks.SelectMany(c => c).ToArray());

    /// <summary>
    /// Width and height go only into the low byte of each 16-bit field, so they must stay below
    /// 256. The bytes after compression are pad, transparent colour, a 1:1 aspect and the page
    /// size.
    /// </summary>
    private static byte[] Bmhd(int width, int height, int planes, int masking = 0, int compression = 0) =>
        Chunk("BMHD", new byte[] { 0, (byte)width, 0, (byte)height, 0, 0, 0, 0, (byte)planes, (byte)masking, (byte)compression, 0, 0, 0, 1, 1, 0, (byte)width, 0, (byte)height });

    /// <summary>
    /// Only the low 16 bits of the view mode are written, big-endian.
    /// </summary>
    private static byte[] Camg(int viewModes) => Chunk("CAMG", new byte[] { 0, 0, (byte)(viewModes >> 8), (byte)viewModes });

    /// <summary>CMAP: colours[i] is 0xRRGGBB.</summary>
    private static byte[] Cmap(params int[] colours) => Chunk("CMAP", colours.SelectMany(c => new[] { (byte)(c >> 16), (byte)(c >> 8), (byte)c }).ToArray());

    /// <summary>Uncompressed interleaved rows: each row's colour indexes split into word aligned plane lines.</summary>
    private static byte[] PlaneRows(int planes, params int[][] rows)
    {
        var body = new MemoryStream();
        foreach (int[] row in rows)
        {
            for (int p = 0; p < planes; p++)
            {
                // Each plane line is rounded up to whole 16-bit words: 4 pixels take (4 + 15) / 16
                // * 2 = 2 bytes, and so do 16.
                var line = new byte[(row.Length + 15) / 16 * 2];
                // Bit p of each index goes into plane line p, with the leftmost pixel in the most
                // significant bit.
                for (int x = 0; x < row.Length; x++)
                    if ((row[x] >> p & 1) != 0)
                        line[x / 8] |= (byte)(128 >> (x & 7));
                // A row's plane lines follow one another, so a row with 3 planes is 3 lines.
                body.Write(line, 0, line.Length);
            }
        }
        return body.ToArray();
    }

    private static readonly int[] Palette4 = { 0x000000, 0xFF0000, 0x00FF00, 0x0000FF };

    [Fact]
    public void IlbmStillOpensAsOneVisibleLayer()
    {
        // 16 x 2, 2 planes, ByteRun1: row 0 copies 4 literal bytes (indexes 1 and 2 in pixels 0-7),
        // row 1 fills its 4 bytes with 0xFF (index 3 everywhere).
        byte[] body = { 3, 0xFF, 0x00, 0xF0, 0x00, 0xFD, 0xFF };
        // Each row is 2 planes x 2 bytes. In row 0, plane 0's FF sets bit 0 in pixels 0-7 and
        // plane 1's F0 sets bit 1 in pixels 0-3, so pixels 0-3 read index 3 (blue), 4-7 index 1
        // (red) and 8-15 index 0. The byte 0xFD is -3, which repeats 0xFF 1 - (-3) = 4 times.
        Document document = Open(".iff", Form("ILBM", Bmhd(16, 2, 2, compression: 1), Cmap(Palette4), Chunk("BODY", body)));

        Assert.Equal(new[] { 16, 2 }, new[] { document.Width, document.Height });
        // A still image yields a single layer named "Image 1".
        Assert.Equal(new[] { "Image 1" }, Names(document));
        Assert.True(document.Layers[0].Visible);
        AssertColour(0x0000FF, Pixel(document, 0, 0, 0));
        AssertColour(0xFF0000, Pixel(document, 0, 4, 0));
        AssertColour(0x000000, Pixel(document, 0, 8, 0));
        AssertColour(0x0000FF, Pixel(document, 0, 15, 1));
        // Paletted pixels come out fully opaque.
        Assert.Equal(255, Pixel(document, 0, 15, 1).A);
    }

    [Fact]
    public void MaskPlaneOfUncompressedRowsIsDropped()
    {
        // Bit 2 of each index is the mask plane, the third plane line of a row.
        byte[] masked = PlaneRows(3, Enumerable.Repeat(5, 16).ToArray(), Enumerable.Repeat(6, 16).ToArray());
        // BMHD declares 2 planes with masking 1, so the loader expects a third line per row. 5
        // (binary 101) keeps 01, index 1, red; 6 (110) keeps 10, index 2, green.
        Document document = Open(".ilbm", Form("ILBM", Bmhd(16, 2, 2, masking: 1), Cmap(Palette4), Chunk("BODY", masked)));

        AssertColour(0xFF0000, Pixel(document, 0, 3, 0));
        AssertColour(0x00FF00, Pixel(document, 0, 3, 1));
    }

    [Fact]
    public void TrueColourPlanesGiveRgb()
    {
        // With no CMAP, 24 planes are read as direct colour: planes 0-7 give red, 8-15 green and
        // 16-23 blue, so 0x563412 comes out as R 0x12, G 0x34, B 0x56.
        Document document = Open(".iff", Form("ILBM", Bmhd(1, 1, 24), Chunk("BODY", PlaneRows(24, new[] { 0x563412 }))));
        AssertColour(0x123456, Pixel(document, 0, 0, 0));
    }

    [Fact]
    public void HamModifiesTheLastColour()
    {
        int[] palette = new int[16];
        palette[1] = 0x112233;
        // Index 1, then modify blue to 0xF, red to 0 and green to 8.
        byte[] body = PlaneRows(6, new[] { 0x01, 0x1F, 0x20, 0x38 });
        // The top two bits of each 6-bit value choose what it does. 00 takes a palette entry; 01,
        // 10 and 11 set blue, red or green from the low 4 bits, copied into both nibbles, and keep
        // the other two channels of the pixel before. So 0x1F gives blue 0xFF, 0x20 red 0, and
        // 0x38 green 0x88.
        Document document = Open(".iff", Form("ILBM", Bmhd(4, 1, 6), Camg(0x800), Cmap(palette), Chunk("BODY", body)));

        AssertColour(0x112233, Pixel(document, 0, 0, 0));
        AssertColour(0x1122FF, Pixel(document, 0, 1, 0));
        AssertColour(0x0022FF, Pixel(document, 0, 2, 0));
        AssertColour(0x0088FF, Pixel(document, 0, 3, 0));
    }

    [Fact]
    public void ExtraHalfBriteHalvesTheFirst32Colours()
    {
        int[] palette = new int[32];
        palette[1] = 0x8040FE;
        palette[31] = 0x204060;
        // Indexes 32-63 take the colour of index - 32 with each channel halved: 33 gives 0x8040FE
        // / 2 = 0x40207F (0xFE becomes 0x7F), and 63 gives 0x204060 / 2 = 0x102030.
        Document document = Open(".iff", Form("ILBM", Bmhd(3, 1, 6), Camg(0x80), Cmap(palette), Chunk("BODY", PlaneRows(6, new[] { 1, 33, 63 }))));

        AssertColour(0x8040FE, Pixel(document, 0, 0, 0));
        AssertColour(0x40207F, Pixel(document, 0, 1, 0));
        AssertColour(0x102030, Pixel(document, 0, 2, 0));
    }

    [Fact]
    public void PbmRowsAreChunkyAndEvenLength()
    {
        // PBM rows hold one byte per pixel and are padded to an even length. A width of 3 needs a
        // fourth zero byte, which the loader must skip, or row 1 would start a byte early.
        byte[] body = { 1, 2, 3, 0, 3, 2, 1, 0 };
        Document document = Open(".lbm", Form("PBM ", Bmhd(3, 2, 8), Cmap(Palette4), Chunk("BODY", body)));

        AssertColour(0xFF0000, Pixel(document, 0, 0, 0));
        AssertColour(0x0000FF, Pixel(document, 0, 2, 0));
        AssertColour(0x0000FF, Pixel(document, 0, 0, 1));
        AssertColour(0xFF0000, Pixel(document, 0, 2, 1));
    }

    /// <summary>
    /// One row of indexes 1, 2, 3, 0 in 2 planes, shared by both cycling tests.
    /// </summary>
    private static readonly byte[] CycleImage = PlaneRows(2, new[] { 1, 2, 3, 0 });

    [Fact]
    public void ColourCyclingGivesOneLayerPerStep()
    {
        // CRNG: rate 8192 is 16384000 / (8192 * 60) = 33 ms a step, colours 1-3 shifted right.
        byte[] crng = Chunk("CRNG", new byte[] { 0, 0, 0x20, 0x00, 0, 1, 1, 3 });
        Document document = Open(".iff", Form("ILBM", Bmhd(4, 1, 2), Cmap(Palette4), crng, Chunk("BODY", CycleImage)));

        // A range of three colours gives three frames. Only the first is visible, and only its
        // name carries the step time in ms after " !ST".
        Assert.Equal(new[] { "Frame 1 !ST33", "Frame 2", "Frame 3" }, Names(document));
        Assert.Equal(new[] { true, false, false }, document.Layers.Select(l => l.Visible));
        AssertColour(0xFF0000, Pixel(document, 0, 0, 0));
        // In frame 2, each index in the range shows the colour of the index below it, wrapping
        // round: index 1 takes index 3's blue, and index 2 takes index 1's red.
        AssertColour(0x0000FF, Pixel(document, 1, 0, 0));
        AssertColour(0xFF0000, Pixel(document, 1, 1, 0));
        // In frame 3, index 1 shows index 2's green, while index 0, outside the range, stays
        // black.
        AssertColour(0x00FF00, Pixel(document, 2, 0, 0));
        AssertColour(0x000000, Pixel(document, 2, 3, 0));
    }

    [Fact]
    public void CcrtTimingAndReverseDirection()
    {
        // CCRT: direction 1 (reverse: colours shifted left), colours 1-3, 0 s 250000 us; an
        // inactive CRNG beside it changes nothing.
        byte[] ccrt = Chunk("CCRT", new byte[] { 0, 1, 1, 3, 0, 0, 0, 0, 0, 0x03, 0xD0, 0x90, 0, 0 });
        // Flags 0 leave this CRNG inactive, so it adds no frames and sets no timing.
        byte[] inactive = Chunk("CRNG", new byte[] { 0, 0, 0x20, 0x00, 0, 0, 0, 3 });
        Document document = Open(".iff", Form("ILBM", Bmhd(4, 1, 2), Cmap(Palette4), inactive, ccrt, Chunk("BODY", CycleImage)));

        Assert.Equal(new[] { "Frame 1 !ST250", "Frame 2", "Frame 3" }, Names(document));
        // Reversed, index 1 shows index 2's green in frame 2 and index 3's blue in frame 3.
        AssertColour(0x00FF00, Pixel(document, 1, 0, 0));
        AssertColour(0x0000FF, Pixel(document, 2, 0, 0));
    }

    private static byte[] Anhd(int operation, int reltime)
    {
        // Byte 17 is the low byte of the 32-bit relative time at offsets 14-17, counted in
        // sixtieths of a second: 6 gives 100 ms and 12 gives 200 ms, as the frame names show.
        var anhd = new byte[40];
        anhd[0] = (byte)operation;
        anhd[17] = (byte)reltime;
        return Chunk("ANHD", anhd);
    }

    /// <summary>64 bytes of plane pointers: plane 0's list at 64, mode 7's data list at 64 + dataAt.</summary>
    private static byte[] Delta(byte[] ops, int dataAt = 0, params byte[] data)
    {
        var pointers = new byte[64];
        // Only one plane is used, so every other pointer stays 0.
        pointers[3] = 64;
        pointers[35] = (byte)(64 + dataAt);
        return pointers.Concat(ops).Concat(data).ToArray();
    }

    /// <summary>
    /// A 16 x 2 one plane ANIM: a BODY with row 1's first byte set, delta 1 sets row 0's first byte (frame 2), delta 2
    /// sets row 1's second byte (modes 7 and 8: its word) against frame 1 (frame 3), and two empty loop deltas.
    /// </summary>
    public static readonly TheoryData<int, byte[], byte[]> Deltas = new TheoryData<int, byte[], byte[]>
    {
        // Byte columns: op count, then 0x81 one literal byte; skip 1 row, 0 = run of 1 byte.
        { 5, Delta(new byte[] { 1, 0x81, 0xFF, 0 }), Delta(new byte[] { 0, 2, 1, 0, 1, 0xFF }) },
        // Word columns, ops and words in two lists.
        { 7, Delta(new byte[] { 1, 0x81 }, 2, 0xFF, 0x00), Delta(new byte[] { 2, 1, 0, 1 }, 4, 0xFF, 0xFF) },
        // Word columns, 16 bit ops with inline words.
        { 8, Delta(new byte[] { 0, 1, 0x80, 1, 0xFF, 0 }), Delta(new byte[] { 0, 2, 0, 1, 0, 0, 0, 1, 0xFF, 0xFF }) },
    };

    [Theory]
    [MemberData(nameof(Deltas))]
    public void AnimDeltasGiveFramesWithoutTheLoopFrames(int mode, byte[] delta1, byte[] delta2)
    {
        // A 16 x 2 one-plane image takes 2 bytes a row, so 0xFF in row 1's first byte makes pixels
        // 0-7 of that row white.
        byte[] first = Form("ILBM", Bmhd(16, 2, 1), Cmap(0x000000, 0xFFFFFF), Chunk("BODY", new byte[] { 0, 0, 0xFF, 0 }));
        // The two empty deltas are taken as loop frames and give no layers, so the five pictures
        // yield three frames.
        byte[] anim = Form("ANIM", first,
            Form("ILBM", Anhd(mode, 6), Chunk("DLTA", delta1)),
            Form("ILBM", Anhd(mode, 12), Chunk("DLTA", delta2)),
            Form("ILBM", Anhd(mode, 12), Chunk("DLTA", new byte[64])),
            Form("ILBM", Anhd(mode, 12), Chunk("DLTA", new byte[64])));
        Document document = Open(".anim", anim);

        // Each delta frame is marked with its own ANHD time (6 / 60 s = 100 ms, 12 / 60 s = 200
        // ms); the BODY frame has none and shows 0.
        Assert.Equal(new[] { "Frame 1 !ST0", "Frame 2 !ST100", "Frame 3 !ST200" }, Names(document));
        AssertColour(0x000000, Pixel(document, 0, 0, 0));
        AssertColour(0xFFFFFF, Pixel(document, 0, 0, 1));
        AssertColour(0xFFFFFF, Pixel(document, 1, 7, 0));
        AssertColour(0xFFFFFF, Pixel(document, 1, 0, 1));
        AssertColour(0x000000, Pixel(document, 1, 8, 1));
        // Delta 2 is applied to frame 1, not frame 2. So in frame 3, row 0's first byte is black
        // again, while row 1 keeps both bytes white.
        AssertColour(0x000000, Pixel(document, 2, 7, 0));
        AssertColour(0xFFFFFF, Pixel(document, 2, 0, 1));
        AssertColour(0xFFFFFF, Pixel(document, 2, 8, 1));
        // The same file, read 3 bytes at a time, must give the same last frame.
        AssertColour(0xFFFFFF, Pixel(Open(".anim", anim, trickle: true), 2, 8, 1));
    }

    /// <summary>
    /// Each case trips one check: a LIST where a FORM must come, an ILBM with no BODY, and an ANIM
    /// with a single frame.
    /// </summary>
    public static readonly TheoryData<string, byte[], string> Errors = new TheoryData<string, byte[], string>
    {
        { ".iff", Chunk("LIST", new byte[4]), "FORM chunk expected" },
        { ".iff", Form("ILBM", Bmhd(16, 2, 2), Cmap(Palette4)), "IFF: No image detected (maybe a colormap file)." },
        { ".anim", Form("ANIM", Form("ILBM", Bmhd(16, 2, 1), Chunk("BODY", new byte[4]))), "IFF: Not enough frames in Animation." },
    };

    [Theory]
    [MemberData(nameof(Errors))]
    public void LoaderRefusesWithItsOwnMessage(string extension, byte[] file, string message)
    {
        // The message is compared exactly, whatever the exception type.
        Assert.Equal(message, Assert.ThrowsAny<Exception>(() => Open(extension, file)).Message);
    }
}
