/*
 * Wraps native imaging objects from Module1 in disposable managed classes so that their raw
 * pointers are released in a fixed order. Most handle classes hold one native pointer, release the
 * old one in Reset before adopting a new one, and throw ObjectDisposedException from Get once the
 * pointer is zero. NativeImageBase owns a resource-manager handle and an image handle, and it
 * tracks whether the image belongs to someone else, so the sequence subclass can point it at a
 * frame the sequence owns without freeing that frame twice. Each subclass Dispose override
 * releases its own native state first, then calls the base, then disposes its handles, with every
 * step in a finally so that a throw does not skip the rest. NativeImageHelpers adds lock-guarded
 * actions through AutoLock, cache setup and HRESULT checks, while marshal_context keeps unmanaged
 * string copies alive until it is disposed.
 */
using System;
using System.Collections.Generic;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Threading;
using System.Windows;

namespace msclr.interop
{
    internal class context_node_base
    {
        public context_node_base()
        {
        }

        public static bool _Needs_Context = true;
    }
}

namespace msclr.interop
{
    /// <summary>
    /// Owns every unmanaged copy made by marshal_as and frees them all together in Dispose, so no
    /// pointer it returned may be used after that.
    /// </summary>
    internal class marshal_context : IDisposable
    {
        public class ContextScope
        {
            public ContextScope()
            {
            }
        }

        /// <summary>
        /// Holds each UnmanagedString created by marshal_as, in creation order; DestroyCore
        /// disposes them in that same order.
        /// </summary>
        internal readonly LinkedList<object> _clean_up_list;

        public marshal_context()
        {
            _clean_up_list = new LinkedList<object>();
        }

        /// <summary>
        /// A native wide copy of the string (null for null), valid until this context is disposed.
        /// </summary>
        public unsafe char* marshal_as(string _from_object)
        {
            char* _to_object;
            // StringToHGlobalUni allocates a null-terminated UTF-16 copy (zero for a null string)
            // and the wrapper writes its address into _to_object; adding the wrapper to the list
            // is what ties the memory's lifetime to this context.
            _clean_up_list.AddLast(new UnmanagedString(&_to_object, _from_object));
            return _to_object;
        }

        /// <summary>
        /// Walks the list front to back and disposes each entry that implements IDisposable,
        /// skipping any other entry; the list itself is not cleared.
        /// </summary>
        private void DestroyCore()
        {
            IDisposable disposable;
            LinkedList<object>.Enumerator enumerator = _clean_up_list.GetEnumerator();
            if (enumerator.MoveNext())
            {
                do
                {
                    disposable = enumerator.Current as IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                }
                while (enumerator.MoveNext());
            }
        }

        /// <summary>
        /// Only the true path frees the strings; with false nothing is released.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                DestroyCore();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

namespace msclr.interop
{
    /// <summary>
    /// Both dispose paths end in the same call, passing _ptr to Module1.gsn; Dispose(false) reaches
    /// it through FinalizeCore.
    /// </summary>
    internal class NativeHandle : context_node_base, IDisposable
    {
        private unsafe sbyte* _ptr;

        private unsafe void DestroyCore()
        {
            Module1.gsn((void*)_ptr);
        }

        private unsafe void FinalizeCore()
        {
            Module1.gsn((void*)_ptr);
        }

