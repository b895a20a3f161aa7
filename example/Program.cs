/*
 * Opens its one argument as a folder sequence, a video or a single image, then prints each frame's
 * element range. A wrong argument count exits with 2. An ApplicationException while opening prints
 * its message and exits with 1; otherwise the exit code is 0.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Research.NativeImage;

// Opens a path as the library's caller does and prints each frame's element range.
internal static class Program
{
    /// <summary>
    /// These are matched against the lowercased extension, so "CLIP.MP4" counts as video too.
    /// </summary>
    private static readonly string[] videoExtensions = { ".avi", ".mkv", ".mov", ".mp4", ".mpg", ".webm", ".wmv" };

    private static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: Example <image file | folder of images | video file>");
            return 2;
        }
        string path = args[0];
        NativeImageBase image;
        try
        {
            // The folder test comes first, so a folder named "x.avi" still opens as a sequence.
            image = Directory.Exists(path) ? new LocalNativeImageSequence(path)
                : videoExtensions.Contains(Path.GetExtension(path).ToLowerInvariant()) ? new LocalNativeVideoFrame(path)
                : (NativeImageBase)new LocalNativeImage(path);
        }
        catch (ApplicationException e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
        using (image)
        {
            LocalNativeMultiFrameImage frames = image as LocalNativeMultiFrameImage;
            // A single image runs once. For multi-frame images the loop also ends at the first
            // frame that TrySetFrameNumber refuses.
            for (int frame = 0; frame < (frames == null ? 1 : frames.NumFrames) && (frames == null || frames.TrySetFrameNumber(frame)); frame++)
            {
                NativeImageHelpers.SafeLockedAction(image,
                    () => Console.WriteLine("frame {0}: elements from {1} to {2}", frame, image.MinElementValue, image.MaxElementValue),
                    () => Console.WriteLine("frame {0}: the image is gone", frame));
            }
        }
        return 0;
    }
}
