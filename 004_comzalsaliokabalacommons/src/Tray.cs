using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using com.zalsalio.kabala.commons;

namespace commons
{
    /// <summary>
    /// Tray balloons for the parts without a tray of their own. The icon lives on a UI thread the
    /// program already runs: the one that called initTray, else that of its first open window; Tray
    /// runs no message loop of its own (under Mono a second loop takes the X events that other
    /// windows wait for). Callers only post to it, so no call waits on a balloon; without such a
    /// thread a balloon is only logged. Balloons without "IgnoreTime" are dropped when another was
    /// shown less than 3 s before.
    /// </summary>
    public static class Tray
    {
        private const int Interval = 3000;
        private static readonly object sync = new object();
        private static Control ui;
        private static Control owner;
        private static NotifyIcon icon;
        private static DateTime lastShown = DateTime.MinValue;

        /// <summary>Takes the calling thread, which runs the program's message loop, for the icon.</summary>
        public static void initTray()
        {
            try
            {
                var c = new Control();
                c.CreateControl();
                IntPtr handle = c.Handle;
                ui = c;
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
        }

        public static void ShowSuccessInfo(string msg)
        {
            ShowSuccessInfo("", msg);
        }

        public static void ShowSuccessInfo(string title, string msg)
        {
            show(title, msg, ToolTipIcon.Info, false);
        }

        public static void ShowErrorInfo(string title, string msg)
        {
            show(title, msg, ToolTipIcon.Error, false);
        }

        public static void ShowErrorInfoIgnoreTime(string title, string msg)
        {
            show(title, msg, ToolTipIcon.Error, true);
        }

        public static void ShowSuccessInfoIgnoreTime(string title, string msg)
        {
            show(title, msg, ToolTipIcon.Info, true);
        }

        public static void error(string msg)
        {
            show("", msg, ToolTipIcon.Error, false);
        }

        private static void show(string title, string msg, ToolTipIcon tipIcon, bool ignoreTime)
        {
            KLogs.info("tray", title, msg);
            lock (sync)
            {
                if (!ignoreTime && (DateTime.Now - lastShown).TotalMilliseconds < Interval) return;
                lastShown = DateTime.Now;
            }
            try
            {
                Control c = ui;
                if (c == null)
                {
                    foreach (Form f in Application.OpenForms)
                    {
                        if (f.IsHandleCreated) { c = f; break; }
                    }
                }
                if (c == null) return;
                c.BeginInvoke((MethodInvoker)(() =>
                {
                    try
                    {
                        if (owner != c) newIcon(c);
                        icon.ShowBalloonTip(Interval, title ?? "", msg == null || msg.Length == 0 ? " " : msg, tipIcon);
                    }
                    catch (Exception e)
                    {
                        KLogs.error(e);
                    }
                }));
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
        }

        /// <summary>The icon on the thread of c (a window closed since takes its icon with it).</summary>
        private static void newIcon(Control c)
        {
            string ico = KCommonTools.getExeParentPath() + "/logo.ico";
            icon = new NotifyIcon();
            icon.Icon = File.Exists(ico) ? new Icon(ico, 16, 16) : SystemIcons.Application;
            icon.Text = KLanguage.getValue("k.drivername");
            icon.Visible = true;
            // Left to the program's end, not to the finalizer: under Mono that one runs at
            // exit, after the display connection is closed, and fails the exit (code 255).
            GC.SuppressFinalize(icon);
            owner = c;
        }
    }
}
