// Stands in for CefSharp's ILifeSpanHandler (the control's popup/close handler), not served here.
// Caller: 010_bratevio/src/Webview.cs (webkit.LifeSpanHandler = new MyLifeSpanHandler()); no member is called.
namespace CefSharp
{
    public interface ILifeSpanHandler
    {
    }
}
