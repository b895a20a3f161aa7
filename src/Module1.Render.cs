/*
 * Renders one mip level of an image into the view's BGRA byte buffer and manages the native image
 * sequence's frame array. RenderView maps view pixels through the warp matrix and has ColorRegion
 * read the covered part of the level, pick a band, rescale it and apply the colormap. It then
 * blends over a checkerboard, may draw a pixel grid and converts to bytes. View settings sit in
 * one raw NativeViewState block addressed by fixed offsets: 0 band select, 12 colormap transform,
 * 16 colormap index, 24 scale-offset, 48 grid, 96 colormap data, 768 checkerboard.
 */
using System;
using Microsoft.Research.NativeImage;

// The view's render core, which joins the colormaps and transforms, and the image sequence's frames.
internal partial class Module1
{
    /// <summary>
    /// These are COM failure codes, and HRToString gives each its message. Here E_NOTIMPL means the
    /// colormap cannot take the image's format.
    /// </summary>
    internal const int E_NOTIMPL = unchecked((int)0x80004001);
    internal const int E_POINTER = unchecked((int)0x80004003);
    internal const int E_OUTOFMEMORY = unchecked((int)0x8007000E);
    internal const int E_INVALIDARG = unchecked((int)0x80070057);
    // HRESULT_FROM_WIN32(ERROR_FILE_NOT_FOUND)
    internal const int E_FILENOTFOUND = unchecked((int)0x80070002);
    // WINCODEC_ERR_COMPONENTNOTFOUND: no decoder for the file
    internal const int E_DECODE = unchecked((int)0x88982F50);

    // The colormaps by NativeImageView.ColorMapName: each type's name less "ColorMap".
    internal static readonly string[] ColorMapNames = { "Default", "UV", "YUV", "YVU", "Flow", "FirstThreeBGR", "RedGreen", "RGBFlipped", "RGBAFlipped", "Null", "MatlabJet" };

    /// <summary>
    /// The NativeViewState constructor: the Default colormap, the flow colour wheel, the
    /// checkerboard and the grid's colour.
    /// </summary>
    internal static unsafe NativeTypes.NativeViewState* ConstructViewState(NativeTypes.NativeViewState* b)
    {
        // Clears the block one int at a time, so every field not set below starts at zero. That
        // includes the colormap index at offset 16, which then selects Default.
        for (int i = 0; i < sizeof(NativeTypes.NativeViewState) / 4; i++)
        {
            ((int*)b)[i] = 0;
        }
        // grid lines: half-transparent grey
        float* grid = (float*)((nint)b + 48);
        // Float 1 (offset 52) is the overlay weight that ApplyDrawPixelGrid passes to
        // BlendOverlay, and floats 2 to 5 (offsets 56 to 68) are its RGBA colour. Float 0 stays
        // zero.
        for (int i = 1; i < 6; i++)
        {
            grid[i] = 0.5f;
        }
        // the flow colour wheel: 55 hues, from red through yellow, green, cyan, blue and magenta
        FlowColorMap* flow = (FlowColorMap*)((nint)b + 96);
        *(int*)((nint)flow + 4) = 55;
        // k runs through the wheel's slots. The six segments below hold 15, 6, 4, 11, 13 and 6
        // colours, 55 in all, matching the count stored above.
        int k = 0;
        for (int i = 0; i < 15; i++)
        {
            // Each segment starts at its own first colour and stops one step short of the next
            // segment's start. For i = 7, green is 255 * 7 / 15 = 119 in integer arithmetic.
            SetFlowColor(flow, 255, 255 * i / 15, 0, k++);
        }
        for (int i = 0; i < 6; i++)
        {
            SetFlowColor(flow, 255 - 255 * i / 6, 255, 0, k++);
        }
        for (int i = 0; i < 4; i++)
        {
            SetFlowColor(flow, 0, 255, 255 * i / 4, k++);
        }
        for (int i = 0; i < 11; i++)
        {
            SetFlowColor(flow, 0, 255 - 255 * i / 11, 255, k++);
        }
        for (int i = 0; i < 13; i++)
        {
            SetFlowColor(flow, 255 * i / 13, 0, 255, k++);
        }
        for (int i = 0; i < 6; i++)
        {
            // Blue fades from 255 down to 212 at i = 5, so the wheel wraps back to pure red at
            // slot 0.
            SetFlowColor(flow, 255, 0, 255 - 255 * i / 6, k++);
        }
        // the checkerboard: white and light grey squares
        float* checkerBoard = (float*)((nint)b + 768);
        // Two rows of 1032 RGBA float pixels, with squares 8 pixels wide and the second row offset
        // by one square.
        for (int i = 0; i < 2 * 1032; i++)
        {
            // For i = 8, 8 / 8 + 0 is odd, giving 0.8. For i = 1032, the first pixel of row 1, 0 +
            // 1 is also odd, so the two rows start with opposite greys.
            float grey = (i % 1032 / 8 + i / 1032) % 2 == 0 ? 1f : 0.8f;
            checkerBoard[4 * i] = checkerBoard[4 * i + 1] = checkerBoard[4 * i + 2] = grey;
            checkerBoard[4 * i + 3] = 1f;
        }
        return b;
    }

