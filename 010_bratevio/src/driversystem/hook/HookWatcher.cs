using System;
using System.IO;
using System.Runtime.InteropServices;
using com.zalsalio.kabala.commons;
using bratevio.dokan;

namespace bratevio.driversystem.hook
{
    /// <summary>
    /// Explorer's side of the drive: the windows that show the drive's folders.
    /// </summary>
    class HookWatcher
    {
        /// <summary>
        /// Tells Explorer that the folder's content changed, so the windows showing it list it
        /// again. The shell call is Windows-only: where it fails it is logged, the refresh is only
        /// a display matter.
        /// </summary>
        public static void RefershExpolorerWindow(string virtualpath)
        {
            try
            {
                KabalaSystemUI.SHChangeNotify(KabalaSystemUI.SHChangeNotifyEvents.UpdateDir,
                    KabalaSystemUI.SHChangeNotifyFlags.PathA | KabalaSystemUI.SHChangeNotifyFlags.FlushNoWait,
                    Marshal.StringToHGlobalAnsi(Path.GetFullPath(virtualpath)), IntPtr.Zero);
            }
            catch (Exception e)
            {
                KLogs.error(e, virtualpath);
            }
        }

        /// <summary>
        /// Called once the drive is mounted. Explorer's copy, move and delete on the drive reach
        /// winhook.HookService on the program's IPC channel, which Program hosts from the start;
        /// the library Explorer loads for that is not part of this project, so nothing more is
        /// started here.
        /// </summary>
        public static void launcherExplorerWatcher()
        {
            KLogs.info("Explorer hook service: " + commons.KWinSession.ParseSessionIpcUrl("ipc://bratevio/hookService"));
        }
    }
}
