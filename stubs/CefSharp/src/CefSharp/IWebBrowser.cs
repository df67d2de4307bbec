// Stands in for CefSharp's IWebBrowser (the browser control as the handlers see it), not served here.
// Named by the handlers in 010_bratevio/src/CefAdapterHandler.cs and WebviewRequest.cs; no member is called.
namespace CefSharp
{
    public interface IWebBrowser
    {
    }
}
