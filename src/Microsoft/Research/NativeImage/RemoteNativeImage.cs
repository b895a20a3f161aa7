using System;

namespace Microsoft.Research.NativeImage
{
    /// <summary>
    /// The in-proc instance of an image pixels which reside in the address space of another process (out-of-proc).
    /// </summary>
    /// <remarks>See IRemoteImageReader for more details</remarks>
    public partial class RemoteNativeImage : NativeImageBase
    {
        Int32 processId_;
        UInt64 pixelAddress_;
        Int32 numStrideBytes_;
        Int32 width_;
        Int32 height_;
        Int32 type_;

        /// <summary>
        /// Keeps only the remote address and layout; the pixels are read from the other process by
        /// Reload, which runs before the constructor returns.
        /// </summary>
        public RemoteNativeImage(Int32 processId,
            UInt64 pixelAddress,
            Int32 numStrideBytes,
            Int32 width,
            Int32 height,
            Int32 type)
        {
            this.processId_ = processId;
            this.pixelAddress_ = pixelAddress;
            this.numStrideBytes_ = numStrideBytes;
            this.width_ = width;
            this.height_ = height;
            this.type_ = type;
            try
            {
                // If the first read fails, the base is disposed before the exception is rethrown,
                // so the half-built object holds no resources; the caller never receives an
                // instance.
                Reload();
            }
            catch
            {
                base.Dispose(true);
                throw;
            }
        }

        /// <summary>
        /// Reads the pixels from the other process into the image, made on the first call. Throws
        /// ApplicationException when the process or its memory cannot be read.
        /// </summary>
        public unsafe override bool Reload()
        {
            NativeTypes.CImg* image = (NativeTypes.CImg*)GetImage();
            if (image == null)
            {
                image = Module1.CreateImage(type_, width_, height_);
                NativeImageHelpers.ThrowIfHRFailed(image == null ? Module1.E_OUTOFMEMORY : 0);
                SetImage((NativeTypes.IImageReaderWriter*)image);
            }
            void* process = Native.OpenProcess(Native.PROCESS_VM_READ, false, processId_);
            if (process == null)
            {
                NativeImageHelpers.ThrowIfHRFailed(NativeImageHelpers.HRFromLastWin32Error());
            }
            try
            {
                long rowBytes = Module1.BytePixelPointer(image, width_, 0) - Module1.BytePixelPointer(image, 0, 0);
                for (int row = 0; row < height_; row++)
                {
                    void* address = (void*)(pixelAddress_ + (ulong)((long)row * numStrideBytes_));
                    if (!Native.ReadProcessMemory(process, address, Module1.BytePixelPointer(image, 0, row), (UIntPtr)(ulong)rowBytes, null))
                    {
                        NativeImageHelpers.ThrowIfHRFailed(NativeImageHelpers.HRFromLastWin32Error());
                    }
                }
            }
            finally
            {
                Native.CloseHandle(process);
            }
            UpdateMinMaxValue();
            return true;
        }

        /// <summary>
        /// Whether the specified parameter pack can be used to reload the image using CanReload.
        /// Avoid destroying and reconstructing the image when the next data is available only
        /// to update its pixels.
        /// </summary>
        public bool CanReload(Int32 processId,
            UInt64 pixelAddress,
            Int32 numStrideBytes,
            Int32 width,
            Int32 height,
            Int32 type)
        {
            // All six values must match exactly; any difference in process, address, stride, size
            // or pixel type means the image has to be recreated rather than reloaded.
            return (processId == this.processId_ &&
                    pixelAddress == this.pixelAddress_ &&
                    numStrideBytes == this.numStrideBytes_ &&
                    width == this.width_ &&
                    height == this.height_ &&
                    type == this.type_);
        }

        /// <summary>
        /// The size of each row in the remote buffer.
        /// </summary>
        public Int32 RemoteNumStrideBytes
        {
            get { return numStrideBytes_; }
        }

        /// <summary>
        /// Pointer to the remote buffer containing the raw pixels.
        /// </summary>
        public UInt64 RemotePixelAddress
        {
            get { return pixelAddress_; }
        }

        /// <summary>
        /// Called to free resources.
        /// </summary>
        /// <param name="fDisposing">If disposing, true. Otherwise, false.</param>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions()]
        protected override void Dispose(bool fDisposing)
        {
            // The empty try with work in finally runs the base release as a finally block, which
            // the runtime does not cut short with a thread abort.
            if (fDisposing)
            {
                try
                {
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }
    }
}
