// Stand-in for the host paint program's document model: it holds what a plug-in hands it, and
// a surface keeps its own copy of the pixels for the host to read back.
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace PaintDotNet
{
    public enum MeasurementUnit
    {
        Pixel,
        Inch,
    }

    public class Document
    {
        public int Width { get; }
        public int Height { get; }
        public MeasurementUnit DpuUnit { get; set; } = MeasurementUnit.Pixel;
        public double DpuX { get; set; }
        public double DpuY { get; set; }
        public List<Layer> Layers { get; } = new List<Layer>();

        public Document(Size size)
        {
            Width = size.Width;
            Height = size.Height;
        }
    }

    public class Surface
    {
        private readonly Bitmap bitmap;

        private Surface(Bitmap bitmap)
        {
            this.bitmap = bitmap;
        }

        public static Surface CopyFromBitmap(Bitmap source)
        {
            return new Surface(source.Clone(new Rectangle(Point.Empty, source.Size), PixelFormat.Format32bppArgb));
        }

        /// <summary>The surface's pixels as a bitmap; it is the surface's own copy.</summary>
        public Bitmap CreateAliasedBitmap()
        {
            return bitmap;
        }
    }

    public class UserBlendOp
    {
    }

    public static class UserBlendOps
    {
        public class NormalBlendOp : UserBlendOp
        {
        }
    }

    public abstract class Layer
    {
        public string Name { get; set; }
        public byte Opacity { get; set; }
        public bool Visible { get; set; } = true;
        public UserBlendOp BlendOp { get; private set; }

        public void SetBlendOp(UserBlendOp blendOp)
        {
            BlendOp = blendOp;
        }
    }

    public class BitmapLayer : Layer
    {
        public Surface Surface { get; }

        public BitmapLayer(Surface surface)
        {
            Surface = surface;
        }
    }
}
