/*
 * Declares kernel32 functions and flag values for opening and reading another process and for
 * creating, mapping and releasing shared memory. Each import sets SetLastError, so a failed call's
 * error code is kept for HRFromLastWin32Error.
 */
using System;
using System.Runtime.InteropServices;

namespace Microsoft.Research.NativeImage
{
    /// <summary>
    /// The kernel32 functions that the library calls.
    /// </summary>
    internal static class Native
    {
        /// <summary>
        /// These hold the values of the Win32 access and protection flags of the same names.
        /// </summary>
        internal const uint PROCESS_VM_READ = 0x10;
        internal const uint PAGE_READWRITE = 4;
        internal const uint FILE_MAP_ALL_ACCESS = 0xF001F;

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern unsafe void* OpenProcess(uint desiredAccess, bool inheritHandle, int processId);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern unsafe bool ReadProcessMemory(void* process, void* baseAddress, void* buffer, UIntPtr size, UIntPtr* numberOfBytesRead);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern unsafe bool CloseHandle(void* handle);

        /// <summary>
        /// This binds to the wide-character entry so the name is passed as UTF-16, and a null name
        /// makes an unnamed mapping. Compute passes -1 as the file handle, so the mapping is backed
        /// by the paging file.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "CreateFileMappingW", CharSet = CharSet.Unicode)]
        internal static extern unsafe void* CreateFileMapping(void* file, void* attributes, uint protect, uint maximumSizeHigh, uint maximumSizeLow, string name);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern unsafe void* MapViewOfFile(void* fileMappingObject, uint desiredAccess, uint fileOffsetHigh, uint fileOffsetLow, UIntPtr numberOfBytesToMap);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern unsafe bool UnmapViewOfFile(void* baseAddress);
    }
}
