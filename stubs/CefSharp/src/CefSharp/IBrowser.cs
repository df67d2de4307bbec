// Stands in for CefSharp's IBrowser (the browser behind the control), not served here.
// Callers: 010_bratevio/src/CefAdapterHandler.cs (Reload(true), Reload(), ShowDevTools), LoginWindow.cs,
// CommonForm.cs and Webview.cs (GetBrowser().CloseBrowser(true), GetBrowser().Reload()).
namespace CefSharp
{
    public interface IBrowser
    {
        void CloseBrowser(bool forceClose);

        void Reload(bool ignoreCache = false);

        void ShowDevTools();
    }
}
