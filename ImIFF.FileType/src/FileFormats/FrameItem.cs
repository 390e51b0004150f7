namespace FileFormats{
    using System.Drawing;

    public class FrameItem
    {
        /// <summary>
        /// Frame timing; the loader compares it only for equality to place layer markers.
        /// </summary>
        public long Duration { get; set; }
        public Bitmap Image { get; set; }
        /// <summary>Start time of the frame in ms, the sum of the earlier durations.</summary>
        public long CurrentMs { get; set; }
        public string Comment { get; set; }

        public FrameItem(Bitmap frame)
        {
            Image = frame;
        }
    }
}
