// Stands in for CefSharp's IRequestHandler (the control's request handler), not served here.
// Callers: 010_bratevio/src/Webview.cs (webkit.RequestHandler = new MyRequestHandler()) and the base class
// CefSharp.Handler.RequestHandler that WebviewRequest.cs derives from. No implementation in the project
// declares a member of it, and the stand-in makes no requests.
namespace CefSharp
{
    public interface IRequestHandler
    {
    }
}
