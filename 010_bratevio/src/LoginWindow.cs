/*
 * Hosts the login page in a borderless Chromium form and keeps the form and browser in static
 * fields, so script callbacks and other threads reach them through static methods. The constructor
 * registers a LoginControl and a ConfigManager with the page as driverclient and configclient,
 * which is how the page calls back into C#. A mouse hook lets the top 100 pixels of the form act
 * as a title bar. Closing the form disposes the browser and then ends the whole process, while
 * closeWindow only hides it.
 */
using com.zalsalio.kabala.commons;
using CefSharp;
using CefSharp.WinForms;
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using kabala.sdk;
using commons;

namespace bratevio
{
    public class LoginWindow : Form
    {
        
        /// <summary>
        /// Set by the constructor; the static helpers below assume it is not null.
        /// </summary>
        public static LoginWindow window = null;
        private static ChromiumWebBrowser chromeBrowser  = null;
        private static MyMouseHook mousehook = new MyMouseHook();

        /// <summary>
        /// Drag state shared by the three hook handlers. draging is true from a left press in the
        /// drag band until the release, and dragPageX and dragPageY hold the pointer's offset from
        /// the form's corner.
        /// </summary>
        private static bool draging = false;
        private static int dragPageX = 0;
        private static int dragPageY = 0;

        private System.ComponentModel.IContainer components;

        [DllImport("user32.dll", EntryPoint = "GetWindowLong", CharSet = CharSet.Auto)]
        public static extern int GetWindowLong(HandleRef hWnd, int nIndex);

