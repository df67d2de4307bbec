using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using com.zalsalio.kabala.commons;

namespace commons
{
    /// <summary>
    /// Tray balloons for the parts without a tray of their own. The icon lives on its own UI
    /// thread, created on first use; callers only post to it, so no call waits on a balloon.
    /// Balloons without "IgnoreTime" are dropped when another was shown less than 3 s before.
    /// </summary>
    public static class Tray
    {
        private const int Interval = 3000;
        private static readonly object sync = new object();
        private static Control ui;
        private static NotifyIcon icon;
        private static DateTime lastShown = DateTime.MinValue;

        public static void initTray()
        {
            getUi();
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
            Control c = getUi();
            if (c == null) return;
            try
            {
                c.BeginInvoke((MethodInvoker)(() =>
                {
                    try
                    {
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

        private static Control getUi()
        {
            lock (sync)
            {
                if (ui != null) return ui;
                var ready = new ManualResetEvent(false);
                Control created = null;
                var t = new Thread(() =>
                {
                    try
                    {
                        var c = new Control();
                        c.CreateControl();
                        IntPtr handle = c.Handle;
                        string ico = KCommonTools.getExeParentPath() + "/logo.ico";
                        icon = new NotifyIcon();
                        icon.Icon = File.Exists(ico) ? new Icon(ico, 16, 16) : SystemIcons.Application;
                        icon.Text = KLanguage.getValue("k.drivername");
                        icon.Visible = true;
                        // Left to the program's end, not to the finalizer: under Mono that one runs at
                        // exit, after the display connection is closed, and fails the exit (code 255).
                        GC.SuppressFinalize(icon);
                        created = c;
                    }
                    catch (Exception e)
                    {
                        KLogs.error(e);
                    }
                    ready.Set();
                    if (created != null) Application.Run();
                });
                t.IsBackground = true;
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
                ready.WaitOne(5000);
                ui = created;
                return ui;
            }
        }
    }
}
