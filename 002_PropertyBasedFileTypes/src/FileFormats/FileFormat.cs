using System;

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
