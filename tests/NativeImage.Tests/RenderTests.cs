/*
 * Renders small images through the view's render core and compares the BGRA output with
 * hand-worked bytes. The cases cover color maps, zoom and pan, mip levels, the pixel grid,
 * transparency and the mapping of a value domain onto colors. Most images are remote images over
 * packed arrays of this process with a numeric type code. The others are PNG files that a local
 * image loads. Every render goes through TestImages.Render, which paints outside points with the
 * background 1, 2, 3.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using Microsoft.Research.NativeImage;
using Xunit;

namespace NativeImage.Tests
{
    // The view's render core, called as NativeImageView's compute calls it (WPF does not run here).
    public unsafe class RenderTests
    {
        /// <summary>
        /// View pixels are row-major, so index = y * width + x; for example index 9 in a 4-wide
        /// view is x 1, y 2.
        /// </summary>
        private static byte[] Pixel(byte[] bgra, int index) => bgra.Skip(index * 4).Take(4).ToArray();

        [Fact]
        public void DefaultColorMapShowsTheImageAsItIs()
        {
            string path = TestImages.WritePng(Path.Combine(TestImages.NewFolder(), "image.png"), 3,
                Color.FromArgb(1, 2, 3), Color.FromArgb(40, 50, 60), Color.FromArgb(70, 80, 90),
                Color.FromArgb(100, 110, 120), Color.FromArgb(130, 140, 150), Color.FromArgb(250, 251, 252));
            using (LocalNativeImage image = new LocalNativeImage(path))
            {
                // At scale 1 with the default map, the view bytes equal the level-0 elements read
                // back through the reader, byte for byte.
                Assert.Equal(TestImages.Pixels(image), TestImages.Render(image, null, 3, 2));
            }
        }

        [Fact]
        public void MatlabJetShowsTheSelectedBandOverTheDomain()
        {
            // two 16-bit bands (type 10); band 1 holds 0, 500 and 1000
            using (RemoteNativeImage image = TestImages.Remote(new ushort[] { 7, 0, 8, 500, 9, 1000 }, 3, 1, 10))
            {
                byte[] bgra;
                Assert.Equal(0, TestImages.Render(image, "MatlabJet", 3, 1, out bgra, band: 1, domainStart: 0, domainEnd: 1000));
                // Reading the BGRA bytes: 0 shows dark blue (B 128), 500 shows B 128, G 255, R
                // 128, and 1000 shows dark red (R 128).
                Assert.Equal(new byte[] { 128, 0, 0, 255, 128, 255, 128, 255, 0, 0, 128, 255 }, bgra);
            }
        }

        [Fact]
        public void ZoomAndPanShowTheNearestPixelTheBackgroundOutsideAndMipLevelsZoomedOut()
        {
            using (RemoteNativeImage image = TestImages.Remote(new byte[] { 10, 20, 30, 40 }, 2, 2, 0))
            {
                // zoom 2, source x 1 at view x 0
                byte[] bgra;
                // View x maps to source x = 1 + 0.5x, so view x 0 and 1 land on source x 1 and
                // 1.5, both in column 1, which holds 20.
                Assert.Equal(0, TestImages.Render(image, "Default", 4, 4, out bgra, scale: 0.5, originX: 1));
                Assert.Equal(new byte[] { 20, 20, 20, 255 }, Pixel(bgra, 0));
                Assert.Equal(new byte[] { 20, 20, 20, 255 }, Pixel(bgra, 1));
                // View x 2 maps to source x 2, past the 2-wide image, so the background shows.
                Assert.Equal(new byte[] { 1, 2, 3, 255 }, Pixel(bgra, 2));
                // Index 9 is view (1, 2), which maps to source (1.5, 1): column 1, row 1, which
                // holds 40.
                Assert.Equal(new byte[] { 40, 40, 40, 255 }, Pixel(bgra, 9));
                // Index 15 is view (3, 3), which maps to source x 2.5, outside the image, so the
                // background shows.
                Assert.Equal(new byte[] { 1, 2, 3, 255 }, Pixel(bgra, 15));
            }

            string path = TestImages.WritePng(Path.Combine(TestImages.NewFolder(), "image.png"), 4, Enumerable.Repeat(Color.Gray, 12)
                .Concat(new[] { Color.FromArgb(0, 0, 0), Color.FromArgb(0, 0, 0), Color.FromArgb(200, 200, 200), Color.FromArgb(200, 200, 200) }).ToArray());
            using (LocalNativeImage image = new LocalNativeImage(path))
            {
                NativeTypes.IImageReader* reader = (NativeTypes.IImageReader*)image.IImageReader.ToPointer();
                // Smaller arguments pick coarser levels: 1 keeps level 0, 0.3 gives 1, and 0.25
                // gives 2. At 0.01 the choice still stays at 2 for this 4x4 image.
                Assert.Equal(0u, Module1.SelectMipLevel(reader, 1));
                Assert.Equal(1u, Module1.SelectMipLevel(reader, 0.3));
                Assert.Equal(2u, Module1.SelectMipLevel(reader, 0.25));
                Assert.Equal(2u, Module1.SelectMipLevel(reader, 0.01));

                // level 1, 2x2: its bottom left pixel averages the black and gray ones
                byte[] bgra;
                Assert.Equal(0, TestImages.Render(image, "Default", 2, 2, out bgra, level: 1));
                // Index 2 is view (0, 1). That level-1 pixel averages two gray (128) and two black
                // pixels: (128 + 128 + 0 + 0) / 4 = 64.
                Assert.Equal(new byte[] { 64, 64, 64, 255 }, Pixel(bgra, 2));
            }
        }

        [Fact]
        public void GridMarksSourcePixelsOnceEachCoversEightViewPixels()
        {
            using (RemoteNativeImage image = TestImages.Remote(new byte[] { 0, 200 }, 2, 1, 0))
            {
                byte[] bgra;
                // At scale 1/8, each source pixel spans 8 view columns, so source column 0 is view
                // x 0 to 7 and column 1 is view x 8 to 15; row 1 starts at index 16.
                Assert.Equal(0, TestImages.Render(image, "Default", 16, 2, out bgra, scale: 1.0 / 8, grid: true));
                // row 1: half grey on the first column of each source pixel
                Assert.Equal(new byte[] { 64, 64, 64, 255 }, Pixel(bgra, 16));
                Assert.Equal(new byte[] { 0, 0, 0, 255 }, Pixel(bgra, 17));
                Assert.Equal(new byte[] { 164, 164, 164, 255 }, Pixel(bgra, 24));
                Assert.Equal(new byte[] { 200, 200, 200, 255 }, Pixel(bgra, 25));

                // At scale 1/4, a source pixel spans only 4 view pixels, and the first column
                // stays unmarked.
                Assert.Equal(0, TestImages.Render(image, "Default", 8, 2, out bgra, scale: 1.0 / 4, grid: true));
                Assert.Equal(new byte[] { 0, 0, 0, 255 }, Pixel(bgra, 8));
                // With the grid off, the same 8-pixel span shows no mark.
                Assert.Equal(0, TestImages.Render(image, "Default", 16, 2, out bgra, scale: 1.0 / 8, grid: false));
                Assert.Equal(new byte[] { 0, 0, 0, 255 }, Pixel(bgra, 16));
            }
        }

        [Fact]
        public void TransparentPixelsShowTheCheckerboard()
        {
            byte[] pixels = new byte[16 * 4];
            // Every pixel except the last has all four bytes zero; the last one has 255 in its
            // fourth byte. 3 << 3 is 24, the type also used for the four-byte image below.
            pixels[60] = 10;
            pixels[61] = 20;
            pixels[62] = 30;
            pixels[63] = 255;
            using (RemoteNativeImage image = TestImages.Remote(pixels, 16, 1, 3 << 3))
            {
                byte[] bgra = TestImages.Render(image, "Default", 16, 1);
                // Transparent view x 0 shows 204 and view x 8 shows 255, so the checkerboard
                // alternates between these two across these columns.
                Assert.Equal(new byte[] { 204, 204, 204, 255 }, Pixel(bgra, 0));
                Assert.Equal(new byte[] { 255, 255, 255, 255 }, Pixel(bgra, 8));
                Assert.Equal(new byte[] { 10, 20, 30, 255 }, Pixel(bgra, 15));
            }
        }

        [Fact]
        public void DomainMapsToTheColorsOrDefaultsToTheFormatOrTheFloatImageRange()
        {
            using (RemoteNativeImage image = TestImages.Remote(new byte[] { 10, 15, 20 }, 3, 1, 0))
            {
                byte[] bgra;
                // 15 lies halfway through the domain 10..20; 0.5 * 255 = 127.5 shows as 128. Only
                // the first byte of each pixel is compared.
                Assert.Equal(0, TestImages.Render(image, "Default", 3, 1, out bgra, domainStart: 10, domainEnd: 20));
                Assert.Equal(new byte[] { 0, 128, 255 }, new[] { bgra[0], bgra[4], bgra[8] });
            }
            using (RemoteNativeImage image = TestImages.Remote(new sbyte[] { -128, 0, 127 }, 3, 1, 1))
            {
                // With no domain given, the signed byte type spans its full range, -128..127.
                byte[] bgra = TestImages.Render(image, "Default", 3, 1);
                Assert.Equal(new byte[] { 0, 128, 255 }, new[] { bgra[0], bgra[4], bgra[8] });
            }
            using (RemoteNativeImage image = TestImages.Remote(new float[] { 2, 3, 4 }, 3, 1, 5))
            {
                // For floats, the default domain is the image's own minimum and maximum, 2..4,
                // which Render passes when the image has them.
                byte[] bgra = TestImages.Render(image, "Default", 3, 1);
                Assert.Equal(new byte[] { 0, 128, 255 }, new[] { bgra[0], bgra[4], bgra[8] });
            }
        }

        [Fact]
        public void ColorMapsPlaceTheBandsAsTheirNamesSay()
        {
            // three byte bands (type 16): B, G, R as stored
            using (RemoteNativeImage image = TestImages.Remote(new byte[] { 10, 20, 30, 235, 128, 128 }, 2, 1, 16))
            {
                Assert.Equal(new byte[] { 10, 20, 30, 255 }, Pixel(TestImages.Render(image, "Default", 2, 1), 0));
                Assert.Equal(new byte[] { 10, 20, 30, 255 }, Pixel(TestImages.Render(image, "FirstThreeBGR", 2, 1), 0));
                // RGBFlipped reverses the stored band order, putting band 0 last.
                Assert.Equal(new byte[] { 30, 20, 10, 255 }, Pixel(TestImages.Render(image, "RGBFlipped", 2, 1), 0));
                // The second pixel has Y 235 and both other bytes at 128, and both YUV orders show
                // it as white.
                Assert.Equal(new byte[] { 255, 255, 255, 255 }, Pixel(TestImages.Render(image, "YUV", 2, 1), 1));
                Assert.Equal(new byte[] { 255, 255, 255, 255 }, Pixel(TestImages.Render(image, "YVU", 2, 1), 1));
            }
            using (RemoteNativeImage image = TestImages.Remote(new byte[] { 10, 20, 30, 255 }, 1, 1, 24))
            {
                // The four stored bytes come out with the first three reversed and 255 last.
                Assert.Equal(new byte[] { 30, 20, 10, 255 }, TestImages.Render(image, "RGBAFlipped", 1, 1));
            }
            using (RemoteNativeImage image = TestImages.Remote(new byte[] { 50, 100 }, 1, 1, 8))
            {
                // Band 0 (50) lands in red and band 1 (100) in green; blue is 0.
                Assert.Equal(new byte[] { 0, 100, 50, 255 }, TestImages.Render(image, "RedGreen", 1, 1));
            }
            // flow vectors: two float bands (type 13); none is white, a full one to the right is red
            using (RemoteNativeImage image = TestImages.Remote(new float[] { 0, 0, 1, 0 }, 2, 1, 13))
            {
                byte[] bgra = TestImages.Render(image, "Flow", 2, 1);
                Assert.Equal(new byte[] { 255, 255, 255, 255 }, Pixel(bgra, 0));
                // Bytes 5 and 6 are green and red of the second pixel: green 0, red 255.
                Assert.Equal(new byte[] { 0, 255 }, new[] { bgra[5], bgra[6] });
            }
            using (RemoteNativeImage image = TestImages.Remote(new byte[] { 10 }, 1, 1, 0))
            {
                // The Null map paints 204 gray whatever the element value.
                Assert.Equal(new byte[] { 204, 204, 204, 255 }, TestImages.Render(image, "Null", 1, 1));
            }
        }

        [Fact]
        public void UnknownColorMapOrOneThatRefusesTheImageFails()
        {
            using (RemoteNativeImage image = TestImages.Remote(new byte[] { 10 }, 1, 1, 0))
            {
                byte[] bgra;
                // A failing HRESULT comes back from Render rather than an exception: E_INVALIDARG
                // for the unknown name, and E_NOTIMPL for UV on this one-band byte image.
                Assert.Equal(Module1.E_INVALIDARG, TestImages.Render(image, "Rainbow", 1, 1, out bgra));
                Assert.Equal(Module1.E_NOTIMPL, TestImages.Render(image, "UV", 1, 1, out bgra));
            }
        }
    }
}
