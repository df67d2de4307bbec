using com.zalsalio.kabala.commons;
using CefSharp;
using CefSharp.WinForms;
using System;
using System.Windows.Forms;
using commons;

namespace bratevio
{
    /// <summary>
    /// The window opened after login (LoginControl.threadOpenWindow): settings, sync folders and
    /// transfers on page/main.html. Closing it only hides it; the tray's settings item shows it
    /// again, and the program ends through the tray's exit.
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
            this.Controls.Add(chromeBrowser);

            this.FormClosing += MainWindow_FormClosing;
            this.Shown += MainWindow_Shown;

            KGlobal.mainWindow = this;
            // The full tray menu; its settings item shows this window.
            new Tray(this).init();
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
