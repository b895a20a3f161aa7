using msclr.interop;

namespace Microsoft.Research.NativeImage
{
    public partial class LocalNativeImage
    {
        /// <summary>
        /// Loads the image file at path. Throws ApplicationException when it cannot be read.
        /// </summary>
        public unsafe LocalNativeImage(string path)
        {
            this.imagePath_ = path;
            this.mipMapCache_ = new ImageCacheHandle();
            this.vtiBaseCache_ = new ImageCacheHandle();
            try
            {
                this.vtiBaseCache_.Reset((NativeTypes.CImgInCache*)NativeImageHelpers.CreateCImgInCache().ToPointer());
                this.mipMapCache_.Reset((NativeTypes.CImgInCache*)NativeImageHelpers.CreateCImgInCache().ToPointer());
                Reload();
            }
            catch
            {
                Dispose(true);
                throw;
            }
        }

        /// <summary>
        /// Reads the file again into the base image, and shares its mip map as this image. When the
        /// file cannot be read, the image stays as it was and ApplicationException is thrown.
        /// </summary>
        public unsafe override bool Reload()
        {
            using (marshal_context context = new marshal_context())
            {
                NativeImageHelpers.ThrowIfHRFailed(Module1.LoadImageFile(vtiBaseCache_.Get(), context.marshal_as(imagePath_)), true);
            }
            NativeImageHelpers.ThrowIfHRFailed(Module1.CreateMipMap(mipMapCache_.Get(), vtiBaseCache_.Get(), 0));
            SetExternallyManagedImage((NativeTypes.IImageReaderWriter*)mipMapCache_.Get());
            UpdateMinMaxValue();
            return true;
        }
    }
}
