using System;
using System.Collections.Generic;
using System.IO;

namespace FileFormats {
    public abstract class FileFormat {
        public abstract string FriendlyName {
            get;
        }

        public abstract string[] Extensions {
            get;
        }

        /// <summary>
        /// Each inner array is one byte signature for this format.
        /// </summary>
        public abstract byte[][] Signatures {
            get;
        }

        public abstract FormatFlags Flags {
            get;
        }

        /// <summary>
        /// Loads all frames of a stream; refused by formats that load otherwise.
        /// </summary>
        public virtual FramesInfo LoadFromStream(Stream stream, out List<FrameItem> frames) {
            throw new NotSupportedException(FriendlyName + ": LoadFromStream not supported");
        }

        /// <summary>
        /// Reads count bytes into buffer, calling Read again while it returns fewer, as it may;
        /// returns the number read, less than count only where the stream ends.
        /// </summary>
        protected static int ReadFully(Stream stream, byte[] buffer, int count) {
            int total = 0, read;
            while (total < count && (read = stream.Read(buffer, total, count - total)) > 0) {
                total += read;
            }
            return total;
        }

        /// <summary>
        /// Values are distinct bits so a format can combine several, such as Bitmap | Animation.
        /// </summary>
        [Flags]
        public enum FormatFlags {
            Unknown = 0x00,
            Bitmap = 0x01,
            Composite = 0x02,
            MultiPage = 0x04,
            Animation = 0x08,
            Vector = 0x10,
            Archive = 0x20
        }
    }
}
