/*
 * Static P/Invoke helpers for sending shell change notifications and for writing tagged
 * debug-output lines. Each line carries the managed thread id, so concurrent shell calls can be
 * told apart.
 */
using System;
using System.Runtime.InteropServices;

namespace kwinwaiting
{
    public sealed class ShellInterop
    {
        [DllImport("shell32.dll")]
        public static extern void SHChangeNotify(int eventID, uint flags,
                            IntPtr item1, IntPtr item2);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern void OutputDebugString(string message);

        /// <summary>
        /// The private constructor keeps the class static-only.
        /// </summary>
        private ShellInterop() { }

        public static void print(String message)
        {
            // Example output: "[GALVORA ICON] kwinwaiting [7] path=C:\a.txt ipc=...".
            OutputDebugString("[GALVORA ICON] kwinwaiting [" + System.Threading.Thread.CurrentThread.ManagedThreadId + "] " + message);
        }
    }
}
