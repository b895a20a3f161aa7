// Stand-in for the VT native image library's resource manager, image cache and image debugger (see
// README). The cache records its budget; VT's paging of images to disk is not rebuilt. The image
// debugger's window is a host program and is not rebuilt either: starting it is recorded.
using Microsoft.Research.NativeImage;

internal partial class Module1
{
    private static readonly object resourceManagerLock = new object();
    private static int resourceManagerCount;
    private static unsafe NativeTypes.CImageCache* imageCache;
    internal static bool imageDebuggerStarted;
    internal static bool imageDebuggerAutoAdd;

    /// <summary>
    /// The CVTResourceManagerInit constructor: the library, and its image cache, stay initialised
    /// while one of these lives.
    /// </summary>
    internal static unsafe NativeTypes.CVTResourceManagerInit* InitResourceManager(NativeTypes.CVTResourceManagerInit* b)
    {
        lock (resourceManagerLock)
        {
            if (resourceManagerCount++ == 0)
            {
                imageCache = (NativeTypes.CImageCache*)Allocate((uint)sizeof(NativeTypes.CImageCache));
                imageCache->maxMemoryUsage = 0;
            }
        }
        return b;
    }

    /// <summary>
    /// The CVTResourceManagerInit destructor.
    /// </summary>
    internal static unsafe void grn(NativeTypes.CVTResourceManagerInit* b)
    {
        lock (resourceManagerLock)
        {
            if (--resourceManagerCount == 0)
            {
                Free(imageCache);
                imageCache = null;
            }
        }
    }

    /// <summary>
    /// The image cache, or null while the library is not initialised.
    /// </summary>
    internal static unsafe NativeTypes.CImageCache* gvd()
    {
        return imageCache;
    }

    /// <summary>
    /// Sets the most memory, in bytes, that the cache keeps images in.
    /// </summary>
    internal static unsafe int gvc(NativeTypes.CImageCache* b, ulong bytes)
    {
        b->maxMemoryUsage = bytes;
        return 0;
    }

    /// <summary>
    /// Starts the image debugger; autoAdd shows every new image in it.
    /// </summary>
    internal static void gve(bool autoAdd)
    {
        imageDebuggerStarted = true;
        imageDebuggerAutoAdd = autoAdd;
    }
}
