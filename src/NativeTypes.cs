using System.Runtime.InteropServices;

namespace Microsoft.Research.NativeImage
{
    /// <summary>
    /// The native types: the VT library's live with its stand-in (stubs/Vt), these are the project's
    /// own. Their fields are read at byte offsets.
    /// </summary>
    public static unsafe partial class NativeTypes
    {
        /// <summary>
        /// Blends a pixel with alpha over another (BlendPixels).
        /// </summary>
        public struct AlphaBlendOp
        {
            public struct TmpType
            {
            }
        }

        /// <summary>
        /// Bytes B, G, R, A.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 4)]
        public struct BgraPixel
        {
        }

        /// <summary>
        /// Floats x, y.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        public struct FlowVector
        {
        }

        /// <summary>
        /// Four floats, in the order of the pixels they blend with.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 16)]
        public struct RgbaFloatColor
        {
        }

        /// <summary>
        /// Four floats: B, G, R, A, as the bytes of an RGBA byte image.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 16)]
        public struct RgbaFloatPixel
        {
        }

        /// <summary>
        /// A 3x3 matrix of doubles, row by row, mapping (x, y, 1) to another point.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 72)]
        public struct WarpMatrix
        {
        }

        /// <summary>
        /// The native half of a view (Module1.ConstructViewState): BandSelectTransform at +0,
        /// ColorMapTransform +12, ScaleOffsetTransform +24, DrawPixelGridTransform +48, FlowColorMap
        /// +96, RGBAFloatCheckerBoardTemplate +768.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 33792)]
        public struct NativeViewState
        {
        }

        /// <summary>
        /// The frames of an image sequence: their count at +0, an array of CImgInCache at +8.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 16)]
        public struct ImageSequenceNative
        {
        }
    }
}
