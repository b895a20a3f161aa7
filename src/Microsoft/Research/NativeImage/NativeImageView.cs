using System;
using System.Linq;
using System.Windows.Media;
using System.Windows;
using System.Windows.Interop;

namespace Microsoft.Research.NativeImage
{
    /// <summary>
    /// A view (potentially partial) of a NativeImage instance.
    /// Exposes a WPF-displayable Bitmap object.
    /// </summary>
    public partial class NativeImageView : IDisposable
    {
        // indicates that parameters changed and the view needs to be recomputed
        private bool isDirty_;

        // The source image (which may be shared with other views) from which this view is reconstructed
        private NativeImageBase sourceImage_;

        //
        // Natively allocated objects
        //

        // Holds the RGBA colors of the recomputed view, which are then displayed to the user
        private unsafe void* fileMapping_;
        /// <summary>
        /// Address of the mapped view of fileMapping_; null means nothing is mapped, so the unmap
        /// step is skipped.
        /// </summary>
        private unsafe void* sharedMemory_;

        // View reconstructing some image (may be partial view).
        // Applies view transformation and color mapping to the source image.
        private readonly ImageViewStateHandle view_;

        // WPF object wrapping the fileMapping_.
        // Allows displaying the view to the user.
        // The size of bitmap_ determines the current size of this view.
        private InteropBitmap bitmap_;

        // intrinsic size of the pixel buffer (in pixels)
        private int width_; 
        private int height_;


        // 
        // View reconstruction parameters
        //

        // colormap used to generate the view
        private string colorMapName_;
        // the background color of the view
        private Color backgroundColor_ = Colors.Black;
        // two reference points in the compared image and the source image which are fixed during view transformations (scales/zooming)
        // i.e. the reference points remain in the exact same location after the transformation
        private Point bitmapRef_;
        /// <summary>
        /// Paired with bitmapRef_: the source point sourceRef_ is drawn at bitmapRef_ in the view,
        /// so zooming around a fixed point means changing scale_ while keeping both points.
        /// </summary>
        private Point sourceRef_;
        // domain to map to the colormap
        private double colorMapDomainStart_ = 0.0; // used only when the range is 2D
        private double colorMapDomainEnd_ = 0.0; // used only when the range is 2D
        /// <summary>
        /// Band and domain are compared by value in their setters, so setting the same value again
        /// does not force a recompute.
        /// </summary>
        private Int32 colorMapSelectedBand_ = 0; // used only when the range is 2D
        // scale > 0 is a zoom in, scale < 0 is a zoom out
        private double scale_ = 1;
        // whether to draw grid lines
        private unsafe bool gridEnabled_;

        /// <summary>
        /// Sets the source image whose view will be computed.
        /// </summary>
        /// <param name="source">The source image whose view will be generated.
        /// It may be of an arbitrary dimensions or rectangle and will be adjusted to match the generated view.</param>
        public void SetSource(NativeImageBase source)
        {
            // Compared by reference, so passing the same instance again does not mark the view
            // dirty, but the transform parameters are still reset below.
            if (source != this.sourceImage_)
            {
                this.isDirty_ = true;
            }
            this.sourceImage_ = source;
            // Runs even when the source is unchanged, so calling SetSource with the current image
            // discards any zoom and scroll the user set.
            SetDefaultTransformParameters();
        }

        /// <summary>
        /// Gets the source image from which the view was generated.
        /// </summary>
        /// <returns>Source image.</returns>
        public NativeImageBase GetSource()
        {
            return sourceImage_;
        }

        /// <summary>
        /// Marks the view as out-of-date, forcing it to be recomputed next time it is needed.
        /// </summary>
        public void MarkAsDirty()
        {
            this.isDirty_ = true;
        }

        /// <summary>
        /// Releases all native resources associated with this view.
        /// </summary>
        ~NativeImageView()
        {
            // The finalizer releases only native resources; view_ is disposed only on the explicit
            // Dispose path.
            ReleaseNativeResources();
        }

        /// <summary>
        /// Last error message from any attempted compute/flip action.
        /// </summary>
        public string LastError
        {
            get;
            set;
        }

        /// <summary>
        /// Bitmap containing the resulting view. Actual view size may be smaller
        /// that that of the bitmap, so retrieve the desired size of the view using
        /// the Width and Height properties and display it appropriately.
        /// </summary>
        public InteropBitmap Bitmap
        {
            get { return this.bitmap_; }
        }

