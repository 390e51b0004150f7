using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace FileFormats
{
    /// <summary>
    /// Reader and writer of TIFF structured EXIF blocks, as a WebP EXIF chunk holds them.
    /// </summary>
    public class Exif
    {
        /// <summary>
        /// Called for each tag of a directory; the directory's Get methods read that tag's value.
        /// Returns true if the tag was taken.
        /// </summary>
        public delegate bool TagHandler(IFD ifd, ushort tagId);

        private const ushort TypeASCII = 2;
        private const ushort TypeSHORT = 3;
        private const ushort TypeLONG = 4;
        private const ushort TypeRATIONAL = 5;
        private const ushort TypeUNDEFINED = 7;
        private const ushort TypeIFD = 13;

        /// <summary>Bytes of one value of each TIFF type (index is the type).</summary>
        private static readonly int[] TypeSizes = { 0, 1, 1, 2, 4, 8, 1, 1, 2, 4, 8, 4, 8, 4 };

        private readonly byte[] data;
        private readonly bool bigEndian;

        /// <summary>The first directory of a block to write.</summary>
        public TiffIFD RootIFD { get; } = new TiffIFD();

        public Exif()
        {
        }

        /// <summary>Reads a TIFF block in II (little endian) or MM (big endian) byte order.</summary>
        public Exif(Stream stream)
        {
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                data = memory.ToArray();
            }
            if (data.Length < 8 || data[0] != data[1] || (data[0] != 'I' && data[0] != 'M'))
                throw new Exception("EXIF: No TIFF header");
            bigEndian = data[0] == 'M';
            if (ReadU16(2) != 42)
                throw new Exception("EXIF: No TIFF header");
        }

        private uint Read(long offset, int size)
        {
            uint value = 0;
            for (int i = 0; i < size; i++)
                value |= (uint)data[offset + i] << (8 * (bigEndian ? size - 1 - i : i));
            return value;
        }

        private ushort ReadU16(long offset) => (ushort)Read(offset, 2);

        private uint ReadU32(long offset) => Read(offset, 4);

        /// <summary>Visits the tags of the first directory (IFD0).</summary>
        public void GetTags(TagHandler callback)
        {
            new IFD(this, ReadU32(4)).Visit(callback);
        }

        /// <summary>A directory being read, at the tag being visited.</summary>
        public class IFD
        {
            private readonly Exif exif;
            private readonly uint offset;
            private ushort type;
            private uint count;
            private long valueOffset;

            internal IFD(Exif exif, uint offset)
            {
                this.exif = exif;
                this.offset = offset;
            }

            internal void Visit(TagHandler callback)
            {
                int entries = exif.ReadU16(offset);
                for (int i = 0; i < entries; i++)
                {
                    long entry = offset + 2 + 12 * i;
                    ushort tagId = exif.ReadU16(entry);
                    type = exif.ReadU16(entry + 2);
                    count = exif.ReadU32(entry + 4);
                    long size = type < TypeSizes.Length ? (long)TypeSizes[type] * count : 0;
                    valueOffset = size <= 4 ? entry + 8 : exif.ReadU32(entry + 8);
                    callback(this, tagId);
                }
            }

            /// <summary>Visits the tags of the sub directory the visited tag points to (such as 34665, EXIF IFD).</summary>
            public void GetTags(TagHandler callback)
            {
                if (type == TypeLONG || type == TypeIFD)
                    new IFD(exif, exif.ReadU32(valueOffset)).Visit(callback);
            }

            public bool GetASCII(ref string value)
            {
                if (type != TypeASCII)
                    return false;
                value = Encoding.ASCII.GetString(exif.data, (int)valueOffset, (int)count).Split('\0')[0];
                return true;
            }

            public bool GetOneSHORT(ref ushort value)
            {
                if (type != TypeSHORT)
                    return false;
                value = exif.ReadU16(valueOffset);
                return true;
            }

            public bool GetOneRATIONAL(ref double value)
            {
                if (type != TypeRATIONAL)
                    return false;
                value = (double)exif.ReadU32(valueOffset) / exif.ReadU32(valueOffset + 4);
                return true;
            }

            public bool GetOneSHORTorLONG(ref uint value)
            {
                if (type == TypeSHORT)
                    value = exif.ReadU16(valueOffset);
                else if (type == TypeLONG)
                    value = exif.ReadU32(valueOffset);
                else
                    return false;
                return true;
            }

            public bool GetUNDEFINED(out byte[] value)
            {
                value = null;
                if (type != TypeUNDEFINED)
                    return false;
                value = new byte[count];
                Array.Copy(exif.data, valueOffset, value, 0, count);
                return true;
            }
        }

        /// <summary>A directory being written; its tags are stored in ascending order.</summary>
        public class TiffIFD
        {
            /// <summary>Each tag's TIFF type and value (a TiffIFD for a sub directory).</summary>
            internal readonly SortedDictionary<ushort, (ushort Type, object Value)> Entries = new SortedDictionary<ushort, (ushort Type, object Value)>();

            private void Add(ushort tagId, ushort type, object value) => Entries[tagId] = (type, value);

            public void AddSHORT(ushort tagId, ushort value) => Add(tagId, TypeSHORT, value);

            public void AddLONG(ushort tagId, uint value) => Add(tagId, TypeLONG, value);

            public void AddRATIONAL(ushort tagId, double value) => Add(tagId, TypeRATIONAL, value);

            public void AddASCII(ushort tagId, string value) => Add(tagId, TypeASCII, value);

            public void AddUNDEFINED(ushort tagId, byte[] value) => Add(tagId, TypeUNDEFINED, value);

            /// <summary>Adds a tag pointing to a new sub directory, which is returned.</summary>
            public TiffIFD AddIFD(ushort tagId)
            {
                var ifd = new TiffIFD();
                Add(tagId, TypeLONG, ifd);
                return ifd;
            }
        }

        /// <summary>
        /// The TIFF block: header, then each directory followed by its values and sub directories.
        /// </summary>
        /// <param name="bigEndian">True for MM byte order, false for II.</param>
        public byte[] ToBinary(bool bigEndian)
        {
            using (var output = new MemoryStream())
            {
                Write(output, Encoding.ASCII.GetBytes(bigEndian ? "MM" : "II"));
                Write(output, Bytes(42, 2, bigEndian));
                Write(output, Bytes(8, 4, bigEndian));
                WriteIFD(output, RootIFD, bigEndian);
                return output.ToArray();
            }
        }

        private static byte[] Bytes(uint value, int size, bool bigEndian)
        {
            var bytes = new byte[size];
            for (int i = 0; i < size; i++)
                bytes[i] = (byte)(value >> (8 * (bigEndian ? size - 1 - i : i)));
            return bytes;
        }

        private static void Write(Stream output, byte[] bytes) => output.Write(bytes, 0, bytes.Length);

        private static byte[] ValueBytes(object value, bool bigEndian)
        {
            switch (value)
            {
                case ushort u16:
                    return Bytes(u16, 2, bigEndian);
                case uint u32:
                    return Bytes(u32, 4, bigEndian);
                case double rational:
                    uint denominator = 1;
                    while (denominator < 1000000 && Math.Abs(rational * denominator - Math.Round(rational * denominator)) > 1e-9)
                        denominator *= 10;
                    var bytes = new byte[8];
                    Bytes((uint)Math.Round(rational * denominator), 4, bigEndian).CopyTo(bytes, 0);
                    Bytes(denominator, 4, bigEndian).CopyTo(bytes, 4);
                    return bytes;
                case string ascii:
                    return Encoding.ASCII.GetBytes(ascii + "\0");
                default:
                    return (byte[])value;
            }
        }

        /// <summary>Writes a directory at the end of the output, on a word boundary, and returns its offset.</summary>
        private static uint WriteIFD(MemoryStream output, TiffIFD ifd, bool bigEndian)
        {
            output.Position = output.Length + (output.Length & 1);
            uint ifdOffset = (uint)output.Position;
            Write(output, Bytes((uint)ifd.Entries.Count, 2, bigEndian));
            Write(output, new byte[12 * ifd.Entries.Count + 4]);

            long entryOffset = ifdOffset + 2;
            foreach (var tag in ifd.Entries)
            {
                byte[] value = tag.Value.Value is TiffIFD subIFD
                    ? Bytes(WriteIFD(output, subIFD, bigEndian), 4, bigEndian)
                    : ValueBytes(tag.Value.Value, bigEndian);
                uint count = (uint)(value.Length / TypeSizes[tag.Value.Type]);
                if (value.Length > 4)
                {
                    output.Position = output.Length + (output.Length & 1);
                    uint valueOffset = (uint)output.Position;
                    Write(output, value);
                    value = Bytes(valueOffset, 4, bigEndian);
                }

                output.Position = entryOffset;
                Write(output, Bytes(tag.Key, 2, bigEndian));
                Write(output, Bytes(tag.Value.Type, 2, bigEndian));
                Write(output, Bytes(count, 4, bigEndian));
                Write(output, value);
                entryOffset += 12;
            }
            return ifdOffset;
        }
    }
}
