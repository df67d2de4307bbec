// Stands in for CefSharp's IFrame (a frame of the page), not served here.
// Named by the handlers in 010_bratevio/src/CefAdapterHandler.cs and WebviewRequest.cs; no member is called.
namespace CefSharp
{
    public interface IFrame
    {
    }
}
