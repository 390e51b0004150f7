/*
 * Registers the .anim extension with Paint.NET as a load-only file type that supports layers.
 * Every opened stream goes through an IffInternal loader that builds the whole Document.
 */
namespace PropertyBasedFileTypes
{
    using System;
    using System.IO;
    using FileFormats;
    using PaintDotNet;

    internal class IffAnimFileType
        : PropertyBasedFileType
    {
        /// <summary>
        /// One loader per file type instance, reused by every OnLoad call on it.
        /// </summary>
        private IffInternal iff = new IffInternal(".anim");

        internal IffAnimFileType()
            : base("IFF Animations - Interchange File Format", FileTypeFlags.SupportsLoading | FileTypeFlags.SupportsLayers, new string[]
            { 
                ".anim"
            })
        {
        }

        public override PaintDotNet.PropertySystem.PropertyCollection OnCreateSavePropertyCollection()
        {
            return new PaintDotNet.PropertySystem.PropertyCollection(new System.Collections.Generic.List<PaintDotNet.PropertySystem.Property>(), null);
        }

        protected override void OnSaveT(Document input, Stream output, PropertyBasedSaveConfigToken token, Surface scratchSurface, ProgressEventHandler progressCallback)
        {
            // Any save attempt ends in an exception, matching the flags given to the base
            // constructor, which name loading but not saving.
            throw new Exception("Saving not supported");
        }

        protected override Document OnLoad(Stream input)
        {
            return iff.Load(input);
        }
    }
}
