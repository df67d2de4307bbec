using com.zalsalio.kabala.commons;
using CefSharp;
using CefSharp.WinForms;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using commons;
using bratevio.filesync;
using bratevio.dokan;

namespace bratevio
{
    /// <summary>
    /// The window opened after login (LoginControl.threadOpenWindow): settings, sync folders and
    /// transfers on page/main.html. Closing it only hides it; the tray's settings item shows it
    /// again, and the program ends through the tray's exit. The page's objects: UIControl (the
    /// main page's UIControl, as the login page has its LoginControl) and configclient (the
    /// settings, ConfigManager).
    /// </summary>
    public class MainWindow : Form
    {
        private ChromiumWebBrowser chromeBrowser = null;

        public MainWindow()
        {
            this.Icon = System.Drawing.Icon.ExtractAssociatedIcon(KFileTools.parsePath(KCommonTools.getExeParentPath() + "/logo.ico"));
            this.Text = KLanguage.getValue("k.drivername");
            this.Width = 1000;
            this.Height = 680;
            this.StartPosition = FormStartPosition.CenterScreen;

            chromeBrowser = new ChromiumWebBrowser(KCommonTools.getExeParentPath() + "/page/main.html");
            chromeBrowser.Dock = DockStyle.Fill;
            chromeBrowser.KeyboardHandler = new CEFKeyBoardHander();
            BindingOptions options = new BindingOptions();
            options.CamelCaseJavascriptNames = false;
            chromeBrowser.JavascriptObjectRepository.Register("UIControl", new UIControl(), false, options);
            chromeBrowser.JavascriptObjectRepository.Register("configclient", new ConfigManager(), false, options);
            this.Controls.Add(chromeBrowser);

            this.FormClosing += MainWindow_FormClosing;
            this.Shown += MainWindow_Shown;

            KGlobal.mainWindow = this;
            // The full tray menu; its settings item shows this window.
            new Tray(this).init();
            startAfterLogin();
        }

        /// <summary>
        /// What runs once logged in (the session has set the account's data folders): the sync
        /// tables, the sync folders of the settings with their watchers, the cleanups of expired
        /// logs and of the stores of folders no longer synced, the job loop, the periodic compare,
        /// the memory trimmer, the link to the watchdog, and the drive (DokanCtrl.DokanInit). A
        /// drive that cannot be mounted (no Dokan driver) is said in the tray; the rest runs on.
        /// </summary>
        private void startAfterLogin()
        {
            FileSyncDatabase.CreateTableOfNotExist();
            startSyncFolders();
            FileErrorTask.cleanExpireLogs();
            FileExecLogs.cleanExpireLogs();
            FileSyncInfo.ClearFileSyncLeveldb();
            FileJob.Startup();
            FileSyncCompareTask.startTask();
            CacheManage.init();
            kwindeamon.ObserverApis.KeepliveObserverOnProcess();
            try
            {
                DokanCtrl.DokanInit();
            }
            catch (Exception e)
            {
                KLogs.error(e);
                Tray.ShowErrorInfo(KLanguage.getValue("k.drivername"), "虚拟盘加载失败: " + e.Message);
            }
        }

        /// <summary>
        /// The sync folders saved as running (status 1), as UIControl.UpsetSyncConfig starts one:
        /// an empty sync type is two-way; a folder that cannot be watched is logged and left out.
        /// </summary>
        private void startSyncFolders()
        {
            foreach (Dictionary<string, object> config in ConfigManager.ListSyncConfigs())
            {
                try
                {
                    if (!"1".Equals(config["status"].ToString()))
                    {
                        continue;
                    }
                    FileSyncObject localFileDriver = new FileSyncObject();
                    localFileDriver.id = config["id"].ToString();
                    localFileDriver.local = KFileTools.parsePath(config["localPath"].ToString());
                    localFileDriver.space = KFileTools.parsePath(config["spacePath"].ToString());
                    localFileDriver.status = true;
                    localFileDriver.ignoreType = config["ignoreType"].ToString();
                    string syncType = config["syncType"].ToString();
                    localFileDriver.syncType = syncType.Length == 0 ? FileSyncType.UploadAndDownload : (FileSyncType)int.Parse(syncType);
                    if (localFileDriver.needWatcher())
                    {
                        localFileDriver.fileWatcher = new FileWatcher(localFileDriver, new FileWatcherEventImpl());
                    }
                    FileSync.fileSyncDrivers.Add(localFileDriver);
                    KLogs.info("同步文件夹已启动", localFileDriver.local, localFileDriver.space, localFileDriver.syncType);
                }
                catch (Exception e)
                {
                    KLogs.error(e, KJsonTools.ObjectToJson(config));
                }
            }
        }

        private void MainWindow_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                this.Hide();
            }
        }

        private void MainWindow_Shown(object sender, EventArgs e)
        {
            KLogs.info("主界面已打开", KGlobal.sessionLoginId);
            // The after-login action of the settings (loginafter): "0" the explorer, "1" the web
            // client, "2" nothing.
            if (KParam.LoginAfter.Equals(KGlobal.LoginAterOp_OpenExplorer))
            {
                Util.startKWinExplorer();
            }
            else if (KParam.LoginAfter.Equals(KGlobal.LoginAterOp_OpenWeb))
            {
                Tray.openWebClient();
            }
        }

        public void activeTopLevel()
        {
            //最前显示
            this.WindowState = FormWindowState.Normal;
            this.BringToFront();
            this.TopMost = true;
            this.Show();
        }

        /// <summary>
        /// Runs a script in the main page; with wait the call blocks for its result ("" for none),
        /// else it returns null at once. Null also when anything throws.
        /// </summary>
        public string invokeJS(string js, bool wait)
        {
            try
            {
                if (wait == false)
                {
                    chromeBrowser.EvaluateScriptAsync(js);
                    return null;
                }
                var jsTask = chromeBrowser.EvaluateScriptAsync(js);
                jsTask.Wait();
                if (jsTask.Result.Result != null)
                {
                    return jsTask.Result.Result.ToString();
                }
                return "";
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
            return null;
        }
    }
}
