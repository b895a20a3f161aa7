/*
 * Pixel-format helpers, color maps and small pixel kernels sit beside the module's load and unload
 * machinery. A format word carries an element type in its low three bits. FormatMinimum and
 * FormatMaximum turn that type into a value range, and every color map's MinOffset and Scale
 * return that range. Each map's CanHandleFormat accepts or rejects a source, mostly by band count,
 * and the ApplyColors variants write a byte RGBA destination. Load work runs through
 * LoadModuleSafely: each stage first stores its failure text in a GCHandle, so a thrown error can
 * be rewrapped with that text. A reference-counted lock object guards the exit-callback lists,
 * whose begin and end pointers are kept encoded and are decoded around each update.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using Microsoft.Research.NativeImage;

internal partial class Module1
{
    /// <summary>
    /// Set to 1 through Interlocked.Exchange in OnDomainUnload so its teardown body runs once, and
    /// set back to 0 by ResetUnloadSignal. FixedAddressValueType keeps each of these statics at one
    /// address for the life of the domain.
    /// </summary>
    [FixedAddressValueType]
    internal static int unloadSignaled;
    [FixedAddressValueType]
    internal static c.Progress.State startupState;
    [FixedAddressValueType]
    internal static bool initialized;
    [FixedAddressValueType]
    internal static c.Progress.State threadState;
    /// <summary>
    /// OnDomainUnload does nothing while this is 0; ResetRegistrations zeroes it.
    /// </summary>
    [FixedAddressValueType]
    internal static int unloadRegistrations;
    [FixedAddressValueType]
    internal static c.Progress.State lockState;
    [FixedAddressValueType]
    internal static c.Progress.State exitState;
    /// <summary>
    /// Capacity, in entries, of the per-domain exit list that _initatexit_app_domain sets up. The
    /// two pointers below are that list's begin and end, both stored encoded through EncodePointer.
    /// </summary>
    [FixedAddressValueType]
    internal static uint __exit_list_size_app_domain;
    [FixedAddressValueType]
    internal static unsafe void** __onexitbegin_app_domain;
    [FixedAddressValueType]
    internal static unsafe void** __onexitend_app_domain;
    /// <summary>
    /// Raw GCHandle value read by GetStoredValue; null means no handle is held, and SetStoredValue
    /// clears it before assigning a new value.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe void* gcHandleCookie;
    /// <summary>
    /// Counts AddRefLock calls not yet matched by ReleaseRefLock; the call that brings it to 0
    /// releases the lock object.
    /// </summary>
    [FixedAddressValueType]
    internal static int refCount;

    /// <summary>
    /// Reverses EncodePointer; _atexit_helper decodes the stored list bounds with it before reading
    /// or growing the list.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint = "DecodePointer")]
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* DecodePointer(void* Ptr);

    /// <summary>
    /// Used to store exit-list bounds in encoded form after each change, so every reader must
    /// decode them first.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint = "EncodePointer")]
    [SuppressUnmanagedCodeSecurity]
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    public static extern unsafe void* EncodePointer(void* Ptr);

    [SuppressUnmanagedCodeSecurity]
    internal static unsafe partial int StoreTaskState(NativeTypes.ITaskState** ppState, ScaleOffsetTransform* transform);

    [SuppressUnmanagedCodeSecurity]
    internal static unsafe partial int StoreTaskState(NativeTypes.ITaskState** ppState, DrawPixelGridTransform* transform);

    /// <summary>
    /// YuvToBgra relies on this to bound each channel to 0..255 before the byte cast, so the cast
    /// never wraps.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal static partial int ClampValue(int value, int minimum, int maximum);

    [SuppressUnmanagedCodeSecurity]
    internal static unsafe partial int ApplyJetColors(NativeTypes.CImg* src, NativeTypes.CImg* dst);

    [SuppressUnmanagedCodeSecurity]
    internal static unsafe partial int ClearImage(NativeTypes.CImg* image, tagRECT* rect);

    /// <summary>
    /// Returns the address of pixel (x, y); ApplyFlowColors calls it with x at 0 to get a row start
    /// and then steps across the row itself.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe partial byte* BytePixelPointer(NativeTypes.CImg* image, int x, int y);

    [SuppressUnmanagedCodeSecurity]
    internal static unsafe partial byte* FloatPixelPointer(NativeTypes.CImg* image, int x, int y);

    [SuppressUnmanagedCodeSecurity]
    internal static unsafe partial int ConvertImage(NativeTypes.CImg* dst, NativeTypes.CImg* src, [MarshalAs(UnmanagedType.U1)] bool bypassCache);

    [SuppressUnmanagedCodeSecurity]
    internal static unsafe partial int BandCount(NativeTypes.CImgInfo* info);

    [SuppressUnmanagedCodeSecurity]
    internal static unsafe partial int ImageHeight(NativeTypes.CImg* image);

    [SuppressUnmanagedCodeSecurity]
    internal static unsafe partial int ImageWidth(NativeTypes.CImg* image);

    [SuppressUnmanagedCodeSecurity]
    internal static unsafe partial int ScaleOffsetImage(NativeTypes.CImg* dst, NativeTypes.CImg* src, float scale, float offset);

    /// <summary>
    /// These report the largest value of each element type; FormatMaximum and FormatMinimum build
    /// every color map's value range from them.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal static partial float HalfFloatMaxValue();

    [SuppressUnmanagedCodeSecurity]
    internal static partial float DoubleMaxValue();

    [SuppressUnmanagedCodeSecurity]
    internal static partial float FloatMaxValue();

    [SuppressUnmanagedCodeSecurity]
    internal static partial ushort UInt16MaxValue();

    [SuppressUnmanagedCodeSecurity]
    internal static partial byte ByteMaxValue();

    [SuppressUnmanagedCodeSecurity]
    internal static partial short Int16MaxValue();

    [SuppressUnmanagedCodeSecurity]
    internal static partial sbyte SByteMaxValue();

    /// <summary>
    /// malloc from the C runtime; on failure it returns null, which the Create*Task methods pass on
    /// to StoreTaskState as a null copy.
    /// </summary>
    [DllImport("msvcrt.dll", EntryPoint = "malloc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* Allocate(uint size);

    /// <summary>
    /// Paired with Allocate; CreateDrawPixelGridTask calls it only when copying the transform
    /// throws, and freeing a null block does nothing.
    /// </summary>
    [DllImport("msvcrt.dll", EntryPoint = "free", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void Free(void* memory);

    /// <summary>
    /// Runs C runtime exit processing without ending the process; OnProcessExit calls it only while
    /// needsCrtExit is set and then clears that flag.
    /// </summary>
    [DllImport("msvcrt.dll", EntryPoint = "_cexit", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _cexit();

    /// <summary>
    /// Requests the same fixed source format whatever the transform, source index or destination
    /// format.
    /// </summary>
    internal static unsafe void GetSourceFormat(BandSelectTransform* b, int* pfrmtSrcs, uint sourceIndex, int frmtDst)
    {
        *pfrmtSrcs = 4128768;
    }

    internal static unsafe void GetDestinationFormat(BandSelectTransform* b, int* frmtDst, int* pfrmtSrcs, uint sourceCount)
    {
        int elementType;
        // The byte at offset 8 is the flag SetBand writes. When it is set, the output element type
        // is forced to 5, which FormatMaximum maps to FloatMaxValue.
        if (*(byte*)((nint)b + 8) != 0)
        {
            elementType = 5;
        }
        else
        {
            // Otherwise the first source's element type, its low three bits, passes through
            // unchanged, so a type 0 source gives a type 0 destination.
            elementType = *pfrmtSrcs & 7;
        }
        *frmtDst = elementType | 12582912;
    }

    /// <summary>
    /// Only the signed integer types 1 and 3 get a negative minimum, one below the negated maximum;
    /// with an SByte maximum of 127, type 1 gives -128. Every other type, the float ones included,
    /// gives 0.
    /// </summary>
    internal static double FormatMinimum(int elementFormat)
    {
        switch (elementFormat & 7)
        {
            case 1:
                return -1 - SByteMaxValue();
            case 3:
                return -1 - Int16MaxValue();
        }
        return 0d;
    }

    /// <summary>
    /// Maps the low three bits of a format to the largest value of that element type. Types 4 and 5
    /// share the float maximum, so the float flag in the band-select path yields the same range as
    /// type 4.
    /// </summary>
    internal static double FormatMaximum(int elementFormat)
    {
        switch (elementFormat & 7)
        {
            case 0:
                return (uint)ByteMaxValue();
            case 1:
                return SByteMaxValue();
            case 2:
                return (uint)UInt16MaxValue();
            case 3:
                return Int16MaxValue();
            case 4:
                return FloatMaxValue();
            case 5:
                return FloatMaxValue();
            case 6:
                return HalfFloatMaxValue();
            case 7:
                return DoubleMaxValue();
            default:
                return 0d;
        }
    }

    /// <summary>
    /// Builds the source format from the int at offset 16: it is multiplied by 8, reduced by 1 and
    /// masked to bits 3 to 11, then merged with a fixed word whose low three bits are 5. A field
    /// value of 4 gives 31 &amp; 4088 = 24 in those bits.
    /// </summary>
    internal static unsafe void GetSourceFormat(ScaleOffsetTransform* b, int* pfrmtSrcs, uint sourceIndex, int frmtDst)
    {
        *pfrmtSrcs = *(int*)((nint)b + 16) * 8 - 1 & 4088 | 12582917;
    }

    /// <summary>
    /// Keeps bits 3 to 11 of the first source's format and fixes the element type at 5, the same
    /// low bits GetSourceFormat requests, so source and destination agree on them.
    /// </summary>
    internal static unsafe void GetDestinationFormat(ScaleOffsetTransform* b, int* frmtDst, int* pfrmtSrcs, uint sourceCount)
    {
        *frmtDst = *pfrmtSrcs & 4088 | 12582917;
    }

    internal static unsafe int ApplyScaleOffset(ScaleOffsetTransform* b, NativeTypes.CImg* pimgDst, NativeTypes.CRect* rctDst, NativeTypes.CImg* src)
    {
        // formatScale rescales the offset into the unit range of integer sources. It is
        // 1/ByteMaxValue for types 0 and 1, 1/UInt16MaxValue for types 2 and 3, and stays 1 for
        // the float types.
        float formatScale = 1f;
        switch (*(int*)((nint)b + 12) & 7)
        {
            case 0:
            case 1:
                formatScale = (float)(1d / (uint)ByteMaxValue());
                break;
            case 2:
            case 3:
                formatScale = (float)(1d / (uint)UInt16MaxValue());
                break;
        }
        // Signed integer types 1 and 3 add a half-step bias to the rescaled offset.
        float bias = 0f;
        int elementType = *(int*)((nint)b + 12) & 7;
        if (elementType == 1 || elementType == 3)
        {
            bias = 0.5f;
        }
        // The scale at offset 4 is passed unchanged, while the offset at offset 8 is rescaled and
        // biased. For a type 0 source with offset 51 and a byte maximum of 255, the image offset
        // is 51 / 255 = 0.2.
        return ScaleOffsetImage(pimgDst, src, *(float*)((nint)b + 4), (float)((double)(*(float*)((nint)b + 8)) * (double)formatScale + bias));
    }

    /// <summary>
    /// Copies the transform into a 20-byte malloc block, enough for the fields read at offsets 4
    /// through 16, and hands the copy to StoreTaskState. An allocation failure passes null instead
    /// of a copy.
    /// </summary>
    internal static unsafe int CreateScaleOffsetTask(ScaleOffsetTransform* b, NativeTypes.ITaskState** ppState)
    {
        ScaleOffsetTransform* clone;
        ScaleOffsetTransform* memory = (ScaleOffsetTransform*)Allocate(20u);
        if (memory != null)
        {
            clone = CopyScaleOffsetTransform(memory, b);
        }
        else
        {
            clone = null;
        }
        return StoreTaskState(ppState, clone);
    }

    /// <summary>
    /// Same bit recipe as the ScaleOffset version, but the count comes from the int at offset 8.
    /// </summary>
    internal static unsafe void GetSourceFormat(ColorMapTransform* b, int* pfrmtSrcs, uint sourceIndex, int frmtDst)
    {
        *pfrmtSrcs = *(int*)((nint)b + 8) * 8 - 1 & 4088 | 12582917;
    }

    /// <summary>
    /// The destination format is a fixed value, whatever the sources are.
    /// </summary>
    internal static unsafe void GetDestinationFormat(ColorMapTransform* b, int* frmtDst, int* pfrmtSrcs, uint sourceCount)
    {
        *frmtDst = 12845080;
    }

    /// <summary>
    /// Picks one of two runs of eight 16-byte entries, four floats each. Bands of eight lines
    /// alternate between the runs by yofs / 8 % 2, and xofs % 8 picks the entry. For xofs 10 and
    /// yofs 3, the band is 0 (even), so the result is entry 2 of the run at entry 1032, at byte (2
    /// + 1032) * 16.
    /// </summary>
    internal static unsafe float* CheckerBoardPixel(RGBAFloatCheckerBoardTemplate* b, int xofs, int yofs)
    {
        if (yofs / 8 % 2 != 0)
        {
            return (float*)(xofs % 8 * 16 + (nint)b);
        }
        return (float*)((xofs % 8 + 1032) * 16 + (nint)b);
    }

    /// <summary>
    /// Accepts one, three or four bands; other band counts are left to the other maps.
    /// </summary>
    internal static unsafe bool CanHandleFormat(DefaultColorMap* b, NativeTypes.CImgInfo* info)
    {
        int bands = BandCount(info);
        return bands == 1 || bands == 3 || bands == 4;
    }

    internal static unsafe double MinOffset(DefaultColorMap* b, int elementFormat)
    {
        return FormatMinimum(elementFormat);
    }

    internal static unsafe double Scale(DefaultColorMap* b, int elementFormat)
    {
        return FormatMaximum(elementFormat);
    }

    internal static unsafe int ApplyColors(DefaultColorMap* b, NativeTypes.CImg* src, NativeTypes.RgbaByteImage* dst)
    {
        // The whole conversion is handed to ConvertImage with bypassCache false.
        return ConvertImage((NativeTypes.CImg*)dst, src, false);
    }

    internal static unsafe bool IsCompatible(DefaultColorMap* b, NativeTypes.CImgInfo* srcInfo)
    {
        // Reports compatibility only for four-band sources, a narrower test than CanHandleFormat.
        return BandCount(srcInfo) == 4;
    }

    /// <summary>
    /// Integer fixed-point conversion with 8 fractional bits. Luma is offset by 16 and chroma by
    /// 128, the weighted terms are summed, 128 is added so the shift rounds, and &gt;&gt; 8 drops
    /// the fraction. For y 235 with u and v at 128, blue is (219 * 298 + 128) &gt;&gt; 8 = 255; for
    /// y 16, all three channels are 0.
    /// </summary>
    internal static unsafe void YuvToBgra(byte y, byte u, byte v, NativeTypes.BgraPixel* dst)
    {
        int luma = y - 16;
        int blueDifference = u - 128;
        int redDifference = v - 128;
        int scaledLuma = luma * 298;
        byte* pixel = (byte*)dst;
        // Byte 0 receives blue, byte 1 green and byte 2 red; byte 3 gets 255.
        pixel[0] = (byte)ClampValue(scaledLuma + blueDifference * 516 + 128 >> 8, 0, 255);
        pixel[1] = (byte)ClampValue(scaledLuma + (blueDifference * -100 - redDifference * 208) + 128 >> 8, 0, 255);
        pixel[2] = (byte)ClampValue(scaledLuma + redDifference * 409 + 128 >> 8, 0, 255);
        pixel[3] = 255;
    }

    internal static unsafe bool CanHandleFormat(UVColorMap* b, NativeTypes.CImgInfo* info)
    {
        return BandCount(info) == 2;
    }

    internal static unsafe double MinOffset(UVColorMap* b, int elementFormat)
    {
        return FormatMinimum(elementFormat);
    }

    internal static unsafe double Scale(UVColorMap* b, int elementFormat)
    {
        return FormatMaximum(elementFormat);
    }

    internal static unsafe bool IsCompatible(UVColorMap* b, NativeTypes.CImgInfo* srcInfo)
    {
        return false;
    }

    internal static unsafe bool CanHandleFormat(YUVColorMap* b, NativeTypes.CImgInfo* info)
    {
        return BandCount(info) == 3;
    }

    internal static unsafe double MinOffset(YUVColorMap* b, int elementFormat)
    {
        return FormatMinimum(elementFormat);
    }

    internal static unsafe double Scale(YUVColorMap* b, int elementFormat)
    {
        return FormatMaximum(elementFormat);
    }

    internal static unsafe bool IsCompatible(YUVColorMap* b, NativeTypes.CImgInfo* srcInfo)
    {
        return false;
    }

    internal static unsafe bool CanHandleFormat(YVUColorMap* b, NativeTypes.CImgInfo* info)
    {
        return BandCount(info) == 3;
    }

    internal static unsafe double MinOffset(YVUColorMap* b, int elementFormat)
    {
        return FormatMinimum(elementFormat);
    }

    internal static unsafe double Scale(YVUColorMap* b, int elementFormat)
    {
        return FormatMaximum(elementFormat);
    }

    internal static unsafe bool IsCompatible(YVUColorMap* b, NativeTypes.CImgInfo* srcInfo)
    {
        return false;
    }

    internal static unsafe bool CanHandleFormat(FlowColorMap* b, NativeTypes.CImgInfo* info)
    {
        // Requires element type 5 in the low bits of the first int of the info and exactly two
        // bands, the layout ApplyFlowColors reads as two floats per pixel.
        return (*(int*)info & 7) == 5 && BandCount(info) == 2;
    }

    internal static unsafe double MinOffset(FlowColorMap* b, int elementFormat)
    {
        return FormatMinimum(elementFormat);
    }

    internal static unsafe double Scale(FlowColorMap* b, int elementFormat)
    {
        return FormatMaximum(elementFormat);
    }

    /// <summary>
    /// Colors each pixel by the direction of its two-float flow vector and fades it toward white as
    /// the vector gets shorter. Row and column counts come from dst, so src must hold at least that
    /// many pixels.
    /// </summary>
    internal static unsafe int ApplyFlowColors(FlowColorMap* b, NativeTypes.CImg* src, NativeTypes.RgbaByteImage* dst)
    {
        for (int row = 0; row < ImageHeight((NativeTypes.CImg*)dst); row++)
        {
            NativeTypes.FlowVector* flow = (NativeTypes.FlowVector*)FloatPixelPointer(src, 0, row);
            byte* rowStart = BytePixelPointer((NativeTypes.CImg*)dst, 0, row);
            // The int at offset 4 is the number of color entries. Entries start at offset 8, 12
            // bytes each, with three ints per entry as SetFlowColor writes them.
            int* colorCount = (int*)((nint)b + 4);
            // Writing starts at byte 2 of each pixel and moves down, so entry component 0 lands in
            // byte 2 and component 2 in byte 0; byte 3 is never written here.
            byte* pixel = rowStart + 2;
            for (int column = 0; column < ImageWidth((NativeTypes.CImg*)dst); column++)
            {
                float flowY = *(float*)((nint)flow + 4);
                double flowYSquared = flowY;
                float flowX = *(float*)flow;
                double flowXSquared = flowX;
                // The length is later clamped to 1, so vectors of length 1 or more get the full
                // entry color.
                float magnitude = (float)Math.Sqrt((double)(float)(flowXSquared * flowXSquared + flowYSquared * flowYSquared));
                int count = *colorCount;
                // Negating both parts turns Atan2's range of -pi to pi into a position from 0 to
                // count - 1. For flow (0, 1) and 9 entries, the angle is -pi/2, giving position
                // (-0.5 + 1) * 0.5 * 8 = 2.
                float angle = (float)Math.Atan2((double)-flowY, (double)-flowX);
                float position = (float)(((float)(angle / 3.141592653589793) + 1d) * 0.5 * (float)(count - 1));
                int lowerIndex = (int)(double)position;
                // The modulo wraps the upper neighbour, so a position at count - 1 blends toward
                // entry 0.
                int upperIndex = (lowerIndex + 1) % count;
                // fraction weights the upper entry and remainder weights the lower one; a
                // whole-number position uses only the lower entry.
                float fraction = (float)((double)position - (double)(float)lowerIndex);
                double remainder = 1d - fraction;
                int* upperColor = (int*)((nint)b + upperIndex * 12 + 8);
                int* lowerColor = (int*)((nint)b + lowerIndex * 12 + 8);
                byte* channel = pixel;
                for (int component = 0; component < 3; component++)
                {
                    float value = (float)((double)(float)((float)upperColor[component] / 255d) * (double)fraction + (float)((float)lowerColor[component] / 255d) * remainder);
                    if (magnitude > 1f)
                    {
                        magnitude = 1f;
                    }
                    else if (magnitude < 0f)
                    {
                        magnitude = 0f;
                    }
                    *channel = (byte)((int)(uint)((float)(1d - (1d - value) * magnitude) * 255d) & 255);
                    channel--;
                }
                // Advances by one flow vector of two floats and one four-byte pixel.
                flow = (NativeTypes.FlowVector*)((nint)flow + 8);
                pixel += 4;
            }
        }
        return 0;
    }

    internal static unsafe bool IsCompatible(FlowColorMap* b, NativeTypes.CImgInfo* srcInfo)
    {
        return false;
    }

    /// <summary>
    /// Writes entry k at offset 8 + 12k, in the table ApplyFlowColors interpolates; k is not
    /// checked against the entry count.
    /// </summary>
    internal static unsafe void SetFlowColor(FlowColorMap* m, int r, int g, int b, int k)
    {
        int* entry = (int*)((nint)m + k * 12 + 8);
        entry[0] = r;
        entry[1] = g;
        entry[2] = b;
    }

    internal static unsafe bool CanHandleFormat(FirstThreeBGRColorMap* b, NativeTypes.CImgInfo* info)
    {
        return true;
    }

    internal static unsafe double MinOffset(FirstThreeBGRColorMap* b, int elementFormat)
    {
        return FormatMinimum(elementFormat);
    }

    internal static unsafe double Scale(FirstThreeBGRColorMap* b, int elementFormat)
    {
        return FormatMaximum(elementFormat);
    }

    internal static unsafe bool IsCompatible(FirstThreeBGRColorMap* b, NativeTypes.CImgInfo* info)
    {
        return false;
    }

    internal static unsafe bool CanHandleFormat(RedGreenColorMap* b, NativeTypes.CImgInfo* info)
    {
        return BandCount(info) == 2;
    }

    internal static unsafe double MinOffset(RedGreenColorMap* b, int elementFormat)
    {
        return FormatMinimum(elementFormat);
    }

    internal static unsafe double Scale(RedGreenColorMap* b, int elementFormat)
    {
        return FormatMaximum(elementFormat);
    }

    internal static unsafe bool IsCompatible(RedGreenColorMap* b, NativeTypes.CImgInfo* info)
    {
        return false;
    }

    internal static unsafe bool CanHandleFormat(RGBFlippedColorMap* b, NativeTypes.CImgInfo* info)
    {
        return BandCount(info) == 3;
    }

    internal static unsafe double MinOffset(RGBFlippedColorMap* b, int elementFormat)
    {
        return FormatMinimum(elementFormat);
    }

    internal static unsafe double Scale(RGBFlippedColorMap* b, int elementFormat)
    {
        return FormatMaximum(elementFormat);
    }

    internal static unsafe bool IsCompatible(RGBFlippedColorMap* b, NativeTypes.CImgInfo* info)
    {
        return false;
    }

    internal static unsafe bool CanHandleFormat(RGBAFlippedColorMap* b, NativeTypes.CImgInfo* info)
    {
        return BandCount(info) == 4;
    }

    internal static unsafe double MinOffset(RGBAFlippedColorMap* b, int elementFormat)
    {
        return FormatMinimum(elementFormat);
    }

    internal static unsafe double Scale(RGBAFlippedColorMap* b, int elementFormat)
    {
        return FormatMaximum(elementFormat);
    }

    internal static unsafe bool IsCompatible(RGBAFlippedColorMap* b, NativeTypes.CImgInfo* info)
    {
        return true;
    }

    internal static unsafe bool CanHandleFormat(NullColorMap* b, NativeTypes.CImgInfo* info)
    {
        return true;
    }

    internal static unsafe double MinOffset(NullColorMap* b, int elementFormat)
    {
        return FormatMinimum(elementFormat);
    }

    internal static unsafe double Scale(NullColorMap* b, int elementFormat)
    {
        return FormatMaximum(elementFormat);
    }

    internal static unsafe int ApplyColors(NullColorMap* b, NativeTypes.CImg* src, NativeTypes.RgbaByteImage* dst)
    {
        // Ignores the source and passes a null rectangle to ClearImage for the destination.
        return ClearImage((NativeTypes.CImg*)dst, null);
    }

    internal static unsafe bool IsCompatible(NullColorMap* b, NativeTypes.CImgInfo* info)
    {
        return false;
    }

    internal static unsafe bool CanHandleFormat(MatlabJetColorMap* b, NativeTypes.CImgInfo* info)
    {
        return BandCount(info) == 1;
    }

    internal static unsafe double MinOffset(MatlabJetColorMap* b, int elementFormat)
    {
        return FormatMinimum(elementFormat);
    }

    internal static unsafe double Scale(MatlabJetColorMap* b, int elementFormat)
    {
        return FormatMaximum(elementFormat);
    }

    internal static unsafe int ApplyColors(MatlabJetColorMap* b, NativeTypes.CImg* src, NativeTypes.RgbaByteImage* dst)
    {
        // Source and destination go straight to ApplyJetColors, with no range handling here.
        return ApplyJetColors(src, (NativeTypes.CImg*)dst);
    }

    internal static unsafe bool IsCompatible(MatlabJetColorMap* b, NativeTypes.CImgInfo* info)
    {
        return false;
    }

    /// <summary>
    /// Alpha comes from band 3 of the first source. Bands 0 to 2 become alpha * src1 + (1 - alpha)
    /// * src2, and the result is opaque. With alpha 0.25, a src1 value of 1 and a src2 value of 0
    /// give 0.25.
    /// </summary>
    internal static unsafe void BlendPixels(NativeTypes.AlphaBlendOp* b, float* pSrc1, float* pSrc2, float* pDst, int* reserved, NativeTypes.AlphaBlendOp.TmpType* tmp)
    {
        float alpha = pSrc1[3];
        float inverse = (float)(1d - alpha);
        pDst[0] = (float)((double)pSrc1[0] * (double)alpha + (double)pSrc2[0] * (double)inverse);
        pDst[1] = (float)((double)pSrc2[1] * (double)inverse + (double)pSrc1[1] * (double)alpha);
        pDst[2] = (float)((double)pSrc2[2] * (double)inverse + (double)pSrc1[2] * (double)alpha);
        pDst[3] = 1f;
    }

    /// <summary>
    /// Copies the transform into a 48-byte malloc block and hands the copy to StoreTaskState. If
    /// CopyDrawPixelGridTransform throws, constructed stays false and the finally block frees the
    /// block before the exception leaves; a failed allocation passes null on.
    /// </summary>
    internal static unsafe int CreateDrawPixelGridTask(DrawPixelGridTransform* b, NativeTypes.ITaskState** ppState)
    {
        DrawPixelGridTransform* memory = (DrawPixelGridTransform*)Allocate(48u);
        bool constructed = false;
        DrawPixelGridTransform* clone;
        try
        {
            if (memory != null)
            {
                clone = CopyDrawPixelGridTransform(memory, b);
            }
            else
            {
                clone = null;
            }
            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                Free((void*)memory);
            }
        }
        return StoreTaskState(ppState, clone);
    }

    /// <summary>
    /// opacity weights the source and 1 - opacity weights the overlay color in each band, so
    /// opacity 1 keeps the source and 0 gives the overlay color. At 0.25, each band is 0.25 source
    /// plus 0.75 overlay, and alpha is set to 1.
    /// </summary>
    internal static unsafe void BlendOverlay(NativeTypes.RgbaFloatPixel* dst, NativeTypes.RgbaFloatPixel* src, NativeTypes.RgbaFloatColor* overlay, float opacity)
    {
        double remaining = 1d - opacity;
        float* target = (float*)dst;
        float* source = (float*)src;
        float* color = (float*)overlay;
        target[2] = (float)((double)source[2] * (double)opacity + color[2] * remaining);
        target[1] = (float)((double)source[1] * (double)opacity + color[1] * remaining);
        target[0] = (float)((double)source[0] * (double)opacity + color[0] * remaining);
        target[3] = 1f;
    }

    /// <summary>
    /// Stores the band at offset 4 and the float flag at offset 8, the byte GetDestinationFormat
    /// reads to force element type 5.
    /// </summary>
    internal static unsafe void SetBand(BandSelectTransform* b, int band, bool convertToFloat)
    {
        *(int*)((nint)b + 4) = band;
        *(bool*)((nint)b + 8) = convertToFloat;
    }

    internal static bool IsDllMainAttached()
    {
        // uint.MaxValue in the reason field means no DllMain reason is recorded.
        return __native_dllmain_reason != uint.MaxValue;
    }

    internal static bool IsProcessAttach()
    {
        return __native_dllmain_reason == 1u;
    }

    internal static bool IsProcessDetach()
    {
        return __native_dllmain_reason == 0u;
    }

    /// <summary>
    /// Returns true when no reason is recorded, or when the reason is neither process attach (1)
    /// nor process detach (0).
    /// </summary>
    internal static bool IsSafeForManagedCode()
    {
        if (!IsDllMainAttached())
        {
            return true;
        }
        return !IsProcessAttach() && !IsProcessDetach();
    }

    internal static void ThrowNestedException(Exception innerException, Exception nestedException)
    {
        // Keeps both the original load failure and the error raised while cleaning up after it.
        throw new c.ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
    }

    internal static void ThrowLoadError(string errorMessage)
    {
        throw new c.ModuleLoadException(errorMessage);
    }

    internal static void ThrowLoadError(string errorMessage, Exception innerException)
    {
        throw new c.ModuleLoadException(errorMessage, innerException);
    }

    internal static void RegisterUnloadHandler(EventHandler handler)
    {
        c.ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
    }

    [SecuritySafeCritical]
    internal static unsafe Guid ToGuid(_GUID* guid)
    {
        // Reads the native layout field by field: a 4-byte value at offset 0, 2-byte values at
        // offsets 4 and 6, then eight single bytes from 8 to 15, in host byte order.
        Guid result = new Guid((uint)(*(int*)guid), *(ushort*)((nint)guid + 4), *(ushort*)((nint)guid + 6), *(byte*)((nint)guid + 8), *(byte*)((nint)guid + 9), *(byte*)((nint)guid + 10), *(byte*)((nint)guid + 11), *(byte*)((nint)guid + 12), *(byte*)((nint)guid + 13), *(byte*)((nint)guid + 14), *(byte*)((nint)guid + 15));
        return result;
    }

    [SecuritySafeCritical]
    internal static unsafe int GetCookieValue(void* cookie)
    {
        GC.KeepAlive((object)int.MaxValue);
        return 0;
    }

    [SecuritySafeCritical]
    internal static bool ShouldRunStartupCheck()
    {
        // True when per-process initialization exists and has not run, or when native
        // initialization exists, has not run, and the native startup state is still at its
        // default.
        return HasPerProcessInitialization() && !perProcessInitialized
            || HasNativeInitialization() && !nativeInitialized && __native_startup_state == default(__enative_startup_state);
    }

    internal static bool IsStartupComplete()
    {
        return startupComplete;
    }

    internal static void ResetRegistrations()
    {
        // Each Reset method returns one shared flag or state to its zero default;
        // ResetUnloadSignal lets OnDomainUnload run its body again.
        unloadRegistrations = 0;
    }

    internal static void ResetUnloadSignal()
    {
        unloadSignaled = 0;
    }

    internal static void ResetInitialized()
    {
        initialized = false;
    }

    internal static void ResetLockState()
    {
        lockState = default(c.Progress.State);
    }

    internal static void ResetThreadState()
    {
        threadState = default(c.Progress.State);
    }

    internal static void ResetExitState()
    {
        exitState = default(c.Progress.State);
    }

    internal static void ResetStartupState()
    {
        startupState = default(c.Progress.State);
    }

    [SecurityCritical]
    internal static unsafe void InitializeDefaultAppDomain(c.LanguageSupport* b)
    {
        // The failure text goes into the handle before the work runs. If
        // RunDefaultDomainInitialization throws inside LoadModuleSafely, the ModuleLoadException
        // then carries this stage's message.
        SetHandleTarget((ManagedStringRoot*)b, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        RunDefaultDomainInitialization();
    }

    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void RegisterForDomainUnload(c.LanguageSupport* b)
    {
        // Same message-first order as InitializeDefaultAppDomain, here before OnDomainUnload is
        // registered as the unload handler.
        SetHandleTarget((ManagedStringRoot*)b, "The C++ module failed to load during registration for the unload events.\n");
        RegisterUnloadHandler(new EventHandler(OnDomainUnload));
    }

    [SecurityCritical]
    internal static void OnAppExit()
    {
        _app_exit_callback();
    }

    [SecurityCritical]
    internal static unsafe int OnProcessExit(void* cookie)
    {
        // Exit callbacks run before any of the flags are cleared.
        _exit_callback();
        perProcessInitialized = false;
        // _cexit runs only while needsCrtExit is set, and that flag is cleared together with the
        // native startup state, so a second call skips _cexit.
        if (needsCrtExit)
        {
            _cexit();
            __native_startup_state = default(__enative_startup_state);
            needsCrtExit = false;
        }
        nativeInitialized = false;
        return 0;
    }

    [PrePrepareMethod]
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static void OnDomainUnload(object source, EventArgs arguments)
    {
        // Exchange returns the previous value, so the body runs only for the first unload event
        // after ResetUnloadSignal, and only while unloadRegistrations is non-zero.
        if (unloadRegistrations != 0 && Interlocked.Exchange(ref unloadSignaled, 1) == 0)
        {
            // The call whose decrement brings activeDomainCount to 0 also releases the default
            // domain, after the app exit callbacks run.
            bool lastDomain = Interlocked.Decrement(ref activeDomainCount) == 0;
            OnAppExit();
            if (lastDomain)
            {
                ReleaseDefaultDomain();
            }
        }
    }

    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static unsafe void CleanupAfterFailure(c.LanguageSupport* b, Exception innerException)
    {
        // Undoes the increment made in LoadModuleSafely: decrements the domain count, runs app
        // exit callbacks and releases the default domain when the count reaches 0.
        try
        {
            bool lastDomain = Interlocked.Decrement(ref activeDomainCount) == 0;
            OnAppExit();
            if (lastDomain)
            {
                ReleaseDefaultDomain();
            }
        }
        catch (Exception nestedException)
        {
            // Any Exception raised during cleanup is rethrown together with the original load
            // error.
            ThrowNestedException(innerException, nestedException);
        }
        catch
        {
            // A throw that is not an Exception is reported with a null nested exception.
            ThrowNestedException(innerException, null);
        }
    }

    [SecurityCritical]
    internal static unsafe c.LanguageSupport* InitializeLanguageSupport(c.LanguageSupport* b)
    {
        // Gives the struct a fresh GCHandle to hold stage messages; DisposeLanguageSupport frees
        // it.
        AllocateHandle((ManagedStringRoot*)b);
        return b;
    }

    [SecurityCritical]
    internal static unsafe void DisposeLanguageSupport(c.LanguageSupport* b)
    {
        FreeHandle((ManagedStringRoot*)b);
    }

    [SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static unsafe void LoadModuleSafely(c.LanguageSupport* b)
    {
        // counted records whether activeDomainCount was incremented, so CleanupAfterFailure is
        // called, and decrements the count, only in that case.
        bool counted = false;
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            SetHandleTarget((ManagedStringRoot*)b, "The C++ module failed to load.\n");
            // The increment sits in the finally of an empty try inside a constrained region, so a
            // thread abort cannot separate it from counted = true.
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
            }
            finally
            {
                Interlocked.Increment(ref activeDomainCount);
                counted = true;
            }
            InitializeModule(b);
        }
        catch (Exception error)
        {
            // After any failure, the count is undone when needed and the error is rethrown as
            // ModuleLoadException with the message of the stage that was running; the base message
            // set above stays if no later stage replaced it.
            if (counted)
            {
                CleanupAfterFailure(b, error);
            }
            ThrowLoadError(GetHandleTarget((ManagedStringRoot*)b), error);
        }
        catch
        {
            if (counted)
            {
                CleanupAfterFailure(b, null);
            }
            ThrowLoadError(GetHandleTarget((ManagedStringRoot*)b), (Exception)null);
        }
    }

    [System.Diagnostics.DebuggerStepThrough]
    [SecuritySafeCritical]
    internal static unsafe ManagedStringRoot* AllocateHandle(ManagedStringRoot* b)
    {
        // Allocates a normal GCHandle with no target and stores its IntPtr in the first
        // pointer-sized slot of the struct, where SetHandleTarget, GetHandleTarget and FreeHandle
        // read it back.
        IntPtr handle = GCHandle.ToIntPtr(GCHandle.Alloc((object)null));
        *(void**)b = handle.ToPointer();
        return b;
    }

    [SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe void FreeHandle(ManagedStringRoot* b)
    {
        GCHandle handle = GCHandle.FromIntPtr(new IntPtr(*(void**)b));
        // The slot is nulled after the free, so the freed handle value is not kept in the struct.
        handle.Free();
        *(void**)b = null;
    }

    [SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe ManagedStringRoot* SetHandleTarget(ManagedStringRoot* b, string t)
    {
        GCHandle handle = GCHandle.FromIntPtr(new IntPtr(*(void**)b));
        handle.Target = (object)t;
        return b;
    }

    [SecuritySafeCritical]
    internal static unsafe string GetHandleTarget(ManagedStringRoot* b)
    {
        GCHandle handle = GCHandle.FromIntPtr(new IntPtr(*(void**)b));
        // The cast requires the target to be a string or null, which SetHandleTarget and
        // AllocateHandle keep true.
        return (string)handle.Target;
    }

    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe ValueType GetStoredValue()
    {
        // Boxes the GCHandle rebuilt from gcHandleCookie, or returns null when no cookie is
        // stored.
        if (gcHandleCookie != null)
        {
            return GCHandle.FromIntPtr(new IntPtr(gcHandleCookie));
        }
        return null;
    }

    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void SetStoredValue(object value)
    {
        // Clears the cookie before AssignStoredValue stores the new value.
        gcHandleCookie = null;
        AssignStoredValue(value);
    }

    [SecuritySafeCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static bool HasStoredValue()
    {
        return GetLockObject() != null;
    }

    [SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static void AddRefLock()
    {
        // The first caller creates the lock object and restarts the count at 0, so the increment
        // below makes it 1.
        if (!HasStoredValue())
        {
            SetStoredValue(new object());
            refCount = 0;
        }
        refCount = refCount + 1;
    }

    [SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static void ReleaseRefLock()
    {
        // The call that brings the count to 0 releases the stored lock object, so each call must
        // pair with an earlier AddRefLock.
        refCount = refCount - 1;
        if (refCount == 0)
        {
            ReleaseStoredValue();
        }
    }

    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    internal static void EnterLock()
    {
        Monitor.Enter(GetLockObject());
    }

    [SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static void ExitLock()
    {
        Monitor.Exit(GetLockObject());
    }

    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    internal static bool TryEnterLock()
    {
        // Enters the monitor only when a lock object exists; the result tells the caller whether a
        // matching exit is needed.
        bool entered = false;
        if (HasStoredValue())
        {
            EnterLock();
            entered = true;
        }
        return entered;
    }

    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    internal static bool TryExitLock()
    {
        bool exited = false;
        if (HasStoredValue())
        {
            ExitLock();
            exited = true;
        }
        return exited;
    }

    [SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static bool IsFirstRefLock()
    {
        // Takes a reference, creating the lock object if needed, then reports whether a lock
        // object now exists.
        AddRefLock();
        return HasStoredValue();
    }

    [SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static void ReleaseFirstRefLock()
    {
        ReleaseRefLock();
    }

    [SecurityCritical]
    internal static unsafe int _atexit_helper(delegate*<void> func, uint* __pexit_list_size, void*** __ponexitend_e, void*** __ponexitbegin_e)
    {
        delegate*<void> registered = null;
        // A null callback is refused with -1.
        if (func == null)
        {
            return -1;
        }
        // Without a lock object, nothing is registered and the call returns -1.
        if (TryEnterLock())
        {
            try
            {
                try
                {
                    // The stored bounds are encoded, so they are decoded here and encoded again
                    // after the append.
                    void** begin = (void**)DecodePointer(*__ponexitbegin_e);
                    void** end = (void**)DecodePointer(*__ponexitend_e);
                    // usedBytes keeps the end's byte offset so the end can be rebuilt after the
                    // block moves.
                    int usedBytes = (int)((nint)end - (nint)begin);
                    // The list is grown only when it is full: size minus one is below the used
                    // entry count, which is the used byte count divided by the pointer size. A
                    // size of zero wraps to uint.MaxValue, so a zero-sized list is never grown here.
                    if (*__pexit_list_size - 1u < (uint)usedBytes / (uint)sizeof(void*))
                    {
                        try
                        {
                            // Preferred growth doubles the list but adds at most 512 entries. For
                            // example, 32 entries grow to 64.
                            uint bytes = *__pexit_list_size * (uint)sizeof(void*);
                            uint growth = bytes < 512u * (uint)sizeof(void*) ? bytes : 512u * (uint)sizeof(void*);
                            IntPtr grown = Marshal.ReAllocHGlobal(new IntPtr((void*)begin), new IntPtr((int)(bytes + growth)));
                            // end is placed at the same byte offset in the moved block.
                            end = (void**)((nint)grown.ToPointer() + usedBytes);
                            begin = (void**)grown.ToPointer();
                            // Capacity grows by the same number of entries as the bytes added to
                            // the block.
                            uint size = *__pexit_list_size;
                            *__pexit_list_size = size + (512u < size ? 512u : size);
                        }
                        catch (OutOfMemoryException)
                        {
                            // If the larger request fails, the fallback asks for four more entries.
                            IntPtr grown = Marshal.ReAllocHGlobal(new IntPtr((void*)begin), new IntPtr((int)((*__pexit_list_size + 4u) * (uint)sizeof(void*))));
                            // Same rebasing as above, done by subtracting the old begin from the
                            // old end.
                            end = (void**)((nint)grown.ToPointer() - (nint)begin + (nint)end);
                            begin = (void**)grown.ToPointer();
                            *__pexit_list_size = *__pexit_list_size + 4u;
                        }
                    }
                    *end = (void*)func;
                    end++;
                    // registered is set only after the append, so an OutOfMemoryException in
                    // either growth attempt leaves it null, skips storing new bounds and makes the
                    // call return -1.
                    registered = func;
                    *__ponexitbegin_e = (void**)EncodePointer((void*)begin);
                    *__ponexitend_e = (void**)EncodePointer((void*)end);
                }
                catch (OutOfMemoryException)
                {
                }
            }
            finally
            {
                // The lock is released whether or not the append succeeded.
                TryExitLock();
            }
            if (registered != null)
            {
                return 0;
            }
        }
        return -1;
    }

    [SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe int _initatexit_m()
    {
        int result = 0;
        // The process exit list is set up only when IsFirstRefLock reports a lock object, and the
        // result is 1 then and 0 otherwise.
        if (IsFirstRefLock())
        {
            // The block holds 32 pointer-sized entries, the capacity set just below.
            IntPtr block = Marshal.AllocHGlobal(32 * sizeof(void*));
            processExitListBegin = (void**)EncodePointer(block.ToPointer());
            // End starts equal to the encoded begin, the empty-list state _atexit_helper expects
            // before its first append.
            processExitListEnd = processExitListBegin;
            processExitListSize = 32u;
            result = 1;
        }
        return result;
    }

    [SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe int _initatexit_app_domain()
    {
        // Same setup for the per-domain list, but the method returns 1 even when nothing was set
        // up.
        if (IsFirstRefLock())
        {
            IntPtr block = Marshal.AllocHGlobal(32 * sizeof(void*));
            __onexitbegin_app_domain = (void**)EncodePointer(block.ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32u;
        }
        return 1;
    }

    [System.Diagnostics.DebuggerStepThrough]
    internal static ModuleHandle GetThisModuleHandle()
    {
        return typeof(c.ThisModule).Module.ModuleHandle;
    }

    [SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe delegate*<void*> ResolveMethodPointer(delegate*<void*> methodToken)
    {
        // The pointer value is used as a metadata token in this module; it is resolved to a method
        // handle, and that method's native entry point is returned.
        ModuleHandle module = GetThisModuleHandle();
        RuntimeMethodHandle method = module.ResolveMethodHandle((int)(nint)(void*)methodToken);
        IntPtr pointer = method.GetFunctionPointer();
        return (delegate*<void*>)pointer.ToPointer();
    }
}
