using CefSharp;

namespace bratevio.cef
{
    /// <summary>
    /// Request handler of the web client window (Webview): the page's requests and navigations.
    /// </summary>
    class MyRequestHandler : IRequestHandler
    {
    }
}