        [HandleProcessCorruptedStateExceptions]
        protected unsafe virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                Module1.gsn((void*)_ptr);
            }
            else
            {
                FinalizeCore();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Owns one HGlobal block holding a UTF-16 copy of a string; the constructor publishes the
    /// block's address through the caller's pointer so marshal_context can return it.
    /// </summary>
    internal class UnmanagedString : context_node_base, IDisposable
    {
        private IntPtr _ip;

        public unsafe UnmanagedString(char** _to_object, string _from_object)
        {
            IntPtr iP = Marshal.StringToHGlobalUni(_from_object);
            _ip = iP;
            *_to_object = (char*)_ip.ToPointer();
        }

        private void DestroyCore()
        {
            FinalizeCore();
        }

        /// <summary>
        /// Frees only a non-zero block; a null source string gives zero, so nothing is freed for
        /// it.
        /// </summary>
        private void FinalizeCore()
        {
            if (_ip != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_ip);
            }
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                FinalizeCore();
            }
            else
            {
                FinalizeCore();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

namespace Microsoft.Research.NativeImage
{
    /// <summary>
    /// Plain settable description of a pixel layout; nothing here checks that the four values agree
    /// with each other.
    /// </summary>
    public class NativePixelFormat
    {
        public string ElementFormat
        {
            get;
            set;
        }

        public int NumBands
        {
            get;
            set;
        }

        public int NumBytesPerElement
        {
            get;
            set;
        }

        public string PixelFormat
        {
            get;
            set;
        }
    }
}

namespace Microsoft.Research.NativeImage
{
    /// <summary>
    /// Owns the pointer returned by InitResourceManager; NativeImageBase creates it in its
    /// constructor and releases it after the image.
    /// </summary>
    internal class VtResourceManagerHandle : IDisposable
    {
        private unsafe NativeTypes.CVTResourceManagerInit* m_ptr;

        private void DestroyCore()
        {
            Release();
        }

        /// <summary>
        /// Calls Module1.grn and then frees the memory, but only when a pointer is held, and always
        /// zeroes the field, so a second call (as Dispose makes after FinalizeCore) does nothing.
        /// </summary>
        public unsafe void Release()
        {
            NativeTypes.CVTResourceManagerInit* cVTResourceManagerInitPointer = this.m_ptr;
            if (cVTResourceManagerInitPointer != null)
            {
                Module1.grn(cVTResourceManagerInitPointer);
                Module1.delete((void*)cVTResourceManagerInitPointer);
            }
            this.m_ptr = (NativeTypes.CVTResourceManagerInit*)0;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                Release();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public unsafe VtResourceManagerHandle()
        {
            this.m_ptr = (NativeTypes.CVTResourceManagerInit*)0;
        }

        /// <summary>
        /// Releases any pointer already held before adopting ptr, so the handle owns at most one
        /// object; passing null leaves it empty.
        /// </summary>
        public unsafe void Reset(NativeTypes.CVTResourceManagerInit* ptr)
        {
            Release();
            this.m_ptr = ptr;
        }
    }
}

namespace Microsoft.Research.NativeImage
{
    internal partial class ImageReaderWriterHandle : IDisposable
    {
        /// <summary>
        /// Zero means no image is held; IsNull, Get and the base class's IsDisposed all read this.
        /// </summary>
        private unsafe NativeTypes.IImageReaderWriter* m_ptr;

        private void DestroyCore()
        {
            Release();
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsNull()
        {
            return this.m_ptr == null;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                Release();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public unsafe ImageReaderWriterHandle()
        {
            this.m_ptr = (NativeTypes.IImageReaderWriter*)0;
        }

        public unsafe void Reset(NativeTypes.IImageReaderWriter* ptr)
        {
            Release();
            this.m_ptr = ptr;
        }

        /// <summary>
        /// Forgets the pointer without freeing it, for images whose memory belongs to another
        /// owner.
        /// </summary>
        public unsafe void ReleaseNoDelete()
        {
            this.m_ptr = (NativeTypes.IImageReaderWriter*)0;
        }

        /// <summary>
        /// Returns the held pointer, or throws ObjectDisposedException when it is zero, so callers
        /// that may face an empty handle check IsNull first.
        /// </summary>
        public unsafe NativeTypes.IImageReaderWriter* Get()
        {
            NativeTypes.IImageReaderWriter* mPtr = this.m_ptr;
            if (mPtr != null)
            {
                return mPtr;
            }
            throw new ObjectDisposedException(string.Format("Referenced object of type {0} has already been disposed", typeof(NativeTypes.IImageReaderWriter)));
        }

        public unsafe NativeTypes.IImageReaderWriter* op_MemberSelection()
        {
            return this.Get();
        }
    }
}

namespace Microsoft.Research.NativeImage
{
    /// <summary>
    /// Base for images backed by an IImageReaderWriter pointer: it keeps the resource manager
    /// alive, holds the image through image_, and caches the element range read by MinElementValue
    /// and MaxElementValue.
    /// </summary>
    public abstract class NativeImageBase : IDisposable
    {
        private readonly VtResourceManagerHandle vtrm_;

        private readonly ImageReaderWriterHandle image_;

        /// <summary>
        /// True when image_ points at memory owned elsewhere; SetImage and FinalizeCore then detach
        /// it with ReleaseNoDelete instead of releasing it.
        /// </summary>
        private bool imagePtrManagedExternally_;

        private bool minMaxComputed_;

        private double minElementValue_;

        private double maxElementValue_;

        public bool HasMinMaxElementValue
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return minMaxComputed_;
            }
        }

        /// <summary>
        /// Returns zero when no image is held; otherwise it returns the held pointer advanced by 4
        /// bytes, which UpdateMinMaxValue casts and passes to GetMinMax as an IImageReader.
        /// </summary>
        public IntPtr IImageReader
        {
            get
            {
                IntPtr zero;
                if (image_.IsNull())
                {
                    return IntPtr.Zero;
                }
                unsafe
                {
                    NativeTypes.IImageReaderWriter* mPtr = image_.Get();
                    if (mPtr != null)
                    {
                        zero = new IntPtr((byte*)mPtr + 4);
                    }
                    else
                    {
                        zero = new IntPtr(0);
                    }
                }
                return zero;
            }
        }

        /// <summary>
        /// True whenever no image is held, which includes the time before a subclass has set one,
        /// not only after Dispose.
        /// </summary>
        public bool IsDisposed
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return image_.IsNull();
            }
        }

        /// <summary>
        /// Falls back to double.MaxValue when the stored maximum is NaN or infinite; before any
        /// range is computed it returns the 1 set by ClearMinMaxValue.
        /// </summary>
        public double MaxElementValue
        {
            get
            {
                if (!double.IsNaN(maxElementValue_) && !double.IsInfinity(maxElementValue_))
                {
                    return maxElementValue_;
                }
                return double.MaxValue;
            }
        }

        /// <summary>
        /// Falls back to double.MinValue, the most negative double, when the stored minimum is NaN
        /// or infinite, so a stored negative infinity reads as about -1.8e308; before any range is
        /// computed it returns 0.
        /// </summary>
        public double MinElementValue
        {
            get
            {
                if (!double.IsNaN(minElementValue_) && !double.IsInfinity(minElementValue_))
                {
                    return minElementValue_;
                }
                return double.MinValue;
            }
        }

        /// <summary>
        /// Keeps the VT library initialised while the image lives; no image is held yet.
        /// </summary>
        protected unsafe NativeImageBase()
        {
            vtrm_ = new VtResourceManagerHandle();
            image_ = new ImageReaderWriterHandle();
            // Raw storage for the init object is allocated first; InitResourceManager runs only if
            // that allocation succeeded, and its result becomes owned by vtrm_.
            NativeTypes.CVTResourceManagerInit* init = (NativeTypes.CVTResourceManagerInit*)Module1.@new((uint)sizeof(NativeTypes.CVTResourceManagerInit));
            vtrm_.Reset(init != null ? Module1.InitResourceManager(init) : null);
            ClearMinMaxValue();
        }

        private void DestroyCore()
        {
            FinalizeCore();
        }

        /// <summary>
        /// Records the range of all elements of level 0 of the image, once its pixels are read.
        /// </summary>
        protected unsafe void UpdateMinMaxValue()
        {
            double min, max;
            // A failed HRESULT throws before any field changes, so the old range and the old flag
            // are kept on failure.
            NativeImageHelpers.ThrowIfHRFailed(Module1.GetMinMax((NativeTypes.IImageReader*)IImageReader.ToPointer(), &min, &max));
            minElementValue_ = min;
            maxElementValue_ = max;
            minMaxComputed_ = true;
        }

        /// <summary>
        /// Resets to the default range 0 to 1 and marks it as not computed, so
        /// HasMinMaxElementValue turns false.
        /// </summary>
        protected void ClearMinMaxValue()
        {
            minElementValue_ = 0;
            maxElementValue_ = 1;
            minMaxComputed_ = false;
        }

        /// <summary>
        /// An externally owned image is detached before Release, so only an owned image is handed
        /// to Release; the image is released before the resource manager.
        /// </summary>
        private void FinalizeCore()
        {
            if (imagePtrManagedExternally_)
            {
                image_.ReleaseNoDelete();
                imagePtrManagedExternally_ = false;
            }
            image_.Release();
            vtrm_.Release();
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                // Each step sits in its own finally, so a throw from DestroyCore or from disposing
                // image_ still lets vtrm_ be disposed; DestroyCore has already released both
                // handles, so these Dispose calls run Release on them a second time.
                try
                {
                    DestroyCore();
                }
                finally
                {
                    try
                    {
                        ((IDisposable)image_).Dispose();
                    }
                    finally
                    {
                        ((IDisposable)vtrm_).Dispose();
                    }
                }
            }
            else
            {
                FinalizeCore();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// When throwIfNull is false and no image is held, zero is returned without calling Get;
        /// otherwise Get throws ObjectDisposedException when no image is held.
        /// </summary>
        unsafe protected IntPtr GetImageIntPtr([MarshalAs(UnmanagedType.U1)] bool throwIfNull)
        {
            if (!throwIfNull && image_.IsNull())
            {
                return new IntPtr(0);
            }
            return new IntPtr(image_.Get());
        }

        /// <summary>
        /// Returns null instead of throwing when no image is held.
        /// </summary>
        protected unsafe NativeTypes.IImageReaderWriter* GetImage()
        {
            if (image_.IsNull())
            {
                return null;
            }
            return this.image_.Get();
        }

        /// <summary>
        /// The flag must be set after SetImage, because SetImage clears it; from then on the image
        /// is detached, not released, when it is replaced or disposed.
        /// </summary>
        unsafe protected void SetExternallyManagedImage(NativeTypes.IImageReaderWriter* img)
        {
            SetImage(img);
            imagePtrManagedExternally_ = true;
        }

        /// <summary>
        /// An externally owned image is detached first so that Reset's release step finds an empty
        /// handle, while an owned image is released by Reset; the new image starts out treated as
        /// owned.
        /// </summary>
        unsafe protected void SetImage(NativeTypes.IImageReaderWriter* img)
        {
            if (imagePtrManagedExternally_)
            {
                this.image_.ReleaseNoDelete();
                imagePtrManagedExternally_ = false;
            }
            this.image_.Reset(img);
        }

        /// <summary>
        /// An image set this way is treated as owned by this object.
        /// </summary>
        protected unsafe void SetImageIntPtr(IntPtr img)
        {
            SetImage((NativeTypes.IImageReaderWriter*)img.ToPointer());
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public abstract bool Reload();
    }
}

namespace Microsoft.Research.NativeImage
{
    public static partial class NativeImageHelpers
    {
        /// <summary>
        /// Locks on ni itself and runs actionIfOK only while the image is live. It returns false
        /// after running defaultAction when ni is null or the lock is not taken within
        /// timeOutMillis, and returns true once the lock is held, running defaultAction instead if
        /// the image has been disposed. Either action may be null.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool SafeLockedAction(NativeImageBase ni, Action actionIfOK, Action defaultAction, int timeOutMillis)
        {
            AutoLock autoLock = null;
            if (ni == null)
            {
                if (defaultAction != null)
                {
                    defaultAction();
                }
                return false;
            }
            // The using block releases the monitor even if an action throws; when TryEnter failed
            // there is nothing to release.
            using (AutoLock autoLock2 = new AutoLock(ni, timeOutMillis))
            {
                autoLock = autoLock2;
                if (!autoLock.HasLock())
                {
                    if (defaultAction != null)
                    {
                        defaultAction();
                    }
                    return false;
                }
                else
                {
                    if (!ni.IsDisposed)
                    {
                        if (actionIfOK != null)
                        {
                            actionIfOK();
                        }
                    }
                    else if (defaultAction != null)
                    {
                        defaultAction();
                    }
                    return true;
                }
            }
        }

        public static void SafeLockedAction(NativeImageBase ni, Action actionIfOK, Action defaultAction)
        {
            // A timeout of -1 makes Monitor.TryEnter wait without limit, so this overload blocks
            // until the lock is taken.
            NativeImageHelpers.SafeLockedAction(ni, actionIfOK, defaultAction, -1);
        }

        /// <summary>
        /// Allocates raw storage and hands it to Module1.gtn; if gtn throws, the finally frees the
        /// storage because constructed is still false. A failed allocation yields a zero IntPtr.
        /// </summary>
        public static unsafe IntPtr CreateCImgInCache()
        {
            NativeTypes.CImgInCache* cImgInCachePointer = (NativeTypes.CImgInCache*)Module1.@new((uint)16);
            NativeTypes.CImgInCache* cImgInCachePointer1 = cImgInCachePointer;
            NativeTypes.CImgInCache* cImgInCachePointer2;
            bool constructed = false;
            try
            {
                if (cImgInCachePointer1 != null)
                {
                    cImgInCachePointer2 = Module1.gtn(cImgInCachePointer1);
                }
                else
                {
                    cImgInCachePointer2 = null;
                }
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    Module1.delete((void*)cImgInCachePointer1);
                }
            }
            return new IntPtr((void*)cImgInCachePointer2);
        }

        public static void StartVTImageDebugger([MarshalAs(UnmanagedType.U1)] bool autoAdd)
        {
            Module1.gve(autoAdd);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe static bool SetImageCacheMaxMemoryUsageAbsolute(uint numMegaBytes)
        {
            // Returns false when Module1.gvd yields no cache or when gvc reports a negative
            // HRESULT.
            NativeTypes.CImageCache* cImageCachePointer = Module1.gvd();
            if (cImageCachePointer == null)
            {
                return false;
            }
            // Megabytes become bytes in 64-bit arithmetic, so any uint input fits; for example,
            // 512 gives 536870912.
            return !(Module1.gvc(cImageCachePointer, numMegaBytes * 1048576UL) < 0);
        }

        /// <summary>
        /// Negative HRESULTs mark failure, while zero and positive success codes pass; the
        /// exception message comes from HRToString with isIO false.
        /// </summary>
        internal static void ThrowIfHRFailed(int hr)
        {
            if (hr < 0)
            {
                throw new ApplicationException(HRToString(hr, false));
            }
        }

        internal static void ThrowIfHRFailed(int hr, [MarshalAs(UnmanagedType.U1)] bool isIO)
        {
            if (hr < 0)
            {
                throw new ApplicationException(HRToString(hr, isIO));
            }
        }
    }
}

namespace Microsoft.Research.NativeImage
{
    internal partial class ImageCacheHandle : IDisposable
    {
        private unsafe NativeTypes.CImgInCache* m_ptr;

        public unsafe ImageCacheHandle()
        {
            this.m_ptr = (NativeTypes.CImgInCache*)0;
        }

        private void DestroyCore()
        {
            Release();
        }

        public unsafe void Reset(NativeTypes.CImgInCache* ptr)
        {
            Release();
            this.m_ptr = ptr;
        }

        public unsafe void ReleaseNoDelete()
        {
            this.m_ptr = (NativeTypes.CImgInCache*)0;
        }

        public unsafe NativeTypes.CImgInCache* Get()
        {
            NativeTypes.CImgInCache* mPtr = this.m_ptr;
            if (mPtr != null)
            {
                return mPtr;
            }
            throw new ObjectDisposedException(string.Format("Referenced object of type {0} has already been disposed", typeof(NativeTypes.CImgInCache)));
        }

        public unsafe NativeTypes.CImgInCache* op_MemberSelection()
        {
            return this.Get();
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                Release();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

namespace Microsoft.Research.NativeImage
{
    public partial class LocalNativeImage : NativeImageBase
    {
        private string imagePath_;

        private readonly ImageCacheHandle mipMapCache_;

        private readonly ImageCacheHandle vtiBaseCache_;

        private void DestroyCore()
        {
            FinalizeCore();
        }

        private void FinalizeCore()
        {
            mipMapCache_.Release();
            vtiBaseCache_.Release();
        }

        /// <summary>
        /// Both cache handles are released before the base drops the image and the resource
        /// manager; the Dispose calls on the caches follow in finally blocks so each one runs even
        /// if an earlier step throws.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    FinalizeCore();
                }
                finally
                {
                    try
                    {
                        base.Dispose(true);
                    }
                    finally
                    {
                        try
                        {
                            vtiBaseCache_.Dispose();
                        }
                        finally
                        {
                            mipMapCache_.Dispose();
                        }
                    }
                }
            }
            else
            {
                // With false, the caches are released and then the base state, without calling
                // Dispose on the handle objects.
                try
                {
                    FinalizeCore();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }
    }
}

namespace Microsoft.Research.NativeImage
{
    /// <summary>
    /// Adds a current frame index and a frame count for subclasses to maintain; TrySetFrameNumber
    /// reports through its result whether the frame was selected.
    /// </summary>
    public abstract class LocalNativeMultiFrameImage : NativeImageBase
    {
        protected int currentFrame_;

        protected int numFrames_;

        public virtual int FrameNumber
        {
            get
            {
                return currentFrame_;
            }
        }

        public int NumFrames
        {
            get
            {
                return numFrames_;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public abstract bool TrySetFrameNumber(int number);
    }
}

namespace Microsoft.Research.NativeImage
{
    /// <summary>
    /// Owns one ImageSequenceNative; LocalNativeImageSequence shares its frames with the base image
    /// handle, which only borrows them.
    /// </summary>
    internal class ImageSequenceHandle : IDisposable
    {
        private unsafe NativeTypes.ImageSequenceNative* m_ptr;

        public unsafe ImageSequenceHandle()
        {
            this.m_ptr = (NativeTypes.ImageSequenceNative*)0;
        }

        private void DestroyCore()
        {
            Release();
        }

        public unsafe void Reset(NativeTypes.ImageSequenceNative* ptr)
        {
            Release();
            this.m_ptr = ptr;
        }

        /// <summary>
        /// Calls Module1.gts and then frees the memory, only when a pointer is held, and zeroes the
        /// field so that repeat calls do nothing.
        /// </summary>
        public unsafe void Release()
        {
            NativeTypes.ImageSequenceNative* sequencePointer = this.m_ptr;
            if (sequencePointer != null)
            {
                Module1.gts(sequencePointer);
                Module1.delete((void*)sequencePointer);
            }
            this.m_ptr = (NativeTypes.ImageSequenceNative*)0;
        }

        public unsafe NativeTypes.ImageSequenceNative* Get()
        {
            NativeTypes.ImageSequenceNative* mPtr = this.m_ptr;
            if (mPtr != null)
            {
                return mPtr;
            }
            throw new ObjectDisposedException(string.Format("Referenced object of type {0} has already been disposed", typeof(NativeTypes.ImageSequenceNative)));
        }

        public unsafe NativeTypes.ImageSequenceNative* op_MemberSelection()
        {
            return this.Get();
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                Release();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

namespace Microsoft.Research.NativeImage
{
    public partial class LocalNativeImageSequence : LocalNativeMultiFrameImage
    {
        private string path_;

        private int width_;

        private int height_;

        private readonly ImageSequenceHandle images_;

        private void DestroyCore()
        {
            images_.Release();
        }

        private void FinalizeCore()
        {
            images_.Release();
        }

        /// <summary>
        /// The sequence is released first; when the current frame was shared through
        /// SetExternallyManagedImage, the base then only detaches that pointer rather than
        /// releasing it.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    images_.Release();
                }
                finally
                {
                    try
                    {
                        base.Dispose(true);
                    }
                    finally
                    {
                        ((IDisposable)images_).Dispose();
                    }
                }
            }
            else
            {
                try
                {
                    images_.Release();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        /// <summary>
        /// Returns true without touching the sequence or the current frame.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Reload()
        {
            return true;
        }

        /// <summary>
        /// Asking for the current frame returns true with no further checks. Otherwise negative
        /// numbers, and numbers at or past the count from Module1.gtr, give false: with 10 frames,
        /// 9 is accepted and 10 refused. Get throws ObjectDisposedException when no sequence is
        /// held.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe override bool TrySetFrameNumber(int number)
        {
            if (number == currentFrame_)
            {
                return true;
            }
            if (number < 0)
            {
                return false;
            }
            NativeTypes.ImageSequenceNative* mPtr = this.images_.Get();
            if (number >= (int)Module1.gtr(mPtr))
            {
                return false;
            }
            // currentFrame_ is updated before sharing, so if ShareCurrentFrame throws, the index
            // already names the new frame.
            currentFrame_ = number;
            ShareCurrentFrame();
            return true;
        }

        /// <summary>
        /// Points the base image at the frame pointer from Module1.gtp, marked as external so the
        /// sequence stays its owner, then builds level 0 with BuildMipMap and refreshes the element
        /// range; a failed BuildMipMap HRESULT throws before the range is updated.
        /// </summary>
        private unsafe void ShareCurrentFrame()
        {
            SetExternallyManagedImage((NativeTypes.IImageReaderWriter*)Module1.gtp(this.images_.Get(), (uint)currentFrame_));
            NativeImageHelpers.ThrowIfHRFailed(BuildMipMap(0));
            UpdateMinMaxValue();
        }
    }
}

namespace Microsoft.Research.NativeImage
{
    internal partial class VideoSourceHandle : IDisposable
    {
        /// <summary>
        /// Zero when empty; Get throws ObjectDisposedException in that state, and Reset releases
        /// any source already held before storing the new one.
        /// </summary>
        private unsafe NativeTypes.IVideoSrc* m_ptr;

        public unsafe VideoSourceHandle()
        {
            this.m_ptr = (NativeTypes.IVideoSrc*)0;
        }

        private void DestroyCore()
        {
            Release();
        }

        public unsafe void Reset(NativeTypes.IVideoSrc* ptr)
        {
            Release();
            this.m_ptr = ptr;
        }

        public unsafe NativeTypes.IVideoSrc* Get()
        {
            NativeTypes.IVideoSrc* mPtr = this.m_ptr;
            if (mPtr != null)
            {
                return mPtr;
            }
            throw new ObjectDisposedException(string.Format("Referenced object of type {0} has already been disposed", typeof(NativeTypes.IVideoSrc)));
        }

        public unsafe NativeTypes.IVideoSrc* op_MemberSelection()
        {
            return this.Get();
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                Release();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

namespace Microsoft.Research.NativeImage
{
    internal partial class FrameStorageHandle : IDisposable
    {
        /// <summary>
        /// Holds the frame storage image; Reset releases the previous one before adopting the new
        /// pointer.
        /// </summary>
        private unsafe NativeTypes.CImg* m_ptr;

        public unsafe FrameStorageHandle()
        {
            this.m_ptr = (NativeTypes.CImg*)0;
        }

        private void DestroyCore()
        {
            Release();
        }

        public unsafe void Reset(NativeTypes.CImg* ptr)
        {
            Release();
            this.m_ptr = ptr;
        }

        public unsafe NativeTypes.CImg* Get()
        {
            NativeTypes.CImg* mPtr = this.m_ptr;
            if (mPtr != null)
            {
                return mPtr;
            }
            throw new ObjectDisposedException(string.Format("Referenced object of type {0} has already been disposed", typeof(NativeTypes.CImg)));
        }

        public unsafe NativeTypes.CImg* op_MemberSelection()
        {
            return this.Get();
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                Release();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

namespace Microsoft.Research.NativeImage
{
    public partial class LocalNativeVideoFrame : LocalNativeMultiFrameImage
    {
        private string path_;

        private double currentTime_;

        private double framesPerSecond_;

        private double frameZeroTimeOffset_;

        private int width_;

        private int height_;

        private readonly VideoSourceHandle source_;

        private readonly FrameStorageHandle frameStorage_;

        private void DestroyCore()
        {
            FinalizeCore();
        }

        private void FinalizeCore()
        {
            frameStorage_.Release();
            source_.Release();
        }

        /// <summary>
        /// Multiplies seconds by the frame rate and rounds with Math.Round's default
        /// round-half-to-even rule: at 30 fps, 2.0 s gives frame 60, while at 25 fps, 0.1 s gives
        /// 2.5, which rounds to 2. frameZeroTimeOffset_ is not applied here.
        /// </summary>
        private int GetFrameNumberFromTime(double time)
        {
            return (int)Math.Round(framesPerSecond_ * time);
        }

        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    FinalizeCore();
                }
                finally
                {
                    try
                    {
                        base.Dispose(true);
                    }
                    finally
                    {
                        try
                        {
                            ((IDisposable)frameStorage_).Dispose();
                        }
                        finally
                        {
                            ((IDisposable)source_).Dispose();
                        }
                    }
                }
            }
            else
            {
                try
                {
                    FinalizeCore();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }
    }
}

namespace Microsoft.Research.NativeImage
{
    /// <summary>
    /// Holds a Monitor lock on the given object from construction until Dispose. The one-argument
    /// constructor blocks until it has the lock, while the timed one may fail, and then HasLock is
    /// false and Dispose exits nothing. Dispose must run on the thread that took the lock, as
    /// Monitor.Exit requires.
    /// </summary>
    public class AutoLock : IDisposable
    {
        private bool hasLock_;

        private object object_;

        public AutoLock(object obj)
        {
            object_ = obj;
            Monitor.Enter(obj);
            hasLock_ = true;
        }

        public AutoLock(object obj, int timeOutMillis)
        {
            object_ = obj;
            // Monitor.TryEnter returns false on timeout; -1 waits without limit and 0 makes a
            // single attempt.
            hasLock_ = Monitor.TryEnter(obj, timeOutMillis);
        }

        private void DestroyCore()
        {
            if (hasLock_)
            {
                Monitor.Exit(object_);
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool HasLock()
        {
            return hasLock_;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                DestroyCore();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

namespace Microsoft.Research.NativeImage
{
    /// <summary>
    /// Plain settable values, two reference points and a scale, with nothing here relating them.
    /// </summary>
    public class NativeImageViewState
    {
        public Point BitmapRef
        {
            get;
            set;
        }

        public Point SourceRef
        {
            get;
            set;
        }

        public double Scale
        {
            get;
            set;
        }
    }
}

namespace Microsoft.Research.NativeImage
{
    internal partial class ImageViewStateHandle : IDisposable
    {
        /// <summary>
        /// Empty when zero; Get and op_MemberSelection throw ObjectDisposedException in that state,
        /// and Reset releases any view state already held first.
        /// </summary>
        private unsafe NativeTypes.NativeViewState* m_ptr;

        public unsafe ImageViewStateHandle()
        {
            this.m_ptr = (NativeTypes.NativeViewState*)0;
        }

        private void DestroyCore()
        {
            Release();
        }

        public unsafe void Reset(NativeTypes.NativeViewState* ptr)
        {
            Release();
            this.m_ptr = ptr;
        }

        public unsafe NativeTypes.NativeViewState* Get()
        {
            NativeTypes.NativeViewState* mPtr = this.m_ptr;
            if (mPtr != null)
            {
                return mPtr;
            }
            throw new ObjectDisposedException(string.Format("Referenced object of type {0} has already been disposed", typeof(NativeTypes.NativeViewState)));
        }

        public unsafe NativeTypes.NativeViewState* op_MemberSelection()
        {
            return this.Get();
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                Release();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
