// Stands in for CefSharp's JavascriptObjectRepository (the objects a window binds for its page), not served here.
// Callers: 010_bratevio/src/LoginWindow.cs (driverclient, configclient), CommonForm.cs (RegisterJsObject,
// with the named argument isAsync:), Webview.cs (webclient). A registered object is kept for the calls a run
// names (PageCalls).
namespace CefSharp
{
    public class JavascriptObjectRepository
    {
        private readonly CefSharp.WinForms.ChromiumWebBrowser browser;

        internal JavascriptObjectRepository(CefSharp.WinForms.ChromiumWebBrowser browser)
        {
            this.browser = browser;
        }

        public void Register(string name, object objectToBind, bool isAsync, BindingOptions options)
        {
            PageCalls.register(browser, name, objectToBind);
        }
    }
}
