/*
 * Decodes IFF bitmap files of type ILBM, PBM and ANIM into a list of BGRA frames. Load reads the
 * outer FORM header and dispatches on the form type: ILBM and PBM go straight to ReadFormILBM,
 * while ANIM goes to ReadFormANIM, which hands each nested ILBM form to ReadFormILBM in turn.
 * ReadFormILBM walks the chunks of one form and keeps the BMHD, CAMG, CMAP and ANHD results in
 * instance fields that persist across the nested forms of an animation. It turns a BODY or DLTA
 * chunk into a new frame through ScanLinesToFrame. DLTA chunks patch two scan line buffers
 * alternately, chosen by the parity of scanBufferCount, so that counter must advance exactly once
 * per applied delta. All multi-byte values are read big-endian by small stream helpers that throw
 * when the stream ends early.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Collections.Generic;

using PaintDotNet;

namespace FileFormats
{
    /// <summary>File format feeder class for IFF images.</summary>
    internal partial class FileFormatIFF
        : FileFormat
    {
        #region Types

        /// <summary>
        /// Message handler for verbose output.
        /// </summary>
        /// <param name="message">Message.</param>
        public delegate void MessageHandler(string message);

        /// <summary>
        /// Masking types.
        /// </summary>
        private enum MaskMode : byte
        {
            /// <summary>
            /// Values of the BMHD masking byte; the code acts only on mskHasTransparentColor and on
            /// bit 0 of the raw byte.
            /// </summary>
            mskNone = 0,
            mskHasMask = 1,
            mskHasTransparentColor = 2,
            /// <summary>
            /// Lasso has bit 0 set, so at BODY time it is passed to ReadChunkBODY as a mask, the
            /// same way as mskHasMask.
            /// </summary>
            mskLasso = 3
        }

        /// <summary>
        /// Compression modes.
        /// </summary>
        private enum CompressionMode : byte
        {
            /// <summary>
            /// Stored in the BMHD compression byte; ReadAndDecodeScanLine throws for any value
            /// other than these two.
            /// </summary>
            cmpNone = 0,
            /// <summary>
            /// ByteRun1 is the run-length scheme that ReadAndDecodeScanLine decodes one control
            /// byte at a time.
            /// </summary>
            cmpByteRun1 = 1
        }

        /// <summary>IFF FORM.ILBM BMHD chunk.</summary>
        private class ChunkBMHD
        {
            /// <summary>
            /// Pixel width; the delta decoders derive the byte length of one plane row from it,
            /// rounded up to whole 16-bit words.
            /// </summary>
            public ushort width;
            public ushort height;
            public short x;
            public short y;
            /// <summary>
            /// Number of bit planes; the delta decoders loop over this many planes when applying
            /// changes.
            /// </summary>
            public byte planes;
            /// <summary>
            /// The raw masking byte is cast to the enum, so values outside the declared members are
            /// kept as they are.
            /// </summary>
            public MaskMode masking;
            public CompressionMode compression;
            public byte pad;
            /// <summary>
            /// Palette index treated as transparent; it only takes effect through maskColorIndex.
            /// </summary>
            public ushort transparentColor;
            public byte xAspect;
            public byte yAspect;
            public ushort pageWidth;
            public ushort pageHeight;

            /// <summary>
            /// These fields are not part of the BMHD data: viewModes, isHAM and isEHB are copied
            /// from a CAMG chunk when BODY is reached, and flagPBM comes from the caller.
            /// </summary>
            public uint viewModes;
            public bool flagPBM;
            public bool isHAM;
            public bool isEHB;
            /// <summary>
            /// Palette index that ExpandLineToBGRA may render with alpha 0, or -1 when the header
            /// does not ask for a transparent color; -1 can never equal a decoded index.
            /// </summary>
            public int maskColorIndex;

            /// <summary>
            /// Reads the 20-byte BMHD body field by field in file order, so the stream must sit at
            /// the first data byte after the chunk header; a short stream throws from the read
            /// helpers.
            /// </summary>
            public ChunkBMHD(Stream stream, bool pbm)
            {
                this.flagPBM = pbm;
                this.width = ReadHLU16(stream);
                this.height = ReadHLU16(stream);
                this.x = ReadHLS16(stream);
                this.y = ReadHLS16(stream);
                this.planes = ReadU8(stream);
                this.masking = (MaskMode)ReadU8(stream);
                this.compression = (CompressionMode)ReadU8(stream);
                this.pad = ReadU8(stream);
                this.transparentColor = ReadHLU16(stream);
                this.xAspect = ReadU8(stream);
                this.yAspect = ReadU8(stream);
                this.pageWidth = ReadHLU16(stream);
                this.pageHeight = ReadHLU16(stream);

                // Example: masking 2 with transparentColor 0 gives maskColorIndex 0, while masking
                // 1 gives -1 whatever transparentColor holds.
                maskColorIndex = masking == MaskMode.mskHasTransparentColor ? transparentColor : -1;
            }
        }

        /// <summary>IFF FORM.ANIM ANHD chunk.</summary>
        private class ChunkANHD
        {
            /// <summary>
            /// Delta mode; ReadChunkDLTA accepts 5, 7 and 8 and throws for anything else.
            /// </summary>
            public int operation;
            public byte m1mask;
            public ushort m1w;
            public ushort m1h;
            public short m1x;
            public short m1y;
            /// <summary>
            /// The verbose output treats abstime and reltime as sixtieths of a second, so a reltime
            /// of 6 is logged as 100 ms.
            /// </summary>
            public uint abstime;
            public uint reltime;
            public byte interleave;
            public byte pad0;
            /// <summary>
            /// Bit 0 selects long data for delta modes 7 and 8, which widens their column blocks
            /// from 2 to 4 bytes.
            /// </summary>
            public uint bits;
            public byte[] pad16;

            /// <summary>
            /// Reads the 40-byte ANHD body in file order; the 16 trailing reserved bytes are read
            /// in one call, and a short read throws.
            /// </summary>
            public ChunkANHD(Stream stream)
            {
                this.operation = ReadU8(stream);
                this.m1mask = ReadU8(stream);
                this.m1w = ReadHLU16(stream);
                this.m1h = ReadHLU16(stream);
                this.m1x = ReadHLS16(stream);
                this.m1y = ReadHLS16(stream);
                this.abstime = ReadHLU32(stream);
                this.reltime = ReadHLU32(stream);
                this.interleave = ReadU8(stream);
                this.pad0 = ReadU8(stream);
                this.bits = ReadHLU32(stream);
                this.pad16 = new byte[16];
                if (ReadFully(stream, this.pad16, 16) != 16)
                    throw new Exception("Not enough data");
            }
        }

        /// <summary>IFF FORM.ILBM CRNG, CCRT chunks.</summary>
        private class ChunkCRNG
        {
            /// <summary>
            /// Not exposed; for CCRT it receives the trailing word, which is also copied into rate.
            /// </summary>
            ushort pad1;
            /// <summary>
            /// CRNG speed value from which duration is derived.
            /// </summary>
            public ushort rate;
            public ushort flags;
            public byte low;
            public byte high;
            /// <summary>
            /// Only active ranges take part in the color cycling done at BODY time.
            /// </summary>
            public bool IsActive;
            public bool IsReverse;

            /// <summary>Duration of one color cycle step in ms.</summary>
            public int duration;
            /// <summary>Count of colors in range.</summary>
            public int range;

            /// <summary>
            /// Read chunk from stream.
            /// </summary>
            /// <param name="stream">Stream.</param>
            /// <param name="crng">True, if CRNG chunk. False, if CCRT chunk.</param>
            public ChunkCRNG(Stream stream, bool crng)
            {
                // CRNG and CCRT share this type but have different layouts, so the flag picks the
                // field order to read.
                if (crng)
                {
                    // A CRNG body is 8 bytes: a padding word, rate, flags, and the low and high
                    // palette indices.
                    this.pad1 = ReadHLU16(stream);
                    this.rate = ReadHLU16(stream);
                    this.flags = ReadHLU16(stream);
                    this.low = ReadU8(stream);
                    this.high = ReadU8(stream);

                    // A range counts as active only when flag bit 0 is set, the rate is above 36
                    // and the range has at least two colors; a rate of 36 or less, or high equal
                    // to low, leaves it inactive.
                    this.IsActive = (flags & 1) != 0 && rate > 36 && high > low;
                    this.IsReverse = (flags & 2) != 0;
                    // Example: rate 16384 gives 16384000/(16384*60) = 16 ms per step after integer
                    // division, and rate 8192 gives 33 ms; a zero rate yields a zero duration
                    // instead of a division by zero.
                    if (rate != 0)
                        duration = 16384000/(rate*60);
                    else
                        duration = 0;
                }
                else
                {
                    // CCRT stores a signed direction instead of flags; it is mapped onto the same
                    // flag bits so that IsActive and IsReverse work as they do for CRNG.
                    int direction = ReadHLS16(stream);
                    if (direction != 0)
                    {
                        this.flags |= 1; // Active
                        // A positive direction sets the reverse bit, so it cycles the same way as
                        // a CRNG range with its reverse flag set.
                        if (direction > 0)
                            this.flags |= 2; // Reverse
                    }
                    low = ReadU8(stream);
                    high = ReadU8(stream);
                    // Seconds and microseconds between cycle steps.
                    uint sec = ReadHLU32(stream);
                    uint usec = ReadHLU32(stream);
                    // CCRT ends in a padding word, making the body 14 bytes in all.
                    this.rate = this.pad1 = ReadHLU16(stream);

                    // Unlike CRNG there is no rate threshold; a nonzero direction and high above
                    // low are enough.
                    this.IsActive = (flags & 1) != 0 && high > low;
                    this.IsReverse = (flags & 2) != 0;
                    // Example: sec 0 and usec 50000 give 50 ms; sec 1 and usec 250000 give 1250
                    // ms.
                    duration = (int)sec*1000+(int)(usec/1000);
                }
                // Number of palette entries in the range, counted inclusively: low 16 and high 31
                // give 16. When high is below or equal to low minus one, the result is zero or
                // negative, but such a range is never active.
                this.range = high - low + 1;
            }
        }

        /// <summary>IFF FORM.ILBM CAMG chunk.</summary>
        private class ChunkCAMG
        {
            /// <summary>
            /// Raw CAMG display mode bits, copied into the BMHD when BODY is reached.
            /// </summary>
            public uint viewModes;
            public bool isHAM;
            public bool isEHB;

            public ChunkCAMG(Stream stream)
            {
                // The chunk body is one 32-bit big-endian word; the two flags below come from its
                // 0x800 and 0x80 bits.
                this.viewModes = ReadHLU32(stream);
                this.isHAM = (this.viewModes & 0x800) != 0;
                this.isEHB = (this.viewModes & 0x80) != 0;
            }
        }

        #endregion

        #region Chunk ids

        /// <summary>
        /// Each id packs the four ASCII characters in its trailing comment most significant byte
        /// first, the same order ReadHLU32 produces, so chunk headers can be compared against these
        /// constants directly.
        /// </summary>
        private const uint formILBM = 1229734477u;       // 'ILBM'
        private const uint formPBM = 1346522400u;        // 'PBM '
        private const uint formANIM = 1095649613u;       // 'ANIM'
        private const uint form8SVX = 944985688u;        // '8SVX'
        private const uint chunkFORM = 1179603533u;      // 'FORM'
        private const uint chunkBMHD = 1112361028u;      // 'BMHD'
        private const uint chunkANHD = 1095649348u;      // 'ANHD'
        private const uint chunkCMAP = 1129136464u;      // 'CMAP'
        private const uint chunkCAMG = 1128353095u;      // 'CAMG'
        private const uint chunkCCRT = 1128485460u;      // 'CCRT'
        private const uint chunkCRNG = 1129467463u;      // 'CRNG'
        private const uint chunkDRNG = 1146244679u;      // 'DRNG'
        private const uint chunkBODY = 1112491097u;      // 'BODY'
        private const uint chunkDLTA = 1145852993u;      // 'DLTA'
        private const uint chunkTINY = 1414090329u;      // 'TINY'
        private const uint chunkDPAN = 1146110286u;      // 'DPAN'
        private const uint chunkCopyright = 677587232u;  // '(c) '
        private const uint chunkANNO = 1095650895u;      // 'ANNO'
        private const uint chunkAUTH = 1096111176u;      // 'AUTH'
        private const uint chunkCHRS = 1128813139u;      // 'CHRS'
        private const uint chunkFTXT = 1179932756u;      // 'FTXT'
        private const uint chunkNAME = 1312902469u;      // 'NAME'
        private const uint chunkTEXT = 1413830740u;      // 'TEXT'

        #endregion

        #region Format

        /// <summary>Friendly format name (shown as string in FileTypes dialog).</summary>
        public override string FriendlyName
        { 
            get 
            {
                return "IFF Images (Interchange File Format)";
            }
        }

        /// <summary>Extensions supported by the format.</summary>
        public override string[] Extensions
        {
            get
            {
                // Lower-case extensions, each with a leading dot.
                return new string[] { ".iff", ".ilbm", ".lbm", ".anim" };
            }
        }

        /// <summary>Byte sequences which are fix for identification as this file type.</summary>
        public override byte[][] Signatures
        {
            get
            {
                // Every supported file starts with the four bytes F, O, R, M, the same id Load
                // requires before reading any further.
                return new byte[][] { new byte[] { (byte)'F', (byte)'O', (byte)'R', (byte)'M' } };
            }
        }

        public override FormatFlags Flags
        {
            get
            {
                // Only bitmap support is declared.
                return FormatFlags.Bitmap;
            }
        }

        #endregion

        #region Members

        /// <summary>
        /// Verbose message output.
        /// </summary>
        public MessageHandler VerboseHandler=null;

        /// <summary>Indentation level of verbose messages.</summary>
        private int VerboseIndent = 0;

        /// <summary>True, if the transparent color of the BMHD chunk is shown transparent.</summary>
        private bool configAllowTransparentColor;

        private bool configAdaptSmallRelTime;

        /// <summary>Scan line buffers (double buffered for animation deltas).</summary>
        private byte[] scanLinesBuffer0;
        /// <summary>
        /// Second scan line buffer; ReadChunkDLTA writes each delta into buffer0 or buffer1 by the
        /// parity of scanBufferCount, so consecutive deltas alternate between the two.
        /// </summary>
        private byte[] scanLinesBuffer1;

        /// <summary>Count of applied DLTA chunks.</summary>
        private int scanBufferCount;

        /// <summary>True, if the file holds an animation.</summary>
        private bool _anim;

        /// <summary>IFF FORM.ILBM BMHD BitMap Header.</summary>
        private FileFormatIFF.ChunkBMHD _bmhd;

        /// <summary>IFF FORM.ANIM ANHD Animation Header.</summary>
        private FileFormatIFF.ChunkANHD _anhd;

        /// <summary>IFF FORM.ILBM CAMG chunk.</summary>
        private FileFormatIFF.ChunkCAMG _camg;

        /// <summary>IFF CMAP Colormap entries (Red, Green, Blue)</summary>
        private byte[] _cmap;

        #endregion
        #region Verbose, Data Stream I/O

        /// <summary>
        /// Show a verbose message if verbose handler was specified.
        /// </summary>
        /// <param name="message"></param>
        private void Verbose(string message)
        {
            // Messages are dropped when no handler is set; each indent level adds two spaces after
            // the prefix.
            if (VerboseHandler != null)
                VerboseHandler("IFF: " + new string(' ', VerboseIndent*2) + message);
        }

        /// <summary>
        /// Show a Test message if verbose handler was specified.
        /// </summary>
        /// <param name="message"></param>
        private void Test(string message)
        {
            // Used for the per-byte ByteRun1 dump, so unlike Verbose it adds neither a prefix nor
            // indentation.
            if (VerboseHandler != null)
                VerboseHandler(message);
        }

        /// <summary>
        /// Read a U8 byte from a stream.
        /// </summary>
        /// <param name="stream">Stream.</param>
        /// <returns>Read byte.</returns>
        private static byte ReadU8(Stream stream)
        {
            int b=stream.ReadByte();
            // Stream.ReadByte returns -1 at the end of the stream; here that becomes an exception
            // instead of a return value.
            if (b < 0)
                throw new Exception("ReadU8: Not enough data");
            return (byte)b;
        }

        /// <summary>
        /// Read a S8 byte from a stream.
        /// </summary>
        /// <param name="stream">Stream.</param>
        /// <returns>Read byte.</returns>
        private static sbyte ReadS8(Stream stream)
        {
            int b=stream.ReadByte();
            if (b < 0)
                throw new Exception("ReadS8: Not enough data");
            // The cast reinterprets the byte, so 0xFF reads as -1.
            return (sbyte)b;
        }

        /// <summary>
        /// Read a hi/lo U16 from stream.
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        private static ushort ReadHLU16(Stream stream)
        {
            int b;
            uint u=0;
            // Big-endian: the bytes 0x12 then 0x34 produce 0x1234.
            for (int i=0; i<2; i++)
            {
                b=stream.ReadByte();
                if (b < 0)
                    throw new Exception("ReadHLU16: Not enough data");
                u=(u<<8)+(uint)b;
            }
            return (ushort)u;
        }

        /// <summary>
        /// Read a hi/lo S16 from stream.
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        private static short ReadHLS16(Stream stream)
        {
            int b;
            uint u=0;
            for (int i=0; i<2; i++)
            {
                b=stream.ReadByte();
                if (b < 0)
                    throw new Exception("ReadHLS16: Not enough data");
                u=(u<<8)+(uint)b;
            }
            // Same assembly as ReadHLU16, then reinterpreted as signed: 0xFF 0xFE gives -2.
            return (short)u;
        }

        /// <summary>
        /// Read a hi/lo U32 from stream.
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        private static uint ReadHLU32(Stream stream)
        {
            int b;
            uint u=0;
            // Four bytes, most significant first: 0x00 0x00 0x01 0x00 gives 256.
            for (int i=0; i<4; i++)
            {
                b=stream.ReadByte();
                if (b < 0)
                    throw new Exception("ReadHLU32: Not enough data");
                u=(u<<8)+(uint)b;
            }
            return u;
        }

        /// <summary>
        /// Read a hi/lo chunk header from stream.
        /// </summary>
        /// <param name="stream">Stream.</param>
        /// <param name="chunkId">Out: Chunk id.</param>
        /// <param name="chunkSize">Out: Chunk size.</param>
        private void ReadHLChunkHeader(Stream stream, out uint chunkId, out uint chunkSize)
        {
            // An IFF chunk header is the 4-byte id followed by the 4-byte size. The size counts
            // only the data, not the header or the pad byte that follows an odd-sized chunk.
            chunkId = ReadHLU32(stream);
            chunkSize = ReadHLU32(stream);
        }

        /// <summary>
        /// Chunk id to string.
        /// </summary>
        /// <param name="chunkId"></param>
        /// <returns></returns>
        private string HLChunkToString(uint chunkId)
        {
            string sOut = "";
            // Unpacks the id most significant byte first, the reverse of ReadHLU32, so each byte
            // becomes one character.
            for (int i = 3; i >= 0; i--)
                sOut += (char)((chunkId >> (8 * i))&0xff);
            return sOut;
        }

        /// <summary>
        /// Read a scanline and decode.
        /// </summary>
        /// <param name="stream">Stream.</param>
        /// <param name="lineBuffer">Line buffer.</param>
        /// <param name="planes">Count bit planes.</param>
        /// <param name="bytesPerPlaneLine">Count bytes per line and plane.</param>
        /// <param name="cmp">Compression method.</param>
        /// <param name="dump">True to output the decoding steps.</param>
        /// <returns></returns>
        unsafe private bool ReadAndDecodeScanLine(Stream stream, byte* lineBuffer, int planes, int bytesPerPlaneLine, CompressionMode cmp, bool dump)
        {
            // Writes planes*bytesPerPlaneLine bytes through lineBuffer, so the caller must supply
            // at least that many. If a run would write past the end, the method returns false and
            // leaves the stream part way through the line.
            byte* wp = lineBuffer;
            switch (cmp)
            {
            case CompressionMode.cmpByteRun1:
                {
                    // The count spans all planes of the line, so a run may continue from one plane
                    // row into the next.
                    int count=bytesPerPlaneLine*planes;
                    do
                    {
                        // Marks each plane boundary in the dump: with 4 planes of 40 bytes, count
                        // 160 prints plane 0 and count 120 prints plane 1.
                        if (dump && count % bytesPerPlaneLine == 0)
                            Test("Plane " + (planes-count/bytesPerPlaneLine));
                        // The position is captured only for the dump output.
                        long pos = stream.Position;
                        int code = stream.ReadByte();
                        if (code < 0)
                            throw new Exception("ReadAndDecodeScanLine: Not enough data");
                        sbyte c = (sbyte)code;
                        // Control bytes 0 to 127 copy the next c+1 bytes literally; -1 to -127
                        // repeat the next byte -c+1 times; -128 is skipped as a no-op. Example: 02
                        // AA BB CC copies three bytes, and FD 00 writes four zero bytes.
                        if (c >= 0)
                        {
                            int nbytes = c+1;
                            if (dump)
                                Test(pos.ToString("X4")+" CPY "+code.ToString("X2")+" "+c+" "+nbytes);
                            // A literal run longer than the rest of the line aborts the decode
                            // before any of its bytes are read.
                            if (nbytes > count)
                            {
                                Verbose("Warning: Too many bytes to cpy   "+nbytes+" "+count);
                                return false;
                            }
                            for (int i=0; i<nbytes; i++)
                            {
                                if (count > 0)
                                {
                                    *wp++ = (byte)stream.ReadByte();
                                    --count;
                                }
                                else
                                    stream.ReadByte(); // Skip bogus bytes !?
                            }
                        }
                        else if (c != -128)
                        {
                            // The fill byte is consumed before the length check, so an aborted
                            // fill leaves the stream past it.
                            byte fillChar = (byte)stream.ReadByte();
                            int nbytes=-c+1;
                            if (dump)
                                Test(pos.ToString("X4")+" FLL "+code.ToString("X2")+" "+c+" "+nbytes);
                            if (nbytes > count)
                            {
                                Verbose("Warning: Too many bytes to fill   "+nbytes+" "+count);
                                return false;
                            }

                            if (nbytes > count)
                                nbytes = count;
                            for (int i=0; i<nbytes; i++)
                                *wp++ = fillChar;
                            // Literal runs decrement count one byte at a time, while fill runs
                            // subtract their whole length here.
                            count -= nbytes;
                        }
                        else
                            Verbose("Warning: Got code -128");
                    }
                    while (count > 0);
                    break;
                }
            // Uncompressed lines are copied byte for byte, and an early end of stream throws
            // instead of returning false.
            case CompressionMode.cmpNone:
                {
                    for (int count=bytesPerPlaneLine*planes; count>0; count--)
                    {
                        int b = stream.ReadByte();
                        if (b < 0)
                            throw new Exception("ReadAndDecodeScanLine: Not enough data");
                        *wp++ = (byte)b;
                    }
                    break;
                }
            default:
                // Any other compression value read from the BMHD stops decoding with an exception.
                throw new Exception("Unsupported compression mode "+cmp);
            }
            // True means exactly the expected number of bytes was written.
            return true;
        }

        /// <summary>
        /// Expand a non interleaved plane line to a BGRA frame buffer line.
        /// </summary>
        /// <param name="lineBuffer">Plane buffer</param>
        /// <param name="bytesPerPlaneLine">Count bytes per plane line</param>
        /// <param name="bgraline">BGRA buffer</param>
        /// <param name="nbplanes">Count bit planes (bitmap depth)</param>
        /// <param name="stencil">If >=0 transparent color</param>
        /// <param name="bmhd">BitmMap Header</param>
        /// <param name="cmap">Colormap (RGB triples)</param>
        /// <param name="lineIndex">Line index</param>
        unsafe private void ExpandLineToBGRA(byte* lineBuffer, int bytesPerPlaneLine, byte* bgraline, int nbplanes, int stencil, ChunkBMHD bmhd, byte[] cmap, int lineIndex)
        {
            // Writes four bytes per pixel in B, G, R, A order, bmhd.width pixels in all, so
            // bgraline must hold width*4 bytes.
            byte* wp = bgraline;
            // PBM lines hold one byte per pixel, which is used directly as the palette index.
            if (bmhd.flagPBM)
            {
                // Linear
                for (int x=0; x<bmhd.width; x++)
                {
                    // The palette is read as RGB triples, so cmap must hold 3*(index+1) bytes for
                    // the highest index used. Alpha is 0 only when configAllowTransparentColor is
                    // set and the index equals maskColorIndex; otherwise it is 255.
                    int ic = lineBuffer[x];
                    *wp++ = cmap[ic*3+2];
                    *wp++ = cmap[ic*3+1];
                    *wp++ = cmap[ic*3];
                    *wp++ = (byte)((configAllowTransparentColor && ic == bmhd.maskColorIndex) ? 0 : 255);
                }
            }
            else
            {
                // Planes
                if (nbplanes < 24 && bmhd.isHAM == false)
                {
                    // Planar lines store plane rows one after another, bytesPerPlaneLine bytes
                    // each; pixel x is bit 7-(x mod 8) of byte x/8 in every plane row.
                    for (int x=0; x<bmhd.width; x++)
                    {
                        int span = x/8;
                        // Example: x = 10 gives span 1 and mask 0x20.
                        byte mask = (byte)(128>>(x&7));

                        uint ic = 0;
                        // Plane p supplies bit p of the index, so a pixel with planes 0 and 2 set
                        // has index 5.
                        for (int p=0; p<nbplanes; p++)
                        {
                            if ((lineBuffer[p*bytesPerPlaneLine+span] & mask) != 0)
                                ic |= (uint)(1<<p);
                        }

                        *wp++ = cmap[ic*3+2];
                        *wp++ = cmap[ic*3+1];
                        *wp++ = cmap[ic*3];
                        *wp++ = (byte)((configAllowTransparentColor && ic == bmhd.maskColorIndex) ? 0 : 255);
                    }
                }
                else
                {
                    // HAM or 24 or 32 bitplanes
                    uint lastColor=0;
                    // Gathers bits the same way as above, but the result is a direct color, not a
                    // palette index. For 24 or 32 planes, planes 0-7 become red, 8-15 green, 16-23
                    // blue and, with 32 planes, 24-31 alpha. lastColor starts at black on every
                    // line, so a modify code on the first pixel changes one component of black.
                    for (int x=0; x<bmhd.width; x++)
                    {
                        int span = x/8;
                        byte mask = (byte)(128>>(x&7));

                        uint ic = 0;
                        for (int p=0; p<nbplanes; p++)
                        {
                            if ((lineBuffer[p*bytesPerPlaneLine+span] & mask) != 0)
                                ic |= (uint)(1<<p);
                        }

                        if (bmhd.isHAM)
                        {
                            // The top two planes form the HAM control tag: with 6 planes the tag
                            // is ic >> 4, with 8 planes it is ic >> 6.
                            uint tag = ic>>(nbplanes-2);
                            switch (tag)
                            {
                                // With a zero tag the remaining bits index the palette directly.
                                // The color is packed with red in the low byte to match the
                                // direct-color layout.
                                case 0: // Lookup in CMAP
                                    ic = ((uint)cmap[ic*3+0]<<0)
                                       + ((uint)cmap[ic*3+1]<<8)
                                       + ((uint)cmap[ic*3+2]<<16);
                                    break;
                                case 1: // Modify Blue
                                    // Moves the payload to the top of a byte and drops the tag
                                    // bits. With 6 planes the shift is 4 and the nibble is
                                    // replicated: payload 0xA becomes 0xA0, then 0xAA. With 8
                                    // planes the shift is 2 and the top two bits are copied down:
                                    // 0x3F becomes 0xFC, then 0xFF.
                                    ic = (ic<<(10-nbplanes))&0xff;
                                    ic |= ic>>(nbplanes-2);
                                    // The other two components are kept from the previous pixel;
                                    // only bits 16-23 are replaced.
                                    ic = (lastColor&0x00ffff) + (ic<<16);
                                    break;
                                case 2: // Modify Red
                                    ic = (ic<<(10-nbplanes))&0xff;
                                    ic |= ic>>(nbplanes-2);
                                    ic = (lastColor&0xffff00) + (ic<<0);
                                    break;
                                case 3: // Modify Green
                                    ic = (ic<<(10-nbplanes))&0xff;
                                    ic |= ic>>(nbplanes-2);
                                    ic = (lastColor&0xff00ff) + (ic<<8);
                                    break;
                            }
                            // Each HAM pixel becomes the base for the next one on the same line.
                            lastColor = ic;
                        }

                        *wp++ = (byte)(ic>>16);
                        *wp++ = (byte)(ic>>8);
                        *wp++ = (byte)ic;
                        // Only 32-plane images carry their own alpha; HAM and 24-plane images are
                        // opaque, and maskColorIndex is not applied in this branch.
                        if (nbplanes == 32)
                            *wp++ = (byte)(ic>>24);
                        else
                            *wp++ = 255;
                    }
                }
            }
        }
        /// <summary>
        /// Ensure that an access of size bytes at index lies inside a buffer of given length.
        /// </summary>
        private static void CheckDeltaRange(long index, int size, int length)
        {
            // Rejects any access whose first byte lies before the buffer or whose last byte lies
            // beyond it: index 98 with size 4 in a 100-byte buffer throws.
            if (index < 0 || index + size > length)
                throw new Exception("DLTA chunk: offset out of range");
        }

        /// <summary>
        /// Applies a byte-oriented vertical delta to a scan line buffer in which each line holds
        /// all plane rows one after another. The chunk starts with one 4-byte big-endian offset per
        /// plane, and a zero offset leaves that plane unchanged. At each plane's offset, every byte
        /// column holds an operation count followed by operations that walk down the column. An
        /// operation of 0 is a repeat count plus one value, 1 to 127 skips lines, and 128 or more
        /// copies the low seven bits' worth of following bytes, one per line.
        /// </summary>
        unsafe private void ReadAndApplyChunkDLTA5(Stream stream, long chunkSize, ChunkBMHD bmhd, byte[] scanLinesBuffer)
        {
            // The whole chunk is read first so that the offsets can index into it freely.
            byte[] data = new byte[chunkSize];
            if (ReadFully(stream, data, (int)chunkSize) != (int)chunkSize)
                throw new Exception("DLTA chunk not enough data");

            fixed (byte* pScanLines = scanLinesBuffer)
            {
                int wIndex; // Index position of data to change
                int dIndex; // Index in data stream
                byte count; // Operation count
                byte data1;

                // Bitplane size in bytes
                int bpSize = ((bmhd.width+15) / 16) * 2;
                // Position increment for wIndex
                int row = bpSize * bmhd.planes;

                // bpSize rounds each plane row up to whole words: width 320 gives 40 bytes and
                // width 100 gives 14. row is the distance between the same byte on consecutive
                // lines, 160 for 320 pixels in 4 planes.
                for (int ip = 0; ip < bmhd.planes; ip++)
                {
                    // Read data stream offset
                    dIndex = ip * 4;
                    // Offsets are big-endian and counted from the start of the chunk data.
                    dIndex = (data[dIndex] << 24 ) | ( data[dIndex + 1] << 16 ) | ( data[dIndex + 2] << 8 ) | data[dIndex + 3];
                    if (dIndex != 0)
                    {
                        // Walk in width direction
                        for (int p = 0; p < bpSize; p++)
                        {
                            // Starts at byte column p of plane ip on the first line; each
                            // operation then moves wIndex down by whole lines.
                            wIndex = ip * bpSize + p;
                            // count is a byte, so a column holds at most 255 operations.
                            for (count = data[dIndex++]; count > 0; count--)
                            {
                                data1 = data[dIndex++];
                                // Same-value run: a line count followed by the value to store.
                                if (data1 == 0) // uniq
                                {
                                    data1 = data[dIndex++];
                                    byte dataChar = data[dIndex++];
                                    while (data1 != 0)
                                    {
                                        CheckDeltaRange(wIndex, 1, scanLinesBuffer.Length);
                                        pScanLines[wIndex] = dataChar;
                                        wIndex += row;
                                        --data1;
                                    }
                                }
                                else
                                {
                                    // A skip moves down data1 lines without writing anything.
                                    if (data1 < 128)
                                        wIndex += row * data1;
                                    else
                                    {
                                        // Unique run: the low seven bits give how many bytes
                                        // follow, each stored one line lower than the one before.
                                        data1 &= 0x7f;
                                        while (data1 != 0)
                                        {
                                            CheckDeltaRange(wIndex, 1, scanLinesBuffer.Length);
                                            pScanLines[wIndex] = data[dIndex++];
                                            wIndex += row;
                                            --data1;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }   // Next bitplane
            }   // fixed
        }
        /// <summary>
        /// Applies a mode 7 delta, which keeps operation codes and data values in separate lists.
        /// Operation list offsets sit at plane*4 and data list offsets at (plane+8)*4, all
        /// big-endian. Operation codes are single bytes as in mode 5, but each value written is a
        /// 16-bit word, or a 32-bit long when long_data is set, and the columns have that width.
        /// Values are copied byte for byte from the chunk, so their big-endian order is kept
        /// without conversion.
        /// </summary>
        unsafe private void ReadAndApplyChunkDLTA7(Stream stream, long chunkSize, ChunkBMHD bmhd, byte[] scanLinesBuffer, bool long_data)
        {
            int width=bmhd.width;
            int planes=bmhd.planes;
            byte[] data = new byte[chunkSize];
            if (ReadFully(stream, data, (int)chunkSize) != (int)chunkSize)
                throw new Exception("DLTA chunk not enough data");

            fixed (byte* pScanLines = scanLinesBuffer,dp0 = data)
            {
                int plane;  // Plane counter 0..bmhd.planes-1
                uint dIndex0,dIndex1;
                int wp;
                int count; // Operation count
                int data1;
                short doubleWord;
                int longWord;
                int count1_2;
                bool notOnly;

                int cblock_size;
                int srcModulo;

                notOnly=false;
                // long_data comes from bit 0 of the ANHD bits. Example: with width 304,
                // word-aligned rows are 38 bytes but long columns cover 40, so notOnly is set;
                // width 320 gives 40 for both and leaves it clear.
                if (long_data)
                {
                    cblock_size=4;
                    count1_2=(width+31)/32;
                    // Trick: If width not multiple of 32 then count2 is started rowbytes-2 and wp is started 2 before
                    // (count2 pointer exceeds only a little without violence) count2 can be rowbytes...rowbytes-3.
                    // With this trick the inner decoding loop can be always be a long word (4 byte) or word (2 byte)
                    // transfer without checking for count2 value.
                    if ((width+15)/16*2 != ((width+31)/32*4))
                        notOnly=true;
                }
                else
                {
                    cblock_size=2;
                    count1_2=(width+15)/16;
                }

                // srcModulo is the line stride of the interleaved buffer: 320 pixels in 5 planes
                // give 40*5 = 200 bytes.
                srcModulo=(width+15)/16*2;
                srcModulo*=planes;

                for (plane=0; plane<planes; plane++)
                {
                    // Offset of this plane's operation list.
                    dIndex0=(uint)(plane*4);
                    CheckDeltaRange(dIndex0, 4, data.Length);
                    dIndex0=(uint)((dp0[dIndex0]<<24)|(dp0[dIndex0+1]<<16)|(dp0[dIndex0+2]<<8)|dp0[dIndex0+3]);
                    // Offset of this plane's data list, eight slots after the operation offsets.
                    dIndex1=(uint)((plane+8)*4);
                    CheckDeltaRange(dIndex1, 4, data.Length);
                    dIndex1=(uint)((dp0[dIndex1]<<24)|(dp0[dIndex1+1]<<16)|(dp0[dIndex1+2]<<8)|dp0[dIndex1+3]);

                    // A zero operation offset leaves the plane untouched, and its data offset is
                    // then ignored.
                    if (dIndex0 != 0)
                    {
                        for (int h=0; h<count1_2; h++)
                        {
                            // Start of column h of this plane on the first line, measured in
                            // column widths.
                            wp = (h+plane*count1_2)*cblock_size;
                            // Example with width 304 and long data: plane 2 would start at 2*10*4
                            // = 80, but its row starts at 2*38 = 76, so 2*plane bytes are taken
                            // back.
                            if (notOnly)
                                wp-=2*plane;
                            CheckDeltaRange(dIndex0, 1, data.Length);
                            count=dp0[dIndex0++];
                            while (count!= 0)
                            {
                                CheckDeltaRange(dIndex0, 1, data.Length);
                                data1=dp0[dIndex0++];
                                // Word columns are written 2 bytes at a time. So is the narrower
                                // last column of a long-data image whose row is not a multiple of
                                // 4 bytes.
                                if ((cblock_size==2)||(notOnly && h+1==count1_2))
                                {
                                    if (data1==0)
                                    {
                                        CheckDeltaRange(dIndex0, 1, data.Length);
                                        data1=dp0[dIndex0++];
                                        CheckDeltaRange(dIndex1, 2, data.Length);
                                        // The value comes from the data list, which advances by
                                        // cblock_size, so in the narrow last column a 4-byte slot
                                        // is consumed for a 2-byte write.
                                        doubleWord=*(short*)(dp0+dIndex1);
                                        dIndex1+=(uint)cblock_size;
                                        while (data1 != 0)
                                        {
                                            CheckDeltaRange(wp, 2, scanLinesBuffer.Length);
                                            *(short*)(pScanLines+wp)=doubleWord;
                                            wp+=srcModulo;
                                            data1--;
                                        }
                                    }
                                    else
                                    {
                                        // Codes 1 to 127 skip that many lines. Codes of 128 and up
                                        // copy as many values as their low seven bits give, one
                                        // per line.
                                        if (data1 < 128)
                                            wp+=(srcModulo*data1);
                                        else
                                        {
                                            data1&=0x7f;
                                            while (data1 != 0)
                                            {
                                                CheckDeltaRange(dIndex1, 2, data.Length);
                                                CheckDeltaRange(wp, 2, scanLinesBuffer.Length);
                                                *(short*)(pScanLines+wp)=*(short*)(dp0+(int)dIndex1);
                                                dIndex1+=(uint)cblock_size;
                                                wp+=srcModulo;
                                                data1--;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // A full-width long column follows the same operations as
                                    // above, with 4-byte values.
                                    if (data1 == 0)
                                    {
                                        CheckDeltaRange(dIndex0, 1, data.Length);
                                        data1=dp0[dIndex0++];
                                        CheckDeltaRange(dIndex1, 4, data.Length);
                                        // The raw bytes are copied as an int, which keeps the
                                        // file's byte order in the buffer.
                                        longWord=*(int*)(dp0+dIndex1);
                                        dIndex1+=4;
                                        while (data1 != 0)
                                        {
                                            CheckDeltaRange(wp, 4, scanLinesBuffer.Length);
                                            *(int*)(pScanLines+wp)=longWord;
                                            wp+=srcModulo;
                                            data1--;
                                        }
                                    }
                                    else
                                    {
                                        if (data1 < 128)
                                            wp+=(srcModulo*data1);
                                        else
                                        {
                                            data1&=0x7f;
                                            while (data1 != 0)
                                            {
                                                CheckDeltaRange(dIndex1, 4, data.Length);
                                                CheckDeltaRange(wp, 4, scanLinesBuffer.Length);
                                                *(int*)(pScanLines+wp)=*(int*)(dp0+(int)dIndex1);
                                                dIndex1+=4;
                                                wp+=srcModulo;
                                                data1--;
                                            }
                                        }
                                    }
                                }
                                count--;
                            }
                        }   // End of width loop
                    }
                }   // End plane loop
            }   // fixed
        }
        /// <summary>
        /// Applies a mode 8 delta, in which operations and values share one list per plane. Each
        /// plane's 4-byte offset points to its columns; each column starts with an operation count,
        /// and each operation is a word, or a long when long_data is set. An operation of 0 is
        /// followed by a repeat count and one value. A code without the top bit skips that many
        /// lines; with the top bit cleared from it, a code gives the number of values that follow,
        /// one per line.
        /// </summary>
        unsafe private void ReadAndApplyChunkDLTA8(Stream stream, long chunkSize, ChunkBMHD bmhd, byte[] scanLinesBuffer, bool long_data)
        {
            int width=bmhd.width;
            int planes=bmhd.planes;
            byte[] buf = new byte[chunkSize];
            if (ReadFully(stream, buf, (int)chunkSize) != (int)chunkSize)
                throw new Exception("DLTA chunk not enough data");

            fixed (byte* pScanLines = scanLinesBuffer,dp0 = buf)
            {
                int plane;  // Plane counter 0..bmhd.planes-1
                uint dIndex;
                int wp;
                int cblock_size;
                uint count,count2;
                int h,cblock_w;
                bool notOnly;

                int srcModulo;
                short doubleWord;
                uint longWord;

                notOnly=false;
                if (long_data)
                {
                    cblock_size=4;
                    cblock_w=(width+31)/32;
                    // Trick: If width not multiple of 32 then count2 is started rowbytes-2 and wp is started 2 before
                    // (count2 pointer exceeds only a little without violence) count2 can be rowbytes...rowbytes-3.
                    // With this trick the inner decoding loop can be always be a long word (4 byte) or word (2 byte)
                    // transfer without checking for count2 value.
                    if ((width+15)/16*2 != ((width+31)/32*4))
                        notOnly=true;
                }
                else
                {
                    cblock_size=2;
                    cblock_w=(width+15)/16;
                }
                // Line stride of the interleaved buffer, as in the other delta modes.
                srcModulo=(((width+15)/16)*2)*bmhd.planes;

                for (plane=0; plane<planes; plane++)
                {
                    // A zero offset leaves the plane unchanged.
                    dIndex=(uint)(plane*4);
                    CheckDeltaRange(dIndex, 4, buf.Length);
                    dIndex=(uint)((dp0[dIndex]<<24)|(dp0[dIndex+1]<<16)|(dp0[dIndex+2]<<8)|dp0[dIndex+3]);

                    if (dIndex!=0)
                    {
                        for (h=0; h<cblock_w; h++)
                        {
                            // Start of column h of this plane on the first line.
                            wp=(h+plane*cblock_w)*cblock_size;
                            CheckDeltaRange(dIndex, cblock_size, buf.Length);
                            // The column's operation count has the same width as the column, 2 or
                            // 4 bytes, big-endian.
                            if (cblock_size==2)
                                count=(uint)((dp0[dIndex]<<8)|dp0[dIndex+1]);
                            else
                            {
                                // Same realignment as in mode 7, applied only for long data: width
                                // 304 gives rows of 38 bytes, so plane p moves back 2*p bytes.
                                if (notOnly)
                                    wp-=plane*2;
                                count=(uint)((dp0[dIndex]<<24)|(dp0[dIndex+1]<<16)|(dp0[dIndex+2]<<8)|dp0[dIndex+3]);
                            }
                            dIndex+=(uint)cblock_size;

                            // count drops by one per operation, so a column with a count of zero
                            // is left unchanged.
                            while (count!=0)
                            {
                                CheckDeltaRange(dIndex, cblock_size, buf.Length);
                                // The operation code is read at column width, even in the narrow
                                // last column.
                                if (cblock_size==2)
                                    count2=(uint)((dp0[dIndex]<<8)|dp0[dIndex+1]);
                                else
                                    count2=(uint)((dp0[dIndex]<<24)|(dp0[dIndex+1]<<16)|(dp0[dIndex+2]<<8)|dp0[dIndex+3]);

                                dIndex+=(uint)cblock_size;

                                // In this branch the repeat count, the value and the literals are
                                // all 2 bytes wide.
                                if ((cblock_size==2)||(notOnly && h+1==cblock_w))
                                {
                                    // Four bytes are checked up front: a 2-byte repeat count
                                    // followed by the 2-byte value.
                                    if (count2==0)
                                    {
                                        CheckDeltaRange(dIndex, 4, buf.Length);
                                        count2=(uint)((dp0[dIndex]<<8)|dp0[dIndex+1]);
                                        dIndex+=2;
                                        doubleWord=*(short*)(dp0+dIndex);
                                        dIndex+=2;
                                        while (count2 != 0)
                                        {
                                            CheckDeltaRange(wp, 2, scanLinesBuffer.Length);
                                            *(short*)(pScanLines+wp)=doubleWord;
                                            wp+=srcModulo;
                                            --count2;
                                        }
                                    }
                                    else
                                    {
                                        // A 16-bit code with the top bit clear skips lines: 3
                                        // skips three lines, while 0x8002 copies two words.
                                        if (count2 < 0x8000)
                                            wp+=(int)(srcModulo*count2);
                                        else
                                        {
                                            count2&=0x7fff;
                                            while (count2 != 0)
                                            {
                                                CheckDeltaRange(dIndex, 2, buf.Length);
                                                CheckDeltaRange(wp, 2, scanLinesBuffer.Length);
                                                *(short*)(pScanLines+wp)=*(short*)(dp0+(int)dIndex);
                                                dIndex+=2;
                                                wp+=srcModulo;
                                                --count2;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Long branch: a 4-byte repeat count followed by the 4-byte
                                    // value, 8 bytes checked together.
                                    if (count2 == 0)
                                    {
                                        CheckDeltaRange(dIndex, 8, buf.Length);
                                        count2=(uint)((dp0[dIndex]<<24)|(dp0[dIndex+1]<<16)|(dp0[dIndex+2]<<8)|dp0[dIndex+3]);
                                        dIndex+=4;
                                        longWord=*(uint*)(dp0+(int)dIndex);
                                        dIndex+=4;
                                        while (count2 != 0)
                                        {
                                            CheckDeltaRange(wp, 4, scanLinesBuffer.Length);
                                            *(uint*)(pScanLines+wp)=longWord;
                                            wp+=srcModulo;
                                            --count2;
                                        }
                                    }
                                    else
                                    {
                                        // Same rule at 32 bits: codes below 0x80000000 skip lines,
                                        // and otherwise the low 31 bits count the literal longs.
                                        if (count2 < 0x80000000)
                                            wp+=(int)(srcModulo*count2);
                                        else
                                        {
                                            count2&=0x7fffffff;
                                            while (count2!=0)
                                            {
                                                CheckDeltaRange(dIndex, 4, buf.Length);
                                                CheckDeltaRange(wp, 4, scanLinesBuffer.Length);
                                                *(uint*)(pScanLines+wp)=*(uint*)(dp0+(int)dIndex);
                                                dIndex+=4;
                                                wp+=srcModulo;
                                                --count2;
                                            }
                                        }
                                    }
                                }
                                --count;
                            }
                        }
                    }
                }   // Next bitplane
            }   // fixed
        }

        /// <summary>
        /// Read one FORM.ANIM DLTA chunk and apply the changes to existing scan line buffer.
        /// </summary>
        /// <param name="stream">Stream.</param>
        /// <param name="chunkSize">Size of chunk.</param>
        /// <param name="bmhd"></param>
        /// <param name="anhd"></param>
        /// <param name="cmap">Colormap.</param>
        /// <param name="frames">Into frames.</param>
        private void ReadChunkDLTA(Stream stream, long chunkSize, ChunkBMHD bmhd, ChunkANHD anhd, byte[] cmap, List<FrameItem> frames)
        {
            // Even counts write into buffer0 and odd counts into buffer1, so each delta modifies
            // the frame written two deltas earlier. Example: with scanBufferCount 0 the delta goes
            // into buffer0, and the count then becomes 1.
            byte[] scanLinesBuffer = (scanBufferCount % 2 == 0) ? scanLinesBuffer0 : scanLinesBuffer1;
            // The decoder is chosen by the ANHD operation; only modes 5, 7 and 8 are handled.
            switch(anhd.operation)
            {
            case 5:
                ReadAndApplyChunkDLTA5(stream, chunkSize, bmhd, scanLinesBuffer);
                break;
            case 7:
                ReadAndApplyChunkDLTA7(stream, chunkSize, bmhd, scanLinesBuffer, (anhd.bits&1) != 0);
                break;
            case 8:
                ReadAndApplyChunkDLTA8(stream, chunkSize, bmhd, scanLinesBuffer, (anhd.bits&1) != 0);
                break;
            default:
                throw new Exception("Unsupported ANHD operation mode "+anhd.operation);
            }
            // The counter advances only after a successful apply, and ReadFormILBM relies on its
            // new parity to pick the buffer just written.
            scanBufferCount++;
        }


        #endregion
        #region Supported Forms

        /// <summary>
        /// Read an FORM.ILBM from stream into currently empty frame.
        /// </summary>
        /// <param name="stream">Stream.</param>
        /// <param name="formEnd">Stream position of FORM chunk end</param>
        /// <param name="frames">Into frames.</param>
        /// <param name="pbm">True, if FORM.PBM (not interleaved).</param>
        /// <param name="animation">True, if part of a FORM.ANIM.</param>
        private void ReadFormILBM(Stream stream, long formEnd, List<FrameItem> frames, bool pbm, bool animation)
        {
            // Per-form counters: only the first ANHD and the first CMAP of this form are used;
            // later ones are logged and skipped.
            int ANHDcount=0;
            int CMAPcount=0;

            // Collects CRNG and CCRT ranges so that color cycling can be evaluated once BODY has
            // been decoded.
            List<ChunkCRNG> crngList = new List<ChunkCRNG>();

            bool exitLoop=false;
            // The loop ends at the form end or right after BODY; chunks after BODY in the same
            // form are not read.
            while (!exitLoop && stream.Position < formEnd)
            {
                uint chunkId, chunkSize;
                ReadHLChunkHeader(stream, out chunkId, out chunkSize);

                // An odd-sized chunk is followed by a pad byte: a 5-byte chunk ends 6 bytes after
                // its header.
                long pos = stream.Position + chunkSize + (chunkSize & 1); // RawData end position

                Verbose("'" + this.HLChunkToString(chunkId) + "' Chunk [$" +
                    (stream.Position - 8).ToString("X6") + " $" +
                    pos.ToString("X6") + "[ $" + chunkSize.ToString("X4")+" bytes");
                // Indentation is restored after each chunk, so nested output lines up by chunk.
                VerboseIndent++;

                switch(chunkId)
                {
                    case FileFormatIFF.chunkBMHD:
                        // The BMHD is stored in a field, so in an animation the first nested
                        // form's header stays in force for all later forms.
                        if (this._bmhd == null)
                        {
                            this._bmhd = new ChunkBMHD(stream, pbm);
                            Verbose("BMHD: wh=" + this._bmhd.width + "x" + this._bmhd.height + 
                                " planes=" + this._bmhd.planes + " compression=" + this._bmhd.compression + " masking=" + this._bmhd.masking +
                                " transparentColor=" + this._bmhd.transparentColor + " aspect=" + this._bmhd.xAspect + "/" + this._bmhd.yAspect +
                                " pagewh=" + this._bmhd.pageWidth + "x" + this._bmhd.pageHeight);
                        }
                        else
                            Verbose("More than one BMHD chunk in FORM.ILBM");
                        break;

                    case FileFormatIFF.chunkANHD:
                        {
                            if (animation)
                            {
                                // ANHD is accepted only inside an ANIM, and each form's first ANHD
                                // replaces the field.
                                if (ANHDcount == 0)
                                {
                                    this._anhd = new ChunkANHD(stream);
                                    Verbose("ANHD: operation=" + _anhd.operation + " interleave=" + _anhd.interleave + " bits=" + _anhd.bits.ToString("X8"));
                                    Verbose("ANHD: abstime=" + _anhd.abstime + "(" + (_anhd.abstime * 1000 / 60) + "ms) reltime=" + _anhd.reltime + "(" + (_anhd.reltime * 1000 / 60) + "ms)");
                                }
                                else
                                    Verbose("Warning: More than on ANHD chunk in ILBM FORM. Ignored");
                            }
                            else
                                Verbose("Unexpected ANHD chunk");
                            ANHDcount++;
                        }
                        break;

                    case FileFormatIFF.chunkCAMG:
                        // A later CAMG replaces an earlier one; it is only applied to the BMHD
                        // when BODY is read.
                        this._camg = new ChunkCAMG(stream);
                        break;

                    case FileFormatIFF.chunkCMAP:
                        if (CMAPcount == 0)
                        {
                            // The colormap array takes the chunk size as it is, three bytes per
                            // color, and replaces any colormap from an earlier form.
                            this._cmap = new byte[chunkSize];
                            if (ReadFully(stream, this._cmap, (int) chunkSize) != (int)chunkSize)
                                throw new Exception("CMAP not enough data");
                            Verbose("CMAP: " + (chunkSize / 3) + " colors");
                        }
                        else
                            Verbose("Warning: More than on CMAP chunk in ILBM FORM. skipped");
                        CMAPcount++;
                        break;

                    case FileFormatIFF.chunkCRNG:
                        {
                            ChunkCRNG crng = new ChunkCRNG(stream, true);
                            crngList.Add(crng);
                            Verbose("CRNG: [" + crng.low + " " + crng.high + "]=" + crng.range + " rate=" + crng.rate + " (" + crng.duration + "ms) active=" + crng.IsActive + " reverse=" + crng.IsReverse);
                        }
                        break;

                    case FileFormatIFF.chunkCCRT:
                        {
                            ChunkCRNG ccrt = new ChunkCRNG(stream, false);
                            crngList.Add(ccrt);
                            Verbose("CCRT: [" + ccrt.low + " " + ccrt.high + "]=" + ccrt.range + " rate=" + ccrt.rate + " (" + ccrt.duration + "ms) active=" + ccrt.IsActive + " reverse=" + ccrt.IsReverse);
                        }
                        break;

                    // DRNG fields are read only for the log; the range does not affect decoding.
                    case FileFormatIFF.chunkDRNG:
                        {
                            byte loKey = ReadU8(stream);
                            byte hiKey = ReadU8(stream);
                            UInt16 rate = ReadHLU16(stream);
                            UInt16 flag = ReadHLU16(stream);
                            byte numkeys = ReadU8(stream);
                            byte nregs = ReadU8(stream);
                            Verbose("DRNG: [" + loKey + " " + hiKey + "] rate=" + rate + " active=" + ((flag & 1) != 0) + " ntrue=" + numkeys + " nregs=" + nregs);
                            Verbose("Skipped");
                        }
                        break;

                    // The thumbnail is not decoded; the seek to the chunk end skips its pixels.
                    case FileFormatIFF.chunkTINY:
                        {
                            UInt16 xsize = ReadHLU16(stream);
                            UInt16 ysize = ReadHLU16(stream);
                            Verbose("TINY: Thumbnail size " + xsize + " x " + ysize);
                            Verbose("Skipped");
                        }
                        break;

                    case FileFormatIFF.chunkBODY:
                        // Without a BMHD the BODY is skipped, but the loop still ends here.
                        if (this._bmhd == null)
                            Verbose("BODY: Missing BMHD chunk");
                        else
                        {
                            // CAMG flags are copied into the header so that the expansion code can
                            // see HAM mode.
                            if (this._camg != null)
                            {
                                _bmhd.viewModes = this._camg.viewModes;
                                _bmhd.isEHB = this._camg.isEHB;
                                _bmhd.isHAM = this._camg.isHAM;
                            }

                            Verbose("BODY: Read image P" + _bmhd.planes + (this._bmhd.isHAM ? "-HAM" : "") + (_bmhd.flagPBM ? " (not interleaved)" : " (interleaved)"));
                            // The mask argument is 1 when bit 0 of the masking byte is set, which
                            // holds for both mskHasMask and mskLasso.
                            this.ReadChunkBODY(stream, stream.Position + chunkSize, this._bmhd, ((byte)this._bmhd.masking & (byte)MaskMode.mskHasMask) == 0 ? 0 : 1, this._cmap, frames);
                            Verbose("BODY: Create " + (_anim ? ("Frame "+(frames.Count+1)) : "Image"));
                            // The frame is taken from scanLinesBuffer0, the same buffer that the
                            // first DLTA of an animation patches.
                            ScanLinesToFrame(scanLinesBuffer0, _bmhd, _anhd, this._cmap, frames);

                            // Color cycling
                            if (! _anim && crngList.Count > 0)
                            {
                                // Calculate duration and frames
                                int activeCount=0;
                                int cycleCount=0;
                                int ciDuration=0;
                                int ciRange=0;
                                // The first active range sets the reference timing. Later active
                                // ranges that match it in both duration and size rotate together
                                // with it.
                                foreach(ChunkCRNG crng in crngList)
                                {
                                    if (crng.IsActive)
                                    {
                                        if (activeCount == 0)
                                        {
                                            ciDuration = crng.duration;
                                            ciRange = crng.range;
                                        }
                                        else if (ciDuration != crng.duration || ciRange != crng.range)
                                            ++cycleCount;
                                        ++activeCount;
                                    }
                                }
                                if (activeCount > 0)
                                {
                                    // The frame holding the original palette gets the step
                                    // duration too.
                                    frames[frames.Count-1].Duration = ciDuration;
                                    // Makes ciRange - 1 extra frames, one per rotation step. With
                                    // 16 colors in the range, 15 frames follow the original, so
                                    // the sequence loops back to it.
                                    for (int ic=1; ic<ciRange; ic++)
                                    {
                                        // Each step starts from a fresh copy of the original
                                        // palette, so rotations are computed from the unshifted
                                        // colors and not accumulated.
                                        byte[] ocmap = (byte[])_cmap.Clone();
                                        foreach(ChunkCRNG crng in crngList)
                                        {
                                            if (crng.IsActive && crng.range == ciRange && crng.duration == ciDuration)
                                            {
                                                // Reverse moves each color to a lower index: with
                                                // low 16, a range of 4 and step 1, entry 16 receives
                                                // the color of 17 and entry 19 that of 16.
                                                if (crng.IsReverse)
                                                {
                                                    // Colors shifted left
                                                    for (int i=0; i<ciRange; i++)
                                                    {
                                                        ocmap[(crng.low+i)*3 ] = _cmap[(crng.low+(i+ic)%ciRange)*3 ];
                                                        ocmap[(crng.low+i)*3+1] = _cmap[(crng.low+(i+ic)%ciRange)*3+1];
                                                        ocmap[(crng.low+i)*3+2] = _cmap[(crng.low+(i+ic)%ciRange)*3+2];
                                                    }
                                                }
                                                else
                                                {
                                                    // Colors shifted right
                                                    for (int i=0; i<ciRange; i++)
                                                    {
                                                        // Forward moves each color up: with the same range,
                                                        // entry 17 receives the color of 16 and entry 16
                                                        // that of 19.
                                                        ocmap[(crng.low+(i+ic)%ciRange)*3 ] = _cmap[(crng.low+i)*3 ];
                                                        ocmap[(crng.low+(i+ic)%ciRange)*3+1] = _cmap[(crng.low+i)*3+1];
                                                        ocmap[(crng.low+(i+ic)%ciRange)*3+2] = _cmap[(crng.low+i)*3+2];
                                                    }
                                                }
                                            }
                                        }
                                        // Every step is rendered from the same decoded scan lines,
                                        // with only the palette changed.
                                        ScanLinesToFrame(scanLinesBuffer0, _bmhd, _anhd, ocmap, frames);
                                        frames[frames.Count-1].Duration = ciDuration;
                                    }
                                }
                            }
                        }

                        // Set even when BODY was skipped for lack of a BMHD.
                        exitLoop=true; // We decoded the needed chunks
                        break;

                    case FileFormatIFF.chunkDLTA:
                        // DLTA is applied only inside an ANIM, and only after an ANHD has been
                        // read.
                        if (animation)
                        {
                            if (this._anhd == null)
                                Verbose("DLTA: Missing ANHD chunk");
                            else
                            {
                                Verbose("DLTA: Read and apply delta mode " + this._anhd.operation);

                                this.ReadChunkDLTA(stream, chunkSize, this._bmhd, this._anhd, this._cmap, frames);
                                Verbose("DLTA: Create frame "+(frames.Count+1));
                                // After the delta, an odd count means buffer0 was just written, so
                                // the frame comes from the buffer that received the changes.
                                byte[] scanLines = (scanBufferCount % 2 != 0) ? scanLinesBuffer0 : scanLinesBuffer1;
                                ScanLinesToFrame(scanLines, _bmhd, _anhd, this._cmap, frames);
                            }
                        }
                        else
                            Verbose("Unexpected DLTA chunk");
                        break;

                    // DPAN values are only logged; a last byte of 25 is shown as 40 ms.
                    case FileFormatIFF.chunkDPAN:
                        {
                            UInt16 version=ReadHLU16(stream);
                            UInt16 nframes=ReadHLU16(stream);
                            byte unknown=ReadU8(stream);
                            Verbose("DPAN: (Skipped) version="+version+" nFrames="+nframes+" ?fps="+unknown+"("+(unknown != 0 ? (1000/unknown).ToString() : "?")+"ms)");
                        }
                        break;

                    case FileFormatIFF.chunkCopyright:
                    case FileFormatIFF.chunkANNO:
                    case FileFormatIFF.chunkAUTH:
                    case FileFormatIFF.chunkCHRS:
                    case FileFormatIFF.chunkFTXT:
                    case FileFormatIFF.chunkNAME:
                    case FileFormatIFF.chunkTEXT:
                        {
                            // Text chunks are read whole and logged as ASCII.
                            byte[] text = new byte[chunkSize];
                            if (ReadFully(stream, text, (int)chunkSize) != (int)chunkSize)
                                throw new Exception("Not enough data");
                            Verbose(this.HLChunkToString(chunkId)+": '"+System.Text.Encoding.ASCII.GetString(text)+"'");
                        }
                        break;

                    // Unknown chunks are skipped by the seek at the end of the loop.
                    default:
                        Verbose("Unknown chunk. Skipped.");
                        break;
                }
                VerboseIndent--;
                // A chunk handler that reads past its declared end makes the file fail. Reading
                // less is fine, since the position is then set to the chunk end.
                if (stream.Position > pos)
                    throw new Exception("Bad chunk or coding");
                // Skips the unread rest of the chunk and its pad byte.
                stream.Position = pos;
            }
        }

        #endregion

        #region ANIM

        /// <summary>
        /// FORM anim.
        /// </summary>
        /// <param name="stream">Stream.</param>
        /// <param name="formEnd">Position of FORM end.</param>
        /// <param name="frames">Into frames.</param>
        private void ReadFormANIM(Stream stream, long formEnd, List<FrameItem> frames)
        {
            // Only FORM sub-chunks are decoded; anything else is skipped by seeking to its end.
            while (stream.Position < formEnd)
            {
                uint chunkId, chunkSize;
                this.ReadHLChunkHeader(stream, out chunkId, out chunkSize);

                // Chunk end, including the pad byte for odd sizes.
                long pos = stream.Position + chunkSize + (chunkSize & 1); // RawData end position

                Verbose("'" + this.HLChunkToString(chunkId) + "' Chunk [$" +
                    (stream.Position - 8).ToString("X6") + " $" +
                    pos.ToString("X6") + "[ $" + chunkSize.ToString("X4") + " bytes");

                switch (chunkId)
                {
                    case FileFormatIFF.chunkFORM:
                        {
                            VerboseIndent++;
                            uint formId=ReadHLU32(stream);
                            Verbose("'"+this.HLChunkToString(formId) + "' Type");
                            switch (formId)
                            {
                                case FileFormatIFF.formILBM:
                                    // Nested ILBM forms are decoded as interleaved animation
                                    // frames, with the nested form's end as their limit.
                                    ReadFormILBM(stream, pos, frames, false, true);
                                    break;

                                case FileFormatIFF.form8SVX:
                                // 8SVX sound and any other form type are skipped whole.
                                default:
                                    Verbose("Unsupported FORM.ANIM.FORM type '" + this.HLChunkToString(formId)+"'");
                                    stream.Position = pos;
                                    break;
                            }
                            VerboseIndent--;
                        }
                        break;

                    default:
                        Verbose("Unsupported FORM.ANIM sub chunk '" + this.HLChunkToString(chunkId)+"'");
                        stream.Position = pos;
                        break;
                }

                // A mismatch is only logged; reading continues from the current position, not the
                // expected one.
                if (stream.Position != pos)
                    Verbose("Warning: Position: Expected $" + pos.ToString("X6") + " Current $" + stream.Position.ToString("X6"));
            }
        }


        #endregion

        /// <summary>
        /// Load all frames.
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="parameters"></param>
        /// <param name="dpi"></param>
        /// <param name="frames"></param>
        /// <returns></returns>
        public bool Load(Stream stream, Dictionary<string, string> parameters, out SizeF dpi, out List<FrameItem> frames)
        {
            // Indentation is reset so that each load starts its log at the left margin.
            VerboseIndent = 0;
            // No resolution is read from the file; dpi is always returned empty.
            dpi = SizeF.Empty;

            frames = new List<FrameItem>();
            uint chunkId, chunkSize;

            this.ReadHLChunkHeader(stream, out chunkId, out chunkSize);

            // End of the outer FORM; unlike inner chunks, no pad byte is added.
            long pos = stream.Position + chunkSize;

            Verbose("'" + this.HLChunkToString(chunkId) + "' Chunk [$" +
                (stream.Position - 8).ToString("X6") + " $" +
                pos.ToString("X6") + "[ $" + chunkSize.ToString("X4") + " bytes");

            // The file must start with a FORM chunk whose size fits in the rest of the stream, so
            // a truncated file fails before any chunk is decoded.
            if (chunkId != FileFormatIFF.chunkFORM)
                throw new Exception("FORM chunk expected");

            // Maybe only some bytes in the file at this point
            if ((long)chunkSize > stream.Length - stream.Position)
                throw new Exception("FORM chunk: not enough data");

            uint formId;

            // The form type is the first four bytes of the FORM data and decides the decoder; PBM
            // differs from ILBM only in the flag passed on.
            formId = ReadHLU32(stream);
            VerboseIndent++;
            Verbose("'"+this.HLChunkToString(formId) + "' Type");
            switch (formId)
            {
                case FileFormatIFF.formILBM:
                    this.ReadFormILBM(stream, pos, frames, false, false);
                    break;

                case FileFormatIFF.formPBM:
                    this.ReadFormILBM(stream, pos, frames, true, false);
                    break;

                case FileFormatIFF.formANIM:
                    // Only a FORM.ANIM sets this before decoding; for a still image it can be set
                    // later, when color cycling yields several frames.
                    _anim=true;
                    this.ReadFormANIM(stream, pos, frames);
                    break;

                default:
                    throw new Exception("Unsupported FORM chunk type '" + this.HLChunkToString(formId)+"'");
            }

            VerboseIndent--;

            // Frame trimming, ping-pong and fps apply only to ANIM files. They do not apply to
            // color-cycling sequences, whose flag is set in the else branch.
            if (_anim)
            {
                // Remove last two images
                if (frames.Count < 3)
                    throw new Exception("IFF: Not enough frames in Animation.");
                // Each dropped frame's image is disposed before removal; with three frames in
                // total, one remains.
                for (int i=0; i<2; i++)
                {
                    frames[frames.Count-1].Image.Dispose();
                    frames.RemoveAt(frames.Count-1);
                }

                // PingPong
                bool pingpong = parameters != null && parameters.ContainsKey("pingpong");
                if (pingpong)
                {
                    int frameCount=frames.Count;
                    // Appends copies of the inner frames in reverse order: frames 0 to 4 become 0
                    // 1 2 3 4 3 2 1, so looping back to frame 0 does not repeat an endpoint.
                    for (int i=frameCount-2; i>0; i--)
                    {
                        FrameItem f=frames[i];
                        // Each copy is a new Bitmap built from the frame's image, with the same
                        // duration.
                        FrameItem g = new FrameItem(new Bitmap(f.Image));
                        g.Duration = f.Duration;
                        frames.Add(g);
                    }
                }

                // fps
                if (parameters != null && parameters.ContainsKey("fps"))
                {
                    int fps;
                    // A value that does not parse or is not positive leaves the decoded durations
                    // in place.
                    if (Int32.TryParse(parameters["fps"], out fps) && fps > 0)
                    {
                        // Integer milliseconds: 12 fps gives 83 ms per frame.
                        int duration = 1000 / fps;
                        for (int i=0; i<frames.Count; i++)
                            frames[i].Duration = duration;
                    }
                }
            }
            else
            {
                if (frames.Count < 0)
                    throw new Exception("IFF: No image decoded.");

                // No frame was produced, for instance when the form ended before any BODY chunk.
                if (frames.Count == 0)
                    throw new Exception("IFF: No image detected (maybe a colormap file).");
                // Several frames from a still image come from color cycling and are reported as an
                // animation.
                if (frames.Count > 1)
                    _anim=true;
            }

            Verbose("Done. Remaining bytes "+(stream.Length-stream.Position));

            // True tells the caller that frames holds an animation, not a single image.
            return _anim;
        }
        #region Create and init

        /// <summary>
        /// Nothing is set up here; the fields keep their defaults until Load fills them.
        /// </summary>
        public FileFormatIFF()
        {
        }

        #endregion
    } // End of class FileFormatIFF
} // End of namespace