    /// <summary>
    /// Selects the colormap by name; null is Default.
    /// </summary>
    internal static unsafe int SelectColorMap(NativeTypes.NativeViewState* b, char* name)
    {
        // A null name selects Default (0). Array.IndexOf compares exactly and case-sensitively, so
        // "flow" is not found while "Flow" gives 4.
        int colorMap = name == null ? 0 : Array.IndexOf(ColorMapNames, new string(name));
        if (colorMap < 0)
        {
            // The stored index is left unchanged, so the previous colormap stays selected.
            return E_INVALIDARG;
        }
        *(int*)((nint)b + 16) = colorMap;
        return 0;
    }

    /// <summary>
    /// Zoomed out, the largest mip level 2^L not above 1/zoom that the image has.
    /// </summary>
    internal static unsafe uint SelectMipLevel(NativeTypes.IImageReader* src, double zoom)
    {
        uint level = 0;
        // Climbs while the next level exists and its factor still does not exceed 1 / zoom. For
        // zoom 0.3, 1 / zoom is about 3.33: level 1 (factor 2) passes and level 2 (factor 4)
        // fails, so level 1 is used. Any zoom above 0.5 gives level 0.
        while (level + 1 < (uint)GetLevelCount(src) && Math.Pow(2, level + 1) <= 1 / zoom)
        {
            level++;
        }
        return level;
    }

