// Stands in for CefSharp's DraggableRegion (a region of the page that drags the window), not served here.
// Named by 010_bratevio/src/CefAdapterHandler.cs (OnDraggableRegionsChanged); no member is used.
namespace CefSharp
{
    public class DraggableRegion
    {
    }
}
