// Stands in for CefSharp's IResourceRequestHandler (the handler of one resource request), not served here.
// Named by 010_bratevio/src/WebviewRequest.cs (GetResourceRequestHandler's result); no member is called.
namespace CefSharp
{
    public interface IResourceRequestHandler
    {
    }
}
