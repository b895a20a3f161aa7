/*
 * Tests for NativeImageHelpers, each checked through state the test can see: for SafeLockedAction,
 * which action ran and whether it held the image's monitor; for the other helpers, Module1's cache
 * and debugger fields. SafeLockedAction is run with the lock free, with the lock held by a second
 * thread, on a disposed image and on null. The cache budget test also shows that the library's
 * cache exists only while an image is alive.
 */
using System;
using System.Threading;
using Microsoft.Research.NativeImage;
using Xunit;

namespace NativeImage.Tests
{
    public unsafe class HelperTests
    {
        [Fact]
        public void SafeLockedActionRunsUnderTheImageLockOrRunsTheDefault()
        {
            RemoteNativeImage image = TestImages.Remote(new byte[] { 7 }, 1, 1, 0);
            string ran = null;
            // Monitor.IsEntered tells a run under the image's lock apart from a plain call on the
            // same thread.
            Action ok = () => ran = Monitor.IsEntered(image) ? "locked" : "unlocked";
            Action fallback = () => ran = "default";

            Assert.True(NativeImageHelpers.SafeLockedAction(image, ok, fallback, 100));
            Assert.Equal("locked", ran);
            // The overload without the last argument still runs the action when the lock is free.
            NativeImageHelpers.SafeLockedAction(image, () => ran = "overload", fallback);
            Assert.Equal("overload", ran);

            // held tells the test that the other thread owns the lock, and release lets that
            // thread leave the lock.
            using (ManualResetEvent held = new ManualResetEvent(false), release = new ManualResetEvent(false))
            {
                Thread holder = new Thread(() =>
                {
                    using (new AutoLock(image))
                    {
                        held.Set();
                        release.WaitOne();
                    }
                });
                holder.Start();
                held.WaitOne();
                // While the other thread holds the lock, the call gives up, runs the fallback and
                // returns false.
                Assert.False(NativeImageHelpers.SafeLockedAction(image, ok, fallback, 20));
                Assert.Equal("default", ran);
                // Set release before Join, because the holder waits on release and Join would
                // never return otherwise.
                release.Set();
                holder.Join();
            }

            image.Dispose();
            ran = null;
            // After Dispose the call returns true although only the fallback ran, so true alone
            // does not prove the action ran.
            Assert.True(NativeImageHelpers.SafeLockedAction(image, ok, fallback, 100));
            Assert.Equal("default", ran);

            ran = null;
            Assert.False(NativeImageHelpers.SafeLockedAction(null, ok, fallback, 100));
            Assert.Equal("default", ran);
        }

        [Fact]
        public void ImageCacheBudgetNeedsALiveImageAndReachesTheCacheInBytes()
        {
            // With no live image the cache pointer is null, so the call returns false.
            Assert.False(NativeImageHelpers.SetImageCacheMaxMemoryUsageAbsolute(64));
            using (TestImages.Remote(new byte[] { 7 }, 1, 1, 0))
            {
                Assert.True(NativeImageHelpers.SetImageCacheMaxMemoryUsageAbsolute(4096));
                // The 4096 passed in reaches the cache as 4096 × 1048576 bytes, so the helper's
                // argument is in mebibytes.
                Assert.Equal(4096UL * 1048576, Module1.gvd()->maxMemoryUsage);
            }
            Assert.False(NativeImageHelpers.SetImageCacheMaxMemoryUsageAbsolute(64));
        }

        [Fact]
        public void CreateCImgInCacheReturnsAnEmptyImageForTheCaller()
        {
            NativeTypes.CImgInCache* image = (NativeTypes.CImgInCache*)NativeImageHelpers.CreateCImgInCache().ToPointer();
            // The reader part sits 4 bytes into the header, after the kind int; zero levels means
            // an empty image.
            Assert.Equal(0, Module1.GetLevelCount((NativeTypes.IImageReader*)((byte*)image + 4)));
            // The caller owns the image, so it destroys it and then deletes its memory.
            Module1.DestroyImage((NativeTypes.IImageReaderWriter*)image);
            Module1.delete(image);
        }

        [Fact]
        public void StartVTImageDebuggerStartsItWithAutoAdd()
        {
            NativeImageHelpers.StartVTImageDebugger(true);
            Assert.True(Module1.imageDebuggerStarted);
            Assert.True(Module1.imageDebuggerAutoAdd);
        }
    }
}
