// Stand-in for the VT native image library's types (see README), compiled into the assembly as the
// native library was linked into it. Images live in native memory with their mip levels.
namespace Microsoft.Research.NativeImage
{
    public static unsafe partial class NativeTypes
    {
        // Every image starts with this header: its kind (ImageKind or CacheKind), then the reader
        // part at +4, which holds the number of levels the reader serves.
        public struct IImageReaderWriter
        {
            internal int kind;
            internal IImageReader reader;
        }

        public struct IImageReader
        {
            internal int levels;
        }

        // The format word (bits 0-2 element format, bits 3-11 bands minus one), width and height.
        public struct CImgInfo
        {
            internal int format;
            internal int width;
            internal int height;
        }

        // An image of ImageKind: its one level is itself.
        public struct CImg
        {
            internal IImageReaderWriter header;
            internal byte* pixels;
            internal CImgInfo info;
            internal int stride;
        }

        public struct RgbaByteImage
        {
            internal CImg image;
        }

        // An image of CacheKind: reader.levels images, level 0 first, each half the one before.
        public struct CImgInCache
        {
            internal IImageReaderWriter header;
            internal CImg* levels;
        }

        public struct CRect
        {
            internal int left;
            internal int top;
            internal int right;
            internal int bottom;
        }

        public struct CImageCache
        {
            internal ulong maxMemoryUsage;
        }

        public struct CVTResourceManagerInit
        {
        }

        // A task state is the clone of the transform that the task runs.
        public struct ITaskState
        {
        }

        public struct IVideoSrc
        {
            internal char* path;
            internal int width;
            internal int height;
            internal int frameCount;
            internal double framesPerSecond;
            internal double startTime;
        }
    }
}
