/*
 * Plugs WebP loading into the host: the type registers the .webp extension with loading and layer
 * support only, decodes a stream into frames plus their resolution and animation flag, and hands
 * both to FramesDocument.Create to build a layered document. Saving is refused with an exception.
 */
namespace PropertyBasedFileTypes
{
    using System;
    using System.IO;
    using System.Collections.Generic;
    using FileFormats;
    using PaintDotNet;

    internal class ImAwebpFileType
        : PropertyBasedFileType
    {
        internal ImAwebpFileType()
            : base("WEBP Images - Google VP8 format", FileTypeFlags.SupportsLoading | FileTypeFlags.SupportsLayers, new string[]
            {
                ".webp"
            })
        {
        }

        public override PaintDotNet.PropertySystem.PropertyCollection OnCreateSavePropertyCollection()
        {
            // An empty property list with no rules, as there are no save options to offer.
            return new PaintDotNet.PropertySystem.PropertyCollection(new List<PaintDotNet.PropertySystem.Property>(), null);
        }

        protected override void OnSaveT(Document input, Stream output, PropertyBasedSaveConfigToken token, Surface scratchSurface, ProgressEventHandler progressCallback)
        {
            throw new Exception("Saving not supported");
        }

        protected override Document OnLoad(Stream input)
        {
            FramesInfo info = new FileFormatWEBP().LoadFromStream(input, out List<FrameItem> frames);
            return FramesDocument.Create(frames, info.Dpi, info.IsAnimation);
        }
    }
}
