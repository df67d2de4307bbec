using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace bratevio.dokan
{
    /// <summary>
    /// Reads and writes a file's native handle straight from and into a native buffer (the
    /// native-buffer mode, UnsafeDokanFileSystem). Windows calls (kernel32); a failed call throws
    /// the system's error.
    /// </summary>
    static class Extensions
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetFilePointerEx(SafeFileHandle hFile, long liDistanceToMove, out long lpNewFilePointer, uint dwMoveMethod);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadFile(SafeFileHandle hFile, IntPtr lpBuffer, uint nNumberOfBytesToRead, out int lpNumberOfBytesRead, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool WriteFile(SafeFileHandle hFile, IntPtr lpBuffer, uint nNumberOfBytesToWrite, out int lpNumberOfBytesWritten, IntPtr lpOverlapped);

        /// <summary>Moves the handle's file pointer; returns the new position.</summary>
        public static long SetFilePointer(SafeFileHandle handle, long offset, SeekOrigin origin)
        {
            long newpos;
            if (!SetFilePointerEx(handle, offset, out newpos, (uint)origin))
            {
                throw new IOException("SetFilePointerEx", Marshal.GetHRForLastWin32Error());
            }
            return newpos;
        }

        public static void ReadFile(SafeFileHandle handle, IntPtr buffer, uint length, out int read)
        {
            if (!ReadFile(handle, buffer, length, out read, IntPtr.Zero))
            {
                throw new IOException("ReadFile", Marshal.GetHRForLastWin32Error());
            }
        }

        public static void WriteFile(SafeFileHandle handle, IntPtr buffer, uint length, out int written)
        {
            if (!WriteFile(handle, buffer, length, out written, IntPtr.Zero))
            {
                throw new IOException("WriteFile", Marshal.GetHRForLastWin32Error());
            }
        }
    }
}
