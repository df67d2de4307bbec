using com.zalsalio.kabala.commons;
using CefSharp;
using CefSharp.WinForms;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace bratevio
{
    public partial class CommonForm : Form
    {
        public CommonForm window;

        public ChromiumWebBrowser chromeBrowser;

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // Requested at creation; SetForm adds the same bit again once the handle exists.
                cp.Style |= 0x00020000;    // WS_MINIMIZEBOX
                return cp;
            }
        }
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern int GetWindowLong(System.Runtime.InteropServices.HandleRef hWnd, int nIndex);
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern IntPtr SetWindowLong(System.Runtime.InteropServices.HandleRef hWnd, int nIndex, int dwNewLong);
        public void SetForm()
        {
            int WS_SYSMENU = 0x00080000;//系统菜单
            int WS_MINIMIZEBOX = 0x00020000;  //最小化
            int GWL_STYLE = -16;
            int winLong = GetWindowLong(new System.Runtime.InteropServices.HandleRef(this, Handle), GWL_STYLE);

            // ORing into the current style adds the system menu and minimize box without clearing
            // any existing bit.
            SetWindowLong(new System.Runtime.InteropServices.HandleRef(this, Handle), GWL_STYLE, winLong | WS_SYSMENU | WS_MINIMIZEBOX);
        }


        public CommonForm(string url, string text)
        {
            InitializeComponent();
            string icon = KCommonTools.getExeParentPath() + "/logo.ico";
            if (KFileTools.isFile(icon))
            {
                this.Icon = System.Drawing.Icon.ExtractAssociatedIcon(icon);
            }

            this.ShowInTaskbar = true;
            this.WindowState = FormWindowState.Normal;
            this.MaximizeBox = false;
            this.Width = 375;
            this.Height = 510;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = text;
            this.Load += CommonForm_Load;
            this.FormClosed += CommonForm_Disposed;
            // A static switch: it turns off cross-thread checks for every control in the process,
            // not only this form.
            Control.CheckForIllegalCrossThreadCalls = false;
            window = this;
            string address = url;
            chromeBrowser = new ChromiumWebBrowser(address);
            chromeBrowser.Dock = DockStyle.Fill;
            chromeBrowser.BackColor = System.Drawing.Color.Black;
            chromeBrowser.Padding = new Padding(0,0,0,0);
            chromeBrowser.Margin = new Padding(0, 0, 0, 0);
            chromeBrowser.KeyboardHandler = new CEFKeyBoardHander();
            this.Controls.Add(chromeBrowser);
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // The second close, from the thread below once the browser is gone, closes the form.
            if (chromeBrowser.IsDisposed) return;
            // The first close is cancelled: the window is hidden at once, and the thread below
            // closes the browser and then the form.
            e.Cancel = true;
            this.Hide();
            new Thread(() =>
            {
                try
                {
                    chromeBrowser.GetBrowser().CloseBrowser(true);
                }
                catch
                {

                }
                try
                {
                    chromeBrowser?.Dispose();
                }
                catch
                {

                }
                this.Close();
            }).Start();
        }

        private void CommonForm_Load(object sender, EventArgs e)
        { 
            try {
            this.SetForm();
            } catch (Exception ex) { KLogs.error(ex); } // user32 is absent outside Windows: the style stays as it is
        }

        public void RegisterJsObject(string name, object objectToBind)
        {
            if (chromeBrowser != null)
            {
                BindingOptions bindingOptions = new BindingOptions();
                // JavaScript sees member names exactly as declared, e.g. GetName stays GetName
                // instead of getName.
                bindingOptions.CamelCaseJavascriptNames = false;
                chromeBrowser.JavascriptObjectRepository.Register(name, objectToBind, isAsync: false, bindingOptions);
            }
        }
        private void CommonForm_Disposed(object sender, System.EventArgs e)
        {
        }

        /// <summary>
        /// With wait false, returns null at once with no result; with wait true, blocks until the
        /// script finishes and returns "" for a null result. Errors are logged and also give null.
        /// </summary>
        public string invokeJS(string js,bool wait)
        {
            try
            {
                if (!wait)
                {
                    chromeBrowser.EvaluateScriptAsync(js);
                    return null;
                }
                Task<JavascriptResponse> task = chromeBrowser.EvaluateScriptAsync(js);
                task.Wait();
                if (task.Result.Result != null)
                {
                    return task.Result.Result.ToString();
                }
                return "";
            }
            catch (Exception e1)
            {
                KLogs.error(e1);
                return null;
            }
        }
    }
}
