/*
 * Holds static P/Invoke declarations for shell32 and kernel32 together with a print method that
 * discards its message, and its private constructor prevents instances.
 */
using System;
using System.Runtime.InteropServices;

namespace kwinconflict
{
    public sealed class ShellInterop
    {
        [DllImport("shell32.dll")]
        public static extern void SHChangeNotify(int eventID, uint flags, IntPtr item1, IntPtr item2);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern void OutputDebugString(string message);

        private ShellInterop()
        {
        }

        public static void print(string message)
        {
        }
    }
}
