// Stands in for CefSharp's IDragData (what is being dragged), not served here.
// Named by 010_bratevio/src/CefAdapterHandler.cs (OnDragEnter); no member is called.
namespace CefSharp
{
    public interface IDragData
    {
    }
}
