using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using msclr.interop;

namespace Microsoft.Research.NativeImage
{
    public partial class NativeImageView
    {
        // the size of the view last computed, at most that of the pixel buffer
        private int viewWidth_;
        private int viewHeight_;

        /// <summary>
        /// A view with no source; SetSource gives it one.
        /// </summary>
        public unsafe NativeImageView()
        {
            this.view_ = new ImageViewStateHandle();
            NativeTypes.NativeViewState* state = (NativeTypes.NativeViewState*)Module1.@new((uint)sizeof(NativeTypes.NativeViewState));
            this.view_.Reset(state != null ? Module1.ConstructViewState(state) : null);
            this.fileMapping_ = (void*)new IntPtr(-1);
        }

        /// <summary>
        /// Width of the view last computed; Bitmap may be wider.
        /// </summary>
        public int Width
        {
            get { return this.viewWidth_; }
        }

        /// <summary>
        /// Height of the view last computed; Bitmap may be taller.
        /// </summary>
        public int Height
        {
            get { return this.viewHeight_; }
        }

        // 128^(Scale/100)
        private double Zoom
        {
            get { return Math.Pow(128.0, this.scale_ / 100.0); }
        }

        /// <summary>
        /// Computes the view, width x height pixels, into Bitmap when it is out of date; Flip shows it.
        /// On failure returns false and sets LastError.
        /// </summary>
        public unsafe bool Compute(int width, int height)
        {
            int hr = 0;
            if (this.bitmap_ == null || width > this.width_ || height > this.height_)
            {
                // a larger pixel buffer, in shared memory that the bitmap shows
                int bufferWidth = Math.Max(width, this.width_), bufferHeight = Math.Max(height, this.height_);
                this.bitmap_ = null;
                if (this.sharedMemory_ != null)
                {
                    Native.UnmapViewOfFile(this.sharedMemory_);
                    this.sharedMemory_ = null;
                }
                if (this.fileMapping_ != (void*)new IntPtr(-1))
                {
                    Native.CloseHandle(this.fileMapping_);
                    this.fileMapping_ = (void*)new IntPtr(-1);
                }
                uint size = (uint)(bufferWidth * bufferHeight * 4);
                void* fileMapping = Native.CreateFileMapping((void*)new IntPtr(-1), null, Native.PAGE_READWRITE, 0, size, null);
                if (fileMapping != null)
                {
                    this.fileMapping_ = fileMapping;
                    this.sharedMemory_ = Native.MapViewOfFile(fileMapping, Native.FILE_MAP_ALL_ACCESS, 0, 0, (UIntPtr)size);
                }
                if (this.sharedMemory_ == null)
                {
                    hr = NativeImageHelpers.HRFromLastWin32Error();
                }
                else
                {
                    this.bitmap_ = (InteropBitmap)Imaging.CreateBitmapSourceFromMemorySection(new IntPtr(fileMapping), bufferWidth, bufferHeight, PixelFormats.Bgra32, bufferWidth * 4, 0);
                    this.width_ = bufferWidth;
                    this.height_ = bufferHeight;
                    this.isDirty_ = true;
                }
            }
            if (width != this.viewWidth_ || height != this.viewHeight_)
            {
                this.isDirty_ = true;
            }
            if (hr >= 0 && this.isDirty_)
            {
                this.viewWidth_ = width;
                this.viewHeight_ = height;
                using (marshal_context context = new marshal_context())
                {
                    hr = Module1.SelectColorMap(this.view_.Get(), context.marshal_as(this.colorMapName_));
                }
                NativeTypes.IImageReader* reader = GetSourceReader();
                NativeImageBase source = this.sourceImage_;
                bool range = source != null && source.HasMinMaxElementValue;
                uint level = reader == null ? 0 : Module1.SelectMipLevel(reader, Zoom);
                NativeTypes.WarpMatrix m = default(NativeTypes.WarpMatrix);
                double* e = (double*)&m;
                e[0] = e[4] = e[8] = 1;
                ComputeWarpMatrix(&m, level);
                byte* background = stackalloc byte[4] { this.backgroundColor_.B, this.backgroundColor_.G, this.backgroundColor_.R, this.backgroundColor_.A };
                if (hr >= 0)
                {
                    hr = Module1.RenderView(this.view_.Get(), reader, level, &m, (byte*)this.sharedMemory_, width, height, this.width_ * 4,
                        this.colorMapDomainStart_, this.colorMapDomainEnd_, this.colorMapSelectedBand_, (NativeTypes.BgraPixel*)background,
                        this.gridEnabled_, range ? source.MinElementValue : 0, range ? source.MaxElementValue : 0);
                }
            }
            if (hr < 0)
            {
                LastError = NativeImageHelpers.HRToString(hr, false);
                return false;
            }
            this.isDirty_ = false;
            return true;
        }

        /// <summary>
        /// Shows the view last computed in Bitmap. On failure returns false and sets LastError.
        /// </summary>
        public bool Flip()
        {
            if (this.bitmap_ == null)
            {
                LastError = NativeImageHelpers.HRToString(Module1.E_POINTER, false);
                return false;
            }
            this.bitmap_.Invalidate();
            return true;
        }

        /// <summary>
        /// Shows the source from its top left corner, unscaled.
        /// </summary>
        private void SetDefaultTransformParameters()
        {
            this.BitmapRef = new Point(0, 0);
            this.SourceRef = new Point(0, 0);
            this.Scale = 0;
        }

        /// <summary>
        /// The inverse view transformation at mip level level:
        /// source = (SourceRef + (view - BitmapRef) / zoom) / 2^level.
        /// m is assumed to be already initialized to contain an identity matrix.
        /// </summary>
        unsafe private void ComputeWarpMatrix(NativeTypes.WarpMatrix* m, uint level)
        {
            double zoom = Zoom;
            double toLevel = Math.Pow(2, -(double)level);
            double* e = (double*)m;
            e[0] = e[4] = toLevel / zoom;
            e[2] = (this.sourceRef_.X - this.bitmapRef_.X / zoom) * toLevel;
            e[5] = (this.sourceRef_.Y - this.bitmapRef_.Y / zoom) * toLevel;
        }
    }
}
