/*
 * Turns Win32 failures into HRESULTs and HRESULTs into readable messages. The isIO flag switches
 * the wording to that of reading a file or folder.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Research.NativeImage
{
    public static partial class NativeImageHelpers
    {
        /// <summary>
        /// HRESULT_FROM_WIN32 of the error that the last kernel32 call left.
        /// </summary>
        internal static int HRFromLastWin32Error()
        {
            int error = Marshal.GetLastWin32Error();
            // Zero, meaning no error, passes through unchanged. Error 5 becomes 0x80070005, which
            // HRToString reports as access denied.
            return error <= 0 ? error : unchecked((int)0x80070000 | (error & 0xFFFF));
        }

        /// <summary>
        /// A readable message for the HRESULT; isIO words it for reading a file.
        /// </summary>
        internal static string HRToString(int hr, bool isIO)
        {
            // Only the file-not-found, decode, access-denied and unknown codes change wording with
            // isIO.
            switch (hr)
            {
                case Module1.E_OUTOFMEMORY:
                    return "Not enough memory.";
                case Module1.E_INVALIDARG:
                    return "An argument is not valid, such as an unknown colormap name, band or process.";
                case Module1.E_NOTIMPL:
                    return "The colormap cannot show images of this format.";
                case Module1.E_POINTER:
                    return "There is no image to show.";
                case Module1.E_FILENOTFOUND:
                    return isIO ? "The file or folder was not found, or holds no images." : "The item was not found.";
                case Module1.E_DECODE:
                    return isIO ? "The file is not an image or video that can be decoded." : "The data cannot be decoded.";
                case unchecked((int)0x8007012B):
                    return "The memory could not be read: the address is not readable in that process.";
                case unchecked((int)0x80070005):
                    return isIO ? "Access to the file is denied." : "Access is denied.";
                default:
                    // X8 prints a negative int as its two's-complement hex, so -2147467259 shows
                    // as "Error 0x80004005.".
                    return string.Format(isIO ? "The file could not be read (error 0x{0:X8})." : "Error 0x{0:X8}.", hr);
            }
        }
    }
}
