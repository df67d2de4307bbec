using CefSharp;

namespace bratevio.cef
{
    /// <summary>
    /// Download handler of the web client window (Webview): files the page downloads.
    /// </summary>
    class MyDownLoadFile : IDownloadHandler
    {
    }
}
