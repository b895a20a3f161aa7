/*
 * Helpers that build test images the way a library caller would, and read back what the library
 * shows. Remote images wrap arrays of this process; PNG files in new temporary folders feed local
 * images. Pixels copies a level's raw elements through the image's reader. Render drives the
 * native view state: it selects a color map, then renders through a 3x3 warp.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Microsoft.Research.NativeImage;
using Xunit;

namespace NativeImage.Tests
{
    // Images as the library's caller makes them, and what the library shows of them.
    internal static unsafe class TestImages
    {
        // A remote image over pixels of this process; rows are packed.
        public static RemoteNativeImage Remote<T>(T[] pixels, int width, int height, int type) where T : unmanaged
        {
            fixed (T* p = pixels)
            {
                // The row stride is total bytes divided by height, so rows must be packed; for
                // example, ushort[6] with height 1 gives 12 bytes.
                return new RemoteNativeImage(Process.GetCurrentProcess().Id, (ulong)p, pixels.Length * sizeof(T) / height, width, height, type);
            }
        }

        public static string WritePng(string path, int width, params Color[] pixels)
        {
            // Height is pixels.Length / width, and pixel i goes to (i % width, i / width), in
            // row-major order.
            using (Bitmap bitmap = new Bitmap(width, pixels.Length / width, PixelFormat.Format32bppArgb))
            {
                for (int i = 0; i < pixels.Length; i++)
                {
                    bitmap.SetPixel(i % width, i / width, pixels[i]);
                }
                bitmap.Save(path, ImageFormat.Png);
            }
            return path;
        }

        public static string NewFolder()
        {
            // A fresh GUID in "N" form makes each folder unique.
            string folder = Path.Combine(Path.GetTempPath(), "NativeImage.Tests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        // The elements of a level, read through the image's reader.
        public static byte[] Pixels(NativeImageBase image, uint level = 0)
        {
            NativeTypes.IImageReader* reader = (NativeTypes.IImageReader*)image.IImageReader.ToPointer();
            NativeTypes.CImgInfo* info = Module1.GetImgInfo(reader, level);
            NativeTypes.CImg* copy = Module1.CreateImage(info->format, info->width, info->height);
            NativeTypes.CRect all = new NativeTypes.CRect { right = info->width, bottom = info->height };
            Assert.Equal(0, Module1.ReadRegion(reader, &all, copy, level));
            // Row length is the byte distance from column 0 to column width in row 0; for example,
            // 12 for a 3-wide four-byte level.
            long rowBytes = Module1.BytePixelPointer(copy, info->width, 0) - Module1.BytePixelPointer(copy, 0, 0);
            byte[] pixels = new byte[rowBytes * info->height];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = Module1.BytePixelPointer(copy, 0, 0)[i];
            }
            Module1.DeleteImage(copy);
            return pixels;
        }

        // Renders the view as NativeImageView's compute does: view pixel (x, y) shows the level's
        // point (originX + scale * x, originY + scale * y); BGRA bytes.
        public static int Render(NativeImageBase image, string colorMap, int width, int height, out byte[] bgra, double scale = 1,
            double originX = 0, double originY = 0, uint level = 0, bool grid = false, double domainStart = 0, double domainEnd = 0, int band = 0)
        {
            // The state lives in native memory: it is allocated with new, set up by
            // ConstructViewState, and freed with delete after rendering.
            NativeTypes.NativeViewState* state = Module1.ConstructViewState((NativeTypes.NativeViewState*)Module1.@new((uint)sizeof(NativeTypes.NativeViewState)));
            NativeTypes.WarpMatrix m;
            // The matrix is filled as nine row-major doubles [scale 0 originX; 0 scale originY; 0
            // 0 1], which maps view (x, y, 1) to (originX + scale x, originY + scale y).
            double* e = (double*)&m;
            e[0] = e[4] = scale;
            e[2] = originX;
            e[5] = originY;
            e[1] = e[3] = e[6] = e[7] = 0;
            e[8] = 1;
            byte* background = stackalloc byte[4] { 1, 2, 3, 255 };
            bgra = new byte[width * height * 4];
            int hr;
            fixed (char* name = colorMap)
            fixed (byte* dst = bgra)
            {
                hr = Module1.SelectColorMap(state, name);
                // RenderView runs only when the map was selected, so a bad map name returns its
                // HRESULT untouched.
                if (hr >= 0)
                {
                    // The stride is width * 4 bytes. Images without a known minimum and maximum
                    // pass 0 for both.
                    hr = Module1.RenderView(state, (NativeTypes.IImageReader*)image.IImageReader.ToPointer(), level, &m, dst, width, height, width * 4,
                        domainStart, domainEnd, band, (NativeTypes.BgraPixel*)background, grid,
                        image.HasMinMaxElementValue ? image.MinElementValue : 0, image.HasMinMaxElementValue ? image.MaxElementValue : 0);
                }
            }
            Module1.delete(state);
            return hr;
        }

        public static byte[] Render(NativeImageBase image, string colorMap, int width, int height)
        {
            byte[] bgra;
            // This shortcut fails the test unless the render succeeds.
            Assert.Equal(0, Render(image, colorMap, width, height, out bgra));
            return bgra;
        }
    }
}
