/*
 * Writes a dump of the running process to a file through dbghelp's MiniDumpWriteDump. Write
 * returns the native call's result, and returns false after logging when an exception is thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using com.zalsalio.kabala.commons;

namespace commons
{
    /// <summary>Writes a crash dump of this process with dbghelp (Windows only).</summary>
    public class MiniDump
    {
        [DllImport("dbghelp.dll", SetLastError = true)]
        private static extern bool MiniDumpWriteDump(IntPtr hProcess, uint processId, SafeFileHandle hFile,
            uint dumpType, IntPtr exceptionParam, IntPtr userStreamParam, IntPtr callbackParam);

        /// <summary>
        /// Adds the data sections of loaded modules to the dump.
        /// </summary>
        private const uint MiniDumpWithDataSegs = 0x1;

        public static bool Write(string dumpFile)
        {
            try
            {
                // FileMode.Create truncates an existing dump file. The stream stays open while the
                // native call writes through its handle.
                using (var fs = new FileStream(dumpFile, FileMode.Create, FileAccess.ReadWrite, FileShare.Write))
                {
                    Process p = Process.GetCurrentProcess();
                    return MiniDumpWriteDump(p.Handle, (uint)p.Id, fs.SafeFileHandle, MiniDumpWithDataSegs,
                        IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                }
            }
            catch (Exception e)
            {
                // Covers exceptions such as a missing dbghelp.dll or a bad path. A false from the
                // native call itself is returned without logging.
                KLogs.error(e, dumpFile);
                return false;
            }
        }
    }
}
