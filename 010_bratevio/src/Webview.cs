/*
 * WinForms window hosting a CefSharp browser that fills the form, with request, download, keyboard
 * and popup handlers attached. A webclient object is exposed to page JavaScript and returns the
 * session as JSON. An optional callback lets the owner veto closing, and string attributes stored
 * on the form let handlers such as WebviewRequest record state for the owner to read.
 */
using com.zalsalio.kabala.commons;
using CefSharp;
using CefSharp.WinForms;
using bratevio.cef;
using kabala.sdk;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace bratevio
{
    public class Webview : Form
    {
        public delegate bool OnWindowClosing();
        public delegate void OnWebBrowserLoaded();
        public delegate void OnDocumentLoaded();
        OnWindowClosing onWindowClosing;
        OnWebBrowserLoaded onWebBrowserLoaded;
        OnDocumentLoaded onDocumentLoaded;
        ChromiumWebBrowser webkit;
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Chains to the full constructor with no callbacks, so closing is never vetoed and
        /// resizing changes nothing.
        /// </summary>
        public Webview(string title, string url) : this(title, url, null, null, null)
        {

        }
        private Dictionary<String,string> metas = new Dictionary<string,string>();
        public Webview(string title, string url, OnWindowClosing windowClosing, OnWebBrowserLoaded webBrowserLoaded, OnDocumentLoaded documentLoaded)
        {
            InitializeComponent();
            this.onWindowClosing = windowClosing;
            this.onWebBrowserLoaded = webBrowserLoaded;
            this.onDocumentLoaded = documentLoaded;


            string icopath = KCommonTools.getExeParentPath() + "/logo.ico";
            if (KFileTools.isFile(icopath))
            {
                this.Icon = Icon.ExtractAssociatedIcon(icopath);
            }
            this.ShowInTaskbar = true;
            this.WindowState = FormWindowState.Maximized;
            this.MaximizeBox = true;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = title;


            // This static switch turns off cross-thread checks for every control in the process,
            // so code on browser threads can touch the form without Invoke.
            Control.CheckForIllegalCrossThreadCalls = false;

            webkit = new ChromiumWebBrowser(url);
            webkit.Dock = DockStyle.Fill;
            webkit.BackColor = Color.Black;
            webkit.Padding = new Padding(0, 0, 0, 0);
            webkit.Margin = new Padding(0, 0, 0, 0);
            webkit.RequestHandler = new MyRequestHandler();
            webkit.DownloadHandler = new MyDownLoadFile();
            webkit.KeyboardHandler = new CEFKeyBoardHander();
            webkit.LifeSpanHandler = new MyLifeSpanHandler();


            this.Controls.Add(webkit);
            // The form starts hidden; showing it is up to the caller.
            this.Hide();

            this.FormClosing += OnFormClosing;
            this.SizeChanged += new System.EventHandler(this.OnFormResize);
            
            BindingOptions JsObjBindOptions = new BindingOptions();
            JsObjBindOptions.CamelCaseJavascriptNames = false;
            // Camel-casing is off, so members keep their C# casing in JavaScript and pages call
            // webclient.session().
            webkit.JavascriptObjectRepository.Register("webclient", new WebClient(), false, JsObjBindOptions);
        }

        public class WebClient
        {
            public string session() {
                return KJsonTools.ObjectToJson(KabalaSession.session());
            }
            public WebClient() { }
        }

        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            if (onWindowClosing != null)
            {
                // The callback returns true to keep the window open, and the page is then
                // reloaded.
                e.Cancel = onWindowClosing();
                if (e.Cancel)
                {
                    webkit.GetBrowser().Reload();
                }
            }
        }
        private void OnFormResize(object sender, System.EventArgs e)
        {
            // Only when a closing callback exists and the primary screen is wider than 1920 pixels
            // is the browser resized to the form's size.
            if (onWindowClosing != null)
            {
                int height = Screen.PrimaryScreen.Bounds.Height;
                if (Screen.PrimaryScreen.Bounds.Width>1920)
                {
                    webkit.Size = new Size(this.Width, this.Height);
                }
            }
        }

        /// <summary>
        /// Hides the form, force-closes the browser, then disposes the control and the form, so the
        /// object cannot be used after this.
        /// </summary>
        public void doClose()
        {
            this.Hide();
            webkit.GetBrowser().CloseBrowser(true);
            webkit.Dispose();
            this.Dispose();
        }


        private void Webview_Load(object sender, EventArgs e)
        {

        }

        public void open(string url) {
            if (webkit != null) {
                webkit.Load(url);
            }
        }

        /// <summary>
        /// Adds or overwrites the value; getAttribute returns null for an unknown key.
        /// </summary>
        public void setAttribute(string key, string val) {
            if (metas.ContainsKey(key)){
                metas[key] = val;
            } else{
                metas.Add(key, val);
            }
        }

        public string getAttribute(string key) {
            if (metas.ContainsKey(key)){
                 return metas[key];
            }
            return null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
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
            this.Name = "Webview";
            this.Text = "Webview";
            this.Load += new System.EventHandler(this.Webview_Load);
            this.ResumeLayout(false);
        }
      
    }

   

}
