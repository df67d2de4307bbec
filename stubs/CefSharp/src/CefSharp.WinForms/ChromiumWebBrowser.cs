// Stands in for CefSharp's CefSharp.WinForms.ChromiumWebBrowser (the browser control), not served here.
// Callers: 010_bratevio/src/LoginWindow.cs, CommonForm.cs, Webview.cs (constructor with the page address,
// the handlers, JavascriptObjectRepository, EvaluateScriptAsync, GetBrowser, CloseDevTools, Load, Dispose).
// It renders nothing. Its page counts as loaded once the control is created on screen (and again after
// Load or a reload); from then on the calls a run names reach the objects registered for it (PageCalls).
// Each script the program runs in the page is written to Console.Out and answered at once with no result.
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        private readonly PageBrowser browser;

        internal string address;

        public ChromiumWebBrowser(string address)
        {
            this.address = address;
            browser = new PageBrowser(this);
            JavascriptObjectRepository = new JavascriptObjectRepository(this);
        }

        public IKeyboardHandler KeyboardHandler { get; set; }

        public IRequestHandler RequestHandler { get; set; }

        public IDownloadHandler DownloadHandler { get; set; }

        public ILifeSpanHandler LifeSpanHandler { get; set; }

        public JavascriptObjectRepository JavascriptObjectRepository { get; }

        public Task<JavascriptResponse> EvaluateScriptAsync(string script)
        {
            Console.Out.WriteLine("[cef] " + address + ": " + script);
            PageCalls.scripted(script);
            return Task.FromResult(new JavascriptResponse());
        }

        public IBrowser GetBrowser()
        {
            return browser;
        }

        public void CloseDevTools()
        {
        }

        public void Load(string url)
        {
            address = url;
            if (IsHandleCreated)
            {
                PageCalls.loaded(this);
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            PageCalls.loaded(this);
        }

        protected override void Dispose(bool disposing)
        {
            PageCalls.closed(this);
            base.Dispose(disposing);
        }
    }
}
