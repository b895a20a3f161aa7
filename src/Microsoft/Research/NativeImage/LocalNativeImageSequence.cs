/*
 * Builds a frame sequence from a folder's image files. It lists and sorts the files, allocates one
 * native sequence with a cache per file and loads each file into its slot. It then shows frame 0
 * and records that frame's size. Any failure disposes what was built and rethrows.
 */
using System;
using System.IO;
using System.Linq;
using msclr.interop;

namespace Microsoft.Research.NativeImage
{
    public partial class LocalNativeImageSequence
    {
        private static readonly string[] imageExtensions = { ".bmp", ".gif", ".jpeg", ".jpg", ".png", ".tif", ".tiff" };

        /// <summary>
        /// The image files of the folder at path, in ordinal name order, are the frames; frame 0 is
        /// shown. Throws ApplicationException when the folder is missing, holds no images or one
        /// cannot be read.
        /// </summary>
        public unsafe LocalNativeImageSequence(string path)
        {
            this.path_ = path;
            this.images_ = new ImageSequenceHandle();
            try
            {
                // Ordinal order compares code units, so "B.png" comes before "a.png" and
                // "img10.png" before "img2.png".
                string[] files = Directory.Exists(path)
                    ? Directory.GetFiles(path).Where(file => imageExtensions.Contains(Path.GetExtension(file).ToLowerInvariant())).OrderBy(file => file, StringComparer.Ordinal).ToArray()
                    : new string[0];
                // A missing folder and a folder without images both end here with the same
                // file-not-found error.
                if (files.Length == 0)
                {
                    NativeImageHelpers.ThrowIfHRFailed(Module1.E_FILENOTFOUND, true);
                }
                NativeTypes.ImageSequenceNative* sequence = (NativeTypes.ImageSequenceNative*)Module1.@new((uint)sizeof(NativeTypes.ImageSequenceNative));
                this.images_.Reset(Module1.ConstructImageSequence(sequence, (uint)files.Length));
                using (marshal_context context = new marshal_context())
                {
                    for (uint i = 0; i < files.Length; i++)
                    {
                        // Frame i receives files[i], so frame numbers follow the sorted order.
                        NativeImageHelpers.ThrowIfHRFailed(Module1.LoadImageFile(Module1.gtp(images_.Get(), i), context.marshal_as(files[i])), true);
                    }
                }
                // This is set only after every file has loaded.
                this.numFrames_ = files.Length;
                this.currentFrame_ = 0;
                ShareCurrentFrame();
                // Level 0 is the full-size image, so these are the first frame's own dimensions.
                NativeTypes.CImgInfo* info = Module1.GetImgInfo((NativeTypes.IImageReader*)IImageReader.ToPointer(), 0);
                this.width_ = info->width;
                this.height_ = info->height;
            }
            catch
            {
                Dispose(true);
                throw;
            }
        }

        /// <summary>
        /// Builds the current image's mip levels above level.
        /// </summary>
        private unsafe int BuildMipMap(int level)
        {
            // Source and destination are the same cached image, so the new levels are added to it
            // in place.
            NativeTypes.CImgInCache* image = (NativeTypes.CImgInCache*)GetImage();
            return Module1.CreateMipMap(image, image, (uint)level);
        }
    }
}
