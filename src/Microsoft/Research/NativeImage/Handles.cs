namespace Microsoft.Research.NativeImage
{
    internal partial class ImageReaderWriterHandle
    {
        /// <summary>
        /// Frees the image and nulls the pointer, so calling Release again does nothing.
        /// </summary>
        public unsafe void Release()
        {
            NativeTypes.IImageReaderWriter* imagePointer = this.m_ptr;
            if (imagePointer != null)
            {
                Module1.DestroyImage(imagePointer);
                Module1.delete((void*)imagePointer);
            }
            this.m_ptr = (NativeTypes.IImageReaderWriter*)0;
        }
    }

    internal partial class ImageCacheHandle
    {
        /// <summary>
        /// Frees the image and nulls the pointer, so calling Release again does nothing.
        /// </summary>
        public unsafe void Release()
        {
            NativeTypes.CImgInCache* cImgInCachePointer = this.m_ptr;
            if (cImgInCachePointer != null)
            {
                Module1.DestroyImage((NativeTypes.IImageReaderWriter*)cImgInCachePointer);
                Module1.delete((void*)cImgInCachePointer);
            }
            this.m_ptr = (NativeTypes.CImgInCache*)0;
        }
    }

    internal partial class VideoSourceHandle
    {
        /// <summary>
        /// Frees the video source and nulls the pointer, so calling Release again does nothing.
        /// </summary>
        public unsafe void Release()
        {
            NativeTypes.IVideoSrc* videoSourcePointer = this.m_ptr;
            if (videoSourcePointer != null)
            {
                Module1.DestroyVideoSource(videoSourcePointer);
                Module1.delete((void*)videoSourcePointer);
            }
            this.m_ptr = (NativeTypes.IVideoSrc*)0;
        }
    }

    internal partial class FrameStorageHandle
    {
        /// <summary>
        /// Frees the frame and nulls the pointer, so calling Release again does nothing.
        /// </summary>
        public unsafe void Release()
        {
            NativeTypes.CImg* framePointer = this.m_ptr;
            if (framePointer != null)
            {
                Module1.DestroyImage((NativeTypes.IImageReaderWriter*)framePointer);
                Module1.delete((void*)framePointer);
            }
            this.m_ptr = (NativeTypes.CImg*)0;
        }
    }

    internal partial class ImageViewStateHandle
    {
        /// <summary>
        /// Frees the view state and nulls the pointer, so calling Release again does nothing.
        /// </summary>
        public unsafe void Release()
        {
            NativeTypes.NativeViewState* viewStatePointer = this.m_ptr;
            if (viewStatePointer != null)
            {
                Module1.delete((void*)viewStatePointer);
            }
            this.m_ptr = (NativeTypes.NativeViewState*)0;
        }
    }
}
