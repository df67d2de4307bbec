/*
 * Holds the shell and debug-output native imports and the print sink that the overlay handler logs
 * through.
 */
using System;
using System.Runtime.InteropServices;

namespace kwinlock
{
    public sealed class ShellInterop
    {

        [DllImport("shell32.dll")]
        public static extern void SHChangeNotify(int eventID, uint flags, IntPtr item1, IntPtr item2);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern void OutputDebugString(string message);

        // to disable this class from being instanced
        private ShellInterop() { }
        /// <summary>
        /// The body is empty, so every message passed in is dropped.
        /// </summary>
        public static void print(string message) {
        }
    }
}
