/*
 * Runs the program's tray icon. initTray first shows a plain icon on a UI thread of its own. init
 * or initoffline then swaps it, through dropStartIcon, for an icon with a context menu whose
 * entries run Util.openDriver, the embedded web window, the cache, settings, log export, and exit
 * or restart. The icon, its menu, the owning control ui and the web window are static, so the
 * static balloon, flicker, invoke and exit helpers reach whichever icon is current. Balloons are
 * posted to the owning thread and throttled to one per 3 s, and the exit path tears down session,
 * helpers and IPC before ending the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Timers;
using System.Web;
using System.Windows.Forms;
using com.zalsalio.kabala.commons;
using kabala.sdk;

namespace bratevio {
    /// <summary>
    /// Instances hold mainWindow for the menu handlers; state shared across threads is static.
    /// </summary>
    class Tray {

        private Form mainWindow;

        public Tray(Form mainWindow){
            this.mainWindow = mainWindow;
        }

        /// <summary>
        /// Chooses by KParam.LoginAfter: the embedded web page when it equals the open-web option,
        /// otherwise Util.openDriver.
        /// </summary>
        private void TrayMenu_DriverOpen_Click(object sender, MouseEventArgs e){
            if(KParam.LoginAfter.Equals(KGlobal.LoginAterOp_OpenWeb)){
                KLogs.info("加载完成打开嵌入式网页");
                openWebClient();
            }else{    
                Util.openDriver();
            }
        }

        private void Tray_MouseClick(object sender, MouseEventArgs e){
            if (KParam.LoginAfter.Equals(KGlobal.LoginAterOp_OpenWeb)){
                KLogs.info("加载完成打开嵌入式网页");
                openWebClient();
            }else{
                KLogs.info("加载完成打开虚拟盘");
                Util.openDriver();
            }
        }


        /// <summary>
        /// Wired to the icon's double-click in init; the early return keeps the drive from opening
        /// after the web page.
        /// </summary>
        private void notifyIcon1_DoubleClick(Object Sender, EventArgs e) {
            if (KParam.LoginAfter.Equals(KGlobal.LoginAterOp_OpenWeb)){
                KLogs.info("加载完成打开嵌入式网页");
                openWebClient();
                return;
            }
            KLogs.info("加载完成打开虚拟盘");
            Util.openDriver();
        }

        /// <summary>
        /// Offline icon with only drive, log export and exit entries; clicks on the icon go
        /// straight to Util.openDriver without looking at KParam.LoginAfter. dropStartIcon runs
        /// first so the start icon is disposed and ui points at a control on this thread before the
        /// new NotifyIcon exists.
        /// </summary>
        public void initoffline() {
            dropStartIcon();
            tray = new NotifyIcon();
            tray.Icon = new Icon(KFileTools.parsePath(KCommonTools.getExeParentPath() + "/logo.ico"), 16, 16);
            tray.Visible = true;
            tray.Text = commons.KLanguage.getValue("k.drivername");

            tray.DoubleClick+=(s,e)=>{
                Util.openDriver();
            };
            tray.MouseClick += (s, e) => {
                // Only the left button opens; right clicks are left to the ContextMenuStrip.
                if (e.Button.Equals(MouseButtons.Left)){
                    Util.openDriver();
                }
            };

            ToolStripItem driveritem = new ToolStripMenuItem();
            driveritem.Text = commons.KLanguage.getValue("k.tray.opendriver");
            driveritem.Click+=(s,e)=>{
                Util.openDriver();
            };
            // Items are appended to the static trayMenu, the same strip initTray gave the start
            // icon.
            trayMenu.Items.Add(driveritem);
            ToolStripSeparator 分割线two = new ToolStripSeparator();
            trayMenu.Items.Add(分割线two);
            ToolStripItem tool_log = new ToolStripMenuItem();
            tool_log.Text = commons.KLanguage.getValue("k.exportlog");
            tool_log.Click += TrayMenu_Export_Log;
            trayMenu.Items.Add(tool_log);

            ToolStripItem tool_exit = new ToolStripMenuItem();
            tool_exit.Text = commons.KLanguage.getValue("k.tray.exit");
            tool_exit.Click += TrayMenu_Exit_Click;
            trayMenu.Items.Add(tool_exit);

            tray.ContextMenuStrip = trayMenu;
        }


        /// <summary>
        /// Full menu: drive, web page, cache, settings, log export, then a separator before
        /// destroy-session and exit. Balloons and invoke calls are posted to a control made on this
        /// calling thread, so they run only while this thread pumps messages.
        /// </summary>
        public void init() {
            dropStartIcon();
            tray = new NotifyIcon();
            // With a null mainWindow the resize hook is skipped and the settings entry does
            // nothing.
            if (mainWindow != null){
                mainWindow.Resize += new EventHandler(MainWindow_Resize);
            }

            tray.Icon = new Icon(KFileTools.parsePath(KCommonTools.getExeParentPath() + "/logo.ico"), 16, 16);
            tray.Visible = true;
            tray.Text = commons.KLanguage.getValue("k.drivername");

            // No MouseClick handler here, unlike initoffline: only a double-click opens something.
            tray.DoubleClick += new EventHandler(notifyIcon1_DoubleClick);

            ToolStripItem driveritem = new ToolStripMenuItem();
            driveritem.Text = commons.KLanguage.getValue("k.tray.opendriver");
            // Resolves to the EventArgs overload; the MouseEventArgs one does not fit
            // EventHandler.
            driveritem.Click += new EventHandler(TrayMenu_DriverOpen_Click);
            trayMenu.Items.Add(driveritem);

            ToolStripItem explorer = new ToolStripMenuItem();
            explorer.Text = commons.KLanguage.getValue("k.tray.openexplorer");
            explorer.Click += TrayMenu_Open_Explorer;
            trayMenu.Items.Add(explorer);
            // 分割5 goes after the explorer entry and 分割线 before destroy, though both are made here.
            ToolStripSeparator 分割5 = new ToolStripSeparator();
            ToolStripSeparator 分割线 = new ToolStripSeparator();
            trayMenu.Items.Add(分割5);
            ToolStripItem cache = new ToolStripMenuItem();
            cache.Text = commons.KLanguage.getValue("k.tray.cache");
            cache.Click+=TrayMenu_Open_Cache;
            trayMenu.Items.Add(cache);
            ToolStripItem tray_setting = new ToolStripMenuItem();
            tray_setting.Text = commons.KLanguage.getValue("k.tray.config");
            tray_setting.Click += TrayMenu_Main_Click;
            trayMenu.Items.Add(tray_setting);
            ToolStripItem tray_log = new ToolStripMenuItem();
            tray_log.Text = commons.KLanguage.getValue("k.exportlog");
            tray_log.Click+=TrayMenu_Export_Log;
            trayMenu.Items.Add(tray_log);
            trayMenu.Items.Add(分割线);
            ToolStripItem tray_destroy = new ToolStripMenuItem();
            tray_destroy.Text = commons.KLanguage.getValue("k.tray.destroy");
            tray_destroy.Click += TrayMenu_Main_Destory;
            trayMenu.Items.Add(tray_destroy);

            ToolStripItem tray_exit = new ToolStripMenuItem();
            tray_exit.Text = commons.KLanguage.getValue("k.tray.exit");
            tray_exit.Click += TrayMenu_Exit_Click;
            trayMenu.Items.Add(tray_exit);

            tray.ContextMenuStrip = trayMenu;
        }

        /// <summary>
        /// Static so the static helpers reach whichever icon initTray, init or initoffline made
        /// last.
        /// </summary>
        static NotifyIcon tray = null;
        static ContextMenuStrip trayMenu = new ContextMenuStrip();
        /// <summary>
        /// flickerEnable stops a second start, flickerTimes counts ticks to pick the frame, and
        /// flickerTimer is built once and then only enabled or disabled.
        /// </summary>
        private static bool flickerEnable = false;
        private static int flickerTimes = 0;
        private static System.Timers.Timer flickerTimer = null;
        /// <summary>
        /// The single embedded web window, created or reused by openWebClient.
        /// </summary>
        private static Webview webclient = null;
        /// <summary>
        /// Blinks the icon every 500 ms until resetFlicker; the Elapsed handler runs on a
        /// thread-pool thread. Tick 1 makes flickerTimes 1, odd, so none.ico; tick 2 makes it 2,
        /// even, so focus.ico, and so on.
        /// </summary>
        public static void startFlicker(){
            if (flickerEnable){
                return;
            }
            flickerEnable = true;
            // Timer and handler are made on the first call only, so the handler is never attached
            // twice; later calls just re-enable it.
            if(flickerTimer==null){
                flickerTimer = new System.Timers.Timer();
                flickerTimer.Elapsed += (sender, e) => {
                    // A tick arriving after flickerEnable was cleared restores the normal icon
                    // instead of drawing a frame.
                    if (!flickerEnable){
                        resetFlicker();
                        return;
                    }
                    flickerTimes++;
                    if (flickerTimes % 2 == 0){
                        tray.Icon = new Icon(KFileTools.parsePath(KCommonTools.getExeParentPath() + "/focus.ico"), 16, 16);
                        return;
                    }
                    tray.Icon = new Icon(KFileTools.parsePath(KCommonTools.getExeParentPath() + "/none.ico"), 16, 16);
                };
                flickerTimer.Interval = 500;
                flickerTimer.Start();
            }
            // Needed on later calls, where resetFlicker left the timer disabled.
            flickerTimer.Enabled = true;
            // The tooltip carries a message text while blinking; resetFlicker puts the program
            // name back.
            tray.Text = commons.KLanguage.getValue("e.1052");
        }

        /// <summary>
        /// Zeroing flickerTimes makes the next blink start on none.ico again.
        /// </summary>
        public static void resetFlicker(){
            flickerEnable = false;
            if(flickerTimer!=null){
                flickerTimer.Enabled = false;
            }
            tray.Icon = new Icon(KFileTools.parsePath(KCommonTools.getExeParentPath() + "/logo.ico"), 16, 16);
            tray.Text = commons.KLanguage.getValue("k.drivername");
            flickerTimes = 0;
            flickerEnable = false;
        }

        /// <summary>
        /// Control on the thread that owns the tray icon (initTray's own thread, then the one that
        /// ran init or initoffline), through which the icon is used whatever thread asks.
        /// </summary>
        private static Control ui = null;
        /// <summary>
        /// Guards lastBalloon, the time the last balloon was let through, which any calling thread
        /// reads and writes.
        /// </summary>
        private static object balloonlock = new object();
        private static DateTime lastBalloon = DateTime.MinValue;
        /// <summary>
        /// Used both as the throttle gap and as the balloon timeout.
        /// </summary>
        private const int BalloonInterval = 3000;

        /// <summary>
        /// The tray icon from the start, before login, on a UI thread of its own (the login
        /// dialog's loop ends when login hides it); init or initoffline replace it with the icon
        /// that carries the menu.
        /// </summary>
        public static void initTray(){
            // The caller blocks until the thread has built tray and ui or failed, so code after
            // initTray can already post balloons.
            ManualResetEvent ready = new ManualResetEvent(false);
            Thread t = new Thread(() => {
                bool created = false;
                try{
                    Control c = new Control();
                    // Reading Handle creates the window handle on this thread; without it
                    // InvokeRequired reports false and BeginInvoke throws.
                    c.CreateControl();
                    IntPtr handle = c.Handle;
                    tray = new NotifyIcon();
                    tray.Icon = new Icon(KFileTools.parsePath(KCommonTools.getExeParentPath() + "/logo.ico"), 16, 16);
                    tray.Text = commons.KLanguage.getValue("k.drivername");
                    tray.ContextMenuStrip = trayMenu;
                    tray.Visible = true;
                    // Left to the program's end, not to the finalizer: under Mono that one would
                    // still reach for the display connection, already closed then, and fail the exit.
                    GC.SuppressFinalize(tray);
                    ui = c;
                    created = true;
                }catch (Exception e){
                    KLogs.error(e);
                }finally{
                    // Set in finally so initTray returns even when building the icon throws; ui is
                    // then not set by this call.
                    ready.Set();
                }
                if (created){
                    // With no form, this loop runs until Application.Exit or ExitThread; the
                    // background flag keeps it from holding the process open.
                    Application.Run();
                }
            });
            t.IsBackground = true;
            // WinForms controls and NotifyIcon need a single-threaded apartment.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            ready.WaitOne();
        }

        /// <summary>
        /// The start icon of initTray gives way to the one init or initoffline make on the calling
        /// thread: it is removed on its own thread, and from here on the icon's calls go to the
        /// calling thread.
        /// </summary>
        private static void dropStartIcon(){
            // Old icon and owner are captured before ui is swapped.
            NotifyIcon start = tray;
            Control startOwner = ui;
            Control c = new Control();
            c.CreateControl();
            // As in initTray, reading Handle binds the new control to this thread so invoke and
            // showBalloon post here.
            IntPtr handle = c.Handle;
            ui = c;
            if (start == null){
                return;
            }
            // BeginInvoke does not wait, so the old icon may go away a moment after this method
            // returns.
            if (startOwner != null && startOwner.InvokeRequired){
                startOwner.BeginInvoke(new MethodInvoker(start.Dispose));
            }else{
                start.Dispose();
            }
        }

        /// <summary>
        /// Runs an action on the thread that owns the tray icon, as a click on its menu does.
        /// </summary>
        internal static void invoke(MethodInvoker action){
            // With ui null, or already on its thread, the action runs at once on the caller's
            // thread; otherwise it is queued and invoke returns before it runs.
            if (ui != null && ui.InvokeRequired){
                ui.BeginInvoke(action);
            }else{
                action();
            }
        }

        /// <summary>
        /// The public forms differ only in icon and in whether the 3 s throttle applies; all go
        /// through showBalloon.
        /// </summary>
        public static void ShowSuccessInfo(string text){
            ShowSuccessInfo("", text);
        }

        public static void ShowSuccessInfo(string title, string text){
            showBalloon(title, text, ToolTipIcon.Info, false);
        }

        public static void ShowTipsInfo(string title, string text){
            showBalloon(title, text, ToolTipIcon.Info, false);
        }

        public static void ShowErrorInfo(string title, string text){
            showBalloon(title, text, ToolTipIcon.Error, false);
        }

        public static void ShowErrorInfoIgnoreTime(string text){
            ShowErrorInfoIgnoreTime("", text);
        }

        public static void ShowErrorInfoIgnoreTime(string title, string text){
            showBalloon(title, text, ToolTipIcon.Error, true);
        }

        public static void ShowSuccessInfoIgnoreTime(string text){
            ShowSuccessInfoIgnoreTime("", text);
        }

        public static void ShowSuccessInfoIgnoreTime(string title, string text){
            showBalloon(title, text, ToolTipIcon.Info, true);
        }

        /// <summary>
        /// Same as ShowErrorInfo with an empty title.
        /// </summary>
        public static void error(string text){
            showBalloon("", text, ToolTipIcon.Error, false);
        }

        /// <summary>
        /// A balloon on the tray icon. Without ignoreTime it is dropped when another was shown
        /// less than 3 s before; the IgnoreTime forms always show.
        /// </summary>
        private static void showBalloon(string title, string text, ToolTipIcon icon, bool ignoreTime){
            // Logged before the throttle, so dropped balloons still reach the log.
            KLogs.info("tray", title, text);
            lock (balloonlock){
                // Example: a balloon at 0 s sets lastBalloon; one at 2 s is dropped (2000 < 3000);
                // one at 3.5 s shows. An IgnoreTime balloon also resets lastBalloon and so pushes
                // back the next normal one.
                if (!ignoreTime && (DateTime.Now - lastBalloon).TotalMilliseconds < BalloonInterval){
                    return;
                }
                // Stamped before the ui and tray check, so a balloon that cannot be shown still
                // starts the 3 s window.
                lastBalloon = DateTime.Now;
            }
            if (ui == null || tray == null){
                return;
            }
            try{
                // Posted rather than called, so the NotifyIcon is touched only on ui's thread;
                // errors there are logged by the inner catch.
                ui.BeginInvoke(new MethodInvoker(() => {
                    try{
                        // ShowBalloonTip rejects null or empty text, hence the single space; a
                        // null title becomes empty.
                        tray.ShowBalloonTip(BalloonInterval, title ?? "", text == null || text.Length == 0 ? " " : text, icon);
                    }catch (Exception e){
                        KLogs.error(e);
                    }
                }));
            }catch (Exception e){
                KLogs.error(e);
            }
        }

        /// <summary>
        /// Empty; attached in init only when mainWindow is given.
        /// </summary>
        void MainWindow_Resize(object sender, EventArgs e){
        }

        /// <summary>
        /// Ends the session and starts a new instance with relogin through restartProgram(true).
        /// </summary>
        private void TrayMenu_Main_Destory(object sender, EventArgs e)
        {
            KLogs.info("销毁会话,退出程序");
            restartProgram(true);
        }

        /// <summary>
        /// Opens the drive, then starts kwinexplorer.
        /// </summary>
        private void TrayMenu_DriverOpen_Click(object sender, EventArgs e){
            Util.openDriver();
            Util.startKWinExplorer();
        }

        private void TrayMenu_Main_Click(object sender, EventArgs e){
            if(mainWindow!=null)
            {
                // Normal state first, so a minimized window is restored before it is raised and
                // shown.
                mainWindow.WindowState = FormWindowState.Normal;
                mainWindow.BringToFront();
                mainWindow.Show();
            }
        }

        /// <summary>
        /// Access key id of the session the current webclient was opened for.
        /// </summary>
        private static string lastAccesskeyid = "";
        private static object weblock = new object();
        /// <summary>
        /// Work runs on KGlobal.mainWindow's thread and under weblock, so calls from any thread act
        /// on the one webclient in turn.
        /// </summary>
        public static void openWebClient(){
            System.Windows.Forms.MethodInvoker method = new System.Windows.Forms.MethodInvoker(()=>{
            lock(weblock){
            string title =  commons.KLanguage.getValue("k.drivername");
            // A session with another access key id gets a fresh window: the old one is closed and
            // disposed, then rebuilt below against the current endpoint.
            if(!KStringTools.eq(lastAccesskeyid,kabala.sdk.KabalaSession.getAccesskeyid())&&webclient!=null){
                webclient.Close();
                webclient.Dispose();
                webclient = null;
            }
            if(webclient==null){
                // The closing callback hides the window, so the same webclient is shown again on
                // the next call.
                Webview.OnWindowClosing closing = ()=>{
                    webclient.Hide();
                    return true;
                };
                string url = KabalaSession.getEndpoint() + "/main/index.html";
                lastAccesskeyid = KabalaSession.getAccesskeyid();
                webclient = new Webview(title, url,closing,null,null);
                webclient.ShowInTaskbar = true;
                webclient.Show();
            }else{
                webclient.ShowInTaskbar = true;
                webclient.WindowState = FormWindowState.Maximized;
                webclient.Activate();
                webclient.Show();
            }
            }});
            // Returns at once; the window is made or shown later on the main window's thread.
            KGlobal.mainWindow.BeginInvoke(method);
        }


        private void TrayMenu_Open_Explorer(object sender, EventArgs e){
            openWebClient();
        }

        private void TrayMenu_Open_Cache(object sender, EventArgs e){
            // Util.OpenCache runs on its own thread, leaving the menu's thread free.
            new Thread(() => {
                Util.OpenCache();
            }).Start();
            
        }

        /// <summary>
        /// Recursive file listing: each entry is a name and a flag whose text "true" marks a
        /// folder, which is descended into. Only file paths are returned, and a null listing yields
        /// an empty list.
        /// </summary>
        List<string> getFileList(string dir) {
            List<string> paths = new List<string>();
            string[][] dirlist = KFileTools.getDirList(dir, true, true);
            if (dirlist != null) {
                for (int k = 0; k < dirlist.Length; k++) {
                    if (dirlist[k][1].Equals("true")) {
                        paths.AddRange(getFileList(KFileTools.parsePath(dir + "/" + dirlist[k][0])));
                    }else{
                        paths.Add(KFileTools.parsePath(dir + "/" + dirlist[k][0]));
                    }
                }
            }
            return paths;
        }
        /// <summary>
        /// Zips the folder named by the log4net.homedir environment variable into KLog.zip on the
        /// desktop, on a separate thread so zipping and dialogs don't block the tray. A zip failure
        /// is logged and reported by message; other failures are only logged.
        /// </summary>
        void TrayMenu_Export_Log(object sender, EventArgs e) {
            new Thread(() => {
                try{
                    string dir = Environment.GetEnvironmentVariable("log4net.homedir");
                    string zippath = KFileTools.parsePath(Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "/KLog.zip");
                    try{
                        KZipTools.doZip(dir,zippath);
                        KDialogTools.Info(commons.KLanguage.getValue("k.1025",KFileTools.getName(zippath)), commons.KLanguage.getValue("k.exportlog"));
                    }catch (Exception ze){
                        KLogs.error(ze);
                        KDialogTools.message(commons.KLanguage.getValue("e.1033"));
                    }
                
                }catch (Exception ee){
                    KLogs.error(ee);
                }
            }).Start();
            
        }
        public static void TrayMenu_Exit_Click(object sender, EventArgs e){
            KLogs.info("退出程序");
            restartProgram(false);
        }

        /// <summary>
        /// Order: hide the icon, unmount when KParam.enableWebdriver is set, end session and login
        /// (failures logged, exit goes on), stop IPC and the daemon observer, kill kwinexplorer and
        /// kwinbrowser. With renewable, a hidden bratevio.exe relogin starts before this process
        /// exits with code 0.
        /// </summary>
        public static void restartProgram(bool renewable){
            // Hidden first so the icon does not linger once the process is gone.
            tray.Visible = false;
            if (KParam.enableWebdriver) {
                WebdvaUtils.UnMount();
            }
            try{
                kabala.sdk.KabalaSession.destory();
                ConfigManager.destoryLogin();
            }catch (Exception ex) {
                KLogs.error(ex);
            }
            Program.shutdownIPC();
            kwindeamon.ObserverApis.CommandObserverQuit();
            KCommonTools.killUserProcess("kwinexplorer");
            KCommonTools.killUserProcess("kwinbrowser");
            if (renewable) {
                Process p = new Process();
                p.StartInfo.CreateNoWindow = true;//指定不显示程序窗口
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;//设置窗口模式为隐藏
                p.StartInfo.WorkingDirectory = KCommonTools.getExeParentPath();
                // Full path: Mono looks a relative name up in the current folder, not in WorkingDirectory.
                p.StartInfo.FileName = System.IO.Path.Combine(KCommonTools.getExeParentPath(), "bratevio.exe");
                p.StartInfo.Arguments = " relogin ";
                // Started before exit, so the new instance may run while this one is still
                // shutting down.
                p.Start();
            }
            com.zalsalio.kabala.commons.KCommonTools.exit();
            // Ends the process even while foreground threads remain.
            Environment.Exit(0);
        }
    }
}
