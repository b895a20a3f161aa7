using System.Runtime.InteropServices;

// Module1's native types, read at byte offsets.

// +4 float scale, +8 float offset, +12 the source's element format, +16 bands.
[StructLayout(LayoutKind.Sequential, Size = 20)]
internal struct ScaleOffsetTransform
{
}

// +4 float opacity, +8 RgbaFloatColor of the lines, +24 double source pixels per view pixel, +32
// and +40 doubles: the source point at the view's origin.
[StructLayout(LayoutKind.Sequential, Size = 48)]
internal struct DrawPixelGridTransform
{
}

// +4 band, +8 bool convert to float.
[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct BandSelectTransform
{
}

// +4 the colormap (Module1.ColorMapNames), +8 bands.
[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct ColorMapTransform
{
}

// Two rows of 1032 pixels of four floats; each row repeats squares of 8 pixels, the second row
// starting with the other colour.
[StructLayout(LayoutKind.Sequential, Size = 2 * 1032 * 16)]
internal struct RGBAFloatCheckerBoardTemplate
{
}

internal struct DefaultColorMap
{
}

internal struct UVColorMap
{
}

internal struct YUVColorMap
{
}

internal struct YVUColorMap
{
}

// +4 count of colours, from +8 the colours: three ints R, G, B each.
[StructLayout(LayoutKind.Sequential, Size = 8 + 55 * 12)]
internal struct FlowColorMap
{
}

internal struct FirstThreeBGRColorMap
{
}

internal struct RedGreenColorMap
{
}

internal struct RGBFlippedColorMap
{
}

internal struct RGBAFlippedColorMap
{
}

internal struct NullColorMap
{
}

internal struct MatlabJetColorMap
{
}

internal struct tagRECT
{
    internal int left;
    internal int top;
    internal int right;
    internal int bottom;
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct _GUID
{
}

// A GCHandle, as a pointer, to the message of the module's current startup stage.
internal unsafe struct ManagedStringRoot
{
    private void* handle;
}

internal enum __enative_startup_state
{
    __uninitialized,
    __initializing,
    __initialized,
}