        /// <summary>
        /// The view transformation and color mapping parameters for this view.
        /// </summary>
        public NativeImageViewState State
        {
            get
            {
                NativeImageViewState result = new NativeImageViewState();
                result.BitmapRef = this.bitmapRef_;
                result.SourceRef = this.sourceRef_;
                result.Scale = this.scale_;
                
                return result;
            }
            set
            {
                // A null state is ignored rather than resetting the view, so the current transform
                // stays in place.
                if (value == null)
                {
                    return;
                }
                // Going through the properties rather than the fields lets each one set isDirty_
                // only if its value actually changed.
                this.BitmapRef = value.BitmapRef;
                this.SourceRef = value.SourceRef;
                double newScale = value.Scale;
                if (this.scale_ != newScale)
                {
                    isDirty_ = true;
                }
                this.scale_ = newScale;
            }
        }

        /// <summary>
        /// Gets or sets the name of the colormap to use when generating the view.
        /// </summary>
        public string ColorMapName
        {
            get { return this.colorMapName_; }
            set
            {
                if (this.colorMapName_ != null && value == null)
                {
                    this.isDirty_ = true;
                }
                if (this.colorMapName_ == null && value != null)
                {
                    this.isDirty_ = true;
                }
                if (this.colorMapName_ != null && value != null &&
                    !this.colorMapName_.Equals(value))
                {
                    this.isDirty_ = true;
                }
                this.colorMapName_ = value;
            }
        }

        /// <summary>
        /// Gets or sets the start of the domain to use when mapping values using the colormap (used when the source range is 2D).
        /// </summary>
        public double ColorMapDomainStart
        {
            get { return this.colorMapDomainStart_; }
            set
            {
                if (this.colorMapDomainStart_ != value)
                {
                    this.isDirty_ = true;
                }
                this.colorMapDomainStart_ = value;
            }
        }

        /// <summary>
        /// Gets or sets the end of the domain to use when mapping values using the colormap (used when the source range is 2D).
        /// </summary>
        public double ColorMapDomainEnd
        {
            get { return this.colorMapDomainEnd_; }
            set
            {
                if (this.colorMapDomainEnd_ != value)
                {
                    this.isDirty_ = true;
                }
                this.colorMapDomainEnd_ = value;
            }
        }

        /// <summary>
        /// Gets or sets the selected band to show in the range when the image is 2D
        /// </summary>
        public Int32 ColorMapSelectedBand
        {
            get { return this.colorMapSelectedBand_; }
            set
            {
                if (this.colorMapSelectedBand_ != value)
                {
                    this.isDirty_ = true;
                }
                this.colorMapSelectedBand_ = value;
            }
        }

        /// <summary>
        /// The background color of the resulting view.
        /// </summary>
        public Color BackgroundColor
        {
            get { return this.backgroundColor_; }
            set
            {
                // Color.Equals compares the channel values, so assigning an equal colour does not
                // trigger a recompute.
                if (!this.backgroundColor_.Equals(value))
                {
                    this.isDirty_ = true;
                }
                this.backgroundColor_ = value;
            }
        }

        /// <summary>
        /// The view (valid only when Compute was last successful) transformation (zooming and scrolling)
        /// is defined as one point in the source image which is displayed in another specified point in the view.
        /// This property specifies the location of this point in the view coordinates, e.g. 40,60.
        /// </summary>
        public Point BitmapRef
        {
            get { return this.bitmapRef_; }
            set
            {
                if (!this.bitmapRef_.Equals(value))
                {
                    this.isDirty_ = true;
                }
                this.bitmapRef_ = value;
            }
        }

        /// <summary>
        /// The view transformation mapping this point from the source image to its BitmapRef location in the resulting bitmap (see details for BitmapRef).
        /// coordinates.
        /// </summary>
        public Point SourceRef
        {
            get { return this.sourceRef_; }
            set
            {
                if (!this.sourceRef_.Equals(value))
                {
                    this.isDirty_ = true;
                }
                this.sourceRef_ = value;
            }
        }

