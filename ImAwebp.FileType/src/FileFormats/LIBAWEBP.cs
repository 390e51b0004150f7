using Microsoft.WinAny.Interop;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace FileFormats
{
    /// <summary>
    /// Represents the libwebp based AWEBP library.
    /// </summary>
    /// <remarks>
    /// A csharp wrapper around libwebp, with the enums et al. it needs.
    /// To reduce the amount of code (and perhaps make it a little faster) the struct definitions are
    /// sort of minimalist. This may need to be changed if convenient access to all the fields is needed. 
    /// </remarks>
    public class LIBAWEBP
    {
        /// <summary>
        /// The name for the resources file in this assembly (returns empty string if not applicable).
        /// </summary>
        static string _ResourcesBasename;

        /// <summary>
        /// Holds the dynamic link library.
        /// </summary>
        static DynamicNativeLibrary _libawebp;

        /// <summary>
        /// The WEBP abi version.
        /// </summary>
        private const int WEBP_DEMUX_ABI_VERSION = 0x0107;

        /// <summary>
        /// These versions are passed to the native *Internal entry points, which refuse one whose
        /// major byte differs from their own. The high byte is the major version: 0x020f is major
        /// 2, minor 0x0f. The struct layouts in this file must match headers of the same major
        /// versions.
        /// </summary>
        private const int WEBP_MUX_ABI_VERSION = 0x0108;
        private const int WEBP_ENCODER_ABI_VERSION = 0x020f;
        private const int WEBP_DECODER_ABI_VERSION = 0x0209;

        /// <summary>
        /// 16383 is 2^14 - 1. The limit applies to width and to height separately.
        /// </summary>
        public const int WEBP_MAX_DIMENSION = 16383;

        /// <summary>
        /// Memory that the library will later free must come from WebPMalloc, and memory the
        /// library hands back must be released with WebPFree, so that both sides use the same
        /// allocator.
        /// </summary>
        public Delegates.WebPMalloc WebPMalloc;
        public Delegates.WebPFree WebPFree;

        public Delegates.WebPMemoryWriterInit WebPMemoryWriterInit;
        public Delegates.WebPMemoryWriterClear WebPMemoryWriterClear;
        public IntPtr WebPMemoryWrite;

        public Delegates.WebPMuxDelete WebPMuxDelete;
        public Delegates.WebPMuxSetChunk WebPMuxSetChunk;
        public Delegates.WebPMuxAssemble WebPMuxAssemble;

        public Delegates.WebPDemuxDelete WebPDemuxDelete;
        public Delegates.WebPDemuxGetI WebPDemuxGetI;
        public Delegates.WebPDemuxGetChunk WebPDemuxGetChunk;
        public Delegates.WebPDemuxNextChunk WebPDemuxNextChunk;
        public Delegates.WebPDemuxPrevChunk WebPDemuxPrevChunk;
        public Delegates.WebPDemuxReleaseChunkIterator WebPDemuxReleaseChunkIterator;
        public Delegates.WebPDemuxGetFrame WebPDemuxGetFrame;
        public Delegates.WebPDemuxNextFrame WebPDemuxNextFrame;
        public Delegates.WebPDemuxPrevFrame WebPDemuxPrevFrame;
        public Delegates.WebPDemuxReleaseIterator WebPDemuxReleaseIterator;

        public Delegates.WebPPictureAlloc WebPPictureAlloc;
        public Delegates.WebPPictureFree WebPPictureFree;
        public Delegates.WebPPictureImportBGRA WebPPictureImportBGRA;
        public Delegates.WebPPictureImportBGRX WebPPictureImportBGRX;

        public Delegates.WebPGetEncoderVersion WebPGetEncoderVersion;
        public Delegates.WebPEncode WebPEncode;

        public Delegates.WebPGetDecoderVersion WebPGetDecoderVersion;


        public Delegates.WebPAnimDecoderGetInfo WebPAnimDecoderGetInfo;
        public Delegates.WebPAnimDecoderHasMoreFrames WebPAnimDecoderHasMoreFrames;
        public Delegates.WebPAnimDecoderGetNext WebPAnimDecoderGetNext;
        public Delegates.WebPAnimDecoderGetDemuxer WebPAnimDecoderGetDemuxer;
        public Delegates.WebPAnimDecoderReset WebPAnimDecoderReset;
        public Delegates.WebPAnimDecoderDelete WebPAnimDecoderDelete;


        public Delegates.WebPAnimEncoderDelete WebPAnimEncoderDelete;
        public Delegates.WebPAnimEncoderAdd WebPAnimEncoderAdd;
        public Delegates.WebPAnimEncoderAddEnd WebPAnimEncoderAddEnd;
        public Delegates.WebPAnimEncoderAssemble WebPAnimEncoderAssemble;
        public Delegates.WebPAnimEncoderGetMuxer WebPAnimEncoderGetMuxer;

        /// <summary>
        /// Private because it returns a native char pointer. Callers use WebPAnimEncoderGetError,
        /// which copies it into a managed string.
        /// </summary>
        private Delegates.WebPAnimEncoderGetError WebPAnimEncoderGetErrorInternal;

        /// <summary>
        /// Initializes a new instance of the <see cref="LIBAWEBP"/> class.
        /// </summary>
        public LIBAWEBP() : this(GetResource())
        {
        }

        /// <summary>
        /// Gets the packed resource basename.
        /// </summary>
        public static string ResourcesBasename
        {
            get
            {
                // Computed once and then cached; an empty value counts as not yet set.
                if (string.IsNullOrEmpty(_ResourcesBasename))
                {
                    // Takes the first manifest resource as the .resources file that holds both
                    // native builds. With no manifest resources, indexing [0] throws
                    // IndexOutOfRangeException.
                    string rsrcName = Assembly.GetExecutingAssembly().GetManifestResourceNames()[0];
                    // ResourceManager expects the base name without the ".resources" extension.
                    if (rsrcName.EndsWith(".resources"))
                        rsrcName = rsrcName.Substring(0, rsrcName.Length - ".resources".Length);
                    _ResourcesBasename = rsrcName;
                }
                return _ResourcesBasename;
            }
            private set
            {
                _ResourcesBasename = value;
            }
        }

        /// <summary>
        /// Gets the resource associated with the AWEBP dll that is relevant to the architecture of the assembly (x64 / x32).
        /// </summary>
        static byte[] GetResource()
        {
            var rm = new System.Resources.ResourceManager(ResourcesBasename, Assembly.GetExecutingAssembly());
            // ProcessArchitecture reflects the running process, not the OS, so a 32-bit host on
            // 64-bit Windows loads the x86 build. Any other architecture, such as Arm64, throws.
            switch (RuntimeInformation.ProcessArchitecture)
            {
                case Architecture.X64: return (byte[])rm.GetObject("libawebp_x64");
                case Architecture.X86: return (byte[])rm.GetObject("libawebp_x86");
                default: throw new Exception("Architecture " + RuntimeInformation.ProcessArchitecture.ToString() + " not supported!");
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LIBAWEBP"/> class.
        /// </summary>
        /// <param name="dllResource">Dynamic Link Library from resource</param>
        public LIBAWEBP(byte[] dllResource)
        {
            // The native library is static and loaded once per process. Later instances reuse it
            // and ignore the resource or file they were given, but each instance still binds its
            // own set of delegates.
            if (_libawebp == null)
            {
                // IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one, matching the build
                // that GetResource chose.
                Trace.WriteLine("AWEBP:     :   Setup library from resource " + (IntPtr.Size == 8 ? "x64" : "x86"));
                _libawebp = new DynamicNativeLibrary(dllResource);
                if (_libawebp == null)
                    throw new Exception("Could not install library from resource");
            }
            GetDelegates();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LIBAWEBP"/> class.
        /// </summary>
        /// <param name="dllFilename">The dynamic link library filename.</param>
        public LIBAWEBP(string dllFilename)
        {
            if (_libawebp == null)
            {
                Trace.WriteLine("AWEBP:     :   Setup library from file " + (IntPtr.Size == 8 ? "x64" : "x86"));
                _libawebp = new DynamicNativeLibrary(dllFilename);
                if (_libawebp == null)
                    throw new Exception("Could not install library from resource");
            }
            GetDelegates();
        }

        /// <summary>
        /// Get the delegates for all the native functions.
        /// </summary>
        private void GetDelegates()
        {
            // Without an explicit name, each export is resolved from the delegate type's name, so
            // the type names in Delegates must match the native exports exactly.
            WebPMalloc = _libawebp.GetDelegateForFunction<Delegates.WebPMalloc>();
            WebPFree = _libawebp.GetDelegateForFunction<Delegates.WebPFree>();

            WebPGetDecoderVersion = _libawebp.GetDelegateForFunction<Delegates.WebPGetDecoderVersion>();

            WebPDemuxDelete = _libawebp.GetDelegateForFunction<Delegates.WebPDemuxDelete>();
            WebPDemuxGetI = _libawebp.GetDelegateForFunction<Delegates.WebPDemuxGetI>();
            WebPDemuxGetChunk = _libawebp.GetDelegateForFunction<Delegates.WebPDemuxGetChunk>();
            WebPDemuxNextChunk = _libawebp.GetDelegateForFunction<Delegates.WebPDemuxNextChunk>();
            WebPDemuxPrevChunk = _libawebp.GetDelegateForFunction<Delegates.WebPDemuxPrevChunk>();
            WebPDemuxReleaseChunkIterator = _libawebp.GetDelegateForFunction<Delegates.WebPDemuxReleaseChunkIterator>();
            WebPDemuxGetFrame = _libawebp.GetDelegateForFunction<Delegates.WebPDemuxGetFrame>();
            WebPDemuxNextFrame = _libawebp.GetDelegateForFunction<Delegates.WebPDemuxNextFrame>();
            WebPDemuxPrevFrame = _libawebp.GetDelegateForFunction<Delegates.WebPDemuxPrevFrame>();
            WebPDemuxReleaseIterator = _libawebp.GetDelegateForFunction<Delegates.WebPDemuxReleaseIterator>();

            WebPAnimDecoderGetInfo = _libawebp.GetDelegateForFunction<Delegates.WebPAnimDecoderGetInfo>();
            WebPAnimDecoderHasMoreFrames = _libawebp.GetDelegateForFunction<Delegates.WebPAnimDecoderHasMoreFrames>();
            WebPAnimDecoderGetNext = _libawebp.GetDelegateForFunction<Delegates.WebPAnimDecoderGetNext>();
            WebPAnimDecoderReset = _libawebp.GetDelegateForFunction<Delegates.WebPAnimDecoderReset>();
            WebPAnimDecoderGetDemuxer = _libawebp.GetDelegateForFunction<Delegates.WebPAnimDecoderGetDemuxer>();
            WebPAnimDecoderDelete = _libawebp.GetDelegateForFunction<Delegates.WebPAnimDecoderDelete>();

            WebPMemoryWriterInit = _libawebp.GetDelegateForFunction<Delegates.WebPMemoryWriterInit>();
            WebPMemoryWriterClear = _libawebp.GetDelegateForFunction<Delegates.WebPMemoryWriterClear>();
            // Kept as a raw function pointer, not a delegate, because it is meant to be stored in
            // WebPPicture.writer, where the encoder calls it directly to append output to the
            // WebPMemoryWriter held in custom_ptr.
            WebPMemoryWrite = _libawebp.GetProcAddress("WebPMemoryWrite");

            WebPPictureAlloc = _libawebp.GetDelegateForFunction<Delegates.WebPPictureAlloc>();
            WebPPictureFree = _libawebp.GetDelegateForFunction<Delegates.WebPPictureFree>();
            WebPPictureImportBGRA = _libawebp.GetDelegateForFunction<Delegates.WebPPictureImportBGRA>();
            WebPPictureImportBGRX = _libawebp.GetDelegateForFunction<Delegates.WebPPictureImportBGRX>();

            WebPGetEncoderVersion = _libawebp.GetDelegateForFunction<Delegates.WebPGetEncoderVersion>();
            WebPEncode = _libawebp.GetDelegateForFunction<Delegates.WebPEncode>();
            WebPMuxDelete = _libawebp.GetDelegateForFunction<Delegates.WebPMuxDelete>();
            WebPMuxSetChunk = _libawebp.GetDelegateForFunction<Delegates.WebPMuxSetChunk>();
            WebPMuxAssemble = _libawebp.GetDelegateForFunction<Delegates.WebPMuxAssemble>();

            WebPAnimEncoderDelete = _libawebp.GetDelegateForFunction<Delegates.WebPAnimEncoderDelete>();
            WebPAnimEncoderAdd = _libawebp.GetDelegateForFunction<Delegates.WebPAnimEncoderAdd>();
            // The delegate type's name is not a native export, so the export name is given here.
            // This binds a second signature onto WebPAnimEncoderAdd that takes raw pointers, so
            // callers can pass IntPtr.Zero for frame and config to tell the encoder that no more
            // frames follow.
            WebPAnimEncoderAddEnd = _libawebp.GetDelegateForFunction<Delegates.WebPAnimEncoderAddEnd>("WebPAnimEncoderAdd");
            WebPAnimEncoderAssemble = _libawebp.GetDelegateForFunction<Delegates.WebPAnimEncoderAssemble>();
            WebPAnimEncoderGetMuxer = _libawebp.GetDelegateForFunction<Delegates.WebPAnimEncoderGetMuxer>();
            WebPAnimEncoderGetErrorInternal = _libawebp.GetDelegateForFunction<Delegates.WebPAnimEncoderGetError>();
        }

        /// <summary>
        /// Create unused mux struct.
        /// </summary>
        public IntPtr WebPMuxNew()
        {
            // Turning a DLL method into a delegate !!!
            var webPNewInternal = _libawebp.GetDelegateForFunction<Delegates.WebPNewInternal>();
            // Each *Internal wrapper looks up its export on every call rather than caching a
            // delegate. A mismatched ABI version makes the native side return IntPtr.Zero.
            var mux = webPNewInternal(WEBP_MUX_ABI_VERSION);
            return mux;
        }

        /// <summary>
        /// Convert data into a demux object.
        /// </summary>
        public IntPtr WebPDemux(ref WebPData data)
        {
            var webPDemuxInternal = _libawebp.GetDelegateForFunction<Delegates.WebPDemuxInternal>();
            WebPDemuxState state;
            // Only complete data is accepted. The parse state is discarded, so a null result does
            // not tell whether the data was truncated or invalid.
            var dmux = webPDemuxInternal(ref data, false, out state, WEBP_DEMUX_ABI_VERSION);
            return dmux;
        }

        /// <summary>
        /// Convert data into a demux object.
        /// </summary>
        public IntPtr WebPDemuxPartial(ref WebPData data, out WebPDemuxState state)
        {
            var webPDemuxInternal = _libawebp.GetDelegateForFunction<Delegates.WebPDemuxInternal>();
            // Partial data is accepted. state reports how far parsing got; WEBP_DEMUX_PARSE_ERROR
            // means the data is invalid rather than merely incomplete.
            var dmux = webPDemuxInternal(ref data, true, out state, WEBP_DEMUX_ABI_VERSION);
            return dmux;
        }

        /// <summary>
        /// Convert data into a mux object.
        /// </summary>
        public IntPtr WebPMuxCreate(ref WebPData bitstream, bool copy_data)
        {
            var webPMuxCreateInternal = _libawebp.GetDelegateForFunction<Delegates.WebPMuxCreateInternal>();
            // With copy_data false, the mux refers to the caller's bytes instead of copying them,
            // so that buffer must stay valid and pinned until the mux is deleted.
            var mux = webPMuxCreateInternal(ref bitstream, copy_data, WEBP_MUX_ABI_VERSION);
            return mux;
        }

        /// <summary>
        /// Initialise a web picture object.
        /// </summary>
        public bool WebPPictureInit(ref WebPPicture picture)
        {
            var webPPictureInitInternal = _libawebp.GetDelegateForFunction<Delegates.WebPPictureInitInternal>();
            var ok = webPPictureInitInternal(ref picture, WEBP_ENCODER_ABI_VERSION);
            return ok;
        }

        /// <summary>
        /// Gets the error string representative of the error code in the animation encoder.
        /// </summary>
        /// <returns>Error String</returns>
        public string WebPAnimEncoderGetError(IntPtr enc)
        {
            var error = WebPAnimEncoderGetErrorInternal(enc);
            // The string belongs to the encoder, so it is copied here before the encoder is
            // deleted. A null pointer gives a null string.
            return Marshal.PtrToStringAnsi(error);
        }
        /// <summary>
        /// Initializes the encoder options for the animation encoder.
        /// </summary>
        /// <returns>True if successful</returns>
        public bool WebPAnimEncoderOptionsInit(ref WebPAnimEncoderOptions enc_options)
        {
            var webPAnimEncoderOptionsInitInternal = _libawebp.GetDelegateForFunction<Delegates.WebPAnimEncoderOptionsInitInternal>();
            // The animation encoder options are versioned with the mux ABI, while the animation
            // decoder uses the demux ABI.
            var ok = webPAnimEncoderOptionsInitInternal(ref enc_options, WEBP_MUX_ABI_VERSION);
            return ok;
        }
        /// <summary>
        /// Creates an animation encoder
        /// </summary>
        /// <returns>Returns a pointer to the encoder</returns>
        public IntPtr WebPAnimEncoderNew(int width, int height, ref WebPAnimEncoderOptions enc_options)
        {
            var webPAnimEncoderNewInternal = _libawebp.GetDelegateForFunction<Delegates.WebPAnimEncoderNewInternal>();
            // Returns IntPtr.Zero on failure. A non-null encoder must be released with
            // WebPAnimEncoderDelete.
            var enc = webPAnimEncoderNewInternal(width, height, ref enc_options, WEBP_MUX_ABI_VERSION);
            return enc;
        }

        /// <summary>
        /// Initializes the animation decoder options.
        /// </summary>
        public bool WebPAnimDecoderOptionsInit(ref WebPAnimDecoderOptions dec_options)
        {
            var webPAnimDecoderOptionsInitInternal = _libawebp.GetDelegateForFunction<Delegates.WebPAnimDecoderOptionsInitInternal>();
            var ok = webPAnimDecoderOptionsInitInternal(ref dec_options, WEBP_DEMUX_ABI_VERSION);
            return ok;
        }

        /// <summary>
        /// Creates an animation decoder (demuxer)
        /// </summary>
        public IntPtr WebPAnimDecoderNew(ref WebPData data, WebPAnimDecoderOptions options)
        {
            var webPAnimDecoderNewInternal = _libawebp.GetDelegateForFunction<WebPAnimDecoderNewInternal>();
            // options is taken by value, so the native call works on a copy and never changes the
            // caller's struct. A non-null decoder must be released with WebPAnimDecoderDelete,
            // which also invalidates the frame buffers it returned.
            var dec = webPAnimDecoderNewInternal(ref data, ref options, WEBP_DEMUX_ABI_VERSION);
            return dec;
        }

        #region 'Data' methods
        // Data methods, not equivalent to native c# libwebp methods!!!

        /// <summary>
        /// Deallocates previously allocated bytes.
        /// </summary>
        /// <param name="webp_data">Memory to de-allocate</param>
        public void WebPDataClear(ref WebPData webp_data)
        {
            // Only for buffers allocated by this library. The struct is reset afterwards so it
            // never keeps a pointer to freed memory.
            WebPFree(webp_data.bytes);
            WebPDataInit(ref webp_data);
        }

        /// <summary>
        /// Move data from one memory block to another.
        /// </summary>
        /// <param name="webp_data_from">Memory block to move from</param>
        /// <param name="webp_data_to">Memory block to move to</param>
        public void WebPDataMove(ref WebPData webp_data_from, ref WebPData webp_data_to)
        {
            // The destination's old buffer is freed first and the source is emptied last.
            // Afterwards exactly one struct owns the buffer, so it cannot be freed twice.
            WebPDataClear(ref webp_data_to);
            webp_data_to.bytes = webp_data_from.bytes;
            webp_data_to.size = webp_data_from.size;
            WebPDataInit(ref webp_data_from);
        }

        /// <summary>
        /// Write raw data to a new byte array and clear the container.
        /// </summary>
        /// <returns>Bytes</returns>
        public byte[] WebPDataToBytes(ref WebPData webp_data)
        {
            var length = webp_data.size;
            // Copies into managed memory, then frees the native buffer. webp_data is empty on
            // return.
            var bytes = new byte[(int)length];
            Marshal.Copy(webp_data.bytes, bytes, 0, bytes.Length);
            WebPDataClear(ref webp_data);
            return bytes;
        }

        /// <summary>
        /// Initializes the data structure containing the raw image data
        /// </summary>
        public void WebPDataInit(ref WebPData webp_data)
        {
            webp_data.bytes = IntPtr.Zero;
            webp_data.size = UIntPtr.Zero;
        }
        #endregion

        public VP8StatusCode WebPGetFeatures(IntPtr data, UIntPtr data_size, ref WebPBitstreamFeatures features)
        {
            var WebPGetFeaturesInternal = _libawebp.GetDelegateForFunction<Delegates.WebPGetFeaturesInternal>();
            // The bytes need not be a complete file; an incomplete header yields
            // VP8_STATUS_NOT_ENOUGH_DATA.
            var err = WebPGetFeaturesInternal(data, data_size, ref features, WEBP_DECODER_ABI_VERSION);
            return err;
        }

        public VP8StatusCode WebPGetFeatures(WebPData data, ref WebPBitstreamFeatures features)
        {
            // The container's memory must stay readable for the whole call.
            return (WebPGetFeatures(data.bytes, data.size, ref features));
        }

        public bool WebPConfigInit(ref WebPConfig config)
        {
            var WebPConfigInitInternal = _libawebp.GetDelegateForFunction<Delegates.WebPConfigInitInternal>();
            // Default preset at quality 75.
            var ok = WebPConfigInitInternal(ref config, WebPPreset.WEBP_PRESET_DEFAULT, 75f, WEBP_ENCODER_ABI_VERSION);
            return ok;
        }

        /// <summary>
        /// quality is on the 0 to 100 scale. The preset adjusts the other fields to suit the kind
        /// of image.
        /// </summary>
        public bool WebPConfigPreset(ref WebPConfig config, WebPPreset preset, float quality)
        {
            var WebPConfigInitInternal = _libawebp.GetDelegateForFunction<Delegates.WebPConfigInitInternal>();
            var ok = WebPConfigInitInternal(ref config, preset, quality, WEBP_ENCODER_ABI_VERSION);
            return ok;
        }

        #region Structs
        /// <summary>
        /// Holds a WEBP feature structure
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WebPBitstreamFeatures
        {
            /// <summary>
            /// A bool inside a marshalled struct is passed as a 4-byte Win32 BOOL, which matches
            /// the native int fields. Making it byte-sized would shift every field after it.
            /// </summary>
            public Int32 width;
            public Int32 height;
            public bool has_alpha;
            public bool has_animation;
            public WebPBitstreamFormat format;
            /// <summary>
            /// The padding reserves the native struct's trailing fields. The native side may write
            /// into them, so they must stay even though nothing here reads them.
            /// </summary>
            private UInt32 pad1;
            private UInt32 pad2;
            private UInt32 pad3;
            private UInt32 pad4;
            private UInt32 pad5;
            public override string ToString()
            {
                return "{w,h: " + width.ToString() + "," + height.ToString() + ", has_alpha:" + has_alpha.ToString() + ", has_animation: " + has_animation.ToString() + ", format: " + format.ToString() + "}";
            }
        }

        /// <summary>
        /// Structure holding information about the animation object
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WebPAnimInfo
        {
            /// <summary>
            /// Filled by WebPAnimDecoderGetInfo. ToString shows bgcolor as eight hex digits.
            /// </summary>
            public UInt32 canvas_width;
            public UInt32 canvas_height;
            public UInt32 loop_count;
            public UInt32 bgcolor;
            public UInt32 frame_count;
            private UInt32 pad1;
            private UInt32 pad2;
            private UInt32 pad3;
            private UInt32 pad4;
            public override string ToString()
            {
                return "{canvas: " + canvas_width.ToString() + " x " + canvas_height.ToString() + ", loops: " + loop_count.ToString() + ", frames: "
                    + frame_count.ToString() + ", bgr: 0x" + bgcolor.ToString("X8");
            }
        }

        /// <summary>
        /// Flags that are pertinent to the definition of the WebP structure.
        /// They are not used and / or defined individually in the cSharp definition, but can be.
        /// </summary>
        public enum WebPFeatureFlags
        {
            /// <summary>
            /// These are bits of the value that WebPDemuxGetI returns for WEBP_FF_FORMAT_FLAGS.
            /// ALL_VALID_FLAGS is their union: 0x02 + 0x04 + 0x08 + 0x10 + 0x20 = 0x3E.
            /// </summary>
            ANIMATION_FLAG = 0x00000002,
            XMP_FLAG = 0x00000004,
            EXIF_FLAG = 0x00000008,
            ALPHA_FLAG = 0x00000010,
            ICCP_FLAG = 0x00000020,
            ALL_VALID_FLAGS = 0x0000003E
        }

        /// <summary>
        /// Selector for WebPDemuxGetI. Only WEBP_FF_FORMAT_FLAGS yields flags. For the others, the
        /// returned WebPFeatureFlags is really a plain number, such as the canvas width, and must
        /// be cast back to an integer.
        /// </summary>
        public enum  WebPFormatFeature : uint
        {
            WEBP_FF_FORMAT_FLAGS = 0x00000000,
            WEBP_FF_CANVAS_WIDTH = 0x00000001,
            WEBP_FF_CANVAS_HEIGHT = 0x00000002,
            WEBP_FF_LOOP_COUNT = 0x00000003,
            WEBP_FF_BACKGROUND_COLOR = 0x00000004,
            WEBP_FF_FRAME_COUNT = 0x00000005
        }

        /// <summary>
        /// Structure to hold the WBP bits of the chunk.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WebPChunkIterator
        {
            /// <summary> Chunk sequence number (1 based). </summary>
            public Int32 chunk_num;
            /// <summary> Total number of indexed chunks. </summary>
            public Int32 num_chunks;
            /// <summary> Payload of the fourcc matching chunks </summary>
            public WebPData chunk;
            /// <summary>
            /// Demuxer-private state. Fill the iterator only through WebPDemuxGetChunk, and release
            /// it with WebPDemuxReleaseChunkIterator.
            /// </summary>
            private UInt32 pad1;
            private UInt32 pad2;
            private UInt32 pad3;
            private UInt32 pad4;
            private UInt32 pad5;
            private UInt32 pad6;
            private IntPtr private_;
        }

        /// <summary>
        /// Hold info for compression.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WebPConfig
        {
            /// <summary>
            /// Field order and sizes must match the native config exactly, because the whole struct
            /// is passed by reference. lossless marshals as a 4-byte BOOL.
            /// </summary>
            public bool lossless;
            /// <summary>
            /// The quality - ([0 to 100] for lossy, [0 to 9] for lossless).
            /// </summary>
            public float quality;

            public Int32 method;            // Quality/speed trade-off (0=fast, 6=slower-better)
            public WebPImageHint image_hint;
            /// <summary>
            /// If non-zero, set the desired target size in bytes. Takes precedence over the 'compression' parameter.
            /// </summary>
            public Int32 target_size;

            /// <summary>
            /// If non-zero, specifies the minimal distortion to try to achieve. Takes precedence over target_size.
            /// </summary>
            public float target_PSNR;
            /// <summary>
            /// Maximum number of segments to use, in [1..4].
            /// </summary>
            public Int32 segments;
            /// <summary>
            /// Spatial Noise Shaping. 0=off, 100=maximum. -> E. default 50, zero invokes error.
            /// </summary>
            public Int32 sns_strength;
            /// <summary>
            /// range: [0 = off .. 100 = strongest]
            /// </summary>
            public Int32 filter_strength;
            /// <summary>
            /// range: [0 = off .. 7 = least sharp]
            /// </summary>
            public Int32 filter_sharpness;
            /// <summary>
            /// [0: strong .. 1one: simple)]
            /// </summary>
            public Int32 filter_type;
            /// <summary>
            /// Auto adjust filter's strength.
            /// </summary>
            public Int32 autofilter;
            /// <summary>
            /// Algorithm for encoding the alpha plane (0 = none, 1 = compressed with WebP lossless). 
            /// </summary>
            public Int32 alpha_compression;
            /// <summary>
            /// Predictive filtering method for alpha plane. 0: none,  1: fast,  2: best
            /// </summary>
            public Int32 alpha_filtering;
            /// <summary>
            /// Between 0 (smallest file) and 100 (biggest). Not used if alpha_compression == 0. default 100
            /// </summary>
            public Int32 alpha_quality;
            /// <summary>
            /// Number of entropy-analysis passes (in [1..10]). default 1
            /// </summary>
            public Int32 pass;
            /// <summary>
            /// If true, export the compressed picture back. In-loop filtering is 
            /// not applied. Default is false.
            /// </summary>
            public bool show_compressed;
            /// <summary>
            /// Preprocessing filter (0=none, 1=segment-smooth), default 0
            /// </summary>
            public Int32 preprocessing;
            /// <summary>
            /// log2(number of token partitions) in [0..3] -> E. default 0, invalid setting will cause error
            /// </summary>
            public Int32 partitions;
            /// <summary>
            /// Quality degradation allowed to fit the 512k limit on prediction modes coding (0: no degradation, 100: maximum possible degradation).
            /// default 0
            /// </summary>
            public Int32 partition_limit;
            /// <summary>
            /// True if compression should mimic JPEG size-patterns. Default is false (=Don't emulate JPEG). 
            /// </summary>
            public Int32 emulate_jpeg_size;
            /// <summary>
            /// If non-zero, try and use multi-threaded encoding. 
            /// </summary>
            public Int32 thread_level;
            /// <summary>
            /// If set, reduce memory usage (but increase CPU use). default 0
            /// </summary>
            public Int32 low_memory;
            /// <summary>
            /// Near lossless encoding level. Range [100 = off (default) .. 0 = max loss]. For Encoder only
            /// </summary>
            public Int32 near_lossless;
            /// <summary>
            /// If non-zero, blue channel values under fully transparent area will not be changed. WebPEncode() only.
            /// </summary>
            public Int32 exact;
            /// <summary>
            /// Reserved for future lossless feature
            /// </summary>
            public Int32 use_delta_palette;
            /// <summary>
            /// Reserved for future lossless feature
            /// </summary>
            public Int32 use_sharp_yuv;
            /// <summary>
            /// qmin and qmax are the last fields. Removing them would make the struct shorter than
            /// the native one, and the native side would write past its end.
            /// </summary>
            public Int32 qmin;             // minimum permissible quality factor
            public Int32 qmax;             // maximum permissible quality factor

        }

        /// <summary>
        /// List of states associated with the demuxer (decoder).
        /// </summary>
        public enum WebPDemuxState
        {
            /// <summary>
            /// Only WEBP_DEMUX_PARSE_ERROR is negative; the other values grow as more of the data
            /// is parsed.
            /// </summary>
            WEBP_DEMUX_PARSE_ERROR = -1,
            WEBP_DEMUX_PARSING_HEADER = 0,
            WEBP_DEMUX_PARSED_HEADER = 1,
            WEBP_DEMUX_DONE = 2,

        }

        /// <summary>
        /// List of CSP types.
        /// </summary>
        public enum WEBP_CSP_MODE
        {
            /// <summary>
            /// Values are positional and must follow the native order: MODE_BGRA is 3, MODE_bgrA is
            /// 8, MODE_YUV is 11. Inserting a member shifts every later value.
            /// </summary>
            MODE_RGB,   // non-premult modes
            MODE_RGBA,
            MODE_BGR,
            MODE_BGRA,
            MODE_ARGB,
            MODE_RGBA_4444,
            MODE_RGB_565,
            MODE_rgbA, // pre-multiplied modes
            MODE_bgrA,
            MODE_Argb,
            MODE_rgbA_4444,
            MODE_YUV,       // yuv modes must come after RGB ones
            MODE_YUVA,      // yuv with alpha

            MODE_LAST
        }

        /// <summary>
        /// Encoding interface structure struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WebPAnimEncoderOptions
        {
            /// <summary>
            /// anim_params is embedded by value as the first field, not held as a pointer.
            /// </summary>
            public WebPMuxAnimParams anim_params;
            public Int32 minimize_size;
            /// <summary>
            /// kmin and kmax bound the distance between key frames produced by the animation
            /// encoder.
            /// </summary>
            public Int32 kmin;
            public Int32 kmax;
            public Int32 allow_mixed;
            public Int32 verbose;

            private UInt32 padding1;
            private UInt32 padding2;
            private UInt32 padding3;
            private UInt32 padding4;
        }

        /// <summary>
        /// Decoder options
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WebPAnimDecoderOptions
        {
            /// <summary>
            /// Chooses the pixel layout of the frames returned by WebPAnimDecoderGetNext.
            /// </summary>
            public WEBP_CSP_MODE color_mode;
            public Int32 use_threads;
            /* padding for later use */
            private UInt32 padding1;
            private UInt32 padding2;
            private UInt32 padding3;
            private UInt32 padding4;
            private UInt32 padding5;
            private UInt32 padding6;
            private UInt32 padding7;
        }

        /// <summary>
        /// Image type.
        /// </summary>
        public enum WebPBitstreamFormat
        {
            /// <summary>
            /// Values 0 to 2 match the native format codes.
            /// </summary>
            undefined = 0,                    // undefined type
            lossy = 1,                        // Lossy image
            lossless = 2,                     // Lossless image
        }

        #endregion

        #region Enumerations
        public enum WebPEncodingError
        {
            /// <summary>
            /// After a failed WebPEncode, WebPPicture.error_code holds one of these. The members
            /// after VP8_ENC_OK are numbered 1 to 10 in order.
            /// </summary>
            VP8_ENC_OK = 0,
            VP8_ENC_ERROR_OUT_OF_MEMORY,            // memory error allocating objects
            VP8_ENC_ERROR_BITSTREAM_OUT_OF_MEMORY,  // memory error while flushing bits
            VP8_ENC_ERROR_NULL_PARAMETER,           // a pointer parameter is NULL
            VP8_ENC_ERROR_INVALID_CONFIGURATION,    // configuration is invalid
            VP8_ENC_ERROR_BAD_DIMENSION,            // picture has invalid width/height
            VP8_ENC_ERROR_PARTITION0_OVERFLOW,      // partition is bigger than 512k.
            VP8_ENC_ERROR_PARTITION_OVERFLOW,       // partition is bigger than 16M
            VP8_ENC_ERROR_BAD_WRITE,                // error while flushing bytes
            VP8_ENC_ERROR_FILE_TOO_BIG,             // file is bigger than 4G
            VP8_ENC_ERROR_USER_ABORT,               // abort request by user
            VP8_ENC_ERROR_LAST                      // list terminator. always last.
        }

        /// <summary>
        /// Image type
        /// </summary>
        public enum WebPImageHint
        {
            WEBP_HINT_DEFAULT = 0,  // default preset.
            WEBP_HINT_PICTURE,      // digital picture, like portrait, inner shot
            WEBP_HINT_PHOTO,        // outdoor photograph, with natural lighting
            WEBP_HINT_GRAPH,        // Discrete tone image (graph, map-tile etc).
            WEBP_HINT_LAST
        }

        #endregion

        #region Enums associated with Encoding pictures

        /// <summary>
        /// Picture structure used as input to the encoder.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WebPPicture
        {
            /// <summary>
            /// Marshals as a 4-byte BOOL. It selects whether the encoder reads the argb plane or
            /// the YUV planes.
            /// </summary>
            public bool use_argb;

            private WebPEncCSP colorspace;  // colorspace: should be YUV420 for now (=Y'CbCr).
            public int width;   // width in pixels (must be <= WEBP_MAX_DIMENSION)
            public int height;  // height in pixels (must be <= WEBP_MAX_DIMENSION)

            /* YUV plane */
            private unsafe byte* y;          // pointer to luma plane
            private unsafe byte* u;          // pointer to chroma U plane
            private unsafe byte* v;          // pointer to chroma V plane
            private int y_stride;   // luma stride (in bytes)
            private int uv_stride;  // chroma stride (in bytes)
            private unsafe byte* a;          // pointer to the alpha plane
            private int a_stride;   // stride of the alpha plane
            private UInt32 pad1_1;
            private UInt32 pad1_2;

            /* ARGB picture */
            public unsafe UInt32* argb;  // Can only be changed after the
            public int argb_stride; // WebPPictureAlloc() call.
            private UInt32 pad2_1;
            private UInt32 pad2_2;
            private UInt32 pad2_3;

            /* output writer and supporting info */
            public IntPtr writer;     // can be set by the user
            public IntPtr custom_ptr; // can be set by the user
            private int extra_info_type;   // can be set by the user
            private unsafe byte* extra_info;    // can be set by the user
            private IntPtr stats;            // can be set by the user
            public WebPEncodingError error_code;    // can be set by the user
            /// <summary>
            /// Marshalled as a native function pointer. The delegate object must stay referenced
            /// for as long as the encoder may call it, or the garbage collector can reclaim it
            /// while native code still holds the pointer. Returning false aborts encoding with
            /// VP8_ENC_ERROR_USER_ABORT.
            /// </summary>
            public Delegates.WebPProgressHook progress_hook;  // can be set by the user
            private unsafe void* user_data;     // can be set by the user
            private UInt32 pad3_1;
            private UInt32 pad3_2;
            private UInt32 pad3_3;
            private unsafe byte* pad4;
            private unsafe byte* pad5;

            // we get a lot of misaligned byte warnings unless this is here.
            private UInt32 pad6_1;
            private UInt32 pad6_2;
            private UInt32 pad6_3;
            private UInt32 pad6_4;
            private UInt32 pad6_5;
            private UInt32 pad6_6;
            private UInt32 pad6_7;
            private UInt32 pad6_8;

            /// <summary>
            /// Native allocations owned by the picture; release them with WebPPictureFree.
            /// </summary>
            private unsafe void* memory_;        // row chunk of memory for YUVA planes
            private unsafe void* memory_argb_;   // and for ARGB too.
            private unsafe void* pad7_1;
            private unsafe void* pad7_2;          // padding for later use
        }

        /// <summary>
        /// Colour space.
        /// </summary>
        private enum WebPEncCSP : int
        {
            // chroma sampling
            WEBP_YUV420 = 0,        // 4:2:0
            /// <summary>
            /// WEBP_YUV420 | WEBP_CSP_ALPHA_BIT = 0 | 4 = 4.
            /// </summary>
            WEBP_YUV420A = WEBP_YUV420 | WEBP_CSP_ALPHA_BIT,
            WEBP_CSP_UV_MASK = 3,   // bit-mask to get the UV sampling factors
            WEBP_CSP_ALPHA_BIT = 4  // bit that is set if alpha is present

        }

        #endregion

        #region Structs pertinent to Encoding/Decoding
        /// <summary>
        /// Compression preset.
        /// </summary>
        public enum WebPPreset
        {
            WEBP_PRESET_DEFAULT = 0,  // default preset.
            WEBP_PRESET_PICTURE,      // digital picture, like portrait, inner shot
            WEBP_PRESET_PHOTO,        // outdoor photograph, with natural lighting
            WEBP_PRESET_DRAWING,      // hand or line drawing, with high-contrast details
            WEBP_PRESET_ICON,         // small-sized colorful images
            WEBP_PRESET_TEXT          // text-like
        }
        #endregion

        #region Animation enums and structs
        /// <summary>
        /// Memory writer that receives the encoded output.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WebPMemoryWriter
        {
            /// <summary>
            /// mem is allocated by the library and released with WebPMemoryWriterClear. size is the
            /// number of encoded bytes, which can be less than the capacity.
            /// </summary>
            public IntPtr mem;         // final buffer (of size 'max_size', larger than 'size').
            public nuint size;      // final size
            private nuint max_size; // total capacity
            private UInt32 pad1;    // padding for later use
        }

        /// <summary>
        /// Used in WebPAnimEncoderOptions
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WebPMuxAnimParams
        {
            /// <summary>
            /// bgcolor packs four 8-bit channels into one 32-bit value.
            /// </summary>
            public UInt32 bgcolor;       // Background color of the canvas stored (in MSB order) as : Blue  Green  Red  Alpha
            public Int32 loop_count;    // Number of times to repeat the animation (0 = infinite). Valid range is 0 - 65535.
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WebPIterator
        {
            /// <summary>
            /// frame_num is 1-based. fragment points into the demuxer's data and stays valid only
            /// as long as the demuxer does. Release the iterator with WebPDemuxReleaseIterator.
            /// </summary>
            public Int32 frame_num;         // [io]
            public Int32 num_frames;        // [out] no. of frames in the animation
            public Int32 x_offset;          // [out] frame x offset within the canvas
            public Int32 y_offset;          // [out] frame y offset within the canvas
            public Int32 width;             // [out] frame width
            public Int32 height;            // [out] frame height
            public Int32 duration;          // [out] frame duration in milliseconds
            public WebPMuxAnimDispose dispose_method;   // [out] see above list
            public Int32 complete;          // [out] true if 'fragment' contains a full frame. partial images may still be decoded with the WebPAnimDecoder.
            public WebPData fragment;       // [out] image data for this frame.
            public Int32 has_alpha;         // [out] true if the frame contains transparency
            public WebPMuxAnimBlend blend_method;       // [out] see above list
            private UInt32 pad1;            // padding for later use
            private UInt32 pad2;            // padding for later use
            private IntPtr private_;        // for internal use only.
        }

        /// <summary>
        /// Values 0 and 1 follow the native enum order.
        /// </summary>
        public enum WebPMuxAnimDispose
        {
            /// <summary>
            /// Do not dispose.
            /// </summary>
            WEBP_MUX_DISPOSE_NONE,
            /// <summary>
            /// Dispose to background color.
            /// </summary>
            WEBP_MUX_DISPOSE_BACKGROUND
        }

        /// <summary>
        /// Values 0 and 1 follow the native enum order.
        /// </summary>
        public enum WebPMuxAnimBlend
        {
            /// <summary>
            /// Do alpha blending.
            /// </summary>
            WEBP_MUX_BLEND,
            /// <summary>
            /// Do not blend.
            /// </summary>
            WEBP_MUX_NO_BLEND
        }

        #endregion

        #region Delegates
        public static class Delegates
        {
            #region AnimDecoder
            /// <summary>
            /// StdCall has an effect only in a 32-bit process, where it must match the x86 build's
            /// exports. On x64 there is a single calling convention and the attribute is ignored.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate void WebPAnimDecoderDelete(IntPtr dec);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate IntPtr WebPAnimDecoderGetDemuxer(IntPtr dec);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate bool WebPAnimDecoderGetInfo(IntPtr dec, ref WebPAnimInfo info);

            /// <summary>
            /// buf points into memory owned by the decoder. The next call overwrites it, and reset
            /// or delete frees it, so copy the pixels before any of these. timestamp is in
            /// milliseconds.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public unsafe delegate bool WebPAnimDecoderGetNext(IntPtr dec, out byte* buf, out Int32 timestamp);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate bool WebPAnimDecoderHasMoreFrames(IntPtr dec);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate bool WebPAnimDecoderOptionsInitInternal(ref WebPAnimDecoderOptions dec_options, Int32 version);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate void WebPAnimDecoderReset(IntPtr dec);
            #endregion

            #region AnimEncoder
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate bool WebPAnimEncoderAdd(IntPtr enc, ref WebPPicture frame, Int32 timestamp_ms, ref WebPConfig config);

            /// <summary>
            /// Same native function as WebPAnimEncoderAdd. Pass IntPtr.Zero for frame and config to
            /// close the animation; timestamp_ms is then the end time of the last frame, which sets
            /// that frame's duration.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate bool WebPAnimEncoderAddEnd(IntPtr enc, IntPtr frame, Int32 timestamp_ms, IntPtr config);

            /// <summary>
            /// A nonzero result means success. webp_data then holds a buffer allocated by the
            /// library, to be released with WebPDataClear or WebPDataToBytes.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate Int32 WebPAnimEncoderAssemble(IntPtr enc, ref WebPData webp_data);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate void WebPAnimEncoderDelete(IntPtr enc);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate IntPtr WebPAnimEncoderGetError(IntPtr enc);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate IntPtr WebPAnimEncoderGetMuxer(IntPtr enc);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate IntPtr WebPAnimEncoderNewInternal(Int32 width, Int32 height, ref WebPAnimEncoderOptions options, Int32 version);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate bool WebPAnimEncoderOptionsInitInternal(ref WebPAnimEncoderOptions enc_options, Int32 version);
            #endregion

            #region General
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate bool WebPConfigInitInternal(ref WebPConfig config, WebPPreset preset, float quality, Int32 version);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate void WebPDemuxDelete(IntPtr dmux);

            /// <summary>
            /// fourcc is a four-character ANSI tag such as "EXIF". chunk_number is 1-based, and 0
            /// selects the last matching chunk; see LAST_CHUNK and FIRST_CHUNK.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate bool WebPDemuxGetChunk(IntPtr dmux, [MarshalAs(UnmanagedType.LPStr)] string fourcc, Int32 chunk_number, out WebPChunkIterator iter);

            /// <summary>
            /// frame_number is 1-based; 0 selects the last frame.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate bool WebPDemuxGetFrame(IntPtr dmux, Int32 frame_number, out WebPIterator iter);

            /// <summary>
            /// Get the underlying features, such as alpha, animation, exif / xmp and so on (undocumented).
            /// </summary>
            /// <returns>Flags concerned with features of the dataset</returns>
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate WebPFeatureFlags WebPDemuxGetI(IntPtr dmux, WebPFormatFeature feature);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate IntPtr WebPDemuxInternal(ref WebPData webp_data, bool allow_partial, out WebPDemuxState state, Int32 version);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate bool WebPDemuxNextChunk(ref WebPChunkIterator iter);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate bool WebPDemuxNextFrame(ref WebPIterator iter);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate bool WebPDemuxPrevChunk(ref WebPChunkIterator iter);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate bool WebPDemuxPrevFrame(ref WebPIterator iter);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate void WebPDemuxReleaseChunkIterator(ref WebPChunkIterator iter);

            /// <summary>
            /// undocumented from the macro
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate void WebPDemuxReleaseIterator(ref WebPIterator iter);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate bool WebPEncode(ref WebPConfig config, ref WebPPicture picture);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate void WebPFree(IntPtr ptr);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate Int32 WebPGetDecoderVersion();

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate Int32 WebPGetEncoderVersion();

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate VP8StatusCode WebPGetFeaturesInternal(IntPtr data, UIntPtr data_size, ref WebPBitstreamFeatures features, Int32 version);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate IntPtr WebPMalloc(UIntPtr size);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate bool WebPMemoryWrite(IntPtr data, UIntPtr data_size, ref WebPPicture picture);

            /// <summary>
            /// Takes a pointer because the library writes the fields, so the struct must not move
            /// during the call.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public unsafe delegate void WebPMemoryWriterClear(WebPMemoryWriter* writer);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public unsafe delegate void WebPMemoryWriterInit(WebPMemoryWriter* writer);

            /// <summary>
            /// assembled_data receives a buffer allocated by the library, to be released with
            /// WebPDataClear.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate WebPMuxError WebPMuxAssemble(IntPtr mux, ref WebPData assembled_data);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate IntPtr WebPMuxCreateInternal(ref WebPData bitstream, bool copy_data, Int32 version);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate void WebPMuxDelete(IntPtr mux);

            /// <summary>
            /// With copy_data false, the mux keeps a reference to chunk_data's bytes, which must
            /// stay valid until the mux is deleted.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate WebPMuxError WebPMuxSetChunk(IntPtr mux, [MarshalAs(UnmanagedType.LPStr)] string fourcc, ref WebPData chunk_data, bool copy_data);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate IntPtr WebPNewInternal(Int32 version);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate bool WebPPictureAlloc(ref WebPPicture picture);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate void WebPPictureFree(ref WebPPicture picture);

            /// <summary>
            /// bgra_stride is in bytes per row. The picture's width and height must be set before
            /// the call, because they determine how many pixels are read.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate bool WebPPictureImportBGRA(ref WebPPicture picture, IntPtr bgra, Int32 bgra_stride);
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate bool WebPPictureImportBGRX(ref WebPPicture picture, IntPtr bgrx, Int32 bgrx_stride);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate bool WebPPictureInitInternal(ref WebPPicture picture, Int32 version);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate bool WebPProgressHook(Int32 percent, ref WebPPicture picture);
            #endregion
        }

        #region Animation
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate IntPtr WebPAnimDecoderNewInternal(ref WebPData data, ref WebPAnimDecoderOptions options, Int32 version);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate IntPtr WebPAnimEncoderNewInternal(Int32 width, Int32 height, ref WebPAnimEncoderOptions options, Int32 version);
        #endregion

        /// <summary>
        /// Chunk numbers are 1-based and 0 asks for the last one, which is why LAST_CHUNK is 0.
        /// </summary>
        public const int LAST_CHUNK = 0; // Dummy chunk at end marker. Don't want to know about it.
        public const int FIRST_CHUNK = 1; // First and only image / Frame. Position in animation unknown

        /// <summary>
        /// The webp container that holds raw image data.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WebPData
        {
            /// <summary>
            /// Default constructor
            /// </summary>
            /// <remarks>This constructor is not implemented in any struct in libwebp.</remarks>
            public unsafe WebPData(byte* data, Int32 data_length)
            {
                // The struct only borrows the pointer. The caller keeps ownership and must keep
                // the memory pinned while native code reads it, so such a struct must not be
                // passed to WebPDataClear.
                this.bytes = (IntPtr)data;
                this.size = (UIntPtr)data_length;
            }

            public WebPData(IntPtr data, UIntPtr data_length)
            {
                // The same borrowing rule applies here: the memory stays the caller's, and the
                // struct does not free it.
                this.bytes = data;
                this.size = data_length;
            }
            /// <summary>
            /// The bitstream
            /// </summary>
            public IntPtr bytes;     // read access more specific than [MarshalAs(UnmanagedType.LPArray)]
            /// <summary>
            /// Size of data
            /// </summary>
            public UIntPtr size;
        }
        #endregion

        #region Demuxing

        public enum WebPMuxError
        {
            /// <summary>
            /// Success is 1, not 0, and 0 means not found, so compare results with WEBP_MUX_OK
            /// rather than with zero.
            /// </summary>
            WEBP_MUX_NOT_FOUND = 0,
            WEBP_MUX_OK = 1,
            WEBP_MUX_INVALID_ARGUMENT = -1,
            WEBP_MUX_BAD_DATA = -2,
            WEBP_MUX_MEMORY_ERROR = -3,
            WEBP_MUX_NOT_ENOUGH_DATA = -4
        }

        public enum VP8StatusCode
        {
            /// <summary>
            /// Unlike WebPMuxError, success here is 0.
            /// </summary>
            VP8_STATUS_OK = 0,
            VP8_STATUS_OUT_OF_MEMORY = 1,
            VP8_STATUS_INVALID_PARAM = 2,
            VP8_STATUS_BITSTREAM_ERROR = 3,
            VP8_STATUS_UNSUPPORTED_FEATURE = 4,
            VP8_STATUS_SUSPENDED = 5,
            VP8_STATUS_USER_ABORT = 6,
            VP8_STATUS_NOT_ENOUGH_DATA = 7
        }

        #endregion
    }
}
