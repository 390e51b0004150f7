namespace FileFormats{
    using System.Drawing;

    public class FrameItem
    {
        /// <summary>
        /// Frame timing; the loader compares it only for equality to place layer markers.
        /// </summary>
        public long Duration { get; set; }
        public Bitmap Image { get; set; }

        public FrameItem(Bitmap frame)
        {
            Image = frame;
        }
    }
}