        /// <summary>
        /// Scale > 0 is a zoom in, scale < 0 is a zoom out (np from -100 to 100, 0 is no scaling, 100 is an expansion to x128, -100 is a shrink to x128).
        /// </summary>
        public double Scale
        {
            get { return this.scale_; }
            set
            {
                if (this.scale_ != value)
                {
                    this.isDirty_ = true;
                }
                this.scale_ = value;
            }
        }

        /// <summary>
        /// Width of the native pixel buffer used for presenting the view.
        /// </summary>
        public int PixelWidth
        {
            get { return this.width_; }
        }

        /// <summary>
        /// Height of the native pixel buffer used for presenting the view.
        /// </summary>
        public int PixelHeight
        {
            get { return this.height_; }
        }

        /// <summary>
        /// Whether to show a grid over the image as it is magnified beyond some threshold.
        /// </summary>
        public unsafe bool GridEnabled
        {
            get
            {
                return gridEnabled_;
            }
            set
            {
                if (gridEnabled_ != value)
                {
                    isDirty_ = true;
                }
                gridEnabled_ = value;
            }
        }

        /// <summary>
        /// Computes the *inverse* view transformation to apply to a point in view's space
        /// to obtain the corresponding point in the source image.
        /// m is assumed to be already initialized to contain an identity matrix.
        /// </summary>
        unsafe private void ComputeWarpMatrix(NativeTypes.WarpMatrix* m)
        {
            // Forwards with a second argument of 0; m must already hold an identity matrix, as the
            // summary states.
            ComputeWarpMatrix(m, 0);
        }

        /// <summary>
        /// Releases all native resources.
        /// </summary>
        private unsafe void ReleaseNativeResources()
        {
            // Dropping the WPF bitmap first, before its backing memory is unmapped below, means no
            // reference to the buffer survives through this object.
            this.bitmap_ = null;
            this.view_.Release();
            void* sharedMemory = this.sharedMemory_;
            if (sharedMemory != null)
            {
                Native.UnmapViewOfFile(sharedMemory);
                // Cleared after unmapping so that a second release, for example Dispose followed
                // by the finalizer, skips the unmap.
                this.sharedMemory_ = null;
            }
            void* fileMapping = this.fileMapping_;
            // new IntPtr(-1) is the "no mapping" marker here, not null; after closing, the handle
            // is reset to it so it is never closed twice.
            if (fileMapping != (void*)new IntPtr(-1))
            {
                Native.CloseHandle(fileMapping);
                this.fileMapping_ = (void*)new IntPtr(-1);
            }
        }

        /// <summary>
        /// Obtains the native native IImageReader interface for the image from which the view is reconstructed. May be null.
        /// </summary>
        /// <returns>native IImageReader interface</returns>
        unsafe private NativeTypes.IImageReader* GetSourceReader()
        {
            NativeImageBase sourceImage = this.sourceImage_;
            // A null reader pointer is returned both when there is no source and when it is
            // disposed; callers must check for it.
            if (sourceImage == null)
            {
                return (NativeTypes.IImageReader*)0;
            }
            // Holding the source's lock makes the IsDisposed check and the reader fetch one step,
            // so the image cannot be disposed between them; the pointer is used after the lock is
            // released.
            using (AutoLock sourceLock = new AutoLock(sourceImage))
            {
                if (this.sourceImage_.IsDisposed)
                {
                    return (NativeTypes.IImageReader*)0;
                }
                IntPtr pSourceReader = this.sourceImage_.IImageReader;
                return (NativeTypes.IImageReader*)pSourceReader.ToPointer();
            }
        }

        /// <summary>
        /// Implements the dispose pattern.
        /// </summary>
        /// <param name="fDisposing">If disposing, true. Otherwise, false.</param>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions()]
        protected virtual void Dispose(bool fDisposing)
        {
            if (fDisposing)
            {
                try
                {
                    // The finally block makes sure view_ is still disposed even if releasing the
                    // mapping throws.
                    ReleaseNativeResources();
                }
                finally
                {
                    ((IDisposable)this.view_).Dispose();
                }
            }
            else
            {
                // During finalization only native resources are freed; managed members such as
                // view_ may already be finalized and are not touched.
                ReleaseNativeResources();
            }
        }

        /// <summary>
        /// Disposes the source image view.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // The finalizer is suppressed only after Dispose(true) completes, so a throw in
            // Dispose leaves finalization as a fallback.
            GC.SuppressFinalize(this);
        }
    }
}
