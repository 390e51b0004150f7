/*
 * Claims the .iff, .ilbm and .lbm extensions as a load-only Paint.NET file type that supports
 * layers. Opened streams are passed to an IffInternal loader, the same loading path the animation
 * type uses.
 */
namespace PropertyBasedFileTypes
{
    using System;
    using System.IO;
    using FileFormats;
    using PaintDotNet;

    internal class IffIlbmFileType
        : PropertyBasedFileType
    {
        /// <summary>
        /// Created along with this file type and kept for all its loads.
        /// </summary>
        private IffInternal iff = new IffInternal(@".ilbm");

        internal IffIlbmFileType()
            : base("IFF Images - Interchange File Format", FileTypeFlags.SupportsLoading | FileTypeFlags.SupportsLayers, new string[]
            { 
                ".iff", ".ilbm", ".lbm"
            })
        {
        }

        public override PaintDotNet.PropertySystem.PropertyCollection OnCreateSavePropertyCollection()
        {
            // An empty property collection leaves the save dialog with no options to show.
            return new PaintDotNet.PropertySystem.PropertyCollection(new System.Collections.Generic.List<PaintDotNet.PropertySystem.Property>(), null);
        }

        protected override void OnSaveT(Document input, Stream output, PropertyBasedSaveConfigToken token, Surface scratchSurface, ProgressEventHandler progressCallback)
        {
            // Always throws, as saving is not among the flags given to the base constructor.
            throw new Exception("Saving not supported");
        }

        protected override Document OnLoad(Stream input)
        {
            return iff.Load(input);
        }
    }
}