    /// <summary>
    /// Renders the view, width x height pixels, into dst (BGRA bytes, stride bytes a row). View pixel
    /// (x, y) shows the level's pixel at m (x + 0.5, y + 0.5), through the colormap and over the
    /// checkerboard, or the background outside the level; with grid set, lines mark the level's
    /// pixels once each covers 8 view pixels. A domain start equal to its end takes, for float
    /// elements, the image's range when imageMin is below imageMax, else the colormap's range.
    /// </summary>
    internal static unsafe int RenderView(NativeTypes.NativeViewState* b, NativeTypes.IImageReader* src, uint level, NativeTypes.WarpMatrix* m,
        byte* dst, int width, int height, int stride, double domainStart, double domainEnd, int band,
        NativeTypes.BgraPixel* background, bool grid, double imageMin, double imageMax)
    {
        if (src == null)
        {
            // A null reader, as Compute passes when GetSourceReader gives none, is reported as
            // "There is no image to show."
            return E_POINTER;
        }
        NativeTypes.CImgInfo* info = GetImgInfo(src, level);
        if (info == null)
        {
            return E_INVALIDARG;
        }
        // the part of the level that the view shows
        double* w = (double*)m;
        // Maps the centres of the four corner view pixels through the row-major matrix and keeps
        // their bounding box. Using min and max makes this hold for mirrored transforms too.
        double left = double.MaxValue, top = double.MaxValue, right = double.MinValue, bottom = double.MinValue;
        for (int corner = 0; corner < 4; corner++)
        {
            double x = corner % 2 == 0 ? 0.5 : width - 0.5, y = corner < 2 ? 0.5 : height - 0.5;
            double sx = w[0] * x + w[1] * y + w[2], sy = w[3] * x + w[4] * y + w[5];
            left = Math.Min(left, sx);
            right = Math.Max(right, sx);
            top = Math.Min(top, sy);
            bottom = Math.Max(bottom, sy);
        }
        NativeTypes.CRect region;
        // Clamps the box to the level and rounds outward, so partly covered pixels count. With
        // zoom 2, level 0, SourceRef (10, 0), BitmapRef (0, 0) and width 4, w[0] is 0.5 and w[2]
        // is 10. The centres 0.5 and 3.5 then map to 10.25 and 11.75, so left is 10 and right is
        // 12.
        region.left = (int)Math.Max(0, Math.Min(info->width, Math.Floor(left)));
        region.top = (int)Math.Max(0, Math.Min(info->height, Math.Floor(top)));
        // Right and bottom never fall below left and top, so a view wholly outside the level gives
        // an empty region rather than a negative one.
        region.right = (int)Math.Max(region.left, Math.Min(info->width, Math.Floor(right) + 1));
        region.bottom = (int)Math.Max(region.top, Math.Min(info->height, Math.Floor(bottom) + 1));
        int colorsFormat;
        // The colormap transform decides the pixel format of the colours image.
        GetDestinationFormat((ColorMapTransform*)((nint)b + 12), &colorsFormat, null, 0);
        NativeTypes.CImg* colors = null;
        // A four-band float image, as the loops below read four floats a pixel. Here 5 is the
        // float element code and 3 << 3 the band field.
        NativeTypes.CImg* view = CreateImage(5 | 3 << 3, width, height);
        int hr = view == null ? E_OUTOFMEMORY : 0;
        // An empty region skips ColorRegion, and every view pixel then takes the background.
        if (hr >= 0 && region.right > region.left && region.bottom > region.top)
        {
            colors = CreateImage(colorsFormat, region.right - region.left, region.bottom - region.top);
            hr = colors == null ? E_OUTOFMEMORY : ColorRegion(b, src, level, &region, colors, domainStart, domainEnd, band, imageMin, imageMax);
        }
        if (hr >= 0)
        {
            // the nearest pixel, blended over the checkerboard; the background outside the level
            NativeTypes.AlphaBlendOp blend;
            NativeTypes.AlphaBlendOp.TmpType tmp;
            RGBAFloatCheckerBoardTemplate* checkerBoard = (RGBAFloatCheckerBoardTemplate*)((nint)b + 768);
            // This separate copy of the colour lets BlendPixels read it while writing the blended
            // result into the view pixel.
            float* color = stackalloc float[4];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Nearest neighbour: the level pixel whose cell holds the view pixel's centre.
                    // The mapping is the same as for the corners, so a centre inside the level
                    // always falls inside the region.
                    double sx = Math.Floor(w[0] * (x + 0.5) + w[1] * (y + 0.5) + w[2]), sy = Math.Floor(w[3] * (x + 0.5) + w[4] * (y + 0.5) + w[5]);
                    bool inside = sx >= region.left && sx < region.right && sy >= region.top && sy < region.bottom;
                    // colors starts at the region's corner, hence the offsets. Outside the level
                    // the background's BGRA bytes are used.
                    byte* from = inside ? BytePixelPointer(colors, (int)sx - region.left, (int)sy - region.top) : (byte*)background;
                    float* pixel = (float*)FloatPixelPointer(view, x, y);
                    for (int c = 0; c < 4; c++)
                    {
                        color[c] = pixel[c] = from[c] / 255f;
                    }
                    // Only pixels from the level are blended over the checkerboard. Background
                    // pixels keep the background colour as given.
                    if (inside)
                    {
                        // the checkerboard's rows are spans of up to 1024 pixels
                        BlendPixels(&blend, color, CheckerBoardPixel(checkerBoard, x & ~1023, y) + (x & 1023) * 4, pixel, null, &tmp);
                    }
                }
            }
            // 1 / |w[0]| is how many view pixels one level pixel spans across. At zoom 16 on level
            // 0 that is 16, so the grid is drawn; at zoom 4 it is 4, so it is not.
            // ApplyDrawPixelGrid uses this one scale for both axes, matching ComputeWarpMatrix,
            // which sets e[0] and e[4] alike.
            if (grid && 1 / Math.Abs(w[0]) >= 8)
            {
                // Writes the current scale and origins into the view state's grid block, replacing
                // the previous render's values, before the task is created from it.
                DrawPixelGridTransform* gridTransform = (DrawPixelGridTransform*)((nint)b + 48);
                *(double*)((nint)gridTransform + 24) = w[0];
                *(double*)((nint)gridTransform + 32) = w[2];
                *(double*)((nint)gridTransform + 40) = w[5];
                NativeTypes.ITaskState* task;
                hr = CreateDrawPixelGridTask(gridTransform, &task);
                if (hr >= 0)
                {
                    NativeTypes.CRect all = new NativeTypes.CRect { right = width, bottom = height };
                    // The view is both source and destination, so ApplyDrawPixelGrid skips the
                    // copy and changes only border pixels.
                    hr = ApplyDrawPixelGrid((DrawPixelGridTransform*)task, view, &all, view);
                    // The task is freed whether or not drawing succeeded.
                    Free(task);
                }
            }
        }
        // This runs only on success, so a failure leaves dst as it was. Rows are stride bytes
        // apart, so a view narrower than the buffer leaves the rest of each row untouched. The
        // long product keeps y * stride from overflowing an int.
        for (int y = 0; y < height && hr >= 0; y++)
        {
            float* pixel = (float*)FloatPixelPointer(view, 0, y);
            for (int i = 0; i < width * 4; i++)
            {
                dst[(long)y * stride + i] = ToByte(pixel[i]);
            }
        }
        // DeleteImage ignores null, so this cleanup covers every path, including an empty region
        // or a failed allocation.
        DeleteImage(colors);
        DeleteImage(view);
        return hr;
    }

    // The colours of the level's region: band select when the colormap takes one band and the image
    // has more, then scale and offset to 0..1 unless the colormap takes the image as it is, then
    // the colormap.
    private static unsafe int ColorRegion(NativeTypes.NativeViewState* b, NativeTypes.IImageReader* src, uint level, NativeTypes.CRect* region,
        NativeTypes.CImg* colors, double domainStart, double domainEnd, int band, double imageMin, double imageMax)
    {
        // This is the index SelectColorMap stored, and every dispatcher below switches on it.
        int colorMap = *(int*)((nint)b + 16);
        // Every colormap shares one data block at offset 96. ConstructViewState fills it only with
        // the flow wheel.
        void* colorMapData = (void*)((nint)b + 96);
        int sourceFormat = GetImgInfo(src, level)->format;
        int width = region->right - region->left, height = region->bottom - region->top;
        NativeTypes.CImg* image = CreateImage(sourceFormat, width, height);
        NativeTypes.CImg* next = null;
        // Reads just the region of the level into an image of the level's own format, sized to the
        // region.
        int hr = image == null ? E_OUTOFMEMORY : ReadRegion(src, region, image, level);
        // A single band is picked only when the colormap rejects the image as it is and there is
        // more than one band to choose from.
        if (hr >= 0 && !CanHandleFormat(colorMap, colorMapData, &image->info) && BandCount(&image->info) > 1)
        {
            BandSelectTransform* bandSelect = (BandSelectTransform*)b;
            SetBand(bandSelect, band, true);
            int selectedFormat;
            GetDestinationFormat(bandSelect, &selectedFormat, &sourceFormat, 1);
            next = CreateImage(selectedFormat, width, height);
            hr = next == null ? E_OUTOFMEMORY : ApplyBandSelect(bandSelect, next, region, image);
            // The multi-band image is freed and replaced. If the allocation failed, image becomes
            // null, but hr already holds the error, so no later step touches it.
            DeleteImage(image);
            image = next;
        }
        // If the colormap still cannot take the image after band select, the result is E_NOTIMPL.
        if (hr >= 0 && !CanHandleFormat(colorMap, colorMapData, &image->info))
        {
            hr = E_NOTIMPL;
        }
        // Rescaling is skipped when the colormap takes the elements as they are.
        if (hr >= 0 && !IsCompatible(colorMap, colorMapData, &image->info))
        {
            int element = sourceFormat & 7;
            double start = domainStart, end = domainEnd;
            // An empty domain means automatic. Float elements (codes 5 and up) use the image's own
            // range when it is a real range, such as -2 to 6. Anything else falls back to the
            // colormap's MinOffset and Scale.
            if (start == end && element >= 5 && imageMin < imageMax)
            {
                start = imageMin;
                end = imageMax;
            }
            else if (start == end)
            {
                start = MinOffset(colorMap, colorMapData, element);
                end = Scale(colorMap, colorMapData, element);
            }
            // ApplyScaleOffset's source holds the elements normalised (bytes / 255, 16 bits / 65535),
            // signed ones get a bias of 0.5, and its offset is in elements.
            double unit = element < 2 ? 255 : element < 4 ? 65535 : 1;
            double bias = element == 1 || element == 3 ? 0.5 : 0;
            // Fills the scale-offset block at offset 24: scale at +4, offset at +8, source format
            // at +12 and band count at +16. A float domain of -2 to 6 stores 0.125 and 0.25, which
            // take -2 to 0 and 6 to 1. Bytes with domain 50 to 100 store 5.1 and -255.
            ScaleOffsetTransform* scaleOffset = (ScaleOffsetTransform*)((nint)b + 24);
            *(float*)((nint)scaleOffset + 4) = (float)(unit / (end - start));
            *(float*)((nint)scaleOffset + 8) = (float)((-start / (end - start) - bias) * unit);
            *(int*)((nint)scaleOffset + 12) = sourceFormat;
            *(int*)((nint)scaleOffset + 16) = BandCount(&image->info);
            NativeTypes.ITaskState* task;
            // If the task cannot be created, the image stays unscaled and the error carries
            // through to the end of the method.
            hr = CreateScaleOffsetTask(scaleOffset, &task);
            if (hr >= 0)
            {
                int floatFormat;
                // The task reports the float format it works in. The image is converted to that
                // format first and then scaled in place.
                GetSourceFormat((ScaleOffsetTransform*)task, &floatFormat, 0, 0);
                next = CreateImage(floatFormat, width, height);
                hr = next == null ? E_OUTOFMEMORY : ConvertImage(next, image, false);
                if (hr >= 0)
                {
                    hr = ApplyScaleOffset((ScaleOffsetTransform*)task, next, region, next);
                }
                Free(task);
                DeleteImage(image);
                image = next;
            }
        }
        if (hr >= 0)
        {
            // The colormap transform at offset 12 takes the final band count at its +8.
            ColorMapTransform* colorMapTransform = (ColorMapTransform*)((nint)b + 12);
            *(int*)((nint)colorMapTransform + 8) = BandCount(&image->info);
            // opaque, for the colormaps that write no alpha
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    BytePixelPointer(colors, x, y)[3] = 255;
                }
            }
            hr = ApplyColorMap(colorMapTransform, colorMapData, (NativeTypes.RgbaByteImage*)colors, image);
        }
        // Frees the working image on every path. colors belongs to RenderView, which frees it.
        DeleteImage(image);
        return hr;
    }

    /// <summary>
    /// Destroys and then deletes, the same two steps the handle classes' Release methods take. Null
    /// is ignored.
    /// </summary>
    internal static unsafe void DeleteImage(NativeTypes.CImg* image)
    {
        if (image != null)
        {
            DestroyImage((NativeTypes.IImageReaderWriter*)image);
            delete(image);
        }
    }

    private static byte ToByte(float value)
    {
        // Clamps to 0..1 and rounds to nearest. For example, 0.5 gives 127.5 + 0.5 = 128 and 1.2
        // gives 255. NaN fails value > 0 and gives 0.
        return value > 0 ? value < 1 ? (byte)(value * 255f + 0.5f) : (byte)255 : (byte)0;
    }

    internal static unsafe int ApplyBandSelect(BandSelectTransform* b, NativeTypes.CImg* pimgDst, NativeTypes.CRect* rctDst, NativeTypes.CImg* src)
    {
        // Only the band index that SetBand stored at +4 is used; the rectangle is not read.
        return ExtractBand(pimgDst, src, *(int*)((nint)b + 4));
    }

    internal static unsafe int ApplyColorMap(ColorMapTransform* b, void* colorMap, NativeTypes.RgbaByteImage* dst, NativeTypes.CImg* src)
    {
        // The index at +4 of the transform is the state's offset 16, set by SelectColorMap. The
        // case order matches ColorMapNames, and the four dispatchers below follow it too. A new
        // colormap needs the same slot in the array and in all five switches. Any index other than
        // 0 to 9 takes MatlabJet.
        switch (*(int*)((nint)b + 4))
        {
            case 0: return ApplyColors((DefaultColorMap*)colorMap, src, dst);
            case 1: return ApplyColors((UVColorMap*)colorMap, src, dst);
            case 2: return ApplyColors((YUVColorMap*)colorMap, src, dst);
            case 3: return ApplyColors((YVUColorMap*)colorMap, src, dst);
            case 4: return ApplyFlowColors((FlowColorMap*)colorMap, src, dst);
            case 5: return ApplyColors((FirstThreeBGRColorMap*)colorMap, src, dst);
            case 6: return ApplyColors((RedGreenColorMap*)colorMap, src, dst);
            case 7: return ApplyColors((RGBFlippedColorMap*)colorMap, src, dst);
            case 8: return ApplyColors((RGBAFlippedColorMap*)colorMap, src, dst);
            case 9: return ApplyColors((NullColorMap*)colorMap, src, dst);
            default: return ApplyColors((MatlabJetColorMap*)colorMap, src, dst);
        }
    }

    private static unsafe bool CanHandleFormat(int colorMap, void* p, NativeTypes.CImgInfo* info)
    {
        switch (colorMap)
        {
            case 0: return CanHandleFormat((DefaultColorMap*)p, info);
            case 1: return CanHandleFormat((UVColorMap*)p, info);
            case 2: return CanHandleFormat((YUVColorMap*)p, info);
            case 3: return CanHandleFormat((YVUColorMap*)p, info);
            case 4: return CanHandleFormat((FlowColorMap*)p, info);
            case 5: return CanHandleFormat((FirstThreeBGRColorMap*)p, info);
            case 6: return CanHandleFormat((RedGreenColorMap*)p, info);
            case 7: return CanHandleFormat((RGBFlippedColorMap*)p, info);
            case 8: return CanHandleFormat((RGBAFlippedColorMap*)p, info);
            case 9: return CanHandleFormat((NullColorMap*)p, info);
            default: return CanHandleFormat((MatlabJetColorMap*)p, info);
        }
    }

    private static unsafe bool IsCompatible(int colorMap, void* p, NativeTypes.CImgInfo* info)
    {
        switch (colorMap)
        {
            case 0: return IsCompatible((DefaultColorMap*)p, info);
            case 1: return IsCompatible((UVColorMap*)p, info);
            case 2: return IsCompatible((YUVColorMap*)p, info);
            case 3: return IsCompatible((YVUColorMap*)p, info);
            case 4: return IsCompatible((FlowColorMap*)p, info);
            case 5: return IsCompatible((FirstThreeBGRColorMap*)p, info);
            case 6: return IsCompatible((RedGreenColorMap*)p, info);
            case 7: return IsCompatible((RGBFlippedColorMap*)p, info);
            case 8: return IsCompatible((RGBAFlippedColorMap*)p, info);
            case 9: return IsCompatible((NullColorMap*)p, info);
            default: return IsCompatible((MatlabJetColorMap*)p, info);
        }
    }

    private static unsafe double MinOffset(int colorMap, void* p, int elementFormat)
    {
        switch (colorMap)
        {
            case 0: return MinOffset((DefaultColorMap*)p, elementFormat);
            case 1: return MinOffset((UVColorMap*)p, elementFormat);
            case 2: return MinOffset((YUVColorMap*)p, elementFormat);
            case 3: return MinOffset((YVUColorMap*)p, elementFormat);
            case 4: return MinOffset((FlowColorMap*)p, elementFormat);
            case 5: return MinOffset((FirstThreeBGRColorMap*)p, elementFormat);
            case 6: return MinOffset((RedGreenColorMap*)p, elementFormat);
            case 7: return MinOffset((RGBFlippedColorMap*)p, elementFormat);
            case 8: return MinOffset((RGBAFlippedColorMap*)p, elementFormat);
            case 9: return MinOffset((NullColorMap*)p, elementFormat);
            default: return MinOffset((MatlabJetColorMap*)p, elementFormat);
        }
    }

    private static unsafe double Scale(int colorMap, void* p, int elementFormat)
    {
        switch (colorMap)
        {
            case 0: return Scale((DefaultColorMap*)p, elementFormat);
            case 1: return Scale((UVColorMap*)p, elementFormat);
            case 2: return Scale((YUVColorMap*)p, elementFormat);
            case 3: return Scale((YVUColorMap*)p, elementFormat);
            case 4: return Scale((FlowColorMap*)p, elementFormat);
            case 5: return Scale((FirstThreeBGRColorMap*)p, elementFormat);
            case 6: return Scale((RedGreenColorMap*)p, elementFormat);
            case 7: return Scale((RGBFlippedColorMap*)p, elementFormat);
            case 8: return Scale((RGBAFlippedColorMap*)p, elementFormat);
            case 9: return Scale((NullColorMap*)p, elementFormat);
            default: return Scale((MatlabJetColorMap*)p, elementFormat);
        }
    }

    // Bands 0, 1, 2 are Y, U, V.
    internal static unsafe int ApplyColors(UVColorMap* b, NativeTypes.CImg* src, NativeTypes.RgbaByteImage* dst)
    {
        // There is no luma band, so Y is fixed at 128 and bands 0 and 1 give U and V.
        return ApplyYuvColors(src, dst, -1, 0, 1);
    }

    internal static unsafe int ApplyColors(YUVColorMap* b, NativeTypes.CImg* src, NativeTypes.RgbaByteImage* dst)
    {
        return ApplyYuvColors(src, dst, 0, 1, 2);
    }

    internal static unsafe int ApplyColors(YVUColorMap* b, NativeTypes.CImg* src, NativeTypes.RgbaByteImage* dst)
    {
        // This is YUV with the U and V bands swapped.
        return ApplyYuvColors(src, dst, 0, 2, 1);
    }

    internal static unsafe int ApplyColors(FirstThreeBGRColorMap* b, NativeTypes.CImg* src, NativeTypes.RgbaByteImage* dst)
    {
        return ApplyBandColors(src, dst, 0, 1, 2);
    }

    internal static unsafe int ApplyColors(RedGreenColorMap* b, NativeTypes.CImg* src, NativeTypes.RgbaByteImage* dst)
    {
        // Blue stays 0, green comes from band 1 and red from band 0.
        return ApplyBandColors(src, dst, -1, 1, 0);
    }

    internal static unsafe int ApplyColors(RGBFlippedColorMap* b, NativeTypes.CImg* src, NativeTypes.RgbaByteImage* dst)
    {
        // Band 0 goes to red and band 2 to blue, the reverse of FirstThreeBGR.
        return ApplyBandColors(src, dst, 2, 1, 0);
    }

    internal static unsafe int ApplyColors(RGBAFlippedColorMap* b, NativeTypes.CImg* src, NativeTypes.RgbaByteImage* dst)
    {
        // Converts straight into the byte destination, then swaps each pixel's bytes 0 and 2. A
        // failed conversion skips the swap.
        int hr = ConvertImage((NativeTypes.CImg*)dst, src, false);
        for (int y = 0; y < ImageHeight(src) && hr >= 0; y++)
        {
            for (int x = 0; x < ImageWidth(src); x++)
            {
                byte* pixel = BytePixelPointer((NativeTypes.CImg*)dst, x, y);
                byte blue = pixel[0];
                pixel[0] = pixel[2];
                pixel[2] = blue;
            }
        }
        return hr;
    }

    // Of a float image: bands blue, green and red as B, G, R (a band the image lacks, or -1, is 0).
    private static unsafe int ApplyBandColors(NativeTypes.CImg* src, NativeTypes.RgbaByteImage* dst, int blue, int green, int red)
    {
        int bands = BandCount(&src->info);
        int* channels = stackalloc int[3] { blue, green, red };
        for (int y = 0; y < ImageHeight(src); y++)
        {
            for (int x = 0; x < ImageWidth(src); x++)
            {
                float* pixel = (float*)FloatPixelPointer(src, x, y);
                byte* color = BytePixelPointer((NativeTypes.CImg*)dst, x, y);
                for (int c = 0; c < 3; c++)
                {
                    // Under FirstThreeBGR a one-band image has only channel 0 in range, so it
                    // shows in shades of blue.
                    color[c] = channels[c] >= 0 && channels[c] < bands ? ToByte(pixel[channels[c]]) : (byte)0;
                }
                // Alpha is set here, so these colormaps give opaque pixels.
                color[3] = 255;
            }
        }
        return 0;
    }

    // Of a float image: bands luma, blueDifference and redDifference as Y, U, V; luma -1 is mid grey.
    private static unsafe int ApplyYuvColors(NativeTypes.CImg* src, NativeTypes.RgbaByteImage* dst, int luma, int blueDifference, int redDifference)
    {
        for (int y = 0; y < ImageHeight(src); y++)
        {
            for (int x = 0; x < ImageWidth(src); x++)
            {
                float* pixel = (float*)FloatPixelPointer(src, x, y);
                // ToByte clamps and rounds each band before the conversion.
                YuvToBgra(luma < 0 ? (byte)128 : ToByte(pixel[luma]), ToByte(pixel[blueDifference]), ToByte(pixel[redDifference]),
                    (NativeTypes.BgraPixel*)BytePixelPointer((NativeTypes.CImg*)dst, x, y));
            }
        }
        return 0;
    }

    /// <summary>
    /// Blends the grid's colour into the view pixels on the borders of the source pixels.
    /// </summary>
    internal static unsafe int ApplyDrawPixelGrid(DrawPixelGridTransform* b, NativeTypes.CImg* pimgDst, NativeTypes.CRect* rctDst, NativeTypes.CImg* src)
    {
        double scale = *(double*)((nint)b + 24), originX = *(double*)((nint)b + 32), originY = *(double*)((nint)b + 40);
        for (int y = rctDst->top; y < rctDst->bottom; y++)
        {
            // A row lies on a border when the floor of the level coordinate differs between its
            // two edges. With scale 0.125 and origin 0, row 8 spans 0.94 to 1.06 and is a border,
            // while row 9 is not. Lines therefore fall every 8 rows.
            bool rowBorder = Math.Floor(originY + scale * (y + 0.5)) != Math.Floor(originY + scale * (y - 0.5));
            for (int x = rctDst->left; x < rctDst->right; x++)
            {
                bool border = rowBorder || Math.Floor(originX + scale * (x + 0.5)) != Math.Floor(originX + scale * (x - 0.5));
                float* from = (float*)FloatPixelPointer(src, x, y), to = (float*)FloatPixelPointer(pimgDst, x, y);
                if (border)
                {
                    // Blends the colour at +8, weighted by the value at +4, into the pixel.
                    BlendOverlay((NativeTypes.RgbaFloatPixel*)to, (NativeTypes.RgbaFloatPixel*)from, (NativeTypes.RgbaFloatColor*)((nint)b + 8), *(float*)((nint)b + 4));
                }
                else if (to != from)
                {
                    // Copies 16 bytes, one four-float pixel, and only when writing to a different
                    // image.
                    Buffer.MemoryCopy(from, to, 16, 16);
                }
            }
        }
        return 0;
    }

    internal static unsafe ScaleOffsetTransform* CopyScaleOffsetTransform(ScaleOffsetTransform* memory, ScaleOffsetTransform* b)
    {
        // 20 bytes covers every field up to the band count at +16 that ColorRegion fills.
        Buffer.MemoryCopy(b, memory, 20, 20);
        return memory;
    }

    internal static unsafe DrawPixelGridTransform* CopyDrawPixelGridTransform(DrawPixelGridTransform* memory, DrawPixelGridTransform* b)
    {
        // 48 bytes covers every field up to the y origin at +40 that RenderView fills.
        Buffer.MemoryCopy(b, memory, 48, 48);
        return memory;
    }

    /// <summary>
    /// The ImageSequenceNative constructor: count frames, each an empty CImgInCache.
    /// </summary>
    internal static unsafe NativeTypes.ImageSequenceNative* ConstructImageSequence(NativeTypes.ImageSequenceNative* b, uint count)
    {
        // One allocation holds every frame. If it fails, the count is stored as 0, so gtr, gts and
        // the loop below see no frames.
        NativeTypes.CImgInCache* frames = (NativeTypes.CImgInCache*)Allocate(count * (uint)sizeof(NativeTypes.CImgInCache));
        *(uint*)b = frames == null ? 0 : count;
        *(NativeTypes.CImgInCache**)((nint)b + 8) = frames;
        for (uint i = 0; i < gtr(b); i++)
        {
            gtn(frames + i);
        }
        return b;
    }

    /// <summary>
    /// The ImageSequenceNative destructor: frees the frames.
    /// </summary>
    internal static unsafe void gts(NativeTypes.ImageSequenceNative* b)
    {
        for (uint i = 0; i < gtr(b); i++)
        {
            // Frames are destroyed one by one but not deleted, since they live in the single array
            // freed next.
            DestroyImage((NativeTypes.IImageReaderWriter*)gtp(b, i));
        }
        Free(*(void**)((nint)b + 8));
    }

    /// <summary>
    /// The number of frames.
    /// </summary>
    internal static unsafe uint gtr(NativeTypes.ImageSequenceNative* b)
    {
        // The count is the uint at offset 0, and the frame array pointer sits at offset 8.
        return *(uint*)b;
    }

    /// <summary>
    /// Frame i.
    /// </summary>
    internal static unsafe NativeTypes.CImgInCache* gtp(NativeTypes.ImageSequenceNative* b, uint i)
    {
        // Indexes the frame array directly, so callers keep i below gtr(b).
        return *(NativeTypes.CImgInCache**)((nint)b + 8) + i;
    }
}
