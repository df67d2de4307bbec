// Stands in for CefSharp's IDownloadHandler (the control's download handler), not served here.
// Caller: 010_bratevio/src/Webview.cs (webkit.DownloadHandler = new MyDownLoadFile()); no member is called.
namespace CefSharp
{
    public interface IDownloadHandler
    {
    }
}
