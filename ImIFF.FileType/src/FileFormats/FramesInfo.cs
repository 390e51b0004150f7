using System.Drawing;

namespace FileFormats {
    /// <summary>
    /// What a format tells of the frames it loaded.
    /// </summary>
    public class FramesInfo {
        public bool FirstIsDefault { get; set; }
        public bool IsAnimation { get; set; }
        /// <summary>Resolution in dots per inch, empty if unknown.</summary>
        public SizeF Dpi { get; set; }
        public long OverallMs { get; set; }
        /// <summary>Count of animation cycles, 0 for endless.</summary>
        public int CyclesCount { get; set; }
    }
}
