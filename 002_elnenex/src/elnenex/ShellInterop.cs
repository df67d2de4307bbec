/*
 * Holds the native shell32 and kernel32 entry points used by the overlay handler, plus the print
 * diagnostic sink.
 */
using System;
using System.Runtime.InteropServices;

namespace elnenex
{
    public sealed class ShellInterop
    {
        [DllImport("shell32.dll")]
        public static extern void SHChangeNotify(Int32 eventID,
                                                 uint flags,
                                                 nint item1,
                                                 nint item2);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern void OutputDebugString(string message);

        private ShellInterop() { }
        /// <summary>
        /// The body is empty, so every message passed here, including the exception texts from
        /// ElneNex, is discarded.
        /// </summary>
        public static void print(string message)
        {
        }

    }



}
