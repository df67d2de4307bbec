using CefSharp;

namespace bratevio.cef
{
    /// <summary>
    /// Popup and close handler of the web client window (Webview).
    /// </summary>
    class MyLifeSpanHandler : ILifeSpanHandler
    {
    }
}
