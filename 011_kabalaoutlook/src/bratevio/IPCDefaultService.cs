using System;
using System.Windows.Forms;
using bratevio.dokan;
using com.zalsalio.kabala.commons;

namespace bratevio
{
    /// <summary>
    /// The running program's IPC service ("defaultService" on its session channel). It is
    /// registered SingleCall: every call gets a new object, so it keeps no state of its own and
    /// works on the program's static windows and tray.
    /// </summary>
    public class IPCDefaultService : MarshalByRefObject
    {
        /// <summary>
        /// Returns an empty string for any input.
        /// </summary>
        public string getSpacePaths(string pathArray)
        {
            return "";
        }

        public void openUrl(string url)
        {
        }

        /// <summary>
        /// Drops the drive's cached entry and listing of that cloud path, so the drive reads it
        /// from the server again.
        /// </summary>
        public void RefershDriverCache(string url)
        {
            // Drops both the file entry and the folder listing for this path. Callers pass either
            // an uploaded file's path or the folder they uploaded into.
            DokanFile.CleanFileCache(url);
            DokanFile.CleanDirCache(url);
        }

        /// <summary>
        /// Brings the program's window to the front: the main window after login, else the login
        /// window.
        /// </summary>
        public void activeWindow()
        {
            if (KGlobal.mainWindow != null)
            {
                // IPC calls arrive on a remoting thread, so BeginInvoke posts the activation to
                // the window's own UI thread and returns without waiting for it.
                KGlobal.mainWindow.BeginInvoke(new MethodInvoker(KGlobal.mainWindow.activeTopLevel));
            }
            else if (LoginWindow.window != null)
            {
                LoginWindow.window.BeginInvoke(new MethodInvoker(LoginWindow.window.activeTopLevel));
            }
        }

        /// <summary>
        /// The tray's exit, run on the tray's thread as its menu click is, so this call returns to
        /// its caller before the program ends.
        /// </summary>
        public void doExit()
        {
            KLogs.info("收到退出命令");
            Tray.invoke(delegate { Tray.TrayMenu_Exit_Click(null, null); });
        }

        /// <summary>
        /// What a second start of the program does to this one: the tray's double-click action,
        /// the web client or the drive as the after-login setting says.
        /// </summary>
        public void doOpenYunpan()
        {
            KLogs.info("再次启动: 打开云盘");
            // Any after-login value other than the web-client one opens the drive.
            if (KParam.LoginAfter.Equals(KGlobal.LoginAterOp_OpenWeb))
            {
                Tray.openWebClient();
                return;
            }
            Util.openDriver();
        }
    }
}
