using com.zalsalio.kabala.commons;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace bratevio
{
    public class CacheManage
    {
        [DllImport("Kernel32.dll")]
        public static extern int SetProcessWorkingSetSize(IntPtr process, int minSize, int maxSize);
        public static void init()
        {
            KLogs.info("内存监听线程启动");
            new Thread(() => {
                while (true)
                {
                    try
                    {
                        // Sleeps first, so the first check comes 10 seconds after start; errors
                        // are logged and the loop keeps going.
                        Thread.Sleep(10 * 1000);
                        ClearMemory();
                    }
                    catch (Exception e)
                    {
                        KLogs.error(e);
                    }
                }
            }) { IsBackground = true }.Start();
        }
        public static void ClearMemory()
        {
            long memory = Process.GetCurrentProcess().PrivateMemorySize64;
            // Threshold is private bytes: 150 * 1024 * 1024 = 157,286,400.
            if (memory > 150 * 1024 * 1024)
            {
                KLogs.info("注意 内存已经超过150M了", KStringTools.formatSize(memory));
                GC.Collect();
                GC.WaitForPendingFinalizers();
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    // -1 for both sizes asks Windows to trim the working set as far as possible,
                    // after the collection has freed what it can.
                    SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, -1, -1);
                }
            }
        }
    }
}
