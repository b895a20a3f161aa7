/*
 * Tests each image class against real data and real files. RemoteNativeImage reads a buffer in
 * this same process by process id and address. LocalNativeImage loads a PNG together with its
 * half-size level. LocalNativeImageSequence steps through a folder's images, and
 * LocalNativeVideoFrame steps through a video that ffmpeg builds, both by frame number. Each class
 * is also checked to reload its source and to report failures with the message that HRToString
 * gives for the error code.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Research.NativeImage;
using Xunit;

namespace NativeImage.Tests
{
    public unsafe class ImageTests
    {
        [Fact]
        public void RemoteImageReadsRowsFromTheProcessAndReloads()
        {
            // 3x2 pixels of one 16-bit band (type 2), rows 8 bytes apart
            IntPtr buffer = Marshal.AllocHGlobal(16);
            // Each row holds three pixels and one 0xFFFF pad, so the 8-byte stride skips the pad.
            ushort* rows = (ushort*)buffer;
            ushort[] values = { 1, 2, 3, 0xFFFF, 4, 5, 6, 0xFFFF };
            for (int i = 0; i < 8; i++)
            {
                rows[i] = values[i];
            }
            try
            {
                using (RemoteNativeImage image = new RemoteNativeImage(Process.GetCurrentProcess().Id, (ulong)buffer, 8, 3, 2, 2))
                {
                    // The six values come out as little-endian byte pairs with the pads dropped,
                    // so 0xFFFF shows up neither here nor as the maximum.
                    Assert.Equal(new byte[] { 1, 0, 2, 0, 3, 0, 4, 0, 5, 0, 6, 0 }, TestImages.Pixels(image));
                    Assert.True(image.HasMinMaxElementValue);
                    Assert.Equal(1, image.MinElementValue);
                    Assert.Equal(6, image.MaxElementValue);

                    // Index 5 is the middle pixel of the second row; 500 is 0x01F4, which becomes
                    // the bytes 244, 1 once Reload reads the memory again.
                    rows[5] = 500;
                    Assert.True(image.Reload());
                    Assert.Equal(new byte[] { 1, 0, 2, 0, 3, 0, 4, 0, 244, 1, 6, 0 }, TestImages.Pixels(image));
                    Assert.Equal(500, image.MaxElementValue);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        [Fact]
        public void RemoteImageAtAnUnreadableAddressThrows()
        {
            // Address 16 cannot be read in this process, so the constructor throws.
            Assert.Throws<ApplicationException>(() => new RemoteNativeImage(Process.GetCurrentProcess().Id, 16, 8, 3, 2, 2));
        }

        [Fact]
        public void LocalImageLoadsTheFileWithItsMipMapAndReloads()
        {
            string path = TestImages.WritePng(Path.Combine(TestImages.NewFolder(), "image.png"), 2,
                Color.FromArgb(10, 20, 30), Color.FromArgb(50, 60, 70), Color.FromArgb(90, 100, 110), Color.FromArgb(130, 140, 150));
            LocalImage image = new LocalImage(path);
            using (image)
            {
                // B, G, R, A
                Assert.Equal(new byte[] { 30, 20, 10, 255, 70, 60, 50, 255, 110, 100, 90, 255, 150, 140, 130, 255 }, TestImages.Pixels(image));
                // Level 1 is one pixel holding the mean of the four: B (30+70+110+150)/4 = 90, G
                // 80, R 70.
                Assert.Equal(new byte[] { 90, 80, 70, 255 }, TestImages.Pixels(image, 1));
                // The minimum, 10, is the smallest red value, and the maximum, 255, comes from
                // alpha.
                Assert.Equal(10, image.MinElementValue);
                Assert.Equal(255, image.MaxElementValue);

                // Writing a one-pixel PNG over the same path shows that Reload reads the file
                // again.
                TestImages.WritePng(path, 1, Color.FromArgb(1, 2, 3));
                Assert.True(image.Reload());
                Assert.Equal(new byte[] { 3, 2, 1, 255 }, TestImages.Pixels(image));
                Assert.Equal(1, image.MinElementValue);
                Assert.NotEqual(IntPtr.Zero, image.ImagePointer(true));
            }
            // Once disposed, the pointer is zero when asked without throwing, and the throwing
            // form raises ObjectDisposedException.
            Assert.Equal(IntPtr.Zero, image.ImagePointer(false));
            Assert.Throws<ObjectDisposedException>(() => image.ImagePointer(true));
        }

        private class LocalImage : LocalNativeImage
        {
            public LocalImage(string path) : base(path)
            {
            }

            /// <summary>
            /// GetImageIntPtr is reached through this subclass.
            /// </summary>
            public IntPtr ImagePointer(bool throwIfNull) => GetImageIntPtr(throwIfNull);
        }

        [Fact]
        public void SequenceShowsTheFolderImagesInNameOrder()
        {
            string folder = TestImages.NewFolder();
            TestImages.WritePng(Path.Combine(folder, "c.png"), 1, Color.FromArgb(30, 30, 30));
            TestImages.WritePng(Path.Combine(folder, "a.png"), 1, Color.FromArgb(10, 10, 10));
            TestImages.WritePng(Path.Combine(folder, "b.png"), 1, Color.FromArgb(20, 20, 20));
            // The text file is not counted, so there are three frames.
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "not an image");
            using (LocalNativeImageSequence sequence = new LocalNativeImageSequence(folder))
            {
                Assert.Equal(3, sequence.NumFrames);
                Assert.Equal(0, sequence.FrameNumber);
                // a.png was written second but is frame 0, so the order is by name, not by the
                // order the files were written.
                Assert.Equal(10, TestImages.Pixels(sequence)[0]);

                Assert.True(sequence.TrySetFrameNumber(2));
                Assert.Equal(2, sequence.FrameNumber);
                Assert.Equal(30, TestImages.Pixels(sequence)[0]);
                Assert.Equal(30, sequence.MinElementValue);

                // NumFrames itself and -1 are both out of range, and a rejected number leaves the
                // frame at 2.
                Assert.False(sequence.TrySetFrameNumber(3));
                Assert.False(sequence.TrySetFrameNumber(-1));
                Assert.Equal(2, sequence.FrameNumber);
                Assert.Equal(30, TestImages.Pixels(sequence)[0]);
            }
        }

        [Fact]
        public void VideoShowsFramesByNumber()
        {
            string folder = TestImages.NewFolder();
            for (int i = 0; i < 4; i++)
            {
                // The greys are 0, 60, 120 and 180 for frames 0 to 3.
                Color grey = Color.FromArgb(60 * i, 60 * i, 60 * i);
                TestImages.WritePng(Path.Combine(folder, "frame" + i + ".png"), 2, grey, grey, grey, grey);
            }
            string video = Path.Combine(folder, "video.avi");
            // This needs ffmpeg on the path; the lossless ffv1 codec in bgra keeps the grey values
            // exact.
            Process ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", "-v error -framerate 5 -i \"" + Path.Combine(folder, "frame%d.png") + "\" -c:v ffv1 -pix_fmt bgra \"" + video + "\"") { UseShellExecute = false });
            ffmpeg.WaitForExit();
            Assert.Equal(0, ffmpeg.ExitCode);

            using (LocalNativeVideoFrame frames = new LocalNativeVideoFrame(video))
            {
                Assert.Equal(4, frames.NumFrames);
                Assert.Equal(0, TestImages.Pixels(frames)[0]);

                Assert.True(frames.TrySetFrameNumber(2));
                Assert.Equal(2, frames.FrameNumber);
                // Frame 2 comes out in B, G, R, A order as grey 120 with alpha 255.
                Assert.Equal(new byte[] { 120, 120, 120, 255 }, TestImages.Pixels(frames).Take(4).ToArray());
                Assert.Equal(120, frames.MinElementValue);
                Assert.True(frames.Reload());
                Assert.Equal(120, TestImages.Pixels(frames)[0]);

                // 4 equals NumFrames, so it is rejected.
                Assert.False(frames.TrySetFrameNumber(4));
                Assert.Equal(2, frames.FrameNumber);
            }
        }

        [Fact]
        public void FilesThatCannotBeOpenedThrowTheIoMessage()
        {
            string folder = TestImages.NewFolder();
            string missing = Path.Combine(folder, "missing.png");
            string text = Path.Combine(folder, "notes.txt");
            File.WriteAllText(text, "not an image");
            // The expected messages come from HRToString of the same codes, so the test checks
            // which error was raised, not its wording.
            string notFound = NativeImageHelpers.HRToString(Module1.E_FILENOTFOUND, true);
            string notDecoded = NativeImageHelpers.HRToString(Module1.E_DECODE, true);

            Assert.Equal(notFound, Assert.Throws<ApplicationException>(() => new LocalNativeImage(missing)).Message);
            Assert.Equal(notDecoded, Assert.Throws<ApplicationException>(() => new LocalNativeImage(text)).Message);
            Assert.Equal(notFound, Assert.Throws<ApplicationException>(() => new LocalNativeImageSequence(missing)).Message);
            // The folder holds only notes.txt, so it has no images and gives the not-found
            // message.
            Assert.Equal(notFound, Assert.Throws<ApplicationException>(() => new LocalNativeImageSequence(folder)).Message);
            Assert.Equal(notFound, Assert.Throws<ApplicationException>(() => new LocalNativeVideoFrame(missing)).Message);
            // The text file exists, but ffprobe cannot read it, so it gives the decode error.
            Assert.Equal(notDecoded, Assert.Throws<ApplicationException>(() => new LocalNativeVideoFrame(text)).Message);
        }
    }
}