        /// <summary>
        /// SetWindowLong P/Invoke signature
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetWindowLong", CharSet = CharSet.Auto)]
        public static extern IntPtr SetWindowLong(HandleRef hWnd, int nIndex, int dwNewLong);

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                cp.Style &= ~0x00C00000; // WS_CAPTION
                return cp;
            }
        }

        public void SetForm()
        {
            const int GWL_STYLE = -16;
            const int WS_SYSMENU = 0x00080000;
            const int WS_MINIMIZEBOX = 0x00020000;

            // Adds the system-menu and minimize-box bits to the current style, so the form can
            // still be minimized and restored from its taskbar button without a caption.
            var val = GetWindowLong(new HandleRef(this, this.Handle), GWL_STYLE);
            SetWindowLong(new HandleRef(this, this.Handle), GWL_STYLE, val | WS_SYSMENU | WS_MINIMIZEBOX);
        }

        public LoginWindow()
        {
            // InitializeComponent runs first, so the 800x450 size and the title it sets are
            // replaced by the values below.
            InitializeComponent();

            //图标
            this.Icon = System.Drawing.Icon.ExtractAssociatedIcon(KFileTools.parsePath(KCommonTools.getExeParentPath() + "/logo.ico"));

            this.TopLevel = true;

            this.Width = 375;
            // The page is 50 pixels taller when the endpoint field is shown; restSize applies the
            // same 490/440 rule.
            this.Height = ConfigManager.IsShowEndpoint()?490:440;
            this.FormBorderStyle = FormBorderStyle.None;

            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = KLanguage.getValue("k.driverlogin");

            this.Load += LoginWindow_Load;
            // FormClosed gets two handlers, in this order: LoginWindow_Disposed releases the hook
            // and browser, then LoginWindow_FormClosed ends the process.
            this.FormClosed += LoginWindow_Disposed;
            
            LoginWindow.chromeBrowser = new ChromiumWebBrowser(KCommonTools.getExeParentPath() + "/page/login.html");
            LoginWindow.chromeBrowser.Dock = DockStyle.Fill;
            LoginWindow.chromeBrowser.BackColor = System.Drawing.Color.White;
            LoginWindow.chromeBrowser.Padding = new Padding(0, 0, 0, 0);
            LoginWindow.chromeBrowser.Margin = new Padding(0, 0, 0, 0);

            LoginWindow.chromeBrowser.KeyboardHandler = new CEFKeyBoardHander();
            this.Controls.Add(LoginWindow.chromeBrowser);


            //初始化登陆窗口
            Control.CheckForIllegalCrossThreadCalls = false;
            LoginWindow.window = this;


            //登陆页面拖动相关事件
            KLogs.info("设置登陆页面可以拖动相关事件");
            this.Deactivate += Window_Deactivate;
            LoginWindow.mousehook.OnMouseMoveActivity += mouse_OnMouseMoveActivity;
            LoginWindow.mousehook.OnMouseLeftDownActivity += mouse_OnMouseLeftDownActivity;
            LoginWindow.mousehook.OnMouseLeftUpActivity += mouse_OnMouseLeftUpActivity;
            // The handlers below treat the hook's coordinates as screen positions and compare them
            // with the form's bounds themselves.
            LoginWindow.mousehook.Start();


            KGlobal.loginWindow = this;

            //绑定控制器
            BindingOptions options = new BindingOptions();
            options.CamelCaseJavascriptNames = false;
            // Registered with camel-casing off, so the page calls methods by their C# names, e.g.
            // driverclient.asyncLogin.
            LoginWindow.chromeBrowser.JavascriptObjectRepository.Register("driverclient", new LoginControl(), false, options);
            LoginWindow.chromeBrowser.JavascriptObjectRepository.Register("configclient", new ConfigManager(), false, options);

            this.FormClosed += LoginWindow_FormClosed;
        }

        private void LoginWindow_FormClosed(object sender, FormClosedEventArgs e)
        {

            Program.shutdownIPC();
            KCommonTools.exit();
            // Ends the process, so closing the login form quits the whole program.
            Environment.Exit(0);
        }

        private void LoginWindow_Load(object sender, EventArgs e)
        {
            try {
            this.SetForm();
            } catch (Exception ex) { KLogs.error(ex); } // user32 is absent outside Windows: the style stays as it is
        }

       

        /// <summary>
        /// Each block swallows its own errors, so a failed close still lets Dispose run.
        /// </summary>
        private static void LoginWindow_Disposed(object sender, EventArgs e)
        {
            try
            {
                LoginWindow.mousehook.Stop();

                LoginWindow.chromeBrowser.CloseDevTools();
                LoginWindow.chromeBrowser.GetBrowser().CloseBrowser(true);
            }
            catch
            {
            }

            try
            {
                if (LoginWindow.chromeBrowser != null)
                {
                    LoginWindow.chromeBrowser.Dispose();
                }
            }
            catch { }
        }

        private void Window_Deactivate(object sender, EventArgs e)
        {
            draging = false;
        }
        
        public void activeTopLevel()
        {
            //最前显示
            this.WindowState = FormWindowState.Normal;
            this.BringToFront();
            this.TopMost = true;
            this.Show();
        }

        public static void showNormal()
        {
            // Centers the form on the primary screen's working area using integer division, e.g.
            // (1920 - 375) / 2 = 772.
            LoginWindow.window.Left = (Screen.PrimaryScreen.WorkingArea.Width - LoginWindow.window.Width) / 2;
            LoginWindow.window.Top = (Screen.PrimaryScreen.WorkingArea.Height - LoginWindow.window.Height) / 2;
            LoginWindow.window.Show();
            LoginWindow.window.TopLevel = true;
            LoginWindow.window.TopMost = true;
            LoginWindow.window.ShowInTaskbar = true;
        }

        public static void closeWindow()
        {
            // Hides instead of closing, so the FormClosed handlers do not run here. Hidden on the
            // window's thread: a Hide from the page's thread hangs under Mono.
            LoginWindow.window.Invoke(new MethodInvoker(LoginWindow.window.Hide));
            Program.shutdownIPC();
            KCommonTools.exit();
        }

        public static void minWindow()
        {
            LoginWindow.window.WindowState = FormWindowState.Minimized;
        }

        public static void restSize()
        {
            if (ConfigManager.IsShowEndpoint())
            {
                LoginWindow.window.Height = 490;
            }
            else
            {
                LoginWindow.window.Height = 440;
            }
        }

        private void mouse_OnMouseLeftDownActivity(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // Starts a drag only for a press inside the form's horizontal span and within 100
            // pixels of its top. For example, with the form at (200,150), a press at (260,180)
            // stores offsets 60 and 30.
            if (e.X >= LoginWindow.window.Left && e.X <= ( LoginWindow.window.Left + LoginWindow.window.Width))
            {
                LoginWindow.dragPageX = e.X - LoginWindow.window.Left;
            }
            else
            {
                draging = false;
                return;
            }

            if (e.Y >= LoginWindow.window.Top && e.Y <= (LoginWindow.window.Top + 100))
            {
                LoginWindow.dragPageY = e.Y - LoginWindow.window.Top;
            }
            else
            {
                draging = false;
                return;
            }

            draging = true;
        }

        private void mouse_OnMouseLeftUpActivity(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            draging = false;
        }

        private void mouse_OnMouseMoveActivity(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (!draging)
            {
                return;
            }

            // Keeps the grab offset: with offsets 60 and 30, moving to (400,300) puts the form's
            // corner at (340,270).
            LoginWindow.window.Top = e.Y - dragPageY;
            LoginWindow.window.Left = e.X - dragPageX;
        }

        /// <summary>
        /// 同步调用登陆页面的js，等待程序
        /// </summary>
        /// <param name="js">要操作的js命令</param>
        /// <param name="wait">是否等待执行完毕，为false，必须主程序执行</param>
        /// <returns></returns>
        public static string invokeJS(string js,bool wait)
        {
            // With wait false, the script is queued and null comes back at once. With wait true,
            // the call blocks until the script finishes and returns its result as text, or "" when
            // there is no value. Any error is logged and gives null.
            try
            {
                if (wait == false)
                {
                    chromeBrowser.EvaluateScriptAsync(js);
                    return null;
                }
                else
                {
                    var jsTask = chromeBrowser.EvaluateScriptAsync(js);
                    jsTask.Wait();
                    if (jsTask.Result.Result != null)
                    {
                        return jsTask.Result.Result.ToString();
                    }
                    else
                    {
                        return "";
                    }
                }
            }
            catch(Exception e)
            {
                KLogs.error(e);
            }
            return null;
        }


        private void LoginWindow_Load_1(object sender, System.EventArgs e)
        {
            KLogs.info("LoginWindow 加载完毕");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Name = "LoginWindow";
            this.Text = "Form1";
            this.Load += new System.EventHandler(this.LoginWindow_Load_1);
            this.ResumeLayout(false);
        }
    }
}
